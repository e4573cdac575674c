using UnityEngine;
using UnityEngine.UI;

namespace NorsaVia.UI
{
    /// <summary>The live glass tier. Material provider and rounded glass mask sprites. One material per tint choice,
    /// kept for the play session and not destroyed on UI rebuilds.</summary>
    public static class MidnightGlassUI
    {
        public const string ShaderName = "UI/MidnightGlass";

        /// <summary>Default glass tint, and a darker, more opaque one for the strong tier.</summary>
        public static readonly Color GlassTint = new Color32(22, 30, 62, 209);
        public static readonly Color GlassStrongTint = new Color32(18, 25, 54, 220);

        private static Material glassBar;
        private static Material glassStrong;

        /// <summary>The shared glass material for the two surface classes: regular (bars, home card) and
        /// strong (modal cards). Created on first use, one per tint.</summary>
        public static Material Material(bool strong)
        {
            if (strong)
            {
                if (glassStrong == null) glassStrong = MakeMaterial(GlassStrongTint);
                return glassStrong;
            }
            if (glassBar == null) glassBar = MakeMaterial(GlassTint);
            return glassBar;
        }

        private static Material MakeMaterial(Color tint)
        {
            var shader = Shader.Find(ShaderName);
            if (shader == null)
            {
                Debug.LogWarning("[MidnightGlass] Shader not found: " + ShaderName);
                return null;
            }
            var material = new Material(shader) { name = shader.name + " " + (tint == GlassStrongTint ? "strong" : "bar") };
            material.SetColor("_Tint", tint);
            material.SetFloat("_Saturation", 1.6f);
            material.SetColor("_Edge", new Color(1f, 1f, 1f, 0.18f));
            material.SetColor("_Highlight", new Color(1f, 1f, 1f, 0.30f));
            material.SetFloat("_Sheen", 0.10f);
            return material;
        }

        // MARK: - Mask

        private static readonly System.Collections.Generic.Dictionary<int, Sprite> maskCache = new System.Collections.Generic.Dictionary<int, Sprite>();

        /// <summary>A 9-sliced rounded-rect sprite, for an Image whose material is the MidnightGlass Material. Alpha holds
        /// the coverage, red an edge ramp and green a thin band near the top. Cached per radius.</summary>
        public static Sprite MaskSprite(int radius)
        {
            if (maskCache.TryGetValue(radius, out var cached) && cached != null) return cached;
            int size = CafeUI.SR(64);
            int r = CafeUI.SR(radius);
            int aa = CafeUI.SR(1);
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            var px = new Color32[size * size];
            int cen = size / 2 - 1;
            float rr = CafeUI.SR(radius);
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = x - cen;
                    float dy = y - cen;
                    float qx = Mathf.Abs(dx) - (cen - rr);
                    float qy = Mathf.Abs(dy) - (cen - rr);
                    float cx = Mathf.Max(qx, 0f);
                    float cy = Mathf.Max(qy, 0f);
                    float sdf = Mathf.Sqrt(cx * cx + cy * cy) + Mathf.Min(Mathf.Max(qx, qy), 0f) - rr;
                    float coverage = Mathf.Clamp01(-sdf / 1.5f);
                    byte cov = (byte)(coverage * 255f);
                    byte filled = (byte)(Mathf.Clamp01((sdf + aa) / 1.5f + 0.5f) * cov);
                    float bandY = cen - dy;
                    bool band = bandY >= aa && bandY < 2 * aa;
                    byte open = band ? (byte)(Mathf.Clamp01(-(sdf + aa) / 1.5f) * 255f) : (byte)0;
                    px[y * size + x] = new Color32(filled, open, 0, cov);
                }
            }
            tex.SetPixels32(px);
            tex.Apply(false, true);
            var border = new Vector4(r, r, r, r);
            var sprite = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 400f, 0, SpriteMeshType.FullRect, border);
            sprite.name = "glass.mask.r" + radius;
            maskCache[radius] = sprite;
            return sprite;
        }

        /// <summary>Adds a rounded Image sized by its RectTransform, drawn with the shared glass Material. Does not touch
        /// the RectTransform (the caller already sized and anchored it for the surface it is building).</summary>
        public static Image GlassFill(RectTransform rect, int radius, bool strong = false)
        {
            var image = rect.gameObject.AddComponent<Image>();
            image.sprite = MaskSprite(radius);
            image.type = Image.Type.Sliced;
            image.material = Material(strong);
            image.raycastTarget = true;
            return image;
        }
    }
}
