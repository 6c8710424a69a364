/*
 * Shows a two-pane Notes page. The left pane lists notes, and the right pane shows either an
 * editor with the note's history or a centered hint when nothing is open. Each action wraps its
 * work in RunPageOperationAsync, and each INoteService call inside it goes through
 * RunDatabaseAsync; the runner is given the status label, the validation label and the Retry
 * button. ReloadNotesAsync is the hub: it refills the list for the current deleted filter,
 * reselects a note by id, and then either loads that note through ShowNoteAsync or resets through
 * ClearEditor. _selectedNote and _isCreating decide what Save, Cancel and the delete/restore
 * button do, and _suppressSelection keeps programmatic list changes from starting another load.
 */
using PelriTo.Server.Models.Vault;
using PelriTo.Server.Services.Vault;
using Microsoft.Extensions.Logging;

internal sealed partial class PelriToNotesPage : UserControl, IPelriToThemedPage
{
    private readonly INoteService _service;
    /// <summary>
    /// Required callback that receives a note record and returns a bool; the constructor rejects
    /// null.
    /// </summary>
    private readonly Func<NoteRecord, bool> _confirmDelete;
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
    private readonly PelriToListView _notesList;
    private readonly Panel _editorCard;
    private readonly TableLayoutPanel _editorLayout;
    private readonly TableLayoutPanel _editorEmptyStateLayout;
    private readonly Label _editorEmptyStateLabel;
    private readonly Label _editorTitleLabel;
    private readonly Label _editorStateLabel;

    private readonly Label _noteTitleLabel;
    private readonly Label _bodyLabel;
    private readonly TextBox _noteTitleTextBox;
    private readonly TextBox _bodyTextBox;
    private readonly Label _validationLabel;
    private readonly FlowLayoutPanel _editorActions;
    private readonly Button _saveButton;
    private readonly Button _cancelButton;
    private readonly Button _deleteRestoreButton;
    private readonly Label _historyLabel;
    private readonly PelriToListView _historyList;
    private readonly Label _statusLabel;
    private readonly PelriToPageOperationRunner _runner;
    /// <summary>
    /// Disposed together with the page in Dispose; it is also handed to the runner.
    /// </summary>
    private readonly PelriToPageOperationCoordinator _operations = new();
    /// <summary>
    /// Holds the status text shared by the runner and SetStatusMessage; the status label always
    /// shows this object's Text, not the raw message.
    /// </summary>
    private readonly PelriToOperationStatus _operationStatus = new();
    /// <summary>
    /// Remembered so SetEditorEnabled can reapply text box theming with the current colors after
    /// ApplyTheme has run.
    /// </summary>
    private PelriToPalette _palette = PelriToPalette.Light;
    /// <summary>
    /// The note whose fields fill the editor. It is null in create mode and in the empty state.
    /// CancelEdit restores the fields from this cached record without calling the service.
    /// </summary>
    private NoteRecord? _selectedNote;
    /// <summary>
    /// True from BeginNew until a successful save, ShowNoteAsync, CancelEdit or ClearEditor; it
    /// switches SaveAsync between Create and Update and keeps the delete/restore button disabled.
    /// </summary>
    private bool _isCreating;
    /// <summary>
    /// Passed to ListAsync as the include-deleted flag and flipped only by ToggleDeletedAsync.
    /// </summary>
    private bool _showDeleted;
    /// <summary>
    /// While true, the list's SelectedIndexChanged handler does nothing; it is set around each
    /// programmatic change of the list.
    /// </summary>
    private bool _suppressSelection;
    /// <summary>
    /// Set only after a first reload finishes inside InitializeAsync or OpenRecordAsync; the runner
    /// reads it through a lambda.
    /// </summary>
    private bool _initialized;
    private bool _showingEditor;

