/*
 * Lists meetings from IMeetingService in a left-hand list and edits the selected one on the right,
 * with tabs for attendees, linked notes, linked tasks and history. Every button, key and list
 * event goes through RunPageOperationAsync into the shared runner, and each service call goes
 * through RunDatabaseAsync. After a successful start, save, stop, delete or restore,
 * ReloadMeetingsAsync refreshes the link options and the list, recomputes the active meeting and
 * picks a meeting to show. ShowMeetingAsync then loads that meeting into the editor together with
 * its history. The paths share state in _selectedMeeting, _activeMeetingId and _showDeleted, plus
 * flags that mute selection and title events while the code itself changes controls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

using PelriTo.Server.Models.Vault;
using PelriTo.Server.Services.Vault;

using Microsoft.Extensions.Logging;

using System.Text.Json;

namespace QuadaLix.Controls.Pages;

internal sealed partial class PelriToMeetingsPage : UserControl, IPelriToThemedPage
{
    /// <summary>
    /// Handed to the runner in the constructor and disposed with the page in Dispose.
    /// </summary>
    private readonly PelriToPageOperationCoordinator _operations = new();
    /// <summary>
    /// SetStatusMessage writes into this object first and then copies its Text into _statusLabel,
    /// so the label shows the text this object produces.
    /// </summary>
    private readonly PelriToOperationStatus _operationStatus = new();
    private readonly IMeetingService _service;
    /// <summary>
    /// Called only before soft-deleting a meeting that is not already deleted; a false result ends
    /// the delete with no service call. Restores never ask.
    /// </summary>
    private readonly Func<MeetingRecord, bool> _confirmDelete;
    private readonly ILogger? _logger;
    private readonly TableLayoutPanel _root;
    private readonly TableLayoutPanel _header;
    private readonly FlowLayoutPanel _headerActions;
    private readonly Label _titleLabel;
    private readonly Label _descriptionLabel;
    private readonly Button _newButton;
    private readonly Button _showDeletedButton;
    private readonly Button _retryButton;
    private readonly TableLayoutPanel _content;
    private readonly Panel _listCard;
    private readonly Label _listStateLabel;
    private readonly PelriToListView _meetingsList;
    private readonly Panel _editorCard;
    private readonly TableLayoutPanel _editorLayout;
    private readonly TableLayoutPanel _editorEmptyStateLayout;
    private readonly Label _editorEmptyStateLabel;
    private readonly Label _editorTitleLabel;
    private readonly Label _editorStateLabel;
    private readonly Label _meetingTitleLabel;
    private readonly Label _startLabel;
    private readonly Label _stopLabel;
    private readonly Label _detailsLabel;
    private readonly TextBox _meetingTitleTextBox;
    private readonly TextBox _detailsTextBox;
    private readonly PelriToMeetingDateTimeField _startField;
    private readonly PelriToMeetingDateTimeField _stopField;
    private readonly TabControl _relatedTabs;
    private readonly RelationEditor _attendeesEditor;
    private readonly RelationEditor _notesEditor;
    private readonly RelationEditor _tasksEditor;
    private readonly Label _validationLabel;
    private readonly FlowLayoutPanel _editorActions;
    private readonly Button _saveButton;
    private readonly Button _stopButton;
    private readonly Button _cancelButton;
    private readonly Button _deleteRestoreButton;
    private readonly PelriToListView _historyList;
    private readonly Label _statusLabel;
    private readonly PelriToPageOperationRunner _runner;
    /// <summary>
    /// Stays null until SetRelatedNavigator is called; while it is null, Open requests from the
    /// relation editors do nothing.
    /// </summary>
    private Func<VaultSearchTarget, Task<bool>>? _navigateRelated;
    private PelriToPalette _palette = PelriToPalette.Light;
    /// <summary>
    /// The aggregate last loaded by ShowMeetingAsync, or null when the editor shows its empty
    /// state. Save, Stop, Delete and Escape all require it to be set.
    /// </summary>
    private MeetingAggregate? _selectedMeeting;
    /// <summary>
    /// The generated default title and the meeting it was made for. While both match the selected
    /// meeting, attendee changes rewrite the title. The user typing in the title box clears both.
    /// </summary>
    private string? _automaticTitleBase;
    private long? _automaticTitleMeetingId;
    /// <summary>
    /// True only inside SetMeetingTitleText, so title changes made by code are not treated as user
    /// edits.
    /// </summary>
    private bool _suppressAutomaticTitleTracking;
    private bool _showDeleted;
    /// <summary>
    /// True while the list is rebuilt or an item is selected from code, so SelectedIndexChanged
    /// does not start a second load.
    /// </summary>
    private bool _suppressSelection;
    /// <summary>
    /// Set only after the first load completes. The runner reads it through a delegate.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// Mirrors the surface ShowEditorSurface last showed; ShowingEditor and ShowingEmptyState read
    /// it.
    /// </summary>
    private bool _showingEditor;
    /// <summary>
    /// Id of the first meeting in the last loaded list that is neither deleted nor stopped. It
    /// chooses between starting a new meeting and resuming this one.
    /// </summary>
    private long? _activeMeetingId;

    /// <summary>
    /// Builds the control tree from the top down: header, list card, editor card and status label,
    /// all nested into _root. The runner is created last because it takes the status label,
    /// validation label and retry button. The page then starts on the empty state with editing
    /// disabled.
    /// </summary>
    public PelriToMeetingsPage(
        IMeetingService service,
        Func<MeetingRecord, bool> confirmDelete,
        ILogger? logger = null)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
        _confirmDelete = confirmDelete ?? throw new ArgumentNullException(nameof(confirmDelete));
        _logger = logger;

        Dock = DockStyle.Fill;
        Margin = new Padding(0);
        Padding = PelriToSpacing.Page;

        _titleLabel = new Label
        {
            AutoSize = true,
            Font = new("Segoe UI Semibold", 15F, FontStyle.Bold, GraphicsUnit.Point),
            Text = "Meetings",
            Margin = new(0, 0, 0, 4)
        };
        _descriptionLabel = new Label
        {
            AutoSize = true,
            MaximumSize = new(680, 0),
            Font = new("Segoe UI", 9.5F, FontStyle.Regular, GraphicsUnit.Point),
            Text = "Capture private meeting details, attendees, and linked outcomes.",
            Margin = new(0)
        };
        var titleStack = PelriToPageLayout.CreateTitleStack(_titleLabel, _descriptionLabel);

        // ReloadMeetingsAsync switches this label between Start Meeting and Resume Active; both
        // labels run StartOrResumeAsync.
        _newButton = PelriToPageLayout.CreateButton("&Start Meeting", async (_, _) =>
            await RunPageOperationAsync(StartOrResumeAsync, "start or resume the Meeting"));
        _showDeletedButton = PelriToPageLayout.CreateButton("Show &Deleted", async (_, _) =>
            await RunPageOperationAsync(ToggleDeletedAsync, "change the Meetings view"));
        // Hidden until the runner shows it; clicking it asks the runner to repeat its last
        // retryable operation.
        _retryButton = PelriToPageLayout.CreateButton("&Retry", async (_, _) => await RetryAsync());
        _retryButton.Visible = false;
        _headerActions = new()
        {
            Anchor = AnchorStyles.Top | AnchorStyles.Right,
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Margin = new(12, 0, 0, 0),
            Padding = new(0)
        };
        _headerActions.Controls.Add(_newButton);
        _headerActions.Controls.Add(_showDeletedButton);
        _headerActions.Controls.Add(_retryButton);

        _header = new()
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 2,
            RowCount = 1,
            Margin = new(0, 0, 0, 8),
            Padding = new(0)
        };
        _header.ColumnStyles.Add(new(SizeType.Percent, 100));
        _header.ColumnStyles.Add(new(SizeType.AutoSize));
        _header.RowStyles.Add(new(SizeType.AutoSize));
        _header.Controls.Add(titleStack, 0, 0);
        _header.Controls.Add(_headerActions, 1, 0);

        _listStateLabel = PelriToPageLayout.CreateListDeletedEmptyHint();

        _meetingsList = PelriToPageLayout.CreateListView("Meetings list");
        _meetingsList.Columns.Add("Title", 150);
        _meetingsList.Columns.Add("Start", 112);
        _meetingsList.Columns.Add("Stop", 112);
        _meetingsList.Columns.Add("State", 64);
        // Only user selection changes reach the load here. When code changes the selection,
        // _suppressSelection is set and the event is skipped.
        _meetingsList.SelectedIndexChanged += async (_, _) =>
        {
            if (!_suppressSelection)
                await RunPageOperationAsync(LoadSelectedMeetingAsync, "load the selected Meeting");
        };
        // Recomputes the title column width so it fills whatever the fixed columns leave.
        _meetingsList.Resize += (_, _) => AdjustMeetingColumns();
        _listCard = new()
        {
            Dock = DockStyle.Fill,
            Margin = new(0, 0, 6, 0)
        };
        _listCard.Controls.Add(PelriToPageLayout.CreateListCardBody(_listStateLabel, _meetingsList));

        _editorTitleLabel = PelriToPageLayout.CreateSectionLabel("Meeting details", 10.5F);
        _editorStateLabel = new()
        {
            AutoSize = true,
            Text = "New meeting",
            Margin = new(0, 0, 0, 8)
        };
        _meetingTitleLabel = PelriToPageLayout.CreateFieldLabel("&Title");
        _startLabel = PelriToPageLayout.CreateFieldLabel("&Start");
        _stopLabel = PelriToPageLayout.CreateFieldLabel("Sto&p");
        _detailsLabel = PelriToPageLayout.CreateFieldLabel("&Details / Transcript");
        _meetingTitleTextBox = PelriToPageLayout.CreateTextBox("Meeting title");
        // The title is limited to the validator's short-text length. Details are given
        // int.MaxValue below, which lifts the limit for transcripts.
        _meetingTitleTextBox.MaxLength = VaultModelValidator.ShortTextMaxLength;
        // Any title change not made through SetMeetingTitleText counts as a user edit. It drops
        // the automatic title, so later attendee changes no longer rewrite it.
        _meetingTitleTextBox.TextChanged += (_, _) =>
        {
            if (!_suppressAutomaticTitleTracking)
                ClearAutomaticTitleState();
        };
        _detailsTextBox = PelriToPageLayout.CreateTextBox("Meeting details or transcript");
        _detailsTextBox.Multiline = true;
        _detailsTextBox.AcceptsReturn = true;
        _detailsTextBox.MaxLength = int.MaxValue;
        _detailsTextBox.ScrollBars = ScrollBars.Vertical;
        _detailsTextBox.WordWrap = true;
        _detailsTextBox.Dock = DockStyle.Fill;
        // Start may not be empty, but stop may. ReadEditValues then passes a null stop time, and a
        // record with no stop time is listed as Active.
        _startField = new("Meeting start", allowEmpty: false);
        _stopField = new("Meeting stop", allowEmpty: true);

        var titleRow = CreateTwoColumnField(_meetingTitleLabel, _meetingTitleTextBox);
        var startRow = CreateTwoColumnField(_startLabel, _startField);
        var stopRow = CreateTwoColumnField(_stopLabel, _stopField);
        var timeRow = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 2,
            RowCount = 1,
            Margin = new(0),
            Padding = new(0)
        };
        timeRow.ColumnStyles.Add(new(SizeType.Percent, 50));
        timeRow.ColumnStyles.Add(new(SizeType.Percent, 50));
        timeRow.Controls.Add(startRow, 0, 0);
        timeRow.Controls.Add(stopRow, 1, 0);

        // One editor per record type; the type given here is placed in the target when an item is
        // opened. All three editors share the open and option-refresh handlers.
        _attendeesEditor = new("Attendees", "Add attendee", VaultSearchRecordType.Person);
        _notesEditor = new("Linked Notes", "Add linked Note", VaultSearchRecordType.Note);
        _tasksEditor = new("Linked Tasks", "Add linked Task", VaultSearchRecordType.Task);
        _attendeesEditor.OpenRequested += OpenRelatedAsync;
        _notesEditor.OpenRequested += OpenRelatedAsync;
        _tasksEditor.OpenRequested += OpenRelatedAsync;
        _attendeesEditor.OptionsOpening += RefreshLinkOptionsAsync;
        _notesEditor.OptionsOpening += RefreshLinkOptionsAsync;
        _tasksEditor.OptionsOpening += RefreshLinkOptionsAsync;
        // Only attendee changes feed the automatic title; note and task changes never touch it.
        _attendeesEditor.ItemsChanged += UpdateAutomaticTitleForAttendees;
        // The field is typed as TabControl but holds a PelriToTabControl, which is why ApplyTheme
        // checks the type before calling RefreshTheme.
        _relatedTabs = new PelriToTabControl
        {
            Dock = DockStyle.Fill,
            AccessibleName = "Meeting related records",
            Margin = new(0, 4, 0, 4),
            TabStop = true
        };
        _relatedTabs.TabPages.Add(CreateRelationTab("Attendees", _attendeesEditor));
        _relatedTabs.TabPages.Add(CreateRelationTab("Notes", _notesEditor));
        _relatedTabs.TabPages.Add(CreateRelationTab("Tasks", _tasksEditor));

        _validationLabel = new Label
        {
            AutoSize = true,
            MaximumSize = new(620, 0),
            Margin = new(0, 4, 0, 0)
        };
        _saveButton = PelriToPageLayout.CreateButton("&Save", async (_, _) =>
            await RunPageOperationAsync(SaveAsync, "save the Meeting"));
        _stopButton = PelriToPageLayout.CreateButton("S&top && Save", async (_, _) =>
            await RunPageOperationAsync(StopAsync, "stop the Meeting"));
        _cancelButton = PelriToPageLayout.CreateButton("&Cancel", (_, _) => CancelEdit());
        _deleteRestoreButton = PelriToPageLayout.CreateButton("&Delete", async (_, _) =>
            await RunPageOperationAsync(DeleteOrRestoreAsync, "change the Meeting lifecycle state"));
        _editorActions = new()
        {
            AutoSize = true,
            Dock = DockStyle.Top,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Margin = new(0, 8, 0, 8),
            Padding = new(0)
        };
        _editorActions.Controls.Add(_saveButton);
        _editorActions.Controls.Add(_stopButton);
        _editorActions.Controls.Add(_cancelButton);
        _editorActions.Controls.Add(_deleteRestoreButton);

        _historyList = PelriToPageLayout.CreateListView("Meeting history");
        _historyList.Columns.Add("When", 124);
        _historyList.Columns.Add("Change", 320);
        _historyList.Resize += (_, _) => AdjustHistoryColumns();
        // Added after the three relation tabs, so History is the fourth and last tab.
        _relatedTabs.TabPages.Add(CreateHistoryTab(_historyList));

        // Nine rows, indexed 0 to 8. Row 5 (details) takes 55% and row 8 (related tabs) 45% of the
        // height the auto-sized rows leave. DetailsHeightPercent and RelatedTabsHeightPercent read
        // rows 5 and 8 by index, so moving rows changes what they report.
        _editorLayout = PelriToPageLayout.CreateVerticalLayout(9);
        _editorLayout.Padding = PelriToSpacing.Card;
        _editorLayout.RowStyles.Clear();
        _editorLayout.RowStyles.Add(new(SizeType.AutoSize));
        _editorLayout.RowStyles.Add(new(SizeType.AutoSize));
        _editorLayout.RowStyles.Add(new(SizeType.AutoSize));
        _editorLayout.RowStyles.Add(new(SizeType.AutoSize));
        _editorLayout.RowStyles.Add(new(SizeType.AutoSize));
        _editorLayout.RowStyles.Add(new(SizeType.Percent, 55));
        _editorLayout.RowStyles.Add(new(SizeType.AutoSize));
        _editorLayout.RowStyles.Add(new(SizeType.AutoSize));
        _editorLayout.RowStyles.Add(new(SizeType.Percent, 45));
        _editorLayout.Controls.Add(_editorTitleLabel, 0, 0);
        _editorLayout.Controls.Add(_editorStateLabel, 0, 1);
        _editorLayout.Controls.Add(titleRow, 0, 2);
        _editorLayout.Controls.Add(timeRow, 0, 3);
        _editorLayout.Controls.Add(_detailsLabel, 0, 4);
        _editorLayout.Controls.Add(_detailsTextBox, 0, 5);
        _editorLayout.Controls.Add(_validationLabel, 0, 6);
        _editorLayout.Controls.Add(_editorActions, 0, 7);
        _editorLayout.Controls.Add(_relatedTabs, 0, 8);

        // Centred vertically by the 45% / auto / 55% row split of the layout below.
        _editorEmptyStateLabel = new()
        {
            Anchor = AnchorStyles.None,
            AutoSize = true,
            Text = "Select a meeting, or choose Start Meeting.",
            TextAlign = ContentAlignment.MiddleCenter,
            Margin = new(12)
        };
        _editorEmptyStateLayout = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            Margin = new(0),
            Padding = new(12)
        };
        _editorEmptyStateLayout.ColumnStyles.Add(new(SizeType.Percent, 100));
        _editorEmptyStateLayout.RowStyles.Add(new(SizeType.Percent, 45));
        _editorEmptyStateLayout.RowStyles.Add(new(SizeType.AutoSize));
        _editorEmptyStateLayout.RowStyles.Add(new(SizeType.Percent, 55));
        _editorEmptyStateLayout.Controls.Add(_editorEmptyStateLabel, 0, 1);

        // Both layouts fill the same card. ShowEditorSurface toggles their visibility and z-order
        // so only one is seen.
        _editorCard = new()
        {
            Dock = DockStyle.Fill,
            Margin = new(6, 0, 0, 0)
        };
        _editorCard.Controls.Add(_editorLayout);
        _editorCard.Controls.Add(_editorEmptyStateLayout);

        _content = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            Margin = new(0),
            Padding = new(0)
        };
        // The list gets 36% of the width and the editor 64%.
        _content.ColumnStyles.Add(new(SizeType.Percent, 36));
        _content.ColumnStyles.Add(new(SizeType.Percent, 64));
        _content.RowStyles.Add(new(SizeType.Percent, 100));
        _content.Controls.Add(_listCard, 0, 0);
        _content.Controls.Add(_editorCard, 1, 0);

        _statusLabel = new Label
        {
            AutoSize = true,
            Margin = new(0, 4, 0, 0)
        };

        _root = PelriToPageLayout.CreateVerticalLayout(3);
        _root.RowStyles.Clear();
        _root.RowStyles.Add(new(SizeType.AutoSize));
        _root.RowStyles.Add(new(SizeType.Percent, 100));
        _root.RowStyles.Add(new(SizeType.AutoSize));
        _root.Controls.Add(_header, 0, 0);
        _root.Controls.Add(_content, 0, 1);
        _root.Controls.Add(_statusLabel, 0, 2);

        // Scroll bars appear once the page is shorter than 500 pixels.
        AutoScroll = true;
        AutoScrollMinSize = new(0, 500);
        Controls.Add(_root);
        // The runner gets the controls it updates, the shared coordinator and status object, and a
        // delegate that reads _initialized each time it is called rather than its value now.
        _runner = new(
            "Meetings",
            _logger,
            this,
            _operations,
            _operationStatus,
            _statusLabel,
            _validationLabel,
            _retryButton,
            () => _initialized);

        // Starts on the empty state, with editing disabled and the light palette, until a meeting
        // is shown or ApplyTheme is called.
        ShowEditorSurface(show: false);
        SetEditorEnabled(false);
        ApplyTheme(PelriToPalette.Light);
    }

    /// <summary>
    /// Runs the first load once. The active meeting is fetched first, so the reload selects it when
    /// no other choice applies.
    /// </summary>
    internal async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        if (_initialized)
            return;

        await RunPageOperationAsync(
            async () =>
            {
                var active = await RunDatabaseAsync(token => _service.GetActiveAsync(token));
                await ReloadMeetingsAsync(active?.Meeting.Id);
                // Set only after the reload returns. A run that throws earlier leaves the page
                // uninitialized, so a later call loads again.
                _initialized = true;
            },
            "load Meetings",
            cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Returns true only if the meeting with this id ends up selected. It performs the first load
    /// itself when the page has not been initialized, and is not retryable.
    /// </summary>
    internal async Task<bool> OpenRecordAsync(
        long id,
        CancellationToken cancellationToken = default)
    {
        var opened = false;
        await RunPageOperationAsync(
            async () =>
            {
                if (!_initialized)
                {
                    var active = await RunDatabaseAsync(token => _service.GetActiveAsync(token));
                    await ReloadMeetingsAsync(active?.Meeting.Id);
                    _initialized = true;
                }

                var meeting = await RunDatabaseAsync(token => _service.GetAsync(id, token));
                // A missing meeting, or a deleted one while deleted meetings are hidden, returns
                // false without a reload. For example, deleted meeting 7 with _showDeleted false.
                if (meeting is null || (meeting.Meeting.DeletedAt.HasValue && !_showDeleted))
                    return;

                await ReloadMeetingsAsync(id);
                // ReloadMeetingsAsync can fall back to the active meeting or clear the editor when
                // the id is not listed, so the selection is checked afterwards instead of assumed.
                opened = _selectedMeeting?.Meeting.Id == id;
            },
            "open that Meeting",
            retryable: false,
            cancellationToken: cancellationToken);
        return opened;
    }

    /// <summary>
    /// Stores the callback that the relation editors' Open requests are routed to through
    /// OpenRelatedAsync.
    /// </summary>
    internal void SetRelatedNavigator(Func<VaultSearchTarget, Task<bool>> navigator)
        => _navigateRelated = navigator ?? throw new ArgumentNullException(nameof(navigator));

    /// <summary>
    /// Stores the palette and recolours every surface. Headings and field labels use primary text,
    /// hints and status use secondary text, and validation uses the error colour.
    /// </summary>
    public void ApplyTheme(PelriToPalette palette)
    {
        _palette = palette;
        BackColor = palette.PageBackground;
        _root.BackColor = palette.PageBackground;
        _header.BackColor = palette.PageBackground;
        _headerActions.BackColor = palette.PageBackground;
        _content.BackColor = palette.PageBackground;
        _listCard.BackColor = palette.CardBackground;
        _editorCard.BackColor = palette.CardBackground;
        _editorLayout.BackColor = palette.CardBackground;
        _editorEmptyStateLayout.BackColor = palette.CardBackground;
        _editorActions.BackColor = palette.CardBackground;

        foreach (var label in new Label[]
        {
            _titleLabel,
            _editorTitleLabel,
            _meetingTitleLabel,
            _startLabel,
            _stopLabel,
            _detailsLabel
        })
        {
            label.ForeColor = palette.PrimaryText;
        }

        foreach (var label in new Label[]
        {
            _descriptionLabel,
            _listStateLabel,
            _editorStateLabel,
            _editorEmptyStateLabel,
            _statusLabel
        })
        {
            label.ForeColor = palette.SecondaryText;
        }

        _validationLabel.ForeColor = palette.Error;
        PelriToPageTheme.ApplyTextBoxTheme(_meetingTitleTextBox, palette);
        PelriToPageTheme.ApplyTextBoxTheme(_detailsTextBox, palette);
        _startField.ApplyTheme(palette);
        _stopField.ApplyTheme(palette);
        PelriToPageTheme.ApplyListTheme(_meetingsList, palette);
        PelriToPageTheme.ApplyListTheme(_historyList, palette);
        _relatedTabs.BackColor = palette.CardBackground;
        _relatedTabs.ForeColor = palette.PrimaryText;
        // Only the custom tab control can redraw itself for the new palette.
        if (_relatedTabs is PelriToTabControl customTabs)
            customTabs.RefreshTheme();
        foreach (TabPage tab in _relatedTabs.TabPages)
        {
            tab.BackColor = palette.CardBackground;
            tab.ForeColor = palette.PrimaryText;
        }
        _attendeesEditor.ApplyTheme(palette);
        _notesEditor.ApplyTheme(palette);
        _tasksEditor.ApplyTheme(palette);
        ApplyButtonThemes();
    }

    /// <summary>
    /// Ctrl+N starts or resumes, Ctrl+S saves only while Save is enabled, and Escape cancels only
    /// while a meeting is selected. The operations are started without awaiting, and returning true
    /// consumes the key. Other keys go to the base class.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == (Keys.Control | Keys.N))
        {
            // Not awaited, because ProcessCmdKey must return at once; the runner handles any
            // failure.
            _ = RunPageOperationAsync(StartOrResumeAsync, "start or resume the Meeting");
            return true;
        }

        if (keyData == (Keys.Control | Keys.S) && _saveButton.Enabled)
        {
            _ = RunPageOperationAsync(SaveAsync, "save the Meeting");
            return true;
        }

        if (keyData == Keys.Escape && _selectedMeeting is not null)
        {
            CancelEdit();
            return true;
        }

        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>
    /// These test hooks call the same paths as the buttons, or read control state directly, so
    /// tests exercise the real behaviour.
    /// </summary>
    internal Task StartMeetingForTestAsync()
        => RunPageOperationAsync(StartOrResumeAsync, "start or resume the Meeting");

    /// <summary>
    /// The title is assigned through Text rather than SetMeetingTitleText, so it counts as a user
    /// edit and clears the automatic title.
    /// </summary>
    internal void SetEditorForTest(string title, string details, DateTimeOffset startAt, DateTimeOffset? stopAt)
    {
        _meetingTitleTextBox.Text = title;
        _detailsTextBox.Text = details;
        _startField.SetUtcValue(startAt);
        _stopField.SetUtcValue(stopAt);
    }

    internal int MeetingItemCount => _meetingsList.Items.Count;

    internal long? SelectedMeetingId => _selectedMeeting?.Meeting.Id;

    internal string ValidationText => _validationLabel.Text;

    internal string DeleteRestoreButtonText => _deleteRestoreButton.Text;

    internal string StopButtonText => _stopButton.Text;

    internal bool ShowDeleted => _showDeleted;

    internal bool ShowingEditor => _showingEditor;

    internal bool ShowingEmptyState => !_showingEditor;

    internal string EditorStateText => _editorStateLabel.Text;

    internal Color MeetingsListBackColor => _meetingsList.BackColor;

    internal Color DetailsInputBackColor => _detailsTextBox.BackColor;

    internal Color StartInputBackColor => _startField.InputBackColor;

    internal int HistoryItemCount => _historyList.Items.Count;

    internal int AttendeeItemCount => _attendeesEditor.ItemCount;

    internal int LinkedNoteItemCount => _notesEditor.ItemCount;

    internal int LinkedTaskItemCount => _tasksEditor.ItemCount;

    internal int AttendeeOptionCount => _attendeesEditor.OptionCount;

    internal bool AttendeeAddEnabled => _attendeesEditor.AddEnabled;

    internal bool LinkedNoteAddEnabled => _notesEditor.AddEnabled;

    internal bool LinkedTaskAddEnabled => _tasksEditor.AddEnabled;

    internal string EditorTitle => _meetingTitleTextBox.Text;

    internal string EditorDetails => _detailsTextBox.Text;

    internal bool RetryVisible => _retryButton.Visible;

    internal string StatusText => _statusLabel.Text;

    internal IReadOnlyList<string> RelatedTabTexts =>
        _relatedTabs.TabPages.Cast<TabPage>().Select(page => page.Text).ToArray();

    internal bool EditorActionsAreAboveRelatedTabs
        => _editorLayout.GetRow(_editorActions) < _editorLayout.GetRow(_relatedTabs);

    internal bool EditorActionsWrapContents => _editorActions.WrapContents;

    /// <summary>
    /// Reads row 5 by index, so it depends on the row order set in the constructor.
    /// </summary>
    internal float DetailsHeightPercent => _editorLayout.RowStyles[5].Height;

    internal float RelatedTabsHeightPercent => _editorLayout.RowStyles[8].Height;

    internal int HeaderHeight => _header.Height;

    internal bool IsScrollable => VerticalScroll.Visible;

    internal void ShowEditorSurfaceForTest(bool showEditor)
        => ShowEditorSurface(showEditor);

    internal Task SaveForTestAsync()
        => RunPageOperationAsync(SaveAsync, "save the Meeting");

    internal Task StopForTestAsync()
        => RunPageOperationAsync(StopAsync, "stop the Meeting");

    internal Task DeleteOrRestoreForTestAsync()
        => RunPageOperationAsync(DeleteOrRestoreAsync, "change the Meeting lifecycle state");

    internal Task OpenAttendeePickerForTestAsync()
        => _attendeesEditor.RefreshOptionsForTestAsync();

    internal void SelectAttendeeOptionForTest(long id)
        => _attendeesEditor.SelectOptionForTest(id);

    internal void SelectLinkedNoteOptionForTest(long id)
        => _notesEditor.SelectOptionForTest(id);

    internal void SelectLinkedTaskOptionForTest(long id)
        => _tasksEditor.SelectOptionForTest(id);

    internal void AddAttendeeForTest()
        => _attendeesEditor.AddForTest();

    internal void AddLinkedNoteForTest()
        => _notesEditor.AddForTest();

    internal void AddLinkedTaskForTest()
        => _tasksEditor.AddForTest();

    /// <summary>
    /// Selects the list item with events muted, then loads by id. The load runs even if the id is
    /// not in the list, because ShowMeetingAsync fetches from the service.
    /// </summary>
    internal async Task SelectMeetingForTestAsync(long id)
    {
        SelectListItem(id);
        await RunPageOperationAsync(() => ShowMeetingAsync(id), "load the selected Meeting");
    }

    /// <summary>
    /// Resumes the known active meeting if there is one. Otherwise it starts a new meeting,
    /// remembers its generated default title as the automatic title, reloads so the meeting is
    /// selected, and focuses the title with its text selected so typing replaces it.
    /// </summary>
    private async Task StartOrResumeAsync()
    {
        // If the active meeting is not in the current list, nothing is shown and no new meeting is
        // started.
        if (_activeMeetingId is long id)
        {
            if (SelectListItem(id))
                await ShowMeetingAsync(id);
            return;
        }

        // On failure the errors are shown and nothing is reloaded.
        var result = await RunDatabaseAsync(token => _service.StartAsync(new(
            Origin: VaultChangeOrigin.User),
            token));
        if (!result.Succeeded)
        {
            ShowValidation(result.Errors);
            return;
        }

        var meeting = result.Value!;
        _validationLabel.Text = string.Empty;
        SetStatusMessage("Meeting started. Add details, attendees, or outcomes, then save changes.");
        // This must run before the reload. ShowMeetingAsync keeps automatic title state only when
        // its meeting id equals the meeting being shown.
        SetAutomaticTitleState(meeting.Meeting.Id, MeetingTitleFormatter.CreateDefault(meeting.Meeting.StartAt));
        await ReloadMeetingsAsync(meeting.Meeting.Id);
        // Selecting all the text lets the user overwrite the default title at once.
        _meetingTitleTextBox.Focus();
        _meetingTitleTextBox.SelectAll();
    }

    /// <summary>
    /// Needs a selected meeting and valid dates. It sends the whole editor state, including the
    /// sorted relation ids, then reloads and reselects the saved meeting.
    /// </summary>
    private async Task SaveAsync()
    {
        if (_selectedMeeting is null) return;
        if (ReadEditValues() is not MeetingEditValues values) return;

        var result = await RunDatabaseAsync(token => _service.UpdateAsync(new(
            _selectedMeeting.Meeting.Id,
            values,
            VaultChangeOrigin.User),
            token));
        if (!result.Succeeded)
        {
            ShowValidation(result.Errors);
            return;
        }

        var meeting = result.Value!;
        _validationLabel.Text = string.Empty;
        SetStatusMessage("Changes saved.");
        await ReloadMeetingsAsync(meeting.Meeting.Id);
    }

    /// <summary>
    /// Same shape as SaveAsync, but calls StopAsync with the current editor values, so the values
    /// are sent along with the stop request.
    /// </summary>
    private async Task StopAsync()
    {
        if (_selectedMeeting is null) return;
        if (ReadEditValues() is not MeetingEditValues values) return;

        var result = await RunDatabaseAsync(token => _service.StopAsync(new(
            _selectedMeeting.Meeting.Id,
            values,
            VaultChangeOrigin.User),
            token));
        if (!result.Succeeded)
        {
            ShowValidation(result.Errors);
            return;
        }

        _validationLabel.Text = string.Empty;
        SetStatusMessage("Meeting stopped.");
        await ReloadMeetingsAsync(result.Value!.Meeting.Id);
    }

    /// <summary>
    /// A deleted meeting is restored with no confirmation and no editor read. A live meeting is
    /// read first, so bad dates stop the delete before the prompt. It is then confirmed and
    /// soft-deleted together with the current values.
    /// </summary>
    private async Task DeleteOrRestoreAsync()
    {
        if (_selectedMeeting is not { } selected) return;

        // A set DeletedAt means the same button acts as Restore.
        if (selected.Meeting.DeletedAt.HasValue)
        {
            var restored = await RunDatabaseAsync(token => _service.RestoreAsync(new(
                selected.Meeting.Id,
                VaultChangeOrigin.User),
                token));
            if (!restored.Succeeded)
            {
                ShowValidation(restored.Errors);
                return;
            }

            _validationLabel.Text = string.Empty;
            SetStatusMessage("Meeting restored.");
            await ReloadMeetingsAsync(restored.Value!.Meeting.Id);
            return;
        }

        // Reading values before confirming means bad dates never reach the confirmation prompt.
        if (ReadEditValues() is not MeetingEditValues values) return;
        if (!_confirmDelete(selected.Meeting)) return;

        var result = await RunDatabaseAsync(token => _service.SoftDeleteAsync(
            new(selected.Meeting.Id, values, VaultChangeOrigin.User),
            token));
        if (!result.Succeeded)
        {
            ShowValidation(result.Errors);
            return;
        }

        _validationLabel.Text = string.Empty;
        SetStatusMessage("Meeting deleted.");
        // Passes null so the selection falls to the active meeting if one remains, or the editor
        // clears. The deleted meeting can no longer count as active.
        await ReloadMeetingsAsync(null);
    }

    /// <summary>
    /// Checks start, then stop. On the first failure it writes that field's error, focuses the
    /// field and returns null, and every caller then stops. Title and details are not checked here;
    /// service errors come back through ShowValidation.
    /// </summary>
    private MeetingEditValues? ReadEditValues()
    {
        if (!_startField.TryGetUtcValue(out var startAt, out var startError))
        {
            _validationLabel.Text = startError!;
            _startField.Focus();
            return null;
        }
        if (!_stopField.TryGetUtcValue(out var stopAt, out var stopError))
        {
            _validationLabel.Text = stopError!;
            _stopField.Focus();
            return null;
        }
        // The start field does not allow empty values, so a successful read is treated as having a
        // value.
        return new(
            _meetingTitleTextBox.Text,
            startAt!.Value,
            stopAt,
            _detailsTextBox.Text,
            _attendeesEditor.Ids,
            _notesEditor.Ids,
            _tasksEditor.Ids);
    }

    /// <summary>
    /// Flips the view and reloads while trying to keep the current meeting. A deleted meeting that
    /// is now hidden falls back to the active meeting or the empty state.
    /// </summary>
    private async Task ToggleDeletedAsync()
    {
        _showDeleted = !_showDeleted;
        await ReloadMeetingsAsync(_selectedMeeting?.Meeting.Id);
    }

    /// <summary>
    /// No selection, or an item without a MeetingRecord tag, clears the editor.
    /// </summary>
    private async Task LoadSelectedMeetingAsync()
    {
        if (_meetingsList.SelectedItems.Count == 0
            || _meetingsList.SelectedItems[0].Tag is not MeetingRecord selected)
        {
            ClearEditor();
            return;
        }

        await ShowMeetingAsync(selected.Id);
    }

    /// <summary>
    /// Fetches a fresh aggregate rather than trusting the list row; null clears the editor. It
    /// fills the fields and relation editors, writes the state line, shows and enables the editor,
    /// then loads the history.
    /// </summary>
    private async Task ShowMeetingAsync(long id)
    {
        var selected = await RunDatabaseAsync(token => _service.GetAsync(id, token));
        if (selected is null)
        {
            ClearEditor();
            return;
        }

        _selectedMeeting = selected;
        var meeting = selected.Meeting;

        // Automatic title state survives only when the same meeting is shown again, as right after
        // Start. Showing any other meeting drops it.
        if (_automaticTitleMeetingId != meeting.Id)
            ClearAutomaticTitleState();

        // Goes through SetMeetingTitleText so loading a title is not taken as a user edit.
        SetMeetingTitleText(meeting.Title);
        _detailsTextBox.Text = meeting.Details ?? string.Empty;
        _startField.SetUtcValue(meeting.StartAt);
        _stopField.SetUtcValue(meeting.StopAt);
        // Items carry their deleted flag, so the list shows the Recently Deleted suffix and Open
        // stays disabled for them.
        _attendeesEditor.SetItems(selected.Attendees.Select(value => new RelationItem(
            value.PersonId,
            value.Name,
            VaultSearchRecordType.Person,
            value.DeletedAt.HasValue)));
        _notesEditor.SetItems(selected.LinkedNotes.Select(value => new RelationItem(
            value.NoteId,
            value.DisplayTitle,
            VaultSearchRecordType.Note,
            value.DeletedAt.HasValue)));
        _tasksEditor.SetItems(selected.LinkedTasks.Select(value => new RelationItem(
            value.TaskId,
            value.Title,
            VaultSearchRecordType.Task,
            value.DeletedAt.HasValue)));
        _validationLabel.Text = string.Empty;
        // Deleted takes priority over stopped. For example, meeting 12 with no stop time reads
        // "Meeting #12 — Active since" and its local start.
        _editorStateLabel.Text = meeting.DeletedAt.HasValue
            ? $"Meeting #{meeting.Id} — Recently Deleted"
            : meeting.StopAt is null
                ? $"Meeting #{meeting.Id} — Active since {meeting.StartAt.ToLocalTime():g}"
                : $"Meeting #{meeting.Id} — Stopped {meeting.StopAt.Value.ToLocalTime():g}";
        ShowEditorSurface(show: true);
        SetEditorEnabled(true);
        await LoadHistoryAsync(meeting.Id);
    }

    /// <summary>
    /// Refreshes the link options, then the list, recomputes the active meeting, and rebuilds the
    /// rows with events muted. Selection then falls through from the requested id, to the active
    /// meeting, to an empty editor. For example, if id 5 is hidden and meeting 9 is active, meeting
    /// 9 is shown.
    /// </summary>
    private async Task ReloadMeetingsAsync(long? selectId)
    {
        var options = await RunDatabaseAsync(token => _service.GetLinkOptionsAsync(token));
        SetLinkOptions(options);

        var meetings = await RunDatabaseAsync(token => _service.ListAsync(_showDeleted, token));
        // Takes the first match in the order the service returned.
        _activeMeetingId = meetings.FirstOrDefault(meeting =>
            !meeting.DeletedAt.HasValue && meeting.StopAt is null)?.Id;

        // Muting the flag stops Items.Clear and the adds from triggering loads; the finally resets
        // it even if building a row throws.
        _suppressSelection = true;
        try
        {
            _meetingsList.BeginUpdate();
            _meetingsList.Items.Clear();
            foreach (var meeting in meetings)
            {
                var item = new ListViewItem(meeting.Title) { Tag = meeting };
                item.SubItems.Add(meeting.StartAt.ToLocalTime().ToString("g"));
                item.SubItems.Add(meeting.StopAt?.ToLocalTime().ToString("g") ?? string.Empty);
                item.SubItems.Add(DisplayState(meeting));
                _meetingsList.Items.Add(item);
            }
        }
        finally
        {
            _meetingsList.EndUpdate();
            _suppressSelection = false;
        }

        PelriToPageLayout.ApplyListDeletedEmptyHint(
            _listStateLabel,
            meetings.Count,
            _showDeleted,
            "meetings");
        _newButton.Text = _activeMeetingId is null ? "&Start Meeting" : "&Resume Active";
        ApplyButtonThemes();
        AdjustMeetingColumns();

        // The requested id is used only if it appears in the freshly loaded list.
        var preferred = selectId is null
            ? null
            : meetings.FirstOrDefault(meeting => meeting.Id == selectId.Value);

        // ShowMeetingAsync is called directly because SelectListItem selects with events muted.
        if (preferred is not null && SelectListItem(preferred.Id))
        {
            await ShowMeetingAsync(preferred.Id);
        }
        else if (_activeMeetingId is not null && SelectListItem(_activeMeetingId.Value))
        {
            await ShowMeetingAsync(_activeMeetingId.Value);
        }
        else
        {
            ClearEditor();
        }
    }

    /// <summary>
    /// Pushes the service's choices into the three editors; each editor keeps its previously chosen
    /// option when that id is still offered.
    /// </summary>
    private void SetLinkOptions(MeetingLinkOptions options)
    {
        _attendeesEditor.SetOptions(options.People.Select(option => new RelationOption(
            option.PersonId,
            option.Name)));
        _notesEditor.SetOptions(options.Notes.Select(option => new RelationOption(
            option.NoteId,
            option.DisplayTitle)));
        // Task choices show their status, for example "Plan (Open)". Added items keep this text
        // until the meeting is reloaded.
        _tasksEditor.SetOptions(options.Tasks.Select(option => new RelationOption(
            option.TaskId,
            option.Title + " (" + DisplayStatus(option.Status) + ")")));
    }

    /// <summary>
    /// Raised when a relation picker's dropdown opens; it runs as its own page operation so
    /// failures go through the runner.
    /// </summary>
    private async Task RefreshLinkOptionsAsync()
    {
        await RunPageOperationAsync(
            RefreshLinkOptionsCoreAsync,
            "refresh Meeting choices");
    }

    private async Task RefreshLinkOptionsCoreAsync()
    {
        var options = await RunDatabaseAsync(token => _service.GetLinkOptionsAsync(token));
        SetLinkOptions(options);
    }

    private void SetAutomaticTitleState(long meetingId, string baseTitle)
    {
        _automaticTitleMeetingId = meetingId;
        _automaticTitleBase = baseTitle;
    }

    private void ClearAutomaticTitleState()
    {
        _automaticTitleMeetingId = null;
        _automaticTitleBase = null;
    }

    /// <summary>
    /// Raises the flag around the assignment so TextChanged keeps the automatic title; the finally
    /// lowers it even if a handler throws.
    /// </summary>
    private void SetMeetingTitleText(string title)
    {
        _suppressAutomaticTitleTracking = true;
        try
        {
            _meetingTitleTextBox.Text = title;
        }
        finally
        {
            _suppressAutomaticTitleTracking = false;
        }
    }

    /// <summary>
    /// Runs after a user adds or removes an attendee. It rewrites the title only while the
    /// automatic state belongs to the selected meeting. The title is built from the stored base and
    /// the attendee names in display order, and written without clearing that state.
    /// </summary>
    private void UpdateAutomaticTitleForAttendees()
    {
        if (_selectedMeeting is null
            || !_automaticTitleMeetingId.HasValue
            || _selectedMeeting.Meeting.Id != _automaticTitleMeetingId.Value
            || _automaticTitleBase is null)
        {
            return;
        }

        SetMeetingTitleText(MeetingTitleFormatter.CreateWithAttendees(
            _automaticTitleBase,
            _attendeesEditor.DisplayTexts));
    }

    /// <summary>
    /// Replaces the history rows with the meeting's journal, taking entries in reverse so the last
    /// entry returned appears first.
    /// </summary>
    private async Task LoadHistoryAsync(long meetingId)
    {
        var journal = await RunDatabaseAsync(token => _service.GetJournalAsync(meetingId, token));
        _historyList.BeginUpdate();
        try
        {
            _historyList.Items.Clear();
            // Reverse here is the LINQ extension on the journal sequence.
            foreach (var entry in journal.Reverse())
            {
                var item = new ListViewItem(entry.CreatedAt.ToLocalTime().ToString("g"));
                item.SubItems.Add(entry.Summary);
                _historyList.Items.Add(item);
            }
        }
        finally
        {
            _historyList.EndUpdate();
        }

        AdjustHistoryColumns();
    }

    /// <summary>
    /// Not retryable. It does nothing until a navigator is set, and the navigator's bool result is
    /// ignored.
    /// </summary>
    private async Task OpenRelatedAsync(VaultSearchTarget target)
    {
        await RunPageOperationAsync(
            async () =>
            {
                if (_navigateRelated is not null)
                    await _navigateRelated(target);
            },
            "open the linked record",
            retryable: false);
    }

    /// <summary>
    /// With a meeting selected, it reloads that meeting from the service to discard edits, without
    /// awaiting, and sets the status at once. Otherwise it clears the editor.
    /// </summary>
    private void CancelEdit()
    {
        if (_selectedMeeting is not null)
        {
            // Captures the field in the lambda, so the id is read when the operation runs.
            _ = RunPageOperationAsync(
                () => ShowMeetingAsync(_selectedMeeting.Meeting.Id),
                "discard Meeting changes");
            SetStatusMessage("Changes discarded.");
        }
        else
        {
            ClearEditor();
            // The empty workspace has its own instruction. Clear any
            // operation status inherited from an opened record.
            SetStatusMessage(string.Empty);
        }
    }

    /// <summary>
    /// Resets every input to new-meeting defaults, empties the relation and history lists, then
    /// shows the empty state with editing disabled. The automatic title is cleared before the title
    /// is blanked.
    /// </summary>
    private void ClearEditor()
    {
        _selectedMeeting = null;
        ClearAutomaticTitleState();
        SetMeetingTitleText(string.Empty);
        _detailsTextBox.Clear();
        // The start field does not allow empty values, so it gets the current time instead of
        // being blanked.
        _startField.SetUtcValue(DateTimeOffset.UtcNow);
        _stopField.SetUtcValue(null);
        _attendeesEditor.SetItems([]);
        _notesEditor.SetItems([]);
        _tasksEditor.SetItems([]);
        _historyList.Items.Clear();
        _validationLabel.Text = string.Empty;
        ShowEditorSurface(show: false);
        SetEditorEnabled(false);
    }

    /// <summary>
    /// Shows one surface, hides the other and brings the shown one to front, since both fill the
    /// same card.
    /// </summary>
    private void ShowEditorSurface(bool show)
    {
        _showingEditor = show;
        _editorLayout.Visible = show;
        _editorEmptyStateLayout.Visible = !show;
        if (show)
            _editorLayout.BringToFront();
        else
            _editorEmptyStateLayout.BringToFront();
    }

    /// <summary>
    /// The message passes through _operationStatus, so the label shows the text that object
    /// produces, not necessarily the raw message.
    /// </summary>
    private void SetStatusMessage(string? message)
    {
        _operationStatus.SetMessage(message);
        _statusLabel.Text = _operationStatus.Text;
    }

    /// <summary>
    /// Every user action runs through the runner with a short description of what it does.
    /// Retryable actions can be repeated through the Retry button.
    /// </summary>
    private Task RunPageOperationAsync(
        Func<Task> operation,
        string description,
        bool retryable = true,
        CancellationToken cancellationToken = default)
        => _runner.RunAsync(operation, description, retryable, cancellationToken);

    /// <summary>
    /// Every service call on this page goes through here; the runner supplies the cancellation
    /// token.
    /// </summary>
    private Task<T> RunDatabaseAsync<T>(
        Func<CancellationToken, Task<T>> databaseWork)
        => _runner.RunDatabaseAsync(databaseWork);

    private Task RetryAsync()
        => _runner.RetryAsync();

    /// <summary>
    /// The coordinator is disposed only on the disposing path, before the base class disposes the
    /// child controls.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
            _operations.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Joins all messages, one per line. It focuses the field of the first error only, matching
    /// "title", "start_at" or "stop_at". Any other field, or an empty list, leaves focus alone and
    /// the label blank.
    /// </summary>
    private void ShowValidation(IReadOnlyList<VaultValidationError> errors)
    {
        _validationLabel.Text = string.Join(
            Environment.NewLine,
            errors.Select(static error => error.Message));
        // Only the first error decides focus, even when several fields fail.
        var first = errors.FirstOrDefault();
        if (first?.Field == "title")
            _meetingTitleTextBox.Focus();
        else if (first?.Field == "start_at")
            _startField.Focus();
        else if (first?.Field == "stop_at")
            _stopField.Focus();
    }

    /// <summary>
    /// Walks the rows with events muted and stops at the first row whose record has this id. Rows
    /// before it are deselected and rows after it are not visited. Returns false when no row
    /// matches.
    /// </summary>
    private bool SelectListItem(long id)
    {
        _suppressSelection = true;
        try
        {
            foreach (ListViewItem item in _meetingsList.Items)
            {
                var selected = item.Tag is MeetingRecord meeting && meeting.Id == id;
                // Deselects each non-matching row it passes.
                item.Selected = selected;
                if (selected)
                {
                    item.Focused = true;
                    item.EnsureVisible();
                    return true;
                }
            }
            return false;
        }
        finally
        {
            _suppressSelection = false;
        }
    }

    /// <summary>
    /// Any status other than Completed reads as Open.
    /// </summary>
    private static string DisplayStatus(VaultTaskStatus status)
        => status == VaultTaskStatus.Completed ? "Completed" : "Open";

    /// <summary>
    /// Deleted takes priority over Stopped, and neither means Active.
    /// </summary>
    private static string DisplayState(MeetingRecord meeting)
        => meeting.DeletedAt.HasValue
            ? "Deleted"
            : meeting.StopAt.HasValue ? "Stopped" : "Active";

    /// <summary>
    /// Gives the title column whatever the three fixed columns leave, never less than 100 pixels.
    /// It is skipped when the list has no width yet.
    /// </summary>
    private void AdjustMeetingColumns()
    {
        if (_meetingsList.ClientSize.Width <= 0)
            return;

        // 112 + 112 + 64 + 4 = 292. A 500-pixel list gives the title 208; a 350-pixel list would
        // give 58, so it is raised to 100.
        var fixedWidths = 112 + 112 + 64 + 4;
        _meetingsList.Columns[0].Width = Math.Max(
            100,
            _meetingsList.ClientSize.Width - fixedWidths);
        _meetingsList.Columns[1].Width = 112;
        _meetingsList.Columns[2].Width = 112;
        _meetingsList.Columns[3].Width = 64;
    }

    /// <summary>
    /// Skipped at zero width, for the same reason as the meetings list.
    /// </summary>
    private void AdjustHistoryColumns()
    {
        if (_historyList.ClientSize.Width <= 0)
            return;

        _historyList.Columns[0].Width = 124;
        // The Change column gets width minus 128, at least 160; for example, 600 gives 472.
        _historyList.Columns[1].Width = Math.Max(
            160,
            _historyList.ClientSize.Width - 128);
    }

    private static TabPage CreateRelationTab(string text, RelationEditor editor)
    {
        var page = new TabPage(text)
        {
            Padding = new(6),
            UseVisualStyleBackColor = false
        };
        page.Controls.Add(editor);
        return page;
    }

    private static TabPage CreateHistoryTab(PelriToListView historyList)
    {
        var page = new TabPage("History")
        {
            Padding = new(6),
            UseVisualStyleBackColor = false
        };
        page.Controls.Add(historyList);
        return page;
    }

    /// <summary>
    /// Fixed 58-pixel label column, with the input taking the rest.
    /// </summary>
    private static TableLayoutPanel CreateTwoColumnField(Control label, Control input)
    {
        var row = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 2,
            RowCount = 1,
            Margin = new(0),
            Padding = new(0)
        };
        row.ColumnStyles.Add(new(SizeType.Absolute, 58));
        row.ColumnStyles.Add(new(SizeType.Percent, 100));
        row.Controls.Add(label, 0, 0);
        row.Controls.Add(input, 1, 0);
        return row;
    }

    /// <summary>
    /// The combo box shows ToString, so the option displays its Text.
    /// </summary>
    private sealed record RelationOption(long Id, string Text)
    {
        public override string ToString() => Text;
    }

    /// <summary>
    /// The ListBox shows ToString, so deleted references get the Recently Deleted suffix.
    /// </summary>
    private sealed record RelationItem(
        long Id,
        string Text,
        VaultSearchRecordType RecordType,
        bool Deleted)
    {
        public override string ToString()
            => Deleted ? Text + " — Recently Deleted" : Text;
    }

    /// <summary>
    /// A picker combo, Add/Remove/Open buttons and a ListBox of chosen items, whose ids become the
    /// saved relation ids. It raises OptionsOpening when the dropdown opens and ItemsChanged after
    /// a user add or remove. OpenRequested asks the host to navigate.
    /// </summary>
    private sealed class RelationEditor : UserControl
    {
        private readonly VaultSearchRecordType _recordType;
        private readonly TableLayoutPanel _layout;
        private readonly PelriToComboBox _options;
        private readonly Button _addButton;
        private readonly Button _removeButton;
        private readonly Button _openButton;
        private readonly ListBox _items;
        private PelriToPalette _palette = PelriToPalette.Light;

        internal RelationEditor(
            string accessibleName,
            string optionAccessibleName,
            VaultSearchRecordType recordType)
        {
            _recordType = recordType;
            Dock = DockStyle.Fill;
            Margin = new(0);

            _options = new()
            {
                Dock = DockStyle.Fill,
                DropDownStyle = ComboBoxStyle.DropDownList,
                AccessibleName = optionAccessibleName,
                Margin = new(0, 0, 6, 4),
                TabStop = true
            };
            // Add depends on the chosen option, so the buttons are re-evaluated.
            _options.SelectedIndexChanged += (_, _) => RefreshButtons();
            // Lets the host reload the choices each time the dropdown opens.
            _options.DropDown += async (_, _) => await RefreshOptionsAsync();
            _addButton = PelriToPageLayout.CreateButton(
                "&Add",
                (_, _) => AddSelected());
            _removeButton = PelriToPageLayout.CreateButton(
                "&Remove",
                (_, _) => RemoveSelected());
            _openButton = PelriToPageLayout.CreateButton(
                "&Open",
                async (_, _) => await OpenSelectedAsync());
            var actions = new FlowLayoutPanel
            {
                AutoSize = true,
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Margin = new(0)
            };
            actions.Controls.Add(_addButton);
            actions.Controls.Add(_removeButton);
            actions.Controls.Add(_openButton);

            _items = new()
            {
                Dock = DockStyle.Fill,
                AccessibleName = accessibleName,
                BorderStyle = BorderStyle.FixedSingle,
                IntegralHeight = false,
                Margin = new(0),
                TabStop = true
            };
            _items.SelectedIndexChanged += (_, _) => RefreshButtons();

            _layout = new()
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 2,
                Margin = new(0),
                Padding = new(0)
            };
            _layout.ColumnStyles.Add(new(SizeType.Percent, 58));
            _layout.ColumnStyles.Add(new(SizeType.Percent, 42));
            _layout.RowStyles.Add(new(SizeType.AutoSize));
            _layout.RowStyles.Add(new(SizeType.Percent, 100));
            _layout.Controls.Add(_options, 0, 0);
            _layout.Controls.Add(actions, 1, 0);
            _layout.Controls.Add(_items, 0, 1);
            _layout.SetColumnSpan(_items, 2);
            Controls.Add(_layout);

            ApplyTheme(PelriToPalette.Light);
            RefreshButtons();
        }

        internal event Func<VaultSearchTarget, Task>? OpenRequested;
        internal event Func<Task>? OptionsOpening;
        internal event Action? ItemsChanged;

        /// <summary>
        /// Sorted by id, not in display order, so saved values do not depend on list order.
        /// </summary>
        internal IReadOnlyList<long> Ids
            => _items.Items.OfType<RelationItem>()
                .Select(static item => item.Id)
                .Order()
                .ToArray();

        internal int ItemCount => _items.Items.Count;

        internal int OptionCount => _options.Items.Count;

        internal bool AddEnabled => _addButton.Enabled;

        /// <summary>
        /// Ordered by text ignoring case, then by id, which matches the order SetItems uses.
        /// </summary>
        internal IReadOnlyList<string> DisplayTexts
            => _items.Items.OfType<RelationItem>()
                .OrderBy(static item => item.Text, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(static item => item.Id)
                .Select(static item => item.Text)
                .ToArray();

        /// <summary>
        /// Remembers the chosen option's id, refills the combo, and reselects that id if it is
        /// still offered. Otherwise it picks the first option, or none when the list is empty. For
        /// example, if id 4 moves to index 2, index 2 is selected.
        /// </summary>
        internal void SetOptions(IEnumerable<RelationOption> values)
        {
            var selectedId = (_options.SelectedItem as RelationOption)?.Id;
            var options = values.ToArray();
            _options.BeginUpdate();
            try
            {
                _options.Items.Clear();
                foreach (var option in options)
                    _options.Items.Add(option);

                // The lambda returns false for every option when nothing was selected, giving -1.
                var selectedIndex = Array.FindIndex(
                    options,
                    option => selectedId.HasValue && option.Id == selectedId.Value);
                _options.SelectedIndex = selectedIndex >= 0
                    ? selectedIndex
                    : _options.Items.Count == 0
                        ? -1
                        : 0;
            }
            finally
            {
                _options.EndUpdate();
            }

            RefreshButtons();
        }

        internal void SelectOptionForTest(long id)
        {
            var value = _options.Items.OfType<RelationOption>().FirstOrDefault(value => value.Id == id)
                ?? throw new ArgumentOutOfRangeException(nameof(id));
            _options.SelectedItem = value;
        }

        internal void AddForTest()
            => AddSelected();

        internal Task RefreshOptionsForTestAsync()
            => RefreshOptionsAsync();

        /// <summary>
        /// Replaces the items in sorted order without raising ItemsChanged, so loading a meeting
        /// never rewrites the automatic title.
        /// </summary>
        internal void SetItems(IEnumerable<RelationItem> values)
        {
            _items.BeginUpdate();
            try
            {
                _items.Items.Clear();
                foreach (var value in values.OrderBy(
                    static value => value.Text,
                    StringComparer.CurrentCultureIgnoreCase)
                    .ThenBy(static value => value.Id))
                {
                    _items.Items.Add(value);
                }
            }
            finally
            {
                _items.EndUpdate();
            }

            RefreshButtons();
        }

        /// <summary>
        /// Enabling changes the colours, so the theme is reapplied after the buttons are refreshed.
        /// </summary>
        internal void SetEditingEnabled(bool enabled)
        {
            _options.Enabled = enabled;
            // A disabled editor keeps its list usable when it holds items, so references can still
            // be selected and opened.
            _items.Enabled = enabled || _items.Items.Count > 0;
            RefreshButtons();
            ApplyTheme(_palette);
        }

        /// <summary>
        /// The combo colours depend on its Enabled state, so this must run again after that state
        /// changes.
        /// </summary>
        internal void ApplyTheme(PelriToPalette palette)
        {
            _palette = palette;
            BackColor = palette.CardBackground;
            _layout.BackColor = palette.CardBackground;
            _options.BackColor = _options.Enabled
                ? palette.InputBackground
                : palette.DisabledInputBackground;
            _options.ForeColor = _options.Enabled
                ? palette.PrimaryText
                : palette.DisabledForeground;
            _options.RefreshTheme();
            _items.BackColor = palette.InputBackground;
            _items.ForeColor = _items.Enabled
                ? palette.PrimaryText
                : palette.DisabledForeground;
            PelriToButtonTheme.ApplyAction(_addButton, palette, false);
            PelriToButtonTheme.ApplyAction(_removeButton, palette, false);
            PelriToButtonTheme.ApplyAction(_openButton, palette, false);
        }

        /// <summary>
        /// Ignores a missing option or an id already in the list. New items are appended, not
        /// sorted, until the next SetItems.
        /// </summary>
        private void AddSelected()
        {
            if (_options.SelectedItem is not RelationOption option
                || _items.Items.OfType<RelationItem>().Any(item => item.Id == option.Id))
            {
                return;
            }

            // A newly selected option is active; an already-added Deleted
            // reference continues to use its own tombstone styling.
            _items.Items.Add(new RelationItem(option.Id, option.Text, _recordType, false));
            RefreshButtons();
            ItemsChanged?.Invoke();
        }

        /// <summary>
        /// ItemsChanged is raised only when an item was actually removed.
        /// </summary>
        private void RemoveSelected()
        {
            if (_items.SelectedItem is RelationItem item)
            {
                _items.Items.Remove(item);
                ItemsChanged?.Invoke();
            }

            RefreshButtons();
        }
        /// <summary>
        /// Skipped while the picker is disabled or no handler is attached.
        /// </summary>
        private async Task RefreshOptionsAsync()
        {
            if (_options.Enabled && OptionsOpening is not null)
                await OptionsOpening();
        }

        /// <summary>
        /// Deleted references, and a missing handler, are ignored.
        /// </summary>
        private async Task OpenSelectedAsync()
        {
            if (_items.SelectedItem is not RelationItem item
                || item.Deleted
                || OpenRequested is null)
            {
                return;
            }

            await OpenRequested(new(item.RecordType, item.Id));
        }

        /// <summary>
        /// Add needs editing enabled and a chosen option that is not yet in the list. Remove needs
        /// editing and a selected item. Open ignores editing and needs only a selected, non-deleted
        /// item.
        /// </summary>
        private void RefreshButtons()
        {
            var optionsEnabled = _options.Enabled;
            _addButton.Enabled = optionsEnabled
                && _options.SelectedItem is RelationOption option
                && !_items.Items.OfType<RelationItem>().Any(item => item.Id == option.Id);
            _removeButton.Enabled = optionsEnabled && _items.SelectedItem is RelationItem;
            _openButton.Enabled = _items.SelectedItem is RelationItem item && !item.Deleted;
        }
    }
}
