using System.Collections.Generic;
using FensaroCore.Common;
using FensaroCore.Core;
using SteveTheTroll.Configuration;
using SteveTheTroll.Features.Hubs.Domain;
using SteveTheTroll.Features.Hubs.Infrastructure;
using SteveTheTroll.Features.Trolls.Backpack.Infrastructure;
using SteveTheTroll.Features.Trolls.Combat.Infrastructure;
using SteveTheTroll.Features.Trolls.Contracts;
using SteveTheTroll.Features.Trolls.Core;
using SteveTheTroll.Features.Trolls.Farming.Application;
using SteveTheTroll.Features.Trolls.Farming.Domain;
using SteveTheTroll.Features.Trolls.Farming.Execution;
using SteveTheTroll.Features.Trolls.Home.Infrastructure;
using SteveTheTroll.Features.Trolls.Recovery.Infrastructure;
using SteveTheTroll.Features.Trolls.Taming.Infrastructure;
using SteveTheTroll.Presentation.Notifications;
using SteveTheTroll.Ui;
using UnityEngine;
namespace SteveTheTroll.Features.Trolls.Farming.Infrastructure
{
    // With 'Farm' ordered, a troll goes and gets this resource when it becomes idle - nearest source within
    // FarmMaxRange, mining first on a tie. When nothing is there, it walks on to a place found farther away,
    // or waits and searches again.
    //
    // This component is the EXECUTOR of the farming loop. Each step the component's facts are gathered into a
    // FarmGateInput and the pipeline returns the one next action; the matching executor action performs its game
    // commands (FarmingPipeline, FarmingExecutor). The component keeps the internal state - target, tool, travel,
    // home trip, approach, friend detour, swing ladder. The geometry decisions are domain code: SwingLadder,
    // ApproachMeter, ApproachRules.
    internal sealed class TrollFarmer : MonoBehaviour
    {
        const float SearchSeconds = 3f, LogSeconds = 5f, LookAngle = 25f;
        const float MinAttackGap = 0.3f;             // never attack twice in a row within this gap
        const float BadSeconds = 120f;             // give a target up for this long after finding it out of reach / unbreakable
        const float StepMetres = 2.0f, StepSeconds = 2.5f;    // a swing missed by the height normalisation: this much forward
        const float FullCheckSeconds = 2f;         // while farming: the backpack's weight is checked this often
        const float TravelArriveMetres = 12f, TravelMaxSeconds = 420f; // arrival distance and longest walk to a far place
        const float NothingWaitSeconds = 20f;      // nothing found: search again after this long

        float _nextSearch, _nextAttack, _nextLog, _stepUntil, _nextFullCheck, _travelStart, _nextNothingLog;
        /// <summary>Far farming: farther than this, the troll walks there by waypoints (FarmHomeTrip.Waypoint).</summary>
        internal const float FarWalkMetres = 80f;
        internal const string SpotKey = "stt_spot";
        // the farming ZDO bit: tells the AI's farm state that the troll works
        internal const string FarmingKey = "stt_farming";
        // this troll's OWN remembered spot is being walked to (see StartTravel/EndTravel)
        internal const string SpotWalkKey = "stt_spot_walk";

        // memory of where things were found (FarmSpotMemory)
        internal FarmSpotMemory Spots { get; private set; }
        string _focus = "";                        // what was ordered: "" farms anything, else only that resource
        internal ITrollMovement Movement => _ctx.Capabilities.Movement;     // walking goes through the capability
        internal string CurrentItem { get; private set; } = "";    // what it is farming right now (for the status)

        // the search only looks for the goal class wanted now (TrollFocus) within FarmMaxRange, goals by priority
        readonly List<TrollFarming.Candidate> _cands = new List<TrollFarming.Candidate>();

