using System;

namespace SteveTheTroll.Features.Trolls.Combat.Domain
{
    /// <summary>
    /// Rules for troll hits, club targets, fortress walls, the tame cap, stagger and water movement. Pure functions.
    /// </summary>
    public static class BreakRules
    {
        /// <summary>
        /// The timberwood item name.
        /// </summary>
        public const string TimberwoodItem = "Frostwood";
        public const string LogSet = "Log";
        public const string UnarmedSet = "Unarmed";
        public const int GlobalTameCap = 15;
        public const float SetStaggerResistance = 0.75f;
        public const float WadeDepth = 1.5f;
        public const float WadeFactor = 3f;
        public const float WadeLeaveMargin = 0.3f;
        public const float WaterKeepDistance = 15f;
        public const float WaterKeepBand = 1.5f;
        public const float InWaterDepth = 0.4f;

        /// <summary>
        /// Prefab name prefixes a club troll may attack.
        /// </summary>
        public static readonly string[] ClubPrefixes = new[] { "YggaShoot", "yggashoot_log", "AshlandsTree", "giant_skull", "giant_ribs", "DN_gammeltroll" };

        /// <summary>
        /// Prefab name prefixes of the fortress wall pieces.
        /// </summary>
        public static readonly string[] FortressWallPrefixes = new[] { "Ashlands_Wall", "Ashlands_WallBlock", "Ashlands_Fortress_Wall" };

        /// <summary>
        /// False when a tamed troll hits a player-built piece.
        /// </summary>
        public static bool TrollHitDamagesPiece(bool attackerIsTamedTroll, bool placedByPlayer)
        {
            // Only the combination of a tamed troll and a player-built piece blocks damage. Wild
            // trolls and natural objects are hit as usual.
            return !(attackerIsTamedTroll && placedByPlayer);
        }

        /// <summary>
        /// The part of an instance name before its ZNetView id parenthesis, trimmed.
        /// </summary>
        public static string PrefabName(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            // For example, "Ashlands_Wall(Clone)" becomes "Ashlands_Wall". Names without '(' are
            // only trimmed.
            var i = name.IndexOf('(');
            return (i >= 0 ? name.Substring(0, i) : name).Trim();
        }

