using System.Collections;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using NorsaVia.Network;
using NorsaVia.Player;
using NorsaVia.Platform;

namespace NorsaVia.UI
{
    /// <summary>
    /// The desktop app's sign-in screen.
    /// Ways in:
    ///   1. Link through the website. The game asks for a game code, shows it,
    ///      opens the browser and waits until the site confirms the link.
    ///   2. With GitHub, the same way.
    ///      Only shown when the server actually has GitHub turned on.
    ///   3. Email and password, for when the other way does not work.
    ///      Only offered while the server does not require a human check.
    ///   4. As a guest.
    /// The screen itself is drawn by its view; this component holds the state,
    /// talks to the server and blocks player input while it is shown.
    /// </summary>
    public class DesktopSignIn : MonoBehaviour
    {
        internal enum ViewPageKind { Choices, Waiting, Password }

        private static DesktopSignIn instance;
        private readonly DesktopLinkFlow flow = new DesktopLinkFlow();

        private string emailText = "";
        private string passwordText = "";
        private bool visible, busy, passwordForm, githubOn, copied;
        private string message = "";
        private string note = "";

        private DesktopSignInView view;

        // Something at the start still has to ask whether we are signed in (the boot
        // router waits on this). It can ask even when this component was never added.
        public static bool Pending { get; set; }
        public static bool Showing { get { return instance != null && instance.visible; } }

        private static double Now { get { return Time.realtimeSinceStartupAsDouble; } }

        /// Called when the saved sign-in could not be used.
        public static void Begin(string why = null)
        {
            if (instance == null)
            {
                var go = new GameObject("DesktopSignIn");
                DontDestroyOnLoad(go);
                instance = go.AddComponent<DesktopSignIn>();
            }
            instance.note = why ?? "";
            instance.visible = true;
            if (instance.view == null) instance.view = new DesktopSignInView(instance);
            instance.view.SetVisible(true);
            Pending = true;
            PlayerController.guiBlocksInput = true;
            instance.StartCoroutine(instance.LoadServerOptions());

            // Environment variables let the game be tested without a person in the seat.
            //	MIDNIGHT_AUTOLOGIN_EMAIL + MIDNIGHT_AUTOLOGIN_PASSWORD   (signs in)
            //	MIDNIGHT_AUTOLOGIN_GUEST=1                               (a guest)
            //	MIDNIGHT_LINK_AUTOSTART=github                           (asks for a code)
            string el = System.Environment.GetEnvironmentVariable("MIDNIGHT_AUTOLOGIN_EMAIL");
            string ep = System.Environment.GetEnvironmentVariable("MIDNIGHT_AUTOLOGIN_PASSWORD");
            string auto = System.Environment.GetEnvironmentVariable("MIDNIGHT_LINK_AUTOSTART");
            if (System.Environment.GetEnvironmentVariable("MIDNIGHT_AUTOLOGIN_GUEST") == "1")
            { instance.StartGuest(); return; }
            if (!string.IsNullOrEmpty(el) && !string.IsNullOrEmpty(ep))
            {
                instance.emailText = el;
                instance.passwordText = ep;
                instance.StartPasswordSignIn();
                return;
            }
            if (!string.IsNullOrEmpty(auto)) instance.StartLink(auto);
        }

        /// Sign out, forget everything saved on this device and restart the app.
        public static void SignOutAndRestart()
        {
            SupabaseClient.Instance?.ClearAuth();
            PlayerPrefs.DeleteAll();
            PlayerPrefs.Save();
            DesktopPlatform.RestartApp();
        }

        // Kept for the places in the game that still call it by this name.
        // It does the same as the one above.
        public static void ForgetAccountAndRestart() { SignOutAndRestart(); }

        // ----- through the website -----

        string WorkerUrl(string what) { return DesktopPlatform.SiteOrigin() + "/api/desktop/" + what; }

        void StartLink(string via)
        {
            if (!flow.BeginStart(via)) return;
            message = "";
            copied = false;
            StartCoroutine(StartRoutine());
        }

        IEnumerator StartRoutine()
        {
            using (var req = JsonPost(WorkerUrl("start"), "{}"))
            {
                yield return req.SendWebRequest();
                if (req.result != UnityWebRequest.Result.Success)
                {
                    flow.StartFailed(DesktopLinkFlow.StartErrorText(req.responseCode));
                    yield break;
                }
                var s = DesktopLinkFlow.ParseStart(req.downloadHandler.text);
                flow.StartSucceeded(s != null ? s.code : null, s != null ? s.secret : null,
                                    s != null ? s.expires_in : 0, Now);
            }
            if (flow.State == LinkState.Waiting) OpenBrowser();
        }

