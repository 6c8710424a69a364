namespace PelriTo.Client.Shared;

internal sealed partial class PelriToComputersPage
{
    private void ApplyButtonThemes()
    {
        PelriToButtonTheme.ApplyAction(_newButton, _palette, isPrimary: true);
        PelriToButtonTheme.ApplyToggle(_showDeletedButton, _palette, _showDeleted);
        PelriToButtonTheme.ApplyAction(_retryButton, _palette, isPrimary: false);
        PelriToButtonTheme.ApplyAction(_saveButton, _palette, isPrimary: true);
        PelriToButtonTheme.ApplyAction(_cancelButton, _palette, isPrimary: false);
        PelriToButtonTheme.ApplyAction(_deleteRestoreButton, _palette, isPrimary: false);
    }
}
