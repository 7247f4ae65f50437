namespace ArkMemoryFinder;

/// <summary>
/// A crafting goal of the progression advisor and the materials it needs.
/// </summary>
public sealed class ProgressionGoalDefinition
{
    public string Name { get; set; } = "";
    public int UnlockLevel { get; set; }
    public int EngramPoints { get; set; }
    public string Prerequisites { get; set; } = "";
    public string Why { get; set; } = "";
    public List<ProgressionRequirement> Requirements { get; set; } = new();
}
