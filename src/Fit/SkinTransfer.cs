using System;
using System.Collections.Generic;
using UnityEngine;

namespace SteveTheTroll.Fit
{
    /// <summary>
    /// Weights from the player's OWN skinning instead of a foot+toe guess. The body mesh
    /// is baked to world space and each vertex keeps its bone weights; a shoe vertex then
    /// blends the 4 nearest of them by inverse distance.
    /// Only body vertices whose strongest influence is one of the allowed bones are kept.
    /// </summary>
    public sealed class SkinTransfer : IDisposable
    {
        public const int Neighbours = 4;

        /// <summary>
        /// Transforms are compared by identity, so only the exact allowed bone objects match.
        /// </summary>
        readonly HashSet<Transform> _allowed;
        readonly SkinnedMeshRenderer _body;
        Mesh _bake;
        // scratch buffers, rewritten on every WeightsAt
        readonly int[] _boneIdx = new int[Neighbours];
        readonly float[] _dist = new float[Neighbours];
        readonly int[] _idx = new int[Neighbours];
        Transform[] _bones = new Transform[0];
        // two parallel arrays, one entry per kept body vertex, built by Refresh
        Vector3[] _pos = new Vector3[0];
        BoneWeight[] _weights = new BoneWeight[0];

        public SkinTransfer(SkinnedMeshRenderer body, IEnumerable<Transform> allowedBones)
        {
            _body = body;
            _allowed = new HashSet<Transform>();
            if (allowedBones != null) foreach (var b in allowedBones) if (b != null) _allowed.Add(b);
        }

        public int Count => _pos.Length;

        /// <summary>(Re)build from the current baking. Call before the first use, and again if
        /// the body changed. Returns the number of kept vertices.</summary>
        public int Refresh()
        {
            // The old points are cleared first, so a failed refresh leaves Count at 0 and callers
            // fall back to foot + toe weights.
            _pos = new Vector3[0];
            if (_body == null || _body.sharedMesh == null || _allowed.Count == 0)
            {
                TrollFitMath.Warn("SkinTransfer: no body mesh or no allowed bones - slipper falls back to foot + toe weights");
                return 0;
            }
            var weights0 = _body.sharedMesh.boneWeights;
            _bones = _body.bones;
            if (weights0.Length == 0 || _bones == null || _bones.Length == 0)
            {
                TrollFitMath.Warn($"SkinTransfer: body '{_body.name}' has no bone weights");
                return 0;
            }

            if (_bake == null) _bake = new Mesh();
            _body.BakeMesh(_bake);
            var verts = _bake.vertices;
            // BakeMesh output already carries the body's scale, so only position and rotation are
            // applied here.
            var toWorld = Matrix4x4.TRS(_body.transform.position, _body.transform.rotation, Vector3.one);

            var points = new List<Vector3>();
            var influences = new List<BoneWeight>();
            // Baked vertices and source weights are paired by index; the loop stops at the shorter
            // array.
            for (int i = 0; i < verts.Length && i < weights0.Length; i++)
            {
                int bone = FitGeometry.StrongestBone(weights0[i]);
                // Skips weights that point past the renderer's bone array.
                if (bone < 0 || bone >= _bones.Length) continue;
                // only vertices driven mainly by an allowed bone are kept
                if (!_allowed.Contains(_bones[bone])) continue;

                points.Add(toWorld.MultiplyPoint3x4(verts[i]));
                influences.Add(weights0[i]);
            }
            // _pos and _weights are filled together, so index i in one matches index i in the
            // other.
            _pos = points.ToArray();
            _weights = influences.ToArray();
            TrollFitMath.Log($"SkinTransfer: {_body.name} {verts.Length} verts, {_pos.Length} on {_allowed.Count} allowed bone(s)");
            return _pos.Length;
        }

        /// <summary>
        /// The point's blend of up to <see cref="Neighbours"/> bones with normalized weights,
        /// written into caller-owned arrays of at least that size. Returns the count.
        /// </summary>
        public int WeightsAt(Vector3 world, Transform[] bones, float[] weights)
        {
            // With no kept vertices n is 0, so c is 0 and nothing is written to the caller's
            // arrays.
            int n = FitGeometry.NearestK(world, _pos, Neighbours, _idx, _dist);
            int c = FitGeometry.BlendWeights(_weights, _idx, _dist, n, _boneIdx, weights);
            for (int i = 0; i < c; i++)
                bones[i] = _boneIdx[i] >= 0 && _boneIdx[i] < _bones.Length ? _bones[_boneIdx[i]] : null;
            return c;
        }

        /// <summary>One skinned point at <paramref name="world"/>, or null when no bone influences it.</summary>
        public SkinPoint PointAt(Vector3 world)
        {
            var bones = new Transform[Neighbours];
            var weights = new float[Neighbours];
            int c = WeightsAt(world, bones, weights);
            return c > 0 ? new SkinPoint(world, bones, weights, c) : null;
        }

        public void Dispose()
        {
            if (_bake != null)
            {
                // Destroy is deferred and is the call allowed in play mode; edit mode needs
                // DestroyImmediate.
                if (Application.isPlaying) UnityEngine.Object.Destroy(_bake);
                else UnityEngine.Object.DestroyImmediate(_bake);
            }
            _bake = null;
        }
    }

    /// <summary>
    /// A skin-blended point, stored as positions local to its bones plus normalized weights.
    /// The world position is recomputed from these on demand, so it follows the bones.
    /// </summary>
    public sealed class SkinPoint
    {
        readonly Transform[] _bones;
        readonly Vector3[] _local;
        readonly float[] _w;

        public SkinPoint(Vector3 world, Transform[] bones, float[] weights, int count)
        {
            var b = new List<Transform>();
            var l = new List<Vector3>();
            var w = new List<float>();
            float total = 0f;
            for (int i = 0; i < count; i++)
            {
                // Null bones and non-positive weights are dropped and the rest renormalized.
                if (bones[i] == null || weights[i] <= 0f) continue;
                b.Add(bones[i]);
                // Each bone holds the point in its own space, so the point follows every bone's
                // motion.
                l.Add(bones[i].InverseTransformPoint(world));
                w.Add(weights[i]);
                total += weights[i];
            }
            for (int i = 0; i < w.Count; i++) w[i] /= total;
            _bones = b.ToArray();
            _local = l.ToArray();
            _w = w.ToArray();
        }

        public int BoneCount => _bones.Length;

        public Vector3 Position
        {
            get
            {
                var p = Vector3.zero;
                for (int i = 0; i < _bones.Length; i++)
                    if (_bones[i] != null) p += _bones[i].TransformPoint(_local[i]) * _w[i];
                return p;
            }
        }
    }
}
