/*
 * Turns a typed description into script code through an AI service, shows the code in an editable
 * box, and hands it to a shared script engine to run. Generation and the single automatic repair
 * attempt each build a new backend from the current settings and share one cancellation source, so
 * starting either cancels the other. The engine's completion event is subscribed for the dialog's
 * whole lifetime and filtered by a pending-run flag, because the same engine also reports scripts
 * started elsewhere. A user close only hides the form until AllowClose is called, and Dispose
 * removes the event handler.
 */
using System.Windows.Forms;
using LargeFileViewer.Models;
using LargeFileViewer.Services;
using LargeFileViewer.Utils;

namespace LargeFileViewer.Dialogs;

public sealed class AiScriptDialog : Form
{
    /// <summary>
    /// Replaced through UpdateSettings and read again at each generation and repair, so new
    /// settings apply to the next request without rebuilding the dialog.
    /// </summary>
    private AppSettings _settings;
    private readonly ScriptEngine _scriptEngine;
    /// <summary>
    /// Shared by generation and repair: the stop click cancels through it, and each new request
    /// cancels the previous source before replacing it.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// While false, a user close becomes Hide, so the description and code survive reopening.
    /// </summary>
    private bool _allowClose;
    /// <summary>
    /// Limits automatic repair to one attempt per failure chain; it is cleared on a successful run
    /// or when the repair could not be run.
    /// </summary>
    private bool _isRetrying;
    // Set while a run this dialog started is going; the shared engine also completes other scripts.
    private bool _ownRunPending;
    /// <summary>
    /// True while a generation request is awaited; it turns the generate button into a stop button.
    /// </summary>
    private bool _isGenerating;

    private readonly TextBox _descBox = new();
    private readonly TextBox _codeBox = new();
    private readonly Label _statusLbl = new();
    private readonly Button _btnGen = new();
    private readonly Button _btnRun = new();
    private readonly Button _btnCopy = new();
    private readonly Button _btnClose = new();
    /// <summary>
    /// The code that Run and Copy use. The code box's TextChanged handler copies the box text here,
    /// so manual edits count.
    /// </summary>
    private string _lastGeneratedCode = "";

    public AiScriptDialog(AppSettings settings, ScriptEngine scriptEngine)
    {
        _settings = settings;
        _scriptEngine = scriptEngine;
        AutoScaleMode = AutoScaleMode.Font;
        AutoScaleDimensions = new SizeF(7F, 15F);
        Text = Lang.T("AiScript.Title");
        StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.Sizable;
        MinimizeBox = false;
        ShowInTaskbar = false;
        BuildUI();

        // Sizes are given for 96 DPI and scaled when the form loads; at 144 DPI the scale is 1.5,
        // so the form becomes 780 by 720.
        Load += (_, _) => { float s = this.DeviceDpi / 96f; Width = (int)(520 * s); Height = (int)(480 * s); MinimumSize = new Size((int)(400 * s), (int)(380 * s)); };
        FormClosing += (_, e) =>
        {
            // Only user closes are intercepted; closes from shutdown or Windows still go through,
            // as does any close after AllowClose.
            if (!_allowClose && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
            }
        };

        // Removed again in Dispose so the engine stops calling into a disposed form.
        _scriptEngine.ScriptCompleted += OnScriptCompleted;
    }

    public void AllowClose() => _allowClose = true;

