using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SteveTheTroll.Fit
{
    /// <summary>
    /// One slipper per foot, built per-vertex: each source mesh becomes its own skinned
    /// renderer whose vertices blend between the foot bone and the toe bone by how far
    /// toward the toes they lie, or take their weights from the player's own skin.
    /// </summary>
    public static class SlipperFit
    {
        /// <summary>
        /// A half turn about up, applied after the foot's yaw, sets the slipper mesh's orientation
        /// against the foot.
        /// </summary>
        public static readonly Quaternion MeshToFoot = Quaternion.Euler(0f, 180f, 0f);
        /// <summary>Metres the toe blend spans; the same as FitGeometry.ToeBlendWidth.</summary>
        public const float BlendWidth = 0.03f;

        /// <summary>Name of each foot's slipper root; "_L" or "_R" is appended.</summary>
        public const string RootName = "SteveTheTroll_Slipper";

        /// <summary>
        /// The prefab child whose local pose is copied onto each slipper root.
        /// </summary>
        public const string SocketName = "TrollSocket";

        /// <summary>
        /// One source mesh rebuilt as a skinned renderer.
        /// </summary>
        public sealed class Part
        {
            public string Name;
            public SkinnedMeshRenderer Renderer;
            public int ToeWeighted;
        }

        /// <summary>
        /// Builds one foot's slipper at width 1 with foot + toe weights. Returns the parts built.
        /// </summary>
        public static List<Part> Build(GameObject partsPrefab, Transform parent, Transform foot, Transform toe,
                                       Vector3 playerForward, bool left,
                                       float forward, float side, float up, float yawDeg,
                                       float scale, out Transform root)
        {
            if (partsPrefab == null) throw new ArgumentNullException(nameof(partsPrefab));
            if (parent == null) throw new ArgumentNullException(nameof(parent));
            if (foot == null) throw new ArgumentNullException(nameof(foot));
            if (toe == null) throw new ArgumentNullException(nameof(toe));
            return Build(partsPrefab, parent, foot, toe, playerForward, left,
                         forward, side, up, yawDeg, scale, 1f, null, out root);
        }

        public static List<Part> Build(GameObject partsPrefab, Transform parent, Transform foot, Transform toe,
                                       Vector3 playerForward, bool left,
                                       float forward, float side, float up, float yawDeg,
                                       float scale, float width, SkinTransfer skin, out Transform root)
        {
            var parts = new List<Part>();
            root = null;
            if (partsPrefab == null || foot == null)
            {
                TrollFitMath.Warn($"SlipperFit: Build without {(partsPrefab == null ? "parts prefab" : "foot")}");
                return parts;
            }

            string suffix = left ? "_L" : "_R";
            var rootGo = new GameObject(RootName + suffix);
            root = rootGo.transform;
            // SetParent with false keeps the new root's local pose identity, and the world pose is
            // then set just below.
            root.SetParent(parent, false);

            var footFwd = TrollFitMath.FootForward(foot, toe, playerForward);
            var pos = FitGeometry.FootFramePosition(foot.position, footFwd, left, forward, side, up, 0f);
            // Yaw comes only from the flat heading, so the root never pitches or rolls with the
            // foot.
            root.SetPositionAndRotation(pos, Quaternion.Euler(0f, FitGeometry.FigureYawDeg(footFwd, yawDeg), 0f) * MeshToFoot);
            root.localScale = new Vector3(scale * width, scale, scale);     // width scales x only; sole depth stays true

            // A body with its own mesh and weights gets its shoes skinned FROM them; otherwise
            // the two-bone foot+toe build is used.
            bool biometric = skin != null && skin.Count > 0;

            foreach (var mf in partsPrefab.GetComponentsInChildren<MeshFilter>(true))
            {
                var mr = mf.GetComponent<MeshRenderer>();
                if (mf.sharedMesh == null || mr == null) continue;
                parts.Add(BuildPart(root, mf, mr, foot, toe, footFwd, biometric ? skin : null));
            }
            AddSocket(partsPrefab, root);
            TrollFitMath.Log($"SlipperFit: {root.name} at {pos.ToString("F3")}, foot forward {footFwd.ToString("F2")}, " +
                             $"scale {scale:F2} x width {width:F2}, weights from " +
                             $"{(!biometric ? "foot + toe" : $"the player's skin ({skin.Count} source verts)")}, " +
                             $"{parts.Count} part(s): {string.Join(", ", parts.ConvertAll(p => $"{p.Name} ({p.ToeWeighted} toe verts, {p.Renderer.bones.Length} bones)").ToArray())}");
            return parts;
        }

        /// <summary>Copies the <c>TrollSocket</c> child's local pose out of the prefab onto the root.</summary>
        static void AddSocket(GameObject partsPrefab, Transform root)
        {
            var socket = FindSocket(partsPrefab.transform);
            if (socket == null)
            {
                TrollFitMath.Warn($"SlipperFit: prefab '{partsPrefab.name}' has no '{SocketName}' child - the troll has no anchor (rebuild the bundle)");
                return;
            }
            var s = new GameObject(SocketName).transform;
            s.SetParent(root, false);
            s.localPosition = socket.localPosition;
            s.localRotation = socket.localRotation;
            TrollFitMath.Log($"SlipperFit: {root.name} socket at {s.position.ToString("F3")}, faces {s.forward.ToString("F2")}");
        }

        static Transform FindSocket(Transform t)
        {
            // The prefab root itself is also searched, and the first match by name wins.
            foreach (var c in t.GetComponentsInChildren<Transform>(true))
                if (c.name == SocketName) return c;
            return null;
        }

        // ---- per-part build ----

        static Part BuildPart(Transform root, MeshFilter mf, MeshRenderer mr,
                              Transform foot, Transform toe, Vector3 fwd, SkinTransfer skin)
        {
            var go = new GameObject(mf.name);
            go.transform.SetParent(root, false);
            go.transform.localPosition = mf.transform.localPosition;
            go.transform.localRotation = mf.transform.localRotation;
            go.transform.localScale = mf.transform.localScale;

            // A copy is edited so the prefab's shared mesh keeps no weights or bind poses.
            var mesh = Object.Instantiate(mf.sharedMesh);
            mesh.name = mf.sharedMesh.name + "_skinned";
            var verts = mesh.vertices;

            // part-local to world, for weighting and the bind poses
            var toPart = go.transform.localToWorldMatrix;
            // Foot is always bone 0, the fallback for a vertex no skin reaches.
            var bones = new List<Transform> { foot };
            // with a skin the other bones come from it; otherwise foot + toe
            if (skin == null && toe != null) bones.Add(toe);

            var weights = skin != null ? FromSkin(verts, toPart, skin, bones) : FootAndToe(verts, toPart, toe, fwd);

            // IndexOf returns -1 when the toe is not in the list, and then no vertex counts as
            // toe-weighted.
            int toeBone = toe != null ? bones.IndexOf(toe) : -1;
            int toeWeighted = 0;
            for (int i = 0; i < weights.Length; i++)
                if (toeBone >= 0 && Weight(weights[i], toeBone) > 0.5f) toeWeighted++;

            var binds = new Matrix4x4[bones.Count];
            // Each bind pose maps part-local space into the bone's current space, so the mesh
            // stays in place in its build pose.
            for (int i = 0; i < bones.Count; i++) binds[i] = bones[i].worldToLocalMatrix * toPart;

            mesh.boneWeights = weights;
            mesh.bindposes = binds;

            var smr = go.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = mesh;
            smr.bones = bones.ToArray();
            smr.rootBone = foot;
            smr.sharedMaterials = mr.sharedMaterials;
            // Slipper bounds come from the bones every frame, so a foot moving far from its rest
            // pose is never culled.
            smr.updateWhenOffscreen = true;
            return new Part { Name = mf.name, Renderer = smr, ToeWeighted = toeWeighted };
        }

        /// <summary>The two-bone build: 0 = foot, 1 = toe, by how far along the foot each vertex sits.</summary>
        static BoneWeight[] FootAndToe(Vector3[] verts, Matrix4x4 toPart, Transform toe, Vector3 fwd)
        {
            var weights = new BoneWeight[verts.Length];
            for (int i = 0; i < verts.Length; i++)
            {
                float along = toe != null ? FitGeometry.ToeWeight(FitGeometry.ToeAlong(toPart.MultiplyPoint3x4(verts[i]), toe.position, fwd)) : 0f;
                // With no toe, both weight slots point at bone 0, so the foot still carries the
                // full weight.
                weights[i] = new BoneWeight { boneIndex0 = 0, weight0 = 1f - along, boneIndex1 = toe != null ? 1 : 0, weight1 = along };
            }
            return weights;
        }

        /// <summary>
        /// The skin build: each slipper vertex takes the blended weights of the nearby body
        /// vertices, remapped onto this part's bone list (new bones are appended).
        /// </summary>
        static BoneWeight[] FromSkin(Vector3[] verts, Matrix4x4 toPart, SkinTransfer skin, List<Transform> bones)
        {
            var weights = new BoneWeight[verts.Length];
            var bs = new Transform[SkinTransfer.Neighbours];
            var ws = new float[SkinTransfer.Neighbours];
            var slots = new int[SkinTransfer.Neighbours];
            for (int i = 0; i < verts.Length; i++)
            {
                int n = skin.WeightsAt(toPart.MultiplyPoint3x4(verts[i]), bs, ws);
                // A vertex the skin does not reach is bound wholly to the foot.
                if (n == 0) { weights[i] = new BoneWeight { boneIndex0 = 0, weight0 = 1f }; continue; }

                // Slots past the count stay 0, pointing at the foot with zero weight.
                Array.Clear(slots, 0, slots.Length);
                for (int k = 0; k < SkinTransfer.Neighbours; k++)
                {
                    if (k >= n) { ws[k] = 0f; continue; }      // ws is reused between vertices
                    if (bs[k] == null) continue;

                    int slot = bones.IndexOf(bs[k]);
                    // Bones new to this part are appended, so foot stays at index 0 and earlier
                    // indices never shift.
                    if (slot < 0) { bones.Add(bs[k]); slot = bones.Count - 1; }
                    slots[k] = slot;
                }
                weights[i] = new BoneWeight
                {
                    boneIndex0 = slots[0], weight0 = ws[0],
                    boneIndex1 = slots[1], weight1 = ws[1],
                    boneIndex2 = slots[2], weight2 = ws[2],
                    boneIndex3 = slots[3], weight3 = ws[3],
                };
            }
            return weights;
        }

        static float Weight(BoneWeight w, int bone)
        {
            float s = 0f;
            // Matching slots are summed in case a bone appears more than once.
            if (w.boneIndex0 == bone) s += w.weight0;
            if (w.boneIndex1 == bone) s += w.weight1;
            if (w.boneIndex2 == bone) s += w.weight2;
            if (w.boneIndex3 == bone) s += w.weight3;
            return s;
        }

    }
}
