namespace LargeFileViewer.Dialogs;

public class ScriptOutputDialog : Form
{
}
