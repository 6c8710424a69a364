/*
 * Maps vault search categories to definitions holding labels, a storage-type string and a
 * navigation key, and defines the search result and target records. Every lookup scans the fixed
 * Categories list in order and returns the first match or throws. Adding a category therefore
 * means adding one entry to that list.
 */
using System.Collections.Immutable;

namespace PelriTo.Server.Models.Vault;

public enum AccountSecretFormat
{
    Password,
    Passphrase,
}

public enum AccountSecretStrengthLevel
{
    Weak,
    Fair,
    Good,
    Strong,
}

public enum VaultSearchCategory
{
    All,
    People,
    Notes,
    Tasks,
    Meetings,
    Computers,
    Accounts
}

public sealed record VaultSearchDefinition(
    VaultSearchCategory Category,
    VaultSearchRecordType? RecordType,
    string Label,
    string RecordLabel,
    string? StorageType,
    VaultSearchNavigationKey? NavigationKey);

public static class VaultSearchCatalog
{
    public const string PersonStorageType = "person";
    public const string NoteStorageType = "note";
    public const string TaskStorageType = "task";
    public const string MeetingStorageType = "meeting";
    public const string ComputerStorageType = "computer";
    public const string AccountStorageType = "account";

    /// <summary>
    /// Kept in a field and placed last in Categories, so lookups for Accounts return this same
    /// instance.
    /// </summary>
    private static readonly VaultSearchDefinition AccountDefinition = new(
        VaultSearchCategory.Accounts,
        VaultSearchRecordType.Account,
        "Accounts",
        "Account",
        AccountStorageType,
        VaultSearchNavigationKey.Account);

    /// <summary>
    /// The All entry has no record type, storage type or navigation key. Passing null to
    /// ForStorageType matches it, because string.Equals treats two nulls as equal.
    /// </summary>
    public static IReadOnlyList<VaultSearchDefinition> Categories { get; } =
    [
        new(VaultSearchCategory.All, null, "All", string.Empty, null, null),
        new(VaultSearchCategory.People, VaultSearchRecordType.Person, "People", "Person", PersonStorageType, VaultSearchNavigationKey.Person),
        new(VaultSearchCategory.Notes, VaultSearchRecordType.Note, "Notes", "Note", NoteStorageType, VaultSearchNavigationKey.Note),
        new(VaultSearchCategory.Tasks, VaultSearchRecordType.Task, "Tasks", "Task", TaskStorageType, VaultSearchNavigationKey.Task),
        new(VaultSearchCategory.Meetings, VaultSearchRecordType.Meeting, "Meetings", "Meeting", MeetingStorageType, VaultSearchNavigationKey.Meeting),
        new(VaultSearchCategory.Computers, VaultSearchRecordType.Computer, "Computers", "Computer", ComputerStorageType, VaultSearchNavigationKey.Computer),
        AccountDefinition
    ];

    private static IEnumerable<VaultSearchDefinition> AllDefinitions => Categories;

    /// <summary>
    /// Returns the first entry with the given category. An enum value cast from an integer outside
    /// the list throws ArgumentOutOfRangeException.
    /// </summary>
    public static VaultSearchDefinition ForCategory(VaultSearchCategory category)
    {
        return Categories.FirstOrDefault(definition => definition.Category == category)
            ?? throw new ArgumentOutOfRangeException(nameof(category), category, "Unknown search category.");
    }

    /// <summary>
    /// A null RecordType never equals a given value, so only the six typed entries can match here
    /// and All is never returned.
    /// </summary>
    public static VaultSearchDefinition ForRecordType(VaultSearchRecordType recordType)
    {
        return AllDefinitions.FirstOrDefault(definition => definition.RecordType == recordType)
            ?? throw new ArgumentOutOfRangeException(nameof(recordType), recordType, "Unknown search record type.");
    }

    /// <summary>
    /// Storage strings are compared ordinally, so case must match exactly: "person" finds People,
    /// while "Person" throws. Any unmatched string is treated as bad index data and raises
    /// InvalidDataException.
    /// </summary>
    public static VaultSearchDefinition ForStorageType(string storageType)
    {
        return AllDefinitions.FirstOrDefault(definition =>
            string.Equals(definition.StorageType, storageType, StringComparison.Ordinal))
            ?? throw new InvalidDataException("The search index contains an unknown record type.");
    }
}

public sealed record VaultSearchResult(
    VaultSearchRecordType RecordType,
    long RecordId,
    string DisplayTitle,
    string SecondaryText,
    string Preview);

/// <summary>
/// Carries only the record type and id, without the display text that VaultSearchResult holds.
/// </summary>
public sealed record VaultSearchTarget(
    VaultSearchRecordType RecordType,
    long RecordId);
