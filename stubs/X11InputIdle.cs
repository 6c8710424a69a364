// Stand-in for user32 GetLastInputInfo where there is no user32 (Mono on X11): the time since the last
// keyboard or mouse input comes from the X server's screen-saver extension (XScreenSaverQueryInfo in
// libXss.so.1) over a display connection of its own. With no display or no extension nothing is measured
// and the idle time stays zero.
using System.Runtime.InteropServices;

namespace QuadaLix;

internal static class X11InputIdle
{
    private const string LibX11 = "libX11.so.6";
    private const string LibXss = "libXss.so.1";
    private static readonly object Gate = new();
    private static IntPtr _display;
    private static bool _opened;

    internal static TimeSpan GetIdle()
    {
        lock (Gate)
        {
            try
            {
                if (!_opened)
                {
                    _opened = true;
                    _display = XOpenDisplay(IntPtr.Zero);
                    if (_display != IntPtr.Zero && !XScreenSaverQueryExtension(_display, out _, out _))
                    {
                        XCloseDisplay(_display);
                        _display = IntPtr.Zero;
                    }
                }

                var info = new XScreenSaverInfo();
                return _display != IntPtr.Zero &&
                    XScreenSaverQueryInfo(_display, XDefaultRootWindow(_display), ref info) != 0
                    ? TimeSpan.FromMilliseconds(info.Idle.ToUInt64())
                    : TimeSpan.Zero;
            }
            catch (DllNotFoundException)
            {
                _display = IntPtr.Zero;
                return TimeSpan.Zero;
            }
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct XScreenSaverInfo
    {
        public IntPtr Window;
        public int State;
        public int Kind;
        public UIntPtr TilOrSince;
        public UIntPtr Idle;
        public UIntPtr EventMask;
    }

    [DllImport(LibX11)]
    private static extern IntPtr XOpenDisplay(IntPtr name);

    [DllImport(LibX11)]
    private static extern int XCloseDisplay(IntPtr display);

    [DllImport(LibX11)]
    private static extern IntPtr XDefaultRootWindow(IntPtr display);

    [DllImport(LibXss)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool XScreenSaverQueryExtension(IntPtr display, out int eventBase, out int errorBase);

    [DllImport(LibXss)]
    private static extern int XScreenSaverQueryInfo(IntPtr display, IntPtr drawable, ref XScreenSaverInfo info);
}
