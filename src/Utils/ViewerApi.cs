/*
 * Exposes the viewer to Jint scripts as one object whose lower-camel-case public methods cover
 * navigation, hex reading and overlay editing, CSV parsing, search, filtering, grep, highlights,
 * bookmarks, folding, dialogs, file I/O and process metrics. The host form passes in its controls
 * plus delegates into its own state, and most calls that touch a WinForms control go through the
 * UI helpers, which marshal onto the owner control's thread with a blocking Invoke so script
 * threads get synchronous results. The current document is fetched through the getDocument
 * delegate on each call instead of being cached. Line numbers crossing the script boundary are
 * mostly 1-based and converted to the view's 0-based lines, while file offsets pass through
 * unchanged. The local scan helpers walk the document line by line from offset 0.
 */
using System.Collections.Generic;
using LargeFileViewer.Controls;
using LargeFileViewer.Core;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Drawing;
using System.Threading.Tasks;
using Jint.Native;
using LargeFileViewer.Models;

namespace LargeFileViewer.Utils;

/// <summary>
/// All instance fields are readonly and assigned only in the constructor; the other shared state is
/// the static sampler and the subscribers of StatusMessageRequested.
/// </summary>
public sealed class ViewerApi
{
    /// <summary>
    /// _uiOwner decides which thread the UI helpers marshal to, and it is the owner window for the
    /// message boxes, prompts and save dialogs shown here.
    /// </summary>
    private readonly Control _uiOwner;
    private readonly LargeFileTextView _textView;
    private readonly FilterView _filterView;
    private readonly ToolStripComboBox _searchBox;
    private readonly ToolStripButton _regexButton;
    private readonly HighlightManager _highlightManager;
    private readonly Action _printAction;
    private readonly Action _printPreviewAction;
    /// <summary>
    /// Read on each call rather than held; it returns null when no file is open, which most methods
    /// turn into an empty, zero, false or null result.
    /// </summary>
    private readonly Func<LargeFileDocument?> _getDocument;
    /// <summary>
    /// The delegates from here down are optional: the file commands (open, open dialog, close,
    /// reload, exit) throw InvalidOperationException when theirs is null, while mode, theme, rule
    /// and folding calls become no-ops or report false, an empty value or a default.
    /// </summary>
    private readonly Action<string>? _openFileAction;
    private readonly Func<string>? _openFileDialogAction;
    private readonly Action? _closeFileAction;
    private readonly Action? _reloadFileAction;
    private readonly Action? _exitAction;
    private readonly Action? _openFilterPanelAction;
    /// <summary>
    /// Null in hosts without a hex pane; the hex edit and selection methods check it first and
    /// return false, null, an empty array or 0.
    /// </summary>
    private readonly HexView? _hexView;
    private readonly Func<bool>? _isHexMode;
    private readonly Action<bool>? _setHexMode;
    private readonly Func<bool>? _isCsvMode;
    private readonly Action<bool>? _setCsvMode;
    private readonly Func<bool>? _isTailMode;
    private readonly Action<bool>? _setTailMode;
    private readonly Action<string>? _setEncoding;
    private readonly Action<string?>? _openNewWindow;
    private readonly Func<string>? _getThemeName;
    private readonly Action<string>? _setThemeName;
    private readonly Action<string>? _setWindowTitle;
    private readonly Action<Models.LogLevelRule>? _addLogRule;
    private readonly Action? _clearLogRules;
    private readonly Func<IReadOnlyList<Models.LogLevelRule>>? _getLogRules;
    private readonly Func<string>? _getScriptDir;
    /// <summary>
    /// saveFile runs this on the UI thread and then blocks until the Task it returns has finished.
    /// </summary>
    private readonly Func<Task>? _saveHexEditAction;
    private readonly Func<bool>? _isFolding;
    private readonly Action<bool>? _setFolding;

    // 全ウィンドウで共有するプロセスメトリクスのサンプラー
    private static readonly Lazy<ProcessMetricsSampler> _sharedSampler = new(() => new ProcessMetricsSampler());

    /// <summary>
    /// The first nine arguments are required and the rest default to null; everything is stored as
    /// given with no null checks, so a missing required control only surfaces when a method first
    /// uses it.
    /// </summary>
    public ViewerApi(
        Control uiOwner,
        LargeFileTextView textView,
        FilterView filterView,
        ToolStripComboBox searchBox,
        ToolStripButton regexButton,
        HighlightManager highlightManager,
        Action printAction,
        Action printPreviewAction,
        Func<LargeFileDocument?> getDocument,
        Action<string>? openFileAction = null,
        Func<string>? openFileDialogAction = null,
        Action? closeFileAction = null,
        Action? reloadFileAction = null,
        Action? exitAction = null,
        Action? openFilterPanelAction = null,
        HexView? hexView = null,
        Func<bool>? isHexMode = null,
        Action<bool>? setHexMode = null,
        Func<bool>? isCsvMode = null,
        Action<bool>? setCsvMode = null,
        Func<bool>? isTailMode = null,
        Action<bool>? setTailMode = null,
        Action<string>? setEncoding = null,
        Action<string?>? openNewWindow = null,
        Func<string>? getThemeName = null,
        Action<string>? setThemeName = null,
        Action<string>? setWindowTitle = null,
        Action<Models.LogLevelRule>? addLogRule = null,
        Action? clearLogRules = null,
        Func<IReadOnlyList<Models.LogLevelRule>>? getLogRules = null,
        Func<string>? getScriptDir = null,
        Func<Task>? saveHexEditAction = null,
        Func<bool>? isFolding = null,
        Action<bool>? setFolding = null)
    {
        _uiOwner = uiOwner;
        _textView = textView;
        _filterView = filterView;
        _searchBox = searchBox;
        _regexButton = regexButton;
        _highlightManager = highlightManager;
        _printAction = printAction;
        _printPreviewAction = printPreviewAction;
        _getDocument = getDocument;
        _openFileAction = openFileAction;
        _openFileDialogAction = openFileDialogAction;
        _closeFileAction = closeFileAction;
        _reloadFileAction = reloadFileAction;
        _exitAction = exitAction;
        _openFilterPanelAction = openFilterPanelAction;
        _hexView = hexView;
        _isHexMode = isHexMode;
        _setHexMode = setHexMode;
        _isCsvMode = isCsvMode;
        _setCsvMode = setCsvMode;
        _isTailMode = isTailMode;
        _setTailMode = setTailMode;
        _setEncoding = setEncoding;
        _openNewWindow = openNewWindow;
        _getThemeName = getThemeName;
        _setThemeName = setThemeName;
        _setWindowTitle = setWindowTitle;
        _addLogRule = addLogRule;
        _clearLogRules = clearLogRules;
        _getLogRules = getLogRules;
        _getScriptDir = getScriptDir;
        _saveHexEditAction = saveHexEditAction;
        _isFolding = isFolding;
        _setFolding = setFolding;
    }

    // UI スレッドで実行するヘルパー
    private void UI(Action a)
    {
        // InvokeRequired is true when a script thread other than the one that created _uiOwner is
        // calling; Invoke then runs the delegate there and blocks until it returns, so side
        // effects are visible right after the call.
        if (_uiOwner.InvokeRequired)
            _uiOwner.Invoke(a);
        else
            a();
    }

    private T UI<T>(Func<T> f)
    {
        // For a Func<T>, Invoke hands back the delegate's result as object, which is cast back to
        // T here.
        if (_uiOwner.InvokeRequired)
            return (T)_uiOwner.Invoke(f);
        return f();
    }

    // getDocument() 経由で常に最新のドキュメントを参照する（ドキュメント切り替え時の Dispose 済み参照を防ぐ）
    private LargeFileDocument? TryGetDocument() => _getDocument();

    // ----------------------------------------------------------------
    // ナビゲーション系
    // ----------------------------------------------------------------

    public void jumpToLine(long lineNumber)
        => UI(() => _textView.GoToLine(Math.Max(0, lineNumber - 1)));

    public void scrollToOffset(long offset)
    {
        UI(() =>
        {
            // Negative offsets are clamped to 0. Hex mode needs both a hex pane and the host
            // reporting hex mode on; the hex pane then scrolls with a length of 1, the same call
            // selectHexRange makes, and otherwise the text view scrolls to the offset.
            var o = Math.Max(0L, offset);
            if (_hexView != null && _isHexMode?.Invoke() == true)
                { _hexView.ScrollToOffset(o, 1); return; }
            _textView.ScrollToFileOffset(o, true, null, false, true, null, true);
        });
    }

    // 現在表示中の先頭行のファイルオフセットを返す
    public long getVisibleOffset()
        => UI(() => _textView.FirstVisibleOffset);

    public long getCursorOffset()
    {
        var doc = TryGetDocument();
        if (doc == null) return 0;
        var line = UI(() => _textView.CaretLine ?? 0);
        return doc.GetLineStartOffsetFast(line, 50000, out _);
    }

    public object getSelectionOffsets()
    {
        var doc = TryGetDocument();
        var start = UI(() => _textView.SelectionStartLine);
        var end = UI(() => _textView.SelectionEndLine);
        if (doc == null || start < 0 || end < 0) return new { start = -1L, end = -1L };
        var so = doc.GetLineStartOffsetFast(start, 50000, out _);
        var eo = doc.GetLineStartOffsetFast(end, 50000, out _);
        return new { start = so, end = eo };
    }

    public long lineToOffset(long lineNumber)
    {
        var doc = TryGetDocument();
        return doc?.GetLineStartOffsetFast(Math.Max(0, lineNumber - 1), 50000, out _) ?? 0L;
    }

    // ----------------------------------------------------------------
    // HEXモード系
    // ----------------------------------------------------------------

    public bool isHexMode() => _isHexMode?.Invoke() ?? false;

    /// <summary>
    /// The getter above calls _isHexMode on the calling thread, while this setter marshals to the
    /// UI thread and does nothing when the host gave no setter.
    /// </summary>
    public void setHexMode(bool on) => UI(() => _setHexMode?.Invoke(on));

    /// <summary>
    /// Prefers the selected byte, then the offset at the top of the hex view, then 0 when there is
    /// no hex pane.
    /// </summary>
    public long getHexOffset()
        => UI(() => _hexView?.SelectedOffset ?? _hexView?.CurrentTopOffset ?? 0);

