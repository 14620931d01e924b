/*
 * Watches a tamed troll while she walks to a goal and, once a progress meter shows she is stuck,
 * probes what blocks her and lets a recovery pipeline choose among walking on, raging at the
 * obstruction or walking a two-leg detour; the executor then calls back here to start or end each
 * manoeuvre. Tick must run every step the troll has a goal: it feeds the meter, probes, evaluates
 * the pipeline, executes its decision and drives the running leg or rage. Failed cycles are
 * recorded in the static Book under the goal's key pair, which KeyOf, KeyOfPlace and KeyOfHub
 * derive, so callers can abandon or skip a goal.
 */
using System.Collections.Generic;
using System.Text;
using KydlCore.Common;
using KydlCore.Core;
using SteveTheTroll.Features.Trolls.Contracts;
using SteveTheTroll.Features.Trolls.Core;
using SteveTheTroll.Features.Trolls.Farming.Domain;
using SteveTheTroll.Features.Trolls.Home.Infrastructure;
using SteveTheTroll.Features.Trolls.Movement.Infrastructure;
using SteveTheTroll.Features.Trolls.Recovery.Application;
using SteveTheTroll.Features.Trolls.Recovery.Domain;
using SteveTheTroll.Features.Trolls.Recovery.Execution;
using SteveTheTroll.Features.Trolls.Registry.Infrastructure;
using SteveTheTroll.Features.Trolls.Taming.Infrastructure;
using UnityEngine;

namespace SteveTheTroll.Features.Trolls.Recovery.Infrastructure
{
    /// <summary>
    /// Generic recovery for tamed trolls that stop making progress while they have a goal: walking
    /// into a wall, a corner, terrain or a structure. A <see cref="ProgressMeter"/> tells a stuck
    /// troll apart from a slow one; once she is stuck, a probe ahead of her decides whether she
    /// rages at the obstruction or walks a detour, and complete failed cycles are remembered in
    /// <see cref="Book"/> so a goal that may be abandoned is given up for a while.
    /// </summary>
    internal sealed class TrollRecovery : MonoBehaviour
    {
        /// <summary>
        /// Remembered failures between goal-seekers, keyed by resource so trolls hit on
        /// the same obstacle share what they learnt. Static: a resource can disappear
        /// (tree felled) and respawn under a new id.
        /// </summary>
        internal static readonly RecoveryBook Book = new RecoveryBook();

        /// <summary>
        /// Per-troll meter of stuck and sustained-progress seconds; reset on every new goal, after
        /// each rage or leg, and after each failed cycle.
        /// </summary>
        private readonly ProgressMeter _meter = new ProgressMeter();

        private string _obstacleName = "";
        /// <summary>
        /// Troll id from EnsureId, set on entering a goal context; together with _ka/_kb it is the
        /// key for every Book call.
        /// </summary>
        private string _troll = "";

        private TrollContext _ctx;
        /// <summary>
        /// Flat goal distance saved just before Execute, because the executor callbacks run inside
        /// Execute without the distance and use this value to log and to reset the meter.
        /// </summary>
        private float _d;
        private RecoveryExecutor _executor;

        /// <summary>
        /// _intended is fixed when leg 1 starts and reused by leg 2, so the second leg turns back
        /// to the direction she had before the detour.
        /// </summary>
        private Vector3 _goal, _intended;
        private GameObject _goalObject, _rageTarget;
        private bool _hasCtx, _canAbandon, _abandon;
        /// <summary>
        /// Key pair of the goal currently being tracked; a different pair passed to Tick starts a
        /// new context.
        /// </summary>
        private long _ka, _kb;
        private Obstruction _kind;
        private ResponseStatus _lastStatus;
        /// <summary>
        /// Instance ids of pieces already logged as destructible, shared by all trolls, so each
        /// piece is reported only once.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<int> LoggedPieces = new System.Collections.Generic.HashSet<int>();
        /// <summary>
        /// Shared buffer for GroundY's downward ray; RaycastNonAlloc keeps at most 16 hits.
        /// </summary>
        private static readonly RaycastHit[] DownHits = new RaycastHit[16];
        /// <summary>
        /// Candidate lists shared by all trolls, cleared at the start of every first leg and filled
        /// in pass order, first side then opposite side.
        /// </summary>
        private static readonly List<float> CandMetres = new List<float>();
        private static readonly List<Vector3> CandDirs = new List<Vector3>();
        private static readonly List<string> CandNames = new List<string>();

        /// <summary>
        /// All of these hold Time.time values; _nextLog and _nextSnapshot throttle the logs in
        /// Tick.
        /// </summary>
        private float _lastTick, _nextLog, _nextSwing, _rageEnd, _nextSnapshot;
        /// <summary>
        /// Leg bookkeeping for LegDone: planned length, start time and how long she has barely
        /// moved.
        /// </summary>
        private float _legPlanned, _legBegan, _legStalled;
        private Vector3 _legStart, _legTarget, _legLast;
        /// <summary>
        /// The other troll met head on; only set by Probe when the meeting is head on, and checked
        /// in LegDone to end the leg once they are apart.
        /// </summary>
        private Character _other;

