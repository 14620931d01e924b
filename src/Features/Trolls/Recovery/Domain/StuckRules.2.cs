using SteveTheTroll.Features.Trolls.Farming.Domain;

namespace SteveTheTroll.Features.Trolls.Recovery.Domain
{
    // The rules that decide what a stuck troll is stuck on and what it does about it. Everything here is a
    // function of its arguments - no Unity types, no clock, no Component - so the same decisions can be used
    // at runtime and checked without a game.
    internal static class StuckRules
    {
        internal const float StuckTrigger = 3f;
        internal const float RageSeconds = 5f;
        internal const float LegMetres = 10f;

        // FLOOR: when the clear bearing has no walkable distance, try a SHORTER leg rather than none - a small
        // sidestep around a carcass moves the troll; running 1m at a wall does not.
        internal const float MinLegMetres = 1f;
        internal const float GoodLegMetres = 3f;
        internal const float SustainedReset = 10f;
        /// <summary>
        /// Candidates are tried in this order and not by angle. 70° and 90° come before the sharper
        /// 45°, and wider turns come last.
        /// </summary>
        internal static readonly float[] CandidateAngles = { 70f, 90f, 45f, 110f, 135f };

        // PROGRESS IS MEASURED, NOT INFERRED FROM MOVEMENT.
        // A troll that drifts a little toward a destination it still can't reach looks identical to one
        // making progress. Progress is the distance to the destination SHRINKING by at least this much.
        internal const float MinGain = 0.25f;
        internal const float GainWindow = 1.5f;
        internal const float BlacklistSeconds = 120f;
        internal const int MaxFailedCycles = 2;
        internal const float LegMaxSeconds = 8f;
        internal const float LegStallSeconds = 1.5f;
        internal const float LegStallMetres = 0.3f;
        internal const float HeadOnClearMetres = 4f;
        internal const float HeadOnAhead = 3.5f;
        internal const float HeadOnHalfWidth = 1.8f;
        internal const float HeadOnOpposed = -0.5f;
        internal const float StepMaxRise = 0.9f;
        internal const float MaxWaterDepth = 0.4f;

        internal const float MinLegSpeed = 2.5f;

        // What kind of obstruction blocks the troll, and so whether it may break it.
        internal static Obstruction Classify(bool isCharacter, bool isPlayer, bool tamed, bool playerBuilt, bool breakable)
        {
            // A player-built structure is checked FIRST: a troll must not destroy another player's base.
            if (playerBuilt) return Obstruction.PlayerBuilt;

            if (isCharacter)
            {
                bool protect = isPlayer || tamed;
                return protect ? Obstruction.Protected : Obstruction.Destructible;
            }

            return breakable ? Obstruction.Destructible : Obstruction.Indestructible;
        }

        internal static bool Rageable(Obstruction o)
        {
            return o == Obstruction.Destructible;
        }

        // The sideways bearing a detour heads along. The two sides are mirror images.
        internal static void Direction(float ix, float iz, Side side, out float dx, out float dz)
        {
            float m = (float)System.Math.Sqrt(ix * ix + iz * iz);
            if (m < 0.00001f) { dx = 0; dz = 0; return; }
            ix /= m;
            iz /= m;
            // This rotates the bearing 90° in the XZ plane. For example, facing (0,1) gives (1,0)
            // for Right and (-1,0) for Left.
            dx = side == Side.Right ? iz : -iz;
            dz = side == Side.Right ? -ix : ix;
        }

        internal static Side Opposite(Side s)
        {
            return s == Side.Left ? Side.Right : Side.Left;
        }

        // How far ahead, angled this far off the blocked direction, to test for walkability.
        internal static float CandidateMetres(float angleDeg)
        {
            // Angles of 70° or less test 20 m. Wider angles test 30 m.
            return angleDeg <= 70f ? 20f : 30f;
        }

        // Rotated from the NORMALISED direction.
        internal static void Rotate(float ix, float iz, Side side, float angleDeg, out float dx, out float dz)
        {
            float m = (float)System.Math.Sqrt(ix * ix + iz * iz);
            if (m < 0.00001f) { dx = 0; dz = 0; return; }
            ix /= m;
            iz /= m;
            double r = (side == Side.Right ? angleDeg : -angleDeg) * System.Math.PI / 180.0;
            float c = (float)System.Math.Cos(r);
            float s = (float)System.Math.Sin(r);
            // A positive angle turns toward Right. For example, (0,1) rotated 90° to the Right
            // gives (1,0), the same as Direction.
            dx = ix * c + iz * s;
            dz = -ix * s + iz * c;
        }

