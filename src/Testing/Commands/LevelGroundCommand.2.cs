/*
 * Levels ground for a troll depot by calling DepotGround.Repair with a centre and a height. The
 * centre is the nearest STT_TrollDepot within 15 m, or the player's position if there is none. The
 * height is then lowered to the lowest depot standing within half a metre horizontally of that
 * centre. Nothing happens without a player, a world and devcommands.
 */
using System;
using SteveTheTroll.Features.Trolls.Backpack.Infrastructure;
using UnityEngine;

namespace SteveTheTroll.Testing.Commands;

/// <summary>
/// Flattens a 14 x 14 m square through <c>DepotGround.Repair</c> – at the nearest troll depot within 15 m, else wherever you stand.
/// </summary>
internal sealed class LevelGroundCommand : Jotunn.Entities.ConsoleCommand
{
  /// <summary>
  /// Measured with Vector3.Distance, so height difference counts toward the 15 m too.
  /// </summary>
  private const float DepotSearch = 15f;

  /// <inheritdoc />
  public override string Name => "stt_levelground";

  /// <inheritdoc />
  public override string Help => "SteveTheTroll test: level a 14 x 14 m square flat (at the nearest troll depot within 15 m, else where you stand)";

  /// <inheritdoc />
  public override void Run(string[] args)
  {
    Player player = Player.m_localPlayer;

    if (player == null || ZNetScene.instance == null)
    {
      Console.instance.Print("stt_levelground: no player / world");

      return;
    }

    if (!Terminal.m_cheat)
    {
      Console.instance.Print("stt_levelground: needs devcommands");

      return;
    }

    Vector3 centre = player.transform.position;
    float height = centre.y;
    string where = "where you stand";
    // Each closer depot shrinks the limit. Because only a greater distance is skipped, a depot at
    // exactly 15 m still counts, and of two equally close depots the later one wins.
    float nearest = DepotSearch;

    // Anchor on the nearest depot so the square is centred under it.
    foreach (ZNetView view in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
    {
      if (view == null || !view.IsValid() || Utils.GetPrefabName(view.gameObject) != "STT_TrollDepot")
      {
        continue;
      }

      float distance = Vector3.Distance(view.transform.position, player.transform.position);

      if (distance > nearest)
      {
        continue;
      }

      nearest = distance;
      centre = view.transform.position;
      height = view.transform.position.y;
      where = "at the troll depot " + distance.ToString("0") + " m away";
    }

    // Level to the LOWEST depot within half a metre of the centre.
    foreach (ZNetView view in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
    {
      if (view == null || !view.IsValid() || Utils.GetPrefabName(view.gameObject) != "STT_TrollDepot")
      {
        continue;
      }

      // A horizontal-only check, so depots stacked at the same spot pull the height down. Example:
      // depots at y 32.4 and 31.9 over one centre give a height of 31.9.
      Vector2 delta = new Vector2(view.transform.position.x - centre.x, view.transform.position.z - centre.z);

      if (delta.magnitude < 0.5f)
      {
        height = Mathf.Min(height, view.transform.position.y);
      }
    }

    // Repair receives only the centre and the height; the 14 x 14 in the message is fixed text. A
    // false result gives the "not available" message.
    string text = DepotGround.Repair(centre, height) ?
      "stt_levelground: levelled " + 14f.ToString("0") + " x " + 14f.ToString("0") + " m " + where + " at height " + height.ToString("F1") :
      "stt_levelground: the level op is not available";

    Console.instance.Print(text);
    KydlCore.Common.ModLog.Info("LevelGroundCommand: " + text);
  }
}
