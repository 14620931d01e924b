using KydlCore.Common;
using SteveTheTroll.Configuration;
using SteveTheTroll.Features.Trolls.Combat.Domain;
using SteveTheTroll.Features.Trolls.Contracts;
using SteveTheTroll.Features.Trolls.Core;
using SteveTheTroll.Features.Trolls.Home.Infrastructure;
using SteveTheTroll.Features.Trolls.Movement.Infrastructure;
using SteveTheTroll.Features.Trolls.Orders.Infrastructure;
using UnityEngine;

namespace SteveTheTroll.Features.Trolls.Combat.Infrastructure
{
    /// <summary>
    /// Short pursuit of an attacker: the troll runs to it, swings at it
    /// while in reach and facing it, and stops after the configured time
    /// or once the attacker is too far away. Stepping itself is delegated
    /// to the troll's movement capability; this component only adds the
    /// watching, the detours and the swings.
    /// </summary>
    internal sealed class TrollChase : MonoBehaviour
    {
        /// <summary>
        /// Beyond this many metres between troll and target the chase ends on the next step,
        /// whatever time is left.
        /// </summary>
        private const float ChaseRange = 40f;
        /// <summary>
        /// Only a short pause after a swing that started; InAttack holds the next one back while
        /// the animation runs.
        /// </summary>
        private const float Gap = 0.05f;
        private const float LookAngle = 40f;
        /// <summary>
        /// Wait after a refused swing or failed equip, so the troll does not retry every frame.
        /// Also the tie margin when free runs to both sides are compared.
        /// </summary>
        private const float RetryGap = 0.25f;

        private TrollContext _ctx;
        private float _start;
        private float _next;
        private int _swings;
        internal int Swings => _swings;
        internal Character Target => _target;

        // The swings actually stick only while roughly reach plus this
        // extra: the game starts its attack from the animation anyway
        private const float SwingSlack = 0.3f;

        // Every refusal to swing logs its reason here, throttled, so a
        // troll that runs and never hits shows why
        private float _nextNote;
        /// <summary>
        /// Holds the last reason for not swinging even when the log line is throttled; the
        /// chase-over message reports it.
        /// </summary>
        internal string LastBlocker { get; private set; } = "";
        /// <summary>
        /// Target health when the last swing started; -1 means no swing is waiting to be judged.
        /// </summary>
        private float _healthAtSwing = -1f;
        private bool _wasInAttack;
        private int _drySwings;
        private Character _target;
        private bool _guard;

        // When moving towards the target stops working for a while and the
        // target is out of reach, the troll steps aside for a short time;
        // the detour ends on its own clock and the normal approach continues
        private const float StuckSpeed = 0.4f;  // speed read as "no progress"
        private const float StuckSeconds = 0.8f; // before trying something
        private float _stuckFor;
        private const float DetourSeconds = 1.5f; // one sideways excursion
        private const float DetourSide = 6f;    // metres to each side
        private float _detourUntil;
        private Vector3 _detourTo;
        private int _detours;

        // ---------------------------------------------------------------------
        // MoveTo reports about whether the path is settled, not about whether
        // the troll moves, so progress is measured here instead.
        // ---------------------------------------------------------------------
        private const float WindowSeconds = 2f;
        private const float WindowMetres = 1f;           // progress that counts
        private Vector3 _winPos;
        private float _winStart;
        private float _windowMoved;                      // last window's measure
        private bool _lastMoveOk;                        // game report, for the log
        private bool _detourOpen;         // a detour is in progress
        private float _detourFromDistance; // distance when it was chosen
        private bool _lastDetourFailed;   // the side tried did not close in
        private bool _lastSideRight = true;
        private const float CastRadius = 0.8f;
        private const float FailedSidePenalty = 4f;

