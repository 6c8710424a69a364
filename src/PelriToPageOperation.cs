using System.Diagnostics;

/// <summary>
/// One admitted page operation: its cancellation, its database work off the UI thread,
/// and whether its result may still be applied to the page.
/// </summary>
internal sealed class PelriToPageOperation : IDisposable
{
    private readonly PelriToPageOperationCoordinator _coordinator;
    private readonly CancellationTokenSource _cancellation;
    private bool _uiApplicationInvalidated;
    private bool _disposed;

    internal PelriToPageOperation(PelriToPageOperationCoordinator coordinator, CancellationTokenSource cancellation)
    {
        _coordinator = coordinator;
        _cancellation = cancellation;
        CancellationToken = cancellation.Token;
    }

    internal CancellationToken CancellationToken { get; }

    /// <summary>Runs the database work on the thread pool; the caller resumes on its own thread.</summary>
    internal Task<T> RunDatabaseAsync<T>(Control owner, Func<CancellationToken, Task<T>> databaseWork)
    {
        // Checked before queuing, so no work is started for an operation that is already
        // cancelled, stale or whose page is gone.
        ThrowIfCannotApply(owner);
        var token = CancellationToken;
        // The token goes to Task.Run as well as to the work, so a cancel that lands before the
        // pool picks the work up skips it entirely.
        return Task.Run(() => databaseWork(token), token);
    }

    /// <summary>
    /// False once the operation is cancelled, its result went stale, or the page is gone.
    /// </summary>
    internal bool CanApply(Control owner) =>
        !_disposed
        && !_uiApplicationInvalidated
        && !CancellationToken.IsCancellationRequested
        && !owner.IsDisposed
        && !owner.Disposing;

    /// <summary>
    /// Throws OperationCanceledException carrying this operation's token, which lets RunAsync tell
    /// a dropped result from a real failure.
    /// </summary>
    internal void ThrowIfCannotApply(Control owner)
    {
        if (!CanApply(owner))
            throw new OperationCanceledException(CancellationToken);
    }

    /// <summary>The user changed what the result was for: a late result must not be shown.</summary>
    internal void InvalidateUiApplication() => _uiApplicationInvalidated = true;

    /// <summary>
    /// Only traces; it changes no state and does not stop the result from being applied.
    /// </summary>
    internal void CompleteFailure(string message, bool retryable) =>
        Trace.TraceWarning("Page operation failed ({0}): {1}", retryable ? "retryable" : "not retryable", message);

    public void Dispose()
    {
        // Repeat calls return early, so the slot is released and the source disposed only once.
        if (_disposed)
            return;
        _disposed = true;
        // Frees the coordinator slot first, so the next operation can be admitted as soon as this
        // one ends.
        _coordinator.Release(this);
        _cancellation.Dispose();
    }
}
