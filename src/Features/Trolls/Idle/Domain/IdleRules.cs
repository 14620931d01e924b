using System;

namespace SteveTheTroll.Features.Trolls.Farming.Domain
{
    /// <summary>What IdleRules.Gate lets the idle tick do with one troll: count idle time, leave it alone, send it to unload, or say why a full troll stays busy.</summary>
    internal enum IdleGate { Continue, Skip, Unload, Blocked }

    /// <summary>The rule text of the idle controller: when it may unload and where it wanders, with the world handed in.</summary>
    internal static class IdleRules
    {
        /// <summary>Seconds the troll looks around before it moves off on its own.</summary>
        internal const float WanderSeconds = 10f;

        /// <summary>Metres it must have moved in those seconds to count as wandering.</summary>
        internal const float WanderMetres = 6f;

        /// <summary>The status and wave texts; WhyBusy routes to them.</summary>
        internal const string FollowReason = "has a follow target";
        /// <summary>The farmer gate.</summary>
        internal const string FarmReason = "TrollFarmer is active";
        /// <summary>The height band one unload search accepts, in metres up or down from the troll.</summary>
        internal const float MaxHeightDiff = 12f;

        /// <summary>The farmer is unloading.</summary>
        internal const string UnloadingReason = "TrollFarmer is unloading";
        /// <summary>The slipper gate: no slippers means no work at all.</summary>
        internal const string NoSlippersReason = "owner does not wear the slippers";

        /// <summary>
        /// The arrival reason when the troll is still walking to its tamer.
        /// </summary>
        internal const string ArrivalReason = "still walking to its tamer (TrollArrival)";

        /// <summary>The troll is fighting.</summary>
        internal const string FightReason = "fighting";

        /// <summary>Whether the troll currently has a job; null when it has none.</summary>
        internal static string BusyReason(bool hasFarmer, bool farmerUnloading, bool arriving, bool ownerWears,
                                          bool follow, bool fighting)
        {
            // An unloading farmer stays with the farmer.
            if (hasFarmer && farmerUnloading) return UnloadingReason;
            // No slippers, no work on the farm at all.
            if (!ownerWears) return NoSlippersReason;
            // The order sets which reason wins: unloading beats missing slippers, which beats
            // farming, then arrival, follow and fighting.
            if (hasFarmer) return FarmReason;
            if (arriving) return ArrivalReason;
            if (follow) return FollowReason;
            if (fighting) return FightReason;
            return null;
        }

        /// <summary>True when the troll is roughly level with the searched spot, within MaxHeightDiff up or down.</summary>
        internal static bool Reachable(float heightDiff)
        {
            // The band is inclusive: a difference of exactly 12 up or down still counts as
            // reachable.
            return Math.Abs(heightDiff) <= MaxHeightDiff;
        }

        /// <summary>What time lets the troll do right now. A busy troll is simply left alone, except the follower and the farmer: they still unload when full, and never twice inside their own back-off.</summary>
        internal static IdleGate Gate(string busyReason, bool full, bool triedRecently)
        {
            // A busy follower or farmer that is full still gets through to the unload checks; any
            // other busy reason skips outright.
            if (busyReason != null && !(full && (busyReason == FollowReason || busyReason == FarmReason)))
                return IdleGate.Skip;
            if (!full) return IdleGate.Continue;
            if (!triedRecently) return IdleGate.Unload;
            return IdleGate.Skip;
        }

        /// <summary>
        /// Both thresholds must be met: at least 10 seconds, and strictly more than 6 metres, with
        /// no job.
        /// </summary>
        internal static bool Wanders(bool hasJob, float movedMetres, float seconds)
        {
            return !hasJob && seconds >= WanderSeconds && movedMetres > WanderMetres;
        }
    }
}
