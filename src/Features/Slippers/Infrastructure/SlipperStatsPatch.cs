/*
 * Adds the Troll Slippers' stats to the player through three Harmony postfixes, each doing nothing
 * when the mod setting is off or the item is not the slippers. Body armor gains the worn item's
 * armor, the armor damage modifiers fold in the item's own modifier list, and the item tooltip
 * gets an armor row plus resistance rows. The worn item is read from Humanoid's private utility
 * slot and recognized by its shared name token.
 */
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace SteveTheTroll.Features.Slippers.Infrastructure
{
    /// <summary>Troll Slippers stats: body armor, damage modifiers and the
    /// tooltip row while the slippers are the worn utility item.</summary>
    internal static class SlipperStatsPatch
    {
        /// <summary>
        /// Reads Humanoid's private m_utilityItem field through a prebuilt accessor instead of a
        /// reflection lookup on each call.
        /// </summary>
        private static readonly HarmonyLib.AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> UtilityItem =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_utilityItem");

        /// <summary>
        /// Limits the body-armor log line to its first three writes.
        /// </summary>
        private static int _armorLogs;

        /// <summary>
        /// Returns null for a null humanoid, an empty utility slot or any other utility item.
        /// </summary>
        internal static ItemDrop.ItemData Worn(Humanoid h)
        {
            ItemDrop.ItemData item = h != null ? UtilityItem(h) : null;
            return IsSlippers(item) ? item : null;
        }

        /// <summary>
        /// True only when the modifier list holds a Frost entry marked Resistant; null shared data
        /// or a null list gives false.
        /// </summary>
        internal static bool FrostResistant(ItemDrop.ItemData.SharedData s)
        {
            return s?.m_damageModifiers != null
                && s.m_damageModifiers.Exists(m => m.m_type == HitData.DamageType.Frost
                    && m.m_modifier == HitData.DamageModifier.Resistant);
        }

        /// <summary>
        /// Identity rests on the shared name token, so any item whose m_name equals TokenName
        /// counts as the slippers.
        /// </summary>
        internal static bool IsSlippers(ItemDrop.ItemData item)
        {
            return item != null && item.m_shared != null && item.m_shared.m_name == SlipperItem.TokenName;
        }

        /// <summary>Adds the worn slippers' armor to the player's body armor.</summary>
        [HarmonyPatch(typeof(Player), nameof(Player.GetBodyArmor))]
        internal static class BodyArmor
        {
            internal static void Postfix(Player __instance, ref float __result)
            {
                ItemDrop.ItemData item = Worn(__instance);
                if (item == null || !Configuration.ModSettings.On)
                {
                    return;
                }
                // The armor comes from the item's shared m_armor and m_armorPerLevel, which
                // SlipperItem sets to 5 and 1.
                float armor = item.GetArmor();
                __result += armor;
                if (_armorLogs < 3)
                {
                    _armorLogs++;
                    ModLog.Verbose($"SlipperStatsPatch: body armor +{armor} from the slippers (quality {item.m_quality}) = {__result}");
                }
            }
        }

        /// <summary>Folds the worn slippers' <c>m_damageModifiers</c> into the
        /// player's armor damage modifiers.</summary>
        [HarmonyPatch(typeof(Player), "ApplyArmorDamageMods")]
        internal static class ArmorDamageMods
        {
            internal static void Postfix(Player __instance, ref HitData.DamageModifiers mods)
            {
                ItemDrop.ItemData item = Worn(__instance);
                if (item == null || !Configuration.ModSettings.On)
                {
                    return;
                }

                // Folds in the item's m_damageModifiers list, which SlipperItem sets to a single
                // frost Resistant entry.
                mods.Apply(item.m_shared.m_damageModifiers);
                ModLog.Verbose($"SlipperStatsPatch: damage mods + slippers -> frost {mods.m_frost}");
            }
        }

        /// <summary>Appends the slippers' armor row and resistance rows to the
        /// item tooltip.</summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int))]
        internal static class Tooltip
        {
            internal static void Postfix(ItemDrop.ItemData item, int qualityLevel, float worldLevel, ref string __result)
            {
                // Every other item's tooltip is returned unchanged, so only the slippers get the
                // extra rows.
                if (!IsSlippers(item) || !Configuration.ModSettings.On)
                {
                    return;
                }

                // the $item_armor row in orange, then the resistance rows
                float armor = item.GetArmor(qualityLevel, worldLevel);
                // The rows are built from the same modifier list that the worn fold applies.
                string damageRows = SE_Stats.GetDamageModifiersTooltipString(item.m_shared.m_damageModifiers);
                __result += $"\n$item_armor: <color=orange>{armor}</color>{damageRows}";
                ModLog.Verbose($"SlipperStatsPatch: tooltip quality {qualityLevel}, armor {armor}, resistances {item.m_shared.m_damageModifiers.Count}");
            }
        }
    }
}