        TrollContext _ctx;
        MonsterAI _ai; Vector3 _centre; GameObject _target, _ordered; Collider _hit;
        float _dt, _aimDy;                           // this step's frame time and the height difference of the last aim
        readonly ApproachMeter _approach = new ApproachMeter();             // steps toward a target that will not be reached: ApproachRules
        Vector3 _stepTo; bool _home, _announce;
        // the found source is 'reserved' (FarmReservations), so two trolls do not stand in on the same source
        Humanoid _me;                                 // this troll, valid during Step
        ItemDrop.ItemData _weapon;                    // the tool in hand for this step (FarmTool)
        // the tool in hand (FarmTool)
        FarmTool _tool;
        FarmHomeTrip _trip;                          // to the chest/fireplace and away again (FarmHomeTrip)
        // 'between sources' is this component's state, not MonsterAI's.
        // _travelTo is the place to walk to: the remembered spot, or the far source when we walk there.
        bool _toSpot; Vector3 _travelTo;
        // walking to a place between sources
        internal bool Travelling { get; private set; }
        void SetSpotWalk(bool on)
        {
            var view = GetComponent<ZNetView>();
            if (view != null && view.IsValid() && view.IsOwner() && view.GetZDO().GetBool(SpotWalkKey, false) != on)
                view.GetZDO().Set(SpotWalkKey, on);
        }
        /// <summary>After a reload the spot-walk bit restarts the walk to the remembered spot.</summary>
        internal bool ResumeSpotWalk()
        {
            var view = GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.GetZDO().GetBool(SpotWalkKey, false)) return false;
            // A remembered spot already within arrival distance, or no spot at all, clears the bit
            // instead of walking, so a reload never starts a zero-length walk.
            if (!Spots.Spot(out var spot) || HubGeometry.Flat(spot - transform.position) <= TravelArriveMetres) { SetSpotWalk(false); return false; }
            StartTravel(spot, true);
            ModLog.Info($"TrollFarmer: {TrollTaming.Tag(this)} walks on to its remembered spot {spot:F0} ({HubGeometry.Flat(spot - transform.position):F0} m, the walk survived a reload)");
            return true;
        }

        internal bool GoingHome => _home;
        internal bool IsFull { get; set; }            // backpack full: tells the home state to put it in and stay still at the destination
        internal bool Auto { get; set; }              // it farms on its own (order, assignment): keep farming

        internal bool Unloading => _home && IsFull;        // heading home full - the dispatcher stays away
        internal GameObject Target => _target;
        internal int Attacks { get; private set; }      // swings so far, for the response log


        int Me => GetInstanceID();

        FarmingPipeline _pipeline;                                // the gate pipeline (built in Awake)
        FarmingExecutor _executor;                                // dispatches the pipeline's single action to the matching game commands

        void Awake()
        {
            _ctx = new TrollContext(GetComponent<Character>());
            Spots = new FarmSpotMemory(this);
            _trip = new FarmHomeTrip(this);
            _tool = new FarmTool(this);
            _pipeline = new FarmingPipeline(null);
            var actions = new FarmingActions
            {
                Stop = OnStop,
                StopFollow = OnStopFollow,
                YieldToFight = OnYieldToFight,
                RecoveryDrives = OnRecovery,
                CheckFull = Full,
                GoHome = OnGoHome,
                NoWeapon = OnNoWeapon,
                Work = Work,
                Swing = OnSwing,
                StepForward = OnStepForward,
                GiveUp = OnGiveUpDry
            };
            _executor = new FarmingExecutor(_ctx, actions);
            ModLog.Verbose($"TrollFarmer: {TrollTaming.Tag(this)} set up (Architecture V2: farming pipeline + executor, capabilities complete {_ctx.Capabilities.Complete})");
        }

        void OnDestroy()
        {
            CurrentItem = "";
            Release();
            var recovery = GetComponent<TrollRecovery>();
            if (recovery != null) recovery.Forget();
        }

        // --- the travel phase (walk to the remembered spot or the far farm place, give up when it takes too long) --------

        // walking to a place (the remembered farm source not in reach, or the far farm place): starts the travel phase at that point
        internal void StartTravel(Vector3 to, bool toRememberedSpot = false)
        {
            // _travelStart feeds the TravelMaxSeconds give-up; a restarted travel always gets the
            // full 420 s again.
            Travelling = true; _travelTo = to; _travelStart = Time.time; _toSpot = toRememberedSpot;
            if (toRememberedSpot) SetSpotWalk(true);   // survives a reload (ResumeSpotWalk), cleared on arrival (EndTravel) or when a new search finds nearer work (Search)
            // Delaying the next search by SearchSeconds makes the near search run every 3 s during
            // the walk instead of on the first frame.
            _nextSearch = Time.time + SearchSeconds;   // look around at every gap of the walk
        }

