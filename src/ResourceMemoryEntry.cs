using System.Text.Json.Serialization;

namespace ArkMemoryFinder;

/// <summary>
/// A remembered resource spot on one map. Position is derived from X, Y and Z, so it is not
/// written to the file.
/// </summary>
public sealed class ResourceMemoryEntry
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string MapName { get; set; } = "";
    public string Category { get; set; } = "";
    public string Label { get; set; } = "";
    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }
    public DateTime FirstSeenUtc { get; set; }
    public DateTime LastSeenUtc { get; set; }
    public DateTime? LastMissingUtc { get; set; }
    public bool IsLiveNow { get; set; }

    [JsonIgnore]
    public Vec3 Position => new(X, Y, Z);
}
