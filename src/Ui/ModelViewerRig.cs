using System;
using System.Globalization;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.Rendering;

namespace SteveTheTroll.Ui
{
    /// <summary>
    /// A parked, reusable viewer rig. It shows one model at a time on its own render layer,
    /// sits far below the scene (<see cref="Park"/>), and draws into its texture only when
    /// <see cref="Render(float,float,float,float,float,float)"/> is called.
    /// </summary>
    internal sealed class ModelViewerRig : IModelScene, IDisposable
    {
        /// <summary>Default position of the rig, well below the scene.</summary>
        internal static readonly Vector3 Park = new Vector3(0f, -1500f, 0f);

        /// <summary>Vertical field of view of the viewer camera, degrees.</summary>
        internal const float FieldOfView = 30f;

        private const float LogEverySeconds = 0.5f;

        private readonly int _layer;
        private readonly Action<string> _log;
        private readonly Func<string, GameObject> _makeModel;
        private readonly Vector3 _park;
        private readonly GameObject _pivot;
        private readonly string _rigName;
        private readonly ViewerSettings _settings;
        // When set, a model is turned half about up instead of having its longest axis laid across.
        private readonly bool _upright;
        private Camera _camera;
        // Key and fill lamps; switched on only for the length of one render.
        private readonly List<Light> _lights = new List<Light>();
        // Bounds of the model as shown, about the pivot - set by Show and read by Render.
        private float _halfWidth;
        private float _halfHeight;
        private float _lastLog = -100f;
        private float _lastLightLog = -100f;
        private float _radius;
        private GameObject _model;
        private string _modelId;
        private int _renders;
        private GameObject _root;
        private RenderTexture _texture;
        public Texture Texture { get { return _texture; } }

        /// <param name="makeModel">
        /// Makes the model for an id. <c>null</c> or a <c>null</c> result leaves the rig showing
        /// nothing.
        /// </param>
        /// <param name="layer">
        /// The render layer the viewer's camera and lights work on. Out-of-range values clamp to 0..31.
        /// </param>
        /// <param name="settings">The viewer's live render settings - lamps, ambient, margin.</param>
        /// <param name="background">Background colour of the render.</param>
        /// <param name="log">Sink for one-line diagnostics; may be null.</param>
        /// <param name="rigName">Name of the rig's root object; empty falls back to the default.</param>
        /// <param name="park">The rig's position; defaults to <see cref="Park"/>.</param>
        /// <param name="upright">
        /// <c>true</c> turns the model half about up instead of laying its longest axis across.
        /// </param>
        internal ModelViewerRig(Func<string, GameObject> makeModel, int layer,
            ViewerSettings settings, Color background, Action<string> log,
            string rigName = "Kydl_ViewerRig", Vector3? park = null, bool upright = false)
        {
            _upright = upright;
            _makeModel = makeModel;
            _settings = settings ?? new ViewerSettings();
            _log = log;
            _layer = Mathf.Clamp(layer, 0, 31);
            _rigName = string.IsNullOrEmpty(rigName) ? "Kydl_ViewerRig" : rigName;
            if (_layer != layer)
            {
                Log("ModelViewerRig: layer " + layer + " is outside 0..31, using " + _layer);
            }

            _root = new GameObject(_rigName);
            _park = park ?? Park;
            _root.transform.position = _park;
            _pivot = new GameObject("Pivot");
            _pivot.transform.SetParent(_root.transform, false);
            GameObject cameraGo = new GameObject("Camera");
            cameraGo.transform.SetParent(_root.transform, false);
            _camera = cameraGo.AddComponent<Camera>();
            // The camera stays disabled so that it draws only through the explicit Render call in
            // RenderLit, never every frame.
            _camera.enabled = false;
            // The camera sees only the rig layer, so the world above does not show in the texture.
            _camera.cullingMask = 1 << _layer;
            _camera.clearFlags = CameraClearFlags.SolidColor;
            _camera.backgroundColor = background;
            _camera.fieldOfView = FieldOfView;
            _camera.nearClipPlane = 0.02f;
            _camera.farClipPlane = 200f;
            // HDR and occlusion culling are off and the forward path is used. The lamps are
            // per-pixel lights on one layer, and the rig has no baked occlusion data.
            _camera.allowHDR = false;
            _camera.useOcclusionCulling = false;
            _camera.renderingPath = RenderingPath.Forward;
            // The key lamp's yaw reuses the FieldOfView value of 30°. It is a tilt in degrees, not
            // a link to the lens.
            AddLight(cameraGo.transform, "KeyLight", new Vector3(25f, FieldOfView, 0f), _settings.KeyLight);
            AddLight(cameraGo.transform, "FillLight", new Vector3(-10f, -45f, 0f), _settings.FillLight);
            Log("ModelViewerRig: made at " + V(_park) + ", layer " + _layer + ", fov " + FieldOfView + " deg, background " + background
                + ", " + _settings);
        }

