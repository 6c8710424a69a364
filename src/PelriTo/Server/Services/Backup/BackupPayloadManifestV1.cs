/*
 * Reads the JSON manifest at the head of a backup payload and rejects it unless every field checks
 * out. Parse deserializes the snake_case JSON into the private Document record. It then requires
 * format version 1, payload format "pax_tar", a creation time and at least one entry. Each entry
 * must have a safe, unrepeated path, a non-negative size and a 64-character hex SHA-256 before the
 * entries are wrapped in the public record. PayloadBytes is summed only when asked, and throws on
 * overflow.
 */
using System.Text.Json;

namespace PelriTo.Server.Services.Backup;

/// <summary>
/// The manifest.json that opens every backup payload: its creation time and the entries that follow it.
/// </summary>
internal sealed record BackupPayloadManifestV1(
    string CreatedAtUtc,
    IReadOnlyList<BackupPayloadManifestV1.Entry> Entries)
{
    /// <summary>
    /// Web defaults make name matching case-insensitive, and the snake_case policy maps
    /// FormatVersion to "format_version".
    /// </summary>
    private static readonly JsonSerializerOptions ManifestJsonOptions = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
    };

    internal sealed record Entry(string Path, string Role, long Size, string Sha256);

    /// <summary>
    /// All fields except FormatVersion are nullable because a missing JSON property comes back
    /// null; a missing format_version comes back as 0 and fails the version check.
    /// </summary>
    private sealed record Document(
        int FormatVersion,
        string? PayloadFormat,
        string? CreatedAtUtc,
        Entry[]? Entries);

    /// <summary>Sum of the entry sizes; the manifest does not store it.</summary>
    internal long PayloadBytes => Entries.Aggregate(0L, static (total, entry) => checked(total + entry.Size));

    internal static BackupPayloadManifestV1 Parse(byte[] utf8Json)
    {
        var document = JsonSerializer.Deserialize<Document>(utf8Json, ManifestJsonOptions)
            ?? throw new InvalidOperationException("The backup manifest is empty.");
        if (document.FormatVersion != 1
            || !string.Equals(document.PayloadFormat, "pax_tar", StringComparison.Ordinal)
            || string.IsNullOrWhiteSpace(document.CreatedAtUtc)
            || document.Entries is not { Length: > 0 })
        {
            throw new InvalidOperationException("The backup manifest has an unsupported or incomplete format.");
        }

        // Paths are compared ignoring case, so "db/A" and "DB/a" count as a repeat, since they
        // would name one file on a case-insensitive file system.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in document.Entries)
        {
            // A null element in the JSON array arrives as a null entry, which is why the message
            // reads entry?.Path.
            if (entry is null || entry.Path is null || !IsSafeRelativePath(entry.Path) || !paths.Add(entry.Path))
                throw new InvalidOperationException("The backup manifest names an unsafe or repeated path: " + entry?.Path);
            // Uri.IsHexDigit accepts both cases, so any 64 hex characters pass; a size of 0 is
            // allowed.
            if (entry.Size < 0 || entry.Sha256 is not { Length: 64 } || !entry.Sha256.All(Uri.IsHexDigit))
                throw new InvalidOperationException("The backup manifest entry has an invalid size or checksum: " + entry.Path);
        }

        // The null-forgiving operator holds because the whitespace check above already rejected a
        // null CreatedAtUtc.
        return new BackupPayloadManifestV1(document.CreatedAtUtc!, document.Entries);
    }

    /// <summary>
    /// A relative path with '/' separators and no empty, '.' or '..' segment, backslash or colon.
    /// </summary>
    internal static bool IsSafeRelativePath(string path) =>
        !string.IsNullOrEmpty(path)
        && path.IndexOfAny(['\\', ':', '\0']) < 0
        && path.Split('/').All(static segment => segment.Length > 0 && segment != "." && segment != "..");
}
