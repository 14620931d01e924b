using System;
using System.Collections.Generic;
using KydlCore.Common;
using KydlCore.Core;
using KydlCore.Features.Diagnostics.Contracts;
using HarmonyLib;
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
using SteveTheTroll.Features.Trolls.Infrastructure;
using SteveTheTroll.Features.Trolls.Orders.Domain;
using SteveTheTroll.Features.Trolls.Recovery.Infrastructure;
using SteveTheTroll.Features.Trolls.Registry.Infrastructure;
using SteveTheTroll.Features.Trolls.Taming.Infrastructure;
using SteveTheTroll.Features.Trolls.World.Infrastructure;
using SteveTheTroll.Presentation.Notifications;
using SteveTheTroll.Ui;
using UnityEngine;

namespace SteveTheTroll.Features.Trolls.Farming.Infrastructure
{
    /// Claims the richest source nearby and breaks it. The troll walks up to the source's hit
    /// point, stops, turns to face it and swings; swings without damage make it step closer
    /// and, after a few tries, give the source up for a while. When nothing is near it walks to
    /// a remembered far spot or explores away from its hub, and with a full backpack it goes home.
    sealed class TrollFarmer : MonoBehaviour
    {
        const float SearchSeconds = 3f;
        const float LogSeconds = 5f;
        const float LookAngle = 25f;
        const float MinAttackGap = 0.3f;
        const float BadSeconds = 120f;
        const float StepMetres = 2f;
        const float StepSeconds = 2.5f;
        const float FullCheckSeconds = 2f;

        /// <summary>Close enough to a travel point to count as arrived and search there.</summary>
        const float TravelArriveMetres = 12f;

        /// <summary>A get-there walk that runs this long is given up: the place is unreachable
        /// (cliff, water) even if the straight line looked short.</summary>
        const float TravelMaxSeconds = 420f;

        /// <summary>How long the troll waits before searching again when nothing was found.</summary>
        const float NothingWaitSeconds = 20f;

        /// <summary>Further than this the troll walks via intermediate waypoints rather than
        /// straight to the place.</summary>
        internal const float FarWalkMetres = 80f;

        readonly ApproachMeter _approach = new ApproachMeter();
        readonly Dictionary<GameObject, float> _bad = new Dictionary<GameObject, float>();
        readonly List<TrollFarming.Candidate> _cands = new List<TrollFarming.Candidate>();
        readonly FarmFriendDetour _friend = new FarmFriendDetour();
        GameObject _rememberedFor;
        readonly SwingLadder _ladder = new SwingLadder();
        MonsterAI _ai;
        string _focus = "";
        /// <summary>The item being farmed right now ("" when none).</summary>
        internal string CurrentItem { get; private set; } = "";

        /// <summary>The source being broken right now, null between sources.</summary>
        internal GameObject Target { get { return _target; } }

        /// <summary>True while the troll walks back home.</summary>
        internal bool GoingHome { get { return _home; } }

        /// <summary>True while the backpack is full and the troll walks home to unload.</summary>
        internal bool Unloading { get { return _home && IsFull; } }

        /// <summary>Swings started so far.</summary>
        internal int Attacks { get; private set; }

        /// <summary>Resources remembered from before, and which places to avoid.</summary>
        internal FarmSpotMemory Spots { get; private set; }

        /// <summary>This troll's capability seam over the raw movement helper.</summary>
        internal ITrollMovement Movement { get { return _ctx.Capabilities.Movement; } }
        float _lastStep = -1f;
        Vector3 _centre;
        Vector3 _stepTo;
        internal bool IsFull { get; set; }

        /// <summary>True when this farming was started with announcements: the troll announces
        /// what it farms. A manual order goes silent instead.</summary>
        internal bool Auto { get; set; }

        /// <summary>True while the troll walks to a farming place far away: the near-search
        /// stays off until it arrives or gives up.</summary>
        internal bool Travelling { get; private set; }
        Vector3 _travelTo;
        float _travelStart;
        bool _toSpot;

        TrollContext _ctx;
        FarmingPipeline _pipeline;
        FarmingExecutor _executor;
        float _dt;
        float _aimDy;

        /// <summary>While exploring, the heading of the last exploration step (NaN when not exploring).</summary>
        float _exploreHeading = float.NaN;
        int _exploreSteps;
        internal static int ExploreStepsTotal;
        const float StepStallSeconds = 5f;
        const float StepStallLogSeconds = 10f;
        float _nextStepStallLog;
        bool _stallLogged;
        string _statusKey;
        Humanoid _me;
        Collider _hit;
        GameObject _target;
        GameObject _ordered;
        FarmTool _tool;
        FarmHomeTrip _trip;
        ItemDrop.ItemData _weapon;
        float _nextSearch;
        float _nextAttack;
        float _nextLog;
        float _stepUntil;
        float _nextFullCheck;
        float _nextNothingLog;
        bool _home;
        bool _announce;
        bool _saidNothing;

        internal const string SpotWalkKey = "stt_spot_walk";

        internal const string SpotKey = "stt_spot";

        internal const string FarmingKey = "stt_farming";

        int Me { get { return GetInstanceID(); } }

