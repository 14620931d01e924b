/*
 * Tests riding: mounting a tamed troll with the halter, steering it, cleaning up after every way a
 * ride can end, recovering after a relog, and the riding switch. The pure rules behind mount
 * verdicts, login recovery, the mount file format, and the seat follow, tilt, chair fit and
 * stillness sums are tested separately. The Ride helper sets up a world, a troll 2 m ahead and a
 * halter, runs the test body, and then undoes everything in a fixed order. Because of that, a body
 * may leave a ride open or end it itself. The mount file is a real file under the BepInEx config
 * path, so tests that write to it empty it again.
 */
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using SteveTheTroll.Configuration;
using SteveTheTroll.Features.Riding.Domain;
using SteveTheTroll.Features.Riding.Infrastructure;
using SteveTheTroll.Features.Trolls.Contracts;
using SteveTheTroll.Features.Trolls.Registry.Infrastructure;
using UnityEngine;
using Xunit;

namespace SteveTheTroll.Tests
{
    public class RidingTests
    {
        /// <summary>
        /// Parses an enum member from its name, so that InlineData can pass enum values as nameof
        /// strings.
        /// </summary>
        static T E<T>(string name) where T : struct => (T)System.Enum.Parse(typeof(T), name);

        static string MountFilePath => Path.Combine(Paths.ConfigPath, MountFile.FileName);

        // A tamed troll 2 m ahead and a halter in the local player's inventory (a newly spawned one if asked);
        // the test body runs, then all is undone.
        static void Ride(System.Action<Player, Character, Tameable> body, bool newPlayer = false)
        {
            Player world = World.Start();
            Character troll = World.TamedTroll(2f, 0f);
            // With newPlayer set, a second local player is spawned and takes over as the rider,
            // modelling a relog or a player who dies. The world's own player is put back as the
            // local player at the end.
            Player p = newPlayer ? GameStandIn.SpawnLocalPlayer(Vector3.zero) : world;
            var halter = p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("STT_TrollHalter"), 1);
            try { body(p, troll, troll.GetComponent<Tameable>()); }
            finally
            {
                // The ride is ended before the troll is removed, and this runs even when the body
                // has already ended the ride itself.
                RideSession.End(p, EndReason.PlayerDismounted);
                p.SetMoveDir(Vector3.zero);
                p.GetInventory().RemoveItem(halter);
                World.Remove(troll);
                // Resets the world player's position, which the teleport case moves.
                world.transform.position = Vector3.zero;
                if (newPlayer) { World.Remove(p); Player.m_localPlayer = world; }
            }
        }

        [Fact]
        public void AltInteractWithTheHalterRidesTheTrollInputSteersItAndAltAgainGetsOff()
        {
            Ride((p, troll, tame) =>
            {
                Recipe recipe = ObjectDB.instance.m_recipes.Find(r => r.m_item.name == "STT_TrollHalter");
                // The halter is crafted at the workbench from station level 3, with four resource
                // entries.
                Assert.Equal(("piece_workbench", 3, 4), (recipe.m_craftingStation.name, recipe.m_minStationLevel, recipe.m_resources.Length));
                Assert.EndsWith("Ride", tame.GetHoverText());
                // The third argument selects the alternate interact. The hover text reads "Ride"
                // before mounting and "Get off" while riding.
                Assert.True(tame.Interact(p, false, true));
                Assert.True(RideSession.IsRidden(troll) && p.IsAttached() && TrollRiding.Is(troll));
                Assert.Equal(p.GetPlayerID(), RideSession.RiderOf(troll));
                Assert.EndsWith("Get off", tame.GetHoverText());
                Vector3 start = troll.transform.position;
                p.SetLookDir(Vector3.forward);
                p.SetMoveDir(Vector3.forward);
                // Forward input held for 50 frames must carry the troll more than 1 m along +z.
                World.Frames(50);
                Assert.True(troll.transform.position.z - start.z > 1f, "the troll did not move ahead");
                Assert.True(tame.Interact(p, false, true));
                Assert.False(RideSession.IsRidden(troll) || p.IsAttached() || TrollRiding.Is(troll));
                Assert.Equal(0L, RideSession.RiderOf(troll));
            });
        }

