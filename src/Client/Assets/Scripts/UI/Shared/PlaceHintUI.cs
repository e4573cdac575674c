/*
 * Shows a pill at the top centre of the screen while a furniture item is being placed or moved,
 * naming the item and listing the controls. BuildUI creates the pill once and hides it. Update
 * finds the FurniturePlacement by polling, shows the pill whenever that placement has a ghost, and
 * on touch phones swaps the R and Esc keycaps for a Rotate button. The Rotate and Cancel buttons
 * call the placement directly.
 */
using NorsaVia.Furniture;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NorsaVia.UI
{
    /// <summary>
    /// Tells you, while you are placing furniture, what the controls are: keycaps on a desktop,
    /// Rotate and Cancel buttons on a touch phone.
    /// </summary>
    public class PlaceHintUI : MonoBehaviour
    {
        static Sprite kbdSprite;
        /// <summary>
        /// The keycap sprite is built once through GetOrCreateSprite under the kit.kbd key and
        /// cached in this static field for every instance.
        /// </summary>
        static Sprite KbdSprite => kbdSprite ??= CafeCanvasUI.GetOrCreateSprite("kit.kbd", CafeUI.RoundedRectWithBorder(
            "kit.kbd", CafeUI.SR(22), CafeUI.SR(22), CafeUI.SR(6), GlassKit.ChipHover, GlassKit.ChipHover, GlassKit.Edge, CafeUI.SR(1), 1f),
            new Vector4(CafeUI.SR(6), CafeUI.SR(6), CafeUI.SR(6), CafeUI.SR(6)));

        void Start() => BuildUI();

        void BuildUI()
        {
            CafeCanvasUI.StretchFill((RectTransform)transform);
            var (go, bg, rect) = CafeCanvasUI.CreatePanel(transform, "PlaceHint", 320, 36, null);
            bg.sprite = MidnightGlassUI.MaskSprite(18);
            bg.type = Image.Type.Sliced;
            bg.material = MidnightGlassUI.Material(true);
            bg.raycastTarget = false;
            // The host stretches over its parent, while the pill is anchored to the top centre, 68
            // units down.
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 1f); rect.pivot = new Vector2(0.5f, 1f);
            rect.anchoredPosition = new Vector2(0, -68f);
            // pill must be assigned before AddKey runs, because AddKey parents its chips and
            // labels to it.
            pill = go;

            var row = go.AddComponent<HorizontalLayoutGroup>();
            row.spacing = 10; row.padding = new RectOffset(14, 6, 0, 0);
            row.childAlignment = TextAnchor.MiddleCenter;
            row.childForceExpandWidth = row.childForceExpandHeight = false;
            row.childControlWidth = row.childControlHeight = true;
            // The layout group controls child widths and this fitter sizes the pill to their
            // preferred total. Because inactive children are left out of the layout, hiding
            // keycaps or the Rotate button narrows the pill.
            go.AddComponent<ContentSizeFitter>().horizontalFit = ContentSizeFitter.FitMode.PreferredSize;

            title = GlassKit.Label(go.transform, "", 13, GlassKit.Text, GlassKit.Weight.Bold);
            var r = AddKey("R", "rotate");
            var esc = AddKey("Esc", "cancel");
            // Holds the chip and the caption label for each key, so Update shows and hides them
            // together.
            keyChips = new[] { r[0], r[1], esc[0], esc[1] };

            // On a touch phone the keys give way to buttons you can press.
            var (rotateGo, rotateBg, _) = CafeCanvasUI.CreatePanel(go.transform, "Rotate", 66, 28, GlassKit.ChipSprite);
            rotateBg.type = Image.Type.Sliced;
            var rotateSlot = rotateGo.AddComponent<LayoutElement>();
            rotateSlot.preferredHeight = 28;
            var rotateButton = rotateGo.AddComponent<Button>();
            rotateButton.targetGraphic = rotateBg;
            rotateButton.transition = Selectable.Transition.SpriteSwap;
            rotateButton.spriteState = new SpriteState { highlightedSprite = GlassKit.ChipHoverSprite, pressedSprite = GlassKit.ChipHoverSprite };
            GlassKit.ClearStaleButtonTintFor(rotateBg);
            rotateButton.onClick.AddListener(() => placement?.RotateGhost());
            var rotateText = GlassKit.Label(rotateGo.transform, "Rotate", 13.5f, GlassKit.Text, GlassKit.Weight.SemiBold);
            rotateText.alignment = TextAlignmentOptions.Center;
            rotateText.textWrappingMode = TextWrappingModes.NoWrap;
            CafeCanvasUI.StretchFill(rotateText.GetComponent<RectTransform>());
            // Button width is the measured text width plus 20 units of padding, set as both the
            // minimum and the preferred width.
            rotateSlot.minWidth = rotateSlot.preferredWidth = Mathf.Ceil(rotateText.GetPreferredValues("Rotate").x) + 20;
            rotateButton_ = rotateGo;

            var (cancelGo, cancelBg, _) = CafeCanvasUI.CreatePanel(go.transform, "Cancel", 66, 28, GlassKit.ChipSprite);
            cancelBg.type = Image.Type.Sliced;
            var cancelSlot = cancelGo.AddComponent<LayoutElement>();
            cancelSlot.preferredHeight = 28; cancelSlot.minWidth = 62;
            var cancelButton = cancelGo.AddComponent<Button>();
            cancelButton.targetGraphic = cancelBg;
            cancelButton.transition = Selectable.Transition.SpriteSwap;
            cancelButton.spriteState = new SpriteState { highlightedSprite = GlassKit.ChipHoverSprite, pressedSprite = GlassKit.ChipHoverSprite };
            GlassKit.ClearStaleButtonTintFor(cancelBg);
            cancelButton.onClick.AddListener(() => placement?.CancelMove());
            var cancelText = GlassKit.Label(cancelGo.transform, "Cancel", 13.5f, GlassKit.Text, GlassKit.Weight.SemiBold);
            cancelText.alignment = TextAlignmentOptions.Center;
            cancelText.textWrappingMode = TextWrappingModes.NoWrap;
            CafeCanvasUI.StretchFill(cancelText.GetComponent<RectTransform>());
            cancelSlot.minWidth = cancelSlot.preferredWidth = Mathf.Ceil(cancelText.GetPreferredValues("Cancel").x) + 20;

            pill.SetActive(false);
        }

        GameObject[] AddKey(string key, string caption)
        {
            var (chip, bg, _) = CafeCanvasUI.CreatePanel(pill.transform, "Kbd_" + key, 22, 22, KbdSprite);
            bg.type = Image.Type.Sliced;
            bg.raycastTarget = false;
            var layout = chip.AddComponent<LayoutElement>();
            layout.minWidth = 22; layout.preferredHeight = 22;
            var keyText = GlassKit.Label(chip.transform, key, 11.5f, GlassKit.Text, GlassKit.Weight.Bold);
            keyText.alignment = TextAlignmentOptions.Center;
            keyText.textWrappingMode = TextWrappingModes.NoWrap;
            CafeCanvasUI.StretchFill(keyText.GetComponent<RectTransform>());
            // Keycap width is the label width plus 12, but never less than 22, so R stays square
            // and Esc grows wider.
            layout.preferredWidth = Mathf.Max(22, Mathf.Ceil(keyText.GetPreferredValues(key).x) + 10 + 2);

            var label = GlassKit.Label(pill.transform, caption, 13, GlassKit.Muted, GlassKit.Weight.Regular);
            return new[] { chip, label.gameObject };
        }

        FurniturePlacement placement;
        float nextProbe;
        GameObject pill;
        TextMeshProUGUI title;
        GameObject[] keyChips;
        GameObject rotateButton_;

        void Update()
        {
            if (Time.unscaledTime >= nextProbe)
            {
                // Searches for the placement at most four times a second, using unscaled time so a
                // zero timescale doesn't stop it. A found placement is kept until it is destroyed,
                // which makes it compare as null again.
                nextProbe = Time.unscaledTime + 0.25f;
                if (placement == null) placement = FindFirstObjectByType<FurniturePlacement>();
            }
            if (pill == null || placement == null) return;

            bool active = placement.HasGhost;
            if (pill.activeSelf != active)
            {
                pill.SetActive(active);
                // Moving the host to the last sibling when the pill appears draws it above the
                // other UI under the same parent.
                if (active) transform.SetAsLastSibling();
            }
            if (!active) return;

            bool phone = PhoneLayout.TouchPhone;
            // Only Rotate is swapped by platform; the Cancel button stays visible on every layout,
            // next to the Esc keycap on desktop.
            if (rotateButton_.activeSelf != phone) rotateButton_.SetActive(phone);
            // Each keycap is toggled only when its state is wrong, which avoids a SetActive call
            // every frame.
            foreach (var key in keyChips) { if (key.activeSelf == phone) key.SetActive(!phone); }

            var item = placement.SelectedItem;
            string name = item != null ? item.displayName : "";
            // The prefix depends on whether an already placed item is being moved; with no
            // selected item only the prefix is shown.
            title.text = (placement.IsMovingPlacedItem ? "Moving: " : "Placing: ") + name;
        }
    }
}
