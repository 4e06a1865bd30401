/*
 * Hosts two AI-backed tools, both refused with a message when _settings.AiEnabled is false.
 * OpenAiScriptDialog shows one modeless script-generation window and reuses it across calls.
 * OpenAiHighlightAsync asks for a plain description, gets highlight rules from an AiService built
 * from the current settings, turns each rule into a HighlightRule in _highlightManager, redraws
 * the text view and reports how many rules were added.
 */
using System;
using System.Windows.Forms;
using LargeFileViewer.Dialogs;
using LargeFileViewer.Models;
using LargeFileViewer.Services;
using LargeFileViewer.Utils;

namespace LargeFileViewer;

public partial class MainForm
{
    // ------------------------------------------------------------------
    // AI 脚本生成
    // ------------------------------------------------------------------
    private void OpenAiScriptDialog()
    {
        if (!_settings.AiEnabled)
        {
            MessageBox.Show(this, Lang.T("AiScript.NotEnabled"),
                Lang.T("Menu.Tools.AiScript"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Without a script engine the dialog is not opened and no message is shown.
        if (_scriptEngine == null)
            return;

        // The same window is reused until it has been closed and disposed, so repeated calls never
        // stack several windows.
        if (_aiScriptDialog == null || _aiScriptDialog.IsDisposed)
            _aiScriptDialog = new AiScriptDialog(_settings, _scriptEngine);

        // Show(this) opens it modeless and owned by the main form; Activate brings an already open
        // window to the front.
        _aiScriptDialog.Show(this);
        _aiScriptDialog.Activate();
    }

    // ------------------------------------------------------------------
    // AI 智能高亮
    // ------------------------------------------------------------------
    private async void OpenAiHighlightAsync()
    {
        if (!_settings.AiEnabled)
        {
            MessageBox.Show(this, Lang.T("AiScript.NotEnabled"),
                Lang.T("Menu.Tools.AiHighlight"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // 简单输入对话框
        string? description = LargeFileViewer.Prompt.ShowDialog(
            Lang.T("AiHighlight.InputPrompt"),
            Lang.T("Menu.Tools.AiHighlight"),
            this,
            "");

        // A cancelled or blank description ends here without calling the AI service.
        if (string.IsNullOrWhiteSpace(description))
            return;

        try
        {
            // Backend and service are built on each call from the current settings, so changed
            // settings apply to the next request.
            var backend = AiBackendFactory.CreateFromSettings(_settings);
            var aiService = new AiService(backend);

            // The form stays usable during the await; everything below runs once the rules arrive.
            var rules = await aiService.GenerateHighlightRulesAsync(description);

            // An empty rule list leaves the existing highlights unchanged.
            if (rules.Count == 0)
            {
                MessageBox.Show(this, Lang.T("AiHighlight.NoRules"),
                    Lang.T("Menu.Tools.AiHighlight"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            int applied = 0;
            foreach (var r in rules)
            {
                try
                {
                    // FromHtml accepts forms such as "#FF0000" or color names; an unreadable color
                    // throws, and the empty catch skips only that rule, so applied counts just the
                    // rules that were added. An empty Bg gives a null background.
                    var fg = System.Drawing.ColorTranslator.FromHtml(r.Fg);
                    System.Drawing.Color? bg = !string.IsNullOrEmpty(r.Bg)
                        ? System.Drawing.ColorTranslator.FromHtml(r.Bg) : null;

                    _highlightManager.AddRule(new HighlightRule
                    {
                        Keyword = r.Pattern,
                        ForeColor = fg,
                        BackColor = bg,
                        IsRegex = r.Regex,
                        MatchCase = r.MatchCase,
                    });
                    applied++;
                }
                catch { }
            }

            // The manager is assigned again and the view invalidated so the new rules are drawn
            // now.
            _textView.HighlightManager = _highlightManager;
            _textView.InvalidateView();

            MessageBox.Show(this, Lang.T("AiHighlight.Applied", applied),
                Lang.T("Menu.Tools.AiHighlight"), MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Cancellation is ignored silently; any other failure, including one from the backend
            // factory, is shown as a warning with its message.
            MessageBox.Show(this, ex.Message, Lang.T("Menu.Tools.AiHighlight"),
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

}
