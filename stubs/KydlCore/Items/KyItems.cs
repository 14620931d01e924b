// Small working replacement of KydlCore's KY-Items catalogue and flight recorder, not the real library.
using System;
using System.Collections.Generic;
using System.Linq;
using KydlCore.Common;
using UnityEngine;

namespace KydlCore.Features.Items.Contracts
{
    public enum KyKind { HeldItem, Item, Structure, Station }

    public partial class KyContribution
    {
        public string Id { get; set; }
        public string ModGuid { get; set; }
        public GameObject Prefab { get; set; }
        public KyKind Kind { get; set; }
        public bool RegisterInGame { get; set; }
        public string[] Tags { get; set; }
    }

    public partial class KyResult
    {
        public bool Accepted { get; set; }
        public string Reason { get; set; }
    }

    // The catalogue of items the maker's mods list, by id.
    public static partial class KyItems
    {
        static readonly Dictionary<string, KyContribution> Listed = new();

        public static KyContribution FindById(string id) => id != null && Listed.TryGetValue(id, out var c) ? c : null;

        public static bool Withdraw(string id)
        {
            bool removed = id != null && Listed.Remove(id);
            if (removed) ModLog.Verbose("KyItems: " + id + " withdrawn");
            return removed;
        }

        public static KyResult Contribute(KyContribution c)
        {
            string why = c == null ? "no contribution"
                : string.IsNullOrEmpty(c.Id) ? "no id"
                : string.IsNullOrEmpty(c.ModGuid) ? "no mod guid"
                : c.Prefab == null ? "no prefab"
                : Listed.ContainsKey(c.Id) ? "id " + c.Id + " is listed already"
                : null;
            if (why != null) return new KyResult { Accepted = false, Reason = why };
            Listed[c.Id] = c;
            ModLog.Verbose("KyItems: " + c.Id + " listed (" + c.Kind + ", prefab " + c.Prefab.name + ", " + c.ModGuid + ")");
            return new KyResult { Accepted = true, Reason = "" };
        }
    }
}

namespace KydlCore.Features.Diagnostics.Contracts
{
    // Keeps objects worth explaining; a dump writes what each of them says about itself.
    public static partial class FlightRecorder
    {
        static readonly Dictionary<Component, KeyValuePair<string, Func<string>>> Tracked = new();

        public static int TrackedCount
        {
            get
            {
                foreach (Component gone in Tracked.Keys.Where(c => c == null).ToList()) Tracked.Remove(gone);
                return Tracked.Count;
            }
        }

        public static bool Track(Component c, string label, Func<string> facts)
        {
            if (c == null || Tracked.ContainsKey(c)) return false;
            Tracked[c] = new KeyValuePair<string, Func<string>>(label ?? c.name, facts);
            return true;
        }

        public static bool Untrack(Component c) => c is not null && Tracked.Remove(c);

        public static void Dump(string reason)
        {
            ModLog.Warn("FlightRecorder: dump - " + reason + " (" + TrackedCount + " object(s) tracked)");
            foreach (var kv in Tracked.ToList())
            {
                string facts;
                try { facts = kv.Value.Value != null ? kv.Value.Value() : ""; }
                catch (Exception e) { facts = "facts failed: " + e.Message; }
                ModLog.Info("FlightRecorder:   " + kv.Value.Key + ": " + facts);
            }
        }
    }
}
