/*
 * Exercises the troll hub piece and the hub menu pages through the running game: wearing the
 * costume set, placing pieces with Player.PlacePiece, using the sign and pressing menu cells.
 * Every test opens an Undo first, which snapshots the gate keys, the mod's tabs and the existing
 * hub and level ZDOs. On dispose it closes the menu, moves the player back to the origin, removes
 * whatever was created and restores keys and tabs, so the tests share one world in any order.
 * Helpers find a newly placed hub by diffing TrollHubPiece instances and reach controls by walking
 * page tables and visual trees.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using KydlCore.Common;
using KydlCore.Features.Hub.Contracts;
using SteveTheTroll.Configuration;
using SteveTheTroll.Features.Hubs.Infrastructure;
using SteveTheTroll.Presentation.Hub.Pages;
using SteveTheTroll.Ui;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;
using Object = UnityEngine.Object;

namespace SteveTheTroll.Tests
{
    // J18 (troll hub) and J19 (hub menu pages) through the game path.
    public class HubTests
    {
        /// <summary>
        /// These tabs appear only once their gate key is set, and Undo removes any that were not
        /// there at the snapshot.
        /// </summary>
        static readonly string[] GatedTabs = { "costume", "mytrolls", "work", "trolls", "trollhub" };
        static readonly string[] Gates = { "stt_hub_unlocked", "stevethetroll_first_tame", "stt_hub_built" };

        // Keeps what a test changes in the shared world and puts it back: gate keys, gated tabs, placed hubs and their level ops.
        sealed class Undo : IDisposable
        {
            /// <summary>
            /// Field initializers run before the constructor body, so _p is ready when the
            /// constructor reads the gate keys.
            /// </summary>
            readonly Player _p = World.Start();
            readonly Dictionary<string, string> _keys;
            readonly List<string> _tabs = KyHub.Tabs(ModInfo.Guid).Select(t => t.Id).ToList();
            readonly List<ZDO> _zdos = Made();

            /// <summary>
            /// Only keys present at the snapshot are remembered; Dispose deletes any other gate
            /// key.
            /// </summary>
            internal Undo() { _keys = Gates.Where(_p.m_customData.ContainsKey).ToDictionary(k => k, k => _p.m_customData[k]); }

            /// <summary>
            /// Gathers every hub and level ZDO into one list, with a separate ref index for each
            /// prefab's iterative lookup.
            /// </summary>
            static List<ZDO> Made()
            {
                var all = new List<ZDO>();
                int a = 0, b = 0;
                ZDOMan.instance.GetAllZDOsWithPrefabIterative("STT_TrollHub", all, ref a);
                ZDOMan.instance.GetAllZDOsWithPrefabIterative("STT_HubLevel", all, ref b);
                return all;
            }

            public void Dispose()
            {
                KyHub.Close();
                _p.transform.position = Vector3.zero;
                // Anything new since the snapshot is removed through its view when it is loaded;
                // otherwise its ZDO is destroyed directly.
                foreach (ZDO z in Made().Except(_zdos))
                    if (ZNetScene.instance.FindInstance(z) is ZNetView v) World.Remove(v); else ZDOMan.instance.DestroyZDO(z);
                foreach (string k in Gates) if (_keys.TryGetValue(k, out string v)) _p.m_customData[k] = v; else _p.m_customData.Remove(k);
                foreach (string id in GatedTabs) if (!_tabs.Contains(id)) KyHub.RemoveTab(ModInfo.Guid, id);
                // When the trollhub tab is gone, the cached HubTab.Tab is cleared as well.
                if (!KyHub.HasTab(ModInfo.Guid, "trollhub")) HubTab.Tab = null;
                HubRegistry.All(true);
            }
        }

        static Piece HubPiece => ZNetScene.instance.GetPrefab("STT_TrollHub").GetComponent<Piece>();

        static TrollHubPiece[] Hubs() => Object.FindObjectsByType<TrollHubPiece>(FindObjectsSortMode.None);

        // Places the hub piece through Player.PlacePiece; the placed hub, or null when refused.
        static TrollHubPiece Place(Vector3 at)
        {
            // Diffing the hubs before and after finds the new one. The assert ties PlacePiece's
            // return value to whether a hub actually appeared.
            var before = Hubs();
            bool placed = World.Start().PlacePiece(HubPiece, at, Quaternion.identity);
            World.Frames(5);
            TrollHubPiece hub = Hubs().Except(before).SingleOrDefault();
            Assert.Equal(placed, hub != null);
            return hub;
        }

        // The cell with this text in the table row of this troll.
        static KyCell Cell(KyPage page, string row, string text) =>
            page.Sections.SelectMany(s => s.Lines).Where(l => l.Kind == "table").SelectMany(l => l.Rows)
                .First(r => r[0].Text == row).First(c => c.Text == text);

        static ZDO Zdo(Component c) => c.GetComponent<ZNetView>().GetZDO();

        /// <summary>
        /// Puts on the four costume pieces and returns them so the finally block can take them off.
        /// </summary>
        static List<ItemDrop.ItemData> WearSet() =>
            new[] { "STT_CostumeHelmet", "STT_CostumeChest", "STT_CostumeLegs", "STT_TrollSlippers" }.Select(World.Wear).ToList();

        /// <summary>
        /// Depth-first walk that yields the element and then every descendant.
        /// </summary>
        static IEnumerable<VisualElement> Tree(VisualElement e)
        {
            yield return e;
            for (int i = 0; i < e.childCount; i++) foreach (VisualElement c in Tree(e[i])) yield return c;
        }

        /// <summary>
        /// The last message shown, or null when there is none.
        /// </summary>
        static string LastMessage() => MessageHud.instance.m_shown.LastOrDefault();

        [Fact]
        public void WithTheSetActiveTheHubUnlocksIsPlacedNumberedNamedAndLevelledAndASecondOneNearbyIsRefused()
        {
            Player p = World.Start();
            var worn = new List<ItemDrop.ItemData>();
            using var u = new Undo();
            try
            {
                // Removing the key first means the test shows that wearing the set is what unlocks
                // the hub.
                p.m_customData.Remove("stt_hub_unlocked");
                worn = WearSet();
                // The 110 frames give the periodic check time to see the worn set.
                World.Frames(110);
                Assert.True(HubPlacement.Unlocked(p));
                Assert.True(p.HaveRequirements(HubPiece, Player.RequirementMode.IsKnown));

                // The first hub gets number 1, its default name, the player as owner, and a
                // TerrainOp at its position.
                TrollHubPiece hub = Place(new Vector3(0f, 0f, 40f));
                ZDO z = Zdo(hub);
                Assert.Equal(1, z.GetInt(HubRegistry.NumberKey));
                Assert.Equal("Troll Hub 1", z.GetString(HubRegistry.NameKey));
                Assert.Equal(p.GetPlayerID(), z.GetLong(HubRegistry.OwnerKey));
                Assert.Contains(Object.FindObjectsByType<TerrainOp>(FindObjectsSortMode.None), op => op.transform.position == hub.transform.position);
                Assert.Contains(MessageHud.instance.m_shown, m => m.Contains("Troll Hub 1"));

                // The second hub is 460 m from the first by centres, which is 429 m edge to edge
                // after two 15.5 m radii, against the 1000 m minimum.
                Assert.Null(Place(new Vector3(0f, 0f, 500f)));
                Assert.Equal(Loc.T("stevethetroll_hub_msg_tooclose", "429", "1000"), LastMessage());
                Assert.Single(HubRegistry.Own(p.GetPlayerID()));
            }
            finally { worn.ForEach(World.TakeOff); }
        }

        [Fact]
        public void ALockedHubIsHiddenFromTheBuildMenuAndRefusedWithTheCentreMessage()
        {
            Player p = World.Start();
            using var u = new Undo();
            p.m_customData.Remove("stt_hub_unlocked");
            // The piece is known, yet while locked it must still fail the IsKnown requirement that
            // keeps it off the build menu.
            p.AddKnownPiece(HubPiece);
            Assert.False(p.HaveRequirements(HubPiece, Player.RequirementMode.IsKnown));
            Assert.Null(Place(new Vector3(0f, 0f, 40f)));
            Assert.Equal(Loc.T("stevethetroll_hub_msg_locked"), LastMessage());
        }

        [Fact]
        public void TheSignShowsTheNameOffersRenameToItsOwnerOnlyAndItsWindowSavesNameStyleAndPreferredStyle()
        {
            Player p = World.Start();
            using var u = new Undo();
            // Setting the key directly unlocks the hub without the set.
            p.m_customData["stt_hub_unlocked"] = "1";
            TrollHubPiece hub = Place(new Vector3(0f, 0f, 40f));
            World.Frames(60);
            HubSign sign = hub.GetComponentInChildren<HubSign>();
            Assert.StartsWith("\"Troll Hub 1\"\n", sign.GetHoverText());
            Assert.EndsWith(Loc.T("stevethetroll_hub_hover_edit"), sign.GetHoverText());

            Assert.True(sign.Interact(p, false, false));
            // The open menu and its view are private, so reflection reads the static _open field
            // and then its _view.
            object menu = typeof(HubSignMenu).GetField("_open", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            var view = (SignMenuView)menu.GetType().GetField("_view", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(menu);
            var all = Tree(view.Window).ToList();
            // Finds a button by its localized label and calls its clicked action directly.
            Button Press(string key) { Button b = all.OfType<Button>().First(x => x.text == Loc.T(key)); b.clicked(); return b; }
            // Sets the name, switches the first toggle on (read back below as Bold), then saves it
            // as the preferred style, which writes the file under the config path.
            all.OfType<TextField>().First().value = "Bob's Den";
            all.OfType<Toggle>().First().value = true;
            Press("stevethetroll_sign_pref_save");
            string pref = Path.Combine(Paths.ConfigPath, "SteveTheTroll.HubSignStyle.txt");
            try
            {
                Assert.True(SignStyle.Parse(File.ReadAllText(pref)).Bold);
                Press("stevethetroll_sign_save");
                Assert.False(HubSignMenu.IsOpen);
                ZDO z = Zdo(hub);
                Assert.Equal("Bob's Den", z.GetString(HubRegistry.NameKey));
                Assert.True(SignStyle.Parse(z.GetString(HubRegistry.StyleKey)).Bold);
                Assert.Contains("<b>", hub.GetComponentInChildren<TMPro.TMP_Text>(true).text);

                // Handing ownership to another id removes the edit hint and makes Interact refuse.
                z.Set(HubRegistry.OwnerKey, p.GetPlayerID() + 1);
                Assert.Equal("\"Bob's Den\"", sign.GetHoverText());
                Assert.False(sign.Interact(p, false, false));
            }
            finally { File.Delete(pref); }
        }

        [Fact]
        public void ATrollGoesToItsPickedHubElseTheNearestByEdgeWhenAutoAssignIsOnElseTheBed()
        {
            Player p = World.Start();
            long me = p.GetPlayerID();
            using var u = new Undo();
            p.m_customData["stt_hub_unlocked"] = "1";
            // Hubs at z 40 and z 1100, with the troll at z 700: 660 m from the first centre and
            // 400 m from the second.
            Place(new Vector3(0f, 0f, 40f));
            p.transform.position = new Vector3(0f, 0f, 1100f);
            Place(new Vector3(0f, 0f, 1100f));
            Vector3 troll = new Vector3(0f, 0f, 700f);
            try
            {
                // 0 means no pick, so the nearest hub, number 2, is used. A pick of 1 wins, and a
                // pick of 7, which does not exist, falls back to the nearest. Another owner gets
                // null.
                Assert.Equal(2, HubRegistry.For(me, troll, 0).Number);
                Assert.Equal(1, HubRegistry.For(me, troll, 1).Number);
                Assert.Equal(2, HubRegistry.For(me, troll, 7).Number);
                Assert.Null(HubRegistry.For(me + 1, troll, 0));
                HubRegistry.Nearest(me, troll, out float edge);
                // The edge distance is the 400 m between centres less the 15.5 m radius.
                Assert.Equal(400f - 15.5f, edge, 2);
                // With auto-assign off, no pick gives no hub while a valid pick still works; the
                // finally block switches it back on.
                ModSettings.HubAutoAssign.Value = false;
                Assert.Null(HubRegistry.For(me, troll, 0));
                Assert.Equal(1, HubRegistry.For(me, troll, 1).Number);
            }
            finally { ModSettings.HubAutoAssign.Value = true; }
        }

        [Fact]
        public void WithTheSetWornOwnTrollsWorkAtHalfSpeedUntilAHubIsNear()
        {
            Player p = World.Start();
            using var u = new Undo();
            Character troll = World.TamedTroll(6f, 0f);
            var worn = new List<ItemDrop.ItemData>();
            try
            {
                World.Frames(60);
                float full = troll.m_runSpeed;
                worn = WearSet();
                World.Frames(110);
                // Wearing the set halves run speed while no hub is within 1250 m, and the timed
                // message says so.
                Assert.Equal(full * 0.5f, troll.m_runSpeed, 3);
                Assert.Contains(Loc.T("stevethetroll_hub_msg_half", "1250"), MessageHud.instance.transform.Find("STT_TimedMessage").GetComponent<TMPro.TMP_Text>().text);
                p.m_customData["stt_hub_unlocked"] = "1";
                // A hub 40 m away brings the speed back to full.
                Place(new Vector3(0f, 0f, 40f));
                World.Frames(60);
                Assert.Equal(full, troll.m_runSpeed, 3);
            }
            finally { worn.ForEach(World.TakeOff); World.Remove(troll); }
        }

        [Fact]
        public void ThePagesListATamedTrollAndFollowGoFarmKillAndTheHubAssignmentSendTheirOrders()
        {
            Player p = World.Start();
            using var u = new Undo();
            Character troll = World.TamedTroll(6f, 0f);
            try
            {
                p.m_customData["stt_hub_unlocked"] = "1";
                Place(new Vector3(0f, 0f, 40f));
                World.Frames(110);
                string name = troll.GetComponent<Tameable>().GetText();
                MonsterAI ai = troll.GetComponent<MonsterAI>();

                // The work tab, left open while the troll ends its farm work with nothing found, shows its new doing.
                KyHub.Show(ModInfo.Guid, "work");
                World.Frames(300);
                Assert.Contains(Tree(KyHub.View).OfType<Label>(), l => l.text == Loc.T("stevethetroll_status_staying"));

                // Follow in the troll's row makes the player its follow target; Go farm clears
                // that target and adds a TrollFarmer.
                Assert.True(Cell(KyHub.Show(ModInfo.Guid, "mytrolls"), name, Loc.T("stevethetroll_follow")).Press());
                Assert.Same(p.gameObject, ai.GetFollowTarget());

                Assert.True(Cell(KyHub.Show(ModInfo.Guid, "work"), name, Loc.T("stevethetroll_gofarm")).Press());
                Assert.Null(ai.GetFollowTarget());
                Assert.NotNull(troll.GetComponent<SteveTheTroll.Features.Trolls.Farming.Infrastructure.TrollFarmer>());

                KyHub.Show(ModInfo.Guid, "trollhub");
                KyTab tab = KyHub.Current;
                Assert.Contains(name, tab.Page.State);
                // Choosing 1 on the hub page stores it in the troll's assign key and shows it as
                // the choice's second text.
                Assert.True(tab.Page.Choice(name).Choose("1"));
                Assert.Equal(1, Zdo(troll).GetInt(HubRegistry.AssignKey));
                Assert.Equal("1", tab.Page.Choice(name).Texts[1]);

                KyCell kill = Cell(KyHub.Show(ModInfo.Guid, "mytrolls"), name, Loc.T("stevethetroll_kill"));
                // Pressing with false leaves the troll alive and pressing with true kills it. A
                // destroyed troll compares equal to null under Unity's ==.
                Assert.False(kill.Press(false));
                Assert.False(troll.IsDead());
                Assert.True(kill.Press(true));
                Assert.True(troll == null || troll.IsDead());
            }
            finally { World.Remove(troll); }
        }

        [Fact]
        public void TheSlippersPageViewerRendersIntoItsImageOnceLaidOutAndFreesItOnClose()
        {
            using var u = new Undo();
            KyHub.Show(ModInfo.Guid, "slippers");
            VisualElement frame = KyHub.View.Q<VisualElement>("kydl-viewport");
            Image image = frame.Q<Image>("kydl-viewport-image");
            // A 400 by 300 content rect and a GeometryChangedEvent let the viewport create its
            // RenderTexture, and closing the hub clears the image.
            frame.contentRect = new Rect(0f, 0f, 400f, 300f);
            frame.SendEvent(new GeometryChangedEvent());
            Assert.IsType<RenderTexture>(image.image);
            KyHub.Close();
            Assert.Null(image.image);
        }

        [Fact]
        public void GatedTabsAppearThroughTheTickOnlyOnceTheirGateOpens()
        {
            Player p = World.Start();
            using var u = new Undo();
            // Each step sets one gate and waits 110 frames for the tick. Unlocking adds costume,
            // the first tame adds mytrolls, work and trolls, and placing a hub sets stt_hub_built
            // and adds trollhub.
            foreach (string k in Gates) p.m_customData.Remove(k);
            foreach (string id in GatedTabs) KyHub.RemoveTab(ModInfo.Guid, id);
            bool Has(string id) => KyHub.HasTab(ModInfo.Guid, id);

            World.Frames(110);
            Assert.DoesNotContain(GatedTabs, Has);
            Assert.True(Has("slippers") && Has("settings"));

            p.m_customData["stt_hub_unlocked"] = "1";
            World.Frames(110);
            Assert.True(Has("costume"));
            Assert.False(Has("mytrolls") || Has("trollhub"));

            p.m_customData["stevethetroll_first_tame"] = "1";
            World.Frames(110);
            Assert.True(Has("mytrolls") && Has("work") && Has("trolls"));
            Assert.False(Has("trollhub"));

            Place(new Vector3(0f, 0f, 40f));
            World.Frames(110);
            Assert.True(p.m_customData.ContainsKey("stt_hub_built"));
            Assert.True(Has("trollhub"));
            // The final tab order places the gated tabs between slippers and settings, whatever
            // order their gates opened in.
            Assert.Equal(new[] { "slippers", "costume", "mytrolls", "work", "trolls", "trollhub", "settings" },
                KyHub.Tabs(ModInfo.Guid).Select(t => t.Id));
        }
    }
}
