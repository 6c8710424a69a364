namespace QuadaLix;

/// <summary>
/// The Settings shortcut surface: one choice per catalogue combination plus Off for the
/// copy-secret shortcut, the registration state (or a refusal) under it, and the light or
/// dark choice for the window. Programmatic state updates never raise the user events.
/// </summary>
internal sealed class PelriToHotkeyPreferenceCard : Panel
{
    internal const string HeadingText = "Copy Secret shortcut";

    internal const string DescriptionText =
        "Press the shortcut anywhere to pick an account and copy its secret. The clipboard is cleared again afterwards.";

    private readonly Label _titleLabel;
    private readonly TableLayoutPanel _titleBand;
    private readonly Panel _headerLine;
    private readonly TableLayoutPanel _body;
    private readonly Label _descriptionLabel;
    private readonly FlowLayoutPanel _choiceRow;
    private readonly IReadOnlyList<RadioButton> _choices;
    private readonly Label _stateLabel;
    private readonly Label _themeLabel;
    private readonly FlowLayoutPanel _themeRow;
    private readonly Button _lightButton;
    private readonly Button _darkButton;
    /// <summary>
    /// True while state is applied from code, so checking a choice then does not raise
    /// CombinationChosen.
    /// </summary>
    private bool _suppressChoiceEvents;
    private bool _stateIsError;
    private bool _darkSelected;
    private PelriToPalette _palette = PelriToPalette.Light;

    internal PelriToHotkeyPreferenceCard()
    {
        Dock = DockStyle.Top;
        AutoSize = true;
        Margin = new Padding(0);
        Padding = new Padding(0);
        BorderStyle = BorderStyle.FixedSingle;

        _titleLabel = new Label
        {
            AutoSize = true,
            Font = new Font("Segoe UI Semibold", 11F, FontStyle.Bold, GraphicsUnit.Point),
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

        _choiceRow = new FlowLayoutPanel
        {
            AutoSize = true,
            Dock = DockStyle.Top,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true,
            Margin = new Padding(0),
            Padding = new Padding(0)
        };
        var choices = new List<RadioButton>();
        foreach (var descriptor in GlobalHotkeyCatalog.All)
        {
            AddChoice(choices, descriptor.DisplayText, descriptor.Combination);
        }

        // Off is always the last choice, after every catalogue combination.
        AddChoice(choices, "Off", null);
        _choices = choices;

        _stateLabel = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(720, 0),
            Margin = new Padding(0, 6, 0, 8)
        };

        _themeLabel = new Label
        {
            AutoSize = true,
            Font = new Font("Segoe UI Semibold", 9.5F, FontStyle.Bold, GraphicsUnit.Point),
            Text = "Appearance",
            Margin = new Padding(0, 4, 0, 4)
        };
        _lightButton = CreateButton("Light", (_, _) => ChooseTheme(false));
        _darkButton = CreateButton("Dark", (_, _) => ChooseTheme(true));
        _themeRow = new FlowLayoutPanel
        {
            AutoSize = true,
            Dock = DockStyle.Top,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Margin = new Padding(0),
            Padding = new Padding(0)
        };
        _themeRow.Controls.Add(_lightButton);
        _themeRow.Controls.Add(_darkButton);

        _body = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 1,
            RowCount = 5,
            Margin = new Padding(0),
            Padding = PelriToCardHeader.TitleBodyPadding(12)
        };
        // One auto-sized row for each of the five controls placed below.
        for (var row = 0; row < 5; row++)
            _body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _body.Controls.Add(_descriptionLabel, 0, 0);
        _body.Controls.Add(_choiceRow, 0, 1);
        _body.Controls.Add(_stateLabel, 0, 2);
        _body.Controls.Add(_themeLabel, 0, 3);
        _body.Controls.Add(_themeRow, 0, 4);

        _titleBand = PelriToCardHeader.CreateTitleBand(_titleLabel, 12);
        _headerLine = PelriToCardHeader.CreateHeaderLine();
        Controls.Add(PelriToCardHeader.CreateTitleStack(_titleBand, _headerLine, _body, false));

        // Mnemonics are off so an ampersand in the text is shown as written.
        foreach (var label in new[] { _titleLabel, _descriptionLabel, _stateLabel, _themeLabel })
            label.UseMnemonic = false;

