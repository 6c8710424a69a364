/*
 * Runs the notes page's Delete/Restore action and styles its buttons. A note with DeletedAt set is
 * restored; any other note is soft-deleted. Each path asks for confirmation first, then runs its
 * service call through RunDatabaseAsync. Failures show validation errors; success sets a status
 * line and reloads the notes.
 */
using PelriTo.Server.Models.Vault;

internal sealed partial class PelriToNotesPage
{
    private async Task DeleteOrRestoreAsync()
    {
        var note = _selectedNote;
        if (note is null) return;
        // DeletedAt decides the direction: a value means the note is already deleted, so the
        // button restores it.
        var isRestore = note.DeletedAt.HasValue;
        if (isRestore)
        {
            if (!PelriToPageChrome.Confirm(
                this,
                "Restore Note",
                $"Restore Note '{DisplayTitle(note)}' to active listings?",
                _palette))
            {
                return;
            }
        }
        else if (!_confirmDelete(note))
        {
            return;
        }

        var command = new NoteLifecycleCommand(note.Id, VaultChangeOrigin.User);
        var result = isRestore
            ? await RunDatabaseAsync(token => _service.RestoreAsync(command, token))
            : await RunDatabaseAsync(token => _service.SoftDeleteAsync(command, token));
        if (!result.Succeeded) ShowValidation(result.Errors);
        else
        {
            SetStatusMessage(isRestore ? "Restored." : "Deleted and recovery metadata was queued when possible.");
            // The reload uses the id from the service's result.
            await ReloadNotesAsync(result.Value!.Id);
        }
    }

    private void ApplyButtonThemes()
    {
        PelriToButtonTheme.ApplyAction(_newButton, _palette, isPrimary: true);
        // Show Deleted is styled as a toggle that reflects its on/off state.
        PelriToButtonTheme.ApplyToggle(_showDeletedButton, _palette, _showDeleted);
        PelriToButtonTheme.ApplyAction(_retryButton, _palette, isPrimary: false);
        PelriToButtonTheme.ApplyAction(_saveButton, _palette, isPrimary: true);
        PelriToButtonTheme.ApplyAction(_cancelButton, _palette, isPrimary: false);
        PelriToButtonTheme.ApplyAction(_deleteRestoreButton, _palette, isPrimary: false);
    }
}
