/*
 * Scales a UI element up a little on hover, down on press and back to its resting scale on exit,
 * timed with unscaled time so it keeps animating while the game is paused. Each pointer handler
 * picks a target relative to the scale captured in Awake, and TweenTo stops any running tween
 * before starting the next, so one coroutine at most writes localScale.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;

namespace NorsaVia.UI
{
    /// Adds subtle pointer hover and press scale feedback to any UI element via IPointerHandler implementations.
    public class ButtonScaleFeedback : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler
    {
        const float HoverScale = 1.04f;
        const float PressScale = 0.96f;
        const float SnapDuration = 0.12f;
        const float PressDuration = 0.06f;

        RectTransform rt;
        Coroutine current;
        /// <summary>
        /// Read once in Awake, so a scale set later by other code is not seen; with (1,1,1), hover
        /// targets 1.04 and press 0.96.
        /// </summary>
        Vector3 baseScale = Vector3.one;
        bool pressed;

        void Awake()
        {
            rt = transform as RectTransform;
            if (rt != null) baseScale = rt.localScale;
        }

        public void OnPointerEnter(PointerEventData e)
        {
            // While the button is held, entering again must not replace the press scale with the
            // hover scale.
            if (!pressed) TweenTo(baseScale * HoverScale, SnapDuration);
        }

        public void OnPointerExit(PointerEventData e)
        {
            pressed = false;
            TweenTo(baseScale, SnapDuration);
        }

        public void OnPointerDown(PointerEventData e)
        {
            pressed = true;
            TweenTo(baseScale * PressScale, PressDuration);
        }

        public void OnPointerUp(PointerEventData e)
        {
            pressed = false;
            TweenTo(baseScale * HoverScale, SnapDuration);
        }

        void TweenTo(Vector3 target, float duration)
        {
            if (rt == null) return;
            if (current != null) StopCoroutine(current);
            current = StartCoroutine(ScaleTo(target, duration));
        }

        IEnumerator ScaleTo(Vector3 target, float duration)
        {
            // Starts from the current scale, not from baseScale, so an interrupted tween carries
            // on without a jump.
            Vector3 start = rt.localScale;
            float t = 0;
            while (t < duration)
            {
                t += Time.unscaledDeltaTime;
                float a = Mathf.Clamp01(t / duration);
                // At a = 0.5 eased is 0.75, so most of the change lands early.
                float eased = 1f - (1f - a) * (1f - a); // ease-out: snap then crisp settle
                rt.localScale = Vector3.LerpUnclamped(start, target, eased);
                yield return null;
            }
            rt.localScale = target;
            current = null;
        }
    }
}