        void Awake()
        {
            _ctx = new TrollContext(GetComponent<Character>());
            Spots = new FarmSpotMemory(this);
            _trip = new FarmHomeTrip(this);
            _tool = new FarmTool(this);
            _pipeline = new FarmingPipeline(null);
            _executor = new FarmingExecutor(_ctx, new FarmingActions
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
            });
            ModLog.Verbose("TrollFarmer: " + this.Tag() + " set up (Architecture V2: farming pipeline + executor, capabilities complete " + _ctx.Capabilities.Complete + ")");
        }

        void OnDestroy()
        {
            CurrentItem = "";
            Release();
            TrollRecovery rec = GetComponent<TrollRecovery>();
            if (rec != null) rec.Forget();
        }

        /// <summary>Start farming focus near centre.</summary>
        internal void Setup(string focus, Vector3 centre, bool announce = false)
        {
            // A walk to the remembered spot that is still running is noted as cancelled before the
            // new order replaces it.
            if (Travelling && _toSpot) FarmHomeTrip.Note(GetComponent<Character>(), "SpotCancelled", "new setup / order");
            // An order without announcements drops the saved spot-walk record, so a reload does
            // not resume the old walk.
            if (!announce) SetSpotWalk(false);
            _focus = focus ?? "";
            _centre = centre;
            _target = null;
            _ordered = null;
            _hit = null;
            // Zero makes the next Work call search at once instead of waiting out the search
            // interval.
            _nextSearch = 0f;
            CurrentItem = "";
            _home = false;
            _announce = announce;
            Auto = announce;
            Travelling = false;
            ResetTries();
            // Setup always marks the troll as farming; the unload and home setups clear that mark
            // again afterwards.
            MarkFarming(true);
        }

        void MarkFarming(bool on)
        {
            ZNetView nv = GetComponent<ZNetView>();
            if (nv != null && nv.IsValid() && nv.IsOwner()) nv.GetZDO().Set(FarmingKey, on);
        }

        /// <summary>Drop the current source and take the ordered one again. False when there is no
        /// ordered source or the backpack is full (then the troll goes home first).</summary>
        internal bool Retarget()
        {
            GameObject source = _ordered;
            _target = null;
            _hit = null;
            _nextSearch = 0f;
            // With a full backpack the troll heads home instead of taking the ordered source back.
            _home = IsFull;
            ResetTries();
            // Later near-searches and far walks are measured from where the troll stands now, not
            // from the old centre.
            _centre = transform.position;
            return source != null && !IsFull && Force(source);
        }

        /// <summary>Walk home and unload the full backpack, without farming.</summary>
        internal void SetupUnload()
        {
            Setup("", transform.position, announce: true);
            // This must come after Setup, which has just set the farming mark and cleared _home.
            MarkFarming(false);
            _home = true;
            IsFull = true;
        }

        /// <summary>Walk home (the hub) without farming.</summary>
        internal void SetupHome()
        {
            Setup("", transform.position, announce: true);
            MarkFarming(false);
            _home = true;
        }

        /// <summary>Attack <paramref name="source"/> now, the very one ordered rather than the
        /// highest-scoring one nearby. False when the source cannot be farmed (no collider).</summary>
        internal bool Force(GameObject source)
        {
            Collider col = source != null ? TrollFarming.Biggest(source) : null;
            if (col == null)
            {
                ModLog.Warn("TrollFarmer: " + this.Tag() + " cannot farm " + (source != null ? source.name : "?") + " (no collider)");
                // This is always false here; the caller learns that the source cannot be farmed.
                return col != null;
            }
            // The readable prefab name is the fallback; the first default goal the source yields
            // replaces it.
            string item = ReadableName.FromPrefab(Utils.GetPrefabName(source));
            foreach (TrollFocus.Goal g in TrollFocus.DefaultOrder)
                if (TrollFarming.Yields(source, g.Item, 0)) { item = g.Item; break; }

            _target = source;
            _ordered = source;
            _hit = col; CurrentItem = item; _home = false; Travelling = false;
            Spots.Remember(source.transform.position);
            ResetTries();
            // Holds off the near-search for one interval so it does not swap the ordered source
            // for a higher-scoring one.
            _nextSearch = Time.time + SearchSeconds;
            ModLog.Info("TrollFarmer: " + this.Tag() + " ordered to break " + source.name + " (" + TrollFarming.KindOf(source) + ", " + item + ")");
            return _target == source;
        }

        /// <summary>The readings the farming gate decides on.</summary>
        FarmGateInput GateInput(bool alive, bool follow, bool fighting, TrollRecovery rec, bool hasWeapon) => new FarmGateInput
        {
            Alive = alive,
            IsOwner = _ctx.IsOwner,
            FollowOrder = follow,
            Unloading = _home && IsFull,
            Fighting = fighting,
            RecoveryBusy = rec != null && rec.Busy && !_trip.UnloadWalkExpired && !_trip.InUnloadRange,
            FullCheckDue = Time.time >= _nextFullCheck && !IsFull,
            Home = _home,
            HasWeapon = hasWeapon
        };

