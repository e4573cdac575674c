// Stand-in for the Postgres functions behind surveys and votes, the cafe board and feedback rounds,
// the news feed and gallery reads, and the account's own files and deletion.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Backend
{
    public sealed partial class Rpc
    {
        private const int BoardPage = 30;

        private void MapSocial()
        {
            MapSurveys();
            MapBoard();

            fns["room_feed_latest"] = (a, uid) => A(db.Where("room_stories", ("room_id", S(a, "p_room")))
                .OrderByDescending(r => Db.Text(r["posted_at"]) ?? Db.Text(r["created_at"]), StringComparer.Ordinal)
                .Take(Math.Max(1, I(a, "p_limit"))));
            fns["room_story_comments"] = (a, uid) =>
            {
                string prefix = (S(a, "p_prefix") ?? "").ToLowerInvariant();
                return A(db.Where("chat_messages", ("room_id", S(a, "p_room")))
                    .Where(m => (Db.Text(m["message"]) ?? "").ToLowerInvariant().StartsWith(prefix, StringComparison.Ordinal))
                    .OrderByDescending(m => Db.Num(m["id"])).Take(Math.Max(1, I(a, "p_limit")))
                    .Select(m => O(("user_name", m["user_name"]), ("message", m["message"]), ("created_at", m["created_at"]))));
            };
            fns["room_feed_anchors"] = (a, uid) => A(db.Where("room_feed_anchors", ("room_id", S(a, "p_room")))
                .Select(r => O(("chat_user_id", r["chat_user_id"]), ("name", r["name"]), ("cell_x", r["cell_x"]), ("cell_y", r["cell_y"]))));
            fns["gallery_slots"] = (a, uid) => A(db.Table("gallery_slots").OrderBy(s => Db.Num(s["slot"])));

            fns["my_account_files"] = (a, uid) => A(storage.FilesOf(Need(uid)).Select(f => O(("bucket", f.bucket), ("path", f.path))));
            fns["delete_my_account"] = (a, uid) =>
            {
                Need(uid);
                string[] owners = { "user_id", "owner_id", "author_id", "requester_id", "addressee_id", "sender_id", "recipient_id", "visitor_id" };
                foreach (var table in db.TableNames())
                    db.Table(table).RemoveAll(r => owners.Any(c => Db.Text(r[c]) == uid) );
                auth.Delete(uid);
                return Ok();
            };
        }

        // ----- surveys and votes -----

        private static bool IsOpen(JsonObject s) =>
            S(s, "state") == "open" && (s["expires_at"] == null || When(s["expires_at"]) > DateTimeOffset.UtcNow);

        private JsonObject Survey(long id) => db.First("surveys", ("id", id));

        private JsonObject OwnedSurvey(long id, string uid)
        {
            var s = Survey(id);
            if (s == null || S(s, "owner_id") != Need(uid)) throw new RpcError("That survey is not yours.");
            return s;
        }

        private List<JsonObject> Answers(JsonObject s) => db.Where("survey_answers", ("survey_id", s["id"])).OrderBy(r => Db.Num(r["id"])).ToList();

        /// <summary>A survey as a visitor sees it.</summary>
        private JsonObject SurveyView(JsonObject s, string uid)
        {
            var answers = Answers(s);
            bool answered = uid != null && answers.Any(r => S(r, "user_id") == uid);
            int slots = I(s, "slots"), paid = I(s, "paid");
            return O(("id", s["id"]), ("title", s["title"]), ("intro", s["intro"]), ("created_at", s["created_at"]),
                ("expires_at", s["expires_at"]), ("questions", s["questions"]), ("reward", I(s, "reward")), ("slots", slots),
                ("left", Math.Max(0, slots - paid)), ("answers", answers.Count), ("new_answers", Math.Max(0, answers.Count - I(s, "seen_answers"))),
                ("answered", answered), ("can_answer", uid != null && !answered && IsOpen(s) && S(s, "owner_id") != uid));
        }

        /// <summary>Counts per option of one question, over the given answers.</summary>
        private static int[] Counts(JsonObject question, IEnumerable<JsonObject> answers)
        {
            var counts = new int[(question["options"] as JsonArray)?.Count ?? 0];
            foreach (var r in answers)
                foreach (var ans in (r["answers"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                    if (Db.Num(ans["q"]) == Db.Num(question["id"]))
                        foreach (var c in (ans["c"] as JsonArray ?? new JsonArray()).Select(n => (int)Db.Num(n)))
                            if (c >= 0 && c < counts.Length) counts[c]++;
            return counts;
        }

        private void MapSurveys()
        {
            fns["survey_create"] = (a, uid) =>
            {
                Need(uid);
                var same = db.First("surveys", ("owner_id", uid), ("key", S(a, "p_key")));
                if (same != null) return Ok(("id", same["id"]), ("reserved", 0));
                string scope = S(a, "p_scope"), room = S(a, "p_room");
                if (scope == "room" && !Owns(uid, room)) throw new RpcError("Only the room's owner can ask its visitors.");
                int reward = Math.Max(0, I(a, "p_reward")), slots = Math.Max(0, I(a, "p_slots")), hours = I(a, "p_hours");
                int reserved = reward * slots;
                if (reserved > Beans(uid)) throw new RpcError("You do not have enough beans for that many answers.");
                if (reserved > 0) AddBeans(uid, -reserved);
                var questions = new JsonArray();
                int qid = 1;
                foreach (var q in (a["p_questions"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                {
                    var copy = (JsonObject)q.DeepClone();
                    copy["id"] = qid++;
                    questions.Add(copy);
                }
                var s = db.Insert("surveys", O(("owner_id", uid), ("key", S(a, "p_key")), ("scope", scope), ("room_id", scope == "room" ? room : null),
                    ("kind", S(a, "p_kind")), ("title", S(a, "p_title")), ("intro", S(a, "p_intro")), ("questions", questions),
                    ("reward", reward), ("slots", slots), ("paid", 0), ("state", "open"), ("seen_answers", 0), ("closed_at", null),
                    ("expires_at", hours > 0 ? DateTime.UtcNow.AddHours(hours).ToString("o") : null)));
                return Ok(("id", s["id"]), ("reserved", reserved));
            };
            fns["survey_open"] = (a, uid) => O(("items", A(db.Table("surveys")
                .Where(s => S(s, "scope") == "global" && S(s, "kind") == "survey").Select(s => SurveyView(s, uid))
                .Where(v => B(v, "can_answer")))));
            fns["survey_answer"] = (a, uid) =>
            {
                var s = Survey(Db.Num(a["p_id"]));
                if (s == null || !B(SurveyView(s, Need(uid)), "can_answer")) return O(("ok", false), ("paid", 0));
                int pay = I(s, "reward") > 0 && I(s, "paid") < I(s, "slots") ? I(s, "reward") : 0;
                db.Insert("survey_answers", O(("survey_id", s["id"]), ("user_id", uid), ("name", NameOf(uid)), ("answers", a["p_answers"]), ("paid", pay)));
                if (pay > 0)
                {
                    s["paid"] = I(s, "paid") + 1;
                    AddBeans(uid, pay);
                }
                return Ok(("paid", pay));
            };
            fns["survey_vote"] = (a, uid) =>
            {
                var s = Survey(Db.Num(a["p_id"]));
                if (s == null || S(s, "kind") != "vote" || !IsOpen(s)) return O(("ok", false));
                int choice = I(a, "p_choice");
                var mine = db.First("survey_answers", ("survey_id", s["id"]), ("user_id", Need(uid)))
                           ?? db.Insert("survey_answers", O(("survey_id", s["id"]), ("user_id", uid), ("name", NameOf(uid)), ("paid", 0)));
                mine["answers"] = new JsonArray(O(("q", 1), ("c", new JsonArray(choice))));
                return Ok();
            };
            fns["survey_room"] = (a, uid) =>
            {
                string room = S(a, "p_room");
                var inRoom = db.Where("surveys", ("room_id", room), ("scope", "room")).OrderByDescending(s => Db.Num(s["id"])).ToList();
                var vote = inRoom.FirstOrDefault(s => S(s, "kind") == "vote");
                var survey = inRoom.FirstOrDefault(s => S(s, "kind") == "survey" && IsOpen(s));
                JsonObject voteView = null;
                if (vote != null)
                {
                    var q = (vote["questions"] as JsonArray)?.OfType<JsonObject>().FirstOrDefault() ?? new JsonObject();
                    var answers = Answers(vote);
                    var mine = answers.FirstOrDefault(r => S(r, "user_id") == uid);
                    int myChoice = mine == null ? -1 : (int)Db.Num((mine["answers"]?[0]?["c"] as JsonArray)?.FirstOrDefault());
                    bool open = IsOpen(vote);
                    voteView = O(("id", vote["id"]), ("question", vote["title"]), ("state", open ? "open" : "closed"),
                        ("expires_at", vote["expires_at"]), ("closed_at", vote["closed_at"]), ("ends_at", vote["closed_at"] ?? vote["expires_at"]),
                        ("options", q["options"]), ("total", answers.Count), ("my_choice", myChoice), ("counts", V(Counts(q, answers))),
                        ("can_vote", open && uid != null));
                }
                return O(("room_id", room), ("is_owner", Owns(uid, room)), ("vote", voteView),
                    ("survey", survey == null ? null : SurveyView(survey, uid)));
            };
            fns["survey_list"] = (a, uid) =>
            {
                Need(uid);
                string scope = S(a, "p_scope"), room = S(a, "p_room");
                return O(("items", A(db.Table("surveys")
                    .Where(s => S(s, "scope") == scope && S(s, "owner_id") == uid && (scope != "room" || S(s, "room_id") == room))
                    .OrderByDescending(s => Db.Num(s["id"]))
                    .Select(s =>
                    {
                        int count = Answers(s).Count;
                        return O(("id", s["id"]), ("title", s["title"]), ("kind", s["kind"]), ("state", IsOpen(s) ? "open" : "closed"),
                            ("created_at", s["created_at"]), ("expires_at", s["expires_at"]), ("closed_at", s["closed_at"]),
                            ("questions", (s["questions"] as JsonArray)?.Count ?? 0), ("answers", count),
                            ("new_answers", Math.Max(0, count - I(s, "seen_answers"))), ("reward", I(s, "reward")),
                            ("slots", I(s, "slots")), ("paid", I(s, "paid")));
                    }))));
            };
            fns["survey_results"] = (a, uid) =>
            {
                var s = OwnedSurvey(Db.Num(a["p_id"]), uid);
                var answers = Answers(s);
                var questions = new JsonArray();
                foreach (var q in (s["questions"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                {
                    var given = answers.Select(r => (r, ans: (r["answers"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
                        .FirstOrDefault(x => Db.Num(x["q"]) == Db.Num(q["id"])))).Where(x => x.ans != null).ToList();
                    questions.Add(O(("id", q["id"]), ("kind", q["kind"]), ("prompt", q["prompt"]), ("options", q["options"]),
                        ("required", B(q, "required")), ("answered", given.Count), ("counts", V(Counts(q, answers))),
                        ("texts", A(given.Where(x => x.ans["t"] != null)
                            .Select(x => O(("name", x.r["name"]), ("text", x.ans["t"]), ("at", x.r["created_at"])))))));
                }
                return O(("id", s["id"]), ("title", s["title"]), ("intro", s["intro"]), ("state", IsOpen(s) ? "open" : "closed"),
                    ("created_at", s["created_at"]), ("kind", s["kind"]), ("scope", s["scope"]), ("expires_at", s["expires_at"]),
                    ("closed_at", s["closed_at"]), ("total", answers.Count), ("reward", I(s, "reward")), ("slots", I(s, "slots")),
                    ("paid", I(s, "paid")), ("questions", questions));
            };
            fns["survey_export"] = (a, uid) =>
            {
                var s = OwnedSurvey(Db.Num(a["p_id"]), uid);
                var qs = (s["questions"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().ToList();
                return O(("questions", A(qs.Select(q => q["prompt"]))), ("rows", A(Answers(s).Select(r => O(("name", r["name"]), ("at", r["created_at"]),
                    ("answers", A(qs.Select(q =>
                    {
                        var ans = (r["answers"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().FirstOrDefault(x => Db.Num(x["q"]) == Db.Num(q["id"]));
                        if (ans == null) return V("");
                        if (ans["t"] != null) return ans["t"];
                        var options = q["options"] as JsonArray ?? new JsonArray();
                        return V(string.Join("; ", (ans["c"] as JsonArray ?? new JsonArray()).Select(c => (int)Db.Num(c))
                            .Where(c => c >= 0 && c < options.Count).Select(c => Db.Text(options[c]))));
                    }))))))));
            };
            fns["survey_close"] = (a, uid) =>
            {
                var s = OwnedSurvey(Db.Num(a["p_id"]), uid);
                if (S(s, "state") != "open") return Ok(("refunded", 0));
                s["state"] = "closed";
                s["closed_at"] = Db.Now();
                int refunded = I(s, "reward") * Math.Max(0, I(s, "slots") - I(s, "paid"));
                if (refunded > 0) AddBeans(uid, refunded);
                return Ok(("refunded", refunded));
            };
            fns["survey_seen"] = (a, uid) =>
            {
                var s = OwnedSurvey(Db.Num(a["p_id"]), uid);
                s["seen_answers"] = Answers(s).Count;
                return null;
            };
        }

        // ----- the cafe board and feedback rounds -----

        private int Unread(JsonObject post, string uid)
        {
            long seen = Db.Num(db.First("cafe_seen", ("user_id", uid), ("post_id", post["id"]))?["reply_id"]);
            return db.Where("cafe_replies", ("post_id", post["id"])).Count(r => Db.Num(r["id"]) > seen && S(r, "user_id") != uid);
        }

        private JsonObject PostView(JsonObject p, string uid)
        {
            var v = (JsonObject)p.DeepClone();
            v["replies"] = db.Where("cafe_replies", ("post_id", p["id"])).Count();
            v["unread"] = S(p, "owner_id") == uid ? Unread(p, uid) : 0;
            var round = p["round_id"] == null ? null : db.First("feedback_rounds", ("id", p["round_id"]));
            v["reward"] = round == null ? 0 : I(round, "reward");
            return v;
        }

        private JsonObject OpenRound(string room) =>
            db.Where("feedback_rounds", ("room_id", room), ("state", "open")).FirstOrDefault(r => When(r["expires_at"]) > DateTimeOffset.UtcNow);

        private void MapBoard()
        {
            fns["cafe_board_rooms"] = (a, uid) => O(
                ("rooms", A(db.Where("feedback_rounds", ("state", "open")).Where(r => I(r, "filled") < I(r, "slots") && When(r["expires_at"]) > DateTimeOffset.UtcNow)
                    .Select(r => O(("room_id", r["room_id"]), ("reward", r["reward"]),
                        ("has_project", db.First("projects", ("room_id", S(r, "room_id"))) != null))))),
                ("unread", uid == null ? 0 : db.Where("cafe_posts", ("owner_id", uid)).Sum(p => Unread(p, uid))));
            fns["cafe_board_read"] = (a, uid) =>
            {
                string filter = S(a, "p_filter");
                long before = Db.Num(a["p_before"]);
                var posts = db.Table("cafe_posts").Where(p =>
                    (before <= 0 || Db.Num(p["id"]) < before)
                    && (filter == "mine" ? S(p, "owner_id") == uid
                        : filter == "inbox" ? S(p, "owner_id") == uid && Unread(p, uid) > 0
                        : filter == "room" ? S(p, "room_id") == S(a, "p_room")
                        : true));
                return O(("items", A(posts.OrderByDescending(p => Db.Num(p["id"])).Take(BoardPage).Select(p => PostView(p, uid)))));
            };
            fns["cafe_board_post"] = (a, uid) => O(("items", A(db.Where("cafe_posts", ("id", Db.Num(a["p_id"]))).Select(p => PostView(p, uid)))));
            fns["cafe_board_replies"] = (a, uid) => O(("items", A(db.Where("cafe_replies", ("post_id", Db.Num(a["p_post"])))
                .OrderBy(r => Db.Num(r["id"])).Select(r => O(("id", r["id"]), ("user_id", r["user_id"]), ("author", r["author"]),
                    ("body", r["body"]), ("created_at", r["created_at"]))))));
            fns["cafe_board_seen"] = (a, uid) =>
            {
                db.Upsert("cafe_seen", O(("user_id", Need(uid)), ("post_id", Db.Num(a["p_post"])), ("reply_id", Db.Num(a["p_reply"]))), "user_id", "post_id");
                return null;
            };
            fns["cafe_board_publish"] = (a, uid) =>
            {
                var same = db.First("cafe_posts", ("owner_id", Need(uid)), ("key", S(a, "p_key")));
                if (same != null) return O(("id", same["id"]));
                if (string.IsNullOrWhiteSpace(S(a, "p_body"))) throw new RpcError("Write something first.");
                string room = S(a, "p_room");
                var p = db.Insert("cafe_posts", O(("key", S(a, "p_key")), ("owner_id", uid), ("author", NameOf(uid)), ("kind", "thought"),
                    ("room_id", room), ("room_name", Room(room)?["name"]), ("body", S(a, "p_body")), ("link", S(a, "p_link")), ("state", "open")));
                return O(("id", p["id"]));
            };
            fns["cafe_board_reply"] = (a, uid) =>
            {
                var same = db.First("cafe_replies", ("user_id", Need(uid)), ("key", S(a, "p_key")));
                if (same != null) return O(("id", same["id"]), ("already", true));
                var post = db.First("cafe_posts", ("id", Db.Num(a["p_post"])));
                if (post == null || S(post, "state") == "closed") throw new RpcError("This post is closed.");
                var r = db.Insert("cafe_replies", O(("key", S(a, "p_key")), ("post_id", post["id"]), ("user_id", uid), ("author", NameOf(uid)), ("body", S(a, "p_body"))));
                return O(("id", r["id"]), ("already", false));
            };
            fns["cafe_board_close"] = (a, uid) =>
            {
                var post = db.First("cafe_posts", ("id", Db.Num(a["p_id"])));
                if (post == null || S(post, "owner_id") != Need(uid)) throw new RpcError("That post is not yours.");
                post["state"] = "closed";
                int refunded = 0;
                var round = post["round_id"] == null ? null : db.First("feedback_rounds", ("id", post["round_id"]));
                if (round != null && S(round, "state") == "open")
                {
                    round["state"] = "closed";
                    refunded = I(round, "reward") * Math.Max(0, I(round, "slots") - I(round, "filled"));
                    if (refunded > 0) AddBeans(uid, refunded);
                }
                return O(("refunded", refunded));
            };
            fns["room_feedback"] = (a, uid) =>
            {
                string room = S(a, "p_room");
                var r = Room(room);
                if (r == null) return null;
                bool owner = Owns(uid, room);
                var round = OpenRound(room);
                var answers = db.Where("feedback_answers", ("room_id", room)).OrderByDescending(x => Db.Num(x["id"])).ToList();
                var project = db.First("projects", ("room_id", room));
                return O(("is_owner", owner), ("title", project?["title"] ?? r["name"]), ("pitch", project?["pitch"]),
                    ("round", round == null ? null : O(("id", round["id"]), ("reward", round["reward"]), ("slots", round["slots"]),
                        ("filled", round["filled"]), ("left", Math.Max(0, I(round, "slots") - I(round, "filled"))), ("task", round["task"]),
                        ("expires_at", round["expires_at"]),
                        ("i_was_paid", db.Where("feedback_answers", ("round_id", round["id"]), ("user_id", uid)).Any(x => I(x, "paid") > 0)))),
                    ("answer_count", answers.Count),
                    ("answers", owner ? A(answers) : new JsonArray()));
            };
            fns["feedback_round_start"] = (a, uid) =>
            {
                string room = S(a, "p_room");
                if (!Owns(Need(uid), room)) throw new RpcError("Only the room's owner can ask for feedback.");
                var same = db.First("feedback_rounds", ("owner_id", uid), ("key", S(a, "p_key")));
                if (same != null) return O(("id", same["id"]), ("reserved", 0));
                if (OpenRound(room) != null) throw new RpcError("This room already has an open round.");
                int reward = Math.Max(0, I(a, "p_reward")), slots = Math.Max(1, I(a, "p_slots"));
                if (reward * slots > Beans(uid)) throw new RpcError("You do not have enough beans for that.");
                AddBeans(uid, -reward * slots);
                // A round's id is the id of its board post, so cafe_board_close takes either (the board
                // closes posts, the project card stops rounds).
                var post = db.Insert("cafe_posts", O(("key", S(a, "p_key")), ("owner_id", uid), ("author", NameOf(uid)), ("kind", "feedback"), ("room_id", room),
                    ("room_name", Room(room)?["name"]), ("body", S(a, "p_task")), ("link", null), ("state", "open")));
                var round = db.Insert("feedback_rounds", O(("id", post["id"]), ("key", S(a, "p_key")), ("room_id", room), ("owner_id", uid), ("task", S(a, "p_task")),
                    ("reward", reward), ("slots", slots), ("filled", 0), ("state", "open"), ("expires_at", DateTime.UtcNow.AddDays(7).ToString("o"))));
                post["round_id"] = round["id"]?.DeepClone();
                return O(("id", round["id"]), ("reserved", reward * slots));
            };
            fns["feedback_submit"] = (a, uid) =>
            {
                string room = S(a, "p_room");
                if (Owns(Need(uid), room)) throw new RpcError("You can't give feedback on your own room.");
                var same = db.First("feedback_answers", ("user_id", uid), ("key", S(a, "p_key")));
                string maker = NameOf(S(Room(room) ?? new JsonObject(), "owner_id"));
                if (same != null) return O(("paid", same["paid"]), ("maker", maker));
                var round = OpenRound(room);
                bool pays = round != null && I(round, "filled") < I(round, "slots")
                            && !db.Where("feedback_answers", ("round_id", round["id"]), ("user_id", uid)).Any();
                int paid = pays ? I(round, "reward") : 0;
                if (pays)
                {
                    round["filled"] = I(round, "filled") + 1;
                    AddBeans(uid, paid);
                }
                var helperRoom = db.First("rooms", ("owner_id", uid));
                db.Insert("feedback_answers", O(("key", S(a, "p_key")), ("room_id", room), ("round_id", round?["id"]), ("user_id", uid),
                    ("author", NameOf(uid)), ("observation", S(a, "p_observation")), ("suggestion", S(a, "p_suggestion")), ("rating", 0),
                    ("paid", paid), ("helper_room_slug", helperRoom?["slug"])));
                return O(("paid", paid), ("maker", maker));
            };
            fns["feedback_hints"] = (a, uid) =>
            {
                // The hints this player has already been shown: the panels skip those.
                return O(("items", A(db.Where("feedback_hints_seen", ("user_id", uid)).Select(r => V(S(r, "hint"))))));
            };
            fns["feedback_hint_seen"] = (a, uid) =>
            {
                db.Upsert("feedback_hints_seen", O(("user_id", Need(uid)), ("hint", S(a, "p_hint"))), "user_id", "hint");
                return null;
            };
        }
    }
}
