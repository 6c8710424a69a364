/*
 * Reads and writes rows of the computer table on a SQLite connection supplied by the caller, and
 * turns each row into a ComputerRecord. Writes join the caller's transaction and use RETURNING to
 * hand back the stored row, with its new id and unixepoch() timestamps, in one round trip.
 * Deletion is soft and is toggled by SoftDeleteAsync and RestoreAsync; the origin columns are set
 * only at insert. host is bound directly and read back without a null check, while purpose and
 * source_detail may be NULL.
 */
using Microsoft.Data.Sqlite;
using PelriTo.Server.Models.Vault;

namespace PelriTo.Server.Services.Vault;

internal sealed class ComputerRepository
{
    /// <summary>
    /// host is bound as given, while purpose goes through ToDbValue like the other optional text.
    /// created_at and updated_at both receive the current second.
    /// </summary>
    internal async Task<ComputerRecord> InsertAsync(SqliteConnection connection, SqliteTransaction transaction, string host, string? purpose, VaultChangeOrigin origin, CancellationToken cancellationToken)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            INSERT INTO computer(
                host, purpose,
                created_at, updated_at, deleted_at, source, source_detail)
            VALUES (
                $host, $purpose,
                unixepoch(), unixepoch(), NULL, $source, $source_detail)
            RETURNING
                id, host, purpose,
                created_at, updated_at, deleted_at, source, source_detail;
            """;
        command.Parameters.AddWithValue("$host", host);
        command.Parameters.AddWithValue("$purpose", VaultStorageValues.ToDbValue(purpose));
        command.Parameters.AddWithValue("$source", VaultStorageValues.NormalizeSource(origin.Source));
        command.Parameters.AddWithValue("$source_detail", VaultStorageValues.ToDbValue(VaultStorageValues.TrimToNull(origin.Detail)));

        using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken);
        // A successful insert with RETURNING yields one row, so an empty reader is raised as an
        // invariant failure.
        if (!await reader.ReadAsync(cancellationToken))
            throw new InvalidOperationException("The inserted Computer record was not returned.");
        return ReadComputer(reader);
    }

    /// <summary>
    /// Returns the row whatever its deleted state, or null if no computer has this id. The
    /// transaction is optional, so the lookup works inside and outside a write.
    /// </summary>
    internal async Task<ComputerRecord?> GetAsync(SqliteConnection connection, SqliteTransaction? transaction, long id, CancellationToken cancellationToken)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT
                id, host, purpose,
                created_at, updated_at, deleted_at, source, source_detail
            FROM computer
            WHERE id = $id;
            """;
        command.Parameters.AddWithValue("$id", id);
        using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken);
        return await reader.ReadAsync(cancellationToken) ? ReadComputer(reader) : null;
    }

    internal async Task<IReadOnlyList<ComputerRecord>> ListAsync(SqliteConnection connection, bool includeDeleted, CancellationToken cancellationToken)
    {
        using SqliteCommand command = connection.CreateCommand();
        // Live rows sort before deleted ones, then by host without case, then by id. For example,
        // 'db1' (id 4), 'DB1' (id 2) and 'app' come back as app, DB1, db1, because NOCASE makes
        // the two hosts equal and id decides.
        command.CommandText = """
            SELECT
                id, host, purpose,
                created_at, updated_at, deleted_at, source, source_detail
            FROM computer
            WHERE $include_deleted = 1 OR deleted_at IS NULL
            ORDER BY
                deleted_at IS NOT NULL,
                host COLLATE NOCASE,
                id;
            """;
        // Bound as 1 to admit every row through the first OR branch, or as 0 to keep only rows
        // whose deleted_at is NULL.
        command.Parameters.AddWithValue("$include_deleted", includeDeleted ? 1 : 0);

        List<ComputerRecord> computers = [];
        using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
            computers.Add(ReadComputer(reader));
        return computers;
    }

    /// <summary>
    /// Rewrites host and purpose together, so a null purpose clears the stored one; deleted_at and
    /// the origin columns are left alone.
    /// </summary>
    internal Task<ComputerRecord> UpdateAsync(SqliteConnection connection, SqliteTransaction transaction, long id, string host, string? purpose, CancellationToken cancellationToken)
    {
        return MutateAsync(
            connection,
            transaction,
            """
            UPDATE computer
            SET host = $host,
                purpose = $purpose,
                updated_at = unixepoch()
            WHERE id = $id
            RETURNING
                id, host, purpose,
                created_at, updated_at, deleted_at, source, source_detail;
            """,
            id,
            command =>
            {
                command.Parameters.AddWithValue("$host", host);
                command.Parameters.AddWithValue("$purpose", VaultStorageValues.ToDbValue(purpose));
            },
            cancellationToken);
    }

    /// <summary>
    /// Stamps deleted_at and updated_at with the current second. Since the match is on id alone, a
    /// repeat call on a row that is already deleted moves deleted_at forward.
    /// </summary>
    internal Task<ComputerRecord> SoftDeleteAsync(SqliteConnection connection, SqliteTransaction transaction, long id, CancellationToken cancellationToken)
    {
        return MutateAsync(
            connection,
            transaction,
            """
            UPDATE computer
            SET deleted_at = unixepoch(),
                updated_at = unixepoch()
            WHERE id = $id
            RETURNING
                id, host, purpose,
                created_at, updated_at, deleted_at, source, source_detail;
            """,
            id,
            null,
            cancellationToken);
    }

    /// <summary>
    /// Clears deleted_at and refreshes updated_at; on a row that is not deleted, only updated_at
    /// changes.
    /// </summary>
    internal Task<ComputerRecord> RestoreAsync(SqliteConnection connection, SqliteTransaction transaction, long id, CancellationToken cancellationToken)
    {
        return MutateAsync(
            connection,
            transaction,
            """
            UPDATE computer
            SET deleted_at = NULL,
                updated_at = unixepoch()
            WHERE id = $id
            RETURNING
                id, host, purpose,
                created_at, updated_at, deleted_at, source, source_detail;
            """,
            id,
            null,
            cancellationToken);
    }

    /// <summary>
    /// Shared runner for the id-keyed UPDATE ... RETURNING statements: binds $id, lets configure
    /// add its own parameters (null when there are none), and maps the single returned row.
    /// </summary>
    private static async Task<ComputerRecord> MutateAsync(SqliteConnection connection, SqliteTransaction transaction, string sql, long id, Action<SqliteCommand>? configure, CancellationToken cancellationToken)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        command.Parameters.AddWithValue("$id", id);
        configure?.Invoke(command);
        using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken);
        // An UPDATE that matches no id returns no row, so an unknown id becomes an
        // InvalidOperationException here.
        if (!await reader.ReadAsync(cancellationToken))
            throw new InvalidOperationException($"Computer record {id} disappeared during its transaction.");
        return ReadComputer(reader);
    }

    /// <summary>
    /// Ordinals follow the column order of every SELECT and RETURNING list in this class.
    /// Timestamps are stored as Unix seconds, and a NULL deleted_at maps to null.
    /// </summary>
    private static ComputerRecord ReadComputer(SqliteDataReader reader)
    {
        return new ComputerRecord(
            reader.GetInt64(0),
            reader.GetString(1),
            ReadNullableString(reader, 2),
            DateTimeOffset.FromUnixTimeSeconds(reader.GetInt64(3)),
            DateTimeOffset.FromUnixTimeSeconds(reader.GetInt64(4)),
            reader.IsDBNull(5) ? null : DateTimeOffset.FromUnixTimeSeconds(reader.GetInt64(5)),
            reader.GetString(6),
            ReadNullableString(reader, 7));
    }

    private static string? ReadNullableString(SqliteDataReader reader, int ordinal)
    {
        return reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);
    }
}
