/*
 * Gives each tamed, living troll a backpack made of copied build-piece meshes. Tick is the static
 * entry point. At most every two seconds it scans all characters, adds this component to tamed
 * living trolls that lack it, and removes it from trolls that died or lost their taming. Start
 * builds a root under the troll from BackpackData's piece list via VisualCopy and turns the listed
 * pieces into chests. It then re-places the root every LateUpdate against the spine bone using the
 * live ModSettings offsets. VisualCopy and CopyRenderers are static and also build the depot
 * prefab's frame.
 */
using System.Collections.Generic;
using HarmonyLib;
using KydlCore.Common;
using SteveTheTroll.Configuration;
using SteveTheTroll.Features.Trolls.Backpack.Domain;
using SteveTheTroll.Features.Trolls.Taming.Infrastructure;
using UnityEngine;

namespace SteveTheTroll.Features.Trolls.Backpack.Infrastructure
{
    /// <summary>
    /// The backpack of a tamed troll: copies of real build pieces, their meshes and materials only, placed in the frame of the
    /// troll's spine bone. Shown until the troll dies or is no longer tamed.
    /// </summary>
    internal sealed class BackpackVisual : MonoBehaviour
    {
        private const string RootName = "STT_Backpack";
        private const string Bone = "Spine2";   // the bone the pack is placed against
        private const float ScanSeconds = 2f;

        /// <summary>
        /// Static, so one throttle is shared by every call of Tick, whichever caller makes it.
        /// </summary>
        private static float _nextScan;
        /// <summary>
        /// Reused across scans and cleared at the start of each.
        /// </summary>
        private static readonly List<Character> Trolls = new List<Character>();

        /// <summary>
        /// Per-instance throttle for the placement log in Place: one line every 10 seconds per
        /// troll.
        /// </summary>
        private float _nextLog;
        private int _pieces;
        private int _chests;

        private Transform _root;
        private Transform _spine;

        private void Start()
        {
            // Null when the troll has no such bone; Place then uses a point 3 m above the troll's
            // root.
            _spine = Utils.FindChild(transform, Bone, Utils.IterativeSearchType.DepthFirst);
            GameObject root = new GameObject(RootName);
            _root = root.transform;
            _root.SetParent(transform, false);

            int missing = 0, renderers = 0, meshless = 0;
            for (int i = 0; i < BackpackData.Pieces.Length; i++)
            {
                BackpackData.Piece piece = BackpackData.Pieces[i];
                // Without a ZNetScene every piece counts as missing and the pack is built empty.
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(piece.Prefab) : null;
                if (prefab == null) { missing++; ModLog.Warn("BackpackVisual: piece prefab '" + piece.Prefab + "' not found"); continue; }
                int r;
                GameObject copy = VisualCopy(prefab, out r);
                renderers += r;
                // A meshless copy is still parented, placed and counted in _pieces.
                if (r == 0) { meshless++; ModLog.Warn("BackpackVisual: piece '" + piece.Prefab + "' has no mesh to show"); }
                copy.transform.SetParent(_root, false);
                // Offsets and yaw are in the root's local frame, so Place's rotation and scale
                // carry every piece with it.
                copy.transform.localPosition = new Vector3(piece.X, piece.Y, piece.Z);
                copy.transform.localRotation = Quaternion.Euler(0f, piece.Yaw, 0f);
                // BackpackData.Chests lists piece indices; chestIndex is the slot in that list.
                // With Chests = {2, 5}, piece 5 becomes chest 1.
                int chestIndex = System.Array.IndexOf(BackpackData.Chests, i);
                if (chestIndex >= 0) { BackpackChest.Make(copy, GetComponent<Character>(), chestIndex); _chests++; }
                _pieces++;
            }
            BackpackStore.Store(GetComponent<Character>());

            // Placed at once so the first rendered frame does not show the pack at the troll's
            // origin.
            Place();
            ModLog.Check("BackpackVisual: " + name + " openable chests", _chests, BackpackData.Chests.Length);
            ModLog.Info("BackpackVisual: " + name + " backpack built: " + _pieces + " piece(s), " + renderers + " renderer(s), " + missing + " missing, bone " + (_spine != null ? Bone : "NOT FOUND (troll root used)"));
            ModLog.Check("BackpackVisual: " + name + " backpack pieces", _pieces, BackpackData.Pieces.Length);
            ModLog.Check("BackpackVisual: " + name + " pieces without a mesh", meshless, 0);
        }

        /// <summary>
        /// Runs after animation has posed the spine for the frame, so the pack follows the troll's
        /// movement.
        /// </summary>
        private void LateUpdate() { if (_root == null) return; Place(); }

        /// <summary>
        /// Tick destroys only this component, so without this line the root and its copies would
        /// stay on a live troll.
        /// </summary>
        private void OnDestroy() { if (_root != null) Destroy(_root.gameObject); }

        /// <summary>Attaches a <see cref="BackpackVisual"/> to every tamed troll that has none.</summary>
        internal static int Tick()
        {
            // Returns 0 both when throttled and when the mod is off; while off, the timer is not
            // advanced.
            if (Time.time < _nextScan || !ModSettings.On) return 0;
            _nextScan = Time.time + ScanSeconds;
            int added = 0;
            Trolls.Clear();
            foreach (Character character in Character.GetAllCharacters())
            {
                if (character != null && TrollTaming.IsTroll(character)) Trolls.Add(character);
            }
            foreach (Character troll in Trolls)
            {
                BackpackVisual visual = troll.GetComponent<BackpackVisual>();
                // Dead or untamed trolls lose an existing backpack, and no new one is added to
                // them.
                bool alive = troll.IsTamed() && !troll.IsDead();
                if (alive && visual == null) { troll.gameObject.AddComponent<BackpackVisual>(); added++; }
                else if (!alive && visual != null)
                {
                    ModLog.Verbose("BackpackVisual: " + TrollTaming.Tag(troll) + " is not tamed (any more) - backpack removed");
                    Destroy(visual);
                }
            }
            return added;
        }

