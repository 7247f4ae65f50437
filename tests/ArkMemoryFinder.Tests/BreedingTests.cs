/*
 * Tests the breeding lab through the form: saving a pair of parents under a default name and
 * loading it back after a restart, refusing pairs of mixed species or without DinoIDs, groups that
 * filter the lab and mark favourites, and the stat summary. World holds, in this order, three Rex
 * with DinoIDs and stat points, an Ankylo, and a Rex without an id.
 */
using System.Windows.Forms;
using Xunit;

namespace ArkMemoryFinder.Tests;

public class BreedingTests
{
    private static readonly string[] World =
    {
        "map TheIsland", Game.Player,
        "dino id=a class=Rex_Character_BP_C pos=100,0,0 team=1000000 level=150 female=0 name=Adam dinoid=1,1 points=30,20,10,25 mutations=0,1",
        "dino id=b class=Rex_Character_BP_C pos=200,0,0 team=1000000 level=150 female=1 name=Eve dinoid=1,2 points=25,22,10,30",
        "dino id=c class=Rex_Character_BP_C pos=300,0,0 team=1000000 level=150 female=1 name=Pup dinoid=1,3 points=30,22,10,31 baby=0.5",
        "dino id=d class=Ankylo_Character_BP_C pos=400,0,0 team=1000000 level=90 female=1 name=Anky dinoid=1,4",
        "dino id=e class=Rex_Character_BP_C pos=500,0,0 team=1000000 level=90 female=1 name=NoId"
    };

    /// <summary>
    /// Refreshing the roster also fills the lab list. The assertion pins the row order that callers
    /// index by.
    /// </summary>
    private static App Lab(Game game, bool restart = false)
    {
        var app = new App(restart);
        app.Call("RefreshTameRosterAsync");
        Assert.Equal(new[] { "Adam", "Eve", "Pup", "Anky", "NoId" }, app.Rows("_breedingLabList").Select(x => x.Split('|')[0]));
        return app;
    }

    /// <summary>
    /// Row a becomes parent A through true and row b becomes parent B through false. Each row is
    /// selected just before its call.
    /// </summary>
    private static void Parents(App app, int a, int b)
    {
        app.Select("_breedingLabList", a);
        app.Call("SetBreedingParent", true);
        app.Select("_breedingLabList", b);
        app.Call("SetBreedingParent", false);
    }

    [Fact]
    public void BlankNamedPairGetsTheDefaultNameAndLoadsBackAfterARestart()
    {
        using var game = new Game(World);
        using (var app = Lab(game))
        {
            Parents(app, 0, 1);
            app.Call("SaveCurrentBreedingPair");
            // A blank name box gives the default pair name numbered 1, and the row also shows the
            // species and both parents.
            Assert.Equal("Rex 配对   1|Rex|Adam + Eve", Assert.Single(app.Rows("_savedBreedingPairs")));
        }
        using (var restarted = Lab(game, restart: true))
        {
            // After a restart no parents are set until the saved pair is loaded. Adam's
            // mutations=0,1 then shows as 0/1, and Eve, who has none, as 0/0.
            Assert.DoesNotContain("亲本:", restarted.Text("_breedingLabSummary"));
            restarted.Select("_savedBreedingPairs", 0);
            restarted.Call("LoadSelectedSavedBreedingPair");
            Assert.Contains("亲本:      Adam × Eve", restarted.Text("_breedingLabSummary"));
            Assert.Contains("计数:       Adam 0/1 • Eve 0/0", restarted.Text("_breedingLabSummary"));
        }
        // A file that can't be read is left as it is, not overwritten by the next save.
        var path = Path.Combine(Harness.Folder, "breeding-data.json");
        File.WriteAllText(path, "{ broken");
        using (var app = Lab(game, restart: true))
        {
            Parents(app, 0, 1);
            app.Call("SaveCurrentBreedingPair");
        }
        Assert.Equal("{ broken", File.ReadAllText(path));
    }

    [Fact]
    public void PairsOfTwoSpeciesOrWithoutDinoIdsAreRefused()
    {
        using var game = new Game(World);
        using var app = Lab(game);
        Parents(app, 0, 3);
        app.Call("SaveCurrentBreedingPair");
        Parents(app, 0, 4);
        app.Call("SaveCurrentBreedingPair");
        Assert.Empty(app.Rows("_savedBreedingPairs"));
        // Each refusal shows one dialog and saves nothing: the Ankylo is refused first for its
        // species, then NoId for the missing DinoID.
        Assert.Collection(app.Dialogs, x => Assert.Contains("同一物种", x), x => Assert.Contains("DinoID", x));
    }

    [Fact]
    public void GroupFiltersTheLabAndMarksItsMembersAsFavourites()
    {
        using var game = new Game(World);
        using var app = Lab(game);
        app.Select("_breedingLabList", 0, 1);
        app.Get<TextBox>("_breedingGroupName").Text = "Line";
        app.Call("SaveSelectedBreedingGroup");
        app.Get<ComboBox>("_breedingGroupFilter").SelectedItem = "Line";
        Assert.Equal(new[] { "Adam", "Eve" }, app.Rows("_breedingLabList").Select(x => x.Split('|')[0]));
        app.Call("RefreshTameRosterAsync");
        app.Get<ComboBox>("_rosterConditionFilter").SelectedItem = "收藏       ";
        // The roster puts attention first, so names are sorted before comparing. Group members
        // carry a star.
        Assert.Equal(new[] { "★ Adam", "★ Eve" }, app.Rows("_tameRoster").Select(x => x.Split('|')[0]).OrderBy(x => x));
    }

    [Fact]
    public void SummaryNamesTheBestWildPointsAndTracesABaby()
    {
        using var game = new Game(World);
        using var app = Lab(game);
        Parents(app, 0, 1);
        // With Adam as A and Eve as B, selecting Pup traces its stats. Health 30 matches Adam,
        // stamina 22 matches Eve, weight 10 matches both, and melee 31 matches neither, so it
        // counts as different or mutated.
        app.Select("_breedingLabList", 2);
        var summary = app.Text("_breedingLabSummary");
        Assert.Contains("野生生命       30  Adam", summary);
        Assert.Contains("野生近战       31  Pup", summary);
        Assert.Contains("近战   : Eve 30 > Adam 25", summary);
        Assert.Contains("生命 30 ← A | 耐力   22 ← B | 重量 10 ← 两者   | 近战  31 ← 不同/已变异", summary);
    }
}
