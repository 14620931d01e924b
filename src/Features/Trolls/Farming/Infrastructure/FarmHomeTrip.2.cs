using KydlCore.Common;
using SteveTheTroll.Configuration;
using SteveTheTroll.Features.Hubs.Domain;
using SteveTheTroll.Features.Hubs.Infrastructure;
using SteveTheTroll.Features.Trolls.Backpack.Infrastructure;
using SteveTheTroll.Features.Trolls.Contracts;
using SteveTheTroll.Features.Trolls.Home.Domain;
using SteveTheTroll.Features.Trolls.Home.Infrastructure;
using SteveTheTroll.Features.Trolls.Recovery.Infrastructure;
using SteveTheTroll.Features.Trolls.Taming.Infrastructure;
using SteveTheTroll.Presentation.Notifications;
using SteveTheTroll.Ui;
using UnityEngine;

namespace SteveTheTroll.Features.Trolls.Farming.Infrastructure
{
    // The trip home of a farming troll: walk to the bed or hub, unload a
    // full backpack at the depot there, then either stay home or walk
    // back to the spot it farmed.
    internal sealed class FarmHomeTrip
    {
        const float UnloadMetres = 10f;     // how near the depot it must be in order to unload
        const float UnloadStopMetres = 8f;  // how close it walks to the depot
        const float UnloadWalkSeconds = 60f; // walks longer than this unload where it is
        const float StuckHomeSeconds = 8f;   // walks that get no closer for this long are at home

        const float SpotMinMetres = 40f;     // a spot closer than this is not walked back to

        // A far destination is walked in stretches of at most this length
        // along the straight line towards it.
        const float WaypointMetres = 30f;

        readonly TrollFarmer _f;
        Vector3 _unloadAt;
        bool _unloading;
        float _unloadStart;
        float _homeBestAt;   // when the distance to home last meaningfully shrank
        float _homeBest = float.MaxValue; // closest the walk has come to home

        internal FarmHomeTrip(TrollFarmer farmer)
        {
            _f = farmer;
        }

        // The next stretch walked towards a far destination: at most the
        // waypoint distance along the line.
        internal static Vector3 Waypoint(Vector3 from, Vector3 to)
        {
            // Height is ignored, so the stretch runs along the ground, and the result keeps the
            // start's own y.
            Vector3 d = to - from;
            d.y = 0f;
            // Min keeps a near destination exact. From (0,0,0) to (90,5,0) gives (30,0,0); to
            // (12,0,0) gives (12,0,0). When from equals to, normalized is zero and from is
            // returned.
            return from + d.normalized * Mathf.Min(WaypointMetres, d.magnitude);
        }

        // Back to farming: clears the walk state of a home walk.
        internal bool Reset()
        {
            _unloading = false;
            _homeBest = float.MaxValue;
            return true;
        }