        void EndTravel(bool failed)
        {
            if (_toSpot) SetSpotWalk(false);
            if (failed) Spots.GiveUp(_travelTo);       // the stale memory is replaced by a new search
            Travelling = false;
            // A failed walk waits NothingWaitSeconds before searching again; an arrival searches
            // at once.
            _nextSearch = failed ? Time.time + NothingWaitSeconds : 0f;
        }

        // the travel phase of Work: the walk and its give-ups (too long / recovery failed).
        // Returns whether the phase handled the frame.
        bool Travel(float dt)
        {
            var off = _travelTo - transform.position; off.y = 0f;
            float dist = off.magnitude;
            if (dist <= TravelArriveMetres)            // arrived (the remembered spot, or the far farm place)
            {
                ModLog.Info($"TrollFarmer: {TrollTaming.Tag(this)} arrived at the far farm place {_travelTo:F0} ({Time.time - _travelStart:F0} s) - searches there");
                var arrived = GetComponent<TrollRecovery>();
                if (arrived != null) arrived.Reached();
                // The return value is always true here: the arrival frame counts as handled.
                EndTravel(false); return dist <= TravelArriveMetres;
            }
            if (Time.time - _travelStart > TravelMaxSeconds)          // walked too long without arriving: give that place up
            {
                ModLog.Info($"TrollFarmer: {TrollTaming.Tag(this)} does not get to {_travelTo:F0} ({dist:F0} m left, walked too long) - gives that place up for {BadSeconds:0} s");
                // EndTravel clears Travelling, so this returns true: the give-up frame is handled.
                EndTravel(true); return !Travelling;
            }
            TrollRecovery.KeyOfPlace(_travelTo, out long pk, out long pr);
            var rec = TrollRecovery.Of(this);
            if (rec.Tick(dt, _travelTo, pk, pr, true, true)) return true;        // recovery of a long walk
            if (rec.TakeAbandon())    // recovery attempts spent: the place is given up
            { ModLog.Info($"TrollFarmer: {TrollTaming.Tag(this)} does not get to {_travelTo:F0} ({dist:F0} m left, two complete recovery cycles failed) - gives that place up for {BadSeconds:0} s"); EndTravel(true); return !Travelling; }
            // Beyond FarWalkMetres the troll heads for a waypoint rather than straight at the far
            // place; 6 m is the stopping distance passed to the movement.
            this.Movement.MoveTo(dt, dist > FarWalkMetres ? FarmHomeTrip.Waypoint(transform.position, _travelTo) : _travelTo, 6f, true);
            return Travelling;
        }

        // resource = "" means anything: nearest within FarmMaxRange, mining first on a tie
        internal void Setup(string focus, Vector3 centre, bool announce = false)
        {
            // An announced setup keeps the spot-walk bit, so an order with announcement does not
            // cancel a walk already resumed after a reload.
            if (!announce) SetSpotWalk(false);         // a new walk replaces a remembered spot's
            _focus = focus ?? ""; _centre = centre; _target = null; _ordered = null; _hit = null; _nextSearch = 0f; CurrentItem = ""; _home = false; _announce = announce;
            Auto = announce; Travelling = false; ResetTries();
            MarkFarming(true);
        }

        // the farming ZDO bit the AI's farm state reads, set by the owner's component only
        void MarkFarming(bool on)
        {
            var view = GetComponent<ZNetView>();
            if (view != null && view.IsValid() && view.IsOwner()) view.GetZDO().Set(FarmingKey, on);
        }

        // back at work after the destination: the ordered source gets farmed again, else a new search around here
        internal bool Retarget()
        {
            // A full troll stays on its way home (_home = IsFull) and never re-forces the ordered
            // source until it has unloaded.
            var source = _ordered; _target = null; _hit = null; _nextSearch = 0f; _home = IsFull; ResetTries();
            // The new centre is where the troll stands now, so later searches are around the
            // destination, not the old place.
            _centre = transform.position;              // a new, nearer circle around here
            return source != null && !IsFull && Force(source);
        }

        // the backpack is full: back to the destination first, then farms again
        internal void SetupUnload()
        {
            Setup("", transform.position, true); MarkFarming(false); _home = true; IsFull = true;
        }

