/*
 * These tests cover the tray-side helpers. They check that preferences survive a save and load and
 * fall back to defaults when the file can't be used. They check that a copied account secret is
 * cleared from the clipboard after a delay, and that the secret picker lists and filters accounts.
 * They also check the single-instance handshake between launches and global hotkey registration.
 * Clipboard and hotkey tests go through UiThread.Run, and the clipboard and picker tests first
 * open a real vault through OpenVaultAsync.
 */
using Microsoft.Extensions.Logging.Abstractions;
using PelriTo.Server.Models.Vault;
using PelriTo.Server.Services;
using PelriTo.Server.Services.Vault;
using QuadaLix.Kernel;

namespace QuadaLix.Tests;

public sealed class TrayHelpersTests : IDisposable
{
    /// <summary>
    /// Each test gets a fresh, uniquely named folder that exists from construction. Dispose deletes
    /// it recursively.
    /// </summary>
    private readonly string _folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "quadalix-tray-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// Set only by OpenVaultAsync, so it stays null in tests that never open a vault. That is why
    /// Dispose uses ?. and why the Lock call later needs !.
    /// </summary>
    private VaultDatabase? _database;

    public void Dispose()
    {
        // The database is disposed before the folder is deleted, so the vault files under it are
        // closed first.
        _database?.Dispose();
        Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public void PreferencesSavedByOneRunAreReadByTheNext()
    {
        var path = Path.Combine(_folder, PelriToPreferencesFile.FileName);
        // Writing the defaults first means the later TrySave must overwrite an existing file
        // rather than create a new one.
        Assert.True(PelriToPreferencesFile.TrySave(path, PelriToPreferences.Default));
        // The fields are set explicitly, including a dictionary with two entries, so the round
        // trip covers the dictionary as well as the plain values.
        var saved = new PelriToPreferences(
            GlobalHotkeyCombination.CtrlShiftSpace,
            SecretPickerHotkeyEnabled: false,
            LastDestination: PelriToDestination.Accounts,
            SelectedRecords: new Dictionary<PelriToDestination, long> { [PelriToDestination.Notes] = 7, [PelriToDestination.Accounts] = 12 },
            BackupDestinationPath: Path.Combine(_folder, "backups"),
            AutoLockInterval: VaultAutoLockInterval.OneHour,
            VaultSetupComplete: true,
            VaultSetupHelloRequested: true,
            SuggestHelloAfterRestore: true,
            StartWithWindows: false);
        Assert.True(PelriToPreferencesFile.TrySave(path, saved));

        var loaded = PelriToPreferencesFile.Load(path);

        // Record equality compares the dictionary by reference. Swapping in saved's dictionary
        // lets this line compare every other field, and the next line compares the dictionary
        // contents.
        Assert.Equal(saved, loaded with { SelectedRecords = saved.SelectedRecords });
        Assert.Equal(saved.SelectedRecords, loaded.SelectedRecords);
    }

    [Fact]
    public void PreferencesLoadGivesTheDefaultsForAMissingDamagedOrForeignFile()
    {
        var path = Path.Combine(_folder, PelriToPreferencesFile.FileName);
        // No file exists yet, so Load must return the defaults without failing.
        Assert.Equal(PelriToPreferences.Default, PelriToPreferencesFile.Load(path));

        // This JSON is cut off mid-string.
        File.WriteAllText(path, "{\"format_version\": 1, \"secret_picker_hotkey\": \"CtrlShi");
        Assert.Equal(PelriToPreferences.Default, PelriToPreferencesFile.Load(path));

        // This file is valid JSON, but its format_version differs from the one used above.
        File.WriteAllText(path, "{\"format_version\": 2, \"secret_picker_hotkey_enabled\": false}");
        Assert.Equal(PelriToPreferences.Default, PelriToPreferencesFile.Load(path));

        // The values here are names Load doesn't accept. The whole result is still the defaults,
        // not a partial mix with the readable fields.
        File.WriteAllText(path, "{\"format_version\": 1, \"secret_picker_hotkey\": \"AltF4\", \"last_destination\": \"Nowhere\"}");
        Assert.Equal(PelriToPreferences.Default, PelriToPreferencesFile.Load(path));
    }

    [Fact]
    public void CopiedSecretIsClearedLaterUnlessAnotherProgramReplacedIt() => UiThread.Run(async () =>
    {
        var (accounts, secrets) = await OpenVaultAsync();
        var bank = await CreateAccountAsync(accounts, secrets, "Bank", "Blue-Harbor-42-Quiet!");
        var mail = await CreateAccountAsync(accounts, secrets, "Mail", "Green-Meadow-17-Calm!");
        // The clear delay is 300 ms, and each wait below is 900 ms, three times that, so the clear
        // should have run by the time it is checked.
        using var controller = new AccountSecretCopyController(secrets, new WindowsAccountClipboard(), TimeSpan.FromMilliseconds(300));

        Assert.True(await controller.TryCopyAsync(bank));
        Assert.Equal("Blue-Harbor-42-Quiet!", Clipboard.GetText());
        await Task.Delay(900);
        // The delayed clear empties the clipboard because it still holds the text the controller
        // put there.
        Assert.Equal(string.Empty, Clipboard.GetText());

        Assert.True(await controller.TryCopyAsync(mail));
        // Replacing the clipboard text before the delay ends makes the controller's clear leave it
        // alone.
        Clipboard.SetText("pasted by another program");
        await Task.Delay(900);
        Assert.Equal("pasted by another program", Clipboard.GetText());
    });

    [Fact]
    public void CopyFailsWithoutTouchingTheClipboardWhenTheSecretCannotBeRead() => UiThread.Run(async () =>
    {
        var (accounts, secrets) = await OpenVaultAsync();
        var bank = await CreateAccountAsync(accounts, secrets, "Bank", "Blue-Harbor-42-Quiet!");
        // This account gets no secret, so there is nothing for the controller to copy.
        var bare = (await accounts.CreateAsync(new CreateAccountCommand("No secret", null, null, null, VaultChangeOrigin.User))).Value!.Id;
        Clipboard.SetText("what the user had");
        // No delay is given, so the test clears the clipboard itself with ClearIfOwned instead of
        // waiting.
        using var controller = new AccountSecretCopyController(secrets, new WindowsAccountClipboard());

        Assert.False(await controller.TryCopyAsync(bare));
        Assert.True(await controller.TryCopyAsync(bank));
        // The clipboard still holds the controller's copy, so ClearIfOwned empties it.
        controller.ClearIfOwned();
        Assert.Equal(string.Empty, Clipboard.GetText());

        Clipboard.SetText("what the user had");
        // Locking the vault makes the secret unreadable, so the copy must fail and the user's text
        // must stay on the clipboard.
        _database!.Lock();
        Assert.False(await controller.TryCopyAsync(bank));
        Assert.Equal("what the user had", Clipboard.GetText());
    });

    [Fact]
    public async Task PickerEntriesAreTheLiveAccountsWithASecretAndTheFilterKeepsMatches()
    {
        var (accounts, secrets) = await OpenVaultAsync();
        var zeta = await CreateAccountAsync(accounts, secrets, "zeta mail", "Blue-Harbor-42-Quiet!");
        var bank = await CreateAccountAsync(accounts, secrets, "Bank", "Green-Meadow-17-Calm!");
        await accounts.CreateAsync(new CreateAccountCommand("no secret", null, null, null, VaultChangeOrigin.User));
        var archived = await CreateAccountAsync(accounts, secrets, "Archived", "Red-Canyon-93-Still!");
        await accounts.SoftDeleteAsync(new AccountLifecycleCommand(archived, VaultChangeOrigin.User));
        var alpha = await CreateAccountAsync(accounts, secrets, "alpha Mail", "Gold-Forest-58-Bright!");

        // Build combines the live account list with the ids that have secrets. The account without
        // a secret and the soft-deleted one drop out.
        var entries = AccountSecretEntries.Build(await accounts.ListAsync(includeDeleted: false), await secrets.ListAccountIdsWithSecretsAsync());

        // The expected order is alpha Mail, Bank, zeta mail. This is case-insensitive by title: an
        // ordinal order would put "Bank" first, since 'B' sorts before 'a'.
        Assert.Equal(new (long, string)[] { (alpha, "alpha Mail"), (bank, "Bank"), (zeta, "zeta mail") }, entries);
        var named = entries.Select(entry => (entry.Id, Name: entry.Title)).ToList();
        // The filter trims " MAIL " and matches regardless of case, so both mail titles match and
        // Bank does not.
        Assert.Equal(new (long, string)[] { (alpha, "alpha Mail"), (zeta, "zeta mail") }, AccountSecretEntries.Filter(named, " MAIL "));
        // A blank filter returns the same list instance unchanged.
        Assert.Same(named, AccountSecretEntries.Filter(named, "  "));
        Assert.Empty(AccountSecretEntries.Filter(named, "nothing"));
    }

    [Fact]
    public void ASecondLaunchSignalsTheRunningInstanceWhichIsTheOnlyOne()
    {
        using var signals = new SemaphoreSlim(0);
        // The first Acquire in the folder becomes the primary and stays so for the whole test.
        using var primary = QuadaLixSingleInstance.Acquire([], _folder);
        Assert.True(primary.IsPrimary);

        // One launch signals while the first is still starting, one once it listens.
        foreach (var listening in new[] { false, true })
        {
            using var second = QuadaLixSingleInstance.Acquire([QuadaLixLaunchArgs.TrayArgument], _folder);
            Assert.False(second.IsPrimary);
            second.SignalPrimary();
            if (!listening)
            {
                // The listener starts only after the first launch has already signalled, so that
                // earlier signal must still be delivered. The second pass reuses this listener.
                primary.ListenForSecondLaunch(() => signals.Release());
            }

            Assert.True(signals.Wait(TimeSpan.FromSeconds(10)));
        }

        // No extra release arrives, so each launch's signal was delivered exactly once.
        Assert.False(signals.Wait(TimeSpan.FromMilliseconds(500)));
    }

    [Fact]
    public async Task TheRestartAfterARestoreWaitsForTheOldInstanceToLetGo()
    {
        var start = QuadaLixSingleInstance.CreateRestoreRestartStartInfo("/opt/QuadaLix/QuadaLix.exe");
        Assert.Equal("mono", start.FileName);
        // The executable path is quoted so that a path with spaces stays one argument ahead of
        // RestartArgument.
        Assert.Equal("\"/opt/QuadaLix/QuadaLix.exe\" " + QuadaLixSingleInstance.RestartArgument, start.Arguments);

        var old = QuadaLixSingleInstance.Acquire([], _folder);
        // Acquire with the restart argument blocks while the old instance holds the folder. It
        // runs on another task so this test can release the old one.
        var restarted = Task.Run(() => QuadaLixSingleInstance.Acquire([QuadaLixSingleInstance.RestartArgument], _folder));
        await Task.Delay(600);
        // After 600 ms the restarted launch is still waiting rather than giving up or taking over.
        Assert.False(restarted.IsCompleted);

        old.Dispose();
        // Once the old instance is disposed, the waiting Acquire finishes and the restarted
        // instance becomes the primary.
        using var next = await restarted;
        Assert.True(next.IsPrimary);
    }

    [Fact]
    public void HotkeyChangesAreAppliedAndATakenCombinationIsRefused() => UiThread.Run(() =>
    {
        using var otherProgram = new X11GlobalHotkeyRegistrar();
        // A separate registrar holds CtrlShiftF9, standing in for another program.
        otherProgram.TryRegister(1, GlobalHotkeyCatalog.For(GlobalHotkeyCombination.CtrlShiftF9));
        using var hotkey = new GlobalHotkeyController(new X11GlobalHotkeyRegistrar(), GlobalHotkeyCatalog.Default);
        // The default combination is CtrlShiftF12, and it registers at construction.
        Assert.Equal(new GlobalHotkeyState(GlobalHotkeyCombination.CtrlShiftF12, GlobalHotkeyRegistrationStatus.Registered), hotkey.State);

        var refused = hotkey.Apply(GlobalHotkeyCombination.CtrlShiftF9);
        Assert.False(refused.Accepted);
        // A refused Apply keeps the previous combination registered.
        Assert.Equal(new GlobalHotkeyState(GlobalHotkeyCombination.CtrlShiftF12, GlobalHotkeyRegistrationStatus.Registered), refused.State);

        var accepted = hotkey.Apply(GlobalHotkeyCombination.CtrlShiftSpace);
        Assert.True(accepted.Accepted);
        Assert.Equal(GlobalHotkeyRegistrationStatus.Registered, hotkey.State.Status);

        Assert.True(hotkey.Disable().IsDisabled);
    });

    [Fact]
    public void AHotkeyTheSystemRefusesAtStartIsUnavailableNotACrash() => UiThread.Run(() =>
    {
        using var otherProgram = new X11GlobalHotkeyRegistrar();
        otherProgram.TryRegister(1, GlobalHotkeyCatalog.For(GlobalHotkeyCombination.CtrlShiftF9));

        // A combination that is already taken at construction gives the Unavailable status instead
        // of throwing.
        using var taken = new GlobalHotkeyController(new X11GlobalHotkeyRegistrar(), GlobalHotkeyCombination.CtrlShiftF9);
        Assert.Equal(GlobalHotkeyRegistrationStatus.Unavailable, taken.State.Status);
        // When enabled is false, the controller starts Disabled without registering anything.
        using var off = new GlobalHotkeyController(new X11GlobalHotkeyRegistrar(), GlobalHotkeyCatalog.Default, enabled: false);
        Assert.Equal(GlobalHotkeyRegistrationStatus.Disabled, off.State.Status);
    });

    /// <summary>
    /// Creates a new vault in a "vault" subfolder and keeps the database in _database for Dispose
    /// and Lock. Both services share one journal repository.
    /// </summary>
    private async Task<(AccountService Accounts, AccountSecretService Secrets)> OpenVaultAsync()
    {
        var paths = new QuadaLixPaths(Path.Combine(_folder, "vault"));
        _database = new VaultDatabase(paths, new VaultKeyService(paths.Files), NullLogger<VaultDatabase>.Instance);
        Assert.True((await _database.CreateNewVaultAsync()).Ready);
        var journal = new VaultJournalRepository();
        return (
            new AccountService(_database, new AccountRepository(), journal, new SearchIndexService(_database, new MaintenanceOperationGate())),
            new AccountSecretService(_database, new AccountRepository(), new AccountSecretRepository(), journal));
    }

    /// <summary>
    /// Creates an account with only a title, asserts that its password secret was stored, and
    /// returns the account id.
    /// </summary>
    private static async Task<long> CreateAccountAsync(AccountService accounts, AccountSecretService secrets, string title, string secret)
    {
        var account = (await accounts.CreateAsync(new CreateAccountCommand(title, null, null, null, VaultChangeOrigin.User))).Value!;
        Assert.True((await secrets.SetSecretAsync(new SetAccountSecretCommand(account.Id, secret, AccountSecretFormat.Password, VaultChangeOrigin.User))).Succeeded);
        return account.Id;
    }
}
