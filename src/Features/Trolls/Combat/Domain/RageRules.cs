namespace SteveTheTroll.Features.Trolls.Combat.Domain
{
    /// <summary>
    /// Rules for a tamed troll's rage: when it enrages, when it calms down and how far it reaches.
    /// </summary>
    internal static class RageRules
    {
        internal const float WeaponReach = 2.5f;

        /// <summary>
        /// True when the distance lies within a positive rage range.
        /// </summary>
        internal static bool Enrages(float distance, float rageRange)
        {
            // A zero or negative range never enrages.
            return rageRange > 0f && distance <= rageRange;
        }

        /// <summary>
        /// Calms down when the troll is not alive, the owner was not hit, or more than calmSeconds passed since the hit.
        /// </summary>
        internal static bool CalmsDown(bool alive, bool ownerWasHit, float sinceHit, float calmSeconds)
        {
            // Any one condition is enough to calm down.
            return !alive || !ownerWasHit || sinceHit > calmSeconds;
        }

        /// <summary>
        /// The reach: both radii plus the weapon reach.
        /// </summary>
        internal static float Reach(float myRadius, float otherRadius)
        {
            // For example, radii of 1 and 0.5 give a reach of 4.
            return myRadius + otherRadius + WeaponReach;
        }
    }
}
