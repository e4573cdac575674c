using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using NorsaVia.Network;
using NorsaVia.Progression;

namespace NorsaVia.UI
{
    // Panel listing achievements: badge icon, title, progress or unlocked date,
    // and a small bean chip where one is paid. Locked ones stay visible as
    // long as the catalog lists them (secret ones as masked placeholders).
    // Refreshes when AchievementStore reports a change.
    public partial class AchievementsUI : MonoBehaviour
    {
        private bool isOpen;
        private CanvasGroup panelCG;
        private RectTransform panelRt;
        private RectTransform gridContent;
        private ScrollRect scroll;
        private TextMeshProUGUI countLabel;
        // Grouping tabs: All, then one per AchievementStore.Categories value.
        private static readonly string[] TabNames =
        {
            "All", "First steps", "Regular", "Social", "Builder", "Host",
            "Maker", "Explorer", "Collector", "Secret",
        };
        private KitMain.TabBar tabsTop;
        private KitMain.Detail detail;
        private TextMeshProUGUI rewardLabel;
        private Image rewardBean;
        private Coroutine animCoroutine;
        private bool dockedOnce;
        private WindowResizer resizer;
        private int selectedTab = 0; // index into TabNames; 0 = All
        private string selectedId;
        private readonly Dictionary<string, KitMain.Tile> tiles =
            new Dictionary<string, KitMain.Tile>();
        private int shownTiles;
        private TextMeshProUGUI emptyLabel;
        private TextMeshProUGUI detailSecret; // "?" shown over a locked secret's picture

        public bool IsOpen { get { return isOpen; } }
        public int ShownTiles { get { return shownTiles; } }

        private void Start()
        {
            BuildUI();
            UIMenuManager.Register("achievements", () => isOpen, () => Close(), (RectTransform)transform);
            AchievementStore.Changed += OnChanged;
        }

        private void OnDestroy()
        {
            AchievementStore.Changed -= OnChanged;
        }

        private void Update()
        {
            if (isOpen && Input.GetKeyDown(KeyCode.Escape)) Close();
        }

        public void Toggle() { if (isOpen) Close(); else Open(); }

        public void Open()
        {
            if (panelRt == null) return;
            UIMenuManager.CloseOthers("achievements");
            isOpen = true;
            // Default dock only the first time and only while no saved
            // position exists; later opens keep the user's own placement.
            if (!dockedOnce && !PlayerPrefs.HasKey("ui_pos_achievements_x"))
            {
                CafeCanvasUI.DockToSide(panelRt, 566, 462, false, 0f);
                panelRt.sizeDelta = new Vector2(566, panelRt.sizeDelta.y);
            }
            dockedOnce = true;
            resizer?.Apply();
            if (animCoroutine != null) StopCoroutine(animCoroutine);
            animCoroutine = StartCoroutine(CafeCanvasUI.OpenPanel(panelCG, panelRt, 0.22f));
            AchievementStore.Sync();
            RefreshGrid(true);
        }

        public void Close()
        {
            isOpen = false;
            if (animCoroutine != null) StopCoroutine(animCoroutine);
            animCoroutine = StartCoroutine(CafeCanvasUI.ClosePanel(panelCG, panelRt, 0.14f));
        }

        private void OnChanged()
        {
            UpdateCount();
            if (isOpen) RefreshGrid(false);
        }

