/*
 * Runs a troll through the farm loop in the live test world and pins down the pure rules that loop
 * is built from. The world tests build a worker with BackpackHomeTests.Worker and send a
 * FarmFocusCommand through TrollOrderService. They advance time with World.Frames and read the
 * result from the TrollFarmer component, the troll's ZDO or MessageHud. Each one cleans up in a
 * finally block through BackpackHomeTests.Done, so the shared world is restored even when an
 * assert throws. The rule tests call the static deciders directly with hand-picked inputs, so each
 * row or call is a worked case at one boundary.
 */
using System.Collections.Generic;
using System.Linq;
using KydlCore.Core;
using SteveTheTroll.Features.Trolls.Backpack.Infrastructure;
using SteveTheTroll.Features.Trolls.Farming.Domain;
using SteveTheTroll.Features.Trolls.Farming.Infrastructure;
using SteveTheTroll.Features.Trolls.Movement.Domain;
using SteveTheTroll.Features.Trolls.Orders.Commands;
using SteveTheTroll.Features.Trolls.Recovery.Application;
using SteveTheTroll.Features.Trolls.Recovery.Domain;
using UnityEngine;
using Xunit;

namespace SteveTheTroll.Tests
{
    // J13 farming: the farm loop through MonsterAI.UpdateAI, and the rules it rests on.
    public class FarmTests
    {
        [Fact]
        public void ATreeNearATrollSentFarmingFallsAndItsWoodEndsInTheBackpack()
        {
            // The worn items come back through the out parameter and go to Done in the finally
            // block, so cleanup gets them whether or not the test passes.
            Character troll = BackpackHomeTests.Worker(true, out var worn);
            // The tree is spawned 25 m along x and 8 m along z from the troll, about 26 m away,
            // near enough for the farmer to pick it within ten frames.
            GameObject tree = Object.Instantiate(ZNetScene.instance.GetPrefab("Beech1"), troll.transform.position + new Vector3(25f, 0f, 8f), Quaternion.identity);
            // The backpack is read from the troll's own ZDO through BackpackStore, not from an
            // inventory object.
            ZDO bag = troll.GetComponent<ZNetView>().GetZDO();
            try
            {
                Assert.True(TrollOrderService.Send(new FarmFocusCommand(troll, "Wood")));
                // Ten frames give the farmer time to scan and lock onto the tree before Target is
                // compared by reference.
                World.Frames(10);
                Assert.Same(tree, troll.GetComponent<TrollFarmer>().Target);
                int wood = 0;
                // Polls one frame at a time for at most 1500 frames and leaves as soon as 12 wood
                // is counted, so a slow chop still passes and a fast one ends early.
                for (int i = 0; i < 1500 && wood < 12; i++)
                {
                    World.Frames(1);
                    // The total restarts from zero each frame and sums pages 0 to 3, so wood
                    // counts whichever page it landed in.
                    wood = 0;
                    for (int k = 0; k < 4; k++) wood += BackpackStore.Read(bag, k).CountItems("$item_wood");
                }
                // Unity's overloaded == makes a destroyed object compare equal to null, which is
                // how the felled tree is detected.
                Assert.True(tree == null);
                // 2 from the tree, 10 from the log it left, which the troll chopped as well.
                Assert.Equal(12, wood);
            }
            finally { BackpackHomeTests.Done(troll, worn, tree?.transform); }
        }

        [Fact]
        public void WithNothingNearATrollExploresAwayFromItsHub()
        {
            Character troll = BackpackHomeTests.Worker(true, out var worn);
            // The hub sits 20 m on the negative x side, so exploring away from it should carry the
            // troll toward positive x.
            ZDO hub = BackpackHomeTests.Hub(troll.transform.position + new Vector3(-20f, 0f, 0f));
            try
            {
                // ExploreStepsTotal is a static running count shared by every troll and test, so
                // only its rise from this snapshot is checked.
                int steps = TrollFarmer.ExploreStepsTotal;
                Vector3 from = troll.transform.position;
                Assert.True(TrollOrderService.Send(new FarmFocusCommand(troll, "Wood")));
                World.Frames(500);
                Assert.True(TrollFarmer.ExploreStepsTotal > steps);
                // A gain of more than 20 m in x within 500 frames shows the troll moved to the
                // side away from the hub.
                Assert.True(troll.transform.position.x - from.x > 20f);
            }
            finally { BackpackHomeTests.NoHub(hub); BackpackHomeTests.Done(troll, worn); }
        }

