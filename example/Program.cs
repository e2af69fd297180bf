// The example host: stands for the game's executable and a player's hands. It starts the game
// stand-in's world with the plug-in loaded by the BepInEx stand-in, then runs one command a line
// from standard input and prints what the game shows. See README.md for the commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Bootstrap;
using NomadTent;
using UnityEngine;
using static System.Console;

Chainloader.LoadPlugins(typeof(Jotunn.Main).Assembly, typeof(Plugin).Assembly);
Game.StartWorld("Alice");
Engine.Step(10);
WriteLine("World started; playing as Alice. Type a command, or quit.");

string line;
while ((line = ReadLine()) != null)
{
    // Words are split on single spaces only, and runs of spaces collapse; a tab stays inside a
    // word.
    string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // Blank lines and lines starting with # are skipped with no echo and no frame step, so a
    // script of commands can carry its own notes.
    if (words.Length == 0 || words[0].StartsWith("#"))
    {
        continue;
    }
    // Each command is echoed first, so in a transcript every block of output follows the command
    // that made it.
    WriteLine("> " + line.Trim());
    if (words[0] == "quit")
    {
        break;
    }
    // Only parse and argument errors are turned into a usage line: a bad number gives
    // FormatException, a missing word gives IndexOutOfRangeException from args, and an unknown key
    // name gives ArgumentException from Enum.Parse. Any other exception ends the program.
    try
    {
        Run(words);
    }
    catch (Exception ex) when (ex is FormatException || ex is IndexOutOfRangeException || ex is ArgumentException)
    {
        WriteLine("Usage: see README.md (" + ex.Message + ")");
    }
    // Ten frames run after every command, even one that failed. Keys from the key command are then
    // released, so a pressed key counts as down only in the first of these frames and as held
    // through all ten.
    Engine.Step(10);
    Input.ReleaseAll();
}

// Read afresh on every call, so after the player command all later calls act on the newly chosen
// player.
static Player Me() => Player.m_localPlayer;

static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

// Returns the first inventory item whose drop prefab name matches, ignoring case. An item with no
// drop prefab never matches, and null is returned when nothing matches.
static ItemDrop.ItemData FindItem(string name) => Me().GetInventory().GetAllItems()
    .FirstOrDefault(i => string.Equals(i.m_dropPrefab?.name, name, StringComparison.OrdinalIgnoreCase));

// Searches the hover object and then its parents for T. It prints a note and returns null both
// when nothing is hovered and when none of them has T, so callers only need a null check.
static T Looked<T>() where T : class
{
    GameObject hover = Me().GetHoverObject();
    T found = hover != null ? hover.GetComponentInParent<T>() : null;
    if (found == null)
    {
        WriteLine($"Not looking at anything with {typeof(T).Name}.");
    }
    return found;
}

// An example result is "Sword x1 (50/100) q2 by Alice [k=v]". Durability appears only for items
// that use it and quality only above 1, and a custom value over 40 characters is cut to 40 plus an
// ellipsis.
static string Describe(ItemDrop.ItemData i) =>
    $"{i.m_dropPrefab?.name} x{i.m_stack}" + (i.m_shared.m_useDurability ? $" ({i.m_durability:0}/{i.GetMaxDurability():0})" : "") +
    (i.m_quality > 1 ? $" q{i.m_quality}" : "") + (string.IsNullOrEmpty(i.m_crafterName) ? "" : $" by {i.m_crafterName}") +
    string.Concat(i.m_customData.Select(p => $" [{p.Key}={(p.Value.Length > 40 ? p.Value.Substring(0, 40) + "…" : p.Value)}]"));

