/*
 * Declares a named protection pair: Protect takes plaintext bytes, Unprotect takes protected
 * bytes, and both return arrays.
 */
namespace QuadaLix.Kernel;

internal interface IVaultKeyProtector
{
    string ProtectionName { get; }

    byte[] Protect(ReadOnlySpan<byte> plaintext);

    byte[] Unprotect(ReadOnlySpan<byte> protectedData);
}
