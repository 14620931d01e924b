using System.Collections.Generic;
using KydlCore.Common;
using UnityEngine;

namespace SteveTheTroll.Features.Trolls.Backpack.Infrastructure
{
    // Picks the stack's ground point: search in rings around the bed for ground that is level enough, clear,
    // away from other depots, not under a roof and, on the first pass, reachable by the troll.
    internal static class DepotSpots
    {
        /// <summary>
        /// Layer masks are fetched lazily; 0 means not fetched yet, so a mask that resolves to 0 is
        /// fetched again on every call.
        /// </summary>
        private static int _blockMask;
        private static int _roofMask;
        private static int _pieceMask;

        /// <summary>
        /// One shared list is reused for every path query. It is cleared before each query so a
        /// previous path never counts.
        /// </summary>
        private static readonly List<Vector3> Path = new List<Vector3>();

        // The first free spot, nearest rings first; `level` says whether that spot is worth evening out.
        internal static bool FindSpot(Character troll, Vector3 bed, out Vector3 at, out Quaternion rot, out bool level)
        {
            at = bed;
            rot = Quaternion.identity;
            level = false;
            bool canLevel = DepotGround.CanLevel;
            // Ground that can be evened out may be rougher: 2.5 m of height spread across the
            // footprint instead of 1 m.
            float maxSlope = canLevel ? TrollDepot.MaxSlopeLevelled : TrollDepot.MaxSlopeAsIs;
            BaseAI ai = troll.GetComponent<BaseAI>();
            // Without a BaseAI the path query falls back to the troll-sized agent.
            Pathfinding.AgentType agent = ai != null ? ai.m_pathAgentType : Pathfinding.AgentType.TrollSize;
            int checked_ = 0;
            int uneven = 0;
            int blocked = 0;
            int neighbors = 0;
            int roofed = 0;
            int cannotReach = 0;
            // Two passes: first only spots the troll can reach by path; if none fits, the second pass skips the
            // reachability check and, where the ground can be levelled, accepts steeper ground.
            for (int pass = 0; pass < 2; pass++)
            {
                bool relaxed = pass == 1;
                // Only the relaxed pass with levelling raises the limit, to 5 m. Without
                // levelling, both passes use the same slope limit.
                float allowed = relaxed && canLevel ? TrollDepot.MaxSlopeRelaxed : maxSlope;
                // Rings step out 2 m at a time from MinFromBed, so nearer spots are always tried
                // first.
                for (float dist = TrollDepot.MinFromBed; dist <= TrollDepot.MaxFromBed; dist += TrollDepot.RingStep)
                {
                    for (int k = 0; k < TrollDepot.Angles; k++)
                    {
                        // Each ring is turned by dist/4 of a 1/16 step, so neighbouring rings are
                        // staggered. For example, at 4 m the offset is 1 step (22.5°) and at 6 m
                        // it is 1.5 steps, so the next ring's points fall between the previous
                        // ring's.
                        float angle = (k + dist / 2f * 0.5f) * Mathf.PI * 2f / 16f;
                        Vector3 right = bed + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * dist;
                        // The stack faces the bed.
                        Vector3 face = bed - right;
                        face.y = 0f;
                        Quaternion rotation = Quaternion.LookRotation(face.normalized, Vector3.up);
                        checked_++;
                        Vector3 ground;
                        float roughness;
                        bool flatten;
                        if (!Level(right, rotation, allowed, canLevel, out ground, out roughness, out flatten)) { uneven++; continue; }
                        if (!Free(ground, rotation)) { blocked++; continue; }
                        if (!AwayFromStacks(ground)) { neighbors++; continue; }
                        if (Covered(ground, rotation)) { roofed++; continue; }
                        // Only the first pass asks for a path, because pathfinding is the
                        // costliest check.
                        if (!relaxed && !Reachable(troll, agent, ground)) { cannotReach++; continue; }
                        at = ground;
                        rot = rotation;
                        level = flatten;
                        ModLog.Info($"TrollDepot: new stack at {at.ToString("F1")}, {dist.ToString("0")} m from the bed, ground uneven by {roughness.ToString("F2")} m"
                            + (flatten ? " -> levelled" : "")
                            + (relaxed ? " (relaxed search: reachability not checked)" : "")
                            + $" ({checked_.ToString()} spot(s) checked)");
                        return true;
                    }
                }
            }
            ModLog.Info($"TrollDepot: none of {checked_.ToString()} spot(s) near the bed fits "
                + $"(ground too uneven {uneven.ToString()}, blocked {blocked.ToString()}, too near another depot {neighbors.ToString()}, under a roof {roofed.ToString()}, unreachable {cannotReach.ToString()})");
            return false;
        }

