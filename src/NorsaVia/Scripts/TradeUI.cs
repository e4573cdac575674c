/*
 * Drives the trade card: it shows two offer columns, a bean amount for each side, and a picker of
 * the player's own items, and turns clicks into offer, bean, accept and confirm calls on
 * TradeManager. TradeManager's TradeOpened, TradeUpdated and TradeEnded events reach Rebuild,
 * OnTradeOpened and OnTradeEnded, and most of these lead to Populate, which re-reads the whole
 * trade and rebuilds the grids, headings, status line and Accept button. Edits never touch the
 * grids directly: AddOne, RemoveOne and SetBeans push new values to TradeManager and wait for the
 * next update. Esc hides the card but keeps the trade, leaving a pill button that reopens it. A
 * static held-back table, fetched from the server on each Show, lowers the counts the picker
 * offers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using NorsaVia.Network;
using NorsaVia.UI;
using NorsaVia.Progression;
using static NorsaVia.Network.SupabaseClient;

namespace NorsaVia.Furniture
{
    // Trade card UI. Two columns — what you give, what you get — plus an
    // item picker; tabs on phone.
    public class TradeUI : MonoBehaviour
    {
        private CanvasGroup canvasGroup;
        private RectTransform panelRt;
        private TextMeshProUGUI titleTmp, statusTmp;
        private RectTransform myColumnContent, theirColumnContent, pickerContent;
        private TextMeshProUGUI myHeading, theirHeading;
        private RectTransform footerRt, scrollRt;
        private GameObject acceptBtnGo;
        private Button acceptButton;
        private TextMeshProUGUI acceptLabel;
        private string acceptDisabledReason;
        /// <summary>
        /// True only while the card is on screen. Show sets it; HideKeepingTrade, OnTradeEnded and
        /// CloseAfterDone clear it. Update, Rebuild and LoadHeldBack's reply read it to choose
        /// between opening the card, repopulating it, or leaving it alone.
        /// </summary>
        private bool isOpen;

        // The item picker sits OUTSIDE the scroll now. Both columns only hold
        // two rows by default, so the gap between them and buttons is fixed,
        // not whatever is left over by a scroll region.
        private const float RightW = 232f;   // item picker column; a hair over
        // two 95px tiles + 8 gap + padding, so the third can't squeeze in
        private const float PickerTileW = 95f;

        // Phone: ApplyLayout() flips the body between two tabs. On Your side,
        // tab to the picker - which has its own search - to add anything.
        private RectTransform paneRt;
        private Image paneSepImg;
        private GameObject pickerScrollGo, searchClearGo;
        private TMP_InputField searchField;
        private TextMeshProUGUI noMatchTmp, noGiveTmp;
        private KitMain.TabBar tabs;
        /// <summary>
        /// Phone tab index: 0 shows the offer columns and 1 shows the item picker. It survives
        /// layout changes but ApplyLayout only honours it when compact is true.
        /// </summary>
        private int tab;
        /// <summary>
        /// Snapshot of PhoneLayout.Compact, taken at each ApplyLayout, so Populate can tell whether
        /// the tabs are in play.
        /// </summary>
        private bool compact;

        // Shown above both columns: the give-wait line or the bean gift note.
        private TextMeshProUGUI giftNoteTmp;

        // Content positions are computed from here — tab switching changes the
        // panel width.
        private float narrowW = 340f;
        /// <summary>
        /// Footer height in use. Populate sets it to 69 or 90 depending on whether the status line
        /// is shown, and ApplyLayout reads it to place the footer, the scroll body and the phone
        /// pane above it.
        /// </summary>
        private float curFooter = 90f;

        private const float SideGap = 12f;
        private const float SlotGap = 5f;
        /// <summary>
        /// Minimum slot count per column. PopulateColumn pads with empty slots up to this, so an
        /// empty side still shows a full grid.
        /// </summary>
        private const int SlotsPerSide = 9;

        // Beans. A ±10 stepper around a typable field.
        private const int BeanStep = 10;
        /// <summary>
        /// Upper bound on one side's beans; SetBeans also caps at the player's current balance.
        /// </summary>
        private const int BeanMax = 2000;
        private GameObject myBeansEditGo, myBeansStaticGo, theirBeansStaticGo;
        private TMP_InputField myBeansField;
        private TextMeshProUGUI myBeansStaticLbl, theirBeansStaticLbl;

        // Populated from inventory_untradable_now on each open. The server is
        // the only thing that decides — this only gates the picker so a held
        // item isn't offered.
        private static readonly Dictionary<string, int> heldBack = new Dictionary<string, int>();
        /// <summary>
        /// Row shape for JsonUtility. The public field names must match the JSON keys of the server
        /// reply exactly, or the fields stay at their defaults.
        /// </summary>
        [Serializable] private class HeldBackRow { public string item_id; public int count; }
        [Serializable] private class HeldBackList { public HeldBackRow[] items; }

        /// <summary>
        /// Set by Populate when the last trade state it saw was "completed". OnTradeEnded uses it
        /// to hold the "Trade done" card for a moment before closing, instead of closing at once.
        /// </summary>
        private bool lastWasDone;

        // ---- Lifecycle -----------------------------------------------------

        private void OnEnable()
        {
            // Prefer the singleton even when disabled: FindFirstObjectByType
            // can miss TradeManager while Docks is mid-setup, and Start then
            // skipped subscribing forever (panel stayed empty).
            TradeManager tm = TradeManager.Instance != null
                ? TradeManager.Instance
                : FindFirstObjectByType<TradeManager>();
            if (tm != null)
            {
                tm.TradeUpdated += Rebuild;
                tm.TradeEnded += OnTradeEnded;
                tm.TradeOpened += OnTradeOpened;
            }
        }

        /// <summary>
        /// Unsubscribes through the singleton only. The handlers are method groups, so -= removes
        /// the exact delegates OnEnable added.
        /// </summary>
        private void OnDisable()
        {
            TradeManager tm = TradeManager.Instance;
            if (tm != null)
            {
                tm.TradeUpdated -= Rebuild;
                tm.TradeEnded -= OnTradeEnded;
                tm.TradeOpened -= OnTradeOpened;
            }
        }

        /// <summary>
        /// Builds the card and starts it closed. UIMenuManager gets an is-open check and
        /// HideKeepingTrade as its close action, so a menu-driven close steps away from the trade
        /// instead of cancelling it.
        /// </summary>
        private void Start()
        {
            BuildUI();
            GlassKit.ClosePanel(canvasGroup);
            UIMenuManager.Register("trade", () => isOpen, HideKeepingTrade, panelRt);
        }

        // Esc: step away but keep the trade alive; actually cancelling stays
        // on Cancel.
        private bool hiddenAlive;
        private GameObject pillGo;
        private TextMeshProUGUI pillLabel;

        /// <summary>
        /// Polled each frame. Esc hides the card without cancelling. While a hidden trade lingers,
        /// the pill is dropped once the trade is gone or has fallen back to "pending", which
        /// Rebuild does not reopen on its own.
        /// </summary>
        private void Update()
        {
            if (isOpen && Input.GetKeyDown(KeyCode.Escape)) HideKeepingTrade();
            // Pill tracks a closed but still-live trade.
            if (hiddenAlive && pillGo != null)
            {
                TradeManager tm = TradeManager.Instance;
                if (tm == null || tm.CurrentTrade == null || tm.CurrentTrade.status == "pending")
                {
                    hiddenAlive = false;
                    pillGo.SetActive(false);
                }
            }
        }

        /// <summary>
        /// The singleton is read before the open check, but nothing happens unless the card is
        /// open. The panel always closes; the pill appears only if a trade still exists.
        /// </summary>
        private void HideKeepingTrade()
        {
            TradeManager tm = TradeManager.Instance;
            if (!isOpen) return;
            isOpen = false;
            GlassKit.ClosePanel(canvasGroup);
            // Only linger if there is still a trade to come back to.
            if (tm == null || tm.CurrentTrade == null) return;
            hiddenAlive = true;
            EnsurePill();
            UpdatePill(tm);
            pillGo.SetActive(true);
        }

        /// <summary>
        /// Creates the pill once and reuses it afterwards. It is parented to this object's parent
        /// when there is one, which keeps it outside this object's CanvasGroup. Clicking it clears
        /// the lingering state and reopens the card only if a trade still exists.
        /// </summary>
        private void EnsurePill()
        {
            if (pillGo != null) return;
            var (go, _, lbl) = GlassKit.Btn(transform.parent != null ? transform.parent : transform,
                "Trade", () => { hiddenAlive = false; pillGo.SetActive(false);
                    if (TradeManager.Instance != null && TradeManager.Instance.CurrentTrade != null) Show(); },
                'p', null, 34f, false, null);
            go.name = "TradePill";
            RectTransform rt = (RectTransform)go.transform;
            // Bottom-center, clear of the bar and wallet.
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0f);
            rt.pivot = new Vector2(0.5f, 0f);
            rt.sizeDelta = new Vector2(220, 34);
            rt.anchoredPosition = new Vector2(0, 146);
            pillGo = go; pillLabel = lbl;
        }

        private void UpdatePill(TradeManager tm)
        {
            if (pillLabel == null || tm.CurrentTrade == null) return;
            var t = tm.CurrentTrade;
            var sc = SupabaseClient.Instance;
            string partner = (sc != null && t.initiator_id == sc.UserId)
                ? t.target_name : t.initiator_name;
            if (string.IsNullOrEmpty(partner)) partner = "player";
            pillLabel.text = "Trade with " + partner + " · open";
        }

        // ---- Build ---------------------------------------------------------

        private void BuildUI()
        {
            // Builds the whole card in code. This is a header with a drag handle and a footer
            // holding Cancel, Accept and a status line, with a scroll body between them for the
            // gift note and both offer columns. A separate items pane holds the picker and its
            // search, and a tab bar serves phones. ApplyLayout then positions these pieces for the
            // current form factor.
            CafeCanvasUI.StretchFill(GetComponent<RectTransform>());

            canvasGroup = gameObject.AddComponent<CanvasGroup>();

            var (panelGo, panelBg, panelRtLocal) = GlassKit.Panel(transform, "TradePanel",
                340f, 462f, 44f);
            CafeCanvasUI.DockToSide(panelRtLocal, 340f, 462f, false, 0f);
            panelRt = panelRtLocal;
            // narrowW takes the width DockToSide left on the panel. ApplyLayout uses it as the
            // phone width and otherwise widens the panel to 340 plus the picker column.
            narrowW = panelRtLocal.sizeDelta.x;

            GameObject headerGo = GlassKit.Header(panelGo, "Trade", OnCancelClicked, 44f).Item1;
            CafeCanvasUI.MakeDraggable(headerGo, panelRt, "ui_pos_trade");
            titleTmp = KitMain.HeaderTitle(headerGo);

            footerRt = KitMain.Footer(panelRtLocal, 90f, "Footer");
            RectTransform footerBtnRow = KitMain.FooterRow(footerRt, 16f, 17f, 36f);

            // Accept sits to the RIGHT of Cancel, like every other card.
            var (cancelGo, _, cancelLbl) = GlassKit.SecondaryButton(footerBtnRow, "Cancel",
                OnCancelClicked, null, 36f);
            // Cancel is sized to its text plus 28 of padding. Accept is stretched over the rest of
            // the row, starting 8 past Cancel's right edge, so a longer Accept label never
            // overlaps Cancel.
            float cancelW = Mathf.Ceil(cancelLbl.GetPreferredValues("Cancel").x) + 28f;
            KitMain.PinTopLeft(cancelGo.GetComponent<RectTransform>(),
                0f, 0f, cancelW, 36);

            var (acceptGo, acceptBtn, acceptLblOut) = GlassKit.PrimaryButton(footerBtnRow, "Accept",
                OnAcceptClicked, null, 36f);
            acceptBtnGo = acceptGo;
            acceptButton = acceptBtn;
            acceptLabel = acceptLblOut;

            RectTransform acceptGoRt = (RectTransform)acceptGo.transform;
            acceptGoRt.anchorMin = Vector2.zero;
            acceptGoRt.anchorMax = Vector2.one;
            acceptGoRt.offsetMin = new Vector2(cancelW + SlotGap + 3, 0);
            acceptGoRt.offsetMax = Vector2.zero;

            statusTmp = GlassKit.Label(footerRt, "", 12f, GlassKit.Muted);
            statusTmp.textWrappingMode = TextWrappingModes.NoWrap;
            statusTmp.enableAutoSizing = true;
            statusTmp.fontSizeMin = 10f;
            statusTmp.fontSizeMax = 12f;
            statusTmp.alignment = TextAlignmentOptions.TopLeft;
            KitMain.PinTop(statusTmp.rectTransform, 16f, 55f, 16f, 15f);

            // The top inset of 45 clears the 44-high header plus the 1-unit border, and the bottom
            // of 91 clears the 90-high footer plus the border. ApplyLayout overwrites both once
            // the real footer height and the tab bar are known.
            var (scrollComp, _, contentRt) = KitMain.ScrollBody(panelRtLocal,
                "TradeScroll", 45f, 91f);
            scrollRt = (RectTransform)scrollComp.transform;

            VerticalLayoutGroup stackLg = contentRt.gameObject.AddComponent<VerticalLayoutGroup>();
            stackLg.padding = new RectOffset(16, 16, 2, 12);
            stackLg.spacing = 0;
            stackLg.childControlWidth = true;
            stackLg.childControlHeight = true;
            stackLg.childForceExpandWidth = true;
            stackLg.childForceExpandHeight = false;

            // Hidden until Populate has a give-wait line or bean gift note to show. It is the
            // first child of the vertical stack, so it pushes the columns down when shown.
            giftNoteTmp = GlassKit.Label(contentRt,
                "", 12f, GlassKit.Amber);
            giftNoteTmp.name = "BeanGiftNote";
            giftNoteTmp.textWrappingMode = TextWrappingModes.Normal;
            giftNoteTmp.alignment = TextAlignmentOptions.TopLeft;
            giftNoteTmp.margin = new Vector4(0, 4, 0, 6);
            giftNoteTmp.gameObject.SetActive(false);

            RectTransform sidesRow = KitMain.Rect(contentRt, "Sides");
            HorizontalLayoutGroup sidesHlg = sidesRow.gameObject.AddComponent<HorizontalLayoutGroup>();
            sidesHlg.spacing = SideGap;
            sidesHlg.childControlWidth = true;
            sidesHlg.childControlHeight = true;
            sidesHlg.childForceExpandWidth = true;
            sidesHlg.childForceExpandHeight = false;

            myColumnContent = BuildSide(sidesRow, "MyColumn", "You give", true, out myHeading);
            theirColumnContent = BuildSide(sidesRow, "TheirColumn", "Partner gives", false, out theirHeading);

            // The items pane is a sibling of the scroll body, not inside it. ApplyLayout docks it
            // as a right-hand column on wide screens, or stacks it in the same area as the offer
            // scroll on phones.
            paneRt = KitMain.Rect(panelRtLocal, "ItemsPane");
            RectTransform paneSepRt = KitMain.Rect(paneRt, "Separator");
            paneSepRt.anchorMin = new Vector2(0f, 0f);
            paneSepRt.anchorMax = new Vector2(0f, 1f);
            paneSepRt.pivot = new Vector2(0f, 0.5f);
            paneSepRt.offsetMin = Vector2.zero;
            paneSepRt.offsetMax = new Vector2(1f, 0f);
            paneSepImg = paneSepRt.gameObject.AddComponent<Image>();
            paneSepImg.sprite = CafeCanvasUI.WhiteSprite;
            paneSepImg.color = GlassKit.Line;
            paneSepImg.raycastTarget = false;

            TextMeshProUGUI pickHeader = KitMain.Section(paneRt, "Your items · click to add");
            pickHeader.alignment = TextAlignmentOptions.BottomLeft;
            KitMain.PinTop(pickHeader.rectTransform, 16f, 10f, 16f, 18);
            TextMeshProUGUI gate = GlassKit.Label(paneRt, "Free starter items stay with you.",
                11f, GlassKit.Muted);
            gate.textWrappingMode = TextWrappingModes.NoWrap;
            gate.enableAutoSizing = true;
            gate.fontSizeMin = 9f;
            gate.fontSizeMax = 11f;
            KitMain.PinTop(gate.rectTransform, 16f, 30f, 16f, 14f);

            var (searchGo, searchFieldComp) = GlassKit.SearchField(paneRt, "Search your items", 30, 26f);
            var searchFieldRt = (RectTransform)searchGo.transform;
            KitMain.PinTop(searchFieldRt, SideGap, 50f, SideGap, 36f);
            searchField = searchFieldComp;
            GameObject searchClear = GlassKit.IconButton(searchGo.transform, "kit-x",
                () => { searchField.text = ""; }, 22f, "Clear", true, null, null, false, 12f).Item1;
            var searchClearRt = searchClear.GetComponent<RectTransform>();
            searchClearRt.anchorMin = searchClearRt.anchorMax = new Vector2(1f, 0.5f);
            searchClearRt.pivot = new Vector2(1f, 0.5f);
            searchClearRt.anchoredPosition = new Vector2(-6f, 0f);
            searchClearRt.sizeDelta = new Vector2(22, 22);
            searchClearGo = searchClear;
            searchClear.SetActive(false);
            // Each keystroke toggles the clear button and rebuilds only the picker, and only while
            // a trade exists. Clearing the text from the button or from Show fires this same
            // listener.
            searchField.onValueChanged.AddListener((v) =>
            {
                searchClearGo.SetActive(!string.IsNullOrEmpty(v));
                TradeManager tm = TradeManager.Instance;
                if (tm != null && tm.CurrentTrade != null) PopulatePicker(tm);
            });

            var (pickScrollComp, _, pickContentRt) = KitMain.ScrollBody(paneRt, "PickerScroll",
                94f, 0f);
            noMatchTmp = GlassKit.Label(paneRt, "No items match", 12.5f, GlassKit.Muted);
            noMatchTmp.alignment = TextAlignmentOptions.Center;
            KitMain.PinTop(noMatchTmp.rectTransform, 16f, 108f, 16f, 20);
            noMatchTmp.gameObject.SetActive(false);
            noGiveTmp = GlassKit.Label(paneRt, "You can add items after your first hour.", 12.5f, GlassKit.Muted);
            noGiveTmp.alignment = TextAlignmentOptions.TopLeft;
            noGiveTmp.textWrappingMode = TextWrappingModes.Normal;
            KitMain.PinTop(noGiveTmp.rectTransform, 16f, 56f, 16f, 40);
            noGiveTmp.gameObject.SetActive(false);

            pickerScrollGo = pickScrollComp.gameObject;
            pickerContent = pickContentRt;

            // Two fixed columns of 95-wide tiles with an 8 gap and 16 padding per side come to
            // 230, which fits inside the 232 pane.
            GridLayoutGroup pickGlg = pickContentRt.gameObject.AddComponent<GridLayoutGroup>();
            pickGlg.cellSize = new Vector2(PickerTileW, 82f);
            pickGlg.spacing = new Vector2(SlotGap + 3, SlotGap + 3);
            pickGlg.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            pickGlg.constraintCount = 2;
            pickGlg.childAlignment = TextAnchor.UpperLeft;
            pickGlg.padding = new RectOffset(16, 16, 4, 12);

            // The tab bar sits under the header and is shown only in compact layout. Selecting a
            // tab stores the index and reruns ApplyLayout.
            tabs = KitMain.Tabs(panelRtLocal, new[] { "Your offer", "Your items" }, SelectTab, 2f, 13f, 24f);
            KitMain.PinTopLeft(tabs.Root, 13f, 55f, 300f, 27f);

            ApplyLayout();
        }

        private void SelectTab(int i)
        {
            tab = i;
            ApplyLayout();
        }

        /// <summary>
        /// Recomputes every piece's rect from compact, tab and curFooter, so it can be called again
        /// after any of them change. Wide example: w = 340 + 232 = 572. The footer and scroll stop
        /// 233 short of the right edge, and the pane starts at x = 340 and runs from the bottom to
        /// under the header. Compact example: the pane fills the same area as the scroll, 82 below
        /// the top (45 header + 37 tabs), and only the selected tab's body is active.
        /// </summary>
        private void ApplyLayout()
        {
            // Returns quietly if called before BuildUI has made the panel and scroll.
            if (panelRt == null || scrollRt == null) return;
            compact = PhoneLayout.Compact;
            float w = compact ? narrowW : 340f + RightW;
            panelRt.sizeDelta = new Vector2(w, panelRt.sizeDelta.y);
            float rw = compact ? 0f : RightW;
            float topInset = 45f + (compact ? 37f : 0f);
            footerRt.offsetMin = new Vector2(1, 1);
            footerRt.offsetMax = new Vector2(-(1 + rw), 1 + curFooter);
            scrollRt.anchorMin = Vector2.zero;
            scrollRt.anchorMax = Vector2.one;
            scrollRt.offsetMin = new Vector2(1, curFooter + 1);
            scrollRt.offsetMax = new Vector2(-(1 + rw), -topInset);
            paneRt.anchorMin = Vector2.zero;
            paneRt.anchorMax = Vector2.one;
            if (compact)
            {
                paneRt.offsetMin = new Vector2(1, curFooter + 1);
                paneRt.offsetMax = new Vector2(-1, -topInset);
            }
            else
            {
                paneRt.offsetMin = new Vector2(w - rw, 1);
                paneRt.offsetMax = new Vector2(-1, -45f);
            }
            paneSepImg.gameObject.SetActive(!compact);
            tabs.Root.gameObject.SetActive(compact);
            // Re-selects the stored tab so the bar's highlight matches even after the bar was
            // hidden.
            tabs.Select(tab);
            scrollRt.gameObject.SetActive(!compact || tab == 0);
            paneRt.gameObject.SetActive(!compact || tab == 1);
        }

        // Derived from the 340-wide card: borders, padding and the gap between
        // the sides come off, and each side splits into three tiles.
        private static float SlotSize => Mathf.Floor(((340f - 2f - 32f - SideGap) / 2f - 2f * SlotGap) / 3f);

        /// <summary>
        /// Builds one column as a vertical stack: a one-line heading, the beans row, then a fixed
        /// three-column grid of SlotSize cells. flexibleWidth 1 lets both columns share the row
        /// equally. Only the grid is returned, as that is what PopulateColumn refills; the heading
        /// comes back through the out parameter.
        /// </summary>
        private RectTransform BuildSide(Transform parent, string name, string heading,
                                        bool mine, out TextMeshProUGUI headingLabel)
        {
            RectTransform sideRt = KitMain.Rect(parent, name + "_Side");
            VerticalLayoutGroup sideLg = sideRt.gameObject.AddComponent<VerticalLayoutGroup>();
            sideLg.spacing = 0;
            sideLg.childControlWidth = true;
            sideLg.childControlHeight = true;
            sideLg.childForceExpandWidth = true;
            sideLg.childForceExpandHeight = false;
            sideRt.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1;

            headingLabel = KitMain.Section(sideRt, heading);
            headingLabel.name = name + "_Heading";
            headingLabel.alignment = TextAlignmentOptions.BottomLeft;
            headingLabel.margin = new Vector4(0, 0, 0, 7);
            // One line; a long partner name ends in an ellipsis.
            headingLabel.textWrappingMode = TextWrappingModes.NoWrap;
            headingLabel.overflowMode = TextOverflowModes.Ellipsis;
            KitMain.MarkEllipsis(headingLabel);
            LayoutElement hlayout = headingLabel.gameObject.AddComponent<LayoutElement>();
            hlayout.minHeight = hlayout.preferredHeight = 30;

            BuildBeansRow(sideRt, name, mine);

            RectTransform rt = KitMain.Rect(sideRt, name);
            GridLayoutGroup grid = rt.gameObject.AddComponent<GridLayoutGroup>();
            grid.cellSize = new Vector2(SlotSize, SlotSize);
            grid.spacing = new Vector2(SlotGap, SlotGap);
            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            grid.constraintCount = 3;
            grid.childAlignment = TextAnchor.UpperLeft;

            return rt;
        }

        // One row of beans above the grid. "You give" stepper and "Partner
        // gives" read-only, so you can see what's at stake before the Accept that
        // actually moves them — and so a beans-only offer isn't invisible.
        private void BuildBeansRow(Transform col, string name, bool mine)
        {
            // The row is fixed at 35 high with the chip pinned to its top at 30 high, leaving a
            // 5-unit gap above the grid.
            RectTransform row = KitMain.Rect(col, name + "_Beans");
            LayoutElement rowLe = row.gameObject.AddComponent<LayoutElement>();
            rowLe.minHeight = rowLe.preferredHeight = 35f;

            // Read-only value — present on both sides, its only owner on theirs.
            RectTransform st = KitMain.Rect(row, "BeansStatic");
            st.anchorMin = new Vector2(0f, 1f); st.anchorMax = new Vector2(1f, 1f);
            st.pivot = new Vector2(0.5f, 1f);
            st.offsetMin = new Vector2(0f, -30);
            st.offsetMax = Vector2.zero;
            Image stImg = st.gameObject.AddComponent<Image>();
            stImg.sprite = GlassKit.ChipSprite;
            stImg.type = Image.Type.Sliced;
            stImg.raycastTarget = false;
            TextMeshProUGUI stLbl = GlassKit.Label(st, "0 beans", 12.5f, GlassKit.Muted, GlassKit.Weight.SemiBold);
            stLbl.alignment = TextAlignmentOptions.Center;
            stLbl.textWrappingMode = TextWrappingModes.NoWrap;
            CafeCanvasUI.StretchFill(stLbl.rectTransform);

            // The partner's side only needs the read-only chip, so it stops here. The editor below
            // exists only on my side.
            if (!mine)
            {
                theirBeansStaticGo = st.gameObject;
                theirBeansStaticLbl = stLbl;
                return;
            }
            myBeansStaticGo = st.gameObject;
            myBeansStaticLbl = stLbl;

            // The stepper is placed over the same 30-high strip as the static chip. PopulateBeans
            // shows exactly one of the two.
            RectTransform edit = KitMain.Rect(row, "BeansEdit");
            edit.anchorMin = new Vector2(0f, 1f); edit.anchorMax = new Vector2(1f, 1f);
            edit.pivot = new Vector2(0.5f, 1f);
            edit.offsetMin = new Vector2(0f, -30);
            edit.offsetMax = Vector2.zero;
            HorizontalLayoutGroup editLg = edit.gameObject.AddComponent<HorizontalLayoutGroup>();
            editLg.spacing = 4f;
            editLg.childControlWidth = true;
            editLg.childControlHeight = true;
            editLg.childForceExpandWidth = false;
            editLg.childForceExpandHeight = true;

            BeansStepButton(edit, "-", -BeanStep);

            // Typable, so a large amount doesn't take many ±10 steps.
            var (beansFieldGo, beansFieldComp) = GlassKit.InputField(edit, "0 beans", 4, 13, 30f, false);
            TMP_InputField field = beansFieldComp;
            LayoutElement fleLe = beansFieldGo.AddComponent<LayoutElement>();
            fleLe.flexibleWidth = 1; fleLe.minWidth = 40;
            fleLe.preferredHeight = 30f;
            field.contentType = TMP_InputField.ContentType.IntegerNumber;
            field.textComponent.alignment = TextAlignmentOptions.Center;
            ((TextMeshProUGUI)field.placeholder).alignment = TextAlignmentOptions.Center;
            // Runs when editing ends, not on every keystroke. Empty text, or text TryParse
            // rejects, becomes 0, and SetBeans then clamps whatever was typed.
            field.onEndEdit.AddListener((txt) => {
                int n = 0;
                if (!string.IsNullOrEmpty(txt)) int.TryParse(txt, out n);
                SetBeans(n);
            });
            myBeansField = field;
            BeansStepButton(edit, "+", BeanStep);

            myBeansEditGo = edit.gameObject;
        }

        /// <summary>
        /// Builds one 30x30 chip button. Each click re-reads TradeManager.MyBeans and adds delta,
        /// so repeated clicks step from the latest known value rather than from the field text.
        /// </summary>
        private void BeansStepButton(RectTransform row, string text, int delta)
        {
            RectTransform btn = KitMain.Rect(row, "Beans" + (delta < 0 ? "Minus" : "Plus"));
            LayoutElement le = btn.gameObject.AddComponent<LayoutElement>();
            le.minWidth = le.preferredWidth = 30f; le.preferredHeight = 30f;
            Image bg = btn.gameObject.AddComponent<Image>();
            bg.sprite = GlassKit.ChipSprite;
            bg.type = Image.Type.Sliced;

            TextMeshProUGUI btnLbl = GlassKit.Label(btn, text, 16f, GlassKit.Text, GlassKit.Weight.Bold);
            btnLbl.alignment = TextAlignmentOptions.Center;
            CafeCanvasUI.StretchFill(btnLbl.rectTransform);

            Button b = btn.gameObject.AddComponent<Button>();
            b.targetGraphic = bg;
            b.transition = Selectable.Transition.SpriteSwap;
            b.spriteState = new SpriteState
            {
                highlightedSprite = GlassKit.ChipHoverSprite,
                pressedSprite = GlassKit.ChipHoverSprite,
            };
            // SetBeans clamps, so "+" past the cap stays put.
            b.onClick.AddListener(() => {
                TradeManager tm = TradeManager.Instance;
                if (tm != null) SetBeans(tm.MyBeans + delta);
            });
            UITooltip.Attach(btn.gameObject, delta < 0 ? "Fewer beans" : "More beans");
        }

        // Single gate for every beans write. Clamped here so the live trade row,
        // the Accept that commits it, and the copy agree on one number.
        private void SetBeans(int wanted)
        {
            // Without a trade, or once it has left "open" and "pending", bean edits are dropped
            // entirely.
            TradeManager tm = TradeManager.Instance;
            if (tm == null || tm.CurrentTrade == null) return;
            TradeSessionData t = tm.CurrentTrade;
            if (t.status != "open" && t.status != "pending") return;
            int cap = BeanMax;
            ProgressionManager prog = ProgressionManager.Instance;
            if (prog != null) cap = Mathf.Min(cap, prog.Beans);
            // Example: wanted 2500 with 800 beans in hand gives cap = min(2000, 800) = 800, so n =
            // 800. wanted -10 gives 0. A balance of 0 or below makes the upper bound 0.
            int n = Mathf.Clamp(wanted, 0, Mathf.Max(0, cap));
            // Guests can't trade beans. Say so here, where they're about to
            // stake them.
            SupabaseClient sc = SupabaseClient.Instance;
            if (n > 0 && sc != null && sc.IsGuestAccount)
            {
                FindFirstObjectByType<ToastNotificationUI>()?.ShowToast("!",
                    "Beans not set", "Create an account to trade beans", new Color(0.75f, 0.25f, 0.2f));
                n = 0;
            }
            // A changed value goes to TradeManager. An unchanged one still rewrites the field, so
            // an out-of-range entry snaps back: typing 5000 while 800 is already staked resets the
            // text to "800". Zero writes empty text so the placeholder shows.
            if (n != tm.MyBeans) tm.SetMyBeans(n);
            else if (myBeansField != null) myBeansField.SetTextWithoutNotify(n > 0 ? n.ToString() : "");
        }

        /// <summary>
        /// The editor and the static chip are switched as a pair: editable shows the stepper on my
        /// side, otherwise my amount is shown read-only. The partner's side is always read-only.
        /// </summary>
        private void PopulateBeans(TradeManager tm, bool editable)
        {
            if (myBeansEditGo == null || theirBeansStaticLbl == null) return;
            int mine = tm.MyBeans;
            int theirs = tm.TheirBeans;

            myBeansEditGo.SetActive(editable);
            myBeansStaticGo.SetActive(!editable);

            // A focused field is left alone so an update arriving mid-typing doesn't overwrite
            // what the player is entering.
            if (myBeansField != null && !myBeansField.isFocused)
                myBeansField.SetTextWithoutNotify(mine > 0 ? mine.ToString() : "");

            // Singular for exactly 1, otherwise the number with group separators, so 1500 reads
            // "1,500 beans". Non-zero amounts turn amber.
            string BeanText(int n) { return n == 1 ? "1 bean" : n.ToString("N0") + " beans"; }
            myBeansStaticLbl.text = BeanText(mine);
            myBeansStaticLbl.color = mine > 0 ? GlassKit.Amber : GlassKit.Muted;
            theirBeansStaticLbl.text = BeanText(theirs);
            theirBeansStaticLbl.color = theirs > 0 ? GlassKit.Amber : GlassKit.Muted;
        }

        /// <summary>
        /// Builds a heading plus a three-column grid of TileW by 82 cells with an 8 gap and returns
        /// the grid. It is the same pattern as BuildSide, but without the beans row or the one-line
        /// heading.
        /// </summary>
        private RectTransform BuildSection(Transform parent, string name, string heading, out TextMeshProUGUI headingLabel)
        {
            headingLabel = KitMain.Section(parent, heading);
            headingLabel.name = name + "_Heading";
            headingLabel.alignment = TextAlignmentOptions.BottomLeft;
            headingLabel.margin = new Vector4(0, 0, 0, 7);
            headingLabel.overflowMode = TextOverflowModes.Ellipsis;
            KitMain.MarkEllipsis(headingLabel);
            LayoutElement hlayout = headingLabel.gameObject.AddComponent<LayoutElement>();
            hlayout.minHeight = hlayout.preferredHeight = 30;

            RectTransform rt = KitMain.Rect(parent, name);
            GridLayoutGroup grid = rt.gameObject.AddComponent<GridLayoutGroup>();
            grid.cellSize = new Vector2(KitMain.TileW, 82f);
            grid.spacing = new Vector2(SlotGap + 3, SlotGap + 3);
            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            grid.constraintCount = 3;
            grid.childAlignment = TextAnchor.UpperLeft;

            return rt;
        }

        // ---- Refresh -------------------------------------------------------

        // PopulateColumn and PopulatePicker rebuild the grids from scratch on
        // every call.
        private void Rebuild()
        {
            // Handler for every TradeUpdated. It does nothing without a current trade. While the
            // card is hidden with the pill showing, it refreshes the hidden card and the pill text
            // but does not reopen.
            TradeManager tm = TradeManager.Instance;
            if (tm == null || tm.CurrentTrade == null) return;
            // Reopened a lingering trade from the pill.
            if (hiddenAlive)
            {
                Populate(tm);
                UpdatePill(tm);
                return;
            }
            // A live trade arriving while the card is closed opens it; a
            // pending one waits.
            if (!isOpen && tm.CurrentTrade.status != "pending") { Show(); return; }
            Populate(tm);
        }

        /// <summary>
        /// A newly opened trade always takes over the screen: any lingering pill is dropped and the
        /// card is shown.
        /// </summary>
        private void OnTradeOpened()
        {
            TradeManager tm = TradeManager.Instance;
            if (tm != null && tm.CurrentTrade != null) { hiddenAlive = false;
                if (pillGo != null) pillGo.SetActive(false); Show(); }
        }

        // ---- Open / close --------------------------------------------------

        public void Show()
        {
            // Show may run before Start; building here prevents a null canvas group, and Start's
            // later BuildUI call is skipped in that case only by this same null check elsewhere
            // not being repeated there.
            if (canvasGroup == null) BuildUI();
            hiddenAlive = false;
            if (pillGo != null) pillGo.SetActive(false);
            // Clearing the search runs the search field's listener, which repopulates the picker
            // before Populate runs below.
            if (searchField != null && searchField.text.Length > 0) searchField.text = "";
            UIMenuManager.CloseOthers("trade");
            isOpen = true;
            ApplyLayout();
            GlassKit.OpenPanel(canvasGroup, panelRt);
            DraggablePanel.ClampPanelToParent(panelRt, 8f);
            TradeManager tm = TradeManager.Instance;
            if (tm != null && tm.CurrentTrade != null) Populate(tm);
            // Fetched last and asynchronously. The card first shows counts from the previous
            // held-back table, then repopulates when the reply lands.
            LoadHeldBack();
        }

        // What the inventory holds minus what the server says is held back.
        private static int Tradable(InventoryManager inv, string itemId)
        {
            int owned = inv.GetCount(itemId);
            int held = heldBack.TryGetValue(itemId, out int h) ? h : 0;
            // Floor at zero: a STALE fetch can still contain something this
            // session has since used, but can never push the showing count
            // below zero.
            return Mathf.Max(0, owned - held);
        }

        // What the server says can't be traded yet.
        // Best-effort — the server refuses regardless.
        private void LoadHeldBack()
        {
            // Skipped when the client is missing or not configured, which leaves the previous
            // table in place.
            SupabaseClient sc = SupabaseClient.Instance;
            if (sc == null || !sc.IsConfigured) return;
            sc.PostJson(sc.SupabaseUrl + "/rest/v1/rpc/inventory_untradable_now", "{}",
                (json) => {
                    // A parse exception leaves l null, and the table is then cleared to empty, as
                    // it is for a reply with no items. Only a successful call replaces the table.
                    // The failure callback ignores the error and keeps the old entries.
                    HeldBackList l = null;
                    try { l = JsonUtility.FromJson<HeldBackList>(json); } catch (Exception) { }
                    heldBack.Clear();
                    if (l != null && l.items != null)
                        foreach (var r in l.items) heldBack[r.item_id] = r.count;
                    TradeManager tm = TradeManager.Instance;
                    if (isOpen && tm != null && tm.CurrentTrade != null) Populate(tm);
                },
                (_) => { });
        }

        /// <summary>
        /// The pill is cleared in every case. When the card is open and the last state seen was
        /// "completed", the close is delayed so "Trade done" stays readable. Any other ending, such
        /// as a cancel, closes at once.
        /// </summary>
        private void OnTradeEnded()
        {
            hiddenAlive = false;
            if (pillGo != null) pillGo.SetActive(false);
            if (!isOpen) return;
            if (lastWasDone)
            {
                lastWasDone = false;
                StartCoroutine(CloseAfterDone());
            }
            else
            {
                isOpen = false;
                GlassKit.ClosePanel(canvasGroup);
            }
        }

        /// <summary>
        /// Real-time wait, so a paused or slowed timescale does not hold the card open.
        /// </summary>
        private IEnumerator CloseAfterDone()
        {
            yield return new WaitForSecondsRealtime(1.2f);
            isOpen = false;
            GlassKit.ClosePanel(canvasGroup);
        }

        /// <summary>
        /// Cancel is the only path that actually ends the trade; the card closes when TradeEnded
        /// comes back.
        /// </summary>
        private void OnCancelClicked()
        {
            if (TradeManager.Instance != null) TradeManager.Instance.CancelTrade();
        }

        // ---- Interaction ---------------------------------------------------

        private void OnAcceptClicked()
        {
            // One button covers the whole flow, depending on status and my flags. In "open", a
            // first click accepts and a second withdraws. In "accepted", a click confirms, and a
            // click after confirming withdraws while the other side has not confirmed. Any status
            // not caught above falls to AcceptTrade.
            TradeManager tm = TradeManager.Instance;
            if (tm == null || tm.CurrentTrade == null) return;
            TradeSessionData t = tm.CurrentTrade;
            SupabaseClient sc = SupabaseClient.Instance;
            bool iAmInitiator = sc != null && t.initiator_id == sc.UserId;
            bool mine = iAmInitiator ? t.initiator_accepted : t.target_accepted;
            bool myConfirm = iAmInitiator ? t.initiator_confirmed : t.target_confirmed;

            // Undo on the same button — no separate control to hunt for.
            if (t.status == "open" && mine)
            {
                tm.WithdrawAccept();
                return;
            }
            if (t.status == "accepted" && myConfirm)
            {
                // Only one side confirmed so far: undo mine.
                if (!t.initiator_confirmed || !t.target_confirmed)
                {
                    tm.WithdrawAccept();
                    return;
                }
                // Both confirmed — no undo while the last RPC races the apply.
            }
            // "Pending" also reaches AcceptTrade here. Populate disables the button for the
            // initiator in that state, so the target is the one who clicks it.
            if (t.status == "accepted") tm.ConfirmTrade();
            else tm.AcceptTrade();
        }

        /// <summary>
        /// Full refresh from TradeManager: the title, the headings with accept ticks, the bean
        /// rows, the gift or wait note, both columns, the picker, the status line with the matching
        /// footer height, and the Accept label and enabled state. It rebuilds everything on each
        /// call, so the order of updates never matters.
        /// </summary>
        private void Populate(TradeManager tm)
        {
            TradeSessionData t = tm.CurrentTrade;
            SupabaseClient sc = SupabaseClient.Instance;
            // Remembered for OnTradeEnded, which can only see the state from the last Populate.
            lastWasDone = (t.status == "completed");

            // The partner is whichever side isn't us.
            bool iAmInitiator = sc != null && t.initiator_id == sc.UserId;
            string partnerName = iAmInitiator ? (t.target_name ?? "player") : (t.initiator_name ?? "player");
            if (partnerName == "") partnerName = "player";

            titleTmp.text = "Trade with " + partnerName;

            bool iAccepted = iAmInitiator ? t.initiator_accepted : t.target_accepted;
            bool tAccepted = iAmInitiator ? t.target_accepted : t.initiator_accepted;
            bool accepted = (t.status == "accepted");
            // The headings track acceptance: a tick and amber colour mark a side that has
            // accepted. Once status is "accepted", the labels switch to "You give" and "You get".
            myHeading.text = (iAccepted ? "✓ " : "") + (accepted ? "You give" : "You");
            theirHeading.text = (tAccepted ? "✓ " : "") + (accepted ? "You get" : partnerName);
            myHeading.color = iAccepted ? GlassKit.Amber : GlassKit.Muted;
            theirHeading.color = tAccepted ? GlassKit.Amber : GlassKit.Muted;

            // After both sides accept, the offer can't change, so a phone sitting on the picker
            // tab is moved back to the offer tab.
            if (compact && accepted && tab != 0) { tab = 0; ApplyLayout(); }
            // Not while the give wait runs.
            pickerScrollGo.SetActive(!accepted && tm.GiveWaitMinutes == 0);
            PopulateBeans(tm, !accepted && (t.status == "open" || t.status == "pending")
                              && tm.GiveWaitMinutes == 0);
            // The give-wait state is refreshed here, before the wait line and lock below are read.
            tm.RefreshGiveWait(false);

            // The server already refuses; this says why before it has to.
            string waitLine = tm.GiveWaitLine;

            if (giftNoteTmp != null)
            {
                // A give-wait line takes precedence over the bean gift note. The note row is shown
                // only when one of them has text.
                string giftNote = waitLine ?? tm.BeanGiftNote;
                giftNoteTmp.gameObject.SetActive(!string.IsNullOrEmpty(giftNote));
                if (!string.IsNullOrEmpty(giftNote)) giftNoteTmp.text = giftNote;
            }

            // During a give wait, the search field is swapped for the "after your first hour"
            // notice.
            bool locked = tm.GiveWaitMinutes > 0;
            if (searchField != null) searchField.gameObject.SetActive(!locked);
            if (noGiveTmp != null) noGiveTmp.gameObject.SetActive(locked);

            PopulateColumn(myColumnContent, tm.MyOffer, true);
            PopulateColumn(theirColumnContent, tm.TheirOffer, false);

            PopulatePicker(tm);

            string statusText = StatusText(t, iAmInitiator, partnerName);
            statusTmp.text = statusText;
            bool hasStatus = !string.IsNullOrEmpty(statusText);
            statusTmp.gameObject.SetActive(hasStatus);
            // The footer grows by 21 when there is a status line, for 90 instead of 69. It is
            // stored in curFooter so later tab switches keep it, and ApplyLayout repositions
            // everything now.
            float footerH = 69f + (hasStatus ? 21f : 0f);
            curFooter = footerH;
            ApplyLayout();

            // True when my side has no items and no beans. It selects the gift wording and the
            // "nothing offered" case below.
            bool noItems = tm.MyOffer.Count == 0 && tm.MyBeans == 0;

            if (t.status == "completed")
            {
                SetAcceptButton("Trade done ✓", "Trade done");
            }
            else if (t.status == "pending")
            {
                // In "pending", the initiator waits with the button disabled, while the target can
                // accept.
                SetAcceptButton("Accept", iAmInitiator ? "Waiting for " + partnerName + " to accept…" : null);
            }
            else if (t.status == "accepted")
            {
                if (t.initiator_confirmed && t.target_confirmed)
                    SetAcceptButton("Swapping…", "Finishing…");
                else
                {
                    bool iConfirmed = MyConfirmed(t, iAmInitiator);
                    if (iConfirmed)
                        SetAcceptButton("Confirmed · undo", null);
                    else
                        SetAcceptButton("Confirm trade", null);
                }
            }
            else if (t.status == "open")
            {
                if (iAccepted)
                    SetAcceptButton("Accepted · undo", null);
                else
                {
                    // A one-sided offer is a gift. Name it when the other side
                    // has something to give.
                    bool nothingOffered = noItems && tm.TheirOffer.Count == 0 && tm.TheirBeans == 0;
                    SetAcceptButton(noItems && !nothingOffered ? "Accept gift" : "Accept",
                        nothingOffered ? "Nothing is offered yet" : null);
                }
            }
        }

        private bool MyConfirmed(TradeSessionData t, bool iAmInitiator)
        {
            if (iAmInitiator) return t.initiator_confirmed;
            else return t.target_confirmed;
        }

        // What the whole card is doing, as one sentence.
        private string StatusText(TradeSessionData t, bool iAmInitiator, string partnerName)
        {
            // Returns one sentence per status, using my flags against the partner's. An unknown
            // status returns empty text, and Populate then hides the line and shrinks the footer.
            if (t.status == "completed") return "Trade done. Beans and items are updated.";
            if (t.status == "pending")
            {
                if (!iAmInitiator) return "Build your offer, then Accept.";
                return "Waiting for " + partnerName + " to accept…";
            }
            if (t.status == "accepted")
            {
                bool mine = MyConfirmed(t, iAmInitiator);
                bool theirs = iAmInitiator ? t.target_confirmed : t.initiator_confirmed;
                if (mine && theirs) return "Swapping items…";
                if (mine) return "You confirmed. Waiting for " + partnerName + "…";
                return "Both accepted. Confirm to swap.";
            }
            if (t.status == "open")
            {
                bool mine = iAmInitiator ? t.initiator_accepted : t.target_accepted;
                bool theirs = iAmInitiator ? t.target_accepted : t.initiator_accepted;
                if (mine && theirs) return "Both accepted. Confirm to swap.";
                if (mine) return "You accepted. Waiting for " + partnerName + "…";
                if (theirs) return partnerName + " accepted your offer.";
                return "Add items or beans. One side may be empty.";
            }
            return "";
        }

        /// <summary>
        /// The label text is always applied. The button is enabled only when disabledReason is null
        /// or empty; any non-empty reason disables it. The label's renderer colour is reset to
        /// white before SetPrimaryEnabled styles the pair.
        /// </summary>
        private void SetAcceptButton(string text, string disabledReason)
        {
            acceptLabel.text = text;
            acceptDisabledReason = disabledReason;
            // Enabled only when there is no reason to hold it back.
            bool enabled = string.IsNullOrEmpty(disabledReason);
            acceptLabel.canvasRenderer.SetColor(Color.white);
            KitMain.SetPrimaryEnabled(acceptButton, acceptLabel, enabled);
        }

        private static void DestroyChild(GameObject go)
        {
            // Called from the rebuild loops; worst cost is one rebuild per
            // offer change.
            UnityEngine.Object.Destroy(go);
        }

        /// <summary>
        /// Clears the grid and refills it with max(9, count rounded up to a multiple of 3) slots. 4
        /// items give 9 slots, so 5 are empty. 10 items give ceil(10 / 3) * 3 = 12 slots. A null
        /// list counts as zero items.
        /// </summary>
        private void PopulateColumn(RectTransform content, IReadOnlyList<TradeItemData> items, bool mine)
        {
            for (int i = content.childCount - 1; i >= 0; i--) DestroyChild(content.GetChild(i).gameObject);

            int count = items?.Count ?? 0;
            int slots = Mathf.Max(SlotsPerSide, Mathf.CeilToInt(count / 3f) * 3);
            for (int i = 0; i < slots; i++) CreateSlot(content, i < count ? items[i] : null, mine);
        }

        // One Image per grid slot, with an Icon child for a filled one.
        private void CreateSlot(RectTransform content, TradeItemData it, bool mine)
        {
            // Slot object names carry the item id for filled slots, so each offered item is
            // identifiable in the hierarchy.
            RectTransform slotRt = KitMain.Rect(content, it != null ? "Offer_" + it.item_id : "EmptySlot");
            Image slotImg = slotRt.gameObject.AddComponent<Image>();
            slotImg.sprite = GlassKit.ChipSprite;
            slotImg.type = Image.Type.Sliced;

            // Empty slots are a faint chip at 45% alpha and take no clicks.
            if (it == null)
            {
                slotImg.color = new Color(1f, 1f, 1f, 0.45f);
                slotImg.raycastTarget = false;
                return;
            }

            // An item id missing from the catalog still gets a slot, with a grey block and the raw
            // id as its name.
            FurnitureData fd = FurnitureCatalog.Get(it.item_id);

            // Icon inset inside the framed tile.
            RectTransform iconRt = KitMain.Rect(slotRt, "Icon");
            iconRt.anchorMin = Vector2.zero;
            iconRt.anchorMax = Vector2.one;
            iconRt.offsetMin = new Vector2(SlotGap, SlotGap);
            iconRt.offsetMax = new Vector2(-SlotGap, -SlotGap);
            Image iconImg = iconRt.gameObject.AddComponent<Image>();
            iconImg.raycastTarget = false;
            iconImg.preserveAspect = true;

            Sprite icon = fd != null ? FurnitureIconStore.GetIcon(fd) : null;
            if (icon != null) iconImg.sprite = icon;
            else iconImg.color = fd != null ? fd.placeholderColor : Color.grey;

            // A count badge appears only for stacks of 2 or more; a single item shows just its
            // icon.
            if (it.count > 1)
            {
                TextMeshProUGUI countTmp = GlassKit.Label(slotRt, "×" + it.count.ToString(),
                    10.5f, GlassKit.Text, GlassKit.Weight.Bold);
                countTmp.alignment = TextAlignmentOptions.BottomRight;
                countTmp.margin = new Vector4(0, 0, 3, 1);
                CafeCanvasUI.StretchFill(countTmp.rectTransform);
            }

            string itemName = fd?.displayName ?? it.item_id;
            // Only my own filled slots are clickable. Each click takes one unit back through
            // RemoveOne, and the partner's slots are tooltip-only.
            if (mine)
            {
                Button btn = slotRt.gameObject.AddComponent<Button>();
                btn.targetGraphic = slotImg;
                btn.transition = Selectable.Transition.SpriteSwap;
                btn.spriteState = new SpriteState { highlightedSprite = GlassKit.ChipHoverSprite,
                                                    pressedSprite = GlassKit.ChipHoverSprite };
                btn.onClick.AddListener(() => RemoveOne(it.item_id));
                UITooltip.Attach(slotRt.gameObject, itemName + " - click to take one back");
            }
            else
            {
                UITooltip.Attach(slotRt.gameObject, itemName);
            }
        }

        /// <summary>
        /// Rebuilds the picker from the inventory. Each owned id is counted as tradable, skipping
        /// those with none tradable, missing from the catalog, or hidden in the shop. The rest are
        /// counted as eligible and then filtered by the search words. Each tile is told how many of
        /// that item are already on my side, so its count shows what remains to add.
        /// </summary>
        private void PopulatePicker(TradeManager tm)
        {
            for (int i = pickerContent.childCount - 1; i >= 0; i--) DestroyChild(pickerContent.GetChild(i).gameObject);

            InventoryManager inv = InventoryManager.Instance;
            if (inv == null) return;

            // What's already sitting on my side right now, so the picker can show
            // what's still free to add rather than offering the same plant twice.
            Dictionary<string, int> alreadyOffered = new Dictionary<string, int>();
            // A repeated item id in my offer keeps the count of its last entry.
            foreach (var li in tm.MyOffer) alreadyOffered[li.item_id] = li.count;

            // The query is trimmed and lowercased once here; Matches lowercases the item text to
            // compare against it.
            string q = searchField != null ? (searchField.text ?? "").Trim().ToLowerInvariant() : "";

            int shown = 0, eligible = 0;
            foreach (var itemId in inv.GetOwnedItemIds())
            {
                int count = Tradable(inv, itemId);
                if (count <= 0) continue;

                FurnitureData fd = FurnitureCatalog.Get(itemId);
                if (fd == null || fd.hiddenInShop) continue;

                eligible++;
                if (q.Length > 0 && !Matches(fd, q)) continue;

                shown++;
                CreatePickerChip(itemId, count, alreadyOffered.TryGetValue(itemId, out int off) ? off : 0);
            }

            // "No items match" only for a search that hid tradable items, not
            // while the give wait runs.
            if (noMatchTmp != null && TradeManager.Instance != null
                && TradeManager.Instance.GiveWaitMinutes > 0)
                noMatchTmp.gameObject.SetActive(false);
            else if (noMatchTmp != null)
                noMatchTmp.gameObject.SetActive(q.Length > 0 && shown == 0 && eligible > 0);
        }

        // Match against name, id, category, group and a few plain words for the
        // category itself — "chair" finds seating.
        private static bool Matches(FurnitureData d, string q)
        {
            string hay = (d.displayName + " " + d.id + " " + d.category + " " + d.group + " "
                          + CategoryWords(d.category)).ToLowerInvariant();
            foreach (string w in q.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries))
                if (!hay.Contains(w)) return false;
            return true;
        }

        /// <summary>
        /// Extra search words per category; categories not listed add nothing.
        /// </summary>
        private static string CategoryWords(FurnitureCategory c)
        {
            switch (c)
            {
                case FurnitureCategory.Seating:  return "chair seat sofa stool bench armchair";
                case FurnitureCategory.Tables:   return "table desk";
                case FurnitureCategory.Lighting: return "lamp light";
                case FurnitureCategory.Plants:   return "plant flower";
                default:                         return "";
            }
        }

        // A tile you click to add one; ×n is how many are left to add.
        private void CreatePickerChip(string itemId, int owned, int alreadyOffered)
        {
            FurnitureData fd = FurnitureCatalog.Get(itemId);
            int left = owned - alreadyOffered;

            KitMain.Tile tile = KitMain.ItemTile(pickerContent, "Pick_" + itemId,
                fd?.displayName ?? itemId,
                fd != null ? FurnitureIconStore.GetIcon(fd) : null,
                fd != null ? fd.placeholderColor : Color.grey, 48f, null, false,
                string.Format("×{0}", left));
            tile.SetSelected(alreadyOffered > 0);
            tile.Button.onClick.AddListener(() => AddOne(itemId));
        }

        /// <summary>
        /// Adds one unit of an item to my offer, but only in "open" or "pending" and only while the
        /// tradable count exceeds what is already offered. With 2 tradable and 2 offered, it
        /// returns without change. It bumps the matching entry or appends a new one with count 1,
        /// then hands the list to SetMyOffer; the card refreshes when TradeUpdated comes back.
        /// </summary>
        private void AddOne(string itemId)
        {
            TradeManager tm = TradeManager.Instance;
            if (tm == null || tm.CurrentTrade == null) return;
            // No offer changes once the trade has moved past open or pending.
            if (tm.CurrentTrade.status != "open" && tm.CurrentTrade.status != "pending") return;
            InventoryManager inv = InventoryManager.Instance;
            if (inv == null) return;

            int owned = Tradable(inv, itemId);
            int alreadyOffered = 0;
            foreach (var li in tm.MyOffer) if (li.item_id == itemId) alreadyOffered = li.count;
            if (alreadyOffered >= owned) return;

            var newOffer = new List<TradeItemData>(tm.MyOffer);
            TradeItemData existing = newOffer.Find(li => li.item_id == itemId);
            if (existing != null) existing.count += 1;
            else newOffer.Add(new TradeItemData { item_id = itemId, count = 1 });

            tm.SetMyOffer(newOffer);
        }

        /// <summary>
        /// Mirror of AddOne: it takes one unit off the matching entry, drops the entry when the
        /// count reaches zero, and sends the list to SetMyOffer. An item not on my side is ignored.
        /// </summary>
        private void RemoveOne(string itemId)
        {
            TradeManager tm = TradeManager.Instance;
            if (tm == null || tm.CurrentTrade == null) return;
            // Same gate as AddOne — no offer changes after accept.
            if (tm.CurrentTrade.status != "open" && tm.CurrentTrade.status != "pending") return;

            var newOffer = new List<TradeItemData>(tm.MyOffer);
            TradeItemData existing = newOffer.Find(li => li.item_id == itemId);
            if (existing == null) return;
            existing.count -= 1;
            if (existing.count <= 0) newOffer.Remove(existing);
            tm.SetMyOffer(newOffer);
        }

    }
}
