/*
 * Runs stuck recovery for one troll character, one frame at a time. Each Tick measures the flat
 * distance to the goal and feeds the ProgressMeter. Once the meter reports the troll stuck long
 * enough, Tick probes ahead and samples ground heights, then passes these facts to
 * RecoveryPipeline.Evaluate. A non-empty decision goes to RecoveryExecutor, which calls back here
 * to start or end rages, legs and ledge walks, and Drive then performs the running stage's
 * movement. The goal is identified by a key pair, and failure counts per troll and key live in a
 * static RecoveryBook shared by every instance. Callers must keep ticking: a manoeuvre left more
 * than StaleSeconds without a tick is aborted.
 */
using System.Collections.Generic;
using System.Text;
using SteveTheTroll.Features.Trolls.Contracts;
using SteveTheTroll.Features.Trolls.Core;
using SteveTheTroll.Features.Trolls.Farming.Domain;
using SteveTheTroll.Features.Trolls.Home.Infrastructure;
using SteveTheTroll.Features.Trolls.Infrastructure;
using SteveTheTroll.Features.Trolls.Movement.Infrastructure;
using SteveTheTroll.Features.Trolls.Recovery.Application;
using SteveTheTroll.Features.Trolls.Recovery.Domain;
using SteveTheTroll.Features.Trolls.Recovery.Execution;
using SteveTheTroll.Features.Trolls.Registry.Infrastructure;
using SteveTheTroll.Features.Trolls.Taming.Infrastructure;
using KydlCore.Common;
using KydlCore.Core;
using UnityEngine;

namespace SteveTheTroll.Features.Trolls.Recovery.Infrastructure
{
    // Gets a troll that is stuck on its way to a goal moving again. Observations (the progress meter, a probe
    // ahead, the ground shape towards the goal) feed the RecoveryPipeline, whose machine decides; the
    // RecoveryExecutor carries the decision out through the callbacks below: a rage at whatever blocks the way,
    // side-step legs around it, or a ledge walk over the ground itself. A goal that keeps failing is poisoned in
    // the shared recovery book and abandoned for a while.
    internal sealed class TrollRecovery : MonoBehaviour
    {
        /// <summary>
        /// Radius of the sphere cast in Probe; Blocked also adds it to its ray length.
        /// </summary>
        const float ProbeRadius = 0.6f;
        /// <summary>
        /// Reach of the obstruction probe ahead, in metres.
        /// </summary>
        const float ProbeDistance = 3f;
        /// <summary>
        /// Height above the troll's position used for probes, the blocking line casts and the
        /// low-swing test.
        /// </summary>
        const float ChestHeight = 1f;
        /// <summary>
        /// A troll not ticked for longer than this counts as idle: Recovering and Busy turn false,
        /// and Tick aborts the manoeuvre.
        /// </summary>
        const float StaleSeconds = 2f;
        const float LogSeconds = 3f;
        /// <summary>
        /// Minimum seconds between rage swings; also the stall speed in metres per second (SwingGap
        /// * dt per frame) for ledge walks, and two thirds of it for legs.
        /// </summary>
        const float SwingGap = 0.3f;
        /// <summary>
        /// Flat distance within which the raging troll stops walking and swings at the target.
        /// </summary>
        const float RageReach = 2.8f;
        /// <summary>
        /// Period of Book.Prune; _nextPrune is static, so one prune covers all trolls.
        /// </summary>
        const float PruneSeconds = 60f;
        /// <summary>
        /// Highest rise above the reference height that GroundY treats as reachable ground.
        /// </summary>
        const float WalkUp = 2.5f;
        /// <summary>
        /// Layer masks are built lazily; 0 means not built yet.
        /// </summary>
        static int _mask;
        static int _blockMask;
        static float _nextPrune;
        static int _groundMask;

        readonly ProgressMeter _meter = new ProgressMeter();

        TrollContext _ctx;
        /// <summary>
        /// Flat distance to the goal saved just before a decision is executed; the callbacks use it
        /// for logs and meter resets.
        /// </summary>
        float _d;
        RecoveryExecutor _executor;
        Vector3 _goal;
        /// <summary>
        /// Unit flat direction to the goal taken on the first leg; the second leg and LegDir reuse
        /// it.
        /// </summary>
        Vector3 _intended;
        GameObject _goalObject;
        GameObject _rageTarget;
        string _obstacleName = "";
        /// <summary>
        /// Troll id from EnsureId, the first part of every Book lookup.
        /// </summary>
        string _troll = "";
        /// <summary>
        /// False until EnterContext runs and again after Forget; Reached and Continue do nothing
        /// without it.
        /// </summary>
        bool _hasCtx;
        bool _canAbandon;
        /// <summary>
        /// Set when the book poisons the goal, consumed once by TakeAbandon.
        /// </summary>
        bool _abandon;
        /// <summary>
        /// Key pair of the current goal, as built by KeyOf, KeyOfHub or KeyOfPlace.
        /// </summary>
        long _ka;
        long _kb;
        Obstruction _kind;
        /// <summary>
        /// Remembered so a failed decision is logged only when its status changes.
        /// </summary>
        ResponseStatus _lastStatus;
        /// <summary>
        /// Time of the last tick; the staleness checks compare against it.
        /// </summary>
        float _lastTick;
        float _nextLog;
        float _nextSwing;
        float _rageEnd;

        // One side-step leg around the obstruction at a time.
        float _legPlanned;
        float _legBegan;
        /// <summary>
        /// Seconds accumulated while the troll moves slower than the leg stall speed; any faster
        /// frame resets it to 0.
        /// </summary>
        float _legStalled;
        Vector3 _legStart;
        Vector3 _legTarget;
        Vector3 _legLast;
        /// <summary>
        /// The tamed troll met head on; a leg ends early once the two are far enough apart.
        /// </summary>
        Character _other;
        RecoveryPipeline _pipeline;
        float _nextSnapshot;
        Vector3 _ledgeStart;
        Vector3 _ledgeLast;
        float _ledgeBegan;
        float _ledgeStalled;
        /// <summary>
        /// Set by TestForceLedge; while set, Tick bypasses the pipeline and runs ForcedLedge.
        /// </summary>
        bool _forcedLedge;
        bool _forcedStarted;
        bool _ledgeActive;
        /// <summary>
        /// True when the goal was beyond the far limit at the start of the walk, so the walk heads
        /// for _ledgeGoal instead.
        /// </summary>
        bool _ledgeFar;
        Vector3 _ledgeGoal;
        /// <summary>
        /// Description of the last collider that refused a ledge step, kept for the refusal log.
        /// </summary>
        string _lastBlocker = "";

