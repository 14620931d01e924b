/*
 * Two TrollWaterKeep hooks: a prefix on BaseAI.Follow that can skip following, and a prefix on
 * WearNTear.Damage that can cancel the hit.
 */
using HarmonyLib;
using SteveTheTroll.Features.Trolls.Water.Infrastructure;
using UnityEngine;

namespace SteveTheTroll.Integrations.Harmony
{
    [HarmonyPatch(typeof(BaseAI), "Follow")]
    internal static class TrollWaterKeep_KeepAway
    {
        private static bool Prefix(BaseAI __instance, GameObject go, float dt)
        {
            return TrollWaterKeep.KeepAway.Prefix(__instance, go, dt);
        }
    }

    [HarmonyPatch(typeof(WearNTear), "Damage")]
    internal static class TrollWaterKeep_NoShipDamage
    {
        /// <summary>
        /// Priority.First runs this prefix ahead of the other WearNTear.Damage prefixes,
        /// PlayerPieceGuard and TrollWalls.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(WearNTear __instance, HitData hit)
        {
            return TrollWaterKeep.NoShipDamage.Prefix(__instance, hit);
        }
    }
}
