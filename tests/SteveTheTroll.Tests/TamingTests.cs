/*
 * Covers taming trolls in the test world: a wild troll's countdown near a slipper wearer, its name
 * and arrival, and the health, armour and damage changes it gains. It also checks the speed
 * changes for running, wading and swimming and the limits that stop the countdown. The pure rules
 * behind these are checked directly through TamingRules and BreakRules with worked numbers. Tests
 * that wear items or change settings undo them in finally blocks, and god mode keeps the player
 * alive while a troll is near.
 */
using System.Collections.Generic;
using UnityEngine;
using System.Linq;
using SteveTheTroll.Features.Trolls.Home.Infrastructure;
using SteveTheTroll.Features.Trolls.Registry.Infrastructure;
using SteveTheTroll.Features.Trolls.Taming.Infrastructure;
using SteveTheTroll.Configuration;
using SteveTheTroll.Features.Trolls.Combat.Domain;
using SteveTheTroll.Features.Trolls.Taming.Domain;
using Xunit;

namespace SteveTheTroll.Tests
{
    public class TamingTests
    {
        [Fact]
        public void AWildTrollNearASlipperWearerCountsDownIsTamedNamedAndWalksToTheTamer()
        {
            Player p = World.Start();
            var slippers = World.Wear("STT_TrollSlippers");
            // Forgets trolls the registry lists as missing, so that earlier tests do not count
            // against the tamer.
            TrollRegistry.ForgetMissingForTests();
            p.SetGodMode(true);
            Character troll = World.SpawnTroll(40f, 0f);
            try
            {
                ZDO zdo = troll.GetComponent<ZNetView>().GetZDO();
                // The countdown is set to 7 s so the test can watch it fall to 4 before the troll
                // is tamed.
                zdo.Set(ZDOVars.s_tameTimeLeft, 7f);
                World.Frames(160);
                Assert.Equal(4f, zdo.GetFloat(ZDOVars.s_tameTimeLeft), 3);
                Assert.False(troll.IsTamed());
                Tameable tame = troll.GetComponent<Tameable>();
                Assert.Equal("$hud_tameinprogress", tame.GetStatusString());
                int shown = MessageHud.instance.m_shown.Count;
                // Frames run one at a time, at most 320, until the troll is tamed.
                for (int i = 0; i < 320 && !troll.IsTamed(); i++) World.Frames(1);
                Assert.True(troll.IsTamed());
                // The tamer's id and name are written to the troll's ZDO.
                Assert.Equal(p.GetPlayerID(), zdo.GetLong(TrollTaming.OwnerKey));
                Assert.Equal("Hilda", zdo.GetString(TrollTaming.OwnerNameKey));
                string name = tame.GetText();
                Assert.Matches("^(Steve|Spencer) \\d+$", name);
                // The arrival message uses the first word of the name and must be among the
                // messages shown after taming.
                Assert.Contains(MessageHud.instance.m_shown.Skip(shown), m => m.Contains(name.Split(' ')[0] + " is coming!"));
                World.Frames(1);
                Assert.Equal("$hud_tamehappy", tame.GetStatusString());
                Assert.StartsWith(name + " (", tame.GetHoverText());
                // While it walks to the tamer the second hover line offers Stay, and after arrival
                // it offers Follow.
                Assert.EndsWith("] Stay", tame.GetHoverText().Split('\n')[1]);
                Assert.NotNull(troll.GetComponent<TrollArrival>());
                Assert.Same(p.gameObject, troll.GetComponent<MonsterAI>().GetFollowTarget());
                // The TrollArrival component is removed when the walk ends; the test waits up to
                // 1000 frames for that.
                for (int i = 0; i < 1000 && troll.GetComponent<TrollArrival>() != null; i++) World.Frames(1);
                Assert.Null(troll.GetComponent<TrollArrival>());
                // The troll must end within 5.5 m of the player and stop following.
                Assert.True(Vector3.Distance(troll.transform.position, p.transform.position) <= 5.5f);
                Assert.Null(troll.GetComponent<MonsterAI>().GetFollowTarget());
                Assert.EndsWith("] Follow", tame.GetHoverText().Split('\n')[1]);
            }
            finally { p.SetGodMode(false); World.TakeOff(slippers); World.Remove(troll); }
        }

