namespace LargeFileViewer.Dialogs;

public class ProcessMonitorDialog : Form
{
}
