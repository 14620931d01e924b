using System;
using System.Collections.Generic;

namespace SteveTheTroll.Features.Trolls.Taming.Domain
{
    /// <summary>
    /// The pure rules of a tameable troll and its helpers.
    /// </summary>
    internal static class TamingRules
    {
        internal enum Step { Nothing, CountDown, CallOwnTroll }

        public const int ModResistant = 1;
        public const int TamedToolTier = 100;

        public const int TierLog = 0;
        public const int TierTree = 1;
        public const int TierOther = 2;
        public const int TierNone = -1;
        private const float TierStep = 1000f;

        /// <summary>One tick of a troll that has no owner yet. Nothing happens for a wearer
        /// distance below 0 or beyond the tame range.</summary>
        public static Step DecideWild(float wearerDistance, float tameRange, float ownTrollDistance, float ownTrollRange)
        {
            // A negative distance means no wearer was found, so it is rejected before the range
            // test.
            if (wearerDistance < 0f || wearerDistance > tameRange) return Step.Nothing;
            // An own troll already in range takes priority over taming, so a wild troll never
            // counts down while one is near.
            if (ownTrollDistance >= 0f && ownTrollDistance <= ownTrollRange)
                return Step.CallOwnTroll;
            return Step.CountDown;
        }

        /// <summary>One tick of a troll that has no owner yet, in limit mode: count down while
        /// fewer than the limit of its own kind are near, otherwise do nothing. A limit below
        /// 1 counts as 1.</summary>
        public static Step DecideWildLimit(float wearerDistance, float tameRange, int ownNear, int limit)
        {
            if (wearerDistance < 0f || wearerDistance > tameRange) return Step.Nothing;
            // Example: with limit 0 and ownNear 0, the limit counts as 1, so the countdown runs;
            // with ownNear 1 it stops.
            return ownNear < (limit < 1 ? 1 : limit) ? Step.CountDown : Step.Nothing;
        }

        /// <summary>How many of the bed's own trolls should be around the bed, given a wearer
        /// in the zone. Zero means none. The cap depends on how many trolls the player owns
        /// (tamedTotal) and on whether all the slippers are worn (fullSet).</summary>
        public static int SpawnCap(bool slippers, bool fullSet, int tamedTotal, float zoneToBed, float bedRadius)
        {
            if (!slippers || zoneToBed < 0f || zoneToBed > bedRadius) return 0;
            // The full set lifts the cap to 6 as long as the player owns at most 5 trolls; 6 or
            // more owned give 0 here.
            if (fullSet && tamedTotal <= 5) return 6;
            // Without the full set, owning 2 or more trolls stops bed spawns entirely; 0 or 1
            // owned allows 2.
            if (tamedTotal > 1) return 0;
            return 2;
        }

        /// <summary>Distance to the bed is in the spawn ring (a troll spawns there or not).</summary>
        public static bool InSpawnRing(float toBed, float minRadius, float bedRadius)
        {
            // A negative minRadius still rejects negative distances through the first test.
            return toBed >= 0f && toBed >= minRadius && toBed <= bedRadius;
        }

        /// <summary>Should trolls be around the bed (compared with the count actually there)?</summary>
        public static bool SpawnAllowed(int trollsAroundBed, int cap)
        {
            // A count of -1 from an unfinished census never allows a spawn.
            return trollsAroundBed >= 0 && trollsAroundBed < cap;
        }

        /// <summary>How much health one tick of the bed gives back: rate times dt, capped so
        /// it never goes past the maximum. Zero when the troll is dead or at full health, there
        /// is no healing rate, or no time has passed.</summary>
        public static float BedHeal(float health, float maxHealth, float rate, float dt)
        {
            if (health <= 0f || health >= maxHealth || rate <= 0f || dt <= 0f) return 0f;
            float heal = rate * dt;
            // Example: health 95, max 100, rate 10, dt 1 gives 5, not 10.
            return heal < maxHealth - health ? heal : maxHealth - health;
        }

