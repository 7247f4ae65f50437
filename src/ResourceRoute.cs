namespace ArkMemoryFinder;

/// <summary>
/// A named, ordered walk through remembered resource spots of one map, stored by entry Id.
/// </summary>
public sealed class ResourceRoute
{
    public string Name { get; set; } = "";
    public string MapName { get; set; } = "";
    public List<Guid> EntryIds { get; set; } = new();
}
