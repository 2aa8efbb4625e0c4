/*
 * Stops protected items from losing condition by remembering each item's condition and writing it
 * back whenever it falls. Awake reads the settings, patches five game methods through Hook and
 * creates a hidden Runner object. The patch methods and Runner.LateUpdate all feed items into
 * Guard.Hold, which compares the current condition with the value it has stored. Crafting and
 * combining go through Guard.Accept, which stores the new condition as correct. Guard caches the
 * protection decision per item id, and Reset clears that cache, the stored conditions and the
 * parsed id lists whenever a setting changes or the key is pressed.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace NoDurability
{
    // Keeps protected items from losing condition.  Every frame the condition of each protected item
    // is remembered, and whenever it drops below the remembered value it is put back.  Battery drain
    // is skipped for protected items.  Changes the game makes on purpose (crafting, combining) are
    // accepted as the new value.
    [BepInPlugin("nodurability", "No Durability", "1.0.2")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Must stay equal to the version in the BepInPlugin attribute; it is only used in the load
        /// message.
        /// </summary>
        public const string Version = "1.0.2";

        /// <summary>
        /// Set first thing in Awake, so Hook's warnings and the Runner's messages depend on Awake
        /// having run.
        /// </summary>
        internal static ManualLogSource Log;

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<KeyCode> ToggleKey;

        /// <summary>
        /// Group switches read by Guard.Decide; a change only takes effect after Guard.Reset
        /// empties the per-id cache.
        /// </summary>
        internal static ConfigEntry<bool> Tools;
        internal static ConfigEntry<bool> Guns;
        internal static ConfigEntry<bool> Wearables;
        internal static ConfigEntry<bool> Containers;
        internal static ConfigEntry<bool> Batteries;
        internal static ConfigEntry<bool> Fuel;
        internal static ConfigEntry<string> FuelItems;
        internal static ConfigEntry<string> ExtraItems;
        internal static ConfigEntry<string> ExcludedItems;

        private void Awake()
        {
            Log = Logger;

            Enabled = Config.Bind("General", "Enabled", true,
                "Turn No Durability on or off. You can also use the toggle key in game.");
            ToggleKey = Config.Bind("General", "ToggleKey", KeyCode.F7,
                "Key that turns No Durability on and off in game.");

            Tools = Config.Bind("Items", "Tools", true,
                "Tools and melee weapons: pickaxes, shovels, wrenches, machetes, knives, drills, ...");
            Guns = Config.Bind("Items", "Guns", true,
                "Guns don't wear out when you shoot them.");
            Wearables = Config.Bind("Items", "Wearables", true,
                "Armor, helmets, clothes, shoes, climbing claws, ...");
            Containers = Config.Bind("Items", "Containers", true,
                "Bags, backpacks, boxes, toolboxes and other containers.");
            Batteries = Config.Bind("Items", "Batteries", true,
                "Battery powered items never lose charge: flashlight, drills, headlamp, grappling hook, AED, gravity bag, ... Loose batteries too.");
            Fuel = Config.Bind("Items", "Fuel", true,
                "Fuel and burn time: jetpack, lantern, lighter, torch, campfire, ...");

            // Parsed by Guard.Parse, so commas, semicolons and spaces all separate ids, and ids
            // match regardless of case.
            FuelItems = Config.Bind("Items", "FuelItems",
                "jetpack,lantern,lighter,torch,campfire,emergencylight,makeshiftheadlamp",
                "Item IDs that count as fuel items.");
            ExtraItems = Config.Bind("Items", "ExtraItems",
                "tweezers,lockpickingkit,sleepingbag",
                "Extra item IDs that never lose condition, comma separated.");
            ExcludedItems = Config.Bind("Items", "ExcludedItems", "",
                "Item IDs that always wear out normally, comma separated.");

            // Any setting change clears the per-id cache and parsed lists, so new group switches
            // or id lists are applied to items already decided.
            Config.SettingChanged += delegate { Guard.Reset(); };

            var harmony = new Harmony("nodurability");
            // Counts the methods actually patched, so the load message shows how many of the five
            // hooks found their target.
            int hooks = 0;

            // Item.Update(): hold the item's condition before the game's own update runs.
            hooks += Hook(harmony, typeof(Item), "Update", prefix: "ItemUpdatePrefix");

            // Crafting materials used up in a recipe: accept their new condition.
            hooks += Hook(harmony, typeof(RecipeItem), "UseItem", postfix: "RecipeUsePostfix");

            // Body.CombineItems(Item, Item): accept the condition of both items afterwards.
            hooks += Hook(harmony, typeof(Body), "CombineItems", postfix: "CombinePostfix");

            // Battery drain: skipped for protected items.
            hooks += Hook(harmony, typeof(BatteryItem), "DrainCharge", prefix: "DrainPrefix");

            // CustomItemBehaviour.Update(): hold the item's condition before it runs.
            hooks += Hook(harmony, typeof(CustomItemBehaviour), "Update", prefix: "CustomUpdatePrefix");

            // The runner scans the item list every frame and handles the toggle key.
            var go = new GameObject("NoDurabilityRunner");
            // HideAndDontSave plus DontDestroyOnLoad keeps the runner alive and out of the
            // hierarchy across scene loads.
            go.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(go);
            go.AddComponent<Runner>();

            Log.LogInfo("No Durability " + Version + " loaded (" + hooks + "/5 hooks). " + ToggleKey.Value +
                        " turns it on or off. Game version " + Application.version + ".");
        }

        /// <summary>
        /// Patches one method and returns 1 on success or 0 on failure, so one missing or changed
        /// game method only skips that hook and loading continues.
        /// </summary>
        private static int Hook(Harmony h, Type t, string method, string prefix = null, string postfix = null)
        {
            try
            {
                // A null argument list looks the method up by name alone, so an overloaded name
                // would pick whichever match AccessTools returns.
                var m = AccessTools.Method(t, method, null);
                if (m == null) { Log.LogWarning("Couldn't find " + t.Name + "." + method + ", skipping it."); return 0; }
                // Prefix and postfix names refer to static methods in Patches, and a null name
                // patches only the other side.
                h.Patch(m,
                    prefix: prefix == null ? null : new HarmonyMethod(typeof(Patches), prefix),
                    postfix: postfix == null ? null : new HarmonyMethod(typeof(Patches), postfix));
                return 1;
            }
            catch (Exception e)
            {
                Log.LogWarning("Couldn't patch " + t.Name + "." + method + ": " + e.Message);
                return 0;
            }
        }
    }

    /// <summary>
    /// Harmony entry points; each one hands the item to Guard.
    /// </summary>
    internal static class Patches
    {
        // Item.Update(): hold the condition of protected items.
        public static void ItemUpdatePrefix(Item __instance) => Guard.Hold(__instance);

        // Battery drain.  Positive drain on a protected item is skipped.
        public static bool DrainPrefix(BatteryItem __instance, float change)
        {
            // Returning true lets the original drain run, so charging (zero or negative change), a
            // disabled mod and a missing instance behave normally.
            if (change <= 0 || !Plugin.Enabled.Value || __instance == null) return true;
            var it = __instance.GetComponent<Item>();
            // False makes Harmony skip the original drain, so a protected item keeps its charge.
            return !(it != null && Guard.Protected(it));
        }

        // Custom item behaviours
        public static void CustomUpdatePrefix(Item ___item) => Guard.Hold(___item);

        // Crafting materials that the recipe destroys.
        public static void RecipeUsePostfix(RecipeItem __instance, Item item)
        {
            // Only materials the recipe destroys are accepted; an item that stays in place keeps
            // its held value.
            if (__instance != null && __instance.destroyItem) Guard.Accept(item);
        }

        // Items that were combined
        public static void CombinePostfix(Item it1, Item it2)
        {
            Guard.Accept(it1); Guard.Accept(it2);
        }
    }

    /// <summary>
    /// Shared state for every hook and the runner, touched only from Unity callbacks on the main
    /// thread.
    /// </summary>
    internal static class Guard
    {
        // item -> last condition that was held for it.
        private static readonly Dictionary<Item, float> held = new Dictionary<Item, float>();

        // item id -> whether it is protected: decided once per item id per config change.
        private static readonly Dictionary<string, bool> cache = new Dictionary<string, bool>();

        /// <summary>
        /// Lazily parsed id lists; null means they must be re-read from config on the next Decide.
        /// </summary>
        private static HashSet<string> fuel, extra, excluded;

        public static void Reset()
        {
            held.Clear();
            cache.Clear();
            fuel = null;
            extra = null;
            excluded = null;
        }

        /// <summary>
        /// For example "Torch; lantern,,x" gives {Torch, lantern, x} and matches "torch" too; empty
        /// or null input gives an empty set.
        /// </summary>
        private static HashSet<string> Parse(string s)
        {
            var h = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(s)) return h;
            foreach (var t in s.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                h.Add(t.Trim());
            return h;
        }

        /// <summary>
        /// The answer is shared by every item with the same id, so one instance's stats decide for
        /// all instances.
        /// </summary>
        public static bool Protected(Item it)
        {
            // Items without an id are never protected and never cached.
            if (string.IsNullOrEmpty(it.id)) return false;
            bool yes;
            if (cache.TryGetValue(it.id, out yes)) return yes;
            yes = Decide(it);
            cache[it.id] = yes;
            return yes;
        }

        /// <summary>
        /// Order sets priority: excluded beats extra, extra beats every rule below, and liquids or
        /// water containers beat the fuel and battery groups. For example, an id in both FuelItems
        /// and ExcludedItems is never protected.
        /// </summary>
        private static bool Decide(Item it)
        {
            if (fuel == null) fuel = Parse(Plugin.FuelItems.Value);
            if (extra == null) extra = Parse(Plugin.ExtraItems.Value);
            if (excluded == null) excluded = Parse(Plugin.ExcludedItems.Value);
            if (excluded.Contains(it.id)) return false;
            if (extra.Contains(it.id)) return true;

            ItemInfo s;
            // If reading Stats throws, the item is treated as unprotected, and Protected caches
            // that result for its id.
            try { s = it.Stats; } catch { return false; }
            if (s == null) return false;

            // Liquids and water containers are left alone.
            if (s is LiquidItemInfo || it.GetComponent<WaterContainerItem>() != null) return false;

            // Fuel items and battery powered items, loose batteries too.
            if (Plugin.Fuel.Value && fuel.Contains(it.id)) return true;
            if (Plugin.Batteries.Value && (s is BatteryInfo || it.GetComponent<BatteryItem>() != null)) return true;

            // Guns
            if (Plugin.Guns.Value && it.GetComponent<GunScript>() != null) return true;
            // Containers
            if (Plugin.Containers.Value && (s.category == "container" || it.GetComponent<Container>() != null)) return true;
            // Tools
            if (Plugin.Tools.Value && (s.category == "tool" || SafeTag(s, "tool"))) return true;
            // Wearables
            if (Plugin.Wearables.Value && s.wearable) return true;
            // No group matched, so the item wears normally.
            return false;
        }

        /// <summary>
        /// Treats an exception from the tag lookup as having no tag.
        /// </summary>
        private static bool SafeTag(ItemInfo s, string tag)
        {
            try { return s.HasTag(tag); } catch { return false; }
        }

        /// <summary>
        /// The stored value only ever rises through Hold. For example, held 0.8 and now 0.75 writes
        /// back 0.8, while a repair to 0.9 stores 0.9.
        /// </summary>
        public static void Hold(Item it)
        {
            if (!Plugin.Enabled.Value || it == null) return;
            if (!Protected(it)) return;
            var now = it.condition;
            // Without a battery inserted the value is only tracked, never put back.
            if (it.battery != null && !it.battery.hasBattery) { held[it] = now; return; }
            float was;
            if (!held.TryGetValue(it, out was) || now >= was) { held[it] = now; return; }
            // The stored value stays unchanged, so a loss spread across many frames is undone each
            // time.
            it.condition = was;
        }

        // The game changed the condition on purpose, so that is what it should stay at from here on.
        public static void Accept(Item it)
        {
            // Items not tracked yet are skipped; their next Hold stores the current value anyway.
            if (it == null) return;
            if (held.ContainsKey(it)) held[it] = it.condition;
        }

        // Holds every item in the game's item list.
        public static void Tick()
        {
            // Runs in LateUpdate, after every Update of the frame, so losses made during Update
            // are undone before rendering.
            if (!Plugin.Enabled.Value) return;
            var all = Item.allItems;
            if (all == null) return;
            for (int i = 0; i < all.Count; i++)
            {
                var it = all[i];
                if (it != null) Hold(it);
            }
        }

        public static void Sweep()
        {
            // Unity's overloaded equality makes destroyed items compare as null, and those keys
            // are collected first because the dictionary can't be changed while it is being
            // enumerated.
            if (held.Count == 0) return;
            List<Item> gone = null;
            foreach (var k in held.Keys) if (k == null) { if (gone == null) gone = new List<Item>(); gone.Add(k); }
            if (gone != null) foreach (var g in gone) held.Remove(g);
        }
    }

    internal class Runner : MonoBehaviour
    {
        /// <summary>
        /// Message text and the real-time moment it stops showing; a null toast means nothing has
        /// been shown yet.
        /// </summary>
        private string toast;
        private float toastUntil;
        /// <summary>
        /// Starts at zero, so the first LateUpdate sweeps straight away and then every 30 real
        /// seconds.
        /// </summary>
        private float nextSweep;
        private GUIStyle style;

        private void Update()
        {
            if (Input.GetKeyDown(Plugin.ToggleKey.Value))
            {
                // Writing the config value also saves the new state. Reset drops stored
                // conditions, so after turning the mod back on, items start again from their
                // current condition.
                Plugin.Enabled.Value = !Plugin.Enabled.Value;
                Guard.Reset();
                toast = "No Durability " + (Plugin.Enabled.Value ? "ON" : "OFF");
                // Real time keeps the notice visible for 2.5 seconds even when the game is paused.
                toastUntil = Time.realtimeSinceStartup + 2.5f;
                Plugin.Log.LogInfo(toast);
            }
        }

        private void LateUpdate()
        {
            // An exception from the scan is logged instead of escaping, so the next frame still
            // runs the scan and the sweep.
            try { Guard.Tick(); }
            catch (Exception e) { Plugin.Log.LogError("No Durability error: " + e); }
            if (Time.realtimeSinceStartup > nextSweep) { nextSweep = Time.realtimeSinceStartup + 30f; Guard.Sweep(); }
        }

        private void OnGUI()
        {
            if (toast == null || Time.realtimeSinceStartup > toastUntil) return;
            // Built inside OnGUI on first use, because GUI.skin can only be read during a GUI
            // call.
            if (style == null)
            {
                style = new GUIStyle(GUI.skin.label);
                style.alignment = TextAnchor.MiddleCenter;
                style.fontSize = 20;
                style.fontStyle = FontStyle.Bold;
            }
            // Full-width band 40 pixels high, starting 120 pixels above the bottom of the screen.
            var r = new Rect(0, Screen.height - 120f, Screen.width, 40f);
            style.normal.textColor = new Color(0f, 0f, 0f, 0.8f);
            // A translucent black copy offset by 2 pixels draws a drop shadow behind the coloured
            // text.
            GUI.Label(new Rect(r.x + 2, r.y + 2, r.width, r.height), toast, style);
            // Orange while the mod is on, red while it is off.
            style.normal.textColor = Plugin.Enabled.Value ? new Color(1f, 0.58f, 0.13f) : new Color(0.84f, 0.26f, 0.21f);
            GUI.Label(r, toast, style);
        }
    }
}
