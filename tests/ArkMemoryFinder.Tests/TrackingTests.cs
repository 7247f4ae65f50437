/*
 * Tests tracking one target, pinning up to three, the history of tracked targets, saved waypoints
 * and death markers, all through the form. Moves are made by rewriting the world and calling
 * TimerTick, which updates the distance and direction from the player to the target. Positive x
 * reads east, positive y south and negative y north.
 */
using System.Windows.Forms;
using Xunit;

namespace ArkMemoryFinder.Tests;

public class TrackingTests
{
    [Fact]
    public void TrackingFollowsAMovedActorAndSaysWhenItIsGone()
    {
        using var game = new Game("map TheIsland", Game.Player, "dino id=a class=Rex_Character_BP_C pos=1000,0,0 team=7 level=10");
        using var app = new App();
        app.Get<TextBox>("_searchText").Text = "Rex";
        app.Call("SearchAsync");
        app.Select("_results", 0);
        app.Call("TrackSelectedResult");
        // The Rex at x=1000 cm is 10 m east.
        Assert.Equal("追踪: Rex • 10 米 • 东 090°", app.Text("_trackLabel"));
        game.Write("map TheIsland", Game.Player, "dino id=a class=Rex_Character_BP_C pos=0,-5000,0 team=7 level=10");
        app.Call("TimerTick");
        // The same actor id, moved to y=-5000, is followed to 50 m north.
        Assert.Equal("追踪: Rex • 50 米 • 北 000°", app.Text("_trackLabel"));
        game.Write("map TheIsland", Game.Player);
        app.Call("TimerTick");
        // With the actor gone, the label says so instead of clearing.
        Assert.Contains("已不在世界的对象列表中", app.Text("_trackLabel"));
        app.Call("StopTracking");
        Assert.Equal("未追踪目标。", app.Text("_trackLabel"));
    }

    [Fact]
    public void PinningAFourthTargetIsRefusedAndADuplicateReported()
    {
        using var game = new Game(new[] { "map TheIsland", Game.Player }.Concat(Enumerable.Range(1, 4)
            .Select(i => $"dino id={i} class=Rex_Character_BP_C pos={i * 1000},0,0 team=1000000 level={i} name=R{i}")).ToArray());
        using var app = new App();
        app.Call("RefreshTameRosterAsync");
        app.Select("_tameRoster", 0);
        app.Call("PinSelectedRosterTame");
        app.Call("PinSelectedRosterTame");
        // Pinning the same tame again is refused with only a status message.
        Assert.Equal("ARK: 该恐龙已被固定                    ", app.Status);
        foreach (var row in new[] { 1, 2, 3 })
        {
            app.Select("_tameRoster", row);
            app.Call("PinSelectedRosterTame");
        }
        // Rows 0 to 2 are pinned, and row 3, the fourth, is refused with a dialog.
        Assert.Contains(app.Dialogs, x => x.Contains("最多只能固定 3 个目标"));
        Assert.Equal(new[] { "R1|10 m|东 090°", "R2|20 m|东 090°", "R3|30 m|东 090°" }, app.Rows("_pinnedList"));
        // Each successful pin also went into the history, but the duplicate did not.
        Assert.Equal(3, app.Rows("_historyList").Count);
        app.Select("_pinnedList", 1);
        app.Select("_historyList", 2);
        // A tick runs between selecting and acting, so both selections have to outlast the lists'
        // refresh.
        app.Call("TimerTick");
        app.Call("UnpinSelectedTarget");
        Assert.Equal(new[] { "R1|10 m|东 090°", "R3|30 m|东 090°" }, app.Rows("_pinnedList"));
        app.Call("TimerTick");
        app.Call("TrackSelectedHistory");
        // History row 2 is R1, the first one pinned, so the history lists newest first.
        Assert.Equal("追踪: R1 • 10 米 • 东 090°", app.Text("_trackLabel"));
    }

    [Fact]
    public void WaypointListsItsDistanceAfterThePlayerMovesAndSurvivesARestart()
    {
        using var game = new Game("map TheIsland", Game.Player);
        using (var app = new App())
        {
            app.Call("AttachAsync");
            app.Call("SaveCurrentWaypoint");
            Assert.Contains(app.Dialogs, x => x.Contains("请先输入航点名称"));
            app.Get<TextBox>("_waypointName").Text = "家";
            app.Call("SaveCurrentWaypoint");
            game.Write("map TheIsland", "player pos=0,-20000,0 team=1000000 level=30");
            app.Call("TimerTick");
            // The player moved to y=-20000 while the waypoint stays at the origin, so the waypoint
            // is 200 m south of the player.
            Assert.Equal("家|200 m|南 180°|", Assert.Single(app.Rows("_waypointList")));
        }
        // Without attaching, the restarted form lists the saved waypoint with no distance or
        // direction.
        using (var restarted = new App(restart: true))
            Assert.Equal("家|-|-|", Assert.Single(restarted.Rows("_waypointList")));
        // A file that can't be read is left as it is, not overwritten by the next save.
        var path = Path.Combine(Harness.Folder, "waypoints.json");
        File.WriteAllText(path, "{ broken");
        using (var app = new App(restart: true))
        {
            app.Call("AttachAsync");
            app.Get<TextBox>("_waypointName").Text = "营地";
            app.Call("SaveCurrentWaypoint");
        }
        Assert.Equal("{ broken", File.ReadAllText(path));
    }

    [Fact]
    public void DeathMarkerIsFoundTrackedAndOnceDismissedNotFoundAgain()
    {
        using var game = new Game("map TheIsland", Game.Player, "death id=d pos=0,3000,0");
        using var app = new App();
        app.Call("AttachAsync");
        app.Call("TimerTick");
        var button = app.Get<Button>("_deathMarkerButton");
        Assert.Equal("死亡标记 (1)", button.Text);
        Assert.True(button.Enabled);
        app.Call("TrackNewestDeathMarker");
        // The marker at y=3000 cm is 30 m south.
        Assert.Equal("追踪: 死亡   物品缓存 • 30 米 • 南 180°", app.Text("_trackLabel"));
        app.Call("DismissNewestDeathMarker");
        app.Call("ScanDeathMarkers");
        Assert.Equal("死亡标记 (0)", button.Text);
        // A dismissed marker is not counted again by the next scan, so the button goes back to
        // zero and is disabled.
        Assert.False(button.Enabled);
    }
}
