using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;
using UnityEngine.Rendering.Universal;         // For URP camera renderer selection
using NorsaVia.Room;

namespace NorsaVia.Character
{
    /// <summary>
    /// Renders isolated 3D characters to sprites for 2D room integration.
    /// Uses RenderTexture capture with URP forward renderer at high resolution.
    /// Includes alpha trimming and a vertical offset so characters stand on the floor.
    /// </summary>
    public static class Character3DRenderer
    {
        private static readonly int RenderSize = 256;
        private static readonly int ForwardRendererIndex = 1; // ForwardRenderer.asset is index 1

        // Layer 31 for isolated character rendering (unused layer)
        private static readonly int IsolationLayer = 31;

        private static readonly Dictionary<string, Sprite[]> animationCache = new();
        private static readonly Dictionary<string, AnimationClip> clipCache = new();
        /// <summary>
        /// FilterCharacterMeshes and GetOrCreateMaterial read this field. Both entry points set it
        /// before calling them.
        /// </summary>
        private static CharacterCustomization currentCustomization;
        private static UnityEngine.RuntimeAnimatorController cachedController;
        private static Texture2D cachedEyesTexture;  // Processed version with alpha
        private static Dictionary<int, Material> skintoneMaterials = new();
        private static Dictionary<string, Material> materialCache = new();

        /// <summary>
        /// Auto-clear cache when entering Play Mode to ensure fresh renders.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void ClearCacheOnPlay()
        {
            // Statics can outlive a Play Mode entry when domain reload is off, so they are reset
            // before any scene loads.
            ClearCache();
        }

        /// <summary>
        /// Clear all caches to force re-render (call when editing characters).
        /// </summary>
        public static void ClearCache()
        {
            animationCache.Clear();
            clipCache.Clear();
            skintoneMaterials.Clear();
            materialCache.Clear();
            currentCustomization = null;
            if (cachedEyesTexture != null)
            {
                // Destroy is deferred to the end of the frame, so the texture object lingers
                // briefly after the reference is cleared.
                UnityEngine.Object.Destroy(cachedEyesTexture);
                cachedEyesTexture = null;
            }
            Debug.Log("[Character3DRenderer] Cache cleared");
        }

        /// <summary>
        /// Render a full animation as an array of sprites.
        /// </summary>
        public static Sprite[] RenderAnimation(CharacterData data, string animationName, int direction = 0, int frameCount = 8)
        {
            // Example key: id "chef", animation "Walk", direction 2 gives "chef_Walk_2".
            // frameCount is not part of the key, so a later call with a different count returns
            // the array from the first call.
            string cacheKey = $"{data.id}_{animationName}_{direction}";
            if (animationCache.TryGetValue(cacheKey, out Sprite[] cached))
                return cached;

            // A null result from a failed prefab load is cached too, and is returned until
            // ClearCache runs.
            Sprite[] sprites = RenderAnimationInternal(data, animationName, direction, frameCount);
            animationCache[cacheKey] = sprites;
            return sprites;
        }

        /// <summary>
        /// Render a single frame at a specific normalized time.
        /// </summary>
        public static Sprite RenderSingleFrame(CharacterData data, string animationName, int direction = 0, float normalizedTime = 0f)
        {
            GameObject prefab = Resources.Load<GameObject>(data.modelPath);
            if (prefab == null)
            {
                Debug.LogError($"[Character3DRenderer] Failed to load prefab: {data.modelPath}");
                return null;
            }

            // Single frames are not cached; every call loads and instantiates the prefab again.
            GameObject model = UnityEngine.Object.Instantiate(prefab);
            // Ensure customization defaults to something valid (Pants) if None.
            currentCustomization = data.customization ?? CharacterCustomization.Default();

            // Filter Mesh Visibility
            FilterCharacterMeshes(model);
            
            ApplyMaterials(model, data);

            Sprite sprite = RenderFrame(model, data, direction, animationName, normalizedTime);

            UnityEngine.Object.DestroyImmediate(model);
            return sprite;
        }

        #region Internal Rendering

