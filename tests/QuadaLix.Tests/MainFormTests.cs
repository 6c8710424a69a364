using System.Diagnostics;
using PelriTo.Local;
using PelriTo.Server;
using PelriTo.Server.Models.Vault;
using PelriTo.Server.Services;
using PelriTo.Server.UI;
using QuadaLix.App.UI.PelriTo;

namespace QuadaLix.Tests;

/// <summary>
/// The jobs the main form routes, through the tray context as Program starts it, on a new vault in a temp
/// folder (LocalApplicationData points there). Modal dialogs are answered by a timer: the recovery code
/// reveal with OK; any other modal window is closed and fails the test. All of it runs on the tests' UI thread.
/// </summary>
public sealed class MainFormTests : IDisposable
{
    private readonly string _folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "quadalix-shell-" + Guid.NewGuid().ToString("N"))).FullName;
    private readonly string? _dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly string? _hello = Environment.GetEnvironmentVariable("QUADALIX_HELLO");
    private readonly List<string> _unexpectedDialogs = [];
    private readonly System.Windows.Forms.Timer _dialogs = UiThread.Run(() => new System.Windows.Forms.Timer { Interval = 100 });

    public MainFormTests()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_folder, "data"));
        Environment.SetEnvironmentVariable("QUADALIX_HELLO", null);
        _dialogs.Tick += (_, _) =>
        {
            foreach (var open in Application.OpenForms.Cast<Form>().Where(form => form.Modal && !form.InvokeRequired).ToList())
            {
                if (open is not RecoveryCodeRevealDialog)
                {
                    _unexpectedDialogs.Add(open.Text);
                }

                open.DialogResult = open is RecoveryCodeRevealDialog ? DialogResult.OK : DialogResult.Cancel;
            }
        };
        UiThread.Run(_dialogs.Start);
    }

    private string BackupFolder => Path.Combine(_folder, "backups");

    public void Dispose()
    {
        UiThread.Run(_dialogs.Dispose);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
        Environment.SetEnvironmentVariable("QUADALIX_HELLO", _hello);
        Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public void SetupCreateMakesTheVaultAndWritesTheFirstBackup() => UiThread.Run(() =>
    {
        using var tray = StartTray();
        var form = (QuadaLixMainForm)tray.MainForm!;
        Assert.True(form.VaultSetupActive);

        CreateVaultThroughSetup(form);

        Assert.False(form.VaultLockedActive);
        Assert.True(form.Shell.Visible);
        Assert.Single(Directory.GetFiles(BackupFolder));
        Assert.Empty(_unexpectedDialogs);
    });

    [Fact]
    public void LockNowLocksAndWindowsHelloUnlocks() => UiThread.Run(() =>
    {
        using var tray = StartTray();
        var form = (QuadaLixMainForm)tray.MainForm!;
        CreateVaultThroughSetup(form);
        // Only Windows Hello unlocks, so Lock now waits until Hello protects the vault; turning it on locks at once.
        Assert.Null(FindButton(form, "&Lock now"));
        Environment.SetEnvironmentVariable("QUADALIX_HELLO", "usable");
        Click(form, "Settings");
        PumpUntil(() => HelloCheck(form)?.Enabled == true);
        HelloCheck(form)!.Checked = true;
        PumpUntil(() => form.VaultLockedActive);

        Click(form, "&Unlock with Windows Hello");
        PumpUntil(() => !form.VaultLockedActive);
        Assert.True(form.Shell.Visible);

        Click(form, "&Lock now");
        Assert.True(form.VaultLockedActive);
        Assert.False(form.Shell.Visible);
        Assert.Empty(_unexpectedDialogs);
    });

    [Fact]
    public void SearchResultOpensTheRecordOnItsPage() => UiThread.Run(() =>
    {
        using var tray = StartTray();
        var form = (QuadaLixMainForm)tray.MainForm!;
        CreateVaultThroughSetup(form);
        var shell = form.Shell;
        PumpUntil(() => shell.CurrentDestination == PelriToDestination.Notes && Loaded(shell.NotesPage, "No notes yet"));
        shell.NotesPage.BeginNewForTest();
        shell.NotesPage.SetEditorForTest("Router passwords", "The router sits under the desk.");
        Wait(shell.NotesPage.SaveForTestAsync());
        var noteId = shell.NotesPage.SelectedNoteId;
        Assert.NotNull(noteId);
        Click(form, "Settings");
        PumpUntil(() => shell.CurrentDestination == PelriToDestination.SettingsMaintenance);

        shell.SearchPanel.SetQueryForTest("router", VaultSearchCategory.All);
        Wait(shell.SearchPanel.SearchForTestAsync());
        Assert.Equal(1, shell.SearchPanel.ResultCount);
        Assert.True(Wait(shell.SearchPanel.OpenResultForTestAsync(0)));

        Assert.Equal(PelriToDestination.Notes, shell.CurrentDestination);
        Assert.Equal(noteId, shell.NotesPage.SelectedNoteId);
    });

    [Fact]
    public void TheLastPageAndRecordComeBackAtTheNextStart() => UiThread.Run(() =>
    {
        long? taskId;
        using (var tray = StartTray())
        {
            var form = (QuadaLixMainForm)tray.MainForm!;
            CreateVaultThroughSetup(form);
            Click(form, "Tasks");
            PumpUntil(() => form.Shell.CurrentDestination == PelriToDestination.Tasks && Loaded(form.Shell.TasksPage, "No tasks yet"));
            form.Shell.TasksPage.BeginNewForTest();
            form.Shell.TasksPage.SetEditorForTest("Renew the domain", "Before May.", VaultTaskStatus.Open, null);
            Wait(form.Shell.TasksPage.SaveForTestAsync());
            taskId = form.Shell.TasksPage.SelectedTaskId;
            Assert.NotNull(taskId);
            form.Close();
            Assert.False(form.IsDisposed);
            Assert.False(form.Visible);
        }

        using (var tray = StartTray())
        {
            var form = (QuadaLixMainForm)tray.MainForm!;
            Assert.False(form.VaultSetupActive);
            PumpUntil(() => form.Shell.CurrentDestination == PelriToDestination.Tasks && form.Shell.TasksPage.SelectedTaskId == taskId);
        }
    });

    private QuadaLixTrayContext StartTray()
    {
        Directory.CreateDirectory(BackupFolder);
        var paths = QuadaLixPaths.FromLocalAppData();
        if (!File.Exists(paths.PreferencesPath))
        {
            Directory.CreateDirectory(paths.Root);
            Assert.True(PelriToPreferencesFile.TrySave(paths.PreferencesPath, PelriToPreferences.Default with { BackupDestinationPath = BackupFolder }));
        }

        return new QuadaLixTrayContext(clipboard: null, hotkeyRegistrar: null, showWindow: true, autostart: new QuadaLixNoOpAutostartStore());
    }

    /// <summary>Create, Continue on the Windows Hello step (opted in when Hello is usable), Continue on the backup folder.</summary>
    private void CreateVaultThroughSetup(QuadaLixMainForm form)
    {
        Click(form, "&Create a new vault");
        PumpUntil(() => FindButton(form, "C&ontinue")?.Visible == true);
        Click(form, "C&ontinue");
        PumpUntil(() => Find<PelriToBackupDestinationCard>(form)?.Visible == true && FindButton(form, "C&ontinue")?.Enabled == true);
        Click(form, "C&ontinue");
        PumpUntil(() => !form.VaultSetupActive);
    }

    private static void Click(Control root, string text)
    {
        var button = FindButton(root, text) ?? throw new InvalidOperationException("No button " + text);
        Assert.True(button.Visible && button.Enabled, text);
        button.PerformClick();
        Application.DoEvents();
    }

    private static Button? FindButton(Control root, string text)
        => All(root).OfType<Button>().FirstOrDefault(button => button.Text == text && button.Visible);

    /// <summary>The page's first load has finished: its list says it is empty.</summary>
    private static bool Loaded(Control page, string emptyList) => All(page).OfType<Label>().Any(label => label.Visible && label.Text.StartsWith(emptyList, StringComparison.Ordinal));

    private static CheckBox? HelloCheck(Control root)
        => All(root).OfType<CheckBox>().FirstOrDefault(check => check.Text == PelriToHelloProtectionCard.ProtectionCheckboxText && check.Visible);

    private static T? Find<T>(Control root) where T : Control => All(root).OfType<T>().FirstOrDefault();

    private static IEnumerable<Control> All(Control root)
        => root.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(All(child)));

    private T Wait<T>(Task<T> task)
    {
        Wait((Task)task);
        return task.Result;
    }

    private void Wait(Task task)
    {
        PumpUntil(() => task.IsCompleted);
        task.GetAwaiter().GetResult();
    }

    private void PumpUntil(Func<bool> condition)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.Empty(_unexpectedDialogs);
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(60), "timed out");
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }
}
