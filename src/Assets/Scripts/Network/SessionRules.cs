using System;

namespace NorsaVia.Network
{
    public static class SessionRules
    {
        /// <summary>
        /// PlayerPrefs key for which Supabase server a saved login belongs to.
        /// </summary>
        public const string ServerKey = "midnight_auth_server";

        /// <summary>What to tell the user when their saved login is not usable.</summary>
        public const string SignInAgainMessage = "Please sign in again.";

        public enum StampMatch
        {
            Match,
            Mismatch,
            Unknown
        }

        /// <summary>Lower-case, no trailing slash. Empty if blank.</summary>
        public static string NormalizeServer(string url)
        {
            return url == null ? "" : url.Trim().TrimEnd('/').ToLowerInvariant();
        }

        /// <summary>
        /// Whether a saved login belongs to the server this build is configured for.
        /// Unknown (never saved, or saved empty) is not the same as a mismatch.
        /// </summary>
        public static StampMatch CheckStamp(string savedServer, string currentServer)
        {
            string saved = NormalizeServer(savedServer);
            string current = NormalizeServer(currentServer);
            if (saved.Length == 0 || current.Length == 0)
                return StampMatch.Unknown;
            return saved == current ? StampMatch.Match : StampMatch.Mismatch;
        }

        /// <summary>
        /// PostgREST could not read our own token: the server key rotated, the clock
        /// went wrong, or the secret was changed and JWT verification was left on.
        /// </summary>
        public static bool IsTokenUnusableError(string err)
        {
            if (string.IsNullOrEmpty(err)) return false;
            return Has(err, "PGRST301") || Has(err, "No suitable key") || Has(err, "wrong key type") ||
                   Has(err, "JWSError") || Has(err, "JWT cryptographic") || Has(err, "invalid JWT") ||
                   Has(err, "bad_jwt");
        }

        /// <summary>That GoTrue itself refused the refresh token (revoked, old bucket row, expired).</summary>
        public static bool IsRefreshRejected(long status, string body)
        {
            if (status != 400 && status != 401 && status != 403 && status != 422) return false;
            if (string.IsNullOrEmpty(body)) return false;
            return Has(body, "invalid_grant") || Has(body, "refresh_token_not_found") ||
                   Has(body, "refresh_token_already_used") || Has(body, "session_not_found") ||
                   Has(body, "Invalid Refresh Token") || Has(body, "Refresh Token Not Found") ||
                   Has(body, "Refresh Token Already Used") || Has(body, "Refresh token is not valid");
        }

        /// <summary>
        /// Is there anything to ask the server about at this address with this user id.
        /// A successful profile load with none of that means "not signed in here" —
        /// not that loading failed and we should log out.
        /// </summary>
        public static bool AddressHasLogin(string token, string uid)
        {
            return !string.IsNullOrEmpty(token) && !string.IsNullOrEmpty(uid);
        }

        /// <summary>
        /// Whether a failure that was aimed at <paramref name="usedToken"/> still describes
        /// the login the player holds now. Only then is logging out reasonable.
        /// </summary>
        public static bool FailureConcernsCurrentSession(string usedToken, string currentToken)
        {
            return !string.IsNullOrEmpty(usedToken) && !string.IsNullOrEmpty(currentToken) &&
                   usedToken == currentToken;
        }

        /// <summary>The token out of an "Authorization: Bearer x" value (empty if not that shape).</summary>
        public static string TokenFromAuthHeader(string header)
        {
            if (string.IsNullOrEmpty(header)) return "";
            if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return "";
            return header.Substring("Bearer ".Length).Trim();
        }

        /// <summary>What a player should read when a user list fails to load.</summary>
        public static string PlainLoadError(string err)
        {
            if (IsTokenUnusableError(err)) return SignInAgainMessage;
            if (!string.IsNullOrEmpty(err))
            {
                if (Has(err, "PGRST002") || Has(err, "503") || Has(err, "Cannot connect") ||
                    Has(err, "Failed to connect") || Has(err, "Request timeout") ||
                    Has(err, "timed out") || Has(err, "resolve"))
                    return "Could not reach the server. Please try again.";
            }
            return "Could not load the list. Please try again.";
        }

        static bool Has(string s, string part)
        {
            return s.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
