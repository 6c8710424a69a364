/*
 * Encrypts a recovery code with AES-GCM under the 32-byte vault key and packs the result into one
 * blob: a version byte, a fresh 12-byte nonce, the ciphertext, then a 16-byte tag. Unprotect
 * checks the length bounds and the version byte, slices the same layout back out, and lets AES-GCM
 * verify the tag together with a fixed associated-data value. A blob that was altered, or made
 * under another key, therefore fails to decrypt.
 */
using System.Security.Cryptography;
using System.Text;

namespace QuadaLix.Kernel;

internal static class RecoveryCodeProtector
{
    internal const string ProtectionName = "vault_key_aes_gcm_v1";
    internal const byte FormatVersion = 1;
    internal const int NonceSize = 12;
    internal const int TagSize = 16;
    internal const int MaximumUtf8ByteCount = 1024;

    private static readonly byte[] AssociatedData =
        Encoding.UTF8.GetBytes("Daldavex.PelriTo.RecoveryCode.v1");

    internal static byte[] Protect(ReadOnlySpan<byte> vaultKey, ReadOnlySpan<byte> utf8Plaintext)
    {
        RequireVaultKey(vaultKey);
        if (utf8Plaintext.IsEmpty || utf8Plaintext.Length > MaximumUtf8ByteCount)
        {
            throw new CryptographicException("The recovery code must be between 1 and 1024 UTF-8 bytes.");
        }

        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var ciphertext = new byte[utf8Plaintext.Length];
        var tag = new byte[TagSize];
        using (var aesGcm = new AesGcm(vaultKey, TagSize))
        {
            aesGcm.Encrypt(nonce, utf8Plaintext, ciphertext, tag, AssociatedData);
        }

        // Layout example: a 10-byte code gives 1 + 12 + 10 + 16 = 39 bytes, with the ciphertext at
        // offset 13 and the tag at offset 23.
        var protectedData = new byte[1 + NonceSize + ciphertext.Length + TagSize];
        protectedData[0] = FormatVersion;
        nonce.CopyTo(protectedData.AsSpan(1, NonceSize));
        ciphertext.CopyTo(protectedData.AsSpan(1 + NonceSize, ciphertext.Length));
        tag.CopyTo(protectedData.AsSpan(1 + NonceSize + ciphertext.Length, TagSize));

        // Only the scratch buffers are cleared here; their contents were already copied into the
        // returned array.
        CryptographicOperations.ZeroMemory(nonce);
        CryptographicOperations.ZeroMemory(ciphertext);
        CryptographicOperations.ZeroMemory(tag);
        return protectedData;
    }

    internal static byte[] Unprotect(ReadOnlySpan<byte> vaultKey, ReadOnlySpan<byte> protectedData)
    {
        RequireVaultKey(vaultKey);
        // At least one ciphertext byte is required, matching Protect's refusal of empty input. So
        // the shortest accepted blob is 30 bytes and the longest is 1 + 12 + 1024 + 16 = 1053
        // bytes.
        const int minimumLength = 1 + NonceSize + 1 + TagSize;
        if (protectedData.Length < minimumLength ||
            protectedData.Length > 1 + NonceSize + MaximumUtf8ByteCount + TagSize ||
            protectedData[0] != FormatVersion)
        {
            throw new CryptographicException("The recovery-code sidecar has an unsupported format.");
        }

        var ciphertextLength = protectedData.Length - 1 - NonceSize - TagSize;
        var nonce = protectedData.Slice(1, NonceSize);
        var ciphertext = protectedData.Slice(1 + NonceSize, ciphertextLength);
        var tag = protectedData.Slice(1 + NonceSize + ciphertextLength, TagSize);
        var plaintext = new byte[ciphertextLength];
        try
        {
            using var aesGcm = new AesGcm(vaultKey, TagSize);
            aesGcm.Decrypt(nonce, ciphertext, tag, plaintext, AssociatedData);
            return plaintext;
        }
        catch
        {
            // If tag verification fails, whatever the plaintext buffer holds is cleared before the
            // exception propagates.
            CryptographicOperations.ZeroMemory(plaintext);
            throw;
        }
    }

    /// <summary>
    /// Both directions share this check. VaultKeyByteCount is 32, and AesGcm would also accept 16-
    /// or 24-byte keys, so this pins the cipher to AES-256.
    /// </summary>
    private static void RequireVaultKey(ReadOnlySpan<byte> vaultKey)
    {
        if (vaultKey.Length != VaultKeyService.VaultKeyByteCount)
        {
            throw new CryptographicException("The Vault key must contain exactly 256 bits.");
        }
    }
}
