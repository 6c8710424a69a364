/*
 * Runs the vault record services end to end against a real vault created in a fresh temporary
 * folder. xUnit builds a new instance for each test, so each test gets its own database, search
 * index and services from the constructor, and Dispose removes them afterwards. Tests drive
 * create, update, soft delete, restore and list calls, then check the results through the
 * service's own reads, the shared search index and the per-record journal, which comes back newest
 * first. Meeting tests cover the single active meeting, linked people, notes and tasks, and
 * stopping on delete. Secret tests cover storing, reading, clearing and strength rules, and the
 * last two tests check refusals by field and code.
 */
using Microsoft.Extensions.Logging.Abstractions;
using PelriTo.Server.Models.Vault;
using PelriTo.Server.Services;
using PelriTo.Server.Services.Vault;
using QuadaLix.Kernel;

namespace QuadaLix.Tests;

/// <summary>People, notes, meetings, computers, accounts and account secrets through the services the tray builds.</summary>
public sealed class VaultRecordServicesTests : IDisposable
{
    /// <summary>
    /// The origin passed with every command; the tests expect the stored Source to read "user".
    /// </summary>
    private static readonly VaultChangeOrigin User = VaultChangeOrigin.User;

    /// <summary>
    /// A GUID in "N" form (no dashes) makes the folder unique to this instance, so tests never
    /// share a vault; Dispose deletes it recursively.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "quadalix-records-" + Guid.NewGuid().ToString("N"));
    private readonly VaultDatabase _database;
    /// <summary>
    /// Every record service except the secret service is given this index, so tests can query it
    /// directly to see whether a change reached search.
    /// </summary>
    private readonly SearchIndexService _search;
    private readonly PersonService _people;
    private readonly NoteService _notes;
    private readonly VaultTaskService _tasks;
    private readonly MeetingService _meetings;
    private readonly ComputerService _computers;
    private readonly AccountService _accounts;
    private readonly AccountSecretService _secrets;

    public VaultRecordServicesTests()
    {
        var paths = new QuadaLixPaths(_folder);
        // NullLogger discards the database's log output; the key service reads its files from the
        // same paths object as the database.
        _database = new VaultDatabase(paths, new VaultKeyService(paths.Files), NullLogger<VaultDatabase>.Instance);
        // One journal repository is shared by every service, and the account journal read through
        // AccountService also shows the entries AccountSecretService writes.
        var journal = new VaultJournalRepository();
        _search = new SearchIndexService(_database, new MaintenanceOperationGate());
        _people = new PersonService(_database, new PersonRepository(), journal, _search);
        _notes = new NoteService(_database, new NoteRepository(), journal, _search);
        _tasks = new VaultTaskService(_database, new VaultTaskRepository(), journal, _search);
        // The real system clock is injected, so a started meeting's StartAt is compared against
        // DateTimeOffset.UtcNow in the start test.
        _meetings = new MeetingService(_database, new MeetingRepository(), new MeetingRelationshipRepository(), journal, _search, TimeProvider.System);
        _computers = new ComputerService(_database, new ComputerRepository(), journal, _search);
        _accounts = new AccountService(_database, new AccountRepository(), journal, _search);
        // The secret service gets its own AccountRepository and no search index; the secret test
        // checks that secret text cannot be found through account search.
        _secrets = new AccountSecretService(_database, new AccountRepository(), new AccountSecretRepository(), journal);
        // Constructors cannot await, so the async vault creation runs on the thread pool and the
        // constructor blocks for its result; no test body starts until the new vault reports
        // Ready.
        Assert.True(Task.Run(() => _database.CreateNewVaultAsync()).GetAwaiter().GetResult().Ready);
    }

