using System.Drawing;
using Microsoft.Extensions.Logging.Abstractions;
using PelriTo.Server;
using PelriTo.Server.Models.Vault;
using PelriTo.Server.Services;
using PelriTo.Server.Services.Vault;
using PelriTo.Server.UI;
using QuadaLix.App.UI.PelriTo;
using QuadaLix.Kernel;

namespace QuadaLix.Tests;

/// <summary>Mono's WinForms is not safe for two test threads at once: these classes run alone.</summary>
[CollectionDefinition(nameof(PeopleAccountsPagesTests), DisableParallelization = true)]
public sealed class PagesCollection;

/// <summary>
/// The People and Accounts pages over the real services on a temporary vault, each hosted in a
/// plain form under Xvfb. Page work runs on this thread with the WinForms message loop pumped.
/// </summary>
[Collection(nameof(PeopleAccountsPagesTests))]
public sealed class PeopleAccountsPagesTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "quadalix-pages-" + Guid.NewGuid().ToString("N"));
    private readonly VaultDatabase _database;
    private readonly PersonService _people;
    private readonly AccountService _accounts;
    private readonly AccountSecretService _secrets;
    private readonly AccountSecretCopyController _copySecret;

    public PeopleAccountsPagesTests()
    {
        var paths = new QuadaLixPaths(_folder);
        _database = new VaultDatabase(paths, new VaultKeyService(paths.Files), NullLogger<VaultDatabase>.Instance);
        var journal = new VaultJournalRepository();
        var search = new SearchIndexService(_database, new MaintenanceOperationGate());
        _people = new PersonService(_database, new PersonRepository(), journal, search);
        _accounts = new AccountService(_database, new AccountRepository(), journal, search);
        _secrets = new AccountSecretService(_database, new AccountRepository(), new AccountSecretRepository(), journal);
        _copySecret = new AccountSecretCopyController(_secrets, new WindowsAccountClipboard());
    }

    public void Dispose()
    {
        UiThread.Run(_copySecret.Dispose);
        _database.Dispose();
        Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public void PeoplePageCreatesAndEditsAPersonWithItsHistory() => OnUiThread(async () =>
    {
        var page = await ShowPeoplePageAsync();
        page.BeginNewForTest();
        page.SetEditorForTest("Ada Lovelace", "Analyst");
        await page.SaveForTestAsync();
        Assert.Equal((1, "Person added."), (page.PersonItemCount, page.StatusText));

        page.SetEditorForTest("Ada Lovelace", "Lead analyst");
        await page.SaveForTestAsync();
        var person = (await _people.GetAsync(page.SelectedPersonId!.Value))!;
        Assert.Equal(("Ada Lovelace", "Lead analyst"), (person.Name, person.Role));
        Assert.Equal(2, page.HistoryItemCount);
    });

    [Fact]
    public void PeoplePageDeletesShowsDeletedAndRestoresAPerson() => OnUiThread(async () =>
    {
        var page = await ShowPeoplePageAsync(new CreatePersonCommand("Grace Hopper", "Admiral", VaultChangeOrigin.User));
        Assert.True(await page.OpenRecordAsync((await _people.ListAsync()).Single().Id));

        await page.DeleteOrRestoreForTestAsync();
        Assert.Equal((0, "Person deleted."), (page.PersonItemCount, page.StatusText));

        await page.ToggleDeletedForTestAsync();
        Assert.Equal(1, page.PersonItemCount);
        Assert.True(await page.OpenRecordAsync((await _people.ListAsync(includeDeleted: true)).Single().Id));
        Assert.Equal("&Restore", page.DeleteRestoreButtonText);

        await page.DeleteOrRestoreForTestAsync();
        Assert.Equal(("Person restored.", "&Delete"), (page.StatusText, page.DeleteRestoreButtonText));
        Assert.Null(Assert.Single(await _people.ListAsync()).DeletedAt);
        Assert.Equal(3, page.HistoryItemCount);

        await page.DeleteOrRestoreForTestAsync();
        var row = PelriToPageTheme.ControlsOfType<ListView>(page).First().Items[0];
        Assert.Equal("Deleted", row.SubItems[2].Text);
        row.Selected = false;
        row.Selected = true;
        Assert.Equal("&Restore", page.DeleteRestoreButtonText);
    });

    [Fact]
    public void PeoplePageShowsTheValidationMessageForAnEmptyName() => OnUiThread(async () =>
    {
        var page = await ShowPeoplePageAsync();
        page.BeginNewForTest();
        page.SetEditorForTest("  ", "Analyst");
        await page.SaveForTestAsync();
        Assert.Equal("Name is required.", page.ValidationText);
        Assert.Empty(await _people.ListAsync());
    });

    [Fact]
    public void AccountsPageCreatesEditsDeletesAndRestoresAnAccountWithItsHistory() => OnUiThread(async () =>
    {
        var (page, _) = await ShowAccountsPageAsync();
        page.BeginNewForTest();
        page.SetEditorForTest("Mail", "ada", "mail.example.org", "Work mail");
        await page.SaveForTestAsync();
        page.SetEditorForTest("Mail", "ada.lovelace", "https://mail.example.org", "Work mail");
        await page.SaveForTestAsync();
        var account = (await _accounts.GetAsync(page.SelectedAccountId!.Value))!;
        Assert.Equal("ada.lovelace", account.Login);

        await page.DeleteOrRestoreForTestAsync();
        Assert.Equal((0, "Account deleted."), (page.AccountItemCount, page.StatusText));
        await page.ToggleDeletedForTestAsync();
        Assert.True(await page.OpenRecordAsync(account.Id));
        await page.DeleteOrRestoreForTestAsync();
        Assert.Equal("Account restored.", page.StatusText);
        Assert.Equal(4, page.HistoryItemCount);
    });

    [Fact]
    public void AccountsPageShowsTheValidationMessageForAnAddressWithCredentials() => OnUiThread(async () =>
    {
        var (page, _) = await ShowAccountsPageAsync();
        page.BeginNewForTest();
        page.SetEditorForTest("Mail", "ada", "https://ada:secret@mail.example.org", string.Empty);
        await page.SaveForTestAsync();
        Assert.Equal("URL must not contain embedded credentials.", page.ValidationText);
        Assert.Empty(await _accounts.ListAsync());
    });

    [Fact]
    public void AccountsPageSavesAStrongSecretAndShowsItsStatusAndStrengthAtRest() => OnUiThread(async () =>
    {
        var (page, account) = await ShowAccountsPageAsync(withAccount: true);
        page.TypeSecretForTest("Vr7#kq!Lm2@xZp9$Tw4", AccountSecretFormat.Password);
        Assert.Equal((SecretFieldPhase.Edited, "Strength: Strong"), (page.SecretPhase, page.StrengthText));

        await page.SaveSecretForTestAsync();
        Assert.Equal("Vr7#kq!Lm2@xZp9$Tw4", await _secrets.GetSecretAsync(account.Id));
        Assert.Equal((SecretFieldPhase.Resting, string.Empty, "Secret saved."), (page.SecretPhase, page.SecretText, page.StatusText));
        Assert.StartsWith("A password is stored", page.SecretStatusText);
        Assert.Equal("Strength: Strong", page.StrengthText);
        Assert.Equal("Yes", page.ListedSecretColumn(account.Id));
    });

    [Fact]
    public void AccountsPageRefusesAWeakSecretWithItsGuidance() => OnUiThread(async () =>
    {
        var (page, account) = await ShowAccountsPageAsync(withAccount: true);
        page.TypeSecretForTest("password", AccountSecretFormat.Password);
        await page.SaveSecretForTestAsync();
        Assert.StartsWith("The secret does not meet the recommended security rules.", page.ValidationText);
        Assert.Equal(new[] { "Strength: Weak", "Use at least 16 characters.", "Use at least three character classes.", "Avoid common passwords." },
            page.StrengthText.Split([Environment.NewLine], StringSplitOptions.None));
        Assert.False((await _secrets.GetStatusAsync(account.Id)).HasSecret);

        page.TypeSecretForTest("plum-orbit-plum-orbit-plum-orbit", AccountSecretFormat.Passphrase);
        await page.SaveSecretForTestAsync();
        Assert.StartsWith("The secret does not meet the recommended security rules.", page.ValidationText);
        Assert.False((await _secrets.GetStatusAsync(account.Id)).HasSecret);
    });

    [Fact]
    public void AccountsPageRevealsTheStoredSecretAndClearsItForLock() => OnUiThread(async () =>
    {
        var (page, account) = await ShowAccountsPageAsync(withAccount: true, secret: "plum-orbit-canvas-lantern-meadow-quartz");
        Assert.Equal((SecretFieldPhase.Resting, string.Empty), (page.SecretPhase, page.SecretText));

        await page.RevealOrHideForTestAsync();
        Assert.Equal((SecretFieldPhase.Loaded, "plum-orbit-canvas-lantern-meadow-quartz", false), (page.SecretPhase, page.SecretText, page.SecretMasked));

        page.ClearRevealedSecrets();
        Assert.Equal((SecretFieldPhase.Resting, string.Empty, true), (page.SecretPhase, page.SecretText, page.SecretMasked));
    });

    [Fact]
    public void AccountsPageGeneratesASecretIntoTheEditor() => OnUiThread(async () =>
    {
        var (page, _) = await ShowAccountsPageAsync(withAccount: true);
        page.GenerateForTest(AccountSecretFormat.Password);
        Assert.Equal((SecretFieldPhase.Edited, false), (page.SecretPhase, page.SecretMasked));
        Assert.NotEmpty(page.SecretText);
    });

    [Fact]
    public void AccountsPageClearsTheStoredSecret() => OnUiThread(async () =>
    {
        var (page, account) = await ShowAccountsPageAsync(withAccount: true, secret: "plum-orbit-canvas-lantern-meadow-quartz");
        await page.ClearSecretForTestAsync();
        Assert.Equal(("Secret cleared.", "No secret stored."), (page.StatusText, page.SecretStatusText));
        Assert.False((await _secrets.GetStatusAsync(account.Id)).HasSecret);
    });

    [Fact]
    public void AccountsPageCopiesTheStoredSecret() => OnUiThread(async () =>
    {
        var (page, _) = await ShowAccountsPageAsync(withAccount: true, secret: "plum-orbit-canvas-lantern-meadow-quartz");
        await page.CopySecretForTestAsync();
        Assert.Equal("Secret copied to the clipboard.", page.StatusText);
    });

    private async Task<PelriToPeoplePage> ShowPeoplePageAsync(CreatePersonCommand? existing = null)
    {
        await CreateVaultAsync();
        if (existing is not null) await _people.CreateAsync(existing);
        var page = new PelriToPeoplePage(_people, _ => true);
        ShowForm(page);
        await page.InitializeAsync();
        return page;
    }

    private async Task<(PelriToAccountsPage Page, AccountRecord Account)> ShowAccountsPageAsync(bool withAccount = false, string? secret = null)
    {
        await CreateVaultAsync();
        AccountRecord? account = null;
        if (withAccount)
        {
            account = (await _accounts.CreateAsync(new CreateAccountCommand("Mail", "ada", "https://mail.example.org", "Work mail", VaultChangeOrigin.User))).Value!;
            if (secret is not null)
                await _secrets.SetSecretAsync(new SetAccountSecretCommand(account.Id, secret, AccountSecretFormat.Passphrase, VaultChangeOrigin.User));
        }

        var page = new PelriToAccountsPage(_accounts, _secrets, _copySecret, _ => true);
        ShowForm(page);
        await page.InitializeAsync();
        if (account is not null) Assert.True(await page.OpenRecordAsync(account.Id));
        return (page, account!);
    }

    private async Task CreateVaultAsync() => Assert.True((await _database.CreateNewVaultAsync()).Ready);

    private static void ShowForm(Control page)
    {
        var form = new Form { Size = new Size(1180, 800) };
        form.Controls.Add(page);
        form.Show();
    }

    /// <summary>Runs <paramref name="test"/> on the UI thread, then closes the forms it left open.</summary>
    private static void OnUiThread(Func<Task> test) => UiThread.Run(async () =>
    {
        try
        {
            await test();
        }
        finally
        {
            foreach (var form in Application.OpenForms.Cast<Form>().ToArray())
                form.Dispose();
        }
    });
}

