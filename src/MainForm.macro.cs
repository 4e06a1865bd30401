/*
 * Records user actions as a macro and saves them as script files. The first call to
 * ToggleMacroRecording starts _macroRecorder; the next call stops it and, if anything was
 * recorded, asks for a name, builds the script and writes it into the user scripts folder under a
 * new unique file name, then rebuilds the script menu. Writing goes through WriteNewMacroAtomic,
 * so a macro file shows up only after it is fully written and never replaces an existing file. The
 * same folder backs the macro manager dialog, and MigrateLegacyMacroFolder copies macro files from
 * an older per-user folder into it without overwriting anything.
 */
using System;
using System.IO;
using System.Windows.Forms;
using LargeFileViewer.Dialogs;
using LargeFileViewer.Utils;

namespace LargeFileViewer;

public partial class MainForm
{
    // ------------------------------------------------------------------
    // 宏录制管理
    // ------------------------------------------------------------------

    private void ToggleMacroRecording()
    {
        // The recorder's own state decides whether this call stops or starts, so one menu action
        // toggles both ways; the menu text is refreshed separately by UpdateMacroRecordMenuItem.
        if (_macroRecorder.IsRecordingStarted)
        {
            _macroRecorder.Stop();

            // 录制的动作数为 0 → 不弹"保存"对话框，只给提示
            if (_macroRecorder.RecordedCount == 0)
            {
                // The same notice goes to the status bar as a temporary message and to a modal
                // box, and no file is written.
                ShowStatusMessage(Lang.T("Macro.Record.NoActions"), temporary: true);
                MessageBox.Show(this, Lang.T("Macro.Record.NoActions"),
                    Lang.T("Macro.Record.Stop"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // 提示保存
            string? name = Prompt.ShowDialog(
                Lang.T("Macro.Record.SavePrompt"),
                Lang.T("Macro.Record.SaveTitle"),
                this,
                Lang.T("Macro.Record.SaveDefault"));

            // A cancelled or blank name ends here: recording is already stopped, nothing is
            // written and no error is shown.
            if (string.IsNullOrWhiteSpace(name))
                return;

            try
            {
                string script = _macroRecorder.BuildScript(name, "");
                string folder = GetMacroFolder();
                Directory.CreateDirectory(folder);

                // 随机文件名，含短随机后缀防碰撞
                string fileName = $"macro_{DateTime.Now:yyyyMMdd_HHmmss}_{Guid.NewGuid():N}.js";
                // The file name joins a local timestamp to the second with a 32-hex-digit GUID in
                // "N" format, so two saves in the same second still get different names; the name
                // the user typed is not part of the file name.
                string filePath = Path.Combine(folder, fileName);
                // The temp-then-move write throws if the target already exists, and that exception
                // is reported by the catch below.
                WriteNewMacroAtomic(filePath, script);

                ShowStatusMessage(Lang.T("Macro.Record.SaveSuccess", name), temporary: true);
                // The menu is rebuilt only after a successful write; any failure jumps past it.
                RebuildScriptMenu();
            }
            catch (Exception ex)
            {
                // A failure in building the script, creating the folder or writing the file shows
                // only ex.Message; the recording stays stopped.
                MessageBox.Show(this, ex.Message, Lang.T("Common.Error"),
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        else
        {
            // Recording status is shown as a non-temporary message starting at count 0;
            // UpdateMacroRecordMenuItem rewrites it with the live count.
            _macroRecorder.Start();
            ShowStatusMessage(Lang.T("Macro.Record.Recording", 0), temporary: false);
        }
    }

    private void UpdateMacroRecordMenuItem()
    {
        // Returns quietly while the menu item does not exist yet.
        if (_macroRecordMI == null)
            return;

        _macroRecordMI.Text = _macroRecorder.IsRecordingStarted
            ? Lang.T("Macro.Record.Stop")
            : Lang.T("Macro.Record.Start");

        // Only while recording is the status line rewritten with the current RecordedCount; when
        // idle the status bar is left as it is.
        if (_macroRecorder.IsRecordingStarted)
        {
            ShowStatusMessage(Lang.T("Macro.Record.Recording", _macroRecorder.RecordedCount), temporary: false);
        }
    }

    private void OpenMacroManager()
    {
        // Without a script engine the manager is not opened and no message is shown.
        if (_scriptEngine == null)
            return;

        string folder = GetMacroFolder();
        // The folder is created before the dialog opens, so the dialog always receives an existing
        // directory even before the first macro is saved.
        Directory.CreateDirectory(folder);

        using var dlg = new MacroManagerDialog(_scriptEngine, folder);
        dlg.ShowDialog(this);
    }

    /// <summary>
    /// Saving, the manager dialog and migration all take the folder from AppPaths.UserScriptsDir.
    /// </summary>
    private string GetMacroFolder() => AppPaths.UserScriptsDir;

    /// <summary>
    /// 写一个新文件（Create-or-fail 语义，绝不覆盖已有文件）：先写临时文件再 Move。
    /// </summary>
    private static void WriteNewMacroAtomic(string path, string script)
    {
        // The temp file sits next to the target, e.g. macro_x.js.tmp beside macro_x.js, so the
        // move stays inside one directory.
        string tempPath = path + ".tmp";
        try
        {
            // Encoding.UTF8 makes File.WriteAllText write a UTF-8 byte-order mark before the
            // script text.
            File.WriteAllText(tempPath, script, System.Text.Encoding.UTF8);
            // The two-argument File.Move throws an IOException when the destination exists, which
            // gives the create-or-fail behaviour.
            File.Move(tempPath, path);  // 目标已存在时抛异常，绝不覆盖
        }
        finally
        {
            // After a successful move the temp file no longer exists; after a failure it is
            // deleted here. Delete errors are swallowed so they cannot replace the exception that
            // is already propagating.
            try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
        }
    }

    /// <summary>
    /// 迁移旧版 %APPDATA%\Galvomex\scripts 目录下的 macro_*.js 到新位置。
    /// 同名冲突时以内容哈希命名（macro_legacy_*.js）追加迁移；不删除旧目录。
    /// </summary>
    private static void MigrateLegacyMacroFolder()
    {
        // Any exception ends the migration silently, keeping the files copied so far; startup is
        // not interrupted.
        try
        {
            // The old location is a fixed subfolder of the roaming application data folder.
            string legacyDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Galvomex", "scripts");
            string newDir = AppPaths.UserScriptsDir;

            // Migration is skipped when there is no old folder or when both paths name the same
            // directory. They are compared as full paths, case-insensitively and without a
            // trailing backslash, so "C:\X\scripts\" and "c:\x\scripts" count as equal; otherwise
            // every file would clash with itself and be copied again under a hashed name.
            if (!Directory.Exists(legacyDir)
                || string.Equals(
                    Path.GetFullPath(legacyDir).TrimEnd('\\'),
                    Path.GetFullPath(newDir).TrimEnd('\\'),
                    StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            Directory.CreateDirectory(newDir);
            // Only top-level files matching macro_*.js are taken; subfolders and other files stay
            // behind.
            foreach (string src in Directory.GetFiles(legacyDir, "macro_*.js"))
            {
                string name = Path.GetFileName(src);
                string dst = Path.Combine(newDir, name);
                // On a name clash the copy is named from the first 16 hex characters (8 bytes) of
                // the SHA-256 of the source file's contents.
                if (File.Exists(dst))
                {
                    // 冲突改名追加迁移，不覆盖
                    string hash = Convert.ToHexString(
                        System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(src)))[..16];
                    dst = Path.Combine(newDir, $"macro_legacy_{hash}.js");
                }
                // When even the hashed name exists, the file is skipped; copying with overwrite
                // false means no existing file is ever replaced.
                if (!File.Exists(dst))
                    File.Copy(src, dst, false);  // 不 Move，保留旧目录作备份
            }
        }
        catch
        {
            // 迁移失败不阻塞启动
        }
    }
}
