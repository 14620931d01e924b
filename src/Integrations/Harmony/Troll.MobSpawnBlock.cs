/*
 * Lets MobSpawnBlock veto any SpawnSystem.Spawn call and reports every Character right after its
 * Awake.
 */
using HarmonyLib;
using SteveTheTroll.Testing.TestHooks;
using UnityEngine;

namespace SteveTheTroll.Integrations.Harmony
{
    [HarmonyPatch(typeof(SpawnSystem), "Spawn")]
    internal static class MobSpawnBlock_Patch
    {
        /// <summary>
        /// A false from Allows skips the spawn. TrollSpawnBoost_SpawnOne also prefixes Spawn.
        /// </summary>
        private static bool Prefix(SpawnSystem.SpawnData critter, Vector3 spawnPoint)
        {
            return MobSpawnBlock.Allows(critter, spawnPoint);
        }
    }

    [HarmonyPatch(typeof(Character), "Awake")]
    internal static class MobSpawnBlock_Appeared
    {
        private static void Postfix(Character __instance)
        {
            MobSpawnBlock.ReportAppeared(__instance);
        }
    }
}
