/*
 * Steers the ridden troll from the rider's input and pauses the troll's own behaviours while the
 * ride lasts. Setup binds the troll, its Humanoid and the seat and switches the troll body to
 * interpolation. After that, the game's ApplyControlls calls turn input into move, run and look
 * directions. Each Update pauses mod behaviours, feeds the standing-still watch, writes throttled
 * logs and starts mounted attacks. OnDestroy undoes the interpolation change and the pauses.
 * Sample(true) starts a measuring run: this LateUpdate records rider jumps and seat gaps, a
 * late-ordered CameraProbe records camera steps, and SampleReport condenses both into one line.
 */
using System.Collections.Generic;
using System.Text;
using KydlCore.Common;
using SteveTheTroll.Features.Riding.Domain;
using UnityEngine;

namespace SteveTheTroll.Features.Riding.Infrastructure
{
    // Vanilla's mount controller for the ridden troll: steers it from the
    // rider's input, starts its attacks, pauses the troll's own behaviours and
    // samples the ride for diagnostics.
    internal sealed class TrollSaddle : MonoBehaviour, IDoodadController
    {
        internal bool AutoRunOn => _autoOn;
        internal Transform Seat => _seat;

        // Animator clip, progress and speed of the ridden troll, for the jump log.
        private string AnimState()
        {
            // Looked up on every call, but the jump log calls it at most six times per sampling
            // run.
            var anim = _troll != null ? _troll.GetComponentInChildren<Animator>() : null;
            if (anim == null) return "no animator";
            var clips = anim.GetCurrentAnimatorClipInfo(0);
            string clip = clips.Length > 0 && clips[0].clip != null ? clips[0].clip.name : "-";
            // normalizedTime counts finished loops in its whole part, so 2.35 means 35% into the
            // third loop of the clip.
            return $"{clip} {anim.GetCurrentAnimatorStateInfo(0).normalizedTime:F2}" +
                (anim.IsInTransition(0) ? " (in transition)" : "") +
                (_human != null && _human.InAttack() ? ", attacking" : "") +
                $", speed {_troll.GetVelocity().magnitude:F2} m/s";
        }

        // Test switch: holds the primary attack button.
        internal bool TestAttack { get; set; }

        // Ride sampling, started and stopped on demand.
        private bool _sampling;
        /// <summary>
        /// Frames seen in the current run; the first one only stores the baseline for the jump
        /// measure.
        /// </summary>
        private int _samples;
        private float _gapMax;
        /// <summary>
        /// Largest frame-to-frame rider move measured in the troll's local space, in metres.
        /// </summary>
        private float _stepMax;
        private Vector3 _lastLocal;
        private float _lastYaw;
        /// <summary>
        /// Counts every jump over 4 cm, though _big describes only the first six.
        /// </summary>
        private int _bigCount;
        private float _sampleStart;
        /// <summary>
        /// Largest HalterVisual.AnchorGap seen; the attack variant below only takes frames where
        /// the Humanoid is attacking.
        /// </summary>
        private float _anchorGapMax;
        private float _anchorGapAttackMax;
        private int _attackFrames;
        /// <summary>
        /// Largest flat speed in m/s, vertical velocity left out.
        /// </summary>
        private float _speedMax;
        /// <summary>
        /// Run flag last sent to the troll, kept for the detail log.
        /// </summary>
        private bool _lastRun;
        private CameraProbe _probe;
        private int _camFrames;
        private int _camStutter;
        private float _camSum;
        private float _camSumSq;
        private float _camMax;
        /// <summary>
        /// Last camera position; while it is still Vector3.zero, CameraFrame stores a position
        /// without recording a step.
        /// </summary>
        private Vector3 _camLast;
        private readonly StringBuilder _big = new StringBuilder();

