/*
 * Wraps and unwraps bytes with Windows DPAPI under the current user's scope. A fixed entropy value
 * is mixed in, so Unprotect only accepts blobs made with that same entropy. ProtectionName labels
 * envelopes wrapped this way.
 */
using System.Security.Cryptography;
using System.Text;

namespace QuadaLix.Kernel;

internal sealed class DpapiVaultKeyProtector : IVaultKeyProtector
{
    internal const string CurrentUserProtectionName = "dpapi_current_user";
    internal static readonly byte[] AdditionalEntropy = Encoding.UTF8.GetBytes(
        "Daldavex.PelriTo.VaultKey.v1");

    public string ProtectionName => CurrentUserProtectionName;

    public byte[] Protect(ReadOnlySpan<byte> plaintext) =>
        ProtectedData.Protect(plaintext, DataProtectionScope.CurrentUser, AdditionalEntropy);

    public byte[] Unprotect(ReadOnlySpan<byte> protectedData) =>
        ProtectedData.Unprotect(protectedData, DataProtectionScope.CurrentUser, AdditionalEntropy);
}
