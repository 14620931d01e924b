/*
 * Formats one TrollInfo into four labelled groups (general, attacks, resistances and position),
 * decoding the compact attack and resistance strings stored on the row. Build calls Attacks,
 * Backpack and Ago to turn encoded fields and tick counts into readable text, and uses TrollFocus
 * to map the focus and farming values to display text. Every label passes through the caller's
 * lookup. The caller supplies nowTicks, so the last-seen age is computed without reading a clock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SteveTheTroll.Ui
{
    /// <summary>
    /// Turns a TrollInfo row into detail groups for the Trolls dialog. Pure: no Unity APIs.
    /// </summary>
    internal static class TrollDetailsBuilder
    {
        internal static List<DetailGroup> Build(TrollInfo t, Func<string, string> text, long nowTicks)
        {
            List<DetailGroup> groups = new List<DetailGroup>();
            // A null row or a null lookup yields an empty list instead of throwing.
            if (t == null || text == null) return groups;
            CultureInfo c = CultureInfo.InvariantCulture;

            DetailGroup basics = new DetailGroup(text("stevethetroll_troll_general"));
            basics.Add(text("stevethetroll_troll_status"),
                text(t.Status) + (t.Loaded ? "" : " (" + text("stevethetroll_troll_lastseen") + " " + Ago(nowTicks - t.LastSeenTicks, text) + ")"));
            // Stars are drawn as that many asterisks, so 2 gives "**"; zero or a negative count
            // shows "-".
            basics.Add(text("stevethetroll_troll_stars"), t.Stars > 0 ? new string('*', t.Stars) : "-");
            basics.Add(text("stevethetroll_troll_health"),
                t.Health.ToString("0", c) + " / " + t.MaxHealth.ToString("0", c));
            basics.Add(text("stevethetroll_troll_damage"), "x" + t.DamageFactor.ToString("0.##", c));
            basics.Add(text("stevethetroll_focus_label"), text(TrollFocus.KeyOf(t.Focus)));
            basics.Add(text("stevethetroll_troll_farming"), TrollFocus.Shown(t.Farming, text));
            basics.Add(text("stevethetroll_troll_backpack"), Backpack(t, text));
            groups.Add(basics);

            DetailGroup attacks = new DetailGroup(text("stevethetroll_troll_attacks"));
            foreach (var a in Attacks(t.Attacks, text))
                attacks.Add(a.Key, a.Value);
            // An empty group gets a placeholder row so that the group always has at least one row.
            if (attacks.Rows.Count == 0) attacks.Add("-", text("stevethetroll_troll_noattacks"));
            groups.Add(attacks);

            DetailGroup resists = new DetailGroup(text("stevethetroll_troll_resists"));
            // Resists holds "Type=factor,..." entries. Pieces with no '=' or an empty name are
            // skipped, and the value is shown unchanged, so "Fire=0.5" becomes the row Fire / 0.5.
            foreach (string part in (t.Resists ?? "").Split(','))
            {
                int i = part.IndexOf('=');
                if (i > 0) resists.Add(part.Substring(0, i), part.Substring(i + 1));
            }
            if (resists.Rows.Count == 0) resists.Add("-", text("stevethetroll_troll_noattacks"));
            groups.Add(resists);

            DetailGroup position = new DetailGroup(text("stevethetroll_troll_position"));
            position.Add("X / Y / Z", t.X.ToString("0", c) + " / " + t.Y.ToString("0", c) + " / " + t.Z.ToString("0", c));
            // When a destination is set, the label names it through a format string; otherwise the
            // bed label is used. A negative distance shows the no-bed text instead of metres.
            position.Add(t.Dest.Length > 0 ? string.Format(text("stevethetroll_troll_hubdist"), t.Dest) : text("stevethetroll_troll_bed"),
                t.BedDistance >= 0 ? t.BedDistance.ToString("0", c) + " m" : text("stevethetroll_troll_nobed"));
            groups.Add(position);

            return groups;
        }

        /// <summary>
        /// Splits TrollInfo.Attacks into detail rows keyed by the attack's action
        /// ("action~item=chance,...~cooldownSeconds", entries separated by ';').
        /// </summary>
        internal static List<KeyValuePair<string, string>> Attacks(string encoded, Func<string, string> text)
        {
            List<KeyValuePair<string, string>> rows = new List<KeyValuePair<string, string>>();
            if (string.IsNullOrEmpty(encoded)) return rows;
            foreach (string piece in encoded.Split(';'))
            {
                string[] p = piece.Split('~');
                // Entries that do not have exactly three '~' parts, or that have an empty action,
                // are skipped silently.
                if (p.Length != 3 || p[0].Length == 0) continue;
                StringBuilder value = new StringBuilder();
                foreach (string weapon in p[1].Split(','))
                {
                    int i = weapon.IndexOf('=');
                    if (i <= 0) continue;
                    if (value.Length > 0) value.Append(", ");
                    // Each weapon is printed chance first, so "Club=0.6" becomes "0.6 Club";
                    // pieces with nothing before '=' are skipped.
                    value.Append(weapon.Substring(i + 1)).Append(' ').Append(weapon.Substring(0, i));
                }
                // An empty or "0" cooldown adds no suffix. For example, "Slam~Club=0.6~4" gives
                // the row Slam with "0.6 Club (" + the looked-up word + " 4 s)".
                if (p[2].Length > 0 && p[2] != "0")
                    value.Append(" (").Append(text("stevethetroll_troll_every")).Append(' ').Append(p[2]).Append(" s)");
                rows.Add(new KeyValuePair<string, string>(p[0], value.Length > 0 ? value.ToString() : "-"));
            }
            return rows;
        }

        /// <summary>A troll's backpack as "used / slots" stacks; "-" when the capacity is unknown.</summary>
        internal static string Backpack(TrollInfo t, Func<string, string> text)
        {
            if (t == null || t.BackpackSlots <= 0) return "-";
            string format = text != null ? text("stevethetroll_troll_stacks") : "{0} / {1} stacks";
            // With no lookup, the built-in format is used; a looked-up format that throws
            // FormatException falls back to plain "used / slots".
            try { return string.Format(CultureInfo.InvariantCulture, format, t.BackpackUsed, t.BackpackSlots); }
            catch (FormatException) { return t.BackpackUsed + " / " + t.BackpackSlots; }
        }

        /// <summary>Elapsed time in the largest fitting unit.</summary>
        internal static string Ago(long ticks, Func<string, string> text)
        {
            // Negative spans clamp to zero, and dividing by 1e7 turns 100-nanosecond ticks into
            // seconds.
            double s = Math.Max(0L, ticks) / 1e7;
            CultureInfo c = CultureInfo.InvariantCulture;
            if (s < 60) return s.ToString("0", c) + " s";
            // For example, 45 s gives "45 s", 200 s gives "3 min", and 5400 s reaches the hour
            // branch as "1.5 h".
            if (s < 3600) return (s / 60).ToString("0", c) + " min";
            return (s / 3600).ToString("0.#", c) + " h";
        }
    }
}
