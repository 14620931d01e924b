/*
 * Exposes named test hooks that report or change the mod's live state for in-game checks: whether
 * features run, the hub tab, item listing, hub icon and the costume unlock. Each hook reads the
 * installer, hub, prefab registry or local player directly and returns a string, bool or count.
 * The costume hooks share one list of prefab names and call CostumeUnlock.RefreshRecipes, so
 * results follow the unlock's current state. ForgetCostume edits the player's private recipe and
 * material sets through reflection and then refreshes again.
 */
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using KydlCore.Common;
using KydlCore.Features.Hub.Contracts;
using SteveTheTroll.Bootstrap;
using SteveTheTroll.Features.Costume.Infrastructure;
using SteveTheTroll.Integrations.KydlCore;
using UnityEngine;

namespace SteveTheTroll.Testing.TestHooks
{
    internal static class FeatureTestHooks
    {
        [TestHook("stt.selftest")]
        private static string SelfTest()
        {
            // Runs the InGameTests type through the shared test-lab runner and returns its string
            // report as the hook's result.
            return TestLabSupport.RunInGameTests(typeof(InGameTests), true);
        }

        [TestHook("stt.featureRunning")]
        private static bool FeatureRunning(string id)
        {
            // Gives false rather than failing when no installer exists yet.
            return ModInstaller.Current != null && ModInstaller.Current.Features.IsRunning(id);
        }

        [TestHook("stt.hasTab")]
        private static bool HasTab(string id)
        {
            // The hub is queried under this mod's fixed identifier, so tabs that other mods own
            // are not found.
            return KyHub.HasTab("com.velvemex.SteveTheTroll", id);
        }

        [TestHook("stt.kyItem")]
        private static bool KyItem(string item)
        {
            return KyItemsContributions.Listed(item);
        }

        [TestHook("stt.refreshFeatures")]
        private static string RefreshFeatures()
        {
            var mod = ModInstaller.Current;
            if (mod == null)
            {
                return "no installer";
            }

            // Refresh returns a bool, which is logged and then mapped to "ok" or "failed".
            var changed = mod.Refresh();
            ModLog.Verbose($"FeatureTestHooks: refresh {changed}");
            return changed ? "ok" : "failed";
        }

        // The sprite the hub piece resolves, by name.
        [TestHook("stt.hubIcon")]
        private static string HubIcon()
        {
            var prefab = PrefabManager.Instance.GetPrefab("STT_TrollHub");
            // A missing prefab and a prefab without a Piece both end in "no hub piece".
            var piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece == null)
            {
                return "no hub piece";
            }

            return piece.m_icon == null ? "no icon" : piece.m_icon.name;
        }

        [TestHook("stt.slippersWornOnce")]
        private static bool SlippersWornOnce()
        {
            return CostumeUnlock.WornOnce(Player.m_localPlayer);
        }

        /// <summary>
        /// Item prefab names that both costume hooks check; a name with no ItemDrop is skipped, so
        /// it never counts.
        /// </summary>
        private static readonly string[] CostumePrefabs =
        {
            "STT_CostumeHelmet", "STT_CostumeChest", "STT_CostumeLegs", "STT_TrollClub",
        };

        // How many costume pieces are currently known, after a refresh.
        [TestHook("stt.costumeRecipesKnown")]
        private static int CostumeRecipesKnown()
        {
            var player = Player.m_localPlayer;
            if (player == null || ObjectDB.instance == null)
            {
                // -1 means no check could run, which keeps it apart from 0 recipes known.
                return -1;
            }

            // Refreshing first makes the count reflect the unlock state as it stands now.
            CostumeUnlock.RefreshRecipes(player);
            var known = 0;
            foreach (var name in CostumePrefabs)
            {
                var prefab = ObjectDB.instance.GetItemPrefab(name);
                var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                // Known recipes are keyed by the item's shared name token, not by the prefab name;
                // with all four listed recipes known, the hook returns 4.
                if (drop != null && player.IsRecipeKnown(drop.m_itemData.m_shared.m_name))
                {
                    known++;
                }
            }

            ModLog.Verbose($"FeatureTestHooks: {known} of {CostumePrefabs.Length} costume recipes known, " +
                $"slippers worn once {CostumeUnlock.WornOnce(player)}");
            return known;
        }

        // Takes the costume back off the local character, so checks can clean up
        // after the runtime test.
        [TestHook("stt.forgetCostume")]
        private static string ForgetCostume()
        {
            var player = Player.m_localPlayer;
            if (player == null || ObjectDB.instance == null)
            {
                return "no player";
            }

            // The field refs yield the player's own sets, so the Remove and Add calls below change
            // the player directly.
            var known = AccessTools.FieldRefAccess<Player, HashSet<string>>("m_knownRecipes")(player);
            var materials = AccessTools.FieldRefAccess<Player, HashSet<string>>("m_knownMaterial")(player);
            CostumeUnlock.Forget(player);

            var removed = 0;
            var restored = 0;
            foreach (var name in CostumePrefabs)
            {
                var prefab = ObjectDB.instance.GetItemPrefab(name);
                var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null)
                {
                    continue;
                }

                // Remove is false for a recipe that was not known, so removed counts only recipes
                // actually dropped.
                if (known.Remove(drop.m_itemData.m_shared.m_name))
                {
                    removed++;
                }

                // The recipe's own materials are marked as known; only those newly
                // added are counted.
                var recipe = ObjectDB.instance.GetRecipe(drop.m_itemData);
                if (recipe == null || recipe.m_resources == null)
                {
                    continue;
                }

                foreach (var requirement in recipe.m_resources)
                {
                    if (requirement != null && requirement.m_resItem != null &&
                        materials.Add(requirement.m_resItem.m_itemData.m_shared.m_name))
                    {
                        restored++;
                    }
                }
            }

            // Refreshes after the edits so the unlock logic sees the cleared sets; the report then
            // reads WornOnce again to show its state after Forget.
            CostumeUnlock.RefreshRecipes(player);
            return $"forgotten: {removed} recipe(s) removed, {restored} material(s) newly known, " +
                $"worn once {CostumeUnlock.WornOnce(player)}";
        }
    }
}
