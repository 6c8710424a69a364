/*
 * Maintains the three link tables that tie a Meeting to people, notes and tasks, and builds the
 * pick lists used to choose new links. The FindUnavailable and ApplyDiff methods both take the
 * caller's transaction, so the check and the change that follows it can run in one transaction.
 * Each id list reaches SQLite as a single JSON array parameter that json_each expands, so one
 * statement handles any number of ids. All reads go through ReadAllAsync with a callback per row,
 * and the per-meeting lists keep linked records that were later soft-deleted, returning their
 * deleted_at.
 */
using System.IO;
using Microsoft.Data.Sqlite;
using PelriTo.Server.Models.Vault;

namespace PelriTo.Server.Services.Vault;

/// <summary>A Meeting's attendees, linked Notes and linked Tasks, and the records that may be linked.</summary>
internal sealed class MeetingRelationshipRepository
{
    /// <summary>
    /// Shown for notes whose title is NULL. It is spliced into SQL inside single quotes, so it must
    /// not contain a quote character.
    /// </summary>
    private const string UntitledNote = "(Untitled note)";

    /// <summary>
    /// Builds three pick lists from live rows only, with one query each: people by name, notes with
    /// the most recently updated first, and tasks with open before completed, then by title.
    /// </summary>
    internal async Task<MeetingLinkOptions> ListOptionsAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        List<MeetingPersonOption> people = [];
        await ReadAllAsync(
            connection,
            null,
            "SELECT id, name FROM person WHERE deleted_at IS NULL ORDER BY name COLLATE NOCASE, id;",
            null,
            reader => people.Add(new MeetingPersonOption(reader.GetInt64(0), reader.GetString(1))),
            cancellationToken);

        List<MeetingNoteOption> notes = [];
        // coalesce puts the placeholder in SQL, so every note option carries a non-null title.
        await ReadAllAsync(
            connection,
            null,
            $"SELECT id, coalesce(title, '{UntitledNote}') FROM note WHERE deleted_at IS NULL ORDER BY updated_at DESC, id DESC;",
            null,
            reader => notes.Add(new MeetingNoteOption(reader.GetInt64(0), reader.GetString(1))),
            cancellationToken);

        List<MeetingTaskOption> tasks = [];
        // status = 'completed' evaluates to 0 for open tasks and 1 for completed ones, so open
        // tasks sort first.
        await ReadAllAsync(
            connection,
            null,
            "SELECT id, title, status FROM task WHERE deleted_at IS NULL ORDER BY status = 'completed', title COLLATE NOCASE, id;",
            null,
            reader => tasks.Add(new MeetingTaskOption(reader.GetInt64(0), reader.GetString(1), StatusFromStorage(reader.GetString(2)))),
            cancellationToken);