        private static Sprite[] RenderAnimationInternal(CharacterData data, string animationName, int direction, int frameCount)
        {
            GameObject prefab = Resources.Load<GameObject>(data.modelPath);
            if (prefab == null)
            {
                Debug.LogError($"[Character3DRenderer] Failed to load prefab: {data.modelPath}");
                return null;
            }

            GameObject model = UnityEngine.Object.Instantiate(prefab);
            
            // Copy customization from data to static field for renderer use
            currentCustomization = data.customization ?? CharacterCustomization.Default();
            
            // Debug: Log mesh structure (only first time)
            if (!animationCache.ContainsKey("_structure_logged"))
            {
                LogMeshStructure(model);
                // A sentinel entry with a null value means the structure is logged once per cache
                // lifetime. ClearCache removes it, so the next render logs again.
                animationCache["_structure_logged"] = null;
            }
            
            // Filter meshes based on customization
            FilterCharacterMeshes(model);
            
            // Verify Animator configuration
            Animator animator = model.GetComponentInChildren<Animator>();
            if (animator != null)
            {
                Debug.Log($"[Character3DRenderer] Model Animator - Avatar: {(animator.avatar != null ? animator.avatar.name : "null")}, IsHuman: {animator.isHuman}, HasRootMotion: {animator.hasRootMotion}");
                
                // Log the Hips bone transform (the root of humanoid animation)
                if (animator.isHuman)
                {
                    var hipsBone = animator.GetBoneTransform(HumanBodyBones.Hips);
                    Debug.Log($"[Character3DRenderer] Hips bone: {(hipsBone != null ? hipsBone.name : "NOT FOUND")}");
                }
            }
            else
            {
                Debug.LogWarning($"[Character3DRenderer] Model has no Animator! Creating one...");
                // Add an Animator if missing
                animator = model.AddComponent<Animator>();
                // Try to assign a default avatar
                var avatars = Resources.LoadAll<UnityEngine.Avatar>(data.modelPath);
                if (avatars.Length > 0)
                {
                    animator.avatar = avatars[0];
                    Debug.Log($"[Character3DRenderer] Assigned Avatar: {animator.avatar.name}");
                }
            }
            
            ApplyMaterials(model, data);
            
            Sprite[] frames = new Sprite[frameCount];
            Debug.Log($"[Character3DRenderer] === Rendering {animationName} dir={direction} frames={frameCount} ===");

            for (int i = 0; i < frameCount; i++)
            {
                // Example with 8 frames: the times are 0, 0.125, …, 0.875. Time 1.0 is never
                // reached, so a looping clip does not repeat its first pose at the end. A
                // frameCount of 0 yields an empty array.
                float normalizedTime = (float)i / frameCount;
                frames[i] = RenderFrame(model, data, direction, animationName, normalizedTime);
            }

            Debug.Log($"[Character3DRenderer] === Done rendering {animationName} ===");
            UnityEngine.Object.DestroyImmediate(model);
            return frames;
        }

