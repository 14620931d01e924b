/*
 * Updates TrollRegistry after Tameable.OnDeath has run, and after BackpackDeathHook's prefix on
 * the same method.
 */
using HarmonyLib;
using SteveTheTroll.Features.Trolls.Registry.Infrastructure;

namespace SteveTheTroll.Integrations.Harmony
{
    [HarmonyPatch(typeof(Tameable), "OnDeath")]
    internal static class TrollRegistry_Death
    {
        private static void Postfix(Tameable __instance)
        {
            TrollRegistry.Death.Postfix(__instance);
        }
    }
}
