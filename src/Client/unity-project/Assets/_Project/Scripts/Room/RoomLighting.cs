using System.Collections.Generic;
using System.Globalization;
using NorsaVia.Furniture;
using NorsaVia.Player;
using UnityEngine;
using UnityEngine.Rendering;

namespace NorsaVia.Room
{
    /// Each lamp draws its own glow disc and floor pool. Only the lamps nearest the
    /// player get one of a fixed set of real point lights, and those fade in and out
    /// as the selection moves with the player.
    public class RoomLighting : MonoBehaviour
    {
        public const string Day = "day";
        public const string Evening = "evening";
        /// How many real point lights the room keeps at once.
        public const int MaxRealLights = 8;
        const float FadeSeconds = 1f;

        static float serverDarkness;
        static bool previewing;

        public static RoomLighting Instance { get; private set; }

        /// 0 is full day, 100 is evening.
        public static float Darkness { get; private set; }
        public static string Mood => Darkness >= 50f ? Evening : Day;
        public static event System.Action<float> DarknessChanged;

        /// How far the lamp discs and the room's evening tone reach. Eased.
        public static float EveningBlend => Instance != null ? Instance.eased : Darkness / 100f;
        /// How strongly the lamps' spot and pool show by day.
        public const float DaylightLampStrength = 0.25f;
        /// How strongly a lamp's spot and pool show right now.
        public static float LampStrength => LampEffectsEnabled
            ? Mathf.Lerp(DaylightLampStrength, 1f, EveningBlend) : 0f;

        /// The room's own mood colours and key light strengths.
        public static Color DayAmbient = new Color(0.28f, 0.28f, 0.28f);
        public static float KeyDay = 0.36f;
        public static float KeyEvening = 0f;
        public static Color EveningAmbient = new Color(0.26f, 0.29f, 0.44f);

        /// How bright the real lights run. Set from the settings panel.
        public static float RealLightScale = 1f;

        /// How saturated every prop's baked colour reads. Set from the settings panel.
        public static float PaintScale = 1f;

        /// Off hides every lamp's glow and pool and gives no lamp a real light.
        public static bool LampEffectsEnabled = true;
        /// The ambient a room icon is rendered with.
        static readonly Color IconAmbient = new Color(0.212f, 0.227f, 0.259f);

        float fadeT = 1f;
        float eased;
        float fadeFrom;
        float fadeTarget;
        float appliedBlend = -1f;
        Color dayAmbient;
        Light keyLight;

        class Slot { public Light light; public LampLight owner; }
        readonly List<LampLight> lamps = new List<LampLight>();
        readonly List<Slot> slots = new List<Slot>();
        readonly List<LampLight> order = new List<LampLight>();
        float nextSelect;
        PlayerController player;
        float nextPlayerFind;
        Camera cam;
        RoomManager roomManager;

        /// Renders the camera once under the icon ambient, then restores the room's.
        public static void RenderIcon(Camera cam)
        {
            Color saved = RenderSettings.ambientLight;
            RenderSettings.ambientLight = IconAmbient;
            try
            {
                cam.Render();
            }
            finally
            {
                RenderSettings.ambientLight = saved;
            }
        }

        public static string Normalize(string mood) => mood == Evening ? Evening : Day;

        /// The room's saved darkness, falling back to its mood; -1 when it has neither.
        public static int DarknessOf(RoomData room)
        {
            if (room == null) return -1;
            if (room.darkness >= 0) return Mathf.Clamp(room.darkness, 0, 100);
            if (room.light_mood == Evening) return 100;
            if (room.light_mood == Day) return 0;
            return -1;
        }

        public static RoomLighting Ensure()
        {
            if (Instance != null) return Instance;
            var go = new GameObject("RoomLighting");
            return go.AddComponent<RoomLighting>();
        }

