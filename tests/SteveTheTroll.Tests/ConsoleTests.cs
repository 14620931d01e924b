/*
 * Console commands and the test-lab hooks are run the way a player would type them, and the tests
 * check both what they print and what they do to the world. Run executes one console line, with
 * cheats optionally enabled. It returns only the lines that line added, and always switches cheats
 * off again. Each test builds its own trolls, depots, chests or bare world records near the
 * player, asserts on the command's text, lets a frame pass so destroys land, and removes what it
 * created. Cheat commands are checked both refusing without devcommands and acting with it.
 */
using System.IO;
using System.Linq;
using KydlCore.Common;
using SteveTheTroll.Features.Trolls.Backpack.Infrastructure;
using SteveTheTroll.Features.Trolls.Registry.Infrastructure;
using SteveTheTroll.Testing.Commands;
using UnityEngine;
using Xunit;

namespace SteveTheTroll.Tests
{
    // J20 console commands and J22 test hooks, typed as the game console and the test lab get them.
    public class ConsoleTests
    {
        // Runs a console line and returns what the command printed.
        static string Run(string line, bool cheat = false)
        {
            World.Start();
            // Counting the console lines before the command lets the result hold only that
            // command's output.
            var lines = global::Console.instance.m_lines;
            int before = lines.Count;
            // The cheat flag is global, so the finally block resets it even when the command fails
            // the assertion.
            Terminal.m_cheat = cheat;
            try { Assert.True(global::Console.instance.TryRunCommand(line)); }
            finally { Terminal.m_cheat = false; }
            return string.Join("\n", lines.Skip(before));
        }

        static Vector3 Near(float dx, float dz) => World.Start().transform.position + new Vector3(dx, 0f, dz);

        static GameObject Place(string prefab, float dx, float dz)
        {
            Vector3 at = Near(dx, dz);
            return Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);
        }

        [Fact]
        public void ComingShowsTheNoticeWithTheTypedName()
        {
            // Everything after the command name, including the space in Big Bob, is taken as the
            // troll's name.
            Assert.Equal("stt_coming: shown", Run("stt_coming Big Bob"));
            Assert.Contains("Big Bob is coming!", MessageHud.instance.m_messageCenterText.text);
        }

        [Theory]
        [InlineData("stt_levelground")]
        [InlineData("stt_clear 50")]
        [InlineData("stt_cleardepots 50")]
        public void CheatCommandsRefuseWithoutDevcommands(string line)
        {
            Character troll = World.SpawnTroll(10f, 0f);
            GameObject depot = Place("STT_TrollDepot", 5f, 5f);
            try
            {
                // The refusal text is the command name followed by the needs-devcommands message.
                Assert.Equal(line.Split(' ')[0] + ": needs devcommands", Run(line));
                World.Frames(1);
                // After a frame both objects still exist, which proves the refused command removed
                // nothing.
                Assert.True(troll != null && depot != null);
            }
            finally { World.Remove(troll); World.Remove(depot.transform); }
        }

        [Fact]
        public void ClearRemovesLoadedAndUnloadedCreaturesWithinTheRadius()
        {
            // One loaded troll is nearby. Troll records exist only as world data at 250 m and 350
            // m, and a non-creature record sits at 250 m.
            Character near = World.SpawnTroll(20f, 0f);
            ZDO farIn = ZDOMan.instance.CreateNewZDO(Near(250f, 0f), "Troll".GetStableHashCode());
            ZDO farOut = ZDOMan.instance.CreateNewZDO(Near(350f, 0f), "Troll".GetStableHashCode());
            ZDO wood = ZDOMan.instance.CreateNewZDO(Near(250f, 0f), "Wood".GetStableHashCode());
            try
            {
                // A radius of 300 reaches the unloaded troll at 250 but not the one at 350. The
                // Wood record must survive because it is no creature.
                Assert.Contains("removed in unloaded areas (radius 300 m", Run("stt_clear 300", cheat: true));
                World.Frames(1);
                Assert.True(near == null);
                Assert.Null(ZDOMan.instance.GetZDO(farIn.m_uid));
                Assert.NotNull(ZDOMan.instance.GetZDO(farOut.m_uid));
                Assert.NotNull(ZDOMan.instance.GetZDO(wood.m_uid));
            }
            finally { World.Remove(near); ZDOMan.instance.DestroyZDO(farOut); ZDOMan.instance.DestroyZDO(wood); }
        }

        [Fact]
        public void ClearWithDropsKillsTheLoadedOnes()
        {
            Character troll = World.SpawnTroll(8f, 0f);
            try
            {
                // The drops form kills the loaded troll instead of removing it, so it may linger
                // as a dead body. The assertion therefore accepts either a null or a dead troll.
                Assert.StartsWith("stt_clear: 1 killed, 0 removed nearby", Run("stt_clear drops 15", cheat: true));
                Assert.True(troll == null || troll.IsDead());
            }
            finally { World.Remove(troll); }
        }

