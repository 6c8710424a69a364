namespace PelriTo.Server.Services.Backup;

/// <summary>
/// One backup archive entry, backed either by a file path or by in-memory content.
/// </summary>
internal sealed record BackupPayloadItem(
    string ArchivePath,
    string Role,
    string? FilePath,
    byte[]? MemoryContent,
    long Size,
    string Sha256);
