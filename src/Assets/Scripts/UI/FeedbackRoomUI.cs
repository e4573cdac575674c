/*
 * Runs three overlays on this canvas: a one-time welcome panel, a per-room card inviting the
 * player to answer a survey or give feedback, and a docked two-field feedback form. Update polls
 * the current room every frame, restarts a timer on each room change and queues a room check. Once
 * hints load, the welcome panel goes first and the room check waits until it closes. The check
 * fetches the room's feedback info and survey state, and Decide picks which card to show. The form
 * checks both answers on every edit and submits with a key that survives failed retries.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using NorsaVia.Character;
using NorsaVia.Network;
using NorsaVia.Progression;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

namespace NorsaVia.UI
{
    /// <summary>
    /// Hidden state is kept in fields rather than GameObjects: the form is built once and only
    /// faded via its CanvasGroup, while the intro and card objects are created and destroyed as
    /// needed.
    /// </summary>
    public class FeedbackRoomUI : MonoBehaviour
    {
        /// <summary>
        /// FieldOk thresholds: after trimming and collapsing whitespace, an answer needs at least
        /// 30 characters, and at least 20 of them must be letters or digits.
        /// </summary>
        public const int MinChars = 30;
        public const int MinAlnum = 20;

        /// <summary>
        /// Set in Awake, so the most recently awakened instance wins.
        /// </summary>
        public static FeedbackRoomUI Instance { get; private set; }

        CanvasGroup formGroup;
        RectTransform formPanel, formBody;
        /// <summary>
        /// formOpen stands in for visibility, since the panel object stays active; busy blocks a
        /// second Send while one is pending.
        /// </summary>
        bool formOpen, busy;
        string formRoomId;
        /// <summary>
        /// Null until the first Send after OpenForm, then reused for retries of that same form
        /// session.
        /// </summary>
        string submitKey;
        CafeBoard.RoomFeedback formData;
        TMP_InputField noticedInput, changeInput;
        TextMeshProUGUI noticedHint, changeHint, errorLabel, earnLabel, taskLabel, titleLabel, pitchLabel;
        Button sendButton;
        TextMeshProUGUI sendLabel;
        GameObject earnBlock;

        GameObject cardGo;
        string cardRoomId;
        /// <summary>
        /// Rooms that have already had a card, or where feedback was sent. Entries are never
        /// removed, so each room gets at most one card while this component lives.
        /// </summary>
        readonly HashSet<string> cardShown = new HashSet<string>();

        GameObject introGo;
        /// <summary>
        /// introNeeded is true when the loaded hints lack "intro"; hintsLoaded gates both the intro
        /// and the room check.
        /// </summary>
        bool introNeeded, introShowing, hintsLoaded;
        /// <summary>
        /// Local mirror of hints marked seen; replaced wholesale by each load and added to whenever
        /// CafeBoard.HintSeen is called.
        /// </summary>
        HashSet<string> hintsSeen = new HashSet<string>();
        string watchedRoom;
        /// <summary>
        /// Unscaled time of the last room change, so the 1.5 s and 2.5 s delays still run when
        /// timeScale is zero.
        /// </summary>
        float enteredAt;
        /// <summary>
        /// Set on entering a non-empty room or closing the intro; cleared just before CheckRoom
        /// runs.
        /// </summary>
        bool pendingRoomCheck;
        bool introFactsAsked, founderAsked, founderDone;
        /// <summary>
        /// Time of the first IntroFactsReady call; the 6 s timeout and the sync freshness test are
        /// measured from here.
        /// </summary>
        float introFactsAt;
        /// <summary>
        /// Filled by the FetchMine callback and passed to FoundingMembers.WelcomeLine when the
        /// intro is built.
        /// </summary>
        int founderNumber;
        TextMeshProUGUI introLookLabel, introLineLabel;
        /// <summary>
        /// Welcome step captured by IntroLookText; CloseIntro acts on this value.
        /// </summary>
        int introStep;
        /// <summary>
        /// PlayerPrefs flag, stored as 1 once the project intro has been shown on this device.
        /// </summary>
        const string ProjectIntroKey = "midnight_project_intro_seen";
        GameObject projectIntroGo;

        public bool FormOpen => formOpen;
        public bool CardVisible => cardGo != null && cardGo.activeSelf;
        public bool IntroVisible => introShowing;
        public bool HintsLoaded => hintsLoaded;
        /// <summary>
        /// Guests never count as owing the welcome, even when the intro hint is missing.
        /// </summary>
        public bool WelcomeDue => introNeeded && !GuestGate.IsGuest;

        void Awake()
        {
            Instance = this;
        }

        void Start()
        {
            CafeCanvasUI.StretchFill(GetComponent<RectTransform>());

            BuildForm();
            // Registering lets the menu manager read the open state and close the form; OpenForm
            // uses the same id to close other menus.
            UIMenuManager.Register("feedbackform", () => formOpen, CloseForm, (RectTransform)transform);

            // Retries every 3 s until the Supabase client is configured.
            RefreshHints();
        }

        void Update()
        {
            if (formOpen && Input.GetKeyDown(KeyCode.Escape)) CloseForm();

            // The welcome step can change while the intro is showing, so both labels are
            // recomputed each frame. Writing only on change avoids a text rebuild every frame.
            if (introShowing && introLookLabel != null)
            {
                string lookText = IntroLookText();
                if (introLookLabel.text != lookText) GlassKit.SetBtnText(introLookLabel, lookText);
                if (introLineLabel != null)
                {
                    string line = IntroLineText();
                    if (introLineLabel.text != line) introLineLabel.text = line;
                }
            }

            GameManager gm = SceneFind.First<GameManager>();
            string rid = gm != null && gm.CurrentRoomData != null ? gm.CurrentRoomData.id : null;

            // Catches any change, including leaving to no room (null). Each change hides the
            // current card, and only a real room id queues a check.
            if (rid != watchedRoom)
            {
                watchedRoom = rid;
                enteredAt = Time.unscaledTime;
                HideCard();
                pendingRoomCheck = !string.IsNullOrEmpty(rid);
            }

            bool tipsOpen = TipsPanel.IsOpen;

            // Shown 1.5 s after entering a room, and only when no tips, character or registered
            // menu window is open and the intro facts are ready or have timed out.
            if (introNeeded && hintsLoaded && rid != null && !introShowing && !tipsOpen
                && !GuestGate.IsGuest && Time.unscaledTime - enteredAt > 1.5f
                && !FirstRunWindowOpen() && IntroFactsReady())
                ShowIntro();

            // The room check waits 2.5 s after entry and never runs while the intro is pending or
            // showing, or while tips or the form are open.
            if (pendingRoomCheck && hintsLoaded && Time.unscaledTime - enteredAt > 2.5f
                && !introShowing && !introNeeded && !tipsOpen && !formOpen)
            {
                // Cleared before the call, so the check runs once per entry even when CheckRoom
                // returns early.
                pendingRoomCheck = false;
                CheckRoom(rid);
            }
        }

        /// <summary>
        /// The first call starts an achievement sync and the founder lookup. Later calls return
        /// true once a sync newer than the request has landed and the founder callback has run, or
        /// after 6 s in any case. Example: asked at t=10 with no founder reply, it returns true
        /// from t=16.1.
        /// </summary>
        bool IntroFactsReady()
        {
            if (!introFactsAsked)
            {
                introFactsAsked = true;
                introFactsAt = Time.unscaledTime;
                AchievementStore.Sync();
                founderAsked = true;
                FoundingMembers.FetchMine(n => { founderNumber = n; founderDone = true; });
            }
            bool waitedEnough = Time.unscaledTime - introFactsAt > 6f;
            bool factsLanded = AchievementStore.LastSyncAt > introFactsAt;
            return waitedEnough || (factsLanded && founderDone);
        }

        /// <summary>
        /// Covers the character customizer and any menu registered with UIMenuManager, including
        /// this component's own form.
        /// </summary>
        static bool FirstRunWindowOpen()
        {
            CharacterCustomizationUI cc = SceneFind.First<CharacterCustomizationUI>();
            return (cc != null && cc.IsOpen) || UIMenuManager.AnyRegisteredMenuOpen;
        }

        /// <summary>
        /// Without a configured client it schedules a retry. Otherwise the hint list from CafeBoard
        /// decides whether the welcome intro is owed.
        /// </summary>
        void RefreshHints()
        {
            SupabaseClient rest = SupabaseClient.Instance;
            if (rest == null || !rest.IsConfigured)
            { StartCoroutine(RetryHints()); return; }

            CafeBoard.Hints(list =>
            {
                // A null list counts as empty, which makes the intro needed.
                hintsSeen = new HashSet<string>(list ?? new string[0]);
                introNeeded = !hintsSeen.Contains("intro");
                hintsLoaded = true;
            });
        }

        IEnumerator RetryHints()
        {
            yield return new WaitForSecondsRealtime(3f);
            RefreshHints();
        }

        /// <summary>
        /// Test hook that skips every Update gate; ShowIntro still refuses to build a second panel.
        /// </summary>
        public void ShowIntroForTest()
        {
            introNeeded = true;
            ShowIntro();
        }

        public void ShowProjectIntroForTest()
        {
            // Clearing the flag lets ShowProjectIntroOnce pass its gate again.
            PlayerPrefs.DeleteKey(ProjectIntroKey);
            ShowProjectIntroOnce();
        }

        /// <summary>
        /// Builds the centered welcome panel: title, optional founder line, a step sentence, a step
        /// button that closes with pressed=true, and a Later button.
        /// </summary>
        void ShowIntro()
        {
            // introShowing can only be set here, so the existing panel is the single guard against
            // duplicates.
            if (introGo != null) return;
            introShowing = true;
            // Moving to the last sibling draws this overlay above its siblings.
            transform.SetAsLastSibling();

            string line = FoundingMembers.WelcomeLine(founderNumber);
            // The founder line plus its 8 and 4 px spacers take 34 px, against a single 14 px
            // spacer without it, so the panel grows by 20: 244 versus 224.
            float panelH = line != null ? 244f : 224f;

            (GameObject go, _, RectTransform rt) = GlassKit.Panel(transform, "FeedbackIntro",
                340f, panelH, 44f, 0.5f, 16);
            introGo = go;
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
            // Capped at 340 px wide with 14 px kept on each side; a 320 px canvas gives 292.
            rt.sizeDelta = new Vector2(Mathf.Min(340f, PhoneLayout.CanvasWidth - 28f), panelH);
            rt.anchoredPosition = Vector2.zero;

            GameObject body = new GameObject("Body", typeof(RectTransform));
            body.transform.SetParent(go.transform, false);
            CafeCanvasUI.StretchFill((RectTransform)body.transform);
            VerticalLayoutGroup vlg = CafeCanvasUI.AddVerticalLayout(body, 22f, 22f, 22f, 20f, 0f);
            vlg.childControlWidth = vlg.childControlHeight = true;
            vlg.childForceExpandWidth = true;
            vlg.childForceExpandHeight = false;

            TextMeshProUGUI wl = GlassKit.Label(body.transform, "Welcome", 20f, GlassKit.Text, GlassKit.Weight.Bold);
            wl.gameObject.AddComponent<LayoutElement>().preferredHeight = 28f;

            if (line != null)
            {
                GlassKit.Spacer(body.transform, 8f);
                TextMeshProUGUI founderLine = GlassKit.Label(body.transform, line, 14f,
                    FoundingMembers.Gold, GlassKit.Weight.SemiBold);
                founderLine.name = "Intro_FounderLine";
                founderLine.gameObject.AddComponent<LayoutElement>().preferredHeight = 22f;
                GlassKit.Spacer(body.transform, 4f);
            }
            else GlassKit.Spacer(body.transform, 14f);

            // Initial text only; Update keeps it current while the panel is up.
            introLineLabel = GlassKit.Label(body.transform, IntroLineText(), 14f, GlassKit.Text);
            introLineLabel.name = "Intro_Line";
            introLineLabel.alignment = TextAlignmentOptions.TopLeft;
            introLineLabel.textWrappingMode = TextWrappingModes.Normal;
            introLineLabel.overflowMode = TextOverflowModes.Overflow;
            LayoutElement lineLe = introLineLabel.gameObject.AddComponent<LayoutElement>();
            lineLe.minHeight = lineLe.preferredHeight = 44f;
            GlassKit.Spacer(body.transform, 14f);

            (GameObject btn, _, TextMeshProUGUI lb) = GlassKit.Btn(body.transform, IntroLookText(), () => CloseIntro(true),
                'p', null, 38f);
            btn.name = "Intro_ChangeLook";
            introLookLabel = lb;

            if (!GuestGate.IsGuest && !AchievementStore.HasData) AchievementStore.Sync();

            GlassKit.Spacer(body.transform, 8f);

            GameObject later = GlassKit.Btn(body.transform, "Later", () => CloseIntro(false), 'c', null, 36f).go;
            later.name = "Intro_Later";

            StartCoroutine(PopIn(rt));
        }

        /// <summary>
        /// Any step other than Look, Visit or Sit falls through to the chat sentence.
        /// </summary>
        string IntroLineText()
        {
            FirstQuests.Step s = (FirstQuests.Step)FirstQuests.WelcomeStep(out _);
            switch (s)
            {
                case FirstQuests.Step.Look: return "Make the character yours: pick hair and clothes.";
                case FirstQuests.Step.Visit: return "Have a look at another room. The map is one tap away.";
                case FirstQuests.Step.Sit: return "Take a seat on any chair or sofa.";
                default: return "Say hello in the chat to earn your first beans.";
            }
        }

        /// <summary>
        /// Has a side effect: each call, including the per-frame ones from Update, overwrites
        /// introStep with the current welcome step.
        /// </summary>
        string IntroLookText()
        {
            introStep = FirstQuests.WelcomeStep(out int n);
            return FirstQuests.WelcomeLabel(introStep, n);
        }

        /// <summary>
        /// Skipped while the welcome intro is showing, and in that case the flag is not set, so a
        /// later call can still show it. The flag is saved before the panel is built, so once shown
        /// it never reappears on this device.
        /// </summary>
        public void ShowProjectIntroOnce()
        {
            if (projectIntroGo != null || introShowing || PlayerPrefs.GetInt(ProjectIntroKey, 0) == 1) return;
            PlayerPrefs.SetInt(ProjectIntroKey, 1);
            PlayerPrefs.Save();
            transform.SetAsLastSibling();

            (GameObject go, _, RectTransform rt) = GlassKit.Panel(transform, "ProjectIntro", 340f, 330f, 44f, 0.5f, 16);
            projectIntroGo = go;
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(Mathf.Min(340f, PhoneLayout.CanvasWidth - 28f), 330f);
            rt.anchoredPosition = Vector2.zero;

            GameObject body = new GameObject("Body", typeof(RectTransform));
            body.transform.SetParent(go.transform, false);
            CafeCanvasUI.StretchFill((RectTransform)body.transform);
            VerticalLayoutGroup vlg = CafeCanvasUI.AddVerticalLayout(body, 22f, 22f, 22f, 20f, 0f);
            vlg.childControlWidth = vlg.childControlHeight = true;
            vlg.childForceExpandWidth = true;
            vlg.childForceExpandHeight = false;

            TextMeshProUGUI title = GlassKit.Label(body.transform, "Your room, your project", 20f, GlassKit.Text, GlassKit.Weight.Bold);
            title.gameObject.AddComponent<LayoutElement>().preferredHeight = 28f;
            GlassKit.Spacer(body.transform, 14f);

            IntroLine(body.transform, "kit-sofa", "Your room is home to your project.");
            IntroLine(body.transform, "kit-msg", "Ask for feedback, and pay beans if you want answers fast.");
            IntroLine(body.transform, "bean", "Help others and earn beans.");

            GlassKit.Spacer(body.transform, 10f);
            GameObject ok = GlassKit.Btn(body.transform, "Got it", () =>
            {
                // The null check tolerates the button firing after the panel is already gone.
                if (projectIntroGo != null) { Destroy(projectIntroGo); projectIntroGo = null; }
            }, 'p', null, 38f).go;
            ok.name = "ProjectIntro_Ok";

            StartCoroutine(PopIn(rt));
        }

        /// <summary>
        /// Adds one row: a 34 px amber disc with an 18 px centered icon, followed by a wrapping
        /// label that takes the remaining width.
        /// </summary>
        void IntroLine(Transform parent, string icon, string text)
        {
            GameObject row = new GameObject("IntroLine", typeof(RectTransform));
            row.transform.SetParent(parent, false);
            HorizontalLayoutGroup hlg = CafeCanvasUI.AddHorizontalLayout(row, 12f, false, false);
            hlg.childAlignment = TextAnchor.MiddleLeft;
            hlg.childControlWidth = hlg.childControlHeight = true;
            hlg.childForceExpandWidth = false;
            hlg.childForceExpandHeight = false;
            row.AddComponent<LayoutElement>().minHeight = 52f;

            GameObject disc = new GameObject("Disc", typeof(RectTransform));
            disc.transform.SetParent(row.transform, false);
            Image discImg = disc.AddComponent<Image>();
            discImg.sprite = GlassKit.AmberSoftSprite;
            discImg.type = Image.Type.Sliced;
            discImg.raycastTarget = false;
            LayoutElement le = disc.AddComponent<LayoutElement>();
            le.minWidth = le.preferredWidth = 34f;
            le.minHeight = le.preferredHeight = 34f;

            GameObject icGo = UIIcons.Create(disc.transform, icon, 18f, GlassKit.AmberHover).go;
            RectTransform icRt = (RectTransform)icGo.transform;
            icRt.anchorMin = icRt.anchorMax = new Vector2(0.5f, 0.5f);
            icRt.sizeDelta = new Vector2(18f, 18f);
            icRt.anchoredPosition = Vector2.zero;

            TextMeshProUGUI lb = GlassKit.Label(row.transform, text, 14f, GlassKit.Text);
            lb.alignment = TextAlignmentOptions.MidlineLeft;
            lb.textWrappingMode = TextWrappingModes.Normal;
            lb.overflowMode = TextOverflowModes.Overflow;
            LayoutElement lel = lb.gameObject.AddComponent<LayoutElement>();
            lel.flexibleWidth = 1f;
            lel.minHeight = lel.preferredHeight = 40f;
        }

        /// <summary>
        /// pressed is true for the step button and false for Later. In both cases the intro is
        /// marked seen locally and on the server, and a room check is queued.
        /// </summary>
        void CloseIntro(bool pressed)
        {
            // Read first, so the step acted on is the one the button showed, as stored by the
            // latest IntroLookText call.
            int stepAtOpen = introStep;
            if (introGo != null)
            {
                // Destroy only takes effect at the end of the frame, so deactivating first hides
                // the panel at once.
                introGo.SetActive(false);
                Destroy(introGo);
                introGo = null;
            }
            introShowing = false;
            introNeeded = false;
            hintsSeen.Add("intro");
            CafeBoard.HintSeen("intro");
            pendingRoomCheck = true;
            // Backdating by 2 s lets the 2.5 s room-check delay expire about 0.5 s after closing:
            // closing at t=100 sets 98, and the check runs once t passes 100.5.
            enteredAt = Time.unscaledTime - 2f;
            // -1 when Later was pressed; only the step button also performs the welcome step.
            FirstQuests.StartAfterWelcome(pressed ? stepAtOpen : -1);
            if (pressed) FirstQuests.DoWelcomeStep(stepAtOpen);
        }

        /// <summary>
        /// Without a configured client it returns with no retry; the next check comes with a room
        /// change or an intro close.
        /// </summary>
        void CheckRoom(string roomId)
        {
            if (string.IsNullOrEmpty(roomId) || cardShown.Contains(roomId)) return;
            SupabaseClient rest = SupabaseClient.Instance;
            if (rest == null || !rest.IsConfigured) return;

            // Both paths refresh the room's survey state before deciding. On error, Decide runs
            // with null info, so only a survey card can result.
            CafeBoard.Feedback(roomId, info =>
            {
                // The player left this room before the reply arrived.
                if (watchedRoom != roomId) return;
                Surveys.RefreshRoom(roomId, () => Decide(roomId, info));
            },
            _ => Surveys.RefreshRoom(roomId, () => Decide(roomId, null)));
        }

        /// <summary>
        /// Guards are checked again because the room, the form or an earlier card may have changed
        /// while the requests were in flight.
        /// </summary>
        void Decide(string roomId, CafeBoard.RoomFeedback info)
        {
            if (watchedRoom != roomId || cardShown.Contains(roomId) || formOpen) return;

            // Survey state is used only when it belongs to this room.
            Surveys.RoomState rs = Surveys.Room != null && Surveys.RoomId == roomId ? Surveys.Room : null;
            // Owners of the room never get a feedback card.
            bool feedbackOpen = info != null && !info.is_owner;
            bool surveyOpen = rs != null && rs.SurveyWaiting;

            // Only an unpaid round counts as a feedback bounty.
            int feedbackBounty = feedbackOpen && info.HasRound && !info.round.i_was_paid ? info.round.reward : 0;
            int surveyBounty = surveyOpen ? rs.SurveyReward : 0;

            // The survey wins when no feedback is open, or when it pays and feedback doesn't.
            // Example: survey 5 and feedback 0 gives the survey; survey 5 and feedback 10 gives
            // feedback; both open at 0 gives feedback.
            if (surveyOpen && (!feedbackOpen || (surveyBounty > 0 && feedbackBounty == 0)))
            { ShowSurveyCard(roomId, rs.survey); return; }

            if (!feedbackOpen) return;

            ShowCard(roomId, info);

            // First paying room only: the "sign" hint is recorded so this toast appears once.
            if (info.HasRound && !info.round.i_was_paid && !hintsSeen.Contains("sign"))
            {
                hintsSeen.Add("sign");
                CafeBoard.HintSeen("sign");
                SceneFind.First<ToastNotificationUI>()?.ShowToast("bean", "This room pays for feedback",
                    "Answer the form and earn the beans on the sign.", GlassKit.Amber);
            }
        }

        /// <summary>
        /// The room is marked first, so dismissing the card never brings it back for this room.
        /// </summary>
        void ShowSurveyCard(string roomId, Surveys.Survey survey)
        {
            cardShown.Add(roomId);
            HideCard();
            cardRoomId = roomId;

            float w = Mathf.Min(340f, PhoneLayout.CanvasWidth - 28f);
            (GameObject card, _, RectTransform rt) = GlassKit.Panel(transform, "SurveyRoomCard", w, 120f, 20f, 0.35f, 14, false);
            cardGo = card;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            // Hangs just below the top dock strip, with a 4 px gap.
            float y = -(CafeCanvasUI.DockTopStrip + 4f);
            transform.SetAsLastSibling();

            VerticalLayoutGroup vlg = CafeCanvasUI.AddVerticalLayout(card, 14f, 14f, 12f, 12f, 4f);
            vlg.childControlWidth = vlg.childControlHeight = true;
            vlg.childForceExpandWidth = true;
            vlg.childForceExpandHeight = false;

            TextMeshProUGUI head = GlassKit.Label(card.transform,
                string.IsNullOrWhiteSpace(survey.title) ? "A quick survey" : survey.title.Trim(),
                15f, GlassKit.Text, GlassKit.Weight.Bold);
            // Rich text off, so markup in survey text shows literally.
            head.richText = false;
            head.textWrappingMode = TextWrappingModes.NoWrap;
            head.overflowMode = TextOverflowModes.Ellipsis;
            // A right margin of 26 keeps the title clear of the dismiss button in the top-right
            // corner.
            head.margin = new Vector4(0f, 0f, 26f, 0f);
            head.gameObject.AddComponent<LayoutElement>().preferredHeight = 20f;
            // Running card height, grown as rows are added and applied to sizeDelta once the
            // button is placed.
            float h = 36f;

            int count = survey.questions != null ? survey.questions.Length : 0;
            string pitch = !string.IsNullOrWhiteSpace(survey.intro)
                ? survey.intro.Trim()
                : SurveyWidgets.Count(count) + " · about a minute";
            TextMeshProUGUI by = GlassKit.Label(card.transform, pitch, 12.5f, GlassKit.Muted);
            by.richText = false;
            by.textWrappingMode = TextWrappingModes.Normal;
            by.overflowMode = TextOverflowModes.Ellipsis;
            // Measured at the card width minus the 14 px side paddings, rounded up and clamped to
            // 17–34 px. A 51 px measurement becomes 34, and the ellipsis trims the rest.
            float pitchH = Mathf.Clamp(Mathf.Ceil(by.GetPreferredValues(pitch, w - 28f, 0f).y), 17f, 34f);
            by.gameObject.AddComponent<LayoutElement>().preferredHeight = pitchH;
            h += pitchH + 4f;

            // The reward line needs both reward and left to be positive.
            if (survey.reward > 0 && survey.left > 0)
            {
                TextMeshProUGUI beans = GlassKit.Label(card.transform,
                    "Earn " + survey.reward + " beans", 12.5f, GlassKit.Amber, GlassKit.Weight.SemiBold);
                beans.name = "CardReward";
                beans.gameObject.AddComponent<LayoutElement>().preferredHeight = 18f;
                h += 22f;
            }
            GlassKit.Spacer(card.transform, 4f);

            GameObject answer = GlassKit.Btn(card.transform, "Answer", () =>
            {
                HideCard();
                SurveyCardUI.OpenRoomSurvey(survey);
            }, 'p', null, 34f).go;
            answer.name = "SurveyRoomCard_Answer";
            // 50 px covers the 4 px spacer and the 34 px button, plus layout spacing.
            h += 50f;
            rt.sizeDelta = new Vector2(w, h);
            rt.anchoredPosition = new Vector2(0f, y);

            // ignoreLayout lets the button sit pinned 6 px inside the top-right corner instead of
            // joining the vertical stack.
            GameObject x = GlassKit.IconButton(card.transform, "kit-x", HideCard, 24f, "Dismiss").go;
            x.name = "RoomCard_Dismiss";
            x.AddComponent<LayoutElement>().ignoreLayout = true;
            RectTransform xr = (RectTransform)x.transform;
            xr.anchorMin = xr.anchorMax = new Vector2(1f, 1f);
            xr.pivot = new Vector2(1f, 1f);
            xr.anchoredPosition = new Vector2(-6f, -6f);

            StartCoroutine(PopIn(rt, y));
        }

        /// <summary>
        /// Same layout as the survey card, but filled from the room's feedback info, with a button
        /// that opens the form.
        /// </summary>
        void ShowCard(string roomId, CafeBoard.RoomFeedback info)
        {
            cardShown.Add(roomId);
            HideCard();
            cardRoomId = roomId;

            float w = Mathf.Min(340f, PhoneLayout.CanvasWidth - 28f);
            (GameObject card, _, RectTransform rt) = GlassKit.Panel(transform, "FeedbackRoomCard", w, 120f, 20f, 0.35f, 14, false);
            cardGo = card;

            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            float y = -(CafeCanvasUI.DockTopStrip + 4f);
            transform.SetAsLastSibling();

            VerticalLayoutGroup vlg = CafeCanvasUI.AddVerticalLayout(card, 14f, 14f, 12f, 12f, 4f);
            vlg.childControlWidth = vlg.childControlHeight = true;
            vlg.childForceExpandWidth = true;
            vlg.childForceExpandHeight = false;

            string title = string.IsNullOrWhiteSpace(info.title) ? "This project" : info.title.Trim();
            TextMeshProUGUI head = GlassKit.Label(card.transform, title, 15f, GlassKit.Text, GlassKit.Weight.Bold);
            head.textWrappingMode = TextWrappingModes.NoWrap; head.overflowMode = TextOverflowModes.Ellipsis;
            head.margin = new Vector4(0f, 0f, 26f, 0f);
            head.gameObject.AddComponent<LayoutElement>().preferredHeight = 20f;
            float h = 36f;

            if (!string.IsNullOrWhiteSpace(info.pitch))
            {
                TextMeshProUGUI by = GlassKit.Label(card.transform, info.pitch.Trim(), 12.5f, GlassKit.Muted);
                by.textWrappingMode = TextWrappingModes.Normal; by.overflowMode = TextOverflowModes.Ellipsis;
                float pitchH = Mathf.Clamp(Mathf.Ceil(by.GetPreferredValues(info.pitch.Trim(), w - 28f, 0f).y), 17f, 34f);
                by.gameObject.AddComponent<LayoutElement>().preferredHeight = pitchH;
                h += pitchH + 4f;
            }

            // Shows the reward whenever a round exists, even one already paid to this player;
            // Decide gates the card itself on feedback being open.
            if (info.HasRound)
            {
                string reward = "Earn " + info.round.reward + " beans";
                if (!string.IsNullOrWhiteSpace(info.round.task)) reward += " · " + info.round.task.Trim();
                TextMeshProUGUI beans = GlassKit.Label(card.transform, reward, 12.5f, GlassKit.Amber, GlassKit.Weight.SemiBold);
                beans.name = "CardRound";
                beans.textWrappingMode = TextWrappingModes.NoWrap; beans.overflowMode = TextOverflowModes.Ellipsis;
                beans.gameObject.AddComponent<LayoutElement>().preferredHeight = 18f;
                h += 22f;
            }
            GlassKit.Spacer(card.transform, 4f);
            // The form is opened without prefetched data, so it starts blank and fills from its
            // own fetch.
            GameObject give = GlassKit.Btn(card.transform, "Give feedback", () => { HideCard(); OpenForm(roomId); }, 'p', null, 34f).go;
            give.name = "RoomCard_GiveFeedback";
            h += 50f;
            rt.sizeDelta = new Vector2(w, h);
            rt.anchoredPosition = new Vector2(0f, y);

            GameObject x = GlassKit.IconButton(card.transform, "kit-x", HideCard, 24f, "Dismiss").go;
            x.name = "RoomCard_Dismiss";
            x.AddComponent<LayoutElement>().ignoreLayout = true;
            RectTransform xr = (RectTransform)x.transform;
            xr.anchorMin = xr.anchorMax = new Vector2(1f, 1f);
            xr.pivot = new Vector2(1f, 1f);
            xr.anchoredPosition = new Vector2(-6f, -6f);

            StartCoroutine(PopIn(rt, y));
        }

        public void DismissCard()
        {
            HideCard();
        }

        /// <summary>
        /// Deactivates before the deferred Destroy, so the card disappears this frame.
        /// </summary>
        void HideCard()
        {
            if (cardGo != null) { cardGo.SetActive(false); Destroy(cardGo); }
            cardGo = null;
        }

        /// <summary>
        /// Called once from Start. The panel is then shown and hidden through formGroup, never
        /// destroyed, so fields and listeners persist between openings.
        /// </summary>
        void BuildForm()
        {
            float w = 340f, h = 540f;
            (GameObject panel, _, RectTransform rt) = GlassKit.Panel(transform, "FeedbackFormPanel", w, h, 44f, 0.5f, 16);
            formPanel = rt;
            CafeCanvasUI.DockToSide(rt, w, h, false);
            formGroup = panel.AddComponent<CanvasGroup>();
            // Dragging the header moves the panel; the key passed identifies this panel's saved
            // position.
            CafeCanvasUI.MakeDraggable(GlassKit.Header(panel, "Give feedback", CloseForm, 44f).go, rt, "ui_pos_feedbackform");

            GameObject area = new GameObject("BodyArea", typeof(RectTransform));
            area.transform.SetParent(panel.transform, false);
            RectTransform areaRt = (RectTransform)area.transform;
            areaRt.anchorMin = Vector2.zero; areaRt.anchorMax = Vector2.one;
            // Insets the scroll area 45 px below the top for the header and 70 px above the bottom
            // for the footer.
            areaRt.offsetMin = new Vector2(1f, 70f); areaRt.offsetMax = new Vector2(-1f, -45f);

            RectTransform body = GlassKit.Scroll(area.transform, "FormScroll").scroll;
            formBody = body;
            VerticalLayoutGroup vlg = CafeCanvasUI.AddVerticalLayout(body.gameObject, 16f, 16f, 12f, 12f, 0f);
            vlg.childControlWidth = vlg.childControlHeight = true;
            vlg.childForceExpandWidth = true;
            vlg.childForceExpandHeight = false;

            titleLabel = GlassKit.Label(body, "", 17f, GlassKit.Text, GlassKit.Weight.Bold);
            titleLabel.textWrappingMode = TextWrappingModes.NoWrap;
            titleLabel.overflowMode = TextOverflowModes.Ellipsis;
            titleLabel.gameObject.AddComponent<LayoutElement>().preferredHeight = 22f;
            pitchLabel = GlassKit.Label(body, "", 12.5f, GlassKit.Muted);
            pitchLabel.textWrappingMode = TextWrappingModes.NoWrap;
            pitchLabel.overflowMode = TextOverflowModes.Ellipsis;
            pitchLabel.gameObject.AddComponent<LayoutElement>().preferredHeight = 16f;
            // Apply finds this spacer and EarnSpace by name under formBody, so renaming either
            // breaks the toggle.
            GameObject t1 = GlassKit.Spacer(body, 10f);
            t1.name = "EarnSpaceTop";

            earnBlock = new GameObject("EarnBlock", typeof(RectTransform));
            earnBlock.transform.SetParent(body, false);
            VerticalLayoutGroup ev = CafeCanvasUI.AddVerticalLayout(earnBlock, 12f, 12f, 8f, 8f, 2f);
            ev.childControlWidth = ev.childControlHeight = true;
            ev.childForceExpandWidth = true;
            ev.childForceExpandHeight = false;
            Image bg = earnBlock.AddComponent<Image>();
            bg.sprite = GlassKit.AmberSoftSprite; bg.type = Image.Type.Sliced; bg.raycastTarget = false;
            earnLabel = GlassKit.Label(earnBlock.transform, "", 14f, GlassKit.AmberHover, GlassKit.Weight.Bold);
            earnLabel.gameObject.AddComponent<LayoutElement>().preferredHeight = 20f;
            taskLabel = GlassKit.Label(earnBlock.transform, "", 12.5f, GlassKit.Text);
            taskLabel.textWrappingMode = TextWrappingModes.Normal; taskLabel.overflowMode = TextOverflowModes.Overflow;
            taskLabel.gameObject.AddComponent<LayoutElement>().preferredHeight = 16f;
            GameObject t2 = GlassKit.Spacer(body, 12f);
            t2.name = "EarnSpace";
            // The earn block and both spacers start hidden until Apply sees an unpaid round.
            earnBlock.SetActive(false);
            t1.SetActive(false);

            GlassKit.Spacer(body, 12f);
            noticedInput = FormField(body, "What did you notice?", "The first thing you saw, felt or got stuck on", out noticedHint);
            GlassKit.Spacer(body, 12f);
            changeInput = FormField(body, "What would you change?", "One thing that would make it better", out changeHint);
            noticedInput.gameObject.name = "Feedback_Noticed";
            changeInput.gameObject.name = "Feedback_Change";
            // Each edit re-runs validation, which updates the hints, the Send button and the error
            // label.
            noticedInput.onValueChanged.AddListener(_ => OnTyped());
            changeInput.onValueChanged.AddListener(_ => OnTyped());

            GlassKit.Spacer(body, 8f);
            errorLabel = GlassKit.Label(body, "", 12f, GlassKit.ErrorText);
            errorLabel.textWrappingMode = TextWrappingModes.Normal;
            errorLabel.overflowMode = TextOverflowModes.Overflow;
            // With a minimum height of 0, the empty error label takes no space.
            errorLabel.gameObject.AddComponent<LayoutElement>().minHeight = 0f;

            GameObject footer = GlassKit.Footer(panel);
            GlassKit.Btn(footer.transform, "Cancel", CloseForm, 'c', null, 36f, stretch: false);
            GameObject flex = new GameObject("Flex", typeof(RectTransform));
            flex.transform.SetParent(footer.transform, false);
            flex.AddComponent<LayoutElement>().flexibleWidth = 1f;
            (GameObject send, Button sendBtn, TextMeshProUGUI sendLb) = GlassKit.Btn(footer.transform, "Send", Send, 'p', null, 36f, stretch: false);
            send.name = "Feedback_Send";
            sendButton = sendBtn;
            sendLabel = sendLb;

            formGroup.alpha = 0f;
            formGroup.interactable = formGroup.blocksRaycasts = false;
            // Docks again whenever PhoneLayout reports a change.
            PhoneLayout.Watch(gameObject, () => CafeCanvasUI.DockToSide(formPanel, w, h, false));
        }

        /// <summary>
        /// Builds a multi-line input with rich text off and top-left alignment, plus a muted hint
        /// label below it that OnTyped fills.
        /// </summary>
        TMP_InputField FormField(RectTransform parent, string label, string placeholder, out TextMeshProUGUI hint)
        {
            GlassStyle.FieldBox fb = GlassStyle.Field(parent, label);
            TMP_InputField input = GlassKit.KitInput(fb.root, placeholder, 1200, 80f).input;
            input.lineType = TMP_InputField.LineType.MultiLineNewline;
            input.textComponent.alignment = TextAlignmentOptions.TopLeft;
            input.textComponent.richText = false;
            if (input.placeholder is TextMeshProUGUI pl) pl.alignment = TextAlignmentOptions.TopLeft;

            GlassStyle.Gap(fb.root, 4f);
            hint = GlassKit.Label(fb.root, "", 12f, GlassKit.Muted);
            hint.gameObject.AddComponent<LayoutElement>().preferredHeight = 16f;
            return input;
        }

        /// <summary>
        /// Resets the inputs, error and key, then shows the form. Prefetched data (null clears the
        /// labels) is applied at once, and a fresh fetch replaces it if the form is still open for
        /// the same room when it returns.
        /// </summary>
        public void OpenForm(string roomId, CafeBoard.RoomFeedback prefetched = null)
        {
            if (string.IsNullOrEmpty(roomId)) return;
            if (GuestGate.Block("give feedback")) return;
            UIMenuManager.CloseOthers("feedbackform");
            formRoomId = roomId;
            formOpen = true;
            busy = false;
            // Each opening starts a new submission key.
            submitKey = null;
            // SetTextWithoutNotify skips OnTyped for each field; a single OnTyped at the end
            // covers both.
            noticedInput.SetTextWithoutNotify("");
            changeInput.SetTextWithoutNotify("");
            errorLabel.text = "";
            formGroup.alpha = 1f;
            formGroup.interactable = formGroup.blocksRaycasts = true;
            transform.SetAsLastSibling();
            CafeCanvasUI.DockToSide(formPanel, 340f, 540f, false);

            Apply(prefetched);

            CafeBoard.Feedback(roomId, info =>
            {
                if (!formOpen || formRoomId != roomId) return;
                Apply(info);
            },
            err =>
            {
                if (formOpen) errorLabel.text = err;
            });

            OnTyped();
        }

        /// <summary>
        /// Null info blanks the title and pitch and hides the earn block. An unpaid round shows its
        /// reward and task and puts the amount on the Send label.
        /// </summary>
        void Apply(CafeBoard.RoomFeedback info)
        {
            formData = info;
            titleLabel.text = info != null && !string.IsNullOrWhiteSpace(info.title) ? info.title.Trim() : "";
            pitchLabel.text = info != null && !string.IsNullOrWhiteSpace(info.pitch) ? info.pitch.Trim() : "";
            pitchLabel.gameObject.SetActive(pitchLabel.text.Length > 0);

            bool bounty = info != null && info.HasRound && !info.round.i_was_paid;
            earnBlock.SetActive(bounty);
            foreach (string nm in new[] { "EarnSpace", "EarnSpaceTop" })
            {
                Transform t = formBody.Find(nm);
                if (t != null) t.gameObject.SetActive(bounty);
            }
            if (bounty)
            {
                earnLabel.text = "Earn " + info.round.reward + " beans";
                taskLabel.text = string.IsNullOrWhiteSpace(info.round.task) ? "" : "The maker asks: " + info.round.task.Trim();
                taskLabel.gameObject.SetActive(taskLabel.text.Length > 0);
            }
            GlassKit.SetBtnText(sendLabel, bounty ? "Send · earn " + info.round.reward : "Send");
            // Forces the layout to rebuild now, so the toggled rows reflow in the same frame.
            LayoutRebuilder.ForceRebuildLayoutImmediate(formBody);
        }

        /// <summary>
        /// Does nothing if already closed. Clearing the selected object takes focus off the input
        /// fields.
        /// </summary>
        public void CloseForm()
        {
            if (!formOpen) return;
            formOpen = false;
            formGroup.alpha = 0f;
            formGroup.interactable = formGroup.blocksRaycasts = false;
            EventSystem.current?.SetSelectedGameObject(null);
        }

        /// <summary>
        /// Example: "Nice room!!!" has 12 characters and fails the 30-character rule. A
        /// 32-character answer with 14 spaces and punctuation marks leaves 18 letters and digits
        /// and fails the 20 rule, while one with 8 such marks leaves 24 and passes.
        /// </summary>
        public static bool FieldOk(string text)
        {
            // Null is treated as empty; runs of whitespace, including newlines, count as one
            // space.
            string t = Regex.Replace((text ?? "").Trim(), @"\s+", " ");
            if (t.Length < MinChars) return false;
            // \p{L} and \p{N} match Unicode letters and digits, so non-Latin scripts count toward
            // the 20.
            string bare = Regex.Replace(t, @"[^\p{L}\p{N}]", "");
            return bare.Length >= MinAlnum;
        }

        void OnTyped()
        {
            // Guards against calls before BuildForm has created the fields.
            if (noticedInput == null) return;
            string a = noticedInput.text;
            string b = changeInput.text;
            noticedHint.text = Hint(a);
            changeHint.text = Hint(b);

            // Two answers are the same when they match ignoring case and extra whitespace; an
            // empty first answer never counts as a match.
            bool sameAnswer = a.Trim().Length > 0
                && string.Equals(Regex.Replace(a.Trim(), @"\s+", " "), Regex.Replace(b.Trim(), @"\s+", " "),
                    StringComparison.OrdinalIgnoreCase);
            if (sameAnswer) changeHint.text = "Say something different here.";

            // Send needs no request in flight, both fields passing FieldOk, and different answers.
            if (sendButton != null) sendButton.interactable = !busy && FieldOk(a) && FieldOk(b) && !sameAnswer;
            // Any edit clears the last error.
            errorLabel.text = "";
        }

        static string Hint(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return "";
            return FieldOk(text) ? "" : "A few more words, please.";
        }

        /// <summary>
        /// Captures the room and a key, then submits. Success closes the form and credits the
        /// player; failure re-enables editing and shows the error.
        /// </summary>
        void Send()
        {
            if (busy || string.IsNullOrEmpty(formRoomId)) return;
            if (GuestGate.Block("give feedback")) return;

            busy = true;
            sendButton.interactable = false;
            errorLabel.text = "";
            // Keeps the existing key after a failure, so a retry resends the same key; OpenForm is
            // the only place it resets.
            submitKey = submitKey ?? Guid.NewGuid().ToString();
            // Captured so the success callback marks the room that was sent, even if the form has
            // since moved to another room.
            string room = formRoomId;

            CafeBoard.SubmitFeedback(submitKey, room, noticedInput.text, changeInput.text, result =>
            {
                busy = false;
                CloseForm();
                // Stops this room from offering a card later.
                cardShown.Add(room);
                Analytics.Track("feedback_sent", "paid", result.paid);
                ToastNotificationUI toast = SceneFind.First<ToastNotificationUI>();
                string maker = string.IsNullOrWhiteSpace(result.maker) ? "The maker" : result.maker;
                if (result.paid > 0)
                {
                    toast?.ShowToast("bean", maker + " paid you " + result.paid + " beans",
                        "Thanks for the feedback.", GlassKit.Amber);
                    RoomHudUI.PopBeans(result.paid);
                }
                else
                    toast?.ShowToast("kit-msg", "Feedback sent", maker + " will read it.", GlassKit.Amber);

                // Lets a ProjectCardUI in the scene update itself after the feedback was sent.
                SceneFind.First<ProjectCardUI>()?.NotifyFeedbackChanged();
            },
            err =>
            {
                // OnTyped runs before the error is set because it clears errorLabel; in the other
                // order the message would vanish.
                busy = false;
                OnTyped();
                errorLabel.text = err;
            });
        }

        // Opens the feedback tab if already in this room, else joins the room first.
        public void OpenMakerFeedback(string roomId)
        {
            // A missing room from GetRoomById and request errors are ignored without feedback to
            // the player.
            GameManager gm = SceneFind.First<GameManager>();
            if (gm == null || string.IsNullOrEmpty(roomId)) return;
            if (gm.CurrentRoomData != null && gm.CurrentRoomData.id == roomId)
            { SceneFind.First<ProjectCardUI>()?.OpenFeedbackTab(); return; }

            SupabaseClient rest = SupabaseClient.Instance;
            if (rest == null) return;
            rest.GetRoomById(roomId, room =>
            {
                if (room == null) return;
                gm.JoinRoom(room);
                StartCoroutine(OpenWhenInRoom(roomId));
            },
            _ => { });
        }

        /// <summary>
        /// Polls every frame for up to 12 s until the joined room is current, then waits 1 s more
        /// and opens the tab, even when the 12 s ran out.
        /// </summary>
        IEnumerator OpenWhenInRoom(string roomId)
        {
            float until = Time.unscaledTime + 12f;
            GameManager gm = SceneFind.First<GameManager>();
            while (Time.unscaledTime < until && (gm.CurrentRoomData == null || gm.CurrentRoomData.id != roomId))
                yield return null;
            yield return new WaitForSecondsRealtime(1f);
            SceneFind.First<ProjectCardUI>()?.OpenFeedbackTab();
        }

        /// <summary>
        /// A 0.22 s pop: scale goes from 0.94 to 1, alpha from 0 to 1, and the panel rises 10 px
        /// into place. It stops early if the panel is destroyed.
        /// </summary>
        IEnumerator PopIn(RectTransform rt, float finalY = float.NaN)
        {
            CanvasGroup cg = rt.gameObject.GetOrAdd<CanvasGroup>();
            float t = 0f;
            Vector2 end = rt.anchoredPosition;
            const float outro = 0.22f;
            while (t < outro && rt != null)
            {
                t += Time.unscaledDeltaTime;
                float p = Mathf.Clamp01(t / outro);
                // Overshoot curve: 0 at p=0, 1 at p=1, and 1 + 2.2(−0.125) + 1.2(0.25) = 1.025 at
                // p=0.5, so scale and position briefly pass their targets.
                float back = 1f + 2.2f * Mathf.Pow(p - 1f, 3f) + 1.2f * Mathf.Pow(p - 1f, 2f);
                rt.localScale = Vector3.one * Mathf.LerpUnclamped(0.94f, 1f, back);
                cg.alpha = p;
                rt.anchoredPosition = end + new Vector2(0f, Mathf.LerpUnclamped(-10f, 0f, back));
                yield return null;
            }
            // Snaps to the exact end values, since the last frame's p may leave a small offset.
            if (rt != null) { rt.localScale = Vector3.one; cg.alpha = 1f; rt.anchoredPosition = end; }
        }
    }
}
