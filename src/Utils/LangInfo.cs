namespace LargeFileViewer.Utils;

/// <summary>言語ファイルの情報を保持するレコード</summary>
public sealed record LangInfo(
    string Code,        // ファイル名（拡張子なし）
    string Name,        // 表示名
    string Author,      // 翻訳者
    string Version,     // バージョン
    string FilePath     // フルパス
);
