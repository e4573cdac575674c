/*
 * Builds a side panel at runtime that lists one room's daily activity for the last seven days,
 * fetched through SupabaseClient. Start builds the hierarchy and hides it. Open stores the room
 * id, fades the panel in and calls Load, which clears old rows, shows a loading line and, on
 * success, adds one row for each day with any non-zero counter. Close, the header button and
 * Escape all fade the panel out. The isOpen flag is shared with the success callback, so results
 * that arrive after Close are dropped; Open needs BuildUI to have run, since it uses canvasGroup
 * unchecked.
 */
using System;
using System.Collections.Generic;
using NorsaVia.Network;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NorsaVia.UI
{
    /// <summary>
    /// Summary of the current room's activity over the last 7 days.
    /// </summary>
    public class RoomStatsPanelUI : MonoBehaviour
    {
        /// <summary>
        /// Shown both as the initial text and after a successful load in which every day is empty,
        /// replacing the loading text.
        /// </summary>
        const string EmptyText = "No room activity in the last 7 days";

        bool isOpen;
        CanvasGroup canvasGroup;
        GameObject panelGo;
        RectTransform panelRt;
        Transform rowsParent;
        TextMeshProUGUI roomLabel, emptyLabel;
        string roomId;

        public bool IsOpen => isOpen;

        void Start()
        {
            BuildUI();
            // The panel starts invisible and click-through; alpha is set directly here rather than
            // faded.
            canvasGroup.alpha = 0;
            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;
            // The key must match the one Open passes to CloseOthers; state and closing are handed
            // over as delegates over isOpen and Close.
            UIMenuManager.Register("room-stats", () => isOpen, () => Close(), panelRt);
        }

        void Update()
        {
            if (isOpen && Input.GetKeyDown(KeyCode.Escape)) Close();
        }

        public void Open(string roomId, string roomName)
        {
            // An empty id returns before any state changes, so the panel stays as it was.
            if (string.IsNullOrEmpty(roomId)) return;
            UIMenuManager.CloseOthers("room-stats");
            this.roomId = roomId;
            isOpen = true;
            canvasGroup.interactable = true;
            canvasGroup.blocksRaycasts = true;
            // Example: roomName "Lobby" gives "Lobby · last 7 days", while a null or empty name
            // gives just "Last 7 days".
            if (roomLabel != null)
                roomLabel.text = string.IsNullOrEmpty(roomName) ? "Last 7 days" : $"{roomName} · last 7 days";
            Fade(1f);
            Load();
        }

        public void Close()
        {
            isOpen = false;
            // isOpen is cleared even before BuildUI has run, so Close can be called before Start.
            if (canvasGroup == null) return;
            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;
            Fade(0f);
        }

        void Fade(float target)
        {
            if (canvasGroup == null) return;
            // Outside play mode alpha jumps straight to the target instead of animating.
            if (!Application.isPlaying) { canvasGroup.alpha = target; return; }
            // Targets above 0.5 fade in over 0.12 s; anything else fades out over 0.1 s.
            StartCoroutine(target > 0.5f ? CafeCanvasUI.FadeIn(canvasGroup, 0.12f) : CafeCanvasUI.FadeOut(canvasGroup, 0.1f));
        }

        void Load()
        {
            var client = SupabaseClient.Instance;
            // Returns before clearing rows or showing the loading text, so the panel keeps
            // whatever it showed before.
            if (client == null || !client.IsConfigured || string.IsNullOrEmpty(roomId)) return;
            ClearRows();
            if (emptyLabel != null)
            {
                emptyLabel.text = "Loading…";
                emptyLabel.gameObject.SetActive(true);
            }
            client.GetRoomStats7d(roomId,
                onSuccess: days =>
                {
                    // A response after Close, or a null list, is ignored; rows are cleared again
                    // so each response replaces whatever is shown.
                    if (!isOpen || days == null) return;
                    ClearRows();
                    bool any = false;
                    foreach (var d in days)
                    {
                        // A day whose counters are all zero gets no row; if every day is skipped,
                        // any stays false and the empty message shows.
                        if (DayIsEmpty(d)) continue;
                        any = true;
                        AddDayRow(d);
                    }
                    if (emptyLabel != null)
                    {
                        emptyLabel.text = EmptyText;
                        emptyLabel.gameObject.SetActive(!any);
                    }
                },
                onError: err =>
                {
                    // The error text appears whether or not the panel is still open, and rows
                    // cleared at the start of Load stay cleared.
                    if (emptyLabel != null)
                    {
                        emptyLabel.text = "Could not load stats";
                        emptyLabel.gameObject.SetActive(true);
                    }
                    Debug.LogWarning($"[RoomStats] Load failed: {err}");
                });
        }

        /// <summary>
        /// True only when all seven counters are zero; a single non-zero value gives the day a row.
        /// </summary>
        static bool DayIsEmpty(SupabaseClient.RoomStatsDay d) =>
            d.unique_visitors == 0
            && d.active_minutes == 0
            && d.display_views == 0
            && d.display_clicks == 0
            && d.arcade_plays == 0
            && d.new_followers == 0
            && d.open_questions == 0;

        void ClearRows()
        {
            // Walks from the last child down so indices stay valid; Destroy takes effect at the
            // end of the frame.
            for (int i = rowsParent.childCount - 1; i >= 0; i--)
                Destroy(rowsParent.GetChild(i).gameObject);
        }

        void AddDayRow(SupabaseClient.RoomStatsDay d)
        {
            // Each row is 44 units high, with a fixed 62-wide day label and a wrapping summary
            // that takes the remaining width.
            var row = new GameObject($"Day_{d.day}", typeof(RectTransform));
            row.transform.SetParent(rowsParent, false);
            var rowL = row.AddComponent<LayoutElement>();
            rowL.preferredHeight = 44f;
            CafeCanvasUI.AddHorizontalLayout(row, 10f, false, false);

            var dayLbl = GlassKit.Label(row.transform, FormatDay(d.day), 12f, GlassKit.Text, GlassKit.Weight.SemiBold);
            dayLbl.alignment = TextAlignmentOptions.Left;
            dayLbl.textWrappingMode = TextWrappingModes.NoWrap;
            var dayL = dayLbl.gameObject.AddComponent<LayoutElement>();
            dayL.minWidth = 62f; dayL.preferredWidth = 62f;

            var body = GlassKit.Label(row.transform, DaySummary(d), 12f, GlassKit.Muted);
            body.alignment = TextAlignmentOptions.Left;
            body.textWrappingMode = TextWrappingModes.Normal;
            var bodyL = body.gameObject.AddComponent<LayoutElement>();
            bodyL.flexibleWidth = 1f;
        }

        static string FormatDay(string isoDay)
        {
            if (string.IsNullOrEmpty(isoDay)) return "?";
            // Parsed values show as abbreviated month and day in the current culture; unparsable
            // strings pass through unchanged, and null or empty shows "?".
            if (DateTime.TryParse(isoDay, null, System.Globalization.DateTimeStyles.RoundtripKind, out var dt))
                return dt.ToString("MMM d");
            return isoDay;
        }

        static string DaySummary(SupabaseClient.RoomStatsDay d)
        {
            // Visitors and active minutes always appear, even at zero; the other five appear only
            // when positive. Example: 1 visitor, 12 minutes and 3 clicks gives "1 visitor · 12
            // active mins · 3 clicks".
            var parts = new List<string>
            {
                Plural(d.unique_visitors, "visitor"),
                Plural(d.active_minutes, "active min"),
            };
            if (d.display_views > 0) parts.Add(Plural(d.display_views, "view"));
            if (d.display_clicks > 0) parts.Add(Plural(d.display_clicks, "click"));
            if (d.arcade_plays > 0) parts.Add(Plural(d.arcade_plays, "play"));
            // new_followers is shown with the unit "save".
            if (d.new_followers > 0) parts.Add(Plural(d.new_followers, "save"));
            if (d.open_questions > 0) parts.Add(Plural(d.open_questions, "question"));
            return string.Join(" · ", parts);
        }

        static string Plural(long n, string unit)
        {
            // Only exactly 1 is singular; 0 gives "0 visitors".
            if (n == 1) return $"1 {unit}";
            return $"{n} {unit}s";
        }

        void BuildUI()
        {
            var rt = GetComponent<RectTransform>();
            CafeCanvasUI.StretchFill(rt);
            canvasGroup = gameObject.AddComponent<CanvasGroup>();

            // The panel is 340 by 380 and docked to a side; the header's bar is made draggable
            // with the key "ui_pos_room_stats".
            var (go, _, r) = GlassKit.Panel(transform, "RoomStatsPanel", 340, 380);
            panelGo = go;
            panelRt = r;
            CafeCanvasUI.DockToSide(r, 340, 380, true);
            CafeCanvasUI.MakeDraggable(GlassKit.Header(panelGo, "Room stats (7 days)", () => Close()).bar, panelRt, "ui_pos_room_stats");

            var body = GlassKit.Body(panelGo);
            var bodyRt = body.GetComponent<RectTransform>();
            bodyRt.offsetMin = new Vector2(14, 10);
            // Insets the body 14 on each side, 10 from the bottom and 54 from the top.
            bodyRt.offsetMax = new Vector2(-14, -54);
            CafeCanvasUI.AddVerticalLayout(body, 0, padding: 0, spacing: 4);

            roomLabel = GlassKit.Label(body.transform, "", 12f, GlassKit.Muted);
            roomLabel.alignment = TextAlignmentOptions.TopLeft;
            roomLabel.textWrappingMode = TextWrappingModes.NoWrap;
            roomLabel.overflowMode = TextOverflowModes.Ellipsis;
            roomLabel.gameObject.AddComponent<LayoutElement>().preferredHeight = 18f;

            GlassKit.Divider(body.transform);

            var rowsGo = new GameObject("Rows", typeof(RectTransform));
            rowsGo.transform.SetParent(body.transform, false);
            // The rows container takes the spare height and sits between the divider and the empty
            // label, so message text stays below the rows.
            rowsGo.AddComponent<LayoutElement>().flexibleHeight = 1f;
            CafeCanvasUI.AddVerticalLayout(rowsGo, 0, padding: 0, spacing: 4);
            rowsParent = rowsGo.transform;

            emptyLabel = GlassKit.Label(body.transform, EmptyText, 12f, GlassKit.Muted);
            emptyLabel.alignment = TextAlignmentOptions.TopLeft;
            var emptyL = emptyLabel.gameObject.AddComponent<LayoutElement>();
            emptyL.preferredHeight = 18f;
            // Hidden until Load shows it.
            emptyLabel.gameObject.SetActive(false);
        }
    }
}
