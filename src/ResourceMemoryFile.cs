namespace ArkMemoryFinder;

/// <summary>
/// The resource memory file: remembered spots and the routes through them.
/// </summary>
public sealed class ResourceMemoryFile
{
    public List<ResourceMemoryEntry>? Entries { get; set; }
    public List<ResourceRoute>? Routes { get; set; }
}