        public bool Show(string modelId)
        {
            if (_root == null)
            {
                Log("ModelViewerRig: Show(" + modelId + ") after Dispose - ignored");
                return false;
            }

            if (_model != null)
            {
                // The old model is deactivated first, because Destroy only takes effect at the end
                // of the frame. Until then it would still sit on the rig layer and show in a
                // render made this frame.
                _model.SetActive(false);
                UnityEngine.Object.Destroy(_model);
                _model = null;
            }

            // The id is recorded before any check, so the render log names what was asked for even
            // when nothing could be shown.
            _modelId = modelId;
            if (string.IsNullOrEmpty(modelId))
            {
                Log("ModelViewerRig: no model to show");
                return false;
            }

            GameObject model = null;
            Log("ModelViewerRig: making the model '" + modelId + "'");
            try
            {
                model = _makeModel != null ? _makeModel(modelId) : null;
            }
            catch (Exception e)
            {
                Log("ModelViewerRig: making the model '" + modelId + "' failed: "
                    + e.GetType().Name + ": " + e.Message);
            }

            if (model == null)
            {
                Log("ModelViewerRig: no model for '" + modelId + "' (model maker gave null)");
                return false;
            }
            _model = model;
            // The pivot is reset before the model is parented and measured. A turn left over from
            // an earlier model would otherwise skew the bounds used for the fit below.
            _pivot.transform.localRotation = Quaternion.identity;
            _model.transform.SetParent(_pivot.transform, false);
            _model.transform.localPosition = Vector3.zero;
            _model.transform.localRotation = Quaternion.identity;

            // Prepare moves every part onto the rig layer. Without it the camera's culling mask
            // would see nothing, and the game's own cameras could see the model.
            int renderers = Prepare(_model);
            // With no renderers the model is kept and stays parented, but the framing values keep
            // whatever the previous model left in them.
            if (renderers == 0)
            {
                Log("ModelViewerRig: model '" + modelId + "' has no renderers - nothing to see");
                return false;
            }

            Bounds model0 = WorldBounds(_model);
            Vector3 size0 = model0.size;
            // Lay the longest axis across the view.
            Quaternion fit = Quaternion.identity;
            string axis = "X";
            if (_upright)
            {
                // An upright model is only turned half about up, so up stays up.
                fit = Quaternion.Euler(0f, 180f, 0f);
                axis = "upright, facing the camera";
            }
            else if (size0.y >= size0.x && size0.y >= size0.z)
            {
                fit = Quaternion.Euler(0f, 0f, -90f);
                axis = "Y";
            }
            else if (size0.z >= size0.x && size0.z >= size0.y)
            {
                fit = Quaternion.Euler(0f, 90f, 0f);
                axis = "Z";
            }

            _model.transform.localRotation = fit;
            // Centre the turned model on the pivot.
            Bounds model1 = WorldBounds(_model);
            // Moves the model so the centre of its turned bounds sits on the pivot. Any pan or
            // orbit in Render then turns about the middle of what is seen, not about the model's
            // own origin.
            _model.transform.position -= model1.center - _pivot.transform.position;
            // Framing is worked out against the model as shown.
            Bounds model2 = WorldBounds(_model);
            _halfWidth = model2.extents.x;
            // Half height takes the larger of the y and z extents, so a model that is deep toward
            // the camera still fits when the view pitches over it. Example: extents (1, 0.4, 0.8)
            // give half width 1 and half height 0.8.
            _halfHeight = Mathf.Max(model2.extents.y, model2.extents.z);
            // The radius is the half diagonal of the bounds, so it holds at any yaw or pitch.
            // Render uses it for the stand-off and the near plane. Extents (1, 0.4, 0.8) give
            // about 1.34.
            _radius = model2.extents.magnitude;
            Log("ModelViewerRig: showing '" + modelId + "': " + renderers + " renderer(s), size "
                + V(model0.size) + " m, longest axis " + axis + " laid across, centre offset "
                + V(model2.center - _pivot.transform.position) + " m, half width " + F(_halfWidth)
                + " / height " + F(_halfHeight) + " / radius " + F(_radius) + " m");
            return true;
        }

        public bool Resize(int widthPx, int heightPx)
        {
            if (_root == null)
            {
                Log("ModelViewerRig: Resize after Dispose - ignored");
                return false;
            }

            // Both sides are clamped to 16..4096 px. Asking again for the same clamped size keeps
            // the existing texture and does no reallocation.
            int width = Mathf.Clamp(widthPx, 16, 4096);
            int height = Mathf.Clamp(heightPx, 16, 4096);
            if (_texture != null && _texture.width == width && _texture.height == height)
            {
                return true;
            }

            if (_texture != null)
            {
                // The camera is unhooked before the old texture is released, so it never points at
                // a destroyed target.
                _camera.targetTexture = null;
                _texture.Release();
                UnityEngine.Object.Destroy(_texture);
            }

            _texture = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32)
            {
                name = _rigName + "_Texture",
                antiAliasing = 4,
            };
            _texture.Create();
            _camera.targetTexture = _texture;
            Log("ModelViewerRig: texture " + width + "x" + height + " px (asked "
                + widthPx + "x" + heightPx + ")");
            return true;
        }

