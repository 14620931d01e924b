using System.Collections.Generic;
using UnityEngine;
using SteveTheTroll.Features.Hubs.Domain;

namespace SteveTheTroll.Features.Hubs.Infrastructure
{
    // Unity geometry behind HubRules.
    internal static class HubGeometry
    {
        // Index and flat distance of the point nearest the given one; -1 when the
        // list is empty (or absent).
        internal static int Nearest(IList<Vector3>? points, Vector3 at, out float distance)
        {
            // With no points, -1 is returned and distance is -1.
            int best = -1;
            distance = -1f;
            if (points == null) return best;
            for (int i = 0; i < points.Count; i++)
            {
                float d = Flat(points[i] - at);
                // On ties the earlier index is kept. Height is ignored.
                if (best < 0 || d < distance) { best = i; distance = d; }
            }
            return best;
        }

        internal static float FromEdge(Vector3 hubPos, Vector3 at)
            => HubRules.EdgeDistance(Flat(hubPos - at));

        /// <summary>
        /// v is a copy, so zeroing y leaves the caller's vector unchanged.
        /// </summary>
        internal static float Flat(Vector3 v)
        {
            v.y = 0f;
            return v.magnitude;
        }
    }
}
