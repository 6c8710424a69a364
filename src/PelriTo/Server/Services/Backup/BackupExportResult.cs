namespace PelriTo.Server.Services.Backup;

/// <summary>
/// Result of a successful backup export.
/// </summary>
public sealed record BackupExportResult(
    string DestinationPath,
    long ContainerBytes,
    int PayloadEntryCount,
    string ContainerFormat,
    string PayloadSha256,
    string CreatedAtUtc);