        // A small solid in the way is pushed through: the troll swings at
        // it until it is gone or the push times out
        private const float PushSeconds = 4f;
        private const float PushSwingGap = 0.6f;
        private const float LowTargetMetres = -1.5f;  // below the feet that much
        private GameObject _push;
        private float _pushUntil;
        private float _nextPushSwing;
        private int _pushSwings;

        // Rate-limited narration of why a chase does not produce a swing -
        // the chase runs every frame, and per-frame logging would drown the log
        private void Note(Humanoid me, string why, float distance, float reach)
        {
            LastBlocker = why;

            // At most one line every two seconds per chase, while LastBlocker is still updated
            // every frame.
            if (Time.time < _nextNote) return;
            _nextNote = Time.time + 2f;
            ModLog.Info("TrollChase: " + TrollOrders.Shown(me) + " does not swing at "
                + (_target != null ? _target.name : "?") + " - " + why + " ("
                + distance.ToString("F1") + " m, reach " + reach.ToString("F1")
                + " m, height difference "
                + (_target != null
                    ? (_target.transform.position.y - transform.position.y).ToString("F1")
                    : "?") + " m, speed "
                + me.GetVelocity().magnitude.ToString("F1") + " m/s, "
                + _swings + " swing(s), " + _detours + " detour(s) so far)");
        }

        private ITrollMovement Mv()
        {
            // Built lazily, because Begin may add the component and Step can run before anything
            // else sets the context.
            if (_ctx == null) _ctx = new TrollContext(GetComponent<Character>());
            return _ctx.Capabilities.Movement;
        }

        internal static TrollChase Begin(Character troll, Character target, bool guard = false)
        {
            // Reuses an existing chase on the troll, so a new attacker retargets it and all
            // counters restart instead of a second component being stacked.
            var chase = troll.GetComponent<TrollChase>()
                        ?? troll.gameObject.AddComponent<TrollChase>();
            chase._target = target;
            chase._start = Time.time;
            chase._swings = 0;
            chase._drySwings = 0;
            chase._healthAtSwing = -1f;
            chase._wasInAttack = false;
            chase._guard = guard;
            chase._detours = 0;
            chase._stuckFor = 0f;
            chase._detourUntil = 0f;
            // The progress window starts from here, so the first stall check can come two seconds
            // after the start at the earliest.
            chase._winStart = Time.time;
            chase._winPos = troll.transform.position;
            chase._lastDetourFailed = false;
            chase._detourOpen = false;
            ModLog.Info("TrollChase: " + TrollOrders.Shown(troll) + " starts ("
                        + (guard ? "guard / order" : "answers a hit") + ") at "
                        + (target != null ? target.name : "?") + ", "
                        + (target != null
                            ? Vector3.Distance(troll.transform.position,
                                target.transform.position).ToString("F1")
                            : "?") + " m away, speed "
                        + troll.GetVelocity().magnitude.ToString("F1")
                        + " m/s, in no-hit zone " + TrollNoHit.InZone(troll.transform.position));
            return chase;
        }

