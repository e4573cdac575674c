using System;
using System.Collections.Generic;
using UnityEngine;

namespace NorsaVia.Network
{
    /// <summary>
    /// The café board: short public updates with replies that reach their author, and the
    /// paid feedback rounds rooms run (a maker sets beans aside, visitors who answer get paid).
    /// Everything goes through the board's RPCs; the board status (which rooms pay for answers
    /// and how many replies wait for this player) is cached and announced on <see cref="StatusChanged"/>.
    /// </summary>
    public static class CafeBoard
    {
        // ---------- shapes ----------

        /// <summary>One board post: a "thought" (an update) or a "feedback" request of a room.</summary>
        [Serializable]
        public class Post
        {
            public long id;
            public string kind;
            public string owner_id;
            public string author;
            public string room_id;
            public string room_name;
            public string body;
            public string link;
            public string created_at;
            public string state;
            public int replies;
            public int unread;
            public int reward;

            /// <summary>Still taking replies: not closed by its author.</summary>
            public bool IsOpen => state != "closed";
        }

        [Serializable]
        public class Reply
        {
            public long id;
            public string user_id;
            public string author;
            public string body;
            public string created_at;
        }

        /// <summary>A room's paid feedback round: beans per answer, places and places left.</summary>
        [Serializable]
        public class Round
        {
            public long id;
            public int reward;
            public int slots;
            public int filled;
            public int left;
            public string task;
            public string expires_at;
            public bool i_was_paid;
        }

        /// <summary>One visitor's feedback on a room's project.</summary>
        [Serializable]
        public class Answer
        {
            public long id;
            public string author;
            public string observation;
            public string suggestion;
            public int rating;
            public int paid;
            public string created_at;
            public string helper_room_slug;
        }

        /// <summary>A room's feedback summary: its project, its running round and, for the
        /// owner, the answers so far.</summary>
        [Serializable]
        public class RoomFeedback
        {
            public bool is_owner;
            public string title;
            public string pitch;
            public Round round;
            public int answer_count;
            public Answer[] answers;

            public bool HasRound => round != null && round.id > 0;
        }

        /// <summary>A room on the board that pays for answers.</summary>
        [Serializable]
        public class BoardRoom
        {
            public string room_id;
            public int reward;
            public bool has_project;
        }

        [Serializable] public class PublishResult { public long id; }
        [Serializable] public class ReplyResult { public long id; public bool already; }
        [Serializable] public class CloseResult { public int refunded; }
        [Serializable] public class RoundResult { public long id; public int reserved; }
        [Serializable] public class SubmitResult { public int paid; public string maker; }

        [Serializable] private class PostList { public Post[] items; }
        [Serializable] private class ReplyList { public Reply[] items; }
        [Serializable] private class HintList { public string[] items; }
        [Serializable] private class Status { public BoardRoom[] rooms; public int unread; }
        [Serializable] private class Failure { public string message; }

        // ---------- status ----------

        private static readonly Dictionary<string, BoardRoom> rooms = new Dictionary<string, BoardRoom>();

        /// <summary>Raised when the board status changed: the paying rooms or the unread count.</summary>
        public static event Action StatusChanged;

        /// <summary>Replies to this player's posts not read yet.</summary>
        public static int Unread { get; private set; }

        /// <summary>The rooms that pay beans for answers right now.</summary>
        public static IEnumerable<BoardRoom> Rooms
        {
            get
            {
                foreach (BoardRoom r in rooms.Values)
                    if (r.reward > 0) yield return r;
            }
        }

        /// <summary>Beans a room pays per answer, 0 when it pays none.</summary>
        public static int RoomReward(string roomId)
        {
            return !string.IsNullOrEmpty(roomId) && rooms.TryGetValue(roomId, out BoardRoom r) ? r.reward : 0;
        }

        /// <summary>The reward a room without its own project asks feedback for; 0 when the room
        /// has a project (its stand shows that instead) or pays nothing.</summary>
        public static int FeedbackReward(string roomId)
        {
            return !string.IsNullOrEmpty(roomId) && rooms.TryGetValue(roomId, out BoardRoom r) && !r.has_project ? r.reward : 0;
        }

