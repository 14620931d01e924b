/*
 * Wires the slippers into the game. Postfixes run after VisEquipment.SetUtilityEquipped for
 * visuals, adjust the player's body armor and armor damage modifiers, rewrite an item's tooltip
 * text and change a requirement's amount per quality level. Every hook is a postfix, so the game
 * computes its own value first and the slipper code then alters it.
 */
using HarmonyLib;
using SteveTheTroll.Features.Slippers.Infrastructure;

namespace SteveTheTroll.Integrations.Harmony
{
    [HarmonyPatch(typeof(VisEquipment), "SetUtilityEquipped")]
    internal static class SlipperVisualPatchHook
    {
        /// <summary>
        /// hash is the utility item hash the game was asked to equip.
        /// </summary>
        private static void Postfix(VisEquipment __instance, int hash)
        {
            SlipperVisualPatch.Postfix(__instance, hash);
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.GetBodyArmor))]
    internal static class SlipperStatsPatch_BodyArmor
    {
        private static void Postfix(Player __instance, ref float __result)
        {
            SlipperStatsPatch.BodyArmor.Postfix(__instance, ref __result);
        }
    }

    [HarmonyPatch(typeof(Player), "ApplyArmorDamageMods")]
    internal static class SlipperStatsPatch_ArmorDamageMods
    {
        /// <summary>
        /// mods is a ref argument of ApplyArmorDamageMods, so changes made after the original still
        /// reach its caller.
        /// </summary>
        private static void Postfix(Player __instance, ref HitData.DamageModifiers mods)
        {
            SlipperStatsPatch.ArmorDamageMods.Postfix(__instance, ref mods);
        }
    }

    /// <summary>
    /// The parameter type array selects one GetTooltip overload by its exact parameter list.
    /// </summary>
    [HarmonyPatch(
        typeof(ItemDrop.ItemData),
        nameof(ItemDrop.ItemData.GetTooltip),
        new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) }
    )]
    internal static class SlipperStatsPatch_Tooltip
    {
        // Harmony binds parameters by name, so only item, qualityLevel and worldLevel are taken
        // from the six.
        private static void Postfix(ItemDrop.ItemData item, int qualityLevel, float worldLevel, ref string __result)
        {
            SlipperStatsPatch.Tooltip.Postfix(item, qualityLevel, worldLevel, ref __result);
        }
    }

    [HarmonyPatch(typeof(Piece.Requirement), nameof(Piece.Requirement.GetAmount))]
    internal static class SlipperUpgradeCostPatch_GetAmount
    {
        private static void Postfix(Piece.Requirement __instance, int qualityLevel, ref int __result)
        {
            // __result holds the amount the game computed for qualityLevel; the postfix may
            // replace it.
            SlipperUpgradeCostPatch.GetAmount.Postfix(__instance, qualityLevel, ref __result);
        }
    }
}
