/*
 * Builds the survey's glass UI pieces on top of GlassKit and CafeCanvasUI: labels, buttons, input
 * fields, cards, rows, a progress bar, whole question cards and a colour swatch picker. Question
 * turns one Question into a card whose control writes straight into the caller's Answer, either
 * into its text or into its choices list of option indices, and then calls changed. Choice rows
 * hold no state of their own: after every click they are repainted from answer.choices. SwatchRow
 * keeps one ring image per colour and shows the pick by recolouring those rings.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;
using static NorsaVia.Network.Surveys;

namespace NorsaVia.UI
{
    // Small glass controls for the survey, sharing GlassKit's language.
    public static class SurveyWidgets
    {
        // A single line of glass text on its own.
        public static TextMeshProUGUI Text(Transform parent, string text, float size = 13f,
            Color? color = null, bool bold = false)
        {
            // A null text becomes an empty string, and the colour falls back to GlassKit.Text.
            var t = GlassKit.Label(parent, text ?? "", size, color ?? GlassKit.Text,
                bold ? GlassKit.Weight.Bold : GlassKit.Weight.Regular);
            // With rich text off, survey text containing angle brackets is shown as typed rather
            // than read as tags.
            t.richText = false;
            t.textWrappingMode = TextWrappingModes.Normal;
            t.overflowMode = TextOverflowModes.Overflow;
            return t;
        }

        // The shared chip look, for the quieter buttons.
        public static void ChipFill(Button button)
        {
            button.image.sprite = GlassKit.ChipSprite;
            // SpriteState is a struct, so it is copied, edited and assigned back; editing the copy
            // alone would leave the button unchanged.
            var state = button.spriteState;
            state.highlightedSprite = GlassKit.ChipHoverSprite;
            state.pressedSprite = GlassKit.ChipHoverSprite;
            button.spriteState = state;
        }

        /// <summary>
        /// Primary buttons are 38 high, and the others 36 with the chip look; click is called only
        /// when pressed and must not be null by then.
        /// </summary>
        public static Button Btn(Transform parent, string label, Action click, bool primary = false,
            string name = null)
        {
            var made = primary
                ? GlassKit.PrimaryButton(parent, label, () => click(), height: 38f)
                : GlassKit.SecondaryButton(parent, label, () => click(), height: 36f);
            // With no name given, a label "Next" yields the object name "Survey_Next".
            made.root.name = name ?? "Survey_" + label;
            if (!primary) ChipFill(made.button);
            var le = made.root.GetOrAdd<LayoutElement>();
            // Min and preferred height are pinned to the same value the button was built with, so
            // a layout group neither squashes nor stretches it.
            le.minHeight = le.preferredHeight = primary ? 38f : 36f;
            return made.button;
        }

        public static TMP_InputField Field(Transform parent, string name, string placeholder,
            string value, int max, float height, Action<string> changed)
        {
            var made = GlassKit.InputField(parent, placeholder, max, 14, height, false);
            made.root.name = name;
            var le = made.root.GetOrAdd<LayoutElement>();
            le.minHeight = le.preferredHeight = height;
            // Tall fields become multi-line: the 84-high text answer in Question takes newlines,
            // while a 36-high field stays on one line.
            made.field.lineType = height > 45f ? TMP_InputField.LineType.MultiLineNewline
                                               : TMP_InputField.LineType.SingleLine;
            made.field.textComponent.richText = false;
            // The starting value is set without notifying, and the listener is added only
            // afterwards, so changed fires only for the player's edits.
            made.field.SetTextWithoutNotify(value ?? "");
            if (changed != null) made.field.onValueChanged.AddListener(v => changed(v));
            return made.field;
        }

        // A quiet panel with a vertical stack inside, for grouping a question.
        public static GameObject Card(Transform parent, string name, float pad = 14f,
                                      float spacing = 8f)
        {
            var card = CafeCanvasUI.CreatePanel(parent, name, 0f, 0f, GlassKit.InputSprite).root;
            // The card background ignores raycasts, so it never catches clicks meant for its
            // children.
            card.GetComponent<Image>().raycastTarget = false;
            CafeCanvasUI.AddVerticalLayout(card, pad, pad, pad, pad, spacing);
            return card;
        }

        public static GameObject Row(Transform parent, string name, float spacing = 8f,
                                     float height = 0f)
        {
            var row = new GameObject(name, typeof(RectTransform));
            row.transform.SetParent(parent, false);
            var g = CafeCanvasUI.AddHorizontalLayout(row, spacing, false, false);
            g.childAlignment = TextAnchor.MiddleLeft;
            // With height 0 no LayoutElement is added, and the row's height is left to the
            // enclosing layout.
            if (height > 0f)
            {
                var le = row.AddComponent<LayoutElement>();
                le.minHeight = le.preferredHeight = height;
            }
            return row;
        }

        public static Button RowBtn(GameObject row, string label, Action click, bool primary = false,
                                    string name = null)
        {
            var b = Btn(row.transform, label, click, primary, name);
            // Equal widths across the row, gaps in between.
            b.GetComponent<LayoutElement>().flexibleWidth = 1f;
            return b;
        }

        // The cue telling a player how many answers a question wants.
        public static string Hint(Question q)
        {
            // An optional multiple-choice question yields "Pick any that fit · Optional"; a
            // required single-choice or text question yields "", and Question then skips the hint
            // label.
            var cue = new List<string>();
            if (q.kind == "multiple") cue.Add("Pick any that fit");
            if (!q.required) cue.Add("Optional");
            return string.Join(" · ", cue);
        }

        /// Prompt, cue and control for one question. `changed` fires whenever
        /// the answer moves, so the caller can update its progress bar.
        public static void Question(Transform parent, Question q, int index, Answer answer,
                                    Action changed)
        {
            // Object names are one-based, so index 0 gives SurveyQuestion_1.
            var card = Card(parent, "SurveyQuestion_" + (index + 1));
            Text(card.transform, q.prompt, 14f, GlassKit.Text, bold: true).name = "Prompt";
            var cue = Hint(q);
            if (cue.Length > 0) Text(card.transform, cue, 11f, GlassKit.Muted).name = "Hint";

            // Text questions store every edit in answer.text and stop here; every other kind is
            // built as choice rows.
            if (q.kind == "text")
            {
                Field(card.transform, "SurveyText_" + (index + 1), "Your answer", answer.text,
                      1000, 84f, v => { answer.text = v; changed?.Invoke(); });
                return;
            }

            // Choice rows; every click repaints all of them.
            var rows = new List<(Image card, Image mark)>();
            for (int i = 0; i < q.options.Length; i++)
            {
                // A per-iteration copy; the loop variable i is shared by every pass, so without
                // the copy each closure would see its final value.
                var option = i;
                rows.Add(Choice(card.transform,
                    "SurveyOption_" + (index + 1) + "_" + (i + 1), q.options[i],
                    multi: q.kind == "multiple",
                    click: () =>
                    {
                        // Only "single" replaces the selection; any other non-text kind falls
                        // through to toggling.
                        if (q.kind == "single")
                        {
                            answer.choices.Clear();
                            answer.choices.Add(option);
                        }
                        else
                        {
                            // Remove returns false when the index is absent, so one call toggles:
                            // with choices {0,2}, clicking option 2 leaves {0}, and clicking
                            // option 1 gives {0,1}.
                            if (!answer.choices.Remove(option)) answer.choices.Add(option);
                        }
                        Paint(rows, answer);
                        changed?.Invoke();
                    }));
            }
            // The first paint shows any choices the Answer already holds.
            Paint(rows, answer);
        }

        /// <summary>
        /// A row's position in the list is its option index, so choices.Contains(i) decides each
        /// row's look; indices with no row are simply never painted.
        /// </summary>
        private static void Paint(List<(Image card, Image mark)> rows, Answer answer)
        {
            for (int i = 0; i < rows.Count; i++)
            {
                bool on = answer.choices.Contains(i);
                rows[i].card.sprite = on ? GlassKit.CardSelectedSprite : GlassKit.ChipSprite;
                rows[i].mark.color = on ? GlassKit.Amber : GlassKit.Faint;
            }
        }

        private static (Image card, Image mark) Choice(Transform parent, string name,
            string label, bool multi, Action click)
        {
            var pill = CafeCanvasUI.CreatePanel(parent, name, 0f, 40f, GlassKit.ChipSprite);
            var row = pill.root;
            var card = pill.image;
            card.type = Image.Type.Sliced;
            var button = row.AddComponent<Button>();
            button.targetGraphic = card;
            // The transition is None because Paint swaps the sprite itself; a tint transition
            // would be layered on top.
            button.transition = Selectable.Transition.None;
            button.onClick.AddListener(() => click());

            var layout = CafeCanvasUI.AddHorizontalLayout(row, 10f, false, false);
            layout.padding = new RectOffset(12, 12, 8, 8);
            layout.childAlignment = TextAnchor.MiddleLeft;
            row.AddComponent<LayoutElement>().minHeight = 40f;

            var mark = new GameObject("Mark", typeof(RectTransform));
            mark.transform.SetParent(row.transform, false);
            var figure = mark.AddComponent<Image>();
            // Multiple-choice marks are square and single-choice marks round; their colour is left
            // to Paint.
            figure.sprite = multi ? CafeCanvasUI.WhiteSprite : GlassKit.WhiteDiscSprite;
            figure.raycastTarget = false;
            var size = mark.AddComponent<LayoutElement>();
            size.minWidth = size.preferredWidth = 14f;
            size.minHeight = size.preferredHeight = 14f;

            var text = Text(row.transform, label, 13f, GlassKit.Text);
            text.name = "Label";
            // The label takes all leftover width, keeping the 14-wide mark at the left edge.
            text.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;

            // These are the two images Paint changes: the pill background and the mark.
            return (card, figure);
        }

        // A thin bar for "question 2 of 5". `frac` runs 0..1.
        public static void Bar(Transform parent, float frac)
        {
            var pill = CafeCanvasUI.CreatePanel(parent, "Track", 0f, 8f, GlassKit.ChipSprite);
            var track = pill.root;
            var trackImage = pill.image;
            trackImage.type = Image.Type.Sliced;
            trackImage.raycastTarget = false;
            var trackSize = track.AddComponent<LayoutElement>();
            trackSize.minHeight = trackSize.preferredHeight = 8f;

            var fill = new GameObject("Fill", typeof(RectTransform));
            fill.transform.SetParent(track.transform, false);
            var rt = (RectTransform)fill.transform;
            rt.anchorMin = Vector2.zero;
            // The fill's anchors run from the left edge to frac of the track's width with zero
            // offsets, so at 2 of 5 (0.4) it covers the left 40%; the clamp keeps values outside
            // 0..1 inside the track.
            rt.anchorMax = new Vector2(Mathf.Clamp01(frac), 1f);
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            var image = fill.AddComponent<Image>();
            image.sprite = CafeCanvasUI.WhiteSprite;
            image.color = GlassKit.Amber;
            image.raycastTarget = false;
            // Near zero the fill is hidden outright.
            fill.SetActive(frac > 0.001f);
        }

        /// <summary>
        /// 1 gives "1 question", while 0 and 2 give "0 questions" and "2 questions".
        /// </summary>
        public static string Count(int n) => n + (n == 1 ? " question" : " questions");
    }

    /// A row of coloured disks, the player picks one. The picked disk is
    /// marked by a wider amber disk behind it, separated from the colour by
    /// a thin dark one.
    public class SwatchRow : MonoBehaviour
    {
        /// <summary>
        /// The ring fills the 26-wide cell and the colour disk is 22 wide, leaving a 2-pixel amber
        /// edge on each side once selected.
        /// </summary>
        public const float Disc = 22f;
        public const float Cell = 26f;
        public const float Gap = 6f;

        /// <summary>
        /// Empty until Build runs, so before Create, Select changes nothing and Count is 0.
        /// </summary>
        private Image[] rings = new Image[0];
        private Action<int> onPick;
        /// <summary>
        /// -1 stands for no pick.
        /// </summary>
        private int selected = -1;

        public int Selected => selected;
        public int Count => rings.Length;

        /// `colours` and `names` run together; a name is the hover tooltip.
        public static SwatchRow Create(Transform parent, Color[] colours, int selected,
                                       Action<int> onPick, string name = "Swatches",
                                       string[] names = null)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var le = go.AddComponent<LayoutElement>();
            le.minHeight = le.preferredHeight = Cell;
            // Five colours give a preferred width of 5 × 26 + 4 × 6 = 154.
            le.preferredWidth = colours.Length * Cell + (colours.Length - 1) * Gap;

            var row = go.AddComponent<SwatchRow>();
            row.onPick = onPick;
            row.Build(colours, names);
            // Select records any index; one outside the range leaves every ring clear, yet
            // Selected still reports it.
            row.Select(selected);
            return row;
        }

        private void Build(Color[] colours, string[] names)
        {
            rings = new Image[colours.Length];
            for (int i = 0; i < colours.Length; i++)
            {
                var cell = new GameObject("Swatch_" + i, typeof(RectTransform));
                cell.transform.SetParent(transform, false);
                // A fixed span along the row.
                var rt = (RectTransform)cell.transform;
                // Each cell is pinned to the left middle with a left pivot, so its x is i × 32: 0,
                // 32, 64 and so on.
                rt.anchorMin = rt.anchorMax = new Vector2(0f, .5f);
                rt.pivot = new Vector2(0f, .5f);
                rt.sizeDelta = new Vector2(Cell, Cell);
                rt.anchoredPosition = new Vector2(i * (Cell + Gap), 0f);

                // Back to front: wider amber, narrow dark, then the colour itself.
                rings[i] = Dot(cell.transform, "Ring", Cell, Color.clear);
                Dot(cell.transform, "Gap", Disc + 1f, new Color(0.05f, 0.06f, 0.12f, 1f));
                var fill = Dot(cell.transform, "Fill", Disc, colours[i]);
                // Dot turns raycasts off, so only the colour disk takes clicks.
                fill.raycastTarget = true;

                var button = cell.AddComponent<Button>();
                button.targetGraphic = fill;
                button.transition = Selectable.Transition.None;
                // When names is shorter than colours, the remaining cells get no tooltip.
                if (names != null && i < names.Length)
                    UITooltip.Attach(cell, names[i], false, false);
                int index = i;
                button.onClick.AddListener(() =>
                {
                    // Select runs before onPick, so the callback already sees Selected updated.
                    Select(index);
                    onPick?.Invoke(index);
                });
            }
        }

        /// <summary>
        /// Select never calls onPick, so setting the pick from code is silent.
        /// </summary>
        public void Select(int index)
        {
            selected = index;
            for (int i = 0; i < rings.Length; i++)
                rings[i].color = i == index ? GlassKit.Amber : Color.clear;
        }

        /// <summary>
        /// A centred square image drawn with the white disc sprite, tinted by color and blind to
        /// raycasts.
        /// </summary>
        private static Image Dot(Transform parent, string name, float size, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(.5f, .5f);
            rt.pivot = new Vector2(.5f, .5f);
            rt.sizeDelta = new Vector2(size, size);
            var image = go.AddComponent<Image>();
            image.sprite = GlassKit.WhiteDiscSprite;
            image.type = Image.Type.Simple;
            image.color = color;
            image.raycastTarget = false;
            return image;
        }
    }
}
