using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using NorsaVia.Player;

namespace NorsaVia.UI
{
    /// <summary>
    /// Finger-input conventions, read by the room, furniture and avatar scripts.
    ///
    /// Tap and one-finger drag replace mouse-left. Two-finger tap is arrange's context menu
    /// (right-click).
    ///
    /// Nothing here names a platform: PhoneLayout.TouchPhone is the guard, so desktop behaviour is
    /// unchanged.
    /// </summary>
    public static class TouchInput
    {
        /// <summary>Hold-still duration, seconds.</summary>
        public const float LongPressSeconds = 0.5f;

        /// <summary>True when finger conventions should apply.</summary>
        public static bool Active => PhoneLayout.TouchPhone;

        // -- Two-finger tap as the secondary click ----------------------------------------------
        static int secondaryFrame = -1;
        static Vector2 secondaryPos;

        public static bool ForceFingerForTest;

        // Time a touch contact was last seen; the pointer counts as a finger for two seconds after.
        static float lastTouchSeen = -99f;

        public static void NoteTouch()
        {
            if (Input.touchCount > 0) lastTouchSeen = Time.unscaledTime;
        }

        /// <summary>True when the pointer is a finger: a touch phone, or one whose contacts are still
        /// arriving. Read <em>this</em> wherever the question is how to <em>act</em>, not whether to
        /// lay a phone view out.</summary>
        public static bool FingerPointer => ForceFingerForTest || Active || Time.unscaledTime - lastTouchSeen < 2f;

        /// <summary>Either secondary action this frame (right-click, or a two-finger tap on a touch
        /// phone): arrange's context menu.</summary>
        public static bool SecondaryClickDown => Input.GetMouseButtonDown(1) || secondaryFrame == Time.frameCount;

        /// <summary>
        /// Screen position of that click: the two-finger tap's position when it was one, the pointer
        /// otherwise.
        /// </summary>
        public static Vector2 SecondaryPos => secondaryFrame == Time.frameCount ? secondaryPos : (Vector2)Input.mousePosition;

        /// <summary>Record a two-finger tap for the next frame's <see cref="SecondaryClickDown"/>.</summary>
        public static void Fire(Vector2 screenPos)
        {
            secondaryFrame = Time.frameCount + 1;
            secondaryPos = screenPos;
        }

        // -- Pointer-over-UI at a contact's position --------------------------------------------
        //
        // Cached for the frame: several occlusion tests run per candidate in the room raycast.

        static readonly List<RaycastResult> hits = new List<RaycastResult>();
        static int cacheFrame = -1;
        static Vector2 cachePos;
        static bool cacheResult;

        /// <summary>True if the contact at @pos is over a GraphicRaycaster surface.</summary>
        public static bool OverUI(Vector2 pos)
        {
            EventSystem es = EventSystem.current;
            if (es == null) return false;
            // Mouse and pen first: exact, and free to ask.
            if (es.IsPointerOverGameObject()) return true;
            if (!Active) return false;
            // No contact at all: nothing to ask about.
            if (Input.touchCount <= 0 && !Input.GetMouseButton(0) && !Input.GetMouseButtonUp(0)) return false;
            // Cache on the position as well as the frame: ask at a different point and the
            // answer changes.
            if (cacheFrame == Time.frameCount && cachePos == pos) return cacheResult;

            var ped = new PointerEventData(es) { position = pos };
            hits.Clear();
            es.RaycastAll(ped, hits);
            bool over = false;
            for (int i = 0; i < hits.Count; i++)
            {
                if (hits[i].module is GraphicRaycaster) { over = true; break; }
            }
            cacheFrame = Time.frameCount;
            cachePos = pos;
            cacheResult = over;
            return over;
        }

        // -- The UI the last mouse press landed on -----------------------------------------------
        //
        // Sampled on the frame of the press, on a touch phone only.

        static int pressTrackFrame = -1;
        static bool lastPressOnUI;

        public static bool LastPressOnUI
        {
            get
            {
                if (pressTrackFrame != Time.frameCount)
                {
                    // First ask this frame; sample only on a press.
                    pressTrackFrame = Time.frameCount;
                    if (Input.GetMouseButtonDown(0))
                        lastPressOnUI = Active && BlocksRoom(Input.mousePosition);
                }
                return lastPressOnUI;
            }
        }

        /// <summary>True when the room should ignore the pointer at @pos: the GUI blocks input,
        /// a window is under it, or a UI surface is.</summary>
        public static bool BlocksRoom(Vector2 pos)
        {
            return PlayerController.guiBlocksInput
                || WindowInputGate.IsPointerOverAnyWindow(pos)
                || OverUI(pos);
        }
    }
}
