namespace QuadaLix.App.UI.PelriTo;

/// <summary>A ListView that follows the palette's colours, native parts included.</summary>
internal sealed class PelriToListView : ListView
{
    internal void RefreshTheme() => PelriToTheme.ApplyNativeControlTheme(this, "DarkMode_Explorer");

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Native theming belongs to the handle, so every recreated handle needs it again.
        RefreshTheme();
    }
}