        // ---- UI construction ----
        private void BuildUI()
        {
            CafeCanvasUI.StretchFill(GetComponent<RectTransform>());

            panelCG = gameObject.AddComponent<CanvasGroup>();
            panelCG.alpha = 0;
            panelCG.interactable = false;
            panelCG.blocksRaycasts = false;

            var panel = GlassKit.Panel(transform, "AchievementsPanel", 566, 462, 44, 0.5f, 16);
            var panelGo = panel.Item1;
            panelRt = panel.Item3;
            CafeCanvasUI.DockToSide(panelRt, 566, 462, false, 0f);
            panelRt.sizeDelta = new Vector2(566, panelRt.sizeDelta.y);

            var header = GlassKit.Header(panelGo, "Achievements", () => Close(), 44);
            var header0 = header.Item1;
            // Draggable by its header.
            CafeCanvasUI.MakeDraggable(header0, panelRt, "ui_pos_achievements");

            // The header's free space shows how many achievements are unlocked
            // out of the total, with a trophy in place of the bean.
            countLabel = KitMain.HeaderBeanTag(header0, CountText());
            var tagChip = countLabel.transform.parent;
            var trophy = UIIcons.Get("kit-trophy");
            var bean = tagChip.Find("Bean")?.GetComponent<Image>();
            if (bean != null && trophy != null) bean.sprite = trophy;
            UITooltip.Attach(tagChip.gameObject, "Achievements unlocked");

            // Grouping tabs along the top of the body.
            tabsTop = KitMain.Tabs(panelGo.transform, TabNames, i => SelectTab(i), 1f, 11.5f, 9f);
            KitMain.PinTopLeft(tabsTop.Root, 13f, 55f, 540f, 27f);

            // One band under the tabs: the grid and, on the right, the
            // detail pane for the picked achievement.
            float bandTop = 86f;

            detail = KitMain.DetailPane(panelGo.transform, 90f);
            var pictureRt = detail.Picture.rectTransform;
            pictureRt.anchorMin = new Vector2(0.5f, 0.5f);
            pictureRt.anchorMax = new Vector2(0.5f, 0.5f);
            pictureRt.pivot = new Vector2(0.5f, 0.5f);
            pictureRt.anchoredPosition = Vector2.zero;
            pictureRt.sizeDelta = new Vector2(84f, 84f);
            // "?" over a locked secret's picture: hints a surprise is there
            // without showing the badge itself.
            detailSecret = SecretMark(pictureRt.parent, 56f);
            // The reward line: a 16x16 bean at the left of the detail row,
            // then the text.
            var detailRow = detail.Row;
            var rewardBeanTf = KitMain.Rect(detailRow, "RewardBean");
            rewardBeanTf.anchorMin = new Vector2(0f, 0.5f);
            rewardBeanTf.anchorMax = new Vector2(0f, 0.5f);
            rewardBeanTf.pivot = new Vector2(0f, 0.5f);
            rewardBeanTf.sizeDelta = new Vector2(16f, 16f);
            rewardBeanTf.anchoredPosition = Vector2.zero;
            rewardBean = rewardBeanTf.gameObject.AddComponent<Image>();
            rewardBean.sprite = RoomHudUI.BeanSprite;
            rewardBean.raycastTarget = false;
            rewardLabel = GlassStyle.Text(detailRow, "", GlassStyle.Role.H3);
            rewardLabel.alignment = TextAlignmentOptions.MidlineLeft;
            rewardLabel.textWrappingMode = TextWrappingModes.NoWrap;
            var rewardRt = rewardLabel.rectTransform;
            CafeCanvasUI.StretchFill(rewardRt);
            rewardRt.offsetMin = new Vector2(22f, 0f);

            var scrollBody = KitMain.ScrollBody(panelGo.transform, "AchScroll", bandTop, 1f);
            scroll = scrollBody.Item1;
            var contentRt = scrollBody.Item3;
            gridContent = contentRt;

            // The grid leaves the right side of the band to the detail pane.
            var scrollRt = (RectTransform)scroll.transform;
            scrollRt.offsetMax = new Vector2(-263f, scrollRt.offsetMax.y);
            // Split-width tiles, resizable with the window.
            var grid = KitMain.Grid3(contentRt, 111f, 6, 12);
            grid.cellSize = new Vector2(KitMain.SplitTileW, 111f);
            resizer = WindowResizer.Attach(panelRt, "achievements");
            WindowResizer.SetGrid(grid, KitMain.SplitTileW);

            emptyLabel = KitMain.EmptyLine(panelGo.transform, "Loading…");
            KitMain.PinTop(emptyLabel.rectTransform, 16f, bandTop + 20f, 278f, 20f);

            selectedTab = 0;
            SelectTab(0);
        }

