using System;
using System.Reflection;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using KydlCore.Common;
using SteveTheTroll.Features.Trolls.Backpack.Domain;
using UnityEngine;

namespace SteveTheTroll.Features.Trolls.Backpack.Infrastructure
{
    /// <summary>
    /// Own square flatten ops cloned from the vanilla "mud_road_v2" op: the depot level, the repair stamp and the hub level.
    /// An op is instantiated where the ground has to be levelled; the terrain tiles under it are prepared, claimed by this
    /// client and sent to every client.
    /// </summary>
    internal static class DepotGround
    {
        /// <summary>
        /// LevelRules.Radius is expected to add this to the pack's half sizes.
        /// </summary>
        internal const float Margin = 0.8f;   // the cap outside the pack's own box
        internal const string DepotOp = "STT_DepotLevel";
        internal const string RepairOp = "STT_GroundLevel";
        /// <summary>
        /// A half side of 7 levels a 14 m square.
        /// </summary>
        internal const float RepairRadius = 7f;   // half a side of the repair square
        private const string OwnBase = "mud_road_v2";
        internal const string HubOp = "STT_HubLevel";
        /// <summary>
        /// Reflection handles; any of them may be null, and Prepare then skips that step rather
        /// than failing.
        /// </summary>
        private static readonly MethodInfo CompInit = AccessTools.Method(typeof(TerrainComp), "Initialize");
        private static readonly MethodInfo CompCheckLoad = AccessTools.Method(typeof(TerrainComp), "CheckLoad");
        private static readonly FieldInfo CompInitialized = AccessTools.Field(typeof(TerrainComp), "m_initialized");
        private static readonly FieldInfo CompView = AccessTools.Field(typeof(TerrainComp), "m_nview");
        private static readonly List<Heightmap> Maps = new List<Heightmap>();
        private static GameObject _depot;
        private static GameObject _repair;
        private static GameObject _hub;

        /// <summary>True while our own op is registered; without it the depot only ever stands on ground that is already level.</summary>
        internal static bool CanLevel => Registered(_depot);

        /// <summary>The half-square of the depot's own op: the policy's radius a pack measuring <paramref name="halfX"/> by <paramref name="halfZ"/>.</summary>
        internal static float LevelRadius(float halfX, float halfZ)
        {
            return LevelRules.Radius(halfX, halfZ);
        }

        /// <summary>Asks for our own copies of the vanilla flatten op, tuned into a square, before the ObjectDB is sealed.</summary>
        internal static void Install()
        {
            PrefabManager.OnVanillaPrefabsAvailable += MakeOwn;
            Jotunn.Managers.ItemManager.OnItemsRegistered += RegisterOwn;
        }

        private static void MakeOwn()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= MakeOwn;
            // Half sizes 3.1 by 2.1 plus 0.2 set the depot square; the square is a few tenths
            // wider than the policy radius.
            if (_depot == null) _depot = Make(DepotOp, LevelRadius(3.1f, 2.1f) + 0.2f);
            if (_repair == null) _repair = Make(RepairOp, RepairRadius);
            if (_hub == null) _hub = Make(HubOp, 15.1f);
        }

        private static GameObject Make(string name, float radius)
        {
            // The clone has to be made while the vanilla prefabs are available, which is why this
            // runs in that event.
            GameObject ownOp = PrefabManager.Instance.CreateClonedPrefab(name, OwnBase);
            TerrainOp template = ownOp != null ? ownOp.GetComponent<TerrainOp>() : null;
            if (template == null) { ModLog.Warn("DepotGround: could not copy '" + OwnBase + "' (" + (ownOp != null ? "no TerrainOp" : "not found") + ") - depots only on flat ground"); return null; }
            // A plain clone carries the road piece's ZNetView and Piece; only the terrain behaviour is kept.
            foreach (ZNetView net in ownOp.GetComponents<ZNetView>()) { UnityEngine.Object.DestroyImmediate(net); }
            // DestroyImmediate is used because this is a prefab edited at load time, where a
            // deferred Destroy would not run before use.
            foreach (Piece piece in ownOp.GetComponents<Piece>()) { UnityEngine.Object.DestroyImmediate(piece); }
            // Settings is edited through this local, so the fields below are only changed on the
            // template if it is a reference type.
            TerrainOp.Settings settings = template.m_settings;
            settings.m_level = true;
            settings.m_levelRadius = radius;
            settings.m_square = true;
            settings.m_levelOffset = 0f;      // level to the op's own height
            settings.m_raise = false;
            settings.m_smooth = false;
            settings.m_paintRadius = radius;
            template.m_spawnOnPlaced = null;  // nothing spawned where the op is placed
            ModLog.Info("DepotGround: own level op '" + name + "' made from " + OwnBase + " (level, square, half side " + radius.ToString("F2") + " m, paint " + settings.m_paintCleared + ")");
            return ownOp;
        }

