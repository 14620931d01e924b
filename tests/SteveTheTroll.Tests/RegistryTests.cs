/*
 * Checks the troll registry, the ledger file, the frozen watch, hub and troll map pins and the bed
 * census, both in a running world and through the pure rule classes LedgerRules and FrozenRules.
 * The world tests spawn objects through the World helper and then advance frames until the
 * periodic refreshes have run. They then check registry rows, map pins, HUD messages and the
 * ledger file, and remove whatever they created in a finally block. The player's custom data, the
 * ledger file, the Minimap pins and the MessageHud history are shared between tests, so assertions
 * compare against counts taken just before acting. The rule tests trace each branch with fixed
 * inputs, including null, empty and boundary values.
 */
using System.Collections.Generic;
using System.IO;
using Object = UnityEngine.Object;
using System.Linq;
using SteveTheTroll.Features.Trolls.Registry.Infrastructure;
using SteveTheTroll.Ui;
using SteveTheTroll.Features.Trolls.Taming.Infrastructure;
using SteveTheTroll.Features.Hubs.Infrastructure;
using SteveTheTroll.Features.Trolls.Registry.Domain;
using UnityEngine;
using Xunit;

namespace SteveTheTroll.Tests
{
    public class RegistryTests
    {
        [Fact]
        public void ATamedTrollJoinsTheOwnListAndTheLedgerAndIsMarkedDeadWhenKilled()
        {
            Player p = World.Start();
            Character troll = World.TamedTroll(30f, 0f);
            try
            {
                // The ZDO string "stt_id" is the troll's registry id, which Peek, SetFocus and the
                // ledger are all keyed on.
                string id = troll.GetComponent<ZNetView>().GetZDO().GetString("stt_id");
                string name = troll.GetComponent<Tameable>().GetText();
                // Waits long enough for the registry refresh and the ledger write to have both run
                // before either is read.
                World.Frames(1550);
                TrollInfo t = TrollRegistry.Peek().Single(k => k.Id == id);
                Assert.Equal(name, t.Name);
                TrollRegistry.SetFocus(id, "Wood");
                Assert.Equal("Wood", troll.GetComponent<ZNetView>().GetZDO().GetString(TrollRegistry.FocusKey));
                // The player's custom data holds one pipe-separated row per troll: id, name,
                // status key, then focus, with more fields after the last pipe. The row must
                // already carry the focus set a moment earlier.
                Assert.Contains(id + "|" + name + "|stevethetroll_status_staying|Wood|", p.m_customData[TrollRegistry.DataKey]);
                string file = File.ReadAllText(TrollLedger.FilePath());
                Assert.Contains("\"id\": \"" + id + "\", \"name\": \"" + name + "\"", file);
                // The counts are taken before the kill so the assertions measure only this death,
                // since other trolls and messages may already be present.
                int living = TrollRegistry.LivingCount();
                int shown = MessageHud.instance.m_shown.Count;
                var hit = new HitData();
                // A blunt hit this large is far beyond a troll's health, so a single Damage call
                // kills it.
                hit.m_damage.m_blunt = 1e6f;
                troll.Damage(hit);
                Assert.True(troll.IsDead());
                Assert.Equal(living - 1, TrollRegistry.LivingCount());
                // The TrollInfo was fetched before the death and is checked again afterwards, so
                // the registry must update the existing object rather than swap in a new one.
                Assert.True(t.DiedTicks > 0);
                Assert.Contains(MessageHud.instance.m_shown.Skip(shown), m => m.Contains(name + " has died."));
                // A second wait lets a later ledger write record the death.
                World.Frames(1550);
                file = File.ReadAllText(TrollLedger.FilePath());
                // The regex dot does not cross a newline, so "dead": true must sit on the same
                // line as the id; the ledger keeps one troll per line.
                Assert.Matches("\"id\": \"" + id + "\".*\"dead\": true", file);
            }
            finally { World.Remove(troll); }
        }

