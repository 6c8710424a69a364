namespace PelriTo.Server.Services;

internal sealed record PelriToPreferences(
    GlobalHotkeyCombination SecretPickerHotkey,
    bool SecretPickerHotkeyEnabled = true,
    PelriToDestination? LastDestination = null,
    IReadOnlyDictionary<PelriToDestination, long>? SelectedRecords = null,
    string? BackupDestinationPath = null,
    VaultAutoLockInterval AutoLockInterval = VaultAutoLockInterval.FifteenMinutes,
    bool VaultSetupComplete = false,
    bool VaultSetupHelloRequested = false,
    // One-shot flag suggesting Windows Hello setup after a restore.
    bool SuggestHelloAfterRestore = false,
    // Whether QuadaLix launches with Windows.
    bool StartWithWindows = true)
{
    /// <summary>
    /// Defaults for a fresh install: Ctrl+Shift+F12 picker hotkey and a
    /// 15-minute idle auto-lock.
    /// </summary>
    internal static PelriToPreferences Default =>
        new(
            GlobalHotkeyCombination.CtrlShiftF12);

    /// <summary>
    /// When SelectedRecords is null, each read returns a new empty dictionary.
    /// </summary>
    internal IReadOnlyDictionary<PelriToDestination, long> SelectedRecordsOrEmpty =>
        SelectedRecords ?? new Dictionary<PelriToDestination, long>();
}
