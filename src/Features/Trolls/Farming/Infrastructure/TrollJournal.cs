using System.Collections.Generic;
using System.Linq;
using KydlCore.Common;
using UnityEngine;

// Troll-local recollections: what he kept bumping into and why a step did not pan out. Indexed by
// the troll's key, capped per troll and by how many trolls there are, freely wiped.
namespace SteveTheTroll.Features.Trolls.Farming.Infrastructure
{
    internal static class TrollJournal
    {
        internal const int MaxPerTroll = 64;

        internal const int MaxTrolls = 128;

        // One recollection: when, what it was about, why. `Detail` carries the why of a specific step.
        internal struct Item
        {
            internal int Seq;
            internal float Time;
            internal string Name;
            internal string Detail;
        }

        private static int _seq;


        /// <summary>Records one occurrence and returns its position across all recorded ones.</summary>
        internal static int Add(string key, float time, string name, string detail = "")
        {
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(name))
            {
                return 0;
            }
            List<Item> box;
            if (!ByTroll.TryGetValue(key, out box))
            {
                // The 128th new troll wipes every troll's entries, not only the oldest.
                if (ByTroll.Count >= MaxTrolls)
                {
                    ByTroll.Clear();
                }
                box = new List<Item>();
                ByTroll[key] = box;
            }
            // Each troll keeps its last 64 entries; the 65th pushes out the oldest.
            if (box.Count >= MaxPerTroll)
            {
                box.RemoveAt(0);
            }
            _seq++;
            box.Add(new Item { Seq = _seq, Time = time, Name = name, Detail = detail ?? "" });
            return _seq;
        }

        /// <summary>Name part of each recorded occurrence, oldest first.</summary>
        internal static List<string> Names(string key)
        {
            List<string> r = new List<string>();
            List<Item> box;
            if (key != null && ByTroll.TryGetValue(key, out box))
            {
                foreach (Item it in box)
                {
                    r.Add(it.Name);
                }
            }
            return r;
        }

        internal static int Count(string key, string name)
        {
            int n = 0;
            List<Item> box;
            if (key != null && ByTroll.TryGetValue(key, out box))
            {
                foreach (Item it in box)
                {
                    if (it.Name == name)
                    {
                        n++;
                    }
                }
            }
            return n;
        }

        /// <summary>
        /// With nothing recorded, this returns a blank item with Seq 0 and empty strings.
        /// </summary>
        internal static Item Last(string key)
        {
            List<Item> box;
            if (key != null && ByTroll.TryGetValue(key, out box) && box.Count > 0)
            {
                return box[box.Count - 1];
            }
            return new Item { Name = "", Detail = "" };
        }

        /// <summary>Detail of the newest recorded occurrence with that name, or empty.</summary>
        internal static string DetailOf(string key, string name)
        {
            List<Item> box;
            if (key != null && ByTroll.TryGetValue(key, out box))
            {
                for (int i = box.Count - 1; i >= 0; i--)
                {
                    if (box[i].Name == name)
                    {
                        return box[i].Detail;
                    }
                }
            }
            return "";
        }

        internal static string Text(string key)
        {
            List<Item> box;
            if (key == null || !ByTroll.TryGetValue(key, out box) || box.Count == 0)
            {
                return "(no events)";
            }
            List<string> parts = new List<string>();
            foreach (Item it in box)
            {
                // Detail is never null for entries made by Add.
                parts.Add(it.Name + (it.Detail.Length > 0 ? " (" + it.Detail + ")" : ""));
            }
            return string.Join(" | ", parts.ToArray());
        }

        /// <summary>
        /// Always returns 0, since the count is read after the wipe.
        /// </summary>
        internal static int Clear()
        {
            ByTroll.Clear();
            _seq = 0;
            return ByTroll.Count;
        }

        private static readonly Dictionary<string, List<Item>> ByTroll = new Dictionary<string, List<Item>>();
    }
}
