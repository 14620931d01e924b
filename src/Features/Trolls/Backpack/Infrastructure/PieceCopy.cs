/*
 * For each solid collider of the prefab, outside the worn and broken variants, a child object is
 * made under `to` with the source's layer, its pose and scale expressed relative to the prefab
 * root, and a new collider of the same shape and dimensions; the method returns how many it made.
 */
using KydlCore.Common;
using UnityEngine;

namespace SteveTheTroll.Features.Trolls.Backpack.Infrastructure
{
    // Builds a standalone collider tree from a piece prefab's solid colliders, for depot pieces that have none of their
    // own. Colliders are copied by value (world space baked into local transforms), never referenced.
    internal static class PieceCopy
    {
        /// <summary>
        /// Returns the count of colliders created; trigger colliders, skipped variants, unsupported
        /// shapes and mesh colliders without a mesh add nothing.
        /// </summary>
        internal static int Colliders(GameObject prefab, Transform to)
        {
            Transform from = prefab.transform;
            WearNTear wnt = prefab.GetComponent<WearNTear>();
            int made = 0;
            Collider[] all = prefab.GetComponentsInChildren<Collider>(true);
            foreach (Collider src in all)
            {
                if (src.isTrigger || Skip(wnt, src.transform)) continue;
                GameObject child = new GameObject(src.name + "_col");
                child.layer = src.gameObject.layer;
                child.transform.SetParent(to, false);
                // Position and rotation are taken relative to the prefab root, so `to` placed
                // where that root would stand reproduces the original layout.
                child.transform.localPosition = from.InverseTransformPoint(src.transform.position);
                child.transform.localRotation = Quaternion.Inverse(from.rotation) * src.transform.rotation;
                Vector3 s = src.transform.lossyScale;
                Vector3 fs = from.lossyScale;
                // Scale is the per-axis ratio of world scales, e.g. a source at 2 under a root at
                // 0.5 gets 4.
                child.transform.localScale = new Vector3(s.x / fs.x, s.y / fs.y, s.z / fs.z);
                if (src is BoxCollider box)
                {
                    BoxCollider c = child.AddComponent<BoxCollider>();
                    c.center = box.center;
                    c.size = box.size;
                }
                else if (src is SphereCollider sphere)
                {
                    SphereCollider c = child.AddComponent<SphereCollider>();
                    c.center = sphere.center;
                    c.radius = sphere.radius;
                }
                else if (src is CapsuleCollider capsule)
                {
                    CapsuleCollider c = child.AddComponent<CapsuleCollider>();
                    c.center = capsule.center;
                    c.radius = capsule.radius;
                    c.height = capsule.height;
                    c.direction = capsule.direction;
                }
                else if (src is MeshCollider mesh && mesh.sharedMesh != null)
                {
                    MeshCollider c = child.AddComponent<MeshCollider>();
                    c.sharedMesh = mesh.sharedMesh;
                    c.convex = mesh.convex;
                }
                else
                {
                    // The child was already parented before the shape was known, so it is removed
                    // here and not counted.
                    Object.Destroy(child);
                    continue;
                }
                made++;
            }
            return made;
        }

        // Skips colliders under a WearNTear's worn and broken variants; those under the new variant are kept.
        private static bool Skip(WearNTear wnt, Transform t)
        {
            if (wnt == null) return false;
            // The new-variant test runs first, so a collider that lies under both the new variant
            // and a worn or broken one is still kept.
            if (wnt.m_new != null && t.IsChildOf(wnt.m_new.transform)) return false;
            return (wnt.m_worn != null && t.IsChildOf(wnt.m_worn.transform))
                || (wnt.m_broken != null && t.IsChildOf(wnt.m_broken.transform));
        }
    }
}
