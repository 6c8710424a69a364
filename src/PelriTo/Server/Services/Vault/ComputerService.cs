/*
 * Creates, edits, soft-deletes, restores and reads computer records, and keeps a journal and a
 * search index in step with them. Each write validates the command first and returns a failure
 * result before any connection is opened. It then opens one connection and one transaction, and
 * hands that transaction to the repository change, the journal entry and the search-index update
 * before committing. Missing records and wrong deleted-state are reported after an explicit
 * rollback. Reads open their own connection and use no transaction.
 */
using PelriTo.Server.Models.Vault;
using Microsoft.Data.Sqlite;

namespace PelriTo.Server.Services.Vault;

internal sealed class ComputerService : IComputerService
{
    /// <summary>
    /// Key that tags every journal entry written here and filters the entries GetJournalAsync reads
    /// back.
    /// </summary>
    private const string EntityType = "computer";
    private readonly VaultDatabase _vaultDatabase;
    private readonly ComputerRepository _computers;
    private readonly VaultJournalRepository _journal;
    private readonly SearchIndexService _searchIndex;

    public ComputerService(
        VaultDatabase vaultDatabase,
        ComputerRepository computers,
        VaultJournalRepository journal,
        SearchIndexService searchIndex)
    {
        _vaultDatabase = vaultDatabase;
        _computers = computers;
        _journal = journal;
        _searchIndex = searchIndex;
    }

    public async Task<VaultOperationResult<ComputerRecord>> CreateAsync(CreateComputerCommand command, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(command);
        // Validation runs on the raw, untrimmed input, and any error returns a failure without
        // touching the database.
        var errors = VaultModelValidator.ValidateComputer(command.Host, command.Purpose, command.Origin);
        if (errors.Count > 0)
            return Failure(errors);

        var host = command.Host.Trim();
        // The normalised purpose may be null, and that null decides whether "purpose" is listed in
        // the journal's changed fields.
        var purpose = VaultStorageValues.TrimToNull(command.Purpose);

        await using var connection = await _vaultDatabase.OpenReadyConnectionAsync(cancellationToken);
        using var transaction = connection.BeginTransaction();
        // The insert, journal entry and index upsert all share this transaction, so they are
        // committed together.
        var computer = await _computers.InsertAsync(connection, transaction, host, purpose, command.Origin, cancellationToken);
        await _journal.InsertAsync(
            connection,
            transaction,
            EntityType,
            computer.Id,
            "created",
            "Computer created.",
            purpose is null ? new[] { "host" } : new[] { "host", "purpose" },
            command.Origin,
            cancellationToken);
        await _searchIndex.UpsertComputerAsync(connection, transaction, computer, cancellationToken);
        await transaction.CommitAsync(cancellationToken);

        return VaultOperationResult<ComputerRecord>.Success(computer);
    }

    public async Task<VaultOperationResult<ComputerRecord>> UpdateAsync(UpdateComputerCommand command, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(command);
        // Field errors and id errors are merged into one array, so the caller sees all of them at
        // once.
        var errors = VaultModelValidator.ValidateComputer(command.Host, command.Purpose, command.Origin)
            .Concat(VaultModelValidator.ValidateId(command.Id))
            .ToArray();
        if (errors.Length > 0)
            return Failure(errors);

        var host = command.Host.Trim();
        var purpose = VaultStorageValues.TrimToNull(command.Purpose);

        await using var connection = await _vaultDatabase.OpenReadyConnectionAsync(cancellationToken);
        using var transaction = connection.BeginTransaction();
        // The record is read inside the transaction, so the checks below and the later update work
        // on the same state.
        var current = await _computers.GetAsync(connection, transaction, command.Id, cancellationToken);
        if (current is null)
            return await RollbackFailureAsync(transaction, NotFound(command.Id), cancellationToken);
        // Editing a soft-deleted record is refused; RestoreAsync has to run first.
        if (current.DeletedAt is not null)
            return await RollbackFailureAsync(transaction, StateConflict("A deleted Computer must be restored before it can be edited."), cancellationToken);

        var changedFields = new List<string>();
        // Both comparisons are ordinal on trimmed values, so a change that only alters case, such
        // as "Srv" to "srv", still counts as a change. Two null purposes compare equal.
        if (!string.Equals(current.Host, host, StringComparison.Ordinal))
            changedFields.Add("host");
        var purposeChanged = !string.Equals(current.Purpose, purpose, StringComparison.Ordinal);
        if (purposeChanged)
            changedFields.Add("purpose");

        // A request that changes nothing commits the empty transaction and returns the stored
        // record, with no journal entry and no index write.
        if (changedFields.Count == 0)
        {
            await transaction.CommitAsync(cancellationToken);
            return VaultOperationResult<ComputerRecord>.Success(current);
        }

        var updated = await _computers.UpdateAsync(connection, transaction, command.Id, host, purpose, cancellationToken);
        await _journal.InsertAsync(
            connection,
            transaction,
            EntityType,
            updated.Id,
            "updated",
            BuildUpdateSummary(changedFields, purposeChanged ? current.Purpose : null, purposeChanged),
            changedFields,
            command.Origin,
            cancellationToken);
        await _searchIndex.UpsertComputerAsync(connection, transaction, updated, cancellationToken);
        await transaction.CommitAsync(cancellationToken);

        return VaultOperationResult<ComputerRecord>.Success(updated);
    }