        /// <summary>
        /// One frame: walk towards the target, turn to face it, swing while
        /// within reach. Returns false (and destroys itself) when the chase
        /// is over.
        /// </summary>
        internal bool Step(MonsterAI ai, float dt)
        {
            var troll = GetComponent<Humanoid>();
            // Ends on a dead or missing troll or target, on running past CounterChaseSeconds, or
            // once the target is over ChaseRange away.
            if (troll == null || troll.IsDead() || _target == null || _target.IsDead()
                || Time.time - _start > ModSettings.CounterChaseSeconds.Value
                || Vector3.Distance(transform.position, _target.transform.position) > ChaseRange)
            {
                if (troll != null)
                    ModLog.Info("TrollChase: " + TrollOrders.Shown(troll) + " done ("
                        + (_target == null || _target.IsDead() ? "enemy dead" : "enemy gone / too long")
                        + ", " + _swings + " swing(s), " + _detours + " detour(s), "
                        + (Time.time - _start).ToString("F1") + " s, last blocker '"
                        + LastBlocker + "')");
                // Guard chases and counter chases report to different callbacks; each must be told
                // so its own state is released.
                if (troll != null && _guard) TrollCounter.GuardDone(troll);
                else if (troll != null) TrollCounter.Done(troll);
                // The component removes itself, so the next Begin adds a fresh one.
                Destroy(this);
                return false;
            }

            // A guard chase that enters the bed no-hit zone ends there
            if (_guard && TrollNoHit.InZone(transform.position))
            {
                ModLog.Info("TrollChase: " + TrollOrders.Shown(troll) + " is inside the bed no-hit zone - cannot swing at "
                            + _target.name + ", the guard chase ends (" + _swings + " swing(s))");
                TrollCounter.GuardDone(troll);
                Destroy(this);
                return false;
            }

            var targetPos = _target.transform.position;
            var flat = targetPos - transform.position;
            flat.y = 0f;
            // Reach is recomputed every frame because the equipped weapon can change during the
            // chase.
            var reach = TrollRage.ReachTo(troll, _target);

            // Swings that did not hurt the target make the troll step
            // closer; a landing swing restores the normal approach
            JudgeSwing(troll);
            // Two or more swings that did not hurt shrink the approach distance, so the troll
            // walks closer before swinging again.
            var approach = ChaseRules.ApproachDistance(reach, _drySwings);

            // A sideways detour is over when its clock runs out; one that did
            // not bring the troll closer counts as a failed side
            if (_detourOpen && (Time.time >= _detourUntil))
            {
                _detourOpen = false;
                // The detour counts as a success only if it gained more than half a metre; with 10
                // m before, the distance must fall below 9.5 m.
                _lastDetourFailed = !(flat.magnitude < _detourFromDistance - 0.5f);
                ModLog.Info("TrollChase: " + TrollOrders.Shown(troll) + " detour " + _detours
                    + " over - " + _target.name + " was "
                    + _detourFromDistance.ToString("F1") + " m away, is "
                    + flat.magnitude.ToString("F1") + " m now ("
                    + (_lastDetourFailed ? "NOT closer - the other side is preferred next" : "closer") + ")");
            }

            // An obstacle being pushed through: the troll keeps turning at it
            // and swinging until it is gone or the push times out
            if (_pushUntil > 0f && PushStep(troll)) return true;

            var detouring = Time.time < _detourUntil;

            if (flat.magnitude > approach)
            {
                // Stuck against something between it and the target: a
                // sideways detour instead of standing still
                _stuckFor = troll.GetVelocity().magnitude < StuckSpeed ? _stuckFor + dt : 0f;

                // Progress accounting over a window of movement. Mid-swing
                // and mid-detour the troll legitimately stands still - those
                // windows are not judged
                var stalled = false;
                if (troll.InAttack()) _stuckFor = 0f; // standing to swing is not stuck
                // The window restarts while swinging or detouring, so standing still for those
                // reasons never reads as a stall.
                if (detouring || troll.InAttack())
                {
                    _winStart = Time.time;
                    _winPos = transform.position;
                }
                else if (Time.time - _winStart >= WindowSeconds)
                {
                    var moved = transform.position - _winPos;
                    moved.y = 0f;
                    _windowMoved = moved.magnitude;
                    // Under 1 m of flat movement in a 2 s window counts as stalled, even when
                    // MoveTo still reports success.
                    stalled = _windowMoved < WindowMetres;
                    _winStart = Time.time;
                    _winPos = transform.position;
                }

                // Two triggers: speed too low for 0.8 s, or a whole window with too little ground
                // covered. Neither starts a detour while one is running.
                if (!detouring && (_stuckFor >= StuckSeconds || stalled))
                {
                    StartDetour(troll, flat, targetPos,
                        stalled
                            ? "moved only " + _windowMoved.ToString("F1") + " m in " + WindowSeconds.ToString("F0") + " s"
                            : "speed under " + StuckSpeed.ToString("F1") + " m/s for " + StuckSeconds.ToString("F1") + " s");
                    detouring = true;
                }
                _lastMoveOk = detouring
                    ? Mv().MoveTo(dt, _detourTo, 0.5f, true)
                    : Mv().MoveTo(dt, targetPos, approach * 0.8f, true);
            }
            else
            {
                // Close enough to swing: stop walking rather than hover
                _stuckFor = 0f;
                _winStart = Time.time;      // standing to swing is not stuck
                _winPos = transform.position;
                // Stops the AI's own movement, so it does not walk past the target while swinging.
                ai.StopMoving();
            }

            // Eyes on the target, except while stepping aside
            if (!detouring) Mv().LookAt(targetPos);

            // The order sets which reason gets logged: attack in progress, no-hit zone, swing gap,
            // distance, then facing. The first one that applies wins.
            var hold = troll.InAttack() ? "already in an attack"
                : TrollNoHit.InZone(transform.position) ? "inside the bed no-hit zone"
                : Time.time < _next ? "swing gap"
                : flat.magnitude > approach + SwingSlack
                    ? (_drySwings >= 2 ? "closing in after swings that did not hurt it" : "out of reach")
                : !ai.IsLookingAt(targetPos, LookAngle, false) ? "not facing it"
                : null;
            if (hold != null) { Note(troll, hold, flat.magnitude, reach); return true; }

            // A target well below the troll gets a downward swing first
            var dy = targetPos.y - transform.position.y;
            // Below means more than 1.5 m under the troll's feet; that prefers a vertical swing.
            var below = dy < LowTargetMetres;

            // If no weapon of the preferred kind is at hand, fall back to the other
            var weapon = TrollWeapons.Pick(troll, below ? Attack.AttackType.Vertical : Attack.AttackType.Horizontal, false);
            // Falls back to the other attack type, so a troll carrying only one kind of weapon
            // still swings.
            if (weapon == null) weapon = TrollWeapons.Pick(troll, below ? Attack.AttackType.Horizontal : Attack.AttackType.Vertical, false);
            if (below && Time.time >= _nextLowLog)
            {
                _nextLowLog = Time.time + 5f;
                ModLog.Info("TrollChase: " + TrollOrders.Shown(troll) + " - " + _target.name + " is "
                            + (-dy).ToString("F1") + " m below: downward swing first ("
                            + (weapon != null ? weapon.m_shared.m_name : "no weapon") + ")");
            }
            if (weapon == null) { Note(troll, "no melee item", flat.magnitude, reach); return true; }

            // Checked again after EquipItem, because it can return false for an item that ends up
            // equipped anyway.
            if (!troll.IsItemEquiped(weapon) && !troll.EquipItem(weapon, false)
                && !troll.IsItemEquiped(weapon))
            {
                _next = Time.time + RetryGap;
                Note(troll, "could not equip " + weapon.m_shared.m_name, flat.magnitude, reach);
                return true;
            }

            if (troll.StartAttack(_target, false))
            {
                // Counts started swings, not hits; JudgeSwing decides later whether they hurt.
                _swings++;             // counts attempts
                // Snapshot for JudgeSwing, taken when the attack starts.
                _healthAtSwing = _target.GetHealth();
                _next = Time.time + Gap;
            }
            else
            {
                _next = Time.time + RetryGap;
                Note(troll, "StartAttack refused with " + weapon.m_shared.m_name, flat.magnitude, reach);
            }
            return true;
        }

