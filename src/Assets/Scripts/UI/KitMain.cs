/*
 * Builds the shared parts of the redesigned window UI at runtime. It draws rounded, gradient and
 * avatar sprites pixel by pixel and caches them by key, so repeated requests reuse one sprite. It
 * also provides anchor helpers, a tab bar, a scroll area with a three-column tile grid, item
 * tiles, a right-hand detail pane, list rows with a right-pinned meta strip, footer and header
 * pieces, and a plain-language furniture description. Builders return small holder classes
 * (TabBar, Tile, Detail, Row) that calling screens keep and restyle later. Some helpers depend on
 * earlier ones: FitRowText reads a meta strip that must already hold its children, and the header
 * helpers look for a title text that must already be a direct child of the header.
 */
namespace NorsaVia.UI
{
    using System;
    using System.Collections.Generic;
    using NorsaVia.Furniture;
    using TMPro;
    using UnityEngine;
    using UnityEngine.EventSystems;
    using UnityEngine.UI;

    /// <summary>
    /// Small shapes and helpers shared by the redesigned screens: tabs, a scroll area, tiles,
    /// list rows, meta buttons.
    /// </summary>
    public static class KitMain
    {
        public const float WindowW = 340f;
        public const float MaxH = 462f;
        public const float BodyTop = 45f;    // 44 title row + 1 divider
        public const float TabsH = 37f;
        public const float FooterH = 69f;
        /// <summary>
        /// 306 equals a 340 window minus ScrollBody's 1px side insets and Grid3's 16px left and
        /// right padding: 340 - 2 - 32 = 306.
        /// </summary>
        public const float GridInner = 306f;
        public const float TileGap = 8f;
        public const float TileH = 111f;
        public const float TileSmallH = 82f;
        public const float SplitW = 566f;
        public const float SplitDetailW = 262f;
        /// <summary>
        /// Three tiles and two gaps fill GridInner: (306 - 2 * 8) / 3 = 96.67 per tile, which Grid3
        /// uses as its cell width.
        /// </summary>
        public static float TileW => (GridInner - 2f * TileGap) / 3f;

        /// <summary>
        /// Label colour that SetPrimaryEnabled gives a disabled primary button, paired with
        /// GlassKit.PrimaryDisabledSprite.
        /// </summary>
        public static readonly Color InkDisabled = GlassKit.FromHex(29, 18, 6, 0.6f);

        // ── Sprite cache ───────────────────────────────────────────
        static readonly Dictionary<string, Sprite> cache = new();

        /// <summary>
        /// Returns the stored sprite unless the key is absent or the stored Sprite compares equal
        /// to null. Unity's null check also treats a destroyed object as null, so a sprite
        /// destroyed elsewhere is rebuilt. make runs only on a miss, and its result is stored even
        /// when null, so a null result is retried on the next call.
        /// </summary>
        static Sprite Cached(string key, Func<Sprite> make)
        {
            if (cache.TryGetValue(key, out var s) && s != null)
            {
                return s;
            }
            s = make();
            cache[key] = s;
            return s;
        }

        /// <summary>Four equal slice borders in UI pixels.</summary>
        static Vector4 B(int ui)
        {
            // Same slice border on all four sides, each passed through CafeUI.SR. Callers pass a
            // value at or just above the sprite's corner radius, for example B(9) for radius 8, so
            // the whole curve lies in the unstretched corner slices.
            return new Vector4(CafeUI.SR(ui), CafeUI.SR(ui), CafeUI.SR(ui), CafeUI.SR(ui));
        }

        /// <summary>Active tab: radius 8.</summary>
        public static Sprite TabOnSprite => CafeCanvasUI.GetOrCreateSprite("kit.tabOn",
            CafeUI.RoundedRect("kit.tabOn", CafeUI.SR(32), CafeUI.SR(27), CafeUI.SR(8), GlassKit.ChipHover), B(9));

        /// <summary>Tile at rest.</summary>
        public static Sprite TileSprite => GlassKit.ChipSprite;

        /// <summary>Selected tile: an amber tint with an amber 1px border.</summary>
        public static Sprite TileSelSprite => CafeCanvasUI.GetOrCreateSprite("kit.tileSel",
            CafeUI.RoundedRectWithBorder("kit.tileSel", CafeUI.SR(32), CafeUI.SR(32), CafeUI.SR(10),
                GlassKit.FromHex(242, 166, 90, 0.08f), GlassKit.FromHex(242, 166, 90, 0.08f), GlassKit.Amber, CafeUI.SR(1), 1f), B(11));

        /// <summary>
        /// The rest and hover looks reuse GlassKit's chip sprites; only the selected look
        /// (TileSelSprite) is drawn here.
        /// </summary>
        public static Sprite TileHoverSprite => GlassKit.ChipHoverSprite;

        /// <summary>Scrollbar thumb, radius 2.</summary>
        public static Sprite ThumbSprite => CafeCanvasUI.GetOrCreateSprite("kit.thumb",
            CafeUI.RoundedRect("kit.thumb", CafeUI.SR(4), CafeUI.SR(16), CafeUI.SR(2), GlassKit.FromHex(255, 255, 255, 0.18f)),
            new Vector4(0f, CafeUI.SR(3), 0f, CafeUI.SR(3)));

        /// <summary>"own" / "incl." tag on a tile.</summary>
        public static Sprite OwnSprite => CafeCanvasUI.GetOrCreateSprite("kit.own",
            CafeUI.RoundedRect("kit.own", CafeUI.SR(16), CafeUI.SR(14), CafeUI.SR(5), GlassKit.FromHex(8, 11, 26, 0.7f)), B(6));

        /// <summary>
        /// 24 tall with radius 12, so the ends are full half-circles. The 12px border keeps them
        /// round when HeaderBeanTag widens the pill to fit its amount.
        /// </summary>
        public static Sprite PillSprite => CafeCanvasUI.GetOrCreateSprite("kit.pill24",
            CafeUI.RoundedRect("kit.pill24", CafeUI.SR(32), CafeUI.SR(24), CafeUI.SR(12), GlassKit.Chip), B(12));

        /// <summary>28x28, radius 8.</summary>
        public static Sprite BackSprite => CafeCanvasUI.GetOrCreateSprite("kit.back",
            CafeUI.RoundedRect("kit.back", CafeUI.SR(28), CafeUI.SR(28), CafeUI.SR(8), GlassKit.Chip), B(9));

        /// <summary>A chat line someone else wrote, with its flat tail corner bottom left.</summary>
        public static Sprite BubbleThemSprite => Bubble("kit.msgThem", GlassKit.ChipHover, false);

        /// <summary>Your own line, with its flat tail corner bottom right.</summary>
        public static Sprite BubbleMeSprite => Bubble("kit.msgMe", GlassKit.FromHex(242, 166, 90, 0.22f), true);

        /// <summary>
        /// Both bubbles are 40x40 with radius 14 everywhere except one bottom corner of radius 5.
        /// tailRight true flattens bottom-right (br = 5), false flattens bottom-left (bl = 5). The
        /// 15px border stays beyond the largest radius so corners survive slicing.
        /// </summary>
        static Sprite Bubble(string key, Color c, bool tailRight)
        {
            // Cached by the same key that GetOrCreateSprite receives, so the texture is drawn only
            // once per key.
            return Cached(key, () => CafeCanvasUI.GetOrCreateSprite(key,
                RoundedCorners(key, 40, 40, 14, 14, tailRight ? 14 : 5, tailRight ? 5 : 14, c), B(15)));
        }

