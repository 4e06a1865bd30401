/*
 * Loads UI translation strings from JSON language files and looks them up by key. Load picks a
 * dictionary for a language code, searching the user language directory before the builtin one,
 * and keeps the "ja" dictionary as a per-key fallback. T tries the current dictionary, then the
 * fallback, then returns the key itself. ScanAvailableLanguages reads only the _meta header of
 * each JSON file in both directories to build the list of choices, and a file counts only when its
 * _meta has a non-empty code. All state is static, and each Load call replaces it.
 */
using System.IO;
using System.Text;
using System.Text.Json;

namespace LargeFileViewer.Utils;

public static class Lang
{
    /// <summary>
    /// Defaults to "ja" before any Load; Load sets it to the code actually in use, which is "ja"
    /// whenever the requested code has no matching file.
    /// </summary>
    public static string CurrentCode { get; private set; } = "ja";

    /// <summary>
    /// Starts empty, so T returns keys unchanged until Load has run.
    /// </summary>
    private static Dictionary<string, string> _dic      = new();
    private static Dictionary<string, string> _fallback = new();

    public static void Load(string langCode)
    {
        // Reloaded on every call so T can fall back per key to Japanese when the chosen file lacks
        // an entry; if no ja file exists the fallback is an empty dictionary.
        _fallback = LoadFileByCode("ja") ?? new Dictionary<string, string>();

        if (langCode == "ja")
        {
            // Both fields now share one instance, so the fallback lookup in T simply repeats the
            // first lookup.
            _dic = _fallback;
            CurrentCode = "ja";
            return;
        }

        var loaded = LoadFileByCode(langCode);
        if (loaded != null)
        {
            _dic        = loaded;
            CurrentCode = langCode;
        }
        else
        {
            // 指定コードが見つからない場合は日本語にフォールバック
            _dic        = _fallback;
            CurrentCode = "ja";
        }
    }

    /// <summary>
    /// Translates the given key into the current language.
    /// Returns the key as-is when no translation is found.
    /// </summary>
    public static string T(string key)
        => _dic.TryGetValue(key, out var v) ? v
         : _fallback.TryGetValue(key, out var fb) ? fb
         : key;

    /// <summary>
    /// If formatting throws, for example a translation containing "{1}" with only one argument, the
    /// unformatted translated text is returned instead.
    /// </summary>
    public static string T(string key, params object[] args)
    {
        var s = T(key);
        try   { return string.Format(s, args); }
        catch { return s; }
    }

    /// <summary>
    /// Scans the Language directories for .json files with a valid _meta header.
    /// 日本語 (builtin) を先頭に、残りを Name の辞書順で返す。
    /// </summary>
    public static IReadOnlyList<LangInfo> ScanAvailableLanguages()
    {
        // Keyed by code ignoring case, so a later file with the same code replaces an earlier one;
        // the user directory is scanned after the builtin one, so user files override builtin
        // entries of the same code.
        var byCode = new Dictionary<string, LangInfo>(StringComparer.OrdinalIgnoreCase);

        ScanDir(AppPaths.BuiltinLangDir, byCode);
        // Skipped when both paths name the same directory, which would only rescan the same files.
        if (!string.Equals(AppPaths.UserLangDir, AppPaths.BuiltinLangDir, StringComparison.OrdinalIgnoreCase))
            ScanDir(AppPaths.UserLangDir, byCode);

        var list = new List<LangInfo>(byCode.Values);
        // "ja" is placed first and the rest are ordered by Name ignoring case.
        list.Sort((a, b) =>
        {
            if (a.Code == "ja") return -1;
            if (b.Code == "ja") return 1;
            return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
        });

        return list;
    }

    private static void ScanDir(string dir, Dictionary<string, LangInfo> byCode)
    {
        if (!Directory.Exists(dir)) return;
        foreach (var file in Directory.EnumerateFiles(dir, "*.json"))
        {
            var meta = ReadMeta(file);
            if (meta != null) byCode[meta.Code] = meta;
        }
    }

    /// <summary>
    /// The equality check avoids reading the same directory twice when user and builtin paths
    /// coincide.
    /// </summary>
    private static Dictionary<string, string>? LoadFileByCode(string code)
    {
        // ユーザー辞書ディレクトリを優先、次に同梱ファイル
        if (!string.Equals(AppPaths.UserLangDir, AppPaths.BuiltinLangDir, StringComparison.OrdinalIgnoreCase))
        {
            var userMatch = LoadFileByCodeFromDir(code, AppPaths.UserLangDir);
            if (userMatch != null) return userMatch;
        }

        return LoadFileByCodeFromDir(code, AppPaths.BuiltinLangDir);
    }

    /// <summary>
    /// Returns the first file in enumeration order whose _meta.code matches exactly and
    /// case-sensitively, unlike the case-insensitive scan; unreadable or invalid JSON files are
    /// skipped by the empty catch.
    /// </summary>
    private static Dictionary<string, string>? LoadFileByCodeFromDir(string code, string dir)
    {
        if (!Directory.Exists(dir)) return null;

        foreach (var file in Directory.EnumerateFiles(dir, "*.json"))
        {
            try
            {
                var raw = File.ReadAllText(file, Encoding.UTF8);

                using var doc = JsonDocument.Parse(raw);
                var root = doc.RootElement;

                // _meta が存在しない場合は辞書ファイルではない
                if (!root.TryGetProperty("_meta", out var meta)) continue;
                if (!meta.TryGetProperty("code", out var codeProp)) continue;
                if (codeProp.GetString() != code) continue;

                return ParseEntries(root);
            }
            catch { }
        }
        return null;
    }

    /// <summary>
    /// Only top-level string values become entries; numbers, arrays and nested objects are dropped.
    /// </summary>
    private static Dictionary<string, string> ParseEntries(JsonElement root)
    {
        var dic = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var prop in root.EnumerateObject())
        {
            if (prop.Name == "_meta") continue;
            if (prop.Value.ValueKind == JsonValueKind.String)
                dic[prop.Name] = prop.Value.GetString() ?? "";
        }
        return dic;
    }

    /// <summary>
    /// Reads only the _meta header from a .json language file.
    /// Returns null if the file has no valid _meta section.
    /// </summary>
    private static LangInfo? ReadMeta(string path)
    {
        try
        {
            var raw = File.ReadAllText(path, Encoding.UTF8);
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;

            if (!root.TryGetProperty("_meta", out var meta)) return null;

            var code    = meta.TryGetProperty("code",    out var c) ? c.GetString() ?? "" : "";
            // The name falls back to the code when "name" is absent, but becomes "" when "name" is
            // present with a null value.
            var name    = meta.TryGetProperty("name",    out var n) ? n.GetString() ?? "" : code;
            var author  = meta.TryGetProperty("author",  out var a) ? a.GetString() ?? "" : "";
            var version = meta.TryGetProperty("version", out var v) ? v.GetString() ?? "" : "";

            // A missing or empty code rejects the file, so it never appears in the scanned list.
            if (string.IsNullOrEmpty(code)) return null;

            return new LangInfo(code, name, author, version, path);
        }
        catch { return null; }
    }
}
