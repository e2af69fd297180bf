/*
 * Drives a simulated game session for the tests. Start resets the engine and the static fields of
 * TentManager, optionally deletes the plug-in's config file, loads the plug-ins and opens a world
 * with Alice as the local player. Every other helper acts through Player.m_localPlayer, so As must
 * be called before acting for someone else. Each action then steps the engine a few frames so that
 * its effects exist before a test asserts on them.
 */
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using NomadTent;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace NomadTent.Tests
{
    /// <summary>
    /// Acts as the example host does: the plug-in loaded by the chainloader into a new world, and a
    /// player's hands.
    /// </summary>
    public static class Play
    {
        public static string ConfigPath => Path.Combine("BepInEx", "config", Plugin.PluginGUID + ".cfg");

        /// <summary>
        /// A new game process: every object gone, the plug-in's in-memory state empty.
        /// </summary>
        public static Player Start(bool keepConfig = false)
        {
            Engine.Reset();
            // Empties every dictionary held in a private static field of TentManager and sets its
            // string fields to an empty string. Fields of any other type keep their values.
            foreach (FieldInfo f in typeof(TentManager).GetFields(BindingFlags.Static | BindingFlags.NonPublic))
            {
                if (f.GetValue(null) is IDictionary cache) cache.Clear();
                else if (f.FieldType == typeof(string)) f.SetValue(null, "");
            }
            // With keepConfig false, the plug-ins load without the config file left by an earlier
            // test.
            if (!keepConfig && File.Exists(ConfigPath)) File.Delete(ConfigPath);
            Chainloader.LoadPlugins(typeof(Jotunn.Main).Assembly, typeof(Plugin).Assembly);
            Player alice = Game.StartWorld("Alice");
            Engine.Step(3);
            return alice;
        }

        public static Player As(string name)
        {
            // Reuses a player with that exact name, or spawns one. Either way it becomes the local
            // player, so the following helpers act as them.
            Player.m_localPlayer = Player.GetAllPlayers().FirstOrDefault(p => p.GetPlayerName() == name) ?? Game.instance.SpawnPlayer(name);
            Engine.Step(3);
            return Player.m_localPlayer;
        }

        /// <summary>
        /// Returns the last centre-screen message, or an empty string when none has been shown.
        /// </summary>
        public static string Message => MessageHud.instance.m_lastMessages.TryGetValue(MessageHud.MessageType.Center, out string m) ? m : "";

        public static ItemDrop.ItemData Give(string prefab, int count = 1)
        {
            // Cloned so that changing the stack or custom data never touches the prefab's shared
            // item data.
            ItemDrop.ItemData item = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_stack = count;
            Player.m_localPlayer.GetInventory().AddItem(item);
            return item;
        }

        /// <summary>
        /// Adds up the stacks in every slot whose drop prefab matches, so a split stack still
        /// counts in full.
        /// </summary>
        public static int Count(string prefab) => Player.m_localPlayer.GetInventory().GetAllItems().Where(i => i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

        public static ItemDrop.ItemData Find(string prefab) => Player.m_localPlayer.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab.name == prefab);

        public static GameObject Build(string prefab, Vector3 position)
        {
            GameObject go = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), position, Quaternion.identity);
            // The null-conditional lets prefabs without a Piece spawn with no creator.
            go.GetComponent<Piece>()?.SetCreator(Player.m_localPlayer.GetPlayerID());
            return go;
        }

        public static void GoTo(float x, float z)
        {
            Player.m_localPlayer.transform.position = new Vector3(x, 31f, z);
            Engine.Step(2);
        }

        /// <summary>
        /// Stands two metres from the nearest live object of that prefab and aims at it.
        /// </summary>
        public static GameObject Look(string prefab)
        {
            Player me = Player.m_localPlayer;
            // First throws when no valid object of that prefab exists.
            GameObject target = Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None)
                .Where(v => v.IsValid() && Utils.GetPrefabName(v.gameObject) == prefab)
                .OrderBy(v => Vector3.Distance(v.transform.position, me.transform.position)).First().gameObject;
            // Flattened so the player stays at their own height. Example: player at (10, 31, 0)
            // and target at (0, 31, 0) give away (10, 0, 0), which puts the player at (2, 31, 0).
            // If the player stands straight above the target, away is zero and Unity normalises it
            // to zero, so the player lands on the target.
            Vector3 away = me.transform.position - target.transform.position;
            away.y = 0f;
            me.transform.position = target.transform.position + away.normalized * 2f;
            // Aims from a point 1.6 above the player's feet, so GetHoverObject in Interact can
            // find the target after the frames below.
            me.m_lookDir = (target.transform.position - (me.transform.position + Vector3.up * 1.6f)).normalized;
            Engine.Step(3);
            return target;
        }

        public static bool Interact(bool hold = false, bool alt = false)
        {
            // Hold and alt are passed on unchanged, and the result is whatever Player.Interact
            // reports.
            bool done = Player.m_localPlayer.Interact(Player.m_localPlayer.GetHoverObject(), hold, alt);
            Engine.Step(3);
            return done;
        }

        public static void Key(params KeyCode[] keys)
        {
            // All keys are held down together for five frames and then released, so a combination
            // registers as one chord.
            foreach (KeyCode key in keys) Input.Press(key);
            Engine.Step(5);
            Input.ReleaseAll();
        }

        public static void Use(ItemDrop.ItemData item)
        {
            // UseItem runs while the inventory screen is shown, as it would when the player uses
            // an item from that screen.
            InventoryGui.instance.Show();
            Player.m_localPlayer.UseItem(Player.m_localPlayer.GetInventory(), item, true);
            InventoryGui.instance.Hide();
            Engine.Step(5);
        }

        public static void Craft(string prefab)
        {
            // Selects the first recipe for that item. This throws if no recipe exists.
            InventoryGui.instance.m_craftRecipe = ObjectDB.instance.m_recipes.First(r => r.m_item.name == prefab);
            InventoryGui.instance.DoCrafting(Player.m_localPlayer);
            Engine.Step(2);
        }

        /// <summary>
        /// Pitches a tent from a kit whose payload is given, or from a fresh kit.
        /// </summary>
        public static PrivateArea Pitch(string payload = null)
        {
            ItemDrop.ItemData kit = Give(TentManager.KitPrefabName);
            // The payload is written into the kit's custom data before use, so the tent is
            // restored from it.
            if (payload != null) kit.m_customData["NomadTent_Data"] = payload;
            Use(kit);
            return Object.FindObjectsByType<PrivateArea>(FindObjectsSortMode.None).Last();
        }

        /// <summary>
        /// Builds a V3 payload with a base64 guid, the tier and two zero fields. Example: Tier(2)
        /// gives "V3|Z3VpZDI=|2|0|0|".
        /// </summary>
        public static string Tier(int tier) => $"V3|{System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("guid" + tier))}|{tier}|0|0|";

        /// <summary>
        /// Tent pieces are the valid objects whose ZDO carries a tent guid.
        /// </summary>
        public static ZNetView[] Pieces() => Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None)
            .Where(v => v.IsValid() && v.GetZDO().GetString(TentManager.KeyTentGuid) != "").ToArray();

        /// <summary>
        /// Throws when no tent piece of that prefab exists.
        /// </summary>
        public static T Piece<T>(string prefab) => Pieces().First(v => Utils.GetPrefabName(v.gameObject) == prefab).GetComponent<T>();
    }
}
