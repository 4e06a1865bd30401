/*
 * Resolves where the application keeps its data. A portable.txt file beside the executable makes
 * the executable folder the data root; otherwise a fixed subfolder of the local application data
 * folder is used and is created along with its lang and scripts folders.
 */
namespace LargeFileViewer.Utils;

static class AppPaths
{
    public static bool IsPortable { get; }

    public static string DataRoot { get; }

    /// <summary>
    /// Runs once, on first use of any member, so portable mode is fixed for the life of the
    /// process.
    /// </summary>
    static AppPaths()
    {
        var exeDir = AppContext.BaseDirectory;
        IsPortable = File.Exists(Path.Combine(exeDir, "portable.txt"));

        if (IsPortable)
        {
            DataRoot = exeDir;
            return;
        }

        DataRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Galvomex");

        Directory.CreateDirectory(DataRoot);
        Directory.CreateDirectory(Path.Combine(DataRoot, "lang"));
        Directory.CreateDirectory(Path.Combine(DataRoot, "scripts"));
    }

    /// <summary>
    /// These paths are combined on each access; their folders are not created here.
    /// </summary>
    public static string SettingsFile => Path.Combine(DataRoot, "settings.json");
    public static string RemoteProfilesFile => Path.Combine(DataRoot, "remote_profiles.json");
    public static string BookmarksDir => Path.Combine(DataRoot, "bookmarks");
    public static string SessionsDir => Path.Combine(DataRoot, "sessions");
    public static string ThemesDir => Path.Combine(DataRoot, "themes");

    public static string UserLangDir => IsPortable
        ? Path.Combine(DataRoot, "lang")
        : Path.Combine(DataRoot, "lang");

    public static string UserScriptsDir => IsPortable
        ? Path.Combine(DataRoot, "scripts")
        : Path.Combine(DataRoot, "scripts");

    public static string BuiltinLangDir => Path.Combine(AppContext.BaseDirectory, "lang");
    public static string BuiltinScriptsDir => Path.Combine(AppContext.BaseDirectory, "scripts");
}
