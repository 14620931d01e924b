using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using KydlCore.Common;
using SteveTheTroll.Configuration;
using SteveTheTroll.Features.Riding.Domain;
using SteveTheTroll.Integrations.Unity;
using UnityEngine;

namespace SteveTheTroll.Features.Riding.Infrastructure
{
    /// <summary>
    /// The halter and the seat on a troll's body.
    ///
    /// The HalterParts prefab from the bundle holds two parts. BodyParts goes
    /// under the troll's Spine1 bone and holds the seat pieces and the
    /// STT_RideSeat anchor where the rider sits. HeadParts goes under the Head
    /// bone and holds the STT_LeashL / STT_LeashR points where the reins
    /// start. Each part can be moved in metres along the troll's axes through
    /// the settings.
    /// </summary>
    [DefaultExecutionOrder(-1000)]
    internal sealed class HalterVisual : MonoBehaviour
    {
        /// <summary>
        /// Set only by Attach. LateUpdate does nothing while it is null, so a component added any
        /// other way stays idle.
        /// </summary>
        Character troll;
        Transform rider, body, head;

        /// <summary>
        /// Index 0 is the left side and 1 the right in every per-side array. The side sign is -1
        /// for 0 and +1 for 1.
        /// </summary>
        Transform[] leashFrom = new Transform[2], leashTo = new Transform[2];
        LineRenderer[] lines = new LineRenderer[2];
        /// <summary>
        /// Worst hand-to-target distance of the last HandsOnReins pass, in centimetres. It stays 0
        /// until the hands are first posed.
        /// </summary>
        float handErrorCm;
        /// <summary>
        /// Local positions of BodyParts and HeadParts as they came from the prefab. Apply adds the
        /// setting offsets to these each frame, so offsets never pile up.
        /// </summary>
        Vector3 bodyBase, headBase;

        internal float HandErrorCm => this.handErrorCm;
        Transform seatAnchor; // STT_RideSeat on BodyParts: where the rider's pelvis sits, on the chair
        internal Transform SeatAnchor => this.seatAnchor;
        Transform seatPoint; // STT_RideSeatPoint under the troll's root: where the rider is placed
        internal Transform SeatPoint => this.seatPoint;
        Vector3 seatSmooth;
        Vector3 lastPos;
        bool hasLastPos;
        float exactUntil;
        /// <summary>
        /// World distance in metres between the smoothed seat and the seat anchor, i.e. how far the
        /// easing lags behind.
        /// </summary>
        float anchorGap;
        internal float LeanDeg => this.leanDeg;
        internal float AnchorGap => this.anchorGap;
        /// <summary>
        /// True for 0.5 s after the last frame in which the troll was attacking or staggering.
        /// </summary>
        internal bool FollowsExactly => Time.time < this.exactUntil;

        /// <summary>
        /// Chair rotation relative to the troll that counts as no lean. It is taken from the first
        /// Apply, so the pose at attach time reads as upright.
        /// </summary>
        Quaternion restRot = Quaternion.identity;
        bool hasRest;
        float tiltWeight;
        float leanDeg;
        float topOffset;

        internal float TopOffset => this.topOffset;
        // Original scales of the seat pieces that SeatWidth widens
        private readonly Dictionary<Transform, Vector3> seatScale = new Dictionary<Transform, Vector3>();

        /// <summary>
        /// Negative until the first Apply stamps it.
        /// </summary>
        float mountedAt = -1f;

        HalterCentring centring;
        internal Vector2 CentreFix => new Vector2(this.centring.FixX, this.centring.FixZ);
        internal bool Centred => this.centring.Done;
        internal int Recentres => this.centring.Recentres;

        // --- attaching ---

