/*
 * Factory methods that return preconfigured controls for the record pages. They cover flat buttons
 * with the click handler already attached, field and section labels, text boxes and list views,
 * and one-column TableLayoutPanels whose rows size to their content. CreateListCardBody builds on
 * CreateVerticalLayout. The empty-list hint starts hidden; ApplyListDeletedEmptyHint later fills
 * and shows it from the record count and the Show Deleted state. None of these factories sets
 * colours.
 */
namespace QuadaLix.App.UI.PelriTo;

/// <summary>
/// The controls and layouts the record pages are built from, so every page shares
/// one look: title stack, buttons, field labels, inputs, list cards.
/// </summary>
internal static class PelriToPageLayout
{
    /// <summary>
    /// With mnemonics on, an &amp; in the text, as in "&amp;Yes", underlines the next letter and
    /// makes it an Alt shortcut. The right margin spaces buttons placed side by side.
    /// </summary>
    internal static Button CreateButton(string text, EventHandler onClick)
    {
        var button = new Button
        {
            AutoSize = true,
            Height = 30,
            Text = text,
            FlatStyle = FlatStyle.Flat,
            Padding = new Padding(9, 2, 9, 2),
            Margin = new Padding(0, 0, PelriToSpacing.SM, 0),
            TabStop = true,
            UseMnemonic = true
        };
        button.FlatAppearance.BorderSize = 1;
        button.Click += onClick;
        return button;
    }

    /// <summary>
    /// With mnemonics on, an &amp; in a field label moves focus to the next control in tab order,
    /// normally the input beside the label.
    /// </summary>
    internal static Label CreateFieldLabel(string text) => new()
    {
        AutoSize = true,
        Anchor = AnchorStyles.Left,
        Text = text,
        UseMnemonic = true,
        Margin = new Padding(0, PelriToSpacing.XS, PelriToSpacing.SM, PelriToSpacing.XS)
    };

    /// <summary>
    /// Mnemonics are off, so an &amp; in a section heading shows as itself.
    /// </summary>
    internal static Label CreateSectionLabel(string text, float points) => new()
    {
        AutoSize = true,
        Font = new Font("Segoe UI Semibold", points, FontStyle.Bold, GraphicsUnit.Point),
        Text = text,
        UseMnemonic = false,
        Margin = new Padding(0, 0, 0, PelriToSpacing.XS)
    };

    /// <summary>
    /// The returned box is a PelriToTextBox, typed as a plain TextBox.
    /// </summary>
    internal static TextBox CreateTextBox(string accessibleName) => new PelriToTextBox
    {
        Dock = DockStyle.Fill,
        BorderStyle = BorderStyle.FixedSingle,
        AccessibleName = accessibleName,
        Margin = new Padding(0, PelriToSpacing.XS, 0, PelriToSpacing.XS),
        TabStop = true
    };

    /// <summary>
    /// Details view with one full-row selection. HideSelection is false, so the selected row stays
    /// highlighted after focus leaves the list.
    /// </summary>
    internal static PelriToListView CreateListView(string accessibleName) => new()
    {
        Dock = DockStyle.Fill,
        View = View.Details,
        FullRowSelect = true,
        GridLines = false,
        HeaderStyle = ColumnHeaderStyle.Nonclickable,
        HideSelection = false,
        MultiSelect = false,
        BorderStyle = BorderStyle.FixedSingle,
        AccessibleName = accessibleName,
        Margin = new Padding(0),
        TabStop = true
    };

    /// <summary>A page title over its one-line description.</summary>
    internal static Control CreateTitleStack(Label title, Label description)
    {
        // The stack is transparent, so the parent's background shows through, and it shrinks to
        // its title and description.
        var stack = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            BackColor = Color.Transparent,
            ColumnCount = 1,
            RowCount = 2,
            Margin = new Padding(0),
            Padding = new Padding(0)
        };
        stack.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        stack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        stack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        stack.Controls.Add(title, 0, 0);
        stack.Controls.Add(description, 0, 1);
        return stack;
    }

    /// <summary>
    /// Every row is auto-sized; a caller can replace one row's style afterwards, as
    /// CreateListCardBody does.
    /// </summary>
    internal static TableLayoutPanel CreateVerticalLayout(int rows)
    {
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = rows,
            Margin = new Padding(0),
            Padding = new Padding(0)
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        for (var row = 0; row < rows; row++)
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        return layout;
    }

    /// <summary>The list card's body: its state hint over the list, which takes the rest.</summary>
    internal static Control CreateListCardBody(Label state, ListView list)
    {
        var body = CreateVerticalLayout(2);
        body.BackColor = Color.Transparent;
        body.Padding = PelriToSpacing.Card;
        // Row 1 becomes 100 percent, so the list takes all the height left after the hint.
        body.RowStyles[1] = new RowStyle(SizeType.Percent, 100F);
        body.Controls.Add(state, 0, 0);
        body.Controls.Add(list, 0, 1);
        return body;
    }

    /// <summary>
    /// The hint is hidden until ApplyListDeletedEmptyHint gives it text.
    /// </summary>
    internal static Label CreateListDeletedEmptyHint() => new()
    {
        AutoSize = true,
        MaximumSize = new Size(420, 0),
        UseMnemonic = false,
        Visible = false,
        Margin = new Padding(0, 0, 0, PelriToSpacing.SM)
    };

    /// <summary>
    /// Says why the list is empty, and while Show Deleted is on that deleted records are listed too.
    /// </summary>
    internal static void ApplyListDeletedEmptyHint(Label hint, int count, bool showDeleted, string pluralNoun)
    {
        // With count 0, Show Deleted off and pluralNoun "notes", this gives "No notes yet. Choose
        // Show Deleted to see deleted notes.". With count 3 and Show Deleted on, it gives "Deleted
        // notes are listed too.". Any non-zero count with Show Deleted off falls to the empty
        // string.
        hint.Text = (count, showDeleted) switch
        {
            (0, false) => $"No {pluralNoun} yet. Choose Show Deleted to see deleted {pluralNoun}.",
            (0, true) => $"No {pluralNoun}, deleted or not.",
            (_, true) => $"Deleted {pluralNoun} are listed too.",
            _ => string.Empty
        };
        // The hint shows only when there is text, so an empty hint stays hidden.
        hint.Visible = hint.Text.Length > 0;
    }
}