        /// <summary>What the next Step() would do, without acting and without logging per frame.</summary>
        internal string PeekGate()
        {
            MonsterAI ai = GetComponent<MonsterAI>();
            Humanoid me = _ctx.Humanoid;
            bool alive = me != null && !me.IsDead() && ai != null;
            Character ally = alive ? ai.GetTargetCreature() : null;
            FarmGateInput input = GateInput(alive,
                alive && ai.GetFollowTarget() != null, ally != null, GetComponent<TrollRecovery>(), true);
            FarmAction action = FarmGateRules.Decide(input);
            // CheckFull would run Full(), which changes state and may show a notice, so the peek
            // withdraws it and reports the next decision instead.
            if (action == FarmAction.CheckFull) { input = input.Without(action); action = FarmGateRules.Decide(input); }
            return action + " (" + input + ", target " + (ally != null ? ally.name : "none") + ")";
        }

        /// <summary>Called on every MonsterAI.UpdateAI while this script is attached. Returning
        /// false means the game should keep running its own AI this frame.</summary>
        internal bool Step(MonsterAI ai, float dt)
        {
            // A ridden troll is left to the game, and the stall detector in Update still sees the
            // step as having run.
            if (RiddenGate.Refuses(_ctx.Humanoid, "TrollFarmer.Step"))
            {
                _lastStep = Time.time; // alive and reached, just not by its own logic
                return false;
            }
            // Set by Update when a stall was reported; the first step afterwards logs how long the
            // gap lasted.
            if (_stallLogged)
            {
                _stallLogged = false;
                ModLog.Info("TrollFarmer: " + this.Tag() + " farming step RESUMED after " + (Time.time - _lastStep).ToString("F1") + " s without one - target " + (_target != null ? _target.name : "none") + ", " + TrollOwnerDiag.Describe(GetComponent<ZNetView>() != null && GetComponent<ZNetView>().IsValid() ? GetComponent<ZNetView>().GetZDO() : null));
            }
            _lastStep = Time.time;
            _ai = ai;
            _dt = dt;
            _me = _ctx.Humanoid;
            TrollRecovery rec = GetComponent<TrollRecovery>();
            bool alive = _me != null && !_me.IsDead();
            bool home = _home;
            bool follow = alive && ai.GetFollowTarget() != null;
            bool fighting = alive && ai.GetTargetCreature() != null;
            // The tool lookup is skipped while going home, following or fighting, and then counts
            // as no weapon.
            _weapon = alive && !home && !follow && !fighting ? _tool.For(_me, _target) : null;
            FarmGateInput input = GateInput(alive, follow, fighting, rec, _weapon != null);

            // An action that may fall through is withdrawn from the input and the gate decides
            // again, at most three passes.
            for (int pass = 0; pass < 3; pass++)
            {
                OperationResponse<FarmAction> decided = _pipeline.Evaluate(input);
                // A refused decision returns false, so the game's own AI runs this frame.
                if (!decided.IsSuccess)
                {
                    if (ModLog.IsDue("TrollFarmer.step." + GetInstanceID(), 5))
                    {
                        ModLog.Decision("TrollFarmer.step", "game AI runs", this.Tag() + ": farming " + decided.Status + ", " + decided.Reason);
                        ModLog.Every("TrollFarmer.step." + GetInstanceID(), 5, "step refused: " + decided.Status);
                    }
                    return decided.IsSuccess;
                }
                OperationResponse<bool> outcome = _executor.Execute(decided.Value);
                if (outcome.Status == ResponseStatus.Failure) return outcome.IsSuccess;
                // The loop stops at the first action that succeeded or may not fall through.
                if (outcome.Value || !FarmGateRules.MayFallThrough(decided.Value)) return outcome.Value;
                input = input.Without(decided.Value);
            }
            // Reached only after three fall-throughs in a row.
            return _home;
        }

        bool OnStop()
        {
            // Unity destroys the component at the end of the frame, so _me can still be read
            // below.
            Destroy(this);
            return _me != null && !_me.IsDead();
        }

        bool OnStopFollow()
        {
            ModLog.Info("TrollFarmer: " + this.Tag() + " got a follow order - stops farming");
            Destroy(this);
            return _ai.GetFollowTarget() == null;
        }

        /// <summary>With a target creature set the game AI fights, so the farmer lets it.</summary>
        bool OnYieldToFight()
        {
            return _ai.GetTargetCreature() == null;
        }

        bool OnRecovery()
        {
            TrollRecovery rec = GetComponent<TrollRecovery>();
            return rec != null && rec.Continue(_dt);
        }

        bool OnGoHome()
        {
            return _trip.GoHome(_ai, _dt);
        }

        bool OnNoWeapon()
        {
            bool waiting = _tool.Wait(_me);
            // With no weapon and nothing left to wait for, farming ends.
            if (!waiting) Destroy(this);
            return waiting;
        }

