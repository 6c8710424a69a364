/*
 * Builds a bordered card whose body stacks six rows: the explanation text, the dismissible Restore
 * hint, the Windows Hello checkbox, the Windows Settings link, and the auto-lock heading with its
 * row of radio buttons. Callers push availability and vault state in through ApplyState and
 * colours through ApplyTheme. The card makes no decisions itself and reports user clicks only
 * through four events. Two suppression flags are raised only while ApplyState runs, so its
 * programmatic changes to the checkbox and radio buttons never fire those events. Read-only
 * properties expose control state without handing out the controls.
 */
using PelriTo.Server.Services;

namespace PelriTo.Local;

/// <summary>
/// The Settings Windows Hello surface.
/// A plain bordered panel with one section heading; an ON/OFF checkbox that
/// governs the machine slot; forced-off states explained via the
/// Windows Settings link; the auto-lock picker visible only while
/// the envelope is a Hello envelope. Single vault, so the body copy speaks of
/// "your vault" with no plural or label references.
/// </summary>
internal sealed class PelriToHelloProtectionCard : Panel
{
    // Plain language first, local-protection terms second.
    internal const string HeadingText = "Extra protection with Windows Hello";

    internal const string ProtectionCheckboxText = "Use Windows Hello";

    internal const string WindowsHelloSettingsLinkText = "Set up Windows Hello in Windows Settings";
    /// <summary>
    /// The card never opens this URI itself; clicking the link only raises
    /// WindowsHelloSettingsRequested.
    /// </summary>
    internal const string WindowsHelloSettingsUri = "ms-settings:signinoptions";
    internal const string CannotWorkClosingText =
        "This PC does not offer Windows Hello.";

    // The in-page hint shown after Restore. The final line is the dismiss link.
    internal static readonly string RestoreHintText =
        "Restore has temporarily disabled Windows Hello, so you can unlock." + Environment.NewLine +
        "Turn it back on below if you still want it.";
    internal const string RestoreHintDismissText = "Dismiss";

    private readonly Label _titleLabel;
    private readonly TableLayoutPanel _titleBand;
    private readonly Panel _headerLine;
    private readonly TableLayoutPanel _body;
    private readonly Label _bodyLabel;

    // The dismissible Restore hint.
    private readonly Label _restoreHintLabel;
    private readonly LinkLabel _restoreHintDismiss;
    private readonly Panel _restoreHintRow;

    private readonly CheckBox _protectionCheck;
    private readonly LinkLabel _windowsHelloLink;
    private readonly Label _autoLockLabel;
    private readonly FlowLayoutPanel _autoLockRow;
    /// <summary>
    /// Holds the four radio buttons in creation order, each carrying its VaultAutoLockInterval in
    /// Tag; ApplyState, ApplyTheme and SelectedAutoLockInterval read them through this list rather
    /// than through _autoLockRow.Controls.
    /// </summary>
    private readonly IReadOnlyList<RadioButton> _autoLockChoices;

    // Programmatic state updates must not round-trip through the
    // user-initiated events below.
    private bool _suppressProtectionEvents;
    private bool _suppressAutoLockEvents;
    private PelriToPalette _palette = PelriToPalette.Light;