        [Fact]
        public void TheRiddenTrollsAiCannotSteerItAndOnlyTheSaddleMakesItAttack()
        {
            Ride((p, troll, tame) =>
            {
                var ai = troll.GetComponent<BaseAI>();
                var human = (Humanoid)troll;
                Assert.True(tame.Interact(p, false, true));
                p.SetMoveDir(Vector3.forward);
                World.Frames(2);
                Vector3 dir = troll.GetMoveDir();
                Assert.NotEqual(Vector3.zero, dir);
                // The AI's own stop and move calls must leave the move direction set by the rider
                // unchanged, and MoveTo must report failure.
                ai.StopMoving();
                AccessTools.Method(typeof(BaseAI), "MoveTowards").Invoke(ai, new object[] { Vector3.back, false });
                Assert.False((bool)AccessTools.Method(typeof(BaseAI), "MoveTo").Invoke(ai, new object[] { 0.02f, Vector3.back * 50f, 1f, false }));
                Assert.Equal(dir, troll.GetMoveDir());
                // The troll's own attack is refused while it is ridden. Only the saddle's
                // TestAttack, held for two frames, gets an attack started.
                Assert.False(human.StartAttack(null, false));
                var saddle = troll.GetComponent<TrollSaddle>();
                saddle.TestAttack = true;
                World.Frames(2);
                saddle.TestAttack = false;
                Assert.True(human.InAttack(), "the saddle's attack did not start");
                // Once the ride has ended, the AI controls the troll again, so StopMoving clears
                // the move direction.
                RideSession.End(p, EndReason.PlayerDismounted);
                ai.StopMoving();
                Assert.Equal(Vector3.zero, troll.GetMoveDir());
            });
        }

        [Theory]
        [InlineData(nameof(EndReason.PlayerDismounted), "ItemToInventory")]
        [InlineData(nameof(EndReason.Teleported), "ItemToInventory")]
        [InlineData(nameof(EndReason.TrollDied), "ItemToInventory")]
        [InlineData(nameof(EndReason.PlayerDied), "ItemToTombstone")]
        public void EachEndFreesTheTrollEmptiesTheMountFileAndSendsTheHalterItsWay(string end, string outcome)
        {
            var reason = E<EndReason>(end);
            var lines = new List<string>();
            System.Action<LogLevel, string> log = (_, line) => lines.Add(line);
            // The handler collects every log line so the ride end can be checked from the log. It
            // is removed in finally so it does not linger into other tests.
            ManualLogSource.LineWritten += log;
            try
            {
                // Only the PlayerDied case uses a fresh player, so the world's player is never
                // killed.
                Ride((p, troll, tame) =>
                {
                    Assert.True(tame.Interact(p, false, true));
                    // While a ride is in progress, the mount file names the troll.
                    Assert.Contains("troll=", File.ReadAllText(MountFilePath));
                    var hit = new HitData();
                    hit.m_damage.m_damage = 1E+10f;
                    // Each branch causes one kind of end: leaving the doodad control, teleporting
                    // 30 m away, or a lethal hit on either the troll or the rider.
                    if (reason == EndReason.PlayerDismounted) p.StopDoodadControl();
                    else if (reason == EndReason.Teleported) p.TeleportTo(new Vector3(30f, 0f, 0f), Quaternion.identity, true);
                    else (reason == EndReason.TrollDied ? troll : p).Damage(hit);
                    Assert.Null(RideSession.Troll);
                    Assert.False(p.IsAttached());
                    Assert.Equal("", File.ReadAllText(MountFilePath));
                    if (troll != null) Assert.Equal(0L, RideSession.RiderOf(troll));
                    // The log line gives the reason and where the halter went: back to the
                    // inventory, or into the tombstone when the rider died.
                    Assert.Contains(lines, l => l.Contains("RideSession: ended (" + reason + ") - item " + outcome));
                }, reason == EndReason.PlayerDied);
            }
            finally { ManualLogSource.LineWritten -= log; }
        }