/// <summary>The Settings cards and the restore dialog, each shown on its own.</summary>
[Collection(nameof(PeopleAccountsPagesTests))]
public sealed class SettingsCardsAndDialogsTests
{
    [Fact]
    public void HotkeyCardChoosesACombinationOrOffShowsARefusalAndChoosesTheTheme() => UiThread.Run(() =>
    {
        using var form = Host(new PelriToHotkeyPreferenceCard(), out var card);
        var chosen = new List<GlobalHotkeyCombination?>();
        var dark = new List<bool>();
        card.CombinationChosen += chosen.Add;
        card.DarkThemeChosen += dark.Add;

        card.ApplyState(new GlobalHotkeyState(GlobalHotkeyCombination.CtrlShiftF12, GlobalHotkeyRegistrationStatus.Registered));
        Assert.Equal((GlobalHotkeyCombination?)GlobalHotkeyCombination.CtrlShiftF12, card.SelectedCombination);
        Assert.Equal("Ready. Press Ctrl + Shift + F12 anywhere to copy a secret.", card.StateText);
        Assert.Empty(chosen);

        ClickChoice(card, "Ctrl + Shift + F9");
        ClickChoice(card, "Off");
        Assert.Equal(new GlobalHotkeyCombination?[] { GlobalHotkeyCombination.CtrlShiftF9, null }, chosen);

        card.ShowRefusal(GlobalHotkeyCombination.CtrlShiftSpace, new GlobalHotkeyState(GlobalHotkeyCombination.CtrlShiftF12, GlobalHotkeyRegistrationStatus.Registered));
        Assert.StartsWith("Ctrl + Shift + Space is not available.", card.StateText);
        Assert.Equal((GlobalHotkeyCombination?)GlobalHotkeyCombination.CtrlShiftF12, card.SelectedCombination);

        card.PerformThemeChoiceClick(isDark: true);
        Assert.Equal(new[] { true }, dark);
        Assert.True(card.SelectedIsDarkTheme);
    });

