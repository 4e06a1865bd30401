/*
 * Lists lines of a LargeFileDocument that are either longer than a byte threshold or contain
 * encoding errors, as chosen by ScanMode at construction. Loading the form starts StartScanAsync,
 * which runs the document's scan on a worker thread and reports percentage progress to the bar and
 * status label. It then fills the grid with one row per result, tagging each row with its byte
 * offset. Double-clicking a row raises JumpRequested with that offset for the owner to act on.
 * Closing the form cancels the shared CancellationTokenSource, and UI updates that follow the scan
 * check for cancellation or disposal first.
 */
using LargeFileViewer.Core;
using LargeFileViewer.Utils;

namespace LargeFileViewer.Dialogs;

/// <summary>
/// 長い行・エンコード異常行を一覧表示するダイアログ。
/// ファイル全体をバックグラウンドでスキャンし、見つかった行を
/// 一覧に表示する。ダブルクリックで
/// その行へ移動できる。
/// </summary>
public sealed class LongLineDialog : Form
{
    /// <summary>
    /// Selects both the grid's columns and which document scan runs.
    /// </summary>
    public enum ScanMode { LongLines, EncodingErrors }

    private readonly LargeFileDocument _document;
    private readonly ScanMode _mode;
    private readonly int _thresholdBytes;

    private readonly DataGridView _grid;
    private readonly ProgressBar _progress;
    private readonly Label _statusLabel;
    private readonly Button _btnClose;
    /// <summary>
    /// Created in StartScanAsync and cancelled by FormClosed; it is null until the form loads.
    /// </summary>
    private CancellationTokenSource? _cts;

    /// <summary>ジャンプ要求（バイトオフセット）。</summary>
    public event EventHandler<long>? JumpRequested;

    public LongLineDialog(LargeFileDocument document, ScanMode mode, int thresholdBytes = 1024)
    {
        _document = document;
        _mode = mode;
        _thresholdBytes = thresholdBytes;

        // The title shows the threshold in units of 1024 bytes using integer division. So 1024 and
        // 1536 both give 1, and anything under 1024 gives 0.
        Text = mode == ScanMode.LongLines
            ? Lang.T("LongLineDialog.TitleLong", thresholdBytes / 1024)
            : Lang.T("LongLineDialog.TitleEncError");
        AutoScaleMode = AutoScaleMode.Font;
        AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
        StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.Sizable;
        // 初期サイズ（DPI 変更後に実行されるよう Load で設定）
        Load += (_, _) =>
        {
            // Runs at Load so that DeviceDpi reflects the monitor the form opens on. At 144 DPI
            // the scale is 1.5, giving at least 1200x720 and a minimum size of 900x540.
            float scale = this.DeviceDpi / 96f;
            int minW = (int)(800f * scale);
            int minH = (int)(480f * scale);
            if (Width < minW) Width = minW;
            if (Height < minH) Height = minH;
            MinimumSize = new System.Drawing.Size((int)(600f * scale), (int)(360f * scale));
        };

        // グリッド準備
        _grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            BackgroundColor = SystemColors.Window,
            BorderStyle = BorderStyle.None,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize
        };
        // Row height follows the form's font plus 8 pixels of padding.
        _grid.RowTemplate.Height = Font.Height + 8;