        bool Work()
        {
            _tool.Found();
            float dt = _dt;
            // A search runs only without a target and only once the search interval has passed.
            if ((_target == null || _hit == null) && Time.time >= _nextSearch) Search();

            // Search may have found the backpack full and switched to going home; the home trip
            // runs on the next step.
            if (_home)
                return _home;

            if (_target == null || _hit == null)
                return _target != null || Travelling && Travel(dt);

            // Claimed while approaching: a second troll then takes another source.
            FarmReservations.Hold(_target, Me);

            Vector3 aim = FarmAim.Point(_target, ref _hit, transform.position);
            Vector3 flat = aim - transform.position;
            flat.y = 0f;
            float dist = flat.magnitude;

            // Trees use the configured reach; anything else the weapon's attack range, bounded.
            float reach = _target.GetComponent<TreeBase>() != null ? ModSettings.FarmReach.Value
                : Mathf.Min(Mathf.Max(1.5f, _weapon.m_shared.m_aiAttackRange), ModSettings.FarmReach.Value + 1f);
            if (Time.time >= _nextLog)
            {
                _nextLog = Time.time + LogSeconds;
                ModLog.Verbose("TrollFarmer: " + this.Tag() + " -> " + _target.name + " (" + TrollFarming.KindOf(_target) + ", " + CurrentItem + ") " + dist.ToString("F1") + " m, reach " + reach.ToString("F1") + " m, height diff " + (aim.y - transform.position.y).ToString("F1") + " m, " + _ladder + ", attacks " + Attacks + ", stuck " + _approach.StuckSeconds.ToString("F1") + " s");
            }

            // Stuck time only adds up while the troll walks toward the source, not while it is in
            // reach or stepping forward.
            if (dist > reach && Time.time >= _stepUntil) _approach.Update(dist, dt);

            ApproachAction approach = ApproachRules.Decide(Time.time < _stepUntil, dist, reach, _approach.StuckSeconds);
            if (approach == ApproachAction.Stepping)
            {
                // While stepping forward the troll walks to the point fixed before the failed
                // swings, stopping within the attack gap distance.
                Movement.MoveTo(dt, _stepTo, MinAttackGap, running: false);
                return approach == ApproachAction.Stepping;
            }

            TrollRecovery rec = GetComponent<TrollRecovery>();
            if (approach == ApproachAction.Walk)
            {
                long af; long at; TrollRecovery.KeyOf(_target, out af, out at);
                rec = TrollRecovery.Of(this);
                // True while recovery is steering; the troll follows it this frame.
                if (rec.Tick(dt, aim, af, at, canAbandon: true, expectMovement: !_friend.Active, goalObject: _target)) return approach == ApproachAction.Walk;
                // After two failed recovery cycles the source is put on the timed bad list and
                // released.
                if (rec.TakeAbandon())
                {
                    GiveUp("cannot reach it (" + dist.ToString("F1") + " m, two complete recovery cycles failed)");
                    return _target == null;
                }
                // Walking around a tamed friend standing in the way.
                Vector3 clear;
                if (_friend.Check(gameObject, aim, _target.name, out clear))
                {
                    Movement.MoveTo(dt, clear, 0.6f, running: false);
                    return approach == ApproachAction.Walk;
                }
                // Stopping at 70% of reach lands the troll inside reach; with reach 3 it stops at
                // 2.1 m.
                Movement.MoveTo(dt, aim, reach * 0.7f, running: false);
                return approach == ApproachAction.Walk;
            }

            // In reach, so the stuck meter and recovery start fresh for the next approach.
            _approach.Reset();
            if (rec != null) rec.Reached();
            Movement.Stop();
            Movement.LookAt(aim);

            // Swing only when not already attacking, the attack gap has passed and the troll faces the hit point.
            bool busy = _ctx.Capabilities.Combat.InAttack;
            bool cooling = Time.time < _nextAttack;
            bool facing = Movement.IsLookingAt(aim, LookAngle);
            if (busy || cooling || !facing)
            {
                ModLog.Every("TrollFarmer.swingGate." + GetInstanceID(), 3, "TrollFarmer: " + this.Tag() + " is at " + _target.name + " (" + dist.ToString("F1") + " m, reach " + reach.ToString("F1") + " m) but does not swing: InAttack " + busy + ", attack gap left " + Mathf.Max(0f, _nextAttack - Time.time).ToString("F2") + " s, looking at it " + facing + " (limit " + LookAngle.ToString("F0") + " deg), " + Attacks + " attack(s) so far, " + _ladder);
                return approach == ApproachAction.AtTarget;
            }

            // Where a step forward goes if the swings do no damage.
            _stepTo = transform.position + flat.normalized * StepMetres;
            _aimDy = aim.y - transform.position.y; // hit-point height above the feet, for the log
            // The ladder receives the source's synced data revision, which is 0 when the source
            // has no valid ZDO, and returns the next swing, step or give-up action.
            OperationResponse<bool> swung = _executor.Execute(_ladder.Next(Revision()));
            if (!swung.IsSuccess) return swung.IsSuccess;
            return swung.Value;
        }

        internal bool SpotSettled
        {
            get
            {
                return _target != null && _target == _rememberedFor;
            }
        }