        /// <summary>
        /// Metres to centimetres, for example a 0.023 m gap reads 2.3; SpeedMaxCm likewise turns
        /// m/s into cm/s.
        /// </summary>
        internal float GapCm => _gapMax * 100f;
        internal float StepCm => _stepMax * 100f;
        internal float AnchorGapCm => _anchorGapMax * 100f;
        internal float AnchorGapAttackCm => _anchorGapAttackMax * 100f;
        internal int AttackFrames => _attackFrames;
        internal float SpeedMaxCm => _speedMax * 100f;
        /// <summary>
        /// Both switching on and switching off reset every counter, so SampleReport must be read
        /// before Sample(false) to keep a run's numbers.
        /// </summary>
        internal void Sample(bool on)
        {
            _sampling = on;
            _samples = 0;
            _camFrames = 0;
            _camSteps.Clear();
            _camStutter = 0;
            _camSum = _camSumSq = _camMax = 0f;
            // Checking for an existing probe keeps repeated Sample(true) calls from adding a
            // second probe.
            if (on && _probe == null)
            {
                // The camera is measured by a probe that runs after the other
                // late updates.
                _probe = gameObject.AddComponent<CameraProbe>();
                _probe.Owner = this;
            }
            else if (!on && _probe != null)
            {
                Destroy(_probe);
                _probe = null;
            }
            _gapMax = 0f;
            _stepMax = 0f;
            _anchorGapMax = 0f;
            _anchorGapAttackMax = 0f;
            _attackFrames = 0;
            _speedMax = 0f;
            // Fresh tilt and standing windows for every sampling run.
            Tilt.Reset();
            Still.Reset();
            _big.Length = 0;
            _bigCount = 0;
            // Jump log times are given relative to this start.
            _sampleStart = Time.time;
        }
        /// <summary>
        /// Builds the report from the stored maxima and the recorded camera steps; it does not
        /// change the tilt, still or jump counters.
        /// </summary>
        internal string SampleReport()
        {
            // The frame count in the report includes the first 30 steps that the spread and
            // stutter counts skip.
            _camFrames = _camSteps.Count;
            var sorted = new List<float>(_camSteps);
            sorted.Sort();
            // For an even count this takes the upper middle value: sorted steps 1, 2, 3, 4 give 3.
            float median = sorted.Count > 0 ? sorted[sorted.Count / 2] : 0f;

            // Spread of the per-frame camera moves, skipping the first 30 frames.
            float sum = 0f;
            float sumSq = 0f;
            int n = 0;
            for (int i = 30; i < _camSteps.Count; i++)
            {
                sum += _camSteps[i];
                sumSq += _camSteps[i] * _camSteps[i];
                n++;
            }
            float mean = n > 0 ? sum / n : 0f;
            // Population standard deviation as the root of mean square minus squared mean; for
            // steps 0.01 and 0.03 that is sqrt(0.0005 - 0.0004) = 0.01. The Max keeps float
            // rounding from giving a negative root argument.
            float spread = n > 1 ? Mathf.Sqrt(Mathf.Max(0f, sumSq / n - mean * mean)) : 0f;

            // A frame that moved the camera far from the median step, either
            // way, counts as a stutter frame.
            _camStutter = 0;
            // The biggest step comes from the whole list, the first 30 frames included.
            _camMax = sorted.Count > 0 ? sorted[sorted.Count - 1] : 0f;
            for (int i = 30; i < _camSteps.Count; i++)
            {
                float v = _camSteps[i];
                // With a median step of 0.4 cm or less, the camera counts as nearly still and no
                // stutter frames are counted.
                if (median <= 0.004f) continue;
                // With a 2 cm median, a step under 0.5 cm or over 5 cm counts as stutter.
                if (v < median * 0.25f || v > median * 2.5f) _camStutter++;
            }
            var troll = _troll != null ? _troll.GetComponent<Rigidbody>() : null;
            var player = Player.m_localPlayer != null ? Player.m_localPlayer.GetComponent<Rigidbody>() : null;
            string cam = $" | camera moved {median * 100f:F2} cm per frame (median; standard deviation " +
                $"{spread * 100f:F2} cm over {n} frames, biggest {_camMax * 100f:F2} cm), stutter frames (under a quarter or over 2.5x the median) " +
                $"{_camStutter} of {_camFrames}; troll body interpolation {(troll != null ? troll.interpolation.ToString() : "none")}, " +
                $"player body interpolation {(player != null ? player.interpolation.ToString() : "none")}, " +
                $"fixed step {Time.fixedDeltaTime * 1000f:F0} ms, vsync {QualitySettings.vSyncCount}";
            return $"rider off the seat by at most {GapCm:F1} cm, seat off the bone by at most {AnchorGapCm:F1} cm (while attacking {AnchorGapAttackCm:F1} cm in {AttackFrames} frames), " +
                   $"rider lean off the seat's lean by at most {Tilt.GapDegAllMax:F1} deg in any frame and {Tilt.GapDegMax:F1} deg while attacking " +
                   $"(seat leaned up to {Tilt.AnchorTiltDegMax:F1} deg, rider up to {Tilt.RiderTiltDegMax:F1} deg), root drift with no input {Still.DriftCm:F0} cm ({Still.Last}), " +
                   $"biggest jump between two frames {StepCm:F1} cm (in the troll frame), {_samples} frames; jumps over 4 cm: {_bigCount}{_big}{cam}";
        }

