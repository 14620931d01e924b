/*
 * The prefab name loses its clone suffix, then stumps and rocks are matched by substring before
 * anything else. Any other name is split into lowercase words, and size or age words move to the
 * front. A bare species gains "tree", and the first letter is capitalised.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace SteveTheTroll.Features.Trolls.Orders.Domain;

/// <summary>A prefab's name read as words: a stump is "Stump", a copper rock is "Copper rock", a bare tree species gets "tree" added,
/// and size and age words lead.</summary>
internal static class ReadableName
{
    private static readonly string[] Ores = {"copper", "tin", "silver", "iron", "obsidian", "scrap", "coal"};
    private static readonly string[] Leads = {"small", "old", "big", "large", "tiny", "young"};
    private static readonly string[] Species =
        {"beech", "birch", "oak", "pine", "fir", "yggdrasil", "swamp", "ancient", "bush", "shrub"};

    internal static string FromPrefab(string prefab)
    {
        if (string.IsNullOrEmpty(prefab)) return "";
        var p = prefab.Replace("(Clone)", "").Trim();
        var lower = p.ToLowerInvariant();

        if (lower.StartsWith("stubbe") || lower.Contains("stump")) return "Stump";
        if (lower.Contains("rock") || lower.Contains("boulder"))
        {
            // Ores are tried in array order and the first one found wins.
            foreach (var ore in Ores)
                if (lower.Contains(ore))
                    return Upper(ore) + " rock";
            return "Rock";
        }

        var words = Split(p);
        // This is reached only when every character is a separator or digit; the trimmed name is
        // then returned unchanged.
        if (words.Count == 0) return p;
        var leads = new List<string>();
        var rest = new List<string>();
        foreach (var w in words) (Array.IndexOf(Leads, w) >= 0 ? leads : rest).Add(w);
        // "BirchTreeLog" gives birch, tree, log; with three words "tree" is dropped, giving "Birch
        // log", while a bare "TreeLog" keeps "Tree log".
        if (rest.Contains("log") && rest.Contains("tree") && rest.Count > 2) rest.Remove("tree"); // "...TreeLog" is a log first
        // "Beech_small1" splits into beech and small; small leads, beech gains tree, so the result
        // is "Small beech tree".
        if (!(rest.Contains("tree") || rest.Contains("log") || rest.Contains("bush") || rest.Contains("shrub"))
            && rest.Count > 0 && Array.IndexOf(Species, rest[0]) >= 0 && rest[0] != "bush" && rest[0] != "shrub")
            rest.Add("tree");
        leads.AddRange(rest);
        return Upper(string.Join(" ", leads.ToArray()));
    }

    private static List<string> Split(string p)
    {
        var outWords = new List<string>();
        var sb = new StringBuilder();
        for (var i = 0; i < p.Length; i++)
        {
            var c = p[i];
            // Digits count as separators and are dropped, so numbered variants read the same.
            var boundary = c == '_' || c == ' ' || c == '-' || char.IsDigit(c);
            // A capital starts a new word only after a non-capital, so a run of capitals stays as
            // one word.
            var camel = char.IsUpper(c) && sb.Length > 0 && !char.IsUpper(sb[sb.Length - 1]);
            if (boundary || camel)
            {
                if (sb.Length > 0)
                {
                    outWords.Add(sb.ToString().ToLowerInvariant());
                    sb.Length = 0;
                }

                // Separators are not kept, while a capital that split the word begins the next
                // one.
                if (boundary) continue;
            }

            sb.Append(c);
        }

        if (sb.Length > 0) outWords.Add(sb.ToString().ToLowerInvariant());
        return outWords;
    }

    private static string Upper(string s)
    {
        return s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);
    }
}
