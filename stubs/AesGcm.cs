// Stand-in for System.Security.Cryptography.AesGcm, which net48 lacks: hands on to BouncyCastle's GCM.
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace System.Security.Cryptography;

internal sealed class AesGcm : IDisposable
{
    private readonly byte[] _key;
    private readonly int _tagSizeInBytes;

    /// <summary>
    /// Unlike .NET's AesGcm, which throws when the key is not 16, 24 or 32 bytes long or the tag
    /// size lies outside 12 to 16 bytes, this stub checks neither when it is constructed.
    /// </summary>
    public AesGcm(ReadOnlySpan<byte> key, int tagSizeInBytes)
    {
        _key = key.ToArray();
        _tagSizeInBytes = tagSizeInBytes;
    }

    public void Encrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> plaintext, Span<byte> ciphertext, Span<byte> tag, ReadOnlySpan<byte> associatedData = default)
    {
        var output = Run(true, nonce, plaintext.ToArray(), associatedData);
        output.AsSpan(0, plaintext.Length).CopyTo(ciphertext);
        output.AsSpan(plaintext.Length, _tagSizeInBytes).CopyTo(tag);
    }

    public void Decrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> ciphertext, ReadOnlySpan<byte> tag, Span<byte> plaintext, ReadOnlySpan<byte> associatedData = default)
    {
        var input = new byte[ciphertext.Length + tag.Length];
        ciphertext.CopyTo(input);
        tag.CopyTo(input.AsSpan(ciphertext.Length));
        byte[] output;
        try
        {
            output = Run(false, nonce, input, associatedData);
        }
        catch (InvalidCipherTextException exception)
        {
            plaintext.Clear();
            throw new CryptographicException(exception.Message);
        }

        output.CopyTo(plaintext);
    }

    public void Dispose() => CryptographicOperations.ZeroMemory(_key);

    private byte[] Run(bool forEncryption, ReadOnlySpan<byte> nonce, byte[] input, ReadOnlySpan<byte> associatedData)
    {
        var cipher = new GcmBlockCipher(new AesEngine());
        cipher.Init(forEncryption, new AeadParameters(new KeyParameter(_key), _tagSizeInBytes * 8, nonce.ToArray(), associatedData.ToArray()));
        var output = new byte[cipher.GetOutputSize(input.Length)];
        var length = cipher.ProcessBytes(input, 0, input.Length, output, 0);
        cipher.DoFinal(output, length);
        return output;
    }
}
