/*
 * Creates and checks the Vault's SQLite schema. ApplyAsync reads the highest recorded version,
 * refuses a newer one and does nothing when it is current. For an empty database it runs the full
 * schema script, builds the FTS5 search table and records the version, all in one transaction.
 * EnsureSearchProjectionAsync compares the search table's columns with the expected list; on any
 * difference it drops, recreates and refills the table in its own transaction. Both methods share
 * the creation helper and the statement runner that binds each command to the open transaction.
 */
using Microsoft.Data.Sqlite;
using PelriTo.Server.Services.Vault;
using System.Globalization;

namespace PelriTo.Server.Services;

/// <summary>
/// Reports whether the search table was built and filled during this call; only the first-creation
/// path sets it to true.
/// </summary>
internal sealed record VaultMigrationResult(bool SearchProjectionBackfilled);

/// <summary>
/// Raised when the stored version is above the supported one, so a database written by a newer
/// build is left untouched.
/// </summary>
internal sealed class VaultSchemaTooNewException(int foundVersion, int supportedVersion)
    : Exception($"The Vault uses schema version {foundVersion}, but this QuadaLix supports version {supportedVersion}. Update QuadaLix to open it.");

/// <summary>
/// Brings a Vault to the current schema: a new Vault gets the whole schema,
/// its identity marker and its version row in one transaction, so the step
/// is never repeated; a newer Vault is refused.
/// </summary>
internal static class VaultMigrations
{
    /// <summary>
    /// record_type and record_id are stored but not indexed for matching. Only title, secondary and
    /// body are searched, using the unicode61 tokenizer.
    /// </summary>
    private const string SearchProjectionDefinition = """
        CREATE VIRTUAL TABLE vault_search_fts USING fts5(
            record_type UNINDEXED,
            record_id UNINDEXED,
            title,
            secondary,
            body,
            tokenize = 'unicode61');
        """;

    /// <summary>
    /// Must list the columns of SearchProjectionDefinition in the same order, because
    /// EnsureSearchProjectionAsync compares them position by position.
    /// </summary>
    private static readonly string[] SearchProjectionColumns = ["record_type", "record_id", "title", "secondary", "body"];