        void OpenBrowser()
        {
            Application.OpenURL(DesktopLinkFlow.BrowserUrl(DesktopPlatform.SiteOrigin(), flow.Code, flow.Via));
        }

        IEnumerator PollRoutine(string code, string secret)
        {
            string body = "{\"code\":\"" + code + "\",\"secret\":\"" + secret + "\"}";
            using (var req = JsonPost(WorkerUrl("poll"), body))
            {
                yield return req.SendWebRequest();
                // The screen may have been closed, or a new code started, while
                // this was out. The reply is no longer wanted.
                if (flow.State != LinkState.Waiting || flow.Code != code) yield break;
                if (req.result != UnityWebRequest.Result.Success) { flow.PollFailed(Now); yield break; }
                var r = DesktopLinkFlow.ParsePoll(req.downloadHandler.text);
                if (r == null) { flow.PollFailed(Now); yield break; }
                flow.PollReplied(r, Now);
            }
            if (flow.State == LinkState.Success) CompleteLinkSignIn();
        }

        static UnityWebRequest JsonPost(string url, string json)
        {
            var req = new UnityWebRequest(url, "POST");
            req.uploadHandler = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(json));
            req.downloadHandler = new DownloadHandlerBuffer();
            req.SetRequestHeader("Content-Type", "application/json");
            req.timeout = 15;
            return req;
        }

        void CompleteLinkSignIn()
        {
            var s = flow.Session;
            var supa = SupabaseClient.Instance;
            if (supa == null) return;
            supa.SetAuthSession(s.access_token, s.user.id, s.refresh_token, s.expires_at);
            supa.SetUserName(DesktopLinkFlow.NameFor(s));
            Finish(registered: true);
        }

        // ----- what the server allows -----

        IEnumerator LoadServerOptions()
        {
            // If this screen comes up at the very beginning, the connection
            // details may still be loading. Wait a little for them before
            // asking the server what it allows.
            var supa = SupabaseClient.Instance;
            float waited = 0f;
            while (supa != null && !supa.IsConfigReady && waited < 8f)
            {
                waited += Time.unscaledDeltaTime;
                yield return null;
            }
            if (supa == null) yield break;
            if (!supa.IsConfigured) yield break;
            using (var req = UnityWebRequest.Get(supa.SupabaseUrl + "/auth/v1/settings"))
            {
                req.SetRequestHeader("apikey", supa.SupabaseAnonKey);
                req.timeout = 10;
                yield return req.SendWebRequest();
                if (req.result == UnityWebRequest.Result.Success)
                    githubOn = ServerHasGithub(req.downloadHandler.text);
            }
        }

        /// GitHub counts as on only when the server says so, and not if the
        /// answer comes out as nothing.
        public static bool ServerHasGithub(string settingsJson)
        {
            if (string.IsNullOrEmpty(settingsJson)) return false;
            int ext = settingsJson.IndexOf("\"external\"", System.StringComparison.Ordinal);
            if (ext < 0) return false;
            // Only the external part counts, so it cannot pick up somewhere else
            // in the same answer.
            int gh = settingsJson.IndexOf("\"github\"", ext, System.StringComparison.Ordinal);
            if (gh < 0) return false;
            int colon = settingsJson.IndexOf(':', gh);
            if (colon < 0) return false;
            return settingsJson.Substring(colon + 1).TrimStart().StartsWith("true", System.StringComparison.Ordinal);
        }

        // ----- drawing -----

        void Update()
        {
            if (!visible) return;
            PlayerController.guiBlocksInput = true;
            view?.Sync();
            double now = Now;
            flow.Tick(now);
            if (flow.TryBeginPoll(now)) StartCoroutine(PollRoutine(flow.Code, flow.Secret));
            // Anything the link reports back, once it is no longer running.
            if (flow.State == LinkState.Idle && !string.IsNullOrEmpty(flow.Message) && string.IsNullOrEmpty(message))
                message = flow.Message;
        }

        // ----- signing in with an email address -----

