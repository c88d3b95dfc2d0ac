// The start (example/Host): every part loads and reports ready, console commands reach the
// plugins, and a plugin whose hard dependency is missing is skipped with a log line.
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using GalvoRix.Host;
using Xunit;

namespace GalvoRix.Tests;

/// <summary>
/// Both tests read the log held by TestGame, whose static constructor boots the game once, so the
/// boot lines are present no matter which test runs first.
/// </summary>
public class StartTests
{
    [Fact]
    public void Start_LoadsEveryPartAndTakesConsoleCommands()
    {
        // Each startup line may appear anywhere in the log since boot; the line is also passed as
        // the failure message so a miss names the part that did not report.
        foreach (string line in new[] { "Update 1 compatibility runtime loaded", "Vanilla++ Hallowed Quality: registering 13 items with Quality.",
            "Bazaar Gambler runtime installed", "VPP_COMPAT_READY", "HALLOWED_QUALITY_READY: 27 groups, 108/108 catalog variants",
            "UPDATE1_COMMAND_CHECK: READY", "Reset MoreMountains Crimson/Amber and boss-drop run counters for the new run." })
            Assert.True(TestGame.Logged(line), line);
        // The mark limits the next check to lines written by this one console command.
        int mark = TestGame.Mark();
        RoR2.Console.instance.SubmitCmd(TestGame.Player, "vpp_give_void_scrap");
        Assert.Contains(TestGame.Since(mark), l => l.Contains("Gave VanillaPP_Void_Standard_Normal to "));
        // Exactly one scrap must arrive, and it is removed again so tests sharing this inventory
        // see the earlier count.
        Assert.Equal(1, TestGame.Inventory.GetItemCountPermanent(TestGame.Item("VanillaPP_Void_Standard_Normal").itemIndex));
        TestGame.Inventory.RemoveItemPermanent(TestGame.Item("VanillaPP_Void_Standard_Normal").itemIndex);
    }

    [Fact]
    public void Loader_SkipsPluginsWhoseHardDependencyIsMissing()
    {
        // Reading Player forces the boot to finish before the plugin assemblies are scanned.
        _ = TestGame.Player;
        // Every plugin type is gathered except the one with the excluded GUID, so load-order
        // resolution runs with that hard dependency absent.
        var types = Boot.PluginAssemblies.SelectMany(a => Assembly.Load(a).GetTypes())
            .Where(t => t.IsDefined(typeof(BepInPlugin)) && t.GetCustomAttribute<BepInPlugin>().GUID != "com.Gorakh.ItemQualities").ToList();
        int mark = TestGame.Mark();
        // The two plugins that need the excluded GUID are dropped, the Update1 plugin is kept, and
        // the log gains a line naming the missing GUID.
        var loaded = Chainloader.ResolveLoadOrder(types).Select(t => t.GetCustomAttribute<BepInPlugin>().GUID).ToList();
        Assert.DoesNotContain("com.pelvelia.VanillaPPHallowedQuality", loaded);
        Assert.DoesNotContain("com.pelvelia.MultiplayerQualityPerformance", loaded);
        Assert.Contains("com.pelvelia.GalvoRix.Update1", loaded);
        Assert.Contains(TestGame.Since(mark), l => l.Contains("[Vanilla++ Hallowed Quality 0.1.0]") && l.Contains("com.Gorakh.ItemQualities"));
    }
}
