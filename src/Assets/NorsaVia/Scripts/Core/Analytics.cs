using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using NorsaVia.UI;

namespace NorsaVia.Network
{
    /// <summary>
    /// Analytics, consent-gated: inert until a player opts in. Consent is never
    /// given in this build, so every event is dropped and nothing is sent; a
    /// refused player gets a fully functional game.
    /// </summary>
    public static class Analytics
    {
        public static int Sent { get; private set; }
        public static int Dropped { get; private set; }
        static string pendingUserId;
        static bool identified;
        static bool lastConsent;

        /// <summary>Off: the player has not opted in.</summary>
        public static bool Consented
        {
            get { return false; }
        }

        /// <summary>
        /// Always false: no analytics endpoint is configured in this build.
        /// </summary>
        public static bool Configured
        {
            get { return false; }
        }

        /// <summary>Opt-in or opt-out decision. Nothing here is enabled now.</summary>
        public static void SetConsent(bool yes)
        {
            Gate();
        }

        /// <summary>
        /// Per-page page_view counts as a JSON object string. Always empty, since
        /// nothing is counted without consent.
        /// </summary>
        public static string PageCountsJson() { return "{}"; }

        static bool Gate()
        {
            bool c = Consented;
            if (c != lastConsent)
            {
                // Consent changed: reset identify state so the next event re-sends identify.
                lastConsent = c;
                identified = false;
            }
            if (!c) { Dropped++; return false; }
            if (!identified && !string.IsNullOrEmpty(pendingUserId))
            {
                // No client-side anonymous login in Unity. Use the existing user id as the
                // tracking id (already pseudonymous). Guests (empty id) stay anonymous.
                identified = true;
            }
            return true;
        }

        /// <summary>Records the user id. It counts as identified only while consent
        /// holds.</summary>
        public static void Identify(string userId)
        {
            pendingUserId = userId ?? "";
            identified = false;
            Gate();
        }

        public static void Track(string name, params object[] pairs)
        {
            if (!Gate()) return;
            var sb = new StringBuilder("{");
            for (int i = 0; pairs != null && i + 1 < pairs.Length; i += 2)
            {
                if (sb.Length > 1) sb.Append(',');
                sb.Append('"').Append(SupabaseClient.EscapeJson(pairs[i] as string ?? "")).Append("\":");
                object v = pairs[i + 1];
                if (v is bool b) sb.Append(b ? "true" : "false");
                else if (v is int iv) sb.Append(iv);
                else if (v is float f) sb.Append(f.ToString("0.###", CultureInfo.InvariantCulture));
                else sb.Append('"').Append(SupabaseClient.EscapeJson(v != null ? v.ToString() : "")).Append('"');
            }
            sb.Append('}');
        }
    }
}
