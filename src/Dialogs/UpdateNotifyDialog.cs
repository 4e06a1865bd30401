/*
 * Tells the user an update is available in a fixed-size modal dialog showing the new and current
 * versions, the release notes, an optional changelog link and three buttons. Sizes and positions
 * are computed by hand from the window's DPI, and the buttons either open the update page and
 * close, just close, or run the caller's skip callback and close.
 */
namespace LargeFileViewer.Dialogs;

using System;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Windows.Forms;
using LargeFileViewer.Core;
using LargeFileViewer.Utils;

/// <summary>
/// 更新通知ダイアログ。最新バージョンとリリースノートを表示し、
/// 「公式ページを開く」「今は無視」「このバージョンをスキップ」
/// の 3 アクションを提供する。タイトルバー表示（指定）に合わせ枠付きの固定ダイアログ。
/// </summary>
internal sealed class UpdateNotifyDialog : Form
{
    /// <summary>
    /// onSkip is optional; without it the skip button only closes the dialog.
    /// </summary>
    public UpdateNotifyDialog(UpdateCheckService.UpdateInfo info, Version current, Action? onSkip = null)
    {
        Text = Lang.T("Update.Title");
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        TopMost = false;
        AutoScaleMode = AutoScaleMode.Font;
        AutoScaleDimensions = new SizeF(7F, 15F);

        // Scale is relative to 96 DPI, so at 144 DPI it is 1.5, the client area becomes 690 × 480
        // and the padding 18 pixels.
        float scale = this.DeviceDpi / 96f;
        int clientWidth = (int)(460f * scale);
        int clientHeight = (int)(320f * scale);
        ClientSize = new Size(clientWidth, clientHeight);
        int pad = (int)(12f * scale);

        // Current version is formatted with three components (major.minor.build).
        var lblVersion = new Label
        {
            Text = Lang.T("Update.VersionLine", info.LatestVersion, current.ToString(3)),
            Font = new Font(Font, FontStyle.Bold),
            AutoSize = true,
            Location = new Point(pad, pad)
        };

        // Notes box spans the client width minus 24 scaled pixels, one padding on each side; blank
        // or whitespace notes show a localized placeholder instead.
        var txtNotes = new RichTextBox
        {
            ReadOnly = true,
            BackColor = SystemColors.Window,
            BorderStyle = BorderStyle.FixedSingle,
            ScrollBars = RichTextBoxScrollBars.Vertical,
            Text = string.IsNullOrWhiteSpace(info.Notes) ? Lang.T("Update.NoNotes") : info.Notes,
            Location = new Point(pad, (int)(40f * scale)),
            Size = new Size(clientWidth - (int)(24f * scale), (int)(180f * scale))
        };

        LinkLabel? linkChangelog = null;
        // The changelog link is created only when a notes URL is present.
        if (!string.IsNullOrEmpty(info.NotesUrl))
        {
            linkChangelog = new LinkLabel
            {
                Text = Lang.T("Update.FullChangelog"),
                AutoSize = true,
                Location = new Point(pad, (int)(228f * scale))
            };
            linkChangelog.LinkClicked += (_, _) => OpenUrl(info.NotesUrl);
        }

        // Buttons share one row 42 scaled pixels above the bottom of the client area.
        int btnTop = clientHeight - (int)(42f * scale);
        int btnGap = (int)(8f * scale);
        var btnOpen = new Button { Text = Lang.T("Update.UpdateNow") };
        DialogLayoutHelper.ConfigureButton(this, btnOpen, DialogLayoutHelper.SideButtonWidth);
        btnOpen.Click += (_, _) => { OpenUrl(info.OpenUrl); Close(); };
        var btnLater = new Button { Text = Lang.T("Update.Later") };
        DialogLayoutHelper.ConfigureButton(this, btnLater, DialogLayoutHelper.SideButtonWidth);
        btnLater.Click += (_, _) => Close();
        var btnSkip = new Button { Text = Lang.T("Update.SkipVersion") };
        DialogLayoutHelper.ConfigureButton(this, btnSkip, DialogLayoutHelper.SideButtonWidth);
        btnSkip.Click += (_, _) => { onSkip?.Invoke(); Close(); };

        // 右下に [後で]、その左に [更新]、左端に [スキップ] を配置
        btnLater.Location = new Point(clientWidth - pad - btnLater.Width, btnTop);
        btnOpen.Location = new Point(btnLater.Left - btnGap - btnOpen.Width, btnTop);
        btnSkip.Location = new Point(pad, btnTop);

        // Escape acts like the Later button: the dialog closes without opening anything or calling
        // onSkip.
        CancelButton = btnLater;

        Controls.Add(lblVersion);
        Controls.Add(txtNotes);
        if (linkChangelog != null) Controls.Add(linkChangelog);
        Controls.Add(btnSkip);
        Controls.Add(btnOpen);
        Controls.Add(btnLater);
    }

    [SuppressMessage("Design", "CA1031:Do not catch general exception types",
        Justification = "URL OS handler 失敗は致命的でないため黙殺。")]
    private static void OpenUrl(string url)
    {
        try
        {
            // UseShellExecute lets the operating system open the URL with its default handler; any
            // exception is ignored and the dialog carries on.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch
        {
        }
    }
}