        private static void SetStatus(TextMeshProUGUI t, string level)
        {
            t.text = "Status  <color=#F2A65A>" + level + "</color>";
            ((RectTransform)t.transform).sizeDelta = new Vector2(
                t.GetPreferredValues(t.text, 400f, 18f).x + 2f, 18f);
        }

        // A player's achievement block for profile cards: the status line,
        // the next-level line, the earned count and the newest badge icons
        // (up to 8). For the local player it follows AchievementStore.Changed;
        // for anyone else it asks AchievementStore.Of once. Positions are
        // relative to `parent`, which the caller lays out.
        public static GameObject BuildProfileLine(Transform parent, string userId,
            Action relayout, Action openOther = null)
        {
            var net = SupabaseClient.Instance;
            if (net == null) return null;
            bool mine = userId == net.UserId;

            var root = new GameObject("Achievements", typeof(RectTransform));
            root.transform.SetParent(parent, false);
            // Vertical stack: the optional founding row on top, the status
            // line, the next-level line, then the achievements rows.
            CafeCanvasUI.AddVerticalLayout(root, 0f, 0f, 0f, 0f, 5f);

            // Own achievements: clicking the whole block opens the
            // achievements panel. Someone else's opens their page when the
            // caller provides one.
            if (mine)
            {
                var bg = root.AddComponent<Image>();
                bg.color = Color.clear;
                KitMain.PlainButton(root, bg).onClick.AddListener(() =>
                {
                    UnityEngine.Object.FindFirstObjectByType<AchievementsUI>()?.Open();
                });
                UITooltip.Attach(root, "See all achievements");
            }
            else if (openOther != null)
            {
                var bg = root.AddComponent<Image>();
                bg.color = Color.clear;
                KitMain.PlainButton(root, bg).onClick.AddListener(() => openOther());
                UITooltip.Attach(root, "See their achievements");
            }
            else
            {
                // Nothing to open: the block is not clickable.
                var bg = root.AddComponent<Image>();
                bg.color = Color.clear;
                bg.raycastTarget = false;
            }

            // Founding-member badge row above the status line.
            FoundingBadgeLine.Add(root.transform, userId, relayout);

            // Status line: the player's level, with a help button that
            // explains it.
            var statusLine = new GameObject("Status", typeof(RectTransform));
            statusLine.transform.SetParent(root.transform, false);
            var statusH = CafeCanvasUI.AddHorizontalLayout(statusLine, 6f, false, false);
            statusH.childControlWidth = false;
            statusH.childControlHeight = false;
            statusH.childAlignment = TextAnchor.MiddleLeft;
            statusLine.AddComponent<LayoutElement>().preferredHeight = 18f;
            var statusText = GlassStyle.Text(statusLine.transform, "Status",
                GlassStyle.Role.Small);
            statusText.alignment = TextAlignmentOptions.MidlineLeft;
            statusText.textWrappingMode = TextWrappingModes.NoWrap;
            statusText.rectTransform.sizeDelta = new Vector2(150f, 18f);
            GlassKit.IconButton(statusLine.transform, "kit-qa", () =>
                MiniDialog.Show(new MiniDialog.Spec
                {
                    title = "Status",
                    body = PlayerStatus.Explanation(),
                    width = 360f,
                    buttons =
                    {
                        new MiniDialog.Button
                        {
                            label = "Got it", primary = true,
                            onClick = (t, s) => false
                        }
                    }
                }), 22f, "What is the status?", true, null, null, false, 18f);

            // What the next level needs, from PlayerStatus.ProgressLine.
            var statusMore = GlassStyle.Text(root.transform, "", GlassStyle.Role.Small, GlassKit.Faint);
            statusMore.alignment = TextAlignmentOptions.MidlineLeft;
            statusMore.textWrappingMode = TextWrappingModes.NoWrap;
            statusMore.gameObject.AddComponent<LayoutElement>().preferredHeight = 16f;

            // Achievements line: the earned count out of the total.
            var title = GlassStyle.Text(root.transform, "Achievements",
                GlassStyle.Role.Small);
            title.alignment = TextAlignmentOptions.MidlineLeft;
            title.gameObject.AddComponent<LayoutElement>().preferredHeight = 16f;
            // The newest badge icons on their own row under the count, each
            // with its title as tooltip.
            var icons = new GameObject("Icons", typeof(RectTransform));
            icons.transform.SetParent(root.transform, false);
            var iconsH = CafeCanvasUI.AddHorizontalLayout(icons, 4f, false, false);
            iconsH.childControlWidth = false;
            iconsH.childControlHeight = false;
            iconsH.childAlignment = TextAnchor.MiddleLeft;
            icons.AddComponent<LayoutElement>().preferredHeight = 28f;

            // Fills the text lines and the badge icons from whichever
            // unlocked list arrived. `latest` is newest first.
            Action<int, int, bool, List<(string id, string title)>> fill =
                (unlocked, total, guest, latest) =>
            {
                if (root == null) return;
                title.text = "Achievements  <color=#F1F3FA>" + unlocked + " / " + total + "</color>";
                var level = PlayerStatus.For(unlocked, guest);
                SetStatus(statusText, level.name);
                statusMore.text = PlayerStatus.ProgressLine(unlocked, guest);
                // Rebuild the icon row.
                for (int i = icons.transform.childCount - 1; i >= 0; i--)
                {
                    var ch = icons.transform.GetChild(i);
                    ch.SetParent(null);
                    UnityEngine.Object.Destroy(ch.gameObject);
                }
                for (int i = 0; i < latest.Count && i < 8; i++)
                {
                    var ico = new GameObject("Ach_" + latest[i].id, typeof(RectTransform));
                    ico.transform.SetParent(icons.transform, false);
                    var irt = (RectTransform)ico.transform;
                    irt.sizeDelta = new Vector2(28f, 28f);
                    var im = ico.AddComponent<Image>();
                    im.sprite = AchievementStore.Icon(latest[i].id);
                    im.preserveAspect = true;
                    im.raycastTarget = true;
                    UITooltip.Attach(ico, latest[i].title);
                }
                if (latest.Count == 0)
                {
                    var none = GlassStyle.Text(icons.transform, "None yet",
                        GlassStyle.Role.Small, GlassKit.Faint);
                    none.rectTransform.sizeDelta = new Vector2(120f, 20f);
                }
                relayout?.Invoke();
            };
            if (mine)
            {
                // The local player reads the cached store and follows its
                // changes; a guest without data shows the guest level.
                Action show = null;
                show = () =>
                {
                    if (root == null) { AchievementStore.Changed -= show; return; }
                    // Earned ones only, newest first.
                    var mineList = new List<AchievementStore.Item>();
                    foreach (var it in AchievementStore.Items) if (it.unlocked) mineList.Add(it);
                    mineList.Sort((a, b) =>
                        string.CompareOrdinal(b.unlocked_at ?? "", a.unlocked_at ?? ""));
                    var latest = new List<(string id, string title)>();
                    foreach (var it in mineList) latest.Add((it.id, it.title));
                    fill(AchievementStore.Unlocked, AchievementStore.Total,
                        GuestGate.IsGuest, latest);
                };
                AchievementStore.Changed += show;
                if (AchievementStore.HasData) show();
                else if (GuestGate.IsGuest)
                {
                    SetStatus(statusText, PlayerStatus.Guest.name);
                    statusMore.text = PlayerStatus.ProgressLine(0, true);
                }
                else AchievementStore.Sync();
            }
            else AchievementStore.Of(userId, res =>
            {
                if (root == null || res == null) return;
                var latest = new List<(string id, string title)>();
                if (res.items != null)
                    foreach (var it in res.items) latest.Add((it.id, it.title));
                fill(res.unlocked, res.total, res.guest, latest);
            });

            return root;
        }

