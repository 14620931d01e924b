using System;

namespace SteveTheTroll.Ui
{
    /// <summary>
    /// Pure arithmetic behind the interactive 3D viewer: orbit angles,
    /// auto-fit distance and zoom clamping. No Unity types. Angles follow
    /// the engine: yaw is around the world Y axis, pitch is the elevation
    /// above the horizon, frames are left-handed.
    /// </summary>
    internal static class ViewerMath
    {
        /// <summary>
        /// Degrees to radians.
        /// </summary>
        private const double Rad = Math.PI / 180.0;

        /// <summary>
        /// The viewer never backs the camera off closer than this many item
        /// radii, even with zero fit margin.
        /// </summary>
        internal const float MinDistanceRadii = 1.5f;

        /// <summary>
        /// Distance at which the item fits the optical frame. halfWidth and
        /// halfHeight are the half extents of the model as seen from the
        /// camera. verticalFovDeg is the optical vertical angle of view;
        /// aspect is frame width / height. margin pads both axes; radius
        /// stands in for a missing extent. Results never go below
        /// MinDistanceRadii * radius, and bad arguments fall back to defaults.
        /// </summary>
        internal static float FitDistance(float halfWidth, float halfHeight, float radius,
            float verticalFovDeg, float aspect, float margin)
        {
            // Written as negated comparisons so NaN, which fails every comparison, also falls
            // back; 1 and 179 keep the tangent finite and positive.
            if (!(verticalFovDeg > 1f) || !(verticalFovDeg < 179f))
            {
                verticalFovDeg = 30f;
            }

            // Aspect at or below 0.01 would make tanH near zero and blow up the width term.
            if (!(aspect > 0.01f) || float.IsInfinity(aspect))
            {
                aspect = 1f;
            }

            // Negative margin could shrink the fit below the model; NaN or infinity is dropped to
            // no padding.
            if (!(margin >= 0f) || float.IsInfinity(margin))
            {
                margin = 0f;
            }

            // Radius feeds both the extent fallback and the floor, so it must be positive and
            // finite first.
            if (!(radius > 0f) || float.IsInfinity(radius))
            {
                radius = 0.5f;
            }

            // A zero, negative, NaN or infinite extent is replaced by the radius, so a flat or
            // unmeasured axis still frames something.
            halfWidth = halfWidth > 0f && !float.IsInfinity(halfWidth) ? halfWidth : radius;
            halfHeight = halfHeight > 0f && !float.IsInfinity(halfHeight) ? halfHeight : radius;

            // Half the angle, since the distance is found from the half extent: at 30 degrees tanV
            // is about 0.268.
            double tanV = Math.Tan(verticalFovDeg * 0.5 * Rad);
            // Horizontal half-angle tangent scales with aspect in a pinhole frame: aspect 1.5
            // gives tanH about 0.402.
            double tanH = tanV * aspect;
            double padded = 1.0 + margin;
            double needForWidth = halfWidth * padded / tanH;
            // Example: halfHeight 1, margin 0.08, 30 degrees gives 1.08 / 0.268, about 4.03; the
            // larger of width and height wins.
            double needForHeight = halfHeight * padded / tanV;

            // Floor keeps the camera outside the item, e.g. radius 0.5 never frames closer than
            // 0.75.
            return (float)Math.Max((double)(radius * MinDistanceRadii), Math.Max(needForWidth, needForHeight));
        }

        /// <summary>
        /// Pitch clamped to ±limit. limit is clamped to 0..89; a NaN limit
        /// falls back to 0 (the view locks to the horizon). NaN pitch
        /// returns 0.
        /// </summary>
        internal static float ClampPitch(float pitch, float limit)
        {
            // NaN limit is mapped before the clamp because Math.Min and Math.Max do not reliably
            // drop NaN.
            limit = Math.Max(0f, Math.Min(89f, float.IsNaN(limit) ? 0f : limit));
            if (float.IsNaN(pitch))
            {
                return 0f;
            }

            // Zero limit pins every pitch to 0.
            return Math.Max(-limit, Math.Min(limit, pitch));
        }

        /// <summary>
        /// Yaw wrapped to (-180, 180]. Non-finite input returns 0.
        /// </summary>
        internal static float WrapYaw(float yaw)
        {
            if (float.IsNaN(yaw) || float.IsInfinity(yaw))
            {
                return 0f;
            }

            // The remainder keeps the sign of yaw, so -190 gives -190 and is fixed by the second
            // check; 190 gives 190, then -170.
            double wrapped = yaw % 360.0;
            if (wrapped > 180.0)
            {
                wrapped -= 360.0;
            }

            // -180 maps to 180 so the range is half-open and each direction has one value.
            if (wrapped <= -180.0)
            {
                wrapped += 360.0;
            }

            return (float)wrapped;
        }

