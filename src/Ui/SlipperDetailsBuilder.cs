/*
 * Builds two labelled detail groups, general and crafting, from one SlipperData row, fetching
 * every label and fixed phrase through the caller's text lookup. Build is the entry point and
 * calls Armor for tier values, Lines to flatten the recipe into one line, and Num to format floats
 * with the invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SteveTheTroll.Ui
{
    /// <summary>
    /// Turns a SlipperData row into detail groups for the Slippers dialog.
    /// Pure: uses only the text lookup it receives.
    /// </summary>
    internal static class SlipperDetailsBuilder
    {
        internal static List<DetailGroup> Build(SlipperData d, Func<string, string> text)
        {
            List<DetailGroup> groups = new List<DetailGroup>();
            // A null row or a null lookup yields an empty list instead of throwing.
            if (d == null || text == null) return groups;
            // A MaxQuality of 0 or less counts as 1, which also hides the top-tier armor value and
            // the upgrade row.
            int maxQuality = Math.Max(1, d.MaxQuality);

            DetailGroup basics = new DetailGroup(text("stevethetroll_details_general"));
            basics.Add(text("stevethetroll_details_slot"), text("stevethetroll_details_slot_utility"));
            // The second value is armor at the top tier, left empty for single-tier items; for
            // example, base 6, 2 per level and max quality 4 give "6" and "12" (6 + 2 × 3).
            basics.Add(text("stevethetroll_details_armor"), Num(Armor(d, 1)),
                maxQuality > 1 ? Num(Armor(d, maxQuality)) : "");
            basics.Add(text("stevethetroll_details_frost"),
                text(d.FrostResistant ? "stevethetroll_details_resistant" : "stevethetroll_details_none"));
            // A WornQuality of 0 or below reads as not worn; otherwise the quality label is
            // followed by the tier number.
            basics.Add(text("stevethetroll_details_worn"),
                d.WornQuality > 0 ? text("stevethetroll_details_quality") + " " + d.WornQuality
                : text("stevethetroll_details_not_worn"));
            groups.Add(basics);

            DetailGroup crafting = new DetailGroup(text("stevethetroll_details_crafting"));
            crafting.Add(text("stevethetroll_details_station"),
                d.Station + " (" + text("stevethetroll_details_level") + " " + d.StationLevel + ")");
            crafting.Add(text("stevethetroll_details_recipe"), Lines(d.Recipe, false));
            // Upgrade costs come from the same recipe list, but use each ingredient's PerUpgrade
            // amount instead of Amount.
            if (maxQuality > 1)
                crafting.Add(text("stevethetroll_details_upgrade"), Lines(d.Recipe, true));
            crafting.Add(text("stevethetroll_details_max_quality"),
                maxQuality.ToString(CultureInfo.InvariantCulture));
            groups.Add(crafting);

            return groups;
        }

        /// <summary>Armor at a quality tier (1-based): base + per level.</summary>
        internal static float Armor(SlipperData d, int quality) =>
            d.BaseArmor + d.ArmorPerLevel * Math.Max(0, quality - 1);

        private static string Lines(List<SlipperData.Ingredient> recipe, bool upgrade)
        {
            StringBuilder sb = new StringBuilder();
            // The recipe list must not be null, because foreach over a null list throws.
            foreach (SlipperData.Ingredient i in recipe)
            {
                int n = upgrade ? i.PerUpgrade : i.Amount;
                // Ingredients whose amount for this mode is zero or negative are dropped, so {2
                // Leather, 0 Hide} gives "2 Leather"; if every ingredient is dropped, the result
                // is "-".
                if (n <= 0) continue;
                if (sb.Length > 0) sb.Append(", ");
                sb.Append(n.ToString(CultureInfo.InvariantCulture)).Append(' ').Append(i.Name);
            }
            return sb.Length > 0 ? sb.ToString() : "-";
        }

        /// <summary>
        /// Keeps at most one decimal and drops a trailing zero, so 12 gives "12" and 3.14 gives
        /// "3.1".
        /// </summary>
        private static string Num(float v) => v.ToString("0.#", CultureInfo.InvariantCulture);
    }
}
