using System.Security.Cryptography;
using System.Text;
using Windows.Security.Credentials;

namespace QuadaLix.Kernel;

/// <summary>
/// Wraps the Vault key with a key derived from the user's Windows Hello key credential: the
/// credential signs a fixed challenge, and the signature (deterministic for one credential)
/// yields the AES-GCM wrapping key. Every prepare asks Windows Hello for the user's consent.
/// </summary>
internal sealed class HelloVaultKeyProtector : IVaultKeyProtector, IPreparedVaultKeyProtector, IDisposable
{
    internal const string HelloProtectionName = "hello_keycredential_v1";
    private const string CredentialName = "Daldavex.PelriTo.VaultKey";
    private const byte FormatVersion = 1;
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private static readonly byte[] Challenge = Encoding.UTF8.GetBytes("Daldavex.PelriTo.VaultKey.HelloChallenge.v1");
    private static readonly byte[] AssociatedData = Encoding.UTF8.GetBytes("Daldavex.PelriTo.VaultKey.Hello.v1");

    private byte[]? _wrappingKey;

    public string ProtectionName => HelloProtectionName;

    public async Task PrepareAsync(nint hwnd, VaultKeyPrepareMode mode, CancellationToken cancellationToken = default)
    {
        ClearPreparedKey();
        var retrieval = mode == VaultKeyPrepareMode.CreateAndWrap
            ? await KeyCredentialManager.RequestCreateAsync(CredentialName, KeyCredentialCreationOption.ReplaceExisting).ConfigureAwait(false)
            : await KeyCredentialManager.OpenAsync(CredentialName).ConfigureAwait(false);
        ThrowIfFailed(retrieval.Status);
        cancellationToken.ThrowIfCancellationRequested();

        var signed = await retrieval.Credential!.RequestSignAsync(Challenge).ConfigureAwait(false);
        ThrowIfFailed(signed.Status);
        using var derive = new HMACSHA256(signed.Result!);
        _wrappingKey = derive.ComputeHash(AssociatedData);
        CryptographicOperations.ZeroMemory(signed.Result!);
    }

    public async Task DiscardCredentialAsync(CancellationToken cancellationToken = default)
    {
        await KeyCredentialManager.DeleteAsync(CredentialName).ConfigureAwait(false);
    }

    public void ClearPreparedKey()
    {
        if (_wrappingKey is not null)
            CryptographicOperations.ZeroMemory(_wrappingKey);
        _wrappingKey = null;
    }

    public byte[] Protect(ReadOnlySpan<byte> plaintext)
    {
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var protectedData = new byte[1 + NonceSize + plaintext.Length + TagSize];
        protectedData[0] = FormatVersion;
        nonce.CopyTo(protectedData.AsSpan(1));
        using (var aesGcm = new AesGcm(RequirePreparedKey(), TagSize))
        {
            aesGcm.Encrypt(
                nonce,
                plaintext,
                protectedData.AsSpan(1 + NonceSize, plaintext.Length),
                protectedData.AsSpan(1 + NonceSize + plaintext.Length, TagSize),
                AssociatedData);
        }

        return protectedData;
    }

    public byte[] Unprotect(ReadOnlySpan<byte> protectedData)
    {
        if (protectedData.Length < 1 + NonceSize + TagSize || protectedData[0] != FormatVersion)
            throw new CryptographicException("The Windows Hello key envelope has an unsupported format.");

        var ciphertextLength = protectedData.Length - 1 - NonceSize - TagSize;
        var plaintext = new byte[ciphertextLength];
        using var aesGcm = new AesGcm(RequirePreparedKey(), TagSize);
        aesGcm.Decrypt(
            protectedData.Slice(1, NonceSize),
            protectedData.Slice(1 + NonceSize, ciphertextLength),
            protectedData.Slice(1 + NonceSize + ciphertextLength, TagSize),
            plaintext,
            AssociatedData);
        return plaintext;
    }

    public void Dispose() => ClearPreparedKey();

    private byte[] RequirePreparedKey() =>
        _wrappingKey ?? throw new VaultKeyException("hello_not_prepared", "Windows Hello has not unlocked the Vault key.");

    private static void ThrowIfFailed(KeyCredentialStatus status)
    {
        switch (status)
        {
            case KeyCredentialStatus.Success:
                return;
            case KeyCredentialStatus.UserCanceled:
                throw new VaultKeyException("hello_canceled", "Windows Hello was canceled.");
            case KeyCredentialStatus.NotFound:
                throw new VaultKeyException("hello_credential_missing", "The Windows Hello key for this Vault no longer exists.");
            default:
                throw new VaultKeyException("hello_unavailable", $"Windows Hello could not use its key ({status}).");
        }
    }
}
