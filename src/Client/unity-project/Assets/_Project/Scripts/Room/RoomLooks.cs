using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace NorsaVia.Room
{
    /// How the room *looks*: what the floor and walls are finished in and what
    /// stands behind it. Colour choices only; no collision and no prefab follows
    /// from any of it.
    public static class RoomLooks
    {
        public struct Option
        {
            public string id;
            public string name;
            public Color swatch;
            public Option(string id, string name, Color swatch) { this.id = id; this.name = name; this.swatch = swatch; }
        }

        static bool previewing;

        static Color Hex(int rgb)
        {
            return new Color(((rgb >> 16) & 255) / 255f, ((rgb >> 8) & 255) / 255f, (rgb & 255) / 255f, 1f);
        }

        public static readonly Option[] Walls = {
            new Option("midnight", "Midnight blue", Hex(0x253061)),
            new Option("plum", "Plum", Hex(0x4A2C4F)),
            new Option("forest", "Forest green", Hex(0x2C4A36)),
            new Option("teal", "Teal", Hex(0x1E4A55)),
            new Option("terracotta", "Terracotta", Hex(0x7A3E2B)),
            new Option("mustard", "Mustard", Hex(0x86672A)),
            new Option("cream", "Cream", Hex(0xA89C86)),
            new Option("charcoal", "Charcoal", Hex(0x2E2E33)),
        };

        public static readonly Option[] Floors = {
            new Option("dark_oak", "Dark oak", Hex(0x5E3E28)),
            new Option("honey_oak", "Honey oak", Hex(0x9A6A3C)),
            new Option("walnut", "Walnut", Hex(0x3E2A20)),
            new Option("ash", "Pale ash", Hex(0xA08A72)),
            new Option("checker", "Checker tiles", Hex(0xD8CDB8)),
            new Option("carpet", "Red carpet", Hex(0x7A2630)),
        };

        public static readonly Option[] Backdrops = {
            new Option("night", "Night sky", Hex(0x0A0F24)),
            new Option("sunset", "Sunset", Hex(0xC2603A)),
            new Option("twilight", "Twilight", Hex(0x2E3F78)),
            new Option("forest", "Forest night", Hex(0x10261C)),
            new Option("dawn", "Soft morning", Hex(0x9DB7D5)),
            new Option("dark", "Plain dark", Hex(0x08080A)),
        };

        /// One colour standing in for the current backdrop.
        public static Color ThumbnailBackground => BackdropView.FlatColour(Backdrop);

        public static string Known(Option[] list, string id)
        {
            if (!string.IsNullOrEmpty(id))
                foreach (var o in list) if (o.id == id) return id;
            return list[0].id;
        }

        public static Option Find(Option[] list, string id)
        {
            id = Known(list, id);
            foreach (var o in list) if (o.id == id) return o;
            return list[0];
        }

        // While a picker is previewing, the saved look is updated but not shown, so
        // the picker exits back to it.
        public static void SetSaved(string wall, string floor, string backdrop)
        {
            if (wall != null) savedWall = Known(Walls, wall);
            if (floor != null) savedFloor = Known(Floors, floor);
            if (backdrop != null) savedBackdrop = Known(Backdrops, backdrop);
            if (!previewing) Show(savedWall, savedFloor, savedBackdrop);
        }

        public static string Wall { get; private set; } = Walls[0].id;
        public static string Floor { get; private set; } = Floors[0].id;
        public static string Backdrop { get; private set; } = Backdrops[0].id;
        static string savedWall = Walls[0].id, savedFloor = Floors[0].id, savedBackdrop = Backdrops[0].id;

        /// A leave must clear the look, not just the ownership: the camera's colour
        /// and the procedural textures are process-wide, so a changed user's room
        /// would otherwise open with the previous room's backdrop and paint for the
        /// flash it takes for the next layout and style to arrive.
        public static void Reset()
        {
            previewing = false;
            savedWall = Walls[0].id; savedFloor = Floors[0].id; savedBackdrop = Backdrops[0].id;
            Show(savedWall, savedFloor, savedBackdrop);
        }

        /// Moving a picker re-dresses the room but must not touch what was saved: the
        /// picker exits through the same refresh as a save does, and without holding
        /// them back trying a wall would rewrite the baseline it restores from.
        public static void Preview(string wall, string floor, string backdrop)
        {
            previewing = true;
            Show(Known(Walls, wall), Known(Floors, floor), Known(Backdrops, backdrop));
        }
        public static void EndPreview()
        {
            if (!previewing) return;
            previewing = false;
            Show(savedWall, savedFloor, savedBackdrop);
        }

        static void Show(string wall, string floor, string backdrop)
        {
            bool floorChanged = floor != Floor;
            Wall = wall;
            Floor = floor;
            Backdrop = backdrop;
            RoomManager.SetWallPaint(WallPaint(wall));
            if (floorChanged)
                UnityEngine.Object.FindFirstObjectByType<RoomManager>()?.RebuildFloor();
            BackdropView.Apply(backdrop);
        }

        /// The swatch brightened by 1.6, each channel capped at 1.
        public static Color WallPaint(string id)
        {
            var c = Find(Walls, id).swatch * 1.6f;
            return new Color(Mathf.Min(1f, c.r), Mathf.Min(1f, c.g), Mathf.Min(1f, c.b), 1f);
        }

        public static bool IsFlatFloor(string id) => id == "checker" || id == "carpet";

        /// Each wood class gets its own tint rather than one shared 1.5.
        public static Color PlankTint(string id)
        {
            switch (id)
            {
                case "honey_oak": return new Color(2.25f, 1.85f, 1.35f, 1f);
                case "walnut": return new Color(1f, 0.82f, 0.72f, 1f);
                case "ash": return new Color(2.3f, 2.6f, 3.2f, 1f);
                default: return new Color(1.5f, 1.5f, 1.5f, 1f);
            }
        }

        static Texture2D checkerTex, carpetTex;

        public static Texture2D FlatFloorTexture(string id)
        {
            if (id == "carpet") return carpetTex != null ? carpetTex : (carpetTex = BuildCarpet());
            return checkerTex != null ? checkerTex : (checkerTex = BuildChecker());
        }

        // Repeats over the floor and is mipmapped, so it does not alias.
        static Texture2D BuildChecker()
        {
            var a = Hex(0xD8CDB8);
            var b = Hex(0x2A2A30);
            var grout = Hex(0x8E8576);
            var tex = new Texture2D(64, 64, TextureFormat.RGBA32, true)
            {
                wrapMode = TextureWrapMode.Repeat,
                filterMode = FilterMode.Bilinear,
                name = "Checker",
            };
            const int T = 32;
            var px = new Color[64 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    bool dark = ((x / T) + (y / T)) % 2 == 1;
                    bool edge = (x % T) == 0 || (y % T) == 0;
                    px[y * 64 + x] = edge ? grout : (dark ? b : a);
                }
            tex.SetPixels(px);
            tex.Apply(true);
            return tex;
        }

        static Texture2D BuildCarpet()
        {
            var main = Hex(0x7A2630);
            var diamond = Hex(0xB08A3E);
            var tex = new Texture2D(128, 128, TextureFormat.RGBA32, true)
            {
                wrapMode = TextureWrapMode.Repeat,
                filterMode = FilterMode.Bilinear,
                name = "Carpet",
            };
            var px = new Color[128 * 128];
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 128; x++)
                {
                    float noise = Mathf.PerlinNoise(x * 0.35f, y * 0.35f) * 0.10f +
                                  ((x * 7 + y * 13) % 5) * 0.006f;
                    float dmx = Mathf.Abs(x - 64), dmy = Mathf.Abs(y - 64);
                    bool onArm = Mathf.Abs((dmx + dmy) - 46.08f) < 1.6f;
                    Color c = onArm ? Color.Lerp(main, diamond, 0.55f) : main * (0.92f + noise);
                    c.a = 1f;
                    px[y * 128 + x] = c;
                }
            tex.SetPixels(px);
            tex.Apply(true);
            return tex;
        }

        /// The scene behind the world: a gradient on a screen-space canvas just inside
        /// the camera's far plane. The night sky leaves it hidden and shows the
        /// galaxy, or the starfield when there is none.
        static class BackdropView
        {
            static Canvas canvas;
            static RawImage image;
            static readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();

            public static void Apply(string id)
            {
                var cam = Camera.main;
                if (cam == null) return;

                Color top, bottom;
                (top, bottom) = Gradient(id);
                cam.backgroundColor = bottom;

                bool galaxyShown = GameGalaxy.Show(id == "night");
                if (id == "night")
                {
                    if (canvas != null) canvas.gameObject.SetActive(false);
                    SetStars(!galaxyShown);
                    return;
                }

                if (canvas == null)
                {
                    var go = new GameObject("Room backdrop", typeof(RectTransform));
                    Object.DontDestroyOnLoad(go);
                    canvas = go.AddComponent<Canvas>();
                    canvas.renderMode = RenderMode.ScreenSpaceCamera;
                    canvas.sortingOrder = -1000;
                    var img = new GameObject("Gradient", typeof(RectTransform));
                    img.transform.SetParent(go.transform, false);
                    var rt = (RectTransform)img.transform;
                    rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
                    rt.offsetMin = rt.offsetMax = Vector2.zero;
                    image = img.AddComponent<RawImage>();
                    image.raycastTarget = false;
                }
                canvas.worldCamera = cam;
                canvas.planeDistance = cam.farClipPlane * 0.97f;
                canvas.gameObject.SetActive(true);
                if (!textures.TryGetValue(id, out var tex))
                    textures[id] = tex = GradientTexture(top, bottom);
                image.texture = tex;
                SetStars(id == "twilight" || id == "forest");
            }

            static void SetStars(bool on)
            {
                var stars = Object.FindFirstObjectByType<StarfieldBackground>(FindObjectsInactive.Include);
                if (stars != null) stars.gameObject.SetActive(on);
            }

            static (Color, Color) Gradient(string id)
            {
                switch (id)
                {
                    case "sunset": return (Hex(0x3A2350), Hex(0xC2603A));
                    case "twilight": return (Hex(0x0E1638), Hex(0x3A4F8A));
                    case "forest": return (Hex(0x06120C), Hex(0x1C3A28));
                    case "dawn": return (Hex(0x6F8FB8), Hex(0xE8C9A8));
                    case "dark": return (Hex(0x08080A), Hex(0x111114));
                    default: return (Hex(0x0A0F24), Hex(0x0A0F24));
                }
            }

            /// Bilinear filtering smooths the gradient on screen.
            static Texture2D GradientTexture(Color top, Color bottom)
            {
                const int h = 64;
                var tex = new Texture2D(1, h, TextureFormat.RGBA32, false)
                {
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Bilinear,
                    name = "Backdrop gradient",
                };
                for (int y = 0; y < h; y++)
                {
                    // y is measured from the bottom.
                    float t = y / (float)(h - 1);
                    tex.SetPixel(0, y, Color.Lerp(bottom, top, Mathf.SmoothStep(0f, 1f, t)));
                }
                tex.Apply(false);
                return tex;
            }

            /// One colour standing in for a backdrop, for thumbnails.
            public static Color FlatColour(string id)
            {
                if (id == "night") return new Color(0.07450981f, 0.09803922f, 0.14509805f, 1f);
                (Color top, Color bottom) = Gradient(id);
                return Color.Lerp(bottom, top, 0.35f);
            }
        }
    }
}