    [Fact]
    public void StartWithWindowsCardRaisesOnlyTheUsersChoice() => UiThread.Run(() =>
    {
        using var form = Host(new QuadaLixStartWithWindowsCard(), out var card);
        var chosen = new List<bool>();
        card.StartWithWindowsChosen += chosen.Add;
        card.ApplyStartWithWindows(true);
        Assert.True(card.StartWithWindowsChecked);

        PelriToPageTheme.ControlsOfType<CheckBox>(card).Single().Checked = false;
        Assert.Equal(new[] { false }, chosen);
    });

    [Fact]
    public void RestorePassphraseDialogHandsThePassphraseOverOnce() => UiThread.Run(() =>
    {
        using var dialog = new RestorePassphraseDialog();
        dialog.Shown += (_, _) => dialog.BeginInvoke(() =>
        {
            dialog.EnterPassphraseForTest("ABCD-EFGH-JKLM-NPQR");
            dialog.AcceptButton.PerformClick();
        });
        Assert.Equal(DialogResult.OK, dialog.ShowDialog());
        Assert.Equal("ABCD-EFGH-JKLM-NPQR", dialog.TakePassphrase());
        Assert.Equal(string.Empty, dialog.TakePassphrase());
    });

    private static Form Host<T>(T control, out T hosted) where T : Control
    {
        var form = new Form { Size = new Size(900, 600) };
        form.Controls.Add(control);
        form.Show();
        hosted = control;
        return form;
    }

    private static void ClickChoice(Control card, string text) =>
        PelriToPageTheme.ControlsOfType<RadioButton>(card).Single(choice => choice.Text == text).PerformClick();
}
