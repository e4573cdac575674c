// Stand-in for Unity's GraphicRaycaster and CanvasScaler.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// Hits the graphics of its canvas (not those of a nested canvas) that are raycast targets and contain the
    /// point, deepest-drawn first.
    /// </summary>
    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : BaseRaycaster
    {
        private Canvas canvas
        {
            get { return GetComponent<Canvas>(); }
        }

        public override Camera eventCamera
        {
            get
            {
                Canvas c = canvas;
                // Only a world-space canvas yields a camera here. Unity also returns the
                // worldCamera of a Screen Space - Camera canvas that has one set, but this stub
                // returns null for it.
                if (c == null || c.rootCanvasMode != RenderMode.WorldSpace) return null;
                return c.worldCamera != null ? c.worldCamera : Camera.main;
            }
        }

        internal override int sortOrderPriority
        {
            get
            {
                Canvas c = canvas;
                return c != null && c.rootCanvasMode == RenderMode.ScreenSpaceOverlay ? c.sortingOrder : int.MinValue;
            }
        }

        /// <summary>
        /// Unlike Unity's GraphicRaycaster, this stub checks no blocking objects and does not skip
        /// reversed (back-facing) graphics. Its results carry no distance or sorting layer.
        /// </summary>
        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            Canvas c = canvas;
            if (c == null || !c.isActiveAndEnabled) return;
            Camera cam = eventCamera;
            List<Graphic> drawn = new List<Graphic>();
            Collect(transform, c, drawn);
            List<RaycastResult> mine = new List<RaycastResult>();
            for (int depth = 0; depth < drawn.Count; depth++)
            {
                Graphic g = drawn[depth];
                if (!g.raycastTarget || !g.isActiveAndEnabled) continue;
                if (!RectTransformUtility.RectangleContainsScreenPoint(g.rectTransform, eventData.position, cam)) continue;
                if (!g.Raycast(eventData.position, cam)) continue;
                mine.Add(new RaycastResult
                {
                    gameObject = g.gameObject,
                    module = this,
                    depth = depth,
                    sortingOrder = c.sortingOrder,
                    screenPosition = eventData.position
                });
            }
            mine.Sort((a, b) => b.depth.CompareTo(a.depth));
            for (int i = 0; i < mine.Count; i++)
            {
                RaycastResult r = mine[i];
                r.index = resultAppendList.Count;
                resultAppendList.Add(r);
            }
        }

        /// <summary>The canvas's graphics in drawing order (parents before children, siblings in order).</summary>
        private static void Collect(Transform t, Canvas owner, List<Graphic> drawn)
        {
            if (!t.gameObject.activeInHierarchy) return;
            Canvas own = t.GetComponent<Canvas>();
            if (own != null && own != owner && own.enabled) return;
            foreach (Graphic g in t.GetComponents<Graphic>()) drawn.Add(g);
            for (int i = 0; i < t.childCount; i++) Collect(t.GetChild(i), owner, drawn);
        }
    }

    /// <summary>Sets its canvas's scale factor: constant, or from the screen size against a reference resolution.</summary>
    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize = 0, ScaleWithScreenSize = 1, ConstantPhysicalSize = 2 }

        private ScaleMode m_UiScaleMode = ScaleMode.ConstantPixelSize;
        private Vector2 m_ReferenceResolution = new Vector2(800f, 600f);
        private float m_MatchWidthOrHeight;
        private float m_ScaleFactor = 1f;

        public ScaleMode uiScaleMode
        {
            get { return m_UiScaleMode; }
            set { m_UiScaleMode = value; Handle(); }
        }

        public Vector2 referenceResolution
        {
            get { return m_ReferenceResolution; }
            set { m_ReferenceResolution = value; Handle(); }
        }

        public float matchWidthOrHeight
        {
            get { return m_MatchWidthOrHeight; }
            set { m_MatchWidthOrHeight = value; Handle(); }
        }

        public float scaleFactor
        {
            get { return m_ScaleFactor; }
            set { m_ScaleFactor = Mathf.Max(0.01f, value); Handle(); }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            Handle();
        }

        protected virtual void Update()
        {
            Handle();
        }

        /// <summary>Applies the scale to a root canvas (Unity's expand mode: log-lerp of width and height ratios).</summary>
        private void Handle()
        {
            Canvas c = GetComponent<Canvas>();
            if (c == null || !c.isRootCanvas || c.renderMode == RenderMode.WorldSpace) return;
            float s = m_ScaleFactor;
            // ConstantPhysicalSize gets no handling of its own here and keeps scaleFactor. Unity
            // derives that mode's scale from the screen DPI.
            if (m_UiScaleMode == ScaleMode.ScaleWithScreenSize)
            {
                float lw = Mathf.Log(Screen.width / m_ReferenceResolution.x, 2f);
                float lh = Mathf.Log(Screen.height / m_ReferenceResolution.y, 2f);
                s = Mathf.Pow(2f, Mathf.Lerp(lw, lh, m_MatchWidthOrHeight));
            }
            if (!Mathf.Approximately(c.scaleFactor, s)) c.scaleFactor = s;
        }
    }
}
