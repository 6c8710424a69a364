namespace PelriTo.Server.Services.Backup;

/// <summary>
/// What a validated restore staged: the source and the payload summary shown before shutdown.
/// </summary>
public sealed record BackupRestorePreparationResult(
    string SourcePath,
    string CreatedAtUtc,
    int PayloadEntryCount,
    long PayloadBytes);

/// <summary>
/// Result of promoting a prepared restore after shutdown.
/// </summary>
public sealed record BackupRestoreApplyResult(
    string Status,
    string TransactionId,
    bool RestartValidationPending);

/// <summary>
/// A prepared restore failed to apply; says whether promotion began and whether rollback completed.
/// </summary>
public sealed class BackupRestoreApplyException : Exception
{
    /// <summary>
    /// PromotionStarted means live files may have been moved. RollbackCompleted can be true only if
    /// promotion started. CleanupWarning is the message from a failed work-directory cleanup, or
    /// null.
    /// </summary>
    public BackupRestoreApplyException(
        string message,
        Exception innerException,
        bool promotionStarted,
        bool rollbackCompleted,
        string? cleanupWarning)
        : base(message, innerException)
    {
        PromotionStarted = promotionStarted;
        RollbackCompleted = rollbackCompleted;
        CleanupWarning = cleanupWarning;
    }

    /// <summary>
    /// When false, no live file was moved and the current data is unchanged.
    /// </summary>
    public bool PromotionStarted { get; }

    /// <summary>
    /// False after promotion started means recovery material was kept in the work root.
    /// </summary>
    public bool RollbackCompleted { get; }

    /// <summary>
    /// Set even when the restore itself succeeded in rolling back; it describes only the leftover
    /// work directory.
    /// </summary>
    public string? CleanupWarning { get; }
}

/// <summary>
/// A staged restore held in memory until shutdown, together with its maintenance lease.
/// </summary>
internal sealed record PreparedRestore(
    string TransactionId,
    string WorkRoot,
    string StagingRoot,
    string SafetyRoot,
    BackupRestorePreparationResult Result,
    MaintenanceOperationGate.Lease MaintenanceLease);

/// <summary>
/// What startup recovery did with the restore transactions it found.
/// </summary>
internal sealed record RestoreStartupRecoveryResult(
    string Status,
    string? TransactionId,
    string? Warning);

/// <summary>
/// One payload entry as the restore verifies it.
/// </summary>
internal sealed record RestoreManifestEntry(
    string Path,
    long Size,
    string Sha256);

/// <summary>
/// The durable phase marker of one restore transaction (restore-transaction.json).
/// </summary>
internal sealed record RestoreTransactionMarker(
    int FormatVersion,
    string TransactionId,
    string Phase,
    string UpdatedAtUtc);

/// <summary>
/// The authenticated payload extracted to staging; the portable key stays in memory only.
/// </summary>
internal sealed record RestoreExtractionResult(
    string CreatedAtUtc,
    int EntryCount,
    long PayloadBytes,
    byte[] PortableVaultKey);
