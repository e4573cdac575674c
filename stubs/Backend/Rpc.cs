// Stand-in for the Postgres functions the game calls through /rest/v1/rpc/<name>: each does the plain
// table work its name and its callers imply, over the in-memory tables. This file: the registry, its
// helpers, beans, inventory, progression and rooms; RpcSocial.cs: surveys, the cafe board, news and the account.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;

namespace Backend
{
    /// <summary>A function's refusal (RAISE EXCEPTION), answered as a PostgREST error with this message.</summary>
    public sealed class RpcError : Exception
    {
        public RpcError(string message) : base(message) { }
    }

    /// <summary>The functions by name. Each gets its JSON arguments and the caller's user id (null when signed out).</summary>
    public sealed partial class Rpc
    {
        private readonly Db db;
        private readonly Auth auth;
        private readonly Storage storage;
        private readonly Realtime realtime;
        private readonly Dictionary<string, Func<JsonObject, string, JsonNode>> fns = new Dictionary<string, Func<JsonObject, string, JsonNode>>();
        private readonly Random random = new Random();

        /// <summary>Founding member spots, and the beans each founding member gets.</summary>
        private const int FoundingSpots = 100, FoundingGift = 300;
        /// <summary>Room slots every account has before buying more, and the price of one more.</summary>
        private const int FreeRoomSlots = 1, RoomSlotPrice = 300;
        /// <summary>Cookies with beans per day, and beans per cookie.</summary>
        private const int CookiesWithBeans = 5, CookieBeans = 1;
        /// <summary>Beans for each new visitor of one's rooms.</summary>
        private const int VisitorBeans = 1;

        public Rpc(Db db, Auth auth, Storage storage, Realtime realtime)
        {
            this.db = db;
            this.auth = auth;
            this.storage = storage;
            this.realtime = realtime;
            MapProgression();
            MapRooms();
            MapSocial();
            MapGame();
        }

        public bool Has(string name) => fns.ContainsKey(name);

        public JsonNode Call(string name, JsonObject args, HttpContext ctx)
        {
            string uid = auth.UserId(ctx);
            // Each function runs under one lock with no transaction around it, so rows it changed
            // before throwing RpcError stay changed: jukebox_play, for example, keeps a
            // jukebox_state row it has just created even when it then refuses the track. In
            // Postgres, a function that raises an exception has its writes rolled back.
            lock (db.Gate) return fns[name](args, uid);
        }

        // ----- helpers -----

        private static string S(JsonObject a, string k) => Db.Text(a[k]);
        private static int I(JsonObject a, string k) => (int)Db.Num(a[k]);
        private static bool B(JsonObject a, string k) => a[k] != null && a[k].GetValueKind() == JsonValueKind.True;

        /// <summary>A JSON object from name/value pairs; values may be nodes or plain values.</summary>
        private static JsonObject O(params (string k, object v)[] kv)
        {
            var o = new JsonObject();
            foreach (var (k, v) in kv) o[k] = v is JsonNode n ? n.DeepClone() : v == null ? null : JsonSerializer.SerializeToNode(v);
            return o;
        }

        private static JsonArray A(IEnumerable<JsonNode> items)
        {
            var a = new JsonArray();
            foreach (var i in items) a.Add(i?.DeepClone());
            return a;
        }

        private static JsonNode V(object v) => JsonSerializer.SerializeToNode(v);
        private static JsonObject Ok(params (string k, object v)[] more) => O(new[] { ("ok", (object)true) }.Concat(more).ToArray());
        private static JsonObject No(string error) => O(("ok", false), ("error", error));

        private static string Need(string uid) => uid ?? throw new RpcError("Please sign in first.");

        private string Admin(string uid) =>
            db.First("admins", ("user_id", Need(uid))) != null ? uid : throw new RpcError("Debug tools are for admins.");

        private static string Today => DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        private static DateTimeOffset When(JsonNode n) =>
            DateTimeOffset.TryParse(Db.Text(n), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var t) ? t : DateTimeOffset.MinValue;

