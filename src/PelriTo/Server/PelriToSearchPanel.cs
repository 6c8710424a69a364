/*
 * A search strip: the user types a query, picks a category and runs it through the search service,
 * and the hits fill a three-column list. Activating a row hands its record type and id to the
 * record navigator. Each search and each open needs the page-operation coordinator to accept it
 * first. Changing the query, category or clearing invalidates the running operation, so late
 * results are dropped. Failures set a status message and, except for query-limit errors, a retry
 * action that the Retry button replays.
 */
using System.Drawing;
using PelriTo.Server.Models;
using PelriTo.Server.Models.Vault;
using PelriTo.Server.Services.Vault;
using System.Threading.Tasks;
using PelriTo.Server.Navigation;

namespace PelriTo.Server;

internal sealed class PelriToSearchPanel : UserControl, IPelriToThemedPage
{
    /// <summary>
    /// Issues the PelriToPageOperation for every search and open; it is disposed with the panel in
    /// Dispose.
    /// </summary>
    private readonly PelriToPageOperationCoordinator _operations = new();
    private readonly IVaultSearchService _searchService;
    private readonly IPelriToRecordNavigator _navigator;
    private readonly TableLayoutPanel _root;
    private readonly TableLayoutPanel _queryRow;
    private readonly Label _searchLabel;
    private readonly TextBox _queryTextBox;
    private readonly PelriToComboBox _categoryComboBox;
    private readonly Button _searchButton;
    private readonly Button _clearButton;
    private readonly Button _retryButton;
    private readonly Panel _resultsPanel;
    private readonly TableLayoutPanel _resultsLayout;
    private readonly Label _resultStateLabel;
    private readonly PelriToListView _resultsList;
    private PelriToPalette _palette = PelriToPalette.Light;
    /// <summary>
    /// Set only by SetBusy. RetryAsync reads it to skip a retry while a search or open is running.
    /// No control is disabled while busy.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// The search or open now running, or null. Input changes call InvalidateUiApplication on it so
    /// its result is not applied.
    /// </summary>
    private PelriToPageOperation? _activeOperation;
    /// <summary>
    /// Replays the last failed search or open. It is null after a success, a query-limit error or a
    /// clear.
    /// </summary>
    private Func<Task>? _retryAction;
    /// <summary>
    /// Incremented by each ApplyTheme, including the one the constructor makes, so it reads 1 right
    /// after construction.
    /// </summary>
    private int _themeApplicationCount;

    /// <summary>
    /// Read-only views of control state for inspection; none of them changes anything.
    /// </summary>
    internal int ResultCount => _resultsList.Items.Count;
    internal bool ResultsVisible => _resultsPanel.Visible;
    internal string ResultStateText => _resultStateLabel.Text;
    internal string QueryText => _queryTextBox.Text;
    internal Color QueryBackColor => _queryTextBox.BackColor;
    internal Color ResultsBackColor => _resultsList.BackColor;
    internal int QueryWidth => _queryTextBox.Width;
    internal int CategoryWidth => _categoryComboBox.Width;
    internal bool RetryVisible => _retryButton.Visible;
    internal bool QueryHasFocus => _queryTextBox.Focused;
    internal bool QueryEnabled => _queryTextBox.Enabled;
    internal bool ResultsEnabled => _resultsList.Enabled;
    internal int ThemeApplicationCount => _themeApplicationCount;

