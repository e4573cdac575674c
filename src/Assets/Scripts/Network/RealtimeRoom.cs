using System;
using UnityEngine;

namespace NorsaVia.Network
{
    /// <summary>
    /// A Phoenix WebSocket to Supabase Realtime, joined to one room topic. The room topic is the
    /// authoritative one, plus a personal topic for pokes. Inbound changes arrive as broadcasts,
    /// so nobody waits on the one-minute poll. The poll stays as the safety net, and the broadcast
    /// carries only "a row was written", never the data itself.
    /// </summary>
    public class RealtimeRoom : MonoBehaviour
    {
        public static RealtimeRoom Instance { get; private set; }
        public event Action<string, string> OnBroadcast;     // event name, payload JSON
        public static event Action<string> OnPoke;           // poke kind

        /// <summary>True once this device has been replaced by a newer instance of itself:
        /// the same person opened this room somewhere else. This instance stops reconnecting
        /// until PlayHereInstead is called.</summary>
        public static bool Replaced { get; private set; }
        public static event Action OnReplaced;

        /// <summary>Another instance of this player took over the connection. Called through
        /// the socket sink when the server reports the takeover.</summary>
        private void MarkReplaced()
        {
            if (Replaced) return;
            Replaced = true;
            wantOpen = false;
            Joined = false;
            downSince = -1f;
            reconnectAt = reopenUserAt = -1f;
            Debug.Log("[Realtime] replaced by a newer instance of this player");
            OnReplaced?.Invoke();
        }

        /// <summary>Take the room back from the other place: rejoin under a fresh session id.</summary>
        public void PlayHereInstead()
        {
            Replaced = false;
            if (hub != null) hub.Session = Guid.NewGuid().ToString("N").Substring(0, 24);
            if (!string.IsNullOrEmpty(roomId))
            {
                var room = roomId;          // Join() calls Leave() first, which clears roomId
                Join(room);
            }
        }

        /// <summary>True once the socket has joined the room topic, i.e. broadcasts are live.
        /// Callers gate their reliance on realtime behind this and keep the poll going.</summary>
        public bool Joined { get; private set; }

        /// <summary>Broadcast events sent and received since launch (debug readout).</summary>
        public static int SentTotal, ReceivedTotal;

        /// <summary>Is realtime delivering right now.</summary>
        public static bool IsLive => Instance != null && Instance.Joined;

        /// <summary>Seconds this room has been down, or 0. Only ever counts from somewhere that was
        /// up, and is 0 for a replaced instance or one that does not want the room open.</summary>
        public static float DownSeconds =>
            Instance == null || Replaced || !Instance.wantOpen || !(Instance.downSince >= 0f)
                ? 0f : Time.unscaledTime - Instance.downSince;

        /// <summary>Every channel join this launch. Tests read this to see a reconnect happened.</summary>
        public static int JoinCount => Instance == null ? 0 : Instance.joinCount;

        /// <summary>True when a live server URL is configured instead of talking to Supabase directly.</summary>
        private static bool OwnServer => !string.IsNullOrEmpty(SupabaseClient.Instance?.LiveUrl);

        private bool everJoined, nudgedThisOutage;
        private float downSince = -1f, closedAtRealtime = -1f;
        private float lastForcedAt = -100f;
        private int joinCount;

        /// <summary>Reconnect backoff steps, jittered per attempt. Both WebSockets - the room
        /// channel and the poke channel - ride the same step.</summary>
        public static readonly float[] ReconnectWaits = { 2f, 3f, 5f, 8f, 12f };
        private int reconnectAttempt;

        void Awake()
        {
            Instance = this;
            gameObject.name = "RealtimeRoom";
        }

        /// <summary>Connect and join the topic for this room's task.</summary>
        public void Join(string room)
        {
            Leave();
            roomId = room;
            topic = "realtime:room:" + room;
            wantOpen = true;
            reconnectAttempt = 0;

            // A replaced instance remembers the room but does not dial again.
            if (Replaced) return;
            Open();
        }

        /// <summary>Leave cleanly and drop the socket.</summary>
        public void Leave()
        {
            wantOpen = false;
            Joined = false;
            downSince = -1f;
            reconnectAt = -1f;
            if (!string.IsNullOrEmpty(topic) && joinRef != null)
                Send("{\"topic\":\"" + topic + "\",\"event\":\"phx_leave\",\"payload\":{},\"ref\":\""
                     + NextRef() + "\",\"join_ref\":\"" + joinRef + "\"}");
            SockClose(RoomSlot);
            SockClose(UserSlot);
            roomId = topic = joinRef = null;
        }

