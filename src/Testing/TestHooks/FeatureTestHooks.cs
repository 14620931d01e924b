using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using KydlCore.Common;
using KydlCore.Features.Hub.Contracts;
using SteveTheTroll.Bootstrap;
using SteveTheTroll.Features.Costume.Infrastructure;
using SteveTheTroll.Integrations.KydlCore;
using UnityEngine;

namespace SteveTheTroll.Testing.TestHooks;

/// <summary>Console hooks for feature tests and the acceptance runner. Registration is
/// contract Pattern C.</summary>
internal static class FeatureTestHooks
{
    /// <summary>Runs the full in-game test suite through the KydlCore test helper.</summary>
    [TestHook("stt.selftest")]
    static string SelfTest() => TestLabSupport.RunInGameTests(typeof(InGameTests), true);

    /// <summary>True while the named feature is running on the current install.</summary>
    [TestHook("stt.featureRunning")]
    static bool FeatureRunning(string id) =>
        ModInstaller.Current != null && ModInstaller.Current.Features.IsRunning(id);

    /// <summary>True when the player's hub window has the named tab. Needs KydlCore on the install.</summary>
    [TestHook("stt.hasTab")]
    static bool HasTab(string id) => KyHub.HasTab("com.velvemex.SteveTheTroll", id);

    /// <summary>True when the named STT item shows in KyItems.</summary>
    [TestHook("stt.kyItem")]
    static bool KyItem(string item) => KyItemsContributions.Listed(item);

    /// <summary>Re-resolves feature availability, for example after a complement toggle.</summary>
    [TestHook("stt.refreshFeatures")]
    static string RefreshFeatures()
    {
        ModInstaller inst = ModInstaller.Current;
        // Without a current installer nothing can be refreshed.
        if (inst == null) return "no installer";
        bool ok = inst.Refresh();
        ModLog.Verbose("FeatureTestHooks: refresh " + ok);
        return ok ? "ok" : "failed";
    }

    /// <summary>Probe: which sprite the hub's cost-bar icon shows.
    /// stt.hubIcon.</summary>
    [TestHook("stt.hubIcon")]
    static string HubIcon()
    {
        GameObject prefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab("STT_TrollHub");
        Piece p = prefab != null ? prefab.GetComponent<Piece>() : null;
        return p == null ? "no hub piece"
            : p.m_icon == null ? "no icon"
            : p.m_icon.name;
    }

    /// <summary>True when the local player has worn the troll slippers at least once.</summary>
    [TestHook("stt.slippersWornOnce")]
    static bool SlippersWornOnce() => CostumeUnlock.WornOnce(Player.m_localPlayer);

    /// <summary>
    /// These four names set the denominator in the known-recipes log.
    /// </summary>
    static readonly string[] CostumePrefabs =
    {
        "STT_CostumeHelmet", "STT_CostumeChest", "STT_CostumeLegs", "STT_TrollClub"
    };

    /// <summary>Number of costume recipes the local player knows right now, and logs the
    /// slippers worn flag next to it (stt.costumeRecipesKnown).
    /// Returns -1 while the ObjectDB is not loaded yet.</summary>
    [TestHook("stt.costumeRecipesKnown")]
    static int CostumeRecipesKnown()
    {
        Player player = Player.m_localPlayer;
        // -1 means not measurable yet, distinct from 0 known.
        if (player == null || ObjectDB.instance == null) return -1;
        // The unlock pass runs first so the count reflects the current unlock rules.
        CostumeUnlock.RefreshRecipes(player);
        int known = 0;
        foreach (string prefab in CostumePrefabs)
        {
            GameObject go = ObjectDB.instance.GetItemPrefab(prefab);
            ItemDrop item = go != null ? go.GetComponent<ItemDrop>() : null;
            // Recipes are keyed by the item's shared m_name, not by the prefab name.
            if (item != null && player.IsRecipeKnown(item.m_itemData.m_shared.m_name)) known++;
        }
        ModLog.Verbose("FeatureTestHooks: " + known + " of " + CostumePrefabs.Length
            + " costume recipes known, slippers worn once " + CostumeUnlock.WornOnce(player));
        return known;
    }

    /// <summary>Test driver: lets the local player forget the costume unlock, removes the four
    /// specials' recipe names from their known recipes, adds their materials to the known
    /// materials, then runs the unlock pass again. Returns a short
    /// summary.</summary>
    [TestHook("stt.forgetCostume")]
    static string ForgetCostume()
    {
        Player player = Player.m_localPlayer;
        if (player == null || ObjectDB.instance == null) return "no player";
        // Both private sets are read via reflection and changed in place on the live player.
        FieldInfo recipesField = AccessTools.Field(typeof(Player), "m_knownRecipes");
        FieldInfo materialField = AccessTools.Field(typeof(Player), "m_knownMaterial");
        HashSet<string> knownRecipes = (HashSet<string>)recipesField.GetValue(player);
        HashSet<string> knownMaterial = (HashSet<string>)materialField.GetValue(player);

        // The costume unlock is forgotten before the recipe names are removed, so the refresh
        // below starts from a locked state.
        CostumeUnlock.Forget(player);

        int removed = 0, materialRemoved = 0;
        foreach (string prefab in CostumePrefabs)
        {
            GameObject go = ObjectDB.instance.GetItemPrefab(prefab);
            ItemDrop item = go != null ? go.GetComponent<ItemDrop>() : null;
            if (item == null) continue;
            // Remove returns true only when the name was present, so already-unknown recipes are
            // not counted.
            if (knownRecipes.Remove(item.m_itemData.m_shared.m_name)) removed++;
            Recipe recipe = ObjectDB.instance.GetRecipe(item.m_itemData);
            if (recipe == null || recipe.m_resources == null) continue;
            foreach (Piece.Requirement req in recipe.m_resources)
            {
                if (req == null || req.m_resItem == null) continue;
                // Add returns true only for names not yet present, so this counts materials newly
                // made known.
                if (knownMaterial.Add(req.m_resItem.m_itemData.m_shared.m_name)) materialRemoved++;
            }
        }

        // The unlock pass reruns with the materials known, so any re-unlock depends on
        // CostumeUnlock's own conditions.
        CostumeUnlock.RefreshRecipes(player);
        return "forgotten: " + removed + " recipe(s) removed, " + materialRemoved
            + " material(s) newly known, worn once " + CostumeUnlock.WornOnce(player);
    }
}
