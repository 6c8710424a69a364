/*
 * Exports the vault into a passphrase-encrypted .mvbackup file and proves the file readable before
 * it appears at its destination. An export holds the maintenance gate and then a ready vault key
 * lease, snapshots the database and recovery sidecar into a per-run work folder, and describes
 * each item with a size and SHA-256. A manifest-first PAX TAR is streamed through a bounded pipe
 * into the encrypting writer, which writes to a hidden .partial file beside the destination. That
 * candidate is then decrypted through a second pipe and checked entry by entry against its
 * manifest before it is moved into place. The automatic path decides from existing file names
 * whether a backup is due, writes one with the stored recovery code, then prunes this machine's
 * older automatic backups.
 */
using System.Buffers;
using System.Formats.Tar;
using System.IO.Pipelines;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using QuadaLix;
using QuadaLix.Kernel;
using Microsoft.Extensions.Logging;

namespace PelriTo.Server.Services.Backup;

/// <summary>
/// Creates and validates portable .mvbackup files.
/// </summary>
public sealed class BackupExportService
{
    /// <summary>
    /// Used only for the manifest written into each backup: Web defaults plus lower snake_case
    /// naming and indented output.
    /// </summary>
    private static readonly JsonSerializerOptions ManifestJsonOptions = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower, WriteIndented = true
    };

    /// <summary>
    /// 128 KiB; serves as the FileStream buffer size, the copy chunk size and the hashing buffer
    /// length.
    /// </summary>
    private const int CopyBufferBytes = 1024 * 128;
    /// <summary>
    /// 8 MiB cap on manifest.json when a container is read back; a longer entry is rejected before
    /// any buffer is allocated.
    /// </summary>
    private const int MaxManifestBytes = 8 * 1024 * 1024;
    /// <summary>
    /// Recorded as payload_format in every manifest.
    /// </summary>
    private const string PayloadFormat = "pax_tar";
    /// <summary>
    /// Reported in the export result and the log line, not written into the manifest.
    /// </summary>
    private const string BackupFormatName = "mocbackup_v1";
    private readonly QuadaLixPaths _paths; private readonly VaultDatabase _vaultDatabase; private readonly VaultKeyService _vaultKeyService;
    private readonly RecoveryCodeService _recoveryCodeService; private readonly ILogger<BackupExportService> _logger; private readonly MaintenanceOperationGate _maintenanceGate;

    /// <summary>
    /// Only stores the collaborators; nothing is opened or started here.
    /// </summary>
    internal BackupExportService(QuadaLixPaths paths, VaultDatabase vaultDatabase, VaultKeyService vaultKeyService, RecoveryCodeService recoveryCodeService, ILogger<BackupExportService> logger, MaintenanceOperationGate maintenanceGate)
    {
        _paths = paths;
        _vaultDatabase = vaultDatabase;
        _vaultKeyService = vaultKeyService;
        _recoveryCodeService = recoveryCodeService;
        _logger = logger;
        _maintenanceGate = maintenanceGate;
    }

    /// <summary>Suggested timestamped destination name for an automatic backup.</summary>
    public string CreateAutoBackupFileName() =>
        FormatAutoBackupFileName(Environment.MachineName, DateTime.Now);

    /// <summary>Suggested timestamped destination name for a manual backup.</summary>
    public string CreateBackupFileName() =>
        FormatBackupFileName(Environment.MachineName, DateTime.Now);

    /// <summary>Writes an automatic backup when one is due, then prunes this machine's older automatic backups.</summary>
    internal async Task<DailyAutoBackupOutcome> TryWriteDailyAutoBackupAsync(string folder, DateTime now, CancellationToken cancellationToken = default)
    {
        // A blank folder is an argument error rather than a skipped run.
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        // Normalized so the forbidden-destination check compares absolute paths.
        folder = Path.GetFullPath(folder);
        if (IsForbiddenDestination(folder) || !_vaultDatabase.Snapshot.Ready) return DailyAutoBackupOutcome.Skipped;
        // The same sanitized token that goes into file names, so the due check and pruning match
        // only this machine's automatic backups.
        var machineToken = SanitizeMachineToken(Environment.MachineName);
        string[] existing;
        // A missing folder yields no names and therefore counts as due; an unreadable folder is
        // logged and the run is skipped instead of throwing.
        try { existing = ListMvbackupFileNames(folder); }
        catch (Exception error) { _logger.LogWarning(error, "PelriTo could not read automatic backups in the confirmed folder."); return DailyAutoBackupOutcome.Skipped; }
        // The gate is checked here, but it can still become active before ExportAsync enters it;
        // that case arrives as the exception caught just below.
        if (!DailyAutoBackup.IsDue(existing, machineToken, now) || _maintenanceGate.IsActive) return DailyAutoBackupOutcome.Skipped;
        // Uses the supplied `now`, so the timestamp in the name is the one the due check was made
        // against.
        var path = Path.Combine(folder, FormatAutoBackupFileName(Environment.MachineName, now));
        // Never overwrites; any failure other than a busy gate propagates to the caller, and
        // pruning is not reached.
        try { await ExportUsingStoredRecoveryCodeAsync(path, overwrite: false, cancellationToken); }
        catch (MaintenanceOperationInProgressException) { return DailyAutoBackupOutcome.Skipped; }
        // Pruning runs only after a successful write, and a failure here is logged while the
        // outcome stays Written.
        try { PruneThisMachineAutoBackups(folder, machineToken); }
        catch (Exception error) { _logger.LogWarning(error, "PelriTo could not prune older automatic backups."); }
        return DailyAutoBackupOutcome.Written;
    }

    /// <summary>
    /// Uses the stored recovery code as the backup passphrase.
    /// </summary>
    public async Task<BackupExportResult> ExportUsingStoredRecoveryCodeAsync(
        string destinationPath,
        bool overwrite = false,
        CancellationToken cancellationToken = default)
    {
        // Makes sure a recovery code is stored before reading its plaintext, so the backup
        // passphrase comes from that code.
        await _recoveryCodeService.EnsureStoredAsync(cancellationToken);
        string recoveryCode = await _recoveryCodeService.ReadPlaintextAsync(cancellationToken);

        try
        {
            return await ExportAsync(destinationPath, recoveryCode, overwrite, cancellationToken);
        }
        finally
        {
            recoveryCode = string.Empty;
        }
    }

    /// <summary>
    /// Validates the destination, then holds the maintenance gate for the whole export, so
    /// concurrent maintenance operations are excluded while files are staged and written.
    /// </summary>
    public async Task<BackupExportResult> ExportAsync(
        string destinationPath,
        string passphrase,
        bool overwrite = false,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(passphrase);

        destinationPath = Path.GetFullPath(destinationPath);
        // Compared after normalization and case-insensitively, so "x.MVBACKUP" is accepted and
        // "x.mvbackup.zip" is not.
        if (!string.Equals(Path.GetExtension(destinationPath), DailyAutoBackup.FileExtension, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Portable backups must use the .mvbackup file extension.", nameof(destinationPath));
        if (IsForbiddenDestination(destinationPath))
            throw new InvalidOperationException(BackupDestinationGuard.ForbiddenMessage);

        // A filesystem root has no parent directory and is rejected here.
        var destinationDirectory = Path.GetDirectoryName(destinationPath)
            ?? throw new ArgumentException("The backup destination has no parent directory.", nameof(destinationPath));
        // The parent folder is created before the existence check, so it remains even if the next
        // line throws.
        Directory.CreateDirectory(destinationDirectory);
        // An early check only; the final move receives the same overwrite flag, so a file that
        // appears later still makes the move throw when overwrite is false.
        if (File.Exists(destinationPath) && !overwrite)
            throw new IOException("The selected backup file already exists. Choose another name or confirm replacement.");

        // Checked before the gate is entered, so a cancelled request does not take the lease.
        cancellationToken.ThrowIfCancellationRequested();
        // The lease is released only when the awaited export below finishes or throws, because the
        // await sits inside the using scope.
        using var maintenanceLease = _maintenanceGate.Enter(
            MaintenanceOperationKind.Backup,
            MaintenanceOperationPhase.Running);
        return await ExportExclusiveAsync(destinationPath, passphrase, overwrite, cancellationToken);
    }

    private async Task<BackupExportResult> ExportExclusiveAsync(
        string destinationPath,
        string passphrase,
        bool overwrite,
        CancellationToken cancellationToken)
    {
        // Each run gets its own GUID-named subfolder under the backup work root, so concurrent or
        // leftover work folders never collide.
        var workBase = _paths.BackupWorkRootPath;
        var workRoot = Path.Combine(workBase, Guid.NewGuid().ToString("N"));
        // The candidate sits in the destination's own folder with a hidden, GUID-suffixed name,
        // e.g. "b\x.mvbackup" stages as "b\.x.mvbackup.<32 hex digits>.partial", so promotion is a
        // rename within one directory.
        var candidatePath = Path.Combine(
            Path.GetDirectoryName(destinationPath)!,
            $".{Path.GetFileName(destinationPath)}.{Guid.NewGuid():N}.partial");
        // These flags tell the finally block which cleanup steps are still owed.
        var promoted = false;
        var workCleaned = false;
        byte[]? portableVaultKey = null;
        Exception? operationFailure = null;

        try
        {
            Directory.CreateDirectory(workRoot);
            var databaseWork = Path.Combine(workRoot, "databases");
            Directory.CreateDirectory(databaseWork);
            var vaultSnapshotPath = Path.Combine(databaseWork, "QuadaLix.vault.db");
            // Without a database file there is nothing to snapshot, so the export fails with the
            // "missing_vault" code.
            if (!File.Exists(_paths.DatabasePath))
                throw new VaultKeyException("missing_vault", "The Vault database does not exist, so a portable backup cannot be created.", null);

            // Hold the lifetime lease and Ready invariant through the independent validation below.
            using var vaultKeyLease = await _vaultDatabase.AcquireReadyKeyAsync(cancellationToken);
            // A separate copy of the key travels in the payload; it is zeroed once encryption is
            // done or, on failure, in the finally block.
            portableVaultKey = vaultKeyLease.Key.CopyForPortableBackup();
            // The snapshot is taken with the leased key, so it is an encrypted vault copy, not
            // plaintext data.
            await _vaultDatabase.CreateBackupSnapshotAsync(vaultSnapshotPath, vaultKeyLease.Key, cancellationToken);

            // List order is manifest order and TAR order, and the validator requires entries in
            // exactly this sequence: database, key, then the optional recovery sidecar.
            var payload = new List<BackupPayloadItem>
            {
                await DescribeFileAsync("databases/QuadaLix.vault.db", "encrypted_vault_snapshot", vaultSnapshotPath, cancellationToken),
                DescribeMemory("keys/vault.key", "portable_vault_key", portableVaultKey)
            };
            // The recovery sidecar is optional; when present it is copied first so the hash and
            // the later TAR read see the same stable bytes.
            if (File.Exists(_paths.RecoveryPath))
            {
                var keyWork = Path.Combine(workRoot, "keys");
                Directory.CreateDirectory(keyWork);
                var recoverySnapshotPath = Path.Combine(keyWork, "vault.recovery.json");
                await CopySnapshotFileAsync(_paths.RecoveryPath, recoverySnapshotPath, cancellationToken);
                payload.Add(await DescribeFileAsync(
                    "keys/vault.recovery.json",
                    "vault_recovery_sidecar",
                    recoverySnapshotPath,
                    cancellationToken));
            }

            // Round-trip "O" text, compared ordinally with the value read back from the container.
            var createdAtUtc = DateTimeOffset.UtcNow.ToString("O");
            var manifestBytes = CreateManifestBytes(createdAtUtc, payload);
            var encryptedContainer = await EncryptPayloadAsync(
                candidatePath,
                passphrase,
                manifestBytes,
                payload,
                cancellationToken);
            // Zeroed as soon as the TAR has been consumed; nulling it stops the finally block from
            // zeroing it a second time.
            CryptographicOperations.ZeroMemory(portableVaultKey);
            portableVaultKey = null;

            // Staging is removed before validation, which reads only the encrypted candidate; if
            // this throws, the finally block retries the deletion.
            DeleteWorkDirectory(workRoot, workBase);
            workCleaned = true;

            // Validate before promotion from the actual container bytes that will remain at the destination.
            var validation = await ValidateContainerAsync(candidatePath, passphrase, cancellationToken);
            // Promotion requires three matches: the plaintext hash reported by encryption equals
            // the one recomputed while decrypting, the entry count equals the payload count, and
            // the manifest's creation time equals the one written.
            if (!string.Equals(encryptedContainer.PlaintextSha256, validation.Container.PlaintextSha256, StringComparison.Ordinal)
                || validation.PayloadEntryCount != payload.Count
                || !string.Equals(validation.CreatedAtUtc, createdAtUtc, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("The completed backup did not match the independently validated payload.");
            }

            // Only after this move succeeds does the candidate stop being subject to deletion in
            // the finally block.
            File.Move(candidatePath, destinationPath, overwrite: overwrite);
            promoted = true;
            // The reported size is read from the promoted file itself.
            var destinationLength = new FileInfo(destinationPath).Length;
            _logger.LogInformation(
                "Portable backup exported. Destination={DestinationPath} ContainerBytes={ContainerBytes} PayloadEntries={PayloadEntries} Format={BackupFormat}",
                destinationPath, destinationLength, validation.PayloadEntryCount, BackupFormatName);

            return new BackupExportResult(
                destinationPath, destinationLength, validation.PayloadEntryCount, BackupFormatName,
                validation.Container.PlaintextSha256, createdAtUtc);
        }
        catch (Exception failure)
        {
            // Remembered so that a cleanup error in the finally block does not replace the
            // original failure.
            operationFailure = failure;
            throw;
        }
        finally
        {
            // Cleanup keeps the first cleanup error and raises it as an IOException only when the
            // export itself did not fail; otherwise cleanup errors are just logged.
            Exception? cleanupFailure = null;
            if (portableVaultKey is not null)
                CryptographicOperations.ZeroMemory(portableVaultKey);
            // Also true when the deletion before validation threw, so that removal is attempted
            // again here.
            if (!workCleaned && Directory.Exists(workRoot))
            {
                try { DeleteWorkDirectory(workRoot, workBase); }
                catch (Exception error)
                {
                    _logger.LogWarning(error, "Portable backup staging cleanup failed. WorkRoot={WorkRoot}", workRoot);
                    cleanupFailure = error;
                }
            }
            // An unpromoted candidate is removed whether it failed validation or encryption
            // stopped part-way.
            if (!promoted && File.Exists(candidatePath))
            {
                try { File.Delete(candidatePath); }
                catch (Exception error)
                {
                    _logger.LogWarning(error, "Portable backup encrypted-candidate cleanup failed. CandidatePath={CandidatePath}", candidatePath);
                    // Keeps the work-folder error if both cleanups failed.
                    cleanupFailure ??= error;
                }
            }
            if (cleanupFailure is not null && operationFailure is null)
                throw new IOException("PelriTo could not clean all temporary backup material.", cleanupFailure);
        }
    }

    /// <summary>
    /// Copies a file using bounded memory and flushes the copy to disk.
    /// </summary>
    private static async Task CopySnapshotFileAsync(
        string sourcePath,
        string destinationPath,
        CancellationToken cancellationToken)
    {
        // The source is opened for reading while still shareable for reads; the copy is created
        // with CreateNew, so a leftover file at the staging path fails the copy instead of being
        // overwritten.
        using var source = new FileStream(
            sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read,
            CopyBufferBytes, FileOptions.Asynchronous | FileOptions.SequentialScan);
        using var destination = new FileStream(
            destinationPath, FileMode.CreateNew, FileAccess.Write, FileShare.None,
            CopyBufferBytes, FileOptions.Asynchronous | FileOptions.WriteThrough);
        await source.CopyToAsync(destination, CopyBufferBytes, cancellationToken);
        // FlushAsync empties the managed buffer; Flush(flushToDisk: true) then asks the OS to
        // persist the copy before it is hashed and archived.
        await destination.FlushAsync(cancellationToken);
        destination.Flush(flushToDisk: true);
    }

    /// <summary>
    /// Prefers the informational version, falls back to the assembly version, and uses "0.1.0" only
    /// when neither is available.
    /// </summary>
    private static string GetProductVersion()
    {
        var assembly = typeof(BackupExportService).Assembly;
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational)) return informational;
        return assembly.GetName().Version?.ToString() ?? "0.1.0";
    }

    /// <summary>
    /// Hashes the whole file and keeps only its path, so the TAR producer reopens the file later
    /// instead of holding its bytes in memory.
    /// </summary>
    private static async Task<BackupPayloadItem> DescribeFileAsync(
        string archivePath, string role, string filePath, CancellationToken cancellationToken)
    {
        using var stream = new FileStream(
            filePath, FileMode.Open, FileAccess.Read, FileShare.Read,
            CopyBufferBytes, FileOptions.Asynchronous | FileOptions.SequentialScan);
        // Length is read after hashing; both the hash and the size describe the bytes present at
        // this moment.
        var checksum = await SHA256.HashDataAsync(stream, cancellationToken);
        return new BackupPayloadItem(archivePath, role, filePath, null, stream.Length,
            Convert.ToHexString(checksum));
    }

    /// <summary>
    /// In-memory items carry their bytes directly; Convert.ToHexString gives uppercase hex,
    /// matching the form HashEntryAsync produces when validating.
    /// </summary>
    private static BackupPayloadItem DescribeMemory(string archivePath, string role, byte[] content) =>
        new(archivePath, role, null, content, content.Length, Convert.ToHexString(SHA256.HashData(content)));

    private static byte[] CreateManifestBytes(
        string createdAtUtc,
        IReadOnlyList<BackupPayloadItem> payload)
    {
        // Entries list path, role, size and hash in payload order; storage_root names the archive
        // path of the portable key.
        var manifest = new
        {
            format_version = 1,
            product = "QuadaLix",
            created_at_utc = createdAtUtc,
            product_version = GetProductVersion(),
            payload_format = PayloadFormat,
            storage_root = "keys/vault.key",
            entries = payload.Select(item => new { path = item.ArchivePath, role = item.Role, size = item.Size, sha256 = item.Sha256 })
        };
        return JsonSerializer.SerializeToUtf8Bytes(manifest, ManifestJsonOptions);
    }

    private static async Task<BackupContainerInfo> EncryptPayloadAsync(
        string candidatePath,
        string passphrase,
        byte[] manifestBytes,
        IReadOnlyList<BackupPayloadItem> payload,
        CancellationToken cancellationToken)
    {
        // The pipe bounds the outstanding TAR bytes between the producer and the encrypting consumer.
        var pipe = new Pipe(new PipeOptions(pauseWriterThreshold: 2 * 1024 * 1024, resumeWriterThreshold: 1024 * 1024));
        // Both tasks are started before either is awaited, because each can block on the pipe
        // until the other progresses.
        var producer = ProduceTarAsync(pipe.Writer, manifestBytes, payload, cancellationToken);
        var consumer = EncryptPipeAsync(pipe.Reader, candidatePath, passphrase, cancellationToken);

        // WhenAll surfaces a failure from either side before the consumer's result is read.
        await Task.WhenAll(producer, consumer);
        return await consumer;
    }

    private static async Task ProduceTarAsync(
        PipeWriter pipeWriter,
        byte[] manifestBytes,
        IReadOnlyList<BackupPayloadItem> payload,
        CancellationToken cancellationToken)
    {
        Exception? failure = null;
        try
        {
            // Streams are left open so that the pipe writer is completed explicitly in the finally
            // block, carrying any failure to the reader.
            using var output = pipeWriter.AsStream(leaveOpen: true);
            // Disposing the TarWriter at the end of the try block writes the end-of-archive
            // records before the writer is completed.
            await using var tar = new TarWriter(output, TarEntryFormat.Pax, leaveOpen: true);
            // The manifest must be the first entry; the validator rejects any archive that does
            // not begin with it.
            await WriteTarEntryAsync(tar, "manifest.json", new MemoryStream(manifestBytes, writable: false), cancellationToken);

            foreach (var item in payload)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (item.FilePath is not null)
                {
                    using var content = new FileStream(
                        item.FilePath, FileMode.Open, FileAccess.Read, FileShare.Read,
                        CopyBufferBytes, FileOptions.Asynchronous | FileOptions.SequentialScan);
                    await WriteTarEntryAsync(tar, item.ArchivePath, content, cancellationToken);
                }
                else
                {
                    // A memory item with no content is an inconsistent payload and stops the
                    // archive.
                    using var content = new MemoryStream(item.MemoryContent
                        ?? throw new InvalidOperationException("Backup payload " + item.ArchivePath + " has no content."), writable: false);
                    await WriteTarEntryAsync(tar, item.ArchivePath, content, cancellationToken);
                }
            }
        }
        catch (Exception error)
        {
            failure = error;
            throw;
        }
        finally
        {
            // Always completes the writer, so an encryption-consumer failure releases
            // this producer and the outer operation cannot hang waiting for TAR work.
            await pipeWriter.CompleteAsync(failure);
        }
    }

    private static async Task<BackupContainerInfo> EncryptPipeAsync(
        PipeReader pipeReader,
        string candidatePath,
        string passphrase,
        CancellationToken cancellationToken)
    {
        Exception? failure = null;
        try
        {
            using var input = pipeReader.AsStream(leaveOpen: true);
            // The container module alone encrypts the TAR stream into the candidate file and
            // reports the plaintext hash used later in the comparison.
            return await BackupContainerV1.EncryptStreamToFileAtomicallyAsync(
                input, candidatePath, passphrase, cancellationToken);
        }
        catch (Exception error)
        {
            failure = error;
            throw;
        }
        finally
        {
            // Completing the reader with the failure makes the producer's pending writes end
            // instead of waiting on a pipe nobody reads.
            await pipeReader.CompleteAsync(failure);
        }
    }

    private static async Task WriteTarEntryAsync(
        TarWriter tar, string archivePath, Stream content, CancellationToken cancellationToken)
    {
        // A fixed Unix-epoch modification time keeps entry headers independent of the staged
        // files' timestamps.
        var entry = new PaxTarEntry(TarEntryType.RegularFile, archivePath)
        {
            DataStream = content,
            ModificationTime = DateTimeOffset.UnixEpoch
        };
        await tar.WriteEntryAsync(entry, cancellationToken);
    }

    internal static async Task<BackupValidationResult> ValidateContainerAsync(
        string containerPath, string passphrase, CancellationToken cancellationToken = default)
    {
        // Independently replays the decrypted stream through a bounded pipe into the TAR parser.
        var pipe = new Pipe(new PipeOptions(pauseWriterThreshold: 2 * 1024 * 1024, resumeWriterThreshold: 1024 * 1024));
        // Decryption and parsing run concurrently; neither result is trusted until both tasks have
        // completed.
        var decrypt = DecryptToPipeAsync(pipe.Writer, containerPath, passphrase, cancellationToken);
        var validate = ValidateTarFromPipeAsync(pipe.Reader, cancellationToken);

        await Task.WhenAll(decrypt, validate);
        var payload = await validate;
        // The container info, including the plaintext hash, comes from the decrypting side.
        var containerInfo = await decrypt;
        return new BackupValidationResult(containerInfo, payload.PayloadEntryCount, payload.CreatedAtUtc);
    }

    private static async Task<BackupContainerInfo> DecryptToPipeAsync(
        PipeWriter pipeWriter,
        string containerPath,
        string passphrase,
        CancellationToken cancellationToken)
    {
        Exception? failure = null;
        try
        {
            using var output = pipeWriter.AsStream(leaveOpen: true);
            // Pipe completion is handled in the finally block, so the parser sees end of data or
            // the decrypt failure.
            return await BackupContainerV1.DecryptFileToStreamAsync(containerPath, output, passphrase, cancellationToken);
        }
        catch (Exception error)
        {
            failure = error;
            throw;
        }
        finally
        {
            await pipeWriter.CompleteAsync(failure);
        }
    }

    private static async Task<(int PayloadEntryCount, string CreatedAtUtc)> ValidateTarFromPipeAsync(
        PipeReader pipeReader, CancellationToken cancellationToken)
    {
        Exception? failure = null;
        try
        {
            using var input = pipeReader.AsStream(leaveOpen: true);
            await using var tar = new TarReader(input, leaveOpen: true);
            // With copyData false each entry's data is read straight from the archive stream and
            // must be consumed before the next entry is requested, which the code below does.
            var first = await tar.GetNextEntryAsync(copyData: false, cancellationToken);
            if (first is null || first.EntryType != TarEntryType.RegularFile || !string.Equals(first.Name, "manifest.json", StringComparison.Ordinal))
                throw new InvalidOperationException("The backup payload does not begin with manifest.json.");

            // Read with a bounded, exact length before parsing, so an oversized manifest is
            // refused without buffering it.
            var manifestBytes = await ReadEntryBytesAsync(first, MaxManifestBytes, cancellationToken);
            var manifest = BackupPayloadManifestV1.Parse(manifestBytes);
            var seen = 0;
            // Manifest entries are matched to TAR entries one-for-one in order, with names
            // compared ordinally; a reordered or renamed entry fails.
            while (seen < manifest.Entries.Count)
            {
                var descriptor = manifest.Entries[seen];
                var entry = await tar.GetNextEntryAsync(copyData: false, cancellationToken);
                if (entry is null || entry.EntryType != TarEntryType.RegularFile || !string.Equals(entry.Name, descriptor.Path, StringComparison.Ordinal))
                    throw new InvalidOperationException("The backup payload does not match manifest entry: " + descriptor.Path);
                // Both size and hash must match the manifest; the hex strings are compared
                // ordinally, relying on both sides producing the same case.
                var (actualSize, actualSha) = await HashEntryAsync(entry, cancellationToken);
                if (actualSize != descriptor.Size || !string.Equals(actualSha, descriptor.Sha256, StringComparison.Ordinal))
                    throw new InvalidOperationException("The backup payload checksum does not match: " + descriptor.Path);
                // The portable key entry must also be exactly the size the vault key service
                // defines.
                if (string.Equals(descriptor.Path, "keys/vault.key", StringComparison.Ordinal) && actualSize != VaultKeyService.VaultKeyByteCount)
                    throw new InvalidOperationException("The portable Vault key does not have the required size.");
                seen++;
            }
            // Any entry after the listed ones makes the whole container invalid.
            var extra = await tar.GetNextEntryAsync(copyData: false, cancellationToken);
            if (extra is not null) throw new InvalidOperationException("The backup payload contains entries not listed in its manifest.");

            return (manifest.Entries.Count, manifest.CreatedAtUtc);
        }
        catch (Exception error)
        {
            failure = error;
            throw;
        }
        finally
        {
            await pipeReader.CompleteAsync(failure);
        }
    }

    private static async Task<byte[]> ReadEntryBytesAsync(TarEntry entry, int maxBytes, CancellationToken cancellationToken)
    {
        // A negative length, a length over the limit, or a missing data stream are all rejected
        // before allocation.
        if (entry.DataStream is null || entry.Length < 0 || entry.Length > maxBytes)
            throw new InvalidOperationException("The backup manifest is missing or exceeds its size limit.");
        var result = new byte[checked((int)entry.Length)];
        // Throws if the stream ends before the declared length is read.
        await entry.DataStream.ReadExactlyAsync(result, cancellationToken);
        return result;
    }

    private static async Task<(long Size, string Sha256)> HashEntryAsync(TarEntry entry, CancellationToken cancellationToken)
    {
        var content = entry.DataStream;
        // A zero-length entry may have no data stream; it then hashes as empty content with size
        // 0.
        if (entry.Length < 0 || (entry.Length > 0 && content is null))
            throw new InvalidOperationException("The backup payload entry has no readable content: " + entry.Name);

        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[CopyBufferBytes];
        long total = 0;
        try
        {
            while (content is not null)
            {
                var read = await content.ReadAsync(buffer, cancellationToken);
                if (read == 0) break;
                hash.AppendData(buffer, 0, read);
                // Checked addition turns an impossible running total into an exception rather than
                // a wrapped size.
                total = checked(total + read);
            }
            return (total, Convert.ToHexString(hash.GetHashAndReset()));
        }
        finally
        {
            // The buffer held plaintext payload bytes, including the portable key, so it is wiped
            // even when reading fails.
            CryptographicOperations.ZeroMemory(buffer);
        }
    }

    internal static bool IsSafeRelativePath(string path) => BackupPayloadManifestV1.IsSafeRelativePath(path);

    /// <summary>
    /// Checks the candidate against the data root and the work root.
    /// See <see cref="BackupDestinationGuard"/>.
    /// </summary>
    internal bool IsForbiddenDestination(string candidatePath) =>
        BackupDestinationGuard.IsForbidden(candidatePath, _paths.Root, _paths.WorkRootPath);

    /// <summary>
    /// Timestamped automatic-backup name with the local date and time.
    /// </summary>
    internal static string FormatAutoBackupFileName(string machineName, DateTime timestamp) =>
        $"QuadaLix_AutoBackup_{SanitizeMachineToken(machineName)}_{timestamp:yyyy-MM-dd_HHmmss}{DailyAutoBackup.FileExtension}";

    /// <summary>
    /// Manual backups differ from automatic ones only by the "Backup" prefix, so automatic-backup
    /// pruning can tell them apart.
    /// </summary>
    internal static string FormatBackupFileName(string machineName, DateTime timestamp) =>
        $"QuadaLix_Backup_{SanitizeMachineToken(machineName)}_{timestamp:yyyy-MM-dd_HHmmss}{DailyAutoBackup.FileExtension}";

    /// <summary>
    /// Invalid filename characters become '_'; empty or fully invalid names become "Unknown".
    /// </summary>
    internal static string SanitizeMachineToken(string machineName)
    {
        // Whitespace-only or empty names become "Unknown".
        if (string.IsNullOrWhiteSpace(machineName)) return "Unknown";
        var invalid = Path.GetInvalidFileNameChars();
        // Trimmed first; then each invalid file-name character is replaced, e.g. "A/B" becomes
        // "A_B", while "/" alone becomes "Unknown" because no valid character remains.
        var chars = machineName.Trim().ToCharArray();
        var anyValid = false;
        for (var i = 0; i < chars.Length; i++)
        {
            if (Array.IndexOf(invalid, chars[i]) >= 0) chars[i] = '_';
            else anyValid = true;
        }
        return anyValid ? new string(chars) : "Unknown";
    }

    private static string[] ListMvbackupFileNames(string folder)
    {
        // A missing folder is treated as holding no backups rather than as an error.
        if (!Directory.Exists(folder)) return Array.Empty<string>();
        // Only bare file names are returned, which is what the due check and pruning compare.
        var paths = Directory.GetFiles(folder, "*.mvbackup");
        var names = new List<string>(paths.Length);
        for (var i = 0; i < paths.Length; i++)
        {
            var name = Path.GetFileName(paths[i]);
            if (!string.IsNullOrWhiteSpace(name)) names.Add(name);
        }
        return names.ToArray();
    }

    private void PruneThisMachineAutoBackups(string folder, string machineToken)
    {
        var names = ListMvbackupFileNames(folder);
        // DailyAutoBackup chooses which of this machine's automatic backups exceed the keep count.
        var toDelete = DailyAutoBackup.FilesToDelete(names, machineToken, keepCount: DailyAutoBackup.KeepCount);
        for (var i = 0; i < toDelete.Count; i++)
        {
            var path = Path.Combine(folder, toDelete[i]);
            // Each deletion is independent; one failure is logged and the rest are still
            // attempted.
            try { File.Delete(path); }
            catch (Exception error) { _logger.LogWarning(error, "PelriTo could not delete an old automatic backup."); }
        }
    }

    private static void DeleteWorkDirectory(string workRoot, string workBase)
    {
        // The trailing separator stops a sibling such as "work2" from passing as inside "work";
        // the comparison ignores case.
        var safeBase = Path.GetFullPath(workBase).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var fullRoot = Path.GetFullPath(workRoot);
        if (!fullRoot.StartsWith(safeBase, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Refusing to remove backup work outside its owned root: " + fullRoot);
        // Deletion happens only after the path is proven to lie under the owned work base.
        if (Directory.Exists(fullRoot)) Directory.Delete(fullRoot, recursive: true);
    }
}
