/*
 * Collects a start pattern and an end pattern from two text boxes in a non-resizable modal dialog.
 * The OK button's click handler copies both trimmed texts into StartPattern and EndPattern. The
 * button's OK result then closes the form, so callers should read the patterns only after an OK
 * result. No validation happens here: either pattern may be empty, and Cancel leaves both as empty
 * strings.
 */
using LargeFileViewer.Utils;

namespace LargeFileViewer.Dialogs;

/// <summary>
/// 範囲検索ダイアログ。
/// 開始パターンと終了パターンをテキストボックスで受け取る。
/// </summary>
public sealed class RangeSearchDialog : Form
{
    /// <summary>
    /// Both stay empty unless OK is pressed, since only the OK handler assigns them.
    /// </summary>
    public string StartPattern { get; private set; } = string.Empty;
    public string EndPattern   { get; private set; } = string.Empty;

    public RangeSearchDialog()
    {
        AutoScaleMode       = AutoScaleMode.Font;
        AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);

        Text            = Lang.T("Dialog.RangeSearch.Title");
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
            RowCount     = 6,
            Padding      = Padding.Empty,
        };
        // The absolute column width fixes the dialog's width; the form auto-sizes around the
        // panel's height.
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 420f));
        panel.RowStyles.Add(new RowStyle());  // イントロラベル
        panel.RowStyles.Add(new RowStyle());  // 開始ラベル
        panel.RowStyles.Add(new RowStyle());  // 開始テキストボックス
        panel.RowStyles.Add(new RowStyle());  // 終了ラベル
        panel.RowStyles.Add(new RowStyle());  // 終了テキストボックス
        panel.RowStyles.Add(new RowStyle());  // ボタン行

        // AutoSize is off with a fixed 40-pixel height, so a longer description wraps inside the
        // label instead of widening the layout.
        var lblIntro = new Label
        {
            Text      = Lang.T("Dialog.RangeSearch.Desc"),
            AutoSize  = false,
            Height    = 40,
            Dock      = DockStyle.Fill,
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
        };

        var lblStart = new Label
        {
            Text     = Lang.T("Dialog.RangeSearch.StartLabel"),
            AutoSize = true,
            Margin   = new Padding(0, 4, 0, 0),
        };
        var startTb = new TextBox
        {
            Dock            = DockStyle.Fill,
            PlaceholderText = Lang.T("Dialog.RangeSearch.StartPlaceholder"),
            Margin          = new Padding(0, 2, 0, 0),
        };
        DialogLayoutHelper.ConfigureInput(this, startTb, true);

        var lblEnd = new Label
        {
            Text     = Lang.T("Dialog.RangeSearch.EndLabel"),
            AutoSize = true,
            Margin   = new Padding(0, 8, 0, 0),
        };
        var endTb = new TextBox
        {
            Dock            = DockStyle.Fill,
            PlaceholderText = Lang.T("Dialog.RangeSearch.EndPlaceholder"),
            Margin          = new Padding(0, 2, 0, 8),
        };
        DialogLayoutHelper.ConfigureInput(this, endTb, true);

        // The RightToLeft flow places Cancel, added first, at the right edge with the search
        // button to its left.
        var btnPanel = new FlowLayoutPanel
        {
            Dock          = DockStyle.Fill,
            AutoSize      = true,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents  = false,
            Margin        = Padding.Empty,
        };

        var btnCancel = new Button { Text = Lang.T("Common.Cancel"), DialogResult = DialogResult.Cancel };
        var btnOk     = new Button { Text = Lang.T("Common.Search"),        DialogResult = DialogResult.OK };
        DialogLayoutHelper.ConfigureButton(this, btnCancel, minWidth: 75);
        DialogLayoutHelper.ConfigureButton(this, btnOk, minWidth: 75);

        btnOk.Click += (_, _) =>
        {
            // Trimming means input of only spaces yields an empty pattern. The result is still OK,
            // so the caller has to handle empty values.
            StartPattern = startTb.Text.Trim();
            EndPattern   = endTb.Text.Trim();
        };

        btnPanel.Controls.Add(btnCancel);
        btnPanel.Controls.Add(btnOk);

        panel.Controls.Add(lblIntro, 0, 0);
        panel.Controls.Add(lblStart, 0, 1);
        panel.Controls.Add(startTb,  0, 2);
        panel.Controls.Add(lblEnd,   0, 3);
        panel.Controls.Add(endTb,    0, 4);
        panel.Controls.Add(btnPanel, 0, 5);

        Controls.Add(panel);
        AcceptButton = btnOk;
        CancelButton = btnCancel;

        // Focus starts in the start-pattern box so the user can type right away.
        Shown += (_, _) => startTb.Focus();
    }
}
