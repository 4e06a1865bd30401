/*
 * Turns keyboard input into caret movement, selection changes, scrolling, bookmarks and vi- or
 * less-style commands for the text view. Keys first pass through ProcessCmdKey, which can take a
 * few Ctrl chords for vi mode. HandleKeyDownCore then gives the mode-specific key-down handler
 * first refusal before applying configured bindings and fixed navigation keys. Character input
 * goes to OnKeyPress, which runs vi command, colon and search buffers or passes to the less
 * handler. All paths share the selection fields (line, column, CSV cell and byte offset) and raise
 * ViStatusChanged so the status display can follow the buffers.
 */
using System;
using LargeFileViewer.Core;
using LargeFileViewer.Core.Folding;
using LargeFileViewer.Utils;
using Sys = System.Windows.Forms;
using WinFormsDrawing = System.Drawing;

namespace LargeFileViewer.Controls;

public partial class LargeFileTextView : Sys.UserControl
{
    private void HandleKeyDownCore(Sys.KeyEventArgs e)
    {
        // The base call runs before any work here, so KeyDown subscribers see every key, even one
        // this method later marks handled or ignores because no document is loaded.
        base.OnKeyDown(e);
        if (_document == null) return;

        var mode = InputMode;

        // In vi and less mode the mode handler sees the key first, and a true return ends
        // processing. Keys it declines fall through to the same bindings and navigation that
        // Standard mode uses.
        if (mode == ViewerInputMode.Vi)
        {
            if (HandleViKeyDown(e)) return;
        }
        else if (mode == ViewerInputMode.Less)
        {
            if (HandleLessKeyDown(e)) return;
        }

        // A null action means no configured binding matches the key. The hard-wired fallbacks
        // below (Ctrl+B, F2, Ctrl+E) apply only then, so a user binding on one of those keys takes
        // precedence.
        var pressed = KeyBindingManager.FromKeyEvent(e);
        var action = KeyBindingManager.GetAction(pressed);

        // The Ctrl+B fallback is limited to Standard mode. In less mode HandleLessKeyDown has
        // already taken Ctrl+B to page back.
        if (action == "ToggleBookmark"
            || (mode == ViewerInputMode.Standard && e.Control && e.KeyCode == Sys.Keys.B && action == null))
        {
            ToggleBookmark();
            e.Handled = true;
            return;
        }

        // Ctrl+A is not looked up in the bindings. In CSV column view with at least one selectable
        // column it selects every cell. Otherwise it selects plain text from the start of the file
        // to the end of the last line.
        if (e.Control && e.KeyCode == Sys.Keys.A)
        {
            int ca = GetCsvSelectableColumnCount();
            if (_columnViewEnabled && ca > 0)
            {
                _selectionStartLine = 0;
                // The last row index is the line-count estimate minus one, clamped so a zero
                // estimate still gives row 0.
                _selectionEndLine = Math.Max(0, (_document?.LineCountEstimate ?? 1) - 1);
                _csvSelStartCell = 0;
                _csvSelEndCell = ca - 1;
                _csvSelStartOffset = 0;
                _csvSelEndOffset = _document != null
                    ? _document.GetNLinesBack(Math.Max(0, _document.FileSize - 1), 1)
                    : 0;
                _selectionStartCol = 0;
                EnsureCsvWidthCapacity(ca);
            }
            else
            {
                // Setting every CSV cell field to -1 switches cell selection off, so the arrow
                // handlers below take their plain-text branches rather than the cell branches.
                _csvSelStartCell = -1;
                _csvSelEndCell = -1;
                _csvSelStartOffset = -1;
                _csvSelEndOffset = -1;
                SetCaretLine(0);
                _selectionEndLine = Math.Max(0, (_document?.LineCountEstimate ?? 1) - 1);
                _selectionStartCol = 0;
                RecordSelectionStartOffset(0);
                if (_document != null)
                {
                    long lastLineOff = _document.GetNLinesBack(
                        Math.Max(0, _document.FileSize - 1), 1);
                    // The end column is the length of the last line's text, so the selection runs
                    // to the very end of the file instead of stopping at column 0 of the last
                    // line.
                    _selectionEndCol = ReadOneLineTextFromOffset(lastLineOff).Length;
                    RecordSelectionEndOffset(lastLineOff);
                }
            }
            Invalidate();
            e.Handled = true;
            return;
        }

        // F2 moves to the next bookmark and Shift+F2 to the previous one. The Shift check applies
        // equally when the key came from a NextBookmark binding.
        if (action == "NextBookmark" || (e.KeyCode == Sys.Keys.F2 && action == null))
        {
            if (e.Shift)
                JumpToPreviousBookmark();
            else
                JumpToNextBookmark();
            e.Handled = true;
            return;
        }

        if (action == "OpenExternalEditor"
            || (e.Control && e.KeyCode == Sys.Keys.E && action == null))
        {
            OpenInExternalEditor();
            e.Handled = true;
            return;
        }

        if (e.Control && e.KeyCode == Sys.Keys.C)
        {
            CopyLine(false);
            e.Handled = true;
            return;
        }

        // Each GetKey result is a Keys value that combines a key code with modifier flags. The
        // tests below pull the key code and the Control flag out of it separately.
        var bindUp = KeyBindingManager.GetKey("ScrollUp");
        var bindDown = KeyBindingManager.GetKey("ScrollDown");
        var bindPageUp = KeyBindingManager.GetKey("PageUp");
        var bindPageDn = KeyBindingManager.GetKey("PageDown");
        var bindHome = KeyBindingManager.GetKey("GoToTop");
        var bindEnd = KeyBindingManager.GetKey("GoToBottom");

        // For scroll up or down, only the key code and Ctrl state must match, and Shift must be
        // up. Alt is not compared. Example: with ScrollUp bound to Ctrl+K, Ctrl+K and Ctrl+Alt+K
        // both set bUp, but Ctrl+Shift+K does not.
        bool bUp = e.KeyCode == (bindUp & Sys.Keys.KeyCode) && e.Control == ((bindUp & Sys.Keys.Control) != 0) && !e.Shift;
        bool bDn = e.KeyCode == (bindDown & Sys.Keys.KeyCode) && e.Control == ((bindDown & Sys.Keys.Control) != 0) && !e.Shift;
        // The page bindings ignore Shift and Alt and compare only the key code and Ctrl.
        bool bPgUp = e.KeyCode == (bindPageUp & Sys.Keys.KeyCode) && e.Control == ((bindPageUp & Sys.Keys.Control) != 0);
        bool bPgDn = e.KeyCode == (bindPageDn & Sys.Keys.KeyCode) && e.Control == ((bindPageDn & Sys.Keys.Control) != 0);
        // GoToTop and GoToBottom must match the whole pressed value, modifiers included.
        bool bHome = pressed == bindHome;
        bool bEnd = pressed == bindEnd;

        // The Up, Down, Left, Right, PageUp, PageDown, Home and End keys are handled by their own
        // cases and never reach the default branch. So bUp, bDn, bPgUp and bPgDn only act when
        // they are bound to other keys.
        switch (e.KeyCode)
        {
            case Sys.Keys.Up:
                // Cell navigation applies when column view is on, a cell selection exists (start
                // cell not -1), a start line is set and Ctrl is up. Ctrl+Up still scrolls even in
                // column view.
                if (_columnViewEnabled && _csvSelStartCell >= 0 && _selectionStartLine.HasValue && !e.Control)
                {
                    long minR = 0;
                    // Without Shift the whole cell selection moves from its start row. With Shift
                    // only the end row moves, which grows or shrinks the selection.
                    long evr = _selectionStartLine.Value;
                    if (e.Shift)
                        evr = _selectionEndLine ?? _selectionStartLine.Value;
                    long nr = Math.Max(minR, evr - 1);
                    if (e.Shift)
                    {
                        _selectionEndLine = nr;
                        // The end byte offset steps back one line together with the end row, so
                        // the two stay in step. An offset of -1 means it is not tracked and it is
                        // left alone.
                        if (_csvSelEndOffset >= 0)
                            _csvSelEndOffset = _document!.GetNLinesBack(_csvSelEndOffset, 1);
                    }
                    else
                    {
                        // A non-shift move rebuilds the selection on row nr in the same column.
                        // Its start offset steps one line back, or becomes 0 if no offset was
                        // tracked.
                        SetCsvCellSelection(nr, _csvSelStartCell,
                            _csvSelStartOffset >= 0
                                ? _document!.GetNLinesBack(_csvSelStartOffset, 1)
                                : 0);
                    }
                    _caretVisible = true;
                    EnsureLineVisible(e.Shift ? _selectionEndLine!.Value : _selectionStartLine!.Value);
                }
                else if (e.Control)
                    ScrollLines(-1);
                else if (!_selectionStartLine.HasValue)
                    ScrollLines(-1);
                else if (_selectionStartLine > 0)
                {
                    if (e.Shift)
                    {
                        _selectionEndLine = Math.Max(0, (_selectionEndLine ?? _selectionStartLine.Value) - 1);
                        _caretVisible = true;
                        EnsureLineVisible(_selectionEndLine.Value);
                    }
                    else
                    {
                        long newLine = Math.Max(0, _selectionStartLine.Value - 1);
                        if (Folding != null)
                        {
                            var fold = Folding.GetCollapsedFoldHidingLine(newLine);
                            if (fold != null)
                                newLine = fold.StartLine;
                        }
                        SetCaretLine(newLine);
                        // Copying start to end after the caret moves collapses any selection onto
                        // the caret position.
                        _selectionEndLine = _selectionStartLine;
                        _selectionEndCol = _selectionStartCol;
                        EnsureCaretVisible();
                        _caretVisible = true;
                    }
                }
                e.Handled = true;
                break;

            case Sys.Keys.Down:
                if (_columnViewEnabled && _csvSelStartCell >= 0 && _selectionStartLine.HasValue && !e.Control)
                {
                    // Cell movement down is capped at the last row from the line-count estimate.
                    long lastRow = Math.Max(0, (_document?.LineCountEstimate ?? 1) - 1);
                    long nd = Math.Min(lastRow,
                        (e.Shift ? _selectionEndLine ?? _selectionStartLine.Value : _selectionStartLine.Value) + 1);
                    if (e.Shift)
                    {
                        _selectionEndLine = nd;
                        if (_csvSelEndOffset >= 0)
                            _csvSelEndOffset = _document!.GetNLinesForward(_csvSelEndOffset, 1);
                    }
                    else
                    {
                        SetCsvCellSelection(nd, _csvSelStartCell,
                            _csvSelStartOffset >= 0
                                ? _document!.GetNLinesForward(_csvSelStartOffset, 1)
                                : 0);
                    }
                    _caretVisible = true;
                    EnsureLineVisible(e.Shift ? _selectionEndLine!.Value : _selectionStartLine!.Value);
                }
                else if (e.Control)
                    ScrollLines(1);
                else if (!_selectionStartLine.HasValue)
                    ScrollLines(1);
                else if (e.Shift)
                {
                    // Shift+Down moves the selection end down one line without the cap used on the
                    // next branch.
                    _selectionEndLine = (_selectionEndLine ?? _selectionStartLine.Value) + 1;
                    _caretVisible = true;
                    EnsureLineVisible(_selectionEndLine.Value);
                }
                else
                {
                    long maxLine = Math.Max(0, (_document?.LineCountEstimate ?? 1) - 1);
                    long newLine = Math.Min(_selectionStartLine.Value + 1, maxLine);
                    if (Folding != null)
                    {
                        var fold = Folding.GetCollapsedFoldHidingLine(newLine);
                        if (fold != null)
                            newLine = Math.Min(fold.EndLine + 1, maxLine);
                    }
                    SetCaretLine(newLine);
                    _selectionEndLine = _selectionStartLine;
                    _selectionEndCol = _selectionStartCol;
                    EnsureCaretVisible();
                    _caretVisible = true;
                }
                e.Handled = true;
                break;

            case Sys.Keys.Left:
                if (_columnViewEnabled && _csvSelStartCell >= 0 && _selectionStartLine.HasValue && !e.Control)
                {
                    if (e.Shift)
                    {
                        // Shift+Left narrows or widens the cell range by moving only the end cell,
                        // never below cell 0. The start cell and rows are kept.
                        _csvSelEndCell = Math.Max(0, _csvSelEndCell - 1);
                        _caretVisible = true;
                        EnsureActiveCsvCellVisible();
                        Invalidate();
                    }
                    else
                    {
                        // Without Shift the selection becomes the single cell to the left on the
                        // same row, keeping the current start offset.
                        SetCsvCellSelection(_selectionStartLine.Value,
                            Math.Max(0, _csvSelStartCell - 1),
                            _csvSelStartOffset);
                        _caretVisible = true;
                        EnsureActiveCsvCellVisible();
                        Invalidate();
                    }
                }
                else if (e.Control)
                {
                    // Ctrl+Left scrolls horizontally by four character widths, clamped so the
                    // offset never goes below 0.
                    HorizontalOffset = Math.Max(0, _horizontalOffsetPixels - _charWidth * 4);
                }
                else if (_selectionStartLine.HasValue)
                {
                    if (e.Shift)
                    {
                        long curr = _selectionEndLine ?? _selectionStartLine.Value;
                        long line = curr;
                        int lineLength = _document!.GetLineText(line).Length;

                        // The end column is clamped to the line length first, because it may still
                        // hold a column from a longer line. Otherwise the decrement could leave it
                        // past the end of this line.
                        if (_selectionEndCol > lineLength)
                            _selectionEndCol = lineLength;

                        if (_selectionEndCol > 0)
                        {
                            _selectionEndCol--;
                        }
                        else if (line > 0)
                        {
                            _selectionEndLine = line - 1;
                            string prev = _document!.GetLineText(_selectionEndLine.Value);
                            _selectionEndCol = prev.Length;
                            EnsureLineVisible(_selectionEndLine.Value);
                        }
                        _caretVisible = true;
                        Invalidate();
                    }
                    else if (_selectionStartCol > 0)
                    {
                        SetCaretCol(_selectionStartCol - 1);
                        _selectionEndLine = _selectionStartLine;
                        _selectionEndCol = _selectionStartCol;
                        _caretVisible = true;
                        Invalidate();
                    }
                    else if (_selectionStartLine.Value > 0)
                    {
                        // Column 0 of line N: Left wraps to the last column of line N-1 (matches vi/h at BOF).
                        _selectionStartLine = _selectionStartLine.Value - 1;
                        // GetFileLineLength can return a negative value. It is treated as column
                        // 0.
                        int prevLen = GetFileLineLength(_selectionStartLine.Value);
                        SetCaretCol(prevLen >= 0 ? prevLen : 0);
                        _selectionEndLine = _selectionStartLine;
                        _selectionEndCol = _selectionStartCol;
                        EnsureCaretVisible();
                    }
                }
                else if (_horizontalOffsetPixels > 0)
                {
                    // With no caret, Left only scrolls the view one character width to the left,
                    // and only when it is already scrolled.
                    HorizontalOffset = Math.Max(0, _horizontalOffsetPixels - _charWidth);
                }
                e.Handled = true;
                break;

            case Sys.Keys.Right:
                if (_columnViewEnabled && _csvSelStartCell >= 0 && _selectionStartLine.HasValue && !e.Control)
                {
                    // The right-hand limit is the last selectable CSV column, clamped at 0 when
                    // the count is zero.
                    int maxCell = Math.Max(0, GetCsvSelectableColumnCount() - 1);
                    if (e.Shift)
                    {
                        _csvSelEndCell = Math.Min(maxCell, _csvSelEndCell + 1);
                        _caretVisible = true;
                        EnsureActiveCsvCellVisible();
                        Invalidate();
                    }
                    else
                    {
                        SetCsvCellSelection(_selectionStartLine.Value,
                            Math.Min(maxCell, _csvSelStartCell + 1),
                            _csvSelStartOffset);
                        _caretVisible = true;
                        EnsureActiveCsvCellVisible();
                        Invalidate();
                    }
                }
                else if (e.Control)
                {
                    // Ctrl+Right scrolls right by four character widths. No upper bound is applied
                    // here.
                    HorizontalOffset = _horizontalOffsetPixels + _charWidth * 4;
                }
                else if (_selectionStartLine.HasValue)
                {
                    if (e.Shift)
                    {
                        long curr = _selectionEndLine ?? _selectionStartLine.Value;
                        long line = curr;
                        string text = _document!.GetLineText(line);

                        if (_selectionEndCol > text.Length)
                            _selectionEndCol = text.Length;

                        // Shift+Right moves the end one column. From the end of the line it moves
                        // to column 0 of the next line.
                        if (_selectionEndCol < text.Length)
                            _selectionEndCol++;
                        else
                        {
                            _selectionEndLine = line + 1;
                            _selectionEndCol = 0;
                            EnsureLineVisible(_selectionEndLine.Value);
                        }
                        _caretVisible = true;
                        Invalidate();
                    }
                    else
                    {
                        // When the line length is known and the caret is at or past its end, Right
                        // wraps to column 0 of the next line. When the length is negative, the
                        // caret column only increments.
                        int lineLength = GetFileLineLength(_selectionStartLine.Value);
                        if (lineLength >= 0 && _selectionStartCol >= lineLength)
                        {
                            _selectionStartLine = _selectionStartLine.Value + 1;
                            SetCaretCol(0);
                            _selectionEndLine = _selectionStartLine;
                            _selectionEndCol = 0;
                            EnsureCaretVisible();
                        }
                        else
                        {
                            SetCaretCol(_selectionStartCol + 1);
                            _selectionEndLine = _selectionStartLine;
                            _selectionEndCol = _selectionStartCol;
                            _caretVisible = true;
                            Invalidate();
                        }
                    }
                }
                else
                {
                    // With no caret, Right scrolls the view one character width.
                    HorizontalOffset = _horizontalOffsetPixels + _charWidth;
                }
                e.Handled = true;
                break;

            case Sys.Keys.PageUp:
                if (e.Shift && _selectionStartLine.HasValue)
                {
                    int page = Math.Max(1, VisibleLineCount);
                    _selectionEndLine = Math.Max(0, (_selectionEndLine ?? _selectionStartLine.Value) - page);
                    ScrollPage(-1);
                    // After the page scroll, the viewport snapshot is refreshed, and the
                    // approximate first line is synced to the first visible line's number when
                    // that number is known.
                    EnsureViewportSnapshot();
                    if (_lastVisibleLines!.Count > 0)
                        _approxFirstVisibleLine = _lastVisibleLines[0].LineNumber ?? _approxFirstVisibleLine;
                    _caretVisible = true;
                    Invalidate();
                }
                else
                    ScrollPage(-1);
                e.Handled = true;
                break;

            case Sys.Keys.PageDown:
                if (e.Shift && _selectionStartLine.HasValue)
                {
                    int page = Math.Max(1, VisibleLineCount);
                    // Shift+PageDown adds one screenful to the selection end with no upper clamp,
                    // then resyncs the approximate first line the same way as PageUp.
                    _selectionEndLine = (_selectionEndLine ?? _selectionStartLine.Value) + page;
                    ScrollPage(1);
                    EnsureViewportSnapshot();
                    if (_lastVisibleLines!.Count > 0)
                        _approxFirstVisibleLine = _lastVisibleLines[0].LineNumber ?? _approxFirstVisibleLine;
                    _caretVisible = true;
                    Invalidate();
                }
                else
                    ScrollPage(1);
                e.Handled = true;
                break;

            case Sys.Keys.Home:
                // Shift+Home and Shift+End act on plain-text selections only. With a CSV cell
                // selection active they fall through to the scrolling branches.
                if (e.Shift && _selectionStartLine.HasValue && _csvSelStartCell < 0)
                {
                    if (e.Control)
                    {
                        _selectionEndLine = 0;
                        _selectionEndCol = 0;
                        _caretVisible = true;
                        EnsureLineVisible(0);
                    }
                    else
                    {
                        _selectionEndCol = 0;
                        _caretVisible = true;
                        Invalidate();
                    }
                }
                else if (bHome || (e.Control && bindHome == (Sys.Keys.Control | Sys.Keys.Home)))
                {
                    // Jumping to the top resets both the byte offset of the first visible line and
                    // the approximate line index, so the two agree.
                    FirstVisibleOffset = 0;
                    _approxFirstVisibleLine = 0;
                }
                else
                    HorizontalOffset = 0;
                e.Handled = true;
                break;

            case Sys.Keys.End:
                if (e.Shift && _selectionStartLine.HasValue && _csvSelStartCell < 0)
                {
                    if (e.Control)
                    {
                        long lastLine = Math.Max(0, (_document?.LineCountEstimate ?? 1) - 1);
                        _selectionEndLine = lastLine;
                        // Ctrl+Shift+End puts the selection end after the last character of the
                        // last estimated line.
                        _selectionEndCol = _document != null ? _document.GetLineText(lastLine).Length : 0;
                        _caretVisible = true;
                        EnsureLineVisible(lastLine);
                    }
                    else
                    {
                        long line = _selectionEndLine ?? _selectionStartLine.Value;
                        _selectionEndCol = _document != null ? _document.GetLineText(line).Length : _selectionEndCol;
                        _caretVisible = true;
                        Invalidate();
                    }
                }
                else if (bEnd || (e.Control && bindEnd == (Sys.Keys.Control | Sys.Keys.End)))
                {
                    ScrollToBottomVisiblePage();
                }

                e.Handled = true;
                break;

            // ── Configurable bindings ─────────────────────────────────────────
            default:
                // These branches serve bindings placed on keys other than the fixed navigation
                // keys. Keys that match nothing leave e.Handled unset.
                if (bUp)
                {
                    ScrollLines(-1);
                    e.Handled = true;
                }
                else if (bDn)
                {
                    ScrollLines(1);
                    e.Handled = true;
                }
                else if (bPgUp)
                {
                    ScrollPage(-1);
                    e.Handled = true;
                }
                else if (bPgDn)
                {
                    ScrollPage(1);
                    e.Handled = true;
                }
                else if (bHome)
                {
                    FirstVisibleOffset = 0;
                    _approxFirstVisibleLine = 0;
                    e.Handled = true;
                }
                else if (bEnd)
                {
                    ScrollToBottomVisiblePage();
                    e.Handled = true;
                }
                break;
        }
    }

