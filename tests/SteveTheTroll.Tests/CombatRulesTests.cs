/*
 * Pure rule classes and the order and defence pipelines are exercised directly, without a running
 * world, by feeding each chosen inputs and checking the exact verdict, reason string or number it
 * returns. Each theory row or assertion pins one boundary: the value just inside and the value
 * just outside a limit, or the first gate that a combination of flags trips. Nothing here keeps
 * shared state, so the tests can run in any order. The game-path tests in CombatTests drive the
 * same rules through live trolls.
 */
using KydlCore.Core;
using SteveTheTroll.Features.Trolls.Combat.Application;
using SteveTheTroll.Features.Trolls.Combat.Domain;
using SteveTheTroll.Features.Trolls.Orders.Application;
using SteveTheTroll.Features.Trolls.Orders.Commands;
using SteveTheTroll.Features.Trolls.Orders.Domain;
using Xunit;

namespace SteveTheTroll.Tests
{
    // The rules behind orders (J11), defence and combat (J12) and the water ring (J16).
    public class CombatRulesTests
    {
        // The gates in order: key, player, UI are passed over quietly, a missing or foreign troll is refused;
        // then a creature beats a source (the game-path theory in CombatTests covers source and nothing).
        [Theory]
        [InlineData(false, true, false, true, true, true, ResponseStatus.Ignored, OrderPipeline.NoKey)]
        [InlineData(true, false, false, true, true, true, ResponseStatus.Ignored, OrderPipeline.Dead)]
        [InlineData(true, true, true, true, true, true, ResponseStatus.Ignored, OrderPipeline.Blocked)]
        [InlineData(true, true, false, false, false, true, ResponseStatus.Rejected, OrderPipeline.NoTroll)]
        [InlineData(true, true, false, true, false, true, ResponseStatus.Rejected, OrderPipeline.NoSteer)]
        [InlineData(true, true, false, true, true, true, ResponseStatus.Success, "Attack")]
        [InlineData(true, true, false, true, true, false, ResponseStatus.Success, "BreakWall")]
        public void AnAttackKeyPressPassesTheGatesInOrderAndACreatureBeatsASource(bool key, bool alive, bool ui, bool troll, bool steer,
            bool creature, ResponseStatus status, string outcome)
        {
            // HasSource and SourceIsWall are always true here, so a row with no creature falls
            // through to BreakWall, while one with a creature must come out as Attack to show the
            // creature wins.
            var r = new OrderPipeline().Evaluate(new OrderInput { KeyPressed = key, PlayerAlive = alive, UiBlocked = ui, HasTroll = troll,
                CanSteer = steer, HasCreature = creature, HasSource = true, SourceIsWall = true });
            // Key, player and UI gates give Ignored, while a missing troll or one that cannot be
            // steered gives Rejected. The status column keeps these two kinds of refusal apart.
            Assert.Equal(status, r.Status);
            // On success the order's enum name is compared, and on refusal the reason text is
            // compared instead, so one string column covers both outcomes.
            Assert.Equal(outcome, r.IsSuccess ? r.Value.ToString() : r.Reason);
        }

        // An order the dispatcher cannot carry out (no command, no handler, no answer) is warned of, as a refused one is.
        [Fact]
        public void AnOrderThatFailsIsWarnedOf() =>
            Assert.Contains("Warning: TrollOrderService: null failed - no command", RuntimeTests.Logged(() => Assert.False(TrollOrderService.Send(null))));

