using System;
using System.Collections.Generic;
using SteveTheTroll.Features.Trolls.Farming.Domain;

namespace SteveTheTroll.Features.Trolls.Recovery.Domain
{
    // Which way a detour leg turns.
    internal enum Side { Left, Right }

    // What stands in the way of a step.
    internal enum Obstruction { None, PlayerBuilt, Protected, Destructible, Indestructible }

    // What counts as a blockage and what is done about it, as pure decisions.
    // Raging is the first attempt; the detours are this plugin's own and are
    // intended to work against players and tame animals as well.
    internal static class StuckRules
    {
        // The troll counts as stuck after this much walking without real
        // progress; then the one-shot rage happens, then detours.
        internal const float StuckTrigger = 3f;
        internal const float RageSeconds = 5f;
        internal const float LegMetres = 10f;
        internal const float MinLegMetres = 1f;
        internal const float GoodLegMetres = 3f;
        internal const float SustainedReset = 10f;
        internal const float BlacklistSeconds = 120f;
        internal const int MaxFailedCycles = 2;

        // Progress towards the player must be at least this, and inside the window
        // below, for an attempt to be allowed to end.
        internal const float MinGain = 0.25f;
        internal const float GainWindow = 1.5f;

        // Walking the leg must be cheaper than turning back, or the troll turns
        // back.  So one leg may not take longer than this judged at a safe speed.
        internal const float LegMaxSeconds = 8f;
        internal const float MinLegSpeed = 2.5f;
        internal const float LegStallSeconds = 1.5f;
        internal const float LegStallMetres = 0.3f;
        internal const float HeadOnClearMetres = 4f;

        // Head-on tunnel ahead of the troll, and how opposed the facings must be.
        internal const float HeadOnAhead = 3.5f;
        internal const float HeadOnHalfWidth = 1.8f;
        internal const float HeadOnOpposed = -0.5f;

        internal const float StepMaxRise = 0.9f;
        internal const float MaxWaterDepth = 0.4f;

        // Every way how a step hits resistance, kept apart, so that the log shows
        // which of them really limits the walk.
        internal static Obstruction Classify(bool isCharacter, bool isPlayer, bool tamed,
                                             bool playerBuilt, bool breakable)
        {
            // Player-built is checked first, so it wins over every other flag.
            if (playerBuilt) { return Obstruction.PlayerBuilt; }
            // Players and tamed characters are protected; any other character counts as
            // destructible.
            if (isCharacter) { return isPlayer || tamed ? Obstruction.Protected : Obstruction.Destructible; }
            return breakable ? Obstruction.Destructible : Obstruction.Indestructible;
        }

        private static readonly string[] OreWords = new string[] { "copper", "tin", "silver", "iron", "obsidian", "ore", "scrap", "coal" };