        bool OnSwing()
        {
            // Equipping skips the equip effects, so a silent re-equip happens before every swing
            // as needed.
            if (!_me.IsItemEquiped(_weapon)) _me.EquipItem(_weapon, triggerEquipEffects: false);
            // When the attack does not start, neither the counter, the ladder nor the attack gap
            // changes, and the next frame tries again.
            if (_me.StartAttack(target: null, secondaryAttack: false))
            {
                Attacks++;
                // The first swing at a fresh source remembers its spot.
                if (_target != null && _target != _rememberedFor)
                {
                    _rememberedFor = _target;
                    Spots.Remember(_target.transform.position);
                    FarmHomeTrip.Note(GetComponent<Character>(), "SpotRemembered", _target.name);
                }
                _ladder.Swung();
                // Keeps swings at least MinAttackGap seconds apart.
                _nextAttack = Time.time + MinAttackGap;
            }
            return _target != null;
        }

        bool OnStepForward()
        {
            _stepUntil = Time.time + StepSeconds;
            ModLog.Info("TrollFarmer: " + this.Tag() + " no damage on " + _target.name + " - steps " + StepMetres + " m forward, " + _ladder);
            return _stepUntil > Time.time;
        }

        bool OnGiveUpDry()
        {
            GiveUp(4 + " tries of " + 2 + " swings without damage (height diff " + _aimDy.ToString("F1") + " m)");
            return _target == null;
        }

        uint Revision()
        {
            var nv = _target != null ? _target.GetComponent<ZNetView>() : null;
            var zdo = nv != null && nv.IsValid() ? nv.GetZDO() : null;
            return zdo == null ? 0u : zdo.DataRevision;
        }

        void ResetTries()
        {
            // The ladder, the stuck meter and the step timer all belong to a single source and are
            // reset together.
            _ladder.Reset();
            _approach.Reset();
            _stepUntil = 0f;
        }

        void GiveUp(string why)
        {
            ModLog.Info("TrollFarmer: " + this.Tag() + " gives up " + (_target != null ? _target.name : "?") + ": " + why + " - tries another source");
            // The source is skipped for BadSeconds, 120 s from now.
            if (_target != null) _bad[_target] = Time.time + BadSeconds;
            Release();
            _target = null;
            _hit = null;
            ResetTries();
        }

        bool IsBad(GameObject g)
        {
            // Checked in this order: height out of reach, claimed by another troll, a recovery
            // dead end, then the timed bad list.
            if (g != null && !IdleRules.Reachable(g.transform.position.y - transform.position.y)) return true;    // out of reach in height
            if (g != null && FarmReservations.HeldByOther(g, Me)) return true;                                     // claimed by another troll
            if (g != null && TrollRecovery.IsBlacklisted(GetComponent<Character>(), g)) return true;               // known dead end
            float until;
            // A bad-list entry counts only until its expiry time.
            return g != null && _bad.TryGetValue(g, out until) && Time.time < until;
        }

        void Release()
        {
            // Releases only the claim held under this troll's instance id.
            FarmReservations.Release(_target, Me);
        }

