namespace SteveTheTroll.Features.Riding.Domain
{
    // Whether the ridden troll moves because it is driven, settles, drifts or stands still.
    internal enum StillVerdict { Driven, Settling, Drifting, Still }

    // The standing-still verdict for the ridden troll.
    internal static class RideStill
    {
        // How long after movement was last expected a position change still
        // counts as settling.
        internal const float SettleSeconds = 2f;

        // How far the root may move with no input before the troll is said to
        // drift.
        internal const float DriftLimitMetres = 0.5f;

        internal static StillVerdict Judge(bool movementExpected,
            float secondsSinceExpected, float driftMetres)
        {
            // Expected movement wins over any drift.
            if (movementExpected) return StillVerdict.Driven;
            if (secondsSinceExpected < SettleSeconds) return StillVerdict.Settling;
            // A drift of exactly 0.5 m still counts as still.
            return driftMetres > DriftLimitMetres ? StillVerdict.Drifting : StillVerdict.Still;
        }
    }
}
