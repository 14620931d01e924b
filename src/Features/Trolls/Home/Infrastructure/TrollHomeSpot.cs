using SteveTheTroll.Configuration;
using KydlCore.Common;
using UnityEngine;

namespace SteveTheTroll.Features.Trolls.Home.Infrastructure
{
    // Where trolls are put near the bed - on the ground, off walls and out from under roofs.
    internal static class TrollHomeSpot
    {
        /// <summary>
        /// 24 per ring × 6 rings = 144 candidates, with rings 3 m apart.
        /// </summary>
        internal const int PerRing = 24;
        internal const int Rings = 6;
        internal const float RingStep = 3f;
        internal const float Lift = 0.5f;
        internal const float FarLift = 1.5f;
        internal const float TrollRadius = 1.6f;

        // Layer masks for pieces around and above a spot, set on first use.
        private static int _pieceMask;
        private static int _roofMask;

        // Ring position number n around the bed at `radius` - offset by half a sector on odd
        // rings so neighbouring rings don't stack.
        internal static Vector3 Candidate(int n, float radius)
        {
            // A negative index is treated as 0.
            if (n < 0)
                n = 0;
            int ring = n / PerRing;
            // Example: n = 25 is ring 1, slot 1, at an angle of (1 + 0.5) × 15° = 22.5°, and 3 m
            // further out.
            float angle = (n % PerRing + ring % 2 * 0.5f) * Mathf.PI * 2f / PerRing;
            float r = radius + ring * RingStep;
            return new Vector3(Mathf.Cos(angle) * r, 0f, Mathf.Sin(angle) * r);
        }

        // Position number `index` of the free ring candidates around the bed (spots next to
        // or under pieces left out), falling back to the plain ring point if none is free -
        // an unloaded zone reads as free (it cannot be checked), so a troll may end up in
        // terrain until its zone loads.
        internal static Vector3 Spot(Vector3 bed, int index)
        {
            float radius = ModSettings.HomeRadius.Value;
            int free = 0;
            for (int i = 0; i < PerRing * Rings; i++)
            {
                if (!Free(bed + Candidate(i, radius), out Vector3 at))
                    continue;
                // Index 0 takes the first free candidate, index 2 the third.
                if (free++ == index)
                    return at;
            }
            // Past the free spots, the plain ring point goes on outward: index 150 is ring 6, 18 m
            // beyond the radius.
            Vector3 p = bed + Candidate(index, radius);
            p.y = Ground(p, out _) + FarLift;
            ModLog.Warn("TrollHomeSpot: no free spot around the bed for troll " + (index + 1) + " - plain ring point " + p.ToString("F1"));
            return p;
        }

        private static bool Free(Vector3 p, out Vector3 at)
        {
            float ground = Ground(p, out bool right);
            // Unloaded ground is only the generator's estimate, so the spot is lifted 1.5 m
            // instead of 0.5 m.
            at = new Vector3(p.x, ground + (right ? Lift : FarLift), p.z);
            if (!right)
                return true;   // unloaded - no way to check

            if (_pieceMask == 0)
            {
                _pieceMask = LayerMask.GetMask("piece", "piece_nonsolid", "static_solid", "Default_small");
                _roofMask = LayerMask.GetMask("piece");
            }
            // The sphere is centred 1.8 m above the spot with radius 1.6 m, so its bottom sits 0.2
            // m up and the ground itself is not hit.
            if (Physics.CheckSphere(at + Vector3.up * (TrollRadius + 0.2f), TrollRadius, _pieceMask))
                return false;   // piece inside / next to the troll - a wall
            // The ray starts 1 m up and runs 40 m upward, against pieces only.
            if (Physics.Raycast(at + Vector3.up * 1f, Vector3.up, 40f, _roofMask))
                return false;   // a piece above it - under a roof
            return true;
        }

        // Ground height: the loaded zone's ground, else the world generator's height.
        private static float Ground(Vector3 p, out bool loaded)
        {
            float h = 0f;
            // Ground height is only tried in a loaded zone. If it fails, loaded is false and h is
            // not used.
            loaded = ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(p)
                     && ZoneSystem.instance.GetGroundHeight(p, out h);
            if (loaded)
                return h;
            if (WorldGenerator.instance == null)
                return p.y;
            return WorldGenerator.instance.GetHeight(p.x, p.z);
        }
    }
}