        /// <summary>A copy of a piece's meshes with their materials only, taken from the piece's intact state (WearNTear.m_new)
        /// when it has one, else from the whole prefab.</summary>
        internal static GameObject VisualCopy(GameObject prefab, out int renderers)
        {
            Transform prefabTransform = prefab.transform;
            WearNTear wearNTear = prefab.GetComponent<WearNTear>();
            GameObject holder = new GameObject(prefab.name);
            renderers = 0;
            // The intact-state child is tried first. If it yields no renderer, the whole prefab is
            // copied instead.
            if (wearNTear != null && wearNTear.m_new != null)
                renderers = CopyRenderers(wearNTear.m_new.transform, prefabTransform, holder.transform);
            if (renderers == 0)
                renderers = CopyRenderers(prefabTransform, prefabTransform, holder.transform);
            return holder;
        }

        /// <summary>
        /// Clones every MeshRenderer / SkinnedMeshRenderer under <paramref name="from"/> (skipping renderers of LOD levels above 0
        /// of a LODGroup under <paramref name="src"/>) as a flat copy under <paramref name="to"/>, positioned relative to
        /// <paramref name="src"/> so it keeps its size. Returns the number of renderers copied.
        /// </summary>
        private static int CopyRenderers(Transform from, Transform src, Transform to)
        {
            var skipped = new HashSet<Renderer>();
            // LOD groups are searched under src (the prefab root), even when renderers are taken
            // from a child.
            foreach (LODGroup group in src.GetComponentsInChildren<LODGroup>(true))
            {
                LOD[] lods = group.GetLODs();
                // Starts at 1 so LOD 0 renderers stay and only the coarser levels are skipped.
                for (int i = 1; i < lods.Length; i++)
                    foreach (Renderer r in lods[i].renderers)
                        if (r != null) skipped.Add(r);
            }

            int copied = 0;
            foreach (Renderer renderer in from.GetComponentsInChildren<Renderer>(true))
            {
                if (skipped.Contains(renderer)) continue;
                Mesh mesh = null;
                if (renderer is MeshRenderer) { MeshFilter filter = renderer.GetComponent<MeshFilter>(); if (filter != null) mesh = filter.sharedMesh; }
                else if (renderer is SkinnedMeshRenderer) mesh = ((SkinnedMeshRenderer)renderer).sharedMesh;
                // Any renderer that is neither a mesh nor a skinned mesh renderer, or that has no
                // mesh, is left out and not counted.
                if (mesh == null) continue;
                GameObject go = new GameObject(renderer.name);
                go.transform.SetParent(to, false);
                // Pose is taken relative to src, so the copy is flat under the holder. Skinned
                // meshes become static MeshRenderers showing the shared mesh.
                go.transform.localPosition = src.InverseTransformPoint(renderer.transform.position);
                go.transform.localRotation = Quaternion.Inverse(src.rotation) * renderer.transform.rotation;
                Vector3 s = renderer.transform.lossyScale, p = src.lossyScale;
                // Scale is the renderer's world scale over src's. For example, s = (2, 2, 2) with
                // p = (1, 1, 1) gives a local scale of 2.
                go.transform.localScale = new Vector3(s.x / p.x, s.y / p.y, s.z / p.z);
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer copy = go.AddComponent<MeshRenderer>();
                copy.sharedMaterials = renderer.sharedMaterials;
                copied++;
            }
            return copied;
        }

        private void Place()
        {
            Vector3 here = _spine != null ? _spine.position : transform.position + transform.up * 3f;
            Quaternion rot = transform.rotation;
            // Back is negated, so a positive setting moves the pack along the troll's -forward.
            Vector3 rel = new Vector3(ModSettings.BackpackSide.Value, ModSettings.BackpackUp.Value, -ModSettings.BackpackBack.Value);
            _root.position = here + rot * rel;
            // The extra 180° yaw turns the pieces half round relative to the troll before the
            // user's pitch, yaw and roll.
            _root.rotation = rot * Quaternion.Euler(ModSettings.BackpackPitch.Value, 180f + ModSettings.BackpackYaw.Value, ModSettings.BackpackRoll.Value);
            // The root inherits the troll's scale, so dividing by it keeps the world size at
            // BackpackScale. For example, troll scale 1.5 and setting 0.3 give local 0.2, which is
            // world 0.3. Near-zero scales fall back to 1.
            float parentScale = transform.lossyScale.x > 0.0001f ? transform.lossyScale.x : 1f;
            _root.localScale = Vector3.one * (ModSettings.BackpackScale.Value / parentScale);
            if (Time.time >= _nextLog)
            {
                _nextLog = Time.time + 10f;
                ModLog.Verbose("BackpackVisual: " + name + " backpack at " + _root.position.ToString("F2") + ", " + (here - transform.position).y.ToString("F2") + " m above the troll's feet (spine), scale " + ModSettings.BackpackScale.Value + " (parent " + parentScale.ToString("F3") + "), offset side / up / back " + rel.ToString("F2"));
            }
        }
    }
}
