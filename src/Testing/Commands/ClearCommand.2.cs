/*
 * Removes creatures other than players within a horizontal radius of the local player, in two
 * passes. The first walks the loaded characters, either killing them with overwhelming damage
 * ('drops') or destroying them through ZNetScene after claiming ownership. The second walks
 * ZDOMan's raw object table, read through a Harmony field accessor, and destroys creature ZDOs
 * that have no loaded instance. The set of loaded ZDOs gathered in the first pass is what keeps
 * the second pass off the creatures the first pass already handled. Nothing happens without a
 * player, a world and devcommands.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace SteveTheTroll.Testing.Commands;

/// <summary>
/// Clears a test area: removes every creature (tamed or not, loaded or not), keeping the players.
/// Guarded by Valheim's devcommands flag.
/// </summary>
internal sealed class ClearCommand : Jotunn.Entities.ConsoleCommand
{
  /// <summary>
  /// Default clearance radius in metres.
  /// </summary>
  internal const float DefaultRadius = 500f;

  /// <summary>
  /// Upper bound for the radius argument.
  /// </summary>
  internal const float MaxRadius = 5000f;

  /// <summary>
  /// Reads ZDOMan's private m_objectsByID dictionary, which also holds the ZDOs of objects in areas
  /// that are not loaded.
  /// </summary>
  private static readonly AccessTools.FieldRef<ZDOMan, Dictionary<ZDOID, ZDO>> Objects =
    AccessTools.FieldRefAccess<ZDOMan, Dictionary<ZDOID, ZDO>>("m_objectsByID");

  /// <inheritdoc />
  public override string Name => "stt_clear";

  /// <inheritdoc />
  public override string Help => "SteveTheTroll test: remove every creature (no players) within [radius=500] m; add 'drops' to kill the loaded ones instead";

  /// <inheritdoc />
  public override void Run(string[] args)
  {
    // Arguments may come in any order: 'drops' matches case-insensitively, each number replaces
    // the radius (so the last one wins), and any other word is ignored.
    float radius = DefaultRadius;
    bool killLoaded = false;

    if (args != null)
    {
      foreach (string argument in args)
      {
        if (string.Equals(argument, "drops", StringComparison.OrdinalIgnoreCase))
        {
          killLoaded = true;
        }
        else if (float.TryParse(argument, NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed))
        {
          radius = parsed;
        }
      }
    }

    // Example: "stt_clear 0" clears within 1 m, and "stt_clear 9000" clears within 5000 m.
    radius = Mathf.Clamp(radius, 1f, MaxRadius);
    Player player = Player.m_localPlayer;

    if (player == null || ZNetScene.instance == null || ZDOMan.instance == null)
    {
      Console.instance.Print("stt_clear: no player / world");

      return;
    }

    // Terminal.m_cheat is the flag that devcommands switches on.
    if (!Terminal.m_cheat)
    {
      Console.instance.Print("stt_clear: needs devcommands");

      return;
    }

    Vector3 centre = player.transform.position;
    int killed = 0;
    int removedLoaded = 0;
    int removedUnloaded = 0;
    // Holds the ZDO of every loaded non-player character, in range or not, so the ZDO pass leaves
    // them alone; in 'drops' mode this keeps a creature that was just hit from being deleted
    // before it can die and drop loot.
    HashSet<ZDO> loadedZdos = new HashSet<ZDO>();

    // Walks a copy, so destroying characters inside the loop cannot change the collection being
    // enumerated.
    foreach (Character character in new List<Character>(Character.GetAllCharacters()))
    {
      if (character == null || character is Player)
      {
        continue;
      }

      ZNetView loadedView = character.GetComponent<ZNetView>();

      if (loadedView != null && loadedView.GetZDO() != null)
      {
        loadedZdos.Add(loadedView.GetZDO());
      }

      if (!Within(centre, character.transform.position, radius))
      {
        continue;
      }

      // A character that is already dead does not enter this branch and falls through to removal
      // below.
      if (killLoaded && !character.IsDead())
      {
        HitData hit = new HitData { m_point = character.transform.position };
        hit.m_damage.m_damage = 10000000000f;
        character.Damage(hit);
        killed++;
      }
      else if (loadedView != null && loadedView.IsValid())
      {
        // Ownership is claimed first, so this client is the one allowed to destroy the networked
        // object.
        loadedView.ClaimOwnership();
        ZNetScene.instance.Destroy(character.gameObject);
        removedLoaded++;
      }
    }

    // ZDOs store their prefab as the stable hash of the prefab name, so this set of hashes is what
    // a ZDO's prefab is matched against.
    HashSet<int> creaturePrefabs = CreaturePrefabs();
    List<ZDO> farZdos = new List<ZDO>();

    foreach (ZDO zdo in Objects(ZDOMan.instance).Values)
    {
      if (zdo != null && !loadedZdos.Contains(zdo) && creaturePrefabs.Contains(zdo.GetPrefab()) && Within(centre, zdo.GetPosition(), radius))
      {
        farZdos.Add(zdo);
      }
    }

    long session = ZDOMan.GetSessionID();

    foreach (ZDO zdo in farZdos)
    {
      // A ZDO that has a live instance is skipped here; only objects with no loaded instance are
      // deleted at the ZDO level.
      if (ZNetScene.instance.FindInstance(zdo) != null)
      {
        continue;
      }

      // The ZDO is made owned by this session before DestroyZDO deletes it.
      zdo.SetOwner(session);
      ZDOMan.instance.DestroyZDO(zdo);
      removedUnloaded++;
    }

    // Example output with 'drops': "stt_clear: 3 killed, 0 removed nearby, 5 removed in unloaded
    // areas (radius 500 m, players kept)".
    string text = "stt_clear: " + (killLoaded ? killed + " killed, " : "") + removedLoaded + " removed nearby, " +
      removedUnloaded + " removed in unloaded areas (radius " + radius.ToString("0", CultureInfo.InvariantCulture) + " m, players kept)";

    Console.instance.Print(text);
    KydlCore.Common.ModLog.Info("ClearCommand: " + text);
  }

  /// <summary>
  /// Compares squared horizontal distance and ignores height. Example: centre (0,0,0), point
  /// (3,50,4), radius 5 gives 9 + 16 = 25 &lt;= 25, so the point is inside.
  /// </summary>
  internal static bool Within(Vector3 centre, Vector3 point, float radius)
  {
    float dx = point.x - centre.x;
    float dz = point.z - centre.z;

    return dx * dx + dz * dz <= radius * radius;
  }

  private static HashSet<int> CreaturePrefabs()
  {
    HashSet<int> hashes = new HashSet<int>();

    foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
    {
      if (prefab != null && prefab.GetComponent<Character>() != null && prefab.GetComponent<Player>() == null)
      {
        hashes.Add(prefab.name.GetStableHashCode());
      }
    }

    return hashes;
  }
}
