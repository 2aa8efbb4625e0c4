// Stands in for the game's own classes that the plug-in patches and reads: a plain stand-in with
// only the members that it, the example and the tests use. The names of the parameters and of
// CustomItemBehaviour.item must stay as they are, since Harmony binds the patches to them by name.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Item : MonoBehaviour
{
    public static List<Item> allItems = new List<Item>();

    public string id;
    public float condition = 1f;
    public ItemInfo Stats = new ItemInfo();

    public BatteryItem battery => GetComponent<BatteryItem>();

    private void Awake() => allItems.Add(this);

    private void Update() { }
}

public class ItemInfo
{
    public string category;
    public bool wearable;
    public string[] tags = new string[0];

    public bool HasTag(string tag) => Array.IndexOf(tags, tag) >= 0;
}

public class LiquidItemInfo : ItemInfo { }

public class BatteryInfo : ItemInfo { }

public class BatteryItem : MonoBehaviour
{
    public bool hasBattery = true;

    // The charge is the item's condition.
    public void DrainCharge(float change) => GetComponent<Item>().condition -= change;
}

public class CustomItemBehaviour : MonoBehaviour
{
    public Item item;

    private void Update() { }
}

public class RecipeItem
{
    public bool destroyItem;

    public void UseItem(Item item) => item.condition = Math.Max(0f, item.condition - 0.5f);
}

public class Body
{
    /// <summary>
    /// Pours it2 into it1 until it1 is full.
    /// </summary>
    public void CombineItems(Item it1, Item it2)
    {
        var moved = Math.Min(1f - it1.condition, it2.condition);
        it1.condition += moved;
        it2.condition -= moved;
    }
}

public class WaterContainerItem : MonoBehaviour { }

public class GunScript : MonoBehaviour { }

public class Container : MonoBehaviour { }
