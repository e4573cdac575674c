// Stand-in for Unity's UI graphics: Graphic, MaskableGraphic, Image, RawImage, Mask, RectMask2D.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>A hit-test filter on an object: a raycast below it must also pass this.</summary>
    public interface ICanvasRaycastFilter
    {
        bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera);
    }

    /// <summary>Something drawn on a canvas: keeps its colour and whether raycasts can hit it.</summary>
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        private Color m_Color = Color.white;
        private CanvasRenderer m_CanvasRenderer;
        private Material m_Material;

        public virtual Color color
        {
            get { return m_Color; }
            set { m_Color = value; }
        }

        public virtual bool raycastTarget { get; set; } = true;

        public RectTransform rectTransform
        {
            get { return transform as RectTransform; }
        }

        public Canvas canvas
        {
            get { return GetComponentInParent<Canvas>(); }
        }

        public CanvasRenderer canvasRenderer
        {
            get
            {
                if (m_CanvasRenderer == null)
                {
                    m_CanvasRenderer = GetComponent<CanvasRenderer>();
                    if (m_CanvasRenderer == null) m_CanvasRenderer = gameObject.AddComponent<CanvasRenderer>();
                }
                return m_CanvasRenderer;
            }
        }

        public virtual Material material
        {
            get { return m_Material; }
            set { m_Material = value; }
        }

        public virtual Texture mainTexture
        {
            get { return null; }
        }

        /// <summary>Tints the canvas renderer toward the colour (at once here; no tween runs), keeping its alpha unless useAlpha.</summary>
        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha)
        {
            CanvasRenderer cr = canvasRenderer;
            cr.SetColor(useAlpha ? targetColor : new Color(targetColor.r, targetColor.g, targetColor.b, cr.m_Color.a));
        }

        /// <summary>
        /// True when the point may hit this graphic: every enabled CanvasGroup above blocks raycasts and every
        /// raycast filter above (masks) lets the point through.
        /// </summary>
        public virtual bool Raycast(Vector2 sp, Camera eventCamera)
        {
            if (!isActiveAndEnabled) return false;
            if (!CanvasGroup.AllowsRaycasts(gameObject)) return false;
            for (Transform t = transform; t != null; t = t.parent)
            {
                foreach (Component c in t.GetComponents<Component>())
                {
                    ICanvasRaycastFilter f = c as ICanvasRaycastFilter;
                    if (f == null) continue;
                    Behaviour b = c as Behaviour;
                    if (b != null && !b.isActiveAndEnabled) continue;
                    if (!f.IsRaycastLocationValid(sp, eventCamera)) return false;
                }
            }
            return true;
        }
    }

    /// <summary>A graphic that a Mask or RectMask2D above it can clip.</summary>
    public abstract class MaskableGraphic : Graphic
    {
    }

    /// <summary>Shows a sprite, simple, sliced, tiled or filled; its preferred size is the sprite's (its borders when sliced or tiled).</summary>
    public class Image : MaskableGraphic, ILayoutElement
    {
        public enum Type { Simple = 0, Sliced = 1, Tiled = 2, Filled = 3 }
        public enum FillMethod { Horizontal = 0, Vertical = 1, Radial90 = 2, Radial180 = 3, Radial360 = 4 }

        private float m_FillAmount = 1f;

        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        public bool preserveAspect { get; set; }

        public float fillAmount
        {
            get { return m_FillAmount; }
            set { m_FillAmount = Mathf.Clamp01(value); }
        }

        public override Texture mainTexture
        {
            get { return sprite != null ? sprite.texture : null; }
        }

        public float minWidth { get { return 0f; } }
        public float minHeight { get { return 0f; } }
        public float flexibleWidth { get { return -1f; } }
        public float flexibleHeight { get { return -1f; } }
        public int layoutPriority { get { return 0; } }
        public void CalculateLayoutInputHorizontal() { }
        public void CalculateLayoutInputVertical() { }

        public float preferredWidth
        {
            get { return PreferredSize(0); }
        }

        public float preferredHeight
        {
            get { return PreferredSize(1); }
        }

        /// <summary>Sprite pixels at the canvas's 100 reference pixels per unit.</summary>
        private float PreferredSize(int axis)
        {
            if (sprite == null || sprite.pixelsPerUnit <= 0f) return 0f;
            float scale = 100f / sprite.pixelsPerUnit;
            if (type == Type.Sliced || type == Type.Tiled)
            {
                Vector4 b = sprite.border;
                return (axis == 0 ? b.x + b.z : b.y + b.w) * scale;
            }
            return (axis == 0 ? sprite.rect.width : sprite.rect.height) * scale;
        }
    }

    /// <summary>Shows a texture, or the part of it that uvRect names.</summary>
    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);

        public override Texture mainTexture
        {
            get { return texture; }
        }
    }

    /// <summary>Clips its children to the shape of its own graphic; raycasts outside its rect miss them.</summary>
    [RequireComponent(typeof(RectTransform))]
    public class Mask : UIBehaviour, ICanvasRaycastFilter
    {
        public bool showMaskGraphic { get; set; } = true;

        public virtual bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera)
        {
            return RectTransformUtility.RectangleContainsScreenPoint(transform as RectTransform, sp, eventCamera);
        }
    }

    /// <summary>Clips its children to its rect; raycasts outside its rect miss them.</summary>
    [RequireComponent(typeof(RectTransform))]
    public class RectMask2D : UIBehaviour, ICanvasRaycastFilter
    {
        public virtual bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera)
        {
            return RectTransformUtility.RectangleContainsScreenPoint(transform as RectTransform, sp, eventCamera);
        }
    }
}
