/*
 * Creates the Troll Hub prefab at runtime once the game's own prefabs can be looked up. Install
 * only subscribes; Build runs once and wraps Make so a failure is logged instead of thrown. Make
 * starts from an empty networked prefab, attaches visual copies of the pieces listed in HubData
 * with their colliders, then adds lanterns, a sign and an optional no-spawn trigger. It then
 * registers the result with the hammer through Jotunn's PieceManager. Each helper returns a count
 * or a flag for the closing summary log instead of failing the whole build.
 */
using System;
using KydlCore.Common;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using SteveTheTroll.Configuration;
using SteveTheTroll.Features.Hubs.Domain;
using SteveTheTroll.Features.Trolls.Backpack.Infrastructure;
using UnityEngine;

namespace SteveTheTroll.Features.Hubs.Infrastructure
{
    // Builds the Troll Hub buildable from copies of the game's own pieces. Runs once the
    // vanilla prefabs are available - never touch them before that.
    internal static class HubPrefab
    {
        internal const string IconResource = "stevethetroll_hub_icon.png";
        const string LanternPrefab = "Lantern_DN";

        internal static void Install()
        {
            // Nothing is built until the event fires; Install must run before that event for the
            // hub to exist at all.
            PrefabManager.OnVanillaPrefabsAvailable += Build;
        }

        static void Build()
        {
            // Unsubscribing first keeps a second firing of the event from building a duplicate
            // prefab.
            PrefabManager.OnVanillaPrefabsAvailable -= Build;
            try { Make(); }
            catch (Exception e) { ModLog.Error("HubPrefab: building the Troll Hub failed with " + e.GetType().FullName + ": " + e.Message + Environment.NewLine + e.StackTrace); }
        }

        static void Make()
        {
            GameObject go = PrefabManager.Instance.CreateEmptyPrefab(HubData.PrefabName, false);
            // Only the root's own components are removed, so the copied parts below keep theirs.
            foreach (Collider c in go.GetComponents<Collider>()) UnityEngine.Object.DestroyImmediate(c);
            foreach (MeshRenderer mr in go.GetComponents<MeshRenderer>()) UnityEngine.Object.DestroyImmediate(mr);
            foreach (MeshFilter mf in go.GetComponents<MeshFilter>()) UnityEngine.Object.DestroyImmediate(mf);

            ZNetView nview = go.GetComponent<ZNetView>();
            if (nview == null) nview = go.AddComponent<ZNetView>();
            // Persistent so the hub's ZDO, which carries the owner, number, name and style keys,
            // is kept rather than dropped.
            nview.m_persistent = true;

            // Counters feed only the summary log and the parts check at the end.
            int copied = 0, collidersAdded = 0, missing = 0;
            foreach (HubData.Part part in HubData.Parts)
            {
                GameObject src = PrefabManager.Instance.GetPrefab(part.Prefab);
                // A missing source prefab skips that part only; the hub is still built with the
                // rest.
                if (src == null)
                {
                    missing++;
                    ModLog.Warn("HubPrefab: piece '" + part.Prefab + "' not found");
                    continue;
                }

                int children;
                GameObject copy = BackpackVisual.VisualCopy(src, out children);
                copy.transform.SetParent(go.transform, false);
                copy.transform.localPosition = new Vector3(part.X, part.Y, part.Z);
                copy.transform.localRotation = Quaternion.Euler(0f, part.Yaw, 0f);
                // Scale is uniform per part; X, Y and Z are offsets from the hub's origin and Yaw
                // turns the part about the vertical axis only.
                copy.transform.localScale = Vector3.one * part.Scale;

                // Colliders come from the source prefab, not the visual copy, and are attached
                // under the copy's transform.
                collidersAdded += PieceCopy.Colliders(src, copy.transform);
                copied++;
            }

            int lanterns = AddLanterns(go);
            bool sign = AddSign(go);
            // A setting of 0 gives a radius that AddNoSpawnArea treats as off, assuming
            // NoSpawnSphereRadius passes 0 through.
            bool noSpawn = AddNoSpawnArea(go, HubRules.NoSpawnSphereRadius(ModSettings.HubNoSpawnRadius.Value));

            // Added before Piece, so both live on the same root that carries the ZNetView.
            go.AddComponent<TrollHubPiece>();
            Piece piece = go.AddComponent<Piece>();
            piece.m_name = "Troll Hub";
            piece.m_canBeRemoved = true;
            piece.m_groundOnly = true;
            piece.m_canRotate = true;
            Sprite icon = Integrations.Unity.EmbeddedImages.Sprite(IconResource);
            // The embedded image is preferred; the stone floor's icon is the fallback, and the
            // icon stays null if neither is found.
            piece.m_icon = icon != null ? icon : IconOf("stone_floor_2x2");

            PieceConfig pc = new PieceConfig();
            pc.Name = Loc.Token("stevethetroll_hub_piece");
            pc.Description = Loc.Token("stevethetroll_hub_piece_desc");
            pc.PieceTable = PieceTables.Hammer;
            pc.Category = KyCategory.For(HubData.PrefabName);
            pc.Icon = piece.m_icon;
            RequirementConfig[] req = new RequirementConfig[HubData.Recipe.Length];
            // Each requirement uses amount per level 0 and recover true, so deconstructing returns
            // the resources.
            for (int i = 0; i < req.Length; i++) req[i] = new RequirementConfig(HubData.Recipe[i].Item, HubData.Recipe[i].Amount, 0, true);
            pc.Requirements = req;
            // The second argument is Jotunn's fix-reference flag, off here because the prefab is
            // built from copies rather than mock references.
            PieceManager.Instance.AddPiece(new CustomPiece(go, false, pc));

            ModLog.Info("HubPrefab: STT_TrollHub built: " + copied + " of " + HubData.Parts.Length + " part(s), " + collidersAdded + " collider(s), " + missing + " missing, " + lanterns + " lantern(s), sign " + sign + ", no-spawn area " + noSpawn);
            // Logs a check of how many parts were copied against how many HubData lists.
            ModLog.Check("HubPrefab: parts", copied, HubData.Parts.Length);
        }

