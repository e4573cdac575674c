using System;
using System.Collections.Generic;
using System.Linq;
using NorsaVia.Progression;
using NorsaVia.UI;
using UnityEngine;

namespace NorsaVia.Network
{
    public class FriendsManager : MonoBehaviour
    {
        private static FriendsManager instance;
        public static FriendsManager Instance => instance;

        FriendshipRow[] friendships = new FriendshipRow[0];
        Dictionary<string, PresenceRow> presenceMap = new Dictionary<string, PresenceRow>();
        private readonly HashSet<string> knownIncomingRequestIds = new HashSet<string>();
        private readonly HashSet<string> knownSentPendingIds = new HashSet<string>();
        private bool hasLoadedFriendships;
        float pollTimer;
        const float POLL_INTERVAL = 10f;

        /// <summary>Message requests. Kept separate from friendships: a pending request lets its
        /// sender write one short note, not a chat.</summary>
        private MessageRequestsData msgReq = new MessageRequestsData();
        private readonly HashSet<string> knownMsgReqIds = new HashSet<string>();
        bool pokeHooked;
        private bool msgReqLoaded;
        /// <summary>Set when the backend call errors on the first load, so the UI can say "not set
        /// up yet" instead of quietly offering an empty inbox. A good refresh clears it, and a later
        /// error does not hide an inbox you already had.</summary>
        private bool msgReqFailed;

        /// <summary>True unless the first load of message requests failed.</summary>
        public bool MessageRequestsAvailable => !msgReqFailed;

        public IReadOnlyList<MessageRequestIn> IncomingMessageRequests => msgReq.incoming;
        public IReadOnlyList<MessageRequestOut> OutgoingMessageRequests => msgReq.outgoing;
        public int IncomingMessageRequestCount => msgReqFailed ? 0 : msgReq.incoming.Length;

        public bool HasAcceptedRequest(string userId) => MessageRequests.IsAccepted(msgReq, userId);

        /// <summary>The open request you sent to this player, or null. Lets the card tell you those
        /// words are waiting instead of rendering a second form over a pending request.</summary>
        public MessageRequestOut PendingTo(string userId)
        {
            foreach (var req in msgReq.outgoing) if (req != null && req.to_user_id == userId) return req;
            return null;
        }

        /// <summary>The open request from this player, or null.</summary>
        public MessageRequestIn PendingFrom(string userId)
        {
            foreach (var req in msgReq.incoming) if (req != null && req.from_user_id == userId) return req;
            return null;
        }

        /// <summary>Record a reply that just said both players are accepted, without waiting for the
        /// next refresh. Safe to apply twice.</summary>
        public void MarkAccepted(string userId)
        {
            if (string.IsNullOrEmpty(userId) || HasAcceptedRequest(userId)) return;
            var copy = new List<string>(msgReq.accepted);
            copy.Add(userId);
            msgReq.accepted = copy.ToArray();
        }

        public event Action OnFriendshipsChanged;
        public bool FriendshipsLoaded => hasLoadedFriendships;

        void Awake() { instance = this; }
        void Start() { Refresh(); }
        public FriendshipRow FindFriendship(string id)
        {
            foreach (var f in friendships) if (f != null && f.id == id) return f;
            return null;
        }

        public int NewFriendCount { get; private set; }
        public void ClearNewFriends() => NewFriendCount = 0;

        void Update()
        {
            if (!pokeHooked)
            {
                pokeHooked = true;
                RealtimeRoom.OnPoke += k => { if (k == "friends" || k == "mreq") pollTimer = 999f; };
            }
            pollTimer += Time.deltaTime;
            if (pollTimer >= NetPolicy.PollInterval(RealtimeRoom.IsLive ? 60f : POLL_INTERVAL, NetHealth.Failures, 120f))
            {
                pollTimer = 0f;
                Refresh();
            }
        }

        public void Refresh() => Refresh(null);

