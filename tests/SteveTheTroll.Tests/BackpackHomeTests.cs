/*
 * Runs the troll's backpack, depot, home and idle behaviour in a live test world, and checks the
 * rule pipelines with fixed inputs. Each scenario starts from Worker, which returns a tamed troll
 * that has finished arriving. Each scenario ends in a finally block that calls Done, which removes
 * what the test made, clears the bed and puts the player back at the origin. Hub and NoHub form a
 * pair: Hub records in static fields whether the player already had the hub-built flag and the hub
 * tab, and NoHub restores both. Backpack contents live in the troll's ZDO as four inventories,
 * read and written by index through BackpackStore.
 */
using System.Linq;
using System.Reflection;
using KydlCore.Core;
using KydlCore.Features.Hub.Contracts;
using SteveTheTroll.Presentation.Hub.Pages;
using SteveTheTroll.Presentation.Hub.Registration;
using SteveTheTroll.Configuration;
using SteveTheTroll.Features.Hubs.Infrastructure;
using SteveTheTroll.Features.Trolls.Backpack.Application;
using SteveTheTroll.Features.Trolls.Backpack.Domain;
using SteveTheTroll.Features.Trolls.Backpack.Infrastructure;
using SteveTheTroll.Features.Trolls.Farming.Domain;
using SteveTheTroll.Features.Trolls.Farming.Infrastructure;
using SteveTheTroll.Features.Trolls.Home.Domain;
using SteveTheTroll.Features.Trolls.Home.Infrastructure;
using UnityEngine;
using Xunit;

namespace SteveTheTroll.Tests
{
    // J14 backpack and depot, J15 home and idle.
    public class BackpackHomeTests
    {
        /// <summary>
        /// Done writes null into this private field because the tests set the bed with
        /// SetCustomSpawnPoint and a later test must not inherit it. If the field name no longer
        /// matches, GetField gives null and SetValue throws.
        /// </summary>
        static readonly FieldInfo BedField = typeof(PlayerProfile).GetField("m_customSpawnPoint", BindingFlags.NonPublic | BindingFlags.Instance);

        // A tamed troll that has arrived; the player then steps 30 m away so that it is not held by her look.
        internal static Character Worker(bool slippers, out ItemDrop.ItemData worn)
        {
            Player p = World.Start();
            Character troll = World.TamedTroll(3f, 0f);
            // Waits at most 300 frames for TrollArrival to go away. The loop never fails on
            // timeout, so a troll that is still arriving is returned as it is.
            for (int i = 0; i < 300 && troll.GetComponent<TrollArrival>() != null; i++) World.Frames(1);
            // The worn item is handed back so Done can take it off. Without slippers, worn is null
            // and Done skips that step.
            worn = slippers ? World.Wear("STT_TrollSlippers") : null;
            p.transform.position = new Vector3(0f, 0f, -30f);
            return troll;
        }

        internal static void Done(Character troll, ItemDrop.ItemData worn, params Component[] more)
        {
            World.Remove(troll);
            // Extra objects a test created, such as drops, trees or chests, are removed in the
            // same way as the troll.
            foreach (var c in more) World.Remove(c);
            if (worn != null) World.TakeOff(worn);
            BedField.SetValue(Game.instance.GetPlayerProfile(), null);
            World.Start().transform.position = Vector3.zero;
            World.Frames(2);
        }

        /// <summary>
        /// Set on each Hub call, so a second Hub call before NoHub overwrites what the first one
        /// recorded.
        /// </summary>
        static bool _hadBuilt, _hadTab;