        // Architecture V2 pipeline - pure decisions + execution
        private RecoveryPipeline _pipeline;
        /// <summary>
        /// Shorthand for the pipeline's machine, which holds the stage, detour count, rage flag and
        /// turn side read throughout.
        /// </summary>
        private RecoveryMachine M { get { return _pipeline.Machine; } }

        /// <summary>
        /// _ctx is built first because the executor takes it; the six callbacks are how the
        /// executor's decisions reach this component's leg, rage and cycle handling.
        /// </summary>
        void Awake()
        {
            _ctx = new TrollContext(GetComponent<Character>());
            _pipeline = new RecoveryPipeline(null); // default policies
            _executor = new RecoveryExecutor(_ctx,
                OnStartRage,
                OnEndRage,
                OnStartLeg,
                OnEndLeg,
                OnCycleFailed,
                OnCycleReset);
            ModLog.Verbose("TrollRecovery: " + TrollTaming.Tag(this) + " set up (Architecture V2: pipeline + executor, capabilities complete " + _ctx.Capabilities.Complete + ")");
        }

        /// <summary>
        /// Returns the existing component or adds one, so repeated calls on the same troll share
        /// one instance and its state.
        /// </summary>
        internal static TrollRecovery Of(Component c)
        {
            TrollRecovery r = c.GetComponent<TrollRecovery>();
            return r != null ? r : c.gameObject.AddComponent<TrollRecovery>();
        }

        /// <summary>
        /// True once if this troll exhausted its recovery cycles on a goal that may be abandoned:
        /// the caller should give that goal up instead of trying it forever.
        /// </summary>
        internal bool TakeAbandon()
        {
            // Reading clears the flag, so the abandon signal is delivered to one caller once.
            bool a = _abandon;
            _abandon = false;
            return a;
        }

        /// <summary>
        /// True while this troll must not work on this resource because it exhausted its
        /// recovery cycles on it within the last two minutes.
        /// </summary>
        internal static bool IsBlacklisted(Character troll, GameObject resource)
        {
            // An empty book can hold no blacklist entry, so the key lookup is skipped.
            if (troll == null || resource == null || Book.Count == 0) return false;
            long ka; long kb;
            KeyOf(resource, out ka, out kb);
            return Book.IsBlacklisted(TrollRegistry.IdOf(troll), ka, kb, Time.time);
        }

        /// <summary>A ZDO is a stable key; the instance id only covers resources without one.</summary>
        internal static void KeyOf(GameObject g, out long a, out long b)
        {
            ZNetView zn = g != null ? g.GetComponentInParent<ZNetView>() : null;
            ZDO zdo = zn != null && zn.IsValid() ? zn.GetZDO() : null;
            // A networked object uses its ZDO uid pair; otherwise a is -1 and b the Unity instance
            // id, which keeps the two kinds of key from meeting. A null object gives -1/0.
            if (zdo != null) { a = zdo.m_uid.UserID; b = zdo.m_uid.ID; }
            else { a = -1L; b = g != null ? g.GetInstanceID() : 0; }
        }

        /// <summary>A point a troll walks to without anything there: a ten-metre cell of ground.</summary>
        internal static void KeyOfPlace(Vector3 p, out long a, out long b)
        {
            // The a value -3 keeps places apart from hubs (-2) and instance-id keys (-1). Example:
            // p = (123, y, -47) rounds to cells 12 and -5, so b = 12 * 100000 - 5 = 1199995.
            a = -3;
            b = Mathf.RoundToInt(p.x / 10f) * 100000L + Mathf.RoundToInt(p.z / 10f);
        }

        /// <summary>
        /// The hub, stake or home a troll walks back to or parks at, keyed by its ten-metre cell
        /// in a key space of its own.
        /// </summary>
        internal static void KeyOfHub(Vector3 p, out long a, out long b)
        {
            // Same cell formula as KeyOfPlace, told apart only by a = -2.
            a = -2;
            b = Mathf.RoundToInt(p.x / 10f) * 100000L + Mathf.RoundToInt(p.z / 10f);
        }

        /// <summary>
        /// Called when the troll reaches her goal: if the machine shows a manoeuvre ran or the goal
        /// has failures, the failures are cleared and a fresh cycle starts. Returns the count the
        /// book reports afterwards, or 0 with nothing to clear.
        /// </summary>
        internal int Reached()
        {
            if (!_hasCtx || (!M.Dirty && Book.Failed(_troll, _ka, _kb) == 0)) return 0;
            Book.Recovered(_troll, _ka, _kb);
            _pipeline.BeginCycle(0);
            return Book.Failed(_troll, _ka, _kb);
        }

        /// <summary>
        /// Drops the goal context so the next Tick re-enters it, and aborts any running manoeuvre.
        /// </summary>
        internal void Forget()
        {
            _hasCtx = false;
            _pipeline.Abort();
        }