        return new MeetingLinkOptions(people, notes, tasks);
    }

    /// <summary>
    /// Each of these returns the requested ids that do not name a live row in its table; an empty
    /// result means every id can be linked.
    /// </summary>
    internal Task<IReadOnlyList<long>> FindUnavailablePeopleAsync(SqliteConnection connection, SqliteTransaction transaction, IReadOnlyList<long> ids, CancellationToken cancellationToken)
        => FindUnavailableAsync(connection, transaction, "person", ids, cancellationToken);

    internal Task<IReadOnlyList<long>> FindUnavailableNotesAsync(SqliteConnection connection, SqliteTransaction transaction, IReadOnlyList<long> ids, CancellationToken cancellationToken)
        => FindUnavailableAsync(connection, transaction, "note", ids, cancellationToken);

    internal Task<IReadOnlyList<long>> FindUnavailableTasksAsync(SqliteConnection connection, SqliteTransaction transaction, IReadOnlyList<long> ids, CancellationToken cancellationToken)
        => FindUnavailableAsync(connection, transaction, "task", ids, cancellationToken);

    /// <summary>
    /// These wrappers fix the link table and its id column, so callers supply only the meeting and
    /// the two id lists.
    /// </summary>
    internal Task ApplyAttendeeDiffAsync(SqliteConnection connection, SqliteTransaction transaction, long meetingId, IReadOnlyList<long> added, IReadOnlyList<long> removed, CancellationToken cancellationToken)
        => ApplyDiffAsync(connection, transaction, "meeting_attendee", "person_id", meetingId, added, removed, cancellationToken);

    internal Task ApplyNoteDiffAsync(SqliteConnection connection, SqliteTransaction transaction, long meetingId, IReadOnlyList<long> added, IReadOnlyList<long> removed, CancellationToken cancellationToken)
        => ApplyDiffAsync(connection, transaction, "meeting_note", "note_id", meetingId, added, removed, cancellationToken);

    internal Task ApplyTaskDiffAsync(SqliteConnection connection, SqliteTransaction transaction, long meetingId, IReadOnlyList<long> added, IReadOnlyList<long> removed, CancellationToken cancellationToken)
        => ApplyDiffAsync(connection, transaction, "meeting_task", "task_id", meetingId, added, removed, cancellationToken);

    /// <summary>
    /// Joins through the link table without filtering person.deleted_at, so a soft-deleted attendee
    /// still appears, together with its deletion time.
    /// </summary>
    internal async Task<IReadOnlyList<MeetingAttendeeDisplay>> ListAttendeesAsync(SqliteConnection connection, SqliteTransaction? transaction, long meetingId, CancellationToken cancellationToken)
    {
        List<MeetingAttendeeDisplay> attendees = [];
        await ReadAllAsync(
            connection,
            transaction,
            """
            SELECT person.id, person.name, person.deleted_at
            FROM meeting_attendee
            JOIN person ON person.id = meeting_attendee.person_id
            WHERE meeting_attendee.meeting_id = $meeting_id
            ORDER BY person.name COLLATE NOCASE, person.id;
            """,
            meetingId,
            reader => attendees.Add(new MeetingAttendeeDisplay(reader.GetInt64(0), reader.GetString(1), ReadNullableInstant(reader, 2))),
            cancellationToken);
        return attendees;
    }

    /// <summary>
    /// Same shape as ListAttendeesAsync: untitled notes show the placeholder, and the most recent
    /// updates come first.
    /// </summary>
    internal async Task<IReadOnlyList<MeetingLinkedNoteDisplay>> ListNotesAsync(SqliteConnection connection, SqliteTransaction? transaction, long meetingId, CancellationToken cancellationToken)
    {
        List<MeetingLinkedNoteDisplay> notes = [];
        await ReadAllAsync(
            connection,
            transaction,
            $"""
            SELECT note.id, coalesce(note.title, '{UntitledNote}'), note.deleted_at
            FROM meeting_note
            JOIN note ON note.id = meeting_note.note_id
            WHERE meeting_note.meeting_id = $meeting_id
            ORDER BY note.updated_at DESC, note.id DESC;
            """,
            meetingId,
            reader => notes.Add(new MeetingLinkedNoteDisplay(reader.GetInt64(0), reader.GetString(1), ReadNullableInstant(reader, 2))),
            cancellationToken);
        return notes;
    }

    /// <summary>
    /// Linked tasks sort open before completed, then by title without case, and soft-deleted tasks
    /// are kept along with their deleted_at.
    /// </summary>
    internal async Task<IReadOnlyList<MeetingLinkedTaskDisplay>> ListTasksAsync(SqliteConnection connection, SqliteTransaction? transaction, long meetingId, CancellationToken cancellationToken)
    {
        List<MeetingLinkedTaskDisplay> tasks = [];
        await ReadAllAsync(
            connection,
            transaction,
            """
            SELECT task.id, task.title, task.status, task.deleted_at
            FROM meeting_task
            JOIN task ON task.id = meeting_task.task_id
            WHERE meeting_task.meeting_id = $meeting_id
            ORDER BY task.status = 'completed', task.title COLLATE NOCASE, task.id;
            """,
            meetingId,
            reader => tasks.Add(new MeetingLinkedTaskDisplay(reader.GetInt64(0), reader.GetString(1), StatusFromStorage(reader.GetString(2)), ReadNullableInstant(reader, 3))),
            cancellationToken);
        return tasks;
    }

    /// <summary>
    /// Returns the ids that have no live row, whether the row is missing or soft-deleted. For ids
    /// [3, 7] where person 7 is deleted the result is [7], and an id passed twice is reported
    /// twice.
    /// </summary>
    private static async Task<IReadOnlyList<long>> FindUnavailableAsync(SqliteConnection connection, SqliteTransaction transaction, string table, IReadOnlyList<long> ids, CancellationToken cancellationToken)
    {
        List<long> unavailable = [];
        // An empty list returns before any command is built.
        if (ids.Count == 0)
            return unavailable;

        using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        // The table name is interpolated because a SQL parameter cannot name a table; the three
        // callers pass fixed names.
        command.CommandText = $"""
            SELECT value FROM json_each($ids)
            WHERE value NOT IN (SELECT id FROM {table} WHERE deleted_at IS NULL);
            """;
        command.Parameters.AddWithValue("$ids", ToJsonArray(ids));
        using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
            unavailable.Add(reader.GetInt64(0));
        return unavailable;
    }

    /// <summary>
    /// Removals run before insertions, so an id in both lists is deleted and then re-inserted and
    /// ends up linked. An empty list skips its statement.
    /// </summary>
    private static async Task ApplyDiffAsync(SqliteConnection connection, SqliteTransaction transaction, string table, string column, long meetingId, IReadOnlyList<long> added, IReadOnlyList<long> removed, CancellationToken cancellationToken)
    {
        if (removed.Count > 0)
        {
            await ExecuteAsync(
                connection,
                transaction,
                $"DELETE FROM {table} WHERE meeting_id = $meeting_id AND {column} IN (SELECT value FROM json_each($ids));",
                meetingId,
                removed,
                cancellationToken);
        }

        if (added.Count > 0)
        {
            // Inserts one link row per array element in a single statement by selecting from
            // json_each.
            await ExecuteAsync(
                connection,
                transaction,
                $"INSERT INTO {table}(meeting_id, {column}) SELECT $meeting_id, value FROM json_each($ids);",
                meetingId,
                added,
                cancellationToken);
        }
    }

    /// <summary>
    /// Binds the meeting id and the JSON id array used by both diff statements, and runs one
    /// statement without reading results.
    /// </summary>
    private static async Task ExecuteAsync(SqliteConnection connection, SqliteTransaction transaction, string sql, long meetingId, IReadOnlyList<long> ids, CancellationToken cancellationToken)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        command.Parameters.AddWithValue("$meeting_id", meetingId);
        command.Parameters.AddWithValue("$ids", ToJsonArray(ids));
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// meetingId also decides whether $meeting_id is bound: the pick-list queries pass null because
    /// their SQL has no parameter.
    /// </summary>
    private static async Task ReadAllAsync(SqliteConnection connection, SqliteTransaction? transaction, string sql, long? meetingId, Action<SqliteDataReader> read, CancellationToken cancellationToken)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        if (meetingId is { } id)
            command.Parameters.AddWithValue("$meeting_id", id);
        using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
            read(reader);
    }

    /// <summary>
    /// Formats ids as a JSON array for json_each; for example [4, 9] becomes "[4,9]", and an empty
    /// list becomes "[]".
    /// </summary>
    private static string ToJsonArray(IReadOnlyList<long> ids)
        => "[" + string.Join(",", ids) + "]";

    /// <summary>
    /// Converts a Unix-seconds column to an instant, with NULL, meaning not deleted, becoming null.
    /// </summary>
    private static DateTimeOffset? ReadNullableInstant(SqliteDataReader reader, int ordinal)
        => reader.IsDBNull(ordinal) ? null : DateTimeOffset.FromUnixTimeSeconds(reader.GetInt64(ordinal));

    /// <summary>
    /// Exact, case-sensitive mapping of the two stored statuses; any other string throws
    /// InvalidDataException instead of defaulting.
    /// </summary>
    private static VaultTaskStatus StatusFromStorage(string status)
    {
        return status switch
        {
            "open" => VaultTaskStatus.Open,
            "completed" => VaultTaskStatus.Completed,
            _ => throw new InvalidDataException("Unknown stored Task status '" + status + "'."),
        };
    }
}
