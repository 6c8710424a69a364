using System.Text.Json;
using Microsoft.Extensions.Logging;
using PelriTo.Server.Models.Vault;

namespace PelriTo.Server.Services.Vault;

public interface INoteService
{
    Task<VaultOperationResult<NoteRecord>> CreateAsync(
        CreateNoteCommand command,
        CancellationToken cancellationToken = default);

    Task<VaultOperationResult<NoteRecord>> UpdateAsync(
        UpdateNoteCommand command,
        CancellationToken cancellationToken = default);

    Task<VaultOperationResult<NoteRecord>> SoftDeleteAsync(
        NoteLifecycleCommand command,
        CancellationToken cancellationToken = default);

    Task<VaultOperationResult<NoteRecord>> RestoreAsync(
        NoteLifecycleCommand command,
        CancellationToken cancellationToken = default);

    Task<NoteRecord> GetAsync(long id, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<NoteRecord>> ListAsync(bool includeDeleted = false, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<JournalEntryRecord>> GetJournalAsync(long noteId, CancellationToken cancellationToken = default);
}
