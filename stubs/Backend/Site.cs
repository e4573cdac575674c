// Stand-in for the site's own server: /api/bot-reply and /api/room-keeper (a language model can't be
// had here, so the replies are plain sentences built from the request) and the desktop sign-in link
// (/api/desktop/start, /api/desktop/poll, and /api/desktop/confirm for the site's link page), and the
// share preview image of a room (/api/preview/<slug>.png: the site draws a card; here one plain image).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Backend
{
    /// <summary>The site's /api endpoints the game calls.</summary>
    public sealed class Site
    {
        private const int LinkLifetime = 600;

        /// <summary>One desktop link code: the secret the game polls with, and the session once a signed-in browser confirms it.</summary>
        private sealed class Link
        {
            public string Secret;
            public DateTimeOffset Expires;
            public JsonObject Session;
        }

        private readonly Db db;
        private readonly Auth auth;
        private readonly Dictionary<string, Link> links = new Dictionary<string, Link>();

        public Site(Db db, Auth auth)
        {
            this.db = db;
            this.auth = auth;
        }

        public void Map(WebApplication app)
        {
            app.MapPost("/api/bot-reply", BotReply);
            app.MapPost("/api/room-keeper", RoomKeeper);
            app.MapPost("/api/desktop/start", LinkStart);
            app.MapPost("/api/desktop/poll", LinkPoll);
            app.MapPost("/api/desktop/confirm", LinkConfirm);
            app.MapGet("/api/preview/{file}", Preview);
        }

        /// <summary>A 64x32 PNG of one coffee-brown colour.</summary>
        private static readonly byte[] PreviewPng = Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAEAAAAAgCAIAAAAt/+nTAAAAOElEQVR42u3PQQkAAAgEsMvi0wr272UGn8JgBZbpei0CAgICAgICAgICAgICAgICAgICAgICAlcLW6k4PTmUthMAAAAASUVORK5CYII=");

        /// <summary>GET /api/preview/&lt;slug&gt;.png: the room's share image, 404 for a slug of no room.</summary>
        private Task Preview(HttpContext ctx)
        {
            string file = (string)ctx.Request.RouteValues["file"];
            bool known = false;
            if (file.EndsWith(".png", StringComparison.Ordinal))
                lock (db.Gate) known = db.First("rooms", ("slug", file.Substring(0, file.Length - 4))) != null;
            if (!known)
            {
                ctx.Response.StatusCode = 404;
                return Task.CompletedTask;
            }
            ctx.Response.ContentType = "image/png";
            return ctx.Response.Body.WriteAsync(PreviewPng, 0, PreviewPng.Length);
        }

        /// <summary>{"messages":"[{role,content}...]"} → {"content"}: one sentence answering the last thing the player said.</summary>
        private async Task BotReply(HttpContext ctx)
        {
            var body = await Rest.ReadJson(ctx) as JsonObject;
            JsonArray messages = null;
            try { messages = JsonNode.Parse(Db.Text(body?["messages"]) ?? "") as JsonArray; }
            catch (JsonException) { }
            if (messages == null)
            {
                await Rest.Json(ctx, 400, new JsonObject { ["error"] = "messages must be a JSON array" });
                return;
            }
            string said = messages.OfType<JsonObject>().LastOrDefault(m => Db.Text(m["role"]) == "user") is JsonObject last
                ? Db.Text(last["content"])?.Trim() : null;
            string content = string.IsNullOrEmpty(said)
                ? "Hello! What would you like to talk about?"
                : "You said \"" + Short(said) + "\", tell me more about that.";
            await Rest.Json(ctx, 200, new JsonObject { ["content"] = content });
        }

        /// <summary>{room_id, question, kind, user_name} → {content, sender}; the sender is the room bot's name.</summary>
        private async Task RoomKeeper(HttpContext ctx)
        {
            if (auth.UserId(ctx) == null)
            {
                await Rest.Json(ctx, 401, new JsonObject { ["error"] = "sign in first" });
                return;
            }
            var body = await Rest.ReadJson(ctx) as JsonObject ?? new JsonObject();
            string roomId = Db.Text(body["room_id"]), question = Db.Text(body["question"])?.Trim();
            string user = Db.Text(body["user_name"]), kind = Db.Text(body["kind"]);
            string sender, roomName;
            lock (db.Gate)
            {
                sender = Db.Text(db.First("room_bots", ("room_id", roomId))?["name"]);
                roomName = Db.Text(db.First("rooms", ("id", roomId))?["name"]);
            }
            if (string.IsNullOrEmpty(sender)) sender = "CoffeBot";
            string who = string.IsNullOrEmpty(user) ? "there" : user;
            string where = string.IsNullOrEmpty(roomName) ? "this room" : roomName;
            string content = kind == "orient" || string.IsNullOrEmpty(question)
                ? "Hi " + who + ", welcome to " + where + ", have a look around!"
                : "Good question about \"" + Short(question) + "\", " + who + ": ask the owner of " + where + " for the details.";
            await Rest.Json(ctx, 200, new JsonObject { ["content"] = content, ["sender"] = sender });
        }

        private static string Short(string s) => s.Length <= 80 ? s : s.Substring(0, 80) + "...";

        /// <summary>A new link code and the secret to poll it with.</summary>
        private Task LinkStart(HttpContext ctx)
        {
            string code = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 8);
            var link = new Link
            {
                Secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant(),
                Expires = DateTimeOffset.UtcNow.AddSeconds(LinkLifetime),
            };
            lock (links) links[code] = link;
            return Rest.Json(ctx, 200, new JsonObject { ["code"] = code, ["secret"] = link.Secret, ["expires_in"] = LinkLifetime });
        }

        /// <summary>{code, secret} → {"status":"pending"}, {"status":"expired"} or {"status":"ok","session":{...}} (once).</summary>
        private async Task LinkPoll(HttpContext ctx)
        {
            var body = await Rest.ReadJson(ctx) as JsonObject ?? new JsonObject();
            string code = Db.Text(body["code"]);
            JsonObject answer;
            lock (links)
            {
                if (code == null || !links.TryGetValue(code, out var link) || link.Secret != Db.Text(body["secret"]))
                    answer = null;
                else if (link.Session != null)
                {
                    links.Remove(code);
                    answer = new JsonObject { ["status"] = "ok", ["session"] = link.Session };
                }
                else if (DateTimeOffset.UtcNow > link.Expires)
                {
                    links.Remove(code);
                    answer = new JsonObject { ["status"] = "expired" };
                }
                else answer = new JsonObject { ["status"] = "pending" };
            }
            if (answer == null) await Rest.Json(ctx, 404, new JsonObject { ["error"] = "unknown code" });
            else await Rest.Json(ctx, 200, answer);
        }

        /// <summary>What the site's link page does once the browser is signed in: {code} with the browser's
        /// bearer token hands a fresh session of that user to the waiting game.</summary>
        private async Task LinkConfirm(HttpContext ctx)
        {
            string userId = auth.UserId(ctx);
            var body = await Rest.ReadJson(ctx) as JsonObject ?? new JsonObject();
            string code = Db.Text(body["code"]);
            if (userId == null)
            {
                await Rest.Json(ctx, 401, new JsonObject { ["error"] = "sign in first" });
                return;
            }
            bool ok;
            lock (links)
            {
                ok = code != null && links.TryGetValue(code, out var link) && DateTimeOffset.UtcNow <= link.Expires;
                if (ok) links[code].Session = auth.Session(userId);
            }
            await Rest.Json(ctx, ok ? 200 : 404, new JsonObject { ["ok"] = ok });
        }
    }
}
