/*
 * Keeps static totals per zdo id in memory, shared by every troll in the process until Clear is
 * called.
 */
using System;
using System.Collections.Generic;

namespace SteveTheTroll.Features.Trolls.Farming.Infrastructure;

// One troll's unloads, summed and keyed by its zdo id.
internal static class FarmUnloadLedger
{
    internal struct Entry
    {
        internal int Unloads;
        internal int Moved;
        internal int LastMoved;
        internal int LastLeft;
    }

    private static readonly Dictionary<string, Entry> Entries = new();

    internal static int Record(string zdoId, int moved, int left)
    {
        // An unknown id yields an all-zero Entry. Because Entry is a struct, it must be written
        // back.
        Entries.TryGetValue(zdoId, out Entry e);
        e.Unloads++;
        // A negative move adds nothing to the total, but LastMoved still keeps the raw value.
        e.Moved += Math.Max(0, moved);
        e.LastMoved = moved;
        e.LastLeft = left;
        Entries[zdoId] = e;
        return e.Moved;
    }

    internal static bool Of(string zdoId, out Entry entry)
    {
        return Entries.TryGetValue(zdoId, out entry);
    }

    internal static int Clear()
    {
        Entries.Clear();
        // This always returns 0.
        return Entries.Count;
    }
}