        RecoveryMachine M => _pipeline.Machine;

        /// <summary>
        /// Counters shared by all trolls: OnStartLedge increments the first, and EndLedgeReached or
        /// OnEndLedge increment the others.
        /// </summary>
        internal static int LedgeStarted;
        internal static int LedgeArrived;
        internal static int LedgeStalledEnds;
        internal static int LedgeTimeouts;

        /// <summary>
        /// Shared by all instances, so a failure recorded by one troll's recovery is visible to
        /// IsBlacklisted for every caller.
        /// </summary>
        internal static readonly RecoveryBook Book = new RecoveryBook();
        /// <summary>
        /// Instance ids of pieces already logged as destructible, so each piece is logged once.
        /// </summary>
        static readonly HashSet<int> LoggedPieces = new HashSet<int>();

        /// <summary>
        /// True only with a context, an abandonable goal, a dirty machine and a tick within
        /// StaleSeconds.
        /// </summary>
        internal bool Recovering => _hasCtx && _canAbandon && M.Dirty && Time.time - _lastTick < StaleSeconds;
        internal bool Busy => M.Stage != RecoveryStage.Normal && Time.time - _lastTick < StaleSeconds;
        internal RecoveryStage Stage => M.Stage;
        /// <summary>
        /// Non-alloc hit buffers shared by all instances: a cast reports at most 16 (here) or 8
        /// (LedgeHits) hits and drops the rest.
        /// </summary>
        static readonly RaycastHit[] DownHits = new RaycastHit[16];
        /// <summary>
        /// Parallel lists filled in StartLeg: index i in each one describes the same candidate.
        /// </summary>
        static readonly List<float> CandMetres = new List<float>();
        static readonly List<Vector3> CandDirs = new List<Vector3>();
        static readonly List<string> CandNames = new List<string>();
        static readonly RaycastHit[] LedgeHits = new RaycastHit[8];

        /// <summary>
        /// The context is built before the executor, which receives it together with the eight
        /// callbacks in the order its constructor takes them.
        /// </summary>
        void Awake()
        {
            _ctx = new TrollContext(GetComponent<Character>());
            _pipeline = new RecoveryPipeline(null);
            _executor = new RecoveryExecutor(
                _ctx,
                OnStartRage,
                OnEndRage,
                OnStartLeg,
                OnEndLeg,
                OnCycleFailed,
                OnCycleReset,
                OnStartLedge,
                OnEndLedge);
            ModLog.Verbose($"TrollRecovery: {TrollTaming.Tag(this)} set up (Architecture V2: pipeline + executor, " +
                           $"capabilities complete {_ctx.Capabilities.Complete})");
        }

        internal static TrollRecovery Of(Component c)
        {
            // Returns the existing component if there is one, so repeated calls on the same object
            // give the same instance.
            var r = c.GetComponent<TrollRecovery>();
            return r != null ? r : c.gameObject.AddComponent<TrollRecovery>();
        }

        // One-shot signal that this troll just gave up on its goal.
        internal bool TakeAbandon()
        {
            var a = _abandon;
            // Clearing the flag makes a second call return false until the book poisons a goal
            // again.
            _abandon = false;
            return a;
        }

        internal static bool IsBlacklisted(Character troll, GameObject resource)
        {
            // Returns false for null arguments or an empty book without building keys.
            if (troll == null || resource == null || Book.Count == 0) return false;
            KeyOf(resource, out var a, out var b);
            return Book.IsBlacklisted(TrollRegistry.IdOf(troll), a, b, Time.time);
        }

        // ZDO uid of the resource's network view (or the instance id for view-less objects).
        internal static void KeyOf(GameObject g, out long a, out long b)
        {
            var v = g != null ? g.GetComponentInParent<ZNetView>() : null;
            var zdo = v != null && v.IsValid() ? v.GetZDO() : null;
            if (zdo != null)
            {
                a = zdo.m_uid.UserID;
                b = zdo.m_uid.ID;
                return;
            }

            // For an object without a valid ZDO, a is -1 and b is the instance id, or 0 for null.
            // The values -1, -2 and -3 in a keep the instance-id, hub and place key kinds apart.
            a = -1;
            b = g != null ? g.GetInstanceID() : 0;
        }

        // Far place walks are keyed by their position on a 10 m grid.
        internal static void KeyOfPlace(Vector3 p, out long a, out long b)
        {
            a = -3;
            // Example: p = (123, y, -47) gives x cell round(12.3) = 12 and z cell round(-4.7) =
            // -5, so b = 12 * 100000 - 5 = 1199995.
            b = Mathf.RoundToInt(p.x / 10f) * 100000L + Mathf.RoundToInt(p.z / 10f);
        }

        // Walks to the home hub are keyed by its position on a 10 m grid.
        internal static void KeyOfHub(Vector3 p, out long a, out long b)
        {
            a = -2;
            // Same cell arithmetic as KeyOfPlace; a = -2 keeps a hub key apart from a place key in
            // the same cell.
            b = Mathf.RoundToInt(p.x / 10f) * 100000L + Mathf.RoundToInt(p.z / 10f);
        }

        // The troll reached its goal: ends a running ledge walk and clears the goal's failure record.
        internal int Reached()
        {
            // Runs before the context check, so an arrival ends a ledge walk even without a
            // context.
            EndLedgeReached();
            // Returns 0 and leaves the book alone without a context, or when the machine is clean
            // and no failure is recorded for this key.
            if (!_hasCtx || (!M.Dirty && Book.Failed(_troll, _ka, _kb) == 0)) return 0;
            Book.Recovered(_troll, _ka, _kb);
            // After Recovered, the next cycle starts with no failures; the return value is the
            // book's count after clearing.
            _pipeline.BeginCycle(0);
            return Book.Failed(_troll, _ka, _kb);
        }

        /// <summary>
        /// Drops the context so the next Tick enters a new one even for the same key; the book
        /// keeps its failure record.
        /// </summary>
        internal void Forget()
        {
            _hasCtx = false;
            _pipeline.Abort();
        }

