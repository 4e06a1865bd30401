/*
 * A WinForms control that keeps a rolling list of process metric snapshots and paints four small
 * charts from it: CPU, memory, read rate and write rate. AddSample appends a sample, trims the
 * oldest ones past MaxSamples and invalidates, so OnPaint rebuilds every series from the list on
 * each paint. OnPaint picks either a stacked layout or a two-by-two grid, and DrawMetricRow draws
 * each panel's header, guides and a line placed by sample age within TimeWindowSeconds. Pixel
 * sizes pass through Scale so the layout follows the control's DPI.
 */
using System.Drawing.Drawing2D;
using System.Linq;
using LargeFileViewer.Utils;

namespace LargeFileViewer.Controls;

public sealed class MetricGraphControl : Control
{
    /// <summary>
    /// Kept oldest first; painting treats the last entry as the newest sample and the right edge of
    /// every chart.
    /// </summary>
    private readonly List<ProcessMetricsSnapshot> _samples = [];

    /// <summary>
    /// Once the list grows past this count, samples are dropped from the front.
    /// </summary>
    public int MaxSamples { get; set; } = 300;
    /// <summary>
    /// Width of each chart's time axis; samples older than this land left of the chart and are
    /// clipped away.
    /// </summary>
    public int TimeWindowSeconds { get; set; } = 60;

    public MetricGraphControl()
    {
        // Double buffering keeps repaints from flickering, and ResizeRedraw repaints everything on
        // resize because every size in the layout comes from Width and Height.
        DoubleBuffered = true;
        ResizeRedraw = true;
        MinimumSize = new Size(280, 140);
        BackColor = Color.FromArgb(250, 250, 250);
        ForeColor = Color.FromArgb(32, 32, 32);
        Font = SystemFonts.MessageBoxFont;
    }

    public void AddSample(ProcessMetricsSnapshot sample)
    {
        _samples.Add(sample);
        // Each RemoveAt(0) drops the oldest sample and shifts the rest down.
        while (_samples.Count > MaxSamples)
        {
            _samples.RemoveAt(0);
        }
        Invalidate();
    }

    public void ClearSamples()
    {
        _samples.Clear();
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);

        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        e.Graphics.Clear(BackColor);

        using var borderPen = new Pen(Color.FromArgb(210, 215, 222));
        var frame = ClientRectangle;
        frame.Inflate(-1, -1);
        e.Graphics.DrawRectangle(borderPen, frame);

        var padding = Scale(6);
        var gap = Scale(4);
        // One timestamp array is shared by all four series, so their x positions line up.
        var timestamps = _samples.Select(s => s.Timestamp).ToArray();
        // Byte counts become MB by dividing by 1024 twice. CPU uses a fixed top of 100, and the
        // others round their largest value up with NiceMax. DefaultIfEmpty(1) keeps Max from
        // throwing on an empty list, which gives a scale of 1.
        var rows = new[]
        {
            new MetricSeries("CPU", timestamps, _samples.Select(s => s.CpuPercent).ToArray(), 100, Color.FromArgb(0, 120, 212), value => $"{value:0.0}%"),
            new MetricSeries("Memory", timestamps, _samples.Select(s => s.WorkingSetBytes / 1024.0 / 1024.0).ToArray(), NiceMax(_samples.Select(s => s.WorkingSetBytes / 1024.0 / 1024.0).DefaultIfEmpty(1).Max()), Color.FromArgb(16, 137, 62), value => $"{value:0} MB"),
            new MetricSeries("Read", timestamps, _samples.Select(s => s.ReadBytesPerSecond / 1024.0 / 1024.0).ToArray(), NiceMax(_samples.Select(s => s.ReadBytesPerSecond / 1024.0 / 1024.0).DefaultIfEmpty(1).Max()), Color.FromArgb(192, 91, 0), value => $"{value:0.00} MB/s"),
            new MetricSeries("Write", timestamps, _samples.Select(s => s.WriteBytesPerSecond / 1024.0 / 1024.0).ToArray(), NiceMax(_samples.Select(s => s.WriteBytesPerSecond / 1024.0 / 1024.0).DefaultIfEmpty(1).Max()), Color.FromArgb(161, 77, 155), value => $"{value:0.00} MB/s")
        };

        if (UseGridLayout())
        {
            DrawMetricGrid(e.Graphics, padding, gap, rows);
            return;
        }

        // Rows split the height left after padding and gaps; at 96 DPI a height of 300 gives (300
        // - 12 - 12) / 4 = 69 px per row and a 16 px header.
        var rowHeight = Math.Max(1, (Height - padding * 2 - gap * (rows.Length - 1)) / rows.Length);
        var headerHeight = Math.Min(Scale(16), Math.Max(Scale(10), rowHeight / 2));