        public void Refresh(Action onLoaded)
        {
            var supa = SupabaseClient.Instance;
            if (supa == null || !supa.IsConfigured) return;

            RefreshMessageRequests();

            supa.GetFriendships(rows =>
            {
                friendships = rows ?? new FriendshipRow[0];
                NotifyIncomingRequests();
                OnFriendshipsChanged?.Invoke();
                onLoaded?.Invoke();
                supa.GetGlobalPresence(presenceRows =>
                {
                    presenceMap.Clear();
                    if (presenceRows != null)
                        foreach (var p in presenceRows) presenceMap[p.user_id] = p;
                    OnFriendshipsChanged?.Invoke();
                }, err => OnFriendshipsChanged?.Invoke());
            }, null);
        }

        void NotifyIncomingRequests()
        {
            var incoming = friendships.Where(f => f.status == "pending" && f.addressee_id == SupabaseClient.Instance?.UserId).ToArray();
            if (hasLoadedFriendships)
            {
                foreach (var request in incoming)
                {
                    if (knownIncomingRequestIds.Contains(request.id)) continue;
                    UnityEngine.Object.FindFirstObjectByType<ToastNotificationUI>()
                        ?.ShowToast("users", "Friend request", "Answer it under Friends, Requests.", CafeUI.Latte);
                }
            }

            string me = SupabaseClient.Instance?.UserId ?? "";
            foreach (var f in friendships)
            {
                if (f.status != "accepted" || f.requester_id != me) continue;
                if (!hasLoadedFriendships || !knownSentPendingIds.Contains(f.id)) continue;
                NewFriendCount++;
                string otherId = f.addressee_id;
                SupabaseClient.Instance?.GetProfile(otherId, profile =>
                {
                    string name = string.IsNullOrEmpty(profile?.display_name) ? "Someone" : profile.display_name;
                    UnityEngine.Object.FindFirstObjectByType<ToastNotificationUI>()
                        ?.ShowToast("users", "New friend", name + " accepted your request.", CafeUI.Latte);
                });
            }

            knownSentPendingIds.Clear();
            foreach (var f in friendships)
                if (f.status == "pending" && f.requester_id == me) knownSentPendingIds.Add(f.id);
            knownIncomingRequestIds.Clear();
            foreach (var request in incoming) knownIncomingRequestIds.Add(request.id);
            hasLoadedFriendships = true;
        }

        /// <summary>Read new message requests. Called whenever the friends list refreshes, which is
        /// also what the poll and the realtime poke both fire, so an incoming request appears within
        /// moments without opening the screen and without a second timer.</summary>
        public void RefreshMessageRequests(Action onLoaded = null)
        {
            var supa = SupabaseClient.Instance;
            if (supa == null || !supa.IsConfigured || GuestGate.IsGuest) return;
            supa.GetMessageRequests(data =>
            {
                msgReqFailed = false;
                msgReq = data;
                foreach (var req in MessageRequests.NewIncoming(knownMsgReqIds, data.incoming, !msgReqLoaded))
                {
                    string name = string.IsNullOrEmpty(req.from_name) ? "Someone" : req.from_name;
                    UnityEngine.Object.FindFirstObjectByType<ToastNotificationUI>()
                        ?.ShowToast("users", "Message request", "Message request from " + name, CafeUI.Latte);
                }
                msgReqLoaded = true;
                OnFriendshipsChanged?.Invoke();
                onLoaded?.Invoke();
            }, err =>
            {
                if (!msgReqLoaded) msgReqFailed = true;
                Debug.Log("[FriendsManager] Message requests not available: " + err);
            });
        }

        /// <summary>Send a request. Every ordinary outcome comes back as a reply with a reason;
        /// onError is for the backend being unreachable.</summary>
        public void SendMessageRequest(string toUserId, string body, Action<MessageRequestReply> onDone, Action<string> onError = null)
        {
            var supa = SupabaseClient.Instance;
            if (supa == null) return;
            supa.SendMessageRequest(toUserId, body, reply =>
            {
                if (reply.ok && reply.reason == "sent")
                    RealtimeRoom.Poke(toUserId, "mreq");
                // can_message only arrives when the other player has already answered yes since
                // this manager last looked, so treat it as news rather than a quirk.
                if (reply.reason == "can_message")
                    MarkAccepted(toUserId);
                RefreshMessageRequests();
                onDone?.Invoke(reply);
            }, onError);
        }

