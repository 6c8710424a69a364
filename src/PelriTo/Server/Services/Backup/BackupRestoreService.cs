/*
 * Restores a portable encrypted backup in two steps that share one pending transaction.
 * PrepareAsync checks the container, decrypts it into a pipe and unpacks the tar payload into a
 * per-transaction staging directory, rewraps the key, and writes a durable "prepared" marker.
 * ApplyPreparedAfterShutdownAsync later takes a safety backup of the live data, moves each live
 * file into "prior", renames the staged files into place, validates them and moves the marker
 * forward. RecoverInterruptedAsync reads each marker at startup and discards, finalizes or rolls
 * back that transaction by moving "prior" files back and live files into "discarded". Both
 * instance operations serialize on a one-slot semaphore, and a maintenance lease is held from a
 * successful prepare until apply ends.
 */
using System.Buffers;
using System.Formats.Tar;
using System.IO.Pipelines;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using QuadaLix;
using QuadaLix.Kernel;

namespace PelriTo.Server.Services.Backup;

/// <summary>
/// Holds at most one prepared restore per instance in _pending; the static members also serve
/// startup recovery, which runs without an instance.
/// </summary>
public sealed class BackupRestoreService
{
    /// <summary>
    /// The manifest is read fully into memory, so its entry is capped at 8 * 1024 * 1024 =
    /// 8,388,608 bytes.
    /// </summary>
    private const int MaxManifestBytes = 8 * 1024 * 1024;
    /// <summary>
    /// 128 * 1024 = 131,072 bytes, used both as the copy buffer and as the FileStream buffer size.
    /// </summary>
    private const int CopyBufferBytes = 128 * 1024;
    /// <summary>
    /// Headroom of 67,108,864 bytes added on top of payload and live data when EnsureRestoreSpace
    /// checks free space.
    /// </summary>
    private const long FreeSpaceMarginBytes = 64L * 1024L * 1024L;
    /// <summary>
    /// Lives directly inside each transaction work root; its rename-over update is what makes every
    /// phase change durable.
    /// </summary>
    private const string MarkerFileName = "restore-transaction.json";
    /// <summary>
    /// Written into the safety directory in place of a database copy; EnsureSafetyBackupPresent
    /// accepts either one before it allows a rollback.
    /// </summary>
    private const string VaultAbsentSafetyMarkerFileName = "QuadaLix.vault.absent";
    /// <summary>
    /// Phase strings are stored in the marker and compared ordinally at startup. A successful run
    /// goes prepared → promoting → awaiting_restart_validation → validated, and a failed promotion
    /// goes rollback_in_progress → rolled_back. Changing a value would make startup skip markers
    /// that were written with the old one.
    /// </summary>
    private const string PreparedPhase = "prepared";
    private const string PromotingPhase = "promoting";
    private const string AwaitingRestartValidationPhase = "awaiting_restart_validation";
    private const string RollbackInProgressPhase = "rollback_in_progress";
    private const string ValidatedPhase = "validated";
    private const string RolledBackPhase = "rolled_back";
    /// <summary>
    /// Files that travel with the main SQLite database whenever it is moved aside, promoted, rolled
    /// back or copied as ciphertext.
    /// </summary>
    private static readonly string[] SqliteSidecarSuffixes = ["-wal", "-shm", "-journal"];
    /// <summary>
    /// Web defaults plus snake_case, so a property such as TransactionId is stored as
    /// "transaction_id" and matched case-insensitively when read.
    /// </summary>
    private static readonly JsonSerializerOptions MarkerJsonOptions = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        WriteIndented = true
    };

    private readonly QuadaLixPaths _paths;
    private readonly VaultDatabase _vaultDatabase;
    private readonly VaultKeyService _vaultKeyService;
    private readonly RecoveryCodeService _recoveryCodeService;
    private readonly ILogger<BackupRestoreService> _logger;
    /// <summary>
    /// Returns the free bytes for a path; the short constructor supplies DriveInfo-based
    /// GetAvailableFreeSpace.
    /// </summary>
    private readonly Func<string, long> _availableFreeSpace;
    private readonly Action<string>? _testPhaseHook;
    /// <summary>
    /// Maps a path to a volume identity string; the two results are compared to keep staging and
    /// live data on one volume.
    /// </summary>
    private readonly Func<string, string> _volumeIdentity;
    private readonly MaintenanceOperationGate _maintenanceGate;
    /// <summary>
    /// One-slot semaphore that makes PrepareAsync and ApplyPreparedAfterShutdownAsync exclusive
    /// with each other and with themselves.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Set only after a prepare succeeds and cleared when an apply finishes either way; it is
    /// accessed through Volatile so HasPreparedRestore can read it without the semaphore.
    /// </summary>
    private PreparedRestore? _pending;

    internal BackupRestoreService(
        QuadaLixPaths paths,
        VaultDatabase vaultDatabase,
        VaultKeyService vaultKeyService,
        RecoveryCodeService recoveryCodeService,
        ILogger<BackupRestoreService> logger,
        MaintenanceOperationGate maintenanceGate)
        : this(
            paths,
            vaultDatabase,
            vaultKeyService,
            recoveryCodeService,
            logger,
            GetAvailableFreeSpace,
            testPhaseHook: null,
            volumeIdentity: null,
            maintenanceGate)
    {
    }

    internal BackupRestoreService(
        QuadaLixPaths paths,
        VaultDatabase vaultDatabase,
        VaultKeyService vaultKeyService,
        RecoveryCodeService recoveryCodeService,
        ILogger<BackupRestoreService> logger,
        Func<string, long> availableFreeSpace,
        Action<string>? testPhaseHook,
        Func<string, string>? volumeIdentity,
        MaintenanceOperationGate maintenanceGate)
    {
        _paths = paths;
        _vaultDatabase = vaultDatabase;
        _vaultKeyService = vaultKeyService;
        _recoveryCodeService = recoveryCodeService;
        _logger = logger;
        _availableFreeSpace = availableFreeSpace;
        _testPhaseHook = testPhaseHook;
        // When no identity function is given, the Windows volume GUID lookup is used, which falls
        // back to the path root on other systems.
        _volumeIdentity = volumeIdentity ?? GetWindowsVolumeIdentity;
        _maintenanceGate = maintenanceGate;
    }

    /// <summary>
    /// Unsynchronized snapshot: a prepare or apply running at the same time can change the answer
    /// right after it is read.
    /// </summary>
    public bool HasPreparedRestore => Volatile.Read(ref _pending) is not null;

    /// <summary>
    /// Builds a complete staged data set and a "prepared" marker, but leaves the live files
    /// untouched until ApplyPreparedAfterShutdownAsync runs. On success the maintenance lease stays
    /// held through _pending; on failure the work directory is deleted and the lease is disposed.
    /// </summary>
    public async Task<BackupRestorePreparationResult> PrepareAsync(
        string sourcePath,
        string passphrase,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(passphrase);

        // Normalizes the path before the existence and extension checks, and the full path is what
        // the result and the log report.
        sourcePath = Path.GetFullPath(sourcePath);
        if (!File.Exists(sourcePath))
            throw new FileNotFoundException("The selected PelriTo backup does not exist.", sourcePath);
        // The extension is compared case-insensitively, so "BACKUP.MVBACKUP" passes when
        // FileExtension is ".mvbackup".
        if (!string.Equals(Path.GetExtension(sourcePath), DailyAutoBackup.FileExtension, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Portable restores require a .mvbackup file.", nameof(sourcePath));
        cancellationToken.ThrowIfCancellationRequested();
        // The lease is entered before the semaphore, so a cancelled wait still reaches the outer
        // finally, which disposes it.
        var maintenanceLease = _maintenanceGate.Enter(
            MaintenanceOperationKind.Restore,
            MaintenanceOperationPhase.Running);
        // Stays false until _pending holds the prepared restore; any earlier exit disposes the
        // lease in the outer finally.
        var retainMaintenanceLease = false;
        var restoreGateAcquired = false;

        try
        {
            await _gate.WaitAsync(cancellationToken);
            restoreGateAcquired = true;
            // A second prepare is rejected rather than replacing the first, because the first one
            // owns the lease and a work directory.
            if (Volatile.Read(ref _pending) is not null)
                throw new InvalidOperationException("A restore is already prepared and awaiting application shutdown.");

            // Runs before any work directory exists, so a wrong passphrase or bad container leaves
            // nothing on disk to clean up.
            await BackupExportService.ValidateContainerAsync(sourcePath, passphrase, cancellationToken);

            // Formatted as 32 hex digits with no dashes; ReadMarkerAsync later requires the
            // marker's id to parse in this form and to equal the directory name.
            var transactionId = Guid.NewGuid().ToString("N");
            var workRoot = Path.Combine(_paths.RestoreWorkRootPath, transactionId);
            var stagingRoot = Path.Combine(workRoot, "staging");
            var safetyRoot = Path.Combine(workRoot, "safety");
            // Checked before anything is created, since promotion and rollback rely on File.Move
            // being a rename within one volume; the work root may not exist yet, and the identity
            // lookup walks up to an existing ancestor.
            EnsureSameVolume(_paths, workRoot, _volumeIdentity);
            Directory.CreateDirectory(stagingRoot);

            // Declared outside the try so the finally can zero the key on every path, including
            // the failure paths after extraction.
            byte[]? portableKey = null;
            try
            {
                var extraction = await ExtractAuthenticatedPayloadAsync(
                    sourcePath,
                    passphrase,
                    stagingRoot,
                    cancellationToken);
                portableKey = extraction.PortableVaultKey;

                // The VaultKeyMaterial gets its own copy of the bytes, because portableKey is
                // still needed after the using block for the envelope and the recovery file.
                using (var vaultKey = new VaultKeyMaterial(portableKey.ToArray(), created: false))
                    await VaultDatabase.PrepareRestoreCandidateAsync(
                        Path.Combine(stagingRoot, "QuadaLix.vault.db"),
                        vaultKey,
                        cancellationToken);

                await _vaultKeyService.CreateRestoredEnvelopeAsync(
                    Path.Combine(stagingRoot, "QuadaLix.vault.key.dpapi.json"),
                    portableKey,
                    cancellationToken);

                // Whatever recovery file the archive staged is deleted, and a new one is written
                // from the portable key and the restore passphrase.
                var recoveryPath = Path.Combine(stagingRoot, "QuadaLix.vault.recovery.json");
                if (File.Exists(recoveryPath))
                    File.Delete(recoveryPath);
                _recoveryCodeService.StoreTypedAt(recoveryPath, portableKey, passphrase, replaceExisting: true);

                var result = new BackupRestorePreparationResult(
                    sourcePath,
                    extraction.CreatedAtUtc,
                    extraction.EntryCount,
                    extraction.PayloadBytes);
                var prepared = new PreparedRestore(
                    transactionId,
                    workRoot,
                    stagingRoot,
                    safetyRoot,
                    result,
                    maintenanceLease);
                // The marker is written before _pending is published; if it fails, the catch below
                // deletes the whole work root and no restore is left pending.
                await WriteMarkerAsync(prepared, PreparedPhase, cancellationToken);
                maintenanceLease.SetPhase(MaintenanceOperationPhase.Prepared);
                // Publishing last means HasPreparedRestore never reports a restore whose marker or
                // staging is incomplete.
                Volatile.Write(ref _pending, prepared);
                retainMaintenanceLease = true;

                _logger.LogInformation(
                    "Portable restore prepared. TransactionId={TransactionId} SourcePath={SourcePath} Entries={EntryCount} PayloadBytes={PayloadBytes}",
                    transactionId,
                    sourcePath,
                    result.PayloadEntryCount,
                    result.PayloadBytes);
                return result;
            }
            catch
            {
                // A cleanup failure is only logged, so the original exception is the one rethrown
                // to the caller.
                try
                {
                    DeleteOwnedWorkDirectory(workRoot, _paths.RestoreWorkRootPath);
                }
                catch (Exception deleteException)
                {
                    _logger.LogWarning(deleteException,
                        "Prepared restore staging cleanup failed. WorkRoot={WorkRoot}", workRoot);
                }
                throw;
            }
            finally
            {
                // Runs on success too: once the envelope and the recovery file are written, the
                // raw key bytes are no longer needed.
                if (portableKey is not null)
                    CryptographicOperations.ZeroMemory(portableKey);
            }
        }
        finally
        {
            // The flag keeps a cancelled WaitAsync, which never acquired the semaphore, from
            // releasing it.
            if (restoreGateAcquired)
                _gate.Release();
            if (!retainMaintenanceLease)
                maintenanceLease.Dispose();
        }
    }

    /// <summary>
    /// Returns null when nothing is prepared. Otherwise it either returns "restored" with restart
    /// validation pending, or throws BackupRestoreApplyException saying whether promotion began and
    /// whether rollback completed. In every case where a restore was pending, _pending is cleared
    /// and the lease is disposed, so a failed apply needs a new prepare.
    /// </summary>
    public async Task<BackupRestoreApplyResult?> ApplyPreparedAfterShutdownAsync(
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        PreparedRestore? prepared = null;
        var releaseMaintenanceLease = false;
        try
        {
            prepared = Volatile.Read(ref _pending);
            if (prepared is null)
                return null;
            // The lease phase changes before the safety backup, so it reports Applying even if the
            // apply fails before promotion.
            prepared.MaintenanceLease.SetPhase(MaintenanceOperationPhase.Applying);

            // Decides the failure path: before the "promoting" marker exists no live file has
            // moved, so cleanup only deletes the work root.
            var promotionStarted = false;
            try
            {
                // With no current Vault files, the safety backup records only a non-secret
                // absence marker so rollback can return to the empty state.
                if (DestinationHasNoVaultFiles())
                {
                    await CreateAndValidateSafetyBackupAsync(prepared, null, copyVaultCiphertext: false, cancellationToken);
                }
                else
                {
                    // Chooses how the current database is saved: as raw files when a
                    // Hello-protected key is not unlocked in this session, otherwise as a snapshot
                    // made with the unlocked key.
                    var copyHelloCiphertext = await LiveHelloVaultMustBeCopiedAsCiphertextAsync(cancellationToken);
                    if (copyHelloCiphertext)
                    {
                        await CreateAndValidateSafetyBackupAsync(prepared, null, copyVaultCiphertext: true, cancellationToken);
                    }
                    else
                    {
                        // The key lease is disposed right after the snapshot, before the ready
                        // session is dropped for promotion.
                        using (var currentVaultKey = await _vaultDatabase.AcquireReadyKeyAsync(cancellationToken))
                            await CreateAndValidateSafetyBackupAsync(prepared, currentVaultKey.Key, copyVaultCiphertext: false, cancellationToken);
                    }
                }

                // Written before the first live file moves, so a crash from here on is seen at
                // startup as "promoting" and rolled back.
                await WriteMarkerAsync(prepared, PromotingPhase, cancellationToken);
                promotionStarted = true;
                _testPhaseHook?.Invoke("before_promotion");

                // Closes the open session and the pooled SQLite connections so no handle keeps the
                // database or its sidecars from being renamed.
                _vaultDatabase.DropReadySession();
                SqliteConnection.ClearAllPools();
                PromoteStagedData(prepared, _paths);

                _testPhaseHook?.Invoke("after_promotion");
                // Opens the promoted files with the key read from the promoted envelope; a failure
                // here goes to the catch, which rolls back.
                await ValidateActiveDataAsync(_paths, _vaultKeyService, cancellationToken);
                _testPhaseHook?.Invoke("after_validation");

                // The work root, with its prior and safety files, is kept; startup recovery either
                // confirms this phase or rolls it back.
                await WriteMarkerAsync(prepared, AwaitingRestartValidationPhase, cancellationToken);
                // Clearing _pending here means a second apply call returns null instead of
                // promoting again.
                Volatile.Write(ref _pending, null);
                releaseMaintenanceLease = true;
                _logger.LogInformation(
                    "Portable restore promoted. TransactionId={TransactionId} RestartValidationPending=true",
                    prepared.TransactionId);
                return new BackupRestoreApplyResult("restored", prepared.TransactionId, true);
            }
            catch (Exception exception)
            {
                // Rollback is attempted only when promotion began; a rollback failure is kept so
                // that both exceptions can be reported together.
                var rollbackCompleted = false;
                Exception? rollbackFailure = null;
                Exception? cleanupException = null;
                try
                {
                    if (promotionStarted)
                    {
                        // The marker changes first, so a crash in the middle of rollback is
                        // resumed as a rollback at startup.
                        await WriteMarkerAsync(prepared, RollbackInProgressPhase, cancellationToken);
                        SqliteConnection.ClearAllPools();
                        RollbackPromotedData(prepared.WorkRoot, _paths);
                        await WriteMarkerAsync(prepared, RolledBackPhase, cancellationToken);
                        rollbackCompleted = true;
                    }
                }
                catch (Exception rollbackException)
                {
                    rollbackFailure = rollbackException;
                }
                finally
                {
                    // After a completed rollback the work root is retired; after a failed rollback
                    // it is left in place as recovery material; if promotion never began it is
                    // simply deleted.
                    cleanupException = rollbackCompleted
                        ? TryRetireTerminalWorkDirectory(prepared.WorkRoot, _paths.RestoreWorkRootPath, _logger, "rolled-back restore")
                        : promotionStarted
                            ? null
                            : TryDeleteOwnedWorkDirectory(prepared.WorkRoot, _paths.RestoreWorkRootPath, _logger, "post-failure restore");
                    // Cleared on every failure path, so the staged data is not applied again
                    // without a new prepare.
                    Volatile.Write(ref _pending, null);
                    releaseMaintenanceLease = true;
                }

                // When rollback itself failed, both the original and the rollback exception are
                // wrapped together, and rollbackCompleted is reported as false.
                if (rollbackFailure is not null)
                    throw new BackupRestoreApplyException(
                        "Restore promotion failed and automatic recovery did not complete. PelriTo will preserve the recovery material for manual review.",
                        new AggregateException(exception, rollbackFailure),
                        promotionStarted,
                        rollbackCompleted: false,
                        cleanupWarning: cleanupException?.Message);

                // The message depends only on whether promotion began; for this path, rollback
                // either completed or was not needed.
                throw new BackupRestoreApplyException(
                    promotionStarted
                        ? "Restore promotion failed. The previous PelriTo data was restored."
                        : "Restore was not applied. Current PelriTo data is unchanged.",
                    exception,
                    promotionStarted,
                    rollbackCompleted,
                    cleanupException?.Message);
            }
        }
        finally
        {
            // prepared is null only when the method returned early with nothing pending, and that
            // lease is not this method's to dispose.
            if (releaseMaintenanceLease && prepared is not null)
                prepared.MaintenanceLease.Dispose();
            _gate.Release();
        }
    }

    /// <summary>
    /// Handles every transaction directory left under the restore root at startup and returns only
    /// the status of the last one handled, in ordinal order of directory name. Returns "none" when
    /// the root or any transaction is missing, and "manual_recovery_required" when the directories
    /// cannot be listed.
    /// </summary>
    internal static async Task<RestoreStartupRecoveryResult> RecoverInterruptedAsync(
        QuadaLixPaths paths,
        CancellationToken cancellationToken = default)
    {
        var restoreRoot = paths.RestoreWorkRootPath;
        if (!Directory.Exists(restoreRoot))
            return new RestoreStartupRecoveryResult("none", null, null);

        try
        {
            // Retired roots are purged first; an IO or access error here stops recovery without
            // touching any transaction directory.
            TryDeleteRetiredWorkRoots(restoreRoot);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new RestoreStartupRecoveryResult(
                "manual_recovery_required",
                null,
                $"PelriTo could not inspect retired restore recovery material: {ex.Message}");
        }

        string[] transactions;
        try
        {
            // "quarantine" and "cleanup" hold material that has already been set aside, so only
            // the remaining subdirectories are treated as transactions.
            transactions = Directory.EnumerateDirectories(restoreRoot)
                .Where(path =>
                    !string.Equals(Path.GetFileName(path), "quarantine", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(Path.GetFileName(path), "cleanup", StringComparison.OrdinalIgnoreCase))
                .OrderBy(static path => path, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new RestoreStartupRecoveryResult(
                "manual_recovery_required",
                null,
                $"PelriTo could not inspect interrupted restore material: {ex.Message}");
        }
        // Overwritten on each pass, so with two transactions the caller sees only the status of
        // the one whose directory name sorts last.
        var latest = new RestoreStartupRecoveryResult("none", null, null);
        foreach (var workRoot in transactions)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A missing or invalid marker means the phase is unknown, so the directory is moved to
            // quarantine rather than deleted or rolled back.
            var marker = await ReadMarkerAsync(workRoot, cancellationToken);
            if (marker is null)
            {
                latest = QuarantineOwnedWorkDirectory(workRoot, restoreRoot, "Restore transaction marker is missing or invalid.");
                continue;
            }

            // A prepared transaction never touched live data, so discarding its staging is enough.
            if (string.Equals(marker.Phase, PreparedPhase, StringComparison.Ordinal))
            {
                var cleanupException = TryDeleteOwnedWorkDirectory(workRoot, restoreRoot, null, "prepared restore");
                latest = new RestoreStartupRecoveryResult(
                    cleanupException is null ? "prepared_discarded" : "prepared_cleanup_pending",
                    marker.TransactionId,
                    cleanupException?.Message);
                continue;
            }

            // Terminal phases need no data work; only their work roots are retired.
            if (string.Equals(marker.Phase, ValidatedPhase, StringComparison.Ordinal)
                || string.Equals(marker.Phase, RolledBackPhase, StringComparison.Ordinal))
            {
                var cleanupException = TryRetireTerminalWorkDirectory(workRoot, restoreRoot, null, "terminal restore");
                latest = new RestoreStartupRecoveryResult(
                    string.Equals(marker.Phase, ValidatedPhase, StringComparison.Ordinal)
                        ? (cleanupException is null ? "restart_validated" : "restart_validated_cleanup_pending")
                        : (cleanupException is null ? RolledBackPhase : "rolled_back_cleanup_pending"),
                    marker.TransactionId,
                    cleanupException?.Message);
                continue;
            }

            // A crash during promotion or during rollback is handled the same way, by running
            // rollback from the prior and safety material.
            if (string.Equals(marker.Phase, PromotingPhase, StringComparison.Ordinal)
                || string.Equals(marker.Phase, RollbackInProgressPhase, StringComparison.Ordinal))
            {
                latest = await RollbackInterruptedAsync(
                    workRoot,
                    marker,
                    paths,
                    "rolled_back_interrupted_promotion",
                    warning: null,
                    cancellationToken);
                continue;
            }

            // Phases not matched above are left in place and do not change the result.
            if (!string.Equals(marker.Phase, AwaitingRestartValidationPhase, StringComparison.Ordinal))
                continue;

            // A fresh key service is built from the paths, because this static path has no
            // instance service to use.
            var keyService = new VaultKeyService(paths.Files);
            try
            {
                await ValidateActiveDataAsync(paths, keyService, cancellationToken);
                // "validated" is recorded before retiring, so if retiring fails the next startup
                // only retires again and does not revalidate.
                await WriteMarkerAsync(workRoot, marker.TransactionId, ValidatedPhase, cancellationToken);
                var cleanupException = TryRetireTerminalWorkDirectory(workRoot, restoreRoot, null, "validated restore");
                latest = new RestoreStartupRecoveryResult(
                    cleanupException is null ? "restart_validated" : "restart_validated_cleanup_pending",
                    marker.TransactionId,
                    cleanupException?.Message);
            }
            catch (Exception exception)
            {
                // The validation error is passed as a warning; RollbackInterruptedAsync reports it
                // unless a cleanup error replaces it.
                latest = await RollbackInterruptedAsync(
                    workRoot,
                    marker,
                    paths,
                    "rolled_back_failed_restart_validation",
                    exception.Message,
                    cancellationToken);
            }
        }

        return latest;
    }

    /// <summary>
    /// Runs a startup rollback and maps the outcome: success gives successStatus, success with a
    /// failed retirement gives "rolled_back_cleanup_pending", and any exception quarantines the
    /// work root.
    /// </summary>
    private static async Task<RestoreStartupRecoveryResult> RollbackInterruptedAsync(
        string workRoot,
        RestoreTransactionMarker marker,
        QuadaLixPaths paths,
        string successStatus,
        string? warning,
        CancellationToken cancellationToken)
    {
        try
        {
            await WriteMarkerAsync(workRoot, marker.TransactionId, RollbackInProgressPhase, cancellationToken);
            SqliteConnection.ClearAllPools();
            RollbackPromotedData(workRoot, paths);
            await WriteMarkerAsync(workRoot, marker.TransactionId, RolledBackPhase, cancellationToken);
            // A cleanup error message takes precedence over the passed warning in the result.
            var cleanupException = TryRetireTerminalWorkDirectory(workRoot, paths.RestoreWorkRootPath, null, "rolled-back restore");
            return new RestoreStartupRecoveryResult(
                cleanupException is null ? successStatus : "rolled_back_cleanup_pending",
                marker.TransactionId,
                cleanupException?.Message ?? warning);
        }
        catch (Exception ex)
        {
            return QuarantineOwnedWorkDirectory(
                workRoot,
                paths.RestoreWorkRootPath,
                $"Automatic restore recovery could not complete: {ex.Message}");
        }
    }

    /// <summary>
    /// Runs decryption and tar extraction at the same time over one in-memory pipe, so the
    /// plaintext payload is never written whole to disk. Each side completes its pipe end with its
    /// own failure, which makes the other side stop.
    /// </summary>
    private async Task<RestoreExtractionResult> ExtractAuthenticatedPayloadAsync(
        string sourcePath,
        string passphrase,
        string stagingRoot,
        CancellationToken cancellationToken)
    {
        // The writer pauses once 2 MiB is unread and resumes below 1 MiB, which bounds the
        // buffered plaintext; -1 keeps the default segment size.
        var pipe = new Pipe(new PipeOptions(
            pauseWriterThreshold: 2L * 1024 * 1024,
            resumeWriterThreshold: 1L * 1024 * 1024,
            minimumSegmentSize: -1,
            useSynchronizationContext: true));
        // Both tasks start before either is awaited; awaiting them one after the other would stall
        // once the pipe filled past the pause threshold.
        var decryption = DecryptToPipeAsync(pipe.Writer, sourcePath, passphrase, cancellationToken);
        var extract = ExtractTarFromPipeAsync(pipe.Reader, stagingRoot, cancellationToken);
        try
        {
            await Task.WhenAll(decryption, extract);
            // extract has already finished at this point, so this only unwraps its result.
            return await extract;
        }
        catch
        {
            // Extraction can finish with the key in hand while decryption still fails afterwards;
            // the key is zeroed before the error is rethrown.
            if (extract.Status == TaskStatus.RanToCompletion)
                CryptographicOperations.ZeroMemory(extract.Result.PortableVaultKey);
            throw;
        }
    }

    /// <summary>
    /// Streams decrypted container bytes into the pipe and returns the container info, which the
    /// caller does not use.
    /// </summary>
    private static async Task<BackupContainerInfo> DecryptToPipeAsync(
        PipeWriter writer,
        string sourcePath,
        string passphrase,
        CancellationToken cancellationToken)
    {
        Exception? failure = null;
        try
        {
            // The stream wrapper leaves the writer open so the finally can complete it with the
            // failure, if any.
            using var output = writer.AsStream(leaveOpen: true);
            return await BackupContainerV1.DecryptFileToStreamAsync(
                sourcePath,
                output,
                passphrase,
                cancellationToken);
        }
        catch (Exception ex)
        {
            failure = ex;
            throw;
        }
        finally
        {
            // Completing with the exception makes the reader side raise it, instead of seeing a
            // normal end of stream partway through the tar.
            await writer.CompleteAsync(failure);
        }
    }

    /// <summary>
    /// Reads the tar strictly in manifest order: manifest.json first, then one regular file per
    /// descriptor with the exact same name, then nothing more. The vault key is kept in memory and
    /// returned; every other entry is hashed and written into staging under a fixed name.
    /// </summary>
    private async Task<RestoreExtractionResult> ExtractTarFromPipeAsync(
        PipeReader reader,
        string stagingRoot,
        CancellationToken cancellationToken)
    {
        Exception? failure = null;
        byte[]? portableKey = null;
        try
        {
            using var input = reader.AsStream(leaveOpen: true);
            await using var tar = new TarReader(input, leaveOpen: true);
            // copyData: false reads each entry's data straight from the pipe, so each entry must
            // be consumed before the next one is requested.
            var manifestEntry = await tar.GetNextEntryAsync(copyData: false, cancellationToken);
            if (manifestEntry is null
                || manifestEntry.EntryType != TarEntryType.RegularFile
                || !string.Equals(manifestEntry.Name, "manifest.json", StringComparison.Ordinal))
            {
                throw new InvalidOperationException("The backup payload does not begin with manifest.json.");
            }

            var manifestBytes = await ReadEntryBytesAsync(manifestEntry, MaxManifestBytes, cancellationToken);
            var manifestValue = ParseManifest(manifestBytes);
            var createdAtUtc = manifestValue.CreatedAtUtc;
            var descriptors = manifestValue.Entries;
            var payloadBytes = manifestValue.PayloadBytes;
            // Checked after the manifest gives the payload size, but before any entry is written
            // to disk.
            EnsureRestoreSpace(payloadBytes);
            foreach (var descriptor in descriptors)
            {
                var entry = await tar.GetNextEntryAsync(copyData: false, cancellationToken);
                if (entry is null
                    || entry.EntryType != TarEntryType.RegularFile
                    || !string.Equals(entry.Name, descriptor.Path, StringComparison.Ordinal))
                {
                    throw new InvalidOperationException("The backup payload does not match manifest entry: " + descriptor.Path);
                }

                // The key entry is never written to staging; its raw bytes become the portable key
                // returned to the caller.
                if (string.Equals(descriptor.Path, "keys/vault.key", StringComparison.Ordinal))
                {
                    portableKey = await ReadEntryBytesAsync(entry, VaultKeyService.VaultKeyByteCount, cancellationToken);
                    // Size and hash are checked against the manifest; the length check below then
                    // rejects a key shorter than VaultKeyByteCount, since longer ones were refused
                    // when read.
                    VerifyContent(descriptor, portableKey.Length, Convert.ToHexString(SHA256.HashData(portableKey)));
                    if (portableKey.Length != VaultKeyService.VaultKeyByteCount)
                        throw new InvalidOperationException("The portable Vault key does not have the required size.");
                    continue;
                }

                // Only the three known archive paths map to staging files; any other descriptor
                // path fails here.
                var destination = ResolveStagedPath(stagingRoot, descriptor.Path);
                await ExtractFileAsync(entry, descriptor, destination, cancellationToken);
            }

            // Trailing entries fail the restore even when every listed entry matched.
            if (await tar.GetNextEntryAsync(copyData: false, cancellationToken) is not null)
                throw new InvalidOperationException("The backup payload contains entries not listed in its manifest.");
            if (portableKey is null)
                throw new InvalidOperationException("The backup payload does not contain its portable Vault key.");

            return new RestoreExtractionResult(createdAtUtc, descriptors.Count, payloadBytes, portableKey);
        }
        catch (Exception ex)
        {
            // Recording the failure makes CompleteAsync tell the decrypting writer to stop.
            failure = ex;
            if (portableKey is not null)
                CryptographicOperations.ZeroMemory(portableKey);
            throw;
        }
        finally
        {
            await reader.CompleteAsync(failure);
        }
    }

    /// <summary>
    /// Copies the parsed manifest entries into an array of RestoreManifestEntry records holding
    /// only path, size and hash.
    /// </summary>
    private static (string CreatedAtUtc, IReadOnlyList<RestoreManifestEntry> Entries, long PayloadBytes) ParseManifest(byte[] manifestBytes)
    {
        var manifest = BackupPayloadManifestV1.Parse(manifestBytes);
        return (
            manifest.CreatedAtUtc,
            manifest.Entries.Select(entry => new RestoreManifestEntry(entry.Path, entry.Size, entry.Sha256)).ToArray(),
            manifest.PayloadBytes);
    }

    /// <summary>
    /// Requires room for the payload, the current durable files and the margin together. For
    /// example, a 100 MiB payload with 50 MiB of live data needs 214 MiB, which is 224,395,264
    /// bytes. The checked sum throws on overflow.
    /// </summary>
    private void EnsureRestoreSpace(long payloadBytes)
    {
        var activeBytes = GetDurableDataSize(_paths);
        var required = checked(payloadBytes + activeBytes + FreeSpaceMarginBytes);
        var available = _availableFreeSpace(_paths.RestoreWorkRootPath);
        if (available < required)
            throw new IOException($"Restore requires approximately {required:N0} free bytes, but only {available:N0} are available.");
    }

    private static async Task ExtractFileAsync(
        TarEntry entry,
        RestoreManifestEntry descriptor,
        string destinationPath,
        CancellationToken cancellationToken)
    {
        // A null DataStream is accepted only for a zero-length entry; that leaves the loop unrun
        // and writes an empty file.
        var content = entry.DataStream;
        if (entry.Length < 0 || (entry.Length > 0 && content is null))
            throw new InvalidOperationException("The backup payload entry has no readable content: " + entry.Name);

        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
        // A unique ".partial" name opened with CreateNew means a partial write never occupies the
        // final path.
        var temporaryPath = $"{destinationPath}.{Guid.NewGuid():N}.partial";
        var buffer = new byte[CopyBufferBytes];
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long total = 0;
        try
        {
            using (var output = new FileStream(
                             temporaryPath,
                             FileMode.CreateNew,
                             FileAccess.Write,
                             FileShare.None,
                             CopyBufferBytes,
                             FileOptions.WriteThrough | FileOptions.Asynchronous))
            {
                // The running total is compared with the manifest size before each write, so an
                // oversized entry stops after at most one extra buffer.
                while (content is not null)
                {
                    var read = await content.ReadAsync(buffer.AsMemory(), cancellationToken);
                    if (read == 0)
                        break;
                    total = checked(total + read);
                    if (total > descriptor.Size)
                        throw new InvalidOperationException("The backup payload size exceeds its manifest: " + descriptor.Path);
                    hash.AppendData(buffer, 0, read);
                    await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                }
                // The managed buffer is flushed first and then the OS cache is flushed to disk,
                // before the hash is checked and the file renamed.
                await output.FlushAsync(cancellationToken);
                output.Flush(flushToDisk: true);
            }

            // The rename happens only after the size and hash match; overwrite: false makes a
            // second entry that maps to the same staged name fail.
            VerifyContent(descriptor, total, Convert.ToHexString(hash.GetHashAndReset()));
            File.Move(temporaryPath, destinationPath, overwrite: false);
        }
        finally
        {
            // The buffer held decrypted bytes and is zeroed; the temp file still exists only if a
            // step failed before the rename.
            CryptographicOperations.ZeroMemory(buffer);
            if (File.Exists(temporaryPath))
                File.Delete(temporaryPath);
        }
    }

    /// <summary>
    /// The actual hash comes from Convert.ToHexString, which writes uppercase hex, and is compared
    /// ordinally, so descriptor hashes must use the same form. A size mismatch fails even when the
    /// hash matches.
    /// </summary>
    private static void VerifyContent(RestoreManifestEntry descriptor, long actualSize, string actualSha256)
    {
        if (actualSize != descriptor.Size
            || !string.Equals(actualSha256, descriptor.Sha256, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("The backup payload checksum does not match: " + descriptor.Path);
        }
    }

    /// <summary>
    /// True only when both the database and the key file are missing; a database without a key, or
    /// a key without a database, counts as existing data.
    /// </summary>
    private bool DestinationHasNoVaultFiles()
        => !File.Exists(_paths.DatabasePath) && !File.Exists(_paths.KeyPath);

    /// <summary>
    /// True when no session key is held, a key file exists, and its envelope says Hello protection;
    /// the database is then saved as raw encrypted files instead of a snapshot.
    /// </summary>
    private async Task<bool> LiveHelloVaultMustBeCopiedAsCiphertextAsync(CancellationToken cancellationToken)
    {
        if (_vaultDatabase.HasHeldSessionKey || !File.Exists(_paths.KeyPath))
            return false;

        var metadata = await _vaultKeyService.ReadEnvelopeMetadataAsync(cancellationToken);
        return string.Equals(
            metadata.Protection,
            HelloVaultKeyProtector.HelloProtectionName,
            StringComparison.Ordinal);
    }

    /// <summary>
    /// Saves the current state into the safety directory in one of three forms: an unlocked
    /// snapshot, a raw copy of the database and its sidecars, or the empty absence file. The key
    /// and recovery files are copied in every case when they exist.
    /// </summary>
    private async Task CreateAndValidateSafetyBackupAsync(
        PreparedRestore prepared,
        VaultKeyMaterial? currentVaultKey,
        bool copyVaultCiphertext,
        CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(prepared.SafetyRoot);
        if (currentVaultKey is not null)
        {
            // The snapshot is made through the vault database using the current key, not by
            // copying files.
            await _vaultDatabase.CreateBackupSnapshotAsync(
                Path.Combine(prepared.SafetyRoot, "QuadaLix.vault.db"),
                currentVaultKey,
                cancellationToken);
        }
        else if (copyVaultCiphertext)
        {
            // Raw copy of the main database file and any sidecars, so the set can still be opened
            // after a restore.
            CopySqliteFamilyIfPresent(_paths.DatabasePath, Path.Combine(prepared.SafetyRoot, "QuadaLix.vault.db"));
        }
        else
        {
            await File.WriteAllTextAsync(
                Path.Combine(prepared.SafetyRoot, VaultAbsentSafetyMarkerFileName),
                string.Empty,
                cancellationToken);
        }
        // CopyFileIfPresent opens the target with CreateNew, so an existing safety file causes a
        // failure instead of being overwritten.
        CopyFileIfPresent(_paths.KeyPath, Path.Combine(prepared.SafetyRoot, "QuadaLix.vault.key.dpapi.json"));
        CopyFileIfPresent(_paths.RecoveryPath, Path.Combine(prepared.SafetyRoot, "QuadaLix.vault.recovery.json"));

        // The snapshot is put through the same candidate preparation as the staged database before
        // any live file moves.
        if (currentVaultKey is not null)
        {
            await VaultDatabase.PrepareRestoreCandidateAsync(
                Path.Combine(prepared.SafetyRoot, "QuadaLix.vault.db"),
                currentVaultKey,
                cancellationToken);
        }

        _testPhaseHook?.Invoke("after_safety_backup");
    }

    /// <summary>
    /// Promotes the database, then the key envelope, then the recovery file. Each live file is
    /// moved into "prior", or an absence marker is written, and only then is the staged file
    /// renamed into the empty live path.
    /// </summary>
    private void PromoteStagedData(PreparedRestore prepared, QuadaLixPaths paths)
    {
        var priorRoot = Path.Combine(prepared.WorkRoot, "prior");
        Directory.CreateDirectory(priorRoot);
        PromoteSqliteFamily(
            Path.Combine(prepared.StagingRoot, "QuadaLix.vault.db"),
            paths.DatabasePath,
            Path.Combine(priorRoot, "QuadaLix.vault.db"),
            _testPhaseHook);
        PromoteFile(
            Path.Combine(prepared.StagingRoot, "QuadaLix.vault.key.dpapi.json"),
            paths.KeyPath,
            Path.Combine(priorRoot, "QuadaLix.vault.key.dpapi.json"),
            _testPhaseHook);
        PromoteFile(
            Path.Combine(prepared.StagingRoot, "QuadaLix.vault.recovery.json"),
            paths.RecoveryPath,
            Path.Combine(priorRoot, "QuadaLix.vault.recovery.json"),
            _testPhaseHook);
    }

    /// <summary>
    /// Reverses a promotion from "prior", moving whatever is live into "discarded"; it refuses to
    /// start when the safety directory holds neither a database copy nor the absence file.
    /// </summary>
    private static void RollbackPromotedData(string workRoot, QuadaLixPaths paths)
    {
        EnsureSafetyBackupPresent(workRoot);
        var priorRoot = Path.Combine(workRoot, "prior");
        var discardedRoot = Path.Combine(workRoot, "discarded");
        Directory.CreateDirectory(discardedRoot);
        // Restore the prior FDE envelope before reopening the prior SQLite database.
        RollbackFile(
            paths.RecoveryPath,
            Path.Combine(priorRoot, "QuadaLix.vault.recovery.json"),
            discardedRoot);
        RollbackFile(
            paths.KeyPath,
            Path.Combine(priorRoot, "QuadaLix.vault.key.dpapi.json"),
            discardedRoot);
        RollbackSqliteFamily(
            paths.DatabasePath,
            Path.Combine(priorRoot, "QuadaLix.vault.db"),
            discardedRoot);
    }

    private static void EnsureSafetyBackupPresent(string workRoot)
    {
        var safetyRoot = Path.Combine(workRoot, "safety");
        var hasVaultBackup = File.Exists(Path.Combine(safetyRoot, "QuadaLix.vault.db"));
        var recordsVaultAbsence = File.Exists(Path.Combine(safetyRoot, VaultAbsentSafetyMarkerFileName));
        if (!hasVaultBackup && !recordsVaultAbsence)
            throw new InvalidOperationException("The restore safety backup is incomplete; automatic recovery was not attempted.");
    }

    /// <summary>
    /// Sidecars are moved aside without absence markers, so rollback restores the sidecars that
    /// existed and creates none that did not.
    /// </summary>
    private static void PromoteSqliteFamily(string staged, string active, string prior, Action<string>? testPhaseHook)
    {
        MoveFileAside(active, prior, testPhaseHook);
        foreach (var suffix in SqliteSidecarSuffixes)
            MoveFileAside(active + suffix, prior + suffix, testPhaseHook, recordAbsence: false);
        MoveStagedFile(staged, active, testPhaseHook);
    }

    private static void PromoteFile(string staged, string active, string prior, Action<string>? testPhaseHook)
    {
        MoveFileAside(active, prior, testPhaseHook);
        MoveStagedFile(staged, active, testPhaseHook);
    }

    /// <summary>
    /// With neither a prior file nor an absence marker, promotion never reached this file, so the
    /// live one is left alone. With only the marker, the live database and sidecars are discarded,
    /// returning to the earlier absent state.
    /// </summary>
    private static void RollbackSqliteFamily(string active, string prior, string discardedRoot)
    {
        var hasPriorMain = File.Exists(prior);
        var hasPriorAbsenceMarker = File.Exists(AbsenceMarkerPath(prior));
        if (!hasPriorMain && !hasPriorAbsenceMarker)
            return;

        // Current sidecars are discarded along with the main file, so they are never paired with
        // the restored main file.
        MoveFileToDiscard(active, discardedRoot);
        foreach (var suffix in SqliteSidecarSuffixes)
            MoveFileToDiscard(active + suffix, discardedRoot);

        if (!hasPriorMain)
            return;

        // Promotion moves WAL/SHM aside with the main file. Keep rolling back
        // those companions too so an old backup cannot inherit an intervening sidecar.
        MoveOwnedFile(prior, active);
        foreach (var suffix in SqliteSidecarSuffixes)
            MoveOwnedFileIfPresent(prior + suffix, active + suffix);
    }

    /// <summary>
    /// Same three cases as the database: nothing recorded means no change, a marker means the live
    /// file is discarded, a prior file means it is discarded and the prior file is moved back.
    /// </summary>
    private static void RollbackFile(string active, string prior, string discardedRoot)
    {
        var hasPriorFile = File.Exists(prior);
        if (!hasPriorFile && !File.Exists(AbsenceMarkerPath(prior)))
            return;

        MoveFileToDiscard(active, discardedRoot);
        if (hasPriorFile)
            MoveOwnedFile(prior, active);
    }
    /// <summary>
    /// Moves a live file into the prior path; when the file is missing, an absence marker is
    /// written if recordAbsence is set. Sidecar calls pass false.
    /// </summary>
    private static void MoveFileAside(string active, string prior, Action<string>? testPhaseHook, bool recordAbsence = true)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(prior)!);
        if (!File.Exists(active))
        {
            if (recordAbsence)
                WriteAbsenceMarker(prior);
            return;
        }

        // overwrite: false makes a leftover prior file stop promotion instead of being replaced.
        File.Move(active, prior, overwrite: false);
        testPhaseHook?.Invoke("after_move_aside_rename_" + Path.GetFileName(active));
    }

    private static void MoveStagedFile(string staged, string active, Action<string>? testPhaseHook)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(active)!);
        // Fails if the live path is occupied, which could only happen if it was recreated after
        // the move-aside step.
        File.Move(staged, active, overwrite: false);
        testPhaseHook?.Invoke("after_promote_rename_" + Path.GetFileName(active));
    }

    private static void MoveOwnedFile(string source, string destination)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        File.Move(source, destination, overwrite: false);
    }

    private static void MoveOwnedFileIfPresent(string source, string destination)
    {
        if (File.Exists(source))
            MoveOwnedFile(source, destination);
    }
    /// <summary>
    /// Keeps only the file name, so a file with the same name already in "discarded" makes the move
    /// throw.
    /// </summary>
    private static void MoveFileToDiscard(string source, string discardedRoot)
    {
        if (!File.Exists(source))
            return;

        var destination = Path.Combine(discardedRoot, Path.GetFileName(source));
        File.Move(source, destination, overwrite: false);
    }

    /// <summary>
    /// For example, ".../prior/QuadaLix.vault.db" gets the marker
    /// ".../prior/QuadaLix.vault.db.absent".
    /// </summary>
    private static string AbsenceMarkerPath(string priorPath) => priorPath + ".absent";

    private static void WriteAbsenceMarker(string priorPath)
    {
        // Record only the non-secret fact that this file family was absent. Its name,
        // length, and contents must never reveal portable key paths or envelope bytes.
        var path = AbsenceMarkerPath(priorPath);
        // CreateNew with an empty body: an existing marker makes this throw, and only the file's
        // existence carries meaning.
        using (var marker = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.WriteThrough))
        {
            marker.Flush(flushToDisk: true);
        }
    }

    /// <summary>
    /// Reads the required key through the given key service and opens the live database with it;
    /// any exception means the data set is unusable.
    /// </summary>
    private static async Task ValidateActiveDataAsync(QuadaLixPaths paths, VaultKeyService keyService, CancellationToken cancellationToken)
    {
        using var key = await keyService.ReadExistingRequiredAsync(cancellationToken);
        await VaultDatabase.ValidateExistingDatabaseAsync(paths.DatabasePath, key, cancellationToken);
    }

    private static async Task WriteMarkerAsync(PreparedRestore prepared, string phase, CancellationToken cancellationToken)
        => await WriteMarkerAsync(prepared.WorkRoot, prepared.TransactionId, phase, cancellationToken);

    /// <summary>
    /// The marker is written to a uniquely named temp file, flushed to disk, and then renamed over
    /// the old marker, so a reader finds either the whole old marker or the whole new one. The
    /// timestamp uses the round-trip "O" format.
    /// </summary>
    private static async Task WriteMarkerAsync(string workRoot, string transactionId, string phase, CancellationToken cancellationToken)
    {
        var marker = new RestoreTransactionMarker(1, transactionId, phase, DateTimeOffset.UtcNow.ToString("O"));
        var path = Path.Combine(workRoot, MarkerFileName);
        var temporaryPath = $"{path}.{Guid.NewGuid():N}.tmp";
        var json = JsonSerializer.Serialize(marker, MarkerJsonOptions);
        await WriteTextDurablyAsync(temporaryPath, json, cancellationToken);
        File.Move(temporaryPath, path, overwrite: true);
    }

    private static async Task WriteTextDurablyAsync(string path, string content, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // UTF-8 without a byte order mark; CreateNew below means this never overwrites an existing
        // file.
        var bytes = new UTF8Encoding(false).GetBytes(content);
        using var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024,
            FileOptions.WriteThrough | FileOptions.Asynchronous);
        await output.WriteAsync(bytes, cancellationToken);
        await output.FlushAsync(cancellationToken);
        output.Flush(flushToDisk: true);
    }

    /// <summary>
    /// Returns null when the marker is missing, unreadable or not valid JSON, has a format version
    /// other than 1, has an id that is not 32 hex digits, or has an id that does not match the
    /// directory name case-insensitively.
    /// </summary>
    private static async Task<RestoreTransactionMarker?> ReadMarkerAsync(string workRoot, CancellationToken cancellationToken)
    {
        var path = Path.Combine(workRoot, MarkerFileName);
        if (!File.Exists(path))
            return null;

        try
        {
            var json = await File.ReadAllTextAsync(path, cancellationToken);
            var marker = JsonSerializer.Deserialize<RestoreTransactionMarker>(json, MarkerJsonOptions);
            return marker?.FormatVersion == 1
                && Guid.TryParseExact(marker.TransactionId, "N", out _)
                && string.Equals(marker.TransactionId, Path.GetFileName(workRoot), StringComparison.OrdinalIgnoreCase)
                    ? marker
                    : null;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Maps each allowed archive path to a fixed file name in staging and rejects any other path.
    /// It also checks that the full path stays under the staging root.
    /// </summary>
    private static string ResolveStagedPath(string stagingRoot, string archivePath)
    {
        var relativePath = archivePath switch
        {
            "databases/QuadaLix.vault.db" => "QuadaLix.vault.db",
            "keys/vault.key" => "QuadaLix.vault.key.dpapi.json",
            "keys/vault.recovery.json" => "QuadaLix.vault.recovery.json",
            _ => throw new InvalidOperationException("The backup entry cannot be staged: " + archivePath)
        };
        var destination = Path.Combine(stagingRoot, relativePath);
        // The trailing separator stops a sibling such as "staging2" from passing the prefix test
        // for "staging".
        var root = Path.GetFullPath(stagingRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var resolved = Path.GetFullPath(destination);
        if (!resolved.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The backup entry resolves outside private staging: " + archivePath);
        return resolved;
    }

    /// <summary>
    /// Rejects entries with no data stream or with a declared length outside 0..maxBytes.
    /// ReadExactlyAsync then throws if the stream ends early.
    /// </summary>
    private static async Task<byte[]> ReadEntryBytesAsync(TarEntry entry, int maxBytes, CancellationToken cancellationToken)
    {
        if (entry.DataStream is null || entry.Length < 0 || entry.Length > maxBytes)
            throw new InvalidOperationException("The backup payload entry is missing or exceeds its size limit: " + entry.Name);
        var bytes = new byte[checked((int)entry.Length)];
        await entry.DataStream.ReadExactlyAsync(bytes, cancellationToken);
        return bytes;
    }

    /// <summary>
    /// Adds up the sizes of the live database, key and recovery files; sidecars are not counted.
    /// </summary>
    private static long GetDurableDataSize(QuadaLixPaths paths)
    {
        long total = 0;
        foreach (var path in new[] { paths.DatabasePath, paths.KeyPath, paths.RecoveryPath })
        {
            if (File.Exists(path))
                total = checked(total + new FileInfo(path).Length);
        }
        return total;
    }

    /// <summary>
    /// Reports the free space of the drive root that contains the path; a path with no root raises
    /// IOException.
    /// </summary>
    private static long GetAvailableFreeSpace(string path)
    {
        var full = Path.GetFullPath(path);
        var root = Path.GetPathRoot(full) ?? throw new IOException("The restore work path has no drive root.");
        return new DriveInfo(root).AvailableFreeSpace;
    }

    /// <summary>
    /// Compares the identities of the work root and the data root ordinally and case-insensitively;
    /// a mismatch stops preparation before staging is created.
    /// </summary>
    private static void EnsureSameVolume(QuadaLixPaths paths, string workRoot, Func<string, string> volumeIdentity)
    {
        // Atomic promotion depends on the kernel volume identity, not a drive letter or
        // directory junction string. Paths below can still cross junctions/symlinks, so
        // VolumeId is the invariant that makes File.Move atomic.
        var staging = volumeIdentity(workRoot);
        var active = volumeIdentity(paths.Root);
        if (!string.Equals(staging, active, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Restore staging and active QuadaLix data must be on the same Windows volume.");
    }

    /// <summary>
    /// Outside Windows this returns the path root. On Windows it gets the volume mount point of the
    /// nearest existing ancestor and then that volume's GUID name, so paths reached through
    /// different drive letters or mount points compare by volume.
    /// </summary>
    private static string GetWindowsVolumeIdentity(string path)
    {
        if (!OperatingSystem.IsWindows())
            return Path.GetPathRoot(Path.GetFullPath(path)) ?? throw new IOException("The restore path has no volume root.");

        var existing = FindExistingAncestor(path);
        // Sized for 32,768 characters, the longest extended-length Windows path.
        var mount = new StringBuilder(32_768);
        if (!GetVolumePathName(existing, mount, (uint)mount.Capacity))
            throw new IOException($"PelriTo could not determine the staging volume for restore (Win32 {Marshal.GetLastWin32Error()}).");

        // A volume GUID name is about 50 characters long, so 64 characters is enough.
        var identity = new StringBuilder(64);
        if (!GetVolumeNameForVolumeMountPoint(mount.ToString(), identity, (uint)identity.Capacity))
            throw new IOException($"PelriTo could not determine the active-data volume for restore (Win32 {Marshal.GetLastWin32Error()}).");

        return identity.ToString();
    }

    /// <summary>
    /// Walks up parent directories until a path exists; at a root, where the parent is empty or
    /// unchanged, it returns that root even if it does not exist.
    /// </summary>
    private static string FindExistingAncestor(string path)
    {
        var current = Path.GetFullPath(path);
        while (!Directory.Exists(current) && !File.Exists(current))
        {
            var parent = Path.GetDirectoryName(current);
            if (string.IsNullOrWhiteSpace(parent) || string.Equals(parent, current, StringComparison.OrdinalIgnoreCase))
                break;
            current = parent;
        }
        return current;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetVolumePathName(string fileName, StringBuilder volumePathName, uint bufferLength);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetVolumeNameForVolumeMountPoint(string volumeMountPoint, StringBuilder volumeName, uint bufferLength);

    private static void CopySqliteFamilyIfPresent(string sourceMain, string destinationMain)
    {
        CopyFileIfPresent(sourceMain, destinationMain);
        foreach (var suffix in SqliteSidecarSuffixes)
            CopyFileIfPresent(sourceMain + suffix, destinationMain + suffix);
    }

    /// <summary>
    /// Opens the source with read sharing only and the target with CreateNew, then flushes the copy
    /// to disk; a missing source is skipped with no error.
    /// </summary>
    private static void CopyFileIfPresent(string source, string destination)
    {
        if (!File.Exists(source))
            return;
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, CopyBufferBytes, FileOptions.SequentialScan);
        using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, CopyBufferBytes, FileOptions.WriteThrough);
        input.CopyTo(output, CopyBufferBytes);
        output.Flush(flushToDisk: true);
    }

    /// <summary>
    /// Removes a work directory only if its full path lies under the restore root, compared
    /// case-insensitively; an already missing directory is not an error.
    /// </summary>
    private static void DeleteOwnedWorkDirectory(string workRoot, string restoreRoot)
    {
        var rootPath = Path.GetFullPath(restoreRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        var target = Path.GetFullPath(workRoot);
        if (!target.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Refusing to remove restore work outside its owned root: " + target);
        if (Directory.Exists(target))
            Directory.Delete(target, recursive: true);
    }

    /// <summary>
    /// Returns the exception instead of throwing it, so callers can report a pending cleanup while
    /// keeping the restore result.
    /// </summary>
    private static Exception? TryDeleteOwnedWorkDirectory(
        string workRoot,
        string restoreRoot,
        ILogger? logger,
        string operation)
    {
        try
        {
            DeleteOwnedWorkDirectory(workRoot, restoreRoot);
            return null;
        }
        catch (Exception ex)
        {
            logger?.LogWarning(ex, "Owned restore cleanup failed after {RestoreOperation}. WorkRoot={WorkRoot}", operation, workRoot);
            return ex;
        }
    }

    /// <summary>
    /// First renames the work root to "cleanup/&lt;name&gt;-&lt;guid&gt;", so its marker leaves the
    /// set of transactions scanned at startup, and only then deletes it. A failed rename leaves the
    /// transaction in place; a failed delete leaves it for TryDeleteRetiredWorkRoots at the next
    /// startup. Returns null when the directory is already gone.
    /// </summary>
    private static Exception? TryRetireTerminalWorkDirectory(
        string workRoot,
        string restoreRoot,
        ILogger? logger,
        string operation)
    {
        if (!Directory.Exists(workRoot))
            return null;
        string retiredRoot;
        try
        {
            // The cleanup directory is skipped during startup recovery, so stale
            // markers moved there are never treated as restore transactions.
            var cleanupRoot = Path.Combine(restoreRoot, "cleanup");
            Directory.CreateDirectory(cleanupRoot);
            retiredRoot = Path.Combine(cleanupRoot, $"{Path.GetFileName(workRoot)}-{Guid.NewGuid():N}");
            Directory.Move(workRoot, retiredRoot);
        }
        catch (Exception ex)
        {
            logger?.LogWarning(ex, "Terminal restore cleanup could not retire {RestoreOperation}. WorkRoot={WorkRoot}", operation, workRoot);
            return ex;
        }

        try
        {
            Directory.Delete(retiredRoot, recursive: true);
            var cleanupRoot = Path.GetDirectoryName(retiredRoot)!;
            // The cleanup directory is removed only when this retirement left it empty.
            if (!Directory.EnumerateFileSystemEntries(cleanupRoot).Any())
                Directory.Delete(cleanupRoot);
            return null;
        }
        catch (Exception ex)
        {
            logger?.LogWarning(ex, "Retired terminal restore cleanup failed after {RestoreOperation}. RetiredRoot={RetiredRoot}", operation, retiredRoot);
            return ex;
        }
    }

    /// <summary>
    /// Deletes each retired directory on a best-effort basis and then removes an empty cleanup
    /// directory; only the enumeration or that final delete can throw to RecoverInterruptedAsync.
    /// </summary>
    private static void TryDeleteRetiredWorkRoots(string restoreRoot)
    {
        var cleanupRoot = Path.Combine(restoreRoot, "cleanup");
        if (!Directory.Exists(cleanupRoot))
            return;

        foreach (var retired in Directory.EnumerateDirectories(cleanupRoot))
        {
            try
            {
                Directory.Delete(retired, recursive: true);
            }
            catch (Exception)
            {
                // Leave bounded data-free recovery material for the next startup, without
                // letting a cleanup race look like a completed restore failure.
            }
        }

        if (!Directory.EnumerateFileSystemEntries(cleanupRoot).Any())
            Directory.Delete(cleanupRoot);
    }

    /// <summary>
    /// Moves the work root under "quarantine" with a unique suffix, so it is kept but not scanned
    /// again. It returns "manual_recovery_required" whether or not the move succeeds, adding the
    /// move error to the warning when it fails.
    /// </summary>
    private static RestoreStartupRecoveryResult QuarantineOwnedWorkDirectory(string workRoot, string restoreRoot, string warning)
    {
        var transactionId = Path.GetFileName(workRoot);
        try
        {
            var quarantineRoot = Path.Combine(restoreRoot, "quarantine");
            Directory.CreateDirectory(quarantineRoot);
            var destination = Path.Combine(quarantineRoot, $"{transactionId}-{Guid.NewGuid():N}");
            Directory.Move(workRoot, destination);
            return new RestoreStartupRecoveryResult("manual_recovery_required", transactionId, warning);
        }
        catch (Exception quarantineException)
        {
            return new RestoreStartupRecoveryResult(
                "manual_recovery_required",
                transactionId,
                warning + " Quarantine also failed: " + quarantineException.Message);
        }
    }
}
