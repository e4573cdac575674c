using System;
using System.Collections;
using System.Collections.Generic;
using NorsaVia.Network;
using UnityEngine;
using UnityEngine.UI;

namespace NorsaVia.UI
{
    /// <summary>
    /// The café's questions, asked inside the café. A card pops after you sit down
    /// if a survey is waiting — no email hunt, no website detour. The same form
    /// serves room surveys, which arrive with their questions already attached.
    /// Modal: a survey has your attention or it doesn't.
    /// </summary>
    [DefaultExecutionOrder(-100)] // claim Escape before GlobalCafeUI sees it
    public class SurveyCardUI : MonoBehaviour
    {
        public static bool IsOpen => instance != null && instance.mode != Mode.None;
        private static SurveyCardUI instance;

        private enum Mode { None, Card, Form, Thanks }
        private Mode mode;

        private GameObject panelGo;
        private RectTransform panel, body;
        private TMPro.TextMeshProUGUI status;
        private Button send;

        private Surveys.Survey survey;
        private List<Surveys.Answer> answers = new List<Surveys.Answer>();
        private bool busy;
        private bool centred;       // thank-you cards sit dead centre
        private float thanksUntil;
        private float panelW, panelH;

        private const float PollSeconds = 60f;

        // ------------------------------------------------------------- lifecycle

        private void Start()
        {
            // Assigned in Start, so Open and OpenRoomSurvey called before then do nothing.
            instance = this;
            CafeCanvasUI.StretchFill(GetComponent<RectTransform>());
            UIMenuManager.Register("survey", () => IsOpen, Dismiss, (RectTransform)transform);
            StartCoroutine(Poll());
        }

        private void OnDestroy()
        {
            if (instance == this) instance = null;
        }

        private void Update()
        {
            if (mode == Mode.None) return;
            if (Input.GetKeyDown(KeyCode.Escape) && !busy) Dismiss();
            // Thank-you cards close by themselves once thanksUntil passes.
            if (mode == Mode.Thanks && Time.unscaledTime > thanksUntil) Hide();
        }

        private IEnumerator Poll()
        {
            yield return new WaitForSecondsRealtime(8f); // settle in first
            while (true)
            {
                var sup = SupabaseClient.Instance;
                // Signed-out players and guests are skipped, but the loop keeps running and checks
                // again next round.
                if (sup != null && sup.IsAuthenticated && !GuestGate.IsGuest)
                {
                    bool done = false;
                    // Waits until the refresh reports back, so refreshes never overlap and
                    // PopUpIfNew sees the new list.
                    Surveys.RefreshPending(() => done = true);
                    while (!done) yield return null;
                    PopUpIfNew();
                }
                yield return new WaitForSecondsRealtime(PollSeconds);
            }
        }

        /// <summary>
        /// Keyed by user and survey id, so another account on the same device gets its own popups.
        /// </summary>
        private static string PoppedKey(long id) => "survey_popped_" + SupabaseClient.Instance?.UserId + "_" + id;

        private void PopUpIfNew()
        {
            // Never interrupts a card already up or a MiniDialog; the survey stays unmarked and is
            // tried again on the next poll.
            if (mode != Mode.None || MiniDialog.IsOpen) return;
            var gm = FindFirstObjectByType<GameManager>();
            if (gm == null || gm.CurrentRoomData == null) return; // not seated yet
            foreach (var s in Surveys.Pending)
            {
                // The popped flag is written and saved before the card shows, so each survey pops
                // at most once per user on this device, even if dismissed with Later or the app
                // quits. Only one card appears per poll.
                if (PlayerPrefs.HasKey(PoppedKey(s.id))) continue;
                PlayerPrefs.SetInt(PoppedKey(s.id), 1);
                PlayerPrefs.Save();
                ShowCard(s);
                return;
            }
        }

        /// <summary>From walk-up — the questions are already on this device.</summary>
        public static void Open(long id)
        {
            if (instance == null) return;
            var s = Surveys.FindPending(id);
            if (s == null) return;
            instance.ShowForm(s);
        }

