// Stand-in for Jotunn, the modding library, not its code: custom items copied from the game's
// prefabs, and the managers that put them and their recipes into the game when it is ready.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomItem
    {
        /// <summary>
        /// Copies the base item's prefab as an asset under the new name and applies the config.
        /// The recipe's station and requirements are looked up when the item is registered.
        /// </summary>
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            ItemPrefab = Managers.PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            Config = itemConfig;
            ItemDrop.ItemData.SharedData shared = ItemDrop.m_itemData.m_shared;
            shared.m_name = itemConfig.Name ?? shared.m_name;
            shared.m_description = itemConfig.Description ?? shared.m_description;
            if (itemConfig.Icon != null)
            {
                shared.m_icons = new[] { itemConfig.Icon };
            }
        }

        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public ItemConfig Config { get; }
        public Recipe Recipe { get; internal set; }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; internal set; } = new PrefabManager();

        public static event Action OnVanillaPrefabsAvailable;

        private readonly Dictionary<string, GameObject> m_prefabs = new Dictionary<string, GameObject>();
        private GameObject m_container;

        /// <summary>
        /// Custom prefabs first, then the game's networked prefabs, then its items.
        /// </summary>
        public GameObject GetPrefab(string name)
        {
            if (m_prefabs.TryGetValue(name, out GameObject custom) && custom != null)
            {
                return custom;
            }
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            return prefab != null ? prefab : ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        }

        internal GameObject CreateClonedPrefab(string name, string baseName)
        {
            if (m_container == null)
            {
                m_container = new GameObject("_JotunnPrefabs");
                m_container.SetActive(false);
            }
            GameObject clone = UnityEngine.Object.Instantiate(GetPrefab(baseName), Vector3.zero, Quaternion.identity, m_container.transform);
            clone.name = name;
            m_prefabs[name] = clone;
            return clone;
        }

        /// <summary>
        /// Called by the game's start once its prefabs are in place.
        /// </summary>
        public void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; internal set; } = new ItemManager();

        public static event Action OnItemsRegistered;

        private readonly List<Entities.CustomItem> m_items = new List<Entities.CustomItem>();

        public bool AddItem(Entities.CustomItem item)
        {
            m_items.Add(item);
            return true;
        }

        /// <summary>
        /// Called by the game's start when ObjectDB is ready: puts the items into ObjectDB and
        /// ZNetScene, builds their recipes from ObjectDB, then raises OnItemsRegistered.
        /// </summary>
        public void RegisterItems()
        {
            foreach (Entities.CustomItem item in m_items)
            {
                ObjectDB.instance.m_items.Add(item.ItemPrefab);
                ZNetScene.instance.m_prefabs.Add(item.ItemPrefab);
                GameObject station = ZNetScene.instance.GetPrefab(item.Config.CraftingStation ?? "");
                item.Recipe = new Recipe
                {
                    name = "Recipe_" + item.ItemPrefab.name,
                    m_item = item.ItemDrop,
                    m_amount = item.Config.Amount,
                    m_craftingStation = station != null ? station.GetComponent<CraftingStation>() : null,
                    m_minStationLevel = item.Config.MinStationLevel,
                    m_resources = item.Config.Requirements.Select(r => new Piece.Requirement
                    {
                        m_resItem = ObjectDB.instance.GetItemPrefab(r.Item).GetComponent<ItemDrop>(),
                        m_amount = r.Amount,
                        m_amountPerLevel = r.AmountPerLevel,
                        m_recover = r.Recover
                    }).ToArray()
                };
                ObjectDB.instance.m_recipes.Add(item.Recipe);
            }
            ObjectDB.instance.UpdateRegisters();
            OnItemsRegistered?.Invoke();
        }
    }
}
