/*
 * Turns furniture data into cached 2D sprites by building a temporary 3D model, photographing it
 * with a hidden orthographic camera and trimming the result. The model comes from the first source
 * that works: a node cloned from a preloaded glTF scene, a Resources prefab, a procedural mesh, or
 * a sized cube. The model, camera and light share one isolation layer, so the render sees only
 * those objects. Sprites are cached by id, rotation and colour, and that cache is cleared before
 * each Play session. For glTF sources, PreloadGltfScene or PreloadAllGltfScenes must finish before
 * rendering, or CreateTempModel skips to the other sources.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using GLTFast;
using System.IO;

namespace NorsaVia.Furniture
{
    /// <summary>
    /// Renders 3D furniture models to 2D sprites with correct perspective.
    /// Creates an isolated camera scene to avoid render pipeline conflicts,
    /// then exports the render as a transparent sprite.
    /// </summary>
    public static class Furniture3DRenderer
    {
        /// <summary>
        /// Pixel size of one grid tile; RenderInternal multiplies it by the item's larger grid
        /// dimension.
        /// </summary>
        private static readonly int RenderSize = 512;
        /// <summary>
        /// Keyed "id_rotation" or "id_rotation_colour". Null renders are stored too, so a failed
        /// item is not re-rendered on later calls.
        /// </summary>
        private static readonly Dictionary<string, Sprite> spriteCache = new Dictionary<string, Sprite>();

        /// <summary>
        /// Index into the URP asset's renderer list, passed to SetRenderer for the render camera.
        /// </summary>
        private static readonly int ForwardRendererIndex = 1;
        /// <summary>
        /// The model and the light are moved to this layer, and the camera and light culling masks
        /// hold only this bit, so room objects stay out of the render and unlit.
        /// </summary>
        private static readonly int IsolationLayer = 31;

        // Clears the in-memory sprite renders at the start of each Play session.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void ClearCacheOnPlay()
        {
            // Static fields can outlive a Play session when domain reload is off, so sprites from
            // an earlier session are dropped here. gltfSceneCache is not reset.
            spriteCache.Clear();
        }

        /// <summary>
        /// Asynchronously loads a glTF scene from StreamingAssets and caches it for later extraction.
        /// Skipped when the model is available from Resources.
        /// </summary>
        public static async System.Threading.Tasks.Task PreloadGltfScene(string modelPath)
        {
            // The entry is written only after instantiation completes, so a present key always
            // means a fully built root.
            if (gltfSceneCache.ContainsKey(modelPath))
            {
                return; // Already loaded
            }

            string filePath = Path.Combine(Application.streamingAssetsPath, modelPath + ".gltf");
            // A Resources prefab takes priority, so no glTF is loaded for it, even when a file
            // exists.
            if (Resources.Load<GameObject>(modelPath) != null)
            {
                return;
            }

            if (!File.Exists(filePath))
            {
                Debug.LogWarning("[Furniture3DRenderer] No glTF at " + filePath + "; item meshes load from Resources instead.");
                return;
            }

            var gltf = new GltfImport();
            var success = await gltf.Load(new System.Uri(filePath));

            if (!success)
            {
                Debug.LogError("[Furniture3DRenderer] Failed to load glTF: " + filePath);
                return;
            }

            // The root stays inactive so the imported scene is never drawn. Clones taken from it
            // are reactivated in CreateTempModel.
            GameObject root = new GameObject("GltfCache_" + modelPath);
            root.SetActive(false); // Keep hidden; we'll clone components later
            // DontDestroyOnLoad is only valid while playing. In edit mode the root stays in the
            // open scene.
            if (Application.isPlaying)
                Object.DontDestroyOnLoad(root);

            await gltf.InstantiateMainSceneAsync(root.transform);
            gltfSceneCache[modelPath] = root;
        }

        /// <summary>
        /// Preloads every glTF scene used by any 3D-model furniture piece into the cache.
        /// </summary>
        public static async System.Threading.Tasks.Task PreloadAllGltfScenes()
        {
            // Deduplicates by modelPath, so a file shared by several catalogue entries is loaded
            // once. Only entries with a child node are preloaded, because CreateTempModel reads
            // the glTF cache only for those.
            var loaded = new HashSet<string>();
            foreach (var entry in FurnitureCatalog.All.Values)
            {
                if (entry.Is3D && !string.IsNullOrEmpty(entry.modelChildNode)
                    && loaded.Add(entry.modelPath))
                {
                    // Loads run one after another; each await completes before the next file
                    // starts.
                    await PreloadGltfScene(entry.modelPath);
                }
            }
        }

        public static Sprite RenderToSprite(FurnitureData data, int rotation = 0, string colour = null)
        {
            // Only colours the item offers are applied; anything else renders uncoloured.
            colour = FurnitureColours.Offers(data, colour) ? FurnitureColours.Normalize(colour) : null;

            // The colour is already normalized, so different spellings of one offered colour share
            // an entry. For example, id "sofa" at rotation 1 with no colour gives "sofa_1".
            string key = colour == null ? data.id + "_" + rotation : data.id + "_" + rotation + "_" + colour;
            if (spriteCache.TryGetValue(key, out Sprite cached))
            {
                return cached;
            }

            Sprite rendered = RenderInternal(data, rotation, colour);
            // The result is stored even when RenderInternal returned null.
            spriteCache[key] = rendered;
            return rendered;
        }

        public static void PreRenderAll(FurnitureData data)
        {
            // Pre-render all four rotations (0,1,2,3 = 0,90,180,270 deg).
            for (int r = 0; r < 4; r++)
            {
                // Only the uncoloured variant of each rotation is warmed. Coloured variants render
                // on first request.
                RenderToSprite(data, r);
            }
        }

        /// <summary>
        /// Builds the model, places and scales it, frames it with a camera from fixed angles,
        /// renders into a temporary texture, then trims the result to a sprite whose pivot sits on
        /// the model's bottom. Every temporary scene object is destroyed before returning.
        /// </summary>
        private static Sprite RenderInternal(FurnitureData data, int rotation, string colour = null)
        {
            // 1) Create the temporary furniture model
            GameObject tempModel = CreateTempModel(data);
            if (tempModel == null)
            {
                return null;
            }

            // 2) Apply the chosen colour, if any
            if (colour != null)
            {
                FurnitureColours.Apply(tempModel, data, colour);
            }

            // Tint lamp shades of light sources with their day tint
            if (data.lightSource != null && data.lightSource.dayTint != Color.white)
            {
                // Reading rend.material gives this renderer its own material instance, so the
                // shared asset is not tinted. Only the outer shade is multiplied by dayTint;
                // materials whose names also contain "Inner" are skipped.
                foreach (var rend in tempModel.GetComponentsInChildren<Renderer>())
                    if (rend.sharedMaterial != null
                        && rend.sharedMaterial.name.Contains("LampShade") && !rend.sharedMaterial.name.Contains("Inner"))
                    {
                        Material m = rend.material;
                        m.SetColor("_BaseColor", m.GetColor("_BaseColor") * data.lightSource.dayTint);
                    }
            }

            // 3) Place it away from the scene
            Vector3 placeholderDistance = new Vector3(0f, -500f, 0f);
            // Moves the model far below the room so its bounds never overlap room content.
            tempModel.transform.position = placeholderDistance;
            // Quarter turns are added to the per-model offset. For example, an offset of 0 with
            // rotation 3 gives a 270 degree yaw.
            tempModel.transform.rotation = Quaternion.Euler(0f, data.modelRotationOffset + rotation * 90f, 0f);
            tempModel.transform.localScale = Vector3.one * data.modelScale;
            // The stretch is applied on top of the uniform scale. For example, a scale of 2 with
            // stretch (1, 0.5, 1) gives (2, 1, 2).
            if (data.modelStretch != Vector3.one)
                tempModel.transform.localScale = Vector3.Scale(tempModel.transform.localScale, data.modelStretch);

            // Apply isolation layer recursively
            SetLayerRecursive(tempModel, IsolationLayer);

            // 3) Compute the model's bounding box
            Bounds bounds = CalculateBounds(tempModel);
            // A near-zero size means no enabled renderer contributed, so there is nothing to
            // frame.
            if (bounds.size.magnitude < 0.001f)
            {
                Object.Destroy(tempModel);
                return null;
            }

            // 4) Create the render texture
            int tileSpan = Mathf.Max(data.gridSize.x, data.gridSize.y);
            // For example, a 2x3 item uses a span of 3, which gives a 1536 by 1536 render.
            int size = RenderSize * tileSpan;
            RenderTexture rt = RenderTexture.GetTemporary(size, size, 24, RenderTextureFormat.ARGB32);

            // 5) Create an isolated camera to render the furniture
            GameObject camObj = new GameObject("Furniture3DCamera");
            Camera cam = camObj.AddComponent<Camera>();
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(0f, 0f, 0f, 0f);
            cam.orthographic = true;
            cam.targetTexture = rt;
            // Disabled so the camera renders only through the explicit call below, not every
            // frame.
            cam.enabled = false; // Disable automatic rendering
            cam.cullingMask = 1 << IsolationLayer;

            // Attach Universal Additional Camera Data so the camera works with URP
            var uacData = camObj.AddComponent<UniversalAdditionalCameraData>();
            uacData.SetRenderer(ForwardRendererIndex);

            // Camera framing derived from the model's bounds.
            float maxExtent = Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z));
            if (maxExtent < 0.01f) maxExtent = 1f;
            // Half-height of the view, so the frame spans 1.3 times the largest model dimension.
            // For example, a maxExtent of 2 gives an orthographic size of 1.3, a view 2.6 units
            // high and a far plane of 20.
            cam.orthographicSize = maxExtent * 0.65f;
            cam.nearClipPlane = 0.01f;
            cam.farClipPlane = maxExtent * 10f;

            // Aim the camera at the centre of the model's bounds.
            Vector3 centre = bounds.center;
            Quaternion camRotation = Quaternion.Euler(30f, 135f, 0f);
            // The camera sits 3 times maxExtent back along its own forward axis from the bounds
            // centre, looking down 30 degrees from a 135 degree yaw. The far plane at 10 times
            // maxExtent covers the whole model.
            Vector3 camOffset = camRotation * Vector3.forward * (maxExtent * 3f);
            camObj.transform.position = centre - camOffset;
            camObj.transform.rotation = camRotation;

            // 6) Create a directional light for the isolated scene
            GameObject lightObj = new GameObject("Furniture3DLight");
            // Putting the light on the isolation layer and masking it keeps it from lighting the
            // room.
            lightObj.layer = IsolationLayer;
            Light sceneLight = lightObj.AddComponent<Light>();
            // Pure Directional
            sceneLight.type = LightType.Directional;
            sceneLight.color = new Color(1f, 0.95f, 0.9f);
            sceneLight.intensity = 1.2f;
            sceneLight.cullingMask = 1 << IsolationLayer;
            lightObj.transform.rotation = Quaternion.Euler(50f, 60f, 0f);

            // The model's visual bottom relative to its bounds centre, projected into
            // render pixels so the sprite pivot can sit on it.
            Vector3 bottomAnchor = new Vector3(0f, -bounds.extents.y, 0f);
            // Rotates the bottom point into camera space, divides its height by the orthographic
            // size to get a value from -1 to 1, then maps that to pixels from the bottom. For
            // example, with extents.y 0.5, the 30 degree pitch gives -0.433; an orthographic size
            // of 0.65 gives -0.666, and +1 times 256 gives about 85 px.
            float anchorPixelY = ((Quaternion.Inverse(camRotation) * bottomAnchor).y / cam.orthographicSize + 1f) * (size * 0.5f);

            // 8) Render the image
            NorsaVia.Room.RoomLighting.RenderIcon(cam);

            // 9) Extract the RenderTexture into a Texture2D
            RenderTexture.active = rt;
            Texture2D capture = new Texture2D(size, size, TextureFormat.ARGB32, false);
            capture.ReadPixels(new Rect(0, 0, size, size), 0, 0);
            capture.Apply();
            RenderTexture.active = null;
            RenderTexture.ReleaseTemporary(rt);

            // 10) Clean up scene instances
            Object.DestroyImmediate(lightObj);
            Object.DestroyImmediate(camObj);
            Object.DestroyImmediate(tempModel);

            // 11) Trim to the opaque bounds, then convert the anchor point the same way.
            int minX, minY;
            Texture2D result = TrimTransparent(capture, out minX, out minY);
            Object.Destroy(capture);

            // TrimTransparent returns a 1x1 texture when nothing opaque was rendered.
            if (result.width <= 1 && result.height <= 1)
            {
                Debug.LogWarning($"[Furniture3DRenderer] Render produced empty result for {data.id} rot={rotation}");
                return null;
            }

            // Sprite coords put y=0 at the trimmed TEXTURE's BOTTOM, so the pivot is
            // measured from there and the trim's origin in the source render is removed.
            float pivotVy = Mathf.Clamp01((anchorPixelY - minY) / result.height);

            // 12) Create the sprite with a fixed PPU.
            float ppu = 590f;
            result.filterMode = FilterMode.Bilinear; // subtle smoothing on rotated sprites
            Sprite sprite = Sprite.Create(
                result,
                new Rect(0, 0, result.width, result.height),
                new Vector2(0.5f, pivotVy),
                ppu
            );
            return sprite;
        }

        /// <summary>
        /// Tries the cached glTF node, then a Resources prefab (whole or limited to one node), then
        /// a procedural mesh, then a cube. Each failed branch logs and falls through to the next.
        /// The caller owns the returned object and destroys it.
        /// </summary>
        private static GameObject CreateTempModel(FurnitureData data)
        {
            // 1) Try cached GLTF scene using childNode
            if (!string.IsNullOrEmpty(data.modelChildNode) && gltfSceneCache.TryGetValue(data.modelPath, out GameObject cachedRoot))
            {
                Transform childTrans = FindChildRecursive(cachedRoot.transform, data.modelChildNode);
                if (childTrans != null)
                {
                    // The wrapper is an active parent. The clone's local transform is reset, so
                    // the node's placement inside the glTF scene is dropped and RenderInternal's
                    // transform applies to the wrapper.
                    GameObject folder = new GameObject("GltfItem_" + data.id);
                    GameObject clone = Object.Instantiate(childTrans.gameObject, folder.transform);
                    clone.SetActive(true);
                    clone.transform.localPosition = Vector3.zero;
                    clone.transform.localRotation = Quaternion.identity;
                    clone.transform.localScale = Vector3.one;
                    return folder;
                }
                else
                {
                    Debug.LogWarning($"[Furniture3DRenderer] Child node '{data.modelChildNode}' not found in cached glTF '{data.modelPath}'");
                    // Logs the cached tree so the correct node name can be found; loading then
                    // continues with Resources.
                    DumpHierarchy(cachedRoot.transform, 0);
                }
            }

            // 2) Try to load an FBX model from Resources.
            GameObject prefab = Resources.Load<GameObject>(data.modelPath);
            if (prefab != null)
            {
                GameObject model = Object.Instantiate(prefab);

                // A scaled prefab root is wrapped in a neutral holder so the
                // renderer's own scaling applies on top of the prefab's.
                if (string.IsNullOrEmpty(data.modelChildNode)
                    && (model.transform.localScale - Vector3.one).sqrMagnitude > 0.000001f)
                {
                    GameObject neutralHost = new GameObject(model.name + "_Holder");
                    model.transform.SetParent(neutralHost.transform, false);
                    return neutralHost;
                }

                if (!string.IsNullOrEmpty(data.modelChildNode))
                {
                    Transform child = FindChildRecursive(model.transform, data.modelChildNode);
                    // A node with the same name plus ".001" is shown together with the named node.
                    Transform partnerChild = FindChildRecursive(model.transform, data.modelChildNode + ".001");

                    if (child != null || partnerChild != null)
                    {
                        // hide ALL renderers
                        foreach (var rend in model.GetComponentsInChildren<Renderer>(true))
                            rend.enabled = false;

                        if (child != null)
                        {
                            foreach (var rend in child.GetComponentsInChildren<Renderer>(true))
                                rend.enabled = true;
                        }

                        if (partnerChild != null)
                        {
                            foreach (var rend in partnerChild.GetComponentsInChildren<Renderer>(true))
                                rend.enabled = true;
                        }

                        Transform referenceChild = child ?? partnerChild;
                        // Shifts each direct child of the root by the node's horizontal offset,
                        // keeping height. For example, a node at (3, 0.2, -1) moves every child by
                        // (-3, 0, +1), centring the node under the pivot.
                        Vector3 toRecenter = referenceChild.localPosition;
                        foreach (Transform kid in model.transform)
                            kid.localPosition -= new Vector3(toRecenter.x, 0f, toRecenter.z);

                        bool hasRenderers = model.GetComponentsInChildren<Renderer>().Length > 0;
                        if (!hasRenderers)
                        {
                            Object.Destroy(model);
                            Debug.LogWarning($"[Furniture3DRenderer] No renderers in FBX child '{data.modelChildNode}' for {data.id}");
                        }
                        else
                        {
                            return model;
                        }
                    }
                    else
                    {
                        Debug.LogWarning($"[Furniture3DRenderer] Child '{data.modelChildNode}' not found in FBX '{data.modelPath}'");
                        DumpHierarchy(model.transform, 0);
                    }
                    // Reached when the node is missing or has no renderers; the code then falls
                    // through to the procedural mesh.
                    Object.Destroy(model);
                }
                else
                {
                    return model;
                }
            }

            // 3) FALLBACK A: Procedural mesh
            Mesh procMesh = FurnitureMeshGenerator.Get(data.id);
            if (procMesh != null)
            {
                GameObject proceduralModel = new GameObject("TempProceduralModel");
                proceduralModel.AddComponent<MeshFilter>().mesh = procMesh;
                MeshRenderer pr = proceduralModel.AddComponent<MeshRenderer>();
                // Lit is preferred and Unlit is the fallback. If neither shader is found, the
                // renderer keeps no assigned material.
                var urpLitModel = Shader.Find("Universal Render Pipeline/Lit");
                if (urpLitModel == null) urpLitModel = Shader.Find("Universal Render Pipeline/Unlit");
                if (urpLitModel != null)
                {
                    pr.material = new Material(urpLitModel);
                    pr.material.color = data.placeholderColor;
                }
                return proceduralModel;
            }

            // 4) FALLBACK B: Colored cube placeholder
            GameObject placeholder = GameObject.CreatePrimitive(PrimitiveType.Cube);
            Collider col = placeholder.GetComponent<Collider>();
            if (col != null) Object.Destroy(col);

            // Uses 0.4 units per tile and per sprite-height unit, with height at least 0.1. For
            // example, a 2x1 grid with spriteHeight 3 gives (0.8, 1.2, 0.4).
            placeholder.transform.localScale = new Vector3(
                data.gridSize.x * 0.4f,
                Mathf.Max(0.1f, data.spriteHeight * 0.4f),
                data.gridSize.y * 0.4f
            );

            MeshRenderer renderer = placeholder.GetComponent<MeshRenderer>();
            if (renderer != null)
            {
                var urpLit = Shader.Find("Universal Render Pipeline/Lit");
                if (urpLit == null) urpLit = Shader.Find("Universal Render Pipeline/Unlit");
                if (urpLit != null)
                {
                    renderer.material = new Material(urpLit);
                    renderer.material.color = data.placeholderColor;
                }
            }

            return placeholder;
        }

        /// <summary>
        /// Logs one line per transform, indented two spaces per depth level, and tags objects with
        /// a MeshFilter or MeshRenderer.
        /// </summary>
        private static void DumpHierarchy(Transform t, int depth)
        {
            string indent = new string(' ', depth * 2);
            bool isMesh = t.GetComponent<MeshFilter>() != null || t.GetComponent<MeshRenderer>() != null;
            Debug.Log($"[Hierarchy] {indent}{t.name}{(isMesh ? " [MESH]" : "")}");
            foreach (Transform kid in t) DumpHierarchy(kid, depth + 1);
        }

        /// <summary>
        /// Depth-first, parent before children. Returns the first exact name match or null. The
        /// starting transform itself is never compared.
        /// </summary>
        private static Transform FindChildRecursive(Transform parent, string name)
        {
            foreach (Transform child in parent)
            {
                if (child.name == name) return child;
                Transform found = FindChildRecursive(child, name);
                if (found != null) return found;
            }
            return null;
        }

        private static void SetLayerRecursive(GameObject go, int layer)
        {
            go.layer = layer;
            foreach (Transform child in go.transform)
            {
                SetLayerRecursive(child.gameObject, layer);
            }
        }

        /// <summary>
        /// Seeds the result from the first enabled renderer, since encapsulating into the initial
        /// zero bounds would pull in the world origin. With no enabled renderer, the zero-size
        /// bounds is returned.
        /// </summary>
        private static Bounds CalculateBounds(GameObject root)
        {
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>();
            Bounds bounds = new Bounds(Vector3.zero, Vector3.zero);
            bool first = true;

            foreach (Renderer r in renderers)
            {
                if (!r.enabled) continue;
                if (first)
                {
                    bounds = r.bounds;
                    first = false;
                }
                else
                {
                    bounds.Encapsulate(r.bounds);
                }
            }

            return bounds;
        }

        /// <summary>
        /// Trims transparent border from a texture and returns the cropped instance
        /// plus its original coordinates (so the caller can adjust pivots).
        /// </summary>
        private static Texture2D TrimTransparent(Texture2D src, out int outMinX, out int outMinY)
        {
            // GetPixels is row-major from the bottom row, so minY counts from the texture's
            // bottom, the same origin the sprite pivot uses.
            Color[] pixels = src.GetPixels();
            int w = src.width;
            int h = src.height;

            int minX = w, maxX = 0, minY = h, maxY = 0;

            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    if (pixels[y * w + x].a > 0.01f)
                    {
                        if (x < minX) minX = x;
                        if (x > maxX) maxX = x;
                        if (y < minY) minY = y;
                        if (y > maxY) maxY = y;
                    }
                }

            // No pixel passed the 0.01 alpha test, so minX stayed at the width and maxX stayed at
            // 0.
            if (minX > maxX || minY > maxY)
            {
                outMinX = 0;
                outMinY = 0;
                Texture2D empty = new Texture2D(1, 1);
                empty.SetPixel(0, 0, Color.clear);
                empty.Apply();
                return empty;
            }

            // Two pixels of padding on every side, clamped to the texture. For example, opaque
            // columns 100 to 300 become 98 to 302, a width of 205.
            int padX = 2;
            minX = Mathf.Max(0, minX - padX);
            minY = Mathf.Max(0, minY - padX);
            maxX = Mathf.Min(w - 1, maxX + padX);
            maxY = Mathf.Min(h - 1, maxY + padX);

            outMinX = minX;
            outMinY = minY;

            int cw = maxX - minX + 1;
            int ch = maxY - minY + 1;

            Texture2D result = new Texture2D(cw, ch, TextureFormat.ARGB32, false);
            Color[] cropped = new Color[cw * ch];
            for (int y = 0; y < ch; y++)
                for (int x = 0; x < cw; x++)
                    cropped[y * cw + x] = pixels[(minY + y) * w + (minX + x)];

            result.SetPixels(cropped);
            result.Apply();
            return result;
        }

        // Cache for Play-time GLTF extraction
        private static readonly Dictionary<string, GameObject> gltfSceneCache = new Dictionary<string, GameObject>();
    }
}
