using System;
using UnityEngine;
using UnityEngine.UI;

namespace NorsaVia.UI
{
    /// <summary>
    /// Shared scaling for the UI on phones. Nothing here changes how the game looks
    /// on a computer monitor; it only enlarges controls once the screen is small
    /// enough to hold a finger rather than a mouse.
    /// </summary>
    public static class PhoneLayout
    {
        /// <summary>Canvas units, under the 1080x675 reference the UI is built to.</summary>
        public const float CompactBelowCanvasWidth = 900f;

        /// <summary>Smallest comfortable touch target, in unscaled screen pixels.</summary>
        public const float TouchPx = 40f;

        static Canvas rootCanvas;

        /// <summary>
        /// How many device pixels one canvas unit occupies, read from the game's root
        /// canvas.
        /// </summary>
        public static float Scale
        {
            get
            {
                if (rootCanvas == null)
                {
                    var go = GameObject.Find("UICanvas");
                    if (go != null) rootCanvas = go.GetComponent<Canvas>();
                }
                if (rootCanvas != null && rootCanvas.scaleFactor > 0.01f) return rootCanvas.scaleFactor;
                // No canvas yet (very early boot): an estimate against the reference size.
                float w = Mathf.Max(1, Screen.width);
                float h = Mathf.Max(1, Screen.height);
                return Mathf.Sqrt((w / 1080f) * (h / 675f));
            }
        }

        /// <summary>
        /// Device pixels per unscaled screen pixel, from the screen's dpi against the
        /// 96 dpi baseline. 1.0 on an ordinary monitor.
        /// </summary>
        public static float PixelRatio =>
            Screen.dpi > 1f ? Mathf.Clamp(Screen.dpi / 96f, 1f, 4f) : 1f;

        /// <summary>
        /// Canvas scale against unscaled screen pixels, so a size given in those pixels
        /// divided by this gives canvas units.
        /// </summary>
        public static float TouchScale => Scale / PixelRatio;

        public static float CanvasWidth => Screen.width / Scale;
        public static float CanvasHeight => Screen.height / Scale;

        public static bool Compact => CanvasWidth < CompactBelowCanvasWidth;

        /// <summary>
        /// A narrow canvas, or a touch screen that is short once its pixel ratio is
        /// taken out.
        /// </summary>
        public static bool TouchPhone =>
            Compact || (Input.touchSupported && Screen.height / PixelRatio < 520f);

        /// <summary>Canvas units one tappable top-corner button needs: at least 40 device pixels.</summary>
        public static float ButtonUnits =>
            Compact ? Mathf.Max(36f, Mathf.Ceil(TouchPx / TouchScale)) : 36f;

        /// <summary>Height of a panel's close / back bar in canvas units.</summary>
        public static float BarHeight =>
            Compact ? Mathf.Max(44f, Mathf.Ceil(TouchPx / TouchScale) + 8f) : 44f;

        public static float BarTop => Compact ? 14f + ButtonUnits + 8f : 14f;

        public static float PopupTop => Compact ? BarTop + BarHeight + 8f : 62f;

        public static void PlaceTopRight(RectTransform rt, int slot = 0)
        {
            if (rt == null) return;
            float size = ButtonUnits;
            float scale = Compact ? size / Mathf.Max(1f, rt.rect.width) : 1f;
            rt.localScale = new Vector3(scale, scale, 1f);
            rt.anchoredPosition = new Vector2(TopRightX(slot, size, Compact), -14f);
        }

        /// <summary>X of a top-right button: slot 0 is the rightmost.</summary>
        public static float TopRightX(int slot, float size, bool compact)
        {
            return -(14f + slot * (size + (compact ? 6f : 8f)));
        }

        /// <summary>X of a right-aligned panel hanging under a button slot, pulled right when its far edge would overrun the screen.</summary>
        public static float DropdownX(int slot, float size, bool compact, float panelWidth, float canvasWidth, float margin = 8f)
        {
            float x = TopRightX(slot, size, compact);
            float limit = margin + panelWidth - canvasWidth;
            return Mathf.Min(0f, Mathf.Max(x, limit));
        }

        /// <summary>The rect in Input.mousePosition space (top-left origin, device pixels).</summary>
        public static Rect ScreenRect(RectTransform rt)
        {
            if (rt == null) return new Rect(0, 0, 0, 0);
            var c = new Vector3[4];
            rt.GetWorldCorners(c); // bottom-left, top-left, top-right, bottom-right
            float l = Mathf.Min(c[0].x, c[2].x), r = Mathf.Max(c[0].x, c[2].x);
            float b = Mathf.Min(c[0].y, c[2].y), t = Mathf.Max(c[0].y, c[2].y);
            return new Rect(l, Screen.height - t, r - l, t - b);
        }

        /// <summary>
        /// Applies layout and re-applies it whenever the screen size, the canvas scale
        /// or the pixel ratio changes. Polled each frame rather than driven by an event.
        /// </summary>
        public static void Watch(GameObject host, Action apply)
        {
            if (host == null || apply == null) return;
            var w = host.AddComponent<ScreenWatcher>();
            w.apply = apply;
            apply();
            w.w = Screen.width;
            w.h = Screen.height;
        }

        private sealed class ScreenWatcher : MonoBehaviour
        {
            public Action apply;
            public int w, h;
            float scale, ratio;

            private void LateUpdate()
            {
                float s = Scale, r = PixelRatio;
                if (Screen.width == w && Screen.height == h &&
                    Mathf.Approximately(s, scale) && Mathf.Approximately(r, ratio)) return;
                w = Screen.width; h = Screen.height;
                scale = s; ratio = r;
                apply?.Invoke();
            }
        }
    }
}
