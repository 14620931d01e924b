using System;
using System.Collections.Generic;
using KydlCore.Common;
using SteveTheTroll.Features.Hubs.Domain;
using SteveTheTroll.Features.Hubs.Infrastructure;
using SteveTheTroll.Features.Trolls.Orders.Infrastructure;
using SteveTheTroll.Features.Trolls.Registry.Infrastructure;
using SteveTheTroll.Features.Trolls.Taming.Infrastructure;
using UnityEngine;

namespace SteveTheTroll.Testing.TestHooks
{
    /// <summary>What the hooks share: the objects tests made, troll and hub spawning, the followed troll
    /// (stt.followTroll) and the clean-up between tests (stt.reset).</summary>
    internal static class TestHooks
    {
        /// <summary>ZDOs a test made; the clears remove tamed trolls only when they carry this mark.</summary>
        private static readonly HashSet<ZDOID> Made = new HashSet<ZDOID>();
        private static ZDOID _followed = ZDOID.None;
        private static string _followedId = "";

        internal static void MarkMade(ZDOID id) { Made.Add(id); }

        internal static bool MadeByTest(ZDOID id) => Made.Contains(id);

        /// <summary>A wild troll at the point, marked as made by a test; held until the ground under it has loaded.</summary>
        internal static GameObject SpawnTrollAt(Vector3 point)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(TrollTaming.TrollPrefab) : null;
            if (prefab == null) throw new Exception("no " + TrollTaming.TrollPrefab + " prefab");
            GameObject troll = UnityEngine.Object.Instantiate(prefab, point, Quaternion.identity);
            ZNetView view = troll.GetComponent<ZNetView>();
            if (view != null && view.IsValid()) MarkMade(view.GetZDO().m_uid);
            if (!SpawnHold.GroundReady(point)) troll.AddComponent<SpawnHold>();
            ModLog.Info("TestHooks: troll spawned at " + point.ToString("F0"));
            return troll;
        }

        /// <summary>A Troll Hub of the local player at an x,z offset from the player, on the ground, with the given
        /// number (a taken or missing number gives the next free one) and name ("" = the default name). Returns its number.</summary>
        internal static int AddHub(int number, float dx, float dz, string name)
        {
            Player me = Player.m_localPlayer;
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(HubData.PrefabName) : null;
            if (me == null || prefab == null) throw new Exception("no local player or no " + HubData.PrefabName + " prefab (hubs off?)");
            long owner = me.GetPlayerID();
            var taken = new List<int>();
            foreach (HubInfo h in HubRegistry.Own(owner)) taken.Add(h.Number);
            if (number <= 0 || taken.Contains(number)) number = HubRules.NextNumber(taken);
            Vector3 at = me.transform.position + new Vector3(dx, 0f, dz);
            at.y = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(at) : at.y;
            GameObject hub = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
            ZNetView view = hub.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) throw new Exception("the hub has no network object");
            ZDO z = view.GetZDO();
            z.Set(HubRegistry.OwnerKey, owner);
            z.Set(HubRegistry.OwnerNameKey, me.GetPlayerName());
            z.Set(HubRegistry.NumberKey, number);
            z.Set(HubRegistry.NameKey, string.IsNullOrEmpty(name) ? HubRules.DefaultName(number) : name);
            MarkMade(z.m_uid);
            HubRegistry.All(true);
            ModLog.Info("TestHooks: hub " + number + " added at " + at.ToString("F0"));
            return number;
        }

        /// <summary>The followed troll's ZDO, loaded or not; null when none is followed or it is gone.</summary>
        internal static ZDO FollowedZdo() => _followed == ZDOID.None || ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(_followed);

        /// <summary>The followed troll's registry id, kept after the troll is gone; "" when none is followed.</summary>
        internal static string FollowedId() => _followedId;

        /// <summary>stt.followTroll: the troll later hooks ask about (stt.followed*, ledger, cliff hooks); returns its id.</summary>
        [TestHook("stt.followTroll")]
        private static string FollowTroll(GameObject troll)
        {
            Character c = troll != null ? troll.GetComponent<Character>() : null;
            ZNetView view = troll != null ? troll.GetComponent<ZNetView>() : null;
            if (c == null || view == null || !view.IsValid()) throw new Exception("not a loaded troll");
            _followed = view.GetZDO().m_uid;
            _followedId = TrollRegistry.IdOf(c);
            ModLog.Info("TestHooks: following " + TrollTaming.Tag(c) + " [" + _followedId + "]");
            return _followedId;
        }

        /// <summary>stt.reset: undoes what the tests set up - test input, watches, spawn block, frozen mobs, test
        /// trolls, planted trees, walls, costume pieces and farm ranges.</summary>
        [TestHook("stt.reset")]
        private static string Reset()
        {
            Player me = Player.m_localPlayer;
            TrollOrders.ResetTestInput();
            TestProximityWatch.ResetCounts();
            MobSpawnBlock.Disarm();
            if (me != null)
            {
                if (me.GetComponent<TestProximityWatch>() == null) me.gameObject.AddComponent<TestProximityWatch>();
                MobClearWatch.Disarm(me);
                RouteClearWatch.Disarm(me);
            }
            int unfrozen = CombatTestHooks.Unfreeze();
            int trolls = CombatTestHooks.ClearTrolls();
            int planted = FarmingTestHooks.ClearPlanted();
            int walled = RecoveryTestHooks.ClearWalled();
            int costume = me != null ? GapTestHooks.TakeOffCostume() : 0;
            ExploreTestHooks.Reset();
            string done = "unfrozen " + unfrozen + ", trolls " + trolls + ", planted " + planted + ", walled " + walled + ", costume " + costume;
            ModLog.Info("TestHooks: reset - " + done);
            return done;
        }
    }
}
