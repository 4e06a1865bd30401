/*
 * Builds a fresh dialog in code on every call, stacking the label, a text box and a right-to-left
 * button row in a one-column table, and blocks in ShowDialog until the dialog closes. The form is
 * disposed when the method returns, so the entered text is read before that happens.
 */
using LargeFileViewer.Utils;

namespace LargeFileViewer;

/// <summary>A small modal input box: one label, one text box, OK and Cancel.</summary>
public static class Prompt
{
    /// <summary>Returns the entered text, or null when the box is cancelled.</summary>
    public static string? ShowDialog(string text, string caption, IWin32Window? owner = null, string defaultValue = "")
    {
        // Centres on the owner when one is given and on the screen otherwise; AutoSize with
        // GrowAndShrink fits the form to its contents inside the 12-pixel padding.
        using var form = new Form
        {
            AutoScaleMode = AutoScaleMode.Font,
            AutoScaleDimensions = new SizeF(7F, 15F),
            Text = caption,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = owner == null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent,
            MinimizeBox = false,
            MaximizeBox = false,
            ShowInTaskbar = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(12),
        };
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 1, RowCount = 3 };
        // The single column is fixed at 360, and the label's 360 MaximumSize width makes long
        // prompts wrap inside it.
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 360));
        var label = new Label { Text = text, AutoSize = true, MaximumSize = new Size(360, 0), Margin = new Padding(0, 0, 0, 6) };
        var input = new TextBox { Text = defaultValue ?? string.Empty };
        DialogLayoutHelper.ConfigureInput(form, input);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Margin = new Padding(0, 8, 0, 0) };
        var cancel = new Button { Text = Lang.T("Common.Cancel"), DialogResult = DialogResult.Cancel };
        var ok = new Button { Text = Lang.T("Common.OK"), DialogResult = DialogResult.OK };
        DialogLayoutHelper.ConfigureButton(form, cancel);
        DialogLayoutHelper.ConfigureButton(form, ok);
        // With right-to-left flow the first button added sits rightmost, so Cancel ends up on the
        // right with OK to its left.
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(ok);
        layout.Controls.Add(label, 0, 0);
        layout.Controls.Add(input, 0, 1);
        layout.Controls.Add(buttons, 0, 2);
        form.Controls.Add(layout);
        // Enter clicks OK and Escape clicks Cancel, and each button's DialogResult then closes the
        // form.
        form.AcceptButton = ok;
        form.CancelButton = cancel;
        // Selecting the text once the dialog is shown highlights any default value, so typing
        // replaces it.
        form.Shown += (_, _) => input.SelectAll();
        // Closing from the title bar also yields a result other than OK, so the method returns
        // null.
        return form.ShowDialog(owner) == DialogResult.OK ? input.Text : null;
    }
}
