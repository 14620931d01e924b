using System;
using System.Globalization;

namespace SteveTheTroll.Ui
{
    /// <summary>
    /// Values for the interactive 3D viewer. After filling them in, call
    /// Clamp so every later read needs no range checks. Ranges live next
    /// to the defaults as constants.
    /// </summary>
    internal sealed class ViewerSettings
    {
        /// <summary>
        /// Degrees of rotation per pixel of drag.
        /// </summary>
        internal const float RotateSpeedMin = 0.05f;

        /// <summary>
        /// Upper bound of rotation speed in degrees per pixel.
        /// </summary>
        internal const float RotateSpeedMax = 2f;

        /// <summary>
        /// 0.4 degrees per pixel turns half a circle over 450 px of drag.
        /// </summary>
        internal const float RotateSpeedDefault = 0.4f;

        /// <summary>
        /// Per-step zoom factor: 1.02 (2 % a step) to 2 (twice per step).
        /// </summary>
        internal const float ZoomStepMin = 1.02f;

        /// <summary>
        /// Upper bound doubles zoom per wheel notch.
        /// </summary>
        internal const float ZoomStepMax = 2f;

        /// <summary>
        /// Default 1.2 reaches ZoomMaxDefault 8 in about 11.4 steps.
        /// </summary>
        internal const float ZoomStepDefault = 1.2f;

        /// <summary>
        /// Closest zoom factor relative to the auto-fit framing.
        /// </summary>
        internal const float ZoomMaxMin = 1f;

        /// <summary>
        /// Upper limit of ZoomMax.
        /// </summary>
        internal const float ZoomMaxMax = 20f;

        /// <summary>
        /// Default lets the view come 8 times closer than the auto-fit.
        /// </summary>
        internal const float ZoomMaxDefault = 8f;

        /// <summary>
        /// Furthest zoom factor relative to the auto-fit framing.
        /// </summary>
        internal const float ZoomMinMin = 0.2f;

        /// <summary>
        /// ZoomMin tops out at 1 and ZoomMax starts at 1, so after Clamp ZoomMin never exceeds
        /// ZoomMax.
        /// </summary>
        internal const float ZoomMinMax = 1f;

        /// <summary>
        /// Default shows the item at half size of the fit.
        /// </summary>
        internal const float ZoomMinDefault = 0.5f;

        /// <summary>
        /// Vertical drag limit in degrees: 0 locks to the horizon, 89 almost
        /// to a pole.
        /// </summary>
        internal const float PitchLimitMin = 0f;

        /// <summary>
        /// 89, not 90, keeps the camera up axis from degenerating at a pole.
        /// </summary>
        internal const float PitchLimitMax = 89f;

        /// <summary>
        /// Default drag limit in degrees.
        /// </summary>
        internal const float PitchLimitDefault = 80f;

        /// <summary>
        /// Frame height in pixels.
        /// </summary>
        internal const float FrameHeightMin = 200f;

        /// <summary>
        /// Largest allowed frame height.
        /// </summary>
        internal const float FrameHeightMax = 800f;

        /// <summary>
        /// Default frame height in pixels.
        /// </summary>
        internal const float FrameHeightDefault = 420f;

        /// <summary>
        /// Safety margin around the item in the auto-fit frame, 0 to 0.5.
        /// </summary>
        internal const float MarginMin = 0f;

        /// <summary>
        /// 0.5 pads each axis by half its extent.
        /// </summary>
        internal const float MarginMax = 0.5f;

        /// <summary>
        /// 8 % padding on both axes.
        /// </summary>
        internal const float MarginDefault = 0.08f;

        /// <summary>
        /// Starting view in degrees: yaw -180..180, pitch ±89.
        /// </summary>
        internal const float StartYawMin = -180f;

        /// <summary>
        /// Start yaw range matches the range WrapYaw yields.
        /// </summary>
        internal const float StartYawMax = 180f;

        /// <summary>
        /// Start yaw in degrees.
        /// </summary>
        internal const float StartYawDefault = 20f;

