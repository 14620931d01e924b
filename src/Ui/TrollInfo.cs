using System;
using System.Globalization;
using System.Text;

namespace SteveTheTroll.Ui
{
    /// <summary>
    /// One line of the Trolls dialog, with a '|'-separated text form for exchange.
    /// </summary>
    internal sealed class TrollInfo
    {
        /// <summary>In-game name, empty = the Troll N default.</summary>
        internal string Name = "";
        /// <summary>Stable troll id - identifies the row.</summary>
        internal string Id = "";
        /// <summary>Ticks when the troll was last seen.</summary>
        internal long LastSeenTicks;
        /// <summary>Ticks when the troll died.</summary>
        internal long DiedTicks;
        /// <summary>Text key of the troll's status.</summary>
        internal string Status = "stevethetroll_status_unknown";
        /// <summary>Applied farming focus item, empty if none.</summary>
        internal string Focus = "";
        /// <summary>Item the troll is actually farming right now, empty if none.</summary>
        internal string Farming = "";
        /// <summary>Current health.</summary>
        internal float Health;
        /// <summary>Max health.</summary>
        internal float MaxHealth;
        /// <summary>Star level.</summary>
        internal int Stars;
        /// <summary>Damage multiplier.</summary>
        internal float DamageFactor = 1f;
        /// <summary>World position.</summary>
        internal float X, Y, Z;
        /// <summary>Distance to the troll's bed, or to its destination when Dest is set; negative when unknown.</summary>
        internal float BedDistance = -1f;
        /// <summary>Encoded attack plan: "action~item=chance,...~cooldownSeconds", entries separated by ';'.</summary>
        internal string Attacks = "";
        /// <summary>Encoded resistances: "Type=factor,...".</summary>
        internal string Resists = "";
        /// <summary>Backpack stacks used; BackpackSlots is the capacity, 0/0 when unknown.</summary>
        internal int BackpackUsed;
        /// <summary>
        /// Holds only non-negative values after Decode, since negative counts cause it to reject
        /// the line.
        /// </summary>
        internal int BackpackSlots;
        /// <summary>The troll's biome.</summary>
        internal string Biome = "";
        /// <summary>The troll's destination, empty if none.</summary>
        internal string Dest = "";
        /// <summary>Whether the troll is loaded.</summary>
        internal bool Loaded;

        /// <summary>The name the dialog shows: the custom name, or "Troll N" by sort position.</summary>
        internal string Shown(Func<string, string> text = null)
        {
            // Number is 0 until the builder sets it, which gives "Troll 0".
            return Name.Length > 0 ? Name : (text != null ? text("stevethetroll_troll_default") : "Troll") + " " + Number;
        }

        /// <summary>1-based position in the list (the "Troll N" default numbering), set by the builder.</summary>
        internal int Number;

        internal const char Sep = '|';

        /// <summary>
        /// These are the field counts of the accepted line layouts. Each later layout only adds
        /// fields at the end, so indices 0 to 13 mean the same thing in all of them.
        /// </summary>
        private const int OldFields = 14;
        private const int MidFields = 16;
        private const int PackFields = 18;
        private const int Fields = 19;
        private const int DestFields = 20;

