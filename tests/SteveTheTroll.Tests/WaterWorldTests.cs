/*
 * Three xUnit tests run the live game world frame by frame through the World helpers and check how
 * trolls behave. In the first, a tamed troll following its owner keeps the ring distance while the
 * water level is raised, then closes in once the level drops. In the second, a slipper wearer with
 * a bed gets a spawned, armed troll at a set distance from the spawn point. In the third, a
 * farming troll left outside the player's area stays tracked and fells a tree. Each test polls in
 * frame loops with a limit, then restores settings, water level, worn items and spawned objects in
 * finally.
 */
using System.Linq;
using SteveTheTroll.Configuration;
using SteveTheTroll.Features.Trolls.Combat.Domain;
using SteveTheTroll.Features.Trolls.Orders.Commands;
using SteveTheTroll.Features.Trolls.Registry.Infrastructure;
using SteveTheTroll.Features.Trolls.Taming.Infrastructure;
using SteveTheTroll.Features.Trolls.World.Infrastructure;
using UnityEngine;
using Xunit;

namespace SteveTheTroll.Tests
{
    // J16 water and world, through the game's own paths.
    public class WaterWorldTests
    {
        /// <summary>
        /// Measures distance on the horizontal plane only and ignores height, so (0,5,0) to (3,0,4)
        /// gives 5.
        /// </summary>
        static float Flat(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;

        [Fact]
        public void InWaterAnOwnTrollFollowingItsOwnerBacksOffToTheRingAroundHim()
        {
            Player p = World.Start();
            // The returned value is handed back to CombatTests.Bed in finally to restore the
            // earlier bed state.
            var bed = CombatTests.Bed(null);
            Character troll = World.TamedTroll(6f, 0f);
            var ai = troll.GetComponent<MonsterAI>();
            float keep = ModSettings.WaterKeepDistance.Value;
            var slippers = World.Wear("STT_TrollSlippers");
            try
            {
                // Waits up to 1000 frames for the TrollArrival component to leave the troll, so
                // the follow target is set only after that.
                for (int i = 0; i < 1000 && troll.GetComponent<Features.Trolls.Home.Infrastructure.TrollArrival>() != null; i++) World.Frames(1);
                // A water level of 3 puts the test in water; it is set back to -100 below and
                // again in finally.
                ZoneSystem.instance.m_waterLevel = 3f;
                ai.SetFollowTarget(p.gameObject);
                for (int i = 0; i < 1000 && !BreakRules.HoldsRing(Flat(troll.transform.position, p.transform.position), keep); i++) World.Frames(1);
                // The extra 50 frames show the troll stays in the ring rather than just passing
                // through it.
                World.Frames(50);
                Assert.True(BreakRules.HoldsRing(Flat(troll.transform.position, p.transform.position), keep));
                ZoneSystem.instance.m_waterLevel = -100f;
                // Once the water is gone, the troll must come within 3.5 of the player.
                for (int i = 0; i < 1000 && Flat(troll.transform.position, p.transform.position) > 3.5f; i++) World.Frames(1);
                Assert.True(Flat(troll.transform.position, p.transform.position) <= 3.5f);
            }
            finally
            {
                ZoneSystem.instance.m_waterLevel = -100f;
                ai.SetFollowTarget(null);
                World.TakeOff(slippers);
                World.Remove(troll);
                CombatTests.Bed(bed);
                World.Frames(1);
            }
        }

        [Fact]
        public void ASlipperWearerWithABedGetsABoostedTrollInTheRingAroundTheBed()
        {
            Player p = World.Start();
            // The bed sits 300 units behind the player, so the spawn point is far from him.
            var bed = CombatTests.Bed(p.transform.position + new Vector3(0f, 0f, -300f));
            var slippers = World.Wear("STT_TrollSlippers");
            TrollRegistry.ForgetMissingForTests();
            // This snapshot lets the loop below tell the newly spawned troll apart by its absence
            // from the list.
            var before = Character.GetAllCharacters().ToList();
            Character spawned = null;
            float boost = ModSettings.SpawnBoostSeconds.Value;
            ModSettings.SpawnBoostSeconds.Value = 1f; // an earlier boosted pass may have started the 120 s wait
            p.SetGodMode(true);
            try
            {
                for (int i = 0; i < 500 && spawned == null; i++)
                {
                    World.Frames(1);
                    spawned = Character.GetAllCharacters().FirstOrDefault(c => !before.Contains(c) && TrollTaming.IsTroll(c));
                }
                Assert.NotNull(spawned);
                World.Frames(1);
                // The horizontal distance from the custom spawn point must lie between
                // SpawnBedMinRadius and SpawnBedRadius, both included.
                Assert.InRange(Flat(spawned.transform.position, Game.instance.GetPlayerProfile().GetCustomSpawnPoint()),
                    ModSettings.SpawnBedMinRadius.Value, ModSettings.SpawnBedRadius.Value);
                // The boost records its set under SetKey on the troll's ZDO; either value passes,
                // and a weapon must then be equipped.
                Assert.Contains(TrollTaming.Zdo(spawned).GetString(TrollSpawnBoost.SetKey, ""), new[] { "Log", "Unarmed" });
                Assert.NotNull(((Humanoid)spawned).GetCurrentWeapon());
            }
            finally
            {
                ModSettings.SpawnBoostSeconds.Value = boost;
                p.SetGodMode(false);
                World.TakeOff(slippers);
                World.Remove(spawned);
                CombatTests.Bed(bed);
                World.Frames(1);
            }
        }

        [Fact]
        public void AnOwnTrollFarmingOutOfThePlayersAreaStaysLoadedAndKeepsFarming()
        {
            Character troll = BackpackHomeTests.Worker(true, out var worn);
            ZDO zdo = TrollTaming.Zdo(troll);
            // The beech stands 25 east and 8 north of the troll, about 26.2 away on the ground.
            GameObject tree = Object.Instantiate(ZNetScene.instance.GetPrefab("Beech1"), troll.transform.position + new Vector3(25f, 0f, 8f), Quaternion.identity);
            try
            {
                Assert.True(TrollOrderService.Send(new FarmFocusCommand(troll, "Wood")));
                World.Start().transform.position = troll.transform.position + new Vector3(150f, 0f, 0f); // the troll at the edge of the player's area
                World.Frames(150);
                World.Start().transform.position += new Vector3(150f, 0f, 0f); // and then outside it
                Vector3 spot = tree.transform.position;
                // Stays true while any beech or beech_log ZDO lies within 10 of the tree's spot,
                // so the test passes only once the tree is felled and its log broken.
                bool Left() => new[] { "Beech1", "beech_log" }.Any(prefab =>
                {
                    var zdos = new System.Collections.Generic.List<ZDO>();
                    int index = 0;
                    ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, zdos, ref index);
                    return zdos.Any(z => Flat(z.GetPosition(), spot) < 10f);
                });
                for (int i = 0; i < 1500 && Left(); i++) World.Frames(1);
                Assert.False(Left(), "the troll did not fell the tree and break its log");
                Assert.Contains(zdo.m_uid, TrollZones.TrackedTrolls);
                // The scene instance for the troll's ZDO must be the same Character object, which
                // shows the troll was never unloaded and recreated.
                Assert.Same(troll, ZNetScene.instance.FindInstance(zdo).GetComponent<Character>());
            }
            finally { BackpackHomeTests.Done(troll, worn, tree?.transform); }
        }
    }
}
