/*
 * Hooks Tameable.OnDeath with a prefix, so BackpackDeath.Prefix runs with the dying tamed creature
 * before the game's own death handling.
 */
using HarmonyLib;
using SteveTheTroll.Features.Trolls.Backpack.Infrastructure;

namespace SteveTheTroll.Integrations.Harmony
{
    [HarmonyPatch(typeof(Tameable), "OnDeath")]
    internal static class BackpackDeathHook
    {
        private static void Prefix(Tameable __instance)
        {
            BackpackDeath.Prefix(__instance);
        }
    }
}
