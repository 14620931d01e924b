using System.Collections.Generic;
using KydlCore.Common;
using SteveTheTroll.Features.Trolls.Farming.Infrastructure;
using UnityEngine;

namespace SteveTheTroll.Testing.TestHooks;

/// <summary>Console hooks for farming tests. Two checks that do not live in the test
/// file: the navigation probe names the blocking node(s) on failure, and the planted-tree hooks
/// watch which trees in the area a troll actually struck with the club.
/// Registration is contract Pattern C.</summary>
internal static class FarmingTestHooks
{
    /// <summary>
    /// The radius is measured horizontally around each planting spot.
    /// </summary>
    private const float DebrisRadius = 4f;
    /// <summary>
    /// It starts at 0, so the first failed probe always logs.
    /// </summary>
    private static float _nextPathMissLog;

    /// <summary>Plants a beech this many metres from the player's current position, on the ground.
    /// stt.plantTree &lt;dx&gt; &lt;dz&gt;.
    /// Returns the new GameObject so the caller can test for null; the handle is remembered for
    /// ClearPlanted after the test.</summary>
    [TestHook("stt.plantTree")]
    static GameObject PlantTree(float dx, float dz)
    {
        Vector3 p = Player.m_localPlayer.transform.position + new Vector3(dx, 0f, dz);
        // The point is dropped to the terrain so the tree is neither floating nor buried at the
        // player's height.
        p.y = ZoneSystem.instance.GetGroundHeight(p);
        GameObject prefab = ZNetScene.instance.GetPrefab("Beech1");
        // A missing prefab throws so the test fails loudly instead of receiving null.
        if (prefab == null) throw new System.Exception("Beech1 prefab missing");
        GameObject tree = Object.Instantiate(prefab, p, Quaternion.identity);
        // The two lists grow together. The spot is kept separately because the tree object may be
        // gone after chopping while its stump and logs remain there.
        _planted.Add(tree);
        _plantedAt.Add(p);
        ModLog.Info("FarmingTestHooks: tree planted at " + p.ToString("F0") + " (" + new Vector2(dx, dz).magnitude.ToString("F1") + " m from the player)");
        return tree;
    }

    /// <summary>True when a troll-sized navmesh path connects the two points, both placed on the
    /// ground relative to the player.
    /// stt.pathReady &lt;fromDx&gt; &lt;fromDz&gt; &lt;toDx&gt; &lt;toDz&gt;.</summary>
    [TestHook("stt.pathReady")]
    static bool PathReady(float fromDx, float fromDz, float toDx, float toDz)
    {
        Player player = Player.m_localPlayer;
        // Before the world and navigation are up, the probe answers false instead of throwing.
        if (player == null || Pathfinding.instance == null || ZoneSystem.instance == null) return false;
        Vector3 from = player.transform.position + new Vector3(fromDx, 0f, fromDz);
        Vector3 to = player.transform.position + new Vector3(toDx, 0f, toDz);
        from.y = ZoneSystem.instance.GetGroundHeight(from);
        to.y = ZoneSystem.instance.GetGroundHeight(to);
        bool reachable = Pathfinding.instance.HavePath(from, to, Pathfinding.AgentType.TrollSize);
        if (!reachable) LogPathMiss(player.transform.position, from, to);
        return reachable;
    }

    /// <summary>On a failed reachability answer logs what the navmesh says about the points and
    /// what stands in the way, at most every three seconds - the test host retries the very same
    /// probe each observation frame, and the log carries the one line that says why.</summary>
    private static void LogPathMiss(Vector3 player, Vector3 from, Vector3 to)
    {
        // Throttled to one log line every 3 s; misses in between return silently.
        if (Time.time < _nextPathMissLog) return;
        _nextPathMissLog = Time.time + 3f;
        Pathfinding nav = Pathfinding.instance;
        // A 1 m path from the point to itself plus x stands in for "this point lies on the
        // troll-sized navmesh".
        bool fromOnNav = nav.HavePath(from, from + Vector3.right, Pathfinding.AgentType.TrollSize);
        bool toOnNav = nav.HavePath(to, to + Vector3.right, Pathfinding.AgentType.TrollSize);
        bool playerReached = nav.HavePath(player, from, Pathfinding.AgentType.TrollSize);
        bool playerTargetReached = nav.HavePath(player, to, Pathfinding.AgentType.TrollSize);
        // A 3 m sphere lifted 0.5 m above the target, so ground-level colliders at the target are
        // caught.
        Collider[] square = Physics.OverlapSphere(to + Vector3.up * 0.5f, 3f);
        List<string> names = new List<string>();
        foreach (Collider c in square)
        {
            // Only the first three colliders are named; the log still reports the full count.
            if (names.Count >= 3) break;
            names.Add(c.name + " (root " + c.transform.root.name + ", layer " + LayerMask.LayerToName(c.gameObject.layer) + ")");
        }
        ModLog.Info(string.Format("FarmingTestHooks: pathReady false - player {0:F0}, from {1:F0}, to {2:F0}; " + "navmesh at 'from' (1 m step) {3}, at 'to' (1 m step) {4}, player -> from {5}, player -> to {6}; " + "{7} collider(s) within 3 m of 'to', first: {8}", player, from, to, fromOnNav, toOnNav, playerReached, playerTargetReached, square.Length, names.Count == 0 ? "none" : string.Join("; ", names)));
    }

