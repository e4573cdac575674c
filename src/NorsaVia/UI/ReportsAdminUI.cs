/*
 * Lists user reports for admins, either embedded in an area the Admin menu passes in or, when not
 * embedded, as a centred panel of its own, one card per report fetched from SupabaseClient. A
 * single static instance holds the live view. OpenEmbedded creates it, Build lays out the
 * open/closed toggle, scroll list and status label, then Load fetches rows and Fill rebuilds the
 * cards. Flipping the toggle reloads. Closing a report through the dialog calls CloseReport, then
 * reloads the current view and refreshes the navigator badge. Text and CloseFirst expose the same
 * state as plain strings and a dialog-free close for level checks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using NorsaVia.Network;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ReportRow = NorsaVia.Network.SupabaseClient.ReportRow;

namespace NorsaVia.UI
{
    /// <summary>
    /// The admin reviews: the reports people have sent, each one showing
    /// who reported, what it is about, where in the cafe, the free text and
    /// the chat that was captured with it, if any. Open reports by default,
    /// with a toggle to see what has been closed. Admin only.
    /// </summary>
    public class ReportsAdminUI : MonoBehaviour
    {
        /// <summary>
        /// At most one view is live at a time; the static entry points act on it, and CloseCurrent
        /// and OnDestroy clear it.
        /// </summary>
        private static ReportsAdminUI current;

        public static bool IsOpen => current != null;

        // Works with or without the element selected, so the panel managers
        // can shut the reviews when someone switches away.
        public static void CloseCurrent()
        {
            if (current != null) Destroy(current.gameObject);
            // Cleared at once because Destroy only takes effect at the end of the frame, so IsOpen
            // reads false straight away.
            current = null;
        }

        /// <summary>
        /// Which set the list shows; Load captures it so replies for an older setting can be
        /// dropped.
        /// </summary>
        private bool showClosed;
        /// <summary>
        /// When set, Build skips the own panel and header, and Update skips Escape handling.
        /// </summary>
        private bool embedded;
        private RectTransform listContent;
        private TextMeshProUGUI statusLabel;
        /// <summary>
        /// Last loaded result, read by Text and CloseFirst; Fill also resets it to empty while a
        /// load is pending.
        /// </summary>
        private ReportRow[] rows = Array.Empty<ReportRow>();
        /// <summary>
        /// One of "loading", "loaded" or "error", reported by Text.
        /// </summary>
        private string loadState = "loading";

        public static void Open()
        {
            var c = SupabaseClient.Instance;
            // Non-admins get nothing; OpenEmbedded repeats the check because it can be called
            // directly.
            if (c == null || !c.IsAdmin) return;
            AdminMenuUI.Open("reports");
        }

        // Same contents inside another panel's area - the Admin menu's
        // navigator uses this so one shell holds every item.
        public static void OpenEmbedded(RectTransform area)
        {
            var c = SupabaseClient.Instance;
            if (c == null || !c.IsAdmin || area == null) return;
            // Any earlier view is torn down first so only one instance exists.
            CloseCurrent();
            var go = new GameObject("ReportsAdmin", typeof(RectTransform));
            go.transform.SetParent(area, false);
            CafeCanvasUI.StretchFill((RectTransform)go.transform);
            current = go.AddComponent<ReportsAdminUI>();
            // Must be set before Build, which reads it to choose between the embedded and
            // standalone layout.
            current.embedded = true;
            current.Build();
            current.Load();
        }

        // One report per line, for the level checks.
        public static string Text()
        {
            // "closed" is the answer when no view exists.
            if (current == null) return "closed";
            var sb = new StringBuilder();
            // Header line, e.g. "state=loaded showClosed=False count=2", followed by one Describe
            // line per row.
            sb.Append("state=").Append(current.loadState).Append(" showClosed=")
              .Append(current.showClosed).Append(" count=").Append(current.rows.Length).Append('\n');
            foreach (var r in current.rows) sb.Append(Describe(r)).Append('\n');
            return sb.ToString();
        }

        private static string Describe(ReportRow r)
        {
            var sb = new StringBuilder();
            sb.Append(r.id).Append(" | ").Append(r.created_at).Append(" | ").Append(r.kind)
              .Append(" | ").Append(r.reporter_name).Append(" reported ")
              .Append(string.IsNullOrEmpty(r.target_name) ? "-" : r.target_name)
              .Append(" | room ").Append(string.IsNullOrEmpty(r.room_name) ? "-" : r.room_name)
              .Append(" | ").Append(r.reason).Append(" | ").Append(r.text);
            // Each captured chat line goes on its own indented line below the report.
            if (r.chat != null) foreach (var l in r.chat) sb.Append("\n    chat: ").Append(l);
            // Close time and note are written only when status is exactly "closed".
            if (r.status == "closed")
                sb.Append("\n    closed: ").Append(r.closed_at).Append(" note: ").Append(r.admin_note);
            return sb.ToString();
        }

        // -------------------------------------------------------------- build

        private void Build()
        {
            GameObject panel = gameObject;
            // Height reserved for the standalone header: 44 px, or 0 when embedded.
            float top = embedded ? 0f : 44f;
            if (!embedded)
            {
                var parent = (RectTransform)transform.parent;
                // Panel size follows the parent within limits, e.g. a 1080x1920 parent gives
                // 460x640, and a 250 px wide parent still gets 280.
                float w = Mathf.Clamp(parent.rect.width - 20f, 280f, 460f);
                float h = Mathf.Clamp(parent.rect.height - 40f, 300f, 640f);
                var p = GlassKit.Panel(transform, "ReportsPanel", w, h);
                panel = p.root;
                CafeCanvasUI.CenterAnchored(p.rect, w, h);
                GlassKit.Header(panel, "Reports", CloseCurrent);
            }

            // The closed/open switch sits above the list, one tap either way.
            var row = new GameObject("ClosedRow", typeof(RectTransform));
            row.transform.SetParent(panel.transform, false);
            var rowRect = (RectTransform)row.transform;
            rowRect.anchorMin = new Vector2(0f, 1f);
            rowRect.anchorMax = new Vector2(1f, 1f);
            rowRect.pivot = new Vector2(0.5f, 1f);
            // Row sits 12 to 48 px below the top reserve, 36 px tall; with top 44 that is -92 to
            // -56 from the panel's top edge.
            rowRect.offsetMin = new Vector2(16f, -top - 48f);
            rowRect.offsetMax = new Vector2(-16f, -top - 12f);
            CafeCanvasUI.AddHorizontalLayout(row, 12f, false, true);
            // Starts off, matching showClosed's default; each change stores the new value and
            // reloads.
            var toggle = GlassKit.Toggle(row.transform, false, on =>
            {
                showClosed = on;
                Load();
            });
            var sw = toggle.go.AddComponent<LayoutElement>();
            sw.minWidth = sw.preferredWidth = 40f;
            sw.minHeight = sw.preferredHeight = 24f;
            var label = GlassStyle.H3(row.transform, "Show closed reports");
            label.alignment = TextAlignmentOptions.MidlineLeft;
            GlassKit.GetOrAdd<LayoutElement>(label.gameObject).flexibleWidth = 1f;

            var scroll = GlassKit.Scroll(panel.transform, "List");
            var contentRect = scroll.rect;
            var rt = (RectTransform)scroll.root.transform;
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            // List fills the panel but begins 52 px below the reserve, 4 px under the toggle row.
            rt.offsetMin = new Vector2(0f, 0f); rt.offsetMax = new Vector2(0f, -top - 52f);

            var group = contentRect.gameObject.AddComponent<VerticalLayoutGroup>();
            group.spacing = 12f;
            group.padding = new RectOffset(16, 16, 8, 24);
            group.childControlWidth = true; group.childControlHeight = true;
            group.childForceExpandWidth = true; group.childForceExpandHeight = false;
            listContent = contentRect;

            statusLabel = GlassStyle.Text(panel.transform, "", GlassStyle.Role.Body, GlassKit.Muted);
            statusLabel.alignment = TextAlignmentOptions.Center;
            RectTransform srt = statusLabel.rectTransform;
            // Status text is a 40 px band centred over the list; SetStatus hides it whenever the
            // text is empty.
            srt.anchorMin = new Vector2(0f, 0.5f); srt.anchorMax = new Vector2(1f, 0.5f);
            srt.offsetMin = new Vector2(20f, -20f); srt.offsetMax = new Vector2(-20f, 20f);
        }

        private void Load()
        {
            var c = SupabaseClient.Instance;
            if (c == null) return;
            loadState = "loading";
            SetStatus("Loading...");
            // Old cards are cleared at once so the previous set does not show under "Loading...".
            Fill(Array.Empty<ReportRow>());
            // Captured so the reply can be matched against the filter that asked for it.
            bool wantClosed = showClosed;
            c.GetAdminReports(wantClosed, result =>
            {
                // Replies are dropped if this view was replaced or closed, or the toggle changed
                // since the request. Toggling on then off quickly: the first reply carries
                // wantClosed=true while showClosed is false, so it is ignored.
                if (current != this || wantClosed != showClosed) return;
                rows = result;
                loadState = "loaded";
                Fill(result);
                SetStatus(result.Length == 0
                    ? (wantClosed ? "No closed reports." : "No open reports.") : "");
            }, err =>
            {
                // Error replies are dropped only when this view is no longer the current one.
                if (current != this) return;
                loadState = "error";
                SetStatus("Could not load the reports.");
            });
        }

        private void SetStatus(string text)
        {
            if (statusLabel == null) return;
            statusLabel.text = text;
            statusLabel.gameObject.SetActive(!string.IsNullOrEmpty(text));
        }

        private void Fill(ReportRow[] data)
        {
            if (listContent == null) return;
            // Walks backwards so removing children does not shift the indexes still to visit.
            for (int i = listContent.childCount - 1; i >= 0; i--)
                Destroy(listContent.GetChild(i).gameObject);
            // On a non-empty fill, Load has already set rows before calling Fill.
            if (data.Length == 0)
            {
                // Destroy is deferred, so the counter has to look empty now.
                rows = data;
            }
            foreach (var r in data) AddCard(r);
            // Rebuilt now so the scroll content size matches the new cards without waiting for the
            // next layout pass.
            LayoutRebuilder.ForceRebuildLayoutImmediate(listContent);
        }

        private static string ReasonLabel(string code)
        {
            // ReasonCodes and ReasonLabels are read as index-aligned arrays; an unknown code is
            // shown as the raw code.
            int i = Array.IndexOf(ReportDialogUI.ReasonCodes, code);
            return i < 0 ? code : ReportDialogUI.ReasonLabels[i];
        }

        // "2026-07-20T11:22:33.444+00:00" -> "2026-07-20 11:22 UTC".
        private static string When(string iso)
        {
            // AssumeUniversal treats strings without an offset as UTC, and AdjustToUniversal
            // converts offsets, so "13:22+02:00" shows as 11:22 UTC. Unparsable text comes back
            // unchanged, and null becomes "".
            if (DateTime.TryParse(iso, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime t))
                return t.ToString("yyyy-MM-dd HH:mm") + " UTC";
            return iso ?? "";
        }

        private TextMeshProUGUI Line(Transform parent, string text, GlassStyle.Role role, UnityEngine.Color? color = null)
        {
            var t = GlassStyle.Text(parent, text, role, color);
            // Rich text is off so user-written report text and chat lines show literally instead
            // of being read as markup tags.
            t.richText = false;
            return t;
        }

        private void AddCard(ReportRow r)
        {
            var card = new GameObject("ReportCard", typeof(RectTransform));
            card.transform.SetParent(listContent, false);
            var bg = card.AddComponent<Image>();
            bg.sprite = GlassKit.StatCardSprite;
            bg.type = Image.Type.Sliced;
            bg.raycastTarget = false;

            var col = card.AddComponent<VerticalLayoutGroup>();
            col.padding = new RectOffset(12, 12, 12, 12);
            col.spacing = 4f;
            col.childControlWidth = true; col.childControlHeight = true;
            col.childForceExpandWidth = true; col.childForceExpandHeight = false;

            string target = string.IsNullOrEmpty(r.target_name) ? "" : r.target_name;
            // "player" uses the target name or "a player", "room" gives "the room", and any other
            // kind is shown as "a picture".
            string subject = r.kind == "player"
                ? (string.IsNullOrEmpty(target) ? "a player" : target)
                : r.kind == "room" ? "the room" : "a picture";
            Line(card.transform, When(r.created_at) + "  -  " + ReasonLabel(r.reason),
                GlassStyle.Role.Small);
            Line(card.transform,
                (string.IsNullOrEmpty(r.reporter_name) ? "Someone" : r.reporter_name) + " reported " + subject,
                GlassStyle.Role.H3);
            // For non-player kinds the target name is shown as the owner.
            if (r.kind != "player" && !string.IsNullOrEmpty(target))
                Line(card.transform, "Owner: " + target, GlassStyle.Role.Small);
            if (!string.IsNullOrEmpty(r.room_name)) Line(card.transform, "Room: " + r.room_name, GlassStyle.Role.Small);
            if (!string.IsNullOrEmpty(r.text))
                Line(card.transform, "\"" + r.text + "\"", GlassStyle.Role.Body);
            if (r.chat != null && r.chat.Length > 0)
            {
                GlassStyle.Gap(card.transform, 4f);
                Line(card.transform, "Chat lines", GlassStyle.Role.H3);
                foreach (var line in r.chat) Line(card.transform, line, GlassStyle.Role.Small, GlassKit.Bio);
            }

            if (r.status == "closed")
            {
                Line(card.transform, "Closed " + When(r.closed_at)
                    + (string.IsNullOrEmpty(r.admin_note) ? "" : "  -  " + r.admin_note),
                    GlassStyle.Role.Small, GlassKit.GreenOk);
                // Closed cards end here, with no Close button.
                return;
            }
            GlassStyle.Gap(card.transform, 4f);
            // Id copied to a local so the button's closure holds this card's report.
            string reportId = r.id;
            var close = GlassKit.SecondaryButton(card.transform, "Close", () => AskClose(reportId));
            SurveyWidgets.ChipFill(close.button);
            var cle = GlassKit.GetOrAdd<LayoutElement>(close.root);
            cle.preferredHeight = cle.minHeight = 36f;
        }

        private void AskClose(string id)
        {
            var spec = new MiniDialog.Spec
            {
                title = "Close report",
                body = "Add a note for yourself if you like.",
                inputPlaceholder = "Note (optional)",
                inputMax = 500,
            };
            spec.buttons.Add(new MiniDialog.Button { label = "Cancel" });
            spec.buttons.Add(new MiniDialog.Button
            {
                label = "Close report",
                primary = true,
                onClick = (note, _) =>
                {
                    SupabaseClient.Instance?.CloseReport(id, note,
                        () => { if (current != null) current.Load(); UpdateNavigatorBadge(); },
                        err => FindFirstObjectByType<ToastNotificationUI>()?.ShowToast(
                            "!", "Could not close", "Please try again.", GlassKit.Amber));
                    // On success, whichever view is current at that moment reloads and the
                    // navigator badge refreshes; on failure a toast is shown.
                    return false;
                },
            });
            MiniDialog.Show(spec);
        }

        // For the level checks: close whatever is first open, no dialog.
        public static string CloseFirst(string note)
        {
            if (current == null) return "closed";
            // Picks the first row, in load order, whose status is "open". With the closed filter
            // on there may be none, which gives "nothing open".
            foreach (var r in current.rows)
            {
                if (r.status != "open") continue;
                // Returns before the server answers; success reloads the current view, no error
                // callback is given, and the badge is not refreshed here.
                SupabaseClient.Instance?.CloseReport(r.id, note,
                    () => { if (current != null) current.Load(); }, null);
                return "closing " + r.id;
            }
            return "nothing open";
        }

        private static void UpdateNavigatorBadge()
        {
            AdminMenuUI.RefreshReportCount();
        }

        private void Update()
        {
            // Embedded views leave Escape to the host panel.
            if (embedded) return;
            // Escape is ignored while a MiniDialog is open, so one press does not also close the
            // reviews beneath it.
            if (!MiniDialog.IsOpen && Input.GetKeyDown(KeyCode.Escape)) CloseCurrent();
        }

        private void OnDestroy()
        {
            // Cleared only if still current, so the late destroy of a replaced instance does not
            // wipe the newer one.
            if (current == this) current = null;
            // The badge is refreshed on every destroy, whether the view was current or not.
            UpdateNavigatorBadge();
        }
    }
}
