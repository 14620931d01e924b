using System.Collections.Generic;

namespace SteveTheTroll.Features.Hubs.Domain
{
    /// <summary>
    /// Pure rules of the troll hubs: names and numbers, where they may stand, which one is nearest,
    /// the farm zone and leash around them, and the work speed without one near.
    /// </summary>
    internal static class HubRules
    {
        /// <summary>Flat metres from the hub's middle to its outer edge (walls and stairs).</summary>
        internal const float EdgeRadius = 15.5f;
        internal const int MaxHubs = 10;
        /// <summary>Least gap between two hubs' edges.</summary>
        internal const float MinGap = 1000f;
        /// <summary>Trolls farm up to this far from the hub's edge.</summary>
        internal const float FarmZone = 950f;
        /// <summary>A troll farther than this from the hub's middle walks back.</summary>
        internal const float Leash = 1000f;
        /// <summary>Without a hub this near (from its edge) the trolls work at half speed.</summary>
        internal const float HalfSpeedBeyond = 1250f;

        internal enum Verdict { Ok, TooMany, TooClose }

        /// <summary>One step of a walk back to the hub: go on, stop for good, leave this frame to the AI, or arrived.</summary>
        internal enum ReturnStep { Walk, Cancel, Yield, Done }

        internal static string DefaultName(int number) => "Troll Hub " + number;

        /// <summary>The lowest number from 1 up that none of the owner's hubs has.</summary>
        internal static int NextNumber(IList<int> taken)
        {
            int n = 1;
            while (taken != null && taken.Contains(n)) n++;
            return n;
        }

        /// <summary>Index of the owner's nearest hub in the parallel lists; -1 (distance -1) when the owner has none.</summary>
        internal static int NearestOwned(long owner, long[] owners, float[] distances, out float distance)
        {
            int best = -1;
            distance = -1f;
            for (int i = 0; owners != null && distances != null && i < owners.Length && i < distances.Length; i++)
            {
                if (owners[i] != owner || (best >= 0 && distances[i] >= distance)) continue;
                best = i;
                distance = distances[i];
            }
            return best;
        }

        /// <summary>Whether another hub may be built: at most MaxHubs of one owner, at least MinGap from every hub (nearest -1 = none).</summary>
        internal static Verdict Check(int ownCount, float nearest)
        {
            if (ownCount >= MaxHubs) return Verdict.TooMany;
            return nearest >= 0f && nearest < MinGap ? Verdict.TooClose : Verdict.Ok;
        }

        /// <summary>Distance from the hub's edge, given the flat distance from its middle; 0 on the hub.</summary>
        internal static float EdgeDistance(float centreFlat) => centreFlat > EdgeRadius ? centreFlat - EdgeRadius : 0f;

        /// <summary>The gap between two hubs' edges, given the flat distance between their middles.</summary>
        internal static float EdgeToEdge(float centreFlat) => centreFlat > 2f * EdgeRadius ? centreFlat - 2f * EdgeRadius : 0f;

        internal static float RadiusFromMiddle(float fromEdge) => fromEdge + EdgeRadius;

        /// <summary>The no-spawn sphere's radius from the middle for a radius beyond the edge; 0 stays off.</summary>
        internal static float NoSpawnSphereRadius(float beyondEdge) => beyondEdge > 0f ? beyondEdge + EdgeRadius : 0f;

        /// <summary>The work speed factor: half while hubs are on and the set is worn but no hub is within HalfSpeedBeyond (nearest -1 = none).</summary>
        internal static float SpeedFactor(float tamed, bool hubsOn, bool setActive, float nearest)
        {
            if (!hubsOn || !setActive) return tamed;
            return nearest >= 0f && nearest <= HalfSpeedBeyond ? tamed : tamed * 0.5f;
        }

        /// <summary>Whether a troll this far from its hub's edge may farm there; without a hub there is no zone.</summary>
        internal static bool FarmAllowed(bool hasHub, float fromEdge) => !hasHub || fromEdge <= FarmZone;

        /// <summary>Whether a troll this far (flat, from the middle) from its hub must walk back: beyond the leash,
        /// or, while already walking back, still outside the farm zone.</summary>
        internal static bool ShouldReturn(bool hasHub, float distance, bool walking)
            => hasHub && distance > (walking ? FarmZone : Leash);

        /// <summary>The next step of a walk back: a follow order cancels it, a fight or another client's troll yields
        /// the frame, inside the farm zone it is done.</summary>
        internal static ReturnStep NextStep(bool trollOwner, bool followOrder, bool fighting, float distance)
        {
            if (followOrder) return ReturnStep.Cancel;
            if (!trollOwner || fighting) return ReturnStep.Yield;
            return ShouldReturn(true, distance, true) ? ReturnStep.Walk : ReturnStep.Done;
        }
    }
}
