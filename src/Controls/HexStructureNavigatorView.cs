/*
 * A WinForms user control that shows a file's layout as a tree of fields built by
 * HexStructureAnalyzer for a chosen template, and asks its host to jump to and highlight byte
 * ranges. SetFile stores the path and calls RefreshStructure, which rebuilds the tree; the
 * template combo and reload button also call it. Each field node carries a FieldNodeTag, so
 * selecting or double-clicking it fills the detail box and raises JumpRequested with highlights
 * for the field, its field ancestors and its direct children. Field rows are owner-drawn as
 * coloured segments using the theme stored by ApplyTheme.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Drawing;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Linq;
using LargeFileViewer.Core.HexStructure;
using LargeFileViewer.Models;
using LargeFileViewer.Utils;
using Lang = LargeFileViewer.Utils.Lang;

namespace LargeFileViewer.Controls;

public sealed class HexStructureNavigatorView : UserControl
{
    private readonly Label _titleLabel;
    private readonly Label _columnHeaderLabel;
    private readonly Panel _columnHeaderSpacer;
    private readonly TableLayoutPanel _topPanel;
    private readonly ComboBox _templateCombo;
    private readonly Button _reloadButton;
    private readonly TreeView _tree;
    private readonly TextBox _detailBox;

    /// <summary>
    /// Path of the file to analyse; when it is null, blank or names no existing file,
    /// RefreshStructure shows only a placeholder node.
    /// </summary>
    private string? _currentFilePath;
    /// <summary>
    /// True only while RefreshStructure runs; the combo's SelectedIndexChanged handler checks it so
    /// that it does not start a nested rebuild.
    /// </summary>
    private bool _updatingUi;

    /// <summary>
    /// Raised with the offset and length to show plus the ranges to highlight; selecting a node
    /// without a field tag raises it with offset 0, length 1 and no ranges, which clears
    /// highlighting.
    /// </summary>
    public event EventHandler<HexFieldJumpEventArgs>? JumpRequested;

    /// <summary>
    /// Read later by Tree_DrawNode and the colour helpers, so each repaint uses the theme from the
    /// last ApplyTheme call.
    /// </summary>
    private ViewerTheme _theme = ViewerTheme.Light;

    public HexStructureNavigatorView()
    {
        Dock = DockStyle.Fill;
        Padding = new Padding(0);
        AutoScaleMode = AutoScaleMode.Font;

        // Column 0 takes the remaining width and column 1 sizes to its content; the fixed grow
        // style keeps the grid at exactly two rows and two columns.
        _topPanel = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 2,
            RowCount = 2,
            GrowStyle = TableLayoutPanelGrowStyle.FixedSize,
            Padding = new Padding(8, 8, 8, 6)
        };
        _topPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        _topPanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _topPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _topPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        _titleLabel = new Label
        {
            Text = Lang.T("HexStructure.TemplatesLabel"),
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            AutoSize = true,
            Font = new Font(SystemFonts.MessageBoxFont ?? Control.DefaultFont, FontStyle.Bold),
            Margin = new Padding(0, 0, 0, 4)
        };
        _topPanel.Controls.Add(_titleLabel, 0, 0);
        _topPanel.SetColumnSpan(_titleLabel, 2);

        // DropDownList prevents free text, so SelectedItem is always one of the TemplateComboItem
        // wrappers or null.
        _templateCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        DialogLayoutHelper.ConfigureInput(this, _templateCombo, true);
        foreach (var template in HexStructureAnalyzer.AvailableTemplates)
            _templateCombo.Items.Add(new TemplateComboItem(template));
        // Requires AvailableTemplates to hold at least one entry; with an empty list, setting
        // index 0 throws.
        _templateCombo.SelectedIndex = 0;
        _templateCombo.SelectedIndexChanged += (_, _) => { if (!_updatingUi) RefreshStructure(); };

        _reloadButton = new Button { Text = Lang.T("HexStructure.ReloadButton") };
        DialogLayoutHelper.ConfigureButton(this, _reloadButton, DialogLayoutHelper.SmallButtonWidth);
        _reloadButton.Click += (_, _) => RefreshStructure();

        var comboRow = DialogLayoutHelper.CreateInputPanel(this, _templateCombo, _reloadButton);
        _topPanel.Controls.Add(comboRow, 0, 1);
        _topPanel.SetColumnSpan(comboRow, 2);

        _columnHeaderLabel = new Label
        {
            Dock = DockStyle.Top,
            Height = 20,
            TextAlign = ContentAlignment.MiddleLeft,
            AutoSize = false,
            Padding = new Padding(8, 0, 8, 0),
            Text = Lang.T("HexStructure.ColumnHeader")
        };
        // Scaled from 3 logical pixels but never below 2, e.g. 3 at 96 DPI and 6 at 192 DPI.
        _columnHeaderSpacer = new Panel
        {
            Dock = DockStyle.Top,
            Height = Math.Max(2, this.LogicalToDeviceUnits(3))
        };

        _detailBox = new TextBox { Dock = DockStyle.Bottom, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Height = 66 };

        // OwnerDrawText lets the control draw lines and plus/minus glyphs while Tree_DrawNode
        // paints the text area of field rows.
        _tree = new RedrawTreeView
        {
            Dock = DockStyle.Fill,
            HideSelection = false,
            FullRowSelect = true,
            ShowRootLines = true,
            ShowLines = true,
            ShowPlusMinus = true,
            ShowNodeToolTips = true,
            BorderStyle = BorderStyle.FixedSingle,
            DrawMode = TreeViewDrawMode.OwnerDrawText
        };
        _tree.DrawNode += Tree_DrawNode;
        _tree.AfterSelect += (_, e) =>
        {
            // Nodes without a field tag are the template root and the no-file placeholder.
            if (e.Node?.Tag is not FieldNodeTag tag)
            {
                _detailBox.Text = string.Empty;
                // Клік по вузлу без tag: знімаємо підсвічування
                JumpRequested?.Invoke(this, new HexFieldJumpEventArgs(0, 1, Array.Empty<HexFieldHighlightRange>()));
                return;
            }

            UpdateDetail(tag.Field);

            // BuildJumpArgs returns null for zero-length (derived) fields, so those update the
            // detail box but raise no jump.
            var jumpArgs = BuildJumpArgs(e.Node);
            if (jumpArgs != null)
                JumpRequested?.Invoke(this, jumpArgs);
        };
        // Double-click raises the jump again because AfterSelect does not fire when an already
        // selected node is clicked.
        _tree.NodeMouseDoubleClick += (_, e) =>
        {
            if (e.Node?.Tag is FieldNodeTag)
            {
                var jumpArgs = BuildJumpArgs(e.Node);
                if (jumpArgs != null)
                    JumpRequested?.Invoke(this, jumpArgs);
            }
        };
        _tree.MouseDown += Tree_MouseDown;
        _tree.ContextMenuStrip = BuildTreeContextMenu();

        // WinForms docks controls in reverse order of addition, so the top panel docks first, then
        // the header label and spacer below it, then the detail box at the bottom, and the tree
        // fills what is left.
        Controls.Add(_tree);
        Controls.Add(_detailBox);
        Controls.Add(_columnHeaderSpacer);
        Controls.Add(_columnHeaderLabel);
        Controls.Add(_topPanel);

        // Gives every child its colours before the host applies its own theme.
        ApplyTheme(ViewerTheme.Light);
    }

    /// <summary>
    /// Always rebuilds, even when the same path is set again.
    /// </summary>
    public void SetFile(string? filePath)
    {
        _currentFilePath = filePath;
        RefreshStructure();
    }

    public void ApplyTheme(ViewerTheme theme)
    {
        _theme = theme;
        BackColor = theme.HexBackground;
        ForeColor = theme.HexAsciiColor;

        // BlendColor's third argument is the share of the first colour, so 0.82 means 82% header
        // colour and 18% hex background.
        var toolbarBg = BlendColor(theme.HeaderFooterBg, theme.HexBackground, 0.82);
        var controlBg = BlendColor(theme.RulerBg, theme.HexBackground, 0.74);
        var treeHeaderBg = BlendColor(theme.RulerBg, theme.HexBackground, 0.88);

        _topPanel.BackColor = toolbarBg;
        _titleLabel.BackColor = toolbarBg;
        _titleLabel.ForeColor = theme.HeaderFooterFg;

        _templateCombo.BackColor = controlBg;
        _templateCombo.ForeColor = theme.Foreground;
        _reloadButton.BackColor = controlBg;
        _reloadButton.ForeColor = theme.Foreground;

        _tree.BackColor = theme.HexBackground;
        _tree.ForeColor = theme.HexAsciiColor;
        // Tree lines reuse the offset colour at alpha 140.
        _tree.LineColor = Color.FromArgb(140, theme.HexOffsetColor.R, theme.HexOffsetColor.G, theme.HexOffsetColor.B);
        _columnHeaderLabel.BackColor = treeHeaderBg;
        _columnHeaderLabel.ForeColor = theme.LineNumberFg;
        _columnHeaderSpacer.BackColor = treeHeaderBg;
        // Alpha is forced to 255 because a TextBox rejects a transparent background colour.
        _detailBox.BackColor = Color.FromArgb(255, theme.HexBackground.R, theme.HexBackground.G, theme.HexBackground.B);
        _detailBox.ForeColor = theme.HexAsciiColor;
        // Owner-drawn rows read _theme only while painting, so the tree must be repainted to pick
        // up the new colours.
        _tree.Invalidate();
    }

    /// <summary>
    /// Clears and rebuilds the whole tree; selection and expansion state are not kept.
    /// </summary>
    public void RefreshStructure()
    {
        _updatingUi = true;
        try
        {
            // BeginUpdate is paired with EndUpdate in the finally block, so painting resumes even
            // after the early return or an exception from Analyze.
            _tree.BeginUpdate();
            _tree.Nodes.Clear();
            _detailBox.Text = string.Empty;

            if (string.IsNullOrWhiteSpace(_currentFilePath) || !File.Exists(_currentFilePath))
            {
                _tree.Nodes.Add(new TreeNode(Lang.T("HexStructure.NoFile")));
                return;
            }

            var template = SelectedTemplate;

            // Any exception from Analyze leaves the tree empty once the finally block has run.
            var result = HexStructureAnalyzer.Analyze(_currentFilePath, template);
            var root = new TreeNode(result.TemplateDisplayName);
            foreach (var field in result.Fields)
                root.Nodes.Add(BuildNode(field, depth: 0));

            _tree.Nodes.Add(root);
            // Only the root is expanded; field nodes start collapsed.
            root.Expand();
        }
        finally
        {
            _tree.EndUpdate();
            _updatingUi = false;
        }
    }

    /// <summary>
    /// Falls back to the Auto template when the combo has no selection.
    /// </summary>
    private HexStructureTemplate SelectedTemplate
        => (_templateCombo.SelectedItem as TemplateComboItem)?.Template
           ?? HexStructureTemplate.Auto;

    /// <summary>
    /// Recursively builds one node per field, passing depth + 1 to children; top-level fields get
    /// depth 0. Node text serves default drawing and the tooltip, while field rows are painted from
    /// the tag, e.g. text "Header  0x0 - 0x1FF (512)  = value".
    /// </summary>
    private TreeNode BuildNode(HexStructureField field, int depth)
    {
        var name = string.IsNullOrWhiteSpace(field.Name) ? Lang.T("HexStructure.UnnamedField") : field.Name;
        var range = BuildRangeText(field);
        var valueText = BuildValueText(field);
        var text = string.IsNullOrWhiteSpace(valueText)
            ? name + "  " + range
            : $"{name}  {range}  = {valueText}";

        // The tooltip shows name, range and value on separate lines, omitting the value line when
        // it is blank.
        var node = new TreeNode(text) { Tag = new FieldNodeTag(field, depth) , ToolTipText = string.IsNullOrWhiteSpace(valueText) ? name + Environment.NewLine + range : $"{name}{Environment.NewLine}{range}{Environment.NewLine}{valueText}"};
        foreach (var child in field.Children)
            node.Nodes.Add(BuildNode(child, depth + 1));

        return node;
    }

    /// <summary>
    /// Labels are fixed English strings; a field with Length 0 or less shows "- (derived value)" in
    /// place of range, offset and length, and the sector, value and description lines appear only
    /// when non-blank.
    /// </summary>
    private void UpdateDetail(HexStructureField field)
    {
        var range = BuildRangeText(field);
        var sectorRange = BuildSectorRangeText(field);
        var hasRange = field.Length > 0;

        _detailBox.Text =
            "Name: " + field.Name + Environment.NewLine +
            (hasRange
                ? $"Range: {range}{Environment.NewLine}Offset: 0x{field.Offset:X} ({field.Offset:N0}){Environment.NewLine}Length: {field.Length:N0}{Environment.NewLine}"
                : "Range: - (derived value)" + Environment.NewLine) +
            (string.IsNullOrWhiteSpace(sectorRange) ? "" : "Sector: " + sectorRange + Environment.NewLine) +
            (string.IsNullOrWhiteSpace(field.Value) ? "" : "Value: " + field.Value + Environment.NewLine) +
            (string.IsNullOrWhiteSpace(field.Description) ? "" : "Description: " + field.Description + Environment.NewLine);
    }

    /// <summary>
    /// Selecting the node under a right-click makes the context menu act on the clicked row, not on
    /// the previous selection.
    /// </summary>
    private void Tree_MouseDown(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Right)
            return;

        var node = _tree.GetNodeAt(e.Location);
        if (node is not null)
            _tree.SelectedNode = node;
    }

    /// <summary>
    /// Every item works on the selected node, and Opening enables them before each display.
    /// </summary>
    private ContextMenuStrip BuildTreeContextMenu()
    {
        var menu = new ContextMenuStrip();
        var copyNameMI  = new ToolStripMenuItem(Lang.T("HexStructure.CopyName"));
        var copyValueMI = new ToolStripMenuItem(Lang.T("HexStructure.CopyValue"));
        var copyRowMI   = new ToolStripMenuItem(Lang.T("HexStructure.CopyRow"));

        copyNameMI.Click += (_, _) =>
        {
            if (_tree.SelectedNode?.Tag is FieldNodeTag t) SetClipboard(t.Field.Name);
        };
        copyValueMI.Click += (_, _) =>
        {
            if (_tree.SelectedNode?.Tag is FieldNodeTag t) SetClipboard(t.Field.Value);
        };
        copyRowMI.Click += (_, _) =>
        {
            if (_tree.SelectedNode?.Tag is FieldNodeTag t)
            {
                var name  = string.IsNullOrWhiteSpace(t.Field.Name) ? Lang.T("HexStructure.UnnamedField") : t.Field.Name;
                var range = BuildRangeText(t.Field);
                var val   = BuildValueText(t.Field);
                // Row copy is tab-separated, with the value column left out when blank, e.g.
                // "Header\t0x0 - 0x1FF (512)".
                SetClipboard(string.IsNullOrWhiteSpace(val) ? $"{name}\t{range}" : $"{name}\t{range}\t{val}");
            }
        };

        // Copy Value also requires a non-blank value; all three items are disabled for the root
        // and placeholder nodes.
        menu.Opening += (_, _) =>
        {
            bool hasField = _tree.SelectedNode?.Tag is FieldNodeTag;
            bool hasValue = hasField && !string.IsNullOrWhiteSpace(
                                (_tree.SelectedNode!.Tag as FieldNodeTag)!.Field.Value);
            copyNameMI.Enabled  = hasField;
            copyValueMI.Enabled = hasValue;
            copyRowMI.Enabled   = hasField;
        };

        menu.Items.Add(copyNameMI);
        menu.Items.Add(copyValueMI);
        menu.Items.Add(copyRowMI);
        return menu;
    }

    /// <summary>
    /// Any exception from Clipboard.SetText is ignored, so a failed copy does nothing.
    /// </summary>
    private static void SetClipboard(string text)
    {
        try { Clipboard.SetText(text); } catch { /* буфер зайнятий іншим процесом */ }
    }

    /// <summary>
    /// Non-field nodes use default drawing; field rows are painted by hand inside a saved and
    /// restored graphics state.
    /// </summary>
    private void Tree_DrawNode(object? sender, DrawTreeNodeEventArgs e)
    {
        if (e.Node?.Tag is not FieldNodeTag tag)
        {
            e.DrawDefault = true;
            return;
        }

        // Nothing is drawn for rows above the client area or not currently visible.
        if (e.Bounds.Y < 0 || e.Node.IsVisible == false)
            return;

        var selected = (e.State & TreeNodeStates.Selected) != 0;
        // A selected row uses 90% selection colour blended over the hex background, and its text
        // colour comes from GetReadableTextColor.
        var rowColor = selected
            ? BlendColor(_theme.SelectionBg, _theme.HexBackground, 0.90)
            : _tree.BackColor;
        var baseFg = selected
            ? GetReadableTextColor(rowColor, _theme.Foreground)
            : _tree.ForeColor;

        var field = tag.Field;
        var name = string.IsNullOrWhiteSpace(field.Name) ? Lang.T("HexStructure.UnnamedField") : field.Name;
        var range = BuildRangeText(field);
        var value = BuildValueText(field);
        var baseLeft = e.Bounds.Left;
        var top = e.Node.Bounds.Top;
        var height = e.Node.Bounds.Height;
        // Spans from the node's left edge to the client's right edge so the background fills the
        // rest of the row; width is at least 1.
        var draw = new Rectangle(Math.Max(0, e.Bounds.Left),
            top,
            Math.Max(1, _tree.ClientSize.Width - Math.Max(0, e.Bounds.Left)),
            height);
        var graphicsState = e.Graphics.Save();
        try
        {
            // Clipping to the row keeps the swatch and long text from painting into neighbouring
            // rows.
            e.Graphics.SetClip(draw);

            using (var bg = new SolidBrush(rowColor))
                e.Graphics.FillRectangle(bg, draw);

            // Swatch side is row height minus 8, clamped to 6..10: an 18-pixel row gives 10 and a
            // 12-pixel row gives 6.
            var swatchSize = Math.Max(6, Math.Min(10, height - 8));
            var swatchLeft = baseLeft + 2;
            // Centres the swatch vertically with at least 1 pixel above it: height 18 and size 10
            // give top + 4.
            var swatchTop = top + Math.Max(1, (height - swatchSize) / 2);
            // The swatch is skipped when it would lie fully outside the client area horizontally.
            if (swatchLeft + swatchSize >= 0 && swatchLeft < _tree.ClientSize.Width)
            {
                using var accent = new SolidBrush(GetFieldAccentColor(field));
                e.Graphics.FillRectangle(accent, new Rectangle(swatchLeft, swatchTop, swatchSize, swatchSize));

                using var border = new Pen(BlendColor(_theme.HexBackground, _theme.Foreground, 0.45));
                e.Graphics.DrawRectangle(border, new Rectangle(swatchLeft, swatchTop, swatchSize, swatchSize));
            }

            // Text starts 8 pixels past where the swatch begins, which leaves a gap after it.
            var textLeft = baseLeft + swatchSize + 8;
            var nameColor = selected ? baseFg : GetFieldNameColor(field, tag.Depth);
            var contrastBase = GetContrastBase();
            var rangeColor = selected ? baseFg : BlendColor(contrastBase, _theme.HexOffsetColor, 0.68);
            var valueColor = selected ? baseFg : BlendColor(contrastBase, _theme.HexAsciiColor, 0.68);

            var right = draw.Right - 2;
            var cursor = textLeft;

            // Draws one segment at the running cursor and advances it by the measured width, so
            // name, range and value sit side by side in their own colours.
            void DrawSegment(string text, Color color)
            {
                if (string.IsNullOrEmpty(text))
                    return;

                // Measured with the same flags used for drawing, so the advance matches the
                // rendered width.
                var segSize = TextRenderer.MeasureText(e.Graphics, text, _tree.Font,
                    new Size(int.MaxValue, int.MaxValue),
                    TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                var segRect = new Rectangle(cursor, top, Math.Max(1, segSize.Width), height);
                // Segments outside the row are not drawn, but the cursor still advances past them.
                if (segRect.Right >= draw.Left && segRect.Left <= right)
                {
                    TextRenderer.DrawText(e.Graphics, text, _tree.Font, segRect, color,
                        TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                }
                cursor += Math.Max(1, segSize.Width);
            }

            var nameSegment = name;
            var rangeSegment = "  " + range;
            // Segments are separated by two spaces; unlike the node text, no "=" is drawn before
            // the value.
            var valueSegment = string.IsNullOrWhiteSpace(value) ? string.Empty : "  " + value;

            DrawSegment(nameSegment, nameColor);
            DrawSegment(rangeSegment, rangeColor);
            DrawSegment(valueSegment, valueColor);

            if ((e.State & TreeNodeStates.Focused) != 0)
                ControlPaint.DrawFocusRectangle(e.Graphics, draw, baseFg, rowColor);
        }
        finally
        {
            e.Graphics.Restore(graphicsState);
        }
    }

    /// <summary>
    /// The end shown is inclusive: offset 0x1BE and length 64 give "0x1BE - 0x1FD (64)". Fields
    /// with length 0 or less show "-".
    /// </summary>
    private string BuildRangeText(HexStructureField field)
    {
        if (field.Length <= 0)
            return "-";

        long end = field.Offset + field.Length - 1;
        return $"0x{field.Offset:X} - 0x{end:X} ({field.Length:N0})";
    }

    /// <summary>
    /// Maps the byte range to 512-byte sector numbers: offset 1024 with length 512 gives "LBA 2",
    /// offset 510 with length 4 gives "LBA 0 - 1", and a range lying wholly in sector 0 gives an
    /// empty string.
    /// </summary>
    private static string BuildSectorRangeText(HexStructureField field)
    {
        if (field.Length <= 0)
            return string.Empty;

        const long SectorSize = 512;
        long start = field.Offset / SectorSize;
        long end = (field.Offset + field.Length - 1) / SectorSize;

        if (start == 0 && end == 0)
            return string.Empty;

        return start == end ? $"LBA {start:N0}" : $"LBA {start:N0} - {end:N0}";
    }

    private static string BuildValueText(HexStructureField field)
    {
        if (string.IsNullOrWhiteSpace(field.Value))
            return string.Empty;

        return field.Value.Trim();
    }

    /// <summary>
    /// Builds highlights for the field (alpha 108), its direct children (alpha 78) and its field
    /// ancestors (alpha 38). Entries with the same offset and length are merged and keep the higher
    /// alpha, so a child covering exactly the parent's range stays at 108.
    /// </summary>
    private HexFieldJumpEventArgs? BuildJumpArgs(TreeNode node)
    {
        if (node.Tag is not FieldNodeTag tag)
            return null;

        var field = tag.Field;
        if (field.Length <= 0)
            return null;

        var byRange = new Dictionary<(long Offset, int Length), HexFieldHighlightRange>();

        void AddOrMerge(HexFieldHighlightRange range)
        {
            // Zero-length ranges, such as derived children or ancestors, are not highlighted.
            if (range.Length <= 0)
                return;

            var key = (range.Offset, range.Length);
            if (byRange.TryGetValue(key, out var existing))
            {
                if (range.Color.A > existing.Color.A)
                    byRange[key] = range;
                return;
            }

            byRange[key] = range;
        }

        AddOrMerge(new HexFieldHighlightRange(field.Offset, field.Length, Color.FromArgb(108, GetFieldAccentColor(field))));

        // Walks up until it reaches a node without a field tag, which is the template root.
        for (var cur = node.Parent; cur?.Tag is FieldNodeTag parentTag; cur = cur.Parent)
            AddOrMerge(new HexFieldHighlightRange(parentTag.Field.Offset, parentTag.Field.Length, Color.FromArgb(38, GetFieldAccentColor(parentTag.Field))));

        // Only direct children are added; grandchildren are not highlighted.
        foreach (var child in node.Nodes.OfType<TreeNode>())
        {
            if (child.Tag is not FieldNodeTag childTag)
                continue;

            AddOrMerge(new HexFieldHighlightRange(
                childTag.Field.Offset,
                childTag.Field.Length,
                Color.FromArgb(78, GetFieldAccentColor(childTag.Field))));
        }

        var highlights = new List<HexFieldHighlightRange>(byRange.Values);
        return new HexFieldJumpEventArgs(field.Offset, Math.Max(1, field.Length), highlights);
    }

    /// <summary>
    /// The accent share drops by 0.03 per level with a floor of 0.6: depth 0 gives 0.85, depth 5
    /// gives 0.70, and depth 9 or more gives 0.6.
    /// </summary>
    private Color GetFieldNameColor(HexStructureField field, int depth)
    {
        var accent = GetFieldAccentColor(field);
        var baseText = GetContrastBase();
        var accentWeight = Math.Max(0.6, 0.85 - depth * 0.03);
        return BlendColor(baseText, accent, accentWeight);
    }

    /// <summary>
    /// Uses the 0.299/0.587/0.114 luma weights on the hex background: a light background yields
    /// near-black text and a dark one near-white.
    /// </summary>
    private Color GetContrastBase()
    {
        var luminance = (_theme.HexBackground.R * 0.299 + _theme.HexBackground.G * 0.587 + _theme.HexBackground.B * 0.114) / 255.0;
        return luminance > 0.5
            ? Color.FromArgb(15, 15, 15)
            : Color.FromArgb(240, 240, 240);
    }

    /// <summary>
    /// Matches keywords in the lower-cased name in a fixed order, first match wins: "Partition
    /// Table" gets the partition green, not the table blue. Names with no keyword get a grey-blue.
    /// </summary>
    private static Color GetFieldAccentColor(HexStructureField field)
    {
        var lower = field.Name.ToLowerInvariant();
        if (lower.Contains("header")) return Color.FromArgb(220, 146, 58);
        if (lower.Contains("partition")) return Color.FromArgb(66, 156, 114);
        if (lower.Contains("table")) return Color.FromArgb(80, 132, 198);
        if (lower.Contains("signature")) return Color.FromArgb(185, 92, 58);
        if (lower.Contains("crc")) return Color.FromArgb(140, 96, 196);
        return Color.FromArgb(110, 122, 140);
    }

    /// <summary>
    /// The ratio is clamped to 0..1, each channel is rounded, and the result is always fully
    /// opaque, whatever the inputs' alpha.
    /// </summary>
    private static Color BlendColor(Color front, Color back, double frontRatio)
    {
        frontRatio = Math.Max(0, Math.Min(1, frontRatio));
        var backRatio = 1.0 - frontRatio;
        var r = (int)Math.Round(front.R * frontRatio + back.R * backRatio);
        var g = (int)Math.Round(front.G * frontRatio + back.G * backRatio);
        var b = (int)Math.Round(front.B * frontRatio + back.B * backRatio);
        return Color.FromArgb(255, r, g, b);
    }

    /// <summary>
    /// Backgrounds with luma below 128 on the 0..255 scale get white text; otherwise a fallback
    /// with HSL brightness below 0.25 is replaced by pure black.
    /// </summary>
    private static Color GetReadableTextColor(Color background, Color fallback)
    {
        var luminance = background.R * 0.299 + background.G * 0.587 + background.B * 0.114;
        var darkMode = luminance < 128;
        if (darkMode)
            return Color.White;

        return fallback.GetBrightness() < 0.25 ? Color.Black : fallback;
    }

    /// <summary>
    /// Combo entry whose ToString supplies the template's display name for the list.
    /// </summary>
    private sealed class TemplateComboItem
    {
        public TemplateComboItem(HexStructureTemplate template)
        {
            Template = template;
        }

        public HexStructureTemplate Template { get; }

        public override string ToString()
            => HexStructureAnalyzer.GetTemplateDisplayName(Template);
    }

    /// <summary>
    /// Double-buffered tree that repaints itself after scroll messages.
    /// </summary>
    private sealed class RedrawTreeView : TreeView
    {
        private const int WM_HSCROLL = 0x0114;
        private const int WM_VSCROLL = 0x0115;

        public RedrawTreeView()
        {
            DoubleBuffered = true;
        }

        protected override void WndProc(ref Message m)
        {
            // The base handler runs first so the scroll has already happened when the invalidation
            // is queued.
            base.WndProc(ref m);

            // TreeView не перемальовується коректно при прокрутці
            if (m.Msg == WM_HSCROLL || m.Msg == WM_VSCROLL)
                Invalidate();
        }
    }

    /// <summary>
    /// Attached to each field node; Depth is the nesting level that GetFieldNameColor uses to fade
    /// the accent.
    /// </summary>
    private sealed class FieldNodeTag
    {
        public FieldNodeTag(HexStructureField field, int depth)
        {
            Field = field;
            Depth = depth;
        }

        public HexStructureField Field { get; }
        public int Depth { get; }
    }

}
