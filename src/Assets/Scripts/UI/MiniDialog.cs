/*
 * Builds and shows a small modal dialog from a Spec and keeps at most one alive through the static
 * current reference. Show closes any open dialog, parents a full-screen layer with its own
 * high-order canvas under the UI, then Build lays out the optional parts in a fixed order and
 * sizes the card to fit. A button click passes the trimmed input text and the selected swatch
 * index to its callback, which can keep the dialog open by returning true. ToggleValue and
 * LastClosedFrame are static, so callers can still read them after the dialog is gone.
 */
using System;
using System.Collections.Generic;
using NorsaVia.Progression;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NorsaVia.UI
{
    /// <summary>A small glass dialog described by a Spec: title, body lines, an optional picture, an input field,
    /// color swatches, a toggle and a row of buttons. Only one is open at a time.</summary>
    public class MiniDialog : MonoBehaviour
    {
        public class Button
        {
            public string label;
            public bool primary;
            /// <summary>
            /// The dialog closes after the callback unless it returns true; a null callback just
            /// closes it.
            /// </summary>
            public Func<string, int, bool> onClick; // (typed text, swatch index); return true to keep the dialog open on an error
        }

        public class Spec
        {
            public string title = "";
            public string body;
            public string footnote;
            public string goldLine;
            public Texture picture;
            /// <summary>
            /// Any non-null value, even an empty string, adds the field, and Enter in it presses
            /// the first primary button.
            /// </summary>
            public string inputPlaceholder; // null disables the field
            public int inputMax = 120;
            public string inputText; // prefill
            public Color[] swatches;
            /// <summary>
            /// Index of the swatch selected at open; an index outside the array leaves no ring
            /// highlighted.
            /// </summary>
            public int swatch;
            public string toggleLabel;
            public bool toggleOn;
            public List<Button> buttons = new List<Button>();
            public float width = 340f;
        }

        /// <summary>
        /// The single open dialog; Show replaces it, and CloseCurrent and OnDestroy clear it.
        /// </summary>
        private static MiniDialog current;

        public static bool IsOpen => current != null;
        /// <summary>
        /// Reset to Spec.toggleOn by each Build and updated by the switch, so it still holds the
        /// last choice after the dialog closes.
        /// </summary>
        public static bool ToggleValue { get; private set; }
        public static int LastClosedFrame { get; private set; } = -1;

        public static void CloseCurrent()
        {
            // Destroy is deferred to the end of the frame, so current is cleared here at once
            // rather than waiting for OnDestroy.
            if (current != null) { Destroy(current.gameObject); LastClosedFrame = Time.frameCount; }
            current = null;
        }

        /// <summary>Shows an inline error; an empty message removes the label.</summary>
        public static void ShowError(string message)
        {
            // Does nothing when no dialog is open, so a callback that closed or replaced the
            // dialog cannot write into a stale label.
            if (current != null && current.errorLabel != null)
            {
                current.errorLabel.text = message ?? "";
                current.errorLabel.gameObject.SetActive(!string.IsNullOrEmpty(message));
            }
        }

        public static MiniDialog Show(Spec spec)
        {
            // Enforces the one-dialog rule before anything is built, even if no canvas is found
            // below and null is returned.
            CloseCurrent();
            var anchor = UnityEngine.Object.FindFirstObjectByType<FurnitureInfoPanelUI>();
            // The dialog is placed beside the furniture info panel when one exists, otherwise
            // under whichever canvas is found first.
            var host = anchor != null ? anchor.transform.parent : null;
            if (host == null)
            {
                var anyCanvas = UnityEngine.Object.FindFirstObjectByType<Canvas>();
                if (anyCanvas == null) return null;
                host = anyCanvas.transform;
            }
            var go = new GameObject("MiniDialog", typeof(RectTransform));
            go.transform.SetParent(host, false);
            go.transform.SetAsLastSibling();
            CafeCanvasUI.StretchFill((RectTransform)go.transform);
            var canvas = go.AddComponent<Canvas>();
            canvas.overrideSorting = true;
            // The nested canvas with override sorting draws above the host's other UI, and the
            // GraphicRaycaster lets it receive clicks.
            canvas.sortingOrder = 8000;
            go.AddComponent<GraphicRaycaster>();
            current = go.AddComponent<MiniDialog>();
            // Recorded so that Update ignores an Escape press in the same frame the dialog opened.
            current.createdFrame = Time.frameCount;
            current.Build(spec);
            return current;
        }

        private int createdFrame = -1;
        private TMP_InputField input;
        private TextMeshProUGUI errorLabel;
        private int swatch;
        private readonly List<Image> swatchRings = new List<Image>();

        private void Build(Spec spec)
        {
            swatch = spec.swatch;
            ToggleValue = spec.toggleOn;

            var (root, _, rootRect) = GlassKit.Panel(transform, "MiniDialogPanel", spec.width, 200f, 44f, 0.5f, 16, true);
            CafeCanvasUI.CenterAnchored(rootRect, spec.width, 200f);
            GlassKit.Header(root, spec.title, CloseCurrent);

            bool hasFooter = spec.buttons != null && spec.buttons.Count > 0;
            var (card, footer) = GlassKit.CardBodyAndFooter(root, hasFooter);

            if (spec.picture != null)
            {
                var pictureGo = new GameObject("Picture", typeof(RectTransform));
                pictureGo.transform.SetParent(card.transform, false);
                var raw = pictureGo.AddComponent<RawImage>();
                raw.texture = spec.picture;
                raw.raycastTarget = false;
                // Scales the picture to the card's inner width and keeps its aspect, e.g. width
                // 340 and a 616 by 308 picture give 308 * 308 / 616 = 154; the Max guards against
                // a zero width.
                float h = Mathf.Round((spec.width - 32f) * spec.picture.height / Mathf.Max(1f, spec.picture.width));
                var pil = pictureGo.AddComponent<LayoutElement>();
                pil.minHeight = pil.preferredHeight = h;
                GlassStyle.Gap(card.transform, 12f);
            }
            if (!string.IsNullOrEmpty(spec.body))
            {
                var bodyText = GlassStyle.Body(card.transform, spec.body);
                bodyText.richText = false;
            }
            if (!string.IsNullOrEmpty(spec.goldLine))
            {
                GlassStyle.Gap(card.transform, 8f);
                var gold = GlassStyle.Body(card.transform, spec.goldLine);
                gold.richText = false;
                gold.color = FoundingMembers.Gold;
            }
            if (!string.IsNullOrEmpty(spec.footnote))
            {
                GlassStyle.Gap(card.transform, 8f);
                var f = GlassStyle.Small(card.transform, spec.footnote);
                f.richText = false;
            }
            if (spec.inputPlaceholder != null)
            {
                // The gap only follows a body or footnote, so a field directly under the header
                // gets no extra space.
                if (!string.IsNullOrEmpty(spec.body) || !string.IsNullOrEmpty(spec.footnote)) GlassStyle.Gap(card.transform, 12f);
                var (field, fieldInput) = GlassKit.InputField(card.transform, spec.inputPlaceholder, spec.inputMax);
                var fieldLayout = field.GetComponent<LayoutElement>();
                if (fieldLayout == null) fieldLayout = field.AddComponent<LayoutElement>();
                fieldLayout.minHeight = fieldLayout.preferredHeight = 40f;
                input = fieldInput;
                fieldInput.characterLimit = spec.inputMax;
                if (!string.IsNullOrEmpty(spec.inputText)) fieldInput.text = spec.inputText;
                // Enter submits through the same path as clicking the primary button.
                fieldInput.onSubmit.AddListener(_ => ClickPrimary(spec));
            }
            if (spec.swatches != null && spec.swatches.Length > 0)
            {
                GlassStyle.Gap(card.transform, 12f);
                var swatchRow = new GameObject("Swatches", typeof(RectTransform));
                swatchRow.transform.SetParent(card.transform, false);
                var rowLayout = swatchRow.AddComponent<LayoutElement>();
                rowLayout.minHeight = rowLayout.preferredHeight = 30f;
                CafeCanvasUI.AddHorizontalLayout(swatchRow, 8f, false, true);
                for (int i = 0; i < spec.swatches.Length; i++)
                {
                    // Copied per iteration so each click handler keeps its own index instead of
                    // the loop's final value.
                    int idx = i;
                    var ring = GlassKit.RoundDot(swatchRow.transform, Color.white, 30f, "Ring" + i);
                    var ringLayout = ring.gameObject.GetComponent<LayoutElement>();
                    if (ringLayout == null) ringLayout = ring.gameObject.AddComponent<LayoutElement>();
                    ringLayout.minWidth = ringLayout.preferredWidth = 30f;
                    ringLayout.minHeight = ringLayout.preferredHeight = 30f;
                    var dot = GlassKit.RoundDot(ring.transform, spec.swatches[i], 24f, "Dot" + i);
                    var dr = (RectTransform)dot.transform; dr.pivot = new Vector2(0.5f, 0.5f); dr.anchorMin = dr.anchorMax = new Vector2(0.5f, 0.5f); dr.anchoredPosition = Vector2.zero; dr.sizeDelta = new Vector2(24f, 24f);
                    // Only the outer ring receives raycasts, so a click on the inner dot still
                    // reaches the ring's button.
                    dot.raycastTarget = false;
                    ring.raycastTarget = true;
                    var b = ring.gameObject.AddComponent<UnityEngine.UI.Button>();
                    b.transition = Selectable.Transition.None;
                    b.onClick.AddListener(() =>
                    {
                        swatch = idx;
                        PaintSwatches();
                        // Hands focus back to the input field so the player can keep typing after
                        // picking a color.
                        if (input != null)
                        {
                            input.Select();
                            input.ActivateInputField();
                            input.MoveTextEnd(false);
                        }
                    });
                    swatchRings.Add(ring);
                }
                PaintSwatches();
            }
            if (!string.IsNullOrEmpty(spec.toggleLabel))
            {
                GlassStyle.Gap(card.transform, 12f);
                var toggleRow = new GameObject("ToggleRow", typeof(RectTransform));
                toggleRow.transform.SetParent(card.transform, false);
                var rowLayout = toggleRow.AddComponent<LayoutElement>();
                rowLayout.minHeight = rowLayout.preferredHeight = 28f;
                CafeCanvasUI.AddHorizontalLayout(toggleRow, 12f, false, true);
                var switchGo = GlassKit.Toggle(toggleRow.transform, spec.toggleOn, on =>
                {
                    ToggleValue = on;
                }).Item1;
                var swl = switchGo.AddComponent<LayoutElement>();
                swl.minWidth = swl.preferredWidth = 40f;
                swl.minHeight = swl.preferredHeight = 24f;
                var toggleLabel = GlassStyle.H3(toggleRow.transform, spec.toggleLabel);
                toggleLabel.alignment = TextAlignmentOptions.MidlineLeft;
                toggleLabel.richText = false;
                var lab = toggleLabel.GetComponent<LayoutElement>();
                if (lab == null) lab = toggleLabel.gameObject.AddComponent<LayoutElement>();
                lab.flexibleWidth = 1f;
            }
            // Created hidden after all content and above the footer, so ShowError can reveal it
            // without rebuilding the layout.
            errorLabel = GlassStyle.Text(card.transform, "", GlassStyle.Role.Small, GlassKit.ErrorText);
            errorLabel.gameObject.SetActive(false);

            if (hasFooter)
            {
                foreach (var b in spec.buttons)
                {
                    var captured = b;
                    GameObject go; TextMeshProUGUI lt;
                    if (b.primary)
                    {
                        (go, _, lt) = GlassKit.PrimaryButton(footer.transform, b.label, () => Click(captured), null, 36f);
                    }
                    else
                    {
                        (go, _, lt) = GlassKit.SecondaryButton(footer.transform, b.label, () => Click(captured));
                        var bgImage = go.GetComponent<Image>();
                        if (bgImage != null) { bgImage.sprite = GlassKit.ChipSprite; bgImage.type = Image.Type.Sliced; }
                    }
                    var le = go.GetComponent<LayoutElement>(); if (le == null) le = go.AddComponent<LayoutElement>();
                    le.preferredHeight = 36f;
                    // Sizes each button to its label's measured width plus 28 of padding; the
                    // primary button then stretches over the remaining row width.
                    le.minWidth = Mathf.Ceil(lt.GetPreferredValues(b.label).x) + 28f;
                    if (b.primary) le.flexibleWidth = 1f;
                }
            }

            // Runs after all content is added so the card height can be measured from it.
            GlassKit.FitCard(rootRect, card, hasFooter);
            if (input != null) { input.Select(); input.ActivateInputField(); }
        }

        private void PaintSwatches()
        {
            for (int i = 0; i < swatchRings.Count; i++)
                swatchRings[i].color = i == swatch ? Color.white : new Color(1f, 1f, 1f, 0.12f);
        }

        private void ClickPrimary(Spec spec)
        {
            // Picks the first primary button in list order; with none, Enter does nothing.
            foreach (var b in spec.buttons) if (b.primary) { Click(b); return; }
        }

        private void Click(Button b)
        {
            string typed = input != null ? (input.text ?? "").Trim() : "";
            // If the callback opened a new dialog through Show, current is no longer this one, so
            // the check on the next line leaves the new dialog open.
            if (b.onClick != null && b.onClick(typed, swatch)) return;
            if (current == this) CloseCurrent();
        }

        private void Update()
        {
            // Escape closes the dialog without calling any button callback.
            if (Input.GetKeyDown(KeyCode.Escape) && Time.frameCount != createdFrame) CloseCurrent();
        }

        /// <summary>
        /// The identity check keeps a deferred destroy from clearing a dialog opened later in the
        /// same frame.
        /// </summary>
        private void OnDestroy() { if (current == this) current = null; }
    }
}
