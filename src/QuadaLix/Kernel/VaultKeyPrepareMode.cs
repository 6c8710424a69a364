/*
 * Chooses between unwrapping an existing key and creating then wrapping one.
 */
namespace QuadaLix.Kernel;

internal enum VaultKeyPrepareMode
{
    /// <summary>
    /// Value zero, so default(VaultKeyPrepareMode) selects this.
    /// </summary>
    UnwrapExisting = 0,
    CreateAndWrap = 1,
}
