/*
 * Walks a tamed troll that has strayed too far from its owner's hub back towards that hub, then
 * returns it to the farm AI on arrival. Check is the entry point. It finds the hub through Target.
 * If a TrollReturn is already attached, it refreshes that component's hub. Otherwise it asks the
 * shared HubReturnPipeline whether a walk should start, and if so it attaches this component and
 * removes the TrollFarmer. Step then moves the walk forward one call at a time, asking the same
 * pipeline whether to go on, yield, cancel or finish, and lets TrollRecovery take over movement
 * when it needs to. Arrived ends the walk, destroys the component and sends either an unload order
 * or a farm-focus order.
 */
using System.Collections.Generic;
using KydlCore.Common;
using SteveTheTroll.Configuration;
using SteveTheTroll.Features.Hubs.Application;
using SteveTheTroll.Features.Hubs.Domain;
using SteveTheTroll.Features.Hubs.Infrastructure;
using SteveTheTroll.Features.Trolls.Backpack.Infrastructure;
using SteveTheTroll.Features.Trolls.Combat.Infrastructure;
using SteveTheTroll.Features.Trolls.Core;
using SteveTheTroll.Features.Trolls.Farming.Infrastructure;
using SteveTheTroll.Features.Trolls.Orders.Commands;
using SteveTheTroll.Features.Trolls.Recovery.Infrastructure;
using SteveTheTroll.Features.Trolls.Taming.Infrastructure;
using SteveTheTroll.Presentation.Notifications;
using SteveTheTroll.Ui;
using UnityEngine;

namespace SteveTheTroll.Features.Trolls.Home.Infrastructure
{
    /// <summary>
    /// A troll that sits farther from its hub than the leash walks back to the farm zone under its own power.
    /// </summary>
    internal sealed class TrollReturn : MonoBehaviour
    {
        /// <summary>
        /// Shared by every troll. Each call builds a fresh HubReturnInput from that troll's current
        /// facts, and the Start and Step decisions are made from it.
        /// </summary>
        private static readonly HubReturnPipeline Returns = new HubReturnPipeline(null);

        private static readonly Dictionary<int, float> Said = new Dictionary<int, float>();
        /// <summary>
        /// Keyed by instance id. Holds the Time.time after which the reason a troll does not walk
        /// back may be logged again for that troll.
        /// </summary>
        private static readonly Dictionary<int, float> WhyLogged = new Dictionary<int, float>();

        /// <summary>
        /// The farthest a single MoveTo target lies ahead of the troll; see the waypoint in Step.
        /// </summary>
        private const float WaypointMetres = 30f;

        // The troll is driven the same way as the owner follow and the unload walk: MoveTo towards
        // the hub a little at a time.
        private TrollContext _ctx;
        /// <summary>
        /// Check refreshes this on every call while the walk runs, so a new assignment or a
        /// different nearest hub redirects the walk. It can become null, and Step then reports
        /// HasHub false.
        /// </summary>
        private HubInfo _hub;
        /// <summary>
        /// _nextLog limits the progress log to once every 30 s. _start is when the walk began and
        /// gives the elapsed seconds in the logs.
        /// </summary>
        private float _nextLog, _start;

        #region Asking

        /// <summary>The nearest hub of this owner's, and how far off the troll already is.</summary>
        internal static HubInfo Target(Character c, out float distance)
        {
            // Callers see -1 when an early return leaves them with no hub.
            distance = -1f;
            ZDO zdo = TrollTaming.Zdo(c);
            if (zdo == null || !ModSettings.HubsOn) return null;
            long owner = TrollTaming.Owner(c);
            if (owner == 0L) return null;
            HubInfo hub = null;
            // An assigned hub number above zero takes priority. If no hub with that number is
            // found for this owner, the nearest hub is used instead.
            int assigned = zdo.GetInt("stt_hub_assign", 0);
            if (assigned > 0) hub = HubRegistry.Find(owner, assigned);
            if (hub == null) hub = HubRegistry.Nearest(owner, c.transform.position, out distance);
            // The distance is recomputed as a flat distance to whichever hub was chosen, so an
            // assigned hub reports its own distance rather than the nearest hub's.
            if (hub != null) distance = HubGeometry.Flat(hub.Pos - c.transform.position);
            return hub;
        }

