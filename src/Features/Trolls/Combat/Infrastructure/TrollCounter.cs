using System.Collections.Generic;
using KydlCore.Common;
using SteveTheTroll.Configuration;
using SteveTheTroll.Features.Trolls.Combat.Domain;
using SteveTheTroll.Features.Trolls.Farming.Infrastructure;
using SteveTheTroll.Features.Trolls.Orders.Infrastructure;
using UnityEngine;

namespace SteveTheTroll.Features.Trolls.Combat.Infrastructure
{
    /// <summary>State of a troll that got hit while it worked: a hit is answered with ground slams toward the attacker and then a chase, as CounterRules decides; once the answer is done the troll ignores hits for a quiet time and goes back to work.</summary>
    internal static class TrollCounter
    {
        /// <summary>Ground slams toward the attacker in a first answer.</summary>
        private const int CounterSlams = 3;
        /// <summary>Seconds CounterRules is given as the calm span between answers.</summary>
        private const float CalmSeconds = 60f;
        private sealed class State
        {
            internal float IgnoreUntil;
            /// <summary>
            /// Starting far in the past means the first hit is never within the calm span.
            /// </summary>
            internal float LastResponse = -999f;
            internal bool Slammed;
            internal float LastIgnoredLog = -999f;
        }
        private static readonly Dictionary<int, State> States = new Dictionary<int, State>();
        /// <summary>The troll's state, created on demand; the table is cleared past 200 entries so destroyed trolls do not pile up.</summary>
        private static State Of(Character troll)
        {
            // Keyed by Unity instance id, which is only unique while the object lives.
            int key = troll.GetInstanceID();
            State state;
            if (!States.TryGetValue(key, out state))
            {
                state = new State();
                States[key] = state;
                // The clear also drops the state just added, so this troll's returned state is no
                // longer stored and the next call starts fresh.
                if (States.Count > 200) States.Clear();
            }

            return state;
        }
        /// <summary>True while the troll ignores hits.</summary>
        internal static bool Ignoring(Character troll)
        {
            State state;
            // A troll without stored state does not ignore hits.
            return troll != null && States.TryGetValue(troll.GetInstanceID(), out state) && Time.time < state.IgnoreUntil;
        }

        /// <summary>Handles a hit and reports which action was chosen: none, not owner, busy, ignore, slam or chase. A first answer slams the ground toward the attacker; otherwise, or when no slam could start, the troll chases the attacker.</summary>
        internal static string OnHit(Character troll, Character attacker)
        {
            if (troll == null || attacker == null || troll.IsDead()) return "none";
            ZNetView netView = troll.GetComponent<ZNetView>();
            // Only the owner of the network object acts on a hit, so two clients never answer the
            // same hit.
            if (netView == null || !netView.IsValid() || !netView.IsOwner()) return "not owner";

            // A running rage, slam or chase component means an answer is already under way.
            bool busy = troll.GetComponent<TrollRage>() != null || troll.GetComponent<TrollSlam>() != null
                     || troll.GetComponent<TrollChase>() != null;

            State state = Of(troll);
            float now = Time.time;
            CounterResponse response = CounterRules.Respond(busy, now, state.IgnoreUntil, state.LastResponse, state.Slammed, CalmSeconds);
            if (response == CounterResponse.Busy) return "busy";
            if (response == CounterResponse.Ignore)
            {
                // The ignore note is logged at most once every 5 seconds per troll.
                if (now - state.LastIgnoredLog > 5f)
                {
                    state.LastIgnoredLog = now;
                    ModLog.Verbose("TrollCounter: " + TrollOrders.Shown(troll) + " ignores the hit of " + attacker.name + " - keeps working (" + (state.IgnoreUntil - now).ToString("F0") + " s left)");
                }

                return "ignore";
            }

            state.LastResponse = now;
            // Hits are ignored with no end until Done sets the real quiet time once the answer
            // finishes.
            state.IgnoreUntil = float.MaxValue;
            if (response == CounterResponse.Slam)
            {
                state.Slammed = true;
                // The slam may fail to start; that falls through to a chase so the hit is still
                // answered.
                if (TrollSlam.Begin(troll, null, attacker.transform.position, 1, TrollCounter.CounterSlams, true) != null)
                {
                    ModLog.Info("TrollCounter: " + TrollOrders.Shown(troll) + " hit by " + attacker.name + " - " + CounterSlams + " ground slams, then back to work");
                    return "slam";
                }
            }

            TrollChase.Begin(troll, attacker, false);
            ModLog.Info("TrollCounter: " + TrollOrders.Shown(troll) + " hit again by " + attacker.name + " after the quiet time - goes for it");
            return "chase";
        }
        /// <summary>Ends the answer: starts the quiet time, drops the guard target and sends the farmer back to its ordered source or the nearest one. Returns the time the quiet time ends; 0 for no troll.</summary>
        internal static float Done(Character troll)
        {
            if (troll == null) return 0f;
            State state = Of(troll);
            // The quiet time is counted from when the answer ends, not from the hit.
            state.IgnoreUntil = Time.time + ModSettings.CounterIgnoreSeconds.Value;
            TrollGuard.Forget(troll);
            MonsterAI ai = troll.GetComponent<MonsterAI>();
            if (ai != null) TrollGuard.ClearTarget(ai);
            TrollFarmer farmer = troll.GetComponent<TrollFarmer>();
            // Retarget reports whether the farmer went back to an ordered source; false also
            // covers a troll with no farmer.
            bool ordered = farmer != null && farmer.Retarget();
            ModLog.Info("TrollCounter: " + TrollOrders.Shown(troll) + " back to " + (farmer == null ? "what it did" : (ordered ? "its ordered source" : "farming (nearest source from here)")) + ", ignores hits for " + ModSettings.CounterIgnoreSeconds.Value.ToString("0") + " s");
            return state.IgnoreUntil;
        }
        /// <summary>End of the owner's guard chase: cleans up like Done, without a quiet time. True when the troll has a farmer.</summary>
        internal static bool GuardDone(Character troll)
        {
            // Unlike Done, IgnoreUntil is left as it was, so a following hit is judged with no new
            // quiet time.
            if (troll == null) return false;
            TrollGuard.Forget(troll);
            MonsterAI ai = troll.GetComponent<MonsterAI>();
            if (ai != null) TrollGuard.ClearTarget(ai);
            TrollFarmer farmer = troll.GetComponent<TrollFarmer>();
            bool ordered = farmer != null && farmer.Retarget();
            ModLog.Info("TrollCounter: " + TrollOrders.Shown(troll) + " guard chase over - back to " + (farmer == null ? "what it did" : (ordered ? "its ordered source" : "farming (nearest source from here)")));
            return farmer != null;
        }
    }
}
