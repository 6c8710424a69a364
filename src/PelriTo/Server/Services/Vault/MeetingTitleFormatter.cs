namespace PelriTo.Server.Services.Vault;

/// <summary>
/// The automatic Meeting title: the start time, then the attendees once they are added.
/// </summary>
internal static class MeetingTitleFormatter
{
    /// <summary>
    /// Converts to the host's local zone before formatting, so the same start instant gives
    /// different titles on hosts set to different zones.
    /// </summary>
    internal static string CreateDefault(DateTimeOffset startAt) =>
        $"Meeting {startAt.ToLocalTime():yyyy-MM-dd HH:mm}";

    /// <summary>"Meeting … with Ann", "… with Ann and Ben", "… with Ann, Ben and Cy".</summary>
    internal static string CreateWithAttendees(string? baseTitle, IReadOnlyList<string> attendeeNames)
    {
        var title = baseTitle ?? string.Empty;
        // A null base title counts as empty, so the result then starts with a space before "with".
        return attendeeNames.Count switch
        {
            0 => title,
            1 => $"{title} with {attendeeNames[0]}",
            _ => $"{title} with {string.Join(", ", attendeeNames.Take(attendeeNames.Count - 1))} and {attendeeNames[^1]}"
        };
    }
}