        /// <summary>The two Phoenix channels ride separate socket slots: the room channel and the
        /// personal poke channel. Dials go through the SocketHub, which owns the session id.</summary>
        private const int RoomSlot = 0, UserSlot = 1;

        /// <summary>Whether the native socket path is in use.</summary>
        private static readonly bool NativeOn = true;

        // One id for this play session. It is an in-memory value: re-entering the room, or a
        // reconnect, keeps it.
        private static readonly string SessionId = Guid.NewGuid().ToString("N").Substring(0, 24);

        private SocketHub hub;

        private SocketHub Hub => hub ??= new SocketHub(
            () => new ClientWebSocketConnection(),
            new Sink(this)) { Session = SessionId };

        private void SockOpen(int slot, string url)
        {
            if (NativeOn) Hub.Open(slot, url);
        }

        private int SockSend(int slot, string text)
        {
            if (!NativeOn || hub == null) return 0;
            return hub.Send(slot, text);
        }

        private void SockClose(int slot)
        {
            if (hub != null) hub.Close(slot);
        }

        /// <summary>Relays socket events from the hub to this room's callbacks, passing the
        /// slot number as text.</summary>
        private sealed class Sink : ISocketSink
        {
            private readonly RealtimeRoom r;
            public Sink(RealtimeRoom r) => this.r = r;
            public void SocketOpen(int slot) => r.OnSocketOpen(slot.ToString());
            public void SocketMessage(string text) => r.OnSocketMessage(text);
            public void SocketClosed(int slot) => r.OnSocketClosed(slot.ToString());
            public void SocketReplaced() => r.MarkReplaced();
        }

        // --- internals ---

        private string roomId, topic, joinRef;
        private int refCounter = 1;
        private float nextHeartbeat;
        private bool wantOpen;
        private float reconnectAt = -1f, hbSentAt = -1f, reopenUserAt = -1f;
        private string userTopic;
        private float lastInbound;          // any message at all, so a silent socket can be told apart

        private void Open()
        {
            var sb = SupabaseClient.Instance;
            if (sb == null || !sb.IsConfigured || string.IsNullOrEmpty(roomId)) return;

            if (OwnServer)
            {
                if (!sb.IsAuthenticated) { reconnectAt = Time.unscaledTime + 3f; return; }
                string q = "?t=" + Uri.EscapeDataString(sb.AuthToken);
                SockOpen(RoomSlot, sb.LiveUrl + "/room/" + roomId + q);
                if (!string.IsNullOrEmpty(sb.UserId))
                    SockOpen(UserSlot, sb.LiveUrl + "/user/" + sb.UserId + q);
                return;
            }

            string host = sb.SupabaseUrl.Replace("https://", "wss://").Replace("http://", "ws://");
            SockOpen(RoomSlot, host + "/realtime/v1/websocket?apikey=" + sb.AnonKey + "&vsn=1.0.0");
        }

