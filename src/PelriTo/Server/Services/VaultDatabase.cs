/*
 * Opens, creates, migrates and validates an encrypted SQLite vault, and publishes its health as a
 * VaultHealthSnapshot that readers get through Snapshot. Whether the vault is new, partly created
 * or existing is decided from the database file, the key envelope file and a creation journal.
 * Each open builds its connection password from key material, which comes from a session key held
 * after a Windows Hello unwrap or from a fresh read by the key service, carried in ReadyKeyLease.
 * Initialization, creation and unlock share one gate, probes use a second, and a third guards the
 * one shared read-write connection handed out by lease. Failures become degraded or locked
 * snapshots, and those transitions also close the shared connection.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using PelriTo.Server.Services.Vault;
using QuadaLix;
using QuadaLix.Kernel;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PelriTo.Server.Services;

/// <summary>
/// Owns the encrypted SQLite3 Multiple Ciphers Vault connection, schema, key envelope, and
/// status transitions. Callers must not bypass this class with an ad hoc
/// SQLite connection or a second key retrieval path.
/// </summary>
internal sealed class VaultDatabase : IDisposable
{
    /// <summary>
    /// Pairs key material with a flag saying whether disposing the lease disposes the key. Leases
    /// over _sessionKey carry owns false, so a using block leaves the session key usable. Leases
    /// over a key freshly read from the key service carry owns true, so that copy is disposed when
    /// the block ends.
    /// </summary>
    internal readonly struct ReadyKeyLease : IDisposable
    {
        private readonly bool _owns;

        public ReadyKeyLease(VaultKeyMaterial key, bool owns)
        {
            Key = key;
            _owns = owns;
        }

        public VaultKeyMaterial Key { get; }

        public void Dispose()
        {
            if (_owns)
            {
                Key.Dispose();
            }
        }
    }

    /// <summary>
    /// Highest schema version accepted. ValidateOpenVaultAsync rejects a larger max(version) with
    /// VaultSchemaTooNewException, and runs the required-table check only when the version equals
    /// this value.
    /// </summary>
    public const int CurrentSchemaVersion = 10;
    public const string SchemaTooNewStatus = "vault_schema_too_new";
    /// <summary>
    /// Compared ordinally by IsLockedStatus, so RepairSearchProjectionAsync can tell a locked vault
    /// apart from a degraded one.
    /// </summary>
    public const string LockedStatus = "locked";
    internal const string LockedWarning = "Your Vault is locked and protected.";
    /// <summary>
    /// The exact value (ordinal comparison) that the database_kind row in vault_metadata must hold
    /// before a file is accepted as a vault.
    /// </summary>
    private const string DatabaseKind = "pelrito_vault";

    private readonly QuadaLixPaths _paths;
    private readonly VaultKeyService _keyService;
    /// <summary>
    /// Records that a creation is in progress, so that files left by an interrupted create are
    /// resumed as FirstCreation and not opened as Existing.
    /// </summary>
    private readonly VaultCreationJournal _creationJournal;
    private readonly ILogger<VaultDatabase> _logger;
    /// <summary>
    /// The shared read-write connection. It is read or replaced only while _readySessionGate is
    /// held, and it is handed to callers inside VaultReadyConnectionLease.
    /// </summary>
    private SqliteConnection? _readySession;
    /// <summary>
    /// Serializes InitializeAsync, CreateNewVaultAsync and UnlockAsync. ProbeAsync uses _probeGate
    /// instead, so a probe can run alongside an initialization.
    /// </summary>
    private readonly SemaphoreSlim _initializationGate = new(1, 1);
    private readonly SemaphoreSlim _probeGate = new(1, 1);
    /// <summary>
    /// Guards _readySession. OpenReadyConnectionAsync passes this gate to the lease it returns, so
    /// DropReadySession and the lock and degrade transitions wait while a lease is out.
    /// </summary>
    private readonly SemaphoreSlim _readySessionGate = new(1, 1);
    /// <summary>
    /// Replaced as a whole, with Volatile.Write, and read through Snapshot with Volatile.Read, so
    /// readers on other threads see a complete snapshot.
    /// </summary>
    private VaultHealthSnapshot _snapshot;
    /// <summary>
    /// Key kept after a Hello unwrap or an adoption. This class owns it: ReplaceSessionKey,
    /// ClearSessionKey and SetLocked dispose it.
    /// </summary>
    private VaultKeyMaterial? _sessionKey;
    /// <summary>
    /// Only while this is true and _sessionKey is non-null does TryLatchHelloLockedAsync stop
    /// forcing the locked state.
    /// </summary>
    private bool _helloUnwrapped;
    /// <summary>
    /// Set to 1 after the first ready open. While it is 0, ProbeAsync returns a not-ready snapshot
    /// unchanged and reads no key.
    /// </summary>
    private int _hasInitializedSuccessfully;
    /// <summary>
    /// Switched from 0 to 1 once by Interlocked.Exchange in Dispose; OpenReadyConnectionAsync
    /// checks it.
    /// </summary>
    private int _disposed;

    internal VaultDatabase(QuadaLixPaths paths, VaultKeyService keyService, ILogger<VaultDatabase> logger)
    {
        _paths = paths;
        _keyService = keyService;
        _creationJournal = new VaultCreationJournal(paths);
        _logger = logger;
        // The starting state before any initialization. CreateSnapshot reads the file system here,
        // so the file flags reflect the disk when the object is built.
        _snapshot = CreateSnapshot("not_initialized", ready: false, schemaVersion: null, cipher: null,
            warning: "The encrypted Vault has not been initialized.");
    }

    public string DatabasePath => _paths.DatabasePath;
    public string KeyEnvelopePath => _paths.KeyPath;

    public VaultHealthSnapshot Snapshot => Volatile.Read(ref _snapshot);

    /// <summary>
    /// Opens an existing vault or resumes a pending creation. If neither file exists it returns
    /// not_initialized and creates nothing. Key, schema and the listed I/O and SQLite failures come
    /// back as degraded snapshots, not as exceptions.
    /// </summary>
    public async Task<VaultHealthSnapshot> InitializeAsync(CancellationToken cancellationToken = default)
    {
        // If the token is canceled while waiting, WaitAsync throws before the try block, so no
        // Release runs for a gate that was never taken.
        await _initializationGate.WaitAsync(cancellationToken);
        try
        {
            return await InitializeCoreAsync(allowCreate: false, cancellationToken);
        }
        finally
        {
            _initializationGate.Release();
        }
    }

    /// <summary>
    /// The same path as InitializeAsync, but with allowCreate true, so a missing database and key
    /// produce a new key and a new database.
    /// </summary>
    internal async Task<VaultHealthSnapshot> CreateNewVaultAsync(CancellationToken cancellationToken = default)
    {
        await _initializationGate.WaitAsync(cancellationToken);
        try
        {
            return await InitializeCoreAsync(allowCreate: true, cancellationToken);
        }
        finally
        {
            _initializationGate.Release();
        }
    }

    /// <summary>
    /// Unwraps the Hello-wrapped key through protector, with hwnd passed to the unwrap, and keeps
    /// it as the session key. It then opens, migrates and validates the database and publishes
    /// ready. If the user cancels Hello, it returns the locked snapshot; the other listed failures
    /// lock the vault and rethrow.
    /// </summary>
    internal async Task<VaultHealthSnapshot> UnlockAsync(IVaultKeyProtector protector, nint hwnd,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(protector);

        await _initializationGate.WaitAsync(cancellationToken);
        try
        {
            // Already unlocked and ready: returns at once, so a second unlock call does not prompt
            // Hello again.
            if (_helloUnwrapped && Snapshot.Ready && _sessionKey is not null)
            {
                return Snapshot;
            }

            VaultKeyEnvelope envelope = await _keyService.ReadEnvelopeMetadataAsync(cancellationToken);
            // Only Hello envelopes are unlocked here. This exception is thrown outside the inner
            // try, so it propagates without changing the snapshot or the session key.
            if (!IsHelloLockedProtection(envelope.Protection))
            {
                throw new VaultKeyException("invalid_key_envelope",
                    "The Vault is not wrapped by Windows Hello.");
            }

            VaultKeyMaterial? acquired = null;
            try
            {
                // If this call throws, acquired is still null, so the finally block has nothing to
                // dispose.
                acquired = await _keyService.UnwrapExistingWithAsync(protector, hwnd, cancellationToken);
                ReplaceSessionKey(acquired);
                // The session lease is the sole owner; the acquisition holder must not
                // dispose the same physical key material afterward.
                acquired = null;
                // Set only after the key is installed, so _helloUnwrapped never stays true without
                // a session key. If the open below fails, every catch block resets it.
                _helloUnwrapped = true;
                return await OpenMigrateAndSetReadyAsync(_sessionKey, cancellationToken);
            }
            catch (VaultKeyException exception) when
                (string.Equals(exception.Reason, "hello_canceled", StringComparison.Ordinal))
            {
                // User cancellation is an expected outcome: the key is cleared and the locked
                // snapshot is returned without throwing.
                ClearSessionKey();
                _helloUnwrapped = false;
                return SetLocked();
            }
            catch (VaultKeyException)
            {
                ClearSessionKey();
                _helloUnwrapped = false;
                SetLocked();
                throw;
            }
            catch (Exception exception)
                when (exception is SqliteException
                                or InvalidOperationException
                                or IOException
                                or UnauthorizedAccessException)
            {
                // Database and I/O failures after a successful unwrap discard the key as well, so
                // a key that cannot open the vault is not kept for later leases.
                ClearSessionKey();
                _helloUnwrapped = false;
                SetLocked();
                throw;
            }
            finally
            {
                // acquired is non-null here only if the unwrapped key was never handed to the
                // session; it is disposed so it does not leak.
                acquired?.Dispose();
            }
        }
        finally
        {
            _initializationGate.Release();
        }
    }

    /// <summary>
    /// Promotes the Windows Hello unwrap that already occurred inside the
    /// credential provider's serialized authentication transaction. The key is
    /// never returned to the transient Dock process; it is moved directly into
    /// the session owned by the long-running Vault owner.
    /// </summary>
    internal void AdoptHelloSessionKey(VaultKeyMaterial key)
    {
        // Takes ownership of key without opening the database, without changing the snapshot and
        // without taking _initializationGate. Once it is set, TryLatchHelloLockedAsync stops
        // latching the locked state, and AcquireReadyKeyAsync lends this key.
        ArgumentNullException.ThrowIfNull(key);
        ReplaceSessionKey(key);
        _helloUnwrapped = true;
    }

    /// <summary>
    /// Takes no gate. It clears the Hello flag and the key, publishes the locked snapshot and
    /// closes the shared connection, which waits for any outstanding lease to return.
    /// </summary>
    internal VaultHealthSnapshot Lock()
    {
        _helloUnwrapped = false;
        ClearSessionKey();
        return SetLocked();
    }

    /// <summary>
    /// The caller must hold _initializationGate. The flow is: classify the files, return early when
    /// creation is not allowed, latch Hello-locked, get or create the key, check the identity of an
    /// existing file, open read-write, migrate and validate, then publish ready. Exception types
    /// other than the caught ones, such as OperationCanceledException, propagate to the caller.
    /// </summary>
    private async Task<VaultHealthSnapshot> InitializeCoreAsync(bool allowCreate, CancellationToken cancellationToken)
    {
        try
        {
            // These two checks feed DetermineInitializationState. That method throws missing_vault
            // when only the key exists and no creation is pending, and the catch below turns this
            // into a degraded snapshot.
            bool databaseExisted = File.Exists(DatabasePath);
            bool keyExisted = File.Exists(KeyEnvelopePath);
            VaultInitializationState initializationState =
                DetermineInitializationState(databaseExisted, keyExisted);
            // Example: no database, no key, called from InitializeAsync. The result is
            // not_initialized, and no journal, key or file is created.
            if (initializationState == VaultInitializationState.New && !allowCreate)
            {
                VaultHealthSnapshot notInitialized = CreateSnapshot("not_initialized", false,
                    null, null, "The encrypted Vault has not been initialized.");
                Volatile.Write(ref _snapshot, notInitialized);
                return notInitialized;
            }

            if (initializationState == VaultInitializationState.New)
            {
                // The journal is started before any key or database exists, so a crash after this
                // point is seen as a pending creation and not as an existing vault.
                _creationJournal.Begin();
            }

            // A file-backed envelope is authoritative for signed-out state.
            // Latch the Locked marker BEFORE materializing/unwrapping key material,
            // so every recovery path remains reachable with no Hello entitlement.
            if (initializationState != VaultInitializationState.New || keyExisted)
            {
                // For FirstCreation and Existing, a Hello-wrapped envelope returns the locked
                // snapshot here, before any key is read, so initialization does not prompt Hello.
                VaultHealthSnapshot? helloLockedLatch = await TryLatchHelloLockedAsync(cancellationToken);
                if (helloLockedLatch is not null)
                {
                    return helloLockedLatch;
                }
            }

            // Mode 0 is reserved for a brand-new vault with no envelope. Once a
            // key file exists (or the journal says creation reached that point),
            // every failure must remain a normal-open failure.
            using VaultKeyMaterial key = initializationState == VaultInitializationState.New && !keyExisted
                ? await _keyService.CreateForNewVaultAsync(cancellationToken)
                : await _keyService.ReadExistingRequiredAsync(cancellationToken);

            // A key created for a New vault is disposed by the using declaration when the method
            // leaves, on any path. For an existing vault, a read-only open comes first, because
            // ReadOnly cannot create a file: a wrong key or a foreign file fails identity
            // validation before ReadWriteCreate could create anything.
            if (initializationState == VaultInitializationState.Existing)
            {
                SqliteConnection readOnlyConnection = await OpenConnectionAsync(key,
                    SqliteOpenMode.ReadOnly, cancellationToken);
                try
                {
                    await ValidateExistingVaultIdentityAsync(readOnlyConnection, cancellationToken);
                }
                finally
                {
                    if (readOnlyConnection is not null)
                    {
                        await readOnlyConnection.DisposeAsync();
                    }
                }
            }

            // ReadWriteCreate creates the database file in the New case. In the other cases the
            // file is already on disk.
            SqliteConnection connection = await OpenConnectionAsync(key,
                SqliteOpenMode.ReadWriteCreate, cancellationToken);
            try
            {
                // A database left by an interrupted creation is accepted only if it already
                // carries the vault marker or holds no user objects.
                if (initializationState == VaultInitializationState.FirstCreation && databaseExisted)
                {
                    await ValidateFirstCreationCandidateAsync(connection, cancellationToken);
                }

                string journalMode = await ScalarStringAsync(connection,
                    "PRAGMA journal_mode=WAL;", cancellationToken);
                if (!string.Equals(journalMode, "wal", StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(
                        $"The Vault could not enter WAL mode (reported '{journalMode}').");
                }

                // Order: migrations, then the required-table check, then the search projection,
                // then full validation (quick_check, kind, version, projection table, cipher). The
                // validation result supplies the schema version and cipher shown in the snapshot.
                await VaultMigrations.ApplyAsync(connection, cancellationToken);
                await ValidateRequiredCurrentSchemaAsync(connection, cancellationToken);
                await VaultMigrations.EnsureSearchProjectionAsync(connection, cancellationToken);
                VaultValidation validation = await ValidateOpenVaultAsync(connection, cancellationToken);
                // The journal is completed only for a creation, and only after validation has
                // passed. A failure to remove it is logged, and the vault is still reported ready.
                if (initializationState != VaultInitializationState.Existing)
                {
                    try
                    {
                        _creationJournal.Complete();
                    }
                    catch (Exception exception)
                        when (exception is IOException or UnauthorizedAccessException)
                    {
                        _logger.LogWarning(exception,
                            "Vault creation journal could not be removed after validation.");
                    }
                }
                VaultHealthSnapshot snapshot = CreateSnapshot("ready", true,
                    validation.SchemaVersion, validation.Cipher, warning: null);
                Volatile.Write(ref _snapshot, snapshot);
                // From now on, ProbeAsync re-validates even when the current snapshot is not
                // ready.
                Volatile.Write(ref _hasInitializedSuccessfully, 1);
                _logger.LogInformation(
                    "Encrypted Vault initialized. DatabasePath={VaultDatabasePath} KeyProtection={KeyProtection} SchemaVersion={SchemaVersion} Cipher={Cipher} CreatedKey={CreatedKey}",
                    DatabasePath, DpapiVaultKeyProtector.CurrentUserProtectionName,
                    snapshot.SchemaVersion, snapshot.Cipher, key.Created);

                return snapshot;
            }
            finally
            {
                if (connection is not null)
                {
                    await connection.DisposeAsync();
                }
            }
        }
        catch (VaultKeyException exception)
        {
            // The exception's reason becomes the published status, for example missing_vault from
            // DetermineInitializationState.
            return SetDegraded(exception.Reason, exception.Message, exception);
        }
        catch (VaultSchemaTooNewException exception)
        {
            return SetDegraded(SchemaTooNewStatus, exception.Message, exception);
        }
        catch (Exception exception)
            when (exception is SqliteException
                            or InvalidOperationException
                            or IOException
                            or UnauthorizedAccessException)
        {
            // The listed SQLite, state and I/O failures all map to the one unreadable_vault
            // status.
            return SetDegraded("unreadable_vault",
                "The encrypted Vault could not be opened or validated.", exception);
        }
    }

    /// <summary>
    /// Refreshes health without a Hello prompt. It latches Hello-locked first, skips vaults that
    /// have never opened, then opens read-only with a leased key and publishes the result. It
    /// shares no gate with initialization.
    /// </summary>
    public async Task<VaultHealthSnapshot> ProbeAsync(CancellationToken cancellationToken = default)
    {
        await _probeGate.WaitAsync(cancellationToken);
        try
        {
            // Captured before the latch, so the check at 344 uses the snapshot from before this
            // probe.
            VaultHealthSnapshot current = Snapshot;

            // Probing must never re-trigger Windows Hello. A file-backed Hello
            // envelope latches the Locked state before any key is touched.
            try
            {
                // A VaultKeyException from reading the envelope metadata becomes a degraded
                // snapshot and ends the probe.
                VaultHealthSnapshot? helloLocked = await TryLatchHelloLockedAsync(cancellationToken);
                if (helloLocked is not null)
                {
                    return helloLocked;
                }
            }
            catch (VaultKeyException exception)
            {
                return SetDegraded(exception.Reason, exception.Message, exception);
            }

            // Example: the vault was never initialized and the status is not_initialized. The
            // probe returns that snapshot with no key read. A vault that was once ready but is now
            // degraded goes on to be re-validated.
            if (!current.Ready && Volatile.Read(ref _hasInitializedSuccessfully) == 0)
            {
                return current;
            }

            try
            {
                using ReadyKeyLease ownedKey = await AcquireReadyKeyAsync(cancellationToken);
                // The key is the session key if one is held, otherwise one read from the key
                // service and disposed when the lease ends. ReadOnly keeps a probe from creating
                // or migrating anything.
                SqliteConnection connection = await OpenConnectionAsync(ownedKey.Key,
                    SqliteOpenMode.ReadOnly, cancellationToken);
                try
                {
                    VaultValidation validation = await ValidateOpenVaultAsync(connection, cancellationToken);
                    VaultHealthSnapshot snapshot = CreateSnapshot("ready", true,
                        validation.SchemaVersion, validation.Cipher, warning: null);
                    // A successful probe publishes ready, which moves a degraded vault back to
                    // ready without a new initialization.
                    Volatile.Write(ref _snapshot, snapshot);
                    return snapshot;
                }
                finally
                {
                    if (connection is not null)
                    {
                        await connection.DisposeAsync();
                    }
                }
            }
            catch (VaultKeyException exception)
            {
                return SetDegraded(exception.Reason, exception.Message, exception);
            }
            catch (VaultSchemaTooNewException exception)
            {
                return SetDegraded(SchemaTooNewStatus, exception.Message, exception);
            }
            catch (Exception exception)
                when (exception is SqliteException
                                or InvalidOperationException
                                or IOException
                                or UnauthorizedAccessException)
            {
                return SetDegraded("unreadable_vault",
                    "The encrypted Vault could not be opened or validated.", exception);
            }
        }
        finally
        {
            _probeGate.Release();
        }
    }

    /// <summary>
    /// Copies the live database into a new file encrypted with the caller's key material. The
    /// snapshot must be ready and the destination must not already exist.
    /// </summary>
    internal async Task CreateBackupSnapshotAsync(string destinationPath, VaultKeyMaterial key,
        CancellationToken cancellationToken = default)
    {
        if (!Snapshot.Ready)
        {
            throw new InvalidOperationException("The encrypted Vault is not ready, so a portable backup cannot be created.");
        }

        // Resolved once, so the existence check, the directory creation and the destination
        // connection all use the same absolute path.
        destinationPath = Path.GetFullPath(destinationPath);
        if (File.Exists(destinationPath))
        {
            throw new IOException($"The Vault backup snapshot already exists: {destinationPath}");
        }

        // GetDirectoryName returns null for a root path, which is turned into an
        // ArgumentException.
        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)
            ?? throw new ArgumentException("The Vault backup snapshot has no parent directory."));

        // Back up into a non-pooled image, then switch the image itself to
        // DELETE journaling before validating it. No journal sidecar therefore
        // crosses the backup boundary.
        SqliteConnection source = await OpenConnectionAsync(key, DatabasePath,
            SqliteOpenMode.ReadOnly, cancellationToken);
        try
        {
            // The destination is opened with the same key material as the source, so the finished
            // snapshot opens with the same key.
            SqliteConnection destination = await OpenConnectionAsync(key, destinationPath,
                SqliteOpenMode.ReadWriteCreate, cancellationToken);
            try
            {
                // After the copy, the destination is switched out of WAL. A reply other than
                // delete means journal sidecar files could still be in use, and the snapshot is
                // rejected.
                await SqliteBackupPolicy.BackupAsync(source, destination, cancellationToken);
                string journalMode = await ScalarStringAsync(destination,
                    "PRAGMA journal_mode=DELETE;", cancellationToken);
                if (!string.Equals(journalMode, "delete", StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(
                        $"The Vault snapshot could not leave WAL mode (reported '{journalMode}').");
                }

                // The snapshot passes full validation except for the search projection table,
                // which it is not required to contain.
                await ValidateOpenVaultAsync(destination, cancellationToken, requireSearchProjection: false);
            }
            finally
            {
                if (destination is not null)
                {
                    await destination.DisposeAsync();
                }
            }
        }
        finally
        {
            if (source is not null)
            {
                await source.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Brings a candidate database file up to the current schema in place, then leaves it in DELETE
    /// journaling. ReadWrite does not create, so a missing file fails to open. The flow is:
    /// identity, migrations, required tables, projection, rebuild if needed, validation, journal
    /// mode.
    /// </summary>
    internal static async Task PrepareRestoreCandidateAsync(string databasePath, VaultKeyMaterial key,
        CancellationToken cancellationToken = default)
    {
        SqliteConnection connection = await OpenConnectionAsync(key, Path.GetFullPath(databasePath),
            SqliteOpenMode.ReadWrite, cancellationToken);
        try
        {
            await ValidateExistingVaultIdentityAsync(connection, cancellationToken);
            VaultMigrationResult migrations = await VaultMigrations.ApplyAsync(connection, cancellationToken);
            await ValidateRequiredCurrentSchemaAsync(connection, cancellationToken);
            VaultSearchProjectionEnsureResult searchProjectionResult =
                await VaultMigrations.EnsureSearchProjectionAsync(connection, cancellationToken);
            // Rebuilds only when neither the migrations backfilled the projection nor the ensure
            // step changed it. Example: a restored v10 file that already has the projection gives
            // false and AlreadyAligned, so its index is rebuilt once here.
            if (!migrations.SearchProjectionBackfilled
                && searchProjectionResult == VaultSearchProjectionEnsureResult.AlreadyAligned)
            {
                // A present projection is rebuilt in a normal transaction before
                // falling to DELETE journaling.
                SqliteTransaction searchRebuildTransaction = connection.BeginTransaction();
                try
                {
                    await SearchIndexService.RebuildWithinTransactionAsync(
                        connection, searchRebuildTransaction, cancellationToken);
                    await searchRebuildTransaction.CommitAsync(cancellationToken);
                }
                finally
                {
                    if (searchRebuildTransaction is not null)
                    {
                        await searchRebuildTransaction.DisposeAsync();
                    }
                }
            }
            await ValidateOpenVaultAsync(connection, cancellationToken);
            // The journal mode is switched last, after validation, so the prepared file is left in
            // DELETE journaling only once it is known to be valid.
            string journalMode = await ScalarStringAsync(connection,
                "PRAGMA journal_mode=DELETE;", cancellationToken);
            if (!string.Equals(journalMode, "delete", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    $"The restored Vault could not leave WAL mode (reported '{journalMode}').");
            }
        }
        finally
        {
            if (connection is not null)
            {
                await connection.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// A read-only check of a file at any path: identity and full validation, with no migration.
    /// VaultSchemaTooNewException and InvalidOperationException reach the caller as thrown.
    /// </summary>
    internal static async Task ValidateExistingDatabaseAsync(string databasePath, VaultKeyMaterial key,
        CancellationToken cancellationToken = default)
    {
        SqliteConnection connection = await OpenConnectionAsync(key, Path.GetFullPath(databasePath),
            SqliteOpenMode.ReadOnly, cancellationToken);
        try
        {
            await ValidateExistingVaultIdentityAsync(connection, cancellationToken);
            await ValidateOpenVaultAsync(connection, cancellationToken);
        }
        finally
        {
            if (connection is not null)
            {
                await connection.DisposeAsync();
            }
        }
    }

    internal async Task<VaultReadyConnectionLease> OpenReadyConnectionAsync(CancellationToken cancellationToken = default)
    {
        // Disposal and readiness are checked before waiting, so callers fail fast, and again after
        // the gate is taken, because either may have changed while waiting.
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        ThrowIfNotReadyForFeatureAccess();

        await _readySessionGate.WaitAsync(cancellationToken);
        bool gateHeld = true;
        try
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
            ThrowIfNotReadyForFeatureAccess();
            await EnsureReadySessionAsync(cancellationToken);
            // The lease receives the gate and keeps it held. Setting gateHeld false stops the
            // finally block from releasing it, so the gate passes to the lease.
            VaultReadyConnectionLease lease =
                new(_readySession!, _readySessionGate);
            gateHeld = false;
            return lease;
        }
        finally
        {
            if (gateHeld)
            {
                // Released only when setup failed, so a failed call does not leave the gate
                // blocked.
                _readySessionGate.Release();
            }
        }
    }

    /// <summary>
    /// Uses a blocking Wait, so the calling thread blocks until every outstanding lease has
    /// returned the gate.
    /// </summary>
    internal void DropReadySession()
    {
        _readySessionGate.Wait();
        try
        {
            CloseReadySessionAlreadyHoldingGate();
        }
        finally
        {
            _readySessionGate.Release();
        }
    }

    public void Dispose()
    {
        // Only the first call runs the teardown; later calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        // The shared connection is closed before the key is disposed, and closing waits for any
        // outstanding lease.
        DropReadySession();
        ClearSessionKey();
        _helloUnwrapped = false;
    }

    private void ThrowIfNotReadyForFeatureAccess()
    {
        if (!Snapshot.Ready)
        {
            throw new InvalidOperationException("The encrypted Vault is not ready for feature access.");
        }
    }

    /// <summary>
    /// The caller must hold _readySessionGate. An open connection is reused. Any other connection,
    /// closed or broken, is disposed and replaced by a ReadWrite open, which does not create a
    /// missing file.
    /// </summary>
    private async Task EnsureReadySessionAsync(CancellationToken cancellationToken)
    {
        if (_readySession?.State == System.Data.ConnectionState.Open)
        {
            return;
        }

        CloseReadySessionAlreadyHoldingGate();
        using ReadyKeyLease ownedKey = await AcquireReadyKeyAsync(cancellationToken);
        // The lease, and a key it owns, is disposed right after the open, once the connection has
        // its password.
        _readySession = await OpenConnectionAsync(ownedKey.Key, SqliteOpenMode.ReadWrite, cancellationToken);
    }

    private void CloseReadySessionAlreadyHoldingGate()
    {
        // The field is cleared before closing, so an exception from Close or DisposeAsync does not
        // leave a dead connection stored for reuse.
        SqliteConnection? session = _readySession;
        _readySession = null;
        if (session is null)
        {
            return;
        }

        if (session.State == System.Data.ConnectionState.Open)
        {
            session.Close();
        }

        session.DisposeAsync().AsTask().GetAwaiter().GetResult();
    }

    /// <summary>
    /// Re-runs the migration and projection steps on the live file and publishes ready. Unlike
    /// InitializeAsync it rethrows after recording the failure, and it takes none of the
    /// initialization or probe gates.
    /// </summary>
    internal async Task RepairSearchProjectionAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Do not launder a Hello-locked recovery state into a future repair.
            if (await TryLatchHelloLockedAsync(cancellationToken) is not null || IsLockedStatus(Snapshot.Status))
            {
                // Refuses when the Hello latch fires or the status is already locked, for example
                // after Lock(), so the repair cannot move a locked vault to ready.
                throw new InvalidOperationException(
                    "The encrypted Vault is locked, so the search projection cannot be repaired.");
            }

            // Closes the shared connection, waiting for any outstanding lease, before the repair
            // connection is opened.
            DropReadySession();
            using ReadyKeyLease ownedKey = await AcquireReadyKeyAsync(cancellationToken);
            SqliteConnection connection = await OpenConnectionAsync(ownedKey.Key,
                SqliteOpenMode.ReadWrite, cancellationToken);
            try
            {
                await ValidateExistingVaultIdentityAsync(connection, cancellationToken);
                VaultMigrationResult migrations = await VaultMigrations.ApplyAsync(connection, cancellationToken);
                await ValidateRequiredCurrentSchemaAsync(connection, cancellationToken);
                VaultSearchProjectionEnsureResult searchProjectionResult =
                    await VaultMigrations.EnsureSearchProjectionAsync(connection, cancellationToken);
                // The same rebuild rule as PrepareRestoreCandidateAsync: an aligned projection
                // that nothing has just rebuilt is rebuilt inside its own transaction.
                if (!migrations.SearchProjectionBackfilled
                    && searchProjectionResult == VaultSearchProjectionEnsureResult.AlreadyAligned)
                {
                    SqliteTransaction transaction = connection.BeginTransaction();
                    try
                    {
                        await SearchIndexService.RebuildWithinTransactionAsync(
                            connection, transaction, cancellationToken);
                        await transaction.CommitAsync(cancellationToken);
                    }
                    finally
                    {
                        if (transaction is not null)
                        {
                            await transaction.DisposeAsync();
                        }
                    }
                }

                VaultValidation validation = await ValidateOpenVaultAsync(connection, cancellationToken);
                Volatile.Write(ref _snapshot, CreateSnapshot("ready", true, validation.SchemaVersion,
                    validation.Cipher, warning: null));
            }
            finally
            {
                if (connection is not null)
                {
                    await connection.DisposeAsync();
                }
            }
        }
        catch (VaultKeyException exception)
        {
            // The degraded state is published and the exception still reaches the caller.
            SetDegraded(exception.Reason, exception.Message, exception);
            throw;
        }
        catch (Exception exception)
            when (exception is SqliteException
                           or InvalidOperationException
                           or IOException
                           or UnauthorizedAccessException)
        {
            // A locked status is left as it is, so the refusal at 614 does not overwrite locked
            // with unreadable_vault.
            if (IsLockedStatus(Snapshot.Status))
            {
                throw;
            }

            SetDegraded("unreadable_vault",
                "The encrypted Vault could not be opened or validated.", exception);
            throw;
        }
    }

    private async Task<SqliteConnection> OpenConnectionAsync(VaultKeyMaterial key, SqliteOpenMode mode,
        CancellationToken cancellationToken)
        => await OpenConnectionAsync(key, DatabasePath, mode, cancellationToken);

    /// <summary>
    /// Every connection is unpooled, with a private cache and foreign keys on, and its password
    /// comes from the key material. With pooling off, disposing the connection also closes the
    /// database file.
    /// </summary>
    private static async Task<SqliteConnection> OpenConnectionAsync(VaultKeyMaterial key, string databasePath,
        SqliteOpenMode mode, CancellationToken cancellationToken)
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = mode,
            Cache = SqliteCacheMode.Private,
            ForeignKeys = true,
            Pooling = false,
            Password = key.CreateConnectionPassword()
        };
        var connection = new SqliteConnection(builder.ToString());
        try
        {
            await connection.OpenAsync(cancellationToken);
            return connection;
        }
        catch
        {
            // A failed open disposes the connection before rethrowing, so callers receive either
            // an open connection or an exception.
            await connection.DisposeAsync();
            throw;
        }
    }

    /// <summary>
    /// The checks run in order: integrity, kind, version, required tables at the current version,
    /// projection table, cipher. The version gate comes before any query that needs the current
    /// schema.
    /// </summary>
    private static async Task<VaultValidation> ValidateOpenVaultAsync(SqliteConnection connection,
        CancellationToken cancellationToken, bool requireSearchProjection = true)
    {
        string quickCheck = await ScalarStringAsync(connection,
            "PRAGMA quick_check;", cancellationToken);
        if (!string.Equals(quickCheck, "ok", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("The Vault failed SQLite quick_check.");
        }

        // This query runs without first checking that vault_metadata exists. A database without it
        // fails here as an SQLite error, not with this message.
        string databaseKind = await ScalarStringAsync(connection,
            "SELECT value FROM vault_metadata WHERE name='database_kind';", cancellationToken);
        if (!string.Equals(databaseKind, DatabaseKind, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("The encrypted database is not a PelriTo Vault.");
        }

        string schemaVersionText = await ScalarStringAsync(connection,
            "SELECT max(version) FROM schema_version;", cancellationToken);
        // Example: an empty schema_version gives max(version) NULL, which becomes "", fails
        // TryParse and is reported as unsupported. A value of 0 is rejected as well.
        if (!int.TryParse(schemaVersionText, out int schemaVersion) || schemaVersion < 1)
        {
            throw new InvalidOperationException(
                $"The Vault schema version '{schemaVersionText}' is unsupported.");
        }

        // Example: version 11 throws VaultSchemaTooNewException. Callers map it to
        // vault_schema_too_new, not unreadable_vault.
        if (schemaVersion > VaultDatabase.CurrentSchemaVersion)
        {
            // Gate before any v10-only query. A newer vault is a clean, actionable
            // downgrade block, not corruption and not a backup/restore data loss.
            throw new VaultSchemaTooNewException(schemaVersion,
                VaultDatabase.CurrentSchemaVersion);
        }

        // Versions below 10 skip the required-table check, so an older-version file can pass this
        // method.
        if (schemaVersion == VaultDatabase.CurrentSchemaVersion)
        {
            await ValidateRequiredCurrentSchemaAsync(connection, cancellationToken);
        }

        if (requireSearchProjection)
        {
            string projectionPresent = await ScalarStringAsync(connection,
                "SELECT EXISTS(SELECT 1 FROM sqlite_master WHERE type='table' AND name='vault_search_fts');",
                cancellationToken);
            if (!string.Equals(projectionPresent, "1", StringComparison.Ordinal))
            {
                throw new InvalidOperationException("The Vault search projection is missing.");
            }
        }

        string cipher = await ScalarStringAsync(connection,
            "PRAGMA cipher;", cancellationToken);
        if (!string.Equals(cipher, "chacha20", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"The Vault cipher '{cipher}' is not the approved chacha20 cipher.");
        }

        return new VaultValidation(schemaVersion, cipher);
    }

    /// <summary>
    /// Publishes the degraded snapshot before closing the shared connection, so new lease requests
    /// fail the readiness check. The session key is kept.
    /// </summary>
    private VaultHealthSnapshot SetDegraded(string status, string warning, Exception exception)
    {
        // The file flags are read from disk at this moment through CreateSnapshot, while the
        // version and cipher are cleared.
        VaultHealthSnapshot snapshot = CreateSnapshot(status, ready: false,
            schemaVersion: null, cipher: null, warning);
        Volatile.Write(ref _snapshot, snapshot);
        DropReadySession();
        _logger.LogWarning(exception,
            "Vault unavailable. Status={VaultStatus} DatabasePath={VaultDatabasePath} KeyEnvelopePath={VaultKeyEnvelopePath}",
            status, DatabasePath, KeyEnvelopePath);
        return snapshot;
    }

    /// <summary>
    /// The unlock path: it checks identity read-only, then sets WAL, migrates, validates and
    /// publishes ready. It never starts or completes the creation journal and never latches
    /// Hello-locked.
    /// </summary>
    private async Task<VaultHealthSnapshot> OpenMigrateAndSetReadyAsync(VaultKeyMaterial key,
        CancellationToken cancellationToken)
    {
        // Distinct unlock never creates. A missing/garbage DB or a key that does
        // not decrypt it must fail before CREATE/mode=rwc can materialize rows.
        SqliteConnection readOnlyConnection = await OpenConnectionAsync(key,
            SqliteOpenMode.ReadOnly, cancellationToken);
        try
        {
            // A missing file, a foreign file or a key that does not decrypt it fails here, before
            // the ReadWriteCreate open below can create or change anything.
            await ValidateExistingVaultIdentityAsync(readOnlyConnection, cancellationToken);
        }
        finally
        {
            if (readOnlyConnection is not null)
            {
                await readOnlyConnection.DisposeAsync();
            }
        }

        SqliteConnection connection = await OpenConnectionAsync(key,
            SqliteOpenMode.ReadWriteCreate, cancellationToken);
        try
        {
            string journalMode = await ScalarStringAsync(connection,
                "PRAGMA journal_mode=WAL;", cancellationToken);
            if (!string.Equals(journalMode, "wal", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    $"The Vault could not enter WAL mode (reported '{journalMode}').");
            }

            await VaultMigrations.ApplyAsync(connection, cancellationToken);
            await ValidateRequiredCurrentSchemaAsync(connection, cancellationToken);
            await VaultMigrations.EnsureSearchProjectionAsync(connection, cancellationToken);
            VaultValidation validation = await ValidateOpenVaultAsync(connection, cancellationToken);
            VaultHealthSnapshot ready = CreateSnapshot("ready", true,
                validation.SchemaVersion, validation.Cipher, warning: null);
            Volatile.Write(ref _snapshot, ready);
            Volatile.Write(ref _hasInitializedSuccessfully, 1);
            _logger.LogInformation(
                "Encrypted Vault unlocked. DatabasePath={VaultDatabasePath} SchemaVersion={SchemaVersion} Cipher={Cipher}",
                DatabasePath, ready.SchemaVersion, ready.Cipher);
            return ready;
        }
        finally
        {
            if (connection is not null)
            {
                await connection.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Carries the validated schema version and cipher to the caller, which builds the ready
    /// snapshot from them.
    /// </summary>
    private sealed record VaultValidation(int SchemaVersion, string Cipher);

    internal bool HasHeldSessionKey => _sessionKey is not null;

    /// <summary>
    /// Takes no gate. It lends _sessionKey when one is held and otherwise reads a key that the
    /// returned lease owns and disposes.
    /// </summary>
    internal async Task<ReadyKeyLease> AcquireReadyKeyAsync(CancellationToken cancellationToken)
    {
        if (_sessionKey is not null)
        {
            return new ReadyKeyLease(_sessionKey, owns: false);
        }

        VaultKeyMaterial material = await _keyService.ReadExistingRequiredAsync(cancellationToken);
        return new ReadyKeyLease(material, owns: true);
    }

    private void ReplaceSessionKey(VaultKeyMaterial key)
    {
        // The reference check keeps a repeated call with the current key from disposing the key it
        // is about to keep.
        if (!ReferenceEquals(_sessionKey, key))
        {
            _sessionKey?.Dispose();
            _sessionKey = key;
        }
    }

    private void ClearSessionKey()
    {
        _sessionKey?.Dispose();
        _sessionKey = null;
    }

    /// <summary>
    /// Order: the key is cleared, the locked snapshot is published, then the shared connection is
    /// closed, which waits for outstanding leases.
    /// </summary>
    private VaultHealthSnapshot SetLocked()
    {
        _helloUnwrapped = false;
        ClearSessionKey();
        VaultHealthSnapshot snapshot = CreateSnapshot(LockedStatus, ready: false,
            schemaVersion: null, cipher: null, warning: LockedWarning);
        Volatile.Write(ref _snapshot, snapshot);
        DropReadySession();
        _logger.LogInformation(
            "Vault locked. Status={VaultStatus} DatabasePath={VaultDatabasePath} KeyEnvelopePath={VaultKeyEnvelopePath}",
            LockedStatus, DatabasePath, KeyEnvelopePath);
        return snapshot;
    }

    /// <summary>
    /// Probes must not emit a probe-initiated credential prompt; a file-backed
    /// Hello envelope is an authoritative signed-out state until explicit Hello
    /// unlock.
    /// </summary>
    private async Task<VaultHealthSnapshot?> TryLatchHelloLockedAsync(CancellationToken cancellationToken)
    {
        // Returns null, so the caller carries on, when Hello is already satisfied, when no
        // envelope file exists, or when the envelope is not Hello-wrapped. Otherwise it locks. A
        // VaultKeyException from reading the metadata goes to the caller.
        if (_helloUnwrapped && _sessionKey is not null)
        {
            return null;
        }

        if (!File.Exists(KeyEnvelopePath))
        {
            return null;
        }

        // Only the envelope metadata is read here, which is enough to check the protection without
        // unwrapping any key.
        VaultKeyEnvelope envelope = await _keyService.ReadEnvelopeMetadataAsync(cancellationToken);
        if (!IsHelloLockedProtection(envelope.Protection))
        {
            return null;
        }

        return SetLocked();
    }

    private static bool IsHelloLockedProtection(string protection)
        => string.Equals(protection, HelloVaultKeyProtector.HelloProtectionName, StringComparison.Ordinal);
    private static bool IsLockedStatus(string status)
        => string.Equals(status, LockedStatus, StringComparison.Ordinal);

    /// <summary>
    /// The file flags are read from disk each time a snapshot is built, so they reflect the files
    /// at that moment.
    /// </summary>
    private VaultHealthSnapshot CreateSnapshot(string status, bool ready, int? schemaVersion,
        string? cipher, string? warning)
        => new(status, ready, File.Exists(DatabasePath), File.Exists(KeyEnvelopePath),
            schemaVersion, cipher, warning);

    private static async Task<string> ScalarStringAsync(SqliteConnection connection, string sql,
        CancellationToken cancellationToken)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = sql;
        object? result = await command.ExecuteScalarAsync(cancellationToken);
        // A null result becomes "", and a DBNull result also gives "" from Convert.ToString.
        // Integers become invariant text, so EXISTS answers compare as "1" and counts as "0".
        return Convert.ToString(result, CultureInfo.InvariantCulture) ?? string.Empty;
    }

    /// <summary>
    /// Examples: key only, no pending journal → missing_vault. Neither file → New, even with a
    /// pending journal. A database with no pending journal → Existing. A file on disk with a
    /// pending journal → FirstCreation.
    /// </summary>
    private VaultInitializationState DetermineInitializationState(bool databaseExists, bool keyExists)
    {
        // A brand-new create may interrupt after the DB and key both exist but
        // before schema validation; recovery remains a creator only for that
        // exact, journal-bound empty vault.
        bool pendingCreation = _creationJournal.IsPendingForCurrentVault();
        if (!databaseExists && keyExists && !pendingCreation)
        {
            throw new VaultKeyException("missing_vault",
                "The Vault key envelope exists but its encrypted database is missing.");
        }

        if (!databaseExists && !keyExists)
        {
            return VaultInitializationState.New;
        }

        if (!pendingCreation)
        {
            return VaultInitializationState.Existing;
        }

        return VaultInitializationState.FirstCreation;
    }

    /// <summary>
    /// A database left by an interrupted creation must either pass the vault marker check or
    /// contain nothing but SQLite's internal objects.
    /// </summary>
    private static async Task ValidateFirstCreationCandidateAsync(SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        string metadataPresent = await ScalarStringAsync(connection, """
SELECT EXISTS(SELECT 1 FROM sqlite_master WHERE type='table' AND name='vault_metadata');
""", cancellationToken);
        if (string.Equals(metadataPresent, "1", StringComparison.Ordinal))
        {
            await ValidateVaultIdentityMarkerAsync(connection, cancellationToken);
            return;
        }

        // Counts entries in sqlite_master whose names do not match sqlite_%. Any count other than
        // "0" means foreign content, and the creation is refused.
        string userObjectCount = await ScalarStringAsync(connection, """
SELECT count(*) FROM sqlite_master WHERE name NOT LIKE 'sqlite_%';
""", cancellationToken);
        if (!string.Equals(userObjectCount, "0", StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "The pending Vault creation database is not an empty creation candidate.");
        }
    }

    /// <summary>
    /// Identity means both the vault marker and a schema_version table, which
    /// ValidateOpenVaultAsync later queries.
    /// </summary>
    private static async Task ValidateExistingVaultIdentityAsync(SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        await ValidateVaultIdentityMarkerAsync(connection, cancellationToken);
        string schemaVersionPresent = await ScalarStringAsync(connection, """
SELECT EXISTS(SELECT 1 FROM sqlite_master WHERE type='table' AND name='schema_version');
""", cancellationToken);
        if (!string.Equals(schemaVersionPresent, "1", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("The encrypted database is not a PelriTo Vault.");
        }
    }

    private static async Task ValidateVaultIdentityMarkerAsync(SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        // The table's presence is checked before its row is read, so a foreign database fails with
        // this message and not with an SQL error.
        string metadataPresent = await ScalarStringAsync(connection, """
SELECT EXISTS(SELECT 1 FROM sqlite_master WHERE type='table' AND name='vault_metadata');
""", cancellationToken);
        if (!string.Equals(metadataPresent, "1", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("The encrypted database is not a PelriTo Vault.");
        }

        string databaseKind = await ScalarStringAsync(connection, """
SELECT value FROM vault_metadata WHERE name='database_kind';
""", cancellationToken);
        if (!string.Equals(databaseKind, DatabaseKind, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("The encrypted database is not a PelriTo Vault.");
        }
    }

    private static async Task ValidateRequiredCurrentSchemaAsync(SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        // Example: the 13 names give "$table0, …, $table12". The query counts the matching tables
        // and must return exactly 13. The names are bound as parameters, not placed in the SQL
        // text.
        string tableParameterList = string.Join(", ",
            RequiredCurrentSchemaAuthoritativeTables.Select((_, index) => $"$table{index}"));
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = $"""
SELECT count(*)
FROM sqlite_master
WHERE type = 'table' AND name IN ({tableParameterList});
""";
        for (int index = 0; index < RequiredCurrentSchemaAuthoritativeTables.Count; index++)
        {
            command.Parameters.AddWithValue($"$table{index}", RequiredCurrentSchemaAuthoritativeTables[index]);
        }

        int presentTableCount = Convert.ToInt32(
            await command.ExecuteScalarAsync(cancellationToken), CultureInfo.InvariantCulture);
        if (presentTableCount != RequiredCurrentSchemaAuthoritativeTables.Count)
        {
            throw new InvalidOperationException("The encrypted Vault schema is incomplete.");
        }
    }

    /// <summary>
    /// The tables the current schema must contain. ValidateRequiredCurrentSchemaAsync compares the
    /// count of tables found with the number of entries here.
    /// </summary>
    internal static IReadOnlyList<string> RequiredCurrentSchemaAuthoritativeTables { get; } =
        Array.AsReadOnly(["schema_version", "vault_metadata", "person", "note", "task", "journal_entry",
            "meeting", "meeting_attendee", "meeting_note", "meeting_task", "computer",
            "account", "account_secret"]);

    private enum VaultInitializationState
    {
        /// <summary>
        /// Neither file exists. Only CreateNewVaultAsync goes on to create a key and a database.
        /// </summary>
        New,
        /// <summary>
        /// Files exist and the creation journal is still pending, so the creation is resumed.
        /// </summary>
        FirstCreation,
        /// <summary>
        /// Files exist with no pending creation. The vault is opened read-only first to confirm its
        /// identity.
        /// </summary>
        Existing
    }
}
