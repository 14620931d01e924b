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
    }
}
