/*
 * Passes the piece and hit to TrollWalls before WearNTear.Damage runs; the hook never cancels the
 * damage.
 */
using HarmonyLib;
using SteveTheTroll.Features.Trolls.Combat.Infrastructure;

namespace SteveTheTroll.Integrations.Harmony
{
    [HarmonyPatch(typeof(WearNTear), "Damage")]
    internal static class TrollWalls_WallHit
    {
        private static void Prefix(WearNTear __instance, HitData hit)
        {
            TrollWalls.WallHit.Prefix(__instance, hit);
        }
    }
}
