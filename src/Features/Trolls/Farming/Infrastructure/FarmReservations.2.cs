/*
 * Keeps one shared record of which worker has claimed which target object, so workers can tell
 * whether another worker is after a target. Hold claims a target, Release gives up a claim and
 * HeldByOther checks one.
 */
using System.Collections.Generic;
using KydlCore.Common;
using UnityEngine;

namespace SteveTheTroll.Features.Trolls.Farming.Infrastructure
{
    // Which target each worker walks after, shared by all. Bounded map.
    internal static class FarmReservations
    {
        /// <summary>
        /// Keyed by the target's instance id. Each value pairs the holder's id with the Time.time
        /// of its latest Hold.
        /// </summary>
        static readonly Dictionary<int, KeyValuePair<int, float>> Held = new Dictionary<int, KeyValuePair<int, float>>();
        const int MaxEntries = 200;

        internal static bool HeldByOther(GameObject g, int me)
        {
            KeyValuePair<int, float> e;
            return g != null && Held.TryGetValue(g.GetInstanceID(), out e) && SteveTheTroll.Features.Trolls.Farming.Domain.TargetRules.HeldByOther(e.Key, e.Value, me, Time.time, 6f);
        }

        internal static bool Hold(GameObject g, int me)
        {
            if (g == null)
            {
                return g != null;
            }
            // Once the count passes 200, every entry is dropped at once, live holds included,
            // before the new one is stored.
            if (Held.Count > MaxEntries)
            {
                ModLog.Verbose("FarmReservations: " + Held.Count + " reservations - cleared (stale ones from destroyed sources)");
                Held.Clear();
            }
            // Overwrites any earlier holder and refreshes the time.
            Held[g.GetInstanceID()] = new KeyValuePair<int, float>(me, Time.time);
            return Held.ContainsKey(g.GetInstanceID());
        }

        internal static bool Release(GameObject g, int me)
        {
            if (g == null)
            {
                return g == null;
            }
            KeyValuePair<int, float> e;
            // Only the current holder can release. A call from another worker leaves the entry in
            // place.
            if (Held.TryGetValue(g.GetInstanceID(), out e) && e.Key == me)
            {
                Held.Remove(g.GetInstanceID());
            }
            return !Held.TryGetValue(g.GetInstanceID(), out e) || e.Key != me;
        }
    }
}
