/*
 * Edits an optional UTC instant as a local date and a local time in two side-by-side pickers.
 * SetUtcValue converts an incoming value to local time to fill them, and TryGetUtcValue joins the
 * date with the time of day and converts back to UTC. It rejects local times skipped by daylight
 * saving. When empty values are allowed, the date picker's checkbox marks whether a value exists,
 * and RefreshOptionalState keeps the time picker disabled while it is unchecked.
 */
namespace QuadaLix.UI.Forms;

/// <summary>
/// Thin wrapper around two native WinForms pickers. Structured date/time state
/// stays internal; only explicit validation text is surfaced.
/// </summary>
internal sealed class PelriToMeetingDateTimeField : UserControl
{
    private readonly TableLayoutPanel _layout;
    private readonly DateTimePicker _datePicker;
    private readonly DateTimePicker _timePicker;
    private readonly bool _allowEmpty;

    public PelriToMeetingDateTimeField(string accessibleName, bool allowEmpty)
    {
        _allowEmpty = allowEmpty;
        Dock = DockStyle.Fill;
        Margin = new Padding(0, 2, 0, 2);
        AutoSize = true;

        _datePicker = new DateTimePicker
        {
            Dock = DockStyle.Fill,
            Format = DateTimePickerFormat.Short,
            ShowCheckBox = allowEmpty,
            Checked = !allowEmpty,
            AccessibleName = accessibleName + " date",
            Margin = new Padding(0, 2, 6, 2),
            TabStop = true
        };
        _timePicker = new DateTimePicker
        {
            Dock = DockStyle.Fill,
            Format = DateTimePickerFormat.Time,
            ShowUpDown = true,
            AccessibleName = accessibleName + " time",
            Margin = new Padding(0, 2, 0, 2),
            TabStop = true
        };
        // Re-evaluates the time picker's enabled state whenever the date picker changes.
        _datePicker.ValueChanged += (_, _) => RefreshOptionalState();

        _layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            ColumnCount = 2,
            RowCount = 1,
            Margin = new Padding(0),
            Padding = new Padding(0)
        };
        _layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55));
        _layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45));
        _layout.Controls.Add(_datePicker, 0, 0);
        _layout.Controls.Add(_timePicker, 1, 0);
        Controls.Add(_layout);

        // Optional fields start empty, and required ones start at the current time.
        SetUtcValue(allowEmpty ? null : DateTimeOffset.UtcNow);
    }

    internal Color InputBackColor => _datePicker.BackColor;

    internal void SetUtcValue(DateTimeOffset? value)
    {
        // A null value still fills both pickers with the current local time, so checking the box
        // later shows a recent value.
        var local = (value ?? DateTimeOffset.UtcNow).ToLocalTime();
        var dt = local.DateTime;
        _datePicker.Value = dt.Date;
        // The time picker receives the full value, but only its TimeOfDay is read back.
        _timePicker.Value = dt;
        if (_allowEmpty)
            _datePicker.Checked = value is not null;
        RefreshOptionalState();
    }

    internal bool TryGetUtcValue(out DateTimeOffset? value, out string? validationMessage)
    {
        if (_allowEmpty && !_datePicker.Checked)
        {
            value = null;
            validationMessage = null;
            return true;
        }

        // Midnight of the chosen date plus a 14:30 time of day gives 14:30 on that date. Kind is
        // Unspecified so it is read as wall-clock time in the local zone.
        var unspecified = DateTime.SpecifyKind(_datePicker.Value.Date + _timePicker.Value.TimeOfDay, DateTimeKind.Unspecified);
        // ConvertTimeToUtc throws on a time skipped by a daylight-saving gap, so such times are
        // reported as a message instead.
        if (TimeZoneInfo.Local.IsInvalidTime(unspecified))
        {
            value = null;
            validationMessage = "The selected local time does not exist because of a daylight-saving transition.";
            return false;
        }

        value = new DateTimeOffset(TimeZoneInfo.ConvertTimeToUtc(unspecified, TimeZoneInfo.Local), TimeSpan.Zero);
        validationMessage = null;
        return true;
    }

    internal void ApplyTheme(PelriToPalette palette)
    {
        BackColor = palette.CardBackground;
        _layout.BackColor = palette.CardBackground;
        ApplyPickerTheme(_datePicker, palette);
        ApplyPickerTheme(_timePicker, palette);
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        base.OnEnabledChanged(e);
        RefreshOptionalState();
    }

    private void RefreshOptionalState()
    {
        _datePicker.Enabled = Enabled;
        // The time picker stays disabled while an optional value is unchecked.
        _timePicker.Enabled = Enabled && (!_allowEmpty || _datePicker.Checked);
    }

    private static void ApplyPickerTheme(DateTimePicker picker, PelriToPalette palette)
    {
        // Colours follow Enabled as it is when the theme is applied.
        picker.BackColor = picker.Enabled ? palette.InputBackground : palette.DisabledInputBackground;
        picker.ForeColor = picker.Enabled ? palette.PrimaryText : palette.DisabledForeground;
        picker.CalendarMonthBackground = palette.InputBackground;
        picker.CalendarForeColor = palette.PrimaryText;
        picker.CalendarTitleBackColor = palette.CardBackground;
        picker.CalendarTitleForeColor = palette.PrimaryText;
        picker.CalendarTrailingForeColor = palette.SecondaryText;
    }
}
