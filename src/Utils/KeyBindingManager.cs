/*
 * Keeps the mapping from action names to key combinations: a fixed default table, a current table
 * that starts as its copy and can be overlaid from stored values or changed one action at a time,
 * and a reverse table from combination to action used to dispatch key presses. Every change to the
 * current table rebuilds the reverse table, so GetAction reflects the latest Load or SetKey.
 * Combinations are Keys values with modifier flags or'ed into the key code, the form FromKeyEvent
 * builds and KeyToString renders.
 */
using System.Windows.Forms;

namespace LargeFileViewer.Utils;

/// <summary>ショートカットキーの既定値・管理クラス</summary>
public static class KeyBindingManager
{
    /// <summary>既定のバインディング一覧</summary>
    public static readonly IReadOnlyDictionary<string, Keys> Defaults = new Dictionary<string, Keys>
    {
        ["FileOpen"]              = Keys.Control | Keys.O,
        ["FileOpenNewWindow"]     = Keys.Control | Keys.Shift | Keys.N,
        ["Close"]                 = Keys.Control | Keys.W,
        ["Reload"]                = Keys.F5,
        ["FileExit"]              = Keys.Alt | Keys.F4,
        ["FileInfo"]              = Keys.Alt | Keys.Enter,
        ["Print"]                 = Keys.Control | Keys.P,
        ["PrintPreview"]          = Keys.None,
        ["ResetSession"]          = Keys.None,
        ["FindDialog"]            = Keys.Control | Keys.F,
        ["FindNext"]              = Keys.F3,
        ["FindPrev"]              = Keys.Shift | Keys.F3,
        ["RangeSearch"]           = Keys.Control | Keys.Shift | Keys.F,
        ["GoToLine"]              = Keys.Control | Keys.G,
        ["GoToTimestamp"]         = Keys.Control | Keys.Shift | Keys.G,
        ["GoToOffset"]            = Keys.Control | Keys.Shift | Keys.O,
        ["MultiFileGrep"]         = Keys.None,
        ["Aggregate"]             = Keys.None,
        ["RegexExtract"]          = Keys.None,
        ["ToggleHex"]             = Keys.Control | Keys.H,
        ["ToggleWrap"]            = Keys.Control | Keys.Shift | Keys.W,
        ["ToggleFilter"]          = Keys.Control | Keys.F2,
        ["NavigatorPanel"]        = Keys.None,
        ["FoldToggle"]            = Keys.None,
        ["CollapseAll"]           = Keys.None,
        ["ExpandAll"]             = Keys.None,
        ["TailMode"]              = Keys.Control | Keys.T,
        ["ToggleLineNumbers"]     = Keys.None,
        ["ToggleHeader"]          = Keys.None,
        ["ToggleRuler"]           = Keys.None,
        ["ToggleFooter"]          = Keys.None,
        ["ToggleControlChars"]    = Keys.None,
        ["ToggleMinimap"]         = Keys.None,
        ["ToggleColumnView"]      = Keys.None,
        ["ToggleBookmark"]        = Keys.Control | Keys.Shift | Keys.B,
        ["NextBookmark"]          = Keys.F2,
        ["BookmarkList"]          = Keys.Control | Keys.Shift | Keys.F2,
        ["AddHighlight"]          = Keys.Control | Keys.Shift | Keys.H,
        ["FileHighlight"]         = Keys.None,
        ["ViMode"]                = Keys.Control | Keys.Shift | Keys.V,
        ["OpenExternalEditor"]    = Keys.Control | Keys.E,
        ["OpenSettings"]          = Keys.Control | Keys.Shift | Keys.S,
        ["LongLine"]              = Keys.None,
        ["EncError"]              = Keys.None,
        ["AiScript"]              = Keys.Control | Keys.Shift | Keys.A,
        ["AiQuestion"]            = Keys.Control | Keys.Shift | Keys.Q,
        ["AiHighlight"]           = Keys.None,
        ["NavBack"]               = Keys.Alt | Keys.Left,
        ["NavForward"]            = Keys.Alt | Keys.Right,
        ["AlwaysOnTop"]           = Keys.Control | Keys.Shift | Keys.T,
        ["TileH"]                 = Keys.None,
        ["TileV"]                 = Keys.None,
        ["WindowList"]            = Keys.None,
        ["ProcessMonitor"]        = Keys.None,
        ["ShortcutList"]          = Keys.None,
        ["ScrollUp"]              = Keys.Up,
        ["ScrollDown"]            = Keys.Down,
        ["PageUp"]                = Keys.PageUp,
        ["PageDown"]              = Keys.PageDown,
        ["GoToTop"]               = Keys.Control | Keys.Home,
        ["GoToBottom"]            = Keys.Control | Keys.End,
        ["CommandPalette"]        = Keys.Control | Keys.Shift | Keys.P,
        ["OpenRemote"]            = Keys.None,
        ["MacroRecord"]           = Keys.None,
        ["MacroManager"]          = Keys.None,
    };