        // A troll tamed before the list existed gets its row and keeps the name it carries.
        [Fact]
        public void AnOwnTrollNewToTheListKeepsItsName()
        {
            Player p = World.Start();
            Character troll = World.SpawnTroll(60f, 0f);
            try
            {
                // The troll is made tamed and owned by writing the flag and the owner key
                // directly, bypassing the taming flow, so the registry meets an owned troll that
                // has no row yet.
                troll.SetTamed(true);
                troll.GetComponent<ZNetView>().GetZDO().Set(TrollTaming.OwnerKey, p.GetPlayerID());
                troll.GetComponent<Tameable>().SetText("Bob");
                World.Frames(150);
                // Adding the row must not rename the troll; the name it already carries is the one
                // the registry shows.
                Assert.Equal("Bob", troll.GetComponent<Tameable>().GetText());
                Assert.Contains(TrollRegistry.Peek(), t => t.Name == "Bob" && t.Id == TrollRegistry.IdOf(troll));
            }
            finally { World.Remove(troll); }
        }

        /// <summary>
        /// Reads Minimap's private m_pins field by reflection. The cast only works while that field
        /// is a List of PinData.
        /// </summary>
        internal static List<Minimap.PinData> Pins() =>
            (List<Minimap.PinData>)HarmonyLib.AccessTools.Field(typeof(Minimap), "m_pins").GetValue(Minimap.instance);

        [Fact]
        public void AnOwnTrollThatShouldTravelButStandsStillIsReportedStuckOnTheMapAndInANotice()
        {
            Character troll = World.TamedTroll(30f, 0f);
            try
            {
                string name = troll.GetComponent<Tameable>().GetText();
                World.Frames(250); // the pins follow the list, which is refreshed every 2 s
                Assert.Contains(Pins(), pin => pin.m_name == name);
                int shown = MessageHud.instance.m_shown.Count;
                // Forces the frozen watch to treat the troll as one that ought to be travelling,
                // so standing still makes it climb the frozen stages.
                TrollFrozenWatch.TestForceTravelling = true;
                World.Frames(1600);
                Assert.True(TrollFrozenWatch.IsFrozen(troll.GetComponent<ZNetView>().GetZDO().GetString("stt_id")));
                // The notice starts with the troll's name followed by "is stuck at" and a
                // position.
                Assert.Contains(MessageHud.instance.m_shown.Skip(shown), m => m.Contains(name + " is stuck at"));
                // The extra frames give the pin refresh time to relabel the troll's pin as "! name
                // (stuck)".
                World.Frames(120);
                Assert.Contains(Pins(), pin => pin.m_name == "! " + name + " (stuck)");
            }
            finally { TrollFrozenWatch.TestForceTravelling = false; World.Remove(troll); }
        }

        // Removes a networked object, also when the scene has unloaded it (far from the player) and only its ZDO is left.
        static void Drop(ZDO z)
        {
            if (ZNetScene.instance.FindInstance(z) is ZNetView v) World.Remove(v); else ZDOMan.instance.DestroyZDO(z);
        }