        // One frame from the work intent state while the troll walks to a goal: observes, drives the pipeline
        // and carries its response's data out. ka/kb identify this specific target - changing them starts a fresh
        // recovery context. Returns true while anything was driven this frame.
        internal bool Tick(float dt, Vector3 goal, long ka, long kb, bool canAbandon, bool expectMovement,
            GameObject goalObject = null)
        {
            // A refused (ridden) troll returns false before any state changes.
            if (RiddenGate.Refuses(GetComponent<Character>(), "TrollRecovery.Tick")) return false;
            var combat = _ctx.Capabilities.Combat;
            var now = Time.time;
            var alive = combat != null && !combat.IsDead;
            // The forced walk skips the meter and pipeline entirely, but only for a live troll
            // whose goal may not be abandoned.
            if (_forcedLedge && alive && !canAbandon) return ForcedLedge(dt, goal, goalObject);
            // A dead troll keeps these defaults, and the pipeline is still evaluated with IsAlive
            // false.
            var d = 0f;
            var stuck = 0f;
            var sustained = 0f;
            var rageable = false;
            var headOn = false;
            var legDone = false;
            var ledgeDone = false;
            var cliff = false;
            var ledgeOk = false;

            if (alive)
            {
                // The intent loop stops calling during combat; a manoeuvre left without ticks is cut short.
                if (M.Stage != RecoveryStage.Normal && now - _lastTick > StaleSeconds)
                {
                    ModLog.Info($"TrollRecovery: {TrollTaming.Tag(this)} manoeuvre cut short " +
                                $"({(now - _lastTick):F1} s without a step) - walks on");
                    _pipeline.Abort();
                    // The meter restarts from the current distance, so time spent without ticks
                    // does not count as stuck.
                    _meter.Reset(Flat(goal));
                }

                // Updated after the stale check, so that check measures the gap from the previous
                // tick.
                _lastTick = now;
                _goal = goal;
                _goalObject = goalObject;
                _canAbandon = canAbandon;
                d = Flat(goal);

                // A new context starts on the first walk, after Forget, or when the goal key
                // changes.
                if (!_hasCtx || ka != _ka || kb != _kb)
                    EnterContext(ka, kb, d, !_hasCtx ? "no context yet (first walk, or Forget)" : $"goal key changed {_ka}/{_kb} -> {ka}/{kb}");

                if (now >= _nextPrune)
                {
                    _nextPrune = now + PruneSeconds;
                    Book.Prune(now);
                }

                // While a manoeuvre drives (leg / ledge), its own done-condition judges it and the meter pauses.
                if (M.Stage == RecoveryStage.Leg) legDone = LegDone(dt);
                if (M.Stage == RecoveryStage.Ledge) ledgeDone = LedgeDone(dt);
                // Movement is expected only when the caller says so and the troll is neither
                // attacking nor staggering.
                if (M.Stage == RecoveryStage.Normal)
                    _meter.Update(d, dt, expectMovement && !combat.InAttack && !combat.IsStaggering);

                // The casts and height samples run only after the stuck trigger, not every frame.
                if (M.Stage == RecoveryStage.Normal && _meter.StuckSeconds >= StuckRules.StuckTrigger)
                {
                    Probe(out rageable, out headOn);
                    LedgeFacts(out cliff, out ledgeOk);
                }

                stuck = _meter.StuckSeconds;
                sustained = _meter.SustainedSeconds;
            }

            var decision = _pipeline.Evaluate(new RecoveryInput
            {
                Now = now,
                StuckSeconds = stuck,
                SustainedSeconds = sustained,
                Rageable = rageable,
                HeadOn = headOn,
                LegDone = legDone,
                CliffAhead = cliff,
                LedgeOk = ledgeOk,
                LedgeDone = ledgeDone,
                IsAlive = alive,
                IsOwner = _ctx.IsOwner
            });

            // On a failed evaluation the manoeuvre is aborted, and the result reports whether a
            // non-normal stage is still left after the abort.
            if (!decision.IsSuccess)
            {
                if (decision.Status != _lastStatus)
                    ModLog.Verbose($"TrollRecovery: {TrollTaming.Tag(this)} recovery {decision.Status} " +
                                   $"({decision.Reason}) - nothing driven, a running manoeuvre is cut short");
                _lastStatus = decision.Status;
                _pipeline.Abort();
                return M.Stage != RecoveryStage.Normal;
            }

            _lastStatus = decision.Status;
            // _d is stored before Execute, because the callbacks Execute may trigger read it.
            if (!decision.Value.IsNone)
            {
                _d = d;
                var exec = _executor.Execute(decision.Value);
                ModLog.Verbose($"TrollRecovery: {TrollTaming.Tag(this)} decided {decision.Value} -> {exec}");
            }

            // A troll that is neither progressing nor recovering logs its state every 5 s.
            if (now >= _nextSnapshot && M.Stage == RecoveryStage.Normal && _meter.SustainedSeconds < 1f &&
                _meter.StuckSeconds > 0.5f)
            {
                _nextSnapshot = now + 5f;
                ModLog.Info($"TrollRecovery: {TrollTaming.Tag(this)} not getting anywhere - {Snapshot(d)}");
            }

            // Logged at most every LogSeconds, and only while a manoeuvre runs or the troll has
            // been stuck over 1 s.
            if (now >= _nextLog && (M.Stage != RecoveryStage.Normal || _meter.StuckSeconds > 1f))
            {
                _nextLog = now + LogSeconds;
                ModLog.Verbose($"TrollRecovery: {TrollTaming.Tag(this)} {M.Stage} goal {d:F1} m, stuck " +
                               $"{_meter.StuckSeconds:F1} s, progress {_meter.SustainedSeconds:F1} s, cycle failures " +
                               $"{Book.Failed(_troll, _ka, _kb)}, raged {M.Raged}, detours {M.DetoursDone}");
            }

            // Drive runs only outside the Normal stage; the && skips it otherwise.
            return M.Stage != RecoveryStage.Normal && Drive(dt, combat);
        }

        // Continue the stored manoeuvre without the intent system.
        internal bool Continue(float dt)
            => _hasCtx && Tick(dt, _goal, _ka, _kb, _canAbandon, false, _goalObject);

        /// <summary>
        /// Starts tracking a new goal. The troll id is ensured before any book lookup. The cycle
        /// begins with the failures already recorded for this key, so a goal that comes back keeps
        /// its count, and the meter begins a new attempt at distance d.
        /// </summary>
        void EnterContext(long ka, long kb, float d, string enterReason)
        {
            _troll = _ctx.EnsureId();
            _ka = ka;
            _kb = kb;
            _hasCtx = true;
            _abandon = false;
            ModLog.Verbose($"TrollRecovery: {TrollTaming.Tag(this)} enters the walk context - {enterReason} " +
                           $"(stage was {M.Stage}, ledge used {M.LedgeUsed}, detours done {M.DetoursDone}, cycle failures " +
                           $"{Book.Failed(_troll, ka, kb)})");
            _pipeline.BeginCycle(Book.Failed(_troll, ka, kb));
            _meter.NewAttempt(d);
            ModLog.Verbose($"TrollRecovery: {TrollTaming.Tag(this)} walks to {(ka == -2 ? "the hub" : ka == -3 ? "a far place" : "a resource")} {ka}/{kb}, {d:F1} m, failed cycles " +
                           $"so far {Book.Failed(_troll, ka, kb)}, {(_canAbandon ? "may be abandoned" : "never abandoned")}");
        }

