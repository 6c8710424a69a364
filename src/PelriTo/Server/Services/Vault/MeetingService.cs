/*
 * Manages the meeting lifecycle in the vault: start, edit, stop, soft delete and restore, plus
 * reads of one meeting, the active meeting, the list, the link options and the journal. Each write
 * checks the command without touching the database, then opens a connection and a transaction.
 * Inside it, the service loads the current aggregate, rejects state conflicts with a rollback, and
 * diffs the normalized desired values against what is stored. On success it writes the meeting
 * row, applies relationship changes, adds a journal entry and updates the search index before it
 * reloads the aggregate and commits. Reads run without a transaction.
 */
using System.Data.Common;
using PelriTo.Server.Models.Vault;
using Microsoft.Data.Sqlite;

namespace PelriTo.Server.Services.Vault;

internal sealed class MeetingService : IMeetingService
{
    /// <summary>
    /// Journal entries are written and read under this key, so a change here also hides older
    /// entries from GetJournalAsync.
    /// </summary>
    private const string EntityType = "meeting";

    private readonly VaultDatabase _vaultDatabase;
    private readonly MeetingRepository _meetings;
    private readonly MeetingRelationshipRepository _relationships;
    private readonly VaultJournalRepository _journal;
    private readonly SearchIndexService _searchIndex;
    /// <summary>
    /// Every stored timestamp comes from this clock, truncated to whole seconds by
    /// NormalizeInstant.
    /// </summary>
    private readonly TimeProvider _timeProvider;

    public MeetingService(
        VaultDatabase vaultDatabase,
        MeetingRepository meetings,
        MeetingRelationshipRepository relationships,
        VaultJournalRepository journal,
        SearchIndexService searchIndex,
        TimeProvider timeProvider)
    {
        _vaultDatabase = vaultDatabase;
        _meetings = meetings;
        _relationships = relationships;
        _journal = journal;
        _searchIndex = searchIndex;
        _timeProvider = timeProvider;
    }

