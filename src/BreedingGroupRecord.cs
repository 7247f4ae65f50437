namespace ArkMemoryFinder;

/// <summary>
/// A saved group of breeding tames, kept by DinoID.
/// </summary>
public sealed class BreedingGroupRecord
{
    public string Name { get; set; } = "";
    public string Species { get; set; } = "";
    public List<string> DinoIds { get; set; } = new();
}
