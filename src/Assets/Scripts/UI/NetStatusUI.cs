/*
 * Shows a small "Reconnecting..." pill while NetHealth.Reconnecting is true and fades it out
 * afterwards. Update builds the pill the first time a reconnect is seen, moves amount toward 1 or
 * 0, turns the pill on or off, pulses the dot and places the pill every frame. Place puts the pill
 * under the FocusPillUI's bottom edge, or at a fixed offset below PhoneLayout.PopupTop when no
 * FocusPillUI is found. Showing lets other code know when the pill is visible.
 */
using NorsaVia.Network;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NorsaVia.UI
{
    /// <summary>Stacked below FocusPillUI; sits just under the top bar.</summary>
    public class NetStatusUI : MonoBehaviour
    {
        private GameObject pillGo;
        private RectTransform pillRt;
        private CanvasGroup group;
        private TextMeshProUGUI label;
        private Image dot;
        /// <summary>
        /// Fade level from 0 to 1. It drives the CanvasGroup alpha and whether the pill is active.
        /// </summary>
        private float amount;
        private FocusPillUI focusPill;
        private float shownSince = -1f;

        /// <summary>
        /// A pill that is almost faded out already counts as not showing.
        /// </summary>
        public bool Showing => pillGo != null && amount > 0.05f;

        private void Update()
        {
            bool down = NetHealth.Reconnecting;
            if (down && pillGo == null) Build();
            float target = down ? 1f : 0f;
            // The step per second is 1/0.25 = 4 when fading in, so it takes 0.25 s, and 1/0.4 =
            // 2.5 when fading out, so it takes 0.4 s. Unscaled time keeps the fade running when
            // timeScale is 0.
            amount = Mathf.MoveTowards(amount, target, Time.unscaledDeltaTime / (down ? 0.25f : 0.4f));
            // Until the first reconnect there is no pill, so there is nothing to update.
            if (pillGo == null) return;
            if (amount <= 0.001f)
            {
                if (pillGo.activeSelf) pillGo.SetActive(false);
                shownSince = -1f;
                return;
            }
            // Records the moment the pill becomes visible. It is reset to -1 when the pill hides.
            if (!pillGo.activeSelf)
            {
                pillGo.SetActive(true);
                shownSince = Time.unscaledTime;
            }
            group.alpha = amount;
            var c = GlassKit.Amber;
            // The sine maps the dot's alpha into 0.55 (sin = -1) to 1.0 (sin = 1), so the dot
            // pulses about every 2.1 s.
            c.a = 0.55f + 0.45f * (0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 3f));
            dot.color = c;
            Place();
        }

        private void Build()
        {
            CafeCanvasUI.StretchFill(GetComponent<RectTransform>());
            var (go, _, rt) = GlassKit.Panel(transform, "NetStatusPill", 150f, 30f, 20f, 0.30f, 15, false);
            pillGo = go;
            pillRt = rt;
            // Top-centre anchor and pivot, so Place's y offset of -edge puts the pill's top edge
            // that far below the top of the canvas.
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 1f);
            group = go.AddComponent<CanvasGroup>();
            // Clicks pass through the pill.
            group.interactable = group.blocksRaycasts = false;

            var row = new GameObject("Row", typeof(RectTransform));
            row.transform.SetParent(go.transform, false);
            CafeCanvasUI.StretchFill((RectTransform)row.transform);
            var hlg = row.AddComponent<HorizontalLayoutGroup>();
            hlg.padding = new RectOffset(14, 14, 4, 4);
            hlg.spacing = 8f;
            hlg.childAlignment = TextAnchor.MiddleCenter;
            hlg.childControlWidth = hlg.childControlHeight = true;
            hlg.childForceExpandWidth = hlg.childForceExpandHeight = false;

            var dotGo = new GameObject("Dot", typeof(RectTransform));
            dotGo.transform.SetParent(row.transform, false);
            dot = dotGo.AddComponent<Image>();
            dot.raycastTarget = false;
            var dle = dotGo.AddComponent<LayoutElement>();
            dle.preferredWidth = dle.minWidth = 8f;
            dle.preferredHeight = dle.minHeight = 8f;

            label = GlassKit.Label(row.transform, "Reconnecting...", 13f, GlassKit.Text, GlassKit.Weight.SemiBold);
            label.alignment = TextAlignmentOptions.MidlineLeft;
            label.raycastTarget = false;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            // Starts hidden, and Update turns it on once amount rises.
            pillGo.SetActive(false);
        }

        private void Place()
        {
            // The lookup is cached and repeated on each call only while none has been found.
            if (focusPill == null) focusPill = FindFirstObjectByType<FocusPillUI>();
            float edge = focusPill != null ? focusPill.BottomEdge : PhoneLayout.PopupTop + 8f;
            pillRt.anchoredPosition = new Vector2(0f, -edge);
        }
    }
}
