/*
 * Feeds TamedTrollSpeed from three game methods: a prefix before Character.UpdateSwimming, and
 * postfixes after CharacterAnimEvent.CustomFixedUpdate and CharacterAnimEvent.Speed. None of these
 * hooks can skip the original; they run alongside it.
 */
using HarmonyLib;
using SteveTheTroll.Features.Trolls.Taming.Infrastructure;

namespace SteveTheTroll.Integrations.Harmony
{
    [HarmonyPatch(typeof(Character), "UpdateSwimming")]
    internal static class TamedTrollSpeed_SwimUpdate
    {
        private static void Prefix(Character __instance)
        {
            TamedTrollSpeed.SwimUpdate.Prefix(__instance);
        }
    }

    [HarmonyPatch(typeof(CharacterAnimEvent), nameof(CharacterAnimEvent.CustomFixedUpdate))]
    internal static class TamedTrollSpeed_Free
    {
        private static void Postfix(CharacterAnimEvent __instance)
        {
            TamedTrollSpeed.Free.Postfix(__instance);
        }
    }

    [HarmonyPatch(typeof(CharacterAnimEvent), "Speed")]
    internal static class TamedTrollSpeed_AttackClip
    {
        /// <summary>
        /// Harmony binds speedScale by name, so the postfix receives the same scale the game passed
        /// to Speed.
        /// </summary>
        private static void Postfix(CharacterAnimEvent __instance, float speedScale)
        {
            TamedTrollSpeed.AttackClip.Postfix(__instance, speedScale);
        }
    }
}
