/*
 * Derives the database, key and recovery file paths from one root directory, each a fixed file
 * name under the resolved root.
 */
namespace QuadaLix.Kernel;

internal readonly record struct VaultStoragePaths(
    string DatabasePath,
    string KeyPath,
    string RecoveryPath)
{
    internal const string DatabaseFileName = "QuadaLix.vault.db";
    internal const string KeyFileName = "QuadaLix.vault.key.dpapi.json";
    internal const string RecoveryFileName = "QuadaLix.vault.recovery.json";

    internal static VaultStoragePaths FromRoot(string rootPath)
    {
        // Rejects null, empty or whitespace roots before any path resolution.
        ArgumentException.ThrowIfNullOrWhiteSpace(rootPath);

        // Resolves a relative root against the current directory, e.g. "data" becomes
        // "<cwd>/data", so all three paths come out absolute.
        string fullRootPath = Path.GetFullPath(rootPath);
        return new VaultStoragePaths(
            Path.Combine(fullRootPath, DatabaseFileName),
            Path.Combine(fullRootPath, KeyFileName),
            Path.Combine(fullRootPath, RecoveryFileName));
    }
}
