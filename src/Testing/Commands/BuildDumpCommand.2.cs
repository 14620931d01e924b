using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace SteveTheTroll.Testing.Commands;

/// <summary>
/// <c>stt_dumpbuild [anchor|clear|radius]</c> — captures the construction around a spot (the player until <c>stt_dumpbuild anchor</c> sets one)
/// as a sorted list of prefab names with offset, ROTATION (<c>x y z</c> euler degrees), lossy scale and world position. Every <see cref="Piece"/>
/// and every <see cref="ItemDrop"/> within the radius of the centre and within 30 m of its height is written to the mod cache as
/// <c>build_dump_&lt;time&gt;.txt</c> plus <c>build_dump.txt</c>. Offsets are in WORLD axes from the capture centre.
/// </summary>
internal sealed class BuildDumpCommand : Jotunn.Entities.ConsoleCommand
{
  /// <summary>
  /// Default capture radius in metres, horizontal.
  /// </summary>
  private const float DefaultRadius = 12f;

  /// <summary>
  /// Upper bound for the radius argument, in metres.
  /// </summary>
  private const float MaxRadius = 40f;

  /// <summary>
  /// Vertical half-window, metres: only objects within 30 m above or below the capture centre count.
  /// </summary>
  private const float VerticalWindow = 30f;

  /// <summary>
  /// The capture centre when set, world coordinates; <see langword="null"/> while the player's position is the centre. Lost on a restart.
  /// </summary>
  private static Vector3? _anchor;

  /// <inheritdoc />
  public override string Name => "stt_dumpbuild";

  /// <inheritdoc />
  public override string Help =>
    "SteveTheTroll: 'anchor' = remember this spot as capture centre, 'clear' = forget it, [radius m] = write the pieces and dropped items around the anchor (or you) to a new file";

  /// <inheritdoc />
  public override void Run(string[] args)
  {
    Player player = Player.m_localPlayer;

    if (player == null)
    {
      Console.instance.Print("stt_dumpbuild: no player");

      return;
    }

    // The argument is trimmed and lowercased, so "Anchor" and " clear" are matched as well.
    string command = args != null && args.Length > 0 ? args[0].Trim().ToLowerInvariant() : "";

    if (command == "anchor")
    {
      _anchor = player.transform.position;
      string message = "stt_dumpbuild: anchor set to " + _anchor.Value.ToString("F2");
      KydlCore.Common.ModLog.Info("BuildDump: " + message);
      Console.instance.Print(message);

      return;
    }

    if (command == "clear")
    {
      _anchor = null;
      Console.instance.Print("stt_dumpbuild: anchor cleared (the next capture centres on you)");

      return;
    }

    float radius = DefaultRadius;

    // TryParse writes 0 on failure, so the default is restored; an empty argument keeps the
    // default.
    if (command.Length > 0 && !float.TryParse(command, NumberStyles.Float, CultureInfo.InvariantCulture, out radius))
    {
      radius = DefaultRadius;
    }

    // Example: 100 becomes 40 m; 0, or a failed parse, does not reach 0 and becomes 0.5 m.
    radius = Mathf.Clamp(radius, 0.5f, MaxRadius);

    Console.instance.Print("stt_dumpbuild: " + Dump(_anchor ?? player.transform.position, _anchor != null, player.transform.position, radius));
  }

  /// <summary>
  /// Ordinal comparison keeps the order the same on every machine locale.
  /// </summary>
  internal static int Order(string a, string b)
  {
    return string.CompareOrdinal(a, b);
  }

  internal static string Dump(Vector3 centre, bool anchored, Vector3 player, float radius)
  {
    List<KeyValuePair<string, Transform>> found = new List<KeyValuePair<string, Transform>>();

    foreach (Piece piece in UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None))
    {
      // Only pieces with a ZNetView are kept; dropped items are not filtered that way.
      if (piece != null && piece.GetComponent<ZNetView>() != null && Inside(piece.transform.position, centre, radius))
      {
        found.Add(new KeyValuePair<string, Transform>(Utils.GetPrefabName(piece.gameObject), piece.transform));
      }
    }

    // Pieces are added before items, so this count splits the list into its two groups.
    int pieces = found.Count;

