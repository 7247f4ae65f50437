namespace ArkMemoryFinder;

/// <summary>
/// DinoAdvisor's rating of a species.
/// </summary>
public sealed class DinoAdvice
{
    public string Verdict { get; set; } = "";
    public string Role { get; set; } = "";
    public string Danger { get; set; } = "";
    public int Score { get; set; }
}
