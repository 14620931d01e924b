// Stand-in for Unity's physics (colliders and bodies are data holders; only RaycastNonAlloc hits, against bounds boxes), not the real engine.
using System;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }

    public partial struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
        public Transform transform => collider != null ? collider.transform : null;
    }

    public partial struct LayerMask
    {
        /// <summary>
        /// Layer names come from this fixed table, unlike Unity, which reads them from the
        /// project's layer settings.
        /// </summary>
        private static readonly string[] s_names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
            "Default_small", "piece", "piece_nonsolid", "static_solid", "terrain", "vehicle",
        };

        public int value;

        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };

        public static string LayerToName(int layer) => layer >= 0 && layer < s_names.Length ? s_names[layer] : "";
        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(s_names, layerName);
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (var n in layerNames)
            {
                int l = NameToLayer(n);
                if (l >= 0) mask |= 1 << l;
            }
            return mask;
        }
    }

    public static partial class Physics
    {
        /// <summary>
        /// Every Raycast overload here reports no hit, unlike Unity, which tests the ray against
        /// the scene's colliders.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) => false;
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance) =>
            Raycast(origin, direction, out hitInfo, maxDistance, -1);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            return false;
        }
        // Plain ray test against the bounds box of every active collider on a masked layer, in no set order; a box that holds the ray's start is not hit.
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            int n = 0;
            Vector3 dir = direction.normalized;
            foreach (Collider c in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
            {
                if (n >= results.Length) break;
                if (!c.enabled || c.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore
                    || (layerMask & (1 << c.gameObject.layer)) == 0 || !RayHitsBox(c.bounds, origin, dir, maxDistance, out float d)) continue;
                // The normal is the reversed ray direction, unlike Unity, which gives the normal
                // of the surface that was hit.
                results[n++] = new RaycastHit { collider = c, distance = d, point = origin + dir * d, normal = -dir };
            }
            return n;
        }

        private static bool RayHitsBox(Bounds b, Vector3 o, Vector3 dir, float max, out float enter)
        {
            float near = 0f, far = max;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(dir[i]) < 1e-6f)
                {
                    if (o[i] < b.min[i] || o[i] > b.max[i]) { enter = 0f; return false; }
                    continue;
                }
                float t1 = (b.min[i] - o[i]) / dir[i], t2 = (b.max[i] - o[i]) / dir[i];
                near = Math.Max(near, Math.Min(t1, t2));
                far = Math.Min(far, Math.Max(t1, t2));
            }
            enter = near;
            return near > 0f && near <= far;
        }
        /// <summary>
        /// SphereCast, SphereCastAll, Linecast, CheckSphere, CheckBox and OverlapSphere all report
        /// nothing here, and IgnoreCollision does nothing, unlike Unity, which queries the physics
        /// scene.
        /// </summary>
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            return false;
        }
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction) => new RaycastHit[0];
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => false;
        public static bool CheckSphere(Vector3 position, float radius, int layerMask) => false;
        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask) => false;
        public static Collider[] OverlapSphere(Vector3 position, float radius) => new Collider[0];
        public static void IgnoreCollision(Collider collider1, Collider collider2) { }
    }

    public partial class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;

        internal virtual Bounds LocalBounds => new Bounds(Vector3.zero, Vector3.zero);

        public Bounds bounds => transform.TransformBounds(LocalBounds);

        public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        internal override Bounds LocalBounds => new Bounds(center, size);
    }

    public partial class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        internal override Bounds LocalBounds => new Bounds(center, Vector3.one * radius * 2f);
    }

    public partial class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f, height = 2f;
        public int direction = 1;
        internal override Bounds LocalBounds
        {
            get
            {
                var s = Vector3.one * radius * 2f;
                s[direction] = Math.Max(height, radius * 2f);
                return new Bounds(center, s);
            }
        }
    }

    public partial class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        public bool convex;
        internal override Bounds LocalBounds => sharedMesh != null ? sharedMesh.bounds : base.LocalBounds;
    }

    public partial class Rigidbody : Component
    {
        public Vector3 linearVelocity;
        public bool isKinematic, useGravity = true;
        public RigidbodyInterpolation interpolation;

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public bool IsSleeping() => false;
    }
}
