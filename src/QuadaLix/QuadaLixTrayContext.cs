/*
 * Runs the tray-resident app. It builds the key, database, recovery-code, backup and record
 * services, the main form, the tray icon and the hotkey, then routes form events, tray commands
 * and Windows lock and sleep events into vault setup, unlock and lock, Hello wrapping, backup,
 * restore and search rebuild. A 3-second timer drives the daily automatic backup, the idle
 * auto-lock and a refresh that pushes theme and vault health to the form and the tray tooltip.
 * Shared state includes the preferences record, which is replaced and saved on each change, and
 * busy flags that keep each long operation single. `_isExiting` is checked by nearly every handler
 * before it touches the form. Restore runs in two phases: the backup is validated and staged while
 * the app runs, then applied during shutdown before a restart.
 */
using QuadaLix.Kernel;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Win32;
using PelriTo.Server.Models.Vault;
using PelriTo.Server.Services;
using PelriTo.Server.Services.Backup;
using PelriTo.Server.Services.Vault;
using PelriTo.Server.UI;
using System.Diagnostics;
using System.Text.Json;

namespace QuadaLix;

/// <summary>
/// Acts as the message loop's context. The loop ends when ExitThread runs, which exit, restore
/// shutdown and the main form closing during an exit each call.
/// </summary>
internal sealed class QuadaLixTrayContext : ApplicationContext
{
    private readonly QuadaLixPaths _paths;
    private readonly BackupExportService _backupExportService;
    private readonly BackupRestoreService _backupRestoreService;
    private readonly MaintenanceOperationGate _maintenanceGate;
    private readonly IPersonService _personService;
    private readonly INoteService _noteService;
    private readonly IVaultTaskService _taskService;
    private readonly IMeetingService _meetingService;
    private readonly IComputerService _computerService;
    private readonly IAccountService _accountService;
    private readonly IAccountSecretService _accountSecretService;
    private readonly IVaultSearchService _searchService;
    private readonly RecoveryCodeService _recoveryCodeService;
    private readonly VaultKeyService _vaultKeyService;
    private readonly VaultDatabase _vaultDatabase;
    private readonly ILogger _logger;
    private readonly NotifyIcon _notifyIcon;
    private readonly QuadaLixMainForm _form;
    private readonly System.Windows.Forms.Timer _timer;
    private readonly string _preferencesPath;
    private readonly IQuadaLixAutostartStore _autostart;
    private readonly AccountSecretCopyController _copySecret;
    private readonly GlobalHotkeyController _hotkey;
    /// <summary>
    /// Hands out leases to refreshes. It is stopped together with the timer at exit and at restore
    /// shutdown.
    /// </summary>
    private readonly PelriToDashboardRefreshLifetime _refreshLifetime = new();
    /// <summary>
    /// In-memory preferences, replaced through `with` copies. Most changes are written straight to
    /// the preferences file as well.
    /// </summary>
    private PelriToPreferences _preferences;
    private AccountSecretPickerForm? _picker;
    private QuadaLixHowItWorksForm? _howItWorks;
    /// <summary>
    /// The window that had the foreground when the hotkey fired. Focus goes back to it when the
    /// picker closes, and the field is then reset to zero.
    /// </summary>
    private IntPtr _pickerPreviousForeground;
    private bool _isExiting = false;
    private bool _isExportingBackup = false;
    private bool _isRestoringBackup = false;
    private bool _isRebuildingSearch = false;
    /// <summary>
    /// Limits the automatic recovery-code reveal to one attempt per run, even when that attempt
    /// returns early.
    /// </summary>
    private bool _recoveryRevealAttempted = false;
    /// <summary>
    /// Set for the length of a Settings re-wrap, so a second toggle of the card is ignored in the
    /// meantime.
    /// </summary>
    private bool _helloWrapBusy = false;
    private bool _unlockBusy = false;
    /// <summary>
    /// True once the key envelope is known to be Hello-wrapped. It drives the Settings card and the
    /// auto-lock watch, and it decides whether the vault is locked right after setup.
    /// </summary>
    private bool _helloEnvelope = false;
    /// <summary>
    /// Stays at CannotWork until the first detection runs, so enabling Hello is refused before
    /// then.
    /// </summary>
    private HelloAvailabilityState _helloAvailability = HelloAvailabilityState.CannotWork;
    /// <summary>
    /// Tracks idle / Sleep auto-lock episodes between refresh ticks.
    /// </summary>
    private readonly VaultAutoLockWatch _autoLockWatch = new();
    /// <summary>
    /// The latest daily automatic backup. Exit waits on it, and no new daily backup starts while it
    /// is still running.
    /// </summary>
    private Task? _dailyAutoBackupTask = null;
    /// <summary>
    /// Set while an exit waits on the daily backup. It blocks a second exit and makes the timer's
    /// quiet backup stand aside. Unlike `_isExiting`, it is reset if the exit is refused.
    /// </summary>
    private bool _exitInProgress = false;
    /// <summary>
    /// Null until the first refresh, so the theme is always applied once.
    /// </summary>
    private bool? _lastIsDarkThemeEnabled;
    /// <summary>
    /// Holds 0 or 1 and is changed only through Interlocked and Volatile, so overlapping timer
    /// ticks never run two refreshes at once.
    /// </summary>
    private int _isRefreshing = 0;
    /// <summary>
    /// The backup file and passphrase picked at the setup fork, held until the Hello step
    /// continues. Both must be non-blank for the restore path to be taken.
    /// </summary>
    private string? _pendingRestorePath;
    private string? _pendingRestorePassphrase;
    /// <summary>
    /// Marks that the create path was picked at the fork. It stays set after a failed create, so
    /// pressing Continue again retries the create.
    /// </summary>
    private bool _setupCreateInProgress;
    /// <summary>
    /// The Backup and Restore tray items are kept in fields so their Enabled state can follow the
    /// setup and lock state.
    /// </summary>
    private ToolStripMenuItem? _trayBackupItem;
    private ToolStripMenuItem? _trayRestoreItem;

    /// <summary>
    /// Used as the caption of every message box and as the default tray tooltip.
    /// </summary>
    internal const string ProductTitle = "QuadaLix";

    /// <summary>
    /// Default entry point: uses the real clipboard and the real hotkey registrar, and shows the
    /// window.
    /// </summary>
    public QuadaLixTrayContext()
        : this(clipboard: null, hotkeyRegistrar: null, showWindow: true)
    {
    }

