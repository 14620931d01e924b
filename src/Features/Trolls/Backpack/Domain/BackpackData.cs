/*
 * Describes the backpack as a fixed list of building pieces, together with small numeric rules for
 * whether it is full, whether the troll collects and whether something is in range. Each Piece
 * subtracts the pivot from the coordinates it is given, so Pieces holds offsets from the pivot.
 * Chests picks the chest entries out of Pieces by index. BackpackRules works only on counts, flags
 * and callbacks, never on Unity objects.
 */
using System;
using UnityEngine;
using static SteveTheTroll.Features.Trolls.Backpack.Domain.BackpackRules;

namespace SteveTheTroll.Features.Trolls.Backpack.Domain {
    // The backpack's building pieces. Each piece is stored relative to the backpack pivot.
    internal static class BackpackData {
        internal struct Piece {
            internal readonly string Prefab;
            internal readonly float X, Y, Z;
            internal readonly float Yaw;
            /// <summary>
            /// Only the position is shifted and the yaw is kept as given. For example, the first
            /// entry (-1.980, 0.500, 0.325) is stored as about (-2.0, -1.0, 3.0). The pivot values
            /// are constants, so this works whatever order the static fields are initialised in.
            /// </summary>
            internal Piece(string prefab, float x, float y, float z, float yaw) {
                Prefab = prefab;
                X = x - PivotX;
                Y = y - PivotY;
                Z = z - PivotZ;
                Yaw = yaw;
            }
        }

        // The backpack pivot; every piece is stored as an offset from it.
        internal const float PivotX = 0.02f, PivotY = 1.5f, PivotZ = -2.675f;

        /// <summary>
        /// The four piece_chest entries sit at indexes 11, 14, 20 and 35, which are the indexes
        /// listed in Chests. Adding, removing or reordering any entry before index 35 therefore
        /// means Chests has to be updated to match.
        /// </summary>
        internal static readonly Piece[] Pieces = new[] {
            new Piece("woodiron_beam",       -1.980f, 0.500f,  0.325f,  90f),
            new Piece("iron_wall_2x2",        1.020f, 1.500f,  1.325f,   0f),
            new Piece("woodiron_beam",       -0.980f, 0.500f,  1.325f,   0f),
            new Piece("woodiron_beam",        2.020f, 0.500f,  0.325f,  90f),
            new Piece("woodiron_beam",        2.020f, 2.500f,  0.325f,  90f),
            new Piece("woodiron_pole",        2.020f, 1.500f, -0.675f, 270f),
            new Piece("woodiron_beam",        1.020f, 0.500f,  1.325f,   0f),
            new Piece("iron_wall_2x2",        1.020f, 1.500f, -0.675f, 180f),
            new Piece("woodiron_pole",        0.020f, 1.500f,  1.325f,  90f),
            new Piece("iron_wall_2x2",       -1.980f, 1.500f,  0.325f, 270f),
            new Piece("woodiron_beam",        1.020f, 2.500f,  1.325f,   0f),
            new Piece("piece_chest",          1.813f, 0.502f,  0.2045f, 90f),
            new Piece("woodiron_pole",       -1.980f, 1.500f, -0.675f, 270f),
            new Piece("woodiron_beam",       -0.980f, 2.500f,  1.325f,   0f),
            new Piece("piece_chest",         -0.835f, 0.652f,  1.4025f,  0f),
            new Piece("woodiron_beam",        2.020f, 0.500f, -0.675f,  90f),
            new Piece("iron_floor_2x2",       0.020f, 0.500f,  0.325f,   0f),
            new Piece("woodiron_beam",        2.020f, 2.500f, -2.675f,  90f),
            new Piece("woodiron_beam",        2.020f, 2.500f, -0.675f,  90f),
            new Piece("woodiron_pole",       -1.980f, 1.500f,  1.325f, 270f),
            new Piece("piece_chest",         -1.773f, 0.502f,  0.2045f,270f),
            new Piece("iron_floor_2x2",       1.020f, 2.500f,  0.325f, 270f),
            new Piece("woodiron_beam",       -1.980f, 2.500f, -0.675f,  90f),
            new Piece("iron_wall_2x2",       -0.980f, 1.500f, -0.675f, 180f),
            new Piece("iron_wall_2x2",        2.020f, 1.500f,  0.325f,  90f),
            new Piece("woodiron_beam",       -0.980f, 0.500f, -0.675f,   0f),
            new Piece("woodiron_beam",       -1.980f, 2.500f,  0.325f,  90f),
            new Piece("iron_wall_2x2",       -0.980f, 1.500f,  1.325f,   0f),
            new Piece("woodiron_beam_45",    -1.980f, 1.500f, -2.675f,  90f),
            new Piece("woodiron_beam",       -0.980f, 2.500f, -0.675f,   0f),
            new Piece("woodiron_beam_45",     2.020f, 1.500f, -2.675f,  90f),
            new Piece("woodiron_pole",        2.020f, 1.500f,  1.325f, 270f),
            new Piece("woodiron_beam",        1.020f, 2.500f, -0.675f,   0f),
            new Piece("woodiron_beam",        0.020f, 2.500f,  0.325f,  90f),
            new Piece("woodiron_pole",        0.020f, 1.500f, -0.675f,  90f),
            new Piece("piece_chest",          0.875f, 0.652f,  1.4025f,  0f),
            new Piece("iron_floor_2x2",      -0.980f, 0.500f,  0.325f,   0f),
            new Piece("woodiron_beam",       -1.980f, 2.500f, -2.675f,  90f),
            new Piece("woodiron_beam",        1.020f, 0.500f, -0.675f,   0f),
            new Piece("woodiron_beam",       -1.980f, 0.500f, -0.675f,  90f),
            new Piece("iron_floor_2x2",      -0.980f, 2.500f,  0.325f, 270f),
        };

        // Which entries of Pieces are the backpack chests.
        internal static readonly int[] Chests = new[] { 11, 14, 20, 35 };
    }

    // The backpack's rules, apart from Unity so they can be checked as numbers.
    internal static class BackpackRules {
        /// <summary>
        /// Asks hasEmptySlot about chest indexes 0 to chests-1 and returns false at the first one
        /// that has room. A null callback also counts as not full. When every chest answers no, the
        /// result is full. Zero chests counts as full, and a negative count counts as not full.
        /// </summary>
        internal static bool Full(int chests, Func<int, bool> hasEmptySlot) {
            if (hasEmptySlot == null) return false;
            for (int i = 0; i < chests; i++) if (hasEmptySlot(i)) return false;
            return chests >= 0;
        }

        /// <summary>
        /// Collecting needs all three conditions at once: the troll is owned here, it is not busy
        /// and it is not full.
        /// </summary>
        internal static bool Collects(bool owner, bool busy, bool full) {
            return owner && !busy && !full;
        }

        /// <summary>
        /// Both arguments must be squared distances. A distance exactly at the range counts as in
        /// range, so 9 against 9 gives true.
        /// </summary>
        internal static bool InRange(float distance2, float range2) {
            return distance2 <= range2;
        }
    }
}
