/*
 * Removes non-player creatures in two passes. The first walks the loaded characters, records the
 * ZDO of every loaded creature whether or not it is in range, and kills or despawns those inside
 * the radius. The second walks every ZDO the manager holds through a private-field accessor. It
 * keeps creature-prefab ZDOs that were not seen loaded and lie in range, collects them into a
 * list, then deletes each after taking ownership. Range is horizontal only, with no height limit.
 */
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace SteveTheTroll.Testing.Commands;

/// <summary>
/// Removes every creature (no players) within a radius of the player — loaded ones AND the ZDOs of
/// creatures whose zone is unloaded (ZNetScene.Destroy only reaches loaded instances). <c>drops</c> kills
/// loaded creatures instead of deleting them, so their drops fall.
/// </summary>
internal sealed class ClearCommand : SttCommand
{
    internal const float DefaultRadius = 500f;
    internal const float MaxRadius = 5000f;

    /// <inheritdoc />
    public override string Name => "stt_clear";

    /// <inheritdoc />
    public override string Help =>
        "SteveTheTroll test: remove every creature (no players) within [radius=500] m; add 'drops' to kill the loaded ones instead";

    /// <inheritdoc />
    protected override void Execute(string[] args)
    {
        // Arguments may come in any order: "drops" sets the kill mode, any number sets the radius
        // with the last one winning, and anything else is ignored, so "drops 200" kills within 200
        // m.
        float radius = DefaultRadius;
        bool killLoaded = false;
        if (args != null)
        {
            foreach (string arg in args)
            {
                if (string.Equals(arg, "drops", System.StringComparison.OrdinalIgnoreCase))
                {
                    killLoaded = true;
                }
                else if (float.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed))
                {
                    radius = parsed;
                }
            }
        }

        // A radius of 0 or below becomes 1 m and one above 5000 becomes 5000 m.
        radius = Mathf.Clamp(radius, 1f, MaxRadius);
        Player player = Player.m_localPlayer;
        if (player == null || ZNetScene.instance == null || ZDOMan.instance == null)
        {
            Console.instance.Print("stt_clear: no player / world");
            return;
        }

        if (!Terminal.m_cheat)
        {
            Console.instance.Print("stt_clear: needs devcommands");
            return;
        }

        Vector3 center = player.transform.position;
        int loaded = 0;
        int despawned = 0;
        int unloaded = 0;

        // Filled before the range check, so a loaded creature outside the radius is also excluded
        // from the unloaded-ZDO pass.
        HashSet<ZDO> loadedZdos = new();
        List<Character> all = new(Character.GetAllCharacters());
        foreach (Character character in all)
        {
            if (character == null || character is Player)
            {
                continue;
            }

            ZNetView view = character.GetComponent<ZNetView>();
            if (view != null && view.GetZDO() != null)
            {
                loadedZdos.Add(view.GetZDO());
            }

            if (!Within(center, character.transform.position, radius))
            {
                continue;
            }

            // A creature that is already dead falls through to the despawn branch even in kill
            // mode, so it is still removed.
            if (killLoaded && !character.IsDead())
            {
                HitData hit = new() { m_point = character.transform.position };
                hit.m_damage.m_damage = 1e10f;
                character.Damage(hit);
                loaded++;
            }
            else if (view != null && view.IsValid())
            {
                // Ownership is claimed before the destroy so the destroy acts on an object this
                // client owns.
                view.ClaimOwnership();
                ZNetScene.instance.Destroy(character.gameObject);
                despawned++;
            }
        }

        // Name hashes of prefabs with a Character but no Player, comparable with ZDO.GetPrefab
        // values.
        HashSet<int> creaturePrefabs = CreaturePrefabs();
        List<ZDO> stale = new();
        foreach (ZDO zdo in Objects(ZDOMan.instance).Values)
        {
            if (zdo == null || loadedZdos.Contains(zdo) || !creaturePrefabs.Contains(zdo.GetPrefab()))
            {
                continue;
            }

            if (Within(center, zdo.GetPosition(), radius))
            {
                stale.Add(zdo);
            }
        }

        long session = ZDOMan.GetSessionID();
        foreach (ZDO zdo in stale)
        {
            if (ZNetScene.instance.FindInstance(zdo) != null)
            {
                continue; // went loaded since the list was built
            }

            // Ownership is set to this session before the ZDO is deleted.
            zdo.SetOwner(session);
            ZDOMan.instance.DestroyZDO(zdo);
            unloaded++;
        }

        // The killed count appears only in kill mode.
        string result = $"stt_clear: {(killLoaded ? $"{loaded} killed, " : "")}{despawned} removed nearby, {unloaded} removed in unloaded areas (radius {radius.ToString("0", CultureInfo.InvariantCulture)} m, players kept)";
        Console.instance.Print(result);
        ModLog.Info($"ClearCommand: {result}");
    }

    /// <summary>
    /// Horizontal test on squared distances: dx 3 and dz 4 against radius 5 gives 25 &lt;= 25,
    /// inside. With float.MaxValue as the radius the square is infinity, so every point counts.
    /// </summary>
    internal static bool Within(Vector3 centre, Vector3 point, float radius)
    {
        float dx = point.x - centre.x;
        float dz = point.z - centre.z;
        return dx * dx + dz * dz <= radius * radius;
    }

    private static HashSet<int> CreaturePrefabs()
    {
        HashSet<int> result = new();
        foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
        {
            if (prefab != null && prefab.GetComponent<Character>() != null
                && prefab.GetComponent<Player>() == null)
            {
                result.Add(prefab.name.GetStableHashCode());
            }
        }

        return result;
    }

    /// <summary>
    /// Gives direct access to the manager's private ZDO dictionary, including ZDOs whose zone is
    /// not loaded.
    /// </summary>
    private static readonly AccessTools.FieldRef<ZDOMan, Dictionary<ZDOID, ZDO>> Objects
        = AccessTools.FieldRefAccess<ZDOMan, Dictionary<ZDOID, ZDO>>("m_objectsByID");
}
