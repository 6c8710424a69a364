/*
 * Defines the fixed set of global shortcut combinations the application may claim, each with its
 * modifier flags, key code and display text, and a controller that holds one of them through an
 * `IGlobalHotkeyRegistrar`. The controller registers under id 1 at construction unless disabled,
 * and forwards the registrar's presses for that id only. Changes go through `Apply`, which returns
 * the resulting state and whether the change was accepted. `Disable` and `Dispose` release the
 * active id. Catalog lookups fall back to the first listed combination when given one that is not
 * listed.
 */
namespace QuadaLix;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// A record struct, so two states are equal when both combination and status match.
/// </summary>
internal readonly record struct GlobalHotkeyState(
    GlobalHotkeyCombination Combination,
    GlobalHotkeyRegistrationStatus Status)
{
    /// <summary>
    /// Provenance: <c>Registered</c> is only ever set from a call that actually returned
    /// true — at startup (<c>GlobalHotkeyController</c>'s constructor) and in <c>Apply</c>
    /// once both its probe registration and final registration succeed.
    /// </summary>
    internal bool IsRegistered => Status == GlobalHotkeyRegistrationStatus.Registered;

    internal bool IsDisabled => Status == GlobalHotkeyRegistrationStatus.Disabled;
}

internal sealed record GlobalHotkeyDescriptor(
    GlobalHotkeyCombination Combination,
    uint Modifiers,
    uint VirtualKey,
    string DisplayText);

internal static class GlobalHotkeyCatalog
{
    /// <summary>
    /// Bit flags ORed together per descriptor; Ctrl + Shift with no-repeat gives 0x0002 | 0x0004 |
    /// 0x4000 = 0x4006.
    /// </summary>
    internal const uint ModAlt = 0x0001;
    internal const uint ModControl = 0x0002;
    internal const uint ModShift = 0x0004;
    internal const uint ModWin = 0x0008;
    internal const uint ModNoRepeat = 0x4000;

    private const uint VkSpace = 0x20;
    private const uint VkF9 = 0x78;
    private const uint VkF12 = 0x7B;

    /// <summary>
    /// `Default` is also `All[0]`, the entry `For` falls back to.
    /// </summary>
    internal const GlobalHotkeyCombination Default = GlobalHotkeyCombination.CtrlShiftF12;

    /// <summary>
    /// The order matters: the first entry is the fallback for unknown combinations.
    /// </summary>
    internal static IReadOnlyList<GlobalHotkeyDescriptor> All { get; } =
    [
        new(GlobalHotkeyCombination.CtrlShiftF12, ModControl | ModShift | ModNoRepeat, VkF12, "Ctrl + Shift + F12"),
        new(GlobalHotkeyCombination.CtrlShiftF9, ModControl | ModShift | ModNoRepeat, VkF9, "Ctrl + Shift + F9"),
        new(GlobalHotkeyCombination.CtrlShiftSpace, ModControl | ModShift | ModNoRepeat, VkSpace, "Ctrl + Shift + Space"),
    ];

    internal static GlobalHotkeyDescriptor For(GlobalHotkeyCombination combination) =>
        All.FirstOrDefault(descriptor => descriptor.Combination == combination) ?? All[0];

    internal static string DisplayTextFor(GlobalHotkeyCombination combination) =>
        For(combination).DisplayText;

    internal static bool TryParse(string name, out GlobalHotkeyCombination combination)
    {
        // The out value is set even when parsing fails, so callers must check the return value
        // rather than the out value.
        combination = GlobalHotkeyCombination.CtrlShiftF12;
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        foreach (GlobalHotkeyDescriptor descriptor in All)
        {
            // Matching is against enum member names, not display text: "ctrlshiftf9" and "
            // CtrlShiftF9 " parse, but "Ctrl + Shift + F9" does not.
            if (string.Equals(
                    descriptor.Combination.ToString(),
                    name.Trim(),
                    StringComparison.OrdinalIgnoreCase))
            {
                combination = descriptor.Combination;
                return true;
            }
        }

        return false;
    }

    internal static string Describe(GlobalHotkeyState state)
    {
        string name = DisplayTextFor(state.Combination);
        // Any status other than `Registered` or `Disabled`, including `Unavailable`, gets the "not
        // available" wording.
        return state.Status switch
        {
            GlobalHotkeyRegistrationStatus.Registered =>
                "Ready. Press " + name + " anywhere to copy a secret.",
            GlobalHotkeyRegistrationStatus.Disabled =>
                "Turned off. No keyboard shortcut is reserved, and secrets are still reachable from the Copy Secret button in the QuadaLix window.",
            _ =>
                "Not available. Another application is already using " + name + ". Choose a different combination in Settings.",
        };
    }

