namespace LargeFileViewer.Diagnostics;

/// <summary>
/// Settings read once by GalvomexLog.Initialize. Changes made after that call have no effect until
/// it is called again.
/// </summary>
internal sealed class GalvomexLogOptions
{
    public bool Enabled { get; set; }
    public GalvomexLogLevel Level { get; set; } = GalvomexLogLevel.Off;
    public string? LogPath { get; set; }
    public string? LogDirectory { get; set; }
    public bool IncludePrivate { get; set; }
    /// <summary>
    /// An empty set means all categories are logged.
    /// </summary>
    public HashSet<GalvomexLogCategory> Categories { get; } = new();
    public int MaxQueueLength { get; set; } = 10000;
    public long MaxFileBytes { get; set; } = 5L * 1024 * 1024;
}
