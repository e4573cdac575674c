/*
 * Gathers the desktop player's helpers for colours, site addresses, local file URLs, saved
 * downloads and restarting. The site origin comes from the Supabase client's SiteUrl, or is
 * derived from its LiveUrl, with DefaultSite as the last fallback. Absolute uses that origin when
 * the app was started with no URL or through an app link. Downloads go to a unique name in the
 * user's Downloads folder, or in persistentDataPath when that folder is missing.
 */
using System;
using System.IO;
using NorsaVia.Network;
using UnityEngine;
using UnityEngine.Rendering;

namespace NorsaVia.Platform
{
    public static class DesktopPlatform
    {
        public const bool IsDesktopPlayer = true;
        public const string DefaultSite = "https://app.example";

        /// <summary>
        /// Colour bytes are taken as sRGB and converted when the project renders in linear space;
        /// channel 128 becomes about 0.216 there and stays about 0.502 otherwise.
        /// </summary>
        public static Color Ui(byte r, byte g, byte b, byte a = 255)
        {
            var c = new Color32(r, g, b, a);
            return QualitySettings.activeColorSpace == ColorSpace.Linear ? ((Color)c).linear : c;
        }

        public static string SiteOrigin()
        {
            var c = SupabaseClient.Instance;
            return !string.IsNullOrEmpty(c?.SiteUrl) ? c.SiteUrl : SiteOriginFor(c?.LiveUrl);
        }

        public static string Absolute
        {
            get
            {
                string a = Application.absoluteURL;
                return string.IsNullOrEmpty(a) || AppLinks.IsAppLink(a) ? SiteOrigin() + "/" : a;
            }
        }

        public static string SiteOriginFor(string liveUrl)
        {
            if (!string.IsNullOrEmpty(liveUrl) && Uri.TryCreate(liveUrl, UriKind.Absolute, out var u))
            {
                if (u.Scheme == "wss" || u.Scheme == "ws" || u.Scheme == "https" || u.Scheme == "http")
                    return (u.Scheme == "ws" || u.Scheme == "http" ? "http" : "https") + "://" + u.Authority;
            }
            return DefaultSite;
        }

        public static string StreamingUrl(string pathOrUrl)
        {
            // Anything already holding "://" is returned as is, as are null and empty.
            if (string.IsNullOrEmpty(pathOrUrl) || pathOrUrl.Contains("://")) return pathOrUrl;
            string p = pathOrUrl.Replace('\\', '/');
            return p.StartsWith("/") ? "file://" + p : "file:///" + p;
        }

        public static string DownloadsFolder()
        {
            try
            {
                string d = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                if (!string.IsNullOrEmpty(d))
                {
                    string downloads = Path.Combine(d, "Downloads");
                    if (Directory.Exists(downloads)) return downloads;
                }
            }
            catch (Exception) { }
            // Any failure while looking up the home folder also lands here.
            return Application.persistentDataPath;
        }

        /// <summary>
        /// If "map.png" exists, this tries "map (2).png" up to "map (999).png", then uses a UTC
        /// tick count in the name.
        /// </summary>
        public static string UniquePath(string folder, string fileName)
        {
            string path = Path.Combine(folder, fileName);
            if (!File.Exists(path)) return path;
            string stem = Path.GetFileNameWithoutExtension(fileName);
            string ext = Path.GetExtension(fileName);
            for (int i = 2; i < 1000; i++)
            {
                path = Path.Combine(folder, stem + " (" + i + ")" + ext);
                if (!File.Exists(path)) return path;
            }
            return Path.Combine(folder, stem + "-" + DateTime.UtcNow.Ticks + ext);
        }

        /// <summary>
        /// Returns the written path, or null after logging if the write or the folder lookup fails.
        /// </summary>
        public static string SaveDownload(string fileName, byte[] bytes)
        {
            try
            {
                string path = UniquePath(DownloadsFolder(), fileName);
                File.WriteAllBytes(path, bytes);
                return path;
            }
            catch (Exception e) { Debug.LogWarning("[Download] " + e.Message); return null; }
        }

        // Finder, with the file selected.
        public static void Reveal(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path)) return;
                var psi = new System.Diagnostics.ProcessStartInfo("/usr/bin/open") { UseShellExecute = false };
                psi.ArgumentList.Add("-R");
                psi.ArgumentList.Add(path);
                System.Diagnostics.Process.Start(psi);
            }
            catch (Exception e) { Debug.LogWarning("[Download] could not reveal the file: " + e.Message); }
        }

        // Start a fresh copy of the app bundle and leave. dataPath is the bundle's
        // Contents folder, so its parent is the .app itself.
        public static void RestartApp()
        {
            try
            {
                string app = Path.GetFullPath(Path.Combine(Application.dataPath, ".."));
                var psi = new System.Diagnostics.ProcessStartInfo("/usr/bin/open") { UseShellExecute = false };
                // The -n flag asks open to start a new instance even though this one is still
                // running.
                psi.ArgumentList.Add("-n");
                psi.ArgumentList.Add(app);
                System.Diagnostics.Process.Start(psi);
            }
            catch (Exception e) { Debug.LogWarning("[Restart] " + e.Message); }
            // Quit runs even when the launch failed, so a failed restart still closes the app.
            Application.Quit();
        }
    }
}