        [Fact]
        public void ClearDepotsRemovesFramesAndDepotChestsOnly()
        {
            GameObject frame = Place("STT_TrollDepot", 6f, 0f);
            GameObject chest = Place("piece_chest", 8f, 0f);
            GameObject plain = Place("piece_chest", 9f, 0f);
            // Only a chest whose record carries the depot flag counts as a depot chest. The plain
            // chest beside it must be left.
            chest.GetComponent<ZNetView>().GetZDO().Set("stt_depot", true);
            try
            {
                // Both removed objects are loaded and within 20 m, so the far-away count is 0.
                Assert.Contains("removed 1 depot frame(s) and 1 depot chest(s) (2 loaded, 0 far away) within 20 m", Run("stt_cleardepots 20", cheat: true));
                World.Frames(1);
                Assert.True(frame == null && chest == null && plain != null);
            }
            finally { World.Remove(frame?.transform); World.Remove(chest?.transform); World.Remove(plain.transform); }
        }

        [Fact]
        public void LevelGroundLevelsAtTheNearestDepotElseWhereThePlayerStands()
        {
            // With no depot near, the ground is levelled at the player's spot. The pattern accepts
            // −0 and either decimal separator.
            Assert.Matches("^stt_levelground: levelled 14 x 14 m where you stand at height -?0[.,]0$", Run("stt_levelground", cheat: true));
            GameObject depot = Place("STT_TrollDepot", 6f, 8f);
            // A depot at 6, 8 is exactly 10 m away (a 6-8-10 triangle), and levelling now centres
            // on it.
            try { Assert.Matches("^stt_levelground: levelled 14 x 14 m at the troll depot 10 m away at height -?0[.,]0$", Run("stt_levelground", cheat: true)); }
            finally { World.Remove(depot.transform); }
        }

        [Fact]
        public void FillBackpackFillsTheNearestOwnTrollAndSendsItFarming()
        {
            Character troll = World.TamedTroll(6f, 0f);
            try
            {
                string said = Run("stt_fillbackpack Stone");
                ZDO zdo = troll.GetComponent<ZNetView>().GetZDO();
                // Counts Stone items across backpack pages 0 to 3 in the troll's stored record, so
                // the printed stack count can be checked against it.
                int stacks = Enumerable.Range(0, 4).Sum(i => BackpackStore.Read(zdo, i).GetAllItems().Count(it => it.m_dropPrefab.name == "Stone"));
                Assert.Equal("stt_fillbackpack: " + stacks + " stack(s) of Stone added; the troll heads home", said);
                Assert.True(stacks > 0);
                Assert.True(BackpackStore.IsFull(zdo));
            }
            finally { World.Remove(troll); }
        }

        [Fact]
        public void DumpBuildWritesThePiecesAroundTheAnchor()
        {
            // Sets the anchor at the player's position. The dump that follows measures positions
            // from it.
            Run("stt_dumpbuild anchor");
            GameObject chest = Place("piece_chest", 3f, 4f);
            try
            {
                // The chest at 3, 4 is 5 m from the anchor, inside the radius of 10.
                Assert.Contains("1 object(s) (1 pieces, 0 dropped items) -> ", Run("stt_dumpbuild 10"));
                string[] file = File.ReadAllLines(ModCache.File("SteveTheTroll", "build_dump.txt"));
                // The file has five lines, and the chest is the fifth. Its position is written
                // relative to the anchor as 3 0 4.
                Assert.Equal(5, file.Length);
                Assert.Matches("^piece_chest \\| 3 0 4 \\| -?0 -?0 -?0 \\| 1 1 1 \\| world ", file[4]);
                // A radius of 2 leaves out the chest 5 m away.
                Assert.StartsWith("stt_dumpbuild: nothing within 2 m", Run("stt_dumpbuild 2"));
            }
            finally { Run("stt_dumpbuild clear"); World.Remove(chest.transform); }
        }

        [Fact]
        public void HookSequenceTamesATrollEndToEnd()
        {
            Player me = World.Start();
            Vector3 from = me.transform.position;
            // The slippers are only put in the inventory here. The stt.slippers hook is what puts
            // them on.
            var slippers = me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("STT_TrollSlippers"), 1);
            try
            {
                Assert.StartsWith("arena at ", TestLab.Call("stt.arena"));
                Assert.Equal("true", TestLab.Call("stt.godMode on"));
                TestLab.Call("stt.reset");
                // Taking a snapshot of all characters before spawning lets the new troll be found
                // as the single one added.
                var before = Character.GetAllCharacters().ToList();
                string troll = TestLab.Call("stt.spawnWildTroll 10 0");
                Character tamed = Character.GetAllCharacters().Except(before).Single();
                Assert.Equal("true", TestLab.Call("stt.slippers on"));
                Assert.Equal("0.5", TestLab.Call("stt.tameSoon " + troll));
                World.Frames(300);
                Assert.Equal("true", TestLab.Call("stt.isTamed " + troll));
                // Waits up to 1000 frames until the troll reports contact with the player.
                for (int i = 0; i < 1000 && TestLab.Call("stt.trollContacts") == "0"; i++) World.Frames(1); // its arrival walk ends at the player
                Assert.Equal("1", TestLab.Call("stt.trollContacts"));
                // Following the troll returns its registry id, which must match the spawned
                // character's.
                Assert.Equal(TrollRegistry.IdOf(tamed), TestLab.Call("stt.followTroll " + troll));
                Assert.Contains("trolls 1", TestLab.Call("stt.reset"));
                World.Frames(1);
                // After the reset, which reports one troll handled, the troll no longer reads as
                // tamed.
                Assert.Equal("false", TestLab.Call("stt.isTamed " + troll));
            }
            finally { World.TakeOff(slippers); TestLab.Call("stt.godMode off"); me.transform.position = from; }
        }
    }
}
