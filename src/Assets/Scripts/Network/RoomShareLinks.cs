using System;
using NorsaVia.Platform;

namespace NorsaVia.Network
{
    /// <summary>
    /// The public links to a room and its project on the site: the room link that opens
    /// the game in the room, the visit badge and preview picture the site draws for it,
    /// and the project's own page.
    /// </summary>
    public static class RoomShareLinks
    {
        /// <summary>Opens the game straight in the room.</summary>
        public static string RoomUrl(string slug)
        {
            return DesktopPlatform.SiteOrigin() + "/?r=" + Uri.EscapeDataString(slug ?? "");
        }

        /// <summary>The "Visit my cafe" badge picture, for READMEs and web pages.</summary>
        public static string BadgeUrl(string slug)
        {
            return DesktopPlatform.SiteOrigin() + "/api/badge/" + Uri.EscapeDataString(slug ?? "") + ".svg";
        }

        /// <summary>The room's preview picture, as link previews show it.</summary>
        public static string PreviewUrl(string slug)
        {
            return DesktopPlatform.SiteOrigin() + "/api/preview/" + Uri.EscapeDataString(slug ?? "") + ".png";
        }

        /// <summary>The project page of the room's project.</summary>
        public static string ProjectPageUrl(string slug)
        {
            return DesktopPlatform.SiteOrigin() + "/p/" + Uri.EscapeDataString(slug ?? "");
        }
    }
}
