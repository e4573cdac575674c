using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

namespace NorsaVia.UI
{
    /// <summary>
    /// The canvas half of the UI kit: plain RectTransform builders (panels, labels, buttons,
    /// scroll views), layout groups, docking, show/hide animations and the sprites made in code.
    /// <see cref="GlassKit"/> builds the styled glass pieces on top of these.
    /// </summary>
    public static class CafeCanvasUI
    {
        /// <summary>Height of the top bar strip that docked windows stay below.</summary>
        public const float DockTopStrip = 62f;

        /// <summary>Gap between a docked window and the right (or left) screen edge.</summary>
        public const float RightEdgeInset = 14f;

        // ---------- result of CreatePanel / GlassKit.Panel ----------

        /// <summary>A panel's object, its background image and its RectTransform. Callers read it
        /// by position or under the names go/root, image and rect/rt.</summary>
        public readonly struct PanelParts
        {
            public readonly GameObject go;
            public readonly Image image;
            public readonly RectTransform rect;

            public PanelParts(GameObject go, Image image, RectTransform rect)
            {
                this.go = go;
                this.image = image;
                this.rect = rect;
            }

            public GameObject root => go;
            public RectTransform rt => rect;
            public GameObject Item1 => go;
            public Image Item2 => image;
            public RectTransform Item3 => rect;

            public void Deconstruct(out GameObject go, out Image image, out RectTransform rect)
            {
                go = this.go;
                image = this.image;
                rect = this.rect;
            }
        }

        // ---------- sprites ----------

        static readonly Dictionary<string, Sprite> spriteCache = new Dictionary<string, Sprite>();