        /// <summary>
        /// Horizontal distance to the goal; height difference is ignored.
        /// </summary>
        float Flat(Vector3 goal) { var v = goal - transform.position; v.y = 0f; return v.magnitude; }

        /// <summary>
        /// Horizontal distance from a start point, used to report how far a leg or ledge walk went.
        /// </summary>
        float Flat2(Vector3 from) { var v = transform.position - from; v.y = 0f; return v.magnitude; }

        /// <summary>
        /// Executor callback on entering the rage stage; Probe has already set _rageTarget and
        /// _obstacleName.
        /// </summary>
        void OnStartRage()
        {
            // The spot is recorded as bad so later paths route around it.
            TrollPath.RecordBadSpot(transform.position, $"{TrollTaming.Tag(this)} recovery rage");
            _rageEnd = Time.time + StuckRules.RageSeconds;
            ModLog.Info($"TrollRecovery: {TrollTaming.Tag(this)} is blocked {_meter.StuckSeconds:F1} s " +
                        $"by {_obstacleName} ({_kind}) {_d:F1} m from its goal - rage for 5 s");
        }

        void OnEndRage()
        {
            ModLog.Info($"TrollRecovery: {TrollTaming.Tag(this)} rage over - " +
                        (_rageTarget == null ? "the obstruction is gone" : $"{_obstacleName} is still there") +
                        $", {_d:F1} m from its goal");
            // The target is cleared and the meter restarted from _d, so the stuck time counts
            // again from zero after the rage.
            _rageTarget = null;
            _meter.Reset(_d);
        }

        void OnStartLeg(RecoveryDecision decision) => StartLeg(decision);

        void OnEndLeg()
        {
            ModLog.Info($"TrollRecovery: {TrollTaming.Tag(this)} detour {M.DetoursDone} done after " +
                        $"{Flat2(_legStart):F1} m - recalculates the route to its goal ({_d:F1} m)");
            // Restarting the meter gives the normal walk a fresh stuck measure after the detour.
            _meter.Reset(_d);
        }

        void OnCycleFailed() => CycleFailed(_d);
        // Executor says the recovery saw progress again: the failure counter of this goal resets.
        void OnCycleReset()
        {
            ModLog.Info($"TrollRecovery: {TrollTaming.Tag(this)} made progress for 10 s - " +
                        $"failure counter of this goal reset (was {Book.Failed(_troll, _ka, _kb)})");
            Book.Recovered(_troll, _ka, _kb);
            // The next cycle starts with no recorded failures.
            _pipeline.BeginCycle(0);
        }

        // One line of the troll's state for the log.
        string Snapshot(float d)
        {
            // The character may be missing; every use of it below is guarded.
            var c = GetComponent<Character>();
            var pos = transform.position;
            return $"at {pos:F0}, goal {_goal:F0}, {d:F1} m to go, real speed " +
                   $"{(c != null ? c.GetVelocity().magnitude.ToString("F1") : "?")} m/s, stage {M.Stage}, detours {M.DetoursDone}, " +
                   $"raged {M.Raged}, last obstruction {_obstacleName} ({_kind}), in attack " +
                   $"{(c is Humanoid h && h.InAttack())}, staggered {(c != null && c.IsStaggering())}, " +
                   $"{TrollHold.Describe(c)}, {TrollMoveDiag.Describe(c, _goal)}";
        }

        /// <summary>
        /// Handles a finished cycle that did not help. It marks the spot bad, records the failure,
        /// restarts the cycle and meter, and either sets _abandon (poisoned) or logs the next
        /// attempt.
        /// </summary>
        void CycleFailed(float d)
        {
            var tag = TrollTaming.Tag(this);
            TrollPath.RecordBadSpot(transform.position, $"{tag} recovery cycle failed");
            var poisoned = Book.CycleFailed(_troll, _ka, _kb, Time.time, _canAbandon);
            var failed = Book.Failed(_troll, _ka, _kb);
            // A poisoned goal restarts at zero failures; otherwise the count carries into the next
            // cycle and may steer the machine's choices.
            _pipeline.BeginCycle(poisoned ? 0 : failed);
            _meter.Reset(d);
            if (poisoned)
            {
                _abandon = true;
                ModLog.Warn($"TrollRecovery: {tag} could not reach its resource {_ka}/{_kb} in " +
                            "2 complete recovery cycles - abandons it for " +
                            "120 s (other resources stay available)");
                return;
            }

            ModLog.Info($"TrollRecovery: {tag} cycle state - {Snapshot(d)}");
            ModLog.Info($"TrollRecovery: {tag} complete recovery cycle failed ({failed} so far, {d:F1} m from its goal) - " +
                        (_canAbandon ? $"one more cycle, turning {(M.RightFirst ? "right" : "left")} first" : $"a hub is never abandoned, tries again turning {(M.RightFirst ? "right" : "left")} first"));
        }

        // The walk's destination during a ledge walk: the real goal, or for a far goal a point 25 m towards it.
        Vector3 LedgeGoal => _ledgeFar ? _ledgeGoal : _goal;

        internal static string LedgeStats()
            => $"started {LedgeStarted}, arrived {LedgeArrived}, stalled {LedgeStalledEnds}, timed out {LedgeTimeouts}";

        // Test hook: the next tick of a troll whose goal may not be abandoned starts a ledge walk directly.
        internal void TestForceLedge() { _forcedLedge = true; _forcedStarted = false; }

        // One forced ledge walk frame: starts the walk on the first frame, then carries it until it is done.
        bool ForcedLedge(float dt, Vector3 goal, GameObject goalObject)
        {
            _goal = goal;
            _goalObject = goalObject;
            _lastTick = Time.time;
            _d = Flat(goal);
            var movement = _ctx.Capabilities.Movement;
            // Without a movement capability, nothing starts and the tick reports nothing driven.
            if (movement == null) return false;
            if (!_forcedStarted)
            {
                _forcedStarted = true;
                // Started only on the first frame; _forcedStarted keeps later frames from
                // restarting the walk.
                OnStartLedge();
            }

            // LedgeDone runs on the first frame too; the troll has not moved from _ledgeLast yet,
            // so it adds dt to the stall time at once.
            if (LedgeDone(dt))
            {
                OnEndLedge();
                // Both flags are cleared so the next tick takes the normal path.
                _forcedLedge = false;
                _forcedStarted = false;
                return false;
            }

            return LedgeStep(dt, movement);
        }