        /// <summary>
        /// Measures only while sampling and with a local player, troll and seat present.
        /// </summary>
        private void LateUpdate()
        {
            var p = Player.m_localPlayer;
            if (!_sampling || p == null || _troll == null || _seat == null) return;
            // Jumps are measured in the troll's frame, so a steady ride with the
            // troll does not count as a jump.
            var local = _troll.transform.InverseTransformPoint(p.transform.position);
            if (_samples++ > 0)
            {
                float d = Vector3.Distance(local, _lastLocal);
                _stepMax = Mathf.Max(_stepMax, d);
                // DeltaAngle wraps around, so a yaw going from 359 to 1 degree reads as 2 degrees
                // turned.
                float turned = Mathf.Abs(Mathf.DeltaAngle(_lastYaw, _troll.transform.eulerAngles.y));
                // The 4 cm threshold here is the one the report names for counted jumps.
                if (d > 0.04f)
                {
                    if (_bigCount++ < 6)
                        _big.Append($" [t {Time.time - _sampleStart:F2} step {d * 100f:F1} cm, " +
                            $"dt {Time.deltaTime * 1000f:F0} ms, delta {local - _lastLocal:F2}, body turned {turned:F2} deg, anim {AnimState()}]");
                }
            }
            _lastYaw = _troll.transform.eulerAngles.y;
            _lastLocal = local;

            // A world-space distance, unlike the local jump measure above.
            _gapMax = Mathf.Max(_gapMax, Vector3.Distance(p.transform.position, _seat.position));
            // Anchor gap, speed and tilt are only measured on frames where the troll carries a
            // HalterVisual.
            var visual = _troll.GetComponent<HalterVisual>();
            if (visual != null)
            {
                _anchorGapMax = Mathf.Max(_anchorGapMax, visual.AnchorGap);
                _speedMax = Mathf.Max(_speedMax, new Vector2(_troll.GetVelocity().x, _troll.GetVelocity().z).magnitude);
                bool attacking = _human != null && _human.InAttack();
                if (attacking)
                {
                    _attackFrames++;
                    _anchorGapAttackMax = Mathf.Max(_anchorGapAttackMax, visual.AnchorGap);
                }
                Tilt.Frame(_troll.transform, p.transform, visual.SeatAnchor, attacking, Time.time);
            }
        }

        // The camera itself, measured by the late-running probe so the
        // per-frame move is what is drawn.
        private void CameraFrame()
        {
            if (!_sampling || GameCamera.instance == null) return;
            var pos = GameCamera.instance.transform.position;
            if (_camFrames > 0 || _camLast != Vector3.zero)
            {
                _camSteps.Add(Vector3.Distance(pos, _camLast));
                _camFrames++;
            }
            _camLast = pos;
        }

