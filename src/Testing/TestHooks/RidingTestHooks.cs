using System;
using System.Text;
using Jotunn.Entities;
using KydlCore.Common;
using SteveTheTroll.Features.Riding.Domain;
using SteveTheTroll.Features.Riding.Infrastructure;
using SteveTheTroll.Features.Trolls.Infrastructure;
using SteveTheTroll.Features.Trolls.Registry.Infrastructure;
using UnityEngine;

namespace SteveTheTroll.Testing.TestHooks
{
    /// <summary>
    /// Driving and measuring the riding slice over RCON. Everything here goes
    /// through the real code paths the keyboard and mouse use; nothing
    /// bypasses the gate or the joint write.
    /// </summary>
    internal static class RidingTestHooks
    {
        /// <summary>
        /// Puts a halter in the test account's inventory, so the mount can be
        /// exercised on its own without scripted smithing at every boot.
        /// </summary>
        [TestHook("stt.rideGiveHalter")]
        static bool GiveHalter()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return false;
            if (!RideItem.InInventory(p))
            {
                var added = p.GetInventory().AddItem("STT_TrollHalter", 1, 1, 0, 0L, "", false, false);
                ModLog.Verbose($"RidingTestHooks: halter added {(added != null)}");
            }
            // The inventory is checked again instead of trusting AddItem, so an account that
            // already carried a halter also reports true.
            return RideItem.InInventory(p);
        }

        /// <summary>True when the named troll is the one this player is mounted on.</summary>
        [TestHook("stt.rideMarkedByMe")]
        static bool MarkedByMe(GameObject troll)
        {
            // A null troll or a missing Character gives false instead of throwing.
            var c = troll != null ? troll.GetComponent<Character>() : null;
            return c != null && Player.m_localPlayer != null
                && RideSession.RiderOf(c) == Player.m_localPlayer.GetPlayerID();
        }

        /// <summary>
        /// Records the named troll's durable identity, so the same troll can
        /// be found again after a relog. Returns the identity, or "" when the
        /// object is not one of ours.
        /// </summary>
        [TestHook("stt.rememberTroll")]
        static string RememberTroll(GameObject troll)
        {
            var c = troll != null ? troll.GetComponent<Character>() : null;
            // A missing component or a null id both become "", so _relogTrollId is never null.
            _relogTrollId = c != null ? (TrollRegistry.IdOf(c) ?? "") : "";
            if (_relogTrollId.Length == 0)
                ModLog.Info($"RidingTestHooks: rememberTroll - no troll id (object {(troll != null ? troll.name : "null")})");
            else
                ModLog.Info($"RidingTestHooks: rememberTroll - troll {_relogTrollId}");
            return _relogTrollId;
        }

        /// <summary>True when the remembered troll is loaded again right now.</summary>
        [TestHook("stt.rememberedTrollLoaded")]
        static bool RememberedTrollLoaded()
        {
            return _relogTrollId.Length > 0 && TrollRegistry.FindLoaded(_relogTrollId) != null;
        }

        /// <summary>
        /// The remembered troll's root, or null while it is not loaded. A
        /// remembered object reference would not survive a relog, because the
        /// same entry creates a fresh object on every load.
        /// </summary>
        [TestHook("stt.rememberedTroll")]
        static GameObject RememberedTroll()
        {
            // The troll is looked up by identity on every call, because a stored object would go
            // stale after a relog.
            var c = _relogTrollId.Length > 0 ? TrollRegistry.FindLoaded(_relogTrollId) : null;
            ModLog.Info($"RidingTestHooks: rememberedTroll - troll {(_relogTrollId.Length > 0 ? _relogTrollId : "(none remembered)")}{(c != null ? $" found at {c.transform.position.ToString("F0")}" : " NOT loaded")}");
            return c != null ? c.gameObject : null;
        }