        /// <summary>True when the troll is off walking back - the AI runs this instead of wandering.</summary>
        internal static bool Check(Character c, MonsterAI ai)
        {
            if (c == null || ai == null) return false;
            TrollReturn existing = c.GetComponent<TrollReturn>();
            HubInfo hub = Target(c, out float distance);
            // Returns true even when the refreshed hub is null. In that case Step passes HasHub
            // false to the pipeline.
            if (existing != null) { existing._hub = hub; return true; }    // keep it pointed at the current home while it walks
            if (!HubRules.ShouldReturn(hub != null, distance, false)) return false;

            TrollFarmer farmer = c.GetComponent<TrollFarmer>();
            ZNetView nv = c.GetComponent<ZNetView>();
            // Start weighs each reason not to walk: whether this client owns the network view, a
            // follow order, an arrival in progress, the slippers, a fight or rage, and an unload
            // under way.
            var start = Returns.Start(new HubReturnInput
            {
                TrollOwner = nv != null && nv.IsValid() && nv.IsOwner(),
                HasHub     = hub != null,
                Distance   = distance,
                FollowOrder = ai.GetFollowTarget() != null,
                Arriving   = c.GetComponent<TrollArrival>() != null,
                OwnerWears = TrollHome.OwnerWears(c),
                Fighting   = ai.GetTargetCreature() != null || c.GetComponent<TrollRage>() != null,
                Unloading  = farmer != null && farmer.Unloading,
            });
            if (!start.IsSuccess || !start.Value)
            {
                // Out of the zone but walking none of the way back - say why, once every 10 s per troll
                // (not every tick of the AI).
                int id = c.GetInstanceID(); float t;
                // TryGetValue fails for a troll that was never logged, so its first refusal is
                // logged at once.
                if (!WhyLogged.TryGetValue(id, out t) || Time.time >= t)
                {
                    WhyLogged[id] = Time.time + 10f;
                    Character builder = ai.GetTargetCreature();
                    ModLog.Verbose("TrollReturn: " + TrollTaming.Tag(c) + " is " + distance.ToString("F0") + " m from " + hub.Name +
                        " but does not walk back - owner here " + (nv != null && nv.IsValid() && nv.IsOwner()) +
                        ", follow order " + (ai.GetFollowTarget() != null) + ", arriving " + (c.GetComponent<TrollArrival>() != null) +
                        ", owner wears slippers " + TrollHome.OwnerWears(c) +
                        ", AI target " + (builder != null ? builder.name : "none") +
                        ", rage " + (c.GetComponent<TrollRage>() != null) + ", unloading " + (farmer != null && farmer.Unloading) +
                        (start.IsSuccess ? "" : ", pipeline error"));
                }
                return false;
            }
            if (farmer != null) Object.Destroy(farmer);   // the farm AI would undo this step
            TrollReturn willWalk = c.gameObject.AddComponent<TrollReturn>();
            willWalk._hub = hub;
            willWalk._start = Time.time;
            // Arrived calls SetPatrolPoint again at the hub, so wandering resumes there.
            ai.SetPatrolPoint();
            ModLog.Info("TrollReturn: " + TrollTaming.Tag(c) + " is " + distance.ToString("F0") + " m from " + hub.Name +
                " (more than " + 1000f.ToString("0") + " m) and has no follow order - walks back to the " + 950f.ToString("0") + " m farm zone");
            Player local = Player.m_localPlayer;
            // The notification appears only on the client of the troll's owner.
            if (local != null && TrollTaming.Owner(c) == local.GetPlayerID())
                Notify.Show(Loc.T("stevethetroll_hub_return", TrollTaming.ShownName(willWalk), distance.ToString("0"), hub.Name, 950f.ToString("0")),
                    Notify.Kind.Farm);
            return true;
        }

        #endregion

        #region Walking

