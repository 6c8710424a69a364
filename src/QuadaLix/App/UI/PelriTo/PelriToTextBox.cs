namespace QuadaLix.App.UI.PelriTo;

/// <summary>
/// A TextBox that shows its placeholder while it is empty and unfocused
/// (net48's TextBox has no PlaceholderText).
/// </summary>
internal sealed class PelriToTextBox : TextBox
{
    private const int WmPaint = 0x000F;
    private string _placeholderText = string.Empty;

    internal string PlaceholderText
    {
        get => _placeholderText;
        set
        {
            // Null is stored as empty, which turns placeholder drawing off.
            _placeholderText = value ?? string.Empty;
            Invalidate();
        }
    }

    /// <summary>
    /// Text and focus changes decide whether the placeholder shows, so each one forces a repaint.
    /// </summary>
    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        Invalidate();
    }

    protected override void OnGotFocus(EventArgs e)
    {
        base.OnGotFocus(e);
        Invalidate();
    }

    protected override void OnLostFocus(EventArgs e)
    {
        base.OnLostFocus(e);
        Invalidate();
    }

    /// <summary>
    /// The placeholder is drawn over the control after the base WM_PAINT. It appears only when the
    /// box is empty, unfocused and has placeholder text.
    /// </summary>
    protected override void WndProc(ref Message m)
    {
        base.WndProc(ref m);
        if (m.Msg != WmPaint || TextLength > 0 || Focused || _placeholderText.Length == 0)
            return;

        using var graphics = CreateGraphics();
        // Ink is the midpoint of text and background per channel. With Light colours 27 and 255 it
        // is 141; with Dark 243 and 29 it is 136.
        var ink = Color.FromArgb(
            (ForeColor.R + BackColor.R) / 2,
            (ForeColor.G + BackColor.G) / 2,
            (ForeColor.B + BackColor.B) / 2);
        // NoPrefix draws an ampersand literally. EndEllipsis trims text that is wider than the
        // box.
        TextRenderer.DrawText(graphics, _placeholderText, Font, ClientRectangle, ink, BackColor,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
    }
}