        // this troll goes to its hub
        internal void SetupHome()
        {
            Setup("", transform.position, true); MarkFarming(false);
            _home = true;
        }

        // farm exactly this source (an assigned source, or an order on a specific source): the resource order
        // chooses what it is farmed for
        internal bool Force(GameObject source)
        {
            var hit = source != null ? TrollFarming.Biggest(source) : null;
            // Without a collider nothing can be aimed at; this always returns false.
            if (hit == null) { ModLog.Warn($"TrollFarmer: {TrollTaming.Tag(this)} cannot farm {(source != null ? source.name : "?")} (no collider)"); return hit != null; }
            var item = Utils.GetPrefabName(source);
            // The first goal in DefaultOrder the source yields sets the item; when none matches,
            // the prefab name is shown instead.
            foreach (var goal in TrollFocus.DefaultOrder)
                if (TrollFarming.Yields(source, goal.Item, 0)) { item = goal.Item; break; }
            // Forcing a source also cancels any travel, remembers the place and delays the next
            // search, so the troll does not immediately search past its ordered source.
            _target = source; _ordered = source; _hit = hit; CurrentItem = item; _home = false; Travelling = false; Spots.Remember(source.transform.position); ResetTries(); _nextSearch = Time.time + SearchSeconds;
            ModLog.Info($"TrollFarmer: {TrollTaming.Tag(this)} ordered to break {source.name} ({TrollFarming.KindOf(source)}, {item})");
            return _target == source;
        }
        float _lastStep = -1f;     // the time the last step ran, for the stall diagnostic
        readonly SwingLadder _ladder = new SwingLadder();  // escalation at one target after attacks had no damage (SwingLadder)
        readonly FarmFriendDetour _friend = new FarmFriendDetour();   // detour past a friend walking in the swing

        /// <summary>
        /// One farm action per frame; returns whether farming handled the frame. A false result
        /// means the game's own AI runs this frame. At most three gate passes run: when an action
        /// reports false and its gate may fall through, that gate is removed from the input and the
        /// pipeline is asked again, so one frame never loops on a gate.
        /// </summary>
        internal bool Step(MonsterAI ai, float dt)  // one farm action for this frame
        {
            _lastStep = Time.time; _ai = ai; _dt = dt;
            _me = _ctx.Humanoid;                            // the tool in hand, then the gate's inputs and the executor's tool work
            var rec = GetComponent<TrollRecovery>();
            bool alive = _me != null && !_me.IsDead();
            bool home = _home;
            bool following = alive && ai.GetFollowTarget() != null;
            bool fighting = alive && ai.GetTargetCreature() != null;
            // The tool is only looked up when the troll is free to work; going home, following or
            // fighting leaves _weapon null, so HasWeapon is false for those frames.
            _weapon = (alive && !home && !following && !fighting) ? _tool.For(_me, _target) : null;
            var input = new FarmGateInput
            {
                Alive = alive, IsOwner = _ctx.IsOwner, FollowOrder = following,
                Unloading = _home && IsFull, Fighting = fighting,
                RecoveryBusy = rec != null && rec.Busy,
                FullCheckDue = Time.time >= _nextFullCheck && !IsFull,
                Home = home, HasWeapon = _weapon != null
            };
            // up to 3 passes: an action that may fall through frees its gate and the next gate is evaluated
            for (int pass = 0; pass < 3; pass++)
            {
                var evaluated = _pipeline.Evaluate(input);
                if (!evaluated.IsSuccess) { ModLog.Verbose($"TrollFarmer: {TrollTaming.Tag(this)} farming {evaluated.Status} ({evaluated.Reason}) - the game's AI runs"); return evaluated.IsSuccess; }
                var executed = _executor.Execute(evaluated.Value);
                if (executed.Status == ResponseStatus.Error) return executed.IsSuccess;
                if (executed.Value || !FarmGateRules.MayFallThrough(evaluated.Value)) return executed.Value;
                input = input.Without(evaluated.Value);
            }
            // Reached only when all three passes fell through; the home flag then decides whether
            // the frame counts as handled.
            return _home;
        }

        /// <summary>
        /// Removing the component ends farming; the game's AI takes over from the next frame.
        /// </summary>
        bool OnStop() { Destroy(this); return _me != null && !_me.IsDead(); }

