/*
 * Builds a stack of small glass notifications in the bottom-right corner of the canvas, each of
 * which slides in, holds, fades out and is destroyed. ShowToast builds a toast at once while fewer
 * than three are live, and otherwise queues the data. Each toast's coroutine, when it finishes,
 * builds the next queued one. RepositionToasts runs on every creation and removal, and every frame
 * while any toast is live. It lifts the whole container above the task card's clearance and stacks
 * the toasts upward from the bottom. Start must have set the container before the first toast
 * appears.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections.Generic;
using System.Collections;
using NorsaVia.Progression;

namespace NorsaVia.UI
{
    /// <summary>
    /// Achievement-style toast stack beside the right-hand task card.
    /// Never blocks the room view.
    /// </summary>
    public class ToastNotificationUI : MonoBehaviour
    {
        private RectTransform container;
        /// <summary>
        /// Holds toasts that arrive while MAX_VISIBLE are on screen; one is drained each time a
        /// live toast finishes.
        /// </summary>
        private readonly Queue<ToastData> queue = new Queue<ToastData>();
        /// <summary>
        /// Kept in creation order, which RepositionToasts relies on to put the newest toast at the
        /// bottom.
        /// </summary>
        private readonly List<GameObject> activeToasts = new List<GameObject>();
        private int lastBeans = -1;
        private const int MAX_VISIBLE = 3;
        const float TOAST_HEIGHT = 40f;
        const float ToastWidth = 264f;
        private const float TOAST_SPACING = 6f;
        private const float DISPLAY_TIME = 4f;
        private const float SLIDE_DURATION = 0.25f;

        void Start()
        {
            var rt = GetComponent<RectTransform>();
            // The container is this object's own rect, pinned by its bottom-right corner; each
            // toast stretches to the container's ToastWidth.
            rt.anchorMin = new Vector2(1f, 0f);
            rt.anchorMax = new Vector2(1f, 0f);
            rt.pivot = new Vector2(1f, 0f);
            rt.sizeDelta = new Vector2(ToastWidth, 200f);
            rt.anchoredPosition = new Vector2(-14f, 14f);
            container = rt;

            var pm = ProgressionManager.Instance;
            // The handler is attached only if the manager exists when Start runs; OnDestroy
            // detaches it the same way.
            if (pm != null) pm.OnBeansChanged += OnBeansChanged;
        }

        void OnDestroy()
        {
            var pm = ProgressionManager.Instance;
            if (pm != null) pm.OnBeansChanged -= OnBeansChanged;
        }

        private void OnBeansChanged(int newTotal)
        {
            if (lastBeans < 0) { lastBeans = newTotal; return; }
            lastBeans = newTotal;
        }

        public void ShowToast(string icon, string title, string subtitle, Color accent)
        {
            ShowToast(icon, title, subtitle, accent, null);
        }

        /// <summary>
        /// Glass toast. A non-null onClick makes the whole toast a button that fires that action then
        /// dismisses.
        /// </summary>
        public void ShowToast(string icon, string title, string subtitle, Color accent, System.Action onClick)
        {
            // Keep the stack beside the card: render after the card, even if the card joined this canvas later.
            transform.SetAsLastSibling();
            var data = new ToastData { icon = icon, title = title, subtitle = subtitle, accentColor = accent, onClick = onClick };
            // A toast hidden by its own click still counts toward this limit until its coroutine
            // removes it.
            if (activeToasts.Count >= MAX_VISIBLE)
            {
                queue.Enqueue(data);
                return;
            }
            CreateToast(data);
        }

        private void CreateToast(ToastData data)
        {
            var toastGo = new GameObject("Toast", typeof(RectTransform));
            toastGo.transform.SetParent(container, false);
            var rt = toastGo.GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(0, 0);
            rt.anchorMax = new Vector2(1, 0);
            rt.pivot = new Vector2(0.5f, 0);
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = new Vector2(0, TOAST_HEIGHT);
            var panel = MidnightGlassUI.GlassFill(rt, 14, true);

            // Text starts at x = 42, so a width of 212 leaves 10 units of margin inside the
            // 264-wide toast.
            float textWidth = 212f;
            var icon = new GameObject("IconDisc", typeof(RectTransform));
            icon.transform.SetParent(toastGo.transform, false);
            var iconRt = icon.GetComponent<RectTransform>();
            iconRt.anchorMax = iconRt.anchorMin = new Vector2(0f, 1f);
            iconRt.pivot = new Vector2(0f, 1f);
            iconRt.sizeDelta = new Vector2(24, 24);
            iconRt.anchoredPosition = new Vector2(10f, -8f);
            var iconImg = icon.AddComponent<Image>();
            iconImg.sprite = GlassKit.AmberSoftSprite;
            iconImg.type = Image.Type.Sliced;
            iconImg.raycastTarget = false;
            // A null result means a short glyph, which is drawn as a text label instead of a
            // sprite.
            var iconName = ResolveIcon(data.icon);
            if (iconName != null)
            {
                var (iconGo, _) = UIIcons.Create(icon.transform, iconName, 13f, GlassKit.AmberHover);
                var irt = iconGo.GetComponent<RectTransform>();
                irt.anchorMax = irt.anchorMin = new Vector2(0.5f, 0.5f);
                irt.sizeDelta = new Vector2(13, 13);
            }
            else
            {
                var glyph = GlassKit.Label(icon.transform, data.icon, 12f, GlassKit.Text, GlassKit.Weight.Medium);
                glyph.alignment = TextAlignmentOptions.Center;
                CafeCanvasUI.StretchFill(glyph.GetComponent<RectTransform>());
            }

            bool hasSubtitle = !string.IsNullOrEmpty(data.subtitle);
            var titleText = GlassKit.Label(toastGo.transform, data.title, 12.5f, GlassKit.Text, GlassKit.Weight.SemiBold);
            titleText.alignment = TextAlignmentOptions.TopLeft;
            titleText.textWrappingMode = TextWrappingModes.NoWrap;
            titleText.overflowMode = TextOverflowModes.Ellipsis;
            var titleRt = titleText.rectTransform;
            titleRt.anchorMax = titleRt.anchorMin = new Vector2(0, 1);
            titleRt.pivot = new Vector2(0, 1);
            titleRt.sizeDelta = new Vector2(textWidth, 16);
            titleRt.anchoredPosition = new Vector2(42f, hasSubtitle ? -7f : -12f);

            float subHeight = 0f;
            if (hasSubtitle)
            {
                var subText = GlassKit.Label(toastGo.transform, data.subtitle, 11f, GlassKit.Muted, GlassKit.Weight.Regular);
                subText.alignment = TextAlignmentOptions.TopLeft;
                subText.textWrappingMode = TextWrappingModes.Normal;
                subText.overflowMode = TextOverflowModes.Ellipsis;
                // The measurement uses the real text width and is capped at TOAST_HEIGHT - 12 =
                // 28. For example, a preferred height of 30.4 rounds up to 31 and is then cut to
                // 28.
                subHeight = Mathf.Min(Mathf.Ceil(subText.GetPreferredValues(data.subtitle, textWidth, 0).y), TOAST_HEIGHT - 12);
                var subRt = subText.rectTransform;
                subRt.anchorMax = subRt.anchorMin = new Vector2(0, 1);
                subRt.pivot = new Vector2(0, 1);
                subRt.sizeDelta = new Vector2(textWidth, subHeight);
                subRt.anchoredPosition = new Vector2(42f, -23f);
            }

            // With subHeight 14 the toast grows to 23 + 14 + 8 = 45. Without a subtitle, 31 is
            // below 40, so the minimum height of 40 holds.
            float contentHeight = Mathf.Max(TOAST_HEIGHT, 23f + subHeight + 8f);
            rt.sizeDelta = new Vector2(0, contentHeight);

            var cg = toastGo.AddComponent<CanvasGroup>();
            // The toast starts invisible; AnimateToast fades it in.
            cg.alpha = 0f;
            // GlassFill can return null, and the button needs that panel as its target graphic, so
            // both conditions must hold.
            if (data.onClick != null && panel != null)
            {
                panel.raycastTarget = true;
                var button = toastGo.AddComponent<Button>();
                button.targetGraphic = panel;
                button.transition = Selectable.Transition.None;
                var action = data.onClick;
                // Clicking only deactivates the toast; the coroutine still removes and destroys it
                // after its hold.
                button.onClick.AddListener(() => { action(); toastGo.SetActive(false); });
            }

            activeToasts.Add(toastGo);
            RepositionToasts();
            // The coroutine runs on this component, not on the toast, so deactivating the toast
            // does not stop it.
            StartCoroutine(AnimateToast(toastGo, cg));
        }

        private IEnumerator AnimateToast(GameObject toastGo, CanvasGroup cg)
        {
            var rt = toastGo.GetComponent<RectTransform>();
            // Enter
            float t = 0;
            while (t < SLIDE_DURATION)
            {
                // Unscaled time keeps the slide moving even when the game's time scale is changed.
                t += Time.unscaledDeltaTime;
                // This is an ease-out cubic: halfway through, p = 1 - 0.5³ = 0.875. The toast
                // moves from 300 units right of its slot to 0.
                float p = 1f - Mathf.Pow(1f - t / SLIDE_DURATION, 3f);
                rt.anchoredPosition = new Vector2(Mathf.Lerp(300f, 0f, p), rt.anchoredPosition.y);
                cg.alpha = p;
                yield return null;
            }
            // The last step can overshoot SLIDE_DURATION and push p past 1, so the final position
            // and alpha are set exactly.
            rt.anchoredPosition = new Vector2(0f, rt.anchoredPosition.y);
            cg.alpha = 1f;

            // Hold
            yield return new WaitForSeconds(DISPLAY_TIME);

            // Exit
            t = 0;
            while (t < SLIDE_DURATION)
            {
                t += Time.unscaledDeltaTime;
                cg.alpha = 1f - (t / SLIDE_DURATION);
                yield return null;
            }
            // The toast is removed before repositioning, so the remaining toasts close the gap.
            activeToasts.Remove(toastGo);
            Destroy(toastGo);
            RepositionToasts();

            if (queue.Count > 0)
                CreateToast(queue.Dequeue());
        }

        void Update()
        {
            // This runs every frame because the card's clearance and the phone layout can change
            // while toasts are showing.
            if (activeToasts.Count > 0) RepositionToasts();
        }

        private void RepositionToasts()
        {
            if (container != null)
            {
                // Above the card's clearance, never lower than the bottom margin.
                float floor = PhoneLayout.Compact ? 70f : 14f;
                // This is the distance from the canvas centre to the stack's left edge. On a
                // 1280-wide canvas with an inset of 14 it is 640 - 14 - 264 = 362.
                float beside = PhoneLayout.CanvasWidth * 0.5f - CafeCanvasUI.RightEdgeInset - ToastWidth;
                float below = FirstQuests.ClearanceAboveCard(beside);
                // The stack sits at whichever is higher: the card's clearance or the bottom
                // margin.
                container.anchoredPosition = new Vector2(-CafeCanvasUI.RightEdgeInset, Mathf.Max(floor, below));
            }
            float y = 0;
            // The loop walks from newest to oldest, stacking upward. With a newest toast of height
            // 40, the next one sits at 40 + 6 = 46.
            for (int i = activeToasts.Count - 1; i >= 0; i--)
            {
                // This skips entries whose GameObject has already been destroyed.
                if (activeToasts[i] == null) continue;
                var rt = activeToasts[i].GetComponent<RectTransform>();
                rt.anchoredPosition = new Vector2(rt.anchoredPosition.x, y);
                y += rt.sizeDelta.y + TOAST_SPACING;
            }
        }

        private struct ToastData
        {
            public string icon;
            public string title;
            public string subtitle;
            public Color accentColor;
            public System.Action onClick;
        }

        /// <summary>Map the toast's glyph vocabulary onto real sprites; a longer name we don't recognise
        /// falls back to the bell (so a sentence is never rendered as a tofu box), a short glyph is drawn as text.</summary>
        static string ResolveIcon(string icon)
        {
            // Lookups run in order: empty input gives the bell, "!" gives the alert, then the name
            // as given is tried, then a "kit-" name with any "-circle" removed.
            if (string.IsNullOrEmpty(icon)) return "kit-bell";
            if (icon == "!") return "triangle-alert";
            if (UIIcons.Get(icon) != null) return icon;
            // For example, "check-circle" resolves to "kit-check" only if UIIcons has a sprite
            // under that name.
            if (UIIcons.Get("kit-" + icon.Replace("-circle", "")) != null) return "kit-" + icon.Replace("-circle", "");
            // An unknown name of one or two characters, such as "★", returns null and is drawn as
            // text. Anything longer falls back to the bell.
            return icon.Length > 2 ? "kit-bell" : null;
        }
    }
}
