/*
 * Test hooks that measure the local player's skinned meshes named SlipperSkin. Both hooks bake
 * each such mesh through MeshSpan to get its lowest and highest vertex height in world space.
 * SlipperSkins returns a text summary; SlipperSkinsOk checks that every bone is present, that the
 * height is plausible, that the bottom meets the feet and that the renderer is visible.
 */
using HarmonyLib;
using KydlCore.Common;
using UnityEngine;

namespace SteveTheTroll.Testing.TestHooks
{
    internal static class SlipperTestHooks
    {
        [TestHook("stt.slipperSkins")]
        private static string SlipperSkins()
        {
            Player p = Player.m_localPlayer;
            if (p == null)
            {
                return "no player";
            }
            int skins = 0;
            // lo and hi gather the span over every matching skin.
            float lo = float.MaxValue, hi = float.MinValue;
            int bones = 0;
            foreach (SkinnedMeshRenderer r in p.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (r.name != "SlipperSkin" || r.sharedMesh == null)
                {
                    continue;
                }
                skins++;
                // bones keeps the count of the last matching skin only.
                bones = r.bones.Length;
                MeshSpan(r, out float a, out float b);
                lo = Mathf.Min(lo, a);
                hi = Mathf.Max(hi, b);
            }
            // The bottom is the lowest vertex minus the player's y, so 0 means the skin starts at
            // the feet.
            return skins == 0 ? "no slipper skin" : $"{skins} skin(s), {bones} bones, {(hi - lo):F3} m high, bottom {(lo - p.transform.position.y):F3} m above the feet";
        }

        static void MeshSpan(SkinnedMeshRenderer r, out float lo, out float hi)
        {
            // Bakes the current pose and moves each vertex by the renderer's rotation and position
            // to get world heights; with no vertices lo and hi stay at MaxValue and MinValue.
            lo = float.MaxValue;
            hi = float.MinValue;
            Mesh baked = new Mesh();
            try
            {
                r.BakeMesh(baked);
                Transform t = r.transform;
                foreach (Vector3 v in baked.vertices)
                {
                    float y = (t.position + t.rotation * v).y;
                    if (y < lo) lo = y;
                    if (y > hi) hi = y;
                }
                // What the renderer's own bounds (used for culling) say.
                Bounds b = r.bounds;
                ModLog.Verbose($"TestHooks: slipper skin baked y {lo:F3} .. {hi:F3} m ({baked.vertexCount} verts, renderer lossyScale {t.lossyScale:F3}); renderer bounds y {b.min.y:F3} .. {b.max.y:F3} m (not used)");
            }
            finally
            {
                // Runs in finally, so the temporary mesh is destroyed even if baking throws.
                Object.Destroy(baked);
            }
        }

        [TestHook("stt.slipperSkinsOk")]
        private static bool SlipperSkinsOk()
        {
            Player p = Player.m_localPlayer;
            if (p == null)
            {
                return false;
            }
            int n = 0;
            bool ok = true;
            foreach (SkinnedMeshRenderer r in p.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (r.name != "SlipperSkin" || r.sharedMesh == null)
                {
                    continue;
                }
                n++;
                // shared rig: every bone must still be alive
                foreach (Transform bone in r.bones)
                {
                    if (bone == null)
                    {
                        ok = false;
                    }
                }
                // The baked vertex span must be of a plausible height and start
                // at the feet.
                float lo, hi;
                MeshSpan(r, out lo, out hi);
                float height = hi - lo;
                float under = lo - p.transform.position.y;
                ModLog.Check("TestHooks: slipper skin height (slippers + baked trolls)", height, 0.5, 0.3, "m");
                ModLog.Check("TestHooks: slipper skin bottom above the feet", under, 0d, 0.08, "m");
                // The skin passes only at 0.2–0.8 m tall, with its bottom within 0.1 m of the
                // feet, and enabled and active; for example, 0.55 m tall and 0.04 m up passes.
                if (height < 0.2f || height > 0.8f || Mathf.Abs(under) > 0.1f || !r.enabled || !r.gameObject.activeInHierarchy)
                {
                    ok = false;
                }
            }
            // Exactly one skin must exist, so zero or duplicate skins fail even when each one
            // passes.
            return n == 1 && ok;
        }
    }
}
