/*
 * Runs the create, edit, soft-delete and restore workflow for account records, plus reads, search
 * and journal history. Each write first validates the command. It then opens one vault connection
 * and transaction, changes the repository row, adds a journal entry and updates the search index
 * in that order, and commits once, so the three stay in step. Invalid input comes back as
 * VaultOperationResult errors: validation errors before any connection opens, and not-found and
 * state conflicts after an explicit rollback. Reads open their own connection and use no
 * transaction.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Data.Sqlite;
using PelriTo.Server.Models.Vault;

namespace PelriTo.Server.Services.Vault;

/// <summary>
/// Contract for account operations: write methods report rule breaks as failed results, and reads
/// return a nullable record or lists.
/// </summary>
public interface IAccountService
{
    Task<VaultOperationResult<AccountRecord>> CreateAsync(
        CreateAccountCommand command,
        CancellationToken cancellationToken = default);

    Task<VaultOperationResult<AccountRecord>> UpdateAsync(
        UpdateAccountCommand command,
        CancellationToken cancellationToken = default);

    Task<VaultOperationResult<AccountRecord>> SoftDeleteAsync(
        AccountLifecycleCommand command,
        CancellationToken cancellationToken = default);

    Task<VaultOperationResult<AccountRecord>> RestoreAsync(
        AccountLifecycleCommand command,
        CancellationToken cancellationToken = default);

    Task<AccountRecord?> GetAsync(long id, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<AccountRecord>> ListAsync(bool includeDeleted = false, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<VaultSearchResult>> SearchAsync(string query, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<JournalEntryRecord>> GetJournalAsync(long accountId, CancellationToken cancellationToken = default);
}

/// <summary>
/// Holds no state beyond the injected database, repositories and search index, so each call is
/// independent and opens its own connection.
/// </summary>
internal sealed class AccountService : IAccountService
{
    /// <summary>
    /// Tags this service's journal rows, and GetJournalAsync queries by this value, so changing it
    /// would hide entries already written under the old tag.
    /// </summary>
    private const string EntityType = "account";
    private readonly VaultDatabase _vaultDatabase;
    private readonly AccountRepository _accounts;
    private readonly VaultJournalRepository _journal;
    private readonly SearchIndexService _searchIndex;

    public AccountService(
        VaultDatabase vaultDatabase,
        AccountRepository accounts,
        VaultJournalRepository journal,
        SearchIndexService searchIndex)
    {
        _vaultDatabase = vaultDatabase;
        _accounts = accounts;
        _journal = journal;
        _searchIndex = searchIndex;
    }

    /// <summary>
    /// The insert must come before the journal and index writes because both need the generated
    /// account.Id.
    /// </summary>
    public async Task<VaultOperationResult<AccountRecord>> CreateAsync(CreateAccountCommand command, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(command);
        // All validation problems are collected and returned together before any database work
        // starts.
        var errors = VaultModelValidator.ValidateAccount(command.Title, command.Login, command.Url, command.Purpose, command.Origin);
        if (errors.Count > 0)
            return Failure(errors);

        // Values that come back null here are stored as absent and kept out of the journal's field
        // list.
        var title = VaultStorageValues.TrimToNull(command.Title);
        var login = VaultStorageValues.TrimToNull(command.Login);
        var url = VaultStorageValues.TrimToNull(command.Url);
        var purpose = VaultStorageValues.TrimToNull(command.Purpose);

        // Lists only the fields the new record actually has: for a command with only title and url
        // set, the journal records title, url.
        var changedFields = new List<string>();
        if (title is not null)
            changedFields.Add("title");
        if (login is not null)
            changedFields.Add("login");
        if (url is not null)
            changedFields.Add("url");
        if (purpose is not null)
            changedFields.Add("purpose");

        // The connection is declared before the transaction, so the transaction is disposed first.
        // An exception before the commit leaves the insert, journal and index writes uncommitted.
        await using var connection = await _vaultDatabase.OpenReadyConnectionAsync(cancellationToken);
        using var transaction = connection.BeginTransaction();
        var account = await _accounts.InsertAsync(connection, transaction, title, login, url, purpose, command.Origin, cancellationToken);
        await _journal.InsertAsync(
            connection,
            transaction,
            EntityType,
            account.Id,
            "created",
            "Account created.",
            changedFields,
            command.Origin,
            cancellationToken);
        await _searchIndex.UpsertAccountAsync(connection, transaction, account, cancellationToken);
        // The commit comes last so the row, its journal entry and its search entry are kept
        // together or not at all.
        await transaction.CommitAsync(cancellationToken);

        return VaultOperationResult<AccountRecord>.Success(account);
    }

    /// <summary>
    /// Compares the input with the stored record field by field and writes only when something
    /// differs. Edits to a soft-deleted record are refused.
    /// </summary>
    public async Task<VaultOperationResult<AccountRecord>> UpdateAsync(UpdateAccountCommand command, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(command);
        // Field errors and the id check are merged into one array, so the caller sees every
        // problem at once.
        var errors = VaultModelValidator.ValidateAccount(command.Title, command.Login, command.Url, command.Purpose, command.Origin)
            .Concat(VaultModelValidator.ValidateId(command.Id))
            .ToArray();
        if (errors.Length > 0)
            return Failure(errors);

        var title = VaultStorageValues.TrimToNull(command.Title);
        var login = VaultStorageValues.TrimToNull(command.Login);
        var url = VaultStorageValues.TrimToNull(command.Url);
        var purpose = VaultStorageValues.TrimToNull(command.Purpose);

        await using var connection = await _vaultDatabase.OpenReadyConnectionAsync(cancellationToken);
        using var transaction = connection.BeginTransaction();
        // Reading through the same transaction keeps the existence check, the comparison and the
        // write in one unit of work.
        var current = await _accounts.GetAsync(connection, transaction, command.Id, cancellationToken);
        if (current is null)
            return await RollbackFailureAsync(transaction, NotFound(command.Id), cancellationToken);
        // A record with DeletedAt set must go through RestoreAsync before it can be edited.
        if (current.DeletedAt is not null)
            return await RollbackFailureAsync(transaction, StateConflict("A deleted Account must be restored before it can be edited."), cancellationToken);

        var changedFields = new List<string>();
        // The comparison is ordinal, so it is case-sensitive and treats two nulls as equal.
        // Changing "bank" to "Bank" counts as a title change, while sending no login for a login
        // that is already null does not.
        if (!string.Equals(current.Title, title, StringComparison.Ordinal))
            changedFields.Add("title");
        if (!string.Equals(current.Login, login, StringComparison.Ordinal))
            changedFields.Add("login");
        if (!string.Equals(current.Url, url, StringComparison.Ordinal))
            changedFields.Add("url");
        if (!string.Equals(current.Purpose, purpose, StringComparison.Ordinal))
            changedFields.Add("purpose");

        // When nothing changed, the read-only transaction is committed and the stored record is
        // returned as it was, with no journal entry and no index write.
        if (changedFields.Count == 0)
        {
            await transaction.CommitAsync(cancellationToken);
            return VaultOperationResult<AccountRecord>.Success(current);
        }

        // changedFields feeds both the summary and the field list: with title and url changed, the
        // summary reads "Account updated: title, url."
        var updated = await _accounts.UpdateAsync(connection, transaction, command.Id, title, login, url, purpose, cancellationToken);
        await _journal.InsertAsync(
            connection,
            transaction,
            EntityType,
            updated.Id,
            "updated",
            $"Account updated: {string.Join(", ", changedFields)}.",
            changedFields,
            command.Origin,
            cancellationToken);
        // The index is refreshed from the updated record returned by the repository, not from the
        // command.
        await _searchIndex.UpsertAccountAsync(connection, transaction, updated, cancellationToken);
        await transaction.CommitAsync(cancellationToken);

        return VaultOperationResult<AccountRecord>.Success(updated);
    }

    /// <summary>
    /// Both lifecycle calls share ChangeDeletedStateAsync and differ only in the restore flag.
    /// </summary>
    public Task<VaultOperationResult<AccountRecord>> SoftDeleteAsync(AccountLifecycleCommand command, CancellationToken cancellationToken = default)
        => ChangeDeletedStateAsync(command, restore: false, cancellationToken);

    public Task<VaultOperationResult<AccountRecord>> RestoreAsync(AccountLifecycleCommand command, CancellationToken cancellationToken = default)
        => ChangeDeletedStateAsync(command, restore: true, cancellationToken);

    /// <summary>
    /// Reads without a transaction and returns the repository result, null included, with no
    /// deleted-state check here.
    /// </summary>
    public async Task<AccountRecord?> GetAsync(long id, CancellationToken cancellationToken = default)
    {
        await using var connection = await _vaultDatabase.OpenReadyConnectionAsync(cancellationToken);
        return await _accounts.GetAsync(connection, null, id, cancellationToken);
    }

    /// <summary>
    /// Whether soft-deleted rows appear is left to the repository through includeDeleted.
    /// </summary>
    public async Task<IReadOnlyList<AccountRecord>> ListAsync(bool includeDeleted = false, CancellationToken cancellationToken = default)
    {
        await using var connection = await _vaultDatabase.OpenReadyConnectionAsync(cancellationToken);
        return await _accounts.ListAsync(connection, includeDeleted, cancellationToken);
    }

    /// <summary>
    /// Goes straight to the search index, restricted to the Accounts category. No connection is
    /// opened here.
    /// </summary>
    public Task<IReadOnlyList<VaultSearchResult>> SearchAsync(string query, CancellationToken cancellationToken = default)
        => _searchIndex.SearchAsync(query, VaultSearchCategory.Accounts, cancellationToken);

    /// <summary>
    /// Merges the account's own journal with entries written under AccountSecretService's entity
    /// type for the same id, so secret changes show in the account's history. The result is sorted
    /// newest first, and entries with equal CreatedAt put the higher Id first, for example id 9
    /// before id 7.
    /// </summary>
    public async Task<IReadOnlyList<JournalEntryRecord>> GetJournalAsync(long accountId, CancellationToken cancellationToken = default)
    {
        await using var connection = await _vaultDatabase.OpenReadyConnectionAsync(cancellationToken);
        var entries = await _journal.ListForEntityAsync(connection, EntityType, accountId, cancellationToken);
        var secretEntries = await _journal.ListForEntityAsync(connection, AccountSecretService.EntityType, accountId, cancellationToken);
        return entries.Concat(secretEntries)
            .OrderByDescending(static entry => entry.CreatedAt)
            .ThenByDescending(static entry => entry.Id)
            .ToArray();
    }

    /// <summary>
    /// Deleting a deleted record or restoring a live one returns state_conflict instead of writing
    /// again, so a repeated call never adds a second journal entry.
    /// </summary>
    private async Task<VaultOperationResult<AccountRecord>> ChangeDeletedStateAsync(
        AccountLifecycleCommand command,
        bool restore,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(command);
        // Only the id and origin are checked, because a lifecycle command carries no field values.
        var errors = VaultModelValidator.ValidateIdentity(command.Id, command.Origin);
        if (errors.Count > 0)
            return Failure(errors);

        await using var connection = await _vaultDatabase.OpenReadyConnectionAsync(cancellationToken);
        using var transaction = connection.BeginTransaction();
        var current = await _accounts.GetAsync(connection, transaction, command.Id, cancellationToken);
        if (current is null)
            return await RollbackFailureAsync(transaction, NotFound(command.Id), cancellationToken);
        if (restore && current.DeletedAt is null)
            return await RollbackFailureAsync(transaction, StateConflict("The Account is not deleted."), cancellationToken);
        if (!restore && current.DeletedAt is not null)
            return await RollbackFailureAsync(transaction, StateConflict("The Account is already deleted."), cancellationToken);

        var changed = restore
            ? await _accounts.RestoreAsync(connection, transaction, command.Id, cancellationToken)
            : await _accounts.SoftDeleteAsync(connection, transaction, command.Id, cancellationToken);
        // Both directions journal deleted_at as the single changed field.
        await _journal.InsertAsync(
            connection,
            transaction,
            EntityType,
            changed.Id,
            restore ? "restored" : "deleted",
            restore ? "Account restored." : "Account moved to Recently Deleted.",
            new[] { "deleted_at" },
            command.Origin,
            cancellationToken);
        // Restoring upserts the record into the search index again, and deleting calls RemoveAsync
        // for its Account entry.
        if (restore)
            await _searchIndex.UpsertAccountAsync(connection, transaction, changed, cancellationToken);
        else
            await _searchIndex.RemoveAsync(connection, transaction, VaultSearchRecordType.Account, changed.Id, cancellationToken);
        await transaction.CommitAsync(cancellationToken);

        return VaultOperationResult<AccountRecord>.Success(changed);
    }

    /// <summary>
    /// Copies the errors into an array for the failure result.
    /// </summary>
    private static VaultOperationResult<AccountRecord> Failure(IEnumerable<VaultValidationError> errors)
        => VaultOperationResult<AccountRecord>.Failure(errors.ToArray());

    /// <summary>
    /// Reported against the id field with code not_found and the missing id in the message.
    /// </summary>
    private static VaultValidationError NotFound(long id)
        => new("id", "not_found", $"Account record {id} was not found.");

    /// <summary>
    /// Conflicts are reported against the whole record rather than one field.
    /// </summary>
    private static VaultValidationError StateConflict(string message)
        => new("record", "state_conflict", message);

    /// <summary>
    /// Rolls back explicitly before returning the single error, so early exits end the transaction
    /// without relying on disposal.
    /// </summary>
    private static async Task<VaultOperationResult<AccountRecord>> RollbackFailureAsync(
        SqliteTransaction transaction,
        VaultValidationError error,
        CancellationToken cancellationToken)
    {
        await transaction.RollbackAsync(cancellationToken);
        return VaultOperationResult<AccountRecord>.Failure(new[] { error });
    }
}