        internal static HalterVisual Attach(Character troll, Player rider)
        {
            // Returns null with nothing attached when the asset, a bone or a part is missing, so
            // callers must handle null.
            GameObject res = BundleAssets.Load<GameObject>("HalterParts");
            if (res == null) return null;
            Transform boneSpine = FindDeep(troll.transform, "Spine1");
            Transform boneHead = FindDeep(troll.transform, "Head");
            if (boneSpine == null || boneHead == null)
            {
                ModLog.Error($"HalterVisual: troll bones not found (Spine1 {boneSpine != null}, Head {boneHead != null})");
                return null;
            }
            // The instance only carries the parts: both are moved onto the bones and the empty
            // root is destroyed.
            GameObject folder = UnityEngine.Object.Instantiate(res);
            Transform bodyT = folder.transform.Find("BodyParts");
            Transform headT = folder.transform.Find("HeadParts");
            if (bodyT == null || headT == null)
            {
                ModLog.Error("HalterVisual: HalterParts has no BodyParts / HeadParts");
                UnityEngine.Object.Destroy(folder);
                return null;
            }
            FixShaders(bodyT);
            FixShaders(headT);
            // With worldPositionStays false the prefab's local offsets are kept, so the parts sit
            // relative to the bone as authored.
            bodyT.SetParent(boneSpine, false);
            headT.SetParent(boneHead, false);
            UnityEngine.Object.Destroy(folder);
            HalterVisual v = troll.gameObject.AddComponent<HalterVisual>();
            v.troll = troll;
            // Height of the troll's top point above its root, taken once at attach time.
            v.topOffset = troll.GetTopPoint().y - troll.transform.position.y;
            v.rider = rider != null ? rider.transform : null;
            v.body = bodyT;
            v.head = headT;
            v.bodyBase = bodyT.localPosition;
            v.headBase = headT.localPosition;
            v.seatAnchor = bodyT.Find("STT_RideSeat");
            if (v.seatAnchor == null)
            {
                // With this fallback the rider sits at the BodyParts origin instead of having no
                // seat.
                v.seatAnchor = bodyT;
                ModLog.Warn("HalterVisual: STT_RideSeat missing in BodyParts - the seat is at the bone");
            }
            v.centring = new HalterCentring(troll.transform, v.rider, bodyT, v.seatAnchor);
            // The seat is a point on the troll: a child of its root in troll
            // space, eased towards the seat anchor every frame
            v.seatPoint = new GameObject("STT_RideSeatPoint").transform;
            v.seatPoint.SetParent(troll.transform, false);
            // Starts the smoothed seat at the anchor, so the first frame does not ease in from the
            // troll's root.
            v.seatSmooth = troll.transform.InverseTransformPoint(v.seatAnchor.position);

            // Reins on each side: from the halter's leash point to the rider's hand
            string[] handNames = { "LeftHand", "RightHand" };
            string[] leashNames = { "STT_LeashL", "STT_LeashR" };
            for (int k = 0; k < 2; k++)
            {
                v.leashFrom[k] = headT.Find(leashNames[k]);
                v.leashTo[k] = rider != null ? FindDeep(rider.transform, handNames[k]) : null;
                v.lines[k] = v.leashFrom[k] != null ? v.leashFrom[k].GetComponent<LineRenderer>() : null;
                // A side missing its anchor, line or hand is only logged. Apply skips that side,
                // and HandsOnReins needs only the hand.
                if (v.lines[k] == null || v.leashTo[k] == null)
                    ModLog.Warn($"HalterVisual: leash {k} not complete (anchor {v.leashFrom[k] != null}, line {v.lines[k] != null}, hand {v.leashTo[k] != null})");
                else
                {
                    v.lines[k].useWorldSpace = true;
                    // 28 samples spread over the four curve segments of a rein, seven per segment.
                    v.lines[k].positionCount = 28;
                }
            }
            // Places the parts and the seat now, so the first rendered frame already shows them at
            // their offsets.
            v.Apply();
            if (rider != null)
            {
                // Log the rider's animator parameters about attaching and riding
                var anim = rider.GetComponentInChildren<Animator>();
                if (anim != null)
                {
                    StringBuilder sb = new StringBuilder();
                    foreach (AnimatorControllerParameter par in anim.parameters)
                        if (par.name.IndexOf("attach", StringComparison.OrdinalIgnoreCase) >= 0
                            || par.name.IndexOf("ride", StringComparison.OrdinalIgnoreCase) >= 0
                            || par.name.IndexOf("lox", StringComparison.OrdinalIgnoreCase) >= 0
                            || par.name.IndexOf("saddle", StringComparison.OrdinalIgnoreCase) >= 0)
                            sb.Append(par.name).Append(" (").Append(par.type).Append(") ");
                    ModLog.Info($"HalterVisual: rider animator parameters about attaching: {sb}; IK pass on layers: {anim.layerCount}");
                }
            }
            ModLog.Info($"HalterVisual: halter on {troll.name} (parts {bodyT.childCount} + {headT.childCount}, leash hands {v.leashTo[0] != null && v.leashTo[1] != null})");
            return v;
        }

