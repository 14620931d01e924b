using System.Collections.Generic;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;
using SteveTheTroll.Configuration;
using SteveTheTroll.Features.Hubs.Infrastructure;
using SteveTheTroll.Features.Trolls.Combat.Domain;
using SteveTheTroll.Features.Trolls.Taming.Domain;
using SteveTheTroll.Features.Trolls.Water.Infrastructure;

namespace SteveTheTroll.Features.Trolls.Taming.Infrastructure
{
    /// <summary>
    /// Scales a tamed troll's movement, swimming and animation speed, and gives a troll that is no
    /// longer tamed its vanilla values back.
    /// </summary>
    internal static class TamedTrollSpeed
    {
        /// <summary>
        /// Field accessors into the animation event's private character and animator; SelfCheck
        /// reports whether both resolved, so a renamed game field shows up there instead of as a
        /// null call later.
        /// </summary>
        private static readonly AccessTools.FieldRef<CharacterAnimEvent, Character> EventCharacter =
            AccessTools.FieldRefAccess<CharacterAnimEvent, Character>("m_character");
        private static readonly AccessTools.FieldRef<CharacterAnimEvent, Animator> EventAnimator =
            AccessTools.FieldRefAccess<CharacterAnimEvent, Animator>("m_animator");
        /// <summary>
        /// Vanilla speeds per troll, keyed by the game object's instance id. An entry also marks a
        /// troll whose speeds were changed, which is how an untamed troll is found and restored.
        /// </summary>
        private static readonly Dictionary<int, Base> Bases = new Dictionary<int, Base>();
        private static float _nextLog;
        private static float _nextSwimLog;

        /// <summary>
        /// Read on every call, so a changed setting applies on the next update.
        /// </summary>
        private static float Factor => ModSettings.TamedSpeedFactor.Value;

        internal static bool SelfCheck()
        {
            return EventCharacter != null && EventAnimator != null;
        }

        // The tamed speed factor as the hub speed adjusts it for this troll.
        private static float FactorOf(Character c)
        {
            return HubSpeed.Factor(c, Factor);
        }

        /// <summary>The vanilla speeds of one character, and the factor the live ones carry.</summary>
        private sealed class Base
        {
            public float Speed;
            public float Walk;
            public float Run;
            public float Factor;
            /// <summary>Whether the troll is currently wading in deep water.</summary>
            public bool Wading;
            public float Swim;
            public float SwimDepth;
            public float SwimAccel;
            public float SwimTurn;
        }

        /// <summary>Captures the vanilla movement speeds once, the first time the troll moves.</summary>
        private static Base BaseOf(Character c)
        {
            // The first call for a troll records whatever speeds it has at that moment, so this
            // must run before any scaling; later calls return the stored values and never re-read
            // them.
            int id = c.gameObject.GetInstanceID();
            if (Bases.TryGetValue(id, out Base b)) return b;
            b = new Base
            {
                Speed = c.m_speed, Walk = c.m_walkSpeed, Run = c.m_runSpeed, Factor = 1f,
                Swim = c.m_swimSpeed, SwimDepth = c.m_swimDepth, SwimAccel = c.m_swimAcceleration, SwimTurn = c.m_swimTurnSpeed,
            };
            Bases[id] = b;
            ModLog.Verbose("TamedTrollSpeed: " + TrollTaming.Tag(c) + " vanilla speeds jog " + b.Speed
                + ", walk " + b.Walk + ", run " + b.Run + " m/s, swim " + b.Swim + " m/s, swim acceleration " + b.SwimAccel + ", swim turn " + b.SwimTurn);
            return b;
        }

        /// <summary>
        /// Sets the troll's jog, walk and run speeds to its own vanilla speeds times the factor; a factor
        /// of 1 puts it back to its own speeds. Every change is logged and checked. Returns whether the
        /// run speed matches the factor.
        /// </summary>
        internal static bool Movement(Character c, float factor)
        {
            if (c == null) return false;
            Base b = BaseOf(c);
            // Speeds are always set from the stored vanilla values, never from the live ones, so
            // repeated calls do not compound. Example: vanilla run 6 at factor 1.5 gives 9, and a
            // later factor 1 gives 6 again.
            if (!Mathf.Approximately(b.Factor, factor))
            {
                c.m_speed = b.Speed * factor;
                c.m_walkSpeed = b.Walk * factor;
                c.m_runSpeed = b.Run * factor;
                ModLog.Info("TamedTrollSpeed: " + TrollTaming.Tag(c) + " speed x" + factor.ToString("0.00")
                    + " (was x" + b.Factor.ToString("0.00") + "): jog " + c.m_speed.ToString("F1") + ", walk " + c.m_walkSpeed.ToString("F1")
                    + ", run " + c.m_runSpeed.ToString("F1") + " m/s");
                // The applied factor is stored after the write, so the next call with the same
                // factor does nothing.
                b.Factor = factor;
                ModLog.Check("TamedTrollSpeed: " + TrollTaming.Tag(c) + " run speed", c.m_runSpeed, b.Run * factor, 0.001, "m/s");
            }
            // Checked every call, so a change made elsewhere to the run speed makes this return
            // false even when the factor is unchanged.
            return Mathf.Approximately(c.m_runSpeed, b.Run * factor);
        }

