using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using NorsaVia.Progression;

namespace NorsaVia.Network
{
    /// <summary>
    /// Creator polls and surveys -- global surveys, a room's own survey and its quick vote,
    /// the owner's results and CSV export
    ///
    /// Visitors are only shown surveys that are still open and unanswered (survey_open)
    /// </summary>
    public static class Surveys
    {
        public const string Single = "single";
        public const string Multiple = "multiple";
        public const string Text = "text";

        public static readonly int[] VoteHours = { 1, 24, 72, 168 };
        public static readonly string[] VoteHourNames = { "1 hour", "24 hours", "3 days", "7 days" };

        // Beans per answer an owner is willing to attach
        public static readonly int[] RewardChoices = { 0, 5, 10, 25 };

        public const int MaxQuestions = 10;
        public const int MaxOptions = 8;
        public const int MinOptions = 2;
        public const int MaxTitle = 100;
        public const int MaxIntro = 300;
        public const int MaxPrompt = 200;
        public const int MaxOption = 80;
        public const int MaxAnswer = 1000;

        public const int MaxVoteOptions = 6;
        public const int MaxVoteQuestion = 100;

        public const int MaxPaidAnswers = 20;

        // ---------- open surveys ----------

        public static int PendingCount => Pending.Count;

        /// <summary>Open surveys with questions this visitor can still answer</summary>
        public static readonly List<Survey> Pending = new List<Survey>();

        /// <summary>Raised when the pending set changes (login, closed, answered)</summary>
        public static event Action OnPendingChanged;

        /// <summary>A JSON string literal; null is sent as an empty string</summary>
        public static string Quote(string text)
        {
            return "\"" + SupabaseClient.EscapeJson(text ?? "") + "\"";
        }

        /// <summary>
        /// Everything this visitor can still answer, so a survey that closed while they were
        /// away disappears. A visitor who is not logged in has nothing pending
        /// </summary>
        public static void RefreshPending(Action done = null)
        {
            var client = SupabaseClient.Instance;
            if (client == null || !client.IsConfigured || !client.IsAuthenticated)
            {
                SetPending(null); done?.Invoke(); return;
            }

            Call("survey_open", "{}", json =>
            {
                SetPending(JsonUtility.FromJson<OpenList>(json)?.items);
                done?.Invoke();
            }, _ => done?.Invoke());
        }

        private static void SetPending(Survey[] items)
        {
            Pending.Clear();
            if (items != null)
            {
                foreach (var s in items)
                {
                    // A row without questions would read as a question with nothing to answer
                    if (s == null || s.questions == null || s.questions.Length == 0) continue;
                    Pending.Add(s);
                }
            }
            OnPendingChanged?.Invoke();
        }

        public static Survey FindPending(long id)
        {
            return Pending.Find(s => s.id == id);
        }

        // ---------- answering ----------

        /// <summary>
        /// Send one visitor's answers. `done` receives beans rewarded (0 for most surveys).
        /// </summary>
        public static void SendAnswers(long id, List<Answer> answers, Survey survey,
                                       Action<int> done, Action<string> fail)
        {
            string json = "{" +
                "\"p_id\":" + id + "," +
                "\"p_answers\":" + AnswersJson(survey, answers) +
            "}";

            Call("survey_answer", json, reply =>
            {
                var r = JsonUtility.FromJson<AnswerResult>(reply);
                if (r == null || !r.ok) { fail("Your answers could not be sent. Please try again."); return; }

                Pending.RemoveAll(s => s.id == id);
                OnPendingChanged?.Invoke();
                if (r.paid > 0) ProgressionManager.Instance?.RefreshBeans();

                // Clear the room's survey here so its popup goes away before the refresh returns
                if (Room != null && Room.HasSurvey && Room.survey.id == id)
                {
                    Room.survey.answered = true;
                    Room.survey.can_answer = false;
                    Room.survey.questions = null;
                    RoomChanged?.Invoke();
                }
                RefreshRoom(RoomId);

                done(r.paid);
            }, fail);
        }