    public async Task<VaultOperationResult<MeetingAggregate>> StartAsync(StartMeetingCommand command, CancellationToken cancellationToken = default)
    {
        // A missing start defaults to the current clock. Truncating it first means the default
        // title below and the stored value use the same second.
        var startAt = NormalizeInstant(command.StartAt ?? _timeProvider.GetUtcNow());
        // A blank or whitespace-only title is replaced by one formatted from the normalized start.
        var title = VaultStorageValues.TrimToNull(command.Title) ?? MeetingTitleFormatter.CreateDefault(startAt);
        // No stop time is passed because a new meeting is always created running.
        var errors = VaultModelValidator.ValidateMeeting(title, startAt, stopAt: null, command.Origin).ToList();
        if (errors.Count > 0)
        {
            return VaultOperationResult<MeetingAggregate>.Failure(errors.ToArray());
        }

        await using var connection = await _vaultDatabase.OpenReadyConnectionAsync(cancellationToken);
        using var transaction = connection.BeginTransaction();

        // The single-active-meeting rule is checked inside the transaction, so the check and the
        // insert below belong to one unit of work.
        var active = await _meetings.GetActiveAsync(connection, transaction, cancellationToken);
        if (active is not null)
        {
            errors.Add(new VaultValidationError("active_meeting", "active_exists", "An active Meeting already exists."));
            // The list was empty before the Add, so errors[0] is exactly the active_exists error.
            return await RollbackFailureAsync(transaction, errors[0], cancellationToken);
        }

        // The same instant is passed twice to CreateAsync, so a new meeting starts with identical
        // values in both timestamp arguments.
        var now = CurrentInstant();
        var meeting = await _meetings.CreateAsync(
            connection,
            transaction,
            title,
            startAt,
            now,
            now,
            command.Origin,
            cancellationToken);

        await _journal.InsertAsync(
            connection,
            transaction,
            EntityType,
            meeting.Id,
            "created",
            "Meeting started.",
            ["title", "start_at"],
            command.Origin,
            cancellationToken);
        // A new meeting always gets a search entry, unlike updates, which touch the index only
        // when title or details change.
        await _searchIndex.UpsertMeetingAsync(connection, transaction, meeting, cancellationToken);

        // The aggregate is reloaded before the commit so the caller receives what the transaction
        // wrote.
        var aggregate = await LoadAggregateAsync(connection, transaction, meeting, cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        return VaultOperationResult<MeetingAggregate>.Success(aggregate);
    }

    public async Task<VaultOperationResult<MeetingAggregate>> UpdateAsync(UpdateMeetingCommand command, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(command.Values);

        // ValidateEdit returns every input error at once, whereas the state checks below stop at
        // the first conflict.
        var validationErrors = ValidateEdit(command.Id, command.Values, command.Origin);
        if (validationErrors.Count > 0)
        {
            return Failure(validationErrors);
        }

        await using var connection = await _vaultDatabase.OpenReadyConnectionAsync(cancellationToken);
        using var transaction = connection.BeginTransaction();

        var current = await LoadAggregateAsync(connection, transaction, command.Id, cancellationToken);
        if (current is null)
        {
            return await RollbackFailureAsync(transaction, NotFound(command.Id), cancellationToken);
        }

        // A deleted meeting must go through RestoreAsync before it can be edited.
        if (current.Meeting.DeletedAt.HasValue)
        {
            return await RollbackFailureAsync(transaction, StateConflict("A deleted Meeting must be restored before it can be edited."), cancellationToken);
        }

        var desired = Normalize(command.Values);
        // An ordinary save may neither set the first stop time nor clear an existing one. Either
        // change would move the meeting in or out of the active state.
        var ordinaryError = ValidateOrdinarySaveState(current.Meeting, desired);
        if (ordinaryError is not null)
        {
            return await RollbackFailureAsync(transaction, ordinaryError, cancellationToken);
        }

        var diff = CreateDiff(current, desired);
        // Only newly added people, notes and tasks are checked. Links that already exist stay
        // valid even if their targets have since become inactive.
        var newTargetError = await ValidateNewTargetsAsync(connection, transaction, diff, cancellationToken);
        if (newTargetError is not null)
        {
            return await RollbackFailureAsync(transaction, newTargetError, cancellationToken);
        }

        // If nothing differs, the empty transaction is committed and the loaded aggregate is
        // returned unchanged, with no journal entry and no new timestamp.
        if (diff.ChangedFields.Count == 0)
        {
            await transaction.CommitAsync(cancellationToken);
            return VaultOperationResult<MeetingAggregate>.Success(current);
        }

        var updated = await _meetings.UpdateAsync(
            connection,
            transaction,
            command.Id,
            desired.Title,
            desired.StartAt,
            desired.StopAt,
            desired.Details,
            CurrentInstant(),
            cancellationToken);
        // The meeting row is written before the link rows, and the journal records the field names
        // from the diff in CreateDiff's fixed order.
        await ApplyRelationshipDiffAsync(connection, transaction, command.Id, diff, cancellationToken);
        await _journal.InsertAsync(
            connection,
            transaction,
            EntityType,
            command.Id,
            "updated",
            "Meeting updated: " + string.Join(", ", diff.ChangedFields) + ".",
            diff.ChangedFields,
            command.Origin,
            cancellationToken);

        // The index is refreshed only when the title or details change, because the diff marks
        // only those two fields as affecting the search projection.
        if (diff.SearchProjectionChanged)
        {
            await _searchIndex.UpsertMeetingAsync(connection, transaction, updated, cancellationToken);
        }

        var aggregate = await LoadAggregateAsync(connection, transaction, updated, cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        return VaultOperationResult<MeetingAggregate>.Success(aggregate);
    }

    public async Task<VaultOperationResult<MeetingAggregate>> StopAsync(StopMeetingCommand command, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(command.Values);

        var validationErrors = ValidateEdit(command.Id, command.Values, command.Origin);
        if (validationErrors.Count > 0)
        {
            return Failure(validationErrors);
        }

        await using var connection = await _vaultDatabase.OpenReadyConnectionAsync(cancellationToken);
        using var transaction = connection.BeginTransaction();

        var current = await LoadAggregateAsync(connection, transaction, command.Id, cancellationToken);
        if (current is null)
        {
            return await RollbackFailureAsync(transaction, NotFound(command.Id), cancellationToken);
        }

        if (current.Meeting.DeletedAt.HasValue)
        {
            return await RollbackFailureAsync(transaction, StateConflict("A deleted Meeting cannot be stopped."), cancellationToken);
        }

        var desired = Normalize(command.Values);
        // The caller's values are diffed before a stop time is added. This tells whether an
        // already stopped meeting was sent anything new.
        var nonStopDiff = CreateDiff(current, desired);
        // Stopping is idempotent. Repeating a stop on an already stopped meeting succeeds without
        // writing, but only when every field matches, including the stored stop time.
        if (current.Meeting.StopAt.HasValue)
        {
            if (nonStopDiff.ChangedFields.Count == 0)
            {
                await transaction.CommitAsync(cancellationToken);
                return VaultOperationResult<MeetingAggregate>.Success(current);
            }

            return await RollbackFailureAsync(transaction, StateConflict("The Meeting is already stopped. Save additional edits normally."), cancellationToken);
        }

        // The stop time of a running meeting must come from the server clock, so a stop time
        // supplied by the caller is rejected.
        if (desired.StopAt.HasValue)
        {
            return await RollbackFailureAsync(transaction, StateConflict("Use Stop Meeting to set the first Stop time."), cancellationToken);
        }

        var stopAt = CurrentInstant();
        // ValidateEdit saw the caller's null stop time, so the values are checked again with the
        // clock-derived one. Only the first error is returned.
        var validationWithStopAt = VaultModelValidator.ValidateMeeting(desired.Title, desired.StartAt, stopAt, command.Origin);
        if (validationWithStopAt.Count > 0)
        {
            return await RollbackFailureAsync(transaction, validationWithStopAt[0], cancellationToken);
        }

        var stoppedValues = desired with { StopAt = stopAt };
        // The diff always contains stop_at here, because the stored value is null and
        // stoppedValues has a value. The journal entry below therefore always lists it.
        var diff = CreateDiff(current, stoppedValues);
        var targetError = await ValidateNewTargetsAsync(connection, transaction, diff, cancellationToken);
        if (targetError is not null)
        {
            return await RollbackFailureAsync(transaction, targetError, cancellationToken);
        }

        // The same instant serves as both the stop time and the update timestamp.
        var updated = await _meetings.UpdateAsync(
            connection,
            transaction,
            command.Id,
            stoppedValues.Title,
            stoppedValues.StartAt,
            stoppedValues.StopAt,
            stoppedValues.Details,
            stopAt,
            cancellationToken);
        await ApplyRelationshipDiffAsync(connection, transaction, command.Id, diff, cancellationToken);
        await _journal.InsertAsync(
            connection,
            transaction,
            EntityType,
            command.Id,
            "stopped",
            "Meeting stopped.",
            diff.ChangedFields,
            command.Origin,
            cancellationToken);

        if (diff.SearchProjectionChanged)
        {
            await _searchIndex.UpsertMeetingAsync(connection, transaction, updated, cancellationToken);
        }

        var aggregate = await LoadAggregateAsync(connection, transaction, updated, cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        return VaultOperationResult<MeetingAggregate>.Success(aggregate);
    }

    public async Task<VaultOperationResult<MeetingAggregate>> SoftDeleteAsync(DeleteMeetingCommand command, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(command.Values);

        var validationErrors = ValidateEdit(command.Id, command.Values, command.Origin);
        if (validationErrors.Count > 0)
        {
            return Failure(validationErrors);
        }

        await using var connection = await _vaultDatabase.OpenReadyConnectionAsync(cancellationToken);
        using var transaction = connection.BeginTransaction();

        var current = await LoadAggregateAsync(connection, transaction, command.Id, cancellationToken);
        if (current is null)
        {
            return await RollbackFailureAsync(transaction, NotFound(command.Id), cancellationToken);
        }

        if (current.Meeting.DeletedAt.HasValue)
        {
            return await RollbackFailureAsync(transaction, StateConflict("The Meeting is already deleted."), cancellationToken);
        }

        var desired = Normalize(command.Values);
        // A meeting counts as active exactly when it has no stop time.
        var wasActive = !current.Meeting.StopAt.HasValue;
        // An active meeting is stopped by the delete itself, so the caller may not supply a stop
        // time.
        if (wasActive && desired.StopAt.HasValue)
        {
            return await RollbackFailureAsync(transaction, StateConflict("An active Meeting's Stop time is owned by the Delete operation."), cancellationToken);
        }

        // A stopped meeting must keep a stop time. Sending null would reopen it as part of the
        // delete.
        if (!wasActive && !desired.StopAt.HasValue)
        {
            return await RollbackFailureAsync(transaction, StateConflict("A stopped Meeting cannot be reopened while deleting it."), cancellationToken);
        }

        var operationAt = CurrentInstant();
        // Example: an active meeting deleted at 12:00:05 gets a stop time of 12:00:05. A stopped
        // meeting keeps the caller's stop time, which may differ from the stored one and then
        // shows up as stop_at in the diff.
        var stoppedValues = desired with { StopAt = wasActive ? operationAt : desired.StopAt };
        // The meeting is validated again with the stop time it will actually have, as in
        // StopAsync.
        var validationWithStopAt = VaultModelValidator.ValidateMeeting(stoppedValues.Title, stoppedValues.StartAt, stoppedValues.StopAt, command.Origin);
        if (validationWithStopAt.Count > 0)
        {
            return await RollbackFailureAsync(transaction, validationWithStopAt[0], cancellationToken);
        }

        var diff = CreateDiff(current, stoppedValues);
        var targetError = await ValidateNewTargetsAsync(connection, transaction, diff, cancellationToken);
        if (targetError is not null)
        {
            return await RollbackFailureAsync(transaction, targetError, cancellationToken);
        }

        // The non-null assertion holds because of the checks above. The active branch assigns
        // operationAt, and the stopped branch has already rejected a null desired stop time.
        var deleted = await _meetings.UpdateAndDeleteAsync(
            connection,
            transaction,
            command.Id,
            stoppedValues.Title,
            stoppedValues.StartAt,
            stoppedValues.StopAt!.Value,
            stoppedValues.Details,
            operationAt,
            cancellationToken);
        await ApplyRelationshipDiffAsync(connection, transaction, command.Id, diff, cancellationToken);
        // CreateDiff never emits deleted_at, so this step always appends it. The journal therefore
        // records the delete alongside any edits made in the same call.
        var changedFields = diff.ChangedFields.ToList();
        if (!changedFields.Contains("deleted_at", StringComparer.Ordinal))
        {
            changedFields.Add("deleted_at");
        }

        await _journal.InsertAsync(
            connection,
            transaction,
            EntityType,
            command.Id,
            "deleted",
            "Meeting moved to Recently Deleted.",
            changedFields,
            command.Origin,
            cancellationToken);
        // A deleted meeting is removed from the search index instead of being updated.
        // RestoreAsync adds the entry again.
        await _searchIndex.RemoveAsync(connection, transaction, VaultSearchRecordType.Meeting, command.Id, cancellationToken);

        var aggregate = await LoadAggregateAsync(connection, transaction, deleted, cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        return VaultOperationResult<MeetingAggregate>.Success(aggregate);
    }

    public async Task<VaultOperationResult<MeetingAggregate>> RestoreAsync(MeetingLifecycleCommand command, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(command);
        // Restore carries no edit values, so only the id and origin are validated.
        var validationErrors = VaultModelValidator.ValidateIdentity(command.Id, command.Origin);
        if (validationErrors.Count > 0)
        {
            return Failure(validationErrors);
        }

        await using var connection = await _vaultDatabase.OpenReadyConnectionAsync(cancellationToken);
        using var transaction = connection.BeginTransaction();

        // Only the meeting row is needed for the state check, so the relationships are not loaded
        // until after the restore.
        var current = await _meetings.GetAsync(connection, transaction, command.Id, cancellationToken);
        if (current is null)
        {
            return await RollbackFailureAsync(transaction, NotFound(command.Id), cancellationToken);
        }

        // Restoring a meeting that is not deleted is a conflict, not a no-op.
        if (!current.DeletedAt.HasValue)
        {
            return await RollbackFailureAsync(transaction, StateConflict("The Meeting is not deleted."), cancellationToken);
        }

        // Only the deletion state changes here. The stop time set by the delete stays in place, so
        // a restored meeting comes back stopped.
        var restored = await _meetings.RestoreAsync(connection, transaction, command.Id, CurrentInstant(), cancellationToken);
        await _journal.InsertAsync(
            connection,
            transaction,
            EntityType,
            command.Id,
            "restored",
            "Meeting restored.",
            ["deleted_at"],
            command.Origin,
            cancellationToken);
        // This re-adds the search entry that SoftDeleteAsync removed.
        await _searchIndex.UpsertMeetingAsync(connection, transaction, restored, cancellationToken);

        var aggregate = await LoadAggregateAsync(connection, transaction, restored, cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        return VaultOperationResult<MeetingAggregate>.Success(aggregate);
    }

    public async Task<MeetingAggregate?> GetAsync(long id, CancellationToken cancellationToken = default)
    {
        await using var connection = await _vaultDatabase.OpenReadyConnectionAsync(cancellationToken);
        // Passing a null transaction lets the repository read outside any transaction. Each call
        // therefore sees committed data only, though the four reads are not isolated from
        // concurrent writes.
        var meeting = await _meetings.GetAsync(connection, null, id, cancellationToken);
        return meeting is null ? null : await LoadAggregateAsync(connection, null, meeting, cancellationToken);
    }

    public async Task<MeetingAggregate?> GetActiveAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await _vaultDatabase.OpenReadyConnectionAsync(cancellationToken);
        var meeting = await _meetings.GetActiveAsync(connection, null, cancellationToken);
        return meeting is null ? null : await LoadAggregateAsync(connection, null, meeting, cancellationToken);
    }

    /// <summary>
    /// Deleted meetings are left out unless the caller asks for them.
    /// </summary>
    public async Task<IReadOnlyList<MeetingRecord>> ListAsync(bool includeDeleted = false, CancellationToken cancellationToken = default)
    {
        await using var connection = await _vaultDatabase.OpenReadyConnectionAsync(cancellationToken);
        return await _meetings.ListAsync(connection, includeDeleted, cancellationToken);
    }

    public async Task<MeetingLinkOptions> GetLinkOptionsAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await _vaultDatabase.OpenReadyConnectionAsync(cancellationToken);
        return await _relationships.ListOptionsAsync(connection, cancellationToken);
    }

    public async Task<IReadOnlyList<JournalEntryRecord>> GetJournalAsync(long meetingId, CancellationToken cancellationToken = default)
    {
        await using var connection = await _vaultDatabase.OpenReadyConnectionAsync(cancellationToken);
        return await _journal.ListForEntityAsync(connection, EntityType, meetingId, cancellationToken);
    }

    /// <summary>
    /// Title, time and origin rules, the id and the link lists are validated together, so the
    /// caller receives all input errors in one failure.
    /// </summary>
    private IReadOnlyList<VaultValidationError> ValidateEdit(long id, MeetingEditValues values, VaultChangeOrigin origin)
        => VaultModelValidator.ValidateMeeting(values.Title, values.StartAt, values.StopAt, origin)
            .Concat(VaultModelValidator.ValidateId(id))
            .Concat(VaultModelValidator.ValidateMeetingLinks(values))
            .ToArray();

    /// <summary>
    /// The title is trimmed and the times are truncated to seconds. The id lists are sorted, but
    /// duplicates are kept; SetDiff removes them later.
    /// </summary>
    private static NormalizedMeetingEdit Normalize(MeetingEditValues values)
        => new(
            values.Title.Trim(),
            NormalizeInstant(values.StartAt),
            values.StopAt is null ? null : NormalizeInstant(values.StopAt.Value),
            VaultStorageValues.PreserveDetailsOrNull(values.Details),
            values.AttendeePersonIds.Order().ToArray(),
            values.LinkedNoteIds.Order().ToArray(),
            values.LinkedTaskIds.Order().ToArray());

    /// <summary>
    /// Returns the first of two state conflicts, or null when the save keeps the meeting's running
    /// or stopped state.
    /// </summary>
    private static VaultValidationError? ValidateOrdinarySaveState(MeetingRecord current, NormalizedMeetingEdit desired)
    {
        if (!current.StopAt.HasValue && desired.StopAt.HasValue)
        {
            return StateConflict("Use Stop Meeting to set the first Stop time.");
        }

        if (current.StopAt.HasValue && !desired.StopAt.HasValue)
        {
            return StateConflict("A stopped Meeting cannot be reopened in Slice 7.");
        }

        return null;
    }

    /// <summary>
    /// The categories are checked in a fixed order: attendees, then notes, then tasks. Only the
    /// first failing category is reported, as one error without the offending ids.
    /// </summary>
    private async Task<VaultValidationError?> ValidateNewTargetsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        MeetingDiff diff,
        CancellationToken cancellationToken)
    {
        var unavailablePeople = await _relationships.FindUnavailablePeopleAsync(connection, transaction, diff.AddedAttendees, cancellationToken);
        if (unavailablePeople.Count > 0)
        {
            return new VaultValidationError("attendees", "unavailable", "New attendees must be active People.");
        }

        var unavailableNotes = await _relationships.FindUnavailableNotesAsync(connection, transaction, diff.AddedNotes, cancellationToken);
        if (unavailableNotes.Count > 0)
        {
            return new VaultValidationError("linked_notes", "unavailable", "New linked Notes must be active.");
        }

        var unavailableTasks = await _relationships.FindUnavailableTasksAsync(connection, transaction, diff.AddedTasks, cancellationToken);
        if (unavailableTasks.Count > 0)
        {
            return new VaultValidationError("linked_tasks", "unavailable", "New linked Tasks must be active.");
        }

        return null;
    }

    /// <summary>
    /// Each of the three link kinds receives its own add and remove lists. Ids that appear in
    /// neither list keep their existing rows.
    /// </summary>
    private async Task ApplyRelationshipDiffAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        long meetingId,
        MeetingDiff diff,
        CancellationToken cancellationToken)
    {
        await _relationships.ApplyAttendeeDiffAsync(connection, transaction, meetingId, diff.AddedAttendees, diff.RemovedAttendees, cancellationToken);
        await _relationships.ApplyNoteDiffAsync(connection, transaction, meetingId, diff.AddedNotes, diff.RemovedNotes, cancellationToken);
        await _relationships.ApplyTaskDiffAsync(connection, transaction, meetingId, diff.AddedTasks, diff.RemovedTasks, cancellationToken);
    }

    /// <summary>
    /// Returns null when the id has no meeting row. Callers turn that into a not_found error.
    /// </summary>
    private async Task<MeetingAggregate?> LoadAggregateAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        long meetingId,
        CancellationToken cancellationToken)
    {
        var meeting = await _meetings.GetAsync(connection, transaction, meetingId, cancellationToken);
        return meeting is null ? null : await LoadAggregateAsync(connection, transaction, meeting, cancellationToken);
    }

