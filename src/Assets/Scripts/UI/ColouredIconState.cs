using UnityEngine;
using UnityEngine.UI;

namespace NorsaVia.UI
{
    /// <summary>
    /// Keeps a coloured icon's own colours: a requested tint is reduced to a grey level (and a
    /// slight fade for dark tints), re-applied whenever something else recolours the image.
    /// </summary>
    public class ColouredIconState : MonoBehaviour
    {
        private Image img;
        private Color applied = new Color(-1f, -1f, -1f, -1f);
        private Color requested = Color.white;

        public void Bind(Image image)
        {
            img = image;
            requested = image.color;
            Apply();
        }

        void LateUpdate()
        {
            if (img == null) return;
            if (img.color != applied)
            {
                requested = img.color;
                Apply();
            }
        }

        void Apply()
        {
            float brightness = Mathf.Max(requested.r, Mathf.Max(requested.g, requested.b));
            float grey = Mathf.Lerp(0.55f, 1f, Mathf.InverseLerp(0.55f, 0.9f, brightness));
            float alpha = requested.a * Mathf.Lerp(0.7f, 1f, Mathf.InverseLerp(0.55f, 0.9f, brightness));
            applied = new Color(grey, grey, grey, alpha);
            img.color = applied;
        }
    }
}
