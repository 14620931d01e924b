using System;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;
using SteveTheTroll.Configuration;
using SteveTheTroll.Features.Trolls.Combat.Infrastructure;
using SteveTheTroll.Features.Trolls.Taming.Domain;

namespace SteveTheTroll.Features.Trolls.Taming.Infrastructure
{
    /// <summary>
    /// Makes a tamed mountain troll stronger: more health and damage, better resistances, no burning
    /// and no stagger. All are gated on <see cref="IsTamedTroll"/>.
    /// </summary>
    internal static class TamedTrollStats
    {
        /// <summary>
        /// Private field accessors and a delegate to the game's private max-health setup; SelfCheck
        /// reports whether they resolved.
        /// </summary>
        private static readonly AccessTools.FieldRef<Attack, Humanoid> AttackOwner =
            AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");
        private static readonly Action<Character> SetupMaxHealth =
            AccessTools.MethodDelegate<Action<Character>>(AccessTools.Method(typeof(Character), "SetupMaxHealth"));
        private static int _healthLogs;
        private static int _damageLogs;
        private static int _modLogs;
        private static int _staggerLogs;
        private static float _nextLavaLog;

        internal static bool SelfCheck()
        {
            return SetupMaxHealth != null && AttackOwner != null;
        }

        internal static bool IsTamedTroll(Character c)
        {
            // Checks the mod switch before the tame and troll checks, so turning the mod off
            // undoes every patch below at once.
            return c != null && ModSettings.On && c.IsTamed() && TrollTaming.IsTroll(c);
        }

        /// <summary>
        /// Recomputes a troll's max health, keeping its current health as a fraction of the old maximum,
        /// then logs the result and checks it against the expected range.
        /// </summary>
        internal static float Refresh(Character troll)
        {
            if (troll == null) return 0f;
            // Health is read as a fraction before the maximum changes. Example: 300 of 1000 is
            // 0.3, and with a new maximum of 2000 health becomes 600.
            float pct = troll.GetHealthPercentage();
            SetupMaxHealth(troll);
            float max = troll.GetMaxHealth();
            troll.SetHealth(max * pct);
            // The lower bound is the prefab health times level times factor, less 1 %, to allow
            // for float rounding.
            float expected = troll.m_health * troll.GetLevel() * ModSettings.TamedHealthFactor.Value * 0.99f;
            ModLog.Verbose("TamedTrollStats: " + TrollTaming.Tag(troll) + " max health " + max.ToString("F0") + " (prefab "
                + troll.m_health + ", level " + troll.GetLevel() + ", x" + ModSettings.TamedHealthFactor.Value.ToString()
                + "), health kept at " + (pct * 100f).ToString("F0") + " %");
            ModLog.CheckRange("TamedTrollStats: " + TrollTaming.Tag(troll) + " max health", max, expected, 1000000000.0, "hp");
            return max;
        }

        // How many of the elemental types (fire, frost, lightning, poison and spirit) the damage
        // modifiers set to Immune.
        internal static int Immune(HitData.DamageModifiers m)
        {
            int n = 0;
            HitData.DamageModifier[] r = { m.m_fire, m.m_frost, m.m_lightning, m.m_poison, m.m_spirit };
            foreach (HitData.DamageModifier x in r) if (x == HitData.DamageModifier.Immune) n++;
            return n;
        }

        /// <summary>
        /// Multiplies a tamed troll's base max health by the tamed health factor.
        /// </summary>
        [HarmonyPatch(typeof(Character), "GetMaxHealthBase")]
        internal static class MaxHealthBase
        {
            internal static void Postfix(Character __instance, ref float __result)
            {
                if (!IsTamedTroll(__instance)) return;
                float before = __result;
                __result = __result * ModSettings.TamedHealthFactor.Value;
                // Logging is limited to the first six calls in the session, across all trolls.
                if (_healthLogs < 6)
                {
                    _healthLogs++;
                    ModLog.Verbose("TamedTrollStats: " + TrollTaming.Tag(__instance) + " base health "
                        + before + " -> " + __result + " (x" + ModSettings.TamedHealthFactor.Value + ")");
                }
            }
        }

        /// <summary>
        /// A tamed troll takes no burning damage. While it stands in lava this is logged at most once
        /// every five seconds.
        /// </summary>
        [HarmonyPatch(typeof(Character), nameof(Character.UpdateBurning))]
        internal static class NoLava
        {
            internal static bool Prefix(Character __instance)
            {
                if (!IsTamedTroll(__instance)) return true;
                if (__instance.InLava() && Time.time >= _nextLavaLog)
                {
                    _nextLavaLog = Time.time + 5f;
                    ModLog.Verbose("TamedTrollStats: " + TrollTaming.Tag(__instance) + " in lava at "
                        + __instance.transform.position.ToString("F0") + " - no heat damage (tamed, D-128)");
                }
                // Skipping the game's method removes all burning for a tamed troll, not just lava
                // heat.
                return false;
            }
        }

