/*
 * Declares the task operations. Create, update, soft-delete and restore return a
 * VaultOperationResult wrapping a VaultTaskRecord, so rule breaks come back as data. Reads return
 * a nullable record, a list whose includeDeleted flag defaults to false, or one task's journal
 * entries.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using PelriTo.Server.Models.Vault;

namespace PelriTo.Server.Services.Vault;

public interface IVaultTaskService
{
    Task<VaultOperationResult<VaultTaskRecord>> CreateAsync(
        CreateTaskCommand command,
        CancellationToken cancellationToken = default);

    Task<VaultOperationResult<VaultTaskRecord>> UpdateAsync(
        UpdateTaskCommand command,
        CancellationToken cancellationToken = default);

    Task<VaultOperationResult<VaultTaskRecord>> SoftDeleteAsync(
        TaskLifecycleCommand command,
        CancellationToken cancellationToken = default);

    Task<VaultOperationResult<VaultTaskRecord>> RestoreAsync(
        TaskLifecycleCommand command,
        CancellationToken cancellationToken = default);

    Task<VaultTaskRecord?> GetAsync(long id, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<VaultTaskRecord>> ListAsync(bool includeDeleted = false, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<JournalEntryRecord>> GetJournalAsync(long taskId, CancellationToken cancellationToken = default);
}