        /// <summary>Only the questions that were answered: {"q":id,"t":text} or {"q":id,"c":[choices]}</summary>
        public static string AnswersJson(Survey survey, List<Answer> answers)
        {
            var sb = new StringBuilder("[");
            bool first = true;
            for (int i = 0; i < survey.questions.Length && i < answers.Count; i++)
            {
                var q = survey.questions[i];
                var a = answers[i];
                if (!Given(q, a)) continue;
                if (!first) sb.Append(',');
                first = false;
                sb.Append("{\"q\":").Append(q.id);
                if (q.kind == Text) sb.Append(",\"t\":").Append(Quote(a.text.Trim()));
                else sb.Append(",\"c\":[").Append(string.Join(",", a.choices)).Append(']');
                sb.Append('}');
            }
            return sb.Append(']').ToString();
        }

        /// <summary>Whether this answer says anything: some text, or at least one choice</summary>
        public static bool Given(Question q, Answer a)
        {
            if (a == null) return false;
            return q.kind == Text ? !string.IsNullOrWhiteSpace(a.text) : a.choices.Count > 0;
        }

        /// <summary>Index of the first required question left unanswered, or -1</summary>
        public static int FirstMissing(Survey survey, List<Answer> answers)
        {
            for (int i = 0; i < survey.questions.Length; i++)
            {
                if (!survey.questions[i].required) continue;
                if (i >= answers.Count || !Given(survey.questions[i], answers[i])) return i;
            }
            return -1;
        }

        // ---------- the room's survey and vote ----------

        public static string RoomId { get; private set; }
        public static RoomState Room { get; private set; }
        public static event Action RoomChanged;

        /// <summary>Back to the lobby -- the old room's bubbles and waiters mean nothing there</summary>
        public static void ForgetRoom()
        {
            RoomId = null;
            Room = null;
            roomRequest++;
            roomWaiters.Clear();
            RoomChanged?.Invoke();
        }

        private static int roomRequest;
        private static readonly List<Action> roomWaiters = new List<Action>();
        private static void FlushRoomWaiters()
        {
            if (roomWaiters.Count == 0) return;
            var waiters = roomWaiters.ToArray();
            roomWaiters.Clear();
            // One holding popup failing must not stop the rest seeing the state
            foreach (var w in waiters)
            {
                try { w(); }
                catch (Exception e) { Debug.LogWarning("[Surveys] " + e.Message); }
            }
        }

        public static void RefreshRoom(string roomId, Action done = null)
        {
            if (string.IsNullOrEmpty(roomId)) { done?.Invoke(); return; }

            // Only a different room clears what is showing
            if (roomId != RoomId) { RoomId = roomId; Room = null; RoomChanged?.Invoke(); }
            if (done != null) roomWaiters.Add(done);

            int request = ++roomRequest;
            Call("survey_room", "{\"p_room\":" + Quote(roomId) + "}", json =>
            {
                if (request != roomRequest || roomId != RoomId) return;
                Room = string.IsNullOrEmpty(json) || json.Trim() == "null"
                    ? null : JsonUtility.FromJson<RoomState>(json);
                RoomChanged?.Invoke();
                FlushRoomWaiters();
            }, _ => { if (request == roomRequest) FlushRoomWaiters(); });
        }

        /// <summary>Cast a vote, then refresh the room before reporting back</summary>
        public static void Vote(long id, int choice, Action done, Action<string> fail)
        {
            Call("survey_vote", "{\"p_id\":" + id + ",\"p_choice\":" + choice + "}", json =>
            {
                var r = JsonUtility.FromJson<VoteResult>(json);
                if (r == null || !r.ok) { fail("Your vote could not be sent. Please try again."); return; }

                RefreshRoom(RoomId, () => done?.Invoke());
            }, fail);
        }

        public static int Percent(int count, int total)
        {
            return total > 0 ? Mathf.RoundToInt(100f * count / total) : 0;
        }

