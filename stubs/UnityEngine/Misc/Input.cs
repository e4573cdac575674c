// Stand-in for Unity's Input: keyboard, mouse and touch state fed by the player stand-in.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TouchPhase
    {
        Began = 0,
        Moved = 1,
        Stationary = 2,
        Ended = 3,
        Canceled = 4
    }

    /// <summary>One finger on the screen (the stand-in has no touch screen: touchCount is 0).</summary>
    public struct Touch
    {
        public int fingerId { get; set; }
        public Vector2 position { get; set; }
        public Vector2 deltaPosition { get; set; }
        public TouchPhase phase { get; set; }
    }

    /// <summary>
    /// Input state. The player feeds it with the StandIn* methods; a press or release is seen by GetKeyDown/Up
    /// (GetMouseButtonDown/Up) during exactly the next frame, and is cleared at that frame's end.
    /// </summary>
    public static class Input
    {
        static readonly HashSet<KeyCode> s_Held = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> s_Down = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> s_Up = new HashSet<KeyCode>();
        static Vector3 s_MousePosition;
        static Vector2 s_Scroll;
        static string s_InputString = "";

        public static Vector3 mousePosition
        {
            get { return s_MousePosition; }
        }

        public static Vector2 mouseScrollDelta
        {
            get { return s_Scroll; }
        }

        /// <summary>The characters typed this frame.</summary>
        public static string inputString
        {
            get { return s_InputString; }
        }

        public static bool anyKey
        {
            get { return s_Held.Count > 0; }
        }

        public static bool anyKeyDown
        {
            get { return s_Down.Count > 0; }
        }

        public static int touchCount
        {
            get { return 0; }
        }

        public static bool touchSupported
        {
            get { return false; }
        }

        public static bool simulateMouseWithTouches { get; set; } = true;

        public static Touch GetTouch(int index)
        {
            throw new UnityException("Index out of bounds.");
        }

        public static bool GetKey(KeyCode key) { return s_Held.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return s_Down.Contains(key); }
        public static bool GetKeyUp(KeyCode key) { return s_Up.Contains(key); }
        public static bool GetMouseButton(int button) { return s_Held.Contains(KeyCode.Mouse0 + button); }
        public static bool GetMouseButtonDown(int button) { return s_Down.Contains(KeyCode.Mouse0 + button); }
        public static bool GetMouseButtonUp(int button) { return s_Up.Contains(KeyCode.Mouse0 + button); }

        /// <summary>Axes are not fed by the player: always 0.</summary>
        public static float GetAxis(string axisName)
        {
            return 0f;
        }

        // ---------------------------------------------------------------- fed by the player

        public static void StandInPressKey(KeyCode k)
        {
            if (s_Held.Add(k))
            {
                s_Down.Add(k);
                if (k < KeyCode.Mouse0)
                {
                    Event.Enqueue(EventType.KeyDown, k, '\0');
                }
            }
        }

        public static void StandInReleaseKey(KeyCode k)
        {
            if (s_Held.Remove(k))
            {
                s_Up.Add(k);
                if (k < KeyCode.Mouse0)
                {
                    Event.Enqueue(EventType.KeyUp, k, '\0');
                }
            }
        }

        public static void StandInSetMouse(Vector3 screenPos)
        {
            s_MousePosition = screenPos;
        }

        public static void StandInPressMouse(int button)
        {
            StandInPressKey(KeyCode.Mouse0 + button);
        }

        public static void StandInReleaseMouse(int button)
        {
            StandInReleaseKey(KeyCode.Mouse0 + button);
        }

        public static void StandInScroll(Vector2 delta)
        {
            s_Scroll = delta;
        }

        /// <summary>Characters seen in inputString (and as KeyDown events) during the next frame.</summary>
        public static void StandInType(string chars)
        {
            s_InputString += chars;
            foreach (char c in chars)
            {
                Event.Enqueue(EventType.KeyDown, KeyCode.None, c);
            }
        }

        internal static void EndFrame()
        {
            s_Down.Clear();
            s_Up.Clear();
            s_Scroll = Vector2.zero;
            s_InputString = "";
            Event.ClearQueue();
        }

        internal static void ResetAll()
        {
            EndFrame();
            s_Held.Clear();
            s_MousePosition = Vector3.zero;
        }
    }
}