    /// <summary>
    /// The extra window styles are OR'd into the base parameters, so every style the base class
    /// sets is kept.
    /// </summary>
    protected override Sys.CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            cp.ExStyle |= 0x0200; // WS_EX_CLIENTEDGE
            cp.Style |= 0x00010000; // WS_TABSTOP
            return cp;
        }
    }

    // ── Vi mode scroll / key-press handling ────────────────────────────────

    protected override void OnKeyPress(Sys.KeyPressEventArgs e)
    {
        // Standard mode uses no character commands, and nothing runs without a document. Less mode
        // has its own handler. Every other mode takes the vi path below.
        base.OnKeyPress(e);
        var mode = InputMode;
        if (mode == ViewerInputMode.Standard || _document == null) return;

        if (mode == ViewerInputMode.Less)
        {
            HandleLessKeyPress(e);
            return;
        }

        char c = e.KeyChar;

        // ── Sub-mode: accumulating a :command ─────────────────────────────
        if (_viColonMode)
        {
            // In colon mode, Enter runs the buffered command and then clears the buffer and leaves
            // the mode. Backspace removes one character. Other control characters below space are
            // ignored.
            if (c == '\r')
            {
                ExecuteViColon(_viColonBuf);
                _viColonBuf = "";
                _viColonMode = false;
            }
            else if (c == '\b' && _viColonBuf.Length > 0)
                _viColonBuf = _viColonBuf[..^1];
            else if (c >= ' ')
                _viColonBuf += c;
            ViStatusChanged?.Invoke(this, EventArgs.Empty);
            e.Handled = true;
            return;
        }

        // ── Sub-mode: accumulating a search pattern ──────────────────────
        if (_viSearchMode)
        {
            // In search mode, Enter runs the search in the direction recorded by the last '/' or
            // '?'. It leaves the mode but keeps the pattern buffer.
            if (c == '\r')
            {
                ExecuteViSearch(_viSearchBuf, _viSearchDirFwd > 0);
                _viSearchMode = false;
            }
            else if (c == '\b' && _viSearchBuf.Length > 0)
                _viSearchBuf = _viSearchBuf[..^1];
            else if (c >= ' ')
                _viSearchBuf += c;
            ViStatusChanged?.Invoke(this, EventArgs.Empty);
            e.Handled = true;
            return;
        }

        // ── Normal vi key dispatch ─────────────────────────────────────────
        if (c == ':')
        {
            _viColonMode = true;
            _viColonBuf = "";
            ViStatusChanged?.Invoke(this, EventArgs.Empty);
            e.Handled = true;
            return;
        }
        if (c == '/')
        {
            // '/' and '?' only record the direction and raise ViSearchStartRequested. They do not
            // set _viSearchMode here.
            _viSearchDirFwd = 1;
            ViSearchStartRequested?.Invoke(this, true);
            e.Handled = true;
            return;
        }
        if (c == '?')
        {
            _viSearchDirFwd = -1;
            ViSearchStartRequested?.Invoke(this, false);
            e.Handled = true;
            return;
        }

        if (c == 'g')
        {
            // Two-key sequence: 'g' then 'g' = go to top
            if (_viCmdBuf == "g")
            {
                GoToLine(0);
                _viCmdBuf = "";
                ViStatusChanged?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                _viCmdBuf = "g";
            }
            e.Handled = true;
            return;
        }

        _viCmdBuf = "";

        switch (c)
        {
            case 'j':
                ScrollLines(1);
                e.Handled = true;
                break;
            case 'k':
                ScrollLines(-1);
                e.Handled = true;
                break;
            case 'd':
                // A half page uses integer division. Example: 41 visible lines scroll 20, and a
                // single visible line scrolls 0.
                ScrollLines(VisibleLineCount / 2);
                e.Handled = true;
                break;
            case 'u':
                ScrollLines(-VisibleLineCount / 2);
                e.Handled = true;
                break;
            case ' ':
                ScrollPage(1);
                e.Handled = true;
                break;
            case 'b':
                ScrollPage(-1);
                e.Handled = true;
                break;
            case 'G':
                // Go to last line
                ScrollToBottomVisiblePage();
                e.Handled = true;
                break;
            case 'H':
                // H, M and L take line numbers from a fresh viewport snapshot. When a visible line
                // has no number, they use the approximate first line plus that line's index.
                // Example: with 30 visible lines, M uses index 15.
                EnsureViewportSnapshot();
                if (_lastVisibleLines!.Count > 0)
                {
                    long fh = _lastVisibleLines[0].LineNumber ?? _approxFirstVisibleLine;
                    SetCaretLine(fh);
                    // The caret goes to column 0 of the chosen line, and the end is set to the
                    // same spot so no selection remains.
                    _selectionEndLine = fh; _selectionStartCol = 0; _selectionEndCol = 0;
                    Invalidate();
                }
                e.Handled = true;
                break;
            case 'M':
                EnsureViewportSnapshot();
                if (_lastVisibleLines!.Count > 0)
                {
                    int mid = _lastVisibleLines.Count / 2;
                    long fm = _lastVisibleLines[mid].LineNumber ?? (_approxFirstVisibleLine + mid);
                    SetCaretLine(fm);
                    _selectionEndLine = fm; _selectionStartCol = 0; _selectionEndCol = 0;
                    Invalidate();
                }
                e.Handled = true;
                break;
            case 'L':
                EnsureViewportSnapshot();
                if (_lastVisibleLines!.Count > 0)
                {
                    int bot = _lastVisibleLines.Count - 1;
                    long last = _lastVisibleLines[bot].LineNumber ?? (_approxFirstVisibleLine + bot);
                    SetCaretLine(last); _selectionEndLine = last; _selectionStartCol = 0; _selectionEndCol = 0;
                    Invalidate();
                }
                e.Handled = true;
                break;
            case 'n':
                ViNextSearchRequested?.Invoke(this, _viSearchDirFwd > 0);
                e.Handled = true;
                break;
            case 'N':
                // N repeats the last search in the opposite direction, because it passes the
                // negation of what n passes.
                ViNextSearchRequested?.Invoke(this, _viSearchDirFwd <= 0);
                e.Handled = true;
                break;
            case 'm':
                ToggleBookmark();
                e.Handled = true;
                break;
        }
        ViStatusChanged?.Invoke(this, EventArgs.Empty);
    }

    // ── Less-mode key handling ──────────────────────────────────────────────────

    private bool HandleLessKeyDown(Sys.KeyEventArgs e)
    {
        if (e.KeyCode == Sys.Keys.Escape)
        {
            // Escape drops a partly typed count, such as the "12" before a command.
            _lessNumBuf = "";
            ViStatusChanged?.Invoke(this, EventArgs.Empty);
            e.Handled = true;
            return true;
        }
        // Ctrl+F and Ctrl+B page forward and back. Ctrl+D and Ctrl+U move half a screen, the same
        // as d and u in HandleLessKeyPress. Any other key returns false and continues through the
        // normal key handling.
        if (e.Control && e.KeyCode == Sys.Keys.F)   { ScrollPage(1);  e.Handled = true; return true; }
        if (e.Control && e.KeyCode == Sys.Keys.B)   { ScrollPage(-1); e.Handled = true; return true; }
        if (e.Control && e.KeyCode == Sys.Keys.D)   { ScrollLines(VisibleLineCount / 2);  e.Handled = true; return true; }
        if (e.Control && e.KeyCode == Sys.Keys.U)   { ScrollLines(-VisibleLineCount / 2); e.Handled = true; return true; }
        return false;
    }

    private void HandleLessKeyPress(Sys.KeyPressEventArgs e)
    {
        char c = e.KeyChar;

        // Digits build a count prefix. A leading '0' is not added and falls through to the switch,
        // where it matches nothing. Example: "25j" scrolls 25 lines and "25g" goes to line index
        // 24.
        if (char.IsDigit(c) && (c != '0' || _lessNumBuf.Length > 0))
        {
            _lessNumBuf += c;
            ViStatusChanged?.Invoke(this, EventArgs.Empty);
            e.Handled = true;
            return;
        }

        // A count too large for long fails TryParse and becomes 0, so the command then acts as if
        // no count were given. The buffer is cleared before the switch, so even an unknown
        // character resets it.
        long count = _lessNumBuf.Length > 0 && long.TryParse(_lessNumBuf, out long n) ? n : 0;
        _lessNumBuf = "";

        switch (c)
        {
            case 'j':
                // Counts above int.MaxValue are clamped before the cast, so a very large count
                // scrolls int.MaxValue lines rather than wrapping to a negative value.
                ScrollLines(count > 0 ? (int)Math.Min(count, int.MaxValue) : 1);
                e.Handled = true;
                break;
            case 'k':
                ScrollLines(count > 0 ? -(int)Math.Min(count, int.MaxValue) : -1);
                e.Handled = true;
                break;
            case ' ':
            case 'f':
                ScrollPage(1);
                e.Handled = true;
                break;
            case 'b':
                ScrollPage(-1);
                e.Handled = true;
                break;
            case 'd':
                ScrollLines(VisibleLineCount / 2);
                e.Handled = true;
                break;
            case 'u':
                ScrollLines(-VisibleLineCount / 2);
                e.Handled = true;
                break;
            case '<':
            case 'g':
                GoToLine(Math.Max(0, count > 0 ? count - 1 : 0L));
                e.Handled = true;
                break;
            case '>':
            case 'G':
                // With a count, G goes to that line. Without one, it shows the last page, as
                // Ctrl+End does.
                if (count > 0) GoToLine(count - 1);
                else ScrollToBottomVisiblePage();
                e.Handled = true;
                break;
            case '/':
                // Less mode records its search direction in its own field, separate from the vi
                // direction, so n and N here follow the last less search.
                _lessSearchFwd = true;
                ViSearchStartRequested?.Invoke(this, true);
                e.Handled = true;
                break;
            case '?':
                _lessSearchFwd = false;
                ViSearchStartRequested?.Invoke(this, false);
                e.Handled = true;
                break;
            case 'n':
                ViNextSearchRequested?.Invoke(this, _lessSearchFwd);
                e.Handled = true;
                break;
            case 'N':
                ViNextSearchRequested?.Invoke(this, !_lessSearchFwd);
                e.Handled = true;
                break;
            case 'q':
                // 'q' closes the form that contains the control, if there is one.
                FindForm()?.Close();
                e.Handled = true;
                break;
            case 'F':
                // 'F' toggles tail mode. Tailing starts only when a document is loaded.
                if (IsTailMode) StopTail();
                else if (_document != null) StartTail();
                e.Handled = true;
                break;
        }
        ViStatusChanged?.Invoke(this, EventArgs.Empty);
    }

    protected override bool ProcessCmdKey(ref Sys.Message msg, Sys.Keys keyData)
    {
        // This runs before KeyDown. In vi mode with ViKeyPriority set, and outside the colon and
        // search buffers, it takes Ctrl+F, Ctrl+B, Ctrl+D and Ctrl+U so no menu shortcut on those
        // keys can act first.
        if (_viMode && ViKeyPriority && !_viColonMode && !_viSearchMode)
        {
            // Ctrl must be the only modifier, so Ctrl+Shift and Ctrl+Alt chords go straight to the
            // base handling.
            var ctrl = (keyData & Sys.Keys.Modifiers) == Sys.Keys.Control;
            var code = keyData & Sys.Keys.KeyCode;
            if (ctrl)
            {
                switch (code)
                {
                    case Sys.Keys.C:
                    case Sys.Keys.E:
                        // Copy and external editor keep their normal handling
                        break;
                    case Sys.Keys.F:
                        // Returning true marks the key processed, so KeyDown is not raised for it
                        // and these chords never reach HandleKeyDownCore.
                        ScrollPage(1); return true;
                    case Sys.Keys.B:
                        ScrollPage(-1); return true;
                    case Sys.Keys.D:
                        ScrollLines(VisibleLineCount / 2); return true;
                    case Sys.Keys.U:
                        ScrollLines(-VisibleLineCount / 2); return true;
                }
            }
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }
}
