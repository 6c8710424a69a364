/*
 * Lays out a non-resizable modal dialog with a single column. The column holds a heading, a
 * wrapped message, the recovery code in a read-only monospace box and a right-aligned row of
 * buttons. Derived classes supply the texts. Passing a cancel text adds a second button that
 * Escape chooses; without one, Escape also answers with the accept button's OK. Colours are
 * applied from the current theme once every control exists.
 */
namespace PelriTo.Server.UI;

/// <summary>
/// A small modal window that shows the vault's recovery code in a read-only box, so it can be
/// selected and copied, with a heading, an explanation and one or two buttons.
/// </summary>
internal abstract class RecoveryCodeDialog : Form
{
    private readonly TableLayoutPanel _layout;
    private readonly Label _headingLabel;
    private readonly Label _messageLabel;
    private readonly TextBox _codeBox;
    private readonly FlowLayoutPanel _buttonRow;
    private readonly Button _acceptButton;
    private readonly Button? _cancelButton;

    protected RecoveryCodeDialog(string recoveryCode, string heading, string message, string acceptText, string? cancelText)
    {
        ArgumentNullException.ThrowIfNull(recoveryCode);
        Text = "QuadaLix recovery code";
        Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        ShowInTaskbar = false;
        // GrowAndShrink sizes the window to fit the layout, so the 460-pixel code box and message
        // width set the window's width.
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        _headingLabel = new Label
        {
            AutoSize = true,
            Font = new Font("Segoe UI Semibold", 11F, FontStyle.Bold, GraphicsUnit.Point),
            Text = heading,
            Margin = new Padding(0, 0, 0, 8),
            UseMnemonic = false
        };
        // A maximum width of 460 with height 0 makes the label wrap at 460 pixels and grow
        // downward as needed. With UseMnemonic off, an ampersand is shown as itself.
        _messageLabel = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(460, 0),
            Text = message,
            Margin = new Padding(0, 0, 0, 12),
            UseMnemonic = false
        };
        // Read-only keeps the code selectable and copyable but not editable, and the box width
        // matches the message's wrap width.
        _codeBox = new TextBox
        {
            ReadOnly = true,
            Text = recoveryCode,
            Font = new Font(FontFamily.GenericMonospace, 12F, FontStyle.Bold, GraphicsUnit.Point),
            TextAlign = HorizontalAlignment.Center,
            BorderStyle = BorderStyle.FixedSingle,
            Width = 460,
            Margin = new Padding(0, 0, 0, 16),
            AccessibleName = "Recovery code"
        };

        // Each button carries a DialogResult, so clicking it closes the modal dialog with that
        // result without needing a click handler.
        _acceptButton = CreateButton(acceptText, DialogResult.OK);
        _buttonRow = new FlowLayoutPanel
        {
            AutoSize = true,
            Anchor = AnchorStyles.Right,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Margin = new Padding(0)
        };
        _buttonRow.Controls.Add(_acceptButton);
        AcceptButton = _acceptButton;
        // With a single button, Escape also maps to OK, so closing by keyboard cannot give Cancel;
        // a cancel text below replaces this mapping.
        CancelButton = _acceptButton;
        if (cancelText is not null)
        {
            _cancelButton = CreateButton(cancelText, DialogResult.Cancel);
            _buttonRow.Controls.Add(_cancelButton);
            CancelButton = _cancelButton;
        }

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
        _layout.Controls.Add(_codeBox, 0, 2);
        _layout.Controls.Add(_buttonRow, 0, 3);
        Controls.Add(_layout);

        // Runs after the layout is built because it colours every control created above.
        ApplyTheme(PelriToTheme.Current);
        PelriToTheme.ApplyImmersiveTitleBar(this);
    }

    private void ApplyTheme(PelriToPalette palette)
    {
        BackColor = palette.CardBackground;
        _layout.BackColor = palette.CardBackground;
        _headingLabel.ForeColor = palette.PrimaryText;
        _messageLabel.ForeColor = palette.SecondaryText;
        _codeBox.BackColor = palette.InputBackground;
        _codeBox.ForeColor = palette.PrimaryText;
        _buttonRow.BackColor = palette.CardBackground;
        PelriToButtonTheme.ApplyAction(_acceptButton, palette, isPrimary: true);
        if (_cancelButton is not null) PelriToButtonTheme.ApplyAction(_cancelButton, palette, isPrimary: false);
    }

    /// <summary>
    /// Creates flat buttons with a one-pixel border and an 8-pixel left margin that spaces them in
    /// the row; AutoSize lets a longer text widen the button.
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
