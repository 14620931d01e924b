using KydlCore.Common;
using UnityEngine;

namespace SteveTheTroll.Testing.TestHooks;

/// <summary>
/// Logs every landed hit on a walled tree or a planted tree of a test: the attacker, whether it is tamed,
/// how far away it stands and the damage it deals. Hits by tamed attackers on a planted tree are counted.
/// </summary>
internal static class TreeDamageLog
{
    /// <summary>How many hits by a tamed attacker landed on a planted tree.</summary>
    internal static int TrollHitsOnPlanted;

    /// <summary>Harmony prefix over <c>TreeBase.Damage</c>; logs the hit and changes nothing.</summary>
    internal static void Prefix(TreeBase __instance, HitData hit)
    {
        if (__instance == null || hit == null)
        {
            return;
        }

        GameObject go = __instance.gameObject;
        // The walled check comes first. A tree that is both walled and planted is logged as walled
        // and never counted.
        string kind = RecoveryTestHooks.IsWalledTree(go) ? "walled tree"
            : FarmingTestHooks.IsPlanted(go) ? "planted tree" : null;
        if (kind == null)
        {
            return; // an unrelated tree — not part of any test
        }

        Character attacker = hit.GetAttacker();
        // This compares against the label set above, so renaming "planted tree" there silently
        // stops the count. A hit with no attacker is never counted.
        if (kind == "planted tree" && attacker != null && attacker.IsTamed())
        {
            TrollHitsOnPlanted++;
        }

        string who = attacker == null
            ? "no attacker"
            : $"{attacker.name}{(attacker.IsTamed() ? " (tamed)" : "")}, "
              + $"{Vector3.Distance(attacker.transform.position, go.transform.position):F1} m away";
        // As a prefix, this logs the hit as it arrives, before the tree applies any damage.
        ModLog.Info($"TreeDamageLog: {kind} takes {hit.GetTotalDamage():F1} (chop "
                    + $"{hit.m_damage.m_chop:F1}, blunt {hit.m_damage.m_blunt:F1}, type {hit.m_hitType}, "
                    + $"tool tier {hit.m_toolTier}) from {who}, hit point {hit.m_point:F1}, tree at "
                    + $"{go.transform.position:F1}");
    }
}
