// Small working replacement of Jotunn's ItemManager (items, recipes and status effects into the game's ObjectDB), not the real library.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public partial class ItemManager
    {
        private static ItemManager _instance;
        public static ItemManager Instance => _instance ??= new ItemManager();

        public static event Action OnItemsRegistered;

        static ItemManager() => GameHooks.Apply();

        private readonly List<CustomItem> _items = new List<CustomItem>();
        private readonly List<CustomStatusEffect> _effects = new List<CustomStatusEffect>();

        internal static void FireItemsRegistered() => GameHooks.Raise(OnItemsRegistered, nameof(OnItemsRegistered));

        // Adds the item now when the game's ObjectDB is up, else when it comes up.
        public bool AddItem(CustomItem customItem)
        {
            if (customItem?.ItemPrefab == null || customItem.ItemDrop == null) return false;
            if (_items.Any(i => i.ItemPrefab != null && i.ItemPrefab.name == customItem.ItemPrefab.name))
            {
                Logger.LogWarning("ItemManager: an item named " + customItem.ItemPrefab.name + " is already added");
                return false;
            }
            _items.Add(customItem);
            if (GameHooks.Ready) Register(customItem);
            return true;
        }

        public bool AddStatusEffect(CustomStatusEffect customStatusEffect)
        {
            StatusEffect effect = customStatusEffect?.StatusEffect;
            if (effect == null) return false;
            if (_effects.Any(e => e.StatusEffect != null && e.StatusEffect.name == effect.name))
            {
                Logger.LogWarning("ItemManager: a status effect named " + effect.name + " is already added");
                return false;
            }
            _effects.Add(customStatusEffect);
            if (GameHooks.Ready) Register(effect);
            return true;
        }

        internal void RegisterAll()
        {
            foreach (CustomStatusEffect effect in _effects) Register(effect.StatusEffect);
            foreach (CustomItem item in _items) Register(item);
        }

        private static void Register(StatusEffect effect)
        {
            ObjectDB db = ObjectDB.instance;
            if (db.GetStatusEffect(effect.NameHash()) == null) db.m_StatusEffects.Add(effect);
        }

        private static void Register(CustomItem item)
        {
            ObjectDB db = ObjectDB.instance;
            GameObject prefab = item.ItemPrefab;
            item.ItemDrop.m_itemData.m_dropPrefab = prefab;
            if (!db.m_items.Contains(prefab)) db.m_items.Add(prefab);
            PrefabManager.RegisterToScene(prefab);
            if (item.Config.Requirements.Length == 0) return;
            if (item.Recipe == null)
            {
                item.Recipe = ScriptableObject.CreateInstance<Recipe>();
                item.Recipe.name = "Recipe_" + prefab.name;
            }
            Recipe recipe = item.Recipe;
            recipe.m_item = item.ItemDrop;
            // This stub always yields 1; Jotunn takes the crafted amount from ItemConfig.Amount,
            // which this stub's ItemConfig does not have.
            recipe.m_amount = 1;
            recipe.m_enabled = true;
            recipe.m_craftingStation = Station(item.Config.CraftingStation);
            recipe.m_minStationLevel = item.Config.MinStationLevel;
            recipe.m_resources = Requirements(item.Config.Requirements, prefab.name);
            if (!db.m_recipes.Contains(recipe)) db.m_recipes.Add(recipe);
        }

        // The CraftingStation component of the named station prefab; null (crafted by hand) for no name.
        internal static CraftingStation Station(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            GameObject prefab = PrefabManager.Instance.GetPrefab(name);
            CraftingStation station = prefab != null ? prefab.GetComponent<CraftingStation>() : null;
            if (station == null) Logger.LogWarning("ItemManager: crafting station '" + name + "' not found");
            return station;
        }

        // The game's requirements, each resource item looked up in ObjectDB; unknown items are left out with a warning.
        internal static Piece.Requirement[] Requirements(RequirementConfig[] configs, string owner)
        {
            var list = new List<Piece.Requirement>();
            foreach (RequirementConfig rc in configs)
            {
                GameObject resource = rc == null ? null : ObjectDB.instance.GetItemPrefab(rc.Item);
                ItemDrop drop = resource != null ? resource.GetComponent<ItemDrop>() : null;
                if (drop == null)
                {
                    Logger.LogWarning("ItemManager: " + owner + " requirement item '" + rc?.Item + "' not found");
                    continue;
                }
                list.Add(new Piece.Requirement { m_resItem = drop, m_amount = rc.Amount, m_amountPerLevel = rc.AmountPerLevel, m_recover = rc.Recover });
            }
            return list.ToArray();
        }
    }
}
