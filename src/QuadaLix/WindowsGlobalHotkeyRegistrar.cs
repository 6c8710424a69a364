using System.Runtime.InteropServices;

namespace QuadaLix;

/// <summary>
/// Claims global shortcuts with user32 RegisterHotKey on a message-only window and raises
/// <see cref="Pressed"/> with the shortcut's id when WM_HOTKEY arrives. A shortcut another
/// application holds, or a system without user32, is refused rather than thrown.
/// </summary>
internal sealed class WindowsGlobalHotkeyRegistrar : NativeWindow, IGlobalHotkeyRegistrar
{
    private const int WmHotkey = 0x0312;
    /// <summary>
    /// HWND_MESSAGE: the window is message-only. It is never shown and gets no broadcasts, but
    /// still receives WM_HOTKEY.
    /// </summary>
    private static readonly IntPtr HwndMessage = new(-3);
    private readonly HashSet<int> _registered = [];

    internal WindowsGlobalHotkeyRegistrar()
    {
        // Without user32 there is nothing to register with, so no window either.
        if (OperatingSystem.IsWindows())
        {
            CreateHandle(new CreateParams { Parent = HwndMessage });
        }
    }

    public event Action<int>? Pressed;

    public bool TryRegister(int id, GlobalHotkeyDescriptor descriptor)
    {
        try
        {
            // Handle is a real window only on Windows. Elsewhere the import itself fails and is
            // caught below.
            if (!RegisterHotKey(Handle, id, descriptor.Modifiers, descriptor.VirtualKey))
            {
                return false;
            }
        }
        catch (Exception exception) when (
            exception is EntryPointNotFoundException or DllNotFoundException)
        {
            return false;
        }

        // Only ids the system accepted are recorded, so Unregister and Dispose release nothing
        // this instance does not hold.
        _registered.Add(id);
        return true;
    }

    public void Unregister(int id)
    {
        if (_registered.Remove(id))
        {
            UnregisterHotKey(Handle, id);
        }
    }

    public void Dispose()
    {
        // Copied first because Unregister removes ids from the set being walked.
        foreach (int id in _registered.ToArray())
        {
            Unregister(id);
        }

        DestroyHandle();
    }

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == WmHotkey)
        {
            // For WM_HOTKEY, wParam carries the id that was passed to RegisterHotKey.
            Pressed?.Invoke(m.WParam.ToInt32());
        }

        base.WndProc(ref m);
    }

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);
}
