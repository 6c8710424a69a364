/*
 * Builds a scrollable Windows Forms settings page as a single-column table of seven stacked rows:
 * a title header, four preference cards, and two panels built here for backup/restore and for
 * rebuilding the search index. User actions leave the page in two ways. Button clicks call the
 * delegates passed to the constructor, and card events are raised again through this page's own
 * events. State comes in through the Apply* and Set* methods, which forward to the cards or update
 * the buttons and the search status label. The current palette is stored so that later busy and
 * status updates restyle with the same colors.
 */
using PelriTo.Server.Services;
using PelriTo.Server.Storage;

internal sealed class PelriToSettingsPage : UserControl, IPelriToThemedPage
{
    private readonly TableLayoutPanel _root;
    private readonly Label _titleLabel;
    private readonly Label _descriptionLabel;
    private readonly PelriToHotkeyPreferenceCard _hotkeyCard;
    private readonly QuadaLixStartWithWindowsCard _startWithWindowsCard;
    private readonly PelriToHelloProtectionCard _helloCard;
    private readonly PelriToBackupDestinationCard _backupDestinationCard;
    private readonly Panel _backupPanel;
    private readonly TableLayoutPanel _backupBand;
    private readonly Panel _backupHeaderLine;
    private readonly TableLayoutPanel _backupBody;
    private readonly Label _backupTitleLabel;
    private readonly Label _backupDescriptionLabel;
    private readonly FlowLayoutPanel _buttonRow;
    private readonly Button _backupButton;
    private readonly Button _restoreButton;
    private readonly Panel _searchPanel;
    private readonly TableLayoutPanel _searchBand;
    private readonly Panel _searchHeaderLine;
    private readonly TableLayoutPanel _searchBody;
    private readonly Label _searchTitleLabel;
    private readonly Label _searchDescriptionLabel;
    private readonly Button _rebuildSearchButton;
    private readonly Label _searchStatusLabel;
    /// <summary>
    /// Starts at the enum default None, so the status label shows empty text in the secondary color
    /// until a rebuild begins. It is kept so that ApplyTheme can recolor the label for a new
    /// palette without losing a success or error color.
    /// </summary>
    private SearchRebuildStatus _searchRebuildStatus;

    /// <summary>
    /// These accessors read the live control at each call, not a saved copy. Callers can check what
    /// the page currently shows without reaching into its controls.
    /// </summary>
    internal string BackupButtonText => _backupButton.Text;

    internal string RestoreButtonText => _restoreButton.Text;

    internal bool BackupButtonEnabled => _backupButton.Enabled;

    internal bool RestoreButtonEnabled => _restoreButton.Enabled;

    internal string RebuildSearchButtonText => _rebuildSearchButton.Text;

    internal bool RebuildSearchButtonEnabled => _rebuildSearchButton.Enabled;

    internal string SearchRebuildStatusText => _searchStatusLabel.Text;

    internal Color SearchRebuildStatusColor => _searchStatusLabel.ForeColor;
    internal string HotkeyStateText => _hotkeyCard.StateText;
    internal GlobalHotkeyCombination? SelectedHotkeyCombination => _hotkeyCard.SelectedCombination;
    internal bool SelectedIsDarkTheme => _hotkeyCard.SelectedIsDarkTheme;
    internal string TitleText => _titleLabel.Text;
    internal string BackupCardHeadingText => _backupTitleLabel.Text;

    internal PelriToHelloProtectionCard HelloCard => _helloCard;

    internal PelriToBackupDestinationCard BackupDestinationCard => _backupDestinationCard;

    /// <summary>
    /// Card events are raised again under these names. Each is raised with ?.Invoke, so a card
    /// event with no page subscriber does nothing.
    /// </summary>
    internal event Action<bool>? HelloProtectionToggled;

    internal event Action<VaultAutoLockInterval>? AutoLockIntervalChosen;

    internal event Action? WindowsHelloSettingsRequested;

    internal event Action? RestoreHintDismissed;

    internal event Action? BrowseBackupDestinationRequested;

    internal event Action? ShowRecoveryCodeRequested;

    internal event Action<bool>? DarkThemeChosen;

    internal event Action<bool>? StartWithWindowsChosen;

