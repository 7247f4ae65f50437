namespace ArkMemoryFinder;

/// <summary>
/// A position in game units (centimetres), as the game stores actor locations.
/// </summary>
public struct Vec3
{
    public Vec3(double x, double y, double z) { X = x; Y = y; Z = z; }

    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }

    public double Distance3D(Vec3 other)
    {
        var dx = X - other.X; var dy = Y - other.Y; var dz = Z - other.Z;
        return Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    public override string ToString() => $"({X:0}, {Y:0}, {Z:0})";
}
