/*
 * Edits a private copy of toolbar item settings: users reorder items, toggle their visibility, and
 * add or remove separators. A live preview of the resulting toolbar sits above the list. The
 * constructor copies the incoming items and builds a group box holding a ToolStrip inside a
 * clipping panel with a separate horizontal scrollbar. Below that it builds an owner-drawn list
 * box and a column of side buttons. Every edit changes _workItems and then calls ReloadList or
 * ToggleVisible, which call RebuildPreview. RebuildPreview recreates the strip items, and
 * ResizePreviewStrip then resizes the layout rows and scrollbar to fit them. GetItems hands out
 * fresh copies of the edited list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using LargeFileViewer.Models;
using LargeFileViewer.Utils;

namespace LargeFileViewer.Controls
{
    /// <summary>
    /// Embeddable toolbar customization panel.
    /// Preview row: banner at top (always visible); horizontal scroll appears only when the full strip does not fit.
    /// </summary>
    public sealed class ToolbarItemsEditorControl : UserControl
    {
        /// <summary>
        /// Read only by RebuildPreview, for WrapMode and WrapColumn, so the wrap controls in the
        /// preview match the current settings.
        /// </summary>
        private readonly AppSettings _settings;
        /// <summary>
        /// Working list edited by every button and click. Each list box row wraps one of these same
        /// objects, so flipping Visible here shows up on repaint without rebuilding the rows.
        /// </summary>
        private readonly List<ToolbarItemSetting> _workItems;
        private readonly ListBox _list;
        private readonly ToolStrip _previewStrip;
        /// <summary>
        /// Clips the preview strip. Scrolling is done by moving the strip left by the scrollbar
        /// value rather than by panel AutoScroll.
        /// </summary>
        private readonly Panel _previewScroll;
        private readonly HScrollBar _previewHScroll;
        /// <summary>
        /// The three row styles are kept as fields so ResizePreviewStrip can change their heights
        /// whenever the preview content changes.
        /// </summary>
        private readonly RowStyle _previewRootRow;
        private readonly RowStyle _previewContentRow;
        private readonly RowStyle _previewScrollBarRow;
        private readonly int _iconSize;

        public ToolbarItemsEditorControl(IEnumerable<ToolbarItemSetting> items, AppSettings settings)
        {
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            // Copies each setting, so edits never touch the caller's objects until GetItems is
            // read. Because the copy goes through LINQ, a null items sequence throws
            // ArgumentNullException.
            _workItems = items.Select(i => new ToolbarItemSetting { Type = i.Type, Visible = i.Visible }).ToList();
            // Icon edge in pixels, scaled by DPI but never below 16; at 144 DPI Dpi(16) gives 24.
            _iconSize = Math.Max(16, Dpi(16));

            AutoScaleMode = AutoScaleMode.Font;
            Padding = Padding.Empty;

            var root = new System.Windows.Forms.TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            // Starting height assumes the default strip height and no scrollbar;
            // ResizePreviewStrip replaces it once items exist.
            _previewRootRow = new RowStyle(SizeType.Absolute, PreviewRowHeight(PreviewStripHeight(), needsHorizontalScroll: false));
            root.RowStyles.Add(_previewRootRow);
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            var previewBanner = new GroupBox
            {
                Text = Lang.T("Settings.Toolbar.Preview"),
                Dock = DockStyle.Fill,
                Padding = new Padding(Dpi(8), PreviewTopPadding(), Dpi(8), Dpi(4)),
                Margin = new Padding(0, 0, 0, Dpi(6))
            };

            // AutoSize and Stretch are off so the strip keeps the size ResizePreviewStrip assigns.
            // CanOverflow is off so every item stays on the strip, which keeps its width
            // measurable instead of spilling into an overflow menu.
            _previewStrip = new ToolStrip
            {
                Dock = DockStyle.None,
                GripStyle = ToolStripGripStyle.Hidden,
                ImageScalingSize = new Size(_iconSize, _iconSize),
                AutoSize = false,
                Stretch = false,
                CanOverflow = false,
                Location = new Point(0, 0)
            };

            var previewHost = new System.Windows.Forms.TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            previewHost.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            _previewContentRow = new RowStyle(SizeType.Absolute, PreviewStripHeight());
            // The scrollbar row starts collapsed and only gets the system scrollbar height when
            // the content is wider than the viewport.
            _previewScrollBarRow = new RowStyle(SizeType.Absolute, 0f);
            previewHost.RowStyles.Add(_previewContentRow);
            previewHost.RowStyles.Add(_previewScrollBarRow);

            _previewScroll = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = false,
                BackColor = SystemColors.Control
            };

            _previewHScroll = new HScrollBar
            {
                Dock = DockStyle.Fill,
                Visible = false,
                Minimum = 0
            };
            // Both events move the strip, so dragging the thumb and setting Value in code both
            // update its position.
            _previewHScroll.Scroll += (_, _) => PositionPreviewStrip();
            _previewHScroll.ValueChanged += (_, _) => PositionPreviewStrip();
            _previewScroll.Controls.Add(_previewStrip);
            // A resized viewport changes whether scrolling is needed, so the whole strip sizing is
            // recomputed.
            _previewScroll.SizeChanged += (_, _) => ResizePreviewStrip();

            previewHost.Controls.Add(_previewScroll, 0, 0);
            previewHost.Controls.Add(_previewHScroll, 0, 1);
            previewBanner.Controls.Add(previewHost);

            _list = new ListBox
            {
                Dock = DockStyle.Fill,
                DrawMode = DrawMode.OwnerDrawFixed,
                IntegralHeight = false,
                BorderStyle = BorderStyle.FixedSingle,
                HorizontalScrollbar = false,
                Margin = Padding.Empty
            };
            // Rows are tall enough for the icon or the text, whichever is larger (see RowHeight).
            _list.ItemHeight = RowHeight;
            _list.DrawItem += DrawToolbarItem;
            // A click selects the row under the pointer. Clicks on empty space below the last row
            // return early because the index is out of range.
            _list.MouseDown += (_, e) =>
            {
                int idx = _list.IndexFromPoint(e.Location);
                if (idx < 0 || idx >= _workItems.Count) return;
                _list.SelectedIndex = idx;
                // The leftmost Dpi(34) pixels cover the check box drawn at Dpi(5) in
                // DrawToolbarItem, so a click there also toggles visibility.
                if (e.X <= Dpi(34)) ToggleVisible(idx);
            };
            _list.KeyDown += (_, e) =>
            {
                // Space toggles the selected row; Handled stops the key from being processed
                // further.
                if (e.KeyCode == Keys.Space && _list.SelectedIndex >= 0)
                {
                    ToggleVisible(_list.SelectedIndex);
                    e.Handled = true;
                }
            };

            var btnUp = MakeSideButton(Lang.T("Common.MoveUp"));
            var btnDown = MakeSideButton(Lang.T("Common.MoveDown"));
            var btnAdd = MakeSideButton(Lang.T("Settings.Toolbar.AddSeparator"));
            var btnDelete = MakeSideButton(Lang.T("Settings.Toolbar.DeleteSeparator"));
            var btnReset = MakeSideButton(Lang.T("Settings.ExtPreset.Reset"));
            btnUp.Click += (_, _) => MoveSelected(-1);
            btnDown.Click += (_, _) => MoveSelected(1);
            btnAdd.Click += (_, _) => AddSeparator();
            btnDelete.Click += (_, _) => DeleteSelectedSeparator();
            btnReset.Click += (_, _) =>
            {
                // Reset replaces the working list with copies of the defaults. ReloadList is
                // called without an index, so the first row becomes selected.
                _workItems.Clear();
                _workItems.AddRange(AppSettings.DefaultToolbarItems().Select(i => new ToolbarItemSetting
                {
                    Type = i.Type,
                    Visible = i.Visible
                }));
                ReloadList();
            };

            var content = new System.Windows.Forms.TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            // The side button column has a fixed DPI-scaled width, and the list takes all
            // remaining width.
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Dpi(146)));
            content.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            var side = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                Padding = new Padding(Dpi(10), 0, 0, 0),
                Margin = Padding.Empty
            };
            side.Controls.AddRange(new Control[] { btnUp, btnDown, btnAdd, btnDelete, btnReset });
            content.Controls.Add(_list, 0, 0);
            content.Controls.Add(side, 1, 0);

            root.Controls.Add(previewBanner, 0, 0);
            root.Controls.Add(content, 0, 1);
            Controls.Add(root);
            // First fill of the list, which also builds the initial preview.
            ReloadList();
        }

        /// <summary>
        /// Returns new objects, so callers can change the result without affecting the editor's
        /// working list.
        /// </summary>
        public List<ToolbarItemSetting> GetItems() =>
            _workItems.Select(i => new ToolbarItemSetting { Type = i.Type, Visible = i.Visible }).ToList();

        /// <summary>
        /// Row height depends on Font.Height, so it must be recomputed when the font changes. The
        /// null check covers font changes raised before the constructor has created the list.
        /// </summary>
        protected override void OnFontChanged(EventArgs e)
        {
            base.OnFontChanged(e);
            if (_list != null)
                _list.ItemHeight = RowHeight;
        }

        /// <summary>
        /// For example, at 96 DPI with a font height of 15 and a 16 px icon: max(15 + 6, 16 + 6) =
        /// 22.
        /// </summary>
        private int RowHeight => Math.Max(Font.Height + Dpi(6), _iconSize + Dpi(6));

        /// <summary>
        /// Scales a 96-DPI design value to the control's DPI, rounded; at 120 DPI, 16 becomes 20.
        /// </summary>
        private int Dpi(int value) => (int)Math.Round(value * (this.DeviceDpi / 96f));

        private int PreviewTopPadding() => Dpi(4);

        /// <summary>
        /// At 96 DPI with font height 15: max(28, 25) = 28, so the minimum usually wins for normal
        /// fonts.
        /// </summary>
        private int PreviewStripHeight() => Math.Max(Dpi(28), Font.Height + Dpi(10));

        /// <summary>
        /// Total preview row height: the font height plus 6 and Dpi(8) leave room for the group box
        /// caption and padding, then the content and optional scrollbar are added. The floor is
        /// Dpi(56). Font 15 and content 28 give 57 without a scrollbar, and 74 with a 17 px
        /// scrollbar.
        /// </summary>
        private int PreviewRowHeight(int contentHeight, bool needsHorizontalScroll)
        {
            int scroll = needsHorizontalScroll ? SystemInformation.HorizontalScrollBarHeight : 0;
            return Math.Max(Dpi(56), Font.Height + 6 + Dpi(8) + contentHeight + scroll);
        }

        private Button MakeSideButton(string text)
        {
            var btn = new Button { Text = text };
            // Button sizing and margins are left to the shared dialog helper so every side button
            // looks alike.
            DialogLayoutHelper.ConfigureStackButton(this, btn, 124);
            return btn;
        }

        /// <summary>
        /// Recreates every row from _workItems, then selects the requested index clamped into
        /// range. A negative index selects the first row; asking for 9 with 5 rows selects 4. With
        /// no rows, nothing is selected. The preview is always rebuilt afterward.
        /// </summary>
        private void ReloadList(int selectedIndex = -1)
        {
            _list.BeginUpdate();
            try
            {
                _list.Items.Clear();
                foreach (var item in _workItems)
                    _list.Items.Add(new ToolbarItemRow(item));
                if (_list.Items.Count > 0)
                    _list.SelectedIndex = Math.Max(0, Math.Min(selectedIndex < 0 ? 0 : selectedIndex, _list.Items.Count - 1));
            }
            finally
            {
                _list.EndUpdate();
            }

            RebuildPreview();
        }

        /// <summary>
        /// Flips one item's visibility and repaints only that row, since the row already references
        /// the changed object, then rebuilds the preview.
        /// </summary>
        private void ToggleVisible(int index)
        {
            if (index < 0 || index >= _workItems.Count) return;
            _workItems[index].Visible = !_workItems[index].Visible;
            _list.Invalidate(_list.GetItemRectangle(index));
            RebuildPreview();
        }

        /// <summary>
        /// Swaps the selected item with its neighbour in direction delta (-1 up, +1 down). It does
        /// nothing with no selection or at either end; for example, moving the first item up gives
        /// next = -1. The moved item stays selected.
        /// </summary>
        private void MoveSelected(int delta)
        {
            int idx = _list.SelectedIndex;
            int next = idx + delta;
            if (idx < 0 || next < 0 || next >= _workItems.Count) return;
            var tmp = _workItems[idx];
            _workItems[idx] = _workItems[next];
            _workItems[next] = tmp;
            ReloadList(next);
        }

        /// <summary>
        /// Inserts a visible separator just after the selected row, or at the end when nothing is
        /// selected, and selects the new separator.
        /// </summary>
        private void AddSeparator()
        {
            int idx = _list.SelectedIndex;
            int insertAt = idx < 0 ? _workItems.Count : Math.Min(idx + 1, _workItems.Count);
            _workItems.Insert(insertAt, new ToolbarItemSetting
            {
                Type = ToolbarItemType.Separator,
                Visible = true
            });
            ReloadList(insertAt);
        }

        /// <summary>
        /// Only separators can be deleted; other item types can only be hidden, so the set of item
        /// types is kept.
        /// </summary>
        private void DeleteSelectedSeparator()
        {
            int idx = _list.SelectedIndex;
            if (idx < 0 || idx >= _workItems.Count) return;
            if (_workItems[idx].Type != ToolbarItemType.Separator) return;
            _workItems.RemoveAt(idx);
            // Selection stays at the same position, or falls back to the new last row when the
            // last item was removed.
            ReloadList(Math.Min(idx, _workItems.Count - 1));
        }

        /// <summary>
        /// Paints one row in order: background, visibility check box, then either a separator line
        /// with its label or an icon with its name, and finally the focus rectangle.
        /// </summary>
        private void DrawToolbarItem(object? sender, DrawItemEventArgs e)
        {
            if (e.Index < 0 || e.Index >= _list.Items.Count) return;
            var row = (ToolbarItemRow)_list.Items[e.Index];
            var item = row.Item;
            bool selected = (e.State & DrawItemState.Selected) != 0;

            using (var back = new SolidBrush(selected ? SystemColors.Highlight : SystemColors.Window))
                e.Graphics.FillRectangle(back, e.Bounds);

            // The check box is at least 14 px and is vertically centred in the row.
            int checkSize = Math.Max(14, Dpi(14));
            var check = new Rectangle(
                e.Bounds.Left + Dpi(5),
                e.Bounds.Top + Math.Max(0, (e.Bounds.Height - checkSize) / 2),
                checkSize,
                checkSize);
            ControlPaint.DrawCheckBox(e.Graphics, check, item.Visible ? ButtonState.Checked : ButtonState.Normal);

            // Content starts after the check box column at Dpi(28); the mouse hit area in the
            // constructor extends a little past the box itself.
            int x = e.Bounds.Left + Dpi(28);
            var textColor = selected
                ? SystemColors.HighlightText
                : item.Type == ToolbarItemType.Separator
                    ? SystemColors.GrayText
                    : SystemColors.ControlText;

            // A separator row draws a short horizontal rule followed by the greyed label. The text
            // rectangle uses the measured height so it can be centred manually with NoPadding.
            if (item.Type == ToolbarItemType.Separator)
            {
                string text = ToolbarItemSetting.GetDisplayName(item.Type);
                var textSize = TextRenderer.MeasureText(e.Graphics, text, Font, Size.Empty,
                    TextFormatFlags.NoPadding | TextFormatFlags.SingleLine);
                int textY = e.Bounds.Top + Math.Max(0, (e.Bounds.Height - textSize.Height) / 2);
                int midY = e.Bounds.Top + e.Bounds.Height / 2;
                using var pen = new Pen(SystemColors.ControlDark);
                e.Graphics.DrawLine(pen, x, midY, x + Dpi(20), midY);
                TextRenderer.DrawText(e.Graphics, text, Font,
                    new Rectangle(x + Dpi(24), textY, e.Bounds.Width - x - Dpi(32), textSize.Height),
                    textColor,
                    TextFormatFlags.Left | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
            }
            else
            {
                // The slot may be wider than the icon when fallback text stands in for the image,
                // and the name text is placed after whatever width the slot takes.
                int iconSlot = GetListIconSlotWidth(item.Type);
                var iconRect = new Rectangle(x, e.Bounds.Top + Math.Max(0, (e.Bounds.Height - _iconSize) / 2), iconSlot, _iconSize);
                DrawItemIcon(e.Graphics, item.Type, iconRect, textColor);

                int textLeft = iconRect.Right + Dpi(8);
                var nameRect = new Rectangle(textLeft, e.Bounds.Top, e.Bounds.Right - textLeft - Dpi(6), e.Bounds.Height);
                TextRenderer.DrawText(e.Graphics, ToolbarItemSetting.GetDisplayName(item.Type), Font,
                    nameRect, textColor,
                    TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
            }

            if ((e.State & DrawItemState.Focus) != 0)
                e.DrawFocusRectangle();
        }

        /// <summary>
        /// Draws the item's image centred horizontally in the slot. Without an image it draws the
        /// fallback text centred in the slot, and draws nothing when that text is blank.
        /// </summary>
        private void DrawItemIcon(Graphics g, ToolbarItemType type, Rectangle rect, Color foreColor)
        {
            var icon = ToolbarIconHelper.GetIcon(type, _iconSize);
            if (icon != null)
            {
                var iconRect = new Rectangle(
                    rect.Left + Math.Max(0, (rect.Width - _iconSize) / 2),
                    rect.Top,
                    _iconSize,
                    _iconSize);
                g.DrawImage(icon, iconRect);
                return;
            }

            string fallback = ToolbarIconHelper.GetFallbackText(type);
            if (string.IsNullOrWhiteSpace(fallback)) return;
            TextRenderer.DrawText(g, fallback, Font, rect, foreColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        }

        /// <summary>
        /// Must agree with DrawItemIcon. An image or blank fallback uses the icon width; fallback
        /// text measuring 20 px gives 20 + Dpi(4) = 24, which beats a 16 px icon.
        /// </summary>
        private int GetListIconSlotWidth(ToolbarItemType type)
        {
            if (ToolbarIconHelper.GetIcon(type, _iconSize) != null)
                return _iconSize;

            string fallback = ToolbarIconHelper.GetFallbackText(type);
            if (string.IsNullOrWhiteSpace(fallback))
                return _iconSize;

            int w = TextRenderer.MeasureText(fallback, Font).Width + Dpi(4);
            return Math.Max(_iconSize, w);
        }

        /// <summary>
        /// Returns a new Bitmap, so ClearPreviewStrip can dispose the preview's copy without
        /// touching the image the helper returned.
        /// </summary>
        private Image? CloneIcon(ToolbarItemType type)
        {
            var icon = ToolbarIconHelper.GetIcon(type, _iconSize);
            return icon != null ? new Bitmap(icon) : null;
        }

        private Image? CloneNamedIcon(string iconName)
        {
            var icon = ToolbarIconHelper.GetNamedIcon(iconName, _iconSize);
            return icon != null ? new Bitmap(icon) : null;
        }

        /// <summary>
        /// Shows the search icon alone when one exists, otherwise the translated label text. The
        /// tooltip is always the label text.
        /// </summary>
        private ToolStripLabel PreviewSearchLabel()
        {
            var image = CloneIcon(ToolbarItemType.Search);
            var label = new ToolStripLabel(image == null ? Lang.T("Toolbar.SearchLabel") : string.Empty)
            {
                Image = image,
                DisplayStyle = image == null ? ToolStripItemDisplayStyle.Text : ToolStripItemDisplayStyle.Image,
                ToolTipText = Lang.T("Toolbar.SearchLabel")
            };
            if (image != null)
                label.ImageScaling = ToolStripItemImageScaling.None;
            return label;
        }

        /// <summary>
        /// Builds a preview button with the type's icon. When there is no icon, it falls back to
        /// text: the explicit text, the helper's fallback, or the display name, cut to two
        /// characters when longer than three.
        /// </summary>
        private ToolStripButton PreviewButton(ToolbarItemType type, string? text = null, bool checkOnClick = false)
        {
            string tooltip = ToolbarItemSetting.GetDisplayName(type);
            var image = CloneIcon(type);
            var button = new ToolStripButton(text ?? string.Empty)
            {
                Image = image,
                DisplayStyle = text == null ? ToolStripItemDisplayStyle.Image : ToolStripItemDisplayStyle.ImageAndText,
                ToolTipText = tooltip,
                CheckOnClick = checkOnClick
            };
            if (image != null)
            {
                button.ImageScaling = ToolStripItemImageScaling.None;
                return button;
            }

            string? fallback = ToolbarIconHelper.GetFallbackText(type);
            button.Text = text ?? fallback ?? (tooltip.Length > 3 ? tooltip.Substring(0, 2) : tooltip);
            button.DisplayStyle = ToolStripItemDisplayStyle.Text;
            return button;
        }

        /// <summary>
        /// Fits the strip and its scrollbar to the current items. For example, viewport 400 and
        /// content 650 give maxHScroll 250 and strip width 650. Maximum becomes 649 with
        /// LargeChange 400, so the highest Value a user can reach is 649 - 400 + 1 = 250, exactly
        /// the overflow.
        /// </summary>
        private void ResizePreviewStrip()
        {
            // Forces layout first so PreferredSize reflects the items just added.
            _previewStrip.PerformLayout();
            int height = Math.Max(PreviewStripHeight(), _previewStrip.PreferredSize.Height);
            int viewportW = Math.Max(1, _previewScroll.ClientSize.Width);
            // Takes the larger of the strip's own preferred width and the summed item widths,
            // since fixed-width combo boxes may not be fully counted.
            int contentW = Math.Max(_previewStrip.PreferredSize.Width, MeasurePreviewContentWidth());
            int stripW = Math.Max(viewportW, contentW);
            int maxHScroll = Math.Max(0, contentW - viewportW);
            bool needsHorizontalScroll = maxHScroll > 0;

            _previewContentRow.Height = height;
            _previewScrollBarRow.Height = needsHorizontalScroll ? SystemInformation.HorizontalScrollBarHeight : 0;
            _previewRootRow.Height = PreviewRowHeight(height, needsHorizontalScroll);

            _previewHScroll.Visible = needsHorizontalScroll;
            _previewHScroll.Enabled = needsHorizontalScroll;
            _previewHScroll.SmallChange = Math.Max(1, Dpi(24));
            _previewHScroll.LargeChange = viewportW;
            _previewHScroll.Maximum = Math.Max(0, maxHScroll + viewportW - 1);

            // When content shrinks, the current offset is clamped so the strip cannot scroll past
            // its end; without overflow it snaps back to 0.
            int hScroll = needsHorizontalScroll ? Math.Min(_previewHScroll.Value, maxHScroll) : 0;
            if (_previewHScroll.Value != hScroll)
                _previewHScroll.Value = hScroll;

            // The strip is never narrower than the viewport, so its background fills the preview
            // area.
            _previewStrip.Size = new Size(stripW, height);
            PositionPreviewStrip();
        }

        /// <summary>
        /// Adds the strip padding, then each item's wider of preferred and actual width plus its
        /// margins, then Dpi(4) of slack. Items with AutoSize off report the Width they were given.
        /// </summary>
        private int MeasurePreviewContentWidth()
        {
            int width = _previewStrip.Padding.Horizontal;
            foreach (ToolStripItem item in _previewStrip.Items)
            {
                var pref = item.GetPreferredSize(Size.Empty);
                int itemW = Math.Max(pref.Width, item.Width);
                width += itemW + item.Margin.Horizontal;
            }

            return width + Dpi(4);
        }

        /// <summary>
        /// Shifts the strip left by the scroll value; Value 120 puts the strip at x = -120 inside
        /// the clipping panel.
        /// </summary>
        private void PositionPreviewStrip()
        {
            if (_previewStrip == null || _previewScroll == null) return;
            int x = -_previewHScroll.Value;
            _previewStrip.Location = new Point(x, 0);
        }

        /// <summary>
        /// Always removes the first item until none remain. Each item's image is detached and
        /// disposed along with the item; these images are the per-item copies made by CloneIcon and
        /// CloneNamedIcon.
        /// </summary>
        private void ClearPreviewStrip()
        {
            while (_previewStrip.Items.Count > 0)
            {
                var item = _previewStrip.Items[0];
                _previewStrip.Items.RemoveAt(0);
                var image = item.Image;
                item.Image = null;
                image?.Dispose();
                item.Dispose();
            }
        }

        /// <summary>
        /// Rebuilds the preview from scratch from visible items only, in list order, then resizes.
        /// Layout is suspended so the strip does not lay out once per added item.
        /// </summary>
        private void RebuildPreview()
        {
            _previewStrip.SuspendLayout();
            ClearPreviewStrip();

            foreach (var item in _workItems.Where(i => i.Visible))
            {
                switch (item.Type)
                {
                    case ToolbarItemType.Separator:
                        _previewStrip.Items.Add(new ToolStripSeparator());
                        break;
                    // Search expands to a label, a fixed-width combo box and a regex toggle. The
                    // toggle shows ".*" as text unless the named icon loads, in which case it
                    // becomes image-only.
                    case ToolbarItemType.Search:
                        _previewStrip.Items.Add(PreviewSearchLabel());
                        _previewStrip.Items.Add(new ToolStripComboBox
                        {
                            AutoSize = false,
                            Width = Dpi(200),
                            FlatStyle = FlatStyle.Standard
                        });
                        var regexPreview = new ToolStripButton(".*")
                        {
                            CheckOnClick = true,
                            Image = CloneNamedIcon("icon_regex"),
                            ToolTipText = Lang.T("Toolbar.Regex.Tooltip")
                        };
                        if (regexPreview.Image != null)
                        {
                            regexPreview.Text = string.Empty;
                            regexPreview.DisplayStyle = ToolStripItemDisplayStyle.Image;
                            regexPreview.ImageScaling = ToolStripItemImageScaling.None;
                        }
                        _previewStrip.Items.Add(regexPreview);
                        break;
                    // Wrap adds its toggle, plus wrap-mode buttons unless WrapMode is "NoWrap".
                    // "WrapToColumn" checks the column button and adds a box showing WrapColumn;
                    // any other mode checks the window button.
                    case ToolbarItemType.WrapToggle:
                        _previewStrip.Items.Add(PreviewButton(item.Type, checkOnClick: true));
                        if (_settings.WrapMode != "NoWrap")
                        {
                            bool wrapToColumn = _settings.WrapMode == "WrapToColumn";
                            _previewStrip.Items.Add(new ToolStripButton(Lang.T("Toolbar.WrapWindow"))
                            {
                                CheckOnClick = true,
                                Checked = !wrapToColumn,
                                ToolTipText = Lang.T("Toolbar.WrapWindow.Tooltip")
                            });
                            _previewStrip.Items.Add(new ToolStripButton(Lang.T("Toolbar.WrapColumn"))
                            {
                                CheckOnClick = true,
                                Checked = wrapToColumn,
                                ToolTipText = Lang.T("Toolbar.WrapColumn.Tooltip")
                            });
                            if (wrapToColumn)
                                _previewStrip.Items.Add(new ToolStripTextBox { Width = Dpi(60), Text = _settings.WrapColumn.ToString() });
                        }
                        break;
                    // Encoding is shown as a label and a fixed-width combo box holding a single
                    // sample entry.
                    case ToolbarItemType.Encoding:
                        _previewStrip.Items.Add(new ToolStripLabel("Encoding"));
                        var enc = new ToolStripComboBox { AutoSize = false, Width = Dpi(150), DropDownStyle = ComboBoxStyle.DropDownList };
                        enc.Items.Add("UTF-8");
                        enc.SelectedIndex = 0;
                        _previewStrip.Items.Add(enc);
                        break;
                    // These types appear as checkable buttons, like toggles on the real toolbar.
                    case ToolbarItemType.ColumnView:
                    case ToolbarItemType.HexView:
                    case ToolbarItemType.Tail:
                    case ToolbarItemType.ControlChars:
                    case ToolbarItemType.Minimap:
                    case ToolbarItemType.FoldToggle:
                        _previewStrip.Items.Add(PreviewButton(item.Type, checkOnClick: true));
                        break;
                    // Any other type becomes a plain image button, with the text fallback from
                    // PreviewButton.
                    default:
                        _previewStrip.Items.Add(PreviewButton(item.Type));
                        break;
                }
            }

            _previewStrip.ResumeLayout();
            ResizePreviewStrip();
        }

        /// <summary>
        /// List box row wrapper that keeps a reference to the working setting. ToString supplies
        /// the row's text to the list box, while DrawToolbarItem does the actual painting.
        /// </summary>
        private sealed class ToolbarItemRow
        {
            public ToolbarItemRow(ToolbarItemSetting item)
            {
                Item = item;
            }

            public ToolbarItemSetting Item { get; }

            public override string ToString() => ToolbarItemSetting.GetDisplayName(Item.Type);
        }
    }
}