        /// <summary>A rounded rect whose every corner radius can be chosen: the avatar tile,
        /// chat bubbles and anything else with a flat corner.</summary>
        static Texture2D RoundedCorners(string key, int wUi, int hUi,
            int tl, int tr, int bl, int br, Color color)
        {
            // The sizes and every corner radius are passed through CafeUI.SR, so all pixel math
            // below runs in texture pixels, not UI units.
            int w = CafeUI.SR(wUi), h = CafeUI.SR(hUi);
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false)
            {
                name = key,
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            // Row-major buffer. Unity's SetPixels puts row 0 at the bottom, so "top" below means
            // larger y.
            var pixels = new Color[w * h];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    // Sampling at the pixel centre (+0.5) keeps the shape symmetric, so mirrored
                    // pixels get mirrored alpha.
                    float px = x + 0.5f, py = y + 0.5f;
                    // The texture splits into four quadrants at its centre, and each pixel takes
                    // the radius of its own quadrant's corner. This is why corners can differ.
                    bool left = px < w * 0.5f, top = py > h * 0.5f;
                    float r = CafeUI.SR(top ? (left ? tl : tr) : (left ? bl : br));
                    // Centre of that corner's circle, r in from both edges of the quadrant's
                    // corner, for example (r, h - r) for top-left.
                    float cx = left ? r : w - r, cy = top ? h - r : r;
                    float a = 1f;
                    // Only pixels beyond the circle centre on both axes lie in the corner square.
                    // Everywhere else alpha stays 1, which gives the straight edges.
                    if (left ? px < cx : px > cx)
                    {
                        if (top ? py > cy : py < cy)
                        {
                            float dist = Mathf.Sqrt((px - cx) * (px - cx) + (py - cy) * (py - cy));
                            // A one-pixel antialiased rim. With r = 14: dist 13.5 or less gives 1,
                            // dist 14 gives 0.5, dist 14.5 or more gives 0.
                            a = Mathf.Clamp01(r - dist + 0.5f);
                        }
                    }
                    // Coverage scales the colour's own alpha, so a translucent fill stays
                    // translucent inside and fades out at the rim.
                    pixels[y * w + x] = new Color(color.r, color.g, color.b, color.a * a);
                }
            }
            tex.SetPixels(pixels);
            // Uploads without mipmaps and marks the texture no longer readable, so its pixels
            // cannot be read back on the CPU afterwards.
            tex.Apply(false, true);
            return tex;
        }

        /// <summary>Subtle radial gradient clipped to a rounded rect.
        /// <paramref name="stop"/> is the share of the farthest-corner distance the gradient reaches.</summary>
        public static Sprite RadialSprite(string key, int wUi, int hUi, int radiusUi,
            float cxPct, float cyPct, Color inner, Color outer, float stop = 0.7f)
        {
            // The cache is keyed only by key. The first call's size, colours and stop win, and
            // later calls with the same key but other parameters get that first sprite.
            return Cached(key, () => MakeRadial(key, wUi, hUi, radiusUi, cxPct, cyPct, inner, outer, stop));
        }

        static Sprite MakeRadial(string key, int wUi, int hUi, int radiusUi, float cxPct, float cyPct,
            Color inner, Color outer, float stop)
        {
            int w = CafeUI.SR(wUi), h = CafeUI.SR(hUi);
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = key, filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            // cyPct is measured from the top, texture y from the bottom. For example cyPct 0.7
            // gives cy = 0.3 * h, a centre 70% of the way down.
            float cx = cxPct * w, cy = (1f - cyPct) * h; // UI pct is y-down
            // The distance to the farthest corner sets the gradient's reach.
            float far = 0f;
            // Checks all four corners so the reach adapts to an off-centre centre. A centre low in
            // the sprite makes a top corner the farthest.
            foreach (var corner in new[] { Vector2.zero, new Vector2(w, 0f), new Vector2(0f, h), new Vector2(w, h) })
            {
                far = Mathf.Max(far, Vector2.Distance(corner, new Vector2(cx, cy)));
            }
            float rr = CafeUI.SR(radiusUi);
            var pixels = new Color[w * h];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(cx, cy));
                    // u reaches 1 at far * stop and stays there, so everything beyond that
                    // distance is the pure outer colour. With stop 0.7 the gradient ends at 70% of
                    // the farthest-corner distance.
                    float u = Mathf.Clamp01(d / (far * stop));
                    Color c = Color.Lerp(inner, outer, u);
                    // When one stop is fully transparent, its RGB is ignored and only alpha fades.
                    // Without this the lerp would drift the visible colour toward the transparent
                    // stop's RGB, for example toward black for a clear-black outer.
                    if (inner.a <= 0f) { c.r = outer.r; c.g = outer.g; c.b = outer.b; }
                    if (outer.a <= 0f) { c.r = inner.r; c.g = inner.g; c.b = inner.b; }
                    // Semi-transparent stops are blended against the glass reference colour.
                    float a = c.a < 1f && c.a > 0f
                        ? GlassKit.LinearBlendAlpha(new Color(c.r, c.g, c.b, 1f), c.a, GlassKit.GlassRef)
                        : c.a;
                    // Clip to the rounded rect.
                    float qx = Mathf.Abs(x + 0.5f - w * 0.5f) - (w * 0.5f - rr), qy = Mathf.Abs(y + 0.5f - h * 0.5f) - (h * 0.5f - rr);
                    // Signed distance to a rounded box of corner radius rr: negative inside, zero
                    // on the edge, positive outside. The 0.5 - sd clamp then gives full alpha
                    // inside and a one-pixel antialiased edge.
                    float sd = Mathf.Sqrt(Mathf.Max(qx, 0f) * Mathf.Max(qx, 0f) + Mathf.Max(qy, 0f) * Mathf.Max(qy, 0f)) + Mathf.Min(Mathf.Max(qx, qy), 0f) - rr;
                    // Final alpha is the gradient alpha (blended or raw) times the rounded-rect
                    // coverage.
                    pixels[y * w + x] = new Color(c.r, c.g, c.b, a * Mathf.Clamp01(0.5f - sd));
                }
            }
            tex.SetPixels(pixels);
            tex.Apply(false, true);
            // A zero border makes this a plain, unsliced sprite. ItemTile draws it with
            // Image.Type.Simple so the glow scales as a whole.
            return CafeCanvasUI.GetOrCreateSprite(key, tex, Vector4.zero);
        }

        /// <summary>The glow behind a tile's picture well.</summary>
        public static Sprite PhSprite => RadialSprite("kit.ph", 83, 62, 7, 0.5f, 0.7f,
            new Color(1f, 1f, 1f, 0.07f), new Color(1f, 1f, 1f, 0f), 0.7f);

        // ── Ellipsis by design ─────────────────────────────────────

        /// <summary>Marks a text whose ellipsis is intended, so the window mesh guard leaves it alone.</summary>
        public class EllipsisByDesign : MonoBehaviour
        {
        }

        /// <summary>
        /// Null is ignored, and the component is added only if absent, so calling it again on the
        /// same text adds no second marker.
        /// </summary>
        public static void MarkEllipsis(TextMeshProUGUI t)
        {
            if (t != null && t.GetComponent<EllipsisByDesign>() == null)
            {
                t.gameObject.AddComponent<EllipsisByDesign>();
            }
        }

        // ── Layout helpers ─────────────────────────────────────────

        /// <summary>Stretches across the parent's width at a fixed distance from its top.</summary>
        public static void PinTop(RectTransform rt, float left, float top, float right, float height)
        {
            // Example: PinTop(rt, 16, 10, 16, 136) puts the top edge 10 below the parent's top and
            // the bottom edge at 146. The width follows the parent minus 32.
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.offsetMin = new Vector2(left, -top - height);
            rt.offsetMax = new Vector2(-right, -top);
        }

        /// <summary>Fills the parent between a top and a bottom margin.</summary>
        public static void PinBand(RectTransform rt, float top, float bottom, float left = 0f, float right = 0f)
        {
            // Stretches on both axes. Unlike PinTop, the height follows the parent: it is the
            // parent's height minus top and bottom.
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.offsetMin = new Vector2(left, bottom);
            rt.offsetMax = new Vector2(-right, -top);
        }

        /// <summary>
        /// y grows downward from the parent's top-left corner. It is negated because anchored y
        /// grows upward.
        /// </summary>
        public static void PinTopLeft(RectTransform rt, float x, float y, float w, float h)
        {
            rt.anchorMax = rt.anchorMin = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(w, h);
        }

        /// <summary>A button without a colour transition.</summary>
        public static Button PlainButton(GameObject go, Graphic target)
        {
            // With no transition the button never tints or swaps on its own. Hover and selection
            // looks come only from code such as TabBar.Select and TileHover.
            var btn = go.AddComponent<Button>();
            btn.targetGraphic = target;
            btn.transition = Selectable.Transition.None;
            GlassKit.ClearStaleButtonTintFor(target);
            return btn;
        }

        /// <summary>
        /// SetParent with worldPositionStays false keeps the new object's local values, so anchors
        /// and offsets set afterwards apply relative to parent.
        /// </summary>
        public static RectTransform Rect(Transform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }

        /// <summary>The tab bar. <see cref="Select"/> recolours them all.</summary>
        public class TabBar
        {
            /// <summary>
            /// Buttons, Backgrounds and Labels are parallel lists filled together by Tabs, so index
            /// i refers to the same tab in each.
            /// </summary>
            public RectTransform Root;
            public readonly List<Button> Buttons = new();
            public readonly List<Image> Backgrounds = new();
            public readonly List<TextMeshProUGUI> Labels = new();

            /// <summary>
            /// An index that matches no tab, such as -1, turns every tab off. Tabs never calls
            /// this, so all tabs start muted until the caller selects one.
            /// </summary>
            public void Select(int index)
            {
                for (int i = 0; i < Buttons.Count; i++)
                {
                    bool on = i == index;
                    // The active tab gets the rounded TabOnSprite; inactive tabs get a clear
                    // sprite, so only the label colour marks them.
                    Backgrounds[i].sprite = on ? TabOnSprite : GlassKit.ClearSprite;
                    Labels[i].color = on ? GlassKit.Text : GlassKit.Muted;
                }
            }
        }

        /// <summary>
        /// Each tab is sized to its measured label plus padX. The horizontal group lays them out
        /// left to right with gap between them and never stretches them.
        /// </summary>
        public static TabBar Tabs(Transform parent, string[] names, Action<int> onSelect, float gap = 2f, float fontSize = 13f, float padX = 20f)
        {
            var bar = new TabBar { Root = Rect(parent, "Tabs") };
            // The group controls child sizes but does not force expansion, so each tab gets
            // exactly its LayoutElement's preferred size.
            var h = bar.Root.gameObject.AddComponent<HorizontalLayoutGroup>();
            h.spacing = gap;
            h.childControlWidth = true;
            h.childControlHeight = true;
            h.childForceExpandWidth = false;
            h.childForceExpandHeight = false;
            h.childAlignment = TextAnchor.UpperLeft;
            for (int i = 0; i < names.Length; i++)
            {
                // A per-iteration copy, so each click closure passes its own tab's index rather
                // than the loop's final value.
                int idx = i;
                var tabRt = Rect(bar.Root, "Tab_" + names[i]);
                var bg = tabRt.gameObject.AddComponent<Image>();
                bg.sprite = GlassKit.ClearSprite;
                bg.type = Image.Type.Sliced;
                var btn = PlainButton(tabRt.gameObject, bg);
                // With a null onSelect the tabs still receive clicks but trigger nothing.
                if (onSelect != null)
                {
                    btn.onClick.AddListener(() => onSelect(idx));
                }
                var lbl = GlassKit.Label(tabRt, names[i], fontSize, GlassKit.Muted, GlassKit.Weight.SemiBold);
                lbl.alignment = TextAlignmentOptions.Center;
                lbl.textWrappingMode = TextWrappingModes.NoWrap;
                lbl.overflowMode = TextOverflowModes.Overflow;
                CafeCanvasUI.StretchFill(lbl.rectTransform);
                // The label width is rounded up to a tenth: 47.23 becomes 47.3, and with padX 20
                // the tab is 67.3 wide.
                float textW = Mathf.Ceil(lbl.GetPreferredValues(names[i]).x * 10f) / 10f;
                var le = tabRt.gameObject.AddComponent<LayoutElement>();
                le.minWidth = le.preferredWidth = textW + padX;
                // Every tab is 27 tall, matching the 27px height of TabOnSprite's source texture.
                le.minHeight = le.preferredHeight = 27f;
                bar.Buttons.Add(btn);
                bar.Backgrounds.Add(bg);
                bar.Labels.Add(lbl);
            }
            return bar;
        }

        // ── Scroll area and grid ───────────────────────────────────

        /// <summary>A vertical scroll area between <paramref name="top"/> and <paramref name="bottom"/>,
        /// with a thin auto-hiding scrollbar on the right.</summary>
        public static (ScrollRect scroll, RectTransform viewport, RectTransform content) ScrollBody(Transform parent, string name, float top, float bottom = 0f)
        {
            // 1px side insets keep the scroll area inside the window's border; top and bottom come
            // from the caller.
            var root = Rect(parent, name);
            PinBand(root, top, bottom, 1f, 1f);

            var viewport = Rect(root, "Viewport");
            CafeCanvasUI.StretchFill(viewport);
            // RectMask2D clips the tiles or rows that scroll out of view.
            viewport.gameObject.AddComponent<RectMask2D>();
            // A fully transparent Image gives the viewport a raycast target, so drags and wheel
            // input over empty space still reach the ScrollRect.
            viewport.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0f);

            // Content hangs from the viewport's top at full width. The ContentSizeFitter sets its
            // height to what its layout group wants, and that height sets the scroll range.
            var content = Rect(viewport, "Content");
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.offsetMin = content.offsetMax = Vector2.zero;
            content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            // The scrollbar is 4px wide, 4 to 8 units in from the right edge, inset 10 at the top
            // and bottom.
            var barRt = Rect(root, "Scrollbar");
            barRt.anchorMin = new Vector2(1f, 0f);
            barRt.anchorMax = new Vector2(1f, 1f);
            barRt.pivot = new Vector2(1f, 0.5f);
            barRt.offsetMin = new Vector2(-8f, 10f);
            barRt.offsetMax = new Vector2(-4f, -10f);
            var area = Rect(barRt, "SlidingArea");
            CafeCanvasUI.StretchFill(area);
            var handle = Rect(area, "Handle");
            // The Scrollbar component repositions the handle's anchors itself, so only the offsets
            // are zeroed here.
            handle.offsetMin = handle.offsetMax = Vector2.zero;
            var handleImg = handle.gameObject.AddComponent<Image>();
            handleImg.sprite = ThumbSprite;
            handleImg.type = Image.Type.Sliced;
            var scrollbar = barRt.gameObject.AddComponent<Scrollbar>();
            scrollbar.handleRect = handle;
            scrollbar.targetGraphic = handleImg;
            // Bottom-to-top is the direction a vertical ScrollRect expects, so the handle tracks
            // the content correctly.
            scrollbar.direction = Scrollbar.Direction.BottomToTop;
            scrollbar.transition = Selectable.Transition.None;

            var scroll = root.gameObject.AddComponent<ScrollRect>();
            scroll.viewport = viewport;
            scroll.content = content;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.scrollSensitivity = 13f;
            scroll.inertia = true;
            scroll.decelerationRate = 0.135f;
            // Clamped stops the content at its ends, with no elastic overscroll.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.verticalScrollbar = scrollbar;
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
            // Starts hidden. With AutoHide the ScrollRect itself activates the bar once the
            // content grows taller than the viewport.
            barRt.gameObject.SetActive(false);
            return (scroll, viewport, content);
        }

        /// <summary>A three-column tile grid on the scroll content.</summary>
        public static GridLayoutGroup Grid3(RectTransform content, float cellH, int padTop = 10, int padBottom = 12)
        {
            // Adds the grid to the scroll content, so the content's ContentSizeFitter grows with
            // the rows the grid needs.
            var grid = content.gameObject.AddComponent<GridLayoutGroup>();
            // Total width is 16 + 3 * 96.67 + 2 * 8 + 16 = 338, the width of ScrollBody's root
            // inside a 340 window.
            grid.cellSize = new Vector2(TileW, cellH);
            grid.spacing = new Vector2(TileGap, TileGap);
            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            grid.constraintCount = 3;
            grid.startCorner = GridLayoutGroup.Corner.UpperLeft;
            grid.startAxis = GridLayoutGroup.Axis.Horizontal;
            grid.childAlignment = TextAnchor.UpperLeft;
            // Only the vertical padding is configurable; the 16px sides must stay in step with
            // GridInner.
            grid.padding = new RectOffset(16, 16, padTop, padBottom);
            return grid;
        }

        // ── Item tiles ─────────────────────────────────────────────

        public class Tile
        {
            /// <summary>
            /// Filled by ItemTile. Sub and SubBean stay null when the tile has no sub line or no
            /// bean, and Own stays null when no tag text was given.
            /// </summary>
            public GameObject Go;
            public Button Button;
            public Image Background;
            public Image Picture;
            public TextMeshProUGUI Name;
            public TextMeshProUGUI Sub;
            public Image SubBean;
            public TextMeshProUGUI Own;
            /// <summary>
            /// Remembered apart from the sprite, so TileHover can restore the right look after the
            /// pointer leaves.
            /// </summary>
            bool selected;

            /// <summary>
            /// Sets both the flag and the sprite. Calling it with the current state only redraws,
            /// which TileHover relies on.
            /// </summary>
            public void SetSelected(bool on)
            {
                selected = on;
                Background.sprite = on ? TileSelSprite : TileSprite;
            }

            public bool Selected => selected;
        }

        /// <summary>Hover feedback for a tile: the fill lifts while pointed at;
        /// a selected tile keeps its selection look.</summary>
        class TileHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
        {
            /// <summary>
            /// Set by ItemTile right after the component is added; while it is null the handlers do
            /// nothing.
            /// </summary>
            public Tile tile;

            public void OnPointerEnter(PointerEventData e)
            {
                // A selected tile keeps its amber look under the pointer; only a tile at rest
                // lifts to the hover sprite.
                if (tile != null && !tile.Selected)
                {
                    tile.Background.sprite = TileHoverSprite;
                }
            }

            public void OnPointerExit(PointerEventData e)
            {
                if (tile != null)
                {
                    // Re-applies the current selection state, which puts back either the rest
                    // sprite or the selected sprite, whichever was showing before hover.
                    tile.SetSelected(tile.Selected);
                }
            }
        }

        // ── The detail pane ────────────────────────────────────────

        public class Detail
        {
            /// <summary>
            /// Built by DetailPane. Screens fill it through Show and SetTurn, put their buttons
            /// into Row, and set Why themselves.
            /// </summary>
            public RectTransform Root;
            public Image Picture;
            public TextMeshProUGUI Name;
            public TextMeshProUGUI Sub;
            public TextMeshProUGUI Desc;
            public TextMeshProUGUI Why;
            public RectTransform Row;
            public GameObject TurnGo;
            public Button turnBtn;

            /// <summary>
            /// Leaves Why, Row and the turn button untouched.
            /// </summary>
            public void Show(Sprite picture, Color pictureColor, string name, string sub, string desc)
            {
                Picture.sprite = picture;
                // A null picture gets a fully transparent colour. An Image with no sprite would
                // otherwise draw a solid rectangle.
                Picture.color = picture != null ? pictureColor : new Color(1f, 1f, 1f, 0f);
                Name.text = name ?? "";
                Sub.text = sub ?? "";
                Desc.text = desc ?? "";
            }

            /// <summary>Shows or hides the turn button; on a touch phone it grows to at least 44px.</summary>
            public void SetTurn(bool show, UnityEngine.Events.UnityAction onClick)
            {
                // TurnGo is set only by DetailPane, so a Detail built any other way ignores this
                // call.
                if (TurnGo == null)
                {
                    return;
                }
                TurnGo.SetActive(show);
                if (!show)
                {
                    return;
                }
                // On touch phones the button is at least 44 square, larger if
                // PhoneLayout.ButtonUnits asks for more; elsewhere it is 32.
                float em = PhoneLayout.TouchPhone ? Mathf.Max(PhoneLayout.ButtonUnits, 44f) : 32f;
                ((RectTransform)TurnGo.transform).sizeDelta = new Vector2(em, em);
                // Clears handlers from an earlier item first, so repeated calls never stack click
                // handlers. A null onClick leaves the button with no handler.
                turnBtn.onClick.RemoveAllListeners();
                if (onClick != null)
                {
                    turnBtn.onClick.AddListener(onClick);
                }
            }
        }

        /// <summary>
        /// Three tiles across 254 units: 254 / 3 = 84.67.
        /// </summary>
        public static float SplitTileW => 254f / 3f;

        /// <summary>
        /// The pane is a column pinned to the panel's right edge, SplitDetailW (262) wide. It spans
        /// from top down to 1 above the bottom and sits 1 in from the right. Its parts stack from
        /// the top (well, name, sub), with the description taking whatever height remains above the
        /// footer.
        /// </summary>
        public static Detail DetailPane(Transform panel, float top)
        {
            var d = new Detail();
            d.Root = Rect(panel, "Detail");
            d.Root.anchorMin = new Vector2(1f, 0f);
            d.Root.anchorMax = new Vector2(1f, 1f);
            d.Root.pivot = new Vector2(1f, 1f);
            // The left edge sits 263 in from the right edge, and the right edge 1 in, giving
            // exactly SplitDetailW.
            d.Root.offsetMin = new Vector2(-SplitDetailW - 1f, 1f);
            d.Root.offsetMax = new Vector2(-1f, -top);

            var divider = Rect(d.Root, "Divider");
            divider.anchorMin = new Vector2(0f, 0f);
            divider.anchorMax = new Vector2(0f, 1f);
            divider.pivot = new Vector2(0f, 0.5f);
            // A 1px line down the pane's left edge, inset 12 from the bottom and 4 from the top,
            // separating it from the tile grid.
            divider.offsetMin = new Vector2(0f, 12f);
            divider.offsetMax = new Vector2(1f, -4f);
            var divImg = divider.gameObject.AddComponent<Image>();
            divImg.color = new Color(1f, 1f, 1f, 0.08f);
            divImg.raycastTarget = false;

            // The 136px well; the picture inside, inset 14px at the sides and 10px top and bottom.
            var well = Rect(d.Root, "Well");
            // The well occupies 10 to 146 below the pane's top. The name then starts 10 lower, at
            // 156.
            PinTop(well, 16f, 10f, 16f, 136f);
            var wellImg = well.gameObject.AddComponent<Image>();
            wellImg.sprite = GlassKit.ChipSprite;
            wellImg.type = Image.Type.Sliced;
            wellImg.raycastTarget = false;

            var pic = Rect(well, "Picture");
            pic.anchorMin = Vector2.zero;
            pic.anchorMax = Vector2.one;
            pic.offsetMin = new Vector2(14f, 10f);
            pic.offsetMax = new Vector2(-14f, -10f);
            d.Picture = pic.gameObject.AddComponent<Image>();
            d.Picture.preserveAspect = true;
            d.Picture.raycastTarget = false;
            // Starts transparent so the empty pane shows no picture until Show assigns one.
            d.Picture.color = new Color(1f, 1f, 1f, 0f);

            // A turn control on the well, hidden until needed.
            var (turnGo, turnBtn, _) = GlassKit.IconButton(well, "kit-rotate", null, 32f, "Turn (R)");
            // Pinned to the well's bottom-right corner, 8 in from each edge.
            var turnRt = (RectTransform)turnGo.transform;
            turnRt.anchorMax = new Vector2(1f, 0f);
            turnRt.anchorMin = new Vector2(1f, 0f);
            turnRt.pivot = new Vector2(1f, 0f);
            turnRt.anchoredPosition = new Vector2(-8f, 8f);
            d.TurnGo = turnGo;
            d.turnBtn = turnBtn;
            // Hidden until SetTurn(true) shows it and sizes it.
            turnGo.SetActive(false);

            // Name one line; sub 12 muted at y=179.
            d.Name = GlassStyle.Text(d.Root, "", GlassStyle.Role.H2);
            d.Name.alignment = TextAlignmentOptions.TopLeft;
            d.Name.textWrappingMode = TextWrappingModes.NoWrap;
            GlassStyle.SetAutoSize(d.Name, 12f, GlassStyle.SizeOf(GlassStyle.Role.H2));
            MarkEllipsis(d.Name);
            // The name occupies 156 to 176 and the sub 179 to 195, leaving a gap of a few units
            // down to the description at 202.
            PinTop(d.Name.rectTransform, 16f, 156f, 16f, 20f);

            d.Sub = GlassKit.Label(d.Root, "", 12f, GlassKit.Muted);
            d.Sub.alignment = TextAlignmentOptions.TopLeft;
            d.Sub.textWrappingMode = TextWrappingModes.NoWrap;
            MarkEllipsis(d.Sub);
            PinTop(d.Sub.rectTransform, 16f, 179f, 16f, 16f);

            // The description fills the space between the sub and the button row.
            d.Desc = GlassKit.Label(d.Root, "", 12f, GlassKit.Muted);
            d.Desc.alignment = TextAlignmentOptions.TopLeft;
            d.Desc.textWrappingMode = TextWrappingModes.Normal;
            d.Desc.overflowMode = TextOverflowModes.Ellipsis;
            d.Desc.lineSpacing = 6f;
            // The description runs from 202 below the top down to FooterH + 6 = 75 above the
            // bottom. Longer text wraps and ends in an ellipsis instead of running into the hint
            // or the buttons.
            PinBand(d.Desc.rectTransform, 202f, FooterH + 6f, 16f, 16f);

            // A hint line above the button row, hidden until needed.
            d.Why = GlassKit.Label(d.Root, "", 12f, GlassKit.Muted);
            d.Why.alignment = TextAlignmentOptions.BottomRight;
            d.Why.textWrappingMode = TextWrappingModes.NoWrap;
            var whyRt = d.Why.rectTransform;
            whyRt.anchorMin = new Vector2(0f, 0f);
            whyRt.anchorMax = new Vector2(1f, 0f);
            whyRt.pivot = new Vector2(0.5f, 0f);
            // The hint is a 15-tall strip from 54 to 69 above the bottom, right-aligned, just over
            // the button row.
            whyRt.offsetMin = new Vector2(16f, FooterH - 15f);
            whyRt.offsetMax = new Vector2(-16f, FooterH);
            // Hidden by default; screens show it when they have something to say.
            d.Why.gameObject.SetActive(false);

            // The button row: full width minus 16, 36px tall, 12 above the bottom.
            d.Row = Rect(d.Root, "Row");
            d.Row.anchorMin = new Vector2(0f, 0f);
            d.Row.anchorMax = new Vector2(1f, 0f);
            d.Row.pivot = new Vector2(0.5f, 0f);
            d.Row.offsetMin = new Vector2(16f, 12f);
            // The row spans 12 to 48 above the pane's bottom. Screens add their buttons to it.
            d.Row.offsetMax = new Vector2(-16f, 12f + 36f);
            return d;
        }

        /// <summary>A plain-language description of a furniture item: its own text if it has one,
        /// otherwise a line by kind, followed by notes on mounting, surfaces and walking.</summary>
        public static string DescribeItem(FurnitureData d)
        {
            // Null data gives an empty string, not an exception.
            if (d == null)
            {
                return "";
            }
            // An item's own description replaces everything below, including the mounting, surface
            // and walking notes.
            if (!string.IsNullOrEmpty(d.description))
            {
                return d.description;
            }

            var parts = new List<string>();
            // A null id becomes empty, so the prefix and equality checks below simply fail to
            // match.
            string id = d.id ?? "";
            // Order matters. "display_poster…" and "display_tv_wall" must be tested before the
            // general "display_" prefix, or they would get the generic line. For example
            // "display_poster_wide" gets the poster text, while "display_frame" gets the link
            // text.
            if (id.StartsWith("display_poster"))
            {
                parts.Add("Shows a picture you upload. The frame takes the picture's shape.");
            }
            else if (id == "display_tv_wall")
            {
                parts.Add("Shows a picture or plays a video you upload. A double click plays it big, with sound.");
            }
            else if (id.StartsWith("display_"))
            {
                parts.Add("Shows a picture you upload, with a link visitors can open.");
            }
            else if (id == "project_stand")
            {
                parts.Add("Presents your project to visitors: picture, pitch and links.");
            }
            else if (id == "qa_board")
            {
                parts.Add("Visitors leave questions here and you answer them.");
            }
            else if (FurnitureGroups.IsRecordPlayer(id))
            {
                parts.Add("Plays the records you own for everyone in the room.");
            }
            else if (id == "pet_cat" || id == "pet_hedgehog" || id == "pet_snake" || id == "pet_owl" || id == "pet_capybara")
            {
                parts.Add("Your own pet. It follows you from room to room, or explores a room on its own. Give it a name and a colour. "
                    + (PhoneLayout.TouchPhone ? "Press and hold it" : "Right-click it")
                    + " to tell it what to do. In your own room it can also stay and live there while you are away.");
            }
            else if (id == "pet_dog")
            {
                parts.Add("Your own dog. It follows you from room to room, or explores a room on its own. Give it a name and a fur colour. "
                    + (PhoneLayout.TouchPhone ? "Press and hold it" : "Right-click it")
                    + " to tell it what to do. In your own room it can also stay and live there while you are away.");
            }
            else if (id == "bot_barista_station")
            {
                parts.Add("Hires a barista for your room. It stands on the tile you put it on, greets visitors, chats and serves coffee. One per room. Pick it up to send the barista home.");
            }
            else if (id == "cafe_radio")
            {
                parts.Add("Plays live internet radio stations for everyone in the room.");
            }
            else if (d.isGameCabinet)
            {
                parts.Add("Visitors can play a game on it.");
            }
            else if (d.canSitOn)
            {
                // The main seat plus one per extra offset. Two extra offsets give "Seats 3. Click
                // it to sit down.", and a null array counts as none.
                int seats = 1 + (d.additionalSeatOffsets != null ? d.additionalSeatOffsets.Length : 0);
                parts.Add(seats == 1 ? "A seat for one. Click it to sit down." : string.Format("Seats {0}. Click it to sit down.", seats));
            }
            else
            {
                // The category decides only when no id or flag above matched; unlisted categories
                // fall to "Decoration for your room."
                switch (d.category)
                {
                    case FurnitureCategory.Tables:
                        parts.Add("A table for your room.");
                        break;
                    case FurnitureCategory.Lighting:
                        parts.Add("Adds a warm light.");
                        break;
                    case FurnitureCategory.Plants:
                        parts.Add("A plant to make the room cosier.");
                        break;
                    case FurnitureCategory.Shelving:
                        parts.Add("Storage for the wall or the floor.");
                        break;
                    case FurnitureCategory.Kitchen:
                        parts.Add("A piece for your cafe counter or kitchen.");
                        break;
                    case FurnitureCategory.Electronics:
                        parts.Add("Equipment for your room.");
                        break;
                    case FurnitureCategory.Rare:
                        parts.Add("A rare piece.");
                        break;
                    default:
                        parts.Add("Decoration for your room.");
                        break;
                }
            }

            // These notes are appended after whichever first line was chosen. A wall-mounted
            // lighting item reads "Adds a warm light. Hangs on a wall."
            if (d.mountType == FurnitureMountType.Wall)
            {
                parts.Add("Hangs on a wall.");
            }
            if (d.isPlacementSurface)
            {
                parts.Add("Small items can stand on top of it.");
            }
            if (d.canWalkOver)
            {
                // counter_flap gets its own walk-through note; every other walkable item gets the
                // generic one.
                parts.Add(d.id == "counter_flap"
                    ? "You can walk through it. The lid lifts on its own. As the room owner you can lock it."
                    : "You can walk over it.");
            }
            // Sentences are joined with single spaces; each one already ends in its own full stop.
            return string.Join(" ", parts);
        }

        // ── The footer row of a window ─────────────────────────────

        /// <summary>A 36px primary button with the price bean drawn as its own image
        /// to the left of the label.</summary>
        public static (GameObject, Button, TextMeshProUGUI, Image) BeanButton(Transform parent, string text, UnityEngine.Events.UnityAction onClick)
        {
            // A 36-tall primary button, with a 14x14 bean placed 14 in from its left edge and
            // vertically centred.
            var (go, btn, lbl) = GlassKit.PrimaryButton(parent, text, onClick, null, 36f);
            var beanRt = Rect(go.transform, "Bean");
            beanRt.anchorMax = beanRt.anchorMin = new Vector2(0f, 0.5f);
            beanRt.pivot = new Vector2(0f, 0.5f);
            beanRt.sizeDelta = new Vector2(14f, 14f);
            beanRt.anchoredPosition = new Vector2(14f, 0f);
            var bean = beanRt.gameObject.AddComponent<Image>();
            bean.sprite = RoomHudUI.BeanSprite;
            bean.raycastTarget = false;
            // Sizes the label and the whole button around the text, leaving room for the bean.
            SetBeanButtonText(go, lbl, text, bean);
            return (go, btn, lbl, bean);
        }

        /// <summary>
        /// Lays the label out by hand and resizes the button to fit. Call it again after changing
        /// the text or hiding the bean. It returns the new width so callers can place neighbours.
        /// </summary>
        public static float SetBeanButtonText(GameObject go, TextMeshProUGUI lbl, string text, Image bean)
        {
            lbl.text = text;
            // The bean counts only while its own GameObject is active. Deactivating the bean
            // before calling this drops its space.
            bool paid = bean != null && bean.gameObject.activeSelf;
            float textW = Mathf.Ceil(lbl.GetPreferredValues(text).x);
            var ltr = lbl.rectTransform;
            ltr.anchorMax = ltr.anchorMin = new Vector2(0f, 0.5f);
            ltr.pivot = new Vector2(0f, 0.5f);
            ltr.sizeDelta = new Vector2(textW + 2f, 20f);
            // With a bean the text starts at 35, which is 14 of margin, 14 of bean and 7 of gap;
            // without it the text starts at 14.
            float gx = paid ? 35f : 14f;
            ltr.anchoredPosition = new Vector2(gx, 0f);
            // Example: text 40 wide with a bean gives 35 + 40 + 14 = 89; without the bean, 14 + 40
            // + 14 = 68.
            float fullW = gx + textW + 14f;
            ((RectTransform)go.transform).sizeDelta = new Vector2(fullW, 36f);
            return fullW;
        }

        /// <summary>Enables or disables a primary button, swapping its sprite and label colour.</summary>
        public static void SetPrimaryEnabled(Button btn, TextMeshProUGUI label, bool enabled)
        {
            // Only the sprite and label colour change. The sprite is swapped only when the target
            // graphic is an Image, and a null label is skipped.
            btn.interactable = enabled;
            var img = btn.targetGraphic as Image;
            if (img != null)
            {
                img.sprite = enabled ? GlassKit.PrimarySprite : GlassKit.PrimaryDisabledSprite;
            }
            if (label != null)
            {
                label.color = enabled ? GlassKit.Ink : InkDisabled;
            }
        }

        // ── Listing rows ───────────────────────────────────────────

        public class Row
        {
            /// <summary>
            /// Built by ListRow. Button stays null for a non-clickable row. Meta starts empty for
            /// callers to fill with MetaText, MetaDot, CountBadge or MetaButton.
            /// </summary>
            public GameObject Go;
            public Button Button;
            public Image Avatar;
            public TextMeshProUGUI Name;
            public TextMeshProUGUI Sub;
            public RectTransform Meta;   // the buttons/pill, grows with its children
            public RectTransform Text;   // everything between the avatar and the meta
        }

        /// <summary>A 56px row: 36px avatar at x=8, text block at x=56, a RIGHT-pinned meta strip
        /// that grows with its children. Name and sub sit in a pair anchored to the block's middle,
        /// the name growing up from it and the sub down.
        /// <paramref name="clickable"/> false leaves the row a plain panel, without a <see cref="Button"/>.</summary>
        public static Row ListRow(Transform parent, string goName, string userId, string name, string sub, bool clickable)
        {
            // Builds a 56-tall row: avatar on the left, text block in the middle, meta strip
            // pinned right. The text block starts at full width and overlaps the meta strip until
            // FitRowText narrows it.
            var row = new Row();
            var rt = Rect(parent, goName);
            row.Go = rt.gameObject;
            var rowLe = row.Go.AddComponent<LayoutElement>();
            // The fixed 56 height is a LayoutElement, so a vertical layout group in the parent
            // stacks rows at that height.
            rowLe.minHeight = rowLe.preferredHeight = 56f;
            var bg = row.Go.AddComponent<Image>();
            bg.sprite = GlassKit.ClearSprite;
            bg.type = Image.Type.Sliced;
            // A clickable row is clear at rest and swaps to the chip sprite on hover and the
            // chip-hover sprite while pressed.
            if (clickable)
            {
                row.Button = row.Go.AddComponent<Button>();
                row.Button.targetGraphic = bg;
                row.Button.transition = Selectable.Transition.SpriteSwap;
                var st = new SpriteState { highlightedSprite = GlassKit.ChipSprite, pressedSprite = GlassKit.ChipHoverSprite };
                row.Button.spriteState = st;
                GlassKit.ClearStaleButtonTintFor(bg);
            }
            else
            {
                // A plain row turns off raycasting on its background, so it does not catch pointer
                // events itself.
                bg.raycastTarget = false;
            }

            // The avatar: 36px at x=8.
            var av = Rect(rt, "Avatar");
            av.anchorMax = av.anchorMin = new Vector2(0f, 0.5f);
            av.pivot = new Vector2(0f, 0.5f);
            av.sizeDelta = new Vector2(36f, 36f);
            av.anchoredPosition = new Vector2(8f, 0f);
            row.Avatar = av.gameObject.AddComponent<Image>();
            // The same user id always gives the same avatar colours; see AvatarSprite.
            row.Avatar.sprite = AvatarSprite(userId);
            row.Avatar.raycastTarget = false;

            // The meta strip: RIGHT-pinned, as wide as its children want.
            row.Meta = Rect(rt, "Meta");
            // Anchored to the right edge at full height, with both x offsets at -8. Width comes
            // only from the ContentSizeFitter, and the right pivot makes the strip grow leftward.
            row.Meta.anchorMin = new Vector2(1f, 0f);
            row.Meta.anchorMax = new Vector2(1f, 1f);
            row.Meta.pivot = new Vector2(1f, 0.5f);
            row.Meta.offsetMin = new Vector2(-8f, 0f);
            row.Meta.offsetMax = new Vector2(-8f, 0f);
            var metaH = row.Meta.gameObject.AddComponent<HorizontalLayoutGroup>();
            metaH.spacing = 8f;
            metaH.childAlignment = TextAnchor.MiddleRight;
            metaH.childControlWidth = true;
            metaH.childControlHeight = true;
            metaH.childForceExpandWidth = false;
            metaH.childForceExpandHeight = false;
            // Children keep their order left to right and are packed against the right edge
            // (MiddleRight alignment).
            metaH.reverseArrangement = false;
            row.Meta.gameObject.AddComponent<ContentSizeFitter>().horizontalFit = ContentSizeFitter.FitMode.PreferredSize;

            // The text block: left margin 56, right margin 8.
            row.Text = Rect(rt, "Tx");
            row.Text.anchorMin = new Vector2(0f, 0f);
            row.Text.anchorMax = new Vector2(1f, 1f);
            // Starts 56 in, just past the 8 + 36 avatar plus a 12 gap. The right inset of 8 is
            // replaced by FitRowText once the meta strip's width is known.
            row.Text.offsetMin = new Vector2(56f, 0f);
            row.Text.offsetMax = new Vector2(-8f, 0f);

            row.Name = GlassStyle.Text(row.Text, name, GlassStyle.Role.H3);
            row.Name.name = "Name";
            row.Name.textWrappingMode = TextWrappingModes.NoWrap;
            row.Name.overflowMode = TextOverflowModes.Ellipsis;
            row.Name.alignment = TextAlignmentOptions.BottomLeft;
            var nrt = row.Name.rectTransform;
            nrt.anchorMin = new Vector2(0f, 0.5f);
            nrt.anchorMax = new Vector2(1f, 0.5f);
            nrt.pivot = new Vector2(0f, 0f);
            // The name's box runs from 0.5 below the row's midline to 16 above it. Bottom-left
            // alignment sets its baseline area on the midline.
            nrt.offsetMin = new Vector2(0f, -0.5f);
            nrt.offsetMax = new Vector2(0f, 16f);

            row.Sub = GlassKit.Label(row.Text, sub ?? "", 12f, GlassKit.Muted);
            row.Sub.name = "Sub";
            row.Sub.textWrappingMode = TextWrappingModes.NoWrap;
            row.Sub.overflowMode = TextOverflowModes.Ellipsis;
            row.Sub.alignment = TextAlignmentOptions.TopLeft;
            var srt = row.Sub.rectTransform;
            srt.anchorMin = new Vector2(0f, 0.5f);
            srt.anchorMax = new Vector2(1f, 0.5f);
            srt.pivot = new Vector2(0f, 1f);
            // The sub's box runs from 0.5 to 15.5 below the midline with top alignment. Name and
            // sub meet at the midline with a 1-unit gap.
            srt.offsetMin = new Vector2(0f, -15.5f);
            srt.offsetMax = new Vector2(0f, -0.5f);
            // The sub is hidden when null or empty; its object still exists so it can be filled in
            // later.
            row.Sub.gameObject.SetActive(!string.IsNullOrEmpty(sub));

            MarkEllipsis(row.Name);
            MarkEllipsis(row.Sub);

            return row;
        }

        /// <summary>Stops the name and the sub just short of the meta strip, so a dot or the pill
        /// does not get written over. Called whenever a row is filled in or the strip changes.</summary>
        public static void FitRowText(Row row)
        {
            // Forces the meta strip's layout and ContentSizeFitter to run now. Otherwise
            // rect.width could still hold the size from before the latest children were added.
            LayoutRebuilder.ForceRebuildLayoutImmediate(row.Meta);
            float metaW = row.Meta.rect.width;
            // Example: a strip 60 wide moves the text's right edge to 8 + 60 + 12 = 80 from the
            // row's right. A strip narrower than 0.5 counts as empty and leaves the 8 margin.
            row.Text.offsetMax = new Vector2(-(8f + (metaW > 0.5f ? metaW + 12f : 0f)), 0f);
        }

        // ── Meta controls of a list row ────────────────────────────

        public static TextMeshProUGUI MetaText(Transform meta, string text)
        {
            // Muted 12pt text on one line, sized for the meta strip's horizontal layout.
            var l = GlassKit.Label(meta, text, 12f, GlassKit.Muted);
            l.textWrappingMode = TextWrappingModes.NoWrap;
            l.overflowMode = TextOverflowModes.Overflow;
            l.alignment = TextAlignmentOptions.MidlineRight;
            var le = l.gameObject.AddComponent<LayoutElement>();
            // Preferred width is the measured text rounded up plus 1, and height 16, so the
            // strip's layout group gives it exactly that.
            le.preferredWidth = Mathf.Ceil(l.GetPreferredValues(text).x) + 1f;
            le.preferredHeight = 16f;
            return l;
        }

        /// <summary>
        /// A 7px green dot; the LayoutElement keeps the strip's layout group from resizing it.
        /// </summary>
        public static Image MetaDot(Transform meta)
        {
            var d = GlassKit.RoundDot(meta, GlassKit.GreenOk, 7f, "Dot");
            var le = d.gameObject.AddComponent<LayoutElement>();
            le.preferredWidth = le.preferredHeight = 7f;
            return d;
        }

        /// <returns>The badge's game object.</returns>
        public static GameObject CountBadge(Transform parent, string text)
        {
            var badgeRt = Rect(parent, "Cnt");
            var img = badgeRt.gameObject.AddComponent<Image>();
            // A 16x16 amber capsule with radius 8. Its 8px border keeps the round ends when the
            // badge widens for longer counts.
            img.sprite = CafeCanvasUI.GetOrCreateSprite("kit.cnt",
                CafeUI.RoundedRect("kit.cnt", CafeUI.SR(16), CafeUI.SR(16), CafeUI.SR(8), GlassKit.Amber), B(8));
            img.type = Image.Type.Sliced;
            img.raycastTarget = false;
            var lbl = GlassKit.Label(badgeRt, text, 10f, GlassKit.Ink, GlassKit.Weight.Bold);
            lbl.alignment = TextAlignmentOptions.Center;
            lbl.textWrappingMode = TextWrappingModes.NoWrap;
            lbl.overflowMode = TextOverflowModes.Overflow;
            CafeCanvasUI.StretchFill(lbl.rectTransform);
            // At least 16 wide, so one digit stays a circle. Wider text grows it by its width plus
            // 8: a 19-wide "128" makes it 27.
            float w = Mathf.Max(16f, Mathf.Ceil(lbl.GetPreferredValues(text).x) + 8f);
            var le = badgeRt.gameObject.AddComponent<LayoutElement>();
            // Sets both the LayoutElement and sizeDelta, so the badge has the right size with or
            // without a layout group in the parent.
            le.preferredWidth = le.minWidth = w;
            le.preferredHeight = le.minHeight = 16f;
            badgeRt.sizeDelta = new Vector2(w, 16f);
            return badgeRt.gameObject;
        }

        /// <summary>A text button for a row's meta strip: "p" primary, "c" chip, anything else secondary.
        /// It is as wide as its label plus 28px.</summary>
        public static (GameObject go, Button btn, TextMeshProUGUI lbl) MetaButton(
            Transform meta, string text, UnityEngine.Events.UnityAction onClick, string kind, float height = 32f)
        {
            // Any kind other than "p" or "c" gets the plain secondary button.
            GameObject go;
            Button btn;
            TextMeshProUGUI lbl;
            if (kind == "p")
            {
                (go, btn, lbl) = GlassKit.PrimaryButton(meta, text, onClick, null, height);
            }
            else
            {
                (go, btn, lbl) = GlassKit.SecondaryButton(meta, text, onClick, null, height);
                if (kind == "c")
                {
                    // Only the row chip: the chip sprite replaces the secondary outline.
                    var bg = btn.targetGraphic as Image;
                    bg.sprite = GlassKit.ChipSprite;
                    // spriteState is a struct property. It is copied, changed and assigned back,
                    // because editing the returned copy alone would have no effect.
                    var st = btn.spriteState;
                    st.highlightedSprite = GlassKit.ChipHoverSprite;
                    btn.spriteState = st;
                }
            }
            var le = go.GetOrAdd<LayoutElement>();
            // Width is the label's measured width rounded up plus 28. A 50-wide label makes a
            // 78-wide button at the given height.
            le.preferredWidth = le.minWidth = Mathf.Ceil(lbl.GetPreferredValues(text).x) + 28f;
            le.preferredHeight = le.minHeight = height;
            return (go, btn, lbl);
        }

        /// <summary>A section heading of a list.</summary>
        public static TextMeshProUGUI Section(Transform parent, string text)
        {
            // A one-line overline heading, left-aligned and vertically centred in its box.
            var s = GlassStyle.Overline(parent, text);
            s.alignment = TextAlignmentOptions.MidlineLeft;
            s.textWrappingMode = TextWrappingModes.NoWrap;
            return s;
        }

        public static TextMeshProUGUI EmptyLine(Transform parent, string text)
        {
            // Muted body text, centred and wrapping, for a list with nothing to show.
            var l = GlassStyle.Text(parent, text, GlassStyle.Role.Body, GlassKit.Muted);
            l.alignment = TextAlignmentOptions.Center;
            l.textWrappingMode = TextWrappingModes.Normal;
            return l;
        }

        /// <summary>
        /// Five colour pairs: element 0 is the gradient's start colour, element 1 its end colour.
        /// AvatarSprite picks one pair by hashing the user id.
        /// </summary>
        static readonly Color32[][] AvatarPalette =
        {
            new Color32[]{new (0x6F, 0xCF, 0x97, 0xff), new (0x2B, 0x7A, 0x5A, 0xff)},
            new Color32[]{new (0xF2, 0xA6, 0x5A, 0xff), new (0x9B, 0x4D, 0x2A, 0xff)},
            new Color32[]{new (0xC2, 0x47, 0x7A, 0xff), new (0x3A, 0x2A, 0x6E, 0xff)},
            new Color32[]{new (0x4F, 0xA3, 0x6B, 0xff), new (0x1E, 0x4A, 0x4A, 0xff)},
            new Color32[]{new (0x6B, 0x8B, 0xF2, 0xff), new (0x2B, 0x3A, 0x6E, 0xff)}
        };

        /// <summary>The avatar colour picked by the user id's hash mod 5,
        /// drawn as a 36px 135deg gradient tile with 12px radius.
        /// A u=(x+(h-1-y))/(2(h-1)) gradient IS the 135deg direction.</summary>
        public static Sprite AvatarSprite(string userId)
        {
            // A simple polynomial string hash. int arithmetic wraps on overflow in C#'s default
            // unchecked context. Example: "ab" gives 97, then 97 * 31 + 98 = 3105, so palette
            // index 3105 % 5 = 0.
            int hash = 0;
            if (!string.IsNullOrEmpty(userId))
            {
                foreach (char ch in userId)
                {
                    hash = hash * 31 + ch;
                }
            }

            // A null or empty id hashes to 0 and gets the first pair.
            int i = Mathf.Abs(hash) % AvatarPalette.Length;
            string key = "kit.av36." + i;
            // Keyed by palette index, not by user, so at most five avatar sprites are drawn and
            // users share them.
            return Cached(key, () => MakeAvatar(key, i));
        }

        static Sprite MakeAvatar(string key, int i)
        {
            // Side and corner radius are passed through CafeUI.SR, and all pixel math below runs
            // in texture pixels.
            int s = CafeUI.SR(36), rr = CafeUI.SR(12);
            var tex = new Texture2D(s, s, TextureFormat.RGBA32, false)
            {
                name = key,
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            var ca = (Color)AvatarPalette[i][0];
            var cb = (Color)AvatarPalette[i][1];
            var pixels = new Color[s * s];
            for (int y = 0; y < s; y++)
            {
                for (int x = 0; x < s; x++)
                {
                    // Texture row 0 is the bottom. The top-left pixel (x = 0, y = s - 1) gets u =
                    // 0, the pure first colour. The bottom-right pixel (x = s - 1, y = 0) gets u =
                    // 1, the pure second colour.
                    float u = Mathf.Clamp01((x + (s - 1 - y)) / (2f * (s - 1)));
                    var c = Color.Lerp(ca, cb, u);
                    // The same rounded-box signed distance as MakeRadial: negative inside, with a
                    // one-pixel antialiased edge at zero.
                    float qx = Mathf.Abs(x + 0.5f - s * 0.5f) - (s * 0.5f - rr);
                    float qy = Mathf.Abs(y + 0.5f - s * 0.5f) - (s * 0.5f - rr);
                    float d = Mathf.Sqrt(Mathf.Max(qx, 0f) * Mathf.Max(qx, 0f) + Mathf.Max(qy, 0f) * Mathf.Max(qy, 0f)) + Mathf.Min(Mathf.Max(qx, qy), 0f) - rr;
                    // The palette colours are opaque, so pixel alpha is just the rounded-rect
                    // coverage.
                    c.a = Mathf.Clamp01(0.5f - d);
                    pixels[y * s + x] = c;
                }
            }
            tex.SetPixels(pixels);
            tex.Apply(false, true);
            return CafeCanvasUI.GetOrCreateSprite(key, tex, Vector4.zero);
        }

        // ── Shared window shell: footer, header ────────────────────

        /// <summary>The shared footer of a window: a 1px line on top of a strip
        /// pinned to the bottom edge.</summary>
        public static RectTransform Footer(Transform panel, float height = FooterH, string name = "Footer")
        {
            // The footer is inset 1 from the left, right and bottom edges and is height tall. With
            // the default height it is 69, matching the space DetailPane leaves above its bottom.
            var f = Rect(panel, name);
            f.anchorMin = new Vector2(0f, 0f);
            f.anchorMax = new Vector2(1f, 0f);
            f.pivot = new Vector2(0.5f, 0f);
            f.offsetMin = new Vector2(1f, 1f);
            f.offsetMax = new Vector2(-1f, 1f + height);

            var line = Rect(f, "Line");
            // The 1px separator line along the footer's top edge.
            PinTop(line, 0f, 0f, 0f, 1f);
            var lineImg = line.gameObject.AddComponent<Image>();
            lineImg.sprite = CafeCanvasUI.WhiteSprite;
            lineImg.color = GlassKit.Line;
            lineImg.raycastTarget = false;
            return f;
        }

        /// <summary>A padded row inside the footer.</summary>
        public static RectTransform FooterRow(RectTransform footer, float padX = 16f, float padTop = 17f, float h = 36f)
        {
            var row = Rect(footer, "Row");
            // With the defaults, 17 above + 36 row + 16 below = 69 = FooterH, so the row sits 16
            // above the footer's bottom.
            PinTop(row, padX, padTop, padX, h);
            return row;
        }

        /// <summary>A 28px back button at the left of a window header.</summary>
        public static Button HeaderBack(GameObject headerGo, UnityEngine.Events.UnityAction onBack)
        {
            // A 28x28 button 8 in from the header's left, vertically centred. SetHeaderBack later
            // finds it by the name "Back".
            var backRt = Rect(headerGo.transform, "Back");
            backRt.anchorMax = backRt.anchorMin = new Vector2(0f, 0.5f);
            backRt.pivot = new Vector2(0f, 0.5f);
            backRt.sizeDelta = new Vector2(28f, 28f);
            backRt.anchoredPosition = new Vector2(8f, 0f);
            var img = backRt.gameObject.AddComponent<Image>();
            img.sprite = BackSprite;
            img.type = Image.Type.Sliced;
            var btn = PlainButton(backRt.gameObject, img);
            // A null onBack leaves the button with no click handler.
            if (onBack != null)
            {
                btn.onClick.AddListener(onBack);
            }
            backRt.gameObject.AddComponent<ButtonScaleFeedback>();
            UITooltip.Attach(backRt.gameObject, "Back", false, false);
            // A 16px icon centred in the button.
            var icon = UIIcons.Create(backRt, "kit-back", 16f, GlassKit.Text).Item1.GetComponent<RectTransform>();
            icon.anchorMax = icon.anchorMin = new Vector2(0.5f, 0.5f);
            icon.anchoredPosition = Vector2.zero;
            return btn;
        }

        /// <summary>The header's title: its first child that carries a text.</summary>
        public static TextMeshProUGUI HeaderTitle(GameObject headerGo)
        {
            // Searches only direct children, in hierarchy order, and returns null when none
            // carries a text. Texts nested deeper, such as a pill's label, are not found.
            foreach (Transform c in headerGo.transform)
            {
                var t = c.GetComponent<TextMeshProUGUI>();
                if (t != null)
                {
                    return t;
                }
            }

            return null;
        }

        /// <summary>Shows or hides the header back button and moves the title's left edge
        /// to make room for it.</summary>
        public static void SetHeaderBack(GameObject headerGo, bool on)
        {
            // Transform.Find with a plain name looks only at direct children, which is where
            // HeaderBack puts the button.
            var back = headerGo.transform.Find("Back");
            if (back != null)
            {
                back.gameObject.SetActive(on);
            }

            var title = HeaderTitle(headerGo);
            if (title != null)
            {
                // With the back button shown the title starts at 44, which is 8 of margin, 28 of
                // button and 8 of gap; without it, at 16.
                title.rectTransform.offsetMin = new Vector2(on ? 44 : 16, 0f);
            }
        }

        public static TextMeshProUGUI HeaderBeanTag(GameObject headerGo, string text)
        {
            // The pill is pinned to the header's right edge, 72 in (16 + 56), vertically centred.
            // Its width comes from SetHeaderTagText.
            var pill = Rect(headerGo.transform, "BeanTag");
            pill.anchorMin = pill.anchorMax = new Vector2(1f, 0.5f);
            pill.pivot = new Vector2(1f, 0.5f);
            pill.anchoredPosition = new Vector2(-16f - 56f, 0f);
            var pillImg = pill.gameObject.AddComponent<Image>();
            pillImg.sprite = PillSprite;
            pillImg.type = Image.Type.Sliced;
            pillImg.raycastTarget = false;

            var bean = Rect(pill, "Bean");
            bean.anchorMin = bean.anchorMax = new Vector2(0f, 0.5f);
            bean.pivot = new Vector2(0f, 0.5f);
            bean.sizeDelta = new Vector2(12f, 12f);
            // A 12px bean 10 in from the pill's left; the amount label starts at 27, five units
            // after the bean ends at 22.
            bean.anchoredPosition = new Vector2(10f, 0f);
            var beanImg = bean.gameObject.AddComponent<Image>();
            beanImg.sprite = RoomHudUI.BeanSprite;
            beanImg.raycastTarget = false;

            var lbl = GlassKit.Label(pill, text, 12f, GlassKit.Text, GlassKit.Weight.SemiBold);
            lbl.alignment = TextAlignmentOptions.MidlineLeft;
            lbl.textWrappingMode = TextWrappingModes.NoWrap;
            lbl.overflowMode = TextOverflowModes.Overflow;
            // Sizes the label and the pill before the title is fitted below, because that step
            // reads the pill's width.
            SetHeaderTagText(lbl, text);

            // The title yields the space to the pill: its right edge stops just
            // short of the pill's left edge.
            var title = HeaderTitle(headerGo);
            if (title != null)
            {
                // The title's right edge stops 8 short of the pill. For a 68.5-wide pill the
                // offset is -(72 + 68.5 + 8) = -148.5.
                title.rectTransform.offsetMax = new Vector2(-(72f + pill.sizeDelta.x + 8f), 0f);
            }

            // Callers keep the returned label to update the amount with SetHeaderTagText.
            return lbl;
        }

        /// <summary>Sets the amount and grows the pill with it: for a balance that changes.</summary>
        public static void SetHeaderTagText(TextMeshProUGUI lbl, string text)
        {
            // Assumes the label's parent is the pill HeaderBeanTag created, since its size is set
            // from the text width.
            lbl.text = text;
            // The width is rounded up to a half unit: 31.2 becomes 31.5, and the pill becomes 27 +
            // 31.5 + 10 = 68.5 wide and 24 tall.
            float width = Mathf.Ceil(lbl.GetPreferredValues(text).x * 2f) / 2f;
            var ltr = lbl.rectTransform;
            ltr.anchorMin = ltr.anchorMax = new Vector2(0f, 0.5f);
            ltr.pivot = new Vector2(0f, 0.5f);
            ltr.sizeDelta = new Vector2(width + 1f, 16f);
            ltr.anchoredPosition = new Vector2(27f, 0f);
            ((RectTransform)lbl.transform.parent).sizeDelta = new Vector2(27f + width + 10f, 24f);
        }

        // ── Tile builder ───────────────────────────────────────────

        /// <summary>A tile's name / sub / own tag / picture well. <paramref name="phH"/> is the well height,
        /// <paramref name="own"/> the own/incl. tag text, <paramref name="bean"/> draws a bean before the sub.</summary>
        public static Tile ItemTile(Transform parent, string goName, string name, Sprite picture, Color fallback,
            float phH = 62f, string sub = null, bool bean = false, string own = null, Vector2? pictureSize = null)
        {
            // Builds the tile top-down: well, name, optional sub, optional top-right tag.
            // Positions come from phH, so a taller well pushes the text down.
            var tile = new Tile();
            var rt = Rect(parent, goName);
            tile.Go = rt.gameObject;
            tile.Background = tile.Go.AddComponent<Image>();
            tile.Background.sprite = TileSprite;
            tile.Background.type = Image.Type.Sliced;
            // A plain button plus TileHover, so the rest, hover and selected looks all come from
            // Tile and TileHover, not from a button transition.
            tile.Button = PlainButton(tile.Go, tile.Background);
            tile.Go.AddComponent<TileHover>().tile = tile;

            // The picture well: 7px inset, with the radial glow as its background.
            var wellRt = Rect(rt, "Ph");
            // The well is 7 in from the tile's top and sides and phH tall; the default 62 fills 7
            // to 69.
            PinTop(wellRt, 7f, 7f, 7f, phH);
            var well = wellRt.gameObject.AddComponent<Image>();
            well.sprite = PhSprite;
            well.type = Image.Type.Simple;
            well.raycastTarget = false;

            var pic = Rect(wellRt, "Picture");
            pic.anchorMax = pic.anchorMin = new Vector2(0.5f, 0.5f);
            pic.pivot = new Vector2(0.5f, 0.5f);
            // An explicit pictureSize wins. Otherwise wells 60 or taller get a 60x54 picture and
            // shorter ones 44x42.
            pic.sizeDelta = pictureSize ?? (phH >= 60f ? new Vector2(60f, 54f) : new Vector2(44f, 42f));
            tile.Picture = pic.gameObject.AddComponent<Image>();
            tile.Picture.raycastTarget = false;
            tile.Picture.preserveAspect = true;
            // Without a picture the tile shows a 36x28 rounded swatch in the opaque fallback
            // colour. This replaces any size chosen above, pictureSize included.
            if (picture != null)
            {
                tile.Picture.sprite = picture;
                tile.Picture.color = Color.white;
            }
            else
            {
                tile.Picture.sprite = GlassKit.ChipSprite;
                tile.Picture.type = Image.Type.Sliced;
                tile.Picture.preserveAspect = false;
                tile.Picture.color = new Color(fallback.r, fallback.g, fallback.b, 1f);
                pic.sizeDelta = new Vector2(36f, 28f);
            }

            // The name: 12 bold, one line, in a fixed 15px band under the well.
            float nameY = 7f + phH + 5f;
            tile.Name = GlassKit.Label(rt, name, 12f, GlassKit.Text, GlassKit.Weight.Bold);
            tile.Name.name = "Name";
            tile.Name.textWrappingMode = TextWrappingModes.NoWrap;
            tile.Name.overflowMode = TextOverflowModes.Ellipsis;
            tile.Name.alignment = TextAlignmentOptions.TopLeft;
            GlassStyle.SetAutoSize(tile.Name, 9.5f, 12f);
            PinTop(tile.Name.rectTransform, 7f, nameY, 7f, 15f);
            MarkEllipsis(tile.Name);
            // A name too long for the tile gets a tooltip with the full text.
            if (tile.Name.GetPreferredValues(name).x > TileW - 2f * 7f)
            {
                UITooltip.Attach(tile.Go, name, false, false);
            }

            // The sub: one line 16px below the name, shifted 15px right when it carries a bean.
            if (sub != null)
            {
                var subRt = Rect(rt, "Sub");
                PinTop(subRt, 7f, nameY + 16f, 7f, 14f);
                float shift = 0f;
                // An 11px bean at the band's left edge, with the text shifted 15 right to clear
                // it.
                if (bean)
                {
                    var beanRt = Rect(subRt, "Bean");
                    beanRt.anchorMax = beanRt.anchorMin = new Vector2(0f, 0.5f);
                    beanRt.pivot = new Vector2(0f, 0.5f);
                    beanRt.sizeDelta = new Vector2(11f, 11f);
                    beanRt.anchoredPosition = new Vector2(0f, 0f);
                    tile.SubBean = beanRt.gameObject.AddComponent<Image>();
                    tile.SubBean.sprite = RoomHudUI.BeanSprite;
                    tile.SubBean.raycastTarget = false;
                    shift = 15f;
                }
                tile.Sub = GlassStyle.Text(subRt, sub, GlassStyle.Role.Small);
                tile.Sub.name = "Text";
                tile.Sub.textWrappingMode = TextWrappingModes.NoWrap;
                tile.Sub.overflowMode = TextOverflowModes.Ellipsis;
                tile.Sub.alignment = TextAlignmentOptions.MidlineLeft;
                MarkEllipsis(tile.Sub);
                var str = tile.Sub.rectTransform;
                CafeCanvasUI.StretchFill(str);
                // The sub text reaches 2 beyond its 14px band at the top and bottom, so the glyphs
                // are not clipped by the tight band.
                str.offsetMin = new Vector2(shift, -2f);
                str.offsetMax = new Vector2(0f, 2f);
            }

            // The own tag: top 7, right 7, 14px tall, as wide as its text.
            if (!string.IsNullOrEmpty(own))
            {
                var ownRt = Rect(rt, "Own");
                ownRt.anchorMax = ownRt.anchorMin = new Vector2(1f, 1f);
                ownRt.pivot = new Vector2(1f, 1f);
                ownRt.anchoredPosition = new Vector2(-7f, -7f);
                var ownImg = ownRt.gameObject.AddComponent<Image>();
                ownImg.sprite = OwnSprite;
                ownImg.type = Image.Type.Sliced;
                ownImg.raycastTarget = false;
                tile.Own = GlassKit.Label(ownRt, own, 10f, GlassKit.Muted, GlassKit.Weight.Bold);
                tile.Own.alignment = TextAlignmentOptions.Center;
                tile.Own.textWrappingMode = TextWrappingModes.NoWrap;
                tile.Own.overflowMode = TextOverflowModes.Overflow;
                CafeCanvasUI.StretchFill(tile.Own.rectTransform);
                float w = Mathf.Ceil(tile.Own.GetPreferredValues(own).x) + 10f;
                ownRt.sizeDelta = new Vector2(w, 14f);
            }

            // The tile starts unselected with the rest sprite; call SetSelected to mark it.
            return tile;
        }
    }
}
