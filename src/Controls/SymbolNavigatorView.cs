/*
 * Shows the symbols of the open document as a tree, with a text filter, per-kind toggle chips and
 * an A–Z sort toggle, and raises JumpRequested with the offset and line of the symbol picked by
 * double-click or Enter. SetContext stores the document, path and folding manager and starts
 * RefreshInternalAsync. That method picks Structure or Functions mode from the file extension,
 * runs SymbolExtractor on a thread-pool task, and uses a generation counter plus a cancellation
 * token so that only the newest extraction reaches the UI. Each result is stored in _allEntries.
 * UpdateKindFilterState then rebuilds the chips from the kind counts, and ApplyFilter filters,
 * sorts and hands the list to PopulateTree, whose nodes are painted by DrawTreeNode.
 * NotifyStructureSourceChanged restarts a 250 ms timer, so a burst of folding changes causes one
 * refresh.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using LargeFileViewer.Core;
using LargeFileViewer.Core.Folding;
using LargeFileViewer.Core.Symbols;
using LargeFileViewer.Models;
using LargeFileViewer.Utils;

namespace LargeFileViewer.Controls;

/// <summary>
/// Owns every child control it creates. All refresh, filter and paint work runs on the UI thread
/// except the extraction call itself.
/// </summary>
public sealed class SymbolNavigatorView : UserControl
{
    private readonly Label _titleLabel = new();
    private readonly TextBox _filterBox = new();
    private readonly TableLayoutPanel _topPanel = new();
    private readonly FlowLayoutPanel _kindFilterPanel = new();
    private readonly CheckBox _sortByNameChip = new();
    private readonly TreeView _tree = new();
    private readonly Label _statusLabel = new();
    private readonly System.Windows.Forms.Timer _refreshDebounce = new();
    private readonly ImageList _kindIcons = new();
    /// <summary>
    /// Maps a kind name, compared case-insensitively, to an image key in _kindIcons; many type-like
    /// kinds share the "type" image.
    /// </summary>
    private readonly Dictionary<string, string> _kindIconMap = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds one toggle chip per distinct trimmed kind in _allEntries. It is rebuilt on every
    /// refresh, and a kind with no chip is never hidden.
    /// </summary>
    private readonly Dictionary<string, CheckBox> _kindChips = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Counts the entries of each kind in _allEntries; the counts feed the chip captions and
    /// tooltips.
    /// </summary>
    private readonly Dictionary<string, int> _kindCounts = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Set while chips are rebuilt, so that setting Checked on new chips does not run ApplyFilter
    /// once per chip.
    /// </summary>
    private bool _suppressKindFilterEvents;
    private LargeFileDocument? _document;
    private FoldingManager? _foldingManager;
    private string? _filePath;
    private ViewerTheme _theme = ViewerTheme.Light;
    /// <summary>
    /// Last unfiltered extraction result; every filter and sort pass starts again from this list.
    /// </summary>
    private List<SymbolEntry> _allEntries = new();
    private CancellationTokenSource? _refreshCts;
    /// <summary>
    /// Bumped for each extraction that is started. A finished extraction applies its result only if
    /// this still equals the value it took at start.
    /// </summary>
    private int _refreshGeneration;
    private SymbolListMode _activeMode = SymbolListMode.None;

    /// <summary>
    /// Payload is the selected entry's (Offset, LineNumber); the tree shows that line number plus
    /// one.
    /// </summary>
    public event EventHandler<(long, long)>? JumpRequested;

    public SymbolNavigatorView()
    {
        Dock = DockStyle.Fill;

        // A 2×2 grid: row 0 holds the title across both columns, row 1 holds the stretching filter
        // box in column 0 and the auto-sized chip strip in column 1.
        _topPanel = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = DpiScale(72),
            ColumnCount = 2,
            RowCount = 2,
            Padding = new Padding(6, 5, 6, 5),
            BackColor = Color.FromArgb(244, 248, 252)
        };
        _topPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        _topPanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _topPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, DpiScale(30)));
        _topPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, DpiScale(30)));

        _titleLabel.Text = "  " + Lang.T("Toolbar.Navigator.Tooltip");
        _titleLabel.TextAlign = ContentAlignment.MiddleLeft;
        _titleLabel.Dock = DockStyle.Fill;
        _titleLabel.AutoSize = false;
        _titleLabel.AutoEllipsis = true;
        // Title font is bold and half a point above the control font, with a 9 pt minimum.
        _titleLabel.Font = new Font(Font.FontFamily, Math.Max(9f, Font.Size + 0.5f), FontStyle.Bold);
        _titleLabel.Padding = new Padding(DpiScale(6), 0, 0, 0);

        // The chip strip sizes to its content and never wraps, so column 1 widens to fit all chips
        // and the filter box gets whatever remains.
        _kindFilterPanel.Dock = DockStyle.None;
        _kindFilterPanel.FlowDirection = FlowDirection.LeftToRight;
        _kindFilterPanel.WrapContents = false;
        _kindFilterPanel.AutoSize = true;
        _kindFilterPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _kindFilterPanel.Margin = new Padding(2, 2, 2, 2);
        _kindFilterPanel.BackColor = Color.Transparent;
        // The sort toggle is a button-style CheckBox that uses the same neutral gray accent as
        // unknown kinds.
        ConfigureFilterChip(_sortByNameChip, Lang.T("Navigator.SortAZ"), DpiScale(52));
        _sortByNameChip.CheckedChanged += (_, _) =>
        {
            UpdateFilterChipVisual(_sortByNameChip, Color.FromArgb(96, 108, 124));
            if (!_suppressKindFilterEvents)
                ApplyFilter();
        };
        UpdateFilterChipVisual(_sortByNameChip, Color.FromArgb(96, 108, 124));
        // At this point _allEntries is empty, so only the sort chip ends up in the strip.
        RebuildKindFilterChips();

        _filterBox.Dock = DockStyle.Fill;
        _filterBox.PlaceholderText = Lang.T("Navigator.Filter.Placeholder");
        _filterBox.BorderStyle = BorderStyle.FixedSingle;
        _filterBox.Margin = new Padding(2, 2, 2, 2);
        _filterBox.Font = new Font(Font.FontFamily, Font.Size, FontStyle.Regular);

        _topPanel.Controls.Add(_titleLabel, 0, 0);
        _topPanel.SetColumnSpan(_titleLabel, 2);
        _topPanel.Controls.Add(_filterBox, 0, 1);
        _topPanel.Controls.Add(_kindFilterPanel, 1, 1);

        // OwnerDrawText lets the tree draw lines, expanders and icons, while DrawTreeNode paints
        // the text area of each node.
        _tree.Dock = DockStyle.Fill;
        _tree.HideSelection = false;
        _tree.FullRowSelect = true;
        _tree.ShowLines = true;
        _tree.ShowRootLines = true;
        _tree.ShowNodeToolTips = true;
        _tree.Scrollable = true;
        _tree.Indent = DpiScale(18);
        _tree.ItemHeight = DpiScale(22);
        _tree.DrawMode = TreeViewDrawMode.OwnerDrawText;
        _kindIcons.ColorDepth = ColorDepth.Depth32Bit;
        _kindIcons.ImageSize = new Size(DpiScale(16), DpiScale(16));
        // Icons are built at DPI-scaled size before the list is assigned, because DpiScale reads
        // DeviceDpi.
        BuildKindIcons();
        _tree.ImageList = _kindIcons;

        _statusLabel.Dock = DockStyle.Bottom;
        _statusLabel.AutoSize = false;
        _statusLabel.Height = DpiScale(22);
        _statusLabel.TextAlign = ContentAlignment.MiddleLeft;
        _statusLabel.Padding = new Padding(6, 0, 6, 0);
        _statusLabel.ForeColor = SystemColors.GrayText;
        _statusLabel.BackColor = Color.FromArgb(248, 251, 254);

        // Docking is laid out from the last added control back to the first. The top panel and
        // status label therefore take their edges first, and the Fill tree gets the space left
        // over.
        Controls.Add(_tree);
        Controls.Add(_statusLabel);
        Controls.Add(_topPanel);

        // Each keystroke re-filters the in-memory _allEntries only; no new extraction is started.
        _filterBox.TextChanged += (_, _) => ApplyFilter();
        _tree.NodeMouseDoubleClick += (_, _) => JumpToSelected();
        _tree.DrawNode += (_, e) => DrawTreeNode(e);
        _tree.KeyDown += (_, e) =>
        {
            // Enter is marked handled so the tree does not process the key as well, and it then
            // jumps like a double-click.
            if (e.KeyCode == Keys.Enter)
            {
                e.Handled = true;
                JumpToSelected();
            }
        };

        // Tick stops the timer before refreshing, so one burst of restarts ends in a single
        // RefreshNow.
        _refreshDebounce.Interval = 250;
        _refreshDebounce.Tick += (_, _) =>
        {
            _refreshDebounce.Stop();
            RefreshNow();
        };

        SetStatus(Lang.T("Navigator.Status.NoFile"));
        // Runs last because it recolors controls that were configured above.
        ApplyTheme(ViewerTheme.Light);
    }

    /// <summary>
    /// Replaces all three context values and refreshes at once. A null document or empty path
    /// clears the tree and shows the no-file status.
    /// </summary>
    public void SetContext(LargeFileDocument? document, string? filePath, FoldingManager? foldingManager)
    {
        _document = document;
        _filePath = filePath;
        _foldingManager = foldingManager;
        RefreshNow();
    }

    /// <summary>
    /// Swaps only the manager without refreshing; the next refresh reads the new value.
    /// </summary>
    public void SetFoldingManager(FoldingManager? foldingManager)
    {
        _foldingManager = foldingManager;
    }

    /// <summary>
    /// A null theme falls back to Light. Surfaces are blends of theme colors, each kind chip is
    /// restyled with its own accent, and Invalidate(true) repaints the children too.
    /// </summary>
    public void ApplyTheme(ViewerTheme theme)
    {
        _theme = theme ?? ViewerTheme.Light;
        BackColor = _theme.Background;
        ForeColor = _theme.Foreground;
        _topPanel.BackColor = BlendColor(_theme.HeaderFooterBg, _theme.Background, 0.68d);
        _titleLabel.BackColor = _topPanel.BackColor;
        _titleLabel.ForeColor = _theme.Foreground;
        _filterBox.BackColor = BlendColor(_theme.LineNumberBg, _theme.Background, 0.72d);
        _filterBox.ForeColor = _theme.Foreground;
        _filterBox.BorderStyle = BorderStyle.FixedSingle;
        _kindFilterPanel.BackColor = _topPanel.BackColor;
        _sortByNameChip.FlatAppearance.MouseOverBackColor = BlendColor(_theme.SelectionBg, _theme.Background, 0.55d);
        _sortByNameChip.FlatAppearance.MouseDownBackColor = BlendColor(_theme.SelectionBg, _theme.Background, 0.72d);
        UpdateFilterChipVisual(_sortByNameChip, Color.FromArgb(96, 108, 124));
        foreach (KeyValuePair<string, CheckBox> pair in _kindChips)
        {
            CheckBox chip = pair.Value;
            chip.FlatAppearance.MouseOverBackColor = BlendColor(_theme.SelectionBg, _theme.Background, 0.55d);
            chip.FlatAppearance.MouseDownBackColor = BlendColor(_theme.SelectionBg, _theme.Background, 0.72d);
            UpdateFilterChipVisual(chip, GetKindAccentColor(pair.Key));
        }
        _tree.BackColor = _theme.Background;
        _tree.ForeColor = _theme.Foreground;
        _tree.LineColor = BlendColor(_theme.HexOffsetColor, _theme.Background, 0.42d);
        _statusLabel.BackColor = _theme.HeaderFooterBg;
        _statusLabel.ForeColor = _theme.HeaderFooterFg;
        Invalidate(true);
        _tree.Invalidate();
    }

    public void NotifyStructureSourceChanged()
    {
        // Only Structure mode reads folding data, so other modes ignore the notice.
        if (GetEffectiveMode() != SymbolListMode.Structure)
            return;

        // Stop then Start restarts the 250 ms countdown, so calls that follow each other closely
        // keep pushing the refresh back.
        _refreshDebounce.Stop();
        _refreshDebounce.Start();
    }

    public void RefreshNow()
    {
        // The task is discarded. RefreshInternalAsync catches extraction failures itself and
        // reports them in the status label.
        _ = RefreshInternalAsync();
    }

    private async Task RefreshInternalAsync()
    {
        // Drops any pending debounce and cancels the previous extraction before deciding what to
        // do, so at most one extraction is in flight.
        _refreshDebounce.Stop();
        CancelActiveRefresh();

        // Without a document or path, the entries, chips and tree are cleared; the order matters
        // because the chips are rebuilt from _allEntries.
        if (_document == null || string.IsNullOrEmpty(_filePath))
        {
            _activeMode = SymbolListMode.None;
            _allEntries.Clear();
            UpdateKindFilterState();
            ApplyFilter();
            SetStatus(Lang.T("Navigator.Status.NoFile"));
            return;
        }

        // Fields are copied to locals so the background lambda keeps this call's document,
        // extension and manager even if SetContext changes the fields mid-run.
        LargeFileDocument document = _document;
        string path = _filePath;
        FoldingManager? foldingManager = _foldingManager;
        string ext = Path.GetExtension(path).ToLowerInvariant();

        // SymbolExtractor.ResolveAutoMode chooses the mode from the lower-cased extension; None
        // means the type is unsupported.
        SymbolListMode mode = GetEffectiveMode(ext);
        _activeMode = mode;

        if (mode == SymbolListMode.None)
        {
            _allEntries.Clear();
            UpdateKindFilterState();
            ApplyFilter();
            SetStatus(Lang.T("Navigator.Status.Unsupported", ext));
            return;
        }

        // The stamp taken here is compared after the await to detect that a newer refresh has
        // started.
        int myGeneration = Interlocked.Increment(ref _refreshGeneration);
        CancellationTokenSource cts = new();
        CancellationToken token = cts.Token;
        _refreshCts = cts;
        SetStatus(Lang.T("Navigator.Status.Loading"));

        // Called on the UI thread before extraction, with the whole file size as the visible
        // range.
        if (mode == SymbolListMode.Structure && foldingManager != null)
            foldingManager.NotifyVisibleRange(document.FileSize);

        SymbolExtractResult result;
        try
        {
            // Extraction runs on the thread pool; the token lets the next refresh or Dispose
            // cancel it.
            result = await Task.Run(() =>
            {
                return mode == SymbolListMode.Structure
                    ? SymbolExtractor.ExtractStructure(document, ext, foldingManager, token)
                    : SymbolExtractor.ExtractFunctions(document, ext, token);
            });
        }
        catch (OperationCanceledException)
        {
            // Cancellation means a newer refresh or disposal owns the UI, so the status is left as
            // it is.
            return;
        }
        catch (Exception ex)
        {
            // The error is shown only while the control still exists and has a window handle.
            if (!IsDisposed && IsHandleCreated)
                SetStatus(Lang.T("Navigator.Status.Error", ex.Message));
            return;
        }

        // The await resumes on the UI thread. A changed generation means this result is stale, and
        // a disposed control must not be touched.
        if (myGeneration != _refreshGeneration || IsDisposed || !IsHandleCreated)
            return;

        // ToList makes a private copy that filtering can enumerate repeatedly.
        _allEntries = result.Entries.ToList();
        UpdateKindFilterState();
        ApplyFilter();

        // The count shown is of all entries, not of the filtered ones.
        if (result.IsTruncated)
            SetStatus(Lang.T("Navigator.Status.ReadyTruncated", _allEntries.Count));
        else
            SetStatus(Lang.T("Navigator.Status.Ready", _allEntries.Count));
    }

    /// <summary>
    /// Cancels and disposes the current source and always clears the field, even if Cancel throws;
    /// exceptions from Cancel are swallowed.
    /// </summary>
    private void CancelActiveRefresh()
    {
        try
        {
            _refreshCts?.Cancel();
        }
        catch
        {
        }
        finally
        {
            _refreshCts?.Dispose();
            _refreshCts = null;
        }
    }

    /// <summary>
    /// Without an argument the extension comes from _filePath; a null path gives an empty
    /// extension.
    /// </summary>
    private SymbolListMode GetEffectiveMode(string? extension = null)
    {
        string ext = extension ?? Path.GetExtension(_filePath ?? string.Empty).ToLowerInvariant();
        return SymbolExtractor.ResolveAutoMode(ext);
    }

    private void ApplyFilter()
    {
        // Filtering is a pipeline: kind chips first, then the trimmed text, then the optional
        // sort, then tree building.
        string filter = _filterBox.Text.Trim();
        List<SymbolEntry> filtered = string.IsNullOrEmpty(filter)
            ? _allEntries.Where(PassKindFilter).ToList()
            : _allEntries.Where(e => PassKindFilter(e) && IsEntryMatchFilter(e, filter)).ToList();
        IReadOnlyList<SymbolEntry> sorted = SortFilteredEntries(filtered);
        // Nesting is kept only when the list keeps source order; a text filter or A–Z sort
        // produces a flat list. For example, typing "run" lists every matching method at root
        // level even if it sits inside a class.
        bool preserveStructureDepth = string.IsNullOrEmpty(filter) && !_sortByNameChip.Checked;
        PopulateTree(sorted, preserveStructureDepth);
    }

    private IReadOnlyList<SymbolEntry> SortFilteredEntries(IReadOnlyList<SymbolEntry> entries)
    {
        // Returns the input untouched when sorting is off, so structure order survives.
        if (!_sortByNameChip.Checked || entries.Count <= 1)
            return entries;

        // Sorts case-insensitively by name, then signature, then line, treating a null name or
        // signature as empty, so overloads with the same name stay in a fixed order.
        return entries
            .OrderBy(e => e.Name ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            .ThenBy(e => e.Signature ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            .ThenBy(e => e.LineNumber)
            .ToList();
    }

    private static bool IsEntryMatchFilter(SymbolEntry entry, string filter)
    {
        // Checks name, signature, kind and finally the override badge; the first substring hit
        // wins, and an empty filter matches everything.
        if (string.IsNullOrEmpty(filter))
            return true;

        if (!string.IsNullOrEmpty(entry.Name) && entry.Name.Contains(filter, StringComparison.OrdinalIgnoreCase))
            return true;

        if (!string.IsNullOrWhiteSpace(entry.Signature) && entry.Signature.Contains(filter, StringComparison.OrdinalIgnoreCase))
            return true;

        if (!string.IsNullOrWhiteSpace(entry.Kind) && entry.Kind.Contains(filter, StringComparison.OrdinalIgnoreCase))
            return true;

        // Treat "Override" badge as a searchable pseudo-kind label for quick filtering.
        if (entry.IsOverride && "override".Contains(filter, StringComparison.OrdinalIgnoreCase))
            return true;

        return false;
    }

    private void UpdateKindFilterState()
    {
        RebuildKindFilterChips();

        // Filters and the sort toggle are hidden when no mode applies; the sort toggle is also
        // unchecked then, so a later file starts unsorted.
        bool hostSupportsFilters = _activeMode != SymbolListMode.None;
        bool hasKindChips = _kindChips.Count > 0;
        _sortByNameChip.Visible = hostSupportsFilters;
        _kindFilterPanel.Visible = hostSupportsFilters && (hasKindChips || _sortByNameChip.Visible);

        if (!hostSupportsFilters)
            _sortByNameChip.Checked = false;
    }

    private bool PassKindFilter(SymbolEntry entry)
    {
        // An entry passes when there are no chips, when it has no kind, or when its kind has no
        // chip. It is hidden only when its chip is unchecked.
        if (_kindChips.Count == 0 || string.IsNullOrWhiteSpace(entry.Kind))
            return true;

        string key = NormalizeKindKey(entry.Kind);
        return !_kindChips.TryGetValue(key, out CheckBox? chip) || chip.Checked;
    }

    private void RebuildKindFilterChips()
    {
        // Remembers each old chip's checked state by kind key, so a toggle survives a refresh.
        // Kinds that are new start checked.
        Dictionary<string, bool> previous = _kindChips.ToDictionary(kv => kv.Key, kv => kv.Value.Checked, StringComparer.OrdinalIgnoreCase);

        _kindCounts.Clear();
        foreach (SymbolEntry entry in _allEntries)
        {
            // Blank kinds are neither counted nor given a chip.
            if (string.IsNullOrWhiteSpace(entry.Kind))
                continue;

            string key = NormalizeKindKey(entry.Kind);
            if (key.Length == 0)
                continue;

            // Counts are keyed by trimmed kind, so "Class" and " class " add to the same
            // case-insensitive count.
            _kindCounts[key] = _kindCounts.TryGetValue(key, out int currentCount) ? currentCount + 1 : 1;
        }

        _suppressKindFilterEvents = true;
        try
        {
            // Layout is suspended while the old chips are removed and disposed and new ones are
            // added, to avoid relaying out the strip after each change.
            _kindFilterPanel.SuspendLayout();
            _kindFilterPanel.Controls.Clear();
            foreach (CheckBox oldChip in _kindChips.Values)
                oldChip.Dispose();
            _kindChips.Clear();

            // Chips are ordered by GetKindSortOrder, then alphabetically among kinds with equal
            // rank.
            IReadOnlyList<string> kinds = _kindCounts.Keys
                .OrderBy(GetKindSortOrder)
                .ThenBy(k => k, StringComparer.OrdinalIgnoreCase)
                .ToList();

            foreach (string kindKey in kinds)
            {
                CheckBox chip = new()
                {
                    Tag = kindKey,
                    Text = BuildKindChipText(kindKey),
                    Checked = previous.TryGetValue(kindKey, out bool isChecked) ? isChecked : true
                };

                // Width is the measured caption plus 16 px scaled, with a 52 px scaled minimum so
                // short captions keep a usable button.
                int chipWidth = Math.Max(DpiScale(52), TextRenderer.MeasureText(chip.Text, Font).Width + DpiScale(16));
                ConfigureFilterChip(chip, chip.Text, chipWidth);
                // Each lambda captures its own kindKey because a foreach variable is fresh on
                // every iteration.
                chip.CheckedChanged += (_, _) =>
                {
                    UpdateFilterChipVisual(chip, GetKindAccentColor(kindKey));
                    if (!_suppressKindFilterEvents)
                        ApplyFilter();
                };

                chip.ToolTip(this, BuildKindToolTipText(kindKey));
                UpdateFilterChipVisual(chip, GetKindAccentColor(kindKey));
                _kindChips[kindKey] = chip;
                _kindFilterPanel.Controls.Add(chip);
            }
            // Controls.Clear removed the sort chip without disposing it, since it is not in
            // _kindChips; it is re-added last so it always sits right of the kind chips.
            _kindFilterPanel.Controls.Add(_sortByNameChip);

            _kindFilterPanel.ResumeLayout();
        }
        finally
        {
            _suppressKindFilterEvents = false;
        }
    }

    private void PopulateTree(IReadOnlyList<SymbolEntry> entries, bool preserveDepth)
    {
        // Functions mode may add synthetic depths before the tree is built.
        IReadOnlyList<SymbolEntry> displayEntries = BuildDisplayEntries(entries, preserveDepth);

        // BeginUpdate stops repainting while nodes are replaced; EndUpdate in finally runs even on
        // the early returns.
        _tree.BeginUpdate();
        try
        {
            _tree.Nodes.Clear();

            if (displayEntries.Count == 0)
                return;

            // Without nesting, every entry becomes a root node in list order.
            if (!preserveDepth)
            {
                foreach (SymbolEntry entry in displayEntries)
                    _tree.Nodes.Add(CreateNode(entry));
                return;
            }

            // Keeps the latest node seen at each depth. An entry at depth d attaches to the node
            // at d−1, or becomes a root when there is none. For depths 0,1,2,1 as A,B,C,D: B goes
            // under A, C under B, and D under A; recording D at depth 1 removes C from depth 2.
            Dictionary<int, TreeNode?> depthParents = new();

            foreach (SymbolEntry entry in displayEntries)
            {
                TreeNode node = CreateNode(entry);

                if (entry.Depth > 0 && depthParents.TryGetValue(entry.Depth - 1, out TreeNode? parent) && parent != null)
                {
                    parent.Nodes.Add(node);
                }
                else
                {
                    _tree.Nodes.Add(node);
                }

                depthParents[entry.Depth] = node;

                // Deeper slots are cleared so a later shallower entry's children cannot attach to
                // a node from a closed branch.
                int[] deeper = depthParents.Keys.Where(k => k > entry.Depth).ToArray();
                foreach (int k in deeper)
                    depthParents.Remove(k);
            }

            // Functions mode opens every branch; Structure trees start collapsed.
            if (_activeMode == SymbolListMode.Functions)
                _tree.ExpandAll();
        }
        finally
        {
            _tree.EndUpdate();
        }
    }

    private IReadOnlyList<SymbolEntry> BuildDisplayEntries(IReadOnlyList<SymbolEntry> entries, bool preserveDepth)
    {
        // Depth is synthesized only for an unfiltered Functions list that arrived flat, contains
        // type kinds, and comes from one of the listed languages; otherwise the entries are
        // returned as they are.
        if (!preserveDepth || _activeMode != SymbolListMode.Functions || entries.Count == 0)
            return entries;

        bool hasDepth = entries.Any(e => e.Depth > 0);
        if (hasDepth)
            return entries;

        bool hasTypes = entries.Any(e => IsTypeKind(e.Kind));
        if (!hasTypes || !SupportsFunctionHierarchyHeuristic())
            return entries;

        List<SymbolEntry> result = new(entries.Count);
        // Stays true once any type is seen, so every later function-like entry is given depth 1
        // and, through PopulateTree, nests under the nearest preceding depth-0 entry. Example:
        // Class A, Function f, Class B, Constructor B gives A containing f, and B containing B.
        // Functions before the first type remain roots.
        bool insideType = false;

        foreach (SymbolEntry entry in entries)
        {
            if (IsTypeKind(entry.Kind))
            {
                insideType = true;
                // Entries are rebuilt rather than changed, with only Depth different.
                result.Add(new SymbolEntry(
                    entry.LineNumber,
                    entry.Offset,
                    entry.Name,
                    entry.Kind,
                    0,
                    entry.Signature,
                    entry.IsOverride));
                continue;
            }

            if (insideType && IsFunctionLikeKind(entry.Kind))
            {
                result.Add(new SymbolEntry(
                    entry.LineNumber,
                    entry.Offset,
                    entry.Name,
                    entry.Kind,
                    1,
                    entry.Signature,
                    entry.IsOverride));
                continue;
            }

            result.Add(new SymbolEntry(
                entry.LineNumber,
                entry.Offset,
                entry.Name,
                entry.Kind,
                0,
                entry.Signature,
                entry.IsOverride));
        }

        return result;
    }

    private bool SupportsFunctionHierarchyHeuristic()
    {
        string ext = Path.GetExtension(_filePath ?? string.Empty).ToLowerInvariant();
        // Compares the lower-cased extension, including its dot, against a fixed list.
        return ext is ".cs" or ".java" or ".kt" or ".swift" or ".ts" or ".js" or ".php" or ".go";
    }

    private static bool IsFunctionLikeKind(string? kind)
    {
        if (string.IsNullOrWhiteSpace(kind))
            return false;

        // Matches exact names case-insensitively without trimming, unlike IsTypeKind.
        return kind.Equals("Function", StringComparison.OrdinalIgnoreCase)
               || kind.Equals("FunctionDecl", StringComparison.OrdinalIgnoreCase)
               || kind.Equals("Constructor", StringComparison.OrdinalIgnoreCase)
               || kind.Equals("Destructor", StringComparison.OrdinalIgnoreCase)
               || kind.Equals("Operator", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsTypeKind(string? kind)
    {
        if (string.IsNullOrWhiteSpace(kind))
            return false;

        // Kind is trimmed before it is compared with the list of type-like names.
        string value = kind.Trim();
        return value.Equals("Type", StringComparison.OrdinalIgnoreCase)
               || value.Equals("Class", StringComparison.OrdinalIgnoreCase)
               || value.Equals("Struct", StringComparison.OrdinalIgnoreCase)
               || value.Equals("Interface", StringComparison.OrdinalIgnoreCase)
               || value.Equals("Record", StringComparison.OrdinalIgnoreCase)
               || value.Equals("Enum", StringComparison.OrdinalIgnoreCase)
               || value.Equals("Trait", StringComparison.OrdinalIgnoreCase)
               || value.Equals("Object", StringComparison.OrdinalIgnoreCase)
               || value.Equals("ObjectType", StringComparison.OrdinalIgnoreCase)
               || value.Equals("Namespace", StringComparison.OrdinalIgnoreCase)
               || value.Equals("Module", StringComparison.OrdinalIgnoreCase)
               || value.Equals("Protocol", StringComparison.OrdinalIgnoreCase)
               || value.Equals("Extension", StringComparison.OrdinalIgnoreCase)
               || value.Equals("TypeAlias", StringComparison.OrdinalIgnoreCase)
               || value.Equals("View", StringComparison.OrdinalIgnoreCase)
               || value.Equals("Table", StringComparison.OrdinalIgnoreCase)
               || value.Equals("Trigger", StringComparison.OrdinalIgnoreCase);
    }

    private static string NormalizeKindKey(string? kind)
    {
        // Null or whitespace becomes empty; anything else is only trimmed, and case is kept.
        if (string.IsNullOrWhiteSpace(kind))
            return string.Empty;

        return kind.Trim();
    }

    private static int GetKindSortOrder(string kindKey)
    {
        string key = NormalizeKindKey(kindKey);
        // Lower values come first: containers 0–1, types 2–11, callables 20–24, data 30–32,
        // database objects 40–42, and unknown kinds at 100. "objecttype" and "type" share rank 11,
        // so they order alphabetically.
        return key.ToLowerInvariant() switch
        {
            "namespace" => 0,
            "module" => 1,
            "class" => 2,
            "struct" => 3,
            "interface" => 4,
            "record" => 5,
            "enum" => 6,
            "trait" => 7,
            "protocol" => 8,
            "extension" => 9,
            "typealias" => 10,
            "objecttype" => 11,
            "type" => 11,
            "function" => 20,
            "functiondecl" => 21,
            "constructor" => 22,
            "destructor" => 23,
            "operator" => 24,
            "object" => 30,
            "array" => 31,
            "element" => 32,
            "view" => 40,
            "table" => 41,
            "trigger" => 42,
            _ => 100
        };
    }

    private string BuildKindChipText(string kindKey)
    {
        string key = NormalizeKindKey(kindKey);
        // Known kinds get a short caption. An unknown kind shows its first six characters, so
        // "Variable" with 3 entries becomes "Variab 3".
        string baseName = key.ToLowerInvariant() switch
        {
            "function" => "Fn",
            "functiondecl" => "Decl",
            "namespace" => "Ns",
            "module" => "Mod",
            "class" => "Class",
            "struct" => "Struct",
            "interface" => "If",
            "record" => "Rec",
            "enum" => "Enum",
            "trait" => "Trait",
            "protocol" => "Proto",
            "extension" => "Ext",
            "typealias" => "Alias",
            "constructor" => "Ctor",
            "destructor" => "Dtor",
            "operator" => "Op",
            "objecttype" => "ObjT",
            "object" => "Obj",
            "array" => "Arr",
            "element" => "Elem",
            "view" => "View",
            "table" => "Table",
            "trigger" => "Trig",
            _ => key.Length <= 6 ? key : key[..6]
        };

        int count = _kindCounts.TryGetValue(key, out int kindCount) ? kindCount : 0;
        // The count is appended only when it is above zero.
        return count > 0 ? $"{baseName} {count}" : baseName;
    }

    private string BuildKindToolTipText(string kindKey)
    {
        string key = NormalizeKindKey(kindKey);
        int count = _kindCounts.TryGetValue(key, out int kindCount) ? kindCount : 0;
        // The tooltip shows the full kind with its count, using a thousands separator, for example
        // "Function (1,204)".
        return count > 0 ? $"{key} ({count:N0})" : key;
    }

    private static Color GetKindAccentColor(string? kind)
    {
        // Accent colors are used for chip borders and text and for the kind label in rows. Unknown
        // kinds get the same gray as the sort chip.
        return NormalizeKindKey(kind).ToLowerInvariant() switch
        {
            "function" => Color.FromArgb(41, 126, 191),
            "functiondecl" => Color.FromArgb(38, 154, 141),
            "constructor" => Color.FromArgb(28, 146, 138),
            "destructor" => Color.FromArgb(173, 90, 46),
            "operator" => Color.FromArgb(118, 87, 176),
            "namespace" => Color.FromArgb(81, 101, 142),
            "module" => Color.FromArgb(91, 112, 156),
            "class" => Color.FromArgb(190, 116, 28),
            "struct" => Color.FromArgb(174, 104, 24),
            "interface" => Color.FromArgb(167, 96, 36),
            "record" => Color.FromArgb(184, 111, 33),
            "enum" => Color.FromArgb(163, 92, 29),
            "trait" => Color.FromArgb(171, 103, 36),
            "protocol" => Color.FromArgb(163, 100, 46),
            "extension" => Color.FromArgb(152, 86, 34),
            "typealias" => Color.FromArgb(169, 114, 44),
            "object" => Color.FromArgb(53, 156, 191),
            "objecttype" => Color.FromArgb(53, 156, 191),
            "array" => Color.FromArgb(72, 163, 92),
            "element" => Color.FromArgb(191, 93, 52),
            "view" => Color.FromArgb(89, 128, 186),
            "table" => Color.FromArgb(78, 145, 98),
            "trigger" => Color.FromArgb(168, 95, 61),
            _ => Color.FromArgb(96, 108, 124)
        };
    }

    private TreeNode CreateNode(SymbolEntry entry)
    {
        string iconKey = ResolveIconKey(entry.Kind);
        string display = BuildNodeDisplayText(entry);
        string baseName = BuildEntryDisplayName(entry);
        // The node text and tooltip place the localized override badge right after the name and
        // signature.
        string overrideSuffix = entry.IsOverride ? " " + Lang.T("Navigator.OverrideBadge") : string.Empty;
        TreeNode node = new(display)
        {
            Tag = entry,
            Text = display,
            ToolTipText = string.IsNullOrWhiteSpace(entry.Kind)
                ? $"{baseName}{overrideSuffix} (L{entry.LineNumber + 1:N0})"
                : $"{baseName}{overrideSuffix} [{entry.Kind}] (L{entry.LineNumber + 1:N0})",
            ImageKey = iconKey,
            SelectedImageKey = iconKey
        };

        return node;
    }

    private void JumpToSelected()
    {
        // Does nothing when no node is selected or the node is not a symbol.
        if (_tree.SelectedNode?.Tag is not SymbolEntry symbol)
            return;

        JumpRequested?.Invoke(this, (symbol.Offset, symbol.LineNumber));
    }

    private void SetStatus(string text)
    {
        _statusLabel.Text = text;
    }

    private void DrawTreeNode(DrawTreeNodeEventArgs e)
    {
        // Nodes that carry no SymbolEntry are drawn by the control itself.
        if (e.Node?.Tag is not SymbolEntry symbol)
        {
            e.DrawDefault = true;
            return;
        }

        bool selected = (e.State & TreeNodeStates.Selected) == TreeNodeStates.Selected;
        bool focused = (e.State & TreeNodeStates.Focused) == TreeNodeStates.Focused;
        // A selected row gets a solid background that is mostly the selection color blended over
        // the tree background.
        Color rowBackground = selected
            ? BlendColor(_theme.SelectionBg, _tree.BackColor, 0.82d)
            : _tree.BackColor;
        // Picks white on dark backgrounds, and otherwise the theme foreground, or black when that
        // foreground is very dark.
        Color selectedTextColor = GetReadableTextColor(rowBackground, _theme.Foreground);

        // The full row bounds are filled first so text drawn next covers no leftover pixels.
        using (SolidBrush backBrush = new(rowBackground))
            e.Graphics.FillRectangle(backBrush, e.Bounds);

        string name = symbol.Name ?? string.Empty;
        string signature = BuildEntryDisplaySignature(symbol.Signature);
        string overrideBadge = symbol.IsOverride ? Lang.T("Navigator.OverrideBadge") : string.Empty;
        string kind = string.IsNullOrWhiteSpace(symbol.Kind) ? string.Empty : "[" + symbol.Kind + "]";
        string line = $"(L{symbol.LineNumber + 1:N0})";

        Font font = _tree.Font;
        int rowPadding = DpiScale(6);
        int x = e.Bounds.Left;
        int h = e.Bounds.Height;

        // Each segment is measured without padding at the row height; at least 2 px is kept so
        // empty text still takes a little width.
        int nameWidth = System.Math.Max(2, TextRenderer.MeasureText(e.Graphics, name, font, new Size(int.MaxValue, h), TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix).Width);
        int signatureWidth = signature.Length == 0
            ? 0
            : System.Math.Max(2, TextRenderer.MeasureText(e.Graphics, signature, font, new Size(int.MaxValue, h), TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix).Width);
        int overrideWidth = overrideBadge.Length == 0
            ? 0
            : System.Math.Max(2, TextRenderer.MeasureText(e.Graphics, overrideBadge, font, new Size(int.MaxValue, h), TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix).Width);
        int kindWidth = kind.Length == 0
            ? 0
            : System.Math.Max(2, TextRenderer.MeasureText(e.Graphics, kind, font, new Size(int.MaxValue, h), TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix).Width);
        int lineWidth = System.Math.Max(2, TextRenderer.MeasureText(e.Graphics, line, font, new Size(int.MaxValue, h), TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix).Width);

        Rectangle nameRect = new(x, e.Bounds.Top, nameWidth, h);
        Color nameColor = selected ? selectedTextColor : _tree.ForeColor;
        TextRenderer.DrawText(
            e.Graphics,
            name,
            font,
            nameRect,
            nameColor,
            TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);

        // Name and signature are drawn touching, so "Run" and "(int x)" read as "Run(int x)".
        x += nameWidth;
        if (signatureWidth > 0)
        {
            Rectangle signatureRect = new(x, e.Bounds.Top, signatureWidth, h);
            Color signatureColor = selected
                ? selectedTextColor
                : BlendColor(_theme.HeaderFooterFg, _tree.ForeColor, 0.62d);
            TextRenderer.DrawText(
                e.Graphics,
                signature,
                font,
                signatureRect,
                signatureColor,
                TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
            x += signatureWidth;
        }

        // One scaled gap separates the name group from the badges that follow.
        x += rowPadding;

        if (overrideWidth > 0)
        {
            Rectangle overrideRect = new(x, e.Bounds.Top, overrideWidth, h);
            // The override badge is an orange-tinted foreground unless the row is selected.
            Color overrideColor = selected ? selectedTextColor : BlendColor(Color.FromArgb(186, 96, 43), _tree.ForeColor, 0.58d);
            TextRenderer.DrawText(
                e.Graphics,
                overrideBadge,
                font,
                overrideRect,
                overrideColor,
                TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
            x += overrideWidth + rowPadding;
        }

        if (kindWidth > 0)
        {
            Rectangle kindRect = new(x, e.Bounds.Top, kindWidth, h);
            // A selected row draws the kind label in the system highlight text color instead of
            // the readable color used elsewhere.
            Color kindColor = selected
                ? SystemColors.HighlightText
                : GetKindTextColor(symbol.Kind);
            TextRenderer.DrawText(
                e.Graphics,
                kind,
                font,
                kindRect,
                kindColor,
                TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
            x += kindWidth + rowPadding;
        }

        // The line label always comes last; x has already moved past any badge that was drawn.
        Rectangle lineRect = new(x, e.Bounds.Top, lineWidth, h);
        Color lineColor = selected
            ? selectedTextColor
            : BlendColor(_theme.LineNumberFg, _tree.ForeColor, 0.66d);
        TextRenderer.DrawText(
            e.Graphics,
            line,
            font,
            lineRect,
            lineColor,
            TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);

        // The focus rectangle is drawn last so it lies over all the text.
        if (focused)
            ControlPaint.DrawFocusRectangle(e.Graphics, e.Bounds, nameColor, rowBackground);
    }

    private static string BuildNodeDisplayText(SymbolEntry entry)
    {
        string name = BuildEntryDisplayName(entry);
        string overrideSuffix = entry.IsOverride ? " " + Lang.T("Navigator.OverrideBadge") : string.Empty;
        string line = $"(L{entry.LineNumber + 1:N0})";

        if (!string.IsNullOrWhiteSpace(entry.Kind))
            return $"{name}{overrideSuffix} [{entry.Kind}] {line}";

        return $"{name}{overrideSuffix} {line}";
    }

    private static string BuildEntryDisplayName(SymbolEntry entry)
    {
        // A null name becomes empty so the result is never null.
        string name = entry.Name ?? string.Empty;
        string signature = BuildEntryDisplaySignature(entry.Signature);
        return name + signature;
    }

    private static string BuildEntryDisplaySignature(string? signature)
    {
        // A blank signature contributes nothing.
        if (string.IsNullOrWhiteSpace(signature))
            return string.Empty;

        string value = signature.Trim();
        if (value.Length == 0)
            return string.Empty;

        // A signature that starts with "(" attaches directly to the name; any other signature gets
        // a leading space, so "Count" with "int" reads "Count int".
        return value.StartsWith("(", StringComparison.Ordinal) ? value : " " + value;
    }

    private Color GetKindTextColor(string? kind)
    {
        // A blank kind is drawn in a muted line-number tone; otherwise the kind accent is blended
        // toward the foreground.
        if (string.IsNullOrWhiteSpace(kind))
            return BlendColor(_theme.LineNumberFg, _theme.Foreground, 0.72d);

        Color accent = GetKindAccentColor(kind);
        return BlendColor(accent, _theme.Foreground, 0.68d);
    }

    private void ConfigureFilterChip(CheckBox chip, string text, int width)
    {
        // Button-style appearance makes the CheckBox look like a toggle chip whose pressed state
        // shows Checked.
        chip.Appearance = Appearance.Button;
        chip.AutoSize = false;
        chip.Width = width;
        chip.Height = DpiScale(24);
        chip.Text = text;
        chip.TextAlign = ContentAlignment.MiddleCenter;
        chip.FlatStyle = FlatStyle.Flat;
        chip.FlatAppearance.BorderSize = 1;
        // A right margin separates neighbouring chips in the strip.
        chip.Margin = new Padding(0, 0, DpiScale(6), 0);
        chip.Padding = new Padding(0);
        chip.Cursor = Cursors.Hand;
    }

    private void UpdateFilterChipVisual(CheckBox chip, Color accent)
    {
        // A checked chip has a selection-tinted background, accent-tinted text and an accent
        // border; an unchecked chip falls back to muted header and line-number tones.
        if (chip.Checked)
        {
            chip.BackColor = BlendColor(_theme.SelectionBg, _theme.Background, 0.74d);
            chip.ForeColor = BlendColor(accent, _theme.Foreground, 0.78d);
            chip.FlatAppearance.BorderColor = accent;
        }
        else
        {
            chip.BackColor = BlendColor(_theme.HeaderFooterBg, _theme.Background, 0.68d);
            chip.ForeColor = BlendColor(_theme.LineNumberFg, _theme.Foreground, 0.78d);
            chip.FlatAppearance.BorderColor = BlendColor(_theme.LineNumberFg, _theme.Background, 0.72d);
        }
    }

    private void BuildKindIcons()
    {
        // Clears both collections first so the image list and the map are built together from
        // scratch.
        _kindIcons.Images.Clear();
        _kindIconMap.Clear();

        // "node" is the fallback image that ResolveIconKey returns for unknown or blank kinds.
        AddKindIcon("node", "N", Color.FromArgb(116, 130, 149), Color.FromArgb(96, 110, 128));
        AddKindIcon("function", "F", Color.FromArgb(53, 122, 189), Color.FromArgb(35, 95, 158));
        AddKindIcon("functiondecl", "D", Color.FromArgb(46, 156, 144), Color.FromArgb(32, 127, 116));
        AddKindIcon("type", "T", Color.FromArgb(219, 137, 40), Color.FromArgb(191, 112, 20));
        AddKindIcon("namespace", "N", Color.FromArgb(88, 112, 166), Color.FromArgb(63, 87, 136));
        AddKindIcon("module", "M", Color.FromArgb(89, 126, 177), Color.FromArgb(62, 99, 147));
        AddKindIcon("constructor", "C", Color.FromArgb(48, 160, 145), Color.FromArgb(34, 130, 118));
        AddKindIcon("destructor", "X", Color.FromArgb(180, 94, 53), Color.FromArgb(146, 72, 39));
        AddKindIcon("operator", "O", Color.FromArgb(120, 90, 178), Color.FromArgb(95, 67, 146));
        AddKindIcon("object", "O", Color.FromArgb(53, 156, 191), Color.FromArgb(35, 128, 158));
        AddKindIcon("array", "A", Color.FromArgb(72, 163, 92), Color.FromArgb(54, 134, 72));
        AddKindIcon("element", "E", Color.FromArgb(191, 93, 52), Color.FromArgb(158, 71, 35));
        AddKindIcon("table", "T", Color.FromArgb(79, 145, 98), Color.FromArgb(58, 116, 75));
        AddKindIcon("view", "V", Color.FromArgb(87, 129, 184), Color.FromArgb(63, 102, 150));
        AddKindIcon("trigger", "R", Color.FromArgb(170, 96, 62), Color.FromArgb(141, 74, 47));

        // Each kind that has its own image maps to itself; the type-like kinds after this block
        // all share the "type" image.
        _kindIconMap["function"] = "function";
        _kindIconMap["functiondecl"] = "functiondecl";
        _kindIconMap["type"] = "type";
        _kindIconMap["namespace"] = "namespace";
        _kindIconMap["module"] = "module";
        _kindIconMap["constructor"] = "constructor";
        _kindIconMap["destructor"] = "destructor";
        _kindIconMap["operator"] = "operator";
        _kindIconMap["object"] = "object";
        _kindIconMap["array"] = "array";
        _kindIconMap["element"] = "element";
        _kindIconMap["table"] = "table";
        _kindIconMap["view"] = "view";
        _kindIconMap["trigger"] = "trigger";
        _kindIconMap["class"] = "type";
        _kindIconMap["interface"] = "type";
        _kindIconMap["enum"] = "type";
        _kindIconMap["record"] = "type";
        _kindIconMap["trait"] = "type";
        _kindIconMap["struct"] = "type";
        _kindIconMap["protocol"] = "type";
        _kindIconMap["extension"] = "type";
        _kindIconMap["typealias"] = "type";
        _kindIconMap["objecttype"] = "type";
    }

    private string ResolveIconKey(string? kind)
    {
        if (!string.IsNullOrWhiteSpace(kind))
        {
            // Spaces are removed before lookup, so "Function Decl" resolves to "functiondecl"
            // through the case-insensitive map.
            string normalized = kind.Replace(" ", string.Empty).Trim();
            if (_kindIconMap.TryGetValue(normalized, out string? key))
                return key;

            // Fallback: if no key-to-icon mapping, use the normalized kind name itself when available.
            if (_kindIcons.Images.ContainsKey(normalized.ToLowerInvariant()))
                return normalized.ToLowerInvariant();
        }

        return "node";
    }

    private void AddKindIcon(string key, string glyph, Color fill, Color border)
    {
        using Bitmap bitmap = CreateBadgeBitmap(
            _kindIcons.ImageSize.Width,
            _kindIcons.ImageSize.Height,
            glyph,
            fill,
            border);

        _kindIcons.Images.Add(key, (Bitmap)bitmap.Clone());
    }

    private static Bitmap CreateBadgeBitmap(int width, int height, string glyph, Color fill, Color border)
    {
        // The badge is inset 1 px from each edge, the corner radius is 24% of the width but at
        // least 3 px, and the glyph is bold at 45% of the width but at least 7 px. At 16 px this
        // gives a radius of 3.84 and a 7.2 px glyph.
        Bitmap bmp = new(width, height);
        using Graphics g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // A transparent clear keeps the corners outside the rounded shape see-through in the image
        // list.
        g.Clear(Color.Transparent);

        RectangleF r = new(1f, 1f, width - 2f, height - 2f);
        using GraphicsPath path = CreateRoundedRectPath(r, Math.Max(3f, width * 0.24f));
        using SolidBrush brush = new(fill);
        using Pen pen = new(border, 1f);
        g.FillPath(brush, path);
        g.DrawPath(pen, path);

        using Font font = new("Segoe UI", Math.Max(7f, width * 0.45f), FontStyle.Bold, GraphicsUnit.Pixel);
        using SolidBrush textBrush = new(Color.White);
        using StringFormat fmt = new()
        {
            Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Center
        };
        g.DrawString(glyph, font, textBrush, r, fmt);

        // The caller owns the returned bitmap and must dispose it.
        return bmp;
    }

    private static GraphicsPath CreateRoundedRectPath(RectangleF rect, float radius)
    {
        // Four quarter arcs of diameter 2×radius go clockwise from the top-left corner, and
        // CloseFigure adds the straight edges between them.
        float d = radius * 2f;
        GraphicsPath path = new();
        path.AddArc(rect.Left, rect.Top, d, d, 180f, 90f);
        path.AddArc(rect.Right - d, rect.Top, d, d, 270f, 90f);
        path.AddArc(rect.Right - d, rect.Bottom - d, d, d, 0f, 90f);
        path.AddArc(rect.Left, rect.Bottom - d, d, d, 90f, 90f);
        path.CloseFigure();
        return path;
    }

    private Bitmap CreateTopBadgeIcon()
    {
        // Builds a 14 px scaled badge with a ">" glyph; the caller owns the bitmap.
        return CreateBadgeBitmap(DpiScale(14), DpiScale(14), ">", Color.FromArgb(39, 131, 196), Color.FromArgb(26, 101, 153));
    }

    private static Color BlendColor(Color front, Color back, double frontRatio)
    {
        // The ratio is clamped to 0..1, each channel is mixed linearly and alpha is forced opaque.
        // Front (200,0,0) over back (0,0,100) at 0.75 gives (150,0,25).
        frontRatio = Math.Max(0d, Math.Min(1d, frontRatio));
        double backRatio = 1d - frontRatio;
        int r = (int)Math.Round((front.R * frontRatio) + (back.R * backRatio));
        int g = (int)Math.Round((front.G * frontRatio) + (back.G * backRatio));
        int b = (int)Math.Round((front.B * frontRatio) + (back.B * backRatio));
        return Color.FromArgb(255, r, g, b);
    }

    private static Color GetReadableTextColor(Color background, Color fallback)
    {
        // Uses weighted luma on a 0–255 scale; anything below 128 counts as dark. Pure blue, for
        // example, scores about 29 and gets white text.
        double brightness = (background.R * 0.299) + (background.G * 0.587) + (background.B * 0.114);
        bool darkBackground = brightness < 128;
        if (darkBackground)
            return Color.White;

        // On a light background the fallback is kept unless its HSL brightness is below 0.25, in
        // which case black is used.
        return fallback.GetBrightness() < 0.25 ? Color.Black : fallback;
    }

    private int DpiScale(int px)
    {
        // 96 DPI is the baseline, so at 144 DPI a 72 px value becomes 108.
        return (int)Math.Round(px * (this.DeviceDpi / 96f));
    }

    protected override void Dispose(bool disposing)
    {
        // Cancels any running extraction before disposing the timer and icon list; child controls
        // are disposed by the base class.
        if (disposing)
        {
            CancelActiveRefresh();
            _refreshDebounce.Dispose();
            _kindIcons.Dispose();
        }
        base.Dispose(disposing);
    }
}