        /// <summary>A sprite over <paramref name="tex"/>, 9-sliced by <paramref name="border"/>,
        /// made once per key.</summary>
        public static Sprite GetOrCreateSprite(string key, Texture2D tex, Vector4 border)
        {
            if (spriteCache.TryGetValue(key, out var cached) && cached != null) return cached;
            var sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f),
                100f * CafeUI.TexRes, 0, SpriteMeshType.FullRect, border);
            sprite.name = key;
            spriteCache[key] = sprite;
            return sprite;
        }

        /// <summary>A rounded-rect sprite of one colour, sliced at its corners.</summary>
        internal static Sprite Rounded(string key, int w, int h, int radius, Color color)
        {
            int b = CafeUI.SR(radius + 1);
            return GetOrCreateSprite(key, CafeUI.RoundedRect(key, CafeUI.SR(w), CafeUI.SR(h), CafeUI.SR(radius), color),
                new Vector4(b, b, b, b));
        }

        /// <summary>Plain white 4x4 sprite: tinted by Image.color for lines, fills and scrims.</summary>
        public static Sprite WhiteSprite
        {
            get
            {
                if (spriteCache.TryGetValue("canvas.white", out var s) && s != null) return s;
                var tex = new Texture2D(4, 4, TextureFormat.RGBA32, false);
                var px = new Color32[16];
                for (int i = 0; i < px.Length; i++) px[i] = new Color32(255, 255, 255, 255);
                tex.SetPixels32(px);
                tex.Apply();
                return GetOrCreateSprite("canvas.white", tex, Vector4.zero);
            }
        }

        public static Sprite ButtonSprite => GetOrCreateSprite("canvas.button", CafeUI.ButtonBg, Border(11));
        public static Sprite ButtonHoverSprite => GetOrCreateSprite("canvas.buttonHover", CafeUI.ButtonHoverBg, Border(11));
        public static Sprite CardSprite => GetOrCreateSprite("canvas.card", CafeUI.CardBg, Border(11));
        public static Sprite OverlaySprite => GetOrCreateSprite("canvas.overlay", CafeUI.Overlay, Vector4.zero);

        static Vector4 Border(int ui)
        {
            int b = CafeUI.SR(ui);
            return new Vector4(b, b, b, b);
        }

        /// <summary>A round avatar head in the given colour, with a darker rim.</summary>
        public static Sprite GetHeadSprite(Color color)
        {
            string key = "canvas.head." + GlassKit.Key(color);
            if (spriteCache.TryGetValue(key, out var s) && s != null) return s;
            var rim = new Color(color.r * 0.7f, color.g * 0.7f, color.b * 0.7f, color.a);
            var tex = CafeUI.RoundedRectWithBorder(key, CafeUI.SR(32), CafeUI.SR(32), CafeUI.SR(16), color, color, rim, CafeUI.SR(2));
            return GetOrCreateSprite(key, tex, Vector4.zero);
        }

        // ---------- builders ----------

        static RectTransform NewRect(Transform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            if (parent != null) go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }

        /// <summary>A GameObject with an Image (sliced when a sprite is given) of size w×h under parent.</summary>
        public static PanelParts CreatePanel(Transform parent, string name, float w, float h, Sprite sprite = null)
        {
            var rt = NewRect(parent, name);
            rt.sizeDelta = new Vector2(w, h);
            var img = rt.gameObject.AddComponent<Image>();
            img.sprite = sprite;
            if (sprite != null) img.type = Image.Type.Sliced;
            return new PanelParts(rt.gameObject, img, rt);
        }

        /// <summary>A label: TextMeshProUGUI named after its text, not catching clicks.</summary>
        public static TextMeshProUGUI CreateLabel(Transform parent, string text, float fontSize, Color color,
            FontStyles style = FontStyles.Normal)
        {
            var rt = NewRect(parent, "Label_" + Shorten(text));
            var t = rt.gameObject.AddComponent<TextMeshProUGUI>();
            t.text = text;
            t.fontSize = fontSize;
            t.color = color;
            t.fontStyle = style;
            t.raycastTarget = false;
            t.alignment = TextAlignmentOptions.MidlineLeft;
            return t;
        }

        /// <summary>A sprite button with a label; hover swaps to <paramref name="hover"/>.</summary>
        public static (GameObject go, Button btn, TextMeshProUGUI label) CreateButton(Transform parent, string text,
            UnityAction onClick, Sprite normal, Sprite hover, Sprite pressed, float fontSize, Color textColor, string icon = null)
        {
            var p = CreatePanel(parent, "Button_" + Shorten(text), 0f, 32f, normal);
            var btn = p.go.AddComponent<Button>();
            btn.targetGraphic = p.image;
            btn.transition = Selectable.Transition.SpriteSwap;
            var ss = new SpriteState();
            ss.highlightedSprite = hover;
            ss.pressedSprite = pressed != null ? pressed : hover;
            btn.spriteState = ss;
            if (onClick != null) btn.onClick.AddListener(onClick);
            if (!string.IsNullOrEmpty(icon)) UIIcons.AddChild(p.go, icon, fontSize + 4f, textColor);
            var label = CreateLabel(p.go.transform, text, fontSize, textColor);
            label.alignment = TextAlignmentOptions.Center;
            StretchFill(label.rectTransform);
            return (p.go, btn, label);
        }

        /// <summary>A vertical scroll area filling parent, with a viewport and a content the caller fills.</summary>
        public static (GameObject go, ScrollRect scroll, RectTransform content) CreateScrollView(Transform parent, string name)
        {
            var (scroll, _, content) = KitMain.ScrollBody(parent, name, 0f, 0f);
            return (scroll.gameObject, scroll, content);
        }

        /// <summary>A label laid out at a fixed height (it carries a LayoutElement).</summary>
        public static TextMeshProUGUI AddLabel(Transform parent, int height, string text, int fontSize, Color color)
        {
            var t = CreateLabel(parent, text, fontSize, color);
            var le = t.gameObject.AddComponent<LayoutElement>();
            le.minHeight = le.preferredHeight = height;
            return t;
        }

        /// <summary>An icon image from UIIcons (blank placeholder when the art is missing).</summary>
        public static Image AddUiImage(Transform parent, string icon)
        {
            var (go, img) = UIIcons.Create(parent, icon, 16f, Color.white);
            img.enabled = true;
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
            return img;
        }

        /// <summary>A seat: a square frame holding the icon <paramref name="build"/> draws, with a
        /// number label under it. Returns the seat, its text, the frame and the icon.</summary>
        public static (GameObject, TextMeshProUGUI, Image, Image) AddIconTextSeat(Action<Transform> build, Transform parent,
            int size, Color color = default, string text = "", Color textColor = default, float textSize = 12f, bool textBold = true)
        {
            var seat = NewRect(parent, "Seat");
            seat.sizeDelta = new Vector2(size, size);
            var frame = NewRect(seat, "Frame");
            frame.sizeDelta = new Vector2(size, size);
            var frameImg = frame.gameObject.AddComponent<Image>();
            frameImg.sprite = WhiteSprite;
            frameImg.color = Color.clear;
            frameImg.raycastTarget = false;
            var holder = NewRect(seat, "Icon");
            holder.sizeDelta = new Vector2(size, size);
            if (build != null) build(holder);
            var icon = holder.GetComponentInChildren<Image>(true);
            if (icon == null) icon = holder.gameObject.AddComponent<Image>();
            icon.color = color;
            icon.raycastTarget = false;
            var label = CreateLabel(seat, text, textSize, textColor, textBold ? FontStyles.Bold : FontStyles.Normal);
            label.alignment = TextAlignmentOptions.Center;
            return (seat.gameObject, label, frameImg, icon);
        }

        // ---------- layout groups ----------

        /// <summary>A vertical layout that controls its children's sizes without forcing them to expand.
        /// <paramref name="pad"/> (all sides) and <paramref name="padTop"/> override the per-side padding when given.</summary>
        public static VerticalLayoutGroup AddVerticalLayout(GameObject go, float left = 0f, float right = 0f, float top = 0f,
            float bottom = 0f, float spacing = 0f, float pad = -1f, float padTop = -1f, float padding = -1f)
        {
            if (padding >= 0f) pad = padding;
            if (pad >= 0f) left = right = top = bottom = pad;
            if (padTop >= 0f) top = padTop;
            var v = go.GetComponent<VerticalLayoutGroup>();
            if (v == null) v = go.AddComponent<VerticalLayoutGroup>();
            v.padding = new RectOffset((int)left, (int)right, (int)top, (int)bottom);
            v.spacing = spacing;
            v.childAlignment = TextAnchor.UpperLeft;
            v.childControlWidth = true;
            v.childControlHeight = true;
            v.childForceExpandWidth = true;
            v.childForceExpandHeight = false;
            return v;
        }

        /// <summary>A horizontal layout controlling its children's sizes; the flags make them share the
        /// width / fill the height.</summary>
        public static HorizontalLayoutGroup AddHorizontalLayout(GameObject go, float spacing = 0f, bool forceWidth = false,
            bool childForceHeight = false, bool childForceW = false)
        {
            var h = go.GetComponent<HorizontalLayoutGroup>();
            if (h == null) h = go.AddComponent<HorizontalLayoutGroup>();
            h.spacing = spacing;
            h.childAlignment = TextAnchor.MiddleLeft;
            h.childControlWidth = true;
            h.childControlHeight = true;
            h.childForceExpandWidth = forceWidth || childForceW;
            h.childForceExpandHeight = childForceHeight;
            return h;
        }

        // ---------- placing ----------

        /// <summary>Anchors rt to fill its parent.</summary>
        public static void StretchFill(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }

        /// <summary>Centres rt in its parent at w×h.</summary>
        public static void CenterAnchored(RectTransform rt, float w, float h)
        {
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(w, h);
            rt.anchoredPosition = Vector2.zero;
        }

        /// <summary>Pins rt to the bottom-right corner, <paramref name="right"/> and
        /// <paramref name="bottom"/> in from the edges.</summary>
        public static void DockBottomRight(RectTransform rt, float w, float h, float right = RightEdgeInset, float bottom = 72f)
        {
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(1f, 0f);
            rt.sizeDelta = new Vector2(w, h);
            rt.anchoredPosition = new Vector2(-right, bottom);
        }

        /// <summary>Pins rt below the top strip at the left (or right) screen edge, <paramref name="inset"/> in.</summary>
        public static void DockToSide(RectTransform rt, float w, float h, bool right = false, float inset = RightEdgeInset)
        {
            float x = right ? 1f : 0f;
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(x, 1f);
            rt.sizeDelta = new Vector2(w, h);
            rt.anchoredPosition = new Vector2(right ? -inset : inset, -DockTopStrip);
        }

        /// <summary>Lets the player drag <paramref name="panel"/> by <paramref name="handle"/>; the
        /// position is kept under <paramref name="prefsKey"/>; a click on the panel raises it.</summary>
        public static void MakeDraggable(GameObject handle, RectTransform panel, string prefsKey)
        {
            var drag = handle.GetComponent<DraggablePanel>();
            if (drag == null) drag = handle.AddComponent<DraggablePanel>();
            drag.Setup(panel, prefsKey);
            if (panel.GetComponent<WindowFocus>() == null) panel.gameObject.AddComponent<WindowFocus>().Setup(panel);
        }

        // ---------- show / hide ----------

        /// <summary>Fades the group in and makes it clickable.</summary>
        public static IEnumerator FadeIn(CanvasGroup cg, float duration = 0.15f)
        {
            cg.interactable = true;
            cg.blocksRaycasts = true;
            return Fade(cg, 1f, duration, null, 1f);
        }

        /// <summary>Fades the group out; it stops catching clicks at once.</summary>
        public static IEnumerator FadeOut(CanvasGroup cg, float duration = 0.15f)
        {
            cg.interactable = false;
            cg.blocksRaycasts = false;
            return Fade(cg, 0f, duration, null, 1f);
        }

        /// <summary>Fades the panel in while it grows from 96% to full size.</summary>
        public static IEnumerator OpenPanel(CanvasGroup cg, RectTransform panel, float duration)
        {
            cg.interactable = true;
            cg.blocksRaycasts = true;
            if (panel != null) panel.localScale = new Vector3(0.96f, 0.96f, 1f);
            return Fade(cg, 1f, duration, panel, 1f);
        }

        /// <summary>Fades the panel out while it shrinks a little.</summary>
        public static IEnumerator ClosePanel(CanvasGroup cg, RectTransform panel, float duration)
        {
            cg.interactable = false;
            cg.blocksRaycasts = false;
            return Fade(cg, 0f, duration, panel, 0.96f);
        }

        static IEnumerator Fade(CanvasGroup cg, float target, float duration, RectTransform panel, float targetScale)
        {
            float start = cg.alpha;
            float startScale = panel != null ? panel.localScale.x : 1f;
            float t = 0f;
            while (t < duration)
            {
                if (cg == null) yield break;
                t += Time.unscaledDeltaTime;
                float k = Mathf.Clamp01(t / duration);
                cg.alpha = Mathf.Lerp(start, target, k);
                if (panel != null)
                {
                    float s = Mathf.Lerp(startScale, targetScale, k);
                    panel.localScale = new Vector3(s, s, 1f);
                }
                yield return null;
            }
            if (cg == null) yield break;
            cg.alpha = target;
            if (panel != null) panel.localScale = target > 0f ? Vector3.one : new Vector3(targetScale, targetScale, 1f);
        }

        // ---------- keyboard focus ----------

        /// <summary>True while a text input field has the keyboard focus.</summary>
        public static bool IsTypingInInputField
        {
            get
            {
                var es = EventSystem.current;
                if (es == null) return false;
                var selected = es.currentSelectedGameObject;
                if (selected == null) return false;
                var field = selected.GetComponent<TMP_InputField>();
                return field != null && field.isFocused;
            }
        }

        /// <summary>True when a game hotkey may act: nobody is typing.</summary>
        public static bool GameHotkeyAllowed => !IsTypingInInputField;

        /// <summary>Object names carry at most the first words of their text.</summary>
        internal static string Shorten(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            return text.Length <= 40 ? text : text.Substring(0, 40);
        }
    }
}
