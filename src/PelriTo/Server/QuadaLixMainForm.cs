/*
 * Holds the main window and the state used to reopen the last page and record. PelriToResumeState
 * hands each remembered record id out at most once per destination. The form builds the shell plus
 * setup and lock surfaces, and SyncSurfaces picks which one shows from VaultSetupActive and
 * VaultLockedActive, with setup winning over lock. User actions leave the form as events for the
 * tray context. The form saves resume state on hide, close and vault health updates.
 */
using Microsoft.Extensions.Logging;
using PelriTo.Server.Logging;
using PelriTo.Server.Models;
using PelriTo.Server.Services;
using PelriTo.Server.Services.Integrity;
using PelriTo.Server.Services.Phone;
using PelriTo.Server.Services.Vault;
using PelriTo.Server.Update;
using PelriTo.Server.Shell;

namespace PelriTo.Server;
/// <summary>
/// Remembered page and per-page record ids, built from preferences by FromPreferences.
/// </summary>
internal sealed class PelriToResumeState
{
    private readonly IReadOnlyDictionary<PelriToDestination, long> _records;
    /// <summary>
    /// Destinations whose record has already been handed out; this makes TakeRecordToRestore
    /// one-shot per destination.
    /// </summary>
    private readonly HashSet<PelriToDestination> _restored = new();

    internal PelriToResumeState(
        PelriToDestination? rememberedDestination,
        IReadOnlyDictionary<PelriToDestination, long> rememberedRecords)
    {
        RememberedDestination = rememberedDestination;
        _records = rememberedRecords;
    }

    internal static PelriToResumeState FromPreferences(PelriToPreferences preferences) => new(
        preferences.LastDestination,
        preferences.SelectedRecordsOrEmpty);

    internal PelriToDestination? RememberedDestination { get; }

    /// <summary>
    /// Example: with {Notes: 42}, the first call for Notes returns 42 and a second returns null. A
    /// first call for Tasks returns null yet still marks Tasks as taken.
    /// </summary>
    internal long? TakeRecordToRestore(PelriToDestination destination)
    {
        if (!_restored.Add(destination))
            return null;
        return _records.TryGetValue(destination, out long recordId) ? recordId : null;
    }

    /// <summary>
    /// The six destinations that can hold a remembered record, in this fixed order.
    /// </summary>
    internal static IReadOnlyList<PelriToDestination> RecordDestinations { get; } =
        [
            PelriToDestination.Notes,
            PelriToDestination.People,
            PelriToDestination.Meetings,
            PelriToDestination.Tasks,
            PelriToDestination.Computers,
            PelriToDestination.Accounts
        ];
}

/// <summary>
/// The QuadaLix window. It shows one of three surfaces: first-run setup (Create or Restore, Windows Hello,
/// the backup folder), the lock screen, or the shell with the pages. Closing it hides it to the tray until
/// <see cref="EnableExit"/>. The tray context drives it through the events and methods below.
/// </summary>
internal sealed class QuadaLixMainForm : Form
{
    private const string ProductTitle = "QuadaLix";

    private readonly PelriToMainShell _shell;
    /// <summary>
    /// Null when no licence session is given; the buy pill, dialog and reminder are then never
    /// shown.
    /// </summary>
    private readonly SelvaVelLicenseSession? _license;
    private readonly FlowLayoutPanel _chrome;
    private readonly Button _buyPill;
    private readonly TableLayoutPanel _setupSurface;
    private readonly Label _setupTitleLabel;
    private readonly Label _setupBodyLabel;
    private readonly FlowLayoutPanel _setupForkRow;
    private readonly Button _setupCreateButton;
    private readonly Button _setupRestoreButton;
    private readonly CheckBox _setupHelloCheck;
    private readonly PelriToBackupDestinationCard _setupDestinationCard;
    private readonly Button _setupContinueButton;
    private readonly Label _setupBusyLabel;
    private readonly TableLayoutPanel _lockSurface;
    private readonly Label _lockTitleLabel;
    private readonly Label _lockBodyLabel;
    private readonly Button _unlockButton;
    private readonly FlowLayoutPanel _lockActions;
    private readonly Button _lockRestoreButton;
    private readonly Button _lockHelpButton;
    private readonly Button _lockQuitButton;
    private readonly Label _unlockStatusLabel;
    private PelriToPalette _palette = PelriToPalette.Light;
    /// <summary>
    /// The current setup step. It decides which setup controls ShowSetupStep shows and what
    /// Continue raises.
    /// </summary>
    private SetupStep _setupStep = SetupStep.Fork;
    /// <summary>
    /// Starts at CannotWork, so the Hello checkbox stays hidden and unusable until ShowSetupHello
    /// supplies real availability.
    /// </summary>
    private HelloAvailabilityState _setupHelloAvailability = HelloAvailabilityState.CannotWork;
    /// <summary>
    /// True when the last unlock attempt left an error message. It picks the error colour for the
    /// status label, also after a theme change.
    /// </summary>
    private bool _unlockFailed;
    /// <summary>
    /// Set only by EnableExit; until then a user close only hides the window.
    /// </summary>
    private bool _exitEnabled;

