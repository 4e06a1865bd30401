/*
 * Applies the user's key bindings to the menus and builds the toolbar and status bar.
 * ApplyKeyBindingsToMenus copies every binding into a map, then walks the whole menu tree and sets
 * a shortcut on each menu item whose string Tag matches a binding id. InitToolbarIcons sizes the
 * tool strip and gives icons to the button instances. ApplyToolbarLayout then clears the strip and
 * adds those same instances back in the order and visibility listed in settings, so it can be
 * called again to rebuild the layout. BuildStatusBar adds the status cells in a fixed
 * left-to-right order and makes the file path cell copy the path when clicked.
 */
using LargeFileViewer.Core;
using LargeFileViewer.Models;
using LargeFileViewer.Utils;
using System.Text;
namespace LargeFileViewer;
public partial class MainForm : Form
{
  private void ApplyKeyBindingsToMenus()
  {
    // Each id maps to the key from KeyBindingManager.GetKey, so the lookup during the walk runs
    // once per menu item instead of asking the manager again.
    var idToKeys = new Dictionary<string, Keys>();
    foreach (var id in KeyBindingManager.Current.Keys)
      idToKeys[id] = KeyBindingManager.GetKey(id);

    void Walk(ToolStripItemCollection items)
    {
      foreach (ToolStripItem item in items)
      {
        if (item is ToolStripMenuItem mi)
        {
          // An item whose Tag is not a string, or whose id has no binding, keeps its existing
          // ShortcutKeys, so this walk only sets shortcuts and never clears them.
          if (mi.Tag is string id && idToKeys.TryGetValue(id, out var key))
            mi.ShortcutKeys = key;
          // The walk recurses into every menu item's drop-down, tagged or not, so deeply nested
          // submenus are reached. Items that are not ToolStripMenuItem, such as separators, are
          // skipped along with anything under them.
          Walk(mi.DropDownItems);
        }
      }
    }
    Walk(_menuStrip.Items);
  }
  // ===== Toolbar icon initialization/switching =====
  private void InitToolbarIcons()
  {
    // The same size is passed to every icon helper below so that the images match the strip's
    // ImageScalingSize.
    int sz = GetToolbarIconSize();
    _toolStrip.ImageScalingSize = new Size(sz, sz);
    _toolStrip.AutoSize = true;
    // The search label gets its icon through its own helper, separate from the button path used
    // below.
    ApplySearchLabelIcon(_searchLabel, ToolbarItemType.Search, sz);
    // Common icon setup
    ApplyToolbarIcon(_openButton, ToolbarItemType.Open, sz, null);
    ApplyToolbarIcon(_findNextButton, ToolbarItemType.FindNext, sz, null);
    ApplyToolbarIcon(_gotoLineButton, ToolbarItemType.GoToLine, sz, null);
    ApplyToolbarIcon(_filterButton, ToolbarItemType.Filter, sz, null);
    ApplyToolbarIcon(_bmListButton, ToolbarItemType.BookmarkList, sz, null);
    ApplyToolbarIcon(_addHighlightButton, ToolbarItemType.Highlight, sz, null);
    ApplyToolbarIcon(_navigatorButton, ToolbarItemType.Navigator, sz, null);
    ApplyToolbarIcon(_aiQuestionButton, ToolbarItemType.AiQuestion, sz, null);
    ApplyToolbarIcon(_ctrlCharsButton, ToolbarItemType.ControlChars, sz, null);
    // The regex toggle has no ToolbarItemType of its own because it is added under the Search
    // entry, so its icon is looked up by name.
    ApplyNamedToolbarIcon(_regexToggleButton, "icon_regex", sz);
    ApplyToolbarIcon(_colViewButton, ToolbarItemType.ColumnView, sz, null);
    ApplyToolbarIcon(_hexToggleButton, ToolbarItemType.HexView, sz, null);
    ApplyToolbarIcon(_tailButton, ToolbarItemType.Tail, sz, null);
    ApplyToolbarIcon(_minimapButton, ToolbarItemType.Minimap, sz, null);
    ApplyToolbarIcon(_foldButton, ToolbarItemType.FoldToggle, sz, null);
    ApplyToolbarIcon(_wrapToggleButton, ToolbarItemType.WrapToggle, sz, null);
    ApplyToolbarIcon(_findDialogToolbarButton, ToolbarItemType.FindDialog, sz, null);
    ApplyToolbarIcon(_findPrevButton, ToolbarItemType.FindPrev, sz, null);
    ApplyToolbarIcon(_rangeSearchToolbarButton, ToolbarItemType.RangeSearch, sz, null);
    ApplyToolbarIcon(_gotoTimestampToolbarButton, ToolbarItemType.GoToTimestamp, sz, null);
    ApplyToolbarIcon(_navBackToolbarButton, ToolbarItemType.NavBack, sz, null);
    ApplyToolbarIcon(_navForwardToolbarButton, ToolbarItemType.NavForward, sz, null);
    ApplyToolbarIcon(_reloadToolbarButton, ToolbarItemType.Reload, sz, null);
    ApplyToolbarIcon(_printPreviewToolbarButton, ToolbarItemType.PrintPreview, sz, null);
    ApplyToolbarIcon(_fileInfoToolbarButton, ToolbarItemType.FileInfo, sz, null);
    ApplyToolbarIcon(_bmToggleToolbarButton, ToolbarItemType.BookmarkToggle, sz, null);
    ApplyToolbarIcon(_nextBmToolbarButton, ToolbarItemType.NextBookmark, sz, null);
    ApplyToolbarIcon(_multiGrepToolbarButton, ToolbarItemType.MultiFileGrep, sz, null);
    ApplyToolbarIcon(_aggregateToolbarButton, ToolbarItemType.Aggregate, sz, null);
    ApplyToolbarIcon(_regexExtractToolbarButton, ToolbarItemType.RegexExtract, sz, null);
    ApplyToolbarIcon(_fileHighlightToolbarButton, ToolbarItemType.FileHighlight, sz, null);
    ApplyToolbarIcon(_longLineToolbarButton, ToolbarItemType.LongLine, sz, null);
    ApplyToolbarIcon(_encErrorToolbarButton, ToolbarItemType.EncodingError, sz, null);
    ApplyToolbarIcon(_aiScriptToolbarButton, ToolbarItemType.AiScript, sz, null);
    ApplyToolbarIcon(_aiHighlightToolbarButton, ToolbarItemType.AiHighlight, sz, null);
    ApplyToolbarIcon(_extEditToolbarButton, ToolbarItemType.ExternalEditor, sz, null);
    ApplyToolbarIcon(_alwaysOnTopToolbarButton, ToolbarItemType.AlwaysOnTop, sz, null);
  }
  /// <summary>Build initial toolbar items from settings.</summary>
  private void BuildToolBar()
  {
    // Building the toolbar and re-applying the layout are the same operation, so a settings change
    // can call ApplyToolbarLayout directly.
    ApplyToolbarLayout();
  }
  /// <summary>Apply toolbar layout based on settings.</summary>
  public void ApplyToolbarLayout()
  {
    // Layout is suspended while all items are removed and added again, so the strip recalculates
    // its layout once at ResumeLayout instead of after every Add.
    _toolStrip.SuspendLayout();
    // Clear only detaches the items. The fields still hold the same button instances, with their
    // icons, handlers and checked state, and those are added back below. Only separators are new
    // objects on each pass.
    _toolStrip.Items.Clear();
    foreach (var item in _settings.ToolbarItems)
    {
      // Entries are added in the order of the settings list, which becomes the left-to-right order
      // on the strip. Entries marked not visible are left off.
      if (!item.Visible) continue;
      AddToolbarItem(item.Type);
    }
    _toolStrip.ResumeLayout();
  }
  private void AddToolbarItem(ToolbarItemType type)
  {
    // Some entries add several items. Search adds the label, text box and regex toggle. HexView
    // adds two buttons, WrapToggle adds four items and Encoding adds a label and a combo box. A
    // type with no case here adds nothing.
    switch (type)
    {
      case ToolbarItemType.Separator:
        // A new separator is created for every Separator entry, so a layout can contain any number
        // of them.
        _toolStrip.Items.Add(new ToolStripSeparator());
        break;
      case ToolbarItemType.Open:
        _toolStrip.Items.Add(_openButton);
        break;
      case ToolbarItemType.Reload:
        _toolStrip.Items.Add(_reloadToolbarButton);
        break;
      case ToolbarItemType.PrintPreview:
        _toolStrip.Items.Add(_printPreviewToolbarButton);
        break;
      case ToolbarItemType.FileInfo:
        _toolStrip.Items.Add(_fileInfoToolbarButton);
        break;
      case ToolbarItemType.Search:
        _toolStrip.Items.Add(_searchLabel);
        _toolStrip.Items.Add(_searchTextBox);
        _toolStrip.Items.Add(_regexToggleButton);
        break;
      case ToolbarItemType.FindDialog:
        _toolStrip.Items.Add(_findDialogToolbarButton);
        break;
      case ToolbarItemType.FindNext:
        _toolStrip.Items.Add(_findNextButton);
        break;
      case ToolbarItemType.FindPrev:
        _toolStrip.Items.Add(_findPrevButton);
        break;
      case ToolbarItemType.RangeSearch:
        _toolStrip.Items.Add(_rangeSearchToolbarButton);
        break;
      case ToolbarItemType.GoToLine:
        _toolStrip.Items.Add(_gotoLineButton);
        break;
      case ToolbarItemType.GoToTimestamp:
        _toolStrip.Items.Add(_gotoTimestampToolbarButton);
        break;
      case ToolbarItemType.NavBack:
        _toolStrip.Items.Add(_navBackToolbarButton);
        break;
      case ToolbarItemType.NavForward:
        _toolStrip.Items.Add(_navForwardToolbarButton);
        break;
      case ToolbarItemType.Filter:
        _toolStrip.Items.Add(_filterButton);
        break;
      case ToolbarItemType.MultiFileGrep:
        _toolStrip.Items.Add(_multiGrepToolbarButton);
        break;
      case ToolbarItemType.Aggregate:
        _toolStrip.Items.Add(_aggregateToolbarButton);
        break;
      case ToolbarItemType.RegexExtract:
        _toolStrip.Items.Add(_regexExtractToolbarButton);
        break;
      case ToolbarItemType.BookmarkList:
        _toolStrip.Items.Add(_bmListButton);
        break;
      case ToolbarItemType.BookmarkToggle:
        _toolStrip.Items.Add(_bmToggleToolbarButton);
        break;
      case ToolbarItemType.NextBookmark:
        _toolStrip.Items.Add(_nextBmToolbarButton);
        break;
      case ToolbarItemType.Navigator:
        _toolStrip.Items.Add(_navigatorButton);
        break;
      case ToolbarItemType.AiQuestion:
        _toolStrip.Items.Add(_aiQuestionButton);
        break;
      case ToolbarItemType.AiScript:
        _toolStrip.Items.Add(_aiScriptToolbarButton);
        break;
      case ToolbarItemType.AiHighlight:
        _toolStrip.Items.Add(_aiHighlightToolbarButton);
        break;
      case ToolbarItemType.Highlight:
        _toolStrip.Items.Add(_addHighlightButton);
        break;
      case ToolbarItemType.FileHighlight:
        _toolStrip.Items.Add(_fileHighlightToolbarButton);
        break;
      case ToolbarItemType.LongLine:
        _toolStrip.Items.Add(_longLineToolbarButton);
        break;
      case ToolbarItemType.EncodingError:
        _toolStrip.Items.Add(_encErrorToolbarButton);
        break;
      case ToolbarItemType.ColumnView:
        _toolStrip.Items.Add(_colViewButton);
        break;
      case ToolbarItemType.HexView:
        _toolStrip.Items.Add(_hexToggleButton);
        _toolStrip.Items.Add(_hexBytesButton);
        break;
      case ToolbarItemType.Tail:
        _toolStrip.Items.Add(_tailButton);
        break;
      case ToolbarItemType.ControlChars:
        _toolStrip.Items.Add(_ctrlCharsButton);
        break;
      case ToolbarItemType.Minimap:
        _toolStrip.Items.Add(_minimapButton);
        break;
      case ToolbarItemType.FoldToggle:
        _toolStrip.Items.Add(_foldButton);
        break;
      case ToolbarItemType.WrapToggle:
        _toolStrip.Items.Add(_wrapToggleButton);
        _toolStrip.Items.Add(_wrapWindowButton);
        _toolStrip.Items.Add(_wrapColumnButton);
        _toolStrip.Items.Add(_wrapColumnTextBox);
        break;
      case ToolbarItemType.ExternalEditor:
        _toolStrip.Items.Add(_extEditToolbarButton);
        break;
      case ToolbarItemType.AlwaysOnTop:
        _toolStrip.Items.Add(_alwaysOnTopToolbarButton);
        break;
      case ToolbarItemType.Encoding:
        _toolStrip.Items.Add(_encodingLabel);
        _toolStrip.Items.Add(_encodingComboBox);
        break;
    }
  }
  // ===== Status bar cell builder =====
  private void BuildStatusBar()
  {
    // FilePath cell: left-click copies path to clipboard (single click, not double)
    _fileStatusLabel.IsLink = true;
    // The tooltip tells the user that a single left click copies the path. The handler below
    // reacts to Click, not DoubleClick.
    _fileStatusLabel.ToolTipText = Lang.T("Status.FilePathCopyTooltip");
    _fileStatusLabel.Click += (_, _) =>
    {
      // If no document is open, the click does nothing.
      if (_document is null) return;
      ClipboardHelper.SetText(_document.FilePath);
      // The hit count cell is used as the feedback area. Two seconds later (Interval 2000 ms)
      // ResetSearchLabel puts back its normal text.
      _hitCountLabel.Text = Lang.T("Status.FilePathCopied");
      // Each click creates its own timer, which disposes itself on its first tick. Several quick
      // clicks therefore start several timers, and each one calls ResetSearchLabel once.
      var t = new System.Windows.Forms.Timer { Interval = 2000 };
      t.Tick += (_, _) => { ResetSearchLabel(); t.Dispose(); };
      t.Start();
    };
    // The groove separators start hidden, so they take no space in the strip until they are made
    // visible.
    _statusSepPos = new StatusGrooveSeparator { Visible = false };
    _statusSepEnc = new StatusGrooveSeparator { Visible = false };
    _statusSepLE = new StatusGrooveSeparator { Visible = false };
    _statusSepHit = new StatusGrooveSeparator { Visible = false };
    // The order of these Add calls is the left-to-right order of the status cells: the tail
    // indicators first, then the path, line, position, encoding and line ending cells, with the
    // hit count last.
    _statusStrip.Items.Add(_tailNewLinesLabel);
    _statusStrip.Items.Add(_tailReturnLabel);
    _statusStrip.Items.Add(_fileStatusLabel);
    _statusStrip.Items.Add(_lineStatusLabel);
    _statusStrip.Items.Add(_statusSepPos);
    _statusStrip.Items.Add(_positionLabel);
    _statusStrip.Items.Add(_statusSepEnc);
    _statusStrip.Items.Add(_encodingStatusLabel);
    _statusStrip.Items.Add(_statusSepLE);
    _statusStrip.Items.Add(_lineEndingLabel);
    _statusStrip.Items.Add(_binaryStatusLabel);
    _statusStrip.Items.Add(_foldingStatusLabel);
    _statusStrip.Items.Add(_statusSepHit);
    _statusStrip.Items.Add(_hitCountLabel);
  }
}
