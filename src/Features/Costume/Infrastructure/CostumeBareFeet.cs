using System.Collections.Generic;
using HarmonyLib;
using KydlCore.Common;
using SteveTheTroll.Features.Slippers.Infrastructure;
using SteveTheTroll.Fit;
using UnityEngine;

namespace SteveTheTroll.Features.Costume.Infrastructure
{
    // Bare feet under the whole costume: while the costume hides the wearer's body, the body's own
    // feet are drawn by a renderer of their own - the body mesh cut down to the triangles that hang
    // on the foot and toe bones. Slippers in the utility slot cover the feet, so then they stay off.
    // CostumeBodyPatch adds this once and never removes it, so it follows the body itself.
    internal sealed class CostumeBareFeet : MonoBehaviour
    {
        private static readonly AccessTools.FieldRef<VisEquipment, int> Utility =
            AccessTools.FieldRefAccess<VisEquipment, int>("m_currentUtilityItemHash");

        private VisEquipment _vis;
        private SkinnedMeshRenderer _feet;

        private void Awake() { _vis = GetComponent<VisEquipment>(); }

        private void LateUpdate()
        {
            SkinnedMeshRenderer body = _vis != null ? _vis.m_bodyModel : null;
            // The body is hidden exactly while the whole costume is worn.
            bool show = body != null && body.forceRenderingOff && (SlipperItem.Hash == 0 || Utility(_vis) != SlipperItem.Hash);
            if (show && _feet == null) _feet = Build(body);
            if (_feet != null && _feet.enabled != show) _feet.enabled = show;
        }

        private static SkinnedMeshRenderer Build(SkinnedMeshRenderer body)
        {
            Mesh source = body.sharedMesh;
            if (source == null || body.bones == null) return null;
            BoneWeight[] weights = source.boneWeights;
            int[] all = source.triangles;
            List<int> kept = new List<int>();
            // A triangle is kept when each of its corners hangs mostly on a foot or toe bone.
            for (int t = 0; t + 2 < all.Length; t += 3)
                if (IsFoot(body, weights, all[t]) && IsFoot(body, weights, all[t + 1]) && IsFoot(body, weights, all[t + 2]))
                    kept.AddRange(new[] { all[t], all[t + 1], all[t + 2] });
            Mesh mesh = Object.Instantiate(source);
            mesh.name = source.name + "_feet";
            mesh.triangles = kept.ToArray();
            GameObject go = new GameObject("CostumeBareFeet") { layer = body.gameObject.layer };
            go.transform.SetParent(body.transform.parent, false);
            go.transform.localPosition = body.transform.localPosition;
            go.transform.localRotation = body.transform.localRotation;
            go.transform.localScale = body.transform.localScale;
            SkinnedMeshRenderer feet = go.AddComponent<SkinnedMeshRenderer>();
            feet.sharedMesh = mesh;
            feet.bones = body.bones;
            feet.rootBone = body.rootBone;
            feet.sharedMaterials = body.sharedMaterials;
            ModLog.Verbose("CostumeBareFeet: " + kept.Count / 3 + " foot triangle(s) of " + all.Length / 3 + " from " + body.name);
            return feet;
        }

        private static bool IsFoot(SkinnedMeshRenderer body, BoneWeight[] weights, int vertex)
        {
            if (weights == null || vertex >= weights.Length) return false;
            int bone = FitGeometry.StrongestBone(weights[vertex]);
            Transform b = bone >= 0 && bone < body.bones.Length ? body.bones[bone] : null;
            return b != null && (b.name.EndsWith("Foot") || b.name.EndsWith("ToeBase"));
        }
    }
}