        private static string CountText()
        {
            return AchievementStore.Unlocked + " / " + AchievementStore.Total;
        }

        private void UpdateCount()
        {
            if (countLabel != null) KitMain.SetHeaderTagText(countLabel, CountText());
        }

        private void SelectTab(int idx)
        {
            selectedTab = idx;
            if (tabsTop != null) tabsTop.Select(idx);
            if (isOpen || gridContent != null) RefreshGrid(true);
        }

        // Rebuild the grid for the current tab. `toTop` puts the scroll at
        // the start (fresh open or tab switch); otherwise the scroll position
        // is kept, e.g. when an unlock lands on another achievement.
        private void RefreshGrid(bool toTop)
        {
            if (gridContent == null) return;
            float prevNorm = scroll != null ? scroll.verticalNormalizedPosition : 1f;

            for (int i = gridContent.childCount - 1; i >= 0; i--)
                Destroy(gridContent.GetChild(i).gameObject);
            tiles.Clear();
            shownTiles = 0;
            UpdateCount();

            // Grouping is just a filter over the same view: All shows
            // everything, a group tab shows only that group's achievements
            // in their usual order.
            string tabCategory = selectedTab == 0
                ? null : AchievementStore.Categories[selectedTab - 1];
            var visible = new List<AchievementStore.Item>();
            foreach (var it in AchievementStore.Items)
                if (tabCategory == null || it.category == tabCategory) visible.Add(it);
            visible.Sort((a, b) => a.sort.CompareTo(b.sort));

            bool kept = false;
            string first = null;
            foreach (var it in visible)
            {
                CreateTile(it);
                if (first == null) first = it.id;
                if (it.id == selectedId) kept = true;
            }
            shownTiles = visible.Count;

            // Keep the picked achievement while it's still in the grid, else
            // pick the first one (nothing when the grid is empty).
            if (!kept) selectedId = first;
            foreach (var kv in tiles) kv.Value.SetSelected(kv.Key == selectedId);

            if (emptyLabel != null)
            {
                emptyLabel.gameObject.SetActive(visible.Count == 0);
                emptyLabel.text = AchievementStore.HasData
                    ? "Nothing in this group yet" : "Loading…";
            }

            UpdateDetail();
            // Lay out in the same frame before restoring the scroll position.
            Canvas.ForceUpdateCanvases();
            if (scroll != null) scroll.verticalNormalizedPosition = toTop ? 1f : prevNorm;
        }

