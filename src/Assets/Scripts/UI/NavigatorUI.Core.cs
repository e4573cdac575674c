using System;
using System.Collections;
using System.Collections.Generic;
using NorsaVia.Network;
using NorsaVia.Room;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NorsaVia.UI
{
    /// <summary>
    /// The navigator's own core: its state, the window (header, search row, section menu or
    /// tab strip, the room lists, the room detail and the footer), opening and closing it,
    /// and the bits the other parts share. The lists, cards, dialogs and data live in the
    /// other NavigatorUI parts.
    /// </summary>
    public partial class NavigatorUI : MonoBehaviour
    {
        private const string MenuId = "navigator";
        /// <summary>The narrowest the desktop window gets: the section menu plus a room card.</summary>
        private const float DesktopMinWindowW = 640f;
        private const float WindowH = 560f;
        /// <summary>A room row's height (and, for the looking-for fetch, its refresh age in seconds).</summary>
        private const float RoomRowHeight = 64f;
        /// <summary>The most people a room can hold; a lower limit makes a room private.</summary>
        private const int MaxPeople = 20;
        private const int NameMaxLen = 40;
        /// <summary>Glyphs narrower than their advance: a number or caption made of them sits
        /// this fraction of its width further in.</summary>
        private const string NarrowGlyphs = "1Iil.,:;|!'";
        private const float NarrowGlyphInset = 0.08f;

        /// <summary>Called with the room the player chose to enter.</summary>
        public Action<RoomData> OnJoinRoom;
        /// <summary>Called with a room just created from the navigator.</summary>
        public Action<RoomData> OnRoomCreated;
        /// <summary>True when the last created room came with a project.</summary>
        public bool CreatedWithProject { get; private set; }

        // Window
        private bool isOpen;
        private CanvasGroup canvasGroup;
        private GameObject navPanel;
        private RectTransform navPanelRt;
        private GameObject navHeader;
        private GameObject modalRoot;
        private float dockedWidth;
        private bool desktopLayout;
        private int activeTab;
        private GameObject[] tabContents;
        private TextMeshProUGUI footerMyRoomsLabel;

        // Search row and tag filter
        private GameObject searchRowGo;
        private TMP_InputField searchInput;
        private float searchInset;
        private RectTransform tagFilterButtonRt;
        private TextMeshProUGUI tagFilterLabel;
        private GameObject tagDropdown;
        private string pastedLinkSlug;
        private RoomData pastedLinkRoom;
        private string pastedLinkError;

        // Sections: the desktop menu and the phone tab strip
        private int roomCategory;
        private GameObject sideMenuGo;
        private Button[] sideButtons;
        private Image[] sideIcons;
        private GameObject[] sideBadgeGos;
        private TextMeshProUGUI[] sideBadgeLabels;
        private Button[] subTabButtons;
        private GameObject categoryTabsGo;
        private Button[] roomCategoryButtons;
        private ScrollRect tabsScrollRect;
        private RectTransform tabsViewportRt;
        private RectTransform tabsRowRt;
        private Image tabsFadeL;
        private Image tabsFadeR;
        private bool tabsReveal;
        private static Sprite tabFadeSprite;

        // Lists and the room detail
        private RectTransform browserBodyRt;
        private GameObject browserListGo;
        private RectTransform publicListContent;
        private RectTransform myBodyRt;
        private RectTransform myListContent;
        private GameObject detailHost;
        private RectTransform detailContent;
        private RectTransform detailActions;
        private RoomData selectedRoom;
        private bool isLoading;
        private bool peopleLoaded;
        private bool paysOnly;
        private bool joinInProgress;
        private int myRoomsRequestVersion;
        private float nextPeopleRefresh;

        // Launches, looking-for and events
        private SupabaseClient.LaunchRow[] launchRows;
        private bool launchesLoading;
        private string launchesError;
        private int launchesTodayCount;
        private string launchFilter;
        private bool lookingForLoading;
        private int eventRoomIndex;
        private TMP_InputField eventTitleInput;
        private TMP_InputField eventStartInput;

        // Create wizard
        private GameObject createDialog;
        private RoomForm wizardForm;
        private RectTransform wizardBody;
        private GameObject wizardBackHolder;
        private GameObject wizardNextHolder;
        private TextMeshProUGUI wizardStepError;
        private TextMeshProUGUI wizardStepLabel;
        private TMP_InputField projTitle;
        private TMP_InputField projPitch;
        private bool skipProjectStep;
        private bool slotJustBought;
        private List<RoomLayout> allLayouts;
        private int selectedLayoutIndex;
        private int createBaseLayout;
        private string createBaseForm;

        // Edit dialog
        private GameObject editDialog;
        private RoomForm editForm;
        private RoomData editingRoom;
        private RectTransform formRoot;
        private string editBaseline;
        private bool settingsFromRoom;

        /// <summary>The section the window shows: My rooms on its own page, else the list's section.</summary>
        private RoomSection CurrentSection => activeTab == 1 ? RoomSection.MyRooms : RoomSections.SectionOf(roomCategory);

        /// <summary>True when the open room settings differ from what they opened with.</summary>
        private bool EditDirty => editForm != null && editBaseline != null
                                  && DiscardGuard.Differs(editBaseline, FormSnapshot(editForm, editMusicId));

        // ====================== LIFECYCLE ======================

        private void Start()
        {
            BuildWindow();
            UIMenuManager.Register(MenuId, () => isOpen, Close, navPanelRt);
        }

        private void Update()
        {
            if (!isOpen) return;
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                // Escape closes the topmost thing only: the edit dialog, then the create wizard,
                // then the tag list, and the window last. The return keeps the rest of the frame's
                // work from running on a window that may just have closed.
                if (editDialog != null) RequestCloseEdit(true);
                else if (createDialog != null) RequestCloseCreate();
                else if (tagDropdown != null && tagDropdown.activeSelf) CloseTagDropdown();
                else Close();
                return;
            }
            // desktopLayout is stored as the opposite of PhoneLayout.Compact, so the two are equal
            // only when the screen has switched between phone and desktop since the layout was
            // last applied.
            if (desktopLayout == PhoneLayout.Compact) ApplyBrowserLayout();
            UpdateTabsRow();
            // Headcounts go stale while the window is open: refresh them now and then.
            if (Time.unscaledTime >= nextPeopleRefresh)
            {
                // Refreshes at most every 30 seconds of unscaled time, so a paused game still
                // counts.
                nextPeopleRefresh = Time.unscaledTime + 30f;
                RefreshPeople();
            }
        }

        /// <summary>Opens the window on the section it last showed and loads the rooms.</summary>
        public void Open()
        {
            // Open can come before Start has built the window. BuildWindow returns early once
            // navPanel exists, so the later call from Start does nothing.
            if (navPanel == null) BuildWindow();
            // MenuId is the same key given to UIMenuManager.Register in Start.
            UIMenuManager.CloseOthers(MenuId);
            isOpen = true;
            canvasGroup.alpha = 1f;
            canvasGroup.interactable = true;
            canvasGroup.blocksRaycasts = true;
            // Last sibling draws over the other UI under the same parent.
            transform.SetAsLastSibling();
            ApplyBrowserLayout();
            // Starts the 30-second timer from now. SwitchTab below loads the lists, so an
            // immediate headcount refresh is not needed.
            nextPeopleRefresh = Time.unscaledTime + 30f;
            CafeBoard.RefreshStatus(RepaintSections);
            SwitchTab(activeTab);
            LoadNewsHeadlines();
        }

        /// <summary>Closes the window and any dialog of it.</summary>
        public void Close()
        {
            isOpen = false;
            CloseTagDropdown();
            if (createDialog != null) CloseCreateDialog();
            // settingsFromRoom is cleared before CloseEditDialog runs, so that call sees it false.
            if (editDialog != null) { settingsFromRoom = false; CloseEditDialog(); }
            // Close can run before BuildWindow, and then there is no canvas group yet. Any open
            // dialogs are still shut above.
            if (canvasGroup == null) return;
            canvasGroup.alpha = 0f;
            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;
        }

        /// <summary>While a create or edit dialog is up the window behind it takes no clicks.</summary>
        private void SetDialogFocus(bool on)
        {
            if (navPanel == null) return;
            // This group sits on the panel, not the root. Dialogs under modalRoot, a sibling of
            // the panel, stay clickable while the window behind them is blocked.
            var group = GlassKit.GetOrAdd<CanvasGroup>(navPanel);
            group.interactable = !on;
            group.blocksRaycasts = !on;
            if (on) CloseTagDropdown();
        }

        // ====================== WINDOW ======================

        private void BuildWindow()
        {
            if (navPanel != null) return;
            var rt = GetComponent<RectTransform>();
            CafeCanvasUI.StretchFill(rt);
            // The window hides through alpha and raycasts, not SetActive, so the object stays
            // active and Update keeps running.
            canvasGroup = gameObject.AddComponent<CanvasGroup>();
            canvasGroup.alpha = 0f;
            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;

            desktopLayout = !PhoneLayout.Compact;
            var (panel, _, panelRt) = GlassKit.Panel(transform, "NavigatorPanel", DesktopMinWindowW, WindowH);
            navPanel = panel;
            navPanelRt = panelRt;
            CafeCanvasUI.DockToSide(panelRt, DesktopMinWindowW, WindowH, false);
            // Taken after DockToSide, which can size the panel differently from DesktopMinWindowW.
            dockedWidth = panelRt.sizeDelta.x;
            var (header, _) = GlassKit.Header(panel, "Rooms", Close);
            navHeader = header;
            CafeCanvasUI.MakeDraggable(header, panelRt, "ui_pos_navigator");

            BuildSearchRow();
            BuildTabStrip();
            BuildSideMenu(panel.transform);
            // The order sets the tab numbers: 0 is the room browser and 1 is My rooms, which
            // CurrentSection and the footer button rely on.
            tabContents = new[] { BuildBrowserTab(panel.transform), CreateMyRoomsTab(panel.transform) };
            BuildFooter();

            // Dialogs sit above the window, over the whole screen.
            modalRoot = new GameObject("NavigatorModals", typeof(RectTransform));
            modalRoot.transform.SetParent(transform, false);
            CafeCanvasUI.StretchFill((RectTransform)modalRoot.transform);

            SwitchTab(0, false);
            ApplyBrowserLayout();
        }

        private void BuildSearchRow()
        {
            searchRowGo = new GameObject("SearchRow", typeof(RectTransform));
            searchRowGo.transform.SetParent(navPanel.transform, false);
            var (inputGo, input) = GlassKit.InputField(searchRowGo.transform, "Search rooms, hosts, tags or paste a room link", 120, 14, 36f);
            inputGo.name = "RoomSearch";
            CafeCanvasUI.StretchFill((RectTransform)inputGo.transform);
            searchInput = input;
            searchInput.onValueChanged.AddListener(OnSearchChanged);

            // The tag filter sits inside the search field's right end.
            var (tagGo, _, tagLabel) = GlassKit.Btn(searchRowGo.transform, "All tags", ToggleTagDropdown, 'g', null, 30f);
            tagGo.name = "TagFilterButton";
            tagFilterButtonRt = (RectTransform)tagGo.transform;
            tagFilterButtonRt.anchorMin = tagFilterButtonRt.anchorMax = new Vector2(1f, 0.5f);
            tagFilterButtonRt.pivot = new Vector2(1f, 0.5f);
            // The button covers 3 to 95 px in from the field's right edge. searchInset of 96 keeps
            // typed text one pixel clear of it.
            tagFilterButtonRt.sizeDelta = new Vector2(92f, 30f);
            tagFilterButtonRt.anchoredPosition = new Vector2(-3f, 0f);
            tagFilterLabel = tagLabel;
            searchInset = 96f;
        }

        private void OnSearchChanged(string typed)
        {
            // Null becomes empty, and matching uses the trimmed, lower-cased text. The link lookup
            // below gets the raw text.
            searchText = (typed ?? "").Trim().ToLowerInvariant();
            LookUpPastedRoomLink(typed);
            // Only the list of the tab on show is rebuilt.
            if (activeTab == 0) PopulateRoomList(publicListContent, publicRooms, false);
            else PopulateRoomList(myListContent, myRooms, true);
        }

        /// <summary>The phone's section strip: one tab per section, scrolled sideways.</summary>
        private void BuildTabStrip()
        {
            categoryTabsGo = new GameObject("CategoryTabs", typeof(RectTransform));
            categoryTabsGo.transform.SetParent(navPanel.transform, false);
            var strip = (RectTransform)categoryTabsGo.transform;
            strip.anchorMin = new Vector2(0f, 1f);
            strip.anchorMax = new Vector2(1f, 1f);
            strip.pivot = new Vector2(0.5f, 1f);
            // The strip is 32 px tall, 96 to 128 px below the panel top, with 12 px in from each
            // side.
            strip.offsetMin = new Vector2(12f, -128f);
            strip.offsetMax = new Vector2(-12f, -96f);

            var viewport = new GameObject("Viewport", typeof(RectTransform));
            viewport.transform.SetParent(strip, false);
            tabsViewportRt = (RectTransform)viewport.transform;
            CafeCanvasUI.StretchFill(tabsViewportRt);
            viewport.AddComponent<RectMask2D>();

            var row = new GameObject("Row", typeof(RectTransform));
            row.transform.SetParent(tabsViewportRt, false);
            tabsRowRt = (RectTransform)row.transform;
            // Anchored left and stretched to full height. Its width comes from the
            // ContentSizeFitter, so the ScrollRect can scroll once the tabs are wider than the
            // viewport.
            tabsRowRt.anchorMin = new Vector2(0f, 0f);
            tabsRowRt.anchorMax = new Vector2(0f, 1f);
            tabsRowRt.pivot = new Vector2(0f, 0.5f);
            var hl = row.AddComponent<HorizontalLayoutGroup>();
            hl.spacing = 4f;
            hl.childAlignment = TextAnchor.MiddleLeft;
            hl.childControlWidth = true;
            hl.childControlHeight = true;
            hl.childForceExpandWidth = false;
            hl.childForceExpandHeight = true;
            row.AddComponent<ContentSizeFitter>().horizontalFit = ContentSizeFitter.FitMode.PreferredSize;

            roomCategoryButtons = new Button[NavSections.Length];
            for (int i = 0; i < NavSections.Length; i++)
            {
                // A copy per pass, so each click handler keeps its own index instead of the loop's
                // last value.
                int index = i;
                var (tabGo, tab, label) = GlassKit.Btn(row.transform, RoomSections.Label(NavSections[i]), () => OnNavTab(index), 'g', null, 30f);
                tabGo.name = "Tab_" + RoomSections.Label(NavSections[i]);
                // Labels stay on one line, so a tab's preferred width grows with its text rather
                // than wrapping.
                label.textWrappingMode = TextWrappingModes.NoWrap;
                roomCategoryButtons[i] = tab;
            }

            // Added after the row exists so viewport and content can be set at once. Scrolling is
            // sideways only.
            tabsScrollRect = categoryTabsGo.AddComponent<ScrollRect>();
            tabsScrollRect.viewport = tabsViewportRt;
            tabsScrollRect.content = tabsRowRt;
            tabsScrollRect.horizontal = true;
            tabsScrollRect.vertical = false;
            categoryTabsGo.AddComponent<TabsWheel>().scroll = tabsScrollRect;
            tabsFadeL = MakeTabFade(strip, true);
            tabsFadeR = MakeTabFade(strip, false);
        }

        /// <summary>The Rooms page: the room list, and the detail of the picked room in its place.</summary>
        private GameObject BuildBrowserTab(Transform parent)
        {
            var go = new GameObject("RoomBrowser", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            CafeCanvasUI.StretchFill((RectTransform)go.transform);

            var body = new GameObject("Body", typeof(RectTransform));
            body.transform.SetParent(go.transform, false);
            browserBodyRt = (RectTransform)body.transform;
            browserBodyRt.anchorMin = Vector2.zero;
            browserBodyRt.anchorMax = Vector2.one;
            var (listGo, _, listRt) = GlassKit.Scroll(body.transform, "RoomList");
            browserListGo = listGo;
            var vl = CafeCanvasUI.AddVerticalLayout(listRt.gameObject, 8f, 8f, 0f, 8f, 0f);
            vl.childControlWidth = true;
            vl.childControlHeight = true;
            vl.childForceExpandWidth = true;
            vl.childForceExpandHeight = false;
            publicListContent = listRt;

            // The detail covers the list while a room is picked.
            detailHost = new GameObject("RoomDetail", typeof(RectTransform));
            detailHost.transform.SetParent(body.transform, false);
            CafeCanvasUI.StretchFill((RectTransform)detailHost.transform);
            var back = GlassKit.Btn(detailHost.transform, "Back to rooms", () => SelectRoom(null), 'g', "kit-back", 28f);
            back.Item1.name = "DetailBack";
            var backRt = (RectTransform)back.Item1.transform;
            backRt.anchorMin = new Vector2(0f, 1f);
            backRt.anchorMax = new Vector2(0f, 1f);
            backRt.pivot = new Vector2(0f, 1f);
            backRt.sizeDelta = new Vector2(140f, 28f);
            backRt.anchoredPosition = new Vector2(12f, -4f);

            var scrollHost = new GameObject("DetailScroll", typeof(RectTransform));
            scrollHost.transform.SetParent(detailHost.transform, false);
            var scrollRt = (RectTransform)scrollHost.transform;
            scrollRt.anchorMin = Vector2.zero;
            scrollRt.anchorMax = Vector2.one;
            // 56 px at the bottom leaves room for the actions bar (10 to 46 px up). 36 px at the
            // top clears the back button (28 px tall, 4 px down).
            scrollRt.offsetMin = new Vector2(0f, 56f);
            scrollRt.offsetMax = new Vector2(0f, -36f);
            var (_, _, detailRt) = GlassKit.Scroll(scrollHost.transform, "DetailBody");
            var dvl = CafeCanvasUI.AddVerticalLayout(detailRt.gameObject, 16f, 16f, 8f, 8f, 0f);
            dvl.childControlWidth = true;
            dvl.childControlHeight = true;
            dvl.childForceExpandWidth = true;
            dvl.childForceExpandHeight = false;
            detailContent = detailRt;

            var actions = new GameObject("DetailActions", typeof(RectTransform));
            actions.transform.SetParent(detailHost.transform, false);
            detailActions = (RectTransform)actions.transform;
            detailActions.anchorMin = new Vector2(0f, 0f);
            detailActions.anchorMax = new Vector2(1f, 0f);
            detailActions.pivot = new Vector2(0.5f, 0f);
            // The actions bar is 36 px tall, 10 px above the bottom and 16 px in from each side.
            detailActions.offsetMin = new Vector2(16f, 10f);
            detailActions.offsetMax = new Vector2(-16f, 46f);
            var al = CafeCanvasUI.AddHorizontalLayout(actions, 8f, true, true);
            al.childAlignment = TextAnchor.MiddleLeft;
            // A hairline over the buttons; PopulateDetailPanel keeps it.
            var line = new GameObject("Line", typeof(RectTransform));
            line.transform.SetParent(actions.transform, false);
            // Kept out of the horizontal layout so the hairline is not placed as a button. Below
            // it becomes a 1 px strip 5 px above the bar.
            line.AddComponent<LayoutElement>().ignoreLayout = true;
            var lineRt = (RectTransform)line.transform;
            lineRt.anchorMin = new Vector2(0f, 1f);
            lineRt.anchorMax = new Vector2(1f, 1f);
            lineRt.offsetMin = new Vector2(0f, 5f);
            lineRt.offsetMax = new Vector2(0f, 6f);
            var lineImg = line.AddComponent<Image>();
            lineImg.sprite = CafeCanvasUI.WhiteSprite;
            lineImg.color = GlassKit.Line;
            lineImg.raycastTarget = false;
            // The list shows first. ShowDetail swaps the two.
            detailHost.SetActive(false);
            return go;
        }

        private void BuildFooter()
        {
            var foot = GlassKit.Footer(navPanel, TextAnchor.MiddleLeft);
            foot.name = "NavigatorFooter";
            var (createGo, _, _) = GlassKit.Btn(foot.transform, "Create room", () => OpenCreateDialog(), 'p', "kit-plus", 36f);
            createGo.name = "CreateRoomButton";
            var flex = new GameObject("Flex", typeof(RectTransform));
            flex.transform.SetParent(foot.transform, false);
            flex.AddComponent<LayoutElement>().flexibleWidth = 1f;
            // Toggles between the browser (0) and My rooms (1).
            var (mineGo, _, mineLabel) = GlassKit.Btn(foot.transform, "My rooms", () => SwitchTab(activeTab == 1 ? 0 : 1), 'c', "home", 36f);
            mineGo.name = "MyRoomsButton";
            footerMyRoomsLabel = mineLabel;
        }

        /// <summary>Shows the picked room's detail in place of the list, or the list again.</summary>
        private void ShowDetail(bool show)
        {
            if (detailHost == null) return;
            detailHost.SetActive(show);
            if (browserListGo != null) browserListGo.SetActive(!show);
            ApplyBrowserLayout();
            // Reads as show && activeTab == 0 ? "Room" : (activeTab == 1 ? "My rooms" : "Rooms").
            // The "Room" title appears only with the detail up on the browser tab.
            GlassKit.SetHeaderTitle(navHeader, show && activeTab == 0 ? "Room" : activeTab == 1 ? "My rooms" : "Rooms");
        }

        // ====================== SHARED BITS ======================

        /// <summary>A room row without host controls.</summary>
        private void CreateRoomCard(RectTransform parent, RoomData room)
        {
            CreateRoomCard(parent, room, false);
        }

        /// <summary>True when you are standing in this room right now.</summary>
        private static bool IsHere(RoomData room)
        {
            // Searches the scene on every call. No game manager, or no current room, counts as not
            // here.
            GameManager gm = FindFirstObjectByType<GameManager>();
            return room != null && gm != null && gm.CurrentRoomData != null && gm.CurrentRoomData.id == room.id;
        }

        /// <summary>The host's pencil: the create wizard for no room, else the room's settings.</summary>
        private void CreateOrEditRoom(RoomData room)
        {
            if (room == null) { OpenCreateDialog(); return; }
            SupabaseClient supabase = SupabaseClient.Instance;
            // With no configured client, the settings open on the row's own data. Otherwise the
            // full room is fetched, and a null result falls back to the row.
            if (supabase == null || !supabase.IsConfigured) { OpenEditDialog(room); return; }
            supabase.GetRoomFull(room.id, full => OpenEditDialog(full ?? room),
                err => ShowDataError("Could not open room settings: " + err));
        }

        /// <summary>Asks before deleting one of your rooms; waits for the answer.</summary>
        private IEnumerator ConfirmAndDeleteRoom(RoomData room)
        {
            bool? answer = null;
            var spec = new MiniDialog.Spec
            {
                title = "Delete “" + room.name + "”?",
                body = "The room, its furniture and its visits are gone for good.",
                width = 340f
            };
            spec.buttons.Add(new MiniDialog.Button { label = "Keep it", onClick = (t, s) => { answer = false; return false; } });
            spec.buttons.Add(new MiniDialog.Button { label = "Delete", primary = true, onClick = (t, s) => { answer = true; return false; } });
            // A dialog that fails to open deletes nothing.
            if (MiniDialog.Show(spec) == null) yield break;
            while (answer == null && MiniDialog.IsOpen) yield return null;
            if (answer == true) DeleteRoom(room);
        }

        /// <summary>Everything a room page holds that a save would send, as one string to compare.</summary>
        private static string FormSnapshot(RoomForm form, string musicId)
        {
            // Fields are joined by newlines in a fixed order. A baseline and a later snapshot
            // compare only if both come from this method, so any field a save sends has to be
            // added here.
            if (form == null) return "";
            return EffectiveRoomName(form) + "\n" + EffectiveRoomDescription(form) + "\n" + string.Join(",", form.tags)
                 + "\n" + form.access + "\n" + (form.password ?? "") + "\n" + form.removePassword + "\n" + form.maxPeople
                 + "\n" + form.darkness + "\n" + form.wall + "\n" + form.floor + "\n" + form.backdrop + "\n" + musicId;
        }

        /// <summary>The create wizard's state, project fields included.</summary>
        private string CreateSnapshot()
        {
            // SaveProjectDraft runs before the project title and pitch are read, so every dirty
            // check also saves the draft.
            SaveProjectDraft();
            return FormSnapshot(wizardForm, selectedMusicId) + "\n" + selectedLayoutIndex + "\n" + skipProjectStep
                 + "\n" + EffectiveProjectTitle() + "\n" + EffectiveProjectPitch();
        }

        /// <summary>Closes the wizard, asking first when something was typed or picked.</summary>
        private void RequestCloseCreate()
        {
            if (createDialog == null) return;
            // With no baseline snapshot, the wizard counts as changed only when a project title or
            // pitch has text.
            bool dirty = createBaseForm != null
                ? DiscardGuard.Differs(createBaseForm, CreateSnapshot()) || selectedLayoutIndex != createBaseLayout
                : EffectiveProjectTitle().Length > 0 || EffectiveProjectPitch().Length > 0;
            DiscardGuard.Ask(dirty, CloseCreateDialog);
        }

        /// <summary>Closes the room settings, asking first when they were changed.</summary>
        private void RequestCloseEdit(bool fromEscape)
        {
            if (editDialog == null) return;
            DiscardGuard.Ask(EditDirty, CloseEditDialog, null, fromEscape);
        }

        /// <summary>A "room created" toast, then hands the game runner to <paramref name="then"/>.</summary>
        private void ShowProjectRoomToast(string title, string suffix, Action<GameManager> then)
        {
            CreatedWithProject = true;
            ShowDataToast(title + suffix);
            then?.Invoke(FindFirstObjectByType<GameManager>());
        }

        // ---------- tag filter ----------

        /// <summary>A tag row of the filter list: "All tags" (null) clears the filter, a tag flips.</summary>
        private void Toggle(string tag)
        {
            // Null clears all tags. Otherwise Remove returns false for a tag not yet picked, and
            // it is added, which flips it.
            if (tag == null) selectedTags.Clear();
            else if (!selectedTags.Remove(tag)) selectedTags.Add(tag);
            UpdateTagCheckVisibility();
            UpdateTagFilterLabel();
            // Only the browser list is filtered by tags.
            if (activeTab == 0) PopulateRoomList(publicListContent, publicRooms, false);
        }

        /// <summary>Ticks the filter rows that are on: "All tags" when none is picked.</summary>
        private void UpdateTagCheckVisibility()
        {
            if (tagDropdown == null) return;
            Transform list = tagDropdown.transform.Find("List");
            if (list == null) return;
            foreach (Transform row in list)
            {
                // Filter rows are named "TagRow_" plus the tag. The row for every tag is
                // "TagRow_all", ticked when no tag is picked.
                if (!row.name.StartsWith("TagRow_", StringComparison.Ordinal)) continue;
                string tag = row.name.Substring("TagRow_".Length);
                Transform box = row.Find("Box");
                if (box == null || box.childCount == 0) continue;
                bool on = tag == "all" ? selectedTags.Count == 0 : selectedTags.Contains(tag);
                // The first child of a row's Box is its tick.
                box.GetChild(0).gameObject.SetActive(on);
            }
        }

        // ---------- launch row seats ----------

        /// <summary>The number label of a seat made by CafeCanvasUI.AddIconTextSeat.</summary>
        private static TextMeshProUGUI SeatNumber(Transform seat)
        {
            return seat.GetComponentInChildren<TextMeshProUGUI>(true);
        }

        /// <summary>Sizes a picture to fill a <paramref name="w"/>×<paramref name="h"/> box, keeping its shape.</summary>
        private static void StretchToCover(Image image, float w, float h)
        {
            if (image == null) return;
            // A sprite of zero height, or no sprite, is treated as square.
            float aspect = image.sprite != null && image.sprite.rect.height > 0f
                ? image.sprite.rect.width / image.sprite.rect.height : 1f;
            // The box is filled on both sides and the overflow spills past it. For a 200×100 box
            // (ratio 2) and a square sprite, 2 > 1 gives 200×200. For a 4:1 sprite, 2 < 4 gives
            // 400×100.
            image.rectTransform.sizeDelta = w / h > aspect ? new Vector2(w, w / aspect) : new Vector2(h * aspect, h);
        }

        /// <summary>The supports seat's icon.</summary>
        private static void SupportIconBuild(Transform seat)
        {
            // The box size is cut to a whole number of pixels.
            StretchToCover(CafeCanvasUI.AddUiImage(seat, "support-icon"), (int)GlassKit.Control, (int)GlassKit.Control);
        }
    }
}

// Namespaces the navigator's parts import that hold nothing of their own.
namespace NorsaVia.Core { }
namespace NorsaVia.Avatar { }
namespace NorsaVia.Music { }
namespace NorsaVia.Messaging { }
namespace NorsaVia.Economy { }
namespace NorsaVia.Community { }
