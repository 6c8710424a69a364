namespace QuadaLix.App.UI.PelriTo;

/// <summary>The palette applied to the inputs and lists pages share.</summary>
internal static class PelriToPageTheme
{
    /// <summary>
    /// The list back colour stays the same whether or not the list is enabled; only the text dims.
    /// A PelriToListView also refreshes its own themed parts.
    /// </summary>
    internal static void ApplyListTheme(ListView list, PelriToPalette palette)
    {
        list.BackColor = palette.InputBackground;
        list.ForeColor = list.Enabled ? palette.PrimaryText : palette.DisabledForeground;
        if (list is PelriToListView themed)
            themed.RefreshTheme();
    }

    /// <summary>
    /// Both colours depend on Enabled, so call this again after Enabled changes.
    /// </summary>
    internal static void ApplyTextBoxTheme(TextBox textBox, PelriToPalette palette)
    {
        textBox.BackColor = textBox.Enabled ? palette.InputBackground : palette.DisabledInputBackground;
        textBox.ForeColor = textBox.Enabled ? palette.PrimaryText : palette.DisabledForeground;
    }

    /// <summary>Every control of type <typeparamref name="T"/> below <paramref name="root"/>, depth first.</summary>
    internal static IEnumerable<T> ControlsOfType<T>(Control root)
        where T : Control
    {
        // Pre-order: a matching parent is yielded before anything below it. Each level is walked
        // lazily, only as the caller consumes the sequence.
        foreach (Control child in root.Controls)
        {
            if (child is T match)
                yield return match;
            foreach (var descendant in ControlsOfType<T>(child))
                yield return descendant;
        }
    }
}
