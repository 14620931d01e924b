/*
 * For a tamed troll, rewrites Valheim's tameable hover text. At the start of the first line the
 * original name gives way to the hover name, and the second line becomes a Use-key hint saying
 * whether pressing it will make the troll stay or follow.
 */
using HarmonyLib;
using KydlCore.Common;
using SteveTheTroll.Features.Trolls.Taming.Domain;
using UnityEngine;

namespace SteveTheTroll.Features.Trolls.Taming.Infrastructure
{
    // Localization: the pet's name from its tameable text first line, action hints on the second.
    [HarmonyPatch(typeof(Tameable), "GetHoverText")]
    internal static class TrollHover
    {
        private static readonly AccessTools.FieldRef<Tameable, MonsterAI> TAI =
            AccessTools.FieldRefAccess<Tameable, MonsterAI>("m_monsterAI");
        private static float _nextLog;

        internal static void Postfix(Tameable __instance, ref string __result)
        {
            if (__instance == null || string.IsNullOrEmpty(__result) || !TrollTaming.IsTroll(__instance) || !__instance.IsTamed())
            {
                return;
            }
            string[] lines = __result.Split('\n');
            string name = __instance.GetHoverName();
            string original = __instance.GetName();
            // The swap happens only when the first line begins with the original name; any suffix
            // after it is kept.
            if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(original) && lines[0].StartsWith(original))
            {
                lines[0] = name + lines[0].Substring(original.Length);
            }
            MonsterAI ai = TAI(__instance);
            // E answers stay while it follows someone, follow otherwise.
            bool stay = ai != null && ai.GetFollowTarget() != null;
            // Text with a single line gets only the name swap.
            if (lines.Length > 1)
            {
                lines[1] = Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] ") +
                           KydlCore.Common.Loc.T(stay ? "stevethetroll_hover_stay" : "stevethetroll_hover_follow");
            }
            __result = string.Join("\n", lines);
            if (Time.time >= _nextLog)
            {
                // The hover text is built every frame while aimed at, so the log is held to once
                // per 10 s.
                _nextLog = Time.time + 10f;
                ModLog.Verbose("TrollHover: " + name + " hover text: '" + lines[0] + "', E = " + (stay ? "stay" : "follow"));
            }
        }
    }
}
