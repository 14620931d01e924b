namespace SteveTheTroll.Features.Trolls.Home.Infrastructure
{
    using SteveTheTroll.Configuration;
    using SteveTheTroll.Features.Trolls.Farming.Infrastructure;
    using SteveTheTroll.Features.Trolls.Home.Domain;
    using SteveTheTroll.Features.Trolls.Taming.Infrastructure;
    using System.Collections.Generic;
    using UnityEngine;

    internal static class TrollHold
    {
        private const float HoldGraceSeconds = 3.0f;

        // instance id → Time.time of the player's last look at that troll
        private static readonly Dictionary<int, float> LastLook = new Dictionary<int, float>();

        /// <summary>
        /// The hold state of a troll, as text; no side effects.
        /// </summary>
        internal static string Describe(Character c)
        {
            Player player = Player.m_localPlayer;
            if (player == null || c == null) return "no local player";
            float range = ModSettings.HoldNearPlayerRange.Value;
            float dist = Vector3.Distance(player.transform.position, c.transform.position);
            float lastLook;
            bool seen = LastLook.TryGetValue(c.GetInstanceID(), out lastLook);
            // Time.time - lastLook is only meaningful when seen is true; otherwise lastLook is 0
            // and the difference is the whole session time.
            bool hold = HomeRules.Holds(range, false, false, dist, seen, Time.time - lastLook, HoldGraceSeconds);
            return "hold " + (hold ? "ON" : "off") + " (player " + dist.ToString("F1") + " m away, range " + range.ToString("F1") + " m, looked " + (seen ? (Time.time - lastLook).ToString("F1") + " s ago" : "never") + ")";
        }

        /// <summary>
        /// True when this troll should stand still: the player is within HoldNearPlayerRange
        /// AND has been looking at this very troll recently (the hover hits it or one of its
        /// parts). Even in range, a troll nobody looks at keeps doing its job.
        /// </summary>
        internal static bool Holds(MonsterAI ai)
        {
            float range = ModSettings.HoldNearPlayerRange.Value;
            // A range of zero or less turns the look check off; a follow target or a target
            // creature also skips it. Only a negative range returns true here, so zero never
            // holds.
            if (range <= 0f || ai.GetFollowTarget() != null || ai.GetTargetCreature() != null) return range < 0f; // below zero: always holds
            Character c = ai.GetComponent<Character>();
            if (c == null || !c.IsTamed() || !TrollTaming.IsTroll(c)) return false;
            Player player = Player.m_localPlayer;
            if (player == null || Vector3.Distance(player.transform.position, c.transform.position) > range) return false;
            GameObject hover = player.GetHoverObject();
            int key = c.GetInstanceID();
            // Keeps the look table bounded; clearing it makes every troll count as never looked
            // at, so a held troll may walk off until looked at again.
            if (LastLook.Count > 200) LastLook.Clear();
            // IsChildOf is true for the troll's own transform too, so hovering the root or any
            // child part counts as a look.
            if (hover != null && hover.transform.IsChildOf(c.transform)) LastLook[key] = Time.time;
            float lastLook;
            bool seen = LastLook.TryGetValue(key, out lastLook);
            // seen && false is always false; a troll outside the grace window is never held.
            if (!HomeRules.Holds(range, false, false, Vector3.Distance(player.transform.position, c.transform.position), seen, Time.time - lastLook, HoldGraceSeconds)) return seen && false; // looked too long ago: may wander
            // Logs at most once every 10 s across all trolls, not per troll.
            if (Time.time >= _nextLog)
            {
                _nextLog = Time.time + 10f;
                KydlCore.Common.ModLog.Verbose("TrollHold: " + TrollTaming.Tag(c) + " stands still - " + player.GetPlayerName() + " looks at it, " + Vector3.Distance(player.transform.position, c.transform.position).ToString("F1") + " m away");
            }
            return true;
        }
        private static float _nextLog;
    }
}
