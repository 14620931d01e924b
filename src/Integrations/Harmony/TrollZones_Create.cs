/*
 * Wraps ZNetScene.CreateObjects. The prefix receives the list of nearby ZDOs before objects are
 * created, and the postfix runs once creation finishes.
 */
using System.Collections.Generic;
using HarmonyLib;
using SteveTheTroll.Features.Trolls.World.Infrastructure;

namespace SteveTheTroll.Integrations.Harmony
{
    [HarmonyPatch(typeof(ZNetScene), "CreateObjects")]
    internal static class TrollZones_Create
    {
        private static void Postfix()
        {
            TrollZones.Create.Postfix();
        }

        /// <summary>
        /// Harmony runs the prefix first even though it is declared after the postfix.
        /// </summary>
        private static void Prefix(List<ZDO> currentNearObjects)
        {
            TrollZones.Create.Prefix(currentNearObjects);
        }
    }
}
