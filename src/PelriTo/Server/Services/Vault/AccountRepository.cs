/*
 * Reads and writes rows of the account table on a SQLite connection supplied by the caller, and
 * turns each row into an AccountRecord. Writes join the caller's transaction and use RETURNING, so
 * each call gets back the row as stored, including the id the database assigned and its
 * unixepoch() timestamps, without a second query. Deletion is soft: SoftDeleteAsync stamps
 * deleted_at and RestoreAsync clears it, while GetAsync and ListAsync can read rows in either
 * state. Every statement selects the same ten columns in the same order, because ReadAccount reads
 * them by position.
 */
using Microsoft.Data.Sqlite;
using PelriTo.Server.Models.Vault;

namespace PelriTo.Server.Services.Vault;

internal sealed class AccountRepository
{
    /// <summary>
    /// Creates the row with created_at and updated_at set to the same current second and deleted_at
    /// empty. The origin is written only here, since UpdateAsync, SoftDeleteAsync and RestoreAsync
    /// leave source and source_detail untouched.
    /// </summary>
    internal async Task<AccountRecord> InsertAsync(SqliteConnection connection, SqliteTransaction transaction, string? title, string? login, string? url, string? purpose, VaultChangeOrigin origin, CancellationToken cancellationToken)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            INSERT INTO account(
                title, login, url, purpose,
                created_at, updated_at, deleted_at, source, source_detail)
            VALUES (
                $title, $login, $url, $purpose,
                unixepoch(), unixepoch(), NULL, $source, $source_detail)
            RETURNING
                id, title, login, url, purpose,
                created_at, updated_at, deleted_at, source, source_detail;
            """;
        command.Parameters.AddWithValue("$title", VaultStorageValues.ToDbValue(title));
        command.Parameters.AddWithValue("$login", VaultStorageValues.ToDbValue(login));
        command.Parameters.AddWithValue("$url", VaultStorageValues.ToDbValue(url));
        command.Parameters.AddWithValue("$purpose", VaultStorageValues.ToDbValue(purpose));
        command.Parameters.AddWithValue("$source", VaultStorageValues.NormalizeSource(origin.Source));
        command.Parameters.AddWithValue("$source_detail", VaultStorageValues.ToDbValue(VaultStorageValues.TrimToNull(origin.Detail)));

        using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken);
        // A successful insert with RETURNING yields exactly one row, so an empty reader is treated
        // as a broken invariant and not as a normal outcome.
        if (!await reader.ReadAsync(cancellationToken))
            throw new InvalidOperationException("The inserted Account record was not returned.");
        return ReadAccount(reader);
    }

    /// <summary>
    /// Returns the row whether or not it is soft-deleted, or null when no row has this id. The
    /// transaction is optional, so the same lookup works inside and outside a write.
    /// </summary>
    internal async Task<AccountRecord?> GetAsync(SqliteConnection connection, SqliteTransaction? transaction, long id, CancellationToken cancellationToken)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT
                id, title, login, url, purpose,
                created_at, updated_at, deleted_at, source, source_detail
            FROM account
            WHERE id = $id;
            """;
        command.Parameters.AddWithValue("$id", id);
        using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken);
        return await reader.ReadAsync(cancellationToken) ? ReadAccount(reader) : null;
    }

    internal async Task<IReadOnlyList<AccountRecord>> ListAsync(SqliteConnection connection, bool includeDeleted, CancellationToken cancellationToken)
    {
        using SqliteCommand command = connection.CreateCommand();
        // Live rows come first, then titled rows before untitled ones, then titles compared
        // without case, with id breaking ties. For example, with includeDeleted true, live 'bank',
        // live 'Alpha', a live untitled row and a deleted 'Zed' come back as Alpha, bank,
        // untitled, Zed.
        command.CommandText = """
            SELECT
                id, title, login, url, purpose,
                created_at, updated_at, deleted_at, source, source_detail
            FROM account
            WHERE $include_deleted = 1 OR deleted_at IS NULL
            ORDER BY
                deleted_at IS NOT NULL,
                title IS NULL,
                title COLLATE NOCASE,
                id;
            """;
        // The flag is bound as 1 or 0 so one query text serves both cases. With 1 the first OR
        // branch admits every row; with 0 only rows whose deleted_at is NULL pass.
        command.Parameters.AddWithValue("$include_deleted", includeDeleted ? 1 : 0);

        List<AccountRecord> accounts = [];
        using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
            accounts.Add(ReadAccount(reader));
        return accounts;
    }

    /// <summary>
    /// Replaces all four text fields at once, so a null argument clears that field instead of
    /// keeping the stored value. created_at, deleted_at and the origin columns are not changed.
    /// </summary>
    internal Task<AccountRecord> UpdateAsync(SqliteConnection connection, SqliteTransaction transaction, long id, string? title, string? login, string? url, string? purpose, CancellationToken cancellationToken)
    {
        return MutateAsync(
            connection,
            transaction,
            """
            UPDATE account
            SET title = $title,
                login = $login,
                url = $url,
                purpose = $purpose,
                updated_at = unixepoch()
            WHERE id = $id
            RETURNING
                id, title, login, url, purpose,
                created_at, updated_at, deleted_at, source, source_detail;
            """,
            id,
            command =>
            {
                command.Parameters.AddWithValue("$title", VaultStorageValues.ToDbValue(title));
                command.Parameters.AddWithValue("$login", VaultStorageValues.ToDbValue(login));
                command.Parameters.AddWithValue("$url", VaultStorageValues.ToDbValue(url));
                command.Parameters.AddWithValue("$purpose", VaultStorageValues.ToDbValue(purpose));
            },
            cancellationToken);
    }

    /// <summary>
    /// Stamps deleted_at and updated_at with the same current second. Because the WHERE matches on
    /// id alone, calling it on a row that is already deleted moves deleted_at forward instead of
    /// failing.
    /// </summary>
    internal Task<AccountRecord> SoftDeleteAsync(SqliteConnection connection, SqliteTransaction transaction, long id, CancellationToken cancellationToken)
    {
        return MutateAsync(
            connection,
            transaction,
            """
            UPDATE account
            SET deleted_at = unixepoch(),
                updated_at = unixepoch()
            WHERE id = $id
            RETURNING
                id, title, login, url, purpose,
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
    internal Task<AccountRecord> RestoreAsync(SqliteConnection connection, SqliteTransaction transaction, long id, CancellationToken cancellationToken)
    {
        return MutateAsync(
            connection,
            transaction,
            """
            UPDATE account
            SET deleted_at = NULL,
                updated_at = unixepoch()
            WHERE id = $id
            RETURNING
                id, title, login, url, purpose,
                created_at, updated_at, deleted_at, source, source_detail;
            """,
            id,
            null,
            cancellationToken);
    }

    /// <summary>
    /// Shared runner for the id-keyed UPDATE ... RETURNING statements. It binds $id, lets configure
    /// add the parameters a statement needs (null when there are none), and maps the single
    /// returned row.
    /// </summary>
    private static async Task<AccountRecord> MutateAsync(SqliteConnection connection, SqliteTransaction transaction, string sql, long id, Action<SqliteCommand>? configure, CancellationToken cancellationToken)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        command.Parameters.AddWithValue("$id", id);
        configure?.Invoke(command);
        using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken);
        // An UPDATE that matches no id returns no row, so an unknown id surfaces here as an
        // InvalidOperationException rather than a null result.
        if (!await reader.ReadAsync(cancellationToken))
            throw new InvalidOperationException($"Account record {id} disappeared during its transaction.");
        return ReadAccount(reader);
    }

    /// <summary>
    /// Ordinals follow the column order of every SELECT and RETURNING list in this class, so a
    /// change to any of those lists must be made here too. Timestamps are Unix seconds; a stored
    /// 86400 becomes one day after the epoch.
    /// </summary>
    private static AccountRecord ReadAccount(SqliteDataReader reader)
    {
        return new AccountRecord(
            reader.GetInt64(0),
            ReadNullableString(reader, 1),
            ReadNullableString(reader, 2),
            ReadNullableString(reader, 3),
            ReadNullableString(reader, 4),
            DateTimeOffset.FromUnixTimeSeconds(reader.GetInt64(5)),
            DateTimeOffset.FromUnixTimeSeconds(reader.GetInt64(6)),
            reader.IsDBNull(7) ? null : DateTimeOffset.FromUnixTimeSeconds(reader.GetInt64(7)),
            reader.GetString(8),
            ReadNullableString(reader, 9));
    }

    /// <summary>
    /// Used for each nullable text column; source at ordinal 8 is read directly with GetString
    /// because the mapping treats it as always present.
    /// </summary>
    private static string? ReadNullableString(SqliteDataReader reader, int ordinal)
    {
        return reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);
    }
}
