/*
 * Replaces the upgrade amount of the tracked items' recipe requirements with the constant from
 * UpgradeCost. Track registers extra prefab names and how many requirements they should add. The
 * GetAmount postfix asks Refresh for the tracked set, which is rebuilt only when the ObjectDB
 * instance or its recipe count differs from the last scan. Requirements are matched by reference,
 * so only the exact objects found in the matching recipes are changed.
 */
using System.Collections.Generic;
using KydlCore.Common;

namespace SteveTheTroll.Features.Slippers.Infrastructure;

// Upgrade costs of the tracked items' recipes: every quality above the first costs the constant amount from
// Domain.UpgradeCost instead of the vanilla amount.
internal static class SlipperUpgradeCostPatch
{
    /// <summary>
    /// The ObjectDB of the last scan; Track sets it to null so the next Refresh rescans with the
    /// new name.
    /// </summary>
    private static ObjectDB _db;

    private static int _logs;

    internal static void Track(string prefabName, int requirements)
    {
        if (Items.Add(prefabName))
        {
            // Only a name not yet tracked adds to the expected count, so tracking the same prefab
            // twice changes nothing.
            _expected += requirements;
            _db = null;
        }
    }

    // Collects the requirements of the tracked recipes again whenever ObjectDB or its recipe count changed.
    private static int Refresh()
    {
        ObjectDB db = ObjectDB.instance;
        // -1 marks a missing ObjectDB or recipe list, which keeps it apart from an empty list with
        // count 0.
        int recipeCount = db != null && db.m_recipes != null ? db.m_recipes.Count : -1;
        if (db == _db && recipeCount == _recipeCount)
        {
            return Ours.Count;
        }
        _db = db;
        _recipeCount = recipeCount;
        Ours.Clear();
        if (db == null || db.m_recipes == null)
        {
            ModLog.Verbose("SlipperUpgradeCostPatch: no ObjectDB recipes yet");
            return Ours.Count;
        }
        foreach (Recipe recipe in db.m_recipes)
        {
            if (recipe == null || recipe.m_item == null || !Items.Contains(recipe.m_item.name) || recipe.m_resources == null)
            {
                continue;
            }
            foreach (Piece.Requirement req in recipe.m_resources)
            {
                if (req != null)
                {
                    Ours.Add(req);
                }
            }
        }
        ModLog.Verbose($"SlipperUpgradeCostPatch: ObjectDB recipes {recipeCount}, requirements tracked {Ours.Count} for {string.Join(", ", Items)}");
        // Skips the count check while there are no recipes, so an empty database reports no
        // mismatch.
        if (recipeCount > 0)
        {
            ModLog.Check("SlipperUpgradeCostPatch: constant-cost requirements", Ours.Count, _expected);
        }
        return Ours.Count;
    }

    private static readonly HashSet<Piece.Requirement> Ours = new HashSet<Piece.Requirement>();

    private static readonly HashSet<string> Items = new HashSet<string> { SlipperItem.PrefabName };

    private static int _expected = SlipperItem.RequirementCount;

    private static int _recipeCount = -1;

    internal static class GetAmount
    {
        internal static void Postfix(Piece.Requirement __instance, int qualityLevel, ref int __result)
        {
            // Quality 1 or below keeps the vanilla amount, and this early return also spares those
            // calls the Refresh scan.
            if (qualityLevel <= 1 || __instance == null)
            {
                return;
            }
            if (Refresh() == 0 || !Ours.Contains(__instance))
            {
                return;
            }
            int vanilla = __result;
            // Example: amount 5 with 2 per level gives 2 at any quality above 1, or 7 when it is
            // an upgrader resource.
            __result = Domain.UpgradeCost.Amount(qualityLevel, __instance.m_amount, __instance.m_amountPerLevel, __instance.m_upgraderResource);
            // Logs at most twelve amounts, and only those that differ from the vanilla result.
            if (_logs < 12 && vanilla != __result)
            {
                _logs++;
                ModLog.Verbose($"SlipperUpgradeCostPatch: {(__instance.m_resItem != null ? __instance.m_resItem.name : "?")} for quality {qualityLevel}: {__result} (vanilla {vanilla})");
            }
        }
    }
}
