using LargeFileViewer.Utils;

namespace LargeFileViewer.Dialogs;

/// <summary>
/// Lets the user pick which setting categories to reset. The list order is the category numbering
/// SettingsDialog uses (0 general … 7 keys).
/// </summary>
public sealed class ResetSettingsDialog : Form
{
    private static readonly string[] CategoryKeys =
    [
        "Settings.Reset.Cat.General", "Settings.Reset.Cat.View", "Settings.Reset.Cat.LogLevel", "Settings.Reset.Cat.Highlight",
        "Settings.Reset.Cat.ExtPreset", "Settings.Reset.Cat.Tail", "Settings.Reset.Cat.Advanced", "Settings.Reset.Cat.Keys",
    ];

    private readonly CheckedListBox _list;

    /// <summary>Indexes of the checked categories, in list order.</summary>
    public List<int> SelectedCategories => _list.CheckedIndices.Cast<int>().ToList();

    public ResetSettingsDialog()
    {
        AutoScaleMode = AutoScaleMode.Font;
        AutoScaleDimensions = new SizeF(7F, 15F);
        Text = Lang.T("Settings.Reset.Title");
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = MaximizeBox = false;
        ShowInTaskbar = false;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(12);

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 1, RowCount = 3 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 320));
        var label = new Label { Text = Lang.T("Settings.Reset.Prompt"), AutoSize = true, Margin = new Padding(0, 0, 0, 6) };
        _list = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, IntegralHeight = false };
        foreach (var key in CategoryKeys) _list.Items.Add(Lang.T(key));
        _list.Height = _list.ItemHeight * CategoryKeys.Length + DialogLayoutHelper.Dpi(this, 6);

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Margin = new Padding(0, 8, 0, 0) };
        var cancel = new Button { Text = Lang.T("Common.Cancel"), DialogResult = DialogResult.Cancel };
        var ok = new Button { Text = Lang.T("Settings.Reset.Button"), DialogResult = DialogResult.OK };
        DialogLayoutHelper.ConfigureButton(this, cancel);
        DialogLayoutHelper.ConfigureButton(this, ok);
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(ok);

        layout.Controls.Add(label, 0, 0);
        layout.Controls.Add(_list, 0, 1);
        layout.Controls.Add(buttons, 0, 2);
        Controls.Add(layout);
        AcceptButton = ok;
        CancelButton = cancel;
    }
}
