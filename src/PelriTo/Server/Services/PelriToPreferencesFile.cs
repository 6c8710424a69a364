/*
 * Reads and writes user preferences as a flat JSON object tagged with a format version, saving
 * through PelriToDurableFile so each save replaces the whole file. Load discards the whole file
 * only when it is missing, unreadable, not an object, or has a different format_version. Otherwise
 * each Read helper falls back on its own, so one bad property costs only that setting. TrySave
 * leaves out most properties that hold their default, and each Read helper maps an absent property
 * back to that default. Both methods turn I/O, access and parse errors into defaults or false
 * instead of throwing.
 */
using System.Text.Json;

namespace PelriTo.Server.Services;

/// <summary>
/// Stores GUI preferences outside the encrypted vault payload.
/// </summary>
internal static class PelriToPreferencesFile
{
    internal const string FileName = "QuadaLix_preferences.json";
    /// <summary>
    /// Any other number, including a later version, makes Load ignore the file and return the
    /// defaults.
    /// </summary>
    internal const int FormatVersion = 1;
    private const string FormatVersionProperty = "format_version";
    private const string HotkeyProperty = "secret_picker_hotkey";
    private const string HotkeyEnabledProperty = "secret_picker_hotkey_enabled";
    private const string LastDestinationProperty = "last_destination";
    private const string SelectedRecordsProperty = "selected_records";
    private const string BackupDestinationPathProperty =
        "backup_destination_path";
    private const string AutoLockIntervalProperty = "auto_lock_interval";
    private const string VaultSetupCompleteProperty = "vault_setup_complete";
    private const string VaultSetupHelloRequestedProperty =
        "vault_setup_hello_requested";
    private const string SuggestHelloAfterRestoreProperty =
        "suggest_hello_after_restore";
    private const string StartWithWindowsProperty = "start_with_windows";

