using QuadaLix.Kernel;

namespace QuadaLix;

/// <summary>
/// Where QuadaLix keeps its data: the Vault files and preferences in one
/// folder under LocalApplicationData, and the backup and restore work
/// folders inside it, so staged files move atomically on the same volume.
/// </summary>
internal sealed class QuadaLixPaths
{
    internal const string RootFolderName = "QuadaLix";

    internal QuadaLixPaths(string rootPath)
    {
        Root = Path.GetFullPath(rootPath);
        Files = VaultStoragePaths.FromRoot(Root);
        WorkRootPath = Path.Combine(Root, "work");
    }

    internal static QuadaLixPaths FromLocalAppData()
        => new(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
            RootFolderName));

    internal string Root { get; }
    internal VaultStoragePaths Files { get; }
    internal string DatabasePath => Files.DatabasePath;
    internal string KeyPath => Files.KeyPath;
    internal string RecoveryPath => Files.RecoveryPath;
    internal string PreferencesPath => Path.Combine(Root, PelriToPreferencesFile.FileName);
    internal string WorkRootPath { get; }
    internal string BackupWorkRootPath => Path.Combine(WorkRootPath, "backup");
    internal string RestoreWorkRootPath => Path.Combine(WorkRootPath, "restore");
}
