// Stand-in for user32 RegisterHotKey/UnregisterHotKey and WM_HOTKEY where there is no user32 (Mono on X11):
// the combination is grabbed with XGrabKey on the root window through libX11.so.6, over a display connection
// of its own that a background thread polls; a press raises Pressed on the thread that created the registrar
// (the UI thread), as WM_HOTKEY does. A combination another client holds is refused (BadAccess), as
// RegisterHotKey refuses one, and so is every combination when there is no display.
using System.Runtime.InteropServices;

namespace QuadaLix;

internal sealed class X11GlobalHotkeyRegistrar : IGlobalHotkeyRegistrar
{
    private const string LibX11 = "libX11.so.6";
    private const int KeyPress = 2;
    private const int GrabModeSync = 0;
    private const int GrabModeAsync = 1;
    private const uint ShiftMask = 1, LockMask = 2, ControlMask = 4, Mod1Mask = 8, Mod2Mask = 16, Mod4Mask = 64;

    // Caps Lock and Num Lock must not stop the shortcut, so each grab covers them too.
    private static readonly uint[] LockVariants = [0, LockMask, Mod2Mask, LockMask | Mod2Mask];
    private static readonly object Gate = new();
    private static readonly XErrorHandler OnError = HandleError;
    private static IntPtr _grabbingDisplay;
    private static bool _grabRefused;

    private readonly Dictionary<int, (byte KeyCode, uint Modifiers)> _grabs = [];
    private readonly Control _uiThread = new();
    private readonly IntPtr _display;
    private readonly IntPtr _root;
    private readonly Thread? _poller;
    private volatile bool _disposed;

    internal X11GlobalHotkeyRegistrar()
    {
        _uiThread.CreateControl();
        try
        {
            _display = XOpenDisplay(IntPtr.Zero);
        }
        catch (DllNotFoundException)
        {
        }

        if (_display == IntPtr.Zero)
        {
            return;
        }

        _root = XDefaultRootWindow(_display);
        _poller = new Thread(Poll) { IsBackground = true, Name = "X11 hotkey" };
        _poller.Start();
    }

    public event Action<int>? Pressed;

    public bool TryRegister(int id, GlobalHotkeyDescriptor descriptor)
    {
        if (_display == IntPtr.Zero || _disposed)
        {
            return false;
        }

        lock (Gate)
        {
            uint key = descriptor.VirtualKey;
            // Only F1 to F24 (virtual keys 0x70 to 0x87) are turned into X keysyms. Any other
            // virtual-key code is passed on as a keysym unchanged, which gives the same key for
            // letters and digits, while user32 accepts every virtual-key code.
            byte keyCode = XKeysymToKeycode(_display, new IntPtr(key is >= 0x70 and <= 0x87 ? 0xFFBE + (key - 0x70) : key));
            if (keyCode == 0)
            {
                return false;
            }

            uint modifiers = ((descriptor.Modifiers & GlobalHotkeyCatalog.ModShift) != 0 ? ShiftMask : 0)
                | ((descriptor.Modifiers & GlobalHotkeyCatalog.ModControl) != 0 ? ControlMask : 0)
                | ((descriptor.Modifiers & GlobalHotkeyCatalog.ModAlt) != 0 ? Mod1Mask : 0)
                | ((descriptor.Modifiers & GlobalHotkeyCatalog.ModWin) != 0 ? Mod4Mask : 0);
            IntPtr previous = XSetErrorHandler(OnError);
            _grabbingDisplay = _display;
            _grabRefused = false;
            foreach (uint variant in LockVariants)
            {
                XGrabKey(_display, keyCode, modifiers | variant, _root, false, GrabModeAsync, GrabModeSync);
            }

            XSync(_display, false);
            bool refused = _grabRefused;
            if (refused)
            {
                Ungrab(keyCode, modifiers);
            }

            _grabbingDisplay = IntPtr.Zero;
            XSetErrorHandler(previous);
            if (refused)
            {
                return false;
            }

            // X reports BadAccess only when another client holds the grab, so a combination this
            // registrar already holds is grabbed again without error. Two ids can then share it, a
            // press raises Pressed for both, and unregistering either one releases the grab for
            // both. RegisterHotKey instead refuses a combination that is already registered.
            _grabs[id] = (keyCode, modifiers);
            return true;
        }
    }

