namespace CyvoRix.Models;
public sealed class DownloadProgressInfo
{
    public string ModName { get; init; } = string.Empty;
    public long DownloadedBytes { get; init; }
    /// <summary>
    /// Null while the size is unknown.
    /// </summary>
    public long? TotalBytes { get; init; }
    public double Percent { get; init; }
    public double BytesPerSecond { get; init; }
    public string State { get; init; } = string.Empty;
}