        internal bool Step(MonsterAI ai, float dt)
        {
            Character c = GetComponent<Character>();
            if (c == null || c.IsDead()) { Object.Destroy(this); return false; }
            TrollRecovery recovery = TrollRecovery.Of(this);
            // When recovery is busy but Continue returns false, the normal step below still runs
            // in the same call.
            if (recovery.Busy && recovery.Continue(dt)) return true;   // recovery is under way - MoveTo's push would fight it

            // Set to -1 once the hub is gone; the pipeline also receives HasHub false in that
            // case.
            float distance = _hub != null ? HubGeometry.Flat(_hub.Pos - transform.position) : -1f;
            // Counts more as fighting than Check does: a chase or a slam also counts.
            bool fighting = ai.GetTargetCreature() != null || GetComponent<TrollRage>() != null || GetComponent<TrollChase>() != null ||
                GetComponent<TrollSlam>() != null;
            ZNetView nv = GetComponent<ZNetView>();
            // While walking, Arriving and Unloading are fixed at false and OwnerWears at true.
            // Only ownership, hub, distance, follow order and fighting decide the step.
            var step = Returns.Step(new HubReturnInput
            {
                TrollOwner  = nv != null && nv.IsValid() && nv.IsOwner(),
                HasHub      = _hub != null,
                Distance    = distance,
                FollowOrder = ai.GetFollowTarget() != null,
                Arriving    = false,
                OwnerWears  = true,
                Fighting    = fighting,
                Unloading   = false,
            });
            // A pipeline error keeps the component attached, so the next call tries again. Any
            // other failure ends the walk.
            if (step.Status == KydlCore.Core.ResponseStatus.Error) return false;
            if (!step.IsSuccess)
            {
                ModLog.Info("TrollReturn: " + TrollTaming.Tag(c) + " lost its hub - stops walking back");
                Object.Destroy(this); return false;
            }

            switch (step.Value)
            {
                case HubRules.ReturnStep.Cancel:
                    ModLog.Info("TrollReturn: " + TrollTaming.Tag(c) + " got a follow order - stops walking back");
                    Object.Destroy(this); return false;
                // Yield keeps the component attached and returns false for this call only.
                case HubRules.ReturnStep.Yield: return false;
                case HubRules.ReturnStep.Done:
                    Arrived(c, ai, distance);
                    return true;
            }

            if (Time.time >= _nextLog)
            {
                // Limits the progress log to once every 30 s per troll.
                _nextLog = Time.time + 30f;
                ModLog.Verbose("TrollReturn: " + TrollTaming.Tag(c) + " " + distance.ToString("F0") + " m from " + _hub.Name +
                    ", walking back for " + (Time.time - _start).ToString("F0") + " s");
            }

            // A waypoint 30 m along the way, re-aimed at the hub every step.
            Vector3 dir = _hub.Pos - transform.position; dir.y = 0f;
            // With the hub 80 m away, the waypoint is 30 m along the flat direction. With the hub
            // 12 m away, the waypoint is the hub's flat position at the troll's height. At zero
            // distance the normalized direction is zero, so the waypoint is the troll's own
            // position.
            Vector3 waypoint = transform.position + dir.normalized * Mathf.Min(WaypointMetres, dir.magnitude);

            TrollRecovery.KeyOfHub(_hub.Pos, out long gx, out long gy);
            // Recovery gets the hub and its grid key first. When it takes the step, MoveTo is
            // skipped so the two movements do not push against each other.
            if (recovery.Tick(dt, _hub.Pos, gx, gy, false, true)) return true;

            // Created once per component, on the first call that reaches movement.
            if (_ctx == null) _ctx = new TrollContext(c);
            Features.Trolls.Contracts.ITrollMovement drive = _ctx.Capabilities.Movement;
            if (drive != null) drive.MoveTo(dt, waypoint, 0.5f, true);
            return true;
        }

        /// <summary>At the hub - give the wander AI its normal job back.</summary>
        private void Arrived(Character c, MonsterAI ai, float distance)
        {
            ai.StopMoving();
            ai.SetPatrolPoint();   // back to wandering here
            TrollRecovery recovery = GetComponent<TrollRecovery>();
            // The recovery component is told the walk reached its goal, if the troll has one.
            if (recovery != null) recovery.Reached();
            ModLog.Info("TrollReturn: " + TrollTaming.Tag(c) + " is back inside the farm zone of " + _hub.Name + " (" +
                distance.ToString("F0") + " m, " + (Time.time - _start).ToString("F0") + " s) - farms again");
            // The hub name is read before Destroy, so the notification below uses the hub that was
            // reached.
            string hubName = _hub.Name;
            Player local = Player.m_localPlayer;
            if (local != null && TrollTaming.Owner(c) == local.GetPlayerID())
                Notify.Show(Loc.T("stevethetroll_hub_return_done", TrollTaming.ShownName(this), hubName), Notify.Kind.Farm);
            // A full backpack is unloaded now; otherwise the troll goes back to its farm focus.
            ZDO zdo = TrollTaming.Zdo(c);
            // An empty focus is used when the troll has no ZDO.
            string focus = zdo != null ? TrollFocus.Normalize(zdo.GetString("stt_focus", "")) : "";
            // A full backpack is checked through the cached read with 5f. When it is full,
            // UnloadCommand is sent; otherwise FarmFocusCommand restores the stored focus.
            bool full = zdo != null && BackpackStore.IsFullCached(zdo, 5f);
            Object.Destroy(this);   // back in the zone - the normal farm AI takes over
            if (full) TrollOrderService.Send(new UnloadCommand(c));
            else TrollOrderService.Send(new FarmFocusCommand(c, focus, true));
        }

        #endregion
    }
}
