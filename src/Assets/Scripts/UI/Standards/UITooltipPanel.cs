/*
 * Provides one shared tooltip card, found or created on demand and kept in a static field. Awake
 * builds the card, its label and a CanvasGroup that starts at zero alpha and never blocks
 * raycasts, so the card does not take pointer events from what it describes. Show and ShowBeside
 * resize the card to fit the text, place it, draw it above its siblings and fade it in, and Hide
 * fades it out. Outside play mode alpha is set directly instead of through coroutines. ShowHint
 * pairs Show with a timed Hide.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NorsaVia.UI
{
    /// Single app-wide tooltip card. Every hover tooltip routes here instead of building its own panel.
    public class UITooltipPanel : MonoBehaviour
    {
        static UITooltipPanel instance;
        RectTransform rt;
        TextMeshProUGUI label;
        CanvasGroup cg;
        Canvas canvas;
        const float FadeTime = 0.08f;

        public static UITooltipPanel Instance
        {
            get
            {
                // Used when the panel was built by some other path than EnsureCreated.
                if (instance == null) instance = FindObjectOfType<UITooltipPanel>();
                return instance;
            }
        }

        public static UITooltipPanel EnsureCreated(Canvas hostCanvas)
        {
            if (instance != null) return instance;
            if (hostCanvas == null) return null;
            var go = new GameObject("TooltipPanel", typeof(RectTransform));
            go.transform.SetParent(hostCanvas.transform, false);
            instance = go.AddComponent<UITooltipPanel>();
            // Bootstrap creates scene objects via AddComponent, where Awake may not have run yet; init directly then.
            if (!Application.isPlaying) instance.SendMessage("Awake", SendMessageOptions.DontRequireReceiver);
            return instance;
        }

        void Awake()
        {
            // Whichever instance wakes last becomes the shared one.
            instance = this;
            canvas = GetComponentInParent<Canvas>();
            // The 200 by 30 size is only a starting value; Show and ShowBeside resize the card to
            // the text.
            var (card, _, cardRt) = CafeCanvasUI.CreatePanel(transform, "TooltipCard", 200, 30, GlassKit.TooltipSprite);
            rt = cardRt;
            label = GlassKit.Label(card.transform, "", 12, Color.white, GlassKit.Weight.SemiBold);
            label.alignment = TextAlignmentOptions.Midline;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            var lrt = label.GetComponent<RectTransform>();
            CafeCanvasUI.StretchFill(lrt);
            // These 10 px insets on each side match the +20 added to the card width below.
            lrt.offsetMin = new Vector2(10, 0);
            lrt.offsetMax = new Vector2(-10, 0);
            cg = gameObject.AddComponent<CanvasGroup>();
            cg.alpha = 0;
            cg.blocksRaycasts = false;
            cg.interactable = false;
        }

        /// <summary>
        /// Fades from the current alpha, so reversing halfway does not jump, and it always takes
        /// FadeTime whatever the distance.
        /// </summary>
        IEnumerator FadeTo(float target)
        {
            float start = cg.alpha;
            float t = 0;
            while (t < FadeTime)
            {
                t += Time.unscaledDeltaTime;
                cg.alpha = Mathf.Lerp(start, target, Mathf.Clamp01(t / FadeTime));
                yield return null;
            }
            cg.alpha = target;
        }

        public void Show(string text, Vector2 screenPos)
        {
            if (label != null)
            {
                label.text = text;
                label.ForceMeshUpdate();
            }
            if (rt != null && canvas != null)
            {
                var parent = canvas.transform as RectTransform;
                // For example, a preferred width of 83.4 gives a card 104 wide, and the height
                // gets 10 px of padding.
                rt.sizeDelta = new Vector2(Mathf.Ceil(label.preferredWidth) + 20, Mathf.Ceil(label.preferredHeight) + 10);
                RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, screenPos, canvas.worldCamera, out Vector2 p);
                // Half of the canvas size, used as the bounds for the clamp below.
                var prParent = parent.rect.size * 0.5f;
                rt.pivot = new Vector2(0.5f, 0);
                // With a 1920 by 1080 canvas and a card 104 wide, x is clamped to [-900, 900]; the
                // bottom-centre pivot puts the card 14 px above the pointer, and y cannot drop
                // below -506 or let the card's top come within 8 px of the canvas top.
                rt.anchoredPosition = new Vector2(
                    Mathf.Clamp(p.x, -prParent.x + rt.sizeDelta.x * 0.5f + 8, prParent.x - rt.sizeDelta.x * 0.5f - 8),
                    Mathf.Clamp(p.y + 14, -prParent.y + 34, prParent.y - rt.sizeDelta.y - 8));
            }
            transform.SetAsLastSibling();
            // Also stops a pending HintAutoHide on this panel, so a newer Show is not hidden by an
            // older hint's timer.
            StopAllCoroutines();
            if (!Application.isPlaying)
            {
                if (cg != null) cg.alpha = 1f;
                return;
            }
            StartCoroutine(FadeTo(1));
        }

        /// <summary>Beside an on-screen anchor rect: to the right of it, or to its left when
        /// <paramref name="left"/> is set; vertically centred on the anchor.</summary>
        public void ShowBeside(string text, RectTransform target, bool left = false)
        {
            // Returns without doing anything when Awake has not built the card or when no target
            // is given.
            if (label == null || rt == null || canvas == null || target == null) return;
            label.text = text;
            label.ForceMeshUpdate();
            rt.sizeDelta = new Vector2(Mathf.Ceil(label.preferredWidth) + 20, Mathf.Ceil(label.preferredHeight) + 10);
            var parent = canvas.transform as RectTransform;
            Vector3[] c = new Vector3[4];
            target.GetWorldCorners(c);
            // GetWorldCorners gives bottom-left, top-left, top-right, bottom-right, so c[2]+c[3]
            // is the middle of the right edge and c[0]+c[1] is the middle of the left edge.
            var rightMid = (Vector2)parent.InverseTransformPoint((c[2] + c[3]) * 0.5f);
            var leftMid = (Vector2)parent.InverseTransformPoint((c[0] + c[1]) * 0.5f);
            rt.pivot = new Vector2(left ? 1 : 0, 0.5f);
            // Leaves a 10 px gap between the anchor and the card, on whichever side the card is
            // placed.
            rt.anchoredPosition = (left ? leftMid : rightMid) + new Vector2(left ? -10 : 10, 0);
            transform.SetAsLastSibling();
            StopAllCoroutines();
            if (!Application.isPlaying) { if (cg != null) cg.alpha = 1f; return; }
            StartCoroutine(FadeTo(1));
        }

        public void Hide()
        {
            // Also cancels a pending hint timer along with any fade.
            StopAllCoroutines();
            if (!Application.isPlaying) { if (cg != null) cg.alpha = 0; return; }
            if (cg != null) StartCoroutine(FadeTo(0));
        }

        /// <summary>Fire-and-forget hint card (tips, notices) that dismisses itself after a moment.
        /// Routes through the single tooltip surface; falls back to nothing if no canvas exists yet.</summary>
        public static void ShowHint(string text, Vector2 screenPos, float seconds = 2.2f)
        {
            var panel = Instance;
            if (panel == null)
            {
                // Falls back to the first Canvas found when no panel exists yet.
                var canvas = FindFirstObjectByType<Canvas>();
                if (canvas == null) return;
                panel = EnsureCreated(canvas);
            }
            if (panel == null) return;
            panel.Show(text, screenPos);
            // Runs on the panel itself, so the timer stops if the panel is destroyed or a later
            // Show or Hide stops its coroutines.
            panel.StartCoroutine(HintAutoHide(panel, seconds));
        }

        static IEnumerator HintAutoHide(UITooltipPanel panel, float seconds)
        {
            // WaitForSeconds follows scaled time, unlike the fades, so with a time scale of zero
            // the hint stays up.
            yield return new WaitForSeconds(seconds);
            if (panel != null) panel.Hide();
        }
    }
}
