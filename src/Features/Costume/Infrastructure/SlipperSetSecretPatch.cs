using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using KydlCore.Common;
using SteveTheTroll.Features.Slippers.Infrastructure;

namespace SteveTheTroll.Features.Costume.Infrastructure
{
    /// <summary>
    /// The slippers tooltip leaves out the costume set bonus until the player knows
    /// the whole costume (RecipeUnlockPatch.CostumeComplete). The set status effect is taken
    /// off the item while the tooltip is built and put back afterwards.
    /// </summary>
    internal static class SlipperSetSecretPatch
    {
        static readonly HashSet<string> Logged = new HashSet<string>();

        internal static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (var m in AccessTools.GetDeclaredMethods(typeof(ItemDrop.ItemData)))
            {
                // Hooks every static GetTooltip overload whose first parameter is the item, so
                // each way of building the tooltip hides the set.
                if (m.Name != "GetTooltip" || !m.IsStatic) continue;
                var ps = m.GetParameters();
                if (ps.Length == 0 || ps[0].ParameterType != typeof(ItemDrop.ItemData)) continue;
                yield return m;
            }
        }

        /// <summary>
        /// The original effect is carried to the Finalizer in __state; null means nothing was taken
        /// off.
        /// </summary>
        internal static void Prefix(ItemDrop.ItemData item, out StatusEffect __state)
        {
            __state = null;
            if (item == null || item.m_shared == null
                || item.m_shared != SlipperItem.Shared
                || item.m_shared.m_setStatusEffect == null) return;
            // Once the whole costume is known the tooltip keeps the set bonus.
            if (RecipeUnlockPatch.CostumeComplete(Player.m_localPlayer, ObjectDB.instance)) return;
            __state = item.m_shared.m_setStatusEffect;
            // This changes the shared item data, so it has to be put back after the tooltip is
            // built.
            item.m_shared.m_setStatusEffect = null;
            if (Logged.Add("hidden")) ModLog.Verbose("SlipperSetSecretPatch: slippers tooltip without the set (costume not crafted yet)");
        }

        /// <summary>
        /// A finalizer runs even when the tooltip throws, so the set effect is never left off the
        /// item.
        /// </summary>
        internal static void Finalizer(ItemDrop.ItemData item, StatusEffect __state)
        {
            if (__state != null && item != null && item.m_shared != null)
                item.m_shared.m_setStatusEffect = __state;
        }
    }
}
