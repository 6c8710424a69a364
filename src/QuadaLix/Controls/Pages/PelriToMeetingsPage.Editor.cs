namespace QuadaLix.Controls.Pages;

internal sealed partial class PelriToMeetingsPage
{
    /// <summary>
    /// A deleted Meeting is read-only until restored; only an active one can be stopped.
    /// </summary>
    private void SetEditorEnabled(bool enabled)
    {
        var meeting = _selectedMeeting?.Meeting;
        // Editable needs all three: the editor enabled, a selected Meeting, and that Meeting not
        // deleted.
        var editable = enabled && meeting is not null && !meeting.DeletedAt.HasValue;
        _meetingTitleTextBox.Enabled = editable;
        _detailsTextBox.Enabled = editable;
        _startField.Enabled = editable;
        _stopField.Enabled = editable;
        _attendeesEditor.SetEditingEnabled(editable);
        _notesEditor.SetEditingEnabled(editable);
        _tasksEditor.SetEditingEnabled(editable);
        _saveButton.Enabled = editable;
        // editable is only true when meeting is not null. Stop is offered only while the Meeting
        // has no stop time.
        _stopButton.Enabled = editable && meeting!.StopAt is null;
        _cancelButton.Enabled = editable;
        // This does not depend on editable, so a deleted Meeting can still be restored.
        _deleteRestoreButton.Enabled = enabled && meeting is not null;
        _deleteRestoreButton.Text = meeting?.DeletedAt.HasValue == true ? "&Restore" : "&Delete";
        // Input colours depend on Enabled, so they are reapplied after the enabled states above
        // change.
        PelriToPageTheme.ApplyTextBoxTheme(_meetingTitleTextBox, _palette);
        PelriToPageTheme.ApplyTextBoxTheme(_detailsTextBox, _palette);
        _startField.ApplyTheme(_palette);
        _stopField.ApplyTheme(_palette);
        ApplyButtonThemes();
    }

    private void ApplyButtonThemes()
    {
        PelriToButtonTheme.ApplyAction(_newButton, _palette, isPrimary: true);
        // The toggle is drawn as pressed while deleted Meetings are shown.
        PelriToButtonTheme.ApplyToggle(_showDeletedButton, _palette, _showDeleted);
        PelriToButtonTheme.ApplyAction(_retryButton, _palette, isPrimary: false);
        PelriToButtonTheme.ApplyAction(_saveButton, _palette, isPrimary: true);
        PelriToButtonTheme.ApplyAction(_stopButton, _palette, isPrimary: false);
        PelriToButtonTheme.ApplyAction(_cancelButton, _palette, isPrimary: false);
        PelriToButtonTheme.ApplyAction(_deleteRestoreButton, _palette, isPrimary: false);
    }
}
