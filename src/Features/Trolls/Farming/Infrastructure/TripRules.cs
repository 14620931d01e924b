namespace SteveTheTroll.Features.Trolls.Farming.Infrastructure;

// Why a troll stayed home after an unload instead of walking a further trip.
internal enum ResumeDecision
{
    Walk,
    NoSpot,
    TooClose,
    OutsideLeash
}

internal static class TripRules
{
    // A spot nearer than this is not worth a walk.
    internal const float SpotMinMetres = 40f;

    // Within this many metres of the depot the unload counts as happened.
    internal const float UnloadMetres = 10f;

    internal static bool InUnloadRange(float flatMetres)
    {
        // The boundary is inclusive: exactly 10 m counts.
        return flatMetres <= UnloadMetres;
    }

    /// <summary>
    /// The order of the checks picks the reason. A spot 30 m away outside the leash reports
    /// TooClose, not OutsideLeash.
    /// </summary>
    internal static ResumeDecision Resume(bool spotKnown, float awayMetres, bool farmAllowed)
    {
        if (!spotKnown) { return ResumeDecision.NoSpot; }
        if (awayMetres < SpotMinMetres) { return ResumeDecision.TooClose; }
        if (!farmAllowed) { return ResumeDecision.OutsideLeash; }
        return ResumeDecision.Walk;
    }

    // Every reason to stay shares one event word.
    internal static string EventOf(ResumeDecision d)
    {
        switch (d)
        {
            case ResumeDecision.Walk:
                return TripGrammar.SpotWalk;
            default:
                return TripGrammar.SpotSkipped;
        }
    }
}