        // A game closed during a ride left the mount file and the rider marker; at the next login the troll is freed once it is loaded.
        [Theory]
        [InlineData(true, "released", "")]
        [InlineData(false, "waiting", "troll=")]
        public void AfterARelogTheTrollNamedInTheMountFileIsFreedOnceLoaded(bool loaded, string step, string fileAfter)
        {
            // The new local player (same id) is the relog; the file is read at its first tick.
            Ride((p, troll, tame) =>
            {
                // The rider marker and the mount file are set up as a game closed mid-ride would
                // leave them. The file names either the loaded troll or an id that no troll
                // carries.
                troll.GetComponent<ZNetView>().GetZDO().Set(RideSession.RiderKey, p.GetPlayerID());
                File.WriteAllText(MountFilePath, MountFile.Write(p.GetPlayerID(), loaded ? TrollRegistry.IdOf(troll) : "gone0000"));
                try
                {
                    // The frames let the new local player reach its first tick, where the file is
                    // read. A loaded troll is released and its marker cleared. An absent troll
                    // leaves the step at "waiting" and keeps both the file line and the marker.
                    World.Frames(120);
                    Assert.Equal(step, RideRecovery.Last);
                    Assert.Contains(fileAfter, File.ReadAllText(MountFilePath));
                    Assert.Equal(loaded ? 0L : p.GetPlayerID(), RideSession.RiderOf(troll));
                }
                finally { File.WriteAllText(MountFilePath, ""); }
            }, true);
        }

        [Fact]
        public void SwitchingRidingOffEndsTheRideAtOnceAndRefusesANewOne()
        {
            Ride((p, troll, tame) =>
            {
                Assert.True(tame.Interact(p, false, true));
                try
                {
                    // Turning the setting off must end the ride immediately, with no frame
                    // advanced in between.
                    ModSettings.RidingEnable.Value = false;
                    Assert.False(RideSession.IsRidden(troll) || p.IsAttached() || TrollRiding.Is(troll));
                    tame.Interact(p, false, true);
                    Assert.False(RideSession.IsRidden(troll));
                    Assert.DoesNotContain("Ride", tame.GetHoverText());
                }
                finally { ModSettings.RidingEnable.Value = true; }
                // Once the setting is back on, the same troll can be mounted again.
                Assert.True(tame.Interact(p, false, true));
                Assert.True(TrollRiding.Is(troll));
            });
        }

        [Theory]
        [InlineData(true, true, true, true, false, false, 0, 7, nameof(MountVerdict.Mount))]
        [InlineData(false, false, false, false, true, true, 7, 7, nameof(MountVerdict.Dismount))]
        [InlineData(true, true, true, true, false, false, 3, 7, nameof(MountVerdict.RidingAnother))]
        [InlineData(true, true, false, true, false, false, 0, 7, nameof(MountVerdict.NotRideable))]
        [InlineData(true, true, true, false, false, true, 0, 7, nameof(MountVerdict.NotRideable))]
        [InlineData(true, true, true, true, true, true, 0, 7, nameof(MountVerdict.NotRideable))]
        [InlineData(false, false, true, true, false, true, 0, 7, nameof(MountVerdict.Occupied))]
        [InlineData(false, false, true, true, false, false, 0, 7, nameof(MountVerdict.Locked))]
        [InlineData(true, false, true, true, false, false, 0, 7, nameof(MountVerdict.NoHalter))]
        public void DecideChecksTheRideFirstThenTheTrollThenOccupancyLockAndHalter(bool unlocked, bool halter, bool tamed,
            bool mine, bool dead, bool other, int riding, int thisTroll, string expected)
        {
            // Trace of the rows: when riding equals this troll, the result is Dismount even with
            // every other flag false. Riding any other troll gives RidingAnother. A troll that is
            // not tamed, not the player's own, or dead is NotRideable. After that come another
            // rider (Occupied), then the lock, then the halter. Only Mount and Dismount show a
            // prompt.
            MountVerdict v = RideRules.Decide(unlocked, halter, tamed, mine, dead, other, riding, thisTroll);
            Assert.Equal(E<MountVerdict>(expected), v);
            Assert.Equal(v == MountVerdict.Mount || v == MountVerdict.Dismount, RideRules.PromptVisible(v));
        }

