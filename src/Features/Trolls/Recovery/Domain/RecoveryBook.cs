/*
 * Keeps, per troll and per pair of long ids, a count of failed escape cycles and a blacklist
 * expiry time. Lookups never create entries; only CycleFailed does. Prune drops entries that carry
 * nothing.
 */
using System.Collections.Generic;

namespace SteveTheTroll.Features.Trolls.Recovery.Domain
{
    // What has been tried where that clearly did not work - so the troll is not
    // walked into the same wall again.  Per troll and per path (player and target).
    internal sealed class RecoveryBook
    {
        private sealed class Entry
        {
            internal float BlacklistedUntil;
            internal int Failed;
        }

        /// <summary>
        /// Keyed by the troll id and the two longs as given; the pair is not sorted, so (a, b) and
        /// (b, a) are separate entries.
        /// </summary>
        private readonly Dictionary<(string, long, long), Entry> _entries =
            new Dictionary<(string, long, long), Entry>();

        private const int MaxEntries = 2000;

        internal int Count { get { return _entries.Count; } }

        private static (string, long, long) K(string troll, long a, long b)
        {
            // A null troll id is stored as "", so null and empty ids share entries.
            return (troll ?? "", a, b);
        }

        private Entry Get(string troll, long a, long b, bool create)
        {
            Entry e;
            if (_entries.TryGetValue(K(troll, a, b), out e)) { return e; }
            if (!create) { return null; }
            // Once the book has grown past 2000 entries, the whole map is dropped before the new
            // entry is added, losing every count and blacklist.
            if (_entries.Count > MaxEntries) { _entries.Clear(); }
            e = new Entry();
            _entries[K(troll, a, b)] = e;
            return e;
        }

        internal int Failed(string troll, long a, long b)
        {
            Entry e = Get(troll, a, b, false);
            // An unknown path reads as 0 failures without adding an entry.
            return e == null ? 0 : e.Failed;
        }

        internal bool IsBlacklisted(string troll, long a, long b, float now)
        {
            Entry e = Get(troll, a, b, false);
            // Strict comparison: the blacklist ends at the moment now reaches BlacklistedUntil.
            return e != null && now < e.BlacklistedUntil;
        }

        // A whole escape attempt failed.  Returns true when this path should be blacklisted.
        internal bool CycleFailed(string troll, long a, long b, float now, bool canBlacklist)
        {
            // With MaxFailedCycles at 2, a second failure at now 50 blacklists the path until 170
            // and sets the count back to 0. When canBlacklist is false the count just keeps
            // rising.
            Entry e = Get(troll, a, b, true);
            e.Failed++;
            bool blacklist = canBlacklist && e.Failed >= StuckRules.MaxFailedCycles;
            if (blacklist) { e.BlacklistedUntil = now + StuckRules.BlacklistSeconds; e.Failed = 0; }
            return blacklist;
        }

        internal void Recovered(string troll, long a, long b)
        {
            Entry e = Get(troll, a, b, false);
            // Only the failure count is cleared; an active blacklist stays in force.
            if (e != null) { e.Failed = 0; }
        }

        internal int Prune(float now)
        {
            // Keys are collected first and removed afterwards, because a Dictionary cannot be
            // changed while it is being enumerated.
            var dead = new List<(string, long, long)>();
            foreach (KeyValuePair<(string, long, long), Entry> kv in _entries)
            {
                // Removes entries with no failures and an expired blacklist; the return value is
                // how many were removed.
                if (kv.Value.Failed == 0 && now >= kv.Value.BlacklistedUntil) { dead.Add(kv.Key); }
            }
            foreach ((string, long, long) k in dead) { _entries.Remove(k); }
            return dead.Count;
        }
    }
}
