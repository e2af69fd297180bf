// Stand-in for the game (Valheim), not the game's code: built pieces, wards, beds, chests, fires,
// crafting stations, stands, the things a tent clears away, and the plain world systems.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public Sprite m_icon;
    public bool m_canBeRemoved = true;
    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public void SetCreator(long uid) => m_nview.GetZDO().Set(ZDOVars.s_creator, uid);

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;

        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }
}

public class WearNTear : MonoBehaviour
{
    public bool m_noRoofWear;
    public bool m_noSupportWear;
    public float m_health = 100f;
}

/// <summary>
/// A ward: its creator switches it, and while enabled it refuses others inside its radius.
/// </summary>
public class PrivateArea : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Ward";
    public float m_radius = 10f;
    private static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_allAreas.Add(this);
    }

    private void OnDestroy() => m_allAreas.Remove(this);

    public bool IsEnabled() => m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_enabled);

    private long GetCreator() => m_nview.GetZDO().GetLong(ZDOVars.s_creator);

    public string GetHoverName() => m_name;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_name + (IsEnabled() ? " (active)" : " (inactive)");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        if (hold)
        {
            return false;
        }
        if (!(human is Player player) || GetCreator() != player.GetPlayerID())
        {
            human.Message(MessageHud.MessageType.Center, "You have no access to this ward.");
            return false;
        }
        m_nview.GetZDO().Set(ZDOVars.s_enabled, !IsEnabled());
        player.Message(MessageHud.MessageType.Center, IsEnabled() ? "Ward activated." : "Ward deactivated.");
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    /// <summary>
    /// False when the point, widened by radius, is inside an enabled ward that the local player
    /// did not build.
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long localId = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        // Access here depends only on the ward's creator and the distance, and flash and wardCheck
        // are ignored; Valheim's CheckAccess also lets in players on a ward's permitted list and,
        // with flash set, makes the refusing ward flash.
        return !m_allAreas.Any(area => area.IsEnabled() && area.GetCreator() != localId &&
            Vector3.Distance(area.transform.position, point) < area.m_radius + radius);
    }
}

public class Bed : MonoBehaviour, Interactable
{
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public long GetOwner() => m_nview.GetZDO().GetLong(ZDOVars.s_owner);

    private void SetOwner(long uid, string name)
    {
        m_nview.GetZDO().Set(ZDOVars.s_owner, uid);
        m_nview.GetZDO().Set(ZDOVars.s_ownerName, name);
    }

    /// <summary>
    /// Claims an unowned bed; the owner's use sets the spawn point.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid human, bool repeat, bool alt)
    {
        if (repeat || !(human is Player player))
        {
            return false;
        }
        if (GetOwner() == 0L)
        {
            SetOwner(player.GetPlayerID(), player.GetPlayerName());
        }
        else if (GetOwner() != player.GetPlayerID())
        {
            player.Message(MessageHud.MessageType.Center, "This bed belongs to someone else.");
            return false;
        }
        Game.instance.GetPlayerProfile().m_customSpawnPoint = transform.position;
        player.Message(MessageHud.MessageType.Center, "Spawn point set.");
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

/// <summary>
/// The inventory is loaded from the ZDO on wake and saved to it on every change.
/// </summary>
public class Container : MonoBehaviour
{
    public string m_name = "Chest";
    public int m_width = 5;
    public int m_height = 2;
    private Inventory m_inventory;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        string items = m_nview.GetZDO().GetString(ZDOVars.s_items);
        if (items != "")
        {
            m_inventory.Load(new ZPackage(items));
        }
        m_inventory.m_onChanged += Save;
    }

    public Inventory GetInventory() => m_inventory;

    private void Save()
    {
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_nview.GetZDO().Set(ZDOVars.s_items, pkg.GetBase64());
    }
}

/// <summary>
/// Fuel in the ZDO burns down each second unless the fire has infinite fuel.
/// </summary>
public class Fireplace : MonoBehaviour
{
    public float m_maxFuel = 10f;
    public float m_startFuel = 3f;
    public float m_secPerFuel = 3f;
    public bool m_infiniteFuel;
    private ZNetView m_nview;
    private float m_timer;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, -1f) < 0f)
        {
            m_nview.GetZDO().Set(ZDOVars.s_fuel, m_startFuel);
        }
    }

    private void Update()
    {
        m_timer += Time.deltaTime;
        if (m_timer >= 1f)
        {
            m_timer -= 1f;
            if (!m_infiniteFuel)
            {
                m_nview.GetZDO().Set(ZDOVars.s_fuel, Math.Max(0f, GetFuel() - 1f / m_secPerFuel));
            }
        }
    }

    public float GetFuel() => m_nview.GetZDO().GetFloat(ZDOVars.s_fuel);
}

/// <summary>
/// GetLevel below always returns 1, whereas Valheim's station adds a level for each extension built
/// near it, so any other level a test sees comes from the plugin's patch of GetLevel.
/// </summary>
public class CraftingStation : MonoBehaviour, Interactable
{
    public string m_name = "";

    /// <summary>
    /// The base level; no station extensions exist here.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetLevel(bool checkExtensions = true) => 1;

    /// <summary>
    /// Using a station makes it the player's current one and says its level.
    /// </summary>
    public bool Interact(Humanoid user, bool repeat, bool alt)
    {
        if (repeat || !(user is Player player))
        {
            return false;
        }
        player.SetCraftingStation(this);
        player.Message(MessageHud.MessageType.Center, $"{m_name} (level {GetLevel()})");
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class ItemStand : MonoBehaviour
{
    public Transform m_attachTransform;
    public List<ItemDrop.ItemData.ItemType> m_supportedTypes = new List<ItemDrop.ItemData.ItemType>();
}

public class ArmorStand : MonoBehaviour
{
    public List<ArmorStandSlot> m_slots = new List<ArmorStandSlot>();

    [Serializable]
    public class ArmorStandSlot
    {
        public Transform m_visualSlot;
    }
}

public class TreeBase : MonoBehaviour
{
}

public class TreeLog : MonoBehaviour
{
}

public class Destructible : MonoBehaviour
{
}

public class Floating : MonoBehaviour
{
}

/// <summary>
/// Rendering of terrain: plain.
/// </summary>
public class TerrainModifier : MonoBehaviour
{
    public enum PaintType
    {
        Dirt
    }

    public bool m_level;
    public float m_levelRadius;
    public float m_levelOffset;
    public bool m_smooth;
    public float m_smoothRadius;
    public float m_smoothPower;
    public bool m_paintCleared;
    public PaintType m_paintType;
    public float m_paintRadius;
    public bool m_playerModifiction;
}

/// <summary>
/// Rendering of grass: plain.
/// </summary>
public class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance;

    private void Awake() => instance = this;

    /// <summary>
    /// Empty in this stub, so no grass changes; in Valheim it rebuilds the grass within the radius
    /// around center.
    /// </summary>
    public void ResetGrass(Vector3 center, float radius)
    {
    }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;

    private void Awake() => instance = this;
}
