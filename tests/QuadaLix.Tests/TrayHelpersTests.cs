using PelriTo.Server.Models.Vault;
using PelriTo.Server.Services;
using PelriTo.Server.Services.Vault;

namespace QuadaLix.Tests;

public sealed class TrayHelpersTests : IDisposable
{
    private readonly string _folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "quadalix-tray-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void PreferencesSavedByOneRunAreReadByTheNext()
    {
        var path = Path.Combine(_folder, PelriToPreferencesFile.FileName);
        Assert.True(PelriToPreferencesFile.TrySave(path, PelriToPreferences.Default));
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

        Assert.Equal(saved, loaded with { SelectedRecords = saved.SelectedRecords });
        Assert.Equal(saved.SelectedRecords, loaded.SelectedRecords);
    }

    [Fact]
    public void PreferencesLoadGivesTheDefaultsForAMissingDamagedOrForeignFile()
    {
        var path = Path.Combine(_folder, PelriToPreferencesFile.FileName);
        Assert.Equal(PelriToPreferences.Default, PelriToPreferencesFile.Load(path));

        File.WriteAllText(path, "{\"format_version\": 1, \"secret_picker_hotkey\": \"CtrlShi");
        Assert.Equal(PelriToPreferences.Default, PelriToPreferencesFile.Load(path));

        File.WriteAllText(path, "{\"format_version\": 2, \"secret_picker_hotkey_enabled\": false}");
        Assert.Equal(PelriToPreferences.Default, PelriToPreferencesFile.Load(path));

        File.WriteAllText(path, "{\"format_version\": 1, \"secret_picker_hotkey\": \"AltF4\", \"last_destination\": \"Nowhere\"}");
        Assert.Equal(PelriToPreferences.Default, PelriToPreferencesFile.Load(path));
    }

    [Fact]
    public async Task CopiedSecretIsClearedLaterUnlessAnotherProgramReplacedIt()
    {
        var secrets = new SecretsDouble { [5] = "s3cret-five", [6] = "s3cret-six" };
        var clipboard = new WindowsAccountClipboard();
        using var controller = new AccountSecretCopyController(secrets, clipboard, TimeSpan.FromMilliseconds(300));

        Assert.True(await controller.TryCopyAsync(5));
        Assert.Equal("s3cret-five", Clipboard.GetText());
        await Task.Delay(900);
        Assert.Equal(string.Empty, Clipboard.GetText());

        Assert.True(await controller.TryCopyAsync(6));
        Clipboard.SetText("pasted by another program");
        await Task.Delay(900);
        Assert.Equal("pasted by another program", Clipboard.GetText());
    }

    [Fact]
    public async Task CopyFailsWithoutTouchingTheClipboardWhenTheSecretCannotBeRead()
    {
        var secrets = new SecretsDouble { [5] = "s3cret-five" };
        Clipboard.SetText("what the user had");
        using var controller = new AccountSecretCopyController(secrets, new WindowsAccountClipboard());

        Assert.False(await controller.TryCopyAsync(99));
        secrets.Unavailable = true;
        Assert.False(await controller.TryCopyAsync(5));
        Assert.Equal("what the user had", Clipboard.GetText());

        secrets.Unavailable = false;
        Assert.True(await controller.TryCopyAsync(5));
        controller.ClearIfOwned();
        Assert.Equal(string.Empty, Clipboard.GetText());
    }

    [Fact]
    public void PickerEntriesAreTheLiveAccountsWithASecretAndTheFilterKeepsMatches()
    {
        var now = DateTimeOffset.UtcNow;
        AccountRecord Account(long id, string title, DateTimeOffset? deleted = null) =>
            new(id, title, "login", null, null, now, now, deleted, "manual", null);
        var accounts = new[] { Account(1, "zeta mail"), Account(2, "Bank"), Account(3, "no secret"), Account(4, "Archived", now), Account(5, "alpha Mail") };

        var entries = AccountSecretEntries.Build(accounts, new ReadOnlyHashSet<long>([1, 2, 4, 5]));

        Assert.Equal(new (long, string)[] { (5, "alpha Mail"), (2, "Bank"), (1, "zeta mail") }, entries);
        var named = entries.Select(entry => (entry.Id, Name: entry.Title)).ToList();
        Assert.Equal(new (long, string)[] { (5, "alpha Mail"), (1, "zeta mail") }, AccountSecretEntries.Filter(named, " MAIL "));
        Assert.Same(named, AccountSecretEntries.Filter(named, "  "));
        Assert.Empty(AccountSecretEntries.Filter(named, "nothing"));
    }

