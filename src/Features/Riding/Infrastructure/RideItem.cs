using HarmonyLib;
using KydlCore.Common;
using SteveTheTroll.Configuration;
using SteveTheTroll.Features.Riding.Domain;
using SteveTheTroll.Integrations.Unity;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;

namespace SteveTheTroll.Features.Riding.Infrastructure
{
    /// <summary>
    /// STT_TrollHalter: the craftable item that lets a player ride a tamed troll.
    ///
    /// Cloned from a vanilla item prefab once the vanilla prefabs are
    /// available, so that the vanilla UI, inventory and crafting paths work;
    /// the recipe, the workbench level, the icon and the shared data are set
    /// here.
    /// </summary>
    internal static class RideItem
    {
        // Vanilla items the halter may be cloned from, in order of preference
        static readonly string[] BasePrefabs = { "SaddleLox", "Saddle", "Flint" };

        // The halter's shared item name, set once the item is registered
        internal static string SharedName { get; private set; } = "";

        // --- registration ---

        internal static bool Install()
        {
            // Vanilla prefabs do not exist yet at install time, so Add runs from the event.
            PrefabManager.OnVanillaPrefabsAvailable += Add;
            ModLog.Verbose("RideItem: waiting for the vanilla prefabs to add STT_TrollHalter");
            return true;
        }

        private static void Add()
        {
            // Unsubscribes first so the item is added only once, even if the event fires again.
            PrefabManager.OnVanillaPrefabsAvailable -= Add;
            ItemConfig cfg = new ItemConfig();
            cfg.Name = "Troll Halter and Seat";
            cfg.Description = "A leather halter with a bit and a high seat for a tamed troll. Craft it at a workbench of level 3, keep it in your inventory, then use the alternative interact key on your troll to climb up.";
            cfg.CraftingStation = CraftingStations.Workbench;
            cfg.MinStationLevel = RideRecipe.StationLevel;
            foreach (RecipeLine line in RideRecipe.Lines)
                cfg.AddRequirement(new RequirementConfig(line.Prefab, line.Amount, 0, true));
            Sprite icon = BundleAssets.Load<Sprite>("HalterIcon");
            if (icon != null) cfg.Icons = new Sprite[] { icon };
            CustomItem made = null;
            // The first base that is an item prefab and clones cleanly wins. A failed clone resets
            // made so the next base is tried.
            foreach (string baseName in BasePrefabs)
            {
                GameObject basePrefab = PrefabManager.Cache.GetPrefab<GameObject>(baseName);
                if (basePrefab == null || basePrefab.GetComponent<ItemDrop>() == null)
                {
                    ModLog.Verbose($"RideItem: {baseName} is not an item prefab - next");
                    continue;
                }
                made = new CustomItem(RideRecipe.PrefabName, baseName, cfg);
                if (made.ItemPrefab != null && made.ItemDrop != null)
                {
                    ModLog.Verbose($"RideItem: cloned {baseName}");
                    break;
                }
                made = null;
            }
            if (made == null)
            {
                ModLog.Error("RideItem: none of the base prefabs exists - no halter item");
                return;
            }
            // The clone keeps the base item's equip effects, durability and stacking. These lines
            // reset them to a single plain item that never wears out.
            ItemDrop.ItemData.SharedData shared = made.ItemDrop.m_itemData.m_shared;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Misc;
            shared.m_equipStatusEffect = null;
            shared.m_setStatusEffect = null;
            shared.m_maxQuality = RideRecipe.MaxQuality;
            shared.m_maxStackSize = 1;
            shared.m_weight = 6f;
            shared.m_teleportable = true;
            shared.m_canBeReparied = false;
            shared.m_useDurability = false;
            shared.m_maxDurability = 0f;
            shared.m_durabilityPerLevel = 0f;
            shared.m_destroyBroken = false;
            shared.m_consumeStatusEffect = null;
            // InInventory counts items by this name, so it stays false for every player until
            // registration gets this far.
            SharedName = shared.m_name;
            bool added = ItemManager.Instance.AddItem(made);
            ModLog.Info($"RideItem: STT_TrollHalter added {added} (workbench level 3, {RideRecipe.Lines.Count} recipe lines, shared name '{SharedName}')");
            ModLog.Check("RideItem: recipe lines", cfg.Requirements.Length, RideRecipe.Lines.Count);
        }

        /// <summary>True while the player carries at least one halter.</summary>
        internal static bool InInventory(Player p)
        {
            return p != null && SharedName.Length > 0
                && p.GetInventory() != null
                && p.GetInventory().CountItems(SharedName) > 0;
        }

    }
}
