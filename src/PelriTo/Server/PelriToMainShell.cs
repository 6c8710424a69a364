/*
 * Builds every page once, registers each in a table keyed by destination, and sends all navigation
 * through NavigateToAndInitializeAsync. The navigation buttons, the search panel's record
 * navigator and the resume restore all use that path. The first ShowCurrentAsync call turns on
 * saving and moves the remembered record ids into a pending table. Each pending id is opened once,
 * the first time its page is reached. After every navigation the shell samples the pages'
 * selections and hands them to the save callback. Theme changes fan out from here to the
 * navigation buttons, the search panel and every registered page.
 */
using Microsoft.Extensions.Logging;

namespace PelriTo.Server;

/// <summary>
/// The unlocked window body: the navigation list of <see cref="PelriToDestinationCatalog"/>, the search
/// panel docked at the top, and one page at a time. It remembers the destination and the record selected
/// on each page through <see cref="PelriToResumeState"/> and hands every change to the save callback.
/// </summary>
internal sealed class PelriToMainShell : UserControl, IPelriToThemedPage
{
    /// <summary>
    /// Per destination: the page control, plus delegates that load it, open a record on it and read
    /// its current selection.
    /// </summary>
    private readonly Dictionary<PelriToDestination, ShellPage> _pages = new();
    private readonly Dictionary<PelriToDestination, Button> _navButtons = new();
    /// <summary>
    /// Remembered record ids not opened yet. An entry is removed just before its page opens it, and
    /// until then SaveResumeState still passes it on.
    /// </summary>
    private readonly Dictionary<PelriToDestination, long> _pendingRecords = new();
    private readonly PelriToResumeState _resumeState;
    private readonly Action<PelriToDestination?, IReadOnlyDictionary<PelriToDestination, long>> _saveResumeState;
    private readonly Action _refreshSettingsCards;
    private readonly TableLayoutPanel _root;
    private readonly TableLayoutPanel _navColumn;
    private readonly Panel _content;
    private readonly Panel _pageHost;
    private readonly Button _lockButton;
    private readonly Label _healthLabel;
    /// <summary>
    /// Kept so that navigation can restyle the toggle buttons, and delete dialogs can open, in the
    /// current theme.
    /// </summary>
    private PelriToPalette _palette = PelriToPalette.Light;
    private PelriToDestination? _current;
    /// <summary>
    /// Set by the first ShowCurrentAsync. Until then SaveResumeState does nothing, so the saved
    /// state cannot be overwritten before it has been restored.
    /// </summary>
    private bool _resumed;

    internal PelriToMainShell(
        Action backupAction,
        Action restoreAction,
        Action rebuildSearchAction,
        IPersonService personService,
        INoteService noteService,
        IVaultTaskService taskService,
        IMeetingService meetingService,
        IComputerService computerService,
        IAccountService accountService,
        IAccountSecretService accountSecretService,
        IVaultSearchService searchService,
        AccountSecretCopyController copySecret,
        Action<GlobalHotkeyCombination?> chooseHotkeyAction,
        Action refreshSettingsCards,
        ILogger logger,
        PelriToResumeState resumeState,
        Action<PelriToDestination?, IReadOnlyDictionary<PelriToDestination, long>> saveResumeState)
    {
        _resumeState = resumeState ?? throw new ArgumentNullException(nameof(resumeState));
        _saveResumeState = saveResumeState ?? throw new ArgumentNullException(nameof(saveResumeState));
        _refreshSettingsCards = refreshSettingsCards ?? throw new ArgumentNullException(nameof(refreshSettingsCards));
        Dock = DockStyle.Fill;
        Margin = new Padding(0);

        // Each confirmation names the record by one field: Title for most pages, Name for people
        // and Host for computers.
        NotesPage = new PelriToNotesPage(noteService, ConfirmDelete<NoteRecord>("Note", note => note.Title), logger);
        PeoplePage = new PelriToPeoplePage(personService, ConfirmDelete<PersonRecord>("Person", person => person.Name), logger);
        MeetingsPage = new PelriToMeetingsPage(meetingService, ConfirmDelete<MeetingRecord>("Meeting", meeting => meeting.Title), logger);
        TasksPage = new PelriToTasksPage(taskService, ConfirmDelete<VaultTaskRecord>("Task", task => task.Title), logger);
        ComputersPage = new PelriToComputersPage(computerService, ConfirmDelete<ComputerRecord>("Computer", computer => computer.Host), logger);
        AccountsPage = new PelriToAccountsPage(accountService, accountSecretService, copySecret, ConfirmDelete<AccountRecord>("Account", account => account.Title), logger);
        SettingsPage = new PelriToSettingsPage(backupAction, restoreAction, rebuildSearchAction, chooseHotkeyAction);

        _pages[PelriToDestination.Notes] = new(NotesPage, NotesPage.InitializeAsync, NotesPage.OpenRecordAsync, () => NotesPage.SelectedNoteId);
        _pages[PelriToDestination.People] = new(PeoplePage, PeoplePage.InitializeAsync, PeoplePage.OpenRecordAsync, () => PeoplePage.SelectedPersonId);
        _pages[PelriToDestination.Meetings] = new(MeetingsPage, MeetingsPage.InitializeAsync, MeetingsPage.OpenRecordAsync, () => MeetingsPage.SelectedMeetingId);
        _pages[PelriToDestination.Tasks] = new(TasksPage, TasksPage.InitializeAsync, TasksPage.OpenRecordAsync, () => TasksPage.SelectedTaskId);
        _pages[PelriToDestination.Computers] = new(ComputersPage, ComputersPage.InitializeAsync, ComputersPage.OpenRecordAsync, () => ComputersPage.SelectedComputerId);
        _pages[PelriToDestination.Accounts] = new(AccountsPage, AccountsPage.InitializeAsync, AccountsPage.OpenRecordAsync, () => AccountsPage.SelectedAccountId);
        // Settings loads nothing and has no open delegate, so a pending id is never opened there.
        // Its selection is always null, so it adds nothing to the saved records.
        _pages[PelriToDestination.SettingsMaintenance] = new(SettingsPage, _ => Task.CompletedTask, null, () => null);

        // One navigator serves both the search panel and the meetings page's related links, so
        // both reach records through these same page instances.
        var navigator = new PelriToRecordNavigator(this, PeoplePage, NotesPage, TasksPage, MeetingsPage, ComputersPage, AccountsPage);
        SearchPanel = new PelriToSearchPanel(searchService, navigator);
        MeetingsPage.SetRelatedNavigator(target => navigator.NavigateAsync(target));

        _navColumn = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = PelriToDestinationCatalog.All.Count + 3,
            Margin = new Padding(0),
            Padding = new Padding(PelriToSpacing.SM)
        };
        _navColumn.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        foreach (var definition in PelriToDestinationCatalog.All)
        {
            var destination = definition.Destination;
            // Each handler captures its own destination. A click navigates with no cancellation
            // token.
            var button = PelriToPageLayout.CreateButton(definition.Label, async (_, _) => await NavigateToAndInitializeAsync(destination, CancellationToken.None));
            button.AutoSize = false;
            button.Dock = DockStyle.Top;
            button.Margin = new Padding(0, 0, 0, PelriToSpacing.XS);
            button.TextAlign = ContentAlignment.MiddleLeft;
            _navButtons[destination] = button;
            _navColumn.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _navColumn.Controls.Add(button);
        }

