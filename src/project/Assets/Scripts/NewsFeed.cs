using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace NorsaVia.Network
{
    /// <summary>
    /// The Room News Feed: a small, stable set of the latest stories for a
    /// feed room, kept apart from the live chat feed.
    ///
    /// `room_feed_latest`/`room_feed_anchors` return nothing for a non-feed
    /// room, so a healthy empty answer is the not-a-feed-room signal and the
    /// headline line stays hidden.
    ///
    /// One fetch per room, shared by every open panel; a different room
    /// starts a fresh cache.
    /// </summary>
    public static class NewsFeed
    {
        public const string AnchorNameFallback = "Newsdesk";
        public const int HeadlinesOnScreen = 5;
        public const int StoriesKept = 12;
        public const float RefreshSeconds = 60f;

        /// <summary>
        /// Never null: every path assigns an array.
        /// </summary>
        public static Item[] Items { get; private set; } = new Item[0];
        public static bool Available { get; private set; }   // reachable + a feed room
        public static string RoomId { get; private set; }

        /// <summary>The latest stories changed (fetch success, empty, or reset).</summary>
        public static event Action Changed;

        /// <summary>
        /// One-item story handoff to another chat channel: the store holds
        /// exactly ONE story until something takes it or clears it.
        /// </summary>
        public static Item PendingShare { get; private set; }
        public static event Action PendingShareChanged;

        public static void Share(Item it)
        {
            // Only a story with a usable prefix can be shared, so the receiver can always refer to
            // it.
            if (it == null || StoryRef.PrefixOf(it) == null) { return; }
            PendingShare = it;
            PendingShareChanged?.Invoke();
        }

        public static void ClearShare()
        {
            // No event fires when nothing is pending.
            if (PendingShare == null) { return; }
            PendingShare = null;
            PendingShareChanged?.Invoke();
        }

        // -- KNOWN STORIES ---------------------------------------------------------
        // Every prefix we have ever SEEN in a fetched story set, so a token keeps
        // its headline after the live feed rolled past it; an unseen prefix
        // renders as StoryRef.UnknownText.
        private static readonly Dictionary<string, Item> known =
            new Dictionary<string, Item>();

        public static Item Find(string prefix) =>
            prefix != null && known.TryGetValue(prefix.ToLowerInvariant(), out Item it) ? it : null;

        private static void Remember(Item[] items)
        {
            foreach (var it in items)
            {
                var prefix = StoryRef.PrefixOf(it);
                // A later fetch replaces an earlier item with the same prefix.
                if (prefix != null) { known[prefix] = it; }
            }
        }

        // -- THE COORDINATION (pure, testable) -----------------------------------
        //
        // Feed rooms are recognised by their room NAME: the token, the chip label
        // and the default anchor cell for each.
        private static readonly (string token, string chip, int cellX, int cellY)[] FeedRooms = new[]
        {
            ("press room", "World news", 8, 1),
            ("tech talk", "Tech news", 7, 1),
            ("launch pad", "New launches", 5, 1),
            ("game dev corner", "Game dev news", 8, 1),
        };

        public static bool IsFeedRoomName(string roomName) => FeedKey(roomName) != null;

        // The short per-room label for the room's feed; null for a non-feed room.
        public static string ChipFor(string roomName)
        {
            var k = FeedKey(roomName);
            if (k == null) { return null; }
            foreach (var r in FeedRooms)
            {
                // `k` is always one of the FeedRooms tokens, so a match is found here.
                if (r.token == k) { return r.chip; }
            }
            return null;
        }

        // Where the anchor stands by default: a blank chat_user_id, the fallback
        // name and the room's cell. Not a feed room → null: nothing to place.
        public static Anchor DefaultAnchor(string roomId, string roomName)
        {
            var k = FeedKey(roomName);
            if (k == null) { return null; }
            foreach (var r in FeedRooms)
            {
                if (r.token == k)
                {
                    return new Anchor
                    {
                        chat_user_id = "",
                        name = AnchorNameFallback,
                        cell_x = r.cellX,
                        cell_y = r.cellY,
                    };
                }
            }
            return null;
        }

        // Bare-name match INSIDE a full name ("norsavia press room") — treat
        // qualified as the same room.
        static string FeedKey(string roomName)
        {
            if (string.IsNullOrEmpty(roomName)) { return null; }
            var low = roomName.ToLowerInvariant();
            foreach (var r in FeedRooms)
            {
                // Substring match on the lowered name, so "norsavia press room" counts; the first
                // entry in FeedRooms order wins.
                if (low.Contains(r.token)) { return r.token; }
            }
            return null;
        }

        // -- WHO SPEAKS -------------------------------------------------------------
        // The standing anchor lines and the feed bot's own line are both news speakers.
        public static bool IsNewsSpeaker(string userId) => IsAnchorLine(userId) || IsBotLine(userId);

        /// <summary>A standing-anchor roster line (`room-keeper-anchor-…`).</summary>
        public static bool IsAnchorLine(string userId) =>
            !string.IsNullOrEmpty(userId) &&
            userId.StartsWith("room-keeper-anchor-", StringComparison.Ordinal);

        /// <summary>The feed bot's own roster line (`room-keeper-bot-…`).</summary>
        public static bool IsBotLine(string userId) =>
            !string.IsNullOrEmpty(userId) &&
            userId.StartsWith("room-keeper-bot-", StringComparison.Ordinal);

        // -- PARSING (pure, testable: built from canned strings, no network) -----
        //
        // Item fields: title, summary, source, url, published_at, posted_at, id,
        // and the panel fields teaser/image_url (a payload without them parses
        // identically).
        [Serializable] public class Item
        {
            public string title;
            public string summary;
            public string source;
            public string url;
            public string published_at;
            public string posted_at;
            public string id;
            public string teaser;
            public string image_url;
        }

        [Serializable] public class Anchor
        {
            public string chat_user_id;
            public string name;
            public int cell_x;
            public int cell_y;
        }

        [Serializable] class ItemList { public Item[] items; }
        [Serializable] class AnchorList { public Anchor[] items; }

        // Empty (non-array, whitespace) → an empty array: the harmless
        // non-feed-room payload. Items without a title are dropped.
        public static Item[] ParseItems(string json)
        {
            // Only a payload whose first character is '[' is parsed; an object, an error body or
            // leading whitespace all yield an empty array.
            if (string.IsNullOrWhiteSpace(json) || json[0] != '[') { return new Item[0]; }
            // JsonUtility cannot read a top-level array, so the array is wrapped as the `items`
            // field of an object.
            var list = JsonUtility.FromJson<ItemList>("{\"items\":" + json + "}");
            var keep = new List<Item>();
            foreach (var it in list?.items ?? new Item[0])
            {
                // Null entries and blank titles are both dropped.
                if (it != null && !string.IsNullOrWhiteSpace(it.title)) { keep.Add(it); }
            }
            return keep.ToArray();
        }

        public static Anchor[] ParseAnchors(string json)
        {
            if (string.IsNullOrWhiteSpace(json) || json[0] != '[') { return new Anchor[0]; }
            var list = JsonUtility.FromJson<AnchorList>("{\"items\":" + json + "}");
            return list?.items ?? new Anchor[0];
        }

        // One scannable line: the source as a tag, the title clipped to the
        // character budget. Pure; the room view paints it.
        public static string Headline(Item it, int maxChars = 60)
        {
            var tag = string.IsNullOrWhiteSpace(it.source) ? "" : it.source.Trim() + "  ";
            // Assumes a non-null title, which ParseItems guarantees by dropping titleless items.
            var title = it.title.Trim();
            // At least 8 title characters survive even when the tag alone fills the budget.
            var budget = Mathf.Max(8, maxChars - tag.Length);
            // The clipped part keeps budget - 1 characters so the ellipsis fits: maxChars 60 with
            // tag "BBC  " (5) gives budget 55, and a 70-char title becomes 54 chars + "…".
            if (title.Length > budget) { title = title.Substring(0, budget - 1).TrimEnd() + "…"; }
            return tag + title;
        }

        /// <summary>Only plain http/https opens — never javascript:/file:/app schemes.</summary>
        public static bool IsOpenable(string url) =>
            !string.IsNullOrWhiteSpace(url) &&
            (url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
             url.StartsWith("http://", StringComparison.OrdinalIgnoreCase));

        // Test seam: fixed fixture stories without any network.
        public static void SetForTest(Item[] items)
        {
            // Leaves RoomId untouched, so a later Refresh for any room still counts as a room
            // change.
            Items = items ?? new Item[0];
            Remember(Items);
            Available = true;
            Changed?.Invoke();
        }

        public static void Reset()
        {
            Items = new Item[0];
            Available = false;
            RoomId = null;
            known.Clear();
            if (PendingShare != null)
            {
                PendingShare = null;
                PendingShareChanged?.Invoke();
            }
            // Clears the throttle so the next Refresh fetches immediately.
            lastFetch = -999f;
            Changed?.Invoke();
        }

        // -- FETCH (ONE per room, shared) ----------------------------------------
        //
        // A missing client is inert; a different room is a different cache.
        static float lastFetch = -999f;
        static bool fetching;

        public static void Refresh(string roomId, bool force = false)
        {
            var client = SupabaseClient.Instance;
            if (client == null || string.IsNullOrEmpty(roomId)) { return; }
            if (fetching && RoomId == roomId) { return; }
            if (RoomId != roomId)
            {
                // The known-story map is kept across a room switch; only Reset clears it.
                Items = new Item[0];
                Available = false;
                RoomId = roomId;
                // A new room always fetches at once, ignoring the throttle.
                force = true;
            }
            // Uses unscaled time so a paused or slowed game still refreshes every 60 s; lastFetch
            // starting at -999 lets the first call through.
            if (!force && Time.unscaledTime - lastFetch < RefreshSeconds) { return; }
            fetching = true;
            // Stamped when the request starts, so a failed fetch also waits out the interval
            // unless forced.
            lastFetch = Time.unscaledTime;
            // For example {"p_room":"abc","p_limit":12}.
            var body = "{\"p_room\":\"" + roomId + "\",\"p_limit\":" + StoriesKept + "}";
            var asked = roomId;
            client.RawRpc("room_feed_latest", body, json =>
            {
                // A reply for a room we have since left is dropped without touching `fetching`,
                // because that flag now belongs to the newer room's request.
                if (asked != RoomId) { return; }   // the room changed mid-flight
                fetching = false;
                Items = ParseItems(json);
                Remember(Items);
                // An empty but successful answer still sets Available; an empty Items list is what
                // marks a non-feed room.
                Available = true;
                Changed?.Invoke();
            }, _ =>
            {
                if (asked != RoomId) { return; }
                fetching = false;
                // Unlike an empty success, a failure leaves Available false.
                Available = false;                 // the headline line simply stays hidden
                Items = new Item[0];
                Changed?.Invoke();
            });
        }

        // -- PANEL READS -------------------------------------------------------------
        // Comments on one story, keyed by the story's prefix.
        [Serializable] public class Comment
        {
            public string user_name;
            public string message;
            public string created_at;
        }

        // Empty/non-array → [].
        public static Comment[] ParseComments(string json)
        {
            if (string.IsNullOrWhiteSpace(json) || json[0] != '[') { return new Comment[0]; }
            var list = JsonUtility.FromJson<CommentList>("{\"items\":" + json + "}");
            return list?.items ?? new Comment[0];
        }

        [Serializable] class CommentList { public Comment[] items; }

        /// <summary>Read one story's comment thread (up to 8;
        /// `room_story_comments`). No client / no usable prefix / no room /
        /// error → an empty array.</summary>
        public static void ReadComments(Item it, System.Action<Comment[]> done)
        {
            var client = SupabaseClient.Instance;
            var prefix = StoryRef.PrefixOf(it);
            if (client == null || prefix == null || string.IsNullOrEmpty(RoomId))
            {
                // On these early exits `done` runs synchronously, before the method returns.
                done(new Comment[0]);
                return;
            }
            var body = "{\"p_room\":\"" + RoomId + "\",\"p_prefix\":\"" + prefix +
                       "\",\"p_limit\":8}";
            client.RawRpc("room_story_comments", body, json => done(ParseComments(json)),
                          _ => done(new Comment[0]));
        }

        /// <summary>Compact relative time from a UTC timestamp — pure with an
        /// injectable now.</summary>
        public static string TimeAgo(string iso, DateTime? nowUtc = null)
        {
            // A timestamp without an offset is read as UTC, and one with an offset is converted to
            // UTC; unparseable input gives "".
            if (!DateTime.TryParse(iso, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var t)) { return ""; }
            var minutes = ((nowUtc ?? DateTime.UtcNow) - t).TotalMinutes;
            // A future timestamp gives negative minutes and also reads "just now".
            if (minutes < 1) { return "just now"; }
            if (minutes < 60) { return ((int)minutes) + " min ago"; }
            // Whole units are truncated: 90 min gives "1 h ago" and 3000 min gives "2 d ago".
            if (minutes < 1440) { return ((int)(minutes / 60)) + " h ago"; }
            return ((int)(minutes / 1440)) + " d ago";
        }

        /// <summary>Read the room's standing anchors (`room_feed_anchors`).
        /// Any failure/empty → an empty array.</summary>
        public static void ReadAnchors(string roomId, Action<Anchor[]> done)
        {
            var client = SupabaseClient.Instance;
            // Like ReadComments, the early exit calls `done` before returning.
            if (client == null || string.IsNullOrEmpty(roomId)) { done(new Anchor[0]); return; }
            var body = "{\"p_room\":\"" + roomId + "\"}";
            client.RawRpc("room_feed_anchors", body, json => done(ParseAnchors(json)),
                          _ => done(new Anchor[0]));
        }
    }
}