        void Search()
        {
            // Set first, so every early return below still spaces searches SearchSeconds apart.
            _nextSearch = Time.time + SearchSeconds;
            // With a backpack just found full, Full() has already switched the troll to going
            // home.
            if (!IsFull && Full()) return;

            // Walking to a far place: the near-search waits unless the rules allow it on the way.
            if (Travelling && !TargetRules.NearSearchWhileTravelling(_toSpot,
                    HubGeometry.Flat(_travelTo - transform.position))) return;

            ResetTries();
            // Fixed tier passed to the source finder and to the far-spot lookup.
            int tier = 100;
            List<TrollFocus.Goal> goals = TrollFocus.SearchOrder(_focus);
            TrollFarming.Gather(transform.position, ModSettings.FarmMaxRange.Value, _cands);
            // In a hub, sources where the hub rules forbid farming are skipped.
            HubInfo hub = HubRegistry.For(GetComponent<Character>());
            Func<GameObject, bool> skip = hub == null ? (Func<GameObject, bool>)IsBad
                : g => IsBad(g) || !HubRules.FarmAllowed(true, HubGeometry.FromEdge(hub.Pos, g.transform.position));
            // Quick scan near, then wider only when nothing closer matched; ranges ascend so
            // the first successful ring is the closest match.
            float[] ranges = new[] { ModSettings.FarmQuickRange.Value, ModSettings.FarmRange.Value, ModSettings.FarmMaxRange.Value };
            OperationResponse<SelectionHit> chosen = TargetSelection.FirstHit(
                ranges, goals, (range, goal) =>
                {
                    // The callback writes _target and _hit itself, so a hit leaves them set
                    // without any further copy.
                    _target = TrollFarming.FindIn(_cands, new TrollFarming.SearchSphere(transform.position, range),
                        transform.position, goal, tier, out _hit, skip);
                    return _target != null;
                });
            if (chosen.IsSuccess)
            {
                string item = goals[chosen.Value.GoalIndex].Item;
                float radius = ranges[chosen.Value.RangeIndex];
                string was = CurrentItem;
                CurrentItem = item;
                if (Travelling && _toSpot)
                {
                    // Finding a source on the way ends the remembered-spot walk and clears its
                    // saved record.
                    FarmHomeTrip.Note(GetComponent<Character>(), "SpotSource", _target != null ? _target.name : "");
                    SetSpotWalk(false);
                }
                Travelling = false;
                if (!float.IsNaN(_exploreHeading))
                    ModLog.Info("TrollFarmer: " + this.Tag() + " found a source after exploring " + _exploreSteps + " step(s)");
                _exploreHeading = float.NaN;
                _exploreSteps = 0;
                FarmReservations.Hold(_target, Me);
                ModLog.Info("TrollFarmer: " + this.Tag() + " farms " + item + (_focus.Length > 0 && item != _focus ? " (no " + _focus + " found, farming something else)" : "") + " from " + _target.name + " (" + TrollFarming.KindOf(_target) + ") within " + radius + " m" + (was != item && was.Length > 0 ? ", was " + was : ""));
                if (_announce && IsMine()) Notify.Show(Loc.T("stevethetroll_farm_auto", Shown(), Loc.T(TrollFocus.KeyOf(item))), Notify.Kind.Farm);
                // The announcement is shown once per setup.
                _announce = false;
                return;
            }
            ModLog.Verbose("TrollFarmer: " + this.Tag() + " near search: " + chosen.Reason);

            // A troll walking to a far farming place keeps walking when nothing is near.
            if (Travelling) { _target = null; _hit = null; return; }

            // Nothing near: walk to a far place when one is known.
            if (SearchFar(tier, goals, hub)) return;

            // Otherwise explore away from the hub.
            if (ExploreStep(hub)) return;

            // Nothing to farm here and not moving: wait, and say so only once.
            CurrentItem = "";
            _announce = false;
            // The next search waits NothingWaitSeconds instead of the usual SearchSeconds.
            _nextSearch = Time.time + NothingWaitSeconds;
            if (Time.time >= _nextNothingLog)
            {
                // The log line repeats at most once a minute; the notice below shows once, and
                // only for an order that is not automatic.
                _nextNothingLog = Time.time + 60f;
                ModLog.Info("TrollFarmer: " + this.Tag() + " finds nothing to farm within " + ModSettings.FarmMaxRange.Value + " m - waits here and searches again in " + NothingWaitSeconds.ToString("0") + " s");
            }
            if (IsMine() && !Auto && !_saidNothing)
            {
                _saidNothing = true;
                Notify.Show(Loc.T("stevethetroll_farm_nothing", Shown(), (hub != null ? 950f : Mathf.Max(ModSettings.FarmMaxRange.Value, ModSettings.FarmLongRange.Value)).ToString("0")), Notify.Kind.Farm);
            }
        }

        /// <summary>One exploration step away from the hub, skipping places known to be spent.</summary>
        bool ExploreStep(HubInfo hub)
        {
            // Exploring needs a hub, a troll owned by the local player, and the owner check in
            // TrollHome to pass.
            if (hub == null || !IsMine() || !TrollHome.OwnerWears(GetComponent<Character>()))
                return false;
            Vector3 p = transform.position;
            if (float.IsNaN(_exploreHeading))
            {
                Vector3 f = transform.forward;
                // The first heading is picked from the troll's position relative to the hub and
                // its current facing, in degrees.
                _exploreHeading = ExploreRules.StartHeading(p.x, p.z, hub.Pos.x, hub.Pos.z, Mathf.Atan2(f.z, f.x) * Mathf.Rad2Deg);
                _exploreSteps = 0;
            }
            float nx, nz, heading;
            if (!ExploreRules.Next(p.x, p.z, hub.Pos.x, hub.Pos.z, _exploreHeading,
                HubRules.RadiusFromMiddle(HubRules.FarmZone),
                (x, z) => Spots.IsBad(new Vector3(x, p.y, z)), out nx, out nz, out heading))
            {
                if (Time.time >= _nextNothingLog)
                    ModLog.Info("TrollFarmer: " + this.Tag() + " explored " + _exploreSteps + " step(s) and every direction up to " + 950f.ToString("0") + " m from the hub is spent");
                return false; // nowhere further to go: the caller waits instead
            }
            _exploreHeading = heading;
            _exploreSteps++;
            ExploreStepsTotal++;
            Vector3 to = new Vector3(nx, p.y, nz);
            // The step point is placed on the ground where the zone system is loaded; otherwise
            // the troll's own height is kept.
            if (ZoneSystem.instance != null) to.y = ZoneSystem.instance.GetGroundHeight(to);
            TrollZones.KeepAround(to);
            ModLog.Info("TrollFarmer: " + this.Tag() + " finds nothing to farm - explores on (step " + _exploreSteps + ", heading " + heading.ToString("F0") + " deg) to " + to.ToString("F0") + ", " + HubGeometry.Flat(to - hub.Pos).ToString("F0") + " m from the hub");
            CurrentItem = "";
            // Sets Travelling, so the near-search holds off until the troll arrives there or gives
            // up.
            StartTravel(to); // not the remembered spot
            return Travelling;
        }