        /// <summary>
        /// Busy lapses two seconds after the last Tick, the same gap after which Tick cuts a
        /// manoeuvre short.
        /// </summary>
        internal bool Busy { get { return M.Stage != RecoveryStage.Normal && Time.time - _lastTick < 2f; } }
        internal RecoveryStage Stage { get { return M.Stage; } }

        /// <summary>
        /// Watches the troll and resets her goal once she is stuck. False while no manoeuvre is
        /// under way; true while one is, so the caller must not overwrite the goal the detour set.
        /// <param name="ka">One key of the remembered resource (see <see cref="KeyOf"/>).</param>
        /// <param name="expectMovement">True when a MoveTo succeeded this frame (progress meter fed).</param>
        /// </summary>
        internal bool Tick(float dt, Vector3 goal, long ka, long kb, bool canAbandon, bool expectMovement, GameObject goalObject)
        {
            // combat is read once; a missing combat capability counts as dead, and then the meter
            // and probe are skipped and the pipeline sees zeros.
            ITrollCombat combat = _ctx.Capabilities.Combat;
            float now = Time.time;
            bool alive = combat != null && !combat.IsDead;
            float d = 0f, stuck = 0f, sustained = 0f;
            bool rageable = false, headOn = false, legDone = false;
            if (alive)
            {
                // A gap of more than two seconds since the last Tick means nobody was driving the
                // manoeuvre, so it is aborted and the meter restarts from the current distance.
                if (M.Stage != RecoveryStage.Normal && now - _lastTick > 2f)
                {
                    ModLog.Info("TrollRecovery: " + TrollTaming.Tag(this) + " manoeuvre cut short (" + (now - _lastTick).ToString("F1") + " s without a step) - walks on");
                    _pipeline.Abort();
                    _meter.Reset(Flat(goal));
                }
                _lastTick = now;
                _goal = goal; _goalObject = goalObject; _canAbandon = canAbandon;
                d = Flat(goal);
                // A different key pair means a new goal: the cycle restarts with the failures the
                // book already holds for it.
                if (!_hasCtx || ka != _ka || kb != _kb) EnterContext(ka, kb, d);
                // _nextPrune is static, so all trolls together prune the book once per
                // PruneSeconds.
                if (now >= _nextPrune) { _nextPrune = now + PruneSeconds; Book.Prune(now); }
                // LegDone must run before Evaluate so the pipeline learns in this step that the
                // leg has ended.
                if (M.Stage == RecoveryStage.Leg) legDone = LegDone(dt);
                // The meter is fed only in the normal stage; movement counts as expected only when
                // a MoveTo succeeded and she is neither attacking nor staggered, so those pauses
                // do not count as stuck.
                if (M.Stage == RecoveryStage.Normal)
                    _meter.Update(d, dt, expectMovement && !combat.InAttack && !combat.IsStaggering);
                // Probing, which casts a sphere, waits until she has been stuck for at least three
                // seconds.
                if (M.Stage == RecoveryStage.Normal && _meter.StuckSeconds >= 3f)
                    Probe(out rageable, out headOn);
                stuck = _meter.StuckSeconds;
                sustained = _meter.SustainedSeconds;
            }

            // Evaluated even when dead, with zeros and IsAlive false, so the pipeline can end a
            // running manoeuvre.
            var response = _pipeline.Evaluate(new RecoveryInput
            {
                Now = now, StuckSeconds = stuck, SustainedSeconds = sustained,
                Rageable = rageable, HeadOn = headOn, LegDone = legDone,
                IsAlive = alive, IsOwner = _ctx.IsOwner
            });

            // A failed evaluation aborts any manoeuvre; the log line is written only when the
            // status changes, so a lasting failure is not logged every step.
            if (!response.IsSuccess)
            {
                if (response.Status != _lastStatus)
                    ModLog.Verbose("TrollRecovery: " + TrollTaming.Tag(this) + " recovery " + response.Status + " (" + response.Reason + ") - nothing driven, a running manoeuvre is cut short");
                _lastStatus = response.Status;
                _pipeline.Abort();
                return M.Stage != RecoveryStage.Normal;
            }
            _lastStatus = response.Status;

            // Only a real command reaches the executor, which may call back into OnStartRage,
            // OnStartLeg and the others during this call.
            if (!response.Value.IsNone)
            {
                _d = d;
                var cmdResult = _executor.Execute(response.Value);
                ModLog.Verbose("TrollRecovery: " + TrollTaming.Tag(this) + " decided " + response.Value + " -> " + cmdResult);
            }

            // Diagnostic snapshot at most every five seconds while she is in the normal stage,
            // making little progress and stuck for over half a second.
            if (now >= _nextSnapshot && M.Stage == RecoveryStage.Normal && _meter.SustainedSeconds < 1f && _meter.StuckSeconds > 0.5f)
            {
                _nextSnapshot = now + 5f;
                ModLog.Info("TrollRecovery: " + TrollTaming.Tag(this) + " not getting anywhere - " + Snapshot(d));
            }
            // Periodic status while a manoeuvre runs or she has been stuck for over a second, at
            // most every LogSeconds.
            if (now >= _nextLog && (M.Stage != RecoveryStage.Normal || _meter.StuckSeconds > 1f))
            {
                _nextLog = now + LogSeconds;
                ModLog.Verbose("TrollRecovery: " + TrollTaming.Tag(this) + " " + M.Stage + " goal " + d.ToString("F1") + " m, stuck " + _meter.StuckSeconds.ToString("F1") + " s, progress " + _meter.SustainedSeconds.ToString("F1") + " s, cycle failures " + Book.Failed(_troll, _ka, _kb) + ", raged " + M.Raged + ", detours " + M.DetoursDone);
            }
            // Drive is called only during a manoeuvre; true tells the caller the goal is being
            // steered by recovery this step.
            return M.Stage != RecoveryStage.Normal && Drive(dt, combat);
        }