        private Character _troll;
        private Humanoid _human;
        private Transform _seat;
        /// <summary>
        /// World direction last passed to SetMoveDir, zero when the rider gives no move; Update
        /// reads it to decide whether movement is expected.
        /// </summary>
        private Vector3 _lastMove;
        internal Vector3 LastMove => _lastMove;
        internal bool TestDrive { get; set; } // test switch: drives the troll straight ahead
        internal bool TestRun { get; set; } // test switch: asks for the run gait

        // Auto-run, toggled on the press edge of the auto-run input.
        private bool _autoOn, _prevAuto;
        // Set while this controller calls SetMoveDir itself.
        internal static bool Setting;
        /// <summary>
        /// Static; shown in the detail log here.
        /// </summary>
        internal static int ForeignMoveSets;

        // Hands the camera measurement back to the saddle after the other
        // late updates.
        [DefaultExecutionOrder(32000)]
        private sealed class CameraProbe : MonoBehaviour
        {
            /// <summary>
            /// The saddle this probe reports to; with no owner the probe does nothing.
            /// </summary>
            internal TrollSaddle Owner;
            private void LateUpdate()
            {
                if (Owner != null) Owner.CameraFrame();
            }
        }
        /// <summary>
        /// Per-frame camera moves in metres, in frame order, growing every frame while sampling
        /// until Sample clears it.
        /// </summary>
        private readonly List<float> _camSteps = new List<float>();

        /// <summary>
        /// Static and true only while StartAttack runs from Update.
        /// </summary>
        internal static bool Attacking;

        /// <summary>
        /// Standing-still and tilt watches; Sample gives each a fresh window.
        /// </summary>
        internal RideStillWatch Still { get; } = new RideStillWatch();
        internal RideTiltProbe Tilt { get; } = new RideTiltProbe();

        /// <summary>
        /// The troll must not be null, since its components are read at once; the result is false
        /// when there is no seat.
        /// </summary>
        internal bool Setup(Character troll, Transform seat)
        {
            _troll = troll;
            _human = troll.GetComponent<Humanoid>();
            _seat = seat;
            // The troll's body interpolates while ridden; the old setting is
            // restored when the ride ends.
            _body = troll.GetComponent<Rigidbody>();
            if (_body != null)
            {
                // Kept so that OnDestroy can put the earlier setting back; with no Rigidbody,
                // nothing is changed or restored.
                _oldInterpolation = _body.interpolation;
                _body.interpolation = RigidbodyInterpolation.Interpolate;
            }
            ModLog.Verbose($"TrollSaddle: seat on {troll.name} at {(seat != null ? seat.name : "-")}");
            return _seat != null;
        }

        /// <summary>
        /// False while chat, console, menu, inventory or a text input takes the keys; Update then
        /// skips the still watch, logging and attacks.
        /// </summary>
        private static bool InputFree()
        {
            if (Chat.instance != null && Chat.instance.HasFocus()) return false;
            if (Console.IsVisible() || Menu.IsVisible()) return false;
            if (InventoryGui.instance != null && InventoryGui.IsVisible()) return false;
            return !TextInput.IsVisible();
        }

        /// <summary>
        /// Time of the next behaviour scan, half a second after the previous one.
        /// </summary>
        private float _nextSuspend;
        private readonly List<MonoBehaviour> _suspended =
            new List<MonoBehaviour>();

        // Pauses this mod's own troll behaviours on the ridden troll (all but the
        // backpack ones), checked twice a second; OnDestroy switches them on again.
        private void SuspendBehaviours()
        {
            if (Time.time < _nextSuspend || _troll == null) return;
            _nextSuspend = Time.time + 0.5f;
            foreach (var behaviour in _troll.GetComponents<MonoBehaviour>())
            {
                var ns = behaviour.GetType().Namespace;
                // Only enabled behaviours from the Trolls feature namespaces are paused; backpack
                // types and any behaviour already switched off are skipped, so those are never
                // switched on by OnDestroy.
                if (!behaviour.enabled || ns == null || !ns.StartsWith("SteveTheTroll.Features.Trolls.")
                    || behaviour.GetType().Name.StartsWith("Backpack")) continue;
                behaviour.enabled = false;
                // A behaviour switched on by other code is paused and logged again on the next
                // scan, but listed only once.
                if (!_suspended.Contains(behaviour)) _suspended.Add(behaviour);
                ModLog.Info($"TrollSaddle: {behaviour.GetType().Name} paused on the ridden {_troll.name}");
            }
        }