        // The candidate index from sampled walkable metres per candidate: the first with a good leg, else the
        // longest above the floor, else -1.
        internal static int PickCandidate(System.Collections.Generic.IList<float> metres)
        {
            if (metres == null) return -1;
            int pick = -1;
            // Starting just below 1 m means only candidates longer than about 1 m can be picked as
            // a fallback. On a tie the earliest candidate wins.
            float best = 0.999f;
            for (int i = 0; i < metres.Count; i++)
            {
                if (metres[i] >= GoodLegMetres) return i;
                if (metres[i] > best) { best = metres[i]; pick = i; }
            }
            return pick;
        }

        // The timeout for a leg: at least the fixed ceiling, longer for a long planned leg.
        internal static float LegSeconds(float planned)
        {
            // A 10 m leg at 2.5 m/s needs 4 s, so the 8 s floor applies. A 30 m leg gets 12 s.
            return System.Math.Max(LegMaxSeconds, planned / MinLegSpeed);
        }

        // Whether one sampled step of the route is walkable: not steeper than the troll can climb, not under
        // deep water, and no blocker.
        internal static bool StepOk(float rise, float waterDepth, bool blocked)
        {
            return !blocked && System.Math.Abs(rise) <= StepMaxRise && waterDepth <= MaxWaterDepth;
        }

        // How long a planned leg may walk: how far it runs before a step stops being walkable. The leg must
        // stop where the sampled route did, not run the planned distance regardless.
        internal static float PlanMetres(System.Collections.Generic.IList<bool> stepsOk, float maxMetres)
        {
            int n = 0;
            while (stepsOk != null && n < stepsOk.Count && n < (int)maxMetres && stepsOk[n]) n++;
            return n;
        }

        // Chooses a side, and reports `metres` 0 when neither side has room for a leg.
        internal static Side ChooseSide(Side preferred, float preferredMetres, float otherMetres, out float metres)
        {
            // The preferred side wins when it is good, or when it is at least MinLegMetres and no
            // shorter than the other side. Otherwise the other side is used only if it reaches
            // MinLegMetres.
            if (preferredMetres >= GoodLegMetres ||
                (preferredMetres >= MinLegMetres && preferredMetres >= otherMetres))
            { metres = preferredMetres; return preferred; }
            if (otherMetres >= MinLegMetres) { metres = otherMetres; return Opposite(preferred); }
            metres = 0f;
            // When metres is 0 the preferred side is still returned, and LegDone will finish that
            // leg at once.
            return preferred;
        }

        // Whether a leg has run its course: too short to plan, walked to within 0.5m of the plan, out of
        // time, or stalled.
        internal static bool LegDone(float walked, float planned, float legSeconds, float stalledSeconds)
        {
            // A leg planned shorter than 1 m is done immediately. A leg counts as walked when it
            // is within 0.5 m of the plan.
            return planned < MinLegMetres
                || walked >= planned - 0.5f
                || legSeconds >= LegSeconds(planned)
                || stalledSeconds >= LegStallSeconds;
        }

        // Whether two trolls are meeting face on: the other is in the corridor ahead of this one, and the
        // two are facing roughly opposite ways.
        internal static bool HeadOn(GroundPoint me, GroundPoint myFacing, GroundPoint other, GroundPoint otherFacing)
        {
            // This is a point 10 m along the troll's facing, used as the corridor direction. Only
            // HeadOnAhead (3.5 m) of it with a 1.8 m half-width is checked.
            var mine = new GroundPoint(me.X + myFacing.X * 10f, me.Z + myFacing.Z * 10f);
            return TargetRules.Blocked(me, mine, other, HeadOnAhead, HeadOnHalfWidth)
                && myFacing.X * otherFacing.X + myFacing.Z * otherFacing.Z <= HeadOnOpposed;
        }

        // Once two trolls are this far apart, they have passed each other and a rage or a detour is no longer
        // what either of them needs.
        internal static bool HeadOnClear(float separation)
        {
            return separation >= HeadOnClearMetres;
        }
    }
}
