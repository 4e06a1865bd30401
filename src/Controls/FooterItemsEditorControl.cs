/*
 * A settings editor that lets the user enable and reorder footer items, working in place on the
 * caller's list of FooterItemSetting. Before any UI is built, it appends a disabled entry for each
 * FooterItemType value that is missing. The checked list box writes each check into Enabled, and
 * the up and down buttons swap neighbouring entries and then rebuild the list. Each change
 * rebuilds a one-line preview from fixed sample texts. The preview label sits inside a clipping
 * panel and is scrolled by a horizontal scroll bar that appears, and enlarges the preview row,
 * only when the text overflows.
 */
using LargeFileViewer.Models;
using LargeFileViewer.Utils;
using Lang = LargeFileViewer.Utils.Lang;
using Size = System.Drawing.Size;

namespace LargeFileViewer.Controls;

public sealed class FooterItemsEditorControl : UserControl
{
    private readonly IList<FooterItemSetting> _items;
    private readonly Label _previewLabel;
    private readonly Panel _previewViewport;
    private readonly HScrollBar _previewHScroll;
    private readonly RowStyle _previewRootRow;
    private readonly RowStyle _previewContentRow;
    private readonly RowStyle _previewScrollBarRow;
    private readonly CheckedListBox _list;
    /// <summary>
    /// Set while ReloadList refills the list, because adding items with a checked state raises
    /// ItemCheck, which must not write back into the settings.
    /// </summary>
    private bool _loading;

