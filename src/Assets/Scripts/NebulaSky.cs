/*
 * Draws a procedural galaxy backdrop behind the room. Show turns it on or off. The first call that
 * needs settings reads the page address once and caches the mode, refresh rate, widening and glow
 * in static fields. Prepare builds the shared GPU resources a single time: it bakes the nebula
 * into a render texture, creates the sky and star materials and meshes, and spawns a persistent
 * Driver. While IsShown holds, the Driver fits a screen rectangle around the room each frame,
 * pushes it and a throttled time into both materials, and draws both meshes.
 */
using System;
using System.Globalization;
using NorsaVia.UI;
using UnityEngine;

namespace NorsaVia.Room
{
    /// <summary>
    /// Optional galaxy backdrop: a nebula texture baked once on the GPU and a
    /// field of stars, drawn behind the room inside a rectangle that follows
    /// the room's on-screen bounds every frame. The page address can switch it
    /// off, freeze it, and set its refresh rate, the widening around the room
    /// and the nebula glow. No gameplay effect.
    /// </summary>
    public static class GameGalaxy
    {
        public const bool DefaultOn = true;
        public const float DefaultHz = 30f;
        /// <summary>
        /// Stars are scattered in x and y over -1.35..1.35, so the field reaches past the -1..1
        /// quad.
        /// </summary>
        const int StarCount = 2800;
        const float FieldHalf = 1.35f;

        public enum Mode { Off, Moving, Still }

        /// <summary>
        /// urlRead makes the address parse happen once. wanted is the caller's request and active
        /// means resources exist and drawing has started; IsShown needs both.
        /// </summary>
        static bool urlRead;
        static bool wanted;
        static bool active;
        static float roomWiden = 0.7f;
        static float glowGain = 1.8f;
        static Mode urlMode = Mode.Off;
        static float hz = DefaultHz;

        /// <summary>
        /// Reads key=value pairs after the first '?', split on '&amp;' and '#', so later pairs
        /// override earlier ones. For example "?galaxy=still&amp;galaxyhz=90" gives Still with
        /// refreshHz clamped to 60. Any galaxy value other than "0", "off" or "still" means Moving.
        /// Pairs with no '=' or an empty key are skipped. With no query, the default mode and 30 Hz
        /// are returned.
        /// </summary>
        public static Mode ParseMode(string url, bool defaultOn,
            out float refreshHz, out int unused)
        {
            refreshHz = DefaultHz;
            unused = 0;
            Mode mode = defaultOn ? Mode.Moving : Mode.Off;
            int query = string.IsNullOrEmpty(url) ? -1 : url.IndexOf('?');
            if (query < 0) return mode;
            string[] pairs = url.Substring(query + 1)
                .Split(new char[] { '&', '#' });
            foreach (string pair in pairs)
            {
                int eq = pair.IndexOf('=');
                if (eq <= 0) continue;
                string key = pair.Substring(0, eq);
                string value = pair.Substring(eq + 1);
                if (key == "galaxy")
                    mode = value == "0" || value == "off" ? Mode.Off
                        : value == "still" ? Mode.Still : Mode.Moving;
                else if (key == "galaxyhz")
                {
                    float v;
                    if (float.TryParse(value, NumberStyles.Float,
                            CultureInfo.InvariantCulture, out v))
                        refreshHz = Mathf.Clamp(v, 1f, 60f);
                }
            }
            return mode;
        }

