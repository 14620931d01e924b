using Jotunn.Entities;
using Jotunn.Managers;
using KydlCore.Common;
using SteveTheTroll.Features.Trolls.Backpack.Domain;
using UnityEngine;

namespace SteveTheTroll.Features.Trolls.Backpack.Infrastructure
{
    /// <summary>
    /// The troll depot: a persistent prefab built from copies of vanilla pieces (the frame in DepotData), where a tamed troll
    /// unloads its backpack. No recipe and no cost.
    /// </summary>
    internal static class DepotPrefab
    {
        internal const string Name = "STT_TrollDepot";
        // The floor piece that is lifted over the chest's lid.
        private const string FloorPrefab = "wood_floor";
        /// <summary>
        /// The gap kept between the chest lid and the floor's top, in metres.
        /// </summary>
        private const float Clearance = 0.02f;
        /// <summary>
        /// The largest lift that is allowed; anything above this is treated as a bad measurement.
        /// </summary>
        private const float MaxLift = 0.15f;

        // The highest point of the built frame over its root; replaced by the measured value when that is above half a metre.
        internal static float Height = 1.05f;

        // How far the floors were lifted over the chest; -1 until the prefab is built.
        internal static float Lift = -1f;

        /// <summary>Asks for a load time piece to build into before the ObjectDB is sealed.</summary>
        internal static void Install()
        {
            PrefabManager.OnVanillaPrefabsAvailable += Build;
        }

        /// <summary>
        /// How far the floors have to be lifted over the chest: measured from the chest's lid top, the floor's top and the floor's
        /// height in the frame, capped at <see cref="MaxLift"/>. 0 when the chest or the floor prefab is missing.
        /// </summary>
        private static float FloorLift()
        {
            GameObject chest = PrefabManager.Instance.GetPrefab(DepotData.ChestPrefab);
            GameObject floor = PrefabManager.Instance.GetPrefab(FloorPrefab);
            if (chest == null || floor == null) { ModLog.Warn("DepotPrefab: chest / floor prefab missing - floors not lifted"); return 0f; }
            float lidBottom, lidTop; MeshSpan(chest, out lidBottom, out lidTop);
            float floorBottom, floorTop; MeshSpan(floor, out floorBottom, out floorTop);
            // The floor's height inside the depot's own frame: the first part whose prefab is the floor.
            float floorY = 0f;
            foreach (DepotData.Part part in DepotData.Frame)
            {
                // Only the first floor part's height is used, so every floor in the frame is
                // assumed to sit at the same Y.
                if (part.Prefab == FloorPrefab) { floorY = part.Y; break; }
            }
            float lift = DepotData.FloorLift(lidTop, floorY + floorTop, Clearance);
            if (lift > MaxLift)
            {
                ModLog.Warn("DepotPrefab: floor lift " + lift.ToString("F3") + " m is more than " + MaxLift + " m - measuring went wrong, capped");
                lift = MaxLift;
            }
            ModLog.Info("DepotPrefab: chest lid at " + lidTop.ToString("F3") + " m, floor top at " + (floorY + floorTop).ToString("F3") + " m (underside " + (floorY + floorBottom).ToString("F3") + ") -> floors lifted " + lift.ToString("F3") + " m");
            return lift;
        }

