namespace ArkMemoryFinder;

/// <summary>
/// A saved breeding pair, kept by DinoID so it can be matched against a later roster scan.
/// </summary>
public sealed class BreedingPairRecord
{
    public string Name { get; set; } = "";
    public string Species { get; set; } = "";
    public string ParentAId { get; set; } = "";
    public string ParentAName { get; set; } = "";
    public string ParentBId { get; set; } = "";
    public string ParentBName { get; set; } = "";
    public DateTime SavedAt { get; set; }
}
