using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace SteveTheTroll.Fit
{
    // Fur or plush for the mascot, as shells: the same skinned mesh again, drawn in
    // layers that step further out along the surface.
    public static class TrollFur
    {
        public const string ShellPrefix = "FurShell_";

        // Add one copy of the body per shell, sharing its mesh and bones, drawn with "template"
        // (the Fur shader) and each with a shell index of its own.
        public static List<SkinnedMeshRenderer> AddShells(SkinnedMeshRenderer body, Material template, int shells)
        {
            var list = new List<SkinnedMeshRenderer>();
            // Returns an empty list rather than null, so callers can always loop over the result.
            if (body == null || template == null || shells <= 0) { TrollFitMath.Warn("TrollFur: AddShells without " + (body == null ? "body" : template == null ? "fur material" : "shells")); return list; }
            Texture albedo = body.sharedMaterial != null && body.sharedMaterial.HasProperty("_MainTex") ? body.sharedMaterial.GetTexture("_MainTex") : null;
            // Counting from 1 keeps every shell off the body's own surface; with 4 shells _Shell
            // goes 0.25, 0.5, 0.75, 1.
            for (int i = 1; i <= shells; i++)
            {
                var go = new GameObject(ShellPrefix + i) { layer = body.gameObject.layer };
                // Shells sit beside the body under the same parent, with the same local transform,
                // so they follow it without being its children.
                go.transform.SetParent(body.transform.parent, false);
                go.transform.localPosition = body.transform.localPosition;
                go.transform.localRotation = body.transform.localRotation;
                go.transform.localScale = body.transform.localScale;
                var shell = go.AddComponent<SkinnedMeshRenderer>();
                shell.sharedMesh = body.sharedMesh;
                // Sharing the bone array makes the shells deform exactly with the body.
                shell.bones = body.bones;
                shell.rootBone = body.rootBone;
                // The shells copy the body's bounds and offscreen setting so they are culled
                // together with it.
                shell.localBounds = body.localBounds;
                shell.updateWhenOffscreen = body.updateWhenOffscreen;
                // Shadows are off so the stacked shells do not each cast a shadow of the body.
                shell.shadowCastingMode = ShadowCastingMode.Off;
                // Each shell gets its own material copy, because _Shell differs per layer; one
                // shared material could hold only one value.
                var mat = new Material(template) { name = "TrollFur_" + i };
                if (albedo != null) { mat.SetTexture("_MainTex", albedo); }
                mat.SetFloat("_Shell", (float)i / shells);
                shell.sharedMaterial = mat;
                list.Add(shell);
            }
            TrollFitMath.Log("TrollFur: " + list.Count + " shell(s) on " + body.name + " (" + body.sharedMesh.vertexCount + " verts each), albedo " + (albedo != null ? albedo.name : "none"));
            return list;
        }

        // A single smooth layer instead of shells: the Fur shader at shell 0, carrying the
        // body's own albedo. This is the "plush" mode. "template" is the Fur material; the
        // result is a copy with its tint and smoothness from the caller.
        public static Material MakePlush(SkinnedMeshRenderer body, Material template, Color tint, float smoothness)
        {
            if (body == null || template == null) { TrollFitMath.Warn("TrollFur: MakePlush without " + (body == null ? "body" : "material")); return null; }
            Texture albedo = body.sharedMaterial != null && body.sharedMaterial.HasProperty("_MainTex") ? body.sharedMaterial.GetTexture("_MainTex") : null;
            var mat = new Material(template) { name = "TrollPlush" };
            if (albedo != null) { mat.SetTexture("_MainTex", albedo); }
            mat.SetFloat("_Shell", 0f);
            // Plush is a single layer, so the shell-depth darkening is switched off.
            mat.SetFloat("_Occlusion", 0f);
            SetPlush(mat, tint, smoothness);
            TrollFitMath.Log("TrollFur: plush material for " + body.name + ", albedo " + (albedo != null ? albedo.name : "none"));
            return mat;
        }

        // Set the plush skin's look (tint colour, how shiny it is) on a material
        // that may already be in use. Returns whether the shader took it.
        public static bool SetPlush(Material m, Color tint, float smoothness)
        {
            if (m == null) return false;
            m.SetColor("_Color", tint);
            m.SetFloat("_Glossiness", smoothness);
            // Reads the colour back; a shader without _Color gives a different value, so false
            // means the tint had no effect.
            return m.GetColor("_Color") == tint;
        }

        // Put the parameters on every shell: how long the hairs are, how close together, how
        // thick, how far they droop, and the two colours to run between along each one.
        public static int Apply(List<SkinnedMeshRenderer> shells, float lengthM, float density,
            float thickness, float gravityM, Color tint, Color tip)
        {
            int n = 0;
            foreach (var shell in shells)
            {
                // Shells that are gone or have no material are skipped and not counted.
                if (shell == null || shell.sharedMaterial == null) continue;
                var m = shell.sharedMaterial;
                m.SetFloat("_FurLength", lengthM);
                m.SetFloat("_Density", density);
                m.SetFloat("_Thickness", thickness);
                m.SetFloat("_Gravity", gravityM);
                m.SetColor("_Color", tint);
                m.SetColor("_TipColor", tip);
                n++;
            }
            TrollFitMath.Log("TrollFur: Apply length " + lengthM.ToString("F4") + " m, density " + density.ToString("F0") + ", thickness " + thickness.ToString("F2") + ", droop " + gravityM.ToString("F4") + " m on " + n + " shell(s)");
            return n;
        }
    }
}
