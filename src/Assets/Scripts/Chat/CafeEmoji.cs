/*
 * Converts ASCII chat shortcodes such as ":)" or "<3" into sprite tags of the form <sprite
 * name="hex">, and converts them back. The static constructor builds two lookups from Map, one
 * from code to hex and one from hex to code. It also keeps a copy of Map sorted longest code
 * first, which every scan uses so that a longer code is tried before a shorter one at the same
 * index. ConvertChatText and StripDisplayTags rewrite a whole string. TryConvertAtCaret,
 * FindTagEndingAt and TryRestoreAfterBackspace work on a text field as it is edited: a code
 * becomes a tag when its last character is typed, and a tag removed in one backspace is turned
 * back into its code.
 */
using System;
using System.Text;
using System.Collections.Generic;

namespace NorsaVia.Chat
{
    public static class CafeEmoji
    {
        /// <summary>
        /// Declared order matters only for asciiByHex; the order codes are tried in comes from
        /// scanOrder.
        /// </summary>
        static readonly (string ascii, string hex)[] Map = new (string ascii, string hex)[]
        {
            (@"\o/", "1f57a"), // 🕺
            ("-_-", "1f611"),  // 😑
            ("_ _", "1f647"),  // 🙇
            ("<3",  "2764"),   // ❤
            (":)",  "1f642"),  // 🙂
            (":D",  "1f603"),  // 😃
            (":o",  "1f62e"),  // 😮
            ("zzZ", "1f4a4"),  // 💤
            ("...", "1f4ad"),  // 💭
            ("hmm", "1f914"),  // 🤔
            ("yay", "1f389"),  // 🎉
            ("idk", "1f937"),  // 🤷
            ("^^",  "1f60a"),  // 😊
            ("ok",  "1f44c"),  // 👌
            ("!",   "2757"),   // ❗
            ("?",   "2753"),   // ❓
            ("*",   "2728"),   // ✨
            ("~",   "1f44b"),  // 👋
        };

        // ASCII -> hex
        static readonly Dictionary<string, string> lookup = new Dictionary<string, string>();
        // hex -> ASCII (first declared wins for shared hexes)
        static readonly Dictionary<string, string> asciiByHex = new Dictionary<string, string>();
        /// <summary>
        /// Map sorted by code length, longest first. Two different codes of equal length cannot
        /// both match at one index, so their relative order after the sort does not change any
        /// result.
        /// </summary>
        static (string ascii, string hex)[] scanOrder;

        static CafeEmoji()
        {
            foreach (var (ascii, hex) in Map)
            {
                lookup[ascii] = hex;
                if (!asciiByHex.ContainsKey(hex)) asciiByHex[hex] = ascii;
            }

            var ordered = new List<(string ascii, string hex)>(Map);
            ordered.Sort((a, b) => b.ascii.Length.CompareTo(a.ascii.Length));
            scanOrder = ordered.ToArray();
        }

        internal const string TagPrefix = "<sprite name=\"";
        internal const string TagSuffix = "\">";

        // Maps shortcode -> dedicated cafe-atlas tag; unknown codes pass through.
        public static string ToDisplayTag(string emote)
        {
            // A null emote is looked up as "", which is not a key, so null comes back unchanged.
            // For example, "<3" gives <sprite name="2764">.
            if (!lookup.TryGetValue(emote ?? "", out var hex)) return emote;
            return TagPrefix + hex + TagSuffix;
        }

        // Scans left->right, longest-first, converting complete shortcodes to tags.
        // Alphanumeric tokens (":o", ":D") obey a word boundary; punctuation is unambiguous.
        public static string ConvertChatText(string message)
        {
            if (string.IsNullOrEmpty(message)) return message;

            var sb = new StringBuilder(message.Length);
            int i = 0;
            while (i < message.Length)
            {
                bool matched = false;
                foreach (var (ascii, hex) in scanOrder)
                {
                    int end = i + ascii.Length;
                    if (end > message.Length) continue;
                    if (string.CompareOrdinal(message, i, ascii, 0, ascii.Length) != 0) continue;
                    // Letter neighbours are checked on both sides. In "look", the "ok" at index 2
                    // follows 'o' and stays as text, while "ok" alone or "ok," converts.
                    // Punctuation codes such as "<3" convert even inside words, and only ASCII
                    // letters count, so "ok1" still converts.
                    if (IsAlphaToken(ascii) && ((i > 0 && IsLetter(message[i - 1])) || (end < message.Length && IsLetter(message[end])))) continue;

                    sb.Append(TagPrefix).Append(hex).Append(TagSuffix);
                    i = end;
                    matched = true;
                    break;
                }
                // No code starts at this index, so the character is copied and the scan moves on
                // by one.
                if (!matched)
                {
                    sb.Append(message[i]);
                    i++;
                }
            }
            return sb.ToString();
        }

        static bool IsAlphaToken(string token)
        {
            foreach (var c in token) if (IsLetter(c)) return true;
            return false;
        }

