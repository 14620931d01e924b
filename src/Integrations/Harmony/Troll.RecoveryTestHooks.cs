/*
 * Passes each WearNTear.RPC_Damage piece and hit to RecoveryTestHooks.CountWallHits before the
 * damage is applied; the hook never blocks it.
 */
using HarmonyLib;
using SteveTheTroll.Testing.TestHooks;

namespace SteveTheTroll.Integrations.Harmony
{
    [HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
    internal static class RecoveryTestHooks_CountWallHits
    {
        private static void Prefix(WearNTear __instance, HitData hit)
        {
            RecoveryTestHooks.CountWallHits.Prefix(__instance, hit);
        }
    }
}