        // Walks home and waits there. Returns true while the go-home is
        // in effect. When the destination - bed or hub - gets no closer
        // for a few seconds near the bed, the troll counts as at home.
        internal bool GoHome(MonsterAI ai, float dt)
        {
            ITrollMovement movement = _f.Movement;
            Character me = _f.GetComponent<Character>();
            PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            bool hasBed = profile != null && profile.HaveCustomSpawnPoint();
            Vector3 home;
            // With no bed, Vector3.zero is passed as the bed position. The hub anchor, if any, is
            // written into home.
            bool hasHome = HubRegistry.Anchor(me, hasBed ? profile.GetCustomSpawnPoint() : Vector3.zero, out home);

            if (!hasBed && !hasHome)
            {
                ModLog.Info("TrollFarmer: " + TrollTaming.Tag(_f) + " has no bed or Troll Hub to go to - stays here");
                ai.SetPatrolPoint();
                _f.Remove();
                return hasBed || hasHome;
            }

            // Once an unload is planned, every later tick goes to Unload, and home progress is no
            // longer tracked.
            if (_unloading)
            {
                return Unload(ai, dt, home);
            }

            float dist = Vector3.Distance(_f.transform.position, home);
            // The 0.5 m margin keeps small jitter from restarting the stuck timer. The first tick
            // always records, since _homeBest starts at float.MaxValue.
            if (dist < _homeBest - 0.5f)
            {
                _homeBest = dist;
                _homeBestAt = Time.time;
            }

            // A walk that stops making progress near the bed is a troll stuck somewhere.
            bool stuckHome = dist <= TrollDepot.MaxFromBed && (Time.time - _homeBestAt) > StuckHomeSeconds;
            float homeRadius = ModSettings.HomeRadius.Value;
            // There are three ways to count as home: within the home radius plus 1 m; full and
            // within depot reach of the bed; or stuck near the bed.
            bool atHome = dist <= homeRadius + 1f || (_f.IsFull && dist <= TrollDepot.MaxFromBed) || stuckHome;
            if (!atHome)
            {
                long hubKeyA, hubKeyB;
                TrollRecovery.KeyOfHub(home, out hubKeyA, out hubKeyB);
                // While recovery handles this tick, no walking is done here.
                if (TrollRecovery.Of(_f).Tick(dt, home, hubKeyA, hubKeyB, false, true, null))
                {
                    return true;
                }

                // A far destination is walked to waypoint by waypoint.
                if (dist > 80f)
                {
                    movement.MoveTo(dt, Waypoint(_f.transform.position, home), 0.5f, true);
                }
                else
                {
                    movement.MoveTo(dt, home, homeRadius, false);
                }
                return !atHome;
            }

            // Arriving ends recovery for this walk.
            TrollRecovery guard = _f.GetComponent<TrollRecovery>();
            if (guard != null)
            {
                guard.Reached();
            }

            if (stuckHome && dist > homeRadius + 1f && !_f.IsFull)
            {
                ModLog.Info("TrollFarmer: " + TrollTaming.Tag(_f) + " gets no closer to the bed than " + dist.ToString("F1") + " m - counts as home");
            }

            // A full backpack turns arrival into an unload walk. Returning true with _unloading
            // set sends the next tick into Unload.
            if (_f.IsFull)
            {
                Vector3 unload;
                if (TrollDepot.Plan(me, home, TrollTaming.Owner(me), out unload))
                {
                    _unloading = true;
                    _unloadAt = unload;
                    _unloadStart = Time.time;
                    return true;
                }

                // No room to put it - try again in a while and say so.
                TrollIdle.RetrySoon(me);
                // Without a depot spot the troll still falls through below: it stops and waits at
                // home, still full.
                if (_f.IsMine())
                {
                    Notify.Show(Loc.T("stevethetroll_depot_nospot", _f.Shown(), HubRegistry.DestinationName(me)), Notify.Kind.Warn);
                }
            }

            movement.Stop();
            ai.SetPatrolPoint();
            ModLog.Info("TrollFarmer: " + TrollTaming.Tag(_f) + " is at its destination (" + HubRegistry.DestinationName(me) + ", " + dist.ToString("F1") + " m) - waits");
            if (!_f.Auto)
            {
                Notify.Show(Loc.T("stevethetroll_farm_home", _f.Shown(), HubRegistry.DestinationName(me)), Notify.Kind.Farm);
            }
            // Arrival ends the go-home, whether or not the depot had room.
            _f.Remove();
            return atHome;
        }

