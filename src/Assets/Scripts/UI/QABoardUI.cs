/*
 * Shows the current room's questions as a scrolling list of cards and lets people post, edit,
 * delete, answer and hide them through SupabaseClient. Opening the panel calls RefreshQuestions,
 * which fetches the room's rows, and PopulateQuestions then rebuilds the list by calling
 * BuildQuestionCard once per row. After a post, answer or hide succeeds, the panel refreshes
 * itself and NudgeRoom broadcasts a "qa" event so other clients refresh too. Update keeps a static
 * NewForHost count of unseen visitor questions for the room owner, even while the panel is closed.
 * The openBoxes list and editingId are shared between the card builder and the refresh paths, so
 * that a refresh does not wipe text that is still being typed. BuildUI must run before the other
 * methods, because it creates canvasGroup, listContent, askInput and inputBar.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using NorsaVia.Network;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using NorsaVia.UI;

namespace NorsaVia.UI
{
    /// <summary>
    /// Q&amp;A board: live view of the current room's questions and the
    /// host's answers; non-owners post questions (5/user/day, enforced
    /// server-side) and can edit or delete their own. The host answers
    /// in place and can hide questions from visitors.
    /// </summary>
    public class QABoardUI : MonoBehaviour
    {
        /// <summary>
        /// Flips as soon as Open or Close is called, while the alpha fade is still running, so
        /// IsOpen and the guards read the intended state rather than the visual one.
        /// </summary>
        private bool isOpen;
        private CanvasGroup canvasGroup;
        private RectTransform listContent;
        private TMP_InputField askInput;
        private GameObject inputBar;
        /// <summary>
        /// Recomputed on every RefreshQuestions from IsCurrentRoomOwner; it decides whether cards
        /// get answer boxes and Hide/Show actions, and which empty-list text appears.
        /// </summary>
        private bool ownerView;
        /// <summary>
        /// Id of the caller's own question that is currently shown as an inline editor; 0 means no
        /// editor is open.
        /// </summary>
        private long editingId;
        /// <summary>
        /// The rows most recently rendered, so that Edit and Cancel can redraw the list without
        /// another fetch.
        /// </summary>
        private SupabaseClient.QuestionRow[] cachedRows;

        public bool IsOpen { get { return isOpen; } }

        private void Start()
        {
            BuildUI();
            // BuildUI adds the CanvasGroup, and the panel then starts invisible and ignores clicks
            // until Open is called.
            canvasGroup.alpha = 0f;
            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;
            // UIMenuManager gets a live open-state query and a close action, so opening another
            // menu can close this one.
            UIMenuManager.Register("qaboard", () => isOpen, () => Close(), transform as RectTransform);
            // A drafted answer or question would die silently on close.
            DiscardGuard.Register("qaboard", () => HasUnsentText, null);
        }

        /// <summary>
        /// Every answer or edit field in the current list, paired with the text it started with; it
        /// is cleared at the top of PopulateQuestions because those fields are destroyed there.
        /// </summary>
        private readonly List<(TMP_InputField input, string original)> openBoxes =
            new List<(TMP_InputField, string)>();
        private bool HasUnsentText
        {
            get
            {
                if (!isOpen) return false;
                // The ask bar counts as unsent when its trimmed text differs from empty, using the
                // same DiscardGuard comparison as the card boxes.
                if (askInput != null && DiscardGuard.Differs("", askInput.text.Trim())) return true;
                return HasUnsentCardText;
            }
        }

        /// <summary>An answer or an edit typed into a card, which a rebuild of the list would lose.</summary>
        private bool HasUnsentCardText
        {
            get
            {
                // An edit box starts with the question's text and an answer box starts empty, so
                // only text the user actually changed counts as unsent.
                foreach (var (input, original) in openBoxes)
                    if (input != null && DiscardGuard.Differs(original, input.text)) return true;
                return false;
            }
        }

        private void RequestClose(bool fromEscape = false)
        {
            // DiscardGuard receives Close as the action to run when the user confirms, so the
            // panel closes either right away or only after a confirmation, depending on whether
            // drafts exist.
            DiscardGuard.Ask(HasUnsentText, Close, null, fromEscape);
        }

        public void Toggle()
        {
            if (isOpen) RequestClose();
            else Open();
        }

        public void Open()
        {
            // Other registered menus close first, so only one menu panel is open at a time.
            UIMenuManager.CloseOthers("qaboard");
            isOpen = true;
            // Resetting editingId means reopening the panel never shows a stale inline editor.
            editingId = 0;
            canvasGroup.interactable = true;
            canvasGroup.blocksRaycasts = true;
            StartCoroutine(CafeCanvasUI.FadeIn(canvasGroup));
            RefreshQuestions();
            // The flag is written before the toast is looked up, so the hint shows at most once
            // per device, and is skipped for good if no toast component exists on that first open.
            if (PlayerPrefs.GetInt("midnight_coach_qaboard", 0) != 1)
            {
                PlayerPrefs.SetInt("midnight_coach_qaboard", 1);
                var toast = SceneFind.First<ToastNotificationUI>();
                if (toast != null)
                    toast.ShowToast("message-circle", "Q&A board",
                        "Type in the bar at the bottom and tap Ask — the host answers right here.",
                        new Color(0.9f, 0.55f, 0.25f));
            }
        }

        /// <summary>
        /// Close skips the unsent-text check; callers that need the check go through RequestClose.
        /// </summary>
        public void Close()
        {
            isOpen = false;
            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;
            StartCoroutine(CafeCanvasUI.FadeOut(canvasGroup));
        }

        private void Update()
        {
            // WatchForHost runs every frame even while the panel is closed, so the host's count
            // stays current in the background.
            if (isOpen && Input.GetKeyDown(KeyCode.Escape)) RequestClose(fromEscape: true);
            WatchForHost();
        }

        private void RefreshQuestions()
        {
            var gm = SceneFind.First<GameManager>();
            var supa = SupabaseClient.Instance;
            // Without a manager, a client or a room, the method returns quietly and the list keeps
            // whatever it last showed.
            if (gm == null || supa == null || gm.CurrentRoomData == null) return;
            ownerView = gm.IsCurrentRoomOwner();
            // Everyone can ask — guests included. GuestGate ushers a guest through
            // account creation the instant they submit, not before they can type.
            inputBar.SetActive(true);
            var room = gm.CurrentRoomData.id;
            // The room id is captured before the async call, so MarkSeen writes the key of the
            // room that was queried; rows are only marked seen for the host while the panel is
            // still open.
            supa.GetQuestions(room, rows => { PopulateQuestions(rows); if (isOpen && ownerView) MarkSeen(room, rows); }, null);
        }

        // ----- live updates: the host sees new questions without a manual refresh -----
        // New = a non-owner question created after this device last looked at their
        // own board. The host's last-seen timestamp lives in PlayerPrefs per room.

        /// <summary>Questions from other visitors since the host last looked.</summary>
        public static int NewForHost { get; private set; }

        /// <summary>Fire-and-forget "a Q&amp;A change happened — refresh now, don't
        /// wait for the poll" ping; every connected client reacts.</summary>
        private static void NudgeRoom()
        {
            // When no realtime instance exists, nothing is sent, and other clients fall back to
            // their 90-second poll.
            RealtimeRoom.Instance?.Broadcast("qa", "{}");
        }

        /// <summary>
        /// Finds the largest created_at by ordinal string comparison and stores it as the room's
        /// seen marker; this relies on the timestamps sorting chronologically as strings. Null or
        /// empty rows leave the stored marker unchanged but still zero the count.
        /// </summary>
        private static void MarkSeen(string room, SupabaseClient.QuestionRow[] rows)
        {
            string newest = "";
            if (rows != null)
                foreach (var q in rows)
                    if (string.CompareOrdinal(q.created_at ?? "", newest) > 0) newest = q.created_at;
            if (newest.Length > 0) PlayerPrefs.SetString("qa_seen_" + room, newest);
            NewForHost = 0;
        }

        private void CheckNewForHost()
        {
            var gm = SceneFind.First<GameManager>();
            var supa = SupabaseClient.Instance;
            // Any missing piece, a signed-out user or a viewer who is not the owner gives a count
            // of zero, so only the host ever sees a number.
            if (gm == null || supa == null || gm.CurrentRoomData == null || !supa.IsAuthenticated || !gm.IsCurrentRoomOwner())
            {
                NewForHost = 0;
                return;
            }
            string room = gm.CurrentRoomData.id;
            supa.GetQuestions(room, rows =>
            {
                // If the panel is open, refreshing it already shows everything — and
                // opening it marks the room read.
                if (isOpen) { if (!HasUnsentCardText && editingId == 0) PopulateQuestions(rows); MarkSeen(room, rows); return; }
                // The default "" makes every non-empty created_at compare greater, so on a room's
                // first check every visible question from others counts as new.
                string seen = PlayerPrefs.GetString("qa_seen_" + room, "");
                int n = 0;
                if (rows != null)
                    foreach (var q in rows)
                        if (q.user_id != supa.UserId && !q.hidden &&
                            string.CompareOrdinal(q.created_at ?? "", seen) > 0) n++;
                NewForHost = n;
            }, null);
        }

        // Instant push where Realtime is up (Q&A posts broadcast right away);
        // otherwise a throttled poll. Host resets on room change so no
        // pre-existing questions flash a count on entry.
        private string watchedRoom;
        /// <summary>
        /// Time of the next poll; a "qa" broadcast sets it to 0 so that the next once-a-second room
        /// look runs CheckNewForHost.
        /// </summary>
        private float nextHostCheck;
        /// <summary>
        /// Limits the room lookup to once per unscaled second.
        /// </summary>
        private float nextRoomLook;
        /// <summary>
        /// Subscription happens once, on the first frame that RealtimeRoom.Instance exists; until
        /// then the check is retried every frame.
        /// </summary>
        private bool liveHooked;
        private void WatchForHost()
        {
            if (!liveHooked && RealtimeRoom.Instance != null)
            {
                liveHooked = true;
                RealtimeRoom.Instance.OnBroadcast += (ev, _) =>
                {
                    if (ev != "qa") return;
                    // The panel is refreshed only when no card holds typed text and no editor is
                    // open; the ask bar is not checked because a list rebuild does not touch it.
                    if (isOpen && !HasUnsentCardText && editingId == 0) RefreshQuestions();
                    nextHostCheck = 0f;
                };
            }
            if (Time.unscaledTime < nextRoomLook) return;
            nextRoomLook = Time.unscaledTime + 1f;
            var gm = SceneFind.First<GameManager>();
            string room = (gm != null && gm.CurrentRoomData != null) ? gm.CurrentRoomData.id : null;
            // A room change, including leaving to no room, clears the count and delays the first
            // poll by 3 seconds.
            if (room != watchedRoom)
            {
                watchedRoom = room;
                NewForHost = 0;
                nextHostCheck = Time.unscaledTime + 3f;
            }
            if (room == null || Time.unscaledTime < nextHostCheck) return;
            // Slow safety-net poll — the broadcast above is what keeps this feeling instant.
            nextHostCheck = Time.unscaledTime + 90f;
            CheckNewForHost();
        }

        // ----- rows -----
        private void PopulateQuestions(SupabaseClient.QuestionRow[] rows, bool keepEditing = false)
        {
            // The cache is replaced before any drawing, so Edit and Cancel redraw exactly these
            // rows.
            cachedRows = rows;
            openBoxes.Clear();
            // Only the Edit action passes keepEditing, so every other rebuild closes any inline
            // editor.
            if (!keepEditing) editingId = 0;
            // Iterating backwards destroys every existing child; the new cards are added after
            // this loop.
            for (int i = listContent.childCount - 1; i >= 0; i--)
                Destroy(listContent.GetChild(i).gameObject);

            if (rows == null || rows.Length == 0)
            {
                GlassKit.Label(listContent,
                               ownerView ? "No questions yet." : "No questions yet. Ask the host something!",
                               12f, GlassKit.Muted, GlassKit.Weight.Regular);
                return;
            }

            bool first = true;
            foreach (var q in rows)
            {
                var card = BuildQuestionCard(q);
                // The first card hides its top divider, so the list does not start with a stray
                // line.
                if (first && card != null) card.transform.Find("Line")?.gameObject.SetActive(false);
                first = false;
            }
        }

        /// <summary>
        /// Builds one card from top to bottom: the divider, then the question or its inline editor,
        /// then the answer or an answer box, then the meta row with its actions.
        /// </summary>
        private GameObject BuildQuestionCard(SupabaseClient.QuestionRow q)
        {
            // Interior row content 306 of 340: 1px line + 16 side padding and the
            // 17px scrollbar reserved by GlassKit.Scroll.
            var card = new GameObject("Question", typeof(RectTransform));
            card.transform.SetParent(listContent, false);
            var vl = CafeCanvasUI.AddVerticalLayout(card, 0, 0, 11, 10);
            vl.childControlHeight = true;
            vl.childForceExpandHeight = false;

            var line = new GameObject("Line", typeof(RectTransform));
            line.transform.SetParent(card.transform, false);
            var lineImg = line.AddComponent<Image>();
            lineImg.sprite = CafeCanvasUI.WhiteSprite;
            lineImg.color = GlassKit.Line;
            lineImg.raycastTarget = false;
            // ignoreLayout lets the line overlay the card's top edge instead of taking a row in
            // the vertical layout.
            line.AddComponent<LayoutElement>().ignoreLayout = true;
            var lineRect = line.GetComponent<RectTransform>();
            lineRect.anchorMin = new Vector2(0, 1); lineRect.anchorMax = new Vector2(1, 1);
            // With both anchors on the top edge, offsetMin y = -1 makes a strip 1 pixel high
            // spanning the full width.
            lineRect.pivot = new Vector2(0.5f, 1); lineRect.offsetMin = new Vector2(0, -1); lineRect.offsetMax = Vector2.zero;

            // Question text (or an inline editor for your own question)
            var supa = SupabaseClient.Instance;
            // The non-empty check stops a question with no user_id from matching a client whose
            // UserId is also empty.
            bool mine = supa != null && !string.IsNullOrEmpty(q.user_id) && q.user_id == supa.UserId;
            if (mine && editingId == q.id)
            {
                var bar = new GameObject("EditBar", typeof(RectTransform));
                bar.transform.SetParent(card.transform, false);
                var h = CafeCanvasUI.AddHorizontalLayout(bar, 8, false, false);
                h.childAlignment = TextAnchor.MiddleLeft;
                bar.AddComponent<LayoutElement>().preferredHeight = 36f;
                var (editBox, editInput) = GlassKit.InputField(bar.transform, "Edit your question (max 280)", 500, 14, 36f);
                GlassKit.CenterText(editInput);
                editInput.text = q.question;
                // The original text is recorded so an unchanged edit box does not count as unsent.
                openBoxes.Add((editInput, q.question ?? ""));
                var editLE = editBox.AddComponent<LayoutElement>();
                editLE.flexibleWidth = 1; editLE.preferredHeight = 36f; editLE.minWidth = 100;
                long capturedEdit = q.id;
                var (_, editSaveBtn, _) = GlassKit.Btn(bar.transform, "Save", () =>
                {
                    var newText = editInput.text.Trim();
                    if (string.IsNullOrEmpty(newText)) return;
                    // The 280-character limit is enforced here, although the edit field itself
                    // accepts up to 500 characters.
                    if (newText.Length > 280) { Toast("Questions are limited to 280 characters", null); return; }
                    // On success, RefreshQuestions rebuilds the list without keepEditing, which
                    // closes the editor.
                    SupabaseClient.Instance?.UpdateQuestion(capturedEdit, newText,
                        () => RefreshQuestions(), err => Toast("Edit failed", err));
                }, 'p', null, 36f);
                // Pressing Enter in the edit box runs the same handler as the Save button.
                editInput.onSubmit.AddListener(_ => editSaveBtn.onClick.Invoke());
                // Cancel redraws from the cached rows, dropping any typed edit without a discard
                // prompt.
                GlassKit.Btn(bar.transform, "Cancel", () => { editingId = 0; PopulateQuestions(cachedRows); }, 'g', null, 36f);
            }
            else
            {
                var qText = GlassKit.Label(card.transform, q.question ?? "", 13.5f, GlassKit.Text, GlassKit.Weight.SemiBold);
                qText.textWrappingMode = TextWrappingModes.Normal;
                qText.overflowMode = TextOverflowModes.Overflow;
                // The height is measured at the 306-pixel interior width and rounded up, so the
                // last wrapped line is not clipped.
                qText.gameObject.AddComponent<LayoutElement>().preferredHeight =
                    Mathf.Ceil(qText.GetPreferredValues(qText.text, 306f, 0f).y);
            }

            // Answer — amber border line beside the host's reply.
            bool hasAnswer = !string.IsNullOrEmpty(q.answer);
            // An answer is shown to everyone; an unanswered question gets an answer box only in
            // the host's view, and visitors see nothing in that slot.
            if (hasAnswer)
            {
                GlassKit.Spacer(card.transform, 5);
                var ansHolder = new GameObject("Answer", typeof(RectTransform));
                ansHolder.transform.SetParent(card.transform, false);
                var border = new GameObject("AmberLine", typeof(RectTransform));
                border.transform.SetParent(ansHolder.transform, false);
                var bImg = border.AddComponent<Image>();
                bImg.sprite = CafeCanvasUI.WhiteSprite; bImg.color = GlassKit.Amber; bImg.raycastTarget = false;
                var bRect = border.GetComponent<RectTransform>();
                bRect.anchorMin = new Vector2(0, 0); bRect.anchorMax = new Vector2(0, 1);
                // Anchored to the holder's left edge with offsetMax x = 2, the strip is 2 pixels
                // wide and full height.
                bRect.pivot = new Vector2(0, 0.5f); bRect.offsetMin = Vector2.zero; bRect.offsetMax = new Vector2(2, 0);
                var aText = GlassKit.Label(ansHolder.transform, q.answer, 13f, GlassKit.FromHex(201, 206, 224, 1), GlassKit.Weight.Regular);
                aText.textWrappingMode = TextWrappingModes.Normal;
                aText.overflowMode = TextOverflowModes.Overflow;
                var aRect = aText.rectTransform;
                CafeCanvasUI.StretchFill(aRect);
                // The text starts 12 pixels right of the strip, so its height is measured at 306 -
                // 12 = 294 pixels.
                aRect.offsetMin = new Vector2(12, 0);
                ansHolder.AddComponent<LayoutElement>().preferredHeight =
                    Mathf.Ceil(aText.GetPreferredValues(q.answer, 306f - 12f, 0f).y);
            }
            else if (ownerView)
            {
                GlassKit.Spacer(card.transform, 8);
                var bar = new GameObject("AnswerBar", typeof(RectTransform));
                bar.transform.SetParent(card.transform, false);
                var h = CafeCanvasUI.AddHorizontalLayout(bar, 8, false, false);
                h.childAlignment = TextAnchor.MiddleLeft;
                bar.AddComponent<LayoutElement>().preferredHeight = 36f;
                var (ansBox, input) = GlassKit.InputField(bar.transform, "Write an answer...", 500, 14, 36f);
                GlassKit.CenterText(input);
                openBoxes.Add((input, ""));
                var le = ansBox.AddComponent<LayoutElement>();
                le.flexibleWidth = 1; le.preferredHeight = 36f; le.minWidth = 100;
                long captured = q.id;
                var (_, answerBtn, _) = GlassKit.Btn(bar.transform, "Answer", () =>
                {
                    string a = input.text.Trim();
                    if (string.IsNullOrEmpty(a)) return;
                    // The guest check comes after the empty check, so tapping with nothing typed
                    // does nothing at all.
                    if (GuestGate.Block("answer questions")) return;
                    input.text = "";
                    // On success, the host's board refreshes and the broadcast makes visitors'
                    // boards pick up the answer.
                    SupabaseClient.Instance?.AnswerQuestion(captured, a, () => { RefreshQuestions(); NudgeRoom(); },
                        err => Toast("Answer failed", err));
                }, 'c', null, 36f);
                input.onSubmit.AddListener(_ => answerBtn.onClick.Invoke());
            }

            GlassKit.Spacer(card.transform, 4);

            // Meta row: timer + author, then Edit/Delete for your own.
            var metaRow = new GameObject("Meta", typeof(RectTransform));
            metaRow.transform.SetParent(card.transform, false);
            metaRow.AddComponent<LayoutElement>().preferredHeight = 18f;
            var mh = CafeCanvasUI.AddHorizontalLayout(metaRow, 2, false, false);
            mh.childAlignment = TextAnchor.MiddleLeft;
            // For example, an unanswered question seen by a visitor four minutes after it was
            // posted reads "name · 4m ago · waiting for the host".
            string meta = q.user_name + " \u00b7 " + FormatTime(q.created_at)
                        + (q.via_keeper ? " \u00b7 via keeper" : "")
                        + (!hasAnswer && !ownerView ? " \u00b7 waiting for the host" : "")
                        + (q.hidden ? " \u00b7 hidden from visitors" : "");
            // Hidden questions are dimmed to 45% opacity across the whole card.
            if (q.hidden) card.AddComponent<CanvasGroup>().alpha = 0.45f;
            var metaLabel = GlassKit.Label(metaRow.transform, meta, 11.5f, GlassKit.Faint, GlassKit.Weight.Regular);
            metaLabel.textWrappingMode = TextWrappingModes.NoWrap;
            var metaLE = metaLabel.gameObject.AddComponent<LayoutElement>();
            metaLE.flexibleWidth = 1; metaLE.preferredHeight = 14f;

            // The host's moderation tool — a hidden question is gone from
            // visitors' boards on the next refresh; the host still sees it dimmed.
            if (ownerView)
            {
                long captured = q.id;
                bool nowHidden = q.hidden;
                // The new hidden state passed in is !nowHidden, so the button reads Show on a
                // hidden question and Hide on a visible one.
                MetaAction(metaRow.transform, nowHidden ? "Show" : "Hide", GlassKit.Muted,
                    () => SupabaseClient.Instance?.HideQuestion(captured, () => { RefreshQuestions(); NudgeRoom(); },
                                       err => Toast("Hide failed", err), !nowHidden));
            }

            // Edit and Delete appear only on the caller's own questions, and not on the one
            // currently shown as an editor.
            if (mine && editingId != q.id)
            {
                long capturedEdit = q.id;
                MetaAction(metaRow.transform, "Edit", GlassKit.AmberHover, () =>
                {
                    editingId = capturedEdit;
                    // The redraw keeps editingId but rebuilds every card, so text typed in other
                    // cards' boxes is lost.
                    PopulateQuestions(cachedRows, keepEditing: true);
                });
                long capturedDel = q.id;
                MetaAction(metaRow.transform, "Delete", GlassKit.ErrorText, () =>
                {
                    // The delete runs immediately without a confirmation step, and the list
                    // refreshes on success.
                    SupabaseClient.Instance?.DeleteQuestion(capturedDel,
                        () => RefreshQuestions(), err => Toast("Delete failed", err));
                });
            }

            return card;
        }

        /// <summary>
        /// Builds a compact text button with a clear sprite at rest and a chip sprite when hovered
        /// or pressed.
        /// </summary>
        private static void MetaAction(Transform parent, string text, Color color, UnityEngine.Events.UnityAction onClick)
        {
            var (go, btn, label) = GlassKit.SecondaryButton(parent, text, onClick, color, 18f);
            GlassStyle.SetSize(label, 11.5f);
            label.rectTransform.offsetMin = new Vector2(6, 0);
            label.rectTransform.offsetMax = new Vector2(-6, 0);
            btn.image.sprite = GlassKit.ClearSprite;
            var ss = btn.spriteState;
            ss.highlightedSprite = GlassKit.Chip8Sprite;
            ss.pressedSprite = GlassKit.Chip8Sprite;
            btn.spriteState = ss;
            var le = go.AddComponent<LayoutElement>();
            // The width is the label's width plus 12 pixels of padding (6 per side); a label 30
            // pixels wide gives 42.
            le.preferredWidth = le.minWidth = 12f + Mathf.Ceil(label.GetPreferredValues(text).x);
            le.preferredHeight = 18f;
        }

        // ----- ask -----
        private void AskQuestion()
        {
            if (askInput == null) return;
            if (GuestGate.Block("ask a question")) return;
            string text = askInput.text.Trim();
            if (string.IsNullOrEmpty(text)) return;
            if (text.Length > 280) { Toast("Questions are limited to 280 characters", null); return; }
            var gm = SceneFind.First<GameManager>();
            var supa = SupabaseClient.Instance;
            if (gm == null || supa == null || gm.CurrentRoomData == null) return;
            askInput.text = "";
            supa.PostQuestion(gm.CurrentRoomData.id, text, () => { RefreshQuestions(); NudgeRoom(); },
                err =>
                {
                    // The daily limit is recognised by a case-insensitive substring of the error
                    // text; in that case only the friendly message is shown, without the raw
                    // error.
                    bool limit = err != null && err.IndexOf("daily question limit reached", StringComparison.OrdinalIgnoreCase) >= 0;
                    Toast(limit ? "Daily limit reached (5 questions per day)" : "Could not post question",
                          limit ? null : GetErrorMessage(err));
                });
        }

        /// <summary>
        /// When the error contains a '{', the text from there on is parsed as JSON and its message
        /// field is used. For example, 400 {"message":"x"} gives "x". A parse failure or a missing
        /// message returns the raw string.
        /// </summary>
        private static string GetErrorMessage(string error)
        {
            if (string.IsNullOrEmpty(error)) return null;
            int jsonStart = error.IndexOf('{');
            if (jsonStart >= 0)
            {
                try
                {
                    var resp = JsonUtility.FromJson<NetworkErrorResponse>(error.Substring(jsonStart));
                    if (!string.IsNullOrEmpty(resp?.message)) return resp.message;
                }
                catch (Exception) { }
            }
            return error;
        }

        [Serializable] private class NetworkErrorResponse { public string message; }

        private void Toast(string subtitle, string err)
        {
            var t = SceneFind.First<ToastNotificationUI>();
            if (t == null) return;
            // The reason is cut to its first 60 characters, so long server errors fit in the
            // toast.
            string reason = string.IsNullOrEmpty(err) ? "" : (err.Length > 60 ? err.Substring(0, 60) : err);
            string line = string.IsNullOrEmpty(reason) ? subtitle : subtitle + ": " + reason;
            t.ShowToast("message-circle", "Q&A", line, new Color(0.9f, 0.55f, 0.25f));
        }

        // "4m ago" / "2h ago" / "3d ago" for recent, else a short date
        internal static string FormatTime(string isoTime)
        {
            if (string.IsNullOrEmpty(isoTime)) return "";
            // AssumeUniversal treats a string without an offset as UTC, and AdjustToUniversal
            // returns the result in UTC, so subtracting it from UtcNow compares like with like.
            if (DateTime.TryParse(isoTime, CultureInfo.InvariantCulture,
                                   DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var when))
            {
                var span = DateTime.UtcNow - when;
                // A timestamp in the future gives a negative span, which also lands here as "just
                // now".
                if (span.TotalMinutes < 1) return "just now";
                if (span.TotalHours < 1) return $"{(int)span.TotalMinutes}m ago";
                // For example, 90 minutes gives TotalHours = 1.5, which is below one day, so the
                // result is "1h ago".
                if (span.TotalDays < 1) return $"{(int)span.TotalHours}h ago";
                if (span.TotalDays < 30) return $"{(int)span.TotalDays}d ago";
                // At 30 days or more, the short date uses the current culture's month
                // abbreviation.
                return when.ToString("MMM d");
            }
            // Strings that fail to parse show no time at all.
            return "";
        }

        // ----- UI build -----

        private void BuildUI()
        {
            var root = GetComponent<RectTransform>();
            CafeCanvasUI.StretchFill(root);
            // The CanvasGroup is created here, which is why Start and ShowForTest touch
            // canvasGroup only after BuildUI has run.
            canvasGroup = gameObject.AddComponent<CanvasGroup>();

            const float W = 340f, H = 462f;
            var (panel, _, panelRect) = GlassKit.Panel(transform, "QABoardPanel", W, H);
            CafeCanvasUI.DockToSide(panelRect, W, H);

            // Drag from the header; X closes.
            var (header, _, _) = GlassKit.Header(panel, "Q&A", () => RequestClose());
            CafeCanvasUI.MakeDraggable(header, panelRect, "ui_pos_qaboard");

            // Content — between header and composer.
            var content = new GameObject("Content", typeof(RectTransform));
            content.transform.SetParent(panel.transform, false);
            var contentRect = content.GetComponent<RectTransform>();
            contentRect.anchorMin = Vector2.zero; contentRect.anchorMax = Vector2.one;
            // The content area leaves 45 pixels at the top for the header, 70 at the bottom for
            // the composer, and 1 pixel on each side.
            contentRect.offsetMin = new Vector2(1, 70); contentRect.offsetMax = new Vector2(-1, -45);

            var (_, _, contentScroll) = GlassKit.Scroll(content.transform, "Scroll");
            var vl = CafeCanvasUI.AddVerticalLayout(contentScroll.gameObject, 16, 16, 2, 12);
            vl.childControlHeight = true;
            vl.childForceExpandHeight = false;
            // Cards and the empty-state label are parented to this scroll content, and
            // PopulateQuestions clears it.
            listContent = contentScroll;

            // Composer — tight against the panel's bottom edge.
            inputBar = GlassKit.Footer(panel);
            inputBar.name = "InputBar";
            // The ask field is capped at 280 characters, the same limit AskQuestion checks.
            var (askBox, inputObj) = GlassKit.InputField(inputBar.transform, "Ask the host something", 280, 14, 36f);
            askInput = GlassKit.CenterText(inputObj);
            var askLE = askBox.AddComponent<LayoutElement>();
            askLE.flexibleWidth = 1; askLE.preferredHeight = 36f; askLE.minWidth = 120;
            GlassKit.Btn(inputBar.transform, "Ask", AskQuestion, 'p', "kit-send", 36f);
            inputObj.onSubmit.AddListener(_ => AskQuestion());
        }

        // ----- Visual-QA test hook -----
        /// <summary>Shows the board populated with the given rows
        /// (ownerView: the host's view with input boxes). Test-only path.</summary>
        public void ShowForTest(SupabaseClient.QuestionRow[] rows, bool ownerViewTest)
        {
            // Builds the UI if Start has not run yet, sets the alpha directly instead of fading,
            // and takes ownerView from the caller instead of GameManager.
            if (canvasGroup == null) BuildUI();
            isOpen = true;
            canvasGroup.interactable = true;
            canvasGroup.blocksRaycasts = true;
            canvasGroup.alpha = 1f;
            ownerView = ownerViewTest;
            inputBar.SetActive(true);
            PopulateQuestions(rows);
        }
    }
}
