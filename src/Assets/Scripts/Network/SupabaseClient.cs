using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace NorsaVia.Network
{
    /// <summary>
    /// The game's link to its backend: Supabase's PostgREST tables and functions,
    /// its sign-in service and its file storage. SceneBootstrap creates the one
    /// instance; everything else reaches it through <see cref="Instance"/>.
    ///
    /// The addresses and key come from StreamingAssets/backend.json. The session is
    /// kept in PlayerPrefs across runs (AuthManager restores it) and refreshed before
    /// it runs out. Every call is one request of <see cref="Request"/>, answered
    /// through onSuccess/onError; an error text is "what went wrong | HTTP code: body".
    ///
    /// This file holds the settings, the session and the plumbing; the calls are
    /// grouped by subject in the SupabaseClient.*.cs parts, the row shapes in
    /// SupabaseClient.Rows.cs.
    /// </summary>
    public partial class SupabaseClient : MonoBehaviour
    {
        public static SupabaseClient Instance { get; private set; }

        /// <summary>Requests sent since start, for the debug menu's traffic line.</summary>
        public static int RequestCount { get; private set; }

        // Where the session is kept between runs. AuthManager restores the first four.
        private const string TokenKey = "midnight_auth_token";
        private const string UserIdKey = "midnight_user_id";
        private const string RefreshKey = "midnight_refresh_token";
        private const string ExpiryKey = "midnight_token_expires_at";
        private const string NameKey = "midnight_user_name";
        private const string GuestKey = "midnight_is_guest";

        public string SupabaseUrl { get; private set; }
        public string AnonKey { get; private set; }
        public string SupabaseAnonKey => AnonKey;
        /// <summary>The own live server's socket address (rooms and pokes).</summary>
        public string LiveUrl { get; private set; }
        /// <summary>The website, for its /api endpoints and links.</summary>
        public string SiteUrl { get; private set; }
        /// <summary>True once the settings file has been read, whatever it held.</summary>
        public bool IsConfigReady { get; private set; }
        public bool IsConfigured => !string.IsNullOrEmpty(SupabaseUrl) && !string.IsNullOrEmpty(AnonKey);

        /// <summary>The signed-in user's access token; null when signed out.</summary>
        public string AuthToken { get; private set; }
        public string UserId { get; private set; }
        public string UserName { get; private set; }
        public bool IsAuthenticated => !string.IsNullOrEmpty(AuthToken) && !string.IsNullOrEmpty(UserId);
        /// <summary>Signed in anonymously (a guest), not with an account.</summary>
        public bool IsGuestAccount { get; private set; }
        /// <summary>The sign-in service asked for a captcha, so the in-game form can't be used.</summary>
        public bool HumanCheckRequired { get; private set; }

        private string refreshToken;
        private long expiresAt;
        private bool refreshing;

        [Serializable]
        private class Settings
        {
            public string supabaseUrl;
            public string anonKey;
            public string liveUrl;
            public string siteUrl;
        }

        private void Awake()
        {
            Instance = this;
            string path = Path.Combine(Application.streamingAssetsPath, "backend.json");
            try
            {
                Settings s = JsonUtility.FromJson<Settings>(File.ReadAllText(path));
                SupabaseUrl = (s.supabaseUrl ?? "").TrimEnd('/');
                AnonKey = s.anonKey;
                LiveUrl = (s.liveUrl ?? "").TrimEnd('/');
                SiteUrl = (s.siteUrl ?? "").TrimEnd('/');
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Supabase] Could not read " + path + ": " + e.Message);
            }
            IsConfigReady = true;
        }

        // ---------------- session ----------------

        [Serializable]
        private class AuthUser
        {
            public string id;
            public string email;
            public bool is_anonymous;
        }

        [Serializable]
        private class AuthSession
        {
            public string access_token;
            public string refresh_token;
            public long expires_at;
            public long expires_in;
            public AuthUser user;
        }

        /// <summary>Takes over a session made elsewhere (the saved one, or the website's link sign-in).</summary>
        public void SetAuthSession(string accessToken, string userId, string refresh, long expiresAtUnix)
        {
            bool sameUser = PlayerPrefs.GetString(UserIdKey, "") == userId;
            UserName = sameUser ? PlayerPrefs.GetString(NameKey, "") : null;
            IsGuestAccount = sameUser && PlayerPrefs.GetInt(GuestKey, 0) == 1;
            if (UserId != userId) CachedProfile = null;
            AuthToken = accessToken;
            UserId = userId;
            refreshToken = refresh;
            expiresAt = expiresAtUnix;
            SaveSession();
        }

        public void SetUserName(string name)
        {
            UserName = name;
            PlayerPrefs.SetString(NameKey, name ?? "");
            PlayerPrefs.Save();
        }

        /// <summary>Signs out on this machine: the session and its saved copy are dropped.</summary>
        public void ClearAuth()
        {
            AuthToken = null;
            UserId = null;
            refreshToken = null;
            expiresAt = 0;
            IsGuestAccount = false;
            CachedProfile = null;
            foreach (string key in new[] { TokenKey, UserIdKey, RefreshKey, ExpiryKey, NameKey, GuestKey, SessionRules.ServerKey })
                PlayerPrefs.DeleteKey(key);
            PlayerPrefs.Save();
        }

        /// <summary>After the account is gone: nothing of the player stays in memory either.</summary>
        public void ResetLocalIdentity()
        {
            ClearAuth();
            UserName = null;
            keepAliveRoom = null;
            HumanCheckRequired = false;
        }

        public void SignInAnonymously(Action onSuccess, Action<string> onError)
        {
            Authenticate("/auth/v1/signup", "{}", _ => onSuccess?.Invoke(), onError);
        }

        /// <summary>onSuccess receives the sign-in service's answer (the session and its user).</summary>
        public void SignInWithEmail(string email, string password, Action<string> onSuccess, Action<string> onError)
        {
            Authenticate("/auth/v1/token?grant_type=password", Obj("email", email, "password", password), onSuccess, onError);
        }

        /// <summary>When the server wants the address confirmed first, the answer carries no session
        /// and the player stays signed out until then.</summary>
        public void SignUpWithEmail(string email, string password, Action<string> onSuccess, Action<string> onError)
        {
            Authenticate("/auth/v1/signup", Obj("email", email, "password", password), onSuccess, onError);
        }

        /// <summary>The provider's sign-in page, which sends the browser back to the website.</summary>
        public void SignInWithOAuth(string provider, Action<string> onUrl)
        {
            onUrl?.Invoke(SupabaseUrl + "/auth/v1/authorize?provider=" + Uri.EscapeDataString(provider)
                          + "&redirect_to=" + Uri.EscapeDataString(SiteUrl));
        }

        private void Authenticate(string path, string body, Action<string> onSuccess, Action<string> onError)
        {
            Send("POST", SupabaseUrl + path, body, null, json =>
            {
                AuthSession s = One<AuthSession>(json);
                if (s != null && !string.IsNullOrEmpty(s.access_token)) StoreSession(s);
                onSuccess?.Invoke(json);
            }, err =>
            {
                if (err.IndexOf("captcha", StringComparison.OrdinalIgnoreCase) >= 0) HumanCheckRequired = true;
                onError?.Invoke(err);
            });
        }

        private void StoreSession(AuthSession s)
        {
            if (s.user != null)
            {
                if (UserId != s.user.id) { UserName = null; CachedProfile = null; }
                UserId = s.user.id;
                IsGuestAccount = s.user.is_anonymous;
            }
            AuthToken = s.access_token;
            refreshToken = s.refresh_token;
            expiresAt = s.expires_at > 0 ? s.expires_at : DateTimeOffset.UtcNow.ToUnixTimeSeconds() + s.expires_in;
            SaveSession();
        }

        private void SaveSession()
        {
            PlayerPrefs.SetString(TokenKey, AuthToken ?? "");
            PlayerPrefs.SetString(UserIdKey, UserId ?? "");
            PlayerPrefs.SetString(RefreshKey, refreshToken ?? "");
            PlayerPrefs.SetString(ExpiryKey, expiresAt.ToString(CultureInfo.InvariantCulture));
            PlayerPrefs.SetString(NameKey, UserName ?? "");
            PlayerPrefs.SetInt(GuestKey, IsGuestAccount ? 1 : 0);
            PlayerPrefs.SetString(SessionRules.ServerKey, SupabaseUrl ?? "");
            PlayerPrefs.Save();
        }

        /// <summary>A minute before the token runs out it is exchanged for a new one.</summary>
        private bool SessionExpiring => !string.IsNullOrEmpty(refreshToken) && expiresAt > 0
                                        && DateTimeOffset.UtcNow.ToUnixTimeSeconds() > expiresAt - 60;

        private IEnumerator RefreshSession()
        {
            if (refreshing)
            {
                while (refreshing) yield return null;
                yield break;
            }
            refreshing = true;
            yield return Request("POST", SupabaseUrl + "/auth/v1/token?grant_type=refresh_token",
                Encoding.UTF8.GetBytes(Obj("refresh_token", refreshToken)), null, null,
                json =>
                {
                    AuthSession s = One<AuthSession>(json);
                    if (s != null && !string.IsNullOrEmpty(s.access_token)) StoreSession(s);
                },
                (code, err) =>
                {
                    Debug.LogWarning("[Supabase] Session refresh failed: " + err);
                    if (SessionRules.IsRefreshRejected(code, err)) ClearAuth();
                });
            refreshing = false;
        }

        // ---------------- away and wake (presence) ----------------

        private static bool away;
        private static int wakeCount;
        private string keepAliveRoom;
        private float nextKeepAlive;

        /// <summary>The window has lost the focus: the player is away from the game.</summary>
        public static bool PresenceIsAway() => away;

        /// <summary>How many times the player has come back to the window.</summary>
        public static int PresenceWakeCount() => wakeCount;

        private void OnApplicationFocus(bool focused)
        {
            if (focused && away) wakeCount++;
            away = !focused;
        }

        /// <summary>
        /// While the player is away, keeps their presence row in this room alive with a
        /// last_seen_at ahead of now, which the others read as "away". Null stops it.
        /// </summary>
        public void PushPresenceKeepAlive(string roomId)
        {
            keepAliveRoom = roomId;
            nextKeepAlive = 0f;
        }

        private void Update()
        {
            if (keepAliveRoom == null || !away || !IsAuthenticated || Time.unscaledTime < nextKeepAlive) return;
            nextKeepAlive = Time.unscaledTime + 20f;
            Patch("player_presence?user_id=" + Eq(UserId) + "&room_id=" + Eq(keepAliveRoom),
                Obj("last_seen_at", Iso(DateTime.UtcNow.AddSeconds(60))), null, null);
        }

        // ---------------- raw calls ----------------

        public void PostJson(string url, string json, Action<string> onSuccess, Action<string> onError)
        {
            Send("POST", url, json, null, onSuccess, onError);
        }

        /// <summary>A POST that merges into the row with the same on_conflict key.</summary>
        public void UpsertJson(string url, string json, Action<string> onSuccess, Action<string> onError)
        {
            Send("POST", url, json, "resolution=merge-duplicates", onSuccess, onError);
        }

        public void GetRaw(string url, Action<string> onSuccess, Action<string> onError)
        {
            Send("GET", url, null, null, onSuccess, onError);
        }

        public void DeleteRaw(string url, Action<string> onSuccess = null, Action<string> onError = null)
        {
            Send("DELETE", url, null, null, onSuccess, onError);
        }

        /// <summary>A table read by path and query, e.g. "projects?select=room_id".</summary>
        public void RawGet(string pathAndQuery, Action<string> onSuccess, Action<string> onError)
        {
            Send("GET", Rest(pathAndQuery), null, null, onSuccess, onError);
        }

        /// <summary>A database function, answered with its reply as sent.</summary>
        public void RawRpc(string function, string json, Action<string> onSuccess, Action<string> onError)
        {
            Rpc(function, json, onSuccess, onError);
        }

        /// <summary>A database function that pays or reads beans; the reply comes trimmed
        /// ("true", "12", a JSON object).</summary>
        public void CallBeanRpc(string function, string json, Action<string> onSuccess, Action<string> onError = null)
        {
            Rpc(function, json, reply => onSuccess?.Invoke((reply ?? "").Trim()), onError);
        }

        // ---------------- plumbing ----------------

        private string Rest(string pathAndQuery) => SupabaseUrl + "/rest/v1/" + pathAndQuery;

        private static string Eq(string value) => "eq." + Uri.EscapeDataString(value ?? "");

        private static string Iso(DateTime utc) =>
            utc.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);

        private void Send(string method, string url, string json, string prefer,
                          Action<string> onSuccess, Action<string> onError)
        {
            StartCoroutine(Request(method, url, json == null ? null : Encoding.UTF8.GetBytes(json), null, prefer,
                onSuccess, (code, err) => onError?.Invoke(err)));
        }

        /// <summary>The one request every call goes through: the key and the session's token
        /// (or the key again when signed out), then the answer or the error text.</summary>
        private IEnumerator Request(string method, string url, byte[] body, string contentType, string prefer,
                                    Action<string> onSuccess, Action<long, string> onError)
        {
            if (SessionExpiring && url.IndexOf("/auth/v1/", StringComparison.Ordinal) < 0) yield return RefreshSession();
            RequestCount++;
            using (var req = new UnityWebRequest(url, method))
            {
                req.timeout = (int)(contentType != null ? NetPolicy.UploadTimeoutSeconds : NetPolicy.DefaultTimeoutSeconds);
                if (body != null) req.uploadHandler = new UploadHandlerRaw(body);
                req.downloadHandler = new DownloadHandlerBuffer();
                req.SetRequestHeader("apikey", AnonKey);
                req.SetRequestHeader("Authorization", "Bearer " + (IsAuthenticated ? AuthToken : AnonKey));
                req.SetRequestHeader("Content-Type", contentType ?? "application/json");
                if (prefer != null) req.SetRequestHeader("Prefer", prefer);
                yield return req.SendWebRequest();

                string text = req.downloadHandler.text ?? "";
                if (NetPolicy.IsTransientStatus(req.responseCode)) NetHealth.RequestFailed();
                else NetHealth.RequestOk();
                if (req.result == UnityWebRequest.Result.Success)
                {
                    onSuccess?.Invoke(text);
                }
                else
                {
                    string why = ExtractJsonValue(text, "message") ?? ExtractJsonValue(text, "msg")
                                 ?? ExtractJsonValue(text, "error_description") ?? req.error;
                    onError?.Invoke(req.responseCode, why + " | HTTP " + req.responseCode + ": " + text);
                }
            }
        }

        /// <summary>Removes the player's presence row at once, for quitting, when no coroutine
        /// will run again.</summary>
        public void DeletePresenceBlocking(string userId, string roomId)
        {
            RequestCount++;
            using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) })
            using (var msg = new HttpRequestMessage(HttpMethod.Delete,
                       Rest("player_presence?user_id=" + Eq(userId) + "&room_id=" + Eq(roomId))))
            {
                msg.Headers.Add("apikey", AnonKey);
                msg.Headers.Add("Authorization", "Bearer " + (IsAuthenticated ? AuthToken : AnonKey));
                try { http.SendAsync(msg).Wait(2000); }
                catch (Exception e) { Debug.LogWarning("[Supabase] Presence not removed on quit: " + e.Message); }
            }
        }

        // Table and function shorthands over Send, used by every part of the class.

        private void Get(string pathAndQuery, Action<string> onSuccess, Action<string> onError)
        {
            Send("GET", Rest(pathAndQuery), null, null, onSuccess, onError);
        }

        private void GetRows<T>(string pathAndQuery, Action<T[]> onSuccess, Action<string> onError)
        {
            Get(pathAndQuery, json => onSuccess?.Invoke(Rows<T>(json)), onError);
        }

        /// <summary>The first row of the read, or null when there is none.</summary>
        private void GetFirst<T>(string pathAndQuery, Action<T> onSuccess, Action<string> onError) where T : class
        {
            Get(pathAndQuery, json => onSuccess?.Invoke(One<T>(json)), onError);
        }

        private void Rpc(string function, string json, Action<string> onSuccess, Action<string> onError)
        {
            Send("POST", Rest("rpc/" + function), json ?? "{}", null, onSuccess, onError);
        }

        private void RpcRows<T>(string function, string json, Action<T[]> onSuccess, Action<string> onError)
        {
            Rpc(function, json, reply => onSuccess?.Invoke(Rows<T>(reply)), onError);
        }

        private void RpcOne<T>(string function, string json, Action<T> onSuccess, Action<string> onError) where T : class
        {
            Rpc(function, json, reply => onSuccess?.Invoke(One<T>(reply)), onError);
        }

        /// <summary>Adds a row (or several, as a JSON array); onSuccess gets the rows as stored.</summary>
        private void Insert(string table, string json, Action<string> onSuccess, Action<string> onError)
        {
            Send("POST", Rest(table), json, "return=representation", onSuccess, onError);
        }

        /// <summary>Adds the row, or merges it into the one with the same <paramref name="key"/>.</summary>
        private void Upsert(string table, string key, string json, Action<string> onSuccess, Action<string> onError)
        {
            Send("POST", Rest(table + "?on_conflict=" + key), json,
                "resolution=merge-duplicates,return=representation", onSuccess, onError);
        }

        private void Patch(string tableAndFilter, string json, Action onSuccess, Action<string> onError)
        {
            Send("PATCH", Rest(tableAndFilter), json, null, _ => onSuccess?.Invoke(), onError);
        }

        private void Delete(string tableAndFilter, Action onSuccess, Action<string> onError)
        {
            Send("DELETE", Rest(tableAndFilter), null, null, _ => onSuccess?.Invoke(), onError);
        }

        /// <summary>Puts a file into a public storage bucket; onSuccess gets its public address.</summary>
        private void Upload(string bucket, string path, byte[] data, string contentType,
                            Action<string> onSuccess, Action<string> onError)
        {
            StartCoroutine(Request("POST", SupabaseUrl + "/storage/v1/object/" + bucket + "/" + path, data, contentType,
                null, _ => onSuccess?.Invoke(SupabaseUrl + "/storage/v1/object/public/" + bucket + "/" + path),
                (code, err) => onError?.Invoke(err)));
        }

        // ---------------- JSON ----------------

        [Serializable]
        private class Items<T>
        {
            public T[] items;
        }

        /// <summary>A PostgREST array as rows; anything else (null, an error) as none.</summary>
        private static T[] Rows<T>(string json)
        {
            json = (json ?? "").Trim();
            if (!json.StartsWith("[", StringComparison.Ordinal)) return new T[0];
            return JsonUtility.FromJson<Items<T>>("{\"items\":" + json + "}")?.items ?? new T[0];
        }

        /// <summary>One row from an object or the first of an array; null for null or an empty array.</summary>
        private static T One<T>(string json) where T : class
        {
            json = (json ?? "").Trim();
            if (json.StartsWith("[", StringComparison.Ordinal))
            {
                T[] rows = Rows<T>(json);
                return rows.Length > 0 ? rows[0] : null;
            }
            return json.StartsWith("{", StringComparison.Ordinal) ? JsonUtility.FromJson<T>(json) : null;
        }

        /// <summary>JSON that goes into a body as it is.</summary>
        private sealed class RawJson
        {
            public readonly string Json;
            public RawJson(string json) { Json = json; }
        }

        /// <summary>
        /// A JSON object from key/value pairs: strings, numbers, bools, arrays, RawJson or null.
        /// A key written "?key" is left out when its value is null.
        /// </summary>
        private static string Obj(params object[] pairs)
        {
            var sb = new StringBuilder("{");
            for (int i = 0; i + 1 < pairs.Length; i += 2)
            {
                string key = (string)pairs[i];
                if (key[0] == '?')
                {
                    if (pairs[i + 1] == null) continue;
                    key = key.Substring(1);
                }
                if (sb.Length > 1) sb.Append(',');
                sb.Append('"').Append(key).Append("\":").Append(Value(pairs[i + 1]));
            }
            return sb.Append('}').ToString();
        }

        private static string Value(object v)
        {
            switch (v)
            {
                case null: return "null";
                case string s: return "\"" + EscapeJson(s) + "\"";
                case bool b: return b ? "true" : "false";
                case RawJson raw: return raw.Json;
                case IFormattable number: return number.ToString(null, CultureInfo.InvariantCulture);
                case IEnumerable list:
                    var sb = new StringBuilder("[");
                    foreach (object item in list)
                    {
                        if (sb.Length > 1) sb.Append(',');
                        sb.Append(Value(item));
                    }
                    return sb.Append(']').ToString();
                default: return "\"" + EscapeJson(v.ToString()) + "\"";
            }
        }

        /// <summary>Text made safe to sit between the quotes of a JSON string; null gives "".</summary>
        public static string EscapeJson(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            var sb = new StringBuilder(text.Length + 8);
            foreach (char c in text)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// The first string, number or bool value under <paramref name="key"/> anywhere in the
        /// text (which may have other text before the JSON), unescaped; null when it is missing,
        /// null, an object or an array.
        /// </summary>
        public static string ExtractJsonValue(string json, string key)
        {
            if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(key)) return null;
            int at = json.IndexOf("\"" + key + "\"", StringComparison.Ordinal);
            if (at < 0) return null;
            int i = json.IndexOf(':', at + key.Length + 2);
            if (i < 0) return null;
            for (i++; i < json.Length && char.IsWhiteSpace(json[i]); i++) { }
            if (i >= json.Length || json[i] == '{' || json[i] == '[') return null;
            if (json[i] != '"')
            {
                int end = i;
                while (end < json.Length && ",}] \t\r\n".IndexOf(json[end]) < 0) end++;
                string token = json.Substring(i, end - i);
                return token == "null" ? null : token;
            }
            var sb = new StringBuilder();
            for (i++; i < json.Length && json[i] != '"'; i++)
            {
                char c = json[i];
                if (c != '\\' || i + 1 >= json.Length) { sb.Append(c); continue; }
                char e = json[++i];
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        if (i + 4 < json.Length && int.TryParse(json.Substring(i + 1, 4), NumberStyles.HexNumber,
                                CultureInfo.InvariantCulture, out int code))
                        {
                            sb.Append((char)code);
                            i += 4;
                        }
                        break;
                    default: sb.Append(e); break;
                }
            }
            return sb.ToString();
        }

        /// <summary>What a player reads when their profile could not be loaded.</summary>
        public static string FriendlyLoadError(string err)
        {
            string plain = SessionRules.PlainLoadError(err);
            return plain.Contains("the list") ? "Your profile could not be loaded. Please try again." : plain;
        }
    }
}
