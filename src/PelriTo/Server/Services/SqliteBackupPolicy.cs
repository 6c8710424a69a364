using Microsoft.Data.Sqlite;

namespace PelriTo.Server.Services;

/// <summary>
/// Copies a whole open Vault into another open (encrypted) connection with
/// SQLite's online backup, which pages a consistent image across.
/// </summary>
internal static class SqliteBackupPolicy
{
    internal static Task BackupAsync(SqliteConnection source, SqliteConnection destination,
        CancellationToken cancellationToken)
    {
        // Cancellation is checked only before the copy. BackupDatabase runs synchronously to the
        // end once started, and the returned task is already complete.
        cancellationToken.ThrowIfCancellationRequested();
        source.BackupDatabase(destination);
        return Task.CompletedTask;
    }
}
