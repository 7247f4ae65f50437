/*
 * Carries everything shown for one object in the result, pinned and history lists: identity,
 * creature details, condition, breeding values, and position with distance and direction from the
 * player.
 */
namespace ArkMemoryFinder;

/// <summary>
/// One loaded object read from the game, or a stored point (Address 0) wrapped for tracking.
/// Text fields default to empty because the filters compare them without null checks.
/// </summary>
public sealed class SearchHit
{
    /// <summary>
    /// A nonzero Address means RefreshTarget re-reads the live location. Zero means the stored
    /// Position is kept. SameTrackingTarget matches targets by Address when either is nonzero,
    /// otherwise by positions less than 1 unit apart.
    /// </summary>
    public ulong Address { get; set; }
    public string ObjectName { get; set; } = "";
    public string ClassName { get; set; } = "";
    public string DisplayName { get; set; } = "";
    /// <summary>
    /// TargetName shows Nickname first, then DisplayName, then ObjectName.
    /// </summary>
    public string Nickname { get; set; } = "";
    public int Level { get; set; }
    public string Gender { get; set; } = "";
    public string TameState { get; set; } = "";
    public bool FriendlyToPlayer { get; set; }
    public string Notes { get; set; } = "";
    public string LiveStats { get; set; } = "";
    /// <summary>
    /// Game units: RefreshTarget divides Distance3D by 100, so 2500 units gives DistanceMeters 25.
    /// </summary>
    public Vec3 Position { get; set; }
    public double DistanceMeters { get; set; }
    /// <summary>
    /// ArkMath.Direction text plus a bearing padded to three digits, so a bearing of 5 shows as
    /// 005°.
    /// </summary>
    public string Direction { get; set; } = "";
    public bool HasConditionData { get; set; }
    public double HealthPercent { get; set; }
    public double FoodPercent { get; set; }
    public bool NeedsAttention { get; set; }
    public string AttentionReason { get; set; } = "";
    public bool Sleeping { get; set; }
    public bool IsBaby { get; set; }
    public bool HasMaturation { get; set; }
    public double MaturationPercent { get; set; }
    public string? DinoId { get; set; }
    public bool HasGeneticPoints { get; set; }
    public int WildHealthPoints { get; set; }
    public int WildStaminaPoints { get; set; }
    public int WildWeightPoints { get; set; }
    public int WildMeleePoints { get; set; }
    public bool HasMutationCounters { get; set; }
    public int MaternalMutations { get; set; }
    public int PaternalMutations { get; set; }
    public bool Favorite { get; set; }
}
