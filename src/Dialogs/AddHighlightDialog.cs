/*
 * Collects the settings for a new highlight rule: a keyword, whether it applies to the current
 * file or globally, and whether it is a regular expression and case sensitive. The caller
 * constructs the dialog, runs it modally, and reads the four public properties after it closes
 * with OK. The properties read the controls directly and store no copies. The layout is a
 * fixed-width outer table holding an inner six-row table and a button row. The form auto-sizes
 * around that content.
 */
using LargeFileViewer.Utils;
using WinForms = System.Windows.Forms;

namespace LargeFileViewer.Dialogs;

public sealed class AddHighlightDialog : WinForms.Form
{
    private readonly WinForms.TextBox _keywordBox;
    private readonly WinForms.RadioButton _rbFile;
    private readonly WinForms.RadioButton _rbGlobal;
    private readonly WinForms.CheckBox _chkRegex;
    private readonly WinForms.CheckBox _chkCase;

    /// <summary>
    /// Surrounding whitespace is trimmed, so a blank entry yields an empty string.
    /// </summary>
    public string  Keyword      => _keywordBox.Text.Trim();
    /// <summary>
    /// The two radio buttons share one container and are therefore mutually exclusive, so false
    /// here means the global scope is selected.
    /// </summary>
    public bool    IsFileScope  => _rbFile.Checked;
    public bool    IsRegex      => _chkRegex.Checked;
    public bool    MatchCase    => _chkCase.Checked;