        // The policy's reason and the pipeline's verdict agree: slippers or a raid, then the range (NaN is too far), then ownership.
        [Theory]
        [InlineData(true, false, true, 50f, "")]
        [InlineData(false, false, false, 90f, DefencePolicy.NoSlippers)]
        [InlineData(false, true, false, float.NaN, DefencePolicy.TooFar)]
        [InlineData(false, true, false, 10f, DefencePolicy.NotOwner)]
        public void ATrollDefendsItsOwnerOnlyWithSlippersOrARaidInRangeAndOnItsOwnClient(bool owner, bool wears, bool raid, float toOwner, string why)
        {
            // The last argument fixes the range at 50, so the first row's 50 shows the range is
            // inclusive. NaN is refused as too far, and a 10 that is in range still fails on
            // ownership, which proves ownership is checked last.
            var input = new DefenceInput(owner, wears, raid, toOwner, 50f);
            var r = new DefencePipeline().Evaluate(input);
            // The static WhyNot and the pipeline must agree on the same input. An empty reason
            // means the troll defends.
            Assert.Equal(why, DefencePolicy.WhyNot(input));
            Assert.Equal(why.Length == 0, r.IsSuccess);
            Assert.Equal(why.Length == 0 ? "" : why, r.IsSuccess ? "" : r.Reason);
            // Only the ownership refusal is Rejected. Missing slippers or a missing raid, and
            // being out of range, are quietly Ignored.
            Assert.Equal(why == DefencePolicy.NotOwner ? ResponseStatus.Rejected : why.Length == 0 ? ResponseStatus.Success : ResponseStatus.Ignored, r.Status);
        }

        /// <summary>
        /// Both distance limits are tested as inclusive edges. The seventh argument bounds nearness
        /// to either the creature's point or the owner's point, so a pass needs only one of them.
        /// </summary>
        [Fact]
        public void AGuardTakesACreatureInsideItsGuardAndKeepRangeNearItOrTheOwnerAndLetsAStuckOneGo()
        {
            Assert.True(GuardRules.Eligible(true, true, 100f, 100f, 400f, 4900f, 2500f));
            Assert.False(GuardRules.Eligible(false, true, 100f, 100f, 400f, 4900f, 2500f));
            // The third argument at 401 against the fifth at 400 is refused, one past the guard
            // limit.
            Assert.False(GuardRules.Eligible(true, true, 401f, 100f, 400f, 4900f, 2500f));
            // The third argument at 5000 exceeds the sixth at 4900 and is refused, even though the
            // fifth allows 9000.
            Assert.False(GuardRules.Eligible(true, true, 5000f, 100f, 9000f, 4900f, 9000f));
            // With 900 and 3000 both above the seventh argument's 800, neither point is near
            // enough. Dropping the fourth argument to 700 in the next assertion makes it eligible.
            Assert.False(GuardRules.Eligible(true, true, 900f, 3000f, 1000f, 4900f, 800f));
            Assert.True(GuardRules.Eligible(true, true, 900f, 700f, 1000f, 4900f, 800f));
            // A stuck target is let go once the stuck time reaches the limit: 5 of 5 releases and
            // 4.9 does not. With the flag false, even 60 keeps the target.
            Assert.True(GuardRules.ReleaseStuckTarget(true, 5f, 5f));
            Assert.False(GuardRules.ReleaseStuckTarget(true, 4.9f, 5f));
            Assert.False(GuardRules.ReleaseStuckTarget(false, 60f, 5f));
            // A null list yields the index -1.
            Assert.Equal(-1, GuardRules.Nearest(null));
            // Index 1 is the first of the two smallest values, so ties go to the earlier entry.
            Assert.Equal(1, GuardRules.Nearest(new[] { 3f, 1f, 1f }));
        }

        /// <summary>
        /// The approach distance holds at the given 4 after one dry swing and halves to 2 after the
        /// second. A health drop of 0.005 still counts as dry, while a drop of 1 is a hit.
        /// </summary>
        [Fact]
        public void AChasingTrollClosesInAfterTwoDrySwingsAndOnlyALossOfHealthIsAHit()
        {
            Assert.Equal(4f, ChaseRules.ApproachDistance(4f, 1));
            Assert.Equal(2f, ChaseRules.ApproachDistance(4f, 2));
            Assert.True(ChaseRules.IsDry(100f, 99.995f));
            Assert.False(ChaseRules.IsDry(100f, 99f));
        }

        // busy, now, ignore until, last answer, slammed before -> answer (calm time 60 s)
        [Theory]
        [InlineData(true, 10f, 20f, 0f, true, "Busy")]
        [InlineData(false, 10f, 20f, 0f, true, "Ignore")]
        [InlineData(false, 30f, 0f, 0f, false, "Slam")]
        [InlineData(false, 60f, 0f, 0f, true, "Chase")]
        [InlineData(false, 60.5f, 0f, 0f, true, "Slam")]
        public void AHitTrollAnswersBusyIgnoreSlamOrChase(bool busy, float now, float ignoreUntil, float last, bool slammed, string answer)
        {
            // Reading the rows in order: busy always answers Busy; a time before the ignore-until
            // time answers Ignore; no earlier slam answers Slam. After a slam, exactly 60 s since
            // the last answer (the calm time) still answers Chase, while 60.5 s slams again.
            Assert.Equal(answer, CounterRules.Respond(busy, now, ignoreUntil, last, slammed, 60f).ToString());
        }