    /// <summary>
    /// A separate copy of the defaults, so Load and SetKey never alter Defaults; actions that are
    /// not keys of Defaults can never be added.
    /// </summary>
    private static Dictionary<string, Keys> _current = Defaults.ToDictionary(kv => kv.Key, kv => kv.Value);
    /// <summary>
    /// Static field initializers run in textual order, so _current is already filled when this
    /// reverse table is built from it.
    /// </summary>
    private static Dictionary<Keys, string> _reverse = BuildReverse(_current);

    /// <summary>各操作の表示名を返す</summary>
    public static IReadOnlyDictionary<string, string> DisplayNames => new Dictionary<string, string>
    {
        ["FileOpen"]              = Lang.T("KeyAction.FileOpen"),
        ["FileOpenNewWindow"]     = Lang.T("KeyAction.FileOpenNewWindow"),
        ["Close"]                 = Lang.T("KeyAction.Close"),
        ["Reload"]                = Lang.T("KeyAction.Reload"),
        ["FileExit"]              = Lang.T("KeyAction.FileExit"),
        ["FileInfo"]              = Lang.T("KeyAction.FileInfo"),
        ["Print"]                 = Lang.T("KeyAction.Print"),
        ["PrintPreview"]          = Lang.T("KeyAction.PrintPreview"),
        ["ResetSession"]          = Lang.T("KeyAction.ResetSession"),
        ["FindDialog"]            = Lang.T("KeyAction.FindDialog"),
        ["FindNext"]              = Lang.T("KeyAction.FindNext"),
        ["FindPrev"]              = Lang.T("KeyAction.FindPrev"),
        ["RangeSearch"]           = Lang.T("KeyAction.RangeSearch"),
        ["GoToLine"]              = Lang.T("KeyAction.GoToLine"),
        ["GoToTimestamp"]         = Lang.T("KeyAction.GoToTimestamp"),
        ["GoToOffset"]            = Lang.T("KeyAction.GoToOffset"),
        ["MultiFileGrep"]         = Lang.T("KeyAction.MultiFileGrep"),
        ["Aggregate"]             = Lang.T("KeyAction.Aggregate"),
        ["RegexExtract"]          = Lang.T("KeyAction.RegexExtract"),
        ["ToggleHex"]             = Lang.T("KeyAction.ToggleHex"),
        ["ToggleWrap"]            = Lang.T("KeyAction.ToggleWrap"),
        ["ToggleFilter"]          = Lang.T("KeyAction.ToggleFilter"),
        ["NavigatorPanel"]        = Lang.T("KeyAction.NavigatorPanel"),
        ["FoldToggle"]            = Lang.T("KeyAction.FoldToggle"),
        ["CollapseAll"]           = Lang.T("KeyAction.CollapseAll"),
        ["ExpandAll"]             = Lang.T("KeyAction.ExpandAll"),
        ["TailMode"]              = Lang.T("KeyAction.TailMode"),
        ["ToggleLineNumbers"]     = Lang.T("KeyAction.ToggleLineNumbers"),
        ["ToggleHeader"]          = Lang.T("KeyAction.ToggleHeader"),
        ["ToggleRuler"]           = Lang.T("KeyAction.ToggleRuler"),
        ["ToggleFooter"]          = Lang.T("KeyAction.ToggleFooter"),
        ["ToggleControlChars"]    = Lang.T("KeyAction.ToggleControlChars"),
        ["ToggleMinimap"]         = Lang.T("KeyAction.ToggleMinimap"),
        ["ToggleColumnView"]      = Lang.T("KeyAction.ToggleColumnView"),
        ["ToggleBookmark"]        = Lang.T("KeyAction.ToggleBookmark"),
        ["NextBookmark"]          = Lang.T("KeyAction.NextBookmark"),
        ["BookmarkList"]          = Lang.T("KeyAction.BookmarkList"),
        ["AddHighlight"]          = Lang.T("KeyAction.AddHighlight"),
        ["FileHighlight"]         = Lang.T("KeyAction.FileHighlight"),
        ["ViMode"]                = Lang.T("KeyAction.ViMode"),
        ["OpenExternalEditor"]    = Lang.T("KeyAction.OpenExternalEditor"),
        ["OpenSettings"]          = Lang.T("KeyAction.OpenSettings"),
        ["LongLine"]              = Lang.T("KeyAction.LongLine"),
        ["EncError"]              = Lang.T("KeyAction.EncError"),
        ["AiScript"]              = Lang.T("KeyAction.AiScript"),
        ["AiQuestion"]            = Lang.T("KeyAction.AiQuestion"),
        ["AiHighlight"]           = Lang.T("KeyAction.AiHighlight"),
        ["NavBack"]               = Lang.T("KeyAction.NavBack"),
        ["NavForward"]            = Lang.T("KeyAction.NavForward"),
        ["AlwaysOnTop"]           = Lang.T("KeyAction.AlwaysOnTop"),
        ["TileH"]                 = Lang.T("KeyAction.TileH"),
        ["TileV"]                 = Lang.T("KeyAction.TileV"),
        ["WindowList"]            = Lang.T("KeyAction.WindowList"),
        ["ProcessMonitor"]        = Lang.T("KeyAction.ProcessMonitor"),
        ["ShortcutList"]          = Lang.T("KeyAction.ShortcutList"),
        ["ScrollUp"]              = Lang.T("KeyAction.ScrollUp"),
        ["ScrollDown"]            = Lang.T("KeyAction.ScrollDown"),
        ["PageUp"]                = Lang.T("KeyAction.PageUp"),
        ["PageDown"]              = Lang.T("KeyAction.PageDown"),
        ["GoToTop"]               = Lang.T("KeyAction.GoToTop"),
        ["GoToBottom"]            = Lang.T("KeyAction.GoToBottom"),
        ["CommandPalette"]        = Lang.T("KeyAction.CommandPalette"),
        ["OpenRemote"]            = Lang.T("KeyAction.OpenRemote"),
        ["MacroRecord"]           = Lang.T("KeyAction.MacroRecord"),
        ["MacroManager"]          = Lang.T("KeyAction.MacroManager"),
    };

