using Microsoft.Data.Sqlite;
using PelriTo.Server.Models.Vault;

namespace PelriTo.Server.Services.Vault;

/// <summary>
/// SQL access for the note table. Writes run on the caller's transaction and never commit or roll
/// back; the service decides that.
/// </summary>
internal sealed class NoteRepository
{
    internal async Task<NoteRecord> InsertAsync(SqliteConnection connection, SqliteTransaction transaction, string? title, string body, VaultChangeOrigin origin, CancellationToken cancellationToken)
    {
        using SqliteCommand command = connection.CreateCommand();
        // Microsoft.Data.Sqlite throws if a command runs on a connection with a pending
        // transaction without naming that transaction.
        command.Transaction = transaction;
        // unixepoch() stores whole seconds, which ReadNote reads back with FromUnixTimeSeconds;
        // created_at and updated_at start equal. The RETURNING column order must match the
        // ordinals in ReadNote.
        command.CommandText = """
            INSERT INTO note(
                title, body,
                created_at, updated_at, deleted_at, source, source_detail)
            VALUES (
                $title, $body,
                unixepoch(), unixepoch(), NULL, $source, $source_detail)
            RETURNING
                id, title, body,
                created_at, updated_at, deleted_at, source, source_detail;
            """;
        command.Parameters.AddWithValue("$title", VaultStorageValues.ToDbValue(title));
        command.Parameters.AddWithValue("$body", body);
        command.Parameters.AddWithValue("$source", VaultStorageValues.NormalizeSource(origin.Source));
        command.Parameters.AddWithValue("$source_detail", VaultStorageValues.ToDbValue(VaultStorageValues.TrimToNull(origin.Detail)));

        using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken);
        // A successful INSERT with RETURNING yields one row, so an empty result is an internal
        // error rather than a caller failure.
        if (!await reader.ReadAsync(cancellationToken))
            throw new InvalidOperationException("The inserted Note record was not returned.");
        return ReadNote(reader);
    }

    /// <summary>
    /// The transaction is null for standalone reads. Deleted rows are returned too, so callers
    /// check DeletedAt themselves.
    /// </summary>
    internal async Task<NoteRecord?> GetAsync(SqliteConnection connection, SqliteTransaction? transaction, long id, CancellationToken cancellationToken)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT
                id, title, body,
                created_at, updated_at, deleted_at, source, source_detail
            FROM note
            WHERE id = $id;
            """;
        command.Parameters.AddWithValue("$id", id);
        using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken);
        return await reader.ReadAsync(cancellationToken) ? ReadNote(reader) : null;
    }

    /// <summary>
    /// Takes no transaction, so it must not run on a connection that has a pending transaction.
    /// </summary>
    internal async Task<IReadOnlyList<NoteRecord>> ListAsync(SqliteConnection connection, bool includeDeleted, CancellationToken cancellationToken)
    {
        using SqliteCommand command = connection.CreateCommand();
        // The parameter test lets one statement serve both modes. Live notes come first, then
        // deleted ones; each group is newest-updated first, and id DESC breaks ties within the
        // same second.
        command.CommandText = """
            SELECT
                id, title, body,
                created_at, updated_at, deleted_at, source, source_detail
            FROM note
            WHERE $include_deleted = 1 OR deleted_at IS NULL
            ORDER BY
                deleted_at IS NOT NULL,
                updated_at DESC,
                id DESC;
            """;
        command.Parameters.AddWithValue("$include_deleted", includeDeleted ? 1 : 0);

        List<NoteRecord> notes = [];
        using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
            notes.Add(ReadNote(reader));
        return notes;
    }

    /// <summary>
    /// Writes both fields and bumps updated_at even when the values are unchanged; the service
    /// skips this call when nothing differs.
    /// </summary>
    internal Task<NoteRecord> UpdateAsync(SqliteConnection connection, SqliteTransaction transaction, long id, string? title, string body, CancellationToken cancellationToken)
    {
        return MutateAsync(
            connection,
            transaction,
            """
            UPDATE note
            SET title = $title,
                body = $body,
                updated_at = unixepoch()
            WHERE id = $id
            RETURNING
                id, title, body,
                created_at, updated_at, deleted_at, source, source_detail;
            """,
            id,
            command =>
            {
                command.Parameters.AddWithValue("$title", VaultStorageValues.ToDbValue(title));
                command.Parameters.AddWithValue("$body", body);
            },
            cancellationToken);
    }

    /// <summary>
    /// Both timestamps come from one statement, so they hold the same second. This does not check
    /// that the note is live; the service checks first.
    /// </summary>
    internal Task<NoteRecord> SoftDeleteAsync(SqliteConnection connection, SqliteTransaction transaction, long id, CancellationToken cancellationToken)
    {
        return MutateAsync(
            connection,
            transaction,
            """
            UPDATE note
            SET deleted_at = unixepoch(),
                updated_at = unixepoch()
            WHERE id = $id
            RETURNING
                id, title, body,
                created_at, updated_at, deleted_at, source, source_detail;
            """,
            id,
            null,
            cancellationToken);
    }

    /// <summary>
    /// Bumping updated_at moves a restored note to the top of the live notes in ListAsync.
    /// </summary>
    internal Task<NoteRecord> RestoreAsync(SqliteConnection connection, SqliteTransaction transaction, long id, CancellationToken cancellationToken)
    {
        return MutateAsync(
            connection,
            transaction,
            """
            UPDATE note
            SET deleted_at = NULL,
                updated_at = unixepoch()
            WHERE id = $id
            RETURNING
                id, title, body,
                created_at, updated_at, deleted_at, source, source_detail;
            """,
            id,
            null,
            cancellationToken);
    }

    /// <summary>
    /// $id is bound before configure adds the statement's other parameters. Callers read the row
    /// earlier in the same transaction, so no row here is treated as an invariant breach, not as
    /// not-found.
    /// </summary>
    private static async Task<NoteRecord> MutateAsync(SqliteConnection connection, SqliteTransaction transaction, string sql, long id, Action<SqliteCommand>? configure, CancellationToken cancellationToken)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        command.Parameters.AddWithValue("$id", id);
        configure?.Invoke(command);
        using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
            throw new InvalidOperationException($"Note record {id} disappeared during its transaction.");
        return ReadNote(reader);
    }

    /// <summary>
    /// The ordinals follow the column list used by every statement above. Only title, deleted_at
    /// and source_detail may be NULL; GetString on a NULL column would throw.
    /// </summary>
    private static NoteRecord ReadNote(SqliteDataReader reader)
    {
        return new NoteRecord(
            reader.GetInt64(0),
            ReadNullableString(reader, 1),
            reader.GetString(2),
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
