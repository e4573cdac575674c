/*
 * Runs a chat bot character that answers players in room chat and in direct messages and keeps a
 * presence row for itself. JoinRoom decides from the room name whether the bot lives in that room.
 * If it does, it starts a presence heartbeat and an idle-chat loop, and OnChatReceived begins
 * answering. Addressed lines go to the OpenAI client with a short chat context, and other nearby
 * or mentioning lines get canned reactions from BotLines. Independently of rooms, two polling
 * coroutines started in Start auto-accept friend requests and answer new direct messages. Most
 * network work is done only by the room leader, so several clients do not post the same reply.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using NorsaVia.Chat;
using NorsaVia.Player;

namespace NorsaVia.Network
{
    /// <summary>
    /// Must be called through JoinRoom/LeaveRoom by room code. Its coroutines and timers all live
    /// on this component, so destroying it ends the bot's activity on this client.
    /// </summary>
    public class NPCResponder : MonoBehaviour
    {
        private const string NPC_USER_ID = "npc-test-friend-001";
        private const string NPC_USER_NAME = "CoffeBot";

        private const float MIN_DELAY = 0.1f;
        private const float MAX_DELAY = 0.3f;
        private const float COOLDOWN = 3f;
        private const float CANNED_ROOM_COOLDOWN = 8f;
        private const float PROXIMITY_RADIUS = 3f;
        private const float FRIEND_ACCEPT_DELAY = 2f;
        private const float PRESENCE_INTERVAL = 8f;
        /// <summary>
        /// Starts far in the past so the first canned reaction in a session is never blocked by the
        /// room-wide cooldown.
        /// </summary>
        private float lastCannedTime = -100f;
        /// <summary>
        /// Keyed by sender id, or by sender name when the id is empty; holds the Time.time of the
        /// last AI reply to that player.
        /// </summary>
        private readonly Dictionary<string, float> lastResponseByPlayer = new Dictionary<string, float>();
        /// <summary>
        /// Rolling direct-message log of (role, content) pairs, trimmed to the newest 20 entries in
        /// HandleIncomingDM.
        /// </summary>
        private readonly List<(string role, string content)> dmConversationHistory = new List<(string, string)>();
        private const string SYSTEM_PROMPT = @"You are CoffeBot, a friendly barista NPC in a cozy virtual cafe called NorsaVia where indie developers hang out. You love coffee, coding, and making dev jokes. Keep responses short (1-2 sentences max), casual, and fun. You can reference coding, coffee, debugging, and developer culture. Never use markdown formatting. Never break character. Facts about the game, use only these and do not invent others: players walk by clicking the floor; the left menu has map (all rooms, create your own room), friends, messages, shop, inventory, character, Q&A, project, a pencil for sticky notes on walls and a picture button for a room photo; beans are earned by a daily visit, chatting, visitors in your own room, milestones and fortune cookies in other rooms; beans buy furniture, pets and records in the shop; furniture can only be placed in your own room; players can trade furniture, keep pets, play records on a record player, show their game on an arcade cabinet, show pictures or video on displays, and link rooms with teleporters. If you do not know, say so.";

        // Rooms where CoffeBot lives (home rooms only)
        private static readonly string[] HOME_ROOMS = new[] { "plaza", "cozy corner", "coffee bar", "reading nook" };

        /// <summary>
        /// Stays false until a DM poll returns fewer than 10 rows, so the backlog that exists at
        /// startup is skipped rather than answered.
        /// </summary>
        private bool initialDMSyncDone;
        /// <summary>
        /// Reset by any incoming chat and by idle posts; IdleChatLoop measures silence from this
        /// moment.
        /// </summary>
        private float lastAnyChatTime;
        private string currentRoomId;
        private Coroutine presenceLoop;
        private Coroutine idleChatLoop;
        private Vector2 npcPosition;
        /// <summary>
        /// Gates OnChatReceived: chat in rooms where this is false is ignored entirely.
        /// </summary>
        private bool isInHomeRoom;

        /// <summary>
        /// Highest direct-message id seen so far; each poll only asks for ids above it.
        /// </summary>
        private long lastDMId;
        private float lastDMResponseTime;
        private Coroutine dmPollLoop;
        private const float DM_POLL_INTERVAL = 10f;
        private const float DM_COOLDOWN = 2f;
        private const float CHORE_INTERVAL = 30f;
        private const int MaxContextLines = 4;
        private const int MaxEntryChars = 500;

        /// <summary>
        /// The dialogue pack load, the friend-request loop and the DM loop all start here and run
        /// whatever room the player is in. Only the DM loop handle is kept so OnDestroy can stop
        /// it.
        /// </summary>
        private void Start()
        {
            StartCoroutine(BotDialoguePack.Load());
            StartCoroutine(FriendRequestAutoAcceptLoop());
            dmPollLoop = StartCoroutine(DMPollLoop());
        }

        private static float IdleChatInterval => RoomBotConfig.IdleSeconds;

        /// <summary>
        /// Always tears down the previous room's loops first. LeaveRoom also nulls currentRoomId,
        /// so the new id must be assigned after that call.
        /// </summary>
        public void JoinRoom(string roomId, string roomName)
        {
            LeaveRoom();
            currentRoomId = roomId;
            isInHomeRoom = false;

            // Matching is a case-insensitive substring test, so a room named "The Coffee Bar 2"
            // lowercases to contain "coffee bar" and counts as home.
            if (!string.IsNullOrEmpty(roomName))
            {
                string lower = roomName.ToLowerInvariant();
                foreach (string home in HOME_ROOMS)
                {
                    if (lower.Contains(home)) { isInHomeRoom = true; break; }
                }
            }

            if (isInHomeRoom)
            {
                // The spawn is grid cell (10, 5) converted to world space. Its x and z become the
                // 2D position because the floor lies in the x-z plane. Without a RoomManager the
                // bot sits at the origin.
                var rm = Object.FindFirstObjectByType<NorsaVia.Room.RoomManager>();
                if (rm != null)
                {
                    Vector3 wp = rm.GridToWorld(10, 5);
                    npcPosition = new Vector2(wp.x, wp.z);
                }
                else npcPosition = new Vector2(0f, 0f);

                // Presence is written once right away so other clients see the bot before the
                // first heartbeat interval passes.
                WritePresence();
                presenceLoop = StartCoroutine(PresenceHeartbeatLoop());
                lastAnyChatTime = Time.time;
                idleChatLoop = StartCoroutine(IdleChatLoop());
                return;
            }
        }

        /// <summary>
        /// Lets a room that did not match HOME_ROOMS switch the bot on or off. Turning it on starts
        /// the same loops JoinRoom does, using whatever npcPosition already holds. Turning it off
        /// while the room was already active reuses LeaveRoom to stop the loops.
        /// </summary>
        public void SetHired(bool on)
        {
            // Nothing to do before a room is joined; the same check keeps the room id in place
            // when the bot is clocked off.
            if (string.IsNullOrEmpty(currentRoomId)) return;
            if (on && !isInHomeRoom)
            {
                isInHomeRoom = true;
                WritePresence();
                presenceLoop = StartCoroutine(PresenceHeartbeatLoop());
                lastAnyChatTime = Time.time;
                idleChatLoop = StartCoroutine(IdleChatLoop());
            }
            else if (!on && isInHomeRoom)
            {
                // Clocking off while still in the bar: hide CoffeBot by
                // stopping presence/idle loops.
                string rid = currentRoomId;
                // LeaveRoom clears currentRoomId, so the id saved in rid is put back to keep the
                // player in the room and allow a later SetHired(true).
                LeaveRoom();
                currentRoomId = rid;
                isInHomeRoom = false; // allow hire back in
            }
        }

        /// <summary>
        /// Safe to call repeatedly; each coroutine handle is stopped only if set and then nulled so
        /// a second call does nothing.
        /// </summary>
        public void LeaveRoom()
        {
            if (presenceLoop != null)
            {
                StopCoroutine(presenceLoop);
                presenceLoop = null;
            }
            if (idleChatLoop != null)
            {
                StopCoroutine(idleChatLoop);
                idleChatLoop = null;
            }
            currentRoomId = null;
        }

        /// <summary>
        /// Silently skips when Supabase is missing, unconfigured or no room is set, so callers need
        /// no checks of their own.
        /// </summary>
        private void WritePresence()
        {
            SupabaseClient s = SupabaseClient.Instance;
            if (s == null || !s.IsConfigured || string.IsNullOrEmpty(currentRoomId)) return;
            s.UpsertPresence(NPC_USER_ID, NPC_USER_NAME, currentRoomId, npcPosition.x, npcPosition.y, null, null);
        }

        /// <summary>
        /// The base interval is 25 s when RealtimeRoom reports a live connection and 8 s otherwise.
        /// NetPolicy.PollInterval also receives the failure count and a 60 s figure. Non-leaders
        /// keep looping but never write, so only one client refreshes the bot's presence.
        /// </summary>
        private IEnumerator PresenceHeartbeatLoop()
        {
            while (true)
            {
                yield return new WaitForSeconds(
                    NetPolicy.PollInterval(RealtimeRoom.IsLive ? 25f : PRESENCE_INTERVAL, NetHealth.Failures, 60f));
                if (IsLeader()) WritePresence();
            }
        }

        /// <summary>
        /// With no MultiplayerManager in the scene the client counts as leader, so the bot still
        /// works in a single-player setup.
        /// </summary>
        private static bool IsLeader()
        {
            var mm = Object.FindFirstObjectByType<MultiplayerManager>();
            return mm == null || mm.IsRoomLeader();
        }

        /// <summary>
        /// Always waits one full interval before the first check. After that, while chat is active
        /// it sleeps only the remaining gap. Example: with a 60 s interval and the last chat 20 s
        /// ago, it waits 40 s.
        /// </summary>
        private IEnumerator IdleChatLoop()
        {
            yield return new WaitForSeconds(IdleChatInterval);
            while (true)
            {
                float elapsed = Time.time - lastAnyChatTime;
                var mm = Object.FindFirstObjectByType<MultiplayerManager>();
                bool shouldPost = mm == null || mm.IsRoomLeader();
                // The leader posts an idle line. When no room bot config is active there is a
                // one-in-six chance the line is replaced by a random smalltalk line from the
                // dialogue pack.
                if (elapsed >= IdleChatInterval && shouldPost)
                {
                    lastAnyChatTime = Time.time;
                    string idle = RoomBotConfig.NextIdleLine();
                    if (RoomBotConfig.Current == null && Random.Range(0, 6) == 0)
                    {
                        var smalltalk = BotDialoguePack.Smalltalk(NPC_USER_ID);
                        idle = smalltalk[Random.Range(0, smalltalk.Length)];
                    }
                    Vector2 sp = SpeakingPosition();
                    if (!string.IsNullOrEmpty(idle))
                        PostResponse(idle, sp.x, sp.y);
                    yield return new WaitForSeconds(IdleChatInterval);
                }
                else if (elapsed >= IdleChatInterval)
                {
                    lastAnyChatTime = Time.time;
                    yield return new WaitForSeconds(IdleChatInterval);
                }
                else
                {
                    float wait = IdleChatInterval - elapsed;
                    yield return new WaitForSeconds(wait);
                }
            }
        }

        /// <summary>
        /// Every 30 s after a 3 s start, the leader queries pending friendships addressed to the
        /// bot's user id. The loop yields until the request's success or error callback runs, so
        /// requests never overlap.
        /// </summary>
        private IEnumerator FriendRequestAutoAcceptLoop()
        {
            yield return new WaitForSeconds(3f);
            while (true)
            {
                var supabase = SupabaseClient.Instance;
                if (supabase != null && supabase.IsConfigured && IsLeader())
                {
                    string url = supabase.SupabaseUrl + "/rest/v1/friendships?addressee_id=eq." + NPC_USER_ID + "&status=eq.pending&select=id";
                    bool waiting = true;
                    supabase.GetRaw(url, (json) =>
                    {
                        if (!string.IsNullOrEmpty(json) && json != "[]")
                        {
                            // JsonUtility cannot parse a top-level JSON array, so the response is
                            // wrapped as the "items" field of an object before deserialising.
                            var wrapper = JsonUtility.FromJson<FriendshipRowList>("{\"items\":" + json + "}");
                            if (wrapper?.items != null)
                            {
                                foreach (var row in wrapper.items)
                                {
                                    Debug.Log("[NPCResponder] Auto-accepting friend request: " + row.id);
                                    StartCoroutine(AcceptAfterDelay(row.id));
                                }
                            }
                        }
                        waiting = false;
                    }, (err) => { waiting = false; });
                    while (waiting) yield return null;
                }
                yield return new WaitForSeconds(CHORE_INTERVAL);
            }
        }

        /// <summary>
        /// Accepts after a 2 s pause. When the accept callback runs, it refreshes the local friends
        /// list if a FriendsManager exists so the new friendship shows up.
        /// </summary>
        private IEnumerator AcceptAfterDelay(string friendshipId)
        {
            yield return new WaitForSeconds(FRIEND_ACCEPT_DELAY);
            var supabase = SupabaseClient.Instance;
            if (supabase == null) yield break;
            supabase.AcceptFriendRequest(friendshipId, () =>
            {
                Debug.Log("[NPCResponder] Friend request accepted: " + friendshipId);
                var fm = FriendsManager.Instance;
                if (fm != null) fm.Refresh();
            });
        }

        // Realtime fast path: respond instantly without waiting for DB poll.
        public void OnChatReceived(string senderId, string senderName, string message, float posX, float posY)
        {
            // Messages starting with "[" are control markers such as the bot's own "[typing]"
            // broadcast and are never answered.
            if (!isInHomeRoom) return;
            if (senderId == NPC_USER_ID) return;
            if (string.IsNullOrEmpty(message) || message.StartsWith("[")) return;

            lastAnyChatTime = Time.time;

            // A message counts as addressed if it names either the fixed bot name or the
            // configured room bot name.
            bool addressed = BotLines.IsAddressed(message, NPC_USER_NAME) || BotLines.IsAddressed(message, RoomBotConfig.Name);
            Vector2 npcPos = SpeakingPosition();
            string playerKey = string.IsNullOrEmpty(senderId) ? senderName : senderId;

            // Addressed messages get an AI reply, limited to one per player every 3 s. A repeat
            // inside that window is dropped, not queued.
            if (addressed)
            {
                if (lastResponseByPlayer.TryGetValue(playerKey, out float lastTime) && Time.time - lastTime < COOLDOWN) return;
                lastResponseByPlayer[playerKey] = Time.time;
                StartCoroutine(RespondWithAI(senderName, message, npcPos.x, npcPos.y, Random.Range(MIN_DELAY, MAX_DELAY)));
                return;
            }

            // Unaddressed messages get a canned reaction only if the sender stands within 3 units
            // of the bot or mentions its name.
            bool proximate = Vector2.Distance(new Vector2(posX, posY), npcPos) <= PROXIMITY_RADIUS;
            bool mentionsSelf = message.IndexOf(RoomBotConfig.Name, System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                                message.IndexOf(NPC_USER_NAME, System.StringComparison.OrdinalIgnoreCase) >= 0;
            if (!proximate && !mentionsSelf) return;

            // This cooldown is shared by the whole room, not per player. The base 8 s is scaled by
            // ReactionCooldownFactor; a factor of 0.5 would give 4 s.
            if (Time.time - lastCannedTime < CANNED_ROOM_COOLDOWN * RoomBotConfig.ReactionCooldownFactor) return;
            lastCannedTime = Time.time;

            StartCoroutine(RespondCanned(senderName, message, npcPos.x, npcPos.y));
        }

        /// <summary>
        /// Waits a random 0.8 to 1.6 s so the canned reaction does not land instantly after the
        /// player's line.
        /// </summary>
        private IEnumerator RespondCanned(string senderName, string message, float npcX, float npcY)
        {
            yield return new WaitForSeconds(Random.Range(0.8f, 1.6f));
            PostResponse(BotLines.Reaction(message, senderName, RoomBotConfig.Name), npcX, npcY);
        }

        // Where the bot should speak from NOW - tracks its roaming avatar,
        // falling back to the fixed spawn when that is not in this scene.
        private Vector2 SpeakingPosition()
        {
            GameObject bot = GameObject.Find("CoffeBot_Local");
            if (bot != null)
                return new Vector2(bot.transform.position.x, bot.transform.position.z);
            return npcPosition;
        }

        /// <summary>
        /// Posts a "[typing]" marker first, through the realtime broadcast when that succeeds and
        /// otherwise as a chat row, and shows typing dots on the bot's remote avatar for 8 s. It
        /// then waits the given delay and asks the AI. An empty reply posts nothing.
        /// </summary>
        private IEnumerator RespondWithAI(string senderName, string message, float npcX, float npcY, float delay)
        {
            SupabaseClient supabase = SupabaseClient.Instance;
            var mm0 = Object.FindFirstObjectByType<MultiplayerManager>();
            bool sentRealtime = mm0 != null && mm0.BroadcastChat(NPC_USER_ID, RoomBotConfig.Name, "[typing]", npcX, npcY);
            if (!sentRealtime && supabase != null && !string.IsNullOrEmpty(currentRoomId))
                supabase.PostChatMessage(currentRoomId, NPC_USER_ID, RoomBotConfig.Name, "[typing]", npcX, npcY);

            foreach (var rp in Object.FindObjectsByType<RemotePlayer>(FindObjectsSortMode.None))
            {
                if (rp != null && rp.UserId == NPC_USER_ID)
                    TypingDots.Show(rp.gameObject, 8f);
            }

            yield return new WaitForSeconds(delay);

            OpenAIClient ai = OpenAIClient.Instance;
            ChatManager chatManager = Object.FindFirstObjectByType<ChatManager>();
            if (ai != null && ai.IsConfigured && chatManager != null)
            {
                string messagesJson = BuildMessagesJson(chatManager, senderName, message);

                bool waiting = true;
                string response = null;
                // On error, a message containing "429" gets a "resting" line. Any other error
                // falls back to a canned reaction to the message with the address stripped, so the
                // player still gets an answer.
                ai.ChatCompletion(messagesJson, (result) => { response = result; Debug.Log("[NPCResponder] openrouter reply received"); waiting = false; }, (err) => { Debug.LogWarning("[NPCResponder] OpenRouter error: " + err); response = err != null && err.Contains("429") ? BotLines.Pick(BotLines.Resting, senderName, RoomBotConfig.Name) : BotLines.Reaction(StripAddress(message), senderName, RoomBotConfig.Name); Debug.Log("[NPCResponder] fallback reply used"); waiting = false; });
                while (waiting) yield return null;

                if (!string.IsNullOrEmpty(response)) { Debug.Log("[NPCResponder] coffebot reply: " + response); PostResponse(response, npcX, npcY); }
            }
            else
            {
                // With no configured AI client or no ChatManager, the bot answers with a canned
                // reaction straight away.
                PostResponse(BotLines.Reaction(StripAddress(message), senderName, RoomBotConfig.Name), npcX, npcY);
            }
        }

        // "@CoffeBot hello" should reach the backend as "hello" - the mention
        // is an address, not something the player wants to say.
        private static string StripAddress(string message)
        {
            if (string.IsNullOrEmpty(message)) return "";
            var words = new StringBuilder();
            for (int i = 0; i < message.Length; i++)
            {
                if (message[i] == '@') { while (i < message.Length && !char.IsWhiteSpace(message[i])) i++; }
                else words.Append(message[i]);
            }
            return words.ToString().Trim();
        }

        /// <summary>
        /// Caps any context entry at 500 characters and turns null into an empty string so the JSON
        /// never contains a null content.
        /// </summary>
        private static string Clip(string text)
        {
            if (!string.IsNullOrEmpty(text) && text.Length > MaxEntryChars)
                return text.Substring(0, MaxEntryChars);
            return text ?? "";
        }

        /// <summary>
        /// Builds an OpenAI-style messages array: one system entry, up to four recent chat lines,
        /// then the current line last. The system text is trimmed to 1600 characters after the room
        /// config's extra prompt is appended.
        /// </summary>
        private string BuildMessagesJson(ChatManager chatManager, string senderName, string message)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("[");

            string persona = SYSTEM_PROMPT;
            // When a room bot config is active without the "coffee_dev" topic, the coffee and
            // developer sentences are removed from the persona. Replace only matches the exact
            // wording, so editing SYSTEM_PROMPT can silently stop this.
            if (RoomBotConfig.Current != null && System.Array.IndexOf(RoomBotConfig.TopicIds, "coffee_dev") < 0)
            {
                persona = persona
                    .Replace("where indie developers hang out. You love coffee, coding, and making dev jokes. ", "where people hang out. ")
                    .Replace("You can reference coding, coffee, debugging, and developer culture. ", "");
            }
            string sys = persona + RoomBotConfig.PromptExtra();
            if (sys.Length > 1600) sys = sys.Substring(0, 1600);
            sb.Append("{\"role\":\"system\",\"content\":\"");
            sb.Append(EscapeJson(sys));
            sb.Append("\"}");

            string currentLine = senderName + ": " + message;
            var entries = chatManager.MessageHistory;
            int n = entries.Count;
            // The incoming line may already be recorded in history; drop it
            // from the context so it is sent exactly once, trailing.
            if (n > 0 && entries[n - 1].message == message) n--;
            int start = Mathf.Max(0, n - MaxContextLines);
            for (int i = start; i < n; i++)
            {
                var entry = entries[i];
                if (string.IsNullOrEmpty(entry.message) || entry.message.StartsWith("[")) continue;
                // Lines from the bot become assistant turns without a name prefix. Players' lines
                // keep a "name: " prefix so the model can tell speakers apart.
                bool isBot = entry.sender == NPC_USER_NAME || entry.sender == RoomBotConfig.Name;
                sb.Append(",{\"role\":\"");
                sb.Append(isBot ? "assistant" : "user");
                sb.Append("\",\"content\":\"");
                sb.Append(EscapeJson(Clip(isBot ? entry.message : entry.sender + ": " + entry.message)));
                sb.Append("\"}");
            }

            sb.Append(",{\"role\":\"user\",\"content\":\"");
            sb.Append(EscapeJson(Clip(currentLine)));
            sb.Append("\"}]");

            return sb.ToString();
        }

        /// <summary>
        /// Sends the line to the backend and also shows it locally through MultiplayerManager, so
        /// the leader sees its own bot line. The room comes from MultiplayerManager rather than
        /// currentRoomId, and nothing is sent without one.
        /// </summary>
        private void PostResponse(string message, float posX, float posY)
        {
            SupabaseClient supabase = SupabaseClient.Instance;
            if (supabase == null || !supabase.IsConfigured) return;

            MultiplayerManager mm = Object.FindFirstObjectByType<MultiplayerManager>();
            if (mm == null) return;

            string roomId = mm.CurrentRoomId;
            if (string.IsNullOrEmpty(roomId)) return;

            supabase.PostChatMessage(roomId, NPC_USER_ID, RoomBotConfig.Name, message, posX, posY);
            mm.ShowBotLine(NPC_USER_ID, RoomBotConfig.Name, message, posX, posY);
        }

        /// <summary>
        /// Pages through the bot's direct messages ten at a time in ascending id order, advancing
        /// lastDMId past every row seen. Example: with 25 old messages, polls return 10, 10 and 5.
        /// The short page marks sync done, but its rows were already checked before the flag
        /// changed, so none of the 25 are answered.
        /// </summary>
        private IEnumerator DMPollLoop()
        {
            yield return new WaitForSeconds(5f);
            while (true)
            {
                var supabase = SupabaseClient.Instance;
                if (supabase != null && supabase.IsConfigured && IsLeader())
                {
                    string filter = $"to_user_id=eq.{NPC_USER_ID}&id=gt.{lastDMId}&order=id.asc&limit=10";
                    string url = supabase.SupabaseUrl + "/rest/v1/direct_messages?" + filter;
                    bool waiting = true;
                    int rowCount = 0;
                    supabase.GetRaw(url, (json) =>
                    {
                        if (!string.IsNullOrEmpty(json) && json != "[]")
                        {
                            var wrapper = JsonUtility.FromJson<SupabaseClient.DirectMessageRowList>("{\"items\":" + json + "}");
                            if (wrapper?.items != null)
                            {
                                foreach (var dm in wrapper.items)
                                {
                                    rowCount++;
                                    if (dm.id > lastDMId) lastDMId = dm.id;
                                        if (initialDMSyncDone) HandleIncomingDM(dm);
                                }
                            }
                        }
                        if (rowCount < 10) initialDMSyncDone = true;
                        waiting = false;
                    }, (err) => { waiting = false; });
                    while (waiting) yield return null;
                }
                yield return new WaitForSeconds(CHORE_INTERVAL);
            }
        }

        /// <summary>
        /// Spaces replies at least 2 s apart. Example: two DMs arriving at t=100 give the first
        /// wait 0 and move lastDMResponseTime to 100. The second then gets wait 2 and pushes
        /// lastDMResponseTime to 102.
        /// </summary>
        private void HandleIncomingDM(SupabaseClient.DirectMessageRow dm)
        {
            if (dm.from_user_id == NPC_USER_ID) return;
            float wait = Mathf.Max(0f, lastDMResponseTime + DM_COOLDOWN - Time.time);
            lastDMResponseTime = Time.time + wait;

            Debug.Log($"[NPCResponder] DM from {dm.from_user_id}: {dm.message}");
            dmConversationHistory.Add(("user", dm.message));
            while (dmConversationHistory.Count > 20) dmConversationHistory.RemoveAt(0);

            float delay = wait + Random.Range(MIN_DELAY, MAX_DELAY);
            StartCoroutine(RespondToDM(dm.from_user_id, dm.message, delay));
        }

        /// <summary>
        /// DM replies always come from canned reactions with no sender name, after the queued delay
        /// plus 0.8 s.
        /// </summary>
        private IEnumerator RespondToDM(string senderId, string message, float delay)
        {
            yield return new WaitForSeconds(delay + 0.8f);
            string reply = BotLines.Reaction(StripAddress(message), null, NPC_USER_NAME);
            dmConversationHistory.Add(("assistant", reply));
            SendDMResponse(senderId, reply);
        }

        /// <summary>
        /// The row is built by hand with every string escaped, then posted on a coroutine so this
        /// method returns at once.
        /// </summary>
        private void SendDMResponse(string toUserId, string message)
        {
            SupabaseClient supabase = SupabaseClient.Instance;
            if (supabase == null || !supabase.IsConfigured) return;
            string url = supabase.SupabaseUrl + "/rest/v1/direct_messages";
            string body = "{\"from_user_id\":\"" + EscapeJson(NPC_USER_ID) + "\",\"to_user_id\":\"" + EscapeJson(toUserId) + "\",\"message\":\"" + EscapeJson(message) + "\"}";
            StartCoroutine(PostNPCMessage(url, body));
        }

        /// <summary>
        /// Posts directly with the anon key as both apikey and bearer token and a 15 s timeout.
        /// "return=representation" asks the REST endpoint to send back the inserted row. The
        /// outcome is only logged and never retried.
        /// </summary>
        private IEnumerator PostNPCMessage(string url, string jsonBody)
        {
            if (SupabaseClient.Instance == null) yield break;
            {
                using (var request = new UnityEngine.Networking.UnityWebRequest(url, "POST"))
                {
                    request.timeout = 15;
                    request.uploadHandler = new UnityEngine.Networking.UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(jsonBody));
                    request.downloadHandler = new UnityEngine.Networking.DownloadHandlerBuffer();
                    request.SetRequestHeader("apikey", GetAnonKey());
                    request.SetRequestHeader("Authorization", "Bearer " + GetAnonKey());
                    request.SetRequestHeader("Content-Type", "application/json");
                    request.SetRequestHeader("Prefer", "return=representation");
                    yield return request.SendWebRequest();
                    if (request.result != UnityEngine.Networking.UnityWebRequest.Result.Success)
                        Debug.LogWarning("[NPCResponder] DM send failed: " + request.error + " | " + request.downloadHandler?.text);
                    else Debug.Log("[NPCResponder] DM sent successfully");
                }
            }
        }

        private string GetAnonKey()
        {
            var supabase = SupabaseClient.Instance;
            return supabase != null ? supabase.AnonKey : "";
        }

        /// <summary>
        /// Stops the room loops and the DM poll when the component is destroyed.
        /// </summary>
        private void OnDestroy()
        {
            LeaveRoom();
            if (dmPollLoop != null) { StopCoroutine(dmPollLoop); dmPollLoop = null; }
        }

        /// <summary>
        /// Backslashes are escaped first so the backslashes added for quotes and control characters
        /// are not doubled. Null or empty input gives an empty string.
        /// </summary>
        private static string EscapeJson(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
        }
    }
}
