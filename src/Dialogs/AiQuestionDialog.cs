/*
 * A chat window that sends text from the context box, plus a question or a fixed summarize or
 * error-analysis request, to an AI backend and streams the reply into a read-only rich text box.
 * Every request goes through SendStreamingAsync, which builds a backend from the current settings
 * and passes the stored conversation history. Incoming tokens are buffered, and a 50 ms timer
 * flushes them into the answer box. On success it appends the user/assistant pair to the history.
 * Line references found in a finished answer enable a jump button that hands a line number back to
 * the host through JumpToLineCallback. A user close only hides the window until AllowClose is
 * called, so the instance and its history persist between uses.
 */
using System.Drawing;
using System.Text;
using System.Text.RegularExpressions;
using LargeFileViewer.Models;
using LargeFileViewer.Services;

namespace LargeFileViewer.Dialogs;

public sealed class AiQuestionDialog : Form
{
    /// <summary>
    /// Replaced by UpdateSettings and read again at the start of each request, so a change takes
    /// effect on the next send without rebuilding the dialog.
    /// </summary>
    private AppSettings _settings;
    /// <summary>
    /// One source per request; starting a new request cancels the previous one, and the busy-state
    /// buttons cancel the current one.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Until AllowClose sets this, a user-initiated close is turned into Hide so the conversation
    /// survives.
    /// </summary>
    private bool _allowClose;
    /// <summary>
    /// While true, the Send, Summarize and Error handlers cancel the running request instead of
    /// starting another.
    /// </summary>
    private bool _isBusy;
    /// <summary>
    /// Supplied by the host; while it is null the jump button stays disabled even when line numbers
    /// were found.
    /// </summary>
    public Action<long>? JumpToLineCallback { get; set; }

    private readonly TextBox _contextBox = new();
    private readonly TextBox _questionBox = new();
    private readonly RichTextBox _answerBox = new();
    private readonly Button _btnSend = new();
    private readonly Button _btnSummarize = new();
    private readonly Button _btnError = new();
    private readonly Button _btnRefresh = new();
    private readonly Button _btnClear = new();
    private readonly Button _btnJump = new();
    private readonly Button _btnClose = new();
    private readonly Label _statusLbl = new();

    /// <summary>
    /// Replaced after every successful answer and emptied by Clear; the jump button and its menu
    /// read from it.
    /// </summary>
    private List<long> _foundLineNumbers = [];

    // バッチ描画用：50ms ごとにまとめて append する
    private readonly StringBuilder _pendingTokens = new();
    /// <summary>
    /// A WinForms timer ticks on the UI thread, so FlushPendingTokens can write to the answer box
    /// directly.
    /// </summary>
    private readonly System.Windows.Forms.Timer _flushTimer = new() { Interval = 50 };

    // 会話履歴
    private readonly List<ChatMessage> _history = [];

