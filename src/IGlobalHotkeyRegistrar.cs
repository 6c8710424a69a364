/// <summary>
/// Declares a disposable hotkey registrar keyed by integer ids, plus enums naming three key
/// combinations and three registration statuses.
/// </summary>
internal interface IGlobalHotkeyRegistrar : IDisposable
{
    event Action<int>? Pressed;

    bool TryRegister(int id, GlobalHotkeyDescriptor descriptor);

    void Unregister(int id);
}

internal enum GlobalHotkeyCombination
{
    CtrlShiftF12,
    CtrlShiftF9,
    CtrlShiftSpace
}

internal enum GlobalHotkeyRegistrationStatus
{
    Registered,
    Unavailable,
    Disabled
}
