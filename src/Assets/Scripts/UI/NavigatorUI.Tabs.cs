using NorsaVia.Network;
using NorsaVia.Room;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NorsaVia.UI
{
    public partial class NavigatorUI : MonoBehaviour
    {
        /// <summary>
        /// Builds the My-rooms page: a full-size root with a scrolling body whose list content is
        /// stored in myListContent.
        /// </summary>
        private GameObject CreateMyRoomsTab(Transform parent)
        {
            var go = new GameObject("MyRoomLinks", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            CafeCanvasUI.StretchFill(go.GetComponent<RectTransform>());

            var body = new GameObject("Body", typeof(RectTransform));
            body.transform.SetParent(go.transform, false);
            var br = body.GetComponent<RectTransform>();
            br.anchorMin = Vector2.zero;
            br.anchorMax = Vector2.one;
            br.offsetMin = new Vector2(1f, 70f);
            br.offsetMax = new Vector2(-1f, -90f);
            // ApplyBrowserLayout adjusts these offsets for the current layout.
            myBodyRt = br;

            var (_, _, contentRt) = GlassKit.Scroll(body.transform, "MyRoomList");
            // The list controls child sizes and stretches widths but not heights, so each row
            // keeps its own preferred height.
            var vl = CafeCanvasUI.AddVerticalLayout(contentRt.gameObject, 8f, 8f, 0f, 8f, 0f);
            vl.childControlWidth = true;
            vl.childControlHeight = true;
            vl.childForceExpandWidth = true;
            vl.childForceExpandHeight = false;
            myListContent = contentRt;
            return go;
        }

        // ---------- Section menu (desktop) ----------
        // A vertical item list down the left edge of the room-list pane: one item per section,
        // a divider splitting My rooms off the room directory, and separator lines only.

        /// <summary>The left-edge section menu, one item per <see cref="NavSections"/> entry and a
        /// divider before My rooms. No pane background — just separator lines.</summary>
        private void BuildSideMenu(Transform parent)
        {
            sideMenuGo = new GameObject("SideMenu", typeof(RectTransform));
            sideMenuGo.transform.SetParent(parent, false);
            var mt = (RectTransform)sideMenuGo.transform;
            mt.anchorMin = new Vector2(0, 0);
            mt.anchorMax = new Vector2(0, 1);
            mt.pivot = new Vector2(0, 1);
            mt.offsetMin = new Vector2(1f, 70f);
            // Anchors share x = 0, so the menu spans x 1..151, 150 px wide. It sits 70 px above
            // the bottom and 47 px below the top.
            mt.offsetMax = new Vector2(151f, -47f);

            // The single vertical separator on the menu/content border, pinned to the right
            // edge, ignored by the group.
            var border = new GameObject("MenuLine", typeof(RectTransform));
            border.transform.SetParent(sideMenuGo.transform, false);
            var br = (RectTransform)border.transform;
            br.anchorMin = new Vector2(1, 0);
            br.anchorMax = new Vector2(1, 1);
            br.pivot = new Vector2(1, 0.5f);
            // 1 px wide and 8 px shorter than the menu. With a centred pivot, that leaves 4 px
            // clear at the top and the bottom.
            br.sizeDelta = new Vector2(1f, -8f);
            br.anchoredPosition = Vector2.zero;
            Image bImg = border.AddComponent<Image>();
            bImg.sprite = CafeCanvasUI.WhiteSprite;
            bImg.color = GlassKit.Line;
            bImg.raycastTarget = false;
            // Excluded from the VerticalLayoutGroup added below, so the line keeps its own anchors
            // instead of being stacked as a menu item.
            border.AddComponent<LayoutElement>().ignoreLayout = true;

            var vl = sideMenuGo.AddComponent<VerticalLayoutGroup>();
            vl.padding = new RectOffset(8, 9, 6, 4);
            vl.spacing = 2f;
            vl.childControlWidth = true;
            vl.childControlHeight = true;
            vl.childForceExpandWidth = true;
            vl.childForceExpandHeight = false;
            vl.childAlignment = TextAnchor.UpperLeft;

            // Lines-only items — no fills, no borders.
            int n = NavSections.Length;
            sideButtons = new Button[n];
            sideIcons = new Image[n];
            sideBadgeGos = new GameObject[n];
            sideBadgeLabels = new TextMeshProUGUI[n];
            for (int i = 0; i < n; i++)
            {
                RoomSection s = NavSections[i];
                // Copy the loop variable into a per-iteration local. The lambda below captures
                // index, whereas capturing i would make every item report the value i holds after
                // the loop ends.
                int index = i;
                // The divider is an extra child of the menu but has no slot in the arrays. The
                // arrays stay indexed by NavSections position, not by sibling order.
                if (s == RoomSection.MyRooms)
                {
                    var div = new GameObject("MenuDivider", typeof(RectTransform));
                    div.transform.SetParent(sideMenuGo.transform, false);
                    div.AddComponent<LayoutElement>().preferredHeight = 11f;
                    var dl = new GameObject("Line", typeof(RectTransform));
                    dl.transform.SetParent(div.transform, false);
                    var drt = (RectTransform)dl.transform;
                    drt.anchorMin = new Vector2(0f, 0.5f);
                    drt.anchorMax = new Vector2(1f, 0.5f);
                    drt.offsetMin = new Vector2(6f, -0.5f);
                    drt.offsetMax = new Vector2(-6f, 0.5f);
                    Image dli = dl.AddComponent<Image>();
                    dli.sprite = CafeCanvasUI.WhiteSprite;
                    dli.color = GlassKit.Line;
                    dli.raycastTarget = false;
                }
                var item = new GameObject("Side_" + RoomSections.Label(s), typeof(RectTransform));
                item.transform.SetParent(sideMenuGo.transform, false);
                Image img = item.AddComponent<Image>();
                img.sprite = GlassKit.ClearSprite;
                img.type = Image.Type.Sliced;
                Button b = item.AddComponent<Button>();
                b.targetGraphic = img;
                // Items use a clear tile and no colour transition.
                b.transition = Selectable.Transition.None;
                // Called after the transition is set to None.
                GlassKit.ClearStaleButtonTintFor(img);
                b.onClick.AddListener(() => OnNavTab(index));
                item.AddComponent<LayoutElement>().preferredHeight = 30f;
                var row = item.AddComponent<HorizontalLayoutGroup>();
                row.padding = new RectOffset(9, 6, 0, 0);
                row.spacing = 8f;
                row.childAlignment = TextAnchor.MiddleLeft;
                row.childControlWidth = true;
                row.childControlHeight = true;
                row.childForceExpandWidth = false;
                row.childForceExpandHeight = false;
                var (iconGo, iconImg) = UIIcons.Create(item.transform, RoomSections.Icon(s), 16f, GlassKit.Muted);
                var il = iconGo.AddComponent<LayoutElement>();
                il.minWidth = il.preferredWidth = 16f;
                il.minHeight = il.preferredHeight = 16f;
                TextMeshProUGUI ml = GlassKit.Label(item.transform, RoomSections.Label(s), 12.5f,
                    GlassKit.Muted, GlassKit.Weight.SemiBold);
                ml.textWrappingMode = TextWrappingModes.NoWrap;
                ml.overflowMode = TextOverflowModes.Ellipsis;
                var tlE = ml.gameObject.AddComponent<LayoutElement>();
                tlE.flexibleWidth = 1f;
                // Keep a minimum width so auto-layout can't shrink the no-wrap label to nothing.
                tlE.minWidth = 10f;
                tlE.preferredHeight = 18f;
                // Count badge — hidden, pushed right by the flexible label above.
                var (badgeGo, _, badgeLbl) = GlassKit.Tag(item.transform, "0", true, 18f, 10.5f, 6f);
                badgeGo.name = "Badge";
                // The badge doesn't compete for spare width. The flexible label takes it all and
                // pushes the badge to the right end.
                badgeGo.GetComponent<LayoutElement>().flexibleWidth = 0f;
                badgeGo.SetActive(false);
                sideButtons[i] = b;
                sideIcons[i] = iconImg;
                sideBadgeGos[i] = badgeGo;
                sideBadgeLabels[i] = badgeLbl;
            }
        }

        /// <summary>Marks the menu item for the section you're looking at: the category in the room-list tab,
        /// <see cref="RoomSection.MyRooms"/> in the My-rooms tab.</summary>
        private void SetSideMenuOn(RoomSection current)
        {
            if (sideButtons == null) return;
            // Bounded by both lengths, so a button array and NavSections of different sizes can't
            // index out of range.
            for (int i = 0; i < sideButtons.Length && i < NavSections.Length; i++)
            {
                // Several sections can map to one menu item through MenuItemOf, so the comparison
                // is against the mapped item, not the section itself.
                bool on = NavSections[i] == RoomSections.MenuItemOf(current);
                GlassKit.SetTabOn(sideButtons[i], on);
                // Icons recolour with the item's state: on text colour, off muted.
                // Coloured glyphs keep their own colours.
                if (sideIcons[i] != null && !UIIcons.IsColoured(sideIcons[i].sprite))
                    sideIcons[i].color = on ? GlassKit.Text : GlassKit.Muted;
            }
            RefreshSideBadges();
        }

        /// <summary>Keep the section-menu badges live: Live → occupied public rooms,
        /// Categories → launches listed for "today". Safe before anything arrived.</summary>
        private void RefreshSideBadges()
        {
            int occupied = 0;
            if (publicRooms != null)
                foreach (RoomData r in publicRooms)
                    if (r != null && r.present_now > 0) occupied++;
            int todayLaunches = 0;
            if (launchRows != null)
                foreach (SupabaseClient.LaunchRow l in launchRows)
                    if (l != null && l.phase == "today") todayLaunches++;
            SetBadge(RoomSection.Live, occupied);
            SetBadge(RoomSection.Categories, todayLaunches);
            // Stored so RefreshSubTabLabels can badge the Launches sub-tab with the same count.
            launchesTodayCount = todayLaunches;
            if (subTabButtons != null) RefreshSubTabLabels();
        }

        private void RefreshSubTabLabels()
        {
            if (subTabButtons == null) return;
            for (int i = 0; i < subTabButtons.Length && i < subTabSections.Count; i++)
            {
                if (subTabButtons[i] == null) continue;
                RoomSection s = subTabSections[i];
                GlassKit.SetTextTabLabel(subTabButtons[i], RoomSections.Label(s),
                    s == RoomSection.Launches ? RoomSections.BadgeText(launchesTodayCount) : null);
            }
        }

        /// <summary>Set a section's badge from a count — hidden when the badge text is empty,
        /// width grown to fit the text.</summary>
        private void SetBadge(RoomSection section, int n)
        {
            int i = RoomSections.IndexOf(section);
            if (sideBadgeGos == null || i < 0 || i >= sideBadgeGos.Length || sideBadgeGos[i] == null)
                return;
            string s = RoomSections.BadgeText(n);
            sideBadgeGos[i].SetActive(s.Length > 0);
            // An empty badge is hidden and keeps its previous label text.
            if (s.Length == 0) return;
            sideBadgeLabels[i].text = s;
            var le = sideBadgeGos[i].GetComponent<LayoutElement>();
            // Width is the text width rounded up plus 12 px padding, never under 18 px. For
            // example, a text width of 13.2 gives 26 and a width of 3 gives 18.
            le.minWidth = le.preferredWidth = Mathf.Max(18f, Mathf.Ceil(sideBadgeLabels[i]
                .GetPreferredValues(s).x) + 12f);
        }

        /// <summary>Every visible section badge as "Label=text" joined by spaces (test-only seam).</summary>
        public string BadgesForTest()
        {
            var sb = new System.Text.StringBuilder();
            if (sideBadgeGos != null)
                for (int i = 0; i < sideBadgeGos.Length; i++)
                    if (sideBadgeGos[i] != null && sideBadgeGos[i].activeSelf)
                    {
                        // Assumes badge slots line up with NavSections. Both were sized from
                        // NavSections.Length in BuildSideMenu.
                        sb.Append(RoomSections.Label(NavSections[i])).Append('=')
                          .Append(sideBadgeLabels[i].text).Append(' ');
                    }
            // Trim drops the trailing space, and no visible badges give an empty string.
            return sb.ToString().Trim();
        }

        /// <summary>Show or hide one section's nav entry in the category strip and the section menu.
        /// Launches only records its availability.</summary>
        private void SetSectionAvailable(RoomSection section, bool available)
        {
            // Launches has no entry to show or hide here. Only its flag changes.
            if (section == RoomSection.Launches) { launchesAvailable = available; return; }
            int i = RoomSections.IndexOf(section);
            if (i < 0) return;
            if (roomCategoryButtons != null && i < roomCategoryButtons.Length
                && roomCategoryButtons[i] != null)
                roomCategoryButtons[i].gameObject.SetActive(available);
            // Desktop: the section menu mirrors the same availability.
            if (sideButtons != null && i < sideButtons.Length && sideButtons[i] != null)
                sideButtons[i].gameObject.SetActive(available);
        }

        private void ApplyBrowserLayout()
        {
            // Re-read on every call, so a window resize that flips PhoneLayout.Compact switches
            // layouts the next time this runs.
            desktopLayout = !PhoneLayout.Compact;

            // An open room detail hides both navigation forms, the strip and the side menu.
            bool detailOpen = detailHost != null && detailHost.activeSelf;
            if (categoryTabsGo != null)
                categoryTabsGo.SetActive(!desktopLayout && !detailOpen);
            // Desktop = the vertical section menu.
            if (sideMenuGo != null) sideMenuGo.SetActive(desktopLayout && !detailOpen);

            // Desktop: keep the panel at least DesktopMinWindowW wide.
            if (navPanelRt != null)
            {
                float w = navPanelRt.sizeDelta.x;
                if (desktopLayout && w < DesktopMinWindowW)
                    w = DesktopMinWindowW;
                else if (!desktopLayout && dockedWidth > 1f && w > dockedWidth)
                    w = dockedWidth;       // mobile keeps its docked width
                // Only write the size and re-clamp when the width actually changed, so repeated
                // layout passes don't move the panel.
                if (!Mathf.Approximately(w, navPanelRt.sizeDelta.x))
                {
                    navPanelRt.sizeDelta = new Vector2(w, navPanelRt.sizeDelta.y);
                    DraggablePanel.ClampPanelToParent(navPanelRt, 8f);
                }
            }

            // 151 matches the side menu's right offset. A body then starts at 1 + 151 = 152, just
            // past the menu's right border line.
            float navInset = desktopLayout ? 151f : 0f;   // section menu reserves the left channel
            if (searchRowGo != null)
                GlassKit.PlaceTopStretch(searchRowGo, desktopLayout ? 162f : 17f,
                    17f, desktopLayout ? 52f : 92f, 36f);

            if (browserBodyRt != null)
            {
                // Rooms-tab body.
                browserBodyRt.offsetMin = new Vector2(1f + navInset, 70f);
                browserBodyRt.offsetMax = new Vector2(-1f, desktopLayout ? -92f : -128f);
            }
            if (myBodyRt != null)
            {
                // My-rooms body, below the search row.
                myBodyRt.offsetMin = new Vector2(1f + navInset, 70f);
                myBodyRt.offsetMax = new Vector2(-1f, desktopLayout ? -50f : -90f);
            }
        }

        private void UpdateTagFilterButton()
        {
            if (tagFilterButtonRt == null)
                return;
            bool showTagFilter = RoomSections.ShowsTagFilter(CurrentSection);
            // Only toggled when the state differs.
            if (tagFilterButtonRt.gameObject.activeSelf != showTagFilter)
                tagFilterButtonRt.gameObject.SetActive(showTagFilter);
            // Hiding the button also closes its dropdown, so no dropdown stays open without its
            // button.
            if (!showTagFilter)
                CloseTagDropdown();
            if (searchInput != null && searchInput.textViewport != null)
            {
                var vp = searchInput.textViewport;
                // The text viewport ends 11 px from the right, plus searchInset while the tag
                // button is shown, so typed text doesn't run under the button.
                vp.offsetMax = new Vector2(
                    -(11f + (showTagFilter ? searchInset : 0f)), vp.offsetMax.y);
            }
        }

        private void SwitchTab(int index, bool refreshRooms = true)
        {
            activeTab = index;
            for (int i = 0; i < tabContents.Length; i++)
                tabContents[i].SetActive(i == index);
            if (footerMyRoomsLabel != null)
                footerMyRoomsLabel.text = index == 1 ? "All rooms" : "My rooms";

            // Switching to My rooms closes an open room detail.
            if (index == 1 && selectedRoom != null)
            {
                // Clear the selection before the header title is chosen, so that title never reads
                // "Room" on the My-rooms page.
                selectedRoom = null;
                ShowDetail(false);
            }

            HighlightNavTabs();
            GlassKit.SetHeaderTitle(navHeader,
                selectedRoom != null && index == 0 ? "Room" :
                index == 1 ? "My rooms" :
                "Rooms");
            // Only tabs 0 (rooms) and 1 (My rooms) have a room list to refresh.
            if (refreshRooms && index < 2)
            {
                if (index == 1) selectedRoom = null;
                RefreshRooms();
            }
        }

        private void SelectRoomCategory(int index)
        {
            roomCategory = index;
            HighlightNavTabs();
            // Only the rooms tab rebuilds its list now. My rooms keeps its own list.
            if (activeTab == 0)
                PopulateRoomList(publicListContent, publicRooms, false);
        }

        /// <summary>A menu item's action: <see cref="NavSections"/> carries one
        /// <see cref="RoomSection"/> per item.</summary>
        private void OnNavTab(int tabIndex)
        {
            if (tabIndex < 0 || tabIndex >= NavSections.Length) return;
            SelectSection(NavSections[tabIndex]);
        }

        /// <summary>The one entry point for "show this section": category sections go through
        /// <see cref="SelectRoomCategory"/> or switch back from the My-rooms page; My rooms switches
        /// to its own page.</summary>
        private void SelectSection(RoomSection section)
        {
            if (section == RoomSection.MyRooms)
            {
                // Opening My rooms switches pages.
                if (activeTab != 1)
                    SwitchTab(1);
                else
                    HighlightNavTabs();
                return;
            }

            // categoriesSub is set first because it is the second argument of the Category call
            // below.
            if (RoomSections.IsCategorySub(section))
                categoriesSub = RoomSections.Category(section, 8);
            roomCategory = RoomSections.Category(section, categoriesSub);
            // SwitchTab repopulates through RefreshRooms. On the rooms tab already, a category
            // change only rebuilds the list.
            if (activeTab != 0) SwitchTab(0);
            else SelectRoomCategory(roomCategory);
            HighlightNavTabs();
        }

        private void SelectCategorySub(int category)
        {
            categoriesSub = category;
            roomCategory = category;
            HighlightNavTabs();
            PopulateRoomList(publicListContent, publicRooms, false);
        }

        /// <summary>A horizontal fade on a strip edge: opaque at the outer edge, clear at the text.
        /// The ramp texture is shared.</summary>
        private static Image MakeTabFade(Transform parent, bool left)
        {
            if (tabFadeSprite == null)
            {
                var tex = new Texture2D(32, 1, TextureFormat.RGBA32, false)
                    { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
                for (int i = 0; i < 32; i++)
                {
                    // The alpha ramp is quadratic, from 0 at pixel 0 to 1 at pixel 31. For
                    // example, pixel 16 gives t ≈ 0.516 and alpha ≈ 0.27.
                    float t = i / 31f;
                    tex.SetPixel(i, 0, new Color(1f, 1f, 1f, t * t));
                }
                // The second argument makes the texture no longer readable after upload, so
                // SetPixel cannot run on it later. It is only ever filled here, once, while the
                // shared sprite is still null.
                tex.Apply(false, true);
                tabFadeSprite = Sprite.Create(tex, new Rect(0, 0, 32, 1), new Vector2(0.5f, 0.5f), 100f);
            }
            var go = new GameObject(left ? "FadeLeft" : "FadeRight", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = new Vector2(left ? 0 : 1, 0);
            rt.anchorMax = new Vector2(left ? 0 : 1, 1);
            // With the pivot on the right edge, a left fade sits just outside its anchor edge; the
            // -1 x scale below mirrors it about that pivot back inside the strip. For the right
            // fade, the 26 px image ends at the strip's right edge, where the ramp is opaque.
            rt.pivot = new Vector2(1, 0.5f);
            rt.sizeDelta = new Vector2(26f, 0f);
            rt.anchoredPosition = Vector2.zero;
            if (left) rt.localScale = new Vector3(-1f, 1f, 1f);  // clear at text
            var img = go.AddComponent<Image>();
            img.sprite = tabFadeSprite;
            // The colour tints the white ramp, and its alpha starts at 0. The fade stays invisible
            // until SetFade gives it an alpha.
            img.color = new Color(0.075f, 0.1f, 0.21f, 0f);
            img.raycastTarget = false;
            return img;
        }

        /// <summary>The strip index the nav menu points at for the current section.</summary>
        private int SelectedNavTab()
        {
            return RoomSections.IndexOf(RoomSections.MenuItemOf(CurrentSection));
        }

        /// <summary>Selection, the fade edges, and one-time reveal for the tab strip.</summary>
        private void UpdateTabsRow()
        {
            if (tabsRowRt == null || tabsViewportRt == null)
                return;
            float vw = tabsViewportRt.rect.width;
            float rw = tabsRowRt.rect.width;
            // Before layout has run, the rects have no size, so skip this call. The tabsReveal
            // request stays pending until the sizes are real.
            if (vw < 1f || rw < 1f)
                return;
            float pos = -tabsRowRt.anchoredPosition.x;
            if (tabsReveal)
            {
                tabsReveal = false;     // one reveal per selection — never fights manual scrolling
                int sel = SelectedNavTab();
                if (sel >= 0 && roomCategoryButtons != null
                    && sel < roomCategoryButtons.Length && roomCategoryButtons[sel] != null)
                {
                    RectTransform tr = (RectTransform)roomCategoryButtons[sel].transform;
                    var corners = new Vector3[4];
                    tr.GetWorldCorners(corners);
                    // Tab edges in row-local space, measured from the row's left edge so they
                    // compare directly with the scroll offset pos.
                    float tabL = tabsRowRt.InverseTransformPoint(corners[0]).x - tabsRowRt.rect.xMin;
                    float tabR = tabsRowRt.InverseTransformPoint(corners[2]).x - tabsRowRt.rect.xMin;
                    float np = pos;
                    // Keeps an 18 px margin between the selected tab and the viewport edge. For
                    // example, with vw 300, pos 0 and the tab spanning 320..380, np = 380 - 300 +
                    // 18 = 98.
                    if (tabL < pos + 18f) np = tabL - 18f;
                    else if (tabR > pos + vw - 18f) np = tabR - vw + 18f;
                    // Clamped to the scrollable range [0, rw - vw]. This never goes negative when
                    // the row is narrower than the viewport.
                    np = Mathf.Clamp(np, 0f, Mathf.Max(0f, rw - vw));
                    if (!Mathf.Approximately(np, pos))
                    {
                        tabsScrollRect.StopMovement();   // kill drag leftover so the reveal sticks
                        tabsRowRt.anchoredPosition = new Vector2(-np, 0f);
                        pos = np;
                    }
                }
            }
            float max = Mathf.Max(0f, rw - vw);
            // Each fade reaches full strength 20 px from its end of the scroll range. For example,
            // pos 10 gives a left alpha of 0.5. When the row fits the viewport, max is 0 and both
            // fades stay clear.
            SetFade(tabsFadeL, pos / 20f);
            SetFade(tabsFadeR, (max - pos) / 20f);
        }

        private static void SetFade(Image img, float a)
        {
            if (img == null) return;
            Color c = img.color;
            c.a = Mathf.Clamp01(a);
            img.color = c;
        }

        private void HighlightNavTabs()
        {
            // Let the next top-strip selection reveal its target once; scrolling then stays user-owned.
            tabsReveal = true;
            RoomSection current = CurrentSection;
            // Category buttons show their on state via GlassKit.SetTabOn.
            if (roomCategoryButtons != null)
                for (int i = 0; i < roomCategoryButtons.Length && i < NavSections.Length; i++)
                    GlassKit.SetTabOn(roomCategoryButtons[i], NavSections[i] == RoomSections.MenuItemOf(current));
            // Desktop: mirror the active tab in the section menu.
            SetSideMenuOn(current);
            UpdateTagFilterButton();
        }

        private string CategorySectionTitle()
        {
            // Any roomCategory without a case, 4 included, falls back to "Rooms".
            switch (roomCategory)
            {
                case 0: return "Players' rooms";
                case 1: return "Rising";
                case 2: return "Top this week";
                case 3: return "New";
                case 5: return "Saved";
                default: return "Rooms";
            }
        }

        /// <summary>True when the room has at least one of the selected tags. No selection = every room passes.</summary>
        private bool MatchesTagFilter(RoomData room)
        {
            if (!RoomSections.ShowsTagFilter(CurrentSection))
                return true;
            if (selectedTags.Count == 0)
                return true;
            // With tags selected, a room that has no tag list fails the filter.
            if (room?.tags == null)
                return false;
            foreach (var t in room.tags)
                if (!string.IsNullOrEmpty(t) && selectedTags.Contains(t))
                    return true;
            return false;
        }

        /// <summary>Button label: "All tags" | a single tag's label | "N tags".</summary>
        private void UpdateTagFilterLabel()
        {
            if (tagFilterLabel == null) return;
            // One entry → show the tag itself; several → a count.
            string only = null;
            // Takes whichever entry enumerates first. It is only used when exactly one tag is
            // selected.
            foreach (var t in selectedTags) { only = t; break; }
            tagFilterLabel.text = selectedTags.Count == 0
                ? "All tags"
                : selectedTags.Count == 1 ? SubTagLabel(only)
                : $"{selectedTags.Count} tags";
        }

        private void ToggleTagDropdown()
        {
            if (tagDropdown != null && tagDropdown.activeSelf)
            {
                CloseTagDropdown();
                return;
            }
            // The dropdown needs both the panel and the button rect before it can open.
            if (navPanelRt == null || tagFilterButtonRt == null)
                return;
            // The dropdown is built lazily on its first opening.
            if (tagDropdown == null)
                BuildTagDropdown();
            tagDropdown.SetActive(true);
            // Last sibling draws above the other children of the same parent.
            tagDropdown.transform.SetAsLastSibling();
        }

        private void CloseTagDropdown()
        {
            if (tagDropdown != null)
                tagDropdown.SetActive(false);
        }
    }
}