        // The tamed factor with deep water taken into account: while the troll wades or
        // swims the wade factor applies. Entering and leaving deep water is logged.
        internal static float Wade(Character c, float tamedFactor)
        {
            // A troll with no stored speeds has never been scaled and has no wading state yet, so
            // the tamed factor passes through unchanged.
            if (c == null || !Bases.TryGetValue(c.gameObject.GetInstanceID(), out Base b)) return tamedFactor;
            // Depth of water above the troll's position; it is negative on dry ground.
            float depth = c.GetLiquidLevel() - c.transform.position.y;
            // The previous wading state is passed in so the rule can decide from it as well as
            // from the current depth.
            bool wading = BreakRules.Wading(b.Wading, depth, ModSettings.WadeDepth.Value, c.IsSwimming());
            if (wading != b.Wading)
            {
                b.Wading = wading;
                ModLog.Info("TamedTrollSpeed: " + TrollTaming.Tag(c) + (wading ? " wades" : " out of deep water")
                    + " (water " + depth.ToString("F1") + " m, wade from " + ModSettings.WadeDepth.Value.ToString("F1")
                    + " m, swimming " + c.IsSwimming() + ") -> speed x" + BreakRules.MoveFactor(wading || c.IsSwimming(), tamedFactor, ModSettings.WadeFactor.Value).ToString("0.00"));
            }
            return BreakRules.MoveFactor(wading || c.IsSwimming(), tamedFactor, ModSettings.WadeFactor.Value);
        }

        /// <summary>
        /// Restores the vanilla swim speed, depth, acceleration and turn speed when the troll is not tamed.
        /// A tamed troll keeps its vanilla swim depth, swims at a speed set from its vanilla swim and run
        /// speeds and the player it follows, accelerates at least at the configured rate and turns at its
        /// vanilla turn speed times the configured factor.
        /// </summary>
        internal static float Swim(Character c, bool tamed)
        {
            if (c == null) return 0f;
            if (!tamed)
            {
                // Nothing was recorded, so there is nothing to restore; the current swim speed is
                // left as it is.
                if (!Bases.TryGetValue(c.gameObject.GetInstanceID(), out Base w)) return c.m_swimSpeed;
                c.m_swimSpeed = w.Swim;
                c.m_swimDepth = w.SwimDepth;
                c.m_swimAcceleration = w.SwimAccel;
                c.m_swimTurnSpeed = w.SwimTurn;
                return c.m_swimSpeed;
            }
            Base b = BaseOf(c);
            // Swim depth is reset to vanilla on every tamed update, so any other change to it
            // lasts only until the next swim update.
            c.m_swimDepth = b.SwimDepth;
            MonsterAI ai = c.GetComponent<MonsterAI>();
            GameObject t = ai != null ? ai.GetFollowTarget() : null;
            Player p = t != null ? t.GetComponent<Player>() : null;
            float ps = p != null ? p.GetVelocity().magnitude : 0f;
            float d = p != null ? Vector3.Distance(c.transform.position, p.transform.position) : 0f;
            // While the water-keep behaviour holds the troll back, the distance is measured past
            // the keep ring, so the troll does not speed up to close a gap it is meant to keep.
            if (p != null && TrollWaterKeep.Keeps(c)) d = BreakRules.BehindRing(d, ModSettings.WaterKeepDistance.Value);
            float s = BreakRules.SwimSpeed(b.Swim, b.Run, ModSettings.SwimRunFactor.Value, p != null, ps, d, ModSettings.SwimFollowAdvantage.Value);
            if (!Mathf.Approximately(c.m_swimSpeed, s)) c.m_swimSpeed = s;
            // The configured acceleration only raises the vanilla one; it never lowers it.
            float accel = Mathf.Max(b.SwimAccel, ModSettings.SwimAcceleration.Value);
            if (!Mathf.Approximately(c.m_swimAcceleration, accel)) c.m_swimAcceleration = accel;
            float turn = b.SwimTurn * ModSettings.SwimTurnFactor.Value;
            if (!Mathf.Approximately(c.m_swimTurnSpeed, turn)) c.m_swimTurnSpeed = turn;
            // The swim log and the animator log each have their own shared timer, so across all
            // trolls each logs at most once every five seconds.
            if (Time.time >= _nextSwimLog)
            {
                _nextSwimLog = Time.time + 5f;
                ModLog.Verbose("TamedTrollSpeed: " + TrollTaming.Tag(c) + " swims at " + s.ToString("F1") + " m/s, real "
                    + c.GetVelocity().magnitude.ToString("F1") + " m/s (vanilla swim " + b.Swim.ToString("F1") + ", run " + b.Run.ToString("F1") + ", following "
                    + (p != null ? p.GetPlayerName() + " at " + ps.ToString("F1") + " m/s, " + d.ToString("F1") + " m away" : "nobody")
                    + "), acceleration " + c.m_swimAcceleration.ToString("F2") + ", turn " + c.m_swimTurnSpeed.ToString("F0")
                    + ", swim depth " + c.m_swimDepth.ToString("F1") + " m");
            }
            return c.m_swimSpeed;
        }