    public AiQuestionDialog(AppSettings settings)
    {
        _settings = settings;
        AutoScaleMode = AutoScaleMode.Font;
        AutoScaleDimensions = new SizeF(7F, 15F);
        Text = Utils.Lang.T("AiQuestion.Title");
        StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.Sizable;
        MinimizeBox = false;
        ShowInTaskbar = false;

        BuildUI();

        // Sizing waits for Load so DeviceDpi reflects the actual monitor, e.g. at 144 DPI the
        // scale is 1.5 and the window opens at 810 x 840.
        Load += (_, _) =>
        {
            var scale = this.DeviceDpi / 96f;
            Width = (int)(540 * scale);
            Height = (int)(560 * scale);
            MinimumSize = new Size((int)(380 * scale), (int)(400 * scale));
        };

        // Only UserClosing is intercepted; other close reasons, such as application shutdown,
        // close the form normally.
        FormClosing += (_, e) =>
        {
            if (!_allowClose && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
            }
        };

        // KeyPreview lets the form see Escape even while a text box has focus.
        KeyPreview = true;
        KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Escape)
            {
                e.Handled = true;
                Hide();
            }
        };

        _flushTimer.Tick += (_, _) => FlushPendingTokens();
    }

    /// <summary>
    /// The host must call this before closing the form, otherwise its Close request is also turned
    /// into Hide.
    /// </summary>
    public void AllowClose()
    {
        _allowClose = true;
    }

    public void UpdateSettings(AppSettings s) => _settings = s;

    /// <summary>
    /// A null or whitespace-only context keeps whatever the context box already holds, so reopening
    /// does not wipe a manually edited context.
    /// </summary>
    public void ActivateWithContext(string? context)
    {
        if (!string.IsNullOrWhiteSpace(context))
            _contextBox.Text = context;
        Show();
        Activate();
        _questionBox.Focus();
        _questionBox.SelectAll();
    }

    public void SetContext(string context) => _contextBox.Text = context;

    /// <summary>
    /// Scales a 96-DPI pixel value to the current DPI, e.g. 80 at 120 DPI gives 100.
    /// </summary>
    private int Dpi(int value) => (int)Math.Round(value * (this.DeviceDpi / 96f));

    private void ConfigureButton(Button button, int minWidth = 75)
    {
        Utils.DialogLayoutHelper.ConfigureButton(this, button, minWidth);
    }

    private void BuildUI()
    {
        // --- ヘッダー部分（コンテキスト・質問・ボタン）を Panel に ---
        _btnRefresh.Text = Utils.Lang.T("AiQuestion.Refresh");
        ConfigureButton(_btnRefresh, 64);
        _btnRefresh.Dock = DockStyle.Right;

        // The row is at least 32 scaled pixels, or taller if the Refresh button needs it, with 2
        // extra pixels.
        var contextTopPanel = new Panel
        {
            Dock = DockStyle.Top,
            Height = Math.Max(Dpi(32), _btnRefresh.PreferredSize.Height + Dpi(2))
        };
        // The label fills whatever width the right-docked Refresh button leaves, because the
        // later-added button claims its edge first.
        contextTopPanel.Controls.Add(new Label
        {
            Text = Utils.Lang.T("AiQuestion.ContextLabel"),
            AutoSize = true,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft
        });
        contextTopPanel.Controls.Add(_btnRefresh);

        _contextBox.Multiline = true;
        _contextBox.ScrollBars = ScrollBars.Vertical;
        _contextBox.Height = Dpi(80);
        _contextBox.Dock = DockStyle.Top;
        _contextBox.Font = new Font("Consolas", 9F);
        _contextBox.BackColor = Color.FromArgb(245, 245, 245);
        _contextBox.PlaceholderText = Utils.Lang.T("AiQuestion.ContextPlaceholder");

        var questionLabel = new Label
        {
            Text = Utils.Lang.T("AiQuestion.QuestionLabel"),
            AutoSize = true,
            Dock = DockStyle.Top,
            Padding = new Padding(0, 6, 0, 2)
        };

        _questionBox.Multiline = true;
        _questionBox.ScrollBars = ScrollBars.Vertical;
        _questionBox.Height = Dpi(56);
        _questionBox.Dock = DockStyle.Top;
        _questionBox.PlaceholderText = Utils.Lang.T("AiQuestion.QuestionPlaceholder");
        // Ctrl+Enter goes through PerformClick, so it follows the same busy check as clicking
        // Send, including cancelling a running request.
        _questionBox.KeyDown += (_, e) =>
        {
            if (e.Control && e.KeyCode == Keys.Enter)
            {
                e.Handled = true;
                _btnSend.PerformClick();
            }
        };

        _btnSend.Text = Utils.Lang.T("AiQuestion.Send");
        ConfigureButton(_btnSend, 84);
        _btnSend.Margin = new Padding(0, 4, 4, 4);
        _btnSend.Click += OnSendClick;

        _btnSummarize.Text = Utils.Lang.T("AiQuestion.Summarize");
        ConfigureButton(_btnSummarize, 70);
        _btnSummarize.Margin = new Padding(0, 4, 4, 4);
        _btnSummarize.Click += OnSummarizeClick;

        _btnError.Text = Utils.Lang.T("AiQuestion.AnalyzeError");
        ConfigureButton(_btnError, 88);
        _btnError.Margin = new Padding(0, 4, 0, 4);
        _btnError.Click += OnErrorClick;

        var actionBar = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = false,
            Padding = new Padding(0, 4, 0, 4)
        };
        actionBar.Controls.AddRange([_btnSend, _btnSummarize, _btnError]);

        var answerLabel = new Label
        {
            Text = Utils.Lang.T("AiQuestion.AnswerLabel"),
            AutoSize = true,
            Dock = DockStyle.Top,
            Padding = new Padding(0, 4, 0, 2)
        };

        _answerBox.ReadOnly = true;
        _answerBox.Dock = DockStyle.Fill;
        _answerBox.ScrollBars = RichTextBoxScrollBars.Vertical;
        _answerBox.BackColor = SystemColors.Window;
        _answerBox.Font = new Font("Yu Gothic UI", 9.5F);
        _answerBox.BorderStyle = BorderStyle.FixedSingle;

        _statusLbl.AutoSize = true;
        _statusLbl.Dock = DockStyle.Bottom;
        _statusLbl.ForeColor = SystemColors.GrayText;
        _statusLbl.Padding = new Padding(0, 2, 0, 2);

        _btnClear.Text = Utils.Lang.T("AiQuestion.Clear");
        ConfigureButton(_btnClear, 90);
        // Clearing also empties the history, so the next request is sent with no earlier turns.
        _btnClear.Click += (_, _) =>
        {
            _answerBox.Clear();
            _history.Clear();
            _statusLbl.Text = "";
            _foundLineNumbers = [];
            UpdateJumpButton();
        };

        _btnJump.Text = Utils.Lang.T("AiQuestion.JumpToLine");
        ConfigureButton(_btnJump, 90);
        // Stays disabled until an answer containing line references arrives.
        _btnJump.Enabled = false;
        _btnJump.Click += OnJumpClick;

        _btnClose.Text = Utils.Lang.T("Common.Close");
        ConfigureButton(_btnClose, 75);
        _btnClose.Click += (_, _) => Hide();

        // ボタンバーを下部に固定
        var buttonBar = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            Padding = new Padding(8, 6, 8, 8)
        };
        // With RightToLeft flow, the first added button sits at the right edge: Close, then Clear,
        // then Jump.
        buttonBar.Controls.Add(_btnClose);
        buttonBar.Controls.Add(_btnClear);
        buttonBar.Controls.Add(_btnJump);

        // WinForms docks the last-added control first, so the reverse add order stacks the context
        // row, context box, question label, question box and action bar from top to bottom. On the
        // form, the button bar claims the bottom and the header the top before the fill panel
        // takes the rest.
        var headerBlock = new Panel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(8, 4, 8, 0) };
        headerBlock.Controls.Add(actionBar);
        headerBlock.Controls.Add(_questionBox);
        headerBlock.Controls.Add(questionLabel);
        headerBlock.Controls.Add(_contextBox);
        headerBlock.Controls.Add(contextTopPanel);

        var fillPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8, 0, 8, 0) };
        fillPanel.Controls.Add(_answerBox);
        fillPanel.Controls.Add(answerLabel);
        fillPanel.Controls.Add(_statusLbl);

        Controls.Add(fillPanel);
        Controls.Add(headerBlock);
        Controls.Add(buttonBar);
    }

    /// <summary>
    /// While busy, this button acts as Stop. When a context is present it is wrapped between ---
    /// lines after a fixed instruction, followed by the question. Only the bare question appears on
    /// the Q line.
    /// </summary>
    private async void OnSendClick(object? sender, EventArgs e)
    {
        if (_isBusy) { _cts?.Cancel(); return; }
        var question = _questionBox.Text.Trim();
        if (string.IsNullOrEmpty(question)) return;

        var context = _contextBox.Text.Trim();
        var userMsg = string.IsNullOrEmpty(context)
            ? question
            : $"以下のテキストを参照して質問に答えてください。\n\n---\n{context}\n---\n\n{question}";

        await SendStreamingAsync(question, userMsg);
    }

    /// <summary>
    /// Requires a non-empty context. The message sent is a Locale line with the current language
    /// code followed by the context. The localized summarize prompt text is passed as
    /// overrideDisplay, which SendStreamingAsync only shows on the Q line.
    /// </summary>
    private async void OnSummarizeClick(object? sender, EventArgs e)
    {
        if (_isBusy) { _cts?.Cancel(); return; }
        var context = _contextBox.Text.Trim();
        if (string.IsNullOrEmpty(context))
        {
            MessageBox.Show(Utils.Lang.T("AiQuestion.NeedContext"),
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var userMsg = "Locale: " + Utils.Lang.CurrentCode + "\n\n" + context;
        await SendStreamingAsync(Utils.Lang.T("AiQuestion.Summarize"), userMsg,
            Utils.Lang.T("AiQuestion.SummarizePrompt"));
    }

    /// <summary>
    /// Same shape as summarize, but with the error-analysis label and prompt text.
    /// </summary>
    private async void OnErrorClick(object? sender, EventArgs e)
    {
        if (_isBusy) { _cts?.Cancel(); return; }
        var context = _contextBox.Text.Trim();
        if (string.IsNullOrEmpty(context))
        {
            MessageBox.Show(Utils.Lang.T("AiQuestion.NeedContext"),
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var userMsg = "Locale: " + Utils.Lang.CurrentCode + "\n\n" + context;
        await SendStreamingAsync(Utils.Lang.T("AiQuestion.AnalyzeError"), userMsg,
            Utils.Lang.T("AiQuestion.ErrorPrompt"));
    }

    /// <summary>
    /// The backend and service are created per call from _settings. The history is passed as it
    /// stands before this turn. The user/assistant pair is added only after the stream completes,
    /// so a cancelled or failed request leaves the history unchanged.
    /// </summary>
    private async Task SendStreamingAsync(string displayQuestion, string userMsg, string? overrideDisplay = null)
    {
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        SetBusy(true);
        SetStatus(Utils.Lang.T("AiQuestion.Asking"), Color.Gray);

        // 質問を表示
        AppendMessage($"Q: {overrideDisplay ?? displayQuestion}", Color.DarkBlue);

        try
        {
            var backend = AiBackendFactory.CreateFromSettings(_settings);
            var ai = new AiService(backend);

            // Writes the "A: " prefix, selects just that prefix to color it, then collapses the
            // selection so the caret is at the end for the streamed text.
            if (_answerBox.TextLength > 0) _answerBox.AppendText("\n\n");
            var answerStart = _answerBox.TextLength;
            _answerBox.AppendText("A: ");
            _answerBox.Select(answerStart, _answerBox.TextLength - answerStart);
            _answerBox.SelectionColor = Color.FromArgb(20, 100, 20);
            _answerBox.SelectionLength = 0;
            _answerBox.ScrollToCaret();

            var fullAnswer = new StringBuilder();
            _pendingTokens.Clear();
            _flushTimer.Start();

            // Each token goes into both builders: fullAnswer keeps the whole reply for history and
            // line extraction, while _pendingTokens is drained by the timer.
            await foreach (var token in ai.AskStreamingAsync(_history, userMsg, _cts.Token))
            {
                fullAnswer.Append(token);
                _pendingTokens.Append(token);
            }

            // Stopping the timer and flushing here makes the box show the complete answer before
            // status and jump state are updated.
            _flushTimer.Stop();
            FlushPendingTokens();

            var answer = fullAnswer.ToString();
            _history.Add(new ChatMessage("user", userMsg));
            _history.Add(new ChatMessage("assistant", answer));

            // Line references come only from the latest answer; earlier answers' numbers are
            // discarded.
            _foundLineNumbers = ExtractLineNumbers(answer);
            UpdateJumpButton();

            SetStatus(Utils.Lang.T("AiQuestion.Done"), Color.Green);

            // 回答完了後、入力欄をクリアして次の質問を受け付ける
            _questionBox.Clear();
        }
        catch (OperationCanceledException)
        {
            SetStatus(Utils.Lang.T("AiQuestion.Cancelled"), Color.Gray);
        }
        catch (Exception ex)
        {
            // The exception message goes to the status label; any partial answer already flushed
            // stays in the box.
            SetStatus(Utils.Lang.T("AiQuestion.Error", ex.Message), Color.Crimson);
        }
        finally
        {
            // Runs on every exit path, so text streamed before a cancel or error is still written
            // out and the buttons return to normal.
            _flushTimer.Stop();
            FlushPendingTokens();
            SetBusy(false);
        }
    }

    private void FlushPendingTokens()
    {
        // Returning early on an empty buffer avoids a scroll on every idle tick.
        if (_pendingTokens.Length == 0) return;
        var chunk = _pendingTokens.ToString();
        _pendingTokens.Clear();
        _answerBox.AppendText(chunk);
        _answerBox.ScrollToCaret();
    }

    private void AppendMessage(string text, Color color)
    {
        // Separates entries with a blank line except when the box is empty, then colors only the
        // newly appended text.
        if (_answerBox.TextLength > 0) _answerBox.AppendText("\n\n");
        var start = _answerBox.TextLength;
        _answerBox.AppendText(text);
        _answerBox.Select(start, _answerBox.TextLength - start);
        _answerBox.SelectionColor = color;
        _answerBox.SelectionLength = 0;
        _answerBox.ScrollToCaret();
    }

    private void SetBusy(bool busy)
    {
        _isBusy = busy;
        _btnSend.Text = busy ? Utils.Lang.T("Filter.Stop") : Utils.Lang.T("AiQuestion.Send");
        // Send stays enabled in both states because it doubles as Stop. Jump is only disabled
        // here; after a cancel or error it stays disabled until the next successful answer.
        _btnSend.Enabled = true;
        _btnSummarize.Enabled = !busy;
        _btnError.Enabled = !busy;
        if (busy) _btnJump.Enabled = false;
    }

    private void SetStatus(string text, Color color)
    {
        _statusLbl.Text = text;
        _statusLbl.ForeColor = color;
    }

    private void UpdateJumpButton()
    {
        var has = _foundLineNumbers.Count > 0 && JumpToLineCallback is not null;
        _btnJump.Enabled = has;
        _btnJump.Text = _foundLineNumbers.Count == 1
            ? $"Line {_foundLineNumbers[0]} へ"
            : _foundLineNumbers.Count > 1
                ? $"{Utils.Lang.T("AiQuestion.JumpToLine")} ({_foundLineNumbers.Count})"
                : Utils.Lang.T("AiQuestion.JumpToLine");
    }

    /// <summary>
    /// A single number jumps at once; several open a menu just below the button with one entry per
    /// number, in the order found.
    /// </summary>
    private void OnJumpClick(object? sender, EventArgs e)
    {
        if (_foundLineNumbers.Count == 0)
            return;

        if (_foundLineNumbers.Count == 1)
        {
            JumpToLineCallback?.Invoke(_foundLineNumbers[0]);
            return;
        }

        // 複数行番号があるときはメニュー表示
        var menu = new ContextMenuStrip();
        foreach (var lineNum in _foundLineNumbers)
        {
            var captured = lineNum;
            menu.Items.Add($"Line {lineNum}", null, (_, _) => JumpToLineCallback?.Invoke(captured));
        }
        menu.Show(_btnJump, new Point(0, _btnJump.Height));
    }

    private static List<long> ExtractLineNumbers(string text)
    {
        var result = new HashSet<long>();
        var ordered = new List<long>();
        foreach (Match m in LineNumRegex.Matches(text))
        {
            foreach (Group g in m.Groups.Values)
            {
                if (g.Name == "0" || !g.Success) continue;
                if (long.TryParse(g.Value, out var n) && n > 0)
                {
                    if (!result.Add(n))
                        break;
                    ordered.Add(n);
                    break;
                }
            }
        }
        return ordered;
    }

    /// <summary>
    /// Each assignment adds another Click handler to Refresh without removing earlier ones, so
    /// setting it twice makes a click invoke both callbacks.
    /// </summary>
    public Action? GetContextCallback
    {
        set
        {
            _btnRefresh.Click += (_, _) => value?.Invoke();
        }
    }

    // "[Line 123]" / "123行目" / "Line 123" をマッチ
    private static readonly Regex LineNumRegex = new(
        @"\[Line\s*(\d+)\]|(\d+)\s*行目|[Ll]ine\s+(\d+)",
        RegexOptions.Compiled);
}
