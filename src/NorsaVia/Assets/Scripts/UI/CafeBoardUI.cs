/*
 * Runs a public message board inside a draggable glass panel, with four views: a short quick-post
 * composer, a filtered feed, one post's thread, and a reply composer. Each view is drawn by
 * clearing the scroll content and rebuilding it from the fields `mode`, `filter`, `posts`,
 * `selected`, `replies` and the two drafts, so any change of state is followed by `Render`. Server
 * calls go through `CafeBoard` with callbacks. Each load records the `version` counter and ignores
 * its result if `version` has moved on or the panel has been closed. Ctrl or Cmd+Return opens the
 * quick composer from anywhere, or sends the quick post when its field has focus.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using NorsaVia.Chat;
using NorsaVia.Network;
using NorsaVia.Room;

namespace NorsaVia.UI
{
    /// <summary>Public, moderated Café Board: one short update and lightweight replies that reach the author.</summary>
    [DefaultExecutionOrder(-100)]
    public class CafeBoardUI : MonoBehaviour
    {
        /// <summary>
        /// Visibility is tracked here, not by deactivating the object, so `Update` keeps running
        /// while the panel is hidden and can still catch the shortcut.
        /// </summary>
        public bool IsOpen { get; private set; }

        private CanvasGroup group;
        private RectTransform panel, content, bodyRect;
        private ScrollRect scroll;
        private TextMeshProUGUI status;
        private Button actionButton;
        private string publishKey, replyKey;
        /// <summary>
        /// `filter` is one of "all", "mine", "room" or "inbox"; `mode` is one of "feed", "quick",
        /// "thread" or "respond"; `scopeRoom` holds a room id only while the "room" tab is chosen.
        /// </summary>
        private string filter = "all", mode = "feed", scopeRoom;
        /// <summary>
        /// Bumped by every feed or thread load and by `Close`. Callbacks compare it with the value
        /// they captured and drop their result if it differs.
        /// </summary>
        private int version;
        private bool busy;
        /// <summary>
        /// Drafts live in fields because every `Render` destroys and recreates the input fields,
        /// and refills them from these strings.
        /// </summary>
        private string quickDraft = "", replyDraft = "";
        private CafeBoard.Post selected;
        private readonly List<CafeBoard.Post> posts = new List<CafeBoard.Post>();
        private CafeBoard.Reply[] replies = Array.Empty<CafeBoard.Reply>();

        private void Start()
        {
            CafeCanvasUI.StretchFill(GetComponent<RectTransform>());
            group = gameObject.AddComponent<CanvasGroup>();
            var (root, _, rt) = GlassKit.Panel(transform, "CafeBoardPanel", 520, 600, 44, 0.5f);
            panel = rt;
            var (header, _, _) = GlassKit.Header(root, "Café board", Close);
            CafeCanvasUI.MakeDraggable(header, panel, "ui_pos_cafeboard");
            var bodyObject = new GameObject("Body", typeof(RectTransform));
            bodyObject.transform.SetParent(panel, false);
            bodyRect = (RectTransform)bodyObject.transform;
            bodyRect.anchorMin = Vector2.zero; bodyRect.anchorMax = Vector2.one;
            // The body leaves 42 px at the bottom for the status label (which spans 4–40) and 48
            // px at the top for the header. `PinAction` raises the bottom inset to 90 when a
            // button is pinned.
            bodyRect.offsetMin = new Vector2(0, 42); bodyRect.offsetMax = new Vector2(0, -48);
            var (_, s, c) = CafeCanvasUI.CreateScrollView(bodyObject.transform, "CafeBoardScroll");
            scroll = s; content = c;
            CafeCanvasUI.AddVerticalLayout(content.gameObject, 12, 12, 8, 12, 8);
            status = GlassKit.Label(panel, "", 12, GlassKit.Muted);
            status.richText = false;
            var srt = status.rectTransform;
            srt.anchorMin = Vector2.zero; srt.anchorMax = new Vector2(1, 0);
            srt.offsetMin = new Vector2(14, 4); srt.offsetMax = new Vector2(-14, 40);
            // Starts invisible and click-through, but still active, so `Update` runs from the
            // first frame.
            group.alpha = 0; group.interactable = group.blocksRaycasts = false;
            UIMenuManager.Register("cafeboard", () => IsOpen, Close, (RectTransform)transform);
            PhoneLayout.Watch(gameObject, LayoutWindow);
        }

        private void Update()
        {
            if (IsOpen && Input.GetKeyDown(KeyCode.Escape)) Close();
            // Only Ctrl or Cmd plus Return counts. A plain Return never triggers the board.
            bool newline = Input.GetKeyDown(KeyCode.Return) &&
                (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl) ||
                 Input.GetKey(KeyCode.LeftCommand) || Input.GetKey(KeyCode.RightCommand));
            TMP_InputField input = EventSystem.current != null
                ? EventSystem.current.currentSelectedGameObject?.GetComponent<TMP_InputField>()
                : null;
            if (!newline) return;
            // The feed composer shares the name "BoardQuickPost", so the shortcut sends from
            // either the quick view or the feed view.
            if (IsOpen && input != null && input.isFocused && input.gameObject.name == "BoardQuickPost")
            {
                QuickPost();
                return;
            }
            bool chat = input != null && input.GetComponentInParent<ChatInputUI>() != null;
            // Opens the quick composer when nothing is focused or the chat box is focused. If
            // another field has focus, such as the reply body, the shortcut does nothing.
            if ((input == null || !input.isFocused) || chat)
            {
                // Releases the chat field so keystrokes stop going to chat before the composer
                // takes focus.
                input?.DeactivateInputField();
                mode = "quick";
                Open();
                // `Open` in quick mode renders synchronously, so the new field already exists for
                // the lookup by name.
                FocusQuick();
            }
        }

        private void LayoutWindow()
        {
            // On compact layouts the panel is enlarged to offset touch scaling, limited to 1–2.5.
            // For example, with TouchScale 0.5 the scale is 2, and a canvas 824 wide gives a width
            // of min(520, 800/2) = 400.
            float scale = PhoneLayout.Compact
                ? Mathf.Clamp(1f / PhoneLayout.TouchScale, 1f, 2.5f) : 1f;
            panel.localScale = Vector3.one * scale;
            panel.anchorMin = panel.anchorMax = new Vector2(0.5f, 1); panel.pivot = new Vector2(0.5f, 1);
            // Width and height are divided by `scale` so the scaled panel still fits the canvas.
            // The quick view is capped at 300 tall and every other view at 620.
            panel.sizeDelta = new Vector2(Mathf.Min(520f,
                (PhoneLayout.CanvasWidth - 24f) / scale),
                Mathf.Min(mode == "quick" ? 300f : 620f, (PhoneLayout.CanvasHeight - CafeCanvasUI.DockTopStrip - 76f) / scale));
            panel.anchoredPosition = new Vector2(0, -CafeCanvasUI.DockTopStrip);
        }

        public void Toggle()
        {
            if (IsOpen) { Close(); return; }
            // Toggling from quick mode opens the feed instead. Thread and respond modes are kept,
            // so reopening returns to the same conversation.
            if (mode == "quick") mode = "feed";
            Open();
        }

        public void Open(bool preferInbox = true)
        {
            UIMenuManager.CloseOthers("cafeboard");
            IsOpen = true;
            group.alpha = 1;
            group.interactable = group.blocksRaycasts = true;
            transform.SetAsLastSibling();
            LayoutWindow();
            // A thread is refetched, and the feed is refetched and switched to the inbox filter
            // when unread replies exist. Quick and respond views are only redrawn from their
            // drafts.
            if (mode == "thread" && selected != null) OpenThread(selected);
            else if (mode == "feed")
            {
                if (preferInbox && CafeBoard.Unread > 0) filter = "inbox";
                LoadFeed();
            }
            else Render();
        }

        public void Close()
        {
            IsOpen = false;
            // Invalidates any in-flight load so its callback does nothing after closing.
            version++;
            group.alpha = 0;
            group.interactable = group.blocksRaycasts = false;
            // Drops keyboard focus so a hidden field cannot keep taking typing.
            EventSystem.current?.SetSelectedGameObject(null);
        }

        private void LoadFeed(bool more = false)
        {
            int request = ++version;
            Message("Loading…");
            // Paging passes the id of the last held post as `before`. A fresh load passes 0.
            long before = more && posts.Count > 0 ? posts[posts.Count - 1].id : 0;
            CafeBoard.Read(filter, scopeRoom, before, rows =>
            {
                if (request != version || !IsOpen) return;
                if (!more) posts.Clear();
                // Merging by id keeps a post that shows up in two pages from appearing twice.
                foreach (var post in rows) if (!posts.Exists(x => x.id == post.id)) posts.Add(post);
                mode = "feed";
                // "Caught up" is shown only when a request for older posts returns nothing.
                Message(rows.Length == 0 && more ? "You’re all caught up." : "");
                Render();
            }, err => { if (request == version && IsOpen) { Message(err, true); Render(); } });
        }

        private void Message(string text, bool error = false)
        {
            // Guards calls made before `Start` has created the label.
            if (status == null) return;
            status.text = text;
            status.color = error ? GlassKit.ErrorText : GlassKit.Muted;
        }

        // ---------- Rendering ----------
        private void Clear()
        {
            // The pinned button sits under `panel`, not `content`, so the child loop below would
            // miss it.
            if (actionButton != null && actionButton.transform.parent == panel)
            { actionButton.gameObject.SetActive(false); Destroy(actionButton.gameObject); }
            actionButton = null;
            bodyRect.offsetMin = new Vector2(0, 42);
            foreach (Transform child in content)
            {
                // `Destroy` only takes effect at the end of the frame. Deactivating first keeps
                // the old objects out of layout and out of `GameObject.Find` in this frame, so
                // `FocusQuick` finds the new field.
                child.gameObject.SetActive(false);
                Destroy(child.gameObject);
            }
        }

        private TextMeshProUGUI Text(Transform parent, string text, float size = 13, bool accent = false)
        {
            var t = GlassKit.Label(parent, text ?? "", size, accent ? GlassKit.Amber : GlassKit.Text);
            t.richText = false; t.overflowMode = TextOverflowModes.Overflow;
            return t;
        }

        private TMP_InputField Field(string name, string placeholder, string value, int max, float h, Action<string> changed)
        {
            var (go, input) = GlassKit.InputField(content, placeholder, max, 14, h);
            go.name = name;
            var size = go.GetOrAdd<LayoutElement>();
            size.minHeight = size.preferredHeight = h;
            // Fields taller than 45 accept newlines; shorter ones are single line.
            input.lineType = h > 45 ? TMP_InputField.LineType.MultiLineNewline : TMP_InputField.LineType.SingleLine;
            input.textComponent.richText = false; input.interactable = !busy;
            // Setting the text without notifying keeps the change callback from firing on a
            // redraw. That callback clears the send key, so firing it would give an unchanged
            // draft a new key.
            input.SetTextWithoutNotify(value);
            input.onValueChanged.AddListener(v => changed(v));
            return input;
        }

        private Button Button(Transform parent, string label, Action click, bool primary = false)
        {
            var (go, button, _) = primary
                ? GlassKit.PrimaryButton(parent, label, () => click())
                : GlassKit.SecondaryButton(parent, label, () => click());
            go.name = "Board_" + label;
            var size = go.GetOrAdd<LayoutElement>();
            size.minHeight = size.preferredHeight = primary ? 38 : 36;
            return button;
        }

        private void PinAction(Button button)
        {
            button.transform.SetParent(panel, false);
            var trt = button.GetComponent<RectTransform>();
            trt.anchorMin = Vector2.zero; trt.anchorMax = new Vector2(1, 0);
            trt.pivot = new Vector2(0.5f, 0); trt.offsetMin = new Vector2(12, 42); trt.offsetMax = new Vector2(-12, 80);
            // Moves the button to a strip between the status label and the body (42–80 from the
            // bottom) and raises the body inset to 90 to match.
            bodyRect.offsetMin = new Vector2(0, 90);
        }

        private void SetBusy(bool value)
        {
            busy = value;
            // Only touches inputs that exist now. Fields built later take the flag from `busy` in
            // `Field`.
            foreach (var input in GetComponentsInChildren<TMP_InputField>()) input.interactable = !value;
            if (actionButton != null) actionButton.interactable = !value;
        }

        private void Tabs(string[] labels, int active, Action<int> changed)
        {
            var (row, buttons) = GlassKit.TextTabs(content, labels, changed);
            row.GetComponent<HorizontalLayoutGroup>().spacing = 8;
            for (int i = 0; i < buttons.Length; i++) GlassKit.SetTextTabOn(buttons[i], i == active);
        }

        private void Render()
        {
            if (content == null) return;
            Clear();
            if (mode == "quick")
            {
                Text(content, "What are you working on?", 17, true);
                Text(content, "A public update: a thought, a link or a small win.", 12);
                Field("BoardQuickPost", "A thought, a small win, a link, something funny…",
                    quickDraft, 800, 90, v => { quickDraft = v; publishKey = null; });
                actionButton = Button(content, "Share update", QuickPost, true);
                PinAction(actionButton);
                Button(content, "Open the café board", () => { mode = "feed"; LayoutWindow(); LoadFeed(); });
                return;
            }
            if (mode == "respond") { Respond(); return; }
            if (mode == "thread") { Thread(); return; }
            string[] filters = { "all", "mine", "room" };
            // The inbox has no tab of its own, so it lights the "My posts" tab: "inbox" maps to
            // "mine", which is index 1.
            Tabs(new[] { "Latest", "My posts", "This room" }, Array.IndexOf(filters, filter == "inbox" ? "mine" : filter), i =>
            {
                if (busy) return; filter = filters[i];
                // Gives a null scope when there is no `GameManager` or no current room.
                scopeRoom = filter == "room" ? FindFirstObjectByType<GameManager>()?.CurrentRoomData?.id : null;
                LoadFeed();
            });
            if (filter == "inbox") { Text(content, "Posts with new replies", 13, true); Button(content, "Show all my posts", () => { filter = "mine"; LoadFeed(); }); }
            // Guests and the "mine" and inbox filters get no composer.
            if (!GuestGate.IsGuest && (filter == "all" || filter == "room"))
            {
                Field("BoardQuickPost", "What are you working on?", quickDraft, 800, 66, s => { quickDraft = s; publishKey = null; });
                Button(content, "Share update", QuickPost, true);
            }
            else if (GuestGate.IsGuest) Text(content, "Look around freely. Register to share updates and reply.", 12);
            if (CafeBoard.Unread > 0 && filter != "inbox") Button(content, "New replies (" + CafeBoard.Unread + ")", () => { filter = "inbox"; LoadFeed(); });
            if (posts.Count == 0) Text(content, "A quiet board. Share what you’re making.");
            foreach (var post in posts) PostCard(post, true);
            // Shown once 20 or more posts are held in total; pressing it loads with `more` set.
            if (posts.Count >= 20) Button(content, "Older posts", () => LoadFeed(true));
        }

        private void FocusQuick()
        {
            // Looks the field up by name across the scene, so only one active object should carry
            // that name.
            var field = GameObject.Find("BoardQuickPost")?.GetComponent<TMP_InputField>();
            field?.ActivateInputField();
        }

        private string CurrentPublicRoom()
        {
            var room = FindFirstObjectByType<GameManager>()?.CurrentRoomData;
            // Tags a post with the current room only when that room is public; otherwise no room
            // is sent.
            return room != null && room.EffectiveAccess == "public" ? room.id : null;
        }

        private void QuickPost()
        {
            if (busy || GuestGate.Block("post on the café board")) return;
            if (string.IsNullOrWhiteSpace(quickDraft)) { Message("Write something to share first.", true); return; }
            // Takes the first http or https address in the draft, stopping at whitespace, an angle
            // bracket or a quote. If no address is found, an empty link is sent.
            var link = Regex.Match(quickDraft, @"https?://[^\s<>""']+");
            // Captured before the call because `mode` may change while the request is in flight.
            bool quick = mode == "quick";
            // The key is kept across failed retries and cleared only by success or an edit, so a
            // resend of the same draft carries the same key.
            publishKey ??= Guid.NewGuid().ToString();
            SetBusy(true);
            if (actionButton != null) actionButton.interactable = false;
            CafeBoard.Publish(publishKey, quickDraft, link.Success ? link.Value : "", CurrentPublicRoom(), result =>
            {
                SetBusy(false); quickDraft = ""; publishKey = null; filter = "all";
                Analytics.Track("cafe_post_created", "kind", "thought");
                if (quick)
                {
                    mode = "feed"; Close();
                    FindFirstObjectByType<ToastNotificationUI>()?.ShowToast("kit-msg", "Shared with the café", "Your update is on the board.", GlassKit.Amber);
                }
                else LoadFeed();
            }, Fail);
        }

        private void PostCard(CafeBoard.Post p, bool preview)
        {
            var (card, _, _) = CafeCanvasUI.CreatePanel(content, "CafePost_" + p.id, 0, 0, GlassKit.InputSprite);
            CafeCanvasUI.AddVerticalLayout(card, 10, 10, 10, 10, 6);
            // Feedback posts show the room and bean reward with a visit button and return early,
            // so they never get a thread button.
            if (p.kind == "feedback")
            {
                Text(card.transform, string.IsNullOrEmpty(p.room_name) ? p.author : p.room_name, 14, true);
                Text(card.transform, "Feedback wanted · " + p.reward + " beans" + (string.IsNullOrWhiteSpace(p.body) ? "" : " · " + p.body.Trim()));
                if (!string.IsNullOrEmpty(p.room_id)) Button(card.transform, "Go to the room", () => Visit(p.room_id), true);
                return;
            }
            Text(card.transform, p.author + " · " + NewsFeed.TimeAgo(p.created_at), 12, true);
            Text(card.transform, p.body, 14);
            if (!string.IsNullOrEmpty(p.link) && NewsFeed.IsOpenable(p.link)) Button(card.transform, "Open shared link", () => OutLink.Open(p.link, "cafe_board"));
            if (!string.IsNullOrEmpty(p.room_id)) Button(card.transform, "Visit " + p.room_name, () => Visit(p.room_id));
            if (preview)
                Button(card.transform, "Open · " + p.replies + (p.replies == 1 ? " reply" : " replies") + (p.unread > 0 ? " · " + p.unread + " new" : ""), () => OpenThread(p));
        }

        private void OpenThread(CafeBoard.Post p)
        {
            selected = p; mode = "thread"; replies = Array.Empty<CafeBoard.Reply>(); replyDraft = ""; replyKey = null;
            Message("Loading replies…", false);
            // Draws the cached post at once and scrolls to the top, then fetches the post and,
            // after it, the replies. Both callbacks check the same request number.
            Render(); Top();
            int request = ++version;
            CafeBoard.ReadPost(p.id, fresh =>
            {
                if (request != version || !IsOpen) return;
                // A post that no longer exists sends the view back to a fresh feed.
                if (fresh == null) { Message("This post is no longer available.", true); mode = "feed"; LoadFeed(); return; }
                selected = fresh;
                CafeBoard.Replies(p.id, rows =>
                {
                    if (request != version || !IsOpen) return;
                    replies = rows; Message(""); Render();
                    // Only the owner marks replies as seen, up to the id of the last reply, and
                    // the local unread count is zeroed to match.
                    if (fresh.owner_id == SupabaseClient.Instance?.UserId && rows.Length != 0)
                    { CafeBoard.Seen(p.id, rows[rows.Length - 1].id); fresh.unread = 0; }
                }, err => { if (request == version) Message(err, true); });
            }, err => { if (request == version) Message(err, true); });
        }

        private void Thread()
        {
            Button(content, "Back to board", () => { mode = "feed"; LoadFeed(); });
            if (selected == null) return;
            PostCard(selected, false);
            string self = SupabaseClient.Instance?.UserId;
            bool mine = selected.owner_id == self;
            // Reply is offered only for open "thought" posts.
            if (selected.kind == "thought" && selected.IsOpen) Button(content, "Reply to update", BeginReply, true);
            if (mine && selected.state != "closed")
                Button(content, "Remove this update", () =>
            {
                if (busy) return; SetBusy(true);
                // Captures the post so the result is applied to it even if the user has opened
                // another thread meanwhile. The view is redrawn only if that post is still shown.
                var target = selected;
                CafeBoard.Close(target.id, result => { SetBusy(false); Message("Removed."); target.state = "closed"; if (selected == target) Render(); }, Fail);
            });
            if (!mine) Button(content, "Report this post", () => ReportDialogUI.OpenBoardPost(selected.owner_id, selected.author, selected.room_id, selected.id, selected.body));
            Text(content, "Replies", 16, true);
            if (replies.Length == 0) Text(content, "No replies yet. The author can read them even when offline.");
            foreach (var reply in replies)
            {
                Text(content, reply.author + " · " + NewsFeed.TimeAgo(reply.created_at), 12, true);
                Text(content, reply.body);
                if (reply.user_id != self) Button(content, "Report reply",
                    () => ReportDialogUI.OpenBoardPost(reply.user_id, reply.author, selected.room_id,
                        selected.id, "Reply #" + reply.id + ": " + reply.body));
            }
        }

        private void BeginReply()
        {
            if (busy || GuestGate.Block("reply on the café board")) return;
            // Keeps any earlier reply draft but starts a new send key.
            replyKey = null; mode = "respond"; Render(); Top();
        }

        private void Respond()
        {
            Button(content, "Back to conversation", () => { mode = "thread"; Render(); });
            Text(content, "Reply", 17, true);
            Field("BoardReplyBody", "Your reply…", replyDraft, 1200, 100, s => { replyDraft = s; replyKey = null; });
            actionButton = Button(content, "Send reply", SendReply, true);
            PinAction(actionButton);
            // Applied after pinning so a redraw during a send shows the button disabled.
            actionButton.interactable = !busy;
        }

        private void SendReply()
        {
            if (busy) return;
            // A reply of only whitespace is refused here.
            if (replyDraft.Trim().Length < 1) { Message("Write a reply first.", true); return; }
            replyKey ??= Guid.NewGuid().ToString();
            SetBusy(true);
            Message("Sending…", false);
            if (actionButton != null) actionButton.interactable = false;
            var target = selected;
            CafeBoard.ReplyTo(replyKey, target.id, replyDraft, result =>
            {
                SetBusy(false); replyDraft = ""; replyKey = null;
                // When the server reports `already`, the local reply count is not raised again.
                if (!result.already) target.replies++;
                Analytics.Track("cafe_reply_sent", "kind", target.kind, "beans", 0);
                // Reloads the thread only if the user is still on the post and the panel is open.
                if (selected == target) { mode = "thread"; if (IsOpen) OpenThread(target); }
            }, Fail);
        }

        /// <summary>
        /// Shared failure callback: it re-enables inputs and the pinned button and shows the error,
        /// and keeps the draft and key for a retry.
        /// </summary>
        private void Fail(string err) { SetBusy(false); Message(err, true); if (actionButton != null) actionButton.interactable = true; }

        private void Top() { StartCoroutine(TopSoon()); }
        /// <summary>
        /// Waits two frames so the rebuilt content is laid out before scrolling to the top (1 is
        /// the top).
        /// </summary>
        private IEnumerator TopSoon() { yield return null; yield return null; scroll.verticalNormalizedPosition = 1f; }

        private void Visit(string id)
        {
            // A null room does nothing. An error shows a message and keeps the board open.
            SupabaseClient.Instance?.GetRoomById(id,
                room => { if (room != null) { Close(); FindFirstObjectByType<GameManager>()?.JoinRoom(room); } },
                err => Message("This room is no longer available.", true));
        }
    }
}
