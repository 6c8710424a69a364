using System.Text.Json;
using Microsoft.Extensions.Logging;
using PelriTo.Server.Models.Vault;

namespace PelriTo.Server.Services.Vault;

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

    Task<AccountRecord> GetAsync(long id, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<AccountRecord>> ListAsync(bool includeDeleted = false, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<VaultSearchResult>> SearchAsync(string query, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<JournalEntryRecord>> GetJournalAsync(long accountId, CancellationToken cancellationToken = default);
}
