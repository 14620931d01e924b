/*
 * While a tamed troll is in water and WaterKeepDistance is above zero, its move towards a player
 * is taken over. Within the ring band it stops, and otherwise it is steered to the point on the
 * ring at the given distance around the player, on the troll's side. TamedTrollSpeed.Swim uses
 * Keeps too, measuring its distance to the ring rather than to the player. A separate patch blocks
 * damage that a tamed troll's hits would do to any part of a ship.
 */
using HarmonyLib;
using KydlCore.Common;
using SteveTheTroll.Features.Trolls.Combat.Domain;
using SteveTheTroll.Features.Trolls.Taming.Domain;
using SteveTheTroll.Features.Trolls.Taming.Infrastructure;
using SteveTheTroll.Configuration;
using System;
using UnityEngine;

namespace SteveTheTroll.Features.Trolls.Water.Infrastructure
{
    // A tamed troll stays away from water and keeps its distance in water.
    internal static class TrollWaterKeep
    {
        private static float _nextLog;
        private static float _nextShipLog;

        /// <summary>
        /// True once the shared movement delegate resolved; without it KeepAway always falls back
        /// to vanilla.
        /// </summary>
        internal static bool SelfCheck() => MoveTo != null;

        /// <summary>
        /// A zero or negative keep distance turns the whole ring behaviour off.
        /// </summary>
        internal static bool Keeps(Character c) => c != null && ModSettings.On
            && ModSettings.WaterKeepDistance.Value > 0f
            && TamedTrollStats.IsTamedTroll(c)
            && BreakRules.InWater(c.GetLiquidLevel() - c.transform.position.y, c.IsSwimming());

        // a point on the ring around the player, on the side towards the troll.
        internal static Vector3 RingPoint(Vector3 troll, Vector3 player, float keep)
        {
            Vector3 away = troll - player;
            // Height is dropped so the ring is flat and the direction does not tilt when the troll
            // floats below the player.
            away.y = 0f;
            // Under 0.1 m apart, there is no usable direction, so forward is taken.
            if (away.sqrMagnitude < 0.01f)
            {
                away = Vector3.forward;
            }
            // Example: troll at (10, y, 0), player at the origin and keep 6 gives (6, y, 0).
            Vector3 pt = player + away.normalized * keep;
            pt.y = troll.y;
            return pt;
        }

        private static readonly Func<BaseAI, float, Vector3, float, bool, bool> MoveTo =
            Movement.Infrastructure.ValheimTrollMovement.MoveToFn;

        /// <summary>
        /// The log also writes immediately whenever the state changes, besides every 5 s.
        /// </summary>
        private static string _lastState = "";

        // the follow mode would steer the troll STRAIGHT AT the player anyway, unless the ring steering comes first.
        [HarmonyPatch(typeof(BaseAI), "MoveAndAvoid")]
        internal static class KeepAway
        {
            internal static bool Prefix(BaseAI __instance, GameObject go, float dt)
            {
                // Only moves towards a player are taken over; other targets and a missing delegate
                // use vanilla MoveAndAvoid.
                if (go == null || MoveTo == null || go.GetComponent<Player>() == null)
                {
                    return true;
                }

                Character troll = __instance.GetComponent<Character>();
                if (!Keeps(troll))
                {
                    return true;
                }

                float keep = ModSettings.WaterKeepDistance.Value;
                Vector3 v = troll.transform.position - go.transform.position;
                v.y = 0f;
                float d = v.magnitude;
                string state;
                if (BreakRules.HoldsRing(d, keep))
                {
                    __instance.StopMoving();
                    state = "holds";
                }
                else
                {
                    MoveTo(__instance, dt, RingPoint(troll.transform.position, go.transform.position, keep), 0.5f, true);
                    // Closer than the ring means backing off; farther means following to it.
                    state = d < keep ? "backs off" : "follows to";
                }
                if (state != _lastState || Time.time >= _nextLog)
                {
                    _lastState = state;
                    _nextLog = Time.time + 5f;
                    ModLog.Verbose("TrollWaterKeep: " + TrollTaming.Tag(troll) + " in water (swimming " + troll.IsSwimming() +
                                   ") " + state + " the " + keep.ToString("0") + " m ring around " +
                                   go.GetComponent<Player>().GetPlayerName() + " (now " + d.ToString("F1") + " m)");
                }
                // False skips vanilla MoveAndAvoid, which would otherwise steer straight at the
                // player.
                return false;
            }
        }

        // a troll boarding a ship sails it; a troll only swims. Its hits must not count as ship damage.
        [HarmonyPatch(typeof(WearNTear), "ApplyDamage")]
        internal static class NoShipDamage
        {
            internal static bool Prefix(WearNTear __instance, HitData hit)
            {
                if (hit == null || __instance == null || !ModSettings.On)
                {
                    return true;
                }
                Character attacker = hit.GetAttacker();
                // Only hits by a tamed troll on a piece with a Ship above it are blocked; all
                // other wear-and-tear damage runs as normal.
                if (attacker == null || !TamedTrollStats.IsTamedTroll(attacker) || __instance.GetComponentInParent<Ship>() == null)
                {
                    return true;
                }
                if (Time.time >= _nextShipLog)
                {
                    _nextShipLog = Time.time + 3f;
                    ModLog.Info("TrollWaterKeep: " + attacker.name + " hit the ship " +
                                __instance.GetComponentInParent<Ship>().name + " (" + __instance.name + ") - no damage (D-131)");
                }
                // Skipping ApplyDamage leaves the ship piece's health unchanged.
                return false;
            }
        }
    }
}
