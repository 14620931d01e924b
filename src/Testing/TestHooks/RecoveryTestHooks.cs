/*
 * Test hooks that build a fixture and report what a tamed troll did to it. The fixture is a beech
 * tree inside two stacked rings of stone walls, or a two-row wall line across a troll's way to its
 * hub. Every spawned object goes into Built, each wall also into Walls and its instance id into
 * WallIds. ClearWalled destroys them all and resets the hit counters, and WalledTree calls it
 * first, so the state describes one fixture at a time. The nested CountWallHits prefix reads
 * WallIds to sort damage on fixture walls into tamed-troll hits and other hits. The outcome hooks
 * read tree health from the ZDO, wall health, and the troll's TrollRecovery stage and blacklist.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using KydlCore.Common;
using SteveTheTroll.Features.Hubs.Infrastructure;
using SteveTheTroll.Features.Trolls.Farming.Infrastructure;
using SteveTheTroll.Features.Trolls.Orders.Commands;
using SteveTheTroll.Features.Trolls.Recovery.Infrastructure;
using SteveTheTroll.Features.Trolls.Taming.Infrastructure;
using UnityEngine;

namespace SteveTheTroll.Testing.TestHooks
{
    /// <summary>
    /// In-game tests of the troll recovery and the tree the troll farmed.
    /// </summary>
    internal static class RecoveryTestHooks
    {
        /// <summary>
        /// These describe the last fixture WalledTree built; ClearWalled nulls _tree but leaves the
        /// centre and radius as they were.
        /// </summary>
        private static GameObject _tree;
        private static Vector3 _centre;
        private static float _radius;

        // Built by the debug console, destroyed again by the console too. A ring
        // of walls is several pieces - it all goes.
        static readonly List<GameObject> Built = new List<GameObject>();
        /// <summary>
        /// Walls are held in creation order, level 0 first and then level 1, and WallsHit relies on
        /// that order to name a wall's layer.
        /// </summary>
        static readonly List<GameObject> Walls = new List<GameObject>();
        // Piece.m_creator is private, so it is written through a field reference.
        static readonly AccessTools.FieldRef<Piece, long> CreatorField =
            AccessTools.FieldRefAccess<Piece, long>("m_creator");

        /// <summary>
        /// The local player's id, or 0 when there is no local player; callers swap a 0 for a fixed
        /// nonzero id, so a creator is always stamped.
        /// </summary>
        private static long Me => Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0;

        /// <summary>
        /// Needs a local player, because its position is read without a null check; returns the
        /// spawned tree.
        /// </summary>
        [TestHook("stt.walledTree")]
        private static GameObject WalledTree(float dx, float dz, float radius)
        {
            // Removes any earlier fixture first, so the lists, WallIds and hit counters only
            // describe this one.
            ClearWalled();
            Vector3 centre = Player.m_localPlayer.transform.position + new Vector3(dx, 0f, dz);
            centre.y = ZoneSystem.instance.GetGroundHeight(centre);

            GameObject treePrefab = ZNetScene.instance.GetPrefab("Beech1");
            GameObject wallPrefab = ZNetScene.instance.GetPrefab("stone_wall_4x2");
            if (treePrefab == null || wallPrefab == null)
            {
                throw new Exception("Beech1 or stone_wall_4x2 prefab missing");
            }

            GameObject tree = UnityEngine.Object.Instantiate(treePrefab, centre, Quaternion.identity);
            Built.Add(tree);
            _tree = tree;
            _centre = centre;
            _radius = radius;

            // Two rings, stacked one wall height above the other.
            int perRing = Mathf.CeilToInt(2 * Mathf.PI * radius / 3.2f);
            // perRing puts walls about 3.2 m apart around the circle; for radius 8, 2π·8/3.2 ≈
            // 15.7 rounds up to 16, so the loop builds 32 walls.
            for (int i = 0; i < 2 * perRing; i++)
            {
                // layer is the slot around the ring and level is the row; with 16 per ring, i = 20
                // gives slot 4 on level 1, at angle 4·2π/16 = 90°.
                int layer = i % perRing;
                int level = i / perRing;
                float angle = layer * 2f * Mathf.PI / perRing;
                Vector3 radial = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                // along is radial turned 90° in the ground plane; sampling 2 m each way along it
                // reaches both ends of a 4 m wall.
                Vector3 along = new Vector3(-radial.z, 0f, radial.x);
                Vector3 wallPos = centre + radial * radius;
                // Down from the lowest ground point under the wall.
                float ground = Mathf.Min(
                    ZoneSystem.instance.GetGroundHeight(wallPos),
                    Mathf.Min(ZoneSystem.instance.GetGroundHeight(wallPos + along * 2f),
                              ZoneSystem.instance.GetGroundHeight(wallPos - along * 2f)));
                // Sinking 0.3 m below the lowest of the three samples keeps a wall on sloped
                // ground from floating, and level 1 sits 2 m higher, one wall height up.
                wallPos.y = ground - 0.3f + level * 2f;

                // LookRotation(radial) faces the wall away from the tree, so its length runs along
                // the ring.
                GameObject wall = UnityEngine.Object.Instantiate(wallPrefab, wallPos, Quaternion.LookRotation(radial));
                ZNetView view = wall.GetComponent<ZNetView>();
                Piece piece = wall.GetComponent<Piece>();
                // Falls back to a fixed nonzero id when no player id is available, so the wall
                // still gets a creator.
                long me = Me != 0L ? Me : 4711L;
                // The creator is stamped into the ZDO so the wall counts as
                // player-built.
                if (view == null || !view.IsValid())
                {
                    ModLog.Warn($"RecoveryTestHooks: wall {layer} has no valid ZNetView - creator not set in the ZDO");
                }
                else
                {
                    view.GetZDO().Set(ZDOVars.s_creator, me);
                }
                if (piece != null)
                {
                    // The private field the public getter reads.
                    CreatorField(piece) = me;
                }
                WearNTear wear = wall.GetComponent<WearNTear>();
                if (wear != null)
                {
                    wear.m_noSupportWear = false;
                    wear.m_noRoofWear = false;
                }
                if (i == 0)
                {
                    // Logs only for the first wall, as a single check that the creator reached
                    // both the ZDO and the Piece.
                    ModLog.Info($"RecoveryTestHooks: wall 0 creator in ZDO {(view != null && view.IsValid() ? view.GetZDO().GetLong(ZDOVars.s_creator, 0).ToString() : "no valid ZDO")}, Piece found {piece != null}, GetCreator {(piece != null ? piece.GetCreator().ToString() : "-")}, IsPlacedByPlayer {piece != null && piece.IsPlacedByPlayer()}");
                }
                Walls.Add(wall);
                Built.Add(wall);
                // The instance id lets CountWallHits recognise a fixture wall from the WearNTear
                // instance alone.
                WallIds.Add(wall.GetInstanceID());
            }

            ModLog.Info($"RecoveryTestHooks: walled tree created, {TreeHealth(tree)}");
            ModLog.Info($"RecoveryTestHooks: tree at {centre:F0} inside a ring of {perRing} x 2 player-built walls, radius {radius:F0} m, creator {(Me != 0L ? Me : 4711L)}");
            return tree;
        }

        /// <summary>
        /// Counts walls that are still present and active; destroyed walls compare equal to null
        /// under Unity's object equality and are skipped.
        /// </summary>
        [TestHook("stt.wallsAlive")]
        private static int WallsAlive()
        {
            int n = 0;
            foreach (GameObject w in Walls)
            {
                if (w != null && w.activeInHierarchy)
                {
                    n++;
                }
            }

            ModLog.Info($"RecoveryTestHooks: {n} of {Walls.Count} ring walls stand");
            return n;
        }

        /// <summary>
        /// Returns how many objects it destroyed; entries that are already destroyed are skipped
        /// and not counted.
        /// </summary>
        [TestHook("stt.clearWalled")]
        internal static int ClearWalled()
        {
            int destroyed = 0;
            foreach (GameObject g in Built)
            {
                if (g == null)
                {
                    continue;
                }
                ZNetView view = g.GetComponent<ZNetView>();
                if (view != null && view.IsValid())
                {
                    // Networked objects are claimed and destroyed through the
                    // scene so the destruction is not only local.
                    view.ClaimOwnership();
                    ZNetScene.instance.Destroy(g);
                }
                else
                {
                    // An object without a valid network view is only destroyed locally.
                    UnityEngine.Object.Destroy(g);
                }
                destroyed++;
            }

            // With WallIds empty, later CountWallHits calls return at once.
            Built.Clear();
            Walls.Clear();
            _tree = null;
            WallIds.Clear();
            _trollHits = 0;
            _otherHits = 0;
            _lastTrollHit = "";
            return destroyed;
        }

        /// <summary>
        /// Sends a BreakSourceCommand through TrollOrderService and returns its result; troll must
        /// not be null.
        /// </summary>
        [TestHook("stt.farmOn")]
        private static bool FarmOn(GameObject troll, GameObject source)
        {
            return TrollOrderService.Send(new BreakSourceCommand(troll.GetComponent<Character>(), source, ""));
        }

        [TestHook("stt.farmTargetIs")]
        private static bool FarmTargetIs(GameObject troll, GameObject source)
        {
            // Returns false when either object is null or the troll has no TrollFarmer.
            TrollFarmer farmer = troll != null ? troll.GetComponent<TrollFarmer>() : null;
            return farmer != null && source != null && farmer.Target == source;
        }

        [TestHook("stt.blacklisted")]
        private static bool Blacklisted(GameObject troll, GameObject source)
        {
            // Throws if troll is null; otherwise asks TrollRecovery whether this troll has given
            // up on the source.
            return TrollRecovery.IsBlacklisted(troll.GetComponent<Character>(), source);
        }

        [TestHook("stt.recoveryStage")]
        private static string RecoveryStage(GameObject troll)
        {
            TrollRecovery rec = troll.GetComponent<TrollRecovery>();
            // Returns "none" when the troll has no TrollRecovery component.
            return rec == null ? "none" : rec.Stage.ToString();
        }

        [TestHook("stt.wallsHit")]
        private static int WallsHit()
        {
            // A wall counts as hit when its health is below its max, or when it
            // is gone entirely.
            int hit = 0;
            StringBuilder desc = new StringBuilder();
            for (int i = 0; i < Walls.Count; i++)
            {
                GameObject w = Walls[i];
                // The list is stored level by level, so its second half is the upper row; with 32
                // walls, index 16 onward is layer 1.
                int layer = i >= Walls.Count / 2 ? 1 : 0;
                if (w == null)
                {
                    hit++;
                    desc.Append($" #{i} (layer {layer}) gone;");
                    continue;
                }
                WearNTear wnt = w.GetComponent<WearNTear>();
                if (wnt == null)
                {
                    // A wall without the wear script would read as untouched,
                    // so it throws.
                    throw new Exception($"ring wall #{i} has no WearNTear - fixture error, its damage cannot be measured");
                }
                float health = wnt.GetHealthPercentage();
                // The 0.999 threshold keeps rounding noise out, so only real damage counts as a
                // hit.
                if (health < 0.999f)
                {
                    hit++;
                    ZNetView v = w.GetComponent<ZNetView>();
                    // Absolute health comes from the ZDO, with the prefab's max as the default;
                    // without a valid view it is estimated as percentage times max, for example
                    // 0.75 × 1000 = 750.
                    float hp = v != null && v.IsValid() ? v.GetZDO().GetFloat(ZDOVars.s_health, wnt.m_health) : health * wnt.m_health;
                    desc.Append($" #{i} (layer {layer}) {(1f - health) * 100f:F0}% damage, health {hp:F0} of {wnt.m_health:F0};");
                }
            }
            ModLog.Info($"RecoveryTestHooks: {hit} of {Walls.Count} ring walls damaged or gone{(hit > 0 ? ":" + desc : "")}");
            return hit;
        }

        /// <summary>
        /// Reads health from the ZDO, with TreeBase.m_health as the default; anything within 0.01
        /// of max counts as untouched, so 99.995 of 100 reads as untouched.
        /// </summary>
        private static string TreeHealth(GameObject tree)
        {
            if (tree == null || !tree.activeInHierarchy)
            {
                return "tree gone";
            }
            TreeBase tb = tree.GetComponent<TreeBase>();
            ZNetView view = tree.GetComponent<ZNetView>();
            if (tb == null || view == null || !view.IsValid())
            {
                return "no TreeBase / valid ZNetView";
            }
            float hp = view.GetZDO().GetFloat(ZDOVars.s_health, tb.m_health);
            return $"health {hp:F1} of {tb.m_health:F1}" + (hp < tb.m_health - 0.01f ? $" (damaged {tb.m_health - hp:F1})" : " (untouched)");
        }

        [TestHook("stt.walledTreeHealth")]
        private static string WalledTreeHealth()
        {
            string s = TreeHealth(_tree);
            ModLog.Info("RecoveryTestHooks: walled tree " + s);
            return s;
        }

        // --- recovery, organic placement (player-built walls, attacked through the choice) ---

        [TestHook("stt.wallAcross")]
        private static int WallAcross(GameObject troll, float ahead, float length)
        {
            // A wall line across the troll's way to its hub - stacked
            // stone_wall_4x2, the same player-built tile the ring uses - so the
            // troll meets walls on its own way instead of being sent at them.
            HubRegistry.All(true);
            HubInfo hub = HubRegistry.For(troll.GetComponent<Character>());
            if (hub == null)
            {
                throw new Exception("the troll has no hub");
            }
            // The wall line is aimed along the flat direction from the troll to its hub, so height
            // differences do not tilt it.
            Vector3 to = (hub.Pos - troll.transform.position);
            to.y = 0f;
            Vector3 forward = to.normalized;
            // right is forward turned 90° in the ground plane and is the direction the wall line
            // runs.
            Vector3 right = new Vector3(forward.z, 0f, -forward.x);
            Vector3 centre = troll.transform.position + forward * ahead;

            GameObject wallPrefab = ZNetScene.instance.GetPrefab("stone_wall_4x2");
            // Each stone_wall_4x2 covers 4 m, so a length of 10 rounds up to 3 segments.
            int segments = Mathf.CeilToInt(length / 4f);
            int built = 0;
            // Two stacked rows, same as the ring.
            for (int level = 0; level < 2; level++)
            {
                for (int i = 0; i < segments; i++)
                {
                    // Segments are centred on the point ahead of the troll: 3 segments give
                    // offsets (i − 1)·4 = −4, 0 and 4 m, and 4 segments give −6, −2, 2 and 6 m.
                    Vector3 pos = centre + right * ((i - (segments - 1) * 0.5f) * 4f);
                    float ground = Mathf.Min(
                        ZoneSystem.instance.GetGroundHeight(pos),
                        Mathf.Min(ZoneSystem.instance.GetGroundHeight(pos + right * 2f),
                                  ZoneSystem.instance.GetGroundHeight(pos - right * 2f)));
                    pos.y = ground - 0.3f + level * 2f;
                    // Faced along forward, so each wall stands square across the path.
                    GameObject wall = UnityEngine.Object.Instantiate(wallPrefab, pos, Quaternion.LookRotation(forward));
                    ZNetView view = wall.GetComponent<ZNetView>();
                    Piece piece = wall.GetComponent<Piece>();
                    WearNTear wear = wall.GetComponent<WearNTear>();
                    long me = Me != 0L ? Me : 4711L;
                    if (view != null && view.IsValid())
                    {
                        view.GetZDO().Set(ZDOVars.s_creator, me);
                    }
                    if (piece != null)
                    {
                        CreatorField(piece) = me;
                    }
                    if (wear != null)
                    {
                        wear.m_noSupportWear = false;
                        wear.m_noRoofWear = false;
                    }
                    // Kept in the same lists as ring walls, so WallsAlive, WallsHit, the hit
                    // counters and ClearWalled cover these walls too.
                    Walls.Add(wall);
                    Built.Add(wall);
                    WallIds.Add(wall.GetInstanceID());
                    built++;
                }
            }
            ModLog.Info($"RecoveryTestHooks: wall line of {segments} x 2 player-built walls ({length:F0} m) {ahead:F0} m in front of {TrollTaming.Tag(troll.GetComponent<Character>())}, across its way to {hub.Name}");
            // Returns the number of walls built, 2 × segments.
            return built;
        }

        [TestHook("stt.walledDone")]
        private static bool WalledDone(GameObject troll)
        {
            // The hook is done as soon as the outcome is anything other than waiting.
            return WalledOutcome(troll) != "waiting";
        }

        [TestHook("stt.walledOutcome")]
        private static string WalledOutcome(GameObject troll)
        {
            // 'blacklisted' while the tree still stands and the troll gave it up,
            // 'waiting' while it stands otherwise, else a report on the felled tree.
            Character tc = troll != null ? troll.GetComponent<Character>() : null;
            // The blacklist is checked first, so a tree the troll gave up on ends the wait even
            // while it still stands.
            if (_tree != null && _tree.activeInHierarchy && tc != null && TrollRecovery.IsBlacklisted(tc, _tree))
            {
                ModLog.Info($"RecoveryTestHooks: walled tree outcome - blacklisted, {TreeHealth(_tree)}");
                return "blacklisted";
            }
            if (_tree != null && _tree.activeInHierarchy)
            {
                return "waiting";
            }
            // Reached only once the tree is gone or was never built.
            int standing = 0;
            foreach (GameObject w in Walls)
            {
                if (w != null && w.activeInHierarchy)
                {
                    standing++;
                }
            }
            TrollRecovery rec = troll != null ? troll.GetComponent<TrollRecovery>() : null;
            // WallsHit logs its own line from here. The distance is measured in the ground plane
            // from the ring's centre, so a value above the ring radius places the troll beyond the
            // wall line.
            string s = $"tree felled, walls standing {standing} of {Walls.Count}, walls hit {WallsHit()}, stage {(rec == null ? "none" : rec.Stage.ToString())}"
                + (troll != null ? $", troll {Vector3.Distance(new Vector3(troll.transform.position.x, 0f, troll.transform.position.z), new Vector3(_centre.x, 0f, _centre.z)):F1} m from the tree (ring {_radius:F0} m)" : "");
            ModLog.Info("RecoveryTestHooks: walled tree outcome - " + s);
            return s;
        }

        [TestHook("stt.wallsHitByTroll")]
        private static int WallsHitByTroll()
        {
            // Only hits from a tamed troll; stt.wallsHit counts damage from any
            // source, falling logs included.
            ModLog.Info($"RecoveryTestHooks: ring walls - hits from a tamed troll {_trollHits}{(_trollHits > 0 ? $" (last: {_lastTrollHit})" : "")}, from other sources (falling logs ...) {_otherHits}");
            // Returns only the tamed-troll count; other hits appear in the log.
            return _trollHits;
        }

        /// <summary>
        /// True only for the current fixture tree, and false after ClearWalled nulls _tree.
        /// </summary>
        internal static bool IsWalledTree(GameObject g)
        {
            return g != null && g == _tree;
        }

        /// <summary>
        /// Returns 0 for a null tree or one whose ZDO health fell more than 0.01 below max, and 1
        /// otherwise, including a tree without TreeBase or a valid network view.
        /// </summary>
        [TestHook("stt.treeStands")]
        private static int TreeStands(GameObject tree)
        {
            if (tree == null)
            {
                return 0;
            }
            TreeBase tb = tree.GetComponent<TreeBase>();
            ZNetView view = tree.GetComponent<ZNetView>();
            return tb == null || view == null || !view.IsValid() || view.GetZDO().GetFloat(ZDOVars.s_health, tb.m_health) >= tb.m_health - 0.01f ? 1 : 0;
        }

        /// <summary>
        /// This state is shared with CountWallHits: WalledTree and WallAcross fill it, and
        /// ClearWalled resets it.
        /// </summary>
        static readonly HashSet<int> WallIds = new HashSet<int>();
        static int _trollHits;
        static int _otherHits;
        static string _lastTrollHit = "";

        // Counts hits on ring walls by their source: a tamed troll, or
        // anything else.
        internal static class CountWallHits
        {
            /// <summary>
            /// A Harmony prefix whose __instance is the WearNTear being hit. It returns early
            /// unless that object's instance id is in WallIds, so pieces outside the fixture are
            /// never counted. It only counts and leaves the hit unchanged.
            /// </summary>
            internal static void Prefix(WearNTear __instance, HitData hit)
            {
                if (__instance == null || hit == null || WallIds.Count == 0
                    || !WallIds.Contains(__instance.gameObject.GetInstanceID()))
                {
                    return;
                }
                Character attacker = hit.GetAttacker();
                // A hit counts for the troll only when the attacker is both tamed and a troll;
                // wild trolls, other creatures and hits with no attacker go to _otherHits.
                if (attacker != null && attacker.IsTamed() && TrollTaming.IsTroll(attacker))
                {
                    _trollHits++;
                    // Keeps the attacker's name and total damage for WallsHitByTroll's log line.
                    _lastTrollHit = $"{attacker.name} {hit.GetTotalDamage():F0}";
                }
                else
                {
                    _otherHits++;
                }
            }
        }
    }
}
