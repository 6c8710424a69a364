using System.Text.Json;
using Microsoft.Extensions.Logging;
using PelriTo.Server.Models.Vault;

namespace PelriTo.Server.Services.Vault;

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

    Task<PersonRecord> GetAsync(long id, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<PersonRecord>> ListAsync(bool includeDeleted = false, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<JournalEntryRecord>> GetJournalAsync(long personId, CancellationToken cancellationToken = default);
}
