/*
 * Immutable record types for vault notes, tasks, journal entries and a command to create a person;
 * as records, their equality compares each member in turn.
 */
using PelriTo.Server.Models.Shared;

namespace PelriTo.Server.Models.Vault;

public sealed record NoteRecord(
    long Id,
    string? Title,
    string Body,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    DateTimeOffset? DeletedAt,
    string Source,
    string? SourceDetail);

/// <summary>
/// DueDate is a DateOnly with no time or offset, unlike the DateTimeOffset timestamps.
/// </summary>
public sealed record VaultTaskRecord(
    long Id,
    string Title,
    string? Details,
    VaultTaskStatus Status,
    DateOnly? DueDate,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    DateTimeOffset? DeletedAt,
    string Source,
    string? SourceDetail);

/// <summary>
/// Record equality here compares ChangedFields by list reference, not by its contents, so two
/// entries with equal field names can still be unequal.
/// </summary>
public sealed record JournalEntryRecord(
    long Id,
    string EntityType,
    long EntityId,
    string Action,
    string Summary,
    IReadOnlyList<string> ChangedFields,
    DateTimeOffset CreatedAt,
    string Source,
    string? SourceDetail);

public sealed record CreatePersonCommand(
    string Name,
    string? Role,
    VaultChangeOrigin Origin);
