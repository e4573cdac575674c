using System.Collections;
using System.Collections.Generic;
using NorsaVia.Furniture;
using NorsaVia.Progression;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NorsaVia.UI
{
    public class BeanShopUI : MonoBehaviour
    {
        private bool  isOpen;
        private int   shownBeans = -1;

        private CanvasGroup panelCG;
        private RectTransform panelRt;
        private RectTransform itemGridContent;
        private ScrollRect    shopScroll;
        private RectTransform scrollRt;
        private TextMeshProUGUI beanTagLabel;
        private string searchText = "";
        private int  selectedTab;
        // What each tab holds is declared once, data-side: can the player
        // place it, keep it, earn it.
        private static readonly string[] TAB_NAMES = FurnitureGroups.Names;

        private KitMain.TabBar tabs;

        // All panel animation and scroll-pop-to-front lives in CafeCanvasUI.
        private Coroutine animCoroutine;

        // Footer — item detail when an item is selected, sign-in prompt otherwise.
        private RectTransform footerRt;
        private KitMain.Detail detail;
        // First-time placement; every open after that keeps what they dragged.
        private bool dockedOnce;
        private WindowResizer resizer;
        private GameObject listenGo, placeGo;
        private TextMeshProUGUI placeLabel;
        private TextMeshProUGUI listenLabel;
        // The record whose preview is playing — a second tap stops it.
        private string previewId;
        private GameObject footerRow;
        private TextMeshProUGUI selNameLabel, selSubLabel, whyLabel;
        private GameObject buyGo;
        private Button       buyBtn;
        private TextMeshProUGUI buyLabel;
        private Image        buyBean;
        private string       selectedId;

        // --- Seasonal collections -------------------------------------------
        // Seasons come from shop_seasons_active — what the server says is on
        // sale right now. With no server there are none.
        [System.Serializable] private class SeasonInfo
        {
            public string key, title, ends;
        }

        [System.Serializable] private class SeasonList
        {
            public SeasonInfo[] items;
        }

        private SeasonInfo[] activeSeasons = new SeasonInfo[0];
        private TextMeshProUGUI seasonNote;
        private float scrollTopY;
        // Tiles by furniture id, for selection state and reveal.
        private GameObject panelGoRef;
        private readonly Dictionary<string, KitMain.Tile> tiles
            = new Dictionary<string, KitMain.Tile>();
        private TMP_InputField shopSearchField;

        // One spelling for the preview the player hears.
        private static void PV_Play(string url, int seconds) => Audio.NativePreview.Play(url, seconds);
        private static void PV_Stop() => Audio.NativePreview.Stop();
        private static int PV_IsPlaying() => Audio.NativePreview.IsPlaying();

        private void TogglePreview()
        {
            // Second tap stops — one button, two meanings — and the label
            // tracks which it is.
            if (previewId != null) { StopPreview(); return; }

            // Without a selection or a track URL, nothing plays. The preview runs for 20 seconds.
            string url = selectedId != null ? Audio.RecordCatalog.TrackUrl(selectedId) : null;
            if (url == null) return;
            previewId = selectedId; PV_Play(url, 20);
            if (listenLabel != null) listenLabel.text = "Stop";
        }

        private void StopPreview()
        {
            // With no preview running this does nothing, so callers can invoke it unconditionally.
            if (previewId == null) return;

            previewId = null;
            PV_Stop();
            if (listenLabel != null) listenLabel.text = "Listen";
        }

        // How many of this item the player owns, and the card badge ("×3").
        private static int OwnedCount(string id)
        {
            InventoryManager inv = InventoryManager.Instance;
            // Without an inventory manager or an id, the count is 0.
            return inv != null && id != null ? inv.GetCount(id) : 0;
        }

        private static string OwnedBadge(string id)
        {
            int c = OwnedCount(id);
            // Null means no badge is drawn on the tile.
            return c > 0 ? "×" + c : null;
        }

        // Detail footer's second line — how many the inventory holds.
        private static string OwnedLine(string id)
        {
            int c = OwnedCount(id);
            return c > 0 ? "You have " + c + " in your inventory" : "You don't have this yet";
        }

        // Footer detail line: what the item is AND what it's for, drawn from
        // the furniture's own flags, plus —— where it's a picture —— how to
        // turn it. Never a mystery, never a lecture: just what it does here.
        private void ShowDetail(string name, string sub, string desc)
        {
            if (detail == null) return;
            // The footer is the item's home — so it shows the SHOP icon,
            // the same one the grid just drew, never the in-room pose.
            Sprite picture = null;
            Color tint = Color.white;
            if (selectedId != null && tiles.TryGetValue(selectedId, out KitMain.Tile t) && t.Picture != null)
            {
                picture = t.Picture.sprite; tint = t.Picture.color;
            }

            // Records aren't furniture — no turning.
            FurnitureData f = selectedId != null && Audio.RecordCatalog.Get(selectedId) == null
                ? FurnitureCatalog.Get(selectedId) : null;
            int dirs = FurnitureTurn.Directions(f, null);

            // ——— Pictures turn in the shop, where you're looking at them.
            if (dirs > 1)
            {
                // The rotation remembered for this item picks the picture. Only a multiple of 4
                // counts as the default pose, so any other value swaps in the turned sprite.
                int shown = FurniturePlacement.RememberedRotation(f.id);
                if (shown % 4 != 0) // what you last chose is what you see
                {
                    Sprite turned = FurnitureTurn.Picture(f, shown, null);
                    // If FurnitureTurn.Picture has no sprite, the shop icon stays. The turned
                    // sprite gets white because the tile's tint belongs to the tile's own icon.
                    if (turned != null) { picture = turned; tint = Color.white; }
                }
            }

            detail.Show(picture, tint, name, sub, desc);
            // The turn button shows only for items with more than one facing.
            detail.SetTurn(dirs > 1, () => TurnPicture(f));
        }
        private void TurnPicture(FurnitureData item)
        {
            if (item == null) return;
            int directions = FurnitureTurn.Directions(item, null);
            int now = FurniturePlacement.RememberedRotation(item.id);
            FurniturePlacement.RememberRotation(item.id, FurnitureTurn.Next(now, directions));
            // UpdateFooter reruns ShowDetail, which reads the newly remembered rotation.
            UpdateFooter(); // the icon in the inspector turns with it

        }

        /// <summary>
        /// A negative y only reads the current position without moving it.
        /// </summary>
        public float TestScroll(float y)
        {
            if (y >= 0f)
            {
                itemGridContent.anchoredPosition = new Vector2(itemGridContent.anchoredPosition.x, y);
                Canvas.ForceUpdateCanvases();
            }
            return itemGridContent.anchoredPosition.y;
        }

        public string TestTab(int idx)
        {
            // A negative index reports the current tab without switching.
            if (idx >= 0) SelectTab(idx);
            Canvas.ForceUpdateCanvases();
            float viewH = shopScroll != null ? shopScroll.viewport.rect.height : 0f;
            return string.Format("tab={0} content={1:0} view={2:0}",
                selectedTab, itemGridContent.rect.height, viewH);
        }

        public void TestBuy()
        {
            if (selectedId != null) TryBuy(selectedId);
        }

        public bool TestPlace()
        {
            PlaceSelected();
            // True means placement succeeded and the shop closed.
            return !isOpen;
        }

        public string TestState()
        {
            int rot = selectedId != null ? FurniturePlacement.RememberedRotation(selectedId) : 0;
            bool turn = detail != null && detail.TurnGo != null && detail.TurnGo.activeSelf;
            return "selected=" + selectedId + " open=" + isOpen + " rot=" + rot + " turn=" + turn;
        }

        public bool TestTurn()
        {
            FurnitureData item = selectedId != null && Audio.RecordCatalog.Get(selectedId) == null
                ? FurnitureCatalog.Get(selectedId) : null;
            // The same check as the R hotkey: turning is refused unless the turn button is
            // showing.
            if (item == null || detail.TurnGo == null || !detail.TurnGo.activeSelf) return false;
            TurnPicture(item);
            return true;
        }

        public bool IsOpen => isOpen;

        private void Start()
        {
            BuildUI();
            UIMenuManager.Register("beanshop", () => isOpen, Close, (RectTransform)this.transform);
        }

        private void Update()
        {
            if (isOpen && UnityEngine.Input.GetKeyDown(KeyCode.Escape))
                Close();
            // The R hotkey turns the picture only when game hotkeys are allowed and the turn
            // button is actually on screen.
            if (isOpen && UnityEngine.Input.GetKeyDown(KeyCode.R)
                && CafeCanvasUI.GameHotkeyAllowed
                && detail != null && detail.TurnGo != null && detail.TurnGo.activeInHierarchy)
                TestTurn();
            // The preview ends by itself at 20s; noticing that keeps the
            // footer button honest about what's playing.
            if (previewId != null && PV_IsPlaying() == 0) StopPreview();
            if (!isOpen) return;
            ProgressionManager pm = ProgressionManager.Instance;
            int beans = pm != null ? pm.Beans : 0;
            // The footer is redrawn only when the bean count changes, not every frame.
            if (beans != shownBeans)
            {
                shownBeans = beans;
                if (beanTagLabel != null) KitMain.SetHeaderTagText(beanTagLabel, beans.ToString());
                // What the buy button says depends on the beans in hand.
                UpdateFooter();
            }
        }

        // Other left-menu buttons call this; the shop owns how it opens.
        public void OpenRecords()
        {
            Open();
            SelectTab(2); // Music
        }

        public void OpenWithSearch(string text)
        {
            Open();
            // Setting the field fires onValueChanged, so non-empty text also switches to the
            // search tab 6.
            if (shopSearchField != null) shopSearchField.text = text ?? "";
        }

        public void Open()
        {
            UIMenuManager.CloseOthers("beanshop");
            isOpen = true;
            // The panel docks only on the very first open, and only when no saved x position
            // exists under this key. dockedOnce is set afterwards either way, so later opens keep
            // the dragged spot.
            if (!dockedOnce && !PlayerPrefs.HasKey("ui_pos_beanshop_x"))
            {
                CafeCanvasUI.DockToSide(panelRt, 566, 462);
                panelRt.sizeDelta = new Vector2(566, panelRt.sizeDelta.y);
            }
            dockedOnce = true;
            resizer?.Apply();
            // A running open or close tween is stopped first, so two tweens never drive the same
            // panel.
            if (animCoroutine != null) StopCoroutine(animCoroutine);
            animCoroutine = StartCoroutine(CafeCanvasUI.OpenPanel(panelCG, panelRt, 0.22f));
            // force refresh beans and grid
            shownBeans = -1;
            RefreshGrid();
            LoadSeasons();
            DraggablePanel.ClampPanelToParent(panelRt, 8f);
            // And once more after the panel has actually laid out at full size —
            // the first clamp above measures it before the UI rebuild settles,
            // which is how it ended up clipped off the right edge.
            StartCoroutine(ClampAfterLayout());
        }

        private IEnumerator ClampAfterLayout()
        {
            // The clamp waits for the open tween, so it measures the panel at its final size.
            if (animCoroutine != null) yield return animCoroutine; // OpenPanel sizes it in
            Canvas.ForceUpdateCanvases();
            DraggablePanel.ClampPanelToParent(panelRt, 8f);
        }

        public void Close()
        {
            StopPreview();
            isOpen = false;
            if (animCoroutine != null) StopCoroutine(animCoroutine);
            animCoroutine = StartCoroutine(CafeCanvasUI.ClosePanel(panelCG, panelRt, 0.14f));
        }
        public void OpenAndReveal(string furnitureId)
        {
            Open();
            if (string.IsNullOrEmpty(furnitureId)) return;
            ShopItem item = NorsaVia.Progression.BeanShopData.GetByFurnitureId(furnitureId);
            if (item == null) return;
            FurnitureData fd = FurnitureCatalog.Get(furnitureId);
            selectedId = furnitureId; // so the detail panel shows this item after Open
            // A seasonal item's tab is its season's index. -1 means that season is not currently
            // on sale.
            int q = item.season != null ? SeasonTabIndex(item.season) : -1;
            if (item.season != null && q < 0) return; // that season isn't on sale
            // Items without furniture data land on tab 7.
            SelectTab(q >= 0 ? q : (fd != null ? FurnitureGroups.TabOf(fd) : 7));
            StartCoroutine(RevealCard(furnitureId));
        }

        // One frame for the grid to rebuild, then put the requested card in view;
        // an unknown card leaves the grid where it is.
        private IEnumerator RevealCard(string furnitureId)
        {
            // Destroy is deferred to the end of the frame, so the old tiles still sit in the grid
            // the frame RefreshGrid runs. Waiting one frame means only the new cards are measured.
            yield return null;
            if (itemGridContent == null) yield break;
            Canvas.ForceUpdateCanvases();
            if (!tiles.TryGetValue(furnitureId, out KitMain.Tile t)) yield break;
            RectTransform card = (RectTransform)t.Go.transform;
            // normalizedPosition is axis-specific, so the card's own offset within
            // the grid has to be converted to it.
            if (shopScroll != null)
            {
                RectTransform view = shopScroll.viewport != null
                    ? shopScroll.viewport : (RectTransform)shopScroll.transform;
                float viewH = view.rect.height;
                // The card's offset is measured while the list sits at the top, where SelectTab's
                // RefreshGrid left it. range is how far the content can scroll; at 1px or less
                // everything already fits, and dividing by it would blow up.
                float range = itemGridContent.rect.height - viewH;
                if (range > 1f)
                {
                    // This is the card's top edge in the viewport's local space. targetY is the
                    // viewport's own top edge. Their difference over range is how far down the
                    // card sits. Example: view 300 tall with pivot 0.5 gives targetY 150. A card
                    // top at -450 is 600 below it; content 1300 gives range 1000. That is 0.6, so
                    // the normalized position is 0.4.
                    float topFromTop = view.InverseTransformPoint(
                        card.TransformPoint(0f, card.rect.height * (1f - card.pivot.y), 0f)).y;
                    float targetY = viewH * (1f - view.pivot.y);
                    shopScroll.verticalNormalizedPosition = 1f - Mathf.Clamp01((targetY - topFromTop) / range);
                }
            }
        }

        // ---- UI construction

        private void BuildUI()
        {
            CafeCanvasUI.StretchFill(GetComponent<RectTransform>());
            // Animation host — tweens reference this, never this component's own
            // RectTransform, and the whole-panel scale is never used.
            panelCG = gameObject.AddComponent<CanvasGroup>();
            // The panel starts invisible and ignores clicks until OpenPanel fades it in.
            panelCG.alpha = 0f; panelCG.interactable = false; panelCG.blocksRaycasts = false;

            // Panel
            var (panelGo, _, panelRt) = GlassKit.Panel(transform, "ShopPanel", 566, 462, 44f, 0.5f);
            CafeCanvasUI.DockToSide(panelRt, 566, 462);
            panelRt.sizeDelta = new Vector2(566, panelRt.sizeDelta.y);
            this.panelRt = panelRt;

            // Header
            var (header, closeBtn) = GlassKit.Header(panelGo, "Shop", Close);
            CafeCanvasUI.MakeDraggable(header, panelRt, "ui_pos_beanshop");
            ProgressionManager pm = ProgressionManager.Instance;
            beanTagLabel = KitMain.HeaderBeanTag(header, (pm != null ? pm.Beans : 0).ToString());
            GameObject beanTag = beanTagLabel.transform.parent.gameObject;
            // The tag image needs raycasts for the tooltip to receive hover.
            beanTag.GetComponent<Image>().raycastTarget = true;
            UITooltip.Attach(beanTag,
                "Earn beans: chat, place furniture, daily visits, invites");
            panelGoRef = panelGo;
            BuildTabs();

            // Search row.
            var (searchGo, field) = GlassKit.InputField(panelGo.transform, "Search…", 60, 12, 30f);
            KitMain.PinTopLeft(searchGo.GetComponent<RectTransform>(), 200f, 7.5f, 240f, 30f);
            field.onValueChanged.AddListener(value =>
            {
                searchText = value ?? "";
                // Search spans every tab — so searching from another tab means
                // the tab you came to see gets left behind. Search lives in Shop.
                if (searchText.Length > 0 && selectedTab != 6) SelectTab(6);
                else RefreshGrid();
            });
            shopSearchField = field;

            // Footer holds the item detail when you select one:
            // name / type, then the action row with the primary button on the right.
            detail = KitMain.DetailPane(panelGo.transform, 90f);
            footerRt = detail.Root;
            RectTransform footerRow2 = detail.Row;
            footerRow = footerRt.gameObject;

            var (buyButton, buyBtn2, buyLabel2, beanIcon2) = KitMain.BeanButton(
                footerRow2, "Buy", () => { if (selectedId != null) TryBuy(selectedId); });
            buyBtn = buyBtn2; buyGo = buyButton; buyLabel = buyLabel2; buyBean = beanIcon2;
            RectTransform buyRt = (RectTransform)buyButton.transform;
            buyRt.anchorMin = buyRt.anchorMax = new Vector2(1f, 0.5f);
            buyRt.pivot = new Vector2(1f, 0.5f);
            buyRt.anchoredPosition = Vector2.zero;

            var (previewButton, previewBtn, previewLabel) = GlassKit.Btn(footerRow2, "Listen", TogglePreview,
                'c', "kit-music", 36f);
            listenGo = previewButton; listenLabel = previewLabel;
            RectTransform previewRt = (RectTransform)previewButton.transform;
            previewRt.anchorMin = previewRt.anchorMax = new Vector2(0f, 0.5f);
            previewRt.pivot = new Vector2(0f, 0.5f);
            previewRt.anchoredPosition = Vector2.zero;
            previewRt.sizeDelta = new Vector2(96, 36);
            listenGo.SetActive(false);

            // Place — the counterpart of the shop's Buy: puts an item you own
            // into your room.
            var (placeButton, _, placeLabel2) = GlassKit.Btn(footerRow2, "Place", PlaceSelected,
                'c', "kit-move", 36f);
            placeGo = placeButton; placeLabel = placeLabel2;
            RectTransform placeRt = (RectTransform)placeButton.transform;
            placeRt.anchorMin = placeRt.anchorMax = new Vector2(0f, 0.5f);
            placeRt.pivot = new Vector2(0f, 0.5f);
            placeRt.anchoredPosition = Vector2.zero;
            placeRt.sizeDelta = new Vector2(96, 36);
            placeGo.SetActive(false); // shown only for an owned non-record item

            selNameLabel = detail.Name;
            selSubLabel = detail.Sub;
            whyLabel = detail.Why;

            // Scroll + grid
            var (scrollGo, scrollView, _, scrollContent) = BuildScroll(panelGo.transform);
            shopScroll = scrollView;
            itemGridContent = scrollContent;
            var grid = KitMain.Grid3(scrollContent, 111, 10, 12);
            grid.cellSize = new Vector2(KitMain.SplitTileW, 111);
            resizer = WindowResizer.Attach(panelRt, "beanshop");
            WindowResizer.SetGrid(grid, KitMain.SplitTileW);

            selectedTab = 7;
            tabs.Select(selectedTab);
        }

        // The tab row. Rebuilt whenever the set of tabs changes — that is what
        // makes a seasonal collection a tab of its own instead of a banner next
        // to one.
        private void BuildTabs()
        {
            if (panelGoRef == null) return;
            // The old tab row is destroyed first, so only one row exists after a rebuild.
            if (tabs != null) Destroy(tabs.Root.gameObject);

            var names = new List<string>(TAB_NAMES);
            foreach (SeasonInfo w in activeSeasons) names.Add(w.title);

            tabs = KitMain.Tabs(panelGoRef.transform, names.ToArray(), SelectTab, 2f, 11.5f, 12f);
            KitMain.PinTopLeft(tabs.Root, 13f, 55f, 540f, 27f);
            // A season tab that vanished leaves selectedTab past the end of the row; it falls back
            // to tab 7, the same tab BuildUI starts on.
            if (selectedTab >= names.Count) selectedTab = 7;
            tabs.Select(selectedTab);
        }

        // Where a season's tab lives — after the fixed ones.
        private int SeasonTabIndex(string key)
        {
            // The index matches the order BuildTabs appends season titles: fixed names first, then
            // activeSeasons in sequence.
            for (int i = 0; i < activeSeasons.Length; i++)
                if (activeSeasons[i].key == key) return TAB_NAMES.Length + i;
            return -1;
        }

        /// <summary>
        /// This is null on any fixed tab, and on a stale index past the seasons currently loaded.
        /// </summary>
        private SeasonInfo SelectedSeason =>
            selectedTab < TAB_NAMES.Length || selectedTab - TAB_NAMES.Length >= activeSeasons.Length
                ? null : activeSeasons[selectedTab - TAB_NAMES.Length];

        private static string EndsText(string ends)
        {
            // Only exact yyyy-MM-dd parses. The note then shows the day number and the full
            // English month name; anything else, null included, gets the generic line.
            if (System.DateTime.TryParseExact(ends, "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out System.DateTime d))
                return "On sale until " + d.Day + " " + d.ToString("MMMM",
                    System.Globalization.CultureInfo.InvariantCulture);
            return "On sale for a short time";
        }

        // What is actually on sale today. Honest data beats a boast: the
        // "limited" lives server-side and the client just renders it. A failed
        // request leaves whatever list was built in place.
        private void LoadSeasons()
        {
            NorsaVia.Network.SupabaseClient sb = NorsaVia.Network.SupabaseClient.Instance;
            // Without a configured client the season list is untouched, so it stays empty from the
            // start.
            if (sb == null || !sb.IsConfigured) return;
            sb.PostJson(sb.SupabaseUrl + "/rest/v1/rpc/shop_seasons_active", "{}",
                json =>
                {
                    SeasonList p = null;
                    // Malformed JSON leaves p null and counts as no seasons, which clears the
                    // season tabs. Only the error callback keeps the old list.
                    try { p = JsonUtility.FromJson<SeasonList>(json); }
                    catch (System.Exception) { }

                    SeasonInfo[] next = p != null && p.items != null ? p.items : new SeasonInfo[0];
                    // Tabs are rebuilt only when a key or title changed, in order, so an unchanged
                    // list doesn't tear down the tab row on every open. An end date that changes
                    // alone is picked up by RefreshGrid, which redraws the note.
                    bool same = next.Length == activeSeasons.Length;
                    for (int i = 0; same && i < next.Length; i++)
                        same = next[i].key == activeSeasons[i].key && next[i].title == activeSeasons[i].title;
                    activeSeasons = next;
                    if (!same) BuildTabs();
                    // An open shop keeps its scroll position when seasons arrive late.
                    if (isOpen) RefreshGrid(true);
                },
                _ => { });
        }

        // Same scroll frame as every other panel: full body height, the bar at
        // the top, and the grid pinned to the column's top-left corner by the
        // width, not by how many cards have loaded this time.
        private (GameObject go, ScrollRect sr, RectTransform rt, RectTransform content) BuildScroll(Transform panel)
        {
            var (sr, viewport, content) = KitMain.ScrollBody(panel, "ShopScroll", 90f, 1f);
            scrollRt = (RectTransform)sr.transform;
            scrollRt.offsetMax = new Vector2(-263f, scrollRt.offsetMax.y);
            // This is the base top offset; the season strip subtracts 22 from it rather than from
            // the current value.
            scrollTopY = scrollRt.offsetMax.y;
            seasonNote = GlassStyle.Text(panel, "", GlassStyle.Role.Small, GlassKit.Amber);
            seasonNote.alignment = TextAlignmentOptions.MidlineLeft;
            seasonNote.textWrappingMode = TextWrappingModes.NoWrap;
            KitMain.PinTopLeft(seasonNote.rectTransform, 16f, 90f, 270f, 20f);
            seasonNote.gameObject.SetActive(false);
            return (sr.gameObject, sr, viewport, content);
        }

        /// <summary>
        /// Switching tabs always rebuilds the grid and returns the list to the top.
        /// </summary>
        private void SelectTab(int tabIdx) { selectedTab = tabIdx; tabs.Select(tabIdx); RefreshGrid(); }

        // Everything on sale, in the order the shop lists it.
        private static System.Collections.Generic.IEnumerable<ShopItem> AllItems()
        {
            // This sequence, shop items then achievement items, is the catalog order the sort
            // falls back on.
            foreach (ShopItem i in BeanShopData.ShopItems) yield return i;
            foreach (ShopItem i in BeanShopData.AchievementItems) yield return i;
        }

        // Records ride along on the Music tab and under search — one grid, one
        // purchase flow, no second panel to discover.
        // keepScroll: a purchase flips its card to "Switch on", which changes
        // the card's height and pulled the whole list up underneath the pointer.
        // Buying shouldn't cost you your scroll position.
        private void RefreshGrid(bool keepScroll = false)
        {
            // The position is captured before the cards are destroyed, since keepScroll restores
            // it once the new grid is laid out.
            Vector2 scrollAt = itemGridContent.anchoredPosition;

            for (int i = itemGridContent.childCount - 1; i >= 0; i--)
                Destroy(itemGridContent.GetChild(i).gameObject);
            tiles.Clear();

            // Same membership test as the inventory: pet hosts, carpets, seats
            // and backgrounds have a category too, so they're reachable here
            // the same way as everything else.
            var shopList = new List<ShopItem>();
            foreach (ShopItem item in AllItems())
            {
                FurnitureData f = FurnitureCatalog.Get(item.furnitureId);
                if (f == null || f.hiddenInShop || !MatchesSearch(f.displayName, searchText))
                    continue;

                // A seasonal item shows only on its own season's tab. An item whose season isn't
                // active appears nowhere, not even under search.
                if (item.season != null)
                {
                    // A campaign's items live in their own tab, not in the six.
                    if (SelectedSeason != null && SelectedSeason.key == item.season) shopList.Add(item);
                }
                else if (SelectedSeason == null && FurnitureGroups.InTab(f, selectedTab))
                    shopList.Add(item);
            }

            // One order, everywhere: the room tabs sort furniture the same way
            // (kind, then find-ability) — matching names here is what made the
            // shop read as a different store from the one you'd already walked.
            shopList = SortForTab(shopList, selectedTab);

            // --- Collection strip: in season right now. A banner, not an item —
            // the server says what is on sale, the client only renders it.
            SeasonInfo season = SelectedSeason;
            if (seasonNote != null)
            {
                seasonNote.gameObject.SetActive(season != null);
                if (season != null) seasonNote.text = EndsText(season.ends);
                // A strip is 22px tall — the grid is biased up by exactly that
                // much, so the first row doesn't go underneath it and can still
                // scroll into view (scroll can't reach negative space).
                scrollRt.offsetMax = new Vector2(scrollRt.offsetMax.x, scrollTopY - (season != null ? 22f : 0f));
            }

            // Tab 2 is Music and tab 6 is where search lands, so records appear in both.
            bool inMusicView = selectedTab == 2 || selectedTab == 6;
            var recordList = new List<Audio.RecordCatalog.Record>();
            if (inMusicView)
                foreach (Audio.RecordCatalog.Record r in Audio.RecordCatalog.All)
                    if (MatchesSearch(r.title, searchText)) recordList.Add(r);

            var grid = itemGridContent.GetComponent<GridLayoutGroup>();

            if (shopList.Count == 0 && recordList.Count == 0)
            {
                // The grid is disabled so the lone "Nothing" line isn't laid out as a grid cell.
                // The selection is cleared because there is nothing to select.
                grid.enabled = false;
                KitMain.PinTop(KitMain.EmptyLine(itemGridContent, "Nothing in this category yet").rectTransform, 16f, 24f, 16f, 20f);
                selectedId = null;
            }
            else
            {
                grid.enabled = true;
                bool keptSelection = false;
                string fallback = null;

                foreach (ShopItem item in shopList)
                {
                    CreateShopCard(item);
                    // The fallback is the first card shown, shop items before records. A selection
                    // that is no longer in the list moves there rather than pointing at a card
                    // that isn't drawn.
                    if (fallback == null) fallback = item.furnitureId;
                    if (item.furnitureId == selectedId) keptSelection = true;
                }
                foreach (Audio.RecordCatalog.Record r in recordList)
                {
                    CreateRecordTile(r);
                    if (fallback == null) fallback = r.id;
                    if (r.id == selectedId) keptSelection = true;
                }

                if (!keptSelection) selectedId = fallback;
                foreach (var kv in tiles) kv.Value.SetSelected(kv.Key == selectedId);
            }

            UpdateFooter();
            Canvas.ForceUpdateCanvases();

            if (shopScroll != null)
            {
                if (keepScroll)
                {
                    // StopMovement drops leftover inertia, which would otherwise carry the list
                    // away from the restored position.
                    shopScroll.StopMovement();
                    itemGridContent.anchoredPosition = scrollAt;
                }
                else shopScroll.verticalNormalizedPosition = 1f;
            }
        }

        // Tabs with a fixed order keep it; Music by its own rank; everything
        // else claimable-last, then by price, then in catalog order.
        private static List<ShopItem> SortForTab(List<ShopItem> list, int tab)
        {
            if (FurnitureGroups.HasFixedOrder(tab))
            {
                var named = new List<ShopItem>(list);
                named.Sort((a, b) => FurnitureGroups.RankIn(tab, a.furnitureId)
                    .CompareTo(FurnitureGroups.RankIn(tab, b.furnitureId)));
                return named;
            }

            // List.Sort is not stable, so each item's position in AllItems is the last
            // tie-breaker. Equal badge state and price then keep catalog order.
            var order = new Dictionary<ShopItem, int>();
            for (int i = 0; i < list.Count; i++) order[list[i]] = i;
            var sorted = new List<ShopItem>(list);
            sorted.Sort((a, b) =>
            {
                if (tab == 2)
                {
                    int d = FurnitureGroups.MusicRank(a.furnitureId)
                        .CompareTo(FurnitureGroups.MusicRank(b.furnitureId));
                    if (d != 0) return d;
                }

                // Claimable badge items (1) sort after bean-priced items (0). Within each group,
                // the cheapest comes first.
                int ab = string.IsNullOrEmpty(a.requiredBadge) ? 0 : 1;
                int bb = string.IsNullOrEmpty(b.requiredBadge) ? 0 : 1;
                int result = ab.CompareTo(bb);
                if (result == 0) result = a.beanPrice.CompareTo(b.beanPrice);
                if (result == 0) result = order[a].CompareTo(order[b]);
                return result;
            });
            return sorted;
        }

        private static bool MatchesSearch(string name, string query)
        {
            // A blank or whitespace-only query matches everything. The query is trimmed and
            // matched case-insensitively, so "  lamp " finds "Desk Lamp".
            if (string.IsNullOrWhiteSpace(query)) return true;
            return !string.IsNullOrEmpty(name) && name.IndexOf(query.Trim(),
                System.StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // One item on try-before-you-buy: a tile (selects; no buy button on
        // it) — the detail panel at the bottom does the describe-and-buy.
        private void CreateShopCard(ShopItem shopItem)
        {
            FurnitureData furniture = FurnitureCatalog.Get(shopItem.furnitureId);
            if (furniture == null) return;

            string priceText;
            bool isBean = false;
            if (!string.IsNullOrEmpty(shopItem.requiredBadge))
            {
                ProgressionManager pm = ProgressionManager.Instance;
                BadgeDefinition badge = BadgeDefinitions.Get(shopItem.requiredBadge);
                bool has = HasBadge(pm, shopItem);
                // A badge item shows Unlocked, the badge's name, or Locked when the badge isn't
                // defined.
                priceText = has ? "Unlocked" : (badge != null ? "Need: " + badge.displayName : "Locked");
            }
            else
            {
                priceText = shopItem.beanPrice.ToString();
                isBean = true;
            }

            KitMain.Tile tile = KitMain.ItemTile(itemGridContent, "Shop_" + shopItem.furnitureId,
                furniture.displayName, FurnitureIconStore.GetIcon(furniture), furniture.placeholderColor,
                62f, priceText, isBean, OwnedBadge(shopItem.furnitureId));
            string fid = shopItem.furnitureId;
            tile.Button.onClick.AddListener(() => SelectItem(fid));
            // Tiles are keyed by id, so a duplicate id replaces the earlier entry.
            tiles[fid] = tile;
        }

        private void SelectItem(string furnitureId)
        {
            selectedId = furnitureId;
            foreach (var kv in tiles) kv.Value.SetSelected(kv.Key == furnitureId);
            UpdateFooter();
        }

        private static bool HasBadge(ProgressionManager pm, ShopItem item)
        {
            if (pm == null) return false;
            // "ten_badges" is not a badge id that is looked up. It is met by holding at least ten
            // earned badges of any kind.
            if (item.requiredBadge == "ten_badges") return pm.EarnedBadges.Count >= 10;
            return pm.EarnedBadges.Contains(item.requiredBadge);
        }

        private void UpdateFooter()
        {
            if (footerRt == null) return;

            // The record preview is a track, not a purchase — it belongs with
            // Buy on any record.
            Audio.RecordCatalog.Record rec = selectedId != null ? Audio.RecordCatalog.Get(selectedId) : null;
            if (listenGo != null) listenGo.SetActive(rec != null);

            // Place: only for an item you own; hidden on records (you buy
            // those) and for guests.
            if (placeGo != null)
            {
                // Place needs a non-record catalog item the player owns at least one of.
                bool canHost = rec == null && selectedId != null
                    && FurnitureCatalog.Get(selectedId) != null
                    && OwnedCount(selectedId) > 0;
                placeGo.SetActive(canHost && !GuestGate.IsGuest);
                if (canHost && placeLabel != null)
                    placeLabel.text = Pets.PetState.IsPetItem(selectedId) ? "Open" : "Place";
            }
            // Moving the selection off the record being previewed stops that preview. The Listen
            // label then never describes a different record.
            if (rec == null || previewId != selectedId) StopPreview();

            if (rec != null)
            {
                // A vinyl record rides the shop as a normal item: tile + detail.
                footerRow.SetActive(true);
                selNameLabel.text = rec.title;
                selSubLabel.text = "Vinyl record · record player";
                ProgressionManager rpm = ProgressionManager.Instance;
                bool owns = OwnedCount(rec.id) > 0;
                // An owned record can't be afforded, which keeps Buy disabled for it even when
                // beans suffice.
                bool canAff = !owns && rpm != null && rpm.Beans >= rec.beanPrice;
                string why = owns ? "You already own this record"
                    : rpm == null ? "Sign in to buy records"
                    : canAff ? null : "Need " + (rec.beanPrice - rpm.Beans) + " more beans";
                buyBean.gameObject.SetActive(true);
                KitMain.SetBeanButtonText(buyGo, buyLabel, "Buy · " + rec.beanPrice, buyBean);
                KitMain.SetPrimaryEnabled(buyBtn, buyLabel, canAff);
                buyBean.color = canAff ? Color.white : new Color(1f, 1f, 1f, 0.6f);
                ShowDetail(rec.title,
                    rec.genre + (OwnedCount(rec.id) > 0 ? " · you own it" : " · vinyl record"),
                    "Buy it once, then switch it on in your room's record player. "
                        + "Visitors hear it too.");
                bool show = !string.IsNullOrEmpty(why);
                whyLabel.gameObject.SetActive(show);
                if (show) whyLabel.text = why;
                ApplyGuestBuy();
                return;
            }

            var d = selectedId != null ? BeanShopData.GetByFurnitureId(selectedId) : null;
            var f = selectedId != null ? FurnitureCatalog.Get(selectedId) : null;
            bool showDetail = d != null && f != null;
            footerRow.SetActive(showDetail);

            string reason = null;
            if (showDetail)
            {
                selNameLabel.text = f.displayName;

                // Footprint (and, where there is one, the seat count) — from the
                // furniture catalog, so the line is right for every item.
                selSubLabel.text = FootprintLine(f);

                ProgressionManager pm = ProgressionManager.Instance;
                bool canAfford;
                if (!string.IsNullOrEmpty(d.requiredBadge))
                {
                    // Badge items are claimed, not bought — no bean price, no spend.
                    canAfford = HasBadge(pm, d);
                    if (!canAfford)
                    {
                        var badge = BadgeDefinitions.Get(d.requiredBadge);
                        reason = badge != null ? "Earn the “" + badge.displayName + "” badge to claim this" : "Badge required";
                    }
                    // A claim costs no beans, so the bean icon is hidden.
                    buyBean.gameObject.SetActive(false);
                    KitMain.SetBeanButtonText(buyGo, buyLabel, "Claim", buyBean);
                }
                else
                {
                    canAfford = pm != null && pm.Beans >= d.beanPrice;
                    if (!canAfford)
                        reason = pm == null ? "Sign in to buy furniture"
                                            : "Need " + (d.beanPrice - pm.Beans) + " more beans";
                    buyBean.gameObject.SetActive(true);
                    KitMain.SetBeanButtonText(buyGo, buyLabel, "Buy · " + d.beanPrice, buyBean);
                }
                KitMain.SetPrimaryEnabled(buyBtn, buyLabel, canAfford);
                // The bean icon is dimmed to 60% alpha whenever the button is disabled.
                buyBean.color = canAfford ? Color.white : new Color(1f, 1f, 1f, 0.6f);

                ShowDetail(f.displayName, FootprintLine(f),
                    OwnedLine(f.id) + ".\n" + KitMain.DescribeItem(f));
            }

            bool show2 = !string.IsNullOrEmpty(reason);
            whyLabel.gameObject.SetActive(show2);
            if (show2) whyLabel.text = reason;

            ApplyGuestBuy();
        }

        /// <summary>
        /// This runs last in UpdateFooter and overrides whatever the footer set. The button stays
        /// enabled so a tap reaches TryBuy, whose first step is the guest gate.
        /// </summary>
        private void ApplyGuestBuy()
        {
            // Nothing is overridden while the footer is hidden.
            if (!GuestGate.IsGuest || buyGo == null || !footerRow.activeSelf) return;
            buyBean.gameObject.SetActive(false);
            KitMain.SetBeanButtonText(buyGo, buyLabel, "Register for free", buyBean);
            KitMain.SetPrimaryEnabled(buyBtn, buyLabel, true);
            whyLabel.gameObject.SetActive(true);
            whyLabel.text = "Buying needs a free account.";
        }

        // Footprint line for the detail pane -> "2 seats · 3×6 tiles" for a
        // sofa, "1×1 tiles" for a lamp. Never a made-up stat, just the grid.
        internal static string FootprintLine(FurnitureData d)
        {
            string span = d.gridSize.x + "×" + d.gridSize.y + " tiles";
            if (!d.canSitOn) return span;
            // The seat count is one for the base seat plus each extra offset, so one offset gives
            // "2 seats · 3×6 tiles".
            int seats = 1 + (d.additionalSeatOffsets != null ? d.additionalSeatOffsets.Length : 0);
            return seats + " seat" + (seats == 1 ? "" : "s") + " · " + span;
        }


        private void CreateRecordTile(Audio.RecordCatalog.Record record)
        {
            KitMain.Tile tile = KitMain.ItemTile(itemGridContent, "Shop_" + record.id,
                record.title,
                Audio.RecordCatalog.GetSleeveIcon(record),
                new Color(0.36f, 0.29f, 0.24f, 1f),
                62f,
                record.beanPrice + " · " + record.genre,
                true,
                OwnedCount(record.id) > 0 ? "Owned" : null);
            string rid = record.id;
            tile.Button.onClick.AddListener(() => SelectItem(rid));
            tiles[rid] = tile;
        }

        private void TryBuyRecord(string recordId)
        {
            ProgressionManager pm = ProgressionManager.Instance;
            var r = Audio.RecordCatalog.Get(recordId);
            if (pm == null || r == null) return;

            // The catalog is one list now — this is the price that identity
            // actually sells for, rather than a second copy kept beside it.
            var item = new ShopItem(r.id, r.beanPrice, ShopTier.Common);
            pm.TryPurchase(item, (purchased, error) =>
            {
                ToastNotificationUI toast = Object.FindFirstObjectByType<ToastNotificationUI>();
                if (purchased)
                {
                    Debug.Log("[BeanShop] Purchased " + recordId);
                    toast?.ShowToast("music", "Bought \"" + r.title + "\"",
                        "Put it on the record player", GlassKit.Amber);
                    RefreshGrid(true);
                }
                else if (!string.IsNullOrWhiteSpace(error))
                {
                    toast?.ShowToast("!", "Purchase failed",
                        error.Split('|')[0].Trim(), GlassKit.ErrorText);
                    RefreshGrid(true);
                }
                else
                    toast?.ShowToast("bean", "Can't buy yet",
                        "Need " + (r.beanPrice - pm.Beans) + " more beans", GlassKit.ErrorText);
            });
        }

        // Footer button while an item is selected (signed-in path).
        private void PlaceSelected()
        {
            if (selectedId == null) return;
            // A pet is not placed: Open shows its panel, where it is let out.
            if (Pets.PetState.IsPetItem(selectedId)) { Pets.PetUI.Open(Pets.PetState.KindOfItem(selectedId)); return; }
            if (GuestGate.Block("place furniture")) return;
            var inv = Object.FindFirstObjectByType<InventoryUI>();
            // The shop closes only when a placement actually began.
            if (inv != null && inv.PlaceFromShop(selectedId)) Close();
            // Nothing placed -> the shop stays open.
        }

        private void TryBuy(string furnitureId)
        {
            if (GuestGate.Block("buy furniture")) return;

            ProgressionManager pm = ProgressionManager.Instance;
            if (pm == null) return;

            // Records ride the same grid — different ledger, same purchase flow.
            if (Audio.RecordCatalog.Get(furnitureId) != null) { TryBuyRecord(furnitureId); return; }

            var shopItem = BeanShopData.GetByFurnitureId(furnitureId);
            if (shopItem == null) return;

            pm.TryPurchase(shopItem, (purchased, error) => 
            {
                ToastNotificationUI toast = Object.FindFirstObjectByType<ToastNotificationUI>();
                if (purchased)
                {
                    Debug.Log("[BeanShop] Purchased " + furnitureId);
                    var fd = FurnitureCatalog.Get(furnitureId);
                    string pname = fd != null ? fd.displayName : furnitureId;
                    // A room slot isn't furniture — say what it does, or the
                    // confirmation is a prize you can't see.
                    if (furnitureId == "room_slot")
                        toast?.ShowToast("bean", "Purchased " + pname, "You can now create one more room. Open Rooms and press Create room.", GlassKit.Amber);
                    else
                        toast?.ShowToast("bean", "Purchased " + pname, "Added to your inventory. Press Place to put it in your room.", GlassKit.Amber);
                    RefreshGrid(true);
                }
                else if (!string.IsNullOrWhiteSpace(error))
                {
                    toast?.ShowToast("!", "Purchase failed", error.Split('|')[0].Trim(), GlassKit.ErrorText);
                    RefreshGrid(true);
                }
                else
                {
                    // The same no-error reading applies here, but badge items explain the badge
                    // instead of a bean shortfall.
                    Debug.Log("[BeanShop] Cannot buy " + furnitureId);

                    string priceReason;
                    if (!string.IsNullOrEmpty(shopItem.requiredBadge))
                    {
                        var badge = BadgeDefinitions.Get(shopItem.requiredBadge);
                        priceReason = badge != null ? "Earn the “" + badge.displayName + "” badge first" : "Badge required";
                    }
                    else
                    {
                        priceReason = "Need " + (shopItem.beanPrice - pm.Beans) + " more beans";
                    }
                    toast?.ShowToast("bean", "Can't buy yet", priceReason, GlassKit.ErrorText);
                }
            });
        }
    }
}
