/*
 * Tests that the vault key can be rewrapped from DPAPI to Windows Hello and back, and that a
 * Hello-wrapped vault starts locked and unlocks through HelloVaultKeyProtector. They also check
 * that a cancelled prompt changes nothing, and when the auto-lock watch fires.
 * HelloVaultKeyProtector's answers are set through the QUADALIX_HELLO variable ("usable" or
 * "cancel"), and its credential lives under XDG_DATA_HOME. The constructor points XDG_DATA_HOME at
 * a per-test folder and Dispose puts both variables back. Because environment variables are
 * process-wide, this class sits in a collection with parallel runs turned off.
 */
using PelriTo.Server.Services;
using QuadaLix.Kernel;

namespace QuadaLix.Tests;

/// <summary>The Windows Hello stand-in answers by a process-wide variable, so these tests run alone.</summary>
[CollectionDefinition(nameof(HelloKeyTests), DisableParallelization = true)]
public sealed class HelloKeyCollection;

[Collection(nameof(HelloKeyTests))]
public sealed class HelloKeyTests : IDisposable
{
    /// <summary>
    /// Not created here; Dispose deletes it only if a vault or credential created it.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "quadalix-hello-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The prior values of both variables, restored in Dispose; a null value there removes the
    /// variable again.
    /// </summary>
    private readonly string? _dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly string? _hello = Environment.GetEnvironmentVariable("QUADALIX_HELLO");

