namespace QuadaLix;

/// <summary>
/// Copies an account's secret to the clipboard and clears it again after a while, but only
/// while the clipboard still holds what this controller put there.
/// </summary>
internal sealed class AccountSecretCopyController : IDisposable
{
    internal static readonly TimeSpan DefaultClearAfter = TimeSpan.FromSeconds(30);

    private readonly IAccountSecretService _secrets;
    private readonly IAccountClipboard _clipboard;
    private readonly TimeSpan _clearAfter;
    private CancellationTokenSource? _pendingClear;
    private string? _owned;
    private bool _disposed;

    internal AccountSecretCopyController(
        IAccountSecretService secrets,
        IAccountClipboard clipboard,
        TimeSpan? clearAfter = null)
    {
        _secrets = secrets ?? throw new ArgumentNullException(nameof(secrets));
        _clipboard = clipboard ?? throw new ArgumentNullException(nameof(clipboard));
        _clearAfter = clearAfter ?? DefaultClearAfter;
    }

    /// <summary>
    /// Reads the secret and puts it on the clipboard; false when the vault cannot give it or
    /// the clipboard refuses it. A later copy replaces the earlier one and its clear.
    /// </summary>
    internal async Task<bool> TryCopyAsync(long accountId)
    {
        // A disposed controller never touches the vault or the clipboard again.
        if (_disposed)
        {
            return false;
        }

        string? secret;
        try
        {
            secret = await _secrets.GetSecretAsync(accountId);
        }
        catch (Exception)
        {
            return false;
        }

        // Dispose may have run while the secret was being read, and a copy made after it would
        // never be cleared. A null or empty secret counts as failure and never reaches the
        // clipboard.
        if (_disposed || string.IsNullOrEmpty(secret) || !_clipboard.TrySetText(secret!))
        {
            return false;
        }

        // The earlier timer must stop here, or it would call ClearIfOwned against this new secret
        // and clear it early.
        CancelPendingClear();
        _owned = secret;
        _pendingClear = new CancellationTokenSource();
        // Not awaited. ClearLaterAsync swallows its own cancellation, so a replaced or disposed
        // timer ends quietly.
        _ = ClearLaterAsync(_pendingClear.Token);
        return true;
    }

    /// <summary>Clears the clipboard when it still holds the secret this controller copied.</summary>
    internal void ClearIfOwned()
    {
        // Ownership is dropped before checking, so a second call does nothing. Clipboard text that
        // someone else replaced is left as it is.
        string? owned = _owned;
        _owned = null;
        if (owned is not null &&
            _clipboard.TryGetText(out string current) &&
            string.Equals(current, owned, StringComparison.Ordinal))
        {
            _clipboard.TryClear();
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        CancelPendingClear();
        ClearIfOwned();
    }

    private async Task ClearLaterAsync(CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(_clearAfter, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        ClearIfOwned();
    }

    private void CancelPendingClear()
    {
        _pendingClear?.Cancel();
        _pendingClear?.Dispose();
        _pendingClear = null;
    }
}