    /// <summary>
    /// Resets every action to its default before applying stored values, so an action absent from
    /// stored reverts to its default instead of keeping an earlier setting. Stored names that are
    /// not known actions are skipped, and each integer is cast straight to Keys. Example: stored
    /// {"Reload": (int)Keys.F6, "Old": 1} binds Reload to F6 and ignores Old.
    /// </summary>
    public static void Load(Dictionary<string, int> stored)
    {
        _current = Defaults.ToDictionary(kv => kv.Key, kv => kv.Value);
        foreach (var kv in stored)
            if (_current.ContainsKey(kv.Key))
                _current[kv.Key] = (Keys)kv.Value;
        // Rebuilt once after all stored values are applied, so the reverse table matches the
        // overlaid bindings.
        _reverse = BuildReverse(_current);
    }

    /// <summary>
    /// Unknown actions read as Keys.None, the same as an action with no binding.
    /// </summary>
    public static Keys GetKey(string action)
        => _current.TryGetValue(action, out var k) ? k : Keys.None;

    /// <summary>ユーザー可視の名称を返す</summary>
    public static string GetActionName(string action)
        => DisplayNames.TryGetValue(action, out var n) ? n : action;

    /// <summary>
    /// Returns null for an unbound combination; Keys.None never maps to an action because
    /// BuildReverse leaves it out.
    /// </summary>
    public static string? GetAction(Keys keyCombo)
        => _reverse.TryGetValue(keyCombo, out var a) ? a : null;

