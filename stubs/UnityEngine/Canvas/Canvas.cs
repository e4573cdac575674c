// Stand-in for Unity's Canvas, CanvasGroup, CanvasRenderer and RenderMode.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay = 0,
        ScreenSpaceCamera = 1,
        WorldSpace = 2
    }

    /// <summary>
    /// The root of a UI tree. A root screen-space canvas covers the screen: its rect is the screen size divided by
    /// the scale factor, and it sits at the screen's centre scaled by the scale factor, so world space under it is
    /// screen pixels.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        private RenderMode m_RenderMode = RenderMode.ScreenSpaceOverlay;
        private float m_ScaleFactor = 1f;

        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public Camera worldCamera { get; set; }
        public float planeDistance { get; set; } = 100f;
        public string sortingLayerName { get; set; } = "Default";

        public RenderMode renderMode
        {
            get { return m_RenderMode; }
            set { m_RenderMode = value; }
        }

        public float scaleFactor
        {
            get { return m_ScaleFactor; }
            set
            {
                RectTransform rt = transform as RectTransform;
                if (rt != null) rt.ChangeRect(() => m_ScaleFactor = value);
                else m_ScaleFactor = value;
            }
        }

        /// <summary>True when no canvas sits above this one.</summary>
        internal bool isRootCanvas
        {
            get
            {
                Transform p = transform.parent;
                return p == null || p.GetComponentInParent<Canvas>() == null;
            }
        }

        /// <summary>The render mode of the topmost canvas above (or at) this one.</summary>
        internal RenderMode rootCanvasMode
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    Canvas c = t.GetComponent<Canvas>();
                    if (c != null) root = c;
                }
                return root.m_RenderMode;
            }
        }

        internal bool DrivesRect
        {
            get { return m_RenderMode != RenderMode.WorldSpace && isRootCanvas; }
        }

        /// <summary>Layout is applied as values are set here, so there is nothing left to flush.</summary>
        public static void ForceUpdateCanvases()
        {
        }

        /// <summary>Puts a root screen-space canvas at the screen's centre, scaled by its scale factor.</summary>
        internal void Place()
        {
            if (!DrivesRect) return;
            transform.position = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
            transform.localScale = new Vector3(m_ScaleFactor, m_ScaleFactor, m_ScaleFactor);
        }

        /// <summary>Places the root canvas above t, as Unity does before it draws; called before any world-space query of a rect.</summary>
        internal static void PlaceRootOf(Transform t)
        {
            Transform root = t;
            while (root.parent != null) root = root.parent;
            Canvas c = root.GetComponent<Canvas>();
            if (c != null) c.Place();
        }
    }

    /// <summary>Fades and locks a UI subtree: alpha, interactable and blocksRaycasts apply to the children too.</summary>
    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;

        /// <summary>False when an enabled group on go or above it is not interactable.</summary>
        internal static bool AllowsInteraction(GameObject go)
        {
            return Walk(go, g => g.interactable);
        }

        /// <summary>False when an enabled group on go or above it blocks no raycasts.</summary>
        internal static bool AllowsRaycasts(GameObject go)
        {
            return Walk(go, g => g.blocksRaycasts);
        }

        private static bool Walk(GameObject go, System.Func<CanvasGroup, bool> allows)
        {
            List<CanvasGroup> groups = new List<CanvasGroup>();
            for (Transform t = go.transform; t != null; t = t.parent)
            {
                groups.Clear();
                t.GetComponents(groups);
                foreach (CanvasGroup g in groups)
                {
                    if (g.enabled && !allows(g)) return false;
                }
            }
            return true;
        }
    }

    /// <summary>Draws a Graphic; here it only keeps the colour it is given.</summary>
    public sealed class CanvasRenderer : Component
    {
        internal Color m_Color = Color.white;

        public void SetColor(Color color) { m_Color = color; }
    }
}
