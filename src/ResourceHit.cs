namespace ArkMemoryFinder;

/// <summary>
/// One resource node found by a scan, classified by its class name.
/// </summary>
public sealed class ResourceHit
{
    public string Category { get; set; } = "";
    public string? Label { get; set; }
    public Vec3 Position { get; set; }
}
