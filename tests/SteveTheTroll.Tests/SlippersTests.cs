/*
 * Checks the slipper item the mod adds to the game: its stats, recipe and drop model, the armour
 * and frost resistance while it is worn, and the tooltip. It also covers the upgrade-cost rule
 * that keeps tracked recipes at a constant cost and the switch that turns the slippers feature off
 * and on. RecipeOf and Req find recipes through the game's ObjectDB, so World.Start must run first
 * to boot the game.
 */
using System.Linq;
using KydlCore.Features.Hub.Contracts;
using SteveTheTroll.Bootstrap;
using SteveTheTroll.Configuration;
using SteveTheTroll.Features.Slippers.Domain;
using SteveTheTroll.Features.Slippers.Infrastructure;
using SteveTheTroll.Integrations.KydlCore;
using UnityEngine;
using Xunit;

namespace SteveTheTroll.Tests
{
    public class SlippersTests
    {
        /// <summary>
        /// Looks up the recipe through the item data of the prefab's ItemDrop.
        /// </summary>
        internal static Recipe RecipeOf(string prefab) =>
            ObjectDB.instance.GetRecipe(ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData);

        /// <summary>
        /// First requirement whose item prefab has this name; First throws if the recipe lacks it.
        /// </summary>
        static Piece.Requirement Req(string prefab, string item) => RecipeOf(prefab).m_resources.First(r => r.m_resItem.name == item);

        [Fact]
        public void GameStartAddsTheSlippersWithTheirRecipe()
        {
            World.Start();
            GameObject prefab = ObjectDB.instance.GetItemPrefab(SlipperItem.PrefabName);
            var s = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            Assert.Equal("Fluffy Slippers", Localization.instance.Localize(s.m_name));
            // A utility item at 5 armour, 1 more per level and a maximum quality of 4, checked as
            // one tuple.
            Assert.Equal((ItemDrop.ItemData.ItemType.Utility, 5f, 1f, 4), (s.m_itemType, s.m_armor, s.m_armorPerLevel, s.m_maxQuality));
            Assert.True(SlipperStatsPatch.FrostResistant(s));
            Recipe recipe = RecipeOf(SlipperItem.PrefabName);
            Assert.Equal("$piece_workbench", recipe.m_craftingStation.m_name);
            // The resources must match in this order as well as in amount.
            Assert.Equal(new[] { "TrollHide 5", "DeerHide 4", "Blueberries 6" }, recipe.m_resources.Select(r => r.m_resItem.name + " " + r.m_amount));
            // The dropped model hangs under an attach child with a left and a right slipper and a
            // box collider, with a separate attach_skin child beside it.
            Transform ground = prefab.transform.Find("attach");
            Assert.NotNull(ground.Find("SlipperDropLeft"));
            Assert.NotNull(ground.Find("SlipperDropRight"));
            Assert.NotNull(ground.GetComponent<BoxCollider>());
            Assert.NotNull(prefab.transform.Find("attach_skin"));
        }

        [Fact]
        public void WornSlippersGiveArmourFrostTooltipAndMarkerUntilTakenOff()
        {
            Player p = World.Start();
            float bare = p.GetBodyArmor();
            var slippers = World.Wear(SlipperItem.PrefabName);
            try
            {
                // Wearing adds exactly 5 to whatever armour the player had bare.
                Assert.Equal(bare + 5f, p.GetBodyArmor());
                // Without the frost status effect only the armour fold of the patch is left.
                p.GetSEMan().RemoveStatusEffect(SlipperItem.FrostEffectName.GetStableHashCode());
                // The frost modifier still reads Resistant with the effect gone, so the resistance
                // comes from the patch itself.
                Assert.Equal(HitData.DamageModifier.Resistant, p.GetDamageModifiers().m_frost);
                // Quality 2 gives 6 armour, the base 5 plus 1 per level above 1.
                string tip = ItemDrop.ItemData.GetTooltip(slippers, 2, false, 0f);
                // The armour line must appear exactly once.
                Assert.Single(tip.Split('\n'), l => l.StartsWith("$item_armor"));
                Assert.Contains("$item_armor: <color=orange>6</color>\n$inventory_dmgmod_resistant <color=orange>$inventory_frost", tip);
                Assert.True(p.GetComponent<SlipperWearer>().On);
            }
            finally { World.TakeOff(slippers); }
            // After taking them off the armour, the frost modifier and the wearer marker all
            // return to the bare state.
            Assert.Equal(bare, p.GetBodyArmor());
            Assert.NotEqual(HitData.DamageModifier.Resistant, p.GetDamageModifiers().m_frost);
            Assert.False(p.GetComponent<SlipperWearer>().On);
        }

