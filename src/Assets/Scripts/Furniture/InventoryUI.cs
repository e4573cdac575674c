/*
 * Shows the owned furniture as a filtered, sorted list of buttons in a side panel and starts
 * placement from it. The panel is built on the first Open. After that, Open, tab clicks, typing in
 * the search box and InventoryChanged events while the panel is open each call Refresh, which
 * rebuilds every row from InventoryManager, FurnitureGroups.InTab and the search text. A row click
 * or the shop's PlaceFromShop goes through StartPlacing. It hands the piece to FurniturePlacement
 * and closes the panel only when placement took it.
 */
using System.Collections.Generic;
using NorsaVia.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NorsaVia.Furniture
{
    /// <summary>
    /// The bag: a glass panel listing the furniture the player owns (InventoryManager), in the
    /// same tabs as the shop (FurnitureGroups), with a search box. Picking a piece hands it to
    /// FurniturePlacement.SelectItem, which carries it as a ghost until it is put down.
    /// SceneBootstrap creates it under the canvas and sets <see cref="furniturePlacement"/>.
    /// </summary>
    public class InventoryUI : MonoBehaviour
    {
        /// <summary>
        /// While this is null, StartPlacing refuses every request.
        /// </summary>
        [SerializeField] private FurniturePlacement furniturePlacement;

        private const float PanelW = 360f;
        private const float PanelH = 460f;

        private GameObject panelGo;
        private CanvasGroup panelCG;
        private RectTransform panelRt;
        private RectTransform listContent;
        private TMP_InputField searchField;
        private Button[] tabButtons;
        /// <summary>
        /// Starts on the All tab and is kept across closing and reopening, since Build reuses it
        /// and Open does not reset it.
        /// </summary>
        private int selectedTab = FurnitureGroups.All;
        private string searchText = "";
        /// <summary>
        /// The running open animation; stopped before a new one starts and when the panel closes,
        /// so two animations never drive the same CanvasGroup and RectTransform.
        /// </summary>
        private Coroutine anim;

        /// <summary>True while the bag is shown.</summary>
        public bool IsOpen => panelGo != null && panelGo.activeSelf;

        /// <summary>
        /// Events that arrive while the panel is closed are ignored, because Open refreshes anyway.
        /// </summary>
        private void OnEnable() => InventoryManager.InventoryChanged += OnInventoryChanged;
        private void OnDisable() => InventoryManager.InventoryChanged -= OnInventoryChanged;

        private void OnInventoryChanged()
        {
            if (IsOpen) Refresh();
        }

        public void Toggle()
        {
            if (IsOpen) Close();
            else Open();
        }

        public void Open()
        {
            // The panel is built once, on the first Open; Close before that does nothing.
            if (panelGo == null) Build();
            panelGo.SetActive(true);
            Refresh();
            if (anim != null) StopCoroutine(anim);
            anim = StartCoroutine(CafeCanvasUI.OpenPanel(panelCG, panelRt, 0.14f));
        }

        public void Close()
        {
            if (panelGo == null) return;
            if (anim != null) { StopCoroutine(anim); anim = null; }
            panelGo.SetActive(false);
        }

        /// <summary>Opens the bag on every tab, filtered to pieces whose name holds the text.</summary>
        public void OpenWithSearch(string text)
        {
            Open();
            // SelectTab refreshes on its own. The text is then written to both the field and
            // searchText, so the filter holds whether or not the field's change listener runs.
            SelectTab(FurnitureGroups.All);
            searchField.text = text ?? "";
            searchText = searchField.text;
            Refresh();
        }

        /// <summary>The shop's Place button: starts placing an owned piece. False when the
        /// player has none of it or placing was refused.</summary>
        public bool PlaceFromShop(string furnitureId) => StartPlacing(furnitureId);

        /// <summary>Hands one owned piece to FurniturePlacement and closes the bag once it is
        /// being carried.</summary>
        private bool StartPlacing(string furnitureId)
        {
            FurnitureData data = FurnitureCatalog.Get(furnitureId);
            InventoryManager inv = InventoryManager.Instance;
            // Refused when the catalog doesn't know the id, placement or the inventory is missing,
            // or the player holds zero copies or fewer.
            if (data == null || furniturePlacement == null || inv == null || inv.GetCount(furnitureId) <= 0)
                return false;
            furniturePlacement.SelectItem(data);
            // SelectItem may decline the piece; the bag then stays open and the caller gets false.
            if (furniturePlacement.SelectedItem != data) return false;
            Close();
            return true;
        }

        private void Build()
        {
            var panel = GlassKit.Panel(transform, "InventoryPanel", PanelW, PanelH);
            panelGo = panel.go;
            panelRt = panel.rect;
            CafeCanvasUI.DockToSide(panelRt, PanelW, PanelH, true);
            panelCG = panelGo.AddComponent<CanvasGroup>();
            GlassKit.Header(panelGo, "Bag", Close);

            var search = GlassKit.SearchField(panelGo.transform, "Search…", 40, 32f);
            GlassKit.PlaceTopStretch(search.go, 12f, 12f, 52f, 32f);
            searchField = search.input;
            searchField.onValueChanged.AddListener(value =>
            {
                searchText = value ?? "";
                Refresh();
            });

            var tabs = GlassKit.TextTabs(panelGo.transform, FurnitureGroups.Names, SelectTab);
            GlassKit.PlaceTopStretch(tabs.root, 12f, 12f, 92f, 26f);
            tabButtons = tabs.buttons;

            var scroll = GlassKit.Scroll(panelGo.transform, "Items");
            RectTransform srt = (RectTransform)scroll.go.transform;
            srt.anchorMin = Vector2.zero;
            srt.anchorMax = Vector2.one;
            srt.offsetMin = new Vector2(12f, 12f);
            // Fills the panel with 12-unit margins and leaves 126 units at the top for the header,
            // the search box (at 52) and the tabs (at 92, 26 tall).
            srt.offsetMax = new Vector2(-12f, -126f);
            listContent = scroll.content;
            CafeCanvasUI.AddVerticalLayout(listContent.gameObject, 0f, 0f, 0f, 0f, 4f);
            // Highlights the remembered tab and fills the list now that listContent exists.
            SelectTab(selectedTab);
        }

        private void SelectTab(int tab)
        {
            selectedTab = tab;
            // Button index i lines up with the tab constants because the buttons are made from
            // FurnitureGroups.Names in order.
            for (int i = 0; i < tabButtons.Length; i++) GlassKit.SetTextTabOn(tabButtons[i], i == tab);
            Refresh();
        }

        /// <summary>One row per owned piece in the tab that matches the search.</summary>
        private void Refresh()
        {
            // Before Build there is no list to fill.
            if (listContent == null) return;
            for (int i = listContent.childCount - 1; i >= 0; i--)
            {
                GameObject old = listContent.GetChild(i).gameObject;
                // Destroy takes effect only at the end of the frame, so rows are hidden first to
                // keep them out of view and out of the vertical layout until then.
                old.SetActive(false);
                Destroy(old);
            }

            InventoryManager inv = InventoryManager.Instance;
            var shown = new List<FurnitureData>();
            if (inv != null)
                foreach (string id in inv.GetOwnedItemIds())
                {
                    FurnitureData data = FurnitureCatalog.Get(id);
                    // Skips ids the catalog doesn't know, pieces with no copies left and pieces
                    // outside the selected tab.
                    if (data == null || inv.GetCount(id) <= 0 || !FurnitureGroups.InTab(data, selectedTab)) continue;
                    // An empty search lets everything through. Whitespace-only text trims to "",
                    // which IndexOf finds at 0, so it matches too. Matching ignores case: "lamp"
                    // finds "Desk Lamp".
                    if (searchText.Length > 0 && data.displayName.IndexOf(searchText.Trim(),
                            System.StringComparison.OrdinalIgnoreCase) < 0) continue;
                    shown.Add(data);
                }

            if (shown.Count == 0)
            {
                // The message separates an inventory that hasn't loaded yet from a search or tab
                // with no results.
                GlassKit.Label(listContent, inv == null ? "Your bag is not loaded yet" : "Nothing here yet",
                    13f, GlassKit.Muted);
                return;
            }
            // Ordinal comparison sorts by character code, so "Zebra Rug" comes before "armchair".
            shown.Sort((a, b) => string.Compare(a.displayName, b.displayName, System.StringComparison.Ordinal));
            foreach (FurnitureData data in shown)
            {
                string id = data.id;
                // The label carries the count, e.g. "Oak Chair ×3". inv cannot be null here,
                // because an empty list returned above. The click handler captures this
                // iteration's id.
                var row = GlassKit.Btn(listContent, data.displayName + " ×" + inv.GetCount(id),
                    () => StartPlacing(id), 'c', null, 36f, false, null, -1f, false, true);
                row.go.name = "Item_" + id;
                Image icon = new GameObject("Icon", typeof(RectTransform)).AddComponent<Image>();
                icon.transform.SetParent(row.go.transform, false);
                // A 24×24 icon, centred vertically and placed 8 units in from the row's right
                // edge.
                icon.rectTransform.anchorMin = icon.rectTransform.anchorMax = new Vector2(1f, 0.5f);
                icon.rectTransform.pivot = new Vector2(1f, 0.5f);
                icon.rectTransform.sizeDelta = new Vector2(24f, 24f);
                icon.rectTransform.anchoredPosition = new Vector2(-8f, 0f);
                icon.sprite = FurnitureIconStore.GetIcon(data);
                // With raycasts off, clicks on the icon reach the row's button.
                icon.raycastTarget = false;
            }
        }
    }
}
