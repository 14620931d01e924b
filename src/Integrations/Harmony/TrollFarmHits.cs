/*
 * TrollFarmHitsHook has no fixed target. Harmony calls TargetMethods and patches each method it
 * returns with the same prefix, which takes the instance as object because the targets can belong
 * to different types.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using SteveTheTroll.Features.Trolls.Combat.Infrastructure;

namespace SteveTheTroll.Integrations.Harmony
{
    [HarmonyPatch]
    internal static class TrollFarmHitsHook
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            return TrollFarmHits.TargetMethods();
        }

        private static void Prefix(object __instance, HitData hit)
        {
            TrollFarmHits.Prefix(__instance, hit);
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    internal static class TrollNoHit_NoSwing
    {
        /// <summary>
        /// Humanoid.StartAttack is also prefixed by RidingPatch_BlockAttack, and a false from
        /// either prefix skips the attack.
        /// </summary>
        private static bool Prefix(Humanoid __instance, ref bool __result)
        {
            return TrollNoHit.NoSwing.Prefix(__instance, ref __result);
        }
    }
}
