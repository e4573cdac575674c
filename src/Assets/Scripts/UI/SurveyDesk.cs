/*
 * Drives one survey panel, either for a single room or for every registered player, by switching
 * among five screens held in `view` and rebuilding the host's content for the current one. Draft
 * fields keep what the user typed across rebuilds, so any button can redraw the screen without
 * losing input. Network calls answer through callbacks. Each list or results load stamps itself
 * with `version`, and a reply whose stamp is no longer current is dropped. Publishing goes Edit,
 * then Preview (validation and bean check), then a confirmation dialog, then Send. The flow shares
 * `sendKey` and `busy` with vote creation, and `busy` also guards CSV export.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using NorsaVia.Network;
using NorsaVia.Progression;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static NorsaVia.Network.Surveys;

namespace NorsaVia.UI
{
    using static SurveyWidgets;

    /// Surveys for one room or for all players: list → edit question list → preview → live results.
    public class SurveyDesk
    {
        /// <summary>
        /// Hooks the desk calls into. Every default is harmless, so a caller sets only what it
        /// uses. `actionButton` may return null, and each use checks for that before touching the
        /// button.
        /// </summary>
        public class Host
        {
            /// <summary>
            /// Starts the delayed scroll coroutines. It is used without a null check, so it must be
            /// set before anything renders.
            /// </summary>
            public MonoBehaviour runner;
            public RectTransform content;
            public ScrollRect scroll;
            /// <summary>
            /// Checked in load callbacks and after publishing, so a panel that has been hidden is
            /// not redrawn by a late reply.
            /// </summary>
            public Func<bool> isShown = () => true;
            /// <summary>
            /// Receives status text and whether it is an error. The desk passes an empty string to
            /// clear the status.
            /// </summary>
            public Action<string, bool> message = (_, __) => { };
            public Action clear = () => { };
            /// <summary>
            /// Receives the Preview button on the editor and the Send button on the preview after
            /// each is built.
            /// </summary>
            public Action<Button> pinAction = _ => { };
            /// <summary>
            /// Queried at send time. The returned button is disabled while a request runs and
            /// enabled again if the request fails.
            /// </summary>
            public Func<Button> actionButton = () => null;
        }

        private void Message(string text, bool error = false)
        {
            host.message(text, error);
        }

        /// <summary>
        /// The current screen. Render dispatches on it, and List is also the fallback branch there.
        /// </summary>
        private enum View
        {
            List,
            Edit,
            Preview,
            Results,
            VoteEdit,
        }

        private readonly Host host;
        private readonly Scope scope;
        private View view = View.List;
        /// <summary>
        /// Raised by every list or results load and by Cancel and Reset. A callback compares the
        /// number it captured with this field and stops if a newer request or a cancel came in
        /// between.
        /// </summary>
        private int version;
        /// <summary>
        /// Keeps SendVote, AskSend, Send and CopyCsv from overlapping. The success and failure
        /// callbacks of each call clear it.
        /// </summary>
        private bool busy;

        /// <summary>
        /// Holds the last list reply. While `listLoaded` is false, RenderList draws only the
        /// header, and the create buttons stay enabled.
        /// </summary>
        private ListItem[] list = new ListItem[0];
        private bool listLoaded;

        private string draftTitle = "";
        private string draftIntro = "";
        /// <summary>
        /// Starts with one empty question. The editor hides the remove button while only one
        /// question is left, so the draft never becomes empty through the UI.
        /// </summary>
        private List<Draft> draft = new List<Draft> { new Draft() };
        private int draftReward;
        /// <summary>
        /// Number of paid answers. The minus and plus buttons keep it between 1 and 20, and it is
        /// only sent when a reward is chosen.
        /// </summary>
        private int draftSlots = 5;

        private string voteQuestion = "";
        private List<string> voteOptions = new List<string> { "", "" };
        /// <summary>
        /// Index into VoteHours and VoteHourNames. It defaults to 1 and returns to 1 after a vote
        /// is created.
        /// </summary>
        private int voteHoursIndex = 1;
        /// <summary>
        /// Kept so the duration tab callback can switch highlights directly, without rebuilding the
        /// editor.
        /// </summary>
        private Button[] vTabs;

        /// <summary>
        /// Null means nothing is loaded yet. RenderResults then shows only the Back button, and
        /// Open falls back to the list.
        /// </summary>
        private Results results;
        private long resultsId;

        // One key for the whole publish flow. A failed request keeps it, so a retry is
        // recognised as the same survey. A finished publish clears it.
        private string sendKey;

        /// <summary>
        /// One answer per draft question, rebuilt on every Preview. It is indexed in step with the
        /// preview's questions, since both come from the same draft.
        /// </summary>
        private List<Answer> previewAnswers = new List<Answer>();

        private bool Room { get { return scope.IsRoom; } }
        private RectTransform Content { get { return host.content; } }

        /// <summary>
        /// KindNames and Kinds run in parallel. A tab index picks both the label shown and the
        /// value stored in the draft.
        /// </summary>
        private static readonly string[] KindNames = { "Single choice", "Multiple choice", "Free text" };
        private static readonly string[] Kinds = { "single", "multiple", "text" };

        public SurveyDesk(Host host, Scope scope)
        {
            this.host = host;
            this.scope = scope;
        }

        public string ViewName { get { return view.ToString(); } }
        // The results the open panel holds.
        public Results CurrentResults { get { return results; } }

        /// <summary>
        /// Re-entry point for a panel being shown again. Drafts stay as they were, the list is
        /// refetched, and results are refetched with their remembered id. If the results view has
        /// no loaded data, it falls back to the list.
        /// </summary>
        public void Open()
        {
            if (view == View.Results && results == null) view = View.List;
            Render();
            if (view == View.List) LoadList();
            if (view == View.Results) LoadResults(resultsId, false);
        }

        /// <summary>
        /// Raising the version makes any pending list or results callback fail its check and do
        /// nothing. `busy`, the drafts and the view are left alone.
        /// </summary>
        public void Cancel()
        {
            version++;
        }

        /// <summary>
        /// Goes back to an unloaded list and forgets results, the busy flag and the send key. Typed
        /// draft and vote text stay in their fields.
        /// </summary>
        public void Reset()
        {
            version++;
            view = View.List;
            results = null;
            listLoaded = false;
            busy = false;
            sendKey = null;
        }

        /// Opens the vote editor directly, skipping the list.
        public void StartVote()
        {
            view = View.VoteEdit;
            Message("");
            Render();
        }

        private void ClearContent()
        {
            host.clear();
        }

        /// <summary>
        /// Full rebuild followed by a scroll to the top. It does nothing while the host has no
        /// content.
        /// </summary>
        private void Render()
        {
            if (Content == null) return;
            ClearContent();
            switch (view)
            {
                case View.Edit: RenderEdit(); break;
                case View.VoteEdit: RenderVoteEdit(); break;
                case View.Preview: RenderPreview(); break;
                case View.Results: RenderResults(); break;
                default: RenderList(); break;
            }
            ScrollTop();
        }

        // Same screen with the scroll position kept, for anything that adds a field or a line.
        private void RenderKeep()
        {
            // Only Edit and VoteEdit rebuild as themselves here; any other view falls back to the
            // list. The layout is rebuilt at once, so the restored offset applies to content that
            // already has its new size.
            float pos = Content.anchoredPosition.y;
            ClearContent();
            switch (view)
            {
                case View.Edit: RenderEdit(); break;
                case View.VoteEdit: RenderVoteEdit(); break;
                default: RenderList(); break;
            }
            LayoutRebuilder.ForceRebuildLayoutImmediate(Content);
            Content.anchoredPosition = new Vector2(Content.anchoredPosition.x, pos);
        }

        // The content is built this frame, but the scroll rect's layout settles afterwards,
        // so the position is written two frames later.
        private void ScrollTop()
        {
            // A vertical normalized position of 1 is the top of a ScrollRect, and 0 is the bottom.
            host.runner.StartCoroutine(Soon(1f));
        }

        // Used after a question is added, so the new one is in view.
        private void ScrollBottom()
        {
            host.runner.StartCoroutine(Soon(0f));
        }

        private IEnumerator Soon(float position)
        {
            // Two yields are two frames, which lets the freshly built content finish its layout
            // before the position is set.
            yield return null;
            yield return null;
            if (host.scroll != null) host.scroll.verticalNormalizedPosition = position;
        }

        // ---------- list ----------

        private void LoadList()
        {
            // The pre-incremented version is captured as this request's stamp.
            int request = ++version;
            Message("Loading…");
            ListSurveys(scope, items =>
            {
                // The reply is dropped if a newer request started, the panel is hidden, or the
                // user left the list in the meantime.
                if (request != version || !host.isShown() || view != View.List) return;
                list = items;
                listLoaded = true;
                Message("");
                Render();
            }, err =>
            {
                // Only the latest request may show its error.
                if (request == version) Message(err, true);
            });
        }

        // Whether the list holds an open vote (or an open survey).
        private bool HasOpen(bool vote)
        {
            // An item counts when its state is exactly "open" and its IsVote matches the flag.
            // Before the list loads it is empty, so this returns false.
            foreach (var item in list)
            {
                if (item.state == "open" && item.IsVote == vote) return true;
            }
            return false;
        }

        private void RenderList()
        {
            if (Room)
            {
                // Room panels get two create buttons, one per kind. The global panel, in the else
                // branch, offers surveys only.
                Text(Content, "Ask your visitors a question. Only you see survey answers.", 12, GlassKit.Muted);
                bool openVote = HasOpen(true);
                bool openSurvey = HasOpen(false);
                var row = Row(Content, "Make", 8, 38);
                var vote = RowBtn(row, "New vote", () =>
                {
                    view = View.VoteEdit;
                    Message("");
                    Render();
                }, true, "Vote_New");
                var survey = RowBtn(row, "New survey", () =>
                {
                    view = View.Edit;
                    Message("");
                    Render();
                }, true, "Survey_New");
                // Only one open vote and one open survey at a time.
                if (listLoaded)
                {
                    // Each create button is disabled only while an item of its own kind is open.
                    // This is applied only after the list has loaded.
                    vote.interactable = !openVote;
                    survey.interactable = !openSurvey;
                    if (openVote || openSurvey)
                    {
                        // Both open gives the combined hint. Only a vote open names the vote, and
                        // only a survey open names the survey.
                        string why = openVote && openSurvey
                            ? "Close the open vote or survey to start a new one."
                            : openVote ? "Close the open vote to start a new one."
                                : "Close the open survey to start a new one.";
                        Text(Content, why, 11, GlassKit.Muted);
                    }
                }
            }
            else
            {
                Text(Content, "Ask every registered player a few questions. Answers show up here.", 12, GlassKit.Muted);
                Btn(Content, "New survey", () =>
                {
                    view = View.Edit;
                    Message("");
                    Render();
                }, true, "Survey_New");
            }
            // Everything below describes loaded items, so nothing more is drawn until the first
            // reply arrives.
            if (!listLoaded) return;
            if (list.Length == 0)
            {
                Text(Content, Room ? "Nothing here yet." : "No surveys yet.", 13, GlassKit.Muted);
                return;
            }
            foreach (var item in list)
            {
                var id = item.id;
                var card = Card(Content, "SurveyItem_" + id, 14, 8);
                Text(card.transform, item.title, 14, GlassKit.Text, true);
                bool shown = item.state == "open";
                string kind = item.IsVote ? "Vote" : "Survey";
                // "open" maps to Open, "expired" maps to Ended, and every other state maps to
                // Closed.
                string state = shown ? "Open" : item.state == "expired" ? "Ended" : "Closed";
                // A vote line shows kind, state, vote count and age. A room survey puts its kind
                // first and leaves out the age. A global survey leaves out the kind and ends with
                // the age. For example, a room survey with 3 answers starts "Survey · Open · 3
                // answers · ".
                string info = item.IsVote
                    ? kind + " · " + state + " · " + Votes(item.answers) + " · " + NewsFeed.TimeAgo(item.created_at)
                    : (Room ? kind + " · " : "") + state + " · " + Answers(item.answers)
                      + " · " + Count(item.questions) + (Room ? "" : " · " + NewsFeed.TimeAgo(item.created_at));
                // New-answer counts are shown for surveys only.
                if (!item.IsVote && item.new_answers > 0) info += " · " + item.new_answers + " new";
                Text(card.transform, info, 12, shown ? GlassKit.GreenOk : GlassKit.Muted).name = "Info";
                if (item.reward > 0)
                {
                    Text(card.transform, item.reward + " beans each · "
                        + item.paid + " of " + item.slots + " paid", 12, GlassKit.Amber).name = "RewardInfo";
                }
                var actions = Row(card.transform, "Actions", 8, 36);
                RowBtn(actions, "Results", () => OpenResults(item.id), false, "Survey_Results_" + item.id);
                // The refund estimate is reward times unpaid slots, floored at zero. For example,
                // 10 beans with 5 slots and 2 paid gives 30.
                if (shown) RowBtn(actions, item.IsVote ? "End vote" : "Close",
                    () => AskClose(item.id, item.title, item.IsVote, item.reward * Mathf.Max(0, item.slots - item.paid)),
                    false, "Survey_Close_" + item.id);
            }
        }

        /// <summary>
        /// Only exactly 1 takes the singular, so 0 reads "0 answers".
        /// </summary>
        private static string Answers(int n) { return n + (n == 1 ? " answer" : " answers"); }
        private static string Votes(int n) { return n + (n == 1 ? " vote" : " votes"); }

        /// <summary>
        /// `refund` only shapes the dialog text. The toast later uses the amount the close call
        /// reports back.
        /// </summary>
        private void AskClose(long id, string title, bool vote, int refund)
        {
            string body = vote
                ? "Nobody can vote on \"" + title + "\" anymore. The result stays in the room for a day."
                : "Players can no longer answer \"" + title + "\". The results stay here.";
            if (refund > 0) body += " " + refund + " unused beans come back to you.";
            var spec = new MiniDialog.Spec { title = vote ? "End this vote?" : "Close this survey?", body = body };
            spec.buttons.Add(new MiniDialog.Button { label = "Keep open" });
            spec.buttons.Add(new MiniDialog.Button
            {
                label = vote ? "Yes, end it" : "Yes, close it", primary = true,
                onClick = delegate
                {
                    // After a close, whichever screen is showing reloads. Results reload with
                    // their scroll kept; otherwise the list reloads.
                    OwnerClose(id, refunded =>
                    {
                        if (refunded > 0)
                            UnityEngine.Object.FindFirstObjectByType<ToastNotificationUI>()?.ShowToast(
                                "bean", refunded + " beans came back", "The unused reward is in your balance.", GlassKit.Amber);
                        // The open results screen may still hold its own copy.
                        if (results != null && results.id == id) results.state = "closed";
                        if (view == View.Results)
                        {
                            LoadResults(id, true);
                            return;
                        }
                        LoadList();
                    }, err => Message(err, true));
                    return false;
                }
            });
            MiniDialog.Show(spec);
        }

        // ---------- vote editor ----------

        private void RenderVoteEdit()
        {
            // Header row with a fixed-width Back button and a title that takes the remaining
            // width.
            var top = Row(Content, "VoteTop", 10, 36);
            var back = Btn(top.transform, "Back", () =>
            {
                view = View.List;
                Message("");
                Render();
                // Leaving the vote editor keeps the typed vote, and the list is refetched.
                LoadList();
            }, false, "Vote_Back").GetComponent<LayoutElement>();
            back.flexibleWidth = 0f;
            back.preferredWidth = 84f;
            back.minWidth = 84f;
            var titleText = Text(top.transform, "New vote", 17, GlassKit.Amber, true);
            titleText.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;

            Text(Content, "Everyone here votes once and can change it while it is open. The result is public.",
                12, GlassKit.Muted);
            Field(Content, "VoteQuestion", "Your question", voteQuestion, MaxTextShown, 38f, v => voteQuestion = v);

            // Options side by side, two to a row. An odd count leaves the last cell as the add
            // button instead of an empty gap.
            int n = voteOptions.Count;
            // Below six options one extra cell holds the add button. Two options give 3 cells: a
            // row with both options, then add and a gap. Three give 4 cells: two rows, with add
            // last. Six give 6 cells with no add.
            int cells = n < 6 ? n + 1 : n;
            for (int i = 0; i < cells; i += 2)
            {
                var row = Row(Content, "VoteOptionRow_" + (i / 2 + 1), 8, 38);
                // Each row takes two cells. An empty filler cell with flexible width keeps a lone
                // cell from stretching across the row.
                for (int j = i; j < i + 2; j++)
                {
                    if (j < n) VoteOptionCell(row.transform, j);
                    else if (j == n && n < 6)
                    {
                        Btn(row.transform, "Add option", () =>
                        {
                            voteOptions.Add("");
                            RenderKeep();
                        }, false, "Vote_AddOption").GetComponent<LayoutElement>().flexibleWidth = 1f;
                    }
                    else { var pad = new GameObject("Gap", typeof(RectTransform)); pad.transform.SetParent(row.transform, false); pad.AddComponent<LayoutElement>().flexibleWidth = 1f; }
                }
            }

            var hoursRow = Row(Content, "VoteHoursRow", 10, 30);
            var label = Text(hoursRow.transform, "Open for", 12, GlassKit.Muted);
            label.gameObject.AddComponent<LayoutElement>().minWidth = 62f;
            // TextTabs returns the container and its buttons. The callback re-highlights from
            // `vTabs`, which is filled right after this call.
            var tabs = GlassKit.TextTabs(hoursRow.transform, VoteHourNames, i =>
            {
                voteHoursIndex = i;
                for (int k = 0; k < VoteHours.Length; k++) GlassKit.SetTextTabOn(vTabs[k], k == voteHoursIndex);
            });
            vTabs = tabs.Item2;
            tabs.Item1.name = "VoteHours";
            tabs.Item1.AddComponent<LayoutElement>().flexibleWidth = 1f;
            // The initial highlight follows the stored duration index.
            for (int i = 0; i < tabs.Item2.Length; i++) GlassKit.SetTextTabOn(tabs.Item2[i], i == voteHoursIndex);

            Btn(Content, "Start vote", SendVote, true, "Vote_Start");
        }

        // One answer per cell, two cells per row, so a vote with six options stays short.
        private void VoteOptionCell(Transform parent, int option)
        {
            // Builds one option field and, while there are more than two options, a remove button.
            var cell = new GameObject("VoteOptionCell_" + (option + 1), typeof(RectTransform));
            cell.transform.SetParent(parent, false);
            var group = CafeCanvasUI.AddHorizontalLayout(cell, 4f, false, false);
            group.childAlignment = TextAnchor.MiddleLeft;
            var le = cell.AddComponent<LayoutElement>();
            le.flexibleWidth = 1f;
            le.minHeight = le.preferredHeight = 38f;
            // `option` is a parameter, so each closure writes back to its own index.
            Field(cell.transform, "VoteOption_" + (option + 1), "Option " + (option + 1), voteOptions[option],
                80, 38f, v => voteOptions[option] = v).GetComponentInParent<LayoutElement>().flexibleWidth = 1f;
            // Remove buttons appear only above two options, so a vote keeps at least two through
            // the UI.
            if (voteOptions.Count > 2)
            {
                var del = GlassKit.SquareButton(cell.transform, "kit-x", () =>
                {
                    // Removing shifts later indices. The immediate rebuild recreates every cell
                    // with its new index, so no closure keeps an old one.
                    voteOptions.RemoveAt(option);
                    RenderKeep();
                }, "Remove option", true);
                del.Item1.name = "Vote_RemoveOption_" + (option + 1);
                var dle = del.Item1.GetComponent<LayoutElement>();
                dle.minWidth = dle.preferredWidth = 32f;
                dle.minHeight = dle.preferredHeight = 38f;
            }
        }

        /// <summary>
        /// Checks the draft first. Nothing is sent, and no key is made, while a problem is
        /// reported.
        /// </summary>
        private void SendVote()
        {
            if (busy) return;
            string problem = ValidateVote(voteQuestion, voteOptions);
            if (problem != null)
            {
                Message(problem, true);
                return;
            }
            // Kept after a failed request, so a retry reuses the same key.
            sendKey = sendKey ?? Guid.NewGuid().ToString();
            busy = true;
            Message("Starting…");
            // The host's action button stays disabled until the request fails or the view is
            // rebuilt after success.
            if (host.actionButton() != null) host.actionButton().interactable = false;
            var labels = new List<string>();
            // The sent question and labels are trimmed, but the stored draft keeps exactly what
            // was typed.
            foreach (string option in voteOptions) labels.Add(option.Trim());
            CreateVote(sendKey, scope.room, voteQuestion.Trim(), labels, VoteHours[voteHoursIndex], id =>
            {
                // On success, the key and the whole vote draft reset, and the list is marked
                // unloaded.
                busy = false;
                sendKey = null;
                voteQuestion = "";
                voteOptions = new List<string> { "", "" };
                voteHoursIndex = 1;
                view = View.List;
                listLoaded = false;
                Message("");
                UnityEngine.Object.FindFirstObjectByType<ToastNotificationUI>()?.ShowToast(
                    "check", "Vote started", "A sign with the result stands in your room.", GlassKit.Amber);
                Analytics.Track("vote_created");
                // A hidden panel is not redrawn. Its view is already List, so the next Open
                // renders and loads it.
                if (host.isShown()) { Render(); LoadList(); }
            }, err =>
            {
                busy = false;
                if (host.actionButton() != null) host.actionButton().interactable = true;
                Message(err, true);
            });
        }

        // ---------- editor ----------

        private void RenderEdit()
        {
            // Leaving the editor keeps the draft, and the list is refetched.
            Btn(Content, Room ? "Back" : "Back to surveys", () =>
            {
                view = View.List;
                Message("");
                Render();
                LoadList();
            }, false, "Survey_Back");
            Text(Content, "New survey", 17, GlassKit.Amber, true);
            Field(Content, "SurveyTitle", Room ? "Title, for example “Is the tutorial clear?”" : "Title, for example “Quick question”",
                draftTitle, MaxTextShown, 40f, v => draftTitle = v);
            Field(Content, "SurveyIntro", "One line of context (optional)", draftIntro, 300, 40f, v => draftIntro = v);

            // One card per question. The add button disappears at 10 questions.
            for (int i = 0; i < draft.Count; i++) EditQuestion(i);
            if (draft.Count < 10)
            {
                Btn(Content, "Add question", () =>
                {
                    draft.Add(new Draft());
                    RenderKeep();
                    ScrollBottom();
                }, false, "Survey_AddQuestion");
            }
            Text(Content, draft.Count + " of " + 10 + " questions", 11, GlassKit.Muted);

            // Only room surveys get the reward card.
            if (Room) RewardCard();

            // The host receives the Preview button, for example to pin it outside the scrolling
            // content.
            host.pinAction(Btn(Content, "Preview", Preview, true, "Survey_Preview"));
        }

        // Free by default; only room surveys can pay for answers.
        private void RewardCard()
        {
            var card = Card(Content, "SurveyReward", 14, 8);
            Text(card.transform, "Pay for answers", 14, GlassKit.Text, true);
            // The labels line up with RewardChoices by index. Tab i stores RewardChoices[i], and
            // the matching tab is highlighted on each rebuild.
            string[] amountNames = { "No", "5 beans", "10 beans", "25 beans" };
            var tabs = GlassKit.TextTabs(card.transform, amountNames, i =>
            {
                draftReward = RewardChoices[i];
                RenderKeep();
            });
            tabs.Item1.name = "RewardChoice";
            for (int i = 0; i < tabs.Item2.Length; i++)
                GlassKit.SetTextTabOn(tabs.Item2[i], RewardChoices[i] == draftReward);
            // With no reward, only the note is shown. The slot count keeps its value but is not
            // shown.
            if (draftReward <= 0)
            {
                Text(card.transform, "Answers are free for visitors. Pay beans to get more of them.", 12, GlassKit.Muted);
                return;
            }
            var slots = Row(card.transform, "Slots", 8, 36);
            Text(slots.transform, "Paid answers", 13, GlassKit.Text).gameObject
                .AddComponent<LayoutElement>().flexibleWidth = 1f;
            var fewer = Btn(slots.transform, "-", () =>
            {
                // The count never goes below one paid answer.
                draftSlots = Mathf.Max(1, draftSlots - 1);
                RenderKeep();
            }, false, "Reward_Fewer");
            UITooltip.Attach(fewer.gameObject, "Fewer paid answers");
            Text(slots.transform, draftSlots.ToString(), 15, GlassKit.Text, true).name = "SlotsValue";
            var more = Btn(slots.transform, "+", () =>
            {
                // The count never goes above 20 paid answers.
                draftSlots = Mathf.Min(20, draftSlots + 1);
                RenderKeep();
            }, false, "Reward_More");
            UITooltip.Attach(more.gameObject, "More paid answers");
            foreach (var b in new[] { fewer, more })
            {
                var le = b.GetComponent<LayoutElement>();
                le.flexibleWidth = 0f;
                le.minWidth = le.preferredWidth = 40f;
                le.minHeight = le.preferredHeight = 34f;
            }
            int cost = Cost(draftReward, draftSlots);
            // Without a ProgressionManager the balance counts as 0. The note then turns red and
            // adds the balance.
            int have = ProgressionManager.Instance != null ? ProgressionManager.Instance.Beans : 0;
            bool afford = have >= cost;
            var note = Text(card.transform, "Costs " + cost + " beans now. Unused beans come back when it ends."
                + (afford ? "" : " You have " + have + "."), 12, afford ? GlassKit.Amber : GlassKit.ErrorText);
            note.name = "RewardCost";
        }

        /// <summary>
        /// Builds one question card. `index` is fixed for this build, and every change rebuilds the
        /// editor, so the closures always match current positions.
        /// </summary>
        private void EditQuestion(int index)
        {
            var q = draft[index];
            var card = Card(Content, "SurveyDraft_" + (index + 1), 14, 8);
            var head = Row(card.transform, "Head", 8, 30);
            Text(head.transform, "Question " + (index + 1), 12, GlassKit.Muted, true)
                .gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
            // A remove button is shown only while more than one question is left.
            if (draft.Count > 1)
            {
                var remove = GlassKit.SquareButton(head.transform, "trash-2", () =>
                {
                    draft.RemoveAt(index);
                    RenderKeep();
                }, "Remove question", true);
                remove.Item1.name = "Survey_RemoveQuestion_" + (index + 1);
                var dle = remove.Item1.GetComponent<LayoutElement>();
                dle.minWidth = dle.preferredWidth = 32f;
                dle.minHeight = dle.preferredHeight = 30f;
            }

            var kinds = GlassKit.TextTabs(card.transform, KindNames, k =>
            {
                // Switching to free text leaves any options in place; they are just not drawn.
                q.kind = Kinds[k];
                // Choice questions need at least two options.
                while (q.kind != "text" && q.options.Count < 2) q.options.Add("");
                RenderKeep();
            });
            kinds.Item1.name = "Kind_" + (index + 1);
            // Highlights the tab whose value matches the question's stored kind.
            for (int k = 0; k < Kinds.Length; k++) GlassKit.SetTextTabOn(kinds.Item2[k], Kinds[k] == q.kind);

            Field(card.transform, "SurveyPrompt_" + (index + 1), "The question", q.prompt, 200, 40f, v => q.prompt = v);

            if (q.kind != "text")
            {
                for (int i = 0; i < q.options.Count; i++)
                {
                    // A C# for-loop shares one variable across iterations, so the closure needs
                    // its own copy of the index.
                    int option = i;
                    var row = Row(card.transform, "Option_" + (index + 1) + "_" + (i + 1), 6, 40f);
                    Field(row.transform, "SurveyOption_" + (index + 1) + "_" + (i + 1), "Option " + (i + 1), q.options[i],
                        80, 40f, v => q.options[option] = v).GetComponentInParent<LayoutElement>().flexibleWidth = 1f;
                    // Remove buttons appear only above two options, keeping the two-option
                    // minimum.
                    if (q.options.Count > 2)
                    {
                        var del = GlassKit.SquareButton(row.transform, "kit-x", () =>
                        {
                            q.options.RemoveAt(option);
                            RenderKeep();
                        }, "Remove option", true);
                        del.Item1.name = "Survey_RemoveOption_" + (index + 1) + "_" + (i + 1);
                        var dle = del.Item1.GetComponent<LayoutElement>();
                        dle.minWidth = dle.preferredWidth = 36f;
                        dle.minHeight = dle.preferredHeight = 36f;
                    }
                }
                // Add option disappears at eight options.
                if (q.options.Count < 8)
                    Btn(card.transform, "Add option", () =>
                    {
                        q.options.Add("");
                        RenderKeep();
                    }, false, "Survey_AddOption_" + (index + 1));
            }

            var reqRow = Row(card.transform, "Required", 10, 30);
            // The toggle writes straight into the draft question and needs no rebuild.
            var toggle = GlassKit.Toggle(reqRow.transform, q.required, on => q.required = on);
            var tle = toggle.Item1.AddComponent<LayoutElement>();
            tle.minWidth = tle.preferredWidth = 40f;
            tle.minHeight = tle.preferredHeight = 24f;
            toggle.Item1.name = "SurveyRequired_" + (index + 1);
            Text(reqRow.transform, "Required answer", 12, GlassKit.Muted).gameObject
                .AddComponent<LayoutElement>().flexibleWidth = 1f;
        }

        /// <summary>
        /// General validation runs first. The bean check applies only to a valid, paid room survey.
        /// The first problem found stops the move to the preview.
        /// </summary>
        private void Preview()
        {
            string problem = Validate(draftTitle, draftIntro, draft);
            if (problem == null && Room && draftReward > 0)
            {
                int cost = Cost(draftReward, draftSlots);
                int have = ProgressionManager.Instance != null ? ProgressionManager.Instance.Beans : 0;
                if (have < cost) problem = "You need " + cost + " beans for this reward. You have " + have + ".";
            }
            if (problem != null)
            {
                Message(problem, true);
                return;
            }
            // Answers from a previous preview are discarded, so the preview starts blank each
            // time.
            previewAnswers = new List<Answer>();
            foreach (var q in draft) previewAnswers.Add(new Answer());
            view = View.Preview;
            Message("");
            Render();
        }

        private void RenderPreview()
        {
            Btn(Content, "Back to edit", () =>
            {
                // An edited draft is a new survey and gets a new key.
                sendKey = null;
                view = View.Edit;
                Message("");
                Render();
            }, false, "Survey_BackToEdit");
            Text(Content, Room ? "This is what visitors will see." : "This is what players will see.", 12, GlassKit.Muted);
            // The preview is built from the same draft that Send will submit.
            var preview = ToSurvey(draftTitle, draftIntro, draft);
            Text(Content, preview.title, 18, GlassKit.Text, true).name = "PreviewTitle";
            if (preview.intro.Length > 0) Text(Content, preview.intro, 13, GlassKit.Bio);
            for (int i = 0; i < preview.questions.Length; i++)
                SurveyWidgets.Question(Content, preview.questions[i], i, previewAnswers[i], null);
            // The send button is pinned like the Preview button on the editor.
            host.pinAction(Btn(Content, Room ? "Publish in this room" : "Send to all players", AskSend, true, "Survey_Send"));
        }

        /// <summary>
        /// Send runs only from the dialog's primary button. The cost in the text is recomputed from
        /// the current reward and slots.
        /// </summary>
        private void AskSend()
        {
            if (busy) return;
            var spec = new MiniDialog.Spec
            {
                title = Room ? "Publish this survey?" : "Send to all players?",
                body = Room
                    ? "Visitors find it under Votes & surveys and as a card when they enter. It closes after 7 days."
                      + (draftReward > 0 ? " " + Cost(draftReward, draftSlots)
                         + " beans are set aside now; unused beans come back." : "")
                    : "Every registered player gets this in their inbox and as a card on their next visit. You can close it later.",
            };
            spec.buttons.Add(new MiniDialog.Button { label = "Cancel" });
            spec.buttons.Add(new MiniDialog.Button
            {
                label = Room ? "Publish" : "Send",
                primary = true,
                onClick = delegate { Send(); return false; }
            });
            MiniDialog.Show(spec);
        }

        /// <summary>
        /// Guarded against overlap. A key left over from a failed attempt is reused, so the server
        /// can match the retry.
        /// </summary>
        private void Send()
        {
            if (busy) return;
            sendKey = sendKey ?? Guid.NewGuid().ToString();
            busy = true;
            Message("Sending…");
            if (host.actionButton() != null) host.actionButton().interactable = false;
            // `reserved` is the number of beans set aside, used for the room toast. The global
            // path always reports 0.
            System.Action<long, int> done = (id, reserved) =>
            {
                busy = false;
                // The reward is read before the draft resets, so analytics records the published
                // value.
                int reward = draftReward;
                // Cleared so a second survey from the same draft is not mistaken for a retry.
                sendKey = null;
                draftTitle = draftIntro = "";
                draft = new List<Draft> { new Draft() };
                draftReward = 0;
                draftSlots = 5;
                view = View.List;
                listLoaded = false;
                Message("");
                var noted = UnityEngine.Object.FindFirstObjectByType<ToastNotificationUI>();
                // Room surveys toast the reserved beans when there are any. Global surveys get a
                // fixed confirmation.
                if (Room)
                    noted?.ShowToast("kit-msg", "Survey is live", reserved > 0
                        ? reserved + " beans set aside for answers." : "Visitors can answer it now.", GlassKit.Amber);
                else
                    noted?.ShowToast("kit-msg", "Survey sent", "Every registered player has it in their inbox.", GlassKit.Amber);
                Analytics.Track(Room ? "room_survey_created" : "admin_survey_created", "reward", reward);
                // A hidden panel is not redrawn after publishing; the next Open loads the list.
                if (host.isShown()) { Render(); LoadList(); }
            };
            System.Action<string> fail = err =>
            {
                busy = false;
                if (host.actionButton() != null) host.actionButton().interactable = true;
                Message(err, true);
            };
            // A room sends slots only with a paid reward and 0 otherwise. The global call takes no
            // reward and wraps the callback to report 0 reserved.
            if (Room)
                CreateRoomSurvey(sendKey, scope.room, draftTitle, draftIntro, draft, draftReward,
                    draftReward > 0 ? draftSlots : 0, done, fail);
            else
                AdminCreate(sendKey, draftTitle, draftIntro, draft, id => done(id, 0), fail);
        }

        // ---------- results ----------

        public void ShowResults(long id)
        {
            OpenResults(id);
        }

        private void OpenResults(long id)
        {
            // Clears old results first, so the screen shows only Back until the new data arrives.
            resultsId = id;
            results = null;
            view = View.Results;
            Render();
            LoadResults(id, false);
        }

        /// <summary>
        /// `keepScroll` is used by Refresh and after a close, so the reader stays at the same place
        /// in the results.
        /// </summary>
        private void LoadResults(long id, bool keepScroll)
        {
            int request = ++version;
            Message("Loading…");
            OwnerResults(id, r =>
            {
                // The reply is dropped if superseded, hidden, or no longer on the results screen.
                if (request != version || !host.isShown() || view != View.Results) return;
                results = r;
                Message("");
                // Votes are not marked as seen.
                if (Room && r.kind != "vote") MarkSeen(r.id);
                // Same idea as RenderKeep, done by hand because RenderKeep has no results branch.
                // Here x is set to 0 instead of being kept.
                if (keepScroll)
                {
                    float pos = Content.anchoredPosition.y;
                    ClearContent();
                    RenderResults();
                    LayoutRebuilder.ForceRebuildLayoutImmediate(Content);
                    Content.anchoredPosition = new Vector2(0f, pos);
                }
                else Render();
            }, err =>
            {
                if (request == version) Message(err, true);
            });
        }

        /// <summary>
        /// Always draws Back. Going back clears the loaded results, so a later Open starts from the
        /// list.
        /// </summary>
        private void RenderResults()
        {
            Btn(Content, Room ? "Back" : "Back to surveys", () =>
            {
                view = View.List;
                results = null;
                Message("");
                Render();
                LoadList();
            }, false, "Survey_Back");
            if (results == null) return;
            bool vote = results.kind == "vote";

            Text(Content, results.title, 17, GlassKit.Text, true).name = "ResultsTitle";
            bool open = results.state == "open";
            // Uses the same state wording as the list cards.
            string state = open ? "Open" : results.state == "expired" ? "Ended" : "Closed";
            Text(Content, (vote ? Votes(results.total) : Answers(results.total)) + " · " + state + " · " + (vote ? "started " : "sent ") +
                NewsFeed.TimeAgo(results.created_at), 12, open ? GlassKit.GreenOk : GlassKit.Muted).name = "ResultsInfo";
            if (results.reward > 0)
                Text(Content, results.reward + " beans per answer · "
                    + results.paid + " of " + results.slots + " paid", 12, GlassKit.Amber).name = "ResultsReward";

            // A vote has no writing, so there is nothing to copy out of it.
            var actions = Row(Content, "ResultActions", 8, 36);
            if (!vote) RowBtn(actions, "Copy as CSV", CopyCsv, false, "Survey_CopyCsv");
            // Refresh reloads the same id and keeps the scroll position.
            RowBtn(actions, "Refresh", () => LoadResults(results.id, true), false, "Survey_Refresh");
            // The close option appears only while open, and the refund estimate matches the list
            // cards.
            if (open) RowBtn(actions, vote ? "End vote" : "Close survey",
                () => AskClose(results.id, results.title, vote, results.reward * Mathf.Max(0, results.slots - results.paid)),
                false, "Survey_CloseResults");
            // The empty note is added, but the question cards are still drawn below it.
            if (results.total == 0)
                Text(Content, vote ? "No votes yet." : "No answers yet.", 13, GlassKit.Muted);
            for (int i = 0; i < results.questions.Length; i++)
                ResultCard(results.questions[i], i);
        }

        /// <summary>
        /// Caps how many written answers each text question shows.
        /// </summary>
        private const int MaxTextShown = 100;

        // Counts run parallel to the options, so every bar keeps its place and its number.
        private void ResultCard(ResultQuestion q, int index)
        {
            var card = Card(Content, "SurveyResult_" + (index + 1), 14, 8);
            Text(card.transform, (index + 1) + ".  " + q.prompt, 14, GlassKit.Text, true);
            Text(card.transform, q.answered + " of " + results.total + " answered"
                + (q.kind == "multiple" ? " · each could pick several" : ""), 11, GlassKit.Muted);

            if (q.kind == "text")
            {
                // Missing text answers count as none.
                var texts = q.texts ?? new ResultText[0];
                if (texts.Length == 0) Text(card.transform, "No written answers yet.", 12, GlassKit.Muted);
                for (int i = 0; i < texts.Length && i < MaxTextShown; i++)
                {
                    Text(card.transform, texts[i].name + " · " + NewsFeed.TimeAgo(texts[i].at), 11, GlassKit.Amber);
                    Text(card.transform, texts[i].text, 13, GlassKit.Bio);
                }
                // Past the cap, a note points to the CSV export.
                if (texts.Length > MaxTextShown) Text(card.transform,
                    "Showing the newest " + MaxTextShown + ". Copy as CSV for all of them.", 11, GlassKit.Muted);
                return;
            }
            for (int i = 0; i < q.options.Length; i++)
            {
                // Missing or too short counts read as 0 for that option.
                int count = q.counts != null && i < q.counts.Length ? q.counts[i] : 0;
                // Each share is measured against that question's answer count. For example, 3 of 4
                // gives 0.75 and shows "3 · 75%". With multiple choice the shares can add up to
                // more than 100%, and 0 answers gives 0.
                float fill = q.answered > 0 ? (float)count / q.answered : 0f;
                var row = Row(card.transform, "Bar_" + (index + 1) + "_" + (i + 1), 8, 0);
                // Row height is 0 and children are not forced to fill it, so the label and the
                // number size themselves.
                row.GetComponent<HorizontalLayoutGroup>().childForceExpandHeight = false;
                Text(row.transform, q.options[i], 13, GlassKit.Text).gameObject
                    .AddComponent<LayoutElement>().flexibleWidth = 1f;
                var value = Text(row.transform, count + " · " + Mathf.RoundToInt(fill * 100f) + "%", 12, GlassKit.Muted);
                value.textWrappingMode = TextWrappingModes.NoWrap;
                value.name = "Value";
                // The bar goes in the card under its row, not inside the row.
                SurveyWidgets.Bar(card.transform, fill);
            }
        }

        /// <summary>
        /// Ignored while another request runs or when nothing is loaded. The row count shown falls
        /// back to 0 when the export has no rows.
        /// </summary>
        private void CopyCsv()
        {
            if (busy || results == null) return;
            busy = true;
            Message("Preparing…");
            OwnerExport(results.id, export =>
            {
                busy = false;
                ClipboardUtil.Copy(Csv(export));
                int rows = export.rows != null ? export.rows.Length : 0;
                Message("Copied " + rows + " rows to the clipboard.");
            }, err =>
            {
                busy = false;
                Message(err, true);
            });
        }

        /// Plain-text summary of the loaded results.
        public string ResultsText()
        {
            // Returns "none" before results load. Otherwise it gives one header line such as
            // "total=4 state=open", then one line per question such as "single: Pick one
            // answered=3 counts=1,2,0".
            if (results == null) return "none";
            var r = results;
            var sb = new System.Text.StringBuilder("total=" + r.total + " state=" + r.state);
            foreach (var q in r.questions)
            {
                sb.Append("\n").Append(q.kind).Append(": ").Append(q.prompt).Append(" answered=").Append(q.answered);
                // Counts are added only when present and not empty. Each written answer follows on
                // its own indented line.
                if (q.counts != null && q.counts.Length > 0)
                    sb.Append(" counts=").Append(string.Join(",", q.counts));
                if (q.texts != null) foreach (var t in q.texts) sb.Append("\n  ").Append(t.name).Append(": ").Append(t.text);
            }
            return sb.ToString();
        }
    }
}