    /// <summary>The stand-in keeps its credential under LocalApplicationData, which points into the test's own folder.</summary>
    public HelloKeyTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_folder, "data"));

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
        Environment.SetEnvironmentVariable("QUADALIX_HELLO", _hello);
        if (Directory.Exists(_folder))
            Directory.Delete(_folder, recursive: true);
    }

    /// <summary>
    /// Rewraps the current DPAPI-wrapped key under Hello. The returned material is disposed at
    /// once, because only the new envelope on disk matters to the tests.
    /// </summary>
    private static async Task WrapWithHelloAsync(TestVault vault)
    {
        using var hello = new HelloVaultKeyProtector();
        using var material = await vault.Keys.RewrapExistingAsync(new DpapiVaultKeyProtector(), hello, 0);
    }

    /// <summary>
    /// Reads the protection name recorded in the key envelope, which shows which protector
    /// currently wraps the key.
    /// </summary>
    private static async Task<string> ProtectionAsync(TestVault vault) => (await vault.Keys.ReadEnvelopeMetadataAsync()).Protection;

    [Fact]
    public async Task VaultKeyIsWrappedWithHelloUnlockedByItAndWrappedBackWithDpapi()
    {
        Environment.SetEnvironmentVariable("QUADALIX_HELLO", "usable");

        string code;
        // Created and wrapped inside a scope, so these services are disposed before the restart
        // below opens the same folder.
        using (var created = await TestVault.CreateAsync(_folder))
        {
            code = await created.RecoveryCodes.ReadPlaintextAsync();
            await WrapWithHelloAsync(created);
            Assert.Equal("hello_keycredential_v1", await ProtectionAsync(created));
        }

        using var vault = await TestVault.StartAsync(_folder);
        // After a restart a Hello-wrapped vault stays locked, and the recovery code is unreadable
        // until UnlockAsync succeeds.
        Assert.Equal("locked", vault.Database.Snapshot.Status);
        await Assert.ThrowsAsync<InvalidOperationException>(() => vault.RecoveryCodes.ReadPlaintextAsync());

        using (var protector = new HelloVaultKeyProtector())
            Assert.True((await vault.Database.UnlockAsync(protector, 0)).Ready);
        Assert.Equal(code, await vault.RecoveryCodes.ReadPlaintextAsync());

        // Rewrapping back to DPAPI records the DPAPI protection. Afterwards a Hello unwrap reports
        // hello_credential_missing, so the rewrap also removed the Hello credential.
        using (var hello = new HelloVaultKeyProtector())
        using (await vault.Keys.RewrapExistingAsync(hello, new DpapiVaultKeyProtector(), 0))
            Assert.Equal(DpapiVaultKeyProtector.CurrentUserProtectionName, await ProtectionAsync(vault));
        using (var protector = new HelloVaultKeyProtector())
            Assert.Equal("hello_credential_missing", (await Assert.ThrowsAsync<VaultKeyException>(() => protector.PrepareAsync(0, VaultKeyPrepareMode.UnwrapExisting))).Reason);

        using var restarted = await TestVault.StartAsync(_folder);
        // A DPAPI-wrapped vault opens ready at start with no unlock step.
        Assert.True(restarted.Database.Snapshot.Ready, restarted.Database.Snapshot.Warning);
    }

    [Fact]
    public async Task CancelledHelloPromptLeavesTheVaultLockedAndItsWrapUnchanged()
    {
        Environment.SetEnvironmentVariable("QUADALIX_HELLO", "usable");
        using (var created = await TestVault.CreateAsync(_folder))
            await WrapWithHelloAsync(created);

        Environment.SetEnvironmentVariable("QUADALIX_HELLO", "cancel");
        using var vault = await TestVault.StartAsync(_folder);
        using (var protector = new HelloVaultKeyProtector())
        {
            // With "cancel", unlock returns a locked, not-ready snapshot rather than throwing,
            // while the rewrap below throws hello_canceled.
            var snapshot = await vault.Database.UnlockAsync(protector, 0);
            Assert.Equal(("locked", false), (snapshot.Status, snapshot.Ready));
        }

        using (var hello = new HelloVaultKeyProtector())
        {
            var canceled = await Assert.ThrowsAsync<VaultKeyException>(() => vault.Keys.RewrapExistingAsync(hello, new DpapiVaultKeyProtector(), 0));
            Assert.Equal("hello_canceled", canceled.Reason);
        }

        // The envelope is still Hello-wrapped. Switching back to "usable" unlocks the same running
        // vault with no restart.
        Assert.Equal("hello_keycredential_v1", await ProtectionAsync(vault));
        Environment.SetEnvironmentVariable("QUADALIX_HELLO", "usable");
        using (var protector = new HelloVaultKeyProtector())
            Assert.True((await vault.Database.UnlockAsync(protector, 0)).Ready);
    }

    [Fact]
    public void AutoLockLocksAHelloVaultOncePerIdleEpisodeAndAtOnceOnWindowsLockOrSleep()
    {
        var watch = new VaultAutoLockWatch();
        var now = new DateTime(2030, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        var locks = 0;
        // Calls TryLock at the current value of now and counts each call of the lock action.
        void Tick(bool hello, bool ready, bool setup, VaultAutoLockInterval interval, VaultAutoLockTrigger trigger, int idleMinutes) =>
            watch.TryLock(hello, ready, setup, interval, trigger, TimeSpan.FromMinutes(idleMinutes), now, () => locks++);

        // Nothing locks if the key is not Hello-wrapped, if the vault is not ready, during setup,
        // on idle with interval Never, or at 14 idle minutes under a fifteen-minute interval.
        Tick(hello: false, ready: true, setup: false, VaultAutoLockInterval.FiveMinutes, VaultAutoLockTrigger.WindowsLock, 60);
        Tick(hello: true, ready: false, setup: false, VaultAutoLockInterval.FiveMinutes, VaultAutoLockTrigger.Sleep, 60);
        Tick(hello: true, ready: true, setup: true, VaultAutoLockInterval.FiveMinutes, VaultAutoLockTrigger.WindowsLock, 60);
        Tick(hello: true, ready: true, setup: false, VaultAutoLockInterval.Never, VaultAutoLockTrigger.Idle, 600);
        Tick(hello: true, ready: true, setup: false, VaultAutoLockInterval.FifteenMinutes, VaultAutoLockTrigger.Idle, 14);
        Assert.Equal(0, locks);

        // Reaching the interval locks once; at 16 minutes the same idle episode does not lock
        // again.
        Tick(hello: true, ready: true, setup: false, VaultAutoLockInterval.FifteenMinutes, VaultAutoLockTrigger.Idle, 15);
        Tick(hello: true, ready: true, setup: false, VaultAutoLockInterval.FifteenMinutes, VaultAutoLockTrigger.Idle, 16);
        Assert.Equal(1, locks);

        // Idle time of 0 ends the episode, so reaching 15 minutes again locks a second time.
        Tick(hello: true, ready: true, setup: false, VaultAutoLockInterval.FifteenMinutes, VaultAutoLockTrigger.Idle, 0);
        Tick(hello: true, ready: true, setup: false, VaultAutoLockInterval.FifteenMinutes, VaultAutoLockTrigger.Idle, 15);
        Assert.Equal(2, locks);

        // An unlock two minutes before now holds off the five-minute idle lock even at 60 idle
        // minutes. Three minutes later, five minutes have passed since the unlock and it locks.
        watch.NoteUnlocked(now.AddMinutes(-2));
        Tick(hello: true, ready: true, setup: false, VaultAutoLockInterval.FiveMinutes, VaultAutoLockTrigger.Idle, 60);
        Assert.Equal(2, locks);
        now = now.AddMinutes(3);
        Tick(hello: true, ready: true, setup: false, VaultAutoLockInterval.FiveMinutes, VaultAutoLockTrigger.Idle, 60);
        Assert.Equal(3, locks);

        // Windows lock and sleep each lock at once, even with interval Never, which brings the
        // count from 3 to 5.
        Tick(hello: true, ready: true, setup: false, VaultAutoLockInterval.Never, VaultAutoLockTrigger.WindowsLock, 0);
        Tick(hello: true, ready: true, setup: false, VaultAutoLockInterval.Never, VaultAutoLockTrigger.Sleep, 0);
        Assert.Equal(5, locks);
    }
}
