/*
 * TrollDepot hooks: a postfix after Container.Save, one after Container.SetInUse with the new
 * in-use flag, and one after each WearNTear.Awake.
 */
using HarmonyLib;
using SteveTheTroll.Features.Trolls.Backpack.Infrastructure;

namespace SteveTheTroll.Integrations.Harmony
{
    [HarmonyPatch(typeof(Container), "Save")]
    internal static class TrollDepot_EmptyCheck
    {
        /// <summary>
        /// Harmony runs this postfix even when BackpackStore_SavePatch returns false and skips the
        /// original Save.
        /// </summary>
        private static void Postfix(Container __instance)
        {
            TrollDepot.EmptyCheck.Postfix(__instance);
        }
    }

    [HarmonyPatch(typeof(Container), nameof(Container.SetInUse))]
    internal static class TrollDepot_CloseCheck
    {
        /// <summary>
        /// inUse is the flag just set, so a false value marks the container being closed.
        /// </summary>
        private static void Postfix(Container __instance, bool inUse)
        {
            TrollDepot.CloseCheck.Postfix(__instance, inUse);
        }
    }

    [HarmonyPatch(typeof(WearNTear), "Awake")]
    internal static class TrollDepot_ChestFlags
    {
        private static void Postfix(WearNTear __instance)
        {
            TrollDepot.ChestFlags.Postfix(__instance);
        }
    }
}
