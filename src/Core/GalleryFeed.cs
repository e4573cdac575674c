/*
 * Keeps the Launch Gallery's chamber slots, fetched through the "gallery_slots" RPC, and holds the
 * message-request data types and helpers along with the plain serializable rows for presence,
 * chat, regulars and friendships. Refresh throttles fetches by unscaled time and blocks
 * overlapping calls, and ParseSlots filters and orders what comes back. Changed fires after every
 * fetch result, Reset and SetForTest, so listeners re-read Slots and Available then.
 * MessageRequests turns backend JSON into objects whose arrays are never null, finds incoming
 * requests not yet seen, and maps each reply reason to the text the player is shown.
 */
using System;
using System.Collections.Generic;
using NorsaVia.Room;
using UnityEngine;

namespace NorsaVia.Network
{
    /// <summary>
    /// What hangs in the chambers of the Launch Gallery. The slots come from the backend
    /// and are fetched again at most every ten minutes unless a refresh is forced.
    /// </summary>
    public static class GalleryFeed
    {
        /// <summary>
        /// Valid chamber numbers run from 1 to this value inclusive; ParseSlots drops any slot
        /// outside that range.
        /// </summary>
        public const int Chambers = 6;
        /// <summary>
        /// Compared with Time.unscaledTime in Refresh, so a paused or slowed timescale does not
        /// stretch the wait.
        /// </summary>
        public const float RefreshSeconds = 600f;

        /// <summary>
        /// Set before the RPC and cleared in both callbacks; while it is set, Refresh returns at
        /// once, even when forced.
        /// </summary>
        private static bool fetching;
        /// <summary>
        /// The large negative start lets the first Refresh pass the throttle, since unscaledTime
        /// minus -9999 is always at least 600. Reset restores it.
        /// </summary>
        private static float lastFetch = -9999f;

        /// <summary>
        /// True after any successful response, even one that parses to no slots, and false after an
        /// error or Reset.
        /// </summary>
        public static bool Available { get; private set; }
        public static Slot[] Slots { get; private set; } = new Slot[0];

        public static event Action Changed;

        /// <summary>
        /// The match is a case-insensitive substring test, so "The Launch Gallery West" counts as a
        /// gallery room.
        /// </summary>
        public static bool IsGalleryRoomName(string roomName) =>
            !string.IsNullOrEmpty(roomName) && roomName.ToLowerInvariant().Contains("launch gallery");

        public static bool IsGalleryLayout(RoomLayout layout)
        {
            return layout != null && layout.id == "launch_gallery";
        }

        /// <summary>
        /// Gives -1 for a null or non-gallery layout; otherwise the chamber is whatever island the
        /// layout reports for the cell.
        /// </summary>
        public static int ChamberOf(RoomLayout layout, Vector2Int cell)
        {
            return IsGalleryLayout(layout) ? layout.IslandOf(cell) : -1;
        }

        /// <summary>
        /// Linear scan that returns the first slot with this chamber number, or null when none
        /// hangs there.
        /// </summary>
        public static Slot SlotFor(int chamber)
        {
            foreach (var s in Slots) if (s != null && s.slot == chamber) return s;
            return null;
        }

        /// <summary>Read the backend's array of slots. Keeps only slots with a chamber in range
        /// and a title, ordered by chamber.</summary>
        public static Slot[] ParseSlots(string json)
        {
            // The first character is checked untrimmed, so a leading space before '[' also yields
            // an empty result.
            if (string.IsNullOrWhiteSpace(json) || json[0] != '[') return new Slot[0];
            SlotList list;
            // JsonUtility cannot read a top-level array, so the array is wrapped as the items
            // field of SlotList. Malformed JSON is caught and becomes an empty array.
            try { list = JsonUtility.FromJson<SlotList>("{\"items\":" + json + "}"); }
            catch (Exception) { return new Slot[0]; }
            var slots = new List<Slot>();
            if (list?.items != null)
                foreach (var s in list.items)
                    if (s != null && s.slot >= 1 && s.slot <= Chambers && !string.IsNullOrWhiteSpace(s.title))
                        slots.Add(s);
            // Two slots with the same chamber number are both kept; SlotFor then returns whichever
            // one sorts first.
            slots.Sort((a, b) => a.slot.CompareTo(b.slot));
            return slots.ToArray();
        }

        public static string SourceLine(Slot s)
        {
            if (s == null) return "";
            // Example: a project with no source and supports_today 3 gives "Launched here today ·
            // 3 supports"; a non-project with no source gives "".
            string line = string.IsNullOrWhiteSpace(s.source)
                ? (s.IsProject ? "Launched here today" : "")
                : s.source.Trim();
            if (s.IsProject && s.supports_today > 0)
                line += (line.Length > 0 ? " · " : "")
                    + (s.supports_today == 1 ? "1 support" : s.supports_today + " supports");
            return line;
        }