        // Ground-shape facts towards the goal, from the game's height map: cliff - the ground changes sharply
        // within 3 m ahead; ok - a ledge walk to the goal is possible (a far goal, or one within the limits).
        void LedgeFacts(out bool cliff, out bool ok)
        {
            cliff = false;
            ok = false;
            var zones = ZoneSystem.instance;
            var pos = transform.position;
            var flat = _goal - pos;
            flat.y = 0f;
            var dist = flat.magnitude;
            // Both facts stay false when there is no zone system, when the goal is under 0.5 m
            // away flat, or when the troll's own zone is not loaded.
            if (zones == null || dist < 0.5f || !zones.IsZoneLoaded(ZoneSystem.GetZone(pos)))
            {
                var skipKey = "TrollRecovery.ledgefacts." + TrollTaming.Tag(this);
                // Log lines share a per-troll key throttled to one every 2 s.
                if (ModLog.IsDue(skipKey, 2d))
                    ModLog.Every(skipKey, 2d, $"{TrollTaming.Tag(this)} ledge facts: not judged - " +
                                              (zones == null
                                                  ? "no zone system"
                                                  : $"zone here loaded {zones.IsZoneLoaded(ZoneSystem.GetZone(pos))}, zone of the goal loaded {zones.IsZoneLoaded(ZoneSystem.GetZone(_goal))}") +
                                              $", {dist:F1} m flat to the goal");
                return;
            }

            var dir = flat / dist;
            var here = zones.GetGroundHeight(pos);
            var change = 0f;
            var steepest = 0f;
            var last = here;
            // Samples ground at 1, 2 and 3 m ahead and stops at the first unloaded point. change
            // keeps the signed rise from here with the largest magnitude, and steepest the largest
            // single-metre change. Example: heights 10 here, then 10.5, 12.5, 12.4 give steepest
            // 2.0 and change 2.5.
            for (var step = 1; step <= 3; step++)
            {
                var p = pos + dir * step;
                if (!zones.IsZoneLoaded(ZoneSystem.GetZone(p))) break;
                var y = zones.GetGroundHeight(p);
                if (Mathf.Abs(y - last) > Mathf.Abs(steepest)) steepest = y - last;
                last = y;
                var rise = y - here;
                if (Mathf.Abs(rise) > Mathf.Abs(change)) change = rise;
            }

            cliff = LedgeRules.IsCliff(change);
            var goalLoaded = zones.IsZoneLoaded(ZoneSystem.GetZone(_goal));
            // Goal height comes from the loaded ground, or else from the goal's own y value.
            var height = (goalLoaded ? zones.GetGroundHeight(_goal) : _goal.y) - here;
            // A far goal is always judged walkable, because the walk then only heads part of the
            // way.
            ok = LedgeRules.IsFar(dist) || LedgeRules.Possible(dist, height);
            var key = "TrollRecovery.ledgefacts." + TrollTaming.Tag(this);
            if (ModLog.IsDue(key, 2d))
            {
                var verdict = !cliff
                    ? "NOT a cliff: the ground changes less than 1.8 m within 3 m"
                    : ok
                        ? LedgeRules.IsFar(dist) ? "cliff, goal beyond 80 m so the walk goes 25 m ahead only" : "cliff, goal within reach"
                        : $"cliff but the goal is out of reach ({dist:F0} m flat, {height:F0} m height difference, limits 80 m / 40 m)";
                ModLog.Every(key, 2d, $"{TrollTaming.Tag(this)} ledge facts: SLOPE " +
                                      $"{(Mathf.Atan2(Mathf.Abs(change), 3f) * Mathf.Rad2Deg):F0} deg over 3 m, steepest metre {steepest:F1} m " +
                                      $"({(Mathf.Atan2(Mathf.Abs(steepest), 1f) * Mathf.Rad2Deg):F0} deg), verdict: {verdict}; the ground changes " +
                                      $"{change:F1} m within 3 m ahead (cliff from 1.8 m) = cliff {cliff}, goal {dist:F1} m flat and " +
                                      $"{height:F1} m higher (goal height from {(goalLoaded ? "the loaded ground" : "its known position, zone not loaded")}, " +
                                      $"ledge walk possible within 80 m / 40 m) = {ok}");
            }
        }

        bool LedgeDone(float dt)
        {
            var pos = transform.position;
            // Compares horizontal positions only, so sliding up or down a slope without moving
            // forward counts as stalled.
            var moved = Vector3.Distance(new Vector3(pos.x, 0f, pos.z), new Vector3(_ledgeLast.x, 0f, _ledgeLast.z));
            // Stalled while slower than SwingGap per second: with dt 0.02 s, a frame that moves
            // less than 0.006 m adds 0.02 s.
            _ledgeStalled = moved < SwingGap * dt ? _ledgeStalled + dt : 0f;
            _ledgeLast = pos;
            // LedgeRules decides from the remaining flat distance to the walk destination, the
            // elapsed time and the stall time.
            return LedgeRules.Done(Flat(LedgeGoal), Time.time - _ledgeBegan, _ledgeStalled);
        }

        // A ledge walk starts: records the start point for stall detection and picks the walk's destination.
        void OnStartLedge()
        {
            _ledgeStart = transform.position;
            _ledgeLast = _ledgeStart;
            _ledgeBegan = Time.time;
            _ledgeStalled = 0f;
            _ledgeActive = true;
            var flat = _goal - _ledgeStart;
            flat.y = 0f;
            _ledgeFar = LedgeRules.IsFar(flat.magnitude);
            // A far walk heads a fixed distance along the flat direction from the start point;
            // otherwise it heads for the goal itself.
            _ledgeGoal = _ledgeFar ? _ledgeStart + flat.normalized * LedgeRules.FarWalkMetres : _goal;
            LedgeStarted++;
            ModLog.Decision("TrollRecovery.ledge", "start",
                $"{TrollTaming.Tag(this)} at {_ledgeStart:F0}, goal {_goal:F0}, {_d:F1} m to go, stuck " +
                $"{_meter.StuckSeconds:F1} s, detours done {M.DetoursDone}");
            ModLog.Info($"TrollRecovery: {TrollTaming.Tag(this)} cannot reach its goal {_d:F1} m away on the game's path - " +
                        "walks it over the ground itself (ledge walk, down / up a cliff)");
        }