        /// <summary>Continues an unfinished manoeuvre without a new goal (driving a prop).</summary>
        internal bool Continue(float dt) { return _hasCtx && Tick(dt, _goal, _ka, _kb, _canAbandon, false, _goalObject); }

        /// <summary>
        /// ProbeRadius and ProbeDistance shape Probe's sphere cast; ChestHeight lifts the probes
        /// off the ground; SwingGap spaces rage swings and sets the stall speed in LegDone;
        /// RageReach is how close she gets before swinging.
        /// </summary>
        private const float ProbeRadius = 0.6f, ProbeDistance = 3f, ChestHeight = 1f, StaleSeconds = 2f, LogSeconds = 3f;
        private const float SwingGap = 0.3f, RageReach = 2.8f;
        private const float PruneSeconds = 60f;
        /// <summary>
        /// Layer masks built lazily on first use and shared by all instances.
        /// </summary>
        private static int _mask, _blockMask;
        private static float _nextPrune;
        private static int _groundMask;

        /// <summary>Highest surface above the reference height that still counts as walkable ground.</summary>
        private const float WalkUp = 2.5f;

        /// <summary>
        /// Each context starts a cycle that already counts the goal's remembered failures, so a
        /// goal failed before begins further along.
        /// </summary>
        private void EnterContext(long ka, long kb, float d)
        {
            _troll = _ctx.EnsureId();
            _ka = ka; _kb = kb;
            _hasCtx = true;
            _abandon = false;
            _pipeline.BeginCycle(Book.Failed(_troll, ka, kb));
            _meter.NewAttempt(d);
            ModLog.Verbose("TrollRecovery: " + TrollTaming.Tag(this) + " walks to " + (ka == -2L ? "the hub" : ka == -3L ? "a far place" : "a resource") + " " + ka + "/" + kb + ", " + d.ToString("F1") + " m, failed cycles so far " + Book.Failed(_troll, ka, kb) + ", " + (_canAbandon ? "may be abandoned" : "never abandoned"));
        }

        /// <summary>
        /// Horizontal distance from the troll to a point; height is ignored so slopes and steps do
        /// not count as progress.
        /// </summary>
        private float Flat(Vector3 goal) { Vector3 d = goal - transform.position; d.y = 0f; return d.magnitude; }

        /// <summary>
        /// Marks her position as a bad spot for pathing and logs a five-second rage.
        /// </summary>
        private void OnStartRage() { TrollPath.RecordBadSpot(transform.position, TrollTaming.Tag(this) + " recovery rage"); _rageEnd = Time.time + 5f; ModLog.Info("TrollRecovery: " + TrollTaming.Tag(this) + " is blocked " + _meter.StuckSeconds.ToString("F1") + " s by " + _obstacleName + " (" + _kind + ") " + _d.ToString("F1") + " m from its goal - rage for " + 5f.ToString("0") + " s"); }
        /// <summary>
        /// Clears the rage target and restarts the meter so she gets a full stuck window before the
        /// next decision.
        /// </summary>
        private void OnEndRage() { ModLog.Info("TrollRecovery: " + TrollTaming.Tag(this) + " rage over - " + (_rageTarget == null ? "the obstruction is gone" : _obstacleName + " is still there") + ", " + _d.ToString("F1") + " m from its goal"); _rageTarget = null; _meter.Reset(_d); }
        private void OnStartLeg(RecoveryDecision decision) { StartLeg(decision); }
        /// <summary>
        /// Flat2 here measures how far the leg actually carried her from its start.
        /// </summary>
        private void OnEndLeg() { ModLog.Info("TrollRecovery: " + TrollTaming.Tag(this) + " detour " + M.DetoursDone + " done after " + Flat2(_legStart).ToString("F1") + " m - recalculates the route to its goal (" + _d.ToString("F1") + " m)"); _meter.Reset(_d); }
        private void OnCycleFailed() { CycleFailed(_d); }
        /// <summary>
        /// Called after sustained progress: clears the goal's failures in the book and starts a
        /// fresh cycle.
        /// </summary>
        private void OnCycleReset() { ModLog.Info("TrollRecovery: " + TrollTaming.Tag(this) + " made progress for " + 10f.ToString("0") + " s - failure counter of this goal reset (was " + Book.Failed(_troll, _ka, _kb) + ")"); Book.Recovered(_troll, _ka, _kb); _pipeline.BeginCycle(0); }

