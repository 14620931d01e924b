/*
 * Makes tamed trolls tougher through Harmony patches on Valheim's Character and Attack. Base max
 * health and attack damage are multiplied by configured factors. Pierce and slash resistance is
 * raised, and the five elemental resistances are forced to Immune. Environment status effects and
 * pushback are skipped. Hits on a tamed troll are logged and, when the local player owns it,
 * answered by its defence and counter logic. Every patch first asks IsTamedTroll, so wild trolls,
 * other creatures and a switched-off mod keep vanilla behaviour.
 */
using HarmonyLib;
using KydlCore.Common;
using SteveTheTroll.Features.Trolls.Combat.Domain;
using SteveTheTroll.Features.Trolls.Combat.Infrastructure;
using SteveTheTroll.Features.Trolls.Taming.Domain;
using SteveTheTroll.Configuration;
using System;
using UnityEngine;

namespace SteveTheTroll.Features.Trolls.Taming.Infrastructure
{
    // A tamed troll is stronger than a wild one - health and damage multiplied.
    // Damage: through the attack's damage factor.
    // Health: SetupMaxHealth resets health to full; after it the health is scaled back to the original percentage.
    internal static class TamedTrollStats
    {
        /// <summary>
        /// Shared by every troll, these counters cap each kind of log at its first few lines per
        /// session, so a busy fight does not flood the log.
        /// </summary>
        private static int _healthLogs, _damageLogs, _modLogs, _staggerLogs;
        /// <summary>
        /// Time before which the next lava line is not written; it limits that line to once per 5
        /// s.
        /// </summary>
        private static float _nextLavaLog;

        /// <summary>
        /// Reads Attack's private m_character, so DamageFactor can tell whose attack it is.
        /// </summary>
        private static readonly AccessTools.FieldRef<Attack, Humanoid> AttackOwner =
            AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");
        /// <summary>
        /// Bound to Character's private SetupMaxHealth; Refresh calls it to make Valheim recompute
        /// the maximum, which passes through MaxHealthBase.
        /// </summary>
        private static readonly Action<Character> SetupMaxHealth = AccessTools.MethodDelegate<Action<Character>>(
            AccessTools.Method(typeof(Character), "SetupMaxHealth"));

        /// <summary>
        /// True only when both reflection lookups resolved; without them Refresh and DamageFactor
        /// cannot work.
        /// </summary>
        internal static bool SelfCheck() => SetupMaxHealth != null && AttackOwner != null;

        /// <summary>
        /// False for null, when the mod is off, for an untamed character or for a non-troll; the
        /// patches here, TamedTrollSpeed and TrollWaterKeep all gate on it.
        /// </summary>
        internal static bool IsTamedTroll(Character c) => c != null && ModSettings.On && c.IsTamed() && TrollTaming.IsTroll(c);

        // recalculate the max health of a troll, keeping its health percentage; returns the new maximum.
        internal static float Refresh(Character troll)
        {
            if (troll == null)
            {
                return 0f;
            }
            // The percentage is read before SetupMaxHealth, because after that call the health no
            // longer reflects the old ratio.
            float percentage = troll.GetHealthPercentage();
            SetupMaxHealth(troll);
            float max = troll.GetMaxHealth();
            // Example: 300 of 1000 is 0.3; if the new maximum is 3000, health becomes 900.
            troll.SetHealth(max * percentage);
            // The lowest plausible maximum: prefab health times level times the factor, with 1 %
            // slack for rounding; 1e9 is the upper bound passed to the check.
            float expected = troll.m_health * troll.GetLevel() * ModSettings.TamedHealthFactor.Value * 0.99f;
            ModLog.Verbose("TamedTrollStats: " + TrollTaming.Tag(troll) + " max health " + max.ToString("F0") +
                              " (prefab " + troll.m_health.ToString() + ", level " + troll.GetLevel().ToString() +
                              ", x" + ModSettings.TamedHealthFactor.Value + "), health kept at " + (percentage * 100f).ToString("F0") + " %");
            ModLog.CheckRange("TamedTrollStats: " + TrollTaming.Tag(troll) + " max health", max, expected, 1e9, "hp");
            return max;
        }

