/*
 * Declares the computer record operations. Create, update, soft-delete and restore return
 * VaultOperationResult, so failures arrive as data, while Get, List and GetJournal read records
 * and their history. Unlike the account contract, it has no search method.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using PelriTo.Server.Models.Vault;

namespace PelriTo.Server.Services.Vault;

public interface IComputerService
{
    Task<VaultOperationResult<ComputerRecord>> CreateAsync(
        CreateComputerCommand command,
        CancellationToken cancellationToken = default);

    Task<VaultOperationResult<ComputerRecord>> UpdateAsync(
        UpdateComputerCommand command,
        CancellationToken cancellationToken = default);

    Task<VaultOperationResult<ComputerRecord>> SoftDeleteAsync(
        ComputerLifecycleCommand command,
        CancellationToken cancellationToken = default);

    Task<VaultOperationResult<ComputerRecord>> RestoreAsync(
        ComputerLifecycleCommand command,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The result is nullable, so callers must handle a missing record.
    /// </summary>
    Task<ComputerRecord?> GetAsync(long id, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ComputerRecord>> ListAsync(bool includeDeleted = false, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<JournalEntryRecord>> GetJournalAsync(long computerId, CancellationToken cancellationToken = default);
}
