/*
 * Watches a ridden troll once per tick and reports when it drifts sideways while its rider asks
 * for no movement. Each tick tracks when movement was last expected. After RideStill.SettleSeconds
 * of quiet, it records a settled place and measures horizontal distance from it, keeping the
 * largest drift in centimetres. RideStill.Judge turns these into a verdict. Verdict changes are
 * logged as state transitions, and the first Drifting verdict after each quiet spell also writes a
 * warning and a FlightRecorder dump. Reset clears the drift maximum and the settle and dump flags,
 * but not _started, _expectedAt or Last.
 */
using KydlCore.Common;
using KydlCore.Features.Diagnostics.Contracts;
using UnityEngine;
using SteveTheTroll.Features.Riding.Domain;

namespace SteveTheTroll.Features.Riding.Infrastructure
{
    /// <summary>
    /// Watches a ridden troll and reports the moment it moves with nobody pushing it -
    /// see RideStill.Judge for what counts.
    /// </summary>
    internal sealed class RideStillWatch
    {
        /// <summary>
        /// Only meaningful while _hasSettled is true; it is taken on the first quiet tick after the
        /// settle time.
        /// </summary>
        private Vector3 _settledAt;
        private float _expectedAt;
        private bool _started;
        private bool _hasSettled;
        private bool _dumped;

        internal float DriftCm { get; private set; }
        internal float SpeedXZCm { get; private set; }
        internal StillVerdict Last { get; private set; }

        /// <summary>Starts a watch with a clean slate. Returns the drift maximum after it - zero.</summary>
        internal float Reset()
        {
            DriftCm = 0.0f;
            _hasSettled = false;
            _dumped = false;
            return DriftCm;
        }

        internal StillVerdict Tick(Character troll, bool movementExpected, float now)
        {
            Vector3 pos = troll.transform.position;
            Vector3 vel = troll.GetVelocity();
            SpeedXZCm = new Vector2(vel.x, vel.z).magnitude * 100.0f;

            // The first tick counts as movement, so the settled place is only taken
            // after a full settle time.
            if (!_started) { _started = true; movementExpected = true; }
            if (movementExpected)
            {
                // Every expected-movement tick restarts the settle clock and drops the settled
                // place, so a new one is taken after the next full quiet spell.
                _expectedAt = now;
                _hasSettled = false;
                _dumped = false;
            }
            float horizontal = 0.0f;
            if (!movementExpected && now - _expectedAt >= RideStill.SettleSeconds)
            {
                if (!_hasSettled) { _settledAt = pos; _hasSettled = true; }
                // Metres on the XZ plane only, so falling or climbing adds no drift; DriftCm keeps
                // the maximum in centimetres, e.g. 0.37 m gives 37.
                horizontal = new Vector2(pos.x - _settledAt.x, pos.z - _settledAt.z).magnitude;
                DriftCm = Mathf.Max(DriftCm, horizontal * 100.0f);
            }

            // Horizontal stays zero until the troll has settled, so Judge sees no drift during the
            // settle time.
            StillVerdict verdict = RideStill.Judge(movementExpected, now - _expectedAt, horizontal);
            if (verdict != Last)
            {
                ModLog.State("RideStillWatch " + troll.name, Last.ToString(), verdict.ToString(), "drift " + horizontal.ToString("F2") + " m from the settled place (limit " + 0.5f.ToString("F1") + " m), flat speed " + SpeedXZCm.ToString("F0") + " cm/s, " + (now - _expectedAt).ToString("F1") + " s since movement was last expected");
                Last = verdict;
            }
            // _dumped is cleared only by expected movement or Reset, so one continuous drift warns
            // and dumps once.
            if (verdict == StillVerdict.Drifting && !_dumped)
            {
                // once per drift.
                _dumped = true;
                string line = "RideStillWatch: the ridden " + troll.name + " moved " + horizontal.ToString("F2") + " m from " + _settledAt.ToString("F1") + " to " + pos.ToString("F1") + " while its rider asked for nothing (limit " + 0.5f.ToString("F1") + " m, flat speed " + SpeedXZCm.ToString("F0") + " cm/s, move dir " + troll.GetMoveDir().ToString("F2") + ") - something other than the saddle moves it";
                ModLog.Warn(line);
                FlightRecorder.Dump(line);
            }
            return verdict;
        }
    }
}
