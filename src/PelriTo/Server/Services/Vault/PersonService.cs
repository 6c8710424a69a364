/*
 * Runs the people workflow: creating, renaming, soft-deleting and restoring person records, with
 * plain reads and per-person journal history. Writes validate before touching the database. They
 * then change the row, add a journal entry and refresh or drop the search entry inside one
 * transaction that commits only when all three steps have run. An edit that leaves name and role
 * as stored commits without writing, and missing records or wrong deleted states roll back and
 * come back as failed results. The name is always stored trimmed, while the role may be absent.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Data.Sqlite;
using PelriTo.Server.Models.Vault;

namespace PelriTo.Server.Services.Vault;

/// <summary>
/// Contract for person operations: writes return VaultOperationResult, and reads return a nullable
/// record or lists.
/// </summary>
public interface IPersonService
{
    Task<VaultOperationResult<PersonRecord>> CreateAsync(
        CreatePersonCommand command,
        CancellationToken cancellationToken = default);

    Task<VaultOperationResult<PersonRecord>> UpdateAsync(
        UpdatePersonCommand command,
        CancellationToken cancellationToken = default);

    Task<VaultOperationResult<PersonRecord>> SoftDeleteAsync(
        PersonLifecycleCommand command,
        CancellationToken cancellationToken = default);

    Task<VaultOperationResult<PersonRecord>> RestoreAsync(
        PersonLifecycleCommand command,
        CancellationToken cancellationToken = default);

    Task<PersonRecord?> GetAsync(long id, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<PersonRecord>> ListAsync(bool includeDeleted = false, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<JournalEntryRecord>> GetJournalAsync(long personId, CancellationToken cancellationToken = default);
}

/// <summary>
/// Keeps no state beyond its collaborators, so every call opens its own connection.
/// </summary>
internal sealed class PersonService : IPersonService
{
    /// <summary>
    /// Journal rows for people carry this tag, and GetJournalAsync filters on it, so changing it
    /// would orphan earlier entries.
    /// </summary>
    private const string EntityType = "person";
    private readonly VaultDatabase _vaultDatabase;
    private readonly PersonRepository _people;
    private readonly VaultJournalRepository _journal;
    private readonly SearchIndexService _searchIndex;

    public PersonService(
        VaultDatabase vaultDatabase,
        PersonRepository people,
        VaultJournalRepository journal,
        SearchIndexService searchIndex)
    {
        _vaultDatabase = vaultDatabase;
        _people = people;
        _journal = journal;
        _searchIndex = searchIndex;
    }

    /// <summary>
    /// The row is inserted first because the journal and index writes need its generated Id, and
    /// one commit then keeps all three.
    /// </summary>
    public async Task<VaultOperationResult<PersonRecord>> CreateAsync(CreatePersonCommand command, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(command);
        // Name, role and origin are validated before any database work, and every error is
        // returned together.
        var errors = VaultModelValidator.ValidatePerson(command.Name, command.Role, command.Origin);
        if (errors.Count > 0)
            return Failure(errors);

        // Validation has already run here, so Name is trimmed with string.Trim, while the role
        // goes through TrimToNull and may come back null.
        var name = command.Name.Trim();
        var role = VaultStorageValues.TrimToNull(command.Role);

        await using var connection = await _vaultDatabase.OpenReadyConnectionAsync(cancellationToken);
        using var transaction = connection.BeginTransaction();
        var person = await _people.InsertAsync(connection, transaction, name, role, command.Origin, cancellationToken);
        // The field list always has name and adds role only when present, so a person created
        // without a role journals just name.
        await _journal.InsertAsync(
            connection,
            transaction,
            EntityType,
            person.Id,
            "created",
            "Person created.",
            role is null ? new[] { "name" } : new[] { "name", "role" },
            command.Origin,
            cancellationToken);
        // The search entry is written in the same transaction as the row, so both are kept or
        // neither is.
        await _searchIndex.UpsertPersonAsync(connection, transaction, person, cancellationToken);
        await transaction.CommitAsync(cancellationToken);

        return VaultOperationResult<PersonRecord>.Success(person);
    }

    /// <summary>
    /// Rewrites the person only when the trimmed name or role differs from what is stored. A
    /// soft-deleted person must be restored first.
    /// </summary>
    public async Task<VaultOperationResult<PersonRecord>> UpdateAsync(UpdatePersonCommand command, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(command);
        // Field errors and the id check are combined, so a bad id and a bad name are reported in
        // one response.
        var errors = VaultModelValidator.ValidatePerson(command.Name, command.Role, command.Origin)
            .Concat(VaultModelValidator.ValidateId(command.Id))
            .ToArray();
        if (errors.Length > 0)
            return Failure(errors);

        var name = command.Name.Trim();
        var role = VaultStorageValues.TrimToNull(command.Role);

        await using var connection = await _vaultDatabase.OpenReadyConnectionAsync(cancellationToken);
        using var transaction = connection.BeginTransaction();
        // Checking existence and deleted state through the open transaction ties them to the write
        // that follows.
        var current = await _people.GetAsync(connection, transaction, command.Id, cancellationToken);
        if (current is null)
            return await RollbackFailureAsync(transaction, NotFound(command.Id), cancellationToken);
        if (current.DeletedAt is not null)
            return await RollbackFailureAsync(transaction, StateConflict("A deleted Person must be restored before it can be edited."), cancellationToken);

        var changedFields = new List<string>();
        // The comparison is ordinal and done after trimming. Resubmitting the stored name padded
        // with spaces is no change, but a change in letter case is.
        if (!string.Equals(current.Name, name, StringComparison.Ordinal))
            changedFields.Add("name");
        if (!string.Equals(current.Role, role, StringComparison.Ordinal))
            changedFields.Add("role");

        // With no difference, the transaction is committed and the stored record is returned
        // without a journal entry or index write.
        if (changedFields.Count == 0)
        {
            await transaction.CommitAsync(cancellationToken);
            return VaultOperationResult<PersonRecord>.Success(current);
        }

        // With name and role both changed, the summary reads "Person updated: name, role."
        var updated = await _people.UpdateAsync(connection, transaction, command.Id, name, role, cancellationToken);
        await _journal.InsertAsync(
            connection,
            transaction,
            EntityType,
            updated.Id,
            "updated",
            $"Person updated: {string.Join(", ", changedFields)}.",
            changedFields,
            command.Origin,
            cancellationToken);
        // The search entry is refreshed from the saved row.
        await _searchIndex.UpsertPersonAsync(connection, transaction, updated, cancellationToken);
        await transaction.CommitAsync(cancellationToken);

        return VaultOperationResult<PersonRecord>.Success(updated);
    }

    /// <summary>
    /// Delete and restore run the same path, chosen by the restore flag.
    /// </summary>
    public Task<VaultOperationResult<PersonRecord>> SoftDeleteAsync(PersonLifecycleCommand command, CancellationToken cancellationToken = default)
        => ChangeDeletedStateAsync(command, restore: false, cancellationToken);

    public Task<VaultOperationResult<PersonRecord>> RestoreAsync(PersonLifecycleCommand command, CancellationToken cancellationToken = default)
        => ChangeDeletedStateAsync(command, restore: true, cancellationToken);

    /// <summary>
    /// Returns the repository's result as it comes, null included, without a transaction.
    /// </summary>
    public async Task<PersonRecord?> GetAsync(long id, CancellationToken cancellationToken = default)
    {
        await using var connection = await _vaultDatabase.OpenReadyConnectionAsync(cancellationToken);
        return await _people.GetAsync(connection, null, id, cancellationToken);
    }

    /// <summary>
    /// includeDeleted is handed to the repository, which decides what is returned.
    /// </summary>
    public async Task<IReadOnlyList<PersonRecord>> ListAsync(bool includeDeleted = false, CancellationToken cancellationToken = default)
    {
        await using var connection = await _vaultDatabase.OpenReadyConnectionAsync(cancellationToken);
        return await _people.ListAsync(connection, includeDeleted, cancellationToken);
    }

    /// <summary>
    /// Returns only this person's own entries, in the order the repository gives them.
    /// </summary>
    public async Task<IReadOnlyList<JournalEntryRecord>> GetJournalAsync(long personId, CancellationToken cancellationToken = default)
    {
        await using var connection = await _vaultDatabase.OpenReadyConnectionAsync(cancellationToken);
        return await _journal.ListForEntityAsync(connection, EntityType, personId, cancellationToken);
    }

    /// <summary>
    /// Guards the transition: deleting a deleted person or restoring a live one rolls back with
    /// state_conflict, so a repeated call adds no second journal entry.
    /// </summary>
    private async Task<VaultOperationResult<PersonRecord>> ChangeDeletedStateAsync(
        PersonLifecycleCommand command,
        bool restore,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(command);
        // Lifecycle commands carry only an id and an origin, so nothing else is validated.
        var errors = VaultModelValidator.ValidateIdentity(command.Id, command.Origin);
        if (errors.Count > 0)
            return Failure(errors);

        await using var connection = await _vaultDatabase.OpenReadyConnectionAsync(cancellationToken);
        using var transaction = connection.BeginTransaction();
        var current = await _people.GetAsync(connection, transaction, command.Id, cancellationToken);
        if (current is null)
            return await RollbackFailureAsync(transaction, NotFound(command.Id), cancellationToken);
        if (restore && current.DeletedAt is null)
            return await RollbackFailureAsync(transaction, StateConflict("The Person is not deleted."), cancellationToken);
        if (!restore && current.DeletedAt is not null)
            return await RollbackFailureAsync(transaction, StateConflict("The Person is already deleted."), cancellationToken);

        // The row the repository returns drives the journal and index steps below.
        var changed = restore
            ? await _people.RestoreAsync(connection, transaction, command.Id, cancellationToken)
            : await _people.SoftDeleteAsync(connection, transaction, command.Id, cancellationToken);
        // Both transitions journal deleted_at as the one changed field, with the action restored
        // or deleted.
        await _journal.InsertAsync(
            connection,
            transaction,
            EntityType,
            changed.Id,
            restore ? "restored" : "deleted",
            restore ? "Person restored." : "Person moved to Recently Deleted.",
            new[] { "deleted_at" },
            command.Origin,
            cancellationToken);
        // Restore upserts the person into search again, and delete calls RemoveAsync for its
        // Person entry.
        if (restore)
            await _searchIndex.UpsertPersonAsync(connection, transaction, changed, cancellationToken);
        else
            await _searchIndex.RemoveAsync(connection, transaction, VaultSearchRecordType.Person, changed.Id, cancellationToken);
        await transaction.CommitAsync(cancellationToken);

        return VaultOperationResult<PersonRecord>.Success(changed);
    }

    /// <summary>
    /// Materialises the errors into the failure result.
    /// </summary>
    private static VaultOperationResult<PersonRecord> Failure(IEnumerable<VaultValidationError> errors)
        => VaultOperationResult<PersonRecord>.Failure(errors.ToArray());

    /// <summary>
    /// Reported against the id field with code not_found and the missing id in the message.
    /// </summary>
    private static VaultValidationError NotFound(long id)
        => new("id", "not_found", $"Person record {id} was not found.");

    /// <summary>
    /// Reported against the record as a whole, with a caller-supplied message.
    /// </summary>
    private static VaultValidationError StateConflict(string message)
        => new("record", "state_conflict", message);

    /// <summary>
    /// Ends the transaction explicitly before the early return and wraps the single error as a
    /// failure.
    /// </summary>
    private static async Task<VaultOperationResult<PersonRecord>> RollbackFailureAsync(
        SqliteTransaction transaction,
        VaultValidationError error,
        CancellationToken cancellationToken)
    {
        await transaction.RollbackAsync(cancellationToken);
        return VaultOperationResult<PersonRecord>.Failure(new[] { error });
    }
}