        for (var i = 0; i < rows.Length; i++)
        {
            var y = padding + i * (rowHeight + gap);
            // Stops before a row that would start inside the bottom padding on very short
            // controls.
            if (y >= Height - padding)
            {
                break;
            }

            var rect = new Rectangle(padding, y, Width - padding * 2, rowHeight);
            DrawMetricRow(e.Graphics, rect, headerHeight, rows[i]);
        }
    }

    private bool UseGridLayout()
    {
        // At 144 DPI or more, or when the height is under 210 px at 96 DPI, four stacked rows get
        // too short, so the panels go in a grid.
        return this.DeviceDpi >= 144 || Height < Scale(210);
    }

    private void DrawMetricGrid(Graphics g, int padding, int gap, MetricSeries[] rows)
    {
        var columnGap = Scale(5);
        var rowGap = Scale(5);
        // For example, a width of 400 at 96 DPI gives (400 - 12 - 5) / 2 = 191 px per column.
        var columnWidth = Math.Max(1, (Width - padding * 2 - columnGap) / 2);
        var rowHeight = Math.Max(1, (Height - padding * 2 - rowGap) / 2);
        var headerHeight = Math.Min(Scale(16), Math.Max(Scale(11), rowHeight / 3));

        for (var i = 0; i < rows.Length; i++)
        {
            var column = i % 2;
            var row = i / 2;
            var x = padding + column * (columnWidth + columnGap);
            var y = padding + row * (rowHeight + rowGap);
            // The right column and the bottom row take whatever space is left, so integer rounding
            // never leaves an empty strip at the edge.
            var width = column == 1 ? Math.Max(1, Width - padding - x) : columnWidth;
            var height = row == 1 ? Math.Max(1, Height - padding - y) : rowHeight;
            DrawMetricRow(g, new Rectangle(x, y, width, height), headerHeight, rows[i]);
        }
    }

    private void DrawMetricRow(Graphics g, Rectangle rect, int headerHeight, MetricSeries series)
    {
        using var panelBrush = new SolidBrush(Color.FromArgb(248, 250, 252));
        using var chartBrush = new SolidBrush(Color.White);
        using var panelPen = new Pen(Color.FromArgb(226, 232, 240));
        using var chartBorderPen = new Pen(Color.FromArgb(198, 206, 216));
        using var gridPen = new Pen(Color.FromArgb(218, 224, 232)) { DashStyle = DashStyle.Dash };
        using var textBrush = new SolidBrush(ForeColor);
        using var mutedTextBrush = new SolidBrush(Color.FromArgb(96, 108, 124));
        using var linePen = new Pen(series.Color, Math.Max(1.4f, Scale(2) / 1.5f));

        g.FillRectangle(panelBrush, rect);
        g.DrawRectangle(panelPen, rect);

        var latest = series.Values.Length == 0 ? 0 : series.Values[^1];
        var latestText = $"{series.Name}  {series.Format(latest)}";
        var scaleText = $"scale {series.Format(series.Max)}";
        var textTop = rect.Top + Scale(2);
        // The scale label gets at least 76 scaled px, or its measured width plus 4, but never more
        // than half the panel (or 56 px if that is larger).
        var scaleWidth = Math.Min(Math.Max(Scale(76), TextRenderer.MeasureText(scaleText, Font).Width + Scale(4)), Math.Max(Scale(56), rect.Width / 2));
        var latestRect = new Rectangle(rect.Left + Scale(8), textTop, Math.Max(1, rect.Width - scaleWidth - Scale(18)), Math.Max(Scale(14), headerHeight - Scale(2)));
        var scaleRect = new Rectangle(rect.Right - scaleWidth - Scale(8), textTop, scaleWidth, Math.Max(Scale(14), headerHeight - Scale(2)));
        TextRenderer.DrawText(g, latestText, Font, latestRect, ForeColor, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
        TextRenderer.DrawText(g, scaleText, Font, scaleRect, mutedTextBrush.Color, TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);

        var chart = new Rectangle(rect.Left + Scale(8), rect.Top + headerHeight, Math.Max(1, rect.Width - Scale(16)), Math.Max(1, rect.Height - headerHeight - Scale(7)));
        g.FillRectangle(chartBrush, chart);
        // Each border edge is drawn at Right - 1 and Bottom - 1 so it stays inside the filled
        // chart area.
        g.DrawLine(chartBorderPen, chart.Left, chart.Top, chart.Left, chart.Bottom - 1);
        g.DrawLine(chartBorderPen, chart.Right - 1, chart.Top, chart.Right - 1, chart.Bottom - 1);
        g.DrawLine(chartBorderPen, chart.Left, chart.Top, chart.Right - 1, chart.Top);
        g.DrawLine(chartBorderPen, chart.Left, chart.Bottom - 1, chart.Right - 1, chart.Bottom - 1);

        // With no samples the guides are placed against the current time.
        var newest = series.Timestamps.Length == 0 ? DateTime.UtcNow : series.Timestamps[^1];
        DrawRelativeTimeGuides(g, chart, gridPen, newest, TimeWindowSeconds);
        // Three horizontal lines mark the quarter heights of the value scale.
        for (var line = 1; line <= 3; line++)
        {
            var y = chart.Top + chart.Height * line / 4;
            g.DrawLine(panelPen, chart.Left, y, chart.Right, y);
        }

        if (series.Values.Length == 0)
        {
            g.DrawString("waiting...", Font, mutedTextBrush, chart.Left + Scale(6), chart.Top + Scale(5));
            return;
        }

        // The floor keeps ValueToY from dividing by zero when a series' top value is 0.
        var max = Math.Max(0.0001, series.Max);
        var count = series.Values.Length;
        // A single sample cannot make a line, so it is drawn as a dot at the right edge.
        if (count == 1)
        {
            var x = chart.Right - 1;
            var y = ValueToY(chart, series.Values[0], max);
            using var pointBrush = new SolidBrush(series.Color);
            g.FillEllipse(pointBrush, x - 2, y - 2, 4, 4);
            return;
        }

        var newestTimestamp = series.Timestamps[^1];
        var windowMilliseconds = Math.Max(1.0, TimeWindowSeconds * 1000.0);
        var points = new PointF[count];
        for (var i = 0; i < count; i++)
        {
            var age = (newestTimestamp - series.Timestamps[i]).TotalMilliseconds;
            // The newest sample sits at the right edge and one a full window old at the left; with
            // a 60 s window and a 201 px chart, a 30 s old sample lands 100 px left of the right
            // edge.
            var x = chart.Right - 1 - (float)(age / windowMilliseconds) * Math.Max(1, chart.Width - 1);
            var y = ValueToY(chart, series.Values[i], max);
            points[i] = new PointF(x, y);
        }

        // Clipping hides the segments of samples older than the window, and Restore brings back
        // the previous clip for the next panel.
        var state = g.Save();
        g.SetClip(chart);
        g.DrawLines(linePen, points);
        g.Restore(state);
    }

    private static float ValueToY(Rectangle chart, double value, double max)
    {
        // Values above the top of the scale are pinned to the top of the chart.
        var normalized = Math.Clamp(value / max, 0, 1);
        return chart.Bottom - 1 - (float)(normalized * Math.Max(1, chart.Height - 1));
    }

    private static double NiceMax(double value)
    {
        if (value <= 1)
        {
            return 1;
        }

        // Rounds up to 2, 5 or 10 times a power of ten: 37 gives power 10 and ratio 3.7, which
        // becomes 5 and so 50, while 250 becomes 500.
        var power = Math.Pow(10, Math.Floor(Math.Log10(value)));
        var normalized = value / power;
        var nice = normalized <= 2 ? 2 : normalized <= 5 ? 5 : 10;
        return nice * power;
    }

    private static void DrawRelativeTimeGuides(Graphics g, Rectangle chart, Pen pen, DateTime newest, double timeWindowSeconds)
    {
        var window = Math.Max(1, timeWindowSeconds);
        // Converts the newest time to Unix seconds; times that are not UTC go through
        // ToUniversalTime first.
        var newestUtc = new DateTimeOffset(newest.Kind == DateTimeKind.Utc ? newest : newest.ToUniversalTime()).ToUnixTimeSeconds();
        // Guides fall on wall-clock multiples of 10 seconds, so a newest time of 1005 puts the
        // first guide at 1000, 5 seconds old, and the guides drift left as time passes.
        var firstGuideUtc = newestUtc - (newestUtc % 10);
        for (var guideUtc = firstGuideUtc; ; guideUtc -= 10)
        {
            double age = newestUtc - guideUtc;
            if (age > window)
            {
                break;
            }

            var x = chart.Right - 1 - (float)(age / window * Math.Max(1, chart.Width - 1));
            // Guides that would land on the chart's left or right border are skipped.
            if (x <= chart.Left || x >= chart.Right - 1)
            {
                continue;
            }

            g.DrawLine(pen, x, chart.Top, x, chart.Bottom);
        }
    }

    private int Scale(int value)
    {
        // 96 DPI is the base, so at 144 DPI Scale(6) returns 9.
        return (int)Math.Round(value * this.DeviceDpi / 96.0);
    }

    /// <summary>
    /// Max is the top of the value axis, and Format turns a value into the header and scale text.
    /// </summary>
    private sealed record MetricSeries(
        string Name,
        DateTime[] Timestamps,
        double[] Values,
        double Max,
        Color Color,
        Func<double, string> Format);
}