        bool OnStopFollow()
        {
            ModLog.Info($"TrollFarmer: {TrollTaming.Tag(this)} got a follow order - stops farming");
            Destroy(this);
            return _ai.GetFollowTarget() == null;
        }

        bool OnYieldToFight()
        {
            // The AI has an enemy: the combat state owns the troll until that target is gone.
            return _ai.GetTargetCreature() == null;
        }

        bool OnRecovery()
        {
            var rec = GetComponent<TrollRecovery>();
            return rec != null && rec.Continue(_dt);
        }

        bool OnGoHome()
        {
            return _trip.GoHome(_ai, _dt);
        }

        bool OnNoWeapon()
        {
            // Destroys the farmer when the tool wait reports it is not working, so a troll without
            // a usable tool stops farming.
            bool working = _tool.Wait(_me);
            if (!working)
            {
                Destroy(this);
            }
            return working;
        }

        /// <summary>
        /// The working action: search between targets, the travel phase when nothing is held, else
        /// approach, face and swing. The search runs before the home check so a troll going home
        /// still clears its target state, but the home trip, not this method, moves it.
        /// </summary>
        bool Work()
        {
            _tool.Found();
            float dt = _dt;
            // searches only between source targets
            if (_target == null || _hit == null) { if (Time.time >= _nextSearch) Search(); }
            if (_home) { return _home; }           // going home: the home trip drives the troll
            // With no target the frame is handled only while travelling and the travel phase
            // drives the troll.
            if (_target == null || _hit == null) { return _target != null || (Travelling && Travel(dt)); }
            // The reservation is renewed every working frame, so other trolls' IsBad keeps
            // skipping this source while this troll works it.
            FarmReservations.Hold(_target, Me);    // hold this source against the others
            var aim = FarmAim.Point(_target, ref _hit, transform.position); var off = aim - transform.position; off.y = 0f;
            float d = off.magnitude;
            // Trees use FarmReach as it is. Other sources use the weapon's AI attack range, at
            // least 1.5 m and at most FarmReach + 1; for example an attack range of 3 with
            // FarmReach 2 gives 3, and with FarmReach 1 gives 2.
            float reach = _target.GetComponent<TreeBase>() != null ? ModSettings.FarmReach.Value : Mathf.Min(Mathf.Max(1.5f, _weapon.m_shared.m_aiAttackRange), ModSettings.FarmReach.Value + 1f);   // full swing reach
            if (Time.time >= _nextLog) { _nextLog = Time.time + LogSeconds; ModLog.Verbose($"TrollFarmer: {TrollTaming.Tag(this)} -> {_target.name} ({TrollFarming.KindOf(_target)}, {CurrentItem}) {d:F1} m, reach {reach:F1} m, height diff {aim.y - transform.position.y:F1} m, {_ladder}, attacks {Attacks}, stuck {_approach.StuckSeconds:F1} s"); }
            // the approach meter measures how long the troll gets no closer to a target out of reach
            if (d > reach && Time.time >= _stepUntil) _approach.Update(d, dt);
            var why = ApproachRules.Decide(Time.time < _stepUntil, d, reach, _approach.StuckSeconds);
            // A running step forward takes priority over the approach rules until _stepUntil
            // passes.
            if (why == ApproachAction.Stepping) { this.Movement.MoveTo(dt, _stepTo, MinAttackGap, false); return why == ApproachAction.Stepping; }   // finish the step forward first
            // the walk (target past the reach): recovery when stuck, a detour past a friend, else straight on
            var rec = GetComponent<TrollRecovery>();
            if (why == ApproachAction.Walk)
            {
                TrollRecovery.KeyOf(_target, out long key, out long revision);
                rec = TrollRecovery.Of(this);
                // The recovery key comes from the target, so a new target starts a fresh recovery
                // rather than continuing the old one's attempts.
                if (rec.Tick(dt, aim, key, revision, true, true, _target)) return why == ApproachAction.Walk;  // stuck: the recovery drives the troll
                if (rec.TakeAbandon()) { GiveUp($"cannot reach it ({d:F1} m, two complete recovery cycles failed)"); return _target == null; }
                if (_friend.Check(gameObject, aim, _target.name, out var moveTo)) { this.Movement.MoveTo(dt, moveTo, 0.6f, false); return why == ApproachAction.Walk; }  // a friend walking in the swing: around it first
                // The walk stops at 70% of the reach so the troll ends inside swing range rather
                // than at its edge.
                this.Movement.MoveTo(dt, aim, reach * 0.7f, false); return why == ApproachAction.Walk;                         // walk to the resource
            }
            _approach.Reset(); if (rec != null) rec.Reached(); this.Movement.Stop(); this.Movement.LookAt(aim);   // in reach: stop and face the aim point
            // No swing while an attack is still running, within MinAttackGap of the last one, or
            // while facing more than LookAngle degrees off the aim point.
            if (_ctx.Capabilities.Combat.InAttack || Time.time < _nextAttack || !this.Movement.IsLookingAt(aim, LookAngle)) return why == ApproachAction.AtTarget;  // windup/cooldown/aiming
            // the no-damage ladder decides between swing, step forward and giving up
            _stepTo = transform.position + off.normalized * StepMetres;
            _aimDy = aim.y - transform.position.y;     // the height difference, for the give-up log
            // The ladder is given the target's ZDO data revision, which lets it tell whether
            // swings changed the source; 0 when the target has no valid view.
            var action = _ladder.Next(Revision());
            var executed = _executor.Execute(action);     // executes attack / step / give-up
            if (!executed.IsSuccess) return executed.IsSuccess;
            return executed.Value;
        }

