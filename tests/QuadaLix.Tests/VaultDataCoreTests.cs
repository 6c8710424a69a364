/*
 * These tests cover the vault's data core: task create, update, soft delete and restore with their
 * journal, the search projection and its rebuild, the maintenance gate, schema version checks and
 * search query limits. The constructor wires one database into the search service and the task
 * service. Each test must first call CreateReadyVaultWithTaskAsync to create the vault before
 * using them. Dispose closes the database before removing the folder.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging.Abstractions;
using PelriTo.Server.Models.Vault;
using PelriTo.Server.Services;
using PelriTo.Server.Services.Vault;
using QuadaLix.Kernel;

namespace QuadaLix.Tests;

public sealed class VaultDataCoreTests : IDisposable
{
    /// <summary>
    /// Only the path is built here. Dispose deletes it recursively.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "quadalix-data-core-" + Guid.NewGuid().ToString("N"));
    private readonly QuadaLixPaths _paths;
    /// <summary>
    /// The gate is shared with the search service so a test can hold it and watch RebuildAsync
    /// being refused.
    /// </summary>
    private readonly MaintenanceOperationGate _gate = new();
    private readonly VaultDatabase _database;
    private readonly SearchIndexService _search;
    private readonly VaultTaskService _tasks;

    public VaultDataCoreTests()
    {
        _paths = new QuadaLixPaths(_folder);
        _database = new VaultDatabase(_paths, new VaultKeyService(_paths.Files), NullLogger<VaultDatabase>.Instance);
        _search = new SearchIndexService(_database, _gate);
        // The task service gets the search service, so task changes update the index. The search
        // tests depend on this.
        _tasks = new VaultTaskService(_database, new VaultTaskRepository(), new VaultJournalRepository(), _search);
    }

    public void Dispose()
    {
        _database.Dispose();
        Directory.Delete(_folder, recursive: true);
    }

    private async Task<VaultTaskRecord> CreateReadyVaultWithTaskAsync(string title)
    {
        VaultHealthSnapshot snapshot = await _database.CreateNewVaultAsync();
        // The snapshot's Warning is passed as the assertion message, so a failed creation shows
        // why.
        Assert.True(snapshot.Ready, snapshot.Warning);
        var created = await _tasks.CreateAsync(new CreateTaskCommand(title, "Bring the figures", VaultTaskStatus.Open, null, VaultChangeOrigin.User));
        return created.Value!;
    }

    [Fact]
    public async Task TasksAreCreatedEditedDeletedRestoredAndListedWithTheirJournal()
    {
        var task = await CreateReadyVaultWithTaskAsync("Quarterly report");
        Assert.Equal(new VaultHealthSnapshot("ready", true, true, true, VaultDatabase.CurrentSchemaVersion, "chacha20", null), _database.Snapshot);
        // A plain SQLite file begins with the header "SQLite format 3". This check shows the file
        // on disk doesn't start with it.
        Assert.NotEqual("SQLite format 3", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(_paths.DatabasePath), 0, 15));

        // Only the status and the due date differ from the created task, so only they appear in
        // the journal's changed fields.
        var updated = await _tasks.UpdateAsync(new UpdateTaskCommand(task.Id, "Quarterly report", "Bring the figures", VaultTaskStatus.Completed, new DateOnly(2030, 1, 31), VaultChangeOrigin.User));
        Assert.Equal(VaultTaskStatus.Completed, updated.Value!.Status);
        Assert.True((await _tasks.SoftDeleteAsync(new TaskLifecycleCommand(task.Id, VaultChangeOrigin.User))).Succeeded);
        Assert.Empty(await _tasks.ListAsync());
        // The deleted task still exists when deleted rows are included, and its DeletedAt is set.
        Assert.NotNull(Assert.Single(await _tasks.ListAsync(includeDeleted: true)).DeletedAt);
        Assert.True((await _tasks.RestoreAsync(new TaskLifecycleCommand(task.Id, VaultChangeOrigin.User))).Succeeded);

        var listed = Assert.Single(await _tasks.ListAsync());
        // Restoring clears DeletedAt and keeps the status and due date set before the delete.
        Assert.Equal((VaultTaskStatus.Completed, (DateOnly?)new DateOnly(2030, 1, 31), (DateTimeOffset?)null), (listed.Status, listed.DueDate, listed.DeletedAt));
        var journal = await _tasks.GetJournalAsync(task.Id);
        // The journal comes back newest first.
        Assert.Equal(["restored", "deleted", "updated", "created"], journal.Select(entry => entry.Action));
        Assert.Equal(["status", "due_date"], journal[2].ChangedFields);
        // Every entry is recorded with entity type "task" and source "user", from
        // VaultChangeOrigin.User.
        Assert.All(journal, entry => Assert.Equal(("task", "user"), (entry.EntityType, entry.Source)));
    }

    [Fact]
    public async Task SearchFindsATaskInAllAndItsCategoryAfterCreateAndChangeButNotAfterDelete()
    {
        var task = await CreateReadyVaultWithTaskAsync("Quarterly report");
        // The lowercase query matches the title "Quarterly report", so search ignores case.
        var hit = Assert.Single(await _search.SearchAsync("quarterly", VaultSearchCategory.All));
        Assert.Equal((VaultSearchRecordType.Task, task.Id, "Quarterly report"), (hit.RecordType, hit.RecordId, hit.DisplayTitle));
        // "figures" comes only from the description, so descriptions are indexed too.
        Assert.Single(await _search.SearchAsync("figures", VaultSearchCategory.Tasks));
        Assert.Empty(await _search.SearchAsync("quarterly", VaultSearchCategory.Notes));

        await _tasks.UpdateAsync(new UpdateTaskCommand(task.Id, "Annual summary", null!, VaultTaskStatus.Open, null, VaultChangeOrigin.User));
        // After the title changes, the old title's words no longer match, so the index entry was
        // replaced rather than added to.
        Assert.Empty(await _search.SearchAsync("quarterly", VaultSearchCategory.All));
        Assert.Single(await _search.SearchAsync("annual summary", VaultSearchCategory.Tasks));

        await _tasks.SoftDeleteAsync(new TaskLifecycleCommand(task.Id, VaultChangeOrigin.User));
        // A soft-deleted task drops out of search.
        Assert.Empty(await _search.SearchAsync("annual", VaultSearchCategory.All));
    }

    [Fact]
    public async Task RebuildRestoresTheSearchProjectionFromTheRecords()
    {
        var task = await CreateReadyVaultWithTaskAsync("Quarterly report");
        using (var connection = await _database.OpenReadyConnectionAsync())
        using (var command = connection.Connection.CreateCommand())
        {
            // Emptying the FTS table behind the service leaves the records intact and the
            // projection empty.
            command.CommandText = "DELETE FROM vault_search_fts;";
            command.ExecuteNonQuery();
        }

        Assert.Empty(await _search.SearchAsync("quarterly", VaultSearchCategory.All));
        await _search.RebuildAsync();
        Assert.Equal(task.Id, Assert.Single(await _search.SearchAsync("quarterly", VaultSearchCategory.Tasks)).RecordId);
        // The rebuild leaves the vault ready.
        Assert.True(_database.Snapshot.Ready);
    }

    [Fact]
    public async Task RebuildIsRefusedWhileAnotherMaintenanceOperationRuns()
    {
        await CreateReadyVaultWithTaskAsync("Quarterly report");
        using var backup = _gate.Enter(MaintenanceOperationKind.Backup);

        await Assert.ThrowsAsync<MaintenanceOperationInProgressException>(() => _search.RebuildAsync());
        // The refused rebuild leaves the running backup in place as the gate's active operation.
        Assert.Equal(new MaintenanceOperationState(MaintenanceOperationKind.Backup, MaintenanceOperationPhase.Running), _gate.ActiveOperation);
    }

    [Fact]
    public async Task AVaultWithANewerSchemaIsRefused()
    {
        await CreateReadyVaultWithTaskAsync("Quarterly report");
        // The database is closed so the file can be opened directly with the same key.
        _database.Dispose();
        using (var key = await new VaultKeyService(_paths.Files).ReadExistingRequiredAsync())
        using (var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = _paths.DatabasePath, Pooling = false, Password = key.CreateConnectionPassword() }.ToString()))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            // This version is newer than the build supports, as the SchemaTooNewStatus assertion
            // below requires.
            command.CommandText = "INSERT INTO schema_version(version, applied_at) VALUES (11, unixepoch());";
            command.ExecuteNonQuery();
        }

        using var reopened = new VaultDatabase(_paths, new VaultKeyService(_paths.Files), NullLogger<VaultDatabase>.Instance);
        var snapshot = await reopened.InitializeAsync();
        // Opening reports the schema-too-new status and not ready, instead of throwing.
        Assert.Equal((VaultDatabase.SchemaTooNewStatus, false), (snapshot.Status, snapshot.Ready));
    }

    [Fact]
    public async Task SearchRefusesAQueryPastItsLimits()
    {
        await CreateReadyVaultWithTaskAsync("Quarterly report");
        // A query of 33 words, or one of 513 characters, is refused with
        // VaultSearchQueryLimitException.
        await Assert.ThrowsAsync<VaultSearchQueryLimitException>(() => _search.SearchAsync(string.Join(" ", Enumerable.Repeat("word", 33)), VaultSearchCategory.All));
        await Assert.ThrowsAsync<VaultSearchQueryLimitException>(() => _search.SearchAsync(new string('a', 513), VaultSearchCategory.All));
        // A query of only spaces and dashes gives an empty result, not an exception.
        Assert.Empty(await _search.SearchAsync("  ---  ", VaultSearchCategory.All));
    }

    [Fact]
    public async Task TaskChangesFailOnValidationAndOnAMissingTask()
    {
        await CreateReadyVaultWithTaskAsync("Quarterly report");
        var invalid = await _tasks.CreateAsync(new CreateTaskCommand("  ", null!, VaultTaskStatus.Open, null, VaultChangeOrigin.User));
        // A whitespace-only title is rejected with exactly one error, on the "title" field.
        Assert.Equal("title", Assert.Single(invalid.Errors).Field);

        // No task has id 999, so the update fails with not_found, and so does the restore on the
        // next line.
        var missing = await _tasks.UpdateAsync(new UpdateTaskCommand(999, "Other", null!, VaultTaskStatus.Open, null, VaultChangeOrigin.User));
        Assert.Equal("not_found", Assert.Single(missing.Errors).Code);
        Assert.Equal("not_found", Assert.Single((await _tasks.RestoreAsync(new TaskLifecycleCommand(999, VaultChangeOrigin.User))).Errors).Code);
        // The failed calls left only the original task.
        Assert.Single(await _tasks.ListAsync());
    }
}