        /// <summary>
        /// Zoom value (>1 closer) after stepping it: positive steps zoom in
        /// by one factor, negative steps zoom out. The result is clamped to
        /// [min, max]; non-positive min falls back to 0.01 and max below min
        /// is raised to min. Non-positive or infinite zoom counts as 1.
        /// </summary>
        internal static float StepZoom(float zoom, float steps, float factor, float min, float max)
        {
            // Negated test also catches NaN min.
            if (!(min > 0f))
            {
                min = 0.01f;
            }

            // A NaN max fails this test and stays NaN; the clamp below then depends on how
            // Math.Min treats NaN.
            if (max < min)
            {
                max = min;
            }

            // A factor at or below 1 would reverse or freeze zoom, so it becomes 1 and stepping
            // does nothing.
            if (!(factor > 1f))
            {
                factor = 1f;
            }

            if (!(zoom > 0f) || float.IsInfinity(zoom))
            {
                zoom = 1f;
            }

            // Steps may be fractional: factor 1.2 and 2 steps give 1.44 times; -1 step divides by
            // 1.2.
            double stepped = zoom * Math.Pow((double)factor, float.IsNaN(steps) ? 0.0 : (double)steps);
            return (float)Math.Max((double)min, Math.Min((double)max, stepped));
        }

        /// <summary>
        /// Camera position relative to its target for a yaw/pitch/distance
        /// orbit: +yaw turns toward +X, +pitch climbs. The length equals
        /// distance.
        /// </summary>
        internal static void Orbit(float yawDeg, float pitchDeg, float distance,
            out float x, out float y, out float z)
        {
            // At yaw 0 and pitch 0 the camera sits on -Z looking toward +Z at the target.
            double yaw = yawDeg * Rad;
            double pitch = pitchDeg * Rad;
            double horizontal = distance * Math.Cos(pitch);
            // Negative signs put the camera behind the target so +yaw moves it toward -X while the
            // view turns toward +X.
            x = (float)(-horizontal * Math.Sin(yaw));
            y = (float)(distance * Math.Sin(pitch));
            z = (float)(-horizontal * Math.Cos(yaw));
        }

        /// <summary>
        /// World-space camera right/up unit vectors for a yaw/pitch orbit
        /// (see Orbit for the convention).
        /// </summary>
        internal static void CameraAxes(float yawDeg, float pitchDeg,
            out float rx, out float ry, out float rz,
            out float ux, out float uy, out float uz)
        {
            double yaw = yawDeg * Rad;
            double pitch = pitchDeg * Rad;
            // Right stays horizontal; up tilts with pitch, and both are perpendicular to the Orbit
            // direction.
            double sy = Math.Sin(yaw), cy = Math.Cos(yaw);
            double sp = Math.Sin(pitch), cp = Math.Cos(pitch);
            rx = (float)cy;
            ry = 0f;
            rz = (float)(-sy);
            ux = (float)(sp * sy);
            uy = (float)cp;
            uz = (float)(sp * cy);
        }

        /// <summary>
        /// Pulls (x, y, z) back to the sphere of the given radius when it is
        /// longer than the limit, and zeroes NaN input. Returns true when the
        /// result was changed by the length clamp or the NaN safety. A
        /// non-positive limit collapses (x, y, z) onto the origin.
        /// </summary>
        internal static bool ClampLength(ref float x, ref float y, ref float z, float limit)
        {
            // NaN is checked first because a NaN length would fail the comparison and slip past
            // the clamp unchanged.
            if (float.IsNaN(x) || float.IsNaN(y) || float.IsNaN(z))
            {
                x = 0f;
                y = 0f;
                z = 0f;
                return true;
            }

            // NaN or negative limit becomes 0, collapsing any non-zero offset to the origin.
            limit = float.IsNaN(limit) ? 0f : Math.Max(0f, limit);
            double length = Math.Sqrt((double)x * x + (double)y * y + (double)z * z);
            if (length <= limit)
            {
                return false;
            }

            // Guard against division by zero: length is only zero here when limit is also below
            // zero, which the line above rules out, so scale stays finite.
            double scale = length > 0.0 ? limit / length : 0.0;
            x = (float)(x * scale);
            y = (float)(y * scale);
            z = (float)(z * scale);
            return true;
        }
    }
}