        /// <summary>
        /// Render a single frame of the posed model into a trimmed, floor-anchored sprite.
        /// </summary>
        private static Sprite RenderFrame(GameObject model, CharacterData data, int direction, string animationName, float normalizedTime)
        {
            // Set up model far below the scene, facing direction
            model.transform.position = new Vector3(0f, -500f, 0f);
            // Each direction step turns the model 45°, so directions 0 to 7 cover the full circle.
            // Example: an offset of 180 with direction 2 gives 270°.
            model.transform.rotation = Quaternion.Euler(0, data.modelRotationOffset + direction * 45f, 0);
            model.transform.localScale = Vector3.one * data.modelScale;
            
            // Ensure renderers are on isolation layer (for lighting cull mask)
            SetLayerRecursive(model, IsolationLayer);
            
            // Sample animation
            PlayableGraph? graphToDestroy = SampleAnimation(model, animationName, normalizedTime, data.modelPath);
            
            // Calculate bounds for the model
            Bounds bounds = CalculateBounds(model);
            if (bounds.size.magnitude < 0.001f)
            {
                return null;
            }
            
            // === CAPTURE SETUP ===
            RenderTexture rt = RenderTexture.GetTemporary(RenderSize, RenderSize, 24, RenderTextureFormat.ARGB32);
            
            // Camera on the isolation layer
            GameObject camGo = new GameObject("Character3DCamera");
            Camera cam = camGo.AddComponent<Camera>();
            
            // URP settings
            cam.clearFlags = CameraClearFlags.SolidColor;
            // A fully transparent clear colour is needed because TrimTransparent and the sprite
            // rely on alpha to find the character.
            cam.backgroundColor = new Color(0, 0, 0, 0);
            cam.orthographic = true;
            cam.targetTexture = rt;
            // Disabled, the camera renders only when explicitly asked, not every frame on its own.
            cam.enabled = false;
            cam.cullingMask = 1 << IsolationLayer;  // Only see isolation layer
            
            // URP requires renderer index specification
            var additionalData = camGo.AddComponent<UniversalAdditionalCameraData>();
            // This index must match the renderer's position in the active URP asset's renderer
            // list.
            additionalData.SetRenderer(ForwardRendererIndex);
            
            // === CALCULATE CAMERA POSITION TO FIT ENTIRE CHARACTER ===
            float maxDim = Mathf.Max(bounds.size.x, bounds.size.y, bounds.size.z);
            // This fallback avoids a zero orthographic size and far plane for degenerate bounds.
            if (maxDim < 0.01f) maxDim = 1.0f;

            // orthographicSize is half the view height, so the frame is 1.3 × maxDim tall.
            // Example: maxDim 2 gives a size of 1.3 and a 2.6-unit view.
            cam.orthographicSize = maxDim * 0.65f;
            
            cam.nearClipPlane = 0.01f;
            cam.farClipPlane = maxDim * 10.0f;

            // Center the camera at the true geometric center of the bounds
            Vector3 center = bounds.center;

            // Isometric-style direction
            Quaternion rot = Quaternion.Euler(30f, 45f, 0f);
            
            // Position camera well behind and above the target to avoid clipping
            Vector3 viewDir = rot * Vector3.forward;
            // The camera sits 3 × maxDim back, well inside the 10 × maxDim far plane, so the whole
            // model stays between the clip planes.
            Vector3 camPos = center - viewDir * (maxDim * 3.0f);
            camGo.transform.position = camPos;
            camGo.transform.rotation = rot;
            
            // === LIGHTING SETUP ===
            // Simple directional light from top-left-front
            GameObject lightGo = new GameObject("Character3DLight");
            lightGo.layer = IsolationLayer;  // Must be on the isolation layer to illuminate the character
            Light light = lightGo.AddComponent<Light>();
            light.type = LightType.Directional;
            light.color = new Color(1f, 0.95f, 0.9f);
            light.intensity = 1.2f;
            light.cullingMask = 1 << IsolationLayer;  // Only light isolation layer
            lightGo.transform.rotation = Quaternion.Euler(50f, -30f, 0f);
            
            // Pixel row (in the raw render) where the bottom of the bounds projects,
            // so the character's feet can be placed on the floor.
            Vector3 bottomLocal = new Vector3(0, -bounds.extents.y, 0);
            Vector3 bottomOnCamera = Quaternion.Inverse(rot) * bottomLocal;
            // Worked example: with extents.y = 1 and orthographicSize = 1.3, the 30° pitch gives
            // bottomOnCamera.y ≈ -0.866, so the row is (-0.866 / 1.3 + 1) * 128 ≈ 42.7, counted up
            // from the bottom edge. This only holds because the camera is centred on
            // bounds.center, which projects to row 128.
            float targetPivotPixel = ((bottomOnCamera.y / cam.orthographicSize) + 1f) * (RenderSize * 0.5f);
            
            // === RENDER ===
            RoomLighting.RenderIcon(cam);
            
            // Read pixels
            RenderTexture.active = rt;
            // ReadPixels copies from RenderTexture.active, so rt must stay active and unreleased
            // until this copy is done.
            Texture2D raw = new Texture2D(RenderSize, RenderSize, TextureFormat.ARGB32, false);
            raw.ReadPixels(new Rect(0, 0, RenderSize, RenderSize), 0, 0);
            raw.Apply();
            RenderTexture.active = null;
            RenderTexture.ReleaseTemporary(rt);
            
            // Cleanup
            UnityEngine.Object.DestroyImmediate(lightGo);
            // Camera and light are created per frame and removed here, so nothing from the capture
            // rig remains in the scene.
            UnityEngine.Object.DestroyImmediate(camGo);
            
            // Destroy animation graph now that rendering is done
            if (graphToDestroy.HasValue && graphToDestroy.Value.IsValid())
            {
                graphToDestroy.Value.Destroy();
            }
            
            // Trim transparent edges
            Texture2D trimmed = TrimTransparent(raw, out int minX, out int minY);
            UnityEngine.Object.Destroy(raw);
            
            // A 1×1 result is TrimTransparent's signal for an empty render.
            if (trimmed.width <= 1 && trimmed.height <= 1) return null;
            
            // === CALCULATE PIVOT Y ON TRIMMED TEXTURE ===
            // Pivot.y = fraction from bottom of trimmed texture where the floor pixel lies.
            float pivotY = Mathf.Clamp01((targetPivotPixel - minY) / trimmed.height);
            
            // Pixels per unit
            float PPU = 200f;
            
            trimmed.filterMode = FilterMode.Bilinear;
            
            // At 200 pixels per unit, a 180-pixel-tall sprite is 0.9 world units high.
            Sprite sprite = Sprite.Create(
                trimmed,
                new Rect(0, 0, trimmed.width, trimmed.height),
                new Vector2(0.5f, pivotY), // Horizontally centered, floor-aligned
                PPU
            );
            
            return sprite;
        }

        
        /// <summary>
        /// Sample an animation clip at a given normalized time using a PlayableGraph (for clips on
        /// models with an avatar) or AnimationClip.SampleAnimation (for legacy/generic clips).
        /// The pose is applied to the model; the return value is always null.
        /// </summary>
        private static PlayableGraph? SampleAnimation(GameObject model, string animationName, float normalizedTime, string modelPath)
        {
            AnimationClip clip = null;
            string modelClip = modelPath + "_" + animationName;
            
            if (!clipCache.TryGetValue(modelClip, out clip))
            {
                AnimationClip[] clips = Resources.LoadAll<AnimationClip>(modelPath);
                Debug.Log($"[Character3DRenderer] Found {clips.Length} clips in {modelPath}");
                
                // Cache ALL loaded clips for quick lookup
                foreach (var c in clips)
                {
                    string key = modelPath + "_" + c.name;
                    // When two clips share a name, the first one loaded keeps the key.
                    if (!clipCache.ContainsKey(key))
                        clipCache[key] = c;
                    
                    // An exact name always wins. Until an exact match is found, each later clip
                    // whose name contains, or is contained in, animationName replaces the earlier
                    // pick. For "Walk", the clips "Idle_Walk" and "Walk_Fast" give "Walk_Fast",
                    // while adding a clip named "Walk" gives "Walk".
                    if (c.name == animationName || ((clip == null || clip.name != animationName) && (c.name.Contains(animationName) || animationName.Contains(c.name))))
                    {
                        clip = c;
                        // The resolved clip is also cached under the requested name, so a fuzzy
                        // match is found again without another LoadAll.
                        clipCache[modelClip] = clip;
                        Debug.Log($"[Character3DRenderer] Found clip '{c.name}' (length: {c.length:F2}s, isHumanMotion: {c.isHumanMotion})");
                    }
                }
            }

            // Misses are not cached, so every frame of a missing animation runs LoadAll again. The
            // frame is still captured in whatever pose the model already has.
            if (clip == null)
            {
                Debug.LogWarning($"[Character3DRenderer] Animation '{animationName}' not found in {modelPath}");
                return null;
            }

            // Sample at the correct time
            float sampleTime = normalizedTime * clip.length;
            Debug.Log($"[Character3DRenderer] Sampling '{clip.name}' at normalized={normalizedTime:F3} -> {sampleTime:F3}s");
            
            Animator animator = model.GetComponentInChildren<Animator>();
            PlayableGraph? graphToDestroy = null;
            
            // A humanoid or avatar-driven model needs the Playable path. Without an avatar, the
            // clip curves are written straight to the hierarchy.
            if (animator != null && animator.avatar != null)
            {
                // Avatar path: use PlayableGraph + AnimationClipPlayable + Evaluate(0)
                graphToDestroy = SampleWithPlayableGraph(animator, clip, sampleTime);
            }
            else
            {
                // Legacy path: direct clip sampling (for world_cat)
                SampleWithLegacy(model, clip, sampleTime);
            }

            // Force SkinnedMeshRenderers to update offscreen and recalculate matrices
            var smrs = model.GetComponentsInChildren<SkinnedMeshRenderer>();
            foreach (var smr in smrs)
            {
                // This makes skinned bounds and matrices track the sampled pose even though the
                // model sits far below the scene. CalculateBounds reads those bounds next.
                smr.updateWhenOffscreen = true;
                smr.forceMatrixRecalculationPerRender = true;
                
                // Debug: Bake mesh and log sample vertices
                var bakedMesh = new Mesh();
                smr.BakeMesh(bakedMesh);
                if (bakedMesh.vertexCount > 0)
                {
                    var vertices = bakedMesh.vertices;
                    Debug.Log($"[Character3DRenderer] Baked mesh vertex[0]: {vertices[0]:F3}, vertex[100]: {(vertices.Length > 100 ? vertices[100].ToString("F3") : "N/A")}");
                }
                UnityEngine.Object.DestroyImmediate(bakedMesh);
            }

            // The pose has been applied; the graph is no longer needed
            if (graphToDestroy.HasValue && graphToDestroy.Value.IsValid())
            {
                // The graph is destroyed before the capture. This relies on the bone transforms
                // keeping the evaluated pose until RenderFrame renders them.
                graphToDestroy.Value.Destroy();
            }

            return null;
        }
        
