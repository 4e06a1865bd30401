/*
 * Builds the main window's menu bar in code: six top-level menus (file, search, view, tools,
 * window, help) whose labels come from Lang.T and whose shortcut keys come from
 * KeyBindingManager.GetKey, with the same binding name copied into each item's Tag. Most items
 * forward a click to a method of the form or of _textView. Checkable items copy their new state
 * onto a matching toolbar button or view property. Many items are kept in fields so other form
 * code can reach them, and the recent-files, script and sync-scroll submenus are refilled each
 * time they open. _settings, _textView and _macroRecorder must be set before BuildMenu runs,
 * because item initializers read the first two and a handler is subscribed to the third.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using LargeFileViewer.Services;
using LargeFileViewer.Utils;

namespace LargeFileViewer;

public partial class MainForm
{
    /// <summary>
    /// Creates every menu item, wires its handler, adds the finished menus to _menuStrip and makes
    /// that strip the form's main menu; calling it twice would add a second set of top-level menus.
    /// </summary>
    private void BuildMenu()
    {
        // ファイルメニュー
        var fileMenu = new ToolStripMenuItem(Lang.T("Menu.File"));
        // The Tag string is the same name passed to GetKey, so every bound item carries the
        // identifier of its own key binding alongside the resolved ShortcutKeys.
        var openMI = new ToolStripMenuItem(Lang.T("Menu.File.Open"), null, (_, _) => OpenFile())
        { ShortcutKeys = KeyBindingManager.GetKey("FileOpen"), Tag = "FileOpen" };
        var openNewWinMI = new ToolStripMenuItem(Lang.T("Menu.File.OpenNewWindow"), null, (_, _) => OpenNewWindow(null))
        { ShortcutKeys = KeyBindingManager.GetKey("FileOpenNewWindow"), Tag = "FileOpenNewWindow" };
        // リモートファイルオープン
        var openRemoteMI = new ToolStripMenuItem(
            Lang.T("Menu.File.OpenRemote"), null, (_, _) => OpenRemoteFileAsync())
        { ShortcutKeys = KeyBindingManager.GetKey("OpenRemote"), Tag = "OpenRemote" };
        // Unlike the other file items, the recent-files item gets no click handler; it only opens
        // a submenu.
        var recentMI = new ToolStripMenuItem(Lang.T("Menu.File.RecentFiles"));
        // The submenu is also stored in a field so code outside this method can reach it.
        _paletteRecentMenuMI = recentMI;
        // The list is rebuilt by UpdateRecentFilesMenu on every opening, so it reflects the state
        // at that moment rather than at startup.
        recentMI.DropDownOpening += (_, _) => UpdateRecentFilesMenu(recentMI);
        // The disabled placeholder gives the item a child so it is shown as a submenu and can
        // open; without any child, DropDownOpening would never fire and the list would never be
        // built.
        recentMI.DropDownItems.Add(new ToolStripMenuItem(Lang.T("Menu.File.RecentLoading")) { Enabled = false });
        // Close, reload, reset-session, file-info and print items go into fields rather than
        // locals, so they remain reachable after BuildMenu returns.
        _closeMI    = new ToolStripMenuItem(Lang.T("Menu.File.Close"),  null, (_, _) => CloseFile())
        { ShortcutKeys = KeyBindingManager.GetKey("Close"), Tag = "Close" };
        _reloadMI   = new ToolStripMenuItem(Lang.T("Menu.File.Reload"), null, (_, _) => ReloadFile())
        { ShortcutKeys = KeyBindingManager.GetKey("Reload"), Tag = "Reload" };
        _resetSessionMI = new ToolStripMenuItem(Lang.T("Menu.File.ResetSession"), null, (_, _) => ResetSessionDialog())
        { ShortcutKeys = KeyBindingManager.GetKey("ResetSession"), Tag = "ResetSession" };
        _fileInfoMI = new ToolStripMenuItem(Lang.T("Menu.File.FileInfo"), null, (_, _) => ShowFileInfo())
        { ShortcutKeys = KeyBindingManager.GetKey("FileInfo"), Tag = "FileInfo" };
        // Exit calls Form.Close, so it goes through the form's normal FormClosing and FormClosed
        // handling like the window's close button.
        var exitMI = new ToolStripMenuItem(Lang.T("Menu.File.Exit"),  null, (_, _) => Close())
        { ShortcutKeys = KeyBindingManager.GetKey("FileExit"), Tag = "FileExit" };
        _printMI = new ToolStripMenuItem(Lang.T("Menu.File.Print"), null, (_, _) => PrintFile())
        { ShortcutKeys = KeyBindingManager.GetKey("Print"), Tag = "Print" };
        _printPreviewMI = new ToolStripMenuItem(Lang.T("Menu.File.PrintPreview"), null, (_, _) => PrintPreviewFile())
        { ShortcutKeys = KeyBindingManager.GetKey("PrintPreview"), Tag = "PrintPreview" };
        // The array order is the on-screen order; separators split open, session, info, print and
        // exit into groups.
        fileMenu.DropDownItems.AddRange(new ToolStripItem[]
        {
            openMI, openNewWinMI, openRemoteMI, new ToolStripSeparator(), recentMI, _closeMI,
            _reloadMI, _resetSessionMI, new ToolStripSeparator(),
            _fileInfoMI, new ToolStripSeparator(),
            _printPreviewMI, _printMI,
            new ToolStripSeparator(), exitMI
        });

        // 検索メニュー
        var searchMenu = new ToolStripMenuItem(Lang.T("Menu.Search"));
        _findMI      = new ToolStripMenuItem(Lang.T("Menu.Search.FindNext"),    null, (_, _) => FindNext())
        { ShortcutKeys = KeyBindingManager.GetKey("FindNext"), Tag = "FindNext" };
        _findPrevMI  = new ToolStripMenuItem(Lang.T("Menu.Search.FindPrev"),    null, (_, _) => FindPrev())
        { ShortcutKeys = KeyBindingManager.GetKey("FindPrev"), Tag = "FindPrev" };
        _findDialogMI = new ToolStripMenuItem(Lang.T("Menu.Search.FindDialog"), null, (_, _) => OpenFindDialog())
        { ShortcutKeys = KeyBindingManager.GetKey("FindDialog"), Tag = "FindDialog" };
        _rangeMI     = new ToolStripMenuItem(Lang.T("Menu.Search.RangeSearch"), null, (_, _) => RangeSearch())
        { ShortcutKeys = KeyBindingManager.GetKey("RangeSearch"), Tag = "RangeSearch" };
        _gotoMI      = new ToolStripMenuItem(Lang.T("Menu.Search.GoToLine"),    null, (_, _) => GoToLine())
        { ShortcutKeys = KeyBindingManager.GetKey("GoToLine"), Tag = "GoToLine" };
        _gotoTsMI    = new ToolStripMenuItem(Lang.T("Menu.Search.GoToTimestamp"), null, (_, _) => GotoTimestampDialog())
        { ShortcutKeys = KeyBindingManager.GetKey("GoToTimestamp"), Tag = "GoToTimestamp" };
        _gotoOffsetMI= new ToolStripMenuItem(Lang.T("Menu.Search.GoToOffset"),  null, (_, _) => GoToOffset())
        { ShortcutKeys = KeyBindingManager.GetKey("GoToOffset"), Tag = "GoToOffset" };
        // The grep-panel item does not toggle anything itself; it clicks _filterButton, so the
        // button's handler is the single place that changes the panel and the two controls cannot
        // drift apart.
        _filterMI    = new ToolStripMenuItem(Lang.T("Menu.View.GrepPanel"),     null, (_, _) => _filterButton.PerformClick())
        { ShortcutKeys = KeyBindingManager.GetKey("ToggleFilter"), Tag = "ToggleFilter" };
        _multiGrepMI = new ToolStripMenuItem(Lang.T("Menu.Search.MultiFileGrep"), null, (_, _) => OpenMultiFileGrep())
        { ShortcutKeys = KeyBindingManager.GetKey("MultiFileGrep"), Tag = "MultiFileGrep" };
        _aggregateMI = new ToolStripMenuItem(Lang.T("Menu.Search.Aggregate"), null, (_, _) => OpenPatternAggregate())
        { ShortcutKeys = KeyBindingManager.GetKey("Aggregate"), Tag = "Aggregate" };
        _regexExtractMI = new ToolStripMenuItem(Lang.T("Menu.Search.RegexExtract"), null, (_, _) => OpenRegexExtract())
        { ShortcutKeys = KeyBindingManager.GetKey("RegexExtract"), Tag = "RegexExtract" };
        // Back and forward navigation are handed straight to _textView, which owns the navigation
        // history.
        _navBackMI   = new ToolStripMenuItem(Lang.T("Menu.Search.NavBack"),     null, (_, _) => _textView.NavigateBack())
        { ShortcutKeys = KeyBindingManager.GetKey("NavBack"), Tag = "NavBack" };
        _navForwardMI= new ToolStripMenuItem(Lang.T("Menu.Search.NavForward"),  null, (_, _) => _textView.NavigateForward())
        { ShortcutKeys = KeyBindingManager.GetKey("NavForward"), Tag = "NavForward" };
        searchMenu.DropDownItems.AddRange(new ToolStripItem[]
        {
            _findMI, _findPrevMI,
            new ToolStripSeparator(),
            _findDialogMI, _rangeMI,
            new ToolStripSeparator(),
            _filterMI, _multiGrepMI, _aggregateMI, _regexExtractMI,
            new ToolStripSeparator(),
            _gotoMI, _gotoTsMI, _gotoOffsetMI,
            new ToolStripSeparator(),
            _navBackMI, _navForwardMI
        });

        // 表示メニュー
        var viewMenu = new ToolStripMenuItem(Lang.T("Menu.View"));
        // With CheckOnClick, Checked is already flipped when the Click handlers below run.
        _hexMI    = new ToolStripMenuItem(Lang.T("Menu.View.HexView"))
        {
            CheckOnClick = true,
            ShortcutKeys = KeyBindingManager.GetKey("ToggleHex"),
            Tag = "ToggleHex"
        };
        // The toggle logic lives in the toolbar button, and the menu only drives it.
        _hexMI.Click += (_, _) =>
        {
            // The button is set to the state before the click so that PerformClick starts from the
            // same state the menu did. For example, turning hex on: _hexMI.Checked becomes true,
            // the button is set to false, then the button's own click handling runs from that off
            // state.
            _hexToggleButton.Checked = !_hexMI.Checked;
            _hexToggleButton.PerformClick();
        };
        // 折り返しモード（Notepad++ 準拠: 線なし / 均一線[ウィンドウ幅] / 均一線[列番号の位置]）
        _wrapNoWrapMI = new ToolStripMenuItem(Lang.T("Menu.View.WrapNone"))
        {
            ShortcutKeys = KeyBindingManager.GetKey("ToggleWrap"),
            Tag = "ToggleWrap",
            Checked = _settings.WrapMode == "NoWrap"
        };
        // The three wrap items are not CheckOnClick; their initial check comes from
        // _settings.WrapMode. If that string matches none of "NoWrap", "WrapToWindow" or
        // "WrapToColumn", no item starts checked.
        _wrapWindowMI = new ToolStripMenuItem(Lang.T("Menu.View.WrapWindow"))
        {
            Checked = _settings.WrapMode == "WrapToWindow"
        };
        _wrapColumnMI = new ToolStripMenuItem(Lang.T("Menu.View.WrapColumn"))
        {
            Checked = _settings.WrapMode == "WrapToColumn"
        };
        // Each wrap item passes its mode string to ApplyWrapMode. Only the no-wrap item carries
        // the ToggleWrap shortcut.
        _wrapNoWrapMI.Click  += (_, _) => ApplyWrapMode("NoWrap");
        _wrapWindowMI.Click  += (_, _) => ApplyWrapMode("WrapToWindow");
        _wrapColumnMI.Click  += (_, _) => ApplyWrapMode("WrapToColumn");
        // The parent wrap item has no action of its own; it only holds the three mode choices.
        _wrapMI = new ToolStripMenuItem(Lang.T("Menu.View.Wrap"));
        _wrapMI.DropDownItems.AddRange(new ToolStripItem[] { _wrapNoWrapMI, _wrapWindowMI, _wrapColumnMI });

        // The initial check comes from settings, and each click writes only the view property and
        // repaints. Unlike the vi-mode item, these display toggles do not write back to _settings.
        var lineNumMI = new ToolStripMenuItem(Lang.T("Menu.View.LineNumbers"))
        { CheckOnClick = true, Checked = _settings.ShowLineNumbers, ShortcutKeys = KeyBindingManager.GetKey("ToggleLineNumbers"), Tag = "ToggleLineNumbers" };
        // InvalidateView is needed after each property change so the text view repaints with the
        // new layout.
        lineNumMI.Click += (_, _) => { _textView.ShowLineNumbers = lineNumMI.Checked; _textView.InvalidateView(); };
        // 表示メニューの表示ON/OF切替項目
        var headerMI = new ToolStripMenuItem(Lang.T("Menu.View.Header"))
        { CheckOnClick = true, Checked = _settings.ShowHeader, ShortcutKeys = KeyBindingManager.GetKey("ToggleHeader"), Tag = "ToggleHeader" };
        headerMI.Click += (_, _) => { _textView.ShowHeader = headerMI.Checked; _textView.InvalidateView(); };
        var rulerMI = new ToolStripMenuItem(Lang.T("Menu.View.Ruler"))
        { CheckOnClick = true, Checked = _settings.ShowRuler, ShortcutKeys = KeyBindingManager.GetKey("ToggleRuler"), Tag = "ToggleRuler" };
        rulerMI.Click += (_, _) => { _textView.ShowRuler = rulerMI.Checked; _textView.InvalidateView(); };
        var footerMI = new ToolStripMenuItem(Lang.T("Menu.View.Footer"))
        { CheckOnClick = true, Checked = _settings.ShowFooter, ShortcutKeys = KeyBindingManager.GetKey("ToggleFooter"), Tag = "ToggleFooter" };
        footerMI.Click += (_, _) => { _textView.ShowFooter = footerMI.Checked; _textView.InvalidateView(); };
        var ctrlMI = new ToolStripMenuItem(Lang.T("Menu.View.ControlChars"))
        { CheckOnClick = true, Checked = _settings.ShowControlChars, ShortcutKeys = KeyBindingManager.GetKey("ToggleControlChars"), Tag = "ToggleControlChars" };
        // The control-character item copies its state onto _ctrlCharsButton directly instead of
        // going through PerformClick, so the button's own handler is not run.
        ctrlMI.Click += (_, _) => { _ctrlCharsButton.Checked = ctrlMI.Checked; _textView.ShowControlChars = ctrlMI.Checked; _textView.InvalidateView(); };
        // Kept in a field so code outside this method can update the item's check state.
        _ctrlMIRef = ctrlMI;

        // The minimap always starts unchecked, whatever the settings hold; the click copies the
        // state to _minimapButton and the view.
        _minimapMI = new ToolStripMenuItem(Lang.T("Menu.View.Minimap"))
        { CheckOnClick = true, Checked = false, ShortcutKeys = KeyBindingManager.GetKey("ToggleMinimap"), Tag = "ToggleMinimap" };
        _minimapMI.Click += (_, _) =>
        {
            _minimapButton.Checked = _minimapMI.Checked;
            _textView.ShowMinimap = _minimapMI.Checked;
            _textView.InvalidateView();
        };

        var tailMI    = new ToolStripMenuItem(Lang.T("Menu.View.TailMode"))
        { CheckOnClick = true, ShortcutKeys = KeyBindingManager.GetKey("TailMode"), Tag = "TailMode" };
        // Same pattern as the hex item: the button is set to the pre-click state, then clicked, so
        // the tail logic in the button's handler runs once.
        tailMI.Click += (_, _) => { _tailButton.Checked = !tailMI.Checked; _tailButton.PerformClick(); };
        // Stored so tail mode can be reflected in the menu from elsewhere.
        _tailMenuItemRef = tailMI;
        // The navigator item is not checkable and just clicks _navigatorButton.
        _navigatorMI = new ToolStripMenuItem(Lang.T("Menu.View.NavigatorPanel"), null, (_, _) => _navigatorButton.PerformClick())
        { ShortcutKeys = KeyBindingManager.GetKey("NavigatorPanel"), Tag = "NavigatorPanel" };
        viewMenu.DropDownItems.AddRange(new ToolStripItem[]
        {
            _hexMI, _wrapMI, _navigatorMI, new ToolStripSeparator(),
            lineNumMI, headerMI, rulerMI, footerMI, ctrlMI, _minimapMI, new ToolStripSeparator(),
            tailMI,
        });
        // The initial check is read from _textView.ColumnViewEnabled, which is why _textView must
        // exist before BuildMenu runs. The item is added after the main view items, behind its own
        // separator.
        _colViewMI = new ToolStripMenuItem(Lang.T("Menu.View.ColumnView"))
        {
            CheckOnClick = true,
            Checked = _textView.ColumnViewEnabled,
            ShortcutKeys = KeyBindingManager.GetKey("ToggleColumnView"),
            Tag = "ToggleColumnView"
        };
        // The async lambda becomes an async void event handler. The awaited call resumes on the UI
        // thread, and the menu's new Checked value is passed as the requested state.
        _colViewMI.Click += async (_, _) => await SetColumnViewFromUiAsync(_colViewMI.Checked);
        viewMenu.DropDownItems.Add(new ToolStripSeparator());
        viewMenu.DropDownItems.Add(_colViewMI);

        // コード折りたたみ
        var foldToggleMI = new ToolStripMenuItem(
            Lang.T("Menu.View.FoldToggle"))
        { CheckOnClick = true, ShortcutKeys = KeyBindingManager.GetKey("FoldToggle"), Tag = "FoldToggle" };
        // Kept in a field so the fold toggle's check can be set from outside this method.
        _foldToggleMI = foldToggleMI;
        _collapseAllMI = new ToolStripMenuItem(
            Lang.T("Menu.View.CollapseAll"),
            null, (_, _) => { _foldingManager?.CollapseAll(); if (_foldingManager != null) _macroRecorder.RecordCollapseAll(); _textView.GoToLine(0); _textView.InvalidateView(); });
        // Same guard as collapse-all, but expanding leaves the view position unchanged.
        _expandAllMI = new ToolStripMenuItem(
            Lang.T("Menu.View.ExpandAll"),
            null, (_, _) => { _foldingManager?.ExpandAll(); if (_foldingManager != null) _macroRecorder.RecordExpandAll(); _textView.InvalidateView(); });
        // The shortcut and Tag are set after construction because these two items were built with
        // the handler constructor and no initializer; the effect is the same as for the other
        // items.
        _collapseAllMI.ShortcutKeys = KeyBindingManager.GetKey("CollapseAll"); _collapseAllMI.Tag = "CollapseAll";
        _expandAllMI.ShortcutKeys = KeyBindingManager.GetKey("ExpandAll"); _expandAllMI.Tag = "ExpandAll";
        // Folding is turned on or off by ToggleFolding with the new check state, and _foldButton
        // is updated directly to match.
        foldToggleMI.Click += (_, _) => { _foldButton.Checked = foldToggleMI.Checked; ToggleFolding(foldToggleMI.Checked); };
        viewMenu.DropDownItems.Add(new ToolStripSeparator());
        viewMenu.DropDownItems.Add(foldToggleMI);
        viewMenu.DropDownItems.Add(_collapseAllMI);
        viewMenu.DropDownItems.Add(_expandAllMI);

        // ツールメニュー
        var toolsMenu = new ToolStripMenuItem(Lang.T("Menu.Tools"));
        // The bookmark toggle and next-bookmark items act on _textView, which keeps the bookmarks.
        _bookmarkMI  = new ToolStripMenuItem(Lang.T("Menu.Tools.Bookmark"), null, (_, _) => _textView.ToggleBookmark())
        { ShortcutKeys = KeyBindingManager.GetKey("ToggleBookmark"), Tag = "ToggleBookmark" };
        _bmNextMI    = new ToolStripMenuItem(Lang.T("Menu.Tools.NextBookmark"), null, (_, _) => _textView.JumpToNextBookmark())
        { ShortcutKeys = KeyBindingManager.GetKey("NextBookmark"), Tag = "NextBookmark" };
        _bmListMI    = new ToolStripMenuItem(Lang.T("Menu.Tools.BookmarkList"), null, (_, _) => ShowBookmarkListDialog())
        { ShortcutKeys = KeyBindingManager.GetKey("BookmarkList"), Tag = "BookmarkList" };
        _highlightMI = new ToolStripMenuItem(Lang.T("Menu.Tools.Highlight"), null, (_, _) => AddHighlightRule())
        { ShortcutKeys = KeyBindingManager.GetKey("AddHighlight"), Tag = "AddHighlight" };
        _fileHighlightMI = new ToolStripMenuItem(Lang.T("Menu.Tools.FileHighlight"), null, (_, _) => ShowFileHighlightDialog())
        { ShortcutKeys = KeyBindingManager.GetKey("FileHighlight"), Tag = "FileHighlight" };
        // Opening in an external editor is delegated to _textView, which knows the current file
        // and position.
        _extEditMI   = new ToolStripMenuItem(Lang.T("Menu.Tools.ExternalEditor"), null, (_, _) => _textView.OpenInExternalEditor())
        { ShortcutKeys = KeyBindingManager.GetKey("OpenExternalEditor"), Tag = "OpenExternalEditor" };
        _longLineMI  = new ToolStripMenuItem(Lang.T("Menu.Tools.LongLine"), null, (_, _) => ShowLongLineDialog())
        { ShortcutKeys = KeyBindingManager.GetKey("LongLine"), Tag = "LongLine" };
        _encErrMI    = new ToolStripMenuItem(Lang.T("Menu.Tools.EncError"), null, (_, _) => ShowEncodingErrorDialog())
        { ShortcutKeys = KeyBindingManager.GetKey("EncError"), Tag = "EncError" };
        var procMonMI = new ToolStripMenuItem(Lang.T("Menu.Tools.ProcessMonitor"),     null, (_, _) => ShowProcessMonitor())
        { ShortcutKeys = KeyBindingManager.GetKey("ProcessMonitor"), Tag = "ProcessMonitor" };
        var settingsMI = new ToolStripMenuItem(Lang.T("Menu.Tools.Settings"),          null, (_, _) => OpenSettings())
        { ShortcutKeys = KeyBindingManager.GetKey("OpenSettings"), Tag = "OpenSettings" };
        // The vi-mode check starts from _settings.ViMode, so the item reflects the saved
        // preference.
        var viModeMI   = new ToolStripMenuItem(Lang.T("Menu.Tools.ViMode"))
        {
            CheckOnClick = true,
            Checked = _settings.ViMode,
            ShortcutKeys = KeyBindingManager.GetKey("ViMode"),
            Tag = "ViMode",
        };
        viModeMI.Click += (_, _) =>
        {
            // The chained assignment sets _settings.ViMode first and then _textView.ViMode to the
            // same value, so the preference and the live view change together.
            _textView.ViMode = _settings.ViMode = viModeMI.Checked;
            // The status label is refreshed at once so it shows the new vi-mode state without
            // waiting for another update.
            _fileStatusLabel.Text = ViModeStatusText();
        };
        // Kept in a field so the check can be updated when vi mode changes by other means.
        _viModeMIRef = viModeMI;

        // ── スクリプトメニュー ──────────────────────────────────────────
        _scriptMenuMI = new ToolStripMenuItem(Lang.T("Menu.Tools.Script"));
        // This disabled placeholder has the same role as the recent-files one: it lets the submenu
        // open so RebuildScriptMenu gets the chance to fill it.
        _scriptMenuMI.DropDownItems.Add(new ToolStripMenuItem(Lang.T("Script.NoScripts")) { Enabled = false });
        // The script list is rebuilt on every opening, so scripts added while the program runs
        // appear without a restart.
        _scriptMenuMI.DropDownOpening += (_, _) => RebuildScriptMenu();

        // ── コマンドパレット / マクロ関連メニュー
        var cmdPaletteMI = new ToolStripMenuItem(Lang.T("Menu.Tools.CommandPalette"), null, (_, _) => OpenCommandPalette())
        { ShortcutKeys = KeyBindingManager.GetKey("CommandPalette"), Tag = "CommandPalette" };

        // The label starts as the start-recording text. Later changes are left to
        // UpdateMacroRecordMenuItem.
        _macroRecordMI = new ToolStripMenuItem(Lang.T("Macro.Record.Start"), null, (_, _) => ToggleMacroRecording())
        { ShortcutKeys = KeyBindingManager.GetKey("MacroRecord"), Tag = "MacroRecord" };
        // Subscribing here ties the item to the recorder: every StateChanged the recorder raises
        // runs UpdateMacroRecordMenuItem, including changes that do not come from this menu.
        _macroRecorder.StateChanged += (_, _) => UpdateMacroRecordMenuItem();

        var macroManagerMI = new ToolStripMenuItem(Lang.T("Menu.Tools.MacroManager"), null, (_, _) => OpenMacroManager())
        { ShortcutKeys = KeyBindingManager.GetKey("MacroManager"), Tag = "MacroManager" };

        _aiScriptMI = new ToolStripMenuItem(Lang.T("Menu.Tools.AiScript"), null, (_, _) => OpenAiScriptDialog())
        { ShortcutKeys = KeyBindingManager.GetKey("AiScript"), Tag = "AiScript" };

        _aiQuestionMI = new ToolStripMenuItem(Lang.T("Menu.Tools.AiQuestion"), null, (_, _) => OpenAiQuestionDialog())
        { ShortcutKeys = KeyBindingManager.GetKey("AiQuestion"), Tag = "AiQuestion" };

        // The handler calls the async method without awaiting it, so the click returns straight
        // away.
        _aiHighlightMI = new ToolStripMenuItem(Lang.T("Menu.Tools.AiHighlight"), null, (_, _) => OpenAiHighlightAsync())
        { ShortcutKeys = KeyBindingManager.GetKey("AiHighlight"), Tag = "AiHighlight" };

        // The tools order puts the command palette first and settings last, with separators
        // between the feature groups.
        toolsMenu.DropDownItems.AddRange(new ToolStripItem[]
        {
            cmdPaletteMI, new ToolStripSeparator(),
            _bookmarkMI, _bmNextMI, _bmListMI, new ToolStripSeparator(),
            _highlightMI, _fileHighlightMI, new ToolStripSeparator(), _longLineMI, _encErrMI, new ToolStripSeparator(),
            viModeMI,
            new ToolStripSeparator(), _extEditMI,
            new ToolStripSeparator(),
            _macroRecordMI, macroManagerMI,
            new ToolStripSeparator(),
            _scriptMenuMI, _aiScriptMI, _aiQuestionMI, _aiHighlightMI,
            new ToolStripSeparator(), procMonMI, settingsMI
        });

        // ウィンドウメニュー
        var windowMenu = new ToolStripMenuItem(Lang.T("Menu.Window"));
        // TileWindows gets true for the horizontal item and false for the vertical one.
        _tileHMI    = new ToolStripMenuItem(Lang.T("Menu.Window.TileH"), null, (_, _) => TileWindows(true))
        { ShortcutKeys = KeyBindingManager.GetKey("TileH"), Tag = "TileH" };
        _tileVMI    = new ToolStripMenuItem(Lang.T("Menu.Window.TileV"), null, (_, _) => TileWindows(false))
        { ShortcutKeys = KeyBindingManager.GetKey("TileV"), Tag = "TileV" };
        _alwaysOnTopMI = new ToolStripMenuItem(Lang.T("Menu.Window.AlwaysOnTop"))
        { CheckOnClick = true, ShortcutKeys = KeyBindingManager.GetKey("AlwaysOnTop"), Tag = "AlwaysOnTop" };
        // Always-on-top sets Form.TopMost directly and copies the state to the toolbar button, so
        // both controls show the same value.
        _alwaysOnTopMI.Click += (_, _) => { TopMost = _alwaysOnTopMI.Checked; _alwaysOnTopToolbarButton.Checked = _alwaysOnTopMI.Checked; };
        _winListMI  = new ToolStripMenuItem(Lang.T("Menu.Window.List"),    null, (_, _) => ShowWindowList())
        { ShortcutKeys = KeyBindingManager.GetKey("WindowList"), Tag = "WindowList" };
        // 同期スクロール: 開いている窓の一覧から対象を選んでトグル
        _syncScrollMI   = new ToolStripMenuItem(Lang.T("Menu.Window.SyncScroll"));
        // The blank child only makes the item openable; BuildSyncScrollMenu receives the parent
        // each time it opens, so it can fill the list of windows to sync.
        _syncScrollMI.DropDownItems.Add(new ToolStripMenuItem()); // ダミー（DropDownOpening で差し替え）
        _syncScrollMI.DropDownOpening += (_, _) => BuildSyncScrollMenu(_syncScrollMI);
        windowMenu.DropDownItems.AddRange(new ToolStripItem[]
        { _tileHMI, _tileVMI, new ToolStripSeparator(), _alwaysOnTopMI, new ToolStripSeparator(), _syncScrollMI, new ToolStripSeparator(), _winListMI });

        // ヘルプメニュー
        var helpMenu = new ToolStripMenuItem(Lang.T("Menu.Help"));
        // Update checking has no shortcut or Tag, so it has no key binding. Its handler is async
        // void and awaits the check.
        var updateCheckMI = new ToolStripMenuItem(Lang.T("Menu.Help.CheckUpdate"), null, async (_, _) => await CheckUpdateManualAsync());
        // A new About dialog is created on each click and shown modally with this form as owner.
        var aboutMI = new ToolStripMenuItem(Lang.T("Menu.Help.About"),           null, (_, _) => new Dialogs.AboutDialog().ShowDialog(this));
        // The shortcut-list dialog is likewise created fresh and shown modally, so it reads the
        // bindings current at that time.
        var shortcutListMI = new ToolStripMenuItem(Lang.T("Menu.Help.ShortcutList"), null, (_, _) => new Dialogs.ShortcutListDialog().ShowDialog(this))
        { ShortcutKeys = KeyBindingManager.GetKey("ShortcutList"), Tag = "ShortcutList" };
        helpMenu.DropDownItems.Add(updateCheckMI);
        helpMenu.DropDownItems.Add(new ToolStripSeparator());
        helpMenu.DropDownItems.Add(shortcutListMI);
        helpMenu.DropDownItems.Add(new ToolStripSeparator());
        helpMenu.DropDownItems.Add(aboutMI);

        // The order of this array is the left-to-right order of the menu bar.
        _menuStrip.Items.AddRange(new ToolStripItem[] { fileMenu, searchMenu, viewMenu, toolsMenu, windowMenu, helpMenu });
        // Setting MainMenuStrip makes this strip the form's main menu, which the form uses for
        // Alt-key activation and for menu merging.
        MainMenuStrip = _menuStrip;
    }
}
