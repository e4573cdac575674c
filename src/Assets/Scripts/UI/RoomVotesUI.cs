/*
 * Builds a room poll window entirely in code in Start and keeps it hidden with a CanvasGroup until
 * OpenTab shows it for the current room. ShowTab decides what fills the shared scroll content: on
 * the manage tab it hands content, scroll, status line and a pinned bottom button to a SurveyDesk,
 * and on the now tab it rebuilds the vote and survey cards itself and sizes the window to fit
 * them. Surveys.RoomChanged only raises a dirty flag, which Update turns into a throttled
 * re-render while the now tab is showing. A vote tap changes the shown counts at once, before the
 * server replies.
 */
using System;
using System.Collections;
using NorsaVia.Network;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static NorsaVia.UI.GlassKit;

namespace NorsaVia.UI {
/// <summary>The room's poll. An anchored window with two tabs: what is on right now,
/// and (for the owner) the builder pages. No tabs when a visitor opens it.</summary>
[DefaultExecutionOrder(-100)]
public class RoomVotesUI : MonoBehaviour {
    /// <summary>
    /// Assigned in Awake and cleared in OnDestroy only while it still points here. The static State
    /// and ResultsText read it and report "none" when it is null.
    /// </summary>
    public static RoomVotesUI Instance { get; private set; }
    public bool IsOpen { get; private set; }

    /// <summary>
    /// Index 0 maps to "now" and index 1 to "manage", both in the TextTabs callback and in the
    /// highlight loop in ShowTab.
    /// </summary>
    static readonly string[] TabNames = { "Now", "Manage" };

    CanvasGroup group;
    RectTransform panel;
    RectTransform bodyRect;
    RectTransform content;
    ScrollRect scroll;
    TextMeshProUGUI status;
    Button actionButton;
    Button[] tabButtons;
    GameObject tabsRow;
    /// <summary>
    /// Built lazily for deskRoom. Update drops both fields when the current room id stops matching
    /// deskRoom.
    /// </summary>
    SurveyDesk desk;
    string deskRoom;
    /// <summary>
    /// Set by the room-change event and consumed in Update. On the manage tab it stays pending
    /// until the now tab is shown again.
    /// </summary>
    bool dirty;
    float nextRender;
    string tab = "now";
    float fitH = -1f;                 // height the Now tab fits to; -1 takes the whole strip

    /// <summary>
    /// With execution order -100, this Awake runs before scripts at the default order, so Instance
    /// is set early.
    /// </summary>
    void Awake() { Instance = this; }

    void Start() {
        CafeCanvasUI.StretchFill(GetComponent<RectTransform>());
        group = gameObject.AddComponent<CanvasGroup>();

        var p = Panel(transform, "VotesPanel", 480, 620);
        panel = p.rect;
        Header(p.go, "Votes & surveys", Close);

        var t = TextTabs(panel, TabNames, i => ShowTab(i == 1 ? "manage" : "now"));
        tabButtons = t.buttons;
        tabsRow = t.row;
        var tr = (RectTransform)t.row.transform;
        tr.anchorMin = new Vector2(0, 1); tr.anchorMax = new Vector2(1, 1); tr.pivot = new Vector2(.5f, 1);
        // The tabs row spans 52 to 82 units below the panel's top edge. This is why the body's top
        // offset is 88 when tabs show.
        tr.offsetMin = new Vector2(18, -82); tr.offsetMax = new Vector2(-18, -52);

        var body = new GameObject("Body", typeof(RectTransform));
        body.transform.SetParent(panel, false);
        bodyRect = (RectTransform)body.transform;
        bodyRect.anchorMin = Vector2.zero; bodyRect.anchorMax = Vector2.one;
        // The body leaves 42 units at the bottom for the status line and 88 at the top for the
        // header and tabs. ShowTab, ClearContent and PinAction change these offsets later.
        bodyRect.offsetMin = new Vector2(0, 42); bodyRect.offsetMax = new Vector2(0, -88);
        var scrolled = CafeCanvasUI.CreateScrollView(body.transform, "VotesScroll");
        scroll = scrolled.scroll; content = scrolled.content;
        CafeCanvasUI.AddVerticalLayout(content.gameObject, 14, 14, 8, 14, 10);

        status = Label(panel, "", 12, Muted);
        status.richText = false; status.textWrappingMode = TextWrappingModes.Normal;
        var sr = status.rectTransform;
        sr.anchorMin = Vector2.zero; sr.anchorMax = new Vector2(1, 0);
        sr.offsetMin = new Vector2(16, 4); sr.offsetMax = new Vector2(-16, 40);

        // The object stays active while hidden so Update keeps running. Update returns at once
        // while IsOpen is false.
        group.alpha = 0; group.interactable = group.blocksRaycasts = false;
        UIMenuManager.Register("roomvotes", () => IsOpen, Close, (RectTransform)transform);
        PhoneLayout.Watch(gameObject, LayoutWindow);
        // Paired with the unsubscribe in OnDestroy so a destroyed window gets no more events.
        Surveys.RoomChanged += OnRoomChanged;
    }

