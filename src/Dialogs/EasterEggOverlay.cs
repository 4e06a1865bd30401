using LargeFileViewer.Utils;

namespace LargeFileViewer.Dialogs;

/// <summary>
/// A small message laid over a form when Ctrl+Alt+Shift is held as the form is shown or the
/// easter-egg spot is clicked (not Ctrl+Shift alone: Ctrl+Shift+N opens a new window). A click on
/// it closes it.
/// </summary>
public static class EasterEggOverlay
{
    private const string OverlayName = "EasterEggOverlay";

    public static void TryShow(Form form)
    {
        const Keys keys = Keys.Control | Keys.Alt | Keys.Shift;
        if ((Control.ModifierKeys & keys) != keys) return;
        // Only one overlay per form.
        if (form.Controls.ContainsKey(OverlayName)) return;

        var overlay = new Label
        {
            Name = OverlayName,
            Text = Lang.T("EasterEgg.Message"),
            AutoSize = false,
            Size = new Size(DialogLayoutHelper.Dpi(form, 320), DialogLayoutHelper.Dpi(form, 120)),
            TextAlign = ContentAlignment.MiddleCenter,
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = Color.FromArgb(255, 250, 225),
            ForeColor = Color.FromArgb(64, 48, 0),
            Font = new Font(form.Font.FontFamily, form.Font.Size * 1.5f, FontStyle.Bold),
            Cursor = Cursors.Hand,
            Anchor = AnchorStyles.None,
        };
        overlay.Location = new Point(
            Math.Max(0, (form.ClientSize.Width - overlay.Width) / 2),
            Math.Max(0, (form.ClientSize.Height - overlay.Height) / 2));
        overlay.Click += (_, _) =>
        {
            form.Controls.Remove(overlay);
            overlay.Dispose();
        };
        form.Controls.Add(overlay);
        overlay.BringToFront();
    }
}