        /// <summary>"12 min left", "3 h left", "5 days left", "ended 8 min ago"</summary>
        public static string VoteTimeText(RoomVote v)
        {
            if (v == null || !v.Exists) return "";
            if (!DateTimeOffset.TryParse(v.ends_at, out var end)) return v.IsOpen ? "open" : "ended";

            var left = end - DateTimeOffset.UtcNow;
            if (v.IsOpen && left.TotalSeconds > 0)
            {
                if (left.TotalMinutes < 60) return Mathf.Max(1, Mathf.CeilToInt((float)left.TotalMinutes)) + " min left";
                if (left.TotalHours < 48)   return Mathf.CeilToInt((float)left.TotalHours) + " h left";
                return Mathf.CeilToInt((float)left.TotalDays) + " days left";
            }
            var ago = -left;
            if (ago.TotalMinutes < 2) return "ended just now";
            if (ago.TotalHours   < 1) return "ended " + Mathf.FloorToInt((float)ago.TotalMinutes) + " min ago";
            return "ended " + Mathf.FloorToInt((float)ago.TotalHours) + " h ago";
        }

        /// <summary>The questions as the RPC's JSON array; text questions send no options</summary>
        public static string QuestionsJson(List<Draft> questions)
        {
            var sb = new StringBuilder("[");
            for (int i = 0; i < questions.Count; i++)
            {
                var q = questions[i];
                if (i > 0) sb.Append(',');
                sb.Append("{\"kind\":").Append(Quote(q.kind))
                  .Append(",\"prompt\":").Append(Quote(q.prompt.Trim()))
                  .Append(",\"required\":").Append(q.required ? "true" : "false")
                  .Append(",\"options\":[");
                if (q.kind != Text)
                    for (int j = 0; j < q.options.Count; j++)
                    {
                        if (j > 0) sb.Append(',');
                        sb.Append(Quote(q.options[j].Trim()));
                    }
                sb.Append("]}");
            }
            return sb.Append(']').ToString();
        }

        // ---------- validation ----------

        /// <summary>null if the survey is acceptable; otherwise the sentence to show</summary>
        public static string Validate(string title, string intro, List<Draft> questions)
        {
            if (string.IsNullOrWhiteSpace(title)) return "Give the survey a title.";
            if (title.Trim().Length > MaxTitle)   return "The title is too long.";
            if ((intro ?? "").Trim().Length > MaxIntro) return "The intro is too long.";
            if (questions.Count == 0) return "Add at least one question.";
            if (questions.Count > MaxQuestions) return "A survey can have up to 10 questions.";

            for (int i = 0; i < questions.Count; i++)
            {
                var q = questions[i];
                string where = "Question " + (i + 1);
                if (string.IsNullOrWhiteSpace(q.prompt)) return where + " needs a question.";
                if (q.prompt.Trim().Length > MaxPrompt) return where + " is too long.";
                if (q.kind == Text) continue;

                if (q.options.Count < MinOptions || q.options.Count > MaxOptions)
                    return where + " needs 2 to 8 options.";
                var seen = new HashSet<string>();
                foreach (var o in q.options)
                {
                    string t = (o ?? "").Trim();
                    if (t.Length == 0) return where + " has an empty option.";
                    if (t.Length > MaxOption) return where + " has an option that is too long.";
                    if (!seen.Add(t.ToLowerInvariant())) return where + " repeats an option.";
                }
            }
            return null;
        }

        /// <summary>null if the vote is acceptable; otherwise the sentence to show</summary>
        public static string ValidateVote(string question, List<string> options)
        {
            if (string.IsNullOrWhiteSpace(question)) return "Write the question.";
            if (question.Trim().Length > MaxVoteQuestion) return "The question is too long.";

            if (options.Count < 2 || options.Count > MaxVoteOptions) return "Give 2 to 6 options.";
            var seen = new HashSet<string>();
            foreach (var o in options)
            {
                string t = (o ?? "").Trim();
                if (t.Length == 0) return "Fill in or remove the empty option.";
                if (t.Length > MaxOption) return "An option is too long.";
                if (!seen.Add(t.ToLowerInvariant())) return "Two options are the same.";
            }
            return null;
        }

        public static int Cost(int reward, int slots)
        {
            return reward <= 0 ? 0 : reward * Mathf.Clamp(slots, 0, MaxPaidAnswers);
        }