    [Fact]
    public void ASecondLaunchSignalsTheRunningInstanceWhichIsTheOnlyOne()
    {
        using var signalled = new ManualResetEventSlim();
        using var primary = QuadaLixSingleInstance.Acquire(_folder, []);
        primary.ListenForSecondLaunch(signalled.Set);
        Assert.True(primary.IsPrimary);

        using (var second = QuadaLixSingleInstance.Acquire(_folder, [QuadaLixLaunchArgs.TrayArgument]))
        {
            Assert.False(second.IsPrimary);
            Assert.True(second.TrySignalPrimary());
        }

        Assert.True(signalled.Wait(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task TheRestartAfterARestoreWaitsForTheOldInstanceToLetGo()
    {
        var start = QuadaLixSingleInstance.CreateRestoreRestartStartInfo("/opt/QuadaLix/QuadaLix.exe");
        Assert.Equal("mono", start.FileName);
        Assert.Equal("\"/opt/QuadaLix/QuadaLix.exe\" " + QuadaLixSingleInstance.RestartArgument, start.Arguments);

        var old = QuadaLixSingleInstance.Acquire(_folder, []);
        var restarted = Task.Run(() => QuadaLixSingleInstance.Acquire(_folder, [QuadaLixSingleInstance.RestartArgument]));
        await Task.Delay(600);
        Assert.False(restarted.IsCompleted);

        old.Dispose();
        using var next = await restarted;
        Assert.True(next.IsPrimary);
    }

    [Fact]
    public void HotkeyChangesAreAppliedAndATakenCombinationIsRefused()
    {
        using var otherProgram = new X11GlobalHotkeyRegistrar();
        Assert.True(otherProgram.TryRegister(1, GlobalHotkeyCatalog.For(GlobalHotkeyCombination.CtrlShiftF9)));
        using var hotkey = new GlobalHotkeyController(new X11GlobalHotkeyRegistrar(), GlobalHotkeyCatalog.Default);
        Assert.Equal(new GlobalHotkeyState(GlobalHotkeyCombination.CtrlShiftF12, GlobalHotkeyRegistrationStatus.Registered), hotkey.State);

        var refused = hotkey.Apply(GlobalHotkeyCombination.CtrlShiftF9);
        Assert.False(refused.Accepted);
        Assert.Equal(new GlobalHotkeyState(GlobalHotkeyCombination.CtrlShiftF12, GlobalHotkeyRegistrationStatus.Registered), refused.State);

        var accepted = hotkey.Apply(GlobalHotkeyCombination.CtrlShiftSpace);
        Assert.True(accepted.Accepted);
        Assert.Equal(GlobalHotkeyRegistrationStatus.Registered, hotkey.State.Status);
        Assert.False(otherProgram.TryRegister(2, GlobalHotkeyCatalog.For(GlobalHotkeyCombination.CtrlShiftSpace)));
        Assert.True(otherProgram.TryRegister(3, GlobalHotkeyCatalog.For(GlobalHotkeyCombination.CtrlShiftF12)));

        Assert.True(hotkey.Disable().IsDisabled);
        Assert.True(otherProgram.TryRegister(2, GlobalHotkeyCatalog.For(GlobalHotkeyCombination.CtrlShiftSpace)));
    }

    [Fact]
    public void AHotkeyTheSystemRefusesAtStartIsUnavailableNotACrash()
    {
        using var otherProgram = new X11GlobalHotkeyRegistrar();
        Assert.True(otherProgram.TryRegister(1, GlobalHotkeyCatalog.For(GlobalHotkeyCombination.CtrlShiftF9)));

        using var taken = new GlobalHotkeyController(new X11GlobalHotkeyRegistrar(), GlobalHotkeyCombination.CtrlShiftF9);
        using var withoutUser32 = new GlobalHotkeyController(new WindowsGlobalHotkeyRegistrar(), GlobalHotkeyCatalog.Default);

        Assert.Equal(GlobalHotkeyRegistrationStatus.Unavailable, taken.State.Status);
        Assert.Equal(GlobalHotkeyRegistrationStatus.Unavailable, withoutUser32.State.Status);
        Assert.Equal(GlobalHotkeyRegistrationStatus.Disabled, new GlobalHotkeyController(new X11GlobalHotkeyRegistrar(), GlobalHotkeyCatalog.Default, enabled: false).State.Status);
    }

    [Fact]
    public void IdleTimeGrowsWhileNobodyTypes()
    {
        var before = LastInputIdle.GetIdle();
        Thread.Sleep(1200);
        Assert.True(LastInputIdle.GetIdle() - before >= TimeSpan.FromSeconds(1));
    }

    /// <summary>The account secret reads the copy controller uses; the rest of the service is not reached.</summary>
    private sealed class SecretsDouble : Dictionary<long, string>, IAccountSecretService
    {
        internal bool Unavailable { get; set; }

        public Task<string> GetSecretAsync(long accountId, CancellationToken cancellationToken = default) =>
            Unavailable ? throw new InvalidOperationException("The vault is locked.") : Task.FromResult(TryGetValue(accountId, out var secret) ? secret : null!);

        public Task<VaultOperationResult<AccountSecretSaveStatus>> SetSecretAsync(SetAccountSecretCommand command, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<VaultOperationResult<AccountSecretSaveStatus>> ClearSecretAsync(ClearAccountSecretCommand command, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<AccountSecretSaveStatus> GetStatusAsync(long accountId, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<IReadOnlySet<long>> ListAccountIdsWithSecretsAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public string GeneratePassword(PasswordGenerationOptions? options = null) => throw new NotSupportedException();
        public string GeneratePassphrase(PassphraseGenerationOptions? options = null) => throw new NotSupportedException();
        public AccountSecretStrengthAssessment Assess(string value, AccountSecretFormat format) => throw new NotSupportedException();
    }
}
