/*
 * Declares the meeting operations. A meeting is started and stopped rather than created, and each
 * write returns a MeetingAggregate inside a VaultOperationResult, while the list returns bare
 * MeetingRecord values. Deleting takes its own DeleteMeetingCommand, while restoring takes a
 * MeetingLifecycleCommand.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using PelriTo.Server.Models.Vault;

namespace PelriTo.Server.Services.Vault;

public interface IMeetingService
{
    Task<VaultOperationResult<MeetingAggregate>> StartAsync(
        StartMeetingCommand command,
        CancellationToken cancellationToken = default);

    Task<VaultOperationResult<MeetingAggregate>> UpdateAsync(
        UpdateMeetingCommand command,
        CancellationToken cancellationToken = default);

    Task<VaultOperationResult<MeetingAggregate>> StopAsync(
        StopMeetingCommand command,
        CancellationToken cancellationToken = default);

    Task<VaultOperationResult<MeetingAggregate>> SoftDeleteAsync(
        DeleteMeetingCommand command,
        CancellationToken cancellationToken = default);

    Task<VaultOperationResult<MeetingAggregate>> RestoreAsync(
        MeetingLifecycleCommand command,
        CancellationToken cancellationToken = default);

    Task<MeetingAggregate?> GetAsync(long id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes no id and returns a nullable aggregate, so callers must handle there being none.
    /// </summary>
    Task<MeetingAggregate?> GetActiveAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<MeetingRecord>> ListAsync(bool includeDeleted = false, CancellationToken cancellationToken = default);

    /// <summary>
    /// Link options are read for the whole vault, with no meeting id.
    /// </summary>
    Task<MeetingLinkOptions> GetLinkOptionsAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<JournalEntryRecord>> GetJournalAsync(long meetingId, CancellationToken cancellationToken = default);
}
