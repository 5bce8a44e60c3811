namespace CyvoRix.Models;
public sealed class ModEntry
{
    public string Name { get; init; } = string.Empty;
    /// <summary>
    /// The mod's folder name under the game folder's Resource.
    /// </summary>
    public string Folder { get; init; } = string.Empty;
    public string DownloadUrl { get; init; } = string.Empty;
    /// <summary>
    /// The catalog size in bytes; 0 or less means unknown.
    /// </summary>
    public long Size { get; init; }
    /// <summary>
    /// Hex digest of the archive; empty means no check.
    /// </summary>
    public string Sha256 { get; init; } = string.Empty;
}
