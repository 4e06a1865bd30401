/*
 * Separates diagnostic logging switches from the rest of a command line. Parse walks the arguments
 * once and writes each recognized switch into a GalvomexLogOptions. It keeps every other argument,
 * in its original order, in RemainingArgs. Switch names match case-insensitively after "/", "-" or
 * "--", and the valued forms take ":" or "=".
 */
namespace LargeFileViewer.Diagnostics;

internal sealed class DebugCommandLineOptions
{
    public GalvomexLogOptions LogOptions { get; } = new();

    public string[] RemainingArgs { get; private set; } = Array.Empty<string>();

    public static DebugCommandLineOptions Parse(string[] args)
    {
        var options = new DebugCommandLineOptions();
        var remaining = new List<string>(args.Length);

        for (int i = 0; i < args.Length; i++)
        {
            string arg = args[i];

            // The valued form is tried before the bare one. "--debug-category=x" does not start
            // with "--debug:" or "--debug=", so it is not taken as --debug. An unknown value such
            // as "--debug=loud" still enables logging, at Info.
            if (TryGetOptionValue(arg, "debug", out string? debugValue))
            {
                options.LogOptions.Enabled = true;
                options.LogOptions.Level = ParseLevelOrDefault(debugValue, GalvomexLogLevel.Info);
                continue;
            }

            // The bare switch consumes the next argument only when that argument parses as a
            // level. ["--debug","trace","a.txt"] gives Trace and leaves ["a.txt"], while
            // ["--debug","a.txt"] gives Info and keeps "a.txt".
            if (IsOption(arg, "debug"))
            {
                options.LogOptions.Enabled = true;
                options.LogOptions.Level = GalvomexLogLevel.Info;

                if (i + 1 < args.Length && TryParseLevel(args[i + 1], out GalvomexLogLevel level))
                {
                    options.LogOptions.Level = level;
                    i++;
                }
                continue;
            }

            if (TryGetOptionValue(arg, "log", out string? logFile))
            {
                options.LogOptions.Enabled = true;
                options.LogOptions.LogPath = Unquote(logFile);
                // The level is raised to Info only while it is still Off, so "--debug:warn
                // --log=x" keeps Warn. A later bare --debug does reset it to Info.
                if (options.LogOptions.Level == GalvomexLogLevel.Off)
                    options.LogOptions.Level = GalvomexLogLevel.Info;
                continue;
            }

            if (TryGetOptionValue(arg, "log-dir", out string? logDir))
            {
                options.LogOptions.Enabled = true;
                options.LogOptions.LogDirectory = Unquote(logDir);
                if (options.LogOptions.Level == GalvomexLogLevel.Off)
                    options.LogOptions.Level = GalvomexLogLevel.Info;
                continue;
            }

            if (TryGetOptionValue(arg, "debug-category", out string? categories))
            {
                // Categories are added without enabling logging, so they only filter once another
                // switch turns logging on.
                AddCategories(options.LogOptions, categories);
                continue;
            }

            if (IsOption(arg, "debug-private"))
            {
                options.LogOptions.Enabled = true;
                options.LogOptions.IncludePrivate = true;
                if (options.LogOptions.Level == GalvomexLogLevel.Off)
                    options.LogOptions.Level = GalvomexLogLevel.Info;
                continue;
            }

            if (IsOption(arg, "no-debug-private"))
            {
                // This switch only clears the flag and leaves logging enabled. Whichever of the
                // two private switches comes last wins.
                options.LogOptions.IncludePrivate = false;
                continue;
            }

            remaining.Add(arg);
        }

        // When no switch enabled logging, Level is forced to Off, so a disabled result never
        // carries a live level.
        if (!options.LogOptions.Enabled)
            options.LogOptions.Level = GalvomexLogLevel.Off;

        options.RemainingArgs = remaining.ToArray();
        return options;
    }

    private static void AddCategories(GalvomexLogOptions options, string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return;

        // Each comma-separated name is trimmed and parsed case-insensitively, and unknown names
        // are skipped. Enum.TryParse also accepts numeric text, so "3" adds the category whose
        // value is 3.
        foreach (string raw in value.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            if (Enum.TryParse(raw.Trim(), ignoreCase: true, out GalvomexLogCategory category))
                options.Categories.Add(category);
        }
    }

    private static GalvomexLogLevel ParseLevelOrDefault(string? value, GalvomexLogLevel fallback)
    {
        return TryParseLevel(value, out GalvomexLogLevel level) ? level : fallback;
    }

    /// <summary>
    /// On failure the out value is Info, which callers get for empty, whitespace or unknown text.
    /// "none" and "off" succeed with Off.
    /// </summary>
    private static bool TryParseLevel(string? value, out GalvomexLogLevel level)
    {
        level = GalvomexLogLevel.Info;
        if (string.IsNullOrWhiteSpace(value))
            return false;

        switch (value.Trim().ToLowerInvariant())
        {
            case "trace":
                return Set(GalvomexLogLevel.Trace, out level);
            case "debug":
                return Set(GalvomexLogLevel.Debug, out level);
            case "info":
                return Set(GalvomexLogLevel.Info, out level);
            case "warn":
            case "warning":
                return Set(GalvomexLogLevel.Warn, out level);
            case "error":
            case "err":
                return Set(GalvomexLogLevel.Error, out level);
            case "fatal":
            case "critical":
                return Set(GalvomexLogLevel.Critical, out level);
            case "none":
            case "off":
                return Set(GalvomexLogLevel.Off, out level);
            default:
                return false;
        }
    }

    private static bool Set(GalvomexLogLevel value, out GalvomexLogLevel level)
    {
        level = value;
        return true;
    }

    /// <summary>
    /// Only an exact case-insensitive match counts, so "--debug=x" and "--debugX" are not bare
    /// switches.
    /// </summary>
    private static bool IsOption(string arg, string name)
    {
        return string.Equals(arg, "/" + name, StringComparison.OrdinalIgnoreCase)
            || string.Equals(arg, "-" + name, StringComparison.OrdinalIgnoreCase)
            || string.Equals(arg, "--" + name, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The value is whatever follows the first matching prefix and may be empty: "--log=" yields
    /// "". "--log=x" cannot match "-log=", because its second character is '-'.
    /// </summary>
    private static bool TryGetOptionValue(string arg, string name, out string? value)
    {
        value = null;
        string[] prefixes =
        {
            "/" + name + ":",
            "/" + name + "=",
            "-" + name + ":",
            "-" + name + "=",
            "--" + name + ":",
            "--" + name + "="
        };

        foreach (string prefix in prefixes)
        {
            if (arg.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                value = arg[prefix.Length..];
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Trims the text, then strips one enclosing pair of double quotes, so "\"C:\\my logs\""
    /// becomes C:\my logs. A lone or unbalanced quote is left in place.
    /// </summary>
    private static string? Unquote(string? value)
    {
        if (value is null)
            return null;
        value = value.Trim();
        if (value.Length >= 2 && value[0] == '"' && value[^1] == '"')
            return value[1..^1];
        return value;
    }
}
