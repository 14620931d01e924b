/*
 * Raises the player's max carry weight by the costume set's percentage, but only while the player
 * has the set status effect and the mod is switched on. It logs the change once for each new base
 * value.
 */
using HarmonyLib;
using KydlCore.Common;
using SteveTheTroll.Configuration;
using SteveTheTroll.Core;
using SteveTheTroll.Features.Slippers.Infrastructure;
using UnityEngine;

namespace SteveTheTroll.Features.Costume.Infrastructure
{
    /// <summary>
    /// The costume set gives +25 % max carry weight while its set status effect is active.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.GetMaxCarryWeight))]
    internal static class SetCarryPatch
    {
        /// <summary>
        /// Holds the base weight that was last logged; the -1 start makes the first real base log.
        /// </summary>
        static float _lastLogged = -1f;

        internal static float WithSet(float limit, float percent)
        {
            // The negated comparison also returns the limit unchanged for a NaN, zero or negative
            // percent.
            if (!(percent > 0f)) return limit;
            return limit * (1f + percent);   // e.g. 100 kg * 1.25 = 125 kg here
        }

        internal static void Postfix(Player __instance, ref float __result)
        {
            int setHash = CostumeItems.SetEffectHash;
            if (__instance == null || setHash == 0 || !ModSettings.On) return;
            var se = __instance.GetSEMan();
            if (se == null || !se.HaveStatusEffect(setHash)) return;
            float before = __result;
            __result = WithSet(before, CostumeItems.SetCarryPercent);
            // Logging only when the base changes keeps repeated calls with the same base silent.
            if (!Mathf.Approximately(before, _lastLogged))
            {
                _lastLogged = before;
                ModLog.Verbose($"SetCarryPatch: {__instance.GetPlayerName()} max carry {before:F0} -> {__result:F0} (set +{25f:0} %)");
                // The set's 25 % over the measured base.
                ModLog.Check("SetCarryPatch: carry with the set", __result, before * 1.25f, 1e-2, "kg");
            }
        }
    }
}