    /// <summary>
    /// When fileOpen is false the file-scope option is disabled and the global option starts
    /// checked, so global is the only choice. The initial keyword pre-fills the text box.
    /// </summary>
    public AddHighlightDialog(string? initialKeyword = null, bool fileOpen = true)
    {
        AutoScaleMode         = WinForms.AutoScaleMode.Font;
        AutoScaleDimensions   = new System.Drawing.SizeF(7F, 15F);
        Text                  = Lang.T("Highlight.Title");
        FormBorderStyle       = WinForms.FormBorderStyle.FixedDialog;
        MaximizeBox           = false; MinimizeBox = false;
        StartPosition         = WinForms.FormStartPosition.CenterParent;
        // Together with the row's fixed-width column, the form's size follows its content rather
        // than a set size.
        AutoSize = true; AutoSizeMode = WinForms.AutoSizeMode.GrowAndShrink;
        Padding  = new WinForms.Padding(12);

        var root = new WinForms.TableLayoutPanel
        {
            Dock = WinForms.DockStyle.Fill, AutoSize=true, AutoSizeMode=WinForms.AutoSizeMode.GrowAndShrink,
            ColumnCount=1, RowCount=2, Padding=System.Windows.Forms.Padding.Empty, Margin=System.Windows.Forms.Padding.Empty,
        };
        // This 320-unit column fixes the dialog's width. AutoScaleMode.Font scales it along with
        // the rest of the layout for larger fonts.
        root.ColumnStyles.Add(new WinForms.ColumnStyle(WinForms.SizeType.Absolute, 320));
        root.RowStyles.Add   (new WinForms.RowStyle   (WinForms.SizeType.AutoSize));
        root.RowStyles.Add   (new WinForms.RowStyle   (WinForms.SizeType.AutoSize));

        var btnOk     = new WinForms.Button{Text=Lang.T("Common.OK"), DialogResult=WinForms.DialogResult.OK};
        var btnCancel = new WinForms.Button{Text=Lang.T("Common.Cancel"),DialogResult=WinForms.DialogResult.Cancel};
        DialogLayoutHelper.ConfigureButton(this, btnCancel, DialogLayoutHelper.StandardButtonWidth);
        DialogLayoutHelper.ConfigureButton(this, btnOk, DialogLayoutHelper.StandardButtonWidth);

        var btnPanel = new WinForms.FlowLayoutPanel
        {
            Dock=WinForms.DockStyle.Fill, AutoSize=true, AutoSizeMode=WinForms.AutoSizeMode.GrowAndShrink,
            FlowDirection=WinForms.FlowDirection.RightToLeft, WrapContents=false,
            Padding=new WinForms.Padding(0,8,0,0), Margin=System.Windows.Forms.Padding.Empty,
        };
        // With right-to-left flow the first control added sits at the far right, so Cancel ends up
        // rightmost and OK to its left.
        btnPanel.Controls.Add(btnCancel);
        btnPanel.Controls.Add(btnOk);

        // There is one auto-sized row per control: prompt, text box, two scope options and two
        // check boxes.
        var inner = new WinForms.TableLayoutPanel
        {
            Dock=WinForms.DockStyle.Fill, AutoSize=true, AutoSizeMode=WinForms.AutoSizeMode.GrowAndShrink,
            ColumnCount=1, RowCount=6, Padding=System.Windows.Forms.Padding.Empty, Margin=System.Windows.Forms.Padding.Empty,
        };
        inner.ColumnStyles.Add(new WinForms.ColumnStyle(WinForms.SizeType.Percent, 100));
        inner.RowStyles.Add   (new WinForms.RowStyle   (WinForms.SizeType.AutoSize));
        inner.RowStyles.Add   (new WinForms.RowStyle   (WinForms.SizeType.AutoSize));
        inner.RowStyles.Add   (new WinForms.RowStyle   (WinForms.SizeType.AutoSize));
        inner.RowStyles.Add   (new WinForms.RowStyle   (WinForms.SizeType.AutoSize));
        inner.RowStyles.Add   (new WinForms.RowStyle   (WinForms.SizeType.AutoSize));
        inner.RowStyles.Add   (new WinForms.RowStyle   (WinForms.SizeType.AutoSize));

        inner.Controls.Add(new WinForms.Label{Text=Lang.T("Highlight.InputPrompt"),AutoSize=true,Margin=new WinForms.Padding(0,0,0,4)},0,0);
        _keywordBox = new WinForms.TextBox{Text=initialKeyword ?? "",Dock=WinForms.DockStyle.Fill, Margin=new WinForms.Padding(0,0,0,10)};
        DialogLayoutHelper.ConfigureInput(this, _keywordBox, true);
        inner.Controls.Add(_keywordBox, 0, 1);

        _rbFile   = new WinForms.RadioButton{Text=Lang.T("Highlight.ScopeFile"),  AutoSize=true,Checked=fileOpen,
                                             Enabled=fileOpen,Margin=new WinForms.Padding(0,0,0,2)};
        _rbGlobal = new WinForms.RadioButton{Text=Lang.T("Highlight.ScopeGlobal"),AutoSize=true,Checked=!fileOpen,
                                             Margin=new WinForms.Padding(0,0,0,10)};
        inner.Controls.Add(_rbFile,   0, 2);
        inner.Controls.Add(_rbGlobal, 0, 3);

        _chkRegex = new WinForms.CheckBox{Text=Lang.T("Highlight.IsRegex"),   AutoSize=true,Margin=new WinForms.Padding(0,0,0,2)};
        _chkCase  = new WinForms.CheckBox{Text=Lang.T("Highlight.MatchCase"), AutoSize=true,Margin=new WinForms.Padding(0,0,0,0)};
        inner.Controls.Add(_chkRegex,0,4);
        inner.Controls.Add(_chkCase, 0,5);

        root.Controls.Add(inner,    0, 0);
        root.Controls.Add(btnPanel, 0, 1);
        Controls.Add(root);
        // Enter returns OK and Esc returns Cancel through the buttons' DialogResult values.
        AcceptButton=btnOk; CancelButton=btnCancel;

        // Focus is set in Shown, after the form is visible, so it lands reliably. Selecting all
        // lets typing replace an initial keyword at once.
        Shown += (_,_)=>{ _keywordBox.Focus(); _keywordBox.SelectAll(); };
    }
}
