// Plays the host's part: loads the plug-in as the mod loader does, then acts as the game, which
// makes items, wears them and runs frames, printing each item's condition after every step.
using System;
using System.IO;
using System.Linq;
using UnityEngine;

internal static class Program
{
    private static Item Make(string id, ItemInfo stats = null)
    {
        var it = new GameObject(id).AddComponent<Item>();
        it.id = id;
        if (stats != null) it.Stats = stats;
        return it;
    }

    // One frame in which the game wears every item, drains the battery and burns the fuel.
    private static void Wear()
    {
        foreach (var it in Item.allItems.Where(i => i.battery == null)) it.condition -= 0.1f;
        Item.allItems.Single(i => i.id == "flashlight").battery.DrainCharge(0.1f);
        Engine.RunFrame(1f);
    }

    private static void Print(string step) =>
        Console.WriteLine(step + ": " + string.Join("  ", Item.allItems.Where(i => i != null).Select(i => i.id + " " + i.condition.ToString("0.00"))));

    private static void Main()
    {
        // As the mod loader does: a GameObject gets the Plugin component, so its Awake runs.
        new GameObject("BepInEx_Manager").AddComponent<NoDurability.Plugin>();

        var pickaxe = Make("pickaxe", new ItemInfo { category = "tool" });
        Make("pistol").gameObject.AddComponent<GunScript>();
        Make("helmet", new ItemInfo { wearable = true });
        Make("backpack", new ItemInfo { category = "container" });
        Make("flashlight").gameObject.AddComponent<BatteryItem>();
        var lantern = Make("lantern");
        lantern.gameObject.AddComponent<CustomItemBehaviour>().item = lantern;
        Make("canteen").gameObject.AddComponent<WaterContainerItem>();
        Make("water", new LiquidItemInfo());
        Make("rock");
        Engine.RunFrame(1f);
        Print("start");

        for (int i = 0; i < 3; i++) Wear();
        Print("after 3 frames of wear");

        var wrench = Make("wrench", new ItemInfo { category = "tool" });
        Engine.RunFrame(1f);
        new RecipeItem { destroyItem = true }.UseItem(wrench);
        new RecipeItem { destroyItem = false }.UseItem(pickaxe);
        Engine.RunFrame(1f);
        Print("after crafting (wrench used up, pickaxe left in place)");
        // The game then destroys the used-up material; the plug-in drops it on its next sweep.
        UnityEngine.Object.Destroy(wrench.gameObject);

        var jetpack = Make("jetpack");
        jetpack.condition = 0.6f;
        Engine.RunFrame(1f);
        new Body().CombineItems(jetpack, lantern);
        Engine.RunFrame(1f);
        Print("after pouring the lantern into the jetpack");

        Engine.PressKey(KeyCode.F7);
        Engine.RunFrame(1f);
        for (int i = 0; i < 2; i++) Wear();
        Print("after F7 and 2 frames of wear");
        Console.WriteLine("config file: " + File.ReadAllLines(Path.Combine(BepInEx.Paths.ConfigPath, "nodurability.cfg")).First(l => l.StartsWith("Enabled")));

        Engine.PressKey(KeyCode.F7);
        Engine.RunFrame(1f);
        for (int i = 0; i < 2; i++) Wear();
        Print("after F7 again and 2 frames of wear");
    }
}