        private string NameOf(string uid)
        {
            var p = db.First("player_profiles", ("user_id", uid));
            return Db.Text(p?["display_name"]) ?? Db.Text(p?["username"]) ?? "Player";
        }

        private JsonObject Room(string id) => id == null ? null : db.First("rooms", ("id", id));

        private bool Owns(string uid, string roomId) => uid != null && Db.Text(Room(roomId)?["owner_id"]) == uid;

        private JsonObject Stats(string uid)
        {
            var row = db.First("user_stats", ("user_id", uid));
            return row ?? db.Insert("user_stats", O(("user_id", uid), ("beans", 0)));
        }

        private int Beans(string uid) => (int)Db.Num(Stats(uid)["beans"]);

        private int AddBeans(string uid, int delta)
        {
            var s = Stats(uid);
            int v = (int)Db.Num(s["beans"]) + delta;
            s["beans"] = v;
            return v;
        }

        private int ItemCount(string uid, string item) => (int)Db.Num(db.First("furniture_inventory", ("user_id", uid), ("item_id", item))?["count"]);

        private void AddItem(string uid, string item, int delta)
        {
            var row = db.First("furniture_inventory", ("user_id", uid), ("item_id", item))
                      ?? db.Insert("furniture_inventory", O(("user_id", uid), ("item_id", item), ("count", 0)));
            row["count"] = Db.Num(row["count"]) + delta;
            row["updated_at"] = Db.Now();
        }

        /// <summary>Minutes left of the account's first hour (new accounts can't give items or beans yet).</summary>
        private int FirstHourLeft(string uid)
        {
            var created = When(auth.User(uid)?["created_at"]);
            double left = 60 - (DateTimeOffset.UtcNow - created).TotalMinutes;
            return left > 0 ? (int)Math.Ceiling(left) : 0;
        }

        // ----- beans, inventory, progression -----

