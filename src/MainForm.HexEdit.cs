using System.Text;
using LargeFileViewer.Dialogs;
using LargeFileViewer.Services;
using LargeFileViewer.Utils;

namespace LargeFileViewer;

public partial class MainForm
{
    #region HEX edit mode: start, save, leave

    private void StartHexEditMode()
    {
        if (_document == null || _hexView.IsEditMode || _hexEditTransitionInProgress) return;
        if (_settings.HexEditConfirmOnStart &&
            MessageBox.Show(this, Lang.T("HexEdit.ConfirmStart"), "Galvomex",
                MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
            return;

        HexEditSession session;
        try
        {
            session = new HexEditSession(_document.FilePath);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, Lang.T("HexEdit.StartFailed", ex.Message), "Galvomex",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // The edits are written back to the watched file, so watching stays off until edit mode
        // ends; every exit path arms it again.
        ApplyFileWatcher(false);
        _hexView.StartEditMode(session, _settings.HexEditInsertModeDefault);
        _hexView.Focus();
        UpdateTitleForEditMode();
        UpdateHexStatus();
        UpdateMenuState();
    }

    /// <summary>
    /// save: preview, then save in place (with the .bak copy the settings ask for) and reload.
    /// Otherwise leave at once when nothing changed, or ask save / discard / cancel first.
    /// </summary>
    private async void EndHexEditMode(bool save)
    {
        if (!_hexView.IsEditMode || _hexEditTransitionInProgress) return;
        if (!save)
        {
            if (_hexView.GetChangedRanges().Count > 0)
                await ConfirmAndLeaveHexEditModeAsync();
            else
                LeaveHexEditMode(null, null);
            return;
        }

        if (_document != null && !ConfirmHexSavePreview(_document.FilePath)) return;
        try
        {
            await SaveHexEditAndReloadAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, Lang.T("HexEdit.SaveFailed", ex.Message), "Galvomex",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>Save for scripts: no preview; a failure is thrown to the caller.</summary>
    private Task ScriptSaveHexEditAsync() => SaveHexEditAndReloadAsync();

    private bool ConfirmHexSavePreview(string filePath)
    {
        using var dlg = new HexSavePreviewDialog(
            _hexView.GetChangedRanges(), _hexView.EditSessionInsertedBytes, _hexView.EditSessionDeletedBytes,
            _hexView.EditSessionOverwrittenBytes, _hexView.EditSessionOriginalLength ?? 0L,
            _hexView.CurrentLength, filePath);
        return dlg.ShowDialog(this) == DialogResult.OK;
    }

    /// <summary>
    /// Saves the session over the open file and leaves edit mode with the saved file reloaded. The
    /// document's handles are released for the write; on failure they are reopened as in
    /// ConfirmAndLeaveHexEditModeAsync and the exception propagates.
    /// </summary>
    private async Task SaveHexEditAndReloadAsync()
    {
        var filePath = _document?.FilePath;
        var encoding = _document?.Encoding;
        if (!_hexView.IsEditMode || filePath == null || encoding == null) return;

        var docClosed = false;
        _hexEditTransitionInProgress = true;
        try
        {
            try
            {
                CloseDocumentHandles();
                docClosed = true;
                _hexView.Enabled = false;
                try
                {
                    await _hexView.SaveEditSessionAsync(_settings.HexEditCreateBackup).ConfigureAwait(true);
                }
                finally
                {
                    _hexView.Enabled = true;
                }
            }
            catch
            {
                if (!_hexView.IsSessionDisposed && docClosed)
                    OpenDocumentOnly(filePath, encoding, false);
                else if (_hexView.IsSessionDisposed)
                    ForceEndHexEditAndReload(filePath);
                throw;
            }

            LeaveHexEditMode(filePath, encoding);
            ShowStatusMessage(Lang.T("HexEdit.Saved", Path.GetFileName(filePath)), true);
        }
        finally
        {
            _hexEditTransitionInProgress = false;
        }
    }

    /// <summary>Used when the session is lost (a failed save disposed it): leave and reload.</summary>
    private void ForceEndHexEditAndReload(string filePath)
        => LeaveHexEditMode(filePath, _document?.Encoding ?? Encoding.UTF8);

    /// <summary>Ends edit mode; with a path the document and the hex view reopen that file, without
    /// it the hex view rereads the document's file, which drops the edit buffer.</summary>
    private void LeaveHexEditMode(string? reloadPath, Encoding? encoding)
    {
        _hexView.EndEditMode();
        _hexFindReplaceDlg?.Hide();
        UpdateTitleForEditMode();
        ApplyFileWatcher(_settings.WatchFileChanges);
        if (reloadPath != null && encoding != null)
        {
            OpenDocumentOnly(reloadPath, encoding, false);
            _hexView.OpenFile(reloadPath);
        }
        else if (_document != null)
        {
            _hexView.OpenFile(_document.FilePath);
        }
        UpdateHexStatus();
        UpdateMenuState();
    }

    /// <summary>Writes the edited bytes to another file; edit mode and the open file stay as they are.</summary>
    private async void SaveHexEditAs()
    {
        if (!_hexView.IsEditMode || _document == null) return;
        using var dlg = new SaveFileDialog
        {
            Title = Lang.T("HexEdit.SaveAsTitle"),
            FileName = Path.GetFileName(_document.FilePath),
            InitialDirectory = Path.GetDirectoryName(_document.FilePath),
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // The session reads the open file while writing, so the same path is saved in place.
        if (string.Equals(Path.GetFullPath(dlg.FileName), Path.GetFullPath(_document.FilePath), StringComparison.OrdinalIgnoreCase))
        {
            EndHexEditMode(save: true);
            return;
        }

        try
        {
            await _hexView.SaveEditSessionAsAsync(dlg.FileName).ConfigureAwait(true);
            ShowStatusMessage(Lang.T("HexEdit.Saved", Path.GetFileName(dlg.FileName)), true);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, Lang.T("HexEdit.SaveFailed", ex.Message), "Galvomex",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    #endregion

    #region HEX edit extras

    private void ShowHexEditChangeList()
    {
        var ranges = _hexView.GetChangedRanges();
        using var dlg = new HexListDialog(Lang.T("HexEdit.ChangeList.Title"),
            (Lang.T("HexEdit.ChangeList.Header.No"), 40), (Lang.T("HexEdit.ChangeList.Header.Type"), 64),
            (Lang.T("HexEdit.ChangeList.Header.Offset"), 110), (Lang.T("HexEdit.ChangeList.Header.Length"), 90),
            (Lang.T("HexEdit.ChangeList.Header.End"), 110));
        int no = 0;
        // Deleted ranges are in original-file offsets, the others in current offsets.
        foreach (var (offset, length, isDeleted) in ranges)
            dlg.AddRow($"{++no}", Lang.T(isDeleted ? "HexEdit.ChangeList.TypeDelete" : "HexEdit.ChangeList.TypeModify"),
                $"0x{offset:X8}", $"{length:N0}", $"0x{offset + length - 1:X8}");
        dlg.ShowDialog(this);
    }

    private async Task ExportHexSelectionAsync()
    {
        if (_hexView.SelectionRange is not var (start, end) || _document == null) return;
        using var dlg = new SaveFileDialog
        {
            Title = Lang.T("HexEdit.ExportTitle"),
            FileName = $"{Path.GetFileNameWithoutExtension(_document.FilePath)}_{start:X8}.bin",
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        try
        {
            using var fs = new FileStream(dlg.FileName, FileMode.Create, FileAccess.Write);
            var buf = new byte[1 << 16];
            for (long pos = start; pos <= end;)
            {
                int n = _hexView.ReadBytesAt(pos, buf, (int)Math.Min(buf.Length, end - pos + 1));
                if (n <= 0) break;
                await fs.WriteAsync(buf, 0, n).ConfigureAwait(true);
                pos += n;
            }
            ShowStatusMessage(Lang.T("HexEdit.Exported", (end - start + 1).ToString("N0"), dlg.FileName), true);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, Lang.T("HexEdit.ExportFailed", ex.Message), "Galvomex",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>Inserts a file's bytes at the edit caret, within the paste size limit.</summary>
    private async Task InsertFromFileAsync()
    {
        if (!_hexView.IsEditMode) return;
        using var dlg = new OpenFileDialog { Title = Lang.T("HexEdit.InsertFromFileTitle") };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        try
        {
            if (new FileInfo(dlg.FileName).Length > _settings.HexEditMaxPasteMB * 1024L * 1024L)
            {
                ShowStatusMessage(Lang.T("HexView.PasteTooLarge", _settings.HexEditMaxPasteMB.ToString()), true);
                return;
            }
            var data = await Task.Run(() => File.ReadAllBytes(dlg.FileName)).ConfigureAwait(true);
            _hexView.InsertBytesAtCaret(data);
            UpdateMenuState();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, Lang.T("HexEdit.InsertFailed", ex.Message), "Galvomex",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>Clipboard text as bytes in the document's encoding, inserted or overwritten per mode.</summary>
    private void PasteHexAsText()
    {
        if (!_hexView.IsEditMode || !Clipboard.ContainsText()) return;
        var bytes = (_document?.Encoding ?? Encoding.UTF8).GetBytes(Clipboard.GetText());
        if (bytes.Length > _settings.HexEditMaxPasteMB * 1024L * 1024L)
        {
            ShowStatusMessage(Lang.T("HexView.PasteTooLarge", _settings.HexEditMaxPasteMB.ToString()), true);
            return;
        }
        if (_hexView.InsertMode)
            _hexView.InsertBytesAtCaret(bytes);
        else
            _hexView.OverwriteBytesAtCaret(bytes);
        UpdateMenuState();
    }

    private void ShowHexHashDialog()
    {
        if (_hexView.SelectionRange is not var (start, end)) return;
        using var dlg = new HexHashDialog(_hexView, start, end - start + 1);
        dlg.ShowDialog(this);
    }

    private void ShowHexByteAnalysisDialog()
    {
        if (_hexView.SelectionRange is not var (start, end)) return;
        using var dlg = new HexByteAnalysisDialog(_hexView, start, end - start + 1);
        dlg.ShowDialog(this);
    }

    private void ShowHexFindReplaceDialog()
    {
        if (!_hexView.IsEditMode) return;
        if (_hexFindReplaceDlg == null || _hexFindReplaceDlg.IsDisposed)
            _hexFindReplaceDlg = new HexFindReplaceDialog(_hexView, _document?.Encoding ?? Encoding.UTF8);
        _hexFindReplaceDlg.TextEncoding = _document?.Encoding ?? Encoding.UTF8;
        if (_hexFindReplaceDlg.Visible)
            _hexFindReplaceDlg.Activate();
        else
            _hexFindReplaceDlg.Show(this);
    }

    private void ShowHexBookmarkListDialog()
    {
        using var dlg = new HexBookmarkListDialog(_hexView);
        dlg.ShowDialog(this);
    }

    #endregion
}
