/*
 * Builds a fixed, auto-sized modal dialog on a seven-row single-column table and drives it from a
 * SelvaVelLicenseSession. The constructor fills the body text and the Acquire caption from the
 * session through ApplySessionText, which runs again after a code is saved but has already
 * expired. OK and Enter both go to SubmitCode, which hands the box text to the session's Paste and
 * then, depending on the result, shows an error, refreshes the text, or may post a paid broadcast
 * and closes with DialogResult.OK. Escape closes without submitting. OfferReminder and Open are
 * the static entry points that create, show and dispose the dialog.
 */
using System.Drawing;
using System.Windows.Forms;

namespace SelvaVel.License;

/// <summary>
/// The licence dialog: the product heading, the session's dialog text, a box for the code,
/// Acquire (the buy page), the questions footer, and OK. Shown by the once-a-day reminder
/// and by the Buy pill.
/// </summary>
internal sealed class SelvaVelLicenseDialog : Form
{
    /// <summary>
    /// This is the wrap width of the body and status labels and the width of the code box; the
    /// footer label gets 90 less so the OK button fits beside it.
    /// </summary>
    private const int TextWidth = 440;
    private readonly SelvaVelLicenseSession _session;
    private readonly string _productName;
    private readonly Label _bodyLabel;
    private readonly TextBox _codeBox;
    private readonly Label _statusLabel;
    private readonly Button _acquireButton;
    private readonly Button _okButton;

    internal SelvaVelLicenseDialog(SelvaVelLicenseSession session, string productName)
    {
        // A null session throws at once, while productName is used as given for both the window
        // title and the heading.
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _productName = productName;

        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9f, FontStyle.Regular, GraphicsUnit.Point);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        MinimizeBox = false;
        MaximizeBox = false;
        // With GrowAndShrink the form takes the size of its layout, so the window resizes when the
        // body or status text changes length.
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Text = productName;