        // A Troll Hub of the player's, known to the hub registry.
        internal static ZDO Hub(Vector3 at)
        {
            _hadBuilt = World.Start().m_customData.ContainsKey(HubTabs.HubBuiltKey);
            _hadTab = KyHub.HasTab(ModInfo.Guid, "trollhub");
            var hub = Object.Instantiate(ZNetScene.instance.GetPrefab("STT_TrollHub"), at, Quaternion.identity).GetComponent<ZNetView>();
            // The owner ID and number 1 are written before HubRegistry.All(true) runs, so the
            // registry sees the hub as this player's.
            hub.GetZDO().Set(HubRegistry.OwnerKey, World.Start().GetPlayerID());
            hub.GetZDO().Set(HubRegistry.NumberKey, 1);
            HubRegistry.All(true);
            return hub.GetZDO();
        }

        // Removes it, also when the game has unloaded it (far from the player).
        internal static void NoHub(ZDO hub)
        {
            if (ZNetScene.instance.FindInstance(hub) is ZNetView v) World.Remove(v); else ZDOMan.instance.DestroyZDO(hub);
            World.Frames(1);
            HubRegistry.All(true);
            // Only flags and tabs that Hub found absent are taken back. Clearing HubTab.Tab goes
            // together with removing the tab.
            if (!_hadBuilt) World.Start().m_customData.Remove(HubTabs.HubBuiltKey);
            if (!_hadTab) { KyHub.RemoveTab(ModInfo.Guid, "trollhub"); HubTab.Tab = null; }
        }

        static ZDO Zdo(Component c) => c.GetComponent<ZNetView>().GetZDO();

        /// <summary>
        /// Counts occupied slots, not items, across all four backpack inventories, read fresh from
        /// the ZDO. After Fill(troll, "Wood", 10) on an empty pack it gives 10.
        /// </summary>
        static int Stacks(Character troll) => Enumerable.Range(0, 4).Sum(k => BackpackStore.Read(Zdo(troll), k).NrOfItems());

        /// <summary>
        /// Fills the four inventories in index order and writes each one back. The remaining count
        /// carries into the next inventory. Stacks beyond the last free slot are dropped without
        /// error.
        /// </summary>
        static void Fill(Character troll, string prefab, int stacks)
        {
            GameObject item = ZNetScene.instance.GetPrefab(prefab);
            for (int k = 0; k < 4; k++)
            {
                Inventory inv = BackpackStore.Read(Zdo(troll), k);
                for (; stacks > 0 && inv.HaveEmptySlot(); stacks--)
                {
                    // Each stack is a clone of the prefab's item data at the shared maximum size.
                    // m_dropPrefab is set so the written inventory knows which prefab each stack
                    // comes from.
                    var it = item.GetComponent<ItemDrop>().m_itemData.Clone();
                    it.m_dropPrefab = item;
                    it.m_stack = it.m_shared.m_maxStackSize;
                    inv.AddItem(it);
                }
                BackpackStore.Write(Zdo(troll), k, inv);
            }
        }

        /// <summary>
        /// Finds every networked container of one prefab, both to check results and to hand to Done
        /// for removal.
        /// </summary>
        static Container[] Chests(string prefab) => Object.FindObjectsByType<Container>(FindObjectsSortMode.None)
            .Where(c => c.GetComponent<ZNetView>() != null && Utils.GetPrefabName(c.gameObject) == prefab).ToArray();