        // The step on the way to the depot: walk there; arrived or walked
        // too long, empty the backpack into the depot, then decide whether
        // to stay home or walk back to the spot.
        bool Unload(MonsterAI ai, float dt, Vector3 bed)
        {
            Vector3 delta = _unloadAt - _f.transform.position;
            delta.y = 0f;
            // The timeout counts from when the unload was planned, not from the start of the trip
            // home.
            bool timedOut = Time.time - _unloadStart > UnloadWalkSeconds;
            // The distance is horizontal only. It walks to within 8 m, inside the 10 m needed to
            // unload, so a finished walk lands in range. After 60 s it unloads wherever it stands.
            if (delta.magnitude > UnloadMetres && !timedOut)
            {
                _f.Movement.MoveTo(dt, _unloadAt, UnloadStopMetres, false);
                return _unloading;
            }

            _f.Movement.Stop();
            ai.SetPatrolPoint();

            Character me = _f.GetComponent<Character>();
            int overflow;
            // overflow is what did not fit. It goes into both the message and the stay-or-resume
            // decision.
            int moved = TrollDepot.Unload(me, bed, TrollTaming.Owner(me), out overflow);
            ModLog.Info("TrollFarmer: " + TrollTaming.Tag(_f) + " unloaded " + moved + " stack(s) at the depot (" + delta.magnitude.ToString("F1") + " m" + (timedOut ? ", walked too long" : "") + "), " + overflow + " left");
            if (_f.IsMine())
            {
                Notify.Show(overflow > 0 ? Loc.T("stevethetroll_depot_full", _f.Shown(), overflow.ToString()) : Loc.T("stevethetroll_depot_done", _f.Shown(), moved.ToString()),
                    overflow > 0 ? Notify.Kind.Warn : Notify.Kind.Farm);
            }

            // Resuming can still fall through to Remove when ResumeAtSpot declines. Then the troll
            // ends the trip at home.
            switch (HomeRules.AfterUnloading(overflow, TrollHome.OwnerWears(me)))
            {
                case AfterUnload.ResumeSpot:
                    if (ResumeAtSpot())
                    {
                        return true;
                    }
                    break;
                case AfterUnload.StayHome:
                    // Staying home clears both flags, so the next go-home starts afresh rather
                    // than unloading again.
                    _f.IsFull = false;
                    _unloading = false;
                    ModLog.Info("TrollFarmer: " + TrollTaming.Tag(_f) + " emptied its backpack at home - the owner wears no slippers, it stays home");
                    return true;
            }
            _f.Remove();
            return moved >= 0;
        }

        // Back to the spot it farmed, with an empty backpack. A spot
        // closer than SpotMinMetres is not walked back to, nor is one the
        // troll's hub does not allow farming at.
        bool ResumeAtSpot()
        {
            Vector3 spot;
            // No spot is stored on this ZDO, or the view is invalid, so there is nothing to walk
            // back to.
            if (!_f.Spots.Spot(out spot))
            {
                return spot != Vector3.zero;
            }

            Vector3 delta = spot - _f.transform.position;
            delta.y = 0f;
            // A spot under 40 m away is too close to bother. The troll ends its trip at home
            // instead.
            if (delta.magnitude < SpotMinMetres)
            {
                return delta.magnitude >= SpotMinMetres;
            }
            Character me = _f.GetComponent<Character>();
            HubInfo hub = HubRegistry.For(me);
            if (hub != null && !HubRules.FarmAllowed(true, HubGeometry.Flat(spot - hub.Pos)))
            {
                return hub == null;
            }
            ZDO owner = TrollTaming.Zdo(me);
            // The focus stored on the ZDO is re-applied, so the resumed job keeps the same target
            // kind.
            string focus = owner != null ? TrollFocus.Normalize(owner.GetString("stt_focus", "")) : "";
            _f.Setup(focus, spot, false);
            _f.IsFull = false;
            // Reset runs before StartTravel so no stale unload or stuck state carries into the
            // next home trip.
            Reset();
            _f.Auto = true;
            _f.StartTravel(spot, true);
            ModLog.Info("TrollFarmer: " + TrollTaming.Tag(_f) + " emptied its backpack - walks " + delta.magnitude.ToString("F0") + " m back to where it farmed (" + spot.ToString("F0") + ")" + (focus.Length > 0 ? ", focus '" + focus + "'" : ""));
            return _f.Travelling;
        }
    }
}