        private void MapProgression()
        {
            // Debug tools are for the admins listed in the admins table.
            fns["debug_tools_enabled"] = (a, uid) => V(uid != null && db.First("admins", ("user_id", uid)) != null);
            fns["debug_adjust_beans"] = (a, uid) => V(AddBeans(Admin(uid), I(a, "p_delta")));
            fns["debug_set_inventory"] = (a, uid) =>
            {
                Admin(uid);
                db.Table("furniture_inventory").RemoveAll(r => Db.Text(r["user_id"]) == uid);
                foreach (var item in (a["p_items"] as JsonArray ?? new JsonArray()).Select(Db.Text))
                    AddItem(uid, item, I(a, "p_count"));
                return null;
            };
            fns["get_blocked_words"] = (a, uid) => A(db.Table("blocked_words").Select(r => r["word"]));
            fns["mail_pref_get"] = (a, uid) =>
            {
                var row = db.First("mail_prefs", ("user_id", Need(uid)));
                return V(row == null || B(row, "on"));
            };
            fns["mail_pref_set"] = (a, uid) =>
            {
                db.Upsert("mail_prefs", O(("user_id", Need(uid)), ("on", B(a, "p_on"))), "user_id");
                return null;
            };
            fns["claim_visitor_beans"] = (a, uid) =>
            {
                Need(uid);
                var mine = db.Where("rooms", ("owner_id", uid)).Select(r => Db.Text(r["id"])).ToHashSet();
                var fresh = db.Table("room_visitors")
                    .Where(v => mine.Contains(Db.Text(v["room_id"])) && Db.Text(v["visitor_id"]) != uid && !B(v, "paid")).ToList();
                foreach (var v in fresh) v["paid"] = true;
                int reward = fresh.Select(v => Db.Text(v["visitor_id"])).Distinct().Count() * VisitorBeans;
                if (reward > 0) AddBeans(uid, reward);
                return V(reward);
            };
            fns["shop_buy"] = (a, uid) =>
            {
                Need(uid);
                string item = S(a, "p_item");
                var offer = db.First("shop_items", ("item_id", item));
                if (offer == null) return No("That item is not for sale.");
                int price = (int)Db.Num(offer["price"]);
                if (Beans(uid) < price) return No("Not enough beans.");
                int balance = AddBeans(uid, -price);
                if (item == "room_slot") Stats(uid)["extra_room_slots"] = Db.Num(Stats(uid)["extra_room_slots"]) + 1;
                // A pad of notes comes as its notes (note_pad_5 is five sticky notes).
                else if (NorsaVia.Furniture.StickyNotes.IsNotePad(item)) AddItem(uid, "sticky_note", int.Parse(item.Substring("note_pad_".Length)));
                else AddItem(uid, item, 1);
                return Ok(("balance", balance));
            };
            fns["my_room_slots"] = (a, uid) => O(
                ("owned", db.Where("rooms", ("owner_id", Need(uid))).Count()),
                ("allowed", FreeRoomSlots + (int)Db.Num(Stats(uid)["extra_room_slots"])),
                ("price", RoomSlotPrice),
                ("exempt", false));
            fns["shop_seasons_active"] = (a, uid) => O(("items", A(db.Table("shop_seasons")
                .Where(s => When(s["starts_at"]) <= DateTimeOffset.UtcNow && DateTimeOffset.UtcNow < When(s["ends_at"]))
                .Select(s => O(("key", s["key"]), ("title", s["title"]), ("ends", s["ends_at"]))))));
            fns["claim_daily_streak"] = (a, uid) => Streak(Need(uid), true);
            fns["daily_streak_state"] = (a, uid) => Streak(Need(uid), false);
            fns["founding_status"] = (a, uid) =>
            {
                int taken = db.Table("founding_members").Count;
                int number = uid == null ? 0 : (int)Db.Num(db.First("founding_members", ("user_id", uid))?["number"]);
                return O(("taken", taken), ("total", FoundingSpots), ("left", Math.Max(0, FoundingSpots - taken)), ("number", number));
            };
            fns["founding_number_of"] = (a, uid) => V((int)Db.Num(db.First("founding_members", ("user_id", S(a, "p_user")))?["number"]));
            fns["founding_claim"] = (a, uid) =>
            {
                Need(uid);
                var row = db.First("founding_members", ("user_id", uid));
                if (row != null) return O(("number", row["number"]), ("is_new", false));
                int taken = db.Table("founding_members").Count;
                if (taken >= FoundingSpots || auth.User(uid)?["is_anonymous"]?.GetValueKind() == JsonValueKind.True)
                    return O(("number", 0), ("is_new", false));
                db.Insert("founding_members", O(("user_id", uid), ("number", taken + 1)));
                AddBeans(uid, FoundingGift);
                // The rest of the welcome gift the game announces: the Founder's Lamp and one room slot.
                AddItem(uid, "founder_lamp", 1);
                Stats(uid)["extra_room_slots"] = Db.Num(Stats(uid)["extra_room_slots"]) + 1;
                return O(("number", taken + 1), ("is_new", true));
            };
            fns["trade_give_wait_minutes"] = (a, uid) => V(FirstHourLeft(Need(uid)));
            fns["inventory_untradable_now"] = (a, uid) => O(("items", FirstHourLeft(Need(uid)) <= 0 ? new JsonArray()
                : A(db.Where("furniture_inventory", ("user_id", uid)).Select(r => O(("item_id", r["item_id"]), ("count", r["count"]))))));
            fns["inventory_claim_grants"] = (a, uid) =>
            {
                var grants = db.Where("inventory_grants", ("user_id", Need(uid))).ToList();
                foreach (var g in grants)
                {
                    AddItem(uid, S(g, "item_id"), Math.Max(1, I(g, "count")));
                    db.Table("inventory_grants").Remove(g);
                }
                return V(grants.Count);
            };
            fns["achievement_event"] = (a, uid) =>
            {
                Catalog.Count(db, Need(uid), S(a, "p_key"));
                return null;
            };
            fns["achievements_sync"] = (a, uid) =>
            {
                Need(uid);
                var newly = new JsonArray();
                var items = new JsonArray();
                foreach (var def in db.Table("achievements").OrderBy(d => Db.Num(d["sort"])))
                {
                    string id = S(def, "id");
                    int threshold = Math.Max(1, I(def, "threshold"));
                    int progress = (int)Db.Num(db.First("achievement_progress", ("user_id", uid), ("key", S(def, "key") ?? id))?["count"]);
                    var got = db.First("user_achievements", ("user_id", uid), ("achievement_id", id));
                    if (got == null && progress >= threshold)
                    {
                        got = db.Insert("user_achievements", O(("user_id", uid), ("achievement_id", id), ("unlocked_at", Db.Now())));
                        AddBeans(uid, I(def, "beans"));
                        newly.Add(id);
                    }
                    items.Add(O(("id", id), ("title", def["title"]), ("description", def["description"]), ("category", def["category"]),
                        ("unlocked_at", got?["unlocked_at"]), ("beans", I(def, "beans")), ("threshold", threshold),
                        ("progress", Math.Min(progress, threshold)), ("sort", I(def, "sort")), ("unlocked", got != null), ("secret", B(def, "secret"))));
                }
                return O(("items", items), ("newly", newly), ("unlocked", items.Count(i => B((JsonObject)i, "unlocked"))),
                    ("total", items.Count), ("balance", Beans(uid)));
            };
            fns["achievements_of"] = (a, uid) =>
            {
                string who = S(a, "p_user");
                var items = new JsonArray();
                foreach (var def in db.Table("achievements").OrderBy(d => Db.Num(d["sort"])))
                {
                    var got = db.First("user_achievements", ("user_id", who), ("achievement_id", S(def, "id")));
                    items.Add(O(("id", def["id"]), ("title", def["title"]), ("category", def["category"]), ("unlocked_at", got?["unlocked_at"])));
                }
                return O(("items", items), ("unlocked", items.Count(i => i["unlocked_at"] != null)), ("total", items.Count),
                    ("guest", auth.User(who)?["is_anonymous"]?.GetValueKind() == JsonValueKind.True));
            };
        }