        /// <summary>
        /// The first argument counts swings and the second says whether a swing is running. At zero
        /// swings the order ends only once no swing runs. A time equal to the 16 s limit does not
        /// end it, but 16.1 does, even mid-swing.
        /// </summary>
        [Fact]
        public void ASlamOrderEndsWhenTheLastSwingIsOverOrTimeIsUpAndSlamsOnlyWhenReady()
        {
            Assert.True(SlamRules.Done(0, false, 1f, 16f));
            Assert.False(SlamRules.Done(0, true, 1f, 16f));
            Assert.False(SlamRules.Done(2, false, 16f, 16f));
            Assert.True(SlamRules.Done(2, true, 16.1f, 16f));
            // Ready needs at least one swing left and the second flag false.
            Assert.True(SlamRules.Ready(1, false, true, true));
            Assert.False(SlamRules.Ready(0, false, true, true));
            Assert.False(SlamRules.Ready(1, true, true, true));
        }

        /// <summary>
        /// The rage range bound is inclusive: 10 within 10 enrages, and 10.1 does not. A zero range
        /// never enrages, even at zero distance.
        /// </summary>
        [Fact]
        public void ARageStartsWithinAPositiveRangeAndCalmsAfterTheCalmTime()
        {
            Assert.True(RageRules.Enrages(10f, 10f));
            Assert.False(RageRules.Enrages(10.1f, 10f));
            Assert.False(RageRules.Enrages(0f, 0f));
            // Calming needs the time to pass the calm time strictly, 10.1 over 10. A false first
            // flag calms at once, whatever the time.
            Assert.False(RageRules.CalmsDown(true, true, 10f, 10f));
            Assert.True(RageRules.CalmsDown(true, true, 10.1f, 10f));
            Assert.True(RageRules.CalmsDown(false, true, 0f, 10f));
            // The test pins a reach of 4 for the inputs 1 and 0.5.
            Assert.Equal(4f, RageRules.Reach(1f, 0.5f));
        }

        /// <summary>
        /// A point on the border counts as inside: 3, 4 from the centre is 5 away, matching radius
        /// 5. At 4.01 it falls outside, and a zero radius excludes even its own centre.
        /// </summary>
        [Fact]
        public void ANoHitCircleHoldsItsBorderAndAZeroRadiusHoldsNothing()
        {
            Assert.True(NoHitRules.Inside(0f, 0f, 3f, 4f, 5f));
            Assert.False(NoHitRules.Inside(0f, 0f, 3f, 4.01f, 5f));
            Assert.False(NoHitRules.Inside(0f, 0f, 0f, 0f, 0f));
            // The two radii are added, 15 + 15.5 = 30.5.
            Assert.Equal(30.5f, NoHitRules.HubCircleRadius(15f, 15.5f));
            Assert.False(NoHitRules.InsideAny(null, 0f, 0f));
            // The point (0, 1) is 9 from the second circle's centre (0, 10), which has radius 10,
            // so one hit among several circles is enough.
            Assert.True(NoHitRules.InsideAny(new[] { new NoHitCircle(100f, 0f, 5f), new NoHitCircle(0f, 10f, 10f) }, 0f, 1f));
        }

