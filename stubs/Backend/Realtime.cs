// Stand-in for Supabase Realtime (the Phoenix socket at /realtime/v1/websocket and its HTTP
// broadcast API) and for the site's own live server (/live/room/<id>, /live/user/<id>, /live/poke),
// which speaks the same Phoenix messages and lets a newer connection of a player replace the older.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Backend
{
    /// <summary>Socket members, the topics they joined, and the live server's one-connection-per-player rule.</summary>
    public sealed class Realtime
    {
        /// <summary>The close code the live server sends to a connection replaced by a newer one.</summary>
        public const int ReplacedCloseCode = 4001;

        /// <summary>One open socket.</summary>
        private sealed class Member
        {
            public WebSocket Ws;
            public string Session;
            public readonly HashSet<string> Topics = new HashSet<string>();
            public readonly HashSet<string> SelfTopics = new HashSet<string>();
            public readonly HashSet<string> AckTopics = new HashSet<string>();
            private readonly SemaphoreSlim sending = new SemaphoreSlim(1, 1);

            public async Task Send(string text)
            {
                await sending.WaitAsync();
                try
                {
                    if (Ws.State == WebSocketState.Open)
                        await Ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
                }
                catch (Exception) { }
                finally { sending.Release(); }
            }

            public async Task Close(int code, string reason)
            {
                await sending.WaitAsync();
                try
                {
                    if (Ws.State == WebSocketState.Open || Ws.State == WebSocketState.CloseReceived)
                        await Ws.CloseOutputAsync((WebSocketCloseStatus)code, reason, CancellationToken.None);
                }
                catch (Exception) { }
                finally { sending.Release(); }
            }
        }

        private readonly object gate = new object();
        private readonly List<Member> members = new List<Member>();
        private readonly Dictionary<string, Member> liveOwners = new Dictionary<string, Member>();
        private readonly Auth auth;

        public Realtime(Auth auth)
        {
            this.auth = auth;
        }

        public void Map(WebApplication app)
        {
            app.Map("/realtime/v1/websocket", ctx => Serve(ctx, null, null));
            app.Map("/live/room/{id}", ctx => Serve(ctx, "room/" + ctx.Request.RouteValues["id"], null));
            app.Map("/live/user/{id}", ctx => Serve(ctx, "user/" + ctx.Request.RouteValues["id"],
                "realtime:user:" + ctx.Request.RouteValues["id"]));
            app.MapPost("/realtime/v1/api/broadcast", ApiBroadcast);
            app.MapPost("/live/poke", Poke);
        }

        /// <summary>Send one broadcast event to every member of a topic but the sender.</summary>
        public int Broadcast(string topic, string ev, JsonNode payload)
        {
            var msg = Message(topic, "broadcast", new JsonObject { ["type"] = "broadcast", ["event"] = ev, ["payload"] = payload?.DeepClone() }, null, null);
            return Relay(topic, msg, null);
        }

        private int Relay(string topic, string text, Member from)
        {
            List<Member> to;
            lock (gate)
                to = members.Where(m => m.Topics.Contains(topic) && (m != from || m.SelfTopics.Contains(topic))).ToList();
            foreach (var m in to) _ = m.Send(text);
            return to.Count;
        }

        /// <summary>One socket's life. <paramref name="liveKey"/> is set on the live server's paths, where a
        /// newer connection of the same player replaces this one; <paramref name="autoTopic"/> is joined at once.</summary>
        private async Task Serve(HttpContext ctx, string liveKey, string autoTopic)
        {
            if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
            var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            var me = new Member { Ws = ws, Session = ctx.Request.Query["s"].ToString() };
            if (autoTopic != null) me.Topics.Add(autoTopic);
            string owner = null;
            Member old = null;
            lock (gate)
            {
                members.Add(me);
                if (liveKey != null)
                {
                    owner = liveKey + "/" + (auth.UserIdOf(ctx.Request.Query["t"].ToString()) ?? me.Session);
                    liveOwners.TryGetValue(owner, out old);
                    liveOwners[owner] = me;
                }
            }
            if (old != null)
            {
                // The same player somewhere else: tell the old connection it was replaced. A reconnect
                // of the same session just drops the stale socket.
                if (old.Session != me.Session)
                {
                    await old.Send("{\"t\":\"replaced\"}");
                    await old.Close(ReplacedCloseCode, "replaced");
                }
                else await old.Close((int)WebSocketCloseStatus.NormalClosure, "reconnected");
            }

            var stopping = ctx.RequestServices.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping;
            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted, stopping))
            {
                try
                {
                    var buffer = new byte[16 * 1024];
                    var whole = new MemoryStream();
                    while (ws.State == WebSocketState.Open)
                    {
                        var r = await ws.ReceiveAsync(buffer, cts.Token);
                        if (r.MessageType == WebSocketMessageType.Close)
                        {
                            await me.Close((int)WebSocketCloseStatus.NormalClosure, "bye");
                            break;
                        }
                        whole.Write(buffer, 0, r.Count);
                        if (!r.EndOfMessage) continue;
                        string text = Encoding.UTF8.GetString(whole.ToArray());
                        whole.SetLength(0);
                        await Handle(me, text);
                    }
                }
                catch (Exception) { }
            }
            lock (gate)
            {
                members.Remove(me);
                if (owner != null && liveOwners.TryGetValue(owner, out var cur) && cur == me) liveOwners.Remove(owner);
            }
        }

        /// <summary>One Phoenix message: join, leave, heartbeat or broadcast.</summary>
        private async Task Handle(Member me, string text)
        {
            JsonObject msg;
            try { msg = JsonNode.Parse(text) as JsonObject; }
            catch (JsonException) { return; }
            if (msg == null) return;
            string topic = Db.Text(msg["topic"]), ev = Db.Text(msg["event"]);
            var payload = msg["payload"] as JsonObject ?? new JsonObject();
            // Any other event, presence included, is ignored here with no reply, whereas Supabase
            // Realtime tracks and syncs presence for a channel.
            switch (ev)
            {
                case "phx_join":
                    // A join is accepted for any topic without checking the access token, whereas
                    // Supabase Realtime refuses a private channel that the token's user may not
                    // join.
                    lock (gate)
                    {
                        me.Topics.Add(topic);
                        if (payload["config"]?["broadcast"]?["self"]?.GetValueKind() == JsonValueKind.True) me.SelfTopics.Add(topic);
                        if (payload["config"]?["broadcast"]?["ack"]?.GetValueKind() == JsonValueKind.True) me.AckTopics.Add(topic);
                    }
                    // The join reply lists no postgres_changes subscriptions, and this stub never
                    // sends database change events, unlike Supabase Realtime, which streams the
                    // row changes that a channel's join config asks for.
                    await Reply(me, msg, new JsonObject { ["postgres_changes"] = new JsonArray() });
                    break;
                case "phx_leave":
                    lock (gate)
                    {
                        me.Topics.Remove(topic);
                        me.SelfTopics.Remove(topic);
                        me.AckTopics.Remove(topic);
                    }
                    await Reply(me, msg, new JsonObject());
                    break;
                case "heartbeat":
                case "access_token":
                    await Reply(me, msg, new JsonObject());
                    break;
                case "broadcast":
                    bool joined, ack;
                    lock (gate)
                    {
                        joined = me.Topics.Contains(topic);
                        ack = me.AckTopics.Contains(topic);
                    }
                    if (!joined) return;
                    Relay(topic, Message(topic, "broadcast", payload.DeepClone(), null, null), me);
                    if (ack) await Reply(me, msg, new JsonObject());
                    break;
            }
        }

        private static Task Reply(Member me, JsonObject msg, JsonObject response) =>
            me.Send(Message(Db.Text(msg["topic"]), "phx_reply",
                new JsonObject { ["status"] = "ok", ["response"] = response }, msg["ref"], msg["join_ref"]));

        private static string Message(string topic, string ev, JsonNode payload, JsonNode reference, JsonNode joinRef) =>
            new JsonObject
            {
                ["topic"] = topic,
                ["event"] = ev,
                ["payload"] = payload,
                ["ref"] = reference?.DeepClone(),
                ["join_ref"] = joinRef?.DeepClone(),
            }.ToJsonString(Db.JsonOptions);

        /// <summary>POST /realtime/v1/api/broadcast: {"messages":[{"topic","event","payload"}]} to the topics' members.</summary>
        private async Task ApiBroadcast(HttpContext ctx)
        {
            // No apikey or authorization is checked on this endpoint, unlike Supabase's broadcast
            // API, which refuses requests that lack a valid key.
            var body = await Rest.ReadJson(ctx) as JsonObject;
            foreach (var m in (body?["messages"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                Broadcast("realtime:" + Db.Text(m["topic"]), Db.Text(m["event"]), m["payload"]);
            ctx.Response.StatusCode = 202;
        }

        /// <summary>POST /live/poke {"to","k"}: a poke to one user's personal socket.</summary>
        private async Task Poke(HttpContext ctx)
        {
            var body = await Rest.ReadJson(ctx) as JsonObject ?? new JsonObject();
            int n = Broadcast("realtime:user:" + Db.Text(body["to"]), "poke", new JsonObject { ["k"] = Db.Text(body["k"]) });
            await Rest.Json(ctx, 200, new JsonObject { ["delivered"] = n });
        }
    }
}
