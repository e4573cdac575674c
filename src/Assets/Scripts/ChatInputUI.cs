/*
 * Builds and drives the chat bar at the bottom of the screen: a glass pill holding an emote
 * button, the text field, a room-history button and a send button, plus three floating children of
 * the parent canvas (a mention/story autocomplete panel, a "back to live chat" pill and a
 * pending-story pill). Each text change goes through OnTextChanged, which sends a throttled
 * "[typing]" signal and looks for an @ token ending at the caret to fill the autocomplete from
 * news items and remote player names. Picking a row either inserts an @name or stages a story
 * share through NewsFeed. Enter and the send button reach DoSend, which applies a cooldown and a
 * client token bucket, handles /debug and chat commands, runs the word filter, then creates the
 * local bubble and sends over MultiplayerManager. A static instance set in Start lets the static
 * helpers focus the box, show the refusal hint and report the bar's screen position; before Start
 * they fall back or do nothing.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using NorsaVia.Character;
using NorsaVia.Network;
using NorsaVia.Player;
using NorsaVia.Progression;
using NorsaVia.Social;
using NorsaVia.UI;
using CoreUI = NorsaVia.UI.CafeCanvasUI;

namespace NorsaVia.Chat
{
    /// <summary>
    /// Typing textbox at the bottom of the screen.  Press Enter to send, Escape to close the mention list.
    /// </summary>
    public class ChatInputUI : MonoBehaviour
    {
        /// <summary>
        /// Supplies bubbles, the history panel and the stack reset; DoSend returns without sending
        /// while it is null.
        /// </summary>
        [SerializeField] private ChatManager chatManager;
        [SerializeField] private Player.PlayerController playerController;
        /// <summary>
        /// Bubble name used only when SupabaseClient has no non-empty UserName.
        /// </summary>
        [SerializeField] private string playerName = "Player";

        /// <summary>
        /// Looked up lazily on first use by LateUpdate, OnTextChanged and DoSend, then cached.
        /// </summary>
        private MultiplayerManager multiplayerManager;
        private TMP_InputField inputField;
        /// <summary>
        /// Row objects of the open autocomplete list; row i matches combined index i, and
        /// ClearAutocompleteRows destroys and empties them.
        /// </summary>
        private readonly List<GameObject> autocompleteRows = new List<GameObject>();
        private GameObject autocompletePanel;
        private RectTransform autocompleteRt;
        /// <summary>
        /// Combined index puts stories first, then names: with 2 stories and 3 names, indices 0–1
        /// are stories and 2–4 map to autocompleteNames[index - 2].
        /// </summary>
        private readonly List<string> autocompleteNames = new List<string>();
        private readonly List<NewsFeed.Item> autocompleteStories = new List<NewsFeed.Item>();
        private Image sendBgImg;
        private Image sendIconImg;
        /// <summary>
        /// Highlighted row; reset to 0 on every rebuild and clamped by the arrow keys to
        /// 0..AutoCount-1.
        /// </summary>
        private int autocompleteIndex;
        private bool autocompleteVisible;
        /// <summary>
        /// Index of the @ that starts the token being completed; PickAutocomplete and InsertMention
        /// replace text from here to the caret.
        /// </summary>
        private int mentionStartPos;
        /// <summary>
        /// Frame of the last pick, so a Return that both picks a row and reaches a send path in the
        /// same frame does not also send; -1 never matches a real frame.
        /// </summary>
        private int autocompletePickFrame = -1;
        /// <summary>
        /// Starts at -10 so the first keystroke is already more than 4 s past it and signals at
        /// once; shared by OnTextChanged and LateUpdate so neither repeats the other within 4 s.
        /// </summary>
        private float lastTypingSignal = -10f;
        /// <summary>
        /// Compared against scaled Time.time, unlike the bucket and hints, which use unscaled time.
        /// </summary>
        private float lastSendTime;
        private const float SEND_COOLDOWN = 0.5f;
        private static ChatInputUI instance;

        /// <summary>
        /// The bucket starts full, so up to six sends pass before refill matters.
        /// </summary>
        private float bucketTokens = BucketSize;

        // Client mirror of the server token bucket: locally you learn to wait
        // instead of being silently dropped.
        private float bucketHintAt = -10f;
        /// <summary>
        /// Created once by ShowHint and reused; Update hides it once unscaled time passes
        /// refusedHintUntil.
        /// </summary>
        private GameObject refusedHint;
        private float refusedHintUntil;

        /// <summary>
        /// Visible only while NewsFeed.PendingShare is non-null.
        /// </summary>
        private GameObject sharePill;
        private TextMeshProUGUI sharePillLabel;
        /// <summary>
        /// Same height as BackPillY and the refusal hint, so these pills share one slot above the
        /// bar.
        /// </summary>
        private const float SharePillY = 66f;

        // Back-to-live-chat pill, same glass language as the story pill.
        private CanvasGroup backPill;
        private RectTransform backPillRt;
        /// <summary>
        /// Animation progress 0..1 of the back pill, advanced by UpdateBackPill.
        /// </summary>
        private float backPillT;
        private const float BackPillY = 66f;
        private const float BackPillHeight = 30f;
        /// <summary>
        /// Cap on story rows per list; room names are not capped.
        /// </summary>
        private const int MaxStoryRows = 5;

        // CLIENT bucket MIRROR. Not a guard: the server's bucket is the contract. This only
        // answers a real player nicely.
        private float chatReportAt = -100f;
        /// <summary>
        /// Sends counted since the last analytics event, reported in batches by DoSend.
        /// </summary>
        private int chatsSinceReport;
        /// <summary>
        /// Shared four-corner buffer for GetWorldCorners, which fills bottom-left, top-left,
        /// top-right, bottom-right; TopScreenY reads index 1.
        /// </summary>
        private static readonly Vector3[] cornerBuffer = new Vector3[4];
        /// <summary>
        /// Six tokens, one regained per two seconds: an empty bucket holds 1.5 tokens after 3 s.
        /// </summary>
        private const float BucketSize = 6f, BucketRefillSeconds = 2f;
        /// <summary>
        /// Unscaled time of the last refill; starts at 0, so the first send refills from game start
        /// and is capped at BucketSize.
        /// </summary>
        private float bucketAt;

        /// <summary>
        /// Total selectable rows; stories occupy the first indices.
        /// </summary>
        private int AutoCount => autocompleteStories.Count + autocompleteNames.Count;

        void Start()
        {
            // Assigned before BuildUI so the static helpers can reach this component as soon as
            // the UI exists.
            instance = this;
            BuildUI();
            NewsFeed.PendingShareChanged += OnPendingShareChanged;
            // Called here, before any send path reaches WordFilter.IsBlocked.
            WordFilter.EnsureLoaded();
        }

        void OnDestroy()
        {
            // PendingShareChanged is static, so the handler must be removed or the event keeps
            // calling this destroyed component.
            NewsFeed.PendingShareChanged -= OnPendingShareChanged;
        }

        /// <summary>Puts the caret in the input box: call when a valid target is selected.</summary>
        public static void FocusInput()
        {
            // Does nothing before Start has run or if the field was never built.
            if (instance != null && instance.inputField != null) instance.inputField.ActivateInputField();
        }

        /// <summary>Shows the "not quite right" hint near the input box.</summary>
        public static void ShowRefusedHint()
        {
            // Without an instance the refusal is shown as a toast found in the scene instead of
            // the inline hint.
            if (instance != null) instance.ShowHint();
            else FindFirstObjectByType<ToastNotificationUI>()
                ?.ShowToast("!", "Not sent", "That message was not sent. Please keep it friendly.", new Color(0.85f, 0.65f, 0.2f));
        }

        /// <summary>
        /// Builds the hint once under the parent canvas and reuses it; does nothing without a
        /// Canvas parent. Each call pushes the hide time to 4 s from now.
        /// </summary>
        private void ShowHint()
        {
            Canvas canvas = GetComponentInParent<Canvas>();
            if (canvas == null) return;
            if (refusedHint == null)
            {
                refusedHint = new GameObject("ChatRefusedHint", typeof(RectTransform));
                refusedHint.transform.SetParent(canvas.transform, false);
                RectTransform hr = refusedHint.GetComponent<RectTransform>();
                hr.anchorMin = hr.anchorMax = new Vector2(0.5f, 0f);
                hr.pivot = new Vector2(0.5f, 0f);
                hr.anchoredPosition = new Vector2(0f, BackPillY);
                hr.sizeDelta = new Vector2(340f, BackPillHeight);
                MidnightGlassUI.GlassFill(hr, 10).raycastTarget = false;
                TextMeshProUGUI text = GlassKit.Label(refusedHint.transform,
                    "That message was not sent. Please keep it friendly.", 13f, GlassKit.Text);
                text.alignment = TextAlignmentOptions.Center;
                text.raycastTarget = false;
                CoreUI.StretchFill(text.GetComponent<RectTransform>());
            }
            // Moved to the last sibling so it draws above canvas children added after it was
            // built.
            refusedHint.transform.SetAsLastSibling();
            refusedHint.SetActive(true);
            // Unscaled time, so the hint still expires while timeScale is 0.
            refusedHintUntil = Time.unscaledTime + 4f;
        }

        /// <summary>Console hook for the self harness: fake typing + Enter.
        /// Sends through the same path as the input box, or refuses inline.</summary>
        public static string TestSend(string text, bool bypassCheck)
        {
            // Finds its collaborators by scene search instead of using instance, and returns a
            // result string: "no multiplayer or player", "refused-client" or "sent". Cooldown,
            // token bucket, commands and the local bubble belong to DoSend and are not applied
            // here; bypassCheck skips only the client word filter.
            MultiplayerManager mm = FindFirstObjectByType<MultiplayerManager>();
            PlayerController pc = FindFirstObjectByType<PlayerController>();
            if (mm == null || pc == null) return "no multiplayer or player";
            if (!bypassCheck && WordFilter.IsBlocked(text))
            {
                WordFilter.LastResult = "refused-client";
                ShowRefusedHint();
                return WordFilter.LastResult;
            }
            WordFilter.LastResult = "sent";
            mm.SendChatMessage(text, pc.CurrentPosition);
            return WordFilter.LastResult;
        }

        private void BuildUI()
        {
            // Anchors the bar at bottom centre, 360×44, 14 units above the edge;
            // BuildAutocompletePanel's -180 offset depends on this 360 width.
            RectTransform rt = GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(0.5f, 0f);
            rt.anchorMax = new Vector2(0.5f, 0f);
            rt.pivot = new Vector2(0.5f, 0f);
            rt.sizeDelta = new Vector2(360f, 44f);
            rt.anchoredPosition = new Vector2(0f, 14f);

            // Glass pill: cool shadow, frosted fill.
            GameObject shadow = new GameObject("Shadow", typeof(RectTransform));
            shadow.transform.SetParent(transform, false);
            RectTransform shadowRt = shadow.GetComponent<RectTransform>();
            CoreUI.StretchFill(shadowRt);
            // The shadow reaches 20 units past every edge; ignoreLayout keeps the horizontal
            // layout from sizing or placing it.
            shadowRt.offsetMin = new Vector2(-20f, -20f);
            shadowRt.offsetMax = new Vector2(20f, 20f);
            Image shadowImg = shadow.AddComponent<Image>();
            shadowImg.sprite = GlassKit.ShadowBarSprite;
            shadowImg.type = Image.Type.Sliced;
            shadowImg.raycastTarget = false;
            shadow.AddComponent<LayoutElement>().ignoreLayout = true;

            GameObject fill = new GameObject("Fill", typeof(RectTransform));
            fill.transform.SetParent(transform, false);
            RectTransform fillRt = fill.GetComponent<RectTransform>();
            CoreUI.StretchFill(fillRt);
            MidnightGlassUI.GlassFill(fillRt, 14, false);
            // Shadow and fill are ignored by the layout, so the row lays out only the controls
            // added after them, in child order.
            fill.AddComponent<LayoutElement>().ignoreLayout = true;

            HorizontalLayoutGroup row = CoreUI.AddHorizontalLayout(gameObject, 6f, childForceHeight: true);
            row.padding = new RectOffset(6, 5, 5, 5);

            (GameObject smileBtn, Button _, Image _) = GlassKit.IconButton(transform, "kit-smile",
                () => EmotePickerToggle(), 34f, "Emotes");
            LayoutElement smileLE = smileBtn.AddComponent<LayoutElement>();
            smileLE.preferredWidth = 34f;

            // Only place where real emoji are allowed: anywhere they can be
            // TYPED, one deliberately typed emoji renders.
            (GameObject inputGO, TMP_InputField field) = GlassKit.InputField(transform,
                "Say something…", 140, 14, 34f, true);
            // inputField is assigned here; Update and LateUpdate do nothing until it is set.
            inputField = field;
            LayoutElement inputLE = inputGO.AddComponent<LayoutElement>();
            inputLE.flexibleWidth = 1f;
            inputLE.preferredHeight = 34f;
            // Turns :shortcode into the emoji as the box is filled.
            inputGO.AddComponent<EmojiInputConverter>().Attach(inputField);

            GameObject historyGO = new GameObject("RoomChatHistory", typeof(RectTransform));
            historyGO.transform.SetParent(transform, false);
            RoomChatHistoryUI history = historyGO.AddComponent<RoomChatHistoryUI>();
            history.Initialize(chatManager);
            (GameObject historyBtn, Button _, Image _) = GlassKit.IconButton(transform, "calendar",
                history.Toggle, 34f, "Room chat history");
            LayoutElement historyLE = historyBtn.AddComponent<LayoutElement>();
            historyLE.preferredWidth = 34f;

            // With the list open, Enter picks the highlighted row instead of sending. When closed,
            // the send is skipped if a pick already happened this frame. Refocusing keeps the
            // caret in the box after submit.
            inputField.onSubmit.AddListener(_ =>
            {
                if (autocompleteVisible)
                {
                    if (AutoCount > 0) PickAutocomplete(autocompleteIndex);
                    inputField.ActivateInputField();
                }
                else
                {
                    if (CanSend() && autocompletePickFrame != Time.frameCount) DoSend();
                    inputField.ActivateInputField();
                }
            });
            // OnTextChanged is removed around programmatic edits in PickAutocomplete and
            // InsertMention; the send-state listener below stays attached, so the tint also
            // follows those edits.
            inputField.onValueChanged.AddListener(OnTextChanged);
            inputField.onValueChanged.AddListener(_ => UpdateSendState(inputField.text));

            (GameObject sendGO, Button sendButton, Image sendIcon) = GlassKit.SolidIconButton(transform, "kit-send",
                () =>
                {
                    if (CanSend()) DoSend();
                    inputField.ActivateInputField();
                }, 34f, "Send");
            sendIcon.GetComponent<RectTransform>().sizeDelta = new Vector2(16f, 16f);
            LayoutElement sendLE = sendGO.AddComponent<LayoutElement>();
            sendLE.preferredWidth = 34f;
            // Send-state styling tints the button's own backdrop art (pale grey
            // cream when idle, indigo when armed) instead of a flat box.
            sendBgImg = sendButton.targetGraphic as Image;
            sendIconImg = sendIcon;
            // Starts in the idle style because the box is empty.
            UpdateSendState("");

            // Each of these returns without building when there is no Canvas parent, leaving its
            // field null.
            BuildAutocompletePanel();
            BuildBackPill();
            BuildSharePill();
        }

        /// <summary>
        /// Whitespace-only text does not count, but a staged story alone makes the message
        /// sendable.
        /// </summary>
        private bool CanSend() =>
            !string.IsNullOrEmpty(inputField.text.Trim()) || NewsFeed.PendingShare != null;

        /// <summary>
        /// The pill stays hidden until OnPendingShareChanged sees a staged story; its X button
        /// calls NewsFeed.ClearShare.
        /// </summary>
        private void BuildSharePill()
        {
            Canvas canvas = GetComponentInParent<Canvas>();
            if (canvas == null) return;
            sharePill = new GameObject("StoryPill", typeof(RectTransform));
            sharePill.transform.SetParent(canvas.transform, false);
            RectTransform rt = sharePill.GetComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0f);
            rt.pivot = new Vector2(0.5f, 0f);
            rt.anchoredPosition = new Vector2(0f, SharePillY);
            rt.sizeDelta = new Vector2(344f, 32f);
            MidnightGlassUI.GlassFill(rt, 10).raycastTarget = false;

            HorizontalLayoutGroup row = CoreUI.AddHorizontalLayout(sharePill, 4f, childForceHeight: true);
            row.padding = new RectOffset(12, 3, 2, 2);

            sharePillLabel = GlassKit.Label(sharePill.transform, "", 12.5f, GlassKit.Amber, GlassKit.Weight.SemiBold);
            sharePillLabel.alignment = TextAlignmentOptions.Left;
            sharePillLabel.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;

            LayoutElement xLE = GlassKit.IconButton(sharePill.transform, "kit-x",
                NewsFeed.ClearShare, 26f, "Do not share", true, null, null, false, 14f).Item1.AddComponent<LayoutElement>();
            xLE.preferredWidth = 26f;
            xLE.preferredHeight = 26f;
            sharePill.SetActive(false);
        }

        /// <summary>
        /// Shows or hides the story pill, refreshes the send tint and focuses the box whenever a
        /// story is staged.
        /// </summary>
        private void OnPendingShareChanged()
        {
            var pending = NewsFeed.PendingShare;
            if (sharePill != null)
            {
                sharePill.SetActive(pending != null);
                if (pending != null)
                {
                    sharePillLabel.text = $"Sharing: {StoryRef.ChipText(pending, 36)}";
                    // Brought to the front so it draws above the back pill and hint, which share
                    // its position.
                    sharePill.transform.SetAsLastSibling();
                }
            }
            // The send tint reflects "Enter sends a story".
            if (inputField != null) UpdateSendState(inputField.text);
            if (pending != null && inputField != null) inputField.ActivateInputField();
        }

        /// <summary>The input box's top edge, in screen pixels.</summary>
        public static float TopScreenY
        {
            get
            {
                // 70 is returned when no instance exists.
                if (instance == null) return 70f;
                instance.GetComponent<RectTransform>().GetWorldCorners(cornerBuffer);
                Canvas canvas = instance.GetComponentInParent<Canvas>();
                float y = cornerBuffer[1].y;
                // On an overlay canvas world corners are already screen pixels; otherwise the
                // top-left corner is projected through the canvas camera.
                if (canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
                    && canvas.worldCamera != null)
                    y = canvas.worldCamera.WorldToScreenPoint(cornerBuffer[1]).y;
                return y;
            }
        }

        /// <summary>Screen y (px) above the input box where stacked elements may start.</summary>
        public static float StackFloorScreenY
        {
            get
            {
                // The 46-unit gap is multiplied by the bar's world scale: with TopScreenY 58 and
                // scale 2 the floor is 58 + 92 = 150.
                float scale = instance != null ? instance.transform.lossyScale.x : 1f;
                return TopScreenY + 46f * scale;
            }
        }

        /// <summary>
        /// Starts fully transparent, non-interactive and inactive; UpdateBackPill reveals it. Its
        /// button asks chatManager to reset the stack.
        /// </summary>
        private void BuildBackPill()
        {
            Canvas canvas = GetComponentInParent<Canvas>();
            if (canvas == null) return;
            GameObject go = new GameObject("BackToLiveChat", typeof(RectTransform), typeof(CanvasGroup));
            go.transform.SetParent(canvas.transform, false);
            backPillRt = go.GetComponent<RectTransform>();
            backPillRt.anchorMin = backPillRt.anchorMax = new Vector2(0.5f, 0f);
            backPillRt.pivot = new Vector2(0.5f, 0f);
            backPillRt.anchoredPosition = new Vector2(0f, BackPillY);
            backPillRt.sizeDelta = new Vector2(150f, BackPillHeight);
            MidnightGlassUI.GlassFill(backPillRt, 15).raycastTarget = false;
            (GameObject backGO, Button _) = GlassKit.SecondaryButton(go.transform, "Back to live chat",
                () => { if (chatManager != null) chatManager.ResetStack(); }, GlassKit.Text, BackPillHeight);
            CoreUI.StretchFill(backGO.GetComponent<RectTransform>());
            backPill = go.GetComponent<CanvasGroup>();
            backPill.alpha = 0f;
            backPill.interactable = false;
            backPill.blocksRaycasts = false;
            go.SetActive(false);
        }

        /// <summary>Is the "back to the live chat" pill floating up right now: other
        /// pills avoid it.</summary>
        public static bool BackPillVisible => instance != null && instance.backPillT > 0.5f;

        private void UpdateBackPill()
        {
            if (backPill == null) return;
            // Wanted only while chatManager reports StackOffsetActive.
            bool want = chatManager != null && chatManager.StackOffsetActive;
            // Slow rise, then a faster fall on collapse.
            float next = Mathf.MoveTowards(backPillT, want ? 1f : 0f,
                Time.unscaledDeltaTime / (want ? 0.2f : 0.16f));
            // Returns early once settled, so an idle pill costs no UI writes.
            if (next == backPillT) return;
            backPillT = next;
            // Cubic ease-out: at backPillT 0.5, eased is 1 - 0.5³ = 0.875, so the pill sits 8 ×
            // 0.125 = 1 unit below its rest height.
            float eased = 1f - Mathf.Pow(1f - backPillT, 3f);
            bool active = backPillT > 0.001f;
            if (backPill.gameObject.activeSelf != active) backPill.gameObject.SetActive(active);
            backPill.alpha = eased;
            backPillRt.anchoredPosition = new Vector2(0f, BackPillY - 8f * (1f - eased));
            // Clicks are taken only past the halfway mark and while still wanted, so a collapsing
            // pill stops blocking input at once.
            bool engaged = backPillT > 0.5f && want;
            backPill.interactable = engaged;
            backPill.blocksRaycasts = engaged;
        }

        private void EmotePickerToggle()
        {
            // Searches the scene on every click; does nothing if no picker exists.
            EmotePickerUI picker = FindFirstObjectByType<EmotePickerUI>();
            if (picker != null) picker.Toggle();
        }

        private void BuildAutocompletePanel()
        {
            Canvas canvas = GetComponentInParent<Canvas>();
            if (canvas == null) return;
            autocompletePanel = new GameObject("MentionAutocomplete", typeof(RectTransform));
            autocompletePanel.transform.SetParent(canvas.transform, false);
            autocompleteRt = autocompletePanel.GetComponent<RectTransform>();
            // Left edge aligned with the input box's left edge; grows upward.
            autocompleteRt.anchorMin = new Vector2(0.5f, 0f);
            autocompleteRt.anchorMax = new Vector2(0.5f, 0f);
            autocompleteRt.pivot = new Vector2(0f, 0f);
            // -180 is half of the bar's 360 width, putting the pivot on the bar's left edge;
            // height starts at 0 and ShowAutocomplete sets it.
            autocompleteRt.anchoredPosition = new Vector2(-180f, 62f);
            autocompleteRt.sizeDelta = new Vector2(360f, 0f);

            MidnightGlassUI.GlassFill(autocompleteRt, 10);

            VerticalLayoutGroup vlg = autocompletePanel.AddComponent<VerticalLayoutGroup>();
            vlg.padding = new RectOffset(6, 6, 4, 4);
            vlg.spacing = 2f;
            vlg.childForceExpandWidth = true;
            vlg.childForceExpandHeight = false;
            autocompletePanel.SetActive(false);
        }

        void Update()
        {
            if (inputField == null) return;

            // Plain Enter is the send shortcut. Combo modifiers are app shortcuts, leave
            // those alone; only a bare Enter is claimed, and not while another field wants it.
            if (Input.GetKeyDown(KeyCode.Return))
            {
                // A Return held with Ctrl or Alt ends the whole Update for that frame, so the back
                // pill, hint timeout and list keys also wait a frame.
                bool combo = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl) ||
                             Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
                if (combo) return;
            }

            UpdateBackPill();

            if (refusedHint != null && refusedHint.activeSelf && Time.unscaledTime > refusedHintUntil)
                refusedHint.SetActive(false);

            // List keys are handled only while the list is open and the field has focus.
            if (autocompleteVisible && inputField.isFocused)
            {
                if (Input.GetKeyDown(KeyCode.UpArrow))
                {
                    autocompleteIndex = Mathf.Max(0, autocompleteIndex - 1);
                    HighlightRow(autocompleteIndex);
                }
                else if (Input.GetKeyDown(KeyCode.DownArrow))
                {
                    autocompleteIndex = Mathf.Min(AutoCount - 1, autocompleteIndex + 1);
                    HighlightRow(autocompleteIndex);
                }
                else if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
                {
                    // onSubmit may handle the same Return; the first pick hides the list, and the
                    // pick frame stops the other path from sending.
                    if (AutoCount > 0) PickAutocomplete(autocompleteIndex);
                }
                else if (Input.GetKeyDown(KeyCode.Escape))
                {
                    HideAutocomplete();
                }
                else if (Input.GetKeyDown(KeyCode.Tab))
                {
                    // Tab shouldn't insert anything; just pick
                    if (AutoCount > 0) PickAutocomplete(autocompleteIndex);
                }
            }
            else if (Input.GetKeyDown(KeyCode.Return))
            {
                // Focused field sends; otherwise a bare Enter moves focus into the chat box unless
                // another text field is selected.
                if (inputField.isFocused)
                {
                    if (CanSend() && autocompletePickFrame != Time.frameCount) DoSend();
                    inputField.ActivateInputField();
                }
                else if (!OtherTextFieldSelected())
                {
                    // Another selected input field keeps its Enter.
                    inputField.ActivateInputField();
                }
            }
        }

        /// <summary>True when some other field already wanted Enter, a backdrop search, for one.</summary>
        private bool OtherTextFieldSelected()
        {
            // Returns false when there is no EventSystem or nothing is selected.
            EventSystem es = EventSystem.current;
            GameObject picked = es != null ? es.currentSelectedGameObject : null;
            TMP_InputField other = picked != null ? picked.GetComponent<TMP_InputField>() : null;
            return other != null && other != inputField;
        }

        void LateUpdate()
        {
            if (inputField == null || playerController == null) return;
            string typed = inputField.text;
            // Empty text and slash commands show no typing state.
            if (string.IsNullOrEmpty(typed) || typed.StartsWith("/")) return;
            // Called every frame while text is held, keeping the dots alive.
            TypingDots.Show(playerController.gameObject, 0.6f);

            // Also broadcast typing state over network (re-signals every 4s while held down).
            if (Time.unscaledTime - lastTypingSignal > 4f)
            {
                lastTypingSignal = Time.unscaledTime;
                if (multiplayerManager == null) multiplayerManager = FindFirstObjectByType<MultiplayerManager>();
                if (multiplayerManager != null) multiplayerManager.SendChatMessage("[typing]", playerController.CurrentPosition);
            }
        }

        private void OnTextChanged(string text)
        {
            // Broadcast typing state to other clients
            if (!string.IsNullOrEmpty(text) && !text.StartsWith("/"))
            {
                if (Time.unscaledTime - lastTypingSignal > 4f)
                {
                    lastTypingSignal = Time.unscaledTime;
                    if (multiplayerManager == null) multiplayerManager = FindFirstObjectByType<MultiplayerManager>();
                    if (multiplayerManager != null && playerController != null)
                        multiplayerManager.SendChatMessage("[typing]", playerController.CurrentPosition);
                    // Also show typing dots in 3D above character
                    if (playerController != null)
                        TypingDots.Show(playerController.gameObject, 4.5f);
                }
            }
            // Empty text closes the list.
            if (string.IsNullOrEmpty(text)) { HideAutocomplete(); return; }

            // Prefer the real caret position; fall back to end of text.
            int caret = inputField.stringPosition;
            // A caret of 0 is treated like an invalid one and replaced by the text end.
            if (caret <= 0 || caret > text.Length) caret = text.Length;

            // Find the active mention: a @ that starts the text or follows a space,
            // with no space between it and the caret (this is the token being edited).
            int at = FindMentionStart(text, caret);
            if (at < 0) { HideAutocomplete(); return; }

            mentionStartPos = at;
            // Example: text "hi @an" with caret 6 gives at = 3 and Substring(4, 2) = "an"; the
            // filter is lower-cased, and ShowAutocomplete compares it with lower-cased names.
            string filter = text.Substring(at + 1, caret - at - 1).ToLowerInvariant();
            ShowAutocomplete(filter);
        }

        /// <summary>
        /// Walks left from just before the caret. Only a space separates tokens, so "a@b" yields -1
        /// and an @ inside a word never opens the list.
        /// </summary>
        private int FindMentionStart(string text, int caret)
        {
            for (int i = caret - 1; i >= 0; i--)
            {
                char c = text[i];
                if (c == '@')
                {
                    // Valid only at start of text or right after a space.
                    if (i == 0 || text[i - 1] == ' ') return i;
                    return -1;
                }
                if (c == ' ') return -1; // left the token without finding an @
            }
            return -1;
        }

        private void ShowAutocomplete(string filter)
        {
            // Stories without a StoryRef prefix are skipped; matching uses lower-cased "source
            // title" and stops at MaxStoryRows.
            autocompleteStories.Clear();
            if (NewsFeed.Available)
                foreach (NewsFeed.Item item in NewsFeed.Items)
                {
                    if (StoryRef.PrefixOf(item) == null) continue;
                    if (string.IsNullOrEmpty(filter) ||
                        (item.source + " " + item.title).ToLowerInvariant().Contains(filter))
                    {
                        autocompleteStories.Add(item);
                        if (autocompleteStories.Count >= MaxStoryRows) break;
                    }
                }

            // An empty filter (just "@") lists every story up to the cap and every room name.
            List<string> names = GetRoomNames();
            autocompleteNames.Clear();
            foreach (string name in names)
            {
                if (string.IsNullOrEmpty(filter) || name.ToLowerInvariant().Contains(filter))
                    autocompleteNames.Add(name);
            }

            if (AutoCount == 0) { HideAutocomplete(); return; }

            // Rows are rebuilt from scratch on every change, and the first row is highlighted
            // again.
            ClearAutocompleteRows();
            autocompleteIndex = 0;
            float rowHeight = 28f;

            for (int i = 0; i < AutoCount; i++)
            {
                // Copied per iteration so each click handler picks its own row.
                int idx = i;
                bool isStory = i < autocompleteStories.Count;
                GameObject go = new GameObject("Row", typeof(RectTransform));
                go.transform.SetParent(autocompletePanel.transform, false);
                Image bg = go.AddComponent<Image>();
                bg.sprite = CoreUI.WhiteSprite;
                bg.type = Image.Type.Simple;
                // Only the first row starts highlighted; HighlightRow later changes backgrounds
                // but not these text colours.
                bg.color = i == 0 ? GlassKit.AmberSoft : Color.clear;
                Button btn = go.AddComponent<Button>();
                btn.targetGraphic = bg;
                btn.transition = Selectable.Transition.None;
                btn.onClick.AddListener(() => PickAutocomplete(idx));

                LayoutElement le = go.AddComponent<LayoutElement>();
                le.preferredHeight = rowHeight;

                string label = isStory
                    ? StoryRef.ChipText(autocompleteStories[i], 46)
                    : "@" + autocompleteNames[i - autocompleteStories.Count];
                TextMeshProUGUI text = GlassKit.Label(go.transform, label, 13f,
                    isStory ? GlassKit.Amber : (i == 0 ? GlassKit.Text : GlassKit.Muted));
                text.alignment = TextAlignmentOptions.Left;
                RectTransform textRt = text.GetComponent<RectTransform>();
                CoreUI.StretchFill(textRt);
                textRt.offsetMin = new Vector2(8f, 0f);
                textRt.offsetMax = new Vector2(-8f, 0f);

                autocompleteRows.Add(go);
            }

            // Each row adds 28 plus 2 spacing and the panel adds 8 for padding: three rows give 3
            // × 30 + 8 = 98.
            float total = AutoCount * (rowHeight + 2f) + 8f;
            autocompleteRt.sizeDelta = new Vector2(autocompleteRt.sizeDelta.x, total);

            autocompletePanel.SetActive(true);
            autocompleteVisible = true;
        }

        private void PickAutocomplete(int index)
        {
            if (index < 0 || index >= AutoCount) return;
            autocompletePickFrame = Time.frameCount;
            if (index < autocompleteStories.Count)
            {
                NewsFeed.Item item = autocompleteStories[index];
                string current = inputField.text;
                int caret = inputField.stringPosition;
                if (caret <= 0 || caret > current.Length) caret = current.Length;
                // Drops the text from the @ to the caret and joins the rest with one space: "look
                // @news here" with caret 10 becomes "look" + " " + "here".
                string before = current.Substring(0, Mathf.Min(mentionStartPos, current.Length)).TrimEnd();
                string after = caret < current.Length ? current.Substring(caret).TrimStart() : "";
                // The listener is removed so this edit does not reopen the list.
                inputField.onValueChanged.RemoveListener(OnTextChanged);
                inputField.text = before.Length > 0 && after.Length > 0 ? before + " " + after : before + after;
                inputField.onValueChanged.AddListener(OnTextChanged);
                HideAutocomplete();
                NewsFeed.Share(item);
                inputField.ActivateInputField();
                // Caret goes to the end of the new text one frame later.
                StartCoroutine(SetCaretNextFrame(inputField.text.Length));
                return;
            }
            InsertMention(autocompleteNames[index - autocompleteStories.Count]);
        }

        private void HideAutocomplete()
        {
            // Does nothing when the list is already hidden.
            if (!autocompleteVisible) return;
            autocompleteVisible = false;
            autocompletePanel.SetActive(false);
            ClearAutocompleteRows();
        }

        private void ClearAutocompleteRows()
        {
            foreach (var r in autocompleteRows) Destroy(r);
            autocompleteRows.Clear();
        }

        private void HighlightRow(int index)
        {
            for (int i = 0; i < autocompleteRows.Count; i++)
            {
                Image img = autocompleteRows[i].GetComponent<Image>();
                if (img != null) img.color = i == index ? GlassKit.AmberSoft : Color.clear;
            }
        }

        private void InsertMention(string name)
        {
            string current = inputField.text;
            int caret = inputField.stringPosition;
            if (caret <= 0 || caret > current.Length) caret = current.Length;

            string before = current.Substring(0, mentionStartPos);
            string after = caret < current.Length ? current.Substring(caret) : "";
            string insert = "@" + name + " ";

            inputField.onValueChanged.RemoveListener(OnTextChanged);
            inputField.text = before + insert + after;
            inputField.onValueChanged.AddListener(OnTextChanged);
            HideAutocomplete();

            // Focus now; the caret is placed on the next frame.
            inputField.ActivateInputField();
            int caretPos = before.Length + insert.Length;
            StartCoroutine(SetCaretNextFrame(caretPos));
        }

        /// <summary>
        /// Waits one frame, then sets caret, anchor and focus to pos, collapsing any selection into
        /// a single caret; skipped if the field is gone.
        /// </summary>
        private System.Collections.IEnumerator SetCaretNextFrame(int pos)
        {
            yield return null;
            if (inputField != null)
            {
                inputField.caretPosition = pos;
                inputField.selectionAnchorPosition = pos;
                inputField.selectionFocusPosition = pos;
            }
        }

        /// <summary>Names of other avatars in the room (excluding ourselves).</summary>
        private List<string> GetRoomNames()
        {
            List<string> names = new List<string>();
            // Scene order is unsorted, so list order is not fixed; names are de-duplicated by
            // exact, case-sensitive match and empty names are dropped.
            RemotePlayer[] remotes = FindObjectsByType<RemotePlayer>(FindObjectsSortMode.None);
            foreach (RemotePlayer rp in remotes)
            {
                string n = rp.DisplayName;
                if (!string.IsNullOrEmpty(n) && !names.Contains(n)) names.Add(n);
            }
            return names;
        }

        /// <summary>The input box carries the Send button for one decided reason: a glowing
        /// button says "you can go", a dim one says "not yet". Text and a story can both arm it.</summary>
        private void UpdateSendState(string text)
        {
            // Idle is the negation of CanSend's condition, so the tint and the send paths agree.
            bool idle = string.IsNullOrEmpty(text.Trim()) && NewsFeed.PendingShare == null;
            if (sendBgImg != null)
            {
                sendBgImg.sprite = idle ? GlassKit.ChipSprite : GlassKit.PrimarySprite;
                // White keeps the chosen sprite's own colours.
                sendBgImg.color = Color.white;
            }
            if (sendIconImg != null)
                sendIconImg.color = idle ? GlassKit.Muted : GlassKit.Ink;
        }

        private void DoSend()
        {
            // The list closes even when the send is then refused.
            HideAutocomplete();
            if (Time.time - lastSendTime < SEND_COOLDOWN) return;

            // Bucket refill from elapsed real time, mirroring the server's rate limit.
            bucketTokens = Mathf.Min(BucketSize,
                bucketTokens + (Time.unscaledTime - bucketAt) / BucketRefillSeconds);
            bucketAt = Time.unscaledTime;
            if (bucketTokens < 1f)
            {
                // The toast is limited to once every 4 s however fast Enter is pressed.
                if (Time.unscaledTime - bucketHintAt > 4f)
                {
                    bucketHintAt = Time.unscaledTime;
                    ToastNotificationUI toaster = FindFirstObjectByType<ToastNotificationUI>();
                    toaster?.ShowToast("!", "One moment", "You are writing very fast. Your text stays in the box.",
                        new Color(0.85f, 0.65f, 0.2f));
                }
                // The box is never cleared, so the text goes out on the next permitted send.
                return;
            }

            string msg = CafeEmoji.StripDisplayTags(inputField.text).Trim();
            NewsFeed.Item attach = NewsFeed.PendingShare;
            // Slash commands never carry a story; attach is set to null so the share stays staged
            // for the next message.
            if (attach != null && !msg.StartsWith("/")) msg = StoryRef.Compose(msg, attach);
            else attach = null;
            // Returns without clearing the box when nothing is left or there is no chatManager.
            if (string.IsNullOrEmpty(msg) || chatManager == null) return;

            // Hidden command: the server decides whether debug tools may open.
            if (msg.Trim().ToLowerInvariant() == "/debug")
            {
                // Clears the box but sets no cooldown and takes no token; the menu toggles only
                // when the RPC answers "true".
                inputField.text = "";
                SupabaseClient.Instance?.CallBeanRpc("debug_tools_enabled", "{}",
                    v => { if (v == "true") DebugMenuUI.Toggle(); });
                return;
            }

            // Chat commands run BEFORE the word filter.
            if (CharacterActs.TryChatCommand(msg))
            {
                // Commands take no bucket token but do start the send cooldown.
                inputField.text = "";
                lastSendTime = Time.time;
                return;
            }

            // The filter's second half. The server refusal is what everyone else sees, this
            // is the immediate answer to the author: you learn the rule once instead of wondering.
            if (WordFilter.IsBlocked(msg))
            {
                // The text stays in the box so the author can edit it.
                WordFilter.LastResult = "refused-client";
                ShowRefusedHint();
                return;
            }

            Vector3 sendPos = playerController != null ? playerController.CurrentPosition : Vector3.zero;
            string bubbleUser = playerName;
            SupabaseClient sbClient = SupabaseClient.Instance;
            if (sbClient != null && !string.IsNullOrEmpty(sbClient.UserName)) bubbleUser = sbClient.UserName;

            // The local bubble is created before the network send and handed to it.
            ChatBubble bubble = chatManager.CreateBubble(bubbleUser, msg,
                sendPos, false, false, sbClient != null ? sbClient.UserId : null);

            if (playerController != null) TypingDots.Hide(playerController.gameObject);
            // Reset so the next keystroke after sending signals typing again at once.
            lastTypingSignal = -10f;

            // 3D face reaction + avatar mouth speaks the chat.
            if (playerController != null)
            {
                var dir = playerController.GetComponent<Character3DDirect>();
                if (dir != null)
                {
                    dir.SetExpressionFromMessage(msg);
                    // The mouth speaks the text after StoryRef.Strip, while the expression reads
                    // the full message.
                    dir.Speak(StoryRef.Strip(msg));
                }
            }

            if (multiplayerManager == null) multiplayerManager = FindFirstObjectByType<MultiplayerManager>();
            if (multiplayerManager != null) multiplayerManager.SendChatMessage(msg, sendPos, bubble);

            // Clearing the text fires onValueChanged, which refreshes the send tint.
            inputField.text = "";
            if (attach != null) NewsFeed.ClearShare();
            lastSendTime = Time.time;
            // A token is taken only after a real send.
            bucketTokens--;

            AchievementStore.Poke();
            FirstQuests.Note(FirstQuests.Step.Chat);
            chatsSinceReport++;
            // Analytics are batched: chatReportAt starts at -100, so the first send reports at
            // once; after a report at t = 5, sends at 20 and 50 are held and one at 70 reports 3.
            if (Time.unscaledTime - chatReportAt > 60f)
            {
                Analytics.Track("chat_sent", "lines", chatsSinceReport);
                chatReportAt = Time.unscaledTime;
                chatsSinceReport = 0;
            }
        }
    }
}
