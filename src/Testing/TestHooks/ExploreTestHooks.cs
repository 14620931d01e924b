using System.Collections.Generic;
using KydlCore.Common;
using SteveTheTroll.Configuration;
using SteveTheTroll.Features.Trolls.Farming.Infrastructure;
using SteveTheTroll.Features.Trolls.Registry.Infrastructure;
using UnityEngine;
using static SteveTheTroll.Features.Trolls.Farming.Infrastructure.TrollFarming;

namespace SteveTheTroll.Testing.TestHooks;

/// <summary>Console hooks for the visitor trolls and the shared
/// exploration policy they drive: far wanderings to natural resources, a depot somewhere on the
/// map, and an area that ends up empty once cleared.</summary>
internal static class ExploreTestHooks
{
    /// <summary>Test driver: stt.farmRanges 250 300 - sets the farm max range and the long range,
    /// so a test can widen them to watch a whole explore-and-dry-up cycle.</summary>
    [TestHook("stt.farmRanges")]
    static string FarmRanges(float max, float far)
    {
        // The read-back values are returned rather than the arguments, so the reply shows what the
        // settings hold, e.g. "250 / 300".
        ModSettings.FarmMaxRange.Value = max;
        ModSettings.FarmLongRange.Value = far;
        return ModSettings.FarmMaxRange.Value.ToString("F0") + " / " + ModSettings.FarmLongRange.Value.ToString("F0");
    }

    /// <summary>stt.followedPurposeful: the followed visitor troll is travelling, carrying an item,
    /// unloading or going home.</summary>
    [TestHook("stt.followedPurposeful")]
    static bool FollowedPurposeful()
    {
        string id = TestHooks.FollowedId();
        // An empty id means no troll is followed, so the registry lookup is skipped and the answer
        // is false.
        Character troll = id.Length > 0 ? TrollRegistry.FindLoaded(id) : null;
        TrollFarmer farmer = troll != null ? troll.GetComponent<TrollFarmer>() : null;
        // Any one of the four states is enough; a non-empty CurrentItem means the troll is
        // carrying something.
        return farmer != null && (farmer.Travelling || farmer.CurrentItem.Length > 0 || farmer.Unloading || farmer.GoingHome);
    }

    /// <summary>stt.exploreStats: points the troll has taken on wider tours this session.</summary>
    [TestHook("stt.exploreStats")]
    static string ExploreStats() => "explore steps " + TrollFarmer.ExploreStepsTotal;

    /// <summary>stt.exploredAtLeast: at least the given number of tour points were taken on this
    /// session.</summary>
    [TestHook("stt.exploredAtLeast")]
    static bool ExploredAtLeast(int min) => TrollFarmer.ExploreStepsTotal >= min;

    /// <summary>stt.clearSources: destroys every farm source within the radius around the player,
    /// through ZNetScene after claiming ownership of each.</summary>
    [TestHook("stt.clearSources")]
    static int ClearSources(float radius)
    {
        Player player = Player.m_localPlayer;
        List<TrollFarming.Candidate> found = new List<TrollFarming.Candidate>();
        // The count runs across both passes, so it is the total destroyed by this call.
        int cleared = 0;
        // Two passes - the second pass clears what the first one left behind
        for (int pass = 0; pass < 2; pass++)
        {
        Gather(player.transform.position, radius, found);
        foreach (TrollFarming.Candidate c in found)
        {
            // Candidates whose object is already gone are skipped without counting.
            if (c.G == null) continue;
            ZNetView nv = c.G.GetComponentInParent<ZNetView>();
            if (nv == null || !nv.IsValid()) continue;
            // Ownership is taken first so that this client's ZNetScene.Destroy removes the
            // networked object and not only the local copy.
            nv.ClaimOwnership();
            ZNetScene.instance.Destroy(nv.gameObject);
            cleared++;
        }
        }
        ModLog.Info("ExploreTestHooks: " + cleared + " farm source(s) destroyed within " + radius.ToString("F0") + " m of the player");
        return cleared;
    }

