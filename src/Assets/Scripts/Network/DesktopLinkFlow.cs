using System;
using UnityEngine;

namespace NorsaVia.Network
{
    /// <summary>
    /// The desktop app's sign-in through the website, as a state machine with no clock,
    /// network or UI of its own: the sign-in screen asks the site's /api/desktop/start for a
    /// code, opens the browser on it, and polls /api/desktop/poll until the site confirms
    /// the link (and hands over a session) or the code runs out.
    /// </summary>
    public class DesktopLinkFlow
    {
        /// <summary>Seconds between polls while waiting; a failed poll waits twice as long.</summary>
        public const double PollEverySeconds = 2.0;
        /// <summary>How long a code lives when the site does not say.</summary>
        public const int DefaultLifetimeSeconds = 600;

        /// <summary>/api/desktop/start's answer.</summary>
        [Serializable]
        public class StartReply
        {
            public string code;
            public string secret;
            public int expires_in;
        }

        /// <summary>/api/desktop/poll's answer: status is "pending", "ok" (with the session) or "expired".</summary>
        [Serializable]
        public class PollReply
        {
            public string status;
            public LinkSession session;
        }

        [Serializable]
        public class LinkSession
        {
            public string access_token;
            public string refresh_token;
            public long expires_at;
            public LinkUser user;
        }

        [Serializable]
        public class LinkUser
        {
            public string id;
            public string email;
            public UserMeta user_metadata;
        }

        [Serializable]
        public class UserMeta
        {
            public string display_name;
            public string user_name;
            public string full_name;
        }

        public LinkState State { get; private set; } = LinkState.Idle;
        public string Code { get; private set; }
        public string Secret { get; private set; }
        /// <summary>How the player signs in on the site: null for the site's own form, or "github".</summary>
        public string Via { get; private set; }
        /// <summary>What the last run reports to the player once it is over, or null.</summary>
        public string Message { get; private set; }
        /// <summary>The session the site handed over, once <see cref="State"/> is Success.</summary>
        public LinkSession Session { get; private set; }

        private double expiresAt;
        private double nextPollAt;
        private bool polling;

        /// <summary>Starts asking for a code; false while a request is already out.</summary>
        public bool BeginStart(string via)
        {
            if (State == LinkState.Starting) return false;
            Cancel();
            Via = via;
            State = LinkState.Starting;
            return true;
        }

        public void StartFailed(string message)
        {
            if (State != LinkState.Starting) return;
            State = LinkState.Idle;
            Message = message;
        }

        public void StartSucceeded(string code, string secret, int expiresIn, double now)
        {
            if (State != LinkState.Starting) return;
            if (string.IsNullOrEmpty(code) || string.IsNullOrEmpty(secret))
            {
                StartFailed("The server did not send a code. Please try again.");
                return;
            }
            Code = code;
            Secret = secret;
            expiresAt = now + (expiresIn > 0 ? expiresIn : DefaultLifetimeSeconds);
            nextPollAt = now + PollEverySeconds;
            polling = false;
            State = LinkState.Waiting;
        }

        /// <summary>Lets a waiting code run out.</summary>
        public void Tick(double now)
        {
            if (State == LinkState.Waiting && now >= expiresAt) Expire();
        }

        /// <summary>True when a poll is due now; the caller then sends exactly one.</summary>
        public bool TryBeginPoll(double now)
        {
            if (State != LinkState.Waiting || polling || now < nextPollAt) return false;
            polling = true;
            return true;
        }

        public void PollFailed(double now)
        {
            polling = false;
            nextPollAt = now + PollEverySeconds * 2.0;
        }

        public void PollReplied(PollReply reply, double now)
        {
            polling = false;
            if (State != LinkState.Waiting) return;
            if (reply.status == "ok" && reply.session != null && !string.IsNullOrEmpty(reply.session.access_token)
                && reply.session.user != null && !string.IsNullOrEmpty(reply.session.user.id))
            {
                Session = reply.session;
                State = LinkState.Success;
                return;
            }
            if (reply.status == "expired")
            {
                Expire();
                return;
            }
            nextPollAt = now + PollEverySeconds;
        }

        /// <summary>Whole seconds the shown code still lives; 0 when none is waiting.</summary>
        public int SecondsLeft(double now)
        {
            if (State != LinkState.Waiting) return 0;
            return Math.Max(0, (int)Math.Ceiling(expiresAt - now));
        }

        /// <summary>Drops the running link and anything it reported.</summary>
        public void Cancel()
        {
            State = LinkState.Idle;
            Code = Secret = null;
            Session = null;
            Message = null;
            polling = false;
        }

        private void Expire()
        {
            Cancel();
            Message = "The code ran out. Please start again.";
        }

        /// <summary>The player-facing line for a failed start request.</summary>
        public static string StartErrorText(long responseCode)
        {
            if (responseCode == 0) return "No connection to the server. Check your internet and try again.";
            if (responseCode == 429) return "Too many tries. Please wait a minute and try again.";
            if (responseCode >= 500) return "The server is having trouble. Please try again in a moment.";
            return "Could not start the sign-in. Please try again.";
        }

        public static StartReply ParseStart(string json)
        {
            try { return JsonUtility.FromJson<StartReply>(json); }
            catch (Exception) { return null; }
        }

        public static PollReply ParsePoll(string json)
        {
            try { return JsonUtility.FromJson<PollReply>(json); }
            catch (Exception) { return null; }
        }

        /// <summary>The site page where the player confirms the code.</summary>
        public static string BrowserUrl(string origin, string code, string via)
        {
            string url = origin + "/link?code=" + Uri.EscapeDataString(code ?? "");
            if (!string.IsNullOrEmpty(via)) url += "&via=" + Uri.EscapeDataString(via);
            return url;
        }

        /// <summary>The name to show for the signed-in account: its chosen name, else the
        /// front of its email address.</summary>
        public static string NameFor(LinkSession session)
        {
            LinkUser user = session != null ? session.user : null;
            if (user == null) return "Player";
            UserMeta meta = user.user_metadata;
            if (meta != null)
            {
                if (!string.IsNullOrEmpty(meta.display_name)) return meta.display_name;
                if (!string.IsNullOrEmpty(meta.user_name)) return meta.user_name;
                if (!string.IsNullOrEmpty(meta.full_name)) return meta.full_name;
            }
            if (!string.IsNullOrEmpty(user.email)) return user.email.Split('@')[0];
            return "Player";
        }
    }
}