    /// <summary>
    /// Order matters here: _autoLockRow must exist before AddAutoLockChoice adds buttons to it, and
    /// _autoLockChoices must be assigned before ApplyTheme and ApplyState iterate it at the end.
    /// </summary>
    internal PelriToHelloProtectionCard()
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
        };

        // A maximum width of 720 with height 0 makes the auto-sized label wrap at 720 pixels while
        // its height grows without limit.
        _bodyLabel = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(720, 0),
            Text = RecommendedBodyText,
            Margin = new Padding(0, 0, 0, 8),
        };

        _restoreHintLabel = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(720, 0),
            Text = RestoreHintText,
            Margin = new Padding(0, 0, 0, 4),
        };

        _restoreHintDismiss = new LinkLabel
        {
            AutoSize = true,
            Text = RestoreHintDismissText,
            Margin = new Padding(0),
            LinkBehavior = LinkBehavior.AlwaysUnderline,
            TabStop = true,
        };
        // Dismissing only raises RestoreHintDismissed; the hint row stays visible until a later
        // ApplyState call passes showRestoreHint as false.
        _restoreHintDismiss.LinkClicked += (_, _) => RestoreHintDismissed?.Invoke();

        // Top-down without wrapping stacks the hint text above its Dismiss link; the row starts
        // hidden and only ApplyState can show it.
        _restoreHintRow = new FlowLayoutPanel
        {
            AutoSize = true,
            Dock = DockStyle.Top,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Margin = new Padding(0, 0, 0, 8),
            Padding = new Padding(8),
            Visible = false,
        };
        _restoreHintRow.Controls.Add(_restoreHintLabel);
        _restoreHintRow.Controls.Add(_restoreHintDismiss);

        // The same click that toggles the setting raises the toggle request.
        _protectionCheck = new CheckBox
        {
            AutoSize = true,
            Text = ProtectionCheckboxText,
            Margin = new Padding(0, 0, 0, 4),
        };
        // A click toggles the box before this handler runs, so the event carries the new value:
        // unchecking a checked box raises false. During ApplyState the flag makes this return
        // early.
        _protectionCheck.CheckedChanged += (_, _) =>
        {
            if (_suppressProtectionEvents)
                return;
            HelloProtectionToggled?.Invoke(_protectionCheck.Checked);
        };

        // Starts hidden; only the CouldWork availability shows it.
        _windowsHelloLink = new LinkLabel
        {
            AutoSize = true,
            Text = WindowsHelloSettingsLinkText,
            Margin = new Padding(0, 0, 0, 8),
            LinkBehavior = LinkBehavior.HoverUnderline,
            TabStop = true,
            Visible = false,
        };
        _windowsHelloLink.LinkClicked += (_, _) => WindowsHelloSettingsRequested?.Invoke();

        _autoLockLabel = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(720, 0),
            Font = new Font("Segoe UI Semibold", 9.5F, FontStyle.Bold, GraphicsUnit.Point),
            Text = "Lock the vault after",
            Margin = new Padding(0, 4, 0, 4),
            Visible = false,
        };

        _autoLockRow = new FlowLayoutPanel
        {
            AutoSize = true,
            Dock = DockStyle.Top,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true,
            Margin = new Padding(0),
            Padding = new Padding(0),
            Visible = false,
        };

        // The choices appear left to right in this order, and SelectedAutoLockInterval searches
        // them in the same order.
        var autoLockChoices = new List<RadioButton>();
        AddAutoLockChoice(autoLockChoices, "5 minutes", VaultAutoLockInterval.FiveMinutes);
        AddAutoLockChoice(autoLockChoices, "15 minutes", VaultAutoLockInterval.FifteenMinutes);
        AddAutoLockChoice(autoLockChoices, "1 hour", VaultAutoLockInterval.OneHour);
        AddAutoLockChoice(autoLockChoices, "Never", VaultAutoLockInterval.Never);
        _autoLockChoices = autoLockChoices;

        _body = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 1,
            RowCount = 6,
            Margin = new Padding(0),
            Padding = PelriToCardHeader.TitleBodyPadding(12),
        };
        // One auto-sized row per control, so each row takes the height of its content.
        for (var i = 0; i < 6; i++)
            _body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _body.Controls.Add(_bodyLabel, 0, 0);
        // The dismissible Restore hint sits above the checkbox it explains.
        _body.Controls.Add(_restoreHintRow, 0, 1);
        _body.Controls.Add(_protectionCheck, 0, 2);
        _body.Controls.Add(_windowsHelloLink, 0, 3);
        _body.Controls.Add(_autoLockLabel, 0, 4);
        _body.Controls.Add(_autoLockRow, 0, 5);

        // The title band and header line sit above _body, and the whole stack is the card's only
        // direct child.
        _titleBand = PelriToCardHeader.CreateTitleBand(_titleLabel, 12);
        _headerLine = PelriToCardHeader.CreateHeaderLine();
        Controls.Add(PelriToCardHeader.CreateTitleStack(_titleBand, _headerLine, _body, false));

        // With UseMnemonic off, an "&" in the text is drawn literally instead of becoming an
        // access-key underline.
        foreach (var label in new Label[] { _titleLabel, _bodyLabel, _autoLockLabel, _restoreHintLabel })
            label.UseMnemonic = false;
        _protectionCheck.UseMnemonic = false;
        _windowsHelloLink.UseMnemonic = false;
        _restoreHintDismiss.UseMnemonic = false;

        // Theme first, then a default state of CannotWork, no Hello envelope and fifteen minutes.
        // The card therefore starts with the checkbox, link, auto-lock picker and hint hidden, and
        // the hidden fifteen-minute choice already checked.
        ApplyTheme(PelriToPalette.Light);
        ApplyState(HelloAvailabilityState.CannotWork, envelopeIsHello: false, VaultAutoLockInterval.FifteenMinutes);
    }

    /// <summary>Raised with the requested state on a user check/uncheck.</summary>
    internal event Action<bool>? HelloProtectionToggled;

    /// <summary>Raised when the operator picks an auto-lock window.</summary>
    internal event Action<VaultAutoLockInterval>? AutoLockIntervalChosen;

    /// <summary>Raised when the operator follows the Windows Settings link.</summary>
    internal event Action? WindowsHelloSettingsRequested;

    /// <summary>Raised when the operator dismisses the post-Restore hint.</summary>
    internal event Action? RestoreHintDismissed;

    /// <summary>
    /// Raises the same event a click on Dismiss would, with no UI interaction.
    /// </summary>
    internal void DismissRestoreHintForTests() => RestoreHintDismissed?.Invoke();

    internal string TitleText => _titleLabel.Text;
    internal string BodyText => _bodyLabel.Text;
    internal bool ProtectionChecked => _protectionCheck.Checked;
    internal bool ProtectionCheckboxVisible => _protectionCheck.Visible;
    internal bool ProtectionCheckboxEnabled => _protectionCheck.Enabled;
    internal bool WindowsHelloLinkVisible => _windowsHelloLink.Visible;
    internal bool AutoLockVisible => _autoLockRow.Visible;
    internal bool RestoreHintVisible => _restoreHintRow.Visible;
    internal Color RestoreHintBackColor => _restoreHintRow.BackColor;
    internal Color RestoreHintForeColor => _restoreHintLabel.ForeColor;
    internal LinkBehavior RestoreHintDismissLinkBehavior => _restoreHintDismiss.LinkBehavior;
    internal Color RestoreHintDismissLinkColor => _restoreHintDismiss.LinkColor;

    /// <summary>
    /// Yields the Tag of the first checked button. It yields null when none is checked, for example
    /// after ApplyState passes an interval that none of the four choices carries.
    /// </summary>
    internal VaultAutoLockInterval? SelectedAutoLockInterval =>
        _autoLockChoices.FirstOrDefault(choice => choice.Checked)?.Tag is VaultAutoLockInterval interval
            ? interval
            : null;

    /// <summary>
    /// Covers only the four labels; the checkbox and both links also have UseMnemonic off but do
    /// not affect this result.
    /// </summary>
    internal bool DisplayLabelsRenderAmpersands =>
        !_titleLabel.UseMnemonic && !_bodyLabel.UseMnemonic &&
        !_autoLockLabel.UseMnemonic && !_restoreHintLabel.UseMnemonic;

    /// <summary>
    /// Applies the Security read-back state as one atomic update,
    /// with user events suppressed so a programmatic re-read never redrives an
    /// action. <paramref name="protectionCheckedOverride"/>, when given, sets the
    /// checkbox instead of the envelope read-back.
    /// </summary>
    internal void ApplyState(
        HelloAvailabilityState availability,
        bool envelopeIsHello,
        VaultAutoLockInterval interval,
        bool? protectionCheckedOverride = null,
        bool showRestoreHint = false)
    {
        // Both flags go up before any control changes, because each assignment below can fire
        // CheckedChanged.
        _suppressProtectionEvents = true;
        _suppressAutoLockEvents = true;
        try
        {
            var cannotWork = availability == HelloAvailabilityState.CannotWork;
            var couldWork = availability == HelloAvailabilityState.CouldWork;
            _bodyLabel.Text = cannotWork ? CannotWorkBodyText : RecommendedBodyText;
            _protectionCheck.Visible = !cannotWork;
            // Only UsableNow enables the checkbox. CouldWork shows it disabled beside the Settings
            // link, and CannotWork hides it and swaps in CannotWorkBodyText.
            _protectionCheck.Enabled = availability == HelloAvailabilityState.UsableNow;
            // An override wins over the envelope. Passing false while envelopeIsHello is true
            // leaves the box unchecked, yet the auto-lock picker still shows, because it follows
            // envelopeIsHello alone.
            _protectionCheck.Checked = protectionCheckedOverride ?? envelopeIsHello;
            _windowsHelloLink.Visible = couldWork;
            _autoLockLabel.Visible = envelopeIsHello;
            _autoLockRow.Visible = envelopeIsHello;
            _restoreHintRow.Visible = showRestoreHint;
            // Every choice is set explicitly, so only the button whose Tag equals the interval
            // ends checked; if none matches, all four end unchecked.
            foreach (var choice in _autoLockChoices)
                choice.Checked = choice.Tag is VaultAutoLockInterval value && value == interval;
        }
        finally
        {
            // Clearing the flags in finally means a step that throws cannot leave later user
            // clicks silently ignored.
            _suppressProtectionEvents = false;
            _suppressAutoLockEvents = false;
        }
    }

    /// <summary>
    /// Sets colours only; visibility and checked state stay as the last ApplyState left them.
    /// </summary>
    internal void ApplyTheme(PelriToPalette palette)
    {
        _palette = palette;
        BackColor = palette.CardBackground;
        PelriToCardHeader.ApplyTitleBand(_titleBand, _headerLine, _body, palette);
        _titleLabel.ForeColor = palette.PrimaryText;
        _bodyLabel.ForeColor = palette.SecondaryText;

        // Primary-text banner across the row, the card tone on the text and a
        // light tone on the dismiss link.
        _restoreHintRow.BackColor = palette.PrimaryText;
        _restoreHintLabel.BackColor = palette.PrimaryText;
        _restoreHintLabel.ForeColor = palette.CardBackground;
        _restoreHintDismiss.BackColor = palette.PrimaryText;
        // Dark palettes reuse SelectedBackground for the dismiss link, and light palettes use a
        // fixed light blue against the PrimaryText banner.
        var dismissInk = palette.IsDark ? palette.SelectedBackground : Color.FromArgb(158, 198, 255);
        _restoreHintDismiss.LinkColor = dismissInk;
        // Giving the active and visited states the same colour keeps the link from changing colour
        // while pressed or after a click.
        _restoreHintDismiss.ActiveLinkColor = dismissInk;
        _restoreHintDismiss.VisitedLinkColor = dismissInk;

        _protectionCheck.ForeColor = palette.PrimaryText;
        _protectionCheck.BackColor = palette.CardBackground;
        _autoLockLabel.ForeColor = palette.PrimaryText;
        _autoLockRow.BackColor = palette.CardBackground;
        _windowsHelloLink.BackColor = palette.CardBackground;
        // The Settings link uses one fixed colour in every palette; only its background follows
        // the palette.
        _windowsHelloLink.LinkColor = Color.FromArgb(86, 112, 181);
        _windowsHelloLink.ActiveLinkColor = _windowsHelloLink.LinkColor;
        _windowsHelloLink.VisitedLinkColor = _windowsHelloLink.LinkColor;

        foreach (var choice in _autoLockChoices)
        {
            choice.ForeColor = palette.PrimaryText;
            choice.BackColor = palette.CardBackground;
        }
    }

    /// <summary>
    /// Creates one radio button tagged with its interval, wires its handler, and registers it both
    /// in the caller's list and in _autoLockRow.
    /// </summary>
    private void AddAutoLockChoice(List<RadioButton> choices, string text, VaultAutoLockInterval interval)
    {
        var choice = new RadioButton
        {
            AutoSize = true,
            Margin = new Padding(0, 0, 18, 0),
            Tag = interval,
            Text = text,
        };
        choice.CheckedChanged += (sender, _) =>
        {
            if (_suppressAutoLockEvents)
                return;
            // Picking a button also unchecks the previously checked one, and both raise
            // CheckedChanged. This filter keeps only the newly checked button, so one user pick
            // raises AutoLockIntervalChosen exactly once.
            if (sender is not RadioButton checkedButton ||
                !checkedButton.Checked ||
                checkedButton.Tag is not VaultAutoLockInterval value)
            {
                return;
            }
            AutoLockIntervalChosen?.Invoke(value);
        };
        choices.Add(choice);
        // Sharing _autoLockRow as parent makes the four buttons one mutually exclusive group,
        // since WinForms groups radio buttons by container.
        _autoLockRow.Controls.Add(choice);
    }

    // The body column while Windows Hello can be offered: both sides of the
    // threat model, the trade named, and the auto-lock named once.
    internal static readonly string RecommendedBodyText =
        "Your vault is already encrypted on disk, so someone who steals this " +
        "computer's files can't read it." + Environment.NewLine + Environment.NewLine +
        "But while you're signed in to Windows, any program running on this PC can " +
        "read your vault — including software you didn't mean to install." +
        Environment.NewLine + Environment.NewLine +
        "Windows Hello changes that. Your vault key gets locked inside this " +
        "computer's security chip, and QuadaLix can only get it back after you prove " +
        "it's you — face, fingerprint, or PIN. A program can't do that on your " +
        "behalf." + Environment.NewLine + Environment.NewLine +
        "It also locks the vault when you step away. You unlock it the same way.";

    // The forced-off body: the same reasons, with the closing sentence in
    // place of the Hello path.
    internal static readonly string CannotWorkBodyText =
        "Your vault is already encrypted on disk, so someone who steals this " +
        "computer's files can't read it." + Environment.NewLine + Environment.NewLine +
        "But while you're signed in to Windows, any program running on this PC can " +
        "read your vault — including software you didn't mean to install." +
        Environment.NewLine + Environment.NewLine +
        CannotWorkClosingText;

    // The ON→OFF confirmation names exactly three consequences of turning
    // Windows Hello off.
    internal static readonly string TurnOffConfirmationText =
        "Turning off Windows Hello means:" + Environment.NewLine +
        "• QuadaLix will no longer ask for your face, fingerprint, or PIN" + Environment.NewLine +
        "• Auto-lock will go away" + Environment.NewLine +
        "• Any program running while you are signed in to Windows can read your vault again" +
        Environment.NewLine + Environment.NewLine +
        "Turn off Windows Hello?";
}