        /// <summary>The line format: 20 '|'-separated fields; lines with 14, 16, 18 or 19 fields
        /// are still read.</summary>
        internal string Encode()
        {
            CultureInfo c = CultureInfo.InvariantCulture;
            StringBuilder sb = new StringBuilder();
            // The field order here must match the indices in Decode. Free text goes through Clean,
            // and numbers use invariant culture, so the '|' separator is never confused with a
            // decimal or list character.
            sb.Append(Clean(Id)).Append(Sep).Append(Clean(Name)).Append(Sep).Append(Clean(Status)).Append(Sep).Append(Clean(Focus)).Append(Sep).Append(Clean(Farming)).Append(Sep)
              .Append(Health.ToString("0.#", c)).Append(Sep).Append(MaxHealth.ToString("0.#", c)).Append(Sep).Append(Stars.ToString(c)).Append(Sep).Append(DamageFactor.ToString("0.###", c)).Append(Sep)
              .Append(X.ToString("0.#", c)).Append(Sep).Append(Y.ToString("0.#", c)).Append(Sep).Append(Z.ToString("0.#", c)).Append(Sep).Append(BedDistance.ToString("0.#", c)).Append(Sep).Append(LastSeenTicks.ToString(c)).Append(Sep).Append(Clean(Attacks)).Append(Sep).Append(Clean(Resists)).Append(Sep).Append(BackpackUsed.ToString(c)).Append(Sep).Append(BackpackSlots.ToString(c))
              .Append(Sep).Append(Clean(Biome)).Append(Sep).Append(Clean(Dest));
            return sb.ToString();
        }

        /// <summary>Parses a line; unknown field counts and bad numbers come back null.</summary>
        internal static TrollInfo Decode(string line)
        {
            if (string.IsNullOrEmpty(line)) return null;
            string[] p = line.Split(Sep);
            // An empty Id is rejected because Id identifies the row.
            if ((p.Length != DestFields && p.Length != Fields && p.Length != PackFields && p.Length != MidFields && p.Length != OldFields) || p[0].Length == 0) return null;

            CultureInfo c = CultureInfo.InvariantCulture;
            TrollInfo t = new TrollInfo { Id = p[0], Name = p[1], Status = p[2], Focus = p[3], Farming = p[4] };
            // Every parse runs even after a failure so all fields are tried. The line is rejected
            // once at the end when ok is false.
            bool ok = float.TryParse(p[5], NumberStyles.Float, c, out t.Health);
            ok = float.TryParse(p[6], NumberStyles.Float, c, out t.MaxHealth) && ok;
            ok = int.TryParse(p[7], NumberStyles.Integer, c, out t.Stars) && ok;
            ok = float.TryParse(p[8], NumberStyles.Float, c, out t.DamageFactor) && ok;
            ok = float.TryParse(p[9], NumberStyles.Float, c, out t.X) && ok;
            ok = float.TryParse(p[10], NumberStyles.Float, c, out t.Y) && ok;
            ok = float.TryParse(p[11], NumberStyles.Float, c, out t.Z) && ok;
            ok = float.TryParse(p[12], NumberStyles.Float, c, out t.BedDistance) && ok;
            ok = long.TryParse(p[13], NumberStyles.Integer, c, out t.LastSeenTicks) && ok;
            // Shorter, older lines keep the field defaults: empty attacks and resists, a 0/0
            // backpack, and an empty biome and Dest.
            if (p.Length >= MidFields)
            {
                t.Attacks = p[14];
                t.Resists = p[15];
            }
            if (p.Length >= PackFields)
            {
                ok = int.TryParse(p[16], NumberStyles.Integer, c, out t.BackpackUsed) && ok;
                ok = int.TryParse(p[17], NumberStyles.Integer, c, out t.BackpackSlots) && ok;
                // Negative counts are treated as a decode failure.
                if (t.BackpackUsed < 0 || t.BackpackSlots < 0) ok = false;
            }
            if (p.Length >= Fields) t.Biome = p[18];
            if (p.Length == DestFields) t.Dest = p[19];
            if (!ok) return null;
            return t;
        }

        // '|' and line breaks would skew the fields.
        private static string Clean(string s)
        {
            // Clean changes text on the way out, so a name containing '|' comes back with '/' in
            // its place.
            return (s ?? "").Replace(Sep, '/').Replace('\n', ' ').Replace('\r', ' ');
        }

        public override string ToString()
        {
            return Shown(null) + " [" + Id + "] " + (Loaded ? "loaded" : "last seen") + ", " + Status + ", focus '" + Focus + "', hp " + Health + "/" + MaxHealth;
        }
    }
}
