namespace PelriTo.Server.Services;

/// <summary>
/// Decides when a Hello-wrapped Vault locks itself: once per idle episode after the chosen
/// interval (idle counted from the later of the last input and the last unlock), and at once
/// when Windows locks or sleeps.
/// </summary>
internal sealed class VaultAutoLockWatch
{
    private DateTime? _unlockedAtUtc;
    private bool _lockedThisEpisode;

    internal void NoteUnlocked(DateTime utcNow)
    {
        _unlockedAtUtc = utcNow;
        _lockedThisEpisode = false;
    }

    internal void TryLock(
        bool helloEnvelope,
        bool vaultReady,
        bool setupActive,
        VaultAutoLockInterval interval,
        VaultAutoLockTrigger trigger,
        TimeSpan idle,
        DateTime utcNow,
        Action lockVault)
    {
        if (!helloEnvelope || !vaultReady || setupActive)
            return;

        // Lock and sleep triggers lock every time, even when the interval is Never.
        if (trigger != VaultAutoLockTrigger.Idle)
        {
            lockVault();
            return;
        }

        if (interval == VaultAutoLockInterval.Never)
            return;

        // Idle is measured from the later of last input and last unlock. For example, with 20
        // minutes since input and an unlock 3 minutes ago, idle becomes 3 minutes.
        if (_unlockedAtUtc is { } unlockedAt && utcNow - unlockedAt < idle)
            idle = utcNow - unlockedAt;
        // The interval's numeric value is read as minutes.
        if (idle < TimeSpan.FromMinutes((int)interval))
        {
            // Falling back under the threshold ends the episode, so the next crossing can lock
            // again.
            _lockedThisEpisode = false;
            return;
        }

        if (_lockedThisEpisode)
            return;
        _lockedThisEpisode = true;
        lockVault();
    }
}