        [Theory]
        [InlineData(SlipperItem.PrefabName, "TrollHide", 1, 5)]
        [InlineData("STT_CostumeChest", "TrollHide", 4, 2)]
        public void TrackedRecipesCostTheSameEveryUpgrade(string prefab, string item, int quality, int amount)
        {
            World.Start();
            // The slippers need 5 troll hide at quality 1, and the costume chest needs 2 at
            // quality 4.
            Assert.Equal(amount, Req(prefab, item).GetAmount(quality));
        }

        [Fact]
        public void UpgradeCraftCheckAsksTheConstantCost()
        {
            Inventory inv = World.Start().GetInventory();
            // The player's own troll hide and blueberries are set aside so that only the 2 of each
            // added below count.
            var held = inv.GetAllItems().Where(i => i.m_shared.m_name is "$item_trollhide" or "$item_blueberries").ToList();
            held.ForEach(i => inv.RemoveItem(i));
            var hide = inv.AddItem(ObjectDB.instance.GetItemPrefab("TrollHide"), 2);
            var berries = inv.AddItem(ObjectDB.instance.GetItemPrefab("Blueberries"), 2);
            try
            {
                // Two of each are enough to upgrade to quality 4.
                Assert.True(World.Start().HaveRequirementItems(RecipeOf(SlipperItem.PrefabName), false, 4));
            }
            finally { inv.RemoveItem(hide); inv.RemoveItem(berries); held.ForEach(i => inv.AddItem(i)); }
        }

        /// <summary>
        /// Rows: quality 1 takes the base 5; quality 3 takes the per-level 2, not multiplied by the
        /// levels gained; with upgrader true quality 3 takes 7, base plus per level; and 5 + -9 is
        /// held at 0.
        /// </summary>
        [Theory]
        [InlineData(1, 5, 2, false, 5)]
        [InlineData(3, 5, 2, false, 2)]
        [InlineData(3, 5, 2, true, 7)]
        [InlineData(2, 5, -9, true, 0)]
        public void UpgradeCostRule(int quality, int baseAmount, int perLevel, bool upgrader, int expected) =>
            Assert.Equal(expected, UpgradeCost.Amount(quality, baseAmount, perLevel, upgrader));

        [Fact]
        public void SlippersSwitchStopsAndStartsTheTabAndTheListingAtOnce()
        {
            World.Start();
            try
            {
                // The switch acts at once, so the next checks run without frames.
                ModSettings.SlippersEnable.Value = false;
                Assert.False(ModInstaller.Current.Features.IsRunning(SlippersFeature.FeatureId));
                Assert.False(KyHub.HasTab(ModInfo.Guid, "slippers"));
                Assert.False(KyItemsContributions.Listed(SlippersFeature.FeatureId));
                // The prefab stays registered while the feature is off.
                Assert.NotNull(ObjectDB.instance.GetItemPrefab(SlipperItem.PrefabName));
            }
            finally { ModSettings.SlippersEnable.Value = true; }
            // Switching back on restores the feature, its tab and its listing.
            Assert.True(ModInstaller.Current.Features.IsRunning(SlippersFeature.FeatureId));
            Assert.True(KyHub.HasTab(ModInfo.Guid, "slippers"));
            Assert.True(KyItemsContributions.Listed(SlippersFeature.FeatureId));
        }
    }
}
