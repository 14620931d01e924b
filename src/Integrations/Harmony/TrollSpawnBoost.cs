/*
 * Feeds TrollSpawnBoost from SpawnSystem. A prefix sees each spawner list before UpdateSpawnList,
 * a postfix can change a candidate spawn point and its verdict, and a prefix sees every Spawn
 * call. A prefix on Humanoid.GiveDefaultItems passes each humanoid to LogForBoosted.
 */
using System.Collections.Generic;
using HarmonyLib;
using SteveTheTroll.Features.Trolls.World.Infrastructure;
using UnityEngine;

namespace SteveTheTroll.Integrations.Harmony
{
    [HarmonyPatch(typeof(SpawnSystem), "UpdateSpawnList")]
    internal static class TrollSpawnBoost_SpawnList
    {
        private static void Prefix(SpawnSystem __instance, List<SpawnSystem.SpawnData> spawners, bool eventSpawners)
        {
            TrollSpawnBoost.SpawnList.Prefix(__instance, spawners, eventSpawners);
        }

        /// <summary>
        /// A finalizer runs on every exit from UpdateSpawnList, including a thrown exception. With
        /// no exception parameter it lets any exception continue.
        /// </summary>
        private static void Finalizer()
        {
            TrollSpawnBoost.SpawnList.Finalizer();
        }
    }

    [HarmonyPatch(typeof(SpawnSystem), "IsSpawnPointGood")]
    internal static class TrollSpawnBoost_SpawnRing
    {
        /// <summary>
        /// spawnPoint and __result are both ref, so the postfix can replace the chosen point as
        /// well as IsSpawnPointGood's answer.
        /// </summary>
        private static void Postfix(SpawnSystem.SpawnData spawn, ref Vector3 spawnPoint, ref bool __result)
        {
            TrollSpawnBoost.SpawnRing.Postfix(spawn, ref spawnPoint, ref __result);
        }
    }

    [HarmonyPatch(typeof(SpawnSystem), "Spawn")]
    internal static class TrollSpawnBoost_SpawnOne
    {
        private static void Prefix(SpawnSystem.SpawnData critter, Vector3 spawnPoint)
        {
            TrollSpawnBoost.SpawnOne.Prefix(critter, spawnPoint);
        }
    }

    [HarmonyPatch(typeof(Humanoid), "GiveDefaultItems")]
    internal static class TrollSpawnBoost_LogForBoosted
    {
        private static void Prefix(Humanoid __instance)
        {
            TrollSpawnBoost.LogForBoosted.Prefix(__instance);
        }
    }
}