        /// <summary>The daily streak: day N pays 10 beans times 100..200% (top at day 7); one missed day is forgiven once.</summary>
        private JsonObject Streak(string uid, bool claim)
        {
            var row = db.First("daily_streaks", ("user_id", uid)) ?? db.Insert("daily_streaks", O(("user_id", uid), ("day", 0), ("last_date", null), ("forgiven_used", false)));
            int day = I(row, "day");
            string last = S(row, "last_date");
            int gap = last == null ? int.MaxValue : (int)(DateTime.Parse(Today, CultureInfo.InvariantCulture) - DateTime.Parse(last, CultureInfo.InvariantCulture)).TotalDays;
            bool claimedToday = gap == 0;
            bool forgiven = gap == 2 && !B(row, "forgiven_used");
            bool reset = !claimedToday && gap != 1 && !forgiven && day > 0;
            int next = claimedToday ? day : (gap == 1 || forgiven ? day + 1 : 1);
            if (!claim || claimedToday)
                return O(("paid", 0), ("day", claimedToday ? day : (reset ? 0 : day)), ("amount", Amount(day)), ("today_amount", Amount(next)),
                    ("tomorrow", Amount(next + (claimedToday ? 1 : 1))), ("top", next >= 7), ("forgiven", false), ("reset", false),
                    ("already", claimedToday), ("claimed_today", claimedToday));
            row["day"] = next;
            row["last_date"] = Today;
            if (forgiven) row["forgiven_used"] = true;
            int paid = Amount(next);
            AddBeans(uid, paid);
            return O(("paid", paid), ("day", next), ("amount", paid), ("today_amount", paid), ("tomorrow", Amount(next + 1)),
                ("top", next >= 7), ("forgiven", forgiven), ("reset", reset), ("already", false), ("claimed_today", true));
        }

        private static int Amount(int day)
        {
            int[] pct = { 100, 110, 130, 140, 160, 180, 200 };
            return (10 * pct[Math.Clamp(day, 1, 7) - 1] + 50) / 100;
        }

