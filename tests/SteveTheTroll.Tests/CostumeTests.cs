/*
 * The troll costume is tested through the live game: its armour pieces, the club and the set
 * effect, its recipe unlocking and set tooltip, carry and body visuals, club hits on trees, and
 * the feature switch. Several tests edit the player's private known-material and known-recipe sets
 * in place. These sets are reached through Traverse, and they are copied first and restored in
 * finally. Worn items are tracked in lists and taken off afterwards, so each test leaves the
 * player as it found him. The small theories call the pure unlock rules directly, without the
 * world.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using KydlCore.Features.Hub.Contracts;
using SteveTheTroll.Bootstrap;
using SteveTheTroll.Configuration;
using SteveTheTroll.Features.Costume.Domain;
using SteveTheTroll.Features.Costume.Infrastructure;
using SteveTheTroll.Features.Hubs.Infrastructure;
using SteveTheTroll.Features.Slippers.Infrastructure;
using SteveTheTroll.Integrations.KydlCore;
using UnityEngine;
using Xunit;

namespace SteveTheTroll.Tests
{
    public class CostumeTests
    {
        /// <summary>
        /// The three costume armour pieces. The slippers make the fourth member of the set, whose
        /// size is 4.
        /// </summary>
        static readonly string[] Armour = { CostumeItems.HelmetName, CostumeItems.ChestName, CostumeItems.LegsName };

        /// <summary>
        /// Returns the player's own set, not a copy, so changes made by the tests reach the game
        /// directly.
        /// </summary>
        static HashSet<string> Known(Player p, string field) => Traverse.Create(p).Field<HashSet<string>>(field).Value;

        static ItemDrop.ItemData Data(string prefab) => ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData;

        [Fact]
        public void GameStartAddsTheCostumeTheClubAndTheSetFromTheBlankArt()
        {
            World.Start();
            foreach (string name in Armour)
            {
                var s = Data(name).m_shared;
                // Each armour piece must carry the same armour values, the same maximum quality
                // and the same set membership as the others, and each must have a recipe.
                Assert.Equal((20f, 5f, 4, CostumeItems.SetName, 4, CostumeItems.SetEffectName),
                    (s.m_armor, s.m_armorPerLevel, s.m_maxQuality, s.m_setName, s.m_setSize, s.m_setStatusEffect.name));
                Assert.NotNull(ObjectDB.instance.GetRecipe(Data(name)));
            }
            Assert.Equal(CostumeItems.SetName, SlipperItem.Shared.m_setName);
            var club = Data(CostumeItems.ClubName).m_shared;
            Assert.Equal((150f, 50f, "battleaxe_attack0", 2f),
                (club.m_damages.m_blunt, club.m_damages.m_pickaxe, club.m_secondaryAttack.m_attackAnimation, club.m_secondaryAttack.m_damageMultiplier));
            Assert.Equal(new[] { "RoundLog 15", "FineWood 15", "Thistle 10", "TrollHide 2" },
                SlippersTests.RecipeOf(CostumeItems.ClubName).m_resources.Select(r => r.m_resItem.name + " " + r.m_amount));
            var se = (SE_Stats)ObjectDB.instance.GetStatusEffect(CostumeItems.SetEffectHash);
            Assert.Equal((0.5f, -0.5f, -0.75f), (se.m_speedModifier, se.m_attackStaminaUseModifier, se.m_staggerModifier));
        }

        [Fact]
        public void CostumeRecipesShowOnceAMaterialIsKnownAndTheSlippersWereWorn()
        {
            Player p = World.Start();
            HashSet<string> materials = Known(p, "m_knownMaterial"), recipes = Known(p, "m_knownRecipes");
            var (savedMaterials, savedRecipes) = (materials.ToList(), recipes.ToList());
            // The worn mark is remembered so the finally block can put it back or clear it.
            bool wasWorn = CostumeUnlock.WornOnce(p);
            ItemDrop.ItemData slippers = null;
            try
            {
                CostumeUnlock.Forget(p);
                materials.Clear();
                recipes.Clear();
                Recipe slipperRecipe = SlippersTests.RecipeOf(SlipperItem.PrefabName), helmet = SlippersTests.RecipeOf(CostumeItems.HelmetName);
                // With no known materials the slipper recipe is unavailable. Knowing deerhide
                // alone makes it available.
                Assert.False(p.HaveRequirementItems(slipperRecipe, true, 1));
                materials.Add("$item_deerhide");
                Assert.True(p.HaveRequirementItems(slipperRecipe, true, 1));
                // The helmet stays locked even with a known material, until the slippers have been
                // worn once.
                Assert.False(p.HaveRequirementItems(helmet, true, 1));
                slippers = World.Wear(SlipperItem.PrefabName);
                Assert.True(CostumeUnlock.WornOnce(p));
                Assert.True(p.HaveRequirementItems(helmet, true, 1));
                Assert.True(p.IsRecipeKnown("$stevethetroll_costume_helmet"));
            }
            finally
            {
                if (slippers != null) World.TakeOff(slippers);
                // Restores the mark by writing the flag directly, or clears it if the player had
                // never worn the slippers.
                if (wasWorn) p.m_customData[CostumeUnlockRules.WornKey] = "1"; else CostumeUnlock.Forget(p);
                materials.Clear(); materials.UnionWith(savedMaterials);
                recipes.Clear(); recipes.UnionWith(savedRecipes);
            }
        }

        [Fact]
        public void TheFullSetGivesCarryOnceAndItsOwnTooltip()
        {
            Player p = World.Start();
            float bare = p.GetMaxCarryWeight();
            var worn = new List<ItemDrop.ItemData>();
            try
            {
                foreach (string name in Armour) worn.Add(World.Wear(name));
                // Three pieces do not complete the set, so there is no set effect and no extra
                // carry weight.
                Assert.False(p.GetSEMan().HaveStatusEffect(CostumeItems.SetEffectHash));
                Assert.Equal(bare, p.GetMaxCarryWeight());
                worn.Add(World.Wear(SlipperItem.PrefabName));
                // The slippers complete the set, and carry rises to 1.25 times the base.
                Assert.Equal(bare * 1.25f, p.GetMaxCarryWeight(), 3);
                string tip = p.GetSEMan().GetStatusEffect(CostumeItems.SetEffectHash).GetTooltipString();
                // Exactly one tooltip line mentions stamina, and the carry bonus is the last line.
                Assert.Single(tip.Split('\n'), l => l.IndexOf("stamina", System.StringComparison.OrdinalIgnoreCase) >= 0);
                Assert.Contains("$stevethetroll_se_stamina: <color=orange>-50%</color>", tip);
                Assert.EndsWith("\n$stevethetroll_se_carry: <color=orange>+25%</color>", tip);
            }
            finally { worn.ForEach(World.TakeOff); }
            // With everything taken off, the carry bonus must be gone.
            Assert.Equal(bare, p.GetMaxCarryWeight());
        }

        [Fact]
        public void SlippersTooltipKeepsTheSetSecretUntilTheWholeCostumeIsKnown()
        {
            Player p = World.Start();
            HashSet<string> materials = Known(p, "m_knownMaterial");
            var saved = materials.ToList();
            try
            {
                materials.Clear();
                // Only the three armour pieces are marked known. The set tooltip stays hidden, yet
                // the set effect still exists on the slippers.
                foreach (string name in Armour) materials.Add(Data(name).m_shared.m_name);
                Assert.DoesNotContain("$item_seteffect", ItemDrop.ItemData.GetTooltip(Data(SlipperItem.PrefabName), 1, false, 0f));
                Assert.NotNull(SlipperItem.Shared.m_setStatusEffect);
                // Adding the club's name completes the known set, and the set effect appears in
                // the slippers' tooltip.
                materials.Add(Data(CostumeItems.ClubName).m_shared.m_name);
                Assert.Contains("$item_seteffect", ItemDrop.ItemData.GetTooltip(Data(SlipperItem.PrefabName), 1, false, 0f));
            }
            finally { materials.Clear(); materials.UnionWith(saved); }
        }

        [Fact]
        public void HelmetChestAndLegsHideTheBodyAndAddBareFeet()
        {
            Player p = World.Start();
            SkinnedMeshRenderer body = p.GetComponent<VisEquipment>().m_bodyModel;
            var worn = new List<ItemDrop.ItemData>();
            try
            {
                worn.Add(World.Wear(CostumeItems.HelmetName));
                worn.Add(World.Wear(CostumeItems.ChestName));
                // Helmet and chest alone leave the body model rendered. Adding the legs hides it
                // and adds bare feet.
                Assert.False(body.forceRenderingOff);
                worn.Add(World.Wear(CostumeItems.LegsName));
                Assert.True(body.forceRenderingOff);
                Assert.NotNull(p.GetComponent<CostumeBareFeet>());
            }
            finally { worn.ForEach(World.TakeOff); }
            // Taking everything off must show the body again.
            Assert.False(body.forceRenderingOff);
        }

        [Fact]
        public void ClubHitsOnClubTargetsGoThroughClubBreaks()
        {
            Player p = World.Start();
            var club = World.Wear(CostumeItems.ClubName);
            TreeBase Tree(string name, float side)
            {
                // Above the club's tool tier and its chop: only a hit that ClubBreaks strengthened fells it.
                var tree = new GameObject(name).AddComponent<TreeBase>();
                // Each tree stands 1.5 m ahead of the player and 0.5 m to one side, so one swing
                // reaches both.
                tree.transform.position = p.transform.position + p.transform.forward * 1.5f + p.transform.right * side;
                (tree.m_minToolTier, tree.m_health) = (3, 100f);
                return tree;
            }
            TreeBase shoot = Tree("YggaShoot1", 0.5f), beech = Tree("Beech1", -0.5f);
            try
            {
                // After one attack and 60 frames, YggaShoot1 is felled. Beech1 is not a club
                // target without the flag and must stand.
                Assert.True(p.StartAttack(null, false));
                World.Frames(60);
                Assert.True(shoot == null);
                Assert.False(beech == null);
            }
            finally { World.TakeOff(club); if (shoot != null) Object.Destroy(shoot.gameObject); Object.Destroy(beech.gameObject); }
        }

        [Theory]
        [InlineData(true, false, true, true)]
        [InlineData(false, false, true, false)]
        public void CostumeIsDiscoverableWithASignOfDiscoveryAndTheWornMark(bool game, bool material, bool worn, bool expected) =>
            Assert.Equal(expected, CostumeUnlockRules.Discoverable(game, material, worn));

        [Theory]
        [InlineData(true, true, true, false, true)]
        [InlineData(true, false, true, false, false)]
        public void WornMarkIsWrittenOnceForTheLocalPlayer(bool local, bool slippers, bool equipped, bool marked, bool expected) =>
            Assert.Equal(expected, CostumeUnlockRules.ShouldMark(local, slippers, equipped, marked));

        [Theory]
        [InlineData("a,b", "b", true)]
        [InlineData("a,b", "c", false)]
        [InlineData(null, "a", false)]
        public void AnyKnownMaterialUnlocks(string materials, string known, bool expected) =>
            Assert.Equal(expected, RecipeUnlockPatch.AnyKnown(materials?.Split(',', System.StringSplitOptions.RemoveEmptyEntries), known.Split(',')));

        [Theory]
        [InlineData("a,b", "a,b,c", true)]
        [InlineData("a,b", "a", false)]
        [InlineData("", "a", false)]
        public void TheSetShowsOnlyWhenEveryPieceIsKnown(string items, string known, bool expected) =>
            Assert.Equal(expected, RecipeUnlockPatch.AllKnown(items.Split(',', System.StringSplitOptions.RemoveEmptyEntries), known.Split(',')));

        [Fact]
        public void CostumeSwitchStopsAndStartsTheTabAndTheListingsAtOnce()
        {
            Player p = World.Start();
            // The hub gate and tab state are saved, and the unlock key is set so the tab can
            // appear at all.
            bool gateWasOpen = HubPlacement.Unlocked(p), hadTab = KyHub.HasTab(ModInfo.Guid, "costume");
            p.m_customData[HubPlacement.UnlockKey] = "1";
            try
            {
                // Turning the setting off must stop the feature, drop the tab and unlist the items
                // right away, with no frame in between. Turning it back on reverses all three.
                ModSettings.CostumeEnable.Value = false;
                Assert.False(ModInstaller.Current.Features.IsRunning(CostumeFeature.FeatureId));
                Assert.False(KyHub.HasTab(ModInfo.Guid, "costume"));
                Assert.False(KyItemsContributions.Listed(CostumeItems.HelmetName));
                ModSettings.CostumeEnable.Value = true;
                Assert.True(ModInstaller.Current.Features.IsRunning(CostumeFeature.FeatureId));
                Assert.True(KyHub.HasTab(ModInfo.Guid, "costume"));
                Assert.True(KyItemsContributions.Listed(CostumeItems.ClubName));
            }
            finally
            {
                // The switch is left on, the unlock key is removed again if it was not set before,
                // and the tab is taken away if the player had none before the test.
                ModSettings.CostumeEnable.Value = true;
                if (!gateWasOpen) p.m_customData.Remove(HubPlacement.UnlockKey);
                if (!hadTab) KyHub.RemoveTab(ModInfo.Guid, "costume");
            }
        }
    }
}