    /// <summary>
    /// Read-only views of page state and control values; nothing in this class reads them.
    /// </summary>
    internal int NoteItemCount => _notesList.Items.Count;
    internal int HistoryItemCount => _historyList.Items.Count;
    internal long? SelectedNoteId => _selectedNote?.Id;
    internal string ValidationText => _validationLabel.Text;
    internal string StatusText => _statusLabel.Text;
    internal string DeleteRestoreButtonText => _deleteRestoreButton.Text;
    internal bool IsCreating => _isCreating;
    internal bool ShowDeleted => _showDeleted;
    internal bool ShowingEditor => _showingEditor;
    internal bool ShowingEmptyState => !_showingEditor;
    internal string EmptyStateText => _editorEmptyStateLabel.Text;
    internal Color NotesListBackColor => _notesList.BackColor;
    internal Color BodyInputBackColor => _bodyTextBox.BackColor;
    internal bool RetryVisible => _retryButton.Visible;
    internal int HeaderHeight => _header.Height;
    /// <summary>
    /// True once the page is shorter than the 500-pixel AutoScrollMinSize height, because the
    /// vertical scrollbar then appears.
    /// </summary>
    internal bool IsScrollable => VerticalScroll.Visible;
    public PelriToNotesPage(
        INoteService service,
        Func<NoteRecord, bool> confirmDelete,
        ILogger? logger = null)
    {
        // The service and the delete-confirmation callback are required; the logger may be null
        // and is only passed to the runner.
        _service = service ?? throw new ArgumentNullException(nameof(service));
        _confirmDelete = confirmDelete ?? throw new ArgumentNullException(nameof(confirmDelete));
        _logger = logger;
        Dock = DockStyle.Fill;
        Margin = new Padding(0);
        Padding = PelriToSpacing.Page;

        _titleLabel = new Label
        {
            AutoSize = true,
            Font = new Font("Segoe UI Semibold", 15F, FontStyle.Bold, GraphicsUnit.Point),
            Text = "Notes",
            Margin = new Padding(0, 0, 0, 4)
        };

        _descriptionLabel = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(650, 0),
            Font = new Font("Segoe UI", 9.5F, FontStyle.Regular, GraphicsUnit.Point),
            Text = "Capture private notes as plain text or Markdown.",
            Margin = new Padding(0)
        };
        var titleStack = PelriToPageLayout.CreateTitleStack(_titleLabel, _descriptionLabel);

        // New runs synchronously and is ignored while the runner is busy. Show Deleted goes
        // through the runner with a description for its messages, and Retry hands off to the
        // runner's RetryAsync.
        _newButton = PelriToPageLayout.CreateButton("&New Note", (_, _) => BeginNew());
        _showDeletedButton = PelriToPageLayout.CreateButton("Show &Deleted", async (_, _) => await RunPageOperationAsync(ToggleDeletedAsync, "change the Notes view"));
        _retryButton = PelriToPageLayout.CreateButton("&Retry", async (_, _) => await RetryAsync());
        // Retry starts hidden; the runner is given this button.
        _retryButton.Visible = false;

        _headerActions = new FlowLayoutPanel
        {
            Anchor = AnchorStyles.Top | AnchorStyles.Right,
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Margin = new Padding(12, 0, 0, 0),
            Padding = new Padding(0)
        };
        _headerActions.Controls.Add(_newButton);
        _headerActions.Controls.Add(_showDeletedButton);
        _headerActions.Controls.Add(_retryButton);