        [Theory]
        [InlineData(false, false, false, 0L, nameof(LoginRecovery.None), true)]
        [InlineData(true, true, false, 0L, nameof(LoginRecovery.YieldToNewRide), false)]
        [InlineData(true, false, false, 0L, nameof(LoginRecovery.WaitForTroll), false)]
        [InlineData(true, false, true, 0L, nameof(LoginRecovery.ReleaseTroll), true)]
        [InlineData(true, false, true, 5L, nameof(LoginRecovery.ReleaseTroll), true)]
        [InlineData(true, false, true, 9L, nameof(LoginRecovery.LeaveToOtherRider), true)]
        public void LoginRecoveryStepsAndWhichOfThemEmptyTheMountFile(bool named, bool newRide, bool loaded, long rider,
            string step, bool empties)
        {
            var expected = E<LoginRecovery>(step);
            // The player id here is 5. With no troll named in the file, there is nothing to do. A
            // new ride wins over recovery. A troll that is not loaded is waited for. A loaded
            // troll with no rider or with rider 5 is released, while rider 9 is left alone. Only
            // waiting and yielding keep the file.
            Assert.Equal(expected, RideRules.OnLogin(named, newRide, loaded, rider, 5L));
            Assert.Equal(empties, RideRules.EmptiesMountFile(expected));
        }

        [Theory]
        [InlineData("player=42;troll=ab12\nplayer=1;troll=x", 42L, "ab12")]
        [InlineData("  player=-3;troll= t7 \r\n", -3L, "t7")]
        [InlineData("player=42;troll=ab12", 41L, null)]
        [InlineData("player=42;troll=a;b", 42L, null)]
        [InlineData("player=42;troll=  ", 42L, null)]
        [InlineData("troll=ab12;player=42", 42L, null)]
        [InlineData("player=4x2;troll=ab12", 42L, null)]
        [InlineData(null, 42L, null)]
        public void MountFileReadsOnlyTheFirstLineForThisPlayer(string text, long me, string troll)
        {
            // Only the first line is read. It must be "player=id;troll=id" with the player's id.
            // Whitespace around values and around the line is trimmed. A blank troll, an extra
            // semicolon, swapped keys, a non-numeric player or null text all fail, and a failure
            // gives "".
            Assert.Equal(troll != null, MountFile.TryRead(text, me, out string got));
            Assert.Equal(troll ?? "", got);
        }

        [Fact]
        public void MountFileWritesWhatItReadsAndNothingWithoutATroll()
        {
            // Writing and then reading round-trips, including a negative player id. A null or
            // empty troll writes empty text, which is the content a ride end leaves in the file.
            Assert.True(MountFile.TryRead(MountFile.Write(-12L, "abc"), -12L, out string t));
            Assert.Equal("abc", t);
            Assert.Equal("", MountFile.Write(5L, null));
            Assert.Equal("", MountFile.Write(5L, ""));
        }

        [Theory]
        [InlineData(-1f, 0.0167f, 0.0466f, 0.02004f)]
        [InlineData(0.25f, 0.0167f, 0.5233f, 0.04008f)]
        [InlineData(0.5f, 0.02f, 1f, float.PositiveInfinity)]
        [InlineData(0.1f, 0f, 1f, float.PositiveInfinity)]
        public void SeatFollowClosesMoreOfTheGapAndStepsFurtherAsTheTrollSpeedsUp(float speed, float dt, float share, float step)
        {
            // At dt 0.0167, the negative-speed row allows a step of 1.2 × dt = 0.02004, and speed
            // 0.25 doubles that to 2.4 × dt = 0.04008. At speed 0.5, or with zero dt, the share is
            // 1 and the step is unlimited.
            Assert.Equal(share, SeatFollow.Share(speed, dt), 3);
            Assert.Equal(step, SeatFollow.MaxStep(speed, dt), 4);
            // Setting the third argument forces a full share and an unlimited step, whatever the
            // speed.
            Assert.Equal(1f, SeatFollow.Share(speed, 0.02f, true));
            Assert.Equal(float.PositiveInfinity, SeatFollow.MaxStep(speed, 0.02f, true));
        }