        private string NextRef() => (refCounter++).ToString();
        private static string Esc(string s) => (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");

        // --- socket callbacks ---

        /// <summary>A dial resolved: join this channel's topic. Slot 1 is the personal poke
        /// socket, which only needs its topic remembered.</summary>
        public void OnSocketOpen(string slot)
        {
            var sb = SupabaseClient.Instance;
            if (slot == "1") { userTopic = "realtime:user:" + sb?.UserId; return; }
            // The join payload carries the access token, or the anon key when signed out.
            string tok = sb != null && !string.IsNullOrEmpty(sb.AuthToken) ? sb.AuthToken : sb?.AnonKey;
            joinRef = NextRef();
            Send("{\"topic\":\"" + topic + "\",\"event\":\"phx_join\",\"payload\":{"
                 + "\"config\":{\"broadcast\":{\"self\":false,\"ack\":false},"
                 + "\"presence\":{\"key\":\"\"},\"postgres_changes\":[],\"private\":false},"
                 + "\"access_token\":\"" + Esc(tok) + "\"},\"ref\":\"" + joinRef
                 + "\",\"join_ref\":\"" + joinRef + "\"}");
            nextHeartbeat = Time.unscaledTime + 10f;
            lastInbound = Time.unscaledTime;   // silence is measured from connect, not from scene load

            if (!OwnServer && sb != null && !string.IsNullOrEmpty(sb.UserId))
            {
                userTopic = "realtime:user:" + sb.UserId;
                Send("{\"topic\":\"" + userTopic + "\",\"event\":\"phx_join\",\"payload\":{"
                     + "\"config\":{\"broadcast\":{\"self\":false},"
                     + "\"presence\":{\"key\":\"\"},\"postgres_changes\":[],\"private\":false},"
                     + "\"access_token\":\"" + Esc(tok) + "\"},\"ref\":\"" + NextRef()
                     + "\",\"join_ref\":\"" + NextRef() + "\"}");
            }
        }

        /// <summary>One poke out, to one friend's personal topic. Fire-and-forget, like every
        /// other call here.</summary>
        public static void Poke(string targetUserId, string kind)
        {
            var sb = SupabaseClient.Instance;
            if (sb == null || string.IsNullOrEmpty(targetUserId)) return;

            // Behind our own server the same delivery is a plain POST to its poke endpoint.
            if (OwnServer)
            {
                string has = sb.LiveUrl.Replace("wss://", "https://").Replace("ws://", "http://");
                sb.PostJson(has + "/poke", "{\"to\":\"" + Esc(targetUserId) + "\",\"k\":\"" + Esc(kind) + "\"}",
                    _ => { }, _ => { });
                return;
            }

            string body = "{\"messages\":[{\"topic\":\"user:" + Esc(targetUserId)
                        + "\",\"event\":\"poke\",\"payload\":{\"k\":\"" + Esc(kind) + "\"}}]}";
            sb.PostJson(sb.SupabaseUrl + "/realtime/v1/api/broadcast", body, _ => { }, _ => { });
        }

        public void OnSocketClosed(string slot)
        {
            // The poke channel is a bonus: losing it costs nothing, and every job it does has a
            // poll under it. It reopens on its own and never touches Joined or the room backoff.
            if (slot == "1")
            {
                if (wantOpen && Joined) reopenUserAt = Time.unscaledTime + 5f;
                return;
            }
            Joined = false;
            if (wantOpen) ScheduleReconnect();
        }

        private void ScheduleReconnect()
        {
            if (everJoined && downSince < 0f) downSince = Time.unscaledTime;
            closedAtRealtime = Time.realtimeSinceStartup;
            reconnectAt = Time.unscaledTime + NetPolicy.WaitFor(ReconnectWaits, reconnectAttempt++, UnityEngine.Random.value);
        }

        /// <summary>The backstop for a socket that looks open while requests keep failing. Recovery is
        /// drop, reconnect, clean join, with the attempt backed off and jittered.</summary>
        private void ForceReconnect()
        {
            lastForcedAt = Time.unscaledTime;
            Debug.Log("[Realtime] requests keep failing: dropping the channel and reconnecting");
            Joined = false;
            SockClose(RoomSlot);
            SockClose(UserSlot);
            if (wantOpen) { reconnectAttempt = 0; ScheduleReconnect(); }
        }

        /// <summary>A router message: broadcast or join reply.</summary>
        public void OnSocketMessage(string json)
        {
            lastInbound = Time.unscaledTime;    // reset per message

            string ev = Field(json, "\"event\":\"");

            if (ev == "phx_reply")
            {
                if (json.Contains("\"ref\":\"" + joinRef + "\"") && json.Contains("\"status\":\"ok\""))
                {
                    Joined = true;
                    everJoined = true;
                    downSince = -1f;
                    joinCount++;
                    reconnectAttempt = 0;
                    nudgedThisOutage = false;
                    Debug.Log("[Realtime] joined " + topic);
                }
                else if (json.Contains("\"status\":\"error\""))
                {
                    Debug.LogWarning("[Realtime] " + json);
                }
                return;
            }

            if (ev != "broadcast") return;
            ReceivedTotal++;

            // The user topic carries nothing from the server but pokes.
            if (userTopic != null && json.Contains("\"topic\":\"" + userTopic + "\""))
            {
                string k = Field(json, "\"k\":\"");
                if (k != null) OnPoke?.Invoke(k);
                return;
            }

            // {"topic":...,"event":"broadcast","payload":{"type":"broadcast","event":"room","payload":{...}}}
            int outer = json.IndexOf("\"payload\":{", StringComparison.Ordinal);
            if (outer < 0) return;
            string body = json.Substring(outer + 10);
            string evName = Field(body, "\"event\":\"");
            int inner = body.IndexOf("\"payload\":", StringComparison.Ordinal);
            if (evName == null || inner < 0) return;

            string payload = Balanced(body, inner + 10);
            if (payload != null) OnBroadcast?.Invoke(evName, payload);
        }

        /// <summary>Send one broadcast event on the room topic. Best effort: false while not joined,
        /// and callers always keep their poll running, so a failed send only costs a latency bonus.</summary>
        public bool Broadcast(string evName, string payloadJson)
        {
            if (!Joined) return false;
            bool sent = Send("{\"topic\":\"" + topic + "\",\"event\":\"broadcast\",\"payload\":{"
                 + "\"type\":\"broadcast\",\"event\":\"" + evName + "\",\"payload\":" + payloadJson
                 + "},\"ref\":\"" + NextRef() + "\",\"join_ref\":\"" + joinRef + "\"}");
            if (sent) SentTotal++;
            return sent;
        }

        private bool Send(string text) => SockSend(RoomSlot, text) == 1;

        private void OnApplicationQuit()
        {
            if (wantOpen) Leave();
        }

        private void Update()
        {
            // Drain inbound socket events on the main thread before the tick.
            if (hub != null) hub.Pump();

            // Once the first app-level response lands after the socket dropped, pull the pending
            // reconnect forward to a random point 50-400 ms out - only when more than 300 ms is
            // left, and never firing immediately, so clients do not all redial at once.
            if (wantOpen && !Joined && reconnectAt > 0f && !nudgedThisOutage && closedAtRealtime >= 0f
                && NetHealth.State.LastOkAt > closedAtRealtime
                && (reconnectAt - Time.unscaledTime) > 0.3f)
            {
                nudgedThisOutage = true;
                reconnectAt = Time.unscaledTime + UnityEngine.Random.Range(0.05f, 0.4f);
            }

            if (Joined && Time.unscaledTime - lastForcedAt > 20f
                && NetHealth.State.Failing(Time.realtimeSinceStartup, 8f, 20f))
                ForceReconnect();

            if (wantOpen && reconnectAt > 0f && Time.unscaledTime >= reconnectAt)
            {
                reconnectAt = -1f;
                Open();
            }
            if (reopenUserAt > 0f && Time.unscaledTime >= reopenUserAt)
            {
                reopenUserAt = -1f;
                var sb = SupabaseClient.Instance;
                if (wantOpen && OwnServer && sb != null && sb.IsAuthenticated)
                    SockOpen(UserSlot, sb.LiveUrl + "/user/" + sb.UserId + "?t=" + Uri.EscapeDataString(sb.AuthToken));
            }

            // A heartbeat already out and nothing back since it went: after 4 s of silence the
            // socket is treated as dead. Reconnect, and count the outage from when it went silent.
            if (Joined && hbSentAt > 0f && lastInbound < hbSentAt && Time.unscaledTime - hbSentAt > 4f)
            {
                hbSentAt = -1f;
                if (downSince < 0f) downSince = Time.unscaledTime - 4f;
                ForceReconnect();
            }

            if (Joined && Time.unscaledTime >= nextHeartbeat)
            {
                nextHeartbeat = Time.unscaledTime + 10f;
                hbSentAt = Time.unscaledTime;
                if (OwnServer) SockSend(UserSlot, "{\"topic\":\"phoenix\",\"event\":\"heartbeat\",\"payload\":{},\"ref\":\"0\"}");
                Send("{\"topic\":\"phoenix\",\"event\":\"heartbeat\",\"payload\":{},\"ref\":\""
                     + NextRef() + "\"}");
            }
        }

        private static string Field(string json, string key)
        {
            int i = json.IndexOf(key, StringComparison.Ordinal);
            if (i < 0) return null;
            i += key.Length;
            int end = json.IndexOf('"', i);
            return end < 0 ? null : json.Substring(i, end - i);
        }

        private static string Balanced(string s, int i)
        {
            while (i < s.Length && s[i] != '{') i++;
            int depth = 0; bool inStr = false;
            for (int k = i; k < s.Length; k++)
            {
                char c = s[k];
                if (inStr) { if (c == '\\') k++; else if (c == '"') inStr = false; continue; }
                if (c == '"') inStr = true;
                else if (c == '{') depth++;
                else if (c == '}') { depth--; if (depth == 0) return s.Substring(i, k - i + 1); }
            }
            return null;
        }
    }
}