        /// <summary>
        /// What is in the mount state file: "empty", "stored" or "other".
        /// </summary>
        [TestHook("stt.rideMountFile")]
        static string MountFileState()
        {
            // Trimmed so a file holding only whitespace counts as empty.
            string raw = RideSession.ReadMountFile().Trim();
            if (raw.Length == 0) return "empty";
            return raw.Contains("troll=") ? "stored" : "other";
        }

        /// <summary>The last recovery pass: trolls released after a restart.</summary>
        [TestHook("stt.rideRecovery")]
        static string Recovery()
            => RideRecovery.Last + (RideRecovery.Pending.Length > 0 ? " (pending)" : "");

        /// <summary>True when the test account is carrying a halter.</summary>
        [TestHook("stt.rideHasHalter")]
        static bool HasHalter() => RideItem.InInventory(Player.m_localPlayer);

        /// <summary>
        /// Runs the alt-use through the interact prefix and reports whether it
        /// handled the verdict itself or left it to the game.
        /// </summary>
        [TestHook("stt.rideAlt")]
        static string Alt(GameObject troll)
        {
            var to = troll.GetComponent<Tameable>();
            var p = Player.m_localPlayer;
            if (to == null || p == null) return "no troll / player";
            // The verdict is read before the prefix runs, so the report describes the state the
            // prefix acted on, not the state after a mount or dismount.
            var v = RideInteract.VerdictFor(to, p);
            bool result = false;
            // Under the Harmony prefix convention, false means the prefix handled the interaction
            // and skipped the game's own method. True means the game carries on with it.
            if (!RideInteract.Prefix(to, p, false, true, ref result))
                return $"{(v == MountVerdict.Dismount ? "dismount" : v == MountVerdict.Mount ? "mount" : $"blocked ({v})")} result {result}";
            return $"game ({v})";
        }

        /// <summary>The verdict itself, independent of what is equipped.</summary>
        [TestHook("stt.rideVerdict")]
        static string Verdict(GameObject troll)
        {
            var to = troll.GetComponent<Tameable>();
            if (to == null || Player.m_localPlayer == null) return "none";
            return RideInteract.VerdictFor(to, Player.m_localPlayer).ToString();
        }

        /// <summary>True while this player is mounted on the troll.</summary>
        [TestHook("stt.rideRidden")]
        static bool Ridden(GameObject troll)
        {
            var p = Player.m_localPlayer;
            var c = troll.GetComponent<Character>();
            // Both must hold: the session records the ride, and the player is really attached to
            // it.
            return p != null && c != null && RideSession.IsRidden(c) && p.IsAttached();
        }

        /// <summary>
        /// Centimetres between this player and the saddle seat. The rule is
        /// that this stays near zero for as long as the ride lasts.
        /// </summary>
        [TestHook("stt.rideSeatDelta")]
        static int SeatDelta(GameObject troll)
        {
            var s = troll.GetComponent<TrollSaddle>();
            var p = Player.m_localPlayer;
            if (s == null || s.Seat == null || p == null) return -1;
            // Metres to centimetres: 0.237 m reports 24. Distances are never negative, so -1 marks
            // a missing saddle, seat or player.
            return Mathf.RoundToInt(Vector3.Distance(p.transform.position, s.Seat.position) * 100f);
        }

        /// <summary>
        /// Bodyparts + headparts on the named troll: the on-creature leather
        /// weight's "zero riding-geometry parts" acceptance, over RCON.
        /// </summary>
        [TestHook("stt.rideParts")]
        static int Parts(GameObject troll)
        {
            int n = 0;
            // Inactive children are included. Only the direct children of each BodyParts or
            // HeadParts object are counted, wherever in the hierarchy those objects sit.
            foreach (var t in troll.GetComponentsInChildren<Transform>(true))
                if (t.name == "BodyParts" || t.name == "HeadParts") n += t.childCount;
            return n;
        }