        /// <summary>
        /// With a manual order (auto false) exactly one notice must appear, and with an automatic
        /// one none. This holds even though the troll finds a tree and then loses it, so the loop
        /// runs out of work twice.
        /// </summary>
        [Theory]
        [InlineData(false, 1)]
        [InlineData(true, 0)]
        public void TheNothingToFarmNoticeShowsOnceAndOnlyForAnOrderThatIsNotAutomatic(bool auto, int notices)
        {
            Character troll = BackpackHomeTests.Worker(true, out var worn);
            // Messages already on screen are counted first so that Skip inspects only the ones
            // raised by this test.
            int shown = MessageHud.instance.m_shown.Count;
            GameObject tree = null;
            try
            {
                // The order is sent before any tree exists, so the first scan comes up empty.
                Assert.True(TrollOrderService.Send(new FarmFocusCommand(troll, "Wood", auto)));
                World.Frames(10);
                tree = Object.Instantiate(ZNetScene.instance.GetPrefab("Beech1"), troll.transform.position + new Vector3(25f, 0f, 8f), Quaternion.identity);
                // Waits up to 1500 frames for the farmer to switch to the new tree and stops
                // waiting as soon as it does.
                for (int i = 0; i < 1500 && troll.GetComponent<TrollFarmer>().Target != tree; i++) World.Frames(1);
                Assert.Same(tree, troll.GetComponent<TrollFarmer>().Target);
                World.Remove(tree.transform); // found and lost: nothing to farm again
                // The 1200 frames leave room for the farmer to search again and give up before the
                // notices are counted.
                World.Frames(1200);
                Assert.Equal(notices, MessageHud.instance.m_shown.Skip(shown).Count(m => m.Contains("found nothing to farm")));
            }
            finally { BackpackHomeTests.Done(troll, worn, tree?.transform); }
        }

        [Fact]
        public void ExploreRulesTurnAwayFromSpentPlacesAndTheZoneEdge()
        {
            // StartHeading with 5 as its second argument and zeros elsewhere is expected to give
            // 90 degrees, to three decimals. Next, with a predicate that treats every x above 59
            // as true, is expected to succeed with heading 30. A start at x 900 with 100 as the
            // sixth argument is expected to fail.
            Assert.Equal(90f, ExploreRules.StartHeading(0f, 5f, 0f, 0f, 0f), 3);
            Assert.True(ExploreRules.Next(0f, 0f, 0f, 0f, 0f, 950f, (x, z) => x > 59f, out float nx, out float nz, out float h));
            Assert.Equal(30f, h);
            Assert.False(ExploreRules.Next(900f, 0f, 0f, 0f, 0f, 100f, null, out nx, out nz, out h));
        }