        /// <summary>How much time is left after one tick of dt seconds (never negative).</summary>
        public static float CountDown(float remaining, float dt)
        {
            // A negative dt is treated as zero so time never runs backwards.
            float left = remaining - (dt > 0f ? dt : 0f);
            return left > 0f ? left : 0f;
        }

        /// <summary>Is there no time left at all?</summary>
        public static bool Done(float remaining)
        {
            return remaining <= 0f;
        }

        /// <summary>Raises some damage modifiers to Resistant; all others keep their value.</summary>
        public static int AtLeastResistant(int modifier)
        {
            switch (modifier)
            {
                case 0:
                case 2:
                case 6:
                case 7:
                case 8:
                    // Every listed value becomes ModResistant; the others, including ModResistant
                    // itself, pass through unchanged.
                    return ModResistant;

                default:
                    return modifier;
            }
        }

        /// <summary>Is a thing within the owner's defend range? Unknown positions (negative
        /// distance) never defend.</summary>
        public static bool Defends(float trollToOwner, float range)
        {
            return trollToOwner >= 0f && trollToOwner <= range;
        }

        /// <summary>The interval the delayed jobs should use right now: the boosted seconds
        /// (at least one), but never longer than the configured interval. No boost keeps the
        /// configured interval.</summary>
        public static float BoostedInterval(float interval, float seconds)
        {
            if (seconds <= 0f) return interval;
            // Example: a boost of 0.3 s becomes 1 s; with interval 0.5 the result is still 0.5.
            float boosted = seconds < 1f ? 1f : seconds;
            return boosted < interval ? boosted : interval;
        }

        /// <summary>The chance the jobs should use right now: always while a boost is active,
        /// otherwise the configured one.</summary>
        public static float BoostedChance(float chancePercent, float seconds)
        {
            return seconds > 0f ? 100f : chancePercent;
        }

        /// <summary>The amount of damage a farming troll deals: the stronger of its chop and
        /// pickaxe damage.</summary>
        public static float FarmDamage(float chop, float pickaxe)
        {
            return chop > pickaxe ? chop : pickaxe;
        }

        /// <summary>How many stars a troll earns (0 to 2) for a roll between 0 and 1.</summary>
        public static int BoostedStars(float roll)
        {
            // Example: a roll of 0.5 gives 1 star and 0.75 gives 2.
            if (roll < 0.5f) return 0;
            return roll < 0.75f ? 1 : 2;
        }

        /// <summary>Is the owner attacked by at least a crowd of things right now, with the
        /// cooldown passed?</summary>
        public static bool Slam(int attackers, int crowd, float sinceLast, float cooldown)
        {
            // A negative sinceLast means no slam yet, so the cooldown does not block the first
            // one.
            return attackers >= crowd && (sinceLast < 0f || sinceLast > cooldown);
        }

        /// <summary>Is there anyone to defend: the owner wears the item or a raid is on?</summary>
        public static bool DefendsOwner(bool wears, bool raid)
        {
            return wears || raid;
        }

        /// <summary>How far along the segment a→b the point p is, clamped to [0, 1]:
        /// 0 at a, 1 at b, a degenerate segment counts as 0.</summary>
        public static float SegmentT(float ax, float az, float bx, float bz, float px, float pz)
        {
            float dx = bx - ax;
            float dz = bz - az;
            float len2 = dx * dx + dz * dz;
            // A segment shorter than about 0.001 would divide by near zero, so it returns the
            // start.
            if (len2 < 1e-6f) return 0f;
            float t = ((px - ax) * dx + (pz - az) * dz) / len2;
            return t < 0f ? 0f : (t > 1f ? 1f : t);
        }

        /// <summary>First free name of the family: the base name with the lowest free number
        /// from 1 appended, taken names skipped (null entries ignored). The base name alone
        /// when every number is taken.</summary>
        public static string NextName(string baseName, IEnumerable<string> taken)
        {
            var names = new HashSet<string>();
            if (taken != null) foreach (string t in taken) if (t != null) names.Add(t);
            // The search stops at 9999, so the loop always ends even if the taken set is huge.
            for (int n = 1; n < 10000; n++)
            {
                string candidate = baseName + " " + n;
                if (!names.Contains(candidate)) return candidate;
            }
            // Reached only when every name from 1 to 9999 is taken.
            return baseName;
        }