        /// <summary>
        /// Sample a humanoid animation clip using PlayableGraph + AnimationClipPlayable + Evaluate(0).
        /// This properly drives humanoid retargeting in batch mode.
        /// </summary>
        private static PlayableGraph SampleWithPlayableGraph(Animator animator, AnimationClip clip, float sampleTime)
        {
            // Ensure Animator is enabled and properly configured for batch mode
            animator.enabled = true;
            // AlwaysAnimate keeps evaluation running even though no scene camera sees the model.
            animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            // With root motion off, the model stays at the position RenderFrame set, so bounds and
            // camera framing are not shifted by the clip.
            animator.applyRootMotion = false;
            
            // Load the Character_Movement controller once
            if (cachedController == null)
            {
                cachedController = Resources.Load<UnityEngine.RuntimeAnimatorController>("Characters/Controllers/Character_Movement");
                if (cachedController != null)
                {
                    Debug.Log("[Character3DRenderer] Loaded Character_Movement controller");
                }
            }
            
            // Create PlayableGraph with the target clip
            PlayableGraph graph = PlayableGraph.Create("CharacterSampler");
            // In Manual mode the graph advances only through Evaluate, never with the frame clock.
            graph.SetTimeUpdateMode(DirectorUpdateMode.Manual);
            
            var clipPlayable = AnimationClipPlayable.Create(graph, clip);
            var playableOutput = AnimationPlayableOutput.Create(graph, "Animation", animator);
            playableOutput.SetSourcePlayable(clipPlayable);
            
            // Disable IK and Foot IK to prevent interference with direct bone sampling
            clipPlayable.SetApplyFootIK(false);
            clipPlayable.SetApplyPlayableIK(false);
            
            // Set time and speed state
            // IMPORTANT: Set speed to 0.0 so Evaluate(0) does NOT advance the clip's time offset.
            clipPlayable.SetTime(sampleTime);
            clipPlayable.SetSpeed(0.0);
            
            graph.Play();
            
            // Multiple evaluates to ensure state machine and pose updates settle
            for (int i = 0; i < 3; i++)
            {
                // A zero delta re-applies the pose at the time already set, without moving it.
                graph.Evaluate(0);
            }
            
            // Log the bone positions to verify the pose was evaluated
            if (animator.isHuman)
            {
                var hips = animator.GetBoneTransform(HumanBodyBones.Hips);
                var lHand = animator.GetBoneTransform(HumanBodyBones.LeftHand);
                var lFoot = animator.GetBoneTransform(HumanBodyBones.LeftFoot);
                var rFoot = animator.GetBoneTransform(HumanBodyBones.RightFoot);
                Debug.Log($"[Character3DRenderer] Sample at {sampleTime:F3}s - " +
                    $"Hips.local: {(hips != null ? hips.localPosition.ToString("F3") : "null")}, " +
                    $"LHand.local: {(lHand != null ? lHand.localPosition.ToString("F3") : "null")}, " +
                    $"LFoot.local: {(lFoot != null ? lFoot.localPosition.ToString("F3") : "null")}");
                Debug.Log($"[Character3DRenderer] Sample at {sampleTime:F3}s WORLD - " +
                    $"Hips: {(hips != null ? hips.position.ToString("F3") : "null")}, " +
                    $"LFoot: {(lFoot != null ? lFoot.position.ToString("F3") : "null")}, " +
                    $"RFoot: {(rFoot != null ? rFoot.position.ToString("F3") : "null")}");
            }
            
            return graph;
        }
        
