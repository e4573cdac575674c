using System;

using System.Collections.Generic;

using TMPro;

using UnityEngine;

using UnityEngine.EventSystems;



namespace NorsaVia.UI

{

    /// <summary>

    /// Ensures keystrokes are not "eaten" when a TMP_InputField becomes focused on first click.

    ///

    /// Issue (Unity UI / TMP):

    /// - On the frame you click an unfocused input, EventSystem marks the newly-selected GameObject.

    /// - TMP_InputField.ProcessEvent returns early unless EventSystem.current.currentSelectedGameObject is the field's GO.

    /// - Keys typed that same frame (e.g. "f") can therefore be ignored, causing whole-word chunks in field 2.

    ///

    /// Fix:

    /// - Run Update early (DefaultExecutionOrder -10000) and BUFFER raw Event.KeyDown when a mouse press lands

    ///   over an input field that is not yet the selected GameObject.

    /// - Once that field reports focus, re-deliver those buffered keys via field.ProcessEvent.

    /// - Once buffering stops, normal Update -> ProcessEvent flow is unchanged.

    ///

    /// Install: created automatically before the first scene loads and kept with DontDestroyOnLoad.

    /// </summary>

    [DefaultExecutionOrder(-10000)]

    public class KeyboardEventRouter : MonoBehaviour

    {

        // Test seams: let editmode tests inject mouse/event state.
        public static Func<bool> MouseButtonDownOverride;
        public static Func<Vector2> MousePositionOverride;
        public static EventSystem EventSystemOverride;
        public static Func<Event> NextEventOverride;
        public static Func<EventSystem, Vector2, TMP_InputField> PointerTargetOverride;

        private const int MaxBufferedKeys = 64;

        private const float BufferExpirySeconds = 0.35f;  // stale hold should not spam stale chars after several frames



        private static KeyboardEventRouter instance;



        private readonly List<BufferedKey> bufferedKeys = new List<BufferedKey>();

        private GameObject pendingTarget;   // field under cursor on down-frame; null => nothing pending



        private struct BufferedKey

        {

            public Event evt;

            public float time;

        }



        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]

        private static void Bootstrap() { Ensure(); }



        public static KeyboardEventRouter Ensure()

        {

            if (instance == null)

            {

                var go = new GameObject("KeyboardEventRouter");

                instance = go.AddComponent<KeyboardEventRouter>();

                if (Application.isPlaying) DontDestroyOnLoad(go);

            }

            return instance;

        }



        void Awake()

        {

            if (instance != null && instance != this)

            {

                Destroy(gameObject); return;

            }

            instance = this;

        }



        void OnDestroy() { if (instance == this) instance = null; }



        void Update() { Tick(); }



        public void Tick()

        {
            var now = Time.unscaledTime;

            // Drop stale buffered keys first, so old chunks are not dumped after the user has moved on.

            for (int i = bufferedKeys.Count - 1; i >= 0; i--)

            {

                if (now - bufferedKeys[i].time > BufferExpirySeconds)

                {

                    bufferedKeys.RemoveAt(i);

                    if (bufferedKeys.Count == 0) pendingTarget = null;

                }

            }



            bool mouseDown = MouseButtonDownOverride != null
                ? MouseButtonDownOverride()
                : Input.GetMouseButtonDown(0);

            if (mouseDown)

            {



                // Find the TMP_InputField under the pointer.

                var es = EventSystemOverride != null ? EventSystemOverride : EventSystem.current;

                if (es != null)

                {

                    var field = InputFieldUnderPointer(es);

                    var curSel = es.currentSelectedGameObject;

                    if (field != null && field.gameObject != curSel)

                    {

                        // First-click focus transfer: buffer this frame's keys and arm the new field.

                        BufferFrameKeys();

                        pendingTarget = field.gameObject;

                    }

                }

            }



            DeliverBuffered();

        }



        private TMP_InputField InputFieldUnderPointer(EventSystem es)
        {
            Vector2 pos = MousePositionOverride != null
                ? MousePositionOverride()
                : (Vector2)Input.mousePosition;

            if (PointerTargetOverride != null)
            {
                return PointerTargetOverride(es, pos);
            }

            var ped = new PointerEventData(es) { position = pos };

            // No raycast hits => nothing is armed.

            var hits = new List<RaycastResult>();

            es.RaycastAll(ped, hits);

            foreach (var h in hits)

            {

                if (h.gameObject == null) continue;

                var comp = ExecuteEvents.GetEventHandler<TMP_InputField>(h.gameObject);

                if (comp != null) return comp.GetComponent<TMP_InputField>();

            }

            return null;

        }



        private void BufferFrameKeys()

        {

            var e = new Event();

            while (bufferedKeys.Count < MaxBufferedKeys)
            {
                if (NextEventOverride != null ? (e = NextEventOverride()) == null : !Event.PopEvent(e)) break;

                if (e.type == EventType.KeyDown)

                    bufferedKeys.Add(new BufferedKey { evt = new Event(e), time = Time.unscaledTime });
            }
        }



        private void DeliverBuffered()

        {

            if (bufferedKeys.Count == 0 || pendingTarget == null) return;



            var field = pendingTarget.GetComponent<TMP_InputField>();

            if (field == null)

            {

                pendingTarget = null; bufferedKeys.Clear(); return;

            }



            // Only deliver once focus has transferred to this field.

            if (!field.isFocused) return;



            for (int i = 0; i < bufferedKeys.Count; i++)

                field.ProcessEvent(bufferedKeys[i].evt);

            bufferedKeys.Clear();

            pendingTarget = null;

        }



    }

}