    public int[] readBytes(long offset, int length)
    {
        var doc = TryGetDocument();
        // Bytes are read straight from the file on disk by path, not through the document or the
        // hex overlay, so edits still pending until saveFile are not seen here.
        if (doc == null || length <= 0) return Array.Empty<int>();
        // At most 1 MiB (1,048,576 bytes) is read per call: a request for 2,000,000 bytes returns
        // no more than 1,048,576.
        length = Math.Min(length, 1024 * 1024);
        var buf = new byte[length];
        int read = 0;
        try
        {
            // Sharing ReadWrite and Delete lets the open succeed while another handle has the file
            // open for writing or deletion.
            using var fs = new FileStream(doc.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            fs.Position = offset;
            // One Read may return fewer bytes than asked, for example near end of file, and
            // Take(read) trims the buffer to what arrived. A negative offset or an open failure
            // lands in the catch with read still 0, so the result is an empty array.
            read = fs.Read(buf, 0, length);
        }
        catch { }
        return buf.Take(read).Select(b => (int)b).ToArray();
    }

    public string readBytesAsHex(long offset, int length)
    {
        var bytes = readBytes(offset, length);
        // Each byte becomes two uppercase hex digits joined by single spaces, e.g. 78 and 73 give
        // "4E 49"; that text is accepted again by findBytes and writeBytes.
        return string.Join(" ", bytes.Select(b => b.ToString("X2")));
    }

    public long findBytes(string pattern, long fromOffset = 0)
    {
        // Text such as "4E 49 4D 41" or "4E-49-4D-41" is parsed first; an invalid or empty pattern
        // returns -1 before the file is opened.
        var pat = ParseHexPattern(pattern);
        if (pat == null || pat.Length == 0) return -1;
        var doc = TryGetDocument();
        if (doc == null) return -1;

        // The file is read in 4 MiB chunks, and each chunk is tested at every start position i
        // from 0 to read minus the pattern length, comparing byte by byte.
        const int BUF_SIZE = 4 * 1024 * 1024;
        var buf = new byte[BUF_SIZE + pat.Length];
        long pos = fromOffset;

        try
        {
            using var fs = new FileStream(doc.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            fs.Position = fromOffset;
            // The loop is bounded by the document's FileSize rather than the stream length, and a
            // Read of 0 ends it as well.
            while (pos < doc.FileSize)
            {
                int read = fs.Read(buf, 0, BUF_SIZE);
                if (read == 0) break;
                for (int i = 0; i <= read - pat.Length; i++)
                {
                    bool match = true;
                    for (int j = 0; j < pat.Length; j++)
                        if (buf[i + j] != pat[j]) { match = false; break; }
                    // pos is the file offset of buf[0], so pos + i is an absolute file offset.
                    if (match) return pos + i;
                }
                // A read shorter than the pattern cannot hold a match and would give an advance of
                // zero or less below, so the scan stops.
                if (read < pat.Length) break;
                // Chunks overlap by pattern length minus one bytes so a match that straddles a
                // chunk boundary is still found: with a 4-byte pattern and a full 4,194,304-byte
                // read, pos moves by 4,194,301 and the last 3 bytes are read again at the start of
                // the next chunk.
                pos += read - pat.Length + 1;
                fs.Position = pos;
            }
        }
        catch { }
        // Not found, end of file and any I/O exception all give -1.
        return -1;
    }

    // ----------------------------------------------------------------
    // HEXオーバレイ編集系
    //
    // すべて UI スレッド経由で HexView の Try*Bytes を呼ぶ。
    // 保存は saveFile() が呼ばれて初めて実施する。
    // ----------------------------------------------------------------

    public bool isHexEditMode() => _hexView?.IsEditMode ?? false;

    public object? getHexSelection()
    {
        // Returns null when there is no hex pane or nothing is selected; otherwise offset and
        // length are read in the same UI call so they describe the same selection.
        if (_hexView == null) return null;
        return UI<object?>(() =>
        {
            var off = _hexView.SelectedOffset;
            if (off == null) return null;
            return (object?)new { offset = off.Value, length = _hexView.SelectedLength };
        });
    }

    /// <summary>
    /// The length is raised to at least 1, so a length of 0 or less still selects one byte at the
    /// offset.
    /// </summary>
    public void selectHexRange(long offset, int length = 1)
        => UI(() => _hexView?.ScrollToOffset(offset, Math.Max(1, length)));

    public bool writeBytes(long fileOffset, Jint.Native.JsValue data)
    {
        // data may be a JS array of numbers or a hex string, as converted by ResolveByteArray. An
        // unconvertible value or a missing hex pane returns false without going to the UI thread;
        // otherwise TryOverwriteBytes's result is returned.
        var bytes = ResolveByteArray(data);
        if (bytes == null || _hexView == null) return false;
        return UI(() => _hexView.TryOverwriteBytes(fileOffset, bytes));
    }

    public bool insertBytes(long fileOffset, Jint.Native.JsValue data)
    {
        var bytes = ResolveByteArray(data);
        if (bytes == null || _hexView == null) return false;
        // Same input rules as writeBytes; the bytes go to TryInsertBytes at fileOffset and its
        // result is returned.
        return UI(() => _hexView.TryInsertBytes(fileOffset, bytes));
    }

    public bool deleteBytes(long fileOffset, int count)
    {
        // A count of 0 or less is rejected here before the hex pane is asked.
        if (_hexView == null || count <= 0) return false;
        return UI(() => _hexView.TryDeleteBytes(fileOffset, count));
    }

    public bool fillHexBytes(long fileOffset, long count, int value)
    {
        if (_hexView == null || count <= 0) return false;
        // Only the low 8 bits of value are used: 0x1AB fills with 0xAB, 256 with 0x00 and -1 with
        // 0xFF.
        return UI(() => _hexView.TryFillBytes(fileOffset, count, (byte)(value & 0xFF)));
    }

    public bool undoHexEdit()
    {
        if (_hexView == null) return false;
        return UI(() => _hexView.TryUndo());
    }

    public object[] getHexEditChanges()
    {
        if (_hexView == null) return Array.Empty<object>();
        // Each changed range arrives as a tuple of offset, length and insert flag and is reshaped
        // into an object with offset, length and isInsert fields.
        return UI(() => _hexView.GetChangedRanges().Select(r => (object)new { offset = r.Item1, length = r.Item2, isInsert = r.Item3 }).ToArray());
    }

    public bool saveFile()
    {
        // A save delegate, a hex pane and edit mode are all needed; otherwise false is returned
        // and nothing is written.
        if (_saveHexEditAction == null || _hexView == null || !_hexView.IsEditMode) return false;
        try
        {
            // The delegate is run through _uiOwner.Invoke directly, which returns the Task it
            // creates, and the calling thread then waits on that Task. An exception from the
            // delegate or from the awaited save is caught and reported as false.
            var task = (Task)_uiOwner.Invoke(_saveHexEditAction);
            task.GetAwaiter().GetResult();
            return true;
        }
        catch { return false; }
    }

    // CSV モード

    public bool isCsvMode() => _isCsvMode?.Invoke() ?? false;
    public void setCsvMode(bool on) => UI(() => _setCsvMode?.Invoke(on));

    // 現在の CSV 解析状態（ColumnViewEnabled = true かつ列が確定している場合のみ有効）
    public int getCsvColumnCount()
        => UI(() => _textView.ColumnViewEnabled ? _textView.CsvKnownColumnCount : 0);

    /// <summary>
    /// The separator character is returned as a one-character string.
    /// </summary>
    public string getCsvSeparator()
        => UI(() => _textView.CsvSeparator.ToString());

    // ヘッダー行（1 行目）の列名を配列で返す
    public string[] getCsvColumnNames()
    {
        var doc = TryGetDocument();
        if (doc == null || !UI(() => _textView.ColumnViewEnabled)) return Array.Empty<string>();
        var sep = UI(() => _textView.CsvSeparator);
        var headerLine = UI(() => doc.GetLineText(0));
        return SplitCsvRow(headerLine, sep);
    }

    // 指定行の指定列の値を返す
    public string getCsvCell(long lineNumber, int colIndex)
    {
        var doc = TryGetDocument();
        // colIndex is 1-based like the line number, and 0 or less returns an empty string. Unlike
        // getCsvColumnNames this does not require column view to be on.
        if (doc == null || colIndex < 1) return "";
        var sep = UI(() => _textView.CsvSeparator);
        var lineText = UI(() => doc.GetLineText(Math.Max(0, lineNumber - 1)));
        var fields = SplitCsvRow(lineText, sep);
        // A column past the end of the row gives an empty string: the line "a,b" splits into two
        // fields, so colIndex 3 returns "".
        if (colIndex > fields.Length) return "";
        return fields[colIndex - 1];
    }

    // 行テキストを渡して CSV 列配列を返す
    public string[] parseCsvRow(string lineText)
    {
        // Only the separator comes from the view; the text can be any string, not just a line of
        // the document.
        var sep = UI(() => _textView.CsvSeparator);
        return SplitCsvRow(lineText, sep);
    }

    /// <summary>
    /// Splits one line on sep while honouring double quotes: inside quotes the separator is kept as
    /// text and a doubled quote yields one quote, and the quote characters themselves are dropped.
    /// For a,"b,""c""",d with ',' the fields are a, then b,"c", then d. An unclosed quote keeps the
    /// rest of the line in the last field.
    /// </summary>
    private static string[] SplitCsvRow(string line, char sep)
    {
        var result = new System.Collections.Generic.List<string>();
        bool inQuote = false;
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (inQuote)
            {
                if (c == '"' && i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; }
                else if (c == '"') inQuote = false;
                else sb.Append(c);
            }
            else
            {
                if (c == '"') inQuote = true;
                else if (c == sep) { result.Add(sb.ToString()); sb.Clear(); }
                else sb.Append(c);
            }
        }
        // The last field is added after the loop because no separator follows it, so an empty line
        // gives one empty field and "a," gives "a" and "".
        result.Add(sb.ToString());
        return result.ToArray();
    }

    // JS の数値配列または 16 進文字列を byte[] に変換する
    private static byte[]? ResolveByteArray(Jint.Native.JsValue data)
    {
        // null and undefined give null, which the calling edit methods turn into false.
        if (data is Jint.Native.JsNull or Jint.Native.JsUndefined) return null;
        // Any object with a numeric length is read like an array; if any element is not a number
        // the whole conversion returns null rather than a partial array.
        if (data is Jint.Native.Object.ObjectInstance arr)
        {
            var lenVal = arr.Get(new Jint.Native.JsString("length"));
            if (lenVal is not Jint.Native.JsNumber lenNum) return null;
            int len = (int)(double)lenNum.ToObject()!;
            var bytes = new byte[len];
            for (int i = 0; i < len; i++)
            {
                if (arr.Get(new Jint.Native.JsNumber(i)) is not Jint.Native.JsNumber n) return null;
                // Each element is truncated to an integer and masked to its low byte, so 255 stays
                // 255, 256 becomes 0 and -1 becomes 255.
                bytes[i] = (byte)((int)(double)n.ToObject()! & 0xFF);
            }
            return bytes;
        }
        // A string is parsed as hex pairs by ParseHexPattern, e.g. "DE AD" gives two bytes; other
        // value types such as numbers or booleans give null.
        if (data is Jint.Native.JsString s) return ParseHexPattern(s.ToString());
        return null;
    }

    // ----------------------------------------------------------------
    // tail モード系
    // ----------------------------------------------------------------

    public bool isTailMode() => _isTailMode?.Invoke() ?? UI(() => _textView.IsTailMode);
    /// <summary>
    /// isTailMode above asks the host delegate on the calling thread and, without one, reads the
    /// text view's own flag on the UI thread; setTailMode has no such fallback and does nothing
    /// without its delegate.
    /// </summary>
    public void setTailMode(bool on) => UI(() => _setTailMode?.Invoke(on));

    public void setEncoding(string name)
    {
        if (_setEncoding == null) return;
        // The name is checked with Encoding.GetEncoding on the calling thread so an unknown name
        // raises InvalidOperationException to the script before the host is called; the host
        // receives the original name string, not the resolved Encoding.
        try { System.Text.Encoding.GetEncoding(name); }
        catch { throw new InvalidOperationException("不明なエンコーディング: " + name); }
        UI(() => _setEncoding.Invoke(name));
    }

    // 現在の表示範囲（概算行番号）
    public object getVisibleLineRange()
    {
        // The view's approximate first line is 0-based, so 99 becomes 100; with 40 visible lines
        // last is 100 + 40 - 1 = 139. The two values come from separate UI calls, so the range is
        // an estimate.
        var first = UI(() => _textView.ApproxFirstVisibleLine + 1); // 0-based → 1-based
        var count = UI(() => _textView.VisibleLineCount);
        return new { first, last = first + count - 1 };
    }

    public void openNewWindow(string? path = null)
    {
        if (_openNewWindow == null) return;
        // An empty string is treated the same as no path, so the host receives null in both cases.
        UI(() => _openNewWindow(string.IsNullOrEmpty(path) ? null : path));
    }

    // ----------------------------------------------------------------
    // 検索系
    // ----------------------------------------------------------------

    public object? findNext(string pattern, Jint.Native.JsValue? options = null)
        => FindDirection(pattern, options, forward: true);

    /// <summary>
    /// Both directions share FindDirection and differ only in the forward flag.
    /// </summary>
    public object? findPrev(string pattern, Jint.Native.JsValue? options = null)
        => FindDirection(pattern, options, forward: false);

    // findNext/findPrev で共有する検索本体（wrapAround オプション対応）。
    // 検索クエリ構文: options.querySyntax=true（リテラル指定時のみ）で `AND` / `OR` / `-term` /
    // `"..."` を解析する（通常検索では演算子が無効で、Sakura の `"` のような生文字を誤解釈しない）。
    private object? FindDirection(string pattern, Jint.Native.JsValue? options, bool forward)
    {
        // No document or an empty pattern returns null. Options are read with JsBool, so a missing
        // or non-boolean field takes the default shown, and wrapAround is the only one that
        // defaults to true.
        var doc = TryGetDocument();
        if (doc == null || string.IsNullOrEmpty(pattern)) return null;
        bool regex = JsBool(options, "regex", false);
        bool matchCase = JsBool(options, "caseSensitive", false);
        bool wholeWord = JsBool(options, "wholeWord", false);
        bool wrapAround = JsBool(options, "wrapAround", true);
        bool normalizeWidth = JsBool(options, "normalizeWidth", false);
        bool querySyntax = JsBool(options, "querySyntax", false);
        // Searching is relative to the caret line, or to the approximate first visible line when
        // there is no caret; both are 0-based.
        var fromLine = UI(() => _textView.CaretLine ?? _textView.ApproxFirstVisibleLine);

        // 全角/半角同一視: 正規化するのはパターンとリテラル検索のみ。正規表現パターン自体を
        // 正規化すると構文に含まれる全角を壊すため、正規表現モードでは対象テキスト側のみ正規化する。
        string effPattern = (normalizeWidth && regex) ? pattern.Normalize(NormalizationForm.FormKC) : pattern;

        // effPattern is the NFKC form only when both normalizeWidth and regex are set; literal
        // searches keep the raw pattern and get width-insensitive matching from
        // FindLiteralOccurrence instead.
        Regex? rx = null;
        if (regex)
        {
            // The regex is compiled once per call with Multiline, and with IgnoreCase unless
            // caseSensitive is set; an invalid pattern makes the search return null instead of
            // throwing to the script.
            var rxOptions = RegexOptions.Multiline | (matchCase ? RegexOptions.None : RegexOptions.IgnoreCase);
            try { rx = new Regex(effPattern, rxOptions); }
            catch { return null; }
        }

        // literal + querySyntax の場合にクエリをパースする（構文要素を含まなければ null に戻し
        // 従来どおりのリテラル検索に落とす）。
        SearchQuery? query = (!regex && querySyntax) ? SearchQuery.Parse(pattern, matchCase, false) : null;
        // A parsed query that reports IsSimple is dropped, so a query-syntax pattern without
        // operators searches exactly like a plain literal.
        if (query is { IsSimple: true }) query = null;

        SearchResult? hit;
        if (forward)
        {
            var from = fromLine + 1;
            // The path is picked in order: parsed query, regex, the SearchEngine path for a plain
            // literal with wrapAround on, and otherwise the local literal scan that handles
            // wholeWord and normalizeWidth.
            hit = query is not null ? FindNextQuery(doc, query, from, null)
                : regex ? FindNextRegex(doc, rx!, from, null, normalizeWidth, wholeWord)
                : (!wholeWord && !normalizeWidth && wrapAround) ? new SearchEngine().FindNext(doc, pattern, from, matchCase)
                : FindNextLiteral(doc, effPattern, from, null, matchCase, normalizeWidth, wholeWord);
            if (hit == null && wrapAround && (query is not null || regex || wholeWord || normalizeWidth))
                hit = query is not null ? FindNextQuery(doc, query, 0, from)
                    : regex ? FindNextRegex(doc, rx!, 0, from, normalizeWidth, wholeWord)
                    : FindNextLiteral(doc, effPattern, 0, from, matchCase, normalizeWidth, wholeWord);
        }
        else
        {
            // Backward search begins on the line before the start line, and the local helpers
            // return the last hit at or before it; a start line of 0 gives -1, which no line
            // satisfies in those helpers, so only the wrap pass can find a hit.
            var from = fromLine - 1;
            hit = query is not null ? FindPrevQuery(doc, query, from)
                : regex ? FindPrevRegex(doc, rx!, from, normalizeWidth, wholeWord)
                : (!wholeWord && !normalizeWidth) ? new SearchEngine().FindPrevious(doc, pattern, from, matchCase)
                : FindPrevLiteral(doc, effPattern, from, matchCase, normalizeWidth, wholeWord);
            // The backward wrap pass runs for every mode and covers the whole file through
            // long.MaxValue, with the plain literal case asking SearchEngine from the last
            // estimated line; the result is the file's last hit and can lie on or after the start
            // line.
            if (hit == null && wrapAround)
                hit = query is not null ? FindPrevQuery(doc, query, long.MaxValue)
                    : regex ? FindPrevRegex(doc, rx!, long.MaxValue, normalizeWidth, wholeWord)
                    : (wholeWord || normalizeWidth) ? FindPrevLiteral(doc, effPattern, long.MaxValue, matchCase, normalizeWidth, wholeWord)
                    : new SearchEngine().FindPrevious(doc, pattern, Math.Max(0, doc.LineCountEstimate - 1), matchCase);
        }
        if (hit == null) return null;
        // The hit's 0-based line number is made 1-based for the script, while offset and text are
        // passed on from the SearchResult.
        return new { lineNumber = hit.Value.LineNumber + 1, offset = hit.Value.Offset, text = hit.Value.Text };
    }

    private static SearchResult? FindNextRegex(LargeFileDocument doc, Regex rx, long fromLine, long? stopBeforeLine, bool normalizeWidth, bool wholeWord)
    {
        // Every line is enumerated from the start of the file and those before fromLine are
        // skipped, so the cost grows with the start position; stopBeforeLine bounds the wrap pass.
        // With normalizeWidth the regex runs on the NFKC form of the line, while the result
        // carries the original line text.
        foreach (var (lineNo, fileOffset, lineText) in doc.EnumerateLinesFromOffsetWithOffset(0))
        {
            if (lineNo < fromLine) continue;
            if (stopBeforeLine.HasValue && lineNo >= stopBeforeLine.Value) break;
            string target = normalizeWidth ? lineText.Normalize(NormalizationForm.FormKC) : lineText;
            foreach (Match m in rx.Matches(target))
                if (!wholeWord || HasWordBoundary(target, m.Index, m.Length))
                    return new SearchResult(lineNo, m.Index, lineText, fileOffset);
        }
        return null;
    }

    private static SearchResult? FindNextQuery(LargeFileDocument doc, SearchQuery query, long fromLine, long? stopBeforeLine)
    {
        foreach (var (lineNo, fileOffset, lineText) in doc.EnumerateLinesFromOffsetWithOffset(0))
        {
            if (lineNo < fromLine) continue;
            if (stopBeforeLine.HasValue && lineNo >= stopBeforeLine.Value) break;
            // A line qualifies when query.Matches accepts it, and the reported column is
            // query.FindFirstIndex on that line; the line window works as in FindNextRegex.
            if (query.Matches(lineText))
                return new SearchResult(lineNo, query.FindFirstIndex(lineText), lineText, fileOffset);
        }
        return null;
    }

    private static SearchResult? FindPrevQuery(LargeFileDocument doc, SearchQuery query, long fromLine)
    {
        SearchResult? last = null;
        foreach (var (lineNo, fileOffset, lineText) in doc.EnumerateLinesFromOffsetWithOffset(0))
        {
            if (lineNo > fromLine) break;
            if (query.Matches(lineText))
                last = new SearchResult(lineNo, query.FindFirstIndex(lineText), lineText, fileOffset);
        }
        return last;
    }

    private static SearchResult? FindPrevRegex(LargeFileDocument doc, Regex rx, long fromLine, bool normalizeWidth = false, bool wholeWord = false)
    {
        SearchResult? last = null;
        foreach (var (lineNo, fileOffset, lineText) in doc.EnumerateLinesFromOffsetWithOffset(0))
        {
            if (lineNo > fromLine) break;
            string target = normalizeWidth ? lineText.Normalize(NormalizationForm.FormKC) : lineText;
            // Every qualifying match on a line replaces last, so on the chosen line the column is
            // that of its last match, not its first.
            foreach (Match m in rx.Matches(target))
                if (!wholeWord || HasWordBoundary(target, m.Index, m.Length))
                    last = new SearchResult(lineNo, m.Index, lineText, fileOffset);
        }
        return last;
    }

    private static SearchResult? FindNextLiteral(LargeFileDocument doc, string pattern, long fromLine, long? stopBeforeLine, bool caseSensitive, bool normalizeWidth, bool wholeWord)
    {
        // cmp is only used when normalizeWidth is off, because the width-insensitive path builds
        // its own CompareOptions; the first qualifying occurrence in a line gives the column.
        var cmp = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        foreach (var (lineNo, fileOffset, lineText) in doc.EnumerateLinesFromOffsetWithOffset(0))
        {
            if (lineNo < fromLine) continue;
            if (stopBeforeLine.HasValue && lineNo >= stopBeforeLine.Value) break;
            var index = FindLiteralIndex(lineText, pattern, cmp, wholeWord, true, normalizeWidth, caseSensitive);
            if (index >= 0)
                return new SearchResult(lineNo, index, lineText, fileOffset);
        }
        return null;
    }

    private static SearchResult? FindPrevLiteral(LargeFileDocument doc, string pattern, long fromLine, bool caseSensitive, bool normalizeWidth = false, bool wholeWord = false)
    {
        var cmp = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        SearchResult? last = null;
        foreach (var (lineNo, fileOffset, lineText) in doc.EnumerateLinesFromOffsetWithOffset(0))
        {
            if (lineNo > fromLine) break;
            // forward is false here, so within a line the last occurrence is taken, and across
            // lines the last qualifying line at or before fromLine wins.
            var index = FindLiteralIndex(lineText, pattern, cmp, wholeWord, false, normalizeWidth, caseSensitive);
            if (index >= 0)
                last = new SearchResult(lineNo, index, lineText, fileOffset);
        }
        return last;
    }

    private static int FindLiteralIndex(string text, string pattern, StringComparison comparison, bool wholeWord, bool forward, bool normalizeWidth, bool caseSensitive)
    {
        // Without wholeWord one occurrence is looked up, from index 0 going forward or from the
        // last character going backward.
        if (!wholeWord)
            return FindLiteralOccurrence(text, pattern, comparison, forward, forward ? 0 : text.Length - 1, normalizeWidth, caseSensitive);

        if (forward)
        {
            int start = 0;
            while (start <= text.Length - pattern.Length)
            {
                int index = FindLiteralOccurrence(text, pattern, comparison, true, start, normalizeWidth, caseSensitive);
                if (index < 0) return -1;
                if (HasWordBoundary(text, index, pattern.Length)) return index;
                // A rejected forward occurrence moves the next search past it: in "catalog cat"
                // with pattern "cat", index 0 fails because 'a' follows, start becomes 3, and the
                // hit at 8 is returned.
                start = index + Math.Max(1, pattern.Length);
            }
            return -1;
        }

        // Backward, each lookup starts at start and a rejected occurrence moves start to one
        // before its index; for an empty line start begins at -1, the loop does not run and -1 is
        // returned.
        for (int start = text.Length - 1; start >= 0;)
        {
            int index = FindLiteralOccurrence(text, pattern, comparison, false, start, normalizeWidth, caseSensitive);
            if (index < 0) return -1;
            if (HasWordBoundary(text, index, pattern.Length)) return index;
            start = index - 1;
        }
        return -1;
    }

    private static int FindLiteralOccurrence(string text, string pattern, StringComparison comparison, bool forward, int startIndex, bool normalizeWidth, bool caseSensitive)
    {
        // An empty pattern or a negative start index yields -1; the negative case is what a
        // backward search on an empty line produces.
        if (pattern.Length == 0 || startIndex < 0)
            return -1;

        // Without width folding, string IndexOf and LastIndexOf use the ordinal comparison chosen
        // by the caller.
        if (!normalizeWidth)
            return forward ? text.IndexOf(pattern, startIndex, comparison) : text.LastIndexOf(pattern, startIndex, comparison);

        // With width folding the invariant culture's CompareInfo is used with IgnoreWidth, plus
        // IgnoreCase unless case-sensitive, so full-width and half-width forms of the same
        // character match; this is a culture-aware compare, not an ordinal one.
        var options = CompareOptions.IgnoreWidth;
        if (!caseSensitive)
            options |= CompareOptions.IgnoreCase;
        var compareInfo = CultureInfo.InvariantCulture.CompareInfo;
        return forward ? compareInfo.IndexOf(text, pattern, startIndex, options) : compareInfo.LastIndexOf(text, pattern, startIndex, options);
    }

    private static bool HasWordBoundary(string text, int index, int length)
    {
        // A match counts as a whole word when the characters just before and after it are not word
        // characters, or lie past the ends of the line.
        bool leftBoundary = index == 0 || !IsWordChar(text[index - 1]);
        int end = index + length;
        bool rightBoundary = end >= text.Length || !IsWordChar(text[end]);
        return leftBoundary && rightBoundary;
    }

    /// <summary>
    /// Letters and digits in any script plus underscore are word characters; spaces and punctuation
    /// separate words.
    /// </summary>
    private static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c == '_';

    // ----------------------------------------------------------------
    // コマンド実行系
    // ----------------------------------------------------------------

    public string exec(string command, Jint.Native.JsValue? options = null)
    {
        // The command runs through cmd.exe /c, so pipes, redirection and other shell syntax in it
        // are handled by cmd. timeout is in seconds, default 30 and at least 1; 0.5 is truncated
        // to 0 and then raised to 1, and it becomes milliseconds below, e.g. 30 gives 30000.
        int timeout = 30;
        string workdir = "";
        if (options is Jint.Native.Object.ObjectInstance o)
        {
            var t = o.Get(new Jint.Native.JsString("timeout"));
            if (t is Jint.Native.JsNumber tn) timeout = Math.Max(1, (int)(double)tn.ToObject()!);
            var w = o.Get(new Jint.Native.JsString("workdir"));
            if (w is Jint.Native.JsString ws) workdir = ws.ToString();
        }

        var psi = new System.Diagnostics.ProcessStartInfo
        {
            FileName = "cmd.exe",
            Arguments = "/c " + command,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = System.Text.Encoding.UTF8,
            StandardErrorEncoding = System.Text.Encoding.UTF8,
        };
        // A workdir that is empty or does not exist is ignored, and the process starts in the
        // inherited current directory.
        if (!string.IsNullOrEmpty(workdir) && Directory.Exists(workdir))
            psi.WorkingDirectory = workdir;

        try
        {
            // A failure to start the process falls to the catch and comes back as a string
            // beginning with "Error: " rather than as an exception.
            using var proc = System.Diagnostics.Process.Start(psi)!;
            var stdoutTask = proc.StandardOutput.ReadToEndAsync();
            var stderrTask = proc.StandardError.ReadToEndAsync();
            // Both streams are read while the process runs, so the timeout bounds the whole run,
            // and the process is killed when it passes.
            if (!proc.WaitForExit(timeout * 1000))
            {
                try { proc.Kill(); } catch { }
            }
            // Kill ends only the shell, and a command it started may still hold the pipes open,
            // so the output is waited for one second more at most.
            Task.WaitAll(new Task[] { stdoutTask, stderrTask }, 1000);
            // Output that has not finished within that extra second is returned as an empty
            // string.
            string stdout = stdoutTask.IsCompleted ? stdoutTask.Result : "";
            string stderr = stderrTask.IsCompleted ? stderrTask.Result : "";
            // Stdout is returned when it has any text, and stderr only when stdout is empty, so
            // output on both streams loses the stderr part.
            return string.IsNullOrEmpty(stdout) ? stderr : stdout;
        }
        catch (Exception ex)
        {
            return "Error: " + ex.Message;
        }
    }
    /// <summary>
    /// Counts lines holding at least one match, not matches; countMatches counts occurrences. A
    /// missing document, an empty pattern or an invalid regex gives 0.
    /// </summary>
    public long countLinesWith(string pattern, Jint.Native.JsValue? options = null)
    {
        var doc = TryGetDocument();
        if (doc == null || string.IsNullOrEmpty(pattern)) return 0;

        bool regex = JsBool(options, "regex", false);
        bool matchCase = JsBool(options, "caseSensitive", false);
        Regex? rx = null;
        if (regex)
        {
            RegexOptions ro = RegexOptions.Multiline | (matchCase ? RegexOptions.None : RegexOptions.IgnoreCase);
            try { rx = new Regex(pattern, ro); } catch { return 0; }
        }
        var cmp = matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

        long count = 0;
        foreach (var (_, _, lineText) in doc.EnumerateLinesFromOffsetWithOffset(0))
        {
            // Literal matching uses ordinal comparison, case-insensitive unless caseSensitive is
            // set.
            bool hit = regex ? rx!.IsMatch(lineText) : lineText.Contains(pattern, cmp);
            if (hit) count++;
        }
        return count;
    }

    /// <summary>
    /// The colour strings are stored as given, unlike addHighlight which parses them, and new rules
    /// start enabled; the rule is built on the calling thread and handed to the host on the UI
    /// thread.
    /// </summary>
    public void addLogLevelRule(string pattern, string fgColor, string bgColor = "", bool isRegex = false, bool fullLine = false)
    {
        if (_addLogRule == null) return;
        var rule = new Models.LogLevelRule
        {
            Pattern = pattern,
            ForeColor = fgColor,
            BackColor = bgColor,
            IsRegex = isRegex,
            FullLine = fullLine,
            Enabled = true
        };
        UI(() => _addLogRule(rule));
    }

    public void clearLogLevelRules() => UI(() => _clearLogRules?.Invoke());

    public object[] getLogLevelRules()
    {
        // The host list is read on the calling thread and copied into plain objects whose field
        // names match the addLogLevelRule parameters, plus enabled.
        var rules = _getLogRules?.Invoke() ?? Array.Empty<Models.LogLevelRule>();
        return rules.Select(r => (object)new
        {
            pattern = r.Pattern,
            fgColor = r.ForeColor,
            bgColor = r.BackColor,
            isRegex = r.IsRegex,
            fullLine = r.FullLine,
            enabled = r.Enabled
        }).ToArray();
    }

    /// <summary>
    /// getTheme calls the host getter on the calling thread and gives an empty string without one;
    /// setTheme and setWindowTitle marshal and do nothing without a delegate.
    /// </summary>
    public string getTheme() => _getThemeName?.Invoke() ?? "";
    public void setTheme(string name) => UI(() => _setThemeName?.Invoke(name));
    public void setWindowTitle(string title) => UI(() => _setWindowTitle?.Invoke(title));

    // ----------------------------------------------------------------
    // 半角スペース・ハイフン区切りの16進数パターンを byte[] に変換
    // "4E 49 4D 41" → [0x4E, 0x49, 0x4D, 0x41]
    // ----------------------------------------------------------------
    private static byte[]? ParseHexPattern(string hex)
    {
        // Spaces and hyphens are removed and letters upper-cased, so "4e-49 4d" becomes "4E494D",
        // three bytes. An empty result or an odd number of digits returns null, and a non-hex pair
        // makes Convert.ToByte throw, which also gives null.
        hex = hex.Replace(" ", "").Replace("-", "").Trim().ToUpperInvariant();
        if (hex.Length % 2 != 0 || hex.Length == 0) return null;
        try
        {
            var bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return bytes;
        }
        catch { return null; }
    }

    // ----------------------------------------------------------------
    // カーソル・選択系
    // ----------------------------------------------------------------

    public void firstLine() => UI(() => _textView.FirstVisibleOffset = 0);
    /// <summary>
    /// The last line comes from the document's line count estimate, which isLineCountExact may
    /// report as not yet exact.
    /// </summary>
    public void lastLine()
    {
        var doc = TryGetDocument(); if (doc == null) return;
        UI(() => _textView.GoToLine(Math.Max(0, doc.LineCountEstimate - 1)));
    }
    public void scrollLines(int delta) => UI(() => _textView.ScrollLines(delta));
    public void scrollPages(int delta) => UI(() => _textView.ScrollPage(delta, 0));
    /// <summary>
    /// CaretLine is 0-based and nullable; no caret gives -1 + 1 = 0, so 0 means there is no caret
    /// line.
    /// </summary>
    public long getCursorLine() => UI(() => _textView.CaretLine.GetValueOrDefault(-1) + 1);

    /// <summary>
    /// CaretCol is 0-based, so the first column reports 1.
    /// </summary>
    public int getCursorCol() => UI(() => _textView.CaretCol + 1);

    // スクリプトに公開する setCursor は 1 始まりの行番号・列番号で指定する。
    // 存在しない行・列を指定した場合は例外をスローする。
    public void setCursor(long line, int col = 1)
    {
        // Validation runs on the calling thread against LineCountEstimate; with no document the
        // total is 0, so every line throws, which is why doc! below is never null.
        var doc = TryGetDocument();
        long total = doc?.LineCountEstimate ?? 0;
        if (line < 1 || line > total)
            throw new ArgumentOutOfRangeException(nameof(line), $"行番号 {line} は範囲外です（1 〜 {total}）");
        long lnum0 = line - 1;
        int lineLength = doc!.GetLineText(lnum0).Length;
        // col は 1 始まり。行末位置 = lineLength + 1（末尾改行の次）が上限
        if (col < 1 || col - 1 > lineLength)
            throw new ArgumentOutOfRangeException(nameof(col), $"列番号 {col} は範囲外です（1 〜 {lineLength + 1}）");
        // The view scrolls to the line first, then SetCaretToSearchResult places the caret at the
        // 0-based column with a length of 1.
        UI(() =>
        {
            _textView.GoToLine(lnum0);
            _textView.SetCaretToSearchResult(lnum0, col - 1, 1, null, -1L);
        });
    }

    /// <summary>
    /// Takes the file offset of a line start, as lineToOffset returns, instead of a line number;
    /// nothing is range-checked, and col below 1 is clamped to the line start.
    /// </summary>
    public void setCursorAt(long lineStartOffset, int col = 1)
        => UI(() => _textView.SetCaretByOffset(lineStartOffset, Math.Max(0, col - 1)));

    // start/end は 1 始まり行・1 始まり列で指定する
    public void select(long startLine, int startCol, long endLine, int endCol)
    {
        // Both ends are checked on the calling thread as in setCursor, so an invalid line or
        // column throws ArgumentOutOfRangeException before anything on screen changes; for the
        // line "abc" valid columns are 1 to 4.
        var doc = TryGetDocument();
        long total = doc?.LineCountEstimate ?? 0;
        if (startLine < 1 || startLine > total)
            throw new ArgumentOutOfRangeException(nameof(startLine), $"開始行 {startLine} は範囲外です（1 〜 {total}）");
        if (endLine < 1 || endLine > total)
            throw new ArgumentOutOfRangeException(nameof(endLine), $"終了行 {endLine} は範囲外です（1 〜 {total}）");
        long sl0 = startLine - 1;
        long el0 = endLine - 1;
        int startLength = doc!.GetLineText(sl0).Length;
        int endLength = doc.GetLineText(el0).Length;
        if (startCol < 1 || startCol - 1 > startLength)
            throw new ArgumentOutOfRangeException(nameof(startCol), $"開始列 {startCol} は範囲外です（1 〜 {startLength + 1}）");
        if (endCol < 1 || endCol - 1 > endLength)
            throw new ArgumentOutOfRangeException(nameof(endCol), $"終了列 {endCol} は範囲外です（1 〜 {endLength + 1}）");
        UI(() =>
        {
            // Selection is set after scrolling, because GoToLine puts a bare caret on the line.
            _textView.GoToLine(sl0);
            _textView.SetSelection(sl0, startCol - 1, el0, endCol - 1);
        });
    }

    /// <summary>
    /// Offset-based variant with no validation; columns below 1 are clamped to the line start.
    /// </summary>
    public void selectAt(long startLineOffset, int startCol, long endLineOffset, int endCol)
        => UI(() => _textView.SetSelectionByOffset(startLineOffset, Math.Max(0, startCol - 1), endLineOffset, Math.Max(0, endCol - 1)));

    // line は 1 始まり
    public void selectLine(long line)
    {
        // A line number below 1 is clamped to the first line, and the selection runs from column 0
        // to the full text length of that line.
        var doc = TryGetDocument(); if (doc == null) return;
        UI(() =>
        {
            long zl = Math.Max(0, line - 1);
            var lineText = doc.GetLineText(zl);
            _textView.GoToLine(zl);
            _textView.SetSelection(zl, 0, zl, lineText.Length);
        });
    }

    public void selectCharsFromCursor(int n)
    {
        UI(() =>
        {
            // Without a caret line nothing happens. The selection stays on the caret line: with
            // the caret at column 5, n = 3 selects 5 to 8, n = -3 selects 2 to 5 and n = -10
            // clamps to 0 to 5. A positive n is not limited to the line length here.
            var cl = _textView.CaretLine;
            if (cl == null) return;
            int startCol = _textView.CaretCol;
            int endCol = Math.Max(0, startCol + n);
            if (n >= 0)
                _textView.SetSelection(cl.Value, startCol, cl.Value, endCol);
            else
                _textView.SetSelection(cl.Value, endCol, cl.Value, startCol);
        });
    }

    public void selectLinesFromCursor(int n)
    {
        var doc = TryGetDocument();
        UI(() =>
        {
            var cl = _textView.CaretLine;
            if (cl == null) return;
            long maxLine = doc != null ? Math.Max(0L, doc.LineCountEstimate - 1L) : long.MaxValue;
            long endLine = Math.Clamp(cl.Value + n, 0L, maxLine);
            if (n >= 0)
                _textView.SetSelection(cl.Value, 0, endLine, 0);
            else
                _textView.SetSelection(endLine, 0, cl.Value, 0);
        });
    }

    public void cursorUp(int count = 1)
    {
        UI(() =>
        {
            var cl = _textView.CaretLine;
            if (cl == null) return;
            // The new line is clamped at 0; the caret is moved first and the view then scrolls to
            // it.
            var newLine = Math.Max(0L, cl.Value - count);
            _textView.SetCaretLine(newLine);
            _textView.GoToLine(newLine);
        });
    }

    public void cursorDown(int count = 1)
    {
        UI(() =>
        {
            var cl = _textView.CaretLine;
            if (cl == null) return;
            var doc = TryGetDocument();
            // The upper bound is the last estimated line, and without a document there is no upper
            // clamp.
            long maxLine = doc != null ? Math.Max(0L, doc.LineCountEstimate - 1L) : long.MaxValue;
            var newLine = Math.Min(maxLine, cl.Value + count);
            _textView.SetCaretLine(newLine);
            _textView.GoToLine(newLine);
        });
    }

    /// <summary>
    /// The caret column is clamped at 0 on the left.
    /// </summary>
    public void cursorLeft(int count = 1)
        => UI(() => _textView.SetCaretCol(Math.Max(0, _textView.CaretCol - count)));

    public void cursorRight(int count = 1)
    {
        UI(() =>
        {
            var doc = TryGetDocument();
            var cl = _textView.CaretLine;
            // The caret column cannot pass the line length, the position just after the last
            // character; without a document or caret line the limit is 0, which pins the caret to
            // column 0.
            int lineLength = doc != null && cl != null ? doc.GetLineText(cl.Value).Length : 0;
            _textView.SetCaretCol(Math.Min(_textView.CaretCol + count, lineLength));
        });
    }

    /// <summary>
    /// Returns an empty string when the clipboard holds no text.
    /// </summary>
    public string getClipboard()
        => UI(() => Clipboard.ContainsText() ? Clipboard.GetText() : "");

    /// <summary>
    /// Clipboard.SetText rejects null or empty text, so a null or empty argument puts a single
    /// space on the clipboard instead.
    /// </summary>
    public void setClipboard(string text)
        => UI(() => Clipboard.SetText(string.IsNullOrEmpty(text) ? " " : text));

    /// <summary>
    /// withLineNumber is passed through to the view's copy routine and its boolean is returned;
    /// appendCopySelection calls the append variant with the same arguments.
    /// </summary>
    public bool copySelection(bool withLineNumber = false)
        => UI(() => _textView.CopyLineCore(withLineNumber, false));

    public bool appendCopySelection(bool withLineNumber = false)
        => UI(() => _textView.AppendCopyLineCore(withLineNumber, false));

    // ----------------------------------------------------------------
    // ブックマーク系
    // ----------------------------------------------------------------

    public void addBookmark(long lineNumber, string comment = "")
        => UI(() =>
        {
            // The 1-based line is made 0-based and clamped, so 0 and 1 both bookmark the first
            // line.
            _textView.AddBookmarkAtLine(Math.Max(0, lineNumber - 1), comment);
        });

    public void clearBookmarks()
        => UI(() => _textView.ClearAllBookmarks());

    // 1 始まり行番号で対象のブックマークを削除する。
    // ブックマークが存在しなければ false を返す（例外は投げない、addBookmark と対称）。
    public bool removeBookmark(long lineNumber)
    {
        var doc = TryGetDocument();
        if (doc == null) return false;
        return UI(() =>
        {
            // Bookmarks are looked up by the start offset of the line, so this and
            // removeBookmarkAt end in the same offset-based removal and return its result.
            long offset = doc.GetLineStartOffset(Math.Max(0, lineNumber - 1));
            return _textView.RemoveBookmarkCore(offset);
        });
    }

    public bool removeBookmarkAt(long offset)
        => UI(() => _textView.RemoveBookmarkCore(offset));

    /// <summary>
    /// Each bookmark tuple carries a 0-based line in Item2, a preview in Item3 and a comment in
    /// Item4; the line is made 1-based and Item1 is not exposed.
    /// </summary>
    public ScriptBookmark[] getBookmarks()
        => UI(() => _textView.GetBookmarksWithInfo()
            .Select(b => new ScriptBookmark { lineNumber = b.Item2 + 1, preview = b.Item3, comment = b.Item4 })
            .ToArray());

    // ----------------------------------------------------------------
    // フォールディング系
    // ----------------------------------------------------------------

    public bool isFolding() => UI(() => _isFolding?.Invoke() ?? false);
    /// <summary>
    /// isFolding calls the host getter on the UI thread, unlike isHexMode, isCsvMode and
    /// isTailMode, which call theirs on the calling thread.
    /// </summary>
    public void setFolding(bool on) => UI(() => _setFolding?.Invoke(on));

    public void collapseAll() => UI(() =>
    {
        // When the view has no folding model, each folding call here does nothing.
        if (_textView.Folding == null) return;
        _textView.Folding.CollapseAll();
        _textView.GoToLine(0);
        _textView.InvalidateView();
    });

    public void expandAll() => UI(() =>
    {
        if (_textView.Folding == null) return;
        _textView.Folding.ExpandAll();
        _textView.InvalidateView();
    });

    public void toggleFold(long lineNumber) => UI(() =>
    {
        if (_textView.Folding == null) return;
        // 1 始まり行番号を 0 始まり論理行に変換
        _textView.Folding.Toggle(Math.Max(0, lineNumber - 1));
        _textView.InvalidateView();
    });

    public void toggleFoldAt(long offset) => UI(() =>
    {
        if (_textView.Folding == null) return;
        // Offset-based variant of toggleFold that passes the file offset straight to the folding
        // model.
        _textView.Folding.ToggleByOffset(offset);
        _textView.InvalidateView();
    });

    // ----------------------------------------------------------------
    // ファイル情報系
    // ----------------------------------------------------------------

    // lineNumber は 1 始まり
    public string getLine(long lineNumber)
    {
        var doc = TryGetDocument(); if (doc == null) return "";
        // Line numbers below 1 clamp to the first line; lines past the end are passed to
        // GetLineText as they are.
        return UI(() => doc.GetLineText(Math.Max(0, lineNumber - 1)));
    }

    public string getCurrentLine()
    {
        var doc = TryGetDocument(); if (doc == null) return "";
        // Without a caret line the first line's text is returned.
        return UI(() => doc.GetLineText(_textView.CaretLine ?? 0));
    }

    public string getSelectedText()
        => UI(() => _textView.GetSelectedText());

    /// <summary>
    /// The count is an estimate that isLineCountExact reports on; these three read the document on
    /// the calling thread without marshalling.
    /// </summary>
    public long getLineCount() => TryGetDocument()?.LineCountEstimate ?? 0;
    public bool isLineCountExact() => TryGetDocument()?.LineCountExact ?? false;
    public long getFileSize() => TryGetDocument()?.FileSize ?? 0;

    // startLine / endLine は 1 始まりで受け取る
    public string[] getLines(long startLine, long endLine)
    {
        var doc = TryGetDocument(); if (doc == null) return Array.Empty<string>();
        long s = Math.Max(1, startLine), e = Math.Min(endLine, doc.LineCountEstimate);
        if (s > e) return Array.Empty<string>();
        return UI(() =>
        {
            var result = new string[e - s + 1];
            for (long i = s; i <= e; i++)
                result[i - s] = doc.GetLineText(i - 1);
            return result;
        });
    }

    public bool isFileOpen() => TryGetDocument() != null;
    public string getFilePath() => TryGetDocument()?.FilePath ?? "";
    public string getFileName()
    {
        var doc = TryGetDocument(); if (doc == null) return "";
        return Path.GetFileName(doc.FilePath);
    }
    /// <summary>
    /// Returns the WebName of the document's encoding, e.g. utf-8, the same kind of name
    /// setEncoding accepts.
    /// </summary>
    public string getEncoding() => TryGetDocument()?.Encoding.WebName ?? "";
    public string getLineEnding() => TryGetDocument()?.LineEnding ?? "";

    // ----------------------------------------------------------------
    // 検索状態系
    // ----------------------------------------------------------------

    public string getSearchPattern()
        => UI(() => _searchBox.Text);

    /// <summary>
    /// Only the regex toggle is read from the toolbar; caseSensitive is reported as false on every
    /// call.
    /// </summary>
    public ScriptSearchOptions? getSearchOptions()
        => UI(() => new ScriptSearchOptions { regex = _regexButton.Checked, caseSensitive = false });

    public void setSearchPattern(string pattern)
        => UI(() => _searchBox.Text = pattern);

    // ----------------------------------------------------------------
    // フィルター系
    // ----------------------------------------------------------------

    public ScriptLine[] filter(string pattern, Jint.Native.JsValue? options = null)
    {
        // limit and skip go through JsInt, so negatives become 0 and fractions are truncated; a
        // limit of 0 means no limit.
        bool regex = JsBool(options, "regex", false);
        bool matchCase = JsBool(options, "caseSensitive", false);
        int limit = JsInt(options, "limit", 0);
        int skip = JsInt(options, "skip", 0);

        var doc = TryGetDocument();
        if (doc == null || string.IsNullOrEmpty(pattern))
            return Array.Empty<ScriptLine>();

        Regex? rx = null;
        if (regex)
        {
            var rxOptions = RegexOptions.Multiline | (matchCase ? RegexOptions.None : RegexOptions.IgnoreCase);
            try { rx = new Regex(pattern, rxOptions); } catch { return Array.Empty<ScriptLine>(); }
        }
        var cmp = matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

        var results = new System.Collections.Generic.List<ScriptLine>();
        int matched = 0;
        foreach (var (lineNo, fileOffset, lineText) in doc.EnumerateLinesFromOffsetWithOffset(0))
        {
            bool hit = regex
                ? rx!.IsMatch(lineText)
                : lineText.Contains(pattern, cmp);
            if (!hit) continue;
            // skip counts matching lines, not all lines: with skip 2 and limit 3 the 3rd, 4th and
            // 5th matching lines are returned and the scan stops as soon as the 5th is found.
            if (matched < skip) { matched++; continue; }
            // The 0-based line becomes 1-based, and offset is the file offset of the line's start
            // as given by the enumerator.
            results.Add(new ScriptLine { lineNumber = lineNo + 1, offset = fileOffset, text = lineText });
            if (limit > 0 && results.Count >= limit) break;
        }
        return results.ToArray();
    }

    public void showInFilterPanel(Jint.Native.JsValue lines, string? title = null)
    {
        UI(() =>
        {
            // Script lines are mapped back to 0-based numbers clamped at 0, so an entry whose
            // lineNumber was missing, read as 0, lands on the first line. The panel's list is
            // replaced and then the host opens the panel.
            var filterLines = ToScriptLines(lines).Select(l =>
                new FilterView.FilterLine(Math.Max(0, l.lineNumber - 1), l.offset, l.text)).ToList();

            _filterView.SetResults(filterLines);
            _openFilterPanelAction?.Invoke();
        });
    }

    // フィルタパネルにパターンをセットして検索を実行する
    public void runFilter(string pattern, Jint.Native.JsValue? options = null)
    {
        // Unlike filter, this fills the panel's own pattern fields and runs its search, exclude
        // pattern included; nothing is returned, and getFilterResults reads what the panel then
        // lists.
        bool rx = JsBool(options, "regex", false);
        bool cs = JsBool(options, "caseSensitive", false);
        string exclude = JsString(options, "exclude", "");
        bool excludeRx = JsBool(options, "excludeRegex", false);
        UI(() => _filterView.SetPatternAndRun(pattern, rx, cs, exclude, excludeRx));
    }

    public bool isValidRegex(string pattern)
    {
        // Compiled with default options; the IgnoreCase and Multiline options added elsewhere do
        // not change whether a pattern parses.
        try { new Regex(pattern); return true; }
        catch { return false; }
    }

    public long countMatches(string pattern, Jint.Native.JsValue? options = null)
    {
        var doc = TryGetDocument();
        if (doc == null || string.IsNullOrEmpty(pattern)) return 0;

        bool regex = JsBool(options, "regex", false);
        bool matchCase = JsBool(options, "caseSensitive", false);

        Regex? rx = null;
        if (regex)
        {
            var rxOptions = RegexOptions.Multiline | (matchCase ? RegexOptions.None : RegexOptions.IgnoreCase);
            try { rx = new Regex(pattern, rxOptions); } catch { return 0; }
        }
        var cmp = matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

        long count = 0;
        foreach (var (_, _, lineText) in doc.EnumerateLinesFromOffsetWithOffset(0))
        {
            if (regex)
                count += rx!.Matches(lineText).Count;
            else
            {
                int idx = 0;
                // Literal counting advances one character after each hit, so occurrences may
                // overlap: "aa" in "aaa" counts 2. Regex counting uses Matches, which does not
                // overlap, so the same input counts 1.
                while ((idx = lineText.IndexOf(pattern, idx, cmp)) >= 0) { count++; idx++; }
            }
        }
        return count;
    }

    /// <summary>
    /// Reads whatever the filter panel currently lists, whether it came from runFilter,
    /// showInFilterPanel or the user, with 1-based line numbers.
    /// </summary>
    public ScriptLine[] getFilterResults()
        => UI(() => _filterView.Lines.Select(r => new ScriptLine
        {
            lineNumber = r.LineNumber + 1,
            offset = r.Offset,
            text = r.Text
        }).ToArray());

    // ----------------------------------------------------------------
    // grep 系
    // ----------------------------------------------------------------

    public ScriptGrepMatch[] grep(string folder, string pattern, Jint.Native.JsValue? options = null)
    {
        // A missing folder or an empty pattern returns an empty array before any option is read.
        if (!Directory.Exists(folder) || string.IsNullOrEmpty(pattern))
            return Array.Empty<ScriptGrepMatch>();

        bool regex = JsBool(options, "regex", false);
        bool matchCase = JsBool(options, "caseSensitive", false);
        string filter = JsString(options, "filter", "*.*");
        bool subdirs = JsBool(options, "subdirs", true);
        int limit = JsInt(options, "limit", 0);
        int skip = JsInt(options, "skip", 0);

        if (regex)
        {
            // The regex is compiled with default options only to reject a bad pattern early; the
            // search engine receives the pattern text and flags, not this object.
            try { _ = new Regex(pattern); }
            catch { return Array.Empty<ScriptGrepMatch>(); }
        }

        var results = new System.Collections.Generic.List<ScriptGrepMatch>();
        // The whole search is cancelled after 60 seconds; matches collected until then are still
        // returned, because cancellation and any other error are caught.
        using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(60));
        try
        {
            // The async search is waited on synchronously, so the script thread blocks; each
            // file's matches are appended through the callback, with line numbers copied from the
            // engine unchanged.
            MultiFileGrepEngine.SearchAsync(
                folder, filter, subdirs, pattern, regex, matchCase,
                fileResult =>
                {
                    foreach (var m in fileResult.Matches)
                        results.Add(new ScriptGrepMatch
                        {
                            file = fileResult.FilePath,
                            line = m.LineNumber,
                            offset = m.ByteOffset,
                            text = m.LineText
                        });
                },
                null, cts.Token).GetAwaiter().GetResult();
        }
        catch (OperationCanceledException) { }
        catch { }

        // skip and limit apply after the full search: with 10 results, skip 8 and limit 5 return 2
        // items, and skip 20 returns none because skipped is capped at 10 and take becomes 0.
        int skipped = Math.Min(skip, results.Count);
        int take = limit > 0 ? Math.Min(limit, results.Count - skipped) : results.Count - skipped;
        return results.GetRange(skipped, take).ToArray();
    }

