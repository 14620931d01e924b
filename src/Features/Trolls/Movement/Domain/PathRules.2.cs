/*
 * Holds the fixed numbers and rules TrollPath uses to steer trolls: which obstacles may be pushed
 * through, how a feeler heading is scored, and how long a stuck spot is remembered.
 */
using System;

namespace SteveTheTroll.Features.Trolls.Movement.Domain
{
    internal static class PathRules
    {
        /// <summary>
        /// Angles in degrees around the goal direction, straight ahead first and then widening
        /// pairs. TrollPath keeps a new best only on a strictly higher score, so on a tie the
        /// heading nearer the goal wins.
        /// </summary>
        internal static readonly float[] FeelerAngles =
        {
            0f, -20f, 20f, -40f, 40f, -60f, 60f, -90f, 90f
        };

        internal const float FeelerLength = 10f;
        internal const float MinUsefulRun = 3f;
        internal const float BadSpotRadius = 4f;
        internal const float BadSpotPenalty = 6f;
        internal const float BadSpotSeconds = 120f;
        internal const int MaxBadSpots = 64;

        private static readonly string[] SmallWords = {
            "small", "bush", "sapling", "shrub", "stub", "log", "branch", "fern", "vines"
        };

        /// <summary>
        /// A tree log always qualifies. Otherwise a case-insensitive substring match decides, so a
        /// prefab named Bush01 qualifies.
        /// </summary>
        internal static bool PushThrough(string prefab, bool destructible, bool isPiece,
            bool isCreature, bool isRock, bool isTreeLog)
        {
            if (!destructible || isPiece || isCreature || isRock
                || string.IsNullOrEmpty(prefab))
                return false;

            if (isTreeLog)
                return true;

            string lower = prefab.ToLowerInvariant();
            foreach (string word in SmallWords)
            {
                if (lower.Contains(word))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Free length is clamped to 0–10 m, and anything under 3 m returns float.MinValue, which
        /// never beats TrollPath's starting best. Example: 10 m free scores 10 at 0°, 5 at 60°, and
        /// 1.5 at 90° through the 0.15 floor; passing a bad spot subtracts 6.
        /// </summary>
        internal static float FeelerScore(float freeMetres, float angleDegrees,
            bool passesBadSpot)
        {
            float free = Math.Min(Math.Max(freeMetres, 0f), FeelerLength);
            if (free < MinUsefulRun)
                return float.MinValue;

            double alignment = Math.Cos(angleDegrees * Math.PI / 180.0);
            double weighted = free * Math.Max(alignment, 0.15);
            return (float)weighted - (passesBadSpot ? BadSpotPenalty : 0f);
        }

        internal static bool StillBad(float recordedAt, float now)
        {
            return now - recordedAt < BadSpotSeconds;
        }
    }
}