        private void CreateTile(AchievementStore.Item it)
        {
            bool locked = !it.unlocked;
            string badge = it.beans > 0 ? it.beans.ToString() : "";
            // Locked, non-secret counters show "n / threshold" on the tile.
            string progressText = locked && !it.secret && it.threshold > 1
                ? Mathf.Min(it.progress, it.threshold) + " / " + it.threshold
                : null;
            var tile = KitMain.ItemTile(gridContent, "Ach_" + it.id, it.title,
                AchievementStore.Icon(it.id), new Color(0.36f, 0.29f, 0.24f, 1f),
                62f, badge, it.beans > 0, progressText, new Vector2(54f, 54f));
            // Locked secrets hide their picture behind a "?"; other locked
            // ones are tinted.
            if (locked && tile.Picture != null)
            {
                if (it.secret)
                {
                    tile.Picture.color = new Color(1f, 1f, 1f, 0f);
                    SecretMark(tile.Picture.transform.parent, 30f).gameObject.SetActive(true);
                }
                else tile.Picture.color = AchievementStore.LockedTint;
            }
            if (locked && tile.Name != null) tile.Name.color = GlassKit.Muted;
            if (!locked)
            {
                // An amber check pill with a dark mark in the top-right corner.
                var done = KitMain.Rect(tile.Go.transform, "Done");
                done.anchorMin = new Vector2(1f, 1f); done.anchorMax = new Vector2(1f, 1f);
                done.pivot = new Vector2(1f, 1f);
                done.sizeDelta = new Vector2(16f, 16f);
                done.anchoredPosition = new Vector2(-9f, -9f);
                var doneImg = done.gameObject.AddComponent<Image>();
                doneImg.sprite = KitMain.PillSprite; doneImg.type = Image.Type.Sliced;
                doneImg.color = GlassKit.Amber; doneImg.raycastTarget = false;
                UIIcons.AddChild(done.gameObject, "check", 10f, GlassKit.Ink);
            }
            else if (!it.secret && it.threshold > 1)
            {
                var ph = tile.Go.transform.Find("Ph");
                if (ph != null)
                {
                    // Progress as a thin bar along the tile's bottom.
                    var bar = KitMain.Rect(ph, "Progress");
                    bar.anchorMin = new Vector2(0f, 0f); bar.anchorMax = new Vector2(1f, 0f);
                    bar.pivot = new Vector2(0.5f, 0f);
                    bar.offsetMin = new Vector2(6f, 4f); bar.offsetMax = new Vector2(-6f, 7f);
                    var bgImg = bar.gameObject.AddComponent<Image>();
                    bgImg.color = new Color(1f, 1f, 1f, 0.12f); bgImg.raycastTarget = false;
                    var fill = KitMain.Rect(bar, "Fill");
                    fill.anchorMin = new Vector2(0f, 0f);
                    fill.anchorMax = new Vector2(Mathf.Clamp01((float)it.progress / it.threshold), 1f);
                    fill.offsetMin = fill.offsetMax = Vector2.zero;
                    var fillImg = fill.gameObject.AddComponent<Image>();
                    fillImg.color = GlassKit.Amber; fillImg.raycastTarget = false;
                }
            }
            string id = it.id;
            tile.Button.onClick.AddListener(() => SelectItem(id));
            tiles[id] = tile;
        }

