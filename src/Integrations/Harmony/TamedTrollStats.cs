/*
 * Hooks six Character and Attack methods for TamedTrollStats. Postfixes rewrite the base max
 * health, level damage factor and damage modifiers through ref __result, and log applied hits.
 * Prefixes can skip heat damage and stagger accumulation. Each hook only forwards its arguments;
 * the tamed-troll checks live in TamedTrollStats.
 */
using HarmonyLib;
using SteveTheTroll.Features.Trolls.Taming.Infrastructure;

namespace SteveTheTroll.Integrations.Harmony
{
    [HarmonyPatch(typeof(Character), nameof(Character.GetMaxHealthBase))]
    internal static class TamedTrollStats_MaxHealthBase
    {
        private static void Postfix(Character __instance, ref float __result)
        {
            TamedTrollStats.MaxHealthBase.Postfix(__instance, ref __result);
        }
    }

    [HarmonyPatch(typeof(Character), "UpdateHeatDamage")]
    internal static class TamedTrollStats_NoLava
    {
        /// <summary>
        /// A false return skips UpdateHeatDamage for that call.
        /// </summary>
        private static bool Prefix(Character __instance)
        {
            return TamedTrollStats.NoLava.Prefix(__instance);
        }
    }

    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    internal static class TamedTrollStats_HitLog
    {
        /// <summary>
        /// ApplyDamage is also postfixed by TrollDefend_PlayerHit, so both receive the same hit
        /// after it has been applied.
        /// </summary>
        private static void Postfix(Character __instance, HitData hit)
        {
            TamedTrollStats.HitLog.Postfix(__instance, hit);
        }
    }

    [HarmonyPatch(typeof(Attack), "GetLevelDamageFactor")]
    internal static class TamedTrollStats_DamageFactor
    {
        /// <summary>
        /// __result is the factor the game computed; the postfix may replace it before Attack uses
        /// it.
        /// </summary>
        private static void Postfix(Attack __instance, ref float __result)
        {
            TamedTrollStats.DamageFactor.Postfix(__instance, ref __result);
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.GetDamageModifiers))]
    internal static class TamedTrollStats_Resistances
    {
        private static void Postfix(Character __instance, ref HitData.DamageModifiers __result)
        {
            TamedTrollStats.Resistances.Postfix(__instance, ref __result);
        }
    }

    [HarmonyPatch(typeof(Character), "AddStaggerDamage")]
    internal static class TamedTrollStats_NoStagger
    {
        /// <summary>
        /// If the prefix returns false, __result becomes AddStaggerDamage's return value, and it
        /// starts as false unless the prefix sets it.
        /// </summary>
        private static bool Prefix(Character __instance, float damage, ref bool __result)
        {
            return TamedTrollStats.NoStagger.Prefix(__instance, damage, ref __result);
        }
    }
}
