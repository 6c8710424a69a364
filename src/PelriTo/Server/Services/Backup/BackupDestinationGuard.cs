namespace PelriTo.Server.Services.Backup;

/// <summary>
/// Validates a user-chosen backup destination against the forbidden storage and work locations.
/// </summary>
internal static class BackupDestinationGuard
{
    internal const string DefaultFolderName = "MoBackups";

    internal const string ForbiddenMessage =
        "Choose a backup destination outside the QuadaLix data and work folders.";

    /// <summary>
    /// Absolute path of the default backup folder; independent of LocalAppData
    /// and of the user's current destination setting.
    /// </summary>
    internal static string DefaultPath
    {
        get
        {
            var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            // MyDocuments can come back empty, so the user profile is used instead.
            if (string.IsNullOrWhiteSpace(documents))
            {
                documents = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            }

            return Path.Combine(documents, DefaultFolderName);
        }
    }

    internal static string Resolve(string? storedPath)
    {
        // Null, empty or whitespace-only input falls back to the default folder; a relative path
        // resolves against the current directory.
        return string.IsNullOrWhiteSpace(storedPath)
            ? DefaultPath
            : Path.GetFullPath(storedPath.Trim());
    }

    /// <summary>
    /// Initial folder for the Windows folder picker: the resolved destination if it exists,
    /// otherwise the default backup folder if it exists, otherwise Documents or the user profile.
    /// It never creates the destination or changes the selected path.
    /// </summary>
    internal static string PickerInitialDirectory(string? storedPath = null)
    {
        var resolved = Resolve(storedPath);
        if (Directory.Exists(resolved))
        {
            return resolved;
        }

        var defaultPath = DefaultPath;
        if (Directory.Exists(defaultPath))
        {
            return defaultPath;
        }

        var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        return string.IsNullOrWhiteSpace(documents)
            ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
            : documents;
    }

    /// <summary>
    /// A destination equal to or below either root is rejected.
    /// </summary>
    internal static bool IsForbidden(string candidatePath, string storageRoot, string workRoot)
        => IsPathInside(candidatePath, storageRoot) || IsPathInside(candidatePath, workRoot);

    internal static bool IsPathInside(string candidatePath, string rootPath)
    {
        var normalizedRoot = NormalizeDirectoryPrefix(rootPath);
        var normalizedCandidate = NormalizeDirectoryPrefix(candidatePath);
        // The match is ordinal and case-insensitive, and a candidate equal to the root also counts
        // as inside.
        return normalizedCandidate.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Trims any trailing separators and appends exactly one, so "C:\Data" and "C:\Data\" both
    /// become "C:\Data\"; without this, "C:\DataOld" would count as inside "C:\Data".
    /// </summary>
    private static string NormalizeDirectoryPrefix(string path)
        => Path.GetFullPath(path).TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar)
           + Path.DirectorySeparatorChar;
}
