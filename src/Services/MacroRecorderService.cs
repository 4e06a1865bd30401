/*
 * Records user actions as lines of a JavaScript script that calls a `galvomex` object, and
 * BuildScript joins them under a two-line metadata header. Each Record method does nothing unless
 * recording has been started and no Suspend is outstanding. It then takes one of three paths:
 * Append adds a line and ends any merge run, AppendMergeable folds a run with the same key into
 * one line with a summed count, and AppendOrReplace keeps only the newest line of a run.
 * `_mergeKey` and `_mergeCount` are shared by these paths, and Start, Stop, Clear and Append reset
 * them. StateChanged fires after every change to the lines or to the recording flag.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace LargeFileViewer.Services;

/// <summary>
/// ユーザー操作をスクリプト API の呼び出しに変換して蓄積するサービス。
/// <para>
/// 使い方:
/// <list type="number">
///   <item><see cref="Start"/> で記録開始。</item>
///   <item>UI ハンドラが <c>Record*</c> メソッドを呼び出す。</item>
///   <item><see cref="Stop"/> で記録停止、<see cref="BuildScript"/> でスクリプト文字列を取得。</item>
/// </list>
/// </para>
/// </summary>
public sealed class MacroRecorderService
{
    // -----------------------------------------------------------------------
    // 状態
    // -----------------------------------------------------------------------

    private readonly List<string> _lines    = [];
    /// <summary>
    /// Key of the action that wrote the last line in `_lines`, which a following call with the same
    /// key may rewrite. Every key passed in is a non-empty literal, so the empty value here never
    /// matches and the next mergeable call starts a new line.
    /// </summary>
    private string _mergeKey  = "";
    /// <summary>
    /// Running total behind the last merged line. AppendMergeable adds to it, and AppendOrReplace
    /// sets it to 0 because replaced lines carry no count.
    /// </summary>
    private long   _mergeCount = 0;

    /// <summary>スクリプト実行中のスコープカウンタ。0 = 記録中、>0 = 抑止中。</summary>
    private int _suspendCount = 0;

    /// <summary>
    /// Set only by Start and cleared by Stop and Clear. It is separate from `_suspendCount`, so a
    /// Suspend during recording leaves IsRecordingStarted true while IsRecording turns false.
    /// </summary>
    private bool _isRecording = false;

    /// <summary>記録中かどうか（抑止中を除く）。</summary>
    public bool IsRecording => _isRecording && _suspendCount == 0;

    /// <summary>記録が開始されているかどうか（抑止中を含む）。</summary>
    /// <remarks>記録停止ボタンの有効/無効の判定に使用する。</remarks>
    public bool IsRecordingStarted => _isRecording;

    /// <summary>記録を一時停止する（スクリプト実行中に呼ばれる）。</summary>
    public void Suspend() => Interlocked.Increment(ref _suspendCount);

    /// <summary><see cref="Suspend"/> の対。0 未満にはならない。</summary>
    public void Resume()
    {
        int v = Interlocked.Decrement(ref _suspendCount);
        // A Resume with no matching Suspend takes the counter from 0 to -1. CompareExchange puts
        // it back to 0 only if no other thread has changed it since the decrement.
        if (v < 0) Interlocked.CompareExchange(ref _suspendCount, 0, v);
    }

    /// <summary>記録済み行数。</summary>
    public int RecordedCount => _lines.Count;

    /// <summary>状態変化（開始・停止・追記）を通知する。</summary>
    public event EventHandler? StateChanged;

    // -----------------------------------------------------------------------
    // 記録制御
    // -----------------------------------------------------------------------

    /// <summary>記録を開始する（既存の記録はリセット）。</summary>
    public void Start()
    {
        // Clearing the lines and merge state together means the first action after Start can never
        // rewrite a line left over from an earlier recording.
        _lines.Clear();
        ResetMerge();
        _isRecording = true;
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>記録を停止する（記録済みデータは保持）。</summary>
    public void Stop()
    {
        _isRecording = false;
        ResetMerge();
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>記録済みデータを破棄して停止する。</summary>
    public void Clear()
    {
        _lines.Clear();
        ResetMerge();
        _isRecording = false;
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    // -----------------------------------------------------------------------
    // パネルボタン — 行係 API
    // -----------------------------------------------------------------------

    public void RecordJumpToLine(long lineNumber)
    {
        // Every Record method starts with this guard, so calls made while stopped or suspended
        // leave the list and the event untouched.
        if (!IsRecording) return;
        // Append ends any merge run, so cursorDown, a jump and then cursorDown again give three
        // lines instead of one summed cursor line.
        Append($"galvomex.jumpToLine({lineNumber});  // 行 {lineNumber} へジャンプ");
    }

    public void RecordScrollToOffset(long offset)
    {
        if (!IsRecording) return;
        // The trailing JS comment repeats the offset in hex, so offset 255 is written as `0xFF`.
        Append($"galvomex.scrollToOffset({offset});  // オフセット 0x{offset:X} へジャンプ");
    }

    /// <summary>次を検索する操作を記録する。</summary>
    public void RecordFindNext(string pattern, bool isRegex, bool caseSensitive,
        bool wholeWord = false, bool wrapAround = true, bool normalizeWidth = false, bool querySyntax = false)
    {
        if (!IsRecording) return;
        string p = EscapeJs(pattern);
        // The line is wrapped in a `{ }` block so that `const match` is block-scoped. Several find
        // lines in one script therefore do not redeclare the same top-level constant. The pattern
        // is escaped so quotes and backslashes stay inside the JS string literal.
        Append($"{{ const match = galvomex.findNext(\"{p}\", " +
            $"{{regex:{BoolJs(isRegex)}, caseSensitive:{BoolJs(caseSensitive)}, " +
            $"wholeWord:{BoolJs(wholeWord)}, wrapAround:{BoolJs(wrapAround)}, " +
            $"normalizeWidth:{BoolJs(normalizeWidth)}, querySyntax:{BoolJs(querySyntax)}}}); " +
            "if (match) galvomex.scrollToOffset(match.offset); }");
    }

    public void RecordFindPrev(string pattern, bool isRegex, bool caseSensitive,
        bool wholeWord = false, bool wrapAround = true, bool normalizeWidth = false, bool querySyntax = false)
    {
        if (!IsRecording) return;
        string p = EscapeJs(pattern);
        Append($"{{ const match = galvomex.findPrev(\"{p}\", " +
            $"{{regex:{BoolJs(isRegex)}, caseSensitive:{BoolJs(caseSensitive)}, " +
            $"wholeWord:{BoolJs(wholeWord)}, wrapAround:{BoolJs(wrapAround)}, " +
            $"normalizeWidth:{BoolJs(normalizeWidth)}, querySyntax:{BoolJs(querySyntax)}}}); " +
            "if (match) galvomex.scrollToOffset(match.offset); }");
    }

    public void RecordFilter(string pattern, bool isRegex, bool caseSensitive,
        string excludePattern = "", bool excludeIsRegex = false)
    {
        if (!IsRecording) return;
        string p = EscapeJs(pattern);
        // The exclude option is always written, as an empty string when no exclude pattern was
        // given.
        Append($"galvomex.runFilter(\"{p}\", " +
            $"{{regex:{BoolJs(isRegex)}, caseSensitive:{BoolJs(caseSensitive)}, " +
            $"exclude:\"{EscapeJs(excludePattern)}\", " +
            $"excludeRegex:{BoolJs(excludeIsRegex)}}});");
    }

    public void RecordAddBookmark(long lineNumber, string comment)
    {
        if (!IsRecording) return;
        string c = EscapeJs(comment);
        // The interpolated raw string lets the JS double quotes appear without C# escaping. The
        // comment text itself still goes through EscapeJs.
        Append($"""galvomex.addBookmark({lineNumber}, "{c}");""");
    }

    public void RecordAddHighlight(string pattern, string foreground, string background,
        bool isRegex, bool caseSensitive)
    {
        if (!IsRecording) return;
        // The second raw literal is multi-line, so its opening and closing line breaks and its
        // indentation are dropped and the whole call stays on one line. The foreground is always a
        // quoted string, even when empty, while the background goes through ColorJs and can become
        // `null`.
        Append($"""galvomex.addHighlight("{EscapeJs(pattern)}", """ +
            $"""
            "{EscapeJs(foreground)}", {ColorJs(background)}, {BoolJs(isRegex)}, {BoolJs(caseSensitive)});
            """);
    }

    public void RecordClearHighlights()
    {
        if (!IsRecording) return;
        Append("galvomex.clearHighlights();");
    }

    public void RecordFirstLine()
    {
        if (!IsRecording) return;
        Append("galvomex.firstLine();");
    }

    public void RecordLastLine()
    {
        if (!IsRecording) return;
        Append("galvomex.lastLine();");
    }

    // -----------------------------------------------------------------------
    // キー係
    // -----------------------------------------------------------------------

    public void RecordCursorUp(long count = 1)   => AppendMergeable("cursorUp",    count,
        n => $"galvomex.cursorUp({n});");
    /// <summary>
    /// Each direction has its own merge key, so cursorDown followed by cursorUp gives two lines
    /// rather than cancelling out.
    /// </summary>
    public void RecordCursorDown(long count = 1)  => AppendMergeable("cursorDown",  count,
        n => $"galvomex.cursorDown({n});");
    public void RecordCursorLeft(long count = 1)  => AppendMergeable("cursorLeft",  count,
        n => $"galvomex.cursorLeft({n});");
    public void RecordCursorRight(long count = 1) => AppendMergeable("cursorRight", count,
        n => $"galvomex.cursorRight({n});");

    public void RecordScrollLines(long delta)
    {
        // A zero delta is dropped here, and AppendMergeable would drop it as well.
        if (delta == 0) return;
        // The sign is part of the key, so only scrolls in the same direction are summed. For
        // example, 2 and then 3 give `scrollLines(5)`, -2 and then -1 give `scrollLines(-3)`, and
        // 3 and then -1 give two lines.
        AppendMergeable(delta > 0 ? "scrollLines+" : "scrollLines-", delta,
            n => $"galvomex.scrollLines({n});");
    }

    public void RecordScrollPages(long delta)
    {
        if (delta == 0) return;
        AppendMergeable(delta > 0 ? "scrollPages+" : "scrollPages-", delta,
            n => $"galvomex.scrollPages({n});");
    }

    public void RecordScrollPosition(long offset)
    {
        if (!IsRecording) return;
        // AppendOrReplace keeps only the latest offset of a run of scroll-position events, so a
        // drag is recorded as a single jump to where it ended.
        AppendOrReplace("scrollPosition",
            $"galvomex.scrollToOffset({offset});  // オフセット 0x{offset:X} までスクロール");
    }

    /// <summary>col1 はスクリプト側の 1 始まり列番号。col0 を渡す場合は <paramref name="col0"/> に 0 始まり列を渡す。</summary>
    public void RecordSetCursorAt(long lineStartOffset, int col0)
    {
        if (!IsRecording) return;
        // The script uses 1-based columns, so col0 = 0 is written as 1. A run of cursor placements
        // keeps only the last one.
        AppendOrReplace("setCursorAt",
            $"galvomex.setCursorAt({lineStartOffset}, {col0 + 1});" +
            $"  // オフセット 0x{lineStartOffset:X}");
    }

    public void RecordSelectAt(long startLineOffset, int startCol0,
                                          long endLineOffset,   int endCol0)
    {
        if (!IsRecording) return;
        // Both columns are shifted to 1-based in the same way, and only the last selection of a
        // run is kept.
        AppendOrReplace("selectAt",
            $"galvomex.selectAt({startLineOffset}, {startCol0 + 1}, {endLineOffset}, {endCol0 + 1});" +
            $"  // オフセット 0x{startLineOffset:X}〜0x{endLineOffset:X}");
    }

    // -----------------------------------------------------------------------
    // コピー / クリップボード
    // -----------------------------------------------------------------------

    public void RecordCopySelection(bool withLineNumber)
    {
        if (!IsRecording) return;
        Append($"galvomex.copySelection({BoolJs(withLineNumber)});");
    }

    public void RecordAppendCopySelection(bool withLineNumber)
    {
        if (!IsRecording) return;
        Append($"galvomex.appendCopySelection({BoolJs(withLineNumber)});");
    }

    public void RecordCopyTransformed(string type)
    {
        if (!IsRecording) return;
        // The transform type is passed as an escaped string literal, and the selected text is read
        // when the script runs, not at record time.
        Append($"galvomex.setClipboard(galvomex.transform(galvomex.getSelectedText(), \"{EscapeJs(type)}\"));");
    }


    // -----------------------------------------------------------------------
    // 表示モード / ビュー
    // -----------------------------------------------------------------------

    public void RecordSetHexMode(bool on)
    {
        if (!IsRecording) return;
        Append($"galvomex.setHexMode({BoolJs(on)});");
    }

    public void RecordSetCsvMode(bool on)
    {
        if (!IsRecording) return;
        Append($"galvomex.setCsvMode({BoolJs(on)});");
    }

    public void RecordSetTailMode(bool on)
    {
        if (!IsRecording) return;
        Append($"galvomex.setTailMode({BoolJs(on)});");
    }

    public void RecordSetEncoding(string name)
    {
        if (!IsRecording) return;
        Append($"galvomex.setEncoding(\"{EscapeJs(name)}\");");
    }

    public void RecordSetTheme(string name)
    {
        if (!IsRecording) return;
        Append($"galvomex.setTheme(\"{EscapeJs(name)}\");");
    }

    public void RecordSetFolding(bool on)
    {
        if (!IsRecording) return;
        Append($"galvomex.setFolding({BoolJs(on)});");
    }

    public void RecordCollapseAll()
    {
        if (!IsRecording) return;
        Append("galvomex.collapseAll();");
    }

    public void RecordExpandAll()
    {
        if (!IsRecording) return;
        Append("galvomex.expandAll();");
    }

    // -----------------------------------------------------------------------
    // 補助
    // -----------------------------------------------------------------------

    public void RecordToggleFoldAt(long offset)
    {
        if (!IsRecording) return;
        Append($"galvomex.toggleFoldAt({offset});  // オフセット 0x{offset:X} の折りたたみ");
    }

    public void RecordRemoveBookmarkAt(long offset)
    {
        if (!IsRecording) return;
        Append($"galvomex.removeBookmarkAt({offset});  // オフセット 0x{offset:X} のブックマーク");
    }

    public void RecordClearFileHighlights()
    {
        if (!IsRecording) return;
        Append("galvomex.clearFileHighlights();");
    }

    public void RecordAddFileHighlight(string pattern, string foreground, string background,
        bool isRegex, bool caseSensitive)
    {
        if (!IsRecording) return;
        Append($"galvomex.addFileHighlight(\"{EscapeJs(pattern)}\", " +
               $"\"{EscapeJs(foreground)}\", {ColorJs(background)}, {BoolJs(isRegex)}, {BoolJs(caseSensitive)});");
    }

    public void RecordClearGlobalHighlights()
    {
        if (!IsRecording) return;
        Append("galvomex.clearGlobalHighlights();");
    }

    // -----------------------------------------------------------------------
    // スクリプト出力
    // -----------------------------------------------------------------------

    /// <summary>
    /// 記録済みの操作を .js スクリプト文字列に生成する。
    /// </summary>
    public string BuildScript(string name, string description)
    {
        var sb = new StringBuilder();
        // Both header values pass through SanitizeMetadata so that each one stays on its own `//`
        // line.
        sb.AppendLine($"// @name        {SanitizeMetadata(name)}");
        sb.AppendLine($"// @description {SanitizeMetadata(description)}");
        sb.AppendLine();
        foreach (string line in _lines)
            sb.AppendLine(line);
        return sb.ToString();
    }

    // -----------------------------------------------------------------------
    // プライベートヘルパー
    // -----------------------------------------------------------------------

    /// <summary>1 行追記する（連続操作の統合はリセットする）。</summary>
    private void Append(string js)
    {
        // Resetting the merge state first stops a later mergeable call from overwriting this line.
        ResetMerge();
        _lines.Add(js);
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>同じキーの連続操作なら最終行を上書きして回数を加算する。</summary>
    private void AppendMergeable(string mergeKey, long count,
                                           Func<long, string> render)
    {
        if (!IsRecording || count == 0) return;
        // The Count check keeps `[^1]` from indexing an empty list if the key were ever left set
        // with no lines.
        if (_mergeKey == mergeKey && _lines.Count > 0)
        {
            // For example, three RecordCursorDown(1) calls in a row give one line,
            // galvomex.cursorDown(3).
            _mergeCount += count;
            // The last line is re-rendered from the running total, not patched, so it always
            // matches `_mergeCount`.
            _lines[^1] = render(_mergeCount);
        }
        else
        {
            _mergeKey   = mergeKey;
            _mergeCount = count;
            _lines.Add(render(count));
        }
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>連続する同種操作なら最終行を上書きする。</summary>
    private void AppendOrReplace(string mergeKey, string js)
    {
        if (!IsRecording) return;
        // This method and AppendMergeable share `_mergeKey`, but their keys never coincide, so
        // neither overwrites a line written by the other.
        if (_mergeKey == mergeKey && _lines.Count > 0)
        {
            _lines[^1] = js;
        }
        else
        {
            _mergeKey   = mergeKey;
            _mergeCount = 0;
            _lines.Add(js);
        }
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    private void ResetMerge()
    {
        _mergeKey   = "";
        _mergeCount = 0;
    }

    /// <summary>
    /// Trim also strips spaces at the ends, so "a\nb " becomes "a b".
    /// </summary>
    private static string SanitizeMetadata(string value)
    {
        // メタデータヘッダは改行で終端するため、改行はスペースに置き換える
        return value.Replace("\r", " ").Replace("\n", " ").Trim();
    }

    /// <summary>
    /// Backslashes are doubled first so the backslashes added by the later replacements are not
    /// doubled again. For example, `a"b` becomes `a\"b`.
    /// </summary>
    private static string EscapeJs(string s)
        => s.Replace("\\", "\\\\")
            .Replace("\"", "\\\"")
            .Replace("\r", "\\r")
            .Replace("\n", "\\n")
            .Replace("\t", "\\t");

    /// <summary>
    /// The output is lowercase as JavaScript requires, because `bool.ToString()` would produce
    /// "True".
    /// </summary>
    private static string BoolJs(bool v) => v ? "true" : "false";

    /// <summary>
    /// A null or empty color becomes the JS literal `null`, and any other value becomes an escaped,
    /// quoted string.
    /// </summary>
    private static string ColorJs(string? color)
        => string.IsNullOrEmpty(color) ? "null" : $"\"{EscapeJs(color)}\"";
}
