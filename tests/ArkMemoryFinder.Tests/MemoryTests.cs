/*
 * Tests attaching, searching, finding tames and the tame roster against one world of four tames, a
 * wild Rex and a metal node. It also covers the failures when the layout can't be found or no game
 * runs. Positions are in centimetres from the player at the origin, so Bruno is 30 m east and Rosa
 * 80 m south.
 */
using System.Windows.Forms;
using Xunit;

namespace ArkMemoryFinder.Tests;

public class MemoryTests
{
    private static readonly string[] World =
    {
        "map TheIsland", Game.Player,
        "dino id=a class=Rex_Character_BP_C pos=3000,0,0 team=1000000 level=150 female=0 name=Bruno health=900/1000 food=900/1000 dinoid=1,2",
        "dino id=b class=Rex_Character_BP_C pos=0,8000,0 team=1000000 level=120 female=1 name=Rosa health=100/1000 food=900/1000 dinoid=1,3",
        "dino id=c class=Ankylo_Character_BP_C pos=-500,0,0 team=1000000 level=60 female=1 health=900/1000 food=900/1000 sleeping=1",
        "dino id=d class=Rex_Character_BP_C pos=1000,1000,0 team=1000000 level=20 female=1 name=Pup health=900/1000 food=900/1000 baby=0.4",
        "dino id=w class=Rex_Character_BP_C pos=2000,0,0 team=7 level=140 female=0 health=900/1000 food=900/1000",
        "res id=m class=Metal_Node_C pos=100,0,0"
    };

    [Fact]
    public void AttachShowsProcessLayoutAndPlayer()
    {
        using var game = new Game(World);
        using var app = new App();
        app.Call("AttachAsync");
        Assert.Contains("PID", app.Status);
        Assert.Contains("Base 0x", app.Status);
        Assert.Contains("就绪 • 世界 TheIsland", app.Get<ToolStripStatusLabel>("_layoutStatus").Text);
        Assert.Contains("@ (0, 0, 0)", app.Get<ToolStripStatusLabel>("_playerStatus").Text);
    }

    [Fact]
    public void SearchListsMatchesWithDistanceAndDirectionAndRefusesOneCharacter()
    {
        using var game = new Game(World);
        using var app = new App();
        // A one-letter term is refused with a dialog.
        app.Get<TextBox>("_searchText").Text = "R";
        app.Call("SearchAsync");
        Assert.Contains(app.Dialogs, x => x.Contains("至少输入 2 个字符"));
        app.Get<TextBox>("_searchText").Text = "bruno";
        app.Call("SearchAsync");
        // A tame's given name finds nothing, while metal matches the node's class.
        Assert.Empty(app.Rows("_results"));
        app.Get<TextBox>("_searchText").Text = "metal";
        app.Call("SearchAsync");
        // The node at x=100 cm is 1 m east. Its row blanks the dino columns and ends with the raw
        // coordinates.
        Assert.Equal("金属   |-|-|-|-|-|Metal_Node_C|1 m|东 090°|100|0|0", Assert.Single(app.Rows("_results")));
    }

    [Fact]
    public void FindTamesAppliesSpeciesSexLevelAndDistanceFilters()
    {
        using var game = new Game(World);
        using var app = new App();
        app.Get<TextBox>("_tameSpeciesFilter").Text = "rex";
        // Index 2 keeps the females Rosa and Pup. The wild Rex is male, and the Ankylo fails the
        // species filter.
        app.Get<ComboBox>("_tameSexFilter").SelectedIndex = 2;
        app.Call("FindTamesAsync");
        Assert.Equal(new[] { "Rosa • Rex", "Pup • Rex" }, app.Rows("_results").Select(x => x.Split('|')[0]));
        app.Get<NumericUpDown>("_tameMinLevel").Value = 100;
        app.Call("FindTamesAsync");
        // A minimum level of 100 drops Pup, who is level 20.
        Assert.Equal("Rosa • Rex|120|雌性    |已驯服  |-", string.Join("|", Assert.Single(app.Rows("_results")).Split('|').Take(5)));
        app.Get<NumericUpDown>("_tameMinLevel").Value = 0;
        // Pup at (1000, 1000) is about 14 m away, inside 50 m, while Rosa at 80 m is not.
        app.Get<NumericUpDown>("_tameMaxDistance").Value = 50;
        app.Call("FindTamesAsync");
        Assert.Equal("Pup • Rex", Assert.Single(app.Rows("_results")).Split('|')[0]);
    }

    [Fact]
    public void RosterPutsAttentionFirstAndFiltersBySexAndCondition()
    {
        using var game = new Game(World);
        using var app = new App();
        app.Call("RefreshTameRosterAsync");
        var rows = app.Rows("_tameRoster");
        Assert.Equal(4, rows.Count);
        // Rosa's health of 100/1000, or 10%, marks her critical, so she sorts first and is bold.
        // The order of the other rows is not fixed, so they are only checked for presence.
        Assert.StartsWith("Rosa|Rex|120|雌性    |10%|90%|生命垂危", rows[0]);
        Assert.True(app.Get<ListView>("_tameRoster").Items[0].Font.Bold);
        Assert.Contains(rows, x => x.StartsWith("Pup|Rex|20|雌性    |90%|90%|幼体   40%"));
        // A tame without a name is shown as unnamed, and sleeping=1 reads as unconscious.
        Assert.Contains(rows, x => x.StartsWith("(未命名)    |Ankylo|60|雌性    |90%|90%|昏迷         "));
        app.Get<ComboBox>("_rosterSexFilter").SelectedIndex = 1;
        Assert.Equal("Bruno", Assert.Single(app.Rows("_tameRoster")).Split('|')[0]);
        app.Get<ComboBox>("_rosterSexFilter").SelectedIndex = 0;
        // Index 3 of the condition filter leaves only the sleeping Ankylo.
        app.Get<ComboBox>("_rosterConditionFilter").SelectedIndex = 3;
        Assert.Equal("(未命名)    ", Assert.Single(app.Rows("_tameRoster")).Split('|')[0]);
    }

    [Fact]
    public void LayoutFailureWithoutPatternsWritesDiagnostics()
    {
        // A copy of sleep named ShooterGame gives a running process of that name whose memory
        // holds none of the world or name table patterns.
        var fake = Path.Combine(Path.GetTempPath(), "ark-fake", "ShooterGame");
        Directory.CreateDirectory(Path.GetDirectoryName(fake)!);
        File.Copy("/bin/sleep", fake, true);
        var diagnostics = Path.Combine(Harness.Folder, "ArkMemoryFinder-diagnostics.txt");
        File.Delete(diagnostics);
        using var process = System.Diagnostics.Process.Start(fake, "30");
        try
        {
            Thread.Sleep(200);
            using var app = new App();
            app.Call("AttachAsync");
            Assert.Contains("未找到世界或名称表的特征码", app.Get<ToolStripStatusLabel>("_layoutStatus").Text);
            Assert.Contains(app.Dialogs, x => x.Contains("诊断文件"));
            // The diagnostics file beside the exe records the world pointer as zero.
            Assert.Contains("GWorld 0x0", File.ReadAllText(diagnostics));
        }
        finally { process.Kill(); }
    }

    [Fact]
    public void NotRunningSaysNotAttachedAndWhy()
    {
        // No Game is started here, so nothing named ShooterGame is running.
        using var app = new App();
        app.Call("SearchAsync");
        Assert.Equal("ARK: 未附加         ", app.Status);
        Assert.Contains("游戏没有运行", app.Get<ToolStripStatusLabel>("_layoutStatus").Text);
    }
}
