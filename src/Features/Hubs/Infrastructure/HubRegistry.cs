/*
 * Keeps a cached list of every Troll Hub found among the network's ZDOs and answers placement and
 * troll-routing questions from it. All refreshes at most every three seconds unless forced. The
 * other lookups read that shared list, and Own returns a sorted copy. Placement uses CanBuild,
 * which forces a fresh scan. Trolls use For, which combines a troll's stored hub pick, the owner's
 * nearest hub and the auto setting through HubAssignmentPipeline, then maps the chosen hub number
 * back to a HubInfo.
 */
using System.Collections.Generic;
using KydlCore.Common;
using KydlCore.Core;
using SteveTheTroll.Configuration;
using SteveTheTroll.Features.Hubs.Application;
using SteveTheTroll.Features.Hubs.Domain;
using SteveTheTroll.Features.Trolls.Taming.Infrastructure;
using UnityEngine;

namespace SteveTheTroll.Features.Hubs.Infrastructure
{
    // The hubs that exist, read from the network, and the assignment of trolls to them.
    internal static class HubRegistry
    {
        // Written on the hub's own ZDO: its owner, the owner's name, its number, its name and
        // its sign style. A troll's chosen hub is kept on the troll's ZDO.
        internal const string OwnerKey = "stt_hub_owner";
        internal const string OwnerNameKey = "stt_hub_ownername";
        internal const string NumberKey = "stt_hub_no";
        internal const string NameKey = "stt_hub_name";
        internal const string StyleKey = "stt_hub_style";
        internal const string AssignKey = "stt_hub_assign";

        /// <summary>
        /// Shared result list, cleared and refilled on every refresh; callers should not hold it
        /// across a refresh.
        /// </summary>
        static readonly List<HubInfo> Hubs = new List<HubInfo>();
        static readonly List<ZDO> Scratch = new List<ZDO>();
        /// <summary>
        /// Starts far in the past so the first All call always scans.
        /// </summary>
        static float _next = -100f;
        /// <summary>
        /// Starts at -1 so the first refresh always logs, even with zero hubs.
        /// </summary>
        static int _lastCount = -1;
        static readonly HubAssignmentPipeline Assignment = new HubAssignmentPipeline(null);

        // Refreshed at most every few seconds; force asks for a fresh look.
        internal static IList<HubInfo> All(bool force = false)
        {
            if (force || Time.time >= _next) Refresh();
            return Hubs;
        }

        static void Refresh()
        {
            _next = Time.time + 3f;
            Hubs.Clear();

            ZDOMan zm = ZDOMan.instance;
            if (zm == null) return;

            Scratch.Clear();
            int cursor = 0, guard = 0;
            // The iterative call returns true once the scan is complete; the guard stops after
            // 10000 rounds if it never does.
            while (!zm.GetAllZDOsWithPrefabIterative("STT_TrollHub", Scratch, ref cursor)) { if (++guard > 10000) break; }

            foreach (ZDO z in Scratch)
            {
                int number = z.GetInt(NumberKey, 0);
                // Hubs whose ZDO has no positive number yet are left out of every lookup.
                if (number <= 0) continue;
                Hubs.Add(new HubInfo { Zdo = z, Owner = z.GetLong(OwnerKey, 0L), OwnerName = z.GetString(OwnerNameKey, ""), Number = number, Name = NameOf(z, number), Pos = z.GetPosition() });
            }

            if (Hubs.Count != _lastCount)
            {
                _lastCount = Hubs.Count;
                ModLog.Info("HubRegistry: " + Hubs.Count + " Troll Hub(s) known");
            }
        }

        // A hub's name: the stored one if it was set, otherwise its number's default.
        internal static string NameOf(ZDO z, int number)
        {
            string stored = z != null ? z.GetString(NameKey, "") : "";
            // An empty stored name falls back to the default, which also covers a name that was
            // cleaned down to nothing.
            return stored.Length > 0 ? stored : HubRules.DefaultName(number);
        }

