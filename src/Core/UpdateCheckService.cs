namespace LargeFileViewer.Core;

public static class UpdateCheckService
{
    public sealed class UpdateInfo
    {
    }
}
