namespace ArkMemoryFinder;

/// <summary>
/// The player's level and experience as read from the status component. Each Has flag says
/// whether that value could be read.
/// </summary>
public sealed class PlayerProgressionSnapshot
{
    public int BaseLevel { get; set; }
    public int ExtraLevel { get; set; }
    public int Level => BaseLevel + ExtraLevel;
    public bool HasExperience { get; set; }
    public double ExperiencePoints { get; set; }
    public bool HasMaxExperience { get; set; }
    public double MaxExperiencePoints { get; set; }
    public bool HasReplicatedExperience { get; set; }
    public double ReplicatedExperiencePoints { get; set; }
}