    void OnDestroy() {
        Surveys.RoomChanged -= OnRoomChanged;
        if (Instance == this) Instance = null;
    }

    void OnRoomChanged() { dirty = true; }

    void Update() {
        if (!IsOpen) return;
        if (Input.GetKeyDown(KeyCode.Escape) && !MiniDialog.IsOpen) { Close(); return; }
        // This only applies once a desk has been built. A room switch then discards the desk and
        // falls back from manage to now.
        if (CurrentRoomId() != deskRoom && deskRoom != null) {
            desk = null; deskRoom = null;
            if (tab == "manage") tab = "now";
            ShowTab(tab);
        }
        // Throttle example: a change at t=10.0 renders and blocks until 10.4. Changes before then
        // just leave dirty set, so several events produce one rebuild.
        if (dirty && Time.unscaledTime >= nextRender && tab == "now") {
            dirty = false; nextRender = Time.unscaledTime + .4f;
            RenderNowKeep();
        }
    }

    /// <summary>
    /// Both helpers search for the GameManager on every call. CurrentRoomId gives null when there
    /// is no manager or no room data.
    /// </summary>
    static string CurrentRoomId() {
        var gm = UnityEngine.Object.FindFirstObjectByType<GameManager>();
        return gm != null && gm.CurrentRoomData != null ? gm.CurrentRoomData.id : null;
    }
    static bool MayManage() {
        var gm = UnityEngine.Object.FindFirstObjectByType<GameManager>();
        return gm != null && RoomInfoUI.CanEditRoom(gm.CurrentRoomData);
    }

    void LayoutWindow() {
        if (panel == null) return;
        // On compact screens the panel is enlarged by the inverse touch scale. For example,
        // TouchScale 0.5 gives s = 2, clamped to the range 1 to 2.5.
        float s = PhoneLayout.Compact ? Mathf.Clamp(1f / PhoneLayout.TouchScale, 1f, 2.5f) : 1f;
        panel.localScale = Vector3.one * s;
        // Same top strip as every pop-up: under the dock's top strip.
        panel.anchorMin = panel.anchorMax = new Vector2(.5f, 1);
        panel.pivot = new Vector2(.5f, 1);
        // The free height is the canvas height minus the dock strip and 76 units, divided by s
        // because the panel is scaled. It is capped at 640. The width is capped at 480, or at the
        // canvas width minus 24 over s when that is smaller.
        float fit = Mathf.Min(640f, (PhoneLayout.CanvasHeight - CafeCanvasUI.DockTopStrip - 76f) / s);
        panel.sizeDelta = new Vector2(Mathf.Min(480f, (PhoneLayout.CanvasWidth - 24f) / s),
            fitH > 0 ? Mathf.Min(fitH, fit) : fit);
        panel.anchoredPosition = new Vector2(0, -CafeCanvasUI.DockTopStrip);
    }

    public void Toggle() { if (IsOpen) Close(); else Open(); }
    /// <summary>Opens on the Now tab.</summary>
    public void Open() { OpenTab("now"); }
    public void OpenManage() { OpenTab("manage"); }