        /// <summary>A draft as the visitor will see it, for previewing</summary>
        public static Survey ToSurvey(string title, string intro, List<Draft> questions)
        {
            var s = new Survey { id = 0, title = title.Trim(), intro = (intro ?? "").Trim(), questions = new Question[questions.Count] };
            for (int i = 0; i < questions.Count; i++)
            {
                var d = questions[i];
                var opts = new List<string>();
                if (d.kind != Text) foreach (var o in d.options) opts.Add(o.Trim());
                s.questions[i] = new Question { id = i + 1, kind = d.kind, prompt = d.prompt.Trim(), options = opts.ToArray(), required = d.required };
            }
            return s;
        }

        // ---------- CSV ----------

        public static string Csv(Export e)
        {
            var sb = new StringBuilder();
            sb.Append(Cell("Name")).Append(',').Append(Cell("Answered at"));
            foreach (var title in e.questions ?? new string[0]) sb.Append(',').Append(Cell(title));
            sb.Append('\n');
            foreach (var row in e.rows ?? new ExportRow[0])
            {
                sb.Append(Cell(row.name)).Append(',').Append(Cell(row.at));
                foreach (var a in row.answers ?? new string[0]) sb.Append(',').Append(Cell(a));
                sb.Append('\n');
            }
            return sb.ToString();
        }

        public static string Cell(string v)
        {
            v = v ?? "";
            // Spreadsheets read a leading "=" and the like as a formula
            if (v.Length > 0 && (v[0] == '=' || v[0] == '+' || v[0] == '-' || v[0] == '@' || v[0] == '\t' || v[0] == '\r')) v = "'" + v;
            return "\"" + v.Replace("\"", "\"\"") + "\"";
        }

        // ---------- transport ----------

        /// <summary>One RPC call; a reply that can't be handled is reported as a failure</summary>
        private static void Call(string rpc, string body, Action<string> done, Action<string> fail)
        {
            var client = SupabaseClient.Instance;
            if (client == null || !client.IsConfigured) { fail?.Invoke("Surveys are unavailable right now."); return; }
            client.RawRpc(rpc, body, json =>
            {
                try { done(json); }
                catch (Exception e) { Debug.LogWarning("[Surveys] " + e.Message); fail?.Invoke("Something went wrong. Please try again."); }
            }, err => fail?.Invoke(FriendlyError(err)));
        }

        /// <summary>
        /// RAISE EXCEPTIONs arrive as {"message": "..."} inside the PostgREST error. Everything
        /// else -- a missing function, a relation, a constraint -- becomes the same vague line,
        /// instead of leaking database wording
        /// </summary>
        public static string FriendlyError(string raw)
        {
            if (!string.IsNullOrEmpty(raw))
            {
                int brace = raw.IndexOf('{');
                if (brace >= 0)
                {
                    try
                    {
                        var f = JsonUtility.FromJson<Failure>(raw.Substring(brace));
                        if (f != null && f.message != null
                            && !f.message.Contains("function") && !f.message.Contains("relation") && !f.message.Contains("constraint"))
                            return f.message;
                    }
                    catch (Exception) { }
                }
            }
            return "Surveys are unavailable right now. Please try again.";
        }

        // ---------- shapes ----------

        /// <summary>One question as a visitor sees it</summary>
        [Serializable]
        public class Question
        {
            public long id;
            public string kind;        // single | multiple | text
            public string prompt;
            public string[] options;
            public bool required;
        }

        /// <summary>
        /// One survey as a visitor sees it -- from survey_open, or a room's survey on survey_room
        /// </summary>
        [Serializable]
        public class Survey
        {
            public long id;
            public string title;
            public string intro;
            public string created_at;
            public string expires_at;
            public Question[] questions;
            public int reward;             // beans per answer, as this visitor sees it
            public int slots;
            public int left;
            public int answers;
            public int new_answers;
            public bool answered;
            public bool can_answer;
        }

        /// <summary>A room's vote as survey_room sends it</summary>
        [Serializable]
        public class RoomVote
        {
            public long id;
            public string question;
            public string state;
            public string expires_at;
            public string closed_at;
            public string ends_at;          // close time; RoomVote.IsOpen is the authority

            public string[] options;
            public int total;               // votes counted in the counts below
            public int my_choice;           // this visitor's pick, -1 for none
            public int[] counts;            // votes per option, same order as options

            public bool can_vote;

            public bool Exists => id > 0;
            public bool IsOpen => id > 0 && state == "open";
        }

