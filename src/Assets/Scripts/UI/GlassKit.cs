using System;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace NorsaVia.UI
{
    /// <summary>
    /// The glass UI kit: the palette, the sprites made in code and the styled builders (windows,
    /// headers, buttons, tags, inputs, tabs…) every panel is built from. Each builder makes the
    /// GameObjects under the given parent, named after the text or role the caller gives, and returns
    /// the parts its callers read. The plain canvas helpers they stand on are in <see cref="CafeCanvasUI"/>.
    /// </summary>
    public static class GlassKit
    {
        // ---------- palette ----------

        public static readonly Color Amber = FromHex(242, 166, 90);
        public static readonly Color AmberHover = FromHex(247, 186, 125);
        public static readonly Color AmberSoft = FromHex(242, 166, 90, 0.16f);
        /// <summary>Body copy a shade softer than <see cref="Text"/>: bios, answers, intros.</summary>
        public static readonly Color Bio = FromHex(201, 206, 224);
        public static readonly Color Chip = FromHex(255, 255, 255, 0.06f);
        public static readonly Color ChipHover = FromHex(255, 255, 255, 0.10f);
        public static readonly Color Edge = FromHex(255, 255, 255, 0.14f);
        public static readonly Color ErrorText = FromHex(255, 122, 110);
        public static readonly Color Faint = FromHex(241, 243, 250, 0.45f);
        /// <summary>The glass a window stands on, opaque: what half-transparent art is blended against.</summary>
        public static readonly Color GlassRef = new Color(MidnightGlassUI.GlassTint.r, MidnightGlassUI.GlassTint.g, MidnightGlassUI.GlassTint.b, 1f);
        public static readonly Color GreenOk = FromHex(111, 207, 151);
        /// <summary>Dark text on amber.</summary>
        public static readonly Color Ink = FromHex(29, 18, 6);
        public static readonly Color Line = FromHex(255, 255, 255, 0.08f);
        public static readonly Color Muted = FromHex(160, 168, 196);
        public static readonly Color Text = FromHex(241, 243, 250);

        // ---------- sizes ----------

        /// <summary>Side of a small control (icon seat, square button).</summary>
        public const float Control = 28f;
        /// <summary>Side of an icon inside a control.</summary>
        public const float Icon = 16f;
        /// <summary>One spacing step.</summary>
        public const float Space = 8f;
        /// <summary>The micro gap, a hair under the spacing step.</summary>
        public const float Micro = 2f;

        /// <summary>Text weights; each has its own font asset where the game ships one.</summary>
        public enum Weight { Regular, Medium, SemiBold, Bold }

        static readonly Dictionary<Weight, TMP_FontAsset> fonts = new Dictionary<Weight, TMP_FontAsset>();

        /// <summary>The font asset of a weight from Resources/Fonts, or null when the build has none
        /// (the label then keeps TMP's default font).</summary>
        public static TMP_FontAsset Font(Weight weight)
        {
            if (!fonts.TryGetValue(weight, out var font))
            {
                font = Resources.Load<TMP_FontAsset>("Fonts/Inter-" + weight + " SDF");
                fonts[weight] = font;
            }
            return font;
        }

        /// <summary>A colour from 0–255 channels and a 0–1 alpha.</summary>
        public static Color FromHex(int r, int g, int b, float a = 1f)
        {
            return new Color(r / 255f, g / 255f, b / 255f, a);
        }

        /// <summary>The alpha that, blending <paramref name="color"/> over <paramref name="background"/> in
        /// linear light, gives what a blend at <paramref name="alpha"/> in gamma space looks like.</summary>
        public static float LinearBlendAlpha(Color color, float alpha, Color background)
        {
            float[] fgs = { color.r, color.g, color.b };
            float[] bgs = { background.r, background.g, background.b };
            float sum = 0f, weight = 0f;
            for (int i = 0; i < 3; i++)
            {
                float fg = fgs[i], bg = bgs[i];
                float fgL = ToLinear(fg), bgL = ToLinear(bg);
                if (Mathf.Abs(fgL - bgL) < 0.0001f) continue;
                float target = ToLinear(Mathf.Lerp(bg, fg, alpha));
                float w = Mathf.Abs(fgL - bgL);
                sum += Mathf.Clamp01((target - bgL) / (fgL - bgL)) * w;
                weight += w;
            }
            return weight > 0f ? sum / weight : alpha;
        }

        static float ToLinear(float c)
        {
            return c <= 0.04045f ? c / 12.92f : Mathf.Pow((c + 0.055f) / 1.055f, 2.4f);
        }

        // ---------- picture palettes ----------

        /// <summary>Top and bottom colours of the placeholder pictures, picked by <see cref="StablePalette"/>.</summary>
        static readonly Color[,] palettes =
        {
            { FromHex(242, 166, 90), FromHex(194, 71, 122) },
            { FromHex(94, 129, 244), FromHex(52, 44, 130) },
            { FromHex(111, 207, 151), FromHex(30, 96, 110) },
            { FromHex(180, 120, 230), FromHex(70, 40, 120) },
            { FromHex(244, 208, 110), FromHex(170, 90, 40) },
            { FromHex(110, 200, 230), FromHex(36, 70, 130) },
        };

        /// <summary>The same palette index for the same key on every run and machine.</summary>
        public static int StablePalette(string key)
        {
            uint h = 2166136261;
            foreach (char c in key ?? "")
            {
                h = (h ^ c) * 16777619;
            }
            return (int)(h % (uint)palettes.GetLength(0));
        }

        // ---------- sprites ----------

        static Sprite Rounded(string key, int radius, Color color) => CafeCanvasUI.Rounded(key, 32, 32, radius, color);

        static Sprite Bordered(string key, int radius, Color fill, Color border)
        {
            int b = CafeUI.SR(radius + 1);
            return CafeCanvasUI.GetOrCreateSprite(key, CafeUI.RoundedRectWithBorder(key, CafeUI.SR(32), CafeUI.SR(32),
                CafeUI.SR(radius), fill, fill, border, CafeUI.SR(1)), new Vector4(b, b, b, b));
        }

        /// <summary>A window's glass, radius 16, in the bar tint.</summary>
        public static Sprite PanelSprite => CafeCanvasUI.Rounded("glass.panel", 64, 64, 16, MidnightGlassUI.GlassStrongTint);
        public static Sprite ChipSprite => Rounded("glass.chip", 10, Chip);
        public static Sprite ChipHoverSprite => Rounded("glass.chipHover", 10, ChipHover);
        public static Sprite Chip8Sprite => Rounded("glass.chip8", 8, ChipHover);
        public static Sprite PrimarySprite => Rounded("glass.primary", 10, Amber);
        public static Sprite PrimaryHoverSprite => Rounded("glass.primaryHover", 10, AmberHover);
        public static Sprite PrimaryDisabledSprite => Rounded("glass.primaryOff", 10, new Color(Amber.r, Amber.g, Amber.b, 0.35f));
        public static Sprite InputSprite => Bordered("glass.input", 10, FromHex(255, 255, 255, 0.05f), Edge);
        public static Sprite ClearSprite => Rounded("glass.clear", 10, new Color(1f, 1f, 1f, 0f));
        public static Sprite AmberSoftSprite => Rounded("glass.amberSoft", 10, AmberSoft);
        public static Sprite AmberTagSprite => Bordered("glass.amberTag", 12, AmberSoft, Amber);
        public static Sprite StatCardSprite => Bordered("glass.statCard", 10, Chip, Edge);
        public static Sprite TooltipSprite => Rounded("glass.tooltip", 8, FromHex(12, 16, 36, 0.96f));
        public static Sprite CardSelectedSprite => KitMain.TileSelSprite;
        public static Sprite WhiteDiscSprite => CafeCanvasUI.GetOrCreateSprite("glass.disc",
            CafeUI.RoundedRect("glass.disc", CafeUI.SR(32), CafeUI.SR(32), CafeUI.SR(16), Color.white), Vector4.zero);
        public static Sprite BellBadgeSprite => CafeCanvasUI.GetOrCreateSprite("glass.bellBadge",
            CafeUI.RoundedRect("glass.bellBadge", CafeUI.SR(16), CafeUI.SR(16), CafeUI.SR(8), Amber), Vector4.zero);
        /// <summary>A soft dark glow under a bar.</summary>
        public static Sprite ShadowBarSprite => KitMain.RadialSprite("glass.shadowBar", 64, 24, 12, 0.5f, 0.5f,
            new Color(0f, 0f, 0f, 0.35f), new Color(0f, 0f, 0f, 0f), 1f);
        /// <summary>A soft dark glow under a window.</summary>
        public static Sprite ShadowPanelSprite => KitMain.RadialSprite("glass.shadowPanel", 64, 64, 24, 0.5f, 0.5f,
            new Color(0f, 0f, 0f, 0.45f), new Color(0f, 0f, 0f, 0f), 1f);

        /// <summary>The rounded glass mask of a radius (see <see cref="MidnightGlassUI.MaskSprite"/>).</summary>
        public static Sprite MaskSprite(int radius) => MidnightGlassUI.MaskSprite(radius);

        /// <summary>A vertical gradient from <paramref name="top"/> to <paramref name="bottom"/>.</summary>
        public static Sprite GradientSprite(Color top, Color bottom)
        {
            string key = "glass.grad." + Key(top) + "." + Key(bottom);
            return CafeCanvasUI.GetOrCreateSprite(key, CafeUI.RoundedRect(key, CafeUI.SR(16), CafeUI.SR(32), 0, top, bottom),
                Vector4.zero);
        }

        /// <summary>A wizard step dot: 0 still to come, 1 the current step, 2 done.</summary>
        public static Sprite StepSprite(int state)
        {
            switch (state)
            {
                case 2: return CafeCanvasUI.GetOrCreateSprite("glass.step2",
                    CafeUI.RoundedRect("glass.step2", CafeUI.SR(24), CafeUI.SR(24), CafeUI.SR(12), Amber), Vector4.zero);
                case 1: return CafeCanvasUI.GetOrCreateSprite("glass.step1",
                    CafeUI.RoundedRectWithBorder("glass.step1", CafeUI.SR(24), CafeUI.SR(24), CafeUI.SR(12), AmberSoft, AmberSoft,
                        Amber, CafeUI.SR(1)), Vector4.zero);
                default: return CafeCanvasUI.GetOrCreateSprite("glass.step0",
                    CafeUI.RoundedRectWithBorder("glass.step0", CafeUI.SR(24), CafeUI.SR(24), CafeUI.SR(12), Chip, Chip,
                        Edge, CafeUI.SR(1)), Vector4.zero);
            }
        }

        // ---------- what the builders return ----------

        /// <summary>A text button: its object, the Button and its label.</summary>
        public readonly struct ButtonParts
        {
            public readonly GameObject go;
            public readonly Button btn;
            public readonly TextMeshProUGUI label;

            public ButtonParts(GameObject go, Button btn, TextMeshProUGUI label)
            {
                this.go = go;
                this.btn = btn;
                this.label = label;
            }

            public GameObject root => go;
            public Button button => btn;
            public TextMeshProUGUI lbl => label;
            public GameObject Item1 => go;
            public Button Item2 => btn;
            public TextMeshProUGUI Item3 => label;

            public void Deconstruct(out GameObject go, out Button btn)
            {
                go = this.go;
                btn = this.btn;
            }

            public void Deconstruct(out GameObject go, out Button btn, out TextMeshProUGUI label)
            {
                go = this.go;
                btn = this.btn;
                label = this.label;
            }
        }

        /// <summary>An icon button: its object, the Button and the icon image.</summary>
        public readonly struct IconButtonParts
        {
            public readonly GameObject go;
            public readonly Button btn;
            public readonly Image img;

            public IconButtonParts(GameObject go, Button btn, Image img)
            {
                this.go = go;
                this.btn = btn;
                this.img = img;
            }

            public GameObject root => go;
            public GameObject Item1 => go;
            public Button Item2 => btn;
            public Image Item3 => img;

            public void Deconstruct(out GameObject go, out Button btn)
            {
                go = this.go;
                btn = this.btn;
            }

            public void Deconstruct(out GameObject go, out Button btn, out Image img)
            {
                go = this.go;
                btn = this.btn;
                img = this.img;
            }
        }

        /// <summary>A window header: the bar, its close button and its title.</summary>
        public readonly struct HeaderParts
        {
            public readonly GameObject go;
            public readonly Button close;
            public readonly TextMeshProUGUI title;

            public HeaderParts(GameObject go, Button close, TextMeshProUGUI title)
            {
                this.go = go;
                this.close = close;
                this.title = title;
            }

            public GameObject root => go;
            public GameObject bar => go;
            public GameObject row => go;
            public GameObject Item1 => go;
            public Button Item2 => close;
            public TextMeshProUGUI Item3 => title;

            public void Deconstruct(out GameObject go, out Button close)
            {
                go = this.go;
                close = this.close;
            }

            public void Deconstruct(out GameObject go, out Button close, out TextMeshProUGUI title)
            {
                go = this.go;
                close = this.close;
                title = this.title;
            }
        }

        /// <summary>A text field: its object and the TMP_InputField.</summary>
        public readonly struct InputParts
        {
            public readonly GameObject go;
            public readonly TMP_InputField input;

            public InputParts(GameObject go, TMP_InputField input)
            {
                this.go = go;
                this.input = input;
            }

            public GameObject root => go;
            public TMP_InputField field => input;
            public GameObject Item1 => go;
            public TMP_InputField Item2 => input;

            public void Deconstruct(out GameObject go, out TMP_InputField input)
            {
                go = this.go;
                input = this.input;
            }
        }

        /// <summary>A row of text tabs: the row (root or row) and its buttons.</summary>
        public readonly struct TabParts
        {
            public readonly GameObject root;
            public readonly Button[] buttons;

            public TabParts(GameObject root, Button[] buttons)
            {
                this.root = root;
                this.buttons = buttons;
            }

            public GameObject row => root;
            public GameObject Item1 => root;
            public Button[] Item2 => buttons;

            public void Deconstruct(out GameObject root, out Button[] buttons)
            {
                root = this.root;
                buttons = this.buttons;
            }
        }

        /// <summary>A scroll area: its object, the ScrollRect and the content the caller fills
        /// (also read as rect, rt or scroll).</summary>
        public readonly struct ScrollParts
        {
            public readonly GameObject go;
            public readonly ScrollRect scrollRect;
            public readonly RectTransform content;

            public ScrollParts(GameObject go, ScrollRect scrollRect, RectTransform content)
            {
                this.go = go;
                this.scrollRect = scrollRect;
                this.content = content;
            }

            public GameObject root => go;
            public RectTransform rect => content;
            public RectTransform rt => content;
            public RectTransform scroll => content;
            public GameObject Item1 => go;
            public ScrollRect Item2 => scrollRect;
            public RectTransform Item3 => content;

            public void Deconstruct(out GameObject go, out ScrollRect scrollRect, out RectTransform content)
            {
                go = this.go;
                scrollRect = this.scrollRect;
                content = this.content;
            }
        }

        // ---------- small helpers ----------

        /// <summary>The component of type T on go, added when missing.</summary>
        public static T GetOrAdd<T>(this GameObject go) where T : Component
        {
            var c = go.GetComponent<T>();
            return c != null ? c : go.AddComponent<T>();
        }

        /// <summary>Shows a panel at once: visible and clickable, raised above the other windows.</summary>
        public static void OpenPanel(CanvasGroup group, RectTransform panel)
        {
            group.alpha = 1f;
            group.interactable = true;
            group.blocksRaycasts = true;
            if (panel != null) WindowFocus.RaiseToFront(panel);
        }

        /// <summary>Hides a panel at once: invisible and letting clicks through.</summary>
        public static void ClosePanel(CanvasGroup group)
        {
            group.alpha = 0f;
            group.interactable = false;
            group.blocksRaycasts = false;
        }

        /// <summary>Drops a tint a colour-tint transition left on a graphic whose button no longer tints.</summary>
        public static void ClearStaleButtonTintFor(Graphic target)
        {
            if (target != null) target.canvasRenderer.SetColor(Color.white);
        }

        /// <summary>A colour as RRGGBBAA, for sprite cache keys.</summary>
        internal static string Key(Color c)
        {
            Color32 c32 = c;
            return c32.r.ToString("X2") + c32.g.ToString("X2") + c32.b.ToString("X2") + c32.a.ToString("X2");
        }

        /// <summary>A vertical scroll area filling parent, with a viewport and the content the caller fills.</summary>
        public static ScrollParts Scroll(Transform parent, string name)
        {
            var (scroll, _, content) = KitMain.ScrollBody(parent, name, 0f, 0f);
            return new ScrollParts(scroll.gameObject, scroll, content);
        }

        static RectTransform NewRect(Transform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }

        static string NameOf(string text, string fallback)
        {
            string s = CafeCanvasUI.Shorten(text);
            return s.Length > 0 ? s : fallback;
        }

        // ---------- windows ----------

        /// <summary>A glass window of w×h under parent: a rounded glass fill of <paramref name="radius"/>
        /// (the strong, more opaque tier unless <paramref name="strong"/> is false) over a soft shadow of
        /// <paramref name="shadow"/> px at <paramref name="shadowAlpha"/>.</summary>
        public static CafeCanvasUI.PanelParts Panel(Transform parent, string name, float w, float h,
            float shadow = 44f, float shadowAlpha = 0.5f, int radius = 16, bool? strong = null)
        {
            var rt = NewRect(parent, name);
            rt.sizeDelta = new Vector2(w, h);
            var img = MidnightGlassUI.GlassFill(rt, radius, strong ?? true);
            img.color = strong == false ? MidnightGlassUI.GlassTint : MidnightGlassUI.GlassStrongTint;

            int glow = 16;
            string key = "glass.shadow.r" + radius;
            int b = CafeUI.SR(radius + glow);
            var sprite = CafeCanvasUI.GetOrCreateSprite(key, CafeUI.RoundedRectWithGlow(key, CafeUI.SR(64), CafeUI.SR(64),
                CafeUI.SR(radius), Color.clear, Color.clear, Color.black, CafeUI.SR(glow)), new Vector4(b, b, b, b));
            var sh = NewRect(rt, "Shadow");
            sh.anchorMin = Vector2.zero;
            sh.anchorMax = Vector2.one;
            sh.offsetMin = new Vector2(-shadow * 0.5f, -shadow * 0.6f);
            sh.offsetMax = new Vector2(shadow * 0.5f, shadow * 0.4f);
            var shImg = sh.gameObject.AddComponent<Image>();
            shImg.sprite = sprite;
            shImg.type = Image.Type.Sliced;
            shImg.color = new Color(0f, 0f, 0f, shadowAlpha);
            shImg.raycastTarget = false;
            sh.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            return new CafeCanvasUI.PanelParts(rt.gameObject, img, rt);
        }

        /// <summary>The title bar pinned to the top of a window: the title (its first text), a close
        /// button at the right and a hairline under it.</summary>
        public static HeaderParts Header(GameObject panel, string title, UnityAction onClose, float height = 44f)
        {
            var bar = NewRect(panel.transform, "Header");
            KitMain.PinTop(bar, 0f, 0f, 0f, height);
            bar.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            var hit = bar.gameObject.AddComponent<Image>();
            hit.sprite = CafeCanvasUI.WhiteSprite;
            hit.color = Color.clear;

            var t = Label(bar, title, 16f, Text, Weight.Bold);
            t.name = "Title";
            t.alignment = TextAlignmentOptions.MidlineLeft;
            t.textWrappingMode = TextWrappingModes.NoWrap;
            t.overflowMode = TextOverflowModes.Ellipsis;
            CafeCanvasUI.StretchFill(t.rectTransform);
            t.rectTransform.offsetMin = new Vector2(16f, 0f);
            t.rectTransform.offsetMax = new Vector2(-44f, 0f);

            var close = IconButton(bar, "kit-x", onClose, Control, "Close");
            close.go.name = "Close";
            var crt = (RectTransform)close.go.transform;
            crt.anchorMin = crt.anchorMax = crt.pivot = new Vector2(1f, 0.5f);
            crt.anchoredPosition = new Vector2(-8f, 0f);

            var line = NewRect(bar, "Line");
            line.anchorMin = new Vector2(0f, 0f);
            line.anchorMax = new Vector2(1f, 0f);
            line.pivot = new Vector2(0.5f, 0f);
            line.offsetMin = Vector2.zero;
            line.offsetMax = new Vector2(0f, 1f);
            var lineImg = line.gameObject.AddComponent<Image>();
            lineImg.sprite = CafeCanvasUI.WhiteSprite;
            lineImg.color = Line;
            lineImg.raycastTarget = false;
            return new HeaderParts(bar.gameObject, close.btn, t);
        }

        /// <summary>Adds the back button at the left of a header and makes room for it.</summary>
        public static Button HeaderBack(GameObject header, UnityAction onBack)
        {
            var btn = KitMain.HeaderBack(header, onBack);
            KitMain.SetHeaderBack(header, true);
            return btn;
        }

        /// <summary>Changes a header's title.</summary>
        public static void SetHeaderTitle(GameObject header, string title)
        {
            KitMain.HeaderTitle(header).text = title;
        }

        /// <summary>The area under a window's header, filling the rest of the window.</summary>
        public static GameObject Body(GameObject panel, float top = 44f)
        {
            var body = NewRect(panel.transform, "Body");
            CafeCanvasUI.StretchFill(body);
            body.offsetMax = new Vector2(0f, -top);
            return body.gameObject;
        }

        /// <summary>A card's padded body column under the header and, when asked for, its button footer
        /// pinned to the bottom (else the footer is made but hidden).</summary>
        public static (GameObject body, GameObject footer) CardBodyAndFooter(GameObject card, bool hasFooter = true)
        {
            var body = NewRect(card.transform, "Body");
            KitMain.PinTop(body, 0f, KitMain.BodyTop, 0f, 0f);
            var v = CafeCanvasUI.AddVerticalLayout(body.gameObject, 16f, 16f, 12f, 12f, 0f);
            v.childForceExpandWidth = true;
            var footer = Footer(card);
            footer.SetActive(hasFooter);
            return (body.gameObject, footer);
        }

        /// <summary>Sizes a card to its header, its body's height and its footer. Unless
        /// <paramref name="keepWidth"/>, the card also widens to a body that needs more room.</summary>
        public static void FitCard(RectTransform card, GameObject body, bool hasFooter = false, bool keepWidth = false,
            bool hasFooterActions = false)
        {
            var bodyRt = (RectTransform)body.transform;
            LayoutRebuilder.ForceRebuildLayoutImmediate(bodyRt);
            float bodyH = LayoutUtility.GetPreferredHeight(bodyRt);
            bool footer = hasFooter || hasFooterActions;
            float h = KitMain.BodyTop + bodyH + (footer ? KitMain.FooterH : 0f);
            float w = card.sizeDelta.x;
            if (!keepWidth) w = Mathf.Max(w, LayoutUtility.GetPreferredWidth(bodyRt));
            card.sizeDelta = new Vector2(w, h);
            bodyRt.sizeDelta = new Vector2(bodyRt.sizeDelta.x, bodyH);
        }

        /// <summary>A window's footer strip: a hairline on top and a row of buttons.</summary>
        public static GameObject Footer(GameObject panel, TextAnchor align = TextAnchor.MiddleRight)
        {
            var f = KitMain.Footer(panel.transform);
            var line = f.Find("Line");
            if (line != null) line.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            f.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            var h = CafeCanvasUI.AddHorizontalLayout(f.gameObject, Space);
            h.padding = new RectOffset(16, 16, 16, 16);
            h.childAlignment = align;
            h.childControlWidth = true;
            h.childControlHeight = true;
            return f.gameObject;
        }

        // ---------- text ----------

        /// <summary>A TextMeshProUGUI label in the kit's font of <paramref name="weight"/>, not catching clicks.</summary>
        public static TextMeshProUGUI Label(Transform parent, string text, float size, Color? color, Weight weight = Weight.Regular)
        {
            var rt = NewRect(parent, "Label");
            var t = rt.gameObject.AddComponent<TextMeshProUGUI>();
            var font = Font(weight);
            if (font != null) t.font = font;
            t.text = text;
            t.fontSize = size;
            t.color = color ?? Text;
            t.fontStyle = weight == Weight.SemiBold || weight == Weight.Bold ? FontStyles.Bold : FontStyles.Normal;
            t.textWrappingMode = TextWrappingModes.Normal;
            t.raycastTarget = false;
            return t;
        }

        /// <summary>A small upper-case heading in wide letter spacing.</summary>
        public static TextMeshProUGUI CapsLabel(Transform parent, string text, float size = 11f, Color? color = null)
        {
            var t = Label(parent, text, size, color ?? Muted, Weight.SemiBold);
            t.name = "Caps";
            t.fontStyle |= FontStyles.UpperCase;
            t.characterSpacing = 6f;
            return t;
        }

        /// <summary>A section heading in a list, with <paramref name="gapAbove"/> and
        /// <paramref name="gapBelow"/> px of room around it.</summary>
        public static TextMeshProUGUI SecLabel(Transform parent, string text, float gapAbove, float gapBelow)
        {
            Spacer(parent, gapAbove);
            var t = CapsLabel(parent, text);
            t.name = "Section_" + NameOf(text, "");
            Spacer(parent, gapBelow);
            return t;
        }

        /// <summary>A field's heading row: the label at the left and a counter (or note) at the right.</summary>
        public static (GameObject root, TextMeshProUGUI label, TextMeshProUGUI count) FieldLabel(Transform parent, string label, string note)
        {
            var row = NewRect(parent, "Field_" + NameOf(label, ""));
            CafeCanvasUI.AddHorizontalLayout(row.gameObject, Space);
            var l = Label(row, label, 13f, Text, Weight.SemiBold);
            l.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
            var c = Label(row, note ?? "", 12f, Muted);
            c.name = "Count";
            c.alignment = TextAlignmentOptions.MidlineRight;
            c.textWrappingMode = TextWrappingModes.NoWrap;
            return (row.gameObject, l, c);
        }

        /// <summary>Centres an input field's text and placeholder vertically.</summary>
        public static TMP_InputField CenterText(TMP_InputField field)
        {
            field.textComponent.alignment = TextAlignmentOptions.MidlineLeft;
            var ph = field.placeholder as TMP_Text;
            if (ph != null) ph.alignment = TextAlignmentOptions.MidlineLeft;
            return field;
        }

        // ---------- buttons ----------

        static ButtonParts TextButton(Transform parent, string text, UnityAction onClick, Sprite normal, Sprite hover,
            Color textColor, float height, float fontSize)
        {
            var rt = NewRect(parent, NameOf(text, "Button"));
            rt.sizeDelta = new Vector2(0f, height);
            var img = rt.gameObject.AddComponent<Image>();
            img.sprite = normal;
            img.type = Image.Type.Sliced;
            var btn = rt.gameObject.AddComponent<Button>();
            btn.targetGraphic = img;
            btn.transition = Selectable.Transition.SpriteSwap;
            var ss = new SpriteState();
            ss.highlightedSprite = hover;
            ss.pressedSprite = hover;
            ss.selectedSprite = normal;
            btn.spriteState = ss;
            if (onClick != null) btn.onClick.AddListener(onClick);
            rt.gameObject.AddComponent<ButtonScaleFeedback>();
            var l = Label(rt, text, fontSize, textColor, Weight.SemiBold);
            l.alignment = TextAlignmentOptions.Center;
            l.textWrappingMode = TextWrappingModes.NoWrap;
            l.overflowMode = TextOverflowModes.Ellipsis;
            CafeCanvasUI.StretchFill(l.rectTransform);
            l.rectTransform.offsetMin = new Vector2(12f, 0f);
            l.rectTransform.offsetMax = new Vector2(-12f, 0f);
            return new ButtonParts(rt.gameObject, btn, l);
        }

        /// <summary>A text button of a style: 'p' primary (amber), 'c' chip, 'g' ghost. With an icon it
        /// leads the label; <paramref name="grow"/> (or stretch, fullWidth) lets it take the row's spare width.</summary>
        public static ButtonParts Btn(Transform parent, string text, UnityAction onClick, char style = 'c', string icon = null,
            float height = 36f, bool grow = false, string tip = null, float tall = -1f, bool stretch = false, bool fullWidth = false)
        {
            if (tall > 0f) height = tall;
            Sprite normal, hover;
            Color textColor;
            switch (style)
            {
                case 'p': normal = PrimarySprite; hover = PrimaryHoverSprite; textColor = Ink; break;
                case 'g': normal = ClearSprite; hover = ChipSprite; textColor = Muted; break;
                default: normal = ChipSprite; hover = ChipHoverSprite; textColor = Text; break;
            }
            var b = TextButton(parent, text, onClick, normal, hover, textColor, height, 13.5f);
            if (!string.IsNullOrEmpty(icon)) ButtonIcon(b.go, b.label, icon, textColor);
            var le = b.go.AddComponent<LayoutElement>();
            le.minHeight = le.preferredHeight = height;
            le.preferredWidth = Mathf.Ceil(b.label.GetPreferredValues(text ?? "").x) + 28f + (string.IsNullOrEmpty(icon) ? 0f : 20f);
            if (grow || stretch || fullWidth) le.flexibleWidth = 1f;
            if (!string.IsNullOrEmpty(tip)) UITooltip.Attach(b.go, tip);
            return b;
        }

        /// <summary>The amber call-to-action button. With <paramref name="unpressable"/> it is greyed out
        /// and its tooltip says why.</summary>
        public static ButtonParts PrimaryButton(Transform parent, string text, UnityAction onClick, string unpressable = null,
            float height = 36f)
        {
            var b = TextButton(parent, text, onClick, PrimarySprite, PrimaryHoverSprite, Ink, height, 13.5f);
            if (unpressable != null)
            {
                b.btn.interactable = false;
                ((Image)b.btn.targetGraphic).sprite = PrimaryDisabledSprite;
                UITooltip.Attach(b.go, unpressable);
            }
            return b;
        }

        /// <summary>The chip-style second button, its text in <paramref name="color"/> (Text by default).</summary>
        public static ButtonParts SecondaryButton(Transform parent, string text, UnityAction onClick, Color? color = null,
            float height = 36f, string tip = null)
        {
            var b = TextButton(parent, text, onClick, ChipSprite, ChipHoverSprite, color ?? Text, height, 13.5f);
            if (!string.IsNullOrEmpty(tip)) UITooltip.Attach(b.go, tip);
            return b;
        }

        /// <summary>A square button of <paramref name="size"/> showing an icon, named after its tooltip.
        /// <paramref name="feedback"/> adds the press bounce, <paramref name="solid"/> a chip background;
        /// the icon takes <paramref name="tint"/> and, under the pointer, <paramref name="hoverTint"/>.</summary>
        public static IconButtonParts IconButton(Transform parent, string icon, UnityAction onClick, float size = 32f,
            string tip = null, bool feedback = true, Color? tint = null, Color? hoverTint = null, bool solid = false,
            float iconSize = Icon, string tooltip = null)
        {
            if (tip == null) tip = tooltip;
            var rt = NewRect(parent, NameOf(tip, "Icon_" + icon));
            rt.sizeDelta = new Vector2(size, size);
            var bg = rt.gameObject.AddComponent<Image>();
            bg.sprite = solid ? ChipSprite : ClearSprite;
            bg.type = Image.Type.Sliced;
            var btn = rt.gameObject.AddComponent<Button>();
            btn.targetGraphic = bg;
            btn.transition = Selectable.Transition.SpriteSwap;
            var ss = new SpriteState();
            ss.highlightedSprite = ChipHoverSprite;
            ss.pressedSprite = ChipHoverSprite;
            btn.spriteState = ss;
            if (onClick != null) btn.onClick.AddListener(onClick);
            if (feedback) rt.gameObject.AddComponent<ButtonScaleFeedback>();
            var img = UIIcons.AddChild(rt.gameObject, icon, iconSize, tint ?? Muted);
            if (hoverTint.HasValue)
            {
                // The icon itself changes colour under the pointer.
                btn.targetGraphic = img;
                btn.transition = Selectable.Transition.ColorTint;
                var cb = btn.colors;
                cb.normalColor = img.color;
                cb.highlightedColor = cb.pressedColor = hoverTint.Value;
                btn.colors = cb;
                img.color = Color.white;
            }
            if (!string.IsNullOrEmpty(tip)) UITooltip.Attach(rt.gameObject, tip);
            return new IconButtonParts(rt.gameObject, btn, img);
        }

        /// <summary>An icon button on an amber fill, the icon in ink.</summary>
        public static IconButtonParts SolidIconButton(Transform parent, string icon, UnityAction onClick, float size, string tip)
        {
            var b = IconButton(parent, icon, onClick, size, tip, true, Ink);
            var bg = (Image)b.btn.targetGraphic;
            bg.sprite = PrimarySprite;
            var ss = b.btn.spriteState;
            ss.highlightedSprite = PrimaryHoverSprite;
            ss.pressedSprite = PrimaryHoverSprite;
            b.btn.spriteState = ss;
            return b;
        }

        /// <summary>A 36px square chip button with an icon and a tooltip; <paramref name="enabled"/> false
        /// greys it out, <paramref name="dark"/> sets it on the darker input fill.</summary>
        public static IconButtonParts SquareButton(Transform parent, string icon, UnityAction onClick, string tip,
            bool enabled = true, bool dark = false)
        {
            var b = IconButton(parent, icon, onClick, 36f, tip, true, Text, null, true, Icon);
            ((Image)b.btn.targetGraphic).sprite = dark ? InputSprite : ChipSprite;
            b.btn.interactable = enabled;
            if (!enabled) b.img.color = Faint;
            var le = b.go.AddComponent<LayoutElement>();
            le.minWidth = le.preferredWidth = 36f;
            le.minHeight = le.preferredHeight = 36f;
            return b;
        }

        /// <summary>Puts an icon before a button's label and shifts the label to make room.</summary>
        public static Image ButtonIcon(GameObject button, TextMeshProUGUI label, string icon, Color color)
        {
            var img = UIIcons.AddChild(button, icon, Icon, color);
            img.name = "ButtonIcon";
            var irt = img.rectTransform;
            irt.anchorMin = irt.anchorMax = irt.pivot = new Vector2(0f, 0.5f);
            irt.anchoredPosition = new Vector2(12f, 0f);
            label.rectTransform.offsetMin = new Vector2(32f, label.rectTransform.offsetMin.y);
            return img;
        }

        /// <summary>Changes a button's label.</summary>
        public static void SetBtnText(TextMeshProUGUI label, string text)
        {
            label.text = text;
        }

        // ---------- tags and tabs ----------

        /// <summary>A rounded tag of <paramref name="height"/>; selected (or accent) shows it amber.</summary>
        public static (GameObject go, Image img, TextMeshProUGUI lbl) Tag(Transform parent, string text, bool selected = false,
            float height = 24f, float fontSize = 12f, float hPad = 10f, bool accent = false)
        {
            var rt = NewRect(parent, NameOf(text, "Tag"));
            var img = rt.gameObject.AddComponent<Image>();
            img.type = Image.Type.Sliced;
            img.raycastTarget = false;
            var lbl = Label(rt, text, fontSize, Text, Weight.SemiBold);
            lbl.alignment = TextAlignmentOptions.Center;
            lbl.textWrappingMode = TextWrappingModes.NoWrap;
            CafeCanvasUI.StretchFill(lbl.rectTransform);
            float w = Mathf.Ceil(lbl.GetPreferredValues(text ?? "").x) + 2f * hPad;
            rt.sizeDelta = new Vector2(w, height);
            var le = rt.gameObject.AddComponent<LayoutElement>();
            le.minWidth = le.preferredWidth = w;
            le.minHeight = le.preferredHeight = height;
            SetTagOn(img, lbl, selected || accent);
            return (rt.gameObject, img, lbl);
        }

        /// <summary>A small fixed-look pill for a read-only fact (skills, regular rooms).</summary>
        public static (GameObject go, Image img, TextMeshProUGUI lbl) TagPill(Transform parent, string text)
        {
            var t = Tag(parent, text, false, 22f, 11.5f, 9f);
            t.img.sprite = AmberTagSprite;
            t.lbl.color = AmberHover;
            return t;
        }

        /// <summary>Shows a tag on (amber) or off (chip).</summary>
        public static void SetTagOn(Image img, TextMeshProUGUI lbl, bool on)
        {
            if (img != null) img.sprite = on ? AmberTagSprite : ChipSprite;
            if (lbl != null) lbl.color = on ? Amber : Text;
        }

        /// <summary>A row of text tabs; a click shows the tab on and calls <paramref name="onSelect"/> with its index.</summary>
        public static TabParts TextTabs(Transform parent, string[] labels, Action<int> onSelect)
        {
            var bar = KitMain.Tabs(parent, labels, null);
            var buttons = bar.Buttons.ToArray();
            for (int i = 0; i < buttons.Length; i++)
            {
                int idx = i;
                buttons[i].gameObject.name = NameOf(labels[i], "Tab");
                buttons[i].onClick.AddListener(() =>
                {
                    for (int k = 0; k < buttons.Length; k++) SetTextTabOn(buttons[k], k == idx);
                    if (onSelect != null) onSelect(idx);
                });
            }
            return new TabParts(bar.Root.gameObject, buttons);
        }

        /// <summary>Shows a text tab on or off.</summary>
        public static void SetTextTabOn(Button tab, bool on)
        {
            var bg = tab.targetGraphic as Image;
            if (bg != null) bg.sprite = on ? KitMain.TabOnSprite : ClearSprite;
            var l = tab.GetComponentInChildren<TextMeshProUGUI>(true);
            if (l != null) l.color = on ? Text : Muted;
        }

        /// <summary>Sets a text tab's label, followed by a badge (a count) when one is given.</summary>
        public static void SetTextTabLabel(Button tab, string label, string badge)
        {
            var l = tab.GetComponentInChildren<TextMeshProUGUI>(true);
            if (l == null) return;
            l.text = string.IsNullOrEmpty(badge) ? label : label + "  <color=#F2A65A>" + badge + "</color>";
            var le = tab.GetComponent<LayoutElement>();
            if (le != null) le.minWidth = le.preferredWidth = Mathf.Ceil(l.GetPreferredValues(l.text).x) + 20f;
        }

        /// <summary>Shows a side-menu tab on (amber wash, amber label) or off.</summary>
        public static void SetTabOn(Button tab, bool on)
        {
            var bg = tab.targetGraphic as Image;
            if (bg != null) bg.sprite = on ? AmberSoftSprite : ClearSprite;
            var l = tab.GetComponentInChildren<TextMeshProUGUI>(true);
            if (l != null) l.color = on ? Amber : Muted;
        }

        // ---------- inputs ----------

        /// <summary>A one-line text field: a rounded box with a text area, a placeholder and at most
        /// <paramref name="maxChars"/> characters (0: no limit). Emoji are dropped unless
        /// <paramref name="emoji"/>. Named after its placeholder.</summary>
        public static InputParts InputField(Transform parent, string placeholder, int maxChars = 0, float fontSize = 14f,
            float height = 36f, bool emoji = false)
        {
            var rt = NewRect(parent, NameOf(placeholder, "Input"));
            rt.sizeDelta = new Vector2(0f, height);
            var bg = rt.gameObject.AddComponent<Image>();
            bg.sprite = InputSprite;
            bg.type = Image.Type.Sliced;

            var area = NewRect(rt, "Text Area");
            CafeCanvasUI.StretchFill(area);
            area.offsetMin = new Vector2(12f, 4f);
            area.offsetMax = new Vector2(-12f, -4f);
            area.gameObject.AddComponent<RectMask2D>();

            var ph = Label(area, placeholder, fontSize, Faint);
            ph.name = "Placeholder";
            ph.fontStyle = FontStyles.Italic;
            ph.textWrappingMode = TextWrappingModes.NoWrap;
            CafeCanvasUI.StretchFill(ph.rectTransform);
            var txt = Label(area, "", fontSize, Text);
            txt.name = "Text";
            txt.textWrappingMode = TextWrappingModes.NoWrap;
            CafeCanvasUI.StretchFill(txt.rectTransform);

            var field = rt.gameObject.AddComponent<TMP_InputField>();
            field.textViewport = area;
            field.textComponent = txt;
            field.placeholder = ph;
            field.targetGraphic = bg;
            field.characterLimit = maxChars;
            field.lineType = TMP_InputField.LineType.SingleLine;
            if (!emoji)
            {
                field.onValueChanged.AddListener(v =>
                {
                    string s = StripEmoji(v);
                    if (s != v) field.SetTextWithoutNotify(s);
                });
            }
            return new InputParts(rt.gameObject, field);
        }

        static string StripEmoji(string v)
        {
            if (string.IsNullOrEmpty(v)) return v;
            StringBuilder sb = null;
            for (int i = 0; i < v.Length; i++)
            {
                if (char.IsSurrogate(v[i]))
                {
                    if (sb == null) sb = new StringBuilder(v, 0, i, v.Length);
                    continue;
                }
                if (sb != null) sb.Append(v[i]);
            }
            return sb == null ? v : sb.ToString();
        }

        /// <summary>The kit's form field: an input at 13.5px text, <paramref name="height"/> tall.</summary>
        public static InputParts KitInput(Transform parent, string placeholder, int maxChars, float height = 40f)
        {
            return InputField(parent, placeholder, maxChars, 13.5f, height);
        }

        /// <summary>A search box: an input with a magnifier at its left.</summary>
        public static InputParts SearchField(Transform parent, string placeholder, int maxChars, float height)
        {
            var f = InputField(parent, placeholder, maxChars, 13f, height);
            var icon = UIIcons.AddChild(f.go, "kit-search", 14f, Muted);
            var irt = icon.rectTransform;
            irt.anchorMin = irt.anchorMax = irt.pivot = new Vector2(0f, 0.5f);
            irt.anchoredPosition = new Vector2(10f, 0f);
            var area = f.input.textViewport;
            area.offsetMin = new Vector2(30f, area.offsetMin.y);
            return f;
        }

        /// <summary>An on/off switch: a track with a knob, starting at <paramref name="on"/>.</summary>
        public static (GameObject go, Toggle toggle) Toggle(Transform parent, bool on, UnityAction<bool> onChanged)
        {
            var rt = NewRect(parent, "Toggle");
            rt.sizeDelta = new Vector2(40f, 24f);
            var track = rt.gameObject.AddComponent<Image>();
            track.sprite = Rounded("glass.track", 12, Color.white);
            track.type = Image.Type.Sliced;

            var knob = NewRect(rt, "Knob");
            knob.sizeDelta = new Vector2(18f, 18f);
            knob.anchorMin = knob.anchorMax = knob.pivot = new Vector2(0.5f, 0.5f);
            var knobImg = knob.gameObject.AddComponent<Image>();
            knobImg.sprite = WhiteDiscSprite;
            knobImg.raycastTarget = false;

            var toggle = rt.gameObject.AddComponent<Toggle>();
            toggle.targetGraphic = track;
            toggle.transition = Selectable.Transition.None;
            void Show(bool isOn)
            {
                track.color = isOn ? Amber : ChipHover;
                knob.anchoredPosition = new Vector2(isOn ? 8f : -8f, 0f);
            }
            toggle.SetIsOnWithoutNotify(on);
            Show(on);
            toggle.onValueChanged.AddListener(Show);
            if (onChanged != null) toggle.onValueChanged.AddListener(onChanged);
            return (rt.gameObject, toggle);
        }

        // ---------- layout pieces ----------

        /// <summary>Fixed-height empty room in a layout.</summary>
        public static GameObject Spacer(Transform parent, float height)
        {
            var rt = NewRect(parent, "Spacer");
            var le = rt.gameObject.AddComponent<LayoutElement>();
            le.minHeight = le.preferredHeight = height;
            return rt.gameObject;
        }

        /// <summary>A hairline across a layout.</summary>
        public static GameObject Divider(Transform parent, float height = 1f)
        {
            var rt = NewRect(parent, "Divider");
            rt.sizeDelta = new Vector2(0f, height);
            var img = rt.gameObject.AddComponent<Image>();
            img.sprite = CafeCanvasUI.WhiteSprite;
            img.color = Line;
            img.raycastTarget = false;
            var le = rt.gameObject.AddComponent<LayoutElement>();
            le.minHeight = le.preferredHeight = height;
            return rt.gameObject;
        }

        /// <summary>A list row: a title over a muted sub line.</summary>
        public static (GameObject go, TextMeshProUGUI title, TextMeshProUGUI sub) ListRow(Transform parent, string title, string sub)
        {
            var rt = NewRect(parent, NameOf(title, "Row"));
            CafeCanvasUI.AddVerticalLayout(rt.gameObject, 0f, 0f, 2f, 2f, 2f);
            rt.gameObject.AddComponent<LayoutElement>().preferredHeight = 40f;
            var t = Label(rt, title, 13.5f, Text, Weight.SemiBold);
            t.textWrappingMode = TextWrappingModes.NoWrap;
            t.overflowMode = TextOverflowModes.Ellipsis;
            var s = Label(rt, sub, 12f, Muted);
            s.textWrappingMode = TextWrappingModes.NoWrap;
            s.overflowMode = TextOverflowModes.Ellipsis;
            return (rt.gameObject, t, s);
        }

        /// <summary>A stat card: a big value over its caption. Returns the card and the value label.</summary>
        public static (GameObject go, TextMeshProUGUI value) StatBox(Transform parent, string label, string value)
        {
            var rt = NewRect(parent, "Stat_" + NameOf(label, ""));
            var bg = rt.gameObject.AddComponent<Image>();
            bg.sprite = StatCardSprite;
            bg.type = Image.Type.Sliced;
            bg.raycastTarget = false;
            var v = CafeCanvasUI.AddVerticalLayout(rt.gameObject, 10f, 10f, 6f, 6f, 0f);
            v.childAlignment = TextAnchor.MiddleCenter;
            var val = Label(rt, value, 17f, Text, Weight.Bold);
            val.name = "Value";
            val.alignment = TextAlignmentOptions.Center;
            var cap = Label(rt, label, 11f, Muted);
            cap.name = "Caption";
            cap.alignment = TextAlignmentOptions.Center;
            return (rt.gameObject, val);
        }

        /// <summary>A rounded w×h picture well in one of the placeholder palettes, until a real picture
        /// is set with <see cref="SetPictureTexture"/>.</summary>
        public static (GameObject go, Image img) Picture(Transform parent, float w, float h, int radius, int palette)
        {
            var rt = NewRect(parent, "Picture");
            rt.sizeDelta = new Vector2(w, h);
            int i = Mathf.Abs(palette) % palettes.GetLength(0);
            var img = rt.gameObject.AddComponent<Image>();
            img.sprite = CafeCanvasUI.GetOrCreateSprite("glass.pic" + i + ".r" + radius,
                CafeUI.RoundedRect("glass.pic" + i + ".r" + radius, CafeUI.SR(64), CafeUI.SR(64), CafeUI.SR(radius),
                    palettes[i, 0], palettes[i, 1]),
                new Vector4(CafeUI.SR(radius + 1), CafeUI.SR(radius + 1), CafeUI.SR(radius + 1), CafeUI.SR(radius + 1)));
            img.type = Image.Type.Sliced;
            img.raycastTarget = false;
            return (rt.gameObject, img);
        }

        /// <summary>Shows a loaded picture in a picture well, whole and untinted.</summary>
        public static void SetPictureTexture(Image img, Sprite sprite)
        {
            img.sprite = sprite;
            img.type = Image.Type.Simple;
            img.color = Color.white;
            img.preserveAspect = true;
        }

        /// <summary>A round dot of a colour.</summary>
        public static Image RoundDot(Transform parent, Color color, float size = 8f, string name = "Dot")
        {
            var rt = NewRect(parent, name);
            rt.sizeDelta = new Vector2(size, size);
            var img = rt.gameObject.AddComponent<Image>();
            img.sprite = WhiteDiscSprite;
            img.color = color;
            img.raycastTarget = false;
            return img;
        }

        /// <summary>An empty row that <see cref="WrapLayout"/> fills line by line.</summary>
        public static RectTransform WrapRow(Transform parent, string name)
        {
            var rt = NewRect(parent, name);
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.gameObject.AddComponent<LayoutElement>();
            return rt;
        }

        /// <summary>Places a row's active children left to right, wrapping at <paramref name="width"/>
        /// (the row's own width when 0), and gives the row the height it took. Returns that height.</summary>
        public static float WrapLayout(RectTransform row, float width = 0f, float gapX = 6f, float gapY = 6f)
        {
            if (width <= 0f) width = row.rect.width > 0f ? row.rect.width : KitMain.GridInner;
            float x = 0f, y = 0f, lineH = 0f;
            foreach (Transform c in row)
            {
                if (!c.gameObject.activeSelf) continue;
                var crt = (RectTransform)c;
                float w = LayoutUtility.GetPreferredWidth(crt);
                float h = LayoutUtility.GetPreferredHeight(crt);
                if (w <= 0f) w = crt.sizeDelta.x;
                if (h <= 0f) h = crt.sizeDelta.y;
                w = Mathf.Min(w, width);
                if (x > 0f && x + w > width + 0.01f)
                {
                    x = 0f;
                    y += lineH + gapY;
                    lineH = 0f;
                }
                crt.anchorMin = crt.anchorMax = crt.pivot = new Vector2(0f, 1f);
                crt.sizeDelta = new Vector2(w, h);
                crt.anchoredPosition = new Vector2(x, -y);
                x += w + gapX;
                lineH = Mathf.Max(lineH, h);
            }
            float total = y + lineH;
            row.sizeDelta = new Vector2(row.sizeDelta.x, total);
            var le = row.GetComponent<LayoutElement>();
            if (le != null) le.minHeight = le.preferredHeight = total;
            return total;
        }

        /// <summary>Pins a bar across the top of its parent: left/right insets, top offset and height.</summary>
        public static void PlaceTopStretch(GameObject go, float left, float right, float top, float height)
        {
            KitMain.PinTop((RectTransform)go.transform, left, top, right, height);
        }
    }
}
