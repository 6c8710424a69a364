/*
 * Creates, edits, soft-deletes and restores notes, and reads them back with their journal history.
 * Every write validates first. It then changes the note row, appends a journal entry and updates
 * the note's search entry in one connection and transaction, committing only after all three.
 * Edits that change nothing commit without writing, and writes that find no record or the wrong
 * deleted state roll back and return a failed result. The title is normalised with TrimToNull,
 * while the body is kept exactly as sent.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Data.Sqlite;
using PelriTo.Server.Models.Vault;

namespace PelriTo.Server.Services.Vault;

/// <summary>
/// Contract for note operations: writes return VaultOperationResult so rule breaks come back as
/// data, and reads return a nullable record or lists.
/// </summary>
public interface INoteService
{
    Task<VaultOperationResult<NoteRecord>> CreateAsync(
        CreateNoteCommand command,
        CancellationToken cancellationToken = default);

    Task<VaultOperationResult<NoteRecord>> UpdateAsync(
        UpdateNoteCommand command,
        CancellationToken cancellationToken = default);

    Task<VaultOperationResult<NoteRecord>> SoftDeleteAsync(
        NoteLifecycleCommand command,
        CancellationToken cancellationToken = default);

    Task<VaultOperationResult<NoteRecord>> RestoreAsync(
        NoteLifecycleCommand command,
        CancellationToken cancellationToken = default);

    Task<NoteRecord?> GetAsync(long id, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<NoteRecord>> ListAsync(bool includeDeleted = false, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<JournalEntryRecord>> GetJournalAsync(long noteId, CancellationToken cancellationToken = default);
}

/// <summary>
/// Stateless apart from its injected collaborators, so each call opens and disposes its own vault
/// connection.
/// </summary>
internal sealed class NoteService : INoteService
{
    /// <summary>
    /// Journal rows for notes carry this tag, and GetJournalAsync reads them back by it, so
    /// changing it would orphan earlier entries.
    /// </summary>
    private const string EntityType = "note";
    private readonly VaultDatabase _vaultDatabase;
    private readonly NoteRepository _notes;
    private readonly VaultJournalRepository _journal;
    private readonly SearchIndexService _searchIndex;

    public NoteService(
        VaultDatabase vaultDatabase,
        NoteRepository notes,
        VaultJournalRepository journal,
        SearchIndexService searchIndex)
    {
        _vaultDatabase = vaultDatabase;
        _notes = notes;
        _journal = journal;
        _searchIndex = searchIndex;
    }

    /// <summary>
    /// Inserts first because the journal and index entries need the new note's Id, then commits all
    /// three together.
    /// </summary>
    public async Task<VaultOperationResult<NoteRecord>> CreateAsync(CreateNoteCommand command, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(command);
        // Title, body and origin errors are all returned together before a connection is opened.
        var errors = VaultModelValidator.ValidateNote(command.Title, command.Body, command.Origin);
        if (errors.Count > 0)
            return Failure(errors);

        var title = VaultStorageValues.TrimToNull(command.Title);
        // The body is stored exactly as sent, whitespace included, unlike the title.
        var body = command.Body;

        await using var connection = await _vaultDatabase.OpenReadyConnectionAsync(cancellationToken);
        using var transaction = connection.BeginTransaction();
        var note = await _notes.InsertAsync(connection, transaction, title, body, command.Origin, cancellationToken);
        // The field list always names body and adds title only when one survived TrimToNull, so an
        // untitled note records just body.
        await _journal.InsertAsync(
            connection,
            transaction,
            EntityType,
            note.Id,
            "created",
            "Note created.",
            title is null ? new[] { "body" } : new[] { "title", "body" },
            command.Origin,
            cancellationToken);
        // The index write runs in the same transaction, so a failed commit leaves no search entry
        // for a note that was never stored.
        await _searchIndex.UpsertNoteAsync(connection, transaction, note, cancellationToken);
        await transaction.CommitAsync(cancellationToken);

        return VaultOperationResult<NoteRecord>.Success(note);
    }

    /// <summary>
    /// Writes only when the title or body differs from the stored note, and refuses to edit a
    /// soft-deleted note.
    /// </summary>
    public async Task<VaultOperationResult<NoteRecord>> UpdateAsync(UpdateNoteCommand command, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(command);
        // Field errors and the id check are gathered into one array before any connection is
        // opened.
        var errors = VaultModelValidator.ValidateNote(command.Title, command.Body, command.Origin)
            .Concat(VaultModelValidator.ValidateId(command.Id))
            .ToArray();
        if (errors.Length > 0)
            return Failure(errors);

        var title = VaultStorageValues.TrimToNull(command.Title);
        var body = command.Body;

        await using var connection = await _vaultDatabase.OpenReadyConnectionAsync(cancellationToken);
        using var transaction = connection.BeginTransaction();
        // The read goes through the open transaction, so the existence check, the deleted check
        // and the write form one unit of work.
        var current = await _notes.GetAsync(connection, transaction, command.Id, cancellationToken);
        if (current is null)
            return await RollbackFailureAsync(transaction, NotFound(command.Id), cancellationToken);
        if (current.DeletedAt is not null)
            return await RollbackFailureAsync(transaction, StateConflict("A deleted Note must be restored before it can be edited."), cancellationToken);

        var changedFields = new List<string>();
        // The comparison is ordinal and case-sensitive. The title is compared after TrimToNull and
        // the body as sent, so adding one trailing space to the body counts as a body change.
        if (!string.Equals(current.Title, title, StringComparison.Ordinal))
            changedFields.Add("title");
        if (!string.Equals(current.Body, body, StringComparison.Ordinal))
            changedFields.Add("body");

        // With no difference, the empty transaction is committed and the stored note is handed
        // back without a journal entry or index write.
        if (changedFields.Count == 0)
        {
            await transaction.CommitAsync(cancellationToken);
            return VaultOperationResult<NoteRecord>.Success(current);
        }

        // With only the body changed, the summary reads "Note updated: body."
        var updated = await _notes.UpdateAsync(connection, transaction, command.Id, title, body, cancellationToken);
        await _journal.InsertAsync(
            connection,
            transaction,
            EntityType,
            updated.Id,
            "updated",
            $"Note updated: {string.Join(", ", changedFields)}.",
            changedFields,
            command.Origin,
            cancellationToken);
        // The search entry is rebuilt from the saved row rather than from the command.
        await _searchIndex.UpsertNoteAsync(connection, transaction, updated, cancellationToken);
        await transaction.CommitAsync(cancellationToken);

        return VaultOperationResult<NoteRecord>.Success(updated);
    }

    /// <summary>
    /// Delete and restore share one path, selected by the restore flag.
    /// </summary>
    public Task<VaultOperationResult<NoteRecord>> SoftDeleteAsync(NoteLifecycleCommand command, CancellationToken cancellationToken = default)
        => ChangeDeletedStateAsync(command, restore: false, cancellationToken);

    public Task<VaultOperationResult<NoteRecord>> RestoreAsync(NoteLifecycleCommand command, CancellationToken cancellationToken = default)
        => ChangeDeletedStateAsync(command, restore: true, cancellationToken);

    /// <summary>
    /// Returns whatever the repository finds, null included, read outside any transaction.
    /// </summary>
    public async Task<NoteRecord?> GetAsync(long id, CancellationToken cancellationToken = default)
    {
        await using var connection = await _vaultDatabase.OpenReadyConnectionAsync(cancellationToken);
        return await _notes.GetAsync(connection, null, id, cancellationToken);
    }

    /// <summary>
    /// includeDeleted is passed through, and the repository decides which rows come back.
    /// </summary>
    public async Task<IReadOnlyList<NoteRecord>> ListAsync(bool includeDeleted = false, CancellationToken cancellationToken = default)
    {
        await using var connection = await _vaultDatabase.OpenReadyConnectionAsync(cancellationToken);
        return await _notes.ListAsync(connection, includeDeleted, cancellationToken);
    }

    /// <summary>
    /// Only the note's own entity type is queried, and no sorting is applied here.
    /// </summary>
    public async Task<IReadOnlyList<JournalEntryRecord>> GetJournalAsync(long noteId, CancellationToken cancellationToken = default)
    {
        await using var connection = await _vaultDatabase.OpenReadyConnectionAsync(cancellationToken);
        return await _journal.ListForEntityAsync(connection, EntityType, noteId, cancellationToken);
    }

    /// <summary>
    /// Checks the deleted state before changing it: deleting a deleted note or restoring a live one
    /// rolls back with state_conflict, so neither transition runs twice.
    /// </summary>
    private async Task<VaultOperationResult<NoteRecord>> ChangeDeletedStateAsync(
        NoteLifecycleCommand command,
        bool restore,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(command);
        // A lifecycle command carries only an id and an origin, so only those are checked.
        var errors = VaultModelValidator.ValidateIdentity(command.Id, command.Origin);
        if (errors.Count > 0)
            return Failure(errors);

        await using var connection = await _vaultDatabase.OpenReadyConnectionAsync(cancellationToken);
        using var transaction = connection.BeginTransaction();
        var current = await _notes.GetAsync(connection, transaction, command.Id, cancellationToken);
        if (current is null)
            return await RollbackFailureAsync(transaction, NotFound(command.Id), cancellationToken);
        if (restore && current.DeletedAt is null)
            return await RollbackFailureAsync(transaction, StateConflict("The Note is not deleted."), cancellationToken);
        if (!restore && current.DeletedAt is not null)
            return await RollbackFailureAsync(transaction, StateConflict("The Note is already deleted."), cancellationToken);

        // The repository returns the changed row, which the journal and index steps below use.
        var changed = restore
            ? await _notes.RestoreAsync(connection, transaction, command.Id, cancellationToken)
            : await _notes.SoftDeleteAsync(connection, transaction, command.Id, cancellationToken);
        // Both transitions journal deleted_at as the one changed field, with the action restored
        // or deleted.
        await _journal.InsertAsync(
            connection,
            transaction,
            EntityType,
            changed.Id,
            restore ? "restored" : "deleted",
            restore ? "Note restored." : "Note moved to Recently Deleted.",
            new[] { "deleted_at" },
            command.Origin,
            cancellationToken);
        // A restored note is upserted into the index again, and a deleted one has RemoveAsync
        // called for its Note entry.
        if (restore)
            await _searchIndex.UpsertNoteAsync(connection, transaction, changed, cancellationToken);
        else
            await _searchIndex.RemoveAsync(connection, transaction, VaultSearchRecordType.Note, changed.Id, cancellationToken);
        await transaction.CommitAsync(cancellationToken);

        return VaultOperationResult<NoteRecord>.Success(changed);
    }

    /// <summary>
    /// Materialises the errors into the failure result.
    /// </summary>
    private static VaultOperationResult<NoteRecord> Failure(IEnumerable<VaultValidationError> errors)
        => VaultOperationResult<NoteRecord>.Failure(errors.ToArray());

    /// <summary>
    /// Reported against the id field with code not_found.
    /// </summary>
    private static VaultValidationError NotFound(long id)
        => new("id", "not_found", $"Note record {id} was not found.");

    /// <summary>
    /// Reported against the record as a whole, with the caller's message.
    /// </summary>
    private static VaultValidationError StateConflict(string message)
        => new("record", "state_conflict", message);

    /// <summary>
    /// Ends the transaction explicitly before the early return and wraps the single error as a
    /// failure.
    /// </summary>
    private static async Task<VaultOperationResult<NoteRecord>> RollbackFailureAsync(
        SqliteTransaction transaction,
        VaultValidationError error,
        CancellationToken cancellationToken)
    {
        await transaction.RollbackAsync(cancellationToken);
        return VaultOperationResult<NoteRecord>.Failure(new[] { error });
    }
}
