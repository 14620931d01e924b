/*
 * Connects riding to the game. Tameable interaction and hover text go to RideInteract, and the
 * ride session ends when the player dies, the ridden troll dies or the player teleports. While a
 * troll is ridden, BaseAI move and look calls and outside StartAttack calls are skipped for it,
 * and any SetMoveDir from elsewhere is counted and traced. RidingBlock holds the ridden test that
 * the BaseAI hooks share.
 */
using System.Diagnostics;
using System.Reflection;
using HarmonyLib;
using KydlCore.Common;
using SteveTheTroll.Features.Riding.Domain;
using SteveTheTroll.Features.Riding.Infrastructure;
using UnityEngine;

namespace SteveTheTroll.Integrations.Harmony
{
    [HarmonyPatch(typeof(Tameable), nameof(Tameable.Interact))]
    internal static class RidingPatch_Interact
    {
        private static bool Prefix(Tameable __instance, Humanoid user, bool hold, bool alt, ref bool __result)
        {
            // A false return hands the interaction entirely to riding, and __result is the value
            // Interact reports.
            return RideInteract.Prefix(__instance, user, hold, alt, ref __result);
        }
    }

    [HarmonyPatch(typeof(Tameable), nameof(Tameable.GetHoverText))]
    internal static class RidingPatch_Hover
    {
        private static void Postfix(Tameable __instance, ref string __result)
        {
            RideInteract.Hover(__instance, ref __result);
        }
    }

    [HarmonyPatch(typeof(Player), "OnDeath")]
    internal static class RidingPatch_PlayerDeath
    {
        private static void Prefix(Player __instance)
        {
            RideSession.End(__instance, EndReason.PlayerDied);
        }
    }

    /// <summary>
    /// This patches Character rather than Tameable, so it fires for every dying character and is
    /// narrowed to the ridden one below.
    /// </summary>
    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class RidingPatch_TrollDeath
    {
        private static void Prefix(Character __instance)
        {
            if (RideSession.IsRidden(__instance))
            {
                // The dying character is the mount and not the rider, so the session is ended
                // through the local player.
                RideSession.End(Player.m_localPlayer, EndReason.TrollDied);
            }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.TeleportTo))]
    internal static class RidingPatch_Teleport
    {
        private static void Prefix(Player __instance)
        {
            RideSession.End(__instance, EndReason.Teleported);
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.SetMoveDir))]
    internal static class RidingPatch_MoveDirTrace
    {
        private static void Prefix(Character __instance, Vector3 dir)
        {
            // Calls made while TrollSaddle.Setting is true come from the saddle; only other
            // setters on a ridden troll count as foreign.
            if (!RideSession.IsRidden(__instance) || TrollSaddle.Setting)
            {
                return;
            }
            // The count is taken before the rate check, so the logged total also includes sets
            // that were not logged.
            TrollSaddle.ForeignMoveSets++;
            // Uses the same key and interval as the log call below, so the stack walk is paid only
            // when a line will be written.
            if (!ModLog.IsDue("RidingPatch.moveDirTrace", 1.0))
            {
                return;
            }
            // Skipping two frames drops this prefix and the patched SetMoveDir, so the first frame
            // read is the caller. The false argument omits file and line info.
            StackTrace stack = new StackTrace(2, false);
            string caller = "";
            // Joins at most five frames, innermost first, for example "A.Drive <- B.Update". A
            // method with no declaring type shows as ".Name".
            for (int i = 0; i < stack.FrameCount && i < 5; i++)
            {
                MethodBase m = stack.GetFrame(i).GetMethod();
                caller += (i > 0 ? " <- " : "") + m.DeclaringType?.ToString() + "." + m.Name;
            }
            ModLog.Every("RidingPatch.moveDirTrace", 1.0,
                $"RidingPatch: the ridden troll's move direction was set to {dir:F2} by {caller} ({TrollSaddle.ForeignMoveSets} foreign set(s) since the last count reset; expected 0 - every driver asks RiddenGate first)");
        }
    }

    /// <summary>
    /// Shared test for the BaseAI steering hooks: the troll is being ridden.
    /// </summary>
    internal static class RidingBlock
    {
        internal static bool Ridden(BaseAI ai)
        {
            // Returns false before any component lookup when there is no AI or no session troll.
            if (ai == null || RideSession.Troll == null)
            {
                return false;
            }
            return RideSession.IsRidden(ai.GetComponent<Character>());
        }
    }

    [HarmonyPatch(typeof(BaseAI), "MoveTo")]
    internal static class RidingPatch_BlockMoveTo
    {
        private static bool Prefix(BaseAI __instance, ref bool __result)
        {
            if (!RidingBlock.Ridden(__instance))
            {
                return true;
            }
            // MoveTo is skipped and reports false to its caller.
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(BaseAI), "MoveTowards")]
    internal static class RidingPatch_BlockMoveTowards
    {
        private static bool Prefix(BaseAI __instance)
        {
            // These methods return nothing, so no __result is needed; negating the test skips them
            // only for the ridden troll.
            return !RidingBlock.Ridden(__instance);
        }
    }

    [HarmonyPatch(typeof(BaseAI), "StopMoving")]
    internal static class RidingPatch_BlockStop
    {
        private static bool Prefix(BaseAI __instance)
        {
            return !RidingBlock.Ridden(__instance);
        }
    }

    [HarmonyPatch(typeof(BaseAI), "LookAt")]
    internal static class RidingPatch_BlockLookAt
    {
        private static bool Prefix(BaseAI __instance)
        {
            return !RidingBlock.Ridden(__instance);
        }
    }

    [HarmonyPatch(typeof(BaseAI), "LookTowards")]
    internal static class RidingPatch_BlockLookTowards
    {
        private static bool Prefix(BaseAI __instance)
        {
            return !RidingBlock.Ridden(__instance);
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    internal static class RidingPatch_BlockAttack
    {
        private static bool Prefix(Humanoid __instance, ref bool __result)
        {
            // While TrollSaddle.Attacking is true the attack proceeds. Otherwise a StartAttack on
            // the ridden character is skipped and reported as false. TrollNoHit_NoSwing also
            // prefixes this method.
            if (TrollSaddle.Attacking || !RideSession.IsRidden(__instance))
            {
                return true;
            }
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.GetTopPoint))]
    internal static class RidingPatch_NameTag
    {
        private static void Postfix(Character __instance, ref Vector3 __result)
        {
            // Lets RideSession.NameTag replace the computed top point of a character.
            RideSession.NameTag(__instance, ref __result);
        }
    }
}