        [Fact]
        public void AFullBackpackEndsInADepotNearTheBedWhichGoesOnceEmptied()
        {
            Vector3 bed = new Vector3(-20f, 0f, 0f);
            Character troll = Worker(true, out var worn);
            Game.instance.GetPlayerProfile().SetCustomSpawnPoint(bed);
            try
            {
                Fill(troll, "Wood", 96);
                Assert.True(BackpackStore.IsFull(Zdo(troll)));
                // Gives the troll up to 1500 frames to empty its pack. The bed lies 20 m from
                // where the troll stands.
                for (int i = 0; i < 1500 && Stacks(troll) > 0; i++) World.Frames(1);
                Assert.Equal(0, Stacks(troll));
                var frame = Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None).Single(v => Utils.GetPrefabName(v.gameObject) == "STT_TrollDepot");
                float fromBed = TrollDepot.Flat(frame.transform.position - bed);
                // The depot must lie between MinFromBed and MaxFromBed, measured flat from the
                // bed. The 0.01 slack admits a depot placed exactly at the minimum.
                Assert.InRange(fromBed, TrollDepot.MinFromBed - 0.01f, TrollDepot.MaxFromBed);
                var chests = Chests("piece_chest");
                // All 96 stacks must arrive: item entries named $item_wood are counted over every
                // chest of the depot.
                Assert.Equal(96, chests.Sum(c => c.GetInventory().GetAllItems().Count(it => it.m_shared.m_name == "$item_wood")));
                // The owner opens each chest, takes everything and closes it: the empty depot is removed.
                foreach (var c in chests) { c.Interact(World.Start(), false, false); c.GetInventory().RemoveAll(); c.SetInUse(false); }
                World.Frames(300);
                // Relies on Unity's overloaded equality, which reports a destroyed object as null.
                // Assert.Null would not see it that way.
                Assert.True(frame == null);
                Assert.All(chests, c => Assert.True(c == null));
            }
            finally { Done(troll, worn, Chests("piece_chest")); }
        }

        [Fact]
        public void ABackpackChestOnTheTrollSavesIntoAndLoadsFromTheTrollsZdo()
        {
            Character troll = Worker(false, out var worn);
            try
            {
                World.Frames(120);
                // The 120 frames let the four visual chests appear, one per backpack index.
                var visual = troll.GetComponentsInChildren<BackpackChest>();
                Assert.Equal(4, visual.Length);
                Player p = World.Start();
                // Opening visual chest 1 loads index 1 into the shared store container. Closing it
                // with SetInUse(false) saves back, so the wood must land in index 1 while index 0
                // stays empty.
                Assert.True(visual[1].Interact(p, false, false));
                Container store = BackpackStore.Store(troll);
                store.GetInventory().AddItem(ZNetScene.instance.GetPrefab("Wood"), 7);
                store.SetInUse(false);
                Assert.Equal(7, BackpackStore.Read(Zdo(troll), 1).CountItems("$item_wood"));
                Assert.Equal(0, BackpackStore.Read(Zdo(troll), 0).NrOfItems());
                // Reopening must load the same 7 wood back from the ZDO into the store.
                Assert.True(visual[1].Interact(p, false, false));
                Assert.Equal(7, store.GetInventory().CountItems("$item_wood"));
                store.SetInUse(false);
            }
            finally { Done(troll, worn); }
        }

        [Fact]
        public void ListedDropsNearATrollGoIntoItsBackpackButNotWhenFull()
        {
            Character troll = Worker(false, out var worn);
            Vector3 at = troll.transform.position;
            GameObject wood = Object.Instantiate(ZNetScene.instance.GetPrefab("Wood"), at + Vector3.right * 3f, Quaternion.identity);
            GameObject stone = Object.Instantiate(ZNetScene.instance.GetPrefab("Stone"), at + Vector3.left * 3f, Quaternion.identity);
            GameObject late = null;
            try
            {
                World.Frames(120);
                Assert.True(wood == null);
                // Stone is not on the pickup list, so it stays, and the one wood drop becomes the
                // single stack counted.
                Assert.True(stone != null);
                Assert.Equal(1, Stacks(troll));
                // 95 more stacks plus the picked-up one make 96, the amount the depot test shows
                // as full, so the later wood drop must stay on the ground.
                Fill(troll, "Wood", 95);
                World.Frames(360);
                late = Object.Instantiate(ZNetScene.instance.GetPrefab("Wood"), troll.transform.position + Vector3.right * 3f, Quaternion.identity);
                World.Frames(120);
                Assert.True(late != null);
            }
            finally { Done(troll, worn, stone?.transform, late?.transform); }
        }