        // The troll reached its goal during a ledge walk: the walk ends as arrived.
        bool EndLedgeReached()
        {
            // Returns false when no ledge walk is running, which lets Reached call it on every
            // arrival.
            if (!_ledgeActive) return false;
            _ledgeActive = false;
            _forcedLedge = false;
            _forcedStarted = false;
            var seconds = Time.time - _ledgeBegan;
            LedgeArrived++;
            ModLog.Info($"TrollRecovery: {TrollTaming.Tag(this)} ledge walk over after {Flat2(_ledgeStart):F1} m and " +
                        $"{seconds:F1} s - the walk reached its destination ({Flat(_goal):F1} m from the goal point), height change " +
                        $"{(transform.position.y - _ledgeStart.y):F1} m - RESULT arrived ({LedgeStats()})");
            return true;
        }

        void OnEndLedge()
        {
            _ledgeActive = false;
            var left = Flat(LedgeGoal);
            var seconds = Time.time - _ledgeBegan;
            var outcome = LedgeRules.Outcome(left, seconds, _ledgeStalled);
            // Outcomes other than "arrived" and "timeout" are counted as stalled ends.
            if (outcome == "arrived") LedgeArrived++;
            else if (outcome == "timeout") LedgeTimeouts++;
            else LedgeStalledEnds++;
            ModLog.Info($"TrollRecovery: {TrollTaming.Tag(this)} ledge walk over after {Flat2(_ledgeStart):F1} m and " +
                        $"{seconds:F1} s - {left:F1} m from its goal, height change " +
                        $"{(transform.position.y - _ledgeStart.y):F1} m - RESULT {outcome} ({LedgeStats()})");
            // The meter restarts from _d so the normal walk starts fresh after the ledge walk.
            _meter.Reset(_d);
        }

        // One ledge walk frame: the troll is placed a step further on the game's ground towards the walk's
        // destination, unless the zone ahead is not loaded or something solid stands in the way.
        bool LedgeStep(float dt, ITrollMovement mv)
        {
            if (RiddenGate.Refuses(GetComponent<Character>(), "TrollRecovery.LedgeStep")) return false;
            var zones = ZoneSystem.instance;
            var pos = transform.position;
            var flat = LedgeGoal - pos;
            flat.y = 0f;
            var dist = flat.magnitude;
            // Step length comes from LedgeRules, given the frame time and the distance left.
            var step = LedgeRules.StepMetres(dt, dist);
            var key = "TrollRecovery.ledgemove." + TrollTaming.Tag(this);
            if (ModLog.IsDue(key, 2d))
                ModLog.Every(key, 2d, $"{TrollTaming.Tag(this)} ledge walk: dt {dt:F4} s, step {step:F3} m, {dist:F1} m to " +
                                      $"{LedgeGoal:F1}, at {pos:F1}, game move dir {GetComponent<Character>().GetMoveDir():F1}, " +
                                      $"time scale {Time.timeScale:F2}");
            // Reports the walk as still driven even when nothing moves; LedgeDone ends it later
            // through its distance or stall time.
            if (zones == null || step <= 0f || dist < 0.01f) return true;

            var next = pos + flat / dist * step;
            // Game movement is stopped so it does not fight the direct placement below.
            mv.Stop();
            mv.LookAt(next);
            var loaded = zones.IsZoneLoaded(ZoneSystem.GetZone(next));
            // A refused step leaves the troll in place, so the stall time grows and LedgeDone can
            // end the walk.
            if (!loaded || Blocked(pos, next))
            {
                var refusedKey = "TrollRecovery.ledgestep." + TrollTaming.Tag(this);
                if (ModLog.IsDue(refusedKey, 1d))
                    ModLog.Every(refusedKey, 1d, $"{TrollTaming.Tag(this)} ledge step refused at {pos:F1} towards {next:F1}: " +
                                                 (loaded
                                                     ? $"something solid at chest height is in the way ({_lastBlocker})"
                                                     : "the zone ahead is not loaded"));
                return true;
            }

            // Placed 0.05 m above the zone's ground height at the new point.
            var placed = new Vector3(next.x, zones.GetGroundHeight(next) + 0.05f, next.z);
            transform.position = placed;
            // The rigidbody is moved too and its velocity zeroed, so the body matches the
            // transform and carries no leftover motion.
            var body = GetComponent<Rigidbody>();
            if (body != null)
            {
                body.position = placed;
                body.linearVelocity = Vector3.zero;
            }

            return true;
        }

        // Whether something solid at chest height stands between the two points (the troll and its goal excluded).
        bool Blocked(Vector3 from, Vector3 to)
        {
            if (_blockMask == 0)
                _blockMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "vehicle");
            var origin = from + Vector3.up * ChestHeight;
            var span = to - from;
            var length = span.magnitude;
            // The ray reaches ProbeRadius past the step point. Max guards the division for a
            // zero-length step. The first qualifying hit in buffer order is reported, which need
            // not be the nearest.
            var count = Physics.RaycastNonAlloc(origin, span / Mathf.Max(length, 0.001f), LedgeHits, length + ProbeRadius,
                _blockMask, QueryTriggerInteraction.Ignore);
            for (var i = 0; i < count; i++)
            {
                var col = LedgeHits[i].collider;
                if (col == null || col.transform.IsChildOf(transform)) continue;
                if (_goalObject != null && col.transform.IsChildOf(_goalObject.transform)) continue;
                // Kept for the refusal log in LedgeStep.
                _lastBlocker = $"{col.name} ({LayerMask.LayerToName(col.gameObject.layer)}) {LedgeHits[i].distance:F1} m ahead";
                return true;
            }

            return false;
        }

