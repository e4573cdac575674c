/*
 * Builds an admin window with two tabs, surveys and reports, that opens only for a signed-in
 * admin. Start creates the panel, tab strip, a scrolling body, a separate reports area and a
 * status line, then hides them all through a CanvasGroup and registers with UIMenuManager.
 * OpenSection shows the window, and ShowSection swaps between the body, filled by a lazily built
 * SurveyDesk that calls back into this class, and the reports area handed to ReportsAdminUI.
 * Update closes on Escape and refreshes a static open-report count every 90 seconds. The static
 * State and ResultsText give a text summary of the first instance found.
 */
using System;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using NorsaVia.Network;
using static NorsaVia.Network.Surveys;

namespace NorsaVia.UI
{
    /// <summary>
    /// Order -100 runs this component's Start and Update ahead of scripts left at the default order
    /// 0.
    /// </summary>
    [DefaultExecutionOrder(-100)]
    public class AdminMenuUI : MonoBehaviour
    {
        /// <summary>
        /// Section keys, index-aligned with SectionNames and the tab buttons; ShowSection compares
        /// Sections[i] with the wanted key to light the matching tab.
        /// </summary>
        private static readonly string[] Sections = { "surveys", "reports" };

        private CanvasGroup group;
        private RectTransform panel;
        private RectTransform bodyRect;
        private RectTransform reportsArea;
        private RectTransform content;
        private ScrollRect scroll;
        private TextMeshProUGUI status;
        private Button actionButton;
        /// <summary>
        /// Tab labels, in the same order as Sections, so the tab callback can map a clicked index
        /// straight to its key.
        /// </summary>
        private static readonly string[] SectionNames = { "Surveys", "Reports" };
        private Button[] tabButtons;
        /// <summary>
        /// Kept across Close, so Toggle reopens whichever tab was last shown.
        /// </summary>
        private string section = "surveys";
        /// <summary>
        /// Unscaled time when the report count is next due; starting at 0 makes the first Update
        /// with Allowed fetch it at once.
        /// </summary>
        private float nextCount;

        // The shared survey desk.
        private SurveyDesk desk;
        /// <summary>
        /// Built on first use, and must come after Start, because the Host copies content and
        /// scroll at creation, while isShown and actionButton are lambdas read live each time.
        /// </summary>
        private SurveyDesk Desk
        {
            get
            {
                if (desk != null) return desk;
                desk = new SurveyDesk(new SurveyDesk.Host
                {
                    runner = this,
                    content = content,
                    scroll = scroll,
                    isShown = () => IsOpen && section == "surveys",
                    message = (text, error) => Message(text, error),
                    clear = ClearContent,
                    pinAction = PinAction,
                    actionButton = () => actionButton,
                }, Scope.Global);
                return desk;
            }
        }

        public bool IsOpen { get; private set; }
        /// <summary>
        /// Static, so it can be read without an instance; it holds the last fetched count and drops
        /// to 0 when the client is missing or not an admin.
        /// </summary>
        public static int OpenReports { get; private set; }

        public static bool Allowed =>
            SupabaseClient.Instance != null && SupabaseClient.Instance.IsAdmin;