        /// <summary>
        /// Sample a generic (legacy) animation clip directly using AnimationClip.SampleAnimation.
        /// A temporary copy of the clip is marked legacy so the original asset stays unchanged.
        /// </summary>
        private static void SampleWithLegacy(GameObject model, AnimationClip clip, float sampleTime)
        {
            AnimationClip legacyClip = UnityEngine.Object.Instantiate(clip);
            // Mark as legacy so SampleAnimation works correctly
            legacyClip.legacy = true;
            legacyClip.SampleAnimation(model, sampleTime);
            // The copy exists only for this sample and is freed immediately.
            UnityEngine.Object.DestroyImmediate(legacyClip);
        }

        /// <summary>
        /// List the names of all animation clips available for a model.
        /// </summary>
        private static string[] GetAvailableClips(string modelPath)
        {
            AnimationClip[] clips = Resources.LoadAll<AnimationClip>(modelPath);
            string[] names = new string[clips.Length];
            for (int i = 0; i < clips.Length; i++)
            {
                names[i] = clips[i].name;
            }
            return names;
        }

        /// <summary>
        /// Set the layer of a GameObject and all its children.
        /// </summary>
        private static void SetLayerRecursive(GameObject go, int layer)
        {
            go.layer = layer;
            foreach (Transform child in go.transform)
                SetLayerRecursive(child.gameObject, layer);
        }
        
        /// <summary>
        /// Compute the world-space bounds of all renderers in a GameObject hierarchy.
        /// </summary>
        private static Bounds CalculateBounds(GameObject root)
        {
            var renderers = root.GetComponentsInChildren<Renderer>();
            if (renderers.Length == 0)
                return new Bounds(Vector3.zero, Vector3.zero);

            // The seed bounds are replaced by the first enabled renderer. They survive only when
            // every renderer is disabled, and their zero size then makes RenderFrame return null.
            Bounds bounds = new Bounds(root.transform.position, Vector3.zero);
            bool first = true;

            foreach (var r in renderers)
            {
                // Skipping disabled renderers keeps meshes hidden by FilterCharacterMeshes from
                // enlarging the framing.
                if (!r.enabled) continue;
                if (r is SkinnedMeshRenderer skinnedRenderer)
                {
                    // Bounds are taken from the current skinned pose rather than the stored mesh
                    // bounds, so the framing follows the sampled animation.
                    skinnedRenderer.updateWhenOffscreen = true;
                    if (first)
                    {
                        bounds = skinnedRenderer.bounds;
                        first = false;
                    }
                    else
                    {
                        bounds.Encapsulate(skinnedRenderer.bounds);
                    }
                }
                else
                {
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
            }

            return bounds;
        }

        /// <summary>
        /// Trim fully transparent pixels from all edges. Returns the trimmed texture.
        /// </summary>
        private static Texture2D TrimTransparent(Texture2D src, out int outMinX, out int outMinY)
        {
            Color[] pixels = src.GetPixels();
            int w = src.width;
            int h = src.height;

            // These start inverted so that any opaque pixel narrows them. If no pixel qualifies,
            // minX stays above maxX.
            int minX = w, maxX = 0, minY = h, maxY = 0;

            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    // GetPixels returns rows starting at the bottom-left, so y and minY count up
                    // from the bottom. This matches targetPivotPixel in RenderFrame, which is also
                    // measured from the bottom.
                    if (pixels[y * w + x].a > 0.01f)
                    {
                        if (x < minX) minX = x;
                        if (x > maxX) maxX = x;
                        if (y < minY) minY = y;
                        if (y > maxY) maxY = y;
                    }
                }
            }

            // Fallback if entirely transparent
            if (minX > maxX || minY > maxY)
            {
                outMinX = 0; outMinY = 0;
                Texture2D fallback = new Texture2D(1, 1);
                fallback.SetPixel(0, 0, Color.clear);
                fallback.Apply();
                return fallback;
            }

            // Minimal padding (2px) to keep character visually tight but prevent outline cut-off
            int padding = 2;
            // Example: opaque rows 10 to 200 become 8 to 202, clamped to the 0 to 255 texture
            // range.
            minX = Mathf.Max(0, minX - padding);
            minY = Mathf.Max(0, minY - padding);
            maxX = Mathf.Min(w - 1, maxX + padding);
            maxY = Mathf.Min(h - 1, maxY + padding);

            // Draw pixels ABOVE the ground line! Do NOT shift minY down to 0.
            // This prevents the pivot alignment from cutting off the top of the head or legs.

            outMinX = minX;
            outMinY = minY;

            // Bounds are inclusive, so rows 8 to 202 give a height of 195.
            int trimW = maxX - minX + 1;
            int trimH = maxY - minY + 1;

            Texture2D trimmed = new Texture2D(trimW, trimH, TextureFormat.ARGB32, false);
            Color[] trimmedPixels = new Color[trimW * trimH];

            for (int y = 0; y < trimH; y++)
            {
                for (int x = 0; x < trimW; x++)
                {
                    trimmedPixels[y * trimW + x] = pixels[(minY + y) * w + (minX + x)];
                }
            }

