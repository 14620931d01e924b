/*
 * Runs TrollHome.Logout.Prefix before Game.Logout's own code.
 */
using HarmonyLib;
using SteveTheTroll.Features.Trolls.Home.Infrastructure;

namespace SteveTheTroll.Integrations.Harmony
{
    [HarmonyPatch(typeof(Game), nameof(Game.Logout))]
    internal static class TrollHome_Logout
    {
        private static void Prefix()
        {
            TrollHome.Logout.Prefix();
        }
    }
}
