/// <summary>
/// Declares one method through which a page receives a palette to apply.
/// </summary>
internal interface IPelriToThemedPage
{
    void ApplyTheme(PelriToPalette palette);
}