    // ----------------------------------------------------------------
    // ハイライト系
    // ----------------------------------------------------------------

    public void addHighlight(string pattern, string fgColor, string? bgColor = null, bool regex = false, bool matchCase = false)
    {
        UI(() =>
        {
            // An unparsable foreground falls back to yellow; a null background means none, and an
            // unparsable one becomes Color.Empty. The view repaints so the rule shows at once.
            var fg = ParseColor(fgColor, Color.Yellow);
            var bg = bgColor != null ? ParseColor(bgColor, Color.Empty) : (Color?)null;
            _highlightManager.AddRule(new Models.HighlightRule
            {
                Keyword = pattern,
                ForeColor = fg,
                BackColor = bg,
                IsRegex = regex,
                MatchCase = matchCase
            });
            _textView.InvalidateView();
        });
    }

    public void addFileHighlight(string pattern, string fgColor, string? bgColor = null, bool regex = false, bool matchCase = false)
    {
        UI(() =>
        {
            // Same as addHighlight except that the rule is flagged IsFileRule.
            var fg = ParseColor(fgColor, Color.Yellow);
            var bg = bgColor != null ? ParseColor(bgColor, Color.Empty) : (Color?)null;
            _highlightManager.AddRule(new Models.HighlightRule
            {
                Keyword = pattern,
                ForeColor = fg,
                BackColor = bg,
                IsRegex = regex,
                MatchCase = matchCase,
                IsFileRule = true
            });
            _textView.InvalidateView();
        });
    }

