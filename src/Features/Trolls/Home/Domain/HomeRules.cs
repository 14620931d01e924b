namespace SteveTheTroll.Features.Trolls.Home.Domain
{
    /// <summary>What a troll does once an unload is over.</summary>
    internal enum AfterUnload
    {
        /// <summary>Carrying nothing, and the owner wears no slippers.</summary>
        StayHome,

        /// <summary>Carrying nothing, and the owner wears the slippers.</summary>
        ResumeSpot,

        /// <summary>Something is left in the backpack.</summary>
        Stop
    }

    /// <summary>
    /// Pure decisions for a troll's home life - every caller gathers its own facts and acts on the answer.
    /// </summary>
    internal static class HomeRules
    {
        /// <summary>
        /// What comes after an unload, from the items left and whether the owner wears the slippers.
        /// </summary>
        internal static AfterUnload AfterUnloading(int left, bool ownerWears)
        {
            // Zero or a negative count both count as an empty pack.
            if (left <= 0) return ownerWears ? AfterUnload.ResumeSpot : AfterUnload.StayHome;
            return AfterUnload.Stop;
        }

        /// <summary>
        /// Whether a flat offset, given as its two components, lies within a squared range.
        /// </summary>
        internal static bool InHealRange(float dx, float dz, float range2)
        {
            // Compared squared to avoid a square root; range2 must already be squared, e.g. 3 m is
            // passed as 9.
            return dx * dx + dz * dz <= range2;
        }

        /// <summary>
        /// The "keep farming" rule: a farming range is set, there is no follow order and no fight, the
        /// troll is within that range, and it was looked at within the grace.
        /// </summary>
        internal static bool Holds(float range, bool follows, bool fights,
            float distance, bool lookedAtEver, float sinceLook, float grace)
        {
            // A range of zero or less switches the rule off, whatever the distance is.
            bool InRange = range > 0f && !follows && !fights && distance <= range;
            // A troll never looked at fails even when in range, and the grace bound is inclusive.
            return InRange && lookedAtEver && sinceLook <= grace;
        }
    }
}
