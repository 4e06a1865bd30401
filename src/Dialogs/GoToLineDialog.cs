/*
 * Two modal input dialogs, one for a line number and one for a timestamp string. Each builds an
 * auto-sizing form around a single-column TableLayoutPanel that holds a prompt, an input control
 * and a right-aligned button row. The caller shows the dialog and reads LineNumber or
 * TimestampInput afterwards. Both properties are written only inside the OK button's Click
 * handler. After Cancel or Esc they keep their initial values: 0 for LineNumber and an empty
 * string for TimestampInput.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using LargeFileViewer.Utils;

namespace LargeFileViewer.Dialogs;

/// <summary>
/// 指定行へ移動するためのダイアログ。
/// </summary>
public sealed class GoToLineDialog : Form
{
    /// <summary>
    /// ジャンプ先行番号 (1始まり)。
    /// </summary>
    public long LineNumber { get; private set; }

    /// <summary>
    /// 現在行と総行数を指定して初期化する。
    /// </summary>
    public GoToLineDialog(long currentLine, long totalLines)
    {
        // Font scaling is measured against a 7x15 baseline, so the fixed pixel widths below grow
        // with larger system fonts.
        AutoScaleMode = AutoScaleMode.Font;
        AutoScaleDimensions = new SizeF(7F, 15F);
        Text = Lang.T("Dialog.GoToLine.Title");
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = MaximizeBox = false;
        ShowInTaskbar = false;
        // The form sizes itself to the layout plus the 12-pixel padding instead of using a fixed
        // ClientSize.
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(12);

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 1,
            RowCount = 3,
            Padding = new Padding(0)
        };
        // The absolute 320-pixel column fixes the dialog width; the label's MaximumSize of 320
        // makes long prompt text wrap at the same edge.
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 320));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        // N0 inserts group separators for the current culture, so 1234567 is passed to the text as
        // "1,234,567".
        var label = new Label
        {
            Text = Lang.T("Dialog.GoToLine.Label", $"{currentLine:N0}", $"{totalLines:N0}"),
            AutoSize = true,
            MaximumSize = new Size(320, 0),
            Margin = new Padding(0, 0, 0, 6)
        };

        // Maximum is raised to at least 1 so that a zero-line file still gives a valid 1..1 range.
        // Value is clamped into that range: currentLine 0 becomes 1, and currentLine 500 with
        // totalLines 100 becomes 100.
        var tb = new NumericUpDown
        {
            Dock = DockStyle.Fill,
            Minimum = 1,
            Maximum = Math.Max(1, totalLines),
            Value = Math.Max(1, Math.Min(currentLine, totalLines)),
            ThousandsSeparator = true,
            Margin = new Padding(0, 4, 0, 8)
        };

        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            Margin = new Padding(0)
        };

        var cancel = new Button { Text = Lang.T("Common.Cancel"), DialogResult = DialogResult.Cancel };
        var ok = new Button { Text = Lang.T("Dialog.GoToLine.Button"), DialogResult = DialogResult.OK };
        DialogLayoutHelper.ConfigureButton(this, cancel, DialogLayoutHelper.StandardButtonWidth);
        DialogLayoutHelper.ConfigureButton(this, ok, DialogLayoutHelper.StandardButtonWidth);
        // The cast converts the control's decimal Value back to long; pressing Enter goes through
        // AcceptButton and reaches this handler too.
        ok.Click += (_, _) => LineNumber = (long)tb.Value;

        // With RightToLeft flow, the first control added sits at the right edge, so Cancel ends up
        // rightmost and OK to its left.
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(ok);

        layout.Controls.Add(label, 0, 0);
        layout.Controls.Add(tb, 0, 1);
        layout.Controls.Add(buttons, 0, 2);

        Controls.Add(layout);

        // Enter triggers OK and Esc triggers Cancel, and both close the dialog through the
        // buttons' DialogResult values.
        AcceptButton = ok;
        CancelButton = cancel;
        // The whole number is selected on focus, so typed digits replace it instead of being
        // appended.
        tb.Enter += (_, _) => tb.Select(0, tb.Text.Length);
    }
}

/// <summary>
/// タイムスタンプへジャンプするためのダイアログ。
/// 入力欄は横幅一杯に広げる。
/// </summary>
public sealed class GotoTimestampDialog : Form
{
    /// <summary>
    /// ユーザーが入力したタイムスタンプ文字列を取得する。
    /// </summary>
    public string TimestampInput { get; private set; } = string.Empty;

    /// <summary>
    /// 先頭行と末尾行のタイムスタンプを表示付きで初期化する。
    /// </summary>
    public GotoTimestampDialog(string firstTimestamp, string lastTimestamp)
    {
        AutoScaleMode = AutoScaleMode.Font;
        AutoScaleDimensions = new SizeF(7F, 15F);
        Text = Lang.T("Dialog.GoToTimestamp.Title");
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = MaximizeBox = false;
        ShowInTaskbar = false;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(12);

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 1,
            RowCount = 4,
            Padding = new Padding(0)
        };
        // This dialog uses a 380-pixel fixed width instead of 320, and the text box fills that
        // width.
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 380));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        var hint = new Label
        {
            Text = Lang.T("Dialog.GoToTimestamp.Hint"),
            AutoSize = true,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            Margin = new Padding(0, 0, 0, 4)
        };

        var tb = new TextBox
        {
            Dock = DockStyle.Fill,
            PlaceholderText = Lang.T("Dialog.GoToTimestamp.Placeholder"),
            Margin = new Padding(0, 4, 0, 0)
        };
        DialogLayoutHelper.ConfigureInput(this, tb, true);

        // Range text has three outcomes: both timestamps yields the range message, only the first
        // yields the single-value message, and otherwise the label stays empty.
        var rangeText = "";
        if (!string.IsNullOrEmpty(firstTimestamp) && !string.IsNullOrEmpty(lastTimestamp))
        {
            rangeText = Lang.T("Dialog.GoToTimestamp.Range", firstTimestamp, lastTimestamp);
        }
        else if (!string.IsNullOrEmpty(firstTimestamp))
        {
            rangeText = Lang.T("Dialog.GoToTimestamp.First", firstTimestamp);
        }

        var range = new Label
        {
            Text = rangeText,
            AutoSize = true,
            Dock = DockStyle.Fill,
            ForeColor = SystemColors.GrayText,
            Font = new Font(Font.FontFamily, Font.Size * 0.9F),
            Margin = new Padding(0, 2, 0, 8)
        };

        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            Margin = new Padding(0)
        };

        var cancel = new Button { Text = Lang.T("Common.Cancel"), DialogResult = DialogResult.Cancel };
        // The OK button reuses the go-to-line button caption.
        var ok = new Button { Text = Lang.T("Dialog.GoToLine.Button"), DialogResult = DialogResult.OK };
        DialogLayoutHelper.ConfigureButton(this, cancel, DialogLayoutHelper.StandardButtonWidth);
        DialogLayoutHelper.ConfigureButton(this, ok, DialogLayoutHelper.StandardButtonWidth);
        // Surrounding whitespace is trimmed, so an input of only spaces is returned as an empty
        // string.
        ok.Click += (_, _) => TimestampInput = tb.Text.Trim();

        buttons.Controls.Add(cancel);
        buttons.Controls.Add(ok);

        layout.Controls.Add(hint, 0, 0);
        layout.Controls.Add(tb, 0, 1);
        layout.Controls.Add(range, 0, 2);
        layout.Controls.Add(buttons, 0, 3);

        Controls.Add(layout);

        AcceptButton = ok;
        CancelButton = cancel;
        // Focus and selection are applied on Shown, once the form is visible, so the text box
        // actually receives focus and typing replaces its contents.
        Shown += (_, _) =>
        {
            tb.Focus();
            tb.SelectAll();
        };
    }
}
