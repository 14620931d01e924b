using HarmonyLib;
using KydlCore.Common;
using SteveTheTroll.Configuration;
using SteveTheTroll.Features.Trolls.Taming.Infrastructure;
using UnityEngine;

namespace SteveTheTroll.Features.Trolls.Combat.Infrastructure
{
    /// <summary>
    /// Own trolls do not swing within the configured radius around the player's bed (the custom
    /// spawn point), so the sleeping owner stays out of their hits.
    /// </summary>
    internal static class TrollNoHit
    {
        static float _nextLog;
        static int _blocked;

        internal static bool Bed(out Vector3 bed)
        {
            // bed is set first because an out parameter must be assigned on the early return too.
            bed = Vector3.zero;
            var profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            if (profile == null || !profile.HaveCustomSpawnPoint())
            {
                return false;
            }
            bed = profile.GetCustomSpawnPoint();
            return true;
        }

        internal static bool Inside(Vector3 bed, Vector3 pos, float radius)
        {
            // Only x and z are compared, so height never moves a position in or out of the zone.
            return SteveTheTroll.Features.Trolls.Combat.Domain.NoHitRules.Inside(bed.x, bed.z, pos.x, pos.z, radius);
        }

        internal static bool InZone(Vector3 pos)
        {
            // With the mod off, or with no custom spawn point, no position is ever in the zone.
            return ModSettings.On && Bed(out var bed) && Inside(bed, pos, ModSettings.NoHitRadius.Value);
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        internal static class NoSwing
        {
            // Stops the swing of a tamed troll owned by the local player while it stands in the
            // bed's no-hit zone.
            internal static bool Prefix(Humanoid __instance, ref bool __result)
            {
                // Non-tamed or non-troll attackers pass through untouched; returning true lets the
                // game's StartAttack run.
                if (__instance == null || !__instance.IsTamed() || !TrollTaming.IsTroll(__instance))
                {
                    return true;
                }
                var player = Player.m_localPlayer;
                if (player == null || TrollTaming.Owner(__instance) != player.GetPlayerID()
                    || !InZone(__instance.transform.position))
                {
                    return true;
                }
                // Returning false skips the game's StartAttack; __result false tells callers that
                // no attack started.
                __result = false;
                _blocked++;
                if (Time.time >= _nextLog)
                {
                    // Blocked swings are still counted while the log line waits out its 10 s
                    // pause.
                    _nextLog = Time.time + 10f;
                    ModLog.Verbose($"{nameof(TrollNoHit)}: {TrollTaming.Tag(__instance)} is within " +
                                   $"{ModSettings.NoHitRadius.Value:0} m of the bed - no swing ({_blocked} swing(s) stopped so far)");
                }
                return false;
            }
        }
    }
}