    /// <summary>
    /// Without a current room id the call does nothing and the window stays closed.
    /// </summary>
    void OpenTab(string wanted) {
        if (string.IsNullOrEmpty(CurrentRoomId())) return;
        UIMenuManager.CloseOthers("roomvotes");
        FeedbackRoomUI.Instance?.DismissCard(); // one visitor card at a time
        IsOpen = true;
        group.alpha = 1; group.interactable = group.blocksRaycasts = true;
        // Moving to the last sibling draws the window above its siblings.
        transform.SetAsLastSibling();
        LayoutWindow();
        // The refreshed room state arrives later through RoomChanged, which marks the now tab
        // dirty.
        Surveys.RefreshRoom(CurrentRoomId());
        ShowTab(wanted);
    }

    public void Close() {
        IsOpen = false;
        // Any desk work in progress is cancelled. The desk itself is kept for reuse if the window
        // reopens in the same room.
        desk?.Cancel();
        group.alpha = 0; group.interactable = group.blocksRaycasts = false;
        EventSystem.current?.SetSelectedGameObject(null);
    }

    /// <summary>
    /// Permission is checked again on every call. Anyone who may not manage is forced to the now
    /// tab, and the tabs row is hidden for them.
    /// </summary>
    void ShowTab(string wanted) {
        bool mayManage = MayManage();
        if (tabsRow != null) tabsRow.SetActive(mayManage);
        if (!mayManage) wanted = "now";
        tab = wanted;
        // This parses as (i == 1) == (wanted == "manage"). Tab 1 lights for manage and tab 0
        // lights for now.
        for (int i = 0; i < tabButtons.Length; i++) SetTextTabOn(tabButtons[i], i == 1 == (wanted == "manage"));
        // The tabs row takes space only when it is shown.
        bodyRect.offsetMax = new Vector2(0, mayManage ? -88 : -50);
        Message("");

        if (wanted == "manage") {
            string room = CurrentRoomId();
            // A desk is reused while the room is unchanged. A new room cancels the old desk before
            // building a new one.
            if (desk == null || deskRoom != room) {
                desk?.Cancel();
                deskRoom = room;
                // Home follows the room being visible — not this component being enabled,
                // which it is from Start. Only the active tab earns a read and a refresh.
                desk = new SurveyDesk(new SurveyDesk.Host {
                    runner = this, content = content, scroll = scroll,
                    isShown = () => IsOpen && tab == "manage",
                    message = Message, clear = ClearContent,
                    pinAction = PinAction, actionButton = () => actionButton,
                }, Surveys.Scope.ForRoom(room));
            }
            desk.Open();
        } else {
            desk?.Cancel();
            ClearContent();
            RenderNow();
            FitNow();
            StartCoroutine(TopSoon());
        }
        // Clearing fitH lets the manage views take the full free height.
        if (wanted == "manage") { fitH = -1; LayoutWindow(); } // the builders size themselves
    }

    /// <summary>
    /// The coroutine waits two frames before scrolling to the top. Scrolling earlier would use a
    /// content height the layout pass is about to change.
    /// </summary>
    IEnumerator TopSoon() {
        yield return null;
        yield return null;                      // … then again: the layout pass changes the content height
        if (scroll != null) scroll.verticalNormalizedPosition = 1f;
    }

    void Message(string text, bool error = false) {
        if (status == null) return;
        status.text = text;
        status.color = error ? ErrorText : Muted;
    }

    /// <summary>
    /// Children are deactivated before Destroy because Destroy only takes effect at the end of the
    /// frame. The layout would otherwise still count them. The body's bottom offset returns to 42
    /// once the pinned button is gone.
    /// </summary>
    void ClearContent() {
        if (actionButton != null) { actionButton.gameObject.SetActive(false); Destroy(actionButton.gameObject); }
        actionButton = null;
        bodyRect.offsetMin = new Vector2(0, 42);
        foreach (Transform c in content) { c.gameObject.SetActive(false); Destroy(c.gameObject); }
    }

