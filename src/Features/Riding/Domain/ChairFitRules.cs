namespace SteveTheTroll.Features.Riding.Domain
{
    // Domain rules of the carried chair's fit on the troll's back.
    internal static class ChairFitRules
    {
        // Forward contact margin [m] in front of the hips.
        internal const float ForwardMarginM = 0.015f;

        // An inside distance at or past this asks for a recentre.
        internal const float RecentreAtM = 0.020f;

        // Side and forward errors below this count as settled.
        internal const float SettledM = 0.010f;

        // Watch cadence and the consecutive-check count that a recentre needs.
        internal const float WatchEverySeconds = 0.25f;
        /// <summary>
        /// At 0.25 s per check, 3 checks mean at least 0.75 s spent too far inside.
        /// </summary>
        internal const int RecentreAfterChecks = 3;

        /// <summary>
        /// With hips 0.30 m deep, the target gap is 0.315 m.
        /// </summary>
        internal static float TargetGap(float hipsDepthM) => hipsDepthM + ForwardMarginM;

        internal static float IntoBack(float gap, float hipsDepthM) =>
            System.Math.Max(0f, hipsDepthM - gap);

        internal static float ForwardError(float gap, float hipsDepthM) =>
            TargetGap(hipsDepthM) - gap;

        /// <summary>
        /// The 0.1 mm slack lets 0.0199 m count as too far, despite float rounding.
        /// </summary>
        internal static bool TooFarInside(float intoBackM) => intoBackM >= RecentreAtM - 1e-4f;

        internal static bool NeedsRecentre(float intoBackM, int checksInARow) =>
            TooFarInside(intoBackM) && checksInARow >= RecentreAfterChecks;

        // A re-run drops the side component of the measured error.
        internal static float SideErrorFor(bool rerun, float sideErrorM)
            => rerun ? 0f : sideErrorM;

        // Both the sideways and the fore-aft residual inside the settled band.
        internal static bool Settled(float sideErrorM, float forwardErrorM)
            => System.Math.Abs(sideErrorM) < SettledM
                && System.Math.Abs(forwardErrorM) < SettledM;
    }
}
