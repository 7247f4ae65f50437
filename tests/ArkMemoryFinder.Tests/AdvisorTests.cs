/*
 * Unit tests of DinoAdvisor and DinoTamingAdvisor that need no game or form. They pin the priority
 * of next-step messages, the scores from Evaluate and ScoreForContext, species short names, care
 * thresholds and knockout next steps. Expected values are exact, so any change to a table or
 * weight shows up here.
 */
using Xunit;

namespace ArkMemoryFinder.Tests;

/// <summary>The rules of DinoAdvisor and DinoTamingAdvisor, as their comments state them.</summary>
public class AdvisorTests
{
    private static SearchHit Wild(string name, int level, double meters)
        => new() { DisplayName = name, TameState = "野生  ", Level = level, DistanceMeters = meters, Direction = "北 000°" };

    /// <summary>
    /// Always puts the player at the origin, so a hit's DistanceMeters alone decides how near it
    /// is, and a home waypoint's coordinates give its distance directly.
    /// </summary>
    private static string Next(List<SearchHit> ambient, string goal = "常规", SearchHit? tracked = null, Waypoint? home = null, bool warnings = true)
        => DinoAdvisor.BuildNextStep(ambient, new Vec3(), goal, 140, tracked, home, warnings, 40);

    [Fact]
    public void NextStepMessagesComeInPriorityOrder()
    {
        var corpse = new SearchHit { DisplayName = "尸体  (玩家)", DistanceMeters = 120 };
        Assert.StartsWith("请先找回你的尸体", Next(new() { Wild("Giganotosaurus", 150, 10) }, tracked: corpse));
        // An extreme threat further away outranks a nearer high one; high danger is capped at 15 m.
        Assert.Contains("Giga", Next(new() { Wild("Rex", 20, 10), Wild("Giganotosaurus", 150, 30) }));
        // A level 20 Rex at 20 m is past the 15 m cap on high danger, so it becomes a taming
        // chance rather than a warning.
        Assert.StartsWith("驯养机会", Next(new() { Wild("Rex", 20, 20) }));
        // With warnings off, even the extreme Giga falls through to the taming message.
        Assert.StartsWith("驯养机会", Next(new() { Wild("Giganotosaurus", 150, 30) }, warnings: false));
        Assert.StartsWith("附近有高等级野生", Next(new() { Wild("Dodo", 150, 30) }));
        Assert.StartsWith("附近没有需要立即处理", Next(new() { new SearchHit { DisplayName = "Rex", TameState = "野生  ", FriendlyToPlayer = true } }));
        // A home at x=300000 cm is 3 km away and is mentioned. At 200000 cm, which is 2 km, the
        // distance is left out.
        Assert.Contains("3.0公里", Next(new(), home: new Waypoint { X = 300000 }));
        Assert.DoesNotContain("公里", Next(new(), home: new Waypoint { X = 200000 }));
        Assert.Contains("异性候选", Next(new(), "繁殖      "));
        Assert.Contains("结合当前目标", Next(new(), "其他"));
    }

    [Fact]
    public void EvaluateAddsGoalBonusesAndPenalties()
    {
        // Level defaults to 50, and an unlisted name at that level scores 50. The other cases show
        // how far each goal moves a species from there.
        int Score(string name, string goal, int level = 50) => DinoAdvisor.Evaluate(name, level, "野生  ", goal).Score;
        Assert.Equal(96, Score("Parasaur", "游戏早期      "));
        Assert.Equal(73, Score("Giganotosaurus", "游戏早期      "));
        Assert.Equal(119, Score("Ankylo", "资源       "));
        Assert.Equal(126, Score("Rex", "战斗/Boss    "));
        Assert.Equal(122, Score("Argent", "探索         "));
        // For breeding the level counts: the same Rex scores 124 at level 140, 110 at 110 and 96
        // at 99.
        Assert.Equal(124, Score("Rex", "繁殖      ", 140));
        Assert.Equal(110, Score("Rex", "繁殖      ", 110));
        Assert.Equal(96, Score("Rex", "繁殖      ", 99));
        Assert.Equal(5, Score("SabertoothSalmon", "常规"));
        Assert.Equal(5, Score("Ant", "常规"));
        Assert.Equal(98, Score("Gigant", "常规"));
        Assert.Equal(50, Score("Unknown", "常规"));
    }

