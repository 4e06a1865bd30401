using System.Reflection;
using LargeFileViewer.Utils;
using WinForms = System.Windows.Forms;

namespace LargeFileViewer.Dialogs;

/// <summary>「Galvomex について」ダイアログ。</summary>
public sealed class AboutDialog : WinForms.Form
{
    public AboutDialog()
    {
        AutoScaleMode         = WinForms.AutoScaleMode.Font;
        AutoScaleDimensions   = new System.Drawing.SizeF(7F, 15F);
        Text                  = Lang.T("About.Title");
        StartPosition         = WinForms.FormStartPosition.CenterParent;
        FormBorderStyle       = WinForms.FormBorderStyle.Sizable;
        MaximizeBox           = false;

        BuildUI();
        Load += (_, _) =>
        {
            // This runs in Load, where the form's handle exists and DeviceDpi reflects the actual
            // monitor. For example, at 144 DPI the scale is 1.5, so the window grows to at least
            // 780×660 and cannot be shrunk below 720×600.
            float dpiScale = this.DeviceDpi / 96f;
            int baseMinWidth  = (int)(520 * dpiScale);
            int baseMinHeight = (int)(440 * dpiScale);
            // The window is only enlarged, never reduced, so a size already above the floor is
            // kept.
            if (Width < baseMinWidth)  Width  = baseMinWidth;
            if (Height < baseMinHeight) Height = baseMinHeight;
            MinimumSize = new System.Drawing.Size((int)(480 * dpiScale), (int)(400 * dpiScale));
        };
    }

    private void BuildUI()
    {
        var btnClose = new WinForms.Button{Text = Lang.T("About.Close"), DialogResult=WinForms.DialogResult.OK};
        // The Close button's DialogResult of OK ends a modal ShowDialog call without any click
        // handler.
        DialogLayoutHelper.ConfigureButton(this, btnClose, DialogLayoutHelper.StandardButtonWidth);

        var btnPanel = new WinForms.FlowLayoutPanel
        {
            Dock=WinForms.DockStyle.Bottom, AutoSize=true, AutoSizeMode=WinForms.AutoSizeMode.GrowAndShrink,
            FlowDirection=WinForms.FlowDirection.RightToLeft, WrapContents=false,
            Padding=new WinForms.Padding(8,8,8,12),
        };
        btnPanel.Controls.Add(btnClose);
        // Enter also triggers Close.
        AcceptButton=btnClose;

        // WinForms docks controls in reverse order of addition. The bottom strip, added last,
        // claims its space first, and the Fill panel takes what remains. Swapping these two lines
        // would let the info panel run under the buttons.
        Controls.Add(BuildInfoContent());
        Controls.Add(btnPanel);
    }

    private WinForms.Control BuildInfoContent()
    {
        var asm  = Assembly.GetExecutingAssembly();
        // The fallback has three parts so that Build is 0 rather than -1 in the label below. Any
        // revision number is not shown.
        var ver  = asm.GetName().Version ?? new System.Version(1,0,0);
        var panel = new WinForms.FlowLayoutPanel
        {
            Dock=WinForms.DockStyle.Fill,
            FlowDirection=WinForms.FlowDirection.TopDown, WrapContents=false, AutoScroll=true,
            Padding=new WinForms.Padding(16,12,8,8),
        };

        panel.Controls.Add(new WinForms.Label
        {
            Text = "Galvomex",
            Font = new System.Drawing.Font(Font.FontFamily, 22, System.Drawing.FontStyle.Bold),
            AutoSize = true, Margin = new WinForms.Padding(0,0,0,4),
        });
        panel.Controls.Add(new WinForms.Label
        {
            Text = "Universal File Viewer",
            Font = new System.Drawing.Font(Font.FontFamily, 11F),
            AutoSize = true,
            ForeColor = System.Drawing.SystemColors.GrayText,
            Margin = new WinForms.Padding(4,0,0,2),
        });
        panel.Controls.Add(new WinForms.Label
        {
            Text = $"Version {ver.Major}.{ver.Minor}.{ver.Build}",
            AutoSize = true,
            ForeColor = System.Drawing.SystemColors.GrayText,
            Margin = new WinForms.Padding(4,0,0,10),
        });

        panel.Controls.Add(new WinForms.Label
        {
            Text   = (Lang.T("About.AppDescription")),
            AutoSize=true,
            Margin = new WinForms.Padding(0,0,0,6),
        });

        // サポートページリンク
        panel.Controls.Add(new WinForms.Label
        {
            Text = Lang.T("About.SupportText"), AutoSize=true,
            Margin = new WinForms.Padding(0,0,0,10),
        });

        panel.Controls.Add(new WinForms.Label
        {
            Text      = "Copyright @ 2026 Example Studio",
            AutoSize  = true,
            ForeColor = System.Drawing.SystemColors.GrayText,
            Margin    = new WinForms.Padding(0,0,0,4),
        });

        var supportRow = new WinForms.FlowLayoutPanel
        {
            AutoSize=true, FlowDirection=WinForms.FlowDirection.LeftToRight, WrapContents=false,
            Margin=new WinForms.Padding(0,0,0,4),
        };
        supportRow.Controls.Add(new WinForms.Label
        {
            Text=Lang.T("About.SupportLinkText"),
            AutoSize=true, ForeColor=System.Drawing.SystemColors.GrayText,
            Margin=WinForms.Padding.Empty,
        });
        var supportLink = new WinForms.LinkLabel
        {
            Text=Lang.T("About.SupportLinkAnchor"), AutoSize=true, Margin=WinForms.Padding.Empty
        };
        // The link spans the whole anchor text, so any part of it is clickable, and the target
        // travels as LinkData.
        supportLink.Links.Add(0, supportLink.Text.Length, "https://www.support.example/soft/");
        supportLink.LinkClicked += (_, e) =>
        {
            // The type pattern skips a missing link or non-string data. UseShellExecute hands the
            // address to the shell so the default browser opens it.
            if (e.Link?.LinkData is string url)
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute=true });
        };
        supportRow.Controls.Add(supportLink);
        panel.Controls.Add(supportRow);

        panel.Controls.Add(new WinForms.Label
        {
            Text     = $"Build on .NET Framework {Environment.Version.Major}",
            AutoSize = true, ForeColor = System.Drawing.SystemColors.GrayText,
            Margin   = new WinForms.Padding(0,0,0,0),
        });

        return panel;
    }
}