        // Tames the given troll through the game path, with the countdown cut short.
        static void Tame(Character troll)
        {
            Player p = World.Start();
            var slippers = World.Wear("STT_TrollSlippers");
            TrollRegistry.ForgetMissingForTests();
            p.SetGodMode(true);
            // 0.5 s left makes the countdown end within a few frames, and the loop is capped at
            // 400.
            troll.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_tameTimeLeft, 0.5f);
            try { for (int i = 0; i < 400 && !troll.IsTamed(); i++) World.Frames(1); }
            finally { p.SetGodMode(false); World.TakeOff(slippers); }
            // Asserted after the cleanup, so the slippers and god mode are undone even if taming
            // fails.
            Assert.True(troll.IsTamed());
        }

        static HitData Hit(float blunt, float fire)
        {
            var hit = new HitData();
            hit.m_damage.m_blunt = blunt;
            hit.m_damage.m_fire = fire;
            return hit;
        }

        [Fact]
        public void TamingTriplesHealthKeepsItsShareAndHardensTheTroll()
        {
            Character troll = World.SpawnTroll(60f, 0f);
            try
            {
                // 150 blunt takes 600 to 450, a 75 % share.
                troll.Damage(Hit(150f, 0f));
                Assert.Equal(600f, troll.GetMaxHealth());
                Assert.Equal(450f, troll.GetHealth());
                Tame(troll);
                World.Frames(2);
                // Taming triples the maximum from 600 to 1800 and keeps the share: 75 % of 1800 is
                // 1350.
                Assert.Equal(1800f, troll.GetMaxHealth());
                Assert.Equal(1350f, troll.GetHealth(), 1);
                // Run speed goes from 7 to 7 × 1.25 = 8.75.
                Assert.Equal(7f * 1.25f, troll.m_runSpeed, 3);
                troll.Damage(Hit(800f, 100f));
                // The tamed troll loses 800 of the 900 damage in this hit, 1350 to 550, and is not
                // staggered.
                Assert.Equal(550f, troll.GetHealth(), 1);
                Assert.False(troll.IsStaggering());
                var dwarf = Object.Instantiate(ZNetScene.instance.GetPrefab("Greydwarf"), troll.transform.position + new Vector3(2f, 0f, 0f), Quaternion.identity).GetComponent<Character>();
                dwarf.SetMaxHealth(10000f);
                // The greydwarf gets 10000 health so it survives; frames run until it is first
                // hit.
                for (int i = 0; i < 600 && dwarf.GetHealth() >= 10000f; i++) World.Frames(1);
                float left = dwarf.GetHealth(), blow = ((Humanoid)troll).GetCurrentWeapon().GetDamage().GetTotalDamage();
                World.Remove(dwarf);
                // The first hit takes three times the weapon's total damage.
                Assert.Equal(10000f - 3f * blow, left);
            }
            finally { World.Remove(troll); }
        }

