using System;

namespace NorsaVia.Furniture
{
    /// <summary>
    /// Decides whether a game link may be set on an arcade machine: an itch.io HTML5 build,
    /// or the project's own website
    /// </summary>
    public static class ArcadeLink
    {
        /// <summary>The host itch.io serves HTML5 game builds from</summary>
        public const string ItchClassicHost = "html-classic.itch.zone";
        /// <summary>The itch.io page path that embeds an uploaded HTML5 build</summary>
        public const string ItchEmbedPrefix = "/embed-upload/";

        public static string MsgHttps = "Game links must start with https://";
        public static string MsgNotUrl = "That doesn't look like a valid link";
        // Names both things this link is allowed to be
        public static string MsgNotAllowed = "Only itch.io embeds or the project's own website are allowed";

        /// <summary>
        /// One rule for every link set on a machine
        /// </summary>
        /// <returns>null if <paramref name="url"/> may be set, otherwise why not</returns>
        public static string Validate(string url, string projectWebsite)
        {
            if (string.IsNullOrWhiteSpace(url)) return MsgHttps;
            url = url.Trim();
            if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return MsgHttps;

            // Uri normalises the host ("HTTPS://ITCH.IO/X" -> "itch.io")
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return MsgNotUrl;

            string host = uri.Host.ToLowerInvariant();

            if (host == ItchClassicHost) return null;

            // "itch.io" itself or a creator's subdomain...
            bool isItchHost = host == "itch.io" || host.EndsWith(".itch.io", StringComparison.Ordinal);
            // ...but only on the embed path
            if (isItchHost && uri.AbsolutePath.StartsWith(ItchEmbedPrefix, StringComparison.OrdinalIgnoreCase))
                return null;

            // The project's own website, checked host-to-host rather than as a string prefix,
            // with or without "www."
            string owner = HostOf(projectWebsite);
            if (owner != null && (host == owner || host == "www." + owner || owner == "www." + host))
                return null;

            return MsgNotAllowed;
        }

        /// <summary>The host part of a project-website value as it was typed, which may
        /// or may not carry a scheme. <c>null</c> when there is nothing usable</summary>
        public static string HostOf(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return null;
            url = url.Trim();
            if (!url.Contains("://")) url = "https://" + url;
            return Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.Host.ToLowerInvariant() : null;
        }
    }
}
