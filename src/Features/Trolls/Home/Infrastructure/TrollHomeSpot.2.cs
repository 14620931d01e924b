namespace SteveTheTroll.Features.Trolls.Home.Infrastructure
{
    using KydlCore.Common;
    using SteveTheTroll.Configuration;
    using UnityEngine;

    /// <summary>
    /// Where a logged-out troll waits for you — a free spot in rings around the BED
    /// (or hub). The inner radius is the HomeRadius setting.
    /// </summary>
    internal static class TrollHomeSpot
    {
        internal const int PerRing = 24; // candidate slots per ring (15 degrees apart)
        internal const int Rings = 6;    // rings searched when the inner ones are taken
        internal const float RingStep = 3f; // ring width in meters

        /// <summary>
        /// Height above the found ground where the zone is loaded.
        /// </summary>
        internal const float Lift = 0.5f;

        /// <summary>The same lift in the unloaded case: the geometry checks are skipped there (nothing loaded), so the spot sits a little higher to be safe.</summary>
        internal const float FarLift = 1.5f;

        /// <summary>Space a troll needs standing: free of solid geometry within this radius.</summary>
        internal const float TrollRadius = 1.6f;

        private static int _pieceMask;
        private static int _roofMask;

        /// <summary>
        /// The UNOCCUPIED spot number <paramref name="index"/> around <paramref name="bed"/>
        /// (0 = the first free one, in ring order), so trolls never share a position.
        /// </summary>
        /// <returns>The spot.</returns>
        internal static Vector3 Spot(Vector3 bed, int index)
        {
            float radius = ModSettings.HomeRadius.Value;
            int free = 0;
            // Searches 144 candidates (24 per ring, 6 rings); index counts only the free ones, so
            // index 2 is the third free spot in ring order.
            for (int n = 0; n < PerRing * Rings; n++)
            {
                Vector3 at;
                if (!Free(bed + Candidate(n, radius), out at)) continue;
                if (free++ == index) return at;
            }

            // When fewer than index+1 spots are free, the plain ring point is used without any
            // check, so two trolls can share a spot.
            Vector3 fallback = bed + Candidate(index, radius);
            bool loaded;
            fallback.y = Ground(fallback, out loaded) + FarLift;
            ModLog.Warn("TrollHomeSpot: no free spot around the bed for troll " + (index + 1) + " - plain ring point " + fallback.ToString("F1"));
            return fallback;
        }

        /// <summary>True when a troll can stand here; <paramref name="at"/> is the spot itself (lifted above the ground).</summary>
        /// <returns>The result.</returns>
        private static bool Free(Vector3 p, out Vector3 at)
        {
            bool loaded;
            float ground = Ground(p, out loaded);
            at = new Vector3(p.x, ground + (loaded ? Lift : FarLift), p.z);
            // Nothing to test against when the zone is not loaded, so every candidate there counts
            // as free and spots follow plain ring order.
            if (!loaded) return true; // not streamed in here (the unloaded troll case): trust it
            // The masks are resolved once, on the first loaded check.
            if (_pieceMask == 0)
            {
                _pieceMask = LayerMask.GetMask("piece", "piece_nonsolid", "static_solid", "Default_small");
                _roofMask = LayerMask.GetMask("piece");
            }

            // The sphere is centred 1.8 m above the spot, so it covers the troll's body rather
            // than the ground under it.
            if (Physics.CheckSphere(at + Vector3.up * 1.8f, TrollRadius, _pieceMask)) return false;
            // Any piece up to 40 m overhead rejects the spot, which keeps trolls out from under
            // roofs.
            if (Physics.Raycast(at + Vector3.up * 1f, Vector3.up, 40f, _roofMask)) return false;
            return true;
        }

        /// <summary>The terrain heights are streamed in by ZoneSystem around the player; far away there may be nothing (fall back to the generator height).</summary>
        /// <returns>The result.</returns>
        private static float Ground(Vector3 p, out bool loaded)
        {
            float height = 0f;
            // The generator height is used when the zone is not loaded, when ZoneSystem is
            // missing, or when the ground query fails.
            loaded = ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(p) && ZoneSystem.instance.GetGroundHeight(p, out height);
            if (loaded) return height;
            // Without a generator the input height is kept as it is.
            if (WorldGenerator.instance == null) return p.y;
            return WorldGenerator.instance.GetHeight(p.x, p.z);
        }

        /// <summary>The n-th candidate offset: PerRing slots per ring, 15 degrees apart, odd rings turned by half a slot, each ring RingStep further out.</summary>
        /// <returns>Candidate.</returns>
        internal static Vector3 Candidate(int n, float radius)
        {
            // Negative indexes are clamped to slot 0.
            if (n < 0) n = 0;
            int ring = n / PerRing;
            // Example: n = 25 is ring 1, slot 1; the angle is (1 + 0.5) × 15° = 22.5°, and the
            // distance is radius + 3 m.
            float angle = ((n % PerRing) + ring % 2 * 0.5f) * Mathf.PI * 2f / PerRing;
            float dist = radius + ring * RingStep;
            return new Vector3(Mathf.Cos(angle) * dist, 0f, Mathf.Sin(angle) * dist);
        }
    }
}
