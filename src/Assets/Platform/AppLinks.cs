/*
 * Maps invite text to a room slug and carries a slug from app start or a running deep link to the
 * game. Install runs after the first scene loads: it parses the launch URL into PendingSlug and
 * subscribes OnDeepLink for links that arrive later. OnDeepLink gives the slug straight to a
 * GameManager if one is found and accepts it; otherwise the slug waits in PendingSlug until
 * TakePending reads and clears it. ParseRoomSlug only yields a slug for the app's own scheme or an
 * allowed web host, and CleanSlug gives every slug one lowercase shape.
 */
using System;
using UnityEngine;

namespace NorsaVia.Platform
{
    public static class AppLinks
    {
        public const string Scheme = "norsavia";
        public static string PendingSlug { get; private set; }

        public static string BuildAppLink(string slug)
        {
            return string.IsNullOrEmpty(slug) ? Scheme + "://play" : Scheme + "://play?r=" + Uri.EscapeDataString(slug);
        }

        public static bool IsAppLink(string url)
        {
            return !string.IsNullOrEmpty(url) && url.TrimStart().StartsWith(Scheme + "://", StringComparison.OrdinalIgnoreCase);
        }

        public static string ParseRoomSlug(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            string t = text.Trim().Trim('<', '>', '"', '\'');
            if (t.Length == 0 || t.Length > 600) return null;
            foreach (char c in t) if (char.IsWhiteSpace(c)) return null;   // no invite URL has a space in it

            // Text with no scheme, such as "app.example/p/room1", is read as https.
            string scheme = "https";
            int sep = t.IndexOf("://", StringComparison.Ordinal);
            if (sep >= 0) { scheme = t.Substring(0, sep).ToLowerInvariant(); t = t.Substring(sep + 3); }
            bool ours = scheme == Scheme;
            if (!ours && scheme != "https" && scheme != "http") return null;    // mailto:, steam:, file:, javascript:

            int hash = t.IndexOf('#');
            if (hash >= 0) t = t.Substring(0, hash);
            string query = "";
            int q = t.IndexOf('?');
            if (q >= 0) { query = t.Substring(q + 1); t = t.Substring(0, q); }

            string host = t, path = "";
            int slash = t.IndexOf('/');
            if (slash >= 0) { host = t.Substring(0, slash); path = t.Substring(slash); }
            int at = host.LastIndexOf('@');
            if (at >= 0) host = host.Substring(at + 1);
            int port = host.IndexOf(':');
            if (port >= 0) host = host.Substring(0, port);
            host = host.ToLowerInvariant();

            if (!ours && !IsOurHost(host)) return null;                         // never ask the user about some other site

            var parts = path.Split('/', System.StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 2 && (parts[0] == "r" || parts[0] == "p")) return CleanSlug(parts[1]);

            // Query keys are checked as "r" first, then "room".
            return CleanSlug(QueryValue(query, "r") ?? QueryValue(query, "room"));
        }

        private static bool IsOurHost(string host)
        {
            if (host == "localhost" || host == "127.0.0.1") return true;
            if (host.StartsWith("www.", StringComparison.Ordinal)) host = host.Substring(4);
            return host == "app.example" || host.EndsWith(".app.example", StringComparison.Ordinal);
        }

        /// <summary>
        /// Takes the first pair whose key matches without regard to case; a pair starting with '='
        /// is skipped, and an undecodable value gives null.
        /// </summary>
        private static string QueryValue(string query, string key)
        {
            if (string.IsNullOrEmpty(query)) return null;
            foreach (var pair in query.Split('&'))
            {
                int eq = pair.IndexOf('=');
                if (eq > 0 && string.Equals(pair.Substring(0, eq), key, StringComparison.OrdinalIgnoreCase))
                {
                    // '+' means a space in query strings, but these slugs never contain either.
                    try { return Uri.UnescapeDataString(pair.Substring(eq + 1).Replace("+", "%20")); }
                    catch (UriFormatException) { return null; }
                }
            }
            return null;
        }

        private static string CleanSlug(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return null;
            // Lowercase first: the room lookup and room_code are case-insensitive, so an
            // UPPERCASED code from an old invite must not come out different in-game.
            string s = raw.Trim().Trim('/').ToLowerInvariant();
            // Slugs of more than 64 characters, or with any character outside a-z, 0-9, '-' and
            // '_', are rejected.
            if (s.Length == 0 || s.Length > 64) return null;
            foreach (char c in s)
                if (!((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-' || c == '_')) return null;

            // An old build minted rooms as Guid.NewGuid().ToString("N"); normalise both shapes.
            if (s.Length == 36 && s[8] == '-' && s[13] == '-' && s[18] == '-' && s[23] == '-') s = s.Replace("-", "");
            return s;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Install()
        {
            string url = Application.absoluteURL;
            if (IsAppLink(url))
            {
                PendingSlug = ParseRoomSlug(url);
                Debug.Log("[AppLink] started from " + url + " -> room " + (PendingSlug ?? "(none)"));
            }
            Application.deepLinkActivated -= OnDeepLink;       // never double-subscribe across domain reloads
            Application.deepLinkActivated += OnDeepLink;
        }

        /// <summary>
        /// If the link is not one of the app's own, or it holds no valid slug, nothing is stored.
        /// </summary>
        private static void OnDeepLink(string url)
        {
            string slug = IsAppLink(url) ? ParseRoomSlug(url) : null;
            Debug.Log("[AppLink] opened while running: " + url + " -> room " + (slug ?? "(none)"));
            if (slug == null) return;
            var game = UnityEngine.Object.FindFirstObjectByType<GameManager>();
            // A false return, or no GameManager in the scene, leaves the slug in PendingSlug for
            // later.
            if (game != null && game.OpenRoomFromLink(slug)) return;
            PendingSlug = slug;
        }

        public static string TakePending()
        {
            string slug = PendingSlug;
            PendingSlug = null;
            return slug;
        }

        public static void SetPending(string slug) => PendingSlug = slug;
    }
}