        private void Start()
        {
            CafeCanvasUI.StretchFill(GetComponent<RectTransform>());
            group = gameObject.AddComponent<CanvasGroup>();

            var panelUi = GlassKit.Panel(transform, "AdminPanel", 560f, 640f);
            panel = panelUi.rect;
            GlassKit.Header(panelUi.root, "Admin", Close);

            var tabs = GlassKit.TextTabs(panel, SectionNames, i => ShowSection(Sections[i]));
            tabButtons = tabs.buttons;
            var tabsRect = (RectTransform)tabs.root.transform;
            tabsRect.anchorMin = new Vector2(0f, 1f);
            tabsRect.anchorMax = new Vector2(1f, 1f);
            tabsRect.pivot = new Vector2(0.5f, 1f);
            // The tab strip spans the panel width inset by 18 px and sits 52 to 82 px below the
            // top edge, giving a 30 px band under the header.
            tabsRect.offsetMin = new Vector2(18f, -82f);
            tabsRect.offsetMax = new Vector2(-18f, -52f);

            var body = new GameObject("Body", typeof(RectTransform));
            body.transform.SetParent(panel, false);
            bodyRect = (RectTransform)body.transform;
            bodyRect.anchorMin = Vector2.zero;
            bodyRect.anchorMax = Vector2.one;
            // Leaves 42 px at the bottom for the status line and 88 px at the top for header and
            // tabs; PinAction raises the bottom to 90 and ClearContent puts it back to 42.
            bodyRect.offsetMin = new Vector2(0f, 42f);
            bodyRect.offsetMax = new Vector2(0f, -88f);
            var scrollUi = CafeCanvasUI.CreateScrollView(body.transform, "AdminScroll");
            scroll = scrollUi.scroll;
            content = scrollUi.content;
            CafeCanvasUI.AddVerticalLayout(content.gameObject, spacing: 14f, pad: 14f, padTop: 8f);

            var reports = new GameObject("ReportsArea", typeof(RectTransform));
            reports.transform.SetParent(panel, false);
            reportsArea = (RectTransform)reports.transform;
            reportsArea.anchorMin = Vector2.zero;
            reportsArea.anchorMax = Vector2.one;
            // Reaches down to 8 px, over the status band; status is added to the panel later, so
            // as a later sibling it draws on top.
            reportsArea.offsetMin = new Vector2(0f, 8f);
            reportsArea.offsetMax = new Vector2(0f, -88f);
            reports.SetActive(false);

            status = GlassKit.Label(panel, "", 12f, GlassKit.Muted);
            // Rich text is off so message text, such as server errors, shows literally instead of
            // being parsed for tags.
            status.richText = false;
            status.textWrappingMode = TextWrappingModes.Normal;
            var statusRect = status.rectTransform;
            statusRect.anchorMin = Vector2.zero;
            statusRect.anchorMax = new Vector2(1f, 0f);
            statusRect.offsetMin = new Vector2(16f, 4f);
            statusRect.offsetMax = new Vector2(-16f, 40f);

            // Hidden by alpha and raycast blocking rather than deactivation, so Update keeps
            // running for Escape and the periodic report count.
            group.alpha = 0f;
            group.interactable = group.blocksRaycasts = false;
            // Lets UIMenuManager ask whether this menu is open and close it; OpenSection uses the
            // same "adminmenu" key with CloseOthers.
            UIMenuManager.Register("adminmenu", () => IsOpen, Close, (RectTransform)transform);
            PhoneLayout.Watch(gameObject, LayoutWindow);
            RefreshReportCount();
        }
        private void Update()
        {
            if (IsOpen && Input.GetKeyDown(KeyCode.Escape) && !MiniDialog.IsOpen) Close();
            // Runs while closed as well, so OpenReports stays current; each refresh pushes the
            // next one 90 seconds out.
            if (Time.unscaledTime >= nextCount && Allowed)
            {
                nextCount = Time.unscaledTime + 90f;
                RefreshReportCount();
            }
        }

        private void LayoutWindow()
        {
            // LayoutWindow is passed to PhoneLayout.Watch and called from OpenSection, so it
            // returns early if Start has not built the panel yet.
            if (panel == null) return;
            // Keep the fixed desktop footprint, but reduce its local coordinate
            // size when the fixed canvas is upscaled into the phone screen so
            // small tabs and rows do not become finger-sized.
            float scale = PhoneLayout.Compact
                ? Mathf.Clamp(1f / PhoneLayout.TouchScale, 1f, 2.5f)
                : 1f;
            // Example: TouchScale 0.5 gives scale 2, and on a canvas 824 wide the width is
            // min(560, (824 - 24) / 2) = 400 local units, drawn 800 wide; a TouchScale of 1 or
            // more clamps the scale to 1.
            panel.localScale = Vector3.one * scale;
            panel.anchorMin = panel.anchorMax = new Vector2(0.5f, 1f);
            panel.pivot = new Vector2(0.5f, 1f);
            panel.sizeDelta = new Vector2(
                Mathf.Min(560f, (PhoneLayout.CanvasWidth - 24f) / scale),
                Mathf.Min(660f, (PhoneLayout.CanvasHeight - CafeCanvasUI.DockTopStrip - 76f) / scale));
            // Anchored at top centre and dropped by DockTopStrip, matching the strip subtracted
            // from the height above.
            panel.anchoredPosition = new Vector2(0f, -CafeCanvasUI.DockTopStrip);
        }

        public void Toggle()
        {
            if (IsOpen) Close();
            else OpenSection(section);
        }

        public static void Open(string section)
        {
            // Acts on the first instance found and does nothing if none exists.
            var ui = FindFirstObjectByType<AdminMenuUI>();
            if (ui != null) ui.OpenSection(section);
        }

        public void OpenSection(string wanted)
        {
            // Non-admins get no window; IsOpen and the CanvasGroup stay unchanged.
            if (!Allowed) return;
            UIMenuManager.CloseOthers("adminmenu");
            IsOpen = true;
            group.alpha = 1f;
            group.interactable = group.blocksRaycasts = true;
            // Moving to last sibling draws the window above its siblings.
            transform.SetAsLastSibling();
            LayoutWindow();
            // An unknown section key falls back to surveys.
            ShowSection(Array.IndexOf(Sections, wanted) >= 0 ? wanted : "surveys");
        }