        [Serializable]
        public class RoomState
        {
            public string room_id;
            public bool is_owner;

            public RoomVote vote;
            public Survey survey;

            public bool HasVote => vote != null && vote.id > 0;
            public bool HasSurvey => survey != null && survey.id > 0;

            // The "is the popup showing" rule lives here and nowhere else, so the popup and
            // the room's sparkle can never disagree about what is waiting
            public bool VoteWaiting => HasVote && vote.IsOpen && vote.can_vote && vote.my_choice < 0;
            public bool SurveyWaiting => HasSurvey && survey.can_answer
                && survey.questions != null && survey.questions.Length > 0;

            /// <summary>The number on the owner's bubble -- answers nobody has read yet</summary>
            public int NewAnswers => is_owner && HasSurvey ? survey.new_answers : 0;

            /// <summary>Shown under the reason a survey is waiting -- 0 hides it</summary>
            public int SurveyReward => HasSurvey && survey.left > 0 ? survey.reward : 0;
        }

        [Serializable] private class OpenList { public Survey[] items; }

        [Serializable]
        public class ListItem
        {
            public long id;
            public string title;
            public string kind;        // "vote" or "survey"
            public string state;
            public string created_at;
            public string expires_at;
            public string closed_at;
            public int questions;
            public int answers;
            public int new_answers;    // since the owner last read these
            public int reward;         // paid invitations only
            public int slots;
            public int paid;

            public bool IsVote => kind == "vote";
        }
        [Serializable] private class AdminList { public ListItem[] items; }

        [Serializable] public class ResultText { public string name; public string text; public string at; }

        [Serializable]
        public class ResultQuestion
        {
            public long id;
            public string kind;
            public string prompt;
            public string[] options;
            public bool required;
            public int answered;        // people who gave this question an answer at all
            public int[] counts;        // single/multiple: answers per option, in option order
            public ResultText[] texts;  // text: one row per answer, name and when
        }

        [Serializable]
        public class Results
        {
            public long id;
            public string title;
            public string intro;
            public string state;       // open / closed
            public string created_at;
            public string kind;        // "survey" or "vote"
            public string scope;       // "room" or "global"
            public string expires_at;
            public string closed_at;
            public int total;
            public int reward;
            public int slots;
            public int paid;
            public ResultQuestion[] questions;
        }

        [Serializable] public class ExportRow { public string name; public string at; public string[] answers; }
        [Serializable] public class Export { public string[] questions; public ExportRow[] rows; }

        [Serializable] private class Ok { public bool ok; }

        // ---------- answers and creation ----------

        /// <summary>One visitor's answer to one question: chosen options, or text</summary>
        public class Answer
        {
            public List<int> choices = new List<int>();
            public string text = "";
        }

        /// <summary>One question as the owner is typing it. Blank option strings are kept
        /// here -- Validate and QuestionsJson both trim at the point of sending</summary>
        public class Draft
        {
            public string kind;
            public string prompt;
            public List<string> options;   // unused for text
            public bool required;

            public Draft()
            {
                kind = Single;
                prompt = "";
                options = new List<string> { "", "" };
            }
        }

        /// <summary>
        /// Which audience a survey is for: "global" for every visitor, "room" for visitors
        /// in one room
        /// </summary>
        public struct Scope
        {
            public string name;   // "global" or "room" -- the wire value for p_scope
            public string room;   // null for global

            public static Scope Global => new Scope { name = "global", room = null };
            public static Scope ForRoom(string roomId) => new Scope { name = "room", room = roomId };
            public bool IsRoom => name == "room";
        }

        [Serializable]
        private class AnswerResult { public bool ok; public int paid; }
        [Serializable]
        private class CloseResult { public bool ok; public int refunded; }
        [Serializable]
        private class CreateResult { public bool ok; public long id; public int reserved; }
        [Serializable]
        private class VoteResult { public bool ok; }

        [Serializable] private class Failure { public string message; }