        /// <summary>The line a room card shows for a paying room, or null.</summary>
        public static string RoomLabel(string roomId)
        {
            int reward = RoomReward(roomId);
            return reward > 0 ? "Pays " + reward + " beans for feedback" : null;
        }

        /// <summary>Fetches the board status; a failure keeps the last one.</summary>
        public static void RefreshStatus(Action done)
        {
            Call("cafe_board_rooms", "{}", json =>
            {
                Status s = JsonUtility.FromJson<Status>(json);
                rooms.Clear();
                if (s != null && s.rooms != null)
                    foreach (BoardRoom r in s.rooms)
                        if (r != null && !string.IsNullOrEmpty(r.room_id)) rooms[r.room_id] = r;
                Unread = s != null ? s.unread : 0;
                StatusChanged?.Invoke();
                done?.Invoke();
            }, err =>
            {
                Debug.LogWarning("[CafeBoard] Status failed: " + err);
                done?.Invoke();
            });
        }

        // ---------- posts and replies ----------

        /// <summary>A page of posts: filter is "all", "mine", "inbox" (mine with new replies) or
        /// "room" (the room <paramref name="roomId"/>); <paramref name="before"/> is the last id seen, 0 for the newest.</summary>
        public static void Read(string filter, string roomId, long before, Action<Post[]> onSuccess, Action<string> onError)
        {
            string body = "{\"p_filter\":" + Quote(filter) + ",\"p_room\":" + QuoteOrNull(roomId)
                        + ",\"p_before\":" + before + "}";
            Call("cafe_board_read", body, json => onSuccess(JsonUtility.FromJson<PostList>(json)?.items ?? new Post[0]), onError);
        }

        /// <summary>One post as it is now; null when it is gone.</summary>
        public static void ReadPost(long id, Action<Post> onSuccess, Action<string> onError)
        {
            Call("cafe_board_post", "{\"p_id\":" + id + "}", json =>
            {
                Post[] items = JsonUtility.FromJson<PostList>(json)?.items;
                onSuccess(items != null && items.Length > 0 ? items[0] : null);
            }, onError);
        }

        /// <summary>A post's replies, oldest first.</summary>
        public static void Replies(long postId, Action<Reply[]> onSuccess, Action<string> onError)
        {
            Call("cafe_board_replies", "{\"p_post\":" + postId + "}",
                json => onSuccess(JsonUtility.FromJson<ReplyList>(json)?.items ?? new Reply[0]), onError);
        }

        /// <summary>The author read a post's replies up to <paramref name="lastReplyId"/>.</summary>
        public static void Seen(long postId, long lastReplyId)
        {
            Call("cafe_board_seen", "{\"p_post\":" + postId + ",\"p_reply\":" + lastReplyId + "}",
                _ => RefreshStatus(null), _ => { });
        }

        /// <summary>Posts an update. <paramref name="key"/> makes a repeated send post once.</summary>
        public static void Publish(string key, string body, string link, string roomId,
            Action<PublishResult> onSuccess, Action<string> onError)
        {
            string json = "{\"p_key\":" + Quote(key) + ",\"p_body\":" + Quote(body) + ",\"p_link\":" + Quote(link)
                        + ",\"p_room\":" + QuoteOrNull(roomId) + "}";
            Call("cafe_board_publish", json, reply => onSuccess(JsonUtility.FromJson<PublishResult>(reply)), onError);
        }

        /// <summary>Replies to a post; <c>already</c> in the result says the key was used before.</summary>
        public static void ReplyTo(string key, long postId, string body, Action<ReplyResult> onSuccess, Action<string> onError)
        {
            string json = "{\"p_key\":" + Quote(key) + ",\"p_post\":" + postId + ",\"p_body\":" + Quote(body) + "}";
            Call("cafe_board_reply", json, reply => onSuccess(JsonUtility.FromJson<ReplyResult>(reply)), onError);
        }

        /// <summary>Closes a post or a feedback round of this player; a round's unspent beans come back.</summary>
        public static void Close(long id, Action<CloseResult> onSuccess, Action<string> onError)
        {
            Call("cafe_board_close", "{\"p_id\":" + id + "}", reply =>
            {
                CloseResult r = JsonUtility.FromJson<CloseResult>(reply);
                RefreshStatus(null);
                onSuccess(r);
            }, onError);
        }

