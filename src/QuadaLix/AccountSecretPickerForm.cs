/*
 * A borderless, always-on-top popup that lists account names, narrows them with a filter box, and
 * passes the chosen entry's id to an async copy callback supplied by the caller. The full entry
 * list is fixed at construction. `_visible` holds the filtered subset, and list indices map
 * straight into it because `ApplyEntries` adds names in the same order. Keys are intercepted at
 * form level, so arrows, paging, Enter and Escape work while focus stays in the filter box. The
 * form closes itself on Escape, on the close button, after a successful copy, or when it loses
 * activation, unless a copy is still being awaited.
 */
namespace QuadaLix;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed class AccountSecretPickerForm : Form
{
    private const int PickerWidth = 380;
    private const int PickerHeight = 330;
    /// <summary>
    /// Receives the selected entry's id and reports whether the copy worked; a false result keeps
    /// the form open and shows an error in the status row.
    /// </summary>
    private readonly Func<long, Task<bool>> _copyAsync;
    private readonly IReadOnlyList<(long Id, string Name)> _entries;
    private readonly TableLayoutPanel _layout;
    private readonly Label _titleLabel;
    private readonly Button _closeButton;
    private readonly TextBox _filterBox;
    private readonly ListBox _list;
    private readonly Label _emptyLabel;
    private readonly Label _statusLabel;
    /// <summary>
    /// The subset of `_entries` currently listed. Index i in `_list` is entry i here, which is how
    /// `CopySelectedAsync` turns the selection back into an id.
    /// </summary>
    private IReadOnlyList<(long Id, string Name)> _visible;
    /// <summary>
    /// True only while the copy callback is awaited. It blocks a second copy from Enter or
    /// double-click, and it stops `OnDeactivate` from closing the form mid-copy.
    /// </summary>
    private bool _copying;
    private PelriToPalette _palette = PelriToPalette.Light;

    internal AccountSecretPickerForm(
        IReadOnlyList<(long Id, string Name)> entries,
        string emptyMessage,
        Func<long, Task<bool>> copyAsync)
    {
        _entries = entries ?? throw new ArgumentNullException(nameof(entries));
        _copyAsync = copyAsync ?? throw new ArgumentNullException(nameof(copyAsync));
        // Everything is visible until the filter text first changes.
        _visible = entries;

        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9f, FontStyle.Regular, GraphicsUnit.Point);
        FormBorderStyle = FormBorderStyle.None;
        // Manual placement lets `MoveToPointer` set `Location` rather than Windows choosing a
        // position.
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        MinimizeBox = false;
        MaximizeBox = false;
        KeyPreview = true;
        TopMost = true;
        Size = new Size(PickerWidth, PickerHeight);
        // The one-pixel padding leaves a strip of the form's own `BackColor` around the layout
        // panel; `ApplyTheme` sets that colour to the palette border, so the strip acts as a
        // frame.
        Padding = new Padding(1);

        _titleLabel = new Label
        {
            AutoSize = true,
            Anchor = AnchorStyles.Left,
            Font = new Font("Segoe UI Semibold", 10f, FontStyle.Bold, GraphicsUnit.Point),
            Margin = new Padding(10, 8, 0, 6),
            Text = "Copy a secret",
        };
        _closeButton = new Button
        {
            Anchor = AnchorStyles.Right,
            AutoSize = false,
            FlatStyle = FlatStyle.Flat,
            Margin = new Padding(0, 6, 6, 4),
            Size = new Size(26, 24),
            TabStop = false,
            Text = "✕",
        };
        _closeButton.FlatAppearance.BorderSize = 0;
        _closeButton.AccessibleName = "Close the secret picker";
        _closeButton.Click += (_, _) => Close();

        TableLayoutPanel titleRow = new()
        {
            ColumnCount = 2,
            RowCount = 1,
            Dock = DockStyle.Fill,
            AutoSize = true,
            Margin = new Padding(0),
        };
        titleRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        // The button column shrinks to the button's width, and the percent column gives the title
        // everything else.
        titleRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        titleRow.Controls.Add(_titleLabel, 0, 0);
        titleRow.Controls.Add(_closeButton, 1, 0);

