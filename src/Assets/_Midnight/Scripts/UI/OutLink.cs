using System;
using UnityEngine;
using NorsaVia.Network;

namespace NorsaVia.UI
{
    /// <summary>
    /// Every link the game opens is tagged with where it came from.
    ///
    /// The tag rides under utm_ because those are the parameters that
    /// GA4's default acquisition report reads as a session source and medium.
    /// </summary>
    public static class OutLink
    {
        /// <summary>The report group that groups midnight traffic on their own line.</summary>
        private const string Source = "norsavia.app";

        /// <summary>A link with the referral parameters added, or untouched when it will not take them.</summary>
        public static string Tag(string url, string place = null)
        {
            if (string.IsNullOrWhiteSpace(url)) return url;
            string u = url.Trim();
            if (!u.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !u.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return url;

            // Video hosts and our own site are left as they are.
            if (!Uri.TryCreate(u, UriKind.Absolute, out var uri)) return url;
            if (IsHostOrSub(uri.Host, "youtube.com") || IsHostOrSub(uri.Host, "youtu.be") ||
                IsHostOrSub(uri.Host, "youtube-nocookie.com") || IsHostOrSub(uri.Host, Source)) return url;

            // A fragment has to stay at the very end, so it is set aside and put back.
            string frag = "";
            int h = u.IndexOf('#');
            if (h >= 0) { frag = u.Substring(h); u = u.Substring(0, h); }

            // A link that already says where it is from keeps its own attribution.
            if (u.IndexOf("utm_", StringComparison.OrdinalIgnoreCase) >= 0)
                if (u.IndexOf("?utm_", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    u.IndexOf("&utm_", StringComparison.OrdinalIgnoreCase) >= 0) return url;

            string add = "utm_source=" + Source + "&utm_medium=referral";
            if (!string.IsNullOrEmpty(place)) add += "&utm_campaign=" + Uri.EscapeDataString(place);

            string sep = u.IndexOf('?') < 0 ? "?" : (u.EndsWith("?") || u.EndsWith("&") ? "" : "&");
            return u + sep + add + frag;
        }

        public static void Open(string url, string place = null) =>
            Application.OpenURL(Tag(url, place));

        private static bool IsHostOrSub(string host, string domain) =>
            host.Equals(domain, StringComparison.OrdinalIgnoreCase) ||
            host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase);
    }
}