        /// <summary>
        /// The two visible leashes: that each exists, is feeding points, and
        /// has a plausible length. Returns a summary string with the count of
        /// healthy ones.
        /// </summary>
        [TestHook("stt.rideLeashes")]
        static string Leashes(GameObject troll)
        {
            var sb = new StringBuilder();
            int healthy = 0;
            foreach (var name in new[] { "STT_LeashL", "STT_LeashR" })
            {
                var t = HalterVisual.FindDeep(troll.transform, name);
                var lr = t != null ? t.GetComponent<LineRenderer>() : null;
                // With fewer than two points there are no ends to measure between.
                if (lr == null || lr.positionCount < 2) { sb.Append($"{name} missing; "); continue; }
                // This is the straight line from the first point to the last, so sag between them
                // never adds to the length.
                float len = Vector3.Distance(lr.GetPosition(0), lr.GetPosition(lr.positionCount - 1));
                sb.Append($"{name} {lr.positionCount} points, {len:F2} m; ");
                // A limp rope is a few centimetres; a broken one is several
                // metres. This band is what the acceptance amounts to.
                if (len > 0.3f && len < 8f) healthy++;
            }
            return $"{healthy} of 2 leashes ok: {sb}";
        }

        /// <summary>Turns the saddle's sampler on or off.</summary>
        [TestHook("stt.rideSample")]
        static string Sample(GameObject troll, int on)
        {
            var s = troll.GetComponent<TrollSaddle>();
            if (s == null) return "no saddle";
            s.Sample(on != 0);
            return $"sampling {on != 0}";
        }

        /// <summary>True when the rider is on the chair line, taken from the live bones.</summary>
        [TestHook("stt.rideCentred")]
        static bool RideCentred(GameObject troll)
        {
            var v = troll.GetComponent<HalterVisual>();
            return v != null && v.Centred;
        }

        /// <summary>
        /// How far the hips sit sideways of the chair line, in centimetres,
        /// rounded. -1 when the troll has no halter visual.
        /// </summary>
        [TestHook("stt.rideSideCm")]
        static int RideSideCm(GameObject troll)
        {
            var v = troll.GetComponent<HalterVisual>();
            // The absolute value drops the side, so -3.6 cm and 3.6 cm both report 4.
            return v == null ? -1 : Mathf.RoundToInt(Mathf.Abs(v.HipsSideCm()));
        }

        /// <summary>
        /// How far the hips sit off the chair line forwards or backwards, in
        /// centimetres, rounded.
        /// </summary>
        [TestHook("stt.rideIntoBackCm")]
        static int RideIntoBackCm(GameObject troll)
        {
            var v = troll.GetComponent<HalterVisual>();
            if (v == null)
            {
                ModLog.Info($"RidingTestHooks: rideIntoBackCm - no HalterVisual on {troll.name} (-1)");
                return -1;
            }
            float back = v.HipsIntoBackCm();
            // Always logged, so an RCON record of what the hooks answered
            // shows the figure's history rather than only its latest value.
            ModLog.Info($"RidingTestHooks: rideIntoBackCm - hips {back:0.0} cm off the chair line front/back, " +
                        $"{v.HipsSideCm():0.0} cm sideways (live; re-centres this ride: {v.Recentres})");
            // Unlike the sideways figure, the sign is kept here, so front and back stay
            // distinguishable.
            return Mathf.RoundToInt(back);
        }

        /// <summary>Horizontal distance from the troll root to its top point, in centimetres.</summary>
        [TestHook("stt.rideTagSideCm")]
        static int RideTagSideCm(GameObject troll)
        {
            var c = troll.GetComponent<Character>();
            if (c == null) return -1;
            var top = c.GetTopPoint();
            var root = c.transform.position;
            // Only x and z are used, so height plays no part. An offset of (0.3, 2.0, 0.4) m gives
            // 50.
            return Mathf.RoundToInt(new Vector2(top.x - root.x, top.z - root.z).magnitude * 100f);
        }

