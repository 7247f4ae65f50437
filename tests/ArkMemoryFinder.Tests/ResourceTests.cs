/*
 * Tests the resource memory. Nodes found by a scan are kept per map in resource-memory.json and
 * reloaded after a restart, and a node gone while the player is close is marked recently missing.
 * The finder tracks the nearest node of a kind, and routes step through saved nodes. Nodes puts
 * stone 5 m east, rich metal 20 m east, metal 30 m south and crystal 90 m north of the player.
 */
using System.Windows.Forms;
using Xunit;

namespace ArkMemoryFinder.Tests;

public class ResourceTests
{
    private static readonly string[] Nodes =
    {
        "res id=s class=Stone_Node_C pos=500,0,0", "res id=r class=MetalRich_Node_C pos=2000,0,0",
        "res id=m class=Metal_Node_C pos=0,3000,0", "res id=c class=Crystal_Node_C pos=0,-9000,0"
    };

    /// <summary>
    /// Puts the map line and the player at the origin ahead of the given nodes.
    /// </summary>
    private static string[] World(string map, params string[] nodes) => new[] { "map " + map, Game.Player }.Concat(nodes).ToArray();

    [Fact]
    public void ScanRemembersNodesPerMapInTheFileThatARestartLoads()
    {
        using var game = new Game(World("TheIsland", Nodes));
        using (var app = new App())
        {
            app.Call("AttachAsync");
            // The tick scans after attaching. The four TheIsland nodes are listed and saved under
            // that map's name.
            app.Call("TimerTick");
            Assert.Equal(4, app.Rows("_resourceMemoryList").Count);
            Assert.Contains("\"MapName\": \"TheIsland\"", File.ReadAllText(Path.Combine(Harness.Folder, "resource-memory.json")));
            game.Write(World("Ragnarok", "res id=o class=Obsidian_Node_C pos=100,0,0"));
            app.Call("TrackNearestResourceAsync", "全部 ");
            // On Ragnarok only that map's obsidian node is listed, 1 m east.
            Assert.Equal("黑曜石|当前已检测       |1 m|东 090°", string.Join("|", Assert.Single(app.Rows("_resourceMemoryList")).Split('|').Take(4)));
        }
        using (var restarted = new App(restart: true))
        {
            // The four TheIsland nodes and the Ragnarok one make five after the restart.
            Assert.Equal(5, restarted.Rows("_resourceMemoryList").Count);
            Assert.StartsWith("已保存地图      • 5 已知", restarted.Text("_resourceMemorySummary"));
        }
        // A file that can't be read is left as it is, not overwritten by the next scan's save.
        var path = Path.Combine(Harness.Folder, "resource-memory.json");
        File.WriteAllText(path, "{ broken");
        using (var app = new App(restart: true))
        {
            // The status reports the load failure and names the file.
            Assert.Contains("resource-memory.json", app.Status);
            app.Call("AttachAsync");
            app.Call("TimerTick");
        }
        Assert.Equal("{ broken", File.ReadAllText(path));
    }

    [Fact]
    public void NodeGoneWhileThePlayerStandsNearIsRecentlyMissing()
    {
        using var game = new Game(World("TheIsland", Nodes));
        using var app = new App();
        app.Call("TrackNearestResourceAsync", "全部 ");
        game.Write(World("TheIsland", Nodes.Skip(1).ToArray()));
        app.Pump(4200);
        app.Call("TrackNearestResourceAsync", "全部 ");
        // The stone, first in Nodes, is dropped. The player at the origin is 5 m from where it
        // stood, so it is kept as recently missing rather than removed.
        Assert.Contains(app.Rows("_resourceMemoryList"), x => x.StartsWith("石头|最近丢失            |5 m"));
        Assert.Contains("3 当前已检测 •        1 最近丢失", app.Text("_resourceMemorySummary"));
    }

    [Fact]
    public void FinderTracksTheNearestNodeAndTakesRichMetalForMetal()
    {
        using var game = new Game(World("TheIsland", Nodes));
        using var app = new App();
        app.Call("TrackNearestResourceAsync", "金属   ");
        // Rich metal at 20 m counts as metal and beats the plain metal node at 30 m.
        Assert.Equal("追踪: 富金属        • 20 米 • 东 090°", app.Text("_trackLabel"));
        app.Call("TrackNearestResourceAsync", "水晶");
        Assert.Equal("追踪: 水晶 • 90 米 • 北 000°", app.Text("_trackLabel"));
        app.Call("TrackNearestResourceAsync", "石油");
        // No oil node exists, so only the status changes.
        Assert.Equal("ARK: 附近没有检测到 石油", app.Status);
    }

    [Fact]
    public void RouteAdvancesAtEachStopEndsAfterTheLastAndStopsOnAnotherMap()
    {
        using var game = new Game(World("TheIsland", Nodes));
        using var app = new App();
        app.Call("TrackNearestResourceAsync", "全部 ");
        app.Select("_resourceMemoryList", 1, 2);
        app.Call("UpdateResourceMemoryFromScan", app.Get<ArkMemory>("_ark").ScanResources());
        app.Get<TextBox>("_resourceRouteName").Text = "Loop";
        // The two selected rows become the route's stops, with the rich metal node first.
        app.Call("SaveSelectedResourceRoute");
        app.Call("StartSelectedResourceRoute");
        Assert.Equal("ARK: 路线 Loop • 第 1/2 站", app.Status);
        Assert.Contains("富金属", app.Text("_trackLabel"));
        // Moving the player onto the rich metal node reaches stop 1, so the next tick advances to
        // stop 2.
        game.Write(World("TheIsland", Nodes).Select(x => x.Replace("pos=0,0,0", "pos=2000,0,0")).ToArray());
        app.Call("TimerTick");
        Assert.Equal("ARK: 路线 Loop • 第 2/2 站", app.Status);
        game.Write(World("TheIsland", Nodes).Select(x => x.Replace("pos=0,0,0", "pos=0,3000,0")).ToArray());
        app.Call("TimerTick");
        Assert.Equal("ARK: 路线 Loop 已完成。", app.Status);
        // Reaching the last stop ends the route and clears tracking.
        Assert.Equal("未追踪目标。", app.Text("_trackLabel"));
        app.Call("StartSelectedResourceRoute");
        game.Write(World("Ragnarok", Nodes));
        app.Call("AttachAsync");
        // Loading another map stops a running route on the next attach.
        Assert.Equal("ARK: 路线已停止，因为加载了另一张 ARK 地图。                              ", app.Status);
    }
}
