namespace QuadaLix.App.UI.PelriTo;

/// <summary>A ComboBox that follows the palette's colours, native parts included.</summary>
internal sealed class PelriToComboBox : ComboBox
{
    internal void RefreshTheme() => PelriToTheme.ApplyNativeControlTheme(this, "DarkMode_CFD");

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Native theming belongs to the handle, so every recreated handle needs it again.
        RefreshTheme();
    }
}
