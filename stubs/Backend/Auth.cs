// Stand-in for Supabase Auth (GoTrue), a plain sign-in service: sign-up, password and anonymous
// sign-in, token refresh, the user, sign-out and the public settings. Tokens are random strings
// mapped to users in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Backend
{
    /// <summary>Users, passwords and live tokens, and the /auth/v1 endpoints over them.</summary>
    public sealed class Auth
    {
        private const int Lifetime = 3600;
        private readonly object gate = new object();
        private readonly Dictionary<string, JsonObject> users = new Dictionary<string, JsonObject>();
        private readonly Dictionary<string, string> passwords = new Dictionary<string, string>();
        private readonly Dictionary<string, string> accessTokens = new Dictionary<string, string>();
        private readonly Dictionary<string, string> refreshTokens = new Dictionary<string, string>();
        private readonly Action<string> onNewAccount;

        /// <param name="onNewAccount">Called with the id of each account made, as the site's new-user trigger runs.</param>
        public Auth(Action<string> onNewAccount)
        {
            this.onNewAccount = onNewAccount;
        }

        public void Map(WebApplication app)
        {
            app.MapPost("/auth/v1/signup", SignUp);
            app.MapPost("/auth/v1/token", Token);
            app.MapGet("/auth/v1/user", GetUser);
            app.MapPut("/auth/v1/user", UpdateUser);
            app.MapPost("/auth/v1/logout", Logout);
            app.MapGet("/auth/v1/settings", ctx => Rest.Json(ctx, 200, new JsonObject
            {
                ["external"] = new JsonObject { ["email"] = true, ["anonymous_users"] = true, ["github"] = false },
                ["disable_signup"] = false,
                ["mailer_autoconfirm"] = true,
                ["phone_autoconfirm"] = false,
                ["sms_provider"] = "",
            }));
        }

        /// <summary>The user behind the request's bearer token, or null for the anon key or an unknown token.</summary>
        public string UserId(HttpContext ctx)
        {
            string h = ctx.Request.Headers.Authorization.ToString();
            if (!h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
            return UserIdOf(h.Substring(7).Trim());
        }

        public string UserIdOf(string accessToken)
        {
            // An access token here stays valid until sign-out or Delete, whatever expires_at says.
            // GoTrue issues signed JWTs, which are refused once expired.
            lock (gate) return accessToken != null && accessTokens.TryGetValue(accessToken, out var id) ? id : null;
        }

        /// <summary>A copy of the user's record, or null.</summary>
        public JsonObject User(string id)
        {
            lock (gate) return id != null && users.TryGetValue(id, out var u) ? (JsonObject)u.DeepClone() : null;
        }

        /// <summary>Forget a user and every token of theirs.</summary>
        public void Delete(string id)
        {
            lock (gate)
            {
                users.Remove(id);
                passwords.Remove(id);
                foreach (var t in accessTokens.Where(kv => kv.Value == id).Select(kv => kv.Key).ToList()) accessTokens.Remove(t);
                foreach (var t in refreshTokens.Where(kv => kv.Value == id).Select(kv => kv.Key).ToList()) refreshTokens.Remove(t);
            }
        }

        /// <summary>A fresh session for a user, as GoTrue answers a sign-in.</summary>
        public JsonObject Session(string id)
        {
            lock (gate)
            {
                string access = NewToken(), refresh = NewToken();
                accessTokens[access] = id;
                refreshTokens[refresh] = id;
                return new JsonObject
                {
                    ["access_token"] = access,
                    ["token_type"] = "bearer",
                    ["expires_in"] = Lifetime,
                    ["expires_at"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + Lifetime,
                    ["refresh_token"] = refresh,
                    ["user"] = users[id].DeepClone(),
                };
            }
        }

        private async Task SignUp(HttpContext ctx)
        {
            var body = await Rest.ReadJson(ctx) as JsonObject ?? new JsonObject();
            await SignUp(ctx, body);
        }

        private Task SignUp(HttpContext ctx, JsonObject body)
        {
            string email = Db.Text(body["email"])?.Trim().ToLowerInvariant();
            string password = Db.Text(body["password"]);
            string id;
            lock (gate)
            {
                if (!string.IsNullOrEmpty(email) && users.Values.Any(u => Db.Text(u["email"]) == email))
                    return Fail(ctx, 422, "user_already_exists", "User already registered");
                if (!string.IsNullOrEmpty(email) && (password == null || password.Length < 6))
                    return Fail(ctx, 422, "weak_password", "Password should be at least 6 characters.");
                id = Guid.NewGuid().ToString();
                bool anonymous = string.IsNullOrEmpty(email);
                users[id] = new JsonObject
                {
                    ["id"] = id,
                    ["aud"] = "authenticated",
                    ["role"] = "authenticated",
                    ["email"] = anonymous ? "" : email,
                    ["is_anonymous"] = anonymous,
                    ["app_metadata"] = new JsonObject { ["provider"] = anonymous ? "anonymous" : "email" },
                    ["user_metadata"] = body["data"]?.DeepClone() ?? new JsonObject(),
                    ["created_at"] = Db.Now(),
                };
                if (!anonymous) passwords[id] = password;
            }
            onNewAccount?.Invoke(id);
            return Rest.Json(ctx, 200, Session(id));
        }

        private async Task Token(HttpContext ctx)
        {
            var body = await Rest.ReadJson(ctx) as JsonObject ?? new JsonObject();
            string grant = ctx.Request.Query["grant_type"].ToString();
            string id = null;
            lock (gate)
            {
                if (grant == "password")
                {
                    string email = Db.Text(body["email"])?.Trim().ToLowerInvariant();
                    var u = users.Values.FirstOrDefault(x => Db.Text(x["email"]) == email);
                    string uid = u == null ? null : Db.Text(u["id"]);
                    // The password is compared with the stored string as given. GoTrue instead
                    // checks it against a stored hash.
                    if (uid != null && passwords.TryGetValue(uid, out var pw) && pw == Db.Text(body["password"])) id = uid;
                }
                else if (grant == "refresh_token")
                {
                    string rt = Db.Text(body["refresh_token"]);
                    if (rt != null && refreshTokens.TryGetValue(rt, out var uid))
                    {
                        // The used refresh token is dropped at once and Session makes a new pair.
                        // The old access token is left in place and keeps working.
                        refreshTokens.Remove(rt);
                        id = uid;
                    }
                }
            }
            if (id == null)
            {
                if (grant == "refresh_token") await Fail(ctx, 400, "refresh_token_not_found", "Invalid Refresh Token: Refresh Token Not Found");
                else await Fail(ctx, 400, "invalid_credentials", "Invalid login credentials");
                return;
            }
            await Rest.Json(ctx, 200, Session(id));
        }

        private async Task GetUser(HttpContext ctx)
        {
            var u = User(UserId(ctx));
            if (u == null) { await Fail(ctx, 401, "bad_jwt", "invalid JWT: unable to parse or verify signature"); return; }
            await Rest.Json(ctx, 200, u);
        }

        private async Task UpdateUser(HttpContext ctx)
        {
            string id = UserId(ctx);
            var body = await Rest.ReadJson(ctx) as JsonObject ?? new JsonObject();
            await UpdateUser(ctx, id, body);
        }

        private Task UpdateUser(HttpContext ctx, string id, JsonObject body)
        {
            lock (gate)
            {
                if (id == null || !users.TryGetValue(id, out var u))
                    return Fail(ctx, 401, "bad_jwt", "invalid JWT: unable to parse or verify signature");
                string email = Db.Text(body["email"])?.Trim().ToLowerInvariant();
                if (!string.IsNullOrEmpty(email))
                {
                    if (users.Values.Any(x => x != u && Db.Text(x["email"]) == email))
                        return Fail(ctx, 422, "email_exists", "A user with this email address has already been registered");
                    u["email"] = email;
                }
                string password = Db.Text(body["password"]);
                if (!string.IsNullOrEmpty(password)) passwords[id] = password;
                if (body["data"] is JsonObject data)
                {
                    var meta = u["user_metadata"] as JsonObject;
                    foreach (var kv in data) meta[kv.Key] = kv.Value?.DeepClone();
                }
                // An anonymous user who sets an email becomes a permanent one, as in Supabase.
                if (!string.IsNullOrEmpty(Db.Text(u["email"]))) u["is_anonymous"] = false;
            }
            return Rest.Json(ctx, 200, User(id));
        }

        private Task Logout(HttpContext ctx)
        {
            string id = UserId(ctx);
            if (id != null)
                lock (gate)
                {
                    accessTokens.Remove(ctx.Request.Headers.Authorization.ToString().Substring(7).Trim());
                    foreach (var t in refreshTokens.Where(kv => kv.Value == id).Select(kv => kv.Key).ToList()) refreshTokens.Remove(t);
                }
            ctx.Response.StatusCode = 204;
            return Task.CompletedTask;
        }

        private static Task Fail(HttpContext ctx, int status, string code, string msg)
        {
            var body = new JsonObject { ["code"] = status, ["error_code"] = code, ["msg"] = msg };
            if (status == 400)
            {
                body["error"] = "invalid_grant";
                body["error_description"] = msg;
            }
            return Rest.Json(ctx, status, body);
        }

        /// <summary>
        /// Tokens are 48 lowercase hex characters with nothing inside them, unlike GoTrue access
        /// tokens, which are JWTs carrying the user's claims; callers that decode the token get
        /// nothing from these.
        /// </summary>
        private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
    }
}