        public bool Render(float yawDeg, float pitchDeg, float zoom,
            float panX, float panY, float panZ)
        {
            if (_root == null || _texture == null)
            {
                Log("ModelViewerRig: Render skipped (" + (_root == null ? "disposed" : "no texture yet") + ")");
                return false;
            }

            // The camera's horizontal field follows the texture's own aspect ratio.
            float aspect = (float)_texture.width / _texture.height;
            float fitDistance = ViewerMath.FitDistance(_halfWidth, _halfHeight, _radius,
                FieldOfView, aspect, _settings.Margin);
            // Zoom in means a closer stand-off; pan is in fractions of the view's height at the
            // fit stand-off.
            float distance = fitDistance / Mathf.Max(0.01f, zoom);
            // This is the full view height at the fit stand-off (2·d·tan(fov/2)), despite the
            // name. Pan stays a share of the framed view whatever the zoom. Example: fit 5 m at
            // 30° gives 2·5·0.268 ≈ 2.68 m, so a pan of 0.5 moves the look point about 1.34 m.
            float halfView = 2f * fitDistance * Mathf.Tan(FieldOfView * 0.5f * Mathf.Deg2Rad);
            Vector3 lookOffset = new Vector3(panX, panY, panZ) * halfView;
            float offsetX;
            float offsetY;
            float offsetZ;
            ViewerMath.Orbit(yawDeg, pitchDeg, distance, out offsetX, out offsetY, out offsetZ);

            Vector3 target = _pivot.transform.position + lookOffset;
            _camera.transform.position = target + new Vector3(offsetX, offsetY, offsetZ);
            _camera.transform.LookAt(target, Vector3.up);
            // Near plane from the model's depth this frame.
            _camera.nearClipPlane = Mathf.Clamp(distance - lookOffset.magnitude - _radius * 1.2f, 0.01f, 0.5f);
            RenderLit();
            _renders++;
            float now = Time.realtimeSinceStartup;
            if (now - _lastLog >= LogEverySeconds)
            {
                _lastLog = now;
                Log("ModelViewerRig: render #" + _renders + " of " + (_modelId ?? "nothing")
                    + ": yaw " + F(yawDeg) + " / pitch " + F(pitchDeg) + " deg, zoom x" + F(zoom)
                    + ", fit " + F(fitDistance) + " m, distance " + F(distance) + " m, aspect " + F(aspect)
                    + ", pan " + V(lookOffset) + " m (" + V(new Vector3(panX, panY, panZ))
                    + " view heights of " + F(halfView) + " m), near " + F(_camera.nearClipPlane) + " m, model "
                    + (_model != null ? "shown" : "none"));
            }
            return true;
        }

        /// <summary>Destroys the rig and its texture; afterwards the rig ignores calls.</summary>
        public void Dispose()
        {
            // A second Dispose does nothing. The null root is also the marker every public method
            // checks.
            if (_root == null)
            {
                return;
            }

            if (_camera != null)
            {
                _camera.targetTexture = null;
            }
            if (_texture != null)
            {
                _texture.Release();
                UnityEngine.Object.Destroy(_texture);
                _texture = null;
            }
            // Destroying the root also removes the pivot, the model, the camera and the lamps
            // under it.
            UnityEngine.Object.Destroy(_root);
            _root = null;
            _model = null;
            _camera = null;
            Log("ModelViewerRig: disposed after " + _renders + " render(s)");
        }

