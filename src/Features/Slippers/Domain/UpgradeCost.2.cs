namespace SteveTheTroll.Features.Slippers.Domain;

internal static class UpgradeCost
{
    // Quality 1 is the base recipe. Every higher quality costs the per-level amount, plus the base amount
    // for an upgrader resource; never below zero.
    public static int Amount(int quality, int baseAmount, int perLevel, bool upgraderResource)
    {
        // Quality 1 or lower returns the full crafting amount.
        if (quality <= 1)
        {
            return baseAmount;
        }
        // Example: per level 2, base 5: 2 per upgrade, or 7 when flagged as an upgrader resource.
        int value = perLevel + (upgraderResource ? baseAmount : 0);
        return value >= 0 ? value : 0;
    }
}
