using Microsoft.Data.Sqlite;
using PelriTo.Server.Models.Vault;

namespace PelriTo.Server.Services.Vault;

/// <summary>Meeting rows; unlike the other repositories it stores the instants the service computes.</summary>
internal sealed class MeetingRepository
{
    /// <summary>
    /// Active means no stop time and not deleted. If several rows qualify, the latest start_at wins
    /// and the higher id breaks ties. The transaction may be null so plain reads can run outside
    /// one.
    /// </summary>
    internal async Task<MeetingRecord?> GetActiveAsync(SqliteConnection connection, SqliteTransaction? transaction, CancellationToken cancellationToken)
    {
        using SqliteCommand command = connection.CreateCommand();
        // Microsoft.Data.Sqlite refuses to run a command on a connection with a pending
        // transaction unless the command is enlisted in it, so every command here sets
        // Transaction.
        command.Transaction = transaction;
        command.CommandText = """
            SELECT
                id, title, start_at, stop_at, details,
                created_at, updated_at, deleted_at, source, source_detail
            FROM meeting
            WHERE stop_at IS NULL AND deleted_at IS NULL
            ORDER BY start_at DESC, id DESC
            LIMIT 1;
            """;
        using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken);
        return await reader.ReadAsync(cancellationToken) ? ReadMeeting(reader) : null;
    }

    /// <summary>
    /// A new row always starts with stop_at, details and deleted_at NULL. RETURNING hands back the
    /// stored row, including the database-assigned id.
    /// </summary>
    internal async Task<MeetingRecord> CreateAsync(SqliteConnection connection, SqliteTransaction transaction, string title, DateTimeOffset startAt, DateTimeOffset createdAt, DateTimeOffset updatedAt, VaultChangeOrigin origin, CancellationToken cancellationToken)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            INSERT INTO meeting(
                title, start_at, stop_at, details,
                created_at, updated_at, deleted_at, source, source_detail)
            VALUES (
                $title, $start_at, NULL, NULL,
                $created_at, $updated_at, NULL, $source, $source_detail)
            RETURNING
                id, title, start_at, stop_at, details,
                created_at, updated_at, deleted_at, source, source_detail;
            """;
        command.Parameters.AddWithValue("$title", title);
        // Instants are stored as whole Unix seconds, so sub-second precision is dropped. For
        // example, 12:00:00.900 UTC is stored as 12:00:00.
        command.Parameters.AddWithValue("$start_at", startAt.ToUnixTimeSeconds());
        command.Parameters.AddWithValue("$created_at", createdAt.ToUnixTimeSeconds());
        command.Parameters.AddWithValue("$updated_at", updatedAt.ToUnixTimeSeconds());
        command.Parameters.AddWithValue("$source", VaultStorageValues.NormalizeSource(origin.Source));
        command.Parameters.AddWithValue("$source_detail", VaultStorageValues.ToDbValue(VaultStorageValues.TrimToNull(origin.Detail)));

        using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken);
        // A successful INSERT with RETURNING yields one row, so an empty reader means the insert
        // invariant broke.
        if (!await reader.ReadAsync(cancellationToken))
            throw new InvalidOperationException("The inserted Meeting record was not returned.");
        return ReadMeeting(reader);
    }

    internal async Task<MeetingRecord?> GetAsync(SqliteConnection connection, SqliteTransaction? transaction, long id, CancellationToken cancellationToken)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT
                id, title, start_at, stop_at, details,
                created_at, updated_at, deleted_at, source, source_detail
            FROM meeting
            WHERE id = $id;
            """;
        command.Parameters.AddWithValue("$id", id);
        using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken);
        return await reader.ReadAsync(cancellationToken) ? ReadMeeting(reader) : null;
    }

    /// <summary>
    /// The query has no transaction parameter. Non-deleted rows sort first, then active before
    /// stopped (false sorts before true), then newest start, then id.
    /// </summary>
    internal async Task<IReadOnlyList<MeetingRecord>> ListAsync(SqliteConnection connection, bool includeDeleted, CancellationToken cancellationToken)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = """
            SELECT
                id, title, start_at, stop_at, details,
                created_at, updated_at, deleted_at, source, source_detail
            FROM meeting
            WHERE $include_deleted = 1 OR deleted_at IS NULL
            ORDER BY
                deleted_at IS NOT NULL,
                stop_at IS NOT NULL,
                start_at DESC,
                id DESC;
            """;
        // The flag is bound as 1 or 0 so the SQL comparison with 1 works.
        command.Parameters.AddWithValue("$include_deleted", includeDeleted ? 1 : 0);

        List<MeetingRecord> meetings = [];
        using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
            meetings.Add(ReadMeeting(reader));
        return meetings;
    }

    /// <summary>
    /// Every editable column is overwritten. A null stopAt clears stop_at, while created_at,
    /// deleted_at and source are left untouched.
    /// </summary>
    internal Task<MeetingRecord> UpdateAsync(SqliteConnection connection, SqliteTransaction transaction, long id, string title, DateTimeOffset startAt, DateTimeOffset? stopAt, string? details, DateTimeOffset updatedAt, CancellationToken cancellationToken)
    {
        return MutateAsync(
            connection,
            transaction,
            """
            UPDATE meeting
            SET title = $title,
                start_at = $start_at,
                stop_at = $stop_at,
                details = $details,
                updated_at = $updated_at
            WHERE id = $id
            RETURNING
                id, title, start_at, stop_at, details,
                created_at, updated_at, deleted_at, source, source_detail;
            """,
            id,
            command =>
            {
                AddValues(command, title, startAt, stopAt, details);
                command.Parameters.AddWithValue("$updated_at", updatedAt.ToUnixTimeSeconds());
            },
            cancellationToken);
    }

    /// <summary>
    /// stopAt is not nullable here, so a deleted row always carries a stop time. updated_at and
    /// deleted_at receive the same instant.
    /// </summary>
    internal Task<MeetingRecord> UpdateAndDeleteAsync(SqliteConnection connection, SqliteTransaction transaction, long id, string title, DateTimeOffset startAt, DateTimeOffset stopAt, string? details, DateTimeOffset operationAt, CancellationToken cancellationToken)
    {
        return MutateAsync(
            connection,
            transaction,
            """
            UPDATE meeting
            SET title = $title,
                start_at = $start_at,
                stop_at = $stop_at,
                details = $details,
                updated_at = $operation_at,
                deleted_at = $operation_at
            WHERE id = $id
            RETURNING
                id, title, start_at, stop_at, details,
                created_at, updated_at, deleted_at, source, source_detail;
            """,
            id,
            command =>
            {
                AddValues(command, title, startAt, stopAt, details);
                command.Parameters.AddWithValue("$operation_at", operationAt.ToUnixTimeSeconds());
            },
            cancellationToken);
    }

    /// <summary>
    /// Only deleted_at and updated_at change. stop_at is kept, so a restored meeting stays stopped.
    /// </summary>
    internal Task<MeetingRecord> RestoreAsync(SqliteConnection connection, SqliteTransaction transaction, long id, DateTimeOffset updatedAt, CancellationToken cancellationToken)
    {
        return MutateAsync(
            connection,
            transaction,
            """
            UPDATE meeting
            SET deleted_at = NULL,
                updated_at = $updated_at
            WHERE id = $id
            RETURNING
                id, title, start_at, stop_at, details,
                created_at, updated_at, deleted_at, source, source_detail;
            """,
            id,
            command => command.Parameters.AddWithValue("$updated_at", updatedAt.ToUnixTimeSeconds()),
            cancellationToken);
    }

    private static void AddValues(SqliteCommand command, string title, DateTimeOffset startAt, DateTimeOffset? stopAt, string? details)
    {
        command.Parameters.AddWithValue("$title", title);
        command.Parameters.AddWithValue("$start_at", startAt.ToUnixTimeSeconds());
        // A missing stop time is written as SQL NULL.
        command.Parameters.AddWithValue("$stop_at", stopAt is { } stop ? stop.ToUnixTimeSeconds() : DBNull.Value);
        command.Parameters.AddWithValue("$details", VaultStorageValues.ToDbValue(details));
    }

    /// <summary>
    /// $id is bound before configure runs, so configure adds only the remaining parameters. An
    /// empty result means no row matched the id inside the caller's transaction.
    /// </summary>
    private static async Task<MeetingRecord> MutateAsync(SqliteConnection connection, SqliteTransaction transaction, string sql, long id, Action<SqliteCommand> configure, CancellationToken cancellationToken)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        command.Parameters.AddWithValue("$id", id);
        configure(command);
        using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
            throw new InvalidOperationException($"Meeting record {id} disappeared during its transaction.");
        return ReadMeeting(reader);
    }

    /// <summary>
    /// Ordinals follow the column list shared by every SELECT and RETURNING in this class.
    /// Reordering columns in any query silently misreads fields. Columns 3 and 7 are nullable
    /// instants; 4 and 9 are nullable strings.
    /// </summary>
    private static MeetingRecord ReadMeeting(SqliteDataReader reader)
    {
        return new MeetingRecord(
            reader.GetInt64(0),
            reader.GetString(1),
            DateTimeOffset.FromUnixTimeSeconds(reader.GetInt64(2)),
            reader.IsDBNull(3) ? null : DateTimeOffset.FromUnixTimeSeconds(reader.GetInt64(3)),
            ReadNullableString(reader, 4),
            DateTimeOffset.FromUnixTimeSeconds(reader.GetInt64(5)),
            DateTimeOffset.FromUnixTimeSeconds(reader.GetInt64(6)),
            reader.IsDBNull(7) ? null : DateTimeOffset.FromUnixTimeSeconds(reader.GetInt64(7)),
            reader.GetString(8),
            ReadNullableString(reader, 9));
    }

    private static string? ReadNullableString(SqliteDataReader reader, int ordinal)
    {
        return reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);
    }
}