    /// <summary>
    /// Soft delete and restore share one code path, and the flag chooses the direction.
    /// </summary>
    public Task<VaultOperationResult<ComputerRecord>> SoftDeleteAsync(ComputerLifecycleCommand command, CancellationToken cancellationToken = default)
        => ChangeDeletedStateAsync(command, restore: false, cancellationToken);

    public Task<VaultOperationResult<ComputerRecord>> RestoreAsync(ComputerLifecycleCommand command, CancellationToken cancellationToken = default)
        => ChangeDeletedStateAsync(command, restore: true, cancellationToken);

    public async Task<ComputerRecord?> GetAsync(long id, CancellationToken cancellationToken = default)
    {
        await using var connection = await _vaultDatabase.OpenReadyConnectionAsync(cancellationToken);
        // No transaction is passed for this single read.
        return await _computers.GetAsync(connection, null, id, cancellationToken);
    }

    public async Task<IReadOnlyList<ComputerRecord>> ListAsync(bool includeDeleted = false, CancellationToken cancellationToken = default)
    {
        await using var connection = await _vaultDatabase.OpenReadyConnectionAsync(cancellationToken);
        // includeDeleted is passed straight to the repository, which decides what to include.
        return await _computers.ListAsync(connection, includeDeleted, cancellationToken);
    }

    public async Task<IReadOnlyList<JournalEntryRecord>> GetJournalAsync(long computerId, CancellationToken cancellationToken = default)
    {
        await using var connection = await _vaultDatabase.OpenReadyConnectionAsync(cancellationToken);
        return await _journal.ListForEntityAsync(connection, EntityType, computerId, cancellationToken);
    }

    private async Task<VaultOperationResult<ComputerRecord>> ChangeDeletedStateAsync(
        ComputerLifecycleCommand command,
        bool restore,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(command);
        // Only id and origin are checked, because lifecycle commands carry no host or purpose.
        var errors = VaultModelValidator.ValidateIdentity(command.Id, command.Origin);
        if (errors.Count > 0)
            return Failure(errors);

        await using var connection = await _vaultDatabase.OpenReadyConnectionAsync(cancellationToken);
        using var transaction = connection.BeginTransaction();
        var current = await _computers.GetAsync(connection, transaction, command.Id, cancellationToken);
        if (current is null)
            return await RollbackFailureAsync(transaction, NotFound(command.Id), cancellationToken);
        // Restore requires DeletedAt to be set, and delete requires it to be null. Either mismatch
        // is a state conflict and leaves the record unchanged.
        if (restore && current.DeletedAt is null)
            return await RollbackFailureAsync(transaction, StateConflict("The Computer is not deleted."), cancellationToken);
        if (!restore && current.DeletedAt is not null)
            return await RollbackFailureAsync(transaction, StateConflict("The Computer is already deleted."), cancellationToken);

        var changed = restore
            ? await _computers.RestoreAsync(connection, transaction, command.Id, cancellationToken)
            : await _computers.SoftDeleteAsync(connection, transaction, command.Id, cancellationToken);
        // Both directions record "deleted_at" as the only changed field.
        await _journal.InsertAsync(
            connection,
            transaction,
            EntityType,
            changed.Id,
            restore ? "restored" : "deleted",
            restore ? "Computer restored." : "Computer moved to Recently Deleted.",
            new[] { "deleted_at" },
            command.Origin,
            cancellationToken);
        // A restored computer is written back into the search index, and a deleted one is removed,
        // so soft-deleted computers drop out of search.
        if (restore)
            await _searchIndex.UpsertComputerAsync(connection, transaction, changed, cancellationToken);
        else
            await _searchIndex.RemoveAsync(connection, transaction, VaultSearchRecordType.Computer, changed.Id, cancellationToken);
        await transaction.CommitAsync(cancellationToken);

        return VaultOperationResult<ComputerRecord>.Success(changed);
    }

    /// <summary>
    /// Joins the changed field names in the order they were detected, which is host before purpose.
    /// The previous purpose is appended only when purpose changed, with "(none)" for a null value.
    /// </summary>
    private static string BuildUpdateSummary(IReadOnlyList<string> changedFields, string? previousPurpose, bool purposeChanged)
    {
        var summary = $"Computer updated: {string.Join(", ", changedFields)}.";
        if (!purposeChanged)
            return summary;

        return $"{summary} Previous purpose: {previousPurpose ?? "(none)"}.";
    }

    /// <summary>
    /// Copies the errors into an array before building the failure result.
    /// </summary>
    private static VaultOperationResult<ComputerRecord> Failure(IEnumerable<VaultValidationError> errors)
        => VaultOperationResult<ComputerRecord>.Failure(errors.ToArray());

    /// <summary>
    /// Reported against the "id" field with code "not_found".
    /// </summary>
    private static VaultValidationError NotFound(long id)
        => new("id", "not_found", $"Computer record {id} was not found.");

    /// <summary>
    /// Reported against "record" rather than a single field, because the conflict concerns the
    /// record's deleted state.
    /// </summary>
    private static VaultValidationError StateConflict(string message)
        => new("record", "state_conflict", message);

    /// <summary>
    /// Rolls the transaction back before returning, so an early exit leaves no open transaction
    /// when the connection is disposed, then wraps the single error in a failure result.
    /// </summary>
    private static async Task<VaultOperationResult<ComputerRecord>> RollbackFailureAsync(
        SqliteTransaction transaction,
        VaultValidationError error,
        CancellationToken cancellationToken)
    {
        await transaction.RollbackAsync(cancellationToken);
        return VaultOperationResult<ComputerRecord>.Failure(new[] { error });
    }
}
