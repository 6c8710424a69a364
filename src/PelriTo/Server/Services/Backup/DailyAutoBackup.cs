/*
 * Names, recognises and prunes daily automatic backup files for one machine token. A name is
 * prefix, fixed-width timestamp, then extension; TryParseStamp recovers the stamp, and IsDue and
 * FilesToDelete both build on it, skipping names it rejects. No disk access happens here: callers
 * pass in the file names.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace PelriTo.Server.Services.Backup;

internal static class DailyAutoBackup {
    internal const int KeepCount = 7;
    internal static readonly TimeSpan NewerThanOneDay = TimeSpan.FromDays(1);
    /// <summary>
    /// The stamp is always 17 characters wide, which lets TryParseStamp reject a name by length
    /// before parsing.
    /// </summary>
    private const string StampFormat = "yyyy-MM-dd_HHmmss";
    internal const string FileExtension = ".mvbackup";

    /// <summary>
    /// Gives the extension without its leading dot.
    /// </summary>
    internal static string FileDialogDefaultExt => FileExtension.TrimStart('.');
    internal static string FileDialogFilter => $"QuadaLix backup (*{FileExtension})|*{FileExtension}";

    internal static string Prefix(string machineToken) => $"QuadaLix_AutoBackup_{machineToken}_";

    internal static bool TryParseStamp(string fileName, string machineToken, out DateTime stamp) {
        stamp = default;
        if (string.IsNullOrWhiteSpace(fileName) || string.IsNullOrWhiteSpace(machineToken)) {
            return false;
        }

        var prefix = Prefix(machineToken);
        // The prefix match is case-sensitive, but the extension match ignores case.
        if (!fileName.StartsWith(prefix, StringComparison.Ordinal)
            || !fileName.EndsWith(FileExtension, StringComparison.OrdinalIgnoreCase)) {
            return false;
        }

        // Example: a 23-character prefix and the 9-character extension in a 49-character name
        // leave 17, the stamp width.
        var middleLength = fileName.Length - prefix.Length - FileExtension.Length;
        if (middleLength != StampFormat.Length) {
            return false;
        }

        var middle = fileName.Substring(prefix.Length, middleLength);
        // The parse is exact and culture-invariant, so an impossible value such as month 13 fails.
        return DateTime.TryParseExact(
            middle,
            StampFormat,
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out stamp);
    }

    /// <summary>True when no valid daily stamp exists for this instance within one day of <paramref name="now"/>.</summary>
    internal static bool IsDue(IEnumerable<string> fileNames, string machineToken, DateTime now) {
        foreach (var name in fileNames) {
            // A stamp later than now gives a negative difference, so it also counts as recent;
            // exactly one day old does not.
            if (TryParseStamp(name, machineToken, out var stamp) && now - stamp < NewerThanOneDay) {
                return false;
            }
        }
        // This is also reached when the list is empty or no name parses.
        return true;
    }

    /// <summary>
    /// File names to delete (oldest first) so only the newest <paramref name="keepCount"/> stamped files remain.
    /// </summary>
    internal static IReadOnlyList<string> FilesToDelete(
        IEnumerable<string> fileNames,
        string machineToken,
        int keepCount = KeepCount) {
        var parsed = new List<(string Name, DateTime Stamp)>();
        foreach (var name in fileNames) {
            if (TryParseStamp(name, machineToken, out var stamp)) {
                parsed.Add((name, stamp));
            }
        }

        // Names that fail to parse never count toward the limit and are never returned.
        if (parsed.Count <= keepCount) {
            return Array.Empty<string>();
        }

        // Oldest first; equal stamps fall back to ordinal name order, so the result is
        // deterministic.
        parsed.Sort((left, right) => {
            var cmp = left.Stamp.CompareTo(right.Stamp);
            return cmp != 0 ? cmp : string.Compare(left.Name, right.Name, StringComparison.Ordinal);
        });

        // Example: 10 stamped files with keepCount 7 gives surplus 3, the three oldest.
        var surplus = parsed.Count - keepCount;
        var doomed = new string[surplus];
        for (var i = 0; i < surplus; i += 1) {
            doomed[i] = parsed[i].Name;
        }

        return doomed;
    }
}