    public void Unregister(int id)
    {
        lock (Gate)
        {
            if (!_disposed && _grabs.TryGetValue(id, out var grab))
            {
                _grabs.Remove(id);
                Ungrab(grab.KeyCode, grab.Modifiers);
            }
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _poller?.Join();
        if (_display != IntPtr.Zero)
        {
            lock (Gate)
            {
                // Closing the connection releases its grabs.
                XCloseDisplay(_display);
            }
        }

        _uiThread.Dispose();
    }

    private void Ungrab(byte keyCode, uint modifiers)
    {
        foreach (uint variant in LockVariants)
        {
            XUngrabKey(_display, keyCode, modifiers | variant, _root);
        }

        XSync(_display, false);
    }

    private void Poll()
    {
        IntPtr xevent = Marshal.AllocHGlobal(24 * IntPtr.Size);
        try
        {
            while (!_disposed)
            {
                lock (Gate)
                {
                    while (!_disposed && XPending(_display) > 0)
                    {
                        XNextEvent(_display, xevent);
                        var key = Marshal.PtrToStructure<XKeyEvent>(xevent);
                        if (key.Type == KeyPress)
                        {
                            // The press froze the keyboard under this grab; letting go of it
                            // hands the releases still queued to the focused window, so its
                            // idea of which modifiers are down stays right.
                            XUngrabKeyboard(_display, IntPtr.Zero);
                            XFlush(_display);
                            RaisePressed((byte)key.KeyCode, key.State & ~(LockMask | Mod2Mask));
                        }
                    }
                }

                Thread.Sleep(50);
            }
        }
        finally
        {
            Marshal.FreeHGlobal(xevent);
        }
    }

    private void RaisePressed(byte keyCode, uint modifiers)
    {
        foreach (var grab in _grabs)
        {
            if (grab.Value == (keyCode, modifiers))
            {
                int id = grab.Key;
                try
                {
                    _uiThread.BeginInvoke(new Action(() => Pressed?.Invoke(id)));
                }
                catch (InvalidOperationException)
                {
                }
            }
        }
    }

    private static int HandleError(IntPtr display, IntPtr errorEvent)
    {
        if (display == _grabbingDisplay)
        {
            _grabRefused = true;
        }

        return 0;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct XKeyEvent
    {
        public int Type;
        public IntPtr Serial;
        public int SendEvent;
        public IntPtr Display;
        public IntPtr Window;
        public IntPtr Root;
        public IntPtr Subwindow;
        public IntPtr Time;
        public int X, Y, XRoot, YRoot;
        public uint State;
        public uint KeyCode;
        public int SameScreen;
    }

    private delegate int XErrorHandler(IntPtr display, IntPtr errorEvent);

    [DllImport(LibX11)]
    private static extern IntPtr XOpenDisplay(IntPtr name);

    [DllImport(LibX11)]
    private static extern int XCloseDisplay(IntPtr display);

    [DllImport(LibX11)]
    private static extern IntPtr XDefaultRootWindow(IntPtr display);

    [DllImport(LibX11)]
    private static extern byte XKeysymToKeycode(IntPtr display, IntPtr keysym);

    [DllImport(LibX11)]
    private static extern int XGrabKey(IntPtr display, int keycode, uint modifiers, IntPtr window, bool ownerEvents, int pointerMode, int keyboardMode);

    [DllImport(LibX11)]
    private static extern int XUngrabKey(IntPtr display, int keycode, uint modifiers, IntPtr window);

    [DllImport(LibX11)]
    private static extern int XSync(IntPtr display, bool discard);

    [DllImport(LibX11)]
    private static extern int XUngrabKeyboard(IntPtr display, IntPtr time);

    [DllImport(LibX11)]
    private static extern int XFlush(IntPtr display);

    [DllImport(LibX11)]
    private static extern int XPending(IntPtr display);

    [DllImport(LibX11)]
    private static extern int XNextEvent(IntPtr display, IntPtr xevent);

    [DllImport(LibX11)]
    private static extern IntPtr XSetErrorHandler(XErrorHandler handler);

    [DllImport(LibX11)]
    private static extern IntPtr XSetErrorHandler(IntPtr handler);
}