        /// <summary>
        /// The rows walk the gate's priority order: each row clears the flag that decided the row
        /// before, so the next check in line takes over. The third row shows that while unloading,
        /// a follow order no longer gives StopFollow, and fighting decides instead.
        /// </summary>
        [Theory]
        [InlineData(false, true, false, true, true, true, true, FarmAction.Stop)]
        [InlineData(true, true, false, true, true, true, true, FarmAction.StopFollow)]
        [InlineData(true, true, true, true, true, true, true, FarmAction.YieldToFight)]
        [InlineData(true, false, false, true, true, true, true, FarmAction.YieldToFight)]
        [InlineData(true, false, false, false, true, true, true, FarmAction.RecoveryDrives)]
        [InlineData(true, false, false, false, false, true, true, FarmAction.CheckFull)]
        [InlineData(true, false, false, false, false, false, true, FarmAction.GoHome)]
        [InlineData(true, false, false, false, false, false, false, FarmAction.NoWeapon)]
        public void FarmGateOrder(bool alive, bool follow, bool unloading, bool fighting, bool recovery, bool fullDue, bool home, object want)
        {
            // Home and HasWeapon take the same argument. The last row, with home false, therefore
            // also lacks a weapon and gets NoWeapon, while home true with nothing earlier set
            // gives GoHome.
            var i = new FarmGateInput { Alive = alive, FollowOrder = follow, Unloading = unloading, Fighting = fighting,
                RecoveryBusy = recovery, FullCheckDue = fullDue, Home = home, HasWeapon = home };
            Assert.Equal(want, FarmGateRules.Decide(i));
        }

        [Fact]
        public void FarmGateFallsThroughRecoveryAndTheFullCheckOnly()
        {
            // Recovery and the full check are both due. Without drops one action's claim so Decide
            // can be asked what comes next, and with both dropped and a weapon held the answer is
            // Work.
            var i = new FarmGateInput { Alive = true, RecoveryBusy = true, FullCheckDue = true, HasWeapon = true };
            Assert.Equal(FarmAction.CheckFull, FarmGateRules.Decide(i.Without(FarmAction.RecoveryDrives)));
            Assert.Equal(FarmAction.Work, FarmGateRules.Decide(i.Without(FarmAction.RecoveryDrives).Without(FarmAction.CheckFull)));
            // GoHome ends the decision, while CheckFull may let the gate carry on to a later
            // action.
            Assert.False(FarmGateRules.MayFallThrough(FarmAction.GoHome));
            Assert.True(FarmGateRules.MayFallThrough(FarmAction.CheckFull));
        }

        /// <summary>
        /// Distance 2 against reach 2 arrives outright. At distance 3 it arrives only with stuck
        /// above 0.5 (0.6 arrives, 0.5 walks), and at 3.1 even 9 s stuck still walks. While
        /// stepping, the answer is Stepping at any distance.
        /// </summary>
        [Theory]
        [InlineData(true, 9f, 2f, 0f, ApproachAction.Stepping)]
        [InlineData(false, 2f, 2f, 0f, ApproachAction.AtTarget)]
        [InlineData(false, 3f, 2f, 0.6f, ApproachAction.AtTarget)]
        [InlineData(false, 3f, 2f, 0.5f, ApproachAction.Walk)]
        [InlineData(false, 3.1f, 2f, 9f, ApproachAction.Walk)]
        public void ApproachArrivesInReachOrCloseAndStalled(bool stepping, float distance, float reach, float stuck, object want)
        {
            Assert.Equal(want, ApproachRules.Decide(stepping, distance, reach, stuck));
        }

        [Fact]
        public void SwingLadderStepsForwardAfterTwoDrySwingsAndGivesUpOnTheFourthTry()
        {
            var ladder = new SwingLadder();
            var seen = new List<SwingAction>();
            // The 30-call cap keeps the loop finite if GiveUp never comes; otherwise it stops on
            // the first GiveUp.
            for (int n = 0; n < 30 && (seen.Count == 0 || seen[seen.Count - 1] != SwingAction.GiveUp); n++)
            {
                SwingAction a = ladder.Next(5);
                seen.Add(a);
                // Swung is reported back only for a Swing answer.
                if (a == SwingAction.Swing) ladder.Swung();
            }
            // With 5 on every call the pattern is two swings then a step forward, three times
            // over, then two more swings and GiveUp on the fourth round.
            Assert.Equal("SSFSSFSSFSSG", string.Concat(seen.ConvertAll(a => a == SwingAction.GiveUp ? "G" : a == SwingAction.StepForward ? "F" : "S")));
            // After Reset, two swings at 1 followed by a call at 2 still answer Swing and leave
            // Dry at 0, unlike the repeated 5 above.
            ladder.Reset();
            ladder.Next(1); ladder.Swung(); ladder.Next(1); ladder.Swung();
            Assert.Equal(SwingAction.Swing, ladder.Next(2));
            Assert.Equal(0, ladder.Dry);
        }

