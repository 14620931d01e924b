// Stand-in for Unity's rendering types (renderers, meshes, materials, cameras, lights, textures): data holders, nothing is drawn; not the real engine.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
}

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum RenderingPath { UsePlayerSettings = -1, VertexLit, Forward, DeferredLighting, DeferredShading }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7 }

    public partial class Renderer : Component
    {
        public bool enabled = true;
        public bool forceRenderingOff, receiveShadows = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public Material[] sharedMaterials = new Material[0];

        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = new[] { value };
        }

        internal virtual Bounds MeshBounds => new Bounds(Vector3.zero, Vector3.zero);
        /// <summary>
        /// Setting localBounds on a Renderer or MeshRenderer is ignored in this stub. Unity keeps
        /// the assigned box as an override.
        /// </summary>
        public virtual Bounds localBounds { get => MeshBounds; set { } }

        public Bounds bounds => transform.TransformBounds(localBounds);
    }

    public partial class MeshRenderer : Renderer
    {
        internal override Bounds MeshBounds => GetComponent<MeshFilter>()?.sharedMesh?.bounds ?? base.MeshBounds;
    }

    public partial class SkinnedMeshRenderer : Renderer
    {
        private Bounds? m_localBounds;
        public Mesh sharedMesh;
        public Transform[] bones = new Transform[0];
        public Transform rootBone;
        public bool updateWhenOffscreen;

        internal override Bounds MeshBounds => sharedMesh != null ? sharedMesh.bounds : base.MeshBounds;
        public override Bounds localBounds { get => m_localBounds ?? MeshBounds; set => m_localBounds = value; }

        /// <summary>
        /// Copies only the shared mesh's vertices, unchanged, with no bone pose applied and no
        /// triangles. Unity bakes the current skinned pose.
        /// </summary>
        public void BakeMesh(Mesh mesh)
        {
            mesh.vertices = sharedMesh != null ? (Vector3[])sharedMesh.vertices.Clone() : new Vector3[0];
        }
    }

    public partial class LineRenderer : Renderer
    {
        private Vector3[] m_positions = new Vector3[0];
        public bool useWorldSpace = true;
        public float widthMultiplier = 1f;

        public int positionCount
        {
            get => m_positions.Length;
            set => Array.Resize(ref m_positions, Math.Max(0, value));
        }
        public void SetPosition(int index, Vector3 position) => m_positions[index] = position;
        public Vector3 GetPosition(int index) => m_positions[index];
    }

    public partial class MeshFilter : Component
    {
        public Mesh sharedMesh;
        /// <summary>
        /// Returns the shared mesh itself. Unity's mesh getter makes and assigns a per-renderer
        /// copy on first access.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public partial struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public partial class Mesh : Object
    {
        private Vector3[] m_vertices = new Vector3[0];
        public BoneWeight[] boneWeights = new BoneWeight[0];
        public Matrix4x4[] bindposes = new Matrix4x4[0];
        public Bounds bounds;
        public int[] triangles = new int[0];

        public Vector3[] vertices
        {
            get => (Vector3[])m_vertices.Clone();
            set
            {
                m_vertices = (Vector3[])(value ?? new Vector3[0]).Clone();
                RecalculateBounds();
            }
        }
        public int vertexCount => m_vertices.Length;

        /// <summary>
        /// Private here, whereas Unity's Mesh.RecalculateBounds is public. In this stub it runs
        /// only when vertices are assigned.
        /// </summary>
        private void RecalculateBounds()
        {
            if (m_vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(m_vertices[0], Vector3.zero);
            foreach (var v in m_vertices) b.Encapsulate(v);
            bounds = b;
        }
    }

    public partial class Shader : Object
    {
        private static readonly List<string> s_ids = new List<string>();

        /// <summary>
        /// Always true in this stub. Unity reports whether the shader can run on the current
        /// hardware.
        /// </summary>
        public bool isSupported => true;

        public static int PropertyToID(string name)
        {
            int i = s_ids.IndexOf(name);
            if (i < 0) { i = s_ids.Count; s_ids.Add(name); }
            return i;
        }
        internal static string NameOf(int id) => id >= 0 && id < s_ids.Count ? s_ids[id] : "";
    }

    public partial class Material : Object
    {
        private Dictionary<string, object> m_props = new Dictionary<string, object>();
        public Shader shader;

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            m_props = new Dictionary<string, object>(source.m_props);
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }

        /// <summary>
        /// True only for names set on this material through a setter, not for properties the shader
        /// declares as Unity checks.
        /// </summary>
        public bool HasProperty(string name) => m_props.ContainsKey(name);
        public bool HasProperty(int nameID) => HasProperty(Shader.NameOf(nameID));
        public Texture GetTexture(string name) => m_props.TryGetValue(name, out var v) ? v as Texture : null;
        public void SetTexture(string name, Texture value) => m_props[name] = value;
        public Color GetColor(string name) => m_props.TryGetValue(name, out var v) && v is Color c ? c : Color.white;
        public void SetColor(string name, Color value) => m_props[name] = value;
        public void SetColor(int nameID, Color value) => SetColor(Shader.NameOf(nameID), value);
        public void SetFloat(string name, float value) => m_props[name] = value;
    }

    public partial class ParticleSystem : Component { }

    public partial struct LOD
    {
        public Renderer[] renderers;
    }

    public partial class LODGroup : Component
    {
        /// <summary>
        /// Always empty in this stub. Unity returns the LOD levels configured on the group.
        /// </summary>
        public LOD[] GetLODs() => new LOD[0];
    }

    public partial class Camera : Behaviour
    {
        public RenderTexture targetTexture;
        public float nearClipPlane = 0.3f, farClipPlane = 1000f, fieldOfView = 60f;
        public int cullingMask = -1;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor;
        public RenderingPath renderingPath = RenderingPath.UsePlayerSettings;
        public bool allowHDR = true, useOcclusionCulling = true;

        public RenderingPath actualRenderingPath => renderingPath == RenderingPath.UsePlayerSettings ? RenderingPath.Forward : renderingPath;
        public static Camera main => FindObjectsByType<Camera>(FindObjectsSortMode.InstanceID).FirstOrDefault(c => c.enabled && c.gameObject.tag == "MainCamera");
        /// <summary>
        /// Does nothing in this stub, so targetTexture is never filled.
        /// </summary>
        public void Render() { }
    }

    public partial class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1f;
        public LightShadows shadows;
        public LightRenderMode renderMode;
        public int cullingMask = -1;
    }

    public static partial class RenderSettings
    {
        public static bool fog;
        public static AmbientMode ambientMode;
        public static Color ambientLight;
        public static float ambientIntensity = 1f;
    }

    public partial class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
    }

    public partial class Texture2D : Texture
    {
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// textureFormat and mipChain are ignored; only the size is kept.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }
    }

    public partial class RenderTexture : Texture
    {
        public int antiAliasing = 1;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
        }
        /// <summary>
        /// Allocates nothing and always reports success, and Release frees nothing.
        /// </summary>
        public bool Create() => true;
        public void Release() { }
    }

    public partial class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture, rect = rect, name = texture != null ? texture.name : "" };
    }

    public static partial class ImageConversion
    {
        /// <summary>
        /// Rejects data shorter than 24 bytes or not starting with the eight bytes in sig.
        /// Otherwise it sets only the width and height, read big-endian from bytes 16 to 23. It
        /// decodes no pixels and ignores markNonReadable, whereas Unity loads the image data into
        /// the texture.
        /// </summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            byte[] sig = { 137, 80, 78, 71, 13, 10, 26, 10 };
            if (tex == null || data == null || data.Length < 24 || !sig.SequenceEqual(data.Take(8))) return false;
            tex.width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            tex.height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            return true;
        }
    }
}