        [Fact]
        public void ATamedTrollRunsFasterWadesAndSwimsFasterAndGetsItsVanillaSpeedsBackWhenNoLongerTamed()
        {
            Character troll = World.TamedTroll(20f, 0f), wild = World.SpawnTroll(-60f, 0f);
            ZoneSystem zone = ZoneSystem.instance;
            var set = new List<ItemDrop.ItemData>();
            try
            {
                World.Frames(2);
                // The animator runs at the same 1.25 factor as the movement.
                Assert.Equal(7f * 1.25f, troll.m_runSpeed, 3);
                Assert.Equal(1.25f, troll.GetComponentInChildren<Animator>().speed, 3);
                zone.m_waterLevel = 2f;
                World.Frames(2);
                // At water level 2 the troll wades, so run speed uses the wade factor instead of
                // 1.25.
                Assert.Equal(7f * ModSettings.WadeFactor.Value, troll.m_runSpeed, 3);
                zone.m_waterLevel = 4f;
                World.Frames(2);
                Assert.True(troll.IsSwimming());
                // Swimming speed lies between the base 2 plus the follow advantage and 7 times the
                // swim-run factor.
                Assert.InRange(troll.m_swimSpeed, 2f + ModSettings.SwimFollowAdvantage.Value, 7f * ModSettings.SwimRunFactor.Value);
                Assert.Equal(ModSettings.SwimAcceleration.Value, troll.m_swimAcceleration);
                // The wild troll at -60 m keeps the game's swim speed of 2 and run speed of 7.
                Assert.Equal(2f, wild.m_swimSpeed);
                Assert.Equal(7f, wild.m_runSpeed);
                zone.m_waterLevel = -100f;
                World.Frames(2);
                Assert.Equal(7f * 1.25f, troll.m_runSpeed, 3);
                set.AddRange(new[] { "STT_TrollSlippers", "STT_CostumeHelmet", "STT_CostumeChest", "STT_CostumeLegs" }.Select(World.Wear));
                World.Frames(2);
                Assert.Equal(7f * 1.25f * 0.5f, troll.m_runSpeed, 3); // the set worn and no hub within 1250 m: half speed
                // Untaming hands back the game's run speed of 7, swim speed of 2 and swim
                // acceleration of 0.05.
                troll.SetTamed(false);
                World.Frames(2);
                Assert.Equal(7f, troll.m_runSpeed);
                Assert.Equal(2f, troll.m_swimSpeed);
                Assert.Equal(0.05f, troll.m_swimAcceleration);
            }
            finally { zone.m_waterLevel = -100f; set.ForEach(World.TakeOff); World.Remove(troll); World.Remove(wild); }
        }

