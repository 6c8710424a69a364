/*
 * Saves, clears and reads the secret attached to an Account, and each write runs in one SQLite
 * transaction that checks the Account, changes the secret row and adds a journal entry before
 * committing. Set and clear first validate the command, then load the Account and stop with a
 * rolled-back failure when it is missing or soft-deleted. Setting also rates the value and can
 * refuse a weak one. Reads open their own connection without a transaction. Generation and
 * strength rating are passed straight to static helpers, and the rating also goes into the status
 * returned after a save.
 */
using System.Data.Common;
using PelriTo.Server.Models.Vault;
using Microsoft.Data.Sqlite;

namespace PelriTo.Server.Services.Vault;

/// <summary>
/// Coordinates Account metadata with the sensitive value stored in the Vault.
/// </summary>
internal sealed class AccountSecretService : IAccountSecretService
{
    /// <summary>
    /// Entity name written with both journal entries this service makes, on set and on clear.
    /// </summary>
    internal const string EntityType = "account_secret";
    private readonly VaultDatabase _vaultDatabase;
    private readonly AccountRepository _accounts;
    private readonly AccountSecretRepository _secrets;
    private readonly VaultJournalRepository _journal;

    public AccountSecretService(
        VaultDatabase vaultDatabase,
        AccountRepository accounts,
        AccountSecretRepository secrets,
        VaultJournalRepository journal)
    {
        _vaultDatabase = vaultDatabase;
        _accounts = accounts;
        _secrets = secrets;
        _journal = journal;
    }

