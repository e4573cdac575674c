using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using NorsaVia.Room;

namespace NorsaVia.UI
{
    /// Bottom-right resize grip for a draggable window. Drag to resize; the size is remembered per
    /// window (by key) in PlayerPrefs and reapplied when the canvas rebuilds. Clamped so the window
    /// stays on screen while its top-left corner stays put.
    public class WindowResizer : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        const float GripSize = 14f;
        const float EdgeMargin = 8f;
        const float BottomStrip = 70f;   // room reserved at the bottom of the screen — keep off it
        static float TopStrip => CafeCanvasUI.DockTopStrip;

        RectTransform panel;
        string key;
        Vector2 minSize;
        bool minCaptured;
        bool resizing;
        Vector2 startSize;
        Vector2 startPointer;
        Vector2 fixedTopLeft;

        /// Attach a bottom-right grip to `panel`, remembering its size under `key`.
        public static WindowResizer Attach(RectTransform panel, string key)
        {
            var go = new GameObject("ResizeGrip", typeof(RectTransform));
            go.transform.SetParent(panel, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(1, 0);
            rt.pivot = new Vector2(1, 0);
            rt.sizeDelta = new Vector2(GripSize, GripSize);
            rt.anchoredPosition = new Vector2(-1, 1);
            var img = go.AddComponent<Image>();
            img.sprite = GripSprite;
            img.color = GlassKit.Faint;
            // The grip sits outside the panel's layout.
            go.AddComponent<LayoutElement>().ignoreLayout = true;
            var wr = go.AddComponent<WindowResizer>();
            wr.panel = panel; wr.key = key;
            return wr;
        }

        /// Reapply a remembered size (call right after building the panel UI). The saved size may exceed
        /// the current parent area, so it is RE-CLAMPED here too — a window moved near a bottom corner
        /// loses the height headroom it was resized with; the position clamp then drags it back on-screen.
        public void Apply()
        {
            if (panel == null) return;
            // Keep the grip above the panel's other children so it stays reachable.
            transform.SetAsLastSibling();
            // The floor is the size the panel was built at, taken once before any saved size is
            // applied.
            if (!minCaptured) { minSize = panel.sizeDelta; minCaptured = true; }
            if (!PlayerPrefs.HasKey(PrefW) || !PlayerPrefs.HasKey(PrefH)) return;
            var want = new Vector2(PlayerPrefs.GetFloat(PrefW), PlayerPrefs.GetFloat(PrefH));
            // Not a live drag, so the width is not cut at the right screen edge; the position
            // clamp below moves the window back instead.
            SetSize(want, TopLeftAnchored(), liveDrag: false);          // re-clamp to the current screen
            DraggablePanel.ClampPanelToParent(panel, EdgeMargin);
        }

        string PrefW => "midnight_win_" + key + "_w";
        string PrefH => "midnight_win_" + key + "_h";

        public void OnBeginDrag(PointerEventData e)
        {
            if (panel == null) return;
            if (!minCaptured) { minSize = panel.sizeDelta; minCaptured = true; }
            resizing = true;
            RoomCursorController.SetWindowDragging(true);
            WindowFocus.RaiseToFront(panel);   // a resized window comes to the front
            startSize = panel.sizeDelta;
            // Measured in the parent's space because the panel itself moves and resizes during the
            // drag, so its own local space would shift under the pointer.
            startPointer = PointerInParent(e);
            fixedTopLeft = TopLeftAnchored();   // top-left stays put; only the bottom-right moves
        }

        public void OnDrag(PointerEventData e)
        {
            if (!resizing || panel == null) return;
            var now = PointerInParent(e);
            var delta = now - startPointer;
            // Pointer y grows upward in parent space, so dragging down must add height. A move of
            // (+20, −30) grows the window 20 wide and 30 tall.
            SetSize(new Vector2(startSize.x + delta.x, startSize.y - delta.y), fixedTopLeft, liveDrag: true);
        }

        public void OnEndDrag(PointerEventData e)
        {
            // An end without a begin saves nothing.
            if (!resizing) return;
            resizing = false;
            RoomCursorController.SetWindowDragging(false);
            PlayerPrefs.SetFloat(PrefW, panel.sizeDelta.x);
            PlayerPrefs.SetFloat(PrefH, panel.sizeDelta.y);
            PlayerPrefs.Save();
        }

        void OnDisable()
        {
            // Only release the cursor state if this grip set it.
            if (resizing) RoomCursorController.SetWindowDragging(false);
            resizing = false;                    // interrupted drag must not leave the pointer manual
        }

        Vector2 PointerInParent(PointerEventData e)
        {
            RectTransformUtility.ScreenPointToLocalPointInRectangle(panel.parent as RectTransform, e.position, e.pressEventCamera, out var p);
            return p;
        }

        /// Top-left corner of the panel in its parent's local space (anchor + top-left alignment).
        Vector2 TopLeftAnchored()
        {
            var pv = panel.pivot; var sd = panel.sizeDelta; var ap = panel.anchoredPosition;
            // With pivot (0.5, 0.5), size (200, 100) and position (110, 0), this gives (10, 50).
            return new Vector2(ap.x - pv.x * sd.x, ap.y + (1f - pv.y) * sd.y);
        }

        /// Screen safe area → parent-local [lo,hi] plus per-axis scale. False when un-measurable.
        bool TrySafeAreaInParent(out Vector2 lo, out Vector2 hi, out float ux, out float uy)
        {
            var parentR = panel.parent as RectTransform;
            var canvas = parentR.GetComponentInParent<Canvas>();
            // Screen-space overlay canvases need a null camera for the conversion.
            Camera cam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
            Rect safe = Screen.safeArea;
            // A zero-sized safe area falls back to the full screen.
            if (safe.width <= 0 || safe.height <= 0) safe = new Rect(0, 0, Screen.width, Screen.height);
            ux = uy = 1f; hi = default;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(parentR, safe.min, cam, out lo)) return false;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(parentR, safe.max, cam, out hi)) return false;
            // Parent units per screen pixel, used to convert the pixel edge margin into parent
            // space.
            ux = safe.width > 0 ? Mathf.Abs(hi.x - lo.x) / safe.width : 1f;
            uy = safe.height > 0 ? Mathf.Abs(hi.y - lo.y) / safe.height : 1f;
            return true;
        }

        /// Max (w,h) for a fixed top-left corner so the window stays on screen, clear of the top dock
        /// and the bottom strip. liveDrag also limits the width to the right screen edge; unbounded
        /// when the safe area cannot be measured.
        Vector2 MaxSize(Vector2 topLeft, bool liveDrag)
        {
            if (!TrySafeAreaInParent(out var lo, out var hi, out float ux, out float uy))
                return new Vector2(float.MaxValue, float.MaxValue);
            var cap = new Vector2(Mathf.Abs(hi.x - lo.x) - EdgeMargin * 2f * ux,
                                  Mathf.Abs(hi.y - lo.y) - (TopStrip + BottomStrip));
            var pr = (panel.parent as RectTransform).rect;
            // Converts the anchor-relative corner into the parent rect's own coordinates, taking
            // the anchor reference from anchorMin.
            float rectL = Mathf.Lerp(pr.xMin, pr.xMax, panel.anchorMin.x) + topLeft.x;
            float rectT = Mathf.Lerp(pr.yMin, pr.yMax, panel.anchorMin.y) + topLeft.y;
            return new Vector2(
                liveDrag ? Mathf.Min(cap.x, (hi.x - EdgeMargin * ux) - rectL) : cap.x,
                Mathf.Min(cap.y, rectT - (lo.y + BottomStrip)));
        }

        void SetSize(Vector2 want, Vector2 topLeft, bool liveDrag)
        {
            if (!(panel.parent is RectTransform)) return; // unparented panel: no screen rect to clamp against
            var max = MaxSize(topLeft, liveDrag);
            // The upper bound is raised to at least the minimum, so when the screen is too small
            // the built size wins over the on-screen cap.
            var s = new Vector2(
                Mathf.Clamp(want.x, minSize.x, Mathf.Max(minSize.x, max.x)),
                Mathf.Clamp(want.y, minSize.y, Mathf.Max(minSize.y, max.y)));
            panel.sizeDelta = s;
            var pv = panel.pivot;
            // Re-derive the position from the pivot so the top-left corner stays where it was.
            // With pivot (0.5, 0.5), size (200, 100) and top-left (10, 50), this gives (110, 0).
            panel.anchoredPosition = new Vector2(topLeft.x + pv.x * s.x, topLeft.y - (1f - pv.y) * s.y);
        }

        /// Make a grid reflow its columns to its live width, so a resized window shows more (or fewer)
        /// columns instead of keeping the cell size baked at first build. Runs in LateUpdate while
        /// attached: constraintCount = max(3, floor((W+s)/(minCellW+s) + 0.05)) over the padded content
        /// width W, and cells widen to fill the row. The 0.05 epsilon absorbs float error at borderline
        /// integer boundaries.
        public static void SetGrid(GridLayoutGroup grid, float minCellW)
        {
            var reflow = grid.gameObject.AddComponent<GridReflow>();
            reflow.grid = grid;
            reflow.minCellW = minCellW;
        }

        class GridReflow : MonoBehaviour
        {
            public GridLayoutGroup grid;
            public float minCellW;
            /// <summary>
            /// Negative, so the first real width is always processed.
            /// </summary>
            float lastWidth = -1f;

            void LateUpdate()
            {
                float Wg = (transform as RectTransform).rect.width;
                // Skips unchanged widths so the grid is not re-dirtied every frame, and skips zero
                // widths before the first layout pass.
                if (Mathf.Abs(Wg - lastWidth) < 0.01f || Wg <= 0) return;
                lastWidth = Wg;
                float s = grid.spacing.x;
                float contentW = Wg - grid.padding.left - grid.padding.right;
                // Never fewer than 3 columns. With content 400, spacing 10 and minimum cell 120:
                // 410/130 + 0.05 floors to 3, so each cell is (400 − 20)/3 ≈ 126.7.
                int cols = Mathf.Max(3, Mathf.FloorToInt((contentW + s) / (minCellW + s) + 0.05f));
                float cw = (contentW - s * (cols - 1)) / cols;
                grid.constraintCount = cols;
                grid.cellSize = new Vector2(cw, grid.cellSize.y);
            }
        }

        static Sprite gripSprite;
        static Sprite GripSprite
        {
            get
            {
                // One texture and sprite are shared by every grip.
                if (gripSprite != null) return gripSprite;
                var t = new Texture2D(16, 16, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear };
                var pix = new Color[16 * 16];
                // A triangle of dots in the bottom-right corner.
                for (int i = 0; i < pix.Length; i++) pix[i] = new Color(1, 1, 1, 0);
                for (int k = 0; k < 3; k++)
                    for (int j = 0; j + k < 3; j++)
                    {
                        // Six 2×2 dots with centres at x 12, 8, 4 and y 3, 7, 11. Row 0 is the
                        // bottom of the texture.
                        int cx = 12 - k * 4, cy = 3 + j * 4;
                        for (int dy = -1; dy <= 0; dy++)
                            for (int dx = -1; dx <= 0; dx++) pix[(cy + dx) * 16 + (cx + dy)] = Color.white;
                    }
                t.SetPixels(pix); t.Apply();
                gripSprite = Sprite.Create(t, new Rect(0, 0, 16, 16), new Vector2(0.5f, 0.5f), 16);
                return gripSprite;
            }
        }
    }
}
