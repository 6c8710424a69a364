using System.Drawing;
using Microsoft.Extensions.Logging.Abstractions;
using PelriTo.Client.Shared;
using PelriTo.Server;
using PelriTo.Server.Models.Vault;
using PelriTo.Server.Services;
using PelriTo.Server.Services.Vault;
using QuadaLix.App.UI.PelriTo;
using QuadaLix.Controls.Pages;
using QuadaLix.Kernel;
using QuadaLix.UI;

namespace QuadaLix.Tests;

/// <summary>
/// The Notes, Tasks, Meetings and Computers pages and the search panel, each hosted in a plain form
/// over the services the tray builds on a fresh vault, driven through their own controls and test hooks.
/// </summary>
public sealed class RecordPagesTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "quadalix-pages-" + Guid.NewGuid().ToString("N"));
    private readonly VaultDatabase _database;
    private readonly SearchIndexService _search;
    private readonly PersonService _people;
    private readonly NoteService _notes;
    private readonly VaultTaskService _tasks;
    private readonly MeetingService _meetings;
    private readonly ComputerService _computers;

    public RecordPagesTests()
    {
        var paths = new QuadaLixPaths(_folder);
        _database = new VaultDatabase(paths, new VaultKeyService(paths.Files), NullLogger<VaultDatabase>.Instance);
        var journal = new VaultJournalRepository();
        _search = new SearchIndexService(_database, new MaintenanceOperationGate());
        _people = new PersonService(_database, new PersonRepository(), journal, _search);
        _notes = new NoteService(_database, new NoteRepository(), journal, _search);
        _tasks = new VaultTaskService(_database, new VaultTaskRepository(), journal, _search);
        _meetings = new MeetingService(_database, new MeetingRepository(), new MeetingRelationshipRepository(), journal, _search, TimeProvider.System);
        _computers = new ComputerService(_database, new ComputerRepository(), journal, _search);
        Assert.True(Task.Run(() => _database.CreateNewVaultAsync()).GetAwaiter().GetResult().Ready);
    }

    public void Dispose()
    {
        _database.Dispose();
        Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public void NotesPageCreatesEditsDeletesShowsDeletedRestoresWithHistory() => OnUi(async () =>
    {
        using var form = Host(new PelriToNotesPage(_notes, _ => true));
        var page = (PelriToNotesPage)form.Controls[0];
        await page.InitializeAsync();

        page.BeginNewForTest();
        page.SetEditorForTest("Groceries", "  ");
        await page.SaveForTestAsync();
        Assert.Equal(("Note text is required.", 0), (page.ValidationText, page.NoteItemCount));

        page.SetEditorForTest("Groceries", "Milk and bread");
        await page.SaveForTestAsync();
        Assert.Equal((1, "Note added."), (page.NoteItemCount, page.StatusText));
        var id = page.SelectedNoteId!.Value;
        page.SetEditorForTest("Groceries", "Milk, bread and eggs");
        await page.SaveForTestAsync();
        Assert.Equal("Milk, bread and eggs", (await _notes.GetAsync(id))!.Body);

        await page.DeleteOrRestoreForTestAsync();
        Assert.Equal((0, (long?)null), (page.NoteItemCount, page.SelectedNoteId));
        Click(page, "Show &Deleted");
        await Until(() => page.ShowDeleted && page.NoteItemCount == 1);
        await page.SelectNoteForTestAsync(id);
        Assert.Equal("&Restore", page.DeleteRestoreButtonText);

        AnswerDialog("Restore Note", DialogResult.Yes);
        await page.DeleteOrRestoreForTestAsync();
        Assert.Equal(("&Delete", "Restored.", 4), (page.DeleteRestoreButtonText, page.StatusText, page.HistoryItemCount));
        Assert.Null((await _notes.GetAsync(id))!.DeletedAt);
    });

    [Fact]
    public void TasksPageCreatesEditsDeletesShowsDeletedRestoresWithHistory() => OnUi(async () =>
    {
        using var form = Host(new PelriToTasksPage(_tasks, _ => true));
        var page = (PelriToTasksPage)form.Controls[0];
        await page.InitializeAsync();

        page.BeginNewForTest();
        page.SetEditorForTest("", "Figures", VaultTaskStatus.Open, null);
        await page.SaveForTestAsync();
        Assert.Equal(("Title is required.", 0), (page.ValidationText, page.TaskItemCount));

        page.SetEditorForTest("Quarterly report", "Figures", VaultTaskStatus.Open, new DateOnly(2030, 1, 31));
        await page.SaveForTestAsync();
        var id = page.SelectedTaskId!.Value;
        page.SetEditorForTest("Quarterly report", "Figures", VaultTaskStatus.Completed, new DateOnly(2030, 1, 31));
        await page.SaveForTestAsync();
        var saved = (await _tasks.GetAsync(id))!;
        Assert.Equal((VaultTaskStatus.Completed, (DateOnly?)new DateOnly(2030, 1, 31)), (saved.Status, saved.DueDate));

        await page.DeleteOrRestoreForTestAsync();
        Assert.Equal(0, page.TaskItemCount);
        Click(page, "Show &Deleted");
        await Until(() => page.ShowDeleted && page.TaskItemCount == 1);
        await page.SelectTaskForTestAsync(id);
        AnswerDialog("Restore Task", DialogResult.Yes);
        await page.DeleteOrRestoreForTestAsync();
        Assert.Equal(("&Delete", 4), (page.DeleteRestoreButtonText, page.HistoryItemCount));
        Assert.Null((await _tasks.GetAsync(id))!.DeletedAt);
    });

    [Fact]
    public void ComputersPageCreatesEditsDeletesShowsDeletedRestoresWithHistory() => OnUi(async () =>
    {
        using var form = Host(new PelriToComputersPage(_computers, _ => true));
        var page = (PelriToComputersPage)form.Controls[0];
        await page.InitializeAsync();

        page.BeginNewForTest();
        page.SetEditorForTest(" ", "Build server");
        await page.SaveForTestAsync();
        Assert.Equal(("Host is required.", 0), (page.ValidationText, page.ComputerItemCount));

        page.SetEditorForTest("build-01", "Build server");
        await page.SaveForTestAsync();
        var id = page.SelectedComputerId!.Value;
        page.SetEditorForTest("build-01", "Nightly builds");
        await page.SaveForTestAsync();
        Assert.Equal("Nightly builds", (await _computers.GetAsync(id))!.Purpose);

        await page.DeleteOrRestoreForTestAsync();
        Assert.Equal(0, page.ComputerItemCount);
        await page.ToggleDeletedForTestAsync();
        Assert.Equal(1, page.ComputerItemCount);
        await page.OpenRecordAsync(id);
        Assert.Equal("&Restore", page.DeleteRestoreButtonText);
        await page.DeleteOrRestoreForTestAsync();
        Assert.Equal(("&Delete", "Computer restored.", 4), (page.DeleteRestoreButtonText, page.StatusText, page.HistoryItemCount));

        await page.DeleteOrRestoreForTestAsync();
        var row = PelriToPageTheme.ControlsOfType<ListView>(page).First().Items[0];
        Assert.Equal("Deleted", row.SubItems[2].Text);
        row.Selected = false;
        row.Selected = true;
        await Until(() => page.DeleteRestoreButtonText == "&Restore");
    });

    [Fact]
    public void MeetingsPageStartsLinksStopsDeletesAndRestoresAMeeting() => OnUi(async () =>
    {
        var ann = (await _people.CreateAsync(new CreatePersonCommand("Ann Baker", null, VaultChangeOrigin.User))).Value!;
        var note = (await _notes.CreateAsync(new CreateNoteCommand("Agenda", "Budget first", VaultChangeOrigin.User))).Value!;
        var task = (await _tasks.CreateAsync(new CreateTaskCommand("Send minutes", "", VaultTaskStatus.Open, null, VaultChangeOrigin.User))).Value!;
        using var form = Host(new PelriToMeetingsPage(_meetings, _ => true));
        var page = (PelriToMeetingsPage)form.Controls[0];
        await page.InitializeAsync();

        await page.StartMeetingForTestAsync();
        var id = page.SelectedMeetingId!.Value;
        await page.OpenAttendeePickerForTestAsync();
        page.SelectAttendeeOptionForTest(ann.Id);
        page.AddAttendeeForTest();
        Assert.EndsWith(" with Ann Baker", page.EditorTitle);
        page.SelectLinkedNoteOptionForTest(note.Id);
        page.AddLinkedNoteForTest();
        page.SelectLinkedTaskOptionForTest(task.Id);
        page.AddLinkedTaskForTest();
        await page.StopForTestAsync();

        var stopped = (await _meetings.GetAsync(id))!;
        Assert.NotNull(stopped.Meeting.StopAt);
        Assert.Equal((ann.Id, note.Id, task.Id), (Assert.Single(stopped.Attendees).PersonId, Assert.Single(stopped.LinkedNotes).NoteId, Assert.Single(stopped.LinkedTasks).TaskId));
        Assert.Equal(stopped.Meeting.Title, page.EditorTitle);
        Assert.Equal((1, 1, 1), (page.AttendeeItemCount, page.LinkedNoteItemCount, page.LinkedTaskItemCount));

        await page.DeleteOrRestoreForTestAsync();
        Assert.Equal(0, page.MeetingItemCount);
        Click(page, "Show &Deleted");
        await Until(() => page.ShowDeleted && page.MeetingItemCount == 1);
        await page.SelectMeetingForTestAsync(id);
        Assert.Equal("&Restore", page.DeleteRestoreButtonText);
        await page.DeleteOrRestoreForTestAsync();
        Assert.Null((await _meetings.GetAsync(id))!.Meeting.DeletedAt);
        Assert.Equal("&Delete", page.DeleteRestoreButtonText);
    });

    [Fact]
    public void TheDarkPaletteRepaintsEveryPageAndTheSearchPanel() => OnUi(async () =>
    {
        var dark = PelriToPalette.Dark;
        using var form = new Form { Size = new Size(1200, 760) };
        var notes = new PelriToNotesPage(_notes, _ => true);
        var tasks = new PelriToTasksPage(_tasks, _ => true);
        var meetings = new PelriToMeetingsPage(_meetings, _ => true);
        var computers = new PelriToComputersPage(_computers, _ => true);
        var search = new PelriToSearchPanel(_search, new NotesNavigator(notes));
        var tabs = new TabControl { Dock = DockStyle.Fill };
        foreach (var page in new Control[] { notes, tasks, meetings, computers })
        {
            var tab = new TabPage(page.GetType().Name);
            tab.Controls.Add(page);
            tabs.TabPages.Add(tab);
        }
        form.Controls.Add(tabs);
        form.Controls.Add(search);
        form.Show();
        await Task.WhenAll(notes.InitializeAsync(), tasks.InitializeAsync(), meetings.InitializeAsync(), computers.InitializeAsync());

        foreach (IPelriToThemedPage themed in new IPelriToThemedPage[] { notes, tasks, meetings, computers, search })
            themed.ApplyTheme(dark);
        for (var tab = 0; tab < tabs.TabCount; tab++)
        {
            tabs.SelectedIndex = tab;
            form.Refresh();
        }

        Assert.All(new Control[] { notes, tasks, meetings, computers }, page => Assert.Equal(dark.PageBackground, page.BackColor));
        Assert.All(
            new[] { notes.NotesListBackColor, tasks.TasksListBackColor, meetings.MeetingsListBackColor, computers.ComputerListBackColor, search.QueryBackColor, search.ResultsBackColor },
            color => Assert.Equal(dark.InputBackground, color));
        Assert.Equal(dark.CardBackground, search.BackColor);
        Assert.Equal(2, search.ThemeApplicationCount);
    });

    [Fact]
    public void APageRefusesASecondOperationWhileOneRuns() => OnUi(async () =>
    {
        var notes = new HeldNotes(_notes);
        using var form = Host(new PelriToNotesPage(notes, _ => true));
        var page = (PelriToNotesPage)form.Controls[0];

        var loading = page.InitializeAsync();
        page.BeginNewForTest();
        Assert.False(page.IsCreating);
        notes.Release.SetResult(true);
        await loading;
        page.BeginNewForTest();
        Assert.True(page.IsCreating);
    });

    [Fact]
    public void AStaleSearchResultIsNotShown() => OnUi(async () =>
    {
        await _notes.CreateAsync(new CreateNoteCommand("Planning", "Quarterly offsite in Lisbon", VaultChangeOrigin.User));
        var search = new HeldSearch(_search);
        using var form = Host(new PelriToSearchPanel(search, new NotesNavigator(new PelriToNotesPage(_notes, _ => true))));
        var panel = (PelriToSearchPanel)form.Controls[0];

        panel.SetQueryForTest("lisbon", VaultSearchCategory.All);
        var searching = panel.SearchForTestAsync();
        panel.SetQueryForTest("porto", VaultSearchCategory.All);
        search.Release.SetResult(true);
        await searching;
        Assert.Equal((0, false, false), (panel.ResultCount, panel.ResultsVisible, panel.RetryVisible));
    });

    [Fact]
    public void AFailedLoadSaysCouldNotAndRetryLoadsThePage() => OnUi(async () =>
    {
        await _notes.CreateAsync(new CreateNoteCommand("Planning", "Quarterly offsite", VaultChangeOrigin.User));
        using var form = Host(new PelriToNotesPage(_notes, _ => true));
        var page = (PelriToNotesPage)form.Controls[0];

        _database.Lock();
        await page.InitializeAsync();
        Assert.Equal(("Could not load Notes. Choose Retry to try again.", true, 0), (page.StatusText, page.RetryVisible, page.NoteItemCount));

        Assert.True((await _database.InitializeAsync()).Ready);
        Click(page, "&Retry");
        await Until(() => page.NoteItemCount == 1);
        Assert.False(page.RetryVisible);
    });

    /// <summary>Runs <paramref name="body"/> on the UI thread, so every await comes back to the thread that owns the controls, as it does in the program; paint errors fail the test.</summary>
    private static void OnUi(Func<Task> body) => UiThread.Run(body);

    private static Form Host(Control page)
    {
        var form = new Form { Size = new Size(1100, 720) };
        form.Controls.Add(page);
        form.Show();
        return form;
    }

    private static void Click(Control page, string text) =>
        PelriToPageTheme.ControlsOfType<Button>(page).Single(button => button.Text == text).PerformClick();

    private static async Task Until(Func<bool> condition)
    {
        for (var attempt = 0; attempt < 1000 && !condition(); attempt++)
            await Task.Delay(10);
        Assert.True(condition());
    }

    /// <summary>Answers the next modal dialog titled <paramref name="title"/> once it is open.</summary>
    private static void AnswerDialog(string title, DialogResult answer)
    {
        var timer = new System.Windows.Forms.Timer { Interval = 20 };
        timer.Tick += (_, _) =>
        {
            if (Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Text == title && form.Visible) is not { } dialog)
                return;
            timer.Dispose();
            dialog.DialogResult = answer;
        };
        timer.Start();
    }

    /// <summary>The real Notes service, with its list held back until the test releases it.</summary>
    private sealed class HeldNotes(INoteService inner) : INoteService
    {
        internal TaskCompletionSource<bool> Release { get; } = new();

        public async Task<IReadOnlyList<NoteRecord>> ListAsync(bool includeDeleted = false, CancellationToken cancellationToken = default)
        {
            await Release.Task;
            return await inner.ListAsync(includeDeleted, cancellationToken);
        }

        public Task<VaultOperationResult<NoteRecord>> CreateAsync(CreateNoteCommand command, CancellationToken cancellationToken = default) => inner.CreateAsync(command, cancellationToken);
        public Task<VaultOperationResult<NoteRecord>> UpdateAsync(UpdateNoteCommand command, CancellationToken cancellationToken = default) => inner.UpdateAsync(command, cancellationToken);
        public Task<VaultOperationResult<NoteRecord>> SoftDeleteAsync(NoteLifecycleCommand command, CancellationToken cancellationToken = default) => inner.SoftDeleteAsync(command, cancellationToken);
        public Task<VaultOperationResult<NoteRecord>> RestoreAsync(NoteLifecycleCommand command, CancellationToken cancellationToken = default) => inner.RestoreAsync(command, cancellationToken);
        public Task<NoteRecord?> GetAsync(long id, CancellationToken cancellationToken = default) => inner.GetAsync(id, cancellationToken);
        public Task<IReadOnlyList<JournalEntryRecord>> GetJournalAsync(long noteId, CancellationToken cancellationToken = default) => inner.GetJournalAsync(noteId, cancellationToken);
    }

    /// <summary>The real search, held back until the test releases it.</summary>
    private sealed class HeldSearch(IVaultSearchService inner) : IVaultSearchService
    {
        internal TaskCompletionSource<bool> Release { get; } = new();

        public async Task<IReadOnlyList<VaultSearchResult>> SearchAsync(string query, VaultSearchCategory category, CancellationToken cancellationToken = default)
        {
            await Release.Task;
            return await inner.SearchAsync(query, category, cancellationToken);
        }

        public Task RebuildAsync(CancellationToken cancellationToken = default) => inner.RebuildAsync(cancellationToken);
    }

    private sealed class NotesNavigator(PelriToNotesPage notes) : IPelriToRecordNavigator
    {
        public Task<bool> NavigateAsync(VaultSearchTarget target, CancellationToken cancellationToken = default) =>
            target.RecordType == VaultSearchRecordType.Note ? notes.OpenRecordAsync(target.RecordId, cancellationToken) : Task.FromResult(false);
    }
}
