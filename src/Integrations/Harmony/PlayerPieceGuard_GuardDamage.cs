/*
 * Puts PlayerPieceGuard in front of WearNTear.Damage, where a false return skips the damage call.
 * TrollWalls and TrollWaterKeep also prefix this method.
 */
using HarmonyLib;
using SteveTheTroll.Features.Trolls.Combat.Infrastructure;

namespace SteveTheTroll.Integrations.Harmony
{
    [HarmonyPatch(typeof(WearNTear), "Damage")]
    internal static class PlayerPieceGuard_GuardDamage
    {
        private static bool Prefix(WearNTear __instance, HitData hit)
        {
            return PlayerPieceGuard.GuardDamage.Prefix(__instance, hit);
        }
    }
}