        /// <summary>
        /// Restores interpolation and switches paused behaviours back on; a behaviour that is
        /// destroyed or already enabled is counted as left alone.
        /// </summary>
        private void OnDestroy()
        {
            if (_body != null) _body.interpolation = _oldInterpolation;
            int back = 0, gone = 0;
            foreach (var behaviour in _suspended)
            {
                if (behaviour != null && !behaviour.enabled)
                {
                    behaviour.enabled = true;
                    back++;
                }
                else gone++;
            }
            ModLog.Info($"TrollSaddle: ride over - {back} paused behaviour(s) switched on again, {gone} left alone (gone or already on), body interpolation back to {_oldInterpolation}");
            _suspended.Clear();
        }

        private void Update()
        {
            // Runs before the input check, so behaviours stay paused while a menu or chat holds
            // the input.
            SuspendBehaviours();
            if (_human == null || _troll == null || !InputFree()) return;

            // Whether the troll is expected to move, for the standing verdict.
            bool expected = _lastMove != Vector3.zero || _autoOn || _human.InAttack()
                || _troll.IsStaggering() || !_troll.IsOnGround() || _troll.IsSwimming();
            var verdict = Still.Tick(_troll, expected, Time.time);
            // The long detail string is built only when IsDue reports the key due, at most every
            // two seconds.
            if (ModLog.IsDue("TrollSaddle.detail", 2.0))
            {
                var zn = _troll.GetComponent<ZNetView>();
                ModLog.Every("TrollSaddle.detail", 2.0,
                    $"TrollSaddle: detail - owner {zn != null && zn.IsValid() && zn.IsOwner()}, move dir in effect {_troll.GetMoveDir():F2}, last asked {_lastMove:F2}, run asked {_lastRun}, autorun {_autoOn}, running {_troll.IsRunning()}, run speed in use {_troll.m_runSpeed:F1} jog {_troll.m_speed:F1} m/s, can move {_troll.CanMove()}, staggering {_troll.IsStaggering()}, in attack {_human.InAttack()}, on ground {_troll.IsOnGround()}, speed {_troll.GetVelocity().magnitude:F2} m/s (flat {Still.SpeedXZCm / 100f:F2} m/s), " +
                    $"standing verdict {verdict} (biggest drift with no input {Still.DriftCm:F0} cm), foreign move sets {ForeignMoveSets}, swimming {_troll.IsSwimming()}, tamed {_troll.IsTamed()}");
            }
            if (ModLog.IsDue("TrollSaddle.status", 10.0))
                ModLog.Every("TrollSaddle.status", 10.0, $"TrollSaddle: {_troll.name} ridden, last move {_lastMove:F2}, attacking {_human.InAttack()}");

            // Mounted attacks: primary on the attack button, secondary on the
            // secondary attack button; the weapon is picked by attack type and
            // equipped before the attack starts.
            bool primary = ZInput.GetButton("Attack") || ZInput.GetButton("JoyAttack")
                || TestAttack;
            bool secondary = ZInput.GetButton("SecondaryAttack")
                || (ZInput.GetButton("JoyAltKeys") && ZInput.GetButton("JoyAttack"));
            if (primary || secondary)
            {
                // A held button starts a new attack each frame once the previous one has ended.
                if (!_human.InAttack())
                {
                    // For the secondary attack, the second Pick call is used when the first
                    // returns null.
                    var weapon = secondary
                        ? Trolls.Combat.Infrastructure.TrollWeapons.Pick(_human, Attack.AttackType.Vertical, true)
                            ?? Trolls.Combat.Infrastructure.TrollWeapons.Pick(_human, Attack.AttackType.Vertical, false)
                        : Trolls.Combat.Infrastructure.TrollWeapons.Pick(_human, Attack.AttackType.Horizontal, false);
                    if (weapon != null && !_human.IsItemEquiped(weapon)) _human.EquipItem(weapon, false);
                    Attacking = true;
                    // Without a weapon no attack is started and started stays false.
                    bool started = weapon != null && _human.StartAttack(null, false);
                    Attacking = false;
                    // The attack log is written at most once a second.
                    ModLog.Every("TrollSaddle.attack", 1.0,
                        $"TrollSaddle: {(secondary ? "secondary" : "primary")} attack asked - started {started}, weapon {(weapon != null ? weapon.m_shared.m_name : "none")}");
                }
            }

        }

