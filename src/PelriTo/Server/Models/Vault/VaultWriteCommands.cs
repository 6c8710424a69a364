/*
 * Immutable records carrying the input for writes to people, notes and tasks, each tagged with the
 * VaultChangeOrigin of the change.
 */
namespace PelriTo.Server.Models.Vault;

public sealed record UpdatePersonCommand(long Id, string Name, string? Role, VaultChangeOrigin Origin);
/// <summary>
/// Holds only the target Id and origin, so the lifecycle action to apply is not stored in the
/// record.
/// </summary>
public sealed record PersonLifecycleCommand(long Id, VaultChangeOrigin Origin);

public sealed record CreateNoteCommand(string? Title, string Body, VaultChangeOrigin Origin);
public sealed record UpdateNoteCommand(long Id, string? Title, string Body, VaultChangeOrigin Origin);
public sealed record NoteLifecycleCommand(long Id, VaultChangeOrigin Origin);

/// <summary>
/// Has no Id, unlike UpdateTaskCommand, which otherwise has the same fields.
/// </summary>
public sealed record CreateTaskCommand(string Title, string? Details, VaultTaskStatus Status, DateOnly? DueDate, VaultChangeOrigin Origin);
public sealed record UpdateTaskCommand(long Id, string Title, string? Details, VaultTaskStatus Status, DateOnly? DueDate, VaultChangeOrigin Origin);