    /// <summary>
    /// The whole schema in one script. Each record table carries created, updated and deleted
    /// timestamps plus source fields. The journal index serves lookups by entity ordered by time.
    /// The partial unique index allows at most one non-deleted secret per account, while deleted
    /// secrets may accumulate.
    /// </summary>
    private const string SchemaV10 = """
        CREATE TABLE schema_version(
            version INTEGER PRIMARY KEY,
            applied_at INTEGER NOT NULL);

        CREATE TABLE vault_metadata(
            name TEXT PRIMARY KEY,
            value TEXT NOT NULL);

        INSERT INTO vault_metadata(name, value) VALUES ('database_kind', 'pelrito_vault');

        CREATE TABLE person(
            id INTEGER PRIMARY KEY,
            name TEXT NOT NULL,
            role TEXT NULL,
            created_at INTEGER NOT NULL,
            updated_at INTEGER NOT NULL,
            deleted_at INTEGER NULL,
            source TEXT NOT NULL,
            source_detail TEXT NULL);

        CREATE TABLE note(
            id INTEGER PRIMARY KEY,
            title TEXT NULL,
            body TEXT NOT NULL,
            created_at INTEGER NOT NULL,
            updated_at INTEGER NOT NULL,
            deleted_at INTEGER NULL,
            source TEXT NOT NULL,
            source_detail TEXT NULL);

        CREATE TABLE task(
            id INTEGER PRIMARY KEY,
            title TEXT NOT NULL,
            details TEXT NULL,
            status TEXT NOT NULL CHECK (status IN ('open', 'completed')),
            due_date TEXT NULL,
            created_at INTEGER NOT NULL,
            updated_at INTEGER NOT NULL,
            deleted_at INTEGER NULL,
            source TEXT NOT NULL,
            source_detail TEXT NULL);

        CREATE TABLE journal_entry(
            id INTEGER PRIMARY KEY,
            entity_type TEXT NOT NULL,
            entity_id INTEGER NOT NULL,
            action TEXT NOT NULL,
            summary TEXT NOT NULL,
            changed_fields TEXT NOT NULL,
            created_at INTEGER NOT NULL,
            source TEXT NOT NULL,
            source_detail TEXT NULL);

        CREATE INDEX journal_entry_entity ON journal_entry(entity_type, entity_id, created_at);

        CREATE TABLE meeting(
            id INTEGER PRIMARY KEY,
            title TEXT NOT NULL,
            start_at INTEGER NOT NULL,
            stop_at INTEGER NULL,
            details TEXT NULL,
            created_at INTEGER NOT NULL,
            updated_at INTEGER NOT NULL,
            deleted_at INTEGER NULL,
            source TEXT NOT NULL,
            source_detail TEXT NULL);

        CREATE TABLE meeting_attendee(
            meeting_id INTEGER NOT NULL REFERENCES meeting(id),
            person_id INTEGER NOT NULL REFERENCES person(id),
            PRIMARY KEY (meeting_id, person_id));

        CREATE TABLE meeting_note(
            meeting_id INTEGER NOT NULL REFERENCES meeting(id),
            note_id INTEGER NOT NULL REFERENCES note(id),
            PRIMARY KEY (meeting_id, note_id));

        CREATE TABLE meeting_task(
            meeting_id INTEGER NOT NULL REFERENCES meeting(id),
            task_id INTEGER NOT NULL REFERENCES task(id),
            PRIMARY KEY (meeting_id, task_id));

        CREATE TABLE computer(
            id INTEGER PRIMARY KEY,
            host TEXT NOT NULL,
            purpose TEXT NULL,
            created_at INTEGER NOT NULL,
            updated_at INTEGER NOT NULL,
            deleted_at INTEGER NULL,
            source TEXT NOT NULL,
            source_detail TEXT NULL);

        CREATE TABLE account(
            id INTEGER PRIMARY KEY,
            title TEXT NULL,
            login TEXT NULL,
            url TEXT NULL,
            purpose TEXT NULL,
            created_at INTEGER NOT NULL,
            updated_at INTEGER NOT NULL,
            deleted_at INTEGER NULL,
            source TEXT NOT NULL,
            source_detail TEXT NULL);

        CREATE TABLE account_secret(
            id INTEGER PRIMARY KEY,
            account_id INTEGER NOT NULL REFERENCES account(id),
            secret TEXT NULL,
            format TEXT NOT NULL CHECK (format IN ('password', 'passphrase')),
            created_at INTEGER NOT NULL,
            updated_at INTEGER NOT NULL,
            deleted_at INTEGER NULL,
            source TEXT NOT NULL,
            source_detail TEXT NULL);

        CREATE UNIQUE INDEX account_secret_active ON account_secret(account_id) WHERE deleted_at IS NULL;
        """;

