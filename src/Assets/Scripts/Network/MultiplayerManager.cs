/*
 * Keeps the local player in sync with the other players in a shared room, using a Supabase backend
 * and a realtime broadcast channel. JoinRoom resets the per-room state, writes presence and starts
 * four coroutines: one writes the local position, and the others poll presence, chat and
 * furniture. LeaveRoom stops them and removes the remote avatars, pets and blocked tiles. While
 * the channel is joined, OnLiveMessage handles movement, chat, pet and nudge broadcasts, and the
 * poll loops stretch to long safety intervals; without the channel they poll at short intervals.
 * Chat from either route goes through ProcessChatRows, whose seen-maps filter duplicates, and
 * Update watches for wake-ups and reconnects to force fresh presence and catch-up polls.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using NorsaVia.Chat;
using NorsaVia.Room;

namespace NorsaVia.Network
{
    /// <summary>
    /// Core multiplayer manager. Handles room joining, position writes, polling and the
    /// live broadcast channel.
    /// </summary>
    public class MultiplayerManager : MonoBehaviour
    {
        /// <summary>
        /// Backend client for presence, chat, furniture and room reads; most methods return early
        /// while it is unset.
        /// </summary>
        [SerializeField] private SupabaseClient supabase;
        /// <summary>
        /// Target for remote chat bubbles; chat polling, ProcessChatRows and mute handling do
        /// nothing while it is unset.
        /// </summary>
        [SerializeField] private ChatManager chatManager;

        /// <summary>
        /// Set through SetLocalPlayer after spawning; presence writes and position ticks are
        /// skipped while it is null, and the room keeper is asked from the origin instead.
        /// </summary>
        private Player.PlayerController localPlayer;
        // Remote players only ever block their current tile, tracked here.
        private readonly Dictionary<string, Vector2Int> remoteTiles = new Dictionary<string, Vector2Int>();
        private Furniture.FurniturePlacement furniturePlacement;
        private string currentRoomId;
        /// <summary>
        /// Chat cursor: the highest chat row id seen in this room, passed to GetChatSince; JoinRoom
        /// resets it to 0 and after that it only moves up.
        /// </summary>
        private long lastChatId;
        /// <summary>
        /// Time.time of the last presence upsert start; a failed write sets it to -1000 so the next
        /// heartbeat check is due at once.
        /// </summary>
        private float lastWriteTime;
        /// <summary>
        /// Position sent with the last presence upsert; JoinRoom sets it to infinity so the first
        /// distance check always counts as moved.
        /// </summary>
        private Vector3 lastWrittenPos;
        private bool isActive;

        // --- Live updates. While the channel is joined, movement is sent only on change and
        //     polls become rare background syncs; with the channel down everything reverts to
        //     plain polling. ---
        private readonly Dictionary<string, RemotePlayer> remotePlayers = new Dictionary<string, RemotePlayer>();
        private readonly Dictionary<string, float> lastLiveMove = new Dictionary<string, float>(); // last Time.time a live move/at/hb arrived, per user
        private float lastRecoveredAt = -100f;    // last recovery (debounce double triggers)
        private float lastLiveBeat = -100f;       // last heartbeat this player sent on the live channel
        // Remember when the poll showed a line, so a late live copy of it is not shown again.
        private readonly Dictionary<string, float> dbChatSeen = new Dictionary<string, float>();
        // Remember when a line arrived live, so the poll does not show it a second time.
        private readonly Dictionary<string, float> liveChatSeen = new Dictionary<string, float>();
        // Last time a live message from a not-yet-known user triggered a presence poll.
        private readonly Dictionary<string, float> unknownNudgeAt = new Dictionary<string, float>();
        /// <summary>
        /// Last position other clients were told about, either a standing spot or the end of a
        /// path; starting at infinity makes the first settled tick send an at message.
        /// </summary>
        private Vector3 lastLivePos = Vector3.positiveInfinity;
        /// <summary>
        /// Facing included in the last at message, compared on each write tick to catch turns made
        /// without moving.
        /// </summary>
        private int lastSentFacing = -1;
        /// <summary>
        /// Set by here messages, live messages from unknown users, wake-ups and recovery; it makes
        /// the presence poll loop cut its wait short.
        /// </summary>
        private bool presenceNudged;
        // Announce "here" once per visit.
        private bool saidHere;
        /// <summary>
        /// Wall-clock time of the previous Update, used to measure the frame gap passed to
        /// PresenceWake.IsWake.
        /// </summary>
        private System.DateTime lastFrameUtc = System.DateTime.UtcNow;
        /// <summary>
        /// presenceInFlight and presenceStartedAt keep a single presence upsert outstanding; an
        /// upsert older than 40s no longer blocks a new one.
        /// </summary>
        private bool presenceInFlight;
        private bool presenceDirty;
        private float presenceStartedAt;
        /// <summary>
        /// Time.time before which unforced presence writes are deferred after a failed upsert; a
        /// forced write clears it.
        /// </summary>
        private float presenceRetryAt;
        /// <summary>
        /// Set on recovery so the chat loop skips the rest of its wait and polls once.
        /// </summary>
        private bool chatCatchUp;
        /// <summary>
        /// Together with lastJoinCount, separates a rejoin of the live channel in this room, which
        /// counts as a recovery, from the first join after JoinRoom.
        /// </summary>
        private bool joinedOnceThisRoom;
        private int lastJoinCount;
        private bool prevReconnecting;
        /// <summary>
        /// Created on the first line routed through the outbox, and bound to this manager only
        /// once.
        /// </summary>
        private ChatOutbox outbox;
        private RealtimeRoom live;
        /// <summary>
        /// Holds users who broadcast bye until Update removes those that TakeDue returns; other
        /// live messages from a user are reported to it through Heard.
        /// </summary>
        private readonly ByeGrace byeGrace = new ByeGrace();
        /// <summary>
        /// Seconds between ticks of PositionWriteLoop; the live and polled write rules are both
        /// checked on every tick.
        /// </summary>
        private const float POSITION_WRITE_INTERVAL = 0.3f;
        // A window that wakes from sleep must not instantly drop everyone it couldn't hear
        // about while suspended. Stale-drops are a no-op inside this grace window.
        private System.DateTime graceUntilUtc = System.DateTime.MinValue;
        /// <summary>
        /// Handles of the four per-room coroutines, kept so LeaveRoom can stop them.
        /// </summary>
        private Coroutine positionWriteLoop;
        private Coroutine positionPollLoop;
        private Coroutine chatPollLoop;
        private Coroutine furniturePollLoop;
        /// <summary>
        /// Optional NPC hook, told about joins, leaves and every local chat line.
        /// </summary>
        private NPCResponder npcResponder;
        private const float LIVE_PRESENCE_POLL = 30f;   // safety net for anything the channel missed
        private const float LIVE_CHAT_POLL = 20f;       // safety net for missed chat lines
        private const float LIVE_FURNITURE_POLL = 60f;  // safety net for missed rearrangements
        /// <summary>
        /// While live, presence is rewritten at least this often; the non-live branch uses
        /// HEARTBEAT_INTERVAL instead.
        /// </summary>
        private const float LIVE_HEARTBEAT = 8f;        // presence re-write interval while live
        /// <summary>
        /// While live, if no other at message went out, a standing player resends at and a walking
        /// one sends hb this often.
        /// </summary>
        private const float LIVE_BEAT = 5f;             // live-channel heartbeat

        // How long a live move keeps a user counted as present even when their presence row is stale.
        private const float HEARD_WINDOW = 15f;
        // Presence polling backs off on failures, same policy as every other poll loop.
        private const float POSITION_POLL_INTERVAL = 1.5f;
        /// <summary>
        /// Caps passed to NetPolicy.PollInterval along with each base interval; the live branches
        /// pass caps of 60s for presence and chat and 120s for furniture.
        /// </summary>
        private const float POSITION_POLL_CAP = 10f;
        private const float CHAT_POLL_INTERVAL = 1f;
        private const float CHAT_POLL_CAP = 15f;
        private const float FURNITURE_POLL_INTERVAL = 5f;
        private const float FURNITURE_POLL_CAP = 30f;
        /// <summary>
        /// A presence row whose last_seen_at is more than 12s old counts as stale; exactly 12s is
        /// still fresh.
        /// </summary>
        private const float STALE_THRESHOLD = 12f;
        /// <summary>
        /// Non-live presence heartbeat: a player standing still is rewritten every 5s.
        /// </summary>
        private const float HEARTBEAT_INTERVAL = 5f;
        /// <summary>
        /// World-space distance below which a position counts as unchanged, both for live at
        /// messages and for non-live presence writes.
        /// </summary>
        private const float POSITION_CHANGE_THRESHOLD = 0.05f;
        /// <summary>
        /// A last_seen_at more than 20s in the future marks its owner as away.
        /// </summary>
        private const double AWAY_AHEAD_SECONDS = 20d;
        /// <summary>
        /// Polled chat rows created more than 30s ago are dropped instead of shown.
        /// </summary>
        private const float MAX_MESSAGE_AGE = 30f;
        /// <summary>
        /// Status line sent with each presence upsert and shown on this player's avatar by other
        /// clients.
        /// </summary>
        private string localStatusText;
        private RoomManager roomManager;
        private bool furnitureNudged;
        /// <summary>
        /// Static, so the daily-cap toast shows at most once per app run, across rooms.
        /// </summary>
        private static bool dailyCapShown;
        /// <summary>
        /// Previous SupabaseClient.PresenceWakeCount, compared on each frame by
        /// PresenceWake.IsWake.
        /// </summary>
        private int lastWakeCount;
        /// <summary>
        /// Counts presence polls so only every tenth one logs, for example polls 1, 11 and 21.
        /// </summary>
        private int presenceLogCounter;
        /// <summary>
        /// Guards the static pet-state subscriptions so repeated joins attach the handlers only
        /// once.
        /// </summary>
        private bool petHooked;

        /// <summary>
        /// For each remote user, the pet field string from their presence row or their last pet
        /// broadcast; pets are spawned only for users who have a RemotePlayer.
        /// </summary>
        private readonly Dictionary<string, string> remotePetFields = new Dictionary<string, string>();
        /// <summary>
        /// Spawned pet actors. Walking pets are keyed by owner id, '/', and the part of the pet
        /// field before the first '|'; staying pets are keyed by owner id, '/', and kind.
        /// </summary>
        private readonly Dictionary<string, Pets.PetActor> pets = new Dictionary<string, Pets.PetActor>();
        /// <summary>
        /// Pets that stay in this room, loaded from room_pets and filtered to known kinds.
        /// </summary>
        private readonly List<RoomPetRow> roomPets = new List<RoomPetRow>();

        /// <summary>
        /// Raised with the raw JSON of each live focus message.
        /// </summary>
        public event System.Action<string> FocusMessage;
        /// <summary>
        /// Raised with a user id when a live here message names them; PlayerGone is raised from
        /// RemoveGone.
        /// </summary>
        public event System.Action<string> PlayerHere;
        public event System.Action<string> PlayerGone;

        /// The room currently joined, null when not in one.
        public string CurrentRoomId { get { return currentRoomId; } }

        /// <summary>
        /// True only when the channel exists and reports Joined; every broadcast is gated on it,
        /// and the poll loops choose their interval from it.
        /// </summary>
        private bool Live
        {
            get { return live != null && live.Joined; }
        }

        public string LocalStatusText
        {
            get { return localStatusText; }
            set { localStatusText = value; }
        }

        /// <summary>True while the live channel is joined.</summary>
        public bool IsLive
        {
            get { return Live; }
        }

        /// <summary>Wire a PlayerController after async-spawn.</summary>
        public void SetLocalPlayer(Player.PlayerController player) => localPlayer = player;
        /// <summary>Wire FurniturePlacement after async-spawn.</summary>
        public void SetFurniturePlacement(Furniture.FurniturePlacement fp) => furniturePlacement = fp;

        /// <summary>Wire RoomManager after async-spawn.</summary>
        public void SetRoomManager(RoomManager rm) => roomManager = rm;
        /// <summary>Wire NPCResponder after async-spawn (since NPC spawn is async).</summary>
        public void SetNPCResponder(NPCResponder responder) => npcResponder = responder;

        /// <summary>
        /// Register the local player in a room and start syncing.
        /// </summary>
        public void JoinRoom(string roomId)
        {
            // A null or empty id leaves any current room untouched.
            if (string.IsNullOrEmpty(roomId)) return;
            NorsaVia.Testing.NreWatch.Tag = "join_room";

            // Rejoining while active first runs the full leave, so the old room's presence, loops
            // and avatars are torn down before the fields below are reset.
            if (isActive)
            {
                LeaveRoom();
            }

            currentRoomId = roomId;
            lastChatId = 0;
            saidHere = false;
            presenceNudged = false;
            presenceInFlight = presenceDirty = false;
            presenceRetryAt = 0f;
            joinedOnceThisRoom = false;
            // The join counter is read before live.Join below, so WatchConnection treats the first
            // change as the initial join rather than a recovery.
            lastJoinCount = RealtimeRoom.JoinCount;
            prevReconnecting = false;
            PrimeChatId(roomId); // before the first poll can land
            lastWriteTime = 0f;
            // Infinity makes the first non-live position check always count as moved.
            lastWrittenPos = Vector3.positiveInfinity;
            isActive = true;

            // Presence is written before the loops start, so other clients see the arrival on
            // their next poll.
            WritePresence();

            // Let the room keeper greet the arriving visitor.
            if (supabase != null)
            {
                // With no local player yet, the keeper is asked from the origin.
                Vector3 at = localPlayer != null ? localPlayer.CurrentPosition : Vector3.zero;
                RequestRoomKeeper(roomId, supabase.UserId, "", "greeting", at.x, at.z);
            }

            // Increment player count
            if (supabase != null)
            {
                // Paired with DecrementPlayerCount in LeaveRoom.
                supabase.IncrementPlayerCount(roomId, null);
            }

            // Live channel: created once, rejoined per room.
            if (live == null)
            {
                // The channel object and the static event subscriptions below are created only
                // once per manager; later joins reuse them, so the handlers are not attached
                // twice.
                GameObject liveObject = new GameObject("RealtimeRoom");
                live = liveObject.AddComponent<RealtimeRoom>();
                live.OnBroadcast += OnLiveMessage;
                Player.PlayerController.PathStarted += OnLocalPathStarted;
                SupabaseClient.FurnitureWritten += () =>
                {
                    // Furniture and profile saves only ping the other clients; a furni ping makes
                    // them poll furniture, and a look ping refreshes that user's outfit.
                    if (Live) live.Broadcast("furni", "{}");
                };
                SupabaseClient.ProfileSaved += () =>
                {
                    if (Live && supabase != null)
                        live.Broadcast("look", "{\"u\":\"" + Esc(supabase.UserId) + "\"}");
                };
            }
            // Join runs on every room entry; WatchConnection counts the resulting joins through
            // RealtimeRoom.JoinCount.
            live.Join(roomId);

            if (!petHooked)
            {
                petHooked = true;
                Pets.PetState.Changed += OnLocalPetChanged;
                Pets.PetState.StaysChanged += OnStaysChanged;
            }
            // Fresh room, fresh pets: drop the old room's before the first sync.
            remotePetFields.Clear();
            roomPets.Clear();
            // LoadRoomPets replies later, so the SyncPets call right after it shows only the local
            // walking pets until the room_pets reply arrives and syncs again.
            LoadRoomPets();
            SyncPets();
            Pets.PetState.LoadFromAccount();

            // Start the loops
            positionWriteLoop = StartCoroutine(PositionWriteLoop());
            positionPollLoop = StartCoroutine(PositionPollLoop());
            chatPollLoop = StartCoroutine(ChatPollLoop());
            furniturePollLoop = StartCoroutine(FurniturePollLoop());

            if (npcResponder != null)
            {
                // Room name for the NPC responder; it is empty when no GameManager or room data is
                // found.
                var gm = FindFirstObjectByType<GameManager>();
                string roomName = gm != null && gm.CurrentRoomData != null ? gm.CurrentRoomData.name : "";
                npcResponder.JoinRoom(roomId, roomName);
            }

            Debug.Log($"[Multiplayer] Joined room: {roomId}");
        }

        public void LeaveRoom()
        {
            // Returns at once when no room is active, so OnDestroy after an explicit leave does
            // nothing.
            if (!isActive) return;
            NorsaVia.Testing.NreWatch.Tag = "leave_room";

            // isActive goes false first, so broadcasts and poll replies that arrive during
            // teardown are ignored.
            isActive = false;

            // Announce departure on the live channel before leaving it.
            if (Live && supabase != null)
                live.Broadcast("bye", "{\"u\":\"" + Esc(supabase.UserId) + "\"}");

            // Disconnect from live channel.
            if (live != null) live.Leave();
            // Per-visit live state is dropped, so a new room starts with no heard users and no
            // pending byes.
            lastLiveMove.Clear();
            byeGrace.Clear();

            // Pet actors here, and remote avatars further down, are destroyed at once rather than
            // faded.
            foreach (Pets.PetActor pet in pets.Values)
                if (pet != null) Destroy(pet.gameObject);
            pets.Clear();
            remotePetFields.Clear();
            roomPets.Clear();

            // Stop loops
            if (positionWriteLoop != null) StopCoroutine(positionWriteLoop);
            if (positionPollLoop != null) StopCoroutine(positionPollLoop);
            if (chatPollLoop != null) StopCoroutine(chatPollLoop);
            if (furniturePollLoop != null) StopCoroutine(furniturePollLoop);

            if (npcResponder != null)
            {
                npcResponder.LeaveRoom();
            }

            // Mark offline, then let the count move.
            if (supabase != null && !string.IsNullOrEmpty(currentRoomId))
            {
                // The keep-alive is pushed with a null room, then the presence row is deleted and
                // the count lowered to match the increment in JoinRoom.
                supabase.PushPresenceKeepAlive(null);
                supabase.DeletePresence(supabase.UserId, currentRoomId, null, null);
                supabase.DecrementPlayerCount(currentRoomId, null);
            }

            foreach (var kv in remotePlayers)
                if (kv.Value != null) Destroy(kv.Value.gameObject);
            remotePlayers.Clear();
            // Iterates over a copy of the keys because UntrackRemoteTile removes entries from
            // remoteTiles.
            foreach (string userId in new List<string>(remoteTiles.Keys))
                UntrackRemoteTile(userId);

            Debug.Log($"[Multiplayer] Left room: {currentRoomId}");
            currentRoomId = null;
        }

        // ---------------- position writes ----------------

        /// <summary>Culture-invariant number for live broadcasts: a de-DE device would
        /// write 1,25 and the receiver's parse would silently drop the decimal.</summary>
        private static string F(float v) => v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Escapes backslashes and double quotes for hand-built JSON strings, and turns newlines
        /// into spaces; null becomes an empty string. For example, say "hi" becomes say \"hi\".
        /// </summary>
        private static string Esc(string s)
            => (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", " ");

        /// <summary>Send the local player's planned path (at most 60 cells) as world x,z pairs.</summary>
        private void OnLocalPathStarted(List<Vector2Int> cells)
        {
            // Runs for each path the local controller starts, and only while the channel is
            // joined.
            if (!Live || roomManager == null || cells == null || supabase == null) return;
            var sb = new System.Text.StringBuilder();
            sb.Append("{\"u\":\"").Append(Esc(supabase.UserId)).Append("\",\"p\":[");
            // At most the first 60 cells are sent, so one payload carries up to 120 numbers: the
            // world x and then the world z of each cell.
            for (int i = 0; i < cells.Count && i < 60; i++)
            {
                Vector3 world = roomManager.GridToWorld(cells[i].x, cells[i].y);
                if (i > 0) sb.Append(',');
                sb.Append(F(world.x)).Append(',').Append(F(world.z));
            }
            sb.Append("]}");
            live.Broadcast("move", sb.ToString());
            // lastLivePos becomes the path's final cell, so once the player stops there the write
            // loop sees no settled-elsewhere change.
            if (cells.Count > 0)
                lastLivePos = roomManager.GridToWorld(cells[cells.Count - 1].x, cells[cells.Count - 1].y);
        }

        /// <summary>
        /// Records what was sent so the write loop can compare against it; the y field carries
        /// world z, and f carries the body direction.
        /// </summary>
        private void SendLiveAt(Vector3 pos)
        {
            lastLivePos = pos;
            lastSentFacing = LocalFacing();
            live.Broadcast("at", "{\"u\":\"" + Esc(supabase.UserId) + "\",\"x\":" + F(pos.x)
                + ",\"y\":" + F(pos.z) + ",\"f\":" + LocalFacing().ToString() + "}");
        }

        // ---------------- chat broadcast ----------------

        public bool BroadcastChat(string userId, string userName, string message, float x, float y, bool late = false, float lateBy = 0f)
        {
            // Returns false when the channel is down, so callers know the line was not delivered
            // live.
            if (!Live) return false;
            // d=1 with a=lateBy marks a late copy; receivers skip it if the same user and text
            // were shown within lateBy + 3 seconds.
            return live.Broadcast("chat", "{\"u\":\"" + Esc(userId) + "\",\"n\":\"" + Esc(userName)
                + "\",\"m\":\"" + Esc(message) + "\",\"x\":" + F(x) + ",\"y\":" + F(y)
                + (late ? ",\"d\":1,\"a\":" + F(lateBy) : "") + "}");
        }

        public bool BroadcastLateChat(string userId, string userName, string message, float x, float y, float lateBy)
            => BroadcastChat(userId, userName, message, x, y, true, lateBy);

        /// <summary>Show a bot's line here and on every live client.</summary>
        public void ShowBotLine(string botId, string botName, string message, float x, float y)
        {
            // Needs a bot id, a message and a current room; otherwise nothing is sent or shown.
            if (string.IsNullOrEmpty(botId) || string.IsNullOrEmpty(message) || string.IsNullOrEmpty(currentRoomId)) return;
            BroadcastChat(botId, botName, message, x, y);
            // Marking the line as seen live stops its stored copy from being shown again if the
            // chat poll returns it within 90s.
            liveChatSeen[botId + "|" + message] = Time.time;
            ProcessChatRows(new[]
            {
                new ChatRow
                {
                    // Id 0 keeps this local row from moving lastChatId, from being recorded in
                    // dbChatSeen and from the live-duplicate check in ProcessChatRows.
                    id = 0,
                    room_id = currentRoomId,
                    user_id = botId,
                    user_name = botName,
                    message = message,
                    pos_x = x,
                    pos_y = y,
                    created_at = System.DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                    is_keeper = botId.StartsWith("room-keeper")
                }
            });
        }

        public bool BroadcastFocus(string json)
        {
            // Returns false when the channel is down or the broadcast fails.
            return Live && live.Broadcast("focus", json);
        }

        public void NudgeJukebox()
        {
            if (Live) live.Broadcast("jukebox", "{}");
        }

        public void NudgePads()
        {
            if (Live) live.Broadcast("pads", "{}");
        }

        /// <summary>
        /// Adopt the newest row older than 30s as the chat cursor before polling for new ones,
        /// so joining never airs a room's old history as though it were just said.
        /// </summary>
        private void PrimeChatId(string roomId)
        {
            // Room ids that are not GUIDs skip priming and start from cursor 0.
            if (supabase == null || !System.Guid.TryParse(roomId, out _)) return;
            // Only rows created before now minus 30s are considered, so lines from the last 30s
            // stay above the cursor and the first poll can still show them, subject to
            // MAX_MESSAGE_AGE.
            System.DateTime windowStart = System.DateTime.UtcNow.AddSeconds(-30d);
            supabase.GetRaw(supabase.SupabaseUrl + "/rest/v1/chat_messages?room_id=eq." + roomId
                + "&created_at=lt." + windowStart.ToString(
                    "yyyy-MM-ddTHH:mm:ss.fffZ",
                    System.Globalization.CultureInfo.InvariantCulture)
                + "&select=id&order=id.desc&limit=1", json =>
                {
                    if (roomId != currentRoomId) return; // rejoined while this was in flight
                    ChatIdList list = null;
                    // JsonUtility cannot parse a bare top-level array, so the reply is wrapped as
                    // the items field; a parse failure leaves the cursor unchanged.
                    try { list = JsonUtility.FromJson<ChatIdList>("{\"items\":" + json + "}"); }
                    catch (System.Exception) { }
                    // The cursor only moves up, so if a poll already passed this id, its higher
                    // value is kept.
                    if (list != null && list.items != null && list.items.Length != 0 && list.items[0].id > lastChatId)
                        lastChatId = list.items[0].id;
                }, null);
        }

        // ---------------- live channel ----------------

        private void OnLiveMessage(string ev, string json)
        {
            // Broadcasts that arrive while no room is active are ignored.
            if (!isActive) return;
            switch (ev)
            {
                case "move":
                {
                    // The path is a flat list x0,z0,x1,z1 and so on; fewer than 2 numbers is
                    // rejected.
                    LiveMove move = JsonUtility.FromJson<LiveMove>(json);
                    if (move == null || move.p == null || move.p.Length < 2) return;
                    byeGrace.Heard(move.u);
                    // A move from a user without an avatar is dropped here, without recording
                    // lastLiveMove or nudging a presence poll, unlike at and hb.
                    if (!remotePlayers.TryGetValue(move.u, out RemotePlayer mover) || mover == null) return;
                    var path = new List<Vector3>();
                    // Pairs are read up to the last complete pair, and an odd trailing number is
                    // ignored; with 5 numbers, i takes 0 and 2, giving two points.
                    for (int i = 0; i + 1 < move.p.Length; i += 2)
                        path.Add(new Vector3(move.p[i], 0f, move.p[i + 1]));
                    mover.SetPath(path);
                    // lastLiveMove marks the user as heard live. This keeps stale presence rows
                    // from dropping them for 15s and stops polls from overriding their position
                    // for 30s.
                    lastLiveMove[move.u] = Time.time;
                    TrackRemoteTile(move.u, path[path.Count - 1]);
                    return;
                }
                case "at":
                {
                    LiveAt at = JsonUtility.FromJson<LiveAt>(json);
                    if (at == null || string.IsNullOrEmpty(at.u)) return;
                    byeGrace.Heard(at.u);
                    // An at from an unknown user still counts as heard, and it asks for a presence
                    // poll so the avatar can be created.
                    if (!remotePlayers.TryGetValue(at.u, out RemotePlayer standing) || standing == null)
                    {
                        lastLiveMove[at.u] = Time.time;
                        NudgeForUnknown(at.u);
                        return;
                    }
                    standing.SetTargetPosition(at.x, at.y);
                    standing.SetFacing(at.f);
                    lastLiveMove[at.u] = Time.time;
                    // Blocks the cell under the reported position and releases the user's previous
                    // cell.
                    TrackRemoteTile(at.u, new Vector3(at.x, 0f, at.y));
                    return;
                }
                case "chat":
                {
                    LiveChat chat = JsonUtility.FromJson<LiveChat>(json);
                    if (chat == null || string.IsNullOrEmpty(chat.m)) return;
                    byeGrace.Heard(chat.u);
                    // Duplicates are matched by user id and exact text, so the same user repeating
                    // the same line inside the window counts as one line.
                    string key = chat.u + "|" + chat.m;
                    if (chat.d == 1)
                    {
                        // A late copy: skip it when the same line was shown recently.
                        float window = chat.a + 3f;
                        // For a late copy with a=4, the window is 7s: the copy is dropped if the
                        // poll or a live copy showed the same line less than 7s ago.
                        if (dbChatSeen.TryGetValue(key, out float dbAt) && Time.time - dbAt < window) return;
                        if (liveChatSeen.TryGetValue(key, out float liveAt) && Time.time - liveAt < window) return;
                    }
                    // Each live line that is shown is recorded, so the chat poll skips its stored
                    // copy for 90s.
                    liveChatSeen[key] = Time.time;
                    // The display name of the sender's avatar takes precedence over the name
                    // carried in the broadcast.
                    if (chat.u != null && remotePlayers.TryGetValue(chat.u, out RemotePlayer speaker)
                        && speaker != null && !string.IsNullOrEmpty(speaker.DisplayName))
                        chat.n = speaker.DisplayName;
                    // The live line becomes an id 0 ChatRow, so it goes through the same filters
                    // and display path as polled rows.
                    var row = new ChatRow
                    {
                        id = 0,
                        room_id = currentRoomId,
                        user_id = chat.u,
                        user_name = chat.n,
                        message = chat.m,
                        pos_x = chat.x,
                        pos_y = chat.y,
                        created_at = System.DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                        is_keeper = chat.u != null && chat.u.StartsWith("room-keeper")
                    };
                    ProcessChatRows(new[] { row });
                    return;
                }
                case "hb":
                {
                    // hb carries only the user id, so it reuses the LiveBye shape.
                    LiveBye beat = JsonUtility.FromJson<LiveBye>(json);
                    if (beat == null || string.IsNullOrEmpty(beat.u)) return;
                    byeGrace.Heard(beat.u);
                    lastLiveMove[beat.u] = Time.time;
                    if (!remotePlayers.ContainsKey(beat.u)) NudgeForUnknown(beat.u);
                    return;
                }
                case "chat_refused":
                    Chat.WordFilter.ServerRefused("refused-live");
                    return;
                case "furni":
                    // This only nudges the furniture loop; the next poll fetches the actual
                    // furniture.
                    furnitureNudged = true;
                    return;
                case "here":
                {
                    // The nudge is set before parsing, so even a malformed here message still
                    // triggers a presence poll.
                    presenceNudged = true;
                    try
                    {
                        LiveBye here = JsonUtility.FromJson<LiveBye>(json);
                        if (here != null && !string.IsNullOrEmpty(here.u))
                        {
                            byeGrace.Heard(here.u);
                            PlayerHere?.Invoke(here.u);
                        }
                    }
                    catch (System.Exception) { }
                    return;
                }
                case "focus":
                    FocusMessage?.Invoke(json);
                    return;
                case "bye":
                {
                    LiveBye bye = JsonUtility.FromJson<LiveBye>(json);
                    // Ids starting with npc- are ignored; a valid bye is queued in byeGrace with
                    // its arrival time instead of removing the avatar at once.
                    if (bye == null || string.IsNullOrEmpty(bye.u) || bye.u.StartsWith("npc-")) return;
                    byeGrace.Said(bye.u, Time.time);
                    return;
                }
                case "pet":
                {
                    LivePet pet = JsonUtility.FromJson<LivePet>(json);
                    if (pet == null || string.IsNullOrEmpty(pet.u)) return;
                    byeGrace.Heard(pet.u);
                    // A null pet field is stored as empty, which SyncPets treats as no walking
                    // pets for that user.
                    remotePetFields[pet.u] = pet.p ?? "";
                    SyncPets();
                    return;
                }
                // Another client changed the room's staying pets, so they are reloaded from
                // room_pets.
                case "pets":
                    LoadRoomPets();
                    return;
                case "look":
                {
                    LiveBye look = JsonUtility.FromJson<LiveBye>(json);
                    if (look != null) byeGrace.Heard(look.u);
                    // Only an existing avatar refreshes its outfit; an unknown user is just marked
                    // as heard.
                    if (look != null && !string.IsNullOrEmpty(look.u)
                        && remotePlayers.TryGetValue(look.u, out RemotePlayer looker) && looker != null)
                        looker.RefreshOutfitNow();
                    return;
                }
                case "jukebox":
                    Audio.JukeboxManager.Instance?.PollNow();
                    return;
                case "pads":
                    Room.LevelTeleporter.Current?.Reload();
                    return;
            }
        }

        /// <summary>Ask for a presence poll when a live message comes from a user not yet known,
        /// at most once every 4s per user.</summary>
        private void NudgeForUnknown(string userId)
        {
            // Example: nudges at t=0 and t=3 for the same user raise one poll request, and another
            // at t=4.5 raises a second one.
            if (!unknownNudgeAt.TryGetValue(userId, out float nudgedAt) || Time.time - nudgedAt > 4f)
            {
                unknownNudgeAt[userId] = Time.time;
                presenceNudged = true;
            }
        }

        /// <summary>The room leader is the present player with the lowest user id.</summary>
        public bool IsRoomLeader()
        {
            // Without a signed-in user id, this client never leads.
            if (supabase == null || string.IsNullOrEmpty(supabase.UserId)) return false;
            foreach (string userId in remotePlayers.Keys)
            {
                // Empty ids, the user id npc-test-friend-001 and room-keeper ids are not counted
                // as competitors.
                if (string.IsNullOrEmpty(userId) || userId == "npc-test-friend-001" || userId.StartsWith("room-keeper"))
                    continue;
                // Ordinal comparison: a local id "b" loses to a remote "a" and returns false, and
                // with no remote players the local player leads. Only users present in
                // remotePlayers are compared.
                if (string.CompareOrdinal(userId, supabase.UserId) < 0) return false;
            }
            return true;
        }

        /// <summary>Find the character body of a user, remote player or news speaker.</summary>
        public Character.Character3DDirect FindCharacter(string userId)
        {
            if (string.IsNullOrEmpty(userId)) return null;
            // Registered avatars are tried first, then every RemotePlayer in the scene by UserId,
            // which also finds objects already removed from the dictionary, such as ones still
            // fading out.
            if (remotePlayers.TryGetValue(userId, out RemotePlayer remote) && remote != null)
                return remote.GetComponent<Character.Character3DDirect>();
            foreach (RemotePlayer rp in Object.FindObjectsByType<RemotePlayer>(FindObjectsSortMode.None))
            {
                if (rp != null && rp.UserId == userId)
                    return rp.GetComponent<Character.Character3DDirect>();
            }
            // News speakers use their anchor NPC; bot lines without an anchor fall back to the
            // character of npc-test-friend-001, and other news speakers get null.
            if (NewsFeed.IsNewsSpeaker(userId))
            {
                Room.NewsAnchorNpc anchor = Room.NewsAnchorNpc.For(userId);
                if (anchor != null) return anchor.Character;
                if (!NewsFeed.IsBotLine(userId)) return null;
                return FindCharacter("npc-test-friend-001");
            }
            return null;
        }

        // ---------------- chat sending ----------------

        public void SendChatMessage(string message, Vector3 worldPos, ChatBubble ownBubble = null)
        {
            if (supabase == null || string.IsNullOrEmpty(currentRoomId)) return;
            // Lines starting with [ are signals such as typing, acts, waves and emotes, and they
            // play no chat sound.
            bool signal = message.StartsWith("[");
            if (!signal) Audio.UISoundManager.Play(Audio.UISound.ChatMessage);
            // Every line goes out live first, whatever its kind; the result decides whether a
            // stored copy is still needed.
            bool broadcast = BroadcastChat(supabase.UserId, supabase.UserName, message, worldPos.x, worldPos.z);
            // A signal line that went out live needs no stored copy.
            if (signal && broadcast) return;
            // Typing signals are never stored, even when the live send failed.
            if (message.StartsWith("[typing]")) return;

            // Lines that ChatOutboxQueue accepts are queued through the outbox, which is told
            // whether the live send succeeded; every other line is posted directly.
            if (ChatOutboxQueue.IsLine(message))
            {
                if (outbox == null)
                {
                    outbox = GetComponent<ChatOutbox>();
                    if (outbox == null) outbox = gameObject.AddComponent<ChatOutbox>();
                    outbox.Bind(supabase, this);
                }
                outbox.Enqueue(currentRoomId, supabase.UserId, supabase.UserName, message, worldPos.x, worldPos.z,
                    broadcast, ownBubble,
                    () =>
                    {
                        // A line still marked as sent is upgraded to stored once the backend
                        // accepts it.
                        if (Chat.WordFilter.LastResult == "sent") Chat.WordFilter.LastResult = "stored";
                    },
                    err => Chat.WordFilter.ServerRefused("refused-db"),
                    ShowChatBeanFeedback);
                AfterLocalLine(message, worldPos, signal);
                return;
            }

            // Direct posts pass bean feedback only for plain lines; signals pass null.
            supabase.PostChatMessage(currentRoomId, supabase.UserId, supabase.UserName, message, worldPos.x, worldPos.z,
                () =>
                {
                    if (Chat.WordFilter.LastResult == "sent") Chat.WordFilter.LastResult = "stored";
                },
                err =>
                {
                    // On the direct path, only an error containing keep it friendly is reported to
                    // the word filter; other errors are dropped.
                    if (err != null && err.Contains("keep it friendly")) Chat.WordFilter.ServerRefused("refused-db");
                },
                signal ? null : new System.Action<string>(ShowChatBeanFeedback),
                false);
            AfterLocalLine(message, worldPos, signal);
        }

        private void AfterLocalLine(string message, Vector3 worldPos, bool signal)
        {
            // Local lines reach the NPC responder here because ProcessChatRows skips the local
            // user's own rows.
            if (npcResponder != null)
                npcResponder.OnChatReceived(supabase.UserId, supabase.UserName, message, worldPos.x, worldPos.z);
            // Only a plain line of up to 280 characters that BotLines.IsKeeperAddressed accepts
            // asks the keeper for a reply.
            if (!signal && message.Length <= 280 && BotLines.IsKeeperAddressed(message))
                RequestRoomKeeper(currentRoomId, supabase.UserId, message, "reply", worldPos.x, worldPos.z);
        }

        private static void ShowChatBeanFeedback(string result)
        {
            // Without a toast UI in the scene nothing happens, including the bean pop for an
            // earned result.
            UI.ToastNotificationUI toast = Object.FindFirstObjectByType<UI.ToastNotificationUI>();
            if (toast == null) return;
            if (result == "earned")
            {
                UI.RoomHudUI.PopBeans(1);
                Progression.ProgressionManager.Instance?.RefreshBeans();
                return;
            }
            // Results other than earned and daily_cap are ignored.
            if (result != "daily_cap") return;
            if (!dailyCapShown)
            {
                dailyCapShown = true;
                toast.ShowToast("bean", "Daily bean limit reached", "Chat bean rewards reset tomorrow.", UI.CafeUI.Latte);
            }
        }

        private int LocalFacing()
        {
            // Falls back to direction 0 when there is no local player or no body.
            Character.Character3DDirect body = localPlayer != null
                ? localPlayer.GetComponent<Character.Character3DDirect>() : null;
            return body != null ? body.Direction : 0;
        }

        private void RemoveGone(string userId)
        {
            // PlayerGone fires even when no avatar exists for the id.
            PlayerGone?.Invoke(userId);
            if (!remotePlayers.TryGetValue(userId, out RemotePlayer gone)) return;
            // The avatar fades out instead of being destroyed, and it is removed from the
            // dictionary, the tile map and the pet fields right away.
            if (gone != null && !gone.IsFading) gone.StartFadeOut();
            UntrackRemoteTile(userId);
            remotePlayers.Remove(userId);
            remotePetFields.Remove(userId);
            SyncPets();
        }

        // ---------------- connection watch ----------------

        private void Update()
        {
            // Pending byes are discarded while no room is active; otherwise each due bye removes
            // its user as gone.
            if (byeGrace.Pending > 0)
            {
                if (!isActive)
                {
                    byeGrace.Clear();
                }
                else
                {
                    foreach (string userId in byeGrace.TakeDue(Time.time))
                        RemoveGone(userId);
                }
            }

            System.DateTime now = System.DateTime.UtcNow;
            // Real time between frames, one of the inputs PresenceWake.IsWake uses to detect a
            // suspended window.
            double gap = (now - lastFrameUtc).TotalSeconds;
            lastFrameUtc = now;
            int wakeCount = SupabaseClient.PresenceWakeCount();
            bool woke = PresenceWake.IsWake(wakeCount, lastWakeCount, gap);
            lastWakeCount = wakeCount;

            // The connection is watched on every frame while in a room, whether or not a wake was
            // detected.
            if (isActive) WatchConnection();
            if (!woke || !isActive) return;

            // For 15s after a wake, presence polls keep avatars they would otherwise drop.
            graceUntilUtc = now.AddSeconds(15d);
            Debug.Log(string.Format("[Multiplayer] Window woke up (gap {0:F1}s): fresh presence now, no stale drops for {1:F0}s", gap, 15d));
            presenceNudged = true;
            // Clearing saidHere makes the next live write tick announce here again.
            saidHere = false;
            WritePresence();
        }

        private void WatchConnection()
        {
            bool reconnecting = NetHealth.Reconnecting;
            // One recovery signal: NetHealth switched from reconnecting back to connected since
            // the previous frame.
            bool recovered = prevReconnecting && !reconnecting;
            prevReconnecting = reconnecting;
            if (live != null && live.Joined)
            {
                int joins = RealtimeRoom.JoinCount;
                // A change in the join count while joined: the first change in this room only sets
                // joinedOnceThisRoom, and any later change counts as a recovery.
                if (joins != lastJoinCount)
                {
                    lastJoinCount = joins;
                    // A second join in the same room means the channel came back.
                    if (joinedOnceThisRoom) recovered = true;
                    joinedOnceThisRoom = true;
                }
            }
            // Recoveries less than 2s of unscaled time apart are merged, so when both signals fire
            // together OnRecovered runs once.
            if (recovered && Time.unscaledTime - lastRecoveredAt > 2f)
                OnRecovered();
        }

        private void OnRecovered()
        {
            lastRecoveredAt = Time.unscaledTime;
            Debug.Log("[Multiplayer] Connection is back: presence now, here again, catching up once");
            saidHere = false;
            presenceNudged = true;
            chatCatchUp = true;
            furnitureNudged = true;
            // Forced, so an upsert still in flight or a retry backoff does not hold it back.
            WritePresence(true);
            // Resends the current spot live so other clients can correct a position they may have
            // missed.
            if (Live && localPlayer != null) SendLiveAt(localPlayer.CurrentPosition);
            if (outbox != null) outbox.KickNow();
        }

        private void WritePresence(bool force = false)
        {
            if (supabase == null || localPlayer == null || string.IsNullOrEmpty(currentRoomId)) return;
            // Unforced writes wait while an upsert is in flight, for up to 40s, or until
            // presenceRetryAt after a failure.
            if (!force && ((presenceInFlight && Time.time - presenceStartedAt < 40f) || Time.time < presenceRetryAt))
            {
                presenceDirty = true;
                return;
            }
            if (force) presenceRetryAt = 0f;
            // While away, only the keep-alive is pushed, without a position upsert.
            if (SupabaseClient.PresenceIsAway())
            {
                supabase.PushPresenceKeepAlive(currentRoomId);
                return;
            }

            Vector3 pos = localPlayer.CurrentPosition;
            presenceInFlight = true;
            presenceStartedAt = Time.time;
            presenceDirty = false;
            // Facing is stored one higher than LocalFacing, and readers subtract 1; lastWriteTime
            // is set when the request starts, not when it succeeds.
            supabase.UpsertPresence(supabase.UserId, supabase.UserName, currentRoomId, pos.x, pos.z,
                () => { presenceInFlight = false; },
                err =>
                {
                    presenceInFlight = false;
                    // The retry delay comes from NetPolicy.PollInterval with a 1s base and an 8s
                    // cap, given the failure count; setting lastWriteTime to -1000 makes the next
                    // heartbeat check due as soon as that delay passes.
                    presenceRetryAt = Time.time + NetPolicy.PollInterval(1f, NetHealth.Failures, 8f);
                    lastWriteTime = -1000f;
                    presenceDirty = true;
                },
                localStatusText, LocalFacing() + 1, Pets.PetState.Field());
            lastWriteTime = Time.time;
            lastWrittenPos = pos;
            supabase.PushPresenceKeepAlive(currentRoomId);
        }

        private IEnumerator PositionWriteLoop()
        {
            while (isActive)
            {
                yield return new WaitForSeconds(POSITION_WRITE_INTERVAL);
                // Ticks without a local player are skipped, but the loop keeps running.
                if (!isActive || localPlayer == null) continue;

                Vector3 pos = localPlayer.CurrentPosition;
                if (Live)
                {
                    // here is announced on the first live tick of each visit, and again after a
                    // wake or recovery clears saidHere.
                    if (!saidHere && supabase != null)
                    {
                        saidHere = true;
                        live.Broadcast("here", "{\"u\":\"" + Esc(supabase.UserId) + "\"}");
                    }
                    // True when the player is standing more than 0.05 from the last position sent
                    // live, which the end of a broadcast path normally matches.
                    bool settledElsewhere = !localPlayer.IsMoving
                        && Vector3.Distance(pos, lastLivePos) > POSITION_CHANGE_THRESHOLD;
                    if (settledElsewhere)
                    {
                        SendLiveAt(pos);
                        lastLiveBeat = Time.time;
                    }
                    else if (Time.time - lastLiveBeat >= LIVE_BEAT)
                    {
                        // After 5s of live silence, a walking player sends hb because its path is
                        // already known, and a standing player repeats at.
                        if (localPlayer.IsMoving)
                            live.Broadcast("hb", "{\"u\":\"" + Esc(supabase.UserId) + "\"}");
                        else
                            SendLiveAt(pos);
                        lastLiveBeat = Time.time;
                    }
                    else if (!localPlayer.IsMoving && LocalFacing() != lastSentFacing)
                    {
                        // Turning in place sends at, and also writes presence if the last write is
                        // at least 2s old.
                        SendLiveAt(pos);
                        if (Time.time - lastWriteTime >= 2f) WritePresence();
                    }
                    // Live presence writes stay rare: they happen only after settling more than
                    // 0.5 from the last written spot, or every 8s.
                    if ((settledElsewhere && Vector3.Distance(pos, lastWrittenPos) > 0.5f)
                        || Time.time - lastWriteTime >= LIVE_HEARTBEAT)
                        WritePresence();
                }
                else
                {
                    // Without the channel, presence rows are the only position source, so any move
                    // over 0.05 or a 5s gap triggers a write.
                    bool moved = Vector3.Distance(pos, lastWrittenPos) > POSITION_CHANGE_THRESHOLD;
                    bool heartbeat = Time.time - lastWriteTime >= HEARTBEAT_INTERVAL;
                    if (moved || heartbeat) WritePresence();
                }
            }
        }

        // ---------------- presence polling ----------------

        private IEnumerator PositionPollLoop()
        {
            while (isActive)
            {
                // Each round waits a fresh interval: a 30s base capped at 60s while live, or a
                // 1.5s base capped at 10s otherwise, both adjusted by NetHealth.Failures.
                float waitP = Live
                    ? NetPolicy.PollInterval(LIVE_PRESENCE_POLL, NetHealth.Failures, 60f)
                    : NetPolicy.PollInterval(POSITION_POLL_INTERVAL, NetHealth.Failures, POSITION_POLL_CAP);
                // The wait counts down once per frame, so a nudge can cut it short.
                while (waitP > 0f && !presenceNudged)
                {
                    waitP -= Time.deltaTime;
                    yield return null;
                }
                if (presenceNudged)
                {
                    presenceNudged = false;
                    // After a nudge, the poll runs 0.6s later rather than immediately.
                    yield return new WaitForSeconds(0.6f);
                }

                if (!isActive || supabase == null) continue;

                // The room is captured so that a reply for a room left in the meantime is ignored.
                string requestedRoom = currentRoomId;
                // waiting holds the loop until the reply or the error arrives, so at most one
                // presence request is outstanding.
                bool waiting = true;
                supabase.GetPresence(currentRoomId, rows =>
                {
                    if (!isActive || requestedRoom != currentRoomId)
                    {
                        waiting = false;
                        return;
                    }
                    ProcessPresenceRows(rows);
                    waiting = false;
                }, err =>
                {
                    Debug.LogWarning("[Multiplayer] Presence poll error: " + err);
                    waiting = false;
                });
                while (waiting) yield return null;
            }
        }

        private bool HeardLive(string userId)
        {
            // Example: a user heard 10s ago counts as heard while live; at 15s, or with the
            // channel down, they no longer do.
            return Live && lastLiveMove.TryGetValue(userId, out float heardAt) && Time.time - heardAt < HEARD_WINDOW;
        }

        private void ProcessPresenceRows(PresenceRow[] rows)
        {
            NorsaVia.Testing.NreWatch.Tag = "presence_cb";
            if (rows == null || supabase == null) return;

            string localUserId = supabase.UserId;
            var present = new HashSet<string>();
            bool logThis = presenceLogCounter++ % 10 == 0;
            if (logThis)
                Debug.Log($"[Multiplayer] Presence poll: {rows.Length} rows, localUserId={localUserId}");

            foreach (PresenceRow row in rows)
            {
                // The local user's own row is ignored.
                if (row.user_id == localUserId) continue;

                // Pet fields are refreshed for fresh rows and for users heard live, but never for
                // the user id npc-test-friend-001.
                if (!IsStale(row.last_seen_at) || HeardLive(row.user_id))
                {
                    if (row.user_id != "npc-test-friend-001")
                        remotePetFields[row.user_id] = row.pet ?? "";
                }

                // For a stale row from a user not heard live, PresenceWake.KeepWhileWaiting
                // decides whether the user stays present, based on whether an avatar exists and
                // whether the wake grace is running; either way, the row is not applied.
                if (IsStale(row.last_seen_at) && !HeardLive(row.user_id))
                {
                    if (PresenceWake.KeepWhileWaiting(remotePlayers.ContainsKey(row.user_id), true,
                            PresenceWake.InGrace(System.DateTime.UtcNow, graceUntilUtc)))
                        present.Add(row.user_id);
                    else if (logThis)
                        Debug.Log("[Multiplayer] Skipping stale: " + row.user_name + " last_seen=" + row.last_seen_at);
                    continue;
                }

                present.Add(row.user_id);
                if (remotePlayers.TryGetValue(row.user_id, out RemotePlayer remote))
                {
                    // A recent live move is fresher than the polled row.
                    bool movedLive = lastLiveMove.TryGetValue(row.user_id, out float movedAt) && Time.time - movedAt < 30f;
                    if (!movedLive)
                    {
                        remote.SetTargetPosition(row.pos_x, row.pos_y);
                        // Rows store facing plus one, so a stored 3 becomes direction 2.
                        remote.SetFacing(row.facing - 1);
                    }
                    remote.UpdateName(row.user_name);
                    remote.SetAway(IsAway(row.last_seen_at));
                    remote.UpdateStatus(row.status_text);
                    TrackRemoteTile(row.user_id, new Vector3(row.pos_x, 0f, row.pos_y));
                }
                else if (row.user_id != "npc-test-friend-001")
                {
                    // New users get an avatar at their row position; the user id
                    // npc-test-friend-001 never gets one from presence.
                    var go = new GameObject("RemotePlayer_" + row.user_name);
                    RemotePlayer created = go.AddComponent<RemotePlayer>();
                    created.Initialize(row.user_id, row.user_name, new Vector3(row.pos_x, 0f, row.pos_y));
                    remotePlayers[row.user_id] = created;
                    created.SetAway(IsAway(row.last_seen_at));
                    created.SetFacing(row.facing - 1);
                    TrackRemoteTile(row.user_id, new Vector3(row.pos_x, 0f, row.pos_y));
                }
            }

            var toRemove = new List<string>();
            // During wake grace nobody is removed, not even users missing from the poll.
            bool inGrace = PresenceWake.InGrace(System.DateTime.UtcNow, graceUntilUtc);
            foreach (var kv in remotePlayers)
            {
                if (!present.Contains(kv.Key) && !inGrace) toRemove.Add(kv.Key);
            }
            foreach (string userId in toRemove)
            {
                if (remotePlayers.TryGetValue(userId, out RemotePlayer leaving) && leaving != null)
                {
                    Debug.Log("[Multiplayer] Player left: " + leaving.UserId);
                    // Leavers fade out; unlike RemoveGone, this path raises no PlayerGone event.
                    if (!leaving.IsFading) leaving.StartFadeOut();
                }
                UntrackRemoteTile(userId);
                remotePlayers.Remove(userId);
                remotePetFields.Remove(userId);
            }
            // Pets are synced once, after all avatar changes, so owners who were removed lose
            // their pets.
            SyncPets();
        }

        // ---------------- pets ----------------

        /// <summary>Spawn, update or destroy pet actors so they match the wanted set: walking
        /// pets follow their owner, staying pets sit at their home spot in the room.</summary>
        private void SyncPets()
        {
            // Does nothing outside a room; JoinRoom sets isActive before its first call.
            if (!isActive || supabase == null) return;

            // want maps each pet key to its field, owner transform, whether it is local, owner id
            // and whether it stays in the room.
            var want = new Dictionary<string, (string field, Transform owner, bool mine, string uid, bool staying)>();

            void AddAll(string uid, string fields, Transform owner, bool mine)
            {
                if (string.IsNullOrEmpty(fields)) return;
                // A user's field string holds pets separated by ';', and the text before the first
                // '|' names the key; for example, fields a|1;b|2 for user u give the keys u/a and
                // u/b.
                foreach (string field in fields.Split(';'))
                {
                    if (field.Length > 0)
                        want[uid + "/" + field.Split('|')[0]] = (field, owner, mine, uid, false);
                }
            }

            if (localPlayer != null)
                AddAll(supabase.UserId, Pets.PetState.Field(), localPlayer.transform, true);
            // Remote pets appear only for users with a live avatar, whose transform walking pets
            // follow.
            foreach (var kv in remotePetFields)
            {
                if (remotePlayers.TryGetValue(kv.Key, out RemotePlayer owner) && owner != null)
                    AddAll(kv.Key, kv.Value, owner.transform, false);
            }
            // Staying pets are added last, so one whose key matches a walking entry replaces it.
            foreach (RoomPetRow stay in roomPets)
            {
                want[stay.owner_id + "/" + stay.kind] = (
                    Pets.PetState.FieldOf(stay.kind, stay.colour, false, stay.home_x, stay.home_y, stay.name),
                    null, stay.owner_id == supabase.UserId, stay.owner_id, true);
            }

            foreach (string key in new List<string>(pets.Keys))
            {
                // Actors that are no longer wanted, destroyed, or switching between walking and
                // staying are removed, so such a switch spawns a new actor instead of reusing the
                // old one.
                if (!want.ContainsKey(key) || pets[key] == null || pets[key].Staying != want[key].staying)
                {
                    if (pets[key] != null) Destroy(pets[key].gameObject);
                    pets.Remove(key);
                }
            }

            foreach (var kv in want)
            {
                if (pets.TryGetValue(kv.Key, out Pets.PetActor pet) && pet != null)
                {
                    // A kept actor is reapplied only when its field text has changed.
                    if (pet.Field != kv.Value.field) pet.Apply(kv.Value.field, false);
                }
                else
                {
                    pets[kv.Key] = Pets.PetActor.Spawn(kv.Value.uid, kv.Value.owner, kv.Value.mine,
                        kv.Value.field, kv.Value.staying, false, null);
                }
            }
        }

        // The room_pets read is guarded against a room switch mid-read.
        private void LoadRoomPets()
        {
            string room = currentRoomId;
            // Rooms whose ids are not GUIDs skip the room_pets read.
            if (supabase == null || string.IsNullOrEmpty(room) || !System.Guid.TryParse(room, out _)) return;
            supabase.GetRaw(supabase.SupabaseUrl + "/rest/v1/room_pets?room_id=eq." + room
                + "&select=owner_id,kind,name,colour,home_x,home_y", json =>
                {
                    // A reply for a room left in the meantime is ignored.
                    if (room != currentRoomId) return;
                    RoomPetList list = null;
                    try { list = JsonUtility.FromJson<RoomPetList>("{\"items\":" + json + "}"); }
                    catch (System.Exception) { }
                    // The list is cleared even when parsing failed, so a bad reply leaves no
                    // staying pets until the next load.
                    roomPets.Clear();
                    if (list != null && list.items != null)
                    {
                        // Kinds that PetState does not recognise are skipped.
                        foreach (RoomPetRow row in list.items)
                            if (Pets.PetState.IsKnownId(row.kind)) roomPets.Add(row);
                    }
                    SyncPets();
                }, null);
        }

        /// <summary>
        /// Reloads room pets locally and, while live, sends a pets broadcast so other clients
        /// reload too.
        /// </summary>
        private void OnStaysChanged()
        {
            LoadRoomPets();
            if (Live) live.Broadcast("pets", "{}");
        }

        /// <summary>
        /// A local pet change updates the actors, sends the new field to live clients and stores it
        /// with presence.
        /// </summary>
        private void OnLocalPetChanged()
        {
            SyncPets();
            if (Live)
                live.Broadcast("pet", "{\"u\":\"" + Esc(supabase.UserId) + "\",\"p\":\"" + Esc(Pets.PetState.Field()) + "\"}");
            WritePresence();
        }

        /// <summary>First pet hit by the ray, or null.</summary>
        public Pets.PetActor PetUnder(Ray ray)
        {
            // When the ray hits several pets, the first one in dictionary order wins.
            foreach (Pets.PetActor pet in pets.Values)
            {
                if (pet != null && pet.ContainsRay(ray)) return pet;
            }
            return null;
        }

        private void TrackRemoteTile(string userId, Vector3 worldPos)
        {
            NorsaVia.Testing.NreWatch.Tag = "track_tile";
            // Use the room's own coordinate mapping so this always agrees with where the
            // remote player is actually drawn.
            if (furniturePlacement == null || roomManager == null) return;
            Vector2Int cell = roomManager.WorldToGrid(worldPos);
            // Each remote user blocks exactly one cell; moving to a new cell unblocks the old one
            // before blocking the new one, and staying in the same cell does nothing.
            if (remoteTiles.TryGetValue(userId, out Vector2Int old))
            {
                if (old == cell) return;
                furniturePlacement.UnblockCell(old);
            }
            remoteTiles[userId] = cell;
            furniturePlacement.BlockCell(cell);
        }

        private void UntrackRemoteTile(string userId)
        {
            if (remoteTiles.TryGetValue(userId, out Vector2Int old))
            {
                // The entry is removed whether or not furniture placement exists.
                if (furniturePlacement != null) furniturePlacement.UnblockCell(old);
                remoteTiles.Remove(userId);
            }
        }

        // ---------------- remote players (incl. away) ----------------

        /// <summary>An away player's last_seen_at is written ahead of now.</summary>
        private static bool IsAway(string lastSeenAt)
        {
            // Unset or unparseable timestamps never mark a player as away.
            if (string.IsNullOrEmpty(lastSeenAt)) return false;
            // Timestamps without a zone are read as UTC. Example: a last_seen_at 25s ahead of now
            // gives 25 > 20, so the player is away; 20s ahead is not.
            if (System.DateTime.TryParse(lastSeenAt, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out System.DateTime seen))
                return (seen - System.DateTime.UtcNow).TotalSeconds > AWAY_AHEAD_SECONDS;
            return false;
        }

        private bool IsStale(string lastSeenAt)
        {
            // Empty or unparseable timestamps count as fresh; an unparseable one also logs a
            // warning.
            if (string.IsNullOrEmpty(lastSeenAt)) return false;
            // Example: seen 13s ago is stale because 13 > 12; a future timestamp, as away players
            // have, gives a negative age and is never stale.
            if (System.DateTime.TryParse(lastSeenAt, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out System.DateTime seen))
                return (System.DateTime.UtcNow - seen).TotalSeconds > STALE_THRESHOLD;
            Debug.LogWarning("[Multiplayer] Could not parse last_seen_at: " + lastSeenAt);
            return false;
        }

        // ---------------- chat polling ----------------

        private IEnumerator ChatPollLoop()
        {
            while (isActive)
            {
                // Live: a 20s base capped at 60s; otherwise a 1s base capped at 15s, both through
                // NetPolicy.PollInterval.
                float waitC = Live
                    ? NetPolicy.PollInterval(LIVE_CHAT_POLL, NetHealth.Failures, 60f)
                    : NetPolicy.PollInterval(CHAT_POLL_INTERVAL, NetHealth.Failures, CHAT_POLL_CAP);
                while (waitC > 0f && !chatCatchUp)
                {
                    waitC -= Time.deltaTime;
                    yield return null;
                }
                // chatCatchUp is cleared whether or not it ended the wait.
                chatCatchUp = false;

                // Without a chat manager no polls are made, so lastChatId does not move.
                if (!isActive || supabase == null || chatManager == null) continue;

                string requestedRoom = currentRoomId;
                bool waiting = true;
                // Requests rows starting from the cursor; ProcessChatRows then advances it.
                supabase.GetChatSince(currentRoomId, lastChatId, rows =>
                {
                    if (!isActive || requestedRoom != currentRoomId)
                    {
                        waiting = false;
                        return;
                    }
                    ProcessChatRows(rows);
                    waiting = false;
                }, err => { waiting = false; });
                while (waiting) yield return null;
            }
        }

        private void ProcessChatRows(ChatRow[] rows)
        {
            NorsaVia.Testing.NreWatch.Tag = "chat_cb";
            if (rows == null) return;
            if (supabase == null || chatManager == null) return;

            string localUserId = supabase.UserId;
            foreach (ChatRow row in rows)
            {
                // The cursor advances for every row, including own, duplicate, old and muted rows,
                // before any filter can skip it.
                if (row.id > lastChatId) lastChatId = row.id;
                if (row.user_id == localUserId) continue;

                // Stored rows are remembered so a late live copy of the same line can be dropped.
                if (row.id > 0 && !string.IsNullOrEmpty(row.user_id) && row.message != null)
                    dbChatSeen[row.user_id + "|" + row.message] = Time.time;

                // Already shown when it arrived on the live channel.
                if (row.id > 0 && liveChatSeen.TryGetValue(row.user_id + "|" + row.message, out float liveAt)
                    && Time.time - liveAt < 90f)
                    continue;
                // Empty lines are skipped only after the cursor has moved past them.
                if (string.IsNullOrEmpty(row.message)) continue;

                // Rows older than 30s are not shown, while a missing or unparseable created_at
                // lets the row through; live and bot rows carry the current time, so they always
                // pass.
                if (!string.IsNullOrEmpty(row.created_at)
                    && System.DateTime.TryParse(row.created_at, CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out System.DateTime createdAt)
                    && (System.DateTime.UtcNow - createdAt).TotalSeconds > MAX_MESSAGE_AGE)
                    continue;

                Character.Character3DDirect speaker = FindCharacter(row.user_id);
                // Typing dots are handled before the mute check, so they show for 6.5s even for
                // muted users.
                if (row.message.StartsWith("[typing]"))
                {
                    if (speaker != null) Player.TypingDots.Show(speaker.gameObject, 6.5f);
                    continue;
                }
                // Any non-signal line hides the speaker's typing dots.
                if (speaker != null && !row.message.StartsWith("["))
                    Player.TypingDots.Hide(speaker.gameObject);

                // Muted users still drive silent signals, but not waves, emotes or plain lines.
                bool silentSignal = row.message.StartsWith("[") && !row.message.StartsWith("[wave]")
                    && !row.message.StartsWith("[emote]");
                if (MuteList.IsMuted(row.user_id) && !silentSignal) continue;

                if (row.message.StartsWith("[act]"))
                {
                    // Each Substring skips its prefix: [act] is 5 characters long, [held] and
                    // [wave] are 6, and [emote] is 7.
                    Character.CharacterActs.Perform(FindCharacter(row.user_id), row.message.Substring(5), -1f);
                }
                else if (row.message.StartsWith("[brew]"))
                {
                    Furniture.CoffeeCart.PuffNear(new Vector3(row.pos_x, 0f, row.pos_y));
                }
                else if (row.message.StartsWith("[held]"))
                {
                    if (remotePlayers.TryGetValue(row.user_id, out RemotePlayer holder) && holder != null)
                        holder.ShowServed(row.message.Substring(6));
                }
                else if (row.message.StartsWith("[wave]"))
                {
                    Character.CharacterActs.Perform(FindCharacter(row.user_id), "wave", -1f);
                    string target = row.message.Substring(6);
                    Vector3 wavePos = new Vector3(row.pos_x, 0f, row.pos_y);
                    string who = "someone";
                    // The bubble reads waves at you when the target id is the local user, and
                    // waves at someone otherwise.
                    if (target == supabase.UserId) who = "you";
                    chatManager.CreateBubble(row.user_name, "waves at " + who, wavePos, true, false, row.user_id);
                }
                else if (row.message.StartsWith("[emote]"))
                {
                    string emote = row.message.Substring(7);
                    if (remotePlayers.TryGetValue(row.user_id, out RemotePlayer emoter) && emoter != null)
                    {
                        Player.EmoteSystem emotes = emoter.GetComponent<Player.EmoteSystem>();
                        // An emote component is added to the avatar on first use.
                        if (emotes == null) emotes = emoter.gameObject.AddComponent<Player.EmoteSystem>();
                        emotes.ShowEmote(emote);
                    }
                }
                else
                {
                    Vector3 bubblePos = new Vector3(row.pos_x, 0f, row.pos_y);
                    // A news speaker's bubble sits at their anchor's body rather than at the row's
                    // stored position.
                    bool newsSpeaker = NewsFeed.IsNewsSpeaker(row.user_id);
                    if (newsSpeaker)
                    {
                        Character.Character3DDirect anchorBody = FindCharacter(row.user_id);
                        if (anchorBody != null) bubblePos = anchorBody.transform.position;
                    }
                    chatManager.CreateBubble(row.user_name, row.message, bubblePos, true, row.is_keeper, row.user_id);
                    // Keeper lines are not recorded for reporting.
                    if (!row.is_keeper) ReportChatBuffer.Record(row.user_id, row.user_name, row.message);
                    Debug.Log("[Chat] remote bubble from " + row.user_name + ": " + row.message);
                    if (remotePlayers.TryGetValue(row.user_id, out RemotePlayer talker) && talker != null)
                    {
                        Character.Character3DDirect face = talker.GetComponent<Character.Character3DDirect>();
                        if (face != null) face.SetExpressionFromMessage(row.message);
                    }
                    FindCharacter(row.user_id)?.Speak(row.message);
                    if (newsSpeaker) Room.NewsAnchorNpc.For(row.user_id)?.OnSpoke(row.message);
                }
            }
        }

        // ---------------- room keeper ----------------

        private void RequestRoomKeeper(string roomId, string visitorId, string question, string kind, float x, float y)
        {
            // Only the local user's own visits ask the keeper, and only when a configured
            // OpenAIClient exists.
            if (supabase == null || string.IsNullOrEmpty(roomId) || visitorId != supabase.UserId) return;
            if (OpenAIClient.Instance == null || !OpenAIClient.Instance.IsConfigured) return;
            StartCoroutine(RequestRoomKeeperWhenAuthenticated(roomId, question, kind, x, y));
        }

        private IEnumerator RequestRoomKeeperWhenAuthenticated(string roomId, string question, string kind, float x, float y)
        {
            // Wait up to 20s for sign-in to finish.
            for (float wait = 0f; isActive && roomId == currentRoomId && !supabase.IsAuthenticated && wait < 20f; wait += 0.25f)
                yield return new WaitForSecondsRealtime(0.25f);

            // Gives up silently if the room changed, the manager left, or sign-in did not finish
            // within 20s, which is 80 realtime steps of 0.25s.
            if (!isActive || roomId != currentRoomId || supabase == null || !supabase.IsAuthenticated
                || OpenAIClient.Instance == null)
                yield break;

            OpenAIClient.Instance.RoomKeeperReply(roomId, question, kind, (sender, reply) =>
            {
                if (!isActive || roomId != currentRoomId || supabase == null) return;
                // The keeper id is built from the room id, which is what the room-keeper prefix
                // checks elsewhere match.
                string keeperId = "room-keeper-" + roomId;
                // The reply is stored for later pollers and is also shown here and broadcast
                // through ShowBotLine, whose seen mark stops the stored copy from showing twice.
                supabase.PostChatMessage(roomId, keeperId, sender, reply, x, y, null, null, null, true);
                ShowBotLine(keeperId, sender, reply, x, y);
            }, error =>
            {
                Debug.Log("[RoomKeeper] Reply skipped: " + error);
            });
        }

        // ---------------- furniture polling ----------------

        private IEnumerator FurniturePollLoop()
        {
            while (isActive)
            {
                // Live: a 60s base capped at 120s; otherwise a 5s base capped at 30s.
                float waitF = Live
                    ? NetPolicy.PollInterval(LIVE_FURNITURE_POLL, NetHealth.Failures, 120f)
                    : NetPolicy.PollInterval(FURNITURE_POLL_INTERVAL, NetHealth.Failures, FURNITURE_POLL_CAP);
                while (waitF > 0f && !furnitureNudged)
                {
                    waitF -= Time.deltaTime;
                    yield return null;
                }

                // The nudge is consumed even when the poll is then skipped.
                furnitureNudged = false;
                if (!isActive || supabase == null || furniturePlacement == null)
                    continue;

                string requestedRoom = currentRoomId;
                // Room appearance is fetched alongside furniture without waiting for it; a
                // negative darkness or a null wall leaves that part unchanged.
                supabase.GetRoomAppearance(requestedRoom, (dark, wall, floor, backdrop) =>
                {
                    if (!isActive || requestedRoom != currentRoomId) return;
                    if (dark >= 0) Room.RoomLighting.SetDarkness(dark, false);
                    if (wall != null) Room.RoomLooks.SetSaved(wall, floor, backdrop);
                }, null);

                // Only the furniture request is awaited before the next round begins.
                bool waiting = true;
                supabase.GetFurniture(currentRoomId, items =>
                {
                    NorsaVia.Testing.NreWatch.Tag = "furniture_cb";
                    if (!isActive || requestedRoom != currentRoomId || furniturePlacement == null)
                    {
                        waiting = false;
                        return;
                    }
                    furniturePlacement.SyncFurniture(items);
                    waiting = false;
                }, err => { waiting = false; });
                while (waiting) yield return null;
            }
        }

        /// <summary>
        /// Runs only while in a room; since isActive stays true here, OnDestroy afterwards still
        /// runs LeaveRoom.
        /// </summary>
        private void OnApplicationQuit()
        {
            // No time for async on quit: remove presence synchronously.
            if (isActive && supabase != null && !string.IsNullOrEmpty(currentRoomId))
            {
                // Said before the channel closes, so the others drop the avatar now, not on the next poll.
                if (Live) live.Broadcast("bye", "{\"u\":\"" + Esc(supabase.UserId) + "\"}");
                supabase.DeletePresenceBlocking(supabase.UserId, currentRoomId);
            }
        }

        private void OnEnable()
        {
            // Mute changes are followed only while the component is enabled.
            MuteList.Changed += OnMuteListChanged;
        }

        private void OnDisable()
        {
            MuteList.Changed -= OnMuteListChanged;
        }

        /// <summary>
        /// Bubbles are removed by display name, and only for muted users who currently have an
        /// avatar in the room.
        /// </summary>
        private void OnMuteListChanged()
        {
            if (chatManager == null) return;
            foreach (var kv in remotePlayers)
            {
                if (kv.Value != null && MuteList.IsMuted(kv.Key))
                    chatManager.RemoveBubblesFrom(kv.Value.DisplayName);
            }
        }

        private void OnDestroy()
        {
            // Destroying the manager leaves the room, which does nothing if the room was already
            // left.
            LeaveRoom();
        }

        // ---------------- wire rows ----------------

        [System.Serializable]
        private class LiveMove
        {
            public string u;
            /// <summary>
            /// Flat world coordinates x0,z0,x1,z1 and so on, for up to 60 path cells.
            /// </summary>
            public float[] p;
        }

        [System.Serializable]
        private class LiveAt
        {
            public string u;
            /// <summary>
            /// x and y hold world x and z; f is the sender's body direction.
            /// </summary>
            public float x;
            public float y;
            public int f;
        }

        [System.Serializable]
        private class LiveChat
        {
            public string u;
            public string n;
            public string m;
            public float x;
            public float y;
            /// <summary>
            /// a is how many seconds late the copy is and sets the duplicate window; d=1 marks a
            /// late copy.
            /// </summary>
            public float a;
            public int d;
        }

        [System.Serializable]
        private class LiveBye
        {
            /// <summary>
            /// Shape shared by the bye, here, hb and look messages, which carry only the user id.
            /// </summary>
            public string u;
        }

        [System.Serializable]
        private class ChatIdRow
        {
            /// <summary>
            /// Only the id is selected when priming the chat cursor.
            /// </summary>
            public long id;
        }

        [System.Serializable]
        private class ChatIdList
        {
            /// <summary>
            /// Wrapper that lets JsonUtility read a top-level array as items.
            /// </summary>
            public ChatIdRow[] items;
        }

        [System.Serializable]
        private class RoomPetRow
        {
            public string owner_id;
            public string kind;
            public string name;
            public string colour;
            /// <summary>
            /// Home spot where a staying pet sits, passed to PetState.FieldOf.
            /// </summary>
            public float home_x;
            public float home_y;
        }

        [System.Serializable]
        private class RoomPetList
        {
            public RoomPetRow[] items;
        }

        [System.Serializable]
        private class LivePet
        {
            public string u;
            /// <summary>
            /// The sender's whole pet field string, in the format PetState.Field returns.
            /// </summary>
            public string p;
        }
    }
}