    /// <summary>
    /// Binding a combination already used by another action leaves both in the current table, and
    /// GetAction then returns whichever of them BuildReverse wrote last.
    /// </summary>
    public static void SetKey(string action, Keys keyCombo)
    {
        // Unknown action names are ignored without error, so the set of actions stays that of
        // Defaults.
        if (!_current.ContainsKey(action)) return;
        _current[action] = keyCombo;
        _reverse = BuildReverse(_current);
    }

    /// <summary>
    /// Returns the live dictionary: a reference taken earlier sees SetKey changes, but not a later
    /// Load, which replaces the dictionary with a new one.
    /// </summary>
    public static IReadOnlyDictionary<string, Keys> Current => _current;

    /// <summary>
    /// When several actions share a combination, each later one in enumeration overwrites the
    /// earlier, so only one of them is returned by GetAction.
    /// </summary>
    private static Dictionary<Keys, string> BuildReverse(Dictionary<string, Keys> bindings)
    {
        var rev = new Dictionary<Keys, string>();
        // Unbound actions are left out, so the many Keys.None defaults do not compete for one
        // entry.
        foreach (var kv in bindings)
            if (kv.Value != Keys.None)
                rev[kv.Value] = kv.Key;
        return rev;
    }

    /// <summary>Keys を人間可読な文字列に変換</summary>
    public static string KeyToString(Keys keys)
    {
        // The unbound case uses localized text instead of a key name.
        if (keys == Keys.None) return Lang.T("KeyBinding.None");
        var parts = new List<string>();
        // Modifiers are always listed in the order Ctrl, Alt, Shift. Example: Keys.Control |
        // Keys.Shift | Keys.F becomes "Ctrl+Shift+F", and Keys.Alt | Keys.Left becomes "Alt+←".
        if ((keys & Keys.Control) != 0) parts.Add("Ctrl");
        if ((keys & Keys.Alt)     != 0) parts.Add("Alt");
        if ((keys & Keys.Shift)   != 0) parts.Add("Shift");
        // Masking with Keys.KeyCode removes the modifier bits, leaving only the key itself for the
        // name lookup.
        var keyOnly = keys & Keys.KeyCode;
        // Keys not listed fall back to the enum member name, so Keys.O shows as "O" and a digit
        // key as its enum name, such as "D1".
        string name = keyOnly switch
        {
            Keys.F1  => "F1",  Keys.F2  => "F2",  Keys.F3  => "F3",
            Keys.F4  => "F4",  Keys.F5  => "F5",  Keys.F6  => "F6",
            Keys.F7  => "F7",  Keys.F8  => "F8",  Keys.F9  => "F9",
            Keys.F10 => "F10", Keys.F11 => "F11", Keys.F12 => "F12",
            Keys.Home    => "Home",    Keys.End      => "End",
            Keys.PageUp  => "PageUp",  Keys.PageDown => "PageDown",
            Keys.Up      => "↑",       Keys.Down     => "↓",
            Keys.Left    => "←",       Keys.Right    => "→",
            Keys.Return  => "Enter",   Keys.Escape   => "Esc",
            Keys.Delete  => "Del",     Keys.Back     => "BS",
            Keys.Tab     => "Tab",     Keys.Space    => "Space",
            _            => keyOnly.ToString(),
        };
        // A modifier pressed alone still gets a key name: through FromKeyEvent, Ctrl by itself
        // becomes Keys.ControlKey | Keys.Control and shows as "Ctrl+ControlKey".
        parts.Add(name);
        // A key with no modifiers is shown alone, for example "F5".
        return string.Join("+", parts);
    }

    /// <summary>KeyEventArgsからKeys複合キーを構築する</summary>
    public static Keys FromKeyEvent(KeyEventArgs e)
    {
        // KeyCode carries no modifier bits, so they are or'ed back in from the event's flags to
        // give the same form as the stored bindings; Ctrl+O then yields Keys.Control | Keys.O,
        // which GetAction maps to FileOpen under the default bindings.
        var k = e.KeyCode;
        if (e.Control) k |= Keys.Control;
        if (e.Alt)     k |= Keys.Alt;
        if (e.Shift)   k |= Keys.Shift;
        return k;
    }
}