            trimmed.SetPixels(trimmedPixels);
            trimmed.Apply();
            return trimmed;
        }
        #endregion

        #region Mesh Management

        /// <summary>
        /// Debug helper - logs all meshes and their materials in a model.
        /// </summary>
        private static void LogMeshStructure(GameObject model)
        {
            Debug.Log($"[Character3DRenderer] === MESH STRUCTURE DEBUG ===");
            var renderers = model.GetComponentsInChildren<Renderer>(true);
            foreach (var r in renderers)
            {
                string matList = "";
                if (r.sharedMaterials != null)
                {
                    matList = $"{r.sharedMaterials.Length} mats: ";
                    foreach (var mat in r.sharedMaterials)
                    {
                        matList += (mat != null ? mat.name : "null") + ", ";
                    }
                }
                Debug.Log($"  {r.gameObject.name}: {matList}");
            }
            Debug.Log($"[Character3DRenderer] === END MESH STRUCTURE ===");
        }

        /// <summary>
        /// Filters character meshes based on customization.
        /// Character3D uses separate mesh objects that need enable/disable toggling.
        /// </summary>
        private static void FilterCharacterMeshes(GameObject model)
        {
            // Get equipment IDs from customization (now stored as strings)
            string topStyle = currentCustomization?.topStyle ?? "Tshirt";
            string bottomStyle = currentCustomization?.bottomStyle ?? "Pants_Long";
            string apronStyle = currentCustomization?.apronStyle ?? "Apron_Short";
            string hairStyle = currentCustomization?.hairStyle ?? "none";
            string accessory = currentCustomization?.accessory ?? "none";
            string heldItem = currentCustomization?.heldItem ?? "None";
            
            // Convert to full mesh names (stored without "Clothes_" prefix, need to add it)
            // Slot is "None" if equipment is null (like apron, legs when socks are worn)
            string topMeshName = (topStyle != "None") ? "Clothes_Top_" + topStyle : null;
            // Top, bottom and apron treat only "None" as empty, while hair accepts either case. An
            // empty top or bottom falls back to the 0Nude mesh below.
            string bottomMeshName = (bottomStyle != "None") ? "Clothes_Legs_" + bottomStyle : null;
            // Example: "Apron_Short" becomes "Clothes_Apron_Short", which the Clothes_Apron_
            // branch then matches.
            string apronMeshName = (apronStyle != "None") ? "Clothes_" + apronStyle : null;
            string hairMeshName = (hairStyle != "none" && hairStyle != "None") ? hairStyle : null;
            
            Debug.Log($"[Character3DRenderer] Filtering for: Top='{topMeshName}', Bottom='{bottomMeshName}', Apron='{apronMeshName}', Hair='{hairMeshName}', Item='{heldItem}'");
            
            var renderers = model.GetComponentsInChildren<Renderer>(true);
            int enabledCount = 0;
            
            foreach (var r in renderers)
            {
                string goName = r.gameObject.name;
                // Numbered duplicates share a base name. "Clothes_Top_001Tshirt.002" becomes
                // "Clothes_Top_001Tshirt", so all copies toggle together.
                string baseName = goName.Split('.')[0];
                
                // 1. Skip Leaf meshes (cause black artifacts)
                if (goName.EndsWith("_Leaf"))
                {
                    r.enabled = false;
                    continue;
                }
                
                // 2. Always show core meshes
                if (baseName == "Body_Head")
                {
                    r.enabled = true;
                    enabledCount++;
                    continue;
                }
                
                // Hide eye meshes to prevent raw color block from cutting through face
                if (baseName.Contains("Eye") && baseName != "Body_Head")
                {
                    r.enabled = false;
                    continue;
                }
                
                // 3. Static Item & Accessory Filtering
                // Item_* and Accessory_* prefixed meshes are static attachments (held by ear, on counter, etc.)
                // They do NOT follow the _N.00X pattern, so we need to filter them explicitly based 
                // on heldItem and accessory customization variables.
                if (baseName.StartsWith("Item_") || baseName == "Tray" || 
                    baseName.Contains("Cupcake") || baseName.Contains("Coffee") || baseName.Contains("Milkshake") || 
                    baseName.Contains("Cake") || baseName.Contains("IceCream") || baseName.Contains("Latte") || 
                    baseName.Contains("Cup") || baseName.Contains("Plate"))
                {
                    // Enable only if heldItem is set and the mesh name contains it
                    bool enableItem = heldItem != "None" && heldItem != "none" && baseName.Contains(heldItem);
                    // A substring match means every item mesh containing heldItem is shown. Both
                    // "None" and "none" turn items off.
                    r.enabled = enableItem;
                    if (enableItem) 
                    {
                        Debug.Log($"[Character3DRenderer] Enabled item: {goName}");
                        enabledCount++;
                    }
                    continue;
                }
                
                if (baseName.StartsWith("Accessory_") || baseName.StartsWith("Glasses_") || 
                    baseName.StartsWith("Headphones") || baseName.StartsWith("Earring") || baseName.StartsWith("Hat_"))
                {
                    bool enableAcc = accessory != "none" && accessory != "None" && baseName.Contains(accessory);
                    r.enabled = enableAcc;
                    if (enableAcc) 
                    {
                        Debug.Log($"[Character3DRenderer] Enabled accessory: {goName}");
                        enabledCount++;
                    }
                    continue;
                }
                
                // 4. Dynamic Equipment Filtering
                // Mesh names follow pattern: Clothes_{Slot}_{StyleID}.00X
                // where StyleID matches the full mesh name
                
                if (baseName.StartsWith("Clothes_Top_"))
                {
                    // Match full mesh name: "Clothes_Top_001Tshirt" matches topMeshName
                    bool enable = (topMeshName != null && baseName == topMeshName) || 
                                  (topMeshName == null && baseName == "Clothes_Top_0Nude");
                    r.enabled = enable;
                    if (enable) 
                    {
                        Debug.Log($"[Character3DRenderer] Enabled top: {goName}");
                        enabledCount++;
                    }
                }
                else if (baseName.StartsWith("Clothes_Legs_"))
                {
                    bool enable = (bottomMeshName != null && baseName == bottomMeshName) ||
                                  (bottomMeshName == null && baseName == "Clothes_Legs_0Nude");
                    r.enabled = enable;
                    if (enable) 
                    {
                        Debug.Log($"[Character3DRenderer] Enabled bottom: {goName}");
                        enabledCount++;
                    }
                }
                else if (baseName.StartsWith("Clothes_Apron_"))
                {
                    bool enable = apronMeshName != null && baseName == apronMeshName;
                    r.enabled = enable;
                    if (enable) 
                    {
                        Debug.Log($"[Character3DRenderer] Enabled apron: {goName}");
                        enabledCount++;
                    }
                }
                else if (baseName.StartsWith("Hair_"))
                {
                    // Hair mesh names have no suffix and must match hairStyle exactly
                    bool enable = hairMeshName != null && baseName == hairMeshName;
                    r.enabled = enable;
                    if (enable) 
                    {
                        Debug.Log($"[Character3DRenderer] Enabled hair: {goName}");
                        enabledCount++;
                    }
                }
                else if (baseName.StartsWith("Beard_"))
                {
                    r.enabled = false;  // Default to no beard
                }
                else
                {
                    // Unknown mesh - disable
                    r.enabled = false;
                }
            }
            
            Debug.Log($"[Character3DRenderer] Filtering complete: {enabledCount} meshes enabled");
        }