        [Fact]
        public void ATrollThatDiesLeavesItsLoadInCargoCrates()
        {
            Character troll = Worker(false, out var worn);
            Container[] crates = null;
            try
            {
                Fill(troll, "Wood", 10);
                var hit = new HitData();
                // The blunt damage is far above any health, so one hit kills.
                hit.m_damage.m_blunt = 1e7f;
                troll.Damage(hit);
                Assert.True(troll.IsDead());
                crates = Chests("CargoCrate");
                // Ten stacks must come out as exactly two CargoCrate containers holding ten
                // entries in total, with the ZDO backpack emptied.
                Assert.Equal(2, crates.Length);
                Assert.Equal(10, crates.Sum(c => c.GetInventory().NrOfItems()));
                Assert.Equal(0, Stacks(troll));
            }
            finally { Done(troll, worn, crates); }
        }

        [Fact]
        public void AtLogoutOwnTrollsGoToTheFirstFreeRingSpotAtTheBed()
        {
            Vector3 bed = new Vector3(40f, 0f, 10f);
            Character troll = Worker(true, out var worn);
            Game.instance.GetPlayerProfile().SetCustomSpawnPoint(bed);
            try
            {
                // The stand-in's logout unloads the shared world after the prefix; an ending session keeps it.
                Game.instance.m_shuttingDown = true;
                Game.instance.Logout();
                // Ring candidate 0 at the configured home radius, offset from the bed and raised
                // by Lift. The ZDO position, the transform and the patrol point must all equal it
                // exactly.
                Vector3 spot = bed + TrollHomeSpot.Candidate(0, ModSettings.HomeRadius.Value) + Vector3.up * TrollHomeSpot.Lift;
                Assert.Equal(spot, Zdo(troll).GetPosition());
                Assert.Equal(spot, troll.transform.position);
                Assert.Equal(spot, Zdo(troll).GetVec3(ZDOVars.s_patrolPoint, Vector3.zero));
            }
            finally { Game.instance.m_shuttingDown = false; Done(troll, worn); }
        }

        [Fact]
        public void WithoutSlippersTheTrollWalksHomeToTheHubOutOfThePlayersAreaAndHealsThere()
        {
            Character troll = Worker(true, out var worn);
            // The hub is placed 200 m west of where the player stands.
            ZDO hub = Hub(new Vector3(-200f, 0f, -30f)); // beyond the player's loaded area: the troll walks out of it
            // Only messages shown after this point are checked, and exactly one of them must say
            // the troll goes back to the bed.
            int shown = MessageHud.instance.m_shown.Count;
            try
            {
                Vector3 home = hub.GetPosition();
                // Half health leaves room to see healing once the troll is at home.
                troll.SetHealth(troll.GetMaxHealth() / 2f);
                // Taking off the slippers is what sends the troll home. worn is cleared so Done
                // does not take them off twice.
                World.TakeOff(worn); worn = null;
                // Waits at most 3000 frames for the troll to get within 16 m, measured flat, of
                // the hub.
                for (int i = 0; i < 3000 && TrollDepot.Flat(troll.transform.position - home) > 16f; i++) World.Frames(1);
                Assert.True(TrollDepot.Flat(troll.transform.position - home) <= 16f);
                Assert.Single(MessageHud.instance.m_shown.Skip(shown), m => m.Contains("goes back to your bed"));
                float before = troll.GetHealth();
                World.Frames(300);
                Assert.True(troll.GetHealth() > before);
            }
            finally { NoHub(hub); Done(troll, worn); }
        }

