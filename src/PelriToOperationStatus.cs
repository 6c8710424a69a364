/// <summary>The page's current status line: the last message a page or its runner set.</summary>
internal sealed class PelriToOperationStatus
{
    internal string Text { get; private set; } = string.Empty;

    /// <summary>
    /// A null message clears the line; Text is never null.
    /// </summary>
    internal void SetMessage(string? message) => Text = message ?? string.Empty;
}
