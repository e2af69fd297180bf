/*
 * Turns a placed stand into a display-only stand that shows a static copy of a hotbar item instead
 * of holding the item. On Awake it reads the attach transform, supported item types and armor slot
 * sockets from the game's ItemStand or ArmorStand by reflection, then removes those components and
 * disables any other hover or interact handlers on the same branch. While the local player aims at
 * the stand, Update turns the 1-8 keys into a display request and R with modifiers into
 * quarter-turn rotation. ApplyVisualDisplay builds the inert copy and registers it with
 * TentManager. CollectDisplayedEntries produces save records, which the Start coroutine later
 * restores.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace NomadTent
{
    /// <summary>
    /// Each instance keeps its own per-slot visuals and rotation steps; TentManager holds the
    /// matching item data, read back through GetTrackedStandItem.
    /// </summary>
    public class DisplayOnlyStandController : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Copied unchanged into every saved entry built by CollectDisplayedEntries.
        /// </summary>
        public string LocalPosKey = "";
        /// <summary>
        /// Serialized defaults only: CaptureStandSocketsFromVanillaComponents sets these when it
        /// finds an ItemStand or ArmorStand. If neither is found, IsArmorStand keeps its prior
        /// value and IsTrophyStand ends false.
        /// </summary>
        public bool IsArmorStand = false;
        public bool IsTrophyStand = false;

        /// <summary>
        /// Applied to every visual copy, in the socket's local space, before the per-slot
        /// quarter-turn rotation.
        /// </summary>
        public Vector3 VisualLocalPositionOffset = Vector3.zero;
        public Vector3 VisualLocalEulerOffset = Vector3.zero;

        /// <summary>
        /// Only plain item stands rotate; armor and trophy stands always show at zero rotation
        /// steps.
        /// </summary>
        public bool SupportsRotation => !IsArmorStand && !IsTrophyStand;

        /// <summary>
        /// One entry per slot of the ArmorStand, in its slot order, with null where no Transform
        /// could be found, so list indices stay aligned with slot numbers.
        /// </summary>
        private readonly List<Transform> _armorStandSlots = new List<Transform>();
        /// <summary>
        /// Item types copied from the ItemStand; an empty set means CanItemDisplayOnStand accepts
        /// any type.
        /// </summary>
        private readonly HashSet<ItemDrop.ItemData.ItemType> _supportedItemTypes = new HashSet<ItemDrop.ItemData.ItemType>();
        /// <summary>
        /// Live visual copy per slot index. Item and trophy stands only use slot 0; armor stands
        /// use the indices from MapStandardArmorSlotIndex.
        /// </summary>
        private readonly Dictionary<int, GameObject> _slotVisuals = new Dictionary<int, GameObject>();
        /// <summary>
        /// Quarter-turn counts per slot on each axis, kept in the range 0-3; (1,0,2) means 90° on X
        /// and 180° on Z.
        /// </summary>
        private readonly Dictionary<int, Vector3Int> _slotRotSteps = new Dictionary<int, Vector3Int>();
        private Transform _itemStandAttach;

        /// <summary>
        /// Capture must run before neutralizing, because neutralizing destroys the very components
        /// whose fields are being read.
        /// </summary>
        private void Awake()
        {
            CaptureStandSocketsFromVanillaComponents();
            NeutralizeVanillaStandComponents();
        }

        private void Start()
        {
            // Runs the neutralize pass a second time, after every object's Awake has finished,
            // then starts restoring saved displays.
            NeutralizeVanillaStandComponents();
            StartCoroutine(ApplyPendingRestoresAfterNetViewReady());
        }

        /// <summary>
        /// Index i maps to hotbar column i, so Alpha1 picks inventory cell (0,0) and Alpha8 picks
        /// (7,0).
        /// </summary>
        private static readonly KeyCode[] HotbarKeys = new KeyCode[]
        {
            KeyCode.Alpha1, KeyCode.Alpha2, KeyCode.Alpha3, KeyCode.Alpha4,
            KeyCode.Alpha5, KeyCode.Alpha6, KeyCode.Alpha7, KeyCode.Alpha8
        };

        /// <summary>
        /// Reads the chat input's isFocused by reflection. If the field, the property or the chat
        /// instance is missing, it reports "not focused", so key handling goes ahead.
        /// </summary>
        private static bool IsChatInputFocused()
        {
            if (Chat.instance == null) return false;
            var mInput = typeof(Chat).GetField("m_input", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(Chat.instance);
            if (mInput == null) return false;
            var isFocusedProp = mInput.GetType().GetProperty("isFocused", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            var val = isFocusedProp?.GetValue(mInput);
            if (val is bool b) return b;
            return false;
        }

        private static bool IsCtrlHeld() => Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
        private static bool IsShiftHeld() => Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);

        /// <summary>
        /// Polls keys every frame, but only for the stand the local player is aiming at, and never
        /// while chat, console, map, inventory, store or menu has input.
        /// </summary>
        private void Update()
        {
            if (Player.m_localPlayer == null)
                return;
            if (IsChatInputFocused())
                return;
            if (Console.IsVisible() || Minimap.IsOpen() || InventoryGui.IsVisible() || StoreGui.IsVisible() || Menu.IsVisible())
                return;
            if (!IsPlayerAimingAtThisStand(Player.m_localPlayer))
                return;

            // Ctrl is checked before Shift, so Ctrl+Shift+R rotates Z; axis indices are 0 = X, 1 =
            // Y, 2 = Z.
            if (SupportsRotation && Input.GetKeyDown(KeyCode.R))
            {
                if (IsCtrlHeld())
                {
                    RotateActiveDisplayAxis(Player.m_localPlayer, 2);
                    return;
                }
                if (IsShiftHeld())
                {
                    RotateActiveDisplayAxis(Player.m_localPlayer, 0);
                    return;
                }
                RotateActiveDisplayAxis(Player.m_localPlayer, 1);
                return;
            }

            // Number keys are ignored while either modifier is held, and only the first pressed
            // key in 1-8 order is handled each frame.
            if (!IsCtrlHeld() && !IsShiftHeld())
            {
                for (int i = 0; i < HotbarKeys.Length; i++)
                {
                    if (Input.GetKeyDown(HotbarKeys[i]))
                    {
                        TryDisplayHotbarSlot(Player.m_localPlayer, i);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Accepts either the game's own hover target or a fallback camera-forward ray of up to 5.5
        /// units. The fallback still works when the hover system resolves to some other Hoverable.
        /// </summary>
        private bool IsPlayerAimingAtThisStand(Player player)
        {
            if (player.GetHoverObject()?.GetComponentInParent<Hoverable>() as UnityEngine.Object == this)
                return true;

            // The ray can hit any collider under this controller's hierarchy, not only the stand's
            // root collider.
            if (Camera.main != null && Physics.Raycast(new Ray(Camera.main.transform.position, Camera.main.transform.forward), out RaycastHit hit, 5.5f))
            {
                if (hit.collider.GetComponentInParent<DisplayOnlyStandController>() == this)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// A stand counts as a trophy stand when every supported type name contains "trophy". With
        /// a mixed or empty set, the object names decide instead: {Trophy} gives true, while
        /// {Trophy, Misc} falls through to the name check.
        /// </summary>
        private static bool IsTrophyOnlyTypeSet(HashSet<ItemDrop.ItemData.ItemType> types, string objName)
        {
            if (types != null && types.Count > 0)
            {
                bool allTrophy = true;
                foreach (var t in types)
                {
                    if (!t.ToString().ToLowerInvariant().Contains("trophy"))
                    {
                        allTrophy = false;
                        break;
                    }
                }
                if (allTrophy) return true;
            }
            // A null name is treated as empty, so with no qualifying types the result is false.
            return (objName ?? "").ToLowerInvariant().Contains("trophy");
        }

        /// <summary>
        /// Public so it can be rerun. Each run resets the supported types and the trophy flag.
        /// ArmorStand detection runs last and wins, so a hierarchy holding both is treated as an
        /// armor stand.
        /// </summary>
        public void CaptureStandSocketsFromVanillaComponents()
        {
            _supportedItemTypes.Clear();
            IsTrophyStand = false;

            // Searches the object itself, then children including inactive ones, then parents.
            ItemStand itemStand = GetComponent<ItemStand>() ??
                                  GetComponentInChildren<ItemStand>(true) ??
                                  GetComponentInParent<ItemStand>();

            if (itemStand != null)
            {
                IsArmorStand = false;

                var attachField = typeof(ItemStand).GetField("m_attachTransform", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
                if (attachField?.GetValue(itemStand) is Transform t && t != null)
                {
                    _itemStandAttach = t;
                }

                var typesField = typeof(ItemStand).GetField("m_supportedTypes", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
                // Only enum values of ItemType are kept; any other element in the collection is
                // skipped.
                if (typesField?.GetValue(itemStand) is IEnumerable enums)
                {
                    foreach (var o in enums)
                    {
                        if (o is ItemDrop.ItemData.ItemType tt)
                        {
                            _supportedItemTypes.Add(tt);
                        }
                    }
                }

                // Own name, stand name and parent name are joined so that any one of them
                // containing "trophy" can mark the stand.
                string tags = $"{gameObject.name} {itemStand.gameObject.name} {(transform.parent != null ? transform.parent.name : "")}";
                IsTrophyStand = IsTrophyOnlyTypeSet(_supportedItemTypes, tags);
            }

            ArmorStand armorStand = GetComponent<ArmorStand>() ??
                                   GetComponentInChildren<ArmorStand>(true) ??
                                   GetComponentInParent<ArmorStand>();

            if (armorStand != null)
            {
                IsArmorStand = true;
                IsTrophyStand = false;
                _armorStandSlots.Clear();

                var slotsField = typeof(ArmorStand).GetField("m_slots", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
                if (slotsField?.GetValue(armorStand) is IList slotsList)
                {
                    // Slot elements are reflected generically: the first non-null Transform field
                    // found on each element is taken as that slot's socket.
                    for (int i = 0; i < slotsList.Count; i++)
                    {
                        var elem = slotsList[i];
                        Transform socket = null;

                        if (elem != null)
                        {
                            var fields = elem.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
                            foreach (var f in fields)
                            {
                                if (f.GetValue(elem) is Transform candidate && candidate != null)
                                {
                                    socket = candidate;
                                    break;
                                }
                            }
                        }
                        // Null is added too, so index i here always matches slot i of the
                        // ArmorStand.
                        _armorStandSlots.Add(socket);
                    }
                }
            }
        }

        /// <summary>
        /// Scans the whole scene root but only touches components on this object, its descendants
        /// or its ancestors; sibling branches under the same root are left alone.
        /// </summary>
        public void NeutralizeVanillaStandComponents()
        {
            Transform root = transform.root != null ? transform.root : transform;

            foreach (var itemStand in root.GetComponentsInChildren<ItemStand>(true))
            {
                if (itemStand == null) continue;
                if (itemStand.transform == transform || itemStand.transform.IsChildOf(transform) || transform.IsChildOf(itemStand.transform))
                {
                    // Destroy only takes effect at the end of the frame, so disabling first stops
                    // the component from acting in the meantime.
                    itemStand.enabled = false;
                    Destroy(itemStand);
                }
            }

            foreach (var armorStand in root.GetComponentsInChildren<ArmorStand>(true))
            {
                if (armorStand == null) continue;
                if (armorStand.transform == transform || armorStand.transform.IsChildOf(transform) || transform.IsChildOf(armorStand.transform))
                {
                    armorStand.enabled = false;
                    Destroy(armorStand);
                }
            }

            // Other hover or interact handlers are only disabled, not destroyed, so this
            // controller alone answers hover and interaction on this branch.
            foreach (var mb in root.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (mb == null || mb == this) continue;
                if (mb is Hoverable || mb is Interactable)
                {
                    if (mb.transform == transform || mb.transform.IsChildOf(transform) || transform.IsChildOf(mb.transform))
                    {
                        mb.enabled = false;
                    }
                }
            }
        }

        /// <summary>
        /// Waits two frames, then polls up to 45 more frames for a valid ZNetView. After that it
        /// restores anyway, even if the view never became valid.
        /// </summary>
        private IEnumerator ApplyPendingRestoresAfterNetViewReady()
        {
            yield return null;
            yield return null;

            var znv = ResolveNetView();
            int waited = 0;
            while (waited < 45 && (znv == null || !znv.IsValid()))
            {
                znv = ResolveNetView();
                waited++;
                yield return null;
            }

            // Consumes the pending entries, so each saved entry is restored once. Null entries or
            // entries without an item are skipped.
            var pending = TentManager.ConsumePendingStandRestoresFor(this);
            foreach (var entry in pending)
            {
                if (entry == null || entry.Item == null) continue;
                // Saved rotation is wrapped into 0-3 (a stored -1 becomes 3). It is zero on stands
                // that do not rotate.
                Vector3Int rot = SupportsRotation ? NormalizeSteps(new Vector3Int(entry.RotX, entry.RotY, entry.RotZ)) : Vector3Int.zero;
                _slotRotSteps[entry.SlotIndex] = rot;
                ApplyVisualDisplay(entry.SlotIndex, entry.Item, rot, true);
            }
        }

        /// <summary>
        /// Same search order as the stand lookup: self, children including inactive, then parents.
        /// </summary>
        public ZNetView ResolveNetView()
        {
            return GetComponent<ZNetView>() ?? GetComponentInChildren<ZNetView>(true) ?? GetComponentInParent<ZNetView>();
        }

        public float GetHoverOffset() => 0f;

        public string GetHoverText()
        {
            if (IsArmorStand)
            {
                // Counts slots that have a visual entry, whatever the item in them.
                int displayedCount = _slotVisuals.Count;
                string slotsLabel = displayedCount > 0 ? $" ({displayedCount} slot(s) displayed)" : "";
                return Localization.instance.Localize("Select for display" + slotsLabel + "\n[<color=yellow><b>1-8</b></color>] Display gear");
            }
            else if (IsTrophyStand)
            {
                string trophyLabel = "";
                // A label is added only when slot 0 has a live visual and TentManager still tracks
                // an item for it.
                if (_slotVisuals.TryGetValue(0, out var go) && go != null)
                {
                    var trackedItem = TentManager.GetTrackedStandItem(this, 0);
                    if (trackedItem != null) trophyLabel = " [Displaying: " + trackedItem.PrefabName + "]";
                }
                return Localization.instance.Localize("Select for display" + trophyLabel + "\n[<color=yellow><b>1-8</b></color>] Display trophy");
            }
            else
            {
                string itemLabel = "";
                if (_slotVisuals.TryGetValue(0, out var go) && go != null)
                {
                    var trackedItem = TentManager.GetTrackedStandItem(this, 0);
                    if (trackedItem != null)
                    {
                        var r = GetRotationSteps(0);
                        // Steps are shown as degrees: steps (0,3,1) read 0°/270°/90°.
                        itemLabel = $" [Displaying: {trackedItem.PrefabName} ({r.x * 90}°/{r.y * 90}°/{r.z * 90}°)]";
                    }
                }
                return Localization.instance.Localize("Select for display" + itemLabel + "\n[<color=yellow><b>1-8</b></color>] Display item  |  Rotate: [<color=yellow><b>R</b></color>] Y  [<color=yellow><b>Shift+R</b></color>] X  [<color=yellow><b>Ctrl+R</b></color>] Z");
            }
        }

        public string GetHoverName()
        {
            if (IsArmorStand) return "Armor Display Stand";
            if (IsTrophyStand) return "Trophy Display Stand";
            return "Display Stand";
        }

        /// <summary>
        /// Interaction only shows instructions; displaying and rotating happen through the key
        /// handling in Update. Hold-interactions and non-player users are refused.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold) return false;
            Player player = user as Player;
            if (player == null) return false;

            if (SupportsRotation)
            {
                player.Message(MessageHud.MessageType.Center, "Press 1-8 to display, or Rotate: R (Y), Shift+R (X), Ctrl+R (Z).");
            }
            else
            {
                player.Message(MessageHud.MessageType.Center, "Press 1-8 to display an item from your hotbar.");
            }
            return true;
        }

        /// <summary>
        /// Using an item directly on the stand is always refused; items are only displayed from the
        /// hotbar keys.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        /// <summary>
        /// Wraps any integer into 0-3, negatives included: -1 gives ((-1 % 4) + 4) % 4 = 3, and 5
        /// gives 1.
        /// </summary>
        private static int Mod4(int v) => ((v % 4) + 4) % 4;
        private static Vector3Int NormalizeSteps(Vector3Int raw) => new Vector3Int(Mod4(raw.x), Mod4(raw.y), Mod4(raw.z));

        /// <summary>
        /// Returns zero steps for stands that do not rotate and for slots that were never set.
        /// </summary>
        private Vector3Int GetRotationSteps(int slotIndex)
        {
            if (!SupportsRotation) return Vector3Int.zero;
            if (!_slotRotSteps.TryGetValue(slotIndex, out var steps)) return Vector3Int.zero;
            return NormalizeSteps(steps);
        }

        /// <summary>
        /// Rotates the first slot with a live visual. Only rotating item stands reach this point,
        /// and they only fill slot 0.
        /// </summary>
        private void RotateActiveDisplayAxis(Player player, int axisIndex)
        {
            if (!SupportsRotation) return;

            int activeSlot = -1;
            foreach (var kvp in _slotVisuals)
            {
                if (kvp.Value != null)
                {
                    activeSlot = kvp.Key;
                    break;
                }
            }

            if (activeSlot < 0)
            {
                player.Message(MessageHud.MessageType.Center, "Nothing displayed to rotate.");
                return;
            }

            // The item data comes from TentManager, because the visual copy keeps no item
            // information of its own.
            var tracked = TentManager.GetTrackedStandItem(this, activeSlot);
            if (tracked == null) return;

            Vector3Int rot = GetRotationSteps(activeSlot);
            string axisLabel;

            // Each press adds one quarter turn on the chosen axis and wraps 3 back to 0; unknown
            // axis indices fall through to Y.
            if (axisIndex == 0) { rot.x = Mod4(rot.x + 1); axisLabel = $"X ({rot.x * 90}°)"; }
            else if (axisIndex == 2) { rot.z = Mod4(rot.z + 1); axisLabel = $"Z ({rot.z * 90}°)"; }
            else { rot.y = Mod4(rot.y + 1); axisLabel = $"Y ({rot.y * 90}°)"; }

            _slotRotSteps[activeSlot] = rot;
            // Rotation is applied by rebuilding the visual from scratch, which also re-registers
            // the entry with TentManager. The call does not log.
            ApplyVisualDisplay(activeSlot, tracked, rot, false);
            player.Message(MessageHud.MessageType.Center, "Rotated " + axisLabel + ".");
        }

        /// <summary>
        /// Reads the item in the chosen hotbar cell without removing it from the inventory; the
        /// stand only shows a copy.
        /// </summary>
        private void TryDisplayHotbarSlot(Player player, int hotbarIndex)
        {
            if (player == null || hotbarIndex < 0 || hotbarIndex >= 8)
                return;

            Inventory inventory = player.GetInventory();
            if (inventory == null)
                return;

            // The hotbar is inventory row 0, so the hotbar index is used directly as the column.
            ItemDrop.ItemData item = inventory.GetItemAt(hotbarIndex, 0);
            if (item == null)
            {
                player.Message(MessageHud.MessageType.Center, $"Hotbar slot {hotbarIndex + 1} is empty.");
                return;
            }

            string prefabName = TentManager.ResolveItemPrefabName(item);
            if (string.IsNullOrEmpty(prefabName) || !CanItemDisplayOnStand(item, prefabName))
            {
                player.Message(MessageHud.MessageType.Center, "That item cannot be displayed on this stand.");
                return;
            }

            // The displayed record is normalized: one item in the stack, quality at least 1 (0
            // becomes 1), full durability. Variant is kept so the matching variant model can be
            // shown.
            var savedItem = new SavedItemData
            {
                PrefabName = prefabName,
                SharedName = item.m_shared?.m_name ?? "",
                Stack = 1,
                Quality = Mathf.Max(1, item.m_quality),
                Variant = item.m_variant,
                Durability = 100f
            };

            // Armor stands pick the slot from the item type and always use zero rotation.
            if (IsArmorStand)
            {
                int targetSlot = ResolveArmorStandSlotIndex(item);
                if (targetSlot < 0)
                {
                    player.Message(MessageHud.MessageType.Center, "That item does not fit any slot on this Armor Stand.");
                    return;
                }

                ApplyVisualDisplay(targetSlot, savedItem, Vector3Int.zero, true);
                player.Message(MessageHud.MessageType.Center, $"Displayed {prefabName} from slot {hotbarIndex + 1}.");
            }
            else
            {
                // Item and trophy stands replace whatever is in slot 0 and keep that slot's
                // current rotation.
                var rot = GetRotationSteps(0);
                ApplyVisualDisplay(0, savedItem, rot, true);
                player.Message(MessageHud.MessageType.Center, $"Displayed {prefabName} from slot {hotbarIndex + 1}.");
            }
        }

        /// <summary>
        /// The item's prefab must exist in ObjectDB. Only non-armor stands that captured a type
        /// list also check the item type; armor stands rely on the slot mapping instead.
        /// </summary>
        private bool CanItemDisplayOnStand(ItemDrop.ItemData itemData, string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName) || ObjectDB.instance == null)
                return false;

            GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
            if (prefab == null)
                return false;

            if (!IsArmorStand && itemData?.m_shared != null && _supportedItemTypes.Count > 0)
            {
                return _supportedItemTypes.Contains(itemData.m_shared.m_itemType);
            }
            return true;
        }

        private int ResolveArmorStandSlotIndex(ItemDrop.ItemData itemData)
        {
            if (itemData?.m_shared == null) return -1;
            return MapStandardArmorSlotIndex(itemData.m_shared.m_itemType);
        }

        /// <summary>
        /// Fixed type-to-slot table: helmet 0, chest 1, legs 2, shoulder 3, any weapon, torch or
        /// tool 4, shield 5. Other types give -1 and are rejected. These numbers index
        /// _armorStandSlots and the slot_N fallback names.
        /// </summary>
        private static int MapStandardArmorSlotIndex(ItemDrop.ItemData.ItemType itemType)
        {
            switch (itemType)
            {
                case ItemDrop.ItemData.ItemType.Helmet: return 0;
                case ItemDrop.ItemData.ItemType.Chest: return 1;
                case ItemDrop.ItemData.ItemType.Legs: return 2;
                case ItemDrop.ItemData.ItemType.Shoulder: return 3;
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Torch:
                case ItemDrop.ItemData.ItemType.Tool: return 4;
                case ItemDrop.ItemData.ItemType.Shield: return 5;
                default: return -1;
            }
        }

        /// <summary>
        /// Armor slots prefer the captured socket, then a direct child named slot_N or Slot_N. Item
        /// stands prefer the captured attach point. Both fall back to an "attach"/"Attach" child
        /// and finally to the stand's own transform, so the result is never null.
        /// </summary>
        private Transform ResolveTargetSocket(int slotIndex)
        {
            if (IsArmorStand)
            {
                if (slotIndex >= 0 && slotIndex < _armorStandSlots.Count && _armorStandSlots[slotIndex] != null)
                    return _armorStandSlots[slotIndex];

                Transform found = transform.Find($"slot_{slotIndex}") ?? transform.Find($"Slot_{slotIndex}");
                if (found != null) return found;
            }
            else
            {
                if (_itemStandAttach != null) return _itemStandAttach;
            }
            return transform.Find("attach") ?? transform.Find("Attach") ?? transform;
        }

        /// <summary>
        /// Plain substring test; callers must pass an already lowercased name.
        /// </summary>
        private static bool IsSparkleObjectName(string nameLower)
        {
            if (string.IsNullOrEmpty(nameLower)) return false;
            return nameLower.Contains("sparkle") || nameLower.Contains("glint") || nameLower.Contains("drop_effect") ||
                   nameLower.Contains("pickup_effect") || nameLower.Contains("dropeffect") || nameLower.Contains("pickupeffect") ||
                   nameLower.Contains("shine") || nameLower.Contains("twinkle") || nameLower.Contains("item_drop");
        }

        /// <summary>
        /// Hides pickup sparkle effects in two passes. First, every component is flagged by its
        /// object's name, or, for particle or effect types, by its renderer's material name.
        /// Second, any descendant object with a sparkle-like name is destroyed. The root object is
        /// never deactivated or destroyed, because it is the displayed item itself.
        /// </summary>
        private static void NeutralizeSparklesOnVisual(GameObject visualCopy)
        {
            if (visualCopy == null) return;

            var components = visualCopy.GetComponentsInChildren<Component>(true);
            foreach (var c in components)
            {
                if (c == null) continue;
                string objName = c.gameObject.name.ToLowerInvariant();
                string typeName = c.GetType().Name.ToLowerInvariant();

                bool isSparkleByName = IsSparkleObjectName(objName);

                // Effect components on neutrally named objects are caught through material names;
                // "drop", "pickup" and "flare" only count here, not in object names.
                if (!isSparkleByName && (typeName.Contains("particle") || typeName.Contains("effect")))
                {
                    var rend = c.GetComponent<Renderer>();
                    string matName = rend != null && rend.sharedMaterial != null ? rend.sharedMaterial.name.ToLowerInvariant() : "";
                    if (IsSparkleObjectName(matName) || matName.Contains("drop") || matName.Contains("pickup") || matName.Contains("flare"))
                    {
                        isSparkleByName = true;
                    }
                }

                if (isSparkleByName)
                {
                    // Clear is found by reflection and is only called when a parameterless Clear
                    // method exists on the component's type.
                    if (typeName.Contains("particle"))
                    {
                        var clearMethod = c.GetType().GetMethod("Clear", System.Type.EmptyTypes);
                        clearMethod?.Invoke(c, null);
                    }

                    if (c is Behaviour behaviour)
                    {
                        behaviour.enabled = false;
                    }
                    if (c is Renderer renderer)
                    {
                        renderer.enabled = false;
                    }
                    // Deactivating the whole object also hides any other component on it that was
                    // not flagged by itself.
                    if (!(c is Transform) && c.gameObject != visualCopy)
                    {
                        c.gameObject.SetActive(false);
                    }
                }
            }

            var childTransforms = visualCopy.GetComponentsInChildren<Transform>(true);
            foreach (var child in childTransforms)
            {
                if (child == null || child == visualCopy.transform) continue;
                if (IsSparkleObjectName(child.gameObject.name.ToLowerInvariant()))
                {
                    child.gameObject.SetActive(false);
                    GameObject.Destroy(child.gameObject);
                }
            }
        }

        /// <summary>
        /// Removes pickup, network, physics, floating and collider components from the copy.
        /// DestroyImmediate is needed because the copy is activated in the same call, and a
        /// deferred Destroy would let these components wake up first.
        /// </summary>
        private static void StripPickupAndNetComponentsBeforeActivate(GameObject visualCopy)
        {
            if (visualCopy == null) return;

            foreach (var comp in visualCopy.GetComponentsInChildren<ItemDrop>(true))
                if (comp != null) GameObject.DestroyImmediate(comp);

            foreach (var comp in visualCopy.GetComponentsInChildren<ZNetView>(true))
                if (comp != null) GameObject.DestroyImmediate(comp);

            foreach (var comp in visualCopy.GetComponentsInChildren<Rigidbody>(true))
                if (comp != null) GameObject.DestroyImmediate(comp);

            foreach (var comp in visualCopy.GetComponentsInChildren<Floating>(true))
                if (comp != null) GameObject.DestroyImmediate(comp);

            foreach (var comp in visualCopy.GetComponentsInChildren<Collider>(true))
            {
                if (comp != null)
                {
                    comp.enabled = false;
                    GameObject.DestroyImmediate(comp);
                }
            }
        }

        /// <summary>
        /// Replaces whatever is in the slot with a fresh inert copy and registers the item with
        /// TentManager. It returns the copy, or null when the data, ObjectDB or prefab is missing.
        /// The prefab lookup happens before the old visual is removed, so a failed lookup leaves
        /// the current display in place.
        /// </summary>
        public GameObject ApplyVisualDisplay(int slotIndex, SavedItemData itemData, Vector3Int rotSteps, bool logResult = false)
        {
            if (itemData == null || string.IsNullOrEmpty(itemData.PrefabName) || ObjectDB.instance == null)
                return null;

            GameObject prefab = ObjectDB.instance.GetItemPrefab(itemData.PrefabName);
            if (prefab == null)
            {
                if (logResult) Plugin.Log.LogWarning($"[NomadTent][Display] Prefab '{itemData.PrefabName}' not found in ObjectDB.");
                return null;
            }

            if (_slotVisuals.TryGetValue(slotIndex, out GameObject existing) && existing != null)
            {
                GameObject.Destroy(existing);
                _slotVisuals.Remove(slotIndex);
            }

            // Stored rotation is normalized here too, so callers may pass unwrapped steps.
            Vector3Int normalizedRot = SupportsRotation ? NormalizeSteps(rotSteps) : Vector3Int.zero;
            _slotRotSteps[slotIndex] = normalizedRot;

            Transform target = ResolveTargetSocket(slotIndex);
            string visualChildName = $"NomadTent_DisplayVisual_{slotIndex}";
            // Also removes a same-named copy under the socket that the dictionary does not track.
            Transform existingChild = target.Find(visualChildName);
            if (existingChild != null) GameObject.Destroy(existingChild.gameObject);

            // The prefab is briefly deactivated so the copy is created inactive and none of its
            // components run before they are stripped. The finally block puts the prefab's state
            // back even if Instantiate throws.
            bool wasPrefabActive = prefab.activeSelf;
            GameObject visual;
            try
            {
                prefab.SetActive(false);
                visual = UnityEngine.Object.Instantiate(prefab, target.position, target.rotation, target);
            }
            finally
            {
                prefab.SetActive(wasPrefabActive);
            }

            visual.name = visualChildName;
            visual.transform.localPosition = VisualLocalPositionOffset;
            // Offset first, then quarter turns, applied in the socket's local space: steps (1,0,2)
            // add Euler(90, 0, 180).
            visual.transform.localRotation = Quaternion.Euler(VisualLocalEulerOffset) *
                                             Quaternion.Euler(normalizedRot.x * 90f, normalizedRot.y * 90f, normalizedRot.z * 90f);

            StripPickupAndNetComponentsBeforeActivate(visual);
            NeutralizeSparklesOnVisual(visual);

            // Only direct children whose name contains "variant" are toggled. Such a child stays
            // active only when its index among all direct children equals itemData.Variant.
            for (int i = 0; i < visual.transform.childCount; i++)
            {
                Transform child = visual.transform.GetChild(i);
                if (child.name.ToLowerInvariant().Contains("variant"))
                {
                    child.gameObject.SetActive(i == itemData.Variant);
                }
            }
            visual.SetActive(true);
            _slotVisuals[slotIndex] = visual;

            // TentManager keeps the item record for this slot; hover text, rotation and saving all
            // read it back from there.
            TentManager.RegisterDisplayedStandEntry(this, slotIndex, itemData);

            if (logResult)
                Plugin.Log.LogInfo($"[NomadTent][Display] Applied visual '{itemData.PrefabName}' (var={itemData.Variant}, qual={itemData.Quality}, " +
                    $"rot={normalizedRot.x * 90}/{normalizedRot.y * 90}/{normalizedRot.z * 90}) on '{gameObject.name}' isArmor={IsArmorStand} isTrophy={IsTrophyStand} slot={slotIndex}");

            return visual;
        }

        /// <summary>
        /// Builds one save record per slot that has both a live visual and a tracked item. The
        /// fields match those the restore coroutine reads: slot, rotation steps and item.
        /// </summary>
        public List<SavedStandData> CollectDisplayedEntries()
        {
            var result = new List<SavedStandData>();
            // Trophy stands are saved with the "ItemStand" kind as well; only armor stands get
            // "ArmorStand".
            string kind = IsArmorStand ? "ArmorStand" : "ItemStand";
            foreach (var kvp in _slotVisuals)
            {
                if (kvp.Value == null) continue;
                var saved = TentManager.GetTrackedStandItem(this, kvp.Key);
                if (saved == null) continue;
                Vector3Int rot = GetRotationSteps(kvp.Key);
                result.Add(new SavedStandData
                {
                    LocalPosKey = LocalPosKey,
                    StandKind = kind,
                    SlotIndex = kvp.Key,
                    RotX = rot.x,
                    RotY = rot.y,
                    RotZ = rot.z,
                    Item = saved
                });
            }
            return result;
        }
    }
}