        // ---------- feedback ----------

        /// <summary>A room's feedback summary; null when the room has nothing to give feedback on.</summary>
        public static void Feedback(string roomId, Action<RoomFeedback> onSuccess, Action<string> onError)
        {
            Call("room_feedback", "{\"p_room\":" + Quote(roomId) + "}", json =>
            {
                bool none = string.IsNullOrEmpty(json) || json.Trim() == "null";
                onSuccess(none ? null : JsonUtility.FromJson<RoomFeedback>(json));
            }, onError);
        }

        /// <summary>Sets beans aside for <paramref name="slots"/> answers of <paramref name="reward"/> beans each.</summary>
        public static void StartRound(string key, string roomId, string task, int reward, int slots,
            Action<RoundResult> onSuccess, Action<string> onError)
        {
            string json = "{\"p_key\":" + Quote(key) + ",\"p_room\":" + Quote(roomId) + ",\"p_task\":" + Quote(task)
                        + ",\"p_reward\":" + reward + ",\"p_slots\":" + slots + "}";
            Call("feedback_round_start", json, reply =>
            {
                RoundResult r = JsonUtility.FromJson<RoundResult>(reply);
                RefreshStatus(null);
                onSuccess(r);
            }, onError);
        }

        /// <summary>Sends a visitor's feedback; the result says what the maker paid for it.</summary>
        public static void SubmitFeedback(string key, string roomId, string noticed, string change,
            Action<SubmitResult> onSuccess, Action<string> onError)
        {
            string json = "{\"p_key\":" + Quote(key) + ",\"p_room\":" + Quote(roomId) + ",\"p_observation\":" + Quote(noticed)
                        + ",\"p_suggestion\":" + Quote(change) + "}";
            Call("feedback_submit", json, reply =>
            {
                SubmitResult r = JsonUtility.FromJson<SubmitResult>(reply);
                RefreshStatus(null);
                onSuccess(r);
            }, onError);
        }

        /// <summary>The feedback hints this player has already seen; nothing is reported on a failure.</summary>
        public static void Hints(Action<string[]> onSuccess)
        {
            Call("feedback_hints", "{}", json => onSuccess(JsonUtility.FromJson<HintList>(json)?.items),
                err => Debug.LogWarning("[CafeBoard] Hints failed: " + err));
        }

        /// <summary>Remembers that a hint was shown; a failure is ignored.</summary>
        public static void HintSeen(string hint)
        {
            Call("feedback_hint_seen", "{\"p_hint\":" + Quote(hint) + "}", _ => { }, _ => { });
        }

        // ---------- transport ----------

        private static string Quote(string text)
        {
            return "\"" + SupabaseClient.EscapeJson(text ?? "") + "\"";
        }

        private static string QuoteOrNull(string text)
        {
            return string.IsNullOrEmpty(text) ? "null" : Quote(text);
        }

        /// <summary>One RPC; a reply that can't be handled is reported as a failure.</summary>
        private static void Call(string rpc, string body, Action<string> done, Action<string> fail)
        {
            SupabaseClient client = SupabaseClient.Instance;
            if (client == null || !client.IsConfigured) { fail?.Invoke("The café board is unavailable right now."); return; }
            client.RawRpc(rpc, body, json =>
            {
                try { done(json); }
                catch (Exception e) { Debug.LogWarning("[CafeBoard] " + e.Message); fail?.Invoke("Something went wrong. Please try again."); }
            }, err => fail?.Invoke(FriendlyError(err)));
        }

        /// <summary>A server-raised message is shown as it is; anything else becomes one plain line.</summary>
        private static string FriendlyError(string raw)
        {
            if (!string.IsNullOrEmpty(raw))
            {
                int brace = raw.IndexOf('{');
                if (brace >= 0)
                {
                    try
                    {
                        Failure f = JsonUtility.FromJson<Failure>(raw.Substring(brace));
                        if (f != null && !string.IsNullOrEmpty(f.message)
                            && !f.message.Contains("function") && !f.message.Contains("relation"))
                            return f.message;
                    }
                    catch (Exception) { }
                }
            }
            return "The café board is unavailable right now. Please try again.";
        }
    }
}
