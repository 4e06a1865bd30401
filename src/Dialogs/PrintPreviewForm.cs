/*
 * Shows a print preview that pulls pages one at a time from the caller's RenderContext callbacks
 * on a worker task and paints them into a grid of page slots as they arrive. Once the form is
 * shown, StartRenderingAsync calls Init and then, in a loop, calls RenderNextPage and HasMorePages
 * off the UI thread. Each image is stored in the _pages array, which grows in steps of 64 when the
 * estimate runs out. Painting scales each stored image into a bitmap cached at the current slot
 * size, and Revalidate discards those bitmaps after zoom, layout or resize changes. On close the
 * loop is cancelled, the running render is awaited, pages are disposed and Cleanup runs.
 */
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Drawing2D;
using LargeFileViewer.Utils;

namespace LargeFileViewer.Dialogs;

/// <summary>
/// A GUI-based print preview form that renders pages into a metafile buffer on
/// a background thread and displays them progressively. Uses offscreen bitmaps
/// and custom scrolling for smooth performance.
/// </summary>
[ExcludeFromCodeCoverage] // Requires Windows UI interaction
public sealed class PrintPreviewForm : Form
{
    /// <summary>
    /// Bundles the callbacks that drive rendering. Init runs once before the first page, then
    /// RenderNextPage and HasMorePages are called as a pair on a worker task for each page. Print
    /// is invoked from the toolbar button, and Cleanup runs after the form closes and its pages are
    /// disposed. PageSizeInches gives the page aspect and, at 96 pixels per inch, its pixel size at
    /// 100% zoom.
    /// </summary>
    public sealed class RenderContext
    {
        public Action Init { get; }
        public Func<Image> RenderNextPage { get; }
        public Func<bool> HasMorePages { get; }
        public Action Print { get; }
        public Action Cleanup { get; }
        public SizeF PageSizeInches { get; }

        public RenderContext(
            Action init,
            Func<Image> renderNextPage,
            Func<bool> hasMorePages,
            Action print,
            Action cleanup,
            SizeF pageSizeInches)
        {
            Init = init;
            RenderNextPage = renderNextPage;
            HasMorePages = hasMorePages;
            Print = print;
            Cleanup = cleanup;
            PageSizeInches = pageSizeInches;
        }
    }

    /// <summary>
    /// Negative sentinels mark the fit modes; CalcPageDisplaySize turns them into a real scale on
    /// every call, so only positive entries in ZoomValues are fixed scales.
    /// </summary>
    private const float ZoomFitWidth = -1f;
    private const float ZoomFitPage = -2f;
    /// <summary>
    /// Ordered to match the combo box labels index for index. Ctrl+wheel steps through this order,
    /// so fit width and fit page come after 200%.
    /// </summary>
    private static readonly float[] ZoomValues = [0.25f, 0.5f, 0.75f, 1.0f, 1.5f, 2.0f, ZoomFitWidth, ZoomFitPage];

    /// <summary>
    /// Starts at fit page, matching combo index 7 set in the constructor.
    /// </summary>
    private float _zoom = ZoomFitPage;
    private float _liveZoom = 1f;

    private readonly RenderContext _ctx;
    /// <summary>
    /// One entry per page slot. It starts at the estimated count and may grow, so its length is not
    /// the page count; _renderedCount is.
    /// </summary>
    private PageEntry[] _pages;
    /// <summary>
    /// Number of pages stored so far; pages 0 to _renderedCount - 1 have images.
    /// </summary>
    private int _renderedCount;
    private bool _renderingComplete;
    private int _cols = 1;
    private int _rows = 1;
    /// <summary>
    /// Zero-based index of the page in the top-left slot; the grid shows _cols * _rows pages
    /// starting here.
    /// </summary>
    private int _firstPage;
    /// <summary>
    /// Pixel offsets subtracted from the grid origin in OnPreviewPaint; Revalidate and panning
    /// clamp them to 0..max.
    /// </summary>
    private int _scrollY;
    private int _scrollX;
    private bool _isDragging;
    private Point _dragStart;
    /// <summary>
    /// Offsets captured at mouse down, so a drag sets the offset from the total movement instead of
    /// adding up each move.
    /// </summary>
    private int _scrollXAtDrag;
    private int _scrollYAtDrag;
    private readonly PreviewCanvas _previewPanel;
    private readonly ToolStripComboBox _zoomCombo;
    private readonly ToolStripTextBox _pageBox;
    private readonly ToolStripLabel _pageCountLabel;
    private readonly ToolStripButton _prevBtn;
    private readonly ToolStripButton _nextBtn;
    private readonly ToolStripStatusLabel _statusLabel;
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Last worker task started by the render loop; the close handler awaits it so the callbacks
    /// have finished before pages are disposed and Cleanup is called.
    /// </summary>
    private Task _renderTask = Task.CompletedTask;