        _header = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 2,
            RowCount = 1,
            Margin = new Padding(0, 0, 0, 8),
            Padding = new Padding(0)
        };
        _header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        _header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _header.Controls.Add(titleStack, 0, 0);
        _header.Controls.Add(_headerActions, 1, 0);

        _listStateLabel = PelriToPageLayout.CreateListDeletedEmptyHint();

        _notesList = PelriToPageLayout.CreateListView("Notes list");
        _notesList.Columns.Add("Title", 170);
        _notesList.Columns.Add("Updated", 110);
        _notesList.Columns.Add("State", 66);
        // Clicks reach LoadSelectedNoteAsync only when the selection change did not come from code
        // that set _suppressSelection.
        _notesList.SelectedIndexChanged += async (_, _) =>
        {
            if (!_suppressSelection)
                await RunPageOperationAsync(LoadSelectedNoteAsync, "load the selected Note");
        };
        // Keeps the Title column filling the spare width whenever the list resizes.
        _notesList.Resize += (_, _) => AdjustNoteColumns();

        var listBody = PelriToPageLayout.CreateListCardBody(_listStateLabel, _notesList);

        _listCard = new Panel
        {
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 0, 6, 0),
            Padding = new Padding(0)
        };
        _listCard.Controls.Add(listBody);

        _editorTitleLabel = PelriToPageLayout.CreateSectionLabel("Note details", 10.5F);
        _editorStateLabel = new Label
        {
            AutoSize = true,
            Text = "New note",
            Margin = new Padding(0, 0, 0, 8)
        };

        _noteTitleLabel = PelriToPageLayout.CreateFieldLabel("&Title");
        _bodyLabel = PelriToPageLayout.CreateFieldLabel("Note &text");
        _noteTitleTextBox = PelriToPageLayout.CreateTextBox("Note title");
        // The title box stops input at the validator's short-text limit. The body box has no
        // practical limit, so any body length check rests on the service result.
        _noteTitleTextBox.MaxLength = VaultModelValidator.ShortTextMaxLength;
        _bodyTextBox = PelriToPageLayout.CreateTextBox("Note text");
        _bodyTextBox.Multiline = true;
        _bodyTextBox.AcceptsReturn = true;
        _bodyTextBox.MaxLength = int.MaxValue;
        _bodyTextBox.ScrollBars = ScrollBars.Vertical;
        _bodyTextBox.WordWrap = true;
        _bodyTextBox.Dock = DockStyle.Fill;
        // Tab order runs from title to body, then Save, Cancel and Delete/Restore (4 to 6) and the
        // history list (7).
        _noteTitleLabel.TabIndex = 0; _noteTitleTextBox.TabIndex = 1;
        _bodyLabel.TabIndex = 2; _bodyTextBox.TabIndex = 3;

        _validationLabel = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(520, 0),
            Margin = new Padding(0, 7, 0, 0)
        };

        _saveButton = PelriToPageLayout.CreateButton("&Save", async (_, _) => await RunPageOperationAsync(SaveAsync, "save the Note"));
        _cancelButton = PelriToPageLayout.CreateButton("&Cancel", (_, _) => CancelEdit());
        _deleteRestoreButton = PelriToPageLayout.CreateButton("&Delete", async (_, _) => await RunPageOperationAsync(DeleteOrRestoreAsync, "change the Note lifecycle state"));

        _editorActions = new FlowLayoutPanel
        {
            AutoSize = true,
            Dock = DockStyle.Top,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true,
            Margin = new Padding(0, 10, 0, 14),
            Padding = new Padding(0)
        };
        _editorActions.Controls.Add(_saveButton);
        _editorActions.Controls.Add(_cancelButton);
        _editorActions.Controls.Add(_deleteRestoreButton);
        _saveButton.TabIndex = 4; _cancelButton.TabIndex = 5; _deleteRestoreButton.TabIndex = 6;

        _historyLabel = PelriToPageLayout.CreateSectionLabel("History", 10.5F);
        _historyLabel.Margin = new Padding(0, 2, 0, 6);
        _historyList = PelriToPageLayout.CreateListView("Note history");
        _historyList.Columns.Add("When", 124);
        _historyList.Columns.Add("Change", 280);
        _historyList.Resize += (_, _) => AdjustHistoryColumns();
        _historyList.TabIndex = 7;

        var titleRow = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 2,
            RowCount = 1,
            Margin = new Padding(0),
            Padding = new Padding(0)
        };
        titleRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 72F));
        titleRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        titleRow.Controls.Add(_noteTitleLabel, 0, 0);
        titleRow.Controls.Add(_noteTitleTextBox, 1, 0);

        // Nine rows. Only the body row (4) and the history row (8) stretch, splitting the leftover
        // height 58 to 42; every other row sizes to its content.
        _editorLayout = PelriToPageLayout.CreateVerticalLayout(9);
        _editorLayout.Padding = PelriToSpacing.Card;
        _editorLayout.RowStyles.Clear();
        _editorLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _editorLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _editorLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _editorLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _editorLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 58F));
        _editorLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _editorLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _editorLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _editorLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 42F));
        _editorLayout.Controls.Add(_editorTitleLabel, 0, 0);
        _editorLayout.Controls.Add(_editorStateLabel, 0, 1);
        _editorLayout.Controls.Add(titleRow, 0, 2);
        _editorLayout.Controls.Add(_bodyLabel, 0, 3);
        _editorLayout.Controls.Add(_bodyTextBox, 0, 4);
        _editorLayout.Controls.Add(_validationLabel, 0, 5);
        _editorLayout.Controls.Add(_editorActions, 0, 6);
        _editorLayout.Controls.Add(_historyLabel, 0, 7);
        _editorLayout.Controls.Add(_historyList, 0, 8);

        _editorEmptyStateLabel = new Label
        {
            Anchor = AnchorStyles.None,
            AutoSize = true,
            Text = "Select a note, or choose New Note.",
            TextAlign = ContentAlignment.MiddleCenter,
            Margin = new Padding(12)
        };
        // Rows of 45 percent, auto and 55 percent place the hint slightly above the vertical
        // middle of the card.
        _editorEmptyStateLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            Margin = new Padding(0),
            Padding = new Padding(12)
        };
        _editorEmptyStateLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        _editorEmptyStateLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 45F));
        _editorEmptyStateLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _editorEmptyStateLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 55F));
        _editorEmptyStateLayout.Controls.Add(_editorEmptyStateLabel, 0, 1);

        _editorCard = new Panel
        {
            Dock = DockStyle.Fill,
            Margin = new Padding(6, 0, 0, 0),
            Padding = new Padding(0)
        };
        // Both surfaces share one card; ShowEditorSurface picks one by visibility and z-order.
        _editorCard.Controls.Add(_editorLayout);
        _editorCard.Controls.Add(_editorEmptyStateLayout);

        _content = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            Margin = new Padding(0),
            Padding = new Padding(0)
        };
        // The list takes 36 percent of the width and the editor 64 percent.
        _content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 36F));
        _content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 64F));
        _content.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        _content.Controls.Add(_listCard, 0, 0);
        _content.Controls.Add(_editorCard, 1, 0);

        _statusLabel = new Label
        {
            AutoSize = true,
            Margin = new Padding(0, 4, 0, 0)
        };

        // The header and status rows size to content, and the content row takes all remaining
        // height.
        _root = PelriToPageLayout.CreateVerticalLayout(3);
        _root.RowStyles.Clear();
        _root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        _root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _root.Controls.Add(_header, 0, 0);
        _root.Controls.Add(_content, 0, 1);
        _root.Controls.Add(_statusLabel, 0, 2);

        AutoScroll = true;
        // Keeps the content from shrinking below 500 pixels tall; a smaller page scrolls instead.
        AutoScrollMinSize = new Size(0, 500);

        Controls.Add(_root);
        // Built after the labels and the Retry button exist because it needs them. The lambda
        // reads _initialized at each call, so it sees later changes.
        _runner = new PelriToPageOperationRunner(
            "Notes", _logger, this,
            _operations, _operationStatus, _statusLabel, _validationLabel, _retryButton,
            () => _initialized);

        // Starts in the empty state with the editor disabled. The theme is applied last, once
        // every control it touches exists.
        ShowEditorSurface(false);
        SetEditorEnabled(false);
        ApplyTheme(PelriToPalette.Light);
    }

    internal async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // Later calls return at once. The flag is set only after the reload completes, so if the
        // first load throws, the flag stays false and a later call loads again.
        if (_initialized) return;

        await RunPageOperationAsync(async () =>
        {
            await ReloadNotesAsync(selectId: null);
            _initialized = true;
        }, "load Notes", cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Loads the list first if the page was never initialized, then fetches the note by id. The
    /// list is reloaded with that note selected only when the note exists and the current filter
    /// shows it. Example: a deleted note while _showDeleted is false gives no reload, and the
    /// method returns true only if that id was already selected. The operation is not retryable.
    /// </summary>
    internal async Task<bool> OpenRecordAsync(long id, CancellationToken cancellationToken = default)
    {
        var opened = false;
        await RunPageOperationAsync(async () =>
        {
            if (!_initialized)
            {
                await ReloadNotesAsync(selectId: null);
                _initialized = true;
            }
            var selected = await RunDatabaseAsync(token => _service.GetAsync(id, token));
            if (selected is not null && (!selected.DeletedAt.HasValue || _showDeleted))
                await ReloadNotesAsync(selected.Id);
            // After ReloadNotesAsync, _selectedNote matches the id only if the note was found in
            // the rebuilt list and its item was selected.
            opened = _selectedNote?.Id == id;
        }, "open that Note", retryable: false, cancellationToken);
        return opened;
    }

    /// <summary>
    /// Page-level panels get the page background, cards get the card background, headings get
    /// primary text, hints get secondary text, and validation gets the error color. The palette is
    /// stored for later text box rethemes.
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

        foreach (var label in new[] { _titleLabel, _editorTitleLabel, _noteTitleLabel, _bodyLabel, _historyLabel })
            label.ForeColor = palette.PrimaryText;

        foreach (var label in new[] { _descriptionLabel, _listStateLabel, _editorStateLabel, _editorEmptyStateLabel, _statusLabel })
            label.ForeColor = palette.SecondaryText;

        _validationLabel.ForeColor = palette.Error;

        PelriToPageTheme.ApplyTextBoxTheme(_noteTitleTextBox, palette);
        PelriToPageTheme.ApplyTextBoxTheme(_bodyTextBox, palette);
        PelriToPageTheme.ApplyListTheme(_notesList, palette);
        PelriToPageTheme.ApplyListTheme(_historyList, palette);
        ApplyButtonThemes();
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Ctrl+N is always consumed, even when BeginNew ignores it because the runner is busy.
        if (keyData == (Keys.Control | Keys.N))
        {
            BeginNew();
            return true;
        }

        // Ctrl+S acts only while Save is enabled, which means an editor is open. The returned task
        // is not awaited because ProcessCmdKey must return synchronously.
        if (keyData == (Keys.Control | Keys.S) && _saveButton.Enabled)
        {
            _ = RunPageOperationAsync(SaveAsync, "save the Note", cancellationToken: default);
            return true;
        }

        // Escape is consumed only when a note is open or being created; otherwise it passes to the
        // base handling.
        if (keyData == Keys.Escape && (_isCreating || _selectedNote is not null))
        {
            CancelEdit();
            return true;
        }

        return base.ProcessCmdKey(ref msg, keyData);
    }

    internal void BeginNewForTest() => BeginNew();
    internal void CancelEditForTest() => CancelEdit();

    internal void SetEditorForTest(string title, string body)
    {
        _noteTitleTextBox.Text = title;
        _bodyTextBox.Text = body;
    }

    internal Task SaveForTestAsync() =>
        RunPageOperationAsync(SaveAsync, "save the Note");

    /// <summary>
    /// Single throws if the id is missing from the list or appears twice. The item is selected with
    /// the event suppressed, and the note is then shown directly, so only one load runs.
    /// </summary>
    internal async Task SelectNoteForTestAsync(long id)
    {
        var note = _notesList.Items.Cast<ListViewItem>()
            .Select(item => item.Tag).OfType<NoteRecord>()
            .Single(item => item.Id == id);
        SelectListItem(id);
        await RunPageOperationAsync(() => ShowNoteAsync(note), "load the selected Note");
    }

    internal Task DeleteOrRestoreForTestAsync() =>
        RunPageOperationAsync(DeleteOrRestoreAsync, "change the Note lifecycle state");

    /// <summary>
    /// Does nothing while the runner is busy, so new-note mode cannot replace fields in the middle
    /// of an operation.
    /// </summary>
    private void BeginNew()
    {
        if (_runner.IsBusy) return;
        // Clearing the selection fires SelectedIndexChanged; without suppression, that would run
        // LoadSelectedNoteAsync and clear the editor again.
        _suppressSelection = true;
        _notesList.SelectedItems.Clear();
        _suppressSelection = false;
        // Cleared before SetEditorEnabled, which reads it, so the delete/restore button ends up
        // disabled and labeled Delete.
        _selectedNote = null;
        _isCreating = true;
        _noteTitleTextBox.Clear();
        _bodyTextBox.Clear();
        _historyList.Items.Clear();
        _validationLabel.Text = string.Empty;
        _editorStateLabel.Text = "New note";
        SetStatusMessage("Enter note text and an optional title.");
        ShowEditorSurface(true);
        SetEditorEnabled(true);
        _bodyTextBox.Focus();
    }

    private async Task SaveAsync()
    {
        // Nothing is open in the empty state, so there is nothing to save.
        if (!_isCreating && _selectedNote is null)
            return;

        // Create is used in new-note mode; otherwise the open note's id is updated. Both calls
        // pass the text exactly as typed and mark the change as made by the user.
        var result = _isCreating
            ? await RunDatabaseAsync(token => _service.CreateAsync(
                new CreateNoteCommand(_noteTitleTextBox.Text, _bodyTextBox.Text, VaultChangeOrigin.User), token))
            : await RunDatabaseAsync(token => _service.UpdateAsync(
                new UpdateNoteCommand(_selectedNote!.Id, _noteTitleTextBox.Text, _bodyTextBox.Text, VaultChangeOrigin.User), token));

        // On failure, the fields and mode stay as they are so the user can correct them, and only
        // the error messages change.
        if (!result.Succeeded)
        {
            ShowValidation(result.Errors);
            return;
        }

        var note = result.Value!;
        _validationLabel.Text = string.Empty;
        // The message is chosen before _isCreating is cleared; reversing these two lines would
        // always report "Changes saved."
        SetStatusMessage(_isCreating ? "Note added." : "Changes saved.");
        _isCreating = false;
        // Reloading with the saved id selects the note and shows it with fresh history. If that id
        // is missing from the reloaded list, the editor clears instead.
        await ReloadNotesAsync(note.Id);
    }

    /// <summary>
    /// The open note stays open only if the new filter still lists it. Example: viewing a deleted
    /// note and then hiding deleted notes clears the editor.
    /// </summary>
    private async Task ToggleDeletedAsync()
    {
        _showDeleted = !_showDeleted;
        await ReloadNotesAsync(_selectedNote?.Id);
    }

    private async Task LoadSelectedNoteAsync()
    {
        // An empty selection, or an item whose Tag is not a note record, returns the editor to the
        // empty state.
        if (_notesList.SelectedItems.Count == 0 || _notesList.SelectedItems[0].Tag is not NoteRecord note)
        {
            ClearEditor();
            return;
        }

        await ShowNoteAsync(note);
    }

    /// <summary>
    /// State is set before SetEditorEnabled, which reads _selectedNote and _isCreating to enable
    /// and label the delete/restore button. History is loaded last.
    /// </summary>
    private async Task ShowNoteAsync(NoteRecord note)
    {
        _selectedNote = note;
        _isCreating = false;
        _noteTitleTextBox.Text = note.Title ?? string.Empty;
        _bodyTextBox.Text = note.Body;
        _validationLabel.Text = string.Empty;
        // Deleted notes get a "Recently Deleted" suffix after their id.
        _editorStateLabel.Text = note.DeletedAt.HasValue
            ? $"Note #{note.Id} — Recently Deleted"
            : $"Note #{note.Id}";
        ShowEditorSurface(true);
        SetEditorEnabled(true);
        await LoadHistoryAsync(note.Id);
    }

    private async Task ReloadNotesAsync(long? selectId)
    {
        var notes = await RunDatabaseAsync(token => _service.ListAsync(_showDeleted, token));

        // Clearing and refilling items can raise SelectedIndexChanged; suppression keeps those
        // events from starting loads. The finally block ends the update and resets the flag even
        // if building an item throws.
        _suppressSelection = true;
        try
        {
            _notesList.BeginUpdate();
            _notesList.Items.Clear();
            foreach (var note in notes)
            {
                var item = new ListViewItem(DisplayTitle(note)) { Tag = note };
                // Shows the update time in local time using the current culture's short date and
                // time pattern.
                item.SubItems.Add(note.UpdatedAt.ToLocalTime().ToString("g"));
                item.SubItems.Add(note.DeletedAt.HasValue ? "Deleted" : string.Empty);
                _notesList.Items.Add(item);
            }
        }
        finally
        {
            _notesList.EndUpdate();
            _suppressSelection = false;
        }
        // Updates the hint above the list from the note count and the deleted filter, then
        // re-themes buttons and fits the columns to the new content.
        PelriToPageLayout.ApplyListDeletedEmptyHint(_listStateLabel, notes.Count, _showDeleted, "notes");
        ApplyButtonThemes();
        AdjustNoteColumns();

        var selected = selectId.HasValue
            ? notes.FirstOrDefault(note => note.Id == selectId.Value)
            : null;

        // A note is shown only when the id is in the list and its item was selected. Otherwise the
        // editor clears, so a reload with a null id always ends in the empty state.
        if (selected is not null && SelectListItem(selected.Id))
            await ShowNoteAsync(selected);
        else
            ClearEditor();
    }

    private async Task LoadHistoryAsync(long noteId)
    {
        // Rows are added in the reverse of the order the service returns them, with times in local
        // time using the short date and time pattern.
        var entries = await RunDatabaseAsync(token => _service.GetJournalAsync(noteId, token));

        _historyList.BeginUpdate();
        try
        {
            _historyList.Items.Clear();
            foreach (var entry in entries.Reverse())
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
    /// With a note open, the fields are restored from the cached record and the editor stays
    /// enabled. Without one, including new-note mode (where _selectedNote is null), the editor
    /// clears and the status message is emptied.
    /// </summary>
    private void CancelEdit()
    {
        if (_selectedNote is not null)
        {
            _noteTitleTextBox.Text = _selectedNote.Title ?? string.Empty;
            _bodyTextBox.Text = _selectedNote.Body;
            _isCreating = false;
            _validationLabel.Text = string.Empty;
            SetStatusMessage("Changes discarded.");
            SetEditorEnabled(true);
        }
        else
        {
            ClearEditor();
            SetStatusMessage(string.Empty);
        }
    }

    /// <summary>
    /// State is reset before SetEditorEnabled, so the delete/restore button goes back to a disabled
    /// Delete.
    /// </summary>
    private void ClearEditor()
    {
        _selectedNote = null;
        _isCreating = false;
        _noteTitleTextBox.Clear();
        _bodyTextBox.Clear();
        _historyList.Items.Clear();
        _validationLabel.Text = string.Empty;
        ShowEditorSurface(false);
        SetEditorEnabled(false);
    }

    internal void ShowEditorSurfaceForTest(bool showEditor) => ShowEditorSurface(showEditor);

    /// <summary>
    /// Visibility picks the surface, and BringToFront also puts it on top of the z-order within the
    /// shared card.
    /// </summary>
    private void ShowEditorSurface(bool showEditor)
    {
        _showingEditor = showEditor;
        _editorLayout.Visible = showEditor;
        _editorEmptyStateLayout.Visible = !showEditor;

        if (showEditor)
            _editorLayout.BringToFront();
        else
            _editorEmptyStateLayout.BringToFront();
    }

    /// <summary>
    /// Delete/Restore is enabled only when the editor is enabled, the page is not creating, and a
    /// note is open. It reads Restore when the open note has DeletedAt set. Text box themes are
    /// reapplied after each Enabled change.
    /// </summary>
    private void SetEditorEnabled(bool enabled)
    {
        _noteTitleTextBox.Enabled = enabled;
        _bodyTextBox.Enabled = enabled;
        _saveButton.Enabled = enabled;
        _cancelButton.Enabled = enabled;
        _deleteRestoreButton.Enabled = enabled && !_isCreating && _selectedNote is not null;
        _deleteRestoreButton.Text = _selectedNote?.DeletedAt.HasValue == true ? "&Restore" : "&Delete";
        PelriToPageTheme.ApplyTextBoxTheme(_noteTitleTextBox, _palette);
        PelriToPageTheme.ApplyTextBoxTheme(_bodyTextBox, _palette);
        ApplyButtonThemes();
    }

    /// <summary>
    /// The label copies _operationStatus.Text after the message is set, so the label and the runner
    /// show the same text.
    /// </summary>
    private void SetStatusMessage(string message)
    {
        _operationStatus.SetMessage(message);
        _statusLabel.Text = _operationStatus.Text;
    }

    /// <summary>
    /// Operations are retryable by default unless a caller opts out, as OpenRecordAsync does.
    /// </summary>
    private Task RunPageOperationAsync(
        Func<Task> operation,
        string description,
        bool retryable = true,
        CancellationToken cancellationToken = default) =>
        _runner.RunAsync(operation, description, retryable, cancellationToken);

    private Task<T> RunDatabaseAsync<T>(Func<CancellationToken, Task<T>> databaseWork) =>
        _runner.RunDatabaseAsync(databaseWork);

    private Task RetryAsync() => _runner.RetryAsync();

    protected override void Dispose(bool disposing)
    {
        // The coordinator is disposed only on an explicit dispose, before the base control
        // releases its children.
        if (disposing) _operations.Dispose();
        base.Dispose(disposing);
    }

    private void ShowValidation(IReadOnlyList<VaultValidationError> errors)
    {
        // Every error message goes on its own line. Focus moves to the field named by the first
        // error only when that name is "title" or "body"; an empty list clears the text and leaves
        // focus alone.
        _validationLabel.Text = string.Join(Environment.NewLine, errors.Select(error => error.Message));
        var first = errors.FirstOrDefault();
        if (first?.Field == "title")
            _noteTitleTextBox.Focus();
        else if (first?.Field == "body")
            _bodyTextBox.Focus();
    }

    /// <summary>
    /// Items are marked selected or unselected in order, and the loop stops at the first item whose
    /// note id matches; that item is focused and scrolled into view. If no id matches, every item
    /// ends up unselected and the result is false. Suppression keeps these changes from triggering
    /// a load.
    /// </summary>
    private bool SelectListItem(long id)
    {
        _suppressSelection = true;
        try
        {
            foreach (ListViewItem item in _notesList.Items)
            {
                var selected = item.Tag is NoteRecord note && note.Id == id;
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
    /// Only a null title gets the placeholder.
    /// </summary>
    private static string DisplayTitle(NoteRecord note) => note.Title ?? "(Untitled note)";

    private void AdjustNoteColumns()
    {
        // Skipped while the list has no width, such as before layout.
        if (_notesList.ClientSize.Width <= 0) return;
        // The Title column takes the width left after Updated (112), State (66) and a 4-pixel
        // margin, with a floor of 120. For a 400-pixel list, that is 400 - 112 - 66 - 4 = 218; at
        // 250 pixels, it would be 68, so 120 is used.
        _notesList.Columns[0].Width = Math.Max(120, _notesList.ClientSize.Width - 112 - 66 - 4);
        _notesList.Columns[1].Width = 112; _notesList.Columns[2].Width = 66;
    }

    private void AdjustHistoryColumns()
    {
        if (_historyList.ClientSize.Width > 0)
        {
            _historyList.Columns[0].Width = 124;
            // When is fixed at 124 pixels and Change takes the width minus 128, with a floor of
            // 140. For 500 pixels, Change is 372; for 200 pixels, it would be 72, so 140 is used.
            _historyList.Columns[1].Width = Math.Max(140, _historyList.ClientSize.Width - 128);
        }
    }
}
