/*
 * Turns outfit JSON into images by dressing a temporary rig and rendering it with an off-screen
 * camera. Portraits for Image slots go through Apply, which shows a cached sprite at once or
 * starts Build on a lazily created persistent runner. Build renders a round head-and-shoulders
 * sprite, caches it under the JSON key, and shows it only if that slot still wants that key.
 * RenderIconPng produces a transparent full-body PNG instead and does not cache it. Both kinds of
 * render share one stage and one busy flag, so they run one at a time and each resets the flag on
 * every exit path.
 */
using System.Collections;
using System.Collections.Generic;
using NorsaVia.Character;
using UnityEngine;
using UnityEngine.UI;

namespace NorsaVia.UI
{
    /// <summary>
    /// Portraits for 3D outfits: a throwaway rig is dressed in the right outfit
    /// and photographed head-on into a circular sprite. Sequential renders on
    /// an off-camera stage, cached by outfit JSON, never stale: every request
    /// re-checks what its target now wants.
    /// </summary>
    public static class AvatarPortrait
    {
        /// <summary>
        /// Edge length in pixels of each portrait texture, and the basis of the disc mask below.
        /// </summary>
        private const int Size = 128;
        /// <summary>
        /// Every stage object is moved to this layer, and each camera's culling mask is 1 &lt;&lt;
        /// 31, so the capture includes only objects on this layer.
        /// </summary>
        private const int PortraitLayer = 31;
        private static readonly Vector3 StagePos = new Vector3(2000f, 2000f, 2000f);
        /// <summary>
        /// Keyed by outfit JSON. Nothing in this class removes entries, so each distinct outfit
        /// keeps its sprite and texture for the rest of the session.
        /// </summary>
        private static readonly Dictionary<string, Sprite> cache = new Dictionary<string, Sprite>();

        // Only the latest request per target counts — avatar slots flip fast
        // when popups open and close.
        private static readonly Dictionary<Image, string> wanted = new Dictionary<Image, string>();

        private class AvatarRunner : MonoBehaviour { }

        /// <summary>
        /// Created on first use and marked DontDestroyOnLoad, so queued coroutines keep running
        /// across scene loads.
        /// </summary>
        private static AvatarRunner runner;
        /// <summary>
        /// True while a stage exists. Build and RenderIconPngOnRunner poll it once per frame and
        /// set it only after it is false.
        /// </summary>
        private static bool busy;

        public static string CacheKey(string outfitJson)
        {
            // Null and "" share one cache entry, and both render the Default outfit.
            return outfitJson ?? "";
        }

        public static int CachedCount
        {
            get { return cache.Count; }
        }

        public static void ApplySelf(Image target, MonoBehaviour host)
        {
            // If no outfit has been saved under this key, the empty default renders
            // CharacterCustomization.Default().
            Apply(target, PlayerPrefs.GetString("player_character", ""), host);
        }

        public static void Apply(Image target, string outfitJson, MonoBehaviour host)
        {
            if (target == null) return;
            string key = CacheKey(outfitJson);
            // This is recorded before the cache check, so even a cache hit overrides an older
            // pending render for the same Image.
            wanted[target] = key;
            Sprite sprite;
            // A destroyed cached sprite compares equal to null under Unity's operator, so the
            // outfit is rendered again.
            if (cache.TryGetValue(key, out sprite) && sprite != null)
            {
                Show(target, sprite);
                return;
            }
            try
            {
                if (runner == null)
                {
                    GameObject go = new GameObject("AvatarPortraitRunner");
                    Object.DontDestroyOnLoad(go);
                    runner = go.AddComponent<AvatarRunner>();
                }
                // Each uncached call starts its own coroutine, even for a key already being
                // rendered. The cache re-check in Build keeps duplicates from rendering twice.
                runner.StartCoroutine(Build(target, key));
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("[AvatarPortrait] " + e.Message);
            }
        }

        private static void Show(Image target, Sprite sprite)
        {
            if (target == null || sprite == null) return;
            target.type = Image.Type.Simple;
            target.preserveAspect = true;
            // White keeps a colour left from an earlier placeholder from tinting the portrait.
            target.color = Color.white;
            target.sprite = sprite;
        }