        // With one own troll near, a wild troll counts down only under the set effect's limit of 5, and never past the global cap.
        [Theory]
        [InlineData(false, 15, false)]
        [InlineData(true, 15, true)]
        [InlineData(true, 1, false)]
        public void TheOwnTrollLimitAndTheGlobalCapStopTheCountdown(bool set, int cap, bool countsDown)
        {
            Player p = World.Start();
            Character own = World.TamedTroll(-100f, 0f), wild = null;
            var worn = new List<ItemDrop.ItemData> { World.Wear("STT_TrollSlippers") };
            if (set) foreach (string item in new[] { "STT_CostumeHelmet", "STT_CostumeChest", "STT_CostumeLegs" }) worn.Add(World.Wear(item));
            // The cap is set before the frames so it applies to the wild troll's countdown.
            ModSettings.GlobalTameCap.Value = cap;
            p.SetGodMode(true);
            try
            {
                // These frames let the own-troll list pick up the tamed troll before the wild one
                // spawns.
                World.Frames(110);
                wild = World.SpawnTroll(40f, 0f);
                wild.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_tameTimeLeft, 5f);
                World.Frames(200);
                // A countdown that runs drops 5 to 2; one that is stopped stays at 5.
                Assert.Equal(countsDown ? 2f : 5f, wild.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_tameTimeLeft), 3);
            }
            finally
            {
                // Reset puts the cap back to its default for later tests.
                ModSettings.GlobalTameCap.Reset();
                p.SetGodMode(false);
                worn.ForEach(World.TakeOff);
                World.Remove(own); World.Remove(wild);
            }
        }

        // Wearer out of range or unknown (-1): nothing; fewer own trolls near than the limit (at least 1): count down.
        [Theory]
        [InlineData(-1f, 0, 1, 0)]
        [InlineData(250f, 4, 5, 1)]
        [InlineData(10f, 5, 5, 0)]
        [InlineData(10f, 0, 0, 1)]
        public void AWildTrollCountsDownOnlyForAWearerInRangeUnderTheLimit(float wearer, int ownNear, int limit, int step)
            => Assert.Equal((TamingRules.Step)step, TamingRules.DecideWildLimit(wearer, 250f, ownNear, limit));

        [Fact]
        public void TheCountdownStopsAtZeroAndNamesTakeTheFirstFreeNumber()
        {
            // The countdown is clamped at zero, and a negative step leaves the value unchanged.
            Assert.Equal(2f, TamingRules.CountDown(5f, 3f));
            Assert.Equal(0f, TamingRules.CountDown(2f, 3f));
            Assert.Equal(5f, TamingRules.CountDown(5f, -3f));
            // Done only at exactly zero.
            Assert.True(TamingRules.Done(0f));
            Assert.False(TamingRules.Done(0.01f));
            // Percent is (total − left) / total, rounded down: 90 / 120 = 75; 0.1 left gives 99.9,
            // shown as 99; more left than total gives 0; a total of 0 gives 100.
            Assert.Equal(75, TamingRules.Percent(30f, 120f));
            Assert.Equal(99, TamingRules.Percent(0.1f, 120f));
            Assert.Equal(0, TamingRules.Percent(200f, 120f));
            Assert.Equal(100, TamingRules.Percent(5f, 0f));
            // Only names with the same first word take a number; null entries are skipped, so
            // Spencer 2 is the first free one. A null list gives 1.
            Assert.Equal("Spencer 2", TamingRules.NextName("Spencer", new[] { "Spencer 1", "Steve 2", null, "Spencer 3" }));
            Assert.Equal("Steve 1", TamingRules.NextName("Steve", null));
        }

        [Theory]
        [InlineData(HitData.DamageModifier.Normal, HitData.DamageModifier.Resistant)]
        [InlineData(HitData.DamageModifier.VeryResistant, HitData.DamageModifier.VeryResistant)]
        public void PierceAndSlashAreRaisedToAtLeastResistant(HitData.DamageModifier was, HitData.DamageModifier now)
            => Assert.Equal((int)now, TamingRules.AtLeastResistant((int)was));

        [Theory]
        [InlineData(1f, 1.25f, 1.25f)]
        [InlineData(1.2f, 1.25f, 1.2f)]
        [InlineData(0.005f, 1.25f, 0.005f)]
        [InlineData(1f, 0f, 1f)]
        public void OnlyTheStandardAnimationSpeedTakesTheFactor(float game, float factor, float shown)
            => Assert.Equal(shown, TamingRules.FreeAnimSpeed(game, factor));

        // Wading starts at the wade depth and ends 0.3 m above it; swimming is never wading but still moves at the wade factor.
        [Theory]
        [InlineData(false, 1.49f, false, false, 1.25f)]
        [InlineData(false, 1.5f, false, true, 3f)]
        [InlineData(false, 3f, true, false, 3f)]
        public void WadingHasAnExitMarginAndSwimmingMovesAtTheWadeFactor(bool was, float depth, bool swimming, bool wading, float factor)
        {
            // Not yet wading, 1.49 m stays dry and 1.5 m starts wading; swimming at 3 m is never
            // wading.
            Assert.Equal(wading, BreakRules.Wading(was, depth, 1.5f, swimming));
            // Wading or swimming picks the wade factor 3; otherwise the tamed factor 1.25 applies.
            Assert.Equal(factor, BreakRules.MoveFactor(wading || swimming, 1.25f, 3f));
        }

        [Theory]
        [InlineData(true, 1f, 3f, 3.5f)]
        [InlineData(true, 30f, 1f, 21f)]
        public void TheSwimSpeedFollowsThePlayerUpToRunTimesTheFactor(bool following, float player, float metres, float speed)
            => Assert.Equal(speed, BreakRules.SwimSpeed(2f, 7f, 3f, following, player, metres, 1.5f), 3);
    }
}