    public PelriToSearchPanel(
        IVaultSearchService searchService,
        IPelriToRecordNavigator navigator)
    {
        _searchService = searchService ?? throw new ArgumentNullException(nameof(searchService));
        _navigator = navigator ?? throw new ArgumentNullException(nameof(navigator));

        Dock = DockStyle.Top;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Margin = new Padding(0, 0, 0, 8);

        _searchLabel = new Label
        {
            AutoSize = true,
            Anchor = AnchorStyles.Left,
            Text = "&Search",
            UseMnemonic = true,
            Margin = new Padding(0, 0, 8, 0)
        };

        _queryTextBox = new PelriToTextBox
        {
            Dock = DockStyle.Fill,
            BorderStyle = BorderStyle.FixedSingle,
            AccessibleName = "Search People, Notes, Tasks, Meetings, and Computers",
            PlaceholderText = "Search People, Notes, Tasks, Meetings, and Computers",
            Margin = new Padding(0, 0, 8, 0),
            TabStop = true
        };
        _queryTextBox.KeyDown += QueryTextBoxKeyDown;
        // Editing the query while a search runs marks that search's result as no longer
        // applicable, so hits for the old text are not shown.
        _queryTextBox.TextChanged += (_, _) => _activeOperation?.InvalidateUiApplication();

        _categoryComboBox = new PelriToComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            AccessibleName = "Search category",
            Width = 112,
            Margin = new Padding(0, 0, 8, 0),
            TabStop = true
        };
        // Items are added in catalog order, so a combo index maps straight back to
        // VaultSearchCatalog.Categories in SelectedCategory and SetQueryForTest. Setting index 0
        // requires the catalog to hold at least one category.
        _categoryComboBox.Items.AddRange(VaultSearchCatalog.Categories
            .Select(definition => definition.Label)
            .ToArray());
        _categoryComboBox.SelectedIndex = 0;
        _categoryComboBox.SelectedIndexChanged += (_, _) => _activeOperation?.InvalidateUiApplication();

        _searchButton = CreateButton("&Search", async (_, _) => await RunSearchAsync());
        _clearButton = CreateButton("&Clear", (_, _) => ClearSearch(focusQuery: true));
        _retryButton = CreateButton("&Retry", async (_, _) => await RetryAsync());
        // Retry starts hidden and is shown only after a failure that also sets _retryAction.
        _retryButton.Visible = false;

