using System;
using SteveTheTroll.Features.Trolls.Farming.Domain;

namespace SteveTheTroll.Features.Trolls.Farming.Domain
{
    /// <summary>The rules for getting around another troll: Blocked tests whether a straight walk to the goal runs into the other troll's standing space, Waypoint and SideStep compute where to go instead, HeldByOther tells whether another troll holds a goal, and NearSearchWhileTravelling whether a walk to a remembered spot counts as arrived.</summary>
    internal static class TargetRules
    {
        /// <summary>How far along the way the other troll counts, how wide its standing space is, how far off the way the detour goes.</summary>
        internal const float Ahead = 5f;
        /// <summary>
        /// The other troll blocks when it lies within 1.8 m either side of the way.
        /// </summary>
        internal const float HalfWidth = 1.8f;
        internal const float Side = 4f;

        /// <summary>How long a troll's hold counts.</summary>
        internal const float HoldSeconds = 6f;

        /// <summary>How close to a remembered spot the troll must be for a search there to count.</summary>
        internal const float SpotSearchMetres = 12f;

        /// <summary>True when an open way to the goal runs through the other troll: between here and the goal, near the way, and nearer than the goal itself. Only that blocks: a troll on the far side or behind us does not.</summary>
        internal static bool Blocked(GroundPoint me, GroundPoint goal, GroundPoint other, float ahead, float halfWidth)
        {
            // Vector from here to the goal, then its length for normalising.
            float fx = goal.X - me.X, fz = goal.Z - me.Z;
            float length = (float)Math.Sqrt(fx * fx + fz * fz);
            // A goal closer than half a metre counts as reached, so nothing can block it.
            if (length < 0.5f) return false;

            fx /= length; fz /= length;
            float px = other.X - me.X, pz = other.Z - me.Z;
            float along = px * fx + pz * fz;
            // Along is the other troll's distance along the way: behind us, beyond Ahead, or
            // within half a metre of the goal does not block.
            if (along <= 0f || along > ahead || along >= length - 0.5f) return false;

            // The 2D cross product of the unit way and the offset is the sideways distance from
            // the way.
            return Math.Abs(fx * pz - fz * px) <= halfWidth;
        }

        /// <summary>One point around the other troll: `side` away from its middle, on the side the way does not pass, and one metre past it toward the goal.</summary>
        internal static GroundPoint Waypoint(GroundPoint me, GroundPoint goal, GroundPoint other, float side)
        {
            float fx = goal.X - me.X, fz = goal.Z - me.Z;
            float length = (float)Math.Sqrt(fx * fx + fz * fz);
            // With no direction to the goal there is no side to pick, so the other troll's own
            // spot is returned.
            if (length < 0.0001f) return other;

            fx /= length; fz /= length;
            // Sign of the cross: which side the way goes past, the point goes to the other one.
            float left = fx * (other.Z - me.Z) - fz * (other.X - me.X);
            float sign = left > 0f ? -1f : 1f;
            // (-fz, fx) is the left normal of the way; adding fx, fz moves one metre further
            // toward the goal. Example: way along +x, other at (3, 1), side 4 gives (4, -3).
            return new GroundPoint(other.X + (-fz * sign) * side + fx, other.Z + fx * sign * side + fz);
        }

        /// <summary>A step for one push: `side` sideways, always away from the middle of the other troll, so it helps whichever way it is moved instead of sometimes undoing what the other does.</summary>
        internal static GroundPoint SideStep(GroundPoint me, GroundPoint goal, GroundPoint other, float side)
        {
            float fx = goal.X - me.X, fz = goal.Z - me.Z;
            float length = (float)Math.Sqrt(fx * fx + fz * fz);
            // With no direction to the goal there is no sideways, so the troll stays where it is.
            if (length < 0.0001f) return me;

            fx /= length; fz /= length;
            float left = fx * (other.Z - me.Z) - fz * (other.X - me.X);
            float sign = left > 0f ? -1f : 1f;
            return new GroundPoint(me.X + (-fz * sign) * side, me.Z + fx * sign * side);
        }

        /// <summary>Whether another troll holds this goal and the hold is still fresh: 0 is nobody, our own hold does not count, and an old hold runs out so a troll that gave up does not block the goal afterwards.</summary>
        internal static bool HeldByOther(int holder, float heldAt, int me, float now, float ttl)
        {
            // A hold exactly ttl seconds old has run out.
            return holder != 0 && holder != me && now - heldAt < ttl;
        }

        /// <summary>Whether a searching troll counts as having reached its remembered spot: a walk to a remembered spot only counts within SpotSearchMetres of it. A search without a remembered spot always counts.</summary>
        internal static bool NearSearchWhileTravelling(bool toRememberedSpot, float metresToSpot)
        {
            // Example: a walk ending 12 m from the spot counts; 12.1 m does not.
            return !toRememberedSpot || metresToSpot <= SpotSearchMetres;
        }

        /// <summary>How long one detour leg may take: its length at a safe walking pace, never under LegFloorSeconds.</summary>
        internal static float LegSeconds(float metres)
        {
            // Example: a 4 m leg gets 1.6 s, a 2 m leg the 1.5 s floor.
            return Math.Max(LegFloorSeconds, metres / LegSpeed);
        }

        internal const float LegFloorSeconds = 1.5f;
        internal const float LegSpeed = 2.5f;
    }
}
