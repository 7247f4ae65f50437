namespace ArkMemoryFinder;

/// <summary>
/// The breeding file: saved pairs and groups.
/// </summary>
public sealed class BreedingDataFile
{
    public List<BreedingPairRecord> Pairs { get; set; } = new();
    public List<BreedingGroupRecord> Groups { get; set; } = new();
}