        public void Close()
        {
            IsOpen = false;
            // Cancels desk work only if a desk was built; Close never creates one.
            desk?.Cancel();
            group.alpha = 0f;
            group.interactable = group.blocksRaycasts = false;
            ReportsAdminUI.CloseCurrent();
            // Clears the EventSystem selection so no control inside the hidden window stays
            // selected.
            UnityEngine.EventSystems.EventSystem.current?.SetSelectedGameObject(null);
        }

        private void ShowSection(string wanted)
        {
            section = wanted;
            for (int i = 0; i < tabButtons.Length; i++)
                GlassKit.SetTextTabOn(tabButtons[i], Sections[i] == wanted);
            bool reports = wanted == "reports";
            bodyRect.gameObject.SetActive(!reports);
            reportsArea.gameObject.SetActive(reports);
            // Cleared before the desk opens, so any message the desk posts while opening is kept.
            Message("");
            // A pinned survey action button would sit over the reports area, so it is hidden there
            // and shown again for surveys.
            if (actionButton != null) actionButton.gameObject.SetActive(!reports);
            if (reports) ReportsAdminUI.OpenEmbedded(reportsArea);
            else
            {
                ReportsAdminUI.CloseCurrent();
                OpenSurveys();
            }
        }

        public static void RefreshReportCount()
        {
            var db = SupabaseClient.Instance;
            if (db == null || !db.IsAdmin) { OpenReports = 0; return; }
            // The count arrives in a callback; failures are ignored, leaving the previous value.
            db.GetOpenReportCount(n => OpenReports = n, _ => { });
        }

        // ---- small shared pieces -------------------------------------------

        private void Message(string text, bool error = false)
        {
            // Message can be called before Start has made the status label.
            if (status == null) return;
            status.text = text;
            status.color = error ? GlassKit.ErrorText : GlassKit.Muted;
        }

        private void ClearContent()
        {
            if (actionButton != null)
            {
                // Destroy takes effect at frame end, so deactivating first removes the button from
                // view and layout now.
                actionButton.gameObject.SetActive(false);
                Destroy(actionButton.gameObject);
            }
            actionButton = null;
            // With no pinned button, the body goes back to stopping just above the status line.
            bodyRect.offsetMin = new Vector2(0f, 42f);
            foreach (Transform child in content)
            {
                // Same reason as the button: children leave the layout this frame, before the
                // deferred Destroy.
                child.gameObject.SetActive(false);
                Destroy(child.gameObject);
            }
        }

        // A main CTA that stays put at the bottom of the window while the
        // section's content scrolls above it.
        private void PinAction(Button button)
        {
            // Kept so ClearContent can destroy it and ShowSection can hide it on the reports tab.
            actionButton = button;
            // Parented to the panel, outside the scroll view, so it does not scroll with the
            // content.
            button.transform.SetParent(panel, false);
            var rect = button.GetComponent<RectTransform>();
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = new Vector2(1f, 0f);
            rect.pivot = new Vector2(0.5f, 0f);
            // The button takes the band 42 to 80 px above the bottom, just over the status line.
            rect.offsetMin = new Vector2(14f, 42f);
            rect.offsetMax = new Vector2(-14f, 80f);
            // Lifts the body to 90 px so scrolled content ends above the pinned button.
            bodyRect.offsetMin = new Vector2(0f, 90f);
        }

        private void ScrollTop()
        {
            StartCoroutine(TopSoon());
        }

        private System.Collections.IEnumerator TopSoon()
        {
            // Waits two frames before jumping to the top (normalized 1), so the layout has settled
            // first.
            yield return null;
            yield return null;
            scroll.verticalNormalizedPosition = 1f;
        }

        // ---- automation surface --------------------------------------------

        public static string State()
        {
            var ui = FindFirstObjectByType<AdminMenuUI>();
            if (ui == null) return "none";
            // Example result: "open=True section=surveys view=... reports=3", with view present
            // only when a desk exists.
            var sb = new StringBuilder("open=").Append(ui.IsOpen)
                .Append(" section=").Append(ui.section);
            if (ui.section == "surveys" && ui.desk != null)
                sb.Append(" view=").Append(ui.desk.ViewName);
            sb.Append(" reports=").Append(OpenReports);
            return sb.ToString();
        }

        public static string ResultsText()
        {
            var ui = FindFirstObjectByType<AdminMenuUI>();
            // Returns "none" when there is no instance or the desk was never built.
            return ui == null || ui.desk == null ? "none" : ui.desk.ResultsText();
        }

        /// <summary>
        /// The first call builds the desk through the Desk property.
        /// </summary>
        private void OpenSurveys() => Desk.Open();
    }
}
