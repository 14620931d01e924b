using SteveTheTroll.Features.Trolls.Farming.Infrastructure;
using UnityEngine;

namespace SteveTheTroll.Testing.TestHooks;

/// <summary>
/// Finds out WHO hits an STT tree, and with how much. Every <c>TreeBase.Damage</c> on an STT tree (a walled one or a farm-planted one)
/// writes its total, its chop/blunt split, the hit point, the hit type, the tool tier and the ATTACKER to the log;
/// a planted tree additionally counts tamed hits ON it.
/// </summary>
internal static class TreeDamageLog
{
  /// <summary>
  /// Tamed damage landed ON a farm-planted tree this play session.
  /// </summary>
  internal static int TrollHitsOnPlanted;

  /// <summary>
  /// Logs one hit.
  /// </summary>
  /// <param name="__instance">The tree, walled or planted.</param>
  /// <param name="hit">What hit it.</param>
  internal static void Prefix(TreeBase __instance, HitData hit)
  {
    if (__instance == null || hit == null)
    {
      return;
    }

    GameObject go = __instance.gameObject;
    // A tree that is both walled and planted is logged as walled, and then never counts toward
    // TrollHitsOnPlanted.
    string kind = RecoveryTestHooks.IsWalledTree(go) ? "walled tree" :
      FarmingTestHooks.IsPlanted(go) ? "planted tree" : null;

    if (kind == null)
    {
      return;
    }

    Character attacker = hit.GetAttacker();

    // Only tamed attackers count; a hit with no attacker or from a wild creature is logged but not
    // counted.
    if (kind == "planted tree" && attacker != null && attacker.IsTamed())
    {
      TrollHitsOnPlanted++;
    }

    // Distance is full 3D here, unlike the horizontal check in TestProximityWatch.
    string who = attacker == null ? "no attacker" :
      attacker.name + (attacker.IsTamed() ? " (tamed)" : "") + ", " + Vector3.Distance(attacker.transform.position, go.transform.position).ToString("F1") + " m away";

    KydlCore.Common.ModLog.Info("TreeDamageLog: " + kind + " takes " + hit.GetTotalDamage().ToString("F1") +
      " (chop " + hit.m_damage.m_chop.ToString("F1") + ", blunt " + hit.m_damage.m_blunt.ToString("F1") +
      ", type " + hit.m_hitType + ", tool tier " + hit.m_toolTier + ") from " + who +
      ", hit point " + hit.m_point.ToString("F1") + ", tree at " + go.transform.position.ToString("F1"));
  }
}