    /// <summary>
    /// Reads the three relationship lists with the same connection and transaction. Inside a write
    /// this shows the link changes just applied.
    /// </summary>
    private async Task<MeetingAggregate> LoadAggregateAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        MeetingRecord meeting,
        CancellationToken cancellationToken)
    {
        var attendees = await _relationships.ListAttendeesAsync(connection, transaction, meeting.Id, cancellationToken);
        var notes = await _relationships.ListNotesAsync(connection, transaction, meeting.Id, cancellationToken);
        var tasks = await _relationships.ListTasksAsync(connection, transaction, meeting.Id, cancellationToken);
        return new MeetingAggregate(meeting, attendees, notes, tasks);
    }

    /// <summary>
    /// Compares titles and details ordinally, so a case-only edit counts as a change. Times are
    /// compared as DateTimeOffset values. The field names are added in a fixed order that the
    /// journal messages reuse.
    /// </summary>
    private static MeetingDiff CreateDiff(MeetingAggregate current, NormalizedMeetingEdit desired)
    {
        var changedFields = new List<string>();
        if (!string.Equals(current.Meeting.Title, desired.Title, StringComparison.Ordinal))
        {
            changedFields.Add("title");
        }

        if (current.Meeting.StartAt != desired.StartAt)
        {
            changedFields.Add("start_at");
        }

        if (current.Meeting.StopAt != desired.StopAt)
        {
            changedFields.Add("stop_at");
        }

        if (!string.Equals(current.Meeting.Details, desired.Details, StringComparison.Ordinal))
        {
            changedFields.Add("details");
        }

        // The stored ids are sorted for symmetry with the normalized desired lists. SetDiff works
        // on sets, so the order affects only its sorted output.
        var currentPeople = current.Attendees.Select(static item => item.PersonId).Order().ToArray();
        var currentNotes = current.LinkedNotes.Select(static item => item.NoteId).Order().ToArray();
        var currentTasks = current.LinkedTasks.Select(static item => item.TaskId).Order().ToArray();
        var people = SetDiff(currentPeople, desired.AttendeePersonIds);
        var notes = SetDiff(currentNotes, desired.LinkedNoteIds);
        var tasks = SetDiff(currentTasks, desired.LinkedTaskIds);

        if (people.Changed)
        {
            changedFields.Add("attendees");
        }

        if (notes.Changed)
        {
            changedFields.Add("linked_notes");
        }

        if (tasks.Changed)
        {
            changedFields.Add("linked_tasks");
        }

        return new MeetingDiff(
            changedFields,
            people.Added,
            people.Removed,
            notes.Added,
            notes.Removed,
            tasks.Added,
            tasks.Removed,
            changedFields.Contains("title", StringComparer.Ordinal) || changedFields.Contains("details", StringComparer.Ordinal));
    }

    /// <summary>
    /// Duplicates collapse in the hash sets. Example: current [1, 2, 3] and desired [2, 3, 5, 5]
    /// give Added [5] and Removed [1], both sorted ascending.
    /// </summary>
    private static SetDifference SetDiff(IReadOnlyList<long> current, IReadOnlyList<long> desired)
    {
        var currentSet = current.ToHashSet();
        var desiredSet = desired.ToHashSet();
        return new SetDifference(
            desiredSet.Except(currentSet).Order().ToArray(),
            currentSet.Except(desiredSet).Order().ToArray());
    }

    private DateTimeOffset CurrentInstant()
        => NormalizeInstant(_timeProvider.GetUtcNow());

    /// <summary>
    /// Drops sub-second precision and returns an offset of zero. Example: 10:15:30.750 +02:00
    /// becomes 08:15:30 +00:00. Equal instants therefore compare equal in CreateDiff whatever
    /// offset the client sent.
    /// </summary>
    private static DateTimeOffset NormalizeInstant(DateTimeOffset value)
        => DateTimeOffset.FromUnixTimeSeconds(value.ToUnixTimeSeconds());

    private static VaultOperationResult<MeetingAggregate> Failure(IEnumerable<VaultValidationError> errors)
        => VaultOperationResult<MeetingAggregate>.Failure(errors.ToArray());

    /// <summary>
    /// The field is "id" so the caller can attach the error to the identifier.
    /// </summary>
    private static VaultValidationError NotFound(long id)
        => new("id", "not_found", $"Meeting record {id} was not found.");

    /// <summary>
    /// Every lifecycle conflict uses the same field and code, and only the message tells them
    /// apart.
    /// </summary>
    private static VaultValidationError StateConflict(string message)
        => new("record", "state_conflict", message);

    /// <summary>
    /// Every failure path calls this before any row is written, so the rollback discards reads
    /// only. The transaction ends before the failure is returned.
    /// </summary>
    private static async Task<VaultOperationResult<MeetingAggregate>> RollbackFailureAsync(
        SqliteTransaction transaction,
        VaultValidationError error,
        CancellationToken cancellationToken)
    {
        await transaction.RollbackAsync(cancellationToken);
        return VaultOperationResult<MeetingAggregate>.Failure(error);
    }

    /// <summary>
    /// Holds the caller's values after Normalize: a trimmed title, times truncated to seconds, and
    /// sorted id lists that may still contain duplicates.
    /// </summary>
    private sealed record NormalizedMeetingEdit(
        string Title,
        DateTimeOffset StartAt,
        DateTimeOffset? StopAt,
        string? Details,
        IReadOnlyList<long> AttendeePersonIds,
        IReadOnlyList<long> LinkedNoteIds,
        IReadOnlyList<long> LinkedTaskIds);

    /// <summary>
    /// Both lists are sorted and free of duplicates. An empty pair means the links of that kind are
    /// unchanged.
    /// </summary>
    private sealed record SetDifference(IReadOnlyList<long> Added, IReadOnlyList<long> Removed)
    {
        public bool Changed => Added.Count > 0 || Removed.Count > 0;
    }

    /// <summary>
    /// ChangedFields lists the changed field names for the journal. The id lists drive the link
    /// writes and the target checks, and the flag decides whether the search entry is rewritten.
    /// </summary>
    private sealed record MeetingDiff(
        IReadOnlyList<string> ChangedFields,
        IReadOnlyList<long> AddedAttendees,
        IReadOnlyList<long> RemovedAttendees,
        IReadOnlyList<long> AddedNotes,
        IReadOnlyList<long> RemovedNotes,
        IReadOnlyList<long> AddedTasks,
        IReadOnlyList<long> RemovedTasks,
        bool SearchProjectionChanged);
}
