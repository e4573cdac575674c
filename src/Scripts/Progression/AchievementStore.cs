/*
 * Keeps the signed-in player's achievement catalog and progress as last sent by the server, and
 * schedules when to ask again. A hidden Runner component drives the schedule: a first Sync once
 * the client is authenticated, any due Poke deadline, and a re-check every 120 seconds. Sync calls
 * the achievements_sync RPC, and Apply replaces the stored state, raises Changed and hands newly
 * earned ids to the Runner coroutine for toasts. Event reports a server-side trigger and then
 * pokes, while Of fetches another player's view without touching this state. BadgeDefinitions is a
 * separate local table built lazily on first access, and ShopItem is plain data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using NorsaVia.Network;
using NorsaVia.UI;

namespace NorsaVia.Progression
{
    /// <summary>
    /// The server's word on achievements. Catalog and progress come from the
    /// achievements_sync RPC; the client only shows them.
    /// </summary>
    public static class AchievementStore
    {
        /// <summary>
        /// JsonUtility maps JSON keys to these public fields by name, so the field names must match
        /// the keys in the achievements_sync reply.
        /// </summary>
        [Serializable]
        public class Item
        {
            public string id;
            public string title;
            public string description;
            public string category;
            public string unlocked_at;   // UTC ISO, null while locked
            public int beans;
            public int threshold;
            public int progress;
            public int sort;
            public bool unlocked;
            public bool secret;
        }

        /// <summary>
        /// Reply shape of achievements_sync; it is read only by the Sync callback and Apply.
        /// </summary>
        [Serializable]
        private class SyncResult
        {
            public Item[] items;
            public string[] newly;   // freshly earned ids
            public int unlocked;
            public int total;
            public int balance;
        }

        /// <summary>
        /// Reduced entry for another player's list: no progress, threshold or beans, only what Of's
        /// caller needs to show a badge.
        /// </summary>
        [Serializable]
        public class OtherItem
        {
            public string id;
            public string title;
            public string category;
            public string unlocked_at;   // null while locked
        }

        /// <summary>
        /// Parsed reply of achievements_of, passed as-is to the caller of Of.
        /// </summary>
        [Serializable]
        public class OtherResult
        {
            public OtherItem[] items;
            public int unlocked;
            public int total;
            public bool guest;
        }

        /// <summary>
        /// Starts as an empty array rather than null, so Get and readers of Items see zero entries
        /// before the first sync. Apply swaps in a whole new array, so a reader holding the old
        /// reference keeps the old list.
        /// </summary>
        static Item[] items = new Item[0];
        /// <summary>
        /// Read-only only as a list; the Item objects inside can still be changed by callers.
        /// </summary>
        public static IReadOnlyList<Item> Items
        {
            get { return items; }
        }

        static int unlockedCount;
        static int totalCount;
        /// <summary>
        /// Set true only by Apply and cleared by Reset, which is what HasData reports.
        /// </summary>
        static bool loaded;
        public static int Unlocked
        {
            get { return unlockedCount; }
        }
        public static int Total
        {
            get { return totalCount; }
        }
        public static bool HasData
        {
            get { return loaded; }
        }

        /// <summary>Unscaled time of the last successful sync, -1 if none.</summary>
        public static float LastSyncAt { get; private set; } = -1f;

        /// <summary>
        /// Unscaled time at which a pending sync is due, -1 if none.
        /// </summary>
        static float pokeAt = -1f;

        /// <summary>Fired on every state change (sync, reset).</summary>
        public static event Action Changed;

        /// <summary>
        /// Keeps two achievements_sync calls from overlapping; both the success and the error
        /// callback clear it.
        /// </summary>
        static bool inFlight;
        /// <summary>
        /// Consumed only on the success path, where it is turned into a Poke.
        /// </summary>
        static bool again;   // a sync RPC is in flight, one more is owed

        /// <summary>Clears all state, e.g. after a sign-out.</summary>
        public static void Reset()
        {
            items = new Item[0];
            unlockedCount = totalCount = 0;
            loaded = false;
            LastSyncAt = -1f;
            // Listeners are told even on a reset so views can drop to the empty state.
            Changed?.Invoke();
        }

        /// <summary>
        /// Sprite cache per id. A null value is cached too: a missing file
        /// is asked for once.
        /// Loaded from Resources/Achievements/{id}.
        /// </summary>
        static readonly Dictionary<string, Sprite> sprites = new Dictionary<string, Sprite>();

        public static Sprite Icon(string id)
        {
            if (string.IsNullOrEmpty(id))
                return null;
            // A cached null fails the hit != null test, so an id with no texture is looked up
            // again on each call.
            if (sprites.TryGetValue(id, out Sprite hit) && hit != null)
                return hit;

            Sprite sprite = null;
            // Looked up under Resources at Achievements/{id}; the texture is wrapped in a sprite
            // covering its whole area, centred pivot, 100 pixels per unit.
            var texture = Resources.Load<Texture2D>("Achievements/" + id);
            if (texture != null)
            {
                texture.filterMode = FilterMode.Bilinear;
                sprite = Sprite.Create(texture,
                    new Rect(0, 0, texture.width, texture.height),
                    new Vector2(0.5f, 0.5f), 100f);
            }
            // Stores the result, null included, overwriting any earlier entry for the id.
            sprites[id] = sprite;
            return sprite;
        }

        /// <summary>
        /// Tint laid over a locked badge: black at 55%.
        /// </summary>
        public static readonly Color LockedTint = new Color(0f, 0f, 0f, 0.55f);

        /// <summary>Parses a UTC ISO stamp into a local "d MMM" date.</summary>
        public static string DateText(string iso)
        {
            // AssumeUniversal reads a stamp without an offset as UTC and AdjustToUniversal keeps
            // it in UTC, so ToLocalTime shifts it to the device zone. The invariant culture fixes
            // English month abbreviations; empty or unparsable input gives "".
            if (!string.IsNullOrEmpty(iso) &&
                DateTime.TryParse(iso, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime stamp))
                return stamp.ToLocalTime().ToString("d MMM", CultureInfo.InvariantCulture);
            return "";
        }

        /// <summary>Same stamp with year, for the long date rows ("d MMM yyyy").</summary>
        public static string DateTextFull(string iso)
        {
            // Same parsing as DateText, only the output format adds the year.
            if (!string.IsNullOrEmpty(iso) &&
                DateTime.TryParse(iso, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime stamp))
                return stamp.ToLocalTime().ToString("d MMM yyyy", CultureInfo.InvariantCulture);
            return "";
        }

        /// <summary>Backend category keys in catalog order.</summary>
        public static readonly string[] Categories =
        {
            "First steps", "Regular", "Social", "Builder", "Host", "Maker", "Explorer", "Collector", "Secret"
        };

        /// <summary>
        /// The single hidden component, created on demand by Ensure.
        /// </summary>
        static Runner runner;

        /// <summary>
        /// Creates the runner at most once and only in play mode; DontDestroyOnLoad keeps it, and
        /// so the sync schedule, alive across scene loads.
        /// </summary>
        public static void Ensure()
        {
            if (runner != null || !Application.isPlaying)
                return;
            var go = new GameObject("AchievementStore");
            UnityEngine.Object.DontDestroyOnLoad(go);
            runner = go.AddComponent<Runner>();
        }

        /// <summary>
        /// Reads the whole state from the server, which returns every
        /// achievement with its progress and the freshly earned ids.
        /// </summary>
        public static void Sync()
        {
            // The checks below run in order: missing config or sign-in, then guest, then a call
            // already in flight.
            Ensure();
            var client = SupabaseClient.Instance;
            if (client == null || !client.IsConfigured || !client.IsAuthenticated)
            {
                // Config may arrive later, retry in three seconds.
                pokeAt = Time.unscaledTime + 3f;
                return;
            }
            // Clearing pokeAt here cancels any pending retry for guests.
            if (GuestGate.IsGuest)
            {
                // Guests have nothing to unlock.
                pokeAt = -1f;
                return;
            }
            // A second request while one is out is folded into the again flag; clearing pokeAt
            // stops the Runner from calling Sync every frame meanwhile.
            if (inFlight)
            {
                again = true;
                pokeAt = -1f;
                return;
            }

            inFlight = true;
            // Cleared before the call so a Poke made during the round trip arms a fresh deadline.
            pokeAt = -1f;
            // Local wall clock hour, sent along for the night_owl criterion.
            string body = "{\"p_local_hour\":" + DateTime.Now.Hour + "}";
            client.CallBeanRpc("achievements_sync", body,
                json =>
                {
                    inFlight = false;
                    SyncResult r = null;
                    try {
                        // A parse error leaves r null and is handled like a reply with no list: a
                        // warning is logged and the stored state stays as it was.
                        r = JsonUtility.FromJson<SyncResult>(json);
                    } catch (Exception) {
                    }
                    if (r != null && r.items != null)
                        Apply(r);
                    else
                        Debug.LogWarning("[Achievements] sync gave no list");
                    // The owed sync is scheduled through Poke, so it runs three seconds later
                    // rather than at once.
                    if (again)
                    {
                        again = false;
                        Poke();
                    }
                },
                err =>
                {
                    inFlight = false;
                    Debug.LogWarning("[Achievements] sync failed: " + err);
                });
        }

        /// <summary>
        /// Tells the server something happened that cannot be observed from
        /// public state, then schedules a sync.
        /// </summary>
        public static void Event(string key)
        {
            // Unlike Sync this does not check IsAuthenticated; it returns silently for guests or
            // missing config.
            var client = SupabaseClient.Instance;
            if (client == null || !client.IsConfigured || GuestGate.IsGuest)
                return;
            // The key is escaped before being put into the JSON body.
            client.CallBeanRpc("achievement_event",
                "{\"p_key\":\"" + SupabaseClient.EscapeJson(key) + "\"}",
                _ => Poke(),
                err => Debug.LogWarning("[Achievements] event " + key + " failed: " + err));
            // Poke only arms when nothing is pending, so the second Poke on success matters only
            // if the first deadline has already fired and cleared.
            Poke();
        }

        /// <summary>
        /// Public view of another player's achievements (achievements_of RPC).
        /// Leaves our own state alone.
        /// </summary>
        public static void Of(string userId, Action<OtherResult> done)
        {
            // done receives null for missing config or user id, an unparsable reply, or an RPC
            // error, so callers must handle null. done itself may be null.
            var client = SupabaseClient.Instance;
            if (client == null || !client.IsConfigured || string.IsNullOrEmpty(userId))
            {
                done?.Invoke(null);
                return;
            }
            client.CallBeanRpc("achievements_of",
                "{\"p_user\":\"" + SupabaseClient.EscapeJson(userId) + "\"}",
                json =>
                {
                    OtherResult r = null;
                    try {
                        r = JsonUtility.FromJson<OtherResult>(json);
                    } catch (Exception) {
                    }
                    done?.Invoke(r);
                },
                _ => done?.Invoke(null));
        }

        /// <summary>
        /// Arms the next sync three seconds of unscaled time after the first
        /// trigger, so a burst of events shares one round trip.
        /// </summary>
        public static void Poke()
        {
            // The deadline is set by the first poke and not pushed back: pokes at 10, 11 and 12
            // seconds give one sync at 13.
            Ensure();
            if (pokeAt < 0f)
                pokeAt = Time.unscaledTime + 3f;
        }

        /// <summary>
        /// Runs only with a parsed reply whose items list is not null.
        /// </summary>
        static void Apply(SyncResult res)
        {
            items = res.items;
            unlockedCount = res.unlocked;
            // A missing or zero total falls back to the list size: total 0 with 21 items gives
            // Total 21.
            totalCount = res.total > 0 ? res.total : res.items.Length;
            loaded = true;
            LastSyncAt = Time.unscaledTime;

            // Toasts for the fresh ones, and a balance refresh on the
            // progression manager.
            if (res.newly != null && res.newly.Length > 0)
            {
                // The toast coroutine starts after items is replaced, so Get inside ShowNewly
                // finds the fresh titles and bean values.
                Ensure();
                if (runner != null)
                    runner.StartCoroutine(runner.ShowNewly(res.newly));
                // Only when something was newly earned is the progression manager asked to reload
                // from the server.
                ProgressionManager.Instance?.RefreshFromServer();
            }

            // Raised last so listeners see the complete new state.
            Changed?.Invoke();
        }

        /// <summary>
        /// Linear search returning the first match; null for an unknown id or before the first
        /// sync.
        /// </summary>
        public static Item Get(string id)
        {
            foreach (var it in items)
                if (it.id == id)
                    return it;
            return null;
        }

        /// <summary>
        /// Runs the first sync once signed in, pending pokes, and a re-check
        /// every 120 seconds.
        /// </summary>
        class Runner : MonoBehaviour
        {
            /// <summary>
            /// This first value is replaced on the first authenticated frame, so the 120-second
            /// cycle counts from sign-in.
            /// </summary>
            float nextTimer = 120f;
            bool firstDone;

            /// <summary>
            /// At most one Sync per frame, in priority order: first sync, due poke, periodic timer.
            /// Nothing runs until the client is configured and authenticated.
            /// </summary>
            void Update()
            {
                var c = SupabaseClient.Instance;
                if (c == null || !c.IsConfigured || !c.IsAuthenticated)
                    return;
                if (!firstDone)
                {
                    firstDone = true;
                    nextTimer = Time.unscaledTime + 120f;
                    Sync();
                    return;
                }
                // Sync clears pokeAt, or pushes it three seconds on, so a due poke does not fire
                // again on the next frame. Poke-triggered syncs do not reset the 120-second timer.
                if (pokeAt >= 0f && Time.unscaledTime >= pokeAt)
                {
                    Sync();
                    return;
                }
                if (Time.unscaledTime >= nextTimer)
                {
                    nextTimer = Time.unscaledTime + 120f;
                    Sync();
                }
            }

            public System.Collections.IEnumerator ShowNewly(string[] newly)
            {
                // The toast UI is looked up here and again before each shown toast while it is
                // still missing.
                var toasts = UnityEngine.Object.FindFirstObjectByType<ToastNotificationUI>();
                int total = 0;
                int shown = 0;
                int extra = 0;
                int extraBeans = 0;
                // Example with five ids: three toasts 1.4 seconds apart in real time, then one "2
                // more achievements" toast after a further 1.4-second wait. Ids missing from items
                // count 0 beans and show the raw id.
                foreach (string id in newly)
                {
                    Item item = Get(id);
                    int beans = item != null ? item.beans : 0;
                    total += beans;
                    // Beyond three in one sync: one summary toast for the rest.
                    if (shown >= 3)
                    {
                        extra++;
                        extraBeans += beans;
                        continue;
                    }
                    shown++;
                    if (toasts == null)
                        toasts = UnityEngine.Object.FindFirstObjectByType<ToastNotificationUI>();
                    toasts?.ShowToast("kit-trophy", "Achievement: " + (item != null ? item.title : id),
                        beans > 0 ? "+" + beans + " beans" : "Unlocked", GlassKit.Amber);
                    // No wait after the last toast when every id gets its own toast.
                    if (shown < newly.Length)
                        yield return new WaitForSecondsRealtime(1.4f);
                }
                if (extra > 0)
                    toasts?.ShowToast("kit-trophy", extra + " more achievements",
                        extraBeans > 0 ? "+" + extraBeans + " beans" : "Unlocked", GlassKit.Amber);
                // The bean pop covers every new id, including those folded into the summary toast.
                if (total > 0)
                    RoomHudUI.PopBeans(total);
            }
        }
    }

    /// <summary>
    /// Local badge definition.
    /// </summary>
    public class BadgeDefinition
    {
        public string id;
        public string displayName;
        public BadgeCategory category;
        public string icon;
        public string description;
        public BadgeDefinition(string id, string displayName, BadgeCategory category, string icon, string description)
        {
            this.id = id;
            this.displayName = displayName;
            this.category = category;
            this.icon = icon;
            this.description = description;
        }
    }
    public static class BadgeDefinitions
    {
        /// <summary>
        /// Both tables are null until the first call that needs them runs Build.
        /// </summary>
        static Dictionary<string, BadgeDefinition> badges;
        static Dictionary<BadgeCategory, List<BadgeDefinition>> byCategory;
        public static Dictionary<string, BadgeDefinition> All { get { if (badges == null) Build(); return badges; } }
        /// <summary>
        /// Goes through All so the table is built first; a null id makes Dictionary.TryGetValue
        /// throw ArgumentNullException.
        /// </summary>
        public static BadgeDefinition Get(string id) { return All.TryGetValue(id, out var b) ? b : null; }
        /// <summary>
        /// Returns the stored list itself, so changes to it change the table; a category with no
        /// badges gets a fresh empty list.
        /// </summary>
        public static List<BadgeDefinition> GetByCategory(BadgeCategory cat) { if (badges == null) Build(); return byCategory.TryGetValue(cat, out var l) ? l : new List<BadgeDefinition>(); }
        /// <summary>
        /// The order of the Add calls sets the order within each category list.
        /// </summary>
        static void Build()
        {
            badges = new Dictionary<string, BadgeDefinition>();
            byCategory = new Dictionary<BadgeCategory, List<BadgeDefinition>>();
            Add(new BadgeDefinition("fresh_brew", "Fresh Brew", BadgeCategory.Journey, "bean", "Created an account"));
            Add(new BadgeDefinition("regular", "Regular", BadgeCategory.Journey, "calendar", "Logged in for 7 days"));
            Add(new BadgeDefinition("local", "Local", BadgeCategory.Journey, "home", "Logged in for 30 days"));
            Add(new BadgeDefinition("fixture", "Fixture", BadgeCategory.Journey, "landmark", "Logged in for 100 days"));
            Add(new BadgeDefinition("early_supporter", "Early Supporter", BadgeCategory.Journey, "star", "Played before October 9, 2026"));
            Add(new BadgeDefinition("first_sip", "First Sip", BadgeCategory.Social, "message-circle", "Chatted with 1 person"));
            Add(new BadgeDefinition("conversationalist", "Conversationalist", BadgeCategory.Social, "megaphone", "Chatted with 15 different people"));
            Add(new BadgeDefinition("social_butterfly", "Social Butterfly", BadgeCategory.Social, "star", "Chatted with 50 different people"));
            Add(new BadgeDefinition("connector", "Connector", BadgeCategory.Social, "heart", "Made 10 friends"));
            Add(new BadgeDefinition("ambassador", "Ambassador", BadgeCategory.Social, "star", "3 invited friends joined"));
            Add(new BadgeDefinition("invite_5", "Cafe Ambassador", BadgeCategory.Social, "link", "5 invited players qualified"));
            Add(new BadgeDefinition("invite_25", "Community Builder", BadgeCategory.Social, "users", "25 invited players qualified"));
            Add(new BadgeDefinition("invite_100", "Cafe Icon", BadgeCategory.Social, "star", "100 invited players qualified"));
            Add(new BadgeDefinition("landlord", "Landlord", BadgeCategory.Creator, "book-open", "Created your first room"));
            Add(new BadgeDefinition("decorator", "Decorator", BadgeCategory.Creator, "palette", "Placed 50 pieces of furniture"));
            Add(new BadgeDefinition("interior_designer", "Interior Designer", BadgeCategory.Creator, "image", "Placed 100 pieces of furniture"));
            Add(new BadgeDefinition("hot_spot", "Hot Spot", BadgeCategory.Creator, "flame", "25 unique visitors to your rooms"));
            Add(new BadgeDefinition("destination", "Destination", BadgeCategory.Creator, "star", "100 unique visitors to your rooms"));
            Add(new BadgeDefinition("night_owl", "Night Owl", BadgeCategory.Secret, "moon", "Online between 2-5 AM"));
            Add(new BadgeDefinition("completionist", "Completionist", BadgeCategory.Secret, "check", "Filled out every profile field"));
            Add(new BadgeDefinition("bean_hoarder", "Bean Hoarder", BadgeCategory.Secret, "bean", "Saved up 500 beans"));
        }
        /// <summary>
        /// A repeated id would replace the dictionary entry but append a second entry to its
        /// category list.
        /// </summary>
        static void Add(BadgeDefinition badge) { badges[badge.id] = badge; if (!byCategory.ContainsKey(badge.category)) byCategory[badge.category] = new List<BadgeDefinition>(); byCategory[badge.category].Add(badge); }
    }

    /// <summary>
    /// A shop entry: furniture id, bean price, tier and an optional required badge.
    /// </summary>
    public class ShopItem
    {
        public string furnitureId;
        public int beanPrice;
        public ShopTier tier;
        public string requiredBadge;
        public string season;
        /// <summary>
        /// season is not set by the constructor and stays null; requiredBadge defaults to null.
        /// </summary>
        public ShopItem(string furnitureId, int beanPrice, ShopTier tier, string requiredBadge = null)
        {
            this.furnitureId = furnitureId;
            this.beanPrice = beanPrice;
            this.tier = tier;
            this.requiredBadge = requiredBadge;
        }
    }
}