        // how many of the troll's five elemental resistances are immune.
        internal static int Immune(HitData.DamageModifiers m)
        {
            int n = 0;
            // Only these five are counted, so the result lies from 0 to 5; the Resistances check
            // expects 5.
            foreach (HitData.DamageModifier d in new[] { m.m_fire, m.m_frost, m.m_lightning, m.m_poison, m.m_spirit })
            {
                if (d == HitData.DamageModifier.Immune)
                {
                    n++;
                }
            }
            return n;
        }
        [HarmonyPatch(typeof(Character), "GetBaseMaxHealth")]
        internal static class MaxHealthBase
        {
            internal static void Postfix(Character __instance, ref float __result)
            {
                if (!IsTamedTroll(__instance))
                {
                    return;
                }
                float was = __result;
                // Scaling the base value means every caller of GetBaseMaxHealth, SetupMaxHealth
                // included, sees the tamed maximum.
                __result *= ModSettings.TamedHealthFactor.Value;
                if (_healthLogs < 6)
                {
                    _healthLogs++;
                    ModLog.Verbose("TamedTrollStats: " + TrollTaming.Tag(__instance) + " base health " + was + " -> " + __result + " (x" + ModSettings.TamedHealthFactor.Value + ")");
                }
            }
        }

        // no heat damage: a tamed troll skips its environment status effects.
        [HarmonyPatch(typeof(Character), "UpdateEnvStatusEffects")]
        internal static class NoLava
        {
            /// <summary>
            /// Returning false skips the whole vanilla UpdateEnvStatusEffects, so every environment
            /// effect is dropped for a tamed troll, not only heat.
            /// </summary>
            internal static bool Prefix(Character __instance)
            {
                if (!IsTamedTroll(__instance))
                {
                    return true;
                }
                // The lava line is only a log; skipping effects does not depend on it.
                if (__instance.InLava() && Time.time >= _nextLavaLog)
                {
                    _nextLavaLog = Time.time + 5f;
                    ModLog.Verbose("TamedTrollStats: " + TrollTaming.Tag(__instance) + " in lava at " + __instance.transform.position.ToString("F0") + " - no heat damage (tamed, D-128)");
                }
                return false;
            }
        }

        // The hit that killed a troll - how big, by whom, and how full its health bar was - must be in the log.
        [HarmonyPatch(typeof(Character), "Damage")]
        internal static class HitLog
        {
            /// <summary>
            /// Runs after Character.Damage, so the health read here already includes this hit.
            /// </summary>
            internal static void Postfix(Character __instance, HitData hit)
            {
                if (hit == null || !IsTamedTroll(__instance))
                {
                    return;
                }
                Character attacker = hit.GetAttacker();
                float total = hit.GetTotalDamage();
                string info = "TamedTrollStats: " + __instance.name + " hit (" + hit.m_hitType + ") " + total.ToString("F1") + " damage by " +
                              (attacker != null ? attacker.name : "nothing") + ", health now " + __instance.GetHealth().ToString("F0") + " / " + __instance.GetMaxHealth().ToString("F0") +
                              " at " + __instance.transform.position.ToString("F1");
                // A death or a hit of at least a quarter of the maximum is a warning; for example,
                // with max 3000, a 750-damage hit warns.
                if (__instance.GetHealth() <= 0f || total >= __instance.GetMaxHealth() * 0.25f)
                {
                    ModLog.Warn(info + " (big hit / death)");
                }
                else
                {
                    ModLog.Verbose(info);
                }
                // A wild monster hitting its owner's troll is an attack - the troll counters.
                if (attacker != null && !attacker.IsPlayer() && !attacker.IsTamed() && !__instance.IsDead() &&
                    Player.m_localPlayer != null && TrollTaming.Owner(__instance) == Player.m_localPlayer.GetPlayerID())
                {
                    Tameable owned = __instance.GetComponent<Tameable>();
                    // The warning first - then the hit: the message arrives while the blow lands.
                    TrollDefend.UnderAttack(owned != null && !string.IsNullOrEmpty(owned.GetText()) ? owned.GetText() : __instance.name);
                    TrollCounter.OnHit(__instance, attacker);
                }
            }
        }

