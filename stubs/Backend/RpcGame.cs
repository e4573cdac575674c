// Stand-in for the Postgres functions behind rooms as visitors see them (lists, counts, links, invites,
// regulars, stats, away reports), message requests and chat beans, reports, trades, displays and projects.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Backend
{
    public sealed partial class Rpc
    {
        /// <summary>Presence rows newer than this count as "here now".</summary>
        private static readonly TimeSpan PresenceFresh = TimeSpan.FromSeconds(90);
        /// <summary>Chat lines that pay a bean each day, message requests a day, and visit days that make a regular.</summary>
        private const int ChatBeansPerDay = 20, RequestsPerDay = 20, RegularDays = 3;

        private void MapGame()
        {
            MapRoomReads();
            MapMessages();
            MapTrades();
            MapProjects();
        }

        private IEnumerable<JsonObject> PresentIn(string room) =>
            db.Where("player_presence", ("room_id", room)).Where(p => When(p["last_seen_at"]) > DateTimeOffset.UtcNow - PresenceFresh);

        private static string EffectiveAccess(JsonObject r) =>
            S(r, "access") ?? (r["is_public"]?.GetValueKind() == JsonValueKind.False ? "link" : "public");

        /// <summary>A room as a visitor sees it: its row with its likes, who is in it now and whether a password stands in the way.</summary>
        private JsonObject RoomView(JsonObject r, string uid)
        {
            var v = (JsonObject)r.DeepClone();
            var present = PresentIn(S(r, "id")).ToList();
            v["likes"] = db.Where("room_likes", ("room_id", r["id"])).Count();
            v["present_now"] = present.Count;
            v["host_is_in"] = present.Any(p => S(p, "user_id") == S(r, "owner_id"));
            v["needs_password"] = B(r, "has_password") && S(r, "owner_id") != uid;
            return v;
        }

        private void Counter(string room, string kind)
        {
            if (room != null) db.Insert("room_counters", O(("room_id", room), ("kind", kind), ("day", Today)));
        }

        /// <summary>A presence row the game wrote (every few seconds while a player is in a room): the room counts one active minute
        /// per player per minute, its owner aside.</summary>
        public void Present(JsonObject p)
        {
            string room = S(p, "room_id"), user = S(p, "user_id");
            string minute = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm", CultureInfo.InvariantCulture);
            if (Room(room) == null || auth.User(user) == null || Owns(user, room)
                || db.First("room_counters", ("room_id", room), ("kind", "active_minute"), ("user_id", user), ("minute", minute)) != null) return;
            db.Insert("room_counters", O(("room_id", room), ("kind", "active_minute"), ("day", Today), ("user_id", user), ("minute", minute)));
        }

        private string RoomOfFurniture(string furnitureId) => S(db.First("room_furniture", ("id", furnitureId)) ?? new JsonObject(), "room_id");

        /// <summary>Users with at least three visit days in the room, and the day they became regulars.</summary>
        private IEnumerable<(string user, string room, int days, string since)> Regulars() =>
            db.Table("room_visit_days").GroupBy(d => (S(d, "user_id"), S(d, "room_id")))
                .Select(g => (g.Key.Item1, g.Key.Item2, g.Count(), g.Select(d => S(d, "day")).OrderBy(x => x, StringComparer.Ordinal).ElementAtOrDefault(RegularDays - 1)))
                .Where(x => x.Item3 >= RegularDays);

        private void MapRoomReads()
        {
            fns["open_room_rankings"] = (a, uid) => A(db.Table("rooms").Where(r => EffectiveAccess(r) == "public").Select(r => RoomView(r, uid))
                .OrderByDescending(v => I(v, "present_now")).ThenByDescending(v => I(v, "likes")).ThenByDescending(v => I(v, "visit_count")));
            fns["my_saved_rooms"] = (a, uid) => A(db.Where("saved_rooms", ("user_id", Need(uid))).Select(s => Room(S(s, "room_id")))
                .Where(r => r != null).Select(r => RoomView(r, uid)));
            fns["room_by_id"] = (a, uid) =>
            {
                var r = Room(S(a, "p_id"));
                return r == null || (EffectiveAccess(r) == "private" && S(r, "owner_id") != uid) ? null : RoomView(r, uid);
            };
            fns["room_by_slug"] = (a, uid) =>
            {
                var r = db.First("rooms", ("slug", S(a, "p_slug")));
                return r == null || (EffectiveAccess(r) == "private" && S(r, "owner_id") != uid) ? null : RoomView(r, uid);
            };
            fns["set_room_password"] = (a, uid) =>
            {
                var r = Room(S(a, "p_room"));
                if (r == null || S(r, "owner_id") != Need(uid)) throw new RpcError("Only the room's owner can set its password.");
                string pw = S(a, "p_password") ?? "";
                string hash = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(pw)));
                db.Table("room_passwords").RemoveAll(p => S(p, "room_id") == S(r, "id"));
                if (pw.Length > 0) db.Insert("room_passwords", O(("room_id", r["id"]), ("hash", hash)));
                r["has_password"] = pw.Length > 0;
                return null;
            };
            fns["set_room_thumbnail"] = (a, uid) =>
            {
                var r = Room(S(a, "p_room"));
                if (r == null || S(r, "owner_id") != Need(uid)) throw new RpcError("Only the room's owner can set its picture.");
                r["thumbnail_url"] = S(a, "p_url");
                return null;
            };
            fns["room_people_now"] = (a, uid) => A(db.Table("player_presence").Where(p => When(p["last_seen_at"]) > DateTimeOffset.UtcNow - PresenceFresh)
                .GroupBy(p => S(p, "room_id")).Select(g => O(("room_id", g.Key), ("people", g.Count()))));
            fns["increment_player_count"] = (a, uid) => { var r = Room(S(a, "p_room")); if (r != null) r["player_count"] = I(r, "player_count") + 1; return null; };
            fns["decrement_player_count"] = (a, uid) => { var r = Room(S(a, "p_room")); if (r != null) r["player_count"] = Math.Max(0, I(r, "player_count") - 1); return null; };
            fns["increment_visit_count"] = (a, uid) =>
            {
                var r = Room(S(a, "p_room"));
                if (r == null) return null;
                r["visit_count"] = I(r, "visit_count") + 1;
                if (uid != null && db.First("room_visit_days", ("room_id", r["id"]), ("user_id", uid), ("day", Today)) == null)
                    db.Insert("room_visit_days", O(("room_id", r["id"]), ("user_id", uid), ("day", Today)));
                return null;
            };
            fns["room_visitor_count"] = (a, uid) =>
            {
                var mine = db.Where("rooms", ("owner_id", S(a, "p_owner"))).Select(r => S(r, "id")).ToHashSet();
                return V(db.Table("room_visitors").Where(v => mine.Contains(S(v, "room_id"))).Select(v => S(v, "visitor_id")).Distinct().Count());
            };
            fns["record_room_link_arrival"] = (a, uid) =>
            {
                var r = db.First("rooms", ("slug", S(a, "p_slug")));
                if (r != null) db.Insert("room_link_arrivals", O(("room_id", r["id"]), ("user_id", uid)));
                return null;
            };
            fns["my_invite_code"] = (a, uid) =>
            {
                var row = db.First("invite_codes", ("user_id", Need(uid)))
                          ?? db.Insert("invite_codes", O(("user_id", uid), ("code", RandomNumberGenerator.GetString("abcdefghjkmnpqrstuvwxyz23456789", 8))));
                return row["code"].DeepClone();
            };
            fns["bind_invite_code"] = (a, uid) =>
            {
                var code = db.First("invite_codes", ("code", S(a, "p_code")));
                if (code == null || S(code, "user_id") == Need(uid) || db.First("invites", ("invitee_id", uid)) != null) return V(false);
                db.Insert("invites", O(("inviter_id", code["user_id"]), ("invitee_id", uid)));
                return V(true);
            };
            fns["room_growth_attribution"] = (a, uid) =>
            {
                var r = Room(S(a, "p_room"));
                return O(("brought", db.Where("room_link_arrivals", ("room_id", S(a, "p_room"))).Count()),
                    ("sent", r == null ? 0 : db.Where("invites", ("inviter_id", r["owner_id"])).Count()));
            };
            fns["room_regulars"] = (a, uid) => A(Regulars().Where(x => x.room == S(a, "p_room"))
                .Select(x => O(("user_id", x.user), ("display_name", NameOf(x.user)), ("active_days", x.days), ("became_regular_at", x.since))));
            fns["user_regular_rooms"] = (a, uid) => A(Regulars().Where(x => x.user == S(a, "p_user"))
                .Select(x => O(("room_id", x.room), ("room_name", Room(x.room)?["name"]), ("became_regular_at", x.since))));
            fns["room_stats_7d"] = (a, uid) =>
            {
                string room = S(a, "p_room");
                if (!Owns(Need(uid), room)) throw new RpcError("Only the room's owner can see its numbers.");
                return A(Enumerable.Range(0, 7).Select(i => DateTime.UtcNow.Date.AddDays(i - 6).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))
                    .Select(day => StatsFor(new HashSet<string> { room }, day, day)));
            };
            fns["owner_away_report"] = (a, uid) =>
            {
                Need(uid);
                var unread = db.Where("away_reports", ("user_id", uid)).Where(r => r["read_at"] == null).OrderByDescending(r => S(r, "away_to"), StringComparer.Ordinal).FirstOrDefault();
                if (unread != null) return unread.DeepClone();
                // A new report covers the days since the last one (or since the account began).
                string from = db.Where("away_reports", ("user_id", uid)).Select(r => S(r, "away_to")).OrderByDescending(x => x, StringComparer.Ordinal).FirstOrDefault()
                              ?? DateTimeOffset.Parse(S(auth.User(uid), "created_at") ?? Db.Now(), CultureInfo.InvariantCulture).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                var rooms = db.Where("rooms", ("owner_id", uid)).Select(r => S(r, "id")).ToHashSet();
                var stats = StatsFor(rooms, from, Today);
                if (I(stats, "unique_visitors") == 0 && I(stats, "new_followers") == 0 && I(stats, "open_questions") == 0) return null;
                stats.Remove("day");
                stats["user_id"] = uid;
                stats["away_from"] = from;
                stats["away_to"] = Today;
                stats["beans_awarded"] = 0;
                stats["read_at"] = null;
                return db.Insert("away_reports", stats).DeepClone();
            };
            fns["since_last_visit"] = (a, uid) =>
            {
                Need(uid);
                var since = When(a["p_since"]);
                var rooms = db.Where("rooms", ("owner_id", uid)).Select(r => S(r, "id")).ToHashSet();
                var friends = db.Table("friendships").Where(f => S(f, "status") == "accepted" && (S(f, "requester_id") == uid || S(f, "addressee_id") == uid))
                    .Select(f => S(f, "requester_id") == uid ? S(f, "addressee_id") : S(f, "requester_id"));
                return O(("feedback", db.Table("feedback_answers").Count(f => rooms.Contains(S(f, "room_id")) && When(f["created_at"]) > since)),
                    ("visitors", db.Table("room_visitors").Count(v => rooms.Contains(S(v, "room_id")) && When(v["created_at"]) > since)),
                    ("friends", A(friends.Where(f => db.Table("player_presence").Any(p => S(p, "user_id") == f && When(p["last_seen_at"]) > DateTimeOffset.UtcNow - PresenceFresh))
                        .Select(f => V(NameOf(f))))),
                    ("launches", db.Table("projects").Count(p => (S(p, "launch_date") ?? "").StartsWith(Today, StringComparison.Ordinal))));
            };
        }

        /// <summary>A room group's numbers over the days from..to (yyyy-MM-dd, inclusive).</summary>
        private JsonObject StatsFor(HashSet<string> rooms, string from, string to)
        {
            bool In(JsonNode day) => string.CompareOrdinal(Db.Text(day) ?? "", from) >= 0 && string.CompareOrdinal((Db.Text(day) ?? "").Substring(0, Math.Min(10, (Db.Text(day) ?? "").Length)), to) <= 0;
            int CountOf(string kind) => db.Table("room_counters").Count(c => rooms.Contains(S(c, "room_id")) && S(c, "kind") == kind && In(c["day"]));
            return O(("day", from),
                ("unique_visitors", db.Table("room_visit_days").Where(d => rooms.Contains(S(d, "room_id")) && In(d["day"]) && !Owns(S(d, "user_id"), S(d, "room_id")))
                    .Select(d => S(d, "user_id")).Distinct().Count()),
                ("active_minutes", CountOf("active_minute")),
                ("display_views", CountOf("display_view")),
                ("display_clicks", CountOf("display_click")),
                ("arcade_plays", CountOf("arcade_play")),
                ("new_followers", db.Table("saved_rooms").Count(s => rooms.Contains(S(s, "room_id")) && In(s["created_at"]))),
                ("open_questions", db.Table("questions").Count(q => rooms.Contains(S(q, "room_id")) && q["answer"] == null && !B(q, "hidden") && In(q["created_at"]))));
        }

        // ----- message requests, chat beans, reports -----

        private bool CanMessage(string a, string b) =>
            db.Table("message_requests").Any(r => S(r, "status") == "accepted"
                && ((S(r, "from_user_id") == a && S(r, "to_user_id") == b) || (S(r, "from_user_id") == b && S(r, "to_user_id") == a)))
            || db.Table("friendships").Any(f => S(f, "status") == "accepted"
                && ((S(f, "requester_id") == a && S(f, "addressee_id") == b) || (S(f, "requester_id") == b && S(f, "addressee_id") == a)));

        private bool Guest(string uid) => auth.User(uid)?["is_anonymous"]?.GetValueKind() == JsonValueKind.True;

        private bool Blocked(string text)
        {
            string lower = (text ?? "").ToLowerInvariant();
            return db.Table("blocked_words").Select(w => S(w, "word")).Where(w => !string.IsNullOrEmpty(w))
                .Any(w => System.Text.RegularExpressions.Regex.IsMatch(lower, @"\b" + System.Text.RegularExpressions.Regex.Escape(w) + @"(?:s|es|ed|er|ers|ing)?\b"));
        }

        private void MapMessages()
        {
            fns["my_message_requests"] = (a, uid) =>
            {
                Need(uid);
                var pending = db.Table("message_requests").Where(r => S(r, "status") == "pending").ToList();
                return O(
                    ("incoming", A(pending.Where(r => S(r, "to_user_id") == uid).Select(r => O(("id", r["id"]), ("from_user_id", r["from_user_id"]),
                        ("from_name", NameOf(S(r, "from_user_id"))), ("body", r["body"]), ("created_at", r["created_at"]))))),
                    ("outgoing", A(pending.Where(r => S(r, "from_user_id") == uid).Select(r => O(("id", r["id"]), ("to_user_id", r["to_user_id"]),
                        ("to_name", NameOf(S(r, "to_user_id"))), ("body", r["body"]), ("created_at", r["created_at"]))))),
                    ("accepted", A(db.Table("message_requests").Where(r => S(r, "status") == "accepted" && (S(r, "from_user_id") == uid || S(r, "to_user_id") == uid))
                        .Select(r => V(S(r, "from_user_id") == uid ? S(r, "to_user_id") : S(r, "from_user_id"))).Distinct())));
            };
            fns["send_message_request"] = (a, uid) =>
            {
                string to = S(a, "p_to"), body = (S(a, "p_body") ?? "").Trim();
                JsonObject Reply(bool ok, string reason) => O(("ok", ok), ("reason", reason));
                if (Guest(Need(uid))) return Reply(false, "guest");
                if (auth.User(to) == null || Guest(to)) return Reply(false, "unknown_user");
                if (CanMessage(uid, to)) return Reply(true, "can_message");
                var pending = db.Table("message_requests").Where(r => S(r, "status") == "pending").ToList();
                if (pending.Any(r => S(r, "from_user_id") == uid && S(r, "to_user_id") == to)) return Reply(true, "pending");
                if (pending.Any(r => S(r, "from_user_id") == to && S(r, "to_user_id") == uid)) return Reply(false, "they_asked");
                if (body.Length == 0 || body.Length > 500) return Reply(false, "bad_text");
                if (Blocked(body)) return Reply(false, "word_filter");
                if (db.Where("message_requests", ("from_user_id", uid)).Count(r => (S(r, "created_at") ?? "").StartsWith(Today, StringComparison.Ordinal)) >= RequestsPerDay)
                    return Reply(false, "rate_limit");
                db.Insert("message_requests", O(("from_user_id", uid), ("to_user_id", to), ("body", body), ("status", "pending")));
                return Reply(true, "sent");
            };
            fns["answer_message_request"] = (a, uid) =>
            {
                var r = db.First("message_requests", ("id", S(a, "p_id")), ("to_user_id", Need(uid)));
                if (r == null || S(r, "status") != "pending") return O(("ok", false), ("reason", "error"));
                r["status"] = B(a, "p_accept") ? "accepted" : "declined";
                return O(("ok", true), ("reason", B(a, "p_accept") ? "can_message" : "declined"), ("from_user_id", r["from_user_id"]));
            };
            fns["chat_message_bean_result"] = (a, uid) =>
            {
                var m = db.First("chat_messages", ("id", Db.Num(a["p_id"])));
                if (m == null || S(m, "user_id") != Need(uid)) return V("not_yours");
                if (m["bean_result"] != null) return m["bean_result"].DeepClone();
                string result;
                if (Guest(uid) || B(m, "is_keeper")) result = "not_counted";
                else if (db.Where("chat_messages", ("user_id", uid), ("bean_result", "earned")).Count(c => (S(c, "created_at") ?? "").StartsWith(Today, StringComparison.Ordinal)) >= ChatBeansPerDay)
                    result = "daily_cap";
                else
                {
                    result = "earned";
                    AddBeans(uid, 1);
                }
                m["bean_result"] = result;
                return V(result);
            };
            fns["file_report"] = (a, uid) =>
            {
                Need(uid);
                string target = S(a, "p_target_user"), kind = S(a, "p_kind");
                if (db.Table("reports").Any(r => S(r, "reporter_id") == uid && S(r, "status") == "open" && S(r, "kind") == kind
                        && S(r, "target_user_id") == target && S(r, "room_id") == S(a, "p_room") && S(r, "furniture_id") == S(a, "p_furniture")))
                    return O(("ok", false), ("reason", "already_reported"));
                db.Insert("reports", O(("reporter_id", uid), ("reporter_name", NameOf(uid)), ("kind", kind), ("target_user_id", target),
                    ("target_name", target == null ? null : NameOf(target)), ("room_id", S(a, "p_room")), ("room_name", Room(S(a, "p_room"))?["name"]),
                    ("furniture_id", S(a, "p_furniture")), ("reason", S(a, "p_reason")), ("text", S(a, "p_text")),
                    ("chat", a["p_chat"]), ("status", "open"), ("admin_note", null), ("closed_at", null)));
                return Ok();
            };
            fns["admin_reports"] = (a, uid) =>
            {
                if (db.First("admins", ("user_id", Need(uid))) == null) throw new RpcError("Only admins can read reports.");
                bool closed = B(a, "p_closed");
                return A(db.Table("reports").Where(r => (S(r, "status") == "closed") == closed).OrderByDescending(r => S(r, "created_at"), StringComparer.Ordinal));
            };
        }

        // ----- trades -----

        /// <summary>The trade, its side ("initiator" or "target") for the caller, and the other side.</summary>
        private (JsonObject t, string me, string other) Trade(JsonObject a, string uid)
        {
            var t = db.First("trade_sessions", ("id", S(a, "p_trade")));
            if (t == null) throw new RpcError("That trade is gone.");
            if (S(t, "initiator_id") == Need(uid)) return (t, "initiator", "target");
            if (S(t, "target_id") == uid) return (t, "target", "initiator");
            throw new RpcError("That trade is not yours.");
        }

        /// <summary>A change to the offers takes back both accepts and confirms.</summary>
        private static void Unsettle(JsonObject t)
        {
            t["initiator_accepted"] = t["target_accepted"] = false;
            t["initiator_confirmed"] = t["target_confirmed"] = false;
            if (S(t, "status") == "accepted") t["status"] = "open";
        }

        private void MapTrades()
        {
            fns["trade_respond"] = (a, uid) =>
            {
                var (t, me, _) = Trade(a, uid);
                if (!B(a, "p_accept")) t["status"] = me == "target" && S(t, "status") == "pending" ? "declined" : "cancelled";
                else if (me == "target" && S(t, "status") == "pending") t["status"] = "open";
                return null;
            };
            fns["trade_set_offer"] = (a, uid) =>
            {
                var (t, _, _) = Trade(a, uid);
                var items = (a["p_items"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().Where(i => I(i, "count") > 0).ToList();
                if (items.Count > 0 && FirstHourLeft(uid) > 0) throw new RpcError("New accounts can give items and beans after their first hour.");
                foreach (var i in items)
                    if (ItemCount(uid, S(i, "item_id")) < I(i, "count")) throw new RpcError("You don't have that many of " + S(i, "item_id") + ".");
                db.Table("trade_items").RemoveAll(r => S(r, "trade_id") == S(t, "id") && S(r, "owner_id") == uid);
                foreach (var i in items)
                    db.Insert("trade_items", O(("trade_id", t["id"]), ("owner_id", uid), ("item_id", i["item_id"]), ("count", I(i, "count"))));
                Unsettle(t);
                return null;
            };
            fns["trade_set_beans"] = (a, uid) =>
            {
                var (t, me, _) = Trade(a, uid);
                int beans = Math.Max(0, I(a, "p_beans"));
                if (beans > 0 && FirstHourLeft(uid) > 0) throw new RpcError("New accounts can give items and beans after their first hour.");
                if (beans > Beans(uid)) throw new RpcError("Not enough beans.");
                t[me + "_beans"] = beans;
                Unsettle(t);
                return null;
            };
            fns["trade_accept"] = (a, uid) =>
            {
                var (t, me, other) = Trade(a, uid);
                t[me + "_accepted"] = B(a, "p_accept");
                if (!B(a, "p_accept")) t[me + "_confirmed"] = t[other + "_confirmed"] = false;
                t["status"] = B(t, "initiator_accepted") && B(t, "target_accepted") ? "accepted" : "open";
                return null;
            };
            fns["trade_confirm"] = (a, uid) =>
            {
                var (t, me, _) = Trade(a, uid);
                if (S(t, "status") != "accepted") throw new RpcError("Both sides have to accept first.");
                t[me + "_confirmed"] = true;
                return null;
            };
            fns["trade_complete"] = (a, uid) =>
            {
                var (t, _, _) = Trade(a, uid);
                if (S(t, "status") == "completed") return V(true);
                if (!B(t, "initiator_confirmed") || !B(t, "target_confirmed")) return V(false);
                string ini = S(t, "initiator_id"), tar = S(t, "target_id");
                var items = db.Where("trade_items", ("trade_id", t["id"])).ToList();
                bool enough = items.All(i => ItemCount(S(i, "owner_id"), S(i, "item_id")) >= I(i, "count"))
                              && Beans(ini) >= I(t, "initiator_beans") && Beans(tar) >= I(t, "target_beans");
                if (!enough)
                {
                    t["status"] = "failed";
                    return V(false);
                }
                foreach (var i in items)
                {
                    string from = S(i, "owner_id"), to = from == ini ? tar : ini;
                    AddItem(from, S(i, "item_id"), -I(i, "count"));
                    AddItem(to, S(i, "item_id"), I(i, "count"));
                }
                AddBeans(ini, I(t, "target_beans") - I(t, "initiator_beans"));
                AddBeans(tar, I(t, "initiator_beans") - I(t, "target_beans"));
                t["status"] = "completed";
                return V(true);
            };
        }

        // ----- displays, arcades, projects and launches -----

        private JsonObject DisplayOwnedBy(string uid, string furnitureId)
        {
            string room = RoomOfFurniture(furnitureId);
            return room != null && Owns(uid, room) ? db.First("room_furniture", ("id", furnitureId)) : null;
        }

        private void MapProjects()
        {
            fns["display_set_youtube"] = (a, uid) =>
            {
                var f = DisplayOwnedBy(Need(uid), S(a, "p_furniture"));
                if (f == null) return O(("ok", false), ("reason", "not_owner"));
                string video = S(a, "p_video") ?? "";
                if (!System.Text.RegularExpressions.Regex.IsMatch(video, "^[A-Za-z0-9_-]{11}$")) return O(("ok", false), ("reason", "bad_video"));
                db.Upsert("display_media", O(("furniture_id", f["id"]), ("room_id", f["room_id"]), ("media_type", "youtube"),
                    ("youtube_id", video), ("youtube_start", Math.Max(0, I(a, "p_start")))), "furniture_id");
                return Ok();
            };
            fns["display_clear_youtube"] = (a, uid) =>
            {
                var f = DisplayOwnedBy(Need(uid), S(a, "p_furniture"));
                if (f == null) return O(("ok", false), ("reason", "not_owner"));
                var d = db.First("display_media", ("furniture_id", f["id"]));
                if (d != null)
                {
                    d["youtube_id"] = null;
                    d["youtube_start"] = 0;
                    if (S(d, "media_type") == "youtube") d["media_type"] = null;
                }
                return Ok();
            };
            fns["increment_display_views"] = (a, uid) => { Counter(RoomOfFurniture(S(a, "p_furniture")), "display_view"); return null; };
            fns["increment_display_clicks"] = (a, uid) => { Counter(RoomOfFurniture(S(a, "p_furniture")), "display_click"); return null; };
            fns["increment_arcade_plays"] = (a, uid) => { Counter(RoomOfFurniture(S(a, "p_furniture")), "arcade_play"); return null; };

            fns["project_stand_stats"] = (a, uid) =>
            {
                string room = S(a, "p_room");
                var visits = db.Where("room_visit_days", ("room_id", room)).Where(d => !Owns(S(d, "user_id"), room)).ToList();
                return O(("total_visits", visits.Count), ("unique_visitors", visits.Select(d => S(d, "user_id")).Distinct().Count()));
            };
            fns["launches_today"] = (a, uid) =>
            {
                var today = DateTime.UtcNow.Date;
                return A(db.Table("projects").Where(p => DateTime.TryParse(S(p, "launch_date"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var d)
                        && d.Date <= today && d.Date > today.AddDays(-7))
                    .OrderByDescending(p => S(p, "launch_date"), StringComparer.Ordinal)
                    .Select(p =>
                    {
                        var r = Room(S(p, "room_id"));
                        var supports = db.Where("project_supports", ("project_id", p["id"])).ToList();
                        bool live = (S(p, "launch_date") ?? "").StartsWith(Today, StringComparison.Ordinal);
                        return O(("id", p["id"]), ("room_id", p["room_id"]), ("room_name", r?["name"]), ("owner_name", p["owner_name"]),
                            ("title", p["title"]), ("thumbnail_url", r?["thumbnail_url"]), ("launch_date", p["launch_date"]),
                            ("phase", live ? "today" : "week"), ("live", live), ("looking_for", p["looking_for"]),
                            ("present_now", r == null ? 0 : PresentIn(S(r, "id")).Count()),
                            ("supports_today", supports.Count(s => S(s, "day") == Today)), ("supports_total", supports.Count));
                    }));
            };
            fns["project_launch_info"] = (a, uid) =>
            {
                var p = db.First("projects", ("id", S(a, "p_project")));
                var supports = db.Where("project_supports", ("project_id", S(a, "p_project"))).ToList();
                var offers = db.Where("project_offers", ("project_id", S(a, "p_project"))).ToList();
                bool owner = p != null && S(p, "owner_id") == uid;
                string[] kinds = { "testers", "feedback", "customers", "cofounder", "mentor", "hiring" };
                return O(("supports_total", supports.Count), ("supports_today", supports.Count(s => S(s, "day") == Today)),
                    ("supported_today", supports.Any(s => S(s, "user_id") == uid && S(s, "day") == Today)),
                    ("offered", A(offers.Where(o => S(o, "user_id") == uid).Select(o => o["kind"]))),
                    ("offers", owner ? O(kinds.Select(k => (k, (object)offers.Count(o => S(o, "kind") == k))).ToArray()) : null));
            };
            fns["support_project"] = (a, uid) =>
            {
                var p = db.First("projects", ("id", S(a, "p_project")));
                if (p == null) return O(("ok", false), ("reason", "unknown_project"));
                if (S(p, "owner_id") == Need(uid)) return O(("ok", false), ("reason", "own_project"));
                bool already = db.First("project_supports", ("project_id", p["id"]), ("user_id", uid), ("day", Today)) != null;
                if (!already) db.Insert("project_supports", O(("project_id", p["id"]), ("user_id", uid), ("day", Today)));
                var supports = db.Where("project_supports", ("project_id", p["id"])).ToList();
                return O(("ok", true), ("already", already), ("supports_total", supports.Count), ("supports_today", supports.Count(s => S(s, "day") == Today)));
            };
            fns["offer_help"] = (a, uid) =>
            {
                var p = db.First("projects", ("id", S(a, "p_project")));
                if (p == null) return O(("ok", false), ("reason", "unknown_project"));
                if (S(p, "owner_id") == Need(uid)) return O(("ok", false), ("reason", "own_project"));
                bool already = db.First("project_offers", ("project_id", p["id"]), ("user_id", uid), ("kind", S(a, "p_kind"))) != null;
                if (!already) db.Insert("project_offers", O(("project_id", p["id"]), ("user_id", uid), ("kind", S(a, "p_kind"))));
                return O(("ok", true), ("already", already));
            };
        }
    }
}
