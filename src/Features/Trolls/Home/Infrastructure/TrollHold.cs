using System.Collections.Generic;
using KydlCore.Common;
using SteveTheTroll.Configuration;
using SteveTheTroll.Features.Trolls.Home.Domain;
using SteveTheTroll.Features.Trolls.Taming.Infrastructure;
using UnityEngine;

namespace SteveTheTroll.Features.Trolls.Home.Infrastructure
{
    // A tamed, free troll stands still while the local player, within the hold range, looks
    // at it - and for a short grace after the look ends, so brief glances away don't set it
    // moving again.
    internal static class TrollHold
    {
        // When the local player last looked at each troll, by instance id.
        private static readonly Dictionary<int, float> LastLook = new Dictionary<int, float>();

        /// <summary>
        /// A look within this many seconds still holds the troll.
        /// </summary>
        private const float HoldGraceSeconds = 3.0f;

        private static float _nextLog;

        // What the hold would decide for this troll; no state touched.
        internal static string Describe(Character c)
        {
            // Reads LastLook but never writes it, so it reports the state the last Holds call
            // left.
            Player player = Player.m_localPlayer;
            if (player == null || c == null)
                return "no local player";
            float range = ModSettings.HoldNearPlayerRange.Value;
            float distance = Vector3.Distance(player.transform.position, c.transform.position);
            float looked;
            // With no entry, looked stays 0. seen = false is passed along so the rule can ignore
            // that elapsed time.
            bool seen = LastLook.TryGetValue(c.GetInstanceID(), out looked);
            bool holds = HomeRules.Holds(range, false, false, distance, seen, Time.time - looked,
                                         HoldGraceSeconds);
            return "hold " + (holds ? "ON" : "off") + " (player " + distance.ToString("F1")
                   + " m away, range " + range.ToString("F1") + " m, looked "
                   + (seen ? (Time.time - looked).ToString("F1") + " s ago" : "never") + ")";
        }

        internal static bool IsHolding(Character c)
        {
            // Same test as Holds, but it records no look and skips the tame, follow and target
            // checks.
            Player player = Player.m_localPlayer;
            if (player == null || c == null)
                return false;
            float looked;
            bool seen = LastLook.TryGetValue(c.GetInstanceID(), out looked);
            return HomeRules.Holds(ModSettings.HoldNearPlayerRange.Value, false, false,
                                   Vector3.Distance(player.transform.position, c.transform.position),
                                   seen, Time.time - looked, HoldGraceSeconds);
        }

        internal static bool Holds(MonsterAI ai)
        {
            float range = ModSettings.HoldNearPlayerRange.Value;
            // A follow target or a target creature takes precedence over holding.
            if (range <= 0f || ai.GetFollowTarget() != null || ai.GetTargetCreature() != null)
                return range < 0f;
            Character c = ai.GetComponent<Character>();
            if (c == null || !c.IsTamed() || !TrollTaming.IsTroll(c))
                return false;
            Player player = Player.m_localPlayer;
            // Out of range, nothing is recorded, so a look from afar never starts the grace.
            if (player == null || Vector3.Distance(player.transform.position, c.transform.position) > range)
                return false;
            // The player's hover object counts as a look when it is any part of the troll.
            GameObject hover = player.GetHoverObject();
            int id = c.GetInstanceID();
            // Clearing everything past 200 entries bounds memory. A troll being looked at then
            // loses its grace at most once.
            if (LastLook.Count > 200)
                LastLook.Clear();   // stale entries are ignored by the time test anyway
            // IsChildOf is also true for the troll's own transform, so hovering the root counts as
            // well as any child.
            if (hover != null && hover.transform.IsChildOf(c.transform))
                LastLook[id] = Time.time;
            float looked;
            bool seen = LastLook.TryGetValue(id, out looked);
            if (!HomeRules.Holds(range, false, false,
                                 Vector3.Distance(player.transform.position, c.transform.position),
                                 seen, Time.time - looked, HoldGraceSeconds))
                return false;
            // At most one line every 10 s across all trolls.
            if (Time.time >= _nextLog)
            {
                _nextLog = Time.time + 10.0f;
                ModLog.Verbose("TrollHold: " + TrollTaming.Tag(c)
                               + " stands still - " + player.GetPlayerName() + " looks at it, "
                               + Vector3.Distance(player.transform.position, c.transform.position).ToString("F1") + " m away");
            }
            return true;
        }
    }
}