    [Fact]
    public void ScoreForContextRewardsHighLevelWildAndLowersTamed()
    {
        var anky = DinoAdvisor.Evaluate("Ankylo", 0, "野生  ", "常规");
        // The last argument sets the level a wild one is weighed against. Level 60 scores 121
        // against 50, the same as 150 against 140, but only 91 against 140. A tamed one at 150
        // drops to 85.
        Assert.Equal(121, DinoAdvisor.ScoreForContext(anky, 150, "野生  ", "常规", 140));
        Assert.Equal(103, DinoAdvisor.ScoreForContext(anky, 120, "野生  ", "常规", 140));
        Assert.Equal(121, DinoAdvisor.ScoreForContext(anky, 60, "野生  ", "常规", 50));
        Assert.Equal(91, DinoAdvisor.ScoreForContext(anky, 60, "野生  ", "常规", 140));
        Assert.Equal(85, DinoAdvisor.ScoreForContext(anky, 150, "已驯服  ", "常规", 140));
    }

    [Fact]
    public void ShortNameTakesTheFirstMatchingFragment()
    {
        Assert.Equal("Ptera", DinoAdvisor.ShortName("Pteranodon"));
        // Paraceratherium comes out as Parasaur because the first fragment that matches wins, not
        // the closest species.
        Assert.Equal("Parasaur", DinoAdvisor.ShortName("Paraceratherium"));
        // Matching ignores case and surrounding text, so a lowercase rex after other words still
        // gives Rex.
        Assert.Equal("Rex", DinoAdvisor.ShortName("角色       rex"));
        // An unmatched name is cut to its first 16 characters.
        Assert.Equal("VeryLongUnknownC", DinoAdvisor.ShortName("VeryLongUnknownCreature"));
    }

    /// <summary>
    /// Rows run from most to least urgent. A dead state beats everything and sleeping beats any
    /// reading. Then health 20 is critical, food 10 with health 50 means feed now, and so on down
    /// to ready at 90 and 90.
    /// </summary>
    [Theory]
    [InlineData("已死亡 ", true, 10, 10, "不可用        ")]
    [InlineData("", true, 10, 10, "昏迷         ")]
    [InlineData("", false, 20, 10, "生命垂危           ")]
    [InlineData("", false, 50, 10, "立即喂食    ")]
    [InlineData("", false, 50, 30, "需要恢复          ")]
    [InlineData("", false, 70, 30, "食物偏低            ")]
    [InlineData("", false, 70, 90, "轻微恢复          ")]
    [InlineData("", false, 90, 90, "就绪   ")]
    public void CareAdviceTakesTheMostUrgentThreshold(string state, bool sleeping, float health, float food, string method)
    {
        var info = new DinoInspectorSnapshot { Species = "Rex", LiveState = state, Sleeping = sleeping, HasHealth = true, Health = health, MaxHealth = 100, HasFood = true, Food = food, MaxFood = 100 };
        Assert.Equal(method, DinoTamingAdvisor.GetTameCareAdvice(info).Method);
        // Health and food of 1 still give ready because HasHealth and HasFood are false, so those
        // readings are not used.
        Assert.Equal("就绪   ", DinoTamingAdvisor.GetTameCareAdvice(new DinoInspectorSnapshot { Species = "Rex", Health = 1, Food = 1 }).Method);
    }

    [Fact]
    public void KnockoutSpeciesGetANextStepAwakeAndDown()
    {
        // The last argument says whether the dino is already down. An awake Rex gets trap
        // preparation, a downed Giga is told it is down, and Ovis gets passive feeding either way.
        Assert.StartsWith("请先准备陷阱", DinoTamingAdvisor.GetAdvice("Rex", 100, "野生  ", "雄性  ", false).NextStep);
        Assert.StartsWith("它已经倒下了", DinoTamingAdvisor.GetAdvice("Giganotosaurus", 100, "野生  ", "雄性  ", true).NextStep);
        Assert.StartsWith("按提示进行被动喂食", DinoTamingAdvisor.GetAdvice("Ovis", 100, "野生  ", "雄性  ", true).NextStep);
    }
}
