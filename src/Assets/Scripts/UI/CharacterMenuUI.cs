// A small floating menu of actions that opens at a screen position.
// One of these at a time, and it dismisses on Escape or on any click
// outside its own rows.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

namespace NorsaVia.UI
{
    public class CharacterMenuUI : MonoBehaviour
    {
        /// <summary>
        /// One shared menu host, made on the first Show and then kept; only its root child is
        /// destroyed and rebuilt between openings.
        /// </summary>
        private static CharacterMenuUI instance;
        private GameObject root;

        /// <summary>
        /// True only while a built menu exists; after Hide the host object remains but root is
        /// null, so this reads false.
        /// </summary>
        public static bool IsOpen => instance != null && instance.root != null;

        public static void Show(Vector2 screenPos, string title, List<(string label, Action action)> items)
        {
            if (instance == null)
            {
                // A canvas object named UICanvas is tried first, then any canvas in the scene;
                // with no canvas at all Show returns and no menu opens.
                GameObject cg = GameObject.Find("UICanvas");
                Canvas canvas = cg != null ? cg.GetComponent<Canvas>() : UnityEngine.Object.FindFirstObjectByType<Canvas>();
                if (canvas == null) return;
                GameObject go = new GameObject("CharacterMenu", typeof(RectTransform));
                go.transform.SetParent(canvas.transform, false);
                CafeCanvasUI.StretchFill(go.GetComponent<RectTransform>());
                instance = go.AddComponent<CharacterMenuUI>();
            }
            instance.Build(screenPos, title, items);
        }

        public static void Hide()
        {
            if (instance != null && instance.root != null)
            {
                Destroy(instance.root);
                // Root is cleared at once because Destroy is deferred to the end of the frame, and
                // IsOpen, Update and a following Build all test root.
                instance.root = null;
            }
        }

        private void Update()
        {
            // Escape closes only while a menu is built; the host stays alive for the next Show.
            if (root != null && Input.GetKeyDown(KeyCode.Escape)) Hide();
        }

        private void Build(Vector2 screenPos, string title, List<(string label, Action action)> items)
        {
            // Any menu still open is removed first, so a second Show replaces the first rather
            // than stacking another.
            Hide();
            // Drawing last among its siblings puts the menu above panels added to the canvas after
            // the host was created.
            transform.SetAsLastSibling();
            // On touch phones a row is 40 divided by the touch scale, rounded up and never below
            // 30: a scale of 0.8 gives 50, a scale of 2 gives 20, raised to 30.
            float rowH = PhoneLayout.TouchPhone ? Mathf.Max(30f, Mathf.Ceil(40f / PhoneLayout.TouchScale)) : 30f;

            // A fullscreen catcher behind the menu, so any click that isn't
            // the menu just dismisses it.
            root = new GameObject("Root", typeof(RectTransform));
            root.transform.SetParent(transform, false);
            RectTransform rootRt = root.GetComponent<RectTransform>();
            CafeCanvasUI.StretchFill(rootRt);
            Image catcher = root.AddComponent<Image>();
            catcher.sprite = CafeCanvasUI.WhiteSprite;
            // Fully transparent yet still a raycast target, so the catcher takes clicks without
            // being seen.
            catcher.color = new Color(0f, 0f, 0f, 0f);
            Button catcherBtn = root.AddComponent<Button>();
            catcherBtn.transition = Selectable.Transition.None;
            catcherBtn.onClick.AddListener(Hide);

            GameObject panelGo = new GameObject("List", typeof(RectTransform));
            panelGo.transform.SetParent(root.transform, false);
            RectTransform panelRt = panelGo.GetComponent<RectTransform>();
            // 36 units hold the heading and padding; three desktop rows give 36 + 3 × 30 = 126.
            float height = 36f + items.Count * rowH;
            panelRt.anchorMin = panelRt.anchorMax = new Vector2(0.5f, 0.5f);
            // A top-left pivot makes the click point the panel's top-left corner, shifted 8 units
            // right and down below.
            panelRt.pivot = new Vector2(0f, 1f);
            panelRt.sizeDelta = new Vector2(176f, height);
            RectTransformUtility.ScreenPointToLocalPointInRectangle(rootRt, screenPos, null, out Vector2 local);
            Vector2 half = rootRt.rect.size * 0.5f;
            // The clamps keep the whole 176-wide panel 8 units inside the root: with half-size
            // (960, 540) and height 126, x stays in [-952, 776] and y in [-406, 532], so a click
            // at local (900, -500) lands at (776, -406).
            local.x = Mathf.Clamp(local.x + 8f, -half.x + 8f, half.x - 176f - 8f);
            local.y = Mathf.Clamp(local.y - 8f, -half.y + height + 8f, half.y - 8f);
            panelRt.anchoredPosition = local;
            MidnightGlassUI.GlassFill(panelRt, 12, true);

            VerticalLayoutGroup vlg = panelGo.AddComponent<VerticalLayoutGroup>();
            vlg.padding = new RectOffset(6, 6, 6, 6);
            vlg.spacing = 0f;
            vlg.childControlWidth = true;
            vlg.childControlHeight = true;
            vlg.childForceExpandWidth = true;
            vlg.childForceExpandHeight = false;

            TextMeshProUGUI heading = GlassKit.CapsLabel(panelGo.transform, title, 11f, GlassKit.Muted);
            heading.alignment = TextAlignmentOptions.Left;
            heading.margin = new Vector4(8f, 0f, 8f, 0f);
            heading.textWrappingMode = TextWrappingModes.NoWrap;
            heading.overflowMode = TextOverflowModes.Ellipsis;
            heading.gameObject.AddComponent<LayoutElement>().preferredHeight = 24f;

            foreach ((string label, Action action) in items)
            {
                string text = label;
                Action act = action;
                GameObject rowGo = new GameObject("Row_" + text, typeof(RectTransform));
                rowGo.transform.SetParent(panelGo.transform, false);
                Image rowImg = rowGo.AddComponent<Image>();
                rowImg.sprite = GlassKit.ClearSprite;
                rowImg.type = Image.Type.Sliced;
                Button rowBtn = rowGo.AddComponent<Button>();
                rowBtn.targetGraphic = rowImg;
                rowBtn.transition = Selectable.Transition.SpriteSwap;
                rowBtn.spriteState = new SpriteState
                {
                    highlightedSprite = GlassKit.ChipSprite,
                    pressedSprite = GlassKit.ChipHoverSprite,
                };
                rowGo.AddComponent<LayoutElement>().preferredHeight = rowH;

                TextMeshProUGUI rowText = GlassKit.Label(rowGo.transform, text, 13f, GlassKit.Text, GlassKit.Weight.Medium);
                rowText.alignment = TextAlignmentOptions.Left;
                rowText.margin = new Vector4(8f, 0f, 8f, 0f);
                rowText.textWrappingMode = TextWrappingModes.NoWrap;
                CafeCanvasUI.StretchFill(rowText.rectTransform);

                // Hide runs before the action, so an action that opens a new menu through Show
                // keeps it instead of having it destroyed straight after.
                rowBtn.onClick.AddListener(() => { Hide(); act?.Invoke(); });
            }
        }
    }
}
