using System.Runtime.InteropServices;

namespace QuadaLix;

/// <summary>
/// How long the user has not touched the keyboard or mouse, for the idle auto-lock.
/// Windows answers through user32; elsewhere the X11 stand-in measures it.
/// </summary>
internal static class LastInputIdle
{
    internal static TimeSpan GetIdle()
    {
        if (!OperatingSystem.IsWindows())
        {
            return X11InputIdle.GetIdle();
        }

        // Size must be set before the call.
        var info = new LastInputInfo { Size = (uint)Marshal.SizeOf<LastInputInfo>() };
        if (!GetLastInputInfo(ref info))
        {
            // A failed query counts as no idle time.
            return TimeSpan.Zero;
        }

        // Unchecked uint subtraction survives tick-count wraparound: now 5 and last input
        // 0xFFFFFFF0 give 21 ms.
        return TimeSpan.FromMilliseconds(unchecked((uint)Environment.TickCount - info.Time));
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct LastInputInfo
    {
        public uint Size;
        public uint Time;
    }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetLastInputInfo(ref LastInputInfo info);
}