        /// <summary>
        /// Process the Eyes texture to make white areas transparent.
        /// </summary>
        private static Texture2D ProcessEyesTexture()
        {
            // The processed texture is reused across renders until ClearCache destroys it.
            if (cachedEyesTexture != null) return cachedEyesTexture;
            
            Texture2D original = Resources.Load<Texture2D>("Characters/MintyKit/Textures/T_EyesTexture");
            if (original == null)
            {
                Debug.LogWarning("[Character3DRenderer] T_EyesTexture not found!");
                return null;
            }
            
            // Create readable copy using GPU readback
            Texture2D readable;
            if (original.isReadable)
            {
                readable = original;
            }
            else
            {
                // GetPixels needs a readable texture, so a non-readable asset is copied through
                // the GPU first.
                RenderTexture rt = RenderTexture.GetTemporary(original.width, original.height, 0, RenderTextureFormat.ARGB32);
                Graphics.Blit(original, rt);
                RenderTexture.active = rt;
                readable = new Texture2D(original.width, original.height, TextureFormat.ARGB32, false);
                readable.ReadPixels(new Rect(0, 0, original.width, original.height), 0, 0);
                readable.Apply();
                RenderTexture.active = null;
                RenderTexture.ReleaseTemporary(rt);
            }
            
            // Create processed version
            Texture2D processed = new Texture2D(readable.width, readable.height, TextureFormat.ARGB32, false);
            float smoothingThreshold = 0.95f;
            Color[] pixels = readable.GetPixels();

            for (int i = 0; i < pixels.Length; i++)
            {
                Color c = pixels[i];
                // Example: (0.97, 0.96, 0.99) becomes transparent, while (0.97, 0.90, 0.99) stays
                // and is made opaque.
                if (c.r > smoothingThreshold && c.g > smoothingThreshold && c.b > smoothingThreshold)
                {
                    // Pure background blank region — make transparent
                    pixels[i] = new Color(1f, 1f, 1f, 0f);
                }
                else
                {
                    // Iris artwork — keep RGB and make it fully opaque
                    // to avoid blurry transparent edge artifacts.
                    pixels[i] = new Color(c.r, c.g, c.b, 1f);
                }
            }
            
            processed.SetPixels(pixels);
            processed.Apply();
            processed.filterMode = FilterMode.Bilinear;
            
            if (!original.isReadable)
            {
                // Only the temporary copy is destroyed; the loaded asset is never destroyed here.
                UnityEngine.Object.Destroy(readable); // Use Destroy for runtime textures
            }
            
            cachedEyesTexture = processed;
            Debug.Log($"[Character3DRenderer] Processed eyes texture: {processed.width}x{processed.height}");
            return processed;
        }