        private float _nextLowLog;

        /// <summary>
        /// The troll steps aside from whatever keeps it from closing in. A
        /// small blocker straight ahead is pushed through instead; otherwise
        /// the side is taken from the path feelers or, failing those, from
        /// the longer free run, with the side of a failed detour penalised.
        /// </summary>
        private void StartDetour(Humanoid me, Vector3 flat, Vector3 point, string trigger)
        {
            // The current spot is recorded as bad before the way round is chosen, whichever
            // outcome follows.
            TrollPath.RecordBadSpot(transform.position,
                TrollOrders.Shown(me) + " chasing " + _target.name);

            // A small standing thing ahead is pushed through instead of
            // walked round
            string note;
            // Tried first: a small blocker is attacked instead of walked round, and no detour is
            // counted.
            var small = TrollPath.SmallBlocker(me, point, _target.gameObject, out note);
            if (small != null)
            {
                _push = small;
                _pushUntil = Time.time + PushSeconds;
                _pushSwings = 0;
                _nextPushSwing = 0f;
                _stuckFor = 0f;
                ModLog.Info("TrollChase: " + TrollOrders.Shown(me) + " makes no progress towards "
                            + _target.name + " (" + trigger + ", " + flat.magnitude.ToString("F1")
                            + " m) - " + note + ": pushes through");
                return;
            }

            var felt = TrollPath.Feelers(me, point, _target.gameObject,
                              DetourSide, out var intermediate, out var feel);

            var ahead = flat.normalized;
            // Up crossed with ahead points to the troll's right.
            var formerSide = Vector3.Cross(Vector3.up, ahead);
            var head = transform.position + Vector3.up;

            // Which side is open is measured, not alternated; the side of
            // the last failed detour loses ground
            var runRight = FreeRun(head, formerSide * DetourSide + ahead * 2f);
            var runLeft = FreeRun(head, -formerSide * DetourSide + ahead * 2f);
            // A side whose last detour failed loses 4 m, so the other side wins unless it is
            // clearly worse.
            var adjRight = runRight - (_lastDetourFailed && _lastSideRight ? FailedSidePenalty : 0f);
            var adjLeft = runLeft - (_lastDetourFailed && !_lastSideRight ? FailedSidePenalty : 0f);
            // Free runs within 0.25 m of each other count as a tie; the troll then switches sides.
            var detourRight = Mathf.Abs(adjRight - adjLeft) < RetryGap
                ? !_lastSideRight
                : adjRight > adjLeft;
            _lastSideRight = detourRight;

            var side = formerSide * (detourRight ? 1f : -1f);
            // The measured side is used only when the feelers found no waypoint.
            if (!felt)
                intermediate = transform.position + side * DetourSide + ahead * 2f;

            // The waypoint is put on the ground height, so MoveTo is not aimed at a point in the
            // air or underground.
            intermediate.y = ZoneSystem.instance != null
                ? ZoneSystem.instance.GetGroundHeight(intermediate)
                : intermediate.y;
            _detourTo = intermediate;
            _detourUntil = Time.time + DetourSeconds;
            _stuckFor = 0f;
            _detours++;
            _detourOpen = true;
            _detourFromDistance = flat.magnitude;

            // Name what stands in the way, when a ray can see it
            RaycastHit vision;
            var blocker = Physics.Raycast(head, ahead, out vision, 4f)
                ? vision.collider.name + " of " + vision.collider.transform.root.name
                  + " at " + vision.distance.ToString("F1") + " m"
                : Physics.SphereCast(head, 0.7f, ahead, out vision, 15f)
                    ? "nothing within 4 m, a body-wide cast finds " + vision.collider.name + " of "
                      + vision.collider.transform.root.name + " at " + vision.distance.ToString("F1") + " m"
                    : "nothing in the straight line (4 m ray, 15 m body-wide cast)";

            ModLog.Info("TrollChase: " + TrollOrders.Shown(me) + " makes no progress towards "
                        + _target.name + " (" + trigger + "; " + flat.magnitude.ToString("F1")
                        + " m; troll at " + transform.position.ToString("F0") + ", target at "
                        + point.ToString("F0") + ") - " + blocker
                        + " - the game's MoveTo reports arrived: " + _lastMoveOk
                        + ", real speed " + me.GetVelocity().magnitude.ToString("F1")
                        + " m/s, in attack " + me.InAttack() + ", staggered "
                        + me.IsStaggering() + ", " + TrollHold.Describe(me) + ", "
                        + TrollMoveDiag.Describe(me, point) + " - blocker probe: " + note
                        + " - " + feel
                        + " - detour " + _detours
                        + (felt ? " by the feelers" : " to the " + (detourRight ? "right" : "left"))
                        + " (free run right " + runRight.ToString("F1") + " m, left "
                        + runLeft.ToString("F1") + " m"
                        + (_lastDetourFailed ? ", the side of the last failed detour is penalised" : "")
                        + "), walking to " + intermediate.ToString("F0"));
        }

