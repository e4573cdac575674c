using UnityEngine;

namespace NorsaVia.Room
{
    /// <summary>
    /// Stars behind the isometric room: small dots on a sheet that stays just
    /// inside the main camera's far plane and covers its view, each one twinkling
    /// at its own pace. RoomLooks switches it off for backdrops without stars.
    /// </summary>
    public class StarfieldBackground : MonoBehaviour
    {
        private const int StarCount = 180;

        private SpriteRenderer[] stars;
        private float[] phase;
        private static Sprite dot;

        void Awake()
        {
            stars = new SpriteRenderer[StarCount];
            phase = new float[StarCount];
            var random = new System.Random(1207);
            for (int i = 0; i < StarCount; i++)
            {
                var go = new GameObject("Star");
                go.transform.SetParent(transform, false);
                // Spread over a unit square; LateUpdate scales the sheet to the view.
                go.transform.localPosition = new Vector3((float)random.NextDouble() - 0.5f, (float)random.NextDouble() - 0.5f, 0f);
                float size = 0.002f + 0.004f * (float)random.NextDouble();
                go.transform.localScale = new Vector3(size, size, 1f);
                var sr = go.AddComponent<SpriteRenderer>();
                sr.sprite = Dot();
                sr.sortingOrder = -1000;
                stars[i] = sr;
                phase[i] = (float)random.NextDouble() * Mathf.PI * 2f;
            }
        }

        void LateUpdate()
        {
            Camera cam = Camera.main;
            if (cam == null) return;
            Transform view = cam.transform;
            transform.position = view.position + view.forward * (cam.farClipPlane * 0.95f);
            transform.rotation = view.rotation;
            float height = cam.orthographicSize * 2f;
            transform.localScale = new Vector3(height * cam.aspect, height, 1f);

            float t = Time.time;
            for (int i = 0; i < stars.Length; i++)
                stars[i].color = new Color(1f, 1f, 1f, 0.45f + 0.45f * Mathf.Sin(t * 0.8f + phase[i]));
        }

        /// <summary>A soft round dot, drawn once.</summary>
        private static Sprite Dot()
        {
            if (dot != null) return dot;
            const int size = 8;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "Star" };
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float dx = (x + 0.5f) / size * 2f - 1f, dy = (y + 0.5f) / size * 2f - 1f;
                    float a = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }
            tex.Apply(false);
            dot = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), size);
            return dot;
        }
    }
}
