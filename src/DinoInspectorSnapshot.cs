namespace ArkMemoryFinder;

/// <summary>
/// Live readings of one creature, for care advice. LiveState is "已死亡 " when it is dead.
/// </summary>
public sealed class DinoInspectorSnapshot
{
    public string Species { get; set; } = "";
    public int Level { get; set; }
    public string LiveState { get; set; } = "";
    public bool Sleeping { get; set; }
    public bool HasHealth { get; set; }
    public float Health { get; set; }
    public float MaxHealth { get; set; }
    public bool HasFood { get; set; }
    public float Food { get; set; }
    public float MaxFood { get; set; }
}
