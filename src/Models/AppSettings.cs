/*
 * Holds the viewer's saved preferences as one mutable object that System.Text.Json writes to, and
 * reads from, the path given by AppPaths.SettingsFile. Any property absent from the JSON keeps its
 * initializer value. Load either deserializes that file or builds defaults, using a language taken
 * from the OS UI culture, when the file is missing, unreadable or parses to null. Either way it
 * then merges AI provider presets and back-fills toolbar items before returning. Save serializes
 * the whole object back and logs rather than throws on failure. Helpers keep the search history
 * and recent-file lists newest-first and capped, and companion types carry AI provider settings
 * with a DPAPI-protected key, recent-file session data, grep presets, column guides and highlight
 * rules.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using LargeFileViewer.Diagnostics;
using LargeFileViewer.Utils;
using DiagnosticsStopwatch = System.Diagnostics.Stopwatch;

namespace LargeFileViewer.Models
{
    /// <summary>
    /// アプリケーション設定。JSON形式で設定ファイルに保存/読み込み
    /// </summary>
    public sealed class AppSettings
    {
        // === フォント ===
        public string FontName { get; set; } = "Consolas";
        public float FontSize { get; set; } = 10f;

        // === 表示 ===
        public bool ShowHeader { get; set; } = true;
        public bool ShowRuler { get; set; } = true;
        public bool ShowFooter { get; set; } = true;
        public bool ShowLineNumbers { get; set; } = true;
        public bool ShowControlChars { get; set; } = false;
        public bool ShowLf { get; set; } = true;
        public bool ShowCr { get; set; } = true;
        public bool ShowTab { get; set; } = true;
        public bool ShowSpace { get; set; } = true;
        public int TabWidth { get; set; } = 4;

        // === tail -f モード ===
        public bool TailPauseOnScroll { get; set; } = true;
        public bool TailHighlightNewLines { get; set; } = true;
        public string TailNewLineColor { get; set; } = "#2EA08C"; // 青緑系の水色（既定）
        public int TailPollIntervalMs { get; set; } = 500;

        // tail 監視パターン設定
        // - TailWatchPattern : 監視対象の文字列または正規表現（空欄なら監視モードのトリガー機能は無効）
        // - TailWatchIsRegex : 正規表現モード。OFF なら単純文字列包含
        // - TailWatchBookmark: 検出行にブックマーク自動マーク（既定 ON）
        // - TailWatchStop    : 検出で追従を停止（既定 OFF。ON なら「Tailモード解除」と同等）
        public string TailWatchPattern { get; set; } = "";
        public bool TailWatchIsRegex { get; set; } = false;
        public bool TailWatchBookmark { get; set; } = true;
        public bool TailWatchStop { get; set; } = false;

        // === 外部エディタ連携 ===
        public string ExternalEditor { get; set; } = "";   // 例: code, notepad.exe, こちらが空なら拡張子自動判定
        /// <summary>
        /// The default is only the file placeholder wrapped in double quotes; {line} and {col} take
        /// part only if the user adds them to this string.
        /// </summary>
        public string ExternalEditorArgs { get; set; } = "\"{file}\"";  // placeholders: {file}, {line}, {col}
        // 外部エディタで保存してから戻ってきたらファイルを自動再読み込みするか
        public bool WatchFileChanges { get; set; } = false;

        // === 表示モード ===
        public string WrapMode { get; set; } = "NoWrap";  // NoWrap / WrapToWindow / WrapToColumn
        public int WrapColumn { get; set; } = 80;

        // === テーマ ===
        public string ThemeName { get; set; } = "Light";

        // === ログレベル色分け ===
        /// <summary>ログレベル色分けルール</summary>
        public List<LogLevelRule> LogLevelRules { get; set; } = new();
        /// <summary>拡張子ごとのルールプリセット</summary>
        public Dictionary<string, List<LogLevelRule>> ExtensionPresets { get; set; } = new();
        /// <summary>開いたファイルの拡張子に合うプリセットを自動適用するか</summary>
        public bool AutoApplyExtensionPreset { get; set; }

        // === 前回使用テーマの記録（カスタムテーマをJSONで読み込んだ時に復帰できるように） ===
        // ユーザーが外部JSONを指定してロードした場合、名前だけでは復帰できないため
        // フルパスとテーマ名の両方を保存しておく
        public string LastThemeName { get; set; } = "";
        public string LastThemeJsonPath { get; set; } = "";

        // === UI言語 ===
        public string Language { get; set; } = "ja";

        // === vi ライクモード ===
        public bool ViMode { get; set; } = false;
        /// <summary>
        /// vi キー処理スタイル。
        /// </summary>
        public ViBindingStyle ViBindingStyle { get; set; } = ViBindingStyle.Vim;
        /// <summary>
        /// vi キーを高優先でディスパッチするかのマスタースイッチ。
        /// </summary>
        public bool ViKeyPriority { get; set; } = true;

        // === バイナリ判定 ===
        /// <summary>
        /// バイナリと判定されたときに確認ダイアログを出すかどうか。
        /// </summary>
        public bool ShowBinaryDetectionDialog { get; set; } = true;

        // === 圧縮/大ファイル検出時のオート応答 ===
        // CompressedFileAction : 圧縮ファイル開く時のデフォルトアクション（"ask|decompress|hex|cancel"）
        public CompressedFileAction CompressedFileAction { get; set; } = CompressedFileAction.Ask;

        // === キーバインド設定 ===
        // 値は Command の int キャスト。
        public Dictionary<string, int> KeyBindings { get; set; } = new();

        // === SyntaxHighlight ===
        /// <summary>
        /// ログレベル色分けなどシンタックスハイライトを有効にするか。
        /// </summary>
        public bool SyntaxHighlight { get; set; } = false;

        // === const.cs の const を設定化 ===
        /// <summary>長行ハイライトの閾値（KB）。</summary>
        public int LongLineThresholdKB { get; set; } = AppConstants.LongLineThresholdKB_Default;
        /// <summary>ブックマーク過多警告トーストを出すか。既定 ON。</summary>
        public bool BookmarkSizeWarning { get; set; } = true;

        // === 16進編集モード (HexEditCommand) ===
        /// <summary>上書き保存前にバックアップ (.bak) を作成するか。既定 ON。</summary>
        public bool HexEditCreateBackup { get; set; } = true;
        /// <summary>Insert モード時の既定値。true=挿入 / false=上書き。既定 false。</summary>
        public bool HexEditInsertModeDefault { get; set; } = false;
        /// <summary>paste コマンドで読み込む seed バイナリの上限 MB。</summary>
        public int HexEditMaxPasteMB { get; set; } = AppConstants.HexEditMaxPasteMBDefault;
        /// <summary>16進編集開始時に既定差分を確認するか。既定 true。</summary>
        public bool HexEditConfirmOnStart { get; set; } = true;

        // === 旧 C 設定の支援追加 ===
        /// <summary>16進表示時の1行あたりバイト数（既定 16）</summary>
        public int HexBytesPerRow { get; set; } = 16;
        /// <summary>行番号エリアの幅 byte。既定 128。</summary>
        public int LineNumberAreaWidth { get; set; } = 128;
        /// <summary>caret の点滅間隔 ms。既定 500。</summary>
        public int CaretBlinkInterval { get; set; } = 500;
        /// <summary>16進検索のウィンドウ読込サイズ byte。既定 4096。</summary>
        public int HexSearchBufferSize { get; set; } = 4096;
        /// <summary>ミニマップの幅 px。既定 80。</summary>
        public int MinimapWidth { get; set; } = 80;
        /// <summary>コピー対象に取得する最大行数（0=無制限）。</summary>
        public int MaxCopyLines { get; set; } = AppConstants.MaxCopyLinesDefault;
        /// <summary>選択時に自動でクリップボードにコピーするか。既定 OFF。</summary>
        public bool AutoCopyOnSelect { get; set; } = false;

        // === マウス操作の改善 ===
        /// <summary>マウスホイール1ノッチあたりのスクロール行数。既定 3。</summary>
        public int WheelScrollLines { get; set; } = 3;
        /// <summary>↑↓ボタンクリックでの最小スクロール行数。既定 1。</summary>
        public int ScrollBarSmallChange { get; set; } = 1;
        /// <summary>BAR クリックでの最小スクロール行数。</summary>
        public int ScrollBarPageLines { get; set; } = AppConstants.ScrollBarPageLinesDefault;
        /// <summary>長行ハイライトの文字数閾値。既定 100。</summary>
        public int LongLineHighlightChars { get; set; } = 100;
        /// <summary>長行ハイライトの背景色（Hex色）。既定 "#ffc8c8"。</summary>
        public string LongLineHighlightColor { get; set; } = "#ffc8c8";
        /// <summary>検索ハイライトの追加色。既定 空。</summary>
        public List<string> SearchHighlightColors { get; set; } = new();

        /// <summary>フッター項目の表示順と表示/非表示</summary>
        public List<FooterItemSetting> FooterItems { get; set; } = DefaultFooterItems();

        /// <summary>カラム罫線。指定列位置に縦線を引く。</summary>
        public List<ColumnGuide> ColumnGuides { get; set; } = new();

        /// <summary>ツールバー項目（順序と表示/非表示）</summary>
        public List<ToolbarItemSetting> ToolbarItems { get; set; } = DefaultToolbarItems();

        /// <summary>Csv偶数行の背景色。null = 無効。</summary>
        public string CsvEvenRowColor { get; set; } = "#F5F5F5";

        // === AI スクリプト ===
        /// <summary>AI スクリプトのタイムアウト秒数。既定 30。</summary>
        public int ScriptTimeoutSeconds { get; set; } = 30;
        /// <summary>AI スクリプトの JS エンジンメモリ制限 MB。既定 0（無制限）。</summary>
        public int ScriptMemoryLimitMB { get; set; } = 0;
        /// <summary>AI スクリプト実行時にログウィンドウを自動表示するか。既定 ON。</summary>
        public bool AutoOpenScriptLog { get; set; } = true;

        // === セッション保存 ===
        public bool SaveSessionEnabled { get; set; } = true;

        /// <summary>Folding mode: Off / Auto / Json / Xml.</summary>
        public string FoldingMode { get; set; } = "Auto";

        /// <summary>マルチファイル Grep のパターンプリセット</summary>
        public List<GrepPreset> GrepPresets { get; set; } = new();

        /// <summary>検索キーワード履歴（最新が先頭、重複は除去）</summary>
        public List<string> SearchHistory { get; set; } = new();
        /// <summary>
        /// Read on each AddSearchHistory call, so lowering it trims the list only at the next add;
        /// with 0 the list ends up empty after every add (Count 1 &gt; 0, so RemoveRange(0, 1)).
        /// </summary>
        public int MaxSearchHistory { get; set; } = 20;

        /// <summary>
        /// Moves the keyword to the front instead of duplicating it. List.Remove uses ordinary
        /// case-sensitive string equality, so "Error" and "error" are kept as separate entries.
        /// Example: [b, a, c] plus "a" becomes [b, c] after the removal, then [a, b, c] after the
        /// insert. Because every add removes before it inserts, this method never creates
        /// duplicates.
        /// </summary>
        public void AddSearchHistory(string keyword)
        {
            // Null or empty searches are dropped so a blank query never takes a history slot.
            if (string.IsNullOrEmpty(keyword)) return;
            SearchHistory.Remove(keyword);
            SearchHistory.Insert(0, keyword);
            // With the default cap of 20, a 21st entry triggers RemoveRange(20, 1), which drops
            // the oldest item at the tail.
            if (SearchHistory.Count > MaxSearchHistory)
                SearchHistory.RemoveRange(MaxSearchHistory, SearchHistory.Count - MaxSearchHistory);
        }

        /// <summary>最近開いたファイル（最新が先頭、最大20件）</summary>
        public List<string> RecentFiles { get; set; } = new();
        /// <summary>
        /// This one cap limits both RecentFiles and RecentEntries.
        /// </summary>
        public int MaxRecentFiles { get; set; } = 20;

        /// <summary>最近開いたファイルエントリ（ファイルパス＋スクロール位置＋検索文字列）</summary>
        public List<RecentFileEntry> RecentEntries { get; set; } = new();

        /// <summary>
        /// Keeps two parallel lists in step: plain paths, and entries with session data. Paths are
        /// compared exactly, so a different case or separator style makes a separate entry. The old
        /// entry is replaced by a fresh RecentFileEntry, so its ScrollOffset, ApproxLine and
        /// SearchText are discarded. A caller that wants to restore them must read them before this
        /// call, or set them again afterwards through UpdateRecentEntrySession.
        /// </summary>
        public void AddRecentFile(string path)
        {
            RecentFiles.Remove(path);
            RecentFiles.Insert(0, path);
            if (RecentFiles.Count > MaxRecentFiles)
                RecentFiles.RemoveRange(MaxRecentFiles, RecentFiles.Count - MaxRecentFiles);

            // RemoveAll, not Remove, so every entry with this path goes, including repeats that a
            // hand-edited settings file may hold.
            RecentEntries.RemoveAll(e => e.FilePath == path);
            // Local time is stored, which matches the DateTime.Now comparison in
            // LastOpenedDisplay.
            RecentEntries.Insert(0, new RecentFileEntry { FilePath = path, LastOpened = DateTime.Now });
            if (RecentEntries.Count > MaxRecentFiles)
                RecentEntries.RemoveRange(MaxRecentFiles, RecentEntries.Count - MaxRecentFiles);
        }

        /// <summary>
        /// Clears the path from both lists. RecentFiles.Remove drops only the first match, while
        /// RemoveAll on the entries drops every match.
        /// </summary>
        public void RemoveRecentEntry(string path)
        {
            RecentFiles.Remove(path);
            RecentEntries.RemoveAll(e => e.FilePath == path);
        }

        /// <summary>最近開いたファイルのセッション情報（スクロール位置＋検索文字列）を更新</summary>
        public void UpdateRecentEntrySession(string path, long scrollOffset, long approxLine, string searchText)
        {
            // Updates only the first entry with this path. If the path was never added, or was
            // trimmed off by the cap, the call does nothing and no entry is created.
            var entry = RecentEntries.FirstOrDefault(e => e.FilePath == path);
            if (entry != null)
            {
                entry.ScrollOffset = scrollOffset;
                entry.ApproxLine = approxLine;
                entry.SearchText = searchText;
            }
        }

        /// <summary>保存されたハイライトルール（次回起動時に復元する）</summary>
        public List<SavedHighlightRule> HighlightRules { get; set; } = new();

        // === 起動時更新チェック ===

        public bool UpdateCheckEnabled { get; set; } = true;
        /// <summary>
        /// Null means no check time has been stored; it is written as JSON null.
        /// </summary>
        public DateTime? LastUpdateCheckUtc { get; set; }
        public string LastNotifiedVersionSite { get; set; } = "";
        public string LastNotifiedVersionStore { get; set; } = "";
        public string SkippedVersionSite { get; set; } = "";
        public string SkippedVersionStore { get; set; } = "";
        /// <summary>JSON version manifest read by UpdateCheckService (version, notes, notesUrl, downloadUrl).</summary>
        public string UpdateManifestUrl { get; set; } = "https://www.support.example/soft/update.json";

        // === AI プロバイダー設定 ===
        public bool AiEnabled { get; set; } = false;
        public string AiSelectedProvider { get; set; } = "";
        /// <summary>
        /// Keyed by provider name. Load adds entries only for preset names missing here and never
        /// overwrites an entry the user already has.
        /// </summary>
        public Dictionary<string, AiProviderConfig> AiProviders { get; set; } = new();

        // === 常駐化 ===
        public bool ResidentInTray { get; set; } = false;
        public bool MinimizeToTray { get; set; } = false;

        // === UI ===
        public bool ShiftOpenInNewWindow { get; set; } = true;
        public string TileDirection { get; set; } = "Horizontal";  // "Horizontal" or "Vertical"

        // === 追加設定 ===
        // C版ビューワー互換拡張 パフォーマンス設定
        /// <summary>オフセット表示モードの1行あたりの最大バイト数</summary>
        public int MaxLineBytesPerRow { get; set; } = AppConstants.MaxLineBytesPerRowDefault;
        /// <summary>ワードラップのキャッシュ上限エントリ数</summary>
        public int WrapCacheSize { get; set; } = AppConstants.WrapCacheSizeDefault;
        /// <summary>オフセット表示で何行おきに疎インデックスを作るか</summary>
        public int LineIndexInterval { get; set; } = AppConstants.LineIndexIntervalDefault;

        // ウィンドウ位置・サイズ（次回起動時に復元）
        public int WindowX { get; set; } = -1;
        public int WindowY { get; set; } = -1;
        public int WindowWidth { get; set; } = 1024;
        public int WindowHeight { get; set; } = 768;

        /// <summary>
        /// Recomputed from AppPaths.SettingsFile on every access; it is not cached in this class.
        /// </summary>
        private static string SettingsPath => AppPaths.SettingsFile;

        /// <summary>
        /// Writes every public property with the shared options. ApiKey is JsonIgnore, so only
        /// ApiKeyEncrypted reaches disk. Any exception from serializing or writing is caught and
        /// logged, so callers get no signal that the save failed.
        /// </summary>
        public void Save()
        {
            // Taken before the try so that both the success log and the failure log can report
            // elapsed milliseconds.
            var sw = DiagnosticsStopwatch.GetTimestamp();
            try
            {
                var json = JsonSerializer.Serialize(this, _options);
                File.WriteAllText(SettingsPath, json);
                GalvomexLog.Debug(GalvomexLogCategory.Settings, "Settings saved",
                    LogField.PrivatePath("path", SettingsPath), LogField.Safe("elapsedMs", Math.Round(DiagnosticsStopwatch.GetElapsedTime(sw).TotalMilliseconds, 3)));
            }
            catch (Exception ex)
            {
                GalvomexLog.Exception(GalvomexLogCategory.Settings, ex, "Settings save failed",
                    LogField.PrivatePath("path", SettingsPath), LogField.Safe("elapsedMs", Math.Round(DiagnosticsStopwatch.GetElapsedTime(sw).TotalMilliseconds, 3)));
            }
        }

        /// <summary>
        /// Returns a new list on each call, so two AppSettings instances never share one footer
        /// list. All eight items start enabled, in display order.
        /// </summary>
        public static List<FooterItemSetting> DefaultFooterItems() => new()
        {
            new() { Type = FooterItemType.LineInfo,    Enabled = true },
            new() { Type = FooterItemType.ColInfo,     Enabled = true },
            new() { Type = FooterItemType.CharInfo,    Enabled = true },
            new() { Type = FooterItemType.Offset,      Enabled = true },
            new() { Type = FooterItemType.Selection,   Enabled = true },
            new() { Type = FooterItemType.FileSize,    Enabled = true },
            new() { Type = FooterItemType.Encoding,    Enabled = true },
            new() { Type = FooterItemType.LineEnding,  Enabled = true },
        };

        /// <summary>
        /// Returns a new list on each call. It is both the property initializer and the reference
        /// that NormalizeToolbarItems compares against. Visible buttons come first, in display
        /// order with repeated Separator entries, followed by the extra buttons that are hidden by
        /// default.
        /// </summary>
        public static List<ToolbarItemSetting> DefaultToolbarItems() => new()
        {
            new() { Type = ToolbarItemType.Open,        Visible = true },
            new() { Type = ToolbarItemType.Separator,   Visible = true },
            new() { Type = ToolbarItemType.Search,      Visible = true },
            new() { Type = ToolbarItemType.FindNext,    Visible = true },
            new() { Type = ToolbarItemType.GoToLine,    Visible = true },
            new() { Type = ToolbarItemType.Filter,      Visible = true },
            new() { Type = ToolbarItemType.Separator,   Visible = true },
            new() { Type = ToolbarItemType.BookmarkList, Visible = true },
            new() { Type = ToolbarItemType.Navigator,    Visible = true },
            new() { Type = ToolbarItemType.AiQuestion,   Visible = true },
            new() { Type = ToolbarItemType.Separator,   Visible = true },
            new() { Type = ToolbarItemType.Highlight,   Visible = true },
            new() { Type = ToolbarItemType.Separator,   Visible = true },
            new() { Type = ToolbarItemType.ColumnView,  Visible = true },
            new() { Type = ToolbarItemType.HexView,     Visible = true },
            new() { Type = ToolbarItemType.Separator,   Visible = true },
            new() { Type = ToolbarItemType.Tail,        Visible = true },
            new() { Type = ToolbarItemType.Separator,   Visible = true },
            new() { Type = ToolbarItemType.ControlChars, Visible = true },
            new() { Type = ToolbarItemType.Minimap,      Visible = true },
            new() { Type = ToolbarItemType.FoldToggle,   Visible = true },
            new() { Type = ToolbarItemType.Separator,   Visible = true },
            new() { Type = ToolbarItemType.WrapToggle,   Visible = true },
            new() { Type = ToolbarItemType.Separator,   Visible = true },
            new() { Type = ToolbarItemType.Encoding,    Visible = true },
            // 追加ボタン（デフォルト非表示）
            new() { Type = ToolbarItemType.FindDialog,   Visible = false },
            new() { Type = ToolbarItemType.FindPrev,     Visible = false },
            new() { Type = ToolbarItemType.RangeSearch,  Visible = false },
            new() { Type = ToolbarItemType.GoToTimestamp,Visible = false },
            new() { Type = ToolbarItemType.NavBack,      Visible = false },
            new() { Type = ToolbarItemType.NavForward,   Visible = false },
            new() { Type = ToolbarItemType.Reload,       Visible = false },
            new() { Type = ToolbarItemType.PrintPreview, Visible = false },
            new() { Type = ToolbarItemType.FileInfo,     Visible = false },
            new() { Type = ToolbarItemType.BookmarkToggle, Visible = false },
            new() { Type = ToolbarItemType.NextBookmark, Visible = false },
            new() { Type = ToolbarItemType.MultiFileGrep, Visible = false },
            new() { Type = ToolbarItemType.Aggregate,   Visible = false },
            new() { Type = ToolbarItemType.RegexExtract, Visible = false },
            new() { Type = ToolbarItemType.FileHighlight, Visible = false },
            new() { Type = ToolbarItemType.LongLine,     Visible = false },
            new() { Type = ToolbarItemType.EncodingError, Visible = false },
            new() { Type = ToolbarItemType.AiScript,    Visible = false },
            new() { Type = ToolbarItemType.AiHighlight, Visible = false },
            new() { Type = ToolbarItemType.ExternalEditor, Visible = false },
            new() { Type = ToolbarItemType.AlwaysOnTop, Visible = false },
        };

        /// <summary>
        /// The parameterless constructor runs the initializers first, then JSON values replace
        /// them. A collection present in the file, such as ToolbarItems, fully replaces the default
        /// list rather than merging into it, which is why it is normalized afterwards.
        /// </summary>
        public static AppSettings Load()
        {
            var sw = DiagnosticsStopwatch.GetTimestamp();
            try
            {
                // A missing file is not an error; control falls through to the defaults without an
                // exception log.
                if (File.Exists(SettingsPath))
                {
                    var json = File.ReadAllText(SettingsPath);
                    // Returns null only for a literal JSON null; malformed JSON throws and lands
                    // in the catch below.
                    var loaded = JsonSerializer.Deserialize<AppSettings>(json, _options);
                    if (loaded != null)
                    {
                        // This try also covers the two post-load steps, so an exception from the
                        // preset merge or the normalization discards the loaded settings and
                        // defaults are returned instead.
                        loaded.MergeProviderPresets();
                        loaded.NormalizeToolbarItems();
                        GalvomexLog.Info(GalvomexLogCategory.Settings, "Settings loaded",
                            LogField.PrivatePath("path", SettingsPath), LogField.Safe("language", loaded.Language),
                            LogField.Safe("theme", loaded.ThemeName), LogField.Safe("saveSession", loaded.SaveSessionEnabled),
                            LogField.Safe("elapsedMs", Math.Round(DiagnosticsStopwatch.GetElapsedTime(sw).TotalMilliseconds, 3)));
                        return loaded;
                    }
                }
            }
            catch (Exception ex)
            {
                // Read, parse and post-load failures all end here, and execution then continues to
                // build defaults, so the on-disk file is left untouched until the next Save.
                GalvomexLog.Exception(GalvomexLogCategory.Settings, ex, "Settings load failed; using defaults",
                    LogField.PrivatePath("path", SettingsPath), LogField.Safe("elapsedMs", Math.Round(DiagnosticsStopwatch.GetElapsedTime(sw).TotalMilliseconds, 3)));
            }

            // The OS language is detected only when no usable file exists. A loaded file keeps its
            // stored Language, and a file that lacks a Language property gets the initializer
            // value "ja", not the detected one.
            var defaults = new AppSettings { Language = DetectDefaultLanguage() };
            defaults.MergeProviderPresets();
            defaults.NormalizeToolbarItems();
            GalvomexLog.Info(GalvomexLogCategory.Settings, "Default settings created",
                LogField.PrivatePath("path", SettingsPath), LogField.Safe("language", defaults.Language),
                LogField.Safe("elapsedMs", Math.Round(DiagnosticsStopwatch.GetElapsedTime(sw).TotalMilliseconds, 3)));
            return defaults;
        }

        /// <summary>
        /// An empty or null list is replaced wholesale by the defaults. Otherwise each default
        /// button type missing from the saved list is appended at the end with its default
        /// visibility. The order and visibility the user saved are never changed, and duplicates
        /// already in the list are left as they are. Example: a saved list without AlwaysOnTop
        /// gains one hidden AlwaysOnTop entry at the end.
        /// </summary>
        private void NormalizeToolbarItems()
        {
            // Null is possible when the JSON holds "ToolbarItems": null.
            if (ToolbarItems == null || ToolbarItems.Count == 0)
            {
                ToolbarItems = DefaultToolbarItems();
                return;
            }
            foreach (var item in DefaultToolbarItems())
            {
                // Separators occur many times in the defaults and cannot be matched by type, so a
                // saved list without separators stays without them.
                if (item.Type == ToolbarItemType.Separator) continue;
                if (!ToolbarItems.Any(x => x.Type == item.Type))
                {
                    ToolbarItems.Add(new ToolbarItemSetting { Type = item.Type, Visible = item.Visible });
                }
            }
        }

        /// <summary>
        /// Adds a config for each preset name not yet present, using the preset's URL and default
        /// model. The new config has an empty key and TimeoutSec 60. Entries already in the
        /// dictionary keep their URL, model and key even if the preset now differs.
        /// </summary>
        private void MergeProviderPresets()
        {
            foreach (var preset in AiProviderPresetLoader.Load())
            {
                // If the preset loader yields two presets with the same name, the first one wins
                // because the second finds the key already present.
                if (!AiProviders.ContainsKey(preset.Name))
                {
                    AiProviders[preset.Name] = new AiProviderConfig
                    {
                        Url = preset.Url,
                        Model = preset.DefaultModel,
                    };
                }
            }
        }

        /// <summary>OS の言語を検出（対応外の言語は英語にフォールバック）</summary>
        private static string DetectDefaultLanguage()
        {
            // Only a failure while reading the culture returns "ja"; a culture that is read but
            // not supported falls back to "en" below.
            try
            {
                var culture = System.Globalization.CultureInfo.CurrentUICulture;
                var lang = culture.TwoLetterISOLanguageName;
                // Worked cases: zh-HK gives TwoLetterISOLanguageName "zh" and a Name starting with
                // "zh-HK", so the result is "zh-TW". zh-SG gives "zh-CN", and fr-FR gives "en".
                return lang switch
                {
                    "ja" => "ja",
                    "de" => "de",
                    "es" => "es",
                    "ko" => "ko",
                    "ru" => "ru",
                    "zh" => culture.Name.StartsWith("zh-TW", StringComparison.OrdinalIgnoreCase)
                            || culture.Name.StartsWith("zh-HK", StringComparison.OrdinalIgnoreCase)
                            || culture.Name.StartsWith("zh-MO", StringComparison.OrdinalIgnoreCase) ? "zh-TW" : "zh-CN",
                    _ => "en", // languages: en, ja, zh-CN, zh-TW, de, es, ko, ru
                };
            }
            catch { return "ja"; }
        }

        /// <summary>
        /// One shared instance is used for both Serialize and Deserialize, and only indentation is
        /// changed. Property names stay as declared, unknown JSON properties are ignored, and enums
        /// such as CompressedFileAction, ViBindingStyle, FooterItemType and ToolbarItemType are
        /// stored as numbers. Reordering enum members therefore changes the meaning of existing
        /// settings files.
        /// </summary>
        private static readonly JsonSerializerOptions _options = new()
        {
            WriteIndented = true,
        };
    }

    /// <summary>AI プロバイダー設定</summary>
    public sealed class AiProviderConfig
    {
        /// <summary>
        /// The plaintext never reaches JSON. The getter decrypts on every access and the setter
        /// encrypts at once. The stored form is protected with Windows DPAPI under the current user
        /// scope, so a settings file used under another Windows account reads back as an empty key
        /// and logs a warning.
        /// </summary>
        [JsonIgnore]
        public string ApiKey
        {
            get => DecryptKey(ApiKeyEncrypted);
            set => ApiKeyEncrypted = EncryptKey(value);
        }

        /// <summary>
        /// Turns the key into UTF-8 bytes, protects them with no extra entropy, and stores the
        /// result as Base64 text. An empty input stays "". On failure the warning is logged and ""
        /// is stored, so the previous encrypted value is overwritten.
        /// </summary>
        private static string EncryptKey(string plain)
        {
            if (string.IsNullOrEmpty(plain)) return "";
            try
            {
                var encrypted = System.Security.Cryptography.ProtectedData.Protect(
                    System.Text.Encoding.UTF8.GetBytes(plain), null,
                    System.Security.Cryptography.DataProtectionScope.CurrentUser);
                return Convert.ToBase64String(encrypted);
            }
            catch (Exception ex) { GalvomexLog.Warn(GalvomexLogCategory.Settings, "APIキー暗号化失敗", LogField.Safe("error", ex.Message)); return ""; }
        }

        /// <summary>
        /// Reverses EncryptKey: Base64 decode, Unprotect, UTF-8 decode. Invalid Base64, or data
        /// protected for another user, throws inside the try, and the caller receives "" instead of
        /// an exception.
        /// </summary>
        private static string DecryptKey(string encrypted)
        {
            if (string.IsNullOrEmpty(encrypted)) return "";
            try
            {
                var decrypted = System.Security.Cryptography.ProtectedData.Unprotect(
                    Convert.FromBase64String(encrypted), null,
                    System.Security.Cryptography.DataProtectionScope.CurrentUser);
                return System.Text.Encoding.UTF8.GetString(decrypted);
            }
            catch (Exception ex) { GalvomexLog.Warn(GalvomexLogCategory.Settings, "APIキー復号失敗（設定を再入力してください）", LogField.Safe("error", ex.Message)); return ""; }
        }

        public string Url { get; set; } = "";
        public string ApiKeyEncrypted { get; set; } = "";
        public string Model { get; set; } = "";
        public int TimeoutSec { get; set; } = 60;
    }

    /// <summary>最近開いたファイルのエントリ</summary>
    public sealed class RecentFileEntry
    {
        public string FilePath { get; set; } = "";
        /// <summary>
        /// The initializer is used only when the JSON has no LastOpened value; a stored value
        /// replaces it.
        /// </summary>
        public DateTime LastOpened { get; set; } = DateTime.Now;
        /// <summary>最後のスクロール位置（バイトオフセット）</summary>
        public long ScrollOffset { get; set; }
        /// <summary>最後のスクロール位置（概算行番号）</summary>
        public long ApproxLine { get; set; }
        /// <summary>最後に検索した文字列</summary>
        public string SearchText { get; set; } = "";

        /// <summary>最終アクセス日時の表示用文字列（すぐ/X分前/X時間前/X日前/年月日）</summary>
        public string LastOpenedDisplay
        {
            // Has no setter, so System.Text.Json writes this computed snapshot into the settings
            // file but ignores it when reading back.
            get
            {
                // A LastOpened in the future gives a negative span, which is under one minute and
                // so shows as "just now".
                var diff = DateTime.Now - LastOpened;
                if (diff.TotalMinutes < 1) return Lang.T("Recent.JustNow");
                // Counts are truncated, not rounded. Example: 90 minutes gives TotalHours 1.5,
                // which is below 24 hours, so the hours text is shown with 1.
                if (diff.TotalHours < 1) return Lang.T("Recent.MinutesAgo", (int)diff.TotalMinutes);
                if (diff.TotalDays < 1) return Lang.T("Recent.HoursAgo", (int)diff.TotalHours);
                // Example: 3.9 days shows with 3; from 7 days onward the absolute date is used
                // instead.
                if (diff.TotalDays < 7) return Lang.T("Recent.DaysAgo", (int)diff.TotalDays);
                // In a .NET custom format, "/" is the current culture's date separator, so the
                // output can differ from yyyy/MM/dd on some cultures.
                return LastOpened.ToString("yyyy/MM/dd");
            }
        }
    }

    /// <summary>マルチファイル Grep のパターンプリセット</summary>
    public sealed class GrepPreset
    {
        public string Name { get; set; } = "";
        public string Pattern { get; set; } = "";
        public string ExcludePattern { get; set; } = "";
        public bool IsRegex { get; set; }
        public bool CaseSensitive { get; set; }
    }

    /// <summary>カラム罫線</summary>
    public sealed class ColumnGuide
    {
        public int Column { get; set; } = 80;  // 1-based
        public string Color { get; set; } = "#808080";
        /// <summary>
        /// Parses the stored string on every call instead of caching it; a value that cannot be
        /// parsed falls back to Gray rather than throwing.
        /// </summary>
        public System.Drawing.Color GetColor()
        {
            try { return System.Drawing.ColorTranslator.FromHtml(Color); }
            catch { return System.Drawing.Color.Gray; }
        }
    }

    public sealed class FooterItemSetting
    {
        public FooterItemType Type { get; set; }
        /// <summary>
        /// Defaults to true, so a JSON entry without Enabled is shown.
        /// </summary>
        public bool Enabled { get; set; } = true;
    }

    // === ハイライト ===
    public sealed class HighlightRule
    {
        /// <summary>
        /// All rule properties are init-only, so the cached regex built from Keyword, MatchCase and
        /// IsRegex cannot become stale after construction.
        /// </summary>
        public string Keyword { get; init; } = string.Empty;
        public Color ForeColor { get; init; } = Color.Empty;
        public Color? BackColor { get; init; }
        public bool MatchCase { get; init; }
        public bool IsRegex { get; init; }
        public bool IsSearchRule { get; init; }
        public bool IsFileRule { get; init; }

        private System.Text.RegularExpressions.Regex? _cachedRegex;
        /// <summary>
        /// Returns null for non-regex rules, an empty keyword, or a pattern that fails to parse. A
        /// failed parse is not remembered, so each later call tries to build it again and hits the
        /// catch again. A successful Regex is built once per rule and reused, which matters because
        /// Compiled makes construction costly.
        /// </summary>
        public System.Text.RegularExpressions.Regex? GetRegex()
        {
            if (!IsRegex || string.IsNullOrEmpty(Keyword)) return null;
            if (_cachedRegex is not null) return _cachedRegex;
            try
            {
                // Example: MatchCase false yields Compiled | IgnoreCase; MatchCase true yields
                // Compiled alone.
                var opts = System.Text.RegularExpressions.RegexOptions.Compiled
                       | (MatchCase ? System.Text.RegularExpressions.RegexOptions.None
                                    : System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                _cachedRegex = new System.Text.RegularExpressions.Regex(Keyword, opts);
            }
            catch { _cachedRegex = null; }
            return _cachedRegex;
        }
    }

    /// <summary>
    /// HighlightRule の設定ファイル保存用（SavedHighlightRule）
    /// </summary>
    public sealed class SavedHighlightRule
    {
        /// <summary>
        /// Colors are kept as hex strings, black text on yellow by default. There are no
        /// IsSearchRule or IsFileRule fields, so those flags of HighlightRule are not saved.
        /// </summary>
        public string Keyword { get; set; } = "";
        public string ForeColor { get; set; } = "#000000";  // Hex形式
        public string BackColor { get; set; } = "#FFFF00";
        public bool MatchCase { get; set; }
        public bool IsRegex { get; set; }
    }

    /// <summary>
    /// ハイライトのマッチ結果
    /// </summary>
    public readonly record struct HighlightMatch(
        int StartIndex,
        int Length,
        Color ForeColor,
        Color? BackColor);
}