        /// <summary>The lower the score, the better the farm source: the tier first, the
        /// distance inside a tier; a negative tier ranks last, a negative distance counts as
        /// zero within its tier.</summary>
        public static float SourceScore(int tier, float distance)
        {
            if (tier < 0) return float.MaxValue;
            // Tiers are 1000 apart, so a distance under 1000 never pushes a source past the next
            // tier. Example: tier 1 at 30 m scores 1030, tier 0 at 900 m scores 900.
            return tier * TierStep + (distance < 0f ? 0f : distance);
        }

        /// <summary>The tier of a farm source: logs and rocks are tier 0, trees tier 1, other
        /// things with a height at least the threshold are tier 2, everything else is none.</summary>
        public static int Tier(bool log, bool rock, bool tree, float height, float minHeight)
        {
            if (log || rock) return TierLog;
            if (tree) return TierTree;
            return height >= minHeight ? TierOther : TierNone;
        }

        /// <summary>Is this prefab a young growth: a bush, a shrub, a sapling, or anything
        /// with "_small" in its name. YggaShoot prefabs never count.</summary>
        public static bool IsYoungGrowth(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName)) return false;
            // Checked before the other tests, so a YggaShoot name never counts even if it contains
            // "_small" or "sapling".
            if (prefabName.StartsWith("YggaShoot", StringComparison.OrdinalIgnoreCase)) return false;
            return prefabName.StartsWith("Bush", StringComparison.OrdinalIgnoreCase)
                || prefabName.StartsWith("shrub", StringComparison.OrdinalIgnoreCase)
                || prefabName.IndexOf("_small", StringComparison.OrdinalIgnoreCase) >= 0
                || prefabName.IndexOf("sapling", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>The tame progress, 0 to 100 per cent: (1 - remaining / total) * 100,
        /// clamped and truncated. A zero total counts as TamedToolTier, the same as a troll
        /// that is done.</summary>
        public static int Percent(float remaining, float total)
        {
            // This also avoids dividing by zero.
            if (total <= 0f) return TamedToolTier;
            // Example: remaining 30 of total 120 gives 75; a remaining larger than total would go
            // negative and is clamped to 0.
            float percent = (1f - remaining / total) * 100f;
            if (percent < 0f) percent = 0f;
            if (percent > 100f) percent = 100f;
            // The cast truncates, so 99.9 shows as 99 until the time is fully gone.
            return (int)percent;
        }

        /// <summary>Appends the distinct items of found into into, keeping their order.
        /// seen is a working set (cleared first, taken as a parameter so the runtime can reuse
        /// one and allocate nothing per scan); returns how many items were appended.</summary>
        internal static int AddDistinct<T>(List<T> into, List<T> found, HashSet<T> seen)
        {
            if (into == null || found == null || seen == null) return 0;
            // Cleared on each call, so duplicates are removed only within found, not against items
            // already in into.
            seen.Clear();
            int before = into.Count;
            foreach (T item in found)
            {
                if (seen.Add(item)) into.Add(item);
            }
            return into.Count - before;
        }

        /// <summary>At the game's normal speed the wished speed takes over, any other speed
        /// stays as it is. A near-zero game speed or a non-positive wish changes nothing.</summary>
        internal static float FreeAnimSpeed(float gameSpeed, float factor)
        {
            if (gameSpeed < 0.01f || factor <= 0f) return gameSpeed;
            // The tolerance avoids float noise around 1; any other speed, such as a slowed state,
            // is left untouched.
            return System.Math.Abs(gameSpeed - 1f) < 0.0001f ? factor : gameSpeed;
        }

        /// <summary>The attack scaling: the base times the setting (a non-positive setting
        /// keeps the base).</summary>
        internal static float AttackAnimSpeed(float scale, float factor)
        {
            return factor > 0f ? scale * factor : scale;
        }
    }
}
