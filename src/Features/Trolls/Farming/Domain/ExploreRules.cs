using System;

namespace SteveTheTroll.Features.Trolls.Farming.Domain
{
    /// <summary>Where a troll with nothing to farm explores next: outward from its hub in steps, turning
    /// away from places known to be spent and from the edge of the farm zone. Headings are degrees on the ground
    /// plane, 0 along +x and 90 along +z.</summary>
    internal static class ExploreRules
    {
        /// <summary>Length of one exploration step.</summary>
        internal const float StepMetres = 60f;
        /// <summary>The turn between two tried headings; tried alternately left and right up to a half turn.</summary>
        internal const float TurnDegrees = 30f;
        /// <summary>Closer than this to the hub's middle there is no outward direction, so the troll's facing counts.</summary>
        internal const float AtHubMetres = 1f;

        /// <summary>The first heading: straight away from the hub, or the troll's facing when it stands on it.</summary>
        internal static float StartHeading(float px, float pz, float hubX, float hubZ, float facingDeg)
        {
            float dx = px - hubX, dz = pz - hubZ;
            if (dx * dx + dz * dz < AtHubMetres * AtHubMetres) return facingDeg;
            return (float)(Math.Atan2(dz, dx) * 180.0 / Math.PI);
        }

        /// <summary>The next step point: StepMetres along the heading, else along the nearest turned heading whose
        /// point stays within maxRadius of the hub's middle and is not bad. False when every heading is closed.</summary>
        internal static bool Next(float px, float pz, float hubX, float hubZ, float heading, float maxRadius,
            Func<float, float, bool> isBad, out float nx, out float nz, out float newHeading)
        {
            // Example: heading 0 is tried first, then 30, -30, 60, -60 ... up to 180.
            for (int i = 0; i <= 360f / TurnDegrees; i++)
            {
                float turn = (i + 1) / 2 * TurnDegrees * (i % 2 == 1 ? 1f : -1f);
                if (Math.Abs(turn) > 180f) break;
                float h = heading + turn;
                double rad = h * Math.PI / 180.0;
                nx = px + (float)Math.Cos(rad) * StepMetres;
                nz = pz + (float)Math.Sin(rad) * StepMetres;
                float dx = nx - hubX, dz = nz - hubZ;
                if (dx * dx + dz * dz > maxRadius * maxRadius) continue;
                if (isBad != null && isBad(nx, nz)) continue;
                newHeading = h;
                return true;
            }
            nx = px;
            nz = pz;
            newHeading = heading;
            return false;
        }
    }
}
