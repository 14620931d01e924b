namespace SteveTheTroll.Features.Slippers.Domain
{
    /// <summary>The constant upgrade-cost rule, pure: quality 1 takes the base
    /// amount, every later quality the same per-level count (plus the base amount
    /// for an upgrader resource), never below zero.</summary>
    internal static class UpgradeCost
    {
        public static int Amount(int quality, int baseAmount, int perLevel, bool upgraderResource)
        {
            if (quality <= 1)
            {
                return baseAmount;
            }
            // For example, base 5 with 2 per level gives 2. As an upgrader resource it gives 5 + 2
            // = 7. A negative sum is clamped to 0.
            int extra = perLevel + (upgraderResource ? baseAmount : 0);
            return extra > 0 ? extra : 0;
        }
    }
}
