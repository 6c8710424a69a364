// Stand-ins for the span overloads of ProtectedData and Rfc2898DeriveBytes.Pbkdf2 that net48 lacks:
// each hands on to the framework's own byte-array method.
namespace System.Security.Cryptography;

internal static class CryptographySpanExtensions
{
    extension(ProtectedData)
    {
        public static byte[] Protect(ReadOnlySpan<byte> userData, DataProtectionScope scope, byte[]? optionalEntropy) =>
            ProtectedData.Protect(userData.ToArray(), optionalEntropy, scope);

        public static byte[] Unprotect(ReadOnlySpan<byte> encryptedData, DataProtectionScope scope, byte[]? optionalEntropy) =>
            ProtectedData.Unprotect(encryptedData.ToArray(), optionalEntropy, scope);
    }

    extension(Rfc2898DeriveBytes)
    {
        public static void Pbkdf2(byte[] password, byte[] salt, byte[] destination, int iterations, HashAlgorithmName hashAlgorithm)
        {
            using var derive = new Rfc2898DeriveBytes(password, salt, iterations, hashAlgorithm);
            derive.GetBytes(destination.Length).CopyTo(destination, 0);
        }
    }
}