        // Samples the ground height on a 3x3 grid over the footprint (2.3 m and 1.3 m out from the centre) - the
        // centre alone would call a slope flat. `ground` is the highest sample, or the average when the spot is to
        // be flattened; `flatten` says the spot is uneven enough to be worth levelling.
        private static bool Level(Vector3 p, Quaternion q, float maxSlope, bool canLevel, out Vector3 ground, out float slope, out bool flatten)
        {
            ground = p;
            slope = 0f;
            flatten = false;
            ZoneSystem zones = ZoneSystem.instance;
            if (zones == null) return false;
            float lo = float.MaxValue;
            float hi = float.MinValue;
            float sum = 0f;
            int n = 0;
            for (int di = -1; di <= 1; di++)
            {
                for (int dk = -1; dk <= 1; dk++)
                {
                    // Samples are turned with the stack's rotation, so the grid covers the real
                    // footprint and not an axis-aligned square.
                    float h = zones.GetGroundHeight(p + q * new Vector3(di * 2.3f, 0f, dk * 1.3f));
                    if (h < lo) lo = h;
                    if (h > hi) hi = h;
                    sum += h;
                    n++;
                }
            }
            slope = hi - lo;
            // A spread of 0.15 m or less is left as it is.
            flatten = canLevel && slope > 0.15f;
            // Unlevelled spots sit on the highest sample so no corner is buried. Levelled spots
            // use the mean height, so cut and fill roughly balance.
            ground = new Vector3(p.x, flatten ? sum / n : hi, p.z);
            return slope <= maxSlope;
        }

        // The footprint itself must be clear of anything solid; a wider box around it must be clear of built pieces.
        private static bool Free(Vector3 ground, Quaternion q)
        {
            if (_blockMask == 0) _blockMask = LayerMask.GetMask("piece", "piece_nonsolid", "static_solid", "Default", "Default_small", "vehicle");
            if (_pieceMask == 0) _pieceMask = LayerMask.GetMask("piece", "piece_nonsolid");
            // Half height of the stack plus 0.15 m of headroom.
            float half = DepotPrefab.Height * 0.5f + 0.15f;
            // The box is lifted 0.1 m so its bottom stays clear of the ground it stands on.
            if (Physics.CheckBox(ground + Vector3.up * (half + 0.1f), new Vector3(2.3f, half, 1.3f), q, _blockMask)) return false;
            // The wider box adds 2 m on every side but only tests pieces, so rocks and trees may
            // stand close.
            return !Physics.CheckBox(ground + Vector3.up * (half + 0.1f), new Vector3(4.3f, half, 3.3f), q, _pieceMask);
        }

        // No other depot within 12 m.
        private static bool AwayFromStacks(Vector3 ground)
        {
            foreach (ZNetView near in TrollDepot.Near(ground, DepotPrefab.Name))
            {
                if (!Domain.DepotRules.FarEnough(TrollDepot.Flat(near.transform.position - ground), Domain.DepotRules.StackSpacing)) return false;
            }
            return true;
        }

        // Under a roof if any of three upward rays across the footprint hits a built piece within 40 m.
        private static bool Covered(Vector3 ground, Quaternion q)
        {
            if (_roofMask == 0) _roofMask = LayerMask.GetMask("piece");
            for (int c = -1; c <= 1; c++)
            {
                // Rays start 0.3 m above the stack's top, at -2, 0 and +2 m along its width, so
                // the stack itself and low clutter don't count as a roof.
                if (Physics.Raycast(ground + q * new Vector3(c * 2f, 0f, 0f) + Vector3.up * (DepotPrefab.Height + 0.3f), Vector3.up, 40f, _roofMask)) return true;
            }
            return false;
        }

        // Reachable with the troll's own path agent (troll-sized without a BaseAI).
        internal static bool CanReach(Character troll, Vector3 ground)
        {
            BaseAI ai = troll.GetComponent<BaseAI>();
            return Reachable(troll, ai != null ? ai.m_pathAgentType : Pathfinding.AgentType.TrollSize, ground);
        }

        // The troll must find a path that ends within 10 m of the spot; without pathfinding, assume it can.
        private static bool Reachable(Character troll, Pathfinding.AgentType agent, Vector3 ground)
        {
            if (Pathfinding.instance == null) return true;
            Path.Clear();
            if (!Pathfinding.instance.GetPath(troll.transform.position, ground, Path, agent, false, true, false)) return false;
            // An empty path counts as unreachable. A path whose end falls short of the spot is
            // accepted when it ends within 10 m of it.
            return Path.Count > 0 && TrollDepot.Flat(Path[Path.Count - 1] - ground) <= 10f;
        }
    }
}