        void Awake()
        {
            if (Instance != null && Instance != this) { Destroy(gameObject); return; }
            Instance = this;
            dayAmbient = DayAmbient;
            RenderSettings.ambientMode = AmbientMode.Flat;
            RenderSettings.ambientLight = dayAmbient;
            eased = fadeTarget = Darkness / 100f;

            // An overhead key light gives plain meshes their gradient.
            var key = new GameObject("Key light");
            key.transform.SetParent(transform, false);
            key.transform.rotation = Quaternion.Euler(50f, 100f, 0f);
            keyLight = key.AddComponent<Light>();
            keyLight.type = LightType.Directional;
            keyLight.shadows = LightShadows.None;
            keyLight.color = Color.white;
            keyLight.cullingMask = int.MaxValue;

            for (int i = 0; i < MaxRealLights; i++)
            {
                var go = new GameObject("Lamp light " + i);
                go.transform.SetParent(transform, false);
                var l = go.AddComponent<Light>();
                l.type = LightType.Point;
                // No runtime shadows on the lamp lights.
                l.shadows = LightShadows.None;
                l.enabled = false;
                slots.Add(new Slot { light = l });
            }
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        public RoomManager Rooms
        {
            get
            {
                if (roomManager == null) roomManager = FindFirstObjectByType<RoomManager>();
                return roomManager;
            }
        }
        public int LampCount => lamps.Count;
        public int ActiveRealLights
        {
            get { int n = 0; foreach (var s in slots) if (s.light.enabled) n++; return n; }
        }

        public void Register(LampLight lamp)
        {
            if (!lamps.Contains(lamp)) lamps.Add(lamp);
            nextSelect = 0;
        }

        public void Unregister(LampLight lamp)
        {
            lamps.Remove(lamp);
            foreach (var s in slots)
                if (s.owner == lamp) { s.owner = null; s.light.enabled = false; }
        }

        public static void Preview(float value)
        {
            previewing = true;
            Show(Mathf.Clamp(value, 0f, 100f), true);
        }
        public static void EndPreview()
        {
            if (!previewing) return;
            previewing = false;
            Show(serverDarkness, false);
        }

        /// Evening is the room's own lighting, so it applies whenever it arrives, and so
        /// does leaving it.
        public static void SetMood(string mood, bool instant = false)
        {
            SetDarkness(Normalize(mood) == Evening ? 100f : 0f, instant);
        }

        /// Stores the level; while a preview is open it is shown only once the preview ends.
        public static void SetDarkness(float value, bool instant = false)
        {
            value = Mathf.Clamp(value, 0f, 100f);
            serverDarkness = value;
            if (previewing) return;
            Show(value, instant);
        }

        /// Re-tints the room and tells listeners when the level changed.
        static void Show(float value, bool instant)
        {
            bool changed = !Mathf.Approximately(value, Darkness);
            Darkness = value;
            if (Instance != null) Instance.Retarget(instant);
            if (changed) DarknessChanged?.Invoke(value);
        }

        void Retarget(bool instant)
        {
            fadeTarget = Darkness / 100f;
            if (instant)
            {
                eased = fadeTarget;
                fadeT = 1f;
                ApplyMood();
                return;
            }
            fadeFrom = eased;
            fadeT = 0f;
        }

        void Update()
        {
            if (fadeT < 1f)
            {
                fadeT = Mathf.Min(1f, fadeT + Time.unscaledDeltaTime / FadeSeconds);
                eased = Mathf.Lerp(fadeFrom, fadeTarget, Mathf.SmoothStep(0f, 1f, fadeT));
            }
            if (!Mathf.Approximately(appliedBlend, eased)) ApplyMood();

            if (Time.unscaledTime >= nextSelect)
            {
                nextSelect = Time.unscaledTime + 0.25f;
                Reselect();
            }

            if (cam == null) cam = Camera.main;
            Quaternion bill = cam != null ? cam.transform.rotation : Quaternion.identity;
            Vector3 fromCamera = bill * Vector3.back;
            float strength = LampStrength;
            float t = Time.time;

            for (int i = 0; i < lamps.Count; i++) lamps[i].Tick(strength, t, bill, fromCamera);
            for (int i = 0; i < slots.Count; i++)
            {
                var s = slots[i];
                if (s.owner == null) { s.light.enabled = false; continue; }
                s.owner.UpdateRealLight(s.light, strength, t, Time.unscaledDeltaTime);
                if (s.owner.RealWeight <= 0f && !s.owner.WantsRealLight)
                {
                    s.owner = null;
                    s.light.enabled = false;
                }
            }
        }

        /// Re-apply the current mood after a settings change (brightness).
        public void Refresh() => ApplyMood();

        /// The room's own day tone.
        public void SetDayAmbient(Color c)
        {
            dayAmbient = c;
            appliedBlend = -1f;
            ApplyMood();
        }

        void ApplyMood()
        {
            appliedBlend = eased;
            RenderSettings.ambientLight = Color.Lerp(dayAmbient, EveningAmbient, eased);
            if (keyLight != null) keyLight.intensity = Mathf.Lerp(KeyDay, KeyEvening, eased);
        }

        Vector3 PlayerPosition()
        {
            if (player == null && Time.unscaledTime >= nextPlayerFind)
            {
                nextPlayerFind = Time.unscaledTime + 1f;
                player = FindFirstObjectByType<PlayerController>();
            }
            if (player != null) return player.CurrentPosition;
            var rooms = Rooms;
            return rooms != null ? rooms.RoomCenter : Vector3.zero;
        }

        void Reselect()
        {
            Vector3 from = PlayerPosition();
            order.Clear();
            for (int i = 0; i < lamps.Count; i++)
            {
                var l = lamps[i];
                Vector3 p = l.BulbPosition - from; p.y = 0f;
                l.SortKey = p.magnitude - (l.WantsRealLight ? 0.9f : 0f);
                order.Add(l);
            }
            order.Sort((a, b) => a.SortKey.CompareTo(b.SortKey));

            for (int i = 0; i < order.Count; i++)
                order[i].WantsRealLight = LampEffectsEnabled && i < MaxRealLights;

            for (int i = 0; i < order.Count && i < MaxRealLights; i++)
            {
                var l = order[i];
                if (!l.WantsRealLight || HasSlot(l)) continue;
                var free = slots.Find(s => s.owner == null);
                if (free == null) break;
                free.owner = l;
                l.RealWeight = 0f;
                free.light.enabled = true;
            }
        }

        bool HasSlot(LampLight l)
        {
            foreach (var s in slots) if (s.owner == l) return true;
            return false;
        }

        // ---------------------------------------------------------------------
        // Shared assets
        // ---------------------------------------------------------------------

        static Texture2D poolTexture, glowTexture;
        static Mesh quadMesh;
        static Shader glowShader;

        public static Texture2D PoolTexture
        {
            get
            {
                // Squared and tight, so it reaches zero at the rim.
                return poolTexture != null ? poolTexture : poolTexture = MakeFalloff("Lamp pool", 64,
                    r => { float r2 = 1f - r * r; return r2 * r2; });
            }
        }
        public static Texture2D GlowTexture
        {
            get
            {
                return glowTexture != null ? glowTexture : glowTexture = MakeFalloff("Lamp glow", 64,
                    r => { float body = Mathf.Exp(-r * r * 6f) * (1f - r); return body * body * 1.6f; });
            }
        }

        static Texture2D MakeFalloff(string name, int size, System.Func<float, float> falloff)
        {
            // A radial falloff in the colour channels, zero at and beyond the rim.
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                name = name,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
            };
            var px = new Color32[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float u = (x + 0.5f) / size * 2f - 1f;
                    float v = (y + 0.5f) / size * 2f - 1f;
                    float r = Mathf.Sqrt(u * u + v * v);
                    byte a = (byte)Mathf.RoundToInt(Mathf.Clamp01(r >= 1f ? 0f : falloff(r)) * 255f);
                    px[y * size + x] = new Color32(a, a, a, 255);
                }
            tex.SetPixels32(px);
            tex.Apply(false, true);
            return tex;
        }