        static int AddLanterns(GameObject go)
        {
            GameObject src = PrefabManager.Instance.GetPrefab(LanternPrefab);
            // Without the lantern prefab the hub gets no lanterns, and the 0 is reported in the
            // summary.
            if (src == null)
            {
                ModLog.Warn("HubPrefab: lantern '" + LanternPrefab + "' not found");
                return 0;
            }
            int n = 0;
            foreach (HubData.Part part in HubData.Lanterns)
            {
                int children;
                GameObject copy = BackpackVisual.VisualCopy(src, out children);
                copy.transform.SetParent(go.transform, false);
                copy.transform.localPosition = new Vector3(part.X, part.Y, part.Z);
                // Unlike parts, lanterns get no scale and no colliders of their own.
                copy.transform.localRotation = Quaternion.Euler(0f, part.Yaw, 0f);
                n++;
            }
            return n;
        }

        // A no-spawn area over the whole hub: a copy of the workbench's PlayerBase effect area,
        // its own colliders replaced by one trigger sphere of the given radius.
        static bool AddNoSpawnArea(GameObject hub, float radius)
        {
            // Zero or negative means the area is switched off.
            if (radius <= 0f)
            {
                ModLog.Info("HubPrefab: NoSpawnRadius 0 - no no-spawn area around the hub");
                return false;
            }

            GameObject src = PrefabManager.Instance.GetPrefab("piece_workbench");
            EffectArea area = null;
            if (src != null)
            {
                foreach (EffectArea a in src.GetComponentsInChildren<EffectArea>(true))
                {
                    // The first area whose type flags include PlayerBase wins, even if it carries
                    // other flags too; inactive children are searched as well.
                    if ((a.m_type & EffectArea.Type.PlayerBase) != 0) { area = a; break; }
                }
            }
            if (area == null)
            {
                ModLog.Warn("HubPrefab: the workbench's PlayerBase effect area was not found - no no-spawn area on the hub");
                return false;
            }

            GameObject area_copy = UnityEngine.Object.Instantiate(area.gameObject, hub.transform);
            area_copy.name = "hub_no_spawn_area";
            // Reset so the sphere is centred on the hub's origin whatever offset the workbench's
            // area had.
            area_copy.transform.localPosition = Vector3.zero;
            area_copy.transform.localRotation = Quaternion.identity;
            area_copy.transform.localScale = Vector3.one;
            string own_colliders = "";
            foreach (Collider c in area_copy.GetComponents<Collider>())
            {
                own_colliders += c.GetType().Name + " ";
                // DestroyImmediate, so the old shapes are gone before the sphere is added and only
                // the new trigger defines the area.
                UnityEngine.Object.DestroyImmediate(c);
            }
            SphereCollider sphere = area_copy.AddComponent<SphereCollider>();
            sphere.isTrigger = true;
            sphere.radius = radius;
            // The log subtracts 15.5 from the radius as the hub's outer edge, so a radius of 40 is
            // reported as 25 m beyond it.
            ModLog.Info("HubPrefab: no-spawn area " + radius.ToString("F1") + " m from the middle = " + (radius - 15.5f).ToString("F0") + " m beyond the hub's outer edge (copy of the workbench's PlayerBase area, type " + area.m_type + ", its own collider: " + (own_colliders.Length > 0 ? own_colliders.Trim() : "none") + ", layer " + LayerMask.LayerToName(area_copy.layer) + ")");
            return true;
        }

        static Sprite IconOf(string pieceName)
        {
            GameObject pf = PrefabManager.Instance.GetPrefab(pieceName);
            Piece p = pf != null ? pf.GetComponent<Piece>() : null;
            // Returns null when the prefab or its Piece is missing.
            return p != null ? p.m_icon : null;
        }

        // One sign for the whole hub: the game's own sign, without its own saving, network and
        // building parts, placed on the front. HubSign draws the hub's name on it.
        static bool AddSign(GameObject hub)
        {
            GameObject vanilla = PrefabManager.Instance.GetPrefab("sign");
            if (vanilla == null)
            {
                ModLog.Warn("HubPrefab: the game's 'sign' prefab was not found - no sign on the hub");
                return false;
            }

            GameObject sign = UnityEngine.Object.Instantiate(vanilla, hub.transform);
            sign.name = "hub_sign";
            foreach (Component c in sign.GetComponents<Component>())
            {
                // With these removed, the child has no network object or Piece of its own; HubSign
                // finds the hub's root ZNetView through its parent instead.
                if (c is Sign || c is ZNetView || c is Piece || c is WearNTear) UnityEngine.Object.DestroyImmediate(c);
            }
            sign.transform.localPosition = new Vector3(6.44f, 11.885f, -5.671f);
            sign.transform.localRotation = Quaternion.Euler(0f, 135f, 0f);
            sign.AddComponent<HubSign>();

            // Reports success only if the copy still has a TextMeshPro text to draw on, the
            // component HubSign writes to.
            return sign.GetComponentInChildren<TMPro.TMP_Text>(true) != null;
        }
    }
}