        /// <summary>
        /// Horizontal distance from a point to the troll, the reverse of Flat; used for distance
        /// walked on a leg.
        /// </summary>
        private float Flat2(Vector3 from) { Vector3 d = transform.position - from; d.y = 0f; return d.magnitude; }

        /// <summary>
        /// One-line state description for logs; the Character and its humanoid checks tolerate a
        /// missing component.
        /// </summary>
        private string Snapshot(float d)
        {
            Character c = GetComponent<Character>();
            Vector3 p = transform.position;
            return "at " + p.ToString("F0") + ", goal " + _goal.ToString("F0") + ", " + d.ToString("F1") + " m to go, real speed " + (c != null ? c.GetVelocity().magnitude.ToString("F1") : "?") + " m/s, stage " + M.Stage + ", detours " + M.DetoursDone + ", raged " + M.Raged + ", last obstruction " + _obstacleName + " (" + _kind + "), in attack " + ((c is Humanoid hum) && hum.InAttack()) + ", staggered " + (c != null && c.IsStaggering()) + ", " + TrollHold.Describe(c) + ", " + TrollMoveDiag.Describe(c, _goal);
        }

        /// <summary>
        /// Records a failed complete cycle. If the book answers that the goal is to be abandoned,
        /// the flag for TakeAbandon is set and the next cycle starts from zero; otherwise it
        /// continues from the book's count.
        /// </summary>
        private void CycleFailed(float d)
        {
            string tag = TrollTaming.Tag(this);
            TrollPath.RecordBadSpot(transform.position, tag + " recovery cycle failed");
            // The book decides abandonment; _canAbandon false never abandons, as the log below
            // says for hubs.
            bool abandon = Book.CycleFailed(_troll, _ka, _kb, Time.time, _canAbandon);
            int n = Book.Failed(_troll, _ka, _kb);
            _pipeline.BeginCycle(abandon ? 0 : n);
            _meter.Reset(d);
            if (abandon)
            {
                _abandon = true;
                ModLog.Warn("TrollRecovery: " + tag + " could not reach its resource " + _ka + "/" + _kb + " in " + 2 + " complete recovery cycles - abandons it for " + 120f.ToString("0") + " s (other resources stay available)");
                return;
            }
            ModLog.Info("TrollRecovery: " + tag + " cycle state - " + Snapshot(d));
            ModLog.Info("TrollRecovery: " + tag + " complete recovery cycle failed (" + n + " so far, " + d.ToString("F1") + " m from its goal) - " + (_canAbandon ? "one more cycle, turning " + (M.RightFirst ? "right" : "left") + " first" : "a hub is never abandoned, tries again turning " + (M.RightFirst ? "right" : "left") + " first"));
        }

        // === Legs ================================================================