        /// <summary>Distance from the troll root to its top point, in centimetres.</summary>
        [TestHook("stt.rideTagHeightCm")]
        static int RideTagHeightCm(GameObject troll)
        {
            var c = troll.GetComponent<Character>();
            // Only the vertical difference is taken, so a top point below the root gives a
            // negative figure.
            return c == null ? -1
                : Mathf.RoundToInt((c.GetTopPoint().y - c.transform.position.y) * 100f);
        }

        /// <summary>Centimetres between the rider and the saddle, read just now.</summary>
        [TestHook("stt.rideGap")]
        static int Gap(GameObject troll)
        {
            var s = troll.GetComponent<TrollSaddle>();
            if (s != null) ModLog.Info($"RidingTestHooks: {s.SampleReport()}");
            return s == null ? -1 : Mathf.RoundToInt(s.GapCm);
        }

        /// <summary>The saddle's largest speed figure, in centimetres, rounded.</summary>
        [TestHook("stt.rideSpeedMax")]
        static int SpeedMax(GameObject troll)
        {
            var s = troll.GetComponent<TrollSaddle>();
            return s == null ? -1 : Mathf.RoundToInt(s.SpeedMaxCm);
        }

        /// <summary>
        /// How many times the move-set field has been written by something
        /// other than the saddle since the last reset.
        /// </summary>
        [TestHook("stt.rideForeignMoveSets")]
        static int ForeignMoveSets(GameObject troll)
        {
            return TrollSaddle.ForeignMoveSets;
        }

        /// <summary>The widest torso tilt reached, degrees, rounded up.</summary>
        [TestHook("stt.rideTiltGapAttack")]
        static int TiltGapAttack(GameObject troll)
        {
            var s = troll.GetComponent<TrollSaddle>();
            // Rounded up so a maximum is never understated: 7.1 degrees reports 8.
            return s == null ? -1 : Mathf.CeilToInt(s.Tilt.GapDegMax);
        }

        /// <summary>The widest any axis reached, degrees.</summary>
        [TestHook("stt.rideTiltGap")]
        static int TiltGap(GameObject troll)
        {
            var s = troll.GetComponent<TrollSaddle>();
            return s == null ? -1 : Mathf.CeilToInt(s.Tilt.GapDegAllMax);
        }

        /// <summary>The widest either saddle bone's tilt relative to the hips reached, degrees.</summary>
        [TestHook("stt.rideSeatTiltAttack")]
        static int SeatTiltAttack(GameObject troll)
        {
            var s = troll.GetComponent<TrollSaddle>();
            // Floor, not Ceil: this number is asserted against an upper bound,
            // and Ceil would round a measured 7.53 deg up to 8 deg even though
            // the value underneath already passed a strict "< 8 deg" check.
            return s == null ? -1 : Mathf.FloorToInt(s.Tilt.AnchorTiltDegMax);
        }

        /// <summary>The largest root-to-seat drift in centimetres over the run.</summary>
        [TestHook("stt.rideDrift")]
        static int Drift(GameObject troll)
        {
            var s = troll.GetComponent<TrollSaddle>();
            // Rounded up for the same reason: a drift of 2.01 cm reports 3.
            return s == null ? -1 : Mathf.CeilToInt(s.Still.DriftCm);
        }

        /// <summary>
        /// The XZ speed in cm/s. A run that reports zero here would prove
        /// nothing about the stationary cases, because it would mean the walk
        /// had not happened at all.
        /// </summary>
        [TestHook("stt.rideSpeedXZ")]
        static int SpeedXZ(GameObject troll)
        {
            var s = troll.GetComponent<TrollSaddle>();
            return s == null ? -1 : Mathf.CeilToInt(s.Still.SpeedXZCm);
        }

        /// <summary>The last at-rest reading, as text.</summary>
        [TestHook("stt.rideStill")]
        static string StillNow(GameObject troll)
        {
            var s = troll.GetComponent<TrollSaddle>();
            return s == null ? "no saddle" : s.Still.Last.ToString();
        }

