using System.Collections.Generic;

namespace SteveTheTroll.Features.Trolls.Backpack.Domain {
    // The depot. Each part is X, Y, Z relative to the pivot point with its yaw.
    internal static class DepotData {
        /// <summary>
        /// MaxStack and the half extents are plain values here; HalfX and HalfZ fit
        /// LevelRules.Radius, which turns 2.3 and 1.3 into about 2.64.
        /// </summary>
        internal const int MaxStack = 5;
        internal const float HalfX = 2.3f, HalfZ = 1.3f;

        internal const string ChestPrefab = "piece_chest";

        // The rise that puts a floor's underside above a chest's lid. 0 once it already clears.
        internal static float FloorLift(float chestTop, float floorTop, float clearance) {
            // Example: chest top 0.9, clearance 0.1, floor top 0.8 gives a rise of 0.2; a floor
            // top of 1.2 gives 0.
            float rise = (chestTop + clearance) - floorTop;
            return rise > 0f ? rise : 0f;
        }

        internal struct Part {
            internal readonly string Prefab;
            internal readonly float X, Y, Z;
            internal readonly float Yaw;
            internal Part(string prefab, float x, float y, float z, float yaw) {
                Prefab = prefab;
                // Unlike BackpackData.Piece, the values are kept as given, because depot parts are
                // already relative to the pivot.
                X = x; Y = y; Z = z; Yaw = yaw;
            }
        }

        // Six posts in two rows and two floors above the chests.
        internal static readonly Part[] Frame = new[] {
            new Part("wood_pole",        -2.00f,  0.5f, -1.00f, 180f),
            new Part("wood_pole",         0.00f,  0.5f, -1.00f, 180f),
            new Part("wood_pole",         2.00f,  0.5f, -1.00f, 180f),
            new Part("wood_pole",        -2.00f,  0.5f,  1.00f, 180f),
            new Part("wood_pole",         0.00f,  0.5f,  1.00f, 180f),
            new Part("wood_pole",         2.00f,  0.5f,  1.00f, 180f),
            // floors
            new Part("wood_floor",       -1.00f,  1.0f,  0.0f,   0f),
            new Part("wood_floor",        1.00f,  1.0f,  0.0f,   0f),
        };

        /// <summary>
        /// Two rows of two chests facing away from each other, 0.52 on either side of the centre
        /// line, under the two floors at x -1 and 1.
        /// </summary>
        internal static readonly Part[] Chests = new[] {
            new Part(ChestPrefab, -1.00f, 0.0f, -0.52f, 180f),
            new Part(ChestPrefab,  1.00f, 0.0f, -0.52f, 180f),
            new Part(ChestPrefab, -1.00f, 0.0f,  0.52f,   0f),
            new Part(ChestPrefab,  1.00f, 0.0f,  0.52f,   0f),
        };
    }

    internal readonly struct DepotCandidate {
        internal bool HasEmptySlot { get; }
        internal bool Crowded { get; }
        internal bool ReservedByOther { get; }
        internal float Distance { get; }
        // Whether the troll has a path to it.
        internal bool Reachable { get; }
        internal DepotCandidate(bool hasEmptySlot, bool crowded, bool reservedByOther, float distance, bool reachable) {
            HasEmptySlot = hasEmptySlot;
            Crowded = crowded;
            ReservedByOther = reservedByOther;
            Distance = distance;
            Reachable = reachable;
        }
    }

    internal readonly struct DepotPlan {
        internal int Chosen { get; }
        internal int Skipped { get; }
        /// <summary>
        /// A negative Chosen means no existing depot fits, which is read as building a new one.
        /// </summary>
        internal bool BuildNew { get { return Chosen < 0; } }
        // True when no depot was chosen and at least one with room was skipped as crowded or reserved.
        internal bool AvoidBusy { get { return Chosen < 0 && Skipped > 0; } }
        internal DepotPlan(int chosen, int skipped) { Chosen = chosen; Skipped = skipped; }
    }

    // Which depot to stack into: the nearest one with room that is neither crowded nor reserved
    // by another, a reachable one before any the troll has no path to; on a distance tie the
    // first one wins.
    internal static class DepotPlanner {
        internal static DepotPlan Choose(IList<DepotCandidate> chests) {
            // Chosen starts at -1, so an empty or null list yields BuildNew with nothing skipped.
            int chosen = -1, skipped = 0;
            float best = float.MaxValue;
            bool bestReachable = false;
            if (chests == null) return new DepotPlan(-1, 0);
            for (int i = 0; i < chests.Count; i++) {
                var c = chests[i];
                // Full chests are neither chosen nor counted as skipped, so they never raise
                // AvoidBusy.
                if (!c.HasEmptySlot) continue;
                if (c.Crowded || c.ReservedByOther) { skipped++; continue; }
                // The strict less-than keeps the earlier index on equal distances.
                if (c.Reachable == bestReachable ? c.Distance < best : c.Reachable) { best = c.Distance; chosen = i; bestReachable = c.Reachable; }
            }
            return new DepotPlan(chosen, skipped);
        }
    }
}
