using System;
using System.Collections.Generic;
using KydlCore.Common;
using SteveTheTroll.Configuration;
using SteveTheTroll.Features.Hubs.Domain;
using SteveTheTroll.Features.Hubs.Infrastructure;
using SteveTheTroll.Features.Trolls.Backpack.Infrastructure;
using SteveTheTroll.Features.Trolls.Contracts;
using SteveTheTroll.Features.Trolls.Farming.Domain;
using SteveTheTroll.Features.Trolls.Home.Domain;
using SteveTheTroll.Features.Trolls.Home.Infrastructure;
using SteveTheTroll.Features.Trolls.Recovery.Infrastructure;
using SteveTheTroll.Features.Trolls.Taming.Infrastructure;
using SteveTheTroll.Presentation.Notifications;
using SteveTheTroll.Ui;
using UnityEngine;

namespace SteveTheTroll.Features.Trolls.Farming.Infrastructure
{
    /// <summary>
    /// A farmer's trip home and its unload at the depot.
    ///
    /// Home is the troll's hub when it has one, else the owner's bed: the
    /// trip asks <see cref="HubRegistry"/> <c>.Anchor</c> with the bed's spawn
    /// point as the fallback.
    /// </summary>
    internal sealed class FarmHomeTrip
    {
        #region values

        /// <summary>Distance to the depot spot that counts as arrived.</summary>
        private const float UnloadMetres = 10f;
        /// <summary>Stopping distance of the walk to the depot spot.</summary>
        private const float UnloadStopMetres = 8f;
        /// <summary>
        /// Limit on a depot walk. A chest looks straight-line reachable and often
        /// is not - across water, through a fence - and the trip home must not
        /// wait on a place the troll cannot get to.
        /// </summary>
        private const float UnloadWalkSeconds = 60f;

        /// <summary>Seconds the nearest distance to home must stay unbeaten,
        /// within the carry radius, before the troll counts as home.</summary>
        private const float StuckHomeSeconds = 8f;
        /// <summary>How far one waypoint toward a far home lies.</summary>
        private const float WaypointMetres = 30f;

        private readonly TrollFarmer _f;
        private Vector3 _unloadAt;
        private bool _unloading;
        /// <summary>When the depot walk began.</summary>
        private float _unloadStart;
        /// <summary>Closest distance to home so far - a walk toward home that
        /// makes no progress for <see cref="StuckHomeSeconds"/> counts as home.</summary>
        private float _homeBest = float.MaxValue;
        /// <summary>When <see cref="_homeBest"/> last improved.</summary>
        private float _homeBestAt;
        /// <summary>The last who-is-home decision, for the throttled note.</summary>
        private bool _arrivalHome;
        /// <summary>When the next who-is-home note may carry a repeat.</summary>
        private float _nextArrivalLog;

        #endregion

        #region driver-facing

        internal FarmHomeTrip(TrollFarmer farmer)
        {
            _f = farmer;
        }

        /// <summary>The key a troll's journal and unload ledger entries go under.</summary>
        internal static string ZdoKey(Character troll)
        {
            ZDO zdo = TrollTaming.Zdo(troll);
            // A troll without a ZDO gets an empty key instead of a null dereference.
            if (zdo == null) return "";
            return zdo.m_uid.ToString();
        }

        /// <summary>Sets the stage, logs the transition, and notes depot walks and unloads.</summary>
        private void Stage(string to, string reason)
        {
            // The old stage is read before it is overwritten, so the transition log has both ends.
            string from = _stage;
            _stage = to;
            ModLog.State("FarmHomeTrip.stage " + TrollTaming.Tag(_f), from, to, reason);
            if (to == "WalkingToDepot")
            {
                Note(_f.GetComponent<Character>(), "DepotWalk", reason);
            }
            else if (to == "Unloaded")
            {
                Note(_f.GetComponent<Character>(), "Unloaded", reason);
            }
        }

        /// <summary>Writes one journey note and logs it.</summary>
        internal static void Note(Character troll, string name, string detail = "")
        {
            TrollJournal.Add(ZdoKey(troll), Time.time, name, detail);
            ModLog.Verbose("TrollJournal: " + (troll != null ? troll.name : "?") + " " + name + (detail.Length > 0 ? " (" + detail + ")" : ""));
        }

