using KydlCore.Common;
using SteveTheTroll.Features.Riding.Domain;
using UnityEngine;

namespace SteveTheTroll.Features.Riding.Infrastructure
{
    /// <summary>The left-right and back-forward half of the chair fit: once the
    /// seated pose has settled, the rider's hips are measured against the seat,
    /// cantle and pommel parts and a side and a forward/back correction are eased
    /// in until they settle; afterwards the rider's back is checked against the
    /// chair back and the centring runs again when it stays too far inside.</summary>
    internal sealed class HalterCentring
    {
        /// <summary>Seconds after seating before the centring starts.</summary>
        private const float CentreFrom = 0.3f;

        private const float CentreUntil = 2.5f;

        /// <summary>Depth of the rider's pelvis, used for the back-rest
        /// measurements.</summary>
        private const float HipsDepth = 0.17f;

        private readonly Transform _troll;
        private readonly Transform _rider;
        private readonly Transform _body;
        private readonly Transform _seatAnchor;
        private Transform _hips;
        /// <summary>
        /// This counts consecutive settled steps. Any unsettled step resets it to 0.
        /// </summary>
        private int _settled;
        private float _nextWatch;
        private int _insideInARow;
        /// <summary>
        /// -1 means no run has started. Step sets it on its first measuring call of a run.
        /// </summary>
        private float _runStart = -1f;

        internal HalterCentring(Transform troll, Transform rider, Transform body, Transform seatAnchor)
        {
            _troll = troll;
            _rider = rider;
            _body = body;
            _seatAnchor = seatAnchor;
        }

        /// <summary>The correction, re-fitted every write until the pose is centred.
        /// Two components that settle independently: how far the hips sit across the
        /// seat area's centreline, and where they stand against the back rest.</summary>
        internal float FixX { get; private set; }
        internal float FixZ { get; private set; }
        internal bool Done { get; private set; }

        /// <summary>How many times the centring has run again since this ride's first
        /// centring.</summary>
        internal int Recentres { get; private set; }

        /// <summary>The hips' offset across the seat's centreline, in cm; positive
        /// towards the troll's local +X.</summary>
        internal float SideCm()
        {
            if (!FindHips())
            {
                return 0f;
            }
            // Only the side offset is used here.
            Measure(out float ex, out float ez, out float into);
            return ex * 100f;
        }

        /// <summary>How far the rider's back sits inside the chair back, in cm.</summary>
        internal float IntoBackCm()
        {
            if (!FindHips())
            {
                return 0f;
            }
            Measure(out float ex, out float ez, out float into);
            return into * 100f;
        }

        /// <param name="since">Seconds since the rider was seated, negative when not
        /// seated.</param>
        internal void Step(float since)
        {
            // The centring waits until CentreFrom seconds after seating so the seated pose has
            // settled first.
            if (since < 0f || _rider == null || since < CentreFrom)
            {
                return;
            }
            if (Done)
            {
                Watch(since);
                return;
            }
            // Without hips, Done stays true and Watch returns early. This means the rider is never
            // centred again on this ride.
            if (!FindHips())
            {
                Done = true;
                ModLog.Warn("HalterVisual: no Hips bone on the rider - not centred on the chair");
                return;
            }
            if (_runStart < 0f)
            {
                _runStart = since;
            }

            Measure(out float ex, out float ez, out float into);
            float correctX = ChairFitRules.SideErrorFor(Recentres > 0, ex);
            _settled = ChairFitRules.Settled(correctX, ez) ? _settled + 1 : 0;
            // Each step removes 40% of the measured error. If the pose follows fully, 5 cm shrinks
            // to 3, then 1.8, then 1.08 cm.
            FixX -= correctX * 0.4f;
            FixZ -= ez * 0.4f;
            // The run ends after 5 settled steps in a row, or 2.2 s after it started. Any
            // remaining error is kept.
            if (_settled >= 5 || since - _runStart > 2.2f)
            {
                Done = true;
                // The first back-rest check comes 0.25 s after the centring ends.
                _nextWatch = since + ChairFitRules.WatchEverySeconds;
                string how = Recentres == 0
                    ? "centred on the chair"
                    : $"centred again (re-run {Recentres})";
                ModLog.Info($"HalterVisual: rider {how} after {since - _runStart:F1} s - correction side {FixX * 100f:F1} cm, back/forward {FixZ * 100f:F1} cm (left over {correctX * 100f:F1} / {ez * 100f:F1} cm, back {into * 100f:F1} cm inside the chair back, aim {1.5f:F1} cm in front of it)");
            }
        }