        void LateUpdate()
        {
            if (this.troll == null) return;
            // Apply runs first so the seat point is current before the rider is moved onto it.
            Apply();
            Player local = Player.m_localPlayer;
            // While riding, the local rider is placed on the seat point every
            // frame, and the hands are pulled onto the reins afterwards
            if (local != null && local.IsAttached() && RideSession.IsRidden(this.troll))
            {
                // The rider's position is overwritten every frame, so any other movement of the
                // attached player is undone here.
                local.transform.SetPositionAndRotation(this.seatPoint.position, this.seatPoint.rotation);
                // Seconds since the first Apply stamped mountedAt, or -1 if it has not been
                // stamped yet.
                this.centring.Step(this.mountedAt < 0f ? -1f : Time.time - this.mountedAt);
                // Arms are posed after the rider is placed, because the hand targets are relative
                // to the moved seat point.
                if (ModSettings.RideHandsOn.Value) HandsOnReins();
            }
            if (ModLog.IsDue("HalterVisual.status", 10))
                ModLog.Every("HalterVisual.status", 10, $"HalterVisual: halter on {this.troll.name}, seat offset {ModSettings.RideSeatX.Value:F2}/{ModSettings.RideSeatY.Value:F2}/{ModSettings.RideSeatZ.Value:F2} m, seat off the bone {this.anchorGap * 100f:F1} cm, follows exactly {this.FollowsExactly}, glued to the chair {ModSettings.RideSeatGlue.Value}, rider lean {this.leanDeg:F1} deg (weight {this.tiltWeight:F2}, share {ModSettings.RideSeatTilt.Value:F2}), leash sag {ModSettings.RideLeashSag.Value:F2} of its length");
        }

        internal float HipsSideCm()
        {
            return this.centring.SideCm();
        }

        internal float HipsIntoBackCm()
        {
            return this.centring.IntoBackCm();
        }

        // --- placement ---

