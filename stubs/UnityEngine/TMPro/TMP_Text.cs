// Stand-in for TextMesh Pro's text components: TMP_Text, TextMeshProUGUI, TextMeshPro, the text enums and text info.
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264,
        Left = 513, Center = 514, Right = 516, Justified = 520,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, BottomJustified = 1032,
        BaselineLeft = 2049, Baseline = 2050, BaselineRight = 2052,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100,
        CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196
    }

    [System.Flags]
    public enum FontStyles
    {
        Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32,
        Strikethrough = 64, Superscript = 128, Subscript = 256, Highlight = 512
    }

    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }

    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }

    /// <summary>A font asset; here only its name.</summary>
    public class TMP_FontAsset : UnityEngine.Object
    {
    }

    /// <summary>One laid-out character: the character and its box in the text's local space.</summary>
    public struct TMP_CharacterInfo
    {
        public char character;
        public Vector3 bottomLeft;
        public Vector3 topRight;
    }

    /// <summary>A &lt;link&gt; of the text: its id and the characters it covers.</summary>
    public struct TMP_LinkInfo
    {
        internal string linkId;
        public int linkTextfirstCharacterIndex;
        public int linkTextLength;

        public string GetLinkID() { return linkId; }
    }

    /// <summary>The characters and links of the last layout.</summary>
    public class TMP_TextInfo
    {
        public int characterCount;
        public int linkCount;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[0];
        public TMP_LinkInfo[] linkInfo = new TMP_LinkInfo[0];
    }

    /// <summary>
    /// Base of TextMesh Pro texts: keeps every setting; sizes and character boxes are a plain estimate in which a
    /// character is 0.55 of the font size wide and a line 1.2 of it high.
    /// </summary>
    public abstract class TMP_Text : MaskableGraphic, ILayoutElement
    {
        private const float CharWidth = 0.55f;
        private const float LineHeight = 1.2f;
        private static readonly Regex Tag = new Regex("<(/?)([a-zA-Z#][^<>]*)>");

        private string m_Text = "";
        private TMP_TextInfo m_TextInfo = new TMP_TextInfo();

        public virtual string text
        {
            get { return m_Text; }
            set { m_Text = value; }
        }

        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; } = TextOverflowModes.Overflow;
        public FontStyles fontStyle { get; set; }
        public bool richText { get; set; } = true;
        public Vector4 margin { get; set; }
        public float lineSpacing { get; set; }
        public float characterSpacing { get; set; }
        public TMP_FontAsset font { get; set; }
        /// <summary>The font's material: the default font's one until set.</summary>
        public Material fontSharedMaterial
        {
            get { return m_FontSharedMaterial ?? (m_FontSharedMaterial = new Material(Shader.Find("TextMeshPro/Distance Field"))); }
            set { m_FontSharedMaterial = value; }
        }
        Material m_FontSharedMaterial;

        /// <summary>The alpha of the text's colour.</summary>
        public float alpha
        {
            get { return color.a; }
            set { Color c = color; c.a = value; color = c; }
        }

        /// <summary>The box around the laid-out characters in local space (empty when there are none).</summary>
        public Bounds bounds
        {
            get
            {
                TMP_TextInfo info = textInfo;
                bool any = false;
                Vector3 min = Vector3.zero, max = Vector3.zero;
                for (int i = 0; i < info.characterCount; i++)
                {
                    TMP_CharacterInfo ch = info.characterInfo[i];
                    if (ch.topRight == ch.bottomLeft) continue;
                    min = any ? Vector3.Min(min, ch.bottomLeft) : ch.bottomLeft;
                    max = any ? Vector3.Max(max, ch.topRight) : ch.topRight;
                    any = true;
                }
                return new Bounds((min + max) * 0.5f, max - min);
            }
        }

        /// <summary>The old switch for wrapping: true is Normal, false NoWrap.</summary>
        public bool enableWordWrapping
        {
            get { return textWrappingMode == TextWrappingModes.Normal || textWrappingMode == TextWrappingModes.PreserveWhitespace; }
            set { textWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap; }
        }

        /// <summary>The characters and links of the text as it is now (laid out on each read).</summary>
        public TMP_TextInfo textInfo
        {
            get { ForceMeshUpdate(); return m_TextInfo; }
        }

        public float preferredWidth
        {
            get { return GetPreferredValues(m_Text).x; }
        }

        public float preferredHeight
        {
            get
            {
                Rect r = rectTransform != null ? rectTransform.rect : new Rect(0f, 0f, 0f, 0f);
                return GetPreferredValues(m_Text, r.width, Mathf.Infinity).y;
            }
        }

        public float minWidth { get { return 0f; } }
        public float minHeight { get { return 0f; } }
        public float flexibleWidth { get { return -1f; } }
        public float flexibleHeight { get { return -1f; } }
        public int layoutPriority { get { return 0; } }
        public void CalculateLayoutInputHorizontal() { }
        public void CalculateLayoutInputVertical() { }

        public Vector2 GetPreferredValues()
        {
            return GetPreferredValues(m_Text);
        }

        public Vector2 GetPreferredValues(float width, float height)
        {
            return GetPreferredValues(m_Text, width, height);
        }

        /// <summary>The size of the text on one line per paragraph.</summary>
        public Vector2 GetPreferredValues(string text)
        {
            return GetPreferredValues(text, Mathf.Infinity, Mathf.Infinity);
        }

        /// <summary>The size of the text laid out in the given width (wrapped when wrapping is on).</summary>
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            List<string> lines = Layout(Visible(text), width - margin.x - margin.z);
            float size = EffectiveSize();
            float widest = 0f;
            foreach (string l in lines) widest = Mathf.Max(widest, l.Length * Advance(size));
            float h = lines.Count == 0 ? 0f : lines.Count * Line(size);
            return new Vector2(widest + margin.x + margin.z, h + margin.y + margin.w);
        }

        /// <summary>Lays the text out again and fills textInfo with its characters and links.</summary>
        public void ForceMeshUpdate()
        {
            string plain = Visible(m_Text);
            TMP_TextInfo info = new TMP_TextInfo();
            info.characterCount = plain.Length;
            info.characterInfo = new TMP_CharacterInfo[plain.Length];
            Rect r = rectTransform != null ? rectTransform.rect : new Rect(0f, 0f, 0f, 0f);
            float size = EffectiveSize();
            float adv = Advance(size), lh = Line(size);
            List<string> lines = Layout(plain, r.width - margin.x - margin.z);
            float textHeight = lines.Count * lh;
            int a = (int)alignment;
            float hAlign = (a & 2) != 0 ? 0.5f : (a & 4) != 0 ? 1f : 0f;
            float top;
            if ((a & 1024) != 0) top = r.yMin + margin.w + textHeight;
            else if ((a & (512 | 4096)) != 0) top = r.center.y + textHeight * 0.5f;
            else top = r.yMax - margin.y;
            int index = 0;
            for (int li = 0; li < lines.Count; li++)
            {
                string line = lines[li];
                float left = r.xMin + margin.x + (r.width - margin.x - margin.z - line.Length * adv) * hAlign;
                float yTop = top - li * lh;
                for (int ci = 0; ci < line.Length && index < plain.Length; ci++, index++)
                {
                    info.characterInfo[index] = new TMP_CharacterInfo
                    {
                        character = plain[index],
                        bottomLeft = new Vector3(left + ci * adv, yTop - lh, 0f),
                        topRight = new Vector3(left + (ci + 1) * adv, yTop, 0f)
                    };
                }
                // The break between wrapped lines (a space or a newline) has no box of its own.
                if (index < plain.Length && (plain[index] == ' ' || plain[index] == '\n'))
                {
                    info.characterInfo[index] = new TMP_CharacterInfo { character = plain[index] };
                    index++;
                }
            }
            info.linkInfo = Links(m_Text).ToArray();
            info.linkCount = info.linkInfo.Length;
            m_TextInfo = info;
        }

        /// <summary>The size the text is laid out at: world-space text (TextMeshPro) is drawn at a tenth of the scale of canvas text.</summary>
        private float EffectiveSize()
        {
            float size = enableAutoSizing ? fontSizeMax : fontSize;
            return this is TextMeshPro ? size * 0.1f : size;
        }

        private float Advance(float size)
        {
            return size * CharWidth + characterSpacing * size * 0.01f;
        }

        private float Line(float size)
        {
            return size * LineHeight + lineSpacing * size * 0.01f;
        }

        /// <summary>The characters shown: rich-text tags removed, case styles applied.</summary>
        private string Visible(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            if (richText) s = Tag.Replace(s, m => m.Groups[2].Value.ToLowerInvariant() == "br" ? "\n" : "");
            if ((fontStyle & FontStyles.UpperCase) != 0) s = s.ToUpperInvariant();
            else if ((fontStyle & FontStyles.LowerCase) != 0) s = s.ToLowerInvariant();
            return s;
        }

        /// <summary>Splits into lines at newlines and, when wrapping, at the last space that fits the width.</summary>
        private List<string> Layout(string plain, float width)
        {
            List<string> lines = new List<string>();
            if (plain.Length == 0) return lines;
            float adv = Advance(EffectiveSize());
            bool wrap = textWrappingMode == TextWrappingModes.Normal || textWrappingMode == TextWrappingModes.PreserveWhitespace;
            int perLine = wrap && width > 0f && !float.IsInfinity(width) && adv > 0f ? Mathf.Max(1, Mathf.FloorToInt(width / adv)) : int.MaxValue;
            foreach (string para in plain.Split('\n'))
            {
                string rest = para;
                while (rest.Length > perLine)
                {
                    int cut = rest.LastIndexOf(' ', perLine);
                    if (cut <= 0)
                    {
                        lines.Add(rest.Substring(0, perLine));
                        rest = rest.Substring(perLine);
                    }
                    else
                    {
                        lines.Add(rest.Substring(0, cut));
                        rest = rest.Substring(cut + 1);
                    }
                }
                lines.Add(rest);
            }
            return lines;
        }

        /// <summary>The &lt;link=id&gt; tags of the text, with the visible characters each covers.</summary>
        private List<TMP_LinkInfo> Links(string s)
        {
            List<TMP_LinkInfo> links = new List<TMP_LinkInfo>();
            if (string.IsNullOrEmpty(s) || !richText) return links;
            StringBuilder visible = new StringBuilder();
            int pos = 0;
            TMP_LinkInfo open = new TMP_LinkInfo();
            bool inLink = false;
            foreach (Match m in Tag.Matches(s))
            {
                visible.Append(s, pos, m.Index - pos);
                pos = m.Index + m.Length;
                string body = m.Groups[2].Value;
                bool closing = m.Groups[1].Value == "/";
                if (body.ToLowerInvariant() == "br") visible.Append('\n');
                if (!closing && body.StartsWith("link", System.StringComparison.OrdinalIgnoreCase))
                {
                    string id = body.Length > 4 && body[4] == '=' ? body.Substring(5).Trim('"', '\'') : "";
                    open = new TMP_LinkInfo { linkId = id, linkTextfirstCharacterIndex = visible.Length };
                    inLink = true;
                }
                else if (closing && inLink && body.StartsWith("link", System.StringComparison.OrdinalIgnoreCase))
                {
                    open.linkTextLength = visible.Length - open.linkTextfirstCharacterIndex;
                    links.Add(open);
                    inLink = false;
                }
            }
            return links;
        }
    }

    /// <summary>A TextMesh Pro text on a canvas.</summary>
    public class TextMeshProUGUI : TMP_Text
    {
    }

    /// <summary>A TextMesh Pro text in the 3D world.</summary>
    [RequireComponent(typeof(RectTransform))]
    public class TextMeshPro : TMP_Text
    {
        public int sortingOrder { get; set; }
    }

    public static class TMP_TextUtilities
    {
        /// <summary>The index in textInfo.linkInfo of the link under the screen position, or -1.</summary>
        public static int FindIntersectingLink(TMP_Text text, Vector3 position, Camera camera)
        {
            RectTransform rt = text.rectTransform;
            Vector2 local;
            if (rt == null || !RectTransformUtility.ScreenPointToLocalPointInRectangle(rt, new Vector2(position.x, position.y), camera, out local)) return -1;
            TMP_TextInfo info = text.textInfo;
            for (int i = 0; i < info.linkCount; i++)
            {
                TMP_LinkInfo link = info.linkInfo[i];
                for (int c = link.linkTextfirstCharacterIndex; c < link.linkTextfirstCharacterIndex + link.linkTextLength && c < info.characterCount; c++)
                {
                    TMP_CharacterInfo ch = info.characterInfo[c];
                    if (local.x >= ch.bottomLeft.x && local.x <= ch.topRight.x && local.y >= ch.bottomLeft.y && local.y <= ch.topRight.y) return i;
                }
            }
            return -1;
        }
    }
}