        // ----- rooms: teleporters, pads, the bot, notes, photos, fortune cookies, the jukebox -----

        private void MapRooms()
        {
            fns["landing_room"] = (a, uid) => V(Db.Text(db.First("app_settings", ("key", "landing_room"))?["value"]) ?? "");
            fns["claim_project_stand"] = (a, uid) =>
            {
                if (!Owns(Need(uid), S(a, "p_room"))) throw new RpcError("Only the room's owner can place the project stand.");
                db.Upsert("project_stands", O(("user_id", uid), ("room_id", S(a, "p_room"))), "user_id");
                return V(true);
            };
            fns["room_pad_cells"] = (a, uid) => A(db.Where("room_pads", ("room_id", S(a, "p_room"))).OrderBy(r => Db.Num(r["pad_index"]))
                .Select(r => O(("pad_index", r["pad_index"]), ("cell_x", r["cell_x"]), ("cell_y", r["cell_y"]))));
            fns["set_room_pad"] = (a, uid) =>
            {
                if (!Owns(uid, S(a, "p_room"))) return O(("ok", false), ("reason", "not_owner"));
                db.Upsert("room_pads", O(("room_id", S(a, "p_room")), ("pad_index", I(a, "p_pad")), ("cell_x", I(a, "p_x")), ("cell_y", I(a, "p_y"))),
                    "room_id", "pad_index");
                return Ok();
            };
            fns["save_room_bot"] = (a, uid) =>
            {
                string room = S(a, "p_room_id");
                if (!Owns(Need(uid), room)) throw new RpcError("Only the room's owner can change its bot.");
                var values = (a["p_data"] as JsonObject ?? new JsonObject()).DeepClone().AsObject();
                values["room_id"] = room;
                db.Upsert("room_bots", values, "room_id");
                return null;
            };
            fns["set_room_bot_news"] = (a, uid) =>
            {
                string room = S(a, "p_room_id");
                if (!Owns(Need(uid), room)) throw new RpcError("Only the room's owner can change its bot.");
                db.Upsert("room_bots", O(("room_id", room), ("news_topics", a["p_topics"])), "room_id");
                return null;
            };
            fns["player_card_stats"] = (a, uid) =>
            {
                string who = S(a, "p_user");
                var rooms = db.Where("rooms", ("owner_id", who)).Select(r => Db.Text(r["id"])).ToHashSet();
                return O(
                    ("friends", db.Table("friendships").Count(f => Db.Text(f["status"]) == "accepted"
                        && (Db.Text(f["requester_id"]) == who || Db.Text(f["addressee_id"]) == who))),
                    ("visits", db.Table("room_visitors").Count(v => rooms.Contains(Db.Text(v["room_id"])))),
                    ("likes", db.Table("room_likes").Count(l => rooms.Contains(Db.Text(l["room_id"])))));
            };
            fns["room_teleporters"] = (a, uid) => A(db.Where("teleporters", ("room_id", S(a, "p_room"))).Select(t =>
            {
                var target = Room(S(t, "target_room_id"));
                return O(("furniture_id", t["furniture_id"]), ("target_room_id", t["target_room_id"]), ("slug", target?["slug"]),
                    ("name", target?["name"]), ("owner_name", NameOf(S(target ?? new JsonObject(), "owner_id"))));
            }));
            fns["teleporter_set"] = (a, uid) =>
            {
                var f = db.First("room_furniture", ("id", S(a, "p_furniture")));
                if (f == null || !Owns(Need(uid), S(f, "room_id"))) return No("Only the room's owner can set where it leads.");
                string want = S(a, "p_target").Trim().ToLowerInvariant();
                var target = db.Table("rooms").FirstOrDefault(r => Db.Text(r["id"]) == want
                    || Db.Text(r["slug"])?.ToLowerInvariant() == want || Db.Text(r["name"])?.ToLowerInvariant() == want);
                if (target == null) return No("No room goes by that name.");
                db.Upsert("teleporters", O(("furniture_id", f["id"]), ("room_id", f["room_id"]), ("target_room_id", target["id"])), "furniture_id");
                return Ok(("room_id", target["id"]), ("slug", target["slug"]), ("name", target["name"]), ("owner_name", NameOf(S(target, "owner_id"))));
            };
            fns["teleporter_clear"] = (a, uid) =>
            {
                var f = db.First("room_furniture", ("id", S(a, "p_furniture")));
                if (f == null || !Owns(Need(uid), S(f, "room_id"))) throw new RpcError("Only the room's owner can clear it.");
                db.Table("teleporters").RemoveAll(t => Db.Text(t["furniture_id"]) == S(a, "p_furniture"));
                return null;
            };
            fns["take_fortune_cookie"] = (a, uid) =>
            {
                var f = db.First("room_furniture", ("id", S(a, "p_furniture")));
                return f == null ? No("There is no bowl here.") : Cookie(Need(uid), S(f, "room_id"));
            };
            fns["take_room_fortune_cookie"] = (a, uid) => Room(S(a, "p_room")) == null ? No("There is no such room.") : Cookie(Need(uid), S(a, "p_room"));

            fns["wall_item_place"] = (a, uid) =>
            {
                string room = S(a, "p_room"), kind = S(a, "p_kind");
                if (!Owns(Need(uid), room)) return No("You can only put things up in your own room.");
                string image = null;
                if (kind == "photo")
                {
                    var photo = db.First("photo_album", ("id", S(a, "p_photo")), ("owner_id", uid));
                    if (photo == null) return No("That photo is not in your album.");
                    image = S(photo, "url");
                    db.Table("photo_album").Remove(photo);
                    if (ItemCount(uid, "wall_photo") > 0) AddItem(uid, "wall_photo", -1); // its Photo leaves the bag
                }
                else
                {
                    if (ItemCount(uid, "sticky_note") <= 0) return No("You have no sticky notes left.");
                    AddItem(uid, "sticky_note", -1);
                }
                db.Insert("room_notes", O(("room_id", room), ("author_id", uid), ("author_name", NameOf(uid)), ("body", S(a, "p_body")),
                    ("tint", I(a, "p_tint")), ("side", I(a, "p_side")), ("cell_x", I(a, "p_cx")), ("cell_y", I(a, "p_cy")),
                    ("along", a["p_along"]), ("height", a["p_height"]), ("kind", kind), ("editable", B(a, "p_editable")),
                    ("image_url", image), ("edited_by", null), ("photo_caption", S(a, "p_body"))));
                return Ok();
            };
            fns["wall_note_write"] = (a, uid) =>
            {
                var n = db.First("room_notes", ("id", S(a, "p_id")));
                if (n == null) return No("That note is gone.");
                if (!B(n, "editable") && S(n, "author_id") != Need(uid) && !Owns(uid, S(n, "room_id"))) return No("This note is read-only.");
                n["body"] = S(a, "p_body");
                n["edited_by"] = NameOf(uid);
                return Ok();
            };
            fns["wall_note_set_editable"] = (a, uid) =>
            {
                var n = db.First("room_notes", ("id", S(a, "p_id")));
                if (n == null || (S(n, "author_id") != Need(uid) && !Owns(uid, S(n, "room_id")))) return V(false);
                n["editable"] = B(a, "p_editable");
                return V(true);
            };
            fns["wall_item_remove"] = (a, uid) =>
            {
                var n = db.First("room_notes", ("id", S(a, "p_id")));
                if (n == null || (S(n, "author_id") != Need(uid) && !Owns(uid, S(n, "room_id")))) return V(false);
                db.Table("room_notes").Remove(n);
                // The item goes back to whoever put it up: a photo to the album, and the note or the Photo to the inventory.
                if (S(n, "kind") == "photo")
                    db.Insert("photo_album", O(("owner_id", n["author_id"]), ("url", n["image_url"]), ("caption", n["photo_caption"])));
                AddItem(S(n, "author_id"), S(n, "kind") == "photo" ? "wall_photo" : "sticky_note", 1);
                return V(true);
            };
            fns["photo_keep"] = (a, uid) =>
            {
                db.Insert("photo_album", O(("owner_id", Need(uid)), ("url", S(a, "p_url")), ("caption", S(a, "p_caption"))));
                AddItem(uid, "wall_photo", 1);
                return Ok();
            };
            fns["photo_discard"] = (a, uid) =>
            {
                if (db.Table("photo_album").RemoveAll(p => Db.Text(p["id"]) == S(a, "p_photo") && Db.Text(p["owner_id"]) == Need(uid)) == 0) return V(false);
                if (ItemCount(uid, "wall_photo") > 0) AddItem(uid, "wall_photo", -1); // its Photo leaves the bag
                return V(true);
            };

            fns["jukebox_set_playlist"] = (a, uid) => Jukebox(a, uid, j =>
            {
                j["playlist"] = a["p_playlist"]?.DeepClone() ?? new JsonArray();
                int count = (j["playlist"] as JsonArray).Count;
                if (I(j, "current_index") >= count) { j["current_index"] = count > 0 ? 0 : -1; j["playing"] = count > 0 && B(j, "playing"); }
            });
            fns["jukebox_play"] = (a, uid) => Jukebox(a, uid, j =>
            {
                int count = (j["playlist"] as JsonArray)?.Count ?? 0;
                if (I(a, "p_index") < 0 || I(a, "p_index") >= count) throw new RpcError("No such track.");
                j["current_index"] = I(a, "p_index");
                j["playing"] = true;
                j["started_at"] = Db.Now();
            });
            fns["jukebox_stop"] = (a, uid) => Jukebox(a, uid, j => j["playing"] = false);
            fns["jukebox_next"] = (a, uid) => Jukebox(a, uid, j =>
            {
                int count = (j["playlist"] as JsonArray)?.Count ?? 0;
                // A skip someone else already made is not made twice.
                if (count == 0 || I(j, "current_index") != I(a, "p_expected_index")) return;
                // After the last disc the first plays again: the discs play in order, on repeat.
                j["current_index"] = (I(j, "current_index") + 1) % count;
                j["started_at"] = Db.Now();
            });
        }

