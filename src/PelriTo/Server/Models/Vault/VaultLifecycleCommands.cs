/*
 * Immutable command records start, update, stop and delete meetings, each carrying a
 * VaultChangeOrigin that names where the change came from, plus the fixed set of source strings.
 */
namespace PelriTo.Server.Models.Vault;

public sealed record StartMeetingCommand(
    VaultChangeOrigin Origin,
    string? Title = null,
    string? Details = null,
    DateTimeOffset? StartAt = null);

public sealed record UpdateMeetingCommand(long Id, MeetingEditValues Values, VaultChangeOrigin Origin);

public sealed record StopMeetingCommand(long Id, MeetingEditValues Values, VaultChangeOrigin Origin);

public sealed record DeleteMeetingCommand(long Id, MeetingEditValues Values, VaultChangeOrigin Origin);

public sealed record MeetingLifecycleCommand(
    long Id,
    VaultChangeOrigin Origin);

public sealed record VaultChangeOrigin(string Source, string? Detail = null)
{
    /// <summary>
    /// A single shared instance with no detail, reusable wherever a change comes from the user.
    /// </summary>
    public static VaultChangeOrigin User { get; } = new(VaultRecordSources.User);
}

public static class VaultRecordSources
{
    public const string User = "user";
    public const string Ai = "ai";
    public const string Import = "import";
    public const string System = "system";

    /// <summary>
    /// Exact, case-sensitive matching: "user" returns true, while "User" or any other string
    /// returns false.
    /// </summary>
    internal static bool IsKnown(string source)
    {
        return source is User or Ai or Import or System;
    }
}
