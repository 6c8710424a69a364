using System.Runtime.InteropServices;

namespace QuadaLix;

/// <summary>
/// The account secret clipboard over the Windows Forms clipboard; a clipboard held open by
/// another program or reached from the wrong thread answers false instead of throwing.
/// </summary>
internal sealed class WindowsAccountClipboard : IAccountClipboard
{
    public bool TrySetText(string value) => TryRun(() => Clipboard.SetText(value));

    public bool TryGetText(out string value)
    {
        // Starts empty, so a failed read hands back an empty string and never null.
        string text = string.Empty;
        bool read = TryRun(() => text = Clipboard.GetText());
        value = text;
        return read;
    }

    public bool TryClear() => TryRun(Clipboard.Clear);

    /// <summary>
    /// Only the two clipboard-access failures become false: a clipboard another program holds open,
    /// or a thread that is not STA. Any other exception still propagates.
    /// </summary>
    private static bool TryRun(Action action)
    {
        try
        {
            action();
            return true;
        }
        catch (Exception exception) when (
            exception is ExternalException or ThreadStateException)
        {
            return false;
        }
    }
}