        /// <summary>
        /// Only the scheme prefix is checked, without regard to case; the rest of the URL is not
        /// examined.
        /// </summary>
        public static bool IsOpenable(string url)
        {
            return !string.IsNullOrWhiteSpace(url) &&
                   (url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
                    url.StartsWith("http://", StringComparison.OrdinalIgnoreCase));
        }
        /// <summary>Word-boundary truncation so a wall frame never clips on a broken word.</summary>
        public static string Cut(string text, int max)
        {
            // Trace with "Hello wide world" and max 12: the text is longer than 12, so it is cut
            // to 11 characters, "Hello wide ". The last space sits at index 10, which is past 6,
            // so the result is "Hello wide…". Null input becomes "".
            var t = (text ?? "").Trim();
            if (t.Length <= max) return t;
            // Max(1, …) keeps at least one character, so a max of 0 or 1 still returns one
            // character plus the ellipsis.
            t = t.Substring(0, Mathf.Max(1, max - 1));
            int space = t.LastIndexOf(' ');
            // The cut falls back to a space only in the later half of the text; otherwise the word
            // is split to avoid losing most of it.
            if (space > max / 2) t = t.Substring(0, space);
            return t.TrimEnd(',', ';', ':', '.', '-', ' ') + "…";
        }

        /// <summary>
        /// Marks the feed available and notifies listeners without touching fetching or lastFetch.
        /// </summary>
        public static void SetForTest(Slot[] slots)
        {
            Slots = slots ?? new Slot[0];
            Available = true;
            Changed?.Invoke();
        }

        public static void Reset()
        {
            Slots = new Slot[0];
            Available = false;
            lastFetch = -9999f;
            Changed?.Invoke();
        }

        public static void Refresh(bool force = false)
        {
            var supa = SupabaseClient.Instance;
            if (supa == null || fetching) return;
            // Unforced calls within 600 seconds of the last request are ignored; force skips only
            // this check, not the fetching guard.
            if (!force && Time.unscaledTime - lastFetch < RefreshSeconds) return;
            fetching = true;
            // The time is stamped when the request goes out, so a failed fetch also waits the full
            // interval unless forced.
            lastFetch = Time.unscaledTime;
            supa.RawRpc("gallery_slots", "{}", json =>
            {
                fetching = false;
                Slots = ParseSlots(json);
                Available = true;
                Changed?.Invoke();
            }, err =>
            {
                fetching = false;
                Available = false;
                Slots = new Slot[0];
                Changed?.Invoke();
            });
        }

        /// <summary>
        /// Field names match the backend's JSON keys, which is how JsonUtility fills them.
        /// </summary>
        [Serializable]
        public class Slot
        {
            public int slot;
            public string kind;
            public string project_id;
            public string room_id;
            public string room_slug;
            public string title;
            public string pitch;
            public string image_url;
            public string url;
            public string source;
            public string refreshed_at;
            public int supports_today;

            public bool IsProject => kind == "project";
        }

        [Serializable] private class SlotList { public Slot[] items; }
    }

    [System.Serializable] public class MessageRequestIn
    {
        public string id;
        public string from_user_id;
        public string from_name;
        public string body;
        public string created_at;
    }

    [System.Serializable] public class MessageRequestOut
    {
        public string id;
        public string to_user_id;
        public string to_name;
        public string body;
        public string created_at;
    }

    /// <summary>
    /// The empty defaults cover construction here, and ParseData fills in any array the JSON left
    /// null, so FriendsManager can read Length without null checks.
    /// </summary>
    [System.Serializable] public class MessageRequestsData
    {
        public MessageRequestIn[] incoming = new MessageRequestIn[0];
        public MessageRequestOut[] outgoing = new MessageRequestOut[0];
        public string[] accepted = new string[0];
    }

    [System.Serializable] public class MessageRequestReply
    {
        public bool ok;
        public string reason;
        public string from_user_id;
    }

    /// <summary>
    /// Message requests: the short note a player sends before the two of them can message each
    /// other. Parses the backend's data and replies and says what to show for each reply.
    /// </summary>
    public static class MessageRequests
    {
        public const int MaxLength = 500;

        /// <summary>
        /// Never returns null: empty or malformed JSON gives an empty data object with three empty
        /// arrays.
        /// </summary>
        public static MessageRequestsData ParseData(string json)
        {
            MessageRequestsData data = null;
            if (!string.IsNullOrEmpty(json))
            {
                try { data = JsonUtility.FromJson<MessageRequestsData>(json); }
                catch (Exception) { data = null; }
            }
            if (data == null) data = new MessageRequestsData();
            if (data.incoming == null) data.incoming = new MessageRequestIn[0];
            if (data.outgoing == null) data.outgoing = new MessageRequestOut[0];
            if (data.accepted == null) data.accepted = new string[0];
            return data;
        }

        public static MessageRequestReply ParseReply(string json)
        {
            MessageRequestReply reply = null;
            if (!string.IsNullOrEmpty(json))
            {
                try { reply = JsonUtility.FromJson<MessageRequestReply>(json); }
                catch (Exception) { reply = null; }
            }
            // A missing or unreadable reply becomes ok false with reason "error", which OutcomeFor
            // sends to its default message.
            return reply ?? new MessageRequestReply { ok = false, reason = "error" };
        }

