/*
 * Reads and writes rows of the task table on a connection the caller supplies, and turns each row
 * into a VaultTaskRecord. Insert, update, soft delete and restore all use RETURNING, so the stored
 * row, including database-set timestamps, comes back from the same statement and is mapped by
 * ReadTask. That mapping reads columns by position, so every SELECT and RETURNING list keeps one
 * column order. Status is stored as the text "open" or "completed", due dates as yyyy-MM-dd text,
 * and timestamps as Unix seconds from unixepoch(). Writes require a transaction; reads accept
 * null.
 */
using Microsoft.Data.Sqlite;
using PelriTo.Server.Models.Vault;
using System.Globalization;
using System.IO;

namespace PelriTo.Server.Services.Vault;

internal sealed class VaultTaskRepository
{
    internal async Task<VaultTaskRecord> InsertAsync(SqliteConnection connection, SqliteTransaction transaction, string title, string? details, VaultTaskStatus status, DateOnly? dueDate, VaultChangeOrigin origin, CancellationToken cancellationToken)
        {
            using SqliteCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
            INSERT INTO task(
                title, details, status, due_date,
                created_at, updated_at, deleted_at, source, source_detail)
            VALUES (
                $title, $details, $status, $due_date,
                unixepoch(), unixepoch(), NULL, $source, $source_detail)
            RETURNING
                id, title, details, status, due_date,
                created_at, updated_at, deleted_at, source, source_detail;
            """;
            command.Parameters.AddWithValue("$title", title);
            command.Parameters.AddWithValue("$details", VaultStorageValues.ToDbValue(details));
            command.Parameters.AddWithValue("$status", StatusToStorage(status));
            command.Parameters.AddWithValue("$due_date", VaultStorageValues.ToDbValue(VaultStorageValues.ToInvariantDate(dueDate)));
            // The source is trimmed and lower-cased as the validator checked it, and a blank
            // detail is stored as NULL; title and details are stored as passed.
            command.Parameters.AddWithValue("$source", VaultStorageValues.NormalizeSource(origin.Source));
            command.Parameters.AddWithValue("$source_detail", VaultStorageValues.ToDbValue(VaultStorageValues.TrimToNull(origin.Detail)));

            using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken);
            // An INSERT with RETURNING yields one row, so an empty reader here means the insert
            // produced nothing to map.
            if (!await reader.ReadAsync(cancellationToken))
                throw new InvalidOperationException("The inserted Task record was not returned.");
            return ReadTask(reader);
        }

        internal async Task<VaultTaskRecord?> GetAsync(SqliteConnection connection, SqliteTransaction? transaction, long id, CancellationToken cancellationToken)
        {
            using SqliteCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
            SELECT
                id, title, details, status, due_date,
                created_at, updated_at, deleted_at, source, source_detail
            FROM task
            WHERE id = $id;
            """;
            command.Parameters.AddWithValue("$id", id);
            using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken);
            // No deleted_at filter is applied, so soft-deleted tasks are returned too; an unknown
            // ID gives null.
            return await reader.ReadAsync(cancellationToken) ? ReadTask(reader) : null;
        }

        internal Task<IReadOnlyList<VaultTaskRecord>> ListAsync(
            SqliteConnection connection,
            bool includeDeleted,
            CancellationToken cancellationToken)
        {
            return ListAsync(
                connection,
                transaction: null,
                includeDeleted,
                cancellationToken);
        }

        internal async Task<IReadOnlyList<VaultTaskRecord>> ListAsync(
            SqliteConnection connection,
            SqliteTransaction? transaction,
            bool includeDeleted,
            CancellationToken cancellationToken)
        {
            using SqliteCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            // SQLite sorts false (0) before true (1): live tasks come before deleted ones, open
            // before completed, and dated before undated. Within those groups the earliest due
            // date comes first, because yyyy-MM-dd text sorts in date order, then the most
            // recently updated, then the highest ID.
            command.CommandText = """
            SELECT
                id, title, details, status, due_date,
                created_at, updated_at, deleted_at, source, source_detail
            FROM task
            WHERE $include_deleted = 1 OR deleted_at IS NULL
            ORDER BY
                deleted_at IS NOT NULL,
                status = 'completed',
                due_date IS NULL,
                due_date,
                updated_at DESC,
                id DESC;
            """;
            // With 0 the first condition is false, so only rows whose deleted_at is NULL are
            // returned.
            command.Parameters.AddWithValue("$include_deleted", includeDeleted ? 1 : 0);

            List<VaultTaskRecord> tasks = [];
            using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
                tasks.Add(ReadTask(reader));
            return tasks;
        }

        internal Task<VaultTaskRecord> UpdateAsync(SqliteConnection connection, SqliteTransaction transaction, long id, string title, string? details, VaultTaskStatus status, DateOnly? dueDate, CancellationToken cancellationToken)
        {
            // The WHERE clause matches by ID alone, so a soft-deleted task is updated too and
            // stays deleted; source and created_at are left as they are.
            return MutateAsync(
                connection,
                transaction,
                """
                UPDATE task
                SET title = $title,
                    details = $details,
                    status = $status,
                    due_date = $due_date,
                    updated_at = unixepoch()
                WHERE id = $id
                RETURNING
                    id, title, details, status, due_date,
                    created_at, updated_at, deleted_at, source, source_detail;
                """,
                id,
                command =>
                {
                    command.Parameters.AddWithValue("$title", title);
                    command.Parameters.AddWithValue("$details", VaultStorageValues.ToDbValue(details));
                    command.Parameters.AddWithValue("$status", StatusToStorage(status));
                    command.Parameters.AddWithValue("$due_date", VaultStorageValues.ToDbValue(VaultStorageValues.ToInvariantDate(dueDate)));
                },
                cancellationToken);
        }

        internal Task<VaultTaskRecord> SoftDeleteAsync(SqliteConnection connection, SqliteTransaction transaction, long id, CancellationToken cancellationToken)
        {
            // Running this on a task that is already deleted replaces deleted_at with the current
            // time.
            return MutateAsync(
                connection,
                transaction,
                """
                UPDATE task
                SET deleted_at = unixepoch(),
                    updated_at = unixepoch()
                WHERE id = $id
                RETURNING
                    id, title, details, status, due_date,
                    created_at, updated_at, deleted_at, source, source_detail;
                """,
                id,
                null,
                cancellationToken);
        }

        internal Task<VaultTaskRecord> RestoreAsync(SqliteConnection connection, SqliteTransaction transaction, long id, CancellationToken cancellationToken)
        {
            // Clearing deleted_at puts the task back among the live rows that ListAsync returns
            // without includeDeleted.
            return MutateAsync(
                connection,
                transaction,
                """
                UPDATE task
                SET deleted_at = NULL,
                    updated_at = unixepoch()
                WHERE id = $id
                RETURNING
                    id, title, details, status, due_date,
                    created_at, updated_at, deleted_at, source, source_detail;
                """,
                id,
                null,
                cancellationToken);
        }

        private static async Task<VaultTaskRecord> MutateAsync(SqliteConnection connection, SqliteTransaction transaction, string sql, long id, Action<SqliteCommand>? configure, CancellationToken cancellationToken)
        {
            using SqliteCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = sql;
            command.Parameters.AddWithValue("$id", id);
            // The extra parameters are added after $id; the soft delete and restore statements
            // need none and pass null.
            configure?.Invoke(command);
            using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken);
            // No returned row means no task had this ID, so a missing ID throws instead of
            // returning null as GetAsync does.
            if (!await reader.ReadAsync(cancellationToken))
                throw new InvalidOperationException($"Task record {id} disappeared during its transaction.");
            return ReadTask(reader);
        }

        private static VaultTaskRecord ReadTask(SqliteDataReader reader)
        {
            // The ordinals follow the column order of every query in this class, so reordering a
            // column list would shift the fields. Source (column 8) is read as non-null.
            return new VaultTaskRecord(
                reader.GetInt64(0),
                reader.GetString(1),
                reader.IsDBNull(2) ? null : reader.GetString(2),
                StatusFromStorage(reader.GetString(3)),
                reader.IsDBNull(4) ? null : DateOnly.ParseExact(reader.GetString(4), "yyyy-MM-dd", CultureInfo.InvariantCulture),
                DateTimeOffset.FromUnixTimeSeconds(reader.GetInt64(5)),
                DateTimeOffset.FromUnixTimeSeconds(reader.GetInt64(6)),
                reader.IsDBNull(7) ? null : DateTimeOffset.FromUnixTimeSeconds(reader.GetInt64(7)),
                reader.GetString(8),
                ReadNullableString(reader, 9));
        }

        private static string StatusToStorage(VaultTaskStatus status)
        {
            // These strings must match the 'completed' literal in ListAsync's ORDER BY and the
            // cases in StatusFromStorage.
            return status switch
            {
                VaultTaskStatus.Open => "open",
                VaultTaskStatus.Completed => "completed",
                _ => throw new ArgumentOutOfRangeException(nameof(status), status, "Unknown Task status."),
            };
        }

        private static VaultTaskStatus StatusFromStorage(string status)
        {
            // Any stored status other than the two known strings throws InvalidDataException
            // instead of being guessed.
            return status switch
            {
                "open" => VaultTaskStatus.Open,
                "completed" => VaultTaskStatus.Completed,
                _ => throw new InvalidDataException("Unknown stored Task status '" + status + "'."),
            };
        }

        private static string? ReadNullableString(SqliteDataReader reader, int ordinal)
        {
            return reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);
        }
    }
