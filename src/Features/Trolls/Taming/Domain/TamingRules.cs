using System;
using System.Collections.Generic;

namespace SteveTheTroll.Features.Trolls.Taming.Domain
{
    // Behaviour around tame trolls, in plain numbers and sums, decided without the game loop.
    internal static class TamingRules
    {
        // What a troll does around a wearer, outside of combat.
        internal enum Step { Nothing, CountDown, CallOwnTroll }

        /// <summary>
        /// The value AtLeastResistant hands back for every modifier it raises.
        /// </summary>
        public const int ModResistant = 1;

        /// <summary>
        /// Percent also returns this for an unknown total, where it stands for fully used, so it
        /// has to stay at 100.
        /// </summary>
        public const int TamedToolTier = 100;

        /// <summary>
        /// Lower tiers rank better in SourceScore. TierNone is negative, so SourceScore gives it
        /// float.MaxValue.
        /// </summary>
        public const int TierLog = 0;
        public const int TierTree = 1;
        public const int TierOther = 2;
        public const int TierNone = -1;

        /// <summary>
        /// One tier outweighs up to 1000 m of distance. A tree at 5 m scores 1005 and a log at 900
        /// m scores 900, so the log wins. This holds only while distances stay under 1000.
        /// </summary>
        private const float TierStep = 1000f;

        // Wearer walking around. In range: the own troll comes over; out of range: the count
        // towards its return; nobody to see to: nothing at all.
        public static Step DecideWild(float wearerDistance, float tameRange,
            float ownTrollDistance, float ownTrollRange)
        {
            // A negative distance is treated like one out of range.
            if (wearerDistance < 0f || wearerDistance > tameRange) return Step.Nothing;
            // A negative own-troll distance means it falls through to the countdown.
            if (ownTrollDistance >= 0f && ownTrollDistance <= ownTrollRange) return Step.CallOwnTroll;
            return Step.CountDown;
        }

        // The same decision by count: a troll counts down while fewer of its own are near
        // than the limit (at least one).
        public static Step DecideWildLimit(float wearerDistance, float tameRange, int ownNear, int limit)
        {
            if (wearerDistance < 0f || wearerDistance > tameRange) return Step.Nothing;
            // A limit under 1 counts as 1. With limit 0 and none near, the troll still counts
            // down.
            return ownNear < (limit < 1 ? 1 : limit) ? Step.CountDown : Step.Nothing;
        }

        // How many free tamed trolls may be around the bed: none without the slippers or
        // outside the bed radius, six with the full set while at most five are tamed,
        // otherwise two while at most one is.
        public static int SpawnCap(bool slippers, bool fullSet, int tamedTotal,
            float zoneToBed, float bedRadius)
        {
            if (!slippers || zoneToBed < 0f || zoneToBed > bedRadius) return 0;
            // The full set is checked first. With the full set and 6 tamed, this falls through to
            // the last line and gives 0. Without it, 1 tamed gives 2.
            if (fullSet && tamedTotal <= 5) return 6;
            return tamedTotal > 1 ? 0 : 2;
        }

        // Where a new troll may turn up at all: in a ring no closer than the minimum radius
        // and no further out than the bed radius.
        public static bool InSpawnRing(float toBed, float minRadius, float bedRadius)
        {
            // The separate non-negative check keeps a negative distance out even when minRadius is
            // zero or below.
            return toBed >= 0f && toBed >= minRadius && toBed <= bedRadius;
        }

        // Only while fewer trolls are around the bed than the cap; an unknown (negative)
        // count allows none.
        public static bool SpawnAllowed(int trollsAroundBed, int cap)
        {
            // A cap of zero or less never allows a spawn.
            return trollsAroundBed >= 0 && trollsAroundBed < cap;
        }

        // The bed heal outside of combat; zero when it does not apply.
        public static float BedHeal(float health, float maxHealth, float rate, float dt)
        {
            // Dead trolls and trolls at full health get nothing, and so does a non-positive rate
            // or step.
            if (health <= 0f || health >= maxHealth || rate <= 0f || dt <= 0f) return 0f;
            float healed = rate * dt;
            // The heal is capped at the missing health. Health 95 of 100 at rate 10 over 1 s heals
            // 5.
            return healed >= maxHealth - health ? maxHealth - health : healed;
        }

        // Counts a timer down, never below zero.
        public static float CountDown(float remaining, float dt)
        {
            // A negative dt is ignored, so the timer never climbs back up.
            float left = remaining - (dt > 0f ? dt : 0f);
            return left > 0f ? left : 0f;
        }

        public static bool Done(float remaining) { return remaining <= 0f; }

        // Normal, weak and slight modifiers become resistant; the rest stay as they are.
        public static int AtLeastResistant(int modifier)
        {
            switch (modifier)
            {
                case 0: case 2: case 6: case 7: case 8: return ModResistant;
                default: return modifier;
            }
        }

        // Whether a troll should defend its owner.
        public static bool DefendsOwner(bool wears, bool raid)
        {
            return wears || raid;
        }

        // Whether a troll is close enough to defend its owner or a resource.
        public static bool Defends(float trollToOwner, float range)
        {
            return trollToOwner >= 0f && trollToOwner <= range;
        }

        // While a boost lasts the interval is at most its seconds, but never under one second.
        public static float BoostedInterval(float interval, float seconds)
        {
            // No boost left: the interval stays as given.
            if (seconds <= 0f) return interval;
            // Seconds 0.4 become 1. Interval 3 with seconds 2 gives 2, and interval 0.5 stays 0.5.
            float boosted = seconds < 1f ? 1f : seconds;
            return interval < boosted ? interval : boosted;
        }