        _queryRow = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 6,
            RowCount = 1,
            Margin = new Padding(0),
            Padding = new Padding(0)
        };
        _queryRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _queryRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        _queryRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _queryRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _queryRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _queryRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _queryRow.Controls.Add(_searchLabel, 0, 0);
        _queryRow.Controls.Add(_queryTextBox, 1, 0);
        _queryRow.Controls.Add(_categoryComboBox, 2, 0);
        _queryRow.Controls.Add(_searchButton, 3, 0);
        _queryRow.Controls.Add(_clearButton, 4, 0);
        _queryRow.Controls.Add(_retryButton, 5, 0);

        _resultStateLabel = new Label
        {
            AutoSize = true,
            Text = string.Empty,
            Margin = new Padding(0, 0, 0, 5)
        };

        _resultsList = new PelriToListView
        {
            Dock = DockStyle.Fill,
            Height = 132,
            View = View.Details,
            FullRowSelect = true,
            GridLines = false,
            HeaderStyle = ColumnHeaderStyle.Nonclickable,
            HideSelection = false,
            MultiSelect = false,
            BorderStyle = BorderStyle.FixedSingle,
            AccessibleName = "Search results",
            TabStop = true
        };
        _resultsList.Columns.Add("Type", 70);
        _resultsList.Columns.Add("Title", 220);
        _resultsList.Columns.Add("Details", 520);
        _resultsList.ItemActivate += async (_, _) => await OpenSelectedAsync();
        _resultsList.Resize += (_, _) => AdjustColumns();

        _resultsLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            Margin = new Padding(0),
            Padding = new Padding(0)
        };
        _resultsLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // Fixed 132-pixel row for the list; the results panel's 158-pixel height leaves the
        // remainder for the status label and its margin.
        _resultsLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 132F));
        _resultsLayout.Controls.Add(_resultStateLabel, 0, 0);
        _resultsLayout.Controls.Add(_resultsList, 0, 1);

        // Hidden until a search finishes or fails; ClearSearch hides it again.
        _resultsPanel = new Panel
        {
            Dock = DockStyle.Top,
            Height = 158,
            Margin = new Padding(0, 7, 0, 0),
            Padding = new Padding(0),
            Visible = false
        };
        _resultsPanel.Controls.Add(_resultsLayout);

        _root = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 1,
            RowCount = 2,
            Margin = new Padding(0),
            Padding = new Padding(12, 8, 12, 8)
        };
        _root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _root.Controls.Add(_queryRow, 0, 0);
        _root.Controls.Add(_resultsPanel, 0, 1);
        Controls.Add(_root);
        // Applies the light palette once so the panel has colours before any host themes it.
        ApplyTheme(_palette);
    }

    internal void FocusQuery()
    {
        _queryTextBox.Focus();
        _queryTextBox.SelectAll();
    }

    /// <summary>
    /// Selects the combo index whose catalog entry has the given category. First throws
    /// InvalidOperationException if the catalog lacks that category.
    /// </summary>
    internal void SetQueryForTest(string query, VaultSearchCategory category)
    {
        _queryTextBox.Text = query;
        _categoryComboBox.SelectedIndex = VaultSearchCatalog.Categories
            .Select((definition, index) => (definition.Category, index))
            .First(item => item.Category == category).index;
    }

    internal Task SearchForTestAsync() => RunSearchAsync();

    /// <summary>
    /// Deselects every row so exactly one is selected, then opens it the same way activation does.
    /// An index outside the list throws.
    /// </summary>
    internal async Task<bool> OpenResultForTestAsync(int index)
    {
        foreach (ListViewItem item in _resultsList.Items)
            item.Selected = false;
        _resultsList.Items[index].Selected = true;
        return await OpenSelectedAsync();
    }

    internal void ClearForTest() => ClearSearch(focusQuery: false);

    public void ApplyTheme(PelriToPalette palette)
    {
        _themeApplicationCount++;
        _palette = palette;
        BackColor = palette.CardBackground;
        _root.BackColor = palette.CardBackground;
        _queryRow.BackColor = palette.CardBackground;
        _resultsPanel.BackColor = palette.CardBackground;
        _resultsLayout.BackColor = palette.CardBackground;
        _searchLabel.ForeColor = palette.PrimaryText;
        _resultStateLabel.ForeColor = palette.SecondaryText;
        // Colours follow the Enabled state at the moment of this call. A later change of Enabled
        // is not recoloured until ApplyTheme runs again.
        _queryTextBox.BackColor = _queryTextBox.Enabled
            ? palette.InputBackground
            : palette.DisabledInputBackground;
        _queryTextBox.ForeColor = _queryTextBox.Enabled
            ? palette.PrimaryText
            : palette.DisabledForeground;
        _categoryComboBox.BackColor = _categoryComboBox.Enabled
            ? palette.InputBackground
            : palette.DisabledInputBackground;
        _categoryComboBox.ForeColor = _categoryComboBox.Enabled
            ? palette.PrimaryText
            : palette.DisabledForeground;
        _categoryComboBox.RefreshTheme();
        _resultsList.BackColor = palette.InputBackground;
        _resultsList.ForeColor = _resultsList.Enabled
            ? palette.PrimaryText
            : palette.DisabledForeground;
        _resultsList.RefreshTheme();
        PelriToButtonTheme.ApplyAction(_searchButton, palette, isPrimary: true);
        PelriToButtonTheme.ApplyAction(_clearButton, palette, isPrimary: false);
        PelriToButtonTheme.ApplyAction(_retryButton, palette, isPrimary: false);
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Escape anywhere inside the panel clears the search and is consumed. Other keys go on to
        // normal processing.
        if (keyData == Keys.Escape && ContainsFocus)
        {
            ClearSearch(focusQuery: true);
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    private void QueryTextBoxKeyDown(object? sender, KeyEventArgs e)
    {
        // Only a bare Enter runs a search; Shift+Enter and every other key pass through. Handled
        // and SuppressKeyPress keep the Enter from reaching the text box as input.
        if (e.KeyCode != Keys.Enter || e.Modifiers != Keys.None)
            return;
        e.Handled = true;
        e.SuppressKeyPress = true;
        // Not awaited. RunSearchAsync catches its own failures, so the task is discarded.
        _ = RunSearchAsync();
    }

    private async Task RunSearchAsync()
    {
        PelriToPageOperation? operation;
        // If the coordinator does not accept a new operation, the call returns without touching
        // the UI.
        if (_operations.TryBegin(CancellationToken.None, out operation) != PelriToOperationAdmission.Accepted
            || operation is null)
            return;

        _activeOperation = operation;
        SetBusy(true);
        string? failure = null;
        try
        {
            // Query and category are read once, before the await, so the search uses what was on
            // screen when it started.
            string query = _queryTextBox.Text;
            VaultSearchCategory category = SelectedCategory();
            IReadOnlyList<VaultSearchResult> results = await operation.RunDatabaseAsync(
                this,
                token => _searchService.SearchAsync(query, category, token));

            // After the await, the input may have changed or the panel been cleared, and this
            // check keeps stale results out of the list. The filtered catch below swallows that
            // cancellation, or a cancelled token, without any message.
            operation.ThrowIfCannotApply(this);
            ShowResults(results);
            _retryAction = null;
            _retryButton.Visible = false;
        }
        catch (OperationCanceledException) when (operation.CancellationToken.IsCancellationRequested || !operation.CanApply(this))
        {
        }
        catch (VaultSearchQueryLimitException ex)
        {
            // The query-limit message is shown as it is and no retry is offered. Rows from the
            // previous search stay in the list.
            failure = ex.Message;
            _resultStateLabel.Text = ex.Message;
            _resultsPanel.Visible = true;
            _retryAction = null;
            _retryButton.Visible = false;
        }
        catch
        {
            // Any other failure shows a short label, reports the longer text through
            // CompleteFailure and arms Retry. Retry reruns RunSearchAsync, which reads the query
            // box again at that time.
            failure = "Search is temporarily unavailable. You can try again.";
            _resultStateLabel.Text = "Search is temporarily unavailable.";
            _resultsPanel.Visible = true;
            _retryAction = () => RunSearchAsync();
            _retryButton.Visible = true;
        }
        finally
        {
            // Runs on every path: it clears the active operation, reports a failure if one was
            // recorded, disposes the operation and restores the button caption.
            _activeOperation = null;
            if (failure is not null)
                operation.CompleteFailure(failure, true);
            operation.Dispose();
            SetBusy(false);
        }
    }

    private void ShowResults(IReadOnlyList<VaultSearchResult> results)
    {
        _resultsList.BeginUpdate();
        try
        {
            // Rows are replaced, not merged. Each row's Tag keeps its VaultSearchResult so
            // OpenSelectedAsync can recover the record type and id.
            _resultsList.Items.Clear();
            foreach (VaultSearchResult result in results)
            {
                ListViewItem item = new(DisplayType(result.RecordType)) { Tag = result };
                item.SubItems.Add(result.DisplayTitle);
                item.SubItems.Add(CombineDetails(result.SecondaryText, result.Preview));
                _resultsList.Items.Add(item);
            }
        }
        finally
        {
            // Runs in finally so drawing resumes even if building a row throws.
            _resultsList.EndUpdate();
        }

        // Example: 0 gives "No matching records.", 1 gives the singular form and 7 gives "7
        // matching records.". A count equal to SearchIndexService.MaxResults reports that only the
        // first matches are shown.
        _resultStateLabel.Text = results.Count switch
        {
            0 => "No matching records.",
            1 => "1 matching record.",
            SearchIndexService.MaxResults => "Showing first 50 matches.",
            _ => $"{results.Count} matching records."
        };
        _resultsPanel.Visible = true;
        AdjustColumns();
    }

    private async Task<bool> OpenSelectedAsync()
    {
        // With no selected row carrying a VaultSearchResult there is nothing to open, so it
        // returns false.
        if (_resultsList.SelectedItems.Count == 0 || _resultsList.SelectedItems[0].Tag is not VaultSearchResult result)
            return false;
        PelriToPageOperation? operation;
        if (_operations.TryBegin(CancellationToken.None, out operation) != PelriToOperationAdmission.Accepted
            || operation is null)
            return false;
        _activeOperation = operation;
        SetBusy(true);
        string? failure = null;
        try
        {
            // The navigator switches the shell to the record's page and opens the record there;
            // false means the page could not open that id.
            bool opened = await _navigator.NavigateAsync(
                new VaultSearchTarget(result.RecordType, result.RecordId),
                operation.CancellationToken);
            operation.ThrowIfCannotApply(this);
            // A false result keeps the list, tells the user to search again and arms no retry.
            if (!opened)
                _resultStateLabel.Text = "That record is no longer available. Search again to refresh results.";
            return opened;
        }
        catch (OperationCanceledException) when (operation.CancellationToken.IsCancellationRequested || !operation.CanApply(this))
        {
            return false;
        }
        catch
        {
            failure = "That record could not be opened. You can try again.";
            _resultStateLabel.Text = "That record could not be opened.";
            // Retry reopens whichever row is selected at the time Retry is pressed.
            _retryAction = () => OpenSelectedAsync();
            _retryButton.Visible = true;
            return false;
        }
        finally
        {
            _activeOperation = null;
            if (failure is not null)
                operation.CompleteFailure(failure, true);
            operation.Dispose();
            SetBusy(false);
        }
    }

    private void ClearSearch(bool focusQuery)
    {
        // A running search or open is invalidated first, so its result is not applied over the
        // cleared panel.
        _activeOperation?.InvalidateUiApplication();
        _queryTextBox.Clear();
        _categoryComboBox.SelectedIndex = 0;
        _resultsList.Items.Clear();
        _resultStateLabel.Text = string.Empty;
        _resultsPanel.Visible = false;
        _retryAction = null;
        _retryButton.Visible = false;
        if (focusQuery)
            _queryTextBox.Focus();
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        // Only the caption changes and the button stays enabled. A click while busy still reaches
        // TryBegin on the coordinator.
        _searchButton.Text = busy ? "Searching..." : "&Search";
    }

    private async Task RetryAsync()
    {
        // The action is copied first because the retried run may set or clear _retryAction itself.
        Func<Task>? retry = _retryAction;
        if (!_busy && retry is not null)
            await retry();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            _operations.Dispose();
        base.Dispose(disposing);
    }

    private VaultSearchCategory SelectedCategory()
    {
        // Falls back to All for an index outside the catalog, including -1 when nothing is
        // selected.
        if (_categoryComboBox.SelectedIndex < 0
            || _categoryComboBox.SelectedIndex >= VaultSearchCatalog.Categories.Count)
        {
            return VaultSearchCategory.All;
        }
        return VaultSearchCatalog.Categories[_categoryComboBox.SelectedIndex].Category;
    }

    private void AdjustColumns()
    {
        // Skipped while the list has no width, as before the first layout.
        if (_resultsList.ClientSize.Width <= 0)
            return;
        int typeWidth = 70;
        // Example: a 600-pixel client width gives Type 70, Title max(140, 200) = 200 and Details
        // max(180, 600 - 70 - 200 - 4) = 326. At 300 pixels Title is 140 and Details hits its 180
        // floor, so the columns overflow.
        int titleWidth = Math.Max(140, _resultsList.ClientSize.Width / 3);
        _resultsList.Columns[0].Width = typeWidth;
        _resultsList.Columns[1].Width = titleWidth;
        _resultsList.Columns[2].Width = Math.Max(180, _resultsList.ClientSize.Width - typeWidth - titleWidth - 4);
    }

    private static string DisplayType(VaultSearchRecordType type)
        => VaultSearchCatalog.ForRecordType(type).RecordLabel;

    /// <summary>
    /// Examples: ("", "p") gives "p"; ("s", "") or ("s", "s") gives "s"; ("s", "p") gives "s - p".
    /// The comparison is ordinal, so "S" and "s" count as different.
    /// </summary>
    private static string CombineDetails(string secondary, string preview)
    {
        if (string.IsNullOrEmpty(secondary))
            return preview;
        if (string.IsNullOrEmpty(preview) || string.Equals(secondary, preview, StringComparison.Ordinal))
            return secondary;
        return secondary + " - " + preview;
    }

    /// <summary>
    /// A flat, auto-sized button with a one-pixel border. Its colours come later from
    /// PelriToButtonTheme in ApplyTheme, and UseMnemonic lets the &amp; in its text set an Alt key.
    /// </summary>
    private static Button CreateButton(string text, EventHandler onClick)
    {
        Button button = new()
        {
            AutoSize = true,
            Height = 30,
            Text = text,
            FlatStyle = FlatStyle.Flat,
            Padding = new Padding(9, 2, 9, 2),
            Margin = new Padding(0, 0, 8, 0),
            TabStop = true,
            UseMnemonic = true
        };
        button.FlatAppearance.BorderSize = 1;
        button.Click += onClick;
        return button;
    }
}
