using PelriTo.Server.Models.Vault;
using PelriTo.Server.Services.Vault;
using Microsoft.Extensions.Logging;

namespace PelriTo.Server;

/// <summary>
/// Accounts: title, login, URL and purpose through <see cref="IAccountService"/>, and the
/// secret field through <see cref="IAccountSecretService"/>. The field rests empty with only
/// the stored secret's status shown, holds the plaintext once revealed, and marks a typed or
/// generated value as an edit that Save Secret checks against the strength rules.
/// </summary>
internal sealed class PelriToAccountsPage : UserControl, IPelriToThemedPage
{
    private readonly IAccountService _service;
    private readonly IAccountSecretService _secretService;
    private readonly AccountSecretCopyController _copySecret;
    private readonly Func<AccountRecord, bool> _confirmDelete;
    private readonly ILogger? _logger;
    private readonly TableLayoutPanel _root;
    private readonly TableLayoutPanel _header;
    private readonly FlowLayoutPanel _headerActions;
    private readonly TableLayoutPanel _content;
    private readonly Panel _listCard;
    private readonly Panel _editorCard;
    private readonly TableLayoutPanel _editorLayout;
    private readonly TableLayoutPanel _emptyLayout;
    private readonly FlowLayoutPanel _editorActions;
    private readonly FlowLayoutPanel _secretActions;
    private readonly Label _titleLabel;
    private readonly Label _descriptionLabel;
    private readonly Label _listStateLabel;
    private readonly Label _editorStateLabel;
    private readonly Label _emptyLabel;
    private readonly Label _validationLabel;
    private readonly Label _statusLabel;
    private readonly Label _accountTitleLabel;
    private readonly Label _loginLabel;
    private readonly Label _urlLabel;
    private readonly Label _purposeLabel;
    private readonly Label _secretLabel;
    private readonly Label _secretStatusLabel;
    private readonly Label _strengthLabel;
    private readonly Label _historyLabel;
    private readonly PelriToListView _accountsList;
    private readonly PelriToListView _historyList;
    private readonly TextBox _accountTitleTextBox;
    private readonly TextBox _loginTextBox;
    private readonly TextBox _urlTextBox;
    private readonly TextBox _purposeTextBox;
    private readonly TextBox _secretTextBox;
    private readonly PelriToComboBox _formatComboBox;
    private readonly CheckBox _requireSecureCheckBox;
    private readonly Button _newButton;
    private readonly Button _showDeletedButton;
    private readonly Button _retryButton;
    private readonly Button _saveButton;
    private readonly Button _cancelButton;
    private readonly Button _deleteRestoreButton;
    private readonly Button _revealButton;
    private readonly Button _saveSecretButton;
    private readonly Button _generatePasswordButton;
    private readonly Button _generatePassphraseButton;
    private readonly Button _copyButton;
    private readonly Button _clearSecretButton;
    private readonly PelriToPageOperationCoordinator _operations = new();
    private readonly PelriToOperationStatus _operationStatus = new();
    private readonly PelriToPageOperationRunner _runner;
    private AccountRecord? _selectedAccount;
    private AccountSecretSaveStatus? _secretStatus;
    /// <summary>
    /// Resting: the field is empty and nothing is loaded. Loaded: the stored plaintext is shown.
    /// Edited: a typed or generated value that is not saved yet.
    /// </summary>
    private SecretFieldPhase _secretPhase = SecretFieldPhase.Resting;
    private bool _secretRevealed;
    /// <summary>
    /// Set while SetSecretField writes the text, so the write does not reclassify the phase.
    /// </summary>
    private bool _suppressSecretEvents;
    private bool _initialized;
    private bool _isCreating;
    private bool _showDeleted;
    /// <summary>
    /// Set around code-driven list changes so that SelectedIndexChanged does not start a load.
    /// </summary>
    private bool _suppressSelection;
    private PelriToPalette _palette = PelriToPalette.Light;

    internal string StatusText => _statusLabel.Text;

    internal int AccountItemCount => _accountsList.Items.Count;

    internal int HistoryItemCount => _historyList.Items.Count;

    internal long? SelectedAccountId => _selectedAccount?.Id;

    internal string ValidationText => _validationLabel.Text;

    internal string SecretText => _secretTextBox.Text;

    internal bool SecretMasked => _secretTextBox.UseSystemPasswordChar;

    internal SecretFieldPhase SecretPhase => _secretPhase;

    internal string SecretStatusText => _secretStatusLabel.Text;

    internal string StrengthText => _strengthLabel.Text;

    /// <summary>
    /// Single throws when the id is not listed or is listed twice; SubItems[2] is the Secret
    /// column, which is "Yes" or empty.
    /// </summary>
    internal string ListedSecretColumn(long id) =>
        _accountsList.Items.Cast<ListViewItem>().Single(item => ((AccountRecord)item.Tag).Id == id).SubItems[2].Text;

    public PelriToAccountsPage(
        IAccountService service,
        IAccountSecretService secretService,
        AccountSecretCopyController copySecret,
        Func<AccountRecord, bool> confirmDelete,
        ILogger? logger = null)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
        _secretService = secretService ?? throw new ArgumentNullException(nameof(secretService));
        _copySecret = copySecret ?? throw new ArgumentNullException(nameof(copySecret));
        _confirmDelete = confirmDelete ?? throw new ArgumentNullException(nameof(confirmDelete));
        _logger = logger;
        Dock = DockStyle.Fill;
        Margin = new Padding(0);
        Padding = PelriToSpacing.Page;

