/*
 * Draws four 32×32 pixel-art cursor textures once in Awake, then each frame samples pointer
 * position, UI cover, furniture ghost and camera pan state to pick a cursor state. The sampling is
 * throttled: work is skipped unless the pointer moved, a sampled flag flipped, or 0.1 s of
 * unscaled time passed. SetState hands the chosen texture and hotspot to Cursor.SetCursor only
 * when the state differs from the last one. A static window-dragging flag, set from outside, puts
 * the system pointer back and holds the state at Default until it clears.
 */
using NorsaVia.Furniture;
using NorsaVia.Player;
using NorsaVia.UI;
using UnityEngine;

namespace NorsaVia.Room
{
    /// <summary>
    /// Replaces the operating-system pointer with a small generated cursor
    /// family (grab, grabbing, placement, interact). The placement cursor shows
    /// while a furniture ghost is out and the pointer is not over UI. Pixel art
    /// is generated locally so the cursor set can be changed in one place.
    /// </summary>
    public sealed class RoomCursorController : MonoBehaviour
    {
        private static readonly Color Outline = new Color32(24, 29, 43, 255);
        private static readonly Color Fill = new Color32(255, 246, 218, 255);
        private static readonly Color Accent = new Color32(248, 183, 74, 255);
        /// <summary>
        /// Static, so it is shared by every instance; while it is true, Update keeps the cursor at
        /// Default and skips all other sampling.
        /// </summary>
        private static bool windowDragging;

        /// <summary>
        /// Lowercase enum name of the active state, e.g. "placement" or "default".
        /// </summary>
        public string CurrentMode => current.ToString().ToLowerInvariant();
        public bool CustomCursorVisible => !windowDragging;

        public static void SetWindowDragging(bool dragging)
        {
            windowDragging = dragging;
            // Only the true case acts at once; clearing the flag just lets the next Update choose
            // a cursor again.
            if (dragging)
            {
                Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
                Cursor.visible = true;
            }
        }

        private enum CursorState { Default, Grab, Grabbing, Placement, Interact }

        private Texture2D grab;
        private Texture2D grabbing;
        private Texture2D placement;
        private Texture2D interact;
        private CursorState current = CursorState.Default;
        private IsometricCamera isoCamera;
        private Vector2 lastPointerPosition;
        private float refreshAt;
        private bool hasCursorSample;
        private bool lastOverUI;
        private bool lastHasGhost;
        private bool lastPanning;
        private bool lastPointerDown;
        private bool lastCanPan;

        private void Awake()
        {
            isoCamera = GetComponent<IsometricCamera>();
            grab = MakeHand(Outline, Fill);
            grabbing = MakeHand(Outline, Accent);
            placement = MakePlacementCursor();
            interact = MakeInteractCursor();
        }

        private void Update()
        {
            if (windowDragging)
            {
                SetState(CursorState.Default);
                return;
            }

            // Looked up each frame; a null result counts as no ghost.
            FurniturePlacement furniture = SceneFind.First<FurniturePlacement>();
            bool hasGhost = furniture != null && furniture.HasGhost;
            // Any one of the three checks is enough to treat the pointer as over UI, which rules
            // out the placement cursor.
            bool overUi = PlayerController.guiBlocksInput ||
                WindowInputGate.IsPointerOverAnyWindow(Input.mousePosition) ||
                TouchInput.OverUI(Input.mousePosition);
            bool panning = isoCamera != null && isoCamera.IsPanning;
            bool pointerDown = isoCamera != null && isoCamera.IsPointerDown;
            bool canPan = isoCamera != null && isoCamera.CanPanPointer;
            // The threshold is a squared distance, so 0.25 means half a pixel: a 1-pixel move
            // gives 1 > 0.25 and counts. With no sample yet it always counts as moved.
            bool pointerMoved = !hasCursorSample || (lastPointerPosition - (Vector2)Input.mousePosition).sqrMagnitude > 0.25f;
            // Needs an earlier sample, since the first frame is already caught by pointerMoved.
            bool stateChanged = hasCursorSample &&
                (overUi != lastOverUI || hasGhost != lastHasGhost || panning != lastPanning ||
                 pointerDown != lastPointerDown || canPan != lastCanPan);
            if (!pointerMoved && !stateChanged && Time.unscaledTime < refreshAt) return;
            hasCursorSample = true;
            lastPointerPosition = Input.mousePosition;
            lastOverUI = overUi;
            lastHasGhost = hasGhost;
            lastPanning = panning;
            lastPointerDown = pointerDown;
            lastCanPan = canPan;
            // Unscaled time keeps the 0.1 s refresh running when Time.timeScale is zero.
            refreshAt = Time.unscaledTime + 0.1f;

            CursorState next = CursorState.Default;
            // Placement needs both a ghost and a pointer off UI; every other path ends in Default.
            if (!overUi && hasGhost) next = CursorState.Placement;
            else if (!overUi)
            {
                if (panning ||
                    (pointerDown && canPan)) next = CursorState.Default;
            }
            SetState(next);
        }