    foreach (ItemDrop item in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
    {
      if (item != null && Inside(item.transform.position, centre, radius))
      {
        found.Add(new KeyValuePair<string, Transform>(Utils.GetPrefabName(item.gameObject), item.transform));
      }
    }

    KydlCore.Common.ModLog.Info("BuildDump: player at " + player.ToString("F2") + ", centre " + centre.ToString("F2") + (anchored ? " (anchor)" : " (the player, no anchor set)") +
      ", radius " + radius.ToString("F1", CultureInfo.InvariantCulture) + " m (+-" + VerticalWindow + " m high): " + pieces + " piece(s), " + (found.Count - pieces) + " dropped item(s)");

    if (found.Count == 0)
    {
      // An empty capture writes no file at all.
      return "nothing within " + radius + " m of " + centre.ToString("F1");
    }

    CultureInfo culture = CultureInfo.InvariantCulture;
    List<string> lines = new List<string>();
    float lowest = float.MaxValue;
    Vector3 average = Vector3.zero;

    foreach (KeyValuePair<string, Transform> pair in found)
    {
      Transform entry = pair.Value;
      Vector3 relative = entry.position - centre;
      Vector3 euler = entry.rotation.eulerAngles;
      Vector3 scale = entry.lossyScale;
      average += entry.position;
      // The lowest y across all objects becomes the reported base height.
      lowest = Mathf.Min(lowest, entry.position.y);

      lines.Add(pair.Key + " | " +
        relative.x.ToString("0.###", culture) + " " + relative.y.ToString("0.###", culture) + " " + relative.z.ToString("0.###", culture) + " | " +
        euler.x.ToString("0.#", culture) + " " + euler.y.ToString("0.#", culture) + " " + euler.z.ToString("0.#", culture) + " | " +
        scale.x.ToString("0.###", culture) + " " + scale.y.ToString("0.###", culture) + " " + scale.z.ToString("0.###", culture) + " | world " +
        entry.position.x.ToString("0.###", culture) + " " + entry.position.y.ToString("0.###", culture) + " " + entry.position.z.ToString("0.###", culture));
    }

    // Alphabetical, so lines of the same prefab (pieces and dropped items alike) sit together.
    lines.Sort(Order);
    Vector3 mean = average / found.Count;
    // Example: objects at y 10, 12 and 15 give a mean whose y is 10, not the average 12.3.
    mean.y = lowest;

    StringBuilder text = new StringBuilder();
    text.AppendLine("# stt_dumpbuild " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", culture) + ", " + found.Count + " object(s): " + pieces + " piece(s), " +
      (found.Count - pieces) + " dropped item(s)");
    text.AppendLine("# player at " + player.ToString("F3") + "; capture centre " + centre.ToString("F3") + (anchored ? " (anchor)" : " (the player: no anchor set)") + "; radius " +
      radius.ToString("F1", culture) + " m horizontal, +-" + VerticalWindow + " m vertical");
    text.AppendLine("# centre of the objects, lowest y (for a construction base): " + mean.ToString("F3") + " = offset " + (mean - centre).ToString("F3") + " from the capture centre");
    text.AppendLine("# prefab | offset x y z from the capture centre, WORLD axes | rotation euler x y z, WORLD | lossy scale x y z | world position x y z");

    foreach (string line in lines)
    {
      text.AppendLine(line);
    }

    string written = text.ToString();
    string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss", culture);
    // The timestamped file is kept, and build_dump.txt is overwritten with the latest capture each
    // time; two captures in the same second share one name.
    string file = KydlCore.Common.ModCache.File("SteveTheTroll", "build_dump_" + stamp + ".txt");
    File.WriteAllText(file, written);

    File.WriteAllText(KydlCore.Common.ModCache.File("SteveTheTroll", "build_dump.txt"), written);

    foreach (string listing in lines)
    {
      KydlCore.Common.ModLog.Verbose("BuildDump: " + listing);
    }

    KydlCore.Common.ModLog.Info("BuildDump: " + found.Count + " object(s) written to " + file);

    return found.Count + " object(s) (" + pieces + " pieces, " + (found.Count - pieces) + " dropped items) -> " + file;
  }

  private static bool Inside(Vector3 at, Vector3 centre, float radius)
  {
    float dx = at.x - centre.x;
    float dz = at.z - centre.z;

    // A cylinder, not a sphere: the horizontal radius plus 30 m up or down.
    return dx * dx + dz * dz <= radius * radius && Mathf.Abs(at.y - centre.y) <= VerticalWindow;
  }
}