        /// <summary>How far a body-wide cast gets along the offset before it hits something</summary>
        private static float FreeRun(Vector3 from, Vector3 offset)
        {
            var len = offset.magnitude;
            RaycastHit hit;
            // A zero offset would divide by zero here; both callers always pass an offset with a 2
            // m forward part, so length is never zero.
            if (!Physics.SphereCast(from, CastRadius, offset / len, out hit, len))
                return len;
            return hit.distance;
        }

        /// <summary>
        /// Counts swings that did not hurt the target, judged when an attack
        /// ends; a landing swing resets the count.
        /// </summary>
        private void JudgeSwing(Humanoid me)
        {
            var attacking = me.InAttack();

            // Judged only on the frame the attack ends, and only when a swing recorded health, so
            // each swing counts once.
            if (_wasInAttack && !attacking && _healthAtSwing >= 0f
                && _target != null)
            {
                if (ChaseRules.IsDry(_healthAtSwing, _target.GetHealth()))
                {
                    _drySwings++;
                    // Logged once, when the count first reaches two; later dry swings add up
                    // without a log line.
                    if (_drySwings == 2)
                        ModLog.Info("TrollChase: " + TrollOrders.Shown(me) + " - " + _drySwings
                                    + " swing(s) did not hurt " + _target.name
                                    + " - steps closer (to " + 50f.ToString("0")
                                    + " % of its reach)");
                }
                else _drySwings = 0;  // a landing swing restores normal reach
                // Cleared so the same swing is not judged again.
                _healthAtSwing = -1f;
            }
            _wasInAttack = attacking;
        }

