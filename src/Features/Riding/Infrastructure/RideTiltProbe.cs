using KydlCore.Common;
using UnityEngine;
using SteveTheTroll.Features.Riding.Domain;

namespace SteveTheTroll.Features.Riding.Infrastructure
{
    /// <summary>
    /// How far the rider and the bone it is held at (the anchor) part, as rotation
    /// relative to the troll rather than as whole rotations - the ride turns with the
    /// troll, and that has to show as no gap. Only the maxima, overall and inside
    /// attacks, are kept.
    /// </summary>
    internal sealed class RideTiltProbe
    {
        private bool _hasRef;
        private Quaternion _riderRef = Quaternion.identity;
        private Quaternion _anchorRef = Quaternion.identity;
        private bool _wasAttacking;
        private float _attackStart;

        internal float GapDegMax { get; private set; }
        internal float AnchorTiltDegMax { get; private set; }
        internal float GapDegAllMax { get; private set; }
        internal float RiderTiltDegMax { get; private set; }

        /// <summary>Starts a probe with a clean slate. Returns the gap maximum an empty
        /// probe has - zero.</summary>
        internal float Reset()
        {
            GapDegMax = 0.0f;
            GapDegAllMax = 0.0f;
            AnchorTiltDegMax = 0.0f;
            RiderTiltDegMax = 0.0f;
            _hasRef = false;
            _wasAttacking = false;
            return GapDegMax;
        }

        internal void Frame(Transform troll, Transform rider, Transform anchor, bool attacking, float now)
        {
            // Both rotations are put in the troll's frame, so the troll turning 90° changes
            // neither r nor a.
            Quaternion inTroll = Quaternion.Inverse(troll.rotation);
            Quaternion r = inTroll * rider.rotation;
            Quaternion a = inTroll * anchor.rotation;
            // The first frame after Reset is the reference pose; every tilt is measured from it.
            if (!_hasRef) { _hasRef = true; _riderRef = r; _anchorRef = a; }
            // Rising edge only: the attack start is taken once per attack.
            if (attacking && !_wasAttacking) { _attackStart = now; }
            _wasAttacking = attacking;

            Quaternion riderTilt = r * Quaternion.Inverse(_riderRef);
            Quaternion anchorTilt = a * Quaternion.Inverse(_anchorRef);
            // Zero when the rider turns exactly with the anchor. Quaternion.Angle gives 0..180
            // degrees. This maximum counts frames outside attacks too.
            GapDegAllMax = Mathf.Max(GapDegAllMax, Quaternion.Angle(riderTilt, anchorTilt));
            if (!attacking) { return; }
            AnchorTiltDegMax = Mathf.Max(AnchorTiltDegMax, Quaternion.Angle(Quaternion.identity, anchorTilt));
            RiderTiltDegMax = Mathf.Max(RiderTiltDegMax, Quaternion.Angle(Quaternion.identity, riderTilt));
            // only the later part of an attack counts for the gap.
            if (now - _attackStart >= 0.3f) { GapDegMax = Mathf.Max(GapDegMax, Quaternion.Angle(riderTilt, anchorTilt)); }
        }
    }
}