    /// <summary>
    /// Each null dependency falls back to a default: the Windows clipboard, the Windows hotkey
    /// registrar, or the product autostart store. A null license session is passed to the form as
    /// null.
    /// </summary>
    internal QuadaLixTrayContext(IAccountClipboard? clipboard, IGlobalHotkeyRegistrar? hotkeyRegistrar, bool showWindow, IQuadaLixAutostartStore? autostart = null, SelvaVelLicenseSession? license = null)
    {
        _autostart = autostart ?? QuadaLixAutostart.CreateProductStore();
        _paths = QuadaLixPaths.FromLocalAppData();
        // A single gate instance is passed to export, restore and the search index.
        // TryBeginMaintenanceCommand and exit both read its active operation.
        _maintenanceGate = new MaintenanceOperationGate();
        _vaultKeyService = new VaultKeyService(_paths.Files);
        _vaultDatabase = new VaultDatabase(_paths, _vaultKeyService, NullLogger<VaultDatabase>.Instance);
        _recoveryCodeService = new RecoveryCodeService(_paths, _vaultKeyService, _vaultDatabase);
        _backupExportService = new BackupExportService(_paths, _vaultDatabase, _vaultKeyService, _recoveryCodeService, NullLogger<BackupExportService>.Instance, _maintenanceGate);
        _backupRestoreService = new BackupRestoreService(_paths, _vaultDatabase, _vaultKeyService, _recoveryCodeService, NullLogger<BackupRestoreService>.Instance, _maintenanceGate);
        // One journal and one search index are shared by every record service, and the same index
        // also serves as the search service.
        var vaultJournal = new VaultJournalRepository();
        var searchIndex = new SearchIndexService(_vaultDatabase, _maintenanceGate);
        _personService = new PersonService(_vaultDatabase, new PersonRepository(), vaultJournal, searchIndex);
        _noteService = new NoteService(_vaultDatabase, new NoteRepository(), vaultJournal, searchIndex);
        _taskService = new VaultTaskService(_vaultDatabase, new VaultTaskRepository(), vaultJournal, searchIndex);
        _meetingService = new MeetingService(_vaultDatabase, new MeetingRepository(), new MeetingRelationshipRepository(), vaultJournal, searchIndex, TimeProvider.System);
        _computerService = new ComputerService(_vaultDatabase, new ComputerRepository(), vaultJournal, searchIndex);
        _accountService = new AccountService(_vaultDatabase, new AccountRepository(), vaultJournal, searchIndex);
        _accountSecretService = new AccountSecretService(_vaultDatabase, new AccountRepository(), new AccountSecretRepository(), vaultJournal);
        _searchService = searchIndex;
        _logger = NullLogger.Instance;
        _preferencesPath = _paths.PreferencesPath;
        var appIcon = TryLoadAppIcon();

        _copySecret = new AccountSecretCopyController(_accountSecretService, clipboard ?? new WindowsAccountClipboard());
        // Preferences are loaded before the hotkey controller is built, so it starts with the
        // stored combination and enabled flag.
        _preferences = PelriToPreferencesFile.Load(_preferencesPath);
        _hotkey = new GlobalHotkeyController(hotkeyRegistrar ?? new WindowsGlobalHotkeyRegistrar(), _preferences.SecretPickerHotkey, _preferences.SecretPickerHotkeyEnabled);
        _hotkey.Pressed += ShowSecretPicker;

        // Recovery from an interrupted restore runs first, blocking the UI thread until it
        // finishes. Calling it through Task.Run keeps its continuations off this blocked thread.
        // Its warning is shown before any window exists.
        var recovery = Task.Run(() => PelriTo.Server.Services.Backup.BackupRestoreService.RecoverInterruptedAsync(_paths)).GetAwaiter().GetResult();

        if (!string.IsNullOrWhiteSpace(recovery.Warning))
        {
            MessageBox.Show(recovery.Warning, ProductTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        // Initialization must finish before the form is built and before the setup check reads the
        // database snapshot.
        Task.Run(() => _vaultDatabase.InitializeAsync()).GetAwaiter().GetResult();
        // The form receives a callback for each command it can raise, plus the resume state
        // rebuilt from preferences.
        _form = new QuadaLixMainForm(BackupContext, RestoreContext, RebuildSearchIndex, _personService, _noteService, _taskService, _meetingService, _computerService, _accountService, _accountSecretService, _searchService, _copySecret, ChooseHotkey, RequestShowTips, ToggleHelloProtection, ChooseAutoLock, BrowseBackupDestination, ShowStoredRecoveryCode, OpenWindowsHelloSettings, RefreshSettingsCards, _logger, PelriToResumeState.FromPreferences(_preferences), SaveResumeState, license);
        _form.ApplyBackupDestination(BackupDestinationGuard.Resolve(_preferences.BackupDestinationPath));
        _form.SetupRestoreChosen += HandleSetupRestore;
        _form.SetupCreateChosen += HandleSetupCreate;
        _form.SetupHelloContinueRequested += HandleSetupHelloContinue;
        _form.SetupBrowseBackupDestinationRequested += BrowseBackupDestination;
        _form.SetupPathContinueRequested += HandleSetupPathContinue;
        _form.UnlockUnlockChosen += HandleUnlockUnlock;
        _form.UnlockRestoreChosen += HandleUnlockRestore;
        _form.UnlockHelpChosen += HandleUnlockHelp;
        _form.UnlockQuitChosen += HandleUnlockQuit;
        _form.LockVaultRequested += HandleLockVault;
        _form.RestoreHintDismissed += DismissHelloRestoreHint;
        _form.StartWithWindowsChosen += SetStartWithWindows;
        _form.Icon = appIcon;
        // Closing the form ends the message loop only during an exit. ExitApplication and restore
        // shutdown set `_isExiting` before the form goes away.
        _form.FormClosed += (_, _) =>
        {
            if (_isExiting)
            {
                ExitThread();
            }
        };

        var menu = new ContextMenuStrip();
        menu.Items.Add("Open", null, (_, _) => OpenMainFromUser());
        menu.Items.Add("How it works", null, (_, _) => RequestShowTips(null));
        _trayBackupItem = new ToolStripMenuItem("Backup", null, (_, _) => BackupContext());
        _trayRestoreItem = new ToolStripMenuItem("Restore", null, (_, _) => RestoreContext());
        menu.Items.Add(_trayBackupItem);
        menu.Items.Add(_trayRestoreItem);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Exit", null, (_, _) => ExitApplication());

        _notifyIcon = new NotifyIcon
        {
            Text = ProductTitle,
            Icon = appIcon,
            Visible = true,
            ContextMenuStrip = menu
        };

        _notifyIcon.DoubleClick += (_, _) => OpenMainFromUser();
        // A single left click also opens the window; the right button is left to the context menu.
        _notifyIcon.MouseClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Left)
            {
                OpenMainFromUser();
            }
        };

        // On each tick, every 3 seconds: a daily backup if things are quiet, then an idle
        // auto-lock check unless a backup is exporting, then a refresh. The backup is awaited in
        // full, so on a tick that starts one, that tick's refresh waits until the backup ends.
        _timer = new System.Windows.Forms.Timer { Interval = 3000, Enabled = true };
        _timer.Tick += async (_, _) =>
        {
            await ConsiderDailyAutoBackupAsync(true);
            if (CanConsiderIdleAutoLock(_isExportingBackup))
            {
                ConsiderAutoLock(VaultAutoLockTrigger.Idle);
            }

            await RefreshAsync();
        };
        // These are static events that hold a reference to this context; Dispose detaches both.
        SystemEvents.SessionSwitch += OnSessionSwitch;
        SystemEvents.PowerModeChanged += OnPowerModeChanged;
        // Startup order is hotkey and autostart state, then the setup check, the lock surface and
        // the tray items, so the first visible state already reflects setup and lock.
        _form.ApplyStartupHotkeyState(_hotkey.State);
        _form.ApplyStartWithWindows(_preferences.StartWithWindows);
        // Autostart is rewritten to match the stored preference on every launch, using the current
        // executable path.
        QuadaLixAutostart.Apply(_autostart, _preferences.StartWithWindows, Application.ExecutablePath);
        BeginVaultSetupIfNeeded();
        SyncLockedSurface();
        ApplyTrayMaintenanceEnabled();
        // The recovery-code reveal is posted after Shown, so its dialog opens over a visible
        // window.
        _form.Shown += (_, _) =>
        {
            _form.BeginInvoke(TryShowRecoveryCodeIfNeeded);
        };
        if (showWindow)
        {
            MainForm = _form;
            _form.Show();
        }
        else
        {
            // A hidden start still gives the form a handle. Refreshes, lock-event marshalling and
            // second-launch restore all skip their work while the form has no handle.
            _form.EnsureHiddenTrayHandle();
        }

        // The first refresh runs at once instead of waiting for the first tick. Its task is not
        // awaited.
        RefreshAsync();
    }

    /// <summary>
    /// Brings the window up when another launch signals this one. Off the UI thread, it re-posts
    /// itself through BeginInvoke. The request is dropped if the form has no handle yet, since
    /// BeginInvoke needs one.
    /// </summary>
    internal void RestoreFromSecondLaunch()
    {
        if (_form.IsDisposed)
        {
            return;
        }

        if (_form.InvokeRequired)
        {
            if (!_form.IsHandleCreated)
            {
                return;
            }

            _form.BeginInvoke(RestoreFromSecondLaunch);
            return;
        }

        OpenMainFromUser();
    }

    /// <summary>
    /// Saves the choice, rewrites autostart for the current executable path, then updates the
    /// toggle on the form.
    /// </summary>
    private void SetStartWithWindows(bool startWithWindows)
    {
        SavePreferences(_preferences with { StartWithWindows = startWithWindows });
        QuadaLixAutostart.Apply(_autostart, startWithWindows, Application.ExecutablePath);
        _form.ApplyStartWithWindows(startWithWindows);
    }

    /// <summary>
    /// A null combination disables the hotkey. A refused combination shows the refusal and returns
    /// before the form or the preferences change.
    /// </summary>
    private void ChooseHotkey(GlobalHotkeyCombination? combination)
    {
        GlobalHotkeyState state;
        if (combination is null)
        {
            state = _hotkey.Disable();
        }
        else
        {
            var result = _hotkey.Apply(combination.Value);
            if (!result.Accepted)
            {
                _form.ShowHotkeyRefusal(combination.Value, result.State);
                return;
            }

            state = result.State;
        }

        _form.ApplyHotkeyState(state);
        // The stored values come from the resulting state, not from the request. The enabled flag
        // is the inverse of IsDisabled.
        _preferences = _preferences with
        {
            SecretPickerHotkey = state.Combination,
            SecretPickerHotkeyEnabled = !state.IsDisabled
        };
        if (!PelriToPreferencesFile.TrySave(_preferencesPath, _preferences))
        {
            _logger.LogWarning("QuadaLix could not save the secret picker hotkey preference.");
        }
    }

