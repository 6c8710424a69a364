/*
 * Builds a fixed-size modal dialog that asks for a recovery code before a restore. It shows a
 * heading, an explanation, a masked text box and a Restore/Cancel row, stacked in a one-column
 * table. Restore starts disabled, and the box's TextChanged handler enables it only while the text
 * holds a non-whitespace character. Colours come from the current palette once every control
 * exists. On OK the caller reads the code once through TakePassphrase.
 */
namespace PelriTo.Server.UI;

/// <summary>
/// Asks for the recovery code that encrypts the backup about to be restored. The caller reads
/// it once with <see cref="TakePassphrase"/>, which leaves the box empty behind it.
/// </summary>
internal sealed class RestorePassphraseDialog : Form
{
    private readonly TableLayoutPanel _layout;
    private readonly Label _headingLabel;
    private readonly Label _messageLabel;
    private readonly TextBox _passphraseBox;
    private readonly FlowLayoutPanel _buttonRow;
    private readonly Button _restoreButton;
    private readonly Button _cancelButton;
    /// <summary>
    /// Holds the palette last given to ApplyTheme, so the TextChanged handler can restyle Restore
    /// later with the same colours.
    /// </summary>
    private PelriToPalette _palette = PelriToPalette.Light;

    internal RestorePassphraseDialog()
    {
        Text = "Restore QuadaLix Backup";
        Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        ShowInTaskbar = false;
        // GrowAndShrink makes the form fit its layout, so the 420-pixel message and box widths set
        // the dialog's width.
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        _headingLabel = new Label
        {
            AutoSize = true,
            Font = new Font("Segoe UI Semibold", 11F, FontStyle.Bold, GraphicsUnit.Point),
            Text = "Enter the recovery code",
            Margin = new Padding(0, 0, 0, 8),
            UseMnemonic = false
        };
        _messageLabel = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(420, 0),
            Text = "The backup is encrypted with the recovery code of the vault it came from. " +
                "QuadaLix shows it when the vault is created and under Settings, Show recovery code.",
            Margin = new Padding(0, 0, 0, 12),
            UseMnemonic = false
        };
        // UseSystemPasswordChar masks the code as it is typed.
        _passphraseBox = new TextBox
        {
            UseSystemPasswordChar = true,
            BorderStyle = BorderStyle.FixedSingle,
            Width = 420,
            Margin = new Padding(0, 0, 0, 16),
            AccessibleName = "Recovery code"
        };
        // A button's DialogResult closes the modal dialog with that result when it is clicked, so
        // no click handlers are needed.
        _restoreButton = CreateButton("Restore", DialogResult.OK);
        // The box starts empty, so Restore starts disabled.
        _restoreButton.Enabled = false;
        _cancelButton = CreateButton("Cancel", DialogResult.Cancel);
        _passphraseBox.TextChanged += (_, _) =>
        {
            // Whitespace-only text, such as "   ", keeps Restore disabled. The primary style is
            // applied again after each change, with the stored palette.
            _restoreButton.Enabled = !string.IsNullOrWhiteSpace(_passphraseBox.Text);
            PelriToButtonTheme.ApplyAction(_restoreButton, _palette, isPrimary: true);
        };
        _buttonRow = new FlowLayoutPanel
        {
            AutoSize = true,
            Anchor = AnchorStyles.Right,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Margin = new Padding(0)
        };
        _buttonRow.Controls.Add(_restoreButton);
        _buttonRow.Controls.Add(_cancelButton);
        // Enter triggers Restore and Escape triggers Cancel.
        AcceptButton = _restoreButton;
        CancelButton = _cancelButton;

        // One column with four rows, in order: heading, message, box, buttons. The 20-pixel
        // padding frames all four.
        _layout = new TableLayoutPanel
        {
            AutoSize = true,
            ColumnCount = 1,
            RowCount = 4,
            Dock = DockStyle.Fill,
            Padding = new Padding(20)
        };
        _layout.Controls.Add(_headingLabel, 0, 0);
        _layout.Controls.Add(_messageLabel, 0, 1);
        _layout.Controls.Add(_passphraseBox, 0, 2);
        _layout.Controls.Add(_buttonRow, 0, 3);
        Controls.Add(_layout);

        // ApplyTheme sets colours on each field, so it runs only after every control has been
        // created.
        ApplyTheme(PelriToTheme.Current);
        PelriToTheme.ApplyImmersiveTitleBar(this);
    }

    /// <summary>
    /// Setting Text raises TextChanged, so Restore's enabled state follows just as it does for
    /// typed input.
    /// </summary>
    internal void EnterPassphraseForTest(string passphrase) => _passphraseBox.Text = passphrase;

    /// <summary>Returns the entered recovery code and clears the box, so it is read once.</summary>
    internal string TakePassphrase()
    {
        var passphrase = _passphraseBox.Text;
        // A second call returns an empty string. Clearing also raises TextChanged, which disables
        // Restore again.
        _passphraseBox.Clear();
        return passphrase;
    }

    private void ApplyTheme(PelriToPalette palette)
    {
        _palette = palette;
        BackColor = palette.CardBackground;
        _layout.BackColor = palette.CardBackground;
        _headingLabel.ForeColor = palette.PrimaryText;
        _messageLabel.ForeColor = palette.SecondaryText;
        _passphraseBox.BackColor = palette.InputBackground;
        _passphraseBox.ForeColor = palette.PrimaryText;
        _buttonRow.BackColor = palette.CardBackground;
        PelriToButtonTheme.ApplyAction(_restoreButton, palette, isPrimary: true);
        PelriToButtonTheme.ApplyAction(_cancelButton, palette, isPrimary: false);
    }

    /// <summary>
    /// The 8-pixel left margin puts space between Cancel and Restore in the left-to-right row.
    /// </summary>
    private static Button CreateButton(string text, DialogResult result)
    {
        var button = new Button
        {
            AutoSize = true,
            Text = text,
            Height = 32,
            Padding = new Padding(10, 3, 10, 3),
            FlatStyle = FlatStyle.Flat,
            Margin = new Padding(8, 0, 0, 0),
            DialogResult = result
        };
        button.FlatAppearance.BorderSize = 1;
        return button;
    }
}
