using UnityEngine;

namespace SteveTheTroll.Features.Trolls.Movement.Domain
{
    // Which blockers a troll may walk through, and how the feelers around it are scored.
    // Small greenery and tree logs are pushed through; pieces, creatures, rocks and
    // anything not destructible block.
    internal static class PathRules
    {
        // How far ahead a feeler checks.
        internal const float FeelerLength = 10f;
        // Less free ground ⇒ a dead end - choose a feeler that reaches further.
        internal const float MinUsefulRun = 3f;
        // A spot where the troll got stuck - avoid going there again, for a while.
        internal const float BadSpotRadius = 4f;
        internal const float BadSpotPenalty = 6f;
        internal const float BadSpotSeconds = 120f;
        internal const int MaxBadSpots = 64;

        // The feeler angles checked, in degrees off the straight way ahead. Both sides, so
        // the troll can turn either way round an obstacle.
        internal static readonly float[] FeelerAngles =
            { 0f, -20f, 20f, -40f, 40f, -60f, 60f, -90f, 90f };

        // Small things a troll simply walks through.
        private static readonly string[] SmallWords =
            { "small", "bush", "sapling", "shrub", "stub", "log", "branch", "fern", "vines" };

        // Is this thing a bit of world greenery, not a wall?
        internal static bool PushThrough(string prefab, bool destructible, bool isPiece, bool isCreature, bool isRock, bool isTreeLog)
        {
            // The blocker checks come before the log shortcut, so a log that is also a piece,
            // creature or rock still blocks. A null or empty prefab blocks too.
            if (!destructible || isPiece || isCreature || isRock || string.IsNullOrEmpty(prefab))
                return false;
            if (isTreeLog)
                return true;

            // The match is a case-insensitive substring test, so any prefab name containing one of
            // the words passes.
            string p = prefab.ToLowerInvariant();
            foreach (string word in SmallWords)
                if (p.Contains(word))
                    return true;
            return false;
        }

        // Score a feeler: the free run ahead (capped), weighted toward pointing straight
        // ahead, minus a bad spot.
        internal static float FeelerScore(float freeMetres, float angleDegrees, bool passesBadSpot)
        {
            // A negative distance counts as 0 and anything past 10 m counts as 10, so free ground
            // beyond the feeler ranks no higher.
            float run = Mathf.Min(Mathf.Max(freeMetres, 0f), FeelerLength);
            // A run under 3 m gets MinValue, so it loses to any scored feeler, even one with a
            // bad-spot penalty.
            if (run < MinUsefulRun)
                return float.MinValue;
            double c = System.Math.Cos(angleDegrees * System.Math.PI / 180d);
            // Cos is floored at 0.15 so sideways feelers stay in play: a 10 m run scores 10 at 0°,
            // about 7.7 at 40°, 5 at 60° and 1.5 at 90°. A bad spot's 6 can push a score below
            // zero.
            return (float)(run * System.Math.Max(c, 0.15))
                   - (passesBadSpot ? BadSpotPenalty : 0f);
        }

        // A bad spot counts only for a while after it was recorded.
        internal static bool StillBad(float recordedAt, float now) =>
            now - recordedAt < BadSpotSeconds;
    }
}
