/*
 * Declares async key preparation for a window handle and mode, async credential discard, and
 * synchronous prepared-key clearing.
 */
namespace QuadaLix.Kernel;

internal interface IPreparedVaultKeyProtector
{
    Task PrepareAsync(
        nint hwnd,
        VaultKeyPrepareMode mode,
        CancellationToken cancellationToken = default);

    Task DiscardCredentialAsync(CancellationToken cancellationToken = default);

    void ClearPreparedKey();
}
