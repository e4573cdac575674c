/*
 * Builds UI text, sections, fields, scroll bodies and footer button rows from fixed spacing
 * constants and text roles, handing label, font, spacer and scroll creation to GlassKit and layout
 * groups to CafeCanvasUI. Each Role maps to a size, weight, color and line spacing through small
 * lookup switches. SetSize and SetAutoSize record every label's base size in static dictionaries,
 * and a single FactorDriver, kept across scene loads, rescales them whenever TextFactor shifts
 * with PhoneLayout.TouchScale. FlowRow is a custom LayoutGroup that wraps children onto new lines
 * and resizes its own height; ButtonRow pins one to a panel's bottom edge, and LayoutSettle forces
 * a few rebuilds after enabling so content heights settle.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NorsaVia.UI
{
    /// UI 표준. 여기 적은 값 말고는 픽셀을 안 쓴다.
    /// 글자는 역할(Role)로, 간격은 S4~S32 상수로만 지정한다.
    public static class GlassStyle
    {
        // ---------- 간격 상수(px) ----------
        public const float S4 = 4f, S8 = 8f, S12 = 12f, S16 = 16f, S24 = 24f, S32 = 32f;

        // ---------- 역할 ----------
        public enum Role { H1, H2, H3, Body, Small, Overline, Button }

        // ---------- 용도별 간격 ----------
        public const float WindowPad = S16;
        public const float SectionGap = S24;
        public const float HeadingGap = S8;
        public const float RowGap = S12;
        public const float FieldGap = S16;
        public const float HelperGap = S4;
        public const float LabelGap = S4;
        public const float ButtonGap = S8;
        public const float FrameInset = S16;
        public const float ScrollPadTop = S16;
        public const float ScrollPadBottom = S24;

        // ---------- Role에 연결된 기존 상수 ----------
        public const float ButtonHeight = 36f;
        /// <summary>
        /// Serves both as the footer bar's inset from the panel's left, right and bottom edges and
        /// as the thickness of its separator line.
        /// </summary>
        public const float FooterLine = 1f;
        /// <summary>Micro text: the small counts on a seat.</summary>
        public const float Micro = 10f;

        // ---------- 텍스트 배율 ----------
        // 기본 화면에서는 변화가 없고, TouchScale이 오를수록 같은 폭에 글씨와 여백을 덜 키운다.
        public static float TextFactor => Mathf.Lerp(1f, .85f, Mathf.InverseLerp(.8f, 1.2f, PhoneLayout.TouchScale));

        // ---------- 배율이 걸린 글자 ----------
        // 배율이 바뀌면 기억해 둔 글자를 전부 다시 맞춘다.
        static FactorDriver driver;
        /// <summary>
        /// Base size per label; trackedMin holds its floor and autoRange the base auto-size bounds.
        /// Destroyed labels compare equal to null and are pruned by the driver.
        /// </summary>
        static readonly Dictionary<TMP_Text, float> tracked = new();
        static readonly Dictionary<TMP_Text, float> trackedMin = new();
        static readonly Dictionary<TMP_Text, Vector2> autoRange = new();
        /// 고정 크기 글자. min은 글자가 작아질 수 있는 바닥이다.
        public static void SetSize(TMP_Text t, float baseSize, float min = -1f)
        {
            if (t == null) return;
            // A negative min, including the default -1, means a floor of 10.
            if (min < 0f) min = 10f;
            tracked[t] = baseSize; trackedMin[t] = min;
            // Example: base 20 at factor .85 gives 17; base 11 at .85 gives 9.35, which is raised
            // to the floor of 10.
            t.fontSize = Mathf.Max(min, baseSize * TextFactor);
            // The driver is created once and only in play mode; in the editor the size is applied
            // once, though the label is still recorded.
            if (driver == null && Application.isPlaying)
            {
                var g = new GameObject("TextFactorDriver");
                Object.DontDestroyOnLoad(g);
                driver = g.AddComponent<FactorDriver>();
            }
        }
        /// 자동 크기 글자. 최소·최대 크기에 배율을 곱한다.
        public static void SetAutoSize(TMP_Text t, float baseMin, float baseMax)
        {
            if (t == null) return;
            autoRange[t] = new Vector2(baseMin, baseMax);
            t.enableAutoSizing = true;
            // Both bounds are scaled, but unlike SetSize no floor is applied here.
            t.fontSizeMin = baseMin * TextFactor; t.fontSizeMax = baseMax * TextFactor;
            // If no driver exists yet, this registers t through SetSize with baseMax, which
            // creates the driver and also records t in tracked; once a driver exists, only
            // autoRange holds t.
            if (driver == null) SetSize(t, baseMax);
        }
        sealed class FactorDriver : MonoBehaviour
        {
            /// <summary>
            /// Starting at -1 makes the first Update only record the current factor, since sizes
            /// were already scaled when registered.
            /// </summary>
            float last = -1f;
            readonly List<TMP_Text> dead = new();
            void Update()
            {
                float f = TextFactor;
                if (last < 0f) { last = f; return; }
                // Changes under 0.002 are ignored so sizes are not rewritten for tiny drifts.
                if (Mathf.Abs(f - last) < 0.002f) return;
                last = f;
                // Dead keys are gathered and removed after both loops because changing a
                // dictionary while enumerating it throws; a key found in both maps may be listed
                // twice, and removing a missing key is harmless.
                dead.Clear();
                foreach (var kv in tracked)
                    if (kv.Key == null) dead.Add(kv.Key);
                    else kv.Key.fontSize = Mathf.Max(trackedMin[kv.Key], kv.Value * f);
                foreach (var kv in autoRange)
                    if (kv.Key == null) dead.Add(kv.Key);
                    else { kv.Key.fontSizeMin = kv.Value.x * f; kv.Key.fontSizeMax = kv.Value.y * f; }
                foreach (var k in dead) { tracked.Remove(k); trackedMin.Remove(k); autoRange.Remove(k); }
            }
        }

        // ---------- 역할 → 기존 우물 연결 ----------
        public static float SizeOf(Role r) => r switch
        {
            Role.H1 => 20, Role.H2 => 16, Role.H3 => 13.5f, Role.Body => 13, Role.Small => 12, Role.Overline => 12, _ => 13.5f
        };

        /// <summary>
        /// H1, H2 and Overline are bold, Body and Small regular; H3 and Button fall through to
        /// SemiBold.
        /// </summary>
        public static GlassKit.Weight WeightOf(Role r) => r switch
        {
            Role.H1 or Role.H2 => GlassKit.Weight.Bold,
            Role.Overline => GlassKit.Weight.Bold,
            Role.Body or Role.Small => GlassKit.Weight.Regular,
            _ => GlassKit.Weight.SemiBold
        };

        /// <summary>
        /// Only Small and Overline use the muted color.
        /// </summary>
        public static Color ColorOf(Role r) => r is Role.Small or Role.Overline ? GlassKit.Muted : GlassKit.Text;

        public static float LineSpacingOf(Role r) => r is Role.Body or Role.Small ? 6f : 0f;

        // ---------- 글 ----------
        public static TextMeshProUGUI Text(Transform parent, string text, Role role, Color? color = null)
        {
            // Overline text is upper-cased in the string itself as well as through the style flag
            // below; null text becomes empty only for Overline.
            var t = GlassKit.Label(parent, role == Role.Overline ? (text ?? "").ToUpper() : text,
                SizeOf(role), color ?? ColorOf(role), WeightOf(role));
            t.name = "Text_" + role;
            // 줄바꿈만 허용한다 — 말줄임표는 안 쓴다.
            t.textWrappingMode = TextWrappingModes.Normal;
            // Overflow lets text spill past the rect instead of being cut or ellipsized, so height
            // must come from layout.
            t.overflowMode = TextOverflowModes.Overflow;
            t.lineSpacing = LineSpacingOf(role);

            // 위 왼쪽 정렬
            t.alignment = TextAlignmentOptions.TopLeft;

            // Overline은 대문자와 넓은 자간
            if (role == Role.Overline)
            {
                t.fontStyle |= FontStyles.UpperCase;
                // Character spacing of 7 gives the wide tracking for overline labels.
                t.characterSpacing = 7f;
            }
            return t;
        }

        public static TextMeshProUGUI H1(Transform parent, string text) => Text(parent, text, Role.H1);
        public static TextMeshProUGUI H2(Transform parent, string text) => Text(parent, text, Role.H2);
        public static TextMeshProUGUI H3(Transform parent, string text) => Text(parent, text, Role.H3);
        public static TextMeshProUGUI Body(Transform parent, string text) => Text(parent, text, Role.Body);
        public static TextMeshProUGUI Small(Transform parent, string text) => Text(parent, text, Role.Small);
        public static TextMeshProUGUI Overline(Transform parent, string text) => Text(parent, text, Role.Overline);

        // 이미 있는 TMP 라벨에 역할의 글꼴·크기·색·행간을 입힌다.
        public static TextMeshProUGUI Apply(TextMeshProUGUI tmp, Role role, Color? color = null)
        {
            if (tmp == null) return null;
            // The existing font is kept when GlassKit.Font returns null for the weight.
            var font = GlassKit.Font(WeightOf(role));
            if (font != null) tmp.font = font;
            // Going through SetSize registers this label for TextFactor rescaling, whereas Text()
            // hands the role size straight to GlassKit.Label. Alignment and wrapping are left as
            // they were.
            SetSize(tmp, SizeOf(role));
            tmp.color = color ?? ColorOf(role);
            tmp.lineSpacing = LineSpacingOf(role);

            // Overline은 대문자와 넓은 자간
            if (role == Role.Overline)
            {
                tmp.fontStyle |= FontStyles.UpperCase;
                tmp.characterSpacing = 7f;
            }
            return tmp;
        }

        // ---------- 여백 ----------
        public static GameObject Gap(Transform parent, float height) => GlassKit.Spacer(parent, height);

        // ---------- 스크롤 ----------
        public static (GameObject go, ScrollRect rect, RectTransform content) ScrollBody(Transform parent, string name)
        {
            var (go, rect, content) = GlassKit.Scroll(parent, name);
            var vlg = content.GetComponent<VerticalLayoutGroup>();
            // An existing group is reused, otherwise one is added; either way padding and spacing
            // are overwritten below, so the arguments passed here are replaced for those settings.
            if (vlg == null) vlg = CafeCanvasUI.AddVerticalLayout(content.gameObject, WindowPad, WindowPad, 0, 0, 6);
            // Padding is 16 left, 16 right, 16 top and 24 bottom, with 24 between sections.
            vlg.padding = new RectOffset((int)WindowPad, (int)WindowPad, (int)ScrollPadTop, (int)ScrollPadBottom);
            vlg.spacing = SectionGap;

            // 켜진 뒤 몇 프레임 동안 레이아웃을 다시 짜 내용 높이를 맞춘다.
            content.gameObject.AddComponent<LayoutSettle>();
            return (go, rect, content);
        }

        // ---------- 제목 묶음 ----------
        public static RectTransform Section(Transform parent, string heading = null, bool overline = false)
        {
            // An empty heading yields the name "Section_" yet is treated as no heading below.
            var g = new GameObject("Section" + (heading != null ? "_" + heading : ""), typeof(RectTransform));
            g.transform.SetParent(parent, false);
            if (string.IsNullOrEmpty(heading))
            {
                // Without a heading the section object itself is the container, spaced by
                // FieldGap.
                CafeCanvasUI.AddVerticalLayout(g, 0, 0, 0, 0, FieldGap);
                return (RectTransform)g.transform;
            }
            // Spacing is 0 so the HeadingGap spacer alone sets the distance under the heading;
            // callers receive the nested Content, not the section.
            CafeCanvasUI.AddVerticalLayout(g, 0, 0, 0, 0, 0);
            if (overline) Overline(g.transform, heading);
            else H2(g.transform, heading);
            Gap(g.transform, HeadingGap);
            // 제목 아래 내용이 들어갈 묶음
            var content = new GameObject("Content", typeof(RectTransform));
            content.transform.SetParent(g.transform, false);
            CafeCanvasUI.AddVerticalLayout(content, 0, 0, 0, 0, FieldGap);
            return (RectTransform)content.transform;
        }

        public static (TextMeshProUGUI title, TextMeshProUGUI counter) Heading(Transform parent, string text, string counter = null, Role role = Role.H2)
        {
            var row = new GameObject("Heading_" + text, typeof(RectTransform));
            row.transform.SetParent(parent, false);
            // When counter is null, no counter label is made and the second tuple value is null.
            var h = CafeCanvasUI.AddHorizontalLayout(row, HeadingGap);
            h.childAlignment = TextAnchor.UpperLeft;
            var title = Text(row.transform, text, role);
            // Flexible width 1 lets the title take the spare width, pushing the counter to the
            // right edge.
            title.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
            TextMeshProUGUI c = null;
            if (counter != null)
            {
                c = Small(row.transform, counter);
                c.alignment = TextAlignmentOptions.TopRight;
                // NoWrap keeps the counter on a single line while the title wraps.
                c.textWrappingMode = TextWrappingModes.NoWrap;
            }
            return (title, c);
        }

        // ---------- 필드: 제목 → 행 → 도움말 ----------
        public class FieldBox
        {
            public RectTransform root;
            public TextMeshProUGUI label, counter, helper;
            public TextMeshProUGUI Helper(string text)
            {
                // Each call creates a new label and replaces the helper reference; earlier helper
                // labels stay in place.
                helper = Small(root, text);
                helper.margin = new Vector4(0, HelperGap, 0, 0);
                return helper;
            }
        }

        /// <summary>
        /// Returns a FieldBox whose root holds the label row and a 4 px gap; callers add their own
        /// rows to root.
        /// </summary>
        public static FieldBox Field(Transform parent, string label, string counter = null)
        {
            var field = new GameObject("Field_" + label, typeof(RectTransform));
            field.transform.SetParent(parent, false);
            CafeCanvasUI.AddVerticalLayout(field, 0, 0, 0, 0, 0);
            var f = new FieldBox { root = (RectTransform)field.transform };

            // 왼쪽 제목 + 오른쪽 숫자를 한 줄에 둔다.
            var row = new GameObject("LabelRow", typeof(RectTransform));
            row.transform.SetParent(field.transform, false);
            var h = CafeCanvasUI.AddHorizontalLayout(row, S8);
            h.childAlignment = TextAnchor.UpperLeft;
            f.label = H3(row.transform, label);
            f.label.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
            if (counter != null)
            {
                f.counter = Small(row.transform, counter);
                f.counter.alignment = TextAlignmentOptions.TopRight;
                f.counter.textWrappingMode = TextWrappingModes.NoWrap;
            }
            // 제목 줄의 최소 높이는 0으로 둔다.
            row.AddComponent<LayoutElement>().minHeight = 0f;
            Gap(field.transform, HelperGap);
            return f;
        }

        // ---------- 아래 버튼 줄 ----------
        /// 폭이 모자라면 다음 줄로 넘기는 행. 버튼 줄 등에 쓴다.
        /// 항목을 왼쪽부터 늘어놓고, 내용 폭을 넘으면 다음 줄로 넘긴다.
        public class FlowRow : LayoutGroup
        {
            public float gapX = S8, gapY = S8;
            readonly List<float> lineHeights = new();
            /// <summary>
            /// When set, this rect's bottom edge is moved to the row's top every vertical layout
            /// pass.
            /// </summary>
            public RectTransform follower;
            // ButtonRow가 받아 두는 위쪽 여백.
            public float followerTop;

            public override void CalculateLayoutInputHorizontal()
            {
                // 자식 목록을 만들려면 base를 먼저 불러야 한다.
                base.CalculateLayoutInputHorizontal();
                // 최소 폭은 가장 넓은 자식, 선호 폭은 한 줄로 늘어놓은 폭이다.
                float minW = 0f, prefW = 0f;
                // Example: two children preferring 80 and 120, gap 8, padding 16 each side give
                // preferred 80+8+120+32 = 240.
                for (int i = 0; i < rectChildren.Count; i++)
                {
                    minW = Mathf.Max(minW, LayoutUtility.GetMinSize(rectChildren[i], 0));
                    prefW += LayoutUtility.GetPreferredSize(rectChildren[i], 0) + (i > 0 ? gapX : 0f);
                }
                // Flexible width -1 leaves that value unset for this group.
                SetLayoutInputForAxis(minW + padding.horizontal, prefW + padding.horizontal, -1, 0);
            }
            public override void CalculateLayoutInputVertical()
            {
                // Height depends on line breaks, so it is measured from the width already
                // assigned; the Max keeps a zero or negative width from breaking the arithmetic.
                float inner = Mathf.Max(1f, rectTransform.rect.width - padding.horizontal);
                float h = Arrange(inner, false);
                SetLayoutInputForAxis(h + padding.vertical, h + padding.vertical, -1, 1);
            }
            /// <summary>
            /// Horizontal placement happens in SetLayoutVertical, because x positions depend on the
            /// same line breaks as y.
            /// </summary>
            public override void SetLayoutHorizontal() { }
            public override void SetLayoutVertical()
            {
                float inner = Mathf.Max(1f, rectTransform.rect.width - padding.horizontal);
                float h = Arrange(inner, true) + padding.vertical;
                // 줄 수에 맞춰 자기 높이를 바꾼다.
                if (Mathf.Abs(rectTransform.rect.height - h) > .5f)
                    rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, h);
                // 따라가는 창의 아래 끝을 이 행의 위 끝에 맞춘다.
                if (follower != null) follower.offsetMin = new Vector2(follower.offsetMin.x, rectTransform.offsetMax.y);
            }
            float Arrange(float inner, bool place)
            {
                float x = 0f, y = 0f, curH = 0f, total = 0f;
                for (int i = 0; i < rectChildren.Count; i++)
                {
                    var c = rectChildren[i];
                    // 내용 폭보다 넓은 항목은 내용 폭으로 줄인다.
                    float w = Mathf.Min(inner, LayoutUtility.GetPreferredSize(c, 0));
                    // Every line is at least ButtonHeight (36) tall.
                    float h = Mathf.Max(LayoutUtility.GetPreferredSize(c, 1), ButtonHeight);
                    // Wraps only when the item is not first on its line, so a single item always
                    // fits. Example: inner 200, widths 120 and 90, gap 8: x reaches 128, 128+90 >
                    // 200, so y becomes 36+8 = 44 and the total is 80.
                    if (x > 0f && x + w > inner + .01f) { x = 0f; y += curH + gapY; curH = 0f; }
                    if (place)
                    {
                        SetChildAlongAxis(c, 0, padding.left + x, w);
                        SetChildAlongAxis(c, 1, padding.top + y, h);
                    }
                    x += w + gapX; curH = Mathf.Max(curH, h); total = y + curH;
                }
                // With no children the result is 0, leaving only padding.
                return total;
            }
        }

        public static FlowRow ButtonRow(GameObject panelGo, RectTransform scrollToShrink = null, float topInset = 0f)
        {
            // 패널 아래에 붙는 버튼 줄. 위에 구분선을 긋는다.
            var bar = new GameObject("ButtonRowFooter", typeof(RectTransform));
            bar.transform.SetParent(panelGo.transform, false);
            var rT = (RectTransform)bar.transform;
            // 패널 아래쪽에 고정한다.
            rT.anchorMin = new Vector2(0, 0); rT.anchorMax = new Vector2(1, 0); rT.pivot = new Vector2(0.5f, 0);
            // Bottom at 1 and top at 36+32+1 gives a 68 px bar: one button line plus 16 padding
            // above and below. FlowRow may grow it later when buttons wrap.
            rT.offsetMin = new Vector2(FooterLine, FooterLine); rT.offsetMax = new Vector2(-FooterLine, ButtonHeight + 2 * S16 + FooterLine);
            // 패널 레이아웃에서는 빠진다.
            bar.AddComponent<LayoutElement>().ignoreLayout = true;
            var line = new GameObject("Line", typeof(RectTransform), typeof(Image));
            line.transform.SetParent(bar.transform, false);
            var lr = (RectTransform)line.transform;
            lr.anchorMin = new Vector2(0, 1); lr.anchorMax = new Vector2(1, 1); lr.pivot = new Vector2(0.5f, 1);
            // A 1 px line along the bar's top edge.
            lr.offsetMin = new Vector2(0, -FooterLine); lr.offsetMax = Vector2.zero;
            var img = line.GetComponent<Image>();
            // Raycast target is off so the line does not catch clicks meant for buttons.
            img.sprite = CafeCanvasUI.WhiteSprite; img.color = GlassKit.Line; img.raycastTarget = false;
            // 구분선은 버튼 배치에 끼지 않는다.
            line.AddComponent<LayoutElement>().ignoreLayout = true;
            var fr = bar.AddComponent<FlowRow>();
            fr.padding = new RectOffset((int)S16, (int)S16, (int)S16, (int)S16);
            fr.gapX = S8; fr.gapY = S8;
            // The follower moves with the bar's top edge as the bar grows.
            fr.follower = scrollToShrink;
            fr.followerTop = topInset;
            return fr;
        }

        // 켜질 때 몇 프레임 동안 레이아웃을 즉시 다시 짠다.
        public sealed class LayoutSettle : MonoBehaviour
        {
            /// <summary>
            /// The coroutine restarts on every enable, not only the first.
            /// </summary>
            void OnEnable() { StartCoroutine(Settle()); }
            System.Collections.IEnumerator Settle()
            {
                // Rebuilds once per frame for three frames, giving nested text and layout sizes
                // time to settle.
                for (int i = 0; i < 3; i++)
                {
                    yield return null;
                    // Stops if the component was destroyed during the wait.
                    if (this == null) yield break;
                    LayoutRebuilder.ForceRebuildLayoutImmediate((RectTransform)transform);
                }
            }
        }
    }
}
