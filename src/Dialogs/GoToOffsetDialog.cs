/*
 * Shows a modal prompt for a byte position within a file of fileSize bytes, prefilled with the
 * current position in hex. When OK is pressed, the click handler parses the text as hex (with a 0x
 * prefix) or as decimal. It checks that the value lies in 0..fileSize-1 and only then stores it in
 * Offset. On bad input it shows a warning and clears DialogResult, so the dialog stays open.
 * Callers read Offset after the dialog returns OK.
 */
using LargeFileViewer.Utils;

namespace LargeFileViewer.Dialogs;

public sealed class GoToOffsetDialog : Form
{
    /// <summary>
    /// Stays -1 until the OK handler accepts a value, so a cancelled dialog leaves -1 here.
    /// </summary>
    public long Offset { get; private set; } = -1;
    public GoToOffsetDialog(long fileSize, long currentOffset)
    {
        AutoScaleMode       = AutoScaleMode.Font;
        AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);

        Text            = Lang.T("Dialog.GoToOffset.Title");
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition   = FormStartPosition.CenterParent;
        MinimizeBox     = MaximizeBox = false;
        ShowInTaskbar   = false;
        AutoSize        = true;
        AutoSizeMode    = AutoSizeMode.GrowAndShrink;
        Padding         = new Padding(12);

        var panel = new TableLayoutPanel
        {
            Dock         = DockStyle.Fill,
            AutoSize     = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount  = 1,
            RowCount     = 4,
            Padding      = Padding.Empty,
        };
        // The fixed column width sets the dialog's width, since the form auto-sizes around this
        // panel.
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 340f));
        panel.RowStyles.Add(new RowStyle());  // ヒントラベル
        panel.RowStyles.Add(new RowStyle());  // テキストボックス
        panel.RowStyles.Add(new RowStyle());  // 範囲ラベル
        panel.RowStyles.Add(new RowStyle());  // ボタン行

        var lbl = new Label
        {
            Text      = Lang.T("Dialog.GoToOffset.Hint"),
            AutoSize  = true,
            Dock      = DockStyle.Fill,
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
            Margin    = new Padding(0, 0, 0, 4),
        };

        // Prefilled in hex, so a current offset of 4096 shows as 0x1000. The Shown handler selects
        // all of it, so typing replaces it.
        var tb = new TextBox
        {
            Dock        = DockStyle.Fill,
            Text        = $"0x{currentOffset:X}",
            PlaceholderText = "0x1A2B3C  or  1748124",
            Margin      = new Padding(0, 4, 0, 0),
        };
        DialogLayoutHelper.ConfigureInput(this, tb, true);

        // The upper bound shown is fileSize - 1, the last valid byte. For an empty file this is
        // -1, and no input passes the range check below.
        var lblRange = new Label
        {
            Text      = Lang.T("Dialog.GoToOffset.Range", fileSize - 1),
            AutoSize  = true,
            Dock      = DockStyle.Fill,
            ForeColor = SystemColors.GrayText,
            Font      = new System.Drawing.Font(Font.FontFamily, Font.Size * 0.9f),
            Margin    = new Padding(0, 2, 0, 8),
        };

        // The RightToLeft flow puts the first-added Cancel button at the right edge and OK to its
        // left.
        var btnPanel = new FlowLayoutPanel
        {
            Dock          = DockStyle.Fill,
            AutoSize      = true,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents  = false,
            Margin        = Padding.Empty,
        };

        var btnCancel = new Button { Text = Lang.T("Common.Cancel"),      DialogResult = DialogResult.Cancel };
        var btnOk     = new Button { Text = Lang.T("Dialog.GoToOffset.Button"), DialogResult = DialogResult.OK };
        DialogLayoutHelper.ConfigureButton(this, btnCancel, minWidth: 75);
        DialogLayoutHelper.ConfigureButton(this, btnOk, minWidth: 75);

        btnOk.Click += (_, _) =>
        {
            string txt = tb.Text.Trim();
            try
            {
                // The prefix check ignores case, so 0X1F and 0x1F both parse as hex, giving 31.
                // Anything else goes to long.Parse, which uses the current culture. Empty,
                // malformed or out-of-range text throws and lands in the catch below.
                long val = txt.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                    ? Convert.ToInt64(txt[2..], 16)
                    : long.Parse(txt);

                if (val < 0 || val >= fileSize)
                {
                    MessageBox.Show(this,
                        Lang.T("Dialog.GoToOffset.OutOfRange", fileSize - 1),
                        Lang.T("Common.Error"),
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // Clicking the button has already set the form's result to OK before this
                    // handler runs. Resetting it to None keeps the dialog open for correction.
                    DialogResult = DialogResult.None;
                    return;
                }
                Offset = val;
            }
            catch
            {
                // Any parse exception ends here; the dialog likewise stays open and Offset keeps
                // its previous value.
                MessageBox.Show(this,
                    Lang.T("Dialog.GoToOffset.Invalid"),
                    Lang.T("Common.Error"),
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                DialogResult = DialogResult.None;
            }
        };

        btnPanel.Controls.Add(btnCancel);
        btnPanel.Controls.Add(btnOk);

        panel.Controls.Add(lbl,      0, 0);
        panel.Controls.Add(tb,       0, 1);
        panel.Controls.Add(lblRange, 0, 2);
        panel.Controls.Add(btnPanel, 0, 3);

        Controls.Add(panel);
        AcceptButton = btnOk;
        CancelButton = btnCancel;

        // Focus and select-all let the user overwrite the prefilled offset at once.
        Shown += (_, _) => { tb.Focus(); tb.SelectAll(); };
    }
}
