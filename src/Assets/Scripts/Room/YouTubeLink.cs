using System;
using System.Text.RegularExpressions;
using NorsaVia.Platform;
using UnityEngine;

namespace NorsaVia.UI
{
    /// Host allowlist + video-id / start-second parsing for the YouTube player.

    public static class YouTubeLink
    {
        public const int MaxStart = 86399; // 23:59:59

        /// 11-char base64url video id (the only id shape YouTube issues).
        static readonly Regex IdPattern = new Regex(@"^[A-Za-z0-9_-]{11}$", RegexOptions.Compiled);
        /// t=75, t=75s, t=1m15s, t=1h2m, t=0m0s … (empty value allowed: "t=" → 0).
        static readonly Regex TimePattern = new Regex(@"^(?:(\d+)h)?(?:(\d+)m)?(?:(\d+)s?)?$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public static bool IsValidId(string id) =>
            !string.IsNullOrEmpty(id) && IdPattern.IsMatch(id);

        /// Recognised youtube.com and youtu.be URL shapes ONLY (allowlist —
        /// no generic https, never a google.com redirect). Returns the video
        /// id and the start second extracted from t= / start= or a fragment #t=…:
        ///   https://www.youtube.com/watch?v=ID[&t=75s]
        ///   https://youtube.com/shorts/ID[?t=…]
        ///   https://youtube.com/embed/ID[?start=75]
        ///   https://youtube.com/live/ID[?t=…]
        ///   https://youtu.be/ID[?t=1m30s]
        public static bool TryParse(string input, out string id, out int start)
        {
            id = null;
            start = 0;
            if (string.IsNullOrWhiteSpace(input)) return false;
            string raw = input.Trim();
            if (raw.Length > 300 || raw.IndexOfAny(new[] { ' ', '\t', '\r', '\n' }) >= 0) return false;
            if (!raw.Contains("://")) raw = "https://" + raw; // bare host pastes

            if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri)) return false;
            if (uri.Scheme != "https" && uri.Scheme != "http") return false;
            if (!string.IsNullOrEmpty(uri.UserInfo)) return false; // never take user:pass@host

            string host = uri.Host.ToLowerInvariant();
            if (host.StartsWith("www.")) host = host.Substring(4);
            else if (host.StartsWith("m.")) host = host.Substring(2); // mobile ("m.youtube.com/watch?v=" is real)

            var segs = uri.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            string candidate = null;
            if (host == "youtu.be")
            {
                if (segs.Length >= 1) candidate = segs[0];
            }
            else if (host == "youtube.com")
            {
                if (segs.Length == 1 && segs[0] == "watch") candidate = QueryValue(uri.Query, "v");
                else if (segs.Length >= 2 && (segs[0] == "shorts" || segs[0] == "embed" || segs[0] == "live")) candidate = segs[1];
            }
            if (!IsValidId(candidate)) return false;

            id = candidate;
            string t = QueryValue(uri.Query, "t") ?? QueryValue(uri.Query, "start") ?? FragmentTime(uri.Fragment); // bare "t" and spec-correct "start"
            start = ParseSeconds(t);
            return true;
        }

        /// "75" | "75s" | "1m15s" | "1h2m" → seconds in [0,MaxStart]; 0 on anything invalid.
        public static int ParseSeconds(string t)
        {
            if (t == null) return 0;
            if (t.Length > 12 || t.Length == 0) return 0;
            var m = TimePattern.Match(t);
            if (!m.Success || m.Value.Length == 0) return 0; // Match never returns null; empty-match guard
            long h = m.Groups[1].Success ? long.Parse(m.Groups[1].Value) : 0;
            long mi = m.Groups[2].Success ? long.Parse(m.Groups[2].Value) : 0;
            long s = m.Groups[3].Success ? long.Parse(m.Groups[3].Value) : 0;
            long total = h * 3600 + mi * 60 + s;
            return (total >= 0 && total <= MaxStart) ? (int)total : 0;
        }

        static string QueryValue(string query, string key)
        {
            if (string.IsNullOrEmpty(query)) return null;
            foreach (var pair in query.TrimStart('?').Split('&'))
            {
                int eq = pair.IndexOf('=');
                if (eq > 0 && string.Equals(pair.Substring(0, eq), key, StringComparison.Ordinal))
                    return Uri.UnescapeDataString(pair.Substring(eq + 1));
            }
            return null;
        }

        static string FragmentTime(string fragment)
        {
            if (string.IsNullOrEmpty(fragment)) return null;
            return QueryValue(fragment.TrimStart('#'), "t"); // #t=1m15s is YouTube-real
        }

        /// Canonical watch URL with the start second.
        public static string WatchUrl(string id, int start) =>
            "https://www.youtube.com/watch?v=" + id + (start > 0 ? "&t=" + start + "s" : "");

        /// Preview image served from the site origin.
        public static string PreviewUrl(string id) =>
            DesktopPlatform.SiteOrigin() + "/yt/" + id + ".jpg";
    }

    /// YouTube host: opens the video in the default browser; there is no embedded player.
    public static class YouTubePlayer
    {
        public static bool IsOpen => false;

        public static void Open(string id, int start, string title)
        {
            if (!YouTubeLink.IsValidId(id)) return;
            Application.OpenURL(YouTubeLink.WatchUrl(id, start));
        }

        public static void Close() {}

        public static string StateJson() =>
            "{\"open\":false,\"mode\":\"closed\",\"note\":\"browser only\"}";

        public static void ForgetAgreementForTest() {}
    }
}
