/*
 * Keeps a capped, session-only log of chat messages and shows it in a panel that can be toggled.
 * Initialize subscribes to the chat manager's MessageLogged and Cleared events and then builds the
 * hidden UI, so it must run before Open, Close or Toggle, which all use panelCG. Each logged
 * message becomes an Entry stamped with the local hour and minute. While the panel is open, a new
 * row is appended at once; otherwise the rows are rebuilt from the entry list on the next Open.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using NorsaVia.Network;
using NorsaVia.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NorsaVia.Chat
{
    /// <summary>
    /// A scrollable log of this visit's messages. The chat bubbles drift off
    /// the top and are gone, so this is the way to go back and re-read what
    /// somebody said.
    ///
    /// This is NOT account history - it lives and dies with the session, the
    /// same as the bubbles.
    /// </summary>
    public class RoomChatHistoryUI : MonoBehaviour
    {
        /// <summary>
        /// A 51st message drops the oldest entry, so the list never holds more than 50.
        /// </summary>
        private const int MAX_ENTRIES = 50; // a visit is short; this is memory, not a database

        private ChatManager source;
        private readonly List<Entry> entries = new List<Entry>();

        private CanvasGroup panelCG;
        private RectTransform panelRt;
        private RectTransform listContent;
        private ScrollRect listScroll;
        private bool isOpen;
        public bool IsOpen => isOpen;

        public void Initialize(ChatManager chatManager)
        {
            source = chatManager;
            if (source != null)
            {
                // OnDestroy removes these handlers from the same source, so a destroyed panel
                // stops receiving messages.
                source.MessageLogged += OnMessageLogged;
                source.Cleared += OnCleared;
            }
            BuildUI();
        }

        void OnDestroy()
        {
            if (source != null)
            {
                source.MessageLogged -= OnMessageLogged;
                source.Cleared -= OnCleared;
            }
        }

        /// <summary>
        /// The bubbles going away on reset/leave takes this log with them.
        /// </summary>
        private void OnCleared()
        {
            entries.Clear();
            // listContent stays null until BuildUI runs, so a clear before that only empties the
            // entry list.
            if (listContent != null) ClearChildren(listContent);
        }

        private void OnMessageLogged(string sender, string message)
        {
            // The sender is ChatManager's display name, so a keeper's name carries its "[BOT] "
            // prefix and never matches the player's name in IsOwnSender.
            entries.Add(new Entry
            {
                sender = sender,
                message = message,
                time = DateTime.Now.ToString("HH:mm"),
                isOwn = IsOwnSender(sender),
            });
            // Trimming only touches the entry list. A row already shown for a dropped entry stays
            // in the panel until the next RebuildList.
            if (entries.Count > MAX_ENTRIES) entries.RemoveAt(0);

            if (isOpen)
            {
                AppendRow(entries[entries.Count - 1]);
                StartCoroutine(ScrollToBottom());
            }
        }

        // Only the signed-in player's own messages count as own.
        private static bool IsOwnSender(string sender)
        {
            SupabaseClient sb = SupabaseClient.Instance;
            // Own means exact, case-sensitive equality with the signed-in user name. With no
            // client instance or an empty name, nothing counts as own.
            return sb != null && !string.IsNullOrEmpty(sb.UserName) && sb.UserName == sender;
        }

        // --- open / close ---------------------------------------------------------

        public void Toggle()
        {
            if (isOpen) Close();
            else Open();
        }

        public void Open()
        {
            // Other registered panels close first, so this one is the only menu open.
            UIMenuManager.CloseOthers("chat-history");

            isOpen = true;
            panelCG.interactable = true;
            panelCG.blocksRaycasts = true;
            StartCoroutine(CafeCanvasUI.FadeIn(panelCG, 0.15f));
            // The list is rebuilt on every open because messages logged while the panel was closed
            // were never added as rows.
            RebuildList();
        }

        public void Close()
        {
            isOpen = false;
            panelCG.interactable = false;
            panelCG.blocksRaycasts = false;
            // Interactable and raycast blocking switch off before the fade starts, so the fading
            // panel no longer catches clicks.
            StartCoroutine(CafeCanvasUI.FadeOut(panelCG, 0.12f));
        }

        void Update()
        {
            // Escape is only handled while the panel is open; nothing here reopens it.
            if (isOpen && Input.GetKeyDown(KeyCode.Escape)) Close();
        }

        // --- building -------------------------------------------------------------

        private void BuildUI()
        {
            Canvas parentCanvas = GetComponentInParent<Canvas>();
            // Without a parent canvas, the panel is parented to this object's own transform.
            Transform parent = parentCanvas != null ? parentCanvas.transform : transform;

            GameObject root = new GameObject("RoomChatHistory", typeof(RectTransform));
            root.transform.SetParent(parent, false);
            CafeCanvasUI.StretchFill(root.GetComponent<RectTransform>());

            panelCG = root.AddComponent<CanvasGroup>();
            // The panel starts invisible and ignores input; Open turns all three back on.
            panelCG.alpha = 0f;
            panelCG.interactable = false;
            panelCG.blocksRaycasts = false;

            (GameObject panelGo, _, RectTransform panelRect) =
                GlassKit.Panel(root.transform, "HistoryPanel", 400f, 460f, 44f, 0.5f, 16, null);
            panelRt = panelRect;
            CafeCanvasUI.DockToSide(panelRt, 400f, 460f);

            (GameObject titleBar, _) = GlassKit.Header(panelGo, "Room chat", () => Close());
            // The title bar is the handle that drags the whole panel rect.
            CafeCanvasUI.MakeDraggable(titleBar, panelRt, "ui_pos_chat_history");

            (GameObject scrollHost, ScrollRect scroll, RectTransform content) =
                CafeCanvasUI.CreateScrollView(panelGo.transform, "HistoryScroll");
            // under the 48px header
            RectTransform scrollRt = scrollHost.GetComponent<RectTransform>();
            // The view stretches over the panel and then gives up its top strip to the header.
            scrollRt.anchorMin = Vector2.zero;
            scrollRt.anchorMax = Vector2.one;
            scrollRt.offsetMin = Vector2.zero;
            scrollRt.offsetMax = new Vector2(0f, -48f);
            CafeCanvasUI.AddVerticalLayout(content.gameObject, 12f, 12f, 8f, 8f, 6f);
            listContent = content;
            listScroll = scroll;

            // Named, so it behaves the same as every other panel.
            UIMenuManager.Register("chat-history",
                () => isOpen,
                () => Close(),
                panelRt);
        }

        private void RebuildList()
        {
            // Destroy takes effect at the end of the frame, so the old rows still exist this frame
            // while the new ones are added.
            ClearChildren(listContent);

            if (entries.Count == 0)
            {
                // An empty log shows one muted placeholder and skips the scroll, since there is
                // nothing to reach.
                GlassKit.Label(listContent, "No messages yet this visit.", 13f, GlassKit.Muted);
                return;
            }

            foreach (Entry entry in entries) AppendRow(entry);
            StartCoroutine(ScrollToBottom());
        }

        // One row: "sender .... time" over the message.
        private void AppendRow(Entry e)
        {
            GameObject row = new GameObject("HistoryRow", typeof(RectTransform));
            row.transform.SetParent(listContent, false);
            CafeCanvasUI.AddVerticalLayout(row, 0f, 0f, 0f, 0f, 2f);

            GameObject head = new GameObject("Head", typeof(RectTransform));
            head.transform.SetParent(row.transform, false);
            CafeCanvasUI.AddHorizontalLayout(head, 0f, false, true);
            head.AddComponent<LayoutElement>().flexibleWidth = 1f;

            // Own messages use amber and others the normal text colour. The name takes the
            // flexible width, and the time gets a fixed 40 pixels on the right.
            TextMeshProUGUI who = GlassKit.Label(head.transform, e.sender,
                12f, e.isOwn ? GlassKit.Amber : GlassKit.Text, GlassKit.Weight.SemiBold);
            who.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
            who.textWrappingMode = TextWrappingModes.Normal;
            who.overflowMode = TextOverflowModes.Overflow;

            TextMeshProUGUI when = GlassKit.Label(head.transform, e.time,
                11f, GlassKit.Muted);
            when.gameObject.AddComponent<LayoutElement>().preferredWidth = 40f;
            when.alignment = TextAlignmentOptions.Right;

            // Bubbles carry the story on its own line so it doesn't wrap into prose;
            // strip it for the body, keep it for the button.
            string prefix = StoryRef.FirstPrefix(e.message);
            // The story reference is stripped only when a prefix was found. If stripping leaves
            // nothing, no body label is made and the row shows just the story line.
            string body = prefix != null ? StoryRef.Strip(e.message) : e.message;

            if (!string.IsNullOrEmpty(body))
            {
                TextMeshProUGUI bodyLabel = GlassKit.Label(row.transform, body, 13f, GlassKit.Text);
                bodyLabel.textWrappingMode = TextWrappingModes.Normal;
                bodyLabel.overflowMode = TextOverflowModes.Overflow;
            }

            if (prefix != null)
            {
                // Same open the news list uses, keyed by prefix.
                string label = StoryRef.ChipTextFor(prefix, 40);
                // If the news feed no longer knows the prefix, the text appears as a muted label
                // instead of a button, so it offers nothing to click.
                if (NewsFeed.Find(prefix) == null) GlassKit.Label(row.transform, label, 13f, GlassKit.Muted);
                else
                {
                    (GameObject btn, _, TextMeshProUGUI btnLabel) =
                        GlassKit.SecondaryButton(row.transform, label, () => NewsListUI.TryOpenStory(prefix), GlassKit.Amber);
                    btnLabel.alignment = TextAlignmentOptions.Left;
                    btnLabel.overflowMode = TextOverflowModes.Ellipsis;
                    btn.AddComponent<LayoutElement>().preferredHeight = 28f;
                }
            }

            // Each row fits its preferred height, so the list's vertical layout stacks wrapped
            // messages without overlap.
            row.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        }

        private IEnumerator ScrollToBottom()
        {
            // two frames: the content fitter has to re-fit before the position means anything
            yield return null;
            yield return null;
            // A normalized vertical position of 0 is the bottom of a ScrollRect, which puts the
            // newest row in view.
            if (listScroll != null) listScroll.verticalNormalizedPosition = 0f;
        }

        private static void ClearChildren(RectTransform parent)
        {
            // The loop counts down from the last child, so the index stays valid through every
            // iteration.
            for (int i = parent.childCount - 1; i >= 0; i--)
                Destroy(parent.GetChild(i).gameObject);
        }

        private class Entry
        {
            /// <summary>
            /// The time is stored as a preformatted "HH:mm" string taken when the message was
            /// logged, not when the row is drawn.
            /// </summary>
            public string sender, message, time;
            public bool isOwn;
        }
    }
}
