using LargeFileViewer.Models;
using LargeFileViewer.Utils;

namespace LargeFileViewer.Dialogs;

public sealed class FindRequestedEventArgs(string pattern, SearchOptions options, bool forward) : EventArgs
{
    public string Pattern { get; } = pattern;
    public SearchOptions Options { get; } = options;
    public bool Forward { get; } = forward;
}

/// <summary>
/// Modeless find dialog. It only raises FindRequested; the owner runs the search and reports back
/// through ShowStatus. Closing hides it until AllowClose is called.
/// </summary>
public class FindDialog : Form
{
    private readonly ComboBox _patternBox;
    private readonly CheckBox _chkCase;
    private readonly CheckBox _chkWord;
    private readonly CheckBox _chkRegex;
    private readonly CheckBox _chkWidth;
    private readonly CheckBox _chkWrap;
    private readonly Label _statusLabel;
    private AppSettings? _settings;
    private bool _allowClose;

    public event EventHandler<FindRequestedEventArgs>? FindRequested;

    public FindDialog()
    {
        AutoScaleMode = AutoScaleMode.Font;
        AutoScaleDimensions = new SizeF(7F, 15F);
        Text = Lang.T("FindDialog.Title");
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = MaximizeBox = false;
        ShowInTaskbar = false;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(12);

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 1, RowCount = 4 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 420));

        _patternBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown, MaxDropDownItems = 20 };
        // Enter searches forward and Shift+Enter backward; the key press is swallowed so it does
        // not also click the accept button.
        _patternBox.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            e.SuppressKeyPress = true;
            RequestFind(!e.Shift);
        };

        _chkCase = new CheckBox { Text = Lang.T("FindDialog.MatchCase"), AutoSize = true };
        _chkWord = new CheckBox { Text = Lang.T("FindDialog.WholeWord"), AutoSize = true };
        _chkRegex = new CheckBox { Text = Lang.T("FindDialog.Regex"), AutoSize = true };
        _chkWidth = new CheckBox { Text = Lang.T("FindDialog.NormalizeWidth"), AutoSize = true };
        _chkWrap = new CheckBox { Text = Lang.T("FindDialog.WrapAround"), AutoSize = true, Checked = new SearchOptions().WrapAround };
        var options = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, Margin = new Padding(0, 6, 0, 0) };
        options.Controls.AddRange(new Control[] { _chkCase, _chkWord, _chkRegex, _chkWidth, _chkWrap });

        _statusLabel = new Label { AutoSize = true, ForeColor = SystemColors.GrayText, Margin = new Padding(0, 4, 0, 4) };

        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            Margin = Padding.Empty
        };
        var btnClose = new Button { Text = Lang.T("Common.Close") };
        var btnPrev = new Button { Text = Lang.T("FindDialog.FindPrev") };
        var btnNext = new Button { Text = Lang.T("FindDialog.FindNext") };
        foreach (var b in new[] { btnClose, btnPrev, btnNext })
        {
            DialogLayoutHelper.ConfigureButton(this, b, DialogLayoutHelper.WideButtonWidth);
            buttons.Controls.Add(b);
        }
        btnNext.Click += (_, _) => RequestFind(true);
        btnPrev.Click += (_, _) => RequestFind(false);
        btnClose.Click += (_, _) => Close();

        layout.Controls.Add(DialogLayoutHelper.CreateInputPanel(this, _patternBox), 0, 0);
        layout.Controls.Add(options, 0, 1);
        layout.Controls.Add(_statusLabel, 0, 2);
        layout.Controls.Add(buttons, 0, 3);
        Controls.Add(layout);
        AcceptButton = btnNext;
        CancelButton = btnClose;

        FormClosing += (_, e) =>
        {
            if (_allowClose) return;
            e.Cancel = true;
            Hide();
        };
    }

    public void SetSettings(AppSettings settings) => _settings = settings;

    public void UpdateSettings(AppSettings settings) => SetSettings(settings);

    public void SetHistory(List<string> history)
    {
        var text = _patternBox.Text;
        _patternBox.Items.Clear();
        foreach (var item in history) _patternBox.Items.Add(item);
        _patternBox.Text = text;
    }

    /// <summary>Moves the keyword to the top of the list, capped at the settings' history size.</summary>
    public void AddToHistory(string keyword)
    {
        if (string.IsNullOrEmpty(keyword)) return;
        var text = _patternBox.Text;
        _patternBox.Items.Remove(keyword);
        _patternBox.Items.Insert(0, keyword);
        int max = _settings?.MaxSearchHistory ?? 20;
        while (_patternBox.Items.Count > max) _patternBox.Items.RemoveAt(_patternBox.Items.Count - 1);
        _patternBox.Text = text;
    }

    /// <summary>Shows the dialog (first call) or brings it forward, with the pattern selected.</summary>
    public void ActivateWithPattern(string pattern)
    {
        if (!string.IsNullOrEmpty(pattern)) _patternBox.Text = pattern;
        ClearStatus();
        if (!Visible) Show(Owner ?? ActiveForm);
        Activate();
        _patternBox.Focus();
        _patternBox.SelectAll();
    }

    public void ShowStatus(string text, bool isError)
    {
        _statusLabel.Text = text;
        _statusLabel.ForeColor = isError ? Color.Crimson : SystemColors.GrayText;
    }

    public void ClearStatus() => _statusLabel.Text = "";

    public void AllowClose() => _allowClose = true;

    private void RequestFind(bool forward)
    {
        var pattern = _patternBox.Text;
        if (string.IsNullOrEmpty(pattern)) return;
        var options = new SearchOptions
        {
            MatchCase = _chkCase.Checked,
            WholeWord = _chkWord.Checked,
            IsRegex = _chkRegex.Checked,
            NormalizeWidth = _chkWidth.Checked,
            WrapAround = _chkWrap.Checked
        };
        FindRequested?.Invoke(this, new FindRequestedEventArgs(pattern, options, forward));
    }
}