        /// <summary>
        /// Called by the game with the rider's input; TestDrive replaces both directions with the
        /// troll's forward.
        /// </summary>
        public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block)
        {
            if (_troll == null) return;
            if (TestDrive) { moveDir = _troll.transform.forward; lookDir = _troll.transform.forward; }

            // The camera gives the direction, the move input steers the troll.
            Vector3 look = lookDir; look.y = 0f;
            // A look pointing almost straight up or down flattens to nearly zero and falls back to
            // the troll's forward.
            look = look.sqrMagnitude > 0.0001f ? look.normalized : _troll.transform.forward;

            Vector3 move = Vector3.zero;
            // Holding the auto-run input flips the toggle once, on the frame the press starts.
            if (autoRun && !_prevAuto) _autoOn = !_autoOn; // toggle on the press edge
            _prevAuto = autoRun;
            // Blocking or pulling back cancels auto-run.
            if (block || moveDir.z < -0.5f) _autoOn = false;

            if (TestDrive)
            {
                move = _troll.transform.forward;
            }
            else if (moveDir.sqrMagnitude > 0.01f)
            {
                // Input under 0.1 length is ignored, and pure backwards is dropped: (0, 0, -1)
                // gives no move, while (-0.7, 0, -0.7) is kept and turned into the camera's frame.
                if (!(moveDir.z < -0.5f && Mathf.Abs(moveDir.x) < 0.5f)) // not pure backwards
                    move = (Quaternion.LookRotation(look) * moveDir).normalized;
            }

            // Auto-run walks along the camera look only when no other move is given.
            if (_autoOn && move == Vector3.zero && !TestDrive)
                move = look;

            _lastMove = move;
            Setting = true;
            _troll.SetMoveDir(move);
            Setting = false;
            // Run is only sent while moving, so holding run while standing sends false.
            _lastRun = (run || _autoOn || TestRun) && move != Vector3.zero;
            _troll.SetRun(_lastRun);
            // The troll faces its move direction, but faces the camera look when standing or
            // attacking.
            _troll.SetLookDir(move != Vector3.zero && !(_human != null && _human.InAttack()) ? move : look, 0f);
        }

        /// <summary>
        /// Called by the game when it releases the rider's control; the ride ends with
        /// PlayerDismounted, a reason RideRules.End maps to the inventory.
        /// </summary>
        public void OnUseStop(Player player)
        {
            // The distance tells a release for range apart from a Use key press.
            ModLog.Info($"TrollSaddle: the game released the rider's control (Use key or too far from the seat: {(player != null && _seat != null ? Vector3.Distance(player.transform.position, _seat.position).ToString("F1") : "?")} m) - the ride ends");
            RideSession.End(player, EndReason.PlayerDismounted);
        }
        public Component GetControlledComponent() => _troll;
        /// <summary>
        /// Falls back from the seat to the troll and then to this object's own position.
        /// </summary>
        public Vector3 GetPosition() => _seat != null ? _seat.position : (_troll != null ? _troll.transform.position : transform.position);
        /// <summary>
        /// False once the troll is dead or gone.
        /// </summary>
        public bool IsValid() => _troll != null && !_troll.IsDead();

        /// <summary>
        /// Null when the troll has no Rigidbody.
        /// </summary>
        private Rigidbody _body;
        private RigidbodyInterpolation _oldInterpolation;
    }
}
