namespace PelriTo.Server.Services;

/// <summary>
/// Ensures privileged recovery/maintenance operations cannot overlap each
/// other.  Every such operation must flow through a nonblocking exclusive
/// lease.
/// </summary>
public sealed class MaintenanceOperationGate
{
    private readonly object _sync = new object();
    private Lease? _active;

    /// <summary>
    /// Current operation snapshot, or null when no operation is running.
    /// </summary>
    public MaintenanceOperationState? ActiveOperation
    {
        get
        {
            lock (_sync)
            {
                return _active?.State;
            }
        }
    }

    public bool IsActive => ActiveOperation is not null;

    public Lease Enter(
        MaintenanceOperationKind kind,
        MaintenanceOperationPhase phase = MaintenanceOperationPhase.Running)
    {
        lock (_sync)
        {
            // Enter never waits. A second caller gets MaintenanceOperationInProgressException
            // carrying the running operation's state.
            if (_active is not null)
                throw new MaintenanceOperationInProgressException(_active.State);
            var lease = new Lease(this, new MaintenanceOperationState(kind, phase));
            _active = lease;
            return lease;
        }
    }

    private void UpdatePhase(Lease lease, MaintenanceOperationPhase phase)
    {
        lock (_sync)
        {
            EnsureOwner(lease);
            // The state record is replaced under the lock, so ActiveOperation readers see either
            // the old phase or the new one.
            lease.State = lease.State with { Phase = phase };
        }
    }

    private void Release(Lease lease)
    {
        lock (_sync)
        {
            // Comparing by reference means a stale lease disposed after a newer Enter cannot clear
            // the newer operation.
            if (ReferenceEquals(_active, lease))
                _active = null;
        }
    }

    private void EnsureOwner(Lease lease)
    {
        if (!ReferenceEquals(_active, lease))
            throw new InvalidOperationException(
                "The maintenance operation lease is no longer active.");
    }

    /// <summary>
    /// Dispose is idempotent and cannot clear a later operation after an
    /// exceptional path invokes it twice.
    /// </summary>
    public sealed class Lease : IDisposable
    {
        private readonly MaintenanceOperationGate _owner;
        private int _disposed;

        internal Lease(
            MaintenanceOperationGate owner,
            MaintenanceOperationState state)
        {
            _owner = owner;
            State = state;
        }

        internal MaintenanceOperationState State { get; set; }

        public void SetPhase(MaintenanceOperationPhase phase)
        {
            // After Dispose this lease can no longer be active, so changing its phase is refused.
            ObjectDisposedException.ThrowIf(
                _disposed != 0, this);
            _owner.UpdatePhase(this, phase);
        }

        public void Dispose()
        {
            // Exchange lets only the first Dispose call release, even when calls race.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
                _owner.Release(this);
        }
    }
}