        // Plans one side-step leg: the first leg picks the best walkable candidate direction on both sides,
        // the second turns back to the intended direction.
        void StartLeg(RecoveryDecision decision)
        {
            var tag = TrollTaming.Tag(this);
            var pos = transform.position;
            var toGoal = _goal - pos;
            toGoal.y = 0f;
            // _intended is set only on the first leg, so the second leg walks the direction taken
            // at the first leg's start.
            if (decision.Leg == 0)
                _intended = toGoal.sqrMagnitude > 0.01f ? toGoal.normalized : transform.forward;

            Vector3 dir;
            float metres;
            var side = decision.LegSide;
            if (decision.Leg == 0)
            {
                CandMetres.Clear();
                CandDirs.Clear();
                CandNames.Clear();
                var list = new StringBuilder();
                // Two passes: first the decision's side, then the opposite side, each over all
                // candidate angles. PickCandidate therefore sees the preferred side's candidates
                // first.
                for (var pass = 0; pass < 2; pass++)
                {
                    var s = pass == 0 ? side : StuckRules.Opposite(side);
                    foreach (var angle in StuckRules.CandidateAngles)
                    {
                        StuckRules.Rotate(_intended.x, _intended.z, s, angle, out var x, out var z);
                        var candidate = new Vector3(x, 0f, z);
                        // Each candidate is probed up to the length StuckRules allows for its
                        // angle.
                        var walkable = PlanMetres(pos, candidate, StuckRules.CandidateMetres(angle), out var why);
                        CandMetres.Add(walkable);
                        CandDirs.Add(candidate);
                        CandNames.Add(s + " " + angle.ToString("0"));
                        list.Append(" ").Append(s == Side.Right ? "R" : "L").Append(angle.ToString("0")).Append(" ")
                            .Append(walkable.ToString("0")).Append(" m");
                        if (why.Length > 0) list.Append(" (").Append(why).Append(")");
                        list.Append(";");
                    }
                }

                var pick = StuckRules.PickCandidate(CandMetres);
                if (pick >= 0)
                {
                    metres = CandMetres[pick];
                    dir = CandDirs[pick];
                }
                else
                {
                    // With no pick, the planned length is 0 and the target equals the start point;
                    // StuckRules.LegDone then judges the leg from time and stall.
                    metres = 0f;
                    dir = LegDir(side);
                }

                ModLog.Info($"TrollRecovery: {tag} detour {decision.DetourNumber}" +
                            (decision.HeadOn ? $" (head on with {(_other != null ? TrollTaming.Tag(_other) : "a troll")})" : "") +
                            ", leg 1: " +
                            (pick >= 0 ? $"turns {CandNames[pick]} degrees, walks {metres:F0} m" : "no walkable candidate") +
                            " - candidates:" + list);
            }
            else
            {
                dir = _intended;
                // The second leg is probed up to 10 m along the intended direction.
                metres = PlanMetres(pos, dir, 10f, out var why);
                ModLog.Info($"TrollRecovery: {tag} detour 2, leg 2: turns back to its intended direction, valid ground {metres:F0} m" +
                            (why.Length > 0 ? $" ({why})" : "") + ", walks it");
            }

            _legStart = pos;
            _legLast = pos;
            _legPlanned = metres;
            _legBegan = Time.time;
            _legStalled = 0f;
            // The leg state is reset here, and LegDone and Drive read it from now on.
            _legTarget = pos + dir * metres;
        }

        Vector3 LegDir(Side s)
        {
            StuckRules.Direction(_intended.x, _intended.z, s, out var x, out var z);
            return new Vector3(x, 0f, z);
        }

        // The ground height at p: the highest hit the troll can step up to from refY, else the lowest hit,
        // else the game's solid height.
        float GroundY(Vector3 p, float refY)
        {
            if (_groundMask == 0)
                _groundMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            // The ray runs from 30 m above refY down 80 m, covering refY + 30 to refY - 50.
            var count = Physics.RaycastNonAlloc(new Vector3(p.x, refY + 30f, p.z), Vector3.down, DownHits, 80f,
                _groundMask, QueryTriggerInteraction.Ignore);
            var best = float.MinValue;
            var lowest = float.MaxValue;
            for (var i = 0; i < count; i++)
            {
                var col = DownHits[i].collider;
                if (col == null || col.transform.IsChildOf(transform)) continue;
                var y = DownHits[i].point.y;
                if (y < lowest) lowest = y;
                // Example: with refY 10, hits at 14, 12 and 3 yield 12, because 14 is above 12.5.
                // With only the hit at 14, the lowest hit (14) is returned.
                if (y <= refY + WalkUp && y > best) best = y;
            }

            if (best > float.MinValue) return best;
            if (lowest < float.MaxValue) return lowest;
            // With no hits, the zone system's solid height is used, and p.y only if that also
            // fails.
            return ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(p, out var solid, 1000) ? solid : p.y;
        }

        // How far the troll can walk from `from` in `dir` (up to max metres): ground probes per metre, then the
        // game's path search shortens the distance until a path exists.
        float PlanMetres(Vector3 from, Vector3 dir, float max, out string reason)
        {
            reason = "";
            if (_blockMask == 0)
                _blockMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "vehicle");
            // One entry per whole metre: max 7.5 gives 7 probes.
            var steps = new List<bool>();
            var last = from;
            var lastY = GroundY(from, from.y);
            for (var i = 1; i <= (int)max; i++)
            {
                var p = from + dir * i;
                // Each probe uses the previous step's height as its reference, so a climb is
                // judged metre by metre.
                var y = GroundY(p, lastY);
                // Water depth above the ground point, floored at 0.
                var water = Mathf.Max(0f, Floating.GetLiquidLevel(new Vector3(p.x, y, p.z), 1f, LiquidType.All) - y);
                var blocked = Physics.Linecast(last + Vector3.up * ChestHeight, p + Vector3.up * ChestHeight, _blockMask,
                    QueryTriggerInteraction.Ignore);
                var stepOk = StuckRules.StepOk(y - lastY, water, blocked);
                if (!stepOk && reason.Length == 0)
                    reason = (blocked ? "blocked" : water > 0.4f ? $"water {water:F1} m" : $"height change {(y - lastY):F1} m") +
                             $" at {i} m";
                steps.Add(stepOk);
                last = new Vector3(p.x, y, p.z);
                lastY = y;
            }

            var metres = StuckRules.PlanMetres(steps, max);
            var ai = GetComponent<BaseAI>();
            // Without at least 1 m of ground, or without pathfinding or a BaseAI, the ground-probe
            // length is returned unchecked.
            if (metres < 1f || Pathfinding.instance == null || ai == null) return Mathf.Max(0f, metres);

            var path = new List<Vector3>();
            var planned = metres;
            // Shortens by 2 m until a path is found: 9 m tries 9, 7, 5, 3 and 1, then stops at -1.
            while (metres >= 1f &&
                   !Pathfinding.instance.GetPath(from, from + dir * metres, path, ai.m_pathAgentType, false, true, false))
                metres -= 2f;

            if (metres < 1f)
            {
                // If even a 1 m path fails, the area is treated as having no path data and the
                // ground-probe length is kept.
                if (!Pathfinding.instance.GetPath(from, from + dir * 1f, path, ai.m_pathAgentType, false, true, false))
                {
                    reason = "no path data here - ground probes used";
                    return planned;
                }

                // A 1 m path exists but no longer one does, so the shortened length (0 at least)
                // is returned.
                reason = "path search: no way";
            }
            else if (metres < planned - 0.01f)
            {
                reason = $"path search shortened it from {planned:0} m";
            }