        /// <summary>
        /// One frame of pushing through a blocker: face it and swing at it.
        /// Returns false when the push is over.
        /// </summary>
        private bool PushStep(Humanoid me)
        {
            if (_push == null || Time.time >= _pushUntil)
            {
                // The blocker counts as gone once Unity reports the object destroyed.
                var gone = _push == null;
                ModLog.Info("TrollChase: " + TrollOrders.Shown(me) + " push-through over - the blocker "
                            + (gone ? "is gone" : "still stands") + " after " + _pushSwings + " swing(s)");
                _push = null;
                _pushUntil = 0f;
                // Restarts the progress window, so the time spent pushing does not count as a
                // stall afterwards.
                _winStart = Time.time;
                _winPos = transform.position;
                return false;
            }

            var pushPos = _push.transform.position;
            Mv().LookAt(pushPos);

            var combat = _ctx.Capabilities.Combat;
            if (!combat.InAttack && Time.time >= _nextPushSwing && Mv().IsLookingAt(pushPos, LookAngle))
            {
                // A blocker lower than the troll's hips gets a low swing
                var collider = _push.GetComponentInChildren<Collider>();
                // Low means the collider top is under one metre above the troll's position.
                var low = collider != null && collider.bounds.max.y < transform.position.y + 1f;
                if (combat.SwingAt(_push, low))
                {
                    _pushSwings++;
                    _nextPushSwing = Time.time + PushSwingGap;
                }
            }
            return true;
        }
    }
}
