/*
 * Adds the slippers' stats while a humanoid wears them in the utility slot. Worn reads the utility
 * item through a field reference and keeps it only when IsSlippers matches. The armour and
 * damage-modifier postfixes build on Worn's result, adding the item's armour to the body armour
 * and merging its modifiers. The tooltip postfix checks the item it is given rather than what is
 * worn. Each postfix does nothing while the mod setting is off.
 */
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace SteveTheTroll.Features.Slippers.Infrastructure;

// The slippers' stats while worn in the utility slot: body armour, damage modifiers and a tooltip line.
internal static class SlipperStatsPatch
{
    /// <summary>
    /// Field reference to Humanoid's m_utilityItem, so the worn utility item can be read directly.
    /// </summary>
    private static readonly HarmonyLib.AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> UtilityItem =
        HarmonyLib.AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_utilityItem");

    /// <summary>
    /// Counts armour log lines so that only the first three are written.
    /// </summary>
    private static int _armorLogs;

    internal static ItemDrop.ItemData Worn(Humanoid h)
    {
        ItemDrop.ItemData item = h != null ? UtilityItem(h) : null;
        if (!IsSlippers(item))
        {
            return null;
        }
        return item;
    }

    // True when the shared data carries a Resistant frost modifier.
    internal static bool FrostResistant(ItemDrop.ItemData.SharedData s)
    {
        return s != null && s.m_damageModifiers != null
            && s.m_damageModifiers.Exists(m => m.m_type == HitData.DamageType.Frost && m.m_modifier == HitData.DamageModifier.Resistant);
    }

    internal static bool IsSlippers(ItemDrop.ItemData item)
    {
        // Matches by the shared name token, so any item whose shared name equals the slippers'
        // token counts, whatever its prefab.
        return item != null && item.m_shared != null && item.m_shared.m_name == SlipperItem.TokenName;
    }

    internal static class BodyArmor
    {
        // Adds the worn slippers' armour to the body armour.
        internal static void Postfix(Player __instance, ref float __result)
        {
            ItemDrop.ItemData item = Worn(__instance);
            if (item == null || !SteveTheTroll.Configuration.ModSettings.On)
            {
                return;
            }
            // GetArmor here uses the worn item's own quality, and the value is added on top of
            // whatever the original method returned.
            float slip = item.GetArmor();
            __result += slip;
            if (_armorLogs < 3)
            {
                _armorLogs++;
                ModLog.Verbose($"SlipperStatsPatch: body armor +{slip} from the slippers (quality {item.m_quality}) = {__result}");
            }
        }
    }

    internal static class ArmorDamageMods
    {
        internal static void Postfix(Player __instance, ref HitData.DamageModifiers mods)
        {
            ItemDrop.ItemData item = Worn(__instance);
            if (item == null || !SteveTheTroll.Configuration.ModSettings.On)
            {
                return;
            }
            // mods is passed by ref, so the modifiers merged here reach the caller.
            mods.Apply(item.m_shared.m_damageModifiers);
            ModLog.Verbose($"SlipperStatsPatch: damage mods + slippers -> frost {mods.m_frost}");
        }
    }

    // Appends the armour and the resistances to the slippers' tooltip.
    internal static class Tooltip
    {
        internal static void Postfix(ItemDrop.ItemData item, int qualityLevel, float worldLevel, ref string __result)
        {
            if (!IsSlippers(item) || !SteveTheTroll.Configuration.ModSettings.On)
            {
                return;
            }
            // Uses the quality and world level the tooltip asks for, not the item's current
            // quality, so previews of other qualities show their own armour.
            float armor = item.GetArmor(qualityLevel, worldLevel);
            string resist = SE_Stats.GetDamageModifiersTooltipString(item.m_shared.m_damageModifiers);
            __result += "\n$item_armor: <color=orange>" + armor + "</color>" + resist;
            ModLog.Verbose($"SlipperStatsPatch: tooltip quality {qualityLevel}, armor {armor}, resistances {item.m_shared.m_damageModifiers.Count}");
        }
    }
}
