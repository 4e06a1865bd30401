/*
 * Opens a file fetched through the remote-open dialog as a local temporary copy. After hex edit
 * mode is left with the user's consent, the dialog supplies a downloaded file path, which is
 * stored in _remoteTempFilePath and opened under a display name without being added to the recent
 * list. Only one such temp file is tracked: the previous one is deleted before the new path is
 * recorded.
 */
using System.IO;
using System.Windows.Forms;
using LargeFileViewer.Dialogs;

namespace LargeFileViewer;

public partial class MainForm
{
    // ------------------------------------------------------------------
    // Remote open
    // ------------------------------------------------------------------
    private async void OpenRemoteFileAsync()
    {
        // If the user refuses to leave hex edit mode, the dialog is never shown.
        bool allowed = await ConfirmAndLeaveHexEditModeAsync();
        if (!allowed)
            return;

        using var dlg = new RemoteOpenDialog();
        if (dlg.ShowDialog(this) != DialogResult.OK)
            return;

        // OK without a downloaded path leaves the open file and the tracked temp file untouched.
        if (string.IsNullOrEmpty(dlg.DownloadedFilePath))
            return;

        // The previous download is deleted before the new path is stored, so at most one temp path
        // is tracked.
        CleanupRemoteTempFile();
        _remoteTempFilePath = dlg.DownloadedFilePath;
        // Without a remote display name, the local temp file's name is shown instead.
        string displayName = dlg.RemoteDisplayName ?? Path.GetFileName(dlg.DownloadedFilePath);
        // addToRecent: false keeps the temporary download path out of the recent files list.
        OpenFile(dlg.DownloadedFilePath, displayName, addToRecent: false);
    }

    private void CleanupRemoteTempFile()
    {
        if (_remoteTempFilePath == null)
            return;
        try
        {
            // Delete failures are ignored, e.g. when the file is still locked.
            if (File.Exists(_remoteTempFilePath))
                File.Delete(_remoteTempFilePath);
        }
        catch { }
        finally
        {
            // The field is cleared even when the delete failed, so a file that could not be
            // deleted is not tried again.
            _remoteTempFilePath = null;
        }
    }
}