        [Fact]
        public void TargetRulesSeeAFriendInTheWayAndPassItOnTheFarSide()
        {
            // Me at the origin and the goal 10 m along x. A friend at (3, 1.8) counts as in the
            // way, and one at (-1, 0) behind me does not.
            GroundPoint me = new GroundPoint(0f, 0f), goal = new GroundPoint(10f, 0f);
            Assert.True(TargetRules.Blocked(me, goal, new GroundPoint(3f, 1.8f), TargetRules.Ahead, TargetRules.HalfWidth));
            Assert.False(TargetRules.Blocked(me, goal, new GroundPoint(-1f, 0f), TargetRules.Ahead, TargetRules.HalfWidth));
            // Around a friend at (3, 1) with 4 as the last argument, the waypoint is expected at
            // (4, -3), on the far side of the line from the friend.
            var w = TargetRules.Waypoint(me, goal, new GroundPoint(3f, 1f), 4f);
            Assert.Equal((4f, -3f), (w.X, w.Z));
            // A 4 m leg is expected to take 1.6 s, which is 2.5 m per second.
            Assert.Equal(1.6f, TargetRules.LegSeconds(4f), 3);
            Assert.False(TargetRules.HeldByOther(2, 10f, 1, 16f, 6f));
        }

        [Fact]
        public void TargetSelectionPrefersTheNearerRangeOverTheBetterGoal()
        {
            // Ranges form the outer loop. At range 20, Copper fails and Wood passes, so the hit is
            // range 0 and goal 1, even though Copper would pass at range 50.
            var hit = TargetSelection.FirstHit(new[] { 20f, 50f }, new[] { "Copper", "Wood" }, (r, g) => g == "Wood" || r > 30f);
            Assert.Equal((0, 1), (hit.Value.RangeIndex, hit.Value.GoalIndex));
            // When no pair passes, FirstHit returns an Ignored status in place of a value.
            Assert.Equal(ResponseStatus.Ignored, TargetSelection.FirstHit(new[] { 20f }, new[] { "x" }, (r, g) => false).Status);
        }

        /// <summary>
        /// Builds each input as a living owner, so the pipeline's status checks pass and Value
        /// holds the decision.
        /// </summary>
        static RecoveryDecision Step(RecoveryPipeline p, float now, float stuck, bool rageable = false, bool legDone = false,
            bool cliff = false, bool ledgeOk = false, bool ledgeDone = false, float sustained = 0f)
            => p.Evaluate(new RecoveryInput { Now = now, StuckSeconds = stuck, SustainedSeconds = sustained, Rageable = rageable, LegDone = legDone,
                CliffAhead = cliff, LedgeOk = ledgeOk, LedgeDone = ledgeDone, IsAlive = true, IsOwner = true }).Value;