        /// <summary>
        /// A point at most <see cref="WaypointMetres"/> from <paramref name="from"/>
        /// toward <paramref name="to"/>, set on the ground when its zone is loaded.
        /// </summary>
        internal static Vector3 Waypoint(Vector3 from, Vector3 to)
        {
            // Horizontal only.
            Vector3 d = to - from;
            d.y = 0f;
            // The step never overshoots. Home 100 m away gives a point 30 m along; home 12 m away
            // gives home itself. When from equals to, the step is from.
            Vector3 step = from + d.normalized * Mathf.Min(WaypointMetres, d.magnitude);
            ZoneSystem zones = ZoneSystem.instance;
            // Settle only on a loaded zone.
            if (zones != null && zones.IsZoneLoaded(ZoneSystem.GetZone(step)))
            {
                // In an unloaded zone the troll's own height is kept, since d has no vertical
                // part.
                step.y = zones.GetGroundHeight(step);
            }
            return step;
        }

        internal bool InUnloadRange
        {
            get
            {
                // False whenever no depot walk is running.
                if (!_unloading) return false;
                Vector3 d = _unloadAt - _f.transform.position;
                d.y = 0f;
                return TripRules.InUnloadRange(d.magnitude);
            }
        }

        /// <summary>The depot walk ran past <see cref="UnloadWalkSeconds"/>.</summary>
        internal bool UnloadWalkExpired
        {
            // Strictly greater: a walk of exactly 60 s has not expired yet.
            get => _unloading && Time.time - _unloadStart > UnloadWalkSeconds;
        }

        internal bool Reset()
        {
            _unloading = false;
            // Resetting the best distance makes the next GoHome record a fresh best and time,
            // which restarts the stuck-home clock.
            _homeBest = float.MaxValue;
            _stage = "GoingHome";
            return !_unloading;
        }

        #endregion

        #region home, depot and unloading

