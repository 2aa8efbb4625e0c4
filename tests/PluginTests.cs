// Loads the plug-in once, as the mod loader does, and drives it as the game, a player and a
// configuration tool do: frames and keys through the engine's loop, settings through its Config,
// the log and the screen read from the console.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using Xunit;

public class PluginTests
{
    private static readonly StringWriter console = new StringWriter();
    private static readonly NoDurability.Plugin plugin;
    private static readonly string configFile;

    // Harmony's patches and the plug-in's settings are process-wide, so it is loaded only once.
    static PluginTests()
    {
        Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "nodurability-tests-" + Guid.NewGuid());
        configFile = Path.Combine(Paths.ConfigPath, "nodurability.cfg");
        Console.SetOut(console);
        plugin = new GameObject("BepInEx_Manager").AddComponent<NoDurability.Plugin>();
    }

    private static ItemInfo Tool => new ItemInfo { category = "tool" };

    private static Item Make(string id, ItemInfo stats = null)
    {
        var it = new GameObject(id).AddComponent<Item>();
        it.id = id;
        if (stats != null) it.Stats = stats;
        return it;
    }

    // Runs one frame and returns what it wrote to the console.
    private static string Run(float seconds = 0.1f)
    {
        var mark = console.GetStringBuilder().Length;
        Engine.RunFrame(seconds);
        return console.ToString().Substring(mark);
    }

    // One frame so the items are seen, then a loss of 0.3 each and the frame after it.
    private static void Wear(params Item[] items)
    {
        Run();
        foreach (var it in items) it.condition -= 0.3f;
        Run();
    }

    [Fact]
    public void Load_WritesTheSettingsAndPatchesAllFiveHooks()
    {
        Assert.Contains("No Durability 1.0.2 loaded (5/5 hooks). F7 turns it on or off. Game version", console.ToString());
        Assert.Equal(11, File.ReadAllLines(configFile).Count(l => l.Contains(" = ")));
    }

    [Fact]
    public void Hold_PutsBackTheLossOfAProtectedItemOnly()
    {
        var pick = Make("hold-pick", Tool);
        var rock = Make("hold-rock");
        Wear(pick, rock);
        Assert.Equal(1f, pick.condition);
        Assert.Equal(0.7f, rock.condition, 3);
    }

    [Fact]
    public void Hold_KeepsARepair()
    {
        var pick = Make("repaired-pick", Tool);
        pick.condition = 0.5f;
        Run();
        pick.condition = 0.9f;
        Wear(pick);
        Assert.Equal(0.9f, pick.condition);
    }

    [Fact]
    public void Groups_ProtectEachGroupAndNothingElse()
    {
        var gun = Make("group-gun");
        gun.gameObject.AddComponent<GunScript>();
        var box = Make("group-box");
        box.gameObject.AddComponent<Container>();
        var items = new[]
        {
            gun, box, Make("group-bag", new ItemInfo { category = "container" }),
            Make("group-drill", new ItemInfo { tags = new[] { "tool" } }), Make("group-coat", new ItemInfo { wearable = true }),
            Make("group-cell", new BatteryInfo()), Make("torch"),
        };
        var stone = Make("group-stone");
        Wear(items.Append(stone).ToArray());
        Assert.All(items, it => Assert.Equal(1f, it.condition));
        Assert.Equal(0.7f, stone.condition, 3);
    }

    [Fact]
    public void Decide_FollowsItsOrderAndReadsIdListsInAnyCaseAndSeparator()
    {
        // These ids are used by this test alone, so the changed lists touch no other test.
        plugin.Config.Bind("Items", "ExtraItems", "").Value = "Order-A;order-b ORDER-C";
        plugin.Config.Bind("Items", "ExcludedItems", "").Value = "order-c,Lighter";
        var kept = new[] { Make("order-a", new LiquidItemInfo()), Make("ORDER-B") };
        var flask = Make("order-flask", new BatteryInfo());
        flask.gameObject.AddComponent<WaterContainerItem>();
        var worn = new[] { Make("order-c"), Make("lighter"), Make("makeshiftheadlamp", new LiquidItemInfo()), flask, Make(null, Tool) };
        Wear(kept.Concat(worn).ToArray());
        Assert.All(kept, it => Assert.Equal(1f, it.condition));
        Assert.All(worn, it => Assert.Equal(0.7f, it.condition, 3));
    }

    [Fact]
    public void Battery_DrainOfAProtectedItemIsSkipped()
    {
        var lamp = Make("battery-lamp");
        var battery = lamp.gameObject.AddComponent<BatteryItem>();
        Run();
        battery.DrainCharge(0.2f);
        Assert.Equal(1f, lamp.condition);
    }

    [Fact]
    public void Battery_ChargingRunsAndAnItemWithItsBatteryOutIsOnlyTracked()
    {
        var lamp = Make("charged-lamp");
        var battery = lamp.gameObject.AddComponent<BatteryItem>();
        lamp.condition = 0.5f;
        Run();
        battery.DrainCharge(-0.25f);
        Run();
        Assert.Equal(0.75f, lamp.condition);
        battery.hasBattery = false;
        Wear(lamp);
        Assert.Equal(0.45f, lamp.condition, 3);
    }

    [Fact]
    public void Crafting_KeepsADestroyedMaterialsNewConditionAndHoldsAToolLeftInPlace()
    {
        var material = Make("craft-wrench", Tool);
        var tool = Make("craft-saw", Tool);
        Run();
        new RecipeItem { destroyItem = true }.UseItem(material);
        new RecipeItem { destroyItem = false }.UseItem(tool);
        Run();
        Assert.Equal(0.5f, material.condition);
        Assert.Equal(1f, tool.condition);
    }

    [Fact]
    public void Combining_KeepsBothNewConditions()
    {
        var jug = Make("combine-jug", new ItemInfo { category = "container" });
        var can = Make("combine-can", new ItemInfo { category = "container" });
        jug.condition = 0.6f;
        Run();
        new Body().CombineItems(jug, can);
        Run();
        Assert.Equal(1f, jug.condition);
        Assert.Equal(0.6f, can.condition, 3);
    }

    [Fact]
    public void ToggleKey_TurnsItOffAndSavesItThenOnFromTheCurrentCondition()
    {
        var pick = Make("toggle-pick", Tool);
        Run();
        Engine.PressKey(KeyCode.F7);
        var off = Run();
        Assert.Contains("No Durability] No Durability OFF", off);
        Assert.Contains("No Durability OFF at (x:2, y:962, width:1920, height:40) in RGBA(0.000, 0.000, 0.000, 0.800)", off);
        Assert.Contains("No Durability OFF at (x:0, y:960, width:1920, height:40) in RGBA(0.840, 0.260, 0.210, 1.000)", off);
        Assert.Contains("Enabled = false", File.ReadAllText(configFile));
        Wear(pick);
        Assert.Equal(0.7f, pick.condition, 3);
        Engine.PressKey(KeyCode.F7);
        Assert.Contains("No Durability ON at (x:0, y:960, width:1920, height:40) in RGBA(1.000, 0.580, 0.130, 1.000)", Run());
        Wear(pick);
        Assert.Equal(0.7f, pick.condition, 3);
    }

    [Fact]
    public void ToggleKey_ShowsItsTextFor2Point5Seconds()
    {
        Engine.PressKey(KeyCode.F7);
        Run();
        Engine.PressKey(KeyCode.F7);
        Run();
        Assert.Contains("No Durability ON", Run(2.3f));
        Assert.DoesNotContain("No Durability ON", Run(0.3f));
    }

    [Fact]
    public void SettingChange_AppliesToAnItemAlreadyDecided()
    {
        var pick = Make("setting-pick", Tool);
        Wear(pick);
        var tools = plugin.Config.Bind("Items", "Tools", true);
        tools.Value = false;
        Wear(pick);
        tools.Value = true;
        Assert.Equal(0.7f, pick.condition, 3);
    }
}
