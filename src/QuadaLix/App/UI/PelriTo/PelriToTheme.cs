using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace QuadaLix.App.UI.PelriTo;

/// <summary>
/// Follows the Windows app theme: the palette in effect, the dark title bar and the
/// native dark parts of list, combo and tab controls. Off Windows the app theme reads
/// light and the native parts do nothing.
/// </summary>
internal static class PelriToTheme
{
    private const string PersonalizeKey = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
    private const int DwmwaUseImmersiveDarkMode = 20;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
    private static extern int SetWindowTheme(nint hwnd, string? subAppName, string? subIdList);

    /// <summary>
    /// The registry is read on every access, so a theme change made since the last read is picked
    /// up. A missing or non-integer value falls back to 1, which reads as light.
    /// </summary>
    internal static PelriToPalette Current => ReadIsDarkThemeEnabled() ? PelriToPalette.Dark : PelriToPalette.Light;

    /// <summary>True when Windows asks apps for dark mode (AppsUseLightTheme = 0).</summary>
    internal static bool ReadIsDarkThemeEnabled() =>
        Registry.GetValue(PersonalizeKey, "AppsUseLightTheme", 1) is int useLight && useLight == 0;

    internal static void ApplyImmersiveTitleBar(Form form)
    {
        if (!OperatingSystem.IsWindows())
            return;
        var useDark = Current.IsDark ? 1 : 0;
        // Reading form.Handle creates the handle if needed. The result is discarded, so a failed
        // call leaves the title bar as it was.
        _ = DwmSetWindowAttribute(form.Handle, DwmwaUseImmersiveDarkMode, ref useDark, sizeof(int));
    }

    /// <summary>
    /// Gives a themed control the native dark or light look that matches its back colour.
    /// </summary>
    internal static void ApplyNativeControlTheme(Control control, string darkTheme)
    {
        // Dark when back colour brightness is below 0.5: a back colour of 43 gives about 0.17, so
        // darkTheme; 255 gives 1.0, so "Explorer". Without a handle only the repaint happens.
        if (OperatingSystem.IsWindows() && control.IsHandleCreated)
            _ = SetWindowTheme(control.Handle, control.BackColor.GetBrightness() < 0.5f ? darkTheme : "Explorer", null);
        control.Invalidate(true);
    }
}
