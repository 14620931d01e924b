/*
 * Adds CombatTestHooks.HoldStill after MonsterAI.UpdateAI. Priority.Last runs it after the
 * method's other postfixes.
 */
using HarmonyLib;
using SteveTheTroll.Testing.TestHooks;

namespace SteveTheTroll.Integrations.Harmony
{
    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    internal static class CombatTestHooks_HoldStill
    {
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(MonsterAI __instance)
        {
            CombatTestHooks.HoldStill(__instance);
        }
    }
}