        /// <summary>
        /// Walks the farmer home - to its hub, or else the owner's bed - and,
        /// with a full backpack, plans the walk on to a depot spot. Once home
        /// without anything to unload, the troll stops there and waits.
        /// With neither a hub nor a bed the troll stays where it is and the
        /// call returns false.
        /// </summary>
        internal bool GoHome(MonsterAI ai, float dt)
        {
            ITrollMovement movement = _f.Movement;
            Character c = _f.GetComponent<Character>();
            PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            bool hasBed = profile != null && profile.HaveCustomSpawnPoint();
            Vector3 bedPos = hasBed ? profile.GetCustomSpawnPoint() : Vector3.zero;
            Vector3 home;
            bool hasHome = HubRegistry.Anchor(c, bedPos, out home);
            // A hub alone or a bed alone is enough to carry on. Only with neither does the troll
            // stay put.
            if (!hasBed && !hasHome)
            {
                ModLog.Info("TrollFarmer: " + TrollTaming.Tag(_f) + " has no bed or Troll Hub to go to - stays here");
                ai.SetPatrolPoint();
                _f.Remove();
                return hasBed || hasHome;
            }

            // Once a depot walk is planned, every later call goes to Unload and arrival is not
            // judged again.
            if (_unloading) return Unload(ai, dt, home);

            float toHome = Vector3.Distance(_f.transform.position, home);
            // Only gains of more than half a metre count, so jitter cannot keep the stuck clock
            // alive. With a best of 20.0 m, 19.6 m changes nothing and 19.4 m becomes the new
            // best.
            if (toHome < _homeBest - 0.5f)
            {
                _homeBest = toHome;
                _homeBestAt = Time.time;
            }
            float carryRadius = TrollDepot.MaxFrom(home);
            // Within the carry radius and no closer for a while counts as home.
            bool stuckHome = toHome <= carryRadius && Time.time - _homeBestAt > StuckHomeSeconds;
            float homeRadius = ModSettings.HomeRadius.Value;
            // A full pack counts as home within the carry radius: the depot
            // walk takes it on from there.
            bool arrived = toHome <= homeRadius + 1f || (_f.IsFull && toHome <= carryRadius) || stuckHome;
            // A line is logged on every change of the decision, and otherwise at most once per 5
            // s.
            if (arrived != _arrivalHome || Time.time >= _nextArrivalLog)
            {
                _arrivalHome = arrived;
                _nextArrivalLog = Time.time + 5f;
                ModLog.Decision("FarmHomeTrip.arrival", arrived ? "home" : "walk",
                    TrollTaming.Tag(_f) + " is " + toHome.ToString("F1") + " m from the " + (hasHome ? "hub" : "bed") + ", full " + _f.IsFull
                    + ", counts as home within " + (homeRadius + 1f).ToString("F0")
                    + " m (full: " + carryRadius.ToString("F0") + " m), stuck-home " + stuckHome);
            }
            if (!arrived)
            {
                // A walk the terrain keeps blocking is handed to the shared
                // recovery walk toward home.
                TrollRecovery.KeyOfHub(home, out long key, out long subKey);
                // While recovery has the troll, its own walk below is skipped for this tick.
                bool pending = TrollRecovery.Of(_f).Tick(dt, home, key, subKey, false, true, null);
                if (pending) return true;
                // A far home is walked to one waypoint at a time.
                if (toHome > 80f)
                {
                    Vector3 step = Waypoint(_f.transform.position, home);
                    movement.MoveTo(dt, step, 0.5f, true);
                }
                else
                {
                    movement.MoveTo(dt, home, homeRadius, false);
                }
                return !arrived;
            }
            TrollRecovery reached = _f.GetComponent<TrollRecovery>();
            if (reached != null) reached.Reached();
            // Logged only when the stuck rule alone made it home: outside the home radius and
            // without a full pack.
            if (stuckHome && toHome > homeRadius + 1f && !_f.IsFull)
            {
                ModLog.Info(
                    "TrollFarmer: " + TrollTaming.Tag(_f) + " gets no closer to the bed than " + toHome.ToString("F1")
                    + " m - counts as home");
            }

            if (_f.IsFull)
            {
                bool planned = TrollDepot.Plan(c, home, TrollTaming.Owner(c), out Vector3 spot);
                // A full pack with no depot spot waits at home and retries soon.
                if (!planned)
                {
                    ModLog.Verbose(
                        "FarmHomeTrip: " + TrollTaming.Tag(_f) + " is at the " + (hasHome ? "hub" : "bed") + " (" + toHome.ToString("F1")
                        + " m) with a full backpack but TrollDepot.Plan found no depot spot - retries soon");
                    TrollIdle.RetrySoon(c);
                    if (_f.IsMine()) Notify.Show(
                        Loc.T("stevethetroll_depot_nospot", new[] { _f.Shown(), HubRegistry.DestinationName(c) }),
                        Notify.Kind.Warn);
                }
                if (planned)
                {
                    // _unloading is set before Stage, so the very next call goes to Unload.
                    _unloading = true;
                    _unloadAt = spot;
                    _unloadStart = Time.time;
                    Stage("WalkingToDepot",
                        "reached the " + (hasHome ? "hub" : "bed") + " area (" + toHome.ToString("F1") + " m), depot spot "
                        + spot.ToString("F1") + " is " + HubGeometry.Flat(spot - _f.transform.position).ToString("F1") + " m away");
                    return _unloading;
                }
            }

            movement.Stop();
            ai.SetPatrolPoint();
            ModLog.Info(
                "TrollFarmer: " + TrollTaming.Tag(_f) + " is at its destination (" + HubRegistry.DestinationName(c) + ", " + toHome.ToString("F1") + " m) - waits");
            // The home notice is shown only for trips that were not started automatically.
            if (!_f.Auto) Notify.Show(
                Loc.T("stevethetroll_farm_home", new[] { _f.Shown(), HubRegistry.DestinationName(c) }),
                Notify.Kind.Farm);
            _f.Remove();
            return arrived;
        }

