using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using KydlCore.Common;
using UnityEngine;

namespace SteveTheTroll.Testing.Commands;

/// <summary>
/// Dumps every player-built piece and every dropped item within reach of a CAPTURE CENTRE to
/// <c>build_dump.txt</c>, with each object's position as an OFFSET FROM THAT CENTRE in world axes (x east,
/// y up, z north). <c>stt_dumpbuild anchor</c> remembers the centre for the session;
/// <c>stt_dumpbuild [radius]</c> uses it, or the player when none is set.
/// </summary>
internal sealed class BuildDumpCommand : SttCommand
{
    private const float DefaultRadius = 12f;
    private const float MaxRadius = 40f;

    /// <summary>
    /// Height window, metres: the dump keeps only what lies within this much VERTICAL distance of the
    /// capture centre as well as within the radius.
    /// </summary>
    private const float VerticalWindow = 30f;

    /// <summary>The capture centre remembered for the session; null means the player.</summary>
    private static Vector3? _anchor;

    public override string Name => "stt_dumpbuild";

    public override string Help => "SteveTheTroll: 'anchor' = remember this spot as capture centre, "
                                   + "'clear' = forget it, [radius m] = write the pieces and dropped items "
                                   + "around the anchor (or you) to a new file";

    protected override void Execute(string[] args)
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            Console.instance.Print("stt_dumpbuild: no player");
            return;
        }

        // Trimmed and lower-cased with the invariant culture, so "Anchor" and " ANCHOR " both
        // match.
        string sub = args != null && args.Length > 0 ? args[0].Trim().ToLowerInvariant() : "";
        if (sub == "anchor")
        {
            // Keeps the player's position at this moment. The static field keeps it until "clear"
            // or the game process ends.
            _anchor = player.transform.position;
            string set = $"stt_dumpbuild: anchor set to {_anchor.Value:F2}";
            ModLog.Info($"BuildDump: {set}");
            Console.instance.Print(set);
            return;
        }

        if (sub == "clear")
        {
            _anchor = null;
            Console.instance.Print("stt_dumpbuild: anchor cleared (the next capture centres on you)");
            return;
        }

        float radius = DefaultRadius;
        // Any argument that is neither a keyword nor a number falls back to the default radius.
        if (sub.Length > 0
            && !float.TryParse(sub, NumberStyles.Float, CultureInfo.InvariantCulture, out radius))
        {
            radius = DefaultRadius; // an unparseable arg falls back rather than throwing on a console typo
        }

        // Example: 100 becomes 40, and 0 or a negative value becomes 0.5.
        radius = Mathf.Clamp(radius, 0.5f, MaxRadius);
        Console.instance.Print(
            "stt_dumpbuild: "
            + Dump(_anchor ?? player.transform.position, _anchor.HasValue, player.transform.position, radius));
    }

    /// <summary>
    /// Scans the scene for player-built pieces (a <see cref="Piece"/> with a <see cref="ZNetView"/>) and
    /// dropped <see cref="ItemDrop"/>s within <paramref name="radius"/> of the capture centre, writes
    /// <c>build_dump.txt</c> and a timestamped copy, and returns a chat-sized summary.
    /// <para><paramref name="anchored"/> is recorded in the file so a later reader can tell a deliberate
    /// capture centre from a fallback to the player.</para>
    /// </summary>
    internal static string Dump(Vector3 centre, bool anchored, Vector3 player, float radius)
    {
        List<KeyValuePair<string, Transform>> found = new();
        foreach (Piece piece in UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None))
        {
            // Pieces without a ZNetView are skipped. Dropped items below need no such check.
            if (piece != null && piece.GetComponent<ZNetView>() != null
                && Inside(piece.transform.position, centre, radius))
            {
                found.Add(new KeyValuePair<string, Transform>(
                    Utils.GetPrefabName(piece.gameObject), piece.transform));
            }
        }

        // Taken before the drops are appended, so the first `pieces` entries are pieces. Drop
        // counts are derived by subtraction.
        int pieces = found.Count;
        foreach (ItemDrop drop in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
        {
            if (drop != null && Inside(drop.transform.position, centre, radius))
            {
                found.Add(new KeyValuePair<string, Transform>(
                    Utils.GetPrefabName(drop.gameObject), drop.transform));
            }
        }

        ModLog.Info($"BuildDump: player at {player:F2}, centre {centre:F2}"
            + $"{(anchored ? " (anchor)" : " (the player, no anchor set)")}, "
            + $"radius {radius.ToString("F1", CultureInfo.InvariantCulture)} m (+-{VerticalWindow} m high): "
            + $"{pieces} piece(s), {found.Count - pieces} dropped item(s)");
        // When nothing is found, no file is written and the previous build_dump.txt stays.
        if (found.Count == 0)
        {
            return $"nothing within {radius} m of {centre:F1}";
        }

        CultureInfo inv = CultureInfo.InvariantCulture;

        List<string> lines = new();
        float lowestY = float.MaxValue;
        Vector3 sum = Vector3.zero;
        foreach (KeyValuePair<string, Transform> entry in found)
        {
            Transform t = entry.Value;
            // Not rotated into any local frame. Example: an object at (105, 32, 210) with the
            // centre at (100, 30, 200) gives offset 5 2 10.
            Vector3 offset = t.position - centre;    // in the capture centre's frame, world axes
            Vector3 euler = t.rotation.eulerAngles;    // WORLD euler
            Vector3 scale = t.lossyScale;
            sum += t.position;
            lowestY = Mathf.Min(lowestY, t.position.y);

            // The invariant culture keeps '.' as the decimal mark and spaces as separators.
            // "0.###" drops trailing zeros, so 2.500 prints as 2.5 and 2 as 2.
            lines.Add(entry.Key
                + " | " + offset.x.ToString("0.###", inv)
                + " " + offset.y.ToString("0.###", inv)
                + " " + offset.z.ToString("0.###", inv)
                + " | " + euler.x.ToString("0.#", inv)
                + " " + euler.y.ToString("0.#", inv)
                + " " + euler.z.ToString("0.#", inv)
                + " | " + scale.x.ToString("0.###", inv)
                + " " + scale.y.ToString("0.###", inv)
                + " " + scale.z.ToString("0.###", inv)
                + " | world " + t.position.x.ToString("0.###", inv)
                + " " + t.position.y.ToString("0.###", inv)
                + " " + t.position.z.ToString("0.###", inv));
        }

        // Ordinal sort, so two dumps of the same build compare line by line.
        lines.Sort(Order);

        // The captured objects' centroid x/z, with y = their lowest point, as a base for the construction.
        Vector3 average = sum / found.Count;
        // Example: two objects at (0, 30, 0) and (4, 32, 2) give a base of (2, 30, 1).
        average.y = lowestY;

        StringBuilder file = new();
        file.AppendLine($"# stt_dumpbuild {System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", inv)}, {found.Count} object(s): {pieces} piece(s), {found.Count - pieces} dropped item(s)");
        file.AppendLine($"# player at {player:F3}; capture centre {centre:F3}{(anchored ? " (anchor)" : " (the player: no anchor set)")}; radius {radius.ToString("F1", inv)} m horizontal, +-{VerticalWindow} m vertical");
        file.AppendLine($"# centre of the objects, lowest y (for a construction base): {average:F3} = offset {average - centre:F3} from the capture centre");
        file.AppendLine("# prefab | offset x y z from the capture centre, WORLD axes | rotation euler x y z, WORLD | lossy scale x y z | world position x y z");
        foreach (string line in lines)
        {
            file.AppendLine(line);
        }

        string text = file.ToString();
        // Every dump writes its OWN timestamped file and the live one, so a later dump never
        // overwrites a wanted one.
        string stamped = ModCache.File("SteveTheTroll",
            "build_dump_" + System.DateTime.Now.ToString("yyyyMMdd_HHmmss", inv) + ".txt");
        File.WriteAllText(stamped, text);
        // build_dump.txt always holds the most recent dump. The stamped files keep the earlier
        // ones.
        File.WriteAllText(ModCache.File("SteveTheTroll", "build_dump.txt"), text);
        foreach (string line in lines)
        {
            ModLog.Verbose($"BuildDump: {line}");
        }

        ModLog.Info($"BuildDump: {found.Count} object(s) written to {stamped}");
        return $"{found.Count} object(s) ({pieces} pieces, {found.Count - pieces} dropped items) -> {stamped}";
    }

    /// <summary>
    /// The capture predicate: XZ within <paramref name="radius"/> AND within
    /// <see cref="VerticalWindow"/> vertically of the centre.
    /// </summary>
    private static bool Inside(Vector3 at, Vector3 centre, float radius)
    {
        float dx = at.x - centre.x;
        float dz = at.z - centre.z;
        // Compares squared distances with inclusive bounds. Example: radius 12, dx 7 and dz 9 give
        // 130 ≤ 144, so the object is kept.
        return dx * dx + dz * dz <= radius * radius
               && Mathf.Abs(at.y - centre.y) <= VerticalWindow;
    }

    /// <summary>
    /// An ordinal compare, so the order is the same under any culture.
    /// </summary>
    internal static int Order(string a, string b) => string.CompareOrdinal(a, b);
}
