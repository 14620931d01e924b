using System;

namespace SteveTheTroll.Features.Trolls.Backpack.Domain {
    internal static class LevelRules {
        /// <summary>
        /// The distance from the centre to a corner; for 2.3 and 1.3 that is about 2.64.
        /// </summary>
        internal static float Radius(float halfX, float halfZ) {
            return (float)Math.Sqrt(halfX * halfX + halfZ * halfZ);
        }
    }

    internal static class DepotRules {
        internal const float Gap = 2f;

        // A new depot is laid out only when the nearest depot is at least this far away.
        internal const float StackSpacing = 12f;

        internal static bool InRing(float toBed, float min, float max) {
            // A negative distance is never in the ring, whatever min is; both bounds are
            // inclusive.
            return toBed >= 0f && toBed >= min && toBed <= max;
        }

        internal static bool Crowded(float distance, float radius) {
            // Both ends inclusive; a negative distance never counts as crowded.
            return distance >= 0f && distance <= radius;
        }

        // Another digger holds this depot and its reservation has not expired yet.
        internal static bool ReservedByOther(int holder, float reservedAt, int me, float now, float ttl) {
            // A holder of 0 means nobody holds it; your own reservation never blocks you. Example:
            // reserved at 10, now 14, ttl 5 still blocks; at 15 it no longer does.
            return holder != 0 && holder != me && (now - reservedAt) < ttl;
        }

        // A depot is dismantled once its chests are all empty, it is not in use, not reserved
        // and no frame stands above it.
        internal static bool Dismantle(int chests, int emptyChests, bool inUse, bool reserved, bool frameAbove) {
            // True only when Lifecycle returns Remove, so Wait and Keep both keep the depot
            // standing.
            return Lifecycle(chests, emptyChests, inUse, reserved, frameAbove) == Verdict.Remove;
        }

        internal enum Verdict { Keep, Wait, Remove }

        // What happens to a depot now: kept while any chest holds items, removed once all are
        // empty and nothing holds it, otherwise left waiting.
        internal static Verdict Lifecycle(int chests, int emptyChests, bool inUse, bool reserved, bool frameAbove) {
            // A depot with no chests, or with any chest still holding items, is kept and never
            // waits for removal.
            if (chests <= 0 || emptyChests != chests) return Verdict.Keep;
            return (inUse || reserved || frameAbove) ? Verdict.Wait : Verdict.Remove;
        }

        // A ring distance counted from the anchor's outer edge: a hub pushes the ring out by its edge.
        internal static float FromEdge(float fromBed, float anchorOuter) {
            return fromBed + anchorOuter;
        }

        internal static bool FarEnough(float distance, float spacing) {
            // Inclusive: a depot exactly StackSpacing away is far enough.
            return distance >= spacing;
        }
    }
}
