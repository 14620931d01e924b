/*
 * Holds what the costume's Details panel shows as plain fields. These cover the set's name,
 * description, pieces worn and effects, one Piece per armour piece with its armour, quality and
 * recipe, and the club's damage, upgrade steps, crafting station and recipe.
 * CostumeDetailsBuilder.Build reads an instance and turns it into row groups, so nothing here
 * formats or computes. Sample fills a new instance with fixed example values.
 */
using System.Collections.Generic;

namespace SteveTheTroll.Ui
{
    // What the costume's Details panel should show, in one place.
    //
    // This is deliberately plain data with no Valheim types in it: the panel builder
    // only knows "rows grouped under headings".
    internal sealed class CostumeData
    {
        internal sealed class Piece
        {
            internal string Name = "";
            internal string SlotKey = "";            // stevethetroll_details_slot_helmet/chest/legs
            /// <summary>
            /// Armour at quality q is Armor + ArmorPerLevel × (q − 1), as
            /// CostumeDetailsBuilder.Armor computes it, so Sample's 20 and 5 give 35 at quality 4.
            /// </summary>
            internal float Armor;                    // at quality 1
            internal float ArmorPerLevel;            // + this for every quality above 1
            /// <summary>
            /// The builder treats values of 1 or below as 1 and then shows no maxed value and no
            /// upgrade row.
            /// </summary>
            internal int MaxQuality = 1;
            internal int WornQuality;                // what the player has on; 0 = not worn
            /// <summary>
            /// The list reference is fixed and callers fill it with Add. Its order is the order in
            /// which the recipe text lists the ingredients.
            /// </summary>
            internal readonly List<SlipperData.Ingredient> Recipe = new List<SlipperData.Ingredient>();

            public override string ToString()
            {
                return Name + " (armor " + Armor + " +" + ArmorPerLevel + "/q, max q" + MaxQuality
                    + ", worn q" + WornQuality + ", recipe " + Recipe.Count + ")";
            }
        }

        internal string SetName = "";
        internal string SetDescription = "";
        /// <summary>
        /// The builder marks the set active once SetWorn reaches SetSize, so Sample's 3 of 4 shows
        /// as not active.
        /// </summary>
        internal int SetWorn;
        internal int SetSize = 4;
        internal readonly List<string> SetEffects = new List<string>();

        internal readonly List<Piece> Pieces = new List<Piece>();

        internal string ClubName = "";
        internal string ClubDescription = "";
        internal float ClubBlunt, ClubChop, ClubPickaxe;
        /// <summary>
        /// Each club value at its top quality is base + per-level × (ClubMaxQuality − 1), so
        /// Sample's blunt 150 and 35 give 255 at quality 4.
        /// </summary>
        internal float ClubBluntPerLevel, ClubChopPerLevel, ClubPickaxePerLevel;
        internal int ClubMaxQuality = 1;
        internal string Station = "";
        internal int StationLevel = 1;
        internal readonly List<SlipperData.Ingredient> ClubRecipe = new List<SlipperData.Ingredient>();

        /// <summary>
        /// Returns a new instance on every call, so a caller can change it without affecting later
        /// samples.
        /// </summary>
        internal static CostumeData Sample()
        {
            var d = new CostumeData
            {
                SetName = "Steve The Troll",
                SetDescription = "The troll rush runs through your whole body.",
                SetWorn = 3,
                ClubName = "Troll Club",
                ClubDescription = "A whole tree trunk with a rope grip.",
                ClubBlunt = 150, ClubChop = 50, ClubPickaxe = 50,
                ClubBluntPerLevel = 35, ClubChopPerLevel = 20, ClubPickaxePerLevel = 20,
                ClubMaxQuality = 4, Station = "Workbench", StationLevel = 1
            };
            var pieces = new string[][]
            {
                new string[] { "Troll Mascot Head",    "stevethetroll_details_slot_helmet" },
                new string[] { "Troll Mascot Suit",    "stevethetroll_details_slot_chest" },
                new string[] { "Troll Mascot Trousers","stevethetroll_details_slot_legs" }
            };
            foreach (var p in pieces)
            {
                // Only the piece whose name ends in "Head" gets WornQuality 0, so the builder
                // shows it as not worn and the other two at quality 1.
                var piece = new CostumeData.Piece
                {
                    Name = p[0], SlotKey = p[1], Armor = 20, ArmorPerLevel = 5, MaxQuality = 4,
                    WornQuality = p[0].EndsWith("Head") ? 0 : 1
                };
                piece.Recipe.Add(new SlipperData.Ingredient("Troll hide", 5, 2));
                piece.Recipe.Add(new SlipperData.Ingredient("Deer hide", 4, 0));
                piece.Recipe.Add(new SlipperData.Ingredient("Blueberries", 6, 2));
                d.Pieces.Add(piece);
            }
            d.SetEffects.Add("+50 % movement speed");
            d.SetEffects.Add("+25 % carry weight");
            d.SetEffects.Add("-50 % stamina use");
            d.SetEffects.Add("Up to 5 tamed trolls");
            d.SetEffects.Add("-75 % stagger");
            d.ClubRecipe.Add(new SlipperData.Ingredient("Core wood", 15, 5));
            d.ClubRecipe.Add(new SlipperData.Ingredient("Fine wood", 15, 5));
            d.ClubRecipe.Add(new SlipperData.Ingredient("Thistle", 10, 0));
            d.ClubRecipe.Add(new SlipperData.Ingredient("Troll hide", 2, 0));
            return d;
        }

        public override string ToString()
        {
            return "costume " + Pieces.Count + " piece(s), set '" + SetName + "' " + SetWorn + "/" + SetSize
                + " worn, " + SetEffects.Count + " effect(s), club '" + ClubName + "' "
                + ClubBlunt + "/" + ClubChop + "/" + ClubPickaxe;
        }
    }
}
