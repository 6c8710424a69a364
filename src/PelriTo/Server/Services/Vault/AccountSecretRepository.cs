/*
 * Stores and reads an Account's secret in the account_secret table and keeps the secret text apart
 * from the metadata that describes it. All three writes run in the caller's transaction through
 * one MutateAsync helper, which binds the change origin and returns only id, account id, format
 * and updated_at. Within this class, GetMaterialAsync is the only query that reads the secret text
 * itself. Soft deletion also nulls the stored secret. Formats are stored as the strings "password"
 * and "passphrase", converted in each direction by a matching pair of switches.
 */
using System.IO;
using Microsoft.Data.Sqlite;
using PelriTo.Server.Models.Vault;

namespace PelriTo.Server.Services.Vault;

/// <summary>An Account's secret, kept exactly as given inside the encrypted Vault; at most one is active per Account.</summary>
internal sealed class AccountSecretRepository
{
    /// <summary>
    /// Matches the account's row whose deleted_at is NULL and maps only the first such row; returns
    /// null when the account has none.
    /// </summary>
    internal async Task<AccountSecretMetadata?> GetActiveMetadataAsync(SqliteConnection connection, SqliteTransaction? transaction, long accountId, CancellationToken cancellationToken)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT id, account_id, format, updated_at
            FROM account_secret
            WHERE account_id = $account_id AND deleted_at IS NULL;
            """;
        command.Parameters.AddWithValue("$account_id", accountId);
        using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken);
        return await reader.ReadAsync(cancellationToken) ? ReadMetadata(reader) : null;
    }

    /// <summary>
    /// Adds a new active row. MutateAsync binds $source and $source_detail for every secret write,
    /// so each write records its origin.
    /// </summary>
    internal Task<AccountSecretMetadata> InsertAsync(SqliteConnection connection, SqliteTransaction transaction, long accountId, string secretValue, AccountSecretFormat format, VaultChangeOrigin origin, CancellationToken cancellationToken)
    {
        return MutateAsync(
            connection,
            transaction,
            """
            INSERT INTO account_secret(
                account_id, secret, format,
                created_at, updated_at, deleted_at, source, source_detail)
            VALUES (
                $account_id, $secret, $format,
                unixepoch(), unixepoch(), NULL, $source, $source_detail)
            RETURNING id, account_id, format, updated_at;
            """,
            origin,
            command =>
            {
                command.Parameters.AddWithValue("$account_id", accountId);
                command.Parameters.AddWithValue("$secret", secretValue);
                command.Parameters.AddWithValue("$format", FormatToStorage(format));
            },
            cancellationToken);
    }

    /// <summary>
    /// Overwrites the secret and format in place on the row with this id, keeping its id and
    /// created_at, and refreshes updated_at and the origin to describe this latest change.
    /// </summary>
    internal Task<AccountSecretMetadata> UpdateAsync(SqliteConnection connection, SqliteTransaction transaction, long secretId, string secretValue, AccountSecretFormat format, VaultChangeOrigin origin, CancellationToken cancellationToken)
    {
        return MutateAsync(
            connection,
            transaction,
            """
            UPDATE account_secret
            SET secret = $secret,
                format = $format,
                updated_at = unixepoch(),
                source = $source,
                source_detail = $source_detail
            WHERE id = $id
            RETURNING id, account_id, format, updated_at;
            """,
            origin,
            command =>
            {
                command.Parameters.AddWithValue("$id", secretId);
                command.Parameters.AddWithValue("$secret", secretValue);
                command.Parameters.AddWithValue("$format", FormatToStorage(format));
            },
            cancellationToken);
    }

    /// <summary>
    /// Clears the secret value as well as stamping deleted_at, so the deleted row keeps its
    /// metadata but no longer holds the secret. The returned metadata still reports the old format.
    /// </summary>
    internal Task<AccountSecretMetadata> SoftDeleteAsync(SqliteConnection connection, SqliteTransaction transaction, long secretId, VaultChangeOrigin origin, CancellationToken cancellationToken)
    {
        return MutateAsync(
            connection,
            transaction,
            """
            UPDATE account_secret
            SET secret = NULL,
                deleted_at = unixepoch(),
                updated_at = unixepoch(),
                source = $source,
                source_detail = $source_detail
            WHERE id = $id
            RETURNING id, account_id, format, updated_at;
            """,
            origin,
            command => command.Parameters.AddWithValue("$id", secretId),
            cancellationToken);
    }

    /// <summary>
    /// Returns the active secret text, or null when there is none: ExecuteScalarAsync yields null
    /// when no row matches, and the as-cast turns any non-string value, DBNull included, into null.
    /// It takes no transaction.
    /// </summary>
    internal async Task<string?> GetMaterialAsync(SqliteConnection connection, long accountId, CancellationToken cancellationToken)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = """
            SELECT secret
            FROM account_secret
            WHERE account_id = $account_id AND deleted_at IS NULL;
            """;
        command.Parameters.AddWithValue("$account_id", accountId);
        return await command.ExecuteScalarAsync(cancellationToken) as string;
    }

    /// <summary>
    /// Reuses the metadata query and keeps only format and updated_at, dropping both ids.
    /// </summary>
    internal async Task<AccountSecretPresence?> GetActivePresenceAsync(SqliteConnection connection, long accountId, CancellationToken cancellationToken)
    {
        AccountSecretMetadata? metadata = await GetActiveMetadataAsync(connection, null, accountId, cancellationToken);
        return metadata is null ? null : new AccountSecretPresence(metadata.Format, metadata.UpdatedAt);
    }

    internal async Task<IReadOnlyList<long>> ListAccountIdsWithSecretsAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        using SqliteCommand command = connection.CreateCommand();
        // The join leaves out secrets whose Account is soft-deleted, even when the secret row
        // itself is still active; ids come back in ascending order.
        command.CommandText = """
            SELECT account_secret.account_id
            FROM account_secret
            JOIN account ON account.id = account_secret.account_id
            WHERE account_secret.deleted_at IS NULL AND account.deleted_at IS NULL
            ORDER BY account_secret.account_id;
            """;
        List<long> ids = [];
        using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
            ids.Add(reader.GetInt64(0));
        return ids;
    }

    /// <summary>
    /// The origin parameters are bound before configure runs, and all three statements use $source
    /// and $source_detail, so each delegate adds only the values its own statement needs.
    /// </summary>
    private static async Task<AccountSecretMetadata> MutateAsync(SqliteConnection connection, SqliteTransaction transaction, string sql, VaultChangeOrigin origin, Action<SqliteCommand> configure, CancellationToken cancellationToken)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        command.Parameters.AddWithValue("$source", VaultStorageValues.NormalizeSource(origin.Source));
        command.Parameters.AddWithValue("$source_detail", VaultStorageValues.ToDbValue(VaultStorageValues.TrimToNull(origin.Detail)));
        configure(command);
        using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken);
        // No row means the insert returned nothing, or no row had the target id for an update or
        // delete.
        if (!await reader.ReadAsync(cancellationToken))
            throw new InvalidOperationException("The Account secret record disappeared during its transaction.");
        return ReadMetadata(reader);
    }

    private static AccountSecretMetadata ReadMetadata(SqliteDataReader reader)
    {
        return new AccountSecretMetadata(
            reader.GetInt64(0),
            reader.GetInt64(1),
            FormatFromStorage(reader.GetString(2)),
            DateTimeOffset.FromUnixTimeSeconds(reader.GetInt64(3)));
    }

    /// <summary>
    /// Throws for any enum value other than the two known formats, such as a cast from an unmapped
    /// integer, so an unknown format string is never written.
    /// </summary>
    private static string FormatToStorage(AccountSecretFormat format)
    {
        return format switch
        {
            AccountSecretFormat.Password => "password",
            AccountSecretFormat.Passphrase => "passphrase",
            _ => throw new ArgumentOutOfRangeException(nameof(format), format, "Unknown Account secret format."),
        };
    }

    /// <summary>
    /// The reverse mapping is exact and case-sensitive: a stored "Password" throws
    /// InvalidDataException, marking the data as unreadable instead of guessing a format.
    /// </summary>
    private static AccountSecretFormat FormatFromStorage(string format)
    {
        return format switch
        {
            "password" => AccountSecretFormat.Password,
            "passphrase" => AccountSecretFormat.Passphrase,
            _ => throw new InvalidDataException("Unknown stored Account secret format '" + format + "'."),
        };
    }
}
