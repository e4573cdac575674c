/*
 * Builds a screen-space radial menu of two round buttons at runtime, floating above a world
 * position and animating open and closed. Start builds the hierarchy once through BuildUI and
 * hides it. Show and Hide only change isOpen and raycast blocking, while Update eases openAnim
 * toward that target each frame and drives alpha, interactivity and button layout through
 * UpdatePositionAndAnimation. A single button index ties together menuLabels, menuColors, angles,
 * buttonGOs and the cases in HandleAction. Opening closes an open furniture menu and sets
 * PlayerController.guiBlocksInput, which Hide and HideImmediate clear again.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections.Generic;
using NorsaVia.UI;

namespace NorsaVia.Player
{
    /// <summary>
    /// Radial context menu shown around the player with two round buttons:
    /// - Profile: opens the local player's profile card
    /// - Sit: sits the player down on the floor
    /// 
    /// Use Show() to open at a specific world position, Hide() to close.
    /// </summary>
    public class PlayerContextMenu : MonoBehaviour
    {
        /// <summary>
        /// Reports the target state, so it turns false as soon as Hide runs, even while the
        /// fade-out is still playing.
        /// </summary>
        public bool IsOpen => isOpen;

        /// <summary>
        /// Filled in BuildUI in menuLabels order, so entry i matches angles[i] and case i of
        /// HandleAction.
        /// </summary>
        private readonly List<GameObject> buttonGOs = new List<GameObject>();
        private bool isOpen;
        /// <summary>
        /// Runs from 0 (hidden) to 1 (open), and Update moves it toward the target at 10 per
        /// second, so a full open or close takes about 0.1 s.
        /// </summary>
        private float openAnim;
        private Vector3 worldPosition;

        // UI references
        private CanvasGroup canvasGroup;
        private GameObject menuContainer;
        private GameObject dismissOverlay;
        private Sprite circleSprite;

        /// <summary>
        /// These arrays are read by the same index, so a new button needs an entry in each and a
        /// case in HandleAction, or angles[i] throws in UpdatePositionAndAnimation.
        /// </summary>
        private static readonly string[] menuLabels = { "Profile", "Sit" };
        private static readonly Color[] menuColors = {
            CafeUI.LinkBlue,
            CafeUI.GoldDim
        };
        /// <summary>
        /// Angles run counterclockwise from the right in y-up UI space, so 120° puts Profile
        /// up-left of the center and 60° puts Sit up-right.
        /// </summary>
        private static readonly float[] angles = { 120, 60 }; // degrees around center

        private void Start()
        {
            BuildUI();
            // Starts transparent and click-through so the full-screen dismiss overlay does not
            // swallow input before Show.
            canvasGroup.alpha = 0;
            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;
        }

        /// <summary>
        /// Show the context menu at the given world position.
        /// </summary>
        public void Show(Vector3 playerWorldPos)
        {
            // Only one context menu is shown at a time, and an open furniture menu is closed
            // instantly rather than faded.
            var furnitureMenu = FindFirstObjectByType<Furniture.FurnitureContextMenu>();
            if (furnitureMenu != null && furnitureMenu.IsOpen)
            {
                furnitureMenu.HideImmediate();
            }

            worldPosition = playerWorldPos;
            isOpen = true;
            // Restarting at 0 replays the pop-out animation even if the menu was partway through
            // fading.
            openAnim = 0f;
            // Interactable is left false here and is turned on by Update once openAnim passes 0.5.
            canvasGroup.blocksRaycasts = true;

            // Block player movement while context menu is open
            PlayerController.guiBlocksInput = true;
        }

        /// <summary>
        /// Hide the context menu.
        /// </summary>
        public void Hide()
        {
            // Alpha is left for Update to fade out, but raycasts stop at once so the fading
            // buttons cannot be clicked.
            isOpen = false;
            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;
            PlayerController.guiBlocksInput = false;
        }

        /// <summary>
        /// Same end state as a finished Hide, reached in one step with no fade.
        /// </summary>
        public void HideImmediate()
        {
            isOpen = false;
            openAnim = 0f;
            canvasGroup.alpha = 0f;
            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;
            PlayerController.guiBlocksInput = false;
        }

        private void Update()
        {
            // Animate open/close
            float targetAnim = isOpen ? 1f : 0f;
            // At 60 fps each frame moves about 0.17, so opening takes roughly six frames.
            openAnim = Mathf.MoveTowards(openAnim, targetAnim, Time.deltaTime * 10f);

            // Once fully faded out, the method stops before repositioning, so a closed menu does
            // no layout work.
            if (openAnim < 0.01f && !isOpen)
            {
                canvasGroup.alpha = 0f;
                canvasGroup.interactable = false;
                canvasGroup.blocksRaycasts = false;
                return;
            }

            // Update canvas group alpha
            canvasGroup.alpha = openAnim;
            // Clicks are accepted only past the halfway point of the fade.
            canvasGroup.interactable = openAnim > 0.5f;

            // Close on Escape
            if (isOpen && Input.GetKeyDown(KeyCode.Escape))
            {
                // The menu is still positioned this frame, and later frames fade it out because
                // isOpen is now false.
                Hide();
            }

            // Position the menu at the player's screen position
            UpdatePositionAndAnimation();
        }

        /// <summary>
        /// This stretched object holds the CanvasGroup, a full-screen Dismiss button and then
        /// MenuContainer. Because MenuContainer comes later in sibling order, its buttons render
        /// above the overlay and receive clicks before it does.
        /// </summary>
        private void BuildUI()
        {
            // Full-screen canvas
            CafeCanvasUI.StretchFill(GetComponent<RectTransform>());
            canvasGroup = gameObject.AddComponent<CanvasGroup>();

            // Invisible dismiss overlay (clicking anywhere dismisses)
            dismissOverlay = new GameObject("Dismiss", typeof(RectTransform));
            dismissOverlay.transform.SetParent(transform, false);
            CafeCanvasUI.StretchFill(dismissOverlay.GetComponent<RectTransform>());
            var dismissImg = dismissOverlay.AddComponent<Image>();
            // A clear color keeps the overlay invisible while raycastTarget lets it catch any
            // click outside the buttons.
            dismissImg.color = Color.clear;
            dismissImg.raycastTarget = true;
            var dismissBtn = dismissOverlay.AddComponent<Button>();
            dismissBtn.transition = Selectable.Transition.None;
            dismissBtn.onClick.AddListener(Hide);

            // Container for the radial menu
            menuContainer = new GameObject("MenuContainer", typeof(RectTransform));
            menuContainer.transform.SetParent(transform, false);

            // Create the circle sprite (generated texture)
            circleSprite = CreateCircleSprite();

            // Create menu buttons
            for (int i = 0; i < menuLabels.Length; i++)
            {
                // Copies i so each listener keeps its own index rather than the loop variable's
                // final value.
                var idx = i; // closure capture
                var btnGO = new GameObject("Btn_" + menuLabels[i], typeof(RectTransform));
                btnGO.transform.SetParent(menuContainer.transform, false);

                var btnRT = btnGO.GetComponent<RectTransform>();
                // 48×48 buttons anchored at MenuContainer's center, so the anchoredPosition set
                // later is the offset from the menu's center.
                btnRT.sizeDelta = new Vector2(48, 48);
                btnRT.anchorMin = new Vector2(0.5f, 0.5f);
                btnRT.anchorMax = new Vector2(0.5f, 0.5f);

                var img = btnGO.AddComponent<Image>();
                img.sprite = circleSprite;
                img.color = menuColors[i];
                img.raycastTarget = true;

                var btn = btnGO.AddComponent<Button>();
                btn.targetGraphic = img;
                var colors = btn.colors;
                colors.normalColor = menuColors[i];
                // Hovering mixes 30% white into the base color, and pressing mixes in 20% black.
                colors.highlightedColor = Color.Lerp(menuColors[i], Color.white, 0.3f);
                colors.pressedColor = Color.Lerp(menuColors[i], Color.black, 0.2f);
                btn.colors = colors;

                btn.onClick.AddListener(() => HandleAction(idx));

                // Add label
                var label = CafeCanvasUI.CreateLabel(btnGO.transform, menuLabels[i], 9, Color.white, FontStyles.Bold);
                label.alignment = TextAlignmentOptions.Center;
                CafeCanvasUI.StretchFill(label.GetComponent<RectTransform>());

                buttonGOs.Add(btnGO);
            }
        }

        private void UpdatePositionAndAnimation()
        {
            // Convert world position to screen position
            var cam = Camera.main;
            if (cam == null) return;

            // Lifts the point 0.3 world units before projecting, so the menu sits above the given
            // position.
            Vector3 screenPos = cam.WorldToScreenPoint(worldPosition + Vector3.up * 0.3f);
            var canvas = GetComponentInParent<Canvas>();
            if (canvas == null) return;

            Vector2 localPos;
            // Passing a null camera treats the canvas as Screen Space - Overlay.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(
                canvas.GetComponent<RectTransform>(),
                new Vector2(screenPos.x, screenPos.y),
                null,
                out localPos);

            menuContainer.GetComponent<RectTransform>().anchoredPosition = localPos;

            // Update button transforms with open animation
            float ease = EaseOutBack(openAnim);
            // EaseOutBack overshoots, so at openAnim 0.6 the ease value is about 1.099 and the
            // radius about 55 before it settles at 50.
            float radius = 50f * ease;

            for (int i = 0; i < buttonGOs.Count; i++)
            {
                // At 120° the cosine is -0.5 and the sine about 0.866, so at radius 50 Profile
                // sits near (-25, 43).
                float rad = angles[i] * Mathf.Deg2Rad;
                float x = Mathf.Cos(rad) * radius;
                float y = Mathf.Sin(rad) * radius;

                var rt = buttonGOs[i].GetComponent<RectTransform>();
                rt.anchoredPosition = new Vector2(x, y);

                // Stagger the animation
                float btnAnim = Mathf.Clamp01(openAnim * 3f - i * 0.3f);
                float scale = Mathf.Lerp(0.3f, 1f, btnAnim);
                rt.localScale = new Vector3(scale, scale, 1f);

                var cg = buttonGOs[i].GetComponent<CanvasGroup>();
                // Each button's CanvasGroup is added on the first update rather than in BuildUI.
                if (cg == null) cg = buttonGOs[i].AddComponent<CanvasGroup>();
                cg.alpha = btnAnim;
                // Each button also has its own click cutoff at btnAnim 0.5, on top of the parent
                // group's cutoff.
                cg.interactable = btnAnim > 0.5f;
                cg.blocksRaycasts = btnAnim > 0.5f;
            }
        }

        private void HandleAction(int index)
        {
            switch (index)
            {
                case 0: // Profile — opens the profile card for the local player
                    // If there is no client instance or no ProfileCardUI, the click only closes
                    // the menu.
                    var sb = NorsaVia.Network.SupabaseClient.Instance;
                    if (sb != null)
                    {
                        var profileUI = FindFirstObjectByType<ProfileCardUI>();
                        if (profileUI != null)
                            profileUI.ShowProfile(sb.UserId);
                    }
                    break;
                case 1: // Sit on floor
                    // Uses the first PlayerController found in the scene, not one looked up from
                    // worldPosition.
                    var cx = FindFirstObjectByType<PlayerController>();
                    if (cx != null)
                    {
                        var ch = cx.GetComponent<Character.Character3DDirect>();
                        // The sit is skipped while IsBusy is true, and the controller's sitting
                        // state is set only after SitOnFloor is called.
                        if (ch != null && !ch.IsBusy)
                        {
                            ch.SitOnFloor();
                            cx.SetSittingState(true);
                        }
                    }
                    break;
            }
            // Every action closes the menu, including one that was skipped.
            Hide();
        }

        /// <summary>
        /// Makes a new texture on each call, and BuildUI calls it once.
        /// </summary>
        private static Sprite CreateCircleSprite()
        {
            // Create a simple circle texture procedurally
            int size = 64;
            var tex = new Texture2D(size, size);
            var pixels = new Color[size * size];
            float center = size / 2f;
            // A radius of 30 on a 64-pixel texture centered at 32 leaves a 2-pixel margin.
            float radius = center - 2f;

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dist = Vector2.Distance(new Vector2(x, y), new Vector2(center, center));
                    // Alpha is 1 inside radius minus 1.5 and falls to 0 over the last 1.5 pixels,
                    // so a pixel at distance 29.25 gets alpha 0.5.
                    float alpha = Mathf.Clamp01((radius - dist) / 1.5f);
                    pixels[y * size + x] = new Color(1f, 1f, 1f, alpha);
                }
            }

            tex.SetPixels(pixels);
            tex.Apply();
            tex.filterMode = FilterMode.Bilinear;
            return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
        }

        private static float EaseOutBack(float t)
        {
            float c1 = 1.70158f;
            float c3 = c1 + 1;
            // Gives 0 at t=0 and 1 at t=1, peaking near 1.1 around t=0.6.
            return 1 + c3 * Mathf.Pow(t - 1, 3) + c1 * Mathf.Pow(t - 1, 2);
        }
    }
}