        // This percent row, holding an empty panel, pushes the health label and the lock button to
        // the bottom of the column.
        _navColumn.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        _navColumn.Controls.Add(new Panel { Margin = new Padding(0) });
        // With UseMnemonic off, an ampersand in a warning is shown as text and does not become an
        // access key.
        _healthLabel = new Label { AutoSize = true, MaximumSize = new Size(150, 0), Margin = new Padding(0, 0, 0, PelriToSpacing.XS), UseMnemonic = false };
        _navColumn.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _navColumn.Controls.Add(_healthLabel);
        // Hidden until ApplyHelloProtection passes true.
        _lockButton = PelriToPageLayout.CreateButton("&Lock now", (_, _) => LockRequested?.Invoke());
        _lockButton.AutoSize = false;
        _lockButton.Dock = DockStyle.Top;
        _lockButton.Visible = false;
        _navColumn.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _navColumn.Controls.Add(_lockButton);

        _pageHost = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0) };
        _content = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0), Padding = new Padding(PelriToSpacing.SM, PelriToSpacing.SM, 0, 0) };
        // Docking runs from the last control added: the search panel takes the top, the page the rest.
        _content.Controls.Add(_pageHost);
        _content.Controls.Add(SearchPanel);

        _root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = new Padding(0) };
        _root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 168F));
        _root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        _root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        _root.Controls.Add(_navColumn, 0, 0);
        _root.Controls.Add(_content, 1, 0);
        Controls.Add(_root);
        ApplyTheme(PelriToPalette.Light);
    }

    /// <summary>The "Lock now" command.</summary>
    internal event Action? LockRequested;

    internal PelriToNotesPage NotesPage { get; }

    internal PelriToPeoplePage PeoplePage { get; }

    internal PelriToMeetingsPage MeetingsPage { get; }

    internal PelriToTasksPage TasksPage { get; }

    internal PelriToComputersPage ComputersPage { get; }

    internal PelriToAccountsPage AccountsPage { get; }

    internal PelriToSettingsPage SettingsPage { get; }

    internal PelriToSearchPanel SearchPanel { get; }

    internal PelriToDestination? CurrentDestination => _current;

    /// <summary>
    /// Selects the navigation entry, shows its page and loads it; a page's remembered record is
    /// opened the first time the page is reached.
    /// </summary>
    internal async Task NavigateToAndInitializeAsync(PelriToDestination destination, CancellationToken cancellationToken)
    {
        // The indexer throws for a destination that has no registered page.
        var page = _pages[destination];
        // Controls are swapped and toggles restyled only on a change of destination. Reaching the
        // same page again still calls InitializeAsync and saves the state.
        if (_current != destination)
        {
            _current = destination;
            _pageHost.Controls.Clear();
            _pageHost.Controls.Add(page.Control);
            foreach (var entry in _navButtons)
            {
                PelriToButtonTheme.ApplyToggle(entry.Value, _palette, selected: entry.Key == destination);
            }

            if (destination == PelriToDestination.SettingsMaintenance)
            {
                // Runs on each arrival at Settings, but not when Settings is already showing.
                _refreshSettingsCards();
            }
        }

        // The page loads before its pending record is opened. The entry is removed before the
        // open, so an open that fails or returns false is not tried again.
        await page.InitializeAsync(cancellationToken);
        if (page.OpenRecordAsync is not null && _pendingRecords.TryGetValue(destination, out var recordId))
        {
            _pendingRecords.Remove(destination);
            await page.OpenRecordAsync(recordId, cancellationToken);
        }

        // Runs after every call, repeats included, so the saved selection tracks the pages.
        SaveResumeState();
    }

    /// <summary>
    /// Each time the shell is shown: the first time the remembered destination and its record, later the
    /// current page again, which loads it if it could not load before (the vault was locked).
    /// </summary>
    internal Task ShowCurrentAsync()
    {
        // Only on the first call are the remembered record ids moved into the pending table.
        if (!_resumed)
        {
            _resumed = true;
            foreach (var destination in PelriToResumeState.RecordDestinations)
            {
                if (_resumeState.TakeRecordToRestore(destination) is long recordId)
                {
                    _pendingRecords[destination] = recordId;
                }
            }
        }

        // Fallback order is the current page, then the remembered destination, then the first
        // catalog entry. For example, the first show with Tasks remembered goes to Tasks, and
        // every later show reloads whatever page is current.
        return NavigateToAndInitializeAsync(_current ?? _resumeState.RememberedDestination ?? PelriToDestinationCatalog.All[0].Destination, CancellationToken.None);
    }

    /// <summary>
    /// Hands the destination and the record selected on each page to the save callback. The pages raise
    /// no selection event, so the window samples them; a page not reached yet keeps its remembered record.
    /// </summary>
    internal void SaveResumeState()
    {
        if (!_resumed)
        {
            return;
        }

        // Starting from the pending table keeps the remembered ids of pages not reached yet. A
        // page's live selection replaces its entry. For example, pending {Notes: 7} with person 12
        // selected gives {Notes: 7, People: 12}.
        var records = new Dictionary<PelriToDestination, long>(_pendingRecords);
        foreach (var destination in PelriToResumeState.RecordDestinations)
        {
            if (_pages[destination].SelectedRecordId() is long recordId)
            {
                records[destination] = recordId;
            }
        }

        _saveResumeState(_current, records);
    }

    /// <summary>Only Windows Hello unlocks the vault, so "Lock now" is offered only while Hello protects it.</summary>
    internal void ApplyHelloProtection(bool envelopeIsHello) => _lockButton.Visible = envelopeIsHello;

    internal void ApplyVaultHealth(VaultHealthSnapshot snapshot)
    {
        SettingsPage.ApplyVaultReady(snapshot.Ready);
        // Empty while the vault is ready. Otherwise it shows the warning, or the status when there
        // is no warning.
        _healthLabel.Text = snapshot.Ready ? string.Empty : snapshot.Warning ?? snapshot.Status;
    }

    public void ApplyTheme(PelriToPalette palette)
    {
        _palette = palette;
        BackColor = palette.PageBackground;
        _root.BackColor = palette.PageBackground;
        _navColumn.BackColor = palette.CardBackground;
        _content.BackColor = palette.PageBackground;
        _pageHost.BackColor = palette.PageBackground;
        _healthLabel.ForeColor = palette.Notice;
        foreach (var entry in _navButtons)
        {
            // Only the button for the current destination is drawn as selected; none is selected
            // before the first navigation.
            PelriToButtonTheme.ApplyToggle(entry.Value, palette, selected: entry.Key == _current);
        }

        PelriToButtonTheme.ApplyQuietAction(_lockButton, palette);
        SearchPanel.ApplyTheme(palette);
        foreach (var page in _pages.Values)
        {
            ((IPelriToThemedPage)page.Control).ApplyTheme(palette);
        }
    }

    /// <summary>
    /// The dialog's owner is the containing form, or the shell itself when it is not yet on a form.
    /// The palette is read when the dialog opens. For example, a note titled Plan asks "Delete Note
    /// 'Plan'?", and the result is the dialog's answer.
    /// </summary>
    private Func<T, bool> ConfirmDelete<T>(string noun, Func<T, string?> name)
        => record => PelriToPageChrome.Confirm(FindForm() ?? (IWin32Window)this, "Delete " + noun, $"Delete {noun} '{name(record)}'?", _palette);

    /// <summary>
    /// OpenRecordAsync is null for pages that cannot open a record. SelectedRecordId returns null
    /// when nothing is selected.
    /// </summary>
    private sealed record ShellPage(
        Control Control,
        Func<CancellationToken, Task> InitializeAsync,
        Func<long, CancellationToken, Task<bool>>? OpenRecordAsync,
        Func<long?> SelectedRecordId);
}
