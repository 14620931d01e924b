/*
 * Holds the constants and pure checks for a ledge walk: whether a goal is within reach, how far to
 * move in one tick, and when and why the walk ends. Every method takes plain distances and times,
 * so callers track the elapsed and stalled seconds themselves.
 */
using System;

namespace SteveTheTroll.Features.Trolls.Recovery.Domain
{
    // The ledge walk: a walk-only path along a cliff until the ground is clearly lower.
    internal static class LedgeRules
    {
        internal const float CliffRise = 1.8f;    // what counts as a cliff ahead
        internal const float CliffProbeMetres = 3f;
        internal const float FarWalkMetres = 25f;
        internal const float MaxFlatMetres = 80f;
        internal const float MaxHeightDifference = 40f;

        internal const float Speed = 3.2f;

        internal const float MaxSeconds = 40f;

        internal const float ArriveMetres = 1.5f;

        internal const float StallSeconds = 2f;
        internal const float StallMetres = 0.3f;

        /// <summary>
        /// Strictly above 80 m; exactly 80 m is not far and is still Possible.
        /// </summary>
        internal static bool IsFar(float flatDistance) { return flatDistance > MaxFlatMetres; }

        internal static bool IsCliff(float heightChange)
        {
            // Uses the absolute change, so a drop counts as well: -2 m is a cliff, and 1.7 m
            // either way is not.
            return Math.Abs(heightChange) >= CliffRise;
        }

        internal static bool Possible(float flatDistance, float heightDifference)
        {
            // A zero distance is excluded, since there is nothing to walk. The 80 m and 40 m
            // limits are inclusive.
            return flatDistance > 0f
                && flatDistance <= MaxFlatMetres
                && Math.Abs(heightDifference) <= MaxHeightDifference;
        }

        internal static float StepMetres(float dt, float flatDistanceToGoal)
        {
            // A negative dt counts as zero, and the step never overshoots the goal: dt 0.5 gives
            // 1.6 m, but with 1 m left it gives 1 m. A negative distance yields 0.
            return Math.Max(0f, Math.Min(Speed * Math.Max(dt, 0f), flatDistanceToGoal));
        }

        internal static bool Done(float flatDistanceToGoal, float elapsedSeconds, float stalledSeconds)
        {
            // Any one condition ends the walk: arriving within 1.5 m, 40 s elapsed, or 2 s
            // stalled.
            return flatDistanceToGoal <= ArriveMetres
                || elapsedSeconds >= MaxSeconds
                || stalledSeconds >= StallSeconds;
        }

        internal static string Outcome(float flatDistanceToGoal, float elapsedSeconds, float stalledSeconds)
        {
            // The checks run in the same order as Done, with arrival winning over timeout and
            // timeout over stall, so "running" is returned exactly when Done is false.
            if (flatDistanceToGoal <= ArriveMetres) { return "arrived"; }
            if (elapsedSeconds >= MaxSeconds) { return "timeout"; }
            return stalledSeconds >= StallSeconds ? "stalled" : "running";
        }
    }
}
