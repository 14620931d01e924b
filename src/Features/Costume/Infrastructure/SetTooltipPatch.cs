using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using SteveTheTroll.Configuration;
using SteveTheTroll.Core;

namespace SteveTheTroll.Features.Costume.Infrastructure
{
    /// <summary>
    /// The costume set's status-effect tooltip: the stamina lines the game writes
    /// are replaced by one compact line, and the set's carry bonus is appended.
    /// </summary>
    internal static class SetTooltipPatch
    {
        internal static void Postfix(SE_Stats __instance, ref string __result)
        {
            if (__instance == null || !__instance.name.StartsWith("SE_STT_SteveTheTroll", StringComparison.Ordinal)) return;
            // The stamina lines are folded into one line first, then the carry line goes at the
            // end; -0.5 is shown as "-50%".
            __result = Compact(__result, StaminaLabel, -0.5f);
            __result = WithPercent(__result, CarryLabel, 0.25f);
        }

        /// <summary>Appends one line with the label and the fraction as a percentage.</summary>
        internal static string WithPercent(string tooltip, string label, float fraction)
        {
            // Rounds to a whole percent, so 0.25 is shown as "+25%"; the invariant culture keeps
            // the digits the same in every locale.
            string kind = label + ": <color=orange>" + (fraction > 0f ? "+" : "")
                + (fraction * 100f)
                .ToString("0", CultureInfo.InvariantCulture) + "%</color>";

            // Trailing newlines are dropped so the new line does not come after a blank line.
            if (!string.IsNullOrEmpty(tooltip)) return tooltip.TrimEnd('\n') + "\n" + kind;
            return kind;
        }

        internal static bool IsStaminaLine(string line)
            => line != null && (line.IndexOf("stamina", StringComparison.OrdinalIgnoreCase) >= 0
                                || line.IndexOf("$base_item_modifier", StringComparison.Ordinal) >= 0);
        /// <param name="tooltip">The game's tooltip block, the stamina lines included.</param>
        /// <returns>The tooltip without the stamina lines, one own line in their place.</returns>
        internal static string Compact(string tooltip, string label, float modifier)
        {
            if (string.IsNullOrEmpty(tooltip)) return tooltip ?? "";

            string[] lines = tooltip.Split('\n');
            var kept = new List<string>(lines.Length);
            bool written = false;
            foreach (string line in lines)
            {
                if (!IsStaminaLine(line))
                {
                    kept.Add(line);
                    continue;
                }

                // Only the first stamina line is replaced by the compact line; the later ones are
                // dropped.
                if (written) continue;
                written = true;
                kept.Add(label + ": <color=orange>" + (modifier > 0f ? "+" : "")
                    + (modifier * 100f)
                .ToString("0", CultureInfo.InvariantCulture) + "%</color>");
            }
            return string.Join("\n", kept.ToArray());
        }

        internal const string StaminaLabel = "$stevethetroll_se_stamina";
        internal const string CarryLabel = "$stevethetroll_se_carry";
    }
}
