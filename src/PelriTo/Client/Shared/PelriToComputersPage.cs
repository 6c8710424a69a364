/*
 * Shows a two-pane Computers page: a list of computer records on the left and, on the right,
 * either an empty-state message or an editor with the record's change history. Every user action
 * goes through RunAsync into the shared runner, and each service call inside it goes through
 * RunDatabaseAsync. ReloadAsync refills the list and reselects a record, and ShowComputerAsync
 * fills the editor and loads its journal. The flags _selectedComputer, _isCreating, _showDeleted
 * and _suppressSelection are shared across these methods and decide what Save, Delete/Restore,
 * Cancel and the selection handler do. Nothing is listed until InitializeAsync or OpenRecordAsync
 * has run a first reload.
 */
using PelriTo.Server.Models.Vault;
using PelriTo.Server.Services.Vault;
using Microsoft.Extensions.Logging;

namespace PelriTo.Client.Shared;

internal sealed partial class PelriToComputersPage : UserControl, IPelriToThemedPage
{
    private readonly IComputerService _service;
    /// <summary>
    /// Asked before a soft delete; when it returns false, DeleteOrRestoreAsync stops without
    /// calling the service.
    /// </summary>
    private readonly Func<ComputerRecord, bool> _confirmDelete;
    private readonly ILogger? _logger;
    private readonly TableLayoutPanel _root;
    private readonly TableLayoutPanel _header;
    private readonly FlowLayoutPanel _headerActions;
    private readonly TableLayoutPanel _content;
    private readonly Panel _listCard;
    private readonly Panel _editorCard;
    private readonly TableLayoutPanel _editorLayout;
    private readonly TableLayoutPanel _emptyLayout;
    private readonly FlowLayoutPanel _editorActions;
    private readonly Label _titleLabel;
    private readonly Label _descriptionLabel;
    private readonly Label _listStateLabel;
    private readonly Label _editorStateLabel;
    private readonly Label _emptyLabel;
    private readonly Label _validationLabel;
    private readonly Label _statusLabel;
    private readonly Label _hostLabel;
    private readonly Label _purposeLabel;
    private readonly Label _historyLabel;
    private readonly PelriToListView _computersList;
    private readonly PelriToListView _historyList;
    private readonly TextBox _hostTextBox;
    private readonly TextBox _purposeTextBox;
    private readonly Button _newButton;
    private readonly Button _showDeletedButton;
    private readonly Button _retryButton;
    private readonly Button _saveButton;
    private readonly Button _cancelButton;
    private readonly Button _deleteRestoreButton;
    /// <summary>
    /// Owned by this page and disposed in Dispose; the runner below gets it along with the shared
    /// status object.
    /// </summary>
    private readonly PelriToPageOperationCoordinator _operations = new();
    private readonly PelriToOperationStatus _operationStatus = new();
    private readonly PelriToPageOperationRunner _runner;
    /// <summary>
    /// The record shown in the editor, or null while creating or when nothing is selected.
    /// SetEditorEnabled reads its DeletedAt to decide whether the fields can be edited.
    /// </summary>
    private ComputerRecord? _selectedComputer;
    private bool _initialized;
    /// <summary>
    /// True from BeginNew until a save succeeds, a record is shown, or the editor is cleared. It
    /// makes SaveAsync create instead of update and keeps the fields editable whatever
    /// _selectedComputer holds.
    /// </summary>
    private bool _isCreating;
    private bool _showDeleted;
    /// <summary>
    /// Raised while code changes the list's items or selection, so the SelectedIndexChanged handler
    /// does not start a second load or clear the editor.
    /// </summary>
    private bool _suppressSelection;
    private bool _showingEditor;
    private PelriToPalette _palette = PelriToPalette.Light;

    /// <summary>
    /// Internal read-only views of control and flag state; none of them change anything.
    /// </summary>
    internal string StatusText => _statusLabel.Text;

    internal int ComputerItemCount => _computersList.Items.Count;

    internal int HistoryItemCount => _historyList.Items.Count;

    internal long? SelectedComputerId => _selectedComputer?.Id;

    internal bool ShowDeleted => _showDeleted;

    internal bool ShowingEditor => _showingEditor;

    /// <summary>
    /// Defined as the inverse of _showingEditor because ShowEditor always toggles the two layouts
    /// together.
    /// </summary>
    internal bool ShowingEmptyState => !_showingEditor;

