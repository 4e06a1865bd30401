/*
 * Nested helpers for the main form: a list item that shows an encoding under a label looked up by
 * key, and a status-strip separator drawn as an etched groove.
 */
using System.Runtime.Versioning;
using LargeFileViewer.Core;
using LargeFileViewer.Diagnostics;
using LargeFileViewer.Dialogs;
using LargeFileViewer.Models;
using LargeFileViewer.Utils;
using Renci.SshNet;

namespace LargeFileViewer;

public partial class MainForm : Form
{
    /// <summary>
    /// Pairs an encoding with a label key; a list or combo box displays whatever ToString returns,
    /// so the item shows the result of Lang.T for that key.
    /// </summary>
    private sealed class EncodingItem
    {
        public readonly System.Text.Encoding Encoding;
        private readonly string _labelKey;
        public EncodingItem(System.Text.Encoding e, string labelKey) { Encoding = e; _labelKey = labelKey; }
        public override string ToString() => Lang.T(_labelKey);
    }

    private sealed class StatusGrooveSeparator : ToolStripSeparator
    {
        /// <summary>
        /// Replaces the default separator drawing with two 1-pixel vertical lines, dark just left
        /// of center and light at center, each inset 3 pixels top and bottom.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            var x = Width / 2;
            var top = 3;
            var bottom = Height - 3;
            using var dark = new Pen(SystemColors.ControlDark);
            using var light = new Pen(SystemColors.ControlLightLight);
            e.Graphics.DrawLine(dark, x - 1, top, x - 1, bottom);
            e.Graphics.DrawLine(light, x, top, x, bottom);
        }
    }
}