        private static bool StartsWithAny(string name, string[] prefixes)
        {
            var bare = PrefabName(name);
            if (bare.Length == 0) return false;
            foreach (var p in prefixes)
                if (bare.StartsWith(p, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// True when an item is the timberwood or its name holds "timber".
        /// </summary>
        public static bool TimberDrop(string item)
        {
            if (string.IsNullOrEmpty(item)) return false;
            // Any name containing "timber" counts, not only the exact timberwood name.
            return string.Equals(item, TimberwoodItem, StringComparison.OrdinalIgnoreCase) || item.IndexOf("timber", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// True when a club troll may attack a named target: anything that drops timber, or a name with a club prefix.
        /// </summary>
        public static bool ClubTarget(string name, bool dropsTimber)
        {
            return dropsTimber || StartsWithAny(name, ClubPrefixes);
        }

        /// <summary>
        /// True when an instance is a fortress wall piece.
        /// </summary>
        public static bool FortressWall(string name)
        {
            return StartsWithAny(name, FortressWallPrefixes);
        }

        /// <summary>
        /// True when an instance is a petrified gammeltroll (its prefab name holds "gammeltroll", e.g. "DN_gammeltroll").
        /// </summary>
        public static bool PetrifiedGammeltroll(string name)
        {
            return PrefabName(name).IndexOf("gammeltroll", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Wall-breaking begins at two stars - level 3.
        /// </summary>
        public static bool BreaksWalls(int level)
        {
            return level >= 3;
        }

        /// <summary>
        /// The troll's strongest blow - the best of its three damage types, never below zero.
        /// </summary>
        public static float BreakDamage(float blunt, float chop, float pickaxe)
        {
            var best = blunt > chop ? blunt : chop;
            best = best > pickaxe ? best : pickaxe;
            // For example, blunt 80, chop 0 and pickaxe 20 give 80. If all three are negative the
            // result is 0.
            return best > 0f ? best : 0f;
        }

        /// <summary>
        /// Which weapon set a troll wears - Unarmed on half the rolls while the set is active, Log otherwise.
        /// </summary>
        public static string BoostedSet(bool setActive, float roll)
        {
            // A roll in [0, 0.5) gives Unarmed. The roll is expected in 0..1.
            return setActive && roll < 0.5f ? UnarmedSet : LogSet;
        }

        /// <summary>
        /// True when another tame still fits under the cap (at least one).
        /// </summary>
        public static bool MayTameMore(int living, int cap)
        {
            // A cap below 1 is treated as 1, so at least one tame is always allowed.
            return living < (cap < 1 ? 1 : cap);
        }

        /// <summary>
        /// The damage left once stagger resistance (clamped to 0..1) took its share, never below zero.
        /// </summary>
        public static float StaggerTaken(float damage, float resistance)
        {
            if (resistance < 0f) resistance = 0f;
            if (resistance > 1f) resistance = 1f;
            // For example, a damage of 100 with the set's 0.75 resistance gives 25.
            var taken = damage * (1f - resistance);
            return taken > 0f ? taken : 0f;
        }

        /// <summary>
        /// True when a troll counts as in water: it swims, or stands deeper than InWaterDepth.
        /// </summary>
        public static bool InWater(float depth, bool swimming)
        {
            return swimming || depth > InWaterDepth;
        }

        /// <summary>
        /// True when a distance lies within the keep band around the keep distance.
        /// </summary>
        public static bool HoldsRing(float distance, float keep)
        {
            return distance >= keep - WaterKeepBand && distance <= keep + WaterKeepBand;
        }

        /// <summary>
        /// The meters beyond the keep distance, never below zero. Zero or less keep counts as none.
        /// </summary>
        public static float BehindRing(float distance, float keep)
        {
            var behind = distance - (keep > 0f ? keep : 0f);
            return behind > 0f ? behind : 0f;
        }

        /// <summary>
        /// The wade state with its small exit margin, so a troll right at the depth line does not flicker. Swimming never counts as wading.
        /// </summary>
        public static bool Wading(bool wasWading, float depth, float wadeDepth, bool swimming)
        {
            // Hysteresis: with wadeDepth 1.5, wading starts at 1.5 m and ends below 1.2 m.
            return !swimming && depth >= (wasWading ? wadeDepth - WadeLeaveMargin : wadeDepth);
        }

        /// <summary>
        /// The wade factor while wading, the tamed factor otherwise.
        /// </summary>
        public static float MoveFactor(bool wading, float tamedFactor, float wadeFactor)
        {
            return wading ? wadeFactor : tamedFactor;
        }

        /// <summary>
        /// The swim speed: the run speed times the factor, at least the base swim speed. When following, it blends from the player's speed (at least the base swim speed) plus the advantage at 3 m up to that cap at 8 m.
        /// </summary>
        public static float SwimSpeed(float baseSwim, float baseRun, float maxFactor, bool following, float playerSpeed, float distance = 0f, float advantage = 0f)
        {
            var top = baseRun * maxFactor;
            if (top < baseSwim) top = baseSwim;
            if (!following) return top;
            // A negative advantage counts as zero.
            var target = (playerSpeed > baseSwim ? playerSpeed : baseSwim) + (advantage > 0f ? advantage : 0f);
            var t = (distance - 3f) / 5f;
            // The blend is flat at the target up to 3 m, and at the top speed from 8 m on.
            t = t < 0f ? 0f : t > 1f ? 1f : t;
            var speed = target + (top - target) * t;
            return speed < top ? speed : top;
        }
    }
}
