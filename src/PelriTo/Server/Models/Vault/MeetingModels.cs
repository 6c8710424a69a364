/*
 * Immutable records that carry meeting data: a meeting bundled with its attendees, linked notes
 * and linked tasks, plus lists of people, notes and tasks offered as link choices.
 */
namespace PelriTo.Server.Models.Vault;

public sealed record MeetingLinkedNoteDisplay(
    long NoteId,
    string DisplayTitle,
    DateTimeOffset? DeletedAt);

public sealed record MeetingLinkedTaskDisplay(
    long TaskId,
    string Title,
    VaultTaskStatus Status,
    DateTimeOffset? DeletedAt);

public sealed record MeetingPersonOption(
    long PersonId,
    string Name);

public sealed record MeetingNoteOption(
    long NoteId,
    string DisplayTitle);

public sealed record MeetingTaskOption(
    long TaskId,
    string Title,
    VaultTaskStatus Status);

public sealed record MeetingLinkOptions(
    IReadOnlyList<MeetingPersonOption> People,
    IReadOnlyList<MeetingNoteOption> Notes,
    IReadOnlyList<MeetingTaskOption> Tasks);

/// <summary>
/// As a record, two aggregates are equal only when every member is equal, and the lists are
/// compared by reference, not by content.
/// </summary>
public sealed record MeetingAggregate(
    MeetingRecord Meeting,
    IReadOnlyList<MeetingAttendeeDisplay> Attendees,
    IReadOnlyList<MeetingLinkedNoteDisplay> LinkedNotes,
    IReadOnlyList<MeetingLinkedTaskDisplay> LinkedTasks);
