using System.Text.Json.Serialization;

namespace ArkMemoryFinder;

/// <summary>
/// A saved position on a map; the one marked IsBase is the player's base for the advisor.
/// </summary>
public sealed class Waypoint
{
    public string Name { get; set; } = "";
    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }
    public bool IsBase { get; set; }

    [JsonIgnore]
    public Vec3 Position => new(X, Y, Z);
}