    public void Dispose()
    {
        // The database is disposed before the folder is deleted so its files are released first.
        _database.Dispose();
        Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public async Task PeopleAreCreatedEditedDeletedRestoredAndListedWithTheirJournal()
    {
        // The name " Ann Baker " is stored trimmed as "Ann Baker", and the null role stays null
        // rather than becoming empty.
        var person = (await _people.CreateAsync(new CreatePersonCommand(" Ann Baker ", null, User))).Value!;
        Assert.Equal(("Ann Baker", (string?)null, "user"), (person.Name, person.Role, person.Source));
        var updated = (await _people.UpdateAsync(new UpdatePersonCommand(person.Id, "Ann Baker", "Auditor", User))).Value!;
        Assert.Equal("Auditor", updated.Role);
        // The lowercase query "auditor" finds the role "Auditor", so the index picks up the update
        // and matches regardless of case here.
        Assert.Equal(person.Id, Assert.Single(await _search.SearchAsync("auditor", VaultSearchCategory.People)).RecordId);

        Assert.True((await _people.SoftDeleteAsync(new PersonLifecycleCommand(person.Id, User))).Succeeded);
        // After a soft delete the default list hides the person, includeDeleted returns it with
        // DeletedAt set, and search no longer finds it.
        Assert.Empty(await _people.ListAsync());
        Assert.NotNull(Assert.Single(await _people.ListAsync(includeDeleted: true)).DeletedAt);
        Assert.Empty(await _search.SearchAsync("ann", VaultSearchCategory.All));
        Assert.True((await _people.RestoreAsync(new PersonLifecycleCommand(person.Id, User))).Succeeded);

        Assert.Equal("Auditor", (await _people.GetAsync(person.Id))!.Role);
        var journal = await _people.GetJournalAsync(person.Id);
        // The journal is newest first, so index 2 is the update; only "role" is listed because the
        // name was resent unchanged.
        Assert.Equal(["restored", "deleted", "updated", "created"], journal.Select(entry => entry.Action));
        Assert.Equal(["role"], journal[2].ChangedFields);
        Assert.Single(await _search.SearchAsync("ann", VaultSearchCategory.People));
    }

    [Fact]
    public async Task NotesAreCreatedEditedDeletedRestoredAndListedWithTheirJournal()
    {
        // A title of only spaces is stored as null, while the body keeps its inner newline.
        var note = (await _notes.CreateAsync(new CreateNoteCommand("  ", "Call the bank\non Monday", User))).Value!;
        Assert.Equal(((string?)null, "Call the bank\non Monday"), (note.Title, note.Body));
        var updated = (await _notes.UpdateAsync(new UpdateNoteCommand(note.Id, "Bank", note.Body, User))).Value!;
        Assert.Equal("Bank", updated.Title);

        Assert.True((await _notes.SoftDeleteAsync(new NoteLifecycleCommand(note.Id, User))).Succeeded);
        Assert.Empty(await _notes.ListAsync());
        Assert.Single(await _notes.ListAsync(includeDeleted: true));
        Assert.True((await _notes.RestoreAsync(new NoteLifecycleCommand(note.Id, User))).Succeeded);

        Assert.Equal("Bank", Assert.Single(await _notes.ListAsync()).Title);
        var journal = await _notes.GetJournalAsync(note.Id);
        Assert.Equal(["restored", "deleted", "updated", "created"], journal.Select(entry => entry.Action));
        // The created entry lists only "body" because the title was null; the update at index 2
        // lists only "title".
        Assert.Equal(["body"], journal[3].ChangedFields);
        Assert.Equal(["title"], journal[2].ChangedFields);
        // "monday" is a word inside the body, and after the restore the note is searchable again.
        Assert.Single(await _search.SearchAsync("monday", VaultSearchCategory.Notes));
    }

    [Fact]
    public async Task ComputersAreCreatedEditedDeletedRestoredAndListedWithTheirJournal()
    {
        var computer = (await _computers.CreateAsync(new CreateComputerCommand("nas01", "NAS", User))).Value!;
        var updated = (await _computers.UpdateAsync(new UpdateComputerCommand(computer.Id, "nas01", "Backup NAS", User))).Value!;
        Assert.Equal("Backup NAS", updated.Purpose);

        Assert.True((await _computers.SoftDeleteAsync(new ComputerLifecycleCommand(computer.Id, User))).Succeeded);
        Assert.Empty(await _computers.ListAsync());
        Assert.Single(await _computers.ListAsync(includeDeleted: true));
        Assert.True((await _computers.RestoreAsync(new ComputerLifecycleCommand(computer.Id, User))).Succeeded);

        Assert.Null(Assert.Single(await _computers.ListAsync()).DeletedAt);
        var journal = await _computers.GetJournalAsync(computer.Id);
        Assert.Equal(["restored", "deleted", "updated", "created"], journal.Select(entry => entry.Action));
        // An update summary names each changed field and quotes its previous value, here purpose
        // "NAS".
        Assert.Equal("Computer updated: purpose. Previous purpose: NAS.", journal[2].Summary);
        Assert.Single(await _search.SearchAsync("nas01", VaultSearchCategory.Computers));
    }

    [Fact]
    public async Task AccountsAreCreatedEditedDeletedRestoredListedAndSearchedWithTheirJournal()
    {
        // The URL " bank.example " is trimmed; the null purpose stays null.
        var account = (await _accounts.CreateAsync(new CreateAccountCommand("Bank", "ann", " bank.example ", null, User))).Value!;
        Assert.Equal(("Bank", "ann", "bank.example", (string?)null), (account.Title, account.Login, account.Url, account.Purpose));
        var updated = (await _accounts.UpdateAsync(new UpdateAccountCommand(account.Id, "Bank", "ann.baker", "bank.example", "Salary", User))).Value!;
        Assert.Equal(("ann.baker", "Salary"), (updated.Login, updated.Purpose));
        // AccountService has its own search, whose hits carry RecordId; the purpose text "Salary"
        // can be found.
        Assert.Equal(account.Id, Assert.Single(await _accounts.SearchAsync("salary")).RecordId);

        Assert.True((await _accounts.SoftDeleteAsync(new AccountLifecycleCommand(account.Id, User))).Succeeded);
        Assert.Empty(await _accounts.ListAsync());
        // A soft-deleted account drops out of account search as well as the default list.
        Assert.Empty(await _accounts.SearchAsync("bank"));
        Assert.Single(await _accounts.ListAsync(includeDeleted: true));
        Assert.True((await _accounts.RestoreAsync(new AccountLifecycleCommand(account.Id, User))).Succeeded);

        Assert.Null(Assert.Single(await _accounts.ListAsync()).DeletedAt);
        var journal = await _accounts.GetJournalAsync(account.Id);
        Assert.Equal(["restored", "deleted", "updated", "created"], journal.Select(entry => entry.Action));
        // The created entry lists title, login and url but not the null purpose; the update lists
        // only the two fields whose values differ.
        Assert.Equal(["title", "login", "url"], journal[3].ChangedFields);
        Assert.Equal(["login", "purpose"], journal[2].ChangedFields);
    }

    [Fact]
    public async Task AMeetingStartsNowWithTheDefaultTitleAndOnlyOneIsActive()
    {
        // The lower bound is one second early, leaving a margin below the range the start time
        // must fall in.
        var before = DateTimeOffset.UtcNow.AddSeconds(-1);
        var started = (await _meetings.StartAsync(new StartMeetingCommand(User))).Value!.Meeting;
        Assert.InRange(started.StartAt, before, DateTimeOffset.UtcNow);
        // With no title given, the title is MeetingTitleFormatter.CreateDefault of the stored
        // StartAt, and StopAt stays null while the meeting is active.
        Assert.Equal((MeetingTitleFormatter.CreateDefault(started.StartAt), (DateTimeOffset?)null, "user"), (started.Title, started.StopAt, started.Source));
        Assert.Equal(started.Id, (await _meetings.GetActiveAsync())!.Meeting.Id);

        // A second start is refused with "active_exists" even when it supplies its own title, so
        // the list still holds one meeting and the first meeting's journal has only "created".
        var second = await _meetings.StartAsync(new StartMeetingCommand(User, "Standup"));
        Assert.Equal("active_exists", Assert.Single(second.Errors).Code);
        Assert.Single(await _meetings.ListAsync());
        Assert.Equal("created", Assert.Single(await _meetings.GetJournalAsync(started.Id)).Action);
    }

    [Fact]
    public async Task AMeetingIsEditedWithAttendeesNotesAndTasksThenStopped()
    {
        var person = (await _people.CreateAsync(new CreatePersonCommand("Ann", null, User))).Value!;
        var note = (await _notes.CreateAsync(new CreateNoteCommand(null, "Minutes", User))).Value!;
        var task = (await _tasks.CreateAsync(new CreateTaskCommand("Send figures", null, VaultTaskStatus.Open, null, User))).Value!;
        var meeting = (await _meetings.StartAsync(new StartMeetingCommand(User, "Review"))).Value!.Meeting;

        // The note was created with a null title, so its link shows the display title "(Untitled
        // note)"; the details "Agenda" then become searchable under Meetings.
        var edited = (await _meetings.UpdateAsync(new UpdateMeetingCommand(meeting.Id, Values(meeting, "Review with Ann", [person.Id], [note.Id], [task.Id], "Agenda"), User))).Value!;
        Assert.Equal(("Review with Ann", "Ann", "(Untitled note)", "Send figures"), (edited.Meeting.Title, Assert.Single(edited.Attendees).Name, Assert.Single(edited.LinkedNotes).DisplayTitle, Assert.Single(edited.LinkedTasks).Title));
        Assert.Single(await _search.SearchAsync("agenda", VaultSearchCategory.Meetings));

        // The person is soft-deleted after being linked, yet the stopped meeting still lists them
        // as an attendee, now with DeletedAt set.
        await _people.SoftDeleteAsync(new PersonLifecycleCommand(person.Id, User));
        // Values takes edited.Meeting, whose Details is "Agenda", so details stay unchanged; the
        // empty notes list unlinks the note.
        var stopped = (await _meetings.StopAsync(new StopMeetingCommand(meeting.Id, Values(edited.Meeting, "Review with Ann", [person.Id], [], [task.Id]), User))).Value!;
        Assert.NotNull(stopped.Meeting.StopAt);
        Assert.NotNull(Assert.Single(stopped.Attendees).DeletedAt);
        Assert.Empty(stopped.LinkedNotes);
        Assert.Null(await _meetings.GetActiveAsync());

        var journal = await _meetings.GetJournalAsync(meeting.Id);
        Assert.Equal(["stopped", "updated", "created"], journal.Select(entry => entry.Action));
        // The stop entry lists only stop_at and linked_notes; title, details and attendees were
        // resent unchanged.
        Assert.Equal(["stop_at", "linked_notes"], journal[0].ChangedFields);
        Assert.Equal(["title", "details", "attendees", "linked_notes", "linked_tasks"], journal[1].ChangedFields);
    }

    [Fact]
    public async Task DeletingAnActiveMeetingStopsItAndRestoreBringsItBack()
    {
        var meeting = (await _meetings.StartAsync(new StartMeetingCommand(User, "Review"))).Value!.Meeting;

        // Deleting an active meeting stamps StopAt with the same instant as DeletedAt, so no
        // active meeting remains.
        var deleted = (await _meetings.SoftDeleteAsync(new DeleteMeetingCommand(meeting.Id, Values(meeting, "Review", [], [], []), User))).Value!.Meeting;
        Assert.NotNull(deleted.StopAt);
        Assert.Equal(deleted.StopAt, deleted.DeletedAt);
        Assert.Null(await _meetings.GetActiveAsync());
        Assert.Empty(await _meetings.ListAsync());
        Assert.Empty(await _search.SearchAsync("review", VaultSearchCategory.Meetings));

        var restored = (await _meetings.RestoreAsync(new MeetingLifecycleCommand(meeting.Id, User))).Value!.Meeting;
        // Restore clears DeletedAt but keeps StopAt, so the restored meeting stays stopped.
        Assert.Equal(((DateTimeOffset?)null, deleted.StopAt), (restored.DeletedAt, restored.StopAt));
        Assert.Single(await _meetings.ListAsync());
        Assert.Single(await _search.SearchAsync("review", VaultSearchCategory.Meetings));
        // The delete writes a single "deleted" entry; stopping the meeting as part of the delete
        // adds no "stopped" entry.
        Assert.Equal(["restored", "deleted", "created"], (await _meetings.GetJournalAsync(meeting.Id)).Select(entry => entry.Action));
    }

    [Fact]
    public async Task MeetingLinkOptionsOfferOnlyActivePeopleNotesAndTasks()
    {
        var ann = (await _people.CreateAsync(new CreatePersonCommand("Ann", null, User))).Value!;
        var ben = (await _people.CreateAsync(new CreatePersonCommand("Ben", null, User))).Value!;
        var note = (await _notes.CreateAsync(new CreateNoteCommand("Minutes", "Text", User))).Value!;
        var task = (await _tasks.CreateAsync(new CreateTaskCommand("Send figures", null, VaultTaskStatus.Completed, null, User))).Value!;
        // Ben is soft-deleted, so only Ann is offered as an attendee.
        await _people.SoftDeleteAsync(new PersonLifecycleCommand(ben.Id, User));

        var options = await _meetings.GetLinkOptionsAsync();
        Assert.Equal(ann.Id, Assert.Single(options.People).PersonId);
        Assert.Equal((note.Id, "Minutes"), (Assert.Single(options.Notes).NoteId, options.Notes[0].DisplayTitle));
        // Tasks are offered whatever their status: a Completed task still appears, with its
        // status.
        Assert.Equal((task.Id, VaultTaskStatus.Completed), (Assert.Single(options.Tasks).TaskId, options.Tasks[0].Status));
    }

    [Fact]
    public async Task AnAccountSecretIsSetReadBackListedAndClearedWithItsHistory()
    {
        var account = (await _accounts.CreateAsync(new CreateAccountCommand("Bank", "ann", null, null, User))).Value!;
        // The leading and trailing spaces are part of the secret; it is read back exactly,
        // untrimmed.
        const string Secret = "  Blue-Harbor-42-Quiet!  ";

        var saved = (await _secrets.SetSecretAsync(new SetAccountSecretCommand(account.Id, Secret, AccountSecretFormat.Password, User))).Value!;
        // Saving returns a strength assessment along with HasSecret.
        Assert.True(saved.HasSecret && saved.Strength!.IsAcceptable);
        Assert.Equal(Secret, await _secrets.GetSecretAsync(account.Id));
        var status = await _secrets.GetStatusAsync(account.Id);
        Assert.Equal((true, (AccountSecretFormat?)AccountSecretFormat.Password), (status.HasSecret, status.Format));
        Assert.Equal([account.Id], await _secrets.ListAccountIdsWithSecretsAsync());
        // The secret text "harbor" is not findable through account search.
        Assert.Empty(await _accounts.SearchAsync("harbor"));

        // Overwriting with a passphrase needs RequireSecureSecret: false and is journaled as
        // "updated"; GetStatusAsync would now report the Passphrase format.
        await _secrets.SetSecretAsync(new SetAccountSecretCommand(account.Id, "correct horse battery staple", AccountSecretFormat.Passphrase, User, RequireSecureSecret: false));
        Assert.Equal("correct horse battery staple", await _secrets.GetSecretAsync(account.Id));

        var cleared = (await _secrets.ClearSecretAsync(new ClearAccountSecretCommand(account.Id, User))).Value!;
        Assert.False(cleared.HasSecret);
        Assert.Null(await _secrets.GetSecretAsync(account.Id));
        Assert.False((await _secrets.GetStatusAsync(account.Id)).HasSecret);
        Assert.Empty(await _secrets.ListAccountIdsWithSecretsAsync());
        // Clearing an already cleared secret still succeeds; the journal below shows one "deleted"
        // entry, so the repeat clear writes none.
        Assert.True((await _secrets.ClearSecretAsync(new ClearAccountSecretCommand(account.Id, User))).Succeeded);

        var journal = await _accounts.GetJournalAsync(account.Id);
        // Journal entries carry an entity type, so secret changes appear in the account's journal
        // alongside the account's own "created".
        Assert.Equal([("account_secret", "deleted"), ("account_secret", "updated"), ("account_secret", "created"), ("account", "created")], journal.Select(entry => (entry.EntityType, entry.Action)));
    }

    [Fact]
    public async Task AWeakSecretIsRefusedOnlyWhenASecureOneIsRequired()
    {
        var account = (await _accounts.CreateAsync(new CreateAccountCommand("Mail", null, null, null, User))).Value!;

        // Without RequireSecureSecret the weak "password1" is refused with "not_secure_enough" and
        // nothing is stored.
        var refused = await _secrets.SetSecretAsync(new SetAccountSecretCommand(account.Id, "password1", AccountSecretFormat.Password, User));
        Assert.Equal("not_secure_enough", Assert.Single(refused.Errors).Code);
        Assert.Null(await _secrets.GetSecretAsync(account.Id));

        // With the requirement switched off the same value is stored, and the result still reports
        // it as not acceptable.
        var accepted = await _secrets.SetSecretAsync(new SetAccountSecretCommand(account.Id, "password1", AccountSecretFormat.Password, User, RequireSecureSecret: false));
        Assert.False(accepted.Value!.Strength!.IsAcceptable);
        Assert.Equal("password1", await _secrets.GetSecretAsync(account.Id));
    }

    [Fact]
    public void GeneratedPasswordsAndPassphrasesFollowTheirOptionsAndPassTheStrengthRules()
    {
        var password = _secrets.GeneratePassword();
        // The default password is 24 characters and passes the service's own Password assessment.
        Assert.Equal(24, password.Length);
        Assert.True(_secrets.Assess(password, AccountSecretFormat.Password).IsAcceptable);
        var plain = _secrets.GeneratePassword(new PasswordGenerationOptions(Length: 20, AllowSymbols: false));
        // The pattern demands exactly 20 letters and digits with at least one lowercase letter,
        // one uppercase letter and one digit, so AllowSymbols: false removes symbols without
        // dropping the other classes.
        Assert.Matches("^(?=.*[a-z])(?=.*[A-Z])(?=.*[0-9])[A-Za-z0-9]{20}$", plain);
        // Two default passwords differ, so generation is not fixed.
        Assert.NotEqual(password, _secrets.GeneratePassword());

        var passphrase = _secrets.GeneratePassphrase();
        // The default passphrase is six words joined by "-".
        Assert.Equal(6, passphrase.Split('-').Length);
        Assert.True(_secrets.Assess(passphrase, AccountSecretFormat.Passphrase).IsAcceptable);
        // WordCount and Separator options give four words split by spaces.
        Assert.Equal(4, _secrets.GeneratePassphrase(new PassphraseGenerationOptions(WordCount: 4, Separator: " ")).Split(' ').Length);
    }

    [Fact]
    public async Task InvalidInputIsRefusedBeforeTheVaultChanges()
    {
        // Each refusal carries a single error naming the offending field: a blank name, a body of
        // only a newline, an empty host.
        Assert.Equal("name", Assert.Single((await _people.CreateAsync(new CreatePersonCommand(" ", null, User))).Errors).Field);
        Assert.Equal("body", Assert.Single((await _notes.CreateAsync(new CreateNoteCommand("Title", "\n", User))).Errors).Field);
        Assert.Equal("host", Assert.Single((await _computers.CreateAsync(new CreateComputerCommand("", null, User))).Errors).Field);
        // A URL with embedded credentials ("ann:pw@") is refused on the url field.
        Assert.Equal("url", Assert.Single((await _accounts.CreateAsync(new CreateAccountCommand("Bank", null, "https://ann:pw@bank.example", null, User))).Errors).Field);
        // An origin other than the known one ("robot") is refused on source.
        Assert.Equal("source", Assert.Single((await _people.CreateAsync(new CreatePersonCommand("Ann", null, new VaultChangeOrigin("robot")))).Errors).Field);
        // Id 0 is rejected as an invalid "id" rather than reported as not found.
        Assert.Equal("id", Assert.Single((await _notes.RestoreAsync(new NoteLifecycleCommand(0, User))).Errors).Field);
        // An empty secret is refused on "secret" even though no account 1 exists, so input checks
        // come before the lookup.
        Assert.Equal("secret", Assert.Single((await _secrets.SetSecretAsync(new SetAccountSecretCommand(1, "", AccountSecretFormat.Password, User))).Errors).Field);

        var meeting = (await _meetings.StartAsync(new StartMeetingCommand(User, "Review"))).Value!.Meeting;
        // StopAt an hour before StartAt is refused with "invalid_order".
        var backwards = Values(meeting, "Review", [], [], []) with { StopAt = meeting.StartAt.AddHours(-1) };
        Assert.Equal("invalid_order", Assert.Single((await _meetings.UpdateAsync(new UpdateMeetingCommand(meeting.Id, backwards, User))).Errors).Code);
        // The repeated attendee id in [1, 1] is reported as "duplicate", as the only error,
        // although no person 1 exists.
        Assert.Equal("duplicate", Assert.Single((await _meetings.UpdateAsync(new UpdateMeetingCommand(meeting.Id, Values(meeting, "Review", [1, 1], [], []), User))).Errors).Code);

        // None of the refused creates left a record behind, even among deleted ones.
        Assert.Empty(await _people.ListAsync(includeDeleted: true));
        Assert.Empty(await _notes.ListAsync(includeDeleted: true));
        Assert.Empty(await _accounts.ListAsync(includeDeleted: true));
    }

    [Fact]
    public async Task MissingDeletedAndUnavailableRecordsAreRefused()
    {
        // Unknown id 99 gives "not_found" for update, delete, restore and setting a secret, while
        // GetAsync returns null instead of an error.
        Assert.Equal("not_found", Assert.Single((await _people.UpdateAsync(new UpdatePersonCommand(99, "Ann", null, User))).Errors).Code);
        Assert.Equal("not_found", Assert.Single((await _computers.SoftDeleteAsync(new ComputerLifecycleCommand(99, User))).Errors).Code);
        Assert.Equal("not_found", Assert.Single((await _meetings.RestoreAsync(new MeetingLifecycleCommand(99, User))).Errors).Code);
        Assert.Equal("not_found", Assert.Single((await _secrets.SetSecretAsync(new SetAccountSecretCommand(99, "Blue-Harbor-42-Quiet!", AccountSecretFormat.Password, User))).Errors).Code);
        Assert.Null(await _accounts.GetAsync(99));

        var note = (await _notes.CreateAsync(new CreateNoteCommand(null, "Text", User))).Value!;
        // Restoring a note that is not deleted is a "state_conflict".
        Assert.Equal("state_conflict", Assert.Single((await _notes.RestoreAsync(new NoteLifecycleCommand(note.Id, User))).Errors).Code);
        await _notes.SoftDeleteAsync(new NoteLifecycleCommand(note.Id, User));
        // Updating a soft-deleted note is also a "state_conflict"; it must be restored first.
        Assert.Equal("state_conflict", Assert.Single((await _notes.UpdateAsync(new UpdateNoteCommand(note.Id, null, "Other", User))).Errors).Code);

        var account = (await _accounts.CreateAsync(new CreateAccountCommand("Bank", null, null, null, User))).Value!;
        await _accounts.SoftDeleteAsync(new AccountLifecycleCommand(account.Id, User));
        // A secret cannot be set on a soft-deleted account.
        Assert.Equal("state_conflict", Assert.Single((await _secrets.SetSecretAsync(new SetAccountSecretCommand(account.Id, "Blue-Harbor-42-Quiet!", AccountSecretFormat.Password, User))).Errors).Code);

        var meeting = (await _meetings.StartAsync(new StartMeetingCommand(User, "Review"))).Value!.Meeting;
        var linked = await _meetings.UpdateAsync(new UpdateMeetingCommand(meeting.Id, Values(meeting, "Review", [], [note.Id], []), User));
        // Linking a soft-deleted note is refused as "unavailable" on linked_notes, and the meeting
        // is left without the link.
        Assert.Equal(("linked_notes", "unavailable"), (Assert.Single(linked.Errors).Field, linked.Errors[0].Code));
        Assert.Empty((await _meetings.GetAsync(meeting.Id))!.LinkedNotes);
    }

    /// <summary>
    /// Builds meeting edit values that keep the record's StartAt and StopAt; details falls back to
    /// the record's current Details when null, so callers resend it unchanged unless they pass new
    /// text.
    /// </summary>
    private static MeetingEditValues Values(MeetingRecord meeting, string title, long[] people, long[] notes, long[] tasks, string? details = null)
        => new(title, meeting.StartAt, meeting.StopAt, details ?? meeting.Details, people, notes, tasks);
}
