/*
 * Immutable records hold a stored meeting, the values sent when editing one, and an attendee's
 * name with their deletion time.
 */
using QuadaLix.Services;

namespace PelriTo.Server.Models.Vault;

public sealed record MeetingRecord(long Id, string Title, DateTimeOffset StartAt, DateTimeOffset? StopAt, string? Details, DateTimeOffset CreatedAt, DateTimeOffset UpdatedAt, DateTimeOffset? DeletedAt, string Source, string? SourceDetail);

/// <summary>
/// Attendees, linked notes and linked tasks arrive only as id lists, not as loaded records.
/// </summary>
public sealed record MeetingEditValues(string Title, DateTimeOffset StartAt, DateTimeOffset? StopAt, string? Details, IReadOnlyList<long> AttendeePersonIds, IReadOnlyList<long> LinkedNoteIds, IReadOnlyList<long> LinkedTaskIds);

public sealed record MeetingAttendeeDisplay(long PersonId, string Name, DateTimeOffset? DeletedAt);
