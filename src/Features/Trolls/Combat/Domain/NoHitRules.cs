using System.Collections.Generic;

namespace SteveTheTroll.Features.Trolls.Combat.Domain
{
    /// <summary>
    /// Rules for the no-hit zone. Pure functions.
    /// </summary>
    internal static class NoHitRules
    {
        /// <summary>
        /// True when a point lies inside the horizontal circle of a center point and radius. A zero or negative radius contains nothing.
        /// </summary>
        internal static bool Inside(float bx, float bz, float x, float z, float radius)
        {
            // This always returns false, because a radius of zero or less holds no point.
            if (radius <= 0f) return radius > 0f;
            var dx = x - bx;
            var dz = z - bz;
            // The test uses squared distance and includes the border.
            return dx * dx + dz * dz <= radius * radius;
        }

        /// <summary>
        /// The radius of a hub's no-hit circle: the no-hit radius counted from the hub's walls, so the wall reach is added.
        /// </summary>
        internal static float HubCircleRadius(float radius, float wallReach) => radius + wallReach;

        /// <summary>
        /// True when a point lies inside any of the circles. No circles contain nothing.
        /// </summary>
        internal static bool InsideAny(IReadOnlyList<NoHitCircle> circles, float x, float z)
        {
            for (var i = 0; i < (circles != null ? circles.Count : 0); i++)
                if (Inside(circles[i].X, circles[i].Z, x, z, circles[i].Radius)) return true;
            return false;
        }
    }

    /// <summary>
    /// One no-hit circle on the ground plane: its centre and radius.
    /// </summary>
    internal readonly struct NoHitCircle
    {
        internal NoHitCircle(float x, float z, float radius)
        {
            X = x;
            Z = z;
            Radius = radius;
        }

        internal float X { get; }
        internal float Z { get; }
        internal float Radius { get; }
    }
}
