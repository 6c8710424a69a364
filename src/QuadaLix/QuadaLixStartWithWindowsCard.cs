/*
 * Builds a bordered settings card with a heading band and one checkbox, and turns the user's
 * changes to that checkbox into StartWithWindowsChosen events. The host pushes the stored value in
 * through ApplyStartWithWindows, which raises a suppress flag around the assignment so the
 * CheckedChanged handler stays silent. ApplyTheme recolours the card, band and checkbox, and it
 * runs once from the constructor with the light palette.
 */
namespace QuadaLix;

/// <summary>
/// The Settings autostart surface: one checkbox that asks for QuadaLix to start in the
/// notification area when you sign in. The host applies the saved value without raising
/// <see cref="StartWithWindowsChosen"/>.
/// </summary>
internal sealed class QuadaLixStartWithWindowsCard : Panel
{
    internal const string HeadingText = "Start with Windows";

    internal const string CheckboxText = "Start QuadaLix in the notification area when I sign in to Windows";

    private readonly Label _titleLabel;
    private readonly TableLayoutPanel _titleBand;
    private readonly Panel _headerLine;
    private readonly TableLayoutPanel _body;
    private readonly CheckBox _startCheck;
    /// <summary>
    /// Set only while ApplyStartWithWindows assigns Checked, so that host-applied values do not
    /// look like user choices.
    /// </summary>
    private bool _suppressEvents;

    internal QuadaLixStartWithWindowsCard()
    {
        Dock = DockStyle.Top;
        AutoSize = true;
        Margin = new Padding(0, 8, 0, 0);
        Padding = new Padding(0);
        BorderStyle = BorderStyle.FixedSingle;

        _titleLabel = new Label
        {
            AutoSize = true,
            Font = new Font("Segoe UI Semibold", 11F, FontStyle.Bold, GraphicsUnit.Point),
            Text = HeadingText,
            Margin = new Padding(0),
            UseMnemonic = false
        };
        _startCheck = new CheckBox
        {
            AutoSize = true,
            Text = CheckboxText,
            Margin = new Padding(0),
            UseMnemonic = false
        };
        // CheckedChanged fires for code assignments as well as clicks, and this flag is the only
        // thing that tells the two apart.
        _startCheck.CheckedChanged += (_, _) =>
        {
            if (!_suppressEvents)
                StartWithWindowsChosen?.Invoke(_startCheck.Checked);
        };

        _body = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 1,
            RowCount = 1,
            Margin = new Padding(0),
            Padding = PelriToCardHeader.TitleBodyPadding(12)
        };
        _body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _body.Controls.Add(_startCheck, 0, 0);

        _titleBand = PelriToCardHeader.CreateTitleBand(_titleLabel, 12);
        _headerLine = PelriToCardHeader.CreateHeaderLine();
        Controls.Add(PelriToCardHeader.CreateTitleStack(_titleBand, _headerLine, _body, false));
        // The card starts on the light palette, and the host can call ApplyTheme again later to
        // switch.
        ApplyTheme(PelriToPalette.Light);
    }

    /// <summary>Raised with the requested value on a user check or uncheck.</summary>
    internal event Action<bool>? StartWithWindowsChosen;

    internal string StartWithWindowsText => _startCheck.Text;

    internal bool StartWithWindowsChecked => _startCheck.Checked;

    /// <summary>
    /// True if either the checkbox or the heading would treat an ampersand as an access key; both
    /// are built with UseMnemonic off, so this reads false unless one of them is changed.
    /// </summary>
    internal bool StartWithWindowsUsesMnemonic => _startCheck.UseMnemonic || _titleLabel.UseMnemonic;

    internal void ApplyStartWithWindows(bool startWithWindows)
    {
        _suppressEvents = true;
        // The finally clears the flag even if setting Checked throws; a flag left set would
        // swallow every later user click.
        try
        {
            _startCheck.Checked = startWithWindows;
        }
        finally
        {
            _suppressEvents = false;
        }
    }

    internal void ApplyTheme(PelriToPalette palette)
    {
        BackColor = palette.CardBackground;
        PelriToCardHeader.ApplyTitleBand(_titleBand, _headerLine, _body, palette);
        _titleLabel.ForeColor = palette.PrimaryText;
        _startCheck.ForeColor = palette.PrimaryText;
        _startCheck.BackColor = palette.CardBackground;
    }
}