    /// <summary>
    /// UseMnemonic off makes a label draw "&amp;" literally instead of underlining the next
    /// character, which matters for "Backup &amp; Restore". This holds only if all seven of the
    /// page's own labels have it off and all three cards report the same. The constructor turns it
    /// off for the same seven labels listed here.
    /// </summary>
    internal bool DisplayLabelsRenderAmpersands => new[]
        {
            _titleLabel,
            _descriptionLabel,
            _backupTitleLabel,
            _backupDescriptionLabel,
            _searchTitleLabel,
            _searchDescriptionLabel,
            _searchStatusLabel,
        }.All(label => !label.UseMnemonic)
        && _helloCard.DisplayLabelsRenderAmpersands
        && _backupDestinationCard.DisplayLabelsRenderAmpersands
        && !_startWithWindowsCard.StartWithWindowsUsesMnemonic;

    /// <summary>
    /// The order matches rows 1 to 6 of _root; the header in row 0 is left out. If the Controls.Add
    /// order in the constructor changes, this list must change with it.
    /// </summary>
    internal IReadOnlyList<Control> CardsInOrder => [_hotkeyCard, _startWithWindowsCard, _helloCard, _backupDestinationCard, _backupPanel, _searchPanel];

    internal string StartWithWindowsText => _startWithWindowsCard.StartWithWindowsText;

    internal bool StartWithWindowsChecked => _startWithWindowsCard.StartWithWindowsChecked;

    /// <summary>
    /// These one-line members hand state straight to the hotkey and start-with-Windows cards. The
    /// page keeps no copy of that state.
    /// </summary>
    internal void ApplyStartWithWindows(bool startWithWindows) => _startWithWindowsCard.ApplyStartWithWindows(startWithWindows);
    internal void ApplyHotkeyState(GlobalHotkeyState state) => _hotkeyCard.ApplyState(state);
    internal void ShowHotkeyRefusal(GlobalHotkeyCombination refused, GlobalHotkeyState state) => _hotkeyCard.ShowRefusal(refused, state);
    internal void PerformThemeChoiceClick(bool isDark) => _hotkeyCard.PerformThemeChoiceClick(isDark);

    /// <summary>
    /// The palette begins as Light and is replaced only in ApplyTheme. The Set*Busy methods and the
    /// status coloring read it, so they keep matching the last theme applied.
    /// </summary>
    private PelriToPalette _palette = PelriToPalette.Light;

    /// <summary>
    /// The three Action delegates run on button clicks. chooseHotkeyAction receives the combination
    /// picked in the hotkey card, or null.
    /// </summary>
    public PelriToSettingsPage(
        Action backupAction,
        Action restoreAction,
        Action rebuildSearchAction,
        Action<GlobalHotkeyCombination?> chooseHotkeyAction)
    {
        // This throws before any control is built. The hotkey lambda below captures the delegate
        // and calls it without a null check.
        ArgumentNullException.ThrowIfNull(chooseHotkeyAction);
        Dock = DockStyle.Fill;
        Margin = new Padding(0);
        Padding = PelriToSpacing.Page;
        // _root is docked Top and sizes itself to its content. Together with AutoScroll, the page
        // shows a scrollbar once the seven rows are taller than the visible area.
        AutoScroll = true;

        _titleLabel = new Label
        {
            AutoSize = true,
            Font = new Font("Segoe UI Semibold", 15F, FontStyle.Bold, GraphicsUnit.Point),
            Text = "Settings",
            Margin = new Padding(0, 0, 0, PelriToSpacing.XS)
        };

        _descriptionLabel = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(760, 0),
            Font = new Font("Segoe UI", 9.5F, FontStyle.Regular, GraphicsUnit.Point),
            Text = "Shortcuts, sign-in protection, and maintenance for this computer.",
            Margin = new Padding(0, 0, 0, PelriToSpacing.MD)
        };

        _hotkeyCard = new PelriToHotkeyPreferenceCard();
        // The lambdas read the page's event fields when the card fires, not when they are wired.
        // Handlers added to this page after construction are therefore still reached.
        _hotkeyCard.CombinationChosen += combination => chooseHotkeyAction(combination);
        _hotkeyCard.DarkThemeChosen += isDark => DarkThemeChosen?.Invoke(isDark);

        _startWithWindowsCard = new QuadaLixStartWithWindowsCard();
        _startWithWindowsCard.StartWithWindowsChosen += enabled => StartWithWindowsChosen?.Invoke(enabled);

