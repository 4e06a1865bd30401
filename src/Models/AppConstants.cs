/*
 * Plain integer constants with no logic; each name's suffix gives its unit where it has one (KB,
 * MB, bytes or a count).
 */
namespace LargeFileViewer.Models;

/// <summary>Defaults of the tuning settings in AppSettings.</summary>
public static class AppConstants
{
    public const int LongLineThresholdKB_Default = 64;
    public const int HexEditMaxPasteMBDefault = 64;
    public const int MaxCopyLinesDefault = 100000;
    public const int ScrollBarPageLinesDefault = 0;
    /// <summary>
    /// 4 * 1024 * 1024 comes to 4,194,304 bytes, that is 4 MiB.
    /// </summary>
    public const int MaxLineBytesPerRowDefault = 4 * 1024 * 1024;
    public const int WrapCacheSizeDefault = 300;
    public const int LineIndexIntervalDefault = 100;
}