        /// <summary>
        /// Get or create a material for a mesh type.
        /// Caches materials to avoid recreation and memory leaks.
        /// </summary>
        private static Material GetOrCreateMaterial(string type, Shader shader)
        {
            // Entries are keyed by type alone, so the first shader passed in wins. The same
            // instances are shared by every model rendered afterwards.
            if (materialCache.TryGetValue(type, out Material cached))
                return cached;
            
            Material mat = new Material(shader);
            Texture2D tex = null;
            
            switch (type)
            {
                case "M_Skin":
                    // Tone 3 applies when there is no customization.
                    int skinTone = currentCustomization?.skinTone ?? 3; // default to tone 3
                    tex = Resources.Load<Texture2D>($"Characters/MintyKit/Textures/Skintone_{skinTone}");
                    if (tex == null) 
                    {
                        mat.color = new Color(0.93f, 0.80f, 0.70f);
                    }
                    break;
                    
                case "M_Eyes":
                    tex = ProcessEyesTexture();
                    if (tex != null)
                    {
                        // These settings switch the URP Lit material to alpha blending. Queue 3000
                        // is Unity's transparent queue, and ZWrite 0 stops the eyes from hiding
                        // geometry behind them.
                        mat.SetFloat("_Surface", 1); // Transparent
                        mat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                        mat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                        Character3DDirect.SetAlphaChannelBlend(mat);
                        mat.SetInt("_ZWrite", 0);
                        mat.renderQueue = 3000;
                        mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                        mat.EnableKeyword("_ALPHABLEND_ON");
                    }
                    break;
                    
                case "M_Clothes_Top":
                    tex = Resources.Load<Texture2D>("Characters/MintyKit/Textures/Swatch Colours/Matcha");
                    break;
                    
                case "M_Clothes_Legs":
                    tex = Resources.Load<Texture2D>("Characters/MintyKit/Textures/Swatch Colours/Espresso");
                    break;
                    
                case "M_Clothes_Shoes":
                    tex = Resources.Load<Texture2D>("Characters/MintyKit/Textures/Swatch Colours/Cappuccino"); 
                    break;
                    
                case "M_Apron":
                    tex = Resources.Load<Texture2D>("Characters/MintyKit/Textures/Swatch Colours/Amber");
                    break;
                    
                case "M_Hair":
                    // Use brown hair color instead of gray Haircolour_01
                    tex = Resources.Load<Texture2D>("Characters/MintyKit/Textures/Haircolour/Haircolour_03");
                    break;
                    
                case "M_Accessories":
                    tex = Resources.Load<Texture2D>("Characters/MintyKit/Textures/Swatch Colours/Silver");
                    break;
                    
                default:
                    // Unmatched names keep their own material name as the key, so each distinct
                    // name gets its own atlas-textured material.
                    tex = Resources.Load<Texture2D>("Characters/MintyKit/Textures/T_CatCafe_Atlas");
                    break;
            }
            
            if (tex != null)
            {
                mat.mainTexture = tex;
            }
            
            materialCache[type] = mat;
            return mat;
        }

        /// <summary>
        /// Apply appropriate materials to model based on mesh names.
        /// </summary>
        private static void ApplyMaterials(GameObject model, CharacterData data)
        {
            // If neither shader exists, the model keeps its imported materials.
            Shader defaultLitShader = Shader.Find("Universal Render Pipeline/Lit");
            if (defaultLitShader == null) defaultLitShader = Shader.Find("Standard");
            if (defaultLitShader == null) return;
            
            // Clear skin material if skinTone changed
            int skinTone = currentCustomization?.skinTone ?? 3;
            string skinKey = $"M_Skin_{skinTone}";
            // Entries are only ever stored under "M_Skin", never under skinKey, so this check
            // always fails. M_Skin is therefore dropped on every call and rebuilt with the current
            // skin tone.
            if (!materialCache.ContainsKey(skinKey))
            {
                // Clear any existing M_Skin cache entries
                materialCache.Remove("M_Skin");
            }
            
            var renderers = model.GetComponentsInChildren<Renderer>();
            
            foreach (var r in renderers)
            {
                var materials = r.sharedMaterials;
                var newMaterials = new Material[materials.Length];
                
                for (int i = 0; i < materials.Length; i++)
                {
                    // Empty material slots map to "Unknown" and fall through to the atlas
                    // material.
                    string origMat = materials[i] != null ? materials[i].name : "Unknown";
                    string cacheKey;

                    // Match original material names (e.g. MintyKit colors M_Clothes_Top, M_Hair, M_Skin)
                    // These use direct names so we map them to our high-quality cached Material instances
                    if (origMat.Contains("Skin")) cacheKey = "M_Skin";
                    else if (origMat.Contains("Eyes")) cacheKey = "M_Eyes";
                    else if (origMat.Contains("Clothes_Top") || origMat == "M_Clothes_Top") cacheKey = "M_Clothes_Top";
                    else if (origMat.Contains("Clothes_Legs") || origMat == "M_Clothes_Legs") cacheKey = "M_Clothes_Legs";
                    else if (origMat.Contains("Shoes") || origMat == "M_Clothes_Shoes") cacheKey = "M_Clothes_Shoes";
                    else if (origMat.Contains("Apron")) cacheKey = "M_Apron";
                    else if (origMat.Contains("Hair")) cacheKey = "M_Hair";
                    else if (origMat.Contains("Accessories")) cacheKey = "M_Accessories";
                    else cacheKey = origMat; // fallback

                    newMaterials[i] = GetOrCreateMaterial(cacheKey, defaultLitShader);
                }
                
                // The assignment affects only this instance's renderer, but the cached materials
                // are shared across all instances.
                r.sharedMaterials = newMaterials;
            }
            
            Debug.Log($"[Character3DRenderer] Applied materials based on original material names (skin={skinTone})");
        }
        #endregion
    }
}