        /// <summary>
        /// Drives the depot walk and the unload itself. A chest that cannot be
        /// reached must not strand the troll, so each pass either walks on or,
        /// once in range or past the walk limit, unloads where the troll is.
        /// </summary>
        private bool Unload(MonsterAI ai, float dt, Vector3 bed)
        {
            Vector3 flat = _unloadAt - _f.transform.position;
            flat.y = 0f;
            bool expired = UnloadWalkExpired;
            // The walk goes on while the troll is farther than UnloadMetres and inside the time
            // limit. Either condition ending leads to the unload.
            if (flat.magnitude > UnloadMetres && !expired)
            {
                TrollRecovery.KeyOfPlace(_unloadAt, out long key, out long subKey);
                // The key includes the instance hash, so each trip throttles its own line. IsDue
                // skips building the string when nothing would be written.
                string logKey = "FarmHomeTrip.depotWalk." + GetHashCode();
                if (ModLog.IsDue(logKey, 5d))
                {
                    ModLog.Every(logKey, 5d,
                        TrollTaming.Tag(_f) + " walks to the depot spot " + _unloadAt.ToString("F1") + ": "
                        + flat.magnitude.ToString("F1") + " m to go (unloads within " + UnloadMetres.ToString("F0") + " m),"
                        + " walked " + (Time.time - _unloadStart).ToString("F0") + " of " + UnloadWalkSeconds.ToString("F0") + " s, recovery busy "
                        + TrollRecovery.Of(_f).Busy + ", at " + _f.transform.position.ToString("F1"));
                }
                bool pending = TrollRecovery.Of(_f).Tick(dt, _unloadAt, key, subKey, false, true, null);
                if (pending) return _unloading;
                // The 8 m stop sits inside the 10 m arrival distance, so stopping never leaves the
                // troll just out of range.
                _f.Movement.MoveTo(dt, _unloadAt, UnloadStopMetres, false);
                return _unloading;
            }

            TrollRecovery recovery = _f.GetComponent<TrollRecovery>();
            if (recovery != null)
            {
                recovery.Reached();
                // Only an expired walk also makes the recovery forget, on top of marking it
                // reached.
                if (expired) recovery.Forget();
            }
            _f.Movement.Stop();
            ai.SetPatrolPoint();

            Character ch = _f.GetComponent<Character>();
            // Unloading works around home (the hub or bed passed in as bed), from wherever the
            // troll stopped, not only at the depot spot.
            int unloaded = TrollDepot.Unload(ch, bed, TrollTaming.Owner(ch), out int left);
            int total = FarmUnloadLedger.Record(ZdoKey(ch), unloaded, left);
            Stage("Unloaded", (expired ? "the " + UnloadWalkSeconds.ToString("F0") + " s walk limit ended the walk, " : "")
                + unloaded + " stack(s) moved, " + left + " left, " + total + " delivered so far");
            ModLog.Info(
                "TrollFarmer: " + TrollTaming.Tag(_f) + " unloaded " + unloaded + " stack(s) at the depot ("
                + flat.magnitude.ToString("F1") + " m" + (expired ? ", walked too long" : "") + "), " + left + " left");
            if (_f.IsMine()) Notify.Show(
                left > 0
                    ? Loc.T("stevethetroll_depot_full", new[] { _f.Shown(), left.ToString() })
                    : Loc.T("stevethetroll_depot_done", new[] { _f.Shown(), unloaded.ToString() }),
                left > 0 ? Notify.Kind.Warn : Notify.Kind.Ok);

            bool backwardsInMending = false;
            // A failed resume falls through to the shared end below with the flag set, because
            // ResumeAtSpot already wrote its own SpotSkipped note. Any other outcome goes straight
            // to that end.
            switch (HomeRules.AfterUnloading(left, TrollHome.OwnerWears(ch)))
            {
                case AfterUnload.ResumeSpot:
                    if (ResumeAtSpot()) return true;
                    backwardsInMending = true;
                    break;
                case AfterUnload.StayHome:
                    Note(ch, "TripDone", "stays home (owner wears no slippers)");
                    // Staying home clears the full flag and the depot walk but does not call
                    // Remove.
                    _f.IsFull = false;
                    _unloading = false;
                    ModLog.Info("TrollFarmer: " + TrollTaming.Tag(_f) + " emptied its backpack at home - the owner wears no slippers, it stays home");
                    return true;
            }

            if (!backwardsInMending) Note(ch, "TripDone", left + " stack(s) left");
            ModLog.Info(
                "TrollFarmer: " + TrollTaming.Tag(_f) + " is done unloading (" + left + " stack(s) left, owner wears the slippers "
                + TrollHome.OwnerWears(ch) + ") - the idle check sends it on from here");
            _f.Remove();
            return unloaded >= 0;
        }

