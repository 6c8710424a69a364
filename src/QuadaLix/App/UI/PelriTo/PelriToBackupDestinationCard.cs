using System;
using System.Drawing;
using System.Windows.Forms;

namespace QuadaLix.App.UI.PelriTo;

/// <summary>
/// The context page's editable backup destination half: header, description, path,
/// Browse, and Show recovery code. A Panel, so the page host owns its padding, width,
/// and top spacing.
/// </summary>
internal sealed class PelriToBackupDestinationCard : Panel
{
    internal const string HeadingText = "Backup destination";

    internal const string DescriptionText = "Choose where QuadaLix should save backups. This path stays on this computer and is not included in a backup.";

    private readonly Label _titleLabel;

    private readonly TableLayoutPanel _titleBand;

    private readonly Panel _headerLine;

    private readonly TableLayoutPanel _body;

    private readonly Label _descriptionLabel;

    private readonly Label _pathBox;

    private readonly Panel _pathFrame;

    private readonly Panel _pathInner;

    private readonly Button _browseButton;

    private readonly Button _showRecoveryButton;

    private readonly FlowLayoutPanel _buttonRow;

    private PelriToPalette _palette = PelriToPalette.Light;

    private bool _vaultReady = true;

    internal PelriToBackupDestinationCard()
    {
        Dock = DockStyle.Top;
        AutoSize = true;
        Margin = new Padding(0, 8, 0, 0);
        Padding = new Padding(0);
        BorderStyle = BorderStyle.FixedSingle;

        _titleLabel = new Label
        {
            AutoSize = true,
            Font = new Font("Segoe UI Semibold", 11f, FontStyle.Bold, GraphicsUnit.Point),
            Text = HeadingText,
            Margin = new Padding(0)
        };
        _descriptionLabel = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(720, 0),
            Text = DescriptionText,
            Margin = new Padding(0, 0, 0, 8)
        };

        // Width is capped at 720 so long paths wrap, while a height of 0 leaves the height
        // unbounded so wrapped lines are never clipped.
        _pathBox = new Label
        {
            AutoSize = true,
            Dock = DockStyle.Top,
            MaximumSize = new Size(720, 0),
            Font = new Font("Segoe UI Semibold", 9f, FontStyle.Regular, GraphicsUnit.Point),
            Margin = new Padding(0),
            UseMnemonic = false
        };
        // _pathInner is kept so ApplyTheme can repaint the inner panel; otherwise it would keep
        // the default colour inside the border.
        _pathFrame = WrapPath(_pathBox, out _pathInner);

        // Clicks with no subscriber do nothing, because the event is invoked with a null check.
        _browseButton = CreateButton("Browse", (_, _) => BrowseRequested?.Invoke());
        _showRecoveryButton = CreateButton("Show recovery code", (_, _) => ShowRecoveryCodeRequested?.Invoke());
        // Wrapping lets the second button drop below the first when the card is narrow.
        _buttonRow = new FlowLayoutPanel
        {
            AutoSize = true,
            Dock = DockStyle.Top,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true,
            Margin = new Padding(0),
            Padding = new Padding(0)
        };
        _buttonRow.Controls.Add(_browseButton);
        _buttonRow.Controls.Add(_showRecoveryButton);

