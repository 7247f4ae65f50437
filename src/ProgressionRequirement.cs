namespace ArkMemoryFinder;

/// <summary>
/// One material of a goal. An empty TrackerCategory marks a material that the resource scan
/// cannot find.
/// </summary>
public sealed class ProgressionRequirement
{
    public string Resource { get; set; } = "";
    public int Quantity { get; set; }
    public string TrackerCategory { get; set; } = "";
    public string Note { get; set; } = "";
}
