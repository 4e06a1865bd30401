/*
 * Builds and tears down the main viewer window. The constructor first loads settings and key
 * bindings, then creates every toolbar button, status label and view, and runs the menu, toolbar
 * and status-bar builders. It nests the hex and text views, the filter view and the symbol
 * navigator inside split containers and docks them under the strips. Last, it wires events, loads
 * encodings, opens any command-line arguments and refreshes menu state. Every window adds itself
 * to the shared _allWindows list on creation and removes itself on close, and the application
 * exits once that list is empty.
 */
using LargeFileViewer.Controls;
using LargeFileViewer.Core;
using LargeFileViewer.Dialogs;
using LargeFileViewer.Models;
using LargeFileViewer.Services;
using LargeFileViewer.Utils;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Renci.SshNet;
using Jint;

namespace LargeFileViewer
{
    public partial class MainForm : Form
    {
        // -----------------------------------------------------------------------
        // Fields
        // -----------------------------------------------------------------------

        private readonly HexSearchEngine _hexSearchEngine = new();
        /// <summary>
        /// The caption is resolved through Lang.T once, when the field is initialized, so it keeps
        /// the language that was active at construction.
        /// </summary>
        private readonly ToolStripMenuItem _recentFilesMenu = new ToolStripMenuItem(Lang.T("Recent.History"));
        private readonly SearchEngine _searchEngine = new();
        private readonly HighlightManager _highlightManager = new();
        /// <summary>
        /// Reassignable rather than readonly, so the whole rule list can be swapped out, not just
        /// edited in place.
        /// </summary>
        private List<SavedHighlightRule> _fileHighlightRules = new();
        private MacroRecorderService _macroRecorder = new();
        private AppSettings _settings = AppSettings.Load();
        /// <summary>
        /// Starts at -1, a value no real match count can have, so it marks that no total is known
        /// yet.
        /// </summary>
        private int _searchMatchTotal = -1;
        /// <summary>
        /// Five fixed highlight colours, with yellow first.
        /// </summary>
        private Color[] _searchHighlightColors = new[]
        {
            Color.Yellow,
            Color.FromArgb(180, 255, 130),
            Color.FromArgb(130, 220, 255),
            Color.FromArgb(255, 180, 80),
            Color.FromArgb(255, 160, 200),
        };

        // 印刷設定（セッション中の状態を保持）
        Dialogs.PrintSettings _printSettings = new Dialogs.PrintSettings();


