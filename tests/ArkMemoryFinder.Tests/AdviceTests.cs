/*
 * Drives the whole form against a running game world to check the next-step line and the taming
 * panel. The first test shows that a nearby dangerous wild dino is reported until a death marker
 * is tracked, after which recovering the corpse comes first. The second shows that a wild search
 * result gets taming advice, while a selected tame gets care advice from its live health and food.
 */
using System.Windows.Forms;
using Xunit;

namespace ArkMemoryFinder.Tests;

public class AdviceTests
{
    [Fact]
    public void NextStepWarnsOfANearbyApexButATrackedCorpseComesFirst()
    {
        using var game = new Game("map TheIsland", Game.Player, "dino id=g class=Giganotosaurus_Character_BP_C pos=2000,0,0 team=7 level=150", "death id=d pos=0,9000,0");
        using var app = new App();
        app.Call("AttachAsync");
        app.Call("RefreshNextStep");
        // The Giga at x=2000 cm is 20 m from the player at the origin, and positive x reads as
        // east 090°.
        Assert.StartsWith("下一步: 即时威胁:             等级 150 Giga 仅在      20米外     东 090°", app.Text("_nextStepLabel"));
        app.Call("TimerTick");
        app.Call("TrackNewestDeathMarker");
        app.Call("RefreshNextStep");
        // The tick finds the marker at y=9000 cm, 90 m away, and once it is tracked it outranks
        // the Giga still 20 m off.
        Assert.StartsWith("下一步: 请先找回你的尸体。它当前大约在                                90米外", app.Text("_nextStepLabel"));
    }

    [Fact]
    public void SelectionShowsTamingAdviceForWildAndCareAdviceFromLiveReadings()
    {
        using var game = new Game("map TheIsland", Game.Player, "dino id=w class=Rex_Character_BP_C pos=2000,0,0 team=7 level=150",
            "dino id=t class=Rex_Character_BP_C pos=100,0,0 team=1000000 level=150 name=Hungry health=900/1000 food=200/4000");
        using var app = new App();
        app.Get<TextBox>("_searchText").Text = "Rex";
        app.Call("SearchAsync");
        app.Select("_results", 0);
        Assert.Contains("下一步: 请先准备陷阱", app.Text("_tamingAdvice"));
        app.Call("RefreshTameRosterAsync");
        app.Select("_tameRoster", 0);
        Assert.StartsWith("Hungry: 立即喂食 • 首选食物: 普通食物 / 装满的饲料槽", app.Text("_tamingAdvice"));
        // Food 200 of 4000 is 5%, and with health at 90% that picks feeding now.
        Assert.Contains("食物仅剩         5%", app.Text("_tamingAdvice"));
    }
}
