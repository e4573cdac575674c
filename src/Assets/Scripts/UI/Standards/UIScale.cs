using UnityEngine;

namespace NorsaVia.UI
{
    /// Resolution-independent pixel scaling for the app's IMGUI windows,
    /// by screen height: factor 1 on screens 700–1099 tall; smaller screens
    /// shrink windows, taller screens grow them slightly.
    public static class UIScale
    {
        public static float Factor
        {
            get
            {
                int h = Screen.height;
                if (h < 700) return 0.7f;
                if (h < 1100) return 1f;
                return 1.3f;
            }
        }

        public static float S(float px) => px * Factor;

        public static int Font(int baseSize) =>
            Mathf.Max(8, Mathf.RoundToInt(baseSize * Factor));

        public static Rect ScaledRect(float x, float y, float w, float h)
        {
            float f = Factor;
            return new Rect(x * f, y * f, w * f, h * f);
        }
    }
}