        // Starts light until a palette is applied.
        ApplyTheme(PelriToPalette.Light);
    }

    /// <summary>Raised with the chosen combination, or null for Off, on a user choice.</summary>
    internal event Action<GlobalHotkeyCombination?>? CombinationChosen;

    /// <summary>Raised with true for Dark and false for Light.</summary>
    internal event Action<bool>? DarkThemeChosen;

    internal string StateText => _stateLabel.Text;

    /// <summary>
    /// Null both for Off and when no choice is checked.
    /// </summary>
    internal GlobalHotkeyCombination? SelectedCombination =>
        _choices.FirstOrDefault(choice => choice.Checked)?.Tag as GlobalHotkeyCombination?;

    internal bool SelectedIsDarkTheme => _darkSelected;

    /// <summary>Shows what the shortcut holds now, with user events suppressed.</summary>
    internal void ApplyState(GlobalHotkeyState state)
    {
        Select(state);
        _stateLabel.Text = GlobalHotkeyCatalog.Describe(state);
        // Only an unavailable registration is shown in the error colour.
        _stateIsError = state.Status == GlobalHotkeyRegistrationStatus.Unavailable;
        ApplyStateTheme();
    }

    /// <summary>A refused change: the choice goes back to what is held, and the refusal says why.</summary>
    internal void ShowRefusal(GlobalHotkeyCombination refused, GlobalHotkeyState state)
    {
        Select(state);
        _stateLabel.Text = GlobalHotkeyCatalog.DescribeRefusal(refused) + Environment.NewLine +
            GlobalHotkeyCatalog.Describe(state);
        // A refusal is always shown in the error colour.
        _stateIsError = true;
        ApplyStateTheme();
    }

    /// <summary>
    /// Goes through the button's Click handler, so DarkThemeChosen is raised just as for a user
    /// click.
    /// </summary>
    internal void PerformThemeChoiceClick(bool isDark) => (isDark ? _darkButton : _lightButton).PerformClick();

    internal void ApplyTheme(PelriToPalette palette)
    {
        _palette = palette;
        // Following the palette here raises no DarkThemeChosen event.
        _darkSelected = palette.IsDark;
        BackColor = palette.CardBackground;
        PelriToCardHeader.ApplyTitleBand(_titleBand, _headerLine, _body, palette);
        _titleLabel.ForeColor = palette.PrimaryText;
        _descriptionLabel.ForeColor = palette.SecondaryText;
        _themeLabel.ForeColor = palette.PrimaryText;
        _choiceRow.BackColor = palette.CardBackground;
        _themeRow.BackColor = palette.CardBackground;
        foreach (var choice in _choices)
        {
            choice.ForeColor = palette.PrimaryText;
            choice.BackColor = palette.CardBackground;
        }

        // The state label's colour depends on the palette, so it is redone here.
        ApplyStateTheme();
        ApplyThemeButtons();
    }

    private void ChooseTheme(bool isDark)
    {
        _darkSelected = isDark;
        ApplyThemeButtons();
        DarkThemeChosen?.Invoke(isDark);
    }

    private void ApplyThemeButtons()
    {
        PelriToButtonTheme.ApplyToggle(_lightButton, _palette, !_darkSelected);
        PelriToButtonTheme.ApplyToggle(_darkButton, _palette, _darkSelected);
    }

    private void ApplyStateTheme() =>
        _stateLabel.ForeColor = _stateIsError ? _palette.Error : _palette.SecondaryText;

    private void Select(GlobalHotkeyState state)
    {
        // A disabled shortcut shows Off even if a combination is still recorded.
        GlobalHotkeyCombination? held = state.IsDisabled ? null : state.Combination;
        _suppressChoiceEvents = true;
        try
        {
            foreach (var choice in _choices)
                choice.Checked = Equals(choice.Tag as GlobalHotkeyCombination?, held);
        }
        finally
        {
            _suppressChoiceEvents = false;
        }
    }

    private void AddChoice(List<RadioButton> choices, string text, GlobalHotkeyCombination? combination)
    {
        var choice = new RadioButton
        {
            AutoSize = true,
            Margin = new Padding(0, 0, 18, 0),
            Tag = combination,
            Text = text,
            UseMnemonic = false
        };
        // Only the button becoming checked raises the event. The one being unchecked stays silent,
        // so a switch reports once.
        choice.CheckedChanged += (_, _) =>
        {
            if (!_suppressChoiceEvents && choice.Checked)
                CombinationChosen?.Invoke(combination);
        };
        choices.Add(choice);
        _choiceRow.Controls.Add(choice);
    }

    private static Button CreateButton(string text, EventHandler onClick)
    {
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