        /// <summary>
        /// Unlike ParseMode, this returns the first pair that parses and clamps it to 0..5; for
        /// example galaxywiden=9 becomes 5. A pair that fails to parse is passed over, and the
        /// fallback is used if none match.
        /// </summary>
        static float UrlFloat(string url, string key, float fallback)
        {
            int query = string.IsNullOrEmpty(url) ? -1 : url.IndexOf('?');
            if (query < 0) return fallback;
            string[] pairs = url.Substring(query + 1)
                .Split(new char[] { '&', '#' });
            foreach (string pair in pairs)
            {
                float v;
                if (pair.StartsWith(key + "=")
                    && float.TryParse(pair.Substring(key.Length + 1),
                        NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                    return Mathf.Clamp(v, 0f, 5f);
            }
            return fallback;
        }

        /// <summary>
        /// Lazy one-time read: the current roomWiden and glowGain are passed as fallbacks, so their
        /// defaults of 0.7 and 1.8 survive when a key is absent.
        /// </summary>
        static Mode CurrentMode()
        {
            if (!urlRead)
            {
                urlRead = true;
                int unused;
                urlMode = ParseMode(Application.absoluteURL, DefaultOn,
                    out hz, out unused);
                roomWiden = UrlFloat(Application.absoluteURL, "galaxywiden", roomWiden);
                glowGain = UrlFloat(Application.absoluteURL, "galaxyglow", glowGain);
            }
            return urlMode;
        }

        public static bool IsShown { get { return wanted && active; } }

        /// <summary>
        /// Every failure clears both wanted and active, so IsShown turns false and the Driver stops
        /// drawing. Restart runs only on an off-to-on change.
        /// </summary>
        public static bool Show(bool on)
        {
            wanted = on;
            if (!on || CurrentMode() == Mode.Off || Camera.main == null)
            {
                active = false;
                wanted = false;
                return false;
            }
            if (!Prepare())
            {
                active = false;
                wanted = false;
                return false;
            }
            if (!active) driver.Restart();
            active = true;
            return true;
        }

        static Mesh quad;
        static Mesh stars;
        static Material skyMat;
        static Material starMat;
        static RenderTexture nebula;
        static Driver driver;

        /// <summary>
        /// driver is assigned last, so a non-null driver means everything is built. On shader
        /// failure nothing is allocated, and a later Show tries again.
        /// </summary>
        static bool Prepare()
        {
            if (driver != null) return true;
            Shader bakeShader = Shader.Find("Hidden/MidnightGalaxy");
            Shader skyShader = Shader.Find("Hidden/MidnightGalaxySky");
            Shader starShader = Shader.Find("Hidden/MidnightGalaxyStars");
            if (bakeShader == null || skyShader == null || starShader == null
                || !bakeShader.isSupported || !skyShader.isSupported || !starShader.isSupported)
            {
                UnityEngine.Debug.LogWarning("[Galaxy] shader missing or unsupported, using the old sky");
                return false;
            }

            // A small 256x144 texture with no depth or mips; bilinear filtering stretches it over
            // the drawn rectangle.
            nebula = new RenderTexture(256, 144, 0, RenderTextureFormat.ARGB32);
            nebula.name = "Galaxy nebula";
            nebula.filterMode = FilterMode.Bilinear;
            nebula.wrapMode = TextureWrapMode.Clamp;
            nebula.useMipMap = false;
            nebula.Create();

            Material bake = new Material(bakeShader) { hideFlags = HideFlags.HideAndDontSave };
            // Ensures glowGain already holds the address value before it is baked in. The gain is
            // fixed into the texture, so later changes to glowGain would not show.
            CurrentMode();
            bake.SetFloat("_Gain", glowGain);
            // Blit with a null source renders the bake shader into the nebula texture once, after
            // which the bake material is no longer needed.
            Graphics.Blit(null, nebula, bake);
            UnityEngine.Object.Destroy(bake);

            skyMat = new Material(skyShader) { name = "Galaxy sky", hideFlags = HideFlags.HideAndDontSave };
            skyMat.SetTexture("_Neb", nebula);

            starMat = new Material(starShader) { name = "Galaxy stars", hideFlags = HideFlags.HideAndDontSave };

            quad = BuildQuad();
            stars = BuildStars();

            // Kept across scene loads, like the static meshes and materials it draws.
            GameObject root = new GameObject("Galaxy");
            UnityEngine.Object.DontDestroyOnLoad(root);
            driver = root.AddComponent<Driver>();
            return true;
        }

        sealed class Driver : MonoBehaviour
        {
            /// <summary>
            /// sinceTime starts at 99 so the first frame passes the 1/hz test and sets _T at once.
            /// A stillTime of -1 means no frozen moment has been taken yet.
            /// </summary>
            float sinceTime = 99f;
            float stillTime = -1f;
            bool still;
            int lastW;
            int lastH;
            bool recheck = true;
            RoomManager room;
            Vector4 rect = new Vector4(0.2f, 0.15f, 0.6f, 0.7f);

            public void Restart() { recheck = true; }

            void Update()
            {
                if (!IsShown) return;
                Camera cam = Camera.main;
                if (cam == null) return;

                // Runs after a restart or a resolution change: re-decides still mode (Still, or a
                // touch phone), updates the star pixel scale, and forces an immediate time update.
                if (recheck || Screen.width != lastW || Screen.height != lastH)
                {
                    recheck = false;
                    lastW = Screen.width;
                    lastH = Screen.height;
                    still = CurrentMode() == Mode.Still || PhoneLayout.TouchPhone;
                    starMat.SetFloat("_PxScale", PhoneLayout.PixelRatio);
                    sinceTime = 99f;
                }
                // stillTime is taken once for the Driver's lifetime and never reset, so a still
                // sky keeps the same frozen moment across restarts. It is wrapped at 20000 seconds
                // like the moving time.
                if (still && stillTime < 0f)
                    stillTime = Time.unscaledTime % 20000f;

                sinceTime += Time.unscaledDeltaTime;
                // Only the shader time is throttled; at 30 Hz _T advances about every 0.033 s,
                // while the rectangle and draws still update every frame.
                if (sinceTime >= 1f / hz)
                {
                    sinceTime = 0f;
                    starMat.SetFloat("_T", still
                        ? stillTime : Time.unscaledTime % 20000f);
                }

                UpdateRect(cam);
                skyMat.SetVector("_Rect", rect);
                starMat.SetVector("_Rect", rect);
                // Graphics.DrawMesh draws for a single frame, so both meshes are resubmitted on
                // every Update, limited to this camera and with shadows and probes off.
                Graphics.DrawMesh(quad, Matrix4x4.identity, skyMat, 0, cam, 0,
                    null, false, false, false);
                Graphics.DrawMesh(stars, Matrix4x4.identity, starMat, 0, cam, 0,
                    null, false, false, false);
            }

            /// <summary>
            /// Projects the eight corners of a box into viewport space. The box spans the floor
            /// from 0 to FloorMax in x and z, and from the room centre's height to 3 units above
            /// it. The projected bounds are widened by roomWiden on each side. Example: x spanning
            /// 0.3..0.7 gives w 0.4 and pw 0.28, so the rect runs from 0.02 with width 0.96.
            /// Without a RoomManager the previous rect stays.
            /// </summary>
            void UpdateRect(Camera cam)
            {
                if (room == null) room = SceneFind.First<RoomManager>();
                if (room == null) return;
                Vector2 floorMax = room.FloorMax;
                float centerY = room.RoomCenter.y;
                // The 9 and -9 starting values are sentinels that the first corner replaces.
                float minX = 9f, minY = 9f, maxX = -9f, maxY = -9f;
                // Bit 0 of i picks the x side, bit 1 the z side and bit 2 the top or bottom.
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = new Vector3(
                        (i & 1) != 0 ? floorMax.x : 0f,
                        centerY + ((i & 4) != 0 ? 3f : 0f),
                        (i & 2) != 0 ? floorMax.y : 0f);
                    Vector3 view = cam.WorldToViewportPoint(corner);
                    minX = Mathf.Min(minX, view.x);
                    maxX = Mathf.Max(maxX, view.x);
                    minY = Mathf.Min(minY, view.y);
                    maxY = Mathf.Max(maxY, view.y);
                }
                // Width and height are floored at 0.1 so a degenerate projection still yields a
                // usable rectangle.
                float w = Mathf.Max(0.1f, maxX - minX);
                float h = Mathf.Max(0.1f, maxY - minY);
                float pw = w * roomWiden;
                float ph = h * roomWiden;
                rect = new Vector4(minX - pw, minY - ph,
                    w + 2f * pw, h + 2f * ph);
            }
        }

        // A unit quad from -1 to 1 with huge bounds so it is never culled.
        static Mesh BuildQuad()
        {
            Mesh mesh = new Mesh { name = "Galaxy quad" };
            mesh.vertices = new Vector3[]
            {
                new Vector3(-1f, -1f, 0f), new Vector3(1f, -1f, 0f),
                new Vector3(1f, 1f, 0f), new Vector3(-1f, 1f, 0f)
            };
            mesh.triangles = new int[] { 0, 2, 1, 0, 3, 2 };
            mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 100000f);
            return mesh;
        }