        /// <summary>
        /// Clears the maximum so a stationary leg of a run is measured on its
        /// own. Without this, the figure a run reports is the champion of its
        /// walking window and the two classes of claim share one number.
        /// </summary>
        [TestHook("stt.rideStillReset")]
        static int StillReset(GameObject troll)
        {
            var s = troll.GetComponent<TrollSaddle>();
            return s == null ? -1 : Mathf.RoundToInt(s.Still.Reset());
        }

        /// <summary>
        /// The run latch this saddle last set, as an integer: 1 on, 0 off.
        /// </summary>
        [TestHook("stt.rideAutoRun")]
        static int AutoRun(GameObject troll)
        {
            var s = troll.GetComponent<TrollSaddle>();
            return s == null ? -1 : (s.AutoRunOn ? 1 : 0);
        }

        /// <summary>Times the ridden gate has refused the running input since the last reset.</summary>
        [TestHook("stt.riddenGateRefusals")]
        static int GateRefusals() => RiddenGate.Refusals;

        /// <summary>
        /// Zeroes both counters: the saddle's ForeignMoveSets and the gate's
        /// Refusals.
        /// </summary>
        [TestHook("stt.riddenGateReset")]
        static int GateReset()
        {
            // The saddle counter is cleared here. The return value comes from ResetRefusals.
            TrollSaddle.ForeignMoveSets = 0;
            return RiddenGate.ResetRefusals();
        }

        /// <summary>
        /// Writes a position into the troll's root from outside - the negative
        /// control for the anchor-stays criterion.
        /// </summary>
        [TestHook("stt.rideShove")]
        static float Shove(GameObject troll, float metres)
        {
            var before = troll.transform.position;
            var at = before + troll.transform.forward * metres;
            // The offset follows the troll's facing, so a negative figure pushes it backwards.
            troll.transform.position = at;
            // Also into the rigidbody, because a transform write alone can be
            // overwritten by the physics position.
            var rb = troll.GetComponent<Rigidbody>();
            if (rb != null)
            {
                rb.position = at;
                // The velocity is zeroed so the body does not carry momentum from before the shove
                // into the next frames.
                rb.linearVelocity = Vector3.zero;
            }
            // Measured after the write, so the return shows how far the root actually moved, not
            // the distance asked for.
            float moved = Vector3.Distance(before, troll.transform.position);
            ModLog.Info($"RidingTestHooks: rideShove moved the root of {troll.name} by {moved:F2} m (asked {metres:F2} m) from {before:F1} - a deliberate foreign root write for the negative test");
            return moved;
        }

        /// <summary>The saddle's anchor gap, in centimetres, rounded.</summary>
        [TestHook("stt.rideAnchorGap")]
        static int AnchorGap(GameObject troll)
        {
            var s = troll.GetComponent<TrollSaddle>();
            return s == null ? -1 : Mathf.RoundToInt(s.AnchorGapCm);
        }

        /// <summary>The anchor gap measured during attacks, in centimetres, rounded.</summary>
        [TestHook("stt.rideAnchorGapAttack")]
        static int AnchorGapAttack(GameObject troll)
        {
            var s = troll.GetComponent<TrollSaddle>();
            return s == null ? -1 : Mathf.RoundToInt(s.AnchorGapAttackCm);
        }

        /// <summary>
        /// Frames of the current sample during which the creature's attack
        /// move-set was live while the saddle ran.
        /// </summary>
        [TestHook("stt.rideAttackFrames")]
        static int AttackFrames(GameObject troll)
        {
            var s = troll.GetComponent<TrollSaddle>();
            return s == null ? -1 : s.AttackFrames;
        }

        /// <summary>On asks for the test attack, off asks for none.</summary>
        [TestHook("stt.rideAttack")]
        static string RideAttack(GameObject troll, int on)
        {
            var s = troll.GetComponent<TrollSaddle>();
            if (s == null) return "no saddle";
            s.TestAttack = on != 0;
            return $"attack {s.TestAttack}";
        }

