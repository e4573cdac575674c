using System;
using System.Collections.Generic;
using NorsaVia.Network;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NorsaVia.UI
{
    /// <summary>
    /// Friends window over <see cref="FriendsManager"/>: your friends with who is online,
    /// incoming friend and message requests to answer, people who say what they are open to,
    /// and a direct-message thread with one player.
    /// </summary>
    public class FriendsUI : MonoBehaviour
    {
        private const string MenuId = "friends";
        private const float ThreadPollSeconds = 5f;

        private enum View { Friends, Requests, People, Thread }

        private bool isOpen;
        private View view = View.Friends;
        private CanvasGroup canvasGroup;
        private RectTransform panelRt;
        private RectTransform content;
        private GameObject header;
        private Button[] tabButtons;
        private GameObject tabsRow;
        private GameObject composer;
        private TMP_InputField messageInput;

        private string threadUserId;
        private string threadName;
        private SupabaseClient.DirectMessageRow[] threadRows = new SupabaseClient.DirectMessageRow[0];
        private int threadRequest;
        private float nextThreadPoll;
        private ProfileData[] people;
        private bool peopleLoading;

        // Display names by user id, filled from profiles as rows need them.
        private readonly Dictionary<string, string> names = new Dictionary<string, string>();
        private readonly HashSet<string> namesAsked = new HashSet<string>();

        public bool IsOpen => isOpen;

        private void Start()
        {
            BuildUI();
            UIMenuManager.Register(MenuId, () => isOpen, Close, panelRt);
            if (FriendsManager.Instance != null) FriendsManager.Instance.OnFriendshipsChanged += OnFriendsChanged;
        }

        private void OnDestroy()
        {
            // Unsubscribes so FriendsManager never calls back into a destroyed window.
            if (FriendsManager.Instance != null) FriendsManager.Instance.OnFriendshipsChanged -= OnFriendsChanged;
        }

        private void Update()
        {
            if (!isOpen) return;
            if (Input.GetKeyDown(KeyCode.Escape)) { Close(); return; }
            // While a thread is open, it is re-fetched every ThreadPollSeconds of unscaled time,
            // so polling continues even when timeScale is 0.
            if (view == View.Thread && Time.unscaledTime >= nextThreadPoll) LoadThread();
        }

        // ---------- opening ----------

        /// <summary>Opens on the friends list.</summary>
        public void Open()
        {
            ShowView(View.Friends);
        }

        /// <summary>Opens the direct-message thread with one player.</summary>
        public void OpenDMThread(string userId)
        {
            if (string.IsNullOrEmpty(userId)) return;
            if (GuestGate.Block("send private messages")) return;
            threadUserId = userId;
            threadName = NameOf(userId);
            // The previous thread's rows are cleared so they never show under the new player's
            // name while this thread loads.
            threadRows = new SupabaseClient.DirectMessageRow[0];
            ShowView(View.Thread);
            LoadThread();
        }

        /// <summary>Opens the requests waiting for an answer.</summary>
        public void OpenMessageRequests()
        {
            // The current cached requests are drawn right away. The refreshed list only appears
            // once FriendsManager raises a change.
            FriendsManager.Instance?.RefreshMessageRequests();
            ShowView(View.Requests);
        }

        /// <summary>Opens the people who say what they are open to.</summary>
        public void OpenFindPeople()
        {
            ShowView(View.People);
            LoadPeople();
        }

        public void Close()
        {
            isOpen = false;
            threadRequest++;
            // Close can be reached through UIMenuManager or Escape before the UI has been built.
            if (canvasGroup == null) return;
            canvasGroup.alpha = 0f;
            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;
        }

        private void ShowView(View next)
        {
            // Open can be called before Start has run, so the UI is built on demand. BuildUI
            // returns early once it exists.
            if (canvasGroup == null) BuildUI();
            UIMenuManager.CloseOthers(MenuId);
            isOpen = true;
            view = next;
            canvasGroup.alpha = 1f;
            canvasGroup.interactable = true;
            canvasGroup.blocksRaycasts = true;
            transform.SetAsLastSibling();
            Render();
        }

        private void OnFriendsChanged()
        {
            // The thread shows nothing from friendships, so it is not rebuilt. Its rows only
            // change when polled.
            if (isOpen && view != View.Thread) Render();
        }

        // ---------- building ----------

        private void BuildUI()
        {
            if (canvasGroup != null) return;
            CafeCanvasUI.StretchFill(GetComponent<RectTransform>());
            canvasGroup = gameObject.AddComponent<CanvasGroup>();
            canvasGroup.alpha = 0f;
            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;

            var (panel, _, rt) = GlassKit.Panel(transform, "FriendsPanel", 340, 480);
            panelRt = rt;
            CafeCanvasUI.DockToSide(rt, 340, 480, true);
            header = GlassKit.Header(panel, "Friends", Close).bar;
            CafeCanvasUI.MakeDraggable(header, panelRt, "ui_pos_friends");

            var body = GlassKit.Body(panel);
            var bodyRt = body.GetComponent<RectTransform>();
            // The bottom offset of 56 keeps the list clear of the composer, which sits 10 to 48 up
            // from the panel's bottom, with an 8 px gap.
            bodyRt.offsetMin = new Vector2(10, 56);
            bodyRt.offsetMax = new Vector2(-10, -50);
            CafeCanvasUI.AddVerticalLayout(body, 0, padding: 0, spacing: 6);

            var (row, buttons) = GlassKit.TextTabs(body.transform, new[] { "Friends", "Requests", "Find people" }, i =>
            {
                if (i == 0) Open();
                else if (i == 1) OpenMessageRequests();
                else OpenFindPeople();
            });
            tabsRow = row;
            tabButtons = buttons;
            row.AddComponent<LayoutElement>().preferredHeight = 29f;

            var (scrollGo, _, contentRt) = GlassKit.Scroll(body.transform, "FriendsList");
            scrollGo.AddComponent<LayoutElement>().flexibleHeight = 1f;
            content = contentRt;
            var vl = CafeCanvasUI.AddVerticalLayout(content.gameObject, 4f, 4f, 4f, 4f, 4f);
            vl.childControlWidth = true;
            vl.childControlHeight = true;
            vl.childForceExpandWidth = true;
            vl.childForceExpandHeight = false;

            // The message box under a thread.
            composer = new GameObject("Composer", typeof(RectTransform));
            composer.transform.SetParent(panel.transform, false);
            var crt = (RectTransform)composer.transform;
            crt.anchorMin = new Vector2(0f, 0f);
            crt.anchorMax = new Vector2(1f, 0f);
            crt.pivot = new Vector2(0.5f, 0f);
            crt.offsetMin = new Vector2(10f, 10f);
            crt.offsetMax = new Vector2(-10f, 48f);
            CafeCanvasUI.AddHorizontalLayout(composer, 6f, true, true);
            var (inputGo, input) = GlassKit.InputField(composer.transform, "Write a message…", 500, 14, 38f);
            inputGo.name = "DMInput";
            inputGo.AddComponent<LayoutElement>().flexibleWidth = 1f;
            messageInput = input;
            messageInput.onSubmit.AddListener(_ => SendMessage());
            var (sendGo, _, _) = GlassKit.Btn(composer.transform, "Send", SendMessage, 'p');
            sendGo.name = "DMSend";
            composer.SetActive(false);
        }

        // ---------- rendering ----------

        private void Render()
        {
            if (content == null) return;
            for (int i = content.childCount - 1; i >= 0; i--)
            {
                GameObject child = content.GetChild(i).gameObject;
                // Destroy only runs at the end of the frame. Hiding the child first keeps the old
                // rows out of this frame's layout next to the new ones.
                child.SetActive(false);
                Destroy(child);
            }
            bool thread = view == View.Thread;
            tabsRow.SetActive(!thread);
            composer.SetActive(thread);
            // This relies on the enum order Friends, Requests, People matching the tab order. In
            // the Thread view (3), no tab is lit.
            for (int i = 0; i < tabButtons.Length; i++) GlassKit.SetTextTabOn(tabButtons[i], i == (int)view);
            GlassKit.SetHeaderTitle(header, thread ? threadName : "Friends");
            switch (view)
            {
                case View.Friends: RenderFriends(); break;
                case View.Requests: RenderRequests(); break;
                case View.People: RenderPeople(); break;
                default: RenderThread(); break;
            }
        }

        private void RenderFriends()
        {
            FriendsManager fm = FriendsManager.Instance;
            if (fm == null || !fm.FriendshipsLoaded) { Note("Loading friends…"); return; }
            List<FriendshipRow> friends = fm.AcceptedFriends;
            if (friends.Count == 0) { Note("No friends yet. Add people from their profile card."); return; }
            // Online friends first.
            friends.Sort((a, b) => (fm.GetPresence(fm.GetFriendId(b)) != null).CompareTo(fm.GetPresence(fm.GetFriendId(a)) != null));
            foreach (FriendshipRow f in friends)
            {
                string id = fm.GetFriendId(f);
                PresenceRow presence = fm.GetPresence(id);
                Row("Friend_" + id, NameOf(id), presence != null ? "Online" : "Offline",
                    ("Message", () => OpenDMThread(id)));
            }
        }

        private void RenderRequests()
        {
            FriendsManager fm = FriendsManager.Instance;
            if (fm == null) { Note("Friends are not available right now."); return; }
            int shown = 0;
            foreach (FriendshipRow f in fm.PendingIncoming)
            {
                string rowId = f.id;
                shown++;
                Row("FriendRequest_" + rowId, NameOf(f.requester_id), "Wants to be friends",
                    ("Accept", () => fm.AcceptRequest(rowId)), ("Decline", () => fm.DeclineRequest(rowId)));
            }
            if (!fm.MessageRequestsAvailable) Note("Message requests aren't available right now.");
            foreach (MessageRequestIn req in fm.IncomingMessageRequests)
            {
                if (req == null) continue;
                string reqId = req.id;
                string from = req.from_user_id;
                shown++;
                Row("MessageRequest_" + reqId, string.IsNullOrEmpty(req.from_name) ? "Someone" : req.from_name,
                    "“" + req.body + "”",
                    ("Accept", () => fm.AnswerMessageRequest(reqId, true, reply => { if (reply.ok) OpenDMThread(from); })),
                    ("Decline", () => fm.AnswerMessageRequest(reqId, false, reply => Render())));
            }
            if (shown == 0) Note("No requests waiting.");
        }

        private void RenderPeople()
        {
            if (people == null) { Note(peopleLoading ? "Looking for people…" : "Nobody to show right now."); return; }
            string me = SupabaseClient.Instance?.UserId;
            FriendsManager fm = FriendsManager.Instance;
            int shown = 0;
            foreach (ProfileData p in people)
            {
                // Some profiles carry user_id and others only id, so either one is used as the
                // key.
                string id = !string.IsNullOrEmpty(p.user_id) ? p.user_id : p.id;
                // The player's own profile is never listed.
                if (string.IsNullOrEmpty(id) || id == me) continue;
                shown++;
                string status = fm != null ? fm.GetFriendshipStatus(id) : "none";
                // "Add friend" needs FriendsManager. Without it, or once any friendship status
                // exists, the row offers a message behind MessageGate instead.
                if (status == "none" && fm != null)
                    Row("Person_" + id, p.display_name, "Open to: " + OpenTo.Summary(p.open_to),
                        ("Add friend", () => fm.SendRequest(id, Render)));
                else
                    Row("Person_" + id, p.display_name, "Open to: " + OpenTo.Summary(p.open_to),
                        ("Message", () => { if (MessageGate.Check(id, p.display_name)) OpenDMThread(id); }));
            }
            if (shown == 0) Note("Nobody has said what they're open to yet.");
        }

        private void RenderThread()
        {
            string me = SupabaseClient.Instance?.UserId;
            if (threadRows.Length == 0) Note("No messages yet. Say hello!");
            foreach (SupabaseClient.DirectMessageRow m in threadRows)
            {
                bool mine = m.from_user_id == me;
                var line = GlassKit.Label(content, (mine ? "You" : threadName) + ": " + m.message, 13f,
                    mine ? GlassKit.Amber : GlassKit.Text);
                line.name = "DM_" + m.id;
                // Message text is shown literally, so tags a sender types are not applied as TMP
                // markup.
                line.richText = false;
                line.textWrappingMode = TextWrappingModes.Normal;
                line.gameObject.AddComponent<LayoutElement>().minHeight = 18f;
            }
        }

        private void Note(string text)
        {
            var label = GlassKit.Label(content, text, 12.5f, GlassKit.Muted);
            label.name = "Note";
            label.textWrappingMode = TextWrappingModes.Normal;
            label.gameObject.AddComponent<LayoutElement>().minHeight = 18f;
        }

        /// <summary>One list row: a name, a line under it and its buttons on the right.</summary>
        private void Row(string name, string title, string sub, params (string label, Action click)[] actions)
        {
            var row = new GameObject(name, typeof(RectTransform));
            row.transform.SetParent(content, false);
            var bg = row.AddComponent<Image>();
            bg.sprite = GlassKit.ChipSprite;
            bg.type = Image.Type.Sliced;
            row.AddComponent<LayoutElement>().minHeight = 48f;
            var hl = CafeCanvasUI.AddHorizontalLayout(row, 6f, false, false);
            hl.padding = new RectOffset(10, 8, 6, 6);
            hl.childAlignment = TextAnchor.MiddleLeft;
            hl.childControlWidth = true;
            hl.childControlHeight = true;

            var text = new GameObject("Text", typeof(RectTransform));
            text.transform.SetParent(row.transform, false);
            text.AddComponent<LayoutElement>().flexibleWidth = 1f;
            CafeCanvasUI.AddVerticalLayout(text, 0, padding: 0, spacing: 1);
            var t = GlassKit.Label(text.transform, title ?? "Player", 13f, GlassKit.Text, GlassKit.Weight.SemiBold);
            t.name = "Name";
            t.textWrappingMode = TextWrappingModes.NoWrap;
            t.overflowMode = TextOverflowModes.Ellipsis;
            var s = GlassKit.Label(text.transform, sub ?? "", 11.5f, GlassKit.Muted);
            s.textWrappingMode = TextWrappingModes.NoWrap;
            s.overflowMode = TextOverflowModes.Ellipsis;

            foreach (var (label, click) in actions)
            {
                // Only the "Decline" button gets the 'c' style. Every other label uses 'p'.
                var (go, _, _) = GlassKit.Btn(row.transform, label, () => click(), label == "Decline" ? 'c' : 'p', null, 30f);
                // Spaces are dropped from the name, so "Add friend" becomes "AddfriendButton".
                go.name = label.Replace(" ", "") + "Button";
            }
        }

        // ---------- data ----------

        /// <summary>A player's display name; asks for their profile the first time.</summary>
        private string NameOf(string userId)
        {
            if (string.IsNullOrEmpty(userId)) return "Player";
            if (names.TryGetValue(userId, out string known)) return known;
            PresenceRow presence = FriendsManager.Instance?.GetPresence(userId);
            // Presence names are returned but never stored in names, so they are looked up again
            // each time.
            if (presence != null && !string.IsNullOrEmpty(presence.user_name)) return presence.user_name;
            SupabaseClient client = SupabaseClient.Instance;
            // namesAsked allows one profile request per id for the life of this component. If it
            // fails or returns no name, that player stays "Player" unless a presence name turns
            // up.
            if (client != null && client.IsConfigured && namesAsked.Add(userId))
            {
                client.GetProfile(userId, profile =>
                {
                    if (profile == null || string.IsNullOrEmpty(profile.display_name)) return;
                    names[userId] = profile.display_name;
                    if (userId == threadUserId) threadName = profile.display_name;
                    // Redraws so every row already built with "Player" picks up the new name.
                    if (isOpen) Render();
                });
            }
            return "Player";
        }

        private void LoadPeople()
        {
            SupabaseClient client = SupabaseClient.Instance;
            // peopleLoading stops overlapping fetches. Clicking the tab again while a load is
            // running only redraws.
            if (client == null || !client.IsConfigured || peopleLoading) return;
            peopleLoading = true;
            // Fetches at most 50 profiles whose open_to is not empty, most recently seen first.
            client.GetRaw(client.SupabaseUrl + "/rest/v1/profiles?select=*&open_to=neq.%7B%7D&order=last_seen_at.desc&limit=50",
                json =>
                {
                    peopleLoading = false;
                    people = JsonUtility.FromJson<ProfileDataList>("{\"items\":" + json + "}")?.items ?? new ProfileData[0];
                    if (isOpen && view == View.People) Render();
                },
                err =>
                {
                    // On failure, people keeps its earlier value, so a previous list stays on
                    // screen.
                    peopleLoading = false;
                    Debug.LogWarning("[FriendsUI] People failed to load: " + err);
                    if (isOpen && view == View.People) Render();
                });
        }

        private void LoadThread()
        {
            // The next poll is scheduled before any early return. If the client is missing, Update
            // still retries only every ThreadPollSeconds rather than every frame.
            nextThreadPoll = Time.unscaledTime + ThreadPollSeconds;
            SupabaseClient client = SupabaseClient.Instance;
            if (client == null || !client.IsConfigured || string.IsNullOrEmpty(threadUserId)) { Render(); return; }
            // The ids go into the query string, so they are percent-escaped.
            string me = Uri.EscapeDataString(client.UserId ?? "");
            string them = Uri.EscapeDataString(threadUserId);
            string filter = "or=(and(from_user_id.eq." + me + ",to_user_id.eq." + them + "),and(from_user_id.eq." + them
                          + ",to_user_id.eq." + me + "))&order=id.desc&limit=100";
            // Each load takes a new ticket, and Close bumps it too. A reply is used only if no
            // later load or Close has happened, so a slow answer never overwrites a newer thread
            // or redraws a closed window.
            int request = ++threadRequest;
            client.GetRaw(client.SupabaseUrl + "/rest/v1/direct_messages?" + filter, json =>
            {
                // This also drops replies for a thread that has since been swapped for another one
                // through OpenDMThread.
                if (request != threadRequest) return;
                // JsonUtility cannot parse a top-level array, so the response is wrapped as the
                // "items" field of an object.
                threadRows = JsonUtility.FromJson<SupabaseClient.DirectMessageRowList>("{\"items\":" + json + "}")?.items
                             ?? new SupabaseClient.DirectMessageRow[0];
                // The query asks for the newest 100 messages, newest first. Reversing lists them
                // oldest at the top.
                Array.Reverse(threadRows);
                Render();
            }, err => Debug.LogWarning("[FriendsUI] Messages failed to load: " + err));
        }

        private void SendMessage()
        {
            string text = messageInput != null ? messageInput.text.Trim() : "";
            SupabaseClient client = SupabaseClient.Instance;
            if (text.Length == 0 || client == null || !client.IsConfigured || string.IsNullOrEmpty(threadUserId)) return;
            // The recipient is captured now because threadUserId may point at another player by
            // the time the reply arrives.
            string to = threadUserId;
            // The box is cleared right away so a second Enter cannot send the same text twice.
            messageInput.text = "";
            // The JSON is assembled by hand, so every value has to go through EscapeJson.
            string body = "{\"from_user_id\":\"" + SupabaseClient.EscapeJson(client.UserId ?? "") + "\",\"to_user_id\":\""
                        + SupabaseClient.EscapeJson(to) + "\",\"message\":\"" + SupabaseClient.EscapeJson(text) + "\"}";
            client.PostJson(client.SupabaseUrl + "/rest/v1/direct_messages", body, _ =>
            {
                RealtimeRoom.Poke(to, "dm");
                // Only reloads if the same thread is still open.
                if (view == View.Thread && threadUserId == to) LoadThread();
            }, err =>
            {
                Debug.LogWarning("[FriendsUI] Message not sent: " + err);
                // The text is restored only if the box is still empty, so anything typed since
                // then is kept.
                if (messageInput != null && messageInput.text.Length == 0) messageInput.text = text;
            });
        }
    }
}

// Imported by the chat input; holds nothing of its own.
namespace NorsaVia.Social { }