        // One mesh, four vertices per star: the star's position in every
        // vertex, the sprite corner in uv, and a per-star random pair in uv2.
        static Mesh BuildStars()
        {
            // A fixed seed gives the same star layout on every run.
            System.Random rng = new System.Random(20261018);
            Vector3[] v = new Vector3[StarCount * 4];
            Vector2[] uv = new Vector2[StarCount * 4];
            Vector2[] uv2 = new Vector2[StarCount * 4];
            int[] tri = new int[StarCount * 6];
            Vector2[] corner = new Vector2[] {
                new Vector2(-1, -1), new Vector2(1, -1),
                new Vector2(1, 1), new Vector2(-1, 1) };
            for (int s = 0; s < StarCount; s++)
            {
                Vector3 center = new Vector3(
                    (float)(rng.NextDouble() * 2.0 - 1.0) * FieldHalf,
                    (float)(rng.NextDouble() * 2.0 - 1.0) * FieldHalf,
                    (float)rng.NextDouble());
                Vector2 rnd = new Vector2(
                    (float)rng.NextDouble(), (float)rng.NextDouble());
                for (int k = 0; k < 4; k++)
                {
                    v[s * 4 + k] = center;
                    uv[s * 4 + k] = corner[k];
                    uv2[s * 4 + k] = rnd;
                }
                // Two triangles per star, wound in the same order as the backdrop quad.
                int i = s * 6, b = s * 4;
                tri[i + 0] = b + 0; tri[i + 1] = b + 2; tri[i + 2] = b + 1;
                tri[i + 3] = b + 0; tri[i + 4] = b + 3; tri[i + 5] = b + 2;
            }
            Mesh mesh = new Mesh { name = "Galaxy stars",
                indexFormat = UnityEngine.Rendering.IndexFormat.UInt32,
                vertices = v, uv = uv, uv2 = uv2, triangles = tri,
                bounds = new Bounds(Vector3.zero, Vector3.one * 100000f) };
            return mesh;
        }
    }
}