        /// <summary>
        /// Logs every hit a tamed troll takes: attacker, type, damage, the health left and the position.
        /// Big hits and deaths are warnings. A hit by a hostile creature on the local player's troll is
        /// passed on to the defence and the counter-attack.
        /// </summary>
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        internal static class HitLog
        {
            internal static void Postfix(Character __instance, HitData hit)
            {
                if (hit == null || !IsTamedTroll(__instance)) return;
                Character attacker = hit.GetAttacker();
                float total = hit.GetTotalDamage();
                string line = "TamedTrollStats: " + __instance.name + " hit (" + hit.m_hitType + ") "
                    + total.ToString("F1") + " damage by " + (attacker != null ? attacker.name : "nothing")
                    + ", health now " + __instance.GetHealth().ToString("F0") + " / "
                    + __instance.GetMaxHealth().ToString("F0") + " at " + __instance.transform.position.ToString("F1");
                // A hit of at least a quarter of max health, or one that leaves the troll at 0
                // health, is logged as a warning.
                if (__instance.GetHealth() <= 0f || total >= __instance.GetMaxHealth() * 0.25f) ModLog.Warn(line + " (big hit / death)");
                else ModLog.Verbose(line);
                // A hostile creature hit the local player's own troll.
                if (attacker != null && !attacker.IsPlayer() && !attacker.IsTamed() && !__instance.IsDead()
                    && Player.m_localPlayer != null && TrollTaming.Owner(__instance) == Player.m_localPlayer.GetPlayerID())
                {
                    Tameable tame = __instance.GetComponent<Tameable>();
                    // The tame text is used when it is set, and the object name otherwise.
                    TrollDefend.UnderAttack(tame != null && !string.IsNullOrEmpty(tame.GetText()) ? tame.GetText() : __instance.name);
                    TrollCounter.OnHit(__instance, attacker);
                }
            }
        }

        /// <summary>
        /// Multiplies a tamed troll's attack damage by the tamed damage factor. Postfix on the vanilla
        /// damage modifiers.
        /// </summary>
        [HarmonyPatch(typeof(Attack), "ApplyDamageModifiers")]
        internal static class DamageFactor
        {
            internal static void Postfix(Attack __instance, ref float __result)
            {
                Humanoid owner = __instance != null ? AttackOwner(__instance) : null;
                if (!IsTamedTroll(owner)) return;
                float before = __result;
                __result = __result * ModSettings.TamedDamageFactor.Value;
                if (_damageLogs < 6)
                {
                    _damageLogs++;
                    ModLog.Verbose("TamedTrollStats: " + TrollTaming.Tag(owner) + " attack damage factor " + before + " -> " + __result);
                }
            }
        }

        /// <summary>
        /// Raises a tamed troll's pierce and slash modifiers to at least Resistant and makes it immune to
        /// fire, frost, lightning, poison and spirit damage.
        /// </summary>
        [HarmonyPatch(typeof(Character), nameof(Character.GetDamageModifiers))]
        internal static class Resistances
        {
            internal static void Postfix(Character __instance, ref HitData.DamageModifiers __result)
            {
                if (!IsTamedTroll(__instance)) return;
                HitData.DamageModifiers before = __result;
                // The modifiers are taken from the copy made before these writes, so the log shows
                // the old values next to the new ones.
                __result.m_pierce = Up(before.m_pierce);
                __result.m_slash = Up(before.m_slash);
                __result.m_fire = HitData.DamageModifier.Immune;
                __result.m_frost = HitData.DamageModifier.Immune;
                __result.m_lightning = HitData.DamageModifier.Immune;
                __result.m_poison = HitData.DamageModifier.Immune;
                __result.m_spirit = HitData.DamageModifier.Immune;
                if (_modLogs < 3)
                {
                    _modLogs++;
                    ModLog.Verbose("TamedTrollStats: " + TrollTaming.Tag(__instance) + " resistances pierce "
                        + before.m_pierce + "->" + __result.m_pierce + ", slash " + before.m_slash + "->" + __result.m_slash
                        + ", fire " + before.m_fire + ", frost " + before.m_frost + ", lightning " + before.m_lightning
                        + ", poison " + before.m_poison + ", spirit " + before.m_spirit + " -> all Immune");
                    // Expects exactly five immune elemental types after the overrides.
                    ModLog.Check("TamedTrollStats: " + TrollTaming.Tag(__instance) + " elemental types immune", Immune(__result), 5.0, 0.0, "type(s)");
                }
            }

            // Raises a damage modifier to at least Resistant.
            private static HitData.DamageModifier Up(HitData.DamageModifier m)
            {
                return (HitData.DamageModifier)TamingRules.AtLeastResistant((int)m);
            }
        }

        /// <summary>
        /// A tamed troll cannot be staggered.
        /// </summary>
        [HarmonyPatch(typeof(Character), nameof(Character.ApplyStagger))]
        internal static class NoStagger
        {
            internal static bool Prefix(Character __instance, float damage, ref bool __result)
            {
                bool c = IsTamedTroll(__instance);
                // Other characters run the vanilla stagger, since the method returns true for
                // them.
                if (!c) return !c;
                // A tamed troll gets false as the result and the original method is skipped, so no
                // stagger is applied.
                __result = !c;
                if (_staggerLogs < 6)
                {
                    _staggerLogs++;
                    ModLog.Verbose("TamedTrollStats: " + TrollTaming.Tag(__instance) + " ignored "
                        + damage.ToString("F1") + " stagger damage (immune)");
                }
                return !c;
            }
        }
    }
}
