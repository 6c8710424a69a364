/*
 * Keeps the vault's 256-bit key on disk as a JSON envelope. The raw key is wrapped by an
 * IVaultKeyProtector (DPAPI by default) and stored as Base64, alongside a format version, a
 * protection name and a creation time. VaultKeyService creates the key once, reads it back,
 * unwraps it with a chosen protector, re-wraps it under a different protector, or writes a fresh
 * envelope for a restored portable key. Every envelope write goes through a temp file and
 * File.Move, so the key path never holds a partly written file. Unwrapped bytes live in
 * VaultKeyMaterial, which zeroes them on Dispose, and failures surface as VaultKeyException with a
 * short reason code.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuadaLix.Kernel;

/// <summary>
/// Reason holds a short code such as missing_key, invalid_key_envelope, key_unavailable or
/// key_creation_failed, kept separate from the readable message. The service methods below attach
/// the lower-level failure as InnerException.
/// </summary>
internal sealed class VaultKeyException : Exception
{
    public VaultKeyException(string reason, string message, Exception? innerException = null)
        : base(message, innerException)
    {
        Reason = reason;
    }

    public string Reason { get; }
}

/// <summary>
/// Takes the passed array itself as its key storage and zeroes it on Dispose. After disposal,
/// Length reports 0 and both accessors throw ObjectDisposedException. Created is true only when the
/// key was generated by the call that returned it, rather than read from an existing envelope.
/// </summary>
internal sealed class VaultKeyMaterial : IDisposable
{
    private byte[]? _keyBytes;

    public VaultKeyMaterial(byte[] keyBytes, bool created)
    {
        _keyBytes = keyBytes;
        Created = created;
    }

    public bool Created { get; }

    public int Length => _keyBytes?.Length ?? 0;

    /// <summary>
    /// The password is the Base64 text of the key; a 32-byte key gives 44 characters ending in one
    /// '='.
    /// </summary>
    internal string CreateConnectionPassword()
    {
        ObjectDisposedException.ThrowIf(_keyBytes is null, this);
        return Convert.ToBase64String(_keyBytes);
    }

    /// <summary>
    /// Returns an independent array, so disposing this object does not clear it; the caller must
    /// clear it.
    /// </summary>
    internal byte[] CopyForPortableBackup()
    {
        ObjectDisposedException.ThrowIf(_keyBytes is null, this);
        return _keyBytes.ToArray();
    }

    /// <summary>
    /// Safe to call twice: the second call finds the field null and returns.
    /// </summary>
    public void Dispose()
    {
        if (_keyBytes is null)
        {
            return;
        }

        CryptographicOperations.ZeroMemory(_keyBytes);
        _keyBytes = null;
    }
}

/// <summary>
/// Serialized with snake_case names (format_version, protection, created_at_utc, protected_key).
/// CreatedAtUtc holds a round-trip "O" timestamp, and ProtectedKey holds the Base64 of the
/// protector's output.
/// </summary>
internal sealed record VaultKeyEnvelope(
    int FormatVersion,
    string Protection,
    string CreatedAtUtc,
    string ProtectedKey);

internal sealed class VaultKeyService
{
    internal const int CurrentEnvelopeVersion = 1;
    internal const int VaultKeyByteCount = 32;
    /// <summary>
    /// Web defaults make property matching case-insensitive on read; the snake-case policy decides
    /// the names that are written.
    /// </summary>
    private static readonly JsonSerializerOptions EnvelopeJsonOptions = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        WriteIndented = true
    };

    private readonly VaultStoragePaths _paths;
    private readonly IVaultKeyProtector _protector;

    /// <summary>
    /// Uses DPAPI for the current user; the second overload accepts any other protector.
    /// </summary>
    internal VaultKeyService(VaultStoragePaths paths)
        : this(paths, new DpapiVaultKeyProtector())
    {
    }

    internal VaultKeyService(VaultStoragePaths paths, IVaultKeyProtector protector)
    {
        _paths = paths;
        _protector = protector;
    }

    /// <summary>
    /// If an envelope already exists, its key is returned and nothing is replaced. Otherwise the
    /// method generates 32 random bytes, wraps them, and writes the envelope without overwriting.
    /// The raw key passes to the returned VaultKeyMaterial only when that write succeeds.
    /// </summary>
    internal async Task<VaultKeyMaterial> CreateForNewVaultAsync(
        CancellationToken cancellationToken = default)
    {
        if (File.Exists(_paths.KeyPath))
        {
            return await ReadExistingAsync(created: false, cancellationToken).ConfigureAwait(false);
        }

        EnsureKeyDirectoryExists();
        var keyBytes = RandomNumberGenerator.GetBytes(VaultKeyByteCount);
        // Records whether keyBytes now belongs to the returned material; in every other case,
        // including a lost race, finally zeroes it.
        var keyOwnershipTransferred = false;
        byte[]? protectedKey = null;
        try
        {
            protectedKey = _protector.Protect(keyBytes);
            var envelope = new VaultKeyEnvelope(
                CurrentEnvelopeVersion,
                _protector.ProtectionName,
                DateTimeOffset.UtcNow.ToString("O"),
                Convert.ToBase64String(protectedKey));

            // False comes only from a non-overwriting move that found the key file already
            // present. Control then leaves the try, this key is zeroed, and the read at the end
            // runs.
            if (await TryWriteEnvelopeAtomicallyAsync(envelope, cancellationToken).ConfigureAwait(false))
            {
                keyOwnershipTransferred = true;
                return new VaultKeyMaterial(keyBytes, created: true);
            }
        }
        catch (VaultKeyException)
        {
            // VaultKeyExceptions pass through unchanged, so their reasons are not rewritten as
            // key_creation_failed.
            throw;
        }
        catch (Exception exception) when (
            exception is CryptographicException or IOException or UnauthorizedAccessException)
        {
            throw new VaultKeyException(
                "key_creation_failed",
                "The Vault key could not be protected or persisted.",
                exception);
        }
        finally
        {
            // The wrapped copy is cleared in every outcome, because the envelope already holds its
            // Base64 text.
            if (protectedKey is not null)
            {
                CryptographicOperations.ZeroMemory(protectedKey);
            }

            if (!keyOwnershipTransferred)
            {
                CryptographicOperations.ZeroMemory(keyBytes);
            }
        }

        // Another instance created the protected envelope while this call was running.
        return await ReadExistingAsync(created: false, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Unlike CreateForNewVaultAsync, a missing envelope is an error here, not a cue to generate a
    /// key.
    /// </summary>
    internal Task<VaultKeyMaterial> ReadExistingRequiredAsync(
        CancellationToken cancellationToken = default)
    {
        if (!File.Exists(_paths.KeyPath))
        {
            throw new VaultKeyException("missing_key", "The Vault key envelope is missing.");
        }

        return ReadExistingAsync(created: false, cancellationToken);
    }

    /// <summary>
    /// Requires both the database file and the envelope. The database check runs first, so with
    /// neither file present the reason is missing_vault.
    /// </summary>
    internal Task<VaultKeyMaterial> ReadForPortableBackupAsync(
        CancellationToken cancellationToken = default)
    {
        if (!File.Exists(_paths.DatabasePath))
        {
            throw new VaultKeyException(
                "missing_vault",
                "The Vault database does not exist, so a portable backup cannot be created.");
        }

        return ReadExistingRequiredAsync(cancellationToken);
    }

    /// <summary>
    /// Unwraps the stored key with a caller-chosen protector instead of the service's own, after an
    /// exact ordinal match of the envelope's protection name. A protector that also implements
    /// IPreparedVaultKeyProtector is prepared first with the window handle. ClearPreparedKey is
    /// called on it afterwards whether unwrapping succeeded or not.
    /// </summary>
    internal async Task<VaultKeyMaterial> UnwrapExistingWithAsync(
        IVaultKeyProtector protector,
        nint hwnd,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(protector);

        if (!File.Exists(_paths.KeyPath))
        {
            throw new VaultKeyException("missing_key", "The Vault key envelope is missing.");
        }

        var envelope = await ReadEnvelopeMetadataAsync(cancellationToken).ConfigureAwait(false);
        if (!string.Equals(envelope.Protection, protector.ProtectionName, StringComparison.Ordinal))
        {
            throw new VaultKeyException(
                "invalid_key_envelope",
                "The Vault key envelope is not wrapped by the requested protector.");
        }

        var prepared = protector as IPreparedVaultKeyProtector;
        byte[]? protectedKey = null;
        byte[]? keyBytes = null;
        try
        {
            if (prepared is not null)
            {
                await prepared.PrepareAsync(hwnd, VaultKeyPrepareMode.UnwrapExisting, cancellationToken)
                    .ConfigureAwait(false);
            }

            // The wrapped bytes are cleared as soon as Unprotect returns; nulling the variable
            // keeps finally from clearing them again.
            protectedKey = Convert.FromBase64String(envelope.ProtectedKey);
            keyBytes = protector.Unprotect(protectedKey);
            CryptographicOperations.ZeroMemory(protectedKey);
            protectedKey = null;

            // Output of any length other than 32 bytes is rejected, and finally then zeroes the
            // unusable bytes.
            if (keyBytes.Length != VaultKeyByteCount)
            {
                throw new VaultKeyException(
                    "invalid_key_envelope",
                    "The Vault key envelope did not contain a 256-bit key.");
            }

            var material = new VaultKeyMaterial(keyBytes, created: false);
            // Nulling keyBytes hands the array to the material, so finally does not zero the key
            // being returned.
            keyBytes = null;
            return material;
        }
        catch (VaultKeyException)
        {
            throw;
        }
        catch (Exception exception) when (exception is CryptographicException or IOException
            or UnauthorizedAccessException or FormatException or JsonException)
        {
            // Bad Base64 (FormatException), protector failures and IO errors all become
            // key_unavailable, with the original exception kept as InnerException.
            throw new VaultKeyException(
                "key_unavailable",
                "The Vault key could not be unwrapped.",
                exception);
        }
        finally
        {
            prepared?.ClearPreparedKey();
            if (protectedKey is not null)
            {
                CryptographicOperations.ZeroMemory(protectedKey);
            }

            if (keyBytes is not null)
            {
                CryptographicOperations.ZeroMemory(keyBytes);
            }
        }
    }

    /// <summary>
    /// Moves the stored key from one protector to another. It unwraps with the source, wraps with
    /// the destination, overwrites the envelope in one move, then asks the source to discard its
    /// credential. Every buffer holding raw or wrapped key bytes is zeroed in finally, and both
    /// prepared protectors are cleared there.
    /// </summary>
    internal async Task<VaultKeyMaterial> RewrapExistingAsync(
        IVaultKeyProtector sourceProtector,
        IVaultKeyProtector destinationProtector,
        nint hwnd,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(sourceProtector);
        ArgumentNullException.ThrowIfNull(destinationProtector);
        // Re-wrapping onto the same protection name is refused up front, before any file access.
        if (string.Equals(
            sourceProtector.ProtectionName,
            destinationProtector.ProtectionName,
            StringComparison.Ordinal))
        {
            throw new VaultKeyException(
                "invalid_rewrap",
                "Source and destination Vault-key wraps must differ.");
        }

        if (!File.Exists(_paths.KeyPath))
        {
            throw new VaultKeyException("missing_key", "The Vault key envelope is missing.");
        }

        /*
         * A destination wrap is destructive: the old protector key may be discarded immediately
         * after the atomic replacement. Therefore the envelope is first loaded and its source
         * protector is strictly verified. A destination operation must not bypass that check.
         */
        var envelope = await ReadEnvelopeMetadataAsync(cancellationToken).ConfigureAwait(false);
        if (!string.Equals(envelope.Protection, sourceProtector.ProtectionName, StringComparison.Ordinal))
        {
            throw new VaultKeyException(
                "invalid_key_envelope",
                "The Vault key envelope is not wrapped by the source protector.");
        }

        var sourcePrepared = sourceProtector as IPreparedVaultKeyProtector;
        var destinationPrepared = destinationProtector as IPreparedVaultKeyProtector;
        byte[]? protectedKey = null;
        byte[]? keyBytes = null;
        byte[]? newProtectedKey = null;
        VaultKeyMaterial? material = null;
        try
        {
            // The source is prepared and unwrapped before the destination is prepared in
            // CreateAndWrap mode. If unwrapping fails, the destination is never prepared.
            if (sourcePrepared is not null)
            {
                await sourcePrepared.PrepareAsync(hwnd, VaultKeyPrepareMode.UnwrapExisting, cancellationToken)
                    .ConfigureAwait(false);
            }

            protectedKey = Convert.FromBase64String(envelope.ProtectedKey);
            keyBytes = sourceProtector.Unprotect(protectedKey);
            CryptographicOperations.ZeroMemory(protectedKey);
            protectedKey = null;

            if (keyBytes.Length != VaultKeyByteCount)
            {
                throw new VaultKeyException(
                    "invalid_key_envelope",
                    "The Vault key envelope did not contain a 256-bit key.");
            }

            if (destinationPrepared is not null)
            {
                await destinationPrepared.PrepareAsync(hwnd, VaultKeyPrepareMode.CreateAndWrap, cancellationToken)
                    .ConfigureAwait(false);
            }

            newProtectedKey = destinationProtector.Protect(keyBytes);
            var newEnvelope = new VaultKeyEnvelope(
                CurrentEnvelopeVersion,
                destinationProtector.ProtectionName,
                DateTimeOffset.UtcNow.ToString("O"),
                Convert.ToBase64String(newProtectedKey));
            // Until this move the key path still holds the source-wrapped envelope. Overwrite is
            // true, so the move replaces the existing file instead of hitting the exists case.
            if (!await TryWriteEnvelopeAtomicallyAsync(newEnvelope, _paths.KeyPath, cancellationToken, overwrite: true)
                .ConfigureAwait(false))
            {
                throw new IOException("The Vault key envelope could not be replaced atomically.");
            }

            // Discarding happens only after the new envelope is on disk. Cancellation and
            // VaultKeyException from it still propagate; any other failure is caught and ignored.
            if (sourcePrepared is not null)
            {
                try
                {
                    await sourcePrepared.DiscardCredentialAsync(cancellationToken).ConfigureAwait(false);
                }
                catch (Exception discardException)
                    when (discardException is not OperationCanceledException and not VaultKeyException)
                {
                    /*
                     * The envelope has already been committed, so a failure to discard the old
                     * credential must not undo the re-wrap.
                     */
                }
            }

            // The key is copied for the caller because keyBytes is zeroed in finally on every
            // path.
            var materialBytes = new byte[keyBytes.Length];
            Buffer.BlockCopy(keyBytes, 0, materialBytes, 0, keyBytes.Length);
            material = new VaultKeyMaterial(materialBytes, created: false);
            return material;
        }
        catch (VaultKeyException)
        {
            material?.Dispose();
            throw;
        }
        catch (Exception exception) when (exception is CryptographicException or IOException
            or UnauthorizedAccessException or FormatException or JsonException)
        {
            material?.Dispose();
            throw new VaultKeyException(
                "key_rewrap_failed",
                "The Vault key could not be re-wrapped.",
                exception);
        }
        finally
        {
            // Both prepared protectors are cleared on every path, success or failure.
            sourcePrepared?.ClearPreparedKey();
            destinationPrepared?.ClearPreparedKey();

            if (protectedKey is not null)
            {
                CryptographicOperations.ZeroMemory(protectedKey);
            }

            if (keyBytes is not null)
            {
                CryptographicOperations.ZeroMemory(keyBytes);
            }

            if (newProtectedKey is not null)
            {
                CryptographicOperations.ZeroMemory(newProtectedKey);
            }
        }
    }

    /// <summary>
    /// Parses and checks the envelope without unwrapping it. A JSON null, a version other than 1,
    /// or a blank protection or protected_key each give invalid_key_envelope, as do JSON and IO
    /// errors. The returned Protection lets callers pick or verify a protector.
    /// </summary>
    internal async Task<VaultKeyEnvelope> ReadEnvelopeMetadataAsync(
        CancellationToken cancellationToken = default)
    {
        if (!File.Exists(_paths.KeyPath))
        {
            throw new VaultKeyException("missing_key", "The Vault key envelope is missing.");
        }

        try
        {
            var json = await File.ReadAllTextAsync(_paths.KeyPath, cancellationToken).ConfigureAwait(false);
            var envelope = JsonSerializer.Deserialize<VaultKeyEnvelope>(json, EnvelopeJsonOptions);
            if (envelope is null ||
                envelope.FormatVersion != CurrentEnvelopeVersion ||
                string.IsNullOrWhiteSpace(envelope.Protection) ||
                string.IsNullOrWhiteSpace(envelope.ProtectedKey))
            {
                throw new VaultKeyException(
                    "invalid_key_envelope",
                    "The Vault key envelope has an unsupported or incomplete format.");
            }

            return envelope;
        }
        catch (VaultKeyException)
        {
            throw;
        }
        catch (Exception exception) when (
            exception is JsonException or IOException or UnauthorizedAccessException)
        {
            throw new VaultKeyException(
                "invalid_key_envelope",
                "The Vault key envelope cannot be read.",
                exception);
        }
    }

    /// <summary>
    /// Wraps a 32-byte portable key with the service's own protector and writes a new envelope at
    /// destinationPath, which need not be the configured key path. An existing file is never
    /// replaced. The method checks for one up front, then moves without overwriting. If a file
    /// appears in between, the false result becomes an IOException and is reported as
    /// key_rewrap_failed.
    /// </summary>
    internal async Task CreateRestoredEnvelopeAsync(
        string destinationPath,
        ReadOnlyMemory<byte> portableKey,
        CancellationToken cancellationToken = default)
    {
        if (portableKey.Length != VaultKeyByteCount)
        {
            throw new VaultKeyException(
                "invalid_portable_key",
                "The portable Vault key must contain exactly 256 bits.");
        }

        // After normalization, a relative path resolves against the current directory, and the
        // parent is null only for a root path.
        destinationPath = Path.GetFullPath(destinationPath);
        Directory.CreateDirectory(
            Path.GetDirectoryName(destinationPath) ??
                throw new ArgumentException("The restored Vault key envelope has no parent directory.", nameof(destinationPath)));
        if (File.Exists(destinationPath))
        {
            throw new IOException("The restored Vault key envelope already exists: " + destinationPath);
        }

        byte[]? protectedKey = null;
        try
        {
            // The caller's key memory is only read and is left for the caller to clear; only the
            // wrapped copy is zeroed in finally.
            protectedKey = _protector.Protect(portableKey.Span);
            var envelope = new VaultKeyEnvelope(
                CurrentEnvelopeVersion,
                _protector.ProtectionName,
                DateTimeOffset.UtcNow.ToString("O"),
                Convert.ToBase64String(protectedKey));
            if (!await TryWriteEnvelopeAtomicallyAsync(
                    envelope,
                    destinationPath,
                    cancellationToken,
                    overwrite: false).ConfigureAwait(false))
            {
                throw new IOException("The restored Vault key envelope could not be created atomically.");
            }
        }
        catch (VaultKeyException)
        {
            throw;
        }
        catch (Exception exception) when (exception is CryptographicException or IOException or UnauthorizedAccessException)
        {
            throw new VaultKeyException(
                "key_rewrap_failed",
                "The portable Vault key could not be protected for the current Windows user.",
                exception);
        }
        finally
        {
            if (protectedKey is not null)
            {
                CryptographicOperations.ZeroMemory(protectedKey);
            }
        }
    }

    /// <summary>
    /// Reads with the service's own protector and requires the envelope's protection name to match
    /// it exactly. Protector failures (CryptographicException) become key_unavailable, while JSON,
    /// Base64 and IO errors become invalid_key_envelope.
    /// </summary>
    private async Task<VaultKeyMaterial> ReadExistingAsync(
        bool created,
        CancellationToken cancellationToken)
    {
        try
        {
            var envelope = await ReadEnvelopeMetadataAsync(cancellationToken).ConfigureAwait(false);
            if (!string.Equals(envelope.Protection, _protector.ProtectionName, StringComparison.Ordinal))
            {
                throw new VaultKeyException(
                    "invalid_key_envelope",
                    "The Vault key envelope has an unsupported or incomplete format.");
            }

            byte[]? protectedKey = null;
            byte[]? keyBytes = null;
            try
            {
                protectedKey = Convert.FromBase64String(envelope.ProtectedKey);
                keyBytes = _protector.Unprotect(protectedKey);
                if (keyBytes.Length != VaultKeyByteCount)
                {
                    throw new VaultKeyException(
                        "invalid_key_envelope",
                        "The Vault key envelope did not contain a 256-bit key.");
                }

                var material = new VaultKeyMaterial(keyBytes, created);
                // Ownership of keyBytes moves to the material; nulling it stops the inner finally
                // from zeroing the returned key.
                keyBytes = null;
                return material;
            }
            finally
            {
                if (protectedKey is not null)
                {
                    CryptographicOperations.ZeroMemory(protectedKey);
                }

                if (keyBytes is not null)
                {
                    CryptographicOperations.ZeroMemory(keyBytes);
                }
            }
        }
        catch (VaultKeyException)
        {
            throw;
        }
        catch (Exception exception) when (exception is JsonException or FormatException
            or CryptographicException or IOException or UnauthorizedAccessException)
        {
            throw new VaultKeyException(
                exception is CryptographicException ? "key_unavailable" : "invalid_key_envelope",
                exception is CryptographicException
                    ? "The Vault key cannot be unwrapped for the current Windows user."
                    : "The Vault key envelope cannot be read.",
                exception);
        }
    }

    /// <summary>
    /// Creates any missing parent folders of the key path; CreateDirectory does nothing when they
    /// already exist.
    /// </summary>
    private void EnsureKeyDirectoryExists()
    {
        var directory = Path.GetDirectoryName(_paths.KeyPath);
        if (string.IsNullOrWhiteSpace(directory))
        {
            throw new ArgumentException("The Vault key envelope has no parent directory.");
        }

        Directory.CreateDirectory(directory);
    }

    private Task<bool> TryWriteEnvelopeAtomicallyAsync(
        VaultKeyEnvelope envelope,
        CancellationToken cancellationToken) =>
        TryWriteEnvelopeAtomicallyAsync(envelope, _paths.KeyPath, cancellationToken);

    /// <summary>
    /// Writes the JSON to a uniquely named temp file beside keyPath, pushes it to disk, then moves
    /// it onto keyPath. The method returns false only when overwrite is false and the move fails
    /// because keyPath already exists; other failures propagate.
    /// </summary>
    private static async Task<bool> TryWriteEnvelopeAtomicallyAsync(
        VaultKeyEnvelope envelope,
        string keyPath,
        CancellationToken cancellationToken,
        bool overwrite = false)
    {
        // For a key path P the temp file is P.<32 hex digits>.tmp, in the same directory as P.
        var temporaryPath = $"{keyPath}.{Guid.NewGuid():N}.tmp";
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            var json = JsonSerializer.Serialize(envelope, EnvelopeJsonOptions);
            // CreateNew fails if that temp name already exists. FileShare.None keeps other handles
            // off the file while it is being written.
            using (var stream = new FileStream(
                temporaryPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 4096,
                FileOptions.WriteThrough))
            using (var writer = new StreamWriter(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false)))
            {
                // The writer emits UTF-8 without a byte-order mark. FlushAsync moves its buffer
                // into the stream, and Flush(true) then pushes the stream's data to storage before
                // the move makes it visible.
                await writer.WriteAsync(json.AsMemory(), cancellationToken).ConfigureAwait(false);
                await writer.FlushAsync(cancellationToken).ConfigureAwait(false);
                stream.Flush(flushToDisk: true);
            }

            try
            {
                // The exists check in the filter separates "another writer got there first" from
                // other IO errors, which still propagate.
                File.Move(temporaryPath, keyPath, overwrite);
                return true;
            }
            catch (IOException) when (!overwrite && File.Exists(keyPath))
            {
                return false;
            }
        }
        finally
        {
            // After a successful move the temp path no longer exists, so this only removes a temp
            // file left by a failed write.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }
}
