/// <summary>
/// Admits one operation per page at a time; disposing the page cancels the running one
/// and refuses any later one.
/// </summary>
internal sealed class PelriToPageOperationCoordinator : IDisposable
{
    /// <summary>
    /// Every admitted operation's token source is linked to this one, so cancelling it in Dispose
    /// cancels the running operation.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private PelriToPageOperation? _active;
    private bool _disposed;

    internal PelriToOperationAdmission TryBegin(CancellationToken cancellationToken, out PelriToPageOperation? operation)
    {
        operation = null;
        if (_disposed)
            return PelriToOperationAdmission.Disposed;
        if (cancellationToken.IsCancellationRequested)
            return PelriToOperationAdmission.Cancelled;
        // Only one operation runs at a time. A request while one is active returns Busy, with
        // operation left null.
        if (_active is not null)
            return PelriToOperationAdmission.Busy;

        // The linked source cancels the operation when either the page's lifetime or the caller's
        // token is cancelled.
        operation = _active = new PelriToPageOperation(
            this,
            CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token, cancellationToken));
        return PelriToOperationAdmission.Accepted;
    }

    internal void Release(PelriToPageOperation operation)
    {
        // Only the active operation clears the slot, so a stale operation disposed late cannot
        // free a newer one.
        if (ReferenceEquals(_active, operation))
            _active = null;
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _lifetime.Cancel();
    }
}
