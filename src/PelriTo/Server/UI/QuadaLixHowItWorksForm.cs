/*
 * Shows a read-only help window with topic titles on the left and the chosen topic's text on the
 * right. The topics are a fixed list held in memory, and titles fill the list in that order, so a
 * list index is also an index into the topic table. LoadTopic is the only way to build the window;
 * it picks the starting topic, which raises the selection event that fills the text box. Colours
 * are taken from the current theme once, at construction, and Escape closes the window.
 */
namespace PelriTo.Server.UI;

/// <summary>
/// The modeless help window: a list of topics beside the text of the chosen one.
/// <see cref="LoadTopic"/> opens it on a topic id; null or an unknown id opens the overview.
/// </summary>
internal sealed class QuadaLixHowItWorksForm : Form
{
    /// <summary>
    /// Each entry holds an id used by LoadTopic, a title for the list and the body text. The
    /// overview entry has a null id so that a null request matches it, and it must stay first
    /// because unknown ids fall back to index 0.
    /// </summary>
    private static readonly IReadOnlyList<(string? Id, string Title, string Text)> Topics =
    [
        (null, "What QuadaLix keeps",
            "QuadaLix keeps a private vault on this computer: notes, people, meetings, tasks, computers, and " +
            "accounts with their passwords or passphrases." + Environment.NewLine + Environment.NewLine +
            "The vault is one file, encrypted as a whole. Its key is protected for your Windows account, or " +
            "with Windows Hello when you turn that on in Settings." + Environment.NewLine + Environment.NewLine +
            "QuadaLix lives in the notification area. Closing the window hides it; Exit in the tray menu " +
            "quits. Search at the top of the window finds a record by any word of it, on every page." +
            Environment.NewLine + Environment.NewLine +
            "Every change is written to the record's History. Delete moves a record to Recently Deleted: " +
            "Show Deleted lists it again, and Restore brings it back."),
        ("pelrito-hello", "Windows Hello and locking",
            "With Windows Hello turned on, the vault key is locked inside this computer's security chip. " +
            "QuadaLix can only get it back after you prove it's you, with your face, fingerprint, or PIN, " +
            "and no other program can do that on your behalf." + Environment.NewLine + Environment.NewLine +
            "While Windows Hello protects the vault, QuadaLix locks it when Windows locks, when the computer " +
            "goes to sleep, and after the idle time you choose in Settings (5 minutes, 15 minutes, 1 hour, " +
            "or never). Lock now locks it at once. A locked vault hides every page and clears a revealed " +
            "or copied secret." + Environment.NewLine + Environment.NewLine +
            "To unlock, choose Unlock with Windows Hello. If this computer can no longer unlock the vault, " +
            "choose Restore and pick a backup: its recovery code opens it."),
        ("pelrito-backup", "Backups and the recovery code",
            "Backup writes an encrypted copy of the whole vault (a .mvbackup file) to the backup folder you " +
            "choose in Settings. QuadaLix also writes one each day by itself and keeps the newest seven." +
            Environment.NewLine + Environment.NewLine +
            "Every backup is encrypted with your recovery code. QuadaLix shows the code once when the vault " +
            "is created, and again under Settings, Show recovery code. Keep it somewhere safe away from " +
            "this computer: without it a backup cannot be opened." + Environment.NewLine + Environment.NewLine +
            "Restore replaces this vault with a backup, after it has been checked with the recovery code. " +
            "Windows Hello is turned off by a restore, so you can unlock; turn it back on in Settings."),
        ("pelrito-secrets", "Accounts and the Copy Secret shortcut",
            "Each account can hold one secret, a password or a passphrase. Reveal shows it, Generate " +
            "Password or Generate Passphrase makes a new one, and Save Secret keeps it. While you type, " +
            "QuadaLix rates the secret and says what would make it stronger; a weak secret is refused " +
            "unless you uncheck Require a secure secret." + Environment.NewLine + Environment.NewLine +
            "Press the Copy Secret shortcut (Ctrl + Shift + F12 unless you chose another in Settings) " +
            "anywhere: a small list of your accounts opens at the pointer. Type to filter, press Enter, and " +
            "the secret is copied to the clipboard, which QuadaLix clears again afterwards."),
    ];

    private readonly ListBox _topicList;
    private readonly TextBox _textBox;

    /// <summary>
    /// Private, so every window is built through LoadTopic and starts with a topic selected.
    /// </summary>
    private QuadaLixHowItWorksForm()
    {
        Text = "How QuadaLix works";
        Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(760, 460);
        MinimumSize = new Size(520, 320);
        MinimizeBox = false;
        KeyPreview = true;

        // IntegralHeight is off so the list fills its docked cell exactly instead of snapping to
        // whole rows.
        _topicList = new ListBox
        {
            Dock = DockStyle.Fill,
            BorderStyle = BorderStyle.None,
            IntegralHeight = false,
            Margin = new Padding(0, 0, 12, 0),
            AccessibleName = "Topics"
        };
        // Titles are added in Topics order, which the selection handler relies on to look up the
        // text by index.
        foreach (var topic in Topics)
            _topicList.Items.Add(topic.Title);
        _textBox = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            BorderStyle = BorderStyle.None,
            ScrollBars = ScrollBars.Vertical,
            Font = new Font("Segoe UI", 10F, FontStyle.Regular, GraphicsUnit.Point),
            Margin = new Padding(0),
            AccessibleName = "Topic text"
        };
        // An index of -1, meaning nothing is selected, empties the text box instead of indexing
        // the table.
        _topicList.SelectedIndexChanged += (_, _) =>
            _textBox.Text = _topicList.SelectedIndex < 0 ? string.Empty : Topics[_topicList.SelectedIndex].Text;

        // Two columns in one row: a fixed 220-pixel topic column and a text column that takes the
        // remaining width, all inside 16 pixels of padding.
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            Padding = new Padding(16)
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 220F));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        layout.Controls.Add(_topicList, 0, 0);
        layout.Controls.Add(_textBox, 1, 0);
        Controls.Add(layout);

        // The page background goes on the form and the layout, and the card background and primary
        // text colours go on the two content controls.
        var palette = PelriToTheme.Current;
        BackColor = palette.PageBackground;
        layout.BackColor = palette.PageBackground;
        _topicList.BackColor = palette.CardBackground;
        _topicList.ForeColor = palette.PrimaryText;
        _textBox.BackColor = palette.CardBackground;
        _textBox.ForeColor = palette.PrimaryText;
        PelriToTheme.ApplyImmersiveTitleBar(this);
    }

    /// <summary>A new help window open on <paramref name="topicId"/>; the caller shows and disposes it.</summary>
    internal static QuadaLixHowItWorksForm LoadTopic(string? topicId)
    {
        var form = new QuadaLixHowItWorksForm();
        // FindIndex compares ids with ==, so null matches the overview entry. For example,
        // "pelrito-backup" gives 2, while an unknown id gives -1, which Math.Max turns into 0.
        var index = Topics.ToList().FindIndex(topic => topic.Id == topicId);
        // The list starts with no selection, so this assignment raises SelectedIndexChanged and
        // fills the text box.
        form._topicList.SelectedIndex = Math.Max(0, index);
        return form;
    }

    /// <summary>
    /// Escape is caught before any control handles it and closes the window; all other keys take
    /// the normal path.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == Keys.Escape)
        {
            Close();
            return true;
        }

        return base.ProcessCmdKey(ref msg, keyData);
    }
}
