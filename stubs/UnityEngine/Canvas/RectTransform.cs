// Stand-in for Unity's RectTransform: a Transform whose rect comes from anchors, pivot, size and the parent's rect.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Position, size, anchors and pivot of a UI rectangle. localPosition stays the stored position (as in Unity);
    /// anchoredPosition is read from it against the parent's rect. When this rect changes size, the children keep
    /// their anchoredPosition, so their localPosition follows the new parent rect.
    /// </summary>
    public class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        private Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        private Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        private Vector2 m_Pivot = new Vector2(0.5f, 0.5f);
        private Vector2 m_SizeDelta = new Vector2(100f, 100f);

        public Vector2 anchorMin
        {
            get { return m_AnchorMin; }
            set
            {
                if (m_AnchorMin == value) return;
                Vector2 ap = anchoredPosition;
                ChangeRect(() => m_AnchorMin = value);
                anchoredPosition = ap;
            }
        }

        public Vector2 anchorMax
        {
            get { return m_AnchorMax; }
            set
            {
                if (m_AnchorMax == value) return;
                Vector2 ap = anchoredPosition;
                ChangeRect(() => m_AnchorMax = value);
                anchoredPosition = ap;
            }
        }

        public Vector2 pivot
        {
            get { return m_Pivot; }
            set
            {
                if (m_Pivot == value) return;
                Vector2 ap = anchoredPosition;
                ChangeRect(() => m_Pivot = value);
                anchoredPosition = ap;
            }
        }

        /// <summary>The rect's size minus the size of the anchor rect; a root canvas's rect is driven by the screen.</summary>
        public Vector2 sizeDelta
        {
            get
            {
                Vector2 driven;
                if (DrivenSize(out driven)) return driven;
                return m_SizeDelta;
            }
            set
            {
                if (m_SizeDelta == value) return;
                ChangeRect(() => m_SizeDelta = value);
            }
        }

        /// <summary>The pivot's position relative to the anchor reference point.</summary>
        public Vector2 anchoredPosition
        {
            get
            {
                Vector3 lp = localPosition;
                Vector2 r = AnchorReference(ParentRect());
                return new Vector2(lp.x - r.x, lp.y - r.y);
            }
            set
            {
                Vector2 r = AnchorReference(ParentRect());
                localPosition = new Vector3(r.x + value.x, r.y + value.y, localPosition.z);
            }
        }

        public Vector3 anchoredPosition3D
        {
            get { Vector2 ap = anchoredPosition; return new Vector3(ap.x, ap.y, localPosition.z); }
            set { anchoredPosition = new Vector2(value.x, value.y); Vector3 lp = localPosition; localPosition = new Vector3(lp.x, lp.y, value.z); }
        }

        /// <summary>Lower-left corner relative to the lower-left anchor.</summary>
        public Vector2 offsetMin
        {
            get
            {
                Vector2 ap = anchoredPosition, sd = sizeDelta;
                return new Vector2(ap.x - sd.x * m_Pivot.x, ap.y - sd.y * m_Pivot.y);
            }
            set
            {
                Vector2 o = offsetMin;
                Vector2 d = new Vector2(value.x - o.x, value.y - o.y);
                Vector2 ap = anchoredPosition, sd = sizeDelta;
                sizeDelta = new Vector2(sd.x - d.x, sd.y - d.y);
                anchoredPosition = new Vector2(ap.x + d.x * (1f - m_Pivot.x), ap.y + d.y * (1f - m_Pivot.y));
            }
        }

        /// <summary>Upper-right corner relative to the upper-right anchor.</summary>
        public Vector2 offsetMax
        {
            get
            {
                Vector2 ap = anchoredPosition, sd = sizeDelta;
                return new Vector2(ap.x + sd.x * (1f - m_Pivot.x), ap.y + sd.y * (1f - m_Pivot.y));
            }
            set
            {
                Vector2 o = offsetMax;
                Vector2 d = new Vector2(value.x - o.x, value.y - o.y);
                Vector2 ap = anchoredPosition, sd = sizeDelta;
                sizeDelta = new Vector2(sd.x + d.x, sd.y + d.y);
                anchoredPosition = new Vector2(ap.x + d.x * m_Pivot.x, ap.y + d.y * m_Pivot.y);
            }
        }

        /// <summary>The rectangle in local space: its origin is the lower-left corner relative to the pivot.</summary>
        public Rect rect
        {
            get
            {
                Vector2 size = Size(ParentRect());
                return new Rect(-m_Pivot.x * size.x, -m_Pivot.y * size.y, size.x, size.y);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Rect pr = ParentRect();
            Vector2 sd = sizeDelta;
            if (axis == Axis.Horizontal) sd.x = size - pr.width * (m_AnchorMax.x - m_AnchorMin.x);
            else sd.y = size - pr.height * (m_AnchorMax.y - m_AnchorMin.y);
            sizeDelta = sd;
        }

        /// <summary>Corners in local space: bottom-left, top-left, top-right, bottom-right.</summary>
        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
        }

        /// <summary>Corners in world space: bottom-left, top-left, top-right, bottom-right.</summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            Canvas.PlaceRootOf(this);
            GetLocalCorners(fourCornersArray);
            for (int i = 0; i < 4; i++) fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
        }

        internal override void CopyExtraValuesFrom(Transform other)
        {
            RectTransform o = other as RectTransform;
            if (o == null) return;
            m_AnchorMin = o.m_AnchorMin;
            m_AnchorMax = o.m_AnchorMax;
            m_Pivot = o.m_Pivot;
            m_SizeDelta = o.m_SizeDelta;
        }

        private Vector2 Size(Rect parentRect)
        {
            Vector2 driven;
            if (DrivenSize(out driven)) return driven;
            return new Vector2((m_AnchorMax.x - m_AnchorMin.x) * parentRect.width + m_SizeDelta.x,
                (m_AnchorMax.y - m_AnchorMin.y) * parentRect.height + m_SizeDelta.y);
        }

        private Rect ParentRect()
        {
            RectTransform p = parent as RectTransform;
            return p != null ? p.rect : new Rect(0f, 0f, 0f, 0f);
        }

        private Vector2 AnchorReference(Rect pr)
        {
            return new Vector2(pr.xMin + pr.width * (m_AnchorMin.x + (m_AnchorMax.x - m_AnchorMin.x) * m_Pivot.x),
                pr.yMin + pr.height * (m_AnchorMin.y + (m_AnchorMax.y - m_AnchorMin.y) * m_Pivot.y));
        }

        /// <summary>A root screen-space canvas is as large as the screen divided by its scale factor.</summary>
        private bool DrivenSize(out Vector2 size)
        {
            Canvas c = GetComponent<Canvas>();
            if (c != null && c.DrivesRect)
            {
                float s = c.scaleFactor <= 0f ? 1f : c.scaleFactor;
                size = new Vector2(Screen.width / s, Screen.height / s);
                return true;
            }
            size = Vector2.zero;
            return false;
        }

        /// <summary>
        /// Runs a change of this rect while every descendant keeps its anchoredPosition, as Unity keeps the stored
        /// anchored values when a parent rect is resized.
        /// </summary>
        internal void ChangeRect(System.Action change)
        {
            List<RectTransform> kids = new List<RectTransform>();
            List<Vector2> kept = new List<Vector2>();
            Collect(this, kids, kept);
            change();
            for (int i = 0; i < kids.Count; i++) kids[i].anchoredPosition = kept[i];
        }

        private static void Collect(Transform t, List<RectTransform> kids, List<Vector2> kept)
        {
            for (int i = 0; i < t.childCount; i++)
            {
                RectTransform c = t.GetChild(i) as RectTransform;
                if (c == null) continue;
                kids.Add(c);
                kept.Add(c.anchoredPosition);
                Collect(c, kids, kept);
            }
        }
    }
}