        /// <summary>
        /// Sets the tamed troll's swim values before each swim update.
        /// </summary>
        [HarmonyPatch(typeof(Character), nameof(Character.UpdateSwiming))]
        internal static class SwimUpdate
        {
            internal static void Prefix(Character __instance)
            {
                // Runs before the game's swim update, so that update already uses the tamed swim
                // values.
                if (TamedTrollStats.IsTamedTroll(__instance)) Swim(__instance, true);
            }
        }

        /// <summary>
        /// Applies the movement factor to a tamed troll and scales its animator speed to match. A troll
        /// that is no longer tamed gets its vanilla speeds back.
        /// </summary>
        [HarmonyPatch(typeof(CharacterAnimEvent), nameof(CharacterAnimEvent.FixedUpdate))]
        internal static class Free
        {
            internal static void Postfix(CharacterAnimEvent __instance)
            {
                Character c = EventCharacter(__instance);
                if (c == null) return;
                if (!TamedTrollStats.IsTamedTroll(c))
                {
                    // A troll that lost its tame status gets its factor 1 speeds and vanilla swim
                    // values back. Its stored entry is kept, so this runs on every fixed update
                    // and only writes when a value differs.
                    if (Bases.ContainsKey(c.gameObject.GetInstanceID())) { Movement(c, 1f); Swim(c, false); }
                    return;
                }
                // The hub adjustment is applied first, then the wading rule, so wading acts on the
                // hub-adjusted factor.
                float factor = Wade(c, FactorOf(c));
                Movement(c, factor);
                Animator an = EventAnimator(__instance);
                if (an == null) return;
                float fixedSpeed = an.speed;
                // Derived from the animator's current speed, so it depends on whatever the game
                // set before this postfix ran.
                float speed = TamingRules.FreeAnimSpeed(fixedSpeed, factor);
                // Written only when the value changes, to avoid touching the animator every fixed
                // update.
                if (!Mathf.Approximately(speed, fixedSpeed)) an.speed = speed;
                if (Time.time >= _nextLog)
                {
                    _nextLog = Time.time + 5f;
                    ModLog.Verbose("TamedTrollSpeed: " + TrollTaming.Tag(c) + " animator speed " + fixedSpeed.ToString("F3") + " -> " + speed.ToString("F3") + " (factor "
                        + factor.ToString("F2") + ", real speed " + c.GetVelocity().magnitude.ToString("F1") + " m/s, attack " + c.InAttack() + ")");
                }
            }
        }

        /// <summary>
        /// Scales a tamed troll's attack clip speed by its factor on top of the attack's own speed scale.
        /// </summary>
        [HarmonyPatch(typeof(CharacterAnimEvent), nameof(CharacterAnimEvent.SetTrigger), typeof(string), typeof(float))]
        internal static class AttackClip
        {
            internal static void Postfix(CharacterAnimEvent __instance, float speedScale)
            {
                Character c = EventCharacter(__instance);
                if (!TamedTrollStats.IsTamedTroll(c)) return;
                Animator animator = EventAnimator(__instance);
                if (animator == null) return;
                // Replaces the speed that the vanilla trigger set from the speed scale, so the
                // attack clip follows the troll's factor.
                animator.speed = TamingRules.AttackAnimSpeed(speedScale, FactorOf(c));
                ModLog.Verbose("TamedTrollSpeed: " + TrollTaming.Tag(c) + " attack clip speed " + speedScale.ToString("F2") + " -> " + animator.speed.ToString("F2"));
            }
        }
    }
}