        private static IEnumerator Build(Image target, string key)
        {
            // Renders share one stage; finish the current one first.
            while (busy)
            {
                yield return null;
            }
            Sprite cachedNow;
            // Another queued request may have rendered this key while this one waited, so a cache
            // hit here skips the stage entirely.
            if (cache.TryGetValue(key, out cachedNow) && cachedNow != null)
            {
                ShowIfWanted(target, key, cachedNow);
                yield break;
            }
            busy = true;
            GameObject root = null;
            Character3DDirect direct = null;
            Sprite sprite = null;
            try
            {
                CharacterCustomization custom = null;
                // Empty keys skip parsing. Failed parses and JSON that yields null both end at
                // Default below.
                if (!string.IsNullOrEmpty(key))
                {
                    // Corrupt outfit strings fall back to Default rather than
                    // rendering an invisible rig.
                    try { custom = JsonUtility.FromJson<CharacterCustomization>(key); }
                    catch (System.Exception) { custom = null; }
                }
                if (custom == null)
                {
                    custom = CharacterCustomization.Default();
                }
                root = new GameObject("AvatarPortraitStage");
                root.transform.position = StagePos;
                direct = root.AddComponent<Character3DDirect>();
                direct.SetCustomization(custom);
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("[AvatarPortrait] setup failed: " + e.Message);
                if (root != null) Object.Destroy(root);
                // Clearing busy here matters: otherwise every later request would spin forever in
                // the wait loop.
                busy = false;
                yield break;
            }
            // Waits three frames after SetCustomization before measuring bounds and rendering. The
            // render sees whatever state the rig has reached by then.
            yield return null;
            yield return null;
            yield return null;
            try
            {
                sprite = Render(root, direct);
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("[AvatarPortrait] render failed: " + e.Message);
            }
            finally
            {
                if (root != null) Object.Destroy(root);
                // The finally block runs whether Render returns or throws, so the stage is always
                // torn down and the queue released.
                busy = false;
            }
            // A failed render caches nothing, so the next Apply for this key tries again.
            if (sprite == null) yield break;
            cache[key] = sprite;
            ShowIfWanted(target, key, sprite);
        }

        private static void ShowIfWanted(Image target, string key, Sprite sprite)
        {
            if (target == null) return;
            string want;
            // The sprite is shown only if the slot has no newer request. If popups swapped the
            // slot to another outfit meanwhile, the sprite stays cached but is not applied.
            if (wanted.TryGetValue(target, out want) && want != key) return;
            Show(target, sprite);
        }

        /// <summary>Themeless icon render: the outfit alone on a transparent
        /// background — no background badge, no frame. For decor slot icons that
        /// sit on their own surfaces.</summary>
        public static IEnumerator RenderIconPng(string outfitJson, System.Action<byte[]> done)
        {
            if (runner == null)
            {
                GameObject go = new GameObject("AvatarPortraitRunner");
                Object.DontDestroyOnLoad(go);
                runner = go.AddComponent<AvatarRunner>();
            }
            byte[] result = null;
            // The work runs on the persistent runner. This outer coroutine waits for it and then
            // passes the PNG bytes, or null on any failure, to done.
            yield return runner.StartCoroutine(RenderIconPngOnRunner(outfitJson, png => { result = png; }));
            done(result);
        }

        private static IEnumerator RenderIconPngOnRunner(string outfitJson, System.Action<byte[]> done)
        {
            while (busy)
            {
                yield return null;
            }
            busy = true;
            GameObject root = null;
            Character3DDirect direct = null;
            byte[] png = null;
            try
            {
                CharacterCustomization custom = null;
                if (!string.IsNullOrEmpty(outfitJson))
                {
                    try { custom = JsonUtility.FromJson<CharacterCustomization>(outfitJson); }
                    catch (System.Exception) { custom = null; }
                }
                if (custom == null) custom = CharacterCustomization.Default();
                root = new GameObject("AvatarIconStage");
                root.transform.position = StagePos;
                direct = root.AddComponent<Character3DDirect>();
                direct.SetCustomization(custom);
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("[AvatarPortrait] icon setup failed: " + e.Message);
                if (root != null) Object.Destroy(root);
                busy = false;
                // done still receives null here, so the caller is never left waiting.
                done(null);
                yield break;
            }
            yield return null;
            yield return null;
            yield return null;
            GameObject camGo = new GameObject("AvatarIconCamera");
            RenderTexture prev = RenderTexture.active;
            RenderTexture rt = null;
            Texture2D tex = null;
            try
            {
                foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                {
                    t.gameObject.layer = PortraitLayer;
                }
                // The rig is turned 35° about Y before bounds are taken, so the bounds, and the
                // framing, describe the turned pose.
                root.transform.rotation = Quaternion.Euler(0f, 35f, 0f);
                Bounds b = direct.GetBounds();
                // Rigs under 0.05 units tall are not rendered, so png stays null.
                if (b.size.y >= 0.05f)
                {
                    Camera cam = camGo.AddComponent<Camera>();
                    cam.enabled = false;
                    cam.clearFlags = CameraClearFlags.SolidColor;
                    cam.backgroundColor = new Color(0f, 0f, 0f, 0f);
                    cam.orthographic = true;
                    // Fits the larger extent with margin. For a rig 2.0 tall, the size is 1.16, so
                    // the view is 2.32 units tall.
                    cam.orthographicSize = Mathf.Max(b.size.y, b.size.x) * 0.58f;
                    cam.nearClipPlane = 0.1f;
                    cam.farClipPlane = 30f;
                    cam.cullingMask = 1 << PortraitLayer;
                    Vector3 c = b.center;
                    camGo.transform.rotation = Quaternion.Euler(8f, 0f, 0f);
                    // The camera is tilted 8° down and placed 8 units back along its own forward
                    // axis, so the bounds centre sits mid-frame. That falls well inside the 0.1–30
                    // clip range.
                    camGo.transform.position = c - camGo.transform.forward * 8f;
                    rt = new RenderTexture(512, 512, 24, RenderTextureFormat.ARGB32);
                    rt.Create();
                    cam.targetTexture = rt;
                    cam.Render();
                    RenderTexture.active = rt;
                    tex = new Texture2D(512, 512, TextureFormat.ARGB32, false);
                    tex.ReadPixels(new Rect(0, 0, 512, 512), 0, 0);
                    tex.Apply(false, false);
                    png = tex.EncodeToPNG();
                }
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("[AvatarPortrait] icon render failed: " + e.Message);
            }
            finally
            {
                // The previous active render texture is restored before temporaries are freed, so
                // other rendering is not left pointed at a destroyed target.
                RenderTexture.active = prev;
                if (rt != null) { rt.Release(); Object.Destroy(rt); }
                if (tex != null) Object.Destroy(tex);
                Object.Destroy(camGo);
                if (root != null) Object.Destroy(root);
                busy = false;
            }
            done(png);
        }

