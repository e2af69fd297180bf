// Stand-in for the game (Valheim), not the game's code: items, inventories, ObjectDB and recipes.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[Serializable]
public struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    /// <summary>
    /// Puts a copy of the item into the world.
    /// </summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        ItemDrop drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        return drop;
    }

    [Serializable]
    public class ItemData
    {
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public Vector2i m_gridPos;
        public SharedData m_shared = new SharedData();
        [NonSerialized]
        public GameObject m_dropPrefab;

        /// <summary>
        /// The copy shares the SharedData and gets its own custom data.
        /// </summary>
        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        /// <summary>
        /// The game adds durability for each quality level above 1; here quality is ignored, so
        /// every level gets just m_maxDurability.
        /// </summary>
        public float GetMaxDurability() => m_shared.m_maxDurability;

        public enum ItemType
        {
            None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Legs, Shoulder,
            Trophy, TwoHandedWeapon, Torch, Tool
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            public float m_movementModifier;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public bool m_teleportable = true;
            public Sprite[] m_icons = new Sprite[0];
        }
    }
}

/// <summary>
/// A grid of items. AddItem stacks first, then fills row 0 (the hotbar) first.
/// </summary>
public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_width;
    private readonly int m_height;
    public Action m_onChanged;

    /// <summary>
    /// name and bkg are ignored in this stub; the game's Inventory keeps both.
    /// </summary>
    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);

    /// <summary>
    /// matchWorldLevel is ignored here; in the game a true value also requires the item's world
    /// level to reach the world's.
    /// </summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) =>
        m_inventory.Where(i => i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality)).Sum(i => i.m_stack);

    private List<ItemDrop.ItemData> StacksWithRoom(ItemDrop.ItemData item) => m_inventory
        .Where(i => i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality && i.m_stack < i.m_shared.m_maxStackSize).ToList();

    private IEnumerable<Vector2i> FreeSlots() => Enumerable.Range(0, m_height)
        .SelectMany(y => Enumerable.Range(0, m_width).Select(x => new Vector2i(x, y))).Where(p => GetItemAt(p.x, p.y) == null);

    /// <summary>
    /// Adds the whole stack or nothing.
    /// </summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        int maxStack = Math.Max(1, item.m_shared.m_maxStackSize);
        int room = StacksWithRoom(item).Sum(i => i.m_shared.m_maxStackSize - i.m_stack) + FreeSlots().Count() * maxStack;
        if (room < item.m_stack)
        {
            return false;
        }
        int left = item.m_stack;
        foreach (ItemDrop.ItemData stack in StacksWithRoom(item))
        {
            int moved = Math.Min(left, stack.m_shared.m_maxStackSize - stack.m_stack);
            stack.m_stack += moved;
            left -= moved;
        }
        for (bool first = true; left > 0; first = false)
        {
            ItemDrop.ItemData added = first ? item : item.Clone();
            added.m_stack = Math.Min(left, maxStack);
            added.m_gridPos = FreeSlots().First();
            m_inventory.Add(added);
            left -= added.m_stack;
        }
        m_onChanged?.Invoke();
        return true;
    }

    public void RemoveItem(ItemDrop.ItemData item, int amount)
    {
        item.m_stack -= amount;
        if (item.m_stack <= 0)
        {
            m_inventory.Remove(item);
        }
        m_onChanged?.Invoke();
    }

    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData item in m_inventory.Where(i => i.m_shared.m_name == name).ToList())
        {
            if (amount <= 0)
            {
                return;
            }
            int taken = Math.Min(amount, item.m_stack);
            amount -= taken;
            RemoveItem(item, taken);
        }
    }

    /// <summary>
    /// Unlike the game's Inventory.Save, no format version is written before the count, and fields
    /// such as the equipped flag are left out, so packages from this and from the game are not
    /// interchangeable.
    /// </summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab.name);
            pkg.Write(item.m_stack);
            pkg.Write(item.m_durability);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_crafterID);
            pkg.Write(item.m_crafterName);
            pkg.Write(item.m_customData.Count);
            foreach (var pair in item.m_customData)
            {
                pkg.Write(pair.Key);
                pkg.Write(pair.Value);
            }
        }
    }

    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        for (int count = pkg.ReadInt(); count > 0; count--)
        {
            // An unknown prefab name makes GetItemPrefab return null and the next line throw; the
            // game instead logs the name and skips that item.
            GameObject prefab = ObjectDB.instance.GetItemPrefab(pkg.ReadString());
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_stack = pkg.ReadInt();
            item.m_durability = pkg.ReadSingle();
            item.m_gridPos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            item.m_quality = pkg.ReadInt();
            item.m_variant = pkg.ReadInt();
            item.m_crafterID = pkg.ReadLong();
            item.m_crafterName = pkg.ReadString();
            for (int pairs = pkg.ReadInt(); pairs > 0; pairs--)
            {
                item.m_customData[pkg.ReadString()] = pkg.ReadString();
            }
            m_inventory.Add(item);
        }
    }
}

public class Recipe : UnityEngine.Object
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];

    public int GetRequiredStationLevel(int quality) => Math.Max(1, m_minStationLevel) + quality - 1;
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private void Awake() => instance = this;

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i != null && i.name == name);

    public Recipe GetRecipe(ItemDrop.ItemData item) =>
        m_recipes.FirstOrDefault(r => r.m_item != null && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);

    /// <summary>
    /// Points each item prefab's data at its prefab, so its copies know what they drop as.
    /// </summary>
    public void UpdateRegisters()
    {
        foreach (GameObject item in m_items)
        {
            item.GetComponent<ItemDrop>().m_itemData.m_dropPrefab = item;
        }
    }
}
