using UnityEngine;
using KydlCore.Common;
using KydlCore.Features.Diagnostics.Contracts;

namespace SteveTheTroll.Features.Trolls.Registry.Infrastructure
{
    // The recorder's view of troll objects: a tracked troll carries facts worth reading
    // until it is untracked.
    internal static class TrollFlight
    {
        // Entered into the recorder with facts read off it when they are wanted: its guard
        // state, what it farms, which of its walks run and whether it is held.
        internal static bool Track(Character troll, string label)
        {
            // The facts lambda runs later, possibly after the troll is destroyed; Facts reports
            // that as "gone".
            var added = FlightRecorder.Track(troll, label, () => Facts(troll));
            ModLog.Every("TrollFlight.track", 60, "TrollFlight: tracking " + label + " -> " + added +
                         " (" + FlightRecorder.TrackedCount + " object(s) tracked)");
            return added;
        }

        internal static bool Untrack(Character troll)
        {
            // A null troll never reaches the recorder and counts as not tracked.
            var removed = troll != null && FlightRecorder.Untrack(troll);
            ModLog.Decision("TrollFlight.untrack", removed ? "untracked" : "not tracked",
                "troll " + (troll != null ? Taming.Infrastructure.TrollTaming.Tag(troll) : "gone"));
            return removed;
        }

        internal static string Facts(Character troll)
        {
            // Unity's null check also catches a destroyed troll, which the deferred lambda can
            // meet.
            if (troll == null) return "gone";
            var farming = Farming.Infrastructure.TrollFarming.Farming(troll);
            // The component checks report presence only, not state.
            return Combat.Infrastructure.TrollGuard.Describe(troll) +
                   ", farming '" + farming + "'" +
                   ", walk-back " + (troll.GetComponent<Home.Infrastructure.TrollReturn>() != null) +
                   ", chase " + (troll.GetComponent<Combat.Infrastructure.TrollChase>() != null) +
                   ", rage " + (troll.GetComponent<Combat.Infrastructure.TrollRage>() != null) +
                   ", " + Home.Infrastructure.TrollHold.Describe(troll);
        }
    }
}
