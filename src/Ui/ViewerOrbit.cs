using System;
using System.Globalization;

namespace SteveTheTroll.Ui
{
    /// <summary>
    /// Drag, pan, zoom and reset state for the interactive 3D viewer. The
    /// viewer owns one instance and calls the verb methods on mouse events.
    /// No Unity or Jotunn API is touched here.
    ///
    /// Conventions (left-handed): +yaw turns toward +X, +pitch climbs above
    /// the horizon.
    ///
    /// Reset restores the configured starting view.
    /// </summary>
    internal sealed class ViewerOrbit
    {
        /// <summary>
        /// Values within this of each other are taken as equal so float
        /// noise never reports a change.
        /// </summary>
        private const float Tiny = 0.000001f;

        /// <summary>
        /// Optional log sink.
        /// </summary>
        private readonly Action<string> _log;

        /// <summary>
        /// Settings source; drag, zoom and reset all read the limits and
        /// starting view from it.
        /// </summary>
        private readonly ViewerSettings _settings;

        /// <summary>
        /// Yaw in degrees.
        /// </summary>
        internal float Yaw { get; private set; }

        /// <summary>
        /// Pitch in degrees, always within the clamped PitchLimit.
        /// </summary>
        internal float Pitch { get; private set; }

        /// <summary>
        /// Zoom factor: >1 zooms in.
        /// </summary>
        internal float Zoom { get; private set; }

        /// <summary>
        /// Hand-moved pan offset in view heights. Always 0 after Reset.
        /// </summary>
        internal float PanX { get; private set; }

        /// <summary>
        /// Vertical pan offset in view heights.
        /// </summary>
        internal float PanY { get; private set; }

        /// <summary>
        /// Depth pan offset in view heights; non-zero once the camera is pitched or yawed, since
        /// pan follows the camera axes.
        /// </summary>
        internal float PanZ { get; private set; }

        /// <summary>
        /// Missing settings fall back to the defaults; the view starts reset.
        /// </summary>
        internal ViewerOrbit(ViewerSettings settings, Action<string> log = null)
        {
            // Null settings give the unclamped defaults, which already lie in range.
            _settings = settings ?? new ViewerSettings();
            _log = log;
            // Reset reads the zeroed properties, so the first call reports a change whenever the
            // start view is not zero.
            Reset();
        }

        /// <summary>
        /// Restores the starting yaw and pitch, zoom 1 and no pan. Returns
        /// true when anything changed.
        /// </summary>
        internal bool Reset()
        {
            float yaw = ViewerMath.WrapYaw(_settings.StartYaw);
            float pitch = ViewerMath.ClampPitch(_settings.StartPitch, _settings.PitchLimit);
            // Exact compare is enough here: pan is only ever set to clamped values or exactly 0.
            bool panChanged = PanX != 0f || PanY != 0f || PanZ != 0f;
            bool t = Differs(yaw, Yaw) || Differs(pitch, Pitch) || Differs(Zoom, 1f) || panChanged;
            Yaw = yaw;
            Pitch = pitch;
            Zoom = 1f;
            PanX = 0f;
            PanY = 0f;
            PanZ = 0f;
            // ToString runs after the assignments, so the log shows the new state.
            Log("ViewerOrbit: reset to " + this + (t ? "" : " (already there)"));
            return t;
        }

