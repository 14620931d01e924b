using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using KydlCore.Common;
using SteveTheTroll.Configuration;
using SteveTheTroll.Features.Trolls.Combat.Domain;
using SteveTheTroll.Features.Trolls.Farming.Infrastructure;
using UnityEngine;

namespace SteveTheTroll.Features.Costume.Infrastructure
{
    // The troll club breaks what a club troll breaks (BreakRules.ClubTarget): anything that drops
    // timberwood, and the club prefixes - Yggdrasil shoots, Ashlands trees, giant bones, the
    // petrified gammeltroll. A club hit on one of them counts at a tool tier every resource
    // accepts, with the club's strongest blow as its chop and pickaxe damage.
    internal static class ClubBreaks
    {
        private const short ClubTier = 100;
        private static float _nextLog;

        // Damage(HitData) of trees, logs, rocks and destructibles.
        internal static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (var type in new[] { typeof(TreeBase), typeof(TreeLog), typeof(MineRock), typeof(MineRock5), typeof(Destructible) })
            {
                var m = AccessTools.Method(type, nameof(Destructible.Damage), new[] { typeof(HitData) });
                if (m != null) yield return m;
                else ModLog.Warn("ClubBreaks: " + type.Name + ".Damage(HitData) not found - the troll club hits it as a plain sledge");
            }
        }

        internal static void Prefix(object __instance, HitData hit)
        {
            if (hit == null || !ModSettings.CostumeOn) return;
            var weapon = hit.GetAttacker() is Humanoid who ? who.GetCurrentWeapon() : null;
            if (weapon == null || weapon.m_dropPrefab == null || weapon.m_dropPrefab.name != CostumeItems.ClubName) return;
            var target = __instance as Component;
            if (target == null || !BreakRules.ClubTarget(target.gameObject.name, TrollFarming.Yields(target.gameObject, BreakRules.TimberwoodItem))) return;
            var was = hit.m_toolTier;
            if (hit.m_toolTier < ClubTier) hit.m_toolTier = ClubTier;
            var power = BreakRules.BreakDamage(hit.m_damage.m_blunt, hit.m_damage.m_chop, hit.m_damage.m_pickaxe);
            if (hit.m_damage.m_chop < power) hit.m_damage.m_chop = power;
            if (hit.m_damage.m_pickaxe < power) hit.m_damage.m_pickaxe = power;
            if (Time.time >= _nextLog)
            {
                _nextLog = Time.time + 5f;
                ModLog.Verbose("ClubBreaks: the troll club hits " + target.gameObject.name + ": tool tier " + was + " -> " + hit.m_toolTier + ", chop / pickaxe " + power.ToString("0"));
            }
        }
    }
}