    public async Task<VaultOperationResult<AccountSecretSaveStatus>> SetSecretAsync(
        SetAccountSecretCommand command,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(command);
        // Only identity errors on the "source" and "source_detail" fields are kept, so other
        // identity errors are not reported when setting a secret.
        var errors = VaultModelValidator.ValidateAccountSecret(
                command.AccountId, command.SecretValue, command.Format)
            .Concat(VaultModelValidator.ValidateIdentity(command.AccountId, command.Origin)
                .Where(error => error.Field is "source" or "source_detail"))
            .ToArray();
        if (errors.Length > 0) return Failure(errors);

        // Strength is computed before the database is opened, both to enforce RequireSecureSecret
        // and to return in the save status. When the requirement is off, a weak value is still
        // saved and its rating is reported.
        var strength = Assess(command.SecretValue, command.Format);
        if (command.RequireSecureSecret && !strength.IsAcceptable)
        {
            return Failure([new VaultValidationError(
                "secret",
                "not_secure_enough",
                "The secret does not meet the recommended security rules. Uncheck the requirement to save it anyway.")]);
        }

        await using var connection = await _vaultDatabase.OpenReadyConnectionAsync(cancellationToken);
        // The Account lookup, the secret write and the journal entry share this transaction so
        // they commit together. Each early return rolls it back explicitly through
        // RollbackFailureAsync.
        using var transaction = connection.BeginTransaction();
        var account = await _accounts.GetAsync(connection, transaction, command.AccountId, cancellationToken);
        if (account is null) return await RollbackFailureAsync(transaction, NotFound(command.AccountId), cancellationToken);
        // A soft-deleted Account (DeletedAt set) is refused rather than revived by a secret
        // change.
        if (account.DeletedAt is not null)
        {
            return await RollbackFailureAsync(
                transaction,
                StateConflict("A deleted Account must be restored before its secret can be changed."),
                cancellationToken);
        }

        var active = await _secrets.GetActiveMetadataAsync(
            connection,
            transaction,
            command.AccountId,
            cancellationToken);
        // An existing active row is updated in place by its Id; otherwise a new row is inserted.
        var metadata = active is null
            ? await _secrets.InsertAsync(
                connection,
                transaction,
                command.AccountId,
                command.SecretValue,
                command.Format,
                command.Origin,
                cancellationToken)
            : await _secrets.UpdateAsync(
                connection,
                transaction,
                active.Id,
                command.SecretValue,
                command.Format,
                command.Origin,
                cancellationToken);
        // The journal action follows the same branch: "created" for a first secret and "updated"
        // otherwise. The changed-field list names "secret" but not the value.
        await _journal.InsertAsync(
            connection,
            transaction,
            EntityType,
            command.AccountId,
            active is null ? "created" : "updated",
            "Account secret changed.",
            ["secret"],
            command.Origin,
            cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        // True marks the secret as present, and the timestamp comes from the row just written.
        return VaultOperationResult<AccountSecretSaveStatus>.Success(new AccountSecretSaveStatus(
            command.AccountId, true, strength, metadata.UpdatedAt, command.Format));
    }

    public async Task<VaultOperationResult<AccountSecretSaveStatus>> ClearSecretAsync(
        ClearAccountSecretCommand command,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(command);
        // Clearing carries no secret value, so only identity is validated, and all of its errors
        // are kept.
        var errors = VaultModelValidator.ValidateIdentity(command.AccountId, command.Origin);
        if (errors.Count > 0) return Failure(errors);

        await using var connection = await _vaultDatabase.OpenReadyConnectionAsync(cancellationToken);
        using var transaction = connection.BeginTransaction();
        var account = await _accounts.GetAsync(connection, transaction, command.AccountId, cancellationToken);
        if (account is null) return await RollbackFailureAsync(transaction, NotFound(command.AccountId), cancellationToken);
        if (account.DeletedAt is not null)
        {
            return await RollbackFailureAsync(
                transaction,
                StateConflict("A deleted Account must be restored before its secret can be cleared."),
                cancellationToken);
        }

        var metadata = await _secrets.GetActiveMetadataAsync(
            connection,
            transaction,
            command.AccountId,
            cancellationToken);
        // With no active secret, clearing succeeds as a no-op: nothing is written, no journal
        // entry is added, and the Account's own UpdatedAt is reported.
        if (metadata is null)
        {
            await transaction.CommitAsync(cancellationToken);
            return VaultOperationResult<AccountSecretSaveStatus>.Success(new AccountSecretSaveStatus(
                command.AccountId, false, null, account.UpdatedAt, null));
        }

        // The row is soft-deleted rather than removed, which is why the journal lists "deleted_at"
        // as the changed field.
        var cleared = await _secrets.SoftDeleteAsync(connection, transaction, metadata.Id, command.Origin, cancellationToken);
        await _journal.InsertAsync(
            connection,
            transaction,
            EntityType,
            command.AccountId,
            "deleted",
            "Account secret cleared.",
            ["deleted_at"],
            command.Origin,
            cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        return VaultOperationResult<AccountSecretSaveStatus>.Success(new AccountSecretSaveStatus(
            command.AccountId, false, null, cleared.UpdatedAt, null));
    }

    public async Task<string?> GetSecretAsync(long accountId, CancellationToken cancellationToken = default)
    {
        // Non-positive ids return null without touching the database.
        if (accountId <= 0) return null;
        await using var connection = await _vaultDatabase.OpenReadyConnectionAsync(cancellationToken);
        // Unlike the writes, this read does not load or check the Account itself.
        return await _secrets.GetMaterialAsync(connection, accountId, cancellationToken);
    }

    public async Task<AccountSecretSaveStatus> GetStatusAsync(
        long accountId,
        CancellationToken cancellationToken = default)
    {
        // Non-positive ids get the absent status without a query.
        if (accountId <= 0) return AbsentStatus(accountId);
        await using var connection = await _vaultDatabase.OpenReadyConnectionAsync(cancellationToken);
        var presence = await _secrets.GetActivePresenceAsync(connection, accountId, cancellationToken);
        // Strength is null here because only presence metadata is loaded, not the value.
        return presence is null
            ? AbsentStatus(accountId)
            : new AccountSecretSaveStatus(accountId, true, null, presence.UpdatedAt, presence.Format);
    }

    public async Task<IReadOnlySet<long>> ListAccountIdsWithSecretsAsync(
        CancellationToken cancellationToken = default)
    {
        await using var connection = await _vaultDatabase.OpenReadyConnectionAsync(cancellationToken);
        var ids = await _secrets.ListAccountIdsWithSecretsAsync(connection, cancellationToken);
        return new ReadOnlyHashSet<long>(ids);
    }

    /// <summary>
    /// Status meaning "no secret": not present, with no strength or format, and
    /// DateTimeOffset.MinValue in place of an update time.
    /// </summary>
    private static AccountSecretSaveStatus AbsentStatus(long accountId)
    {
        return new AccountSecretSaveStatus(
            accountId, false, null, DateTimeOffset.MinValue, null);
    }

    public string GeneratePassword(PasswordGenerationOptions? options = null) => SecretGenerator.GeneratePassword(options);
    public string GeneratePassphrase(PassphraseGenerationOptions? options = null) => SecretGenerator.GeneratePassphrase(options);
    public AccountSecretStrengthAssessment Assess(string? value, AccountSecretFormat format) => AccountSecretStrengthEvaluator.Assess(value, format);

    private static VaultOperationResult<AccountSecretSaveStatus> Failure(IEnumerable<VaultValidationError> errors) => VaultOperationResult<AccountSecretSaveStatus>.Failure([.. errors]);
    private static VaultValidationError NotFound(long id) => new("account_id", "not_found", $"Account record {id} was not found.");
    private static VaultValidationError StateConflict(string message) => new("account_id", "state_conflict", message);
    /// <summary>
    /// Rolls back, then wraps the single error. Every failure found after a transaction has been
    /// opened returns through here.
    /// </summary>
    private static async Task<VaultOperationResult<AccountSecretSaveStatus>> RollbackFailureAsync(SqliteTransaction transaction, VaultValidationError error, CancellationToken cancellationToken)
    {
        await transaction.RollbackAsync(cancellationToken);
        return VaultOperationResult<AccountSecretSaveStatus>.Failure([error]);
    }
}
