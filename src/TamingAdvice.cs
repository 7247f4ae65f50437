namespace ArkMemoryFinder;

/// <summary>
/// Taming or care advice in four parts.
/// </summary>
public sealed class TamingAdvice
{
    public string Method { get; set; } = "";
    public string PreferredFood { get; set; } = "";
    public string Prep { get; set; } = "";
    public string NextStep { get; set; } = "";
}
