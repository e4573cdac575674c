// Stand-in for Unity's ScrollRect.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// Moves its content inside its viewport with the wheel or a drag. The normalized positions come from where the
    /// content's rect lies against the viewport's rect, as in Unity (0 = bottom/left, 1 = top/right).
    /// </summary>
    public class ScrollRect : UIBehaviour, IScrollHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        public enum MovementType { Unrestricted = 0, Elastic = 1, Clamped = 2 }
        public enum ScrollbarVisibility { Permanent = 0, AutoHide = 1, AutoHideAndExpandViewport = 2 }
        public class ScrollRectEvent : UnityEvent<Vector2> { }

        private Vector2 m_DragStartPointer;
        private Vector2 m_DragStartContent;

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        /// <summary>
        /// inertia and decelerationRate are stored but never read: unlike Unity, where content
        /// keeps gliding after a drag, the content here stops as soon as the drag ends.
        /// </summary>
        public bool inertia { get; set; } = true;
        public float decelerationRate { get; set; } = 0.135f;
        public float scrollSensitivity { get; set; } = 1f;
        /// <summary>
        /// verticalScrollbar and verticalScrollbarVisibility are only stored: unlike Unity, the
        /// stub neither moves this scrollbar with the content nor reads its value back.
        /// </summary>
        public Scrollbar verticalScrollbar { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
        public ScrollRectEvent onValueChanged { get; set; } = new ScrollRectEvent();

        private RectTransform viewRect
        {
            get { return viewport != null ? viewport : transform as RectTransform; }
        }

        public float verticalNormalizedPosition
        {
            get { return GetNormalized(1); }
            set { SetNormalized(value, 1); }
        }


        /// <summary>Content here moves only when scrolled or dragged, so there is no momentum to stop.</summary>
        public void StopMovement()
        {
        }

        public virtual void OnScroll(PointerEventData data)
        {
            if (!IsActive() || content == null) return;
            Vector2 delta = data.scrollDelta;
            delta.y *= -1f;
            if (vertical && !horizontal && Mathf.Abs(delta.x) > Mathf.Abs(delta.y)) delta.y = delta.x;
            if (horizontal && !vertical && Mathf.Abs(delta.y) > Mathf.Abs(delta.x)) delta.x = delta.y;
            if (!horizontal) delta.x = 0f;
            if (!vertical) delta.y = 0f;
            Move(content.anchoredPosition + delta * scrollSensitivity);
        }

        public virtual void OnBeginDrag(PointerEventData eventData)
        {
            // Unlike Unity, which ignores drags with any button but the left, this stub drags with
            // any pointer button.
            if (!IsActive() || content == null) return;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(viewRect, eventData.position, eventData.pressEventCamera, out m_DragStartPointer);
            m_DragStartContent = content.anchoredPosition;
        }

        public virtual void OnDrag(PointerEventData eventData)
        {
            if (!IsActive() || content == null) return;
            Vector2 local;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(viewRect, eventData.position, eventData.pressEventCamera, out local)) return;
            Vector2 pos = m_DragStartContent + (local - m_DragStartPointer);
            if (!horizontal) pos.x = content.anchoredPosition.x;
            if (!vertical) pos.y = content.anchoredPosition.y;
            Move(pos);
        }

        public virtual void OnEndDrag(PointerEventData eventData)
        {
        }

        /// <summary>Puts the content at pos, kept inside the viewport unless the movement is unrestricted.</summary>
        private void Move(Vector2 pos)
        {
            Vector2 before = content.anchoredPosition;
            content.anchoredPosition = pos;
            // Elastic is treated like Clamped: the content is snapped back at once, whereas Unity
            // lets it overshoot during a drag and springs it back over the following frames.
            if (movementType != MovementType.Unrestricted)
            {
                Vector2 off = Overflow();
                content.anchoredPosition = content.anchoredPosition + off;
            }
            // This fires at once on each move, while Unity fires onValueChanged from LateUpdate,
            // at most once per frame.
            if (content.anchoredPosition != before) onValueChanged.Invoke(new Vector2(GetNormalized(0), GetNormalized(1)));
        }

        /// <summary>How far the content must move to cover the viewport as far as it can.</summary>
        private Vector2 Overflow()
        {
            Bounds v, c;
            ContentBounds(out v, out c);
            Vector2 off = Vector2.zero;
            for (int axis = 0; axis < 2; axis++)
            {
                float cmin = c.min[axis], cmax = c.max[axis], vmin = v.min[axis], vmax = v.max[axis];
                if (cmax - cmin < vmax - vmin)
                {
                    // Content smaller than the view counts as view-sized, around its pivot, as Unity does.
                    float excess = (vmax - vmin) - (cmax - cmin);
                    float centre = (cmin + cmax) * 0.5f - excess * (content.pivot[axis] - 0.5f);
                    cmin = centre - (vmax - vmin) * 0.5f;
                    cmax = centre + (vmax - vmin) * 0.5f;
                }
                if (cmin > vmin) off[axis] = vmin - cmin;
                else if (cmax < vmax) off[axis] = vmax - cmax;
            }
            return off;
        }

        private float GetNormalized(int axis)
        {
            if (content == null) return 0f;
            Bounds v, c;
            ContentBounds(out v, out c);
            float size = c.size[axis] - v.size[axis];
            if (size <= 0f) return v.min[axis] > c.min[axis] ? 1f : 0f;
            return (v.min[axis] - c.min[axis]) / size;
        }

        private void SetNormalized(float value, int axis)
        {
            if (content == null) return;
            Bounds v, c;
            ContentBounds(out v, out c);
            float hidden = c.size[axis] - v.size[axis];
            float contentMin = v.min[axis] - value * hidden;
            float offset = contentMin - c.min[axis];
            if (Mathf.Abs(offset) <= 0.01f) return;
            Vector2 ap = content.anchoredPosition;
            ap[axis] += offset;
            content.anchoredPosition = ap;
            onValueChanged.Invoke(new Vector2(GetNormalized(0), GetNormalized(1)));
        }

        /// <summary>The viewport's rect and the content's rect, both in the viewport's local space.</summary>
        private void ContentBounds(out Bounds view, out Bounds contentBounds)
        {
            RectTransform vr = viewRect;
            Rect r = vr.rect;
            view = new Bounds(new Vector3(r.center.x, r.center.y, 0f), new Vector3(r.width, r.height, 0f));
            Vector3[] corners = new Vector3[4];
            content.GetWorldCorners(corners);
            Vector3 min = new Vector3(float.MaxValue, float.MaxValue, 0f), max = new Vector3(float.MinValue, float.MinValue, 0f);
            foreach (Vector3 w in corners)
            {
                Vector3 p = vr.InverseTransformPoint(w);
                min = Vector3.Min(min, new Vector3(p.x, p.y, 0f));
                max = Vector3.Max(max, new Vector3(p.x, p.y, 0f));
            }
            contentBounds = new Bounds((min + max) * 0.5f, max - min);
        }
    }
}
