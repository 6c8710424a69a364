/*
 * Tests vault backup export, restore, recovery codes, daily automatic backups and manifest path
 * checks. TestVault wires the vault services over one data folder, all sharing one
 * MaintenanceOperationGate. CreateAsync makes a new vault with a stored recovery code, and
 * StartAsync opens an existing folder the way a restart would. BackupFixture builds a source vault
 * with one task and exports it once. It then lazily restores that export into a second vault,
 * keeping folder copies taken after prepare and after apply, so tests can replay startup recovery
 * from either point. Tests copy those snapshots into fresh folders before changing anything, which
 * leaves the shared copies intact for other tests.
 */
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging.Abstractions;
using PelriTo.Server.Models.Vault;
using PelriTo.Server.Services;
using PelriTo.Server.Services.Backup;
using PelriTo.Server.Services.Vault;
using QuadaLix.Kernel;

namespace QuadaLix.Tests;

/// <summary>The vault services joined as the tray context joins them, on one data folder.</summary>
internal sealed class TestVault : IDisposable
{
    internal TestVault(string root)
    {
        // Every service below is built from these Paths or from services built on them, so they
        // all read and write under the same root.
        Paths = new QuadaLixPaths(root);
        // A single gate instance is handed to export, restore and the search index, so a
        // maintenance operation started by one is visible to the others through IsActive.
        Gate = new MaintenanceOperationGate();
        Keys = new VaultKeyService(Paths.Files);
        Database = new VaultDatabase(Paths, Keys, NullLogger<VaultDatabase>.Instance);
        RecoveryCodes = new RecoveryCodeService(Paths, Keys, Database);
        Export = new BackupExportService(Paths, Database, Keys, RecoveryCodes, NullLogger<BackupExportService>.Instance, Gate);
        Restore = new BackupRestoreService(Paths, Database, Keys, RecoveryCodes, NullLogger<BackupRestoreService>.Instance, Gate);
        // The task service gets new repositories but the same Database, so tasks created here land
        // in the vault that export and restore work on.
        Tasks = new VaultTaskService(Database, new VaultTaskRepository(), new VaultJournalRepository(), new SearchIndexService(Database, Gate));
    }

    internal QuadaLixPaths Paths { get; }
    internal MaintenanceOperationGate Gate { get; }
    internal VaultKeyService Keys { get; }
    internal VaultDatabase Database { get; }
    internal RecoveryCodeService RecoveryCodes { get; }
    internal BackupExportService Export { get; }
    internal BackupRestoreService Restore { get; }
    internal VaultTaskService Tasks { get; }

    /// <summary>
    /// Creates a brand-new vault and fails the test with the snapshot's warning if it is not ready.
    /// It then stores the recovery code, so that ReadPlaintextAsync and export have a code to use.
    /// </summary>
    internal static async Task<TestVault> CreateAsync(string root)
    {
        var vault = new TestVault(root);
        var snapshot = await vault.Database.CreateNewVaultAsync();
        Assert.True(snapshot.Ready, snapshot.Warning);
        await vault.RecoveryCodes.EnsureStoredAsync();
        return vault;
    }

    /// <summary>
    /// Opens an existing data folder without creating a vault. Whether the result is ready or
    /// locked is left for the caller to assert.
    /// </summary>
    internal static async Task<TestVault> StartAsync(string root)
    {
        var vault = new TestVault(root);
        await vault.Database.InitializeAsync();
        return vault;
    }

    public void Dispose()
    {
        // ClearAllPools closes pooled SQLite connections that would otherwise keep the database
        // file open, so the folder can then be copied or deleted.
        Database.Dispose();
        SqliteConnection.ClearAllPools();
    }
}

