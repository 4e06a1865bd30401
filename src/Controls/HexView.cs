/*
 * Draws a virtual-scrolling hex dump of a file, or of a HexEditSession while editing, reading only
 * the bytes for the rows on screen and turning mouse, keyboard, clipboard and context-menu input
 * into selection changes, edits or events for the host form. Every read goes through ReadBytesAt,
 * which uses the session while editing and otherwise a lazily opened shared-read FileStream;
 * StartEditMode closes that stream so only one read path is live. _firstVisibleRow, _totalRows and
 * the scroll bar are kept in step through RefreshTotalRows, ClampFirstVisibleRow and
 * UpdateScrollBar, which length-changing edits call before repainting. The viewer selection lives
 * in _selAnchor/_selEnd plus a single-byte _selectedOffset, while editing adds its own
 * _editCaretOffset and a pending high nibble. Bookmarks are kept per file in a JSON file whose
 * name comes from a hash of the path.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Drawing;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Text.Json;
using LargeFileViewer.Models;
using LargeFileViewer.Services;
using LargeFileViewer.Utils;

namespace LargeFileViewer.Controls;

/// <summary>
/// Virtual-scroll hex dump viewer.
/// Address(8桁) + Hex(16bytes) + ASCII — VS Binary Editor風に8バイトずつスペース区切り。
/// 編集モード対応: オーバーレイ編集・バイト挿入・バイト削除はすべてコンテンツメモリ上のみ。
/// </summary>
public sealed class HexView : UserControl
{
    /// <summary>
    /// Null means nothing has been opened: OnPaint then draws the placeholder, and copy, bookmark
    /// and save-bookmark paths return early.
    /// </summary>
    private string?         _filePath;
    /// <summary>
    /// Length measured from the read stream when the file was opened; CurrentLength uses the
    /// session length instead while editing.
    /// </summary>
    private long            _fileSize;
    /// <summary>
    /// Index of the top row on screen; its byte offset is _firstVisibleRow * BytesPerRow, and
    /// ClampFirstVisibleRow keeps it within 0 .. _totalRows - VisibleRowCount.
    /// </summary>
    private long            _firstVisibleRow;
    /// <summary>
    /// Ceiling of length / BytesPerRow, so 33 bytes at 16 per row give 3 rows, the last holding one
    /// byte.
    /// </summary>
    private long            _totalRows;
    /// <summary>
    /// Cached read-only stream used only outside edit mode; EnsureReadStream opens it on demand and
    /// CloseReadStream drops it.
    /// </summary>
    private FileStream?     _readStream;
    /// <summary>
    /// Path the cached stream was opened for; a different _filePath makes EnsureReadStream reopen.
    /// </summary>
    private string?         _readStreamPath;
    /// <summary>
    /// Row height in pixels from UpdateFontMetrics; every row and the header use it, and
    /// hit-testing divides by it.
    /// </summary>
    private int             _lineHeight;
    /// <summary>
    /// Width of one monospaced character; all column positions are multiples of it.
    /// </summary>
    private int             _charWidth;
    private int             _offsetColWidth;
    private int             _hexColWidth;
    private int             _asciiColWidth;
    /// <summary>
    /// Device DPI divided by 96, refreshed in UpdateFontMetrics.
    /// </summary>
    private float           _dpiScale = 1.0f;

    /// <summary>
    /// Scales a 96-DPI pixel count and truncates: at 144 DPI the scale is 1.5, so Sc(6) is 9 and
    /// Sc(5) is 7.
    /// </summary>
    private int Sc(int px) => (int)(px * _dpiScale);
    private int LeftPadding => Sc(6);
    private int TopPadding  => Sc(2);
    /// <summary>
    /// Set while UpdateScrollBar writes Value, so HandleVerticalScroll ignores events caused by the
    /// code itself rather than the user.
    /// </summary>
    private bool            _updatingScrollBar;
    /// <summary>
    /// Only 16 or 32 are accepted by the BytesPerRow setter; layout, hit-testing and navigation all
    /// read this width.
    /// </summary>
    private int             _bytesPerRow = 16;
    /// <summary>
    /// Fixed end of a range selection; it and _selEnd may be in either order, and
    /// NormalizedSelection orders them.
    /// </summary>
    private long?           _selAnchor;
    /// <summary>
    /// Moving end of the selection, changed by shift-click, drag and shift-arrow keys.
    /// </summary>
    private long?           _selEnd;
    /// <summary>
    /// True from a left press that hit a byte until the button is released; OnMouseMove only
    /// extends the selection while it is set.
    /// </summary>
    private bool            _isDragging;
    private readonly VScrollBar _vScrollBar = new();
    private ViewerTheme     _theme = ViewerTheme.Light;
    /// <summary>
    /// Paste limit in megabytes of decoded bytes; PasteHex skips the check when the value is zero
    /// or less.
    /// </summary>
    public int MaxPasteMB { get; set; } = 16;
    public int BytesPerRow
    {
        get => _bytesPerRow;
        // Any value other than 16 or 32 is ignored with no change.
        set
        {
            if (value is 16 or 32)
            {
                _bytesPerRow = value;
                // Rows are recomputed from the current logical length so an edited, longer or
                // shorter buffer keeps the right row count.
                _totalRows = (CurrentLength + _bytesPerRow - 1) / _bytesPerRow;
                // Column widths depend on BytesPerRow, so metrics must be recomputed before the
                // scroll bar and repaint use them.
                UpdateFontMetrics();
                UpdateScrollBar();
                Invalidate();
            }
        }
    }

    /// <summary>現在有効なデータ長（編集中はマージ済みの論理長）</summary>
    public long CurrentLength => _editSession?.Length ?? _fileSize;

    // ===== バイトツールチップ =====
    private readonly ToolTip _byteTip = new() { ShowAlways = true, AutoPopDelay = 5000 };
    /// <summary>
    /// Hover delay of 500 ms before the byte tooltip appears; it is restarted whenever the pointer
    /// moves to another byte.
    /// </summary>
    private readonly System.Windows.Forms.Timer _tipTimer = new() { Interval = 500 };
    /// <summary>
    /// Byte waiting for the hover timer; -1 means none, and the timer tick then does nothing.
    /// </summary>
    private long _pendingTipOffset = -1;
    private Point _pendingTipPos;
    private long _shownTipOffset = -1;                 // 現在ツールチップを表示中のオフセット（-1=非表示）

    // ===== 単一選択 =====
    private long? _selectedOffset;
    /// <summary>
    /// Length used with _selectedOffset when no anchor/end pair exists; NormalizedSelection then
    /// spans _selectedOffset .. _selectedOffset + _selectedLength - 1.
    /// </summary>
    private int  _selectedLength = 1;

    // ===== 構造ビュー由来の複数選択ハイライト =====
    private readonly List<HexFieldHighlightRange> _structureHighlights = new();

    // ===== キャレットブリンク =====
    private readonly System.Windows.Forms.Timer _caretTimer;
    /// <summary>
    /// Flipped by the caret timer; input handlers set it true so the caret shows right after a
    /// move.
    /// </summary>
    private bool _caretVisible = true;

    // ===== 編集モード =====
    private HexEditSession? _editSession;
    /// <summary>
    /// True inserts typed or pasted bytes before the caret; false overwrites in place.
    /// </summary>
    private bool _insertMode;
    /// <summary>
    /// Logical offset in the session; after inserting at the end it can equal the session Length,
    /// one past the last byte.
    /// </summary>
    private long _editCaretOffset;
    /// <summary>
    /// True after the first hex digit of a byte has been typed; any caret move, Delete, Backspace
    /// or mode switch clears it.
    /// </summary>
    private bool _pendingHighNibble;
    /// <summary>
    /// Value 0..15 of the first typed digit, shifted into the high half when the second digit
    /// arrives.
    /// </summary>
    private int  _pendingHighNibbleVal;

    /// <summary>
    /// Edit mode is defined only by a session being attached, so every edit path tests
    /// _editSession.
    /// </summary>
    public bool IsEditMode => _editSession != null;

    public event EventHandler? RequestStartEditMode;
    public event EventHandler<bool>? RequestEndEditMode; // true=保存して終了, false=破棄して終了
    public event EventHandler? RequestFillSelection;     // 任意値FILL: バー外ダイアログを開く
    public event EventHandler<string>? PasteWarning;     // ペースト警告メッセージ
    public event EventHandler? RequestKeyGuide;          // F1: キー操作ガイドを表示
    public event EventHandler? RequestSaveAs;            // 名前を付けて保存
    public event EventHandler? RequestChangeList;        // 変更一覧ダイアログ
    public event EventHandler? RequestSavePreview;       // 保存前プレビュー
    public event EventHandler? RequestExportSelection;   // 選択範囲をファイルにエクスポート
    public event EventHandler? RequestInsertFromFile;    // ファイルから挿入
    public event EventHandler? RequestPasteAsText;       // テキストとして貼り付け
    public event EventHandler? RequestHashSelection;     // 選択範囲のハッシュ計算
    public event EventHandler? RequestByteAnalysis;      // バイト使用頻度分析
    public event EventHandler<string>? EditError;        // 編集操作のエラー通知
    public event EventHandler? RequestFindReplace;       // 検索と置換
    public event EventHandler? BookmarksChanged;         // ブックマーク追加/削除/クリア
    public event EventHandler? RequestBookmarkList;      // ブックマーク一覧ダイアログ

    /// <summary>
    /// Stores the palette used by all drawing and repaints; the header and rows read _theme on each
    /// paint.
    /// </summary>
    public void ApplyTheme(ViewerTheme theme)
    {
        _theme = theme;
        BackColor = theme.HexBackground;
        Invalidate();
    }

    // ブックマーク一覧（バー外表示）の提供。Offset順で返す。
    public IReadOnlyList<(long Offset, string Preview, string Comment)> GetBookmarksWithInfo()
        => _bookmarks.Values.OrderBy(e => e.Offset).Select(e => (e.Offset, e.Preview, e.Comment)).ToList();

    /// <summary>
    /// Reflects the in-memory dictionary, which OpenFile refills from the saved bookmark file.
    /// </summary>
    public bool HasBookmarks => _bookmarks.Count > 0;

    // ===== 選択ユーティリティ =====
    private (long Start, long End) NormalizedSelection =>
        _selAnchor.HasValue && _selEnd.HasValue
            ? (_selAnchor!.Value <= _selEnd!.Value ? _selAnchor.Value : _selEnd.Value,
               _selAnchor!.Value <= _selEnd!.Value ? _selEnd.Value : _selAnchor.Value)
            : (_selectedOffset.GetValueOrDefault(), _selectedOffset.GetValueOrDefault() + _selectedLength - 1);

    /// <summary>
    /// A lone _selectedOffset counts as a selection, so copy and menu items work after
    /// ScrollToOffset even without a drag.
    /// </summary>
    private bool HasSelection => _selAnchor.HasValue || _selectedOffset.HasValue;

    /// <summary>現在の選択開始オフセット（hex view のアクティブな選択 anchor を返す）</summary>
    public long? SelectedOffset => _selAnchor ?? _selectedOffset;

    /// <summary>Selected bytes as an inclusive range, lower offset first; null without a selection.</summary>
    public (long Start, long End)? SelectionRange => HasSelection ? NormalizedSelection : null;

    /// <summary>現在の選択バイト数</summary>
    public long SelectedLength => HasSelection ? NormalizedSelection.End - NormalizedSelection.Start + 1 : 0;

    /// <summary>現在の先頭表示オフセット（見たてビュー切替時の同期用）</summary>
    public long? CurrentTopOffset => _firstVisibleRow * BytesPerRow;

    /// <summary>基本ビュー用の「カレットオフセット」（=現在の選択 anchor）。
    /// Edit ビューのキャレット（_editCaretOffset）とは別系統で、見たてビューからの同期に使う。</summary>
    public long? CaretOffset => _selAnchor;

    /// <summary>現在「カーソル」扱いの論理オフセット（基本ビューは選択 anchor、編集中はキャレットオフセット）</summary>
    public long? ActiveOffset => IsEditMode ? _editCaretOffset : (_selAnchor ?? _selectedOffset);

    /// <summary>キャレット／選択 anchor の変更を上位に通知する。</summary>
    public event EventHandler? CaretOffsetChanged;

    /// <summary>
    /// Shared by edit operations so the host can refresh status text and inspectors after the caret
    /// moves.
    /// </summary>
    private void NotifyCaretChanged() => CaretOffsetChanged?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Exposes the blink timer period in milliseconds.
    /// </summary>
    public int CaretBlinkInterval
    {
        get => _caretTimer.Interval;
        // Values under 100 ms are ignored and the old interval stays.
        set { if (value >= 100) _caretTimer.Interval = value; }
    }

    /// <summary>
    /// Used to copy the selection as text, to turn a text search pattern into bytes and to decode
    /// the ASCII column.
    /// </summary>
    private Encoding _encoding = Encoding.UTF8;

    public Encoding TextEncoding
    {
        get => _encoding;
        // A null assignment falls back to UTF-8, and the repaint redecodes the ASCII column.
        set { _encoding = value ?? Encoding.UTF8; Invalidate(); }
    }

    // ===== 検索ハイライト =====
    private string? _highlightPattern;
    /// <summary>
    /// Chooses whether BuildHighlightBytes parses the pattern as hex bytes or encodes it as text.
    /// </summary>
    private bool    _highlightIsHex;

    /// <summary>
    /// Only stores the pattern; it is turned into bytes again on each paint by BuildHighlightBytes.
    /// </summary>
    public void SetHighlight(string? pattern, bool isHexPattern = false)
    {
        _highlightPattern = pattern;
        _highlightIsHex   = isHexPattern;
        Invalidate();
    }

    public HexView()
    {
        // Avoids flicker because each paint clears and redraws the whole client area.
        DoubleBuffered = true;
        BackColor      = _theme.HexBackground;
        ForeColor      = Color.Black;
        Font           = new Font("Consolas", 10f);

        // Docked on the right, so drawing widths subtract _vScrollBar.Width to stay clear of it.
        _vScrollBar.Dock = DockStyle.Right;
        _vScrollBar.Minimum = 0;
        _vScrollBar.Maximum = 100;
        _vScrollBar.SmallChange = 1;
        // LargeChange is also folded into Maximum by UpdateScrollBar, so changing it changes the
        // reachable thumb range.
        _vScrollBar.LargeChange = 16;
        // Scroll events map thumb positions back to rows in HandleVerticalScroll.
        _vScrollBar.Scroll += HandleVerticalScroll;
        Controls.Add(_vScrollBar);

        // UserPaint with AllPaintingInWmPaint routes all drawing through OnPaint, and ResizeRedraw
        // repaints on every size change.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
                 ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);

        // Metrics must exist before the first paint or resize, which divide by _lineHeight.
        UpdateFontMetrics();

        // キャレットブリンクタイマー
        _caretTimer = new System.Windows.Forms.Timer { Interval = 500 };
        // Each tick flips the caret and repaints the whole control, which also redraws the
        // selection cursor in viewer mode.
        _caretTimer.Tick += (_, _) => { _caretVisible = !_caretVisible; Invalidate(); };
        _caretTimer.Start();

        // ツールチップホバータイマー
        _tipTimer.Tick += (_, _) =>
        {
            // Stopped first so the timer fires once per hovered byte rather than repeatedly.
            _tipTimer.Stop();
            // The pointer may have left the hex column after the timer started, which sets the
            // offset to -1.
            if (_pendingTipOffset < 0) return;
            // Reads through ReadBytesAt, so in edit mode the tooltip shows the edited value, not
            // the file value.
            byte b = ReadByteAt(_pendingTipOffset);
            // For byte 0x41 the text lists HEX 41, DEC 65, OCT 101 and BIN 01000001, padded to
            // fixed widths.
            string text =
                $"HEX : {b:X2}\n" +
                $"DEC : {b}\n" +
                $"OCT : {Convert.ToString(b, 8).PadLeft(3, '0')}\n" +
                $"BIN : {Convert.ToString(b, 2).PadLeft(8, '0')}";
            // Recorded so later moves and leaving the control know a tooltip is open and must be
            // hidden.
            _shownTipOffset = _pendingTipOffset;
            // Shown 14 pixels right of and below the pointer so it does not cover the hovered
            // byte, for 5000 ms.
            _byteTip.Show(text, this, _pendingTipPos.X + 14, _pendingTipPos.Y + 14, 5000);
        };

        // ===== 右クリックコンテキストメニュー =====
        var menu = new ContextMenuStrip();

        // Menu texts come from Lang.T keys so the menu follows the selected UI language.
        var selectAllMI = new ToolStripMenuItem(Lang.T("HexView.SelectAll"));
        selectAllMI.Click += (_, _) => SelectAll();
        menu.Items.Add(selectAllMI);

        menu.Items.Add(new ToolStripSeparator());

        var copyAsHexMI     = new ToolStripMenuItem(Lang.T("HexView.CopyAsHex"));
        var copyAsTextMI    = new ToolStripMenuItem(Lang.T("HexView.CopyAsText"));
        var copyNoSpacesMI  = new ToolStripMenuItem(Lang.T("HexView.CopyAsHexNoSpaces"));
        var copyCArrayMI    = new ToolStripMenuItem(Lang.T("HexView.CopyAsCArray"));
        var copyBase64MI    = new ToolStripMenuItem(Lang.T("HexView.CopyAsBase64"));

        // Space-separated hex and text copies share CopySelection; the other formats go through
        // CopySelectionAs.
        copyAsHexMI.Click     += (_, _) => CopySelection(asHex: true);
        copyAsTextMI.Click    += (_, _) => CopySelection(asHex: false);
        copyNoSpacesMI.Click  += (_, _) => CopySelectionAs(CopyFormat.HexNoSpaces);
        copyCArrayMI.Click    += (_, _) => CopySelectionAs(CopyFormat.CArray);
        copyBase64MI.Click    += (_, _) => CopySelectionAs(CopyFormat.Base64);

        menu.Items.Add(copyAsHexMI);
        menu.Items.Add(copyNoSpacesMI);
        menu.Items.Add(copyAsTextMI);
        menu.Items.Add(copyCArrayMI);
        menu.Items.Add(copyBase64MI);

        var sep2 = new ToolStripSeparator();
        menu.Items.Add(sep2);
        var fillSubmenu     = new ToolStripMenuItem(Lang.T("HexView.FillSubmenu"));
        var fillCustomMI    = new ToolStripMenuItem(Lang.T("HexView.FillCustom"));
        var fillFFMI        = new ToolStripMenuItem(Lang.T("HexView.FillFF"));
        var fillRandomMI    = new ToolStripMenuItem(Lang.T("HexView.FillRandom"));
        // A custom fill value needs a dialog, so the host is asked to show it and later call
        // FillSelection.
        fillCustomMI.Click  += (_, _) => RequestFillSelection?.Invoke(this, EventArgs.Empty);
        // Fixed-value and random fills act directly on the session through FillSelection and
        // FillSelectionRandom.
        fillFFMI.Click      += (_, _) => FillSelection(0xFF);
        fillRandomMI.Click  += (_, _) => FillSelectionRandom();
        fillSubmenu.DropDownItems.Add(fillFFMI);
        fillSubmenu.DropDownItems.Add(fillRandomMI);
        fillSubmenu.DropDownItems.Add(new ToolStripSeparator());
        fillSubmenu.DropDownItems.Add(fillCustomMI);
        menu.Items.Add(fillSubmenu);

        var invertMI = new ToolStripMenuItem(Lang.T("HexView.InvertSelection"));
        invertMI.Click += (_, _) => InvertSelection();
        menu.Items.Add(invertMI);

        var endianSubmenu  = new ToolStripMenuItem(Lang.T("HexView.EndianSwapSubmenu"));
        var endian2MI      = new ToolStripMenuItem(Lang.T("HexView.EndianSwap2"));
        var endian4MI      = new ToolStripMenuItem(Lang.T("HexView.EndianSwap4"));
        var endian8MI      = new ToolStripMenuItem(Lang.T("HexView.EndianSwap8"));
        // Each item swaps byte order in units of the given width inside the selection.
        endian2MI.Click    += (_, _) => EndianSwapSelection(2);
        endian4MI.Click    += (_, _) => EndianSwapSelection(4);
        endian8MI.Click    += (_, _) => EndianSwapSelection(8);
        endianSubmenu.DropDownItems.Add(endian2MI);
        endianSubmenu.DropDownItems.Add(endian4MI);
        endianSubmenu.DropDownItems.Add(endian8MI);
        menu.Items.Add(endianSubmenu);

        var sep3 = new ToolStripSeparator();
        menu.Items.Add(sep3);
        var exportSelMI   = new ToolStripMenuItem(Lang.T("HexView.ExportSelection"));
        var insertFileMI  = new ToolStripMenuItem(Lang.T("HexView.InsertFromFile"));
        var pasteTextMI   = new ToolStripMenuItem(Lang.T("HexView.PasteAsText"));
        // Export, insert-from-file and paste-as-text need file or text dialogs, so they are raised
        // as events for the host.
        exportSelMI.Click  += (_, _) => RequestExportSelection?.Invoke(this, EventArgs.Empty);
        insertFileMI.Click += (_, _) => RequestInsertFromFile?.Invoke(this, EventArgs.Empty);
        pasteTextMI.Click  += (_, _) => RequestPasteAsText?.Invoke(this, EventArgs.Empty);
        menu.Items.Add(exportSelMI);
        menu.Items.Add(insertFileMI);
        menu.Items.Add(pasteTextMI);

        var sep4 = new ToolStripSeparator();
        menu.Items.Add(sep4);
        var hashMI        = new ToolStripMenuItem(Lang.T("HexView.HashSelection"));
        var byteAnalysisMI = new ToolStripMenuItem(Lang.T("HexView.ByteAnalysis"));
        // Hash and byte-frequency results are computed by the host, which reads bytes back through
        // ReadBytesAt.
        hashMI.Click         += (_, _) => RequestHashSelection?.Invoke(this, EventArgs.Empty);
        byteAnalysisMI.Click += (_, _) => RequestByteAnalysis?.Invoke(this, EventArgs.Empty);
        menu.Items.Add(hashMI);
        menu.Items.Add(byteAnalysisMI);

        // ===== ブックマーク =====
        var sep5 = new ToolStripSeparator();
        menu.Items.Add(sep5);
        var bookmarkToggleMI = new ToolStripMenuItem(Lang.T("HexView.BookmarkToggle"));
        var bookmarkListMI   = new ToolStripMenuItem(Lang.T("HexView.BookmarkList"));
        // Only the shortcut label; the key itself is handled by the Ctrl+B branch in OnKeyDown.
        bookmarkToggleMI.ShortcutKeyDisplayString = "Ctrl+B";
        bookmarkToggleMI.Click += (_, _) => ToggleBookmark();
        // The list dialog is owned by the host, which uses GetBookmarksWithInfo, JumpToBookmark
        // and the bookmark edit methods.
        bookmarkListMI.Click   += (_, _) => RequestBookmarkList?.Invoke(this, EventArgs.Empty);
        menu.Items.Add(bookmarkToggleMI);
        menu.Items.Add(bookmarkListMI);

        // ===== 検索と置換 =====
        var sep5b = new ToolStripSeparator();
        menu.Items.Add(sep5b);
        var findReplaceMI = new ToolStripMenuItem(Lang.T("HexView.FindReplace"));
        findReplaceMI.Click += (_, _) => RequestFindReplace?.Invoke(this, EventArgs.Empty);
        menu.Items.Add(findReplaceMI);

        var sep6 = new ToolStripSeparator();
        menu.Items.Add(sep6);
        var changeListMI   = new ToolStripMenuItem(Lang.T("HexView.ChangeList"));
        var savePreviewMI  = new ToolStripMenuItem(Lang.T("HexView.SavePreview"));
        var saveAsMI       = new ToolStripMenuItem(Lang.T("HexView.SaveAs"));
        changeListMI.Click  += (_, _) => RequestChangeList?.Invoke(this, EventArgs.Empty);
        savePreviewMI.Click += (_, _) => RequestSavePreview?.Invoke(this, EventArgs.Empty);
        saveAsMI.Click      += (_, _) => RequestSaveAs?.Invoke(this, EventArgs.Empty);
        menu.Items.Add(changeListMI);
        menu.Items.Add(savePreviewMI);
        menu.Items.Add(saveAsMI);

        var sepEdit = new ToolStripSeparator();
        menu.Items.Add(sepEdit);

        var startEditMI  = new ToolStripMenuItem(Lang.T("HexView.StartEditMode"));
        var endSaveMI    = new ToolStripMenuItem(Lang.T("HexView.SaveAndExitEdit"));
        var endDiscardMI = new ToolStripMenuItem(Lang.T("HexView.DiscardAndExitEdit"));
        startEditMI.Click  += (_, _) => RequestStartEditMode?.Invoke(this, EventArgs.Empty);
        // true asks the host to save and leave edit mode, false to discard; the host decides
        // whether to call EndEditMode.
        endSaveMI.Click    += (_, _) => RequestEndEditMode?.Invoke(this, true);
        endDiscardMI.Click += (_, _) => RequestEndEditMode?.Invoke(this, false);
        menu.Items.Add(startEditMI);
        menu.Items.Add(endSaveMI);
        menu.Items.Add(endDiscardMI);

        var sep8 = new ToolStripSeparator();
        menu.Items.Add(sep8);
        var keyGuideMI = new ToolStripMenuItem(Lang.T("HexView.ShowKeyGuide"));
        keyGuideMI.Click += (_, _) => RequestKeyGuide?.Invoke(this, EventArgs.Empty);
        menu.Items.Add(keyGuideMI);

        // Recomputed every time the menu opens, so item states follow the current selection and
        // mode without other bookkeeping.
        menu.Opening += (_, _) =>
        {
            bool hasSel = HasSelection;
            bool isEdit = IsEditMode;
            // Fill, invert and endian swap change bytes, so they appear only when both a session
            // and a selection exist.
            bool showFill = isEdit && hasSel;

            // Copy items stay visible but are disabled without a selection.
            copyAsHexMI.Enabled    = hasSel;
            copyAsTextMI.Enabled   = hasSel;
            copyNoSpacesMI.Enabled = hasSel;
            copyCArrayMI.Enabled   = hasSel;
            copyBase64MI.Enabled   = hasSel;

            // 編集系メニューは編集モードかつ選択ありの時のみ表示
            sep2.Visible = showFill;
            fillSubmenu.Visible = showFill;
            invertMI.Visible = showFill;
            endianSubmenu.Visible = showFill;

            // エクスポート: 選択範囲あり
            // ファイル挿入・テキスト貼り付け: 編集モードのみ（選択不要）
            bool showExport = hasSel || isEdit;
            // The separator shows whenever one of the export, insert or paste items below it is
            // visible.
            sep3.Visible       = showExport;
            exportSelMI.Visible  = hasSel;
            exportSelMI.Enabled  = hasSel;
            insertFileMI.Visible = isEdit;
            pasteTextMI.Visible  = isEdit;

            // Hash and analysis items are hidden, not just disabled, without a selection.
            sep4.Visible        = hasSel;
            hashMI.Visible      = hasSel;
            hashMI.Enabled      = hasSel;
            byteAnalysisMI.Visible = hasSel;
            byteAnalysisMI.Enabled = hasSel;

            // ブックマーク: ファイル読込中は常時表示。追加は編集モード不要
            bool showBm = _filePath != null;
            // Bookmarks need an open file for their storage path, so the group shows only once a
            // file is loaded.
            sep5.Visible            = showBm;
            bookmarkToggleMI.Visible = showBm;
            bookmarkListMI.Visible   = showBm;
            // Toggling needs a target offset; ActiveOffset is the edit caret while editing and the
            // selection anchor otherwise.
            bookmarkToggleMI.Enabled = showBm && ActiveOffset.HasValue;
            bookmarkListMI.Enabled   = showBm;
            // When a bookmark already sits at the target offset the same item is relabelled as a
            // remove action.
            if (showBm && ActiveOffset.HasValue && _bookmarks.ContainsKey(ActiveOffset.Value))
                bookmarkToggleMI.Text = Lang.T("HexView.BookmarkRemove");
            else
                bookmarkToggleMI.Text = Lang.T("HexView.BookmarkToggle");

            // Find/replace, change list, preview, save-as, the exit items and the key guide only
            // act on an edit session.
            bool showEditGroup = isEdit;
            sep5b.Visible         = showEditGroup;
            findReplaceMI.Visible = showEditGroup;

            sep6.Visible           = showEditGroup;
            changeListMI.Visible   = showEditGroup;
            savePreviewMI.Visible  = showEditGroup;
            saveAsMI.Visible       = showEditGroup;

            // Start and the two exit items are mutually exclusive, so exactly one of the two
            // groups is visible.
            startEditMI.Visible  = !showEditGroup;
            endSaveMI.Visible    = showEditGroup;
            endDiscardMI.Visible = showEditGroup;
            sep8.Visible         = showEditGroup;
            keyGuideMI.Visible   = showEditGroup;
        };

        // Assigned last so every item and the Opening handler are in place before the menu can
        // open.
        ContextMenuStrip = menu;
    }

    /// <summary>
    /// Releases the cached file stream, both timers and both tooltips when the control is disposed.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            CloseReadStream();
            _caretTimer.Dispose();
            _tipTimer.Dispose();
            _byteTip.Dispose();
            _bookmarkTooltip.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Switching files leaves any edit session first, then resets scroll, selection, highlights and
    /// bookmarks before measuring the new file.
    /// </summary>
    public void OpenFile(string filePath)
    {
        // EndEditMode disposes the session, so unsaved edits are dropped here without asking.
        if (_editSession != null) EndEditMode();

        // Closes the stream to the previous file so EnsureReadStream opens the new path.
        CloseReadStream();
        _filePath         = filePath;
        _firstVisibleRow  = 0;
        _selectedOffset   = null;
        _selAnchor        = null;
        _selEnd           = null;
        _structureHighlights.Clear();
        // Bookmarks of the previous file are cleared before the new file's saved set is merged in
        // by LoadBookmarks.
        _bookmarks.Clear();
        if (filePath != null) LoadBookmarks(filePath);

        // A missing path leaves the size at 0, which makes OnPaint draw the placeholder.
        if (filePath != null && File.Exists(filePath))
            _fileSize = EnsureReadStream()?.Length ?? 0;
        else
            _fileSize = 0;

        // Uses _fileSize directly because no session can be attached at this point.
        _totalRows = (_fileSize + BytesPerRow - 1) / BytesPerRow;
        UpdateScrollBar();
        Invalidate();
        // Raised even though no byte is selected so listeners clear positions that belonged to the
        // previous file.
        CaretOffsetChanged?.Invoke(this, EventArgs.Empty); // ファイルロード時もanchorリセットを通知
    }

    /// <summary>
    /// Read by the host to show INS or OVR outside the control.
    /// </summary>
    public bool InsertMode => _insertMode;

    /// <summary>編集セッションが既に破棄されていればtrue</summary>
    public bool IsSessionDisposed => _editSession?.IsDisposed ?? false;

    // ===== 編集セッション管理 =====

    public void StartEditMode(HexEditSession session, bool insertModeDefault)
    {
        CloseReadStream();   // ReadBytesAtがセッション経由になるので、副ストリームを残さない
        // The control keeps the session until EndEditMode, which disposes it.
        _editSession      = session;
        _insertMode       = insertModeDefault;
        // Editing starts at the viewer selection anchor, or at offset 0 when nothing is selected.
        _editCaretOffset  = _selAnchor ?? 0;
        // A half-typed byte from an earlier session must not carry into this one.
        _pendingHighNibble = false;
        Invalidate();
    }

    /// <summary>
    /// Detaches and disposes the session; reads then go back to the file, whose stream
    /// EnsureReadStream reopens on the next read.
    /// </summary>
    public void EndEditMode()
    {
        _editSession?.Dispose();
        _editSession      = null;
        _pendingHighNibble = false;
        Invalidate();
    }

    public Task SaveEditSessionAsync(bool createBackup)
    {
        // Saving is only valid while a session is attached; callers check IsEditMode first.
        if (_editSession == null) throw new InvalidOperationException("編集モードではありません");
        return _editSession.SaveAsync(createBackup);
    }

    /// <summary>編集セッションを指定パスに保存（セッションは終了しない）</summary>
    public Task SaveEditSessionAsAsync(string destPath, CancellationToken ct = default)
    {
        // Same precondition as SaveEditSessionAsync; the session stays open after writing to the
        // new path.
        if (_editSession == null) throw new InvalidOperationException("編集モードではありません");
        return _editSession.SaveAsAsync(destPath, ct);
    }

    /// <summary>
    /// Empty when not editing, which also lets the mini map draw nothing for changes.
    /// </summary>
    public IReadOnlyList<(long Offset, long Length, bool IsDeleted)> GetChangedRanges()
        => _editSession?.GetChangedRanges() ?? [];

    /// <summary>指定範囲の各バイトが編集済みかどうかをフラグ配列に書き込む。</summary>
    public void GetModifiedByteFlags(long startOffset, bool[] dest, int count)
        => _editSession?.GetModifiedByteFlags(startOffset, dest, count);

    /// <summary>任意長置換: 編集セッション経由で1件置換。</summary>
    public long? ReplaceNext(byte[] from, byte[]? fromMasks, byte[] to, long startFrom, bool forward = true)
        => AfterReplace(_editSession?.ReplaceNext(from, fromMasks, to, startFrom, forward));

    /// <summary>
    /// Returns 0 when no session is attached, since the null result is mapped to 0.
    /// </summary>
    public int ReplaceAll(byte[] from, byte[]? fromMasks, byte[] to)
        => AfterReplace(_editSession?.ReplaceAll(from, fromMasks, to)) ?? 0;

    // A replacement of another length changes the row count.
    private T AfterReplace<T>(T result)
    {
        // Replacements of a different length change the logical length, so rows, scroll bar and
        // paint are refreshed even when nothing was replaced.
        RefreshTotalRows();
        UpdateScrollBar();
        Invalidate();
        return result;
    }

    /// <summary>編集モード中の単発Undo</summary>
    public bool CanUndo => _editSession?.CanUndo ?? false;

    /// <summary>
    /// Returns false when there is no session or nothing to undo, so the caller can tell whether a
    /// step was taken.
    /// </summary>
    public bool TryUndo()
    {
        if (_editSession == null || !_editSession.CanUndo) return false;
        _editSession.Undo();
        Invalidate();
        // The caret offset itself is left unchanged; listeners only re-read values at it.
        CaretOffsetChanged?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>見たてビュー等の外部操作から「構造フィールドへ直接書き込み」するための入口。</summary>
    public bool TryOverwriteBytes(long fileOffset, byte[] data)
    {
        // Refuses empty data and does nothing outside edit mode, so a structure view cannot write
        // to the file directly.
        if (_editSession == null || data.Length == 0) return false;
        // The start offset must lie inside the current logical data; writing exactly at Length is
        // refused.
        if (fileOffset < 0 || fileOffset >= _editSession.Length) return false;
        _editSession.OverwriteBytes(fileOffset, data);
        Invalidate();
        return true;
    }

    /// <summary>構造フィールドへのバイト挿入（VarIntなど可変長用）。
    /// offset=_editSession.Length を許容（末尾への挿入）。</summary>
    public bool TryInsertBytes(long fileOffset, byte[] data)
    {
        if (_editSession == null || data.Length == 0) return false;
        // Unlike overwrite, offset == Length is accepted, which appends the bytes after the last
        // byte.
        if (fileOffset < 0 || fileOffset > _editSession.Length) return false;
        _editSession.InsertBytes(fileOffset, data);
        Invalidate();
        return true;
    }

    /// <summary>構造フィールドの範囲をまるごと削除。
    /// 指定範囲を末尾側から DeleteByte でバイト削除する。範囲が現在長を超える場合は丸める。</summary>
    public bool TryDeleteBytes(long fileOffset, int count)
    {
        // Non-positive counts and starts outside the data are refused before anything is deleted.
        if (_editSession == null || count <= 0) return false;
        if (fileOffset < 0 || fileOffset >= _editSession.Length) return false;
        // Clips to the data end: with Length 10, offset 8 and count 5, actual is 2, so bytes 9 and
        // then 8 are deleted.
        int actual = (int)Math.Min(count, _editSession.Length - fileOffset);
        // 後ろから削除（オフセットが前詰めされないように）
        for (int i = actual - 1; i >= 0; i--)
            _editSession.DeleteByte(fileOffset + i);
        Invalidate();
        return true;
    }

    /// <summary>構造フィールドの範囲を指定値でFILL（構造ビュー上書きダイアログ用）。</summary>
    public bool TryFillBytes(long fileOffset, long count, byte value)
    {
        // Fills only inside the current data and never grows the data.
        if (_editSession == null || count <= 0) return false;
        if (fileOffset < 0 || fileOffset >= _editSession.Length) return false;
        // Clips like TryDeleteBytes: Length 10, offset 8 and count 5 fill 2 bytes.
        long actual = Math.Min(count, _editSession.Length - fileOffset);
        _editSession.FillBytes(fileOffset, actual, value);
        Invalidate();
        return true;
    }

    /// <summary>編集セッションの差分統計（情報パネル用）。非編集時は null / 0。</summary>
    public long? EditSessionOriginalLength => _editSession?.OriginalLength;
    /// <summary>
    /// The counters fall back to 0 outside edit mode, while the original length falls back to null.
    /// </summary>
    public long  EditSessionInsertedBytes  => _editSession?.TotalInsertedBytes ?? 0;
    public long  EditSessionDeletedBytes   => _editSession?.TotalDeletedBytes ?? 0;
    public long  EditSessionOverwrittenBytes => _editSession?.TotalOverwrittenBytes ?? 0;

    // ===== 構造ビューハイライト =====

    /// <summary>構造ビュー等から渡された色分け範囲を基本ビューに反映する。</summary>
    public void SetStructureHighlights(IEnumerable<HexFieldHighlightRange> ranges)
    {
        // Replaces, not merges, the previous set of highlights.
        _structureHighlights.Clear();
        if (ranges != null)
            foreach (var r in ranges) if (r.Length > 0) _structureHighlights.Add(r);
        Invalidate();
    }

    /// <summary>外部からオフセットへスクロール＋選択（見たてビュー等からの同期）。</summary>
    public void ScrollToOffset(long offset, int highlightLength = 1)
    {
        // Nothing to select in empty data, so the call is ignored.
        if (CurrentLength == 0) return;
        // Clamps into the data: with CurrentLength 100, an offset of 250 becomes 99 and -5 becomes
        // 0.
        offset = Math.Max(0, Math.Min(offset, CurrentLength - 1));
        // Puts the target row at the top; ClampFirstVisibleRow below pulls it back when that would
        // scroll past the last page.
        _firstVisibleRow = offset / BytesPerRow;
        _selectedOffset = offset;
        // The selection covers highlightLength bytes from the target, kept as both the
        // single-range fields and the anchor/end pair.
        _selectedLength = Math.Max(1, highlightLength);
        _selAnchor = offset;
        _selEnd = offset + highlightLength - 1;
        // In edit mode the edit caret goes to the target too, so typing, the status bar and the
        // inspector all use the place jumped to.
        if (IsEditMode) { _editCaretOffset = offset; _pendingHighNibble = false; }
        ClampFirstVisibleRow();
        UpdateScrollBar();
        Invalidate();
        CaretOffsetChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>外部（見たてビュー）からバイト列を読み出すため、現在ファイル基準の位置を露出する。</summary>
    public int ReadBytesAt(long offset, byte[] dest, int count)
    {
        // Non-positive counts return 0 without touching the file or session.
        if (count <= 0) return 0;
        // Any failure is reported as 0 bytes read, which OnPaint and the other callers treat as
        // nothing to show.
        try
        {
            return _editSession != null
                ? _editSession.ReadBytes(offset, dest, 0, count)
                : ReadBytesFromFile(offset, dest, count);
        }
        catch { return 0; }
    }

    /// <summary>
    /// Copies the selection as space-separated hex or as text decoded with the current encoding.
    /// </summary>
    private void CopySelection(bool asHex)
    {
        if (!HasSelection || _filePath == null) return;
        var (start, end) = NormalizedSelection;
        long len = end - start + 1;
        // Selections above 16 MiB are skipped silently rather than copied.
        if (len <= 0 || len > 16 * 1024 * 1024) return;

        try
        {
            var buf = new byte[len];
            int read = ReadBytesAt(start, buf, (int)len);
            // BitConverter gives "0A-FF" for bytes 0x0A 0xFF, and the hyphens become spaces: "0A
            // FF".
            string text = asHex
                ? BitConverter.ToString(buf, 0, read).Replace('-', ' ')
                : _encoding.GetString(buf, 0, read);
            ClipboardHelper.SetText(text);
        }
        catch { }
    }

    /// <summary>
    /// Formats offered only by CopySelectionAs; space-separated hex and text go through
    /// CopySelection.
    /// </summary>
    private enum CopyFormat { HexNoSpaces, CArray, Base64 }

    private void CopySelectionAs(CopyFormat fmt)
    {
        if (!HasSelection || _filePath == null) return;
        var (start, end) = NormalizedSelection;
        long len = end - start + 1;
        // Same 16 MiB cap as CopySelection, checked before a buffer is allocated.
        if (len <= 0 || len > 16 * 1024 * 1024) return;

        try
        {
            var buf = new byte[len];
            int read = ReadBytesAt(start, buf, (int)len);
            // For bytes 0x0A 0xFF the results are "0AFF", "{ 0x0A, 0xFF }" and "Cv8=", each using
            // only the bytes actually read.
            string text = fmt switch
            {
                CopyFormat.HexNoSpaces => BitConverter.ToString(buf, 0, read).Replace("-", ""),
                CopyFormat.CArray      => "{ " + string.Join(", ", Enumerable.Range(0, read).Select(i => $"0x{buf[i]:X2}")) + " }",
                CopyFormat.Base64      => Convert.ToBase64String(buf, 0, read),
                _                      => ""
            };
            // An empty string is never placed on the clipboard.
            if (!string.IsNullOrEmpty(text)) ClipboardHelper.SetText(text);
        }
        catch { }
    }

    /// <summary>
    /// Selects from offset 0 through the last logical byte, so in edit mode the edited length is
    /// used.
    /// </summary>
    private void SelectAll()
    {
        if (CurrentLength == 0) return;
        _selAnchor = 0;
        _selEnd    = CurrentLength - 1;
        Invalidate();
    }

    // ===== 選択範囲の一括編集操作 =====
    public void FillSelection(byte value)
    {
        // Needs both a session and a selection; the selection is used in ascending order whatever
        // direction it was made in.
        if (_editSession == null || !HasSelection) return;
        var (start, end) = NormalizedSelection;
        long len = end - start + 1;
        if (len <= 0) return;
        _editSession.FillBytes(start, len, value);
        // Rows are recomputed after every bulk operation, even for ones that keep the length, so
        // all paths leave the view consistent.
        RefreshTotalRows();
        // Keeps the edit caret on screen, which may scroll away from the filled range.
        ScrollToEditCaret();
        Invalidate();
        NotifyCaretChanged();
    }

    public void FillSelectionRandom()
    {
        if (_editSession == null || !HasSelection) return;
        var (start, end) = NormalizedSelection;
        long len = end - start + 1;
        if (len <= 0) return;
        try
        {
            // The session signals a range it cannot handle with ArgumentOutOfRangeException, which
            // is reported as a size error below.
            _editSession.RandomFillBytes(start, len);
            RefreshTotalRows();
            ScrollToEditCaret();
            Invalidate();
            NotifyCaretChanged();
        }
        catch (ArgumentOutOfRangeException)
        {
            // Reported through EditError so the host shows the message; no bytes are changed in
            // this case.
            EditError?.Invoke(this, Lang.T("HexEdit.Error.TooLarge"));
        }
    }

    public void InvertSelection()
    {
        if (_editSession == null || !HasSelection) return;
        var (start, end) = NormalizedSelection;
        long len = end - start + 1;
        if (len <= 0) return;
        try
        {
            // Inverts each byte of the selection, with the same size error handling as the random
            // fill.
            _editSession.InvertBytes(start, len);
            RefreshTotalRows();
            ScrollToEditCaret();
            Invalidate();
            NotifyCaretChanged();
        }
        catch (ArgumentOutOfRangeException)
        {
            EditError?.Invoke(this, Lang.T("HexEdit.Error.TooLarge"));
        }
    }

    /// <summary>指定バイトサイズ単位でエンディアンを反転する(2/4/8バイト)。</summary>
    public void EndianSwapSelection(int unitSize)
    {
        // Swaps byte order for each complete unit of unitSize bytes in the selection.
        if (_editSession == null || !HasSelection) return;
        var (start, end) = NormalizedSelection;
        long len = end - start + 1;
        // A selection shorter than one unit is ignored; three selected bytes with a unit of 4
        // change nothing.
        if (len < unitSize) return;
        try
        {
            _editSession.EndianSwap(start, len, unitSize);
            RefreshTotalRows();
            ScrollToEditCaret();
            Invalidate();
            NotifyCaretChanged();
        }
        catch (ArgumentOutOfRangeException)
        {
            EditError?.Invoke(this, Lang.T("HexEdit.Error.TooLarge"));
        }
    }

    /// <summary>
    /// The search methods below only work in edit mode and return null otherwise, so callers search
    /// the file elsewhere.
    /// </summary>
    public long? FindBytesForwardWildcard(byte[] pattern, bool[] wildcards, long startFrom) =>
        _editSession?.FindBytesForwardWildcard(pattern, wildcards, startFrom);

    public long? FindBytesBackwardWildcard(byte[] pattern, bool[] wildcards, long startFrom) =>
        _editSession?.FindBytesBackwardWildcard(pattern, wildcards, startFrom);

    public long? FindBytesForwardMasked(byte[] pattern, byte[] masks, long startFrom) =>
        _editSession?.FindBytesForwardMasked(pattern, masks, startFrom);

    public long? FindBytesBackwardMasked(byte[] pattern, byte[] masks, long startFrom) =>
        _editSession?.FindBytesBackwardMasked(pattern, masks, startFrom);

    /// <summary>編集モードでキャレット位置にバイト列を挿入する</summary>
    public void InsertBytesAtCaret(byte[] data)
    {
        // Inserts before the caret and leaves the caret after the new bytes: caret 5 plus 3 bytes
        // gives caret 8.
        if (_editSession == null || data == null || data.Length == 0) return;
        _editSession.InsertBytes(_editCaretOffset, data);
        _editCaretOffset += data.Length;
        RefreshTotalRows();
        ScrollToEditCaret();
        Invalidate();
        NotifyCaretChanged();
    }

    /// <summary>編集モードでキャレット位置に上書き（末尾超過分は無視）</summary>
    public void OverwriteBytesAtCaret(byte[] data)
    {
        if (_editSession == null || data == null || data.Length == 0) return;
        // Overwrites without growing: with Length 10, caret 8 and 5 bytes, only 2 are written.
        int actual = (int)Math.Min(data.Length, _editSession.Length - _editCaretOffset);
        if (actual <= 0) return;
        // Slicing copies the first bytes only when the data would run past the end.
        var slice = actual == data.Length ? data : data[..actual];
        _editSession.OverwriteBytes(_editCaretOffset, slice);
        // The caret stops on the last byte: in the example above it becomes min(10, 9) = 9.
        _editCaretOffset = Math.Min(_editCaretOffset + actual, _editSession.Length - 1);
        RefreshTotalRows();
        ScrollToEditCaret();
        Invalidate();
        NotifyCaretChanged();
    }

    /// <summary>検索バー等からの編集モード検索。HexSearchService の代替。</summary>
    public long? FindBytesForward(byte[] pattern, long startFrom) =>
        _editSession?.FindBytesForward(pattern, startFrom);

    /// <summary>
    /// Backward counterpart of FindBytesForward, also null outside edit mode.
    /// </summary>
    public long? FindBytesBackward(byte[] pattern, long startFrom) =>
        _editSession?.FindBytesBackward(pattern, startFrom);

    // ===== Layout =====

    protected override void OnFontChanged(EventArgs e)
    {
        base.OnFontChanged(e);
        // Metrics depend on the font, so they are recomputed before the repaint.
        UpdateFontMetrics();
        Invalidate();
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // A new height changes VisibleRowCount and so the scroll range.
        UpdateScrollBar();
        Invalidate();
    }

    // ===== Input =====

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        // Each wheel notch direction moves three rows, regardless of the delta size.
        ScrollRows(e.Delta > 0 ? -3 : 3);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Takes focus so the following key presses reach OnKeyDown and OnKeyPress.
        Focus();

        // Only the left button changes the selection; a right click opens the menu with the
        // selection kept.
        if (e.Button != MouseButtons.Left) return;

        var hit = HitTestByte(e.X, e.Y);
        // Clicks on the header, the address column or past the data end change nothing.
        if (hit == null) return;

        // Shift-click extends from the existing anchor and only moves the end.
        if ((Control.ModifierKeys & Keys.Shift) != 0 && _selAnchor.HasValue)
        {
            _selEnd = hit.Value;
        }
        else
        {
            // A plain click starts a new one-byte selection at the hit byte and notifies listeners
            // at once.
            _selAnchor = hit.Value;
            _selEnd    = hit.Value;
            _selectedOffset = hit.Value;
            _selectedLength = 1;
            CaretOffsetChanged?.Invoke(this, EventArgs.Empty);
        }

        // In edit mode the edit caret follows the click and any half-typed byte is dropped.
        if (IsEditMode)
        {
            _editCaretOffset  = hit.Value;
            _pendingHighNibble = false;
        }

        // Starts a drag so OnMouseMove extends _selEnd until the button is released.
        _isDragging  = true;
        _caretVisible = true;
        Invalidate();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);

        // Dragging updates only the moving end; listeners are told when the drag ends, in
        // OnMouseUp.
        if (_isDragging && e.Button == MouseButtons.Left)
        {
            var hit = HitTestByte(e.X, e.Y);
            if (hit != null) { _selEnd = hit.Value; Invalidate(); }
        }

        // バイトツールチップ
        long? hovered = HitTestHexColumnByte(e.X, e.Y);
        // Outside the hex column the pending tooltip is cancelled and any shown one is hidden.
        if (hovered == null)
        {
            _tipTimer.Stop();
            _pendingTipOffset = -1;
            if (_shownTipOffset != -1) { _byteTip.Hide(this); _shownTipOffset = -1; }
        }
        else if (hovered.Value != _pendingTipOffset)
        {
            // A new byte hides the old tooltip and restarts the delay, so the tooltip appears only
            // after the pointer rests on one byte.
            _byteTip.Hide(this);
            _shownTipOffset = -1;
            _pendingTipOffset = hovered.Value;
            _pendingTipPos    = new Point(e.X, e.Y);
            _tipTimer.Stop();
            _tipTimer.Start();
        }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // One notification per drag, sent on release rather than on every move.
        if (_isDragging) { _isDragging = false; CaretOffsetChanged?.Invoke(this, EventArgs.Empty); }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        // Leaving the control cancels the hover timer and hides the tooltip.
        _tipTimer.Stop();
        _pendingTipOffset = -1;
        if (_shownTipOffset != -1) { _byteTip.Hide(this); _shownTipOffset = -1; }
    }

    /// <summary>
    /// Arrow, paging, Home/End, Insert and Delete keys are claimed as input so the form does not
    /// use them for focus navigation.
    /// </summary>
    protected override bool IsInputKey(Keys keyData)
    {
        var key = keyData & Keys.KeyCode;
        if (key is Keys.Up or Keys.Down or Keys.Left or Keys.Right or
                   Keys.PageUp or Keys.PageDown or Keys.Home or Keys.End or
                   Keys.Insert or Keys.Delete)
            return true;
        return base.IsInputKey(keyData);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Edit keys are handled first; any key not handled there falls through to the shared
        // shortcuts below.
        base.OnKeyDown(e);

        if (IsEditMode && _editSession != null)
        {
            // 編集モード専用キー
            if (e.Control && e.KeyCode == Keys.Z)
            {
                // Unlike TryUndo, the key path refreshes rows and clamps the caret, since an
                // undone insert can shorten the data.
                if (_editSession.CanUndo)
                {
                    _editSession.Undo();
                    RefreshTotalRows();
                    // Keeps the caret inside the data: if the undo shortens the data to 4 bytes, a
                    // caret at 6 moves to 3.
                    _editCaretOffset = Math.Min(_editCaretOffset, Math.Max(0, _editSession.Length - 1));
                    ScrollToEditCaret();
                    Invalidate();
                    NotifyCaretChanged();
                }
                // The key is marked handled even when there is nothing to undo.
                e.Handled = true; return;
            }
            if (e.Control && e.KeyCode == Keys.S)
            {
                // Ctrl+S does not save directly; the host gets a save-and-exit request.
                RequestEndEditMode?.Invoke(this, true);
                e.Handled = true; return;
            }
            if (e.Control && e.KeyCode == Keys.V)
            {
                // Ctrl+V pastes clipboard text as hex digits at the caret in the current insert or
                // overwrite mode.
                PasteHex();
                e.Handled = true; return;
            }
            if (e.Control && e.KeyCode == Keys.F)
            {
                RequestFindReplace?.Invoke(this, EventArgs.Empty);
                e.Handled = true; return;
            }
            if (e.KeyCode == Keys.F1)
            {
                RequestKeyGuide?.Invoke(this, EventArgs.Empty);
                e.Handled = true; return;
            }
            if (e.KeyCode == Keys.Insert)
            {
                // Switching modes drops a half-typed byte so it cannot finish in the other mode.
                _insertMode = !_insertMode;
                _pendingHighNibble = false;
                Invalidate();
                e.Handled = true; return;
            }
            if (e.KeyCode == Keys.Escape)
            {
                // Escape asks the host to discard the edits and leave edit mode.
                RequestEndEditMode?.Invoke(this, false);
                e.Handled = true; return;
            }
            if (e.KeyCode == Keys.Delete)
            {
                // Deletes the byte under the caret; nothing happens when the caret is one past the
                // end.
                _pendingHighNibble = false;
                if (_editCaretOffset < _editSession.Length)
                {
                    _editSession.DeleteByte(_editCaretOffset);
                    RefreshTotalRows();
                    // The caret stays put unless it was on the last byte: Length 5 with caret 4
                    // becomes Length 4 with caret 3.
                    _editCaretOffset = Math.Min(_editCaretOffset, Math.Max(0, _editSession.Length - 1));
                    ScrollToEditCaret();
                    Invalidate();
                    NotifyCaretChanged();
                }
                e.Handled = true; return;
            }
            // Backspace first moves the caret left and then deletes that byte, so at offset 0 it
            // does nothing.
            if (e.KeyCode == Keys.Back)
            {
                _pendingHighNibble = false;
                if (_editCaretOffset > 0)
                {
                    _editCaretOffset--;
                    _editSession.DeleteByte(_editCaretOffset);
                    RefreshTotalRows();
                    _editCaretOffset = Math.Min(_editCaretOffset, Math.Max(0, _editSession.Length - 1));
                    ScrollToEditCaret();
                    Invalidate();
                    NotifyCaretChanged();
                }
                e.Handled = true; return;
            }
            // 矢印キー等はナビゲーションへ落とす
            switch (e.KeyCode)
            {
                // Arrow moves keep the caret inside the data and clear any half-typed byte.
                case Keys.Left:
                    if (_editCaretOffset > 0) { _editCaretOffset--; _pendingHighNibble = false; ScrollToEditCaret(); Invalidate(); NotifyCaretChanged(); }
                    e.Handled = true; return;
                case Keys.Right:
                    // Right stops at the last byte, so the one-past-end position is reached only
                    // by inserting there.
                    if (_editCaretOffset < _editSession.Length - 1) { _editCaretOffset++; _pendingHighNibble = false; ScrollToEditCaret(); Invalidate(); NotifyCaretChanged(); }
                    e.Handled = true; return;
                case Keys.Up:
                    // Up moves only when a whole row above exists; from offset 5 at 16 per row it
                    // does nothing.
                    if (_editCaretOffset >= BytesPerRow) { _editCaretOffset -= BytesPerRow; _pendingHighNibble = false; ScrollToEditCaret(); Invalidate(); NotifyCaretChanged(); }
                    e.Handled = true; return;
                case Keys.Down:
                    // Down moves only if the byte one row down exists; otherwise the caret stays.
                    if (_editCaretOffset + BytesPerRow < _editSession.Length) { _editCaretOffset += BytesPerRow; _pendingHighNibble = false; ScrollToEditCaret(); Invalidate(); NotifyCaretChanged(); }
                    e.Handled = true; return;
                case Keys.Home:
                    // Home goes to the start of the caret's row: offset 37 at 16 per row becomes
                    // 32.
                    _editCaretOffset = (_editCaretOffset / BytesPerRow) * BytesPerRow;
                    _pendingHighNibble = false; ScrollToEditCaret(); Invalidate(); e.Handled = true; NotifyCaretChanged(); return;
                case Keys.End:
                    // End goes to the last byte of the row but not past the data: offset 37 gives
                    // 47, or Length - 1 if shorter.
                    _editCaretOffset = Math.Min(((_editCaretOffset / BytesPerRow) + 1) * BytesPerRow - 1, _editSession.Length - 1);
                    _pendingHighNibble = false; ScrollToEditCaret(); Invalidate(); e.Handled = true; NotifyCaretChanged(); return;
                case Keys.PageUp:
                    // Moves one screen of rows back, stopping at offset 0.
                    _editCaretOffset = Math.Max(0, _editCaretOffset - (long)VisibleRowCount * BytesPerRow);
                    _pendingHighNibble = false; ScrollToEditCaret(); Invalidate(); e.Handled = true; NotifyCaretChanged(); return;
                case Keys.PageDown:
                    // Moves one screen forward, stopping at the last byte.
                    _editCaretOffset = Math.Min(_editSession.Length - 1, _editCaretOffset + (long)VisibleRowCount * BytesPerRow);
                    _pendingHighNibble = false; ScrollToEditCaret(); Invalidate(); e.Handled = true; NotifyCaretChanged(); return;
            }
        }

        // 通常キー
        if (e.Control && e.KeyCode == Keys.A)
        {
            // Ctrl+A, Ctrl+C, Ctrl+B and F2 also reach here in edit mode because the edit branch
            // returns only for its own keys.
            SelectAll(); e.Handled = true; return;
        }
        if (e.Control && e.KeyCode == Keys.C)
        {
            // Ctrl+C copies hex; Ctrl+Shift+C copies the bytes as text in the current encoding.
            CopySelection(asHex: !e.Shift);
            e.Handled = true; return;
        }
        // Ctrl+B adds or removes a bookmark at ActiveOffset, which asks for a comment when adding.
        if (e.Control && e.KeyCode == Keys.B) { ToggleBookmark(); e.Handled = true; return; }
        // F2/Shift+F2: 次/前の位置ブックマークへ
        if (e.KeyCode == Keys.F2 && !e.Control && !e.Alt)
        {
            // F2 and Shift+F2 cycle through bookmarks; combinations with Ctrl or Alt are ignored.
            if (e.Shift) JumpToPreviousBookmark(); else JumpToNextBookmark();
            e.Handled = true; return;
        }

        // 非編集時: カレットの移動
        if (!IsEditMode)
        {
            // Viewer-mode navigation moves the selection; in edit mode these keys have already
            // returned above.
            switch (e.KeyCode)
            {
                // With Shift the moving end extends the selection; without it the selection
                // collapses to the new byte.
                case Keys.Left:  MoveViewerCaretBy(-1, e.Shift);                  e.Handled = true; return;
                case Keys.Right: MoveViewerCaretBy(+1, e.Shift);                  e.Handled = true; return;
                case Keys.Up:    MoveViewerCaretBy(-BytesPerRow, e.Shift);        e.Handled = true; return;
                case Keys.Down:  MoveViewerCaretBy(+BytesPerRow, e.Shift);        e.Handled = true; return;
                case Keys.PageUp:   MoveViewerCaretBy(-(long)VisibleRowCount * BytesPerRow, e.Shift); e.Handled = true; return;
                case Keys.PageDown: MoveViewerCaretBy(+(long)VisibleRowCount * BytesPerRow, e.Shift); e.Handled = true; return;
                case Keys.Home:
                    // Ctrl+Home goes to offset 0; plain Home goes to the start of the current row.
                    if (e.Control) MoveViewerCaretTo(0, e.Shift);
                    else MoveViewerCaretTo((CurrentViewerCaretOffset() / BytesPerRow) * BytesPerRow, e.Shift);
                    e.Handled = true; return;
                case Keys.End:
                    // Ctrl+End goes to the last byte; plain End goes to the end of the current
                    // row, clipped to the data.
                    if (e.Control) MoveViewerCaretTo(CurrentLength - 1, e.Shift);
                    else MoveViewerCaretTo(Math.Min(((CurrentViewerCaretOffset() / BytesPerRow) + 1) * BytesPerRow - 1, CurrentLength - 1), e.Shift);
                    e.Handled = true; return;
            }
        }
    }

    protected override void OnKeyPress(KeyPressEventArgs e)
    {
        base.OnKeyPress(e);
        // Typed characters become bytes only in edit mode; in the viewer they are ignored.
        if (!IsEditMode || _editSession == null) return;

        // Upper-casing lets 'a'..'f' count as hex digits as well as 'A'..'F'.
        char ch = char.ToUpper(e.KeyChar);
        if ((ch >= '0' && ch <= '9') || (ch >= 'A' && ch <= 'F'))
        {
            // Converts the digit to its value: 'C' gives 12 and '7' gives 7.
            int nibble = ch >= 'A' ? ch - 'A' + 10 : ch - '0';
            ProcessHexNibble(nibble);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Builds a byte from two keystrokes: the first is stored and shown as pending, the second
    /// completes and applies the byte.
    /// </summary>
    private void ProcessHexNibble(int nibble)
    {
        if (_editSession == null) return;

        if (!_pendingHighNibble)
        {
            // The first digit only repaints to show the pending "X_" marker; no data changes yet.
            _pendingHighNibbleVal = nibble;
            _pendingHighNibble = true;
            Invalidate();
        }
        else
        {
            // The stored digit becomes the high half: pending 0xA followed by 3 gives 0xA3.
            byte value = (byte)((_pendingHighNibbleVal << 4) | nibble);
            _pendingHighNibble = false;

            if (_insertMode)
            {
                // In insert mode the caret may advance to Length, one past the last byte, so
                // further typing keeps appending.
                _editSession.InsertByte(_editCaretOffset, value);
                RefreshTotalRows();
                _editCaretOffset = Math.Min(_editCaretOffset + 1, _editSession.Length);
            }
            else
            {
                // Overwrite is skipped when the caret sits past the last byte, and the caret then
                // stops on the last byte.
                if (_editCaretOffset < _editSession.Length)
                {
                    _editSession.OverwriteByte(_editCaretOffset, value);
                    _editCaretOffset = Math.Min(_editCaretOffset + 1, _editSession.Length - 1);
                }
            }
            // After a completed byte the caret is scrolled into view and listeners are told it
            // moved.
            ScrollToEditCaret();
            Invalidate();
            NotifyCaretChanged();
        }
    }

    private void PasteHex()
    {
        // Pasting only works in edit mode.
        if (_editSession == null) return;
        // Whitespace around the clipboard text is trimmed before parsing.
        string raw = Clipboard.GetText().Trim();
        if (string.IsNullOrEmpty(raw)) return;

        var sb = new StringBuilder(raw.Length);
        // Keeps only hex digits, upper-cased, so "de ad" and "DE-AD" both become "DEAD".
        foreach (char c in raw)
        {
            char u = char.ToUpper(c);
            if ((u >= '0' && u <= '9') || (u >= 'A' && u <= 'F')) sb.Append(u);
        }
        // 貼り付けサイズ警告（MaxPasteMBを超える場合はスキップして警告）
        int rawHexLen = raw.Replace(" ", "").Replace("-", "").Length;
        // Two hex digits per byte, so the default 16 MB limit allows 33,554,432 digits; above it
        // nothing is pasted.
        if (MaxPasteMB > 0 && sb.Length > MaxPasteMB * 1024 * 1024 * 2)
        {
            PasteWarning?.Invoke(this, Lang.T("HexView.PasteTooLarge", MaxPasteMB.ToString()));
            return;
        }
        // 16進数以外の文字が含まれている場合は警告
        if (sb.Length < rawHexLen)
            PasteWarning?.Invoke(this, Lang.T("HexView.PasteSkippedChars"));
        // By this point a warning has been raised if characters other than hex digits, spaces and
        // hyphens were dropped: "AB,CD" keeps 4 digits against a raw length of 5.
        string hexStr = sb.ToString();
        if (hexStr.Length == 0) return;
        // An odd digit count gets a trailing zero: "ABC" becomes "ABC0", giving bytes AB and C0.
        if (hexStr.Length % 2 != 0) hexStr += "0";

        // A half-typed byte is dropped so it cannot mix with the pasted bytes.
        _pendingHighNibble = false;
        int count = hexStr.Length / 2;
        var bytes = new byte[count];
        for (int i = 0; i < count; i++)
            bytes[i] = Convert.ToByte(hexStr.Substring(i * 2, 2), 16);

        // Insert mode puts all bytes before the caret and moves the caret past them.
        if (_insertMode)
        {
            _editSession.InsertBytes(_editCaretOffset, bytes);
            _editCaretOffset += count;
        }
        else
        {
            // Overwrite mode clips to the data end like OverwriteBytesAtCaret and leaves the caret
            // on the last written byte or the last byte.
            int actual = (int)Math.Min(count, _editSession.Length - _editCaretOffset);
            if (actual > 0)
            {
                var slice = actual == count ? bytes : bytes[..actual];
                _editSession.OverwriteBytes(_editCaretOffset, slice);
                _editCaretOffset = Math.Min(_editCaretOffset + actual, _editSession.Length - 1);
            }
        }

        RefreshTotalRows();
        ScrollToEditCaret();
        Invalidate();
        NotifyCaretChanged();
    }

    /// <summary>
    /// Scrolls as little as needed: with 20 visible rows, top row 0 and the caret in row 25, the
    /// top becomes 6.
    /// </summary>
    private void ScrollToEditCaret()
    {
        long row = _editCaretOffset / BytesPerRow;
        if (row < _firstVisibleRow)
            _firstVisibleRow = row;
        else if (row >= _firstVisibleRow + VisibleRowCount)
            _firstVisibleRow = row - VisibleRowCount + 1;
        ClampFirstVisibleRow();
        UpdateScrollBar();
    }

    // ===== Rendering =====

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // The whole area is cleared with the theme background before anything is drawn.
        e.Graphics.Clear(BackColor);

        // With no file, or with empty data, only the placeholder text is drawn.
        if (_filePath == null || CurrentLength == 0)
        {
            DrawPlaceholder(e.Graphics);
            return;
        }

        DrawHeader(e.Graphics);

        int visibleRows   = VisibleRowCount;
        long startFileOff = _firstVisibleRow * BytesPerRow;
        // One buffer holds every visible row; the last row may be partly filled when the data ends
        // on screen.
        var buffer        = new byte[BytesPerRow * visibleRows];
        int readSize      = 0;

        // A single read per paint; it goes through the session in edit mode, so edits show without
        // touching the file.
        readSize = ReadBytesAt(startFileOff, buffer, buffer.Length);
        if (readSize <= 0) return;

        // The search pattern is turned into bytes on each paint, so encoding changes take effect
        // at once.
        byte[] hlBytes = BuildHighlightBytes();
        bool[]? modFlags = null;
        if (IsEditMode && _editSession != null)
        {
            // Modified flags are fetched for exactly the bytes read, indexed from the first
            // visible byte.
            modFlags = new bool[readSize];
            _editSession.GetModifiedByteFlags(startFileOff, modFlags, readSize);
        }

        // Data rows start one line below the header row.
        int y = TopPadding + _lineHeight;
        for (int row = 0; row < visibleRows; row++)
        {
            int bufOff = row * BytesPerRow;
            // Rows past the read data are left blank.
            if (bufOff >= readSize) break;
            long rowFileOffset = startFileOff + bufOff;
            int count = Math.Min(BytesPerRow, readSize - bufOff);
            // The buffer offset doubles as the index into modFlags, since both start at the first
            // visible byte.
            DrawRow(e.Graphics, y, rowFileOffset, buffer, bufOff, count, hlBytes, modFlags, bufOff);
            y += _lineHeight;
        }

        // Drawn last so it sits above the rows at the right edge.
        DrawChangeMiniMap(e.Graphics);
    }

    private void DrawHeader(Graphics g)
    {
        int top = TopPadding;
        // The header turns to a fixed bright background in edit mode so the mode is visible at a
        // glance.
        var headerBg = IsEditMode ? Color.FromArgb(255, 210, 80) : (Color)_theme.HexOffsetColor;
        Color headerFg = IsEditMode ? Color.FromArgb(80, 40, 0) : _theme.HexBackground;

        using (var bg = new SolidBrush(headerBg))
            g.FillRectangle(bg, new Rectangle(0, top, ClientRectangle.Width - _vScrollBar.Width, _lineHeight));

        var offsetRect = new Rectangle(LeftPadding, top, _offsetColWidth, _lineHeight);
        TextRenderer.DrawText(g, Lang.T("HexView.ColHeader.Address"), Font, offsetRect, headerFg, TextFormatFlags.NoPadding);

        int x = LeftPadding + _offsetColWidth;
        for (int i = 0; i < BytesPerRow; i++)
        {
            // An extra character of gap separates the two halves of the row, matching GetHexByteX
            // and the hit tests.
            if (i == BytesPerRow / 2) x += _charWidth;
            TextRenderer.DrawText(g, $"{i:X2}", Font, new Point(x, top), headerFg, TextFormatFlags.NoPadding);
            // Each byte column takes three characters: two digits and a space.
            x += _charWidth * 3;
        }

        using var pen = new Pen(Color.FromArgb(60, _theme.HexNullColor.R, _theme.HexNullColor.G, _theme.HexNullColor.B));
        g.DrawLine(pen, 0, top + _lineHeight - 2, ClientRectangle.Width - _vScrollBar.Width, top + _lineHeight - 2);

        // The ASCII column starts right after the hex column, whose width already includes the
        // separator.
        int asciiX = LeftPadding + _offsetColWidth + _hexColWidth;
        var asciiRect = new Rectangle(asciiX, top, _asciiColWidth, _lineHeight);
        TextRenderer.DrawText(g, "ASCII", Font, asciiRect, headerFg, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding);

        // 編集モード時: ヘッダー右端に [INS]/[OVR] を表示
        if (IsEditMode)
        {
            // The INS/OVR label is drawn right-aligned in the header, left of the scroll bar.
            string modeStr = _insertMode ? Lang.T("HexView.ModeIns") : Lang.T("HexView.ModeOvr");
            var modeRect = new Rectangle(0, top, ClientRectangle.Width - _vScrollBar.Width - Sc(4), _lineHeight);
            TextRenderer.DrawText(g, modeStr, Font, modeRect, Color.FromArgb(120, 40, 0),
                TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
    }

    /// <summary>
    /// Draws one row: row background, structure overlays, bookmark marker, address, hex cells with
    /// caret, ASCII cells, then the selection frame.
    /// </summary>
    private void DrawRow(Graphics g, int y, long rowFileOffset, byte[] buffer, int bufStart, int count,
                         byte[]? hlBytes, bool[]? modFlags = null, int modFlagsOffset = 0)
    {
        var (start, end) = NormalizedSelection;
        // Search matches are looked for only inside this row's bytes, and every byte of each
        // match, including overlapping ones, is flagged.
        bool[] hlFlags = new bool[count];
        if (hlBytes != null && hlBytes.Length > 0)
        {
            // The loop stops where the pattern still fits: 16 bytes and a 3-byte pattern try
            // starts 0 through 13.
            for (int i = 0; i <= count - hlBytes.Length; i++)
            {
                bool match = true;
                for (int j = 0; j < hlBytes.Length; j++)
                    if (buffer[bufStart + i + j] != hlBytes[j]) { match = false; break; }
                if (match) for (int j = 0; j < hlBytes.Length; j++) hlFlags[i + j] = true;
            }
        }

        // The whole row is tinted when any part of the selection overlaps it.
        bool rowHasSelection = HasSelection && start < rowFileOffset + BytesPerRow && end >= rowFileOffset;
        if (rowHasSelection)
        {
            using var rowBg = new SolidBrush(_theme.HexRowHighlight);
            g.FillRectangle(rowBg, new Rectangle(0, y, ClientRectangle.Width - _vScrollBar.Width, _lineHeight));
        }

        // Structure colours go under the text so the digits stay readable.
        DrawStructureOverlays(g, y, rowFileOffset, count);

        // A thin marker at the left edge shows when any byte of the row is bookmarked.
        bool rowHasBookmark = false;
        for (int idx = 0; idx < count; idx++)
            if (_bookmarks.ContainsKey(rowFileOffset + idx)) { rowHasBookmark = true; break; }
        if (rowHasBookmark)
        {
            using var bmBg = new SolidBrush(_theme.BookmarkColor);
            g.FillRectangle(bmBg, new Rectangle(0, y, Sc(4), _lineHeight));
        }

        int x = LeftPadding;
        // X8 is a minimum width, so offsets above 0xFFFFFFFF print with more digits.
        var offsetStr = $"{rowFileOffset:X8}  ";
        TextRenderer.DrawText(g, offsetStr, Font, new Point(x, y), _theme.HexOffsetColor, TextFormatFlags.NoPadding);
        x += _offsetColWidth;

        for (int i = 0; i < BytesPerRow; i++)
        {
            // Same middle gap as in the header so cells line up with the column numbers.
            if (i == BytesPerRow / 2) x += _charWidth;

            if (i < count)
            {
                byte b = buffer[bufStart + i];
                long absOff = rowFileOffset + i;
                bool selected  = HasSelection && absOff >= start && absOff <= end;
                bool highlight = i < hlFlags.Length && hlFlags[i];
                bool modified  = modFlags != null && (modFlagsOffset + i) < modFlags.Length && modFlags[modFlagsOffset + i];

                // Background priority is selection, then search match, then modified byte; other
                // cells get no fill.
                var bg = selected ? (Color)_theme.HexSelectionBg : highlight ? Color.Gold :
                         modified ? Color.FromArgb(255, 230, 140) : Color.Empty;
                if (bg != Color.Empty)
                    using (var sel = new SolidBrush(bg)) g.FillRectangle(sel, new Rectangle(x, y, _charWidth * 2, _lineHeight));

                // Text colour follows the same priority, then classes the byte as zero, printable
                // ASCII 32..126, or other.
                var color = selected ? Color.White : highlight ? Color.Black :
                            (modified ? Color.FromArgb(100, 50, 0) : (b == 0 ? _theme.HexNullColor :
                                      (b >= 32 && b <= 126 ? _theme.HexPrintable : _theme.HexControlColor)));
                TextRenderer.DrawText(g, $"{b:X2}", Font, new Point(x, y), color, TextFormatFlags.NoPadding);

                // ブックマーク下バー表示
                if (_bookmarks.ContainsKey(absOff))
                {
                    // A bookmarked byte also gets a bar under its hex digits, at least one pixel
                    // thick.
                    using var bmBar = new Pen(_theme.BookmarkColor, Math.Max(1, Sc(2)));
                    g.DrawLine(bmBar, x, y + _lineHeight - 2, x + _charWidth * 2, y + _lineHeight - 2);
                }

                // 編集モード: 現在のキャレットバイトにキャレット描画
                if (IsEditMode && absOff == _editCaretOffset && _caretVisible)
                {
                    // Insert mode draws a line before the byte, where new bytes will go; overwrite
                    // mode tints the whole cell.
                    if (_insertMode)
                    {
                        // 挿入モード: 細い垂直線（より見やすく）
                        using var caretPen = new Pen(Color.FromArgb(200, 0, 0, 180), 2f);
                        g.DrawLine(caretPen, x, y + 1, x, y + _lineHeight - 2);
                    }
                    else
                    {
                        // 上書きモード: セル全体を半透明で塗る（下層セルが読める）
                        using var caretBrush = new SolidBrush(Color.FromArgb(100, 0, 0, 200));
                        g.FillRectangle(caretBrush, new Rectangle(x, y, _charWidth * 2, _lineHeight - 1));
                    }
                    // ハーフバイト入力中表示
                    if (_pendingHighNibble)
                    {
                        // Draws the half-typed digit over the cell, e.g. "A_" after typing A.
                        var pending = $"{_pendingHighNibbleVal:X1}_";
                        TextRenderer.DrawText(g, pending, Font, new Point(x, y),
                            Color.DarkRed, TextFormatFlags.NoPadding);
                    }
                }
                else if (!IsEditMode && selected)
                {
                    // 読み取り専用モード: 選択開始位置にカーソル（Notepad風）
                    if (absOff == (HasSelection ? start : _selectedOffset ?? -1) && _caretVisible)
                    {
                        // The branch needs the byte to be selected, so the cursor line is drawn at
                        // the selection start.
                        using var caretPen = new Pen(Color.Black, 2f);
                        g.DrawLine(caretPen, x, y + 1, x, y + _lineHeight - 2);
                    }
                }

                // Advances past the two digits and the spacer, three characters per byte.
                x += _charWidth * 2;
                x += _charWidth; // spacer
            }
            else
            {
                // Missing bytes in the last row still take their width so the ASCII column stays
                // aligned.
                x += _charWidth * 3;
            }
        }

        // One character of gap between hex and ASCII columns, included in _hexColWidth.
        x += _charWidth; // hex/ascii separator

        // ASCIIカラム: マルチバイト文字対応に1Pass全セルデコード
        char[] decoded = DecodeRowToCharMap(buffer, bufStart, count);
        // Each byte gets one ASCII cell; trailing bytes of a multibyte character get an empty
        // cell.
        for (int i = 0; i < BytesPerRow; i++)
        {
            if (i < count)
            {
                // A '\0' marks a trailing byte of a multibyte character; only its background is
                // drawn.
                char c = decoded[i];
                long absOff    = rowFileOffset + i;
                bool selected  = HasSelection && absOff >= start && absOff <= end;
                bool highlight = i < hlFlags.Length && hlFlags[i];
                bool modified  = modFlags != null && (modFlagsOffset + i) < modFlags.Length && modFlags[modFlagsOffset + i];

                // Clipping to one cell stops a wide glyph from drawing into the next cell.
                var clip = g.Clip;
                g.SetClip(new Rectangle(x, y, _charWidth, _lineHeight));

                if (selected)
                {
                    using (var sel = new SolidBrush(_theme.HexSelectionBg))
                    {
                        g.FillRectangle(sel, new Rectangle(x, y, _charWidth, _lineHeight));
                        if (c != 0) TextRenderer.DrawText(g, c.ToString(), Font, new Point(x, y), Color.White, TextFormatFlags.NoPadding);
                    }
                }
                else if (highlight)
                {
                    using (var hl = new SolidBrush(Color.Gold))
                    {
                        g.FillRectangle(hl, new Rectangle(x, y, _charWidth, _lineHeight));
                        if (c != 0) TextRenderer.DrawText(g, c.ToString(), Font, new Point(x, y), Color.Black, TextFormatFlags.NoPadding);
                    }
                }
                else if (modified)
                {
                    using (var mod = new SolidBrush(Color.FromArgb(255, 230, 140)))
                    {
                        g.FillRectangle(mod, new Rectangle(x, y, _charWidth, _lineHeight));
                        if (c != 0) TextRenderer.DrawText(g, c.ToString(), Font, new Point(x, y), Color.FromArgb(100, 50, 0), TextFormatFlags.NoPadding);
                    }
                }
                else if (c != 0)
                {
                    // Dots stand for non-printable bytes and take the null colour; a real '.' byte
                    // gets the same colour.
                    var color = c == '.' ? _theme.HexNullColor : _theme.HexAsciiColor;
                    TextRenderer.DrawText(g, c.ToString(), Font, new Point(x, y), color, TextFormatFlags.NoPadding);
                }

                // Restores the clip saved above so later drawing is not confined to this cell.
                g.Clip = clip;
            }
            x += _charWidth;
        }

        // Drawn after the cells so the frame sits above the backgrounds.
        DrawSelectionFrame(g, y, rowFileOffset, count, start, end);
    }

    private void DrawStructureOverlays(Graphics g, int y, long rowFileOffset, int count)
    {
        // Nothing to do without highlights or for an empty row.
        if (_structureHighlights.Count == 0 || count <= 0) return;

        // この行の絶対オフセット範囲: [rowFileOffset, rowFileOffset + count)
        long rowStart = rowFileOffset;
        long rowEnd   = rowFileOffset + count - 1;

        foreach (var hl in _structureHighlights)
        {
            // Intersects the field with the row: a field at 10 of length 20 in the row 16..31
            // covers indices 0..13.
            long s = Math.Max(rowStart, hl.Offset);
            long e = Math.Min(rowEnd, hl.Offset + hl.Length - 1);
            if (e < s) continue;

            int startIdx = (int)(s - rowStart);
            int endIdx   = (int)(e - rowStart);

            var hexRect   = GetHexRangeRect(y, startIdx, endIdx);
            var asciiRect = GetAsciiRangeRect(y, startIdx, endIdx);
            using var brush = new SolidBrush(hl.Color);
            if (hexRect.Width > 0 && hexRect.Height > 0)
                g.FillRectangle(brush, hexRect);
            if (asciiRect.Width > 0 && asciiRect.Height > 0)
                g.FillRectangle(brush, asciiRect);
        }
    }

    /// <summary>
    /// Draws a thin strip mapping the whole data height onto the window height, with structure
    /// fields, edit changes and the selection.
    /// </summary>
    private void DrawChangeMiniMap(Graphics g)
    {
        if (CurrentLength <= 0) return;

        // Edit changes are only shown in edit mode; outside it the list is empty.
        IReadOnlyList<(long Offset, long Length, bool IsDeleted)> ranges =
            IsEditMode ? GetChangedRanges() : Array.Empty<(long, long, bool)>();

        bool hasChanges = ranges.Count > 0;
        bool hasStructure = _structureHighlights.Count > 0;
        bool hasSelection = HasSelection;
        // The strip is skipped entirely when there is nothing to mark.
        if (!hasChanges && !hasStructure && !hasSelection) return;

        int barWidth = Math.Max(4, Sc(5));
        int x = ClientRectangle.Width - _vScrollBar.Width - barWidth - Sc(3);
        int top = TopPadding + _lineHeight + Sc(2);
        int height = ClientRectangle.Height - top - Sc(4);
        // Skipped when there is no room for a useful strip.
        if (x <= 0 || height < Sc(24)) return;

        using (var bg = new SolidBrush(Color.FromArgb(210, _theme.HexBackground)))
            g.FillRectangle(bg, x, top, barWidth, height);
        using (var border = new Pen(Color.FromArgb(120, _theme.HexNullColor)))
            g.DrawRectangle(border, x, top, barWidth, height);

        // 構造フィールド（色分け）
        foreach (var f in _structureHighlights)
            FillMiniRange(f.Offset, f.Length, Color.FromArgb(110, 80, 140, 220), 1);

        // 編集変更（オレンジ/赤）
        if (hasChanges)
        {
            foreach (var r in ranges)
                FillMiniRange(r.Offset, r.Length, r.IsDeleted
                    ? Color.FromArgb(220, 210, 60, 60)
                    : Color.FromArgb(220, 245, 150, 30), 2);
        }

        // 現在の選択範囲（黄）
        if (hasSelection)
        {
            var (ss, se) = NormalizedSelection;
            FillMiniRange(ss, se - ss + 1, Color.FromArgb(230, 255, 220, 40), 3);
        }

        // Maps a byte range to strip pixels: with 1000 bytes and a 500-pixel strip, offset 250
        // lands at top + 125.
        void FillMiniRange(long offset, long length, Color color, int minHeight = 2)
        {
            if (length <= 0) return;
            long total = Math.Max(1, CurrentLength);
            offset = Math.Max(0, Math.Min(offset, total - 1));
            // The last byte is clamped to the data and never before the start, so ranges running
            // past the end still draw.
            long last = Math.Max(offset, Math.Min(offset + length - 1, total - 1));
            int y1 = top + (int)((double)offset / total * height);
            int y2 = top + (int)((double)last / total * height);
            // A minimum height keeps one-byte ranges visible in large files; later layers use
            // taller minimums.
            int h = Math.Max(minHeight, y2 - y1 + 1);
            using var b = new SolidBrush(color);
            g.FillRectangle(b, x + 1, y1, Math.Max(1, barWidth - 2), h);
        }
    }

    /// <summary>
    /// Outlines the part of the selection in this row and draws edge ticks and links so a multi-row
    /// selection reads as one block.
    /// </summary>
    private void DrawSelectionFrame(Graphics g, int y, long rowFileOffset, int count,
                                    long selStart, long selEnd)
    {
        if (!HasSelection || count <= 0) return;

        long rowEnd = rowFileOffset + count - 1;
        if (selEnd < rowFileOffset || selStart > rowEnd) return;

        // Converts the overlap into in-row indices: a selection 10..40 in the row 32..47 gives
        // indices 0..8.
        int startIdx = (int)Math.Max(0, selStart - rowFileOffset);
        int endIdx   = (int)Math.Min(count - 1, selEnd - rowFileOffset);
        if (endIdx < startIdx) return;

        var hexRect   = GetHexRangeRect(y, startIdx, endIdx);
        var asciiRect = GetAsciiRangeRect(y, startIdx, endIdx);

        using var pen = new Pen(Color.FromArgb(220, _theme.HexOffsetColor.R, _theme.HexOffsetColor.G, _theme.HexOffsetColor.B), 1f);
        if (hexRect.Width > 0 && hexRect.Height > 0)
            g.DrawRectangle(pen, hexRect);
        if (asciiRect.Width > 0 && asciiRect.Height > 0)
            g.DrawRectangle(pen, asciiRect);

        // 選択が複数行にまたがる場合も、行ごとに左右/上下の線を連結して一続きの選択範囲に見せる
        bool startsBeforeRow = selStart < rowFileOffset;
        // These flags decide which ends of this row's segment are open, so ticks are drawn only at
        // the real start and end.
        bool continuesAfterRow = selEnd > rowEnd;
        int hexLeft = LeftPadding + _offsetColWidth - 2;
        int asciiLeft = LeftPadding + _offsetColWidth + _hexColWidth - 2;
        using var borderPen = new Pen(Color.FromArgb(180, _theme.HexOffsetColor.R, _theme.HexOffsetColor.G, _theme.HexOffsetColor.B), 1f);

        // A left bar on the hex column joins this row to neighbouring rows of the same selection.
        if (startsBeforeRow || continuesAfterRow)
            g.DrawLine(borderPen, hexLeft, y + 1, hexLeft, y + _lineHeight - 2);
        if (continuesAfterRow)
            g.DrawLine(borderPen, asciiLeft, y + 1, asciiLeft, y + _lineHeight - 2);

        int hexStartX = LeftPadding + _offsetColWidth + GetHexByteX(startIdx);
        int hexEndX = LeftPadding + _offsetColWidth + GetHexByteX(endIdx) + _charWidth * 2;
        // Start ticks are drawn only in the row where the selection begins.
        if (!startsBeforeRow)
        {
            g.DrawLine(borderPen, hexStartX, y + 1, hexStartX, y + 4);
            g.DrawLine(borderPen, hexStartX, y + _lineHeight - 5, hexStartX, y + _lineHeight - 2);
        }
        // End ticks are drawn only in the row where the selection ends.
        if (!continuesAfterRow)
        {
            g.DrawLine(borderPen, hexEndX, y + 1, hexEndX, y + 4);
            g.DrawLine(borderPen, hexEndX, y + _lineHeight - 5, hexEndX, y + _lineHeight - 2);
        }
        // A line along the bottom joins the hex and ASCII outlines of the same bytes.
        if (hexRect.Width > 0 && asciiRect.Width > 0)
        {
            int connectorY = y + _lineHeight - 2;
            g.DrawLine(borderPen, hexRect.Right, connectorY, asciiRect.Left, connectorY);
        }
    }

    private Rectangle GetHexRangeRect(int y, int startIdx, int endIdx)
    {
        // Runs from the left of the first byte's digits to the right of the last byte's digits,
        // middle gap included.
        int x = LeftPadding + _offsetColWidth + GetHexByteX(startIdx);
        int right = LeftPadding + _offsetColWidth + GetHexByteX(endIdx) + _charWidth * 2;
        return new Rectangle(x, y, Math.Max(1, right - x), _lineHeight - 1);
    }

    private Rectangle GetAsciiRangeRect(int y, int startIdx, int endIdx)
    {
        // ASCII cells are one character wide with no gap.
        int x = LeftPadding + _offsetColWidth + _hexColWidth + startIdx * _charWidth;
        int width = Math.Max(1, (endIdx - startIdx + 1) * _charWidth);
        return new Rectangle(x, y, width, _lineHeight - 1);
    }

    /// <summary>
    /// X offset of a byte's digits in the hex column: with 16 per row and 8-pixel characters, index
    /// 9 gives 9 * 24 + 8 = 224.
    /// </summary>
    private int GetHexByteX(int byteIndex)
    {
        int x = byteIndex * (_charWidth * 3);
        if (byteIndex >= BytesPerRow / 2) x += _charWidth;
        return x;
    }

    private void DrawPlaceholder(Graphics g)
    {
        TextRenderer.DrawText(g, Lang.T("HexView.OpenFile"), Font, ClientRectangle, Color.Gray,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }

    private byte[]? BuildHighlightBytes()
    {
        // Without a pattern there is nothing to highlight.
        if (string.IsNullOrEmpty(_highlightPattern)) return null;
        try
        {
            if (_highlightIsHex)
            {
                // Hex patterns split on spaces and hyphens: "de ad-BE" gives bytes DE AD BE.
                string[] parts = _highlightPattern.Split([' ', '-'], StringSplitOptions.RemoveEmptyEntries);
                var bytes = new byte[parts.Length];
                for (int i = 0; i < parts.Length; i++) bytes[i] = Convert.ToByte(parts[i], 16);
                return bytes;
            }
            else
            {
                // Text patterns are encoded with the current encoding, so the same text can match
                // other bytes after an encoding change.
                return _encoding.GetBytes(_highlightPattern);
            }
        }
        catch { return null; }
    }

    private static bool IsHighlighted(byte[] buf, int pos, byte[] pattern, int remaining)
    {
        if (remaining < pattern.Length) return false;
        for (int i = 0; i < pattern.Length; i++)
            if (buf[pos + i] != pattern[i]) return false;
        return true;
    }

    /// <summary>
    /// Maps a point to a byte offset in either the hex or the ASCII column, or null for the header,
    /// address column or past the data.
    /// </summary>
    private long? HitTestByte(int x, int y)
    {
        // Subtracting the header row makes row 0 the first data row; points above it give a
        // negative index.
        int rowIndex = (y - TopPadding - _lineHeight) / _lineHeight;
        if (rowIndex < 0) return null;
        long rowOffset = (_firstVisibleRow + rowIndex) * BytesPerRow;
        if (rowOffset >= CurrentLength) return null;

        int hexStart = LeftPadding + _offsetColWidth;
        int hexEnd   = hexStart + _hexColWidth;
        if (x >= hexStart && x < hexEnd)
        {
            int rel = x - hexStart;
            int byteIdx = rel / (_charWidth * 3);
            // In the second half the middle gap is removed first: with 8-pixel characters, rel 200
            // gives 200 / 24 = 8, then (200 - 8) / 24 = 8.
            if (byteIdx >= BytesPerRow / 2) byteIdx = (rel - _charWidth) / (_charWidth * 3);
            // Points in the trailing gap of the hex column are clamped to the last byte of the
            // row.
            byteIdx = Math.Clamp(byteIdx, 0, BytesPerRow - 1);
            long fileOff = rowOffset + byteIdx;
            return fileOff < CurrentLength ? fileOff : null;
        }

        int asciiX2 = hexEnd;
        // Anything right of the hex column counts as the ASCII column, and far-right points clamp
        // to the last byte.
        if (x >= asciiX2)
        {
            int byteIdx = Math.Clamp((x - asciiX2) / _charWidth, 0, BytesPerRow - 1);
            long fileOff = rowOffset + byteIdx;
            return fileOff < CurrentLength ? fileOff : null;
        }
        return null;
    }

    /// <summary>
    /// Hex-column-only version of HitTestByte, used by the tooltip so it appears only over hex
    /// digits.
    /// </summary>
    private long? HitTestHexColumnByte(int x, int y)
    {
        int rowIndex = (y - TopPadding - _lineHeight) / _lineHeight;
        if (rowIndex < 0) return null;
        long rowOffset = (_firstVisibleRow + rowIndex) * BytesPerRow;
        if (rowOffset >= CurrentLength) return null;
        int hexStart = LeftPadding + _offsetColWidth;
        int hexEnd   = hexStart + _hexColWidth;
        if (x < hexStart || x >= hexEnd) return null;
        int rel = x - hexStart;
        int byteIdx = rel / (_charWidth * 3);
        if (byteIdx >= BytesPerRow / 2) byteIdx = (rel - _charWidth) / (_charWidth * 3);
        byteIdx = Math.Clamp(byteIdx, 0, BytesPerRow - 1);
        long fileOff = rowOffset + byteIdx;
        return fileOff < CurrentLength ? fileOff : null;
    }

    /// <summary>
    /// Out-of-range offsets and failed reads give 0, the same as a real zero byte.
    /// </summary>
    private byte ReadByteAt(long offset)
    {
        if (offset < 0 || offset >= CurrentLength) return 0;
        try
        {
            var buf = new byte[1];
            return ReadBytesAt(offset, buf, 1) > 0 ? buf[0] : (byte)0;
        }
        catch { return 0; }
    }

    /// <summary>
    /// Returns null in edit mode, so file reads stop while a session supplies the data.
    /// </summary>
    private FileStream? EnsureReadStream()
    {
        if (_filePath == null || _editSession != null) return null;

        // Path comparison ignores case, so the same file given with other casing reuses the
        // stream.
        if (_readStream != null &&
            string.Equals(_readStreamPath, _filePath, StringComparison.OrdinalIgnoreCase))
            return _readStream;

        CloseReadStream();
        // Sharing ReadWrite and Delete lets other programs write or delete the file while it is
        // viewed; RandomAccess suits the seeks done on each paint.
        _readStream = new FileStream(
            _filePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete,
            bufferSize: 4096,
            options: FileOptions.RandomAccess);
        _readStreamPath = _filePath;
        return _readStream;
    }

    /// <summary>
    /// Reads straight from the file at an offset; after a disposed-stream or I/O error the stream
    /// is reopened once before giving up.
    /// </summary>
    private int ReadBytesFromFile(long offset, byte[] dest, int count)
    {
        if (_filePath == null || dest.Length == 0 || count <= 0) return 0;
        // Never reads more than the buffer holds, and negative offsets are moved to 0.
        count = Math.Min(count, dest.Length);
        offset = Math.Max(0, offset);

        for (int attempt = 0; attempt < 2; attempt++)
        {
            try
            {
                var fs = EnsureReadStream();
                if (fs == null) return 0;
                fs.Seek(offset, SeekOrigin.Begin);
                // Read may return fewer bytes than asked near the end of the file; callers use the
                // returned count.
                return fs.Read(dest, 0, count);
            }
            catch (ObjectDisposedException)
            {
                CloseReadStream();
            }
            catch (IOException)
            {
                CloseReadStream();
            }
            catch (UnauthorizedAccessException)
            {
                // Access errors are not retried, since reopening would fail the same way.
                CloseReadStream();
                return 0;
            }
        }

        return 0;
    }

    private void CloseReadStream()
    {
        // Errors while disposing are ignored so the fields are always reset.
        try { _readStream?.Dispose(); }
        catch { }
        _readStream = null;
        _readStreamPath = null;
    }

    private int VisibleRowCount
    {
        get
        {
            int h = ClientRectangle.Height - _lineHeight - TopPadding;
            return Math.Max(1, h / _lineHeight);
        }
    }

    private void ScrollRows(int delta)
    {
        // Scrolling moves the view only; selection and caret stay where they are.
        _firstVisibleRow += delta;
        ClampFirstVisibleRow();
        UpdateScrollBar();
        Invalidate();
    }

    /// <summary>
    /// Prefers the moving end of the selection, so repeated shift-arrows keep extending from it;
    /// with no selection it starts at the first visible byte.
    /// </summary>
    private long CurrentViewerCaretOffset()
    {
        if (CurrentLength <= 0) return 0;
        long visibleFirst = Math.Min(CurrentLength - 1, Math.Max(0, _firstVisibleRow * BytesPerRow));
        long raw = _selEnd ?? _selAnchor ?? _selectedOffset ?? visibleFirst;
        return Math.Clamp(raw, 0, CurrentLength - 1);
    }

    private void MoveViewerCaretBy(long delta, bool extendSelection)
        => MoveViewerCaretTo(CurrentViewerCaretOffset() + delta, extendSelection);

    /// <summary>
    /// Moves the viewer caret to a clamped offset, extending or resetting the selection, and
    /// scrolls it into view.
    /// </summary>
    private void MoveViewerCaretTo(long offset, bool extendSelection)
    {
        if (CurrentLength <= 0) return;
        offset = Math.Clamp(offset, 0, CurrentLength - 1);

        // Extending needs an existing anchor; without one Shift behaves like a plain move.
        if (extendSelection && _selAnchor.HasValue)
        {
            _selEnd = offset;
        }
        else
        {
            _selAnchor = offset;
            _selEnd = offset;
        }
        // The single-byte fields track the moved end so SelectedOffset-based code sees the new
        // position.
        _selectedOffset = offset;
        _selectedLength = 1;
        _caretVisible = true;

        // Same minimal scrolling as ScrollToEditCaret.
        long row = offset / BytesPerRow;
        if (row < _firstVisibleRow)
            _firstVisibleRow = row;
        else if (row >= _firstVisibleRow + VisibleRowCount)
            _firstVisibleRow = row - VisibleRowCount + 1;
        ClampFirstVisibleRow();
        UpdateScrollBar();
        Invalidate();
        NotifyCaretChanged();
    }

    /// <summary>
    /// Ceiling division over the logical length; called after any edit that may change the length.
    /// </summary>
    private void RefreshTotalRows()
        => _totalRows = (CurrentLength + BytesPerRow - 1) / BytesPerRow;

    private void ClampFirstVisibleRow()
    {
        // The top row may not pass the last full page: 100 rows with 21 visible allows tops 0..79.
        long maxStart = Math.Max(0, _totalRows - VisibleRowCount);
        _firstVisibleRow = Math.Max(0, Math.Min(_firstVisibleRow, maxStart));
    }

    /// <summary>
    /// The row count can exceed int, so the bar runs over 0..maxScroll and rows are scaled
    /// proportionally onto it.
    /// </summary>
    private void UpdateScrollBar()
    {
        if (_totalRows <= 0)
        {
            // Disabled when there are no rows or everything fits on screen.
            _vScrollBar.Enabled = false;
            return;
        }

        if (_totalRows <= VisibleRowCount)
        {
            _vScrollBar.Enabled = false;
            return;
        }

        long maxStart = _totalRows - VisibleRowCount;
        _vScrollBar.Enabled = true;
        // The range is capped so Maximum stays within int after LargeChange is added.
        int maxScroll = (int)Math.Min(int.MaxValue - _vScrollBar.LargeChange, maxStart);
        _vScrollBar.Maximum = maxScroll + _vScrollBar.LargeChange;
        // Scales the top row onto the bar: with maxStart 1000 and maxScroll 1000 it maps one to
        // one, and for larger files it is divided down.
        int newValue = maxScroll > 0 ? (int)(_firstVisibleRow * maxScroll / maxStart) : 0;

        // Guards this write so HandleVerticalScroll ignores the event it may raise.
        _updatingScrollBar = true;
        try { _vScrollBar.Value = Math.Max(0, Math.Min(newValue, maxScroll)); }
        finally { _updatingScrollBar = false; }
    }

    private void HandleVerticalScroll(object? sender, ScrollEventArgs e)
    {
        // Ignores events raised while UpdateScrollBar sets Value.
        if (_updatingScrollBar) return;
        // EndScroll repeats the last position, so it is skipped.
        if (e.Type == ScrollEventType.EndScroll) return;
        // Arrow and page clicks move exact row counts instead of going through the scaled value.
        if (e.Type == ScrollEventType.SmallIncrement) { ScrollRows(1); return; }
        if (e.Type == ScrollEventType.SmallDecrement) { ScrollRows(-1); return; }
        if (e.Type == ScrollEventType.LargeIncrement) { ScrollRows(VisibleRowCount); return; }
        if (e.Type == ScrollEventType.LargeDecrement) { ScrollRows(-VisibleRowCount); return; }

        // At least 1 so the division below is never by zero.
        long maxStart = Math.Max(1, _totalRows - VisibleRowCount);
        int maxScroll = (int)Math.Min(int.MaxValue - _vScrollBar.LargeChange, maxStart);
        if (maxScroll > 0)
        {
            // Scales the thumb back to a row: value 500 of maxScroll 1000 with maxStart 1,000,000
            // gives row 500,000.
            _firstVisibleRow = (long)e.NewValue * maxStart / maxScroll;
            ClampFirstVisibleRow();
            Invalidate();
        }
    }

    /// <summary>
    /// 行バッファを先頭から順にデコードして、各バイト位置に対応するchar配列を返す
    /// マルチバイト文字はlead byteの位置に文字、後続バイトは\0
    /// </summary>
    private char[] DecodeRowToCharMap(byte[] buffer, int bufStart, int count)
    {
        // One char per byte position; the code page chooses how multibyte sequences are split.
        var result = new char[count];
        int cp = _encoding.CodePage;
        int i = 0;
        while (i < count)
        {
            byte b = buffer[bufStart + i];
            // ASCII範囲は直接表示
            if (b >= 32 && b <= 126) { result[i] = (char)b; i++; continue; }

            // A non-printable byte may start a multibyte character; its length comes from the code
            // page rules.
            int charLen = GetMultibyteLength(cp, buffer, bufStart + i, count - i);
            if (charLen >= 2)
            {
                try
                {
                    // Decodes just the lead and trailing bytes and shows the first resulting char
                    // at the lead position; decoding errors show '.'.
                    string s = _encoding.GetString(buffer, bufStart + i, charLen);
                    result[i] = s.Length > 0 ? s[0] : '.';
                }
                catch { result[i] = '.'; }
                // Trailing positions get '\0', which the drawing loop leaves empty.
                for (int j = 1; j < charLen; j++) result[i + j] = '\0';
                i += charLen;
            }
            else
            {
                // Bytes that are neither printable ASCII nor a multibyte lead are shown as '.'.
                result[i] = '.';
                i++;
            }
        }
        return result;
    }

    /// <summary>エンコーディングに応じてマルチバイト文字の長さを返す（1=単一バイト扱い）</summary>
    private static int GetMultibyteLength(int codePage, byte[] buf, int pos, int remaining)
    {
        // Returns 1 when nothing remains, so callers always advance.
        if (remaining <= 0) return 1;
        byte b = buf[pos];
        // Code page 932 is Shift_JIS, 51932 EUC-JP, 65001 UTF-8, 1200/1201 UTF-16; other code
        // pages treat any byte of 0x80 or above as the lead of a 2-byte pair, and each rule needs
        // enough bytes left in the row.
        return codePage switch
        {
            932 => // Shift_JIS
                (b >= 0x81 && b <= 0x9F || b >= 0xE0 && b <= 0xFC) && remaining >= 2 &&
                (buf[pos+1] >= 0x40 && buf[pos+1] <= 0x7E || buf[pos+1] >= 0x80 && buf[pos+1] <= 0xFC) ? 2 : 1,
            51932 => // EUC-JP
                (b >= 0xA1 && b <= 0xFE) && remaining >= 2 && buf[pos+1] >= 0xA1 && buf[pos+1] <= 0xFE ? 2 :
                b == 0x8F && remaining >= 3 ? 3 : 1,
            65001 => // UTF-8
                (b & 0xE0) == 0xC0 && remaining >= 2 ? 2 :
                (b & 0xF0) == 0xE0 && remaining >= 3 ? 3 :
                (b & 0xF8) == 0xF0 && remaining >= 4 ? 4 : 1,
            1200 or 1201 => // UTF-16
                remaining >= 2 ? 2 : 1,
            _ =>
                b >= 0x80 && remaining >= 2 ? 2 : 1
        };
    }

    protected void OnDpiChangedAfterParent(EventArgs e)
    {
        // Scale follows the control's DPI; metrics are remeasured and the view repainted.
        _dpiScale = this.DeviceDpi / 96f;
        UpdateFontMetrics();
        Invalidate();
    }

    private void UpdateFontMetrics()
    {
        // Measuring happens without Graphics, so it works before the control has a window.
        _dpiScale = this.DeviceDpi / 96f;
        // No CreateGraphics: under Mono a handle made before the view has a parent stays off-screen.
        var size = TextRenderer.MeasureText("W", Font, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPadding);
        // Two pixels of spacing are added between rows.
        _lineHeight     = size.Height + 2;
        _charWidth      = size.Width;
        // Ten characters: eight address digits plus two spaces.
        _offsetColWidth = _charWidth * 10;
        // Three characters per byte plus the middle gap and the hex/ASCII separator: 16 per row
        // gives 50 characters.
        _hexColWidth    = _charWidth * (BytesPerRow * 3 + 1 + 1);
        _asciiColWidth  = _charWidth * BytesPerRow;
    }

    // ===== ブックマーク =====

    private record HexBookmarkEntry(long Offset, string Preview, string Comment = "");
    /// <summary>
    /// Keyed by byte offset, so each byte holds at most one bookmark.
    /// </summary>
    private readonly Dictionary<long, HexBookmarkEntry> _bookmarks = new();
    /// <summary>
    /// Disposed in Dispose with the other tooltip.
    /// </summary>
    private readonly ToolTip _bookmarkTooltip = new() { AutoPopDelay = 8000, InitialDelay = 400, ReshowDelay = 100 };

    /// <summary>1バイトブックマーク追加/解除（アクティブオフセット対象）</summary>
    public void ToggleBookmark()
    {
        // Needs an open file, because bookmarks are saved to a path derived from it.
        if (_filePath == null) return;
        long? offset = ActiveOffset;
        if (!offset.HasValue) return;
        long o = offset.Value;

        // An existing bookmark at the target is removed without asking.
        if (_bookmarks.ContainsKey(o))
        {
            _bookmarks.Remove(o);
            SaveBookmarks();
            Invalidate();
            BookmarksChanged?.Invoke(this, EventArgs.Empty);
            return;
        }

        // 新規追加: コメント入力を求める（キャンセルなら追加しない）
        string? comment = Prompt.ShowDialog(Lang.T("HexBookmark.AddPrompt"), Lang.T("HexBookmark.AddTitle"));
        // A cancelled prompt returns null and nothing is added; an empty comment is still a valid
        // bookmark.
        if (comment == null) return;

        // The preview holds the bytes as they read now, so it reflects edits made before the
        // bookmark was added.
        string preview = BuildPreview(o);
        _bookmarks[o] = new HexBookmarkEntry(o, preview, comment);
        SaveBookmarks();
        Invalidate();
        BookmarksChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>次のブックマークへジャンプ（末尾で先頭に戻る）</summary>
    public void JumpToNextBookmark()
    {
        if (_bookmarks.Count == 0) return;
        // Offset of the first visible byte, used as the search origin instead of the caret.
        long visible = _firstVisibleRow * BytesPerRow;
        long? next = null, first = null;
        foreach (long o in _bookmarks.Keys.OrderBy(o => o))
        {
            if (first == null) first = o;
            // The search compares against the top of the view, not the caret, so a bookmark in the
            // first visible row is skipped and repeated presses keep moving forward.
            if (o >= visible + BytesPerRow) { next = o; break; }
        }
        // With one argument this call binds to the private single-parameter ScrollToOffset, which
        // scrolls without changing the selection; with no later bookmark it wraps to the first.
        ScrollToOffset(next ?? first!.Value);
    }

    /// <summary>前のブックマークへジャンプ（先頭で末尾に戻る）</summary>
    public void JumpToPreviousBookmark()
    {
        if (_bookmarks.Count == 0) return;
        // Backward search takes the nearest bookmark strictly above the first visible byte and
        // wraps to the last one.
        long visible = _firstVisibleRow * BytesPerRow;
        long? prev = null, last = null;
        foreach (long o in _bookmarks.Keys.OrderByDescending(o => o))
        {
            if (last == null) last = o;
            if (o < visible) { prev = o; break; }
        }
        ScrollToOffset(prev ?? last!.Value);
    }

    /// <summary>オフセットを表示位置へスクロール</summary>
    public void JumpToBookmark(long offset)
    {
        // Also binds to the private scroll-only overload, so the selection is not moved to the
        // bookmark.
        ScrollToOffset(offset);
        Invalidate();
    }

    /// <summary>
    /// Puts the target row at the top, clamped only to _totalRows - 1, so a bookmark near the end
    /// can leave most of the screen empty.
    /// </summary>
    private void ScrollToOffset(long byteOffset)
    {
        long targetRow = byteOffset / BytesPerRow;
        _firstVisibleRow = Math.Max(0, Math.Min(targetRow, _totalRows - 1));
        UpdateScrollBar();
        Invalidate();
    }

    /// <summary>指定オフセットのブックマークのコメントを編集（バー外ダイアログ）。BookmarkListから呼ぶ。</summary>
    public void EditBookmarkComment(long offset, IWin32Window? owner = null)
    {
        // Unknown offsets are ignored.
        if (!_bookmarks.TryGetValue(offset, out var b)) return;
        string? updated = Prompt.ShowDialog(Lang.T("HexBookmark.EditPrompt"), Lang.T("HexBookmark.EditTitle"), owner, b.Comment);
        if (updated == null) return;
        // The record copy keeps offset and preview and replaces only the comment.
        _bookmarks[offset] = b with { Comment = updated };
        SaveBookmarks();
    }

    /// <summary>指定オフセットのブックマークを削除（BookmarkList の「削除」ボタン用）。</summary>
    public void RemoveBookmark(long offset)
    {
        // Saving and notifying happen only when a bookmark was actually removed.
        if (_bookmarks.Remove(offset))
        {
            SaveBookmarks();
            Invalidate();
            BookmarksChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>全ブックマークを削除（バー外の一覧ダイアログから呼ぶ）</summary>
    public void ClearAllBookmarks()
    {
        // Empty sets skip the file write and the notification.
        if (_bookmarks.Count == 0) return;
        _bookmarks.Clear();
        SaveBookmarks();
        Invalidate();
        BookmarksChanged?.Invoke(this, EventArgs.Empty);
    }

    private string BuildPreview(long offset)
    {
        // Up to eight bytes from the offset, fewer at the data end: the first is bracketed, as in
        // "[4D] 5A 90 00".
        int n = (int)Math.Min(8, CurrentLength - offset);
        if (n <= 0) return string.Empty;
        var buf = new byte[n];
        int read = ReadBytesAt(offset, buf, n);
        var parts = new string[n];
        for (int i = 0; i < n; i++) parts[i] = i == 0 ? $"[{buf[i]:X2}]" : $"{buf[i]:X2}";
        return string.Join(" ", parts);
    }

    private string GetBookmarkFilePath(string filePath)
    {
        // Creates the bookmark folder on demand before the path is used.
        string dir = AppPaths.BookmarksDir;
        Directory.CreateDirectory(dir);
        // The name comes from a SHA-256 of the path text taken as given, keeping the first 16 hex
        // digits, so different spellings of a path give different files.
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(filePath));
        string hex = Convert.ToHexString(hash)[..16];
        return Path.Combine(dir, hex + ".hex.bookmarks.json");
    }

    /// <summary>
    /// Rewrites the whole set after each change; write errors are ignored and the in-memory
    /// bookmarks stay.
    /// </summary>
    private void SaveBookmarks()
    {
        if (_filePath == null) return;
        try
        {
            // Stores the file path and current length alongside the entries; LoadBookmarks reads
            // back only the entries.
            var model = new
            {
                FilePath = _filePath,
                FileSize = CurrentLength,
                Entries = _bookmarks.Values.OrderBy(e => e.Offset).Select(e =>
                    new { e.Offset, e.Preview, e.Comment })
            };
            string json = JsonSerializer.Serialize(model, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(GetBookmarkFilePath(_filePath), json);
        }
        catch { }
    }

    /// <summary>
    /// Merges saved entries into the dictionary, which OpenFile clears first.
    /// </summary>
    private void LoadBookmarks(string filePath)
    {
        string path = GetBookmarkFilePath(filePath);
        if (!File.Exists(path)) return;
        try
        {
            string json = File.ReadAllText(path);
            var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A file without an Entries array loads nothing.
            if (!root.TryGetProperty("Entries", out var entriesEl)) return;
            foreach (var e in entriesEl.EnumerateArray())
            {
                // Offset is required; an entry without it throws and ends loading, keeping the
                // entries read before it.
                long offset = e.GetProperty("Offset").GetInt64();
                // Missing or null preview and comment become empty strings.
                string preview = e.TryGetProperty("Preview", out var p) ? p.GetString() ?? "" : "";
                string comment = e.TryGetProperty("Comment", out var c) ? c.GetString() ?? "" : "";
                _bookmarks[offset] = new HexBookmarkEntry(offset, preview, comment);
            }
        }
        catch { }
    }
}
