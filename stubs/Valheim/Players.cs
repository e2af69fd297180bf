// Stand-in for the game (Valheim), not the game's code: players, several in one world, with
// Player.m_localPlayer the one being played, and what they do with their hands.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public void Message(MessageHud.MessageType type, string msg) => MessageHud.instance.ShowMessage(type, msg);
}

public class Humanoid : Character
{
    protected readonly Inventory m_inventory = new Inventory("Inventory", null, 8, 4);

    public Inventory GetInventory() => m_inventory;

    /// <summary>
    /// Consumables are used through ConsumeItem.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable && this is Player player)
        {
            player.ConsumeItem(inventory ?? m_inventory, item);
        }
    }
}

public class PlayerProfile
{
    public long m_playerID;
    public Vector3? m_customSpawnPoint;

    public long GetPlayerID() => m_playerID;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    private static readonly System.Random s_random = new System.Random();
    public long m_playerID = s_random.Next(1, int.MaxValue);
    public string m_playerName = "";
    public readonly PlayerProfile m_profile = new PlayerProfile();
    public Vector3 m_lookDir = Vector3.forward;
    public float m_maxInteractDistance = 5f;
    private GameObject m_hovering;
    private CraftingStation m_currentStation;

    public static List<Player> GetAllPlayers() => s_players.Where(p => p != null).ToList();

    private void Awake()
    {
        s_players.Add(this);
        m_profile.m_playerID = m_playerID;
    }

    private void OnDestroy() => s_players.Remove(this);

    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public GameObject GetHoverObject() => m_hovering;
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    public void SetCraftingStation(CraftingStation station) => m_currentStation = station;

    /// <summary>
    /// The camera follows the local player's eyes; what its ray meets within reach is hovered.
    /// </summary>
    private void Update()
    {
        Camera camera = Camera.main;
        if (this != m_localPlayer || camera == null)
        {
            return;
        }
        camera.transform.position = transform.position + Vector3.up * 1.6f;
        camera.transform.rotation = Quaternion.LookRotation(m_lookDir, Vector3.up);
        m_hovering = Physics.Raycast(new Ray(camera.transform.position, m_lookDir), out RaycastHit hit, m_maxInteractDistance)
            ? hit.collider.gameObject : null;
    }

    public bool Interact(GameObject go, bool hold, bool alt)
    {
        Interactable interactable = go != null ? go.GetComponentInParent<Interactable>() : null;
        return interactable != null && interactable.Interact(this, hold, alt);
    }

    /// <summary>
    /// Takes apart the hovered piece, if it is one that can be removed.
    /// </summary>
    public bool RemovePiece()
    {
        Piece piece = m_hovering != null ? m_hovering.GetComponentInParent<Piece>() : null;
        if (piece == null || !piece.m_canBeRemoved)
        {
            return false;
        }
        piece.GetComponent<ZNetView>().Destroy();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item)
    {
        inventory.RemoveItem(item, 1);
        Message(MessageHud.MessageType.Center, $"Consumed {item.m_shared.m_name}.");
        return true;
    }

    /// <summary>
    /// The recipe's station must be the current one at its level, and the resources in the
    /// inventory.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
    {
        if (recipe.m_craftingStation != null && (m_currentStation == null || m_currentStation.m_name != recipe.m_craftingStation.m_name ||
            m_currentStation.GetLevel() < recipe.GetRequiredStationLevel(qualityLevel)))
        {
            return false;
        }
        return recipe.m_resources.All(req => req.m_resItem == null ||
            m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) >= req.GetAmount(qualityLevel) * amount);
    }
}