        /// <summary>Leg 1: a candidate set around the intended direction. Leg 2: straight to it.</summary>
        private void StartLeg(RecoveryDecision decision)
        {
            // Leg 1 scores candidate directions on both sides of the intended direction and takes
            // the one StuckRules picks; leg 2 walks back along the intended direction for up to
            // ten metres. Both set the leg target and reset the leg timers.
            string tag = TrollTaming.Tag(this);
            Vector3 pos = transform.position;
            Vector3 toIntended = _goal - pos; toIntended.y = 0f;
            // The intended direction falls back to her facing when the goal is under 0.1 m away,
            // since normalising a near-zero vector gives no usable direction.
            if (decision.Leg == 0)
                _intended = toIntended.sqrMagnitude > 0.01f ? toIntended.normalized : transform.forward;

            Vector3 dir;
            float metres;
            Side side = decision.LegSide;
            if (decision.Leg == 0)
            {
                CandMetres.Clear(); CandDirs.Clear(); CandNames.Clear();
                StringBuilder log = new StringBuilder();
                // Pass 0 fills the preferred side and pass 1 the opposite side, so index order
                // tells which side a pick belongs to.
                for (int pass = 0; pass < 2; pass++)
                {
                    Side s = pass == 0 ? side : StuckRules.Opposite(side);
                    foreach (float angle in StuckRules.CandidateAngles)
                    {
                        StuckRules.Rotate(_intended.x, _intended.z, s, angle, out var x, out var z);
                        Vector3 cand = new Vector3(x, 0f, z);
                        string reason;
                        // Each angle has its own maximum length from StuckRules, shortened here by
                        // ground, water, obstruction and path checks.
                        float m = PlanMetres(pos, cand, StuckRules.CandidateMetres(angle), out reason);
                        CandMetres.Add(m); CandDirs.Add(cand);
                        CandNames.Add(s + " " + angle.ToString("0"));
                        log.Append(" ").Append(s == Side.Right ? "R" : "L").Append(angle.ToString("0")).Append(" ").Append(m.ToString("0")).Append(" m");
                        if (reason.Length > 0) log.Append(" (").Append(reason).Append(")");
                        log.Append(";");
                    }
                }
                // Indices below CandidateAngles.Length come from pass 0 and keep the preferred
                // side; higher ones switch side. A negative pick means nothing was walkable, and
                // she gets a zero-length leg in the default side direction.
                int pick = StuckRules.PickCandidate(CandMetres);
                if (pick >= 0)
                {
                    metres = CandMetres[pick]; dir = CandDirs[pick];
                    side = pick < StuckRules.CandidateAngles.Length ? side : StuckRules.Opposite(side);
                }
                else { metres = 0f; dir = LegDir(side); }
                ModLog.Info("TrollRecovery: " + tag + " detour " + decision.DetourNumber + (decision.HeadOn ? " (head on with " + (_other != null ? TrollTaming.Tag(_other) : "a troll") + ")" : "") + ", leg 1: " + (pick >= 0 ? "turns " + CandNames[pick] + " degrees, walks " + metres.ToString("F0") + " m" : "no walkable candidate") + " - candidates:" + log);
            }
            else
            {
                // Leg 2 always uses the intended direction saved on leg 1.
                dir = _intended;
                string reason;
                metres = PlanMetres(pos, dir, 10f, out reason);
                ModLog.Info("TrollRecovery: " + tag + " detour 2, leg 2: turns back to its intended direction, valid ground " + metres.ToString("F0") + " m" + (reason.Length > 0 ? " (" + reason + ")" : "") + ", walks it");
            }
            // Leg start, last position and timers are reset together so LegDone measures only this
            // leg.
            _legStart = pos; _legLast = pos; _legPlanned = metres;
            _legBegan = Time.time; _legStalled = 0f;
            _legTarget = pos + dir * metres;
        }

        /// <summary>
        /// Default direction for a side from StuckRules, used only when no candidate qualified.
        /// </summary>
        private Vector3 LegDir(Side s)
        {
            StuckRules.Direction(_intended.x, _intended.z, s, out var x, out var z);
            return new Vector3(x, 0f, z);
        }

        /// <summary>
        /// Walking height of a point, not ground height: the highest surface under the point at most
        /// <see cref="WalkUp"/> above <paramref name="refY"/>, else the lowest surface found, else
        /// the solid height of the world there.
        /// </summary>
        private float GroundY(Vector3 p, float refY)
        {
            // Ground probes include terrain, unlike the obstruction mask in PlanMetres, so terrain
            // counts as something to stand on.
            if (_groundMask == 0)
                _groundMask = LayerMask.GetMask(
                    "Default", "static_solid", "Default_small", "piece",
                    "terrain", "vehicle");
            // The ray starts 30 m above the reference height and reaches 80 m, covering surfaces
            // from 30 m above to 50 m below it.
            int n = Physics.RaycastNonAlloc(new Vector3(p.x, refY + 30f, p.z), Vector3.down, DownHits,
                80f, _groundMask, QueryTriggerInteraction.Ignore);
            float best = float.MinValue, bottom = float.MaxValue;
            for (int i = 0; i < n; i++)
            {
                Collider c = DownHits[i].collider;
                // Her own colliders are skipped so she never stands on herself.
                if (c == null || c.transform.IsChildOf(transform)) continue;
                float y = DownHits[i].point.y;
                // best keeps the highest surface she can step up to, at most WalkUp (2.5 m) above
                // the reference; bottom keeps the lowest hit.
                if (y <= refY + WalkUp && y > best) best = y;
                if (y < bottom) bottom = y;
            }
            // Example: with refY 10 and hits at 14, 11 and 9, best is 11, because 14 exceeds 12.5.
            if (best > float.MinValue) return best;
            // No surface low enough to step onto: the nearest surface below is ground enough to plan over.
            if (bottom < float.MaxValue) return bottom;
            // With no hit at all, the world's solid height is used, or the point's own height when
            // that is unavailable.
            return ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(p, out var h) ? h : p.y;
        }

