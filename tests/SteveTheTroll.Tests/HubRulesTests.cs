/*
 * Pins the pure hub rules with fixed inputs and no world: placement limits, numbering, edge
 * distances, the work speed factor, unlock decisions, the assignment pipeline and the sign style's
 * text format. Each inline row sits at one boundary, so its numbers read as a worked example of
 * the rule.
 */
using System.Collections.Generic;
using SteveTheTroll.Features.Hubs.Application;
using SteveTheTroll.Features.Hubs.Domain;
using SteveTheTroll.Ui;
using Xunit;

namespace SteveTheTroll.Tests
{
    // The rules under J18/J19: HubRules, HubUnlockRules, the assignment pipeline and SignStyle's wire format.
    public class HubRulesTests
    {
        /// <summary>
        /// The int is cast to HubRules.Verdict. 0 is allowed, 2 is refused for a hub within 1000 m
        /// (999.9 and 0), and 1 for already owning ten. -1 as the nearest distance means there is
        /// no other hub, and exactly 1000 is allowed.
        /// </summary>
        [Theory]
        [InlineData(0, -1f, 0)]
        [InlineData(9, 1000f, 0)]
        [InlineData(0, 999.9f, 2)]
        [InlineData(0, 0f, 2)]
        [InlineData(10, -1f, 1)]
        public void PlacementAllowsTenHubsEachAtLeast1000MetresFromTheNext(int own, float nearest, int verdict)
            => Assert.Equal((HubRules.Verdict)verdict, HubRules.Check(own, nearest));

        [Fact]
        public void NumbersFillTheLowestGapAndTheNearestHubIsTheOwnersOnly()
        {
            // The lowest free number is taken: an empty list gives 1, {4, 1, 2} gives 3, and {2,
            // 3} gives 1.
            Assert.Equal(1, HubRules.NextNumber(new List<int>()));
            Assert.Equal(3, HubRules.NextNumber(new List<int> { 4, 1, 2 }));
            Assert.Equal(1, HubRules.NextNumber(new List<int> { 2, 3 }));
            long[] owners = { 7, 8, 7, 7 };
            float[] edges = { 50f, 1f, 20f, 20f };
            // For owner 7, index 1 at 1 m is skipped because it belongs to owner 8, and of the two
            // ties at 20 m the first, index 2, wins. An owner with no hubs gets -1 and -1 m.
            Assert.Equal(2, HubRules.NearestOwned(7, owners, edges, out float d));
            Assert.Equal(20f, d);
            Assert.Equal(-1, HubRules.NearestOwned(9, owners, edges, out d));
            Assert.Equal(-1f, d);
        }

        /// <summary>
        /// EdgeDistance takes 15.5 m off a centre distance and stops at zero: 10 gives 0 and 115.5
        /// gives 100. EdgeToEdge takes off two 15.5 m radii: 115.5 gives 84.5.
        /// </summary>
        [Theory]
        [InlineData(10f, 0f, 0f)]
        [InlineData(115.5f, 100f, 84.5f)]
        public void DistancesCountFromTheHubsEdge(float centre, float fromEdge, float edgeToEdge)
        {
            Assert.Equal(fromEdge, HubRules.EdgeDistance(centre), 3);
            Assert.Equal(edgeToEdge, HubRules.EdgeToEdge(centre), 3);
        }

        /// <summary>
        /// The factor 1.25 halves to 0.625 only with hubs on, the set worn, and the nearest hub
        /// absent (-1) or farther than 1250 m. At exactly 1250 it stays whole.
        /// </summary>
        [Theory]
        [InlineData(false, true, -1f, 1.25f)]
        [InlineData(true, false, -1f, 1.25f)]
        [InlineData(true, true, -1f, 0.625f)]
        [InlineData(true, true, 1250f, 1.25f)]
        [InlineData(true, true, 1250.5f, 0.625f)]
        public void WorkIsHalvedOnlyWithHubsOnTheSetWornAndNoHubWithin1250Metres(bool hubsOn, bool set, float nearest, float expected)
            => Assert.Equal(expected, HubRules.SpeedFactor(1.25f, hubsOn, set, nearest), 4);

        /// <summary>
        /// The prefab name counts alone or followed by a space and a suffix, such as Unity's (1)
        /// for a copy; a longer name or an empty one does not.
        /// </summary>
        [Theory]
        [InlineData("STT_TrollHub", true)]
        [InlineData("STT_TrollHub (1)", true)]
        [InlineData("STT_TrollHubX", false)]
        [InlineData("", false)]
        public void TheHubIsKnownByItsPrefabNameBeforeAnySuffix(string objectName, bool hub)
            => Assert.Equal(hub, HubUnlockRules.IsHub(objectName, "STT_TrollHub"));