        /// <summary>Everything in <paramref name="now"/> the caller had not already been shown.
        /// The set is replaced rather than extended, so a request that has since been answered
        /// drops out of it.</summary>
        public static System.Collections.Generic.List<MessageRequestIn> NewIncoming(
            System.Collections.Generic.HashSet<string> known,
            MessageRequestIn[] now,
            bool firstLoad)
        {
            // known must not be null, because it is cleared on every call. Example: known {a}, now
            // [a, b], firstLoad false: the call returns [b] and known becomes {a, b}. On the first
            // load nothing is returned, but known is still filled.
            var fresh = new System.Collections.Generic.List<MessageRequestIn>();
            if (now != null)
                foreach (var req in now)
                    if (req != null && !string.IsNullOrEmpty(req.id) && !firstLoad && !known.Contains(req.id))
                        fresh.Add(req);
            known.Clear();
            if (now != null)
                foreach (var req in now)
                    if (req != null && !string.IsNullOrEmpty(req.id)) known.Add(req.id);
            return fresh;
        }

        /// <summary>
        /// A plain ordinal scan of the accepted ids; a null data object, a null array or a blank id
        /// gives false.
        /// </summary>
        public static bool IsAccepted(MessageRequestsData data, string userId)
        {
            if (data == null || string.IsNullOrEmpty(userId) || data.accepted == null) return false;
            foreach (var id in data.accepted) if (id == userId) return true;
            return false;
        }

        /// <summary>What to tell the player, given what the backend answered. An empty
        /// <see cref="title"/> means there is nothing to show; openChat means a conversation is
        /// already possible.</summary>
        public struct Outcome { public string title; public string text; public bool openChat; public bool openRequests; }

        /// <summary>
        /// A blank name becomes "them". "can_message" returns an empty title with openChat set, and
        /// any unlisted reason, "error" included, falls to the generic "Not sent".
        /// </summary>
        public static Outcome OutcomeFor(string reason, string name)
        {
            string to = string.IsNullOrWhiteSpace(name) ? "them" : name;
            switch (reason)
            {
                case "sent":
                    return new Outcome { title = "Request sent", text = "They can accept it under Requests." };
                case "pending":
                    return new Outcome { title = "Request", text = "You already sent a request. Waiting for " + to + "." };
                case "they_asked":
                    return new Outcome { title = "Message request", text = to + " already sent you a request. Answer it under Requests.", openRequests = true };
                case "can_message":
                    return new Outcome { openChat = true };
                case "rate_limit":
                    return new Outcome { title = "Too many requests", text = "You sent a lot of requests today. Try again tomorrow." };
                case "word_filter":
                    return new Outcome { title = "Not sent", text = "That was not sent. Please keep it friendly." };
                case "bad_text":
                    return new Outcome { title = "Not sent", text = "Write a short message first (up to " + MaxLength + " letters)." };
                case "unknown_user":
                    return new Outcome { title = "Not sent", text = "You can only send requests to registered players." };
                case "guest":
                    return new Outcome { title = "Register for free", text = "Register for free to send message requests." };
                default:
                    return new Outcome { title = "Not sent", text = "Could not send the request. Please try again." };
            }
        }
    }

    /// <summary>
    /// A presence row; FriendsManager keys these by user_id, so a later row for the same user
    /// replaces an earlier one.
    /// </summary>
    [Serializable]
    public class PresenceRow
    {
        public long id;
        public string user_id;
        public string user_name;
        public string room_id;
        public float pos_x;
        public float pos_y;
        public string last_seen_at;
        public string status_text;
        public int facing;
        public string pet;
    }

    /// <summary>
    /// Each *List class has the same single items field as SlotList, the shape needed to read an
    /// array through JsonUtility.
    /// </summary>
    [Serializable]
    public class PresenceRowList
    {
        public PresenceRow[] items;
    }

    [Serializable]
    public class ChatRow
    {
        public long id;
        public string room_id;
        public string user_id;
        public string user_name;
        public string message;
        public float pos_x;
        public float pos_y;
        public string created_at;
        public bool is_keeper;
    }

    [Serializable]
    public class ChatRowList
    {
        public ChatRow[] items;
    }

    [Serializable]
    public class RegularRoomData
    {
        public string room_id;
        public string room_name;
        public string became_regular_at;
    }

    [Serializable]
    public class RegularRoomDataList
    {
        public RegularRoomData[] items;
    }

    [Serializable]
    public class RoomRegularData
    {
        public string user_id;
        public string display_name;
        public long active_days;
        public string became_regular_at;
    }

    [Serializable]
    public class RoomRegularDataList
    {
        public RoomRegularData[] items;
    }

    /// <summary>
    /// status is compared with "pending" and "accepted" in FriendsManager, and a row is matched
    /// from either side through requester_id and addressee_id.
    /// </summary>
    [Serializable]
    public class FriendshipRow
    {
        public string id;
        public string requester_id;
        public string addressee_id;
        public string status;
        public string created_at;
    }

    [Serializable]
    public class FriendshipRowList
    {
        public FriendshipRow[] items;
    }
}