        // A plain rock or boulder: no ore in its name, and it drops nothing but
        // stone or flint.
        internal static bool IsPlainRock(string prefab, bool isMineRock, IEnumerable<string> dropNames)
        {
            // A null or empty prefab is matched as "", so only the mine-rock flag can still let it
            // through.
            string name = string.IsNullOrEmpty(prefab) ? "" : prefab.ToLowerInvariant();
            if (!isMineRock && !name.Contains("rock") && !name.Contains("boulder")) { return false; }
            foreach (string word in OreWords)
            {
                if (name.Contains(word)) { return false; }
            }
            // Without drop names only the name decides; empty drop names are skipped.
            if (dropNames != null)
            {
                foreach (string drop in dropNames)
                {
                    if (!string.IsNullOrEmpty(drop)
                        && !drop.Equals("Stone", StringComparison.OrdinalIgnoreCase)
                        && !drop.Equals("Flint", StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        internal static bool Rageable(Obstruction o)
        {
            return o == Obstruction.Destructible;
        }

        // Direction into which a side walk of a wall goes.  side being RIGHT,
        // that is, to the right from the troll's point of view, in the player's
        // direction.
        internal static void Direction(float ix, float iz, Side side, out float dx, out float dz)
        {
            // The direction to the player is normalised first; a near-zero one gives no direction
            // at all.
            float i = (float)Math.Sqrt(ix * ix + iz * iz);
            if (i < 1e-5f)
            {
                dx = dz = 0f;
                return;
            }
            ix /= i;
            iz /= i;
            // Right turns (ix, iz) into (iz, -ix): facing (0, 1), right is (1, 0) and left is (-1,
            // 0).
            dx = side == Side.Right ? iz : -iz;
            dz = side == Side.Right ? -ix : ix;
        }

        internal static Side Opposite(Side side)
        {
            return side == Side.Left ? Side.Right : Side.Left;
        }

        // Angles tried, turned away from the direction to the player.
        internal static readonly float[] CandidateAngles = new float[] { 70f, 90f, 45f, 110f, 135f };

        // Distance a candidate is probed for.
        internal static float CandidateMetres(float angleDeg)
        {
            // 70 degrees and tighter are probed for 20 m, anything wider for 30 m.
            return angleDeg <= 70f ? 20f : 30f;
        }

        // The direction to the player turned by the given angle towards the side.
        internal static void Rotate(float ix, float iz, Side side, float angleDeg, out float dx, out float dz)
        {
            float i = (float)Math.Sqrt(ix * ix + iz * iz);
            if (i < 1e-5f)
            {
                dx = dz = 0f;
                return;
            }
            ix /= i;
            iz /= i;
            // Right turns by the positive angle: (0, 1) at 90 degrees right gives (1, 0), the same
            // as Direction.
            double rad = (side == Side.Right ? angleDeg : -angleDeg) * Math.PI / 180.0;
            float cos = (float)Math.Cos(rad);
            float sin = (float)Math.Sin(rad);
            dx = ix * cos + iz * sin;
            dz = -ix * sin + iz * cos;
        }

        // The first candidate that clears a good leg wins; otherwise the most open
        // one that clears at least a metre - among equally open ones the earliest.
        internal static int PickCandidate(IList<float> metres)
        {
            if (metres == null) { return -1; }
            int best = -1;
            // The floor is just under a metre, so a fallback must clear about a metre; an empty or
            // null list gives -1.
            float bestMetres = 0.999f;
            for (int i = 0; i < metres.Count; i++)
            {
                // 3 m or more wins at once, even if a later candidate is more open.
                if (metres[i] >= GoodLegMetres) { return i; }
                if (metres[i] > bestMetres) { bestMetres = metres[i]; best = i; }
            }
            return best;
        }

        // How long one leg may take, judged at a safe walking pace, with a floor
        // for the very short legs.
        internal static float LegSeconds(float planned)
        {
            // A 10 m leg gets 8 s (the floor), a 25 m leg 10 s.
            return Math.Max(LegMaxSeconds, planned / MinLegSpeed);
        }

        // A step is usable when it is passable at all and the ground does not
        // leap upwards (walls stay walls).
        internal static bool StepOk(float rise, float waterDepth, bool blocked)
        {
            return !blocked && Math.Abs(rise) <= StepMaxRise && waterDepth <= MaxWaterDepth;
        }

        // Metres that can really be walked off along a side: the consecutive
        // steps into the given direction, up to the most desirable length.
        internal static float PlanMetres(IList<bool> stepsOk, float maxMetres)
        {
            int good = 0;
            // Each passing step counts as one metre; counting stops at the first failing step or
            // at the capped length, and a null list gives 0.
            while (stepsOk != null && good < (int)maxMetres && good < stepsOk.Count && stepsOk[good])
            {
                good++;
            }
            return good;
        }

        // The preferred side is used when it offers a good leg or at least it is
        // no worse than the other one; otherwise the longer way round is taken,
        // provided it is passable at all - the troll never only walks a step
        // into a dead end.
        internal static Side ChooseSide(Side preferred, float preferredMetres, float otherMetres, out float metres)
        {
            // Preferred 2 m against other 5 m takes the other side; preferred 2 m against 1.5 m
            // keeps the preferred one.
            if (preferredMetres >= GoodLegMetres || (preferredMetres >= MinLegMetres && preferredMetres >= otherMetres))
            {
                metres = preferredMetres;
                return preferred;
            }
            if (otherMetres >= MinLegMetres)
            {
                metres = otherMetres;
                return Opposite(preferred);
            }
            // Neither side offers a metre: the preferred side is returned with 0 m, which LegDone
            // treats as finished at once.
            metres = 0f;
            return preferred;
        }

        // Cut a leg off only right before its destination; and once nothing
        // moves at all, or the leg took too long, the leg is simply over.
        internal static bool LegDone(float walked, float planned, float legSeconds, float stalledSeconds)
        {
            // A plan under a metre ends at once; otherwise within half a metre of the plan counts
            // as done.
            return planned < MinLegMetres || walked >= planned - 0.5f || legSeconds >= LegSeconds(planned)
                || stalledSeconds >= LegStallSeconds;
        }

        // Two trolls walking towards each other: the other one is in the tunnel
        // ahead, and the facings are roughly opposed.
        internal static bool HeadOn(GroundPoint me, GroundPoint myFacing,
                                    GroundPoint other, GroundPoint otherFacing)
        {
            // The line ahead is 10 m long along the facing; the tunnel checked on it is set by
            // HeadOnAhead and HeadOnHalfWidth.
            GroundPoint ahead = new GroundPoint(me.X + myFacing.X * 10f, me.Z + myFacing.Z * 10f);
            return TargetRules.Blocked(me, ahead, other, HeadOnAhead, HeadOnHalfWidth)
                && myFacing.X * otherFacing.X + myFacing.Z * otherFacing.Z <= HeadOnOpposed;
        }

        // Past this separation opposed facings alone mean nothing: a troll standing
        // in the other one's view is not in the way, only in the line of sight.
        internal static bool HeadOnClear(float separation)
        {
            // At 4 m or more, head-on is treated as resolved.
            return separation >= HeadOnClearMetres;
        }
    }
}
