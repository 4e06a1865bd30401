using LargeFileViewer.Utils;

namespace LargeFileViewer.Dialogs;

/// <summary>
/// Read-only table for the hex view's result dialogs (hashes, byte counts, changed ranges, key guide,
/// bookmarks): a summary line, the list, and Copy / Close buttons; subclasses may add buttons.
/// </summary>
public class HexListDialog : Form
{
    protected readonly ListView List;
    protected readonly Label Summary;
    private readonly FlowLayoutPanel _buttons;

    public HexListDialog(string title, params (string Header, int Width)[] columns)
    {
        Text = title;
        AutoScaleMode = AutoScaleMode.Font;
        AutoScaleDimensions = new SizeF(7F, 15F);
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        MinimizeBox = false;
        ClientSize = new Size(Math.Max(420, columns.Sum(c => c.Width) + 40), 400);

        List = new ListView
        {
            Dock = DockStyle.Fill,
            View = View.Details,
            FullRowSelect = true,
            GridLines = true,
            HideSelection = false,
            Font = new Font("Consolas", 9f),
        };
        foreach (var (header, width) in columns)
            List.Columns.Add(header, width);

        Summary = new Label { Dock = DockStyle.Top, Height = 24, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(6, 0, 0, 0) };

        _buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(6) };
        var close = new Button { Text = Lang.T("Common.Close"), DialogResult = DialogResult.Cancel };
        DialogLayoutHelper.ConfigureButton(this, close, DialogLayoutHelper.StandardButtonWidth);
        _buttons.Controls.Add(close);
        CancelButton = close;
        // Copies the selected rows, or all rows when none is selected, tab-separated.
        AddButton(Lang.T("Dialog.HexList.Copy"), () =>
        {
            var rows = List.SelectedItems.Count > 0 ? List.SelectedItems.Cast<ListViewItem>() : List.Items.Cast<ListViewItem>();
            var text = string.Join(Environment.NewLine, rows.Select(r => string.Join("\t", r.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(c => c.Text))));
            if (text.Length > 0) ClipboardHelper.SetText(text);
        });

        Controls.Add(List);
        Controls.Add(Summary);
        Controls.Add(_buttons);
    }

    public void AddRow(params string[] cells) => List.Items.Add(new ListViewItem(cells));

    /// <summary>Adds a button left of the existing ones.</summary>
    protected Button AddButton(string text, Action onClick)
    {
        var button = new Button { Text = text };
        DialogLayoutHelper.ConfigureButton(this, button, DialogLayoutHelper.StandardButtonWidth);
        button.Click += (_, _) => onClick();
        _buttons.Controls.Add(button);
        return button;
    }
}
