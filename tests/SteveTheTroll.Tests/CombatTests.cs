/*
 * The order, defence, counter-attack, piece-damage and no-hit rules are driven through the running
 * game here, with real players, tamed trolls, creatures and built pieces in a live world. Each
 * test saves global state first: the player's bed, god mode, settings, fake input, guard memory
 * and the message count. It then advances frames with World.Frames and restores everything in a
 * finally block, so later tests start clean. Spawn and Bed are shared helpers, and other test
 * classes use them too. The bed is cleared in most tests because it also centres a no-hit zone
 * that would stop the troll swinging.
 */
using System.Linq;
using SteveTheTroll.Configuration;
using SteveTheTroll.Features.Trolls.Combat.Infrastructure;
using SteveTheTroll.Features.Trolls.Farming.Infrastructure;
using SteveTheTroll.Features.Trolls.Orders.Infrastructure;
using UnityEngine;
using Xunit;

namespace SteveTheTroll.Tests
{
    // J11 orders and J12 defence and combat, through the game's own paths.
    public class CombatTests
    {
        /// <summary>
        /// Places the prefab offset from the player's position and returns its Character. If the
        /// prefab has no Character, the result is null.
        /// </summary>
        internal static Character Spawn(string prefab, float dx, float dz) =>
            Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), World.Start().transform.position + new Vector3(dx, 0f, dz), Quaternion.identity)
                .GetComponent<Character>();

        // Sets (or with null clears) the player's bed, the custom spawn point; returns the one it replaces.
        internal static Vector3? Bed(Vector3? at)
        {
            // The custom spawn point is a private profile field, read and written through
            // reflection. A null value means no bed.
            var field = HarmonyLib.AccessTools.Field(typeof(PlayerProfile), "m_customSpawnPoint");
            var was = (Vector3?)field.GetValue(Game.instance.GetPlayerProfile());
            field.SetValue(Game.instance.GetPlayerProfile(), at);
            // The old value is returned so a finally block can hand it back to Bed and restore the
            // profile.
            return was;
        }

        /// <summary>
        /// Skips the messages already shown before the test, so an assertion sees only the notices
        /// this test caused.
        /// </summary>
        static string[] Shown(int from) => MessageHud.instance.m_shown.Skip(from).ToArray();

        [Theory]
        [InlineData("Greydwarf", "attacks")]
        [InlineData("Beech1", "goes to break")]
        [InlineData("", "goes to farm")]
        [InlineData("MineRock_Tin", "goes to break")] // through the look ray from inside a hub's no-spawn sphere
        public void TheAttackKeySendsTheNearestOwnTrollAtWhatTheCrosshairIsOn(string aimed, string notice)
        {
            Player p = World.Start();
            // Clearing the bed removes its no-hit zone, which would otherwise keep the troll from
            // swinging near the start point.
            var bed = Bed(null);
            Character troll = World.TamedTroll(6f, 0f);
            var slippers = World.Wear("STT_TrollSlippers"); // without them the troll is sent home
            // Three kinds of aim are built. A Greydwarf is placed 33 m ahead; a prefab is placed
            // 12 m ahead; or an empty object is placed 60 m up, so the aim lands on nothing and
            // the troll farms.
            GameObject thing = aimed == "Greydwarf" ? Spawn(aimed, 0f, 33f).gameObject // out of sight of both (30 m), within the chase range (40 m)
                : aimed.Length > 0 ? Object.Instantiate(ZNetScene.instance.GetPrefab(aimed), p.transform.position + new Vector3(0f, 0f, 12f), Quaternion.identity)
                : new GameObject("sky") { transform = { position = p.transform.position + new Vector3(0f, 60f, 12f) } };
            // Only the MineRock row gets a hub 20 m behind the player. For it the player really
            // looks at the rock, and no aim override is set, so the real look ray is what finds
            // the target.
            ZDO hub = aimed == "MineRock_Tin" ? BackpackHomeTests.Hub(p.transform.position + new Vector3(0f, 0f, -20f)) : null;
            if (hub != null) p.SetLookDir(thing.transform.position - p.GetEyePoint());
            // God mode keeps the player alive while the creature and troll fight near him.
            p.SetGodMode(true);
            int shown = MessageHud.instance.m_shown.Count;
            try
            {
                // One frame runs before the press, so the troll and the aimed object are settled
                // when the order arrives.
                World.Frames(1);
                TrollOrders.FakePresses = 1;
                if (hub == null) TrollOrders.AimOverride = thing;
                World.Frames(1);
                // The fake press must be used up within that frame, which shows the key handler
                // ran.
                Assert.Equal(0, TrollOrders.FakePresses);
                Assert.Contains(Shown(shown), m => m.Contains(notice));
                var farmer = troll.GetComponent<TrollFarmer>();
                if (aimed == "Greydwarf")
                {
                    var dwarf = thing.GetComponent<Character>();
                    Assert.Equal("Greydwarf", TrollGuard.ForcedName(troll));
                    Assert.Same(dwarf, troll.GetComponent<TrollChase>().Target);
                    // Waits up to 1000 frames for the fight. A destroyed Unity object compares
                    // equal to null, which is what ends the loop.
                    for (int i = 0; i < 1000 && dwarf != null; i++) World.Frames(1);
                    Assert.True(dwarf == null, "the troll did not kill the creature");
                }
                else if (aimed.Length > 0) Assert.Same(thing, farmer.Target);
                else Assert.NotNull(farmer);
            }
            finally
            {
                p.SetGodMode(false);
                World.TakeOff(slippers);
                TrollOrders.ResetTestInput();
                TrollGuard.Forget(troll);
                // Networked objects are removed through World.Remove, and the plain sky object is
                // simply destroyed.
                if (thing.GetComponent<ZNetView>() != null) World.Remove(thing.transform); else Object.Destroy(thing);
                if (hub != null) BackpackHomeTests.NoHub(hub);
                World.Remove(troll);
                Bed(bed);
                // One more frame lets the pending destroys take effect before the next test.
                World.Frames(1);
            }
        }

        /// <summary>
        /// Builds a tool-tier-2 hit with only blunt damage, credited to the given attacker, so the
        /// game's hit handling sees who struck.
        /// </summary>
        static HitData HitBy(Character attacker, float blunt)
        {
            var hit = new HitData { m_toolTier = 2 };
            hit.m_damage.m_blunt = blunt;
            hit.SetAttacker(attacker);
            return hit;
        }

        [Fact]
        public void ACreatureHittingTheOwnerIsTakenOnByTheOwnTrollWhichRages()
        {
            Player p = World.Start();
            var bed = Bed(null);
            Character troll = World.TamedTroll(6f, 0f);
            var slippers = World.Wear("STT_TrollSlippers");
            // At 45 m the creature starts well away, so it is the hit and not proximity that must
            // make the troll respond.
            Character dwarf = Spawn("Greydwarf", 0f, 45f);
            p.SetGodMode(true);
            int shown = MessageHud.instance.m_shown.Count;
            try
            {
                World.Frames(1);
                // Before the hit there is no forced target, which proves the later one comes from
                // the hit.
                Assert.Equal("", TrollGuard.ForcedName(troll));
                // The player is damaged with the creature named as attacker, and the troll's
                // reaction takes effect immediately, without a frame.
                p.Damage(HitBy(dwarf, 5f));
                Assert.Equal("Greydwarf", TrollGuard.ForcedName(troll));
                Assert.Same(dwarf, troll.GetComponent<MonsterAI>().GetTargetCreature());
                Assert.NotNull(troll.GetComponent<TrollRage>());
                Assert.Contains(Shown(shown), m => m.Contains("Hilda is under attack"));
            }
            finally
            {
                p.SetGodMode(false);
                World.TakeOff(slippers);
                TrollGuard.Forget(troll);
                World.Remove(dwarf);
                World.Remove(troll);
                Bed(bed);
                World.Frames(1);
            }
        }

        /// <summary>
        /// A creature 20 m off is left to hunt the player for 40 frames. The troll should force it
        /// as a target only when the slippers are worn.
        /// </summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ACreatureHuntingTheOwnerIsTakenOnByANearOwnTrollWhileHeWearsTheSlippers(bool slippersOn)
        {
            Player p = World.Start();
            var bed = Bed(null);
            Character troll = World.TamedTroll(6f, 0f);
            // With slippers off, the reference stays null, and the cleanup skips taking them off.
            var slippers = slippersOn ? World.Wear("STT_TrollSlippers") : null;
            Character dwarf = Spawn("Greydwarf", 0f, 20f);
            p.SetGodMode(true);
            try
            {
                World.Frames(40);
                Assert.Equal(slippersOn ? "Greydwarf" : "", TrollGuard.ForcedName(troll));
            }
            finally
            {
                p.SetGodMode(false);
                if (slippers != null) World.TakeOff(slippers);
                TrollGuard.Forget(troll);
                World.Remove(dwarf);
                World.Remove(troll);
                Bed(bed);
                World.Frames(1);
            }
        }

        [Fact]
        public void AnOwnTrollHitByACreatureSlamsBackThenIgnoresHitsForTheQuietTime()
        {
            World.Start();
            var bed = Bed(null);
            Character troll = World.TamedTroll(6f, 0f);
            Character dwarf = Spawn("Greydwarf", 0f, 45f);
            try
            {
                // Hitting the tamed troll itself, not its owner, must add a TrollSlam at once.
                troll.Damage(HitBy(dwarf, 5f));
                var slam = troll.GetComponent<TrollSlam>();
                Assert.NotNull(slam);
                // The component removes itself when the slam order ends. The loop waits up to 500
                // frames for that.
                for (int i = 0; i < 500 && slam != null; i++) World.Frames(1); // three slams, well before the 16 s time-out
                Assert.True(slam == null);
                // After the slams the troll is ignoring hits, so a second hit starts neither a
                // slam nor a chase.
                Assert.True(TrollCounter.Ignoring(troll));
                troll.Damage(HitBy(dwarf, 5f));
                Assert.Null(troll.GetComponent<TrollSlam>());
                Assert.Null(troll.GetComponent<TrollChase>());
            }
            finally
            {
                World.Remove(dwarf);
                World.Remove(troll);
                Bed(bed);
                World.Frames(1);
            }
        }

        // WearNTear.Damage: a tamed troll leaves player-built pieces and ships whole; fortress walls give only to a
        // tamed two-star troll while the setting allows it. A farm hit of a tamed troll counts at tier 100.
        [Theory]
        [InlineData("wood_floor", true, 1, true, false)]
        [InlineData("wood_floor", false, 1, true, true)]
        [InlineData("Karve", true, 1, true, false)]
        [InlineData("Ashlands_Wall", true, 3, true, true)]
        [InlineData("Ashlands_Wall", true, 1, true, false)]
        [InlineData("Ashlands_Wall", true, 3, false, false)]
        [InlineData("MineRock_Tin", true, 1, true, true)]
        [InlineData("MineRock_Tin", false, 1, true, false)]
        public void ATrollHitDamagesAPieceOrRockOnlyWhereTheRulesAllow(string piece, bool tamed, int level, bool wallsOn, bool damaged)
        {
            Player p = World.Start();
            // An untamed troll is spawned directly, so it has no owner.
            Character troll = tamed ? World.TamedTroll(6f, 0f) : Spawn("Troll", 6f, 0f);
            troll.SetLevel(level);
            // For the wall rows a stone_wall_4x2 is placed and renamed with an Ashlands wall name.
            // Its tool tier is raised to 5, above the hit's tier 2, so only the troll rules can
            // let the hit through.
            var go = Object.Instantiate(ZNetScene.instance.GetPrefab(piece == "Ashlands_Wall" ? "stone_wall_4x2" : piece), new Vector3(0f, 0f, 60f), Quaternion.identity);
            if (piece == "Ashlands_Wall") { go.name = "Ashlands_Wall_2x2(Clone)"; go.GetComponent<WearNTear>().m_minToolTier = 5; }
            else go.GetComponent<Piece>()?.SetCreator(p.GetPlayerID());
            // The rock's tier is also raised to 5, so only a hit counted at the higher farm tier
            // can damage it.
            if (piece == "MineRock_Tin") go.GetComponent<MineRock>().m_minToolTier = 5;
            // The wall-breaking setting is set per row and put back to true in the finally block.
            ModSettings.BreakWalls.Value = wallsOn;
            ZDO zdo = go.GetComponent<ZNetView>().GetZDO();
            p.SetGodMode(true);
            try
            {
                var hit = HitBy(troll, 50f);
                hit.m_damage.m_pickaxe = 20f;
                go.GetComponent<IDestructible>().Damage(hit);
                // The stored health reads as −1 until a hit writes it. A value of zero or more
                // therefore means the hit did damage.
                Assert.Equal(damaged, zdo.GetFloat(ZDOVars.s_health, -1f) >= 0f);
            }
            finally
            {
                ModSettings.BreakWalls.Value = true;
                p.SetGodMode(false);
                World.Remove(go.transform);
                World.Remove(troll);
                World.Frames(1);
            }
        }

        [Fact]
        public void AnOwnTrollDoesNotSwingInsideTheBedsNoHitZone()
        {
            World.Start();
            Character troll = World.TamedTroll(6f, 0f);
            // The bed is placed 1 m inside the no-hit radius from the troll, and its previous
            // value is kept for restoring.
            var bed = Bed(troll.transform.position + new Vector3(ModSettings.NoHitRadius.Value - 1f, 0f, 0f));
            var body = (Humanoid)troll;
            try
            {
                // Waits up to 100 frames for any attack already running to finish, so InAttack
                // reflects only the new attempt.
                for (int i = 0; i < 100 && body.InAttack(); i++) World.Frames(1);
                Assert.False(body.StartAttack(null, false));
                Assert.False(body.InAttack());
                // Moving the bed to 1 m beyond the radius must let the same attack start.
                Bed(troll.transform.position + new Vector3(ModSettings.NoHitRadius.Value + 1f, 0f, 0f));
                Assert.True(body.StartAttack(null, false));
                Assert.True(body.InAttack());
            }
            finally
            {
                Bed(bed);
                World.Remove(troll);
                World.Frames(1);
            }
        }
    }
}