        /// <summary>The saddle's step figure, in centimetres, rounded.</summary>
        [TestHook("stt.rideStep")]
        static int Step(GameObject troll)
        {
            var s = troll.GetComponent<TrollSaddle>();
            return s == null ? -1 : Mathf.RoundToInt(s.StepCm);
        }

        // ------------------------------------------------------------------
        // Direct drive. Walking the trail makes the direction unpredictable
        // because it follows geometry, so the steer and move-set facts are
        // measured with a known input instead.
        // ------------------------------------------------------------------

        // Forward input, looking east or south; returns the move the saddle
        // produced from it.
        [TestHook("stt.rideSteerW")]
        static string SteerW(GameObject troll, int lookEast)
        {
            var s = troll.GetComponent<TrollSaddle>();
            if (s == null) return "no saddle";
            // Vector3.right is +X, taken as east, and Vector3.back is -Z, taken as south. The
            // forward input is +Z in both cases.
            s.ApplyControlls(new Vector3(0f, 0f, 1f), lookEast != 0 ? Vector3.right : Vector3.back, false, false, false);
            return s.LastMove.ToString("F2");
        }

        [TestHook("stt.rideSteerS")]
        static string SteerS(GameObject troll)
        {
            var s = troll.GetComponent<TrollSaddle>();
            if (s == null) return "no saddle";
            // Backward input (-Z) while looking east.
            s.ApplyControlls(new Vector3(0f, 0f, -1f), Vector3.right, false, false, false);
            return s.LastMove.ToString("F2");
        }

        [TestHook("stt.rideDrive")]
        static string Drive(GameObject troll, int forward)
        {
            var s = troll.GetComponent<TrollSaddle>();
            if (s == null) return "no saddle";
            // 0 stops driving. 1 drives without running, 2 drives and runs, and any other non-zero
            // value drives without running.
            s.TestDrive = forward != 0;
            // 2 asks for the run as well, and 1/0 keep their meanings
            // (forward/no forward).
            s.TestRun = forward == 2;
            // The foreign-write counter restarts with each drive change, so it counts only writes
            // made during this drive.
            TrollSaddle.ForeignMoveSets = 0;
            return $"drive {s.TestDrive}, run {s.TestRun}";
        }

