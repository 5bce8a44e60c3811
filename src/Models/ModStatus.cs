namespace CyvoRix.Models;
public sealed class ModStatus
{
    /// <summary>
    /// Required: every object initializer must set it.
    /// </summary>
    public required ModEntry Mod { get; init; }
    public bool Installed { get; init; }
    /// <summary>
    /// Empty unless the initializer supplies a message.
    /// </summary>
    public string Message { get; init; } = string.Empty;
}
