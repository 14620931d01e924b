using System.Collections.Generic;
using KydlCore.Common;
using SteveTheTroll.Features.Trolls.Movement.Domain;
using UnityEngine;

namespace SteveTheTroll.Features.Trolls.Infrastructure
{
    // Collider.ClosestPoint only answers for some collider shapes; for the others (a concave
    // mesh) the nearest point on the collider's bounds is used instead.
    internal static class ColliderPoints
    {
        /// <summary>
        /// Caps the log set so it stays bounded. The fallback count keeps rising past it.
        /// </summary>
        private const int NamedLimit = 64;

        // Colliders already named in the log.
        private static readonly HashSet<int> Named = new HashSet<int>();

        // Colliders answered from their bounds since start.
        internal static int BoundsFallbacks { get; private set; }

        // The shape kind of a collider.
        internal static ColliderShape ShapeOf(Collider c)
        {
            if (c is BoxCollider) return ColliderShape.Box;
            if (c is SphereCollider) return ColliderShape.Sphere;
            if (c is CapsuleCollider) return ColliderShape.Capsule;
            if (c is MeshCollider m) return m.convex ? ColliderShape.ConvexMesh : ColliderShape.ConcaveMesh;
            return ColliderShape.Other;
        }

        // c.ClosestPoint where it gives a point, else the bounds nearest point.
        internal static Vector3 Closest(Collider c, Vector3 from, string asker)
        {
            ColliderShape shape = ShapeOf(c);
            if (ClosestPointRules.ExactSupported(shape))
                return c.ClosestPoint(from);

            // This counts every fallback, logged or not.
            BoundsFallbacks++;
            // Bounds is an axis-aligned box around the collider, so this point can lie in empty
            // space off the mesh. A point inside the bounds comes back unchanged.
            Vector3 onBounds = c.bounds.ClosestPoint(from);
            // Add returns false for a collider already named, so each collider is logged once.
            // Once 64 are named, no new ones are logged.
            if (Named.Count < NamedLimit && Named.Add(c.GetInstanceID()))
                ModLog.Verbose("ColliderPoints: " + c.name + " (" + shape + ", bounds " + c.bounds.size.ToString("F1")
                               + " m) cannot give an exact closest point - its bounds are used"
                               + " (" + Vector3.Distance(from, onBounds).ToString("F1")
                               + " m from the asked point), asked by " + asker
                               + "; " + BoundsFallbacks + " fallback(s) so far");
            return onBounds;
        }
    }
}
