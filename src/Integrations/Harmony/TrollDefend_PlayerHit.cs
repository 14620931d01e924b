/*
 * Passes each damaged character and its hit to TrollDefend.PlayerHit after Character.ApplyDamage
 * has applied the damage.
 */
using HarmonyLib;
using SteveTheTroll.Features.Trolls.Combat.Infrastructure;

namespace SteveTheTroll.Integrations.Harmony
{
    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    internal static class TrollDefend_PlayerHit
    {
        private static void Postfix(Character __instance, HitData hit)
        {
            TrollDefend.PlayerHit.Postfix(__instance, hit);
        }
    }
}