static void Run(string[] args)
{
    Player me = Me();
    Inventory inv = me.GetInventory();
    InventoryGui gui = InventoryGui.instance;
    switch (args[0])
    {
        case "player":
            // Switches to the existing player with that exact name, or spawns one. The local me in
            // this call still points at the old player, so only later commands use the new one.
            Player.m_localPlayer = Player.GetAllPlayers().FirstOrDefault(p => p.GetPlayerName() == args[1]) ?? Game.instance.SpawnPlayer(args[1]);
            WriteLine($"Playing as {args[1]} at {Me().transform.position}.");
            break;
        case "spawn":
            // Item prefabs are tried first, so a name that is both an item and a scene prefab
            // gives an inventory item. The count applies only to items and defaults to 1.
            int count = args.Length > 2 ? int.Parse(args[2]) : 1;
            GameObject item = ObjectDB.instance.GetItemPrefab(args[1]);
            GameObject prefab = ZNetScene.instance.GetPrefab(args[1]);
            if (item != null)
            {
                ItemDrop.ItemData data = item.GetComponent<ItemDrop>().m_itemData.Clone();
                data.m_stack = count;
                WriteLine(inv.AddItem(data) ? $"Added {args[1]} x{count}." : "No room in the inventory.");
            }
            else if (prefab != null)
            {
                // A non-item prefab is placed 3 m ahead of the player, turned the way the player
                // faces. If it has a Piece, the player becomes its creator.
                GameObject built = UnityEngine.Object.Instantiate(prefab, me.transform.position + me.transform.forward * 3f, me.transform.rotation);
                built.GetComponent<Piece>()?.SetCreator(me.GetPlayerID());
                WriteLine($"Built {args[1]} at {built.transform.position}.");
            }
            else
            {
                WriteLine($"Unknown prefab {args[1]}.");
            }
            break;
        case "goto":
            // goto x z [yaw] keeps the current height. yaw is in degrees about the vertical axis,
            // and without it the facing is unchanged.
            me.transform.position = new Vector3(Number(args[1]), me.transform.position.y, Number(args[2]));
            if (args.Length > 3)
            {
                me.transform.rotation = Quaternion.Euler(0f, Number(args[3]), 0f);
            }
            // The look direction is reset to the new facing, so any earlier look aim is dropped.
            me.m_lookDir = me.transform.forward;
            WriteLine($"At {me.transform.position}.");
            break;
        case "look":
            Vector3 eye = Camera.main.transform.position;
            // Among valid networked objects with that prefab name, ignoring case, the nearest to
            // the camera is picked, not the nearest to the body.
            ZNetView target = UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None)
                .Where(v => v.IsValid() && string.Equals(Utils.GetPrefabName(v.gameObject), args[1], StringComparison.OrdinalIgnoreCase))
                .OrderBy(v => Vector3.Distance(v.transform.position, eye)).FirstOrDefault();
            if (target == null)
            {
                WriteLine($"No {args[1]} here.");
                break;
            }
            Vector3 dir = target.transform.position - eye;
            me.m_lookDir = dir.normalized;
            // The body turns only about the vertical axis, because the direction is flattened,
            // while m_lookDir keeps the pitch. For a target 3 m ahead and 4 m below the eye, dir
            // is (0, -4, 3), so the output reads 5.0 m and the body faces +Z. One frame then runs
            // before the hover object is read.
            me.transform.rotation = Quaternion.LookRotation(new Vector3(dir.x, 0f, dir.z), Vector3.up);
            Engine.Step(1);
            WriteLine(me.GetHoverObject() != null ? $"Looking at {me.GetHoverObject().name}, {dir.magnitude:0.0} m away."
                : $"{args[1]} is out of reach, {dir.magnitude:0.0} m away.");
            break;
        case "hover":
            Hoverable hoverable = Looked<Hoverable>();
            if (hoverable != null)
            {
                WriteLine(hoverable.GetHoverName());
                WriteLine(hoverable.GetHoverText());
            }
            break;
        case "interact":
            // The words hold and alt may appear anywhere after interact, in any order, and each
            // sets its own flag.
            if (!me.Interact(me.GetHoverObject(), args.Contains("hold"), args.Contains("alt")))
            {
                WriteLine("Nothing happened.");
            }
            break;
        case "use":
            ItemDrop.ItemData toUse = FindItem(args[1]);
            if (toUse == null)
            {
                WriteLine($"No {args[1]} in the inventory.");
                break;
            }
            gui.Show();
            me.UseItem(inv, toUse, true);
            gui.Hide();
            break;
        case "craft":
            gui.Show();
            // The recipe is matched by exact, case-sensitive item name, unlike FindItem, which
            // ignores case.
            gui.m_craftRecipe = ObjectDB.instance.m_recipes.FirstOrDefault(r => r.m_item != null && r.m_item.name == args[1]);
            gui.DoCrafting(me);
            gui.Hide();
            break;
        case "damage":
            ItemDrop.ItemData worn = FindItem(args[1]);
            if (worn != null)
            {
                // Durability is set to half the maximum, so a maximum of 200 gives 100.
                worn.m_durability = worn.GetMaxDurability() / 2f;
                WriteLine(Describe(worn));
            }
            break;
        case "repair":
            gui.Show();
            gui.RepairItems();
            gui.Hide();
            break;
        case "put":
            Container container = Looked<Container>();
            ItemDrop.ItemData stack = FindItem(args[1]);
            if (container != null && stack != null)
            {
                ItemDrop.ItemData moved = stack.Clone();
                // Moves the smaller of the stack and the requested count. A stack of 5 with a
                // request of 8 moves 5, and with no count the whole stack moves. The player's
                // items are removed only if the container took them.
                moved.m_stack = Math.Min(stack.m_stack, args.Length > 2 ? int.Parse(args[2]) : stack.m_stack);
                if (container.GetInventory().AddItem(moved))
                {
                    inv.RemoveItem(stack, moved.m_stack);
                }
                WriteLine($"Put {moved.m_stack} {args[1]} in the {container.name}.");
            }
            break;
        case "contents":
            container = Looked<Container>();
            container?.GetInventory().GetAllItems().ForEach(i => WriteLine("  " + Describe(i)));
            break;
        case "remove":
            WriteLine(me.RemovePiece() ? "Removed." : "That can't be removed.");
            break;
        case "key":
            foreach (string key in args[1].Split('+'))
            {
                // Shift and Ctrl map to the left-hand keys, and a word starting with a digit
                // becomes AlphaN, so only 1 to 8 exist. Other names are parsed ignoring case.
                // Ctrl+E presses LeftControl and E together, and an unknown name gives the usage
                // line.
                Input.Press(key == "Shift" ? KeyCode.LeftShift : key == "Ctrl" ? KeyCode.LeftControl
                    : char.IsDigit(key[0]) ? (KeyCode)Enum.Parse(typeof(KeyCode), "Alpha" + key) : (KeyCode)Enum.Parse(typeof(KeyCode), key, true));
            }
            break;
        case "wait":
            // Seconds become frames at deltaTime each, truncated. For example, 1.5 s gives 75
            // frames, and the ten frames after every command come on top.
            Engine.Step((int)(Number(args[1]) / Time.deltaTime));
            break;
        case "inv":
            // Lists the inventory row by row: by grid y first, then by x.
            inv.GetAllItems().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x)
                .ToList().ForEach(i => WriteLine($"  ({i.m_gridPos.x},{i.m_gridPos.y}) {Describe(i)}"));
            break;
        case "world":
            // Lists valid networked objects within 30 m, nearest first. Tent fields appear only
            // when the object's ZDO holds a tent guid, and only its first 8 characters are shown.
            // Fuel appears for fireplaces, and "(no Piece)" marks an object with WearNTear but no
            // Piece.
            foreach (ZNetView view in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None)
                .Where(v => v.IsValid() && Vector3.Distance(v.transform.position, me.transform.position) < 30f)
                .OrderBy(v => Vector3.Distance(v.transform.position, me.transform.position)))
            {
                ZDO zdo = view.GetZDO();
                string guid = zdo.GetString(TentManager.KeyTentGuid);
                Fireplace fire = view.GetComponent<Fireplace>();
                WriteLine($"  {Utils.GetPrefabName(view.gameObject)} at {view.transform.position}" +
                    (guid == "" ? "" : $" tent {guid.Substring(0, 8)} tier {zdo.GetInt(TentManager.KeyTentTier)} owner {zdo.GetString(TentManager.KeyTentOwnerName)}") +
                    (fire != null ? $" fuel {fire.GetFuel():0.0}/{fire.m_maxFuel:0}" : "") +
                    (view.GetComponent<WearNTear>() != null && view.GetComponent<Piece>() == null ? " (no Piece)" : ""));
            }
            break;
        case "reload":
            ZNetScene.instance.Reload();
            WriteLine("Left the area and came back.");
            break;
        default:
            WriteLine($"Unknown command {args[0]}.");
            break;
    }
}
