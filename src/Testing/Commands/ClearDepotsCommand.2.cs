/*
 * Deletes troll depot frames, and chests carrying the stt_depot flag, that lie within a horizontal
 * radius of the player, or across the whole world when no radius is given. The ZDO table is
 * scanned first to collect candidates, and only then is anything destroyed. A loaded candidate is
 * destroyed through ZNetScene after ownership is claimed, and an unloaded one is taken over by
 * this session and removed through ZDOMan. Nothing happens without a player, a world and
 * devcommands.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace SteveTheTroll.Testing.Commands;

/// <summary>
/// Bulk-cleans the troll depots of a world: every depot frame AND every depot chest (the ZDOs flagged
/// <c>stt_depot</c>) within the radius, owned-then-destroyed like <c>stt_clear</c>, loaded or not.
/// </summary>
internal sealed class ClearDepotsCommand : Jotunn.Entities.ConsoleCommand
{
  private static readonly AccessTools.FieldRef<ZDOMan, Dictionary<ZDOID, ZDO>> Objects =
    AccessTools.FieldRefAccess<ZDOMan, Dictionary<ZDOID, ZDO>>("m_objectsByID");

  /// <inheritdoc />
  public override string Name => "stt_cleardepots";

  /// <inheritdoc />
  public override string Help => "SteveTheTroll test: remove every troll depot (frames + depot chests WITH contents) [within radius m, default whole world]";

  /// <inheritdoc />
  public override void Run(string[] args)
  {
    // With float.MaxValue, the radius * radius in ClearCommand.Within overflows to infinity, so
    // every position passes. A zero, negative or unparsable argument keeps this whole-world
    // default.
    float radius = float.MaxValue;

    if (args != null && args.Length > 0 && float.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed) && parsed > 0f)
    {
      radius = parsed;
    }

    Player player = Player.m_localPlayer;

    if (player == null || ZNetScene.instance == null || ZDOMan.instance == null)
    {
      Console.instance.Print("stt_cleardepots: no player / world");

      return;
    }

    if (!Terminal.m_cheat)
    {
      Console.instance.Print("stt_cleardepots: needs devcommands");

      return;
    }

    // Prefab ids are stable hashes of the prefab names, the same value that ZDO.GetPrefab returns.
    int depotPrefab = "STT_TrollDepot".GetStableHashCode();
    int chestPrefab = "piece_chest".GetStableHashCode();
    Vector3 centre = player.transform.position;
    List<ZDO> candidates = new List<ZDO>();

    foreach (ZDO zdo in Objects(ZDOMan.instance).Values)
    {
      if (zdo == null)
      {
        continue;
      }

      int prefab = zdo.GetPrefab();

      // A ZDO is kept if it is a depot frame, or a chest whose stt_depot bool is true; ordinary
      // chests and everything out of range are skipped.
      if ((prefab != depotPrefab && (prefab != chestPrefab || !zdo.GetBool("stt_depot", false))) ||
          !ClearCommand.Within(centre, zdo.GetPosition(), radius))
      {
        continue;
      }

      candidates.Add(zdo);
    }

    int frames = 0;
    int chests = 0;
    int loaded = 0;
    long session = ZDOMan.GetSessionID();

    // All candidates are collected before any is destroyed, so the ZDO dictionary is never walked
    // while objects are being removed from it.
    foreach (ZDO zdo in candidates)
    {
      if (zdo.GetPrefab() == depotPrefab)
      {
        frames++;
      }
      else
      {
        chests++;
      }

      // A loaded instance is destroyed through ZNetScene, which also removes the GameObject.
      // Otherwise only the ZDO exists and is deleted directly.
      ZNetView view = ZNetScene.instance.FindInstance(zdo);

      if (view != null && view.IsValid())
      {
        view.ClaimOwnership();
        ZNetScene.instance.Destroy(view.gameObject);
        loaded++;
      }
      else
      {
        zdo.SetOwner(session);
        ZDOMan.instance.DestroyZDO(zdo);
      }
    }

    // "far away" counts the candidates that had no valid loaded view; the range wording tells
    // apart a given radius and the whole-world default.
    string text = "stt_cleardepots: removed " + frames + " depot frame(s) and " + chests + " depot chest(s) (" + loaded + " loaded, " + (candidates.Count - loaded) + " far away)" +
      (radius < float.MaxValue ? " within " + radius.ToString("0", CultureInfo.InvariantCulture) + " m" : " in the whole world");

    Console.instance.Print(text);
    KydlCore.Common.ModLog.Info("ClearDepotsCommand: " + text);
  }
}
