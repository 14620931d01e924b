using HarmonyLib;
using KydlCore.Common;
using SteveTheTroll.Features.Trolls.Taming.Domain;
using SteveTheTroll.Features.Trolls.Taming.Infrastructure;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace SteveTheTroll.Features.Trolls.Combat.Infrastructure
{
    /// <summary>
    /// Hits by tamed trolls on trees, logs, rocks and other destructibles
    /// count at tool tier 100, with their chop and pickaxe damage set by
    /// TamingRules.FarmDamage. Only tamed trolls' hits are affected.
    /// </summary>
    [HarmonyPatch]
    internal static class TrollFarmHits
    {
        /// <summary>Damage(HitData) of trees, logs, rocks and destructibles</summary>
        internal static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (var type in new[] { typeof(TreeBase), typeof(TreeLog), typeof(MineRock), typeof(MineRock5), typeof(Destructible) })
            {
                var m = AccessTools.Method(type, nameof(Destructible.Damage),
                    new[] { typeof(HitData) });
                // A missing overload is skipped with a warning instead of failing the whole patch.
                if (m != null) yield return m;
                else ModLog.Warn("TrollFarmHits: " + type.Name
                    + ".Damage(HitData) not found - tamed trolls hit it with their own tool tier");
            }
        }

        private static float _nextLog;

        internal static void Prefix(object __instance, HitData hit)
        {
            if (hit == null) return;
            var attacker = hit.GetAttacker();
            // Only tamed trolls; a wild troll's hits stay unchanged.
            if (attacker == null || !TrollTaming.IsTroll(attacker) || attacker.IsTamed() == false) return;
            var was = hit.m_toolTier;
            // Tamed trolls hit at a tool tier every resource accepts
            hit.m_toolTier = TamingRules.TamedToolTier;
            // Chop and pickaxe damage come from TamingRules.FarmDamage
            var c = TamingRules.FarmDamage(hit.m_damage.m_chop, hit.m_damage.m_pickaxe);
            hit.m_damage.m_chop = c;
            // Both get the same value, so one troll hit counts fully as chopping and as mining.
            hit.m_damage.m_pickaxe = c;
            if (Time.time >= _nextLog)
            {
                _nextLog = Time.time + 5f;
                var comp = __instance as Component;
                ModLog.Verbose("TrollFarmHits: " + attacker.name + " hits " + (comp != null ? TrollTaming.Tag(comp) : "?")
                               + ": tool tier " + was + " -> " + hit.m_toolTier
                               + ", chop / pickaxe " + c.ToString("0"));
            }
        }
    }
}