        private void SetState(CursorState state)
        {
            // Skipping a repeated state avoids re-sending the same texture to the cursor each
            // refresh.
            if (state == current) return;
            current = state;
            Texture2D tex = state switch
            {
                CursorState.Grab => grab,
                CursorState.Grabbing => grabbing,
                CursorState.Placement => placement,
                CursorState.Interact => interact,
                _ => null
            };
            // (16,16) is the centre of the 32×32 texture, where the placement crosshair's squares
            // sit.
            Vector2 hot = state switch
            {
                CursorState.Grab or CursorState.Grabbing => new Vector2(16, 16),
                CursorState.Placement => new Vector2(16, 16),
                CursorState.Interact => new Vector2(5, 2),
                _ => Vector2.zero
            };
            // Default maps to a null texture, which gives back the system pointer.
            Cursor.SetCursor(tex, hot, CursorMode.Auto);
            Cursor.visible = true;
        }

        private void OnDisable() { ResetCursor(); }
        private void OnDestroy()
        {
            ResetCursor();
            // Textures made at runtime are not freed by the engine on their own, so each one is
            // destroyed here after the cursor stops using it.
            Destroy(grab);
            Destroy(grabbing);
            Destroy(placement);
            Destroy(interact);
        }
        private void ResetCursor()
        {
            current = CursorState.Default;
            Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
            Cursor.visible = true;
        }

        /// <summary>
        /// Each part is an outline rectangle with a fill rectangle inset by one pixel; grab and
        /// grabbing share this shape and differ only in fill colour.
        /// </summary>
        private static Texture2D MakeHand(Color outline, Color fill)
        {
            Texture2D tex = NewTexture();
            Rect(tex, 14, 8, 5, 12, outline);
            Rect(tex, 15, 9, 3, 10, fill);
            Rect(tex, 9, 14, 5, 6, outline);
            Rect(tex, 10, 15, 4, 4, fill);
            Rect(tex, 8, 13, 2, 3, outline);
            Rect(tex, 9, 14, 1, 2, fill);
            Rect(tex, 10, 12, 2, 3, outline);
            Rect(tex, 11, 13, 1, 2, fill);
            Rect(tex, 12, 10, 2, 4, outline);
            Rect(tex, 13, 11, 1, 3, fill);
            Rect(tex, 9, 20, 10, 3, outline);
            Rect(tex, 10, 21, 8, 1, fill);
            return Apply(tex);
        }

        private static Texture2D MakePlacementCursor()
        {
            Texture2D tex = NewTexture();
            // The four arms stop at 11 and restart at 21, leaving a gap where the nested squares
            // (13–19) sit.
            Line(tex, 16, 4, 16, 11, Outline); Line(tex, 16, 21, 16, 28, Outline);
            Line(tex, 4, 16, 11, 16, Outline); Line(tex, 21, 16, 28, 16, Outline);
            Rect(tex, 13, 13, 7, 7, Outline);
            Rect(tex, 14, 14, 5, 5, Accent);
            Rect(tex, 15, 15, 3, 3, Fill);
            return Apply(tex);
        }

        private static Texture2D MakeInteractCursor()
        {
            Texture2D tex = NewTexture();
            Rect(tex, 8, 10, 10, 11, Outline);
            Rect(tex, 9, 11, 8, 9, Fill);
            Rect(tex, 11, 6, 4, 10, Outline);
            Rect(tex, 12, 7, 2, 8, Accent);
            Rect(tex, 17, 13, 5, 3, Outline);
            Rect(tex, 18, 14, 3, 1, Fill);
            Rect(tex, 6, 18, 3, 3, Outline);
            Rect(tex, 7, 19, 2, 1, Fill);
            return Apply(tex);
        }

        private static Texture2D NewTexture()
        {
            // Point filtering and no mipmaps keep the pixel edges hard; Clamp stops edge pixels
            // wrapping.
            Texture2D tex = new Texture2D(32, 32, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp
            };
            return tex;
        }
        private static void Rect(Texture2D tex, int x, int y, int width, int height, Color color)
        {
            // Fills columns x to x+width−1 and rows y to y+height−1; every caller here stays
            // inside 0–31.
            for (int px = x; px < x + width; px++) for (int py = y; py < y + height; py++) tex.SetPixel(px, py, color);
        }
        private static void Line(Texture2D tex, int x1, int y1, int x2, int y2, Color color)
        {
            // Bresenham stepping. For (16,4) to (16,11): dx=0, dy=7, error=−7, so doubled=−14
            // never beats −dy and only y advances, setting 8 pixels.
            int dx = Mathf.Abs(x2 - x1), dy = Mathf.Abs(y2 - y1), sx = x1 < x2 ? 1 : -1, sy = y1 < y2 ? 1 : -1;
            int error = dx - dy;
            while (true)
            {
                tex.SetPixel(x1, y1, color);
                if (x1 == x2 && y1 == y2) break;
                int doubled = 2 * error;
                if (doubled > -dy) { error -= dy; x1 += sx; }
                if (doubled < dx) { error += dx; y1 += sy; }
            }
        }
        /// <summary>
        /// The SetPixel writes only reach the GPU copy after Apply, so every generator ends here.
        /// </summary>
        private static Texture2D Apply(Texture2D texture) { texture.Apply(); return texture; }
    }
}