    internal string EmptyStateText => _emptyLabel.Text;

    internal string ValidationText => _validationLabel.Text;

    internal string DeleteRestoreButtonText => _deleteRestoreButton.Text;

    internal Color HostInputBackColor => _hostTextBox.BackColor;

    internal Color ComputerListBackColor => _computersList.BackColor;

    internal string HostText => _hostTextBox.Text;

    internal string PurposeText => _purposeTextBox.Text;

    internal bool RetryVisible => _retryButton.Visible;

    internal int HeaderHeight => _header.Height;

    /// <summary>
    /// The vertical scrollbar appears when the page's client height drops below the 500 set in
    /// AutoScrollMinSize.
    /// </summary>
    internal bool IsScrollable => VerticalScroll.Visible;

    public PelriToComputersPage(
        IComputerService service,
        Func<ComputerRecord, bool> confirmDelete,
        ILogger? logger = null)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
        _confirmDelete = confirmDelete ?? throw new ArgumentNullException(nameof(confirmDelete));
        _logger = logger;
        Dock = DockStyle.Fill;
        Margin = new Padding(0);
        Padding = PelriToSpacing.Page;

        _titleLabel = PelriToPageLayout.CreateSectionLabel("Computers", 15F);
        _descriptionLabel = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(650, 0),
            Text = "Keep private context about the computers and hosts you use.",
            Margin = new Padding(0)
        };
        var titles = PelriToPageLayout.CreateTitleStack(_titleLabel, _descriptionLabel);
        // BeginNew is called directly rather than through the runner; it checks the runner's busy
        // flag itself.
        _newButton = PelriToPageLayout.CreateButton("&New Computer", (_, _) => BeginNew());
        _showDeletedButton = PelriToPageLayout.CreateButton("Show &Deleted", async (_, _) =>
            await RunAsync(ToggleDeletedAsync, "change the Computers view"));
        // Starts hidden; the button is handed to the runner below along with the status and
        // validation labels.
        _retryButton = PelriToPageLayout.CreateButton("&Retry", async (_, _) => await RetryAsync());
        _retryButton.Visible = false;
        _headerActions = new FlowLayoutPanel
        {
            Anchor = AnchorStyles.Top | AnchorStyles.Right,
            AutoSize = true,
            WrapContents = false,
            Margin = new Padding(12, 0, 0, 0)
        };
        _headerActions.Controls.Add(_newButton);
        _headerActions.Controls.Add(_showDeletedButton);
        _headerActions.Controls.Add(_retryButton);
        _header = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 2,
            Margin = new Padding(0, 0, 0, 8)
        };
        _header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        _header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _header.Controls.Add(titles, 0, 0);
        _header.Controls.Add(_headerActions, 1, 0);

        _listStateLabel = PelriToPageLayout.CreateListDeletedEmptyHint();

        _computersList = PelriToPageLayout.CreateListView("Computers list");
        _computersList.Columns.Add("Host", 160);
        _computersList.Columns.Add("Purpose", 150);
        _computersList.Columns.Add("State", 66);
        // User-driven selection changes load the chosen record through the runner; changes made
        // while _suppressSelection is raised are ignored.
        _computersList.SelectedIndexChanged += async (_, _) =>
        {
            if (!_suppressSelection)
            {
                await RunAsync(LoadSelectedAsync, "load the selected Computer");
            }
        };
        _computersList.Resize += (_, _) => AdjustComputerColumns();
        _listCard = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 6, 0) };
        _listCard.Controls.Add(PelriToPageLayout.CreateListCardBody(_listStateLabel, _computersList));

        var detailsLabel = PelriToPageLayout.CreateSectionLabel("Computer details", 10.5F);
        _editorStateLabel = new Label
        {
            AutoSize = true,
            Text = "Select a computer, or choose New Computer.",
            Margin = new Padding(0, 3, 0, 12)
        };
        _hostLabel = PelriToPageLayout.CreateFieldLabel("&Host");
        _purposeLabel = PelriToPageLayout.CreateFieldLabel("&Purpose");
        _hostTextBox = PelriToPageLayout.CreateTextBox("Computer host");
        _purposeTextBox = PelriToPageLayout.CreateTextBox("Computer purpose");
        // Both boxes are capped at the validator's short-text limit, so longer input cannot be
        // typed in.
        _hostTextBox.MaxLength = VaultModelValidator.ShortTextMaxLength;
        _purposeTextBox.MaxLength = VaultModelValidator.ShortTextMaxLength;
        _validationLabel = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(520, 0),
            Margin = new Padding(0, 7, 0, 0)
        };
        var fields = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 2,
            RowCount = 3
        };
        fields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 72F));
        fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        fields.Controls.Add(_hostLabel, 0, 0);
        fields.Controls.Add(_hostTextBox, 1, 0);
        fields.Controls.Add(_purposeLabel, 0, 1);
        fields.Controls.Add(_purposeTextBox, 1, 1);
        fields.Controls.Add(_validationLabel, 1, 2);
        _saveButton = PelriToPageLayout.CreateButton("&Save", async (_, _) =>
            await RunAsync(SaveAsync, "save the Computer"));
        _cancelButton = PelriToPageLayout.CreateButton("&Cancel", (_, _) => CancelEdit());
        _deleteRestoreButton = PelriToPageLayout.CreateButton("&Delete", async (_, _) =>
            await RunAsync(DeleteOrRestoreAsync, "change the Computer lifecycle state"));
        _editorActions = new FlowLayoutPanel
        {
            AutoSize = true,
            Dock = DockStyle.Top,
            WrapContents = true,
            Margin = new Padding(0, 10, 0, 14)
        };
        _editorActions.Controls.Add(_saveButton);
        _editorActions.Controls.Add(_cancelButton);
        _editorActions.Controls.Add(_deleteRestoreButton);
        _historyLabel = PelriToPageLayout.CreateSectionLabel("History", 10.5F);
        _historyLabel.Margin = new Padding(0, 2, 0, 6);
        _historyList = PelriToPageLayout.CreateListView("Computer history");
        _historyList.ShowItemToolTips = true;
        _historyList.Columns.Add("When", 124);
        _historyList.Columns.Add("Change", 300);
        _historyList.Resize += (_, _) => AdjustHistoryColumns();

        _editorLayout = PelriToPageLayout.CreateVerticalLayout(6);
        _editorLayout.Padding = PelriToSpacing.Card;
        // Five auto-sized rows for the heading, state line, fields, buttons and history heading,
        // then one 100% row so the history list takes the remaining height.
        _editorLayout.RowStyles.Clear();
        _editorLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _editorLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _editorLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _editorLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _editorLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _editorLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        _editorLayout.Controls.Add(detailsLabel, 0, 0);
        _editorLayout.Controls.Add(_editorStateLabel, 0, 1);
        _editorLayout.Controls.Add(fields, 0, 2);
        _editorLayout.Controls.Add(_editorActions, 0, 3);
        _editorLayout.Controls.Add(_historyLabel, 0, 4);
        _editorLayout.Controls.Add(_historyList, 0, 5);

        _emptyLabel = new Label
        {
            AutoSize = true,
            Anchor = AnchorStyles.None,
            TextAlign = ContentAlignment.MiddleCenter,
            Text = "Select a computer, or choose New Computer."
        };
        _emptyLayout = PelriToPageLayout.CreateVerticalLayout(3);
        _emptyLayout.RowStyles.Clear();
        // The two 50% rows around the auto-sized middle row keep the empty-state label vertically
        // centered.
        _emptyLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
        _emptyLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _emptyLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
        _emptyLayout.Controls.Add(_emptyLabel, 0, 1);

        // Both layouts sit in the same card; ShowEditor switches which one is visible and in
        // front.
        _editorCard = new Panel { Dock = DockStyle.Fill, Margin = new Padding(6, 0, 0, 0) };
        _editorCard.Controls.Add(_editorLayout);
        _editorCard.Controls.Add(_emptyLayout);

        _content = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1
        };
        // The list gets 40% of the width and the editor card 60%.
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
        _root = PelriToPageLayout.CreateVerticalLayout(3);
        _root.RowStyles.Clear();
        // Header and status line take their natural height, and the content row fills the rest.
        _root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        _root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _root.Controls.Add(_header, 0, 0);
        _root.Controls.Add(_content, 0, 1);
        _root.Controls.Add(_statusLabel, 0, 2);
        AutoScroll = true;
        // Below 500 pixels of height the page scrolls instead of squeezing the list and editor
        // further.
        AutoScrollMinSize = new Size(0, 500);
        Controls.Add(_root);
        // Built after every control it needs exists; the lambda lets it read _initialized at the
        // time of each run, not at construction.
        _runner = new PelriToPageOperationRunner(
            "Computers",
            _logger,
            this,
            _operations,
            _operationStatus,
            _statusLabel,
            _validationLabel,
            _retryButton,
            () => _initialized);
        // Starts on the empty state with the editor disabled and the light palette.
        ShowEditor(false);
        SetEditorEnabled(false);
        ApplyTheme(PelriToPalette.Light);
    }

    internal async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // Calling it again does nothing once a load has succeeded. _initialized is set only after
        // ReloadAsync completes, so a failed first load leaves it false and a later call tries
        // again.
        if (_initialized) return;
        await RunAsync(
            async () =>
            {
                await ReloadAsync(null);
                _initialized = true;
            }, "load Computers",
            cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Returns whether the record with this id ends up selected. The run is marked not retryable.
    /// </summary>
    internal async Task<bool> OpenRecordAsync(long id, CancellationToken cancellationToken = default)
    {
        var opened = false;
        await RunAsync(async () =>
        {
            // Loads the list first when the page has not been initialized, so the reload below has
            // a populated list to select in.
            if (!_initialized) await ReloadAsync(null);
            _initialized = true;
            var computer = await RunDatabaseAsync(token => _service.GetAsync(id, token));
            // A deleted record is reopened only while deleted items are shown; otherwise no reload
            // happens and opened stays false unless that id was already the selection.
            if (computer is not null && (!computer.DeletedAt.HasValue || _showDeleted))
            {
                await ReloadAsync(id);
            }

            opened = _selectedComputer?.Id == id;
        }, "open that Computer", false, cancellationToken);
        return opened;
    }

    public void ApplyTheme(PelriToPalette palette)
    {
        // Stored so later SetEditorEnabled calls can retheme the text boxes and buttons with the
        // current colors.
        _palette = palette;
        BackColor = palette.PageBackground;
        _root.BackColor = palette.PageBackground;
        _header.BackColor = palette.PageBackground;
        _headerActions.BackColor = palette.PageBackground;
        _content.BackColor = palette.PageBackground;
        _listCard.BackColor = palette.CardBackground;
        _editorCard.BackColor = palette.CardBackground;
        _editorLayout.BackColor = palette.CardBackground;
        _emptyLayout.BackColor = palette.CardBackground;
        _editorActions.BackColor = palette.CardBackground;
        // Every label gets the primary color first; the lines after the loop then override the
        // secondary and error labels, so this order matters.
        foreach (var label in PelriToPageTheme.ControlsOfType<Label>(this))
        {
            label.ForeColor = palette.PrimaryText;
        }

        _descriptionLabel.ForeColor = palette.SecondaryText;
        _listStateLabel.ForeColor = palette.SecondaryText;
        _editorStateLabel.ForeColor = palette.SecondaryText;
        _emptyLabel.ForeColor = palette.SecondaryText;
        _statusLabel.ForeColor = palette.SecondaryText;
        _validationLabel.ForeColor = palette.Error;
        PelriToPageTheme.ApplyTextBoxTheme(_hostTextBox, _palette);
        PelriToPageTheme.ApplyTextBoxTheme(_purposeTextBox, _palette);
        PelriToPageTheme.ApplyListTheme(_computersList, _palette);
        PelriToPageTheme.ApplyListTheme(_historyList, _palette);
        ApplyButtonThemes();
    }

    /// <summary>
    /// Returning true marks the key as handled so it is not passed on.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == (Keys.Control | Keys.N))
        {
            BeginNew();
            return true;
        }

        // Ctrl+S only saves while Save is enabled; the run is started without awaiting because
        // this override is synchronous.
        if (keyData == (Keys.Control | Keys.S) && _saveButton.Enabled)
        {
            _ = RunAsync(SaveAsync, "save the Computer");
            return true;
        }

        // Escape is consumed only while creating or while a record is selected; otherwise it goes
        // to the base handler.
        if (keyData == Keys.Escape && (_isCreating || _selectedComputer is not null))
        {
            CancelEdit();
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    internal void BeginNewForTest() => BeginNew();

    internal void SetEditorForTest(string host, string purpose)
    {
        _hostTextBox.Text = host;
        _purposeTextBox.Text = purpose;
    }

    internal Task SaveForTestAsync() => RunAsync(SaveAsync, "save the Computer");

    internal Task DeleteOrRestoreForTestAsync() => RunAsync(DeleteOrRestoreAsync, "change the Computer lifecycle state");

    internal Task ToggleDeletedForTestAsync() => RunAsync(ToggleDeletedAsync, "change the Computers view");

    private void BeginNew()
    {
        // Ignored while an operation is running so a new-record form cannot replace the editor
        // mid-save or mid-load.
        if (_runner.IsBusy) return;
        // Clearing the selection would otherwise fire the handler, which would clear the editor
        // this method is about to fill.
        _suppressSelection = true;
        _computersList.SelectedItems.Clear();
        _suppressSelection = false;
        // Cleared before SetEditorEnabled runs so Delete/Restore is disabled and its text reads
        // Delete.
        _selectedComputer = null;
        _isCreating = true;
        _hostTextBox.Clear();
        _purposeTextBox.Clear();
        _historyList.Items.Clear();
        _validationLabel.Text = string.Empty;
        _editorStateLabel.Text = "New computer";
        SetStatusMessage("Enter a host and optional purpose.");
        ShowEditor(true);
        SetEditorEnabled(true);
        _hostTextBox.Focus();
    }

    private async Task SaveAsync()
    {
        // Does nothing when neither creating nor editing, for example after the editor was
        // cleared.
        if (!_isCreating && _selectedComputer is null) return;
        var result = _isCreating
            ? await RunDatabaseAsync(token =>
                _service.CreateAsync(new CreateComputerCommand(
                    _hostTextBox.Text, _purposeTextBox.Text, VaultChangeOrigin.User), token))
            : await RunDatabaseAsync(token =>
                _service.UpdateAsync(new UpdateComputerCommand(
                    _selectedComputer!.Id, _hostTextBox.Text, _purposeTextBox.Text, VaultChangeOrigin.User), token));
        // On failure the messages are shown and the editor keeps the user's typed values and the
        // create or update mode.
        if (!result.Succeeded)
        {
            ShowValidation(result.Errors);
            return;
        }

        var computer = result.Value!;
        _validationLabel.Text = string.Empty;
        // The message is chosen before _isCreating is reset so it reflects which operation just
        // ran.
        SetStatusMessage(_isCreating ? "Computer added." : "Changes saved.");
        _isCreating = false;
        // Reloading with the saved id reselects the record, which fills the editor and reloads its
        // history.
        await ReloadAsync(computer.Id);
    }

    private async Task DeleteOrRestoreAsync()
    {
        // Captured in a local so the lambdas below keep using this record even if the field
        // changes during the awaits.
        var computer = _selectedComputer;
        if (computer is null) return;
        // A deleted record is restored without asking for confirmation.
        if (computer.DeletedAt.HasValue)
        {
            var result = await RunDatabaseAsync(token => _service.RestoreAsync(
                new ComputerLifecycleCommand(computer.Id, VaultChangeOrigin.User), token));
            if (result.Succeeded) { SetStatusMessage("Computer restored."); await ReloadAsync(computer.Id); }
            else ShowValidation(result.Errors);
            return;
        }

        if (!_confirmDelete(computer)) return;
        var deleted = await RunDatabaseAsync(token => _service.SoftDeleteAsync(
            new ComputerLifecycleCommand(computer.Id, VaultChangeOrigin.User), token));
        if (!deleted.Succeeded) { ShowValidation(deleted.Errors); return; }
        SetStatusMessage("Computer deleted.");
        // With deleted items shown, the record stays in the list and is reselected, now with a
        // Restore button; otherwise it leaves the list and the editor is cleared.
        if (_showDeleted)
        {
            await ReloadAsync(computer.Id);
        }
        else
        {
            await ReloadAsync(null);
        }
    }

    private async Task ToggleDeletedAsync()
    {
        // The flag flips before the reload so ListAsync gets the new setting. A selected deleted
        // record that is now hidden is not found and the editor clears.
        _showDeleted = !_showDeleted;
        await ReloadAsync(_selectedComputer?.Id);
    }

    private async Task LoadSelectedAsync()
    {
        // When there is no selection or the item's Tag is not a record, the editor returns to the
        // empty state.
        if (_computersList.SelectedItems.Count == 0 ||
            _computersList.SelectedItems[0].Tag is not ComputerRecord computer)
        {
            ClearEditor();
            return;
        }

        await ShowComputerAsync(computer);
    }

    private async Task ShowComputerAsync(ComputerRecord computer)
    {
        // Set before SetEditorEnabled so editability follows this record's DeletedAt: a deleted
        // record gets read-only fields with only Restore enabled.
        _selectedComputer = computer;
        _isCreating = false;
        _hostTextBox.Text = computer.Host;
        _purposeTextBox.Text = computer.Purpose ?? string.Empty;
        _validationLabel.Text = string.Empty;
        _editorStateLabel.Text = computer.DeletedAt.HasValue
            ? $"Computer #{computer.Id} — Recently Deleted"
            : $"Computer #{computer.Id}";
        ShowEditor(true);
        SetEditorEnabled(true);
        await LoadHistoryAsync(computer.Id);
    }

    private async Task ReloadAsync(long? selectId)
    {
        // The list is fetched before any control is touched, so a failing call leaves the current
        // list as it was.
        var computers = await RunDatabaseAsync(token => _service.ListAsync(_showDeleted, token));
        // Suppression covers Items.Clear and the refill so emptying the list does not trigger a
        // load or clear the editor; the finally block lowers it even if filling throws.
        _suppressSelection = true;
        try
        {
            _computersList.BeginUpdate();
            _computersList.Items.Clear();
            foreach (var computer in computers)
            {
                var item = new ListViewItem(computer.Host) { Tag = computer };
                item.SubItems.Add(computer.Purpose ?? string.Empty);
                item.SubItems.Add(computer.DeletedAt is null ? string.Empty : "Deleted");
                _computersList.Items.Add(item);
            }
        }
        finally
        {
            _computersList.EndUpdate();
            _suppressSelection = false;
        }

        PelriToPageLayout.ApplyListDeletedEmptyHint(_listStateLabel, computers.Count, _showDeleted, "computers");
        AdjustComputerColumns();
        ApplyButtonThemes();
        // Example: selectId 7 when record 7 is deleted and hidden: no match is found, so
        // ClearEditor runs and the empty state is shown.
        var selected = selectId is null ? null : computers.FirstOrDefault(item => item.Id == selectId.Value);
        if (selected is not null && SelectItem(selected.Id)) await ShowComputerAsync(selected);
        else ClearEditor();
    }

    private async Task LoadHistoryAsync(long id)
    {
        var journal = await RunDatabaseAsync(token => _service.GetJournalAsync(id, token));
        _historyList.BeginUpdate();
        try
        {
            _historyList.Items.Clear();
            // Entries are listed in the reverse of the order the service returns them.
            foreach (var entry in journal.Reverse())
            {
                // Times are shown in local time with the general short date and time format; the
                // tooltip repeats the summary in case the column cuts it off.
                var item = new ListViewItem(entry.CreatedAt.ToLocalTime().ToString("g")) { ToolTipText = entry.Summary };
                item.SubItems.Add(entry.Summary);
                _historyList.Items.Add(item);
            }
        }
        finally { _historyList.EndUpdate(); }
        AdjustHistoryColumns();
    }

    private void CancelEdit()
    {
        // For an existing record, the fields are reset from the stored record without calling the
        // service. BeginNew nulls the selection, so cancelling a new record always takes the else
        // branch.
        if (_selectedComputer is not null)
        {
            _hostTextBox.Text = _selectedComputer.Host;
            _purposeTextBox.Text = _selectedComputer.Purpose ?? string.Empty;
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

    private void ClearEditor()
    {
        // Resets both the selection and create mode, so the later SetEditorEnabled call disables
        // every editor control.
        _selectedComputer = null;
        _isCreating = false;
        _hostTextBox.Clear();
        _purposeTextBox.Clear();
        _historyList.Items.Clear();
        _validationLabel.Text = string.Empty;
        ShowEditor(false);
        SetEditorEnabled(false);
    }

    internal void ShowEditorSurfaceForTest(bool showEditor) => ShowEditor(showEditor);

    private void ShowEditor(bool show)
    {
        _showingEditor = show;
        _editorLayout.Visible = show;
        _emptyLayout.Visible = !show;
        // Both layouts share the card, so the visible one is also brought to the front.
        if (show) _editorLayout.BringToFront();
        else _emptyLayout.BringToFront();
    }

    private void SetEditorEnabled(bool enabled)
    {
        // Fields, Save and Cancel are editable only for a live record; create mode overrides this,
        // since _selectedComputer is null then.
        var editable = enabled && _selectedComputer?.DeletedAt is null;
        if (_isCreating) editable = enabled;
        _hostTextBox.Enabled = editable;
        _purposeTextBox.Enabled = editable;
        _saveButton.Enabled = editable;
        _cancelButton.Enabled = editable;
        // Delete/Restore needs an existing record and is off while creating; its label follows the
        // selected record's DeletedAt.
        _deleteRestoreButton.Enabled = enabled && !_isCreating && _selectedComputer is not null;
        _deleteRestoreButton.Text = _selectedComputer?.DeletedAt is not null ? "&Restore" : "&Delete";
        // Rethemed after the enabled state changes so disabled controls get their palette colors.
        PelriToPageTheme.ApplyTextBoxTheme(_hostTextBox, _palette);
        PelriToPageTheme.ApplyTextBoxTheme(_purposeTextBox, _palette);
        ApplyButtonThemes();
    }

    private void SetStatusMessage(string message)
    {
        // The label shows the status object's Text, not the raw message, so the two stay in step
        // with the runner's use of the same object.
        _operationStatus.SetMessage(message);
        _statusLabel.Text = _operationStatus.Text;
    }

    private Task RunAsync(
        Func<Task> operation,
        string description,
        bool retryable = true,
        CancellationToken cancellationToken = default)
        => _runner.RunAsync(operation, description, retryable, cancellationToken);

    /// <summary>
    /// Every service call goes through the runner so it receives the runner's cancellation token.
    /// </summary>
    private Task<T> RunDatabaseAsync<T>(Func<CancellationToken, Task<T>> databaseWork)
        => _runner.RunDatabaseAsync(databaseWork);

    private Task RetryAsync() => _runner.RetryAsync();

    protected override void Dispose(bool disposing)
    {
        // The coordinator is disposed only on an explicit dispose, not from a finalizer.
        if (disposing) _operations.Dispose();
        base.Dispose(disposing);
    }

    private void ShowValidation(IReadOnlyList<VaultValidationError> errors)
    {
        // One message per line; an empty error list leaves the label blank.
        _validationLabel.Text = string.Join(
            Environment.NewLine, errors.Select(error => error.Message));
        // Focus moves to the field named by the first error, either host or purpose; errors for
        // any other field move no focus.
        if (errors.FirstOrDefault()?.Field == "host") _hostTextBox.Focus();
        else if (errors.FirstOrDefault()?.Field == "purpose") _purposeTextBox.Focus();
    }

    private bool SelectItem(long id)
    {
        // Suppression stops selecting an item from starting a load; callers such as ReloadAsync
        // load the record themselves.
        _suppressSelection = true;
        try
        {
            foreach (ListViewItem item in _computersList.Items)
            {
                // Items before the match are deselected, and the loop stops at the first match;
                // false means no item carries that id.
                var match = item.Tag is ComputerRecord computer && computer.Id == id;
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
        finally { _suppressSelection = false; }
    }

    private void AdjustComputerColumns()
    {
        // Skipped until the list has a width, which happens before it is first laid out.
        if (_computersList.ClientSize.Width <= 0) return;
        // Example: width 400 gives content max(180, 400-66-4) = 330, so Host is 165, Purpose 165
        // and State 66. At width 200, content is 180, Host is max(100, 90) = 100 and Purpose is
        // 80.
        var content = Math.Max(180, _computersList.ClientSize.Width - 66 - 4);
        _computersList.Columns[0].Width = Math.Max(100, (int)(content * 0.50));
        _computersList.Columns[1].Width = Math.Max(80, content - _computersList.Columns[0].Width);
        _computersList.Columns[2].Width = 66;
    }

    private void AdjustHistoryColumns()
    {
        if (_historyList.ClientSize.Width <= 0) return;
        _historyList.Columns[0].Width = 124;
        // The Change column fills the rest after the 124-pixel When column and 4 pixels of slack;
        // for example, width 500 gives 372, and it never goes below 140.
        _historyList.Columns[1].Width = Math.Max(140, _historyList.ClientSize.Width - 128);
    }
}