        if (mode == ScanMode.LongLines)
        {
            _grid.Columns.Add(new DataGridViewTextBoxColumn
                { HeaderText = Lang.T("LongLineDialog.ColLineNum"), Name = "LineNum", FillWeight = 15 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn
                { HeaderText = Lang.T("LongLineDialog.ColByteLen"),   Name = "ByteLen", FillWeight = 15 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn
                { HeaderText = Lang.T("LongLineDialog.ColOffset"),    Name = "Offset", FillWeight = 20 });
        }
        else
        {
            _grid.Columns.Add(new DataGridViewTextBoxColumn
                { HeaderText = Lang.T("LongLineDialog.ColLineNum"), Name = "LineNum", FillWeight = 12 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn
                { HeaderText = Lang.T("LongLineDialog.ColErrType"),  Name = "ErrType", FillWeight = 20 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn
                { HeaderText = Lang.T("LongLineDialog.ColPreview"),       Name = "Preview", FillWeight = 68 });
        }

        _grid.CellDoubleClick += (_, e) =>
        {
            // Header cells report RowIndex -1, so double-clicks on them are ignored.
            if (e.RowIndex < 0 || e.RowIndex >= _grid.Rows.Count) return;
            var row = _grid.Rows[e.RowIndex];
            // Only rows filled by StartScanAsync carry a long offset in Tag; any other row raises
            // nothing.
            if (row.Tag is long offset)
                JumpRequested?.Invoke(this, offset);
        };

        // 行の交互背景色
        _grid.RowsAdded += (_, _) =>
        {
            // Recolours every row on each addition, alternating by row index parity.
            foreach (DataGridViewRow r in _grid.Rows)
                r.DefaultCellStyle.BackColor = r.Index % 2 == 0
                    ? SystemColors.Window
                    : System.Drawing.Color.FromArgb(245, 245, 252);
        };

        // ステータスラベル・プログレスバー
        _progress = new ProgressBar
        {
            Dock = DockStyle.Fill,
            Minimum = 0,
            Maximum = 100
        };
        _statusLabel = new Label
        {
            Text = Lang.T("LongLineDialog.Scanning"),
            AutoSize = false,
            Dock = DockStyle.Fill,
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft
        };

        _btnClose = new Button
        {
            Text = Lang.T("LongLineDialog.Close"),
            Anchor = AnchorStyles.Top | AnchorStyles.Right,
            DialogResult = DialogResult.Cancel
        };
        DialogLayoutHelper.ConfigureButton(this, _btnClose, minWidth: 75);

        _btnClose.Click += (_, _) => Close();

        // ボトムバー（ステータス + 閉じるボタン）
        var bottomTable = new TableLayoutPanel
        {
            Dock = DockStyle.Bottom,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 2,
            Padding = new Padding(8, 8, 8, 12)
        };
        bottomTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        bottomTable.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        bottomTable.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        bottomTable.Controls.Add(_statusLabel, 0, 0);
        bottomTable.Controls.Add(_btnClose,     1, 0);

        var progressPanel = new Panel
        {
            Dock  = DockStyle.Bottom,
            Height = 6
        };
        progressPanel.Controls.Add(_progress);

        // Docking lays out the last-added control first. So bottomTable takes the bottom edge, the
        // 6-pixel progress strip docks above it, and the grid fills what remains.
        Controls.Add(_grid);
        Controls.Add(progressPanel);
        Controls.Add(bottomTable);

        // Enter and Esc both trigger the close button.
        AcceptButton = _btnClose;
        CancelButton = _btnClose;

        // Cancelling here is what stops a running scan when the user closes the window early.
        FormClosed += (_, _) => _cts?.Cancel();

        // This is subscribed after the sizing Load handler, so the scan starts after the initial
        // size is applied.
        Load += (_, _) => StartScanAsync();
    }

    /// <summary>
    /// Declared async void because it is fired from Load. Exceptions from the scan are caught
    /// inside, so they do not reach the message loop.
    /// </summary>
    private async void StartScanAsync()
    {
        _cts = new CancellationTokenSource();
        var token = _cts.Token;

        // Progress<int> is created on the UI thread, so its callback runs there. It can still
        // arrive after the form has closed, hence the IsDisposed guard. Values above 100 are
        // clamped for the bar.
        var progressReporter = new Progress<int>(pct =>
        {
            if (IsDisposed) return;
            _progress.Value = Math.Min(pct, 100);
            _statusLabel.Text = Lang.T("LongLineDialog.ScanningProgress", pct);
        });

        try
        {
            if (_mode == ScanMode.LongLines)
            {
                // The scan runs on a thread-pool thread while the UI stays responsive; only the
                // finished result list comes back here.
                var results = await Task.Run(
                    () => _document.ScanLongLines(_thresholdBytes, progressReporter, token));

                // The form may have been closed during the await, so the grid is left untouched in
                // that case.
                if (token.IsCancellationRequested || IsDisposed) return;

                foreach (var (offset, lineIndex, byteLen) in results)
                {
                    // The line index is shown one-based with group separators, so index 41 becomes
                    // 42. The offset is shown in hex, so 4096 becomes 0x1000.
                    int rowIdx = _grid.Rows.Add(
                        $"{lineIndex + 1:N0}",
                        $"{byteLen:N0} bytes",
                        $"0x{offset:X}");
                    _grid.Rows[rowIdx].Tag = offset;
                }

                // An empty result gets its own message, which repeats the threshold in 1024-byte
                // units.
                _statusLabel.Text = results.Count == 0
                    ? Lang.T("LongLineDialog.NoLongLine", _thresholdBytes / 1024)
                    : $"{results.Count:N0} 行見つかりました（ダブルクリックでジャンプ）";
            }
            else
            {
                var results = await Task.Run(
                    () => _document.ScanEncodingErrors(progressReporter, token));

                if (token.IsCancellationRequested || IsDisposed) return;

                foreach (var (offset, lineIndex, preview, errType) in results)
                {
                    // Each row shows the one-based line number, the error type and a text preview,
                    // and keeps the offset in Tag for jumping.
                    int rowIdx = _grid.Rows.Add(
                        $"{lineIndex + 1:N0}",
                        errType,
                        preview);
                    _grid.Rows[rowIdx].Tag = offset;
                    _grid.Rows[rowIdx].DefaultCellStyle.BackColor =
                        System.Drawing.Color.FromArgb(255, 235, 235);
                }

                _statusLabel.Text = results.Count == 0
                    ? Lang.T("LongLineDialog.NoEncError")
                    : $"{results.Count:N0} 行に異常が見つかりました（ダブルクリックでジャンプ）";
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Scan failures are reported in the status label rather than in a message box.
            if (!IsDisposed)
                _statusLabel.Text = Lang.T("LongLineDialog.ScanError", ex.Message);
        }
        finally
        {
            // Also runs on the early returns and on cancellation, so the bar ends full whenever
            // the form still exists.
            if (!IsDisposed)
                _progress.Value = 100;
        }
    }
}