    internal QuadaLixMainForm(
        Action backupAction,
        Action restoreAction,
        Action rebuildSearchAction,
        IPersonService personService,
        INoteService noteService,
        IVaultTaskService taskService,
        IMeetingService meetingService,
        IComputerService computerService,
        IAccountService accountService,
        IAccountSecretService accountSecretService,
        IVaultSearchService searchService,
        AccountSecretCopyController copySecret,
        Action<GlobalHotkeyCombination?> chooseHotkeyAction,
        Action<string?> showTips,
        Action<bool> toggleHelloProtection,
        Action<VaultAutoLockInterval> chooseAutoLock,
        Action browseBackupDestination,
        Action showStoredRecoveryCode,
        Action openWindowsHelloSettings,
        Action refreshSettingsCards,
        ILogger logger,
        PelriToResumeState resumeState,
        Action<PelriToDestination?, IReadOnlyDictionary<PelriToDestination, long>> saveResumeState,
        SelvaVelLicenseSession? license = null)
    {
        _license = license;
        Text = ProductTitle;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(1120, 720);
        MinimumSize = new Size(900, 600);
        Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
        // KeyPreview lets the form see key presses before the focused control does.
        KeyPreview = true;

        _shell = new PelriToMainShell(
            backupAction, restoreAction, rebuildSearchAction,
            personService, noteService, taskService, meetingService, computerService, accountService, accountSecretService, searchService,
            copySecret, chooseHotkeyAction, refreshSettingsCards, logger, resumeState, saveResumeState);
        // Shell and Settings events are forwarded, or wired straight to the callbacks passed in,
        // so the form acts on none of them itself.
        _shell.LockRequested += () => LockVaultRequested?.Invoke();
        var settings = _shell.SettingsPage;
        settings.HelloProtectionToggled += toggleHelloProtection;
        settings.AutoLockIntervalChosen += chooseAutoLock;
        settings.BrowseBackupDestinationRequested += browseBackupDestination;
        settings.ShowRecoveryCodeRequested += showStoredRecoveryCode;
        settings.WindowsHelloSettingsRequested += openWindowsHelloSettings;
        settings.RestoreHintDismissed += () => RestoreHintDismissed?.Invoke();
        settings.StartWithWindowsChosen += enabled => StartWithWindowsChosen?.Invoke(enabled);
        // The Settings choice overrides the Windows app theme until that theme changes.
        settings.DarkThemeChosen += ApplyTheme;

        _buyPill = new Button
        {
            AutoSize = true,
            Text = SelvaVelLicenseInfo.BuyCaption,
            FlatStyle = FlatStyle.Flat,
            BackColor = SelvaVelLicenseInfo.BuyFill,
            ForeColor = SelvaVelLicenseInfo.BuyText,
            Margin = new Padding(0, PelriToSpacing.XS, PelriToSpacing.SM, PelriToSpacing.XS),
            Padding = new Padding(10, 0, 10, 0)
        };
        _buyPill.FlatAppearance.BorderColor = SelvaVelLicenseInfo.BuyFill;
        _buyPill.Click += (_, _) => ShowLicenseDialog();
        new ToolTip().SetToolTip(_buyPill, SelvaVelLicenseInfo.BuyToolTip);
        _chrome = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Margin = new Padding(0) };
        _chrome.Controls.Add(_buyPill);

