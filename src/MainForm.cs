/*
 * Declares the state the main viewer window keeps: toolbar, menu and status-strip controls, text,
 * hex, filter and navigator views with their split containers, background workers and timers, and
 * bookkeeping for search, folding, file watching, hex editing and printing. Fields marked readonly
 * must be assigned in a field initializer or the constructor and cannot be replaced afterwards,
 * while menu items, dialogs, views and containers are plain fields that may be assigned or swapped
 * at any later point. Some state is meant to cross threads: a static SynchronizationContext, a
 * volatile flag, a CancellationTokenSource, BackgroundWorkers and a thread-pool timer sit next to
 * a UI-thread timer.
 */
using LargeFileViewer.Core;
using LargeFileViewer.Controls;
using LargeFileViewer.Core.Folding;
using LargeFileViewer.Dialogs;
using LargeFileViewer.Utils;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace LargeFileViewer
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Every readonly control in this class is bound once during construction, so code that
        /// runs later can rely on these references not changing, though the controls themselves may
        /// still be shown, hidden or disposed.
        /// </summary>
        private readonly MenuStrip _menuStrip;
        private readonly ToolStrip _toolStrip;
        private readonly StatusStrip _statusStrip;
        private readonly ToolStripButton _openButton;
        private readonly ToolStripLabel _searchLabel;
        /// <summary>
        /// A ToolStripComboBox rather than a text box, so search text can either be typed or picked
        /// from the drop-down list of items.
        /// </summary>
        private readonly ToolStripComboBox _searchTextBox;
        private readonly ToolStripButton _findNextButton;
        private readonly ToolStripButton _gotoLineButton;
        private readonly ToolStripButton _bmListButton;
        private readonly ToolStripComboBox _encodingComboBox;
        private readonly ToolStripButton _addHighlightButton;
        private readonly ToolStripButton _regexToggleButton;
        private readonly ToolStripButton _tailButton;
        private readonly ToolStripButton _hexToggleButton;
        private readonly ToolStripButton _hexBytesButton;
        private readonly ToolStripButton _ctrlCharsButton;
        private readonly ToolStripButton _minimapButton;
        private readonly ToolStripButton _colViewButton;   // Column View toggle
        private readonly ToolStripButton _foldButton;
        /// <summary>
        /// Unlike the toolbar buttons this is not readonly, so it can be assigned outside the
        /// constructor and may be null until then.
        /// </summary>
        private ToolStripMenuItem _foldToggleMI;  // folding toggle menu item
        /// <summary>
        /// The fully qualified name is the same ToolStripMenuItem type that the using directive
        /// makes available above; only the spelling differs.
        /// </summary>
        private System.Windows.Forms.ToolStripMenuItem _closeMI;
        private System.Windows.Forms.ToolStripMenuItem _reloadMI;
        private System.Windows.Forms.ToolStripMenuItem _resetSessionMI;
        private System.Windows.Forms.ToolStripMenuItem _fileInfoMI;
        private System.Windows.Forms.ToolStripMenuItem _printMI;
        private System.Windows.Forms.ToolStripMenuItem _printPreviewMI;
        private System.Windows.Forms.ToolStripMenuItem _findMI;
        private System.Windows.Forms.ToolStripMenuItem _findPrevMI;
        private System.Windows.Forms.ToolStripMenuItem _findDialogMI;
        private System.Windows.Forms.ToolStripMenuItem _rangeMI;
        private System.Windows.Forms.ToolStripMenuItem _gotoMI;
        private System.Windows.Forms.ToolStripMenuItem _gotoTsMI;
        private System.Windows.Forms.ToolStripMenuItem _gotoOffsetMI;
        private System.Windows.Forms.ToolStripMenuItem _navBackMI;
        private System.Windows.Forms.ToolStripMenuItem _navForwardMI;
        private FindDialog _findDialog;
        private System.Windows.Forms.ToolStripMenuItem _bookmarkMI;
        private System.Windows.Forms.ToolStripMenuItem _bmNextMI;
        private System.Windows.Forms.ToolStripMenuItem _bmListMI;
        private System.Windows.Forms.ToolStripMenuItem _highlightMI;
        private System.Windows.Forms.ToolStripMenuItem _fileHighlightMI;
        private System.Windows.Forms.ToolStripMenuItem _extEditMI;
        private System.Windows.Forms.ToolStripMenuItem _longLineMI;
        private System.Windows.Forms.ToolStripMenuItem _encErrMI;
        private System.Windows.Forms.ToolStripMenuItem _collapseAllMI;
        private System.Windows.Forms.ToolStripMenuItem _expandAllMI;
        private System.Windows.Forms.ToolStripMenuItem _tileHMI;
        private System.Windows.Forms.ToolStripMenuItem _tileVMI;
        private System.Windows.Forms.ToolStripMenuItem _winListMI;
        private System.Windows.Forms.ToolStripMenuItem _syncScrollMI;
        private System.Windows.Forms.ToolStripMenuItem _filterMI;
        private System.Windows.Forms.ToolStripMenuItem _navigatorMI;
        private System.Windows.Forms.ToolStripMenuItem _hexMI;
        private System.Windows.Forms.ToolStripMenuItem _wrapMI;
        private System.Windows.Forms.ToolStripMenuItem _minimapMI;
        private System.Windows.Forms.ToolStripMenuItem _colViewMI;
        private System.Windows.Forms.ToolStripMenuItem _wrapNoWrapMI;
        private System.Windows.Forms.ToolStripMenuItem _wrapWindowMI;
        private System.Windows.Forms.ToolStripMenuItem _wrapColumnMI;
        private readonly ToolStripButton _wrapToggleButton;
        private readonly ToolStripButton _wrapWindowButton;
        private readonly ToolStripButton _wrapColumnButton;
        private readonly ToolStripTextBox _wrapColumnTextBox;
        private readonly ToolStripLabel _encodingLabel;
        private readonly ToolStripButton _findDialogToolbarButton;
        private readonly ToolStripButton _findPrevButton;
        private readonly ToolStripButton _rangeSearchToolbarButton;
        private readonly ToolStripButton _gotoTimestampToolbarButton;
        private readonly ToolStripButton _navBackToolbarButton;
        private readonly ToolStripButton _navForwardToolbarButton;
        private readonly ToolStripButton _reloadToolbarButton;
        private readonly ToolStripButton _printPreviewToolbarButton;
        private readonly ToolStripButton _fileInfoToolbarButton;
        private readonly ToolStripButton _bmToggleToolbarButton;
        private readonly ToolStripButton _nextBmToolbarButton;
        private readonly ToolStripButton _multiGrepToolbarButton;
        private readonly ToolStripButton _aggregateToolbarButton;
        private readonly ToolStripButton _regexExtractToolbarButton;
        private readonly ToolStripButton _fileHighlightToolbarButton;
        private readonly ToolStripButton _longLineToolbarButton;
        private readonly ToolStripButton _encErrorToolbarButton;
        private readonly ToolStripButton _aiScriptToolbarButton;
        private readonly ToolStripButton _aiHighlightToolbarButton;
        private readonly ToolStripButton _extEditToolbarButton;
        private readonly ToolStripButton _filterButton;
        private readonly ToolStripButton _navigatorButton;
        private readonly ToolStripButton _aiQuestionButton;
        private readonly ToolStripButton _alwaysOnTopToolbarButton;
        private System.Windows.Forms.ToolStripMenuItem _alwaysOnTopMI;
        private System.Windows.Forms.ToolStripMenuItem _tailMenuItemRef;  // tail menu item
        private System.Windows.Forms.ToolStripMenuItem _ctrlMIRef;
        private System.Windows.Forms.ToolStripMenuItem _viModeMIRef;
        /// <summary>
        /// Being static, one value is shared by every MainForm instance in the process, so the most
        /// recent assignment is the one every window sees.
        /// </summary>
        private static SynchronizationContext _uiContext;   // UI スレッド上でキャプチャされた SynchronizationContext
        /// <summary>
        /// A private field of the same class, so through this reference one window can read and set
        /// the other window's private members directly.
        /// </summary>
        private MainForm _syncTarget = null;            // 同期対象の相手ウィンドウ
        private bool _isSyncScrolling = false;          // 再帰防止フラグ
        #region Fields

        private readonly HexView _hexView;
        private readonly ToolStripStatusLabel _tailNewLinesLabel;
        private readonly ToolStripStatusLabel _tailReturnLabel;
        private readonly ToolStripStatusLabel _fileStatusLabel;
        private readonly ToolStripStatusLabel _lineStatusLabel;
        private readonly ToolStripStatusLabel _encodingStatusLabel;
        private readonly ToolStripStatusLabel _lineEndingLabel;
        private readonly ToolStripStatusLabel _binaryStatusLabel;
        private readonly ToolStripStatusLabel _foldingStatusLabel;
        private readonly ToolStripStatusLabel _positionLabel;
        private bool _encodingFallback;
        private StatusGrooveSeparator _statusSepPos;
        private StatusGrooveSeparator _statusSepEnc;
        private StatusGrooveSeparator _statusSepLE;
        private StatusGrooveSeparator _statusSepHit;
        /// <summary>
        /// Readonly like the other main controls, while the SplitContainers below are plain fields
        /// that can be built or rebuilt after construction.
        /// </summary>
        private readonly LargeFileTextView _textView;
        private SplitContainer _hexSplitContainer;
        private HexStructureNavigatorView _hexStructureView; // hex editor structure navigator
        /// <summary>
        /// A long so offsets past the Int32 limit, about 2 GiB, stay representable in large files.
        /// </summary>
        private long _hexSearchOffset = 0; // hex editor search offset
        private HexDataInspector _hexDataInspector; // hex data inspector
        private FilterView _filterView;             // Filter view
        private SplitContainer _splitContainer;
        private SplitContainer _rootSplitContainer; // Outermost container
        private SymbolNavigatorView _symbolNavigatorView; // Symbol navigator
        private BackgroundWorker _filterWorker;     // Background filter worker
        private readonly ToolStripStatusLabel _hitCountLabel;       // Hit count display in status strip
        /// <summary>
        /// Not readonly, so the document object can be replaced, for example when another file is
        /// loaded, while the view controls stay the same.
        /// </summary>
        private LargeFileDocument _document;

        private FileSystemWatcher _fileWatcher;           // watch for external file change
        /// <summary>
        /// A System.Threading.Timer runs its callback on a thread-pool thread rather than the UI
        /// thread, so any control access from that callback has to be marshaled, for instance
        /// through the captured SynchronizationContext.
        /// </summary>
        private System.Threading.Timer _fileWatchDebounce; // debounce FileSystemWatcher events
        private bool _fileChangePending;
        private string _hexLoadedFilePath;                // path of file currently loaded into hex editor
        private HexFindReplaceDialog _hexFindReplaceDlg;  // hex edit find/replace dialog
        private string _tempFilePath;
        // Tab display name
        private string _displayName;
        private ScriptEngine _scriptEngine;              // Script engine
        private System.Windows.Forms.ToolStripMenuItem _scriptMenuMI;  // Script menu
        private bool _suppressEncodingMacroRecord;
        private System.Windows.Forms.ToolStripMenuItem _macroRecordMI;       // Macro Record
        private System.Windows.Forms.ToolStripMenuItem _paletteRecentMenuMI;
        private string _remoteTempFilePath;   // Remote temp file path
        private ToolStripMenuItem _multiGrepMI;               // Multi-File Grep menu item
        private ToolStripMenuItem _aggregateMI;                 // Aggregate menu item
        private ToolStripMenuItem _regexExtractMI;            // Regex Extractor menu item
        private AiScriptDialog _aiScriptDialog;             // AI Script dialog
        private AiQuestionDialog _aiQuestionDialog;           // AI Question dialog
        private ScriptOutputDialog _scriptOutputDialog;       // Script output dialog
        private System.Windows.Forms.ToolStripMenuItem _aiScriptMI;          // AI Script menu item
        private System.Windows.Forms.ToolStripMenuItem _aiQuestionMI;         // AI Question menu item
        private System.Windows.Forms.ToolStripMenuItem _aiHighlightMI;        // AI Coloring menu item

        /// <summary>
        /// BackgroundWorker raises DoWork on a pool thread, while ProgressChanged and
        /// RunWorkerCompleted are raised through the SynchronizationContext current when
        /// RunWorkerAsync was called.
        /// </summary>
        private BackgroundWorker _searchWorker;
        private int _documentGeneration;
        private MultiFileGrepDialog _multiGrepDialog; // multi-file grep dialog
        private NotifyIcon _trayIcon;
        private bool _forceClose;
        private bool _hexEditTransitionInProgress;

        private int _searchMatchIndex = 0;
        private string _searchCountKeyword = null;

        /// <summary>
        /// Starts as null; once a CancellationTokenSource is cancelled it stays cancelled, so a new
        /// source is needed for each cancellable run.
        /// </summary>
        private CancellationTokenSource _searchCountCts = null;

        private bool _foldingUserInitiated = false;

        /// <summary>
        /// Unlike the threading timer above, a System.Windows.Forms.Timer raises Tick on the UI
        /// thread, so its handler may touch controls directly; it starts as null.
        /// </summary>
        private System.Windows.Forms.Timer _foldWarnTimer = null;
        private string _pendingFoldWarning = null; // pending warning message

        private FoldingManager _foldingManager;
        private ProcessMonitorDialog _processMonitorDialog; // process monitor dialog

        /// <summary>
        /// Line number and byte offset are both long, matching the 64-bit range used for positions
        /// elsewhere in this class.
        /// </summary>
        private long _printCurrentLine;
        private long _printCurrentOffset;
        private int _printCurrentPage;

        /// <summary>
        /// Maps an int key to a named (firstLine, firstOffset) value tuple; since the tuple is a
        /// struct, each entry is stored by value and reading one yields a copy.
        /// </summary>
        private System.Collections.Generic.Dictionary<int, (long firstLine, long firstOffset)> _printPageOffsetCache;
        private bool _printUsingCache;
        private bool _printPreviewMode = false;
        private bool _printSinglePageMode = false;
        private bool _printHasMorePages = false;
        /// <summary>
        /// volatile makes each read see the latest write from another thread, but it does not make
        /// a read-then-write sequence atomic.
        /// </summary>
        private volatile bool _previewRenderAbort = false;

        /// <summary>
        /// An IContainer implementation such as Container disposes every component added to it when
        /// it is itself disposed.
        /// </summary>
        private System.ComponentModel.IContainer components;
        #endregion
    }
}
