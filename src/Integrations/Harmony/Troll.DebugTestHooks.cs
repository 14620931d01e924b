/*
 * Hands the tree and its incoming hit to TreeDamageLog before TreeBase.RPC_Damage runs; the hook
 * cannot cancel the damage.
 */
using HarmonyLib;
using SteveTheTroll.Testing.TestHooks;

namespace SteveTheTroll.Integrations.Harmony
{
    [HarmonyPatch(typeof(TreeBase), "RPC_Damage")]
    internal static class TreeDamageLog_Patch
    {
        private static void Prefix(TreeBase __instance, HitData hit)
        {
            TreeDamageLog.Prefix(__instance, hit);
        }
    }
}