        /// <summary>
        /// Furthest stretch, at most <paramref name="max"/> metres, the troll can travel in this
        /// direction with no obstruction, no deep water and no step too high, probed metre by metre
        /// at the walking height of <see cref="GroundY"/>, then shortened until the pathfinder
        /// finds a path along it.
        /// </summary>
        private float PlanMetres(Vector3 from, Vector3 dir, float max, out string reason)
        {
            // Terrain is left out of the block mask so sloping ground does not count as an
            // obstruction; the height check covers it.
            reason = "";
            if (_blockMask == 0)
                _blockMask = LayerMask.GetMask(
                    "Default", "static_solid", "Default_small", "piece", "vehicle");
            // One entry per probed metre: whether the step into that metre is walkable.
            List<bool> open = new List<bool>();
            Vector3 prev = from;
            float prevGround = GroundY(from, from.y);
            for (int m = 1; m <= (int)max; m++)
            {
                Vector3 to = from + dir * m;
                // Each metre's ground is sought relative to the previous one, so a climb is
                // followed step by step rather than from the start height.
                float ground = GroundY(to, prevGround);
                // Water depth above the walking surface, never negative.
                float land = Mathf.Max(0f, Floating.GetLiquidLevel(new Vector3(to.x, ground, to.z), 1f, LiquidType.All) - ground);
                // The obstruction test runs at chest height between consecutive ground points, so
                // low clutter under one metre is not seen.
                bool blocked = Physics.Linecast(prev + Vector3.up * ChestHeight, to + Vector3.up * ChestHeight, _blockMask, QueryTriggerInteraction.Ignore);
                bool ok = StuckRules.StepOk(ground - prevGround, land, blocked);
                if (!ok && reason.Length == 0)
                    reason = (blocked ? "blocked" : land > 0.4f ? "water " + land.ToString("F1") + " m" : "height change " + (ground - prevGround).ToString("F1") + " m") + " at " + m + " m";
                open.Add(ok);
                // The next step starts from this metre's ground height.
                prev = new Vector3(to.x, ground, to.z);
                prevGround = ground;
            }
            // StuckRules turns the per-metre results into a walkable length.
            float metres = StuckRules.PlanMetres(open, max);
            BaseAI ai = GetComponent<BaseAI>();
            // Without a usable length, pathfinder or AI, the probed length is returned unchecked.
            if (metres < 1f || Pathfinding.instance == null || ai == null)
                return Mathf.Max(0f, metres);
            var path = new List<Vector3>();
            float found = metres;
            // Shortened two metres at a time until a path exists. Example: 7 m found tries 7, 5, 3
            // and 1 m.
            for (; metres >= 1f && !Pathfinding.instance.GetPath(from, from + dir * metres, path,
                ai.m_pathAgentType); metres -= 2f) { }
            // If every length fails and even a 1 m path fails, there is no path data here and the
            // probed length is kept; if 1 m works, no longer stretch had a path and 0 is returned.
            if (metres < 1f)
            {
                if (!Pathfinding.instance.GetPath(from, from + dir * 1f, path, ai.m_pathAgentType))
                {
                    reason = "no path data here - ground probes used";
                    return found;
                }
                reason = "path search: no way";
            }
            else if (metres < found - 0.01f)
                reason = "path search shortened it from " + found.ToString("0") + " m";
            return Mathf.Max(0f, metres);
        }

        /// <summary>
        /// Ends the leg once the other troll is far enough away after a head-on meeting, otherwise
        /// by walked distance, elapsed time and stall time through StuckRules.
        /// </summary>
        private bool LegDone(float dt)
        {
            Vector3 p = transform.position;
            float moved = Vector3.Distance(new Vector3(p.x, 0f, p.z), new Vector3(_legLast.x, 0f, _legLast.z));
            // Stalled means slower than SwingGap / 1.5 = 0.2 m/s; any faster step resets the stall
            // time.
            _legStalled = moved < SwingGap * dt / 1.5f ? _legStalled + dt : 0f;
            _legLast = p;
            float walked = Flat2(_legStart);
            // Only a head-on leg with a known other troll can end early.
            if (M.HeadOn && _other != null && StuckRules.HeadOnClear(Vector3.Distance(p, _other.transform.position)))
                return true;
            return StuckRules.LegDone(walked, _legPlanned, Time.time - _legBegan, _legStalled);
        }

        /// <summary>
        /// Drives the running leg or rage. Heading and stopping are the troll's business;
        /// the rage reach and the swing cadence stay here because they are recovery's own.
        /// </summary>
        private bool Drive(float dt, ITrollCombat combat)
        {
            // Without a movement capability nothing is driven and the caller keeps its own goal.
            ITrollMovement mv = _ctx.Capabilities.Movement;
            if (mv == null) return false;
            if (M.Stage == RecoveryStage.Leg)
            {
                // Returns whether the machine is still in the leg stage.
                mv.MoveTo(dt, _legTarget, 0.4f, true);
                return M.Stage == RecoveryStage.Leg;
            }
            if (M.Stage != RecoveryStage.Rage) return false;
            // If the rage target is gone she walks on toward the goal until the machine ends the
            // rage.
            if (_rageTarget == null)
            {
                // The obstruction went away: walk on.
                mv.MoveTo(dt, _goal, 1.0f, false);
                return _rageTarget == null;
            }
            Collider col = _rageTarget.GetComponentInChildren<Collider>();
            // She aims at the nearest point of the target's collider from her chest, or at its
            // position when it has none.
            Vector3 point = col != null ? col.ClosestPoint(transform.position + Vector3.up * ChestHeight) : _rageTarget.transform.position;
            Vector3 d = point - transform.position; d.y = 0f;
            // She closes in beyond RageReach and stops within it; turning is requested either way.
            if (d.magnitude > RageReach)
                mv.MoveTo(dt, point, 1.5f, false);
            else
                mv.Stop();
            mv.LookAt(point);
            // No swing while an attack is running, before SwingGap has passed, or while she is
            // more than 40 degrees off the target.
            if (combat.InAttack || Time.time < _nextSwing || !mv.IsLookingAt(point, 40f))
                return M.Stage == RecoveryStage.Rage;
            // A target lower than a metre above her feet is hit with a low swing.
            bool low = col != null && col.bounds.max.y < transform.position.y + 1f;
            // The next swing is scheduled only if this one started.
            if (combat.SwingAt(_rageTarget, low))
                _nextSwing = Time.time + SwingGap;
            return M.Stage == RecoveryStage.Rage;
        }