        Label headingLabel = new()
        {
            AutoSize = true,
            Font = new Font("Segoe UI Semibold", 11f, FontStyle.Bold, GraphicsUnit.Point),
            Margin = new Padding(0, 0, 0, 8),
            Text = productName,
            UseMnemonic = false,
        };
        _bodyLabel = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(TextWidth, 0),
            Margin = new Padding(0, 0, 0, 12),
            UseMnemonic = false,
        };
        Label codeLabel = new()
        {
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 4),
            Text = SelvaVelLicenseInfo.EnterLicenseCodeLabel,
        };
        // A code wrapped by a mail reader pastes as several lines; CompactPaste joins them.
        _codeBox = new TextBox
        {
            Multiline = true,
            WordWrap = true,
            Size = new Size(TextWidth, 52),
            Margin = new Padding(0, 0, 0, 4),
        };
        // Gives screen readers the same caption as the visible label above the box.
        _codeBox.AccessibleName = SelvaVelLicenseInfo.EnterLicenseCodeLabel;
        // Starts empty; SubmitCode writes refusal messages here, and ApplySessionText clears it.
        _statusLabel = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(TextWidth, 0),
            Margin = new Padding(0, 0, 0, 8),
            ForeColor = Color.Firebrick,
            Text = string.Empty,
        };

        _acquireButton = new Button
        {
            AutoSize = true,
            BackColor = SelvaVelLicenseInfo.BuyFill,
            ForeColor = SelvaVelLicenseInfo.BuyText,
            FlatStyle = FlatStyle.Flat,
            Margin = new Padding(0, 0, 0, 12),
            Padding = new Padding(8, 2, 8, 2),
        };
        _acquireButton.FlatAppearance.BorderColor = SystemColors.ControlDark;
        // Acquire only opens the buy page; it neither closes the dialog nor touches the session.
        _acquireButton.Click += (_, _) => SelvaVelLicenseInfo.OpenBuyPage();

        Label footerLabel = new()
        {
            AutoSize = true,
            Anchor = AnchorStyles.Left,
            MaximumSize = new Size(TextWidth - 90, 0),
            ForeColor = SystemColors.GrayText,
            Text = SelvaVelLicenseInfo.QuestionsFooter,
            UseMnemonic = false,
        };
        _okButton = new Button
        {
            Anchor = AnchorStyles.Right,
            Size = new Size(84, 28),
            Margin = new Padding(0),
            Text = "OK",
        };
        _okButton.Click += (_, _) => SubmitCode();
        // A multiline box leaves AcceptsReturn false by default, so Enter in the code box still
        // presses OK instead of adding a line.
        AcceptButton = _okButton;

        TableLayoutPanel footerRow = new()
        {
            AutoSize = true,
            ColumnCount = 2,
            RowCount = 1,
            Dock = DockStyle.Fill,
            Margin = new Padding(0),
        };
        // The label column takes the remaining width and the button column fits the button, which
        // keeps OK at the right edge.
        footerRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        footerRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        footerRow.Controls.Add(footerLabel, 0, 0);
        footerRow.Controls.Add(_okButton, 1, 0);

        TableLayoutPanel layout = new()
        {
            AutoSize = true,
            ColumnCount = 1,
            RowCount = 7,
            Dock = DockStyle.Fill,
            Margin = new Padding(0),
            Padding = new Padding(16, 14, 16, 14),
        };
        // One AutoSize style for each of the seven rows declared by RowCount.
        for (int row = 0; row < 7; row++)
        {
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        }
        layout.Controls.Add(headingLabel, 0, 0);
        layout.Controls.Add(_bodyLabel, 0, 1);
        layout.Controls.Add(codeLabel, 0, 2);
        layout.Controls.Add(_codeBox, 0, 3);
        layout.Controls.Add(_statusLabel, 0, 4);
        layout.Controls.Add(_acquireButton, 0, 5);
        layout.Controls.Add(footerRow, 0, 6);
        Controls.Add(layout);

        ApplySessionText();
    }

    internal string BodyText => _bodyLabel.Text;

    internal string AcquireText => _acquireButton.Text;

    internal string StatusText => _statusLabel.Text;

    internal void SetCode(string text) => _codeBox.Text = text;

    /// <summary>
    /// The reminder at a deliberate open or unlock: nothing while the vault is locked, else the
    /// dialog when the session says so (once a local day, never while paid in date).
    /// </summary>
    internal static bool OfferReminder(IWin32Window? owner, SelvaVelLicenseSession session, string productName, bool isLocked)
    {
        // The lock check comes first, so while the vault is locked the session is never asked and
        // whatever TryOfferReminder keeps is left alone.
        if (isLocked || !session.TryOfferReminder(QuadaLixLicenseMoment.UnlockedOnPurpose))
            return false;

        Open(owner, session, productName);
        return true;
    }

    /// <summary>Shows the dialog modally (the reminder and the Buy pill).</summary>
    internal static void Open(IWin32Window? owner, SelvaVelLicenseSession session, string productName)
    {
        // A form shown with ShowDialog is not disposed when it closes, so the using statement
        // disposes it after ShowDialog returns.
        using var dialog = new SelvaVelLicenseDialog(session, productName);
        dialog.ShowDialog(owner);
    }

    /// <summary>
    /// OK: an empty box closes the dialog; a code is saved only when it verifies paid. A refused
    /// or unsaved code keeps the dialog open with its message.
    /// </summary>
    internal SelvaVelLicensePasteResult SubmitCode()
    {
        // Paste receives the raw box text, line breaks included.
        var result = _session.Paste(_codeBox.Text);
        switch (result)
        {
            case SelvaVelLicensePasteResult.Invalid:
                _statusLabel.Text = SelvaVelLicenseInfo.InvalidKeyMessage;
                break;
            case SelvaVelLicensePasteResult.SaveFailed:
                _statusLabel.Text = SelvaVelLicenseInfo.SaveFailedMessage;
                break;
            case SelvaVelLicensePasteResult.SavedPaidExpired:
                // Saved, but it has run out: show the paid-through line and Renew.
                _codeBox.Text = string.Empty;
                // This also clears the status label, so an earlier error message does not stay on
                // screen.
                ApplySessionText();
                break;
            // Every other result closes the dialog, because setting DialogResult on a modal form
            // ends ShowDialog; BroadcastAfterPaste decides which of these results also notify
            // other listeners that the licence is paid.
            default:
                if (SelvaVelLicenseInfo.BroadcastAfterPaste(result))
                    LicenseBroadcast.PostPaid(typeof(SelvaVelLicenseDialog).Assembly);
                DialogResult = DialogResult.OK;
                break;
        }

        // The result is returned so callers can act on it; the OK button's click handler discards
        // it.
        return result;
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Focusing in OnShown, once the window is visible, puts the caret in the code box so the
        // user can type or paste straight away.
        _codeBox.Focus();
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // No CancelButton is set, so Escape is handled here; returning true stops further
        // processing of the key.
        if (keyData == Keys.Escape)
        {
            Close();
            return true;
        }

        return base.ProcessCmdKey(ref msg, keyData);
    }

    private void ApplySessionText()
    {
        // The body text and the Acquire caption both come from the session and its State, so both
        // are read again after a paste changes that state.
        _bodyLabel.Text = _session.DialogText(_productName);
        _acquireButton.Text = SelvaVelLicenseInfo.AcquireButtonCaption(_session.State);
        _statusLabel.Text = string.Empty;
    }
}