        /// <summary>The surveys and votes of one scope, for the owner's lists</summary>
        public static void ListSurveys(Scope scope, Action<ListItem[]> done, Action<string> fail)
        {
            string body = "{\"p_scope\":" + Quote(scope.name) + ",\"p_room\":"
                        + (scope.IsRoom ? Quote(scope.room) : "null") + "}";
            Call("survey_list", body, json =>
            {
                done(JsonUtility.FromJson<AdminList>(json)?.items ?? new ListItem[0]);
            }, fail);
        }

        /// <summary>The owner's readout: counts, per-question breakdowns, answer texts with names</summary>
        public static void OwnerResults(long id, Action<Results> done, Action<string> fail)
        {
            Call("survey_results", "{\"p_id\":" + id + "}", json =>
            {
                done(JsonUtility.FromJson<Results>(json));
            }, fail);
        }

        /// <summary>The owner's CSV data -- one row per answering visitor, columns fixed by the questions</summary>
        public static void OwnerExport(long id, Action<Export> done, Action<string> fail)
        {
            Call("survey_export", "{\"p_id\":" + id + "}", json =>
            {
                done(JsonUtility.FromJson<Export>(json));
            }, fail);
        }

        /// <summary>Close an open survey or vote its owner holds. Returns beans refunded.</summary>
        public static void OwnerClose(long id, Action<int> done, Action<string> fail)
        {
            Call("survey_close", "{\"p_id\":" + id + "}", json =>
            {
                var r = JsonUtility.FromJson<CloseResult>(json);
                if (r != null && r.refunded > 0) ProgressionManager.Instance?.RefreshBeans();
                RefreshRoom(RoomId);
                done(r != null ? r.refunded : 0);
            }, fail);
        }

        /// <summary>Mark this survey's answers read; a failure is ignored</summary>
        public static void MarkSeen(long id)
        {
            Call("survey_seen", "{\"p_id\":" + id + "}", _ => RefreshRoom(RoomId), _ => { });
        }

        /// <summary>Create a global survey</summary>
        public static void AdminCreate(string key, string title, string intro, List<Draft> questions,
                                       Action<long> done, Action<string> fail)
        {
            Create(key, Scope.Global, "survey", title, intro, QuestionsJson(questions),
                   0, 0, 0, (id, _) => done(id), fail);
        }

        /// <summary>A survey for one room, optionally paying beans per answer</summary>
        public static void CreateRoomSurvey(string key, string roomId, string title, string intro,
                                            List<Draft> questions, int reward, int slots,
                                            Action<long, int> done, Action<string> fail)
        {
            Create(key, Scope.ForRoom(roomId), "survey", title, intro,
                   QuestionsJson(questions), reward, slots, 0, done, fail);
        }

        /// <summary>A one-question vote for one room, open for the given hours</summary>
        public static void CreateVote(string key, string roomId, string question,
                                      List<string> options, int hours,
                                      Action<long> done, Action<string> fail)
        {
            var one = new Draft { kind = Single, prompt = question, options = options };
            Create(key, Scope.ForRoom(roomId), "vote", question, "",
                   QuestionsJson(new List<Draft> { one }), 0, 0, hours, (id, _) => done(id), fail);
        }

        private static void Create(string key, Scope scope, string kind, string title, string intro, string questionsJson,
                                   int reward, int slots, int hours, Action<long, int> done, Action<string> fail)
        {
            string body = "{" +
                "\"p_key\":"       + Quote(key) + "," +
                "\"p_scope\":"     + Quote(scope.name) + "," +
                "\"p_room\":"      + (scope.IsRoom ? Quote(scope.room) : "null") + "," +
                "\"p_kind\":"      + Quote(kind) + "," +
                "\"p_title\":"     + Quote(title) + "," +
                "\"p_intro\":"     + Quote(intro) + "," +
                "\"p_questions\":" + questionsJson + "," +
                "\"p_reward\":"    + reward + "," +
                "\"p_slots\":"     + slots + "," +
                "\"p_hours\":"     + hours +
            "}";

            Call("survey_create", body, json =>
            {
                var r = JsonUtility.FromJson<CreateResult>(json);
                if (r == null || !r.ok) { fail("It could not be sent. Please try again."); return; }
                if (r.reserved > 0) ProgressionManager.Instance?.RefreshBeans();
                RefreshRoom(RoomId);
                done(r.id, r.reserved);
            }, fail);
        }
    }
}