        bool OnSwing()
        {
            if (!_me.IsItemEquiped(_weapon)) { _me.EquipItem(_weapon, false); }
            // The counter, ladder and cooldown only advance when the attack actually started; a
            // refused attack is retried next frame.
            if (_me.StartAttack(null, false)) { Attacks++; _ladder.Swung(); _nextAttack = Time.time + MinAttackGap; }
            return _target != null;
        }

        bool OnStepForward()
        {
            _stepUntil = Time.time + StepSeconds;
            ModLog.Info($"TrollFarmer: {TrollTaming.Tag(this)} no damage on {_target.name} - steps {StepMetres:F0} m forward, {_ladder}");
            return _stepUntil > Time.time;
        }

        bool OnGiveUpDry()
        {
            // The note matches the ladder's give-up: four tries of two swings each with no change
            // on the source.
            GiveUp($"4 tries of 2 swings without damage (height diff {_aimDy:F1} m)");
            return _target == null;
        }

        uint Revision() => _target != null && _target.GetComponent<ZNetView>() is ZNetView v && v != null && v.IsValid() ? v.GetZDO().DataRevision : 0;
        void ResetTries() { _ladder.Reset(); _approach.Reset(); _stepUntil = 0f; }

        // unreachable source: remembered for a while, not retried forever, and the choice goes to the next source
        void GiveUp(string why)
        {
            ModLog.Info($"TrollFarmer: {TrollTaming.Tag(this)} gives up {(_target != null ? _target.name : "?")}: {why} - tries another source");
            // The source is skipped by IsBad for BadSeconds (120 s) and then may be chosen again.
            if (_target != null) { _bad[_target] = Time.time + BadSeconds; }
            // The reservation is released before the target is cleared; Release uses _target, so
            // the order matters.
            Release(); _target = null; _hit = null; ResetTries();
        }

        readonly Dictionary<GameObject, float> _bad = new Dictionary<GameObject, float>();
        // a source too far above or below (IdleRules.Reachable), someone else's reservation, a source the recovery
        // blacklisted, or one given up a short while ago
        bool IsBad(GameObject g) {
            // Height is checked first: a source too far above or below is skipped even when this
            // troll holds it.
            if (g != null && !IdleRules.Reachable(g.transform.position.y - transform.position.y)) return true;
            if (g != null && FarmReservations.HeldByOther(g, Me)) return true;
            if (g != null && TrollRecovery.IsBlacklisted(GetComponent<Character>(), g)) return true;
            return g != null && _bad.TryGetValue(g, out float until) && Time.time < until;
        }

        // release the held reservation (done with the source, giving it up, dying)
        void Release() { FarmReservations.Release(_target, Me); }