    /// <summary>
    /// Each clear variant repaints the view after changing the manager's rules, so removed
    /// highlights disappear at once.
    /// </summary>
    public void clearHighlights()
        => UI(() => { _highlightManager.Clear(); _textView.InvalidateView(); });

    public void clearFileHighlights()
        => UI(() => { _highlightManager.ClearFileRules(); _textView.InvalidateView(); });

    public void clearGlobalHighlights()
        => UI(() => { _highlightManager.ClearGlobalRules(); _textView.InvalidateView(); });

    // ----------------------------------------------------------------
    // エクスポート系（ファイル保存ダイアログ付き）
    // ----------------------------------------------------------------

    // 行リストをテキスト出力（パス未指定時は保存ダイアログ表示）
    public bool exportText(Jint.Native.JsValue lines, string? filePath = null)
    {
        // Runs entirely on the UI thread because a save dialog may be shown; a null or empty
        // filePath opens it, and cancelling returns false. Each line is written as its number, a
        // tab and its text, and an existing file is overwritten.
        return UI(() =>
        {
            var path = ResolveExportPath(filePath, "txt", "テキストファイル (*.txt)|*.txt");
            if (path == null) return false;
            var scriptLines = ToScriptLines(lines);
            File.WriteAllLines(path, scriptLines.Select(l => $"{l.lineNumber}\t{l.text}"), Encoding.UTF8);
            return true;
        });
    }

