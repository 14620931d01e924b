/*
 * Declares the halter's recipe as fixed values: prefab and display name, required station level,
 * maximum quality and four ingredient lines, each an immutable prefab name, English name and
 * amount.
 */
using System.Collections.Generic;

namespace SteveTheTroll.Features.Riding.Domain
{
    // The halter's recipe, declared once.
    internal static class RideRecipe
    {
        internal const string PrefabName = "STT_TrollHalter";
        internal const string DisplayName = "Troll Halter and Seat";
        internal const int StationLevel = 3;
        internal const int MaxQuality = 1;

        /// <summary>
        /// Ingredient lines in declaration order, exposed only as a read-only list of four entries.
        /// </summary>
        internal static readonly IReadOnlyList<RecipeLine> Lines = new[]
        {
            new RecipeLine("WolfPelt", "Wolf Pelt", 15),
            new RecipeLine("LinenThread", "Linen Thread", 15),
            new RecipeLine("Iron", "Iron", 10),
            new RecipeLine("RoundLog", "Round Log", 10),
        };
    }

    internal readonly struct RecipeLine
    {
        internal RecipeLine(string prefab, string english, int amount)
        {
            Prefab = prefab;
            English = english;
            Amount = amount;
        }

        internal string Prefab { get; }
        internal string English { get; }
        internal int Amount { get; }
    }
}