        /// A unit quad centred on the origin, shared by every glow and pool.
        public static Mesh QuadMesh
        {
            get
            {
                if (quadMesh != null) return quadMesh;
                quadMesh = new Mesh { name = "LampQuad" };
                quadMesh.vertices = new[] {
                    new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
                    new Vector3(0.5f, 0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f) };
                quadMesh.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f),
                                      new Vector2(1f, 1f), new Vector2(0f, 1f) };
                quadMesh.triangles = new[] { 0, 2, 1, 0, 3, 2 };
                quadMesh.RecalculateBounds();
                return quadMesh;
            }
        }

        public static Material NewGlowMaterial(Texture2D tex)
        {
            if (glowShader == null) glowShader = Shader.Find("Hidden/NorsaVia/LampGlow");
            if (glowShader == null) return null;
            var m = new Material(glowShader) { name = "Lamp glow" };
            m.SetTexture("_MainTex", tex);
            return m;
        }

        public string Report()
        {
            return "{\"mood\":\"" + Mood + "\",\"darkness\":" + Darkness.ToString("F0", CultureInfo.InvariantCulture) +
                   ",\"blend\":" + eased.ToString("F2", CultureInfo.InvariantCulture) +
                   ",\"lamps\":" + lamps.Count +
                   ",\"realLights\":" + ActiveRealLights +
                   ",\"ambient\":\"" + RenderSettings.ambientLight + "\"}";
        }
    }
}