    // 行リストをCSV出力（パス未指定時は保存ダイアログ表示）
    public bool exportCsv(Jint.Native.JsValue lines, string? filePath = null)
    {
        return UI(() =>
        {
            var path = ResolveExportPath(filePath, "csv", "CSV ファイル (*.csv)|*.csv");
            if (path == null) return false;
            var scriptLines = ToScriptLines(lines);
            var sb = new StringBuilder();
            // A LineNumber,Text header comes first; the text is always wrapped in quotes with each
            // inner quote doubled, the same escaping SplitCsvRow undoes.
            sb.AppendLine("LineNumber,Text");
            foreach (var l in scriptLines)
                sb.AppendLine($"{l.lineNumber},\"{l.text.Replace("\"", "\"\"")}\"");
            File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
            return true;
        });
    }

    // ----------------------------------------------------------------
    // UI 系
    // ----------------------------------------------------------------

    public void message(string text)
        => UI(() => MessageBox.Show(_uiOwner, text, "Galvomex Script", MessageBoxButtons.OK, MessageBoxIcon.Information));

    /// <summary>
    /// True only when OK is pressed; Cancel or closing the box gives false.
    /// </summary>
    public bool confirm(string text)
        => UI(() => MessageBox.Show(_uiOwner, text, "Galvomex Script", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK);

    public string? prompt(string text, string defaultValue = "")
        => UI(() =>
        {
            // A modal dialog with a label, a text box prefilled with defaultValue and OK/Cancel
            // buttons; it returns the typed text on OK and null on Cancel or when closed.
            using var dlg = new Form
            {
                AutoScaleMode = AutoScaleMode.Font,
                AutoScaleDimensions = new SizeF(7F, 15F),
                Text = "Galvomex Script",
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent,
                MinimizeBox = false,
                MaximizeBox = false,
                ShowInTaskbar = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new System.Windows.Forms.Padding(12),
            };
            var panel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                RowCount = 3,
                Margin = System.Windows.Forms.Padding.Empty,
                Padding = System.Windows.Forms.Padding.Empty,
            };
            // A fixed 340-pixel column sets the width, and the rows and the form auto-size around
            // it.
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 340));
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            var label = new Label { Text = text, AutoSize = true, Dock = DockStyle.Fill, Margin = new System.Windows.Forms.Padding(0, 0, 0, 6) };
            var txt = new TextBox { Text = defaultValue, Dock = DockStyle.Fill, Margin = new System.Windows.Forms.Padding(0, 0, 0, 8) };
            var btnPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Padding = new System.Windows.Forms.Padding(0, 4, 0, 0),
                Margin = System.Windows.Forms.Padding.Empty,
            };
            // With RightToLeft flow the first-added OK button sits at the right edge and Cancel to
            // its left.
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, AutoSize = true, MinimumSize = new Size(75, 0), Margin = new System.Windows.Forms.Padding(4, 0, 0, 0) };
            var cancel = new Button { Text = Lang.T("Common.Cancel"), DialogResult = DialogResult.Cancel, AutoSize = true, MinimumSize = new Size(90, 0), Margin = System.Windows.Forms.Padding.Empty };
            btnPanel.Controls.AddRange(new Control[] { ok, cancel });
            panel.Controls.Add(label, 0, 0);
            panel.Controls.Add(txt, 0, 1);
            panel.Controls.Add(btnPanel, 0, 2);
            dlg.Controls.Add(panel);
            // AcceptButton and CancelButton make Enter confirm and Escape cancel.
            dlg.AcceptButton = ok;
            dlg.CancelButton = cancel;
            return dlg.ShowDialog(_uiOwner) == DialogResult.OK ? txt.Text : null;
        });

    /// <summary>
    /// Raised on the UI thread by setStatusMessage and, through it, by setProgress; with no
    /// subscriber the message goes nowhere.
    /// </summary>
    public event EventHandler<string>? StatusMessageRequested;

    public void setStatusMessage(string text)
        => UI(() => StatusMessageRequested?.Invoke(this, text));

    /// <summary>
    /// The print delegates are required constructor arguments, so print and printPreview need no
    /// null check and just run on the UI thread.
    /// </summary>
    public void print()
        => UI(_printAction);

    public void printPreview()
        => UI(_printPreviewAction);

    public string? openFileDialog()
    {
        // Returns whatever the host delegate returns, run on the UI thread.
        if (_openFileDialogAction == null)
            throw new InvalidOperationException("openFileDialog はこの環境では使用できません");
        return UI(_openFileDialogAction);
    }

    public void openFile(string path)
    {
        if (_openFileAction == null)
            throw new InvalidOperationException("openFile はこの環境では使用できません");
        // Existence is checked on the calling thread, so a missing path raises
        // FileNotFoundException to the script before the host is asked to open anything.
        if (!File.Exists(path))
            throw new FileNotFoundException("ファイルが見つかりません: " + path, path);
        UI(() => _openFileAction(path));
    }

    public void closeFile()
    {
        // Like openFile and exit, these commands throw when the host gave no delegate, unlike the
        // mode setters, which quietly do nothing.
        if (_closeFileAction == null)
            throw new InvalidOperationException("closeFile はこの環境では使用できません");
        UI(_closeFileAction);
    }

    public void reloadFile()
    {
        if (_reloadFileAction == null)
            throw new InvalidOperationException("reloadFile はこの環境では使用できません");
        UI(_reloadFileAction);
    }

    public void exit()
    {
        if (_exitAction == null)
            throw new InvalidOperationException("exit はこの環境では使用できません");
        UI(_exitAction);
    }

    public string getScriptDir() => _getScriptDir?.Invoke() ?? "";

    // ----------------------------------------------------------------
    // ファイル I/O
    // ----------------------------------------------------------------

    public string readTextFile(string path, string encoding = "utf-8")
    {
        // The encoding name is resolved before the path is checked, so a bad name is reported even
        // for a missing file; the whole file is then read into one string.
        Encoding enc;
        try { enc = Encoding.GetEncoding(encoding); }
        catch { throw new InvalidOperationException("不明なエンコーディング: " + encoding); }
        if (!File.Exists(path))
            throw new FileNotFoundException("ファイルが見つかりません: " + path, path);
        return File.ReadAllText(path, enc);
    }

    public void writeFile(string path, string content, string encoding = "utf-8")
    {
        Encoding enc;
        try { enc = Encoding.GetEncoding(encoding); }
        catch { throw new InvalidOperationException("不明なエンコーディング: " + encoding); }
        // Missing parent folders are created first; the file is then created or overwritten with
        // the given encoding.
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            Directory.CreateDirectory(dir);
        File.WriteAllText(path, content, enc);
    }

    public string[] listFiles(string folder, string filter = "*.*", bool subdirs = false)
    {
        if (!Directory.Exists(folder)) return Array.Empty<string>();
        var option = subdirs ? System.IO.SearchOption.AllDirectories : System.IO.SearchOption.TopDirectoryOnly;
        // filter may hold several patterns separated by commas or semicolons, e.g. "*.log; *.txt"
        // gives two, and an empty or separator-only filter falls back to *.*.
        var patterns = filter.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                             .Select(p => p.Trim()).Where(p => p.Length > 0).ToArray();
        if (patterns.Length == 0) patterns = new[] { "*.*" };
        var set = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new System.Collections.Generic.List<string>();
        foreach (var pat in patterns)
        {
            foreach (var f in Directory.EnumerateFiles(folder, pat, option))
            {
                // A file matched by more than one pattern is kept once, compared
                // case-insensitively, and the final list is sorted case-insensitively rather than
                // left in enumeration order.
                if (set.Add(f)) result.Add(f);
            }
        }
        result.Sort(StringComparer.OrdinalIgnoreCase);
        return result.ToArray();
    }

    public string? selectItem(string title, Jint.Native.JsValue items)
        => UI(() =>
        {
            // 配列を変換
            var arr = new System.Collections.Generic.List<string>();
            // Items are read like a JS array through length and indices and each is turned into
            // text with ToString; a value that is not an object gives an empty list.
            if (items is Jint.Native.Object.ObjectInstance obj)
            {
                var lenPropVal = obj.Get(new Jint.Native.JsString("length"));
                if (lenPropVal is Jint.Native.JsNumber lenNum)
                {
                    int len = (int)(double)lenNum.ToObject()!;
                    for (int i = 0; i < len; i++)
                    {
                        var item = obj.Get(new Jint.Native.JsNumber(i));
                        arr.Add(item?.ToString() ?? "");
                    }
                }
            }

            using var dlg = new Form
            {
                AutoScaleMode = AutoScaleMode.Font,
                AutoScaleDimensions = new SizeF(7F, 15F),
                Text = title,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent,
                MinimizeBox = false,
                MaximizeBox = false,
                ShowInTaskbar = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new System.Windows.Forms.Padding(12),
            };
            var panel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                RowCount = 2,
                Margin = System.Windows.Forms.Padding.Empty,
                Padding = System.Windows.Forms.Padding.Empty,
            };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 340));
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            var combo = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, Margin = new System.Windows.Forms.Padding(0, 0, 0, 8) };
            combo.Items.AddRange(arr.Cast<object>().ToArray());
            // The first item is preselected; with no items nothing is selected, so OK returns null
            // just as Cancel does.
            if (combo.Items.Count > 0) combo.SelectedIndex = 0;
            var btnPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Padding = new System.Windows.Forms.Padding(0, 4, 0, 0),
                Margin = System.Windows.Forms.Padding.Empty,
            };
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, AutoSize = true, MinimumSize = new Size(75, 0), Margin = new System.Windows.Forms.Padding(4, 0, 0, 0) };
            var cancel = new Button { Text = Lang.T("Common.Cancel"), DialogResult = DialogResult.Cancel, AutoSize = true, MinimumSize = new Size(90, 0), Margin = System.Windows.Forms.Padding.Empty };
            btnPanel.Controls.AddRange(new Control[] { ok, cancel });
            panel.Controls.Add(combo, 0, 0);
            panel.Controls.Add(btnPanel, 0, 1);
            dlg.Controls.Add(panel);
            dlg.AcceptButton = ok;
            dlg.CancelButton = cancel;
            return dlg.ShowDialog(_uiOwner) == DialogResult.OK ? combo.SelectedItem?.ToString() : null;
        });

    /// <summary>
    /// With max above 0 the text shows value/max and a truncated percentage, so value 3 and max 8
    /// give "3/8 (37%)"; with max 0 or less only the value is shown.
    /// </summary>
    public void setProgress(int value, int max = 0)
    {
        // 進捗をステータスに表示する
        string msg = max > 0 ? $"{value}/{max} ({(int)((double)value / max * 100)}%)" : value.ToString();
        setStatusMessage(msg);
    }

    // ----------------------------------------------------------------
    // プライベートヘルパー
    // ----------------------------------------------------------------

    // 保存先パス解決。スクリプトから渡されたパスをそのまま使い、未指定時のみ SaveFileDialog を出す。
    private string? ResolveExportPath(string? filePath, string ext, string filter)
    {
        // Must run on the UI thread because it may show a SaveFileDialog owned by _uiOwner; a
        // cancelled dialog gives null.
        if (!string.IsNullOrEmpty(filePath)) return filePath;
        using var dlg = new SaveFileDialog { Filter = filter, DefaultExt = ext };
        return dlg.ShowDialog(_uiOwner) == DialogResult.OK ? dlg.FileName : null;
    }

    private static Color ParseColor(string hex, Color fallback)
    {
        // Any parse failure returns the fallback instead of throwing; ColorTranslator.FromHtml
        // accepts #RRGGBB and named colours.
        try { return ColorTranslator.FromHtml(hex); }
        catch { return fallback; }
    }

    private static bool JsBool(Jint.Native.JsValue? obj, string key, bool def)
    {
        // Only a real JS boolean counts: a missing key, a non-object options value or a string
        // such as "true" returns def.
        if (obj is null or Jint.Native.JsNull or Jint.Native.JsUndefined) return def;
        if (obj is not Jint.Native.Object.ObjectInstance o) return def;
        var v = o.Get(new Jint.Native.JsString(key));
        if (v is not Jint.Native.JsBoolean b) return def;
        return (bool)b.ToObject()!;
    }

    private static string JsString(Jint.Native.JsValue? obj, string key, string def)
    {
        if (obj is null or Jint.Native.JsNull or Jint.Native.JsUndefined) return def;
        if (obj is not Jint.Native.Object.ObjectInstance o) return def;
        // Only a JS string value is taken; anything else returns def.
        var v = o.Get(new Jint.Native.JsString(key));
        if (v is not Jint.Native.JsString s) return def;
        return s.ToString();
    }

    private static int JsInt(Jint.Native.JsValue? obj, string key, int def)
    {
        if (obj is null or Jint.Native.JsNull or Jint.Native.JsUndefined) return def;
        if (obj is not Jint.Native.Object.ObjectInstance o) return def;
        var v = o.Get(new Jint.Native.JsString(key));
        if (v is not Jint.Native.JsNumber n) return def;
        // Only JS numbers are read; the value is truncated toward zero and negatives become 0, so
        // 2.7 gives 2 and -5 gives 0.
        return Math.Max(0, (int)(double)n.ToObject()!);
    }

    public string transform(string text, string type)
    {
        // 英数字・日付変換: TextTransformer を使用する
        string t = (type ?? "").ToLowerInvariant().Replace("-", "").Replace("_", "");
        // The type name is lower-cased with hyphens and underscores removed before matching, so
        // "Base64-Encode" and "base64_enc" both pick Base64Encode. An unknown name throws
        // ArgumentException, and a failed transform throws InvalidOperationException with the
        // transformer's message.
        TextTransformType tt = t switch
        {
            "base64encode" or "base64enc"   => TextTransformType.Base64Encode,
            "base64decode" or "base64dec"   => TextTransformType.Base64Decode,
            "urlencode"    or "urlenc"      => TextTransformType.UrlEncode,
            "urldecode"    or "urldec"      => TextTransformType.UrlDecode,
            "hexencode"    or "hexenc"      => TextTransformType.HexEncode,
            "hexdecode"    or "hexdec"      => TextTransformType.HexDecode,
            "toupper"      or "upper"       => TextTransformType.ToUpper,
            "tolower"      or "lower"       => TextTransformType.ToLower,
            "sha256"                        => TextTransformType.Sha256,
            "md5"                           => TextTransformType.Md5,
            "unixdatetime" or "timestamp" or "unixtodatetime" => TextTransformType.UnixToDatetime,
            _ => throw new ArgumentException("不明な変換タイプ: " + type)
        };
        var (ok, result, err) = TextTransformer.Transform(text, tt);
        if (!ok) throw new InvalidOperationException(err ?? "変換失敗");
        return result;
    }

    /// <summary>
    /// Each of these two calls takes its own sample from the shared sampler, so calling both back
    /// to back reads two samples; getProcessMetrics uses one sample for all fields. Bytes are
    /// divided by 1,048,576 for MB and rounded to one decimal.
    /// </summary>
    public double getCpuUsage() => Math.Round(_sharedSampler.Value.Sample().CpuPercent, 1);
    public double getMemoryMB() => Math.Round(_sharedSampler.Value.Sample().WorkingSetBytes / 1048576.0, 1);

    public object getProcessMetrics()
    {
        var snap = _sharedSampler.Value.Sample();
        return new
        {
            cpuPercent = Math.Round(snap.CpuPercent, 1),
            workingSetMB = Math.Round(snap.WorkingSetBytes / 1048576.0, 1),
            privateMB = Math.Round(snap.PrivateMemoryBytes / 1048576.0, 1),
            managedHeapMB = Math.Round(snap.ManagedHeapBytes / 1048576.0, 1),
            ioReadBytesPerSec = Math.Round(snap.ReadBytesPerSecond, 0),
            ioWriteBytesPerSec = Math.Round(snap.WriteBytesPerSecond, 0),
            threads = snap.ThreadCount,
            handles = snap.HandleCount
        };
    }

    // --- aggregate（パターン集計、CSV/ログ解析特化の DSL 関数）---
    // options.group が 1 以上なら、その番号のキャプチャグループ値で集計する
    public object[] aggregate(string pattern, Jint.Native.JsValue? options = null)
    {
        var doc = TryGetDocument();
        if (doc == null || string.IsNullOrEmpty(pattern)) return Array.Empty<object>();

        bool regex = JsBool(options, "regex", false);
        bool matchCase = JsBool(options, "caseSensitive", false);
        int group = JsInt(options, "group", 0);
        int limit = JsInt(options, "limit", 0);

        var rxOptions = RegexOptions.Multiline | (matchCase ? RegexOptions.None : RegexOptions.IgnoreCase);
        // A literal pattern is escaped and run through the same Regex path, so every occurrence on
        // a line is counted in both modes.
        string effPattern = regex ? pattern : Regex.Escape(pattern);
        Regex rx;
        try { rx = new Regex(effPattern, rxOptions); }
        catch { return Array.Empty<object>(); }

        var counts = new System.Collections.Generic.Dictionary<string, long>(StringComparer.Ordinal);
        foreach (var (_, _, lineText) in doc.EnumerateLinesFromOffsetWithOffset(0))
        {
            foreach (Match m in rx.Matches(lineText))
            {
                // The key is the chosen capture group when it exists, else the whole match; a
                // group number beyond the pattern's groups uses the whole match. Keys are compared
                // ordinally, so with case-insensitive matching ERROR and error are counted
                // separately.
                string key = group > 0 && group < m.Groups.Count ? m.Groups[group].Value : m.Value;
                counts.TryGetValue(key, out var c);
                counts[key] = c + 1;
            }
        }

        // Sorted by count descending with ties ordered by key using the default string comparer,
        // and limit then keeps the top entries: lines ERROR, WARN, ERROR give ERROR 2 then WARN 1.
        IEnumerable<KeyValuePair<string, long>> sorted = counts.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key);
        if (limit > 0) sorted = sorted.Take(limit);
        return sorted.Select(kv => (object)new { key = kv.Key, count = kv.Value }).ToArray();
    }

    // --- 共通ヘルパ ---
    private static ScriptLine[] ToScriptLines(JsValue val)
    {
        // Reads a JS array of objects with lineNumber, offset and text; elements that are not
        // objects are skipped, and missing or wrong-typed fields become 0 or an empty string.
        if (val is JsNull or JsUndefined) return Array.Empty<ScriptLine>();
        if (val is not Jint.Native.Object.ObjectInstance arr) return Array.Empty<ScriptLine>();
        var lenVal = arr.Get(new JsString("length"));
        if (lenVal is not JsNumber lenNum) return Array.Empty<ScriptLine>();
        int len = (int)(double)lenNum.ToObject()!;
        var list = new List<ScriptLine>(len);
        for (int i = 0; i < len; i++)
        {
            var item = arr.Get(new JsNumber(i));
            if (item is Jint.Native.Object.ObjectInstance rec)
            {
                var ln = rec.Get(new JsString("lineNumber"));
                var offV = rec.Get(new JsString("offset"));
                var txt = rec.Get(new JsString("text"));
                list.Add(new ScriptLine
                {
                    lineNumber = ln is JsNumber n ? (long)(double)n.ToObject()! : 0,
                    offset = offV is JsNumber o ? (long)(double)o.ToObject()! : 0,
                    text = txt is JsString s ? s.ToString() : ""
                });
            }
        }
        return list.ToArray();
    }
}