        void Apply()
        {
            // Offsets are given in metres along the troll's right, up and forward, then turned
            // into the bone's local space, so they keep their direction however the bone turns.
            body.localPosition = bodyBase + body.parent.InverseTransformVector(
                World(ModSettings.RideBodyX.Value, ModSettings.RideBodyY.Value, ModSettings.RideBodyZ.Value));
            head.localPosition = headBase + head.parent.InverseTransformVector(
                World(ModSettings.RideHeadX.Value, ModSettings.RideHeadY.Value, ModSettings.RideHeadZ.Value));

            // The seat follows the anchor in troll space at a rate that
            // depends on the troll's ground speed (see SeatFollow)
            Vector3 want = troll.transform.InverseTransformPoint(this.seatAnchor.position);
            Vector3 trollPos = troll.transform.position;
            float dt = Time.deltaTime;
            // Horizontal speed in m/s from the root's change since the last frame. Vertical motion
            // is ignored and the first frame counts as 0. Example: 0.05 m in x over 0.02 s gives
            // 2.5 m/s.
            float speed = this.hasLastPos && dt > 0f
                ? new Vector2(trollPos.x - this.lastPos.x, trollPos.z - this.lastPos.z).magnitude / dt
                : 0f;
            this.lastPos = trollPos;
            this.hasLastPos = true;
            // During an attack or a stagger, and for 0.5 s after, the seat
            // follows the anchor exactly
            if (troll.InAttack() || troll.IsStaggering()) this.exactUntil = Time.time + 0.5f;
            bool glue = ModSettings.RideSeatGlue.Value;
            bool welded = Time.time < this.exactUntil;
            bool exact = glue || welded;
            // Only the first Apply stamps the mount time.
            if (this.mountedAt < 0f) this.mountedAt = Time.time;

            // Lerp takes a share of the gap and MoveTowards then caps the step, so the seat moves
            // at most MaxStep in one frame.
            this.seatSmooth = Vector3.MoveTowards(this.seatSmooth,
                Vector3.Lerp(this.seatSmooth, want,
                    SeatFollow.Share(speed, dt, exact)),
                SeatFollow.MaxStep(speed, dt, exact));
            this.anchorGap = Vector3.Distance(troll.transform.TransformPoint(this.seatSmooth), this.seatAnchor.position);
            // The settings' offset and the centring fix on top of the smoothed seat
            this.seatPoint.localPosition = this.seatSmooth
                + new Vector3(ModSettings.RideSeatX.Value + this.centring.FixX, ModSettings.RideSeatY.Value, ModSettings.RideSeatZ.Value + this.centring.FixZ);
            // The chair's lean relative to the troll, measured against a rest
            // rotation that is adopted at once the first time and then blended
            // towards the current one; a share of the lean goes to the rider
            Quaternion rel = Quaternion.Inverse(troll.transform.rotation) * this.seatAnchor.rotation;
            // The first sample becomes the rest pose, so no lean appears at mount.
            if (!this.hasRest) { this.restRot = rel; this.hasRest = true; }
            float restShare = glue
                ? SeatTilt.GluedRestShare(Time.time - this.mountedAt, welded, dt)
                : SeatTilt.RestShare(exact, dt);
            this.restRot = Quaternion.Slerp(this.restRot, rel, restShare);
            this.tiltWeight = SeatTilt.Weight(this.tiltWeight, exact, dt);
            // The lean is the chair's turn away from its rest pose, scaled by the applied weight.
            // At weight 0 the rider stays upright.
            Quaternion lean = Quaternion.Slerp(Quaternion.identity,
                rel * Quaternion.Inverse(this.restRot), SeatTilt.Applied(this.tiltWeight, ModSettings.RideSeatTilt.Value));
            this.leanDeg = Quaternion.Angle(Quaternion.identity, lean);
            // Torso setting on the troll's own axes: pitch forward, yaw apart, roll sideways
            this.seatPoint.localRotation = lean * Quaternion.Euler(
                ModSettings.RideRiderPitch.Value,
                ModSettings.RideRiderYaw.Value,
                -ModSettings.RideRiderRoll.Value);

            SeatWidth();

            // Each rein runs from the leash point over three points above the
            // head to the rider's hand as a Catmull-Rom curve; the last
            // segment sags downwards by a share of its length
            for (int k = 0; k < 2; k++)
            {
                LineRenderer li = this.lines[k];
                if (li == null || this.leashFrom[k] == null || this.leashTo[k] == null) continue;
                Vector3 a = this.leashFrom[k].position;
                Vector3 b = this.leashTo[k].position;
                float side = k == 0 ? -1f : 1f;
                // Reins spread sideways by the widen setting
                float rw = ModSettings.RideReinWiden.Value;
                _way[0] = a;
                // The control points are in Head bone space, so they follow the head's rotation
                // and scale. The widen setting moves them only sideways, mirrored per side.
                _way[1] = head.TransformPoint(new Vector3(side * 1.25f * rw, 6.25f, 1.25f));
                _way[2] = head.TransformPoint(new Vector3(side * 1.05f * rw, 6.6f, 0.55f));
                _way[3] = head.TransformPoint(new Vector3(side * 0.7f * rw, 6.85f, 0.28f));
                _way[4] = b;
                int last = this._way.Length - 1;
                // Sag is a share of the straight distance from the last control point to the hand.
                // Example: share 0.2 over 0.5 m gives 0.1 m in the middle.
                float sag = ModSettings.RideLeashSag.Value * (b - this._way[last - 1]).magnitude;
                for (int s = 0; s < li.positionCount; s++)
                {
                    // Maps sample s onto the curve from 0 to 4. Example: s 27 of 28 gives f 4,
                    // which is clamped to segment 3 with t 1, so the last sample lands on the
                    // hand.
                    float f = (float)s / (li.positionCount - 1) * last;
                    int i = Mathf.Min(last - 1, (int)f);
                    float t = f - i;
                    // The end segments repeat the first or last point as the outer control point,
                    // so the curve still passes through every way point.
                    Vector3 p = CatmullRom(this._way[Mathf.Max(i - 1, 0)], this._way[i],
                        this._way[i + 1], this._way[Mathf.Min(i + 2, last)], t);
                    // The sag is zero at both ends of the last segment
                    if (i == last - 1) p += Vector3.down * (sag * 4f * t * (1f - t));
                    li.SetPosition(s, p);
                }
                li.widthMultiplier = ModSettings.RideLeashWidth.Value;
            }
        }

