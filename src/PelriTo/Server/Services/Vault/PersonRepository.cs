using Microsoft.Data.Sqlite;
using PelriTo.Server.Models.Vault;

namespace PelriTo.Server.Services.Vault;

/// <summary>
/// SQL access for the person table. Writes run on the caller's transaction and never commit or roll
/// back.
/// </summary>
internal sealed class PersonRepository
{
    internal async Task<PersonRecord> InsertAsync(SqliteConnection connection, SqliteTransaction transaction, string name, string? role, VaultChangeOrigin origin, CancellationToken cancellationToken)
    {
        using SqliteCommand command = connection.CreateCommand();
        // Required by Microsoft.Data.Sqlite while the connection has a pending transaction.
        command.Transaction = transaction;
        // Name is required and role is optional. The RETURNING column order must match the
        // ordinals in ReadPerson.
        command.CommandText = """
            INSERT INTO person(
                name, role,
                created_at, updated_at, deleted_at, source, source_detail)
            VALUES (
                $name, $role,
                unixepoch(), unixepoch(), NULL, $source, $source_detail)
            RETURNING
                id, name, role,
                created_at, updated_at, deleted_at, source, source_detail;
            """;
        command.Parameters.AddWithValue("$name", name);
        command.Parameters.AddWithValue("$role", VaultStorageValues.ToDbValue(role));
        command.Parameters.AddWithValue("$source", VaultStorageValues.NormalizeSource(origin.Source));
        command.Parameters.AddWithValue("$source_detail", VaultStorageValues.ToDbValue(VaultStorageValues.TrimToNull(origin.Detail)));

        using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken);
        // A successful INSERT with RETURNING yields one row, so an empty result is an internal
        // error.
        if (!await reader.ReadAsync(cancellationToken))
            throw new InvalidOperationException("The inserted Person record was not returned.");
        return ReadPerson(reader);
    }

    /// <summary>
    /// The transaction is null for standalone reads. Deleted rows are returned too, so callers
    /// check DeletedAt.
    /// </summary>
    internal async Task<PersonRecord?> GetAsync(SqliteConnection connection, SqliteTransaction? transaction, long id, CancellationToken cancellationToken)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT
                id, name, role,
                created_at, updated_at, deleted_at, source, source_detail
            FROM person
            WHERE id = $id;
            """;
        command.Parameters.AddWithValue("$id", id);
        using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken);
        return await reader.ReadAsync(cancellationToken) ? ReadPerson(reader) : null;
    }

    /// <summary>
    /// Takes no transaction, so it must not run on a connection that has a pending transaction.
    /// </summary>
    internal async Task<IReadOnlyList<PersonRecord>> ListAsync(SqliteConnection connection, bool includeDeleted, CancellationToken cancellationToken)
    {
        using SqliteCommand command = connection.CreateCommand();
        // Live people come first. NOCASE folds only ASCII letters, so "ann" and "Ann" sort
        // together, but other letters compare by code point. Ascending id breaks ties between
        // equal names.
        command.CommandText = """
            SELECT
                id, name, role,
                created_at, updated_at, deleted_at, source, source_detail
            FROM person
            WHERE $include_deleted = 1 OR deleted_at IS NULL
            ORDER BY
                deleted_at IS NOT NULL,
                name COLLATE NOCASE,
                id;
            """;
        command.Parameters.AddWithValue("$include_deleted", includeDeleted ? 1 : 0);

        List<PersonRecord> people = [];
        using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
            people.Add(ReadPerson(reader));
        return people;
    }

    /// <summary>
    /// Writes both fields and bumps updated_at, even if the values are unchanged.
    /// </summary>
    internal Task<PersonRecord> UpdateAsync(SqliteConnection connection, SqliteTransaction transaction, long id, string name, string? role, CancellationToken cancellationToken)
    {
        return MutateAsync(
            connection,
            transaction,
            """
            UPDATE person
            SET name = $name,
                role = $role,
                updated_at = unixepoch()
            WHERE id = $id
            RETURNING
                id, name, role,
                created_at, updated_at, deleted_at, source, source_detail;
            """,
            id,
            command =>
            {
                command.Parameters.AddWithValue("$name", name);
                command.Parameters.AddWithValue("$role", VaultStorageValues.ToDbValue(role));
            },
            cancellationToken);
    }

    /// <summary>
    /// Both timestamps come from one statement, so they hold the same second. There is no check
    /// that the person is live.
    /// </summary>
    internal Task<PersonRecord> SoftDeleteAsync(SqliteConnection connection, SqliteTransaction transaction, long id, CancellationToken cancellationToken)
    {
        return MutateAsync(
            connection,
            transaction,
            """
            UPDATE person
            SET deleted_at = unixepoch(),
                updated_at = unixepoch()
            WHERE id = $id
            RETURNING
                id, name, role,
                created_at, updated_at, deleted_at, source, source_detail;
            """,
            id,
            null,
            cancellationToken);
    }

    /// <summary>
    /// Clears deleted_at and bumps updated_at.
    /// </summary>
    internal Task<PersonRecord> RestoreAsync(SqliteConnection connection, SqliteTransaction transaction, long id, CancellationToken cancellationToken)
    {
        return MutateAsync(
            connection,
            transaction,
            """
            UPDATE person
            SET deleted_at = NULL,
                updated_at = unixepoch()
            WHERE id = $id
            RETURNING
                id, name, role,
                created_at, updated_at, deleted_at, source, source_detail;
            """,
            id,
            null,
            cancellationToken);
    }

    /// <summary>
    /// $id is bound before configure adds the other parameters. No row means the id vanished inside
    /// the caller's transaction.
    /// </summary>
    private static async Task<PersonRecord> MutateAsync(SqliteConnection connection, SqliteTransaction transaction, string sql, long id, Action<SqliteCommand>? configure, CancellationToken cancellationToken)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        command.Parameters.AddWithValue("$id", id);
        configure?.Invoke(command);
        using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
            throw new InvalidOperationException($"Person record {id} disappeared during its transaction.");
        return ReadPerson(reader);
    }

    /// <summary>
    /// The ordinals follow the column list above. Name must not be NULL; only role, deleted_at and
    /// source_detail may be.
    /// </summary>
    private static PersonRecord ReadPerson(SqliteDataReader reader)
    {
        return new PersonRecord(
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
