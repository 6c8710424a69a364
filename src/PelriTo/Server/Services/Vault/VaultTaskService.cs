/*
 * Runs task creation, editing, soft deletion and restore each as one SQLite transaction that
 * writes the task row, a journal entry and the search index entry together, and offers read-only
 * lookups that open a connection without a transaction. Each write validates its command first and
 * returns a failure before opening any connection when errors are reported. Inside the
 * transaction, a missing record or wrong deleted state rolls back through RollbackFailureAsync;
 * otherwise repository, journal and search writes all share the same connection and transaction
 * and are committed at the end. SoftDeleteAsync and RestoreAsync share ChangeDeletedStateAsync and
 * differ only in its restore flag.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;
using PelriTo.Server.Models.Vault;

namespace PelriTo.Server.Services.Vault;

internal sealed class VaultTaskService(
    VaultDatabase vaultDatabase,
    VaultTaskRepository tasks,
    VaultJournalRepository journal,
    SearchIndexService searchIndex) : IVaultTaskService
{
    /// <summary>
    /// The same value tags journal entries on write and filters them in GetJournalAsync, so both
    /// sides must agree.
    /// </summary>
    private const string EntityType = "task";

    private readonly VaultDatabase _vaultDatabase = vaultDatabase;
    private readonly VaultTaskRepository _tasks = tasks;
    private readonly VaultJournalRepository _journal = journal;
    private readonly SearchIndexService _searchIndex = searchIndex;

    public async Task<VaultOperationResult<VaultTaskRecord>> CreateAsync(CreateTaskCommand command, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(command);
        var errors = VaultModelValidator.ValidateTask(command.Title, command.Status, command.Origin);
        if (errors.Count > 0)
        {
            return Failure(errors);
        }

        // The trimmed title is what gets stored and indexed, not the raw command value.
        var title = command.Title.Trim();
        var details = VaultStorageValues.PreserveDetailsOrNull(command.Details);

        await using var connection = await _vaultDatabase.OpenReadyConnectionAsync(cancellationToken);
        // An exception before CommitAsync leaves the insert, journal and index writes uncommitted
        // together, so no half-created task remains.
        using var transaction = connection.BeginTransaction();

        var task = await _tasks.InsertAsync(
            connection,
            transaction,
            title,
            details,
            command.Status,
            command.DueDate,
            command.Origin,
            cancellationToken);
        // Title and status are always recorded; details and due_date only when supplied, e.g. null
        // details with a due date gives title, status, due_date.
        var changedFields = new List<string> { "title", "status" };
        if (details is not null)
        {
            changedFields.Add("details");
        }

        if (command.DueDate.HasValue)
        {
            changedFields.Add("due_date");
        }

        await _journal.InsertAsync(
            connection,
            transaction,
            EntityType,
            task.Id,
            "created",
            "Task created.",
            changedFields,
            command.Origin,
            cancellationToken);
        // Indexes the record returned by the insert, so the search entry carries the new Id.
        await _searchIndex.UpsertTaskAsync(connection, transaction, task, cancellationToken);

        await transaction.CommitAsync(cancellationToken);
        return VaultOperationResult<VaultTaskRecord>.Success(task);
    }

    public async Task<VaultOperationResult<VaultTaskRecord>> UpdateAsync(UpdateTaskCommand command, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(command);
        // Task and Id errors are concatenated so the caller receives every problem in one failure.
        var errors = VaultModelValidator.ValidateTask(command.Title, command.Status, command.Origin)
            .Concat(VaultModelValidator.ValidateId(command.Id))
            .ToArray();
        if (errors.Length > 0)
        {
            return Failure(errors);
        }

        var title = command.Title.Trim();
        var details = VaultStorageValues.PreserveDetailsOrNull(command.Details);

        await using var connection = await _vaultDatabase.OpenReadyConnectionAsync(cancellationToken);
        using var transaction = connection.BeginTransaction();

        // Reading inside the transaction keeps the comparison below and the write on the same row
        // state.
        var current = await _tasks.GetAsync(connection, transaction, command.Id, cancellationToken);
        if (current is null)
        {
            return await RollbackFailureAsync(
                transaction,
                NotFound(command.Id),
                cancellationToken);
        }

        // Edits to a soft-deleted task are refused with a state_conflict error rather than
        // silently changing hidden data.
        if (current.DeletedAt.HasValue)
        {
            return await RollbackFailureAsync(
                transaction,
                StateConflict("A deleted Task must be restored before it can be edited."),
                cancellationToken);
        }

        // Each field is compared against the normalized input with ordinal, case-sensitive
        // equality, so "Buy milk" versus "buy milk" counts as a title change.
        var changedFields = new List<string>();
        if (!string.Equals(current.Title, title, StringComparison.Ordinal))
        {
            changedFields.Add("title");
        }

        if (!string.Equals(current.Details, details, StringComparison.Ordinal))
        {
            changedFields.Add("details");
        }

        if (current.Status != command.Status)
        {
            changedFields.Add("status");
        }

        if (current.DueDate != command.DueDate)
        {
            changedFields.Add("due_date");
        }

        // A no-op update commits the empty transaction and returns the stored record with no
        // journal entry or index write; resubmitting "Buy milk  " for "Buy milk" trims to equal
        // and lands here.
        if (changedFields.Count == 0)
        {
            await transaction.CommitAsync(cancellationToken);
            return VaultOperationResult<VaultTaskRecord>.Success(current);
        }

        var updated = await _tasks.UpdateAsync(
            connection,
            transaction,
            command.Id,
            title,
            details,
            command.Status,
            command.DueDate,
            cancellationToken);
        // The summary lists fields in the fixed check order, e.g. "Task updated: title,
        // due_date.".
        await _journal.InsertAsync(
            connection,
            transaction,
            EntityType,
            updated.Id,
            "updated",
            $"Task updated: {string.Join(", ", changedFields)}.",
            changedFields,
            command.Origin,
            cancellationToken);
        await _searchIndex.UpsertTaskAsync(connection, transaction, updated, cancellationToken);

        await transaction.CommitAsync(cancellationToken);
        return VaultOperationResult<VaultTaskRecord>.Success(updated);
    }

    public Task<VaultOperationResult<VaultTaskRecord>> SoftDeleteAsync(TaskLifecycleCommand command, CancellationToken cancellationToken = default)
        => ChangeDeletedStateAsync(command, restore: false, cancellationToken);

    public Task<VaultOperationResult<VaultTaskRecord>> RestoreAsync(TaskLifecycleCommand command, CancellationToken cancellationToken = default)
        => ChangeDeletedStateAsync(command, restore: true, cancellationToken);

    public async Task<VaultTaskRecord?> GetAsync(long id, CancellationToken cancellationToken = default)
    {
        await using var connection = await _vaultDatabase.OpenReadyConnectionAsync(cancellationToken);
        // Passes no transaction because this is a single read; the caller receives null when no
        // row matches.
        return await _tasks.GetAsync(connection, null, id, cancellationToken);
    }

    public async Task<IReadOnlyList<VaultTaskRecord>> ListAsync(bool includeDeleted = false, CancellationToken cancellationToken = default)
    {
        await using var connection = await _vaultDatabase.OpenReadyConnectionAsync(cancellationToken);
        return await _tasks.ListAsync(connection, includeDeleted, cancellationToken);
    }

    /// <summary>
    /// Reads the journal by entity type and Id without checking that the task exists, so an unknown
    /// Id just yields whatever entries match.
    /// </summary>
    public async Task<IReadOnlyList<JournalEntryRecord>> GetJournalAsync(long taskId, CancellationToken cancellationToken = default)
    {
        await using var connection = await _vaultDatabase.OpenReadyConnectionAsync(cancellationToken);
        return await _journal.ListForEntityAsync(connection, EntityType, taskId, cancellationToken);
    }

    /// <summary>
    /// Only Id and Origin are validated here, since no task content changes.
    /// </summary>
    private async Task<VaultOperationResult<VaultTaskRecord>> ChangeDeletedStateAsync(
        TaskLifecycleCommand command,
        bool restore,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(command);
        var errors = VaultModelValidator.ValidateIdentity(command.Id, command.Origin);
        if (errors.Count > 0)
        {
            return Failure(errors);
        }

        await using var connection = await _vaultDatabase.OpenReadyConnectionAsync(cancellationToken);
        using var transaction = connection.BeginTransaction();

        var current = await _tasks.GetAsync(connection, transaction, command.Id, cancellationToken);
        if (current is null)
        {
            return await RollbackFailureAsync(
                transaction,
                NotFound(command.Id),
                cancellationToken);
        }

        // Restoring requires a deleted task and deleting requires a live one, so a repeated
        // request returns state_conflict instead of writing a second journal entry.
        if (restore && current.DeletedAt is null)
        {
            return await RollbackFailureAsync(
                transaction,
                StateConflict("The Task is not deleted."),
                cancellationToken);
        }

        if (!restore && current.DeletedAt is not null)
        {
            return await RollbackFailureAsync(
                transaction,
                StateConflict("The Task is already deleted."),
                cancellationToken);
        }

        var changed = restore
            ? await _tasks.RestoreAsync(connection, transaction, command.Id, cancellationToken)
            : await _tasks.SoftDeleteAsync(connection, transaction, command.Id, cancellationToken);
        // Both directions record deleted_at as the only changed field.
        await _journal.InsertAsync(
            connection,
            transaction,
            EntityType,
            changed.Id,
            restore ? "restored" : "deleted",
            restore ? "Task restored." : "Task moved to Recently Deleted.",
            ["deleted_at"],
            command.Origin,
            cancellationToken);
        // Deleted tasks leave the search index and restored ones are re-added from the returned
        // record, keeping search results limited to live tasks.
        if (restore)
        {
            await _searchIndex.UpsertTaskAsync(connection, transaction, changed, cancellationToken);
        }
        else
        {
            await _searchIndex.RemoveAsync(
                connection,
                transaction,
                VaultSearchRecordType.Task,
                changed.Id,
                cancellationToken);
        }

        await transaction.CommitAsync(cancellationToken);
        return VaultOperationResult<VaultTaskRecord>.Success(changed);
    }

    /// <summary>
    /// Materializes the errors into an array for the result.
    /// </summary>
    private static VaultOperationResult<VaultTaskRecord> Failure(
        IEnumerable<VaultValidationError> errors)
        => VaultOperationResult<VaultTaskRecord>.Failure(errors.ToArray());

    /// <summary>
    /// Reports under field id with code not_found, including the requested Id in the message.
    /// </summary>
    private static VaultValidationError NotFound(long id)
        => new(
            "id",
            "not_found",
            $"Task record {id} was not found.");

    /// <summary>
    /// Used for requests that are valid in shape but not allowed in the record's current state.
    /// </summary>
    private static VaultValidationError StateConflict(string message)
        => new("record", "state_conflict", message);

    /// <summary>
    /// Rolls back explicitly before returning, so each failure after the transaction opened ends it
    /// without committing any partial write.
    /// </summary>
    private static async Task<VaultOperationResult<VaultTaskRecord>> RollbackFailureAsync(
        SqliteTransaction transaction,
        VaultValidationError error,
        CancellationToken cancellationToken)
    {
        await transaction.RollbackAsync(cancellationToken);
        return VaultOperationResult<VaultTaskRecord>.Failure(error);
    }
}
