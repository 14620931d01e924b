using System;
using UnityEngine;

namespace SteveTheTroll.Fit
{
    /// <summary>
    /// The slipper's geometry without any UnityEngine.Object. The toe's direction, flattened
    /// and squared with the shin, is the foot's facing; sockets are authored shoes-forward (+Z).
    /// </summary>
    public static class FitGeometry
    {
        public const float MaxFootTurnDeg = 75f;
        public const float JumpDeg = 45f;
        public const float ToeBlendWidth = 0.03f;
        const float MinSqr = 1e-4f;

        /// <summary>The component in the ground plane, else the fallback's, else world forward.</summary>
        public static Vector3 Flat(Vector3 dir, Vector3 fallback)
        {
            // Only the ground-plane part counts; a direction pointing almost straight up or down
            // has too little of it to normalize and falls through to the fallback.
            var d = new Vector3(dir.x, 0f, dir.z);
            if (d.sqrMagnitude >= MinSqr) return d.normalized;
            d = new Vector3(fallback.x, 0f, fallback.z);
            return d.sqrMagnitude >= MinSqr ? d.normalized : Vector3.forward;
        }

        /// <summary>Rotate about world up. Engine-free Quaternion.Euler(0, deg, 0).</summary>
        public static Vector3 RotateY(Vector3 v, float deg)
        {
            // Positive degrees turn +Z toward +X, matching Unity's left-handed yaw, so the result
            // agrees with YawDeg: RotateY(forward, 90) gives (1, 0, 0) and YawDeg of that is 90.
            float r = deg * Mathf.Deg2Rad, c = Mathf.Cos(r), s = Mathf.Sin(r);
            return new Vector3(v.x * c + v.z * s, v.y, -v.x * s + v.z * c);
        }

        /// <summary>A direction's horizontal angle - Quaternion.Euler(0, yaw, 0) * Vector3.forward == Flat(that yaw).</summary>
        public static float YawDeg(Vector3 dir) => Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;

        /// <summary>
        /// The foot's flat heading: the toe direction squared with the shin, flipped onto the
        /// facing's side, and its turn from the facing clamped to MaxFootTurnDeg.
        /// </summary>
        public static Vector3 FootForward(Vector3 toeDir, Vector3 shin, Vector3 playerForward)
        {
            var facing = Flat(playerForward, Vector3.forward);
            // A zero toe direction carries no heading, so the foot simply faces the player.
            if (toeDir.sqrMagnitude < 1e-10f) return facing;
            // Shin cross toe gives the foot's sideways axis; crossing that with up again yields a
            // flat heading that ignores how far the toe is pitched.
            var left = Vector3.Cross(shin, toeDir);
            var planted = left.sqrMagnitude > 1e-10f
                ? Flat(Vector3.Cross(left, Vector3.up), facing)
                : Flat(toeDir, facing);
            // The cross products can come out pointing backwards; flipping onto the facing's side
            // keeps a slipper from turning round.
            if (Vector3.Dot(planted, facing) < 0f) planted = -planted;
            float turn = Vector3.SignedAngle(facing, planted, Vector3.up);
            // A turn past the limit is replaced by the facing rotated exactly the limit, e.g. a
            // toe 100 degrees to the right becomes facing plus 75.
            if (Mathf.Abs(turn) > MaxFootTurnDeg) planted = RotateY(facing, Mathf.Sign(turn) * MaxFootTurnDeg);
            return planted;
        }

        /// <summary>
        /// The slipper's world position: forward/side along the ground plane, up straight up.
        /// </summary>
        public static Vector3 FootFramePosition(Vector3 footPos, Vector3 footForward, bool leftFoot,
                                                float forward, float side, float up, float lift)
        {
            var f = Flat(footForward, Vector3.forward);
            // Up cross forward is the foot's right in Unity's left-handed axes; the left foot
            // negates side, so a positive side always moves outward.
            var s = Vector3.Cross(Vector3.up, f);
            float sign = leftFoot ? -1f : 1f;
            var p = footPos + f * forward + s * (sign * side);
            // Height is taken from the foot alone, so a heading that is tilted or sloped never
            // raises or lowers the slipper.
            p.y = footPos.y + up + lift;
            return p;
        }