    /// <summary>
    /// The button is moved out of the scroll view onto the panel, 42 to 80 units above the bottom
    /// edge. The body is raised to 90 so the scrolled content does not sit under it.
    /// </summary>
    void PinAction(Button button) {
        actionButton = button;
        button.transform.SetParent(panel, false);
        var br = button.GetComponent<RectTransform>();
        br.anchorMin = Vector2.zero; br.anchorMax = new Vector2(1, 0); br.pivot = new Vector2(.5f, 0);
        br.offsetMin = new Vector2(14, 42); br.offsetMax = new Vector2(-14, 80);
        bodyRect.offsetMin = new Vector2(0, 90);
    }

    // ---- Now ----

    /// Renders the Now tab again and keeps the scroll position.
    void RenderNowKeep() {
        // The scroll offset is saved before the rebuild and restored afterward, so a live update
        // does not jump the list to the top.
        float kept = content.anchoredPosition.y;
        ClearContent();
        RenderNow();
        FitNow();
        content.anchoredPosition = new Vector2(content.anchoredPosition.x, kept);
    }

    /// Fits the window to the votes and answers.
    void FitNow() {
        LayoutRebuilder.ForceRebuildLayoutImmediate(content);
        bool mayManage = tabsRow != null && tabsRow.activeSelf;
        // Example: with content preferring 300 units and tabs shown, fitH is 300 + 88 + 42 + 6 =
        // 436. The height never drops below 220.
        fitH = Mathf.Max(220f, LayoutUtility.GetPreferredHeight(content) + (mayManage ? 88f : 50f) + 42f + 6f);
        LayoutWindow();
    }

    /// The room's live vote and live survey.
    void RenderNow() {
        Surveys.RoomState st = Surveys.Room;
        // A null state means no room is open yet, or the room's data has not arrived.
        if (st == null) {
            SurveyWidgets.Text(content, Surveys.RoomId == null
                ? "Open a room first."
                : "Loading…", 13, Muted, false);
            return;
        }
        bool empty = true;
        if (st.HasVote) { VoteCard(st); empty = false; }
        if (st.HasSurvey) { SurveyCard(st); empty = false; }
        if (empty) {
            SurveyWidgets.Text(content, "Nothing to vote on or answer here right now.",
                13, Muted, false).name = "NothingHere";
            // Shortcuts need both the server's is_owner flag and the local edit permission.
            if (st.is_owner && MayManage()) {
                SurveyWidgets.Text(content, "Ask your visitors something. A vote takes a minute and everyone sees the result.",
                    12, Muted, false);
                GameObject choices = SurveyWidgets.Row(content, "Shortcuts", 8f, 38f);
                // Switching tabs first builds or reuses the desk, so StartVote runs on the desk
                // for this room.
                SurveyWidgets.RowBtn(choices, "Start a vote", () => { ShowTab("manage"); desk?.StartVote(); },
                    true, "Vote_Shortcut");
                SurveyWidgets.RowBtn(choices, "Write a survey", () => ShowTab("manage"), false, "Survey_Shortcut");
            }
        }
    }