        [Fact]
        public void OnlyTheFirstActiveSetUnlocksAndOnlyTheHubsIsKnownAnswerIsReplaced()
        {
            // The hub unlocks only when it is not unlocked already and the set is active.
            Assert.True(HubUnlockRules.ShouldUnlock(false, true));
            Assert.False(HubUnlockRules.ShouldUnlock(true, true));
            Assert.False(HubUnlockRules.ShouldUnlock(false, false));
            // The rows fit this pattern: with the second argument false the first comes back
            // unchanged, and with it true the answer is true only when the third and fourth both
            // are.
            Assert.False(HubUnlockRules.KnownAnswer(true, true, true, false));
            Assert.True(HubUnlockRules.KnownAnswer(false, true, true, true));
            Assert.False(HubUnlockRules.KnownAnswer(false, true, false, true));
            Assert.True(HubUnlockRules.KnownAnswer(true, false, true, false));
        }

        /// <summary>
        /// Hubs off or owner 0 fail. A pick at a known distance wins, and a pick at -1 falls to the
        /// nearest when auto is on. With auto off and no pick the result fails, while no hub at all
        /// succeeds with 0.
        /// </summary>
        [Theory]
        [InlineData(false, 1L, 2, 5f, 1, 3f, true, false, 0)]
        [InlineData(true, 0L, 2, 5f, 1, 3f, true, false, 0)]
        [InlineData(true, 1L, 2, 5f, 1, 3f, true, true, 2)]
        [InlineData(true, 1L, 2, -1f, 1, 3f, true, true, 1)]
        [InlineData(true, 1L, 0, -1f, 1, 3f, false, true, 0)]
        [InlineData(true, 1L, 0, -1f, 0, -1f, true, true, 0)]
        public void AssignmentTakesThePickWhileItsHubExistsElseTheNearestWithAutoElseTheBed(
            bool hubsOn, long owner, int manual, float manualDistance, int nearest, float nearestDistance, bool auto, bool success, int hub)
        {
            var r = new HubAssignmentPipeline(null).Evaluate(new HubAssignmentInput(hubsOn, owner, manual, manualDistance, nearest, nearestDistance, auto));
            Assert.Equal(success, r.IsSuccess);
            if (success) Assert.Equal(hub, r.Value);
        }

        [Fact]
        public void AStyleSurvivesItsWireFormIncludingSeparatorsInTheFontName()
        {
            // The font name contains |, = and %, so the round trip must survive the separators of
            // the wire form.
            var s = new SignStyle { Font = "My|Font=50%", Bold = true, Upper = true, Align = 'r', Color = "#A0B0C0", Spacing = 12.5f };
            s.Letters[0] = "#FF0000";
            s.Letters[3] = "#00FF00";
            var problems = new List<string>();
            SignStyle back = SignStyle.Parse(s.Serialize(), problems);
            Assert.Empty(problems);
            // Serializing the parsed copy must give the same text, and only letters 0 and 3 keep
            // their colours.
            Assert.Equal(s.Serialize(), back.Serialize());
            Assert.Equal("My|Font=50%", back.Font);
            Assert.Equal(12.5f, back.Spacing);
            Assert.Equal(new[] { 0, 3 }, back.Letters.Keys);
        }

        [Fact]
        public void ParsingKeepsWhatIsGoodAndReportsTheRest()
        {
            var problems = new List<string>();
            // Five problems are reported while the good parts are kept. The bad colour falls back
            // to white, only letter 1 keeps its colour, and sp=2,5 reads the comma as a decimal
            // point to give 2.5.
            SignStyle s = SignStyle.Parse("v1|col=zzz|lc=1:#ff0000,x:#00FF00,2:nope|foo=1|sp=2,5|al=left|b|size=3", problems);
            Assert.Equal(5, problems.Count);
            Assert.Equal("#FFFFFF", s.Color);
            Assert.Equal(new[] { 1 }, s.Letters.Keys);
            Assert.Equal("#FF0000", s.Letters[1]);
            Assert.Equal(2.5f, s.Spacing);
            Assert.Equal('c', s.Align);
            // Spacing is capped at 50.
            Assert.Equal(50f, SignStyle.Parse("v1|sp=999").Spacing);
            problems.Clear();
            // When the version tag is not first, nothing is parsed and the only problem reported
            // is the missing tag.
            Assert.False(SignStyle.Parse("b=1|v1", problems).Bold);
            Assert.Equal(new[] { "no version tag" }, problems);
        }
    }
}