        /// <summary>
        /// Spawns a networked prefab and hands back its ZDO; the caller must free it with Drop.
        /// </summary>
        static ZDO Make(string prefab, Vector3 pos) =>
            Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), pos, Quaternion.identity).GetComponent<ZNetView>().GetZDO();

        [Fact]
        public void AHubGetsAMapPinThatGoesWithIt()
        {
            World.Start();
            var at = new Vector3(90f, 0f, 60f);
            ZDO hub = Make("STT_TrollHub", at);
            try
            {
                // A hub pin is labelled with the NameKey value and placed exactly at the hub's
                // position.
                hub.Set(HubRegistry.NumberKey, 7);
                hub.Set(HubRegistry.NameKey, "Pin Hub");
                World.Frames(300); // hubs are looked up every 3 s, pins every 2 s
                Assert.Contains(Pins(), pin => pin.m_name == "Pin Hub" && pin.m_pos == at);
            }
            finally { Drop(hub); }
            // After the hub is dropped, another 300 frames let both the hub lookup and the pin
            // refresh run, so the pin must be gone.
            World.Frames(300);
            Assert.DoesNotContain(Pins(), pin => pin.m_name == "Pin Hub");
        }

        [Fact]
        public void TheCensusCountsTheTrollsWithinTheBedRadius()
        {
            World.Start();
            PlayerProfile profile = Game.instance.GetPlayerProfile();
            // The bed is set far from the origin, where the other tests spawn their trolls. Trolls
            // are placed 10, 490 and 520 m from it. The first two are inside the radius and the
            // third is outside, so the count is 2, which puts the radius somewhere between 490 and
            // 520 m.
            var bed = new Vector3(5000f, 0f, 5000f);
            profile.SetCustomSpawnPoint(bed);
            var trolls = new[] { new Vector3(10f, 0f, 0f), new Vector3(0f, 0f, 490f), new Vector3(0f, 0f, 520f) }.Select(d => Make("Troll", bed + d)).ToList();
            try
            {
                World.Frames(300);
                Assert.Equal(2, TrollCensus.Count);
            }
            finally
            {
                // The profile is shared with later tests, so its private custom spawn point is
                // cleared by reflection instead of being left at the far-off bed.
                HarmonyLib.AccessTools.Field(typeof(PlayerProfile), "m_customSpawnPoint").SetValue(profile, null);
                trolls.ForEach(Drop);
                // One frame lets the removals take effect before the next test runs.
                World.Frames(1);
            }
        }

        [Fact]
        public void AForcedReconcileTellsOfAFileTrollThatIsNoLongerInTheWorld()
        {
            World.Start();
            // The current file text, or null when there is no file, is kept so the finally block
            // can restore the file or delete it.
            string path = TrollLedger.FilePath(), before = File.Exists(path) ? File.ReadAllText(path) : null;
            var entries = LedgerRules.Parse(before, out _, out _, out _);
            // The entry is given an id that no spawned troll has, and is placed first so it comes
            // ahead of any real rows.
            entries.Insert(0, new LedgerEntry { Id = "gone0000001", Name = "Bob 9", X = 50f, Z = -60f });
            // The file is written with this world's name and UID so that the reconcile accepts it
            // as belonging to the current world.
            File.WriteAllText(path, LedgerRules.Format(ZNet.instance.GetWorldName(), ZNet.instance.GetWorldUID(), 1001L, entries));
            int shown = MessageHud.instance.m_shown.Count;
            try
            {
                // Passing true forces the reconcile to run now instead of waiting for its
                // schedule.
                Assert.True(TrollLedger.Reconcile(true) >= 1);
                Assert.Contains(TrollLedger.LastMissing, e => e.Id == "gone0000001");
                // The notice reports the entry's X and Z, so 50 and -60 appear as "50 / -60".
                Assert.Contains(MessageHud.instance.m_shown.Skip(shown), m => m.Contains("Bob 9 was last seen at 50 / -60."));
            }
            finally
            {
                if (before == null) File.Delete(path); else File.WriteAllText(path, before);
                // Reconciling again after the restore brings LastMissing and the registry back in
                // line with the original file.
                TrollLedger.Reconcile(true);
            }
        }

        /// <summary>
        /// Name is set equal to Id, so results can be checked by either one.
        /// </summary>
        static LedgerEntry E(string id, bool dead = false, bool missing = false, string since = "") =>
            new LedgerEntry { Id = id, Name = id, Dead = dead, Missing = missing, MissingSince = since };

        [Fact]
        public void TheLedgerFileReadsBackWhatWasWrittenOneTrollALine()
        {
            // The name contains quotes, a backslash and a newline to test escaping. The numbers
            // are chosen so that the rounding on the way back shows up.
            var e = new LedgerEntry { Id = "a1", Name = "Bob \"the\" \\big\none", X = -12.34f, Y = 5f, Z = 1000.06f, Health = 1799.6f, Loaded = true, Dead = true, Missing = true, MissingSince = "2024-01-02T03:04:05Z" };
            string json = LedgerRules.Format("Mid:gard", 42L, 7L, new[] { e, E("b2") });
            var back = LedgerRules.Parse(json, out string world, out long uid, out long player);
            Assert.Equal(("Mid:gard", 42L, 7L, 2), (world, uid, player, back.Count));
            var a = back[0];
            // Trace: the newline in the name comes back as a space. X -12.34 becomes -12.3 and Z
            // 1000.06 becomes 1000.1, so positions keep one decimal. Health 1799.6 becomes 1800,
            // so health is stored as a whole number.
            Assert.Equal(("Bob \"the\" \\big one", -12.3f, 5f, 1000.1f, 1800f), (a.Name, a.X, a.Y, a.Z, a.Health));
            Assert.True(a.Loaded && !a.Frozen && a.Dead && a.Missing);
            Assert.Equal("2024-01-02T03:04:05Z", a.MissingSince);
            Assert.False(back[1].Missing);
            Assert.Equal("", back[1].MissingSince);
            // Empty text parses to an empty list without throwing.
            Assert.Empty(LedgerRules.Parse("", out _, out uid, out _));
        }

        /// <summary>
        /// From the rows: the same UID with names that differ only in case matches. A different UID
        /// or a different name does not match. A zero UID fails even when the empty names are
        /// equal. A file with a null name matches on its UID alone.
        /// </summary>
        [Theory]
        [InlineData("World", 5L, "world", 5L, true)]
        [InlineData("World", 5L, "World", 6L, false)]
        [InlineData("Other", 5L, "World", 5L, false)]
        [InlineData("", 0L, "", 0L, false)]
        [InlineData(null, 9L, "", 9L, true)]
        public void AFileBelongsToAWorldByItsUidAndName(string fileWorld, long fileUid, string world, long uid, bool belongs)
            => Assert.Equal(belongs, LedgerRules.Matches(fileWorld, fileUid, world, uid));

        [Fact]
        public void MergeFlagsTrollsTheWorldLacksKeepsTheFirstMissDropsTheDeadAndExpiresAfterAWeek()
        {
            var now = new System.DateTime(2024, 3, 10, 12, 0, 0, System.DateTimeKind.Utc);
            // "week" went missing exactly seven days before now, and "old" one minute earlier than
            // that. The rows show that an entry missing for up to seven days is kept, while one
            // missing for longer is dropped.
            var previous = new[] { E("live", missing: true, since: "2024-03-01T00:00:00Z"), E("dead", dead: true), E("week", missing: true, since: "2024-03-03T12:00:00Z"),
                E("old", missing: true, since: "2024-03-03T11:59:00Z"), E("gone"), E("back", missing: true, since: "2024-03-09T00:00:00Z") };
            var live = new[] { E("live"), E("new"), E("died", dead: true) };
            // The third argument is the set of ids seen by a world scan. "dead" is dead and not
            // live, so it leaves. "old" has expired. Every non-dead entry missing from the set is
            // flagged. "live" keeps its earlier MissingSince; "new" and "gone" are stamped with
            // now. "back" is in the set, so it is cleared.
            var merged = LedgerRules.Merge(previous, live, new HashSet<string> { "back" }, now).ToDictionary(e => e.Id);
            Assert.Equal(new[] { "back", "died", "gone", "live", "new", "week" }, merged.Keys.OrderBy(k => k));
            Assert.Equal("2024-03-01T00:00:00Z", merged["live"].MissingSince);
            Assert.Equal("2024-03-10T12:00:00Z", merged["new"].MissingSince);
            Assert.Equal("2024-03-10T12:00:00Z", merged["gone"].MissingSince);
            Assert.True(merged["week"].Missing);
            Assert.False(merged["died"].Missing);
            Assert.False(merged["back"].Missing);
            Assert.Equal("", merged["back"].MissingSince);
            // With a null set no scan has taken place, so nothing gets flagged, not even an entry
            // that is already long missing.
            Assert.All(LedgerRules.Merge(new[] { E("x", missing: true, since: "2024-01-01T00:00:00Z") }, new[] { E("y") }, null, now), e => Assert.False(e.Missing));
        }

        [Fact]
        public void OnlyTheFileTrollsNewlyMissingAreToldAndNothingWithoutAScan()
        {
            var file = new[] { E("here"), E("gone"), E("dead", dead: true), E("told", missing: true) };
            // Blank and null ids add nothing to the known set. The missing entries are those that
            // are neither dead nor known: "gone" and "told".
            var missing = LedgerRules.MissingEntries(file, LedgerRules.KnownIds(new HashSet<string>(), new[] { "here", "", null }));
            Assert.Equal(new[] { "gone", "told" }, missing.Select(e => e.Id));
            // Only entries not already marked Missing count as newly missing, so "told" gets no
            // second notice.
            Assert.Equal(new[] { "gone" }, LedgerRules.NewlyMissing(missing).Select(e => e.Id));
            // With no base set, KnownIds returns null, which stands for "no scan yet". In that
            // case MissingEntries reports nothing.
            Assert.Null(LedgerRules.KnownIds(null, new[] { "here" }));
            Assert.Empty(LedgerRules.MissingEntries(file, null));
            // ScanDue needs its first flag to be true and its second to be false. A last time of
            // -1 means no scan has run yet, so a scan is due at once. After that, one is due only
            // when at least 30 has elapsed: 40 − 10 passes and 39 − 10 does not.
            Assert.True(LedgerRules.ScanDue(true, false, 10f, -1f, 30f));
            Assert.True(LedgerRules.ScanDue(true, false, 40f, 10f, 30f));
            Assert.False(LedgerRules.ScanDue(true, false, 39f, 10f, 30f));
            Assert.False(LedgerRules.ScanDue(true, true, 99f, -1f, 30f));
            Assert.False(LedgerRules.ScanDue(false, false, 99f, -1f, 30f));
        }

        /// <summary>
        /// From the rows: a troll that should move but has stood still below 30 s is at stage 0. It
        /// reaches stage 1 at 30 s, stage 2 at 60 s and stage 3 at 120 s. A troll not expected to
        /// move stays at 0 however long it stands.
        /// </summary>
        [Theory]
        [InlineData(true, 29.9f, 0)]
        [InlineData(true, 30f, 1)]
        [InlineData(true, 60f, 2)]
        [InlineData(true, 120f, 3)]
        [InlineData(false, 500f, 0)]
        public void AStillTrollThatShouldTravelClimbsTheFrozenStages(bool shouldMove, float still, int stage)
            => Assert.Equal((FrozenStage)stage, FrozenRules.StageFor(shouldMove, still));

        [Fact]
        public void OnlyAWalkingTrollIsExpectedToMoveAndCatchUpNeverOvershootsTheHub()
        {
            // Movement is expected only when the first flag is set and the other three are all
            // clear.
            Assert.True(FrozenRules.ExpectsMovement(true, false, false, false));
            Assert.False(FrozenRules.ExpectsMovement(false, false, false, false));
            Assert.False(FrozenRules.ExpectsMovement(true, true, false, false));
            Assert.False(FrozenRules.ExpectsMovement(true, false, true, false));
            Assert.False(FrozenRules.ExpectsMovement(true, false, false, true));
            // A distance of 2 counts as moved, while 1.9 does not.
            Assert.True(FrozenRules.Moved(2f));
            Assert.False(FrozenRules.Moved(1.9f));
            // Only a zero owner id is claimable.
            Assert.True(FrozenRules.ShouldClaim(0L));
            Assert.False(FrozenRules.ShouldClaim(5L));
            // The catch-up step is clamped to between 0 and 20, so a negative value gives 0 and
            // 500 gives 20.
            Assert.Equal(0f, FrozenRules.CatchUpStep(-3f));
            Assert.Equal(12f, FrozenRules.CatchUpStep(12f));
            Assert.Equal(20f, FrozenRules.CatchUpStep(500f));
        }
    }
}
