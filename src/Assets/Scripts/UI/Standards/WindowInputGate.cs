using System.Collections.Generic;
using UnityEngine;

namespace NorsaVia.UI
{
    /// Registry of visible app-window screen rects. Scripts ask it whether the
    /// pointer is over ANY window before treating a click as a world action,
    /// and whether it is over a reported scrollable area before routing the wheel.
    public static class WindowInputGate
    {
        static readonly Dictionary<string, Rect> windows = new Dictionary<string, Rect>();
        static readonly Dictionary<string, Rect> scrollables = new Dictionary<string, Rect>();

        public static void Report(string key, Rect screenRect, bool visible)
        {
            if (visible && screenRect.width > 1f && screenRect.height > 1f)
                windows[key] = screenRect;
            else
                windows.Remove(key);
        }
        /// <summary>Publish a scrollable content rect (inventory lists, shop lists) for wheel
        /// routing.</summary>
        public static void ReportScrollable(string key, Rect screenRect, bool active)
        {
            if (active && screenRect.width > 1f && screenRect.height > 1f)
                scrollables[key] = screenRect;
            else
                scrollables.Remove(key);
        }

        public static bool IsPointerOverAnyWindow(Vector2 screenPos)
        {
            foreach (var kv in windows)
                if (kv.Value.Contains(screenPos)) return true;
            return false;
        }

        public static bool IsPointOverWindowExcept(Vector2 screenPos, string ignorePrefix)
        {
            foreach (var kv in windows)
                if (!kv.Key.StartsWith(ignorePrefix) && kv.Value.Contains(screenPos)) return true;
            return false;
        }

        public static bool IsPointerOverScrollable(Vector2 screenPos)
        {
            foreach (var kv in scrollables)
                if (kv.Value.Contains(screenPos)) return true;
            return false;
        }

        public static bool AnyVisible => windows.Count > 0;

        public static void Clear()
        {
            windows.Clear();
            scrollables.Clear();
        }
    }
}