        [HarmonyPatch(typeof(Attack), "GetDamageModifier")]
        internal static class DamageFactor
        {
            /// <summary>
            /// Owner is read through AttackOwner; a null attack gives a null user, which
            /// IsTamedTroll rejects.
            /// </summary>
            internal static void Postfix(Attack __instance, ref float __result)
            {
                Humanoid user = __instance != null ? AttackOwner(__instance) : null;
                if (!IsTamedTroll(user))
                {
                    return;
                }
                float was = __result;
                // Example: a modifier of 1.0 with TamedDamageFactor 2 becomes 2.0.
                __result *= ModSettings.TamedDamageFactor.Value;
                if (_damageLogs < 6)
                {
                    _damageLogs++;
                    ModLog.Verbose("TamedTrollStats: " + TrollTaming.Tag(user) + " attack damage factor " + was + " -> " + __result);
                }
            }
        }

        // resistances: max up the pierce AND slash mods, harmless-to-resistant; Fire/Frost/Lightning/Poison/Spirit all Immune.
        // The other damage types stay as they are.
        [HarmonyPatch(typeof(Character), "GetDamageModifiers")]
        internal static class Resistances
        {
            /// <summary>
            /// Only pierce and slash go through Up; the elemental five are overwritten outright,
            /// and every other field keeps the value it came with.
            /// </summary>
            internal static void Postfix(Character __instance, ref HitData.DamageModifiers __result)
            {
                if (!IsTamedTroll(__instance))
                {
                    return;
                }
                HitData.DamageModifiers was = __result;
                __result.m_pierce = Up(was.m_pierce);
                __result.m_slash = Up(was.m_slash);
                __result.m_fire = HitData.DamageModifier.Immune;
                __result.m_frost = HitData.DamageModifier.Immune;
                __result.m_lightning = HitData.DamageModifier.Immune;
                __result.m_poison = HitData.DamageModifier.Immune;
                __result.m_spirit = HitData.DamageModifier.Immune;
                if (_modLogs < 3)
                {
                    _modLogs++;
                    ModLog.Verbose("TamedTrollStats: " + TrollTaming.Tag(__instance) + " resistances pierce " + was.m_pierce + "->" + __result.m_pierce +
                                      ", slash " + was.m_slash + "->" + __result.m_slash + ", fire " + was.m_fire + ", frost " + was.m_frost +
                                      ", lightning " + was.m_lightning + ", poison " + was.m_poison + ", spirit " + was.m_spirit + " -> all Immune");
                    // Logged together with the first few resistance lines, this confirms all five
                    // elemental types read Immune.
                    ModLog.Check("TamedTrollStats: " + TrollTaming.Tag(__instance) + " elemental types immune", Immune(__result), 5, 0, "type(s)");
                }
            }

            /// <summary>
            /// The enum passes through its int value into TamingRules.AtLeastResistant and is cast
            /// back.
            /// </summary>
            private static HitData.DamageModifier Up(HitData.DamageModifier m) => (HitData.DamageModifier)TamingRules.AtLeastResistant((int)m);
        }

        // a tamed troll is not staggered: its pushback is skipped.
        [HarmonyPatch(typeof(Character), "ApplyPushback", typeof(Vector3), typeof(float))]
        internal static class NoStagger
        {
            /// <summary>
            /// For a non-tamed character this returns true, so vanilla pushback runs unchanged.
            /// </summary>
            internal static bool Prefix(Character __instance, float damage, ref bool __result)
            {
                bool tamed = IsTamedTroll(__instance);
                if (!tamed)
                {
                    return !tamed;
                }
                // false = the pushback did NOT happen (no stagger).
                __result = !tamed;
                // For a tamed troll the original is skipped and the reported result is false, so
                // callers see no pushback.
                if (_staggerLogs < 6)
                {
                    _staggerLogs++;
                    ModLog.Verbose("TamedTrollStats: " + TrollTaming.Tag(__instance) + " ignored " + damage.ToString("F1") + " stagger damage (immune)");
                }
                return !tamed;
            }
        }
    }
}
