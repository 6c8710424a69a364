/*
 * Paints WinForms flat buttons in palette colors. Each Apply method first sets the button's colors
 * and its FlatAppearance state colors, then attaches one of two painters. The frame painter draws
 * only an outline over the default painting. The face painter redraws the whole button from a
 * per-button FaceState, which mouse, key, focus, enabled and visibility events update before
 * invalidating. The Apply methods can be called again on every theme or enabled change: handlers
 * are attached once, and later calls only refresh colors, palette and selection.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace QuadaLix.App.UI.PelriTo;

/// <summary>
/// The palette's button states on top of WinForms flat buttons, painted by hand so
/// disabled, hover, pressed, focused and selected states follow the palette.
/// </summary>
internal static class PelriToButtonTheme
{
    /// <summary>
    /// Pressed follows the left mouse button and SpacePressed follows the keyboard, so releasing
    /// one input never clears the other's pressed look.
    /// </summary>
    private sealed class FaceState
    {
        internal PelriToPalette Palette { get; set; } = PelriToPalette.Light;

        internal bool Selected { get; set; }

        internal bool Hovered { get; set; }

        internal bool Pressed { get; set; }

        internal bool SpacePressed { get; set; }
    }

    /// <summary>
    /// ConditionalWeakTable holds a button's state without keeping the button alive, and the entry
    /// goes away with the button.
    /// </summary>
    private static readonly ConditionalWeakTable<Button, FaceState> Faces = new();

    [DllImport("user32.dll")]
    private static extern nint SendMessage(nint hWnd, int msg, nint wParam, nint lParam);

    public static void ApplyAction(Button button, PelriToPalette palette, bool isPrimary)
    {
        button.BackColor = palette.ToggleBackground;
        // The foreground is chosen from Enabled at call time, so callers must reapply after
        // toggling Enabled, as the card's ApplyVaultReady does through ApplyTheme.
        button.ForeColor = button.Enabled ? palette.ToggleForeground : palette.DisabledForeground;
        button.FlatAppearance.BorderColor = palette.ToggleBorder;
        button.FlatAppearance.MouseDownBackColor = palette.TogglePressedBackground;
        button.FlatAppearance.MouseOverBackColor = palette.ToggleHoverBackground;
        // Passing selected false clears any selection an earlier ApplyToggle left in the shared
        // face state.
        PaintOwnFace(button, palette, selected: false);
    }

    /// <summary>
    /// Unlock-page door button: the palette's button fill, primary text, and a
    /// Notice-colored outline drawn by the frame painter.
    /// </summary>
    public static void ApplyDoorUnlock(Button button, PelriToPalette palette)
    {
        button.BackColor = palette.ButtonBackground;
        button.ForeColor = button.Enabled ? palette.PrimaryText : palette.DisabledForeground;
        button.FlatAppearance.BorderColor = palette.Notice;
        button.FlatAppearance.MouseDownBackColor = palette.TogglePressedBackground;
        button.FlatAppearance.MouseOverBackColor = palette.ToggleHoverBackground;
        PaintOwnFrame(button);
    }

    /// <summary>
    /// Quiet secondary action: the quiet fill with muted text and a hairline outline
    /// drawn by the frame painter.
    /// </summary>
    public static void ApplyQuietAction(Button button, PelriToPalette palette)
    {
        button.BackColor = palette.QuietActionBackground;
        button.ForeColor = button.Enabled ? palette.SecondaryText : palette.DisabledForeground;
        button.FlatAppearance.BorderColor = palette.QuietActionBorder;
        button.FlatAppearance.MouseDownBackColor = palette.TogglePressedBackground;
        button.FlatAppearance.MouseOverBackColor = palette.ToggleBackground;
        PaintOwnFrame(button);
    }

    private static void PaintOwnFrame(Button button)
    {
        // Re-subscribe so the frame painter is attached exactly once.
        button.Paint -= OnPaintOwnFrame;
        button.Paint += OnPaintOwnFrame;
        // Invalidate so the new border color shows without waiting for another repaint.
        button.Invalidate();
    }

    private static void OnPaintOwnFrame(object? sender, PaintEventArgs e)
    {
        if (sender is not Button button)
        {
            return;
        }

        // One less than the size keeps a one-pixel pen inside the bounds; an 80x32 button is
        // outlined from 0,0 to 79,31.
        var rect = new Rectangle(0, 0, button.Width - 1, button.Height - 1);
        // The outer pixel ring is overpainted in the parent's color, or the button's own without a
        // parent, to hide the flat border; the outline then sits one pixel in.
        using (var erase = new Pen(button.Parent?.BackColor ?? button.BackColor))
        {
            e.Graphics.DrawRectangle(erase, rect);
        }
        var inner = Rectangle.Inflate(rect, -1, -1);
        using var pen = new Pen(button.FlatAppearance.BorderColor);
        e.Graphics.DrawRectangle(pen, inner);
    }

    public static void ApplyToggle(Button button, PelriToPalette palette, bool selected)
    {
        if (!selected)
        {
            ApplyAction(button, palette, isPrimary: false);
            return;
        }

        // All three state colors are the selected fill, so hover and press leave a selected toggle
        // unchanged.
        Color selectedColor = palette.ToggleSelectedBackground;
        button.BackColor = selectedColor;
        button.ForeColor = button.Enabled ? palette.PrimaryText : palette.DisabledForeground;
        button.FlatAppearance.BorderColor = selectedColor;
        button.FlatAppearance.MouseDownBackColor = selectedColor;
        button.FlatAppearance.MouseOverBackColor = selectedColor;
        PaintOwnFace(button, palette, selected);
    }

    internal static void PaintOwnFace(Button button, PelriToPalette palette, bool selected)
    {
        // Only the first call for a button creates state and subscribes, so handlers are never
        // doubled however often a theme is reapplied.
        if (!Faces.TryGetValue(button, out FaceState? face))
        {
            face = new FaceState();
            Faces.Add(button, face);
            button.Paint += OnPaintFace;
            button.MouseEnter += OnFaceMouseEnter;
            button.MouseLeave += OnFaceMouseLeave;
            button.MouseDown += OnFaceMouseDown;
            button.MouseUp += OnFaceMouseReleased;
            // Losing mouse capture also clears Pressed, so a press interrupted elsewhere does not
            // stay drawn.
            button.MouseCaptureChanged += OnFaceMouseReleased;
            button.KeyDown += OnFaceKeyDown;
            button.KeyUp += OnFaceKeyUp;
            button.LostFocus += OnFaceLostFocus;
            // Enabling, disabling, showing or hiding drops every transient hover and press flag.
            button.EnabledChanged += OnFaceReset;
            button.VisibleChanged += OnFaceReset;
        }

        face.Palette = palette;
        face.Selected = selected;
        button.Invalidate();
    }

    private static void OnFaceMouseEnter(object? sender, EventArgs e) =>
        UpdateFace(sender, face => face.Hovered = true);

    private static void OnFaceMouseLeave(object? sender, EventArgs e) =>
        UpdateFace(sender, face => face.Hovered = false);

    private static void OnFaceMouseDown(object? sender, MouseEventArgs e)
    {
        // Only the left button counts as a press; other buttons leave the face as it is.
        if (e.Button == MouseButtons.Left)
        {
            UpdateFace(sender, face => face.Pressed = true);
        }
    }

    private static void OnFaceMouseReleased(object? sender, EventArgs e) =>
        UpdateFace(sender, face => face.Pressed = false);

    private static void OnFaceKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Space)
        {
            UpdateFace(sender, face => face.SpacePressed = true);
        }
    }

    private static void OnFaceKeyUp(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Space)
        {
            UpdateFace(sender, face => face.SpacePressed = false);
        }
    }

    private static void OnFaceLostFocus(object? sender, EventArgs e) =>
        UpdateFace(sender, face => face.SpacePressed = false);

    private static void OnFaceReset(object? sender, EventArgs e) =>
        UpdateFace(
            sender,
            face =>
            {
                face.Hovered = false;
                face.Pressed = false;
                face.SpacePressed = false;
            }
        );

    private static void UpdateFace(object? sender, Action<FaceState> change)
    {
        // Buttons never registered through PaintOwnFace are ignored.
        if (sender is Button button && Faces.TryGetValue(button, out FaceState? face))
        {
            change(face);
            button.Invalidate();
        }
    }


    private static void OnPaintFace(object? sender, PaintEventArgs e)
    {
        if (sender is not Button button || !Faces.TryGetValue(button, out FaceState? face))
        {
            return;
        }

        PelriToPalette palette = face.Palette;
        Graphics graphics = e.Graphics;
        // Clearing to the backdrop first makes the corners outside the rounded shape blend with
        // whatever is behind the button.
        graphics.Clear(BackdropColor(button, palette));
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.PixelOffsetMode = PixelOffsetMode.Half;
        // The corner radius scales with DPI: 8 pixels at 96 DPI, 12 at 144.
        var radius = (int)(8 * graphics.DpiX / 96);
        // The half-pixel inset with a size one smaller keeps the antialiased outline within the
        // button.
        var rect = new RectangleF(0.5f, 0.5f, button.Width - 1, button.Height - 1);

        using (var fill = new SolidBrush(FaceColor(button, face)))
        {
            graphics.FillRoundedRectangle(fill, rect, new SizeF(radius, radius));
        }

        // Outline in the flat appearance's border color.
        using (var pen = new Pen(button.FlatAppearance.BorderColor))
        {
            graphics.DrawRoundedRectangle(pen, rect, new SizeF(radius, radius));
        }

        if (face.Selected)
        {
            // Selected buttons carry a thin Notice bar below their text.
            int barWidthPx = (int)(16 * graphics.DpiX / 96);
            int barHeightPx = (int)(3 * graphics.DpiX / 96);
            // At 96 DPI on a 32-pixel-high button the bar is 16 by 3, with its top at 32 - 3 - 2 =
            // 27, centered horizontally.
            int barTopPx = button.Height - barHeightPx - (int)(2 * graphics.DpiX / 96);
            using var indicator = new SolidBrush(palette.Notice);
            graphics.FillRoundedRectangle(
                indicator,
                new RectangleF((button.Width - barWidthPx) / 2f, barTopPx, barWidthPx, barHeightPx),
                new SizeF(barHeightPx, barHeightPx)
            );
        }

        // The focus ring only appears when keyboard focus cues are shown; it insets
        // inside the rounded border and follows the same corners.
        (bool showFocusCues, bool showAccelerators) = KeyboardCues(button);
        if (button.Focused && showFocusCues)
        {
            // The ring is inset 2 pixels with a radius 4 smaller, so at 96 DPI its corners have
            // radius 4 inside the radius-8 border.
            using var focusPen = new Pen(palette.PrimaryText);
            graphics.DrawRoundedRectangle(
                focusPen,
                RectangleF.Inflate(rect, -2f, -2f),
                new SizeF(radius - 4f, radius - 4f)
            );
        }

        DrawFaceText(button, face, graphics, showAccelerators);
    }

    /// <summary>
    /// The color under the face: transparent ancestors fall through to the nearest
    /// opaque ancestor, with the page background as last resort.
    /// </summary>
    private static Color BackdropColor(Button button, PelriToPalette palette)
    {
        for (Control? parent = button.Parent; parent is not null; parent = parent.Parent)
        {
            // Only fully opaque colors count; any alpha below 255 passes on to the next ancestor.
            if (parent.BackColor.A == 255)
            {
                return parent.BackColor;
            }
        }

        return palette.PageBackground;
    }

    private static Color FaceColor(Button button, FaceState face)
    {
        if (!button.Enabled)
        {
            // A disabled button shows its base fill whatever the hover or press state.
            return button.BackColor;
        }

        // Priority is Space press, then a mouse press while still over the button, then hover,
        // else the base fill. Pressing and dragging off gives Pressed true and Hovered false, so
        // the base BackColor shows.
        Color state = face.SpacePressed
            ? button.FlatAppearance.MouseDownBackColor
            : face.Pressed && face.Hovered
                ? button.FlatAppearance.MouseDownBackColor
                : face.Hovered ? button.FlatAppearance.MouseOverBackColor : Color.Empty;
        return state.IsEmpty ? button.BackColor : state;
    }

    private static void DrawFaceText(
        Button button,
        FaceState face,
        Graphics graphics,
        bool showMnemonics
    )
    {
        TextFormatFlags flags = TextFormatFlags.VerticalCenter |
            TextFormatFlags.SingleLine |
            TextFormatFlags.EndEllipsis |
            HorizontalTextFlag(button.TextAlign);
        // With UseMnemonic off, & is drawn literally; otherwise the underline is hidden while
        // Windows hides accelerator cues.
        if (!button.UseMnemonic)
        {
            flags |= TextFormatFlags.NoPrefix;
        }
        else if (!showMnemonics)
        {
            flags |= TextFormatFlags.HidePrefix;
        }

        Color foreground = button.Enabled ? button.ForeColor : face.Palette.DisabledForeground;
        // Text fits inside the padding; with the card's padding of 10,3,10,3 on a 120x32 button
        // that is x 10 to 110 and y 3 to 29.
        Rectangle textBounds = Rectangle.FromLTRB(
            button.Padding.Left,
            button.Padding.Top,
            button.Width - button.Padding.Right,
            button.Height - button.Padding.Bottom
        );

        // Selected buttons draw their text in Semibold unless the font is already bold.
        if (face.Selected && !button.Font.Bold)
        {
            // The semibold font is created for each paint and disposed right after drawing.
            using var semibold = new Font("Segoe UI Semibold", button.Font.Size, FontStyle.Regular, button.Font.Unit);
            TextRenderer.DrawText(graphics, button.Text, semibold, textBounds, foreground, flags);
        }
        else
        {
            TextRenderer.DrawText(graphics, button.Text, button.Font, textBounds, foreground, flags);
        }
    }

    private static TextFormatFlags HorizontalTextFlag(ContentAlignment alignment)
    {
        // Only the horizontal part of the alignment matters, because the flags always center
        // vertically.
        return alignment switch
        {
            ContentAlignment.TopLeft or ContentAlignment.MiddleLeft or ContentAlignment.BottomLeft =>
                TextFormatFlags.Left,
            ContentAlignment.TopRight or ContentAlignment.MiddleRight or ContentAlignment.BottomRight =>
                TextFormatFlags.Right,
            _ => TextFormatFlags.HorizontalCenter,
        };
    }

    private static (bool ShowFocusCues, bool ShowAccelerators) KeyboardCues(Button button)
    {
        const int uisf_hideFocus = 0x0001, uisf_hideAccel = 0x0002;
        // The reply's bit 1 hides focus cues and bit 2 hides accelerators; off Windows the state
        // is 0, so both cues show.
        int state = OperatingSystem.IsWindows() ? (int)SendMessage(button.Handle, 0x00000129, 0, 0) : 0;
        return ((state & uisf_hideFocus) == 0, (state & uisf_hideAccel) == 0);
    }
}
