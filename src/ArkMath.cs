namespace ArkMemoryFinder;

/// <summary>
/// Compass helpers from one position to another. The game's north is -Y and east is +X, so the
/// bearing is measured clockwise from -Y, and Direction names the 45-degree sector that holds it.
/// </summary>
public static class ArkMath
{
    private static readonly string[] Compass = { "北", "东北", "东", "东南", "南", "西南", "西", "西北" };

    public static double Bearing(Vec3 from, Vec3 to)
    {
        var degrees = Math.Atan2(to.X - from.X, from.Y - to.Y) * 180.0 / Math.PI;
        return (degrees + 360.0) % 360.0;
    }

    public static string Direction(Vec3 from, Vec3 to) => Compass[(int)Math.Round(Bearing(from, to) / 45.0) % 8];
}
