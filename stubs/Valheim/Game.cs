// Stand-in for the game (Valheim), not the game's code: a world start that builds the content the
// tent names into ZNetScene and ObjectDB, raises Jotunn's events and makes the first player.
using System;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;

public class Game : MonoBehaviour
{
    public static Game instance;

    private static readonly string[] Materials = ("Wood LeatherScraps DeerHide Stone RoundLog Bronze TrollHide Thistle GreydwarfEye " +
        "FineWood Iron ElderBark SurtlingCore Entrails Silver BlackMetal LinenThread Tar LoxPelt BlackMarble YggdrasilWood " +
        "Carapace ScaleHide Sap Eitr FlametalNew Blackwood AskHide CelestialFeather TimberWood Bloodgold MooseHide SealPelt " +
        "Nornathread Frostcore").Split(' ');

    private GameObject m_prefabRoot;

    private void Awake() => instance = this;

    /// <summary>
    /// Here the profile is read off the local player, so this is null until SpawnPlayer has run;
    /// the game's Game returns a profile field of its own, which needs no spawned player.
    /// </summary>
    public PlayerProfile GetPlayerProfile() => Player.m_localPlayer != null ? Player.m_localPlayer.m_profile : null;

    public static Player StartWorld(string playerName)
    {
        var main = new GameObject("_GameMain");
        foreach (Type system in new[] { typeof(Game), typeof(ZNet), typeof(ZNetScene), typeof(ObjectDB), typeof(ZoneSystem),
            typeof(ClutterSystem), typeof(MessageHud), typeof(InventoryGui), typeof(Chat) })
        {
            main.AddComponent(system);
        }
        new GameObject("Main Camera").AddComponent<Camera>();
        ZDOMan.instance = new ZDOMan();
        instance.BuildContent();
        ObjectDB.instance.UpdateRegisters();
        PrefabManager.Instance.RaiseVanillaPrefabsAvailable();
        ItemManager.Instance.RegisterItems();
        return instance.SpawnPlayer(playerName);
    }

    /// <summary>
    /// Unlike the game's SpawnPlayer, which takes a spawn point, this one takes the player's name
    /// and always puts the player at the fixed point below.
    /// </summary>
    public Player SpawnPlayer(string name)
    {
        var go = new GameObject("Player");
        go.transform.position = new Vector3(0f, 31f, 0f);
        Player player = go.AddComponent<Player>();
        player.m_playerName = name;
        Player.m_localPlayer = player;
        return player;
    }

    /// <summary>
    /// Prefabs are kept under an inactive root, so they never wake and no search finds them.
    /// </summary>
    private GameObject Prefab(string name, float radius, params Type[] components)
    {
        var go = new GameObject(name);
        go.transform.SetParent(m_prefabRoot.transform);
        foreach (Type type in components)
        {
            go.AddComponent(type);
        }
        go.AddComponent<Collider>().radius = radius;
        ZNetScene.instance.m_prefabs.Add(go);
        return go;
    }

    private T Piece<T>(string name) where T : Component
    {
        GameObject go = Prefab(name, 0.6f, typeof(ZNetView), typeof(Piece), typeof(WearNTear), typeof(T));
        go.GetComponent<Piece>().m_name = name;
        return go.GetComponent<T>();
    }

    private static Transform Child(Component parent, string name)
    {
        Transform child = new GameObject(name).transform;
        child.SetParent(parent.transform, false);
        child.localPosition = Vector3.up;
        return child;
    }

    private void Item(string name, ItemType type, int maxStack, bool durability = false)
    {
        GameObject go = Prefab(name, 0.3f, typeof(ZNetView), typeof(ItemDrop), typeof(Rigidbody));
        ItemDrop.ItemData.SharedData shared = go.GetComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_name = "$item_" + name.ToLowerInvariant();
        shared.m_itemType = type;
        shared.m_maxStackSize = maxStack;
        shared.m_useDurability = durability;
        shared.m_icons = new[] { new Sprite { name = name + "_icon" } };
        ObjectDB.instance.m_items.Add(go);
    }