        /// <summary>
        /// Widens the seat pieces sideways by the seat width setting, from
        /// their original scales cached on the first call.
        /// </summary>
        void SeatWidth()
        {
            // The cache is filled once. After that each piece is reset from its cached scale, so
            // scale changes made elsewhere are overwritten.
            if (this.seatScale.Count == 0)
            {
                foreach (string piece in new[] { "Seat", "SeatPad", "Cantle", "Pommel" })
                {
                    Transform t = body.Find(piece);
                    if (t != null) this.seatScale[t] = t.localScale;
                }
                // With no named pieces the body root is recorded, so the cache is not empty and
                // the search is not repeated. The loop below leaves the body's own scale alone.
                if (this.seatScale.Count == 0) this.seatScale[body] = body.localScale;
            }
            float width = ModSettings.RideSeatWidth.Value;
            foreach (KeyValuePair<Transform, Vector3> entry in this.seatScale)
                if (entry.Key != null && entry.Key != body)
                    entry.Key.localScale = new Vector3(entry.Value.x * width, entry.Value.y, entry.Value.z);
        }

        /// <summary>
        /// Put the hands on the reins: each hand's target is a point on the
        /// seat from the hand settings. The upper arm is turned so that the
        /// elbow lands where the law of cosines puts it (keeping each bone's
        /// length, the elbow bent down and back from the seat), then the
        /// forearm aims the hand at the target. The worst remaining miss is
        /// kept in centimetres.
        /// </summary>
        void HandsOnReins()
        {
            float worst = 0f;
            for (int k = 0; k < 2; k++)
            {
                Transform t = this.leashTo[k]; // the hand
                // Expects the hand's parent to be the forearm bone and its parent the upper arm. A
                // side without that chain is skipped.
                Transform elbow = t != null ? t.parent : null;
                Transform shoulder = elbow != null ? elbow.parent : null;
                if (shoulder == null) continue;
                float side = k == 0 ? -1f : 1f;
                Vector3 target = this.seatPoint.TransformPoint(new Vector3(
                    side * ModSettings.RideHandX.Value,
                    ModSettings.RideHandY.Value,
                    ModSettings.RideHandZ.Value));

                // Two-bone reach with the rider's own lengths, the elbow
                // bent down along the spine
                float la = Vector3.Distance(shoulder.position, elbow.position);
                float lb = Vector3.Distance(elbow.position, t.position);
                Vector3 fromShoulder = target - shoulder.position;
                // Clamps the reach into the range a triangle of la and lb can form, with small
                // margins against a fully straight or folded arm. A target out of reach leaves a
                // miss that shows in HandErrorCm.
                float dist = Mathf.Clamp(fromShoulder.magnitude, Mathf.Abs(la - lb) + 0.01f, la + lb - 0.005f);
                // Uses the seat's forward when the target sits on the shoulder, so a zero vector
                // is not normalised.
                Vector3 dir = fromShoulder.sqrMagnitude > 0.000001f ? fromShoulder.normalized : this.seatPoint.forward;
                // By the law of cosines, p is how far along the reach line the elbow's foot lies
                // and h is the elbow's distance off that line. Example: la 0.3, lb 0.3, dist 0.4
                // gives p 0.2 and h about 0.224.
                float p = (dist * dist + la * la - lb * lb) / (2f * dist);
                float h = Mathf.Sqrt(Mathf.Max(0f, la * la - p * p));
                Vector3 bendDir = this.seatPoint.TransformDirection(new Vector3(side * 0.5f, -0.8f, -0.2f)).normalized;
                bendDir = Vector3.ProjectOnPlane(bendDir, dir).normalized;
                Vector3 newElbow = shoulder.position + dir * p + bendDir * h;

                // Upper arm first, then the forearm reaches the target from
                // its new position
                shoulder.rotation = Quaternion.FromToRotation(elbow.position - shoulder.position, newElbow - shoulder.position) * shoulder.rotation;
                elbow.rotation = Quaternion.FromToRotation(t.position - elbow.position, target - elbow.position) * elbow.rotation;
                worst = Mathf.Max(worst, Vector3.Distance(t.position, target));
            }
            this.handErrorCm = worst * 100f;
        }