        _body = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 1,
            RowCount = 3,
            Margin = new Padding(0),
            Padding = PelriToCardHeader.TitleBodyPadding(12)
        };
        // One AutoSize style per row; this count must match RowCount, or the remaining rows fall
        // back to default sizing.
        for (int row = 0; row < 3; row++)
        {
            _body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        }
        _body.Controls.Add(_descriptionLabel, 0, 0);
        _body.Controls.Add(_pathFrame, 0, 1);
        _body.Controls.Add(_buttonRow, 0, 2);

        _titleBand = PelriToCardHeader.CreateTitleBand(_titleLabel, 12);
        _headerLine = PelriToCardHeader.CreateHeaderLine();
        Controls.Add(PelriToCardHeader.CreateTitleStack(_titleBand, _headerLine, _body, false));

        // Disable mnemonic conversion on display Labels: the default UseMnemonic = true setting
        // interprets & as an Alt+letter shortcut and strips it from the shown text, so a path
        // containing & would lose it.
        _titleLabel.UseMnemonic = false;
        _descriptionLabel.UseMnemonic = false;
        _pathBox.UseMnemonic = false;

        // Theme first, then readiness: ApplyVaultReady repaints with the stored palette, so the
        // two calls leave the card fully painted either way.
        ApplyTheme(PelriToPalette.Light);
        ApplyVaultReady(true);
    }

    internal event Action? BrowseRequested;

    internal event Action? ShowRecoveryCodeRequested;

    internal string TitleText => _titleLabel.Text;

    internal string PathText => _pathBox.Text;

    internal bool BrowseEnabled => _browseButton.Enabled;

    internal bool ShowRecoveryEnabled => _showRecoveryButton.Enabled;

    internal bool ShowRecoveryVisible => _showRecoveryButton.Visible;

    /// <summary>True when every display label renders &amp; literally instead of as a mnemonic.</summary>
    internal bool DisplayLabelsRenderAmpersands =>
        !_titleLabel.UseMnemonic &&
        !_descriptionLabel.UseMnemonic &&
        !_pathBox.UseMnemonic;

    internal Color PathForeColor => _pathBox.ForeColor;

    internal Color PathFrameBackColor => _pathFrame.BackColor;

    /// <summary>
    /// Matches on the exact family name passed to the Font constructor, so renaming that font makes
    /// this false.
    /// </summary>
    internal bool PathUsesSemibold => _pathBox.Font.FontFamily.Name == "Segoe UI Semibold";

    /// <summary>Called by the host once a destination path is known.</summary>
    internal void ApplyPath(string path)
    {
        _pathBox.Text = path;
    }

    /// <summary>Disable mode: no vault folder to show, so both actions lock out.</summary>
    internal void ApplyVaultReady(bool ready)
    {
        _vaultReady = ready;
        _browseButton.Enabled = ready;
        _showRecoveryButton.Enabled = ready;
        // Re-applies the last palette so the path text picks up the readiness just stored.
        // _vaultReady must be assigned before this call, because ApplyTheme reads it.
        ApplyTheme(_palette);
    }

    /// <summary>
    /// Hides Show recovery code while the card is shown in setup mode.
    /// </summary>
    internal void ApplySetupMode(bool setup)
    {
        // Visibility is independent of Enabled, so setup mode hides the button whether or not the
        // vault is ready.
        _showRecoveryButton.Visible = !setup;
    }

    internal void ApplyTheme(PelriToPalette palette)
    {
        _palette = palette;
        BackColor = palette.CardBackground;
        PelriToCardHeader.ApplyTitleBand(_titleBand, _headerLine, _body, palette);
        _titleLabel.ForeColor = palette.PrimaryText;
        _descriptionLabel.ForeColor = palette.SecondaryText;

        // The row paints like the card it sits on; each action carries its own
        // control fill, and the path box + frame follow the context palette.
        _buttonRow.BackColor = palette.CardBackground;
        // The path colour depends on _vaultReady, so any change to readiness has to re-run
        // ApplyTheme, or the path keeps its old colour.
        _pathBox.ForeColor = _vaultReady ? palette.PrimaryText : palette.DisabledForeground;
        _pathFrame.BackColor = palette.Border;
        _pathInner.BackColor = palette.CardBackground;

        PelriToButtonTheme.ApplyAction(_browseButton, palette, isPrimary: false);
        PelriToButtonTheme.ApplyAction(_showRecoveryButton, palette, isPrimary: false);
    }

    /// <summary>
    /// The destination-path frame: a one-pixel border panel around a padded inner
    /// panel that holds the path label.
    /// </summary>
    private static Panel WrapPath(Control path, out Panel inner)
    {
        inner = new Panel
        {
            AutoSize = true,
            Dock = DockStyle.Top,
            Margin = new Padding(0),
            Padding = new Padding(4)
        };
        inner.Controls.Add(path);
        // Padding 1 on a frame painted with palette.Border, around an inner panel painted with the
        // card background, leaves exactly a one-pixel border ring.
        var frame = new Panel
        {
            AutoSize = true,
            Dock = DockStyle.Top,
            Margin = new Padding(0, 0, 0, 8),
            Padding = new Padding(1)
        };
        frame.Controls.Add(inner);
        return frame;
    }

    private static Button CreateButton(string text, EventHandler onClick)
    {
        // With AutoSize on, 32 acts as a starting height; text can still grow the button.
        var button = new Button
        {
            AutoSize = true,
            Text = text,
            Height = 32,
            Padding = new Padding(10, 3, 10, 3),
            FlatStyle = FlatStyle.Flat,
            Margin = new Padding(0, 0, 8, 0),
            TabStop = true
        };
        button.FlatAppearance.BorderSize = 1;
        button.Click += onClick;
        return button;
    }
}