    /// <summary>Number of planted trees whose health is still at the prefab's full value.
    /// -1 while a planted tree cannot be read - the hit counter is the other measure.</summary>
    [TestHook("stt.plantedUntouched")]
    static int PlantedUntouched()
    {
        int stillAtFull = 0;
        foreach (GameObject tree in _planted)
        {
            // Destroyed trees are skipped and not counted as full.
            if (tree == null) continue;
            TreeBase prefab = tree.GetComponent<TreeBase>();
            ZNetView view = tree.GetComponent<ZNetView>();
            // One unreadable tree makes the whole answer -1, not a partial count.
            if (prefab == null || view == null || !view.IsValid())
            {
                ModLog.Warn("FarmingTestHooks: plantedUntouched cannot read a planted tree (TreeBase " + (prefab != null) + ", ZNetView " + (view != null) + ", valid " + (view != null && view.IsValid()) + ") - unknown (-1); the hit counter stt.plantedHitAtLeast is the other measure");
                return -1;
            }
            // A tree never hit has no stored health, so the prefab's full value is the default.
            float hp = view.GetZDO().GetFloat(ZDOVars.s_health, prefab.m_health);
            // A 0.01 tolerance keeps float noise from reading as damage.
            if (hp >= prefab.m_health - 0.01f) stillAtFull++;
        }
        return stillAtFull;
    }

    /// <summary>True when the GameObject is one of the trees planted by this session's hook.</summary>
    internal static bool IsPlanted(GameObject g) => g != null && _planted.Contains(g);

    /// <summary>Number of troll hits on planted trees counted by TreeDamageLog since its last reset.</summary>
    [TestHook("stt.plantedHitByTroll")]
    static int PlantedHitByTroll() => TreeDamageLog.TrollHitsOnPlanted;

    /// <summary>True once the troll hit a planted tree at least the given number of times.
    /// stt.plantedHitAtLeast &lt;n&gt;.</summary>
    [TestHook("stt.plantedHitAtLeast")]
    static bool PlantedHitAtLeast(int min) => TreeDamageLog.TrollHitsOnPlanted >= min;

    /// <summary>Attempted woodcutting swings of the given troll, -1 while it has no farmer.</summary>
    [TestHook("stt.farmAttacks")]
    static int FarmAttacks(GameObject troll)
    {
        TrollFarmer farmer = troll != null ? troll.GetComponent<TrollFarmer>() : null;
        return farmer != null ? farmer.Attacks : -1;
    }

    /// <summary>True once the given troll has made at least the given number of woodcutting
    /// attempts. stt.farmAttacksAtLeast &lt;n&gt;.</summary>
    [TestHook("stt.farmAttacksAtLeast")]
    static bool FarmAttacksAtLeast(GameObject troll, int min) => FarmAttacks(troll) >= min;

    /// <summary>Resets the planted hit counter, removes every hook-planted tree and the stumps, logs
    /// and debris left near the planting spots, so none of the next test's runs ends next to them.</summary>
    internal static int ClearPlanted()
    {
        // The counter is reset even when nothing was planted.
        TreeDamageLog.TrollHitsOnPlanted = 0;
        int removed = 0;
        foreach (GameObject tree in _planted)
        {
            if (tree == null) continue;
            ZNetView view = tree.GetComponent<ZNetView>();
            if (view != null && view.IsValid())
            {
                // Networked trees are destroyed through ZNetScene after taking ownership; trees
                // without a valid view are only destroyed locally.
                view.ClaimOwnership();
                ZNetScene.instance.Destroy(tree);
            }
            else Object.Destroy(tree);
            // Both destroy paths count as removed.
            removed++;
        }
        // stumps, logs and debris left after the chopping sit around the planting spots
        int swept = 0;
        foreach (Vector3 spot in _plantedAt)
        {
            // Every ZNetView in the scene is scanned once per planting spot, so the cost grows
            // with spots times objects.
            foreach (ZNetView instance in Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
            {
                if (instance == null || !instance.IsValid()) continue;
                GameObject go = instance.gameObject;
                Vector3 off = go.transform.position - spot;
                // Height is ignored, so slope does not push debris out of range.
                off.y = 0f;
                if (off.magnitude > DebrisRadius) continue;
                // Trees, logs and destructibles are swept. Build pieces and characters within 4 m
                // are kept, so structures and trolls survive.
                bool committed = go.GetComponent<TreeLog>() != null || go.GetComponent<TreeBase>() != null || (go.GetComponent<Destructible>() != null && go.GetComponent<Piece>() == null && go.GetComponent<Character>() == null);
                if (!committed) continue;
                instance.ClaimOwnership();
                ZNetScene.instance.Destroy(go);
                swept++;
            }
        }
        if (_plantedAt.Count > 0) ModLog.Info("FarmingTestHooks: " + removed + " planted tree(s) removed, " + swept + " stump / log / debris object(s) within " + DebrisRadius.ToString("F0") + " m of the planting spots removed");
        // After clearing both lists, a second call removes nothing and only resets the counter.
        _plantedAt.Clear();
        _planted.Clear();
        return removed;
    }

    private static readonly List<GameObject> _planted = new List<GameObject>();
    private static readonly List<Vector3> _plantedAt = new List<Vector3>();
}
