using SteveTheTroll.Features.Trolls.Farming.Domain;
using SteveTheTroll.Features.Trolls.Taming.Domain;
using SteveTheTroll.Features.Trolls.Taming.Infrastructure;
using KydlCore.Common;
using UnityEngine;

namespace SteveTheTroll.Features.Trolls.Farming.Infrastructure
{
    /// <summary>
    /// Where a troll aims when it works a farm target: a tree at its root transform, a long collider at
    /// the nearest point on its long axis, anything else at the nearest point of its bounds. The height is
    /// 1.5 m above the troll, kept within the bounds.
    /// </summary>
    internal static class FarmAim
    {
        internal static Vector3 Point(GameObject target, ref Collider hit, Vector3 me)
        {
            // The live area, when there is one, replaces the one handed in.
            Collider verified = TrollFarming.LiveArea(target, me);
            // A live area that differs from the one handed in replaces it through ref, so the
            // caller keeps the corrected collider.
            if (verified != null && verified != hit) hit = verified;
            // hit is used without a null check, so the caller must pass a collider whenever
            // LiveArea finds none.
            Bounds b = hit.bounds;
            Vector3 p;
            if (target.GetComponent<TreeBase>() != null)
            {
                // Aims at the root rather than the bounds, which for a tree reach far above the
                // trunk base.
                p = target.transform.position;   // the tree's root
            }
            else
            {
                Vector3 a, r;
                // The projection of the troll onto the axis is taken flat in x/z; the height is
                // set afterwards.
                if (LongAxis(hit, out a, out r))
                    p = Vector3.Lerp(a, r, TamingRules.SegmentT(a.x, a.z, r.x, r.z, me.x, me.z));
                else
                {
                    p = b.ClosestPoint(me);
                    p.y = me.y;                                // stay on the level the work happens on
                    // Within 0.1 m of the closest point (0.01 squared) the troll is inside or
                    // touching the box, so the centre gives a usable direction.
                    if ((p - me).sqrMagnitude < 0.01f) p = b.center;   // standing on the box - aim at the middle
                }
            }
            // For a troll at y 10 and a box from 9 to 11, this gives 11; a box from 12 to 20 gives
            // 12.
            p.y = Mathf.Clamp(me.y + 1.5f, b.min.y, b.max.y);   // 1.5 m up, kept within the bounds
            return p;
        }

        // The ends of the long axis of a box, capsule or mesh collider, when that axis is at least 1.5
        // times its widest cross side.
        private static bool LongAxis(Collider c, out Vector3 a, out Vector3 b)
        {
            a = b = Vector3.zero;
            Vector3 center, size;
            switch (c)
            {
                case BoxCollider box:      { center = box.center; size = box.size; break; }
                // A capsule's long side is never shorter than its diameter, so a squat capsule
                // stays round rather than short.
                case CapsuleCollider cap:  { center = cap.center; size = Vector3.one * cap.radius * 2f; size[cap.direction] = Mathf.Max(cap.height, cap.radius * 2f); break; }
                case MeshCollider mesh when mesh.sharedMesh != null: { center = mesh.sharedMesh.bounds.center; size = mesh.sharedMesh.bounds.size; break; }
                // Other collider types have no long axis and return false.
                default: return c == null;
            }
            Vector3 sc = c.transform.lossyScale;
            Vector3 w = new Vector3(Mathf.Abs(size.x * sc.x), Mathf.Abs(size.y * sc.y), Mathf.Abs(size.z * sc.z));
            // Ties go to x, then y, so a cube picks x but then fails the 1.5 test below.
            int axis = w.x >= w.y && w.x >= w.z ? 0 : w.y >= w.z ? 1 : 2;
            float len = w[axis], across = Mathf.Max(w[(axis + 1) % 3], w[(axis + 2) % 3]);
            // For a 6 m long, 2 m wide box, 6 is at least 3, so it counts as long; a 2.5 m long
            // one does not.
            if (len < 1.5f * across) return len >= 1.5f * across;
            // Ends inset by half the difference between the long side and the shortest side.
            Vector3 inset = Vector3.zero;
            // Taken in local size before scale; a 6 x 2 x 1 box insets 2.5 m each way, keeping the
            // ends off the rounded tips.
            inset[axis] = Mathf.Max(0f, size[axis] - Mathf.Min(size[(axis + 1) % 3], size[(axis + 2) % 3])) * 0.5f;
            a = c.transform.TransformPoint(center - inset);
            b = c.transform.TransformPoint(center + inset);
            return true;
        }
    }
}