        /// <summary>
        /// A room's continuous feedback, asked now. Walking away discards the
        /// Survey OnTimer built, so remembering it until Send is all there is to do.
        /// </summary>
        public static void OpenRoomSurvey(Surveys.Survey s)
        {
            if (instance == null || s == null || s.questions == null || s.questions.Length == 0) return;
            if (instance.busy) return; // a send is in flight; showing a form would reset it mid-POST
            instance.ShowForm(s);
        }

        /// <summary>Probe state: "none" when no card, else kind + open survey id.</summary>
        public static string State()
        {
            if (instance == null) return "none";
            var s = new System.Text.StringBuilder("mode=").Append(instance.mode);
            if (instance.survey != null) s.Append(" survey=").Append(instance.survey.id).Append(" title=").Append(instance.survey.title);
            s.Append(" pending=").Append(Surveys.PendingCount);
            return s.ToString();
        }

        /// <summary>Probe: ask the server now and pop the card as the Poll timer would.</summary>
        public static void PollNow()
        {
            if (instance == null) return;
            // Skips the start delay and the sign-in check that Poll applies; PopUpIfNew still
            // applies the seating and once-only rules.
            Surveys.RefreshPending(() => instance.PopUpIfNew());
        }

        // ------------------------------------------------------------- show / hide

        private void Clear()
        {
            // Deactivated first because Destroy is deferred to the end of the frame; this hides
            // the panel immediately.
            if (panelGo != null) { panelGo.SetActive(false); Destroy(panelGo); }
            panelGo = null;
            status = null;
            send = null;
        }

        private void Hide()
        {
            Clear();
            mode = Mode.None;
            survey = null;
            busy = false;
            // Clears the selection so the EventSystem no longer points at a button that was just
            // destroyed.
            UnityEngine.EventSystems.EventSystem.current?.SetSelectedGameObject(null);
        }

        /// <summary>Escape / Later — never mid-send.</summary>
        private void Dismiss() { if (!busy) Hide(); }

        // ------------------------------------------------------------------ layout

        private void Place(float width, float height, bool centred)
        {
            // This panel is absolutely pinned rather than a column child, so it is scaled
            // by hand on compact screens. One scale for all three card kinds keeps the
            // prompts reading as one widget family.
            float scale = PhoneLayout.Compact ? Mathf.Clamp(1f / PhoneLayout.TouchScale, 1f, 2.5f) : 1f;
            panel.localScale = Vector3.one * scale;
            // Never off the top or bottom: title bar at the top is reserved (Room Guide),
            // and the footer's ≡ sheet lives at the bottom.
            float avail = (PhoneLayout.CanvasHeight - CafeCanvasUI.DockTopStrip - 76f) / scale;
            // Width keeps 12 units clear on each side, also divided by scale.
            panel.sizeDelta = new Vector2(Mathf.Min(width, (PhoneLayout.CanvasWidth - 24f) / scale), Mathf.Min(height, avail));

            if (centred)
            {
                panel.anchorMin = panel.anchorMax = new Vector2(0.5f, 0.5f);
                panel.pivot = new Vector2(0.5f, 0.5f);
                panel.anchoredPosition = new Vector2(0f, 0f);
            }
            else
            {
                // Top-centre, under the title bar.
                panel.anchorMin = panel.anchorMax = new Vector2(0.5f, 1f);
                panel.pivot = new Vector2(0.5f, 1f);
                panel.anchoredPosition = new Vector2(0f, -CafeCanvasUI.DockTopStrip);
            }
        }

        private void NewPanel(string name, float width, float height, bool centred)
        {
            Clear();
            var (go, _, prt) = GlassKit.Panel(transform, name, width, height);
            panelGo = go; panel = prt;
            // Last sibling so the card draws above the rest of its canvas level.
            transform.SetAsLastSibling();
            // Kept so the Watch callback re-places with the current size, including a height later
            // set by FitHeight.
            panelW = width; panelH = height; this.centred = centred;
            Place(width, height, centred);
            PhoneLayout.Watch(panelGo, () => Place(panelW, panelH, this.centred));
        }

