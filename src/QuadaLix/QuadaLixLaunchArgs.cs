namespace QuadaLix;

/// <summary>
/// Pure autostart argument detection — one canonical token, case-insensitive.
/// Program.cs consumes the result at the runtime seam instead of <c>--tray</c> literals in window code.
/// </summary>
internal static class QuadaLixLaunchArgs
{
    /// <summary>Canonical autostart argument — installer/settings remediation writes the same token in Run values.</summary>
    internal const string TrayArgument = "--tray";

    /// <summary>
    /// True when any supplied argument is the canonical tray token (<c>--tray</c>, any casing).
    /// </summary>
    internal static bool HasTrayArgument(IReadOnlyList<string> args)
    {
        ArgumentNullException.ThrowIfNull(args);
        for (var i = 0; i < args.Count; i++)
        {
            if (string.Equals(args[i], TrayArgument, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Whether to show the main window before the message pump — every launch without <c>--tray</c>.
    /// </summary>
    internal static bool WantsShowWindow(IReadOnlyList<string> args)
    {
        return !HasTrayArgument(args);
    }
}
