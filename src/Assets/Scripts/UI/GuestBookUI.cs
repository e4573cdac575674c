/*
 * Shows the guest book of the current room as a panel that is built once and afterwards only shown
 * or hidden through its CanvasGroup. Open takes the room id from the GameManager, closes the other
 * registered menus and calls Load, which fetches up to 50 entries newest first and hands them to
 * Show to rebuild the list. Load's callbacks and Close share the request counter: each Load takes
 * a fresh number and Close raises it, so a reply that arrives after a later Load or after Close is
 * dropped. Sign posts a new entry and reloads the list only if the panel is still open.
 */
using System;
using NorsaVia.Network;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NorsaVia.UI
{
    /// <summary>
    /// The guest book of the room you are in: short notes visitors leave for the host,
    /// newest first, and a line to sign it yourself.
    /// </summary>
    public class GuestBookUI : MonoBehaviour
    {
        /// <summary>
        /// Key used to register with UIMenuManager, and the key Open passes to CloseOthers so that
        /// this panel stays open.
        /// </summary>
        private const string MenuId = "guestbook";

        /// <summary>
        /// JsonUtility matches JSON keys to field names, so these lower-case, underscored fields
        /// follow the keys of the rows the server returns.
        /// </summary>
        [Serializable]
        private class Entry
        {
            public long id;
            public string room_id;
            public string user_id;
            public string user_name;
            public string message;
            public string created_at;
        }

        /// <summary>
        /// JsonUtility cannot read a top-level array, so Load wraps the reply as {"items": …} and
        /// parses it into this class.
        /// </summary>
        [Serializable]
        private class EntryList
        {
            public Entry[] items;
        }

        private bool isOpen;
        private string roomId;
        /// <summary>
        /// Token for the newest fetch. Load increments it and Close bumps it, so a callback holding
        /// an older value does nothing.
        /// </summary>
        private int request;
        private CanvasGroup canvasGroup;
        private RectTransform panelRt;
        private RectTransform content;
        private TMP_InputField input;

        public bool IsOpen => isOpen;

        private void Start()
        {
            BuildUI();
            // Gives the menu manager this panel's open state, its close action and its rect, so
            // that opening another menu can close this one.
            UIMenuManager.Register(MenuId, () => isOpen, Close, panelRt);
        }

        private void Update()
        {
            if (isOpen && Input.GetKeyDown(KeyCode.Escape)) Close();
        }

        /// <summary>Opens the guest book of the room you are in.</summary>
        public void Open()
        {
            GameManager gm = FindFirstObjectByType<GameManager>();
            // Without a GameManager or a current room there is no book to show, and the panel
            // stays closed.
            if (gm == null || gm.CurrentRoomData == null) return;
            // Open can run before Start, so the panel is built here if it does not exist yet.
            if (canvasGroup == null) BuildUI();
            UIMenuManager.CloseOthers(MenuId);
            roomId = gm.CurrentRoomData.id;
            isOpen = true;
            canvasGroup.alpha = 1f;
            canvasGroup.interactable = true;
            canvasGroup.blocksRaycasts = true;
            // Moves the panel to the end of its siblings so that it draws above them.
            transform.SetAsLastSibling();
            Load();
        }

        public void Close()
        {
            isOpen = false;
            // Invalidates any fetch still in flight, so its reply cannot refill the list after
            // closing.
            request++;
            // The panel may never have been built, and there is then nothing to hide.
            if (canvasGroup == null) return;
            canvasGroup.alpha = 0f;
            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;
        }

        private void Load()
        {
            // Clears the old list right away, even if the client check below then replaces this
            // note.
            Show(null, "Loading…");
            SupabaseClient client = SupabaseClient.Instance;
            if (client == null || !client.IsConfigured) { Show(null, "The guest book is unavailable right now."); return; }
            // Example: this Load takes 3. If Close then raises request to 4, the reply still
            // carrying 3 is ignored.
            int asked = ++request;
            // Filters on the escaped room id, selects every column, orders by descending id and
            // caps the result at 50 rows.
            client.GetRaw(client.SupabaseUrl + "/rest/v1/guestbook_entries?room_id=eq." + Uri.EscapeDataString(roomId)
                          + "&select=*&order=id.desc&limit=50", json =>
            {
                if (asked != request) return;
                // A reply of [] parses to an empty array, and a failed parse falls back to one.
                // Either way the list shows the "be the first" note.
                Entry[] rows = JsonUtility.FromJson<EntryList>("{\"items\":" + json + "}")?.items ?? new Entry[0];
                Show(rows, rows.Length == 0 ? "Nobody has signed yet. Be the first!" : null);
            }, err =>
            {
                if (asked != request) return;
                Debug.LogWarning("[GuestBook] Load failed: " + err);
                Show(null, "The guest book could not be loaded.");
            });
        }

        private void Show(Entry[] rows, string note)
        {
            // Walks backwards because the children are removed while the loop runs. Destroy only
            // takes effect at the end of the frame, so each child is also deactivated, which keeps
            // the layout from placing it this frame.
            for (int i = content.childCount - 1; i >= 0; i--)
            {
                GameObject child = content.GetChild(i).gameObject;
                child.SetActive(false);
                Destroy(child);
            }
            if (note != null)
            {
                var n = GlassKit.Label(content, note, 12.5f, GlassKit.Muted);
                n.name = "Note";
                n.textWrappingMode = TextWrappingModes.Normal;
                n.gameObject.AddComponent<LayoutElement>().minHeight = 18f;
            }
            // A null rows value only shows the note, as in the loading and error cases.
            if (rows == null) return;
            foreach (Entry e in rows)
            {
                // A blank name shows as "A visitor". The header line reads name · time ago.
                var who = GlassKit.Label(content, (string.IsNullOrEmpty(e.user_name) ? "A visitor" : e.user_name)
                    + " · " + NewsFeed.TimeAgo(e.created_at), 11.5f, GlassKit.Amber, GlassKit.Weight.SemiBold);
                // Rich text is off for both the name and the message, so tags typed by users show
                // as plain text.
                who.richText = false;
                var text = GlassKit.Label(content, e.message, 13f, GlassKit.Text);
                text.name = "Entry_" + e.id;
                text.richText = false;
                text.textWrappingMode = TextWrappingModes.Normal;
                text.gameObject.AddComponent<LayoutElement>().minHeight = 18f;
            }
        }

        /// <summary>Signs the guest book with what is typed.</summary>
        private void Sign()
        {
            // For a guest, this shows the register prompt and stops.
            if (GuestGate.Block("sign guest books")) return;
            string message = input.text.Trim();
            SupabaseClient client = SupabaseClient.Instance;
            // An empty or whitespace-only message, a missing or unconfigured client, or no room
            // all do nothing, and the typed text stays in the field.
            if (message.Length == 0 || client == null || !client.IsConfigured || string.IsNullOrEmpty(roomId)) return;
            input.text = "";
            // The JSON is built by hand with every value escaped. A null user id or name is sent
            // as an empty string.
            string body = "{\"room_id\":\"" + SupabaseClient.EscapeJson(roomId) + "\",\"user_id\":\""
                        + SupabaseClient.EscapeJson(client.UserId ?? "") + "\",\"user_name\":\""
                        + SupabaseClient.EscapeJson(client.UserName ?? "") + "\",\"message\":\""
                        + SupabaseClient.EscapeJson(message) + "\"}";
            // The list reloads after a successful post only while the panel is open, because Load
            // would otherwise redraw a hidden panel.
            client.PostJson(client.SupabaseUrl + "/rest/v1/guestbook_entries", body, _ => { if (isOpen) Load(); }, err =>
            {
                Debug.LogWarning("[GuestBook] Sign failed: " + err);
                if (input.text.Length == 0) input.text = message;
            });
        }

        private void BuildUI()
        {
            // Guards against building twice, since both Start and Open call this method.
            if (canvasGroup != null) return;
            CafeCanvasUI.StretchFill(GetComponent<RectTransform>());
            canvasGroup = gameObject.AddComponent<CanvasGroup>();
            canvasGroup.alpha = 0f;
            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;

            var (panel, _, rt) = GlassKit.Panel(transform, "GuestBookPanel", 340, 440);
            panelRt = rt;
            CafeCanvasUI.DockToSide(rt, 340, 440, true);
            CafeCanvasUI.MakeDraggable(GlassKit.Header(panel, "Guest book", Close).Item1, panelRt, "ui_pos_guestbook");

            var body = GlassKit.Body(panel);
            var bodyRt = body.GetComponent<RectTransform>();
            // The body is inset 56 from the bottom and 50 from the top. The sign row spans 10 to
            // 48 from the bottom, so an 8-unit gap lies between the two.
            bodyRt.offsetMin = new Vector2(10, 56);
            bodyRt.offsetMax = new Vector2(-10, -50);
            var (scrollGo, _, list) = GlassKit.Scroll(body.transform, "Entries");
            CafeCanvasUI.StretchFill(scrollGo.GetComponent<RectTransform>());
            content = list;
            // The layout sets each child's size and stretches rows to full width but not in
            // height, so every entry keeps its own preferred height.
            var vl = CafeCanvasUI.AddVerticalLayout(content.gameObject, 4f, 4f, 4f, 4f, 4f);
            vl.childControlWidth = true;
            vl.childControlHeight = true;
            vl.childForceExpandWidth = true;
            vl.childForceExpandHeight = false;

            var signRow = new GameObject("SignRow", typeof(RectTransform));
            signRow.transform.SetParent(panel.transform, false);
            var srt = (RectTransform)signRow.transform;
            srt.anchorMin = new Vector2(0f, 0f);
            srt.anchorMax = new Vector2(1f, 0f);
            srt.pivot = new Vector2(0.5f, 0f);
            srt.offsetMin = new Vector2(10f, 10f);
            srt.offsetMax = new Vector2(-10f, 48f);
            CafeCanvasUI.AddHorizontalLayout(signRow, 6f, true, true);
            var (inputGo, field) = GlassKit.InputField(signRow.transform, "Leave a note for the host…", 200, 14, 38f);
            inputGo.name = "GuestBookInput";
            // A flexible width of 1 lets the input take all of the row width the Sign button
            // leaves.
            inputGo.AddComponent<LayoutElement>().flexibleWidth = 1f;
            input = field;
            // Pressing Enter in the field and clicking the button both go through Sign.
            input.onSubmit.AddListener(_ => Sign());
            var (signGo, _, _) = GlassKit.Btn(signRow.transform, "Sign", Sign, 'p');
            signGo.name = "GuestBookSign";
        }
    }
}