        /// <summary>Grow the panel to its content, as GlassKit.FitCard does for fixed ones.</summary>
        private void FitHeight(GameObject col)
        {
            var rt = (RectTransform)col.transform;
            // Rebuilt immediately so the preferred height includes the children just added; Place
            // still clamps it to the available height.
            LayoutRebuilder.ForceRebuildLayoutImmediate(rt);
            panelH = LayoutUtility.GetPreferredHeight(rt);
            Place(panelW, panelH, centred);
        }

        // ------------------------------------------------------------- intro card

        private void ShowCard(Surveys.Survey s)
        {
            survey = s;
            mode = Mode.Card;
            busy = false;
            bool hasIntro = !string.IsNullOrWhiteSpace(s.intro);

            // 240 is a starting height; FitHeight resizes the panel to its content.
            NewPanel("SurveyCard", 380f, 240f, true);
            var col = new GameObject("Col", typeof(RectTransform));
            col.transform.SetParent(panel, false);
            CafeCanvasUI.StretchFill((RectTransform)col.transform);
            CafeCanvasUI.AddVerticalLayout(col, 22f, 22f, 22f, 18f, 6f);

            var cap = GlassKit.CapsLabel(col.transform, "Quick question from the café", 11f, GlassKit.Amber);
            cap.richText = false;
            SurveyWidgets.Text(col.transform, s.title, 18f, GlassKit.Text, true).name = "CardTitle";
            if (hasIntro)
                SurveyWidgets.Text(col.transform, s.intro, 13f, GlassKit.Bio, false).name = "CardIntro";
            SurveyWidgets.Text(col.transform, SurveyWidgets.Count(s.questions.Length) + " · about a minute", 12f, GlassKit.Muted, false);
            GlassKit.Spacer(col.transform, 10f);

            var row = SurveyWidgets.Row(col.transform, "Actions", 10f, 38f);
            SurveyWidgets.RowBtn(row, "Later", () => Hide());
            SurveyWidgets.RowBtn(row, "Answer", () => ShowForm(s), true);
            FitHeight(col);
        }

        // ------------------------------------------------------------- the form

        private void ShowForm(Surveys.Survey s)
        {
            survey = s;
            mode = Mode.Form;
            busy = false;
            // One Answer per question, index-aligned with s.questions; the question widgets and
            // FirstMissing rely on that pairing.
            answers = new List<Surveys.Answer>();
            foreach (var q in s.questions) answers.Add(new Surveys.Answer());

            // Top-centre under the title bar; the teaser card sits in the middle.
            NewPanel("SurveyForm", 480f, 640f, false);
            GlassKit.Header(panelGo, "Quick question", () => Dismiss(), 48f);

            // The questions scroll; the send button does not. On a clipped phone panel a
            // button at the bottom is a button you cannot reach.
            var bodyGo = new GameObject("Body", typeof(RectTransform));
            bodyGo.transform.SetParent(panel, false);
            body = (RectTransform)bodyGo.transform;
            body.anchorMin = Vector2.zero; body.anchorMax = Vector2.one;
            // Insets keep the scroll area clear of the fixed parts: 48 at the top for the header,
            // and 92 at the bottom for the send button (14–52) and the status line (56–88).
            body.offsetMin = new Vector2(0f, 92f);
            body.offsetMax = new Vector2(0f, -48f);

            var (sv, _sc, content) = CafeCanvasUI.CreateScrollView(bodyGo.transform, "SurveyScroll");
            CafeCanvasUI.AddVerticalLayout(content.gameObject, 14f, 14f, 10f, 14f, 10f);
            SurveyWidgets.Text(content, s.title, 18f, GlassKit.Text, true).name = "FormTitle";
            if (!string.IsNullOrWhiteSpace(s.intro))
                SurveyWidgets.Text(content, s.intro, 13f, GlassKit.Bio, false);

            // Prove the offer is real before anyone fills in the questions.
            if (s.reward > 0 && s.left > 0)
                SurveyWidgets.Text(content, "Earn " + s.reward + " beans for your answers.", 13f, GlassKit.Amber, true).name = "FormReward";

            for (int i = 0; i < s.questions.Length; i++)
            {
                // Editing clears a stale "fill it in" — an error should not
                // outlive the moment it was true.
                SurveyWidgets.Question(content, s.questions[i], i, answers[i], () => SetStatus("", true));
            }

            status = GlassKit.Label(panel, "", 12f, GlassKit.ErrorText);
            // Error texts passed to SetStatus are shown literally, not as markup.
            status.richText = false;
            status.alignment = TMPro.TextAlignmentOptions.Center;
            var sr = status.rectTransform;
            sr.anchorMin = Vector2.zero; sr.anchorMax = new Vector2(1f, 0f);
            sr.pivot = new Vector2(0.5f, 0f);
            sr.offsetMin = new Vector2(14f, 56f); sr.offsetMax = new Vector2(-14f, 88f);

            send = SurveyWidgets.Btn(panel, "Send answers", () => Send(), true, "SurveySend");
            var sbRt = send.GetComponent<RectTransform>();
            sbRt.anchorMin = Vector2.zero; sbRt.anchorMax = new Vector2(1f, 0f);
            sbRt.pivot = new Vector2(0.5f, 0f);
            sbRt.offsetMin = new Vector2(14f, 14f); sbRt.offsetMax = new Vector2(-14f, 52f);
        }

