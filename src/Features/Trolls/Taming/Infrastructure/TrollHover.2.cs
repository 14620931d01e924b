using HarmonyLib;
using KydlCore.Common;
using SteveTheTroll.Features.Trolls.Taming.Domain;
using UnityEngine;

namespace SteveTheTroll.Features.Trolls.Taming.Infrastructure
{
    /// <summary>
    /// Rewrites a tamed mountain troll's hover text: its custom name replaces the species name in the
    /// first line, and the use hint reads Stay or Follow depending on whether it follows someone.
    /// </summary>
    internal static class TrollHover
    {
        private static readonly AccessTools.FieldRef<Tameable, MonsterAI> TAI =
            AccessTools.FieldRefAccess<Tameable, MonsterAI>("m_monsterAI");
        private static float _nextLog;

        /// <summary>
        /// Postfix on the tameable's hover text. Logs the result at most every ten seconds.
        /// </summary>
        internal static void Postfix(Tameable __instance, ref string __result)
        {
            if (__instance == null || string.IsNullOrEmpty(__result)
                || !TrollTaming.IsTroll(__instance) || !__instance.IsTamed()) return;
            // Line 0 holds the name and line 1 the use hint. Hover text with a single line keeps
            // its only line and gets no hint.
            string[] lines = __result.Split('\n');
            string custom = __instance.GetHoverName();
            string species = __instance.GetName();
            // The name is swapped only when line 0 starts with the species name, so any suffix
            // such as level stars is kept.
            if (!string.IsNullOrEmpty(custom) && !string.IsNullOrEmpty(species) && lines[0].StartsWith(species))
                lines[0] = custom + lines[0].Substring(species.Length);
            MonsterAI ai = TAI(__instance);
            // A troll that has a follow target is following, so the hint offers Stay; without one
            // it offers Follow.
            bool stay = ai != null && ai.GetFollowTarget() != null;
            if (lines.Length > 1) lines[1] = Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] ")
                + Loc.T(stay ? "stevethetroll_hover_stay" : "stevethetroll_hover_follow");
            __result = string.Join("\n", lines);
            if (Time.time >= _nextLog)
            {
                // A single timer shared by all trolls limits this log to once every ten seconds.
                _nextLog = Time.time + 10f;
                ModLog.Verbose("TrollHover: " + custom + " hover text: '" + lines[0]
                    + "', E = " + (stay ? "stay" : "follow"));
            }
        }
    }
}
