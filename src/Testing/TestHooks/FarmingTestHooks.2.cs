using System;
using System.Collections.Generic;
using KydlCore.Common;
using UnityEngine;
using SteveTheTroll.Features.Trolls.Farming.Infrastructure;

namespace SteveTheTroll.Testing.TestHooks
{
    /// <summary>Customer steps of the farming strand: trees the test plants itself, a troll's farming attacks.</summary>
    internal static class FarmingTestHooks
    {
        /// <summary>Trees the test itself planted - only these are checked for "troll hit my tree".</summary>
        private static readonly List<GameObject> Planted = new List<GameObject>();

        /// <summary>Where each test tree was planted - after a run the spot is cleared of stumps, logs and debris.</summary>
        private static readonly List<Vector3> PlantedAt = new List<Vector3>();

        /// <summary>The cleanup radius around a planting spot.</summary>
        private const float DebrisRadius = 4f;

        /// <summary>Plants a beech tree at an offset from the player and remembers it and its spot.</summary>
        [TestHook("stt.plantTree")]
        private static GameObject PlantTree(float dx, float dz)
        {
            Vector3 spot = Player.m_localPlayer.transform.position + new Vector3(dx, 0f, dz);
            // Planted at exact ground height with no lift, unlike creatures, so the trunk base
            // sits on the terrain.
            spot.y = ZoneSystem.instance.GetGroundHeight(spot);
            GameObject prefab = ZNetScene.instance.GetPrefab("Beech1");
            if (prefab == null)
            {
                throw new Exception("Beech1 prefab missing");
            }

            GameObject tree = UnityEngine.Object.Instantiate(prefab, spot, Quaternion.identity);
            Planted.Add(tree);
            PlantedAt.Add(spot);
            ModLog.Info("FarmingTestHooks: tree planted at " + spot.ToString("F0") + " (" + new Vector2(dx, dz).magnitude.ToString("F1") + " m from the player)");
            return tree;
        }

        /// <summary>Whether an object is one of this run's planted trees.</summary>
        internal static bool IsPlanted(GameObject g)
        {
            // Only trees this run planted count. Trees that grew naturally near the arena never
            // count as test hits.
            return g != null && Planted.Contains(g);
        }

        /// <summary>How many of this run's planted trees still stand at full health.</summary>
        [TestHook("stt.plantedUntouched")]
        private static int PlantedUntouched()
        {
            int standing = 0;
            foreach (GameObject p in Planted)
            {
                if (p == null)
                {
                    continue;
                }

                TreeBase tb = p.GetComponent<TreeBase>();
                ZNetView z = p.GetComponent<ZNetView>();
                // A tree whose health cannot be read counts as standing. The stored health is
                // compared against the prefab's full health with a 0.01 margin, and a missing
                // value defaults to full.
                if (tb == null || z == null || !z.IsValid() || z.GetZDO().GetFloat(ZDOVars.s_health, tb.m_health) >= tb.m_health - 0.01f)
                {
                    standing++;
                }
            }

            return standing;
        }

        /// <summary>How many times a troll hit this run's planted trees - the "never hits the test-planted tree" negative control.</summary>
        [TestHook("stt.plantedHitByTroll")]
        private static int PlantedHitByTroll()
        {
            return TreeDamageLog.TrollHitsOnPlanted;
        }

        /// <summary>How many attacks a troll's farmer has made - -1 when it has no farmer.</summary>
        [TestHook("stt.farmAttacks")]
        private static int FarmAttacks(GameObject troll)
        {
            TrollFarmer farmer = troll != null ? troll.GetComponent<TrollFarmer>() : null;
            return farmer != null ? farmer.Attacks : -1;
        }

        /// <summary>Removes this run's planted trees and the stumps, logs and debris left near their planting spots.</summary>
        internal static int ClearPlanted()
        {
            // The hit counter is reset here, so each run's negative control starts from 0.
            TreeDamageLog.TrollHitsOnPlanted = 0;
            int removed = 0;
            foreach (GameObject planted in Planted)
            {
                if (planted == null)
                {
                    continue;
                }

                ZNetView view = planted.GetComponent<ZNetView>();
                // Networked trees are destroyed through ZNetScene after claiming ownership. An
                // invalid view falls back to a plain Unity destroy.
                if (view != null && view.IsValid())
                {
                    view.ClaimOwnership();
                    ZNetScene.instance.Destroy(planted);
                }
                else
                {
                    UnityEngine.Object.Destroy(planted);
                }

                // This counts every non-null tree, both networked and local destroys.
                removed++;
            }

            // then the tree logs, stumps and other destructibles (not pieces or characters) within the radius of each planting spot
            int swept = 0;
            foreach (Vector3 spot in PlantedAt)
            {
                // The scene is scanned once per spot. Overlapping spots may visit the same object
                // again, but destroyed views fail the IsValid check.
                foreach (ZNetView view2 in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
                {
                    if (view2 == null || !view2.IsValid())
                    {
                        continue;
                    }

                    GameObject g = view2.gameObject;
                    Vector3 d = g.transform.position - spot;
                    d.y = 0f;
                    // Horizontal distance only. Debris that rolled down a slope within 4 m still
                    // gets swept.
                    if (d.magnitude > DebrisRadius)
                    {
                        continue;
                    }

                    // Building pieces and characters are never swept, even when they are
                    // destructible, so the player's base and the creatures survive cleanup.
                    if (g.GetComponent<TreeLog>() != null || g.GetComponent<TreeBase>() != null || (g.GetComponent<Destructible>() != null && g.GetComponent<Piece>() == null && g.GetComponent<Character>() == null))
                    {
                        view2.ClaimOwnership();
                        ZNetScene.instance.Destroy(g);
                        swept++;
                    }
                }
            }

            if (PlantedAt.Count > 0)
            {
                ModLog.Info("FarmingTestHooks: " + removed + " planted tree(s) removed, " + swept + " stump / log / debris object(s) within " + DebrisRadius.ToString("F0") + " m of the planting spots removed");
            }

            // Both lists are cleared after the sweep, because the sweep needs the spots the trees
            // were planted at.
            PlantedAt.Clear();
            Planted.Clear();
            return removed;
        }
    }
}
