/*
 * Keeps a stored "last active" time for the signed-in player and, on return, asks the server what
 * happened since then and shows up to four lines in a card. Start reads the stored time before
 * Update starts overwriting it once a minute. CheckOnce runs once per app session, waits, then
 * AskNow applies the first-visit and 12-hour rules before calling GetSinceLastVisit. ForceCheck
 * skips those rules, and ShowFor renders a result that has already been fetched. Show rebuilds the
 * rows, places the panel under the focus pill and asks UIMenuManager to close other menus.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using NorsaVia.Network;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NorsaVia.UI
{
    /// <summary>
    /// "While you were gone" card. When a returning player arrives, the café lists
    /// what happened since their last visit. Shares the FocusPill anchor.
    /// </summary>
    public class SinceVisitCardUI : MonoBehaviour
    {
        /// <summary>
        /// Update rewrites this once a minute while authenticated. PrefLastCard is written only
        /// after a non-forced card has lines to show.
        /// </summary>
        private const string PrefLastActive = "mc_last_active_utc";
        private const string PrefLastCard = "mc_since_card_utc";
        private const double MinHoursBetweenCards = 12; // re-enters don't nag twice a day
        private const float WaitBeforeAsking = 6f;      // let the scene and data settle

        public bool IsOpen { get; private set; }
        public string[] Lines { get; private set; } = new string[0];
        /// <summary>
        /// MinValue means no stored time, or one that could not be parsed. AskNow treats anything
        /// within a day of MinValue as a first visit.
        /// </summary>
        private DateTime previousVisit = DateTime.MinValue;

        /// <summary>
        /// Static, so the one-check-per-session rule holds across new instances of this component
        /// in the same app run.
        /// </summary>
        private static bool checkedThisSession;
        /// <summary>
        /// Starts at 0, so the first Update writes the time at once. That is why Start must read it
        /// first.
        /// </summary>
        private float nextTick;
        private CanvasGroup canvasGroup;
        private RectTransform panelRt;
        private GameObject bodyGo;
        private GameObject panelGo;

        private void Start()
        {
            // Read the stored visit time *before* this session's first pings overwrite it.
            previousVisit = ReadTime(PrefLastActive);

            BuildUI();
            canvasGroup.alpha = 0f;
            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;
            UIMenuManager.Register("since-visit", () => IsOpen, () => Close(), (RectTransform)transform);
        }

        /// <summary>
        /// Record "I'm here" — throttled to once a minute while the app is open, so the
        /// next session knows when this player was last around.
        /// </summary>
        private void Update()
        {
            // nextTick advances even when not authenticated, so a player who signs in later is
            // stamped within 60 seconds.
            if (Time.unscaledTime >= nextTick)
            {
                nextTick = Time.unscaledTime + 60f;
                var sb = SupabaseClient.Instance;
                if (sb != null && sb.IsAuthenticated)
                {
                    WriteTime(PrefLastActive, DateTime.UtcNow);
                    PlayerPrefs.Save();
                }
            }

            if (IsOpen && Input.GetKeyDown(KeyCode.Escape)) Close();
        }

        /// <summary>
        /// Ask the café what happened while this player was away. The normal return
        /// card has its own rules: seen once per 12h, held 6s so the door can settle.
        /// </summary>
        public void CheckOnce()
        {
            // The flag is set only after the sign-in checks pass, so a call made before login can
            // still run later.
            if (checkedThisSession) return;
            var sb = SupabaseClient.Instance;
            if (sb == null || !sb.IsConfigured || !sb.IsAuthenticated || sb.IsGuestAccount) return;
            checkedThisSession = true;
            StartCoroutine(AskLater(previousVisit));
        }

        /// <summary>
        /// Ask for an explicit time window, skipping the 12-hour and first-visit rules.
        /// </summary>
        public void ForceCheck(DateTime since)
        {
            // Runs without the settle delay and never stamps PrefLastCard, so it does not use up
            // the 12-hour window of the normal card.
            StartCoroutine(AskNow(since, force: true));
        }

        /// <summary>
        /// Render a server result without making a second `/since-last-visit` request.
        /// </summary>
        public bool ShowFor(SinceVisit data)
        {
            // Returns false and leaves the card untouched for null data or no lines, so the caller
            // can tell nothing was shown.
            var lines = data != null ? data.Lines() : null;
            if (lines == null || lines.Count == 0) return false;
            Show(lines);
            return true;
        }

        private IEnumerator AskLater(DateTime since)
        {
            yield return new WaitForSecondsRealtime(WaitBeforeAsking);
            yield return AskNow(since, force: false);
        }

        private IEnumerator AskNow(DateTime since, bool force)
        {
            var sb = SupabaseClient.Instance;
            if (sb == null) yield break;
            if (!force)
            {
                // For example, on a fresh install ReadTime gives MinValue, so no card is asked
                // for.
                if (since <= DateTime.MinValue.AddDays(1)) yield break;
                var lastCard = ReadTime(PrefLastCard);
                // For example, a card last shown at 08:00 UTC blocks until 20:00; at 17:00 the
                // span is 9 hours and the request is skipped. A missing key reads as MinValue,
                // giving a huge span that passes.
                if ((DateTime.UtcNow - lastCard).TotalHours < MinHoursBetweenCards) yield break;
            }

            sb.GetSinceLastVisit(since, json =>
            {
                // An empty result returns before the stamp, so it does not start the 12-hour
                // cooldown.
                var lines = SinceVisit.Parse(json).Lines();
                if (lines.Count == 0) return;
                if (!force)
                {
                    WriteTime(PrefLastCard, DateTime.UtcNow);
                    PlayerPrefs.Save();
                }
                Show(lines);
            }, err => Debug.Log("[SinceVisit] not available: " + err));
        }

        private void Show(List<string> lines)
        {
            Lines = lines.ToArray();
            // Walks backwards because detaching shifts the indices. Detaching first matters
            // because Destroy only takes effect at the end of the frame, and until then old rows
            // would still be laid out.
            for (int i = bodyGo.transform.childCount - 1; i >= 0; i--)
            {
                var child = bodyGo.transform.GetChild(i);
                child.SetParent(null);
                Destroy(child.gameObject);
            }
            // Lines keeps every entry, but only the first four get rows. For example, 6 lines give
            // Lines.Length 6 and 4 rows.
            foreach (var line in lines.GetRange(0, Mathf.Min(4, lines.Count)))
            {
                var row = new GameObject("Line", typeof(RectTransform));
                row.transform.SetParent(bodyGo.transform, false);
                var hb = CafeCanvasUI.AddHorizontalLayout(row, 8f, false, false);
                hb.childAlignment = TextAnchor.UpperLeft;
                hb.childControlWidth = true;
                hb.childControlHeight = true;
                hb.childForceExpandWidth = false;
                hb.childForceExpandHeight = false;
                var dot = GlassKit.RoundDot(row.transform, GlassKit.Amber, 6f, "Dot").gameObject.AddComponent<LayoutElement>();
                dot.preferredWidth = dot.minWidth = 6f;
                dot.preferredHeight = dot.minHeight = 6f;
                var txt = GlassStyle.Text(row.transform, line, GlassStyle.Role.Body);
                txt.textWrappingMode = TextWrappingModes.Normal;
                txt.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
            }

            // Sit just under the focus pill when it's up, otherwise just under the top edge.
            var pill = UnityEngine.Object.FindFirstObjectByType<FocusPillUI>();
            float below = pill != null ? pill.BottomEdge : PhoneLayout.PopupTop + 8f;
            // Negated because the panel is anchored and pivoted at the top, so a negative y moves
            // it down by that distance.
            panelRt.anchoredPosition = new Vector2(0f, -below);

            UIMenuManager.CloseOthers("since-visit");
            IsOpen = true;
            canvasGroup.interactable = true;
            canvasGroup.blocksRaycasts = true;
            // Forces the new rows' layout before FitCard measures the body. Without this the size
            // would come from stale layout.
            Canvas.ForceUpdateCanvases();
            GlassKit.FitCard(panelRt, bodyGo, false);
            StartCoroutine(CafeCanvasUI.FadeIn(canvasGroup, 0.2f));
        }

        public void Close()
        {
            IsOpen = false;
            // IsOpen is cleared first so the state stays consistent even if the UI was never
            // built.
            if (canvasGroup == null) return;
            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;
            StartCoroutine(CafeCanvasUI.FadeOut(canvasGroup, 0.12f));
        }

        // ------------------------------------------------------------------ build

        private void BuildUI()
        {
            var rect = GetComponent<RectTransform>();
            CafeCanvasUI.StretchFill(rect);

            canvasGroup = gameObject.AddComponent<CanvasGroup>();
            var (panel, image, prt) = GlassKit.Panel(transform, "SinceVisitCard", 300f, 160f, 44f, 0.5f, 16, true);
            panelGo = panel;
            panelRt = prt;
            // This top-centre anchor makes anchoredPosition.y a distance from the top edge. The
            // -132 only holds until Show repositions the panel.
            panelRt.anchorMin = panelRt.anchorMax = new Vector2(0.5f, 1f);
            panelRt.pivot = new Vector2(0.5f, 1f);
            panelRt.anchoredPosition = new Vector2(0f, -132f);

            GlassKit.Header(panel, "Since your last visit", () => Close(), 44f);
            var cardBody = GlassKit.CardBodyAndFooter(panel);
            bodyGo = cardBody.body;
            bodyGo.GetComponent<VerticalLayoutGroup>().spacing = 8f;
        }

        private static DateTime ReadTime(string key)
        {
            try
            {
                // AssumeUniversal with AdjustToUniversal yields a UTC DateTime, so subtracting it
                // from DateTime.UtcNow in AskNow is consistent. An empty or missing value fails to
                // parse and falls through to MinValue.
                if (DateTime.TryParse(PlayerPrefs.GetString(key, ""), System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var d))
                    return d;
            }
            catch (Exception) { }
            return DateTime.MinValue;
        }

        private static void WriteTime(string key, DateTime utc)
        {
            // The round-trip "o" format keeps the full precision and UTC marker that ReadTime
            // parses back.
            try { PlayerPrefs.SetString(key, utc.ToString("o", System.Globalization.CultureInfo.InvariantCulture)); }
            catch (Exception) { }
        }
    }
}
