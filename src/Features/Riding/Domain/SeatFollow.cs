using System;

namespace SteveTheTroll.Features.Riding.Domain
{
    // How much of the troll's movement the rider follows per frame.
    internal static class SeatFollow
    {
        // Time constant of following the troll near standstill.
        internal const float StillSeconds = 0.35f;

        // Speed [m/s] that bounds one frame's step while the troll is slow.
        internal const float MaxStillSpeed = 1.2f;

        internal const float DeliberateHoldSeconds = 0.5f;

        // Speed [m/s] at and above which the rider follows the troll exactly.
        internal const float ExactFromSpeed = 0.5f;

        // Share of the gap closed this frame; dt <= 0 closes it fully.
        internal static float Share(float speed, float dt)
        {
            if (dt <= 0f) return 1f;
            // Speed is clamped to 0..1 of ExactFromSpeed, so a negative speed follows like a
            // standstill.
            float blocked = Math.Min(1f, Math.Max(0f, speed / ExactFromSpeed));
            float settle = 1f - (float)Math.Exp(-dt / StillSeconds);
            // At dt 0.0167 s and standstill, about 0.047 of the gap is closed. At 0.25 m/s blocked
            // is 0.5, giving about 0.52.
            return settle + (1f - settle) * blocked;
        }

        // Largest step this frame; unlimited once the troll moves fast enough.
        internal static float MaxStep(float speed, float dt)
        {
            if (dt <= 0f) return float.PositiveInfinity;
            float blocked = Math.Min(1f, Math.Max(0f, speed / ExactFromSpeed));
            // At standstill with dt 0.02 s the step limit is 0.024 m. At 0.25 m/s it is 0.048 m.
            return blocked >= 1f ? float.PositiveInfinity : MaxStillSpeed * dt / (1f - blocked);
        }

        // A deliberate move is followed fully and without a step limit.
        internal static float Share(float speed, float dt, bool deliberate)
            => deliberate ? 1f : Share(speed, dt);

        internal static float MaxStep(float speed, float dt, bool deliberate)
            => deliberate ? float.PositiveInfinity : MaxStep(speed, dt);
    }
}
