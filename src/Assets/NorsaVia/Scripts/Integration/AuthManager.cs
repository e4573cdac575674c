using System;
using UnityEngine;
using NorsaVia.UI;
using NorsaVia.Character;

namespace NorsaVia.Network
{
    /// <summary>
    /// Auth for the desktop player. A desktop app has no page a browser sign-in
    /// can redirect back to, so the session is either the saved one or comes from
    /// the sign-in form on the front screen. Sign-in waits for the sign-in to
    /// <i>succeed</i>, not merely be requested.
    /// </summary>
    public class AuthManager : MonoBehaviour
    {
        static AuthManager instance;
        public static AuthManager Instance => instance;

        public bool IsAuthenticated => SupabaseClient.Instance != null && SupabaseClient.Instance.IsAuthenticated;
        public string UserId => SupabaseClient.Instance?.UserId;
        public string UserName => SupabaseClient.Instance?.UserName;

        /// <summary>
        /// Set when the desktop sign-in completes; true for a fresh registration.
        /// </summary>
        public static bool ArrivedViaUrl { get; private set; }

        /// <summary>
        /// Called after the desktop sign-in succeeds. A registration asks for an
        /// outfit once the profile exists, only when there is none, so an account
        /// made elsewhere is never asked.
        /// </summary>
        public void OnDesktopSignedIn(bool registered)
        {
            ArrivedViaUrl = registered;
            if (!registered) return;
            SupabaseClient.Instance?.EnsureProfileExists(
                profile => {
                    if (string.IsNullOrEmpty(profile?.outfit))
                    {
                        CharacterCustomizationUI.OpenIfFirstVisit();
                    }
                },
                null);
        }

        void Awake()
        {
            instance = this;
            DesktopSignIn.Pending = true;
        }

        System.Collections.IEnumerator Start()
        {
            // Wait briefly for the Supabase server config to load so URL is right.
            var client = SupabaseClient.Instance;
            float waited = 0f;
            while (client != null && !client.IsConfigReady && waited < 8f)
            {
                waited += Time.unscaledDeltaTime;
                yield return null;
            }
            // A login in the address wins; otherwise the saved session is restored.
            bool authLinkIn = AddressCarriesLogin();
            bool stale = false;
            if (!authLinkIn)
            {
                stale = TryRestoreSavedAuth();
            }
            else
            {
                Debug.Log("[Auth] Login in the address: ignoring the saved session.");
            }
            TryAuthFromUrl();
            var c = SupabaseClient.Instance;
            if (c != null && c.IsAuthenticated)
            {
                DesktopSignIn.Pending = false;
            }
            else
            {
                // No session: open the sign-in screen. A saved session that was
                // refused says why.
                DesktopSignIn.Begin(stale ? "Please sign in again." : null);
            }
        }

        // Desktop builds never carry a login in the address.
        static bool AddressCarriesLogin() { return false; }

        /// <returns>true when a saved session was found and refused.</returns>
        bool TryRestoreSavedAuth()
        {
            string savedToken = PlayerPrefs.GetString("midnight_auth_token", "");
            if (!string.IsNullOrEmpty(savedToken))
            {
                var client = SupabaseClient.Instance;
                if (client != null)
                {
                    // A token is only good against the backend that issued it, so a
                    // saved session stamped for another server is dropped.
                    if (SessionRules.CheckStamp(PlayerPrefs.GetString("midnight_auth_server", ""), client.SupabaseUrl)
                        == SessionRules.StampMatch.Mismatch)
                    {
                        Debug.LogWarning("[Auth] Saved session belongs to another server: dropping it.");
                        client.ClearAuth();
                        return true;
                    }
                    string savedUserId = PlayerPrefs.GetString("midnight_user_id", "");
                    string savedRefresh = PlayerPrefs.GetString("midnight_refresh_token", "");
                    long.TryParse(PlayerPrefs.GetString("midnight_token_expires_at", ""), out long savedExpiry);
                    client.SetAuthSession(savedToken, savedUserId, savedRefresh, savedExpiry);
                    Debug.Log($"[Auth] Restored saved auth token for {savedUserId}");
                }
            }
            return false;
        }

        void TryAuthFromUrl()
        {
            // The desktop game takes no session from its address; it signs in itself.
            Debug.Log("[Auth] Desktop player: the session comes from the saved login or the sign-in screen.");
        }

        /// <summary>Email sign-in. onSuccess fires after the token is actually stored.</summary>
        public void SignInWithEmail(string email, string password, Action onSuccess, Action<string> onError)
        {
            var client = SupabaseClient.Instance;
            if (client == null) { onError?.Invoke("Not configured"); return; }
            client.SignInWithEmail(email, password, result =>
            {
                Debug.Log("[Auth] Email sign-in successful");
                onSuccess?.Invoke();
            }, err =>
            {
                Debug.LogWarning($"[Auth] Email sign-in failed: {err}");
                onError?.Invoke(err);
            });
        }

        /// <summary>Email sign-up. If the project requires confirmation, the server returns no
        /// token (onSuccess fires with a message for the user) — auth activates after confirm.</summary>
        public void SignUpWithEmail(string email, string password, Action onSuccess, Action<string> onError)
        {
            var client = SupabaseClient.Instance;
            if (client == null) { onError?.Invoke("Not configured"); return; }
            client.SignUpWithEmail(email, password, result =>
            {
                Debug.Log("[Auth] Email sign-up successful — check email for confirmation");
                onSuccess?.Invoke();
            }, err =>
            {
                Debug.LogWarning($"[Auth] Email sign-up failed: {err}");
                onError?.Invoke(err);
            });
        }

        public void SignInWithOAuth(string provider)
        {
            var client = SupabaseClient.Instance;
            if (client == null) return;
            client.SignInWithOAuth(provider, authUrl =>
            {
                Debug.Log($"[Auth] OAuth redirect: {authUrl}");
                Application.OpenURL(authUrl);
            });
        }

        public void Logout()
        {
            var client = SupabaseClient.Instance;
            if (client != null) client.ClearAuth();
            Debug.Log("[Auth] Logged out, returning to anonymous mode.");
        }
    }
}
