// Stand-in for Unity's EventSystem, input modules and EventTrigger.
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.EventSystems
{
    /// <summary>
    /// Keeps the selected object, raycasts the UI under a screen point, and each frame lets its input module turn
    /// the mouse into pointer events.
    /// </summary>
    public class EventSystem : UIBehaviour
    {
        private static readonly List<EventSystem> s_Systems = new List<EventSystem>();
        internal static readonly List<BaseRaycaster> s_Raycasters = new List<BaseRaycaster>();

        private GameObject m_Selected;
        private bool m_Selecting;
        private int m_OverFrame = -1;
        private Vector3 m_OverMouse;
        private bool m_Over;

        /// <summary>The first enabled event system.</summary>
        public static EventSystem current
        {
            get { return s_Systems.Count > 0 ? s_Systems[0] : null; }
        }

        public GameObject currentSelectedGameObject
        {
            get { return m_Selected; }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            s_Systems.Add(this);
        }

        protected override void OnDisable()
        {
            s_Systems.Remove(this);
            base.OnDisable();
        }

        protected virtual void Update()
        {
            if (current != this) return;
            // Only the first BaseInputModule on this object is processed. Unity's event system
            // ticks all of its modules and picks the one that should activate.
            BaseInputModule module = GetComponent<BaseInputModule>();
            if (module != null && module.isActiveAndEnabled) module.Process();
        }

        public void SetSelectedGameObject(GameObject selected)
        {
            SetSelectedGameObject(selected, new BaseEventData(this));
        }

        /// <summary>Deselects the old object and selects the new one, sending deselect and select events.</summary>
        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            // A call made while a selection is already in progress is dropped silently here. Unity
            // logs an error for it.
            if (m_Selecting || selected == m_Selected) return;
            m_Selecting = true;
            try
            {
                ExecuteEvents.Execute(m_Selected, pointer, ExecuteEvents.deselectHandler);
                m_Selected = selected;
                ExecuteEvents.Execute(m_Selected, pointer, ExecuteEvents.selectHandler);
            }
            finally
            {
                m_Selecting = false;
            }
        }

        /// <summary>Every raycaster's hits at the event's position, topmost first.</summary>
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            foreach (BaseRaycaster r in s_Raycasters.ToArray())
            {
                if (r != null && r.IsActive()) r.Raycast(eventData, raycastResults);
            }
            // Ranks only by sortOrderPriority, sortingOrder, depth and index. Unity's comparer
            // also weighs camera depth, render order, sorting layer and hit distance.
            raycastResults.Sort((a, b) =>
            {
                int s = b.module.sortOrderPriority.CompareTo(a.module.sortOrderPriority);
                if (s != 0) return s;
                s = b.sortingOrder.CompareTo(a.sortingOrder);
                if (s != 0) return s;
                s = b.depth.CompareTo(a.depth);
                if (s != 0) return s;
                return a.index.CompareTo(b.index);
            });
        }

        /// <summary>True when the mouse is over a UI object that a raycaster hits.</summary>
        public bool IsPointerOverGameObject()
        {
            // Unity answers from the pointer state of the frame, not with a new raycast for every caller.
            Vector3 m = Input.mousePosition;
            if (m_OverFrame == Time.frameCount && m_OverMouse == m) return m_Over;
            List<RaycastResult> hits = new List<RaycastResult>();
            RaycastAll(new PointerEventData(this) { position = new Vector2(m.x, m.y) }, hits);
            m_OverFrame = Time.frameCount;
            m_OverMouse = m;
            m_Over = hits.Count > 0;
            return m_Over;
        }

        /// <summary>Forgets every event system and raycaster (the engine's reset).</summary>
        internal static void ResetAll()
        {
            s_Systems.Clear();
            s_Raycasters.Clear();
        }
    }

    /// <summary>Turns input into UI events for the event system on the same object.</summary>
    public abstract class BaseInputModule : UIBehaviour
    {
        public abstract void Process();

        protected EventSystem eventSystem
        {
            get { return GetComponent<EventSystem>(); }
        }
    }

    /// <summary>
    /// An update event to the selected object (where an input field reads the frame's keys), then the mouse as
    /// Unity's standalone module sends it: enter and exit as the pointer moves, down, up and click
    /// for the left button, drags past a threshold of 10 pixels, and the wheel as scroll events.
    /// </summary>
    public class StandaloneInputModule : BaseInputModule
    {
        private const float DragThreshold = 10f;
        private PointerEventData m_Pointer;

        /// <summary>
        /// Handles the left button and the wheel only. Unity's standalone module also processes
        /// touches, the right and middle buttons, and move, submit and cancel navigation.
        /// </summary>
        public override void Process()
        {
            EventSystem es = eventSystem;
            if (es == null) return;
            if (es.currentSelectedGameObject != null)
            {
                ExecuteEvents.Execute(es.currentSelectedGameObject, new BaseEventData(es), ExecuteEvents.updateSelectedHandler);
            }
            if (m_Pointer == null) m_Pointer = new PointerEventData(es);
            PointerEventData p = m_Pointer;
            Vector3 m = Input.mousePosition;
            Vector2 pos = new Vector2(m.x, m.y);
            p.delta = pos - p.position;
            p.position = pos;
            p.button = PointerEventData.InputButton.Left;
            p.scrollDelta = Input.mouseScrollDelta;

            List<RaycastResult> hits = new List<RaycastResult>();
            es.RaycastAll(p, hits);
            RaycastResult hit = hits.Count > 0 ? hits[0] : new RaycastResult();
            p.pointerCurrentRaycast = hit;
            GameObject over = hit.gameObject;

            EnterAndExit(p, over);

            if (Input.GetMouseButtonDown(0)) Press(es, p, over, hit);
            if (p.pointerDrag != null && Input.GetMouseButton(0)) Drag(p);
            if (Input.GetMouseButtonUp(0)) Release(p, over);

            if (p.scrollDelta.sqrMagnitude > 0f && over != null)
            {
                ExecuteEvents.ExecuteHierarchy(over, p, ExecuteEvents.scrollHandler);
            }
        }

        private static void EnterAndExit(PointerEventData p, GameObject over)
        {
            if (p.pointerEnter == over) return;
            GameObject common = null;
            if (p.pointerEnter != null && over != null)
            {
                for (Transform t = over.transform; t != null && common == null; t = t.parent)
                {
                    if (p.pointerEnter.transform.IsChildOf(t)) common = t.gameObject;
                }
            }
            if (p.pointerEnter != null)
            {
                for (Transform t = p.pointerEnter.transform; t != null; t = t.parent)
                {
                    if (common != null && t.gameObject == common) break;
                    ExecuteEvents.Execute(t.gameObject, p, ExecuteEvents.pointerExitHandler);
                }
            }
            p.pointerEnter = over;
            if (over != null)
            {
                for (Transform t = over.transform; t != null; t = t.parent)
                {
                    if (common != null && t.gameObject == common) break;
                    ExecuteEvents.Execute(t.gameObject, p, ExecuteEvents.pointerEnterHandler);
                }
            }
        }

        private static void Press(EventSystem es, PointerEventData p, GameObject over, RaycastResult hit)
        {
            p.pressPosition = p.position;
            p.pointerPressRaycast = hit;
            p.eligibleForClick = true;
            p.delta = Vector2.zero;
            p.dragging = false;
            if (ExecuteEvents.GetEventHandler<ISelectHandler>(over) != es.currentSelectedGameObject)
            {
                es.SetSelectedGameObject(null, p);
            }
            GameObject pressed = ExecuteEvents.ExecuteHierarchy(over, p, ExecuteEvents.pointerDownHandler);
            if (pressed == null) pressed = ExecuteEvents.GetEventHandler<IPointerClickHandler>(over);
            // Always one here. Unity counts repeated presses on the same object within a short
            // time as double or further clicks.
            p.clickCount = 1;
            p.pointerPress = pressed;
            p.rawPointerPress = over;
            p.pointerDrag = ExecuteEvents.GetEventHandler<IDragHandler>(over);
        }

        private static void Drag(PointerEventData p)
        {
            if (!p.dragging && (p.position - p.pressPosition).sqrMagnitude >= DragThreshold * DragThreshold)
            {
                ExecuteEvents.Execute(p.pointerDrag, p, ExecuteEvents.beginDragHandler);
                p.dragging = true;
            }
            // When a drag runs on an object other than the pressed one, Unity sends pointer up to
            // the pressed object and clears it. This stub keeps it pressed, so a click can still
            // follow the drag.
            if (p.dragging && p.delta.sqrMagnitude > 0f)
            {
                p.eligibleForClick = false;
                ExecuteEvents.Execute(p.pointerDrag, p, ExecuteEvents.dragHandler);
            }
        }

        private static void Release(PointerEventData p, GameObject over)
        {
            ExecuteEvents.Execute(p.pointerPress, p, ExecuteEvents.pointerUpHandler);
            GameObject clickHandler = ExecuteEvents.GetEventHandler<IPointerClickHandler>(over);
            if (p.pointerPress != null && p.pointerPress == clickHandler && p.eligibleForClick)
            {
                ExecuteEvents.Execute(p.pointerPress, p, ExecuteEvents.pointerClickHandler);
            }
            // No drop event follows here. Unity sends one up the hierarchy of the object under the
            // pointer when a drag ends.
            if (p.pointerDrag != null && p.dragging)
            {
                ExecuteEvents.Execute(p.pointerDrag, p, ExecuteEvents.endDragHandler);
            }
            p.eligibleForClick = false;
            p.pointerPress = null;
            p.rawPointerPress = null;
            p.pointerDrag = null;
            p.dragging = false;
        }
    }

    /// <summary>
    /// Only five kinds here. Unity's EventTriggerType also lists drag, drop, scroll, select and
    /// other events.
    /// </summary>
    public enum EventTriggerType
    {
        PointerEnter = 0,
        PointerExit = 1,
        PointerDown = 2,
        PointerUp = 3,
        PointerClick = 4
    }

    /// <summary>Calls the callbacks of its entries when it receives their pointer events.</summary>
    public class EventTrigger : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler, IPointerClickHandler
    {
        public class TriggerEvent : UnityEvent<BaseEventData> { }

        public class Entry
        {
            public EventTriggerType eventID = EventTriggerType.PointerClick;
            public TriggerEvent callback = new TriggerEvent();
        }

        private List<Entry> m_Delegates;

        public List<Entry> triggers
        {
            get { return m_Delegates ?? (m_Delegates = new List<Entry>()); }
        }

        /// <summary>A copy starts without the entries added at run time, as in Unity.</summary>
        internal override Component CloneFor(GameObject owner)
        {
            EventTrigger c = (EventTrigger)base.CloneFor(owner);
            c.m_Delegates = null;
            return c;
        }

        private void Fire(EventTriggerType id, BaseEventData eventData)
        {
            foreach (Entry e in triggers.ToArray())
            {
                if (e.eventID == id && e.callback != null) e.callback.Invoke(eventData);
            }
        }

        public virtual void OnPointerEnter(PointerEventData eventData) { Fire(EventTriggerType.PointerEnter, eventData); }
        public virtual void OnPointerExit(PointerEventData eventData) { Fire(EventTriggerType.PointerExit, eventData); }
        public virtual void OnPointerDown(PointerEventData eventData) { Fire(EventTriggerType.PointerDown, eventData); }
        public virtual void OnPointerUp(PointerEventData eventData) { Fire(EventTriggerType.PointerUp, eventData); }
        public virtual void OnPointerClick(PointerEventData eventData) { Fire(EventTriggerType.PointerClick, eventData); }
    }
}