        public void AnswerMessageRequest(string requestId, bool accept, Action<MessageRequestReply> onDone)
        {
            var supa = SupabaseClient.Instance;
            if (supa == null) return;
            supa.AnswerMessageRequest(requestId, accept, reply =>
            {
                if (reply.ok && !string.IsNullOrEmpty(reply.from_user_id))
                {
                    // Tell the other player immediately, so an accepted request arrives as a message
                    // box instead of staying behind a "message pending" card.
                    if (accept)
                    {
                        MarkAccepted(reply.from_user_id);
                        RealtimeRoom.Poke(reply.from_user_id, "dm");
                    }
                    RealtimeRoom.Poke(reply.from_user_id, "mreq");
                }
                RefreshMessageRequests();
                onDone?.Invoke(reply);
            });
        }

        public List<FriendshipRow> AcceptedFriends
        {
            get
            {
                var list = new List<FriendshipRow>();
                foreach (var f in friendships)
                    if (f.status == "accepted") list.Add(f);
                return list;
            }
        }

        public List<FriendshipRow> PendingIncoming
        {
            get
            {
                string me = SupabaseClient.Instance?.UserId ?? "";
                var list = new List<FriendshipRow>();
                foreach (var f in friendships)
                    if (f.status == "pending" && f.addressee_id == me) list.Add(f);
                return list;
            }
        }

        public string GetFriendId(FriendshipRow row)
        {
            string me = SupabaseClient.Instance?.UserId ?? "";
            return row.requester_id == me ? row.addressee_id : row.requester_id;
        }

        /// <summary>Relationship to another player: "accepted", "pending_sent",
        /// "pending_received" or "none".</summary>
        public string GetFriendshipStatus(string userId)
        {
            string me = SupabaseClient.Instance?.UserId ?? "";
            foreach (var f in friendships)
            {
                bool matches = (f.requester_id == me && f.addressee_id == userId) ||
                               (f.requester_id == userId && f.addressee_id == me);
                if (!matches) continue;
                if (f.status == "accepted") return "accepted";
                if (f.status == "pending")
                    return f.requester_id == me ? "pending_sent" : "pending_received";
            }
            return "none";
        }

        public FriendshipRow GetFriendshipRow(string userId)
        {
            string me = SupabaseClient.Instance?.UserId ?? "";
            foreach (var f in friendships)
                if ((f.requester_id == me && f.addressee_id == userId) ||
                    (f.requester_id == userId && f.addressee_id == me))
                    return f;
            return null;
        }

        public PresenceRow GetPresence(string userId)
        {
            presenceMap.TryGetValue(userId, out var p);
            return p;
        }

        public void SendRequest(string addresseeId, Action onDone = null)
        {
            if (GuestGate.Block("add friends")) return;
            var supa = SupabaseClient.Instance;
            if (supa == null) return;
            supa.SendFriendRequest(addresseeId, () => Refresh(onDone));
        }

        public void AcceptRequest(string friendshipId, Action onDone = null)
        {
            if (GuestGate.Block("add friends")) return;
            var supa = SupabaseClient.Instance;
            if (supa == null) return;
            supa.AcceptFriendRequest(friendshipId, () => { Refresh(onDone); var pm = ProgressionManager.Instance; if (pm != null) pm.OnFriendMade(); AchievementStore.Poke(); });
        }

        public void DeclineRequest(string friendshipId, Action onDone = null)
        {
            var supa = SupabaseClient.Instance;
            if (supa == null) return;
            supa.DeclineFriendRequest(friendshipId, () => Refresh(onDone));
        }
    }
}
