using UnityEngine;

namespace NorsaVia.Chat
{
    /// <summary>
    /// The gesture's arithmetic as pure functions. ChatManager's stack drag
    /// calls through here; the MonoBehaviour stays thin wiring around it.
    /// </summary>
    public static class ChatStackDrag
    {
        /// <summary>
        /// Pixels before a press counts as a drag rather than a click. Mouse is
        /// exact and keeps 6. On a phone the threshold scales with the display's
        /// pixel ratio, never below 6.
        /// </summary>
        public static float Threshold(bool phone, float pixelRatio)
        {
            if (!phone) return 6f;
            return Mathf.Max(6f, 6f * pixelRatio);
        }

        public static bool IsDrag(Vector2 start, Vector2 now, float threshold)
            => (now - start).sqrMagnitude >= threshold * threshold;

        /// <summary>
        /// The stack moves as one block, so both ends are limited: down to where
        /// the NEWEST bubble meets the chat bar, up to where it meets the top of
        /// the screen.
        /// </summary>
        public static void Limits(float newestBottom, float barTop, float screenHeight, float margin,
                                  out float lo, out float hi)
        {
            lo = Mathf.Min(0f, barTop + margin - newestBottom);
            hi = Mathf.Max(0f, screenHeight - newestBottom);
        }

        /// <summary>Clamps the shift to the limits.</summary>
        public static float Clamp(float shift, float lo, float hi)
        {
            if (lo > hi) lo = hi;   // a list shorter than its window has no slack
            return Mathf.Clamp(shift, lo, hi);
        }

        /// <summary>
        /// Mid-gesture form of the same idea: past either limit the stack moves
        /// on a rubber band that approaches at most <paramref name="reach"/> pixels.
        /// </summary>
        public static float Rubber(float shift, float lo, float hi, float reach = 40f)
        {
            if (lo > hi) lo = hi;  // list shorter than its window: no slack either way
            if (shift > hi) return hi + reach * (1f - Mathf.Exp(-(shift - hi) / reach));
            if (shift < lo) return lo - reach * (1f - Mathf.Exp(-(lo - shift) / reach));
            return shift;
        }
    }
}
