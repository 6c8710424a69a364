using Microsoft.Extensions.Logging;

/// <summary>
/// Runs a record page's operations one at a time: stale or cancelled results are dropped,
/// a failure reads "Could not …" in the status line and offers Retry.
/// </summary>
internal sealed class PelriToPageOperationRunner
{
    private readonly string _pageName;
    private readonly ILogger? _logger;
    private readonly Control _owner;
    private readonly PelriToPageOperationCoordinator _operations;
    private readonly PelriToOperationStatus _status;
    private readonly Label _statusLabel;
    private readonly Label _validationLabel;
    private readonly Button _retryButton;
    private readonly Func<bool> _isInitialized;
    private PelriToPageOperation? _current;
    private Func<Task>? _retry;

    internal PelriToPageOperationRunner(
        string pageName,
        ILogger? logger,
        Control owner,
        PelriToPageOperationCoordinator operations,
        PelriToOperationStatus status,
        Label statusLabel,
        Label validationLabel,
        Button retryButton,
        Func<bool> isInitialized)
    {
        _pageName = pageName;
        _logger = logger;
        _owner = owner;
        _operations = operations;
        _status = status;
        _statusLabel = statusLabel;
        _validationLabel = validationLabel;
        _retryButton = retryButton;
        _isInitialized = isInitialized;
        // Hidden until a failure offers Retry.
        _retryButton.Visible = false;
    }

    /// <summary>
    /// True only while RunAsync is between admission and its finally block.
    /// </summary>
    internal bool IsBusy => _current is not null;

    /// <summary>
    /// Runs <paramref name="operation"/> unless another one is running. A failure offers Retry when
    /// the operation is retryable, and always while the page has not loaded yet.
    /// </summary>
    internal async Task RunAsync(Func<Task> operation, string description, bool retryable, CancellationToken cancellationToken)
    {
        // A refused admission (busy, cancelled or disposed) returns silently: no status text and
        // no Retry offer.
        if (_operations.TryBegin(cancellationToken, out var admitted) != PelriToOperationAdmission.Accepted
            || admitted is not { } pageOperation)
        {
            return;
        }

        // Set so that RunDatabaseAsync, called from inside the operation, can find it.
        _current = pageOperation;
        try
        {
            await operation();
            // Retry is cleared only when the result still applies; a stale success leaves the
            // earlier failure's Retry offer in place.
            if (pageOperation.CanApply(_owner))
            {
                _retry = null;
                _retryButton.Visible = false;
            }
        }
        catch (OperationCanceledException) when (!pageOperation.CanApply(_owner))
        {
            // The page went away or the result went stale: nothing to show.
        }
        catch (Exception ex)
        {
            // Nothing is written to a disposed page's controls; the finally block still frees the
            // slot.
            if (_owner.IsDisposed)
                return;
            _logger?.LogWarning(ex, "{Page} page could not {Operation}.", _pageName, description);
            // Before the page has loaded, even non-retryable work offers Retry, so a failed first
            // load can always be tried again.
            var offerRetry = retryable || !_isInitialized();
            var message = offerRetry ? $"Could not {description}. Choose Retry to try again." : $"Could not {description}.";
            pageOperation.CompleteFailure(message, offerRetry);
            _validationLabel.Text = string.Empty;
            _status.SetMessage(message);
            _statusLabel.Text = _status.Text;
            // Retry passes CancellationToken.None, so a cancelled original token cannot refuse it;
            // it goes through admission again and is refused while another operation runs.
            _retry = offerRetry ? () => RunAsync(operation, description, retryable, CancellationToken.None) : null;
            _retryButton.Visible = offerRetry;
        }
        finally
        {
            // Cleared together with the slot release, so IsBusy and the coordinator agree once the
            // operation ends.
            _current = null;
            pageOperation.Dispose();
        }
    }

    /// <summary>Database work of the running operation; throws when its result can no longer be applied.</summary>
    internal async Task<T> RunDatabaseAsync<T>(Func<CancellationToken, Task<T>> databaseWork)
    {
        // Valid only while RunAsync is running an operation; anywhere else it throws.
        var operation = _current ?? throw new InvalidOperationException($"{_pageName} database work runs inside a page operation.");
        var result = await operation.RunDatabaseAsync(_owner, databaseWork);
        // Checked again after the await, because the page may have closed or the result gone stale
        // while the work ran; the resulting OperationCanceledException is swallowed by RunAsync.
        operation.ThrowIfCannotApply(_owner);
        return result;
    }

    /// <summary>
    /// Does nothing when no Retry is stored or while an operation runs.
    /// </summary>
    internal Task RetryAsync() => _retry is { } retry && !IsBusy ? retry() : Task.CompletedTask;
}