        /// <summary>One cookie a room a day; five a day pay beans, never in one's own room, whose owner gets a bean per guest.</summary>
        private JsonObject Cookie(string uid, string room)
        {
            var taken = db.First("fortune_cookies", ("user_id", uid), ("room_id", room), ("day", Today));
            if (taken != null) return Ok(("already", true), ("beans", 0), ("fortune", taken["fortune"]));
            string owner = S(Room(room) ?? new JsonObject(), "owner_id");
            bool own = owner == uid;
            int paidToday = db.Where("fortune_cookies", ("user_id", uid), ("day", Today)).Count(c => I(c, "beans") > 0);
            int beans = !own && paidToday < CookiesWithBeans ? CookieBeans : 0;
            int fortune = random.Next(0, 1000);
            db.Insert("fortune_cookies", O(("user_id", uid), ("room_id", room), ("day", Today), ("fortune", fortune), ("beans", beans)));
            if (beans > 0) AddBeans(uid, beans);
            if (!own && owner != null && auth.User(owner) != null) AddBeans(owner, 1);
            return Ok(("already", false), ("beans", beans), ("fortune", fortune));
        }

        /// <summary>The room's jukebox row (created empty), changed by <paramref name="change"/>; only the room's owner may.</summary>
        private JsonNode Jukebox(JsonObject a, string uid, Action<JsonObject> change)
        {
            string room = S(a, "p_room_id");
            if (!Owns(Need(uid), room)) throw new RpcError("Only the room's owner can use the jukebox.");
            var j = db.First("jukebox_state", ("room_id", room))
                    ?? db.Insert("jukebox_state", O(("room_id", room), ("playlist", new JsonArray()), ("current_index", -1), ("playing", false),
                        ("started_at", null), ("looping", false)));
            change(j);
            j["updated_by"] = uid;
            return null;
        }
    }
}
