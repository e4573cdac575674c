using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace NorsaVia.Network
{
    /// <summary>
    /// The chat-linking seam: a [story:&lt;id8&gt;] token in a chat message
    /// renders as a chip for a Room News Feed story. Pure string work.
    ///
    /// The 8-hex prefix is the first 8 chars of the story's `id`, lowercased;
    /// do not change the format or the prefix length.
    ///
    /// Tokens come only from feed items (prefix cast from a real id); the
    /// render pass shields tokens before the caller's conversion runs and
    /// splices the chips in afterwards.
    /// </summary>
    public static class StoryRef
    {
        /// <summary>Rendered when a token's prefix is unknown to this install.</summary>
        public const string UnknownText = "[story]";

        /// <summary>
        /// The lead-in `Compose` supplies when a story share carries no text
        /// of its own.
        /// </summary>
        public const string DefaultLead = "Check this out:";

        static readonly Regex TokenRx = new Regex(
            @"\[story:([0-9a-f]{8})\]", RegexOptions.CultureInvariant);

        /// <summary>The 8-hex prefix for an item — the first 8 chars of its `id`,
        /// lowercased. Null for empty, short or non-hex ids: a token is then
        /// never cast.</summary>
        public static string PrefixOf(NewsFeed.Item it)
        {
            if (it == null || string.IsNullOrEmpty(it.id) || it.id.Length < 8) { return null; }
            var prefix = it.id.Substring(0, 8).ToLowerInvariant();
            return TokenRx.IsMatch("[story:" + prefix + "]") ? prefix : null;
        }

        /// <summary>The token for an item, or "" when the item has no usable id
        /// (a token is then omitted, never invented).</summary>
        public static string TokenFor(NewsFeed.Item it)
        {
            var prefix = PrefixOf(it);
            return prefix == null ? "" : "[story:" + prefix + "]";
        }

        /// <summary>True for any structurally valid story token in the message.</summary>
        public static bool HasToken(string message) =>
            !string.IsNullOrEmpty(message) && message.Contains("[story:") && TokenRx.IsMatch(message);

        /// <summary>The first story prefix in the message. Null when the message
        /// carries no structurally valid token.</summary>
        public static string FirstPrefix(string message)
        {
            if (!HasToken(message)) { return null; }
            return TokenRx.Match(message).Groups[1].Value;
        }

        /// <summary>Remove every token and collapse the spaces each removal left
        /// behind — a token-only message comes back "". A message without a
        /// token (or null) comes back unchanged.</summary>
        public static string Strip(string message)
        {
            if (!HasToken(message)) { return message; }
            return Regex.Replace(TokenRx.Replace(message, " "), @"\s+", " ").Trim();
        }

        /// <summary>
        /// Compose the send text for a story share: prior tokens are stripped
        /// first, so a share carries exactly one story. No usable story → the
        /// words unchanged; words with a story → words + space + token; no
        /// words → `DefaultLead` + space + token.
        /// </summary>
        public static string Compose(string text, NewsFeed.Item story)
        {
            var token = TokenFor(story);
            var body = Strip(text ?? "").Trim();
            if (token.Length == 0) { return body; }
            return (body.Length == 0 ? DefaultLead : body) + " " + token;
        }

        /// <summary>The chip text for a known story: "News · " + the headline,
        /// with the source tag joined by ": ".</summary>
        public static string ChipText(NewsFeed.Item it, int maxChars = 44)
        {
            var headline = NewsFeed.Headline(it, maxChars).Replace("  ", ": ");
            return "News · " + headline;
        }

        /// <summary>
        /// The chip text for a token by prefix: the known story's chip, or
        /// `UnknownText` when this install has never seen the prefix.
        /// </summary>
        public static string ChipTextFor(string prefix, int maxChars = 44)
        {
            var known = NewsFeed.Find(prefix);
            if (known != null) { return ChipText(known, maxChars); }
            return UnknownText;
        }

        public static string Render(string raw, Func<string, string> convert, Func<string, string, string> chip)
        {
            // No token in the payload → exactly the plain conversion.
            if (!HasToken(raw)) { return convert == null ? raw : convert(raw); }
            var prefixes = new List<string>();
            var shielded = TokenRx.Replace(raw, m =>
            {
                prefixes.Add(m.Groups[1].Value);
                return "\uE000" + (prefixes.Count - 1) + "\uE001";
            });
            if (convert != null) { shielded = convert(shielded); }
            return Regex.Replace(shielded, "\uE000(\\d+)\uE001",
                m =>
                {
                    var idx = int.Parse(m.Groups[1].Value);
                    var pfx = idx < prefixes.Count ? prefixes[idx] : "";
                    return chip(pfx, ChipTextFor(pfx));
                });
        }
    }
}
