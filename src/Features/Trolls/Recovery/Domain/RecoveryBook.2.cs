using System.Collections.Generic;

namespace SteveTheTroll.Features.Trolls.Recovery.Domain
{
    // What recovery knows about a (troll, place) pair between cycles: how many FULL cycles have failed there,
    // and whether it is blacklisted. Keyed by troll name and rounded target so a re-ordered trip, or another
    // troll approaching the same object, finds its history.
    internal sealed class RecoveryBook
    {
        /// <summary>
        /// This is a soft cap. Once it is passed, the next new pair clears the whole book, so
        /// failure counts and blacklists are lost.
        /// </summary>
        private const int MaxEntries = 2000;

        // Value-type key. A struct avoids building a string key on every lookup.
        private struct Key : System.IEquatable<Key>
        {
            internal string Troll;
            internal long A;
            internal long B;
            public bool Equals(Key o) { return Troll == o.Troll && A == o.A && B == o.B; }
            public override bool Equals(object o) { return o is Key && Equals((Key)o); }
            /// <summary>
            /// Multiply-xor combine with 397. A null troll hashes as 0, but K already maps null to
            /// "".
            /// </summary>
            public override int GetHashCode() { return ((Troll != null ? Troll.GetHashCode() : 0) * 397 ^ A.GetHashCode()) * 397 ^ B.GetHashCode(); }
        }

        private sealed class Entry
        {
            internal float BlacklistedUntil;
            internal int Failed;
        }

        private readonly Dictionary<Key, Entry> _entries = new Dictionary<Key, Entry>();

        /// <summary>
        /// A null troll name becomes "", so a null name and an empty name share one entry.
        /// </summary>
        private static Key K(string troll, long a, long b) { var k = new Key(); k.Troll = troll ?? ""; k.A = a; k.B = b; return k; }

        internal int Count => _entries.Count;

        private Entry Get(string troll, long a, long b, bool create)
        {
            Entry e;
            if (_entries.TryGetValue(K(troll, a, b), out e)) return e;
            if (!create) return null;
            // The check is `>`, not `>=`, so the book can hold MaxEntries + 1 entries before it
            // clears.
            if (_entries.Count > MaxEntries) _entries.Clear();
            e = new Entry();
            _entries[K(troll, a, b)] = e;
            return e;
        }

        internal int Failed(string troll, long a, long b)
        {
            var e = Get(troll, a, b, false);
            return e == null ? 0 : e.Failed;
        }

        internal bool IsBlacklisted(string troll, long a, long b, float now)
        {
            var e = Get(troll, a, b, false);
            return e != null && now < e.BlacklistedUntil;
        }

        // Records a full failed cycle and says whether the pair just became blacklisted. A target that may not
        // be blacklisted keeps counting failures but is never blacklisted.
        internal bool CycleFailed(string troll, long a, long b, float now, bool canBlacklist)
        {
            var e = Get(troll, a, b, true);
            e.Failed++;
            // With MaxFailedCycles 2, the second failed cycle blacklists the pair for 120 s.
            // Failed then goes back to 0, so after that the pair needs two more failures to be
            // blacklisted again.
            bool black = canBlacklist && e.Failed >= StuckRules.MaxFailedCycles;
            if (black) { e.BlacklistedUntil = now + StuckRules.BlacklistSeconds; e.Failed = 0; }
            return black;
        }

        internal void Recovered(string troll, long a, long b)
        {
            var e = Get(troll, a, b, false);
            // Only the failure count is cleared. An active blacklist stays until it expires.
            if (e != null) e.Failed = 0;
        }

        // Drops entries that have nothing left to say. Without this the book only grows - every rounded target
        // a troll ever touched would stay forever.
        internal int Prune(float now)
        {
            var dead = new List<Key>();
            foreach (var kv in _entries)
            {
                // An entry is dead only when it has no pending failures and its blacklist has run
                // out. An entry with a count of 1 is kept so the next failure still reaches the
                // threshold.
                if (kv.Value.Failed == 0 && now >= kv.Value.BlacklistedUntil) dead.Add(kv.Key);
            }
            foreach (var k in dead) _entries.Remove(k);
            return dead.Count;
        }
    }
}