    /// <summary>
    /// Refreshes the two Settings protection cards: Windows Hello availability and the wrap toggle,
    /// which reflects the envelope's actual wrap type. Detection and the metadata read run asynchronously.
    /// </summary>
    private async void RefreshSettingsCards()
    {
        if (_isExiting || _form.IsDisposed)
        {
            return;
        }

        try
        {
            _helloAvailability = await HelloAvailabilityMapper.DetectAsync();

            var helloEnvelope = false;
            try
            {
                var envelope = await _vaultKeyService.ReadEnvelopeMetadataAsync();
                // Compares the protection name against the Hello name, ordinally. Any other wrap,
                // and a VaultKeyException while reading the metadata, both count as not Hello.
                helloEnvelope = string.Equals(envelope.Protection, HelloVaultKeyProtector.HelloProtectionName, StringComparison.Ordinal);
            }
            catch (VaultKeyException)
            {
                helloEnvelope = false;
            }

            if (_isExiting || _form.IsDisposed)
            {
                return;
            }

            _helloEnvelope = helloEnvelope;
            // The hint bit is cleared first, so the card push below already sees the updated
            // preference.
            SyncHelloRestoreHint();
            PushHelloCard();
            _form.ApplyBackupDestination(BackupDestinationGuard.Resolve(_preferences.BackupDestinationPath));
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "QuadaLix could not refresh the Settings protection cards.");
        }
    }

    /// <summary>
    /// Enabling needs Windows Hello usable right now; turning off requires explicit confirmation
    /// before rewriting to the DPAPI wrap. A refused or cancelled change reverts the card to the
    /// current state.
    /// </summary>
    private async void ToggleHelloProtection(bool enable)
    {
        if (_helloWrapBusy || _isExiting || _form.IsDisposed)
        {
            return;
        }

        if (enable == _helloEnvelope)
        {
            return;
        }

        if (enable)
        {
            if (_helloAvailability != HelloAvailabilityState.UsableNow)
            {
                ApplyCurrentHelloCard();
                return;
            }

            await RewrapLiveEnvelopeAsync(toHello: true);
            return;
        }

        // No is the default button, so pressing Enter keeps Hello on.
        var confirm = MessageBox.Show(_form, PelriToHelloProtectionCard.TurnOffConfirmationText, "Turn off Windows Hello?", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
        if (confirm != DialogResult.Yes)
        {
            ApplyCurrentHelloCard();
            return;
        }

        await RewrapLiveEnvelopeAsync(toHello: false);
    }

    /// <summary>
    /// Rewrites the existing key envelope from one protector to the other, with the Settings prompt
    /// window owning any Hello prompt. Enabling uses DPAPI as the old wrap and Hello as the new
    /// one; disabling swaps them.
    /// </summary>
    private async Task RewrapLiveEnvelopeAsync(bool toHello)
    {
        _helloWrapBusy = true;
        try
        {
            IVaultKeyProtector oldProtector;
            IVaultKeyProtector newProtector;
            if (toHello)
            {
                oldProtector = new DpapiVaultKeyProtector();
                newProtector = new HelloVaultKeyProtector();
            }
            else
            {
                oldProtector = new HelloVaultKeyProtector();
                newProtector = new DpapiVaultKeyProtector();
            }

            // `as IDisposable` gives null for a protector that is not disposable, and a null using
            // resource is allowed. The key material returned by the re-wrap is disposed at once;
            // only the rewritten envelope remains.
            using (oldProtector as IDisposable)
            using (newProtector as IDisposable)
            using (var material = await _vaultKeyService.RewrapExistingAsync(oldProtector, newProtector, _form.SettingsPromptHandle))
            {
                _ = material;
            }

            // Set only after the re-wrap succeeds, so a failure leaves the card at the earlier
            // state.
            _helloEnvelope = toHello;

            // Turning Hello on fulfils the after-restore suggestion, so its stored bit is cleared.
            if (toHello && _preferences.SuggestHelloAfterRestore)
            {
                SavePreferences(_preferences with { SuggestHelloAfterRestore = false });
            }

            ApplyCurrentHelloCard();
            // After enabling, the database is probed and the lock surfaces are cleared. If the
            // snapshot then reports locked, SyncLockedSurface switches the form to the lock
            // screen.
            if (toHello)
            {
                await _vaultDatabase.ProbeAsync();
                ApplyLockSurfaceClears();
                SyncLockedSurface();
            }
            RefreshAsync();
        }
        catch (Exception exception)
        {
            // A cancelled Hello prompt (reason hello_canceled) only reverts the card. Other
            // failures are logged, shown and also revert the card.
            if (exception is VaultKeyException keyEx && string.Equals(keyEx.Reason, "hello_canceled", StringComparison.Ordinal))
            {
                ApplyCurrentHelloCard();
                return;
            }

            _logger.LogWarning(exception, "QuadaLix could not change the Vault-key wrap from Settings.");
            ApplyCurrentHelloCard();
            if (!_form.IsDisposed)
            {
                MessageBox.Show(_form, exception.Message, ProductTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        finally
        {
            _helloWrapBusy = false;
        }
    }

    /// <summary>
    /// Re-pushes the card from the cached fields. Used to put the toggle back after a refusal, a
    /// cancellation or a failure.
    /// </summary>
    private void ApplyCurrentHelloCard()
    {
        PushHelloCard();
    }

    /// <summary>
    /// Sends availability, wrap state, auto-lock interval and whether the restore hint should show.
    /// Nothing is re-detected here; RefreshSettingsCards does the detection and then calls this.
    /// </summary>
    private void PushHelloCard()
    {
        if (_form.IsDisposed)
        {
            return;
        }

        _form.ApplyHelloState(
            _helloAvailability,
            _helloEnvelope,
            _preferences.AutoLockInterval,
            HelloRestoreHint.ShouldShow(_preferences.SuggestHelloAfterRestore, _helloAvailability, _helloEnvelope));
    }

    /// <summary>Clears the restore-suggestion bit once its conditions are gone.</summary>
    private void SyncHelloRestoreHint()
    {
        if (!_preferences.SuggestHelloAfterRestore)
        {
            return;
        }

        // The helper decides from the bit, the availability and the wrap state. The file is
        // written only when the helper says to clear.
        if (!HelloRestoreHint.ShouldClearPersistBit(_preferences.SuggestHelloAfterRestore, _helloAvailability, _helloEnvelope))
        {
            return;
        }

        SavePreferences(_preferences with { SuggestHelloAfterRestore = false });
    }

    /// <summary>Dismisses the restore hint and clears its persisted suggestion bit.</summary>
    private void DismissHelloRestoreHint()
    {
        if (_isExiting || _form.IsDisposed)
        {
            return;
        }

        if (_preferences.SuggestHelloAfterRestore)
        {
            SavePreferences(_preferences with { SuggestHelloAfterRestore = false });
        }

        ApplyCurrentHelloCard();
    }

    /// <summary>
    /// Persists the chosen auto-lock interval.
    /// </summary>
    private void ChooseAutoLock(VaultAutoLockInterval interval)
    {
        _preferences = _preferences with { AutoLockInterval = interval };
        if (!PelriToPreferencesFile.TrySave(_preferencesPath, _preferences))
        {
            _logger.LogWarning("QuadaLix could not save the auto-lock preference.");
        }
    }

    /// <summary>
    /// The backup destination picker. The QuadaLix data folder and the work folders are refused
    /// by the export service.
    /// </summary>
    private void BrowseBackupDestination()
    {
        if (_isExiting || _form.IsDisposed)
        {
            return;
        }

        // The dialog starts at the current destination when that folder exists, and at the user's
        // Documents folder otherwise.
        var current = BackupDestinationGuard.Resolve(_preferences.BackupDestinationPath);
        using var dialog = new FolderBrowserDialog
        {
            Description = "Choose a folder for QuadaLix backups",
            SelectedPath = Directory.Exists(current) ? current : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
        };
        if (dialog.ShowDialog(_form) != DialogResult.OK)
        {
            return;
        }

        try
        {
            // GetFullPath normalizes the pick before the forbidden check. A malformed or too-long
            // path throws, and those exceptions get the same refusal message.
            var chosen = Path.GetFullPath(dialog.SelectedPath);
            if (_backupExportService.IsForbiddenDestination(chosen))
            {
                MessageBox.Show(_form, BackupDestinationGuard.ForbiddenMessage, ProductTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The form is updated even when saving fails; in that case the new destination lasts
            // only until restart.
            _preferences = _preferences with { BackupDestinationPath = chosen };
            if (!PelriToPreferencesFile.TrySave(_preferencesPath, _preferences))
            {
                _logger.LogWarning("QuadaLix could not save the backup destination preference.");
            }

            _form.ApplyBackupDestination(chosen);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            MessageBox.Show(_form, BackupDestinationGuard.ForbiddenMessage, ProductTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Re-displays the stored recovery code.
    /// </summary>
    private async void ShowStoredRecoveryCode()
    {
        if (_isExiting || _form.IsDisposed)
        {
            return;
        }

        try
        {
            var recoveryCode = await _recoveryCodeService.ReadPlaintextAsync();
            if (_isExiting || _form.IsDisposed)
            {
                return;
            }

            using var reveal = new RecoveryCodeViewDialog(recoveryCode);
            reveal.ShowDialog(_form);
        }
        catch (InvalidOperationException exception)
        {
            _logger.LogInformation(exception, "Recovery code re-display refused because the Vault is not ready.");
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "QuadaLix could not show the stored recovery code.");
        }
    }

    /// <summary>
    /// A failed launch of the settings URI is swallowed by TryRunShellAction, and its result is
    /// ignored.
    /// </summary>
    private void OpenWindowsHelloSettings()
    {
        TryRunShellAction(() => Process.Start(new ProcessStartInfo { FileName = PelriToHelloProtectionCard.WindowsHelloSettingsUri, UseShellExecute = true }));
    }

    /// <summary>
    /// Stores the last destination and the selected record id for each destination. The file is
    /// written only when these differ from what is already held.
    /// </summary>
    private void SaveResumeState(PelriToDestination? destination, IReadOnlyDictionary<PelriToDestination, long> selectedRecords)
    {
        var updated = _preferences with
        {
            LastDestination = destination,
            SelectedRecords = selectedRecords
        };
        if (ResumeStateMatches(_preferences, updated))
        {
            return;
        }

        _preferences = updated;
        if (!PelriToPreferencesFile.TrySave(_preferencesPath, _preferences))
        {
            _logger.LogWarning("QuadaLix could not save the resume preference.");
        }
    }

    /// <summary>
    /// Equal when the destinations match and both record maps hold the same key-value pairs.
    /// Example: {A:5} against {A:5} matches; {A:5} against {A:6}, or against {A:5,B:1}, does not;
    /// order never matters.
    /// </summary>
    private static bool ResumeStateMatches(PelriToPreferences left, PelriToPreferences right)
    {
        if (left.LastDestination != right.LastDestination)
        {
            return false;
        }

        var leftRecords = left.SelectedRecordsOrEmpty;
        var rightRecords = right.SelectedRecordsOrEmpty;
        // Because keys are unique, equal counts plus every left entry found in the right map with
        // the same value means the two maps are equal.
        return leftRecords.Count == rightRecords.Count
            && leftRecords.All(entry => rightRecords.TryGetValue(entry.Key, out var value) && value == entry.Value);
    }

    /// <summary>
    /// Runs when the hotkey is pressed. A locked vault or a running setup brings the main window up
    /// instead, and the lock screen is shown unless setup is active.
    /// </summary>
    private async void ShowSecretPicker()
    {
        if (_isExiting)
        {
            return;
        }

        if (_form.VaultSetupActive || _form.VaultLockedActive || IsVaultLocked())
        {
            _form.RestoreFromTray();
            if (!_form.VaultSetupActive)
            {
                _form.EnterVaultLocked();
            }

            return;
        }

        // An already open picker is brought to the front instead of opening another.
        if (_picker is { IsDisposed: false })
        {
            _picker.Activate();
            return;
        }

        // Open under the cursor at the moment of the press.
        var previousForeground = ForegroundWindow.Capture();
        var cursor = Cursor.Position;
        IReadOnlyList<(long Id, string Title)> entries;
        string? emptyMessage = null;
        try
        {
            var accounts = await _accountService.ListAsync(includeDeleted: false, CancellationToken.None);
            var carrying = await _accountSecretService.ListAccountIdsWithSecretsAsync(CancellationToken.None);
            // Entries combine the account list with the ids of accounts that carry secrets. An
            // empty result still opens the picker, showing a message.
            entries = AccountSecretEntries.Build(accounts, carrying);
            if (entries.Count == 0)
            {
                emptyMessage = "No accounts have a secret yet";
            }
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Listing accounts for the secret picker failed.");
            // A listing failure also opens the picker, empty, with an unavailable message.
            entries = Array.Empty<(long, string)>();
            emptyMessage = "The vault is not available";
        }

        // A second press during the awaits may already have opened a picker; this press then gives
        // way to it.
        if (_isExiting || _picker is { IsDisposed: false })
        {
            return;
        }

        _pickerPreviousForeground = previousForeground;
        // Choosing an entry hands the account id to the copy controller.
        var picker = new AccountSecretPickerForm(entries, emptyMessage, accountId => _copySecret.TryCopyAsync(accountId));
        _picker = picker;
        picker.FormClosed += (_, _) =>
        {
            // The field is cleared only if it still points at this picker, so a newer picker is
            // not lost.
            if (ReferenceEquals(_picker, picker))
            {
                _picker = null;
            }

            // Focus goes back to the captured window on every close, including a close caused by
            // locking.
            ForegroundWindow.Restore(_pickerPreviousForeground);
            _pickerPreviousForeground = IntPtr.Zero;
            picker.Dispose();
        };
        picker.ApplyTheme(PelriToTheme.Current);
        picker.MoveToPointer(cursor);
        picker.Show();
        picker.Activate();
    }

    public void RequestExit()
    {
        ExitApplication();
    }

    public void RequestShowWindow()
    {
        OpenMainFromUser();
    }

    /// <summary>
    /// Every user path to the main window ends here. The license reminder is offered with the
    /// current lock state.
    /// </summary>
    private void OpenMainFromUser()
    {
        if (_isExiting || _form.IsDisposed)
        {
            return;
        }

        _form.RestoreFromTray();
        _form.OfferLicenseReminderIfUnlocked(IsVaultLocked());
    }

    /// <summary>
    /// Errors while loading or showing the topic window are logged and reported in a message box.
    /// </summary>
    public void RequestShowTips(string? topicId)
    {
        if (_isExiting)
        {
            return;
        }

        try
        {
            // Reopening replaces the previous window instead of spawning duplicates, and
            // each window disposes itself once when it closes.
            var window = QuadaLixHowItWorksForm.LoadTopic(topicId);
            if (_howItWorks is { IsDisposed: false } previous)
            {
                _howItWorks.Close();
                previous.Dispose();
            }

            _howItWorks = window;
            window.FormClosed += (_, _) =>
            {
                if (ReferenceEquals(_howItWorks, window))
                {
                    _howItWorks = null;
                }

                window.Dispose();
            };
            window.Show();
            window.Activate();
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "QuadaLix could not open How it works.");
            ShowActionFailure("QuadaLix could not open How it works.");
        }
    }

    /// <summary>
    /// `_isExiting` is set first, so any handler still queued returns early. The static
    /// SystemEvents handlers are removed and refreshes stopped, then the UI parts are disposed,
    /// then the copy controller, and the database last.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _isExiting = true;
            SystemEvents.SessionSwitch -= OnSessionSwitch;
            SystemEvents.PowerModeChanged -= OnPowerModeChanged;
            StopDashboardRefreshLifetime();
            _timer.Dispose();
            _notifyIcon.Dispose();
            _hotkey.Dispose();
            _picker?.Dispose();
            _picker = null;
            _howItWorks?.Dispose();
            _howItWorks = null;
            _form.Dispose();
            _copySecret.Dispose();
            _refreshLifetime.Dispose();
            _vaultDatabase.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Pushes the theme and the vault health to the form and the tray tooltip. A refresh needs both
    /// a lease and the 0-to-1 swap of `_isRefreshing`; if either fails it returns, so overlapping
    /// ticks never stack.
    /// </summary>
    private async Task RefreshAsync()
    {
        if (!_refreshLifetime.TryAcquire(out var lease) || lease is null)
        {
            return;
        }

        using (lease)
        {
            var cancellationToken = lease.CancellationToken;
            if (!TryBeginDashboardRefresh(ref _isRefreshing, _isExiting, cancellationToken.IsCancellationRequested))
            {
                return;
            }

            try
            {
                // The form must still be alive, have a handle, and the lease must not be
                // cancelled. This is checked again after the snapshot is read.
                if (!CanApplyDashboardRefresh(_isExiting, _form.IsDisposed, _form.IsHandleCreated, cancellationToken.IsCancellationRequested))
                {
                    return;
                }

                var isDarkThemeEnabled = PelriToTheme.ReadIsDarkThemeEnabled();
                // The theme is applied only when the system setting has changed since the last
                // refresh.
                if (_lastIsDarkThemeEnabled != isDarkThemeEnabled)
                {
                    _form.ApplyTheme(isDarkThemeEnabled);
                    _lastIsDarkThemeEnabled = isDarkThemeEnabled;
                }

                var snapshot = _vaultDatabase.Snapshot;
                if (!CanApplyDashboardRefresh(_isExiting, _form.IsDisposed, _form.IsHandleCreated, cancellationToken.IsCancellationRequested))
                {
                    return;
                }

                _form.ApplyVaultHealth(snapshot);

                // The tooltip shows the title when ready, a locked text when the status equals
                // LockedStatus, and the title otherwise.
                _notifyIcon.Text = BuildNotifyText(snapshot);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
            }
            catch
            {
                // Any other failure resets the tooltip to the plain title, as long as the form can
                // still be touched.
                if (CanApplyDashboardRefresh(_isExiting, _form.IsDisposed, _form.IsHandleCreated, cancellationToken.IsCancellationRequested))
                {
                    _notifyIcon.Text = ProductTitle;
                }
            }
            finally
            {
                // Always released, including on the early returns inside the try.
                Volatile.Write(ref _isRefreshing, 0);
            }
        }
    }

    /// <summary>
    /// CompareExchange sets the flag to 1 only when it was 0, and returns the old value. Example:
    /// with the flag at 0 this gives true and leaves 1; a second call sees 1 and gets false until
    /// the finally writes 0. Exiting or cancellation fail first, without touching the flag.
    /// </summary>
    internal static bool TryBeginDashboardRefresh(ref int isRefreshing, bool isExiting, bool cancellationRequested)
        => !isExiting
           && !cancellationRequested
           && Interlocked.CompareExchange(ref isRefreshing, 1, 0) == 0;

    /// <summary>
    /// Idle auto-lock is skipped while any backup export runs, whether manual, first-setup or
    /// daily.
    /// </summary>
    internal static bool CanConsiderIdleAutoLock(bool isExportingBackup) => !isExportingBackup;

    /// <summary>
    /// All four conditions must hold: not exiting, form not disposed, handle created, and no
    /// cancellation.
    /// </summary>
    internal static bool CanApplyDashboardRefresh(bool isExiting, bool formIsDisposed, bool formHandleCreated, bool cancellationRequested)
        => !isExiting
           && !formIsDisposed
           && formHandleCreated
           && !cancellationRequested;

    /// <summary>
    /// The timer is stopped first, so no new tick starts a refresh; then the lifetime is stopped.
    /// </summary>
    private void StopDashboardRefreshLifetime()
    {
        _timer.Stop();
        _refreshLifetime.Stop();
    }

    /// <summary>
    /// The result is cut to its first 63 characters. Example: a 70-character text would keep
    /// characters 0 to 62; both texts used here are shorter than that.
    /// </summary>
    private string BuildNotifyText(VaultHealthSnapshot snapshot)
    {
        var text = snapshot.Ready
            ? ProductTitle
            : string.Equals(snapshot.Status, VaultDatabase.LockedStatus, StringComparison.Ordinal)
                ? "QuadaLix locked"
                : ProductTitle;
        return text.Length <= 63 ? text : text[..63];
    }

    /// <summary>
    /// Falls back to the system application icon when extraction throws or returns null.
    /// </summary>
    private static Icon TryLoadAppIcon()
    {
        try
        {
            return Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application;
        }
        catch
        {
            return SystemIcons.Application;
        }
    }

    /// <summary>
    /// Shell actions (opening a settings URI, for instance) can fail. This is the single safe wrapper
    /// they all route through so a failed shell call never crashes the tray.
    /// </summary>
    internal static bool TryRunShellAction(Action action)
    {
        try
        {
            action();
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Refuses a second concurrent maintenance command rather than block the UI thread.</summary>
    private bool TryBeginMaintenanceCommand()
    {
        if (_maintenanceGate.ActiveOperation is null)
        {
            return true;
        }

        ShowMaintenanceBusy();
        return false;
    }

    private void ShowMaintenanceBusy() => ShowActionFailure("Another maintenance operation is already in progress. Try again when it finishes.");

    /// <summary>
    /// Example: a running search rebuild gives "Search rebuild is in progress and will finish
    /// shortly. Try Exit again afterward." Unknown kinds use the generic "Maintenance operation"
    /// label.
    /// </summary>
    internal static string BuildMaintenanceExitMessage(MaintenanceOperationState activeOperation)
    {
        var label = activeOperation.Kind switch
        {
            MaintenanceOperationKind.Backup => "Backup",
            MaintenanceOperationKind.Restore => "Restore",
            MaintenanceOperationKind.SearchRebuild => "Search rebuild",
            _ => "Maintenance operation"
        };

        return $"{label} is in progress and will finish shortly. Try Exit again afterward.";
    }

    private void ShowMaintenanceExitBlocked(MaintenanceOperationState activeOperation)
        => ShowActionFailure(BuildMaintenanceExitMessage(activeOperation));

    /// <summary>Shows a warning for a failed tray action.</summary>
    private void ShowActionFailure(string message)
    {
        if (!_form.IsDisposed)
        {
            MessageBox.Show(_form, message, ProductTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Combines three things through the setup gate: whether the database file exists, whether the
    /// key envelope exists, and the stored setup-complete flag.
    /// </summary>
    private bool IsVaultSetupIncomplete()
    {
        var snapshot = _vaultDatabase.Snapshot;
        return VaultSetupGate.IsVaultSetupIncomplete(
            snapshot.DatabaseExists,
            snapshot.KeyEnvelopeExists,
            _preferences.VaultSetupComplete);
    }

    /// <summary>
    /// Locked means the snapshot status equals LockedStatus by ordinal comparison. Any other
    /// not-ready status does not count as locked.
    /// </summary>
    private bool IsVaultLocked()
    {
        return string.Equals(_vaultDatabase.Snapshot.Status, VaultDatabase.LockedStatus, StringComparison.Ordinal);
    }

    /// <summary>
    /// Shows the lock screen when the database reports locked, except during setup or exit. Tray
    /// items are updated on every path. This method never leaves the lock screen; only a successful
    /// unlock does.
    /// </summary>
    private void SyncLockedSurface()
    {
        if (_isExiting || _form.IsDisposed || _form.VaultSetupActive)
        {
            ApplyTrayMaintenanceEnabled();
            return;
        }

        if (IsVaultLocked())
        {
            _form.EnterVaultLocked();
        }
        ApplyTrayMaintenanceEnabled();
    }

    /// <summary>
    /// Backup needs setup complete and the vault unlocked; Restore needs only setup complete.
    /// Example: setup complete but locked gives Backup off and Restore on, so restore stays
    /// reachable while locked. Setup incomplete turns both off.
    /// </summary>
    private void ApplyTrayMaintenanceEnabled()
    {
        var setupComplete = !IsVaultSetupIncomplete();
        var vaultLocked = !setupComplete || IsVaultLocked() || _form.VaultLockedActive;
        if (_trayBackupItem is not null)
        {
            _trayBackupItem.Enabled = setupComplete && !vaultLocked;
        }

        if (_trayRestoreItem is not null)
        {
            _trayRestoreItem.Enabled = setupComplete;
        }
    }

    /// <summary>
    /// Shows the create-or-restore fork when the gate asks for it. When the gate reports that setup
    /// still has steps left, setup resumes at the backup-path step.
    /// </summary>
    private void BeginVaultSetupIfNeeded()
    {
        var snapshot = _vaultDatabase.Snapshot;
        if (VaultSetupGate.ShouldShowCreateOrRestoreFork(snapshot.DatabaseExists, snapshot.KeyEnvelopeExists))
        {
            _form.EnterVaultSetup();
            _form.ShowSetupFork();
            return;
        }

        if (VaultSetupGate.ShouldShowSetupRemainder(
                snapshot.DatabaseExists,
                snapshot.KeyEnvelopeExists,
                _preferences.VaultSetupComplete))
        {
            _form.EnterVaultSetup();
            ShowSetupPathStep();
            // A Hello request saved in preferences is carried out after the form is shown. Until
            // then the form stays busy.
            if (_preferences.VaultSetupHelloRequested)
            {
                _form.SetSetupBusy(true, "Applying Windows Hello…");
                _form.Shown += (_, _) => _form.BeginInvoke(ContinueSetupRemainder);
            }
        }
    }

    /// <summary>
    /// The request flag is cleared after the attempt whether Hello was applied, cancelled or
    /// failed, since the wrap method catches its own errors. The user then continues at the path
    /// step.
    /// </summary>
    private async void ContinueSetupRemainder()
    {
        if (_isExiting || _form.IsDisposed || _preferences.VaultSetupComplete)
        {
            return;
        }

        try
        {
            if (_preferences.VaultSetupHelloRequested)
            {
                await TryWrapHelloFromSetupAsync();
                SavePreferences(_preferences with { VaultSetupHelloRequested = false });
            }

            if (_isExiting || _form.IsDisposed)
            {
                return;
            }

            _form.SetSetupBusy(false);
            ShowSetupPathStep();
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "QuadaLix could not continue vault setup.");
            if (!_form.IsDisposed)
            {
                _form.SetSetupBusy(false);
                ShowSetupPathStep();
            }
        }
    }

    /// <summary>
    /// Picks the backup file and the passphrase, then moves to the Hello step. Nothing is restored
    /// until that step continues. Cancelling either dialog leaves the fork showing.
    /// </summary>
    private async void HandleSetupRestore()
    {
        if (_isExiting || _form.IsDisposed)
        {
            return;
        }

        using var sourceDialog = new OpenFileDialog
        {
            AddExtension = true,
            CheckFileExists = true,
            DefaultExt = DailyAutoBackup.FileDialogDefaultExt,
            Filter = DailyAutoBackup.FileDialogFilter,
            InitialDirectory = BackupPickerInitialDirectory(),
            Multiselect = false,
            Title = "Restore QuadaLix Backup"
        };

        if (sourceDialog.ShowDialog(_form) != DialogResult.OK)
        {
            return;
        }

        using var passphraseDialog = new RestorePassphraseDialog();
        if (passphraseDialog.ShowDialog(_form) != DialogResult.OK)
        {
            return;
        }

        // Any earlier pending restore is cleared and the create flag is dropped, so
        // HandleSetupHelloContinue takes the restore path.
        ClearPendingRestore();
        _pendingRestorePath = sourceDialog.FileName;
        // The passphrase is held until the Hello step continues; ClearPendingRestore drops it.
        _pendingRestorePassphrase = passphraseDialog.TakePassphrase();
        _setupCreateInProgress = false;
        _helloAvailability = await HelloAvailabilityMapper.DetectAsync();
        _form.ShowSetupHello(_helloAvailability, helloAlreadyOn: false);
    }

    /// <summary>
    /// Hello is offered pre-ticked only when it is usable right now.
    /// </summary>
    private async void HandleSetupCreate()
    {
        if (_isExiting || _form.IsDisposed)
        {
            return;
        }

        ClearPendingRestore();
        _setupCreateInProgress = true;
        _helloAvailability = await HelloAvailabilityMapper.DetectAsync();
        _form.ShowSetupHello(_helloAvailability, helloAlreadyOn: _helloAvailability == HelloAvailabilityState.UsableNow);
    }

    /// <summary>
    /// A pending restore, with both path and passphrase set, takes priority over a create. With
    /// neither pending, the call does nothing.
    /// </summary>
    private async void HandleSetupHelloContinue(bool helloOptedIn)
    {
        if (_isExiting || _form.IsDisposed)
        {
            return;
        }

        if (!string.IsNullOrWhiteSpace(_pendingRestorePath) && !string.IsNullOrWhiteSpace(_pendingRestorePassphrase))
        {
            await ContinueRestoreAfterHelloAsync(helloOptedIn);
            return;
        }

        if (_setupCreateInProgress)
        {
            await ContinueCreateAfterHelloAsync(helloOptedIn);
        }
    }

    /// <summary>
    /// Declining the confirmation returns with the pending values kept, so pressing Continue again
    /// asks again. A failed preparation clears them and returns to the fork.
    /// </summary>
    private async Task ContinueRestoreAfterHelloAsync(bool helloOptedIn)
    {
        var confirm = MessageBox.Show(
            _form,
            "Restore replaces the current QuadaLix vault. It does not merge." + Environment.NewLine +
            Environment.NewLine +
            "Before replacing anything, QuadaLix will automatically create a temporary rollback copy of your current data. It will then close, restore the selected backup, validate it, and restart." + Environment.NewLine +
            Environment.NewLine +
            "Continue?",
            "Replace QuadaLix Data?",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning,
            MessageBoxDefaultButton.Button2);

        if (confirm != DialogResult.Yes)
        {
            return;
        }

        var sourcePath = _pendingRestorePath!;
        var passphrase = _pendingRestorePassphrase!;
        _form.SetSetupBusy(true, "Preparing restore…");
        var prepared = await TryPrepareRestoreAsync(sourcePath, passphrase);
        if (!prepared)
        {
            ClearPendingRestore();
            if (!_form.IsDisposed)
            {
                _form.SetSetupBusy(false);
                _form.ShowSetupFork();
            }

            return;
        }

        // The Hello request is stored only when Hello is usable right now. After the restart, the
        // setup resume step reads this flag.
        SavePreferences(_preferences with
        {
            VaultSetupHelloRequested = helloOptedIn && _helloAvailability == HelloAvailabilityState.UsableNow
        });
        ClearPendingRestore();
        BeginRestoreShutdown();
    }

    /// <summary>
    /// Order: create the vault, optionally wrap its key with Hello, make sure a recovery code is
    /// stored, reveal it, then show the backup-path step. A not-ready snapshot shows its warning
    /// and returns with the busy state off.
    /// </summary>
    private async Task ContinueCreateAfterHelloAsync(bool helloOptedIn)
    {
        _form.SetSetupBusy(true, "Creating the vault…");
        try
        {
            var snapshot = await _vaultDatabase.CreateNewVaultAsync();
            if (!snapshot.Ready)
            {
                MessageBox.Show(_form, snapshot.Warning ?? "The vault could not be created.", ProductTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _form.SetSetupBusy(false);
                return;
            }

            if (helloOptedIn && _helloAvailability == HelloAvailabilityState.UsableNow)
            {
                await TryWrapHelloFromSetupAsync();
            }

            await _recoveryCodeService.EnsureStoredAsync();
            var recoveryCode = await _recoveryCodeService.ReadPlaintextAsync();

            if (_isExiting || _form.IsDisposed)
            {
                return;
            }

            using (var reveal = new RecoveryCodeRevealDialog(recoveryCode))
            {
                // The code is acknowledged as saved only when the reveal closes with OK; otherwise
                // it stays unacknowledged.
                if (reveal.ShowDialog(_form) == DialogResult.OK)
                {
                    _recoveryCodeService.AcknowledgeSaved();
                }
            }

            _setupCreateInProgress = false;
            _form.SetSetupBusy(false);
            ShowSetupPathStep();
            RefreshAsync();
        }
        catch (Exception exception)
        {
            // `_setupCreateInProgress` stays true after a failure, so pressing Continue on the
            // Hello step retries the create.
            _logger.LogWarning(exception, "QuadaLix could not create the vault during setup.");
            _form.SetSetupBusy(false);
            MessageBox.Show(_form, exception.Message, ProductTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Moves the new DPAPI-wrapped key to a Hello wrap and hands the returned key material to the
    /// database. Errors never escape: a cancelled prompt is silent, other errors are logged and
    /// shown, and `_helloEnvelope` stays false in both cases.
    /// </summary>
    private async Task TryWrapHelloFromSetupAsync()
    {
        try
        {
            IVaultKeyProtector oldProtector = new DpapiVaultKeyProtector();
            IVaultKeyProtector newProtector = new HelloVaultKeyProtector();
            using (oldProtector as IDisposable)
            using (newProtector as IDisposable)
            {
                var material = await _vaultKeyService.RewrapExistingAsync(oldProtector, newProtector, _form.SettingsPromptHandle);
                // Here the material goes to the database instead of being disposed at once, as it
                // is in the Settings re-wrap.
                _vaultDatabase.AdoptHelloSessionKey(material);
            }

            _helloEnvelope = true;
        }
        catch (Exception exception)
        {
            if (exception is VaultKeyException keyEx && string.Equals(keyEx.Reason, "hello_canceled", StringComparison.Ordinal))
            {
                return;
            }

            _logger.LogWarning(exception, "QuadaLix could not wrap the vault with Windows Hello during setup.");
            if (!_form.IsDisposed)
            {
                MessageBox.Show(_form, exception.Message, ProductTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }

    /// <summary>
    /// Resolves the stored destination path before showing it on the setup step.
    /// </summary>
    private void ShowSetupPathStep()
    {
        var destination = BackupDestinationGuard.Resolve(_preferences.BackupDestinationPath);
        _form.ShowSetupBackupPath(destination);
    }

    /// <summary>
    /// Finishes setup by writing the first backup into the chosen folder. Setup is marked complete
    /// only after that backup succeeds. A failure shows the error and leaves the path step up for
    /// another try.
    /// </summary>
    private async void HandleSetupPathContinue()
    {
        if (_isExiting || _form.IsDisposed || _isExportingBackup)
        {
            return;
        }

        var destination = BackupDestinationGuard.Resolve(_preferences.BackupDestinationPath);
        if (_backupExportService.IsForbiddenDestination(destination))
        {
            MessageBox.Show(_form, BackupDestinationGuard.ForbiddenMessage, ProductTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        SavePreferences(_preferences with { BackupDestinationPath = destination });
        _form.ApplyBackupDestination(destination);

        // The file gets an automatic name and overwrite is off, so an existing file of that name
        // is not replaced.
        var destinationPath = Path.Combine(destination, _backupExportService.CreateAutoBackupFileName());
        _form.SetSetupBusy(true, "Creating the first backup…");
        // Set for the length of the export, so the timer's daily backup and idle auto-lock stand
        // aside.
        _isExportingBackup = true;
        try
        {
            await Task.Run(() => _backupExportService.ExportUsingStoredRecoveryCodeAsync(destinationPath, overwrite: false));
            SavePreferences(_preferences with { VaultSetupComplete = true });
            _form.SetSetupBusy(false);
            _form.ExitVaultSetup();
            // A Hello-wrapped vault is locked right away, so first use goes through the unlock
            // screen. Otherwise the database is probed.
            if (_helloEnvelope)
            {
                _vaultDatabase.Lock();
            }
            else
            {
                await _vaultDatabase.ProbeAsync();
            }
            SyncLockedSurface();
            RefreshAsync();
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "QuadaLix could not write the first vault backup.");
            _form.SetSetupBusy(false);
            MessageBox.Show(_form, "The first backup was not created." + Environment.NewLine + Environment.NewLine + exception.Message, ProductTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            _isExportingBackup = false;
        }
    }

    /// <summary>
    /// The in-memory record is updated even when the file write fails; the failure is only logged.
    /// </summary>
    private void SavePreferences(PelriToPreferences preferences)
    {
        _preferences = preferences;
        if (!PelriToPreferencesFile.TrySave(_preferencesPath, _preferences))
        {
            _logger.LogWarning("QuadaLix could not save preferences.");
        }
    }

    private void ClearPendingRestore()
    {
        _pendingRestorePath = null;
        _pendingRestorePassphrase = null;
    }

    /// <summary>
    /// Offers the recovery code once per run, only after setup is complete and while the vault is
    /// unlocked.
    /// </summary>
    private async void TryShowRecoveryCodeIfNeeded()
    {
        if (!_preferences.VaultSetupComplete || _recoveryRevealAttempted || _isExiting || _form.IsDisposed
            || _form.VaultLockedActive || IsVaultLocked())
        {
            return;
        }

        _recoveryRevealAttempted = true;
        try
        {
            if (!_recoveryCodeService.NeedsReveal())
            {
                return;
            }

            // When no stored copy exists, one is created first. NeedsReveal is then asked again
            // before the code is read.
            if (!_recoveryCodeService.SidecarExists)
            {
                await _recoveryCodeService.EnsureStoredAsync();
            }

            if (!_recoveryCodeService.NeedsReveal())
            {
                return;
            }

            var recoveryCode = await _recoveryCodeService.ReadPlaintextAsync();
            if (_isExiting || _form.IsDisposed)
            {
                return;
            }

            using var reveal = new RecoveryCodeRevealDialog(recoveryCode);
            if (reveal.ShowDialog(_form) == DialogResult.OK)
            {
                _recoveryCodeService.AcknowledgeSaved();
            }
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "QuadaLix could not show the vault recovery code.");
        }
    }

    /// <summary>
    /// Unlocks with a Hello protector, and the main window owns the prompt. `_unlockBusy` blocks a
    /// second attempt while one is waiting.
    /// </summary>
    private async void HandleUnlockUnlock()
    {
        if (_unlockBusy || _isExiting || _form.IsDisposed || _form.VaultSetupActive)
        {
            return;
        }

        _unlockBusy = true;
        _form.RestoreFromTray();
        _form.SetUnlockBusy(true, "Waiting for Windows Hello…");
        try
        {
            using var protector = new HelloVaultKeyProtector();
            var snapshot = await _vaultDatabase.UnlockAsync(protector, _form.Handle);
            if (_isExiting || _form.IsDisposed)
            {
                return;
            }

            // On success: the unlock time is noted for the auto-lock watch, the Hello state and
            // card are refreshed, the lock screen is left, and the tray items are updated. Then a
            // refresh and a non-quiet daily backup start, and the license reminder is offered. A
            // not-ready result only clears the busy state.
            if (snapshot.Ready)
            {
                _helloEnvelope = true;
                _autoLockWatch.NoteUnlocked(DateTime.UtcNow);
                SyncHelloRestoreHint();
                PushHelloCard();
                _form.SetUnlockBusy(false);
                _form.ExitVaultLocked();
                ApplyTrayMaintenanceEnabled();
                RefreshAsync();
                ConsiderDailyAutoBackupAsync(false);
                _form.OfferLicenseReminderIfUnlocked(isLocked: false);
            }
            else
            {
                _form.SetUnlockBusy(false);
            }
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "QuadaLix could not unlock the vault with Windows Hello.");
            if (!_form.IsDisposed)
            {
                _form.SetUnlockBusy(false, exception.Message);
            }
        }
        finally
        {
            _unlockBusy = false;
        }
    }

    /// <summary>
    /// Opens the Hello help topic over the restored window.
    /// </summary>
    private void HandleUnlockHelp()
    {
        _form.RestoreFromTray();
        RequestShowTips("pelrito-hello");
    }

    private void HandleUnlockQuit()
    {
        ExitApplication();
    }

    /// <summary>
    /// Also the callback that the auto-lock watch invokes. Surfaces are cleared before the database
    /// locks, so the picker, revealed secrets and any clipboard copy owned here are gone when the
    /// lock screen appears.
    /// </summary>
    private void HandleLockVault()
    {
        if (_isExiting || _form.IsDisposed || _form.VaultSetupActive)
        {
            return;
        }

        ApplyLockSurfaceClears();
        _vaultDatabase.Lock();
        _form.EnterVaultLocked();
        ApplyTrayMaintenanceEnabled();
    }

    /// <summary>Windows lock and sleep events are marshalled to the UI thread before the watch decides.</summary>
    private void OnSessionSwitch(object? sender, SessionSwitchEventArgs e)
    {
        // Only a session lock counts; unlocks and other switch reasons are ignored.
        if (e.Reason != SessionSwitchReason.SessionLock)
        {
            return;
        }

        MarshalAutoLock(VaultAutoLockTrigger.WindowsLock);
    }

    private void OnPowerModeChanged(object? sender, PowerModeChangedEventArgs e)
    {
        // Only a suspend counts; resume and status changes are ignored.
        if (e.Mode != PowerModes.Suspend)
        {
            return;
        }

        MarshalAutoLock(VaultAutoLockTrigger.Sleep);
    }

    /// <summary>
    /// SystemEvents can raise these events off the UI thread, so the request is posted to it. The
    /// form may be disposed between the check and BeginInvoke; that ObjectDisposedException is
    /// swallowed.
    /// </summary>
    private void MarshalAutoLock(VaultAutoLockTrigger trigger)
    {
        if (_isExiting || _form.IsDisposed || !_form.IsHandleCreated)
        {
            return;
        }

        if (_form.InvokeRequired)
        {
            try
            {
                _form.BeginInvoke(() => ConsiderAutoLock(trigger));
            }
            catch (ObjectDisposedException)
            {
            }

            return;
        }

        ConsiderAutoLock(trigger);
    }

    /// <summary>
    /// Queries idle time on the UI thread and hands off to the watch; the idle time is read
    /// only for the Idle trigger.
    /// </summary>
    private void ConsiderAutoLock(VaultAutoLockTrigger trigger)
    {
        if (_isExiting || _form.IsDisposed)
        {
            return;
        }

        // Example: a WindowsLock or Sleep trigger passes zero idle time. Only the Idle trigger
        // reads the time since the last input.
        var idle = trigger == VaultAutoLockTrigger.Idle
            ? LastInputIdle.GetIdle()
            : TimeSpan.Zero;
        // The watch receives the Hello wrap state, readiness, setup state, interval, trigger, idle
        // time and current UTC time. It calls HandleLockVault when it decides to lock.
        _autoLockWatch.TryLock(
            _helloEnvelope,
            _vaultDatabase.Snapshot.Ready,
            _form.VaultSetupActive,
            _preferences.AutoLockInterval,
            trigger,
            idle,
            DateTime.UtcNow,
            HandleLockVault);
    }

    /// <summary>
    /// Closing the picker also returns focus to the earlier window, through its FormClosed handler.
    /// </summary>
    private void ApplyLockSurfaceClears()
    {
        if (_picker is { IsDisposed: false })
        {
            _picker.Close();
        }

        _form.ClearRevealedSecretsForLock();
        _copySecret.ClearIfOwned();
    }

    /// <summary>
    /// Manual backup from the tray or the form. It is refused during setup, while locked, during
    /// any export or exit, and when the gate is busy.
    /// </summary>
    private void BackupContext()
    {
        if (IsVaultSetupIncomplete() || IsVaultLocked() || _form.VaultLockedActive || _isExportingBackup || _isExiting || !TryBeginMaintenanceCommand())
        {
            return;
        }

        using var dialog = new SaveFileDialog
        {
            AddExtension = true,
            DefaultExt = DailyAutoBackup.FileDialogDefaultExt,
            Filter = DailyAutoBackup.FileDialogFilter,
            FileName = _backupExportService.CreateBackupFileName(),
            InitialDirectory = BackupPickerInitialDirectory(),
            OverwritePrompt = true,
            Title = "Backup QuadaLix"
        };

        if (dialog.ShowDialog(_form) != DialogResult.OK)
        {
            return;
        }

        // The save dialog has already asked before overwriting, so an existing file here means the
        // user agreed to replace it.
        var overwrite = File.Exists(dialog.FileName);

        // Not awaited; the handler returns while the export runs.
        BackupContextAsync(dialog.FileName, overwrite);
    }

    private async Task BackupContextAsync(string destinationPath, bool overwrite)
    {
        // The flag is checked again here, since a daily backup may have started while the save
        // dialog was open.
        if (_isExportingBackup)
        {
            return;
        }

        _isExportingBackup = true;
        _form.SetBackupBusy(true);

        try
        {
            // The export runs on the thread pool. The success message shows the path the service
            // reports.
            var result = await Task.Run(() => _backupExportService.ExportUsingStoredRecoveryCodeAsync(destinationPath, overwrite));
            MessageBox.Show(_form, $"Encrypted backup created:{Environment.NewLine}{result.DestinationPath}{Environment.NewLine}{Environment.NewLine}This backup uses your recovery code.", ProductTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (MaintenanceOperationInProgressException)
        {
            ShowMaintenanceBusy();
        }
        catch (Exception exception)
        {
            MessageBox.Show(_form, "Failed to create the encrypted backup." + Environment.NewLine + Environment.NewLine + exception.Message, ProductTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            _form.SetBackupBusy(false);
            _isExportingBackup = false;
        }
    }

    /// <summary>
    /// Restore from the lock screen takes the same path as the tray command, which has no lock
    /// check.
    /// </summary>
    private void HandleUnlockRestore()
    {
        RestoreContext(BackupPickerInitialDirectory());
    }

    private void RestoreContext()
    {
        RestoreContext(BackupPickerInitialDirectory());
    }

    private string BackupPickerInitialDirectory()
        => BackupDestinationGuard.PickerInitialDirectory(_preferences.BackupDestinationPath);

    /// <summary>
    /// Order: pick the file, confirm the replacement (No is the default), then enter the
    /// passphrase. Cancelling at any step stops with nothing changed.
    /// </summary>
    private void RestoreContext(string initialDirectory)
    {
        if (IsVaultSetupIncomplete() || _isRestoringBackup || _isExiting || !TryBeginMaintenanceCommand())
        {
            return;
        }

        using var dialog = new OpenFileDialog
        {
            AddExtension = true,
            CheckFileExists = true,
            DefaultExt = DailyAutoBackup.FileDialogDefaultExt,
            Filter = DailyAutoBackup.FileDialogFilter,
            InitialDirectory = initialDirectory,
            Multiselect = false,
            Title = "Restore QuadaLix Backup"
        };

        if (dialog.ShowDialog(_form) != DialogResult.OK)
        {
            return;
        }

        var confirm = MessageBox.Show(
            _form,
            "Restore replaces the current QuadaLix vault. It does not merge." + Environment.NewLine +
            Environment.NewLine +
            "Before replacing anything, QuadaLix will automatically create a temporary rollback copy of your current data. It will then close, restore the selected backup, validate it, and restart." + Environment.NewLine +
            Environment.NewLine +
            "Continue?",
            "Replace QuadaLix Data?",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning,
            MessageBoxDefaultButton.Button2);

        if (confirm != DialogResult.Yes)
        {
            return;
        }

        using var passphraseDialog = new RestorePassphraseDialog();
        if (passphraseDialog.ShowDialog(_form) != DialogResult.OK)
        {
            return;
        }

        var passphrase = passphraseDialog.TakePassphrase();
        // Not awaited; the handler returns while preparation runs.
        RestoreContextAsync(dialog.FileName, passphrase);
    }

    /// <summary>
    /// After a successful preparation, preferences are updated for a restore over an established
    /// vault. The app then shuts down and restarts.
    /// </summary>
    private async Task RestoreContextAsync(string sourcePath, string passphrase)
    {
        var prepared = await TryPrepareRestoreAsync(sourcePath, passphrase);
        if (!prepared)
        {
            return;
        }

        SavePreferences(HelloRestoreHint.AfterEstablishedVaultRestore(_preferences));
        BeginRestoreShutdown();
    }

    /// <summary>
    /// Validates and stages the backup without replacing current data, and returns true once it is
    /// staged. A busy gate shows the busy message; other failures report that the data is
    /// unchanged. The busy state and flag are released only if the app has not begun exiting.
    /// </summary>
    private async Task<bool> TryPrepareRestoreAsync(string sourcePath, string passphrase)
    {
        if (_isRestoringBackup || _isExiting)
        {
            return false;
        }

        _isRestoringBackup = true;
        _form.SetRestoreBusy(true);

        try
        {
            var result = await Task.Run(() => _backupRestoreService.PrepareAsync(sourcePath, passphrase));
            MessageBox.Show(_form, $"Backup validated and prepared ({result.PayloadEntryCount} entries).{Environment.NewLine}{Environment.NewLine}QuadaLix will now close, replace the current data from its safety-protected staging area, and restart.", "QuadaLix Restore", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return true;
        }
        catch (MaintenanceOperationInProgressException)
        {
            ShowMaintenanceBusy();
            return false;
        }
        catch (Exception exception)
        {
            MessageBox.Show(_form, "The backup was not restored. Current QuadaLix data is unchanged." + Environment.NewLine + Environment.NewLine + exception.Message, "QuadaLix Restore", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
        finally
        {
            passphrase = string.Empty;
            if (!_isExiting)
            {
                _form.SetRestoreBusy(false);
                _isRestoringBackup = false;
            }
        }
    }

    /// <summary>
    /// Order: mark exiting and stop refreshes, hide the icon and the window, drop the open database
    /// session, apply the staged restore, then start a new process and end the message loop. A
    /// failure to apply is logged and the restart still happens. ExitThread runs even if starting
    /// the process throws.
    /// </summary>
    private async void BeginRestoreShutdown()
    {
        _isExiting = true;
        StopDashboardRefreshLifetime();
        _notifyIcon.Visible = false;
        _form.EnableExit();
        _form.Hide();
        _vaultDatabase.DropReadySession();

        try
        {
            await _backupRestoreService.ApplyPreparedAfterShutdownAsync();
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "QuadaLix could not apply the prepared restore.");
        }

        try
        {
            RestartCurrentExecutable();
        }
        finally
        {
            ExitThread();
        }
    }

    /// <summary>
    /// The start info comes from the single-instance helper for the current executable path.
    /// </summary>
    private static void RestartCurrentExecutable()
    {
        Process.Start(QuadaLixSingleInstance.CreateRestoreRestartStartInfo(Application.ExecutablePath));
    }

    /// <summary>
    /// Refused while a rebuild or restore runs, during exit, or when the gate is busy.
    /// </summary>
    private void RebuildSearchIndex()
    {
        if (_isRebuildingSearch || _isRestoringBackup || _isExiting || !TryBeginMaintenanceCommand())
        {
            return;
        }

        RebuildSearchIndexAsync();
    }

    private async Task RebuildSearchIndexAsync()
    {
        _isRebuildingSearch = true;
        _form.SetSearchRebuildBusy(true);

        try
        {
            // The rebuild runs on the thread pool. The form shows success or failure, and a busy
            // gate also shows the busy message.
            await Task.Run(async () =>
            {
                await _searchService.RebuildAsync();
            });
            _form.SetSearchRebuildResult(success: true);
        }
        catch (MaintenanceOperationInProgressException)
        {
            _form.SetSearchRebuildResult(success: false);
            ShowMaintenanceBusy();
        }
        catch
        {
            _form.SetSearchRebuildResult(success: false);
        }
        finally
        {
            _form.SetSearchRebuildBusy(false);
            _isRebuildingSearch = false;
        }
    }

    /// <summary>
    /// `&amp;&amp;` binds tighter than `||`. Exit is allowed when there is no active operation, or
    /// when a restore is staged and the active operation is a Restore in its Prepared phase.
    /// Example: a running Backup gives false; a Prepared Restore with HasPreparedRestore true gives
    /// true.
    /// </summary>
    internal static bool CanExitForMaintenance(
        MaintenanceOperationState? activeOperation,
        bool hasPreparedRestore)
        => activeOperation is null
           || hasPreparedRestore
           && activeOperation?.Kind == MaintenanceOperationKind.Restore
           && activeOperation.Phase == MaintenanceOperationPhase.Prepared;

    /// <summary>
    /// `_exitInProgress` blocks re-entry while the daily backup is awaited. A blocked exit resets
    /// it and explains why. The active operation is never null at that point, because a null
    /// operation always allows exit.
    /// </summary>
    private async void ExitApplication()
    {
        if (_isExiting || _exitInProgress)
        {
            return;
        }

        _exitInProgress = true;

        try
        {
            await CompleteDailyAutoBackupBeforeExitAsync();
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "QuadaLix could not finish the daily automatic backup before exit.");
        }

        var activeOperation = _maintenanceGate.ActiveOperation;
        if (!CanExitForMaintenance(activeOperation, _backupRestoreService.HasPreparedRestore))
        {
            _exitInProgress = false;
            ShowMaintenanceExitBlocked(activeOperation!);
            return;
        }

        // EnableExit is called before Close. Both the form's FormClosed handler and this call end
        // the message loop.
        _isExiting = true;
        StopDashboardRefreshLifetime();
        _notifyIcon.Visible = false;
        _form.EnableExit();
        _form.Close();
        ExitThread();
    }

    /// <summary>
    /// Exit waits for a running daily automatic backup, then runs its own attempt when a daily
    /// backup can still be started.
    /// </summary>
    private async Task CompleteDailyAutoBackupBeforeExitAsync()
    {
        var outstanding = _dailyAutoBackupTask;
        if (outstanding is not null && !outstanding.IsCompleted)
        {
            await outstanding;
        }

        if (!CanStartDailyAutoBackup(requireQuiet: false))
        {
            return;
        }

        await RunDailyAutoBackupAsync();
    }

    /// <summary>
    /// Returns a completed task when a backup is not allowed, so callers can await in either case.
    /// </summary>
    private Task ConsiderDailyAutoBackupAsync(bool requireQuiet)
    {
        if (!CanStartDailyAutoBackup(requireQuiet))
        {
            return Task.CompletedTask;
        }

        return RunDailyAutoBackupAsync();
    }

    /// <summary>
    /// Requires: not exiting, form alive, no export running, no daily task running, setup finished
    /// and not showing, and the database ready. Quiet mode also requires no exit in progress, no
    /// refresh and an idle gate. Example: a timer tick during a refresh skips, while the exit path
    /// proceeds despite the same refresh.
    /// </summary>
    private bool CanStartDailyAutoBackup(bool requireQuiet)
    {
        if (_isExiting || _form.IsDisposed || _isExportingBackup)
        {
            return false;
        }

        if (requireQuiet && _exitInProgress)
        {
            return false;
        }

        var outstanding = _dailyAutoBackupTask;
        if (outstanding is not null && !outstanding.IsCompleted)
        {
            return false;
        }

        if (IsVaultSetupIncomplete() || _form.VaultSetupActive)
        {
            return false;
        }

        if (!_vaultDatabase.Snapshot.Ready)
        {
            return false;
        }

        if (requireQuiet && (Volatile.Read(ref _isRefreshing) != 0 || _maintenanceGate.IsActive))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// The flag is set before the core starts and is reset in the core's finally. Storing the task
    /// lets exit and later checks see it.
    /// </summary>
    private Task RunDailyAutoBackupAsync()
    {
        if (_isExportingBackup)
        {
            return Task.CompletedTask;
        }

        _isExportingBackup = true;
        var task = RunDailyAutoBackupCoreAsync();
        _dailyAutoBackupTask = task;
        return task;
    }

    private async Task RunDailyAutoBackupCoreAsync()
    {
        try
        {
            var folder = BackupDestinationGuard.Resolve(_preferences.BackupDestinationPath);
            // The service receives the resolved folder and the current local time. Exceptions are
            // logged here and never reach the timer or exit.
            await Task.Run(() => _backupExportService.TryWriteDailyAutoBackupAsync(folder, DateTime.Now));
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "QuadaLix could not write the daily automatic backup.");
        }
        finally
        {
            _isExportingBackup = false;
        }
    }
}
