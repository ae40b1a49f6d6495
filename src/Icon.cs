/*
 * Renders a prefab off-screen into a sprite icon, falling back to an image embedded in the
 * assembly. Make (pieces, perspective camera) and MakeItem (items, orthographic camera) give Draw
 * a delegate that places a camera and light once the copy's bounds are known. Draw builds the copy
 * under an inactive stage on a free layer, renders it into a temporary texture and reads the
 * pixels back, and LooksFine rejects nearly empty or dark results. Render settings, two game flags
 * and the active render texture are restored afterwards, and the stage is destroyed in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;

namespace WardrobePortal
{
    internal static class Icon
    {
        private static int _layer = -1;

        /// <summary>
        /// Found by name through reflection; if that lookup fails this is null, LoadImage returns
        /// false and every embedded image loads as null.
        /// </summary>
        private static readonly MethodInfo LoadImageMethod = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule")
            ?.GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]) });
        private const int Size = 128;
        /// <summary>
        /// Direction from the model's centre to the camera for pieces; DrawPiece normalises it, so
        /// its length doesn't matter.
        /// </summary>
        private static readonly Vector3 DefaultView = new Vector3(0.42f, 0.28f, -1f);

        /// <summary>
        /// A draw that throws is logged and treated as failed, so the fallback sprite is returned,
        /// or null if that resource can't be loaded.
        /// </summary>
        internal static Sprite Make(GameObject prefab, Vector3? view = null, Action<GameObject> pose = null, string fallback = "icon.png")
        {
            Sprite drawn = null;
            try { drawn = DrawPiece(prefab, view ?? DefaultView, pose); }
            catch (Exception e) { Debug.LogWarning("[" + ModName + "] could not draw the build icon: " + e.Message); }
            return drawn != null ? drawn : LoadSprite(fallback);
        }

        /// <summary>
        /// With setIcon the sprite also becomes the first icon in the item's shared data; with no
        /// fallback name a failed draw gives null.
        /// </summary>
        internal static Sprite MakeItem(GameObject itemPrefab, bool setIcon = false, string fallback = null, Quaternion? look = null)
        {
            Sprite drawn = null;
            try { drawn = DrawItem(itemPrefab, look); }
            catch (Exception e) { Debug.LogWarning("[" + ModName + "] could not draw the icon of " + (itemPrefab != null ? itemPrefab.name : "an item") + ": " + e.Message); }

            Sprite sprite = drawn != null ? drawn : LoadSprite(fallback);
            if (setIcon && sprite != null && itemPrefab != null)
            {
                ItemDrop drop = itemPrefab.GetComponent<ItemDrop>();
                if (drop != null)
                {
                    ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
                    // Longer arrays are cloned so entries after the first survive and the old
                    // array isn't written to; a null or one-entry array becomes a new one-slot
                    // array.
                    Sprite[] icons = shared.m_icons != null && shared.m_icons.Length > 1 ? (Sprite[])shared.m_icons.Clone() : new Sprite[1];
                    icons[0] = sprite;
                    shared.m_icons = icons;
                }
            }
            return sprite;
        }

        /// <summary>
        /// Draws the child named Model with its scripts kept, or else the whole prefab stripped;
        /// 0.08 is the share of sampled pixels that must be filled.
        /// </summary>
        private static Sprite DrawPiece(GameObject prefab, Vector3 view, Action<GameObject> pose)
        {
            if (prefab == null || !CanDraw) return null;
            Transform visuals = prefab.transform.Find("Model");
            return Draw(visuals != null ? visuals.gameObject : prefab, visuals == null, Quaternion.identity, pose,
                (stage, bounds) =>
                {
                    Camera camera = AddCamera(stage);
                    camera.fieldOfView = 24f;
                    camera.nearClipPlane = 0.1f;
                    camera.farClipPlane = 60f;
                    float radius = bounds.extents.magnitude;
                    // Distance at which a sphere of the bounds' radius fills the vertical view,
                    // radius / sin(12°), plus 2%. Example: extents (0.5, 1, 0.5) give radius 1.22
                    // and a distance of about 6.0.
                    camera.transform.position = bounds.center + view.normalized * (radius / Mathf.Sin(camera.fieldOfView * 0.5f * Mathf.Deg2Rad)) * 1.02f;
                    camera.transform.LookAt(bounds.center);
                    AddLight(stage, Quaternion.Euler(38f, 28f, 0f), 1.25f);
                    return camera;
                }, 0.08f);
        }

        /// <summary>
        /// Draws the child named attach in its own local rotation, or else the whole prefab,
        /// stripped either way; items need only 0.02 of sampled pixels filled.
        /// </summary>
        private static Sprite DrawItem(GameObject itemPrefab, Quaternion? look)
        {
            if (itemPrefab == null || !CanDraw) return null;
            Transform visuals = itemPrefab.transform.Find("attach");
            return Draw(visuals != null ? visuals.gameObject : itemPrefab, true, visuals != null ? visuals.localRotation : Quaternion.identity, null,
                (stage, bounds) =>
                {
                    Camera camera = AddCamera(stage);
                    camera.orthographic = true;

                    Vector3 size = bounds.size;
                    Quaternion viewRotation;
                    // Without look, a flat item (height at most 1.15 times both width and depth)
                    // is seen from above; otherwise the camera looks along the shorter of x and z,
                    // facing the broader side. Example: size (0.2, 1, 0.6) is not flat and x is
                    // shorter, so it looks along +x.
                    if (look.HasValue) viewRotation = look.Value;
                    else if (size.y <= size.x * 1.15f && size.y <= size.z * 1.15f) viewRotation = Quaternion.LookRotation(Vector3.down, Vector3.forward);
                    else if (size.x <= size.z) viewRotation = Quaternion.LookRotation(Vector3.right, Vector3.up);
                    else viewRotation = Quaternion.LookRotation(Vector3.forward, Vector3.up);
                    if (!look.HasValue) viewRotation *= Quaternion.Euler(0f, 0f, 45f);
                    camera.transform.rotation = viewRotation;

                    // Moves the eight bound corners into camera space to measure the box as the
                    // camera sees it; bits 0–2 of i pick the sign on x, y and z, so i = 5 is (+x,
                    // -y, +z).
                    Vector3 lo = Vector3.positiveInfinity, hi = Vector3.negativeInfinity;
                    for (int i = 0; i < 8; i++)
                    {
                        Vector3 corner = bounds.center
                            + Vector3.Scale(bounds.extents, new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                        Vector3 local = Quaternion.Inverse(viewRotation) * (corner - bounds.center);
                        lo = Vector3.Min(lo, local);
                        hi = Vector3.Max(hi, local);
                    }
                    Vector3 middle = (lo + hi) * 0.5f;
                    // Half the larger seen side plus 8%, never below 0.01. Example: a box 2 wide
                    // and 1 tall in view gives 1.08.
                    camera.orthographicSize = Mathf.Max(0.01f, Mathf.Max(hi.x - lo.x, hi.y - lo.y) * 0.5f * 1.08f);
                    float depth = hi.z - lo.z;
                    // Centred on the box and 1 unit before its nearest corner, so a far plane of
                    // depth + 2 ends 1 unit past the farthest corner.
                    camera.transform.position = bounds.center + viewRotation * new Vector3(middle.x, middle.y, lo.z - 1f);
                    camera.nearClipPlane = 0.01f;
                    camera.farClipPlane = depth + 2f;

                    Vector3 lightForward = viewRotation * new Vector3(0.4f, -0.5f, 1f);
                    AddLight(stage, Quaternion.LookRotation(lightForward, viewRotation * Vector3.up), 1.3f);
                    return camera;
                }, 0.02f);
        }

        /// <summary>
        /// bare strips scripts and physics, otherwise all renderers are switched on; turn is the
        /// copy's local rotation, pose runs once the copy is active, and frame places camera and
        /// light. Returns null with no visible renderer or a rejected image.
        /// </summary>
        private static Sprite Draw(GameObject source, bool bare, Quaternion turn, Action<GameObject> pose, Func<GameObject, Bounds, Camera> frame, float minCover)
        {
            int layer = Layer;
            bool initDisabled = ZNetView.m_forceDisableInit;
            bool terrainOpsDisabled = TerrainOp.m_forceDisableTerrainOps;
            RenderTexture oldRt = RenderTexture.active;
            RenderTexture target = null;
            Camera camera = null;

            GameObject stage = new GameObject(ModName + "IconStage");
            // Children of an inactive object run no Awake until it turns active, so the copy is
            // placed and stripped before its scripts start.
            stage.SetActive(false);
            stage.transform.position = new Vector3(0f, -3000f, 0f);
            try
            {
                ZNetView.m_forceDisableInit = true;
                TerrainOp.m_forceDisableTerrainOps = true;

                GameObject copy = UnityEngine.Object.Instantiate(source, stage.transform);
                copy.transform.localPosition = Vector3.zero;
                copy.transform.localRotation = turn;
                copy.SetActive(true);
                if (bare) Strip(copy);

                // The camera and light cull to this layer, so only the copy is drawn and lit.
                foreach (Transform t in copy.GetComponentsInChildren<Transform>(true))
                    t.gameObject.layer = layer;
                if (!bare)
                    foreach (Renderer r in copy.GetComponentsInChildren<Renderer>(true))
                        r.enabled = true;

                stage.SetActive(true);
                if (pose != null) pose(copy);

                Bounds bounds = new Bounds();
                bool any = false;
                foreach (Renderer r in copy.GetComponentsInChildren<Renderer>())
                    if (r.enabled && !IsParticles(r))
                    {
                        if (!any) { bounds = r.bounds; any = true; }
                        else bounds.Encapsulate(r.bounds);
                    }
                if (!any) return null;

                camera = frame(stage, bounds);
                camera.cullingMask = 1 << layer;
                target = RenderTexture.GetTemporary(256, 256, 24, RenderTextureFormat.ARGB32);
                camera.targetTexture = target;

                // These settings are global, so they change only for this Render call and are
                // restored even if it throws.
                AmbientMode mode = RenderSettings.ambientMode;
                Color ambient = RenderSettings.ambientLight;
                float reflections = RenderSettings.reflectionIntensity;
                RenderSettings.ambientMode = AmbientMode.Flat;
                RenderSettings.ambientLight = new Color(0.5f, 0.5f, 0.5f);
                RenderSettings.reflectionIntensity = 0.25f;
                try { camera.Render(); }
                finally { RenderSettings.ambientMode = mode; RenderSettings.ambientLight = ambient; RenderSettings.reflectionIntensity = reflections; }

                RenderTexture.active = target;
                Texture2D texture = new Texture2D(target.width, target.height, TextureFormat.RGBA32, false);
                texture.ReadPixels(new Rect(0f, 0f, target.width, target.height), 0, 0);
                texture.Apply();

                // A rejected texture is destroyed; the null return sends the caller to its
                // fallback.
                if (LooksFine(texture, minCover)) return Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
                UnityEngine.Object.Destroy(texture);
                return null;
            }
            finally
            {
                ZNetView.m_forceDisableInit = initDisabled;
                TerrainOp.m_forceDisableTerrainOps = terrainOpsDisabled;
                RenderTexture.active = oldRt;
                if (camera != null) camera.targetTexture = null;
                if (target != null) RenderTexture.ReleaseTemporary(target);
                UnityEngine.Object.DestroyImmediate(stage);
            }
        }

        private static bool IsParticles(Renderer r)
        {
            return r is TrailRenderer || r is LineRenderer || r.GetType().Name == "ParticleSystemRenderer";
        }

        /// <summary>
        /// Disabled so it draws only on the explicit Render call; the zero-alpha clear colour
        /// leaves the background transparent for LooksFine.
        /// </summary>
        private static Camera AddCamera(GameObject stage)
        {
            GameObject lens = new GameObject("IconCamera");
            lens.transform.SetParent(stage.transform, false);
            Camera camera = lens.AddComponent<Camera>();
            camera.enabled = false;
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = new Color(0f, 0f, 0f, 0f);
            camera.allowHDR = false;
            camera.allowMSAA = false;
            camera.cullingMask = 1 << Layer;
            return camera;
        }

        private static void AddLight(GameObject stage, Quaternion rotation, float intensity)
        {
            GameObject sun = new GameObject("IconLight");
            sun.transform.SetParent(stage.transform, false);
            sun.transform.rotation = rotation;
            Light light = sun.AddComponent<Light>();
            light.type = LightType.Directional;
            light.intensity = intensity;
            light.shadows = LightShadows.None;
            light.cullingMask = 1 << Layer;
        }

        /// <summary>
        /// Each object's scripts are removed in up to four passes, one kept while another remaining
        /// script requires its type. Example: with B listed before A and requiring A, pass one
        /// destroys B and keeps A, pass two destroys A. Colliders are then disabled and rigidbodies
        /// made kinematic.
        /// </summary>
        private static void Strip(GameObject copy)
        {
            foreach (Transform t in copy.GetComponentsInChildren<Transform>(true))
            {
                List<MonoBehaviour> scripts = new List<MonoBehaviour>(t.GetComponents<MonoBehaviour>());
                for (int pass = 0; pass < 4 && scripts.Count > 0; pass++)
                    for (int i = scripts.Count - 1; i >= 0; i--)
                    {
                        if (scripts[i] == null)
                        {
                            scripts.RemoveAt(i);
                        }
                        else if (!Needed(scripts[i], scripts))
                        {
                            UnityEngine.Object.DestroyImmediate(scripts[i]);
                            scripts.RemoveAt(i);
                        }
                    }
            }
            foreach (Collider c in copy.GetComponentsInChildren<Collider>(true))
                c.enabled = false;
            foreach (Rigidbody rb in copy.GetComponentsInChildren<Rigidbody>(true))
            {
                rb.isKinematic = true;
                rb.detectCollisions = false;
            }
        }

        /// <summary>
        /// True when another script in the list has a RequireComponent, inherited ones included,
        /// naming this type or a base of it.
        /// </summary>
        private static bool Needed(MonoBehaviour script, List<MonoBehaviour> others)
        {
            Type type = script.GetType();
            foreach (MonoBehaviour other in others)
            {
                if (other == null || other == script) continue;
                foreach (RequireComponent req in other.GetType().GetCustomAttributes(typeof(RequireComponent), true))
                    if (Is(req.m_Type0, type) || Is(req.m_Type1, type) || Is(req.m_Type2, type)) return true;
            }
            return false;
        }

        private static bool Is(Type required, Type type)
        {
            return required != null && required.IsAssignableFrom(type);
        }

        /// <summary>
        /// Samples every seventh pixel, counted as filled when alpha is over 40; passes when filled
        /// samples exceed minCover of all samples and their mean r + g + b exceeds 60. Example:
        /// 65536 pixels give 9363 samples, so at 0.08 at least 750 must be filled.
        /// </summary>
        private static bool LooksFine(Texture2D tex, float minCover)
        {
            Color32[] px = tex.GetPixels32();
            int filled = 0;
            long colour = 0;
            for (int i = 0; i < px.Length; i += 7)
            {
                Color32 p = px[i];
                if (p.a > 40)
                {
                    filled++;
                    colour += p.r + p.g + p.b;
                }
            }
            int sampled = px.Length / 7 + 1;
            return filled > sampled * minCover && colour / Math.Max(1, filled) > 60;
        }

        /// <summary>
        /// Highest unnamed layer from 31 down to 8, or 31 if all are named; found once, then cached
        /// in _layer.
        /// </summary>
        private static int Layer
        {
            get
            {
                if (_layer < 0)
                {
                    _layer = 31;
                    for (int i = 31; i >= 8; i--)
                        if (string.IsNullOrEmpty(LayerMask.LayerToName(i)))
                        {
                            _layer = i;
                            break;
                        }
                }
                return _layer;
            }
        }

        private static bool CanDraw
        {
            get
            {
                return SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null;
            }
        }

        private static string ModName
        {
            get { return typeof(Icon).Assembly.GetName().Name; }
        }

        private static bool LoadImage(Texture2D tex, byte[] data)
        {
            return LoadImageMethod != null && (bool)LoadImageMethod.Invoke(null, new object[] { tex, data });
        }

        /// <summary>
        /// Needs the full manifest resource name; gives null for an empty name, a missing resource
        /// or data that can't be decoded. LoadImage resizes the 2×2 texture to the image.
        /// </summary>
        internal static Texture2D LoadEmbedded(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            using (Stream stream = typeof(Icon).Assembly.GetManifestResourceStream(name))
            {
                if (stream == null) return null;
                byte[] data = new byte[stream.Length];
                stream.Read(data, 0, data.Length);
                Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                return LoadImage(tex, data) ? tex : null;
            }
        }

        internal static Sprite LoadSprite(string name)
        {
            Texture2D tex = LoadEmbedded(name);
            return tex == null ? null : Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);
        }
    }
}
