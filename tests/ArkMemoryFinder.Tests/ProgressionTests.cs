/*
 * Tests the progression tab: level, experience and stage from the player line, the next
 * milestones, whether a goal is unlocked, and sending a requirement's resource to the finder.
 */
using System.Windows.Forms;
using Xunit;

namespace ArkMemoryFinder.Tests;

public class ProgressionTests
{
    [Fact]
    public void RefreshShowsLevelStageNextMilestonesAndGoalLocks()
    {
        using var game = new Game("map TheIsland", Game.Player);
        using var app = new App();
        app.Call("RefreshProgressionAsync", true);
        // Level 30 plus extra 2 gives 32, and xp 500 of maxxp 1000 is 50.0%.
        Assert.Equal("等级    32  (基础   30 + 额外    2)", app.Text("_progressionSummary"));
        Assert.Equal("经验: 500 / 1,000 上限 ( 50.0%)", app.Text("_progressionXp"));
        Assert.StartsWith("阶段:    中期 (金属)", app.Text("_progressionStage"));
        Assert.Equal(new[] { "40", "50", "65" }, app.Rows("_progressionMilestones").Select(x => x.Split('|')[0]));
        var goal = app.Get<ComboBox>("_progressionGoal");
        // Setting the goal updates its status at once. The fabricator needs level 50, and metal
        // tools unlocked at 25.
        goal.SelectedItem = "制造台";
        Assert.Equal("已锁定 • 等级    50", app.Text("_progressionGoalStatus"));
        goal.SelectedItem = "金属工具";
        Assert.Equal("已解锁 • 等级      25", app.Text("_progressionGoalStatus"));
        app.Call("SelectRecommendedProgressionGoal");
        Assert.Equal("制造台", goal.SelectedItem);
        Assert.Equal("金属|1,500|富金属       |富金属节点产量更高", app.Rows("_progressionRequirements")[0]);
    }

    [Fact]
    public void PastTheLastMilestoneTheLateGameRowsShow()
    {
        using var game = new Game("map TheIsland", "player pos=0,0,0 team=1000000 level=101");
        using var app = new App();
        app.Call("RefreshProgressionAsync", true);
        // At level 101 every milestone row reads now, and the stage is endgame.
        Assert.Equal(new[] { "现在 ", "现在 ", "现在 " }, app.Rows("_progressionMilestones").Select(x => x.Split('|')[0]));
        Assert.StartsWith("阶段:    终局", app.Text("_progressionStage"));
    }

    [Fact]
    public void RequirementCategoryReachesTheResourceFinder()
    {
        using var game = new Game("map TheIsland", Game.Player, "res id=m class=Metal_Node_C pos=0,4000,0", "res id=s class=Stone_Node_C pos=100,0,0");
        using var app = new App();
        app.Get<ComboBox>("_progressionGoal").SelectedItem = "冶炼炉";
        app.Select("_progressionRequirements", 2);
        app.Call("TrackSelectedProgressionResourceAsync");
        // Flint, row 2 of the forge's requirements, is gathered by hand, so it gets a dialog
        // instead of tracking.
        Assert.Contains(app.Dialogs, x => x.Contains("燧石 目前是手动采集类材料"));
        app.Select("_progressionRequirements", 1);
        app.Call("TrackSelectedProgressionResourceAsync");
        // The metal node at y=4000 cm is 40 m south, and it is chosen over the nearer stone node.
        Assert.Equal("追踪: 金属    • 40 米 • 南 180°", app.Text("_trackLabel"));
    }
}