        _setupTitleLabel = CreateHeading("Set up QuadaLix");
        _setupBodyLabel = CreateBody();
        _setupCreateButton = PelriToPageLayout.CreateButton("&Create a new vault", (_, _) => SetupCreateChosen?.Invoke());
        _setupRestoreButton = PelriToPageLayout.CreateButton("&Restore from a backup", (_, _) => SetupRestoreChosen?.Invoke());
        _setupForkRow = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Margin = new Padding(0, 0, 0, PelriToSpacing.MD) };
        _setupForkRow.Controls.Add(_setupCreateButton);
        _setupForkRow.Controls.Add(_setupRestoreButton);
        _setupHelloCheck = new CheckBox { AutoSize = true, Text = PelriToHelloProtectionCard.ProtectionCheckboxText, Margin = new Padding(0, 0, 0, PelriToSpacing.MD) };
        _setupDestinationCard = new PelriToBackupDestinationCard { Margin = new Padding(0, 0, 0, PelriToSpacing.MD) };
        // This destination card runs in setup mode and is separate from the Settings page's card;
        // ApplyBackupDestination updates both.
        _setupDestinationCard.ApplySetupMode(true);
        _setupDestinationCard.BrowseRequested += () => SetupBrowseBackupDestinationRequested?.Invoke();
        // What Continue does depends on _setupStep; see ContinueSetupStep.
        _setupContinueButton = PelriToPageLayout.CreateButton("C&ontinue", (_, _) => ContinueSetupStep());
        _setupBusyLabel = CreateBody();
        _setupSurface = CreateSurface(_setupTitleLabel, _setupBodyLabel, _setupForkRow, _setupHelloCheck, _setupDestinationCard, _setupContinueButton, _setupBusyLabel);

        _lockTitleLabel = CreateHeading("QuadaLix is locked");
        _lockBodyLabel = CreateBody();
        _lockBodyLabel.Text = "Your vault is locked. Unlock it with Windows Hello to continue.";
        _unlockButton = PelriToPageLayout.CreateButton("&Unlock with Windows Hello", (_, _) => UnlockUnlockChosen?.Invoke());
        _unlockButton.Margin = new Padding(0, 0, 0, PelriToSpacing.MD);
        _lockRestoreButton = PelriToPageLayout.CreateButton("&Restore", (_, _) => UnlockRestoreChosen?.Invoke());
        _lockHelpButton = PelriToPageLayout.CreateButton("&Help", (_, _) => UnlockHelpChosen?.Invoke());
        _lockQuitButton = PelriToPageLayout.CreateButton("&Quit", (_, _) => UnlockQuitChosen?.Invoke());
        _lockActions = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Margin = new Padding(0, 0, 0, PelriToSpacing.MD) };
        _lockActions.Controls.AddRange([_lockRestoreButton, _lockHelpButton, _lockQuitButton]);
        _unlockStatusLabel = CreateBody();
        _lockSurface = CreateSurface(_lockTitleLabel, _lockBodyLabel, _unlockButton, _lockActions, _unlockStatusLabel);

        // Docking runs from the last control added: the chrome strip takes the top, a surface the rest.
        Controls.Add(_shell);
        Controls.Add(_setupSurface);
        Controls.Add(_lockSurface);
        Controls.Add(_chrome);
        // The window is not yet visible here, so SyncSurfaces only sets visibility and queues no
        // page load. The light palette is applied last, to every surface.
        ApplyLicenseState();
        SyncSurfaces();
        ApplyTheme(false);
    }

    internal event Action? SetupRestoreChosen;

    internal event Action? SetupCreateChosen;

    internal event Action<bool>? SetupHelloContinueRequested;

    internal event Action? SetupBrowseBackupDestinationRequested;

    internal event Action? SetupPathContinueRequested;

    internal event Action? UnlockUnlockChosen;

    internal event Action? UnlockRestoreChosen;

    internal event Action? UnlockHelpChosen;

    internal event Action? UnlockQuitChosen;

    internal event Action? LockVaultRequested;

    internal event Action? RestoreHintDismissed;

    internal event Action<bool>? StartWithWindowsChosen;

    internal bool VaultSetupActive { get; private set; }

    internal bool VaultLockedActive { get; private set; }

    /// <summary>The window that parents the Windows Hello prompt raised from Settings or setup.</summary>
    internal nint SettingsPromptHandle => Handle;

    internal PelriToMainShell Shell => _shell;

    /// <summary>
    /// The shell counts as active only when neither setup nor lock is.
    /// </summary>
    private bool ShellActive => !VaultSetupActive && !VaultLockedActive;

    internal void ApplyBackupDestination(string path)
    {
        _shell.SettingsPage.ApplyBackupDestination(path);
        // The Settings card and the setup card both show the same path.
        _setupDestinationCard.ApplyPath(path);
    }

    internal void ApplyHelloState(HelloAvailabilityState availability, bool envelopeIsHello, VaultAutoLockInterval interval, bool showRestoreHint)
    {
        _shell.ApplyHelloProtection(envelopeIsHello);
        _shell.SettingsPage.ApplyHelloState(availability, envelopeIsHello, interval, showRestoreHint);
    }

    internal void ApplyHotkeyState(GlobalHotkeyState state) => _shell.SettingsPage.ApplyHotkeyState(state);

    internal void ApplyStartupHotkeyState(GlobalHotkeyState state) => _shell.SettingsPage.ApplyHotkeyState(state);

    internal void ShowHotkeyRefusal(GlobalHotkeyCombination refused, GlobalHotkeyState current) => _shell.SettingsPage.ShowHotkeyRefusal(refused, current);

    internal void ApplyStartWithWindows(bool startWithWindows) => _shell.SettingsPage.ApplyStartWithWindows(startWithWindows);

    internal void SetBackupBusy(bool busy) => _shell.SettingsPage.SetBackupBusy(busy);

    internal void SetRestoreBusy(bool busy) => _shell.SettingsPage.SetRestoreBusy(busy);

    internal void SetSearchRebuildBusy(bool busy) => _shell.SettingsPage.SetSearchRebuildBusy(busy);

    internal void SetSearchRebuildResult(bool success) => _shell.SettingsPage.SetSearchRebuildResult(success);

    /// <summary>Switches every surface, page and the search panel to the light or the dark palette.</summary>
    internal void ApplyTheme(bool isDarkThemeEnabled)
    {
        _palette = isDarkThemeEnabled ? PelriToPalette.Dark : PelriToPalette.Light;
        BackColor = _palette.PageBackground;
        _chrome.BackColor = _palette.PageBackground;
        foreach (var surface in new[] { _setupSurface, _lockSurface })
        {
            surface.BackColor = _palette.PageBackground;
        }

        foreach (var label in new[] { _setupTitleLabel, _lockTitleLabel })
        {
            label.ForeColor = _palette.PrimaryText;
        }

        foreach (var label in new[] { _setupBodyLabel, _setupBusyLabel, _lockBodyLabel })
        {
            label.ForeColor = _palette.SecondaryText;
        }

        _setupHelloCheck.ForeColor = _palette.PrimaryText;
        _unlockStatusLabel.ForeColor = _unlockFailed ? _palette.Error : _palette.SecondaryText;
        PelriToButtonTheme.ApplyAction(_setupCreateButton, _palette, isPrimary: true);
        PelriToButtonTheme.ApplyAction(_setupRestoreButton, _palette, isPrimary: false);
        PelriToButtonTheme.ApplyAction(_setupContinueButton, _palette, isPrimary: true);
        PelriToButtonTheme.ApplyDoorUnlock(_unlockButton, _palette);
        foreach (var button in new[] { _lockRestoreButton, _lockHelpButton, _lockQuitButton })
        {
            PelriToButtonTheme.ApplyQuietAction(button, _palette);
        }

        _setupDestinationCard.ApplyTheme(_palette);
        _shell.ApplyTheme(_palette);
        PelriToTheme.ApplyImmersiveTitleBar(this);
    }

    internal void ApplyVaultHealth(VaultHealthSnapshot snapshot)
    {
        _shell.ApplyVaultHealth(snapshot);
        // Each health update also saves the resume state.
        _shell.SaveResumeState();
    }

    /// <summary>
    /// Forwards to the accounts page; nothing else is cleared here.
    /// </summary>
    internal void ClearRevealedSecretsForLock() => _shell.AccountsPage.ClearRevealedSecrets();

    /// <summary>From now on closing the window closes it instead of hiding it to the tray.</summary>
    internal void EnableExit() => _exitEnabled = true;

    /// <summary>Creates the window handle without showing the window, so the tray can marshal to it.</summary>
    internal void EnsureHiddenTrayHandle() => _ = Handle;

    internal void RestoreFromTray()
    {
        // Shows a hidden window, restores a minimized one, then brings it forward and activates
        // it.
        if (!Visible)
        {
            Show();
        }

        if (WindowState == FormWindowState.Minimized)
        {
            WindowState = FormWindowState.Normal;
        }

        BringToFront();
        Activate();
    }

    internal void EnterVaultSetup()
    {
        VaultSetupActive = true;
        SyncSurfaces();
    }

    internal void ExitVaultSetup()
    {
        VaultSetupActive = false;
        SyncSurfaces();
    }

    internal void EnterVaultLocked()
    {
        VaultLockedActive = true;
        // Resets the lock screen to idle with no message before it appears, so an earlier error is
        // not shown.
        SetUnlockBusy(false);
        SyncSurfaces();
    }

    internal void ExitVaultLocked()
    {
        VaultLockedActive = false;
        SyncSurfaces();
    }

    /// <summary>Setup, first step: create a new vault or restore one from a backup.</summary>
    internal void ShowSetupFork()
    {
        _setupStep = SetupStep.Fork;
        _setupBodyLabel.Text = "QuadaLix keeps your notes, people, meetings, tasks, computers and accounts in an encrypted vault on this computer." +
            Environment.NewLine + Environment.NewLine + "Create a new vault, or restore one from a QuadaLix backup and its recovery code.";
        ShowSetupStep();
    }

    /// <summary>Setup, second step: whether Windows Hello protects the vault key.</summary>
    internal void ShowSetupHello(HelloAvailabilityState availability, bool helloAlreadyOn)
    {
        _setupStep = SetupStep.Hello;
        _setupBodyLabel.Text = availability == HelloAvailabilityState.CannotWork
            ? PelriToHelloProtectionCard.CannotWorkBodyText
            : PelriToHelloProtectionCard.RecommendedBodyText;
        _setupHelloAvailability = availability;
        // Pre-checked only when Hello is already on and usable now. For example, Hello on but not
        // usable now gives an unchecked box.
        _setupHelloCheck.Checked = helloAlreadyOn && availability == HelloAvailabilityState.UsableNow;
        ShowSetupStep();
    }

    /// <summary>Setup, last step: the backup folder, where the first backup is written on Continue.</summary>
    internal void ShowSetupBackupPath(string destination)
    {
        _setupStep = SetupStep.BackupPath;
        _setupDestinationCard.ApplyPath(destination);
        _setupBodyLabel.Text = "QuadaLix writes an encrypted backup of your vault to this folder now, and again each day. Keep your recovery code: it opens these backups.";
        ShowSetupStep();
    }

    internal void SetSetupBusy(bool busy, string? message = null)
    {
        _setupForkRow.Enabled = !busy;
        // The checkbox is editable only on the Hello step with availability UsableNow. Under any
        // other availability except CannotWork, ShowSetupStep shows it but it stays disabled.
        _setupHelloCheck.Enabled = !busy && _setupStep == SetupStep.Hello && _setupHelloAvailability == HelloAvailabilityState.UsableNow;
        _setupDestinationCard.Enabled = !busy;
        _setupContinueButton.Enabled = !busy;
        _setupBusyLabel.Text = message ?? string.Empty;
        // The wait cursor covers the whole form while busy.
        UseWaitCursor = busy;
    }

    /// <summary>Busy or not on the lock screen; a message while not busy is the error of the last attempt.</summary>
    internal void SetUnlockBusy(bool busy, string? message = null)
    {
        _unlockButton.Enabled = !busy;
        _lockActions.Enabled = !busy;
        // An error counts only when not busy. SetUnlockBusy(true, "...") keeps the secondary
        // colour, SetUnlockBusy(false, "...") switches to the error colour, and no message clears
        // it.
        _unlockFailed = !busy && !string.IsNullOrEmpty(message);
        _unlockStatusLabel.Text = message ?? string.Empty;
        _unlockStatusLabel.ForeColor = _unlockFailed ? _palette.Error : _palette.SecondaryText;
        // Reapplied because the unlock button's Enabled state has just changed.
        PelriToButtonTheme.ApplyDoorUnlock(_unlockButton, _palette);
    }

    /// <summary>The licence reminder, at most once a day, when the user opens or unlocks the vault on purpose.</summary>
    internal void OfferLicenseReminderIfUnlocked(bool isLocked)
    {
        // ApplyLicenseState runs only when OfferReminder returns true.
        if (_license is not null && SelvaVelLicenseDialog.OfferReminder(this, _license, ProductTitle, isLocked))
        {
            ApplyLicenseState();
        }
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        if (Visible)
        {
            // Showing the window re-syncs the surfaces, and that is what lets the shell load its
            // page the first time the window appears.
            SyncSurfaces();
        }
        else
        {
            // Hiding, including to the tray, saves where the user was.
            _shell.SaveResumeState();
        }
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only a user close is turned into a hide. Other close reasons, such as Windows shutting
        // down, proceed even before EnableExit.
        if (!_exitEnabled && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
            return;
        }

        // Resume state is saved before the base handler carries on with the close.
        _shell.SaveResumeState();
        base.OnFormClosing(e);
    }

    private void SyncSurfaces()
    {
        _setupSurface.Visible = VaultSetupActive;
        // Setup wins: when both flags are set only the setup surface shows, and the shell needs
        // both flags cleared.
        _lockSurface.Visible = !VaultSetupActive && VaultLockedActive;
        _shell.Visible = ShellActive;
        // The licence strip appears only over the shell, and only when the session asks for the
        // buy pill.
        _chrome.Visible = ShellActive && _license is { ShowBuyPill: true };
        if (ShellActive && Visible)
        {
            // After the tray context's current step, which may still lock the vault it has just set up.
            BeginInvoke(() =>
            {
                // Checked again because the flags may change between queuing and running. The
                // shell's task is not awaited.
                if (ShellActive)
                {
                    _ = _shell.ShowCurrentAsync();
                }
            });
        }
    }

    private void ShowSetupStep()
    {
        _setupForkRow.Visible = _setupStep == SetupStep.Fork;
        _setupHelloCheck.Visible = _setupStep == SetupStep.Hello && _setupHelloAvailability != HelloAvailabilityState.CannotWork;
        _setupDestinationCard.Visible = _setupStep == SetupStep.BackupPath;
        // Continue is hidden on the fork step, where Create and Restore raise their own events.
        _setupContinueButton.Visible = _setupStep != SetupStep.Fork;
        // Each step change re-enables its controls and clears the busy message.
        SetSetupBusy(false);
    }

    private void ContinueSetupStep()
    {
        // On the fork step Continue raises nothing.
        if (_setupStep == SetupStep.Hello)
        {
            // Sends true only when Hello is usable now and ticked; a leftover tick under any other
            // availability sends false.
            SetupHelloContinueRequested?.Invoke(_setupHelloAvailability == HelloAvailabilityState.UsableNow && _setupHelloCheck.Checked);
        }
        else if (_setupStep == SetupStep.BackupPath)
        {
            SetupPathContinueRequested?.Invoke();
        }
    }

    private void ShowLicenseDialog()
    {
        if (_license is null)
        {
            return;
        }

        // After the dialog closes, the session is refreshed and the buy pill's visibility is
        // recomputed.
        SelvaVelLicenseDialog.Open(this, _license, ProductTitle);
        ApplyLicenseState();
    }

    private void ApplyLicenseState()
    {
        // Uses the same visibility rule as SyncSurfaces, applied after refreshing the session.
        _license?.Refresh();
        _chrome.Visible = ShellActive && _license is { ShowBuyPill: true };
    }

    /// <summary>
    /// UseMnemonic is off so an &amp; in the text shows literally.
    /// </summary>
    private static Label CreateHeading(string text) => new()
    {
        AutoSize = true,
        Font = new Font("Segoe UI Semibold", 15F, FontStyle.Bold, GraphicsUnit.Point),
        Text = text,
        UseMnemonic = false,
        Margin = new Padding(0, 0, 0, PelriToSpacing.SM)
    };

    /// <summary>
    /// Width is capped at 640 so long text wraps; a height of 0 leaves it unbounded.
    /// </summary>
    private static Label CreateBody() => new()
    {
        AutoSize = true,
        MaximumSize = new Size(640, 0),
        UseMnemonic = false,
        Margin = new Padding(0, 0, 0, PelriToSpacing.MD)
    };

    /// <summary>
    /// One auto-sized row per control, in the order given, in a single full-width column. The
    /// surface fills the form and scrolls when its content is taller.
    /// </summary>
    private static TableLayoutPanel CreateSurface(params Control[] rows)
    {
        var surface = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            ColumnCount = 1,
            RowCount = rows.Length,
            Padding = new Padding(96, 72, 96, 24)
        };
        surface.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        foreach (var row in rows)
        {
            surface.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            surface.Controls.Add(row);
        }

        return surface;
    }

    /// <summary>
    /// ShowSetupFork, ShowSetupHello and ShowSetupBackupPath each set one of these steps.
    /// </summary>
    private enum SetupStep
    {
        Fork,
        Hello,
        BackupPath
    }
}
