namespace PelriTo.Server.Services.Backup;

/// <summary>What one tick did.</summary>
internal enum DailyAutoBackupOutcome
{
    /// <summary>
    /// Written is 0, so a default outcome reads as Written rather than Skipped.
    /// </summary>
    Written,
    Skipped
}