        /// <summary>Runs every 0.25 s after the judgment: reads the pose back and
        /// centres again once the rider's back has stayed too far inside the chair
        /// back for enough checks in a row.</summary>
        private void Watch(float since)
        {
            if (_hips == null || since < _nextWatch)
            {
                return;
            }
            _nextWatch = since + ChairFitRules.WatchEverySeconds;
            Measure(out float ex, out float ez, out float into);
            // Any check that is not too far inside resets the count.
            _insideInARow = ChairFitRules.TooFarInside(into) ? _insideInARow + 1 : 0;
            if (!ChairFitRules.NeedsRecentre(into, _insideInARow))
            {
                if (_insideInARow > 0)
                {
                    ModLog.Verbose($"HalterVisual: the rider's back is {into * 100f:F1} cm inside the chair back - check {_insideInARow} of 3 in a row before a new centring");
                }
                return;
            }
            // FixX and FixZ are kept, so the new run continues from the last correction. Only the
            // counters and the run start are reset.
            _insideInARow = 0;
            Recentres++;
            ModLog.Info($"HalterVisual: the rider's back is {into * 100f:F1} cm inside the chair back (limit 2 cm from its inside face, 3 checks in a row) - centring again, forward / back only (re-run {Recentres} this ride)");
            Done = false;
            _settled = 0;
            _runStart = -1f;
        }

        /// <summary>Re-finds the hips on whatever rider object the mount left behind.</summary>
        private bool FindHips()
        {
            // Unity's == treats a destroyed bone as null, so the hips are looked up again after
            // the rider object changes.
            if (_hips == null && _rider != null)
            {
                _hips = HalterVisual.FindDeep(_rider, "Hips");
            }
            return _hips != null;
        }

        /// <summary>One body part's centre in the troll's local space and its
        /// half-extent along the troll's forward axis, from the part's renderer
        /// bounds.</summary>
        private bool PartZ(string part, out float centreZ, out float halfDepth, out float centreX)
        {
            Transform t = _body.Find(part);
            Renderer r = t != null ? t.GetComponent<Renderer>() : null;
            // The out values are zeroed before the early return, which leaves 0 when the part or
            // its renderer is missing.
            centreZ = halfDepth = centreX = 0f;
            if (r == null)
            {
                return false;
            }
            // Renderer bounds are a world-space box. Only the centre is moved into the troll's
            // local space.
            Vector3 c = _troll.InverseTransformPoint(r.bounds.center);
            Vector3 e = r.bounds.extents;
            Vector3 f = _troll.forward;
            centreZ = c.z;
            centreX = c.x;
            // This is the box's half-size along the troll's forward axis. For example, facing
            // world +Z gives e.z, and facing 45° between X and Z gives 0.707 × (e.x + e.z).
            halfDepth = Mathf.Abs(f.x) * e.x + Mathf.Abs(f.y) * e.y + Mathf.Abs(f.z) * e.z;
            return true;
        }

        /// <summary>The hips against the seat in the troll's local space: the side
        /// offset from the seat's centre, the forward/back error and how far the
        /// back sits inside the chair back (both 0 without cantle and pommel).</summary>
        private void Measure(out float ex, out float ez, out float into)
        {
            Vector3 hips = _troll.InverseTransformPoint(_hips.position);
            // Without a seat anchor, seatX falls back to hips.x, so the side error is 0 unless a
            // Seat part exists.
            float seatX = _seatAnchor != null ? _troll.InverseTransformPoint(_seatAnchor.position).x : hips.x;
            if (PartZ("Seat", out _, out _, out float seatCentreX))
            {
                seatX = seatCentreX;
            }
            ex = hips.x - seatX;
            ez = 0f;
            into = 0f;
            // Both parts are required. Otherwise ez and into stay 0, and Step sees no forward/back
            // error.
            if (PartZ("Cantle", out float cantleZ, out float cantleDepth, out _)
                && PartZ("Pommel", out float pommelZ, out _, out _))
            {
                // The sign follows the direction from cantle to pommel, so a chair facing either
                // way along local Z works.
                float forward = pommelZ >= cantleZ ? 1f : -1f;
                // This is the hips' distance in front of the cantle's face, positive towards the
                // pommel. For example, cantle 0.10, depth 0.05, pommel 0.60 and hips 0.30 give
                // 0.30 − 0.15 = 0.15.
                float fromBack = forward * (hips.z - (cantleZ + forward * cantleDepth));
                into = ChairFitRules.IntoBack(fromBack, HipsDepth);
                // Multiplying by -forward turns the error back into the troll's local Z sign,
                // which Step then subtracts.
                ez = -forward * ChairFitRules.ForwardError(fromBack, HipsDepth);
            }
        }
    }
}
