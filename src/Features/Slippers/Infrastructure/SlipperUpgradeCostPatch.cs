/*
 * Overrides Piece.Requirement.GetAmount above quality 1 for the requirements of tracked items'
 * recipes, replacing the game's result with UpgradeCost.Amount. Refresh rebuilds the set of those
 * requirement objects from ObjectDB.instance whenever the instance or its recipe count changes;
 * otherwise it returns the cached count. Track adds items and invalidates the cache. A count check
 * compares what was found with the expected total.
 */
using System.Collections.Generic;
using HarmonyLib;
using KydlCore.Common;
using SteveTheTroll.Features.Slippers.Domain;

namespace SteveTheTroll.Features.Slippers.Infrastructure
{
    /// <summary>The constant upgrade cost: q1 → q2 and every later step take the
    /// same per-item count for the tracked items' recipe requirements.</summary>
    internal static class SlipperUpgradeCostPatch
    {
        /// <summary>
        /// Holds the requirement objects found in tracked recipes; GetAmount only rewrites amounts
        /// for objects in this set.
        /// </summary>
        private static readonly HashSet<Piece.Requirement> Ours = new HashSet<Piece.Requirement>();
        private static readonly HashSet<string> Items = new HashSet<string> { SlipperItem.PrefabName };
        private static ObjectDB _db;
        /// <summary>
        /// Starts at the slippers' three requirements, and each new Track call adds its own count;
        /// it is used only by the check after a scan.
        /// </summary>
        private static int _expected = SlipperItem.RequirementCount;
        /// <summary>
        /// Recipe count at the last scan; a change makes Refresh rescan even for the same ObjectDB.
        /// </summary>
        private static int _recipeCount = -1;
        private static int _logs;

        /// <summary>Adds another item whose recipe requirements get the constant
        /// upgrade cost, and forces a re-scan of the recipes.</summary>
        internal static void Track(string prefabName, int requirements)
        {
            // A duplicate name leaves the expected count and the cache unchanged.
            if (Items.Add(prefabName))
            {
                _expected += requirements;
                // Clearing the cached instance makes the next Refresh rescan whenever an ObjectDB
                // exists.
                _db = null;
            }
        }
        private static int Refresh()
        {
            ObjectDB db = ObjectDB.instance;
            int rc = db != null && db.m_recipes != null ? db.m_recipes.Count : -1;
            if (db == _db && rc == _recipeCount)
            {
                return Ours.Count;
            }
            _db = db;
            _recipeCount = rc;
            Ours.Clear();
            if (db == null || db.m_recipes == null)
            {
                ModLog.Verbose("SlipperUpgradeCostPatch: no ObjectDB recipes yet");
                return Ours.Count;
            }
            foreach (Recipe r in db.m_recipes)
            {
                if (r == null || r.m_item == null || !Items.Contains(r.m_item.name) || r.m_resources == null)
                {
                    continue;
                }
                foreach (Piece.Requirement req in r.m_resources)
                {
                    if (req != null)
                    {
                        Ours.Add(req);
                    }
                }
            }
            ModLog.Verbose($"SlipperUpgradeCostPatch: ObjectDB recipes {rc}, requirements tracked {Ours.Count} for {string.Join(", ", Items)}");
            // The count check runs only once the ObjectDB holds recipes.
            if (rc > 0)
            {
                ModLog.Check("SlipperUpgradeCostPatch: constant-cost requirements", Ours.Count, _expected);
            }
            return Ours.Count;
        }

        [HarmonyPatch(typeof(Piece.Requirement), nameof(Piece.Requirement.GetAmount))]
        internal static class GetAmount
        {
            internal static void Postfix(Piece.Requirement __instance, int qualityLevel, ref int __result)
            {
                // Quality 1 and below keep the game's result untouched.
                if (qualityLevel <= 1 || __instance == null)
                {
                    return;
                }
                if (Refresh() == 0 || !Ours.Contains(__instance))
                {
                    return;
                }
                int vanilla = __result;
                // For example, TrollHide with amount 5 and 2 per level gives 2 at qualities 2, 3
                // and 4 alike, whatever the game computed.
                __result = UpgradeCost.Amount(qualityLevel, __instance.m_amount, __instance.m_amountPerLevel, __instance.m_upgraderResource);
                // Logs only the first twelve results that differ from the game's value.
                if (_logs < 12 && vanilla != __result)
                {
                    _logs++;
                    ModLog.Verbose($"SlipperUpgradeCostPatch: {(__instance.m_resItem != null ? __instance.m_resItem.name : "?")} for quality {qualityLevel}: {__result} (vanilla {vanilla})");
                }
            }
        }
    }
}
