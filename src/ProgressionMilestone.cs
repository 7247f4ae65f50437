namespace ArkMemoryFinder;

/// <summary>
/// A level worth reaching, with what it opens up.
/// </summary>
public sealed class ProgressionMilestone
{
    public int Level { get; set; }
    public string Name { get; set; } = "";
    public string Why { get; set; } = "";
}
