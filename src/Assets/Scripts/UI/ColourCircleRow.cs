/*
 * Builds a fixed row of five circular swatch buttons once; Set then rebinds them to one furniture
 * item's colour options, styles the selected one, hides unused slots and stores the pick callback.
 * A click on a swatch and a call to PickByName both go through OnPick, which hands the chosen
 * option string to that callback, with null standing for the natural colour. Each cell stacks a
 * ring, a gap disc and a fill disc, and a nested hover component enlarges the fill under the
 * pointer.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using NorsaVia.Furniture;

namespace NorsaVia.UI
{
    /// <summary>
    /// A row of up to five colour circles for choosing a furniture colour.
    /// </summary>
    public class ColourCircleRow : MonoBehaviour
    {
        public const float Disc = 22f;
        public const float Cell = 26f;
        public const float Gap = 3f;
        private const int Slots = 5;

        private readonly Image[] rings = new Image[Slots];
        private readonly Image[] gaps = new Image[Slots];
        private readonly Image[] fills = new Image[Slots];
        private readonly Button[] buttons = new Button[Slots];
        /// <summary>
        /// Empty until Set runs, so OnPick ignores clicks before then.
        /// </summary>
        private string[] options = new string[0];
        private Action<string> onPick;

        /// <summary>
        /// 5 × 26 + 4 × 3 = 142 units, from the first cell's left edge to the last cell's right
        /// edge.
        /// </summary>
        public static float RowWidth => Slots * Cell + (Slots - 1) * Gap;

        public static ColourCircleRow Create(Transform parent, string name = "ColourRow")
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            go.transform.GetComponent<RectTransform>().sizeDelta = new Vector2(RowWidth, Cell);
            ColourCircleRow row = go.AddComponent<ColourCircleRow>();
            row.Build();
            return row;
        }

        private void Build()
        {
            for (int i = 0; i < Slots; i++)
            {
                GameObject cell = new GameObject("Colour_" + i, typeof(RectTransform));
                cell.transform.SetParent(transform, false);
                RectTransform rt = (RectTransform)cell.transform;
                rt.anchorMin = rt.anchorMax = new Vector2(0f, 0.5f);
                rt.pivot = new Vector2(0f, 0.5f);
                rt.sizeDelta = new Vector2(Cell, Cell);
                // Cells step by Cell + Gap = 29 from the left: 0, 29, 58, 87, 116, so the last one
                // ends at 142.
                rt.anchoredPosition = new Vector2(i * (Cell + Gap), 0f);

                // Later siblings draw on top, so the 22-unit fill covers the 23-unit gap disc,
                // which covers the 26-unit ring; only the outer edges show.
                rings[i] = Disc_(cell.transform, "Ring", Cell, Color.clear);
                gaps[i] = Disc_(cell.transform, "Gap", Cell - 3f, Color.clear);
                fills[i] = Disc_(cell.transform, "Fill", Disc, Color.white);
                // The fill is the only raycast target of the three discs, so clicks register on
                // the swatch itself.
                fills[i].raycastTarget = true;

                Button b = cell.AddComponent<Button>();
                b.targetGraphic = fills[i];
                b.transition = Selectable.Transition.None;
                buttons[i] = b;
                // The for variable is shared by every closure; the copy keeps each button's own
                // index instead of the final value 5.
                int index = i;
                b.onClick.AddListener(() => OnPick(index));

                // Slight zoom of the swatch on hover.
                cell.AddComponent<ColourCircleHover>().Init(fills[i]);
            }
        }

        private static Image Disc_(Transform parent, string name, float size, Color color)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(size, size);
            Image img = go.AddComponent<Image>();
            img.sprite = GlassKit.WhiteDiscSprite;
            img.type = Image.Type.Simple;
            img.color = color;
            img.raycastTarget = false;
            return img;
        }

        /// <summary>Show the available options for one item, in one selection state.</summary>
        public void Set(FurnitureData item, string selected, Action<string> pick)
        {
            onPick = pick;
            // Only the first five options get circles; slots past the end of the options are
            // hidden.
            options = FurnitureColours.Options(item);
            // Normalized so it compares directly against the option strings.
            selected = FurnitureColours.Normalize(selected);
            for (int i = 0; i < Slots; i++)
            {
                bool on = i < options.Length;
                buttons[i].gameObject.SetActive(on);
                if (!on) continue;
                bool isSel = options[i] == selected;
                fills[i].color = FurnitureColours.Circle(item, options[i]);
                // The selected option gets a full-size amber ring with a dark
                // gap inside it; the others a faint, slightly smaller ring.
                rings[i].color = isSel ? GlassKit.Amber : new Color(1f, 1f, 1f, 0.22f);
                // Unselected, a 24-unit ring around the 22-unit fill leaves a faint 1-unit edge;
                // selected, the 26-unit amber ring shows 1.5 units outside a half-unit dark band
                // from the 23-unit gap.
                rings[i].rectTransform.sizeDelta = isSel ? new Vector2(Cell, Cell) : new Vector2(Cell - 2f, Cell - 2f);
                gaps[i].color = isSel ? new Color(0.09f, 0.11f, 0.19f, 1f) : Color.clear;
                buttons[i].gameObject.name = "Colour_" + (options[i] ?? "natural");
                // The tooltip capitalises the first letter, so "walnut" reads "Walnut"; a null
                // option reads "Natural colour".
                UITooltip.Attach(buttons[i].gameObject,
                    options[i] == null ? "Natural colour" : char.ToUpperInvariant(options[i][0]) + options[i].Substring(1),
                    false, false);
            }
        }

        private void OnPick(int index)
        {
            // Indexes past the current options are ignored.
            if (index < 0 || index >= options.Length) return;
            onPick?.Invoke(options[index]);
        }

        /// <summary>Choose an option by its name.</summary>
        public bool PickByName(string name)
        {
            // Empty or "natural" become null so they match the natural-colour option.
            if (string.IsNullOrEmpty(name) || name == "natural") name = null;
            for (int i = 0; i < options.Length; i++)
                if (options[i] == name) { OnPick(i); return true; }
            // No match returns false and fires no callback.
            return false;
        }

        private sealed class ColourCircleHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
        {
            private Image fill;
            private readonly Vector3 baseScale = Vector3.one;
            public void Init(Image f) { fill = f; }
            /// <summary>
            /// Only the fill is scaled, by 1.08, so the ring and gap stay put; exit restores scale
            /// one.
            /// </summary>
            public void OnPointerEnter(PointerEventData e) { if (fill != null) fill.transform.localScale = Vector3.one * 1.08f; }
            public void OnPointerExit(PointerEventData e) { if (fill != null) fill.transform.localScale = baseScale; }
        }
    }
}