            return Mathf.Max(0f, metres);
        }

        bool LegDone(float dt)
        {
            var pos = transform.position;
            var moved = Vector3.Distance(new Vector3(pos.x, 0f, pos.z), new Vector3(_legLast.x, 0f, _legLast.z));
            // Stall speed is two thirds of the ledge one: with dt 0.02 s, a move under 0.004 m
            // adds 0.02 s.
            _legStalled = moved < SwingGap * dt / 1.5f ? _legStalled + dt : 0f;
            _legLast = pos;
            var walked = Flat2(_legStart);
            // A head-on leg also ends as soon as the other troll is far enough away, whatever the
            // walked distance.
            return M.HeadOn && _other != null && StuckRules.HeadOnClear(Vector3.Distance(pos, _other.transform.position))
                   || StuckRules.LegDone(walked, _legPlanned, Time.time - _legBegan, _legStalled);
        }

        // Carries out the running manoeuvre for this frame: the leg walk, the ledge step or the rage.
        bool Drive(float dt, ITrollCombat combat)
        {
            if (RiddenGate.Refuses(GetComponent<Character>(), "TrollRecovery.Drive")) return false;
            var movement = _ctx.Capabilities.Movement;
            if (movement == null) return false;

            if (M.Stage == RecoveryStage.Leg)
            {
                // The leg target is approached with a 0.4 m tolerance.
                movement.MoveTo(dt, _legTarget, 0.4f, true);
                return M.Stage == RecoveryStage.Leg;
            }

            if (M.Stage == RecoveryStage.Ledge) return LedgeStep(dt, movement);
            if (M.Stage != RecoveryStage.Rage) return false;

            if (_rageTarget == null)
            {
                // With no target (none was rageable, or it is gone), the rage stage just walks on
                // towards the goal.
                movement.MoveTo(dt, _goal, 1f, false);
                return true;
            }

            // Aims at the point of the first child collider closest to the troll's chest, or at
            // the target's origin when it has no collider.
            var col = _rageTarget.GetComponentInChildren<Collider>();
            var aim = col != null
                ? ColliderPoints.Closest(col, transform.position + Vector3.up * ChestHeight, "TrollRecovery.Rage")
                : _rageTarget.transform.position;
            var flat = aim - transform.position;
            flat.y = 0f;
            // The troll walks up to within RageReach flat and then stands still to swing.
            if (flat.magnitude > RageReach) movement.MoveTo(dt, aim, 1.5f, false);
            else movement.Stop();
            movement.LookAt(aim);
            // A swing waits until no attack is running, the swing gap has passed and the troll
            // faces the aim point within 40 degrees.
            if (combat.InAttack || Time.time < _nextSwing || !movement.IsLookingAt(aim, 40f))
                return M.Stage == RecoveryStage.Rage;

            // A target whose collider top lies below chest height gets a low swing.
            var low = col != null && col.bounds.max.y < transform.position.y + ChestHeight;
            // The gap starts only when SwingAt reports a swing, so a refused swing is tried again
            // the next frame.
            if (combat.SwingAt(_rageTarget, low)) _nextSwing = Time.time + SwingGap;
            return M.Stage == RecoveryStage.Rage;
        }

        // Looks ahead towards the goal for the closest obstruction, classifies it and notes whether it may be
        // raged at and whether it is a tamed troll coming head on.
        void Probe(out bool rageable, out bool headOn)
        {
            // Everything is reset first, so an empty probe leaves no stale target, kind or other
            // troll.
            rageable = false;
            headOn = false;
            _kind = Obstruction.None;
            _obstacleName = "nothing found";
            _rageTarget = null;
            _other = null;
            if (_mask == 0)
                _mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain",
                    "character", "character_net", "vehicle");

            var dir = _goal - transform.position;
            dir.y = 0f;
            // A goal almost directly under the troll gives no direction to probe.
            if (dir.sqrMagnitude < 0.01f) return;
            dir.Normalize();
            var origin = transform.position + Vector3.up * ChestHeight;
            var best = default(RaycastHit);
            var bestDistance = float.MaxValue;
            // Keeps the nearest hit of a 0.6 m sphere swept 3 m from chest height, skipping the
            // troll's own colliders and the goal object.
            foreach (var hit in Physics.SphereCastAll(origin, ProbeRadius, dir, ProbeDistance, _mask,
                         QueryTriggerInteraction.Ignore))
            {
                if (hit.collider == null || hit.collider.transform.IsChildOf(transform)) continue;
                if (_goalObject != null && hit.collider.transform.IsChildOf(_goalObject.transform)) continue;
                if (hit.distance < bestDistance)
                {
                    bestDistance = hit.distance;
                    best = hit;
                }
            }

            if (best.collider == null) return;

            var col = best.collider;
            var character = col.GetComponentInParent<Character>();
            var piece = col.GetComponentInParent<Piece>();
            var placed = piece != null && piece.IsPlacedByPlayer();
            var destructible = col.GetComponentInParent<IDestructible>() != null;
            // A destructible with no character or piece that PlainRocks recognises is classified
            // as not destructible.
            var plainRock = destructible && character == null && piece == null && PlainRocks.Is(col, out _);
            _kind = StuckRules.Classify(character != null, character != null && character.IsPlayer(),
                character != null && character.IsTamed(), placed, destructible && !plainRock);
            var owner = character != null ? character.gameObject : piece != null ? piece.gameObject : col.gameObject;
            _obstacleName = $"{owner.name} ({col.name}, {bestDistance:F1} m)";
            rageable = StuckRules.Rageable(_kind);

            // Logged once per piece, because the set's Add returns false for a piece already seen.
            if (piece != null && _kind == Obstruction.Destructible && LoggedPieces.Add(piece.GetInstanceID()))
            {
                var view = piece.GetComponent<ZNetView>();
                ModLog.Info($"TrollRecovery: {TrollTaming.Tag(this)} treats piece {piece.name} as destructible: placedByPlayer " +
                            $"{piece.IsPlacedByPlayer()}, GetCreator {piece.GetCreator()}, ZDO creator " +
                            (view != null && view.IsValid() ? view.GetZDO().GetLong(ZDOVars.s_creator, 0L).ToString() : "no valid ZDO") +
                            $", layer {LayerMask.LayerToName(col.gameObject.layer)}");
            }

            // A rageable character is targeted by its object; otherwise the collider's own object
            // is the target.
            if (rageable) _rageTarget = character != null ? character.gameObject : col.gameObject;

            // Head-on is checked only against tamed trolls, using flat positions and facing
            // directions.
            if (character != null && character.IsTamed() && TrollTaming.IsTroll(character))
            {
                var forward = transform.forward;
                var otherForward = character.transform.forward;
                headOn = StuckRules.HeadOn(
                    new GroundPoint(transform.position.x, transform.position.z),
                    new GroundPoint(forward.x, forward.z),
                    new GroundPoint(character.transform.position.x, character.transform.position.z),
                    new GroundPoint(otherForward.x, otherForward.z));
                if (headOn) _other = character;
            }
        }
    }
}
