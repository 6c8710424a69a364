/*
 * Builds a Settings card's head: a padded band holding the title, a one-pixel Panel used as the
 * dividing line, and a stack. The stack places band, line and, optionally, the body in auto-sized
 * rows of one full-width column. ApplyTitleBand then colours the parts. The line gets the
 * palette's border colour; the band, body and the band's parent get the card background.
 */
namespace QuadaLix.App.UI.PelriTo;

/// <summary>
/// The Settings cards' header: a title band over a one-pixel line, then the card body.
/// </summary>
internal static class PelriToCardHeader
{
    /// <summary>
    /// The top side is XS smaller than the other three, so the body sits closer to the line above
    /// it.
    /// </summary>
    internal static Padding TitleBodyPadding(int padding) => new(padding, padding - PelriToSpacing.XS, padding, padding);

    internal static TableLayoutPanel CreateTitleBand(Label title, int padding)
    {
        var band = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 1,
            RowCount = 1,
            Margin = new Padding(0),
            Padding = new Padding(padding, padding - PelriToSpacing.XS, padding, padding - PelriToSpacing.XS)
        };
        band.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        band.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        band.Controls.Add(title, 0, 0);
        return band;
    }

    internal static Panel CreateHeaderLine() => new()
    {
        Dock = DockStyle.Top,
        Height = 1,
        Margin = new Padding(0),
        Padding = new Padding(0)
    };

    /// <summary>
    /// Stacks band, line and body; <paramref name="presentOnly"/> leaves the body out,
    /// for a card that only presents its title.
    /// </summary>
    internal static Control CreateTitleStack(TableLayoutPanel band, Panel line, TableLayoutPanel body, bool presentOnly)
    {
        var stack = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 1,
            RowCount = presentOnly ? 2 : 3,
            Margin = new Padding(0),
            Padding = new Padding(0)
        };
        stack.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        for (var row = 0; row < stack.RowCount; row++)
            stack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // The line's Dock changes from Top to Fill so it spans the whole width of its cell.
        line.Dock = DockStyle.Fill;
        stack.Controls.Add(band, 0, 0);
        stack.Controls.Add(line, 0, 1);
        if (!presentOnly)
            stack.Controls.Add(body, 0, 2);
        return stack;
    }

    internal static void ApplyTitleBand(TableLayoutPanel band, Panel line, TableLayoutPanel body, PelriToPalette palette)
    {
        band.BackColor = palette.CardBackground;
        line.BackColor = palette.Border;
        body.BackColor = palette.CardBackground;
        // Whatever holds the band gets the card colour too; that is the stack when
        // CreateTitleStack has placed the band.
        if (band.Parent is { } stack)
            stack.BackColor = palette.CardBackground;
    }
}