    /// <summary>
    /// Reads the preferences a previous run saved; a missing, unreadable or
    /// damaged file, or one of another format, gives the defaults.
    /// </summary>
    internal static PelriToPreferences Load(string path)
    {
        try
        {
            if (!File.Exists(path))
                return PelriToPreferences.Default;
            // A syntax error raises JsonException, which the catch below turns into the defaults.
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty(FormatVersionProperty, out var version) ||
                version.ValueKind != JsonValueKind.Number ||
                !version.TryGetInt32(out var formatVersion) ||
                formatVersion != FormatVersion)
            {
                return PelriToPreferences.Default;
            }

            return new PelriToPreferences(
                ReadHotkey(root),
                ReadHotkeyEnabled(root),
                ReadLastDestination(root),
                ReadSelectedRecords(root),
                ReadBackupDestinationPath(root),
                ReadAutoLockInterval(root),
                ReadVaultSetupComplete(root),
                ReadVaultSetupHelloRequested(root),
                ReadSuggestHelloAfterRestore(root),
                ReadStartWithWindows(root));
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or
                JsonException)
        {
            return PelriToPreferences.Default;
        }
    }

    /// <summary>
    /// A non-string value, or a string the catalog cannot parse, falls back to
    /// GlobalHotkeyCatalog.Default.
    /// </summary>
    private static GlobalHotkeyCombination ReadHotkey(JsonElement root) =>
        root.TryGetProperty(HotkeyProperty, out var value) &&
        value.ValueKind == JsonValueKind.String &&
        GlobalHotkeyCatalog.TryParse(value.GetString()!, out var combination)
            ? combination
            : GlobalHotkeyCatalog.Default;

    private static bool ReadHotkeyEnabled(JsonElement root) =>
        // Absent => on, as in the defaults; only an explicit false turns it off.
        !root.TryGetProperty(HotkeyEnabledProperty, out var value) ||
        value.ValueKind != JsonValueKind.False;

    private static PelriToDestination? ReadLastDestination(JsonElement root)
    {
        // Enum.TryParse also accepts numeric strings such as "7" and comma-joined names, so
        // IsDefined is needed to reject values that match no single member; name matching is
        // case-sensitive.
        if (!root.TryGetProperty(LastDestinationProperty, out var value) ||
            value.ValueKind != JsonValueKind.String ||
            !Enum.TryParse<PelriToDestination>(value.GetString(),
                out var destination) ||
            !Enum.IsDefined(destination))
        {
            return null;
        }

        return destination;
    }

    private static IReadOnlyDictionary<PelriToDestination, long>? ReadSelectedRecords(
        JsonElement root)
    {
        if (!root.TryGetProperty(SelectedRecordsProperty, out var value) ||
            value.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        var result = new Dictionary<PelriToDestination, long>();
        foreach (var property in value.EnumerateObject())
        {
            // The enum checks match ReadLastDestination, and each bad entry is skipped on its own:
            // a value of 0, -3 or 1.5 is dropped while 12 is kept.
            if (!Enum.TryParse<PelriToDestination>(property.Name,
                    out var destination) ||
                !Enum.IsDefined(destination))
            {
                continue;
            }

            if (property.Value.ValueKind != JsonValueKind.Number)
                continue;
            if (property.Value.TryGetInt64(out var recordId) && recordId > 0)
                result[destination] = recordId;
        }

        // An empty result becomes null, the same as an absent property; SelectedRecordsOrEmpty
        // hides the difference from callers.
        return result.Count == 0 ? null : result;
    }

    private static string? ReadBackupDestinationPath(JsonElement root)
    {
        if (!root.TryGetProperty(BackupDestinationPathProperty, out var value) ||
            value.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        var path = value.GetString();
        // Whitespace-only text becomes null and surrounding spaces are removed, so " backups "
        // loads as "backups"; TrySave writes the value untrimmed.
        return string.IsNullOrWhiteSpace(path) ? null : path.Trim();
    }

    private static VaultAutoLockInterval ReadAutoLockInterval(JsonElement root)
    {
        if (!root.TryGetProperty(AutoLockIntervalProperty, out var value) ||
            value.ValueKind != JsonValueKind.String ||
            !Enum.TryParse<VaultAutoLockInterval>(value.GetString(),
                out var interval) ||
            !Enum.IsDefined(interval))
        {
            // This is also the preference default, which TrySave leaves unwritten, so an absent
            // property round-trips.
            return VaultAutoLockInterval.FifteenMinutes;
        }

        return interval;
    }

    /// <summary>
    /// Only a JSON true sets this and the next two flags; an absent value, false, or the string
    /// "true" all read as false, which fits TrySave writing them only when they are set.
    /// </summary>
    private static bool ReadVaultSetupComplete(JsonElement root) =>
        root.TryGetProperty(
            VaultSetupCompleteProperty,
            out var value) &&
        value.ValueKind == JsonValueKind.True;

    private static bool ReadVaultSetupHelloRequested(JsonElement root) =>
        root.TryGetProperty(
            VaultSetupHelloRequestedProperty,
            out var value) &&
        value.ValueKind == JsonValueKind.True;

    private static bool ReadSuggestHelloAfterRestore(JsonElement root) =>
        root.TryGetProperty(
            SuggestHelloAfterRestoreProperty,
            out var value) &&
        value.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Any kind other than False, including null, a number or the string "false", reads as true.
    /// </summary>
    private static bool ReadStartWithWindows(JsonElement root) =>
        // Absent => on: a file saved before this property existed keeps
        // autostart, so only an explicit false turns it off.
        !root.TryGetProperty(StartWithWindowsProperty, out var value) ||
        value.ValueKind switch
        {
            JsonValueKind.False => false,
            _ => true
        };

    internal static bool TrySave(
        string path,
        PelriToPreferences preferences)
    {
        try
        {
            // Load reads the hotkey back through GlobalHotkeyCatalog.TryParse, so a ToString form
            // that TryParse rejects comes back as the catalog default.
            var root = new Dictionary<string, object?>
            {
                [FormatVersionProperty] = FormatVersion,
                [HotkeyProperty] = preferences.SecretPickerHotkey.ToString(),
                [HotkeyEnabledProperty] = preferences.SecretPickerHotkeyEnabled
            };
            if (preferences.LastDestination is { } destination)
                root[LastDestinationProperty] = destination.ToString();
            // An empty map is left out, and Load reads that back as null.
            if (preferences.SelectedRecords is { Count: > 0 } selectedRecords)
                root[SelectedRecordsProperty] = selectedRecords.ToDictionary(
                    entry => entry.Key.ToString(),
                    entry => entry.Value);
            if (!string.IsNullOrWhiteSpace(preferences.BackupDestinationPath))
                root[BackupDestinationPathProperty] =
                    preferences.BackupDestinationPath;
            if (preferences.AutoLockInterval !=
                VaultAutoLockInterval.FifteenMinutes)
            {
                root[AutoLockIntervalProperty] =
                    preferences.AutoLockInterval.ToString();
            }
            if (preferences.VaultSetupComplete)
                root[VaultSetupCompleteProperty] = true;
            if (preferences.VaultSetupHelloRequested)
                root[VaultSetupHelloRequestedProperty] = true;
            if (preferences.SuggestHelloAfterRestore)
                root[SuggestHelloAfterRestoreProperty] = true;
            // This is written even when true, unlike the setup flags, although Load would also
            // read an absent value as true.
            root[StartWithWindowsProperty] = preferences.StartWithWindows;
            var json = JsonSerializer.Serialize(root, new JsonSerializerOptions
            {
                WriteIndented = true
            });
            // ReplaceText throws ArgumentException for a blank path or one with no parent
            // directory; the catch below turns that into false along with I/O and access errors.
            PelriToDurableFile.ReplaceText(path, json);
            return true;
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or
                ArgumentException)
        {
            return false;
        }
    }
}