        /// <summary>
        /// The troll's axes are unit vectors, so x, y and z stay in world metres whatever the
        /// troll's scale.
        /// </summary>
        Vector3 World(float x, float y, float z)
        {
            Transform t = troll.transform;
            return t.right * x + t.up * y + t.forward * z;
        }

        /// <summary>
        /// Uniform Catmull-Rom segment: it passes through p1 at t 0 and p2 at t 1.
        /// </summary>
        static Vector3 CatmullRom(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
        {
            float t2 = t * t, t3 = t2 * t;
            return 0.5f * (2f * p1 + (-p0 + p2) * t
                + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2
                + (-p0 + 3f * p1 - 3f * p2 + p3) * t3);
        }

        // --- removing ---

        internal void Remove()
        {
            // The parts hang under the troll's bones, not under this component, so they are
            // destroyed separately.
            if (this.body != null) UnityEngine.Object.Destroy(this.body.gameObject);
            if (this.head != null) UnityEngine.Object.Destroy(this.head.gameObject);
            UnityEngine.Object.Destroy(this);
        }

        static void FixShaders(Transform root)
        {
            int missing = 0;
            // Includes inactive children. Each empty slot or unsupported shader counts once, and
            // only the first three are logged by name.
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
                foreach (Material m in r.sharedMaterials)
                    if (m == null || m.shader == null || !m.shader.isSupported)
                    {
                        missing++;
                        if (missing <= 3) ModLog.Warn($"HalterVisual: renderer {r.name} has {(m == null ? "no material" : $"material {m.name} with an unsupported shader")} - it will show pink");
                    }
            ModLog.Info($"HalterVisual: {(missing == 0 ? "all materials ok" : $"{missing} material slot(s) will show pink")} on {root.name}");
        }

        internal static Transform FindDeep(Transform root, string name)
        {
            // Searches the root itself and inactive children. With duplicate names the first one
            // found wins.
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                if (t.name == name) return t;
            return null;
        }

        private readonly Vector3[] _way = new Vector3[5];
    }
}