        [Fact]
        public void AnIdleTrollFarmsOnItsOwnButStandsStillWhileLookedAtUpClose()
        {
            Character troll = Worker(true, out var worn);
            Player p = World.Start();
            GameObject tree = Object.Instantiate(ZNetScene.instance.GetPrefab("Beech1"), troll.transform.position + new Vector3(20f, 0f, 0f), Quaternion.identity);
            // A 10 s idle wait makes the troll start farming within the 700 frames. The finally
            // block resets this setting.
            ModSettings.AutoFarmSeconds.Value = 10f;
            try
            {
                // The player stands 3 m from the troll and looks straight at it. The troll must
                // gain a TrollFarmer yet move less than 0.5 m.
                p.transform.position = troll.transform.position + new Vector3(0f, 0f, -3f);
                p.SetLookDir(troll.transform.position - p.transform.position);
                Vector3 held = troll.transform.position;
                World.Frames(700);
                Assert.NotNull(troll.GetComponent<TrollFarmer>());
                Assert.True(TrollDepot.Flat(troll.transform.position - held) < 0.5f);
                // Looking away frees it: the beech 20 m off must become the target, and the troll
                // must move more than 5 m.
                p.SetLookDir(Vector3.back);
                World.Frames(300);
                Assert.Same(tree, troll.GetComponent<TrollFarmer>().Target);
                Assert.True(TrollDepot.Flat(troll.transform.position - held) > 5f);
            }
            finally { ModSettings.AutoFarmSeconds.Reset(); Done(troll, worn, tree?.transform); }
        }

        [Fact]
        public void ATrollPastTheHubsLeashWalksBackIntoTheFarmZone()
        {
            Character troll = Worker(true, out var worn);
            // The troll starts about 1020 m from the hub.
            ZDO hub = Hub(troll.transform.position + new Vector3(-1020f, 0f, 0f));
            try
            {
                Vector3 home = hub.GetPosition();
                for (int i = 0; i < 1500 && TrollDepot.Flat(troll.transform.position - home) > 950f; i++) World.Frames(1);
                // It must stop between 940 and 950 m, just inside the leash, rather than walking
                // all the way to the hub.
                Assert.InRange(TrollDepot.Flat(troll.transform.position - home), 940f, 950f);
            }
            finally { NoHub(hub); Done(troll, worn); }
        }

        [Fact]
        public void PickupRuleTakesOwnedDropsAsksForOthersAndSkipsInvalid()
        {
            var pipe = new PickupPipeline();
            OperationResponse<PickupAction> Run(bool owner, bool chest, bool full, bool valid, bool owned) =>
                pipe.Evaluate(new PickupInput(owner, chest, full, false, valid, owned));
            // Arguments are owner, chest open, pack full, valid and owned. A non-owner is
            // rejected. An open chest or a full pack is ignored. Otherwise an owned drop is taken,
            // an unowned one asks for ownership, and an invalid one gives None.
            Assert.Equal(ResponseStatus.Rejected, Run(false, false, false, true, true).Status);
            Assert.Equal(ResponseStatus.Ignored, Run(true, true, false, true, true).Status);
            Assert.Equal(ResponseStatus.Ignored, Run(true, false, true, true, true).Status);
            Assert.Equal(PickupAction.Take, Run(true, false, false, true, true).Value);
            Assert.Equal(PickupAction.RequestOwnership, Run(true, false, false, true, false).Value);
            Assert.Equal(PickupAction.None, Run(true, false, false, false, true).Value);
        }

        [Theory]
        [InlineData(true, 6, 6, UnloadStep.Put)]
        [InlineData(false, 1, 2, UnloadStep.BuildDepot)]
        [InlineData(false, 2, 2, UnloadStep.Leave)]
        public void UnloadRulePutsBuildsWhileTheLimitAllowsThenLeaves(bool room, int built, int maxNew, object want)
        {
            // Room gives Put. Without room, a depot is built while built is below maxNew (1 of 2),
            // and the troll leaves once the limit is reached (2 of 2).
            Assert.Equal(want, new UnloadPipeline().Evaluate(new UnloadInput(true, true, room, built, maxNew)).Value);
            // With the first input flag false the pipeline never succeeds, whatever the other
            // values are.
            Assert.False(new UnloadPipeline().Evaluate(new UnloadInput(false, true, room, built, maxNew)).IsSuccess);
        }

