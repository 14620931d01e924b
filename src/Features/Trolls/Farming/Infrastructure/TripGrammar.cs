/*
 * Checks a list of trip events against phases 0 idle, 1 full, 2 walking to the depot, 3 unloaded
 * and 4 walking to the spot. Next gives the phase that follows an event, or -1 if the event is not
 * allowed there. Valid starts at idle and stops at the first rejected event. For example, "Full,
 * Unloaded" fails with "event 2 'Unloaded' after phase full is not allowed". LastDecision and
 * LastSpotEnd scan backwards for the latest decision and for how the latest spot walk ended.
 */
using System.Collections.Generic;

namespace SteveTheTroll.Features.Trolls.Farming.Infrastructure;

// The order a farming troll's trip events must come in, as a grammar.
internal static class TripGrammar
{
    internal const string Full = "Full";
    internal const string DepotWalk = "DepotWalk";
    internal const string Unloaded = "Unloaded";
    internal const string SpotWalk = "SpotWalk";
    internal const string SpotSkipped = "SpotSkipped";
    internal const string TripDone = "TripDone";
    internal const string SpotArrived = "SpotArrived";
    internal const string SpotGaveUp = "SpotGaveUp";
    internal const string SpotCancelled = "SpotCancelled";
    internal const string SpotSource = "SpotSource";
    internal const string SpotRemembered = "SpotRemembered";

    internal static bool Valid(IList<string> events, out string why)
    {
        int phase = 0;
        for (int i = 0; i < events.Count; i++)
        {
            string e = events[i];
            int next = Next(phase, e);
            if (next < 0)
            {
                why = "event " + (i + 1) + " '" + e + "' after phase " + PhaseName(phase) + " is not allowed";
                return false;
            }

            phase = e == SpotRemembered ? phase : next;
        }

        // A list may end in any phase and still count as valid, and an empty list is valid too.
        why = "";
        return true;
    }

    internal static int Next(int phase, string e)
    {
        switch (e)
        {
            case SpotRemembered:
                return phase;
            case Full:
                // Full is accepted in every phase and resets the trip to phase 1.
                return 1;
            case DepotWalk:
                // A depot walk may also start straight from idle, without Full.
                return phase == 0 || phase == 1 ? 2 : -1;
            case Unloaded:
                return phase == 2 ? 3 : -1;
            case SpotWalk:
                return phase == 3 ? 4 : -1;
            case TripDone:
            case SpotSkipped:
                return phase == 3 ? 0 : -1;
            case SpotArrived:
            case SpotGaveUp:
            case SpotSource:
            case SpotCancelled:
                return phase == 4 ? 0 : -1;
            // Any name that is not listed, including different capitalisation, is rejected.
            default:
                return -1;
        }
    }

    internal static string PhaseName(int phase)
    {
        switch (phase)
        {
            case 0:
                return "idle";
            case 1:
                return "full";
            case 2:
                return "walking to the depot";
            case 3:
                return "unloaded (decision due)";
            // Any other number, including negative ones, is named as walking to the spot.
            default:
                return "walking to the spot";
        }
    }

    internal static string LastDecision(IList<string> events)
    {
        for (int i = events.Count - 1; i >= 0; i--)
        {
            if (events[i] == SpotWalk || events[i] == SpotSkipped || events[i] == TripDone) { return events[i]; }
        }

        return "";
    }

    internal static string LastSpotEnd(IList<string> events)
    {
        for (int i = events.Count - 1; i >= 0; i--)
        {
            string e = events[i];
            if (e == SpotArrived || e == SpotGaveUp || e == SpotCancelled || e == SpotSource) { return e; }
            // If a SpotWalk comes before any end event, the latest walk is still open, so an empty
            // string is returned.
            if (e == SpotWalk) { return ""; }
        }

        return "";
    }
}