        /// <summary>
        /// args is optional; when it is null or empty the window opens without a file.
        /// </summary>
        public MainForm(string[]? args = null)
        {
            // Replaces the settings from the field initializer with a fresh load, because the key
            // bindings and window geometry below are read from this instance.
            _settings = AppSettings.Load();
            // Must run before the toolbar items are created, because their tooltips embed the
            // current key for each command through KeyBindingManager.GetKey.
            KeyBindingManager.Load(_settings.KeyBindings);

            // Registers this window in the list shared by all windows; OnFormClosed removes it and
            // uses the remaining count to decide whether to exit the application.
            _allWindows.Add(this);
            Text = "Galvomex - Universal File Viewer";

            // ★ Assembly Resources から読み込み
            using var stream = this.GetType().Assembly.GetManifestResourceStream("LargeFileEditor.Resources.Galvomex.ico");
            // If the embedded icon resource is not found, the stream is null and the form keeps
            // its default icon.
            if (stream != null) { this.Icon = new System.Drawing.Icon(stream); }

            // The window size is restored from the saved settings.
            Width = _settings.WindowWidth;
            Height = _settings.WindowHeight;
            Location = new Point(_settings.WindowX, _settings.WindowY);
            StartPosition = FormStartPosition.CenterScreen;

            _menuStrip = new MenuStrip();
            _toolStrip = new ToolStrip();
            _statusStrip = new StatusStrip { ShowItemToolTips = true };
            _openButton = new ToolStripButton(Lang.T("Toolbar.Open")) { ToolTipText = Lang.T("Toolbar.Open.Tooltip") };
            _searchLabel = new ToolStripLabel(Lang.T("Toolbar.SearchLabel"));
            // AutoSize is turned off so that the fixed Width of 200 takes effect, and
            // AutoCompleteMode None keeps the combo box from completing typed text on its own.
            _searchTextBox = new ToolStripComboBox
            {
                AutoSize             = false,
                Width                = 200,
                FlatStyle            = FlatStyle.Standard,
                AutoCompleteMode     = AutoCompleteMode.None
            };
            // The drop-down shows up to 20 entries at a width of 400, twice the width of the box,
            // so long entries stay readable.
            _searchTextBox.ComboBox.DrawMode         = DrawMode.Normal;
            _searchTextBox.ComboBox.MaxDropDownItems = 20;
            _searchTextBox.ComboBox.DropDownWidth    = 400;
            // Tooltip strings are built once here, for example the translated text followed by "
            // (key / Enter)", so they show the bindings that were loaded above.
            _findNextButton = new ToolStripButton(Lang.T("Toolbar.FindNext")) { ToolTipText = Lang.T("Toolbar.FindNext.Tooltip") + " (" + KeyBindingManager.KeyToString(KeyBindingManager.GetKey("FindNext")) + " / Enter)" };
            _gotoLineButton = new ToolStripButton(Lang.T("Toolbar.GoToLine")) { ToolTipText = Lang.T("Toolbar.GoToLine.Tooltip") + " (" + KeyBindingManager.KeyToString(KeyBindingManager.GetKey("GoToLine")) + ")" };

            // Starts disabled, and its Enabled state is left to later code.
            _bmListButton = new ToolStripButton
            {
                ToolTipText = Lang.T("Toolbar.BookmarkList.Tooltip") + " (" + KeyBindingManager.KeyToString(KeyBindingManager.GetKey("BookmarkList")) + ")",
                Enabled = false
            };
            // DropDownList limits the encoding selector to list entries, so free text cannot be
            // typed into it.
            _encodingComboBox = new ToolStripComboBox { AutoSize = false, DropDownStyle = ComboBoxStyle.DropDownList, Width = 150 };
            _encodingComboBox.ComboBox.DropDownWidth = 340; // ドロップダウンを広く表示して文字化けを防ぐ
            _addHighlightButton = new ToolStripButton(Lang.T("Toolbar.AddHighlight")) { ToolTipText = Lang.T("Toolbar.AddHighlight.Tooltip") };
            _regexToggleButton = new ToolStripButton(".*") { CheckOnClick = true, Checked = false, ToolTipText = Lang.T("Toolbar.Regex.Tooltip") };
            _tailButton = new ToolStripButton("tail") { CheckOnClick = true, Checked = false, ToolTipText = Lang.T("Toolbar.Tail.Tooltip") };
            _hexToggleButton = new ToolStripButton("HEX") { CheckOnClick = true, Checked = false, ToolTipText = Lang.T("Toolbar.Hex.Tooltip") + " (" + KeyBindingManager.KeyToString(KeyBindingManager.GetKey("ToggleHex")) + ")" };
            _ctrlCharsButton = new ToolStripButton(Lang.T("Toolbar.CtrlChars")) { CheckOnClick = true, Checked = false, ToolTipText = Lang.T("Toolbar.CtrlChars.Tooltip") };
            _wrapToggleButton = new ToolStripButton(Lang.T("Toolbar.Wrap")) { CheckOnClick = true, Checked = false, ToolTipText = Lang.T("Toolbar.Wrap.Tooltip") };
            // The wrap sub-options start hidden; wrap-to-window starts checked and wrap-to-column
            // unchecked, so window width is the default mode once they are shown.
            _wrapWindowButton = new ToolStripButton(Lang.T("Toolbar.WrapWindow")) { CheckOnClick = true, Checked = true, ToolTipText = Lang.T("Toolbar.WrapWindow.Tooltip"), Visible = false };
            _wrapColumnButton = new ToolStripButton(Lang.T("Toolbar.WrapColumn")) { CheckOnClick = true, Checked = false, ToolTipText = Lang.T("Toolbar.WrapColumn.Tooltip"), Visible = false };
            // The wrap column is held as text with a default of "80"; it is turned into a number
            // wherever it is read.
            _wrapColumnTextBox = new ToolStripTextBox { Width = 60, Text = "80", Visible = false };

            // Hidden at first and unchecked, with the label "16".
            _hexBytesButton = new ToolStripButton("16") { CheckOnClick = true, Checked = false, ToolTipText = Lang.T("Toolbar.HexBytes.Tooltip"), Visible = false };
            _filterButton = new ToolStripButton(Lang.T("Toolbar.Filter")) { CheckOnClick = true, Checked = false, ToolTipText = Lang.T("Toolbar.Filter.Tooltip") + " (" + KeyBindingManager.KeyToString(KeyBindingManager.GetKey("ToggleFilter")) + ")" };
            _navigatorButton = new ToolStripButton("NAV") { CheckOnClick = true, Checked = false, ToolTipText = Lang.T("Toolbar.Navigator.Tooltip") };
            _aiQuestionButton = new ToolStripButton(Lang.T("Toolbar.AiQuestion")) { ToolTipText = Lang.T("Toolbar.AiQuestion.Tooltip") + " (" + KeyBindingManager.KeyToString(KeyBindingManager.GetKey("AiQuestion")) + ")" };
            _aiQuestionButton.Click += (_, _) => OpenAiQuestionDialog();
            _colViewButton = new ToolStripButton("CSV") { CheckOnClick = true, Checked = false, ToolTipText = Lang.T("Toolbar.CSV.Tooltip") };
            _minimapButton = new ToolStripButton("MAP") { CheckOnClick = true, Checked = false, ToolTipText = Lang.T("Toolbar.Minimap.Tooltip") };
            _foldButton = new ToolStripButton("{ }") { CheckOnClick = true, Checked = false, ToolTipText = Lang.T("Toolbar.Fold.Tooltip") };
            _encodingLabel = new ToolStripLabel(Lang.T("Toolbar.SearchLabel") == "検索" ? "Encoding" : "Encoding");

            // ===== new features toolbar buttons ====================
            _findDialogToolbarButton = new ToolStripButton { ToolTipText = Lang.T("Toolbar.ItemName.FindDialog") + " (" + KeyBindingManager.KeyToString(KeyBindingManager.GetKey("FindDialog")) + ")", Text = "Find" };
            // The object initializer runs after the constructor argument, so the Text of "◀"
            // replaces the FindNext caption passed in.
            _findPrevButton = new ToolStripButton(Lang.T("Toolbar.FindNext")) { ToolTipText = Lang.T("Toolbar.ItemName.FindPrev") + " (" + KeyBindingManager.KeyToString(KeyBindingManager.GetKey("FindPrev")) + ")", Text = "◀" };
            _rangeSearchToolbarButton = new ToolStripButton { ToolTipText = Lang.T("Toolbar.ItemName.RangeSearch") + " (" + KeyBindingManager.KeyToString(KeyBindingManager.GetKey("RangeSearch")) + ")", Text = "Range" };
            _gotoTimestampToolbarButton = new ToolStripButton { ToolTipText = Lang.T("Toolbar.ItemName.GoToTimestamp") + " (" + KeyBindingManager.KeyToString(KeyBindingManager.GetKey("GoToTimestamp")) + ")", Text = "⏱" };
            _navBackToolbarButton = new ToolStripButton { ToolTipText = Lang.T("Toolbar.ItemName.NavBack") + " (" + KeyBindingManager.KeyToString(KeyBindingManager.GetKey("NavBack")) + ")", Text = "Back" };
            _navForwardToolbarButton = new ToolStripButton { ToolTipText = Lang.T("Toolbar.ItemName.NavForward") + " (" + KeyBindingManager.KeyToString(KeyBindingManager.GetKey("NavForward")) + ")", Text = "Fwd" };
            _reloadToolbarButton = new ToolStripButton { ToolTipText = Lang.T("Toolbar.ItemName.Reload") + " (" + KeyBindingManager.KeyToString(KeyBindingManager.GetKey("Reload")) + ")", Text = "↺" };
            _printPreviewToolbarButton = new ToolStripButton { ToolTipText = Lang.T("Toolbar.ItemName.PrintPreview"), Text = "🖨" };
            _fileInfoToolbarButton = new ToolStripButton { ToolTipText = Lang.T("Toolbar.ItemName.FileInfo") + " (" + KeyBindingManager.KeyToString(KeyBindingManager.GetKey("FileInfo")) + ")", Text = "ℹ" };
            _bmToggleToolbarButton = new ToolStripButton { ToolTipText = Lang.T("Toolbar.ItemName.BookmarkToggle") + " (" + KeyBindingManager.KeyToString(KeyBindingManager.GetKey("ToggleBookmark")) + ")", Text = "★" };
            _nextBmToolbarButton = new ToolStripButton { ToolTipText = Lang.T("Toolbar.ItemName.NextBookmark") + " (" + KeyBindingManager.KeyToString(KeyBindingManager.GetKey("NextBookmark")) + ")", Text = "★▶" };
            _multiGrepToolbarButton = new ToolStripButton { ToolTipText = Lang.T("Toolbar.ItemName.MultiFileGrep") + " (" + KeyBindingManager.KeyToString(KeyBindingManager.GetKey("MultiFileGrep")) + ")", Text = "Grep" };
            _aggregateToolbarButton = new ToolStripButton { ToolTipText = Lang.T("Toolbar.ItemName.Aggregate") + " (" + KeyBindingManager.KeyToString(KeyBindingManager.GetKey("Aggregate")) + ")", Text = "Agg" };
            _regexExtractToolbarButton = new ToolStripButton { ToolTipText = Lang.T("Toolbar.ItemName.RegexExtract") + " (" + KeyBindingManager.KeyToString(KeyBindingManager.GetKey("RegexExtract")) + ")", Text = "Rx" };
            _fileHighlightToolbarButton = new ToolStripButton { ToolTipText = Lang.T("Toolbar.ItemName.FileHighlight") + " (" + KeyBindingManager.KeyToString(KeyBindingManager.GetKey("FileHighlight")) + ")", Text = "File HL" };
            _longLineToolbarButton = new ToolStripButton { ToolTipText = Lang.T("Toolbar.ItemName.LongLine") + " (" + KeyBindingManager.KeyToString(KeyBindingManager.GetKey("LongLine")) + ")", Text = "Long" };
            _encErrorToolbarButton = new ToolStripButton { ToolTipText = Lang.T("Toolbar.ItemName.EncodingError") + " (" + KeyBindingManager.KeyToString(KeyBindingManager.GetKey("EncError")) + ")", Text = "Enc" };
            _aiScriptToolbarButton = new ToolStripButton { ToolTipText = Lang.T("Toolbar.ItemName.AiScript") + " (" + KeyBindingManager.KeyToString(KeyBindingManager.GetKey("AiScript")) + ")", Text = "AI✍" };
            _aiHighlightToolbarButton = new ToolStripButton { ToolTipText = Lang.T("Toolbar.ItemName.AiHighlight") + " (" + KeyBindingManager.KeyToString(KeyBindingManager.GetKey("AiHighlight")) + ")", Text = "AI HL" };
            _extEditToolbarButton = new ToolStripButton { ToolTipText = Lang.T("Toolbar.ItemName.ExternalEditor") + " (" + KeyBindingManager.KeyToString(KeyBindingManager.GetKey("OpenExternalEditor")) + ")", Text = "✏" };
            // CheckOnClick makes this pin button a toggle that keeps a checked state.
            _alwaysOnTopToolbarButton = new ToolStripButton { CheckOnClick = true, ToolTipText = Lang.T("Toolbar.ItemName.AlwaysOnTop") + " (" + KeyBindingManager.KeyToString(KeyBindingManager.GetKey("AlwaysOnTop")) + ")", Text = "📌" };

            // Both tail labels start empty and hidden, and IsLink styles them as clickable links
            // once they are shown.
            _tailNewLinesLabel = new ToolStripStatusLabel(string.Empty) { IsLink = true, Visible = false, AutoSize = true, ToolTipText = Lang.T("Tail.NewLinesTooltip") };
            _tailReturnLabel = new ToolStripStatusLabel(string.Empty) { IsLink = true, Visible = false, AutoSize = true, ToolTipText = Lang.T("Tail.ReturnTooltip") };
            // Spring makes the file label take the width the other status items leave free, which
            // pushes them to the right.
            _fileStatusLabel = new ToolStripStatusLabel(Lang.T("Status.FileNone")) { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
            _lineStatusLabel = new ToolStripStatusLabel(Lang.T("Status.LineNone"))
            {
                ToolTipText = Lang.T("Status.LineJumpTooltip"),
                IsLink = false
            };
            // Clicking the line label opens go-to-line only while a document is loaded, so with no
            // file the click does nothing.
            _lineStatusLabel.Click += (_, _) => { if (_document != null) GoToLine(); };
            _encodingStatusLabel = new ToolStripStatusLabel(Lang.T("Status.EncodingNone"));
            _lineEndingLabel = new ToolStripStatusLabel(string.Empty);
            _binaryStatusLabel = new ToolStripStatusLabel(string.Empty);
            _foldingStatusLabel = new ToolStripStatusLabel(string.Empty)
            {
                AutoSize = true,
                TextAlign = ContentAlignment.MiddleLeft
            };
            _positionLabel = new ToolStripStatusLabel(string.Empty)
            {
                AutoSize = true,
                TextAlign = ContentAlignment.MiddleRight
            };
            _hitCountLabel = new ToolStripStatusLabel(string.Empty)
            {
                AutoSize = true,
                TextAlign = ContentAlignment.MiddleLeft
            };
            // Runs after every toolbar and status item above has been created.
            ScaleToolbarForDpi();

            // The text view gets the form's own highlight manager and macro recorder, so
            // highlights and recorded actions are shared with the rest of the form.
            _textView = new LargeFileTextView
            {
                Dock = DockStyle.Fill,
                HighlightManager = _highlightManager,
                MacroRecorder = _macroRecorder
            };

            // Starts hidden, so the text view is the view shown at startup.
            _hexView = new HexView { Dock = DockStyle.Fill, Visible = false };
            // A caret move refreshes the status bar first and then the data inspector.
            _hexView.CaretOffsetChanged   += (_, _) => { UpdateHexStatus(); UpdateHexDataInspector(); };
            _hexView.RequestStartEditMode += (_, _) => StartHexEditMode();
            // The save flag raised by the hex view is passed straight on to EndHexEditMode.
            _hexView.RequestEndEditMode   += (_, save) => EndHexEditMode(save);
            _hexView.RequestFillSelection += (_, _) => FillHexSelection();
            _hexView.PasteWarning         += (_, msg) => ShowStatusMessage(msg, true);
            _hexView.RequestKeyGuide      += (_, _) => ShowHexEditKeyGuide();
            _hexView.RequestSaveAs        += (_, _) => SaveHexEditAs();
            _hexView.RequestChangeList    += (_, _) => ShowHexEditChangeList();
            // A save-preview request ends edit mode with save set to true.
            _hexView.RequestSavePreview   += (_, _) => EndHexEditMode(save: true);
            _hexView.RequestExportSelection += (_, _) => ExportHexSelectionAsync();
            _hexView.RequestInsertFromFile  += (_, _) => InsertFromFileAsync();
            _hexView.RequestPasteAsText     += (_, _) => PasteHexAsText();
            _hexView.RequestHashSelection   += (_, _) => ShowHexHashDialog();
            _hexView.RequestByteAnalysis    += (_, _) => ShowHexByteAnalysisDialog();
            _hexView.RequestFindReplace     += (_, _) => ShowHexFindReplaceDialog();
            _hexView.RequestBookmarkList    += (_, _) => ShowHexBookmarkListDialog();
            _hexView.BookmarksChanged       += (_, _) => UpdateMenuState();
            _hexView.EditError              += (_, msg) => ShowStatusMessage(msg, true);

            _textView.FirstVisibleLineChanged += OnFirstVisibleLineChanged;
            _textView.BookmarksChanged += (_, _) => UpdateMenuState();
            // Only bookmarks added by the user are recorded as macro steps, together with their
            // line number and comment.
            _textView.BookmarkAddedByUser += (_, e) => _macroRecorder.RecordAddBookmark(e.LineNumber, e.Comment);

            // Settings are applied before the menus and toolbar are built. Key bindings are
            // applied to the menus only after BuildMenu has created them, and toolbar icons are
            // set up before BuildToolBar.
            ApplySettings();
            BuildMenu();
            ApplyKeyBindingsToMenus();
            InitToolbarIcons();
            BuildToolBar();
            BuildStatusBar();



            // The navigator is themed from the same settings, through ResolveTheme, as the data
            // inspector.
            _hexStructureView = new HexStructureNavigatorView { Dock = DockStyle.Fill };
            _hexStructureView.ApplyTheme(ResolveTheme(_settings));
            _hexStructureView.JumpRequested += (_, e) =>
            {
                // The highlights are replaced on every jump, so a jump with an empty list clears
                // the old highlights without scrolling.
                _hexView.SetStructureHighlights(e.Highlights);
                if (e.Highlights.Count > 0)
                    _hexView.ScrollToOffset(e.Offset, e.Length);
                UpdateHexStatus();
            };

            // Docked to the bottom of the hex area and hidden at first.
            _hexDataInspector = new HexDataInspector { Dock = DockStyle.Bottom, Visible = false };
            _hexDataInspector.ApplyTheme(ResolveTheme(_settings));

            // FixedPanel.Panel1 keeps the navigator's width fixed while the window is resized, and
            // the navigator panel starts collapsed.
            _hexSplitContainer = new SplitContainer
            {
                Dock = DockStyle.Fill,
                Orientation = Orientation.Vertical,
                FixedPanel = FixedPanel.Panel1,
                Panel1MinSize = 200,
                Panel1Collapsed = true
            };
            _hexSplitContainer.Panel1.Controls.Add(_hexStructureView);

            // The hex and text views both fill this one wrapper, and their Visible flags decide
            // which of them shows.
            var hexPanelWrapper = new System.Windows.Forms.Panel
            {
                Dock = DockStyle.Fill,
                Padding = System.Windows.Forms.Padding.Empty,
                Margin = System.Windows.Forms.Padding.Empty,
            };
            hexPanelWrapper.Controls.Add(_hexView);
            hexPanelWrapper.Controls.Add(_textView);
            _hexSplitContainer.Panel2.Controls.Add(hexPanelWrapper);
            // Added after the wrapper, which puts it behind the wrapper in z-order. WinForms lays
            // out docked controls from the back, so the inspector takes its bottom strip first and
            // the Fill wrapper gets the rest.
            _hexSplitContainer.Panel2.Controls.Add(_hexDataInspector);
            // The filter view sits in the lower panel of a horizontal split, which starts
            // collapsed.
            _filterView = new FilterView { Dock = DockStyle.Fill, Visible = true };
            // Each filter run is recorded as a macro step, with its include and exclude patterns
            // and options.
            _filterView.FilterRunRequested += (_, e) => _macroRecorder.RecordFilter(e.Pattern, e.IsRegex, e.CaseSensitive, e.ExcludePattern, e.ExcludeIsRegex);
            _symbolNavigatorView = new SymbolNavigatorView { Dock = DockStyle.Fill, Visible = true };
            _splitContainer = new SplitContainer
            {
                Dock = DockStyle.Fill,
                Orientation = Orientation.Horizontal,
                Panel2Collapsed = true
            };
            _splitContainer.Panel1.Controls.Add(_hexSplitContainer);
            _splitContainer.Panel2.Controls.Add(_filterView);
            // The outer vertical split holds the symbol navigator in a right-hand panel that
            // starts collapsed.
            _rootSplitContainer = new SplitContainer
            {
                Dock = DockStyle.Fill,
                Orientation = Orientation.Vertical,
                Panel2Collapsed = true,
                SplitterWidth = 6
            };
            _rootSplitContainer.Panel1.Controls.Add(_splitContainer);
            _rootSplitContainer.Panel2.Controls.Add(_symbolNavigatorView);

            // The root split container is added first, so it sits at the front of the z-order.
            // Docking works from the back, so it fills whatever space the strips added after it
            // leave free.
            Controls.Add(_rootSplitContainer);

            // Both strips are docked Top. The menu strip is added after the toolbar and so sits
            // further back, which means it is docked first and ends up above the toolbar. The
            // status strip takes the bottom edge.
            Controls.Add(_toolStrip);
            Controls.Add(_menuStrip);
            Controls.Add(_statusStrip);
            // Marks the menu strip as the form's main menu.
            MainMenuStrip = _menuStrip;
            _toolStrip.Dock = DockStyle.Top;
            _menuStrip.Dock = DockStyle.Top;
            _statusStrip.Dock = DockStyle.Bottom;
            // Puts the text view in front of the hex view inside their shared wrapper.
            _textView.BringToFront();
            // Events are wired only after every control above exists.
            WireEvents();
            LoadEncodings();
            // Command-line files are opened after the encodings are loaded, and before
            // UpdateMenuState, so the menus reflect any file that was opened.
            if (args != null && args.Length > 0)
                HandleCommandLineArgs(args);
            UpdateMenuState();
            CheckUpdateAutoAsync();
        }

        /// <summary>
        /// フォームハンドル生成後に呼ばれる。
        /// <see cref="Control.Invoke"/> / <see cref="Control.BeginInvoke"/> を正しく動作させるには
        /// ハンドルが存在している必要があるため、<see cref="_uiContext"/> はここで取得する。
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // The ??= keeps the first context captured, so if the handle is recreated and this
            // override runs again, the stored context is not replaced.
            _uiContext ??= SynchronizationContext.Current;
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // 先にスレッドコンテキストへの参照を切り、ワーカースレッドからの
            // Invoke / BeginInvoke 呼び出しがハンドルなしで例外になるのを防ぐ
            SetSyncTarget(null);

            // The window is removed from the shared list before that list's count is checked
            // below.
            _allWindows.Remove(this);
            // Both calls are null-conditional because a window can close without ever loading a
            // document.
            _foldingManager?.Dispose();
            _document?.Dispose();

            // Temporary files are cleaned up after the document and folding manager have been
            // disposed.
            CleanupTempFile();
            CleanupRemoteTempFile();

            base.OnFormClosed(e);

            // Closing the last open window ends the application. Otherwise each remaining window
            // that is not disposed refreshes its menus so that they reflect the closed window.
            if (_allWindows.Count == 0)
            {
                Application.Exit();
            }
            else
            {
                // 他のウィンドウのメニュー状態を更新（チェックボックス等も同期）
                foreach (var w in _allWindows.Where(w => !w.IsDisposed))
                    w.UpdateMenuState();
            }
        }

    }
}