        /// <summary>
        /// Each assertion pins one rule and its counter-case. The wall and club lists are checked
        /// by name: a Clone suffix still matches, and a wall name inside another name does not.
        /// </summary>
        [Fact]
        public void BreakRulesNameTheWallsClubTargetsAndTheTrollsBlows()
        {
            // A troll hit is refused only when both flags are true. Either one false lets it
            // damage the piece.
            Assert.False(BreakRules.TrollHitDamagesPiece(true, true));
            Assert.True(BreakRules.TrollHitDamagesPiece(true, false) && BreakRules.TrollHitDamagesPiece(false, true));
            Assert.True(BreakRules.FortressWall("ashlands_wallblock_2(Clone)"));
            Assert.False(BreakRules.FortressWall("stone_wall (Ashlands_Wall)"));
            Assert.True(BreakRules.PetrifiedGammeltroll("DN_gammeltroll(Clone)"));
            // YggaShoot1 is a club target with the flag off. Beech1 is one only with the flag on.
            Assert.True(BreakRules.ClubTarget("YggaShoot1", false) && BreakRules.ClubTarget("Beech1", true));
            Assert.False(BreakRules.ClubTarget("Beech1", false));
            Assert.True(BreakRules.TimberDrop("frostwood") && BreakRules.TimberDrop("OldTimber"));
            // A null name is not a timber drop, and neither is FineWood.
            Assert.False(BreakRules.TimberDrop(null) || BreakRules.TimberDrop("FineWood"));
            // Walls break from level 3 upward, so level 2 is refused.
            Assert.False(BreakRules.BreaksWalls(2));
            Assert.True(BreakRules.BreaksWalls(3));
            Assert.Equal(80f, BreakRules.BreakDamage(80f, 0f, 20f));
            Assert.Equal("Unarmed", BreakRules.BoostedSet(true, 0.49f));
            // Below the cap a further tame is allowed and reaching it is not, as 14 of 15 against
            // 15 of 15 shows. With a cap of 0, only a count of 0 is allowed.
            Assert.True(BreakRules.MayTameMore(0, 0) && BreakRules.MayTameMore(14, 15));
            Assert.False(BreakRules.MayTameMore(1, 0) || BreakRules.MayTameMore(15, 15));
            // The stagger taken is scaled by one minus the modifier: 100 × (1 − 0.75) = 25.
            Assert.Equal(25f, BreakRules.StaggerTaken(100f, 0.75f));
        }

        [Fact]
        public void WaterRulesKeepTheRingBandWadeWithAMarginAndBlendTheSwimSpeed()
        {
            // A depth of 0.4 is not water and 0.41 is. The second flag counts as water at any
            // depth.
            Assert.False(BreakRules.InWater(0.4f, false));
            Assert.True(BreakRules.InWater(0.41f, false) && BreakRules.InWater(0f, true));
            // With a ring at 15, the band edges 13.5 and 16.5 both hold the ring, and 13.4 falls
            // outside.
            Assert.True(BreakRules.HoldsRing(13.5f, 15f) && BreakRules.HoldsRing(16.5f, 15f));
            Assert.False(BreakRules.HoldsRing(13.4f, 15f));
            // Both cases, 20 against 15 and 5 against −3, give 5.
            Assert.Equal(5f, BreakRules.BehindRing(20f, 15f));
            Assert.Equal(5f, BreakRules.BehindRing(5f, -3f));
            // Without the first flag wading needs the full 1.5, and 1.4 is refused. With it set,
            // 1.2 still wades and 1.19 does not. A true last flag rules wading out even at a depth
            // of 3.
            Assert.True(BreakRules.Wading(false, 1.5f, 1.5f, false) && BreakRules.Wading(true, 1.2f, 1.5f, false));
            Assert.False(BreakRules.Wading(false, 1.4f, 1.5f, false) || BreakRules.Wading(true, 1.19f, 1.5f, false) || BreakRules.Wading(true, 3f, 1.5f, true));
            // Unblended, the speed is 7 × 1.25 = 8.75. With blending on, a value of 3 gives 6. A
            // value of 5.5 gives 7.375, halfway between 6 and 8.75. The far value 20 with −4
            // returns the full 8.75.
            Assert.Equal(8.75f, BreakRules.SwimSpeed(2f, 7f, 1.25f, false, 0f));
            Assert.Equal(6f, BreakRules.SwimSpeed(2f, 7f, 1.25f, true, 5f, 3f, 1f));
            Assert.Equal(7.375f, BreakRules.SwimSpeed(2f, 7f, 1.25f, true, 5f, 5.5f, 1f), 3);
            Assert.Equal(8.75f, BreakRules.SwimSpeed(2f, 7f, 1.25f, true, 5f, 20f, -4f));
        }
    }
}
