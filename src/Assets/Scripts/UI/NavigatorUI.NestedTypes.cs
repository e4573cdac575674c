/*
 * Nested helpers for the room browser. RoomForm holds the Create form's state. TabsWheel turns
 * vertical wheel input into a clamped sideways shift of a ScrollRect's content. LookingRow and
 * LookingRowList are serializable holders that pair a room_id with a string array. WrapOnResize
 * calls GlassKit.WrapLayout again when its RectTransform's width really changes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;

namespace NorsaVia.UI
{
    /// <summary>
    /// Room browser: everyone's public rooms, your own rooms, and a Create form that asks
    /// for a name, visibility, tags and an optional password.
    /// </summary>
    public partial class NavigatorUI : MonoBehaviour
    {
        private partial class RoomForm
        {
            public readonly List<string> tags = new List<string>();
            /// <summary>
            /// Each pill tuple keeps a tag together with the button and label that show it.
            /// </summary>
            public readonly List<(string tag, Button btn, TextMeshProUGUI lbl)> pills = new List<(string tag, Button btn, TextMeshProUGUI lbl)>();
            public string access = "public";
            public string password = "";
            public int maxPeople = 20;
            public string savedName = "";
            public string savedDescription = "";
        }

        /// <summary>Turns the mouse wheel into sideways scrolling of the tab strip.</summary>
        private class TabsWheel : MonoBehaviour, IScrollHandler
        {
            public ScrollRect scroll;

            public void OnScroll(PointerEventData e)
            {
                if (scroll == null || scroll.content == null) return;
                var content = scroll.content;
                // The content can move left at most by how much wider it is than the viewport, and
                // 0 when it is narrower. With content 600 wide and a viewport 400 wide, x stays
                // within [-200, 0].
                float maxScroll = Mathf.Max(0f, content.rect.width - ((RectTransform)scroll.transform).rect.width);
                // The wheel step is capped at ±3 and scaled by 40, so one event moves the strip at
                // most 120 units.
                float delta = Mathf.Clamp(e.scrollDelta.y, -3f, 3f) * 40f;
                // Clears the ScrollRect's leftover velocity so its inertia does not carry on past
                // the position set below.
                scroll.StopMovement();
                content.anchoredPosition = new Vector2(Mathf.Clamp(content.anchoredPosition.x + delta, -maxScroll, 0f), 0f);
            }
        }

        [Serializable]
        private class LookingRow
        {
            public string room_id;
            public string[] looking_for;
        }

        [Serializable]
        private class LookingRowList
        {
            public LookingRow[] items;
        }

        /// <summary>Re-wraps its children whenever its width changes.</summary>
        private sealed class WrapOnResize : MonoBehaviour
        {
            private float last;
            public float gap = 8f;

            private void OnRectTransformDimensionsChange()
            {
                var rt = transform as RectTransform;
                if (rt == null || !isActiveAndEnabled) return;
                float width = rt.rect.width;
                // Skips widths under 40 and changes under half a unit. Because last stores the
                // width already wrapped, repeated callbacks at the same width do nothing.
                if (width < 40f || Mathf.Abs(width - last) < 0.5f) return;
                last = width;
                GlassKit.WrapLayout(rt, width, gap, gap);
            }
        }
    }
}