        _filterBox = new PelriToTextBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.FixedSingle, Margin = new Padding(10, 0, 10, 8) };
        _filterBox.AccessibleName = "Filter accounts";
        _filterBox.TextChanged += (_, _) => ApplyFilter();

        _list = new ListBox
        {
            Dock = DockStyle.Fill,
            BorderStyle = BorderStyle.FixedSingle,
            IntegralHeight = false,
            Margin = new Padding(10, 0, 10, 6),
            SelectionMode = SelectionMode.One,
        };
        _list.AccessibleName = "Accounts with a stored secret";
        // The task is discarded rather than awaited, so the UI thread keeps running while the copy
        // is in progress.
        _list.DoubleClick += (_, _) => _ = CopySelectedAsync();

        _emptyLabel = new Label
        {
            Dock = DockStyle.Fill,
            Margin = new Padding(10, 4, 10, 6),
            Text = emptyMessage ?? string.Empty,
            Visible = false,
        };
        _statusLabel = new Label
        {
            AutoSize = false,
            Dock = DockStyle.Fill,
            Height = 20,
            Margin = new Padding(10, 0, 10, 6),
            Text = string.Empty,
        };

        _layout = new TableLayoutPanel
        {
            ColumnCount = 1,
            RowCount = 4,
            Dock = DockStyle.Fill,
            Margin = new Padding(0),
        };
        _layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // The list row takes all height left over after the three auto-sized rows.
        _layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        _layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _layout.Controls.Add(titleRow, 0, 0);
        _layout.Controls.Add(_filterBox, 0, 1);
        _layout.Controls.Add(_list, 0, 2);
        _layout.Controls.Add(_statusLabel, 0, 3);
        Controls.Add(_layout);

        // With nothing to list, the message takes the list's row and the filter box
        // stays visible but disabled.
        if (_entries.Count == 0)
        {
            _layout.Controls.Remove(_list);
            _layout.Controls.Add(_emptyLabel, 0, 2);
            _emptyLabel.Visible = true;
            _filterBox.Enabled = false;
        }

        // With no entries `ApplyEntries` returns at once; otherwise it fills the list and selects
        // the first name.
        ApplyEntries();
        ApplyTheme(PelriToTheme.Current);
        PelriToTheme.ApplyImmersiveTitleBar(this);
    }

    internal event Action? Copied;

    internal string FilterText => _filterBox.Text;

    /// <summary>
    /// Setting the text raises `TextChanged`, so the filter is reapplied exactly as if the user had
    /// typed.
    /// </summary>
    internal void SetFilter(string text) => _filterBox.Text = text;

    internal IReadOnlyList<string> VisibleEntryNames =>
        _visible.Select(static entry => entry.Name).ToArray();

    internal string EmptyText => _emptyLabel.Text;

    /// <summary>
    /// Keeps a window placed at the cursor fully inside one monitor's usable area.
    /// The near edge wins when the window is larger than the area.
    /// </summary>
    internal static Point ClampToWorkArea(Point cursor, Size size, Rectangle workArea)
    {
        // Example: work area 0–1920 wide, window width 380, cursor X 1800 gives min(1800, 1540) =
        // 1540, then max(0, 1540) = 1540. With a width of 2000 the inner value is −80 and the
        // outer max lifts it to 0, the left edge.
        int x = Math.Max(workArea.Left, Math.Min(cursor.X, workArea.Right - size.Width));
        int y = Math.Max(workArea.Top, Math.Min(cursor.Y, workArea.Bottom - size.Height));
        return new Point(x, y);
    }

    internal void MoveToPointer(Point cursor)
    {
        // `Screen.FromPoint` picks the monitor under the cursor, and `WorkingArea` excludes that
        // monitor's taskbar.
        Location = ClampToWorkArea(cursor, Size, Screen.FromPoint(cursor).WorkingArea);
    }

    internal void ApplyTheme(PelriToPalette palette)
    {
        _palette = palette;
        BackColor = palette.Border;
        _layout.BackColor = palette.CardBackground;
        _titleLabel.ForeColor = palette.PrimaryText;
        _filterBox.BackColor = palette.InputBackground;
        _filterBox.ForeColor = palette.PrimaryText;
        _list.BackColor = palette.InputBackground;
        _list.ForeColor = palette.PrimaryText;
        _emptyLabel.ForeColor = palette.SecondaryText;
        // The status label only ever shows copy failures, hence the error colour.
        _statusLabel.ForeColor = palette.Error;
        _closeButton.BackColor = palette.CardBackground;
        _closeButton.ForeColor = palette.SecondaryText;
        _closeButton.FlatAppearance.MouseOverBackColor = palette.ToggleHoverBackground;
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Activating the popup gives it focus, so `OnDeactivate` can later fire when the user
        // clicks elsewhere.
        Activate();
        // The filter box is disabled when there are no entries, and a disabled control cannot take
        // focus.
        if (_filterBox.Enabled)
        {
            _filterBox.Focus();
        }
    }

    protected override void OnDeactivate(EventArgs e)
    {
        base.OnDeactivate(e);
        // While a copy is awaited the form stays open so a failure can still be shown.
        // `IsDisposed` keeps `Close` from running on a form that is already gone.
        if (!_copying && !IsDisposed)
        {
            Close();
        }
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // `keyData` includes modifiers, so only the bare keys match here; Shift+Down, for example,
        // falls through to the base handling.
        switch (keyData)
        {
            case Keys.Escape:
                Close();
                return true;
            case Keys.Enter:
                _ = CopySelectedAsync();
                return true;
            case Keys.Down:
                MoveSelection(1);
                return true;
            case Keys.Up:
                MoveSelection(-1);
                return true;
            case Keys.PageDown:
                // Page keys jump five items; `MoveSelection` clamps the result to the list bounds.
                MoveSelection(5);
                return true;
            case Keys.PageUp:
                MoveSelection(-5);
                return true;
            default:
                return base.ProcessCmdKey(ref msg, keyData);
        }
    }

    private void ApplyFilter()
    {
        // Filtering always starts from the full `_entries`, so deleting characters widens the
        // results again.
        _visible = AccountSecretEntries.Filter(_entries, _filterBox.Text);
        ApplyEntries();
    }

    private void ApplyEntries()
    {
        // With no entries `_list` was taken out of the layout and the empty message shown instead,
        // so there is nothing to fill.
        if (_entries.Count == 0)
        {
            return;
        }

        // `BeginUpdate` and `EndUpdate` stop the list repainting for each added item.
        _list.BeginUpdate();
        _list.Items.Clear();
        foreach ((long _, string name) in _visible)
        {
            _list.Items.Add(name);
        }
        _list.EndUpdate();
        // Selecting the first match after each refilter means Enter copies the top result. An
        // empty result leaves `SelectedIndex` at −1 after `Clear`.
        if (_list.Items.Count > 0)
        {
            _list.SelectedIndex = 0;
        }

        // Any earlier failure message is cleared once the list is rebuilt.
        _statusLabel.Text = string.Empty;
    }

    private void MoveSelection(int delta)
    {
        if (_list.Items.Count == 0)
        {
            return;
        }

        // Example: 10 items at index 8 with PageDown (+5) gives min(9, 13) = 9. With nothing
        // selected (−1) and Up, max(0, −2) = 0.
        int next = Math.Max(0, Math.Min(_list.Items.Count - 1, _list.SelectedIndex + delta));
        _list.SelectedIndex = next;
    }

    private async Task CopySelectedAsync()
    {
        if (_copying || _entries.Count == 0)
        {
            return;
        }

        int index = _list.SelectedIndex;
        // This check rejects −1 when nothing is selected, and any index beyond the current subset.
        if (index < 0 || index >= _visible.Count)
        {
            return;
        }

        (long id, string name) = _visible[index];
        // The id and name are taken before the await, so the failure message names the entry that
        // was actually copied even if the filter changes meanwhile.
        _copying = true;
        try
        {
            bool copied = await _copyAsync(id);
            // Escape and the close button still work during a copy, so the form may be disposed by
            // the time the callback returns; no control is touched then.
            if (IsDisposed)
            {
                return;
            }

            if (!copied)
            {
                // The form stays open so the user can retry or pick another entry.
                _statusLabel.Text = "Could not copy " + name + ".";
                return;
            }

            // Subscribers are told before the form closes.
            Copied?.Invoke();
            Close();
        }
        finally
        {
            // Resets the flag on every exit path, including early returns and exceptions thrown by
            // the callback.
            _copying = false;
        }
    }
}