        /// <summary>Registers our own ops in the ObjectDB (after the vanilla list), so its TryGetTerrainOp lookups find them.</summary>
        private static void RegisterOwn()
        {
            ObjectDB odb = ObjectDB.instance;
            if (odb == null) return;
            // A null op is one that failed to copy and is skipped; the others stay unusable until
            // registered here.
            foreach (GameObject go in new[] { _depot, _repair, _hub })
            {
                if (go == null) continue;
                TerrainOp op = go.GetComponent<TerrainOp>();
                // The hash entry is keyed by the op's name, which is what TryGetTerrainOp looks
                // up.
                if (!odb.m_terrainOps.Contains(op)) odb.m_terrainOps.Add(op);
                odb.m_terrainOpsByHash[(go.name).GetStableHashCode()] = op;
            }
            ModLog.Verbose("DepotGround: own level ops registered in ObjectDB (" + odb.m_terrainOps.Count + " terrain ops)");
        }

        private static bool Registered(GameObject go)
        {
            TerrainOp stored;
            return go != null && ObjectDB.instance != null && ObjectDB.instance.TryGetTerrainOp(go.name, out stored) && stored != null;
        }

        /// <summary>
        /// Makes the terrain machinery do its work: every heightmap under <paramref name="centre"/> gets its compiler created,
        /// initialised and loaded and, if somebody else owns its terrain ZDO, this client claims it. Returns how many heightmaps
        /// were found. Every compiler view that took part is collected into <paramref name="views"/> when one is given.
        /// </summary>
        internal static int Prepare(Vector3 centre, float radius, List<ZNetView> views = null)
        {
            Maps.Clear();
            // Heightmaps are collected into the shared Maps list, so Prepare must not be reentered
            // while it is running.
            Heightmap.FindHeightmap(centre, radius, Maps);
            int found = 0;
            foreach (Heightmap map in Maps)
            {
                TerrainComp compiler = map != null ? map.GetAndCreateTerrainCompiler() : null;
                if (compiler == null) continue;
                try
                {
                    // The compiler is initialised once; m_initialized guards against a second
                    // Initialize.
                    if (CompInitialized != null && CompInit != null && !(bool)CompInitialized.GetValue(compiler))
                        CompInit.Invoke(compiler, null);
                    ZNetView nview = CompView != null ? CompView.GetValue(compiler) as ZNetView : null;
                    if (nview != null && nview.IsValid())
                    {
                        if (CompCheckLoad != null) CompCheckLoad.Invoke(compiler, null);
                        // Ownership is claimed so that this client's edit is the one written to
                        // the terrain ZDO.
                        if (!nview.IsOwner()) nview.ClaimOwnership();
                        if (views != null) views.Add(nview);
                    }
                    // A tile counts as found even when its view is not valid.
                    found++;
                }
                catch (Exception ex) { ModLog.Warn("DepotGround: could not prepare a terrain tile: " + ex.GetType().Name + ": " + ex.Message); }
            }
            return found;
        }

        /// <summary>Sends the changed state of <paramref name="views"/> to every client now instead of at their next periodic sync.</summary>
        private static void Flush(List<ZNetView> views)
        {
            if (ZDOMan.instance == null) return;
            foreach (ZNetView nview in views)
            {
                if (nview == null || !nview.IsValid()) continue;
                ZDO zdo = nview.GetZDO();
                if (zdo != null) ZDOMan.instance.ForceSendZDO(zdo.m_uid);
            }
        }

        private static void Apply(GameObject op, Vector3 at)
        {
            List<ZNetView> tiles = new List<ZNetView>();
            // The tiles are gathered over 1.5 times the half side, so tiles at the square's
            // corners (about 1.41 times) are included. They are prepared before the op is
            // instantiated so that the op's change lands on owned tiles.
            int prepared = Prepare(at, op.GetComponent<TerrainOp>().m_settings.m_levelRadius * 1.5f, tiles);
            UnityEngine.Object.Instantiate(op, at, Quaternion.identity);
            // The flush comes after the instantiation so the levelled state is what gets sent.
            Flush(tiles);
            ModLog.Verbose("DepotGround: " + prepared + " terrain tile(s) prepared and sent for " + op.name + " at " + at.ToString("F1"));
        }

        /// <summary>Flattens a square of ground just over the depot's footprint so the piece lands on level terrain. False when the
        /// op is not registered (callers keep the open-ground rule).</summary>
        internal static bool Flatten(Vector3 ground, Quaternion rot)
        {
            if (!CanLevel) return false;
            Apply(_depot, ground);
            ModLog.Info("DepotGround: levelled a " + (2f * _depot.GetComponent<TerrainOp>().m_settings.m_levelRadius).ToString("F1") + " m square at " + ground.ToString("F1"));
            return true;
        }

        /// <summary>Flattens the hub's square of ground. False when the hub op is not registered.</summary>
        internal static bool FlattenHub(Vector3 ground)
        {
            if (!Registered(_hub)) return false;
            Apply(_hub, ground);
            ModLog.Info("DepotGround: levelled the Troll Hub square at " + ground.ToString("F1"));
            return true;
        }

        /// <summary>
        /// Puts the repair stamp on the ground under <paramref name="centre"/>: a square of half-side <see cref="RepairRadius"/>,
        /// levelled to <paramref name="height"/>. False when the op is not registered.
        /// </summary>
        internal static bool Repair(Vector3 centre, float height)
        {
            if (!Registered(_repair)) return false;
            // The op levels to its own position, so the height is set into the y coordinate.
            Apply(_repair, new Vector3(centre.x, height, centre.z));
            ModLog.Info("DepotGround: repaired a " + (2f * RepairRadius).ToString("0") + " m square at " + centre.ToString("F1") + " to height " + height.ToString("F2"));
            return true;
        }
    }
}
