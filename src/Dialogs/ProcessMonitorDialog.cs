using LargeFileViewer.Controls;
using LargeFileViewer.Models;
using LargeFileViewer.Utils;

namespace LargeFileViewer.Dialogs;

/// <summary>
/// Modeless window with live CPU, memory and I/O graphs of this process, sampled once a second
/// while it is open.
/// </summary>
public class ProcessMonitorDialog : Form
{
    private readonly ProcessMetricsSampler _sampler = new();
    private readonly MetricGraphControl _graph;
    private readonly Label _detailsLabel;
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 1000 };

    public ProcessMonitorDialog()
    {
        AutoScaleMode = AutoScaleMode.Font;
        AutoScaleDimensions = new SizeF(7F, 15F);
        Text = Lang.T("ProcessMonitor.Title");
        Size = new Size(560, 460);
        MinimumSize = new Size(320, 240);
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = true;

        _graph = new MetricGraphControl { Dock = DockStyle.Fill };
        _detailsLabel = new Label
        {
            Dock = DockStyle.Bottom,
            Height = DialogLayoutHelper.Dpi(this, 24),
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(6, 0, 0, 0),
        };
        Controls.Add(_graph);
        Controls.Add(_detailsLabel);

        _timer.Tick += (_, _) => TakeSample();
        Shown += (_, _) =>
        {
            TakeSample();
            _timer.Start();
        };
        FormClosed += (_, _) =>
        {
            _timer.Dispose();
            _sampler.Dispose();
        };
    }

    public void ApplyTheme(ViewerTheme theme)
    {
        BackColor = theme.HeaderFooterBg;
        ForeColor = theme.HeaderFooterFg;
        // Only the frame around the panels follows the theme; the panels keep their own light
        // colours, which the graph's text is drawn for.
        _graph.BackColor = theme.Background;
    }

    private void TakeSample()
    {
        var s = _sampler.Sample();
        _graph.AddSample(s);
        _detailsLabel.Text = Lang.T("ProcessMonitor.Details", s.ThreadCount, s.HandleCount,
            $"{s.ManagedHeapBytes / 1024.0 / 1024.0:0.0}", $"{s.PrivateMemoryBytes / 1024.0 / 1024.0:0.0}");
    }
}
