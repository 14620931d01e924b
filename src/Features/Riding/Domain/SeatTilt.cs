using System;

namespace SteveTheTroll.Features.Riding.Domain
{
    // The ride's tilt weight: moves toward 1 while the ride is deliberate and
    // toward 0 otherwise, reaching either value in BlendSeconds.
    internal static class SeatTilt
    {
        internal const float BlendSeconds = 0.15f;
        internal const float RestSeconds = 1f;

        internal const float GlueSettleSeconds = 0f;

        internal static float Weight(float current, bool deliberate, float dt)
        {
            float w = Math.Min(1f, Math.Max(0f, current));
            if (dt <= 0f) return w;
            // With dt 0.03 s the weight moves by 0.2, clamped to 0..1.
            float step = dt / BlendSeconds;
            return deliberate ? Math.Min(1f, w + step) : Math.Max(0f, w - step);
        }
        internal static float RestShare(bool deliberate, float dt)
        {
            if (deliberate || dt <= 0f) return 0f;
            // With dt 1 s this gives about 0.63.
            return 1f - (float)Math.Exp(-dt / RestSeconds);
        }

        // Once mounted the rest settle is off; before that the rest share applies.
        internal static float GluedRestShare(float secondsSinceMount, bool deliberate, float dt)
        {
            // This is 0 for any value of 0 or more, so only a negative secondsSinceMount gets the
            // rest share.
            return secondsSinceMount >= 0f ? 0f : RestShare(deliberate, dt);
        }

        // Weight combined with a part's own tuning share, both clamped.
        internal static float Applied(float weight, float tuningShare)
            => Math.Min(1f, Math.Max(0f, weight)) * Math.Min(1f, Math.Max(0f, tuningShare));
    }
}