        // The "?" over a locked secret's picture, white at 35%; starts hidden.
        private static TextMeshProUGUI SecretMark(Transform parent, float size)
        {
            var t = GlassKit.Label(parent, "?", size, new Color(1f, 1f, 1f, 0.35f), GlassKit.Weight.Bold);
            t.alignment = TextAlignmentOptions.Center;
            t.raycastTarget = false;
            CafeCanvasUI.StretchFill(t.rectTransform);
            t.gameObject.SetActive(false);
            return t;
        }

        private void SelectItem(string id)
        {
            selectedId = id;
            // Only the highlight and the detail pane change; the grid stays.
            foreach (var kv in tiles) kv.Value.SetSelected(kv.Key == id);
            UpdateDetail();
        }

        private void UpdateDetail()
        {
            var it = selectedId != null ? AchievementStore.Get(selectedId) : null;
            bool any = it != null;
            if (rewardLabel != null) rewardLabel.gameObject.SetActive(any);
            if (rewardBean != null) rewardBean.gameObject.SetActive(any);
            if (!any)
            {
                detail.Show(null, Color.white, "", "", "");
                if (detailSecret != null) detailSecret.gameObject.SetActive(false);
                return;
            }
            string sub;
            if (it.unlocked)
            {
                string d = AchievementStore.DateText(it.unlocked_at);
                sub = d.Length > 0 ? "Unlocked on " + d : "Unlocked";
            }
            else if (it.secret) sub = "Not unlocked yet";
            else if (it.threshold > 1)
                sub = Mathf.Min(it.progress, it.threshold) + " of " + it.threshold;
            else sub = "Not unlocked yet";
            bool hiddenLocked = it.secret && !it.unlocked;
            // A locked secret shows no picture, only the "?" over its slot.
            detail.Show(hiddenLocked ? null : AchievementStore.Icon(it.id),
                it.unlocked ? Color.white : AchievementStore.LockedTint,
                it.title, sub, it.description);
            if (detailSecret != null) detailSecret.gameObject.SetActive(hiddenLocked);
            if (rewardLabel != null)
                rewardLabel.text = it.beans > 0
                    ? (it.unlocked ? "Reward: " + it.beans + " beans (paid)"
                                   : "Reward: " + it.beans + " beans")
                    : "No bean reward";
            if (rewardBean != null) rewardBean.gameObject.SetActive(it.beans > 0);
        }
    }
}