        _helloCard = new PelriToHelloProtectionCard();
        _helloCard.HelloProtectionToggled += enable => HelloProtectionToggled?.Invoke(enable);
        _helloCard.AutoLockIntervalChosen += interval => AutoLockIntervalChosen?.Invoke(interval);
        _helloCard.WindowsHelloSettingsRequested += () => WindowsHelloSettingsRequested?.Invoke();
        _helloCard.RestoreHintDismissed += () => RestoreHintDismissed?.Invoke();

        _backupDestinationCard = new PelriToBackupDestinationCard();
        _backupDestinationCard.BrowseRequested += () => BrowseBackupDestinationRequested?.Invoke();
        _backupDestinationCard.ShowRecoveryCodeRequested += () => ShowRecoveryCodeRequested?.Invoke();

        _backupTitleLabel = new Label
        {
            AutoSize = true,
            Font = new Font("Segoe UI Semibold", 11F, FontStyle.Bold, GraphicsUnit.Point),
            Text = "Backup & Restore",
            Margin = new Padding(0)
        };

        _backupDescriptionLabel = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(720, 0),
            Text = "Create a portable backup encrypted with your recovery code, or replace this vault from an existing QuadaLix backup.",
            Margin = new Padding(0, 0, 0, PelriToSpacing.SM)
        };

        // The sender and event arguments are discarded. Each click simply calls the matching
        // constructor action.
        _backupButton = CreateButton("Backup", (_, _) => backupAction());
        _restoreButton = CreateButton("Restore", (_, _) => restoreAction());

        // WrapContents lets Restore move below Backup when the row is too narrow to hold both
        // buttons side by side.
        _buttonRow = new FlowLayoutPanel
        {
            AutoSize = true,
            Dock = DockStyle.Top,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true,
            Margin = new Padding(0),
            Padding = new Padding(0)
        };
        _buttonRow.Controls.Add(_backupButton);
        _buttonRow.Controls.Add(_restoreButton);

        // There are two auto-sized rows: the description in row 0 and the button row in row 1.
        _backupBody = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 1,
            RowCount = 2,
            Margin = new Padding(0),
            Padding = PelriToCardHeader.TitleBodyPadding(PelriToSpacing.MD)
        };
        _backupBody.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _backupBody.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _backupBody.Controls.Add(_backupDescriptionLabel, 0, 0);
        _backupBody.Controls.Add(_buttonRow, 0, 1);

        // The band, line and body are kept in fields because ApplyTheme passes the same three
        // objects to ApplyTitleBand on every theme change.
        _backupBand = PelriToCardHeader.CreateTitleBand(_backupTitleLabel, PelriToSpacing.MD);
        _backupHeaderLine = PelriToCardHeader.CreateHeaderLine();
        _backupPanel = new Panel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            Margin = new Padding(0),
            Padding = new Padding(0),
            BorderStyle = BorderStyle.FixedSingle
        };
        // The panel has a border and holds only the composed title stack. Its background is set to
        // the card color in ApplyTheme.
        _backupPanel.Controls.Add(PelriToCardHeader.CreateTitleStack(_backupBand, _backupHeaderLine, _backupBody, presentOnly: false));

        _searchTitleLabel = new Label
        {
            AutoSize = true,
            Font = new Font("Segoe UI Semibold", 11F, FontStyle.Bold, GraphicsUnit.Point),
            Text = "Search Index",
            Margin = new Padding(0)
        };

        _searchDescriptionLabel = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(720, 0),
            Text = "Rebuild the encrypted search index for People, Notes, Tasks, Meetings, Computers, and Accounts.",
            Margin = new Padding(0, 0, 0, PelriToSpacing.SM)
        };

        _rebuildSearchButton = CreateButton("Rebuild Search Index", (_, _) => rebuildSearchAction());
        _searchStatusLabel = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(720, 0),
            Text = string.Empty,
            Margin = new Padding(0, PelriToSpacing.XS, 0, 0)
        };

        // There are three auto-sized rows: the description, the rebuild button, and the status
        // label, which starts empty.
        _searchBody = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 1,
            RowCount = 3,
            Margin = new Padding(0),
            Padding = PelriToCardHeader.TitleBodyPadding(PelriToSpacing.MD)
        };
        _searchBody.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _searchBody.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _searchBody.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _searchBody.Controls.Add(_searchDescriptionLabel, 0, 0);
        _searchBody.Controls.Add(_rebuildSearchButton, 0, 1);
        _searchBody.Controls.Add(_searchStatusLabel, 0, 2);

        _searchBand = PelriToCardHeader.CreateTitleBand(_searchTitleLabel, PelriToSpacing.MD);
        _searchHeaderLine = PelriToCardHeader.CreateHeaderLine();
        // Unlike the backup panel, this panel has a top margin of SM, which spaces it below the
        // backup card.
        _searchPanel = new Panel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            Margin = new Padding(0, PelriToSpacing.SM, 0, 0),
            Padding = new Padding(0),
            BorderStyle = BorderStyle.FixedSingle
        };
        _searchPanel.Controls.Add(PelriToCardHeader.CreateTitleStack(_searchBand, _searchHeaderLine, _searchBody, presentOnly: false));

        // RowCount 7, the loop bound, and the seven Controls.Add calls below must agree. Adding a
        // card means changing all three, and CardsInOrder too.
        _root = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 1,
            RowCount = 7,
            Margin = new Padding(0),
            Padding = new Padding(0)
        };
        for (var index = 0; index < 7; index++)
        {
            _root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        }

        foreach (var label in new[]
        {
            _titleLabel,
            _descriptionLabel,
            _backupTitleLabel,
            _backupDescriptionLabel,
            _searchTitleLabel,
            _searchDescriptionLabel,
            _searchStatusLabel,
        })
        {
            // Without this, the "&" in "Backup & Restore" would be treated as a mnemonic prefix
            // and would not be drawn. DisplayLabelsRenderAmpersands checks this same set of
            // labels.
            label.UseMnemonic = false;
        }

        var header = PelriToPageLayout.CreateTitleStack(_titleLabel, _descriptionLabel);

        _root.Controls.Add(header, 0, 0);
        _root.Controls.Add(_hotkeyCard, 0, 1);
        _root.Controls.Add(_startWithWindowsCard, 0, 2);
        _root.Controls.Add(_helloCard, 0, 3);
        _root.Controls.Add(_backupDestinationCard, 0, 4);
        _root.Controls.Add(_backupPanel, 0, 5);
        _root.Controls.Add(_searchPanel, 0, 6);

        Controls.Add(_root);
        // _palette is already Light, so this call mainly sets the starting colors on every control
        // and card.
        ApplyTheme(PelriToPalette.Light);
    }

    /// <summary>
    /// Disabling the button stops repeat clicks while a backup runs. ApplyAction runs afterwards
    /// with the stored palette, so the button is styled again after its Enabled and Text change.
    /// </summary>
    internal void SetBackupBusy(bool isBusy)
    {
        _backupButton.Enabled = !isBusy;
        _backupButton.Text = isBusy ? "Backing Up..." : "Backup";
        PelriToButtonTheme.ApplyAction(_backupButton, _palette, isPrimary: true);
    }

    internal void SetRestoreBusy(bool isBusy)
    {
        _restoreButton.Enabled = !isBusy;
        _restoreButton.Text = isBusy ? "Preparing Restore..." : "Restore";
        PelriToButtonTheme.ApplyAction(_restoreButton, _palette, isPrimary: false);
    }

    /// <summary>
    /// Passing false only re-enables the button. The status label keeps "Rebuilding the search
    /// index..." until SetSearchRebuildResult replaces it. For example, SetSearchRebuildBusy(true)
    /// shows the busy text in secondary color, and then SetSearchRebuildResult(false) shows the
    /// failure text in the palette's Error color.
    /// </summary>
    internal void SetSearchRebuildBusy(bool isBusy)
    {
        _rebuildSearchButton.Enabled = !isBusy;
        if (isBusy)
        {
            SetSearchRebuildStatus(SearchRebuildStatus.Busy);
        }

        PelriToButtonTheme.ApplyAction(_rebuildSearchButton, _palette, isPrimary: false);
    }

    /// <summary>
    /// This maps the bool onto Succeeded or Failed. Text and color are set together through
    /// SetSearchRebuildStatus.
    /// </summary>
    internal void SetSearchRebuildResult(bool succeeded)
    {
        SetSearchRebuildStatus(succeeded ? SearchRebuildStatus.Succeeded : SearchRebuildStatus.Failed);
    }
    internal void ApplyBackupDestination(string path) => _backupDestinationCard.ApplyPath(path);
    internal void ApplyVaultReady(bool ready) => _backupDestinationCard.ApplyVaultReady(ready);
    /// <summary>
    /// showRestoreHint defaults to false. Callers that omit it pass false to the Hello card.
    /// </summary>
    internal void ApplyHelloState(HelloAvailabilityState availability, bool envelopeIsHello, VaultAutoLockInterval interval, bool showRestoreHint = false)
        => _helloCard.ApplyState(availability, envelopeIsHello, interval, showRestoreHint: showRestoreHint);

    /// <summary>
    /// _palette is assigned first because ApplySearchRebuildStatusTheme and later busy updates read
    /// the field rather than the argument. Moving the assignment down would color the status label
    /// with the old palette.
    /// </summary>
    public void ApplyTheme(PelriToPalette palette)
    {
        _palette = palette;
        BackColor = palette.PageBackground;
        _root.BackColor = palette.PageBackground;
        _titleLabel.ForeColor = palette.PrimaryText;
        _descriptionLabel.ForeColor = palette.SecondaryText;
        _hotkeyCard.ApplyTheme(palette);
        _startWithWindowsCard.ApplyTheme(palette);
        _helloCard.ApplyTheme(palette);
        _backupDestinationCard.ApplyTheme(palette);
        _backupPanel.BackColor = palette.CardBackground;
        PelriToCardHeader.ApplyTitleBand(_backupBand, _backupHeaderLine, _backupBody, palette);
        _backupTitleLabel.ForeColor = palette.PrimaryText;
        _backupDescriptionLabel.ForeColor = palette.SecondaryText;
        _buttonRow.BackColor = palette.CardBackground;
        _searchPanel.BackColor = palette.CardBackground;
        PelriToCardHeader.ApplyTitleBand(_searchBand, _searchHeaderLine, _searchBody, palette);
        _searchTitleLabel.ForeColor = palette.PrimaryText;
        _searchDescriptionLabel.ForeColor = palette.SecondaryText;
        // This recolors the status label for the current rebuild status, so a shown success or
        // failure keeps its meaning under the new palette.
        ApplySearchRebuildStatusTheme();
        PelriToButtonTheme.ApplyAction(_backupButton, palette, isPrimary: true);
        PelriToButtonTheme.ApplyAction(_restoreButton, palette, isPrimary: false);
        PelriToButtonTheme.ApplyAction(_rebuildSearchButton, palette, isPrimary: false);
    }

    /// <summary>
    /// None, or any value not named here, gives empty text. The color is then refreshed so text and
    /// color always reflect the same status.
    /// </summary>
    private void SetSearchRebuildStatus(SearchRebuildStatus status)
    {
        _searchRebuildStatus = status;
        _searchStatusLabel.Text = status switch
        {
            SearchRebuildStatus.Busy => "Rebuilding the search index...",
            SearchRebuildStatus.Succeeded => "Search index rebuilt.",
            SearchRebuildStatus.Failed => "The search index could not be rebuilt. No partial rebuild was committed.",
            _ => string.Empty
        };
        ApplySearchRebuildStatusTheme();
    }

    /// <summary>
    /// Only Succeeded and Failed get a distinct color. Busy and None both use SecondaryText from
    /// the stored palette.
    /// </summary>
    private void ApplySearchRebuildStatusTheme()
    {
        _searchStatusLabel.ForeColor = _searchRebuildStatus switch
        {
            SearchRebuildStatus.Succeeded => _palette.Success,
            SearchRebuildStatus.Failed => _palette.Error,
            _ => _palette.SecondaryText
        };
    }

    /// <summary>
    /// All three page buttons come from here with the same flat style, a border width of 1, and an
    /// 8-pixel right margin that spaces the two buttons in the backup row.
    /// </summary>
    private static Button CreateButton(string text, EventHandler onClick)
    {
        var button = new Button
        {
            AutoSize = true,
            Text = text,
            Height = 32,
            Padding = new Padding(10, 3, 10, 3),
            FlatStyle = FlatStyle.Flat,
            Margin = new Padding(0, 0, 8, 0),
            TabStop = true
        };
        button.FlatAppearance.BorderSize = 1;
        button.Click += onClick;
        return button;
    }

    /// <summary>
    /// None is 0, the default value, so the status field starts as None without any assignment.
    /// </summary>
    private enum SearchRebuildStatus
    {
        None = 0,
        Busy = 1,
        Succeeded = 2,
        Failed = 3,
    }
}
