/*
 * Checks that starting the game through the plug-in binds every config key into the mod's config
 * file and starts all five features. It also checks that the Harmony patch, the console command,
 * the slipper item and its localized name are in place, and that the troll ticks write their
 * ledger file under the config folder.
 */
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using SteveTheTroll.Bootstrap;
using SteveTheTroll.Configuration;
using Xunit;

namespace SteveTheTroll.Tests
{
    public class StartTests
    {
        [Fact]
        public void AwakeBindsTheConfigAppliesThePatchesAndStartsTheFeatures()
        {
            World.Start();
            string cfg = File.ReadAllText(Path.Combine(Paths.ConfigPath, ModInfo.Guid + ".cfg"));
            foreach (string key in new[] { "Enable Mod", "Enable Slippers", "Enable Costume", "Enable Trolls", "Enable Troll Hub", "Enable Riding", "AttackKey" })
                Assert.Contains(key + " = ", cfg);
            foreach (string id in new[] { "slippers", "costume", "trolls", "hubs", "riding" })
                Assert.True(ModInstaller.Current.Features.IsRunning(id), id);
            var info = Harmony.GetPatchInfo(AccessTools.Method(typeof(Player), "GetBodyArmor"));
            // The armour getter must carry a patch owned by the mod's Harmony id.
            Assert.Contains(ModInfo.HarmonyId, info.Owners);
            Assert.True(Terminal.commands.ContainsKey("stt_coming"));
            Assert.NotNull(ObjectDB.instance.GetItemPrefab("STT_TrollSlippers"));
            Assert.Equal("Fluffy Slippers", Localization.instance.Localize("$stevethetroll_slippers"));
            World.Frames(50); // the troll ticks run from the plug-in's Update: the ledger is written
            // The ledger may sit in any subfolder of the config path, so the search is recursive.
            Assert.NotEmpty(Directory.GetFiles(Paths.ConfigPath, "trolls.json", SearchOption.AllDirectories));
        }
    }
}
