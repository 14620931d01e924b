using System.Collections.Generic;

namespace SteveTheTroll.Features.Trolls.Combat.Domain
{
    /// <summary>
    /// The protect-own test: a defending troll with its owner near takes a mob within both its guard and keep range that is also within defence range of the troll or the owner.
    /// </summary>
    internal static class GuardRules
    {
        /// <summary>
        /// Whether a defending troll takes a mob - distances are passed squared.
        /// </summary>
        internal static bool Eligible(bool defends, bool ownerNear, float toTroll2, float toOwner2, float guard2, float keep2, float range2)
        {
            // When either flag is false this returns false. The expression only spells that out.
            if (!defends || !ownerNear) return defends && ownerNear;
            // The mob must be inside both the guard and the keep radius around the troll.
            if (toTroll2 > guard2 || toTroll2 > keep2) return false;
            // Then it is enough for the mob to be within range of the troll or of the owner.
            return toTroll2 <= range2 || toOwner2 <= range2;
        }

        /// <summary>
        /// Whether a guard lets go of a target it cannot reach: blocked without a break for at least releaseSeconds.
        /// </summary>
        internal static bool ReleaseStuckTarget(bool blocked, float seconds, float releaseSeconds)
        {
            return blocked && seconds >= releaseSeconds;
        }

        /// <summary>
        /// Index of the closest distance, -1 when the list is empty.
        /// </summary>
        internal static int Nearest(IList<float> distances)
        {
            var best = -1;
            for (var i = 0; i < (distances != null ? distances.Count : 0); i++)
                if (best < 0 || distances[i] < distances[best]) best = i;
            return best;
        }
    }
}
