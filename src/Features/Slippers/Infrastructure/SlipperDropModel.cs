using System.Collections.Generic;
using SteveTheTroll.Configuration;
using SteveTheTroll.Fit;
using UnityEngine;

namespace SteveTheTroll.Features.Slippers.Infrastructure {
    // The world model of the dropped item: two instances of the slipper parts prefab under the
    // item's "attach" child, with tinted materials and one box collider around both.
    internal static class SlipperDropModel {
        const string PartsPrefab = "SlipperParts";
        const string GroundChild = "attach";
        // The gap between the two shoes, passed to FitGeometry.PairOffset with the pair's width.
        const float PairGap = 0.015f;
        // Each shoe turns its toe inwards by this many degrees.
        const float PairToeIn = 8f;

        // Builds the drop model under the item's root, replacing what the ground child held.
        public static bool Build(GameObject itemPrefab) {
            var parts = Integrations.Unity.BundleAssets.Load<GameObject>(PartsPrefab);
            // A null prefab gives a null ground, so both failures share the same warning and
            // return.
            var ground = itemPrefab != null ? itemPrefab.transform.Find(GroundChild) : null;
            if (parts == null || ground == null) {
                KydlCore.Common.ModLog.Warn("SlipperDropModel: parts prefab " + (parts != null)
                    + ", ground child 'attach' " + (ground != null) + " - the dropped item keeps the belt look");
                return false;
            }
            int layer = ground.gameObject.layer;
            var kept = new List<GameObject>();
            // The children are copied into a list first because destroying them while walking the
            // transform would change what the loop walks; the new parts take the layer of the last
            // child, or the ground's own when there is none.
            foreach (Transform child in ground) { kept.Add(child.gameObject); layer = child.gameObject.layer; }
            // The second argument allows destroying assets, since this edits the item prefab and
            // not a scene copy.
            foreach (var child in kept) Object.DestroyImmediate(child, true);
            foreach (var c in ground.GetComponents<Collider>()) Object.DestroyImmediate(c, true);
            var lod = ground.GetComponent<LODGroup>();
            // A leftover LODGroup would still point at the destroyed belt renderers.
            if (lod != null) Object.DestroyImmediate(lod, true);
            KydlCore.Common.ModLog.Verbose("SlipperDropModel: removed " + kept.Count
                + " belt part(s) under attach, layer " + LayerMask.LayerToName(layer));

            // Tinted copies per shared material, so the prefab's own materials stay untouched.
            var mats = new Dictionary<Material, Material>();
            var all = MeshBounds(parts);
            // The shoe offset comes from the pair's mesh width and the gap, so a different mesh
            // width moves both shoes.
            float unit = FitGeometry.PairOffset(all.size.x, PairGap);
            var left = AddSlipper(parts, ground, "SlipperDropLeft", new Vector3(-unit, 0f, 0f), PairToeIn, layer, mats);
            // The right shoe turns by the negative angle, so both toes point inwards.
            var right = AddSlipper(parts, ground, "SlipperDropRight", new Vector3(unit, 0f, 0f), -PairToeIn, layer, mats);
            // One collider around both slippers.
            var box = ground.gameObject.AddComponent<BoxCollider>();
            // Starts as a point at the left shoe, not at the origin, so the origin is not pulled
            // into the box.
            var bounds = new Bounds(ground.InverseTransformPoint(left.position), Vector3.zero);
            // This also picks up any mesh still under the ground child, not only the two slippers.
            foreach (var mf in ground.GetComponentsInChildren<MeshFilter>(true)) Encapsulate(ref bounds, ground, mf);
            box.center = bounds.center;
            box.size = bounds.size;
            KydlCore.Common.ModLog.Verbose("SlipperDropModel: 2 slippers (width " + all.size.x.ToString("F3")
                + " m), collider centre " + box.center.ToString("F3") + " size " + box.size.ToString("F3") + " m");
            // A length outside 0.10 to 0.60 m is only logged; the collider is kept.
            KydlCore.Common.ModLog.CheckRange("SlipperDropModel: collider length", box.size.z, 0.10, 0.60, "m");
            // Left and right are already dereferenced above, so the decisive check is the box size
            // being nonzero.
            return left != null && right != null && box.size.sqrMagnitude > 0f;
        }

        // One instance of the parts prefab, named, placed and turned by yaw, on the ground's layer,
        // with tinted materials.
        static Transform AddSlipper(GameObject parts, Transform ground, string name, Vector3 pos, float yaw, int layer,
                Dictionary<Material, Material> mats) {
            var go = Object.Instantiate(parts, ground, false);
            go.name = name;
            go.transform.localPosition = pos;
            go.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
            // Every child takes the ground's layer, so the copies keep the belt model's collision
            // and rendering layer.
            foreach (var t in go.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = layer;
            foreach (var r in go.GetComponentsInChildren<MeshRenderer>(true)) {
                var materials = r.sharedMaterials;
                // Slots are replaced on a copied array and written back at once, because changing
                // the sharedMaterials array in place does not reach the renderer.
                for (int i = 0; i < materials.Length; i++) materials[i] = Tinted(materials[i], r.name, mats);
                r.sharedMaterials = materials;
            }
            return go.transform;
        }

        static Material Tinted(Material src, string part, Dictionary<Material, Material> mats) {
            // Materials without _Color come back untouched and are not cached.
            if (src == null || !src.HasProperty("_Color")) return src;
            // The cache is per Build call, so both shoes share one tinted copy of each material.
            if (mats.TryGetValue(src, out var t)) return t;
            // Only the parts named SlipperRim and SlipperUpper are tinted by the settings; other
            // parts keep a brightness of 1. Example: colour 0.5 at 0.8 becomes 0.4, alpha
            // unchanged.
            float brightness = part == "SlipperRim" ? ModSettings.SlipperRimBrightness.Value
                : part == "SlipperUpper" ? ModSettings.SlipperBrightness.Value : 1f;
            t = new Material(src) { name = src.name + "_drop" };
            var c = src.GetColor("_Color");
            t.SetColor("_Color", new Color(c.r * brightness, c.g * brightness, c.b * brightness, c.a));
            mats[src] = t;
            KydlCore.Common.ModLog.Verbose("SlipperDropModel: material " + t.name + " x" + brightness.ToString("F2"));
            return t;
        }

        static Bounds MeshBounds(GameObject parts) {
            // Starts empty; the first mesh resets it.
            var all = new Bounds();
            // Without the flag the empty Bounds would always hold the origin.
            bool any = false;
            foreach (var mf in parts.GetComponentsInChildren<MeshFilter>(true)) {
                if (mf.sharedMesh == null) continue;
                if (!any) { all = mf.sharedMesh.bounds; any = true; }
                else all.Encapsulate(mf.sharedMesh.bounds);
            }
            // Returns zero size when no mesh is found, which makes the pair offset depend on the
            // gap alone.
            return all;
        }

        // Corners, not the AABB, so each part's rotation is taken into account.
        static void Encapsulate(ref Bounds all, Transform ground, MeshFilter mf) {
            // Meshless filters add nothing to the bounds.
            if (mf.sharedMesh == null) return;
            var b = mf.sharedMesh.bounds;
            // Eight corners cover each box in ground space after rotation and scale.
            for (int i = 0; i < 8; i++)
                all.Encapsulate(ground.InverseTransformPoint(mf.transform.TransformPoint(FitGeometry.BoxCorner(b, i))));
        }
    }
}