        /// <summary>
        /// Lowest and highest drawn point of a prefab's own meshes over the prefab root; (0, 0) when there is no drawn mesh. Meshes
        /// named as LOD 1..3 and nodes that are inactive or whose renderer is disabled are skipped.
        /// </summary>
        private static void MeshSpan(GameObject prefab, out float bottom, out float top)
        {
            // Starting from the extremes means that with no mesh, bottom stays above top, and the
            // check at the end turns this into (0, 0).
            bottom = float.MaxValue;
            top = float.MinValue;
            foreach (MeshFilter mesh in prefab.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mesh.sharedMesh == null) continue;
                Renderer renderer = mesh.GetComponent<Renderer>();
                if (renderer == null || !renderer.enabled || !Drawn(mesh.transform, prefab.transform)) continue;
                string own = mesh.gameObject.name.ToLowerInvariant();
                // Matched by name because a prefab without a LODGroup still can carry LOD meshes.
                if (own.Contains("lod1") || own.Contains("lod2") || own.Contains("lod3")) continue;
                // All eight corners of the mesh's bounds, in the prefab's own frame.
                Bounds box = mesh.sharedMesh.bounds;
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 local = box.center + Vector3.Scale(box.extents,
                        new Vector3((corner & 1) == 0 ? -1f : 1f, (corner & 2) == 0 ? -1f : 1f, (corner & 4) == 0 ? -1f : 1f));
                    float y = prefab.transform.InverseTransformPoint(mesh.transform.TransformPoint(local)).y;
                    bottom = Mathf.Min(bottom, y);
                    top = Mathf.Max(top, y);
                }
            }
            if (bottom > top) { bottom = 0f; top = 0f; }
        }

        /// <summary>True when a node and every parent up to (not including) its prefab root are active.</summary>
        private static bool Drawn(Transform t, Transform root)
        {
            for (Transform node = t; node != null && node != root; node = node.parent)
            {
                if (!node.gameObject.activeSelf) return false;
            }
            return true;
        }

        private static void Build()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= Build;
            // The prefab is built only once, even if the event fires again.
            if (PrefabManager.Instance.GetPrefab(Name) != null) return;
            // The Piece component is added after the parts, so the piece carries the frame built
            // here.
            GameObject prefab = PrefabManager.Instance.CreateEmptyPrefab(Name, false);   // false: no ZNetView from Jotunn, one is added below
            // Jotunn's empty prefab carries a placeholder collider and mesh; the frame parts bring their own.
            foreach (Collider stale in prefab.GetComponents<Collider>()) Object.DestroyImmediate(stale);
            foreach (MeshRenderer stale in prefab.GetComponents<MeshRenderer>()) Object.DestroyImmediate(stale);
            foreach (MeshFilter stale in prefab.GetComponents<MeshFilter>()) Object.DestroyImmediate(stale);
            ZNetView net = prefab.GetComponent<ZNetView>();
            if (net == null) net = prefab.AddComponent<ZNetView>();
            net.m_persistent = true;
            int copied = 0, colliders = 0, missing = 0;
            // Only the highest point is tracked; deepest is a maximum over the corners, starting
            // at 0.
            float deepest = 0f, floorLift = FloorLift();
            Lift = floorLift;
            foreach (DepotData.Part part in DepotData.Frame)
            {
                GameObject source = PrefabManager.Instance.GetPrefab(part.Prefab);
                if (source == null) { missing++; ModLog.Warn("DepotPrefab: piece '" + part.Prefab + "' not found"); continue; }
                int renderers;
                GameObject copy = BackpackVisual.VisualCopy(source, out renderers);
                copy.transform.SetParent(prefab.transform, false);
                // Floors are moved up by the lift and other parts are stretched to meet them, so
                // no gap opens between them.
                copy.transform.localPosition = new Vector3(part.X, part.Y + (part.Prefab == FloorPrefab ? floorLift : 0f), part.Z);
                if (part.Prefab != FloorPrefab && floorLift > 0f)
                {
                    // Stretched upwards by the lift, its bottom kept where it was.
                    float bottomLocal, topLocal;
                    MeshSpan(source, out bottomLocal, out topLocal);
                    // Parts shorter than 10 cm are not stretched, which keeps the factor from
                    // blowing up.
                    if (topLocal - bottomLocal > 0.1f)
                    {
                        // The factor stretches the part's height by exactly the lift: a 1.0 m part
                        // with lift 0.1 gets 1.1, and the position shift of bottom times (1 minus
                        // factor) keeps its underside in place.
                        float factor = 1f + floorLift / (topLocal - bottomLocal);
                        copy.transform.localScale = new Vector3(1f, factor, 1f);
                        copy.transform.localPosition = new Vector3(part.X, part.Y + bottomLocal - bottomLocal * factor, part.Z);
                    }
                }
                copy.transform.localRotation = Quaternion.Euler(0f, part.Yaw, 0f);
                // Colliders are copied separately, since VisualCopy only carries meshes and
                // materials.
                colliders += PieceCopy.Colliders(source, copy.transform);
                foreach (MeshFilter mesh in copy.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (mesh.sharedMesh == null) continue;
                    Bounds box = mesh.sharedMesh.bounds;
                    for (int corner = 0; corner < 8; corner++)
                    {
                        // The highest corner of every mesh over the prefab root.
                        Vector3 local = box.center + Vector3.Scale(box.extents,
                            new Vector3((corner & 1) == 0 ? -1f : 1f, (corner & 2) == 0 ? -1f : 1f, (corner & 4) == 0 ? -1f : 1f));
                        deepest = Mathf.Max(deepest, prefab.transform.InverseTransformPoint(mesh.transform.TransformPoint(local)).y);
                    }
                }
                copied++;
            }
            // Keeps the default height unless a plausibly tall frame was measured.
            if (deepest > 0.50f) Height = deepest;
            Piece piece = prefab.AddComponent<Piece>();
            piece.m_name = "Troll depot";
            piece.m_description = "Where a tamed troll empties its full backpack.";
            piece.m_canBeRemoved = true;
            piece.m_resources = new Piece.Requirement[0];   // no cost
            PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, false));
            ModLog.Info("DepotPrefab: STT_TrollDepot built: " + copied + " part(s), " + colliders + " collider(s), " + missing + " missing, level height " + Height.ToString("F2") + " m");
            ModLog.Check("DepotPrefab: frame parts", copied, DepotData.Frame.Length);
        }
    }
}
