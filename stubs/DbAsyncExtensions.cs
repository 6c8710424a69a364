// Stand-ins for the asynchronous members that .NET's DbConnection and DbTransaction have and net48's
// (netstandard2.0 Microsoft.Data.Sqlite) lack: DisposeAsync, CommitAsync, RollbackAsync. Each hands on
// to the framework's own synchronous member.
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;

namespace System;

internal static class DbAsyncExtensions
{
    extension(DbConnection connection)
    {
        public ValueTask DisposeAsync()
        {
            connection.Dispose();
            return default;
        }
    }

    extension(DbTransaction transaction)
    {
        public Task CommitAsync(CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            transaction.Commit();
            return Task.CompletedTask;
        }

        public Task RollbackAsync(CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            transaction.Rollback();
            return Task.CompletedTask;
        }

        public ValueTask DisposeAsync()
        {
            transaction.Dispose();
            return default;
        }
    }
}