    public PrintPreviewForm(RenderContext ctx, int estimatedPageCount)
    {
        _ctx = ctx;
        // At least one slot, so painting and indexing have an entry even when the estimate is zero
        // or negative.
        _pages = new PageEntry[Math.Max(1, estimatedPageCount)];
        for (int i = 0; i < _pages.Length; i++)
            _pages[i] = new PageEntry();

        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(7F, 15F);

        Text = Lang.T("PrintPreview.Title");
        Size = new Size(960, 720);
        MinimumSize = new Size(600, 450);
        StartPosition = FormStartPosition.CenterParent;

        var toolbar = new ToolStrip
        {
            GripStyle = ToolStripGripStyle.Hidden,
            RenderMode = ToolStripRenderMode.System,
        };

        var btnPrint = new ToolStripButton(Lang.T("PrintPreview.Print")) { AutoSize = true };
        btnPrint.Click += (_, _) => _ctx.Print();

        _zoomCombo = new ToolStripComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 130 };
        string[] labels = ["25%", "50%", "75%", "100%", "150%", "200%", Lang.T("PrintPreview.FitWidth"), Lang.T("PrintPreview.FitPage")];
        foreach (var label in labels)
        {
            _zoomCombo.Items.Add(label);
        }
        // Set before the handler is attached, so choosing the initial fit page entry does not run
        // Revalidate during construction.
        _zoomCombo.SelectedIndex = 7;
        _zoomCombo.SelectedIndexChanged += OnZoomComboChanged;

        // Columns by rows for each layout button; labels2 holds the page count of each, e.g. (3,
        // 2) shows 6 pages.
        var layouts = new (int c, int r)[] { (1, 1), (2, 1), (2, 2), (3, 2) };
        string[] labels2 = ["1", "2", "4", "6"];
        var layoutButtons = new ToolStripItem[layouts.Length];
        for (int L = 0; L < layouts.Length; L++)
        {
            var btn = new ToolStripButton(labels2[L]) { AutoSize = true };
            // Copied into a local so each click handler captures its own layout rather than the
            // shared loop index.
            var l = layouts[L];
            btn.Click += (_, _) =>
            {
                _cols = l.c;
                _rows = l.r;
                Revalidate();
            };
            layoutButtons[L] = btn;
        }

        _prevBtn = new ToolStripButton("◀") { Enabled = false, AutoSize = true };
        // Paging moves by one full grid, e.g. 4 pages in the 2 x 2 layout.
        _prevBtn.Click += (_, _) => NavigatePage(-_cols * _rows);

