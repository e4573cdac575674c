/*
 * Builds a right-anchored row of HUD buttons once in Start and keeps it current from Update. A
 * static instance, set in Awake and cleared in OnDestroy only if it still points here, lets the
 * static PopBeans find the live HUD. Update subscribes to the progression manager's bean changes
 * as soon as it exists and shows or hides the admin tile each frame, together with its report
 * count. MakeCountBadge and SetCount are static helpers that any button can use: a badge starts
 * hidden, and SetCount shows it, labels it and resizes it. PopBeans places a "+N" label at the
 * bean pill, and the Rise coroutine moves and fades it and then destroys it.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NorsaVia.UI
{
    /// <summary>
    /// The room HUD in the top-right corner, left of the gear: the bean balance, the rooms,
    /// the guest book, the achievements, the guide, the "while you were away" bell and, for
    /// admins, the admin menu. Also owns the small count badges other rails put on their
    /// buttons, and the "+N beans" pop.
    /// </summary>
    public class RoomHudUI : MonoBehaviour
    {
        private static RoomHudUI instance;
        private TextMeshProUGUI beansLabel;
        private RectTransform beansPill;
        /// <summary>
        /// A non-null value means ShowBeans is already subscribed, which keeps Update from
        /// subscribing twice.
        /// </summary>
        private Progression.ProgressionManager watched;
        private GameObject adminTile;
        private Image adminBadge;

        /// <summary>The bean picture shared by every bean price and balance.</summary>
        public static Sprite BeanSprite => UIIcons.Get("bean");

        private void Awake()
        {
            instance = this;
        }

        private void Start()
        {
            BuildUI();
        }

        private void OnDestroy()
        {
            // Unsubscribes so that the manager stops calling into a destroyed HUD.
            if (watched != null) watched.OnBeansChanged -= ShowBeans;
            // A newer HUD's Awake may already have taken over instance, and that one must not be
            // cleared.
            if (instance == this) instance = null;
        }

        private void Update()
        {
            // The progression manager may come up after the HUD: follow its balance once it is there.
            if (watched == null && Progression.ProgressionManager.Instance != null)
            {
                watched = Progression.ProgressionManager.Instance;
                watched.OnBeansChanged += ShowBeans;
                // The event only fires on changes, so the current balance is shown once right
                // away.
                ShowBeans(watched.Beans);
            }
            // The admin tile shows once the signed-in profile is an admin's, with the open reports on it.
            if (adminTile != null)
            {
                bool admin = AdminMenuUI.Allowed;
                // SetActive is only called when the state differs, avoiding a toggle every frame.
                if (adminTile.activeSelf != admin) adminTile.SetActive(admin);
                if (admin) SetCount(adminBadge, AdminMenuUI.OpenReports);
            }
        }

        private void BuildUI()
        {
            var rt = GetComponent<RectTransform>();
            // The row is pinned to the top-right corner, 58 left and 14 down. Its width starts at
            // 0 and the ContentSizeFitter sets it to the children's preferred width. With the
            // pivot on the right, the row grows leftward.
            rt.anchorMin = rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(1f, 1f);
            rt.anchoredPosition = new Vector2(-58f, -14f);
            rt.sizeDelta = new Vector2(0f, 36f);
            var row = gameObject.AddComponent<HorizontalLayoutGroup>();
            row.spacing = 6f;
            row.childAlignment = TextAnchor.MiddleRight;
            row.childControlWidth = true;
            row.childControlHeight = true;
            row.childForceExpandWidth = false;
            row.childForceExpandHeight = false;
            var fit = gameObject.AddComponent<ContentSizeFitter>();
            fit.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;

            // Bean balance: opens the bean shop.
            var pill = new GameObject("BeansPill", typeof(RectTransform));
            pill.transform.SetParent(transform, false);
            beansPill = (RectTransform)pill.transform;
            // The glass fill also serves as the pill button's target graphic below.
            var bg = MidnightGlassUI.GlassFill(beansPill, 10, false);
            var pillRow = pill.AddComponent<HorizontalLayoutGroup>();
            // The padding is 10 on the left and 12 on the right, with 0 on top and bottom, so the
            // 36-unit height alone sets the pill's vertical size.
            pillRow.padding = new RectOffset(10, 12, 0, 0);
            pillRow.spacing = 6f;
            pillRow.childAlignment = TextAnchor.MiddleCenter;
            pillRow.childControlWidth = true;
            pillRow.childControlHeight = true;
            pillRow.childForceExpandWidth = false;
            pillRow.childForceExpandHeight = false;
            var pillLe = pill.AddComponent<LayoutElement>();
            pillLe.minHeight = pillLe.preferredHeight = 36f;
            var bean = UIIcons.Create(pill.transform, "bean", 16f, null).Item1;
            var beanLe = bean.AddComponent<LayoutElement>();
            beanLe.minWidth = beanLe.preferredWidth = 16f;
            beanLe.minHeight = beanLe.preferredHeight = 16f;
            beansLabel = GlassKit.Label(pill.transform, "0", 13f, GlassKit.Text, GlassKit.Weight.SemiBold);
            beansLabel.textWrappingMode = TextWrappingModes.NoWrap;
            // The balance label is kept at least 14 wide.
            beansLabel.gameObject.AddComponent<LayoutElement>().minWidth = 14f;
            var pillButton = pill.AddComponent<Button>();
            pillButton.targetGraphic = bg;
            // With transition set to None, the buttons do not tint when hovered or pressed.
            pillButton.transition = Selectable.Transition.None;
            // The shop is looked up on each click, not cached.
            pillButton.onClick.AddListener(() => FindFirstObjectByType<BeanShopUI>()?.Open());
            UITooltip.Attach(pill, "Beans: open the shop");

            // Each tile is appended as the last child, so the call order sets the left-to-right
            // order after the bean pill.
            Tile("RoomsButton", "kit-map", "Rooms", () => FindFirstObjectByType<NavigatorUI>()?.Open());
            Tile("GuestBookButton", "book-open", "Guest book", () => FindFirstObjectByType<GuestBookUI>()?.Open());
            Tile("AchievementsButton", "kit-star", "Achievements", () => FindFirstObjectByType<AchievementsUI>()?.Toggle());
            Tile("GlassIconBtn_kit-target", "kit-target", "Guide", TipsPanel.Open);
            Tile("GlassIconBtn_kit-bell", "kit-bell", "While you were away",
                () => FindFirstObjectByType<AwayReportCardUI>()?.OpenLatest());
            adminTile = Tile("AdminButton", "kit-flag", "Admin", () => FindFirstObjectByType<AdminMenuUI>()?.Toggle());
            // The admin badge sits 4 units in from the tile's top-right corner. The tile stays
            // hidden until Update finds an admin.
            adminBadge = MakeCountBadge(adminTile.transform, new Vector2(-4f, -4f), false);
            adminTile.SetActive(false);
        }

        /// <summary>One square glass button of the HUD row.</summary>
        private GameObject Tile(string name, string icon, string tip, System.Action onClick)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(transform, false);
            var bg = MidnightGlassUI.GlassFill((RectTransform)go.transform, 10, false);
            var le = go.AddComponent<LayoutElement>();
            le.minWidth = le.preferredWidth = 36f;
            le.minHeight = le.preferredHeight = 36f;
            var button = go.AddComponent<Button>();
            button.targetGraphic = bg;
            button.transition = Selectable.Transition.None;
            button.onClick.AddListener(() => onClick());
            UIIcons.AddChild(go, icon, 16, GlassKit.Muted);
            UITooltip.Attach(go, tip);
            return go;
        }

        private void ShowBeans(int beans)
        {
            // ShowBeans can arrive before the label exists, and the new value is then skipped.
            if (beansLabel != null) beansLabel.text = beans.ToString();
        }

        /// <summary>A "+N" that rises from the bean balance and fades: beans just came in.</summary>
        public static void PopBeans(int amount)
        {
            // Nothing happens for amounts of zero or less, or when there is no HUD or pill.
            if (amount <= 0 || instance == null || instance.beansPill == null) return;
            // The label goes under the HUD's parent, not the HUD, so the row's layout group does
            // not move or size it.
            var label = GlassKit.Label(instance.transform.parent, "+" + amount, 15f, GlassKit.Amber, GlassKit.Weight.Bold);
            label.name = "BeansPop";
            label.raycastTarget = false;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.alignment = TextAlignmentOptions.Center;
            var rt = label.rectTransform;
            rt.anchorMin = rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.sizeDelta = new Vector2(80f, 22f);
            // Sets the world position so the label's top-middle pivot lands on the pill's
            // position.
            rt.position = instance.beansPill.position;
            instance.StartCoroutine(instance.Rise(label));
        }

        private IEnumerator Rise(TextMeshProUGUI label)
        {
            var rt = label.rectTransform;
            // The label starts 40 lower in y than where it was placed and then shifts by a further
            // −30·k. Example: at 0.6 s, k = 0.5, so the offset is −55 and alpha is 0.75.
            Vector2 start = rt.anchoredPosition + new Vector2(0f, -40f);
            const float seconds = 1.2f;
            // Unscaled time keeps the animation running while the game's time scale is 0. The loop
            // also ends early if the label was destroyed elsewhere.
            for (float t = 0f; t < seconds && label != null; t += Time.unscaledDeltaTime)
            {
                float k = t / seconds;
                rt.anchoredPosition = start + new Vector2(0f, -30f * k);
                Color c = label.color;
                // Alpha is 1 − k², so the label fades slowly at first and faster toward the end.
                c.a = 1f - k * k;
                label.color = c;
                yield return null;
            }
            if (label != null) Destroy(label.gameObject);
        }

        /// <summary>A small amber count badge on a button: pinned to its top-right corner at
        /// <paramref name="offset"/>, or, <paramref name="inline"/>, to the middle of its right edge.
        /// Hidden until <see cref="SetCount"/> gives it a count.</summary>
        public static Image MakeCountBadge(Transform parent, Vector2 offset, bool inline)
        {
            var go = new GameObject("CountBadge", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            // An inline badge is anchored to the middle of the right edge with a right pivot, so
            // its right edge sits at the offset. A corner badge is centred on the top-right corner
            // plus the offset.
            rt.anchorMin = rt.anchorMax = inline ? new Vector2(1f, 0.5f) : new Vector2(1f, 1f);
            rt.pivot = inline ? new Vector2(1f, 0.5f) : new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(16f, 16f);
            rt.anchoredPosition = offset;
            // ignoreLayout keeps the parent's layout group from positioning the badge like a row
            // child.
            go.AddComponent<LayoutElement>().ignoreLayout = true;
            var img = go.AddComponent<Image>();
            img.sprite = GlassKit.WhiteDiscSprite;
            img.color = GlassKit.Amber;
            // Neither the disc nor its label catches clicks, so clicks pass through to the button
            // underneath.
            img.raycastTarget = false;
            var label = GlassKit.Label(go.transform, "", 10f, GlassKit.Ink, GlassKit.Weight.Bold);
            label.name = "Count";
            label.alignment = TextAlignmentOptions.Center;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.raycastTarget = false;
            CafeCanvasUI.StretchFill(label.rectTransform);
            go.SetActive(false);
            return img;
        }

        /// <summary>Shows <paramref name="count"/> on a badge from <see cref="MakeCountBadge"/>;
        /// 0 hides it, more than 99 reads "99+".</summary>
        public static void SetCount(Image badge, int count)
        {
            if (badge == null) return;
            // A count of zero or below hides the badge.
            bool show = count > 0;
            if (badge.gameObject.activeSelf != show) badge.gameObject.SetActive(show);
            if (!show) return;
            string text = count > 99 ? "99+" : count.ToString();
            // Passes true so that the label is still found when inactive.
            var label = badge.GetComponentInChildren<TextMeshProUGUI>(true);
            if (label != null && label.text != text) label.text = text;
            var rt = badge.rectTransform;
            // One character keeps the 16-unit circle. Longer text widens the badge as 10 + 6 per
            // character: "12" gives 22 and "99+" gives 28.
            float w = text.Length > 1 ? 10f + 6f * text.Length : 16f;
            // The size is only reassigned when the width actually changes.
            if (!Mathf.Approximately(rt.sizeDelta.x, w)) rt.sizeDelta = new Vector2(w, 16f);
        }
    }
}

// Imported by the beans info card; holds nothing of its own.
namespace NorsaVia.World { }