        /// <summary>
        /// The figure's final yaw: the foot's flat heading plus the per-prefab offset.
        /// </summary>
        public static float FigureYawDeg(Vector3 footForward, float yawDeg)
            => YawDeg(Flat(footForward, Vector3.forward)) + yawDeg;

        /// <summary>A vertex's position along the toe direction relative to the toe socket.</summary>
        public static float ToeAlong(Vector3 vertexWorld, Vector3 toePos, Vector3 footForward)
            => Vector3.Dot(vertexWorld - toePos, footForward);

        /// <summary>0 = pure foot, 1 = pure toe, blended over ToeBlendWidth either side of the toe.</summary>
        public static float ToeWeight(float along) => Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-ToeBlendWidth, ToeBlendWidth, along));

        /// <summary>Scale factor for a log: target length in metres over the mesh's own length.</summary>
        public static float LogScaleFactor(Vector3 meshSize, float lossyScale, float lengthRatio, float height)
        {
            // The longest axis counts as the log's length, whatever way the mesh was authored.
            float span = Mathf.Max(meshSize.x, Mathf.Max(meshSize.y, meshSize.z)) * lossyScale;
            // A mesh with no size keeps scale 1 instead of dividing by zero; e.g. span 0.5 m,
            // ratio 0.8, height 2 gives 3.2.
            return span > 1e-5f ? lengthRatio * height / span : 1f;
        }

        /// <summary>
        /// The log's hand offset in anchor-local coordinates, as a ratio of the height.
        /// </summary>
        public static Vector3 LogOffsetRatio(Vector3 offsetRatio, Vector3 extraOffset, float height)
            => offsetRatio + extraOffset / Mathf.Max(MinSqr, height);

        /// <summary>Angle between two frames' directions; 0 when there is no previous one.</summary>
        public static float FlipStep(Vector3 last, Vector3 now)
            => last == Vector3.zero ? 0f : Vector3.Angle(last, now);

        /// <summary>True when a step is larger than JumpDeg.</summary>
        public static bool IsJump(float stepDeg) => stepDeg > JumpDeg;

        /// <summary>
        /// A slipper's local x for ONE side: half the width plus half the gap.
        /// </summary>
        public static float PairOffset(float width, float gap) => width * 0.5f + gap * 0.5f;

        /// <summary>
        /// Insertion sort of the k nearest points into caller-owned buffers, ascending; dist
        /// ends as distances. Equal distances keep point order. Returns the filled count.
        /// </summary>
        public static int NearestK(Vector3 p, Vector3[] pts, int k, int[] idx, float[] dist)
        {
            int n = 0;
            if (pts == null || k <= 0) return 0;
            for (int i = 0; i < pts.Length; i++)
            {
                float d = (pts[i] - p).sqrMagnitude;

                int slot;
                // Once k entries are held, a point no closer than the current worst is skipped; an
                // equal distance is skipped too, which keeps earlier points ahead on ties.
                if (n == k && d >= dist[n - 1]) continue;
                if (n < k) slot = n++;          // fill phase: opens a slot at the end
                else slot = n - 1;              // full: shift from the worst, drop it

                // The strict > stops before an equal distance, so the new point lands after
                // earlier ties.
                while (slot > 0 && dist[slot - 1] > d)
                {
                    dist[slot] = dist[slot - 1];
                    idx[slot] = idx[slot - 1];
                    slot--;
                }
                dist[slot] = d;
                idx[slot] = i;
            }
            // Squared distances are compared during the sort; only the kept ones are rooted at the
            // end.
            for (int i = 0; i < n; i++) dist[i] = Mathf.Sqrt(dist[i]);
            return n;
        }

        /// <summary>
        /// Blends the influences of the <paramref name="count"/> nearest source vertices by inverse
        /// distance, keeps the strongest four bones and normalizes their weights. Returns the count.
        /// </summary>
        public static int BlendWeights(BoneWeight[] src, int[] idx, float[] dist, int count, int[] bones, float[] weights)
        {
            // Each neighbour adds at most four distinct bones, so count * 4 slots always fit.
            var ids = new int[count * 4];
            var sums = new float[count * 4];
            int used = 0;
            for (int i = 0; i < count; i++)
            {
                var bw = src[idx[i]];
                // The epsilon keeps a vertex lying exactly on a body vertex from dividing by zero;
                // at that point it simply dominates.
                float inv = 1f / (dist[i] + SkinBlendEps);
                used = AddWeight(ids, sums, used, bw.boneIndex0, bw.weight0 * inv);
                used = AddWeight(ids, sums, used, bw.boneIndex1, bw.weight1 * inv);
                used = AddWeight(ids, sums, used, bw.boneIndex2, bw.weight2 * inv);
                used = AddWeight(ids, sums, used, bw.boneIndex3, bw.weight3 * inv);
            }

            int n = 0;
            float total = 0f;
            for (int max = Mathf.Min(4, bones.Length); n < max; n++)
            {
                int best = -1;
                for (int j = 0; j < used; j++)
                    if (sums[j] > 0f && (best < 0 || sums[j] > sums[best])) best = j;
                if (best < 0) break;

                bones[n] = ids[best];
                weights[n] = sums[best];
                total += sums[best];
                sums[best] = 0f;
            }
            // The kept weights sum to 1; when none was positive, n is 0 and there is no division.
            for (int i = 0; i < n; i++) weights[i] /= total;
            return n;
        }

        static int AddWeight(int[] ids, float[] sums, int m, int bone, float w)
        {
            // Zero weights are dropped so unused bone slots, which carry index 0, don't invent
            // influence on bone 0.
            if (w <= 0f) return m;
            for (int i = 0; i < m; i++)
            {
                if (ids[i] == bone)
                {
                    sums[i] += w;
                    return m;
                }
            }
            ids[m] = bone;
            sums[m] = w;
            return m + 1;
        }

        /// <summary>The bone index carrying the largest weight.</summary>
        public static int StrongestBone(BoneWeight w)
        {
            int bone = w.boneIndex0;
            float best = w.weight0;
            // Strict > means weight0 wins ties, and later slots only on a larger weight.
            if (w.weight1 > best) { bone = w.boneIndex1; best = w.weight1; }
            if (w.weight2 > best) { bone = w.boneIndex2; best = w.weight2; }
            if (w.weight3 > best) bone = w.boneIndex3;
            return bone;
        }

        /// <summary>Forward a->b and up as the normal of a, b, c; false (and world axes) when degenerate.</summary>
        public static bool FrameAxes(Vector3 a, Vector3 b, Vector3 c, out Vector3 forward, out Vector3 up)
        {
            forward = b - a;
            up = Vector3.Cross(forward, c - a);
            // Collinear or coincident points give no usable frame; the world axes are still
            // written so callers have defined values.
            if (forward.sqrMagnitude < 1e-12f || up.sqrMagnitude < 1e-12f)
            {
                forward = Vector3.forward;
                up = Vector3.up;
                return false;
            }
            forward.Normalize();
            up.Normalize();
            return true;
        }

        /// <summary>The skin frame, unless it strays more than maxDegrees from the foot frame.</summary>
        public static Quaternion SafeFrame(Quaternion skinFrame, Quaternion footFrame, float maxDegrees, out bool usedFoot)
        {
            // Quaternion.Angle is the whole rotation difference between the frames, including
            // twist.
            usedFoot = Quaternion.Angle(skinFrame, footFrame) > maxDegrees;
            return usedFoot ? footFrame : skinFrame;
        }

        /// <summary>Rebind once tilted long enough while grounded, still and not settling.</summary>
        public static bool ShouldRebind(float tiltedSeconds, float afterSeconds, bool grounded, float speed, float stillSpeed, bool settling)
        {
            // Settling or being airborne blocks a rebind however long the tilt has lasted.
            if (settling || !grounded) return false;
            if (tiltedSeconds < afterSeconds) return false;
            return speed <= stillSpeed;
        }

        /// <summary>The socket's forward in the plane of <paramref name="up"/>, with fallbacks when it lies along up.</summary>
        public static Vector3 UprightForward(Vector3 socketForward, Vector3 up, Vector3 fallback)
        {
            up.Normalize();
            var f = Vector3.ProjectOnPlane(socketForward, up);
            // When the socket points along up its projection vanishes, so the fallback, then world
            // forward, then world right are tried; up can't lie along both forward and right.
            if (f.sqrMagnitude < 1e-6f) f = Vector3.ProjectOnPlane(fallback, up);
            if (f.sqrMagnitude < 1e-6f) f = Vector3.ProjectOnPlane(Vector3.forward, up);
            if (f.sqrMagnitude < 1e-6f) f = Vector3.ProjectOnPlane(Vector3.right, up);
            return f.normalized;
        }

        /// <summary>Turns <paramref name="prev"/> toward <paramref name="target"/> about up by at most maxDegrees.</summary>
        public static Vector3 StepHeading(Vector3 prev, Vector3 target, float maxDegrees, Vector3 up)
        {
            // With no previous heading the target is taken at once.
            if (prev.sqrMagnitude < 1e-6f) return target;
            float turn = Vector3.SignedAngle(prev, target, up);
            if (Mathf.Abs(turn) <= maxDegrees) return target;
            float r = Mathf.Sign(turn) * maxDegrees * Mathf.Deg2Rad, c = Mathf.Cos(r), s = Mathf.Sin(r);
            var axis = up.normalized;
            // Rodrigues' rotation of prev about up by exactly the limit, so the heading moves by
            // at most maxDegrees each call.
            return prev * c + Vector3.Cross(axis, prev) * s + axis * (Vector3.Dot(axis, prev) * (1f - c));
        }

        /// <summary>The socket's up, leaning at most maxDegrees away from the player's up.</summary>
        public static Vector3 LeanUp(Vector3 playerUp, Vector3 socketUp, float maxDegrees)
        {
            playerUp.Normalize();
            if (socketUp.sqrMagnitude < 1e-6f) return playerUp;
            socketUp.Normalize();
            // The clamp keeps rounding error just past ±1 from making Acos return NaN.
            if (Mathf.Acos(Mathf.Clamp(Vector3.Dot(playerUp, socketUp), -1f, 1f)) * Mathf.Rad2Deg <= maxDegrees) return socketUp;

            var axis = Vector3.Cross(playerUp, socketUp);
            // Opposite ups give no rotation axis, so the player's up is returned instead of a
            // guessed lean.
            if (axis.sqrMagnitude < 1e-8f) return playerUp;
            axis.Normalize();
            float r = maxDegrees * Mathf.Deg2Rad, c = Mathf.Cos(r), s = Mathf.Sin(r);
            // Rotates the player's up toward the socket's up by exactly maxDegrees.
            return (playerUp * c + Vector3.Cross(axis, playerUp) * s + axis * (Vector3.Dot(axis, playerUp) * (1f - c))).normalized;
        }

        /// <summary>True when the two points are at most maxMeters apart.</summary>
        public static bool WithinMeters(Vector3 a, Vector3 b, float maxMeters)
            => (a - b).sqrMagnitude <= maxMeters * maxMeters;

        /// <summary>
        /// Added to every neighbour distance in BlendWeights, so a weight stays finite at distance
        /// 0.
        /// </summary>
        public const float SkinBlendEps = 0.002f;

        /// <summary>Corner <paramref name="i"/> (0-7) of the box.</summary>
        public static Vector3 BoxCorner(Bounds b, int i) => b.center + Vector3.Scale(b.extents,
            new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
    }
}
