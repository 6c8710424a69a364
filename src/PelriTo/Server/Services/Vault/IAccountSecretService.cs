/*
 * Declares the account secret operations: saving and clearing a secret with a status result,
 * reading the secret or only its status, listing which account ids hold one, and generating and
 * scoring passwords and passphrases. Set and clear report rule breaks through
 * VaultOperationResult, while reads return plain values. The generators and Assess are synchronous
 * and take no account id.
 */
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using PelriTo.Server.Models.Vault;

namespace PelriTo.Server.Services.Vault;

/// <summary>The one seam for account secret generation, setting, clearing, strength, and state.</summary>
public interface IAccountSecretService
{
    // Set / clear -------------------------------------------------------------------------

    Task<VaultOperationResult<AccountSecretSaveStatus>> SetSecretAsync(
        SetAccountSecretCommand command,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Clearing returns the same status type as setting.
    /// </summary>
    Task<VaultOperationResult<AccountSecretSaveStatus>> ClearSecretAsync(
        ClearAccountSecretCommand command,
        CancellationToken cancellationToken = default);

    // Reads -------------------------------------------------------------------------------

    Task<string?> GetSecretAsync(long accountId, CancellationToken cancellationToken = default);

    Task<AccountSecretSaveStatus> GetStatusAsync(long accountId, CancellationToken cancellationToken = default);

    /// <summary>Which accounts currently have a secret.</summary>
    Task<IReadOnlySet<long>> ListAccountIdsWithSecretsAsync(CancellationToken cancellationToken = default);

    // Generation ----------------------------------------------------------------------------

    string GeneratePassword(PasswordGenerationOptions? options = null);

    string GeneratePassphrase(PassphraseGenerationOptions? options = null);

    /// <summary>
    /// Accepts a null value and is scored against the given format.
    /// </summary>
    AccountSecretStrengthAssessment Assess(string? value, AccountSecretFormat format);
}