        private static Sprite Render(GameObject root, Character3DDirect direct)
        {
            if (root == null || direct == null) return null;
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            {
                t.gameObject.layer = PortraitLayer;
            }
            Bounds b = direct.GetBounds();
            // Returns null for degenerate bounds, which Build treats as a failed render.
            if (b.size.y < 0.05f) return null;
            float height = b.size.y;
            // The orthographic half-height is 20% of the rig's height. For a rig 2.0 tall, the
            // view is 0.8 units tall and centred at b.max.y − 0.36.
            float half = 0.20f * height;
            // The view is centred on the root's x and z rather than the bounds centre, and the
            // height is taken from the bounds.
            Vector3 headTop = new Vector3(root.transform.position.x,
                b.max.y - 0.18f * height, root.transform.position.z);

            GameObject camGo = new GameObject("AvatarPortraitCamera");
            RenderTexture prevTarget = RenderTexture.active;
            RenderTexture rt = null;
            Texture2D tex = null;
            try
            {
                Camera cam = camGo.AddComponent<Camera>();
                cam.enabled = false;
                cam.clearFlags = CameraClearFlags.SolidColor;
                cam.backgroundColor = new Color(0.1f, 0.12f, 0.2f, 1f);
                cam.orthographic = true;
                cam.orthographicSize = half;
                cam.nearClipPlane = 0.1f;
                cam.farClipPlane = 20f;
                cam.cullingMask = 1 << PortraitLayer;
                // The camera sits 5 units behind on −Z with identity rotation, facing the rig
                // head-on.
                camGo.transform.position = headTop + new Vector3(0f, 0f, -5f);
                camGo.transform.rotation = Quaternion.identity; // looking along +Z

                rt = new RenderTexture(Size, Size, 24, RenderTextureFormat.ARGB32);
                rt.Create();
                cam.targetTexture = rt;
                cam.Render();
                RenderTexture.active = rt;
                tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
                tex.ReadPixels(new Rect(0, 0, Size, Size), 0, 0);
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.filterMode = FilterMode.Bilinear;
                // Edge antialias comes from full-circle coverage alpha, so the
                // sprite is a clean disc regardless of crop bounds.
                Color32[] pixels = tex.GetPixels32();
                // The centre between pixels 63 and 64 is 63.5, and the radius is 64, so the disc
                // touches all four edges.
                float c = (Size - 1) * 0.5f;
                float radius = Size * 0.5f;
                for (int y = 0; y < Size; y++)
                {
                    for (int x = 0; x < Size; x++)
                    {
                        float d = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c));
                        // Coverage is the distance inside the rim, clamped to 0–1. Pixel (63,63)
                        // is about 0.71 from the centre and gets 255. Pixel (0,63) is about 63.50
                        // away and gets about 127. Corner (0,0) is about 89.8 away and gets 0.
                        float cover = Mathf.Clamp01(radius - d);
                        int i = y * Size + x;
                        // Only alpha is rewritten. Every pixel's alpha, including the opaque
                        // background's, is replaced by the disc mask.
                        pixels[i].a = (byte)Mathf.RoundToInt(cover * 255f);
                    }
                }
                tex.SetPixels32(pixels);
                tex.Apply(false, false);
                Sprite created = Sprite.Create(tex,
                    new Rect(0f, 0f, Size, Size), new Vector2(0.5f, 0.5f), 100f);
                // Clearing tex stops the finally block from destroying the texture the returned
                // sprite still uses.
                tex = null; // sprite owns the texture now
                return created;
            }
            finally
            {
                RenderTexture.active = prevTarget;
                if (rt != null) { rt.Release(); Object.Destroy(rt); }
                if (tex != null) Object.Destroy(tex);
                Object.Destroy(camGo);
            }
        }
    }
}
