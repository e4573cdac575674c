/*
 * Shows a ring of round buttons over a clicked piece of furniture and sends each press to
 * placement, seating or a panel toggle. Show picks a three- or four-button layout from the
 * furniture's data, rebuilds the buttons and anchors the ring half a unit above the furniture.
 * Update then eases openAnim toward 1 or 0 every frame and lays the buttons out on a circle using
 * EaseOutBack. Hide, Escape, a click on the transparent full-screen overlay or any button press
 * closes the menu. While it is open, the static PlayerController.guiBlocksInput flag is held true.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using NorsaVia.UI;
using NorsaVia.Player;

namespace NorsaVia.Furniture
{
    public class FurnitureContextMenu : MonoBehaviour
    {
        /// <summary>
        /// Set through SetPlacement. When null, Move, Pick Up and Rotate do nothing, and the
        /// counter flap offers no Lock or Unlock.
        /// </summary>
        private FurniturePlacement furniturePlacement;

        private bool isOpen;
        /// <summary>
        /// Open progress from 0 to 1, moved at 8 per second, so a full open or close takes about
        /// 0.125 s.
        /// </summary>
        private float openAnim;
        private FurnitureObject targetFurniture;
        /// <summary>
        /// World anchor, re-projected to the screen every frame so the ring follows the furniture
        /// when the camera moves.
        /// </summary>
        private Vector3 worldPosition;

        // Menu items — dynamic based on furniture type
        private string[] menuLabels;
        private Color[] menuColors;
        /// <summary>
        /// Degrees counterclockwise from screen right, one per button, indexed in step with
        /// menuLabels and menuColors.
        /// </summary>
        private float[] angles;
        private int menuCount;

        private CanvasGroup canvasGroup;
        private GameObject menuContainer;
        private readonly List<GameObject> menuButtonGOs = new List<GameObject>();

        private static readonly string[] baseLabels = { "Move", "Pick Up", "Rotate" };
        private static readonly Color[] baseColors = {
            new Color(0.4f, 0.58f, 0.78f, 1f),
            new Color(0.72f, 0.30f, 0.25f, 1f),
            new Color(0.35f, 0.60f, 0.38f, 1f),
        };
        /// <summary>
        /// Three buttons sit at top (Move), upper left (Pick Up) and upper right (Rotate); the
        /// four-button set puts the extra action at 0°, directly right.
        /// </summary>
        private static readonly float[] base3Angles = { 90f, 150f, 30f };
        private static readonly float[] base4Angles = { 120f, 180f, 60f, 0f };
        private static readonly Color SitColor = new Color(0.6f, 0.45f, 0.2f, 1f);

        /// <summary>
        /// Limits the debug position log to once per Show.
        /// </summary>
        private bool loggedPositions;
        private TMPro.TextMeshProUGUI nameLabelTmp;
        private GameObject dismissOverlay;

        public bool IsOpen => isOpen;

        public void SetPlacement(FurniturePlacement fp)
        {
            furniturePlacement = fp;
        }

        void Start()
        {
            BuildUI();
            canvasGroup.alpha = 0f;
            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;
        }

        /// <summary>
        /// Opens the menu for one furniture item; screenPos is not used, because the position comes
        /// from the furniture's world position.
        /// </summary>
        public void Show(FurnitureObject furniture, Vector2 screenPos)
        {
            // Close the avatar menu if it is open — only one context menu at a time.
            var playerMenu = FindFirstObjectByType<PlayerContextMenu>();
            // Closes the player menu at once, so only one context menu is showing.
            if (playerMenu != null && playerMenu.IsOpen) playerMenu.HideImmediate();

            targetFurniture = furniture;

            // With no main camera the previous worldPosition is kept; a null furniture anchors the
            // menu at the world origin.
            if (Camera.main != null)
                worldPosition = furniture != null ? furniture.transform.position + Vector3.up * 0.5f : Vector3.zero;

            isOpen = true;
            openAnim = 0f;
            loggedPositions = false;
            canvasGroup.blocksRaycasts = true;
            PlayerController.guiBlocksInput = true;

            // A special action wins over sitting: a seat whose id has a special action gets that
            // slot instead of Sit.
            bool canSit = furniture != null && furniture.Data != null && furniture.Data.canSitOn;
            string special = SpecialAction(furniture, furniturePlacement);
            if (special != null)
            {
                // Colour follows the label, for example "Radio" gives amber and "Q&A" falls
                // through to purple.
                Color specialColor = special == "Project" ? new Color(0.85f, 0.55f, 0.2f, 1f)
                    : (special == "Music" || special == "Radio") ? new Color(0.85f, 0.62f, 0.24f, 1f)
                    : special == "Edit ad" ? new Color(0.2f, 0.58f, 0.65f, 1f)
                    : new Color(0.55f, 0.45f, 0.75f, 1f);
                menuLabels = new[] { "Move", "Pick Up", "Rotate", special };
                menuColors = new[] { baseColors[0], baseColors[1], baseColors[2], specialColor };
                angles = base4Angles;
                menuCount = 4;
            }
            else if (canSit)
            {
                menuLabels = new[] { "Move", "Pick Up", "Rotate", "Sit" };
                menuColors = new[] { baseColors[0], baseColors[1], baseColors[2], SitColor };
                angles = base4Angles;
                menuCount = 4;
            }
            else
            {
                menuLabels = new[] { baseLabels[0], baseLabels[1], baseLabels[2] };
                menuColors = new[] { baseColors[0], baseColors[1], baseColors[2] };
                angles = base3Angles;
                menuCount = 3;
            }
            // Buttons are rebuilt on every Show so their count and captions match the new layout.
            RebuildMenuButtons();

            if (nameLabelTmp != null && targetFurniture != null)
                nameLabelTmp.text = targetFurniture.Data.displayName;
            // Places the ring right away so it doesn't draw for a frame at its old position.
            UpdatePositionAndAnimation();
        }

        /// <summary>
        /// Leaves openAnim and alpha alone so Update fades the menu out; compare HideImmediate.
        /// </summary>
        public void Hide()
        {
            isOpen = false;
            targetFurniture = null;
            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;
            PlayerController.guiBlocksInput = false;
        }

        /// <summary>
        /// Drops alpha and progress to zero at once, with no fade.
        /// </summary>
        public void HideImmediate()
        {
            isOpen = false;
            openAnim = 0f;
            targetFurniture = null;
            canvasGroup.alpha = 0f;
            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;
            PlayerController.guiBlocksInput = false;
        }

        void Update()
        {
            float target = isOpen ? 1f : 0f;
            // Moves toward the target at 8 units per second and never passes it.
            openAnim = Mathf.MoveTowards(openAnim, target, Time.deltaTime * 8f);

            // Once closed and nearly faded, everything is switched off and layout is skipped until
            // the next Show.
            if (openAnim < 0.01f && !isOpen)
            {
                canvasGroup.alpha = 0f;
                canvasGroup.interactable = false;
                canvasGroup.blocksRaycasts = false;
                return;
            }

            canvasGroup.alpha = openAnim;
            // Clicks are accepted only after the menu is more than half faded in.
            canvasGroup.interactable = openAnim > 0.5f;

            if (isOpen && Input.GetKeyDown(KeyCode.Escape))
            {
                Hide();
            }

            UpdatePositionAndAnimation();
        }

        /// <summary>
        /// Builds the UI once from Start; canvasGroup and menuContainer must exist before Show,
        /// Hide or Update touch them.
        /// </summary>
        void BuildUI()
        {
            var rt = GetComponent<RectTransform>();
            CafeCanvasUI.StretchFill(rt);

            canvasGroup = gameObject.AddComponent<CanvasGroup>();

            // Overlay to dismiss on click outside
            dismissOverlay = new GameObject("Dismiss", typeof(RectTransform));
            dismissOverlay.transform.SetParent(transform, false);
            CafeCanvasUI.StretchFill(dismissOverlay.GetComponent<RectTransform>());
            var dismissImg = dismissOverlay.AddComponent<Image>();
            dismissImg.color = Color.clear;
            dismissImg.raycastTarget = true;
            var dismissBtn = dismissOverlay.AddComponent<Button>();
            dismissBtn.transition = Selectable.Transition.None;
            dismissBtn.onClick.AddListener(() => Hide());

            menuContainer = new GameObject("MenuContainer", typeof(RectTransform));
            menuContainer.transform.SetParent(transform, false);

            // The sprite must exist before RebuildMenuButtons, because every button image uses it.
            circleSprite = CreateCircleSprite();
            menuLabels = baseLabels;
            menuColors = baseColors;
            angles = base3Angles;
            menuCount = 3;
            RebuildMenuButtons();

            // Furniture name label below the menu
            var nameGO = new GameObject("NameLabel", typeof(RectTransform));
            nameGO.transform.SetParent(menuContainer.transform, false);
            var nameRt = nameGO.GetComponent<RectTransform>();
            nameRt.sizeDelta = new Vector2(100f, 16f);
            nameRt.anchorMin = new Vector2(0.5f, 0.5f); nameRt.anchorMax = new Vector2(0.5f, 0.5f);
            nameRt.anchoredPosition = new Vector2(0f, 0f);
            nameLabelTmp = nameGO.AddComponent<TMPro.TextMeshProUGUI>();
            nameLabelTmp.text = "";
            nameLabelTmp.fontSize = 8f;
            nameLabelTmp.fontStyle = TMPro.FontStyles.Bold;
            nameLabelTmp.color = Color.white;
            nameLabelTmp.alignment = TMPro.TextAlignmentOptions.Center;
            nameLabelTmp.raycastTarget = false;
        }

        private Sprite circleSprite;

        /// <summary>
        /// Destroy takes effect at the end of the frame, so the old buttons linger until then; the
        /// list is cleared at once, so layout only touches the new ones.
        /// </summary>
        private void RebuildMenuButtons()
        {
            foreach (var go in menuButtonGOs) { if (go != null) Destroy(go); }
            menuButtonGOs.Clear();

            for (int i = 0; i < menuCount; i++)
            {
                // A per-iteration copy, because a for loop variable is shared across iterations
                // and every listener would otherwise see the final value.
                int idx = i;
                var btnGO = new GameObject("Btn_" + menuLabels[i], typeof(RectTransform));
                btnGO.transform.SetParent(menuContainer.transform, false);
                var btnRt = btnGO.GetComponent<RectTransform>();
                btnRt.sizeDelta = new Vector2(52, 52);
                btnRt.anchorMin = new Vector2(0.5f, 0.5f);
                btnRt.anchorMax = new Vector2(0.5f, 0.5f);

                var img = btnGO.AddComponent<Image>();
                img.sprite = circleSprite;
                img.color = menuColors[i];
                img.raycastTarget = true;

                var btn = btnGO.AddComponent<Button>();
                btn.targetGraphic = img;
                var colors = btn.colors;
                colors.normalColor = menuColors[i];
                // Hover is 30% toward white and pressed is 20% toward black, both from the
                // button's own colour.
                colors.highlightedColor = Color.Lerp(menuColors[i], Color.white, 0.3f);
                colors.pressedColor = Color.Lerp(menuColors[i], Color.black, 0.2f);
                btn.colors = colors;
                btn.onClick.AddListener(() => HandleAction(idx));

                var label = CafeCanvasUI.CreateLabel(btnGO.transform, menuLabels[i], 9, Color.white, TMPro.FontStyles.Bold);
                label.alignment = TMPro.TextAlignmentOptions.Center;
                CafeCanvasUI.StretchFill(label.GetComponent<RectTransform>());

                menuButtonGOs.Add(btnGO);
            }
        }

        void UpdatePositionAndAnimation()
        {
            // With no camera or parent canvas, the layout is left unchanged.
            if (Camera.main == null) return;

            var screenPos = Camera.main.WorldToScreenPoint(worldPosition);
            var canvas = GetComponentInParent<Canvas>();
            if (canvas == null) return;

            Vector2 localPos;
            // A null camera suits a Screen Space Overlay canvas.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(
                canvas.GetComponent<RectTransform>(),
                new Vector2(screenPos.x, screenPos.y),
                null, out localPos);

            menuContainer.GetComponent<RectTransform>().anchoredPosition = localPos;

            float radius = 55f;
            float eased = EaseOutBack(openAnim);
            // The radius is scaled by the eased progress. At openAnim 0.8 EaseOutBack gives about
            // 1.047, so r is about 57.6, briefly beyond the resting 55.
            float r = radius * eased;

            for (int i = 0; i < menuButtonGOs.Count; i++)
            {
                // For example, 90° lands at (0, r), straight above the anchor, and 180° lands at
                // (-r, 0).
                float angleRad = angles[i] * Mathf.Deg2Rad;
                float x = Mathf.Cos(angleRad) * r;
                float y = Mathf.Sin(angleRad) * r;

                var btnRt = menuButtonGOs[i].GetComponent<RectTransform>();
                btnRt.anchoredPosition = new Vector2(x, y);

                // Staggered fade-in: button i reaches full alpha when openAnim equals (1 +
                // 0.3i)/3, which is 0.33 for the first and 0.63 for the fourth.
                float itemAlpha = Mathf.Clamp01(openAnim * 3f - i * 0.3f);
                float itemScale = Mathf.Lerp(0.3f, 1f, itemAlpha);
                btnRt.localScale = new Vector3(itemScale, itemScale, 1f);

                var cg = menuButtonGOs[i].GetComponent<CanvasGroup>();
                // Each button gets its own CanvasGroup the first time it is laid out, which also
                // switches off clicks on partly faded buttons.
                if (cg == null) cg = menuButtonGOs[i].AddComponent<CanvasGroup>();
                cg.alpha = itemAlpha;
                cg.interactable = itemAlpha > 0.5f;
                cg.blocksRaycasts = itemAlpha > 0.5f;
            }

            if (nameLabelTmp != null)
            {
                nameLabelTmp.alpha = openAnim * 0.8f;
            }

            // Logs each button's screen position once per open, after the animation ends, with Y
            // flipped to a top-left origin.
            if (isOpen && openAnim >= 1f && !loggedPositions && targetFurniture != null)
            {
                loggedPositions = true;
                for (int i = 0; i < menuButtonGOs.Count; i++)
                {
                    if (menuButtonGOs[i] == null) continue;
                    var btnScreen = RectTransformUtility.WorldToScreenPoint(null, menuButtonGOs[i].transform.position);
                    Debug.Log($"[FurnitureContextMenu] menu target={targetFurniture.Data.id} rot={targetFurniture.Rotation}" +
                        $" action={menuLabels[i]} at ({(int)btnScreen.x},{(int)(Screen.height - btnScreen.y)})");
                }
            }
        }

        /// <summary>
        /// Dispatches by label rather than index, so the fourth slot's meaning follows whatever
        /// Show put there.
        /// </summary>
        void HandleAction(int index)
        {
            // The target may be cleared by Hide; in that case the menu just closes.
            if (targetFurniture == null) { Hide(); return; }
            string label = index < menuLabels.Length ? menuLabels[index] : "";

            switch (label)
            {
                case "Move":
                    if (furniturePlacement != null) furniturePlacement.BeginMove(targetFurniture);
                    break;
                case "Pick Up":
                    if (furniturePlacement != null) furniturePlacement.Remove(targetFurniture);
                    break;
                case "Rotate":
                    if (furniturePlacement != null) furniturePlacement.RotateInPlace(targetFurniture);
                    break;
                case "Sit":
                    SitOnFurniture();
                    break;
                default:
                    RunSpecial(label, targetFurniture, furniturePlacement);
                    break;
            }
            // Every action closes the menu afterward, including ones that find no placement.
            Hide();
        }

        // Extra menu slot for furniture that opens its own panel or toggle
        // rather than something you drop a character on.
        public static string SpecialAction(FurnitureObject furniture, FurniturePlacement placement)
        {
            // Returns the extra button's label, or null when the furniture gets none.
            if (furniture == null || furniture.Data == null) return null;
            switch (furniture.Data.id)
            {
                case "project_stand": return "Project";
                case "qa_board":      return "Q&A";
                // A pattern case with a guard, tested in order after project_stand and qa_board,
                // so any id that FurnitureGroups counts as a record player maps to Music.
                case var id when FurnitureGroups.IsRecordPlayer(id): return "Music";
                case "cafe_radio":    return "Radio";
                case "bot_barista_station": return "Edit bot";
                case "counter_flap":
                    // Only the room owner sees this button, and its label flips with the current
                    // Locked state.
                    if (placement != null && placement.IsRoomOwner)
                        return furniture.Locked ? "Unlock" : "Lock";
                    return null;
            }
            // Any id starting with display_ that matched no case above gets the ad editor.
            if (furniture.Data.id.StartsWith("display_")) return "Edit ad";
            return null;
        }

        /// <summary>
        /// These labels must match SpecialAction's strings exactly; an unknown label does nothing.
        /// </summary>
        public static void RunSpecial(string action, FurnitureObject furniture, FurniturePlacement placement)
        {
            switch (action)
            {
                // When no panel of that type exists in the scene, the null-conditional call makes
                // the action a no-op.
                case "Music":   Object.FindFirstObjectByType<NorsaVia.UI.JukeboxUI>()?.Toggle();        break;
                case "Radio":   NorsaVia.UI.RadioUI.Toggle();                                           break;
                case "Edit bot": NorsaVia.UI.BotEditorUI.Toggle();                                        break;
                case "Q&A":     Object.FindFirstObjectByType<NorsaVia.UI.QABoardUI>()?.Toggle();       break;
                case "Edit ad": Object.FindFirstObjectByType<NorsaVia.UI.DisplayCardUI>()?.ShowEditor(furniture); break;
                case "Project":
                    var projectCard = Object.FindFirstObjectByType<NorsaVia.UI.ProjectCardUI>();
                    if (projectCard != null) projectCard.Toggle();
                    break;
                case "Lock":
                case "Unlock":
                    if (placement == null || furniture == null) break;
                    // Sets the lock first, then shows a toast describing the new state.
                    placement.SetLocked(furniture, action == "Lock");
                    Object.FindFirstObjectByType<NorsaVia.UI.ToastNotificationUI>()?.ShowToast(
                        "!",
                        action == "Lock" ? "Counter door locked" : "Counter door unlocked",
                        action == "Lock" ? "Only you can walk through it now." : "Everyone can walk through it.",
                        new Color(0.85f, 0.62f, 0.24f, 1f));
                    break;
            }
        }

        /// <summary>
        /// Hands the walk and the sit off to the first PlayerController found; does nothing when
        /// either the target or the player is missing.
        /// </summary>
        void SitOnFurniture()
        {
            if (targetFurniture == null) return;
            var player = Object.FindFirstObjectByType<PlayerController>();
            if (player == null) return;
            player.WalkToAndSit(targetFurniture);
        }

        /// <summary>
        /// Draws a 64×64 white disc of radius 30 whose edge fades over 1.5 pixels; it is white so
        /// each Image.color can tint it. A pixel 29 units from centre gets alpha (30−29)/1.5 ≈
        /// 0.67.
        /// </summary>
        private static Sprite CreateCircleSprite()
        {
            int size = 64;
            var tex = new Texture2D(size, size);
            var pixels = new Color[size * size];
            float center = size / 2f;
            float radius = center - 2f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dist = Vector2.Distance(new Vector2(x, y), new Vector2(center, center));
                    float alpha = Mathf.Clamp01((radius - dist) / 1.5f);
                    pixels[y * size + x] = new Color(1f, 1f, 1f, alpha);
                }
            }
            tex.SetPixels(pixels);
            tex.Apply();
            tex.filterMode = FilterMode.Bilinear;
            return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
        }

        /// <summary>
        /// Gives 0 at t=0 and 1 at t=1, and rises above 1 in between; at t=0.8 it returns about
        /// 1.047, so buttons overshoot and settle back.
        /// </summary>
        private static float EaseOutBack(float t)
        {
            float c1 = 1.70158f;
            float c3 = c1 + 1f;
            return 1f + c3 * Mathf.Pow(t - 1f, 3) + c1 * Mathf.Pow(t - 1f, 2);
        }
    }
}
