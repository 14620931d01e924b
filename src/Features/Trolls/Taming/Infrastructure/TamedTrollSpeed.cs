using HarmonyLib;
using KydlCore.Common;
using SteveTheTroll.Features.Hubs.Infrastructure;
using SteveTheTroll.Features.Trolls.Combat.Domain;
using SteveTheTroll.Features.Trolls.Taming.Domain;
using SteveTheTroll.Features.Trolls.Water.Infrastructure;
using SteveTheTroll.Configuration;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SteveTheTroll.Features.Trolls.Taming.Infrastructure
{
    // A tamed troll is slow: its jog, walk and run speeds - which its own movement and animator use - are cut by ModSettings.TamedSpeedFactor, on the ground AND swimming.
    // Its vanilla speeds are stored per troll; a troll that is no longer tamed gets them back.
    internal static class TamedTrollSpeed
    {
        private static float Factor => ModSettings.TamedSpeedFactor.Value;

        internal static bool SelfCheck() => EventCharacter != null && EventAnimator != null;

        private static float FactorOf(Character c) => HubSpeed.Factor(c, Factor);

        // from this many entries on, the entries of trolls that are no longer loaded are dropped.
        private const int PruneFromCount = 16;

        private sealed class Base
        {
            /// <summary>
            /// These are the vanilla values, captured the first time the troll is seen. Factor is
            /// the factor now applied and starts at 1.
            /// </summary>
            public float Speed, Walk, Run, Factor, Swim, SwimDepth, SwimAccel, SwimTurn;
            // true while it wades in shallow water.
            public bool Wading;
        }
        private static readonly AccessTools.FieldRef<CharacterAnimEvent, Character> EventCharacter =
            AccessTools.FieldRefAccess<CharacterAnimEvent, Character>("m_character");
        private static readonly AccessTools.FieldRef<CharacterAnimEvent, Animator> EventAnimator =
            AccessTools.FieldRefAccess<CharacterAnimEvent, Animator>("m_animator");
        /// <summary>
        /// Keyed by the GameObject instance ID, which only means something while that object is
        /// loaded.
        /// </summary>
        private static readonly Dictionary<int, Base> Bases = new Dictionary<int, Base>();

        private static float _nextLog, _nextSwimLog;

        // sets a troll's jog, walk and run speeds to its vanilla speeds times the factor; true when the run speed matches.
        internal static bool Movement(Character c, float factor)
        {
            if (c == null)
            {
                return false;
            }
            Base b = BaseOf(c);
            // Speeds are always rebuilt from the stored vanilla values, so a factor never
            // compounds. Example: run 7 at factor 0.5 gives 3.5, and a later 0.8 gives 5.6, not
            // 2.8.
            if (!Mathf.Approximately(b.Factor, factor))
            {
                c.m_speed = b.Speed * factor;
                c.m_walkSpeed = b.Walk * factor;
                c.m_runSpeed = b.Run * factor;
                ModLog.Info("TamedTrollSpeed: " + TrollTaming.Tag(c) + " speed x" + factor.ToString("0.00") +
                               " (was x" + b.Factor.ToString("0.00") + "): jog " + c.m_speed.ToString("F1") +
                               ", walk " + c.m_walkSpeed.ToString("F1") + ", run " + c.m_runSpeed.ToString("F1") + " m/s");
                b.Factor = factor;
                ModLog.Check("TamedTrollSpeed: " + TrollTaming.Tag(c) + " run speed", c.m_runSpeed, b.Run * factor, 0.001, "m/s");
            }
            // Also true when nothing had to change.
            return Mathf.Approximately(c.m_runSpeed, b.Run * factor);
        }

        // A troll wades in knee-deep water and swims when it gets deep; wading or swimming applies the wade factor.
        internal static float Wade(Character c, float tamedFactor)
        {
            Base b;
            // A troll with no entry has no wading state yet, so the tamed factor passes through
            // unchanged.
            if (c == null || !Bases.TryGetValue(c.gameObject.GetInstanceID(), out b))
            {
                return tamedFactor;
            }
            // Positive means the feet are below the surface.
            float depth = c.GetLiquidLevel() - c.transform.position.y;
            bool wading = BreakRules.Wading(b.Wading, depth, ModSettings.WadeDepth.Value, c.IsSwimming());
            // Logs only when the wading state flips.
            if (wading != b.Wading)
            {
                b.Wading = wading;
                ModLog.Info("TamedTrollSpeed: " + TrollTaming.Tag(c) + (wading ? " wades" : " out of deep water") +
                               " (water " + depth.ToString("F1") + " m, wade from " + ModSettings.WadeDepth.Value.ToString("F1") +
                               " m, swimming " + c.IsSwimming() + ") -> speed x" + BreakRules.MoveFactor(wading || c.IsSwimming(), tamedFactor, ModSettings.WadeFactor.Value).ToString("0.00"));
            }
            // Swimming applies the wade factor even when the wading flag is false.
            return BreakRules.MoveFactor(wading || c.IsSwimming(), tamedFactor, ModSettings.WadeFactor.Value);
        }

        // its swim speed: Valheim pulls it towards its follow target only at its walking speed, so swimming after a player whose boat is faster loses it.
        // Tamed, while it has a target, it swims at least as fast as that target goes.
        internal static float Swim(Character c, bool tamed)
        {
            if (c == null)
            {
                return 0f;
            }
            Base b;
            if (!tamed)
            {
                // A troll that was never tracked keeps its live swim values untouched.
                if (!Bases.TryGetValue(c.gameObject.GetInstanceID(), out b))
                {
                    return c.m_swimSpeed;
                }
                // The entry stays, so Free keeps calling this each update. Movement does nothing
                // further once the factor is back at 1.
                c.m_swimSpeed = b.Swim;
                c.m_swimDepth = b.SwimDepth;
                c.m_swimAcceleration = b.SwimAccel;
                c.m_swimTurnSpeed = b.SwimTurn;
                return c.m_swimSpeed;
            }
            // Tamed: an entry is created here if needed, so swim values are captured before any
            // change.
            b = BaseOf(c);
            // it keeps its vanilla swim depth.
            c.m_swimDepth = b.SwimDepth;
            MonsterAI ai = c.GetComponent<MonsterAI>();
            GameObject target = ai != null ? ai.GetFollowTarget() : null;
            Player tp = target != null ? target.GetComponent<Player>() : null;
            // With no player as follow target, both speed and distance stay 0.
            float targetSpeed = tp != null ? tp.GetVelocity().magnitude : 0f;
            float targetDist = tp != null ? Vector3.Distance(c.transform.position, tp.transform.position) : 0f;
            // The water keep - what it is closing in on is the RING around the player, not the player.
            if (tp != null && TrollWaterKeep.Keeps(c))
            {
                // With the water keep active, the distance counts to the ring around the player,
                // not to the player.
                targetDist = BreakRules.BehindRing(targetDist, ModSettings.WaterKeepDistance.Value);
            }
            float swim = BreakRules.SwimSpeed(b.Swim, b.Run, ModSettings.SwimRunFactor.Value, tp != null, targetSpeed, targetDist, ModSettings.SwimFollowAdvantage.Value);
            // Writes only on a real change. The value is recomputed every physics update from the
            // target's speed.
            if (!Mathf.Approximately(c.m_swimSpeed, swim))
            {
                c.m_swimSpeed = swim;
            }
            // Depth: at acceleration 0.02 it takes 50 s to get up to swim speed - it is dragged along like a log. Respond faster; Mathf.Max with the live value so option changes take effect without a restart.
            float accel = Mathf.Max(b.SwimAccel, ModSettings.SwimAcceleration.Value);
            if (!Mathf.Approximately(c.m_swimAcceleration, accel))
            {
                c.m_swimAcceleration = accel;
            }
            // the swim turn speed is the vanilla one times SwimTurnFactor.
            float turn = b.SwimTurn * ModSettings.SwimTurnFactor.Value;
            if (!Mathf.Approximately(c.m_swimTurnSpeed, turn))
            {
                c.m_swimTurnSpeed = turn;
            }
            if (Time.time >= _nextSwimLog)
            {
                _nextSwimLog = Time.time + 5f;
                ModLog.Verbose("TamedTrollSpeed: " + TrollTaming.Tag(c) + " swims at " + swim.ToString("F1") +
                               " m/s, real " + c.GetVelocity().magnitude.ToString("F1") + " m/s (vanilla swim " + b.Swim.ToString("F1") +
                               ", run " + b.Run.ToString("F1") + ", following " + (tp != null ? tp.GetPlayerName() + " at " + targetSpeed.ToString("F1") +
                               " m/s, " + targetDist.ToString("F1") + " m away" : "nobody") + "), acceleration " +
                               c.m_swimAcceleration.ToString("F2") + ", turn " + c.m_swimTurnSpeed.ToString("F0") + ", swim depth " + c.m_swimDepth.ToString("F1") + " m");
            }
            return c.m_swimSpeed;
        }

        private static Base BaseOf(Character c)
        {
            int id = c.gameObject.GetInstanceID();
            Base b;
            if (Bases.TryGetValue(id, out b))
            {
                return b;
            }
            // Pruning only happens when a new troll is added, so the scan cost is paid once per
            // new entry.
            Prune();
            b = new Base
            {
                Speed = c.m_speed,
                Walk = c.m_walkSpeed,
                Run = c.m_runSpeed,
                Factor = 1f,
                Swim = c.m_swimSpeed,
                SwimDepth = c.m_swimDepth,
                SwimAccel = c.m_swimAcceleration,
                SwimTurn = c.m_swimTurnSpeed
            };
            Bases[id] = b;
            ModLog.Verbose("TamedTrollSpeed: " + TrollTaming.Tag(c) + " vanilla speeds jog " + b.Speed.ToString() +
                           ", walk " + b.Walk.ToString() + ", run " + b.Run.ToString() + " m/s, swim " + b.Swim.ToString() +
                           " m/s, swim acceleration " + b.SwimAccel.ToString() + ", swim turn " + b.SwimTurn.ToString());
            return b;
        }

        // a troll that is gone for good never comes back on the same instance: its base entry would stay forever - enough of them turn this into a memory leak.
        private static int Prune()
        {
            // Below 16 entries nothing is scanned. Once 16 or more trolls stay loaded, every new
            // entry scans all characters.
            if (Bases.Count < PruneFromCount)
            {
                return 0;
            }
            HashSet<int> loaded = new HashSet<int>();
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c != null)
                {
                    loaded.Add(c.gameObject.GetInstanceID());
                }
            }
            // Ids are collected first because removing from Bases while enumerating its keys
            // throws.
            List<int> gone = new List<int>();
            foreach (int id in Bases.Keys)
            {
                if (!loaded.Contains(id))
                {
                    gone.Add(id);
                }
            }
            foreach (int id in gone)
            {
                Bases.Remove(id);
            }
            ModLog.Verbose("TamedTrollSpeed: " + gone.Count + " speed entr(ies) of trolls that are gone dropped, " + Bases.Count +
                           " kept (" + loaded.Count + " characters loaded)");
            return gone.Count;
        }

        // SwimUpdate sets the swim speeds before each physics update.
        // Free adds the same factor to the ANIMATION SPEED - or the troll glides without touching the ground.
        [HarmonyPatch(typeof(Character), "UpdateCharacterPhysics")]
        internal static class SwimUpdate
        {
            internal static void Prefix(Character __instance)
            {
                // Only tamed trolls are handled here. One that lost its tamed flag is restored by
                // Free.
                if (TamedTrollStats.IsTamedTroll(__instance))
                {
                    TamedTrollSpeed.Swim(__instance, true);
                }
            }
        }

        [HarmonyPatch(typeof(CharacterAnimEvent), "FixedUpdate")]
        internal static class Free
        {
            internal static void Postfix(CharacterAnimEvent __instance)
            {
                Character c = EventCharacter(__instance);
                if (c == null)
                {
                    return;
                }
                if (!TamedTrollStats.IsTamedTroll(c))
                {
                    // reset a troll that was tamed before and lost its flag.
                    if (TamedTrollSpeed.Bases.ContainsKey(c.gameObject.GetInstanceID()))
                    {
                        // Factor 1 rebuilds the vanilla jog, walk and run speeds from the stored
                        // values.
                        TamedTrollSpeed.Movement(c, 1f);
                        TamedTrollSpeed.Swim(c, false);
                    }
                    return;
                }
                // Wading slows it down - the wade factor goes into the movement speeds and its animation (below).
                float factor = TamedTrollSpeed.Wade(c, TamedTrollSpeed.FactorOf(c));
                TamedTrollSpeed.Movement(c, factor);
                Animator anim = EventAnimator(__instance);
                if (anim == null)
                {
                    return;
                }
                float was = anim.speed;
                // The animator is written only when the speed differs, so this runs cheaply every
                // fixed update.
                float now = TamingRules.FreeAnimSpeed(was, factor);
                if (!Mathf.Approximately(now, was))
                {
                    anim.speed = now;
                }
                if (Time.time >= _nextLog)
                {
                    _nextLog = Time.time + 5f;
                    ModLog.Verbose("TamedTrollSpeed: " + TrollTaming.Tag(c) + " animator speed " + was.ToString("F3") + " -> " + now.ToString("F3") +
                                   " (factor " + factor.ToString("F2") + ", real speed " + c.GetVelocity().magnitude.ToString("F1") + " m/s, attack " + c.InAttack() + ")");
                }
            }
        }

        // the attack clips are scaled down by the speed factor too.
        [HarmonyPatch(typeof(CharacterAnimEvent), "SetTrigger")]
        internal static class AttackClip
        {
            internal static void Postfix(CharacterAnimEvent __instance, float speedScale)
            {
                Character c = EventCharacter(__instance);
                // IsTamedTroll returns false on a null character, so no separate check is needed.
                if (!TamedTrollStats.IsTamedTroll(c))
                {
                    return;
                }
                Animator anim = EventAnimator(__instance);
                if (anim == null)
                {
                    return;
                }
                // The clip speed passed to SetTrigger is replaced by one that takes the troll's
                // speed factor into account.
                anim.speed = TamingRules.AttackAnimSpeed(speedScale, TamedTrollSpeed.FactorOf(c));
                ModLog.Verbose("TamedTrollSpeed: " + TrollTaming.Tag(c) + " attack clip speed " + speedScale.ToString("F2") + " -> " + anim.speed.ToString("F2"));
            }
        }
    }
}