    void VoteCard(Surveys.RoomState st) {
        Surveys.RoomVote v = st.vote;
        GameObject card = SurveyWidgets.Card(content, "VoteCard", 14, 8);
        string head = v.IsOpen ? "VOTE" : "VOTE · FINAL RESULT";
        CapsLabel(card.transform, head, 11, Amber).richText = false;
        SurveyWidgets.Text(card.transform, v.question, 16, GlassKit.Text, true).name = "VoteTitle";

        // A negative total is treated as 0, so the division for the bar below never sees a
        // negative denominator.
        int total = Mathf.Max(0, v.total);
        // Rows become buttons only when the vote is open and this user may vote. Otherwise their
        // image stops catching raycasts.
        bool live = v.IsOpen && v.can_vote;
        for (int i = 0; i < v.options.Length; i++) {
            // The loop index is copied so each click handler keeps its own option.
            int option = i;
            // A missing count array, or one shorter than the option list, reads as 0 votes.
            int votes = v.counts != null && i < v.counts.Length ? v.counts[i] : 0;
            bool mine = v.my_choice == i;
            var row = CafeCanvasUI.CreatePanel(card.transform, "VoteOption_" + (i + 1),
                0, 0, mine ? CardSelectedSprite : ChipSprite);
            var rowImage = row.image;
            rowImage.type = Image.Type.Sliced;
            CafeCanvasUI.AddVerticalLayout(row.go, 12, 12, 6, 6, 3);
            var rowLayout = row.go.GetComponent<VerticalLayoutGroup>();
            rowLayout.childControlWidth = rowLayout.childControlHeight = true;
            rowLayout.childForceExpandWidth = true;
            rowLayout.childForceExpandHeight = false;
            row.go.AddComponent<LayoutElement>().minHeight = 36;     // 36pt tap target
            if (live) {
                var btn = row.go.AddComponent<Button>();
                btn.targetGraphic = rowImage; btn.transition = Selectable.Transition.None;
                btn.onClick.AddListener(() => CastVote(v, option));
            } else rowImage.raycastTarget = false;

            GameObject line = SurveyWidgets.Row(row.go.transform, "Line", 8f, 0f);
            var lineLayout = line.GetComponent<HorizontalLayoutGroup>();
            lineLayout.childForceExpandHeight = false; lineLayout.childControlWidth = true;
            SurveyWidgets.Text(line.transform, v.options[i] + (mine ? " · your vote" : ""),
                    13, mine ? AmberHover : GlassKit.Text, mine)
                .gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
            var pct = SurveyWidgets.Text(line.transform, Surveys.Percent(votes, total) + "%", 12, Muted, false);
            pct.textWrappingMode = TextWrappingModes.NoWrap; pct.name = "Value";
            // The bar fraction is votes over total. For example, 3 of 12 votes gives 0.25, and no
            // votes at all gives 0.
            SurveyWidgets.Bar(row.go.transform, total > 0 ? (float)votes / total : 0f);
        }
        // The singular is used only for a total of exactly 1.
        string line2 = (total == 1 ? "1 vote" : total + " votes") + " · " + Surveys.VoteTimeText(v);
        SurveyWidgets.Text(card.transform, line2, 11, Muted, false).name = "VoteMeta";
        if (v.IsOpen && !v.can_vote) SurveyWidgets.Text(card.transform, "Register for free to vote.",
            12, Amber, false);
        else if (live && v.my_choice >= 0) SurveyWidgets.Text(card.transform, "You can change your vote while it is open.",
            11, Muted, false);
        else if (live) SurveyWidgets.Text(card.transform, "Tap an option to vote.", 11, Muted, false);

        if (st.is_owner && v.IsOpen && MayManage()) {
            SurveyWidgets.Btn(card.transform, "End vote", () => AskEndVote(v), false, "Vote_End");
        }
    }

    void AskEndVote(Surveys.RoomVote v) {
        var d = new MiniDialog.Spec {
            title = "End this vote?",
            body = "Nobody can vote on \"" + v.question + "\" anymore. The result stays in the room for a day.",
        };
        d.buttons.Add(new MiniDialog.Button { label = "Keep open" });
        d.buttons.Add(new MiniDialog.Button {
            label = "Yes, end it", primary = true,
            onClick = (_, __) => {
                // The refresh is marked dirty only if the window is still open on the now tab. A
                // failure shows the server's message in red.
                Surveys.OwnerClose(v.id,
                    refunded => { if (IsOpen && tab == "now") dirty = true; },
                    err => Message(err, true));
                return false;
            },
        });
        MiniDialog.Show(d);
    }

    /// <summary>
    /// Clicks on a closed vote, by someone who cannot vote, or on the option already chosen are
    /// ignored. Guests are stopped by the gate before anything changes.
    /// </summary>
    void CastVote(Surveys.RoomVote shown, int option) {
        if (!shown.IsOpen || !shown.can_vote || shown.my_choice == option) return;
        if (GuestGate.Block("vote")) return;
        // Show the count now; the server's answer follows and wins.
        if (shown.counts != null && option < shown.counts.Length) {
            if (shown.my_choice >= 0 && shown.my_choice < shown.counts.Length)
                shown.counts[shown.my_choice] = Mathf.Max(0, shown.counts[shown.my_choice] - 1);
            else shown.total++;
            shown.counts[option]++;
        }
        shown.my_choice = option;
        RenderNowKeep();
        Surveys.Vote(shown.id, option, () => Analytics.Track("vote_cast"),
            err => { Message(err, true); Surveys.RefreshRoom(Surveys.RoomId); });
    }

