/*
 * Creates, stores and reads back the Vault recovery code, kept as a JSON sidecar at the recovery
 * path. A new code is 25 random symbols in dash-separated groups. It is sealed by
 * RecoveryCodeProtector with a copy of the Vault key and written through PelriToDurableFile.
 * Creating or reading the code needs the Vault ready, while the saved-status checks read only the
 * sidecar. Key copies, sealed bytes and UTF-8 plaintext are zeroed in finally blocks; the returned
 * string itself cannot be.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using QuadaLix;
using QuadaLix.Kernel;

namespace PelriTo.Server.Services;

/// <summary>
/// Generates the Vault recovery code, keeps it sealed by the Vault key in the recovery sidecar,
/// reads it back only while the Vault is ready, and records in the same sidecar that the user saved it.
/// </summary>
internal sealed class RecoveryCodeService
{
    /// <summary>
    /// ReadSidecar rejects any sidecar whose format_version differs from this.
    /// </summary>
    private const int CurrentSidecarVersion = 1;
    private const int CodeGroups = 5;
    private const int CodeGroupLength = 5;
    /// <summary>
    /// The 32 symbols are the digits plus the letters without I, L, O and U, so a 5-bit mask
    /// indexes them directly.
    /// </summary>
    private const string CodeAlphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
    private static readonly JsonSerializerOptions SidecarJsonOptions = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        WriteIndented = true
    };

    private readonly QuadaLixPaths _paths;
    private readonly VaultDatabase _vaultDatabase;

    internal RecoveryCodeService(QuadaLixPaths paths, VaultKeyService keyService, VaultDatabase vaultDatabase)
    {
        _paths = paths;
        _vaultDatabase = vaultDatabase;
    }

    /// <summary>
    /// Checks only that the file is present, not that its contents parse.
    /// </summary>
    internal bool SidecarExists => File.Exists(_paths.RecoveryPath);

    /// <summary>Creates the sidecar with a new random code when none exists; losing a create race keeps the other code.</summary>
    internal async Task EnsureStoredAsync(CancellationToken cancellationToken = default)
    {
        // Returning early here means an existing sidecar never requires the Vault to be ready.
        if (SidecarExists)
            return;

        var code = GenerateCode();
        var key = await CopyReadyKeyAsync(cancellationToken);
        try
        {
            PelriToDurableFile.TryCreateText(_paths.RecoveryPath, CreateSidecarJson(key, code, acknowledgedAtUtc: null));
        }
        finally
        {
            // The key bytes are cleared even when sealing or writing throws.
            CryptographicOperations.ZeroMemory(key);
        }
    }

    internal async Task<string> ReadPlaintextAsync(CancellationToken cancellationToken = default)
    {
        var key = await CopyReadyKeyAsync(cancellationToken);
        byte[]? sealedCode = null;
        byte[]? plaintext = null;
        try
        {
            // A missing file, an invalid sidecar or bad Base64 throws here, before any decryption
            // is tried.
            sealedCode = Convert.FromBase64String(ReadSidecar(_paths.RecoveryPath).ProtectedCode);
            plaintext = RecoveryCodeProtector.Unprotect(key, sealedCode);
            return Encoding.UTF8.GetString(plaintext);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
            if (sealedCode is not null)
                CryptographicOperations.ZeroMemory(sealedCode);
            if (plaintext is not null)
                CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    /// <summary>
    /// Writes a sidecar for a code the user typed (a restore's staging), already counted as saved.
    /// </summary>
    internal void StoreTypedAt(string recoveryPath, byte[] vaultKey, string recoveryCode, bool replaceExisting)
    {
        // A typed code is stamped as acknowledged right away, so NeedsReveal is false for it.
        var json = CreateSidecarJson(vaultKey, recoveryCode, DateTimeOffset.UtcNow.ToString("O"));
        // With replaceExisting an existing sidecar is overwritten; otherwise TryCreateText is
        // used, so a file already present can keep its code.
        if (replaceExisting)
            PelriToDurableFile.ReplaceText(recoveryPath, json);
        else
            PelriToDurableFile.TryCreateText(recoveryPath, json);
    }

    /// <summary>
    /// A missing sidecar also counts as needing a reveal.
    /// </summary>
    internal bool NeedsReveal() =>
        !SidecarExists || ReadSidecar(_paths.RecoveryPath).AcknowledgedAtUtc is null;

    internal void AcknowledgeSaved()
    {
        var sidecar = ReadSidecar(_paths.RecoveryPath);
        // Keeps the first acknowledgement time; calling again changes nothing.
        if (sidecar.AcknowledgedAtUtc is not null)
            return;

        // Reserializes the record that was read, so CreatedAtUtc and ProtectedCode carry over
        // unchanged.
        PelriToDurableFile.ReplaceText(
            _paths.RecoveryPath,
            JsonSerializer.Serialize(sidecar with { AcknowledgedAtUtc = DateTimeOffset.UtcNow.ToString("O") }, SidecarJsonOptions));
    }

    private async Task<byte[]> CopyReadyKeyAsync(CancellationToken cancellationToken)
    {
        // A Hello-locked Vault holds no key; reading the envelope would only report a misleading format error.
        if (!_vaultDatabase.Snapshot.Ready)
            throw new InvalidOperationException("The recovery code is available only while the Vault is unlocked and ready.");

        // The lease is disposed when the method returns, so callers get only the returned bytes
        // and must zero them.
        using var lease = await _vaultDatabase.AcquireReadyKeyAsync(cancellationToken);
        return lease.Key.CopyForPortableBackup();
    }

    private static string GenerateCode()
    {
        // One random byte per symbol: 5 groups of 5 give 25 bytes.
        var random = RandomNumberGenerator.GetBytes(CodeGroups * CodeGroupLength);
        var code = new StringBuilder(CodeGroups * (CodeGroupLength + 1));
        for (var i = 0; i < random.Length; i++)
        {
            // A dash goes before indexes 5, 10, 15 and 20, giving 29 characters.
            if (i > 0 && i % CodeGroupLength == 0)
                code.Append('-');
            // Masking keeps the low 5 bits, and since 256 is a multiple of 32 each symbol is
            // equally likely; for example byte 200 masked gives 8, the symbol '8'.
            code.Append(CodeAlphabet[random[i] & 31]);
        }

        CryptographicOperations.ZeroMemory(random);
        return code.ToString();
    }

    private static string CreateSidecarJson(byte[] vaultKey, string recoveryCode, string? acknowledgedAtUtc)
    {
        var plaintext = Encoding.UTF8.GetBytes(recoveryCode);
        var sealedCode = RecoveryCodeProtector.Protect(vaultKey, plaintext);
        try
        {
            // CreatedAtUtc is stamped fresh each time a sidecar is built, including for a typed
            // code.
            var sidecar = new RecoveryCodeSidecar(
                CurrentSidecarVersion,
                RecoveryCodeProtector.ProtectionName,
                DateTimeOffset.UtcNow.ToString("O"),
                Convert.ToBase64String(sealedCode),
                acknowledgedAtUtc);
            return JsonSerializer.Serialize(sidecar, SidecarJsonOptions);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintext);
            CryptographicOperations.ZeroMemory(sealedCode);
        }
    }

    /// <summary>
    /// Only the version, protection name and sealed code are checked; the timestamps are passed
    /// through as read.
    /// </summary>
    private static RecoveryCodeSidecar ReadSidecar(string path)
    {
        var sidecar = JsonSerializer.Deserialize<RecoveryCodeSidecar>(File.ReadAllText(path), SidecarJsonOptions);
        if (sidecar is null
            || sidecar.FormatVersion != CurrentSidecarVersion
            || !string.Equals(sidecar.Protection, RecoveryCodeProtector.ProtectionName, StringComparison.Ordinal)
            || string.IsNullOrWhiteSpace(sidecar.ProtectedCode))
        {
            throw new InvalidDataException("The recovery-code sidecar has an unsupported or incomplete format.");
        }

        return sidecar;
    }

    private sealed record RecoveryCodeSidecar(
        int FormatVersion,
        string Protection,
        string CreatedAtUtc,
        string ProtectedCode,
        string? AcknowledgedAtUtc);
}
