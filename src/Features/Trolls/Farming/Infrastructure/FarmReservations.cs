using System.Collections.Generic;
using KydlCore.Common;
using SteveTheTroll.Features.Trolls.Farming.Domain;
using UnityEngine;

namespace SteveTheTroll.Features.Trolls.Farming.Infrastructure
{
    /// <summary>
    /// Soft reservations over a target object - which farmer owns a pickable or
    /// plant for the next few seconds - shared statically across farmers so the
    /// herd stops piling up on the same target.
    /// </summary>
    internal static class FarmReservations
    {
        #region values

        // Who reserved which instance and when; the held/expiry test is TargetRules'.
        private static readonly Dictionary<int, KeyValuePair<int, float>> Held =
            new Dictionary<int, KeyValuePair<int, float>>();
        /// <summary>
        /// Expired holds are never pruned one by one. They leave only by Release, by being
        /// overwritten, or by this cap.
        /// </summary>
        private const int MaxEntries = 200;
        /// <summary>How long a reservation holds.</summary>
        private const float ReservationSeconds = 6f;

        #endregion

        #region driver-facing

        /// <summary>True when <paramref name="g"/> is currently reserved by a troll that is not <paramref name="me"/>.</summary>
        internal static bool HeldByOther(GameObject g, int me)
        {
            // Keyed by Unity instance ID. Whether an entry still holds after ReservationSeconds is
            // decided by TargetRules.
            return g != null && Held.TryGetValue(g.GetInstanceID(), out KeyValuePair<int, float> r) &&
                TargetRules.HeldByOther(r.Key, r.Value, me, Time.time, ReservationSeconds);
        }

        /// <summary>
        /// Take the reservation on <paramref name="g"/> for troll <paramref name="me"/> (refreshes any existing
        /// hold, including its own). A no-op on a null target.
        /// </summary>
        internal static bool Hold(GameObject g, int me)
        {
            if (g == null) return false;
            // Past 200 entries, that is at 201, the whole map is dropped, live holds included.
            // Those targets look free until they are held again.
            if (Held.Count > MaxEntries)
            {
                ModLog.Verbose("FarmReservations: " + Held.Count + " reservations - cleared (stale ones from destroyed sources)");
                Held.Clear();
            }
            // The hold is overwritten whoever had it, so callers test HeldByOther first.
            Held[g.GetInstanceID()] = new KeyValuePair<int, float>(me, Time.time);
            return true;
        }

        /// <summary>
        /// Drop <paramref name="me"/>'s reservation on <paramref name="g"/> so others see it free.
        /// Only releases if <paramref name="me"/> still owns it.
        /// </summary>
        internal static bool Release(GameObject g, int me)
        {
            if (g == null) return true;
            // A hold taken over by another troll is left in place.
            if (Held.TryGetValue(g.GetInstanceID(), out KeyValuePair<int, float> r) && r.Key == me)
            {
                Held.Remove(g.GetInstanceID());
            }
            return !Held.TryGetValue(g.GetInstanceID(), out r) || r.Key != me;
        }

        #endregion
    }
}
