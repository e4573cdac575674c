using UnityEngine;
using UnityEngine.EventSystems;

namespace NorsaVia.UI
{
    /// <summary>
    /// Delayed hover tooltips. Generic glass panel — never the native Windows
    /// tooltip. Shows 0.7s after pointer enter; dismisses on exit, click, or
    /// disable.
    /// </summary>
    public class UITooltip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public const float ShowDelay = 0.7f; // hover delay
        /// <summary>
        /// One panel, shared by every tooltip and looked up lazily.
        /// </summary>
        private static UITooltipPanel panel;

        /// <summary>The text to show.</summary>
        public string text;
        /// <summary>Show beside this object instead of at the pointer.</summary>
        public bool side;
        /// <summary>With <see cref="side"/>: on the left instead of the right.</summary>
        public bool left;
        bool pending;
        bool shown;
        float dueAt;
        Vector2 pos;

        /// <summary>Hover text for any UI object.</summary>
        public static void Attach(GameObject target, string tooltipText, bool side = false, bool left = false)
        {
            // Empty text adds nothing and leaves an existing tooltip's text unchanged.
            if (string.IsNullOrEmpty(tooltipText)) return;
            var t = target.GetComponent<UITooltip>();
            if (t == null) t = target.AddComponent<UITooltip>();
            t.text = tooltipText;
            t.side = side;
            t.left = left;
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (string.IsNullOrEmpty(text)) return;
            // A touch phone has no hover: don't leave a tooltip pending on a tap.
            if (Application.isPlaying && Input.touchCount > 0) return;
            pos = eventData.position;
            // Outside play mode it shows at once, with no delay.
            if (!Application.isPlaying) { Display(); return; }
            pending = true;
            // Uses unscaled time, so a paused game still shows tooltips.
            dueAt = Time.unscaledTime + ShowDelay;
        }

        void Update()
        {
            if (!pending && !shown) return;
            // Any left click anywhere dismisses this tooltip, whether it is pending or shown.
            if (Input.GetMouseButtonDown(0)) { Dismiss(); return; }
            if (pending && Time.unscaledTime >= dueAt)
            {
                pending = false;
                Display();
            }
        }

        void Display()
        {
            if (panel == null) panel = UITooltipPanel.Instance;
            // With no panel instance nothing is shown and shown stays false, so Dismiss won't call
            // Hide.
            if (panel == null) return;
            shown = true;
            if (side)
            {
                // Requires this object to have a RectTransform.
                panel.ShowBeside(text, (RectTransform)transform, left);
                return;
            }
            panel.Show(text, pos);
        }

        void Dismiss()
        {
            pending = false;
            // Hides only a panel this tooltip itself showed, so it won't close another tooltip's
            // text.
            if (shown && panel != null) panel.Hide();
            shown = false;
        }

        public void OnPointerExit(PointerEventData eventData) => Dismiss();

        public void OnDisable() => Dismiss();
    }
}