        private void AddLight(Transform parent, string name, Vector3 euler, float intensity)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localRotation = Quaternion.Euler(euler);
            Light light = go.AddComponent<Light>();
            light.type = LightType.Directional;
            light.intensity = intensity;
            light.color = new Color(1f, 0.96f, 0.90f);
            light.shadows = LightShadows.None;
            // The lamp affects only the rig layer, so while it is on it leaves the game's objects
            // unlit by it.
            light.cullingMask = 1 << _layer;
            light.renderMode = LightRenderMode.ForcePixel;
            // Lamps start off and are enabled only inside RenderLit, so at the parked depth they
            // never light the game's scene between renders.
            light.enabled = false;
            _lights.Add(light);
        }

        /// <summary>
        /// Moves every part onto the rig's own layer, turns shadows off on every renderer and
        /// disables the colliders. Returns the number of renderers the model carries.
        /// </summary>
        private int Prepare(GameObject model)
        {
            int renderers = 0;
            int colliders = 0;
            Transform[] transforms = model.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < transforms.Length; i++)
            {
                transforms[i].gameObject.layer = _layer;
            }
            Renderer[] all = model.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < all.Length; i++)
            {
                all[i].shadowCastingMode = ShadowCastingMode.Off;
                all[i].receiveShadows = false;
                SkinnedMeshRenderer skinned = all[i] as SkinnedMeshRenderer;
                if (skinned != null)
                {
                    // Skinned meshes keep updating while off screen. The camera is disabled, so
                    // the model could otherwise count as unseen and keep stale bounds or pose.
                    skinned.updateWhenOffscreen = true;
                }
                renderers++;
            }
            Collider[] colls = model.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < colls.Length; i++)
            {
                colls[i].enabled = false;
                colliders++;
            }
            Log("ModelViewerRig: prepared model '" + model.name + "': " + renderers
                + " renderer(s) on layer " + _layer + ", " + colliders + " collider(s) off");
            return renderers;
        }

        /// <summary>
        /// World bounds over every renderer of the model; <c>Renderer.bounds</c> is axis aligned
        /// and world space, so they measure the rotated, scaled model straight off.
        /// </summary>
        private static Bounds WorldBounds(GameObject go)
        {
            Renderer[] renderers = go.GetComponentsInChildren<Renderer>(true);
            if (renderers.Length == 0)
            {
                // With no renderers this returns a zero-size box at the object's own position.
                return new Bounds(go.transform.position, Vector3.zero);
            }
            Bounds bounds = renderers[0].bounds;
            for (int i = 1; i < renderers.Length; i++)
            {
                bounds.Encapsulate(renderers[i].bounds);
            }
            return bounds;
        }

        /// <summary>
        /// Pushes the lamp intensities from the settings, switches the lamps on, sets a flat
        /// ambient and turns fog off for one render, then switches the lamps off and puts the
        /// game's ambient and fog back - even when the render throws.
        /// </summary>
        private void RenderLit()
        {
            // The game's global ambient and fog are saved here, because RenderSettings is shared
            // and gets changed for this one render.
            AmbientMode savedMode = RenderSettings.ambientMode;
            Color savedAmbient = RenderSettings.ambientLight;
            float savedIntensity = RenderSettings.ambientIntensity;
            bool savedFog = RenderSettings.fog;
            try
            {
                // Intensities are pushed on every render, so changes to the live settings show on
                // the next frame. Index 0 is the key lamp and index 1 the fill, in the order the
                // constructor added them.
                if (_lights.Count > 0 && _lights[0] != null)
                {
                    _lights[0].intensity = _settings.KeyLight;
                }
                if (_lights.Count > 1 && _lights[1] != null)
                {
                    _lights[1].intensity = _settings.FillLight;
                }
                for (int i = 0; i < _lights.Count; i++)
                {
                    if (_lights[i] != null)
                    {
                        _lights[i].enabled = true;
                    }
                }
                RenderSettings.ambientMode = AmbientMode.Flat;
                RenderSettings.ambientLight = new Color(_settings.Ambient, _settings.Ambient * 0.95f, _settings.Ambient * 0.90f);
                RenderSettings.ambientIntensity = 1f;
                RenderSettings.fog = false;
                // The camera draws synchronously into its target texture while the flat ambient is
                // in force and fog is off.
                _camera.Render();
            }
            finally
            {
                int litAfter = 0;
                for (int i = 0; i < _lights.Count; i++)
                {
                    if (_lights[i] != null)
                    {
                        _lights[i].enabled = false;
                        if (_lights[i].enabled)
                        {
                            litAfter++;
                        }
                    }
                }
                float now = Time.realtimeSinceStartup;
                if (now - _lastLightLog >= 2f)
                {
                    _lastLightLog = now;
                    Log("ModelViewerRig: lights " + _lights.Count + " switched on for this render only, "
                        + litAfter + " still on after it (expect 0); ambient put back to "
                        + savedMode + " / " + savedAmbient + " x" + savedIntensity + ", fog " + savedFog);
                }
                // Restoring in finally puts the game's lighting back even if Render throws.
                RenderSettings.ambientMode = savedMode;
                RenderSettings.ambientLight = savedAmbient;
                RenderSettings.ambientIntensity = savedIntensity;
                RenderSettings.fog = savedFog;
            }
        }

        private static string F(float v)
        {
            return v.ToString("0.###", CultureInfo.InvariantCulture);
        }

        private static string V(Vector3 v)
        {
            return "(" + F(v.x) + ", " + F(v.y) + ", " + F(v.z) + ")";
        }

        private void Log(string s)
        {
            if (_log != null)
            {
                _log(s);
            }
        }
    }
}