        _pageBox = new ToolStripTextBox { Width = 38, Text = "1" };
        _pageBox.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) JumpToPage(); };

        _pageCountLabel = new ToolStripLabel("/ ?");

        _nextBtn = new ToolStripButton("▶") { AutoSize = true };
        _nextBtn.Click += (_, _) => NavigatePage(_cols * _rows);

        var btnClose = new ToolStripButton(Lang.T("Common.Close")) { AutoSize = true };
        btnClose.Click += (_, _) => Close();

        toolbar.Items.Add(btnPrint);
        toolbar.Items.Add(new ToolStripSeparator());
        toolbar.Items.Add(_zoomCombo);
        toolbar.Items.Add(new ToolStripSeparator());
        foreach (var item in layoutButtons)
        {
            toolbar.Items.Add(item);
        }
        toolbar.Items.Add(new ToolStripSeparator());
        toolbar.Items.Add(_prevBtn);
        toolbar.Items.Add(_pageBox);
        toolbar.Items.Add(_pageCountLabel);
        toolbar.Items.Add(_nextBtn);
        toolbar.Items.Add(new ToolStripSeparator());
        toolbar.Items.Add(btnClose);

        var statusBar = new StatusStrip();
        _statusLabel = new ToolStripStatusLabel(Lang.T("PrintPreview.Preparing"))
        {
            Spring = true,
            TextAlign = ContentAlignment.MiddleLeft,
        };
        statusBar.Items.Add(_statusLabel);

        _previewPanel = new PreviewCanvas
        {
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(72, 72, 72),
        };
        _previewPanel.Paint += OnPreviewPaint;
        _previewPanel.Resize += (_, _) => Revalidate();
        _previewPanel.MouseWheel += OnMouseWheel;
        _previewPanel.MouseDown += OnPanMouseDown;
        _previewPanel.MouseMove += OnPanMouseMove;
        _previewPanel.MouseUp += OnPanMouseUp;

        // WinForms docks controls starting from the last one added, so the status bar and toolbar
        // claim their edges first and the fill panel gets the space left between them.
        Controls.Add(_previewPanel);
        Controls.Add(toolbar);
        Controls.Add(statusBar);

        // KeyPreview lets the form see paging, Home, End and Escape keys before the focused
        // toolbar control handles them.
        KeyPreview = true;
        KeyDown += OnKeyDown;

        // Cancelling first stops the loop from starting another page; awaiting the last task then
        // lets a render already in progress finish.
        FormClosed += async (_, _) => {
            _cts.Cancel();
            // A page render already running on the worker finishes before its state is released.
            try { await _renderTask; } catch { }
            DisposePages();
            _ctx.Cleanup();
        };

        // Rendering starts only once the form is visible, so the panel already has its size and
        // the first paints show placeholders.
        Shown += async (_, _) => await StartRenderingAsync();
    }

    /// <summary>
    /// Runs on the UI thread and moves only the two render callbacks onto a worker, so every field
    /// and control update after an await is back on the UI thread and needs no locking. The loop
    /// ends on cancellation, any exception from the callbacks, a null image, disposal of the form,
    /// or HasMorePages returning false.
    /// </summary>
    private async Task StartRenderingAsync()
    {
        // Init runs on the UI thread before any page is requested.
        _ctx.Init();

        int idx = 0;
        while (true)
        {
            if (_cts.IsCancellationRequested) break;

            Image? image;
            bool hasMore;
            try
            {
                // HasMorePages is asked right after each page, in the same worker call, so it sees
                // the state that render left behind.
                var renderTask = Task.Run(() =>
                {
                    var img = _ctx.RenderNextPage();
                    var more = _ctx.HasMorePages();
                    return (img, more);
                }, _cts.Token);
                _renderTask = renderTask;
                (image, hasMore) = await renderTask;
            }
            catch (OperationCanceledException) { break; }
            catch { break; }

            // Checked again after the await because the form may have closed while the page was
            // rendering; a null image is treated as the end of output.
            if (_cts.IsCancellationRequested || IsDisposed || image == null) break;

            // Grows by 64 slots when pages exceed the estimate; e.g. an estimate of 10 becomes 74
            // slots when the eleventh page arrives. Existing entries are carried over, so their
            // images and cached bitmaps stay in place.
            if (idx >= _pages.Length)
            {
                var newPages = new PageEntry[_pages.Length + 64];
                Array.Copy(_pages, newPages, _pages.Length);
                for (int j = _pages.Length; j < newPages.Length; j++)
                    newPages[j] = new PageEntry();
                _pages = newPages;
            }
            _pages[idx].MetafileImage = image;

            // Counted only after the image is stored, so painting never sees a counted page
            // without its image.
            _renderedCount = idx + 1;
            UpdatePageCountLabel();
            UpdateNavigationButtons();
            _previewPanel.Invalidate();
            _statusLabel.Text = Lang.T("PrintPreview.ProgressFmt", _renderedCount);

            if (!hasMore) break;
            idx++;
        }

        // After a break caused by disposal the controls are gone, so nothing more is updated.
        if (IsDisposed) return;
        // Marks the count as final: the label drops its plus sign and slots past the last page
        // stop being drawn.
        _renderingComplete = true;
        UpdatePageCountLabel();
        _statusLabel.Text = Lang.T("PrintPreview.CompleteFmt", _renderedCount);
    }

    // ── Paint ──────────────────────────────────────────────────────────

    private void OnPreviewPaint(object? sender, PaintEventArgs e)
    {
        var g = e.Graphics;
        var panelSize = _previewPanel.ClientSize;
        const float margin = 16f;

        // Every slot has the same size, taken from the zoom mode and the panel size. The grid is
        // centred when it fits and otherwise starts at the top-left, shifted by the scroll
        // offsets.
        var displaySize = CalcPageDisplaySize(panelSize, margin);
        _liveZoom = _zoom > 0 ? _zoom : displaySize.Width / (_ctx.PageSizeInches.Width * 96f);

        // The grid size includes a margin before, between and after the pages; e.g. two 400 px
        // columns need 400 * 2 + 16 * 3 = 848 px.
        float totalW = displaySize.Width * _cols + margin * (_cols + 1);
        float totalH = displaySize.Height * _rows + margin * (_rows + 1);

        // Math.Max keeps the origin at 0 when the grid is larger than the panel, so scrolling can
        // reach every edge of it.
        float startX = Math.Max(0, (panelSize.Width - totalW) / 2) - _scrollX;
        float startY = Math.Max(0, (panelSize.Height - totalH) / 2) - _scrollY;

        for (int r = 0; r < _rows; r++)
        {
            for (int c = 0; c < _cols; c++)
            {
                // Slots fill row by row: in the 3 x 2 layout with _firstPage 6, the second row
                // holds zero-based pages 9, 10 and 11.
                int idx = _firstPage + r * _cols + c;

                float x = startX + margin + c * (displaySize.Width + margin);
                float y = startY + margin + r * (displaySize.Height + margin);

                DrawPageSlot(g, new RectangleF(x, y, displaySize.Width, displaySize.Height), idx);
            }
        }
    }

    /// <summary>
    /// Draws one slot: a shadow, a white page, then either the cached raster of the page or a grey
    /// placeholder, a border, and the one-based page number beneath it. Once rendering has
    /// finished, slots past the last page are left blank, so a partly filled final grid shows only
    /// real pages.
    /// </summary>
    private void DrawPageSlot(Graphics g, RectangleF rect, int idx)
    {
        if (_renderingComplete && idx >= _renderedCount)
            return;

        using var shadow = new SolidBrush(Color.FromArgb(120, 0, 0, 0));
        // The shadow is offset 4 px down and right and drawn before the page, so the page covers
        // all of it except that edge.
        g.FillRectangle(shadow, rect.X + 4, rect.Y + 4, rect.Width, rect.Height);
        g.FillRectangle(Brushes.White, rect);

        if (idx >= 0 && idx < _renderedCount && _pages[idx].Ready)
        {
            // Draws a bitmap already scaled to the slot instead of replaying the page image on
            // every paint.
            var cached = GetOrCreateRaster(_pages[idx], rect.Size);
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.DrawImage(cached, rect);
        }
        else
        {
            using var placeholder = new SolidBrush(Color.FromArgb(230, 230, 230));
            g.FillRectangle(placeholder, rect);
            if (idx >= 0 && idx < _pages.Length)
            {
                // A page not yet produced shows the preparing message.
                string msg = idx < _renderedCount ? "" : Lang.T("PrintPreview.Preparing");
                using var sf = new StringFormat
                {
                    Alignment = StringAlignment.Center,
                    LineAlignment = StringAlignment.Center,
                };
                g.DrawString(msg, Font, Brushes.Gray, rect, sf);
            }
        }

        g.DrawRectangle(Pens.DarkGray, rect.X, rect.Y, rect.Width, rect.Height);

        if (idx >= 0)
        {
            string num = $"{idx + 1}";
            using var sf = new StringFormat { Alignment = StringAlignment.Center };
            g.DrawString(num, Font, Brushes.White,
                new RectangleF(rect.X, rect.Bottom + 2, rect.Width, 16), sf);
        }
    }

    /// <summary>
    /// Returns the page's cached bitmap when its size matches the slot in whole pixels, and
    /// otherwise draws the page image stretched to that size into a new bitmap. The PageEntry owns
    /// the cache and disposes the old bitmap first; Revalidate clears all caches when zoom, layout
    /// or panel size changes. Callers must pass only pages whose image is set.
    /// </summary>
    private static Bitmap GetOrCreateRaster(PageEntry page, SizeF displaySize)
    {
        // Truncated to whole pixels with a minimum of 1, so the Bitmap never gets a zero size;
        // e.g. 612.7 x 792.9 becomes 612 x 792.
        int w = Math.Max(1, (int)displaySize.Width);
        int h = Math.Max(1, (int)displaySize.Height);

        if (page.RasterBitmap != null && page.RasterSize.Width == w && page.RasterSize.Height == h)
            return page.RasterBitmap;

        page.InvalidateRaster();
        var bmp = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        using (var g = Graphics.FromImage(bmp))
        {
            // The white fill makes any transparent parts of the page image show as paper.
            g.Clear(Color.White);
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            g.DrawImage(page.MetafileImage!, 0, 0, w, h);
        }
        page.RasterBitmap = bmp;
        page.RasterSize = new SizeF(w, h);
        return bmp;
    }

    /// <summary>
    /// Converts the page size to pixels at 96 per inch and scales it. Fixed zooms multiply
    /// directly. Fit width divides each column's share of the panel width by the page width, and
    /// fit page takes the smaller of the width and height ratios. E.g. an 8.5 x 11 inch page is 816
    /// x 1056 px; in a 1 x 1 layout on a 900 x 700 panel, fit page gives min(868/816, 668/1056) ≈
    /// 0.633, so 516 x 668.
    /// </summary>
    private SizeF CalcPageDisplaySize(Size panelSize, float margin)
    {
        float pw = _ctx.PageSizeInches.Width * 96f;
        float ph = _ctx.PageSizeInches.Height * 96f;

        float zoom = _zoom;
        if (zoom == -2f) // Fit page
        {
            float fitW = (panelSize.Width - margin * (_cols + 1)) / _cols;
            float fitH = (panelSize.Height - margin * (_rows + 1)) / _rows;
            zoom = Math.Min(fitW / pw, fitH / ph);
        }
        else if (zoom == -1f) // Fit width
        {
            float fitW = (panelSize.Width - margin * (_cols + 1)) / _cols;
            zoom = fitW / pw;
        }
        // The 5% floor keeps sizes positive when the panel is smaller than its margins, which
        // would otherwise give a zero or negative fit scale.
        zoom = Math.Max(0.05f, zoom);
        return new SizeF(pw * zoom, ph * zoom);
    }

    // ── Navigation ─────────────────────────────────────────────────────

    private void NavigatePage(int delta)
    {
        NavigatePageCore(delta);
        _scrollY = 0;
    }

    private void NavigatePageCore(int delta)
    {
        // Clamps to rendered pages only, so paging cannot pass the last page produced so far; with
        // nothing rendered the range is just page 0.
        int lastPage = Math.Max(1, _renderedCount);
        _firstPage = Math.Clamp(_firstPage + delta, 0, Math.Max(0, lastPage - 1));
        _pageBox.Text = (_firstPage + 1).ToString();
        UpdateNavigationButtons();
        _previewPanel.Invalidate();
    }

    private void JumpToPage()
    {
        // Text that is not a number is ignored and the current page stays. Numbers out of range
        // are clamped, e.g. 0 goes to page 1 and 999 goes to the last rendered page.
        if (int.TryParse(_pageBox.Text, out int target))
        {
            int lastPage = Math.Max(1, _renderedCount);
            _firstPage = Math.Clamp(target - 1, 0, Math.Max(0, lastPage - 1));
            UpdateNavigationButtons();
            _previewPanel.Invalidate();
        }
    }

    private void UpdateNavigationButtons()
    {
        int total = _renderedCount;
        _prevBtn.Enabled = _firstPage > 0;
        // Next is enabled only while the following grid would start on a rendered page, so during
        // rendering it turns on as more pages arrive.
        _nextBtn.Enabled = _firstPage + _cols * _rows < total;
        // Also rewrites the box, so a typed out-of-range value is replaced by the clamped page.
        _pageBox.Text = (_firstPage + 1).ToString();
    }

    private void UpdatePageCountLabel()
    {
        // The trailing plus sign shows that the count can still grow while rendering runs.
        _pageCountLabel.Text = _renderingComplete ? $"/ {_renderedCount}" : $"/ {_renderedCount}+";
    }

    // ── Actions ────────────────────────────────────────────────────────

    private void OnZoomComboChanged(object? sender, EventArgs e)
    {
        // The bounds check skips index -1, which is reported when nothing is selected.
        int idx = _zoomCombo.SelectedIndex;
        if (idx >= 0 && idx < ZoomValues.Length)
        {
            _zoom = ZoomValues[idx];
            Revalidate();
        }
    }

    private void OnMouseWheel(object? sender, MouseEventArgs e)
    {
        // Ctrl+wheel changes the combo selection, which raises SelectedIndexChanged and applies
        // the zoom. Wheel up moves toward later entries: the larger scales, then the fit modes.
        if (ModifierKeys.HasFlag(Keys.Control))
        {
            int idx = _zoomCombo.SelectedIndex;
            if (e.Delta > 0) idx = Math.Min(idx + 1, ZoomValues.Length - 1);
            else idx = Math.Max(idx - 1, 0);
            _zoomCombo.SelectedIndex = idx;
            return;
        }

        var panelSize = _previewPanel.ClientSize;
        const float margin = 16f;
        var displaySize = CalcPageDisplaySize(panelSize, margin);

        float totalH = displaySize.Height * _rows + margin * (_rows + 1);
        int maxScrollY = Math.Max(0, (int)(totalH - panelSize.Height));
        // 24 px per system wheel line with a 40 px floor; e.g. 3 lines gives 72 px.
        int scrollStep = Math.Max(40, SystemInformation.MouseWheelScrollLines * 24);

        int newScrollY = _scrollY + (e.Delta > 0 ? -scrollStep : scrollStep);

        // When the grid fits vertically, the wheel pages instead of scrolling: down goes forward
        // one grid and up goes back.
        if (maxScrollY <= 0)
        {
            NavigatePage(e.Delta < 0 ? _cols * _rows : -_cols * _rows);
            return;
        }

        // Scrolling past the top moves to the previous grid and shows its bottom, or stops at 0 on
        // the first page. maxScrollY still holds for the new grid because every grid has the same
        // size.
        if (newScrollY < 0)
        {
            if (_firstPage > 0)
            {
                NavigatePageCore(-_cols * _rows);
                _scrollY = maxScrollY;
            }
            else
            {
                _scrollY = 0;
                _previewPanel.Invalidate();
            }
            return;
        }
        else if (newScrollY > maxScrollY)
        {
            // Scrolling past the bottom moves to the next grid and shows its top, but only when
            // that grid starts on a rendered page; otherwise scrolling stops at the bottom.
            int lastPage = Math.Max(1, _renderedCount);
            if (_firstPage + _cols * _rows < lastPage)
            {
                NavigatePageCore(_cols * _rows);
                _scrollY = 0;
            }
            else
            {
                _scrollY = maxScrollY;
                _previewPanel.Invalidate();
            }
            return;
        }

        _scrollY = newScrollY;
        _previewPanel.Invalidate();
    }

    // ── Mouse pan ──────────────────────────────────────────────────────

    private void OnPanMouseDown(object? sender, MouseEventArgs e)
    {
        // Only the left button starts a pan; the start point and offsets are kept for
        // OnPanMouseMove.
        if (e.Button != MouseButtons.Left) return;
        _isDragging = true;
        _dragStart = e.Location;
        _scrollXAtDrag = _scrollX;
        _scrollYAtDrag = _scrollY;
        _previewPanel.Cursor = Cursors.SizeAll;
    }

    private void OnPanMouseMove(object? sender, MouseEventArgs e)
    {
        if (_isDragging)
        {
            // Offsets move opposite to the mouse: dragging down 50 px from scroll 100 gives 50.
            // The result is clamped to 0..max so the grid cannot leave the panel.
            int dx = e.X - _dragStart.X;
            int dy = e.Y - _dragStart.Y;
            var panelSize = _previewPanel.ClientSize;
            const float margin = 16f;
            var displaySize = CalcPageDisplaySize(panelSize, margin);

            float totalW = displaySize.Width * _cols + margin * (_cols + 1);
            float totalH = displaySize.Height * _rows + margin * (_rows + 1);

            int maxScrollX = Math.Max(0, (int)(totalW - panelSize.Width));
            int maxScrollY = Math.Max(0, (int)(totalH - panelSize.Height));

            _scrollX = Math.Clamp(_scrollXAtDrag - dx, 0, maxScrollX);
            _scrollY = Math.Clamp(_scrollYAtDrag - dy, 0, maxScrollY);
            _previewPanel.Invalidate();
            return;
        }

        // Without a drag only the cursor changes: a hand when the grid is larger than the panel in
        // either direction.
        var panelSize2 = _previewPanel.ClientSize;
        const float margin2 = 16f;
        var displaySize2 = CalcPageDisplaySize(panelSize2, margin2);
        float totalW2 = displaySize2.Width * _cols + margin2 * (_cols + 1);
        float totalH2 = displaySize2.Height * _rows + margin2 * (_rows + 1);
        bool canPan = totalW2 > panelSize2.Width || totalH2 > panelSize2.Height;
        _previewPanel.Cursor = canPan ? Cursors.Hand : Cursors.Default;
    }

    private void OnPanMouseUp(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left || !_isDragging) return;
        _isDragging = false;
        _previewPanel.Cursor = Cursors.Default;
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        switch (e.KeyCode)
        {
            // Keyboard paging goes through NavigatePage, so it resets vertical scroll just like
            // the toolbar buttons.
            case Keys.PageUp or Keys.Left:
                NavigatePage(-_cols * _rows);
                e.Handled = true;
                break;
            case Keys.Space or Keys.PageDown or Keys.Right:
                NavigatePage(_cols * _rows);
                e.Handled = true;
                break;
            case Keys.Home:
                _firstPage = 0;
                UpdateNavigationButtons();
                _previewPanel.Invalidate();
                e.Handled = true;
                break;
            case Keys.End:
                // Puts the last rendered page in the top-left slot, so the other slots of that
                // grid are blank or show placeholders.
                _firstPage = Math.Max(0, _renderedCount - 1);
                UpdateNavigationButtons();
                _previewPanel.Invalidate();
                e.Handled = true;
                break;
            case Keys.Escape:
                Close();
                e.Handled = true;
                break;
        }
    }

    /// <summary>
    /// Runs after zoom, layout or panel size changes. It drops every cached page bitmap so the next
    /// paint rebuilds them at the new slot size, clamps the scroll offsets to the new grid, and
    /// refreshes the Next button, which depends on the grid size.
    /// </summary>
    private void Revalidate()
    {
        foreach (var page in _pages) page.InvalidateRaster();

        var panelSize = _previewPanel.ClientSize;
        const float margin = 16f;
        var displaySize = CalcPageDisplaySize(panelSize, margin);
        float totalW = displaySize.Width * _cols + margin * (_cols + 1);
        float totalH = displaySize.Height * _rows + margin * (_rows + 1);
        int maxScrollY = Math.Max(0, (int)(totalH - panelSize.Height));
        int maxScrollX = Math.Max(0, (int)(totalW - panelSize.Width));
        // Clamping keeps the view inside a grid that has shrunk; e.g. a scroll of 500 with a new
        // maximum of 200 becomes 200, and a grid that now fits resets to 0.
        _scrollY = Math.Clamp(_scrollY, 0, maxScrollY);
        _scrollX = Math.Clamp(_scrollX, 0, maxScrollX);

        UpdateNavigationButtons();
        _previewPanel.Invalidate();
    }

    // ── Cleanup ────────────────────────────────────────────────────────

    private void DisposePages()
    {
        // Releases both the source image and the cached bitmap of each entry; unused slots have
        // both fields null.
        foreach (var p in _pages)
        {
            p.MetafileImage?.Dispose();
            p.RasterBitmap?.Dispose();
        }
    }

    // ── Nested types ──────────────────────────────────────────────────────

    private sealed class PreviewCanvas : Panel
    {
        public PreviewCanvas()
        {
            // Double buffering keeps the panel from flickering when the whole grid is repainted on
            // each scroll step and each page arrival.
            DoubleBuffered = true;
        }
    }

    /// <summary>
    /// Holds one page's source image and the bitmap cached from it at RasterSize; Ready means the
    /// source has arrived.
    /// </summary>
    private sealed class PageEntry
    {
        public Image? MetafileImage;
        public Bitmap? RasterBitmap;
        public SizeF RasterSize;
        public bool Ready => MetafileImage != null;

        public void InvalidateRaster()
        {
            // Only the cached bitmap is released; the source image stays, so the bitmap can be
            // rebuilt at the next size.
            RasterBitmap?.Dispose();
            RasterBitmap = null;
        }
    }
}