    private void Recipe(string item, string station, params (string item, int amount)[] resources)
    {
        ObjectDB.instance.m_recipes.Add(new Recipe
        {
            name = "Recipe_" + item,
            m_item = ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>(),
            m_craftingStation = ZNetScene.instance.GetPrefab(station).GetComponent<CraftingStation>(),
            m_resources = resources.Select(r => new Piece.Requirement
            {
                m_resItem = ObjectDB.instance.GetItemPrefab(r.item).GetComponent<ItemDrop>(),
                m_amount = r.amount
            }).ToArray()
        });
    }

    private void BuildContent()
    {
        m_prefabRoot = new GameObject("_Prefabs");
        m_prefabRoot.SetActive(false);

        Piece<PrivateArea>("guard_stone");
        Piece<Bed>("piece_bed02").GetComponent<Piece>().m_icon = new Sprite { name = "bed_icon" };
        Piece<Container>("piece_chest_wood");
        Piece<Fireplace>("fire_pit");
        Piece<CraftingStation>("piece_workbench").m_name = "Workbench";
        Piece<CraftingStation>("forge").m_name = "Forge";
        Piece<CraftingStation>("piece_cauldron").m_name = "Cauldron";
        Piece<CraftingStation>("blackforge").m_name = "Black forge";
        Piece<CraftingStation>("piece_magetable").m_name = "Galdr table";

        ItemStand itemStand = Piece<ItemStand>("itemstand");
        itemStand.m_attachTransform = Child(itemStand, "attach");
        itemStand.m_supportedTypes.AddRange(new[] { ItemType.OneHandedWeapon, ItemType.TwoHandedWeapon, ItemType.Bow, ItemType.Shield,
            ItemType.Torch, ItemType.Tool, ItemType.Helmet, ItemType.Chest, ItemType.Legs, ItemType.Shoulder, ItemType.Trophy });
        ItemStand trophyStand = Piece<ItemStand>("trophystand");
        trophyStand.m_attachTransform = Child(trophyStand, "attach");
        trophyStand.m_supportedTypes.Add(ItemType.Trophy);
        ArmorStand armorStand = Piece<ArmorStand>("ArmorStand");
        foreach (string socket in new[] { "helmet", "chest", "legs", "shoulders", "right_hand", "left_hand" })
        {
            armorStand.m_slots.Add(new ArmorStand.ArmorStandSlot { m_visualSlot = Child(armorStand, socket) });
        }

        Prefab("Beech1", 1f, typeof(ZNetView), typeof(TreeBase));
        Prefab("Beech_log", 1f, typeof(ZNetView), typeof(TreeLog));
        Prefab("Rock_4", 1f, typeof(ZNetView), typeof(Destructible));

        foreach (string material in Materials)
        {
            Item(material, ItemType.Material, 50);
        }
        Item("ShieldWood", ItemType.Shield, 1, true);
        Item("HelmetLeather", ItemType.Helmet, 1, true);
        Item("ArmorLeatherChest", ItemType.Chest, 1, true);
        Item("ArmorLeatherLegs", ItemType.Legs, 1, true);
        Item("CapeFeather", ItemType.Shoulder, 1, true);
        Item("SwordBronze", ItemType.OneHandedWeapon, 1, true);
        Item("Bow", ItemType.Bow, 1, true);
        Item("Torch", ItemType.Torch, 1, true);
        Item("TrophyDeer", ItemType.Trophy, 20);
        Item("CookedMeat", ItemType.Consumable, 10);

        Recipe("HelmetLeather", "piece_workbench", ("LeatherScraps", 6));
        Recipe("SwordBronze", "forge", ("Bronze", 8), ("Wood", 2));
        Recipe("CapeFeather", "piece_magetable", ("CelestialFeather", 4), ("Eitr", 2));
    }
}