    public FooterItemsEditorControl(IList<FooterItemSetting> items)
    {
        _items = items ?? throw new ArgumentNullException(nameof(items));
        // This runs before the list is built, so every item type gets a row, and missing types are
        // added at the end.
        EnsureAllItems();

        AutoScaleMode = AutoScaleMode.Font;
        // The starting height assumes there is no scroll bar. ResizePreview recomputes it once the
        // text is measured.
        var previewHeight = PreviewRowHeight(PreviewLabelHeight(), false);
        Height = Math.Max(Dpi(212), previewHeight + Dpi(128));
        MinimumSize = new Size(0, Math.Max(Dpi(186), previewHeight + Dpi(96)));
        Padding = Padding.Empty;

        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            Margin = Padding.Empty,
            Padding = Padding.Empty,
        };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Kept as a field so ResizePreview can grow this row by the scroll bar's height.
        _previewRootRow = new RowStyle(SizeType.Absolute, previewHeight);
        root.RowStyles.Add(_previewRootRow);
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        var previewGroup = new GroupBox
        {
            Text = Lang.T("Settings.Toolbar.Preview"),
            Dock = DockStyle.Fill,
            Padding = new Padding(Dpi(8), PreviewTopPadding(), Dpi(8), Dpi(4)),
            Margin = new Padding(0, 0, 0, Dpi(6))
        };
        var previewLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            Margin = Padding.Empty,
            Padding = Padding.Empty
        };
        previewLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        _previewContentRow = new RowStyle(SizeType.Absolute, PreviewLabelHeight());
        previewLayout.RowStyles.Add(_previewContentRow);
        // Zero height hides the scroll bar row until the preview text overflows.
        _previewScrollBarRow = new RowStyle(SizeType.Absolute, 0);
        previewLayout.RowStyles.Add(_previewScrollBarRow);

        _previewViewport = new Panel
        {
            Dock = DockStyle.Fill,
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = SystemColors.Control,
            Margin = Padding.Empty
        };

        _previewHScroll = new HScrollBar
        {
            Dock = DockStyle.Fill,
            Minimum = 0,
            Visible = false
        };
        _previewHScroll.Scroll += (_, _) => PositionPreview();
        // ValueChanged also catches values set from code, not only user scrolling.
        _previewHScroll.ValueChanged += (_, _) => PositionPreview();

        _previewLabel = new Label
        {
            AutoSize = false,
            BackColor = SystemColors.Control,
            ForeColor = SystemColors.ControlText,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(Dpi(8), 0, Dpi(8), 0),
            UseMnemonic = false
        };
        // The label is not docked, so it can be wider than the panel and moved to a negative X.
        // The panel clips whatever lies outside it.
        _previewViewport.Controls.Add(_previewLabel);
        _previewViewport.SizeChanged += (_, _) => ResizePreview();

        previewLayout.Controls.Add(_previewViewport, 0, 0);
        previewLayout.Controls.Add(_previewHScroll, 0, 1);
        previewGroup.Controls.Add(previewLayout);

        var editorLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            Margin = Padding.Empty,
            Padding = Padding.Empty
        };
        editorLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        editorLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Dpi(132)));
        editorLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        _list = new CheckedListBox
        {
            Dock = DockStyle.Fill,
            CheckOnClick = true,
            IntegralHeight = false,
            HorizontalScrollbar = false,
            BorderStyle = BorderStyle.FixedSingle,
            Margin = Padding.Empty
        };
        // With a 15 px font at 96 DPI this gives max(15+8, 28) = 28.
        _list.ItemHeight = Math.Max(this.Font.Height + Dpi(8), Dpi(28));
        _list.ItemCheck += (_, e) =>
        {
            if (_loading || e.Index < 0 || e.Index >= _list.Items.Count)
                return;
            if (_list.Items[e.Index] is FooterItemRow row)
                row.Item.Enabled = e.NewValue == CheckState.Checked;
            if (IsHandleCreated && !IsDisposed)
                BeginInvoke(new Action(UpdatePreview));
        };

        var up = MakeSideButton(Lang.T("Common.MoveUp"));
        var down = MakeSideButton(Lang.T("Common.MoveDown"));
        up.Click += (_, _) => MoveSelected(-1);
        down.Click += (_, _) => MoveSelected(1);

        var side = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Padding = new Padding(Dpi(10), 0, 0, 0),
            Margin = Padding.Empty
        };
        side.Controls.Add(up);
        side.Controls.Add(down);

        editorLayout.Controls.Add(_list, 0, 0);
        editorLayout.Controls.Add(side, 1, 0);

        root.Controls.Add(previewGroup, 0, 0);
        root.Controls.Add(editorLayout, 0, 1);
        Controls.Add(root);
        ReloadList();
    }

    /// <summary>
    /// This can be called during construction before _list exists, so the field is checked for
    /// null. ResizePreview does its own null checks.
    /// </summary>
    protected override void OnFontChanged(EventArgs e)
    {
        base.OnFontChanged(e);
        if (_list is not null)
            _list.ItemHeight = Math.Max(this.Font.Height + Dpi(8), Dpi(28));
        ResizePreview();
    }

    /// <summary>
    /// Scales a 96-DPI pixel value to the control's DPI. For example, Dpi(8) at 144 DPI is round(8
    /// × 1.5) = 12.
    /// </summary>
    private int Dpi(int value) => (int)Math.Round(value * (this.DeviceDpi / 96f));

    private int PreviewTopPadding() => Dpi(4);

    private int PreviewLabelHeight() => Math.Max(Dpi(28), this.Font.Height + Dpi(10));

    private int PreviewRowHeight(int contentHeight, bool needsHorizontalScroll)
    {
        var scrollHeight = needsHorizontalScroll ? SystemInformation.HorizontalScrollBarHeight : 0;
        // At 96 DPI with a 15 px font, content 28 and no scroll bar, this gives max(46, 15+6+8+28)
        // = 57.
        return Math.Max(Dpi(46), this.Font.Height + 6 + Dpi(8) + contentHeight + scrollHeight);
    }

    private Button MakeSideButton(string text)
    {
        var button = new Button { Text = text };
        DialogLayoutHelper.ConfigureStackButton(this, button, DialogLayoutHelper.SideButtonWidth);
        return button;
    }

    private void EnsureAllItems()
    {
        foreach (var type in Enum.GetValues<FooterItemType>())
        {
            if (_items.Any(x => x.Type == type))
                continue;
            _items.Add(new FooterItemSetting { Type = type, Enabled = false });
        }
    }

    /// <summary>
    /// A negative selectedIndex selects the first row, and a value past the end selects the last
    /// row.
    /// </summary>
    private void ReloadList(int selectedIndex = -1)
    {
        _loading = true;
        try
        {
            _list.Items.Clear();
            foreach (var item in _items)
                _list.Items.Add(new FooterItemRow(item), item.Enabled);
            if (_list.Items.Count > 0)
                _list.SelectedIndex = Math.Max(0, Math.Min(selectedIndex < 0 ? 0 : selectedIndex, _list.Items.Count - 1));
        }
        finally
        {
            _loading = false;
        }
        // Called after _loading is cleared, so the preview reflects the rebuilt model.
        UpdatePreview();
    }

    /// <summary>
    /// Copies every check box back into Enabled so the following reload, which sets checks from the
    /// model, keeps what the user sees.
    /// </summary>
    private void CommitCheckedStates()
    {
        for (int i = 0; i < _list.Items.Count; i++)
        {
            if (_list.Items[i] is FooterItemRow row)
                row.Item.Enabled = _list.GetItemChecked(i);
        }
    }

    private void MoveSelected(int delta)
    {
        var index = _list.SelectedIndex;
        var target = index + delta;
        // Nothing happens with no selection or at either end, such as moving the first row up.
        if (index < 0 || target < 0 || target >= _items.Count)
            return;
        CommitCheckedStates();
        (_items[index], _items[target]) = (_items[target], _items[index]);
        ReloadList(target);
    }

    private void UpdatePreview()
    {
        // Only enabled items are shown, in list order. Types with empty sample text are dropped.
        var texts = _items
            .Where(i => i.Enabled)
            .Select(i => PreviewTextFor(i.Type))
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .ToArray();
        // An empty preview becomes a single space. Otherwise items are separated by three spaces
        // and framed by two spaces on each side.
        _previewLabel.Text = texts.Length == 0 ? " " : "  " + string.Join("   ", texts) + "  ";
        ResizePreview();
    }

    private void ResizePreview()
    {
        if (_previewLabel is null || _previewViewport is null || _previewHScroll is null)
            return;

        // Measured as one unbounded line, which gives the full width the text needs.
        var textSize = TextRenderer.MeasureText(
            _previewLabel.Text,
            _previewLabel.Font,
            new Size(int.MaxValue, int.MaxValue),
            TextFormatFlags.NoPadding | TextFormatFlags.SingleLine);
        var viewportWidth = Math.Max(1, _previewViewport.ClientSize.Width);
        // The label is never narrower than the viewport. The extra Dpi(18) covers the label's
        // Dpi(8) padding on each side with a little spare.
        var labelWidth = Math.Max(viewportWidth, textSize.Width + Dpi(18));
        var overflow = Math.Max(0, labelWidth - viewportWidth);
        var needsHorizontalScroll = overflow > 0;
        var contentHeight = PreviewLabelHeight();
        _previewContentRow.Height = contentHeight;
        _previewScrollBarRow.Height = needsHorizontalScroll ? SystemInformation.HorizontalScrollBarHeight : 0;
        _previewHScroll.Visible = needsHorizontalScroll;
        _previewHScroll.Enabled = needsHorizontalScroll;
        _previewHScroll.SmallChange = Math.Max(1, Dpi(24));
        _previewHScroll.LargeChange = viewportWidth;
        // With LargeChange equal to the viewport width, the highest reachable Value is Maximum −
        // LargeChange + 1 = overflow. For example, a 300 px viewport and a 450 px label give
        // overflow 150, Maximum 449 and a top Value of 150.
        _previewHScroll.Maximum = Math.Max(0, overflow + viewportWidth - 1);
        // Keeps the current scroll position when it is still valid after a resize, and resets it
        // to 0 when no scrolling is needed.
        var scrollValue = needsHorizontalScroll ? Math.Min(_previewHScroll.Value, overflow) : 0;
        if (_previewHScroll.Value != scrollValue)
            _previewHScroll.Value = scrollValue;

        // The outer row grows by the scroll bar's height only while the bar is visible.
        _previewRootRow.Height = PreviewRowHeight(contentHeight, needsHorizontalScroll);
        _previewLabel.Size = new Size(labelWidth, contentHeight);
        PositionPreview();
    }

    private void PositionPreview()
    {
        if (_previewLabel is null || _previewViewport is null || _previewHScroll is null)
            return;
        // Shifting the label left by the scroll value shows the part of the text that lies further
        // right.
        _previewLabel.Location = new System.Drawing.Point(-_previewHScroll.Value, 0);
    }

    /// <summary>
    /// Fixed sample values stand in for live data in the preview. Types not listed map to an empty
    /// string, which UpdatePreview filters out.
    /// </summary>
    private static string PreviewTextFor(FooterItemType type)
    {
        return type switch
        {
            FooterItemType.LineInfo => Lang.T("Footer.LineInfo", "1,234", "56,789"),
            FooterItemType.ColInfo => Lang.T("Footer.ColInfo", 42),
            FooterItemType.CharInfo => "U+0041  41",
            FooterItemType.Offset => Lang.T("Footer.OffsetInfo", "1A2B"),
            FooterItemType.Selection => Lang.T("Footer.SelectionCharsInfo", "12").TrimEnd(),
            FooterItemType.FileSize => "12.3 MB",
            FooterItemType.Encoding => "UTF-8 BOM",
            FooterItemType.LineEnding => "CRLF",
            _ => string.Empty
        };
    }

    private sealed class FooterItemRow
    {
        public FooterItemRow(FooterItemSetting item) => Item = item;
        public FooterItemSetting Item { get; }
        /// <summary>
        /// The display text is a localization key built from the enum member's name.
        /// </summary>
        public override string ToString() => Lang.T($"Footer.ItemName.{Item.Type}");
    }
}
