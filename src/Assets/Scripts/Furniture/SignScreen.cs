using UnityEngine;
using NorsaVia.UI;

namespace NorsaVia.Furniture
{
    /// Shared sizing and placement rule for the hovering signs: a sign takes at
    /// most a fixed fraction of the viewport width and is kept horizontally
    /// inside the screen, clear of a side margin. Measured per call, not cached.
    public static class SignScreen
    {
        /// Side margin in screen pixels, scaled with the phone layout.
        public static float SideMarginPx { get { return 94f * PhoneLayout.Scale; } }

        /// World units -> screen pixels via the camera rig's ortho size.
        public static float Scale(Camera cam, float worldWidth, float maxFrac)
        {
            if (cam == null || !cam.orthographic) return 1f;
            float unitToPx = Screen.height / (2f * cam.orthographicSize);
            return Mathf.Min(1f, Screen.width * maxFrac / Mathf.Max(1f, worldWidth * unitToPx));
        }

        public static Vector3 Clamp(Camera cam, Vector3 pos, float halfPx)
        {
            if (cam == null || !cam.orthographic) return pos;
            float unitToPx = Screen.height / (2f * cam.orthographicSize);
            float lo = SideMarginPx + halfPx, hi = Screen.width - SideMarginPx - halfPx;
            if (lo > hi) return pos;
            float onPx = cam.WorldToScreenPoint(pos).x;
            return pos + cam.transform.right * ((Mathf.Clamp(onPx, lo, hi) - onPx) / unitToPx);
        }

        /// True while feedback is shown; signs then place themselves above
        /// FeedbackPos, allowing for FeedbackScale.
        public static bool FeedbackActive;
        public static Vector3 FeedbackPos;
        public static float FeedbackScale = 1f;
    }
}
