namespace SteveTheTroll.Features.Trolls.Combat.Domain
{
    /// <summary>The counter answers CounterRules.Respond gives.</summary>
    internal enum CounterResponse { Busy, Ignore, Slam, Chase }

    /// <summary>
    /// The counter answer of a tamed troll that was hit: busy, ignore, a slam, or - after an earlier slam within the calm time - a chase.
    /// </summary>
    internal static class CounterRules
    {
        /// <summary>
        /// What a troll does when hit.
        /// </summary>
        internal static CounterResponse Respond(bool busy, float now, float ignoreUntil, float lastResponse, bool slammedBefore, float calmSeconds)
        {
            if (busy) return CounterResponse.Busy;
            if (now < ignoreUntil) return CounterResponse.Ignore;
            // This must be strictly more than calmSeconds. Exactly at calmSeconds the troll still
            // chases.
            var calm = now - lastResponse > calmSeconds;
            // A hit after a calm pause, or a first hit, gives a slam. A quick repeat after a slam
            // gives a chase.
            return slammedBefore && !calm ? CounterResponse.Chase : CounterResponse.Slam;
        }
    }
}
