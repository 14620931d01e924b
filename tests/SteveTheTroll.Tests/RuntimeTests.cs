/*
 * Drives the mod's self-test command, its periodic runtime health check, its message painting and
 * its feature switches inside the test world, and checks the pure rules behind the health warnings
 * directly. Logged records the mod's log lines for one action by swapping ModLog's sink and debug
 * flag, and several tests read what the mod said through it. The switch tests flip config values
 * and expect features, hub tabs and map pins to follow. They restore those values in finally
 * blocks so that later tests see the mod fully on. One test loads a second copy of the plug-in in
 * its own load context so it boots from its own config file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using BepInEx.Logging;
using KydlCore.Common;
using KydlCore.Features.Hub.Contracts;
using SteveTheTroll.Bootstrap;
using SteveTheTroll.Configuration;
using SteveTheTroll.Features.Trolls.Infrastructure;
using SteveTheTroll.Features.Trolls.Taming.Domain;
using SteveTheTroll.Presentation.Notifications;
using SteveTheTroll.Testing;
using SteveTheTroll.Testing.Commands;
using UnityEngine;
using Xunit;

namespace SteveTheTroll.Tests
{
    // J21 self-test, J23 runtime health, J24 messages and J2 switches, and the rules they rest on.
    public class RuntimeTests
    {
        // The lines the mod logs (debug lines too) while the action runs.
        internal static List<string> Logged(Action action)
        {
            // Each entry is the level and the text joined by ": ", so callers match on prefixes
            // such as "Warning: ".
            var said = new List<string>();
            // The previous sink and debug flag are kept so they can be put back, and the new sink
            // still forwards every line to the old one.
            Action<LogLevel, string> sink = ModLog.Sink;
            bool debug = ModLog.DebugOn;
            ModLog.Sink = (level, text) => { said.Add(level + ": " + text); sink?.Invoke(level, text); };
            // Debug is forced on so that debug-level lines reach the sink as well.
            ModLog.DebugOn = true;
            // The finally block restores both values even when the action throws, so a failed
            // assertion cannot leave the capture in place for other tests.
            try { action(); }
            finally { ModLog.Sink = sink; ModLog.DebugOn = debug; }
            return said;
        }

        [Fact]
        public void SelfTestAnswersOneLinePerCheckAndASummary()
        {
            World.Start();
            // The expected count is taken from InGameTests by reflection, so a new Startup_ or
            // World_ check changes it without any edit here.
            int checks = typeof(InGameTests).GetMethods(BindingFlags.Static | BindingFlags.NonPublic)
                .Count(m => m.Name.StartsWith("Startup_") || m.Name.StartsWith("World_"));
            string[] lines = TestLab.Call("stt.selftest").Split('\n');
            // One line per check plus one summary line, which is why the count is checks + 1.
            Assert.Equal(checks + 1, lines.Length);
            // Only the check lines are split; the text after the first ": " must be exactly one of
            // the three verdicts.
            Assert.All(lines.Take(checks), l => Assert.Contains(l.Split(": ")[1], new[] { "PASS", "FAIL", "SKIP" }));
            // The config check is expected to come first.
            Assert.StartsWith("Startup_ConfigBound: PASS", lines[0]);
            // On the stand-in only the checks of the art fail (the placeholders are blank); the health check fails
            // while a problem is open in the world.
            var failed = lines.Where(l => l.Contains(": FAIL")).Select(l => l.Split(':')[0]).Where(n => n != "World_RuntimeHealth");
            // Assert.Subset takes the allowed set first, so any other failing check fails the
            // test, while these two may also pass.
            Assert.Subset(new HashSet<string> { "World_SlipperSkinAsset", "World_CostumeItems" }, failed.ToHashSet());
        }

        [Fact]
        public void HealthTickWarnsOfAnAssignmentToAMissingHub()
        {
            Character troll = World.TamedTroll(5f, 0f);
            try
            {
                // Hub 9 is written straight into the troll's ZDO without any hub being made, which
                // gives an assignment to a hub that does not exist.
                troll.GetComponent<ZNetView>().GetZDO().Set("stt_hub_assign", 9);
                // Enough frames for at least one health pass, which the Checked assertion below
                // confirms; the capture is needed because the warning goes to the log.
                var said = Logged(() => World.Frames(520));
                Assert.Contains(said, w => w.StartsWith("Warning: RuntimeHealth: ") && w.EndsWith(" - assigned to hub 9 which does not exist"));
                Assert.Contains("assigned to hub 9 which does not exist", RuntimeHealth.LastText);
                // The warning must appear both in the log and in LastText, which keeps the text of
                // the latest pass.
                Assert.True(RuntimeHealth.Checked >= 1);
            }
            finally { World.Remove(troll); World.Frames(1); RuntimeHealth.RunNow(); }
        }

        /// <summary>
        /// Stuck needs a full pack, no unloading, no fight and strictly more than 90 s: 91 s is
        /// stuck, 90 s is not, and unloading or fighting clears even 300 s.
        /// </summary>
        [Theory]
        [InlineData(true, false, false, 91f, true)]
        [InlineData(true, false, false, 90f, false)]
        [InlineData(true, true, false, 300f, false)]
        [InlineData(true, false, true, 300f, false)]
        [InlineData(false, false, false, 300f, false)]
        public void FullPackIsStuckAfter90sUnlessUnloadingOrFighting(bool full, bool unloading, bool fighting, float seconds, bool stuck)
            => Assert.Equal(stuck, HealthRules.FullNotUnloading(full, unloading, fighting, seconds));

        /// <summary>
        /// With a leash of 950 m the troll is beyond it only past 980 m, strictly, so 980 m is not
        /// beyond. Following, having no hub or not farming each clear the warning even at 2000 m.
        /// </summary>
        [Theory]
        [InlineData(true, false, true, 981f, true)]
        [InlineData(true, false, true, 980f, false)]
        [InlineData(true, true, true, 2000f, false)]
        [InlineData(false, false, true, 2000f, false)]
        [InlineData(true, false, false, 2000f, false)]
        public void FarmingTrollIsPastTheLeashOnly30mBeyondIt(bool farming, bool following, bool hasHub, float metres, bool beyond)
            => Assert.Equal(beyond, HealthRules.FarmingBeyondLeash(farming, following, hasHub, metres, 950f));

        [Fact]
        public void StaleAssignmentAndStuckDepotRules()
        {
            // An assignment is stale when it names a hub id that is not found; 0 means no
            // assignment and is never stale.
            Assert.True(HealthRules.StaleAssignment(3, false));
            Assert.False(HealthRules.StaleAssignment(3, true));
            Assert.False(HealthRules.StaleAssignment(0, false));
            // The depot threshold is strict: 120.5 s is stuck and 120 s is not.
            Assert.True(HealthRules.DepotStuck(120.5f));
            Assert.False(HealthRules.DepotStuck(120f));
        }

        /// <summary>
        /// The height is ignored. (3, 100, 4) lies 5 m away on the ground plane and counts at
        /// radius 5 because the edge is inclusive, while (3, 0, 4.01) is just over 5 m and falls
        /// outside.
        /// </summary>
        [Theory]
        [InlineData(3f, 100f, 4f, 5f, true)]
        [InlineData(3f, 0f, 4.01f, 5f, false)]
        public void ClearReachIsFlatAndInclusive(float x, float y, float z, float radius, bool inside)
            => Assert.Equal(inside, ClearCommand.Within(Vector3.zero, new Vector3(x, y, z), radius));

        [Fact]
        public void NotifyShowsPaintedMessagesInTheLeftStack()
        {
            World.Start();
            // Show returns true when it displayed the message, and the Farm kind wraps the text in
            // its own colour tag.
            Assert.True(Notify.Show("Spencer found wood", Notify.Kind.Farm));
            Assert.Equal("<color=#C9A227>Spencer found wood</color>", MessageHud.instance.m_messageText.text);
        }

        [Fact]
        public void TrollCommandRepliesGoLeftAndGreenAndOtherMessagesStay()
        {
            Player me = World.Start();
            Character troll = null;
            // Taming is captured because the game's own tame message is dropped with a log line
            // instead of being shown.
            var said = Logged(() => troll = World.TamedTroll(4f, 0f));
            try
            {
                Assert.Contains(said, l => l.Contains("TrollMessages: game message '") && l.EndsWith("$hud_tamedone' dropped (ours is shown)"));
                // Only the mod's version may reach the HUD; the game's raw key must not be in the
                // shown list.
                Assert.DoesNotContain(MessageHud.instance.m_shown, m => m.Contains("hud_tamedone"));
                // Interacting toggles follow or stay, and the reply must be painted green with the
                // game's follow or stay key.
                troll.GetComponent<Tameable>().Interact(me, false, false);
                Assert.Matches("^<color=#9BE07A>.+ \\$hud_tame(follow|stay)</color>$", MessageHud.instance.m_messageText.text);
                // A centre message that is not about a troll must pass through unpainted.
                me.Message(MessageHud.MessageType.Center, "plain");
                Assert.Equal("plain", MessageHud.instance.m_messageCenterText.text);
            }
            finally { World.Remove(troll); }
        }

        /// <summary>
        /// The order of these ids fixes the order of the comma-joined strings that Running returns.
        /// </summary>
        static readonly string[] Ids = { "slippers", "costume", "trolls", "hubs", "riding" };
        /// <summary>
        /// Tab ids in hub order; mytrolls, work, trolls and trollhub belong to the troll side and
        /// go away with the trolls switch.
        /// </summary>
        static readonly string[] TabIds = { "slippers", "costume", "mytrolls", "work", "trolls", "trollhub" };
        /// <summary>
        /// Joins the ids of the features the installer reports as running, keeping the order of
        /// Ids.
        /// </summary>
        static string Running() => string.Join(",", Ids.Where(ModInstaller.Current.Features.IsRunning));
        /// <summary>
        /// Joins the tab ids the hub currently holds for this mod, keeping the order of TabIds.
        /// </summary>
        static string Tabs() => string.Join(",", TabIds.Where(t => KyHub.HasTab(ModInfo.Guid, t)));

        [Fact]
        public void TrollSwitchStopsAndStartsItsFeatureTabsAndPinsAtOnce()
        {
            Character troll = World.TamedTroll(5f, 0f);
            string name = troll.GetComponent<Tameable>().GetText();
            try
            {
                World.Frames(250); // the pins follow the own-troll list, which is refreshed every 2 s
                // The tabs string from before the switch is kept and later compared against the
                // state after switching back.
                string tabs = Tabs();
                Assert.Contains("mytrolls,work,trolls", tabs);
                Assert.Contains(RegistryTests.Pins(), pin => pin.m_name == name);
                // Setting the config value acts at once: the asserts that follow run without any
                // frame in between.
                ModSettings.TrollsEnable.Value = false;
                Assert.False(TrollsFeature.Running);
                // Switching trolls off stops hubs and riding too, so only slippers and costume
                // keep running.
                Assert.Equal("slippers,costume", Running());
                // The expected string is built from the earlier one by cutting out the troll tabs
                // and trollhub and trimming leftover commas.
                Assert.Equal(tabs.Replace("mytrolls,work,trolls", "").Replace(",trollhub", "").Trim(','), Tabs());
                // The pins take a few frames longer than the tabs, so frames run before they are
                // checked.
                World.Frames(110);
                Assert.DoesNotContain(RegistryTests.Pins(), pin => pin.m_name == name);
                ModSettings.TrollsEnable.Value = true;
                Assert.Equal("slippers,costume,trolls,hubs,riding", Running());
                Assert.Equal(tabs, Tabs());
                World.Frames(110);
                Assert.Contains(RegistryTests.Pins(), pin => pin.m_name == name);
            }
            finally { ModSettings.TrollsEnable.Value = true; World.Remove(troll); }
        }

        // A start of its own (its own loader, game and mod, loaded anew), as the loader makes it from a config file.
        sealed class SecondStart : AssemblyLoadContext
        {
            /// <summary>
            /// Each assembly is looked up by simple name next to the test binaries and loaded anew
            /// in this context. 0Harmony and anything not found return null, which makes the
            /// runtime fall back to the default context, so Harmony is shared with the test
            /// process.
            /// </summary>
            protected override Assembly Load(AssemblyName name)
            {
                string path = Path.Combine(AppContext.BaseDirectory, name.Name + ".dll");
                return File.Exists(path) && name.Name != "0Harmony" ? LoadFromAssemblyPath(path) : null;
            }
        }

        [Fact]
        public void EnableModOffAtStartStartsEveryPartWhenSwitchedOnAndTheDebugLogShowsTheBoundConfig()
        {
            var start = new SecondStart();
            // Resolves a type by name inside the second context; types from there differ from the
            // test's own, so all further access goes through reflection.
            Type T(string assembly, string type) => start.LoadFromAssemblyName(new AssemblyName(assembly)).GetType(type, true);
            // The config folder is named after the process id, so parallel runs do not share a
            // file.
            string config = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "stt-second-start-" + Environment.ProcessId)).FullName;
            // The mod starts with Enable Mod off and the debug log on, which is why the bound
            // config appears in the captured output.
            File.WriteAllText(Path.Combine(config, ModInfo.Guid + ".cfg"), "[General]\nEnable Mod = false\n[DebugLog]\nEnable = true\n");
            // The config path is set on the second context's copy of Paths before the plug-in is
            // added, so its start reads this folder.
            T("BepInEx", "BepInEx.Paths").GetProperty("ConfigPath").SetValue(null, config);
            var log = new StringWriter();
            var console = System.Console.Out;
            var error = System.Console.Error;
            // Console output and errors are captured because the debug log of the second copy is
            // read from them.
            System.Console.SetOut(log); System.Console.SetError(log);
            try
            {
                object manager = Activator.CreateInstance(T("UnityEngine", "UnityEngine.GameObject"), "BepInEx_Manager");
                // Adding the Plugin component to a new manager object is the step that starts the
                // plug-in, in the second context.
                manager.GetType().GetMethod("AddComponent", new[] { typeof(Type) }).Invoke(manager, new object[] { T("SteveTheTroll", typeof(Plugin).FullName) });
                T("assembly_valheim", "GameStandIn").GetMethod("Boot").Invoke(null, null);
                object enableMod = T("SteveTheTroll", typeof(ModSettings).FullName).GetField("EnableMod").GetValue(null);
                // Turning Enable Mod on after boot must start every feature that was held back at
                // start.
                enableMod.GetType().GetProperty("Value").SetValue(enableMod, true);
            }
            finally { System.Console.SetOut(console); System.Console.SetError(error); }
            // Current and Features are non-public, hence the explicit binding flags.
            object installer = T("SteveTheTroll", typeof(ModInstaller).FullName).GetProperty("Current", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            object features = installer.GetType().GetProperty("Features", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(installer);
            foreach (string id in Ids)
                Assert.True((bool)features.GetType().GetMethod("IsRunning").Invoke(features, new object[] { id }), id);
            // The bound-config line must show the value read at start, False, even though it is
            // true by now.
            Assert.Contains("Config: bound (Enable Mod False", log.ToString());
            Assert.DoesNotContain("did not start", log.ToString());
        }

        [Fact]
        public void EnableModOffMakesTheModInert()
        {
            var slippers = World.Wear("STT_TrollSlippers");
            string tabs = Tabs();
            try
            {
                // The player wears only the slippers here, so their 5 armour is the whole body
                // armour.
                Assert.Equal(5f, World.Start().GetBodyArmor());
                ModSettings.EnableMod.Value = false;
                // With the mod off no feature runs and no tab is left, so both joined strings are
                // empty.
                Assert.Equal("", Running() + Tabs());
                Assert.Equal(0f, World.Start().GetBodyArmor());
            }
            finally { ModSettings.EnableMod.Value = true; World.TakeOff(slippers); }
            // Switching back on restores every feature and the exact tab list from before.
            Assert.Equal("slippers,costume,trolls,hubs,riding", Running());
            Assert.Equal(tabs, Tabs());
        }
    }
}