    public void UpdateSettings(AppSettings s) => _settings = s;

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _scriptEngine.ScriptCompleted -= OnScriptCompleted;
        }
        base.Dispose(disposing);
    }

    private void BuildUI()
    {
        // --- 説明入力 ---
        var descLabel = new Label
        {
            Text = Lang.T("AiScript.DescLabel"),
            AutoSize = true,
            Dock = DockStyle.Top,
            Padding = new Padding(0, 4, 0, 2),
        };
        _descBox.Multiline = true;
        _descBox.ScrollBars = ScrollBars.Vertical;
        _descBox.Height = 80;
        _descBox.Dock = DockStyle.Top;
        _descBox.PlaceholderText = Lang.T("AiScript.DescPlaceholder");
        // Ctrl+Enter goes through PerformClick, so it follows the same path as a click, including
        // acting as Stop while generating.
        _descBox.KeyDown += (_, e) =>
        {
            if (e.Control && e.KeyCode == Keys.Return)
            {
                e.Handled = true;
                _btnGen.PerformClick();
            }
        };

        _btnGen.Text = Lang.T("AiScript.Generate");
        _btnGen.Dock = DockStyle.Top;
        _btnGen.Height = 32;
        _btnGen.Margin = new Padding(0, 4, 0, 4);
        _btnGen.Click += OnGenerateClick;

        var descPanel = new Panel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(8, 4, 8, 0) };
        // Top-docked controls are laid out starting from the last one added, so they are added
        // bottom-up: the label ends on top, then the box, then the button.
        descPanel.Controls.Add(_btnGen);
        descPanel.Controls.Add(_descBox);
        descPanel.Controls.Add(descLabel);

        // --- コード表示 ---
        var codeLabel = new Label
        {
            Text = Lang.T("AiScript.CodeLabel"),
            AutoSize = true,
            Dock = DockStyle.Top,
            Padding = new Padding(0, 4, 0, 2),
        };
        _codeBox.Multiline = true;
        _codeBox.ScrollBars = ScrollBars.Both;
        _codeBox.WordWrap = false;
        _codeBox.ReadOnly = false;
        _codeBox.Dock = DockStyle.Fill;
        _codeBox.Font = new Font("Consolas", 9f);
        _codeBox.BackColor = Color.FromArgb(30, 30, 30);
        _codeBox.ForeColor = Color.FromArgb(220, 220, 220);
        // Every change, typed or set from code, is copied, so the box and _lastGeneratedCode stay
        // in step.
        _codeBox.TextChanged += (_, _) =>
        {
            _lastGeneratedCode = _codeBox.Text;
        };

        _statusLbl.AutoSize = true;
        _statusLbl.Dock = DockStyle.Bottom;
        _statusLbl.ForeColor = SystemColors.GrayText;
        _statusLbl.Padding = new Padding(0, 2, 0, 2);

        var codePanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8, 4, 8, 0) };
        // The Fill control is added before the edge-docked ones so they claim their edges first
        // and it takes only the space left.
        codePanel.Controls.Add(_codeBox);
        codePanel.Controls.Add(codeLabel);
        codePanel.Controls.Add(_statusLbl);

        // --- ボタン ---
        _btnRun.Text = Lang.T("AiScript.Run");
        // Run and Copy stay disabled until a generation yields non-empty code.
        _btnRun.Enabled = false;
        DialogLayoutHelper.ConfigureButton(this, _btnRun, DialogLayoutHelper.StandardButtonWidth);
        _btnRun.Click += OnRunClick;

        _btnCopy.Text = Lang.T("AiScript.Copy");
        _btnCopy.Enabled = false;
        DialogLayoutHelper.ConfigureButton(this, _btnCopy, DialogLayoutHelper.StandardButtonWidth);
        _btnCopy.Click += (_, _) =>
        {
            if (!string.IsNullOrEmpty(_lastGeneratedCode))
            {
                ClipboardHelper.SetText(_lastGeneratedCode);
            }
        };

        _btnClose.Text = Lang.T("Common.Close");
        DialogLayoutHelper.ConfigureButton(this, _btnClose, DialogLayoutHelper.StandardButtonWidth);
        _btnClose.Click += (_, _) => Hide();

        var buttonPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            Padding = new Padding(8, 6, 8, 8),
        };
        // With a right-to-left flow, Close, added first, sits at the right edge.
        buttonPanel.Controls.Add(_btnClose);
        buttonPanel.Controls.Add(_btnCopy);
        buttonPanel.Controls.Add(_btnRun);

        // codePanel fills the space left over after descPanel and buttonPanel, which are added
        // after it.
        Controls.Add(codePanel);
        Controls.Add(descPanel);
        Controls.Add(buttonPanel);
    }

    /// <summary>
    /// An async void event handler; failures of the request are caught below, so none reach the
    /// message loop.
    /// </summary>
    private async void OnGenerateClick(object? sender, EventArgs e)
    {
        // A click while a request is pending cancels the token; the awaiting call then ends in the
        // OperationCanceledException branch.
        if (_isGenerating)
        {
            _cts?.Cancel();
            return;
        }

        var desc = _descBox.Text.Trim();
        if (string.IsNullOrEmpty(desc)) return;

        // Cancels any repair request still in flight before the source is replaced.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        SetGenerating(true);
        SetStatus(Lang.T("AiScript.Generating"), Color.Gray);
        _btnRun.Enabled = false;
        _btnCopy.Enabled = false;
        // Through TextChanged this also clears _lastGeneratedCode, so a failed generation leaves
        // no stale code for Copy.
        _codeBox.Text = "";

        try
        {
            var backend = AiBackendFactory.CreateFromSettings(_settings);
            var aiService = new AiService(backend);
            var generated = await aiService.GenerateScriptAsync(desc, Lang.CurrentCode, _cts.Token);
            _lastGeneratedCode = generated;
            // Setting the box fires TextChanged, which replaces the value just stored with the CR
            // LF form shown in the box.
            _codeBox.Text = NormalizeCrLf(generated);
            _btnRun.Enabled = !string.IsNullOrEmpty(generated);
            _btnCopy.Enabled = !string.IsNullOrEmpty(generated);
            SetStatus(Lang.T("AiScript.Generated"), Color.Green);
        }
        catch (OperationCanceledException)
        {
            SetStatus(Lang.T("AiScript.Cancelled"), Color.Gray);
        }
        catch (Exception ex)
        {
            SetStatus(Lang.T("AiScript.GenError", ex.Message), Color.Crimson);
        }
        finally
        {
            // Runs on every path and restores the Generate label.
            SetGenerating(false);
        }
    }

    private void SetGenerating(bool generating)
    {
        _isGenerating = generating;
        _btnGen.Text = generating ? Lang.T("Filter.Stop") : Lang.T("AiScript.Generate");
        // The button stays enabled in both states so it can also be used to stop.
        _btnGen.Enabled = true;
    }

    private void OnRunClick(object? sender, EventArgs e)
    {
        if (string.IsNullOrEmpty(_lastGeneratedCode)) return;
        _btnRun.Enabled = false;
        SetStatus(Lang.T("AiScript.Running"), Color.Gray);
        // Marks the next completion as this dialog's, because the engine raises the event for
        // every script.
        _ownRunPending = true;
        // Not awaited; the outcome arrives through OnScriptCompleted.
        _scriptEngine.RunCodeAsync(_lastGeneratedCode, Lang.T("AiScript.ScriptName"));
    }

    private void OnScriptCompleted(object? sender, string? error)
    {
        // The work is marshalled with BeginInvoke; a disposed form or one without a window handle
        // ignores the event.
        if (IsDisposed || !IsHandleCreated) return;
        BeginInvoke(async () =>
        {
            // Completions of scripts not started here are ignored, and clearing the flag makes one
            // run get one response.
            if (!_ownRunPending) return;
            _ownRunPending = false;
            _btnRun.Enabled = !string.IsNullOrEmpty(_lastGeneratedCode);
            if (error == null)
            {
                _isRetrying = false;
                SetStatus(Lang.T("AiScript.RunOk"), Color.Green);
                return;
            }
            // Each error line becomes a comment line, so "a\nb" appears as "// a" and "// b" under
            // the separator. The box's TextChanged handler copies this text into
            // _lastGeneratedCode as well.
            _codeBox.AppendText(NormalizeCrLf("\n\n// --- エラー ---\n// " + error.Replace("\n", "\n// ")));
            // Only one repair per chain, and only when AI is enabled.
            if (!_isRetrying && _settings.AiEnabled)
            {
                _isRetrying = true;
                SetStatus(Lang.T("AiScript.Retrying"), Color.DarkOrange);
                _btnRun.Enabled = false;
                try
                {
                    _cts?.Cancel();
                    _cts = new CancellationTokenSource();
                    var backend = AiBackendFactory.CreateFromSettings(_settings);
                    var aiService = new AiService(backend);
                    // Awaited inside the BeginInvoke delegate, so it resumes on the UI thread.
                    var fixed_ = await aiService.FixScriptAsync(_lastGeneratedCode, error, Lang.CurrentCode, _cts.Token);
                    if (!string.IsNullOrWhiteSpace(fixed_))
                    {
                        _lastGeneratedCode = fixed_;
                        // The repaired run re-enters this handler with _isRetrying still true, so
                        // a second failure goes straight to the error status.
                        _codeBox.Text = NormalizeCrLf(fixed_);
                        SetStatus(Lang.T("AiScript.RetryRunning"), Color.Gray);
                        _ownRunPending = true;
                        _scriptEngine.RunCodeAsync(_lastGeneratedCode, Lang.T("AiScript.ScriptName"));
                        // Skips the error status; the status updates when the repaired run
                        // completes.
                        return;
                    }
                }
                catch (OperationCanceledException)
                {
                    // ユーザーキャンセルはエラー表示しない
                }
                catch (Exception ex)
                {
                    _codeBox.AppendText(NormalizeCrLf("\n// AI リトライ失敗: " + ex.Message));
                }
                // Reached when the repair came back blank, was cancelled, or threw; resetting lets
                // a later manual run be repaired again.
                _isRetrying = false;
            }
            SetStatus(Lang.T("AiScript.RunError", error), Color.Crimson);
            _btnRun.Enabled = !string.IsNullOrEmpty(_lastGeneratedCode);
        });
    }
    /// <summary>
    /// Collapsing to LF first keeps an existing CR LF from becoming CR CR LF; for example "a\rb\nc"
    /// becomes "a\r\nb\r\nc".
    /// </summary>
    private static string NormalizeCrLf(string s) => s.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "\r\n");

    private void SetStatus(string text, Color color)
    {
        _statusLbl.Text = text;
        _statusLbl.ForeColor = color;
    }
}