        private void SetStatus(string text, bool error = true)
        {
            if (status == null) return;
            status.text = text;
            status.color = error ? GlassKit.ErrorText : GlassKit.Muted;
        }

        private void Send()
        {
            if (busy || survey == null) return;
            // FirstMissing gives a zero-based index, or a negative value when nothing is missing;
            // index 2 is shown as "question 3".
            int missing = Surveys.FirstMissing(survey, answers);
            if (missing >= 0)
            {
                SetStatus("Please answer question " + (missing + 1) + " first.");
                return;
            }
            // Even when no question is required, an all-empty submission is refused.
            if (!answers.Exists(a => a.choices.Count > 0 || !string.IsNullOrWhiteSpace(a.text)))
            {
                SetStatus("Answer at least one question.");
                return;
            }
            // busy blocks Escape, Later, a second Send and OpenRoomSurvey until a callback clears
            // it.
            busy = true;
            send.interactable = false;
            SetStatus("Sending…", false);

            var s = survey; // the callback must not depend on `survey` still being this one
            Surveys.SendAnswers(s.id, answers, s, paid =>
            {
                // The send button is not re-enabled here because ShowThanks replaces the whole
                // panel.
                busy = false;
                Analytics.Track("survey_answered", "survey", s.id, "paid", paid);
                if (paid > 0)
                {
                    var toast = FindFirstObjectByType<ToastNotificationUI>();
                    if (toast != null) toast.ShowToast("bean", "You earned " + paid + " beans", "Thanks for answering.", GlassKit.Amber);
                    RoomHudUI.PopBeans(paid);
                }
                ShowThanks(paid);
            }, err =>
            {
                busy = false;
                // On failure the form and its answers stay, so the player can send again.
                if (send != null) send.interactable = true;
                SetStatus(err, true);
            });
        }

        private void ShowThanks(int paid)
        {
            mode = Mode.Thanks;
            // Five seconds of unscaled time, checked in Update.
            thanksUntil = Time.unscaledTime + 5f;

            NewPanel("SurveyThanks", 340f, 168f, true);
            var col = new GameObject("Col", typeof(RectTransform));
            col.transform.SetParent(panel, false);
            CafeCanvasUI.StretchFill((RectTransform)col.transform);
            CafeCanvasUI.AddVerticalLayout(col, 22f, 22f, 22f, 18f, 6f);

            SurveyWidgets.Text(col.transform, "Thanks, that helps.", 18f, GlassKit.Text, true).name = "ThanksTitle";
            SurveyWidgets.Text(col.transform, paid > 0 ? "Your answers are in. " + paid + " beans are yours." : "Your answers are in.", 13f, paid > 0 ? GlassKit.Amber : GlassKit.Muted, false);
            GlassKit.Spacer(col.transform, 10f);
            SurveyWidgets.Btn(col.transform, "Close", () => Hide(), false, "SurveyThanksClose");
            FitHeight(col);
        }
    }
}
