using System;
using System.Collections.Generic;

namespace SteveTheTroll.Ui
{
    /// <summary>
    /// The choices offered for a troll's farming focus: an item plus the prefab name prefixes
    /// that produce it (matched case-insensitively). Pure: no Unity APIs.
    /// </summary>
    internal static class TrollFocus
    {
        internal readonly struct Goal
        {
            internal readonly string Item;
            internal readonly string[] Sources;

            internal Goal(string item, params string[] sources)
            {
                Item = item;
                // A null params array becomes empty, and SourceMatches then treats the goal as
                // matching any prefab.
                Sources = sources ?? Array.Empty<string>();
            }
        }

        /// <summary>The empty focus value: no focus set.</summary>
        internal const string None = "";

        /// <summary>
        /// Each key is the stored item value and each value is its text key. Index 0 must stay
        /// None, because KeyOf falls back to Choices[0].
        /// </summary>
        internal static readonly IList<KeyValuePair<string, string>> Choices = new List<KeyValuePair<string, string>>
        {
            new KeyValuePair<string, string>(None, "stevethetroll_focus_none"),
            new KeyValuePair<string, string>("YggdrasilWood", "stevethetroll_focus_yggdrasilwood"),
            new KeyValuePair<string, string>("ElderBark", "stevethetroll_focus_elderbark"),
            new KeyValuePair<string, string>("IronScrap", "stevethetroll_focus_ironscrap"),
            new KeyValuePair<string, string>("FineWood", "stevethetroll_focus_finewood"),
            new KeyValuePair<string, string>("SilverOre", "stevethetroll_focus_silver"),
            new KeyValuePair<string, string>("CopperOre", "stevethetroll_focus_copper"),
            new KeyValuePair<string, string>("RoundLog", "stevethetroll_focus_corewood"),
            new KeyValuePair<string, string>("TinOre", "stevethetroll_focus_tin"),
            new KeyValuePair<string, string>("Wood", "stevethetroll_focus_wood"),
        };

        // Biome-specific choices: item, text key, and the biome in which the choice is offered.
        internal static readonly IList<string[]> BiomeChoices = new List<string[]>
        {
            new[] {"Blackwood", "stevethetroll_focus_blackwood", "AshLands"},
            new[] {"FlametalOreNew", "stevethetroll_focus_flametal", "AshLands"},
            new[] {"BlackMarble", "stevethetroll_focus_blackmarble", "Mistlands"},
            new[] {"Frostwood", "stevethetroll_focus_timberwood", "DeepNorth"},
            new[] {"GoldOre", "stevethetroll_focus_goldore", "DeepNorth"},
        };

        /// <summary>
        /// Bundled fallback order, searched after the focus goal.
        /// </summary>
        internal static readonly Goal[] DefaultOrder =
        {
            new Goal("YggdrasilWood"),
            new Goal("ElderBark"),
            new Goal("IronScrap", "mudpile"),
            new Goal("FineWood", "Birch"),
            new Goal("SilverOre", "silvervein"),
            new Goal("CopperOre", "rock4_copper"),
            new Goal("RoundLog", "Pinetree"),
            new Goal("FineWood", "Oak"),
            new Goal("TinOre", "MineRock_Tin"),
            new Goal("Wood"),
        };

        /// <summary>Focus options to show: the global list plus biome-specific options for <paramref name="biome"/>, plus the saved pick if not yet listed.</summary>
        internal static List<string> ChoicesFor(string biome, string current)
        {
            // The global choices come first in their fixed order. Biome choices are added only
            // when the biome matches, ignoring case, and duplicates are skipped.
            List<string> values = new List<string>();
            foreach (KeyValuePair<string, string> choice in Choices)
                values.Add(choice.Key);
            foreach (string[] bc in BiomeChoices)
                if (string.Equals(bc[2], biome, StringComparison.OrdinalIgnoreCase) && !values.Contains(bc[0]))
                    values.Add(bc[0]);
            string normalized = Normalize(current);
            // Normalize reduces any unknown saved value to None, so this can only add a known
            // biome item from another biome. That keeps the current pick selectable.
            if (normalized.Length > 0 && !values.Contains(normalized)) values.Add(normalized);
            return values;
        }

        /// <summary>
        /// Whether a prefab name belongs to the goal: the goal has no sources (match by item only), or the
        /// prefab name starts with one of the goal's sources, case-insensitively.
        /// </summary>
        internal static bool SourceMatches(Goal goal, string prefabName)
        {
            if (goal.Sources.Length == 0) return true;
            if (string.IsNullOrEmpty(prefabName)) return false;
            foreach (string source in goal.Sources)
                if (prefabName.StartsWith(source, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        /// <summary>The search order for a focus: the focus goal first, then the bundled fallback order.</summary>
        internal static List<Goal> SearchOrder(string focus)
        {
            List<Goal> order = new List<Goal>();
            string normalized = Normalize(focus);
            // The focus goal has no sources and matches by item alone. Its item can appear again
            // later in DefaultOrder.
            if (normalized.Length > 0) order.Add(new Goal(normalized));
            order.AddRange(DefaultOrder);
            return order;
        }

        /// <summary>
        /// Maps a value to a known choice or to None. Unlike ChoicesFor, the match here is exact
        /// and case-sensitive, and null becomes None.
        /// </summary>
        internal static string Normalize(string value)
        {
            foreach (KeyValuePair<string, string> choice in Choices)
                if (choice.Key == (value ?? "")) return choice.Key;
            foreach (string[] biomeChoice in BiomeChoices)
                if (biomeChoice[0] == value) return biomeChoice[0];
            return None;
        }

        internal static string KeyOf(string value)
        {
            string normalized = Normalize(value);
            foreach (KeyValuePair<string, string> choice in Choices)
                if (choice.Key == normalized) return choice.Value;
            foreach (string[] bc in BiomeChoices)
                if (bc[0] == normalized) return bc[1];
            // Reached only when nothing matched, and it gives the "none" label.
            return Choices[0].Value;
        }

        /// <summary>
        /// What the Trolls screen shows for a troll's farming value: a known focus token
        /// maps to its localized label, anything else is shown as it is.
        /// </summary>
        internal static string Shown(string farming, Func<string, string> text)
        {
            if (string.IsNullOrEmpty(farming)) return "-";
            string normalized = Normalize(farming);
            // An unknown value such as "IronOre" is shown raw, while a known token gets its label.
            return normalized.Length > 0 ? text(KeyOf(normalized)) : farming;
        }

        /// <summary>Items a troll can pick up.</summary>
        internal static readonly string[] PickupItems =
        {
            "Wood", "FineWood", "RoundLog", "ElderBark", "YggdrasilWood", "Blackwood",
            "CopperOre", "TinOre", "IronOre", "SilverOre", "CopperScrap", "IronScrap", "BlackMetalScrap",
            "FlametalOre", "FlametalOreNew", "BlackMarble", "Frostwood", "GoldOre",
        };
    }
}
