// Starts the mod once for the whole test run, as examples/Host does: the loader creates the plug-in on a
// GameObject (its Awake runs), the game boots (its prefabs become available), and a local player stands at the origin.
using System.IO;
using BepInEx;
using SteveTheTroll.Bootstrap;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SteveTheTroll.Tests
{
    internal static class World
    {
        static Player _player;

        internal static Player Start()
        {
            if (_player != null) return _player;
            string root = Path.Combine(Path.GetTempPath(), "stt-tests-" + System.Environment.ProcessId);
            if (Directory.Exists(root)) Directory.Delete(root, true);
            Paths.ConfigPath = Directory.CreateDirectory(Path.Combine(root, "config")).FullName;
            new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            GameStandIn.Boot();
            _player = GameStandIn.SpawnLocalPlayer(Vector3.zero);
            EngineLoop.Run(5);
            return _player;
        }

        internal static void Frames(int n) => EngineLoop.Run(n);

        // Puts an item from ObjectDB into the player's inventory and equips it.
        internal static ItemDrop.ItemData Wear(string prefab)
        {
            var item = Start().GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(prefab), 1);
            _player.EquipItem(item);
            return item;
        }

        internal static void TakeOff(ItemDrop.ItemData item)
        {
            _player.UnequipItem(item);
            _player.GetInventory().RemoveItem(item);
        }

        // A wild troll from the game's prefab, dx/dz metres from the player.
        internal static Character SpawnTroll(float dx, float dz)
        {
            Vector3 pos = Start().transform.position + new Vector3(dx, 0f, dz);
            return Object.Instantiate(ZNetScene.instance.GetPrefab("Troll"), pos, Quaternion.identity).GetComponent<Character>();
        }

        // A troll tamed the mod's way: the player wears the slippers near a wild troll whose taming time is almost up.
        internal static Character TamedTroll(float dx, float dz)
        {
            // Trolls that earlier tests removed stay "living" in the own-troll list (only away); forgotten
            // here, so they never fill the global cap of 15. A second own troll needs the set effect (limit 1).
            var slippers = Wear("STT_TrollSlippers");
            SteveTheTroll.Features.Trolls.Registry.Infrastructure.TrollRegistry.ForgetMissingForTests();
            Character troll = SpawnTroll(dx, dz);
            troll.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_tameTimeLeft, 0.5f);
            _player.SetGodMode(true); // the wild troll hunts the player until it is tamed
            try { for (int i = 0; i < 400 && !troll.IsTamed(); i++) Frames(1); }
            finally { _player.SetGodMode(false); TakeOff(slippers); }
            Assert.True(troll.IsTamed(), "the troll was not tamed");
            return troll;
        }

        // Removes what a test made, the way the game removes networked objects.
        internal static void Remove(Component c)
        {
            if (c != null) ZNetScene.instance.Destroy(c.gameObject);
        }
    }
}