        // While a boost lasts the chance is certain.
        public static float BoostedChance(float chancePercent, float seconds)
        {
            return seconds <= 0f ? chancePercent : 100f;
        }

        // The stronger of the two tool damages.
        public static float FarmDamage(float chop, float pickaxe)
        {
            return chop > pickaxe ? chop : pickaxe;
        }

        // Stars from a roll between 0 and 1: half get none, a quarter one, a quarter two.
        public static int BoostedStars(float roll)
        {
            if (roll < 0.5f) return 0;
            // A roll of exactly 0.5 gives one star, and 0.75 or more (rolls above 1 included)
            // gives two.
            return roll < 0.75f ? 1 : 2;
        }

        // Whether enough trolls attack at once, and whether the last attack is far enough back
        // to strike again; a negative time means it never struck.
        public static bool Slam(int attackers, int crowd, float sinceLast, float cooldown)
        {
            // The comparison is strict: sinceLast equal to the cooldown does not strike yet.
            return attackers >= crowd && (sinceLast < 0f || sinceLast > cooldown);
        }

        // How far along a segment the point lies, between 0 and 1; a segment of no length
        // gives 0.
        public static float SegmentT(float ax, float az, float bx, float bz, float px, float pz)
        {
            float dx = bx - ax, dz = bz - az;
            float len2 = dx * dx + dz * dz;
            // A near-zero length would blow up the division, so it counts as no length.
            if (len2 < 0.000001f) return 0f;
            // Projection onto the segment. A at (0,0), B at (10,0) and P at (4,3) give 0.4. Points
            // past either end are clamped to 0 or 1.
            float t = ((px - ax) * dx + (pz - az) * dz) / len2;
            return t < 0f ? 0f : (t > 1f ? 1f : t);
        }

        // The first free remembered name, in order `base 1`, `base 2`, ...
        public static string NextName(string baseName, IEnumerable<string> taken)
        {
            var set = new HashSet<string>();
            // A null list and null entries are skipped. Matching is ordinal and case-sensitive.
            if (taken != null)
                foreach (var s in taken) if (s != null) set.Add(s);
            // After 9999 taken numbers it stops and returns the bare base name.
            for (int i = 1; i < 10000; i++)
            {
                string n = baseName + " " + i;
                if (!set.Contains(n)) return n;
            }
            return baseName;
        }

        // Ranks a target for picking: lower beats higher, distance breaks ties. Tier NONE
        // (-1) scores as the worst possible, so it never beats a tiered one. A negative
        // distance ranks as the nearest.
        public static float SourceScore(int tier, float distance)
        {
            if (tier < 0) return float.MaxValue;
            return tier * TierStep + (distance < 0f ? 0f : distance);
        }

        // Which class a target is: a log or a rock counts as a log, a tree is a tree, anything
        // tall enough counts as other, the rest is out.
        public static int Tier(bool log, bool rock, bool tree, float height, float minHeight)
        {
            // Log or rock wins over the tree flag when both are set.
            if (log || rock) return TierLog;
            if (tree) return TierTree;
            return height >= minHeight ? TierOther : TierNone;
        }

        // Bushes, shrubs, small variants and saplings.
        public static bool IsYoungGrowth(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName)) return false;
            // YggaShoot pieces must never be mistaken for young growth.
            if (prefabName.StartsWith("YggaShoot", StringComparison.OrdinalIgnoreCase)) return false;
            // Bush and shrub match only as prefixes, while _small and sapling match anywhere. All
            // of them ignore case.
            return prefabName.StartsWith("Bush", StringComparison.OrdinalIgnoreCase)
                || prefabName.StartsWith("shrub", StringComparison.OrdinalIgnoreCase)
                || prefabName.IndexOf("_small", StringComparison.OrdinalIgnoreCase) >= 0
                || prefabName.IndexOf("sapling", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // How much of the total has been used as a 0..100 value; 100 when the total is
        // not known.
        public static int Percent(float remaining, float total)
        {
            if (total <= 0f) return TamedToolTier;
            // Remaining 30 of 120 gives 75. The cast truncates, so 99.9 reads as 99.
            float p = (1f - remaining / total) * 100f;
            if (p < 0f) p = 0f;
            if (p > 100f) p = 100f;
            return (int)p;
        }

        // Appends the distinct items found to what is already collected and returns how many
        // were added.
        internal static int AddDistinct<T>(List<T> into, List<T> found, HashSet<T> seen)
        {
            if (into == null || found == null || seen == null) return 0;
            // Seen is cleared on each call, so only duplicates within found are dropped. Items
            // already in into can be added again.
            seen.Clear();
            int before = into.Count;
            foreach (var p in found)
                if (seen.Add(p)) into.Add(p);
            return into.Count - before;
        }

        // The factor replaces the standard speed only; any other speed is kept.
        internal static float FreeAnimSpeed(float gameSpeed, float factor)
        {
            // Near-zero speeds and a non-positive factor leave the game speed untouched.
            if (gameSpeed < 0.01f || factor <= 0f) return gameSpeed;
            // Within 0.0001 of 1 counts as standard. With factor 1.5, speed 1 becomes 1.5, while
            // 1.2 stays 1.2.
            return Math.Abs(gameSpeed - 1f) < 0.0001f ? factor : gameSpeed;
        }

        // The attack animation speed scaled by the factor, unchanged without one.
        internal static float AttackAnimSpeed(float scale, float factor)
        {
            return factor <= 0f ? scale : scale * factor;
        }
    }
}