        /// <summary>
        /// Pans the model by a cursor motion measured in frame pixels. One
        /// frame height of drag is one view height of pan at zoom 1, divided
        /// by zoom so the move tracks the cursor at any magnification. The
        /// drag is rotated into world space by the camera's right/up axes,
        /// then the offset is clamped to PanLimit. Returns true when the
        /// offset changed; NaN input or an unusable frame height is ignored.
        /// </summary>
        internal bool Pan(float dx, float dy, float frameHeightPx)
        {
            if (float.IsNaN(dx) || float.IsNaN(dy))
            {
                Log("ViewerOrbit: pan with NaN ignored");
                return false;
            }

            // Negated compare also rejects NaN height; below 1 px the scale would explode.
            if (!(frameHeightPx >= 1f) || float.IsInfinity(frameHeightPx))
            {
                Log("ViewerOrbit: pan ignored, frame height " + F(frameHeightPx) + " px is not usable");
                return false;
            }

            // Example: 420 px frame, speed 1, zoom 2 makes 84 px of drag move 0.1 view heights.
            // Zoom is floored at 0.01 against division by zero.
            float scale = _settings.PanSpeed / (frameHeightPx * Math.Max(0.01f, Zoom));
            float rx, ry, rz, ux, uy, uz;
            ViewerMath.CameraAxes(Yaw, Pitch, out rx, out ry, out rz, out ux, out uy, out uz);
            // Sign on right flips so the model follows the cursor; dy is positive downward, so
            // adding up moves the view the matching way.
            float nx = PanX + (-rx * dx + ux * dy) * scale;
            float ny = PanY + (-ry * dx + uy * dy) * scale;
            float nz = PanZ + (-rz * dx + uz * dy) * scale;
            // Clamp before comparing, so a drag pressing against the limit reports no change.
            bool limited = ViewerMath.ClampLength(ref nx, ref ny, ref nz, _settings.PanLimit);
            bool changed = Math.Abs(nx - PanX) > Tiny || Math.Abs(ny - PanY) > Tiny ||
                Math.Abs(nz - PanZ) > Tiny;
            if (changed)
            {
                PanX = nx;
                PanY = ny;
                PanZ = nz;
                return changed;
            }

            // Logged only when the clamp blocked all motion, so steady dragging does not flood the
            // log.
            if (limited)
            {
                Log("ViewerOrbit: pan at the limit (" + F(_settings.PanLimit) + " view heights), view " + this);
            }

            return changed;
        }

        /// <summary>
        /// dx is positive when the pointer moves right, dy positive when it
        /// moves down. Pitch is kept inside its clamp; NaN input is rejected.
        /// </summary>
        internal bool Drag(float dx, float dy)
        {
            if (float.IsNaN(dx) || float.IsNaN(dy))
            {
                Log("ViewerOrbit: drag with NaN ignored");
                return false;
            }

            // Pointer right lowers yaw; wrapped each time so yaw never grows without bound.
            float yaw = ViewerMath.WrapYaw(Yaw - dx * _settings.RotateSpeed);
            // Clamped on every drag, so holding at a pole keeps pitch at the limit.
            float pitch = ViewerMath.ClampPitch(Pitch + dy * _settings.RotateSpeed, _settings.PitchLimit);
            bool changed = Differs(yaw, Yaw) || Differs(pitch, Pitch);
            Yaw = yaw;
            Pitch = pitch;
            return changed;
        }

        /// <summary>
        /// Positive steps zoom in. The factor is clamped to
        /// [ZoomMin, ZoomMax]. Returns false when the zoom did not move
        /// (at the limit), otherwise true.
        /// </summary>
        internal bool StepZoom(float steps)
        {
            float before = Zoom;
            // Min and max are read live, so changed settings apply on the next step.
            float after = ViewerMath.StepZoom(Zoom, steps, _settings.ZoomStep, _settings.ZoomMin, _settings.ZoomMax);
            bool changed = Differs(after, before);
            Log("ViewerOrbit: zoom " + F(before) + " -> " + F(after) + " (" + F(steps) + " step(s), range " +
                F(_settings.ZoomMin) + ".." + F(_settings.ZoomMax) + ")" + (changed ? "" : " - at the limit"));
            Zoom = after;
            return changed;
        }

        /// <summary>
        /// A positive deltaY zooms out one step, a negative one zooms in.
        /// A zero or NaN delta does nothing.
        /// </summary>
        internal bool Wheel(float deltaY)
        {
            if (deltaY == 0f || float.IsNaN(deltaY))
            {
                return false;
            }

            // Only the sign is used: one notch and a fast flick both step once.
            return StepZoom(deltaY > 0f ? -1f : 1f);
        }

        /// <summary>
        /// False when both values are within Tiny of each other.
        /// NaN values compare unequal, so a change to NaN counts as a change.
        /// </summary>
        private static bool Differs(float a, float b)
        {
            // Written as a negated less-or-equal so any NaN counts as different.
            return !(Math.Abs(a - b) <= Tiny);
        }

        /// <summary>
        /// Invariant culture so decimal separators are stable in logs.
        /// </summary>
        private static string F(float v)
        {
            return v.ToString("0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Used by the log lines to show the orbit state.
        /// </summary>
        public override string ToString()
        {
            return "yaw " + F(Yaw) + " deg, pitch " + F(Pitch) + " deg, zoom x" + F(Zoom) +
                ", pan (" + F(PanX) + ", " + F(PanY) + ", " + F(PanZ) + ") view heights";
        }

        /// <summary>
        /// Routes one line to the injected sink, if any.
        /// </summary>
        private void Log(string s)
        {
            if (_log != null)
            {
                _log(s);
            }
        }
    }
}
