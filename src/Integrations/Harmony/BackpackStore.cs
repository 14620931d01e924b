/*
 * Routes Container.Load and Container.Save through BackpackStore prefixes. Each prefix returns
 * Harmony's run-original flag, so a false from BackpackStore replaces the game's load or save
 * completely.
 */
using HarmonyLib;
using SteveTheTroll.Features.Trolls.Backpack.Infrastructure;

namespace SteveTheTroll.Integrations.Harmony
{
    [HarmonyPatch(typeof(Container), "Load")]
    internal static class BackpackStore_LoadPatch
    {
        /// <summary>
        /// When the original Load is skipped, __result becomes Load's return value, so
        /// BackpackStore must fill it on that path.
        /// </summary>
        private static bool Prefix(Container __instance, ref bool __result)
        {
            return BackpackStore.LoadPatch.Prefix(__instance, ref __result);
        }
    }

    [HarmonyPatch(typeof(Container), "Save")]
    internal static class BackpackStore_SavePatch
    {
        private static bool Prefix(Container __instance)
        {
            return BackpackStore.SavePatch.Prefix(__instance);
        }
    }
}
