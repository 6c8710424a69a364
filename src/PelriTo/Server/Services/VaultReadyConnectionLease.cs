using Microsoft.Data.Sqlite;

namespace PelriTo.Server.Services;

/// <summary>
/// Exclusive use of the shared ready session. Disposing releases the session
/// gate once; the connection itself stays open for the next lease.
/// </summary>
internal sealed class VaultReadyConnectionLease : IAsyncDisposable, IDisposable
{
    private SemaphoreSlim? _gate;

    internal VaultReadyConnectionLease(SqliteConnection connection, SemaphoreSlim gate)
    {
        Connection = connection;
        _gate = gate;
    }

    internal SqliteConnection Connection { get; }

    internal SqliteTransaction BeginTransaction() => Connection.BeginTransaction();

    public static implicit operator SqliteConnection(VaultReadyConnectionLease lease) => lease.Connection;

    /// <summary>
    /// Interlocked.Exchange clears the gate before releasing it, so repeated or concurrent disposal
    /// releases the semaphore only once; a second Release would let two leases hold the session.
    /// </summary>
    public void Dispose() => Interlocked.Exchange(ref _gate, null)?.Release();

    public ValueTask DisposeAsync()
    {
        Dispose();
        return default;
    }
}