        [Theory]
        [InlineData(0.5f, true, 0.03f, 0.7f)]
        [InlineData(0.5f, false, 0.03f, 0.3f)]
        [InlineData(0.9f, true, 0.03f, 1f)]
        [InlineData(0.1f, false, 0.03f, 0f)]
        [InlineData(1.7f, false, 0f, 1f)]
        [InlineData(-0.5f, true, 0f, 0f)]
        public void SeatTiltBlendsTheWeightWithinItsBounds(float current, bool deliberate, float dt, float expected)
        {
            // From the rows: 0.03 s moves the weight 0.2 toward 1 when the tilt is deliberate and
            // toward 0 when it is not. The result is clamped to 0 to 1, even at zero dt, as the
            // 1.7 and -0.5 rows show.
            Assert.Equal(expected, SeatTilt.Weight(current, deliberate, dt), 4);
        }

        [Fact]
        public void SeatTiltRestsOnlyUndeliberateBeforeTheMountAndAppliesClampedShares()
        {
            // One second of rest gives a share of 0.632. A deliberate tilt or zero time gives no
            // rest. The glued variant gives nothing when its first argument is 0 and the plain
            // share when it is below 0.
            Assert.Equal(0.632f, SeatTilt.RestShare(false, 1f), 3);
            Assert.Equal(0f, SeatTilt.RestShare(true, 1f));
            Assert.Equal(0f, SeatTilt.RestShare(false, 0f));
            Assert.Equal(0f, SeatTilt.GluedRestShare(0f, false, 1f));
            Assert.Equal(0.632f, SeatTilt.GluedRestShare(-0.1f, false, 1f), 3);
            // Applied multiplies the two shares (0.5 × 0.5 = 0.25) and clamps the product to 0 to
            // 1.
            Assert.Equal(0.25f, SeatTilt.Applied(0.5f, 0.5f), 4);
            Assert.Equal(1f, SeatTilt.Applied(2f, 3f));
            Assert.Equal(0f, SeatTilt.Applied(-1f, 0.5f));
        }

        [Fact]
        public void ChairFitRecentresOnlyAfterThreeChecksTooFarInsideAndSettlesInsideTheBand()
        {
            // Trace: the target gap is 1.05 × 0.30 = 0.315. A gap of 0.28 sits 0.02 into the back
            // and 0.035 short of the target, while a gap of 0.35 is not into the back at all. The
            // too-far-inside limit lies between 0.0198 and 0.0199. A recentre needs that condition
            // on three checks, and a small error like 0.01 never triggers one.
            Assert.Equal(0.315f, ChairFitRules.TargetGap(0.30f), 5);
            Assert.Equal(0.02f, ChairFitRules.IntoBack(0.28f, 0.30f), 5);
            Assert.Equal(0f, ChairFitRules.IntoBack(0.35f, 0.30f));
            Assert.Equal(0.035f, ChairFitRules.ForwardError(0.28f, 0.30f), 5);
            Assert.True(ChairFitRules.TooFarInside(0.0199f));
            Assert.False(ChairFitRules.TooFarInside(0.0198f));
            Assert.False(ChairFitRules.NeedsRecentre(0.03f, 2));
            Assert.True(ChairFitRules.NeedsRecentre(0.03f, 3));
            Assert.False(ChairFitRules.NeedsRecentre(0.01f, 5));
            // When the first flag is set, the side error is ignored.
            Assert.Equal(0f, ChairFitRules.SideErrorFor(true, 0.05f));
            Assert.Equal(0.05f, ChairFitRules.SideErrorFor(false, 0.05f));
            // Settled needs both errors within the band: ±0.009 passes, but -0.01 fails.
            Assert.True(ChairFitRules.Settled(-0.009f, 0.009f));
            Assert.False(ChairFitRules.Settled(0.005f, -0.01f));
        }

        [Theory]
        [InlineData(true, 0f, 9f, nameof(StillVerdict.Driven))]
        [InlineData(false, 1.9f, 9f, nameof(StillVerdict.Settling))]
        [InlineData(false, 2f, 0.5f, nameof(StillVerdict.Still))]
        [InlineData(false, 2f, 0.51f, nameof(StillVerdict.Drifting))]
        public void RideStillJudgesInputFirstThenSettlingThenDrift(bool expected, float since, float drift, string verdict)
        {
            // Input comes first: when movement is expected, the verdict is Driven. Otherwise,
            // under 2 s since the last input the troll is still Settling. After that, drift up to
            // 0.5 counts as Still and anything above it as Drifting.
            Assert.Equal(E<StillVerdict>(verdict), RideStill.Judge(expected, since, drift));
        }
    }
}