        /// <summary>
        /// Lower bound of the start pitch before PitchLimit is applied.
        /// </summary>
        internal const float StartPitchMin = -89f;

        /// <summary>
        /// Upper bound of the start pitch before PitchLimit is applied.
        /// </summary>
        internal const float StartPitchMax = 89f;

        /// <summary>
        /// Slightly above the horizon by default.
        /// </summary>
        internal const float StartPitchDefault = 12f;

        /// <summary>
        /// Drag pan speed multiplier.
        /// </summary>
        internal const float PanSpeedMin = 0.2f;

        /// <summary>
        /// Largest pan speed multiplier.
        /// </summary>
        internal const float PanSpeedMax = 3f;

        /// <summary>
        /// 1 moves one view height per frame height of drag at zoom 1.
        /// </summary>
        internal const float PanSpeedDefault = 1f;

        /// <summary>
        /// Pan distance limit in view heights.
        /// </summary>
        internal const float PanLimitMin = 0f;

        /// <summary>
        /// Largest pan distance from the target, in view heights.
        /// </summary>
        internal const float PanLimitMax = 3f;

        /// <summary>
        /// Default pan reach in view heights.
        /// </summary>
        internal const float PanLimitDefault = 0.8f;

        /// <summary>
        /// Key light, fill light and ambient intensities.
        /// </summary>
        internal const float KeyLightMin = 0f;

        /// <summary>
        /// Brightest key light.
        /// </summary>
        internal const float KeyLightMax = 2f;

        /// <summary>
        /// Default key light intensity.
        /// </summary>
        internal const float KeyLightDefault = 0.7f;

        internal const float FillLightMin = 0f;

        /// <summary>
        /// Brightest fill light.
        /// </summary>
        internal const float FillLightMax = 1.5f;

        /// <summary>
        /// Default fill light intensity.
        /// </summary>
        internal const float FillLightDefault = 0.25f;

        internal const float AmbientMin = 0f;

        /// <summary>
        /// Brightest ambient.
        /// </summary>
        internal const float AmbientMax = 1f;

        /// <summary>
        /// Default ambient intensity.
        /// </summary>
        internal const float AmbientDefault = 0.22f;

        /// <summary>
        /// Fields start at their defaults, so an unset field passes Clamp unchanged.
        /// </summary>
        internal float Ambient = AmbientDefault;

        internal float FillLight = FillLightDefault;

        internal float FrameHeight = FrameHeightDefault;

        internal float KeyLight = KeyLightDefault;

        internal float Margin = MarginDefault;

        internal float PanLimit = PanLimitDefault;

        internal float PanSpeed = PanSpeedDefault;

        internal float PitchLimit = PitchLimitDefault;

        internal float RotateSpeed = RotateSpeedDefault;

        internal float StartPitch = StartPitchDefault;

        internal float StartYaw = StartYawDefault;

        internal float ZoomMax = ZoomMaxDefault;

        internal float ZoomMin = ZoomMinDefault;

        internal float ZoomStep = ZoomStepDefault;