        _titleLabel = PelriToPageLayout.CreateSectionLabel("Accounts", 15F);
        _descriptionLabel = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(650, 0),
            Text = "Keep the accounts you use, with their secrets stored in the encrypted vault.",
            Margin = new Padding(0)
        };
        var titles = PelriToPageLayout.CreateTitleStack(_titleLabel, _descriptionLabel);
        _newButton = PelriToPageLayout.CreateButton("&New Account", (_, _) => BeginNew());
        _showDeletedButton = PelriToPageLayout.CreateButton("Show &Deleted", async (_, _) =>
            await RunAsync(ToggleDeletedAsync, "change the Accounts view"));
        _retryButton = PelriToPageLayout.CreateButton("&Retry", async (_, _) => await RetryAsync());
        // Hidden at first; the runner gets this button and manages it.
        _retryButton.Visible = false;
        _headerActions = new FlowLayoutPanel
        {
            Anchor = AnchorStyles.Top | AnchorStyles.Right,
            AutoSize = true,
            WrapContents = false,
            Margin = new Padding(12, 0, 0, 0)
        };
        _headerActions.Controls.Add(_newButton);
        _headerActions.Controls.Add(_showDeletedButton);
        _headerActions.Controls.Add(_retryButton);
        _header = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 2,
            Margin = new Padding(0, 0, 0, 8)
        };
        _header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        _header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _header.Controls.Add(titles, 0, 0);
        _header.Controls.Add(_headerActions, 1, 0);

        _listStateLabel = PelriToPageLayout.CreateListDeletedEmptyHint();

        _accountsList = PelriToPageLayout.CreateListView("Accounts list");
        _accountsList.Columns.Add("Title", 150);
        _accountsList.Columns.Add("Login", 120);
        _accountsList.Columns.Add("Secret", 56);
        _accountsList.Columns.Add("State", 66);
        // ListView raises this on deselection as well, so moving to another row runs a clear and
        // then a load.
        _accountsList.SelectedIndexChanged += async (_, _) =>
        {
            if (!_suppressSelection)
            {
                await RunAsync(LoadSelectedAsync, "load the selected Account");
            }
        };
        _accountsList.Resize += (_, _) => AdjustAccountColumns();
        _listCard = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 6, 0) };
        _listCard.Controls.Add(PelriToPageLayout.CreateListCardBody(_listStateLabel, _accountsList));

        var detailsLabel = PelriToPageLayout.CreateSectionLabel("Account details", 10.5F);
        _editorStateLabel = new Label
        {
            AutoSize = true,
            Text = "Select an account, or choose New Account.",
            Margin = new Padding(0, 3, 0, 12)
        };
        _accountTitleLabel = PelriToPageLayout.CreateFieldLabel("&Title");
        _loginLabel = PelriToPageLayout.CreateFieldLabel("&Login");
        _urlLabel = PelriToPageLayout.CreateFieldLabel("&URL");
        _purposeLabel = PelriToPageLayout.CreateFieldLabel("P&urpose");
        _secretLabel = PelriToPageLayout.CreateFieldLabel("S&ecret");
        _accountTitleTextBox = PelriToPageLayout.CreateTextBox("Account title");
        _loginTextBox = PelriToPageLayout.CreateTextBox("Account login");
        _urlTextBox = PelriToPageLayout.CreateTextBox("Account URL");
        _purposeTextBox = PelriToPageLayout.CreateTextBox("Account purpose");
        _secretTextBox = PelriToPageLayout.CreateTextBox("Account secret");
        _accountTitleTextBox.MaxLength = VaultModelValidator.ShortTextMaxLength;
        _loginTextBox.MaxLength = VaultModelValidator.ShortTextMaxLength;
        _urlTextBox.MaxLength = VaultModelValidator.AccountUrlMaxLength;
        _purposeTextBox.MaxLength = VaultModelValidator.ShortTextMaxLength;
        // MaxLength limits only what the user types; generated or loaded text set through Text is
        // not cut.
        _secretTextBox.MaxLength = 4096;
        _secretTextBox.UseSystemPasswordChar = true;
        _secretTextBox.TextChanged += (_, _) => OnSecretTextChanged();
        _formatComboBox = new PelriToComboBox
        {
            Dock = DockStyle.Fill,
            DropDownStyle = ComboBoxStyle.DropDownList,
            AccessibleName = "Secret format",
            Margin = new Padding(6, 4, 0, 4),
            TabStop = true
        };
        // Index 0 is Password and 1 is Passphrase. SelectedFormat and every SelectedIndex
        // assignment on this page rely on that order.
        _formatComboBox.Items.AddRange(["Password", "Passphrase"]);
        _formatComboBox.SelectedIndex = 0;
        // Changing the format re-assesses the current text, because the assessment takes the
        // format.
        _formatComboBox.SelectedIndexChanged += (_, _) => ShowStrength();
        var secretRow = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 2,
            RowCount = 1,
            Margin = new Padding(0)
        };
        secretRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        secretRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120F));
        secretRow.Controls.Add(_secretTextBox, 0, 0);
        secretRow.Controls.Add(_formatComboBox, 1, 0);
        _secretStatusLabel = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(520, 0),
            Margin = new Padding(0, 2, 0, 0)
        };
        _strengthLabel = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(520, 0),
            Margin = new Padding(0, 4, 0, 0)
        };
        // Starts checked; its value goes to SetAccountSecretCommand as the last argument.
        _requireSecureCheckBox = new CheckBox
        {
            AutoSize = true,
            Checked = true,
            Text = "Re&quire a secure secret",
            Margin = new Padding(0, 4, 0, 0)
        };
        // Secret operations pass retryable: false, unlike the list and record operations.
        _revealButton = PelriToPageLayout.CreateButton("Re&veal", async (_, _) =>
            await RunAsync(RevealOrHideAsync, "reveal the secret", false));
        _saveSecretButton = PelriToPageLayout.CreateButton("Save Secre&t", async (_, _) =>
            await RunAsync(SaveSecretAsync, "save the secret", false));
        _generatePasswordButton = PelriToPageLayout.CreateButton("&Generate Password", (_, _) =>
            Generate(AccountSecretFormat.Password));
        _generatePassphraseButton = PelriToPageLayout.CreateButton("Generate Pass&phrase", (_, _) =>
            Generate(AccountSecretFormat.Passphrase));
        _copyButton = PelriToPageLayout.CreateButton("C&opy", async (_, _) =>
            await RunAsync(CopySecretAsync, "copy the secret", false));
        _clearSecretButton = PelriToPageLayout.CreateButton("Cle&ar Secret", async (_, _) =>
            await RunAsync(ClearSecretAsync, "clear the secret", false));
        _secretActions = new FlowLayoutPanel
        {
            AutoSize = true,
            Dock = DockStyle.Top,
            WrapContents = true,
            Margin = new Padding(0, 6, 0, 0)
        };
        _secretActions.Controls.Add(_revealButton);
        _secretActions.Controls.Add(_saveSecretButton);
        _secretActions.Controls.Add(_generatePasswordButton);
        _secretActions.Controls.Add(_generatePassphraseButton);
        _secretActions.Controls.Add(_copyButton);
        _secretActions.Controls.Add(_clearSecretButton);
        _validationLabel = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(520, 0),
            Margin = new Padding(0, 7, 0, 0)
        };
        var fields = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 2,
            RowCount = 10
        };
        fields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 72F));
        fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        fields.Controls.Add(_accountTitleLabel, 0, 0);
        fields.Controls.Add(_accountTitleTextBox, 1, 0);
        fields.Controls.Add(_loginLabel, 0, 1);
        fields.Controls.Add(_loginTextBox, 1, 1);
        fields.Controls.Add(_urlLabel, 0, 2);
        fields.Controls.Add(_urlTextBox, 1, 2);
        fields.Controls.Add(_purposeLabel, 0, 3);
        fields.Controls.Add(_purposeTextBox, 1, 3);
        fields.Controls.Add(_secretLabel, 0, 4);
        fields.Controls.Add(secretRow, 1, 4);
        fields.Controls.Add(_secretStatusLabel, 1, 5);
        fields.Controls.Add(_strengthLabel, 1, 6);
        fields.Controls.Add(_requireSecureCheckBox, 1, 7);
        fields.Controls.Add(_secretActions, 1, 8);
        fields.Controls.Add(_validationLabel, 1, 9);
        _saveButton = PelriToPageLayout.CreateButton("&Save", async (_, _) =>
            await RunAsync(SaveAsync, "save the Account"));
        _cancelButton = PelriToPageLayout.CreateButton("&Cancel", (_, _) => CancelEdit());
        _deleteRestoreButton = PelriToPageLayout.CreateButton("&Delete", async (_, _) =>
            await RunAsync(DeleteOrRestoreAsync, "change the Account lifecycle state"));
        _editorActions = new FlowLayoutPanel
        {
            AutoSize = true,
            Dock = DockStyle.Top,
            WrapContents = true,
            Margin = new Padding(0, 10, 0, 14)
        };
        _editorActions.Controls.Add(_saveButton);
        _editorActions.Controls.Add(_cancelButton);
        _editorActions.Controls.Add(_deleteRestoreButton);
        _historyLabel = PelriToPageLayout.CreateSectionLabel("History", 10.5F);
        _historyLabel.Margin = new Padding(0, 2, 0, 6);
        _historyList = PelriToPageLayout.CreateListView("Account history");
        _historyList.ShowItemToolTips = true;
        _historyList.Columns.Add("When", 124);
        _historyList.Columns.Add("Change", 300);
        _historyList.Resize += (_, _) => AdjustHistoryColumns();

        _editorLayout = PelriToPageLayout.CreateVerticalLayout(6);
        _editorLayout.Padding = PelriToSpacing.Card;
        _editorLayout.RowStyles.Clear();
        _editorLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _editorLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _editorLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _editorLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _editorLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // Only the last row, the history list, takes the height left over.
        _editorLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        _editorLayout.Controls.Add(detailsLabel, 0, 0);
        _editorLayout.Controls.Add(_editorStateLabel, 0, 1);
        _editorLayout.Controls.Add(fields, 0, 2);
        _editorLayout.Controls.Add(_editorActions, 0, 3);
        _editorLayout.Controls.Add(_historyLabel, 0, 4);
        _editorLayout.Controls.Add(_historyList, 0, 5);

        _emptyLabel = new Label
        {
            AutoSize = true,
            Anchor = AnchorStyles.None,
            TextAlign = ContentAlignment.MiddleCenter,
            Text = "Select an account, or choose New Account."
        };
        _emptyLayout = PelriToPageLayout.CreateVerticalLayout(3);
        _emptyLayout.RowStyles.Clear();
        // The two 50% rows around the label keep it vertically centered.
        _emptyLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
        _emptyLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _emptyLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
        _emptyLayout.Controls.Add(_emptyLabel, 0, 1);

        // Both layouts share this card; ShowEditor shows one, hides the other and brings it to the
        // front.
        _editorCard = new Panel { Dock = DockStyle.Fill, Margin = new Padding(6, 0, 0, 0) };
        _editorCard.Controls.Add(_editorLayout);
        _editorCard.Controls.Add(_emptyLayout);

        _content = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1
        };
        _content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38F));
        _content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 62F));
        _content.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        _content.Controls.Add(_listCard, 0, 0);
        _content.Controls.Add(_editorCard, 1, 0);

        _statusLabel = new Label
        {
            AutoSize = true,
            Margin = new Padding(0, 4, 0, 0)
        };
        _root = PelriToPageLayout.CreateVerticalLayout(3);
        _root.RowStyles.Clear();
        _root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        _root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _root.Controls.Add(_header, 0, 0);
        _root.Controls.Add(_content, 0, 1);
        _root.Controls.Add(_statusLabel, 0, 2);
        AutoScroll = true;
        // Below a height of 640 the page scrolls instead of squeezing the editor.
        AutoScrollMinSize = new Size(0, 640);
        Controls.Add(_root);
        // The runner reads _initialized through this delegate each time, not once at construction.
        _runner = new PelriToPageOperationRunner(
            "Accounts",
            _logger,
            this,
            _operations,
            _operationStatus,
            _statusLabel,
            _validationLabel,
            _retryButton,
            () => _initialized);
        // The page starts on the placeholder with every editor control disabled.
        ShowEditor(false);
        SetEditorEnabled(false);
        ApplyTheme(PelriToPalette.Light);
    }

    internal async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // _initialized is set only after ReloadAsync returns, so a failed first load leaves it
        // unset and a later call loads again.
        if (_initialized) return;
        await RunAsync(
            async () =>
            {
                await ReloadAsync(null);
                _initialized = true;
            }, "load Accounts",
            cancellationToken: cancellationToken);
    }

    internal async Task<bool> OpenRecordAsync(long id, CancellationToken cancellationToken = default)
    {
        var opened = false;
        await RunAsync(async () =>
        {
            // Opening a record before the page was shown loads the list first.
            if (!_initialized) await ReloadAsync(null);
            _initialized = true;
            var account = await RunDatabaseAsync(token => _service.GetAsync(id, token));
            // A deleted account is listed only while _showDeleted is on, so otherwise it is not
            // reloaded and the method returns false.
            if (account is not null && (!account.DeletedAt.HasValue || _showDeleted))
            {
                await ReloadAsync(id);
            }

            // The result is whether the selection ended on this id, not whether the record exists.
            opened = _selectedAccount?.Id == id;
        }, "open that Account", false, cancellationToken);
        return opened;
    }

    /// <summary>
    /// Drops any plaintext the secret field holds, revealed or typed, and returns it to rest.
    /// The main form calls this before the vault locks.
    /// </summary>
    internal void ClearRevealedSecrets()
    {
        SetSecretField(string.Empty, SecretFieldPhase.Resting, revealed: false);
        // The status text comes from the cached _secretStatus; nothing is fetched.
        ShowSecretStatus();
    }

    public void ApplyTheme(PelriToPalette palette)
    {
        _palette = palette;
        BackColor = palette.PageBackground;
        _root.BackColor = palette.PageBackground;
        _header.BackColor = palette.PageBackground;
        _headerActions.BackColor = palette.PageBackground;
        _content.BackColor = palette.PageBackground;
        _listCard.BackColor = palette.CardBackground;
        _editorCard.BackColor = palette.CardBackground;
        _editorLayout.BackColor = palette.CardBackground;
        _emptyLayout.BackColor = palette.CardBackground;
        _editorActions.BackColor = palette.CardBackground;
        _secretActions.BackColor = palette.CardBackground;
        foreach (var label in PelriToPageTheme.ControlsOfType<Label>(this))
        {
            label.ForeColor = palette.PrimaryText;
        }

        _descriptionLabel.ForeColor = palette.SecondaryText;
        _listStateLabel.ForeColor = palette.SecondaryText;
        _editorStateLabel.ForeColor = palette.SecondaryText;
        _emptyLabel.ForeColor = palette.SecondaryText;
        _statusLabel.ForeColor = palette.SecondaryText;
        _secretStatusLabel.ForeColor = palette.SecondaryText;
        _validationLabel.ForeColor = palette.Error;
        _requireSecureCheckBox.ForeColor = palette.PrimaryText;
        _requireSecureCheckBox.BackColor = palette.CardBackground;
        foreach (var textBox in new[] { _accountTitleTextBox, _loginTextBox, _urlTextBox, _purposeTextBox, _secretTextBox })
        {
            PelriToPageTheme.ApplyTextBoxTheme(textBox, _palette);
        }

        ApplyComboTheme();
        PelriToPageTheme.ApplyListTheme(_accountsList, _palette);
        PelriToPageTheme.ApplyListTheme(_historyList, _palette);
        ShowStrength();
        ApplyButtonThemes();
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == (Keys.Control | Keys.N))
        {
            BeginNew();
            return true;
        }

        // The save is not awaited here; the key is consumed only while Save is enabled.
        if (keyData == (Keys.Control | Keys.S) && _saveButton.Enabled)
        {
            _ = RunAsync(SaveAsync, "save the Account");
            return true;
        }

        // Escape is left to the base class when no record is selected and none is being created.
        if (keyData == Keys.Escape && (_isCreating || _selectedAccount is not null))
        {
            CancelEdit();
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    internal void BeginNewForTest() => BeginNew();

    internal void SetEditorForTest(string title, string login, string url, string purpose)
    {
        _accountTitleTextBox.Text = title;
        _loginTextBox.Text = login;
        _urlTextBox.Text = url;
        _purposeTextBox.Text = purpose;
    }

    internal void TypeSecretForTest(string value, AccountSecretFormat format)
    {
        _formatComboBox.SelectedIndex = format == AccountSecretFormat.Passphrase ? 1 : 0;
        _secretTextBox.Text = value;
    }

    internal Task SaveForTestAsync() => RunAsync(SaveAsync, "save the Account");

    internal Task DeleteOrRestoreForTestAsync() => RunAsync(DeleteOrRestoreAsync, "change the Account lifecycle state");

    internal Task ToggleDeletedForTestAsync() => RunAsync(ToggleDeletedAsync, "change the Accounts view");

    internal Task RevealOrHideForTestAsync() => RunAsync(RevealOrHideAsync, "reveal the secret", false);

    internal Task SaveSecretForTestAsync() => RunAsync(SaveSecretAsync, "save the secret", false);

    internal Task ClearSecretForTestAsync() => RunAsync(ClearSecretAsync, "clear the secret", false);

    internal Task CopySecretForTestAsync() => RunAsync(CopySecretAsync, "copy the secret", false);

    internal void GenerateForTest(AccountSecretFormat format) => Generate(format);

    private void BeginNew()
    {
        // Ignored while an operation runs, so a load in flight cannot be replaced by a blank form.
        if (_runner.IsBusy) return;
        // Clearing the selection with suppression on keeps the handler from loading or clearing
        // the editor.
        _suppressSelection = true;
        _accountsList.SelectedItems.Clear();
        _suppressSelection = false;
        _selectedAccount = null;
        _isCreating = true;
        _accountTitleTextBox.Clear();
        _loginTextBox.Clear();
        _urlTextBox.Clear();
        _purposeTextBox.Clear();
        _historyList.Items.Clear();
        _validationLabel.Text = string.Empty;
        _secretStatus = null;
        SetSecretField(string.Empty, SecretFieldPhase.Resting, revealed: false);
        // Secret controls stay disabled while creating, because SetSecretEnabled requires a saved
        // account.
        _secretStatusLabel.Text = "Save the account first, then set its secret.";
        _editorStateLabel.Text = "New account";
        SetStatusMessage("Enter a title, login, URL and purpose.");
        ShowEditor(true);
        SetEditorEnabled(true);
        _accountTitleTextBox.Focus();
    }

    private async Task SaveAsync()
    {
        // With no selection and no new record there is nothing to save.
        if (!_isCreating && _selectedAccount is null) return;
        var result = _isCreating
            ? await RunDatabaseAsync(token =>
                _service.CreateAsync(new CreateAccountCommand(
                    _accountTitleTextBox.Text, _loginTextBox.Text, _urlTextBox.Text, _purposeTextBox.Text,
                    VaultChangeOrigin.User), token))
            : await RunDatabaseAsync(token =>
                _service.UpdateAsync(new UpdateAccountCommand(
                    _selectedAccount!.Id, _accountTitleTextBox.Text, _loginTextBox.Text, _urlTextBox.Text,
                    _purposeTextBox.Text, VaultChangeOrigin.User), token));
        if (!result.Succeeded)
        {
            ShowValidation(result.Errors);
            return;
        }

        var account = result.Value!;
        _validationLabel.Text = string.Empty;
        SetStatusMessage(_isCreating ? "Account added." : "Changes saved.");
        // ShowAccountAsync resets _isCreating too, but a reload that fails to find the id goes to
        // ClearEditor instead.
        _isCreating = false;
        await ReloadAsync(account.Id);
    }

    private async Task DeleteOrRestoreAsync()
    {
        var account = _selectedAccount;
        if (account is null) return;
        // Restore needs no confirmation; only delete asks _confirmDelete.
        if (account.DeletedAt.HasValue)
        {
            var result = await RunDatabaseAsync(token => _service.RestoreAsync(
                new AccountLifecycleCommand(account.Id, VaultChangeOrigin.User), token));
            if (result.Succeeded) { SetStatusMessage("Account restored."); await ReloadAsync(account.Id); }
            else ShowValidation(result.Errors);
            return;
        }

        if (!_confirmDelete(account)) return;
        var deleted = await RunDatabaseAsync(token => _service.SoftDeleteAsync(
            new AccountLifecycleCommand(account.Id, VaultChangeOrigin.User), token));
        if (!deleted.Succeeded) { ShowValidation(deleted.Errors); return; }
        SetStatusMessage("Account deleted.");
        // The deleted account stays selected only when deleted accounts are listed; otherwise the
        // reload with null clears the editor.
        if (_showDeleted)
        {
            await ReloadAsync(account.Id);
        }
        else
        {
            await ReloadAsync(null);
        }
    }

    private async Task ToggleDeletedAsync()
    {
        _showDeleted = !_showDeleted;
        // When the selected account is deleted and the view now hides deleted ones, the reload
        // finds no match and clears the editor.
        await ReloadAsync(_selectedAccount?.Id);
    }

    /// <summary>Reveal loads the stored secret (Loaded) or unmasks an edit; Hide masks and drops a loaded value.</summary>
    private async Task RevealOrHideAsync()
    {
        var account = _selectedAccount;
        if (account is null) return;
        if (_secretRevealed)
        {
            // Hiding an edit keeps its text masked so the unsaved value survives, while hiding a
            // loaded value empties the box.
            if (_secretPhase == SecretFieldPhase.Edited) SetSecretField(_secretTextBox.Text, SecretFieldPhase.Edited, revealed: false);
            else SetSecretField(string.Empty, SecretFieldPhase.Resting, revealed: false);
            ShowSecretStatus();
            return;
        }

        // An unsaved edit is unmasked locally without reading the stored secret.
        if (_secretPhase == SecretFieldPhase.Edited)
        {
            SetSecretField(_secretTextBox.Text, SecretFieldPhase.Edited, revealed: true);
            return;
        }

        var secret = await RunDatabaseAsync(token => _secretService.GetSecretAsync(account.Id, token));
        // A null or empty result both count as no stored secret, and the field stays at rest.
        if (secret is null or "")
        {
            SetStatusMessage("This account has no stored secret.");
            return;
        }

        // The format follows the last status, so the strength check of the loaded value uses the
        // stored format.
        _formatComboBox.SelectedIndex = _secretStatus?.Format == AccountSecretFormat.Passphrase ? 1 : 0;
        SetSecretField(secret, SecretFieldPhase.Loaded, revealed: true);
    }

    private async Task SaveSecretAsync()
    {
        var account = _selectedAccount;
        // Only Edited text is saved; a Loaded value that was never changed is not written back.
        if (account is null || _secretPhase != SecretFieldPhase.Edited) return;
        var result = await RunDatabaseAsync(token => _secretService.SetSecretAsync(
            new SetAccountSecretCommand(
                account.Id, _secretTextBox.Text, SelectedFormat, VaultChangeOrigin.User, _requireSecureCheckBox.Checked),
            token));
        if (!result.Succeeded)
        {
            ShowValidation(result.Errors);
            return;
        }

        // The reload resets the field and fetches status again, so the save's own status is
        // applied afterwards to keep its strength report.
        await ReloadAsync(account.Id);
        ShowSecretStatus(result.Value!);
        SetStatusMessage("Secret saved.");
    }

    private async Task ClearSecretAsync()
    {
        var account = _selectedAccount;
        if (account is null) return;
        var result = await RunDatabaseAsync(token => _secretService.ClearSecretAsync(
            new ClearAccountSecretCommand(account.Id, VaultChangeOrigin.User), token));
        if (!result.Succeeded)
        {
            ShowValidation(result.Errors);
            return;
        }

        // The reload refreshes both the Secret column and the status line.
        await ReloadAsync(account.Id);
        SetStatusMessage("Secret cleared.");
    }

    private async Task CopySecretAsync()
    {
        var account = _selectedAccount;
        if (account is null) return;
        // The controller copies by account id, so the copy is of the stored secret, not of unsaved
        // text in the field.
        var copied = await _copySecret.TryCopyAsync(account.Id);
        SetStatusMessage(copied ? "Secret copied to the clipboard." : "The secret could not be copied.");
    }

    private void Generate(AccountSecretFormat format)
    {
        if (_selectedAccount is null) return;
        // The format is set first so the strength shown for the generated value uses it.
        _formatComboBox.SelectedIndex = format == AccountSecretFormat.Passphrase ? 1 : 0;
        var generated = format == AccountSecretFormat.Passphrase
            ? _secretService.GeneratePassphrase()
            : _secretService.GeneratePassword();
        // The value is shown unmasked as an Edited value; nothing is stored until Save Secret.
        SetSecretField(generated, SecretFieldPhase.Edited, revealed: true);
        SetStatusMessage("A new " + FormatName(format) + " was generated. Choose Save Secret to keep it.");
    }

    private void OnSecretTextChanged()
    {
        if (_suppressSecretEvents) return;
        // Emptying the field returns it to Resting, which disables Save Secret and shows the
        // stored strength again. Typing over a Loaded value makes it Edited.
        _secretPhase = _secretTextBox.TextLength == 0 ? SecretFieldPhase.Resting : SecretFieldPhase.Edited;
        ShowStrength();
        SetSecretEnabled();
    }

    private void SetSecretField(string text, SecretFieldPhase phase, bool revealed)
    {
        // The finally block clears the flag even if writing the text throws, so later typing is
        // still tracked.
        _suppressSecretEvents = true;
        try
        {
            _secretTextBox.UseSystemPasswordChar = !revealed;
            _secretTextBox.Text = text;
        }
        finally { _suppressSecretEvents = false; }

        // Set after the write because ShowStrength and SetSecretEnabled read these fields.
        _secretPhase = phase;
        _secretRevealed = revealed;
        _revealButton.Text = revealed ? "&Hide" : "Re&veal";
        ShowStrength();
        SetSecretEnabled();
    }

    private void ShowSecretStatus(AccountSecretSaveStatus? status)
    {
        _secretStatus = status;
        ShowSecretStatus();
        ShowStrength();
        SetSecretEnabled();
    }

    private void ShowSecretStatus()
    {
        // No status, or a status without a secret, reads "No secret stored."; UpdatedAt shows in
        // local time with the current culture's short date and time.
        _secretStatusLabel.Text = _secretStatus is not { HasSecret: true } status
            ? "No secret stored."
            : $"A {FormatName(status.Format)} is stored, last changed {status.UpdatedAt.ToLocalTime():g}.";
    }

    /// <summary>
    /// At rest the label gives the stored secret's strength when the last save reported it;
    /// while the field holds a value it gives the live assessment and its guidance.
    /// </summary>
    private void ShowStrength()
    {
        // At rest the stored strength comes from the last status, which may be null. Loaded and
        // Edited text is assessed live.
        var assessment = _secretPhase == SecretFieldPhase.Resting
            ? _secretStatus?.Strength
            : _secretService.Assess(_secretTextBox.Text, SelectedFormat);
        // The colour is left unchanged when the label is emptied.
        if (assessment is null)
        {
            _strengthLabel.Text = string.Empty;
            return;
        }

        // Guidance is given only for text in the field, never for the stored value.
        IReadOnlyList<string> guidance = _secretPhase == SecretFieldPhase.Resting ? [] : assessment.Guidance;
        _strengthLabel.Text = string.Join(
            Environment.NewLine, new[] { "Strength: " + assessment.Level }.Concat(guidance));
        _strengthLabel.ForeColor = assessment.IsAcceptable ? _palette.Success : _palette.Error;
    }

    private async Task LoadSelectedAsync()
    {
        // This covers the deselection raised between two selections as well as rows without an
        // AccountRecord tag.
        if (_accountsList.SelectedItems.Count == 0 ||
            _accountsList.SelectedItems[0].Tag is not AccountRecord account)
        {
            ClearEditor();
            return;
        }

        await ShowAccountAsync(account);
    }

    private async Task ShowAccountAsync(AccountRecord account)
    {
        // Set before SetEditorEnabled, which reads both fields.
        _selectedAccount = account;
        _isCreating = false;
        _accountTitleTextBox.Text = account.Title;
        _loginTextBox.Text = account.Login;
        _urlTextBox.Text = account.Url ?? string.Empty;
        _purposeTextBox.Text = account.Purpose ?? string.Empty;
        _validationLabel.Text = string.Empty;
        _editorStateLabel.Text = account.DeletedAt.HasValue
            ? $"Account #{account.Id} — Recently Deleted"
            : $"Account #{account.Id}";
        ShowEditor(true);
        SetEditorEnabled(true);
        // Any plaintext from the previous account is dropped before this account's status is
        // fetched.
        SetSecretField(string.Empty, SecretFieldPhase.Resting, revealed: false);
        ShowSecretStatus(await RunDatabaseAsync(token => _secretService.GetStatusAsync(account.Id, token)));
        await LoadHistoryAsync(account.Id);
    }

    private async Task ReloadAsync(long? selectId)
    {
        // Both queries finish before the list is touched, so a failure leaves the old rows in
        // place.
        var accounts = await RunDatabaseAsync(token => _service.ListAsync(_showDeleted, token));
        var withSecrets = await RunDatabaseAsync(token => _secretService.ListAccountIdsWithSecretsAsync(token));
        _suppressSelection = true;
        try
        {
            _accountsList.BeginUpdate();
            _accountsList.Items.Clear();
            foreach (var account in accounts)
            {
                var item = new ListViewItem(DisplayTitle(account)) { Tag = account };
                item.SubItems.Add(account.Login);
                // The Secret column comes from a separate id set, not from the account record.
                item.SubItems.Add(withSecrets.Contains(account.Id) ? "Yes" : string.Empty);
                item.SubItems.Add(account.DeletedAt is null ? string.Empty : "Deleted");
                _accountsList.Items.Add(item);
            }
        }
        finally
        {
            _accountsList.EndUpdate();
            _suppressSelection = false;
        }

        PelriToPageLayout.ApplyListDeletedEmptyHint(_listStateLabel, accounts.Count, _showDeleted, "accounts");
        AdjustAccountColumns();
        // Re-applied so the Show Deleted toggle matches _showDeleted.
        ApplyButtonThemes();
        var selected = selectId is null ? null : accounts.FirstOrDefault(item => item.Id == selectId.Value);
        // SelectItem runs with events suppressed, so the account is shown explicitly here; an id
        // no longer listed clears the editor.
        if (selected is not null && SelectItem(selected.Id)) await ShowAccountAsync(selected);
        else ClearEditor();
    }

    private async Task LoadHistoryAsync(long id)
    {
        var journal = await RunDatabaseAsync(token => _service.GetJournalAsync(id, token));
        _historyList.BeginUpdate();
        try
        {
            _historyList.Items.Clear();
            // Rows appear in reverse of the order GetJournalAsync returns.
            foreach (var entry in journal.Reverse())
            {
                // The tooltip repeats Summary in full for when the Change column cuts it off.
                var item = new ListViewItem(entry.CreatedAt.ToLocalTime().ToString("g")) { ToolTipText = entry.Summary };
                item.SubItems.Add(entry.Summary);
                _historyList.Items.Add(item);
            }
        }
        finally { _historyList.EndUpdate(); }
        AdjustHistoryColumns();
    }

    private void CancelEdit()
    {
        // With a record selected, fields return to the stored values and the cached secret status
        // is kept.
        if (_selectedAccount is not null)
        {
            _accountTitleTextBox.Text = _selectedAccount.Title;
            _loginTextBox.Text = _selectedAccount.Login;
            _urlTextBox.Text = _selectedAccount.Url ?? string.Empty;
            _purposeTextBox.Text = _selectedAccount.Purpose ?? string.Empty;
            _isCreating = false;
            _validationLabel.Text = string.Empty;
            ClearRevealedSecrets();
            SetStatusMessage("Changes discarded.");
            // A deleted account stays read-only here, because SetEditorEnabled checks DeletedAt.
            SetEditorEnabled(true);
        }
        else
        {
            // Cancelling a new account leaves no selection, so the placeholder returns.
            ClearEditor();
            SetStatusMessage(string.Empty);
        }
    }

    private void ClearEditor()
    {
        _selectedAccount = null;
        _isCreating = false;
        _secretStatus = null;
        _accountTitleTextBox.Clear();
        _loginTextBox.Clear();
        _urlTextBox.Clear();
        _purposeTextBox.Clear();
        _historyList.Items.Clear();
        _validationLabel.Text = string.Empty;
        SetSecretField(string.Empty, SecretFieldPhase.Resting, revealed: false);
        ShowEditor(false);
        SetEditorEnabled(false);
    }

    private void ShowEditor(bool show)
    {
        _editorLayout.Visible = show;
        _emptyLayout.Visible = !show;
        if (show) _editorLayout.BringToFront();
        else _emptyLayout.BringToFront();
    }

    private void SetEditorEnabled(bool enabled)
    {
        // A deleted account keeps only Delete/Restore enabled.
        var editable = enabled && _selectedAccount?.DeletedAt is null;
        if (_isCreating) editable = enabled;
        _accountTitleTextBox.Enabled = editable;
        _loginTextBox.Enabled = editable;
        _urlTextBox.Enabled = editable;
        _purposeTextBox.Enabled = editable;
        _saveButton.Enabled = editable;
        _cancelButton.Enabled = editable;
        // Delete and Restore need a saved, selected account.
        _deleteRestoreButton.Enabled = enabled && !_isCreating && _selectedAccount is not null;
        _deleteRestoreButton.Text = _selectedAccount?.DeletedAt is not null ? "&Restore" : "&Delete";
        // Re-themed after Enabled changes, since the theme depends on it.
        foreach (var textBox in new[] { _accountTitleTextBox, _loginTextBox, _urlTextBox, _purposeTextBox })
        {
            PelriToPageTheme.ApplyTextBoxTheme(textBox, _palette);
        }

        SetSecretEnabled();
    }

    /// <summary>The secret belongs to a saved, active account; a deleted one must be restored first.</summary>
    private void SetSecretEnabled()
    {
        var active = _selectedAccount is { DeletedAt: null } && !_isCreating;
        var stored = _secretStatus?.HasSecret == true;
        _secretTextBox.Enabled = active;
        _formatComboBox.Enabled = active;
        _requireSecureCheckBox.Enabled = active;
        // Reveal also stays enabled when the field is not at rest, so the value can be hidden
        // again or an edit unmasked.
        _revealButton.Enabled = active && (stored || _secretPhase != SecretFieldPhase.Resting);
        _saveSecretButton.Enabled = active && _secretPhase == SecretFieldPhase.Edited;
        _generatePasswordButton.Enabled = active;
        _generatePassphraseButton.Enabled = active;
        // Copy and Clear act on the stored secret, so they need one to exist.
        _copyButton.Enabled = active && stored;
        _clearSecretButton.Enabled = active && stored;
        PelriToPageTheme.ApplyTextBoxTheme(_secretTextBox, _palette);
        ApplyComboTheme();
        ApplyButtonThemes();
    }

    private void ApplyComboTheme()
    {
        _formatComboBox.BackColor = _formatComboBox.Enabled ? _palette.InputBackground : _palette.DisabledInputBackground;
        _formatComboBox.ForeColor = _formatComboBox.Enabled ? _palette.PrimaryText : _palette.DisabledForeground;
        _formatComboBox.RefreshTheme();
    }

    private void ApplyButtonThemes()
    {
        PelriToButtonTheme.ApplyAction(_newButton, _palette, isPrimary: true);
        PelriToButtonTheme.ApplyToggle(_showDeletedButton, _palette, _showDeleted);
        PelriToButtonTheme.ApplyAction(_retryButton, _palette, isPrimary: false);
        PelriToButtonTheme.ApplyAction(_saveButton, _palette, isPrimary: true);
        PelriToButtonTheme.ApplyAction(_cancelButton, _palette, isPrimary: false);
        PelriToButtonTheme.ApplyAction(_deleteRestoreButton, _palette, isPrimary: false);
        PelriToButtonTheme.ApplyToggle(_revealButton, _palette, _secretRevealed);
        PelriToButtonTheme.ApplyAction(_saveSecretButton, _palette, isPrimary: true);
        PelriToButtonTheme.ApplyAction(_generatePasswordButton, _palette, isPrimary: false);
        PelriToButtonTheme.ApplyAction(_generatePassphraseButton, _palette, isPrimary: false);
        PelriToButtonTheme.ApplyAction(_copyButton, _palette, isPrimary: false);
        PelriToButtonTheme.ApplyAction(_clearSecretButton, _palette, isPrimary: false);
    }

    private void SetStatusMessage(string message)
    {
        // The label shows _operationStatus.Text, which may differ from the message passed in.
        _operationStatus.SetMessage(message);
        _statusLabel.Text = _operationStatus.Text;
    }

    private Task RunAsync(
        Func<Task> operation,
        string description,
        bool retryable = true,
        CancellationToken cancellationToken = default)
        => _runner.RunAsync(operation, description, retryable, cancellationToken);

    private Task<T> RunDatabaseAsync<T>(Func<CancellationToken, Task<T>> databaseWork)
        => _runner.RunDatabaseAsync(databaseWork);

    private Task RetryAsync() => _runner.RetryAsync();

    protected override void Dispose(bool disposing)
    {
        // The coordinator is owned by the page and disposed with it.
        if (disposing) _operations.Dispose();
        base.Dispose(disposing);
    }

    private void ShowValidation(IReadOnlyList<VaultValidationError> errors)
    {
        _validationLabel.Text = string.Join(
            Environment.NewLine, errors.Select(error => error.Message));
        // Focus goes to the field of the first error only; field names must match exactly, and any
        // other name leaves focus where it is.
        var field = errors.FirstOrDefault()?.Field;
        if (field == "title") _accountTitleTextBox.Focus();
        else if (field == "login") _loginTextBox.Focus();
        else if (field == "url") _urlTextBox.Focus();
        else if (field == "purpose") _purposeTextBox.Focus();
        else if (field == "secret") _secretTextBox.Focus();
    }

    /// <summary>
    /// Returns false when the id is not listed. Selection events are suppressed, so the caller must
    /// show the account itself.
    /// </summary>
    private bool SelectItem(long id)
    {
        _suppressSelection = true;
        try
        {
            foreach (ListViewItem item in _accountsList.Items)
            {
                var match = item.Tag is AccountRecord account && account.Id == id;
                // Rows before the match are deselected; rows after it are not visited.
                item.Selected = match;
                if (match)
                {
                    item.Focused = true;
                    item.EnsureVisible();
                    return true;
                }
            }
            return false;
        }
        finally { _suppressSelection = false; }
    }

    /// <summary>
    /// Any index other than 1, including -1, counts as Password.
    /// </summary>
    private AccountSecretFormat SelectedFormat =>
        _formatComboBox.SelectedIndex == 1 ? AccountSecretFormat.Passphrase : AccountSecretFormat.Password;

    /// <summary>
    /// A null or unknown format reads as "secret".
    /// </summary>
    private static string FormatName(AccountSecretFormat? format) => format switch
    {
        AccountSecretFormat.Password => "password",
        AccountSecretFormat.Passphrase => "passphrase",
        _ => "secret"
    };

    /// <summary>
    /// A blank or whitespace title is listed as "(Untitled account)".
    /// </summary>
    private static string DisplayTitle(AccountRecord account) =>
        string.IsNullOrWhiteSpace(account.Title) ? "(Untitled account)" : account.Title!;

    private void AdjustAccountColumns()
    {
        // A zero width, as before layout or when minimized, would give meaningless widths.
        if (_accountsList.ClientSize.Width <= 0) return;
        // The Secret and State columns keep their 56 and 66, and 4 more is kept spare. For a width
        // of 400 the content is 274: Title gets 150 (55%) and Login 124. The minimums of 180, 100
        // and 80 let columns overflow on narrow lists.
        var content = Math.Max(180, _accountsList.ClientSize.Width - 56 - 66 - 4);
        _accountsList.Columns[0].Width = Math.Max(100, (int)(content * 0.55));
        _accountsList.Columns[1].Width = Math.Max(80, content - _accountsList.Columns[0].Width);
        _accountsList.Columns[2].Width = 56;
        _accountsList.Columns[3].Width = 66;
    }

    private void AdjustHistoryColumns()
    {
        if (_historyList.ClientSize.Width <= 0) return;
        _historyList.Columns[0].Width = 124;
        // When gets a fixed 124 and Change the rest less 128, at least 140. A width of 500 gives
        // Change 372.
        _historyList.Columns[1].Width = Math.Max(140, _historyList.ClientSize.Width - 128);
    }
}
