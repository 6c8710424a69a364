/*
 * A Windows Forms page lists vault tasks on the left and edits one task on the right, backed by an
 * IVaultTaskService. Actions that reach the service are wrapped in RunPageOperationAsync, and each
 * service call goes through RunDatabaseAsync; both are handed to one shared page operation runner.
 * ReloadTasksAsync rebuilds the list and then either shows one task through ShowTaskAsync, which
 * also loads its history, or clears the editor. The editor's mode lives in _selectedTask and
 * _isCreating, and _suppressSelection stops list changes made in code from starting a task load.
 */
using Microsoft.Extensions.Logging;
using PelriTo.Server.Models.Vault;
using PelriTo.Server.Services.Vault;

namespace QuadaLix.UI;

internal sealed partial class PelriToTasksPage : UserControl, IPelriToThemedPage
{
    /// <summary>
    /// Handed to the runner and disposed with the page; the page itself touches it only in Dispose.
    /// </summary>
    private readonly PelriToPageOperationCoordinator _operations = new();
    /// <summary>
    /// Shared with the runner; SetStatusMessage writes into it and then copies its Text into the
    /// status label.
    /// </summary>
    private readonly PelriToOperationStatus _operationStatus = new();
    private readonly IVaultTaskService _service;
    /// <summary>
    /// Asked only before a soft delete. A false return cancels the delete. Restore uses its own
    /// confirmation dialog instead.
    /// </summary>
    private readonly Func<VaultTaskRecord, bool> _confirmDelete;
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
    private readonly PelriToListView _tasksList;
    private readonly Panel _editorCard;
    private readonly TableLayoutPanel _editorLayout;
    private readonly TableLayoutPanel _editorEmptyStateLayout;
    private readonly Label _editorEmptyStateLabel;
    private readonly Label _editorTitleLabel;
    private readonly Label _editorStateLabel;
    private readonly Label _taskTitleLabel;
    private readonly Label _detailsLabel;
    private readonly Label _statusFieldLabel;
    private readonly Label _dueDateLabel;
    private readonly TextBox _taskTitleTextBox;
    private readonly TextBox _detailsTextBox;
    private readonly PelriToComboBox _statusComboBox;
    private readonly DateTimePicker _dueDatePicker;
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
    /// The record currently shown in the editor. Update, delete, restore and cancel all read it. It
    /// is replaced on every reload, so it always holds the listed snapshot rather than the edited
    /// field values.
    /// </summary>
    private VaultTaskRecord? _selectedTask;
    /// <summary>
    /// True from BeginNew until a successful save, a cancel or a clear. While set, Save calls
    /// CreateAsync instead of UpdateAsync, and Delete/Restore stays disabled.
    /// </summary>
    private bool _isCreating;
    /// <summary>
    /// Passed to ListAsync on every reload, and also used by OpenRecordAsync to refuse deleted
    /// records while they are hidden.
    /// </summary>
    private bool _showDeleted;
    /// <summary>
    /// Raised around list changes made in code so the SelectedIndexChanged handler does not start a
    /// load or clear the editor in the middle of them.
    /// </summary>
    private bool _suppressSelection;
    /// <summary>
    /// Set only after a first list load completes. It makes InitializeAsync a no-op from then on,
    /// and the runner reads it through a lambda.
    /// </summary>
    private bool _initialized;
    private bool _showingEditor;
    /// <summary>
    /// Remembered so that later calls, such as SetEditorEnabled and the Restore confirmation, can
    /// use the current theme without being passed it again.
    /// </summary>
    private PelriToPalette _palette = PelriToPalette.Light;
    
    
    /// <summary>
    /// Internal read-only views of control state. They add no behavior.
    /// </summary>
    internal string StatusText => _statusLabel.Text;
    internal int TaskItemCount => _tasksList.Items.Count;
    internal int HistoryItemCount => _historyList.Items.Count;
    internal long? SelectedTaskId => _selectedTask?.Id;
    internal string ValidationText => _validationLabel.Text;
    internal string DeleteRestoreButtonText => _deleteRestoreButton.Text;
    internal bool ShowDeleted => _showDeleted;
    internal bool ShowingEditor => _showingEditor;
    /// <summary>
    /// Exactly one of the two editor layouts is visible at a time, so this is simply the inverse of
    /// ShowingEditor.
    /// </summary>
    internal bool ShowingEmptyState => !_showingEditor;
    internal string EmptyStateText => _editorEmptyStateLabel.Text;
    internal Color TasksListBackColor => _tasksList.BackColor;
    internal Color DetailsInputBackColor => _detailsTextBox.BackColor;
    internal Color StatusInputBackColor => _statusComboBox.BackColor;
    internal bool RetryVisible => _retryButton.Visible;
    internal int HeaderHeight => _header.Height;
    internal bool IsScrollable => VerticalScroll.Visible;

