using System.Collections;
using System.Collections.Generic;
using System.Text;
using NorsaVia.Chat;
using NorsaVia.Character;
using NorsaVia.Progression;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NorsaVia.UI
{
    /// <summary>A short set of first goals on a card at the bottom of the
    /// screen: say hello, change your look, visit another room, take a
    /// seat. Signed-in players see the beans each goal's achievement still
    /// pays; guests see the same goals without beans. Progress is kept in
    /// PlayerPrefs as "state|letters", with one letter per finished goal.
    /// </summary>
    public static class FirstQuests
    {
        /// <summary>
        /// Quests is indexed by (int)Step in Note, OnAction and elsewhere, so this enum order must
        /// match the order of the Quests array.
        /// </summary>
        public enum Step { Chat, Look, Visit, Sit }

        public struct Quest
        {
            public Step Step;
            public char Letter;        // stored in the done string once earned
            public string Icon;
            public string Title;       // row label, used when beans are on offer
            public string TitleNoBeans; // row label when there are no beans to show
            public string Hint;
            public string PhoneHint;   // the same advice when this is a phone
            /// <summary>
            /// Chat and Sit have no button. Only Note can complete them.
            /// </summary>
            public string Button;      // "" = no button (Note completes it)
            public string Done;        // shown briefly, then the next goal slides in
            public string Achievement; // the achievement id whose beans this goal shows

            /// <summary>
            /// Falls back to Hint when no phone wording is set, as for Look and Visit.
            /// </summary>
            public string HintFor(bool phone) => phone && !string.IsNullOrEmpty(PhoneHint) ? PhoneHint : Hint;
        }

        /// <summary>
        /// Array order is the order the goals are offered in, and each index must equal its Step's
        /// value. Letters must be distinct, because the done string is searched for one letter per
        /// goal.
        /// </summary>
        public static readonly Quest[] Quests = {
            new Quest { Step = Step.Chat, Letter = 'C', Icon = "kit-msg", Title = "Say hello in the chat", TitleNoBeans = "Say hello in the chat", Hint = "Type at the bottom and press Enter.", PhoneHint = "Tap the bar at the bottom, type and send.", Done = "Nicely said.", Achievement = "first_words" },
            new Quest { Step = Step.Look, Letter = 'L', Icon = "kit-shirt", Title = "Change your look", TitleNoBeans = "Change your look", Hint = "Pick hair, clothes and colours, then Save.", Button = "Change look", Done = "Looking good!", Achievement = "dress_up" },
            new Quest { Step = Step.Visit, Letter = 'V', Icon = "kit-map", Title = "Visit another room", TitleNoBeans = "Visit another room", Hint = "Open the map and pick any room.", Button = "Open rooms", Done = "Nice find." },
            new Quest { Step = Step.Sit, Letter = 'S', Icon = "kit-sit", Title = "Take a seat", TitleNoBeans = "Take a seat", Hint = "Double-click a chair or sofa.", PhoneHint = "Double-tap a chair or sofa.", Done = "Comfy. That is the basics done.", Achievement = "first_seat" },
        };

        // PlayerPrefs keys: the stored state and the one-time offer flag.
        const string StateKey = "midnight_quests";
        const string OfferKey = "midnight_quests_offer";
        public const int StateNone = 0;      // not offered yet
        public const int StateActive = 1;
        public const int StateFinished = 2;
        public const int StateDismissed = 3; // hid it with the x

        static int state;
        static bool loaded;
        static string doneLetters = "";      // earned steps, any order
        static int active = -1;              // mission being shown
        static int suppressed = -1;          // step chosen on the welcome card
        static string currentRoomId;         // for spotting a room change
        static bool completing;
        static bool retryPending;

        static GameObject card;
        static CanvasGroup cardGroup;
        static RectTransform cardRt;
        static Image chipIcon;
        static RectTransform chipRt;
        static TextMeshProUGUI titleText, subText;
        static GameObject actionBtn;
        static TextMeshProUGUI actionLabel;

        const float CardH = 68f;
        const float CardY = 70f;

        // ---- pure logic ------------------------------------------------

        public static void Parse(string raw, out int state, out string done)
        {
            state = StateNone;
            done = "";
            if (string.IsNullOrEmpty(raw)) return;
            int bar = raw.IndexOf('|');
            // A missing, non-numeric or out-of-range state falls back to StateNone, but the
            // letters after the bar are still kept. For example, "7|C" gives state 0 and done "C",
            // while "abc" gives state 0 and done "".
            if (!int.TryParse(bar < 0 ? raw : raw.Substring(0, bar), out state) || state < StateNone || state > StateDismissed)
                state = StateNone;
            if (bar >= 0) done = raw.Substring(bar + 1);
        }

        /// <summary>
        /// The inverse of Parse. Compose(1, "CL") gives "1|CL".
        /// </summary>
        public static string Compose(int state, string done) => state + "|" + done;

        /// <summary>Index of the first mission whose letter is not in
        /// done, -1 when all are.</summary>
        public static int NextIndex(string done) => NextOpenIndex(done, null);

        /// <summary>Like NextIndex, but also skips a mission whose
        /// achievement is already unlocked.</summary>
        /// <param name="achievementUnlocked">supplied by the caller so this
        /// stays pure; null checks letters only.</param>
        public static int NextOpenIndex(string done, System.Func<string, bool> achievementUnlocked)
        {
            done ??= "";
            for (int i = 0; i < Quests.Length; i++)
            {
                Quest q = Quests[i];
                if (done.IndexOf(q.Letter) >= 0) continue;
                // Visit has no achievement, so only its letter can close it. A null callback never
                // skips a goal.
                if (!string.IsNullOrEmpty(q.Achievement) && achievementUnlocked != null
                    && achievementUnlocked(q.Achievement))
                    continue;
                return i;
            }
            return -1;
        }

        static bool AchievementUnlocked(string id)
        {
            // Guests, and players whose achievement data has not arrived, never skip a goal on
            // achievement grounds.
            if (GuestGate.IsGuest || !AchievementStore.HasData) return false;
            AchievementStore.Item a = AchievementStore.Get(id);
            return a != null && a.unlocked;
        }

        static int NextOpen() => NextOpenIndex(doneLetters, AchievementUnlocked);

        // ---- persistence -----------------------------------------------

        static void Load()
        {
            // Reads PlayerPrefs once per session. Only ResetForTest clears the flag so that the
            // next Load reads again.
            if (loaded) return;
            loaded = true;
            Parse(PlayerPrefs.GetString(StateKey, ""), out state, out doneLetters);
        }

        static void Save()
        {
            PlayerPrefs.SetString(StateKey, Compose(state, doneLetters));
            PlayerPrefs.Save();
        }

        /// <summary>Tests only: forget the stored state so the missions
        /// start over.</summary>
        public static void ResetForTest()
        {
            PlayerPrefs.DeleteKey(StateKey);
            PlayerPrefs.DeleteKey(OfferKey);
            PlayerPrefs.Save();
            loaded = false;
            state = StateNone;
            doneLetters = "";
            active = -1;
            completing = false;
            if (card != null)
            {
                Object.Destroy(card); card = null;
            }
        }

        // ---- lifecycle ---------------------------------------------------

        /// <summary>Arms the missions for a player who has not seen them
        /// yet. Nothing is shown until they are started.</summary>
        public static void Offer()
        {
            Load();
            if (state != StateNone) return;
            PlayerPrefs.SetInt(OfferKey, 1);
            PlayerPrefs.Save();
        }

        /// <summary>Called after the welcome goal has been chosen. Starts
        /// the missions if they were offered, and remembers the chosen step
        /// when it is the next open one so it is not shown as a prompt.</summary>
        public static void StartAfterWelcome(int chosenStep = -1)
        {
            Load();
            // Only a player already offered the goals gets them started. Finished or dismissed
            // players return on the next line.
            if (state == StateNone && PlayerPrefs.GetInt(OfferKey, 0) == 1) state = StateActive;
            if (state != StateActive) return;
            // The chosen step is held back only when it is both unearned and the very next open
            // goal. Any other choice leaves suppressed at -1 and the card shows the next goal as
            // usual. chosenStep indexes Quests, so it must be below Quests.Length.
            suppressed = chosenStep >= 0 && doneLetters.IndexOf(Quests[chosenStep].Letter) < 0
                && NextOpen() == chosenStep ? chosenStep : -1;
            Save();
            if (Application.isPlaying) UITweener.Run(ShowNextAfter(0.35f));
        }

        /// <summary>Waits up to 12 seconds for the room's hints to load;
        /// if a welcome is still due, leaves it to that. Otherwise waits
        /// three more seconds and starts the missions.</summary>
        public static IEnumerator OfferWhenNoWelcome()
        {
            float waited = 0f;
            // The 12 seconds are counted in unscaled time, so a paused or slowed timescale does
            // not stretch the wait. The loop stops early once the hints are loaded.
            while (waited < 12f)
            {
                FeedbackRoomUI f = FeedbackRoomUI.Instance;
                if (f != null && f.HintsLoaded) break;
                waited += Time.unscaledDeltaTime;
                yield return null;
            }
            FeedbackRoomUI fu = FeedbackRoomUI.Instance;
            // A due welcome starts the goals itself through StartAfterWelcome, so this coroutine
            // stops here.
            if (fu != null && fu.WelcomeDue) yield break;
            yield return new WaitForSecondsRealtime(3f);
            OnGuideFolded();
        }

        /// <summary>Starts the missions once the guide has folded, if they
        /// were offered and not started yet.</summary>
        public static void OnGuideFolded()
        {
            Load();
            // Needs both an unstarted state and the offer flag. A player never offered the goals,
            // or one who has started, finished or dismissed them, is left alone.
            if (state != StateNone || PlayerPrefs.GetInt(OfferKey, 0) != 1)
                return;
            state = StateActive;
            Save();
            if (Application.isPlaying) UITweener.Run(ShowNextAfter(0.35f));
        }

        /// <summary>Brings the card back for a player whose missions are
        /// still running, after a short delay.</summary>
        public static void ResumeIfActive(MonoBehaviour host)
        {
            Load();
            // The coroutine runs on host, so a null host cannot resume anything.
            if (state != StateActive || card != null || host == null) return;
            host.StartCoroutine(ResumeSoon());
        }

        static IEnumerator ResumeSoon()
        {
            yield return new WaitForSecondsRealtime(4f);
            // The conditions are checked again after the delay, because the card may have been
            // shown, dismissed or be completing by then.
            if (state == StateActive && card == null && !completing) ShowNext();
        }

        /// <summary>Marks a step as done. A step already earned changes
        /// nothing; if it is the one shown, the card plays its completion.</summary>
        public static void Note(Step step)
        {
            Load();
            // Steps taken before the goals start, or after they finish or are dismissed, are not
            // recorded.
            if (state != StateActive) return;
            char letter = Quests[(int)step].Letter;
            // A duplicate returns before Save, so it neither writes nor replays the completion.
            if (doneLetters.IndexOf(letter) >= 0) return;
            doneLetters += letter;
            Save();
            if (suppressed == (int)step)
            {
                // The step chosen on the welcome card was never shown as a
                // prompt, so move straight on to the next one.
                suppressed = -1;
                if (Application.isPlaying) UITweener.Run(ShowNextAfter(1.2f));
                return;
            }
            // Only the goal on the card plays a completion. An off-card step is only recorded, and
            // its goal is later skipped by NextOpen.
            if (active >= 0 && Quests[active].Step == step && !completing && Application.isPlaying)
                UITweener.Run(Complete(active));
        }

        /// <summary>Called when a room is entered. Entering a room other
        /// than the previous one counts as Visit; the first room does not.</summary>
        public static void NoteRoomEntered(string roomId)
        {
            if (string.IsNullOrEmpty(roomId)) return;
            string previous = currentRoomId;
            currentRoomId = roomId;
            // currentRoomId starts null, so the first room only records itself. Re-entering the
            // same room does not count.
            if (previous != null && previous != roomId) Note(Step.Visit);
        }

        // ---- achievement beans -----------------------------------------

        /// <summary>The beans a mission's achievement still pays, 0 for
        /// guests, missing data, unknown ids or achievements already unlocked.</summary>
        public static int RewardBeans(string achievementId)
        {
            if (string.IsNullOrEmpty(achievementId) || GuestGate.IsGuest || !AchievementStore.HasData) return 0;
            AchievementStore.Item a = AchievementStore.Get(achievementId);
            if (a == null || a.unlocked) return 0;
            return a.beans;
        }

        /// <summary>The step the welcome card points at and the beans it
        /// pays. When every mission is done it points at Look with no beans.</summary>
        public static int WelcomeStep(out int beans)
        {
            Load();
            int open = NextOpen();
            // With every goal done, Look is returned as a harmless default with no beans.
            if (open < 0) { beans = 0; return (int)Step.Look; }
            beans = RewardBeans(Quests[open].Achievement);
            return open;
        }

        public static string WelcomeLabel(int step, int beans)
        {
            string words;
            switch (step)
            {
                case (int)Step.Chat:   words = "Say hello"; break;
                case (int)Step.Visit:  words = "Visit another room"; break;
                case (int)Step.Sit:    words = "Take a seat"; break;
                // Look and any out-of-range step both use this wording.
                default:               words = "Change your look"; break;
            }
            // For example, step Chat with 50 beans gives "Say hello · +50 beans".
            return beans > 0 ? words + " · +" + beans + " beans" : words;
        }

        /// <summary>Opens what the welcome card's step needs: the look
        /// panel, the chat input or the room navigator.</summary>
        public static void DoWelcomeStep(int step)
        {
            // Sit has no case, so nothing opens for it.
            switch ((Step)step)
            {
                case Step.Look:
                    CharacterCustomizationUI look = Object.FindFirstObjectByType<CharacterCustomizationUI>();
                    if (look != null && !look.IsOpen) look.TogglePanel();
                    break;
                case Step.Chat:
                    ChatInputUI.FocusInput();
                    break;
                case Step.Visit:
                    NavigatorUI nav = Object.FindFirstObjectByType<NavigatorUI>();
                    if (nav != null) nav.Open();
                    break;
            }
        }

        /// <summary>How far a column whose left edge lies within the card's
        /// half width of center must lift to stay clear of the card; 0 while
        /// the card is hidden or the column starts right of it.</summary>
        public static float ClearanceAboveCard(float columnLeftFromCenter)
        {
            // A card with alpha below 0.05 counts as hidden, even while it still exists.
            if (card == null || cardGroup == null || cardGroup.alpha < 0.05f) return 0f;
            // The card is centred, so half its width is its right edge. A 400-wide card clears
            // columns starting 200 or more right of centre.
            if (columnLeftFromCenter >= cardRt.sizeDelta.x * 0.5f) return 0f;
            return 146f;
        }

        static IEnumerator ShowNextAfter(float delay)
        {
            yield return new WaitForSecondsRealtime(delay);
            ShowNext();
        }

        static IEnumerator RetryShowNext()
        {
            yield return new WaitForSecondsRealtime(1f);
            retryPending = false;
            ShowNext();
        }

        static void ShowNext()
        {
            Load();
            if (state != StateActive) return;
            // While the step chosen on the welcome card is still unearned, no card is shown at
            // all. Note on that step clears suppressed and calls back here.
            if (suppressed >= 0 && doneLetters.IndexOf(Quests[suppressed].Letter) < 0)
                return;
            // Wait until the room's hints are loaded and no intro or
            // welcome is on screen or still due.
            FeedbackRoomUI welcomeOwner = FeedbackRoomUI.Instance;
            if (welcomeOwner != null && (!welcomeOwner.HintsLoaded || welcomeOwner.IntroVisible || welcomeOwner.WelcomeDue))
            {
                // retryPending keeps at most one retry waiting. The retry runs again every second
                // until the hints are loaded and no intro or welcome is showing or due.
                if (!retryPending) { retryPending = true; UITweener.Run(RetryShowNext()); }
                return;
            }
            suppressed = -1;
            int open = NextOpen();
            if (open < 0)
            {
                Finish();
                return;
            }
            // Without a "UICanvas" this returns with nothing shown and no retry, so the card stays
            // away until something calls ShowNext again.
            if (!EnsureCard()) return;
            active = open;
            completing = false;
            if (!AchievementStore.HasData && !GuestGate.IsGuest) AchievementStore.Sync();
            // Removing before adding keeps Refresh subscribed once, however many times ShowNext
            // runs.
            AchievementStore.Changed -= Refresh;
            AchievementStore.Changed += Refresh;
            Refresh();
            UITweener.Run(SlideIn());
        }

        static void Refresh()
        {
            // Skipped while completing, so an achievement change does not overwrite the done text
            // with the goal's title.
            if (card == null || active < 0 || completing) return;
            Quest q = Quests[active];
            int beans = RewardBeans(q.Achievement);
            bool phone = PhoneLayout.TouchPhone;
            titleText.text = beans > 0
                ? q.Title + " · +" + beans + " beans"
                : q.TitleNoBeans;
            subText.text = q.HintFor(phone);
            UIIcons.Set(chipIcon, q.Icon);
            chipIcon.color = GlassKit.AmberHover;
            bool hasButton = !string.IsNullOrEmpty(q.Button);
            actionBtn.SetActive(hasButton);
            if (hasButton) GlassKit.SetBtnText(actionLabel, q.Button);
            LayoutRebuilder.ForceRebuildLayoutImmediate(cardRt);
        }

        // ---- card construction ------------------------------------------

        static bool EnsureCard()
        {
            if (card != null) return true;
            GameObject canvas = GameObject.Find("UICanvas");
            if (canvas == null) return false;

            // Card width follows the canvas, between 260 and 400.
            float cardW = Mathf.Min(400f, Mathf.Max(260f, PhoneLayout.CanvasWidth - 20f));
            // For example, a 360-wide canvas gives 340, a 250-wide canvas gives 260, and an
            // 800-wide canvas gives 400.
            var (host, _, rt) = GlassKit.Panel(canvas.transform, "QuestPrompt", cardW, CardH, 24f, 0.35f, 14, true);
            // As the first child it draws beneath the canvas's other UI.
            host.transform.SetAsFirstSibling();
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0f);
            rt.pivot = new Vector2(0.5f, 0f);
            rt.anchoredPosition = new Vector2(0f, CardY);
            card = host;
            cardRt = rt;
            cardGroup = host.AddComponent<CanvasGroup>();

            var content = KitMain.Rect(rt, "Content");
            CafeCanvasUI.StretchFill(content);
            var grp = content.gameObject.AddComponent<HorizontalLayoutGroup>();
            grp.padding = new RectOffset(12, 6, 8, 8);
            grp.spacing = 10f;
            grp.childAlignment = TextAnchor.MiddleLeft;
            grp.childControlWidth = true;
            grp.childControlHeight = true;
            grp.childForceExpandWidth = false;
            grp.childForceExpandHeight = false;

            // Icon chip, with the icon centered in it.
            var chip = KitMain.Rect(content, "Chip");
            var chipLe = chip.gameObject.AddComponent<LayoutElement>();
            chipLe.preferredWidth = chipLe.minWidth = chipLe.preferredHeight = chipLe.minHeight = 32f;
            var chipImg = chip.gameObject.AddComponent<Image>();
            chipImg.sprite = GlassKit.AmberSoftSprite;
            chipImg.type = Image.Type.Sliced;
            chipImg.raycastTarget = false;
            var (chipGo, icon) = UIIcons.Create(chip, "kit-shirt", 20f, GlassKit.AmberHover);
            var iconRt = (RectTransform)chipGo.transform;
            iconRt.pivot = iconRt.anchorMax = iconRt.anchorMin = new Vector2(0.5f, 0.5f);
            iconRt.anchoredPosition = Vector2.zero;
            chipIcon = icon;
            chipRt = chip;

            // Text column takes the width the chip and buttons leave.
            var textCol = KitMain.Rect(content, "Text");
            var col = textCol.gameObject.AddComponent<LayoutElement>();
            col.minWidth = 0f;
            // A preferred width of 1 with flexible width 1 makes the column take only the leftover
            // width, not grow with its text. minWidth 0 lets it shrink so the ellipsis applies.
            col.preferredWidth = 1f;
            col.flexibleWidth = 1f;
            var vg = textCol.gameObject.AddComponent<VerticalLayoutGroup>();
            vg.spacing = 2f;
            vg.childAlignment = TextAnchor.MiddleLeft;
            vg.childControlWidth = true;
            vg.childControlHeight = true;
            vg.childForceExpandWidth = true;
            vg.childForceExpandHeight = false;
            titleText = GlassKit.Label(textCol, "", 12.5f, GlassKit.Text, GlassKit.Weight.SemiBold);
            titleText.textWrappingMode = TextWrappingModes.Normal;
            titleText.overflowMode = TextOverflowModes.Ellipsis;
            titleText.alignment = TextAlignmentOptions.TopLeft;
            subText = GlassKit.Label(textCol, "", 11f, GlassKit.Muted, GlassKit.Weight.Regular);
            subText.textWrappingMode = TextWrappingModes.Normal;
            subText.overflowMode = TextOverflowModes.Ellipsis;
            subText.alignment = TextAlignmentOptions.TopLeft;

            var (goBtn, _, goLabel) = GlassKit.Btn(content, "Go", OnAction, 'p', null, 30f, false, null);
            actionBtn = goBtn;
            actionLabel = goLabel;
            GameObject xBtn = GlassKit.IconButton(content, "kit-x", Dismiss, 26f, "Hide these tips", true, null, null, false, 14f).Item1;
            LayoutElement xl = xBtn.GetOrAdd<LayoutElement>();
            xl.preferredWidth = xl.minWidth = xl.preferredHeight = xl.minHeight = 26f;
            return true;
        }

        /// <summary>The card's button: Look opens the look panel, Visit
        /// opens the room navigator. The other steps have no button.</summary>
        static void OnAction()
        {
            if (active < 0) return;
            switch (Quests[active].Step)
            {
                case Step.Look:
                    CharacterCustomizationUI panel = Object.FindFirstObjectByType<CharacterCustomizationUI>();
                    if (panel != null && !panel.IsOpen) panel.TogglePanel();
                    break;
                case Step.Visit:
                    NavigatorUI nav = Object.FindFirstObjectByType<NavigatorUI>();
                    if (nav != null) nav.Open();
                    break;
            }
        }

        static void Dismiss()
        {
            Load();
            // Dismissed is stored, so Offer, OnGuideFolded and ResumeIfActive all do nothing
            // afterwards.
            state = StateDismissed;
            Save();
            AchievementStore.Changed -= Refresh;
            active = -1;
            if (card != null) UITweener.Run(SlideOut(true));
        }

        static void Finish()
        {
            state = StateFinished;
            Save();
            AchievementStore.Changed -= Refresh;
            active = -1;
            if (card != null) UITweener.Run(SlideOut(true));
        }

        // ---- motion + diagnostics --------------------------------------

        static float EaseOut(float p) => 1f - Mathf.Pow(1f - p, 3f);

        static IEnumerator SlideIn()
        {
            CanvasGroup g = cardGroup;
            RectTransform rt = cardRt;
            float t = 0f;
            while (t < 0.28f)
            {
                // The loop ends quietly if the card is destroyed mid-slide.
                if (g == null || rt == null) yield break;
                t += Time.unscaledDeltaTime;
                float e = EaseOut(Mathf.Clamp01(t / 0.28f));
                g.alpha = e;
                rt.anchoredPosition = new Vector2(0f, CardY - 12f * (1f - e));
                yield return null;
            }
            if (g != null) { g.alpha = 1f; rt.anchoredPosition = new Vector2(0f, CardY); }
        }

        static IEnumerator SlideOut(bool destroy)
        {
            CanvasGroup g = cardGroup;
            RectTransform rt = cardRt;
            GameObject go = card;
            if (g == null) yield break;
            // Turning off interaction stops the buttons from being pressed while the card fades.
            g.interactable = false;
            float t = 0f;
            // The fade starts from the current alpha, so a card that is half faded does not flash
            // back to full.
            float a0 = g.alpha;
            while (t < 0.20f)
            {
                if (g == null) yield break;
                t += Time.unscaledDeltaTime;
                float f = Mathf.Clamp01(t / 0.20f);
                g.alpha = a0 * (1f - f);
                rt.anchoredPosition = new Vector2(0f, CardY - 8f * f);
                yield return null;
            }
            if (destroy && go != null)
            {
                Object.Destroy(go);
                // The card is cleared only if it is still this object, so a card built during the
                // fade is kept.
                if (card == go) card = null;
            }
        }

        /// <summary>The chip turns into a check and pops, the line says
        /// done - then the next goal comes in, or after the last one the
        /// whole card leaves.</summary>
        static IEnumerator Complete(int index)
        {
            completing = true;
            Quest q = Quests[index];
            int beans = RewardBeans(q.Achievement);
            // Note has already added this step's letter, so no open goal left means this was the
            // last one. Beans are read once here, before the hold.
            bool last = NextOpen() < 0;

            // The card may have been destroyed between Note and this coroutine starting.
            if (card == null) { completing = false; yield break; }
            titleText.text = q.Done;
            subText.text = last
                ? "More goals are under the trophy button."
                : (beans > 0 ? "+" + beans + " beans. Next step coming up." : "Next step coming up.");

            UIIcons.Set(chipIcon, "check");
            chipIcon.color = GlassKit.GreenOk;
            actionBtn.SetActive(false);
            LayoutRebuilder.ForceRebuildLayoutImmediate(cardRt);

            float t = 0f;
            const float popDur = 0.32f;
            while (t < popDur)
            {
                if (chipRt == null) break;
                t += Time.unscaledDeltaTime;
                float p = Mathf.Clamp01(t / popDur);
                // The scale rises and falls with a sine that is damped over time. At p = 0.5 it
                // peaks near 1 + 0.22 × 0.8 = 1.176, and at p = 1 it is back to 1.
                float s = 1f + 0.22f * Mathf.Sin(p * Mathf.PI) * (1f - 0.4f * p);
                chipRt.localScale = new Vector3(s, s, 1f);
                yield return null;
            }
            if (chipRt != null) chipRt.localScale = Vector3.one;

            float hold = 2.2f;
            float h = 0f;
            while (h < hold) { h += Time.unscaledDeltaTime; yield return null; }
            if (card == null) { completing = false; yield break; }
            if (last) { Finish(); completing = false; yield break; }

            CanvasGroup g = cardGroup;
            float fade = 0f;
            const float fadeDur = 0.15f;
            while (fade < fadeDur && g != null)
            {
                fade += Time.unscaledDeltaTime;
                g.alpha = 1f - fade / fadeDur;
                yield return null;
            }
            completing = false;
            // A dismiss or finish during the hold or fade changes state, so no new goal is shown
            // then. Otherwise ShowNext reuses the card and SlideIn fades it back up from the alpha
            // this fade left.
            if (state == StateActive) ShowNext();
        }

        public static string DescribeForTest()
        {
            Load();
            var sb = new StringBuilder("{");
            sb.Append("\"state\":").Append(state);
            sb.Append(",\"done\":\"").Append(doneLetters).Append('"');
            sb.Append(",\"active\":").Append(active);
            sb.Append(",\"shown\":").Append(card != null ? "true" : "false");
            if (card != null)
            {
                // Invariant culture keeps a dot as the decimal mark under any locale.
                sb.Append(",\"alpha\":").Append(cardGroup.alpha.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
                // Double quotes become apostrophes so the text cannot end the JSON string early.
                sb.Append(",\"title\":\"").Append((titleText.text ?? "").Replace("\"", "'")).Append('"');
                sb.Append(",\"sub\":\"").Append((subText.text ?? "").Replace("\"", "'")).Append('"');
                sb.Append(",\"button\":\"").Append(actionBtn.activeSelf ? actionLabel.text : "").Append('"');
                sb.Append(",\"rect\":").Append(PhoneTestHooks.RectJson("card", cardRt, true));
            }
            sb.Append('}');
            return sb.ToString();
        }
    }
}
