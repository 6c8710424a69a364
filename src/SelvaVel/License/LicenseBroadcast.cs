using System.Reflection;
using System.Runtime.InteropServices;

namespace SelvaVel.License;

/// <summary>User32 registered messages for cross-process license refresh (posted, never sent).</summary>
internal static class LicenseBroadcast
{
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint RegisterWindowMessage(string lpString);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool PostMessage(nint hWnd, uint msg, nint wParam, nint lParam);

    /// <summary>
    /// HWND_BROADCAST: the post reaches every top-level window, and posting never waits on a hung
    /// one.
    /// </summary>
    private const nint HwndBroadcast = 0xFFFF;

    /// <summary>Registered topic for this binary, or 0 when version major is unknown (dev / unstamped).</summary>
    internal static uint MessageId(Assembly assembly)
    {
        // Unstamped builds get no topic. BroadcastMessage would throw on an empty major.
        var major = SelvaVelLicenseInfo.ReadVersionMajor(assembly);
        if (string.IsNullOrEmpty(major))
            return 0;
        // DllNotFoundException and EntryPointNotFoundException both derive from TypeLoadException,
        // so one catch covers a missing library and a missing entry point.
        try
        {
            // RegisterWindowMessage returns 0 on failure, which callers read the same as no topic.
            return RegisterWindowMessage(SelvaVelLicenseInfo.BroadcastMessage(major));
        }
        catch (TypeLoadException)
        {
            // No user32 (Mono): no topic, so nothing is posted or received.
            return 0;
        }
    }

    /// <summary>Post paid-in-date broadcast to all top-level windows (never SendMessage).</summary>
    internal static void PostPaid(Assembly assembly)
    {
        var message = MessageId(assembly);
        if (message == 0)
            return;
        PostMessage(HwndBroadcast, message, 0, 0);
    }
}
