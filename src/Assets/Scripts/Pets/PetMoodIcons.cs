using System.Collections.Generic;
using UnityEngine;

namespace NorsaVia.Pets
{
    // Procedural mood bubbles, so no asset files are involved. Sprites
    // are cached per mood for the whole session.
    public static class PetMoodIcons
    {
        const int Size = 64;
        static readonly Dictionary<string, Sprite> cache = new Dictionary<string, Sprite>();
        static readonly Color Clear = new Color(0, 0, 0, 0);
        static readonly Color White = Color.white;

        public static Sprite Get(string feeling)
        {
            if (cache.TryGetValue(feeling, out var hit) && hit != null) return hit;
            var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode   = TextureWrapMode.Clamp
            };
            var pixels = new Color32[Size * Size];
            for (int y = 0; y < Size; y++)
            for (int x = 0; x < Size; x++)
            {
                // each pixel is averaged from a 3x3 grid of samples, so every jagged edge
                // comes out soft instead of stepped
                float r = 0, g = 0, b = 0, a = 0;
                for (int suby = 0; suby < 3; suby++)
                for (int subx = 0; subx < 3; subx++)
                {
                    float px = (x + (subx + .5f) / 3f) / Size * 2f - 1f;
                    float py = (y + (suby + .5f) / 3f) / Size * 2f - 1f;
                    var c = Sample(feeling, px, py);
                    r += c.r * c.a;
                    g += c.g * c.a;
                    b += c.b * c.a;
                    a += c.a;
                }
                pixels[y * Size + x] = a <= 0f ? new Color32(0, 0, 0, 0)
                                               : (Color32)new Color(r / a, g / a, b / a, a / 9f);
            }
            tex.SetPixels32(pixels);
            tex.Apply(false, true);
            var sp = Sprite.Create(tex, new Rect(0, 0, Size, Size), new Vector2(.5f, .5f), Size);
            cache[feeling] = sp;
            return sp;
        }

        static Color Sample(string feeling, float u, float v)
        {
            switch (feeling)
            {
                case "heart": return Heart(u, v, new Color(.95f, .27f, .38f));
                case "star":  return Star(u, v, new Color(1f, .78f, .2f));
                default:      return Angry(u, v);
            }
        }

        // heart curve: (x^2+y^2-1)^3 - x^2*y^3 <= 0  (y pointing up)
        static bool InHeart(float u, float v, float scale)
        {
            float x = u / scale * 1.25f, y = (v + .12f) / scale * 1.25f, a = x * x + y * y - 1f;
            return a * a * a - x * x * y * y * y <= 0f;
        }

        static Color Heart(float u, float v, Color fill)
        {
            if (InHeart(u, v, .80f)) return fill;
            if (InHeart(u, v, .95f)) return White;       // outline ring
            return Clear;
        }

        // five-pointed star: boundary radius alternates between the outer and inner radius
        static bool InStar(float u, float v, float outer)
        {
            float a = Mathf.Atan2(u, v), r = Mathf.Sqrt(u * u + v * v);
            float k = Mathf.PI * 2f / 5f;
            float d = Mathf.Abs(Mathf.Repeat(a + k / 2f, k) - k / 2f) / (k / 2f);   // 0 at an outer point, 1 between two
            float boundary = Mathf.Lerp(outer, outer * .5f, d);
            return r <= boundary;
        }

        static Color Star(float u, float v, Color fill)
        {
            if (InStar(u, v, .78f)) return fill;
            if (InStar(u, v, .96f)) return White;
            return Clear;
        }

        // round red badge with two slanted (angry) brows, two eyes and a frowning mouth
        static Color Angry(float u, float v)
        {
            float r = Mathf.Sqrt(u * u + v * v);
            if (r > .94f) return Clear;                                          // outside the badge
            if (r > .80f) return White;                                          // outline ring
            float ax = Mathf.Abs(u);
            bool frown = ax > .12f && ax < .58f
                      && Mathf.Abs(v - (.12f + ax * .55f)) < .075f;              // the slanted brows
            bool eye = (ax - .32f) * (ax - .32f) + (v - .05f) * (v - .05f) < .008f;
            float dd = Mathf.Sqrt(u * u + (v + .62f) * (v + .62f));              // arc of the mouth
            bool control = v > -.45f && Mathf.Abs(dd - .30f) < .055f && ax < .30f;
            bool any = frown || eye || control;
            return any ? new Color(.25f, .05f, .05f) : new Color(.9f, .25f, .2f);
        }
    }
}
