/*
 * Shows a modal Yes/No question in the given palette, built from the shared page layout helpers,
 * and returns true only for Yes. The message label sits above a right-anchored button row in a
 * two-row vertical layout. Enter answers Yes and Escape answers No. Closing the window gives
 * Cancel, and both No and Cancel return false.
 */
namespace QuadaLix.App.UI.PelriTo;

/// <summary>Page-level dialogs drawn in the page's palette.</summary>
internal static class PelriToPageChrome
{
    /// <summary>A Yes/No question; true when the user answers Yes.</summary>
    internal static bool Confirm(IWin32Window owner, string title, string message, PelriToPalette palette)
    {
        // using disposes the form and its controls once ShowDialog returns.
        using var dialog = new Form
        {
            Text = title,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false,
            MaximizeBox = false,
            ShowInTaskbar = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            BackColor = palette.CardBackground
        };
        var text = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(420, 0),
            Text = message,
            UseMnemonic = false,
            ForeColor = palette.PrimaryText,
            Margin = new Padding(0, 0, 0, PelriToSpacing.MD)
        };
        // The click handlers are empty because each button's DialogResult closes the dialog. The &
        // makes Alt+Y and Alt+N shortcuts.
        var yes = PelriToPageLayout.CreateButton("&Yes", (_, _) => { });
        var no = PelriToPageLayout.CreateButton("&No", (_, _) => { });
        yes.DialogResult = DialogResult.Yes;
        no.DialogResult = DialogResult.No;
        var buttons = new FlowLayoutPanel
        {
            AutoSize = true,
            Anchor = AnchorStyles.Right,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Margin = new Padding(0)
        };
        buttons.Controls.Add(yes);
        buttons.Controls.Add(no);
        var layout = PelriToPageLayout.CreateVerticalLayout(2);
        // The shared layout normally fills its parent; undocking and auto-sizing it lets the
        // dialog shrink to fit its content.
        layout.Dock = DockStyle.None;
        layout.AutoSize = true;
        layout.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        layout.Padding = PelriToSpacing.Card;
        layout.Controls.Add(text, 0, 0);
        layout.Controls.Add(buttons, 0, 1);
        dialog.Controls.Add(layout);
        PelriToButtonTheme.ApplyAction(yes, palette, isPrimary: true);
        PelriToButtonTheme.ApplyAction(no, palette, isPrimary: false);
        dialog.AcceptButton = yes;
        dialog.CancelButton = no;
        return dialog.ShowDialog(owner) == DialogResult.Yes;
    }
}
