using KydlCore.Common;
using SteveTheTroll.Features.Trolls.Taming.Infrastructure;
using UnityEngine;

namespace SteveTheTroll.Features.Trolls.Backpack.Infrastructure
{
    /// <summary>
    /// A troll's back as a chest: a box collider around a copy of its body with a hover text that opens the troll's backpack.
    /// </summary>
    internal sealed class BackpackChest : MonoBehaviour, Hoverable, Interactable
    {
        internal int Index;
        internal Character Troll;

        /// <summary>
        /// The hover line: the tame's hover name with the chest number.
        /// </summary>
        public string GetHoverName()
        {
            var tame = Troll != null ? Troll.GetComponent<Tameable>() : null;
            var tameName = tame != null ? tame.GetHoverName() : "Troll";
            // The index is zero-based, so it is shown plus one.
            return Loc.T("stevethetroll_backpack_hover", tameName, (Index + 1).ToString());
        }

        /// <summary>
        /// Hover name plus the open prompt.
        /// </summary>
        public string GetHoverText()
        {
            return GetHoverName() + Localization.instance.Localize("\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open");
        }
        /// <summary>
        /// The hover text sits 3 m above the chest.
        /// </summary>
        public float GetHoverOffset() { return 3f; }

        /// <summary>
        /// Opens the backpack; holding does nothing.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only a plain press opens the backpack. A held use returns false.
            return hold ? false : BackpackStore.Open(Troll, Index, user);
        }

        /// <summary>
        /// No item use on the back.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

        /// <summary>
        /// Makes the chest of one troll out of a copy of its body - a box around the meshes in the copy's local space, plus interaction.
        /// </summary>
        internal static BackpackChest Make(GameObject copy, Character troll, int index)
        {
            // A default Bounds would include the origin, so the first corner seeds the box
            // instead.
            var points = new Bounds();
            var seeded = false;
            foreach (var mf in copy.GetComponentsInChildren<MeshFilter>())
            {
                if (mf.sharedMesh == null) continue;
                var b = mf.sharedMesh.bounds;
                // All 8 corners of each mesh bounds are mapped into the copy's local space. This
                // keeps scaled or rotated child meshes inside the box.
                for (var i = 0; i < 8; i++)
                {
                    var corner = b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    var local = copy.transform.InverseTransformPoint(mf.transform.TransformPoint(corner));
                    if (!seeded) { points = new Bounds(local, Vector3.zero); seeded = true; }
                    else points.Encapsulate(local);
                }
            }
            // Without any mesh the box falls back to a fixed 1.6 × 0.8 × 0.9 m size.
            if (!seeded) points = new Bounds(new Vector3(0f, 0.4f, 0f), new Vector3(1.6f, 0.8f, 0.9f));
            var box = copy.AddComponent<BoxCollider>();
            box.center = points.center;
            box.size = points.size;
            // the piece_nonsolid layer lets characters pass through the box
            var layer = LayerMask.NameToLayer("piece_nonsolid");
            // If the layer is missing, NameToLayer returns -1 and the copy keeps its layer.
            if (layer >= 0) copy.layer = layer;
            var rb = copy.AddComponent<Rigidbody>();
            // A kinematic body without gravity lets the collider move along with the copy without
            // physics pushing it.
            rb.isKinematic = true;
            rb.useGravity = false;
            // the box ignores the troll's own colliders
            var ignored = 0;
            foreach (var col in troll.GetComponentsInChildren<Collider>(true))
                if (col != box && col.GetComponentInParent<BackpackChest>() == null) { Physics.IgnoreCollision(box, col); ignored++; }
            var chest = copy.AddComponent<BackpackChest>();
            chest.Index = index;
            chest.Troll = troll;
            ModLog.Verbose("BackpackChest: " + TrollTaming.Tag(troll) + " chest " + (index + 1) + " collider " + points.size.ToString("F2") + " m (local), layer " + layer + ", ignores " + ignored + " troll collider(s)");
            return chest;
        }
    }
}
