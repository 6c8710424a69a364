namespace PelriTo.Server.Services;

/// <summary>
/// The dashboard refresh's lifetime: each refresh holds a lease whose token is cancelled by
/// <see cref="Stop"/>; once stopped no lease is handed out, and the token source is released
/// when it is disposed and the last lease has ended.
/// </summary>
internal sealed class PelriToDashboardRefreshLifetime : IDisposable
{
    private readonly object _gate = new();
    private readonly CancellationTokenSource _stop = new();
    private int _leases;
    private bool _stopped;
    private bool _disposed;

    /// <summary>
    /// Fails once Stop has run, so no refresh starts after shutdown; every lease handed out must be
    /// disposed, or the token source is never released.
    /// </summary>
    internal bool TryAcquire(out Lease? lease)
    {
        lock (_gate)
        {
            if (_stopped)
            {
                lease = null;
                return false;
            }

            _leases++;
            lease = new Lease(this, _stop.Token);
            return true;
        }
    }

    internal void Stop()
    {
        lock (_gate)
        {
            if (_stopped)
            {
                return;
            }

            _stopped = true;
            _stop.Cancel();
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // Stop takes the same lock again; Monitor locks are reentrant, so this nests rather
            // than deadlocks.
            Stop();
            _disposed = true;
            // With leases still out, the token source stays alive so their tokens remain readable;
            // the last Release disposes it instead.
            if (_leases == 0)
            {
                _stop.Dispose();
            }
        }
    }

    private void Release()
    {
        lock (_gate)
        {
            if (--_leases == 0 && _disposed)
            {
                _stop.Dispose();
            }
        }
    }

    internal sealed class Lease : IDisposable
    {
        private PelriToDashboardRefreshLifetime? _owner;

        internal Lease(PelriToDashboardRefreshLifetime owner, CancellationToken cancellationToken)
        {
            _owner = owner;
            CancellationToken = cancellationToken;
        }

        internal CancellationToken CancellationToken { get; }

        /// <summary>
        /// The exchange makes a repeated Dispose a no-op, so one lease never lowers the count
        /// twice.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _owner, null)?.Release();
    }
}