        [Fact]
        public void RecoveryRagesThenDetoursTwiceThenWalksTheLedgeThenFailsTheCycle()
        {
            var p = new RecoveryPipeline();
            // 2.9 s stuck is still below the point where anything starts; at 3 s, with rage
            // possible, rage begins at time 1.
            Assert.Equal(RecoveryCmd.None, Step(p, 0f, 2.9f, rageable: true).Command);
            Assert.Equal(RecoveryCmd.StartRage, Step(p, 1f, 3f, rageable: true).Command);
            Assert.Equal(RecoveryCmd.None, Step(p, 5.9f, 9f).Command);
            // Rage ends at time 6, five seconds after it began, and not yet at 5.9.
            Assert.Equal(RecoveryCmd.EndRage, Step(p, 6f, 9f).Command);
            // The first detour is numbered 1 and goes right, even though rage is on offer again.
            var d = Step(p, 7f, 9f, rageable: true, ledgeOk: true);
            Assert.Equal((RecoveryCmd.StartLeg, RecoveryStage.Leg, 1, Side.Right), (d.Command, d.Stage, d.DetourNumber, d.LegSide));
            Assert.Equal(RecoveryCmd.EndLeg, Step(p, 8f, 9f, legDone: true).Command);
            d = Step(p, 9f, 9f, ledgeOk: true);
            Assert.Equal((RecoveryCmd.StartLeg, 2, Side.Right), (d.Command, d.DetourNumber, d.LegSide));
            d = Step(p, 10f, 9f, legDone: true);
            // After the second detour's first leg, its next leg, numbered 1, goes left.
            Assert.Equal((RecoveryCmd.StartLeg, 1, Side.Left), (d.Command, d.Leg, d.LegSide));
            Assert.Equal(RecoveryCmd.EndLeg, Step(p, 11f, 9f, legDone: true).Command);
            // With both detours spent the ledge walk comes next, and once it ends the cycle fails
            // even with rage and ledge still available.
            Assert.Equal(RecoveryCmd.StartLedge, Step(p, 12f, 9f, ledgeOk: true).Command);
            Assert.Equal(RecoveryCmd.EndLedge, Step(p, 14f, 9f, ledgeDone: true).Command);
            Assert.Equal(RecoveryCmd.CycleFailed, Step(p, 15f, 9f, rageable: true, ledgeOk: true).Command);
            // Ten seconds of sustained progress reset the cycle.
            Assert.Equal(RecoveryCmd.CycleReset, Step(p, 16f, 9f, sustained: 10f).Command);
            p.BeginCycle(1);
            // After BeginCycle(1) the decision reports the left side.
            Assert.Equal(Side.Left, Step(p, 20f, 9f).LegSide);
        }

        [Fact]
        public void RecoveryTakesTheLedgeAtOnceForACliffAndOnlyForTheLivingOwner()
        {
            var p = new RecoveryPipeline();
            // A cliff ahead with a usable ledge skips rage and detours and goes straight to
            // StartLedge at the 3 s mark.
            Assert.Equal(RecoveryCmd.StartLedge, Step(p, 0f, 3f, cliff: true, ledgeOk: true).Command);
            // A dead non-owner is Ignored, while a living non-owner is Rejected.
            Assert.Equal(ResponseStatus.Ignored, p.Evaluate(new RecoveryInput { IsAlive = false, IsOwner = false }).Status);
            Assert.Equal(ResponseStatus.Rejected, p.Evaluate(new RecoveryInput { IsAlive = true, IsOwner = false }).Status);
        }

        [Fact]
        public void TheBookBlacklistsAGoalAfterTwoFailedCycles()
        {
            var book = new RecoveryBook();
            // Failures are kept per name and pair of numbers. The second failed cycle on ("t", 1,
            // 2), at time 1, blacklists it until between 120.9 and 121, which is 120 s later.
            Assert.False(book.CycleFailed("t", 1, 2, 0f, true));
            Assert.True(book.CycleFailed("t", 1, 2, 1f, true));
            Assert.True(book.IsBlacklisted("t", 1, 2, 120.9f));
            Assert.False(book.IsBlacklisted("t", 1, 2, 121f));
            // With false as the last argument, two failures on (3, 3) never blacklist it.
            book.CycleFailed("t", 3, 3, 0f, false);
            Assert.False(book.CycleFailed("t", 3, 3, 0f, false));
        }