        /// <summary>
        /// Puts every value into its range (non-finite falls back to the
        /// default), logs each one that had to change and returns how many.
        /// StartPitch is also kept inside PitchLimit so the first framing
        /// already obeys the drag limit.
        /// </summary>
        internal int Clamp(Action<string> log = null)
        {
            int changed = 0;
            RotateSpeed = Fix("RotateSpeed", RotateSpeed, RotateSpeedMin, RotateSpeedMax,
                RotateSpeedDefault, ref changed, log);
            ZoomStep = Fix("ZoomStep", ZoomStep, ZoomStepMin, ZoomStepMax, ZoomStepDefault, ref changed, log);
            ZoomMax = Fix("ZoomMax", ZoomMax, ZoomMaxMin, ZoomMaxMax, ZoomMaxDefault, ref changed, log);
            ZoomMin = Fix("ZoomMin", ZoomMin, ZoomMinMin, ZoomMinMax, ZoomMinDefault, ref changed, log);
            // PitchLimit must be fixed before the StartPitch check below, which reads it.
            PitchLimit = Fix("PitchLimit", PitchLimit, PitchLimitMin, PitchLimitMax, PitchLimitDefault,
                ref changed, log);
            FrameHeight = Fix("FrameHeight", FrameHeight, FrameHeightMin, FrameHeightMax,
                FrameHeightDefault, ref changed, log);
            Margin = Fix("Margin", Margin, MarginMin, MarginMax, MarginDefault, ref changed, log);
            StartYaw = Fix("StartYaw", StartYaw, StartYawMin, StartYawMax, StartYawDefault, ref changed, log);
            StartPitch = Fix("StartPitch", StartPitch, StartPitchMin, StartPitchMax, StartPitchDefault,
                ref changed, log);
            PanSpeed = Fix("PanSpeed", PanSpeed, PanSpeedMin, PanSpeedMax, PanSpeedDefault, ref changed, log);
            PanLimit = Fix("PanLimit", PanLimit, PanLimitMin, PanLimitMax, PanLimitDefault, ref changed, log);
            KeyLight = Fix("KeyLight", KeyLight, KeyLightMin, KeyLightMax, KeyLightDefault, ref changed, log);
            FillLight = Fix("FillLight", FillLight, FillLightMin, FillLightMax, FillLightDefault,
                ref changed, log);
            Ambient = Fix("Ambient", Ambient, AmbientMin, AmbientMax, AmbientDefault, ref changed, log);
            // Both bounds are already finite here, since Fix ran on each.
            if (StartPitch > PitchLimit || StartPitch < -PitchLimit)
            {
                float cut = StartPitch;
                StartPitch = Math.Max(-PitchLimit, Math.Min(PitchLimit, StartPitch));
                // A value counted by Fix can be counted again here, so the total is changes made,
                // not distinct fields.
                ++changed;
                if (log != null)
                {
                    log("ViewerSettings: StartPitch " + F(cut) + " is outside PitchLimit " + F(PitchLimit) +
                        ", using " + F(StartPitch));
                }
            }

            if (log != null)
            {
                log("ViewerSettings: " + this + " (" + changed + " value(s) put into range)");
            }

            return changed;
        }

        /// <summary>
        /// Non-finite becomes the default, anything outside the range snaps
        /// inside and bumps changed.
        /// </summary>
        private static float Fix(string name, float v, float min, float max, float def,
            ref int changed, Action<string> log)
        {
            // Math.Min and Math.Max in this order snap to max first; with min below max the order
            // does not matter.
            float next = float.IsNaN(v) || float.IsInfinity(v) ? def : Math.Max(min, Math.Min(max, v));
            // Tolerance stops a value equal to a bound from being reported as changed.
            if (!(Math.Abs(next - v) <= 0.000001f))
            {
                ++changed;
                if (log != null)
                {
                    log("ViewerSettings: " + name + " " + F(v) + " is outside " + F(min) + ".." + F(max) +
                        ", using " + F(next));
                }
            }

            return next;
        }

        /// <summary>
        /// Invariant culture so decimal separators are stable in logs.
        /// </summary>
        private static string F(float v)
        {
            // Three decimals so ZoomStep 1.02 and similar values print without rounding.
            return v.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// One-line dump for logs.
        /// </summary>
        public override string ToString()
        {
            return "rotate " + F(RotateSpeed) + " deg/px, zoom step x" + F(ZoomStep) + ", zoom " +
                F(ZoomMin) + ".." + F(ZoomMax) + ", pitch limit " + F(PitchLimit) + " deg, frame " +
                F(FrameHeight) + " px, margin " + F(Margin) + ", start yaw " + F(StartYaw) + " / pitch " +
                F(StartPitch) + " deg, pan speed x" + F(PanSpeed) + ", pan limit " + F(PanLimit) +
                " view heights, light key " + F(KeyLight) + " / fill " + F(FillLight) + " / ambient " +
                F(Ambient);
        }

        /// <summary>
        /// Explicit constructor keeps new ViewerSettings() available for the null fallback in
        /// ViewerOrbit.
        /// </summary>
        public ViewerSettings()
        {
        }
    }
}