        static bool IsLetter(char c) => (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z');

        // True only for a complete on-screen tag whose '>' is immediately before caret.
        public static bool FindTagEndingAt(string text, int caret, out int tagStart, out string hex)
        {
            tagStart = -1;
            hex = null;
            if (string.IsNullOrEmpty(text) || caret <= 0 || caret > text.Length) return false;

            // Walks back through each prefix at or before caret, nearest first, and accepts the
            // first one whose first following suffix ends exactly at caret.
            for (int p = text.LastIndexOf(TagPrefix, caret - 1, StringComparison.Ordinal); p >= 0; p = text.LastIndexOf(TagPrefix, p - 1, StringComparison.Ordinal))
            {
                int hexStart = p + TagPrefix.Length;
                int gt = text.IndexOf(TagSuffix, hexStart, StringComparison.Ordinal);
                if (gt >= 0 && gt + TagSuffix.Length == caret)
                {
                    tagStart = p;
                    hex = text.Substring(hexStart, gt - hexStart);
                    return true;
                }
                // Stops after checking a prefix at index 0, so p - 1 is never passed as -1.
                if (p == 0) break;
            }
            return false;
        }

        // Converts the shortcode ending at caret; no-op inside tag markup.
        public static bool TryConvertAtCaret(string text, int caret, out string newText, out int newCaret)
        {
            newText = text;
            newCaret = caret;
            if (string.IsNullOrEmpty(text) || caret <= 0 || caret > text.Length) return false;

            foreach (var (ascii, hex) in scanOrder)
            {
                // Only codes ending exactly at caret are tried, longest first. In "book" with
                // caret 4, the "ok" starting at 2 follows 'o' and is skipped. Unlike
                // ConvertChatText, the character after caret is not checked.
                int start = caret - ascii.Length;
                if (start < 0 || string.CompareOrdinal(text, start, ascii, 0, ascii.Length) != 0) continue;
                if (IsAlphaToken(ascii) && start > 0 && IsLetter(text[start - 1])) continue;
                // Skips while an unclosed TagPrefix sits before start, so text typed inside tag
                // markup is not rewritten.
                if (InsideTagMarkup(text, start)) continue;

                string tag = TagPrefix + hex + TagSuffix;
                newText = text.Substring(0, start) + tag + text.Substring(caret);
                // The caret lands just after the inserted tag, so typing continues after it.
                newCaret = start + tag.Length;
                return true;
            }
            return false;
        }

        // After backspace, restores full ASCII when the tag on-screen came from our conversion.
        public static bool TryRestoreAfterBackspace(string prevText, int prevCaret, string newText, int newCaret, out string restoredText, out int restoredCaret)
        {
            restoredText = newText;
            restoredCaret = newCaret;
            if (string.IsNullOrEmpty(prevText) || string.IsNullOrEmpty(newText)) return false;
            if (prevCaret <= 0 || prevCaret > prevText.Length) return false;
            if (!FindTagEndingAt(prevText, prevCaret, out int tagStart, out string hex)) return false;
            if (!asciiByHex.TryGetValue(hex, out string ascii)) return false;

            // The edit qualifies only if exactly the tag was removed and the caret sits where the
            // tag began. For example, prev "hi <sprite name="2764">" with the caret at its end and
            // new "hi " with caret 3 become "hi <3" with caret 5.
            string expectedWithoutHex = prevText.Remove(tagStart, prevCaret - tagStart);
            if (newText != expectedWithoutHex || newCaret != tagStart) return false;

            restoredText = newText.Insert(tagStart, ascii);
            restoredCaret = tagStart + ascii.Length;
            return true;
        }

        // Converts known display tags back to their ASCII shortcodes.
        public static string StripDisplayTags(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;

            var sb = new StringBuilder(text.Length);
            int i = 0;
            while (i < text.Length)
            {
                // A prefix with no later suffix, or with a hex missing from asciiByHex, is copied
                // character by character like plain text.
                if (string.CompareOrdinal(text, i, TagPrefix, 0, TagPrefix.Length) == 0)
                {
                    int hexStart = i + TagPrefix.Length;
                    int gt = text.IndexOf(TagSuffix, hexStart, StringComparison.Ordinal);
                    if (gt >= 0)
                    {
                        string hex = text.Substring(hexStart, gt - hexStart);
                        if (asciiByHex.TryGetValue(hex, out string ascii))
                        {
                            sb.Append(ascii);
                            i = gt + TagSuffix.Length;
                            continue;
                        }
                    }
                }
                sb.Append(text[i]);
                i++;
            }
            return sb.ToString();
        }

        // True if position lies after the last "<sprite name=" that has no closing tag suffix.
        static bool InsideTagMarkup(string text, int position)
        {
            int lastOpen = text.LastIndexOf(TagPrefix, StringComparison.Ordinal);
            if (lastOpen < 0 || lastOpen >= position) return false;
            // Only the last prefix in the whole text is considered. It counts as open when the
            // last suffix in the text comes before it.
            return text.LastIndexOf(TagSuffix, StringComparison.Ordinal) < lastOpen;
        }
    }
}