        /// <summary>
        /// Starts as "" so the Length checks above never meet null.
        /// </summary>
        static string _relogTrollId = "";
    }

    /// <summary>
    /// Watches the way to the hub for farm materials and removes any source
    /// found within the given half-width of the route, once a second, until
    /// disarmed or until it expires.
    /// </summary>
    internal sealed class RouteClearWatch : MonoBehaviour
    {
        const float PeriodSeconds = 1f;

        const float MaxSeconds = 600f;

        readonly System.Collections.Generic.List<
            Features.Trolls.Farming.Infrastructure.TrollFarming.Candidate> _found
            = new System.Collections.Generic.List<
                Features.Trolls.Farming.Infrastructure.TrollFarming.Candidate>();

        readonly System.Collections.Generic.HashSet<ZNetView> _gone
            = new System.Collections.Generic.HashSet<ZNetView>();
        float _expires;

        float _halfWidth;

        float _next;

        /// <summary>How many sources this watch has removed in total.</summary>
        internal int Removed { get; private set; }

        /// <summary>
        /// Starts watching and clears any sources already there.
        /// </summary>
        internal static int Arm(Player player, float halfWidth)
        {
            var w = player.GetComponent<RouteClearWatch>();
            // One watch per player. Re-arming reuses the component, updates its half-width and
            // restarts the expiry instead of adding a second watcher.
            if (w == null) w = player.gameObject.AddComponent<RouteClearWatch>();
            w._halfWidth = halfWidth;
            w._expires = Time.time + MaxSeconds;
            // The first sweep runs at once. _next is still zero, so the next Update sweeps again
            // right away, and after that once a second.
            return w.Sweep();
        }

        internal static void Disarm(Player player)
        {
            var w = player.GetComponent<RouteClearWatch>();
            if (w != null) Destroy(w);
        }

        /// <summary>Horizontal distance from a point to a segment, which is the whole route here.</summary>
        internal static float DistanceToSegment(Vector3 point, Vector3 a, Vector3 b)
        {
            var p = new Vector2(point.x, point.z);
            var a2 = new Vector2(a.x, a.z);
            var b2 = new Vector2(b.x, b.z);
            var d = b2 - a2;
            float len2 = d.sqrMagnitude;
            // t is the projection of the point onto a→b, clamped to 0..1, so a point past either
            // end measures to that end. With a=(0,0), b=(10,0): point (4,3) gives t=0.4 and 3 m,
            // while (15,3) gives t=1.5→1 and √(25+9)≈5.83 m. When a and b coincide (len2 under
            // 0.0001), t is 0 and the result is the plain distance to a.
            float t = len2 < 0.0001f ? 0f : Mathf.Clamp01(Vector2.Dot(p - a2, d) / len2);
            return (p - (a2 + d * t)).magnitude;
        }

        void Update()
        {
            // Expiry is checked before the period, so a watch that is never disarmed still removes
            // itself after MaxSeconds.
            if (Time.time > _expires)
            {
                ModLog.Info($"RouteClearWatch: expired after {MaxSeconds:F0} s without stt.reset - {Removed} farm source(s) removed in all");
                Destroy(this);
                return;
            }
            if (Time.time < _next) return;
            // The next sweep is scheduled from now, never from the missed time, so sweeps run at
            // most once per PeriodSeconds even after a long frame.
            _next = Time.time + PeriodSeconds;
            Sweep();
        }

        int Sweep()
        {
            // Without a known hub spot there is no route, so nothing is gathered or removed.
            if (!ArenaTestHooks.Known) return 0;
            // The route runs from the player's current position to the hub spot, so the band moves
            // with the player on every sweep.
            var at = transform.position;
            var spot = ArenaTestHooks.Spot;
            var mid = (at + spot) * 0.5f;
            // The gather circle sits on the route's midpoint and must hold the whole band around
            // the segment. Any point within _halfWidth of the segment lies within half its length
            // plus _halfWidth of the midpoint, and 1 m is added as margin. For example, 40 m to
            // the spot and a half-width of 5 gives 20+5+1 = 26 m. The segment test below trims the
            // circle back to the band.
            float radius = Vector3.Distance(at, spot) * 0.5f + _halfWidth + 1f;
            Features.Trolls.Farming.Infrastructure.TrollFarming.Gather(mid, radius, _found);
            // The duplicate guard lasts one sweep only. It is emptied here, so a view is counted
            // at most once per sweep.
            _gone.Clear();
            int cleared = 0;
            foreach (var c in _found)
            {
                if (c.G == null) continue;
                if (DistanceToSegment(c.G.transform.position, at, spot) > _halfWidth)
                    continue;
                var view = c.G.GetComponentInParent<ZNetView>();
                // A view that is no longer valid has no network record left to destroy, so it is
                // skipped.
                if (view == null || !view.IsValid()) continue;
                // Several candidates can share one view; destroying by view
                // keeps the count an honest count of things removed.
                if (!_gone.Add(view)) continue;
                // ZNetScene.Destroy removes the networked record only when this client owns it.
                // Without the claim, the object would vanish locally but stay in the world for
                // others.
                view.ClaimOwnership();
                ZNetScene.instance.Destroy(view.gameObject);
                cleared++;
            }
            if (cleared > 0)
            {
                Removed += cleared;
                ModLog.Info($"RouteClearWatch: {cleared} farm source(s) removed within {_halfWidth:F0} m of the way to the hub ({Removed} since armed)");
            }
            return cleared;
        }
    }
}
