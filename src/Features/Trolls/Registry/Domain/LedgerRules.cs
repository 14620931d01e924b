using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace SteveTheTroll.Features.Trolls.Registry.Domain
{
    // One troll's line in the ledger file.
    internal sealed class LedgerEntry
    {
        internal string Id { get; set; }
        internal string Name { get; set; }
        internal float X { get; set; }
        internal float Y { get; set; }
        internal float Z { get; set; }
        internal float Health { get; set; }
        internal bool Loaded { get; set; }
        internal bool Frozen { get; set; }
        internal bool Dead { get; set; }
        internal bool Missing { get; set; }
        // "" when the troll is not missing.
        internal string MissingSince { get; set; } = "";
    }

    // Pure persistence policy for the troll ledger: the scan throttle, formatting and parsing
    // of the ledger file, and the merge of a session's trolls into the file's contents.
    //
    // The file is pretty JSON, one troll per line, and every read here is a whole-blob Regex
    // (Parse) or one-line field read (Flt/Str/Flag).
    internal static class LedgerRules
    {
        // A troll missing from every known ZDO pool is flagged with the time it was first
        // missed; once it has been missing longer than this many days the merge drops it.
        internal const int KeepDays = 7;
        /// <summary>
        /// The literal Z is true only because Stamp converts to UTC first. Merge parses stamps back
        /// with this same format, so changing it leaves older stamps unreadable, and those entries
        /// never expire.
        /// </summary>
        private const string StampFormat = "yyyy-MM-ddTHH:mm:ssZ";

        /// <summary>
        /// Whether a missing-troll scan is due: only on the server and not mid-scan, and
        /// either no scan has finished yet or the interval has elapsed since the last one.
        /// </summary>
        internal static bool ScanDue(bool isServer, bool scanning, float now, float lastDoneAt, float interval)
        {
            // A negative lastDoneAt means no scan has finished yet, so the first scan is due at
            // once whatever the interval.
            return isServer && !scanning && (lastDoneAt < 0f || now - lastDoneAt >= interval);
        }

        /// <summary>
        /// The known ids: the scan pool plus the current session's loaded trolls. Null
        /// scan pool (not yet scanned) yields null.
        /// </summary>
        internal static HashSet<string> KnownIds(ISet<string> scanned, IEnumerable<string> loaded)
        {
            // Null means nothing is known yet. Merge and MissingEntries then mark nothing missing.
            if (scanned == null)
                return null;

            // Copied, so adding the loaded ids leaves the caller's scanned set untouched.
            var known = new HashSet<string>(scanned);
            if (loaded != null)
                foreach (var id in loaded)
                    if (!string.IsNullOrEmpty(id))
                        known.Add(id);
            return known;
        }

        /// <summary>
        /// A ledger file belongs to this world when the UIDs match (a zero UID never matches)
        /// and the world names are equal, case insensitively.
        /// </summary>
        internal static bool Matches(string fileWorld, long fileUid, string world, long uid)
        {
            // A zero UID is rejected even when the file also holds zero. Parse yields zero for an
            // empty or unreadable file, so such a file never matches.
            if (uid == 0 || fileUid != uid)
                return false;
            // Null and empty world names are treated as equal.
            return string.Equals(fileWorld ?? "", world ?? "", StringComparison.OrdinalIgnoreCase);
        }

        internal static string Stamp(DateTime utc)
        {
            // A DateTime of Unspecified kind is treated as local time here.
            return utc.ToUniversalTime().ToString(StampFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The file JSON: the world name, its UID, the player, and one troll per line.
        /// Numbers use a culture-invariant decimal point so the file is portable.
        /// </summary>
        internal static string Format(string world, long worldUid, long player, IList<LedgerEntry> entries)
        {
            // Every troll must stay on one line, because Parse reads entries line by line. Esc
            // turns newlines into spaces for that reason.
            var s = new StringBuilder("{\n  \"world\": \"").Append(Esc(world))
                .Append("\",\n  \"worldUid\": ").Append(worldUid.ToString(CultureInfo.InvariantCulture))
                .Append(",\n  \"player\": ").Append(player.ToString(CultureInfo.InvariantCulture))
                .Append(",\n  \"trolls\": [");
            for (var i = 0; i < entries.Count; i++)
            {
                var e = entries[i];
                s.Append(i == 0 ? "\n" : ",\n")
                    .Append("    { \"id\": \"").Append(Esc(e.Id)).Append("\", \"name\": \"").Append(Esc(e.Name))
                    .Append("\", \"x\": ").Append(Num(e.X, "0.#")).Append(", \"y\": ").Append(Num(e.Y, "0.#"))
                    .Append(", \"z\": ").Append(Num(e.Z, "0.#")).Append(", \"health\": ").Append(Num(e.Health, "0"))
                    .Append(", \"loaded\": ").Append(Bool(e.Loaded))
                    .Append(", \"frozen\": ").Append(Bool(e.Frozen))
                    .Append(", \"dead\": ").Append(Bool(e.Dead));
                // The missing fields are written only when set. Parse reads an absent flag as
                // false and an absent stamp as "".
                if (e.Missing)
                    s.Append(", \"missing\": true, \"missingSince\": \"").Append(Esc(e.MissingSince)).Append("\"");
                s.Append(" }");
            }
            return s.Append("\n  ]\n}\n").ToString();
        }

        internal static List<LedgerEntry> Parse(string json, out string world, out long worldUid, out long player)
        {
            world = null;
            worldUid = 0;
            player = 0;
            var list = new List<LedgerEntry>();
            if (string.IsNullOrEmpty(json))
                return list;

            // This takes the first match in the whole text, which is the header, since Format
            // writes it before any troll.
            var wm = Regex.Match(json, "\"world\":\\s*\"((?:[^\"\\\\]|\\\\.)*)\"", RegexOptions.None, RegexTimeout);
            world = wm.Success ? Unesc(wm.Groups[1].Value) : null;
            worldUid = Long(json, "worldUid");
            player = Long(json, "player");

            // Only lines that hold an "id" become entries. A field absent from its line reads as
            // 0, "" or false.
            foreach (var line in json.Split('\n'))
            {
                var m = Regex.Match(line, "\"id\":\\s*\"((?:[^\"\\\\]|\\\\.)*)\"", RegexOptions.None, RegexTimeout);
                if (!m.Success)
                    continue;
                list.Add(new LedgerEntry
                {
                    Id = Unesc(m.Groups[1].Value),
                    Name = Unesc(Str(line, "name")),
                    X = Flt(line, "x"), Y = Flt(line, "y"), Z = Flt(line, "z"),
                    Health = Flt(line, "health"),
                    Loaded = Flag(line, "loaded"),
                    Frozen = Flag(line, "frozen"),
                    Dead = Flag(line, "dead"),
                    Missing = Flag(line, "missing"),
                    MissingSince = Unesc(Str(line, "missingSince"))
                });
            }

            return list;
        }

        /// <summary>
        /// Merge the session's live trolls with the file's existing contents. Live records
        /// replace their file entries; a live troll not dead and absent from the known pool
        /// is flagged missing, keeping the first-missed time. File entries absent this session
        /// and not dead are kept: flagged missing when the pool lacks them (and dropped once
        /// missing longer than KeepDays), otherwise cleared of the flag.
        /// </summary>
        internal static List<LedgerEntry> Merge(
            IList<LedgerEntry> previous,
            IList<LedgerEntry> live,
            ISet<string> existing,
            DateTime utcNow)
        {
            var merged = new List<LedgerEntry>();
            var liveIds = new HashSet<string>();
            var stamp = Stamp(utcNow);

            foreach (var l in live)
            {
                liveIds.Add(l.Id);
                var old = Find(previous, l.Id);

                // Dead trolls are never flagged missing, and a null pool flags nothing.
                l.Missing = !l.Dead && existing != null && !existing.Contains(l.Id);
                // The first-missed time is carried over, so the week counts from the first miss
                // and not from each save.
                l.MissingSince = l.Missing
                    ? (old != null && old.Missing && old.MissingSince.Length > 0 ? old.MissingSince : stamp)
                    : "";
                merged.Add(l);
            }

            foreach (var e in previous)
            {
                // A live record replaces its file entry. A dead entry absent this session is
                // dropped outright.
                if (liveIds.Contains(e.Id) || e.Dead)
                    continue;

                if (existing != null && !existing.Contains(e.Id))
                {
                    e.Missing = true;
                    if (e.MissingSince.Length == 0)
                        e.MissingSince = stamp;
                    // Missing since day 1 00:00 and now day 8 00:01 is 7 days 1 minute, which is
                    // over KeepDays, so the entry is dropped. At exactly 7 days it is kept. A
                    // stamp that fails to parse never expires.
                    if (DateTime.TryParseExact(e.MissingSince, StampFormat, CultureInfo.InvariantCulture,
                            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var since) &&
                        utcNow.ToUniversalTime() - since > TimeSpan.FromDays(KeepDays))
                        continue;
                }
                else
                {
                    // This branch also runs when the pool is null, so an unscanned session clears
                    // every missing flag.
                    e.Missing = false;
                    e.MissingSince = "";
                }

                merged.Add(e);
            }

            return merged;
        }

        /// <summary>
        /// The file's trolls that are not dead and absent from the known pool. A null pool
        /// (nothing ever scanned) lists nothing.
        /// </summary>
        internal static List<LedgerEntry> MissingEntries(IList<LedgerEntry> file, ISet<string> existing)
        {
            var missing = new List<LedgerEntry>();
            if (existing == null)
                return missing;

            foreach (var e in file)
                if (!e.Dead && !existing.Contains(e.Id))
                    missing.Add(e);
            return missing;
        }

        /// <summary>
        /// The entries from a missing listing that were not already flagged missing.
        /// </summary>
        internal static List<LedgerEntry> NewlyMissing(IList<LedgerEntry> missing)
        {
            var fresh = new List<LedgerEntry>();
            if (missing == null)
                return fresh;

            foreach (var e in missing)
                if (!e.Missing)
                    fresh.Add(e);
            return fresh;
        }

        private static LedgerEntry Find(IList<LedgerEntry> list, string id)
        {
            // With duplicate ids the first entry wins.
            foreach (var e in list)
                if (e.Id == id)
                    return e;
            return null;
        }

        private static string Num(float v, string format) => v.ToString(format, CultureInfo.InvariantCulture);

        private static string Bool(bool b) => b ? "true" : "false";

        private static long Long(string s, string key)
        {
            var m = Regex.Match(s, "\"" + key + "\":\\s*(-?\\d+)", RegexOptions.None, RegexTimeout);
            return m.Success && long.TryParse(m.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0;
        }

        private static float Flt(string s, string key)
        {
            // NaN and infinities are written as words, fail this pattern, and read back as 0.
            var m = Regex.Match(s, "\"" + key + "\":\\s*(-?[0-9.]+)", RegexOptions.None, RegexTimeout);
            return m.Success && float.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;
        }

        private static bool Flag(string s, string key) => Regex.IsMatch(s, "\"" + key + "\":\\s*true", RegexOptions.None, RegexTimeout);

        private static string Str(string s, string key)
        {
            var m = Regex.Match(s, "\"" + key + "\":\\s*\"((?:[^\"\\\\]|\\\\.)*)\"", RegexOptions.None, RegexTimeout);
            return m.Success ? m.Groups[1].Value : "";
        }

        /// <summary>
        /// Newlines become spaces and are not restored on read, so an entry can never span lines.
        /// </summary>
        private static string Esc(string s) => (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", " ").Replace("\r", " ");

        private static string Unesc(string s) => (s ?? "").Replace("\\\"", "\"").Replace("\\\\", "\\");

        // Bounded regex matching so a malformed file cannot hang a client mid-load.
        private static readonly TimeSpan RegexTimeout = TimeSpan.FromSeconds(1);
    }
}