    /// <summary>
    /// Builds the whole control tree in code. The service and the delete confirmation are required,
    /// while the logger may be null.
    /// </summary>
    public PelriToTasksPage(IVaultTaskService service,
                              Func<VaultTaskRecord, bool> confirmDelete,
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
            Font = new Font("Segoe UI Semibold", 15F, FontStyle.Bold, GraphicsUnit.Point),
            Text = "Tasks",
            Margin = new Padding(0, 0, 0, 4)
        };

        _descriptionLabel = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(650, 0),
            Font = new Font("Segoe UI", 9.5F, FontStyle.Regular, GraphicsUnit.Point),
            Text = "Track private tasks with an explicit status and optional due date.",
            Margin = new Padding(0)
        };

        var titleStack = PelriToPageLayout.CreateTitleStack(_titleLabel, _descriptionLabel);

        // New Task runs synchronously, while Show Deleted goes through the operation runner
        // because it reloads from the service.
        _newButton = PelriToPageLayout.CreateButton("&New Task", (_, _) => BeginNew());
        _showDeletedButton = PelriToPageLayout.CreateButton("Show &Deleted",
            async (_, _) => await RunPageOperationAsync(ToggleDeletedAsync, "change the Tasks view"));
        _retryButton = PelriToPageLayout.CreateButton("&Retry",
            async (_, _) => await RetryAsync());
        // Hidden at start. The button is passed to the runner below together with the status and
        // validation labels.
        _retryButton.Visible = false;

        _headerActions = new FlowLayoutPanel
        {
            Anchor = AnchorStyles.Right | AnchorStyles.Top,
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

        _tasksList = PelriToPageLayout.CreateListView("Tasks list");
        _tasksList.Columns.Add("Title", 150);
        _tasksList.Columns.Add("Status", 74);
        _tasksList.Columns.Add("Due", 84);
        _tasksList.Columns.Add("State", 62);
        // Every user selection change loads the chosen task through the runner. Programmatic
        // changes are skipped while _suppressSelection is set.
        _tasksList.SelectedIndexChanged += async (_, _) =>
        {
            if (_suppressSelection) return;
            await RunPageOperationAsync(LoadSelectedTaskAsync, "load the selected Task");
        };
        // Re-fits the columns so the Title column takes up the spare width.
        _tasksList.Resize += (_, _) => AdjustTaskColumns();

        _listCard = new Panel
        {
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 0, 6, 0),
            Padding = new Padding(0)
        };
        _listCard.Controls.Add(PelriToPageLayout.CreateListCardBody(_listStateLabel, _tasksList));

        _editorTitleLabel = PelriToPageLayout.CreateSectionLabel("Task details", 10.5F);
        _editorStateLabel = new Label
        {
            AutoSize = true,
            Text = "New task",
            Margin = new Padding(0, 0, 0, 8)
        };
        _taskTitleLabel = PelriToPageLayout.CreateFieldLabel("&Title");
        _detailsLabel = PelriToPageLayout.CreateFieldLabel("&Details");
        _statusFieldLabel = PelriToPageLayout.CreateFieldLabel("&Status");
        _dueDateLabel = PelriToPageLayout.CreateFieldLabel("D&ue date");
        _taskTitleTextBox = PelriToPageLayout.CreateTextBox("Task title");
        // Titles are capped at the validator's short-text length. Setting int.MaxValue on the
        // details box removes the text box's own cap.
        _taskTitleTextBox.MaxLength = VaultModelValidator.ShortTextMaxLength;
        _detailsTextBox = PelriToPageLayout.CreateTextBox("Task details");
        _detailsTextBox.Multiline = true;
        _detailsTextBox.AcceptsReturn = true;
        _detailsTextBox.MaxLength = int.MaxValue;
        _detailsTextBox.ScrollBars = ScrollBars.Vertical;
        _detailsTextBox.WordWrap = true;
        _detailsTextBox.Dock = DockStyle.Fill;
        _statusComboBox = new PelriToComboBox
        {
            Dock = DockStyle.Fill,
            DropDownStyle = ComboBoxStyle.DropDownList,
            AccessibleName = "Task status",
            Margin = new Padding(0, 4, 12, 4),
            TabStop = true
        };
        // The index order, Open at 0 and Completed at 1, must match the mappings in
        // SelectedStatus, SetSelectedStatus and DisplayStatus.
        _statusComboBox.Items.AddRange(["Open", "Completed"]);
        _statusComboBox.SelectedIndex = 0;
        // The picker's checkbox means "has a due date". When it is unchecked, SelectedDueDate
        // returns null whatever date is displayed.
        _dueDatePicker = new DateTimePicker
        {
            Dock = DockStyle.Fill,
            Format = DateTimePickerFormat.Short,
            ShowCheckBox = true,
            Checked = false,
            AccessibleName = "Task due date",
            Margin = new Padding(0, 3, 0, 3),
            TabStop = true
        };
        _validationLabel = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(520, 0),
            Margin = new Padding(0, 7, 0, 0)
        };

        _saveButton = PelriToPageLayout.CreateButton("&Save",
            async (_, _) => await RunPageOperationAsync(SaveAsync, "save the Task"));
        _cancelButton = PelriToPageLayout.CreateButton("&Cancel", (_, _) => CancelEdit());
        _deleteRestoreButton = PelriToPageLayout.CreateButton("&Delete",
            async (_, _) => await RunPageOperationAsync(DeleteOrRestoreAsync, "change the Task lifecycle state"));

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

        _historyLabel = PelriToPageLayout.CreateSectionLabel("History", 10.5F);
        _historyLabel.Margin = new Padding(0, 2, 0, 6);
        _historyList = PelriToPageLayout.CreateListView("Task history");
        _historyList.Columns.Add("When", 124);
        _historyList.Columns.Add("Change", 280);
        _historyList.Resize += (_, _) => AdjustHistoryColumns();
        var titleRow = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 2,
            RowCount = 1,
            Margin = new Padding(0),
            Padding = new Padding(0)
        };
        // The 72-pixel label column lines up with the label columns of pickerRow below.
        titleRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 72F));
        titleRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        titleRow.Controls.Add(_taskTitleLabel, 0, 0);
        titleRow.Controls.Add(_taskTitleTextBox, 1, 0);

        var pickerRow = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 4,
            RowCount = 1,
            Margin = new Padding(0),
            Padding = new Padding(0)
        };
        // Two 72-pixel label columns, with the remaining width split 45/55 between the status
        // combo and the date picker.
        pickerRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 72F));
        pickerRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45F));
        pickerRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 72F));
        pickerRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55F));
        pickerRow.Controls.Add(_statusFieldLabel, 0, 0);
        pickerRow.Controls.Add(_statusComboBox, 1, 0);
        pickerRow.Controls.Add(_dueDateLabel, 2, 0);
        pickerRow.Controls.Add(_dueDatePicker, 3, 0);

        // The default rows are replaced. All rows autosize except details (row 5) and history (row
        // 9), which share the leftover height 58/42.
        _editorLayout = PelriToPageLayout.CreateVerticalLayout(10);
        _editorLayout.Padding = PelriToSpacing.Card;
        _editorLayout.RowStyles.Clear();
        _editorLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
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
        _editorLayout.Controls.Add(pickerRow, 0, 3);
        _editorLayout.Controls.Add(_detailsLabel, 0, 4);
        _editorLayout.Controls.Add(_detailsTextBox, 0, 5);
        _editorLayout.Controls.Add(_validationLabel, 0, 6);
        _editorLayout.Controls.Add(_editorActions, 0, 7);
        _editorLayout.Controls.Add(_historyLabel, 0, 8);
        _editorLayout.Controls.Add(_historyList, 0, 9);

        _editorEmptyStateLabel = new Label
        {
            Anchor = AnchorStyles.None,
            AutoSize = true,
            Text = "Select a task, or choose New Task.",
            TextAlign = ContentAlignment.MiddleCenter,
            Margin = new Padding(12)
        };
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
        // Both layouts fill the same card. ShowEditorSurface picks which one is visible and on
        // top.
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
        // The list card takes 40% of the width and the editor card takes 60%.
        _content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40F));
        _content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 60F));
        _content.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        _content.Controls.Add(_listCard, 0, 0);
        _content.Controls.Add(_editorCard, 1, 0);

        _statusLabel = new Label
        {
            AutoSize = true,
            Margin = new Padding(0, 4, 0, 0)
        };

        // Three rows: the header autosizes, the content fills the remaining height, and the status
        // line autosizes.
        _root = PelriToPageLayout.CreateVerticalLayout(3);
        _root.RowStyles.Clear();
        _root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        _root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _root.Controls.Add(_header, 0, 0);
        _root.Controls.Add(_content, 0, 1);
        _root.Controls.Add(_statusLabel, 0, 2);

        AutoScroll = true;
        // Once the page's client area is shorter than 500 pixels, the page scrolls instead of
        // squeezing the content further.
        AutoScrollMinSize = new Size(0, 500);
        Controls.Add(_root);

        // The runner receives the labels and the Retry button it may update, and it reads
        // _initialized through this lambda.
        _runner = new PelriToPageOperationRunner(
            "Tasks",
            _logger,
            this,
            _operations,
            _operationStatus,
            _statusLabel,
            _validationLabel,
            _retryButton,
            () => _initialized);

        // The page starts on the empty-state panel with the inputs disabled and the light palette
        // applied.
        ShowEditorSurface(false);
        SetEditorEnabled(false);
        ApplyTheme(PelriToPalette.Light);
    }

    /// <summary>
    /// Runs its load only once. _initialized is set after ReloadTasksAsync returns, so a load that
    /// throws leaves the flag false and a later call tries again.
    /// </summary>
    internal async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        if (_initialized) return;
        await RunPageOperationAsync(async () =>
        {
            await ReloadTasksAsync(null);
            _initialized = true;
        }, "load Tasks", cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Returns true only if the task with this id ends up selected. A missing record, or a deleted
    /// one while deleted tasks are hidden, returns false without touching the list. For example, id
    /// 7 deleted and _showDeleted false gives false. The operation is not retryable.
    /// </summary>
    internal async Task<bool> OpenRecordAsync(long id, CancellationToken cancellationToken = default)
    {
        var opened = false;
        await RunPageOperationAsync(async () =>
        {
            // Opening a record before InitializeAsync performs the same first load.
            if (!_initialized)
            {
                await ReloadTasksAsync(null);
                _initialized = true;
            }
            var task = await RunDatabaseAsync(token => _service.GetAsync(id, token));
            if (task is null || (!_showDeleted && task.DeletedAt.HasValue)) return;
            // Reloading with the id selects the task and shows it through ShowTaskAsync. Opened
            // then checks whether that selection took effect.
            await ReloadTasksAsync(id);
            opened = _selectedTask?.Id == id;
        }, "open that Task", retryable: false, cancellationToken: cancellationToken);
        return opened;
    }

    /// <summary>
    /// Stores the palette for later re-theming, then colors the backgrounds, the labels, the inputs
    /// and the lists.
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
        foreach (var label in new[]
        {
            _titleLabel,
            _editorTitleLabel,
            _taskTitleLabel,
            _detailsLabel,
            _statusFieldLabel,
            _dueDateLabel,
            _historyLabel
        })
        {
            label.ForeColor = palette.PrimaryText;
        }
        // Descriptive, hint and status text use the secondary text color, and validation text uses
        // the error color.
        foreach (var label in new[] { _descriptionLabel, _listStateLabel, _editorStateLabel, _editorEmptyStateLabel, _statusLabel })
            label.ForeColor = palette.SecondaryText;
        _validationLabel.ForeColor = palette.Error;
        PelriToPageTheme.ApplyTextBoxTheme(_taskTitleTextBox, palette);
        PelriToPageTheme.ApplyTextBoxTheme(_detailsTextBox, palette);
        ApplyComboTheme(_statusComboBox, palette);
        ApplyDatePickerTheme(_dueDatePicker, palette);
        PelriToPageTheme.ApplyListTheme(_tasksList, palette);
        PelriToPageTheme.ApplyListTheme(_historyList, palette);
        ApplyButtonThemes();
    }

    /// <summary>
    /// Ctrl+N always calls BeginNew, which itself ignores the key while the runner is busy. Ctrl+S
    /// works only while Save is enabled. Escape works only while creating or while a task is
    /// selected. Any other key goes to the base class.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == (Keys.Control | Keys.N))
        {
            BeginNew();
            return true;
        }
        if (keyData == (Keys.Control | Keys.S) && _saveButton.Enabled)
        {
            // The task is discarded so the key handler returns at once, and the save finishes
            // asynchronously.
            _ = RunPageOperationAsync(SaveAsync, "save the Task");
            return true;
        }
        if (keyData == Keys.Escape && (_isCreating || _selectedTask is not null))
        {
            CancelEdit();
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>
    /// Test hooks that call the same private paths that the buttons and list use.
    /// </summary>
    internal void BeginNewForTest() => BeginNew();
    internal void CancelEditForTest() => CancelEdit();
    internal void SetEditorForTest(string title, string details, VaultTaskStatus status, DateOnly? dueDate)
    {
        _taskTitleTextBox.Text = title;
        _detailsTextBox.Text = details;
        SetSelectedStatus(status);
        SetDueDate(dueDate);
    }
    internal Task SaveForTestAsync() => RunPageOperationAsync(SaveAsync, "save the Task");
    internal async Task SelectTaskForTestAsync(long id)
    {
        // Single throws unless exactly one listed item carries this id.
        var task = _tasksList.Items.Cast<ListViewItem>().Select(item => item.Tag).OfType<VaultTaskRecord>().Single(item => item.Id == id);
        SelectListItem(id);
        // ShowTaskAsync is called directly because SelectListItem suppresses the selection event
        // that would normally load the task.
        await RunPageOperationAsync(() => ShowTaskAsync(task), "load the selected Task");
    }
    internal Task DeleteOrRestoreForTestAsync() => RunPageOperationAsync(DeleteOrRestoreAsync, "change the Task lifecycle state");

    /// <summary>
    /// Ignored while an operation is running. Otherwise it clears the list selection under
    /// suppression, so no load or clear fires, and then shows a blank, enabled form in create mode.
    /// </summary>
    private void BeginNew()
    {
        if (_runner.IsBusy) return;
        _suppressSelection = true;
        _tasksList.SelectedItems.Clear();
        _suppressSelection = false;
        _selectedTask = null;
        _isCreating = true;
        _taskTitleTextBox.Clear();
        _detailsTextBox.Clear();
        SetSelectedStatus(VaultTaskStatus.Open);
        SetDueDate(null);
        _historyList.Items.Clear();
        _validationLabel.Text = string.Empty;
        _editorStateLabel.Text = "New task";
        SetStatusMessage("Enter a title; status starts Open and due date is optional.");
        ShowEditorSurface(true);
        SetEditorEnabled(true);
        _taskTitleTextBox.Focus();
    }

    /// <summary>
    /// Does nothing when no task is being created or edited. A failed result shows the errors and
    /// leaves the form as it is, so the user can correct it.
    /// </summary>
    private async Task SaveAsync()
    {
        if (!_isCreating && _selectedTask is null) return;
        var result = _isCreating
            ? await RunDatabaseAsync(token => _service.CreateAsync(
                new CreateTaskCommand(_taskTitleTextBox.Text, _detailsTextBox.Text, SelectedStatus(), SelectedDueDate(), VaultChangeOrigin.User),
                token))
            : await RunDatabaseAsync(token => _service.UpdateAsync(
                new UpdateTaskCommand(_selectedTask!.Id, _taskTitleTextBox.Text, _detailsTextBox.Text, SelectedStatus(), SelectedDueDate(), VaultChangeOrigin.User),
                token));
        if (!result.Succeeded)
        {
            ShowValidation(result.Errors);
            return;
        }
        var saved = result.Value!;
        _validationLabel.Text = string.Empty;
        // The message is chosen before _isCreating is reset, so a new task reports "Task added.".
        SetStatusMessage(_isCreating ? "Task added." : "Changes saved.");
        _isCreating = false;
        // Reloading with the saved id re-selects it and refreshes the editor and history from the
        // stored record.
        await ReloadTasksAsync(saved.Id);
    }

    /// <summary>
    /// DeletedAt decides the action: a deleted task is restored, otherwise it is soft-deleted.
    /// Declining either confirmation returns before any service call.
    /// </summary>
    private async Task DeleteOrRestoreAsync()
    {
        var task = _selectedTask;
        if (task is null) return;
        var isRestore = task.DeletedAt.HasValue;
        if (isRestore)
        {
            if (!PelriToPageChrome.Confirm(
                this,
                "Restore Task",
                $"Restore Task '{task.Title}' to active listings?",
                _palette))
            {
                return;
            }
        }
        else if (!_confirmDelete(task))
        {
            return;
        }

        var command = new TaskLifecycleCommand(task.Id, VaultChangeOrigin.User);
        var result = isRestore
            ? await RunDatabaseAsync(token => _service.RestoreAsync(command, token))
            : await RunDatabaseAsync(token => _service.SoftDeleteAsync(command, token));
        if (!result.Succeeded) ShowValidation(result.Errors);
        else
        {
            SetStatusMessage(isRestore ? "Restored." : "Deleted and recovery metadata was queued when possible.");
            // After a delete while deleted tasks are hidden, the id is no longer listed, so the
            // reload clears the editor instead of selecting the task.
            await ReloadTasksAsync(result.Value!.Id);
        }
    }

    /// <summary>
    /// Flips the filter and reloads. The current task stays selected only if it is still listed
    /// under the new filter.
    /// </summary>
    private async Task ToggleDeletedAsync()
    {
        _showDeleted = !_showDeleted;
        await ReloadTasksAsync(_selectedTask?.Id);
    }

    /// <summary>
    /// When no item is selected, or the item has no task record attached, the editor is cleared
    /// instead.
    /// </summary>
    private async Task LoadSelectedTaskAsync()
    {
        if (_tasksList.SelectedItems.Count == 0 || _tasksList.SelectedItems[0].Tag is not VaultTaskRecord task)
        {
            ClearEditor();
            return;
        }
        await ShowTaskAsync(task);
    }

    /// <summary>
    /// _selectedTask and _isCreating are set before SetEditorEnabled, because that method reads
    /// them to enable Delete/Restore and to label it Restore for deleted tasks. History loads last.
    /// </summary>
    private async Task ShowTaskAsync(VaultTaskRecord task)
    {
        _selectedTask = task;
        _isCreating = false;
        _taskTitleTextBox.Text = task.Title;
        _detailsTextBox.Text = task.Details ?? string.Empty;
        SetSelectedStatus(task.Status);
        SetDueDate(task.DueDate);
        _validationLabel.Text = string.Empty;
        _editorStateLabel.Text = task.DeletedAt.HasValue ? $"Task #{task.Id} — Recently Deleted" : $"Task #{task.Id}";
        ShowEditorSurface(true);
        SetEditorEnabled(true);
        await LoadHistoryAsync(task.Id);
    }

    /// <summary>
    /// Rebuilds the list from the service under suppression and BeginUpdate. The finally block
    /// restores both flags even if building an item throws. It then selects selectId if it is still
    /// listed, or else clears the editor, which also ends create mode. For example, selectId 12
    /// missing from the new list clears the editor.
    /// </summary>
    private async Task ReloadTasksAsync(long? selectId)
    {
        var tasks = await RunDatabaseAsync(token => _service.ListAsync(_showDeleted, token));
        _suppressSelection = true;
        try
        {
            _tasksList.BeginUpdate();
            _tasksList.Items.Clear();
            foreach (var task in tasks)
            {
                var item = new ListViewItem(task.Title) { Tag = task };
                item.SubItems.Add(DisplayStatus(task.Status));
                // Short date in the current culture, or blank when there is no due date.
                item.SubItems.Add(task.DueDate?.ToString("d") ?? string.Empty);
                item.SubItems.Add(task.DeletedAt.HasValue ? "Deleted" : string.Empty);
                _tasksList.Items.Add(item);
            }
        }
        finally
        {
            _tasksList.EndUpdate();
            _suppressSelection = false;
        }
        // Updates the empty-list hint from the count and the deleted filter.
        PelriToPageLayout.ApplyListDeletedEmptyHint(_listStateLabel, tasks.Count, _showDeleted, "tasks");
        ApplyButtonThemes();
        AdjustTaskColumns();
        var selected = selectId is null ? null : tasks.FirstOrDefault(task => task.Id == selectId.Value);
        if (selected is not null && SelectListItem(selected.Id)) await ShowTaskAsync(selected);
        else ClearEditor();
    }

    /// <summary>
    /// Shows the journal in the reverse of the order the service returns it. Each timestamp is
    /// converted to local time and formatted with the general "g" pattern.
    /// </summary>
    private async Task LoadHistoryAsync(long taskId)
    {
        var entries = await RunDatabaseAsync(token => _service.GetJournalAsync(taskId, token));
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
    /// With a task selected, puts back the values stored in its record and keeps the editor open.
    /// Otherwise, including during New Task where _selectedTask is null, it clears the editor and
    /// the status line.
    /// </summary>
    private void CancelEdit()
    {
        if (_selectedTask is not null)
        {
            _taskTitleTextBox.Text = _selectedTask.Title;
            _detailsTextBox.Text = _selectedTask.Details ?? string.Empty;
            SetSelectedStatus(_selectedTask.Status);
            SetDueDate(_selectedTask.DueDate);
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
    /// Resets every field and the mode flags, empties the history, then shows the empty-state panel
    /// with the inputs disabled.
    /// </summary>
    private void ClearEditor()
    {
        _selectedTask = null;
        _isCreating = false;
        _taskTitleTextBox.Clear();
        _detailsTextBox.Clear();
        SetSelectedStatus(VaultTaskStatus.Open);
        SetDueDate(null);
        _historyList.Items.Clear();
        _validationLabel.Text = string.Empty;
        ShowEditorSurface(false);
        SetEditorEnabled(false);
    }

    internal void ShowEditorSurfaceForTest(bool showEditor) => ShowEditorSurface(showEditor);

    /// <summary>
    /// Both layouts are docked to fill the same card, so the visible one is also brought to the
    /// front to keep it on top.
    /// </summary>
    private void ShowEditorSurface(bool showEditor)
    {
        _showingEditor = showEditor;
        _editorLayout.Visible = showEditor;
        _editorEmptyStateLayout.Visible = !showEditor;
        if (showEditor) _editorLayout.BringToFront();
        else _editorEmptyStateLayout.BringToFront();
    }

    /// <summary>
    /// Delete/Restore is enabled only for an existing selected task and never while creating. The
    /// controls are re-themed afterwards because ApplyComboTheme and ApplyDatePickerTheme choose
    /// their colors from each control's Enabled state.
    /// </summary>
    private void SetEditorEnabled(bool enabled)
    {
        _taskTitleTextBox.Enabled = enabled;
        _detailsTextBox.Enabled = enabled;
        _statusComboBox.Enabled = enabled;
        _dueDatePicker.Enabled = enabled;
        _saveButton.Enabled = enabled;
        _cancelButton.Enabled = enabled;
        _deleteRestoreButton.Enabled = enabled && !_isCreating && _selectedTask is not null;
        _deleteRestoreButton.Text = _selectedTask?.DeletedAt.HasValue == true ? "&Restore" : "&Delete";
        PelriToPageTheme.ApplyTextBoxTheme(_taskTitleTextBox, _palette);
        PelriToPageTheme.ApplyTextBoxTheme(_detailsTextBox, _palette);
        ApplyComboTheme(_statusComboBox, _palette);
        ApplyDatePickerTheme(_dueDatePicker, _palette);
        ApplyButtonThemes();
    }

    /// <summary>
    /// The label shows the status object's Text rather than the message argument itself.
    /// </summary>
    private void SetStatusMessage(string message)
    {
        _operationStatus.SetMessage(message);
        _statusLabel.Text = _operationStatus.Text;
    }

    private Task RunPageOperationAsync(
        Func<Task> operation,
        string description,
        bool retryable = true,
        CancellationToken cancellationToken = default)
        => _runner.RunAsync(operation, description, retryable, cancellationToken);

    private Task<T> RunDatabaseAsync<T>(Func<CancellationToken, Task<T>> databaseWork)
        => _runner.RunDatabaseAsync(databaseWork);

    private Task RetryAsync()
        => _runner.RetryAsync();

    /// <summary>
    /// Disposes the operation coordinator only on an explicit dispose, not during finalization.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
            _operations.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Shows all messages, one per line. Focus moves only when the first error's Field is "title"
    /// or "status". An empty list leaves the label blank and focus where it was.
    /// </summary>
    private void ShowValidation(IReadOnlyList<VaultValidationError> errors)
    {
        _validationLabel.Text = string.Join(Environment.NewLine, errors.Select(error => error.Message));
        var first = errors.FirstOrDefault();
        if (first?.Field == "title") _taskTitleTextBox.Focus();
        else if (first?.Field == "status") _statusComboBox.Focus();
    }

    /// <summary>
    /// With no item selected (index -1), this returns the value -1 cast to VaultTaskStatus, which
    /// matches neither named status.
    /// </summary>
    private VaultTaskStatus SelectedStatus() => _statusComboBox.SelectedIndex switch
    {
        0 => VaultTaskStatus.Open,
        1 => VaultTaskStatus.Completed,
        _ => (VaultTaskStatus)(-1)
    };

    /// <summary>
    /// A status with no matching item leaves the combo with no selection.
    /// </summary>
    private void SetSelectedStatus(VaultTaskStatus status)
        => _statusComboBox.SelectedIndex = status switch
        {
            VaultTaskStatus.Open => 0,
            VaultTaskStatus.Completed => 1,
            _ => -1
        };

    /// <summary>
    /// Only the date part of the picker's value is kept.
    /// </summary>
    private DateOnly? SelectedDueDate()
        => _dueDatePicker.Checked ? DateOnly.FromDateTime(_dueDatePicker.Value) : null;

    /// <summary>
    /// The value is set before Checked. An absent date displays today but unchecked, which
    /// SelectedDueDate reads as null.
    /// </summary>
    private void SetDueDate(DateOnly? dueDate)
    {
        _dueDatePicker.Value = dueDate?.ToDateTime(TimeOnly.MinValue) ?? DateTime.Today;
        _dueDatePicker.Checked = dueDate.HasValue;
    }

    /// <summary>
    /// Runs under suppression so no load is triggered. It selects, focuses and scrolls to the first
    /// item whose task id matches and stops there. It returns false when no listed item has the id.
    /// </summary>
    private bool SelectListItem(long id)
    {
        _suppressSelection = true;
        try
        {
            foreach (ListViewItem item in _tasksList.Items)
            {
                var match = item.Tag is VaultTaskRecord task && task.Id == id;
                item.Selected = match;
                if (match)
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
    /// Chooses colors from the Enabled state, so it must run again after enabling or disabling the
    /// combo.
    /// </summary>
    private static void ApplyComboTheme(PelriToComboBox comboBox, PelriToPalette palette)
    {
        comboBox.BackColor = comboBox.Enabled ? palette.InputBackground : palette.DisabledInputBackground;
        comboBox.ForeColor = comboBox.Enabled ? palette.PrimaryText : palette.DisabledForeground;
        comboBox.RefreshTheme();
    }

    private static void ApplyDatePickerTheme(DateTimePicker datePicker, PelriToPalette palette)
    {
        datePicker.BackColor = datePicker.Enabled ? palette.InputBackground : palette.DisabledInputBackground;
        datePicker.ForeColor = datePicker.Enabled ? palette.PrimaryText : palette.DisabledForeground;
        // The calendar colors do not depend on Enabled; only the field colors do.
        datePicker.CalendarMonthBackground = palette.InputBackground;
        datePicker.CalendarForeColor = palette.PrimaryText;
        datePicker.CalendarTitleBackColor = palette.CardBackground;
        datePicker.CalendarTitleForeColor = palette.PrimaryText;
        datePicker.CalendarTrailingForeColor = palette.SecondaryText;
    }

    /// <summary>
    /// Any status other than Completed is displayed as "Open".
    /// </summary>
    private static string DisplayStatus(VaultTaskStatus status) => status switch
    {
        VaultTaskStatus.Open => "Open",
        VaultTaskStatus.Completed => "Completed",
        _ => "Open"
    };

    /// <summary>
    /// Skipped while the list has no width yet. Otherwise the Title column gets what remains after
    /// the fixed 74, 84 and 62 pixel columns plus 4, never less than 100. For example, width 400
    /// gives 176, and width 300 gives 76, which is raised to 100.
    /// </summary>
    private void AdjustTaskColumns()
    {
        if (_tasksList.ClientSize.Width <= 0) return;
        _tasksList.Columns[0].Width = Math.Max(100, _tasksList.ClientSize.Width - 74 - 84 - 62 - 4);
        _tasksList.Columns[1].Width = 74;
        _tasksList.Columns[2].Width = 84;
        _tasksList.Columns[3].Width = 62;
    }

    /// <summary>
    /// The When column is fixed at 124, and Change takes the width minus 128, never less than 140.
    /// For example, width 500 gives 372, and width 200 gives 72, which is raised to 140.
    /// </summary>
    private void AdjustHistoryColumns()
    {
        if (_historyList.ClientSize.Width <= 0) return;
        _historyList.Columns[0].Width = 124;
        _historyList.Columns[1].Width = Math.Max(140, _historyList.ClientSize.Width - 128);
    }
}
