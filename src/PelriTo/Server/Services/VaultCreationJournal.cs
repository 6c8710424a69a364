namespace PelriTo.Server.Services;

/// <summary>
/// A sidecar file beside the Vault that marks a creation in progress, so an
/// interrupted first creation may be finished instead of read as a damaged
/// Vault. It names the database it belongs to.
/// </summary>
internal sealed class VaultCreationJournal(QuadaLixPaths paths)
{
    internal const string FileName = "QuadaLix.vault.creating";

    private readonly QuadaLixPaths _paths = paths;

    private string JournalPath => Path.Combine(_paths.Root, FileName);

    internal void Begin()
    {
        Directory.CreateDirectory(_paths.Root);
        // The file holds the database path, so a journal left behind for another database path is
        // never treated as pending for this one.
        File.WriteAllText(JournalPath, _paths.DatabasePath);
    }

    /// <summary>
    /// A missing journal file is not an error here.
    /// </summary>
    internal void Complete() => File.Delete(JournalPath);

    internal bool IsPendingForCurrentVault()
        => File.Exists(JournalPath)
           && string.Equals(File.ReadAllText(JournalPath), _paths.DatabasePath, StringComparison.Ordinal);
}