        /// <summary>
        /// Sends the emptied farmer back to the spot it farmed - unless it
        /// remembers none, stands within 40 m of it, or the spot lies outside
        /// its hub's farm leash; then it farms from where it is.
        /// </summary>
        private bool ResumeAtSpot()
        {
            if (!_f.Spots.Spot(out Vector3 spot))
            {
                Note(_f.GetComponent<Character>(), "SpotSkipped", "NoSpot");
                ModLog.Info(
                    "TrollFarmer: " + TrollTaming.Tag(_f) + " emptied its backpack - no spot to walk back to"
                    + " (none remembered, or it has expired), farms from here");
                return spot != Vector3.zero;
            }
            Vector3 d = spot - _f.transform.position;
            d.y = 0f;
            ResumeDecision onArrivalRule = TripRules.Resume(true, d.magnitude, true);
            // The first Resume call tests distance only. The leash is checked separately below, so
            // a too-close spot is reported as such.
            if (onArrivalRule == ResumeDecision.TooClose)
            {
                Note(_f.GetComponent<Character>(), "SpotSkipped", "TooClose " + d.magnitude.ToString("F0") + " m");
                ModLog.Info(
                    "TrollFarmer: " + TrollTaming.Tag(_f) + " emptied its backpack - the remembered spot " + spot.ToString("F0")
                    + " is only " + d.magnitude.ToString("F0") + " m away (under " + 40f.ToString("F0")
                    + " m) - farms from here");
                return d.magnitude >= TripRules.SpotMinMetres;
            }
            // A hub troll's spot has to lie within the hub's farm leash.
            HubInfo hub = HubRegistry.For(_f.GetComponent<Character>());
            // A troll without a hub always passes the leash test.
            ResumeDecision onSpotRule = TripRules.Resume(true, d.magnitude, hub == null || HubRules.FarmAllowed(true, HubGeometry.FromEdge(hub.Pos, spot)));
            if (onSpotRule == ResumeDecision.OutsideLeash)
            {
                Note(_f.GetComponent<Character>(), "SpotSkipped", "OutsideLeash");
                ModLog.Info(
                    "TrollFarmer: " + TrollTaming.Tag(_f) + " emptied its backpack - the remembered spot " + spot.ToString("F0")
                    + " is " + HubGeometry.Flat(spot - hub.Pos).ToString("F0") + " m from its hub, outside the farm leash - farms from here");
                return hub == null;
            }
            Character resumeChar = _f.GetComponent<Character>();
            ZDO zdo = TrollTaming.Zdo(resumeChar);
            // The focus comes from the ZDO and is empty without one, so Setup still gets a string.
            string focus = zdo != null ? TrollFocus.Normalize(zdo.GetString("stt_focus", "")) : "";
            Note(resumeChar, "SpotWalk", d.magnitude.ToString("F0") + " m");
            // Order matters: Reset clears _unloading, so the next GoHome call does not route back
            // into Unload once travel starts.
            _f.Setup(focus, spot, false);
            _f.IsFull = false;
            Reset();
            _f.Auto = true;
            _f.StartTravel(spot, true);
            ModLog.Info(
                "TrollFarmer: " + TrollTaming.Tag(_f) + " emptied its backpack - walks " + d.magnitude.ToString("F0")
                + " m back to where it farmed (" + spot.ToString("F0") + ")" + (focus.Length > 0 ? ", focus '" + focus + "'" : ""));
            return _f.Travelling;
        }

        #endregion

        private string _stage = "GoingHome";
    }
}
