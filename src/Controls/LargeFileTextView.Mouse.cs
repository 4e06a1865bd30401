/*
 * Handles pointer and keyboard interaction for the text view: dragging ruler column guides and CSV
 * column borders, hover cursors, extending line, character or cell selections while dragging,
 * double-click word selection, and placing the caret or a selection from file offsets. OnMouseMove
 * extends the shared selection fields (_selectionStartLine/Col, _selectionEndLine/Col and the CSV
 * cell fields), OnMouseUp ends the drag, and the Record helpers turn line/column state into
 * offset-based macro records. Drag code indexes _lastVisibleLines, so it calls
 * EnsureViewportSnapshot first and again after every ScrollLines. OnKeyDown takes selection and
 * navigation snapshots before HandleKeyDownCore and compares them afterwards to decide on
 * auto-copy and macro recording.
 */
using System.Drawing;
using System.Windows.Forms;
using LargeFileEditor.Core;
using LargeFileViewer.Core;
using LargeFileViewer.Models;

namespace LargeFileViewer.Controls;

public partial class LargeFileTextView : UserControl
{
    /// <summary>
    /// Branches run in priority order: an active guide drag or column resize consumes the move and
    /// returns, then cursor and hover updates run, and only then is an active selection extended.
    /// </summary>
    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);

        // — Column guide dragging ------------------------------------------
        if (_draggingGuideIndex >= 0 && _draggingGuideIndex < _columnGuides.Count)
        {
            Rectangle textArea = GetTextAreaBounds();
            // Converts the pointer X to a 1-based text column that accounts for horizontal scroll;
            // e.g. Left 50, offset 0, char width 8, X 90 gives 40/8+1 = 6. The inner Max avoids
            // division by zero and the outer Max keeps the guide at column 1 or later.
            int newColumn = Math.Max(1, (e.X - textArea.Left + _horizontalOffsetPixels) / Math.Max(1, _charWidth) + 1);
            _columnGuides[_draggingGuideIndex].Column = newColumn;
            Invalidate();
            return;
        }

        // — CSV column-border drag (colResizing) -----------------------------
        if (_colResizingIndex >= 0 && _columnWidths != null)
        {
            int dx = e.X - _colResizingStartX;
            // Width follows the pointer's distance from where the drag began, added to the width
            // captured at that moment, with a floor of three characters (24 px at an 8 px char
            // width).
            int newW = Math.Max(_charWidth * 3, _colResizingOrigW + dx);

            // Called before the writes below, which index _colResizingIndex; the manual-width
            // array is still length-checked before it is written.
            EnsureCsvWidthCapacity(_colResizingIndex + 1);
            if (_csvManualWidths != null && _colResizingIndex < _csvManualWidths.Length)
            {
                _csvManualWidths[_colResizingIndex] = newW;
            }
            _columnWidths[_colResizingIndex] = newW;
            // The cached widest-line value is cleared and content metrics are marked dirty so
            // UpdateScrollBars works from the new column widths rather than stale totals.
            _cachedMaxLinePixels = 0;
            MarkContentMetricsDirty();
            UpdateScrollBars();
            Invalidate();
            return;
        }

        // — Cursor shapes -------------------------------------------------
        if (_pinnedLineNumber != null)
        {
            Rectangle textArea = GetTextAreaBounds();
            // The pinned line occupies a strip of PinnedAreaHeight at the top of the text area;
            // hovering it shows a hand and skips hover, tooltip and selection handling for this
            // move.
            if (e.Y >= textArea.Top && e.Y < textArea.Top + PinnedAreaHeight)
            {
                Cursor = Cursors.Hand; // suggest click to unpin
                return;
            }
        }

        // Line-number area hover / cursors.
        if (_showLineNumbers && _document != null && e.X >= 0 && e.X < _lineNumberAreaWidth)
        {
            Cursor = Cursors.Hand; // drag-select whole lines from this area
            {
                int mouseY = e.Y;
                Rectangle textArea = GetTextAreaBounds();
                // Row index within the visible lines, e.g. line height 16 and a pointer 40 px
                // below the text-area top gives row 2; rows outside _lastVisibleLines become -1
                // (no hover).
                int lineIndex = (mouseY - textArea.Top) / _lineHeight;
                int newHoverIndex = (lineIndex >= 0 && lineIndex < _lastVisibleLines!.Count)
                    ? lineIndex : -1;
                // Only the gutter strip is repainted, and only when the hovered row actually
                // changes, so ordinary moves within one row cause no redraw.
                if (_lineNumHoverIndex != newHoverIndex)
                {
                    _lineNumHoverIndex = newHoverIndex;
                    Invalidate(new Rectangle(0, GetTextAreaBounds().Top, _lineNumberAreaWidth,
                        GetTextAreaBounds().Height));
                }
            }
        }
        else
        {
            // Leaving the gutter clears any hover highlight the same way OnMouseLeave does.
            if (_lineNumHoverIndex >= 0)
            {
                _lineNumHoverIndex = -1;
                Invalidate(new Rectangle(0, GetTextAreaBounds().Top, _lineNumberAreaWidth,
                    GetTextAreaBounds().Height));
            }

            // The ruler is the band just below the top padding and header, RulerHeight pixels
            // tall; guide hit-testing is done only inside it.
            bool isInRuler = ShowRuler && e.Y >= TopPadding + HeaderHeight &&
                             e.Y < TopPadding + HeaderHeight + RulerHeight;
            if (isInRuler && HitTestColumnGuide(e.X) >= 0)
            {
                Cursor = Cursors.VSplit; // hover over a draggable guide
            }
            else if (_columnViewEnabled)
            {
                int overBorder = HitTestColumnBorder(e.X);
                Cursor = overBorder >= 0 ? Cursors.VSplit : Cursors.Default; // draggable column border
            }
            else
            {
                Cursor = Cursors.Default;
            }
        }

        // The bookmark tooltip is updated on every move that reaches this point, whether or not a
        // selection is in progress.
        UpdateBookmarkTooltip(e.X, e.Y);

        // Selection extension reads _lastVisibleLines, so the viewport snapshot is brought up to
        // date first.
        if (!_isSelecting || _document == null) return;
        EnsureViewportSnapshot();

        // --- Extend selection ---------------------------------------------
        if (_isSelectingLineNums)
        {
            // Dragging in the line-number area: extend whole-line selection.
            Rectangle textArea = GetTextAreaBounds();
            // The pinned strip is subtracted so row 0 is the first scrolling line, not the pinned
            // one.
            int mouseY = e.Y - textArea.Top - PinnedAreaHeight;
            int lineIndex = mouseY / _lineHeight;

            // Dragging above or below the viewport scrolls one line per mouse-move event,
            // refreshes the snapshot and clamps the row to the new first or last visible line.
            if (lineIndex < 0 && _lastVisibleLines!.Count > 0)
            {
                ScrollLines(-1);
                EnsureViewportSnapshot();
                lineIndex = 0;
            }
            else if (lineIndex >= _lastVisibleLines!.Count && _lastVisibleLines.Count > 0)
            {
                ScrollLines(1);
                EnsureViewportSnapshot();
                lineIndex = _lastVisibleLines.Count - 1;
            }

            long newSelectionLine;
            long lineOffset;
            if (lineIndex >= 0 && lineIndex < _lastVisibleLines!.Count)
            {
                VisibleLine line = _lastVisibleLines[lineIndex];
                // When the line number is not known, it is approximated from the approximate first
                // visible line plus the row index.
                newSelectionLine = line.LineNumber ?? _approxFirstVisibleLine + lineIndex;
                lineOffset = line.StartOffset;
            }
            else
            {
                return; // Click above/below viewport without scrolling.
            }

            // Repaint only when the selected end line changes, but the end offset is recorded on
            // every move so it stays tied to the line under the pointer.
            if (_selectionEndLine != newSelectionLine)
            {
                _selectionEndLine = newSelectionLine;
                Invalidate();
            }
            RecordSelectionEndOffset(lineOffset);
        }
        else
        {
            // Dragging over text: extend character-level selection.
            Rectangle textArea = GetTextAreaBounds();
            int mouseY = e.Y - textArea.Top - PinnedAreaHeight;
            int lineIndex = mouseY / _lineHeight;

            if (lineIndex >= 0 && lineIndex < _lastVisibleLines!.Count)
            {
                VisibleLine dragLine = _lastVisibleLines[lineIndex];
                long newEndLine = dragLine.LineNumber ?? _approxFirstVisibleLine + lineIndex;
                string lineText = dragLine.Text ?? string.Empty;
                // When a CSV cell anchor exists in column view, the drag extends a cell block
                // instead of a character range and returns early.
                if (_columnViewEnabled && _columnWidths != null && _csvSelStartCell >= 0)
                {
                    int newCell = HitTestCsvCell(e.X);
                    if (_csvSelEndCell != newCell || _selectionEndLine != newEndLine)
                    {
                      SetCsvSelectionEnd(newEndLine, dragLine.StartOffset, newCell);
                      Invalidate();
                    }
                    return;
                }
                // HitTestColumn gives a column within the displayed text; ToFileLineCol maps it to
                // the column used for file lines.
                int fileCol = ToFileLineCol(dragLine, HitTestColumn(lineText, e.X));
                if (_selectionEndLine != newEndLine || _selectionEndCol != fileCol)
                {
                    _selectionEndLine = newEndLine;
                    _selectionEndCol = fileCol;
                    Invalidate();
                }
                RecordSelectionEndOffset(dragLine.StartOffset);
            }
            else if (lineIndex < 0)
            {
                // Above the viewport: after scrolling up, the selection end snaps to column 0 of
                // the new first visible line (or to the cell under the pointer in CSV mode).
                ScrollLines(-1);
                EnsureViewportSnapshot();
                if (_lastVisibleLines!.Count > 0)
                {
                    _selectionEndLine = _lastVisibleLines[0].LineNumber
                        ?? _approxFirstVisibleLine;
                    RecordSelectionEndOffset(_lastVisibleLines[0].StartOffset);
                    if (_columnViewEnabled && _csvSelStartCell >= 0)
                    {
                        SetCsvSelectionEnd(_selectionEndLine.Value,
                            _lastVisibleLines[0].StartOffset, HitTestCsvCell(e.X));
                    }
                    else
                    {
                        _selectionEndCol = 0;
                    }
                    Invalidate();
                }
            }
            else if (lineIndex >= _lastVisibleLines!.Count)
            {
                // Below the viewport: after scrolling down, the selection end goes to the end of
                // the new last line, whose length is read from the file at that line's start
                // offset.
                ScrollLines(1);
                EnsureViewportSnapshot();
                if (_lastVisibleLines!.Count > 0)
                {
                    VisibleLine lastLine = _lastVisibleLines[_lastVisibleLines.Count - 1];
                    _selectionEndLine = lastLine.LineNumber
                        ?? _approxFirstVisibleLine + _lastVisibleLines.Count - 1;
                    RecordSelectionEndOffset(lastLine.StartOffset);
                    if (_columnViewEnabled && _csvSelStartCell >= 0)
                    {
                        SetCsvSelectionEnd(_selectionEndLine.Value,
                            lastLine.StartOffset, HitTestCsvCell(e.X));
                    }
                    else
                    {
                        _selectionEndCol = ReadOneLineTextFromOffset(lastLine.StartOffset).Length;
                    }
                    Invalidate();
                }
            }
        }
    }

    /// <summary>
    /// Removing the hover highlight on exit keeps the gutter from showing a stale hovered row.
    /// </summary>
    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        // Clear line-number hover when mouse exits.
        if (_lineNumHoverIndex >= 0)
        {
            _lineNumHoverIndex = -1;
            Invalidate(new Rectangle(0, GetTextAreaBounds().Top, _lineNumberAreaWidth,
                GetTextAreaBounds().Height));
        }
    }


    /// <summary>
    /// Only the left button ends drags. Ending a guide drag raises ColumnGuidesChanged once, not on
    /// every move; ending a column resize raises nothing. Only an ordinary selection drag is
    /// recorded for macros and may trigger auto-copy.
    /// </summary>
    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (e.Button == MouseButtons.Left)
        {
            // End drag of a column guide.
            if (_draggingGuideIndex >= 0)
            {
                _draggingGuideIndex = -1;
                ColumnGuidesChanged?.Invoke(this, EventArgs.Empty);
                return;
            }
            // End drag of a CSV column border.
            if (_colResizingIndex >= 0)
            {
                _colResizingIndex = -1;
                return;
            }
            _isSelecting = false;
            _isSelectingLineNums = false;
            RecordPointerSelection();
            if (AutoCopyOnSelect)
            {
                RequestAutoCopy();
            }
        }
    }

    /// <summary>Records the final mouse selection for macro playback.</summary>
    private void RecordPointerSelection()
    {
        // Nothing is recorded without an active recorder, a document and a selection anchor; a
        // selection with an end becomes a range record, otherwise the anchor becomes a caret
        // record.
        var recorder = MacroRecorder;
        if (recorder == null || !recorder.IsRecording || _document == null)
        { 
            return;
        }

        if (_selectionStartLine == null)
        {
            return;
        }

        if (HasSelection && _selectionEndLine != null)
        {
            // Record from selection start -> end.
            RecordSelectionRange(_selectionStartLine!.Value, _selectionStartCol,
                _selectionEndLine.Value, _selectionEndCol);
        }
        else
        {
            RecordCaretPosition(_selectionStartLine!.Value, _selectionStartCol);
        }
    }

    private void RecordSelectionRange(long startLine, int startCol, long endLine, int endCol)
    {
        if (startLine > endLine ||
            startLine == endLine && startCol > endCol)
        {
            (startLine, endLine) = (endLine, startLine);
            (startCol, endCol) = (endCol, startCol);
        }

        EnsureViewportSnapshot();

        long startOffset = ResolveSelectionLineOffset(startLine);
        long endOffset = startLine == endLine ? startOffset
            : ResolveSelectionLineOffset(endLine);

        if (startOffset < 0 || endOffset < 0)
        { 
            return;  // offsets not yet known
        }

        MacroRecorder?.RecordSelectAt(startOffset, startCol, endOffset, endCol);
    }

    /// <summary>
    /// Records an absolute caret position as line-start offset plus column; skipped when the offset
    /// resolves to a negative value.
    /// </summary>
    private void RecordCaretPosition(long line, int col)
    {
        EnsureViewportSnapshot();

        long offset = ResolveSelectionLineOffset(line);
        if (offset < 0)
        {
            return;
        }

        MacroRecorder?.RecordSetCursorAt(offset, col);
    }

    // =========================================================================
    //  Programmatic caret / selection setters
    // =========================================================================

    /// <summary>
    /// Resets all selection modes so a subsequent selection is unambiguous.
    /// </summary>
    private void ResetSelectionModes()
    {
        // Clears CSV cell anchors and offsets, rectangular and full-line modes, and the dragging
        // flag so a selection set afterwards is read as a plain text selection.
        _csvSelStartCell = -1;
        _csvSelEndCell = -1;
        _csvSelStartOffset = -1;
        _csvSelEndOffset = -1;
        _isRectSelect = false;
        _isFullLineSelection = false;
        _isSelecting = false;
    }

    /// <summary>
    /// Places the caret at the given document offset and column.
    /// </summary>
    internal void SetCaretByOffset(long lineStartOffset, int col)
    {
        // Steps: clamp the offset to the file, clamp the column to that line's length, reset
        // selection modes, estimate the line number, set caret and offsets, then scroll there and
        // make the caret visible.
        if (_document == null)
        {
            return;
        }

        // Clamp to valid range.
        lineStartOffset = Math.Clamp(lineStartOffset, 0, Math.Max(0, _document.FileSize));
        // Column clamp example: a line reading "abc" with col 10 gives col 3, just past the last
        // character.
        int textLen = ReadOneLineTextFromOffset(lineStartOffset).Length;
        col = Math.Clamp(col, 0, textLen);

        ResetSelectionModes();

        // A line number that cannot be estimated falls back to 0; the same value is passed to
        // ScrollToFileOffset as the known line.
        long line = _document.TryEstimateLineNumber(lineStartOffset) ?? 0;
        SetCaretLineAndCol(line, col);
        RecordSelectionBothOffsets(lineStartOffset);
        ScrollToFileOffset(lineStartOffset, smoothScroll: false, knownLineNumber: line);
        _caretVisible = true;
        EnsureCaretVisible();
        Invalidate();
    }

    /// <summary>
    /// Sets a selection between two document line-start offsets.
    /// </summary>
    internal void SetSelectionByOffset(long startLineOffset, int startCol,
        long endLineOffset, int endCol)
    {
        if (_document == null)
        {
            return;
        }

        // Math.Max guards against a negative file size before clamping both offsets to [0, size].
        // Direction is then normalised by offset only, with the columns swapped alongside.
        long fileSize = Math.Max(0, _document.FileSize);
        startLineOffset = Math.Clamp(startLineOffset, 0, fileSize);
        endLineOffset = Math.Clamp(endLineOffset, 0, fileSize);

        // Normalise direction.
        if (endLineOffset < startLineOffset)
        {
            (startLineOffset, endLineOffset) = (endLineOffset, startLineOffset);
            (startCol, endCol) = (endCol, startCol);
        }

        // Clamp columns to line lengths.
        string startText = ReadOneLineTextFromOffset(startLineOffset);
        // A single-line selection reads the line text once and uses it for both column clamps.
        string endText = startLineOffset == endLineOffset
            ? startText
            : ReadOneLineTextFromOffset(endLineOffset);
        startCol = Math.Clamp(startCol, 0, startText.Length);
        endCol = Math.Clamp(endCol, 0, endText.Length);

        long startLine = _document.TryEstimateLineNumber(startLineOffset) ?? 0;
        long endLineEst = startLineOffset != endLineOffset
            ? _document.TryEstimateLineNumber(endLineOffset) ?? startLine
            : startLine;

        // For a selection that spans lines, try to get the actual end line number
        // from the offset math; if the estimate gives the same line, push at least one.
        long endLine = endLineEst;
        // If the estimate does not place the end line after the start line, the line gap is
        // counted directly when the offsets are at most 4 MiB apart, otherwise assumed to be 1;
        // e.g. 2 MiB apart with 40 lines counted gives startLine + 40, and 10 MiB apart gives
        // startLine + 1. The end line is always at least one past the start.
        if (endLineOffset > startLineOffset && endLine <= startLine)
        {
            long bytesBetween = endLineOffset - startLineOffset;
            long linesBetween = bytesBetween <= 4 * 1024 * 1024
                ? _document.CountLinesBetweenOffsets(startLineOffset, endLineOffset)
                : 1L;
            endLine = startLine + Math.Max(1, linesBetween);
        }

        // Modes are reset before SetSelection so the new range is not treated as a CSV block or
        // rectangular selection; start and end offsets are recorded after it.
        ResetSelectionModes();
        SetSelection(startLine, startCol, endLine, endCol);
        RecordSelectionStartOffset(startLineOffset);
        RecordSelectionEndOffset(endLineOffset);
        ScrollToFileOffset(startLineOffset, smoothScroll: false, knownLineNumber: startLine);
        _caretVisible = true;
        Invalidate();
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        // Word characters are letters, digits and underscore; everything else ends the word.
        static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c == '_';

        base.OnMouseDoubleClick(e);
        if (_document == null || e.Button != MouseButtons.Left) return;

        // Ruler double-click: auto-fit column width to content.
        if (_columnViewEnabled && IsInRulerArea(e.Y))
        {
            // In the ruler, a double-click on a column border auto-fits that column; any ruler
            // double-click returns without touching the selection.
            int colIdx = HitTestColumnBorder(e.X);
            if (colIdx >= 0)
            {
                AutoFitColumnWidth(colIdx);
            }
            return;
        }

        EnsureViewportSnapshot();

        int mouseY = e.Y;
        Rectangle textArea = GetTextAreaBounds();
        int lineIndex = (mouseY - textArea.Top - PinnedAreaHeight) / _lineHeight;
        if (lineIndex < 0 || lineIndex >= _lastVisibleLines!.Count) return;

        VisibleLine line = _lastVisibleLines[lineIndex];
        long absoluteLine = line.LineNumber ?? _approxFirstVisibleLine + lineIndex;
        string lineText = line.Text ?? string.Empty;

        int clickedCol = HitTestColumn(lineText, e.X);
        // Keep the column on an existing character; an empty line has none to select.
        clickedCol = Math.Clamp(clickedCol, 0, Math.Max(0, lineText.Length - 1));
        if (string.IsNullOrEmpty(lineText)) return;

        // Respect double-clicks on whitespace — select nothing but leave the caret.
        if (!IsWordChar(lineText[clickedCol])) return;

        int wordStart = clickedCol;
        // Scan left while the previous character is a word character, and right while the next one
        // is; wordEnd is inclusive. Example: "foo_bar baz" clicked at col 2 gives start 0,
        // inclusive end 6, and selection columns 0 to 7.
        for (; wordStart > 0 && IsWordChar(lineText[wordStart - 1]); wordStart--) ;

        int wordEnd = clickedCol;
        for (; wordEnd < lineText.Length - 1 && IsWordChar(lineText[wordEnd + 1]); wordEnd++) ;

        _selectionStartLine = absoluteLine;
        _selectionEndLine = absoluteLine;
        RecordSelectionBothOffsets(line.StartOffset);
        _selectionStartCol = wordStart;
        _selectionEndCol = wordEnd + 1; // exclusive end
        // Double-click selection is a text selection, not a CSV cell block.
        _csvSelStartCell = -1; _csvSelEndCell = -1;
        _csvSelStartOffset = -1; _csvSelEndOffset = -1;
        _isSelecting = false; // finish the drag — user just double-clicked
        _caretVisible = true;
        Invalidate();

        if (AutoCopyOnSelect) RequestAutoCopy();
    }

    /// <summary>
    /// Handles key input. Selection-changing keys (shift+arrows, ctrl+A) trigger
    /// auto-copy by comparing before/after selection.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Both snapshots are taken only when they will be used: auto-copy needs the selection
        // signature, macro recording needs the navigation signature.
        bool needsCopy = AutoCopyOnSelect && _document != null;
        SelectionSignature before = needsCopy
            ? CurrentSelectionSignature() : default;
        bool needsRecord = IsMacroRecording && _document != null;
        NavSignature navBefore = needsRecord
            ? CurrentNavSignature() : default;

        HandleKeyDownCore(e);

        if (needsRecord)
        { 
            RecordNavigationChange(e, navBefore);
        }

        // If the selection actually changed AND shift was part of the key,
        // push to clipboard.
        if (needsCopy && (e.Shift || (e.Control && e.KeyCode == Keys.A)))
        {
            // Auto-copy fires only for Shift keys or Ctrl+A, only with a non-empty selection, and
            // only when the selection signature differs from the one taken before the key was
            // handled.
            if (HasSelection)
            {
                SelectionSignature after = CurrentSelectionSignature();
                if (!after.Equals(before))
                {
                    RequestAutoCopy();
                }
            }
        }
    }

    /// <summary>
    /// Besides caret and selection end, the first visible offset is included so a key press that
    /// only scrolls still counts as a change.
    /// </summary>
    private NavSignature CurrentNavSignature()
    {
        return new NavSignature(_selectionStartLine,
                                _selectionStartCol,
                                _selectionEndLine,
                                _selectionEndCol,
                                _firstVisibleOffset);
    }

    /// <summary>
    /// Cases are checked in order: shift-selection range, pure vertical or horizontal caret moves
    /// as relative steps, mixed moves as an absolute caret, a first-time caret, and finally pure
    /// scrolling.
    /// </summary>
    private void RecordNavigationChange(KeyEventArgs e, NavSignature before)
    {
        var recorder = MacroRecorder;
        if (recorder == null || !recorder.IsRecording)
        { return; }
        var after = CurrentNavSignature();
        if (after.Equals(before))
        { return; }

        // Ctrl+A is treated like a Shift key so a select-all is recorded as a range.
        bool hasShift = e.Shift || (e.Control && e.KeyCode == Keys.A);

        // Selection — record the range from the selection start to its end.
        if (hasShift && HasSelection)
        {
            if (after.CaretLine != null && after.EndLine != null)
            {
                RecordSelectionRange(after.CaretLine.Value, after.CaretCol,
                                     after.EndLine.Value, after.EndCol);
                return;
            }
        }

        // The caret moved.
        if (before.CaretLine != null && after.CaretLine != null)
        {
            long deltaLine = after.CaretLine.Value - before.CaretLine.Value;
            int deltaCol = after.CaretCol - before.CaretCol;
            if (deltaLine != 0 && deltaCol == 0)
            {
                if (deltaLine > 0)
                { 
                    recorder.RecordCursorDown(deltaLine);
                }
                else
                {
                    recorder.RecordCursorUp(-deltaLine);
                }
                return;
            }
            else if (deltaLine == 0 && deltaCol != 0)
            {
                if (deltaCol > 0)
                {
                    recorder.RecordCursorRight(deltaCol);
                }
                else
                {
                    recorder.RecordCursorLeft(-deltaCol);
                }
                return;
            }
            else if (deltaLine != 0 || deltaCol != 0)
            {
                // When line and column both changed, a relative step cannot describe the move, so
                // the new absolute position is recorded.
                RecordCaretPosition(after.CaretLine.Value, after.CaretCol);
                return;
            }
        }
        else if (after.CaretLine != null)
        {
            // Caret set for the first time; capture exact position.
            if (before.CaretLine == null)
                RecordCaretPosition(after.CaretLine.Value, after.CaretCol);
            // If the caret was already unset before the key, setting it records its position;
            // either way no scroll is recorded afterwards.
            return;
        }

        // Pure scroll only (Page Up/Down, arrow keys at doc bottom/top, Home/End).
        if (after.FirstVisibleOffset == before.FirstVisibleOffset)
        {
            return;
        }

        // Known scroll keys become page, line or first/last-line records; any other key that
        // scrolled records the absolute first visible offset.
        switch (e.KeyCode)
        {
            case Keys.PageUp:
                recorder.RecordScrollPages(-1);
                break;
            case Keys.PageDown:
                recorder.RecordScrollPages(1);
                break;
            case Keys.Up:
                recorder.RecordScrollLines(-1);
                break;
            case Keys.Down:
                recorder.RecordScrollLines(1);
                break;
            case Keys.Home:
                recorder.RecordFirstLine();
                break;
            case Keys.End:
                recorder.RecordLastLine();
                break;
            default:
                recorder.RecordScrollPosition(after.FirstVisibleOffset);
                break;
        }
    }
}
