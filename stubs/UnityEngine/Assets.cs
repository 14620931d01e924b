// Stand-in for Unity's application, screen, quality, resources, asset bundles, animator and attributes; not the real engine.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed partial class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }

    public static partial class Application
    {
        public static int targetFrameRate = -1;
        /// <summary>
        /// isPlaying is always true here, while Unity reports false outside play mode in the
        /// editor.
        /// </summary>
        public static bool isPlaying => true;
    }

    public partial struct RefreshRate
    {
        public double value;
    }

    public partial struct Resolution
    {
        public int width, height;
        public RefreshRate refreshRateRatio;
    }

    public static partial class Screen
    {
        /// <summary>
        /// Screen size is a pair of settable fields starting at 1920 x 1080, and the refresh rate
        /// is fixed at 60, whereas Unity reads both from the display.
        /// </summary>
        public static int width = 1920, height = 1080;
        public static Resolution currentResolution => new Resolution
        {
            width = width, height = height, refreshRateRatio = new RefreshRate { value = 60.0 },
        };
    }

    public static partial class QualitySettings
    {
        public static int vSyncCount;
        public static string[] names = { "Default" };
        /// <summary>
        /// Always level 0, with a single level name, unlike Unity, which reports the active quality
        /// level.
        /// </summary>
        public static int GetQualityLevel() => 0;
    }

    public static partial class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.s_live.OfType<T>().Where(o => !o.m_destroyed).ToArray();
    }

    public partial class ScriptableObject : Object
    {
        /// <summary>
        /// Only the type's constructor runs here; Unity's CreateInstance also calls Awake and
        /// OnEnable.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    // The stand-in's bundle file is text: one asset per line, "Sprite <name>" or
    // "GameObject <root>/<child>/... [<component type> ...]" (UnityEngine component names); '#' starts a comment.
    public partial class AssetBundle : Object
    {
        private readonly List<Object> m_assets = new List<Object>();

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) return null;
            var bundle = new AssetBundle { name = Path.GetFileName(path) };
            var holder = new GameObject("AssetBundle " + bundle.name);
            holder.SetActive(false);
            foreach (var raw in File.ReadAllLines(path))
            {
                var parts = raw.Split('#')[0].Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 2) continue;
                if (parts[0] == "Sprite")
                {
                    var tex = new Texture2D(1, 1) { name = parts[1] };
                    bundle.m_assets.Add(Sprite.Create(tex, new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f), 100f));
                    continue;
                }
                var names = parts[1].Split('/');
                var t = holder.transform;
                foreach (var n in names)
                {
                    var next = t.Find(n) ?? new GameObject(n).transform;
                    if (next.m_parent != t) next.SetParent(t, false);
                    if (t == holder.transform && !bundle.m_assets.Contains(next.gameObject)) bundle.m_assets.Add(next.gameObject);
                    t = next;
                }
                foreach (var c in parts.Skip(2))
                    t.gameObject.AddComponent(typeof(Object).Assembly.GetType("UnityEngine." + c, true));
            }
            return bundle;
        }

        public Object LoadAsset(string name, Type type) =>
            m_assets.FirstOrDefault(a => type.IsInstanceOfType(a) && string.Equals(a.name, name, StringComparison.OrdinalIgnoreCase));
        public T LoadAsset<T>(string name) where T : Object => (T)LoadAsset(name, typeof(T));
        public string[] GetAllAssetNames() => m_assets.Select(a => "assets/" + a.name.ToLowerInvariant()).ToArray();
    }

    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public partial class AnimatorControllerParameter
    {
        public string name = "";
        public AnimatorControllerParameterType type;
    }

    public partial struct AnimatorStateInfo
    {
        public float normalizedTime;
    }

    public partial class AnimationClip : Object { }

    public partial struct AnimatorClipInfo
    {
        public AnimationClip clip;
    }

    public partial class Animator : Behaviour
    {
        public AnimatorCullingMode cullingMode;
        public float speed = 1f;
        public AnimatorControllerParameter[] parameters = new AnimatorControllerParameter[0];
        public int layerCount = 1;

        public bool IsInTransition(int layerIndex) => false;
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => default;
        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex) => new AnimatorClipInfo[0];
    }

    public partial class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, sizeDelta, anchoredPosition, pivot = new Vector2(0.5f, 0.5f);
        /// <summary>
        /// rect comes from sizeDelta and pivot alone and ignores the anchors, whereas Unity's rect
        /// also widens with the gap between stretched anchors.
        /// </summary>
        public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);
    }
}