        /// <summary>When nothing is found within <see cref="ModSettings.FarmMaxRange"/>, the troll walks to a
        /// far place from its spot memory. True while walking (the caller must return now).</summary>
        bool SearchFar(int tier, IList<TrollFocus.Goal> goals, HubInfo hub)
        {
            float far = ModSettings.FarmLongRange.Value;
            // Long range counts as off unless FarmLongRange goes beyond FarmMaxRange; with 60 and
            // 60 the troll never walks to a far spot.
            if (far <= ModSettings.FarmMaxRange.Value) return false; // long range off
            Vector3 spot;
            string what;
            if (!Spots.FindFar(transform.position, tier, goals, hub, out spot, out what)) return false;
            CurrentItem = what;
            Vector3 d = spot - transform.position;
            d.y = 0f;
            ModLog.Info("TrollFarmer: " + this.Tag() + " finds nothing within " + ModSettings.FarmMaxRange.Value + " m - walks " + d.magnitude.ToString("F0") + " m to a " + what + " source at " + spot.ToString("F0"));
            if (_announce && IsMine()) Notify.Show(Loc.T("stevethetroll_farm_auto", Shown(), Loc.T(TrollFocus.KeyOf(what))), Notify.Kind.Farm);
            _announce = false;
            // The spot-walk record is not written, so a reload does not resume this walk.
            StartTravel(spot, toRememberedSpot: false);
            return Travelling;
        }

        /// <summary>True once the carried backpack is at its capacity: the troll goes home.</summary>
        bool Full()
        {
            // Re-armed on every call, including the ones that find the backpack not yet full.
            _nextFullCheck = Time.time + FullCheckSeconds;
            ZNetView nv = GetComponent<ZNetView>();
            // When the store cannot be read or is not full, the flag stays as it is.
            if (nv == null || !nv.IsValid() || !BackpackStore.IsFull(nv.GetZDO())) return IsFull;
            ModLog.Info("TrollFarmer: " + this.Tag() + " backpack is full - goes to " + HubRegistry.DestinationName(GetComponent<Character>()));
            if (Travelling && _toSpot) FarmHomeTrip.Note(GetComponent<Character>(), "SpotCancelled", "backpack full");
            // Noted once, on the change from not full to full.
            if (!IsFull) FarmHomeTrip.Note(GetComponent<Character>(), "Full", "");
            _home = true;
            // The walk home announces itself like an automatic farming run.
            Auto = true;
            IsFull = true;
            _target = null;
            _hit = null;
            CurrentItem = "";
            Travelling = false;
            if (IsMine()) Notify.Show(Loc.T("stevethetroll_backpack_full", Shown(), HubRegistry.DestinationName(GetComponent<Character>())), Notify.Kind.Farm);
            return IsFull;
        }

        /// <summary>True when the local player owns this troll: only its owner is told.</summary>
        internal bool IsMine()
        {
            // With no local player, the id -1 stands in, so the owner is never matched.
            return TrollTaming.Owner(GetComponent<Character>()) == (Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : -1);
        }

        internal string Shown()
        {
            return this.ShownName();
        }

        internal void Remove()
        {
            Destroy(this);
        }

        void Update()
        {
            // The key is built once, so the logging throttle is not given a new string every
            // frame.
            if (_statusKey == null) _statusKey = "TrollFarmer.status." + GetInstanceID();
            if (_target != null && ModLog.IsDue(_statusKey, 5))
            {
                ModLog.Every(_statusKey, 5, "TrollFarmer: " + this.Tag() + " target " + _target.name + ", last farming step " + (_lastStep < 0f ? "never" : (Time.time - _lastStep).ToString("F1") + " s ago") + ", position " + transform.position.ToString("F0"));
            }

            // Only when there is something to be stuck at, and every 10 s while it lasts.
            if (_target == null || _lastStep < 0f || Time.time - _lastStep < StepStallSeconds || Time.time < _nextStepStallLog) return;
            // A chasing, raging or walking-back troll is expected to miss its farming step.
            if (GetComponent<TrollChase>() != null || GetComponent<TrollRage>() != null
                || GetComponent<TrollReturn>() != null) return;
            _nextStepStallLog = Time.time + StepStallLogSeconds;
            // The next step that runs logs the resumption and clears this flag.
            _stallLogged = true;
            FlightRecorder.Dump("TrollFarmer: " + this.Tag() + " has target " + _target.name + " but its farming step has not run for " + (Time.time - _lastStep).ToString("F1") + " s (limit " + StepStallSeconds.ToString("F0") + " s)");
            MonsterAI ai = GetComponent<MonsterAI>();
            ZNetView nv = GetComponent<ZNetView>();
            Rigidbody rb = GetComponent<Rigidbody>();
            Character ch = GetComponent<Character>();
            ModLog.Verbose("TrollFarmer: " + this.Tag() + " has target " + _target.name + " but its farming step has not run for " + (Time.time - _lastStep).ToString("F1") + " s - AI " + (ai == null ? "none" : "enabled " + ai.enabled + ", active " + ai.isActiveAndEnabled + ", follow " + (ai.GetFollowTarget() != null ? ai.GetFollowTarget().name : "none") + ", AI target " + (ai.GetTargetCreature() != null ? ai.GetTargetCreature().name : "none")) + ", owner here " + (nv != null && nv.IsValid() && nv.IsOwner()) + ", kinematic " + (rb != null && rb.isKinematic) + ", dead " + (ch != null && ch.IsDead()) + ", in attack " + (ch != null && ch.InAttack()) + ", chase " + (GetComponent<TrollChase>() != null) + ", rage " + (GetComponent<TrollRage>() != null) + ", walk-back " + (GetComponent<TrollReturn>() != null) + ", position " + transform.position.ToString("F0") + ", " + TrollOwnerDiag.Describe(nv != null && nv.IsValid() ? nv.GetZDO() : null));
        }