    void SurveyCard(Surveys.RoomState st) {
        Surveys.Survey s = st.survey;
        GameObject card = SurveyWidgets.Card(content, "SurveyCardNow", 14, 8);
        CapsLabel(card.transform, "SURVEY", 11, Amber).richText = false;
        SurveyWidgets.Text(card.transform, s.title, 16, GlassKit.Text, true).name = "SurveyNowTitle";
        if (!string.IsNullOrWhiteSpace(s.intro))
            SurveyWidgets.Text(card.transform, s.intro, 13, Bio, false);

        // Owners get a summary and a link to the results, and never see the answer button. The
        // early return skips the visitor part.
        if (st.is_owner) {
            SurveyWidgets.Text(card.transform, AnswerWord(s.answers) +
                (s.new_answers > 0 ? " · " + s.new_answers + " new" : ""), 12, Muted, false)
                .name = "SurveyNowInfo";
            if (s.reward > 0) SurveyWidgets.Text(card.transform,
                s.reward + " beans per answer · " + (s.slots - s.left) + " of " + s.slots + " paid",
                12, Amber, false);
            SurveyWidgets.Btn(card.transform, "See answers", () => { ShowTab("manage"); desk?.ShowResults(s.id); },
                false, "Survey_SeeAnswers");
            return;
        }
        // The reward line shows only to visitors who have not answered while paid slots remain.
        if (s.reward > 0 && s.left > 0 && !s.answered)
            SurveyWidgets.Text(card.transform, "Earn " + s.reward + " beans for your answers.", 13, Amber, true)
                .name = "SurveyNowReward";
        if (s.answered) {
            SurveyWidgets.Text(card.transform, "You answered this. Thank you.", 12, GreenOk, false)
                .name = "SurveyNowDone";
        } else if (s.can_answer) {
            SurveyWidgets.Btn(card.transform, "Answer", () => {
                if (GuestGate.Block("answer surveys")) return;
                Close();
                SurveyCardUI.OpenRoomSurvey(s); // the questions are already here: no second fetch
            }, true, "Survey_Answer");
        } else SurveyWidgets.Text(card.transform, "Register for free to answer.", 12, Amber, false);
    }

    /// <summary>
    /// Only 1 takes the singular. Zero reads "0 answers".
    /// </summary>
    static string AnswerWord(int n) { return n + (n == 1 ? " answer" : " answers"); }

    /// One-line summary of the window, the room's vote and its survey.
    public static string State() {
        var inst = Instance;
        if (inst == null) return "none";
        var sb = new System.Text.StringBuilder("open=").Append(inst.IsOpen).Append(" tab=").Append(inst.tab);
        if (inst.desk != null && inst.tab == "manage") sb.Append(" view=").Append(inst.desk.ViewName);
        Surveys.RoomState st = Surveys.Room;
        if (st != null) {
            sb.Append(" owner=").Append(st.is_owner);
            if (st.HasVote)
                sb.Append(" vote=").Append(st.vote.id).Append(':').Append(st.vote.state)
                  .Append(" counts=").Append(string.Join(",", st.vote.counts ?? new int[0]))
                  .Append(" mine=").Append(st.vote.my_choice);
            if (st.HasSurvey)
                sb.Append(" survey=").Append(st.survey.id).Append(" reward=").Append(st.survey.reward)
                  .Append(" left=").Append(st.survey.left).Append(" answers=").Append(st.survey.answers);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Returns "none" when there is no window or no desk has been built yet. Otherwise it passes
    /// the desk's results text through.
    /// </summary>
    public static string ResultsText() {
        return Instance != null && Instance.desk != null ? Instance.desk.ResultsText() : "none";
    }
}
}
