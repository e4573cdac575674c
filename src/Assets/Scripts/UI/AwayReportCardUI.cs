/*
 * Fetches the owner's "while you were away" report from the server, keeps any non-empty one in
 * static state, and shows it in a fading, draggable card. CheckForReport does the fetch. Its
 * callback marks empty reports read on the server, and caches any other report in Latest with
 * HasUnreadReport set. ShowReport closes other registered menus, fills the labels from the report
 * and fades the card in. If the unread flag is set, it also clears the flag, marks the report read
 * on the server and refreshes beans when any were awarded. Start builds the UI, and ShowReport
 * uses canvasGroup and the labels without null checks, so Start must run before any report is
 * shown.
 */
using NorsaVia.Network;
using NorsaVia.Progression;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NorsaVia.UI
{
    /// <summary>
    /// The away report card — the "while you were away" summary.
    ///
    /// The server keeps one report per absence: people in the cafe, minutes
    /// spent, display views and clicks, arcade plays, new followers, open
    /// questions and bean earnings.
    ///
    /// CheckForReport() fetches the owner's report. If it has anything in it,
    /// it is cached as Latest and HasUnreadReport is set; empty reports are
    /// marked read straight away. Opening the card marks it read.
    /// OpenLatest() opens the cached report again.
    /// </summary>
    public class AwayReportCardUI : MonoBehaviour
    {
        /// <summary>
        /// Static, so every card instance sees the same flag. Only CheckForReport sets it and only
        /// ShowReport clears it.
        /// </summary>
        public static bool HasUnreadReport { get; private set; }
        /// <summary>
        /// Static, so the report outlives a closed card. OpenLatest reads it to reopen the report.
        /// </summary>
        public static SupabaseClient.AwayReportData Latest { get; private set; }

        private bool isOpen;
        private CanvasGroup canvasGroup;
        private TextMeshProUGUI periodLabel;
        /// <summary>
        /// Seven value slots, indexed the way Populate reads them: 0 visitors, 1 minutes, 2 views,
        /// 3 clicks, 4 arcade plays, 5 followers and 6 open questions. AddStatRow fills them in.
        /// </summary>
        private TextMeshProUGUI[] statValues = new TextMeshProUGUI[7];
        private TextMeshProUGUI beansLabel;
        /// <summary>
        /// The report currently on screen. It is kept apart from Latest because ShowReport accepts
        /// any report passed to it.
        /// </summary>
        private SupabaseClient.AwayReportData report;

        public bool IsOpen => isOpen;

        void Start()
        {
            // BuildUI adds the CanvasGroup, so it has to run before the alpha and raycast lines
            // below.
            BuildUI();
            canvasGroup.alpha = 0f;
            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;
            // Registers under the same key that ShowReport later passes to CloseOthers.
            UIMenuManager.Register("away-report", () => isOpen, Close, (RectTransform)transform);
        }

        void Update()
        {
            if (isOpen && Input.GetKeyDown(KeyCode.Escape)) Close();
        }

        /// <summary>
        /// Runs the GetOwnerAwayReport RPC; a report with something in it is
        /// cached as Latest and flagged through HasUnreadReport.
        /// </summary>
        public void CheckForReport()
        {
            var supa = SupabaseClient.Instance;
            // Returns silently when there is no client or no signed-in session, leaving Latest and
            // the flag as they were.
            if (supa == null || !supa.IsConfigured || !supa.IsAuthenticated) return;

            supa.GetOwnerAwayReport(rep =>
            {
                // A null report changes nothing, so an earlier unread report stays cached.
                if (rep == null) return;
                // The RPC may still hand back a report with nothing in it.
                // There is nothing to show, so retire it quietly instead of
                // keeping a blank card.
                if (!SomethingHappened(rep))
                {
                    // Null callbacks mean the result of the mark-read call is ignored.
                    supa.MarkOwnerAwayReportRead(rep.id, null, null);
                    return;
                }
                // Overwrites any previous Latest, even one that was never opened.
                Latest = rep;
                HasUnreadReport = true;
                // Silent by design: the unread flag is the tell.
            },
            err => Debug.LogWarning($"[AwayReport] Fetch failed: {err}"));
        }

        private static bool SomethingHappened(SupabaseClient.AwayReportData r)
        {
            // Any single positive field is enough. For example, a report with only beans_awarded
            // of 5 still counts, and that amount appears in the beans label rather than the grid.
            return r.unique_visitors > 0 || r.active_minutes > 0 || r.display_views > 0
                || r.display_clicks > 0 || r.arcade_plays > 0 || r.new_followers > 0
                || r.open_questions > 0 || r.beans_awarded > 0;
        }

        /// <summary>Re-open the cached report.</summary>
        public void OpenLatest()
        {
            // Does nothing before a non-empty fetch. A reopen after the first open does not mark
            // the report read again, because the flag is already cleared.
            if (Latest != null) ShowReport(Latest);
        }

        public void ShowReport(SupabaseClient.AwayReportData rep)
        {
            if (rep == null) return;
            UIMenuManager.CloseOthers("away-report");
            report = rep;
            isOpen = true;
            canvasGroup.interactable = true;
            canvasGroup.blocksRaycasts = true;
            // The text is filled in before the fade starts, so the card never shows stale values.
            Populate();
            Fade(1f);
            // Opening it is the read.
            if (HasUnreadReport)
            {
                // The flag is cleared even when no client instance exists, so the report is then
                // marked read only locally.
                HasUnreadReport = false;
                var supa = SupabaseClient.Instance;
                if (supa != null) supa.MarkOwnerAwayReportRead(rep.id, null, null);
                // Refresh bean display if beans were awarded.
                if (rep.beans_awarded > 0)
                    ProgressionManager.Instance?.RefreshBeans();
            }
        }

        public void Close()
        {
            isOpen = false;
            // isOpen is reset before the null check, so a Close before Start still leaves the
            // state consistent.
            if (canvasGroup == null) return;
            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;
            Fade(0f);
        }

        private void Fade(float target)
        {
            if (canvasGroup == null) return;
            // Outside play mode the alpha is set directly instead of being animated by a
            // coroutine.
            if (!Application.isPlaying) { canvasGroup.alpha = target; return; }
            // A target above 0.5 fades in over 0.12s, and any other target fades out over 0.10s.
            StartCoroutine(target > 0.5f
                ? CafeCanvasUI.FadeIn(canvasGroup, 0.12f)
                : CafeCanvasUI.FadeOut(canvasGroup, 0.10f));
        }

        private void Populate()
        {
            if (report == null) return;
            string from = FormatStamp(report.away_from);
            string to = FormatStamp(report.away_to);
            // Produces text such as "Mar 4, 09:15 → Mar 5, 18:40", or "?" when a stamp is missing.
            periodLabel.text = $"{from} → {to}";

            bool show = report.beans_awarded > 0;
            // When no beans were awarded the label is deactivated, so the vertical layout skips
            // it.
            beansLabel.gameObject.SetActive(show);
            if (show) beansLabel.text = $"+{report.beans_awarded} beans";

            SetStat(0, report.unique_visitors);
            SetStat(1, report.active_minutes);
            SetStat(2, report.display_views);
            SetStat(3, report.display_clicks);
            SetStat(4, report.arcade_plays);
            SetStat(5, report.new_followers);
            SetStat(6, report.open_questions);
        }

        private void SetStat(int i, long value)
        {
            // The null check covers slots that AddStatRow never assigned.
            if (statValues[i] != null) statValues[i].text = value.ToString();
        }

        private static string FormatStamp(string iso)
        {
            if (string.IsNullOrEmpty(iso)) return "?";
            // RoundtripKind keeps the kind that the string implies. A "Z" suffix gives Utc, an
            // offset gives Local, and no zone gives Unspecified, which ToLocalTime treats as UTC.
            if (System.DateTime.TryParse(iso, null,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var dt))
            {
                // Server stamps are shown in the player's local time.
                if (dt.Kind != System.DateTimeKind.Local) dt = dt.ToLocalTime();
                return dt.ToString("MMM d, HH:mm");
            }
            // A stamp that cannot be parsed is shown unchanged.
            return iso;
        }

        #region Build UI

        private void BuildUI()
        {
            var rect = GetComponent<RectTransform>();
            CafeCanvasUI.StretchFill(rect);
            // The CanvasGroup sits on the root, so fading and raycast blocking cover the whole
            // card.
            canvasGroup = gameObject.AddComponent<CanvasGroup>();

            // Small card pinned just above the bottom dock.
            var (card, _, cardRect) = GlassKit.Panel(transform, "AwayReportCard",
                272f, 340f, 44f, 0.5f, 16);
            CafeCanvasUI.DockBottomRight(cardRect, 272f, 340f, 14f, 72f);
            CafeCanvasUI.MakeDraggable(GlassKit.Header(card, "While you were away",
                () => Close(), 44f).Item1, cardRect,
                "ui_pos_away_report");

            var body = GlassKit.Body(card, 48f);
            var bodyRect = body.GetComponent<RectTransform>();
            // The 54 top inset clears the 44-high header, and the sides are inset 14 with 12 at
            // the bottom.
            bodyRect.offsetMin = new Vector2(14f, 12f);
            bodyRect.offsetMax = new Vector2(-14f, -54f);
            var bodyLayout = CafeCanvasUI.AddVerticalLayout(body, 0f, 0f, 0f, 0f, 8f);

            periodLabel = GlassKit.Label(body.transform, "", 12f, GlassKit.Muted,
                GlassKit.Weight.Regular);
            periodLabel.alignment = TextAlignmentOptions.Left;
            periodLabel.textWrappingMode = TextWrappingModes.NoWrap;
            periodLabel.overflowMode = TextOverflowModes.Ellipsis;
            periodLabel.gameObject.AddComponent<LayoutElement>().preferredHeight = 18f;

            beansLabel = GlassKit.Label(body.transform, "", 16f, GlassKit.Amber,
                GlassKit.Weight.SemiBold);
            beansLabel.alignment = TextAlignmentOptions.Left;
            beansLabel.gameObject.AddComponent<LayoutElement>().preferredHeight = 22f;

            // Stats are laid out in pairs, two per row. Slot 5 is labelled "New saves" but is
            // filled from new_followers.
            AddStatRow(body.transform, 0, "Visitors", 1, "Hangout min");
            AddStatRow(body.transform, 2, "Display views", 3, "Link clicks");
            AddStatRow(body.transform, 4, "Arcade plays", 5, "New saves");
            // An index of -1 leaves the last row with a single box.
            AddStatRow(body.transform, 6, "Open questions", -1, null);

            // Turning off forced expansion makes the rows keep their preferred heights instead of
            // stretching to fill the body.
            bodyLayout.childForceExpandHeight = false;
        }

        private void AddStatRow(Transform parent, int idxA, string labelA,
            int idxB, string labelB)
        {
            var rowGo = new GameObject("StatRow", typeof(RectTransform));
            rowGo.transform.SetParent(parent, false);
            var rowLE = rowGo.AddComponent<LayoutElement>();
            rowLE.preferredHeight = 46f;

            CafeCanvasUI.AddHorizontalLayout(rowGo, 8f, true, false);

            var boxGo = GlassKit.StatBox(rowGo.transform, labelA, "0").Item1;
            var boxLE = boxGo.AddComponent<LayoutElement>();
            boxLE.preferredHeight = 46f;
            boxLE.flexibleWidth = 1f;
            // Takes the first text component under the box as its value field, so this depends on
            // the child order that StatBox builds.
            statValues[idxA] = boxGo.GetComponentInChildren<TextMeshProUGUI>();

            // A negative second index means the row has only one box.
            if (idxB >= 0)
            {
                var boxGo2 = GlassKit.StatBox(rowGo.transform, labelB, "0").Item1;
                var boxLE2 = boxGo2.AddComponent<LayoutElement>();
                boxLE2.preferredHeight = 46f;
                boxLE2.flexibleWidth = 1f;
                statValues[idxB] = boxGo2.GetComponentInChildren<TextMeshProUGUI>();
            }
        }

        #endregion
    }
}