        // Every hub the player owns, in number order.
        internal static List<HubInfo> Own(long owner)
        {
            List<HubInfo> mine = new List<HubInfo>();
            foreach (HubInfo h in All()) if (h.Owner == owner) mine.Add(h);
            // Number order, so the list is ordered the same on every call regardless of scan
            // order.
            mine.Sort((a, b) => a.Number.CompareTo(b.Number));
            return mine;
        }

        internal static HubInfo Find(long owner, int number)
        {
            foreach (HubInfo h in All()) if (h.Owner == owner && h.Number == number) return h;
            return null;
        }

        internal static HubInfo Nearest(long owner, Vector3 pos, out float distance)
        {
            IList<HubInfo> all = All();
            long[] owners = new long[all.Count];
            float[] edges = new float[all.Count];
            // Parallel arrays of owner and edge distance, indexed like the list, so
            // HubRules.NearestOwned can pick among the owner's hubs without seeing HubInfo.
            for (int i = 0; i < all.Count; i++) { owners[i] = all[i].Owner; edges[i] = HubGeometry.FromEdge(all[i].Pos, pos); }
            int index = HubRules.NearestOwned(owner, owners, edges, out distance);
            // A negative index means the owner has no hub, and the result is then null.
            return index < 0 ? null : all[index];
        }

        // What the placement gate asks: how close the nearest hub is, and whether building is
        // allowed at all.
        internal static HubRules.Verdict CanBuild(long owner, Vector3 pos, out float nearest)
        {
            // Stays -1 when no hub exists at all, so HubRules.Check can tell "none" from a
            // distance of 0.
            nearest = -1f;
            foreach (HubInfo h in All(true))
            {
                // Distance counts hubs of every owner, measured flat on the ground plane, while
                // the limit check below counts only the builder's own hubs.
                float e = HubRules.EdgeToEdge(HubGeometry.Flat(h.Pos - pos));
                if (nearest < 0f || e < nearest) nearest = e;
            }
            return HubRules.Check(Own(owner).Count, nearest);
        }

        // The hub a troll goes to, decided by the assignment pipeline from the owner's pick and
        // the nearest hub. null means none (the bed): no hub, hubs off, or no owner.
        internal static HubInfo For(long owner, Vector3 trollPos, int manual)
        {
            if (!ModSettings.HubsOn || owner == 0L) return null;
            float near;
            HubInfo nearest = Nearest(owner, trollPos, out near);
            // A manual pick that no longer matches an existing hub becomes null and is sent as
            // distance -1.
            HubInfo picked = manual > 0 ? Find(owner, manual) : null;
            OperationResponse<int> r = Assignment.Evaluate(new HubAssignmentInput(
                ModSettings.HubsOn, owner, manual,
                picked != null ? HubGeometry.FromEdge(picked.Pos, trollPos) : -1f,
                nearest != null ? nearest.Number : 0, near, ModSettings.HubAuto));
            // A failed evaluation or a result of 0 means the bed; otherwise the chosen number is
            // looked up again, so a hub gone since then also gives null.
            return r.IsSuccess && r.Value > 0 ? Find(owner, r.Value) : null;
        }

        internal static HubInfo For(Character troll)
        {
            ZDO z = TrollTaming.Zdo(troll);
            // A troll without a ZDO never has a hub; the manual pick defaults to 0, meaning none.
            return z != null ? For(TrollTaming.Owner(troll), troll.transform.position, z.GetInt(AssignKey, 0)) : null;
        }

        internal static string DestinationName(Character troll)
        {
            HubInfo h = For(troll);
            return h != null ? h.Name : Loc.T("stevethetroll_dest_bed");
        }

        internal static bool Anchor(Character troll, Vector3 bed, out Vector3 at)
        {
            HubInfo h = For(troll);
            // Falls back to the bed position and returns false, so callers can use the position
            // either way.
            at = h != null ? h.Pos : bed;
            return h != null;
        }
    }

    internal sealed class HubInfo
    {
        internal ZDO Zdo;
        internal long Owner;
        internal string OwnerName;
        internal int Number;
        internal string Name;
        internal Vector3 Pos;
    }
}
