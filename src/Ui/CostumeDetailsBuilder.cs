/*
 * Build turns a CostumeData into display groups in a fixed order: one for the set, one for each
 * armour piece in list order, then one for the club. Every label goes through the caller's text
 * lookup, and numbers are formatted with the invariant culture. Where an item's max quality is
 * above 1, its rows carry a second value for the top quality, and an extra row lists the per-level
 * upgrade cost. Pieces use Armor for this, and the club applies the same base-plus-steps rule
 * inline.
 */
using System;
using System.Collections.Generic;

namespace SteveTheTroll.Ui
{
    // Turns CostumeData into the generic Details content: rows in groups
    // (set / one per armour piece / club), with the maxed value beside the base one
    // where the item can be upgraded.
    //
    // All labels come through "text", so translations apply.
    internal static class CostumeDetailsBuilder
    {
        internal static List<DetailGroup> Build(CostumeData d, Func<string, string> text)
        {
            var groups = new List<DetailGroup>();
            // A null costume or a null lookup gives an empty list rather than an exception.
            if (d == null || text == null) return groups;

            var set = new DetailGroup(text("stevethetroll_details_set") + ": " + d.SetName);
            // Reads "3 / 4" for Sample. At 4 / 4 or more, the set-active text is appended after "
            // - ".
            set.Add(text("stevethetroll_details_set_worn"),
                d.SetWorn.ToString(System.Globalization.CultureInfo.InvariantCulture) + " / "
                + d.SetSize.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + (d.SetWorn >= d.SetSize ? " - " + text("stevethetroll_details_set_active") : ""));
            set.Add(text("stevethetroll_details_set_effects"),
                d.SetEffects.Count > 0 ? string.Join(", ", d.SetEffects.ToArray()) : "-");
            groups.Add(set);

            foreach (var piece in d.Pieces)
            {
                // Clamped so that a MaxQuality of 0 or less acts as 1 and hides the maxed column.
                int maxQ = Math.Max(1, piece.MaxQuality);
                var g = new DetailGroup(piece.Name);
                g.Add(text("stevethetroll_details_slot"), text(piece.SlotKey));
                // With Armor 20, ArmorPerLevel 5 and a max quality of 4, this row shows 20 and 35.
                g.Add(text("stevethetroll_details_armor"), N(Armor(piece, 1)),
                    maxQ > 1 ? N(Armor(piece, maxQ)) : "");
                g.Add(text("stevethetroll_details_worn"),
                    piece.WornQuality > 0 ? text("stevethetroll_details_quality") + " " + piece.WornQuality
                                          : text("stevethetroll_details_not_worn"));
                g.Add(text("stevethetroll_details_recipe"), Lines(piece.Recipe, false));
                if (maxQ > 1) g.Add(text("stevethetroll_details_upgrade"), Lines(piece.Recipe, true));
                groups.Add(g);
            }

            int cMaxQ = Math.Max(1, d.ClubMaxQuality);
            var club = new DetailGroup(d.ClubName);
            // For Sample, blunt gives 150 + 35 × 3 = 255, and chop and pickaxe each give 50 + 20 ×
            // 3 = 110.
            club.Add(text("stevethetroll_details_blunt"), N(d.ClubBlunt),
                cMaxQ > 1 ? N(d.ClubBlunt + d.ClubBluntPerLevel * (cMaxQ - 1)) : "");
            club.Add(text("stevethetroll_details_chop"), N(d.ClubChop),
                cMaxQ > 1 ? N(d.ClubChop + d.ClubChopPerLevel * (cMaxQ - 1)) : "");
            club.Add(text("stevethetroll_details_pickaxe"), N(d.ClubPickaxe),
                cMaxQ > 1 ? N(d.ClubPickaxe + d.ClubPickaxePerLevel * (cMaxQ - 1)) : "");
            club.Add(text("stevethetroll_details_recipe"), Lines(d.ClubRecipe, false));
            if (cMaxQ > 1) club.Add(text("stevethetroll_details_upgrade"), Lines(d.ClubRecipe, true));
            club.Add(text("stevethetroll_details_station"),
                d.Station + " (" + text("stevethetroll_details_level") + " " + d.StationLevel + ")");
            groups.Add(club);

            return groups;
        }

        /// <summary>
        /// Math.Max keeps quality 0 or 1 at the base value instead of going below it.
        /// </summary>
        internal static float Armor(CostumeData.Piece p, int quality)
        {
            return p.Armor + p.ArmorPerLevel * Math.Max(0, quality - 1);
        }

        // Recipe ingredients as "10 Leather scraps, 3 Crafted hide"; upgrade lines use
        // what one level costs instead of the base recipe.
        private static string Lines(List<SlipperData.Ingredient> recipe, bool upgrade)
        {
            var sb = new System.Text.StringBuilder();
            foreach (var i in recipe)
            {
                int amount = upgrade ? i.PerUpgrade : i.Amount;
                // Ingredients with an amount of zero or less in this mode are left out, and if
                // none remain the result is "-".
                if (amount <= 0) continue;
                if (sb.Length > 0) sb.Append(", ");
                sb.Append(amount.ToString(System.Globalization.CultureInfo.InvariantCulture));
                sb.Append(' ').Append(i.Name);
            }
            return sb.Length > 0 ? sb.ToString() : "-";
        }

        private static string N(float v)
        {
            // "0.#" keeps at most one decimal and drops a trailing zero, so 35 shows as "35" and
            // 20.5 as "20.5", with a dot as the separator in every locale.
            return v.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
