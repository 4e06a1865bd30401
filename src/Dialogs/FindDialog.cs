namespace LargeFileViewer.Dialogs;

public class FindDialog : Form
{
}
