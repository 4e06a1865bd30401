using LargeFileViewer.Utils;

namespace LargeFileViewer.Dialogs;

/// <summary>
/// Modeless script console: one row per console entry with its time and level. A user close only
/// hides it, so entries appended meanwhile are still there when it is shown again.
/// </summary>
public sealed class ScriptOutputDialog : Form
{
    private readonly ListView _list = new()
    {
        Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false,
    };

    public ScriptOutputDialog()
    {
        AutoScaleMode = AutoScaleMode.Font;
        Text = Lang.T("ScriptOutput.Title");
        FormBorderStyle = FormBorderStyle.SizableToolWindow;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.Manual;
        float s = this.DeviceDpi / 96f;
        Size = new Size((int)(560 * s), (int)(300 * s));

        _list.Columns.Add(Lang.T("ScriptOutput.Time"), (int)(70 * s));
        _list.Columns.Add(Lang.T("ScriptOutput.Level"), (int)(60 * s));
        _list.Columns.Add(Lang.T("ScriptOutput.Message"), (int)(400 * s));

        var clear = new Button { Text = Lang.T("ScriptOutput.Clear") };
        DialogLayoutHelper.ConfigureButton(this, clear, DialogLayoutHelper.StandardButtonWidth);
        clear.Click += (_, _) => Clear();
        var close = new Button { Text = Lang.T("Common.Close") };
        DialogLayoutHelper.ConfigureButton(this, close, DialogLayoutHelper.StandardButtonWidth);
        close.Click += (_, _) => Hide();
        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Padding = new Padding(6),
        };
        buttons.Controls.Add(close);
        buttons.Controls.Add(clear);

        Controls.Add(_list);
        Controls.Add(buttons);
        FormClosing += (_, e) =>
        {
            if (e.CloseReason != CloseReason.UserClosing) return;
            e.Cancel = true;
            Hide();
        };
    }

    public void AppendEntry(ScriptConsole.LogEntry entry)
    {
        var item = new ListViewItem([entry.Time.ToString("HH:mm:ss"), entry.Level.ToString(), entry.Message])
        {
            ForeColor = entry.Level switch
            {
                ScriptConsole.LogLevel.Error => Color.Crimson,
                ScriptConsole.LogLevel.Warn => Color.DarkOrange,
                ScriptConsole.LogLevel.Trace => SystemColors.GrayText,
                _ => SystemColors.WindowText,
            },
        };
        _list.Items.Add(item);
        item.EnsureVisible();
    }

    public void Clear() => _list.Items.Clear();

    /// <summary>Places the window at the owner's lower right corner, kept on the owner's screen.</summary>
    public void PositionNearOwner(Form owner)
    {
        var area = Screen.FromControl(owner).WorkingArea;
        int x = Math.Min(owner.Right - Width - 16, area.Right - Width);
        int y = Math.Min(owner.Bottom - Height - 40, area.Bottom - Height);
        Location = new Point(Math.Max(area.Left, x), Math.Max(area.Top, y));
    }
}
