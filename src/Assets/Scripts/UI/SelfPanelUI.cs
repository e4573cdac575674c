/*
 * Builds the player's own card on the first call from Start or Show, whichever comes first, as a
 * full-screen layer. A CanvasGroup hides it instead of deactivating it, so Update keeps checking
 * for Escape. Each Show first calls UIMenuManager.CloseOthers with this card's id, then reads the
 * name and bean count again from the live client and progression manager. Each action button
 * closes the card before it opens its target panel, which it finds in the scene at click time.
 */
using NorsaVia.Network;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NorsaVia.UI
{
    /// <summary>
    /// Your own card, opened by clicking your avatar: your name and bean balance, and the
    /// ways to change your look, act something out, see your public profile or settings.
    /// </summary>
    public class SelfPanelUI : MonoBehaviour
    {
        private const string MenuId = "self-panel";

        private bool isOpen;
        private CanvasGroup canvasGroup;
        private RectTransform panelRt;
        private TextMeshProUGUI nameLabel;
        private TextMeshProUGUI beansLabel;

        public bool IsOpen => isOpen;

        private void Start()
        {
            BuildUI();
            // The open check is a lambda, so the manager reads the live isOpen rather than a copy
            // taken at registration.
            UIMenuManager.Register(MenuId, () => isOpen, Close, panelRt);
        }

        private void Update()
        {
            if (isOpen && Input.GetKeyDown(KeyCode.Escape)) Close();
        }

        /// <summary>Opens your card with your current name and balance.</summary>
        public void Show()
        {
            // Show can run before Start. The guard in BuildUI then turns Start's own BuildUI call
            // into a no-op, and registration still happens in Start.
            if (canvasGroup == null) BuildUI();
            UIMenuManager.CloseOthers(MenuId);
            SupabaseClient client = SupabaseClient.Instance;
            // Falls back to "You" when there is no client or its name is null or empty.
            nameLabel.text = client != null && !string.IsNullOrEmpty(client.UserName) ? client.UserName : "You";
            var pm = Progression.ProgressionManager.Instance;
            // With no progression manager this reads "0 beans" rather than failing.
            beansLabel.text = (pm != null ? pm.Beans : 0) + " beans";
            isOpen = true;
            // Alpha, interactable and blocksRaycasts move together, so a hidden card is neither
            // seen nor catches clicks meant for what lies under it.
            canvasGroup.alpha = 1f;
            canvasGroup.interactable = true;
            canvasGroup.blocksRaycasts = true;
            transform.SetAsLastSibling();
        }

        public void Close()
        {
            isOpen = false;
            // Close can be called before the UI exists. isOpen is still cleared, and there is no
            // group to hide.
            if (canvasGroup == null) return;
            canvasGroup.alpha = 0f;
            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;
        }

        private void ChangeLook()
        {
            Close();
            CharacterCustomizationUI look = FindFirstObjectByType<CharacterCustomizationUI>();
            // TogglePanel runs only when that panel is shut, so an already open customisation
            // panel is not closed by it.
            if (look != null && !look.IsOpen) look.TogglePanel();
        }

        private void OpenProfile()
        {
            Close();
            string me = SupabaseClient.Instance?.UserId;
            // Nothing opens when there is no signed-in user id or no ProfileCardUI in the scene.
            if (!string.IsNullOrEmpty(me)) FindFirstObjectByType<ProfileCardUI>()?.ShowProfile(me);
        }

        private void BuildUI()
        {
            // Both Start and an early Show reach this. The guard stops the card and its
            // CanvasGroup from being built twice.
            if (canvasGroup != null) return;
            CafeCanvasUI.StretchFill(GetComponent<RectTransform>());
            canvasGroup = gameObject.AddComponent<CanvasGroup>();
            canvasGroup.alpha = 0f;
            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;

            var (panel, _, rt) = GlassKit.Panel(transform, "SelfPanel", 300, 330);
            panelRt = rt;
            CafeCanvasUI.DockToSide(rt, 300, 330, true);
            CafeCanvasUI.MakeDraggable(GlassKit.Header(panel, "You", Close).Item1, panelRt, "ui_pos_self_panel");

            var body = GlassKit.Body(panel);
            var bodyRt = body.GetComponent<RectTransform>();
            bodyRt.offsetMin = new Vector2(14, 12);
            // The -54 top offset keeps the body below the header row.
            bodyRt.offsetMax = new Vector2(-14, -54);
            CafeCanvasUI.AddVerticalLayout(body, 0, padding: 0, spacing: 8);
            nameLabel = GlassKit.Label(body.transform, "", 17f, GlassKit.Text, GlassKit.Weight.Bold);
            nameLabel.name = "SelfName";
            nameLabel.textWrappingMode = TextWrappingModes.NoWrap;
            nameLabel.overflowMode = TextOverflowModes.Ellipsis;
            nameLabel.gameObject.AddComponent<LayoutElement>().preferredHeight = 24f;
            beansLabel = GlassKit.Label(body.transform, "", 12.5f, GlassKit.Amber, GlassKit.Weight.SemiBold);
            beansLabel.name = "SelfBeans";
            beansLabel.gameObject.AddComponent<LayoutElement>().preferredHeight = 18f;
            GlassKit.Spacer(body.transform, 4f);
            Action(body.transform, "Change look", "kit-shirt", ChangeLook);
            Action(body.transform, "Actions & emotes", "kit-smile", () => { Close(); FindFirstObjectByType<EmotePickerUI>()?.Open(); });
            Action(body.transform, "My profile", "kit-user", OpenProfile);
            Action(body.transform, "Settings", "kit-gear", () => { Close(); FindFirstObjectByType<SettingsUI>()?.Open(); });
        }

        private static void Action(Transform parent, string label, string icon, System.Action click)
        {
            var (go, _, _) = GlassKit.Btn(parent, label, () => click(), 'c', icon, 36f, true);
            // Spaces go first, then ampersands, so "Actions & emotes" becomes "Actions&emotes" and
            // then the object name "Self_Actionsemotes".
            go.name = "Self_" + label.Replace(" ", "").Replace("&", "");
        }
    }
}
