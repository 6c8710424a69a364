/*
 * Writes and reads the change history kept in journal_entry. An insert runs inside the caller's
 * transaction and returns the stored row, and a listing returns one entity's entries newest first.
 * Both paths map rows through the same column order, with changed field names stored as a JSON
 * array of strings.
 */
using Microsoft.Data.Sqlite;
using PelriTo.Server.Models.Vault;
using System.Text.Json;

namespace PelriTo.Server.Services.Vault;

internal sealed class VaultJournalRepository
{
    internal async Task<JournalEntryRecord> InsertAsync(SqliteConnection connection, SqliteTransaction transaction, string entityType, long entityId, string action, string summary, IReadOnlyList<string> changedFields, VaultChangeOrigin origin, CancellationToken cancellationToken)
    {
        using SqliteCommand command = connection.CreateCommand();
        // The insert joins the caller's transaction, so the journal row commits or rolls back
        // together with the change it describes.
        command.Transaction = transaction;
        // The timestamp comes from SQLite's unixepoch() in whole seconds. RETURNING hands back the
        // row as stored, so the caller gets the assigned id and time without a second query.
        command.CommandText = """
            INSERT INTO journal_entry(
                entity_type, entity_id, action, summary, changed_fields,
                created_at, source, source_detail)
            VALUES (
                $entity_type, $entity_id, $action, $summary, $changed_fields,
                unixepoch(), $source, $source_detail)
            RETURNING
                id, entity_type, entity_id, action, summary, changed_fields,
                created_at, source, source_detail;
            """;
        command.Parameters.AddWithValue("$entity_type", entityType);
        command.Parameters.AddWithValue("$entity_id", entityId);
        command.Parameters.AddWithValue("$action", action);
        command.Parameters.AddWithValue("$summary", summary);
        // Stored as a JSON array such as ["title","body"], which ReadEntry deserializes back into
        // a string array.
        command.Parameters.AddWithValue("$changed_fields", JsonSerializer.Serialize(changedFields));
        command.Parameters.AddWithValue("$source", VaultStorageValues.NormalizeSource(origin.Source));
        // The detail passes through TrimToNull and ToDbValue before binding; a NULL column is read
        // back as null by ReadEntry.
        command.Parameters.AddWithValue("$source_detail", VaultStorageValues.ToDbValue(VaultStorageValues.TrimToNull(origin.Detail)));

        using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
            throw new InvalidOperationException("The inserted Journal entry was not returned.");
        return ReadEntry(reader);
    }

    internal async Task<IReadOnlyList<JournalEntryRecord>> ListForEntityAsync(SqliteConnection connection, string entityType, long entityId, CancellationToken cancellationToken)
    {
        using SqliteCommand command = connection.CreateCommand();
        // Ties on created_at are likely because it has one-second resolution, so they are broken
        // by id, and entries written in the same second still list newest first.
        command.CommandText = """
            SELECT
                id, entity_type, entity_id, action, summary, changed_fields,
                created_at, source, source_detail
            FROM journal_entry
            WHERE entity_type = $entity_type AND entity_id = $entity_id
            ORDER BY created_at DESC, id DESC;
            """;
        command.Parameters.AddWithValue("$entity_type", entityType);
        command.Parameters.AddWithValue("$entity_id", entityId);

        List<JournalEntryRecord> entries = [];
        using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
            entries.Add(ReadEntry(reader));
        return entries;
    }

    /// <summary>
    /// Reads columns by position, so every query must select these nine columns in exactly this
    /// order. A changed_fields value of JSON null raises InvalidDataException.
    /// </summary>
    private static JournalEntryRecord ReadEntry(SqliteDataReader reader)
    {
        return new JournalEntryRecord(
            reader.GetInt64(0),
            reader.GetString(1),
            reader.GetInt64(2),
            reader.GetString(3),
            reader.GetString(4),
            JsonSerializer.Deserialize<string[]>(reader.GetString(5)) ?? throw new InvalidDataException("Stored Journal fields are missing."),
            DateTimeOffset.FromUnixTimeSeconds(reader.GetInt64(6)),
            reader.GetString(7),
            reader.IsDBNull(8) ? null : reader.GetString(8));
    }
}