/// <summary>One vault with one exported backup, and that backup restored into a second vault, shared by the tests.</summary>
public sealed class BackupFixture : IAsyncLifetime
{
    /// <summary>
    /// A unique folder under the temp path for each fixture instance; every vault, export and copy
    /// goes below it, and DisposeAsync deletes it whole.
    /// </summary>
    internal string Folder { get; } = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "quadalix-backup-" + Guid.NewGuid().ToString("N"))).FullName;
    internal TestVault Source { get; private set; } = null!;
    /// <summary>
    /// The source's plaintext recovery code, read before export; restore needs it as the passphrase
    /// for the backup.
    /// </summary>
    internal string Code { get; private set; } = "";
    internal BackupExportResult Exported { get; private set; } = null!;
    /// <summary>
    /// Caches the restore task, so the restore runs only once however many tests await
    /// RestoredAsync.
    /// </summary>
    private Task<RestoredState>? _restored;

    /// <summary>
    /// PreparedCopy and AppliedCopy are copies of the target folder after PrepareAsync and after
    /// ApplyPreparedAfterShutdownAsync. KeyBefore is the target's own key file before restore,
    /// which tests compare against to tell which vault is live.
    /// </summary>
    internal sealed record RestoredState(string PreparedCopy, string AppliedCopy, byte[] KeyBefore, BackupRestoreApplyResult? Result);

    public async Task InitializeAsync()
    {
        // The backup is written under "chosen", outside the source's data and work folders, since
        // export refuses destinations inside those.
        Source = await TestVault.CreateAsync(Path.Combine(Folder, "source"));
        await Source.Tasks.CreateAsync(new CreateTaskCommand("Quarterly report", "Bring the figures", VaultTaskStatus.Open, null, VaultChangeOrigin.User));
        Code = await Source.RecoveryCodes.ReadPlaintextAsync();
        Exported = await Source.Export.ExportUsingStoredRecoveryCodeAsync(Path.Combine(Folder, "chosen", "QuadaLix_Backup_Test.mvbackup"));
    }

    /// <summary>Restores the backup into another vault: copies of its folder once prepared and once applied.</summary>
    internal Task<RestoredState> RestoredAsync() => _restored ??= RestoreIntoAnotherVaultAsync();

    private async Task<RestoredState> RestoreIntoAnotherVaultAsync()
    {
        var target = Path.Combine(Folder, "target");
        // The target is a freshly created vault with its own key, not the source's. The using
        // disposes it only after both copies below are taken.
        using var vault = await TestVault.CreateAsync(target);
        var keyBefore = File.ReadAllBytes(vault.Paths.KeyPath);
        await vault.Restore.PrepareAsync(Exported.DestinationPath, Code);
        // Copied before apply, so tests can replay a start that finds only a prepared, unapplied
        // restore.
        var preparedCopy = CopyTree(target, Path.Combine(Folder, "prepared"));
        var result = await vault.Restore.ApplyPreparedAfterShutdownAsync();
        // Releases pooled connections to the database that apply may hold, before the folder is
        // copied.
        SqliteConnection.ClearAllPools();
        return new RestoredState(preparedCopy, CopyTree(target, Path.Combine(Folder, "applied")), keyBefore, result);
    }

    /// <summary>
    /// Mirrors source under destination by cutting the source prefix off each full path; for
    /// example "F/target/keys/vault.key" becomes "F/applied/keys/vault.key". Both paths must be in
    /// the same form for the substring to cut the right part. File.Copy throws if a destination
    /// file exists, so destination must be new.
    /// </summary>
    internal static string CopyTree(string source, string destination)
    {
        foreach (var directory in Directory.GetDirectories(source, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(destination + directory.Substring(source.Length));
        // Needed because GetDirectories lists only subfolders; without this line, files at the top
        // level of source would have no folder to land in.
        Directory.CreateDirectory(destination);
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            File.Copy(file, destination + file.Substring(source.Length));
        return destination;
    }

    public Task DisposeAsync()
    {
        // Only Source is disposed here, because the restore target is disposed inside
        // RestoreIntoAnotherVaultAsync; its connections must be closed before the folder can be
        // deleted.
        Source.Dispose();
        Directory.Delete(Folder, recursive: true);
        return Task.CompletedTask;
    }
}

public sealed class BackupRestoreTests(BackupFixture fixture) : IClassFixture<BackupFixture>
{
    /// <summary>
    /// Counts the copies made by this test object. xUnit creates a new instance per test, so the
    /// counter restarts at zero, and the GUID keeps folders from different tests apart.
    /// </summary>
    private int _copies;

    private string Copy(string source) =>
        BackupFixture.CopyTree(source, Path.Combine(fixture.Folder, $"run-{Guid.NewGuid():N}-{_copies++}"));

    /// <summary>
    /// Lists pending restore transactions: every subfolder of the restore work root except cleanup
    /// and quarantine, or an empty array when that root does not exist.
    /// </summary>
    private static string[] Transactions(QuadaLixPaths paths) =>
        Directory.Exists(paths.RestoreWorkRootPath)
            ? Directory.GetDirectories(paths.RestoreWorkRootPath).Select(Path.GetFileName).Where(name => name is not "cleanup" and not "quarantine").ToArray()!
            : [];

    [Fact]
    public async Task RecoveryCodeIsStoredReadBackAndRemembersThatItWasSaved()
    {
        using var vault = await TestVault.CreateAsync(Path.Combine(fixture.Folder, $"codes-{Guid.NewGuid():N}"));
        var code = await vault.RecoveryCodes.ReadPlaintextAsync();
        // Five groups of five uppercase letters or digits joined by hyphens.
        Assert.Matches("^[0-9A-Z]{5}(-[0-9A-Z]{5}){4}$", code);
        // The recovery file on disk must not contain the code in plain text.
        Assert.DoesNotContain(code, File.ReadAllText(vault.Paths.RecoveryPath));

        // A second EnsureStoredAsync keeps the existing code rather than generating a new one.
        await vault.RecoveryCodes.EnsureStoredAsync();
        Assert.Equal(code, await vault.RecoveryCodes.ReadPlaintextAsync());
        // NeedsReveal stays true until AcknowledgeSaved is called.
        Assert.True(vault.RecoveryCodes.NeedsReveal());
        vault.RecoveryCodes.AcknowledgeSaved();

        // Fresh services on the same root see the acknowledgement from disk. They cannot read the
        // code until InitializeAsync has run, and after it they read the same code.
        using var restarted = new TestVault(vault.Paths.Root);
        Assert.False(restarted.RecoveryCodes.NeedsReveal());
        await Assert.ThrowsAsync<InvalidOperationException>(() => restarted.RecoveryCodes.ReadPlaintextAsync());
        await restarted.Database.InitializeAsync();
        Assert.Equal(code, await restarted.RecoveryCodes.ReadPlaintextAsync());
    }

    [Fact]
    public async Task ExportWritesTheBackupToTheChosenFileAndRefusesTheDataAndWorkFolders()
    {
        // Three payload entries, and the reported container size equals the file's length on disk.
        Assert.Equal((3, fixture.Exported.ContainerBytes), (fixture.Exported.PayloadEntryCount, new FileInfo(fixture.Exported.DestinationPath).Length));
        // The chosen folder holds only the backup, with no leftover temporary file beside it.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(fixture.Exported.DestinationPath)!));

        // Exporting into the data root or the work root throws and leaves no file behind.
        foreach (var forbidden in new[] { fixture.Source.Paths.Root, fixture.Source.Paths.WorkRootPath })
        {
            var destination = Path.Combine(forbidden, "inside.mvbackup");
            await Assert.ThrowsAsync<InvalidOperationException>(() => fixture.Source.Export.ExportUsingStoredRecoveryCodeAsync(destination));
            Assert.False(File.Exists(destination));
        }
    }

    [Fact]
    public async Task DailyAutomaticBackupIsWrittenOnceADayAndKeepsTheNewestSeven()
    {
        using var vault = await TestVault.CreateAsync(Path.Combine(fixture.Folder, $"daily-{Guid.NewGuid():N}"));
        var folder = Directory.CreateDirectory(Path.Combine(fixture.Folder, $"daily-backups-{Guid.NewGuid():N}")).FullName;
        var now = DateTime.Now;
        // Seeds seven empty backups dated two to eight days back, named by the same formatter the
        // service uses, so pruning sees them as its own.
        for (var day = 2; day <= 8; day++)
            File.WriteAllText(Path.Combine(folder, BackupExportService.FormatAutoBackupFileName(Environment.MachineName, now.AddDays(-day))), "");

        // The first call of the day writes a backup and a call one hour later is skipped. A folder
        // inside the work root is also reported as Skipped rather than throwing.
        Assert.Equal(DailyAutoBackupOutcome.Written, await vault.Export.TryWriteDailyAutoBackupAsync(folder, now));
        Assert.Equal(DailyAutoBackupOutcome.Skipped, await vault.Export.TryWriteDailyAutoBackupAsync(folder, now.AddHours(1)));
        Assert.Equal(DailyAutoBackupOutcome.Skipped, await vault.Export.TryWriteDailyAutoBackupAsync(vault.Paths.WorkRootPath, now));

        // Seven seeded files plus today's make eight, pruned to seven, so the one from eight days
        // back goes. The check on kept[^1] relies on names sorting by date, with today's last and
        // the only non-empty one.
        var kept = Directory.GetFiles(folder, "*.mvbackup").Select(Path.GetFileName).OrderBy(name => name).ToArray();
        Assert.Equal(7, kept.Length);
        Assert.Equal(BackupExportService.FormatAutoBackupFileName(Environment.MachineName, now), kept[^1]);
        Assert.DoesNotContain(BackupExportService.FormatAutoBackupFileName(Environment.MachineName, now.AddDays(-8)), kept);
        Assert.True(new FileInfo(Path.Combine(folder, kept[^1])).Length > 0);
    }

    [Fact]
    public async Task RestoreRefusesAWrongCodeOrADamagedFileAndLeavesTheVaultUnchanged()
    {
        // Uses the shared source vault, so each refusal must leave its key file, recovery file,
        // gate and database exactly as they were.
        var vault = fixture.Source;
        var before = (File.ReadAllText(vault.Paths.KeyPath), File.ReadAllText(vault.Paths.RecoveryPath));
        var damaged = Path.Combine(fixture.Folder, "damaged.mvbackup");
        var bytes = File.ReadAllBytes(fixture.Exported.DestinationPath);
        // Flips one bit of ciphertext 100 bytes past the header, so the file keeps its size but
        // fails authentication.
        bytes[BackupContainerV1.HeaderSize + 100] ^= 1;
        File.WriteAllBytes(damaged, bytes);

        // A wrong code and a damaged file both report authentication_failed, so the reason alone
        // does not tell the two apart.
        foreach (var (path, code) in new[] { (fixture.Exported.DestinationPath, "WRONG-CODE0-00000-00000-00000"), (damaged, fixture.Code) })
        {
            var refused = await Assert.ThrowsAsync<BackupContainerException>(() => vault.Restore.PrepareAsync(path, code));
            Assert.Equal("authentication_failed", refused.Reason);
            Assert.False(vault.Restore.HasPreparedRestore);
            // The gate must be released even though PrepareAsync threw.
            Assert.False(vault.Gate.IsActive);
        }

        Assert.Equal(before, (File.ReadAllText(vault.Paths.KeyPath), File.ReadAllText(vault.Paths.RecoveryPath)));
        // A refused prepare leaves no transaction folder under the restore work root.
        Assert.Empty(Transactions(vault.Paths));
        Assert.True(vault.Database.Snapshot.Ready);
    }

    [Fact]
    public async Task RestoreAppliesAfterShutdownWithARollbackCopyAndTheNextStartFinishesIt()
    {
        var restored = await fixture.RestoredAsync();
        // Apply reports "restored" with restart validation still pending; the next start is what
        // completes it.
        Assert.Equal(("restored", true), (restored.Result!.Status, restored.Result.RestartValidationPending));
        var applied = new QuadaLixPaths(restored.AppliedCopy);
        // Exactly one transaction remains. Its "prior" folder holds the target's key from before
        // the restore, and its "safety" folder holds a copy of the database.
        var transaction = Path.Combine(applied.RestoreWorkRootPath, Assert.Single(Transactions(applied)));
        Assert.Equal(restored.KeyBefore, File.ReadAllBytes(Path.Combine(transaction, "prior", VaultStoragePaths.KeyFileName)));
        Assert.True(File.Exists(Path.Combine(transaction, "safety", VaultStoragePaths.DatabaseFileName)));

        // Recovery runs on a copy, so the shared applied snapshot stays usable by other tests.
        var run = new QuadaLixPaths(Copy(restored.AppliedCopy));
        var recovery = await BackupRestoreService.RecoverInterruptedAsync(run);
        // Recovery validates the restored vault with no warning and removes the transaction
        // folder.
        Assert.Equal(("restart_validated", null), (recovery.Status, recovery.Warning));
        Assert.Empty(Transactions(run));

        using var vault = await TestVault.StartAsync(run.Root);
        Assert.True(vault.Database.Snapshot.Ready, vault.Database.Snapshot.Warning);
        // The restored vault holds the source's single task and the source's recovery code, not
        // the target's.
        Assert.Equal("Quarterly report", Assert.Single(await vault.Tasks.ListAsync()).Title);
        Assert.Equal(fixture.Code, await vault.RecoveryCodes.ReadPlaintextAsync());
        Assert.False(vault.RecoveryCodes.NeedsReveal());
    }

    [Fact]
    public async Task StartupFinishesOrRollsBackARestoreInterruptedAtEachPhase()
    {
        var restored = await fixture.RestoredAsync();
        // Each case gives the snapshot to start from, the change made to its marker or database,
        // the expected recovery status, and whether the target's pre-restore key must be live
        // afterwards. For example, "promoting" rolls back to the target's key, while "validated"
        // keeps the restored one.
        var cases = new (string Source, string? Phase, string Status, bool PriorVaultLive)[]
        {
            (restored.PreparedCopy, null, "prepared_discarded", true),
            (restored.AppliedCopy, "promoting", "rolled_back_interrupted_promotion", true),
            (restored.AppliedCopy, "rollback_in_progress", "rolled_back_interrupted_promotion", true),
            (restored.AppliedCopy, "damaged_vault", "rolled_back_failed_restart_validation", true),
            (restored.AppliedCopy, "validated", "restart_validated", false),
            (restored.AppliedCopy, "rolled_back", "rolled_back", false),
            (restored.AppliedCopy, "missing_marker", "manual_recovery_required", false),
        };

        foreach (var (source, phase, status, priorVaultLive) in cases)
        {
            var run = new QuadaLixPaths(Copy(source));
            // Transactions(run)[0] is the single pending transaction, and its
            // restore-transaction.json holds the phase that recovery reads.
            var marker = Path.Combine(run.RestoreWorkRootPath, Transactions(run)[0], "restore-transaction.json");
            // missing_marker deletes the marker. damaged_vault zeroes the first 4096 bytes of the
            // database, so restart validation fails. Any other non-null phase is written into the
            // marker's phase field by regex, which expects the JSON written with a space after the
            // colon.
            if (phase == "missing_marker")
                File.Delete(marker);
            else if (phase == "damaged_vault")
                using (var database = File.OpenWrite(run.DatabasePath))
                    database.Write(new byte[4096], 0, 4096);
            else if (phase is not null)
                File.WriteAllText(marker, Regex.Replace(File.ReadAllText(marker), "\"phase\": \"[a-z_]+\"", $"\"phase\": \"{phase}\""));

            var recovery = await BackupRestoreService.RecoverInterruptedAsync(run);

            // The phase is paired into each assertion, so a failure shows which case broke.
            Assert.Equal((phase, status), (phase, recovery.Status));
            Assert.Empty(Transactions(run));
            // Only manual_recovery_required leaves a quarantine folder behind.
            Assert.Equal((phase, status == "manual_recovery_required"), (phase, Directory.Exists(Path.Combine(run.RestoreWorkRootPath, "quarantine"))));
            // Comparing the live key file with KeyBefore tells whether the target's prior vault or
            // the restored vault is in place.
            Assert.Equal((phase, priorVaultLive), (phase, restored.KeyBefore.SequenceEqual(File.ReadAllBytes(run.KeyPath))));
            if (phase == "damaged_vault")
                Assert.NotNull(recovery.Warning);
            // When the prior vault is back, it opens ready and lists no tasks, because the target
            // never had any.
            if (priorVaultLive)
            {
                using var vault = await TestVault.StartAsync(run.Root);
                Assert.True(vault.Database.Snapshot.Ready, vault.Database.Snapshot.Warning);
                Assert.Empty(await vault.Tasks.ListAsync());
            }
        }

        // A promotion that fails, with a rollback that cannot finish, leaves the prior data for the next start.
        using var cancel = new CancellationTokenSource();
        using var target = await TestVault.CreateAsync(Path.Combine(fixture.Folder, $"failed-{Guid.NewGuid():N}"));
        var keyBefore = File.ReadAllBytes(target.Paths.KeyPath);
        // The phase hook cancels the token passed to apply and then throws at after_promotion. The
        // rollback that follows therefore cannot finish, and the exception reports
        // RollbackCompleted false.
        var restore = new BackupRestoreService(target.Paths, target.Database, target.Keys, target.RecoveryCodes, NullLogger<BackupRestoreService>.Instance,
            _ => long.MaxValue, phase => { if (phase == "after_promotion") { cancel.Cancel(); throw new IOException("validation failed"); } }, null, target.Gate);
        await restore.PrepareAsync(fixture.Exported.DestinationPath, fixture.Code);
        Assert.False((await Assert.ThrowsAsync<BackupRestoreApplyException>(() => restore.ApplyPreparedAfterShutdownAsync(cancel.Token))).RollbackCompleted);
        // The next start rolls back the interrupted promotion, and the target's own key is live
        // again.
        Assert.Equal("rolled_back_interrupted_promotion", (await BackupRestoreService.RecoverInterruptedAsync(target.Paths)).Status);
        Assert.Equal(keyBefore, File.ReadAllBytes(target.Paths.KeyPath));
    }

    [Fact]
    public void ManifestRefusesUnsafeOrRepeatedPaths()
    {
        // Builds manifest JSON with one 32-byte entry per path and a fixed hash, so that only the
        // paths vary between cases.
        static byte[] Manifest(params string[] paths) => System.Text.Encoding.UTF8.GetBytes(
            "{\"format_version\":1,\"payload_format\":\"pax_tar\",\"created_at_utc\":\"2030-01-01T00:00:00Z\",\"storage_root\":\"keys/vault.key\",\"entries\":["
            + string.Join(",", paths.Select(path => $"{{\"path\":\"{path}\",\"role\":\"r\",\"size\":32,\"sha256\":\"{new string('A', 64)}\"}}"))
            + "]}");

        // Two entries of 32 bytes each give PayloadBytes 64.
        Assert.Equal(64, BackupPayloadManifestV1.Parse(Manifest("databases/QuadaLix.vault.db", "keys/vault.key")).PayloadBytes);
        // Each set is rejected: parent traversal, an absolute path, a backslash separator (the C#
        // literal gives an escaped backslash in the JSON), a drive letter, an empty segment, and
        // the same path twice.
        foreach (var unsafePaths in new[] { new[] { "../QuadaLix.vault.db" }, ["/etc/passwd"], ["keys\\\\vault.key"], ["C:/vault.key"], ["keys//vault.key"], ["keys/vault.key", "keys/vault.key"] })
            Assert.Throws<InvalidOperationException>(() => BackupPayloadManifestV1.Parse(Manifest(unsafePaths)));
    }
}