        void StartPasswordSignIn()
        {
            if (busy) return;
            string em = (email ?? "").Trim();
            if (em.Length < 3 || em.IndexOf('@') < 0) { message = "Please enter the email address of your account."; return; }
            if (string.IsNullOrEmpty(password)) { message = "Please enter your password."; return; }
            var supa = SupabaseClient.Instance;
            if (supa == null || !supa.IsConfigured) { message = "The game is not connected to a server."; return; }
            busy = true; message = "";
            supa.SignInWithEmail(em, password,
                result =>
                {
                    busy = false;
                    string name = SupabaseClient.ExtractJsonValue(result, "display_name");
                    if (!string.IsNullOrEmpty(name)) supa.SetUserName(name);
                    else supa.SetUserName(em.Split('@')[0]);
                    password = "";
                    Finish(registered: true);
                },
                err => { busy = false; message = FriendlyError(err, false); });
        }

        void StartGuest()
        {
            if (busy) return;
            var supa = SupabaseClient.Instance;
            if (supa == null || !supa.IsConfigured) { message = "The game is not connected to a server."; return; }
            busy = true; message = "";
            supa.SignInAnonymously(
                () => { busy = false; Finish(registered: false); },
                err => { busy = false; message = FriendlyError(err, true); });
        }

        void Finish(bool registered)
        {
            visible = false;
            view?.SetVisible(false);
            Pending = false;
            PlayerController.guiBlocksInput = false;
            AuthManager.Instance?.OnDesktopSignedIn(registered);
        }

        // Turns the server's raw error into a short message for the player.
        public static string FriendlyError(string raw, bool guest)
        {
            string r = raw ?? "";
            string l = r.ToLowerInvariant();
            if (l.Contains("captcha"))
                return "The server wants a human check that this app cannot show yet. Please sign in once on the website, or try again after Steam sign-in arrives.";
            if (l.Contains("email_not_confirmed") || l.Contains("not confirmed"))
                return "Please confirm your email first. We sent you a link.";
            if (l.Contains("invalid login") || l.Contains("invalid_credentials") || l.Contains("invalid"))
                return guest ? "That did not work. Please try again." : "Email or password is wrong.";
            if (l.Contains("rate") || l.Contains("429"))
                return "Too many tries. Please wait a minute and try again.";
            if (l.Contains("cannot connect") || l.Contains("connect to destination") || l.Contains("resolve") ||
                l.Contains("timed out") || l.Contains("curl error"))
                return "No connection to the server. Check your internet and try again.";
            string msg = SupabaseClient.ExtractJsonValue(r, "msg")
                ?? SupabaseClient.ExtractJsonValue(r, "error_description")
                ?? SupabaseClient.ExtractJsonValue(r, "message");
            return "That did not work." + (string.IsNullOrEmpty(msg) ? "" : " " + msg);
        }

        internal ViewPageKind ViewPage()
        {
            if (flow.State == LinkState.Waiting) return ViewPageKind.Waiting;
            if (passwordForm) return ViewPageKind.Password;
            return ViewPageKind.Choices;
        }
        internal string ViewNote() { return note; }
        internal string ViewMessage() { return message; }
        internal string ViewCode() { return flow.Code; }
        internal bool ViewStarting() { return flow.State == LinkState.Starting; }
        internal bool ViewGithubOn() { return githubOn; }
        internal bool ViewCopied() { return copied; }
        internal bool ViewBusy() { return busy; }
        internal bool ViewFallback() { return SupabaseClient.Instance != null && !SupabaseClient.Instance.HumanCheckRequired; }
        internal int ViewSecondsLeft() { return flow.SecondsLeft(Now); }
        internal string email { get { return emailText; } set { emailText = value; } }
        internal string password { get { return passwordText; } set { passwordText = value; } }

        internal string ViewSignature()
        {
            return ViewPage() + "|" + ViewStarting() + "|" + githubOn + "|" + copied + "|" + busy + "|" + ViewFallback() + "|" + note + "|" + message + "|" + flow.Code;
        }

        internal void ViewStartLink(string via) { StartLink(via); }
        internal void ViewOpenBrowser() { OpenBrowser(); }
        internal void ViewCopyLink() { GUIUtility.systemCopyBuffer = DesktopLinkFlow.BrowserUrl(DesktopPlatform.SiteOrigin(), flow.Code, flow.Via); copied = true; }
        internal void ViewCancel() { flow.Cancel(); message = ""; }
        internal void ViewTrouble() { passwordForm = true; message = ""; flow.Cancel(); }
        internal void ViewBack() { passwordForm = false; message = ""; }
        internal void ViewSubmit() { StartPasswordSignIn(); }
        internal void ViewGuest() { StartGuest(); }
        internal void ViewOpenSitePage(string path) { Application.OpenURL(DesktopPlatform.SiteOrigin() + path); }
    }
}