    internal static async Task<VaultMigrationResult> ApplyAsync(SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        // Zero means there is no schema yet: either the version table is missing or it holds no
        // rows.
        int previousVersion = await ReadVersionAsync(connection, cancellationToken);
        if (previousVersion > VaultDatabase.CurrentSchemaVersion)
        {
            throw new VaultSchemaTooNewException(previousVersion, VaultDatabase.CurrentSchemaVersion);
        }

        // After the check above this can only be an exact match, so an up-to-date Vault leaves the
        // search table alone.
        if (previousVersion >= VaultDatabase.CurrentSchemaVersion)
        {
            return new VaultMigrationResult(SearchProjectionBackfilled: false);
        }

        // Only version 0 has a path. Any other lower version stops here rather than running the
        // full schema over existing tables.
        if (previousVersion != 0)
        {
            throw new InvalidOperationException(
                $"The Vault schema version '{previousVersion}' has no upgrade path.");
        }

        // The first step creates the whole current schema, its projection included.
        using SqliteTransaction transaction = connection.BeginTransaction();
        // The schema, search table and version row share one transaction. If any step fails, the
        // transaction is disposed without a commit and rolled back, the version stays 0, and the
        // next call starts over from nothing.
        await ExecuteAsync(connection, transaction, SchemaV10, cancellationToken);
        await CreateAndBackfillSearchProjectionAsync(connection, transaction, cancellationToken);
        await ExecuteAsync(connection, transaction,
            $"INSERT INTO schema_version(version, applied_at) VALUES ({VaultDatabase.CurrentSchemaVersion}, unixepoch());",
            cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        return new VaultMigrationResult(SearchProjectionBackfilled: true);
    }

    /// <summary>
    /// Keeps the FTS5 search projection present with its current columns; a
    /// missing or differently shaped projection is recreated and backfilled
    /// from the active records.
    /// </summary>
    internal static async Task<VaultSearchProjectionEnsureResult> EnsureSearchProjectionAsync(
        SqliteConnection connection, CancellationToken cancellationToken)
    {
        List<string> columns = [];
        using (SqliteCommand command = connection.CreateCommand())
        {
            command.CommandText = "SELECT name FROM pragma_table_info('vault_search_fts') ORDER BY cid;";
            using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
                columns.Add(reader.GetString(0));
        }

        // Names and order are compared exactly and case-sensitively, so a reordered or renamed
        // column also triggers a rebuild.
        if (columns.SequenceEqual(SearchProjectionColumns, StringComparer.Ordinal))
        {
            return VaultSearchProjectionEnsureResult.AlreadyAligned;
        }

        using SqliteTransaction transaction = connection.BeginTransaction();
        // IF EXISTS lets this one path serve both a missing table and a table with the wrong
        // columns.
        await ExecuteAsync(connection, transaction, "DROP TABLE IF EXISTS vault_search_fts;", cancellationToken);
        await CreateAndBackfillSearchProjectionAsync(connection, transaction, cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        return VaultSearchProjectionEnsureResult.CreatedAndBackfilled;
    }

    /// <summary>
    /// Creates the FTS5 table and fills it through SearchIndexService on the caller's transaction,
    /// so creating and filling commit together.
    /// </summary>
    private static async Task CreateAndBackfillSearchProjectionAsync(SqliteConnection connection,
        SqliteTransaction transaction, CancellationToken cancellationToken)
    {
        await ExecuteAsync(connection, transaction, SearchProjectionDefinition, cancellationToken);
        await SearchIndexService.RebuildWithinTransactionAsync(connection, transaction, cancellationToken);
    }

    private static async Task<int> ReadVersionAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "SELECT EXISTS(SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = 'schema_version');";
        // EXISTS returns the integer 0 or 1. Checking for the table first keeps the version query
        // from failing on a brand-new database.
        if (Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken), CultureInfo.InvariantCulture) == 0)
            return 0;

        // coalesce turns the NULL max of an empty table into 0.
        command.CommandText = "SELECT coalesce(max(version), 0) FROM schema_version;";
        return Convert.ToInt32(await command.ExecuteScalarAsync(cancellationToken), CultureInfo.InvariantCulture);
    }

    private static async Task ExecuteAsync(SqliteConnection connection, SqliteTransaction transaction, string sql,
        CancellationToken cancellationToken)
    {
        using SqliteCommand command = connection.CreateCommand();
        // Microsoft.Data.Sqlite refuses to run a command on a connection with an open transaction
        // unless the command is bound to it. The whole command text runs in one call, even when it
        // holds several statements.
        command.Transaction = transaction;
        command.CommandText = sql;
        await command.ExecuteNonQueryAsync(cancellationToken);
    }
}