        [Fact]
        public void LevelAndDepotRules()
        {
            // Both values are rounded to two decimals before comparing, so any radius that rounds
            // to 2.64 passes.
            Assert.Equal(2.64f, LevelRules.Radius(2.3f, 1.3f), 2);
            Assert.False(DepotRules.InRing(-1f, -5f, 50f));
            Assert.True(DepotRules.ReservedByOther(7, 10f, 3, 14f, 5f));
            // The same id 3 on both sides does not count as reserved by another.
            Assert.False(DepotRules.ReservedByOther(3, 10f, 3, 11f, 5f));
            Assert.Equal(DepotRules.Verdict.Keep, DepotRules.Lifecycle(0, 0, false, false, false));
            Assert.Equal(DepotRules.Verdict.Wait, DepotRules.Lifecycle(4, 4, false, true, false));
            Assert.True(DepotRules.Dismantle(4, 4, false, false, false));
        }

        [Theory]
        [InlineData(true, true, false, false, false, false, IdleRules.UnloadingReason)]
        [InlineData(true, false, false, false, false, false, IdleRules.NoSlippersReason)]
        [InlineData(false, false, true, true, true, true, IdleRules.FarmReason)]
        [InlineData(false, false, false, false, true, true, IdleRules.FollowReason)]
        [InlineData(false, false, false, false, false, false, null)]
        public void IdleBusyReasonOrder(bool notWorn, bool unloading, bool farmer, bool arriving, bool follow, bool fighting, string want)
        {
            // The first argument is farmer || unloading, and the fourth is whether slippers are
            // worn. The rows give the order: unloading beats missing slippers, farming beats
            // arriving, following and fighting, and following beats fighting. Nothing set gives
            // null.
            Assert.Equal(want, IdleRules.BusyReason(farmer || unloading, unloading, arriving, !notWorn, follow, fighting));
        }

        [Theory]
        [InlineData(null, false, false, IdleGate.Continue)]
        [InlineData(null, true, false, IdleGate.Unload)]
        [InlineData(null, true, true, IdleGate.Skip)]
        [InlineData(IdleRules.FollowReason, true, false, IdleGate.Unload)]
        [InlineData(IdleRules.FarmReason, false, false, IdleGate.Skip)]
        [InlineData(IdleRules.FightReason, true, false, IdleGate.Skip)]
        public void IdleGateLetsFullFarmersAndFollowersUnload(string busy, bool full, bool tried, object want)
        {
            // With no busy reason, a full pack unloads unless an unload was already tried.
            // Following does not block unloading, but farming and fighting give Skip.
            Assert.Equal(want, IdleRules.Gate(busy, full, tried));
        }

        [Fact]
        public void IdleAndHomeRules()
        {
            // 12.1 is just past the reachable distance, so it must give false.
            Assert.False(IdleRules.Reachable(12.1f));
            Assert.False(IdleRules.Wanders(false, 6f, 10f));
            // The first argument alone picks the outcome in these rows: 0 resumes the spot, -1
            // stays home and 1 stops.
            Assert.Equal(AfterUnload.ResumeSpot, HomeRules.AfterUnloading(0, true));
            Assert.Equal(AfterUnload.StayHome, HomeRules.AfterUnloading(-1, false));
            Assert.Equal(AfterUnload.Stop, HomeRules.AfterUnloading(1, true));
            Assert.False(HomeRules.InHealRange(3f, 4.1f, 25f));
            // The three Holds rows differ in the first, fourth, fifth and sixth arguments. Only
            // the first row holds.
            Assert.True(HomeRules.Holds(4f, false, false, 4f, true, 3f, 3f));
            Assert.False(HomeRules.Holds(4f, false, false, 1f, false, 0f, 3f));
            Assert.False(HomeRules.Holds(0f, false, false, 0f, true, 0f, 3f));
        }
    }
}