        void Search()
        {
            // The next search time is set first, so every early return below still waits
            // SearchSeconds.
            _nextSearch = Time.time + SearchSeconds;
            // while walking on, the near search runs only when the rules allow it (TargetRules.NearSearchWhileTravelling)
            if (Travelling && !TargetRules.NearSearchWhileTravelling(_toSpot, HubGeometry.Flat(_travelTo - transform.position))) return;
            ResetTries();
            // A single tier value is passed to both the near and the far search.
            int tier = 100;
            var goals = TrollFocus.SearchOrder(_focus);   // the class wanted now, in source priority order
            TrollFarming.Gather(transform.position, ModSettings.FarmMaxRange.Value, _cands);   // one pool scan for the whole search
            // With a hub, sources whose flat distance from the hub fails HubRules.FarmAllowed are
            // skipped as well as the bad ones.
            var hub = HubRegistry.For(GetComponent<Character>()); var skip = hub == null ? (System.Func<GameObject, bool>)IsBad : (g => IsBad(g) || !HubRules.FarmAllowed(true, HubGeometry.Flat(g.transform.position - hub.Pos)));
            // Ranges are tried nearest first, so a source in the quick range wins over a higher
            // goal found only farther out, depending on TargetSelection's order.
            var ranges = new[] { ModSettings.FarmQuickRange.Value, ModSettings.FarmRange.Value, ModSettings.FarmMaxRange.Value };   // near first
            var chosen = TargetSelection.FirstHit(ranges, goals, (r, goal) =>
            {
                // FindIn writes _target and _hit on every try; a failed search leaves both null.
                _target = TrollFarming.FindIn(_cands, new TrollFarming.SearchSphere(transform.position, r), transform.position, goal, tier, out _hit, skip);
                return _target != null;
            });
            if (chosen.IsSuccess)
            {
                string item = goals[chosen.Value.GoalIndex].Item; float range = ranges[chosen.Value.RangeIndex];
                var previous = CurrentItem; CurrentItem = item;
                if (Travelling && _toSpot) SetSpotWalk(false);   // a nearer find replaces a remembered spot: the walk bit goes too
                Travelling = false; Spots.Remember(_target.transform.position); FarmReservations.Hold(_target, Me);
                ModLog.Info($"TrollFarmer: {TrollTaming.Tag(this)} farms {item}{(_focus.Length > 0 && item != _focus ? $" (no {_focus} found, farming something else)" : "")} from {_target.name} ({TrollFarming.KindOf(_target)}) within {range} m{(previous != item && previous.Length > 0 ? $", was {previous}" : "")}");
                if (_announce && IsMine()) Notify.Show(Loc.T("stevethetroll_farm_auto", Shown(), Loc.T(TrollFocus.KeyOf(item))), Notify.Kind.Farm);
                _announce = false; return;
            }
            ModLog.Verbose($"TrollFarmer: {TrollTaming.Tag(this)} near search: {chosen.Reason}");
            // While walking, a failed near search keeps the walk and clears any partial target.
            if (Travelling) { _target = null; _hit = null; return; }   // still walk there
            if (SearchFar(tier, goals, hub)) return;          // nothing near: walk to a far place
            CurrentItem = ""; _announce = false;
            _nextSearch = Time.time + NothingWaitSeconds;     // nothing in range: check again after the wait
            if (Time.time >= _nextNothingLog) { _nextNothingLog = Time.time + 60f; ModLog.Info($"TrollFarmer: {TrollTaming.Tag(this)} finds nothing to farm within {ModSettings.FarmMaxRange.Value} m - waits here and searches again in {NothingWaitSeconds:0} s"); }
            // The 'nothing' note goes only to the owner, only for orders that are not automatic,
            // and only once per component; it shows the larger of the two ranges.
            if (IsMine() && !Auto && !_saidNothing) { _saidNothing = true; Notify.Show(Loc.T("stevethetroll_farm_nothing", Shown(), Mathf.Max(ModSettings.FarmMaxRange.Value, ModSettings.FarmLongRange.Value).ToString("0")), Notify.Kind.Farm); }
        }

