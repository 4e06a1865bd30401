namespace LargeFileViewer.Dialogs;

public class MultiFileGrepDialog : Form
{
}
