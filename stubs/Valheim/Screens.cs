// Stand-in for the game (Valheim), not the game's code: hover and use, messages, the inventory
// screen's crafting and repair, and the screens whose being open holds back the hotkeys.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

/// <summary>
/// Prints each message and keeps the last one of each type.
/// </summary>
public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        Center
    }

    public static MessageHud instance;
    public readonly Dictionary<MessageType, string> m_lastMessages = new Dictionary<MessageType, string>();

    private void Awake() => instance = this;

    public void ShowMessage(MessageType type, string text)
    {
        m_lastMessages[type] = text;
        // Valheim draws the message on the HUD; this stub only records it and prints it to the
        // console.
        System.Console.WriteLine("» " + text);
    }
}

/// <summary>
/// English only: text comes back as it is.
/// </summary>
public class Localization
{
    public static Localization instance { get; } = new Localization();

    /// <summary>
    /// Returns the text untouched, whereas Valheim swaps $-prefixed tokens for translated text, so
    /// a name like $item_stone stays as it is here.
    /// </summary>
    public string Localize(string text) => text;
}

public class GuiInputField
{
    public bool isFocused { get; set; }
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public GuiInputField m_input = new GuiInputField();

    private void Awake() => instance = this;
}

public class Console
{
    public static bool m_visible;

    public static bool IsVisible() => m_visible;
}

public class TextInput
{
    public static bool m_visible;

    public static bool IsVisible() => m_visible;
}

public class Menu
{
    public static bool m_visible;

    public static bool IsVisible() => m_visible;
}

public class StoreGui
{
    public static bool m_visible;

    public static bool IsVisible() => m_visible;
}

public class Minimap
{
    public static bool m_open;

    public static bool IsOpen() => m_open;
}

public static class ZInput
{
    /// <summary>
    /// Only the Use button exists here, bound to E, and any other name gives false; Valheim's
    /// ZInput holds the full, rebindable set of game buttons.
    /// </summary>
    private static readonly Dictionary<string, KeyCode> m_buttons = new Dictionary<string, KeyCode> { { "Use", KeyCode.E } };

    public static bool GetButtonDown(string name) => m_buttons.TryGetValue(name, out KeyCode key) && Input.GetKeyDown(key);
}

/// <summary>
/// Tab opens and closes it. Crafts the selected recipe, and repairs what the current station allows.
/// </summary>
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public Recipe m_craftRecipe;
    private bool m_visible;

    private void Awake() => instance = this;

    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.Tab))
        {
            m_visible = !m_visible;
        }
    }

    public static bool IsVisible() => instance != null && instance.m_visible;
    public void Show() => m_visible = true;
    public void Hide() => m_visible = false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoCrafting(Player player)
    {
        if (m_craftRecipe == null || !player.HaveRequirements(m_craftRecipe, false, 1))
        {
            player.Message(MessageHud.MessageType.Center, "Missing requirements.");
            return;
        }
        foreach (Piece.Requirement req in m_craftRecipe.m_resources)
        {
            player.GetInventory().RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.GetAmount(1));
        }
        ItemDrop.ItemData item = m_craftRecipe.m_item.m_itemData.Clone();
        item.m_stack = m_craftRecipe.m_amount;
        item.m_crafterID = player.GetPlayerID();
        item.m_crafterName = player.GetPlayerName();
        if (!player.GetInventory().AddItem(item))
        {
            ItemDrop.DropItem(item, item.m_stack, player.transform.position, Quaternion.identity);
        }
        player.Message(MessageHud.MessageType.Center, $"Crafted {item.m_shared.m_name}.");
    }

    /// <summary>
    /// An item can be repaired at the station its recipe names.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool CanRepair(ItemDrop.ItemData item)
    {
        CraftingStation station = Player.m_localPlayer.GetCurrentCraftingStation();
        Recipe recipe = ObjectDB.instance.GetRecipe(item);
        return station != null && recipe != null && recipe.m_craftingStation != null &&
            recipe.m_craftingStation.m_name == station.m_name && station.GetLevel() >= recipe.m_minStationLevel;
    }

    public void RepairItems()
    {
        Player player = Player.m_localPlayer;
        List<ItemDrop.ItemData> damaged = player.GetInventory().GetAllItems()
            .Where(i => i.m_shared.m_useDurability && i.m_durability < i.GetMaxDurability() && CanRepair(i)).ToList();
        foreach (ItemDrop.ItemData item in damaged)
        {
            item.m_durability = item.GetMaxDurability();
            player.Message(MessageHud.MessageType.Center, $"Repaired {item.m_shared.m_name}.");
        }
        if (damaged.Count == 0)
        {
            player.Message(MessageHud.MessageType.Center, "Nothing to repair here.");
        }
    }
}