        /// <summary>Fills _kind/_obstacleName/_rageTarget/_other for the current situation.</summary>
        private void Probe(out bool rageable, out bool headOn)
        {
            // All outputs and fields are cleared first, so a probe that finds nothing leaves no
            // stale target or obstruction.
            rageable = false;
            headOn = false;
            _kind = Obstruction.None;
            _obstacleName = "nothing found";
            _rageTarget = null;
            _other = null;
            // This mask adds character layers and non-solid pieces to the ground layers, so other
            // creatures and structures both count as obstructions.
            if (_mask == 0)
                _mask = LayerMask.GetMask(
                    "Default", "static_solid", "Default_small", "piece", "piece_nonsolid",
                    "terrain", "character", "character_net", "vehicle");
            Vector3 dir = _goal - transform.position; dir.y = 0f;
            // With the goal under 0.1 m away there is no direction to probe.
            if (dir.sqrMagnitude < 0.01f) return;
            dir.Normalize();
            Vector3 origin = transform.position + Vector3.up * ChestHeight;
            RaycastHit best = default(RaycastHit);
            float bestDist = float.MaxValue;
            // Sphere cast 3 m ahead at chest height; the nearest hit wins, skipping her own
            // colliders and the goal object, so the resource she walks to is never taken for the
            // obstacle.
            foreach (RaycastHit hit in Physics.SphereCastAll(origin, ProbeRadius, dir, ProbeDistance, _mask, QueryTriggerInteraction.Ignore))
            {
                if (hit.collider == null || hit.collider.transform.IsChildOf(transform)) continue;
                if (_goalObject != null && hit.collider.transform.IsChildOf(_goalObject.transform)) continue;
                if (hit.distance < bestDist) { bestDist = hit.distance; best = hit; }
            }
            // No hit leaves the result as Obstruction.None.
            if (best.collider == null) return;
            Collider col = best.collider;
            Character ch = col.GetComponentInParent<Character>();
            Piece piece = col.GetComponentInParent<Piece>();
            bool placed = piece != null && piece.IsPlacedByPlayer();
            bool destructible = col.GetComponentInParent<IDestructible>() != null;
            // Classification uses only character, player, tamed, player-placed and destructible
            // flags; StuckRules decides from the kind whether raging is allowed.
            _kind = StuckRules.Classify(ch != null, ch != null && ch.IsPlayer(), ch != null && ch.IsTamed(), placed, destructible);
            GameObject owner = ch != null ? ch.gameObject : piece != null ? piece.gameObject : col.gameObject;
            _obstacleName = owner.name + " (" + col.name + ", " + bestDist.ToString("F1") + " m)";
            rageable = StuckRules.Rageable(_kind);
            // Destructible pieces are logged once, with the creator details that the
            // classification rests on.
            if (piece != null && _kind == Obstruction.Destructible && LoggedPieces.Add(piece.GetInstanceID()))
            {
                ZNetView zn = piece.GetComponent<ZNetView>();
                ModLog.Info("TrollRecovery: " + TrollTaming.Tag(this) + " treats piece " + piece.name + " as destructible: placedByPlayer " + piece.IsPlacedByPlayer() + ", GetCreator " + piece.GetCreator() + ", ZDO creator " + (zn != null && zn.IsValid() ? zn.GetZDO().GetLong(ZDOVars.s_creator, 0L).ToString() : "no valid ZDO") + ", layer " + LayerMask.LayerToName(col.gameObject.layer));
            }
            // For a character the whole character is the target; otherwise the hit collider's
            // object.
            if (rageable)
                _rageTarget = ch != null ? ch.gameObject : col.gameObject;
            // Only another tamed troll can be met head on; facing and positions go to StuckRules
            // as ground points.
            if (ch != null && ch.IsTamed() && TrollTaming.IsTroll(ch))
            {
                Vector3 fwd = transform.forward;
                Vector3 otherFwd = ch.transform.forward;
                headOn = StuckRules.HeadOn(
                    new GroundPoint(transform.position.x, transform.position.z),
                    new GroundPoint(fwd.x, fwd.z),
                    new GroundPoint(ch.transform.position.x, ch.transform.position.z),
                    new GroundPoint(otherFwd.x, otherFwd.z));
                if (headOn) _other = ch;
            }
        }
    }
}
