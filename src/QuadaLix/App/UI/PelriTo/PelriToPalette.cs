namespace QuadaLix.App.UI.PelriTo;

/// <summary>
/// The colours every page, card and dialog reads: one light and one dark set.
/// </summary>
internal sealed class PelriToPalette
{
    /// <summary>
    /// The two palettes are single shared instances. Their properties have private init, so they
    /// cannot be changed or built outside this class.
    /// </summary>
    internal static PelriToPalette Light { get; } = new()
    {
        IsDark = false,
        PageBackground = Color.FromArgb(243, 243, 243),
        CardBackground = Color.FromArgb(255, 255, 255),
        InputBackground = Color.FromArgb(255, 255, 255),
        DisabledInputBackground = Color.FromArgb(240, 240, 240),
        PrimaryText = Color.FromArgb(27, 27, 27),
        SecondaryText = Color.FromArgb(96, 96, 96),
        DisabledForeground = Color.FromArgb(160, 160, 160),
        Border = Color.FromArgb(212, 212, 212),
        Error = Color.FromArgb(196, 43, 28),
        Success = Color.FromArgb(16, 124, 16),
        Notice = Color.FromArgb(0, 95, 184),
        ButtonBackground = Color.FromArgb(251, 251, 251),
        QuietActionBackground = Color.FromArgb(243, 243, 243),
        QuietActionBorder = Color.FromArgb(220, 220, 220),
        SelectedBackground = Color.FromArgb(204, 228, 247),
        ToggleBackground = Color.FromArgb(251, 251, 251),
        ToggleBorder = Color.FromArgb(208, 208, 208),
        ToggleForeground = Color.FromArgb(27, 27, 27),
        ToggleHoverBackground = Color.FromArgb(240, 240, 240),
        TogglePressedBackground = Color.FromArgb(230, 230, 230),
        ToggleSelectedBackground = Color.FromArgb(204, 228, 247),
    };

    /// <summary>
    /// In each palette, SelectedBackground and ToggleSelectedBackground are the same colour.
    /// QuietActionBackground matches PageBackground in Light (243) and CardBackground in Dark (43).
    /// </summary>
    internal static PelriToPalette Dark { get; } = new()
    {
        IsDark = true,
        PageBackground = Color.FromArgb(32, 32, 32),
        CardBackground = Color.FromArgb(43, 43, 43),
        InputBackground = Color.FromArgb(29, 29, 29),
        DisabledInputBackground = Color.FromArgb(50, 50, 50),
        PrimaryText = Color.FromArgb(243, 243, 243),
        SecondaryText = Color.FromArgb(186, 186, 186),
        DisabledForeground = Color.FromArgb(120, 120, 120),
        Border = Color.FromArgb(70, 70, 70),
        Error = Color.FromArgb(255, 153, 164),
        Success = Color.FromArgb(108, 203, 95),
        Notice = Color.FromArgb(96, 205, 255),
        ButtonBackground = Color.FromArgb(55, 55, 55),
        QuietActionBackground = Color.FromArgb(43, 43, 43),
        QuietActionBorder = Color.FromArgb(75, 75, 75),
        SelectedBackground = Color.FromArgb(0, 84, 153),
        ToggleBackground = Color.FromArgb(55, 55, 55),
        ToggleBorder = Color.FromArgb(80, 80, 80),
        ToggleForeground = Color.FromArgb(243, 243, 243),
        ToggleHoverBackground = Color.FromArgb(65, 65, 65),
        TogglePressedBackground = Color.FromArgb(45, 45, 45),
        ToggleSelectedBackground = Color.FromArgb(0, 84, 153),
    };

    /// <summary>
    /// Read for the window title bar only. Native control parts choose dark or light from a
    /// control's back colour brightness, not from this flag.
    /// </summary>
    internal bool IsDark { get; private init; }

    internal Color PageBackground { get; private init; }

    internal Color CardBackground { get; private init; }

    /// <summary>
    /// Native parts go dark when back colour brightness is below 0.5. Dark 29 gives about 0.11, so
    /// dark; Light 255 gives 1.0, so light.
    /// </summary>
    internal Color InputBackground { get; private init; }

    internal Color DisabledInputBackground { get; private init; }

    internal Color PrimaryText { get; private init; }

    internal Color SecondaryText { get; private init; }

    internal Color DisabledForeground { get; private init; }

    internal Color Border { get; private init; }

    internal Color Error { get; private init; }

    internal Color Success { get; private init; }

    internal Color Notice { get; private init; }

    internal Color ButtonBackground { get; private init; }

    internal Color QuietActionBackground { get; private init; }

    internal Color QuietActionBorder { get; private init; }

    internal Color SelectedBackground { get; private init; }

    internal Color ToggleBackground { get; private init; }

    internal Color ToggleBorder { get; private init; }

    internal Color ToggleForeground { get; private init; }

    internal Color ToggleHoverBackground { get; private init; }

    internal Color TogglePressedBackground { get; private init; }

    internal Color ToggleSelectedBackground { get; private init; }
}