        [Fact]
        public void StuckRulesClassifyPickAndChooseTheDetour()
        {
            Assert.Equal(Obstruction.PlayerBuilt, StuckRules.Classify(true, false, false, true, true));
            Assert.Equal(Obstruction.Protected, StuckRules.Classify(true, false, true, false, true));
            // With all five flags false, Classify gives Indestructible.
            Assert.Equal(Obstruction.Indestructible, StuckRules.Classify(false, false, false, false, false));
            // Rock_3, with false and a drop list of Stone and an empty entry, counts as plain
            // rock; rock4_copper with true does not.
            Assert.True(StuckRules.IsPlainRock("Rock_3", false, new[] { "Stone", "" }));
            Assert.False(StuckRules.IsPlainRock("rock4_copper", true, null));
            // Heading 0 and side Right give the unit vector along +x.
            StuckRules.Direction(0f, 2f, Side.Right, out float dx, out float dz);
            Assert.Equal((1f, 0f), (dx, dz));
            // From {2, 3, 9} the candidate at index 1 is picked, and a lone 0.9 gives -1 for none.
            Assert.Equal(1, StuckRules.PickCandidate(new[] { 2f, 3f, 9f }));
            Assert.Equal(-1, StuckRules.PickCandidate(new[] { 0.9f }));
            // Three leading true entries before the first false give 3 m, even with 10 available.
            Assert.Equal(3f, StuckRules.PlanMetres(new[] { true, true, true, false, true }, 10f));
            // With Right preferred and 2 set against 5, the side switches to Left and m is set;
            // against 1.5 it stays Right.
            Assert.Equal(Side.Left, StuckRules.ChooseSide(Side.Right, 2f, 5f, out float m));
            Assert.Equal(Side.Right, StuckRules.ChooseSide(Side.Right, 2f, 1.5f, out m));
            Assert.False(StuckRules.LegDone(9f, 10f, 7.9f, 1.4f));
            Assert.True(StuckRules.HeadOn(new GroundPoint(0f, 0f), new GroundPoint(1f, 0f), new GroundPoint(3f, 0f), new GroundPoint(-1f, 0f)));
        }

        [Fact]
        public void ProgressMeterSeparatesStuckFromSustainedProgress()
        {
            var m = new ProgressMeter();
            // Reset at 20. An update to 19.9 marked true, then the same position marked false,
            // leaves 1 s stuck from the false update.
            m.Reset(20f);
            m.Update(19.9f, 1f, true);
            m.Update(19.9f, 1f, false);
            Assert.Equal(1f, m.StuckSeconds);
            // A true update to 19 clears the stuck time, and the two true updates add up to 2 s
            // sustained.
            m.Update(19f, 1f, true);
            Assert.Equal(0f, m.StuckSeconds);
            Assert.Equal(2f, m.SustainedSeconds);
        }

        [Fact]
        public void PathAndClosestPointRules()
        {
            // Bush01 is pushed through, while beech_log with these flags is not.
            Assert.True(PathRules.PushThrough("Bush01", true, false, false, false, false));
            Assert.False(PathRules.PushThrough("beech_log", true, true, false, false, true));
            // A length of 10 at 90 scores 1.5, and at 60 with true it scores -1. A length of 2.9
            // scores float.MinValue, so it ranks below every other feeler.
            Assert.Equal(1.5f, PathRules.FeelerScore(10f, 90f, false), 3);
            Assert.Equal(-1f, PathRules.FeelerScore(10f, 60f, true), 3);
            Assert.Equal(float.MinValue, PathRules.FeelerScore(2.9f, 0f, false));
            Assert.False(ClosestPointRules.ExactSupported(ColliderShape.ConcaveMesh));
        }

        /// <summary>
        /// 40 m is the inclusive lower bound: 39.9 is TooClose, and 40 walks only inside the leash.
        /// An unknown spot is NoSpot even at 99 m.
        /// </summary>
        [Theory]
        [InlineData(false, 99f, true, ResumeDecision.NoSpot)]
        [InlineData(true, 39.9f, true, ResumeDecision.TooClose)]
        [InlineData(true, 40f, false, ResumeDecision.OutsideLeash)]
        [InlineData(true, 40f, true, ResumeDecision.Walk)]
        public void TripRulesResumeAtTheSpotOnlyWhenFarAndInTheLeash(bool known, float away, bool allowed, object want)
        {
            Assert.Equal(want, TripRules.Resume(known, away, allowed));
        }
    }
}
