/*
 * Hooks Tameable for TrollHover and TrollTamingPatch. Postfixes rewrite the hover text and the
 * status string, and a prefix can skip TamingUpdate. RidingPatch_Hover also postfixes
 * GetHoverText, so both edits apply to the same string.
 */
using HarmonyLib;
using SteveTheTroll.Features.Trolls.Taming.Infrastructure;

namespace SteveTheTroll.Integrations.Harmony
{
    [HarmonyPatch(typeof(Tameable), nameof(Tameable.GetHoverText))]
    internal static class TrollHoverHook
    {
        private static void Postfix(Tameable __instance, ref string __result)
        {
            TrollHover.Postfix(__instance, ref __result);
        }
    }

    [HarmonyPatch(typeof(Tameable), "TamingUpdate")]
    internal static class TrollTamingPatch_TamingUpdate
    {
        private static bool Prefix(Tameable __instance)
        {
            // A false return skips the game's taming step for that call.
            return TrollTamingPatch.TamingUpdate.Prefix(__instance);
        }
    }

    [HarmonyPatch(typeof(Tameable), nameof(Tameable.GetStatusString))]
    internal static class TrollTamingPatch_StatusString
    {
        private static void Postfix(Tameable __instance, ref string __result)
        {
            TrollTamingPatch.StatusString.Postfix(__instance, ref __result);
        }
    }
}
