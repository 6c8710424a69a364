namespace QuadaLix.App.UI.PelriTo;

/// <summary>A TabControl that follows the palette's colours, native parts included.</summary>
internal sealed class PelriToTabControl : TabControl
{
    internal void RefreshTheme() => PelriToTheme.ApplyNativeControlTheme(this, "DarkMode_Explorer");

    /// <summary>
    /// The native theme can only be set once a handle exists, so it is applied here after base
    /// handle creation, including when the handle is recreated.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        RefreshTheme();
    }
}
