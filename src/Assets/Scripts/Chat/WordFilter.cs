using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using NorsaVia.Network;

namespace NorsaVia.Chat
{
    /// <summary>
    /// Client preview of the server's word blocklist (server.get_blocked_words):
    /// read once per session, normalized character by character, and used to
    /// disable Send with an inline error BEFORE anything reaches the network. The
    /// client check is a convenience; the server remains the authoritative second
    /// enforcement point and drops matching messages without broadcasting.
    ///
    /// Normalization: spacing and punctuation are separators, leetspeak
    /// digits/symbols map to letters, and s/es/ed/er/ers/ing forms still match.
    /// Classic Scunthorpe words pass because matching is on whole words only.
    /// </summary>
    public static class WordFilter
    {
        public const string RefusedText = "That message was not sent. Please keep it friendly.";

        static Regex pattern;                 // null until Loaded is true
        static bool loading;
        static float retryAt;                 // no refetch storms while offline

        public static bool Loaded => pattern != null;
        public static string LastResult = "none";

        public static void EnsureLoaded()
        {
            // Nothing is fetched once loaded, while a request is in flight, or within 60 s of a
            // failure.
            if (pattern != null || loading || Time.unscaledTime < retryAt) return;
            var client = SupabaseClient.Instance;
            if (client == null) return;
            loading = true;
            client.CallBeanRpc("get_blocked_words", "{}", json =>
            {
                loading = false;
                SetWords(json);
                // An empty list also leaves pattern null, so it waits 60 s like a failure.
                if (pattern == null) retryAt = Time.unscaledTime + 60f;
            }, _ => { loading = false; retryAt = Time.unscaledTime + 60f; });
        }

        /// <summary>Body is a plain JSON array of strings: ["crap","slur"].</summary>
        public static void SetWords(string jsonArray)
        {
            var words = new List<string>();
            if (!string.IsNullOrEmpty(jsonArray))
                foreach (Match m in Regex.Matches(jsonArray, "\"([a-z]+)\""))
                    words.Add(m.Groups[1].Value);

            // The server's re:"\\bword(?:s|es|ed|er|ers|ing)?\\b" equivalent. Only
            // lowercase letters are taken, so words carry no regex metacharacters.
            pattern = words.Count == 0 ? null :
                new Regex(@"\b(?:" + string.Join("|", words) + @")(?:s|es|ed|er|ers|ing)?\b",
                    RegexOptions.CultureInvariant);
        }

        /// <summary>Canonical comparison string. Lowercase, ß→ss, leetspeak letters,
        /// every other non-letter a separator, space-padded.</summary>
        public static string Normalize(string text)
        {
            // Runs of non-letters collapse to one space. For example, "B@d  w0rd!" becomes " bad
            // word ".
            var sb = new StringBuilder(" ");
            bool sep = true;
            // ß is expanded before the loop because it is a letter outside a–z. Other non-ASCII
            // letters become separators.
            string s = StoryRef.Strip(text ?? "").ToLowerInvariant().Replace("ß", "ss");
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                switch (c)
                {
                    case '0': c = 'o'; break; case '1': c = 'i'; break; case '3': c = 'e'; break;
                    case '4': c = 'a'; break; case '5': c = 's'; break; case '7': c = 't'; break;
                    // 2 and 6 stay unmapped, so they act as separators.
                    case '@': c = 'a'; break; case '$': c = 's'; break; case '2': case '6': break;
                }
                if (c >= 'a' && c <= 'z') { sb.Append(c); sep = false; }
                else if (!sep) { sb.Append(' '); sep = true; }
            }
            if (!sep) sb.Append(' ');
            return sb.ToString();
        }

        public static bool IsBlocked(string text)
        {
            EnsureLoaded();
            // Until the list loads, nothing is blocked here, and sending is left to the server's
            // check.
            return pattern != null && !string.IsNullOrEmpty(text) && pattern.IsMatch(Normalize(text));
        }

        /// <summary>Server refused the message — surface the same copy as the
        /// client check, so a refusal is always visible and never leaves silently.</summary>
        public static void ServerRefused(string how)
        {
            LastResult = how;
            ChatInputUI.ShowRefusedHint();
        }
    }
}
