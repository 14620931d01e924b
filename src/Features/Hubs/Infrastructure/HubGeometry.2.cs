/*
 * Finds the index of the point nearest a position by horizontal distance only, since Flat zeroes
 * the height before taking the vector's length.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SteveTheTroll.Features.Hubs.Infrastructure;

// Pure geometry helpers: which point lies closest to a position, measured flat (height ignored).
internal static class HubGeometry
{
    internal static int Nearest(IList<Vector3> points, Vector3 at, out float distance)
    {
        int best = -1;
        distance = -1f;
        if (points == null)
        {
            return best;
        }
        for (int i = 0; i < points.Count; i++)
        {
            float d = Flat(points[i] - at);
            // The first index always wins, and a later point replaces it only when strictly
            // closer, so ties keep the earlier one; a null or empty list returns -1 with distance
            // -1.
            if (best < 0 || d < distance)
            {
                best = i;
                distance = d;
            }
        }
        return best;
    }

    internal static float Flat(Vector3 v)
    {
        v.y = 0f;
        return v.magnitude;
    }
}