        // the close search found nothing: with far farming set (FarmLongRange beyond FarmMaxRange) a remembered
        // place within that range is walked to (FarmSpotMemory.FindFar).
        bool SearchFar(int tier, IList<TrollFocus.Goal> goals, HubInfo hub)
        {
            float skillRange = ModSettings.FarmLongRange.Value;
            // Far farming is off unless FarmLongRange exceeds FarmMaxRange.
            if (skillRange <= ModSettings.FarmMaxRange.Value) return false;
            if (!Spots.FindFar(transform.position, tier, goals, hub, out var place, out var what)) return false;
            CurrentItem = what;
            var o = place - transform.position; o.y = 0f;
            ModLog.Info($"TrollFarmer: {TrollTaming.Tag(this)} finds nothing within {ModSettings.FarmMaxRange.Value} m - walks {o.magnitude:F0} m to a {what} source at {place:F0}");
            if (_announce && IsMine()) Notify.Show(Loc.T("stevethetroll_farm_auto", Shown(), Loc.T(TrollFocus.KeyOf(what))), Notify.Kind.Farm);
            _announce = false;
            StartTravel(place);
            return Travelling;                        // the walk found somewhere to go
        }

        // backpack above the limit: straight back to the destination and stay there
        bool Full()
        {
            _nextFullCheck = Time.time + FullCheckSeconds;
            var view = GetComponent<ZNetView>();
            // Without a valid view the full check always reports the current IsFull flag.
            if (view == null || !view.IsValid() || !BackpackStore.IsFull(view.GetZDO())) return IsFull;
            ModLog.Info($"TrollFarmer: {TrollTaming.Tag(this)} backpack is full - goes to {HubRegistry.DestinationName(GetComponent<Character>())}");
            // Auto is set so the troll keeps farming after unloading; the target is dropped
            // without releasing its reservation.
            _home = true; Auto = true; IsFull = true; _target = null; _hit = null; CurrentItem = ""; Travelling = false;
            if (IsMine()) Notify.Show(Loc.T("stevethetroll_backpack_full", Shown(), HubRegistry.DestinationName(GetComponent<Character>())), Notify.Kind.Farm);
            return IsFull;
        }

        /// <summary>
        /// With no local player the owner is compared with -1.
        /// </summary>
        internal bool IsMine() => TrollTaming.Owner(GetComponent<Character>()) == (Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : -1L);
        internal string Shown() => TrollTaming.ShownName(this);
        internal void Remove() => Destroy(this);    // the dispatcher takes the worker off the source
        bool _saidNothing;           // the 'nothing to farm' note is shown only once

        // diagnostic: the troll holds a target but its farming step has not run for a while, and no other
        // drive (chase, rage, walk-back) owns it - logs the AI's state, at most once every 10 s
        void Update()
        {
            // Fires when a target is held, a step has run before, and none has run for
            // StepStallSeconds (5 s); at most every StepStallLogSeconds (10 s).
            if (_target == null || _lastStep < 0f || Time.time - _lastStep < StepStallSeconds || Time.time < _nextStepStallLog) return;
            if (GetComponent<TrollChase>() != null || GetComponent<TrollRage>() != null || GetComponent<TrollReturn>() != null) return;  // combat / walk-back: their own drives
            _nextStepStallLog = Time.time + StepStallLogSeconds;
            var ai = GetComponent<MonsterAI>(); var view = GetComponent<ZNetView>(); var body = GetComponent<Rigidbody>(); var ch = GetComponent<Character>();
            ModLog.Verbose($"TrollFarmer: {TrollTaming.Tag(this)} has target {_target.name} but its farming step has not run for {Time.time - _lastStep:F1} s - AI {(ai == null ? "none" : $"enabled {ai.enabled}, active {ai.isActiveAndEnabled}, follow {(ai.GetFollowTarget() != null ? ai.GetFollowTarget().name : "none")}, AI target {(ai.GetTargetCreature() != null ? ai.GetTargetCreature().name : "none")}")}, owner here {view != null && view.IsValid() && view.IsOwner()}, kinematic {body != null && body.isKinematic}, dead {ch != null && ch.IsDead()}, in attack {ch != null && ch.InAttack()}, chase {GetComponent<TrollChase>() != null}, rage {GetComponent<TrollRage>() != null}, walk-back {GetComponent<TrollReturn>() != null}, position {transform.position:F0}");
        }
        float _nextStepStallLog; const float StepStallSeconds = 5f, StepStallLogSeconds = 10f;
    }
}
