/*
 * Extension helpers for WinForms controls: tooltip text goes through one shared static ToolTip,
 * and the protected DoubleBuffered property is set through reflection.
 */
using System.Reflection;

namespace LargeFileViewer.Controls;

internal static class ControlExtensions
{
    public static void ToolTip(this Control ctrl, Control owner, string text)
    {
        _tip.SetToolTip(ctrl, text);
    }

    public static void DoubleBuffered(this Control ctrl, bool value)
    {
        var prop = typeof(Control).GetProperty("DoubleBuffered", BindingFlags.NonPublic | BindingFlags.Instance);
        prop?.SetValue(ctrl, value);
    }

    private static readonly ToolTip _tip = new();
}
