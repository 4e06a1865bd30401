using System.Runtime.InteropServices;

namespace LargeFileViewer.Utils;

/// <summary>
/// 実行ファイルが Windows パッケージ化 (MSIX / AppX) された形で動いているかを判定する。
/// VS Code / Steam など一部ソフトは MSIX 配布だと自アプリの settings directory を init 時に
/// AppData\Local\Packages\{Publisher.Name_xxx}\LocalCache\... に強制リダイレクトしてしまい、
/// 非パッケージ版と挙動差が出るため、UI 側で警告を出すための材料になる。
/// </summary>
internal static class PackageIdentityDetector
{
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFullName(ref uint packageFullNameLength, char[]? packageFullName);

    public static bool HasPackageIdentity => _cache.Value;

    /// <summary>
    /// The native call runs once; the result is cached for the life of the process.
    /// </summary>
    private static readonly Lazy<bool> _cache = new(Detect);

    private static bool Detect()
    {
        try
        {
            // With a zero length and no buffer, an unpackaged process gets 15700. Any other
            // result, such as the buffer-too-small error, counts as packaged.
            uint len = 0;
            // APPMODEL_ERROR_NO_PACKAGE = 15700
            return GetCurrentPackageFullName(ref len, null) != 15700;
        }
        catch
        {
            // If the call cannot be made at all, the process is treated as unpackaged.
            return false;
        }
    }
}