        /// <summary>Walk over to a decided farm place: the near-search is held off until arrival.</summary>
        internal void StartTravel(Vector3 to, bool toRememberedSpot = false)
        {
            Travelling = true;
            _travelTo = to;
            _travelStart = Time.time;
            _toSpot = toRememberedSpot;
            // Only walks to the remembered spot are saved, so they can be resumed after a reload.
            if (toRememberedSpot) SetSpotWalk(true);
            // The first search along the way comes no sooner than one interval after setting off.
            _nextSearch = Time.time + SearchSeconds;
        }

        /// <summary>Record the walk to the remembered spot on the troll's own ZDO, so it can be
        /// resumed after a reload. Only the owner writes, and only on change.</summary>
        void SetSpotWalk(bool on)
        {
            ZNetView nv = GetComponent<ZNetView>();
            // Only the owner writes, and only when the stored value differs.
            if (nv != null && nv.IsValid() && nv.IsOwner() && nv.GetZDO().GetBool(SpotWalkKey, false) != on)
                nv.GetZDO().Set(SpotWalkKey, on);
        }

        /// <summary>Walk on to the remembered spot after a reload. False - and the record is
        /// cleared - when no spot survived or the troll already arrived.</summary>
        internal bool ResumeSpotWalk()
        {
            ZNetView nv = GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid() || !nv.GetZDO().GetBool(SpotWalkKey, false)) return false;
            Vector3 spot;
            // Already within the arrival distance counts as arrived, so the record is cleared
            // instead of starting a walk.
            if (!Spots.Spot(out spot) || HubGeometry.Flat(spot - transform.position) <= TravelArriveMetres)
            { SetSpotWalk(false); return false; }
            StartTravel(spot, toRememberedSpot: true);
            ModLog.Info("TrollFarmer: " + this.Tag() + " walks on to its remembered spot " + spot.ToString("F0") + " (" + HubGeometry.Flat(spot - transform.position).ToString("F0") + " m, the walk survived a reload)");
            return true;
        }

        void EndTravel(bool failed)
        {
            // The arrival or give-up note is written only for a remembered-spot walk that was
            // still running.
            if (_toSpot && Travelling) FarmHomeTrip.Note(GetComponent<Character>(), failed ? "SpotGaveUp" : "SpotArrived", "");
            if (_toSpot) SetSpotWalk(false);
            // A failed place goes to the spot memory to be given up.
            if (failed) Spots.GiveUp(_travelTo);
            Travelling = false;
            // After arriving the troll searches at once; after a failure it waits
            // NothingWaitSeconds.
            _nextSearch = failed ? Time.time + NothingWaitSeconds : 0f;
        }

        bool Travel(float dt)
        {
            Vector3 d = _travelTo - transform.position;
            d.y = 0f;
            float dist = d.magnitude;
            // Measured flat, so a height difference at the place does not hold off arrival.
            if (dist <= TravelArriveMetres)
            {
                ModLog.Info("TrollFarmer: " + this.Tag() + " arrived at the far farm place " + _travelTo.ToString("F0") + " (" + (Time.time - _travelStart).ToString("F0") + " s) - searches there");
                TrollRecovery recArr = GetComponent<TrollRecovery>();
                if (recArr != null) recArr.Reached();
                EndTravel(false);
                return dist <= TravelArriveMetres;
            }
            // Counted from StartTravel; after 420 s the place is given up even while the troll is
            // still making progress.
            if (Time.time - _travelStart > TravelMaxSeconds)
            {
                ModLog.Info("TrollFarmer: " + this.Tag() + " does not get to " + _travelTo.ToString("F0") + " (" + dist.ToString("F0") + " m left, walked too long) - gives that place up for " + BadSeconds.ToString("0") + " s");
                EndTravel(true);
                return !Travelling;
            }
            long fk; long ft;
            TrollRecovery.KeyOfPlace(_travelTo, out fk, out ft);
            TrollRecovery rec = TrollRecovery.Of(this);
            // True while recovery is steering; the troll follows it this frame.
            bool doneFarm = rec.Tick(dt, _travelTo, fk, ft, canAbandon: true, expectMovement: true, goalObject: null);
            if (doneFarm) return doneFarm;
            if (rec.TakeAbandon())
            {
                ModLog.Info("TrollFarmer: " + this.Tag() + " does not get to " + _travelTo.ToString("F0") + " (" + dist.ToString("F0") + " m left, two complete recovery cycles failed) - gives that place up for " + BadSeconds.ToString("0") + " s");
                EndTravel(true);
                return !Travelling;
            }
            Movement.MoveTo(dt, dist > FarWalkMetres
                ? FarmHomeTrip.Waypoint(transform.position, _travelTo) : _travelTo, 6f, running: true);
            return Travelling;
        }
    }
}
