/*
 * Modal prompt that collects a filter pattern and two options for one CSV column. The caller
 * passes earlier patterns to fill the drop-down, then reads Pattern, IsRegex and IgnoreCase after
 * the dialog closes. Only the OK button's Click handler sets those properties.
 */
using LargeFileViewer.Utils;

namespace LargeFileViewer.Dialogs;

/// <summary>Asks for the pattern that filters the lines by one CSV column.</summary>
public sealed class CsvColumnFilterDialog : Form
{
    public string Pattern { get; private set; } = "";
    public bool IsRegex { get; private set; }
    public bool IgnoreCase { get; private set; }

    public CsvColumnFilterDialog(string columnName, List<string> history)
    {
        AutoScaleMode = AutoScaleMode.Font;
        AutoScaleDimensions = new SizeF(7F, 15F);
        Text = Lang.T("CsvFilter.Title", columnName);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = MaximizeBox = false;
        ShowInTaskbar = false;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(12);

        // One column and four rows: label, pattern box, options and buttons. Because the form
        // sizes itself to its content, the fixed 360 width sets the dialog's width.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 1, RowCount = 4 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 360));

        var label = new Label { Text = Lang.T("CsvFilter.Label", columnName), AutoSize = true, Margin = new Padding(0, 0, 0, 4) };
        var patternBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown, MaxDropDownItems = 20 };
        // History entries are added in the given order. As a DropDown, the box still accepts a
        // pattern that is not in the list.
        foreach (var item in history) patternBox.Items.Add(item);
        DialogLayoutHelper.ConfigureInput(this, patternBox);
        var chkRegex = new CheckBox { Text = Lang.T("MultiGrep.Regex"), AutoSize = true };
        // Ignore case starts checked, and regex starts unchecked.
        var chkIgnoreCase = new CheckBox { Text = Lang.T("CsvFilter.IgnoreCase"), AutoSize = true, Checked = true };
        var options = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, Margin = new Padding(0, 4, 0, 8) };
        options.Controls.AddRange(new Control[] { chkRegex, chkIgnoreCase });

        // With RightToLeft flow and Cancel added first, Cancel sits at the right edge and OK to
        // its left.
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Margin = Padding.Empty };
        var cancel = new Button { Text = Lang.T("Common.Cancel"), DialogResult = DialogResult.Cancel };
        var ok = new Button { Text = Lang.T("Common.OK"), DialogResult = DialogResult.OK };
        DialogLayoutHelper.ConfigureButton(this, cancel);
        DialogLayoutHelper.ConfigureButton(this, ok);
        // The values are taken only on OK; a cancelled dialog leaves Pattern empty.
        ok.Click += (_, _) =>
        {
            Pattern = patternBox.Text;
            IsRegex = chkRegex.Checked;
            IgnoreCase = chkIgnoreCase.Checked;
        };
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(ok);

        layout.Controls.Add(label, 0, 0);
        layout.Controls.Add(patternBox, 0, 1);
        layout.Controls.Add(options, 0, 2);
        layout.Controls.Add(buttons, 0, 3);
        Controls.Add(layout);
        // Enter clicks OK, which also runs its Click handler, and Escape cancels.
        AcceptButton = ok;
        CancelButton = cancel;
        // Focus is set on Shown, once the controls are on screen, so typing goes straight into the
        // pattern box.
        Shown += (_, _) => patternBox.Focus();
    }
}