    internal static string DescribeRefusal(GlobalHotkeyCombination refused) =>
        DisplayTextFor(refused) + " is not available. Another application is already using it.";
}

/// <summary>
/// Owns the one application-wide shortcut: claiming and releasing it through a provider,
/// and deciding what a refused change means.
/// </summary>
internal sealed class GlobalHotkeyController : IDisposable
{
    /// <summary>
    /// `ActiveId` carries the live shortcut; `ProbeId` is held only for the moment `Apply` tests a
    /// candidate.
    /// </summary>
    private const int ActiveId = 1;
    private const int ProbeId = 2;

    private readonly IGlobalHotkeyRegistrar _registrar;
    private bool _disposed;

    internal GlobalHotkeyController(
        IGlobalHotkeyRegistrar registrar,
        GlobalHotkeyCombination initial,
        bool enabled = true)
    {
        _registrar = registrar ?? throw new ArgumentNullException(nameof(registrar));
        // Subscribed even when disabled, so a later successful `Apply` needs no extra wiring to
        // start forwarding presses.
        _registrar.Pressed += HandlePressed;

        if (!enabled)
        {
            // Nothing is registered, but the combination is kept. Because `IsRegistered` is false,
            // a later `Apply` with this same combination still goes on to register it.
            State = new GlobalHotkeyState(initial, GlobalHotkeyRegistrationStatus.Disabled);
            return;
        }

        State = new GlobalHotkeyState(
            initial,
            _registrar.TryRegister(ActiveId, GlobalHotkeyCatalog.For(initial))
                ? GlobalHotkeyRegistrationStatus.Registered
                : GlobalHotkeyRegistrationStatus.Unavailable);
    }

    internal event Action? Pressed;

    internal GlobalHotkeyState State { get; private set; }

    /// <summary>
    /// Probes with a second, distinct id before releasing the existing claim, so a taken
    /// shortcut is refused without ever leaving this process holding nothing. Only once the
    /// probe has come back does the active id change hands. A combination this application
    /// already holds is accepted without re-registering it.
    /// </summary>
    internal GlobalHotkeyApplyResult Apply(GlobalHotkeyCombination candidate)
    {
        if (_disposed)
        {
            // After disposal every change is refused and the state is left as it was.
            return new GlobalHotkeyApplyResult(State, false);
        }

        // The shortcut path needs `IsRegistered`, so an `Unavailable` or `Disabled` state with the
        // same combination still retries registration.
        if (candidate == State.Combination && State.IsRegistered)
        {
            return new GlobalHotkeyApplyResult(State, true);
        }

        GlobalHotkeyDescriptor descriptor = GlobalHotkeyCatalog.For(candidate);
        if (!_registrar.TryRegister(ProbeId, descriptor))
        {
            // A failed probe leaves the state, and any shortcut already held under `ActiveId`,
            // untouched.
            return new GlobalHotkeyApplyResult(State, false);
        }

        _registrar.Unregister(ProbeId);
        _registrar.Unregister(ActiveId);

        if (_registrar.TryRegister(ActiveId, descriptor))
        {
            State = new GlobalHotkeyState(candidate, GlobalHotkeyRegistrationStatus.Registered);
            return new GlobalHotkeyApplyResult(State, true);
        }

        // Reachable in practice: another process can claim the shortcut in the window
        // between releasing the old id and registering under it.
        State = new GlobalHotkeyState(candidate, GlobalHotkeyRegistrationStatus.Unavailable);
        // The change is not accepted, yet the state now records the candidate as `Unavailable`,
        // and the previous combination is no longer held.
        return new GlobalHotkeyApplyResult(State, false);
    }

    internal GlobalHotkeyState Disable()
    {
        if (_disposed)
        {
            return State;
        }

        // `ActiveId` is released whatever the current status, and the combination is kept for a
        // later `Apply`.
        _registrar.Unregister(ActiveId);
        State = new GlobalHotkeyState(State.Combination, GlobalHotkeyRegistrationStatus.Disabled);
        return State;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set first, so a repeated `Dispose` returns immediately.
        _disposed = true;
        // Unsubscribing before release ensures no further presses are forwarded once disposal
        // starts.
        _registrar.Pressed -= HandlePressed;
        _registrar.Unregister(ActiveId);
        _registrar.Dispose();
    }

    private void HandlePressed(int id)
    {
        // Presses under the probe id are ignored.
        if (id == ActiveId)
        {
            Pressed?.Invoke();
        }
    }
}

/// <summary>
/// `Accepted` false with an unchanged `State` means refused; when `Apply`'s final registration
/// fails, `Accepted` is false and `State` has changed to the candidate as `Unavailable`.
/// </summary>
internal readonly record struct GlobalHotkeyApplyResult(
    GlobalHotkeyState State,
    bool Accepted);