    /// <summary>stt.nearDepot: finds the nearest depot chest owned by the local player. While it is
    /// more than 40 m away the player is teleported next to it, at most once every 15 seconds, so
    /// repeated calls do not spam.</summary>
    /// <returns>True when the depot chest is within 40 m and loaded in the scene.</returns>
    [TestHook("stt.nearDepot")]
    static bool NearDepot()
    {
        Player player = Player.m_localPlayer;
        List<ZDO> chests = new List<ZDO>();
        // The prefab iteration finds the ZDOs of one prefab, loaded or not
        int cursor = 0, guard = 0;
        // Each call advances the cursor through one slice of the prefab's ZDOs and returns true
        // when done. The guard stops after 10000 calls so a search that never finishes cannot hang
        // the console.
        while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("piece_chest", chests, ref cursor) && guard++ < 10000) { }
        ZDO mine = null;
        float bestDist = float.MaxValue;
        foreach (ZDO z in chests)
        {
            // Only chests flagged as depot and stamped with this player's ID count; unflagged or
            // unstamped chests fall back to false and 0.
            if (!z.GetBool("stt_depot", false)) continue;
            if (z.GetLong("stt_depot_owner", 0L) != player.GetPlayerID()) continue;
            float d = Vector3.Distance(player.transform.position, z.GetPosition());
            if (d < bestDist) { bestDist = d; mine = z; }
        }
        if (mine == null)
        {
            ModLog.Info("ExploreTestHooks: nearDepot - this player has no depot chest ZDO");
            return false;
        }
        // A ZDO can exist without a scene instance while its zone is not loaded, so a far depot
        // usually reports false here.
        bool loaded = ZNetScene.instance.FindInstance(mine) != null;
        // The first call always passes the time check because _depotTeleportAt starts at -100.
        // After a teleport the next one waits over 15 s, e.g. a teleport at 30 s allows the next
        // after 45 s.
        if (bestDist > 40f && Time.time - _depotTeleportAt > 15f)
        {
            _depotTeleportAt = Time.time;
            // This lands 6 m along x from the chest, at the height stored in the chest's ZDO.
            Vector3 spot = mine.GetPosition() + new Vector3(6f, 0f, 0f);
            ModLog.Info("ExploreTestHooks: nearDepot - the nearest depot chest is " + bestDist.ToString("F0") + " m away (scene object " + loaded + "): the player teleports to " + spot.ToString("F1"));
            player.TeleportTo(spot, Quaternion.identity, false);
            // The teleport call reports false, and a later call confirms distance and loading once
            // the zone has come in.
            return false;
        }
        ModLog.Info("ExploreTestHooks: nearDepot - nearest depot chest " + bestDist.ToString("F0") + " m away, scene object " + loaded);
        // Both must hold: within 40 m, and instantiated in the scene.
        return bestDist <= 40f && loaded;
    }

    /// <summary>stt.areaEmpty: no source within the radius for the whole waiting time. Any still
    /// living source restarts the waiting time and is cleared on the spot.</summary>
    /// <returns>True when nothing is left and stayed that way.</returns>
    [TestHook("stt.areaEmpty")]
    static bool AreaEmpty(float radius, float seconds)
    {
        Player player = Player.m_localPlayer;
        List<TrollFarming.Candidate> found = new List<TrollFarming.Candidate>();
        Gather(player.transform.position, radius, found);
        int left = 0;
        foreach (TrollFarming.Candidate f in found)
        {
            // Only candidates with a live object count as left.
            if (f.G != null) left++;
        }
        if (left > 0)
        {
            // clear them again and keep waiting - a fresh clearing does not count as time gone by
            ClearSources(radius);
            // Resetting to -1 restarts the wait, so the full time must pass again after this
            // clearing.
            _emptySince = -1f;
            ModLog.Info("ExploreTestHooks: area not empty yet - " + left + " source(s) found and cleared again");
            return false;
        }
        // -1 marks "not yet empty"; the first empty observation starts the clock.
        if (_emptySince < 0) _emptySince = Time.time;
        float gone = Time.time - _emptySince;
        ModLog.Info("ExploreTestHooks: area empty for " + gone.ToString("F1") + " s (needs " + seconds.ToString("F1") + " s)");
        // For example, if the area is first seen empty at 50 s with seconds = 10, calls return
        // true from 60 s on.
        return gone >= seconds;
    }

    // ------------------------------------------------------------------ local statics

    private static float _depotTeleportAt = -100f;
    /// <summary>
    /// This must start negative so the first empty observation sets the start time.
    /// </summary>
    private static float _emptySince = -1f;

    /// <summary>stt.sourcesLeft: logs up to five farm sources within the radius of the player with
    /// their position and ZNetView state, and returns how many are left - the diagnosis hook for
    /// bounded-area tests.</summary>
    [TestHook("stt.sourcesLeft")]
    static int SourcesLeft(float radius)
    {
        Player player = Player.m_localPlayer;
        List<TrollFarming.Candidate> found = new List<TrollFarming.Candidate>();
        Gather(player.transform.position, radius, found);
        int shown = 0;
        foreach (TrollFarming.Candidate f in found)
        {
            // Only the first five live sources are logged; the loop still runs to the end.
            if (f.G == null || shown >= 5) continue;
            shown++;
            ZNetView nv = f.G.GetComponentInParent<ZNetView>();
            ModLog.Info("ExploreTestHooks: source left: " + f.G.name + " (" + KindOf(f.G) + ") at "
                + f.Pos.ToString("F0") + ", " + Vector3.Distance(player.transform.position, f.Pos).ToString("F0")
                + " m from the player, ZNetView " + (nv == null ? "none" : (nv.IsValid() ? "valid, owner here " + nv.IsOwner() : "invalid")));
        }
        ModLog.Info("ExploreTestHooks: " + found.Count + " farm source(s) left within " + radius.ToString("F0") + " m of the player");
        // The total is the whole candidate list, entries with no object included.
        return found.Count;
    }

    /// <summary>Resets the farm ranges to their defaults and the session's explore counter.</summary>
    internal static void Reset()
    {
        ModSettings.FarmMaxRange.Reset();
        ModSettings.FarmLongRange.Reset();
        // Zeroing the counter makes stt.exploredAtLeast measure only the next test.
        TrollFarmer.ExploreStepsTotal = 0;
    }
}
