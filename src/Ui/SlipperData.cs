/*
 * Holds a slipper item's stats and recipe as plain mutable fields, plus one hard-coded example.
 * Sample sets every field in an object initializer. Its Recipe block adds three ingredients to the
 * readonly list with Add, since the list itself cannot be replaced. ToString condenses the stats
 * and the number of recipe lines into one line of text.
 */
using System.Collections.Generic;

namespace SteveTheTroll.Ui
{
  /// <summary>
  /// Stats of a slipper item: armor, quality, frost resistance, recipe and crafting station.
  /// </summary>
  internal sealed class SlipperData
  {
    /// <summary>
    /// Fixed once constructed. A null name becomes "". PerUpgrade is the number of extra units on
    /// top of Amount for each upgrade.
    /// </summary>
    internal sealed class Ingredient
    {
      internal readonly int Amount;
      internal readonly string Name;
      internal readonly int PerUpgrade;       // extra units per upgrade

      internal Ingredient(string name, int amount, int perUpgrade)
      {
        Name = name ?? "";
        Amount = amount;
        PerUpgrade = perUpgrade;
      }

      public override string ToString() { return Name + " x" + Amount + " (+" + PerUpgrade + "/upgrade)"; }
    }

    internal float ArmorPerLevel;
    internal float BaseArmor;
    internal int MaxQuality = 1;

    internal string Name = "";
    internal readonly List<Ingredient> Recipe = new List<Ingredient>();
    internal string Description = "";
    internal string Station = "";
    internal int StationLevel = 1;
    internal bool FrostResistant;
    internal int WornQuality;

    /// <summary>The fluffy slippers' stats.</summary>
    internal static SlipperData Sample()
    {
      // In this example the armour starts at 5 and gains 1 per quality level, up to quality 4.
      // Deer hide's 0 means it needs no extra units per upgrade.
      return new SlipperData
      {
        Name = "Fluffy Slippers",
        Description = "Soft, fluffy plush slippers with a fur-lined rim. Warm toes, brave heart.",
        BaseArmor = 5, ArmorPerLevel = 1, MaxQuality = 4, FrostResistant = true,
        Station = "Workbench", StationLevel = 1, WornQuality = 2,
        Recipe =
        {
          new Ingredient("Troll hide", 5, 2),
          new Ingredient("Deer hide", 4, 0),
          new Ingredient("Blueberries", 6, 2)
        }
      };
    }

    public override string ToString()
    {
      // Only the recipe's line count is shown, not the ingredients; Ingredient.ToString describes
      // each line separately.
      return Name + " (armor " + BaseArmor + " +" + ArmorPerLevel + "/q, max q" + MaxQuality +
             ", frost " + FrostResistant + ", recipe " + Recipe.Count + " line(s), worn q" + WornQuality + ")";
    }
  }
}
