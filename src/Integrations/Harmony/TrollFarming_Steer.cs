/*
 * Puts TrollFarming.Steer ahead of MonsterAI.UpdateAI. A false return skips the game's AI update,
 * with __result standing in as its return value.
 */
using HarmonyLib;
using SteveTheTroll.Features.Trolls.Farming.Infrastructure;

namespace SteveTheTroll.Integrations.Harmony
{
    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    internal static class TrollFarming_Steer
    {
        private static bool Prefix(MonsterAI __instance, float dt, ref bool __result)
        {
            return TrollFarming.Steer.Prefix(__instance, dt, ref __result);
        }
    }
}
