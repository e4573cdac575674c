using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.Events;
using TMPro;
using NorsaVia.Network;
using NorsaVia.Room;
using NorsaVia.Core;
using NorsaVia.Platform;

namespace NorsaVia.UI
{
    /// <summary>
    /// Navigator UI - persistent panel that lets players switch between rooms.
    /// </summary>
    public partial class NavigatorUI : MonoBehaviour
    {
        /// <summary>Tag filter dropdown: one checkbox row per tag, anchored under the tag filter
        /// button; clicking outside the list closes it.</summary>
        private void BuildTagDropdown()
        {
            tagDropdown = new GameObject("TagDropdown", typeof(RectTransform));
            tagDropdown.transform.SetParent(navPanelRt, false);
            RectTransform tagRt = tagDropdown.GetComponent<RectTransform>();
            CafeCanvasUI.StretchFill(tagRt);

            var scrim = tagDropdown.AddComponent<Image>();
            scrim.sprite = CafeCanvasUI.WhiteSprite;
            scrim.color = new Color(0, 0, 0, 0f);

            var scrimBtn = tagDropdown.AddComponent<Button>();
            scrimBtn.transition = Selectable.Transition.None;
            scrimBtn.onClick.AddListener(CloseTagDropdown);

            Vector3[] corners = new Vector3[4];
            tagFilterButtonRt.GetWorldCorners(corners);
            Vector2 localBR = tagRt.InverseTransformPoint(corners[3]);

            var panel = new GameObject("List", typeof(RectTransform));
            panel.transform.SetParent(tagDropdown.transform, false);
            RectTransform panelRt = panel.GetComponent<RectTransform>();

            panelRt.anchorMax = new Vector2(0.5f, 0.5f);
            panelRt.anchorMin = new Vector2(0.5f, 0.5f);
            panelRt.pivot = new Vector2(1f, 1f);
            panelRt.anchoredPosition = localBR + new Vector2(0f, -6f);
            panelRt.sizeDelta = new Vector2(190f, tagFilters.Length * 21f + 12f);

            MidnightGlassUI.GlassFill(panelRt, 12, true);

            var list = panel.AddComponent<VerticalLayoutGroup>();
            list.padding = new RectOffset(6, 6, 6, 6);
            list.spacing = 0;
            list.childControlWidth = true;
            list.childControlHeight = true;
            list.childForceExpandWidth = true;
            list.childForceExpandHeight = false;
            var checks = new List<(string tag, Image box, GameObject check)>();
            for (int i = 0; i < tagFilters.Length; i++)
            {
                string tag = i == 0 ? null : tagFilters[i];
                var rowGo = new GameObject("TagRow_" + (tag ?? "all"), typeof(RectTransform));
                rowGo.transform.SetParent(panel.transform, false);
                var bg = rowGo.AddComponent<Image>();
                // See MakeChip: stateful Sliced pill - tint comes from the (idle / highlighted /
                // pressed) sprite, never from the shared baked outline sprite.
                bg.sprite = GlassKit.ClearSprite;
                bg.type = Image.Type.Sliced;
                var btn = rowGo.AddComponent<Button>();
                btn.targetGraphic = bg;
                btn.transition = Selectable.Transition.SpriteSwap;
                var states = new SpriteState();
                states.highlightedSprite = GlassKit.ChipSprite;
                states.pressedSprite = GlassKit.ChipHoverSprite;
                btn.spriteState = states;

                var rowLayout = rowGo.AddComponent<LayoutElement>();
                rowLayout.preferredHeight = 21f;
                var rowHLayout = (LayoutGroup)CafeCanvasUI.AddHorizontalLayout(rowGo, 8f, false, false);
                rowHLayout.padding = new RectOffset(8, 8, 0, 0);
                rowHLayout.childAlignment = TextAnchor.MiddleLeft;

                var boxGo = new GameObject("Box", typeof(RectTransform));
                boxGo.transform.SetParent(rowGo.transform, false);
                var box = boxGo.AddComponent<Image>();
                box.sprite = CafeCanvasUI.GetOrCreateSprite(
                    "glass.checkbox",
                    CafeUI.RoundedRect("glass.checkbox", CafeUI.SR(16), CafeUI.SR(16), CafeUI.SR(4), Color.white),
                    new Vector4(CafeUI.SR(5), CafeUI.SR(5), CafeUI.SR(5), CafeUI.SR(5)));
                box.type = Image.Type.Sliced;
                box.raycastTarget = false;
                var boxLayout = boxGo.AddComponent<LayoutElement>();
                boxLayout.minWidth = boxLayout.preferredWidth = 16f;
                boxLayout.minHeight = boxLayout.preferredHeight = 16f;

                var checkGo = UIIcons.Create(boxGo.transform, "check", 12f, (Color?)GlassKit.Ink).go;
                var crt = checkGo.GetComponent<RectTransform>();
                crt.anchorMax = crt.anchorMin = new Vector2(0.5f, 0.5f);
                var labelText = tag == null ? "All tags" : SubTagLabel(tag);
                if (labelText.Length > 0) labelText = char.ToUpperInvariant(labelText[0]) + labelText.Substring(1);
                var label = GlassKit.Label(rowGo.transform, labelText, 13f, (Color?)GlassKit.Text, GlassKit.Weight.Regular);
                label.textWrappingMode = TextWrappingModes.NoWrap;
                label.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;

                checks.Add((tag, box, checkGo));
                btn.onClick.AddListener(() => { Toggle(tag); });
            }
            UpdateTagCheckVisibility();
        }

        /// <summary>Clears a list's children: in play mode each child is deactivated and queued
        /// for Destroy, outside play mode it is destroyed immediately.</summary>
        private static void ClearChildren(RectTransform content)
        {
            for (int i = content.childCount - 1; i >= 0; i--)
            {
                var child = content.GetChild(i).gameObject;
                if (Application.isPlaying)
                {
                    child.SetActive(false);
                    UnityEngine.Object.Destroy(child);
                }
                else
                {
                    UnityEngine.Object.DestroyImmediate(child);
                }
            }
        }

        /// <summary>Live room-link lookup: called on every room-search edit. When the text holds a
        /// room link/code, resolve it against the backend (GetRoomBySlug) and cache the result so the
        /// list can show the room's card even when the backend's substring search wouldn't match the
        /// link text itself.</summary>
        private void LookUpPastedRoomLink(string typed)
        {
            string slug = AppLinks.ParseRoomSlug(typed);
            if (slug == pastedLinkSlug) return;
            pastedLinkSlug = slug;
            pastedLinkRoom = null;
            pastedLinkError = null;
            var client = SupabaseClient.Instance;
            if (slug == null || client == null || !client.IsConfigured) return;

            client.GetRoomBySlug(slug, (room) =>
            {
                if (pastedLinkSlug != slug) return; // user kept typing: this answer is stale
                pastedLinkRoom = room;
                if (activeTab == 0) PopulateRoomList(publicListContent, publicRooms);
            }, (err) =>
            {
                if (pastedLinkSlug != slug) return;
                pastedLinkError = "No room found for this link.";
                if (activeTab == 0) PopulateRoomList(publicListContent, publicRooms);
            });
        }

        /// <summary>Renders the pasted-link lookup outcome at the top of a search list.</summary>
        private void PopulatePastedLinkResult(RectTransform content)
        {
            ListNote(content, "Room from this link", GlassKit.Text);
            if (pastedLinkRoom != null && pastedLinkRoom.no_access)
                ListNote(content, "This room is invite-only, and you are not on its list.", GlassKit.Muted);
            else if (pastedLinkRoom != null)
                CreateRoomCard(content, pastedLinkRoom);
            else if (pastedLinkError != null)
                ListNote(content, pastedLinkError, GlassKit.Muted);
            else
                ListNote(content, "Looking up the room…", GlassKit.Muted);
        }

        /// <summary>Checks if a room matches the current search text (already trimmed + lowercased
        /// by the caller): name, host name, or tag substring.</summary>
        private bool MatchesSearch(RoomData room)
        {
            if (string.IsNullOrEmpty(searchText)) return true;
            if (room.name != null && room.name.ToLowerInvariant().Contains(searchText)) return true;
            if (room.owner_name != null && room.owner_name.ToLowerInvariant().Contains(searchText)) return true;
            if (room.tags != null)
            {
                foreach (string tag in room.tags)
                    if (tag != null && tag.ToLowerInvariant().Contains(searchText)) return true;
            }
            return false;
        }

        /// <summary>A small section note (loading / error / empty / search-empty) shared by both
        /// room lists.</summary>
        private static TextMeshProUGUI ListNote(RectTransform content, string text, Color color)
        {
            var label = GlassStyle.Text(content, text, GlassStyle.Role.Small, color);
            label.margin = new Vector4(8f, 4f, 8f, 4f);
            return label;
        }

        private void PopulateRoomList(RectTransform content, RoomData[] rooms, bool showDelete = false)
        {
            ClearChildren(content);
            // Searching replaces the current section with one result list.
            RoomSection section = showDelete ? RoomSection.MyRooms : RoomSections.SectionOf(roomCategory);
            if (!showDelete && string.IsNullOrEmpty(searchText)
                && roomCategory != 4 && roomCategory != 6)
                AddPaysChip(content);
            bool searching = !showDelete && !string.IsNullOrEmpty(searchText)
                             && roomCategory != 4 && roomCategory != 6;
            // A link/code in the search box resolves to exactly one room, so the looked-up room IS
            // the result: the section's own rows are a noise floor the user didn't ask for.
            if (searching && pastedLinkSlug != null) { PopulatePastedLinkResult(content); return; }
            AddSectionHeading(content, section, searching);
            if (!showDelete && paysOnly && !searching && !isLoading && roomCategory != 4 && roomCategory != 6)
            {
                PopulatePaysRooms(content);
                return;
            }
            if (isLoading)
            {
                ListNote(content, "Loading rooms…", GlassKit.Muted);
                return;
            }
            if (!showDelete && roomCategory == 4) { PopulateEventsTab(content); return; }
            if (!showDelete && roomCategory == 6) { PopulateLaunchesTab(content); return; }
            // Saved rooms render from the locally cached list.
            if (!showDelete && roomCategory == 5) { rooms = savedRooms; }
            // My rooms ("showDelete") and Saved rooms don't carry the server's online-first ordering,
            // so sort by live count here - ties keep the incoming order (saved date / server order).
            if (showDelete || roomCategory == 5)
                if (rooms != null)
                {
                    var listed = new List<RoomData>(rooms);
                    RoomSections.SortByPeopleKeepOrder(listed);
                    rooms = listed.ToArray();
                }

            if (!string.IsNullOrEmpty(errorMessage))
            {
                ListNote(content, errorMessage, GlassKit.ErrorText);
                // Offline/load error with nothing cached: give a direct way to try again.
                var retry = GlassKit.SecondaryButton(content, "Retry", () => RefreshRooms());
                var retryLayout = retry.go.AddComponent<LayoutElement>();
                retryLayout.preferredWidth = 80;
                retryLayout.preferredHeight = 30;
                return;
            }

            if (!showDelete && (searching || roomCategory == 7 || roomCategory == 8 || roomCategory == 9))
                { PopulateSectionRooms(content, section, searching); return; }

            var searchMatched = new List<RoomData>();   // rooms that pass the search, time and tag filters
            var featuredRooms = new List<RoomData>();   // the cafe's own rooms: cafe-owned, in a pinned order
            var now = DateTime.UtcNow;
            foreach (var room in rooms ?? new RoomData[0])
            {
                if (!showDelete && roomCategory != 5 && IsOfficialCafeRoom(room))
                {
                    if (MatchesSearch(room) && MatchesTagFilter(room))
                        featuredRooms.Add(room);
                    continue;
                }
                if (showDelete) { searchMatched.Add(room); continue; }
                if (!MatchesSearch(room)) continue;
                bool timeOk = true;
                if (!string.IsNullOrEmpty(room.created_at) && DateTime.TryParse(room.created_at, out var createdDt))
                {
                    var age = now - createdDt.ToUniversalTime();
                    if (roomCategory == 1) timeOk = age.TotalDays < 7;  // Rising: < 1 week
                    else if (roomCategory == 3) timeOk = age.TotalDays < 7; // Newest: < 1 week
                }
                // Popular tab = rooms with people in them, busiest first (heartbeat-fed present_now).
                if (!showDelete && roomCategory == 0 && string.IsNullOrEmpty(searchText))
                    timeOk &= room.present_now > 0; // empty rooms stay off the front page
                timeOk &= MatchesTagFilter(room);
                if (timeOk) searchMatched.Add(room);
            }

            if (roomCategory == 1) searchMatched.Sort((a, b) => b.score.CompareTo(a.score)); // Rising: by score
            else if (roomCategory == 2) searchMatched.Sort((a, b) => b.score.CompareTo(a.score)); // Hot: hot score
            else if (roomCategory == 3) searchMatched.Sort((a, b) => string.Compare(b.created_at, a.created_at, StringComparison.Ordinal)); // Newest first
            else if (roomCategory == 0) searchMatched.Sort((a, b) => b.present_now.CompareTo(a.present_now)); // Popular: busiest public rooms
            else if (roomCategory == 5) searchMatched.Sort((a, b) =>
                b.present_now != a.present_now ? b.present_now.CompareTo(a.present_now) // Saved rooms: who's HOME now
                                               : string.Compare(a.name, b.name, StringComparison.OrdinalIgnoreCase));

            // The cafe's own rooms in their fixed order.
            featuredRooms.Sort((a, b) => OfficialCafeRoomOrder(a.name).CompareTo(OfficialCafeRoomOrder(b.name)));

            // Popular: the cafe's own rooms busiest first, ties keep the pinned order.
            if (!showDelete && roomCategory == 0)
                featuredRooms.Sort((x, y) =>
                    x.present_now == y.present_now ? OfficialCafeRoomOrder(x.name).CompareTo(OfficialCafeRoomOrder(y.name))
                                                   : y.present_now.CompareTo(x.present_now));

            // Every other category floats rooms with people in them to the top, busiest first,
            // ahead of the pinned and the remaining rooms. My Rooms stays in the user's own order.
            if (!showDelete && roomCategory != 0)
            {
                var onlineNow = new List<RoomData>();
                foreach (var room in featuredRooms) if (room.present_now > 0) onlineNow.Add(room);
                foreach (var room in searchMatched) if (room.present_now > 0) onlineNow.Add(room);
                if (onlineNow.Count > 0)
                {
                    for (int i = 1; i < onlineNow.Count; i++) // insertion sort: busiest first
                    {
                        var key = onlineNow[i];
                        int j = i - 1;
                        for (; j >= 0 && onlineNow[j].present_now < key.present_now; j--) onlineNow[j + 1] = onlineNow[j];
                        onlineNow[j + 1] = key;
                    }
                    featuredRooms.RemoveAll((r) => r.present_now > 0);
                    searchMatched.RemoveAll((r) => r.present_now > 0);
                    GlassKit.SecLabel(content, "People here now", 12f, 8f);
                    foreach (var room in onlineNow) CreateRoomCard(content, room);
                    if (featuredRooms.Count == 0 && searchMatched.Count == 0) return;
                    if (featuredRooms.Count > 0) { GlassKit.SecLabel(content, "Public rooms", 10f, 8f); foreach (var room in featuredRooms) CreateRoomCard(content, room); }
                    if (searchMatched.Count > 0) { GlassKit.SecLabel(content, CategorySectionTitle(), 10f, 8f); foreach (var room in searchMatched) CreateRoomCard(content, room); }
                    return;
                }
            }

            if (!showDelete && featuredRooms.Count > 0)
            {
                GlassKit.SecLabel(content, "Public rooms", 12f, 8f);
                foreach (var room in featuredRooms) CreateRoomCard(content, room);
                if (searchMatched.Count > 0) GlassKit.SecLabel(content, CategorySectionTitle(), 10f, 8f);
            }
            else if (!showDelete && searchMatched.Count > 0)
                GlassKit.SecLabel(content, CategorySectionTitle(), 12f, 8f);
            else if (showDelete) GlassKit.Spacer(content, 4f);
            if (searchMatched.Count == 0)
            {
                if (!showDelete && featuredRooms.Count > 0) return; // the cafe's own rooms above are the content
                if (showDelete)
                {
                    ListNote(content, "You haven't created any rooms yet.", GlassKit.Muted);
                    var create = GlassKit.SecondaryButton(content, "Create Your First Room", () => OpenCreateDialog(), GlassKit.Amber, 32f);
                    var createLayout = create.go.AddComponent<LayoutElement>();
                    createLayout.preferredWidth = createLayout.minWidth = Mathf.Max(200f, Mathf.Ceil(create.label.GetPreferredValues(create.label.text).x) + 28f);
                    createLayout.preferredHeight = 32f;
                }
                else if (roomCategory == 5 && selectedTags.Count == 0 && string.IsNullOrEmpty(searchText))
                    ListNote(content, "Rooms you save show up here.", GlassKit.Muted);
                else if (selectedTags.Count > 0 && string.IsNullOrEmpty(searchText))
                    ListNote(content, "No rooms with these tags.", GlassKit.Muted);
                else if (!string.IsNullOrEmpty(searchText))
                    ListNote(content, "No rooms match “" + searchText + "”.", GlassKit.Muted);
                else
                {
                    ListNote(content, "No rooms here yet — create one!", GlassKit.Muted);
                    var create = GlassKit.SecondaryButton(content, "Create Room", () => OpenCreateDialog(), GlassKit.Amber, 32f);
                    var createLayout = create.go.AddComponent<LayoutElement>();
                    createLayout.preferredWidth = createLayout.minWidth = Mathf.Max(160f, Mathf.Ceil(create.label.GetPreferredValues(create.label.text).x) + 28f);
                    createLayout.preferredHeight = 32f;
                }
                return;
            }

            foreach (var room in searchMatched)
            {
                CreateRoomCard(content, room, showDelete);
            }
            // One shared staggered fade-in for the freshly rebuilt room list.
            UIListMotion.FadeInStaggered(content);
        }

        /// <summary>The home screen's pinned "Pays beans" filter: on, the list shows only the rooms
        /// with a token reward. The chip counts the room requests on the cafe board.</summary>
        private void AddPaysChip(RectTransform content)
        {
            int pays = 0;
            foreach (var _ in CafeBoard.Rooms) pays++;

            var row = GlassKit.WrapRow(content, "PaysRow");
            var (chip, bg, label) = GlassKit.Tag(row,
                "Pays beans" + (pays > 0 ? " · " + pays : ""), paysOnly, 28, 12.5f);
            chip.name = "PaysChip";
            bg.raycastTarget = true;
            var btn = chip.AddComponent<Button>();
            btn.targetGraphic = bg;
            btn.transition = Selectable.Transition.None;
            btn.onClick.AddListener(() =>
            {
                paysOnly = !paysOnly;
                if (publicListContent != null) PopulateRoomList(publicListContent, publicRooms);
            });
            row.GetComponent<LayoutElement>().preferredHeight = 28f;
            GlassKit.WrapLayout(row, 300f);
            // The row keeps a fixed 32px height floor.
            var rowLayout = row.GetComponent<LayoutElement>();
            rowLayout.minHeight = rowLayout.preferredHeight = 32f;
            GlassKit.Spacer(content, 2f);
        }

        /// <summary>The pinned Pays beans view: rooms with a reward, highest reward first.</summary>
        private void PopulatePaysRooms(RectTransform content)
        {
            var pays = new List<RoomData>();
            if (publicRooms != null)
                foreach (var room in publicRooms)
                    if (room != null && CafeBoard.RoomReward(room.id) > 0) pays.Add(room);
            pays.Sort((a, b) => CafeBoard.RoomReward(b.id).CompareTo(CafeBoard.RoomReward(a.id)));
            if (pays.Count == 0)
            {
                ListNote(content, "No room pays for answers right now.", GlassKit.Muted);
                return;
            }
            foreach (var room in pays)
                CreateRoomCard(content, room);
            UIListMotion.FadeInStaggered(content);
        }

        /// <summary>Optional subtabs + title + blurb for named room sections.</summary>
        private void AddSectionHeading(RectTransform content, RoomSection section, bool searching)
        {
            subTabButtons = null;
            subTabSections.Clear();
            if (RoomSections.IsCategorySub(section) && !searching) // search replaces every section, so the strip steps back
            {
                foreach (var sub in RoomSections.CategorySubs)
                    if (sub != RoomSection.Launches || launchesAvailable) subTabSections.Add(sub);
                // Plain text tabs.
                var subLabels = new string[subTabSections.Count];
                for (int i = 0; i < subLabels.Length; i++)
                    subLabels[i] = RoomSections.Label(subTabSections[i]);
                var (subRow, subBtns) = GlassKit.TextTabs(content, subLabels,
                    (idx) => SelectCategorySub(RoomSections.Category(subTabSections[idx])));
                subRow.name = "CategoryTabs";
                subRow.GetComponent<HorizontalLayoutGroup>().padding = new RectOffset(8, 8, 4, 0);
                subRow.AddComponent<LayoutElement>().preferredHeight = 29f;
                subTabButtons = subBtns;
                for (int i = 0; i < subBtns.Length; i++) GlassKit.SetTextTabOn(subBtns[i], subTabSections[i] == section);
                RefreshSubTabLabels();
                GlassKit.Spacer(content, 2f);
            }
            string title = searching ? "Search results" : RoomSections.Title(section);
            string blurb = searching ? "Rooms matching “" + searchText + "” in every section." : RoomSections.Blurb(section);
            var hTitle = GlassStyle.Text(content, title, GlassStyle.Role.H2, null);
            hTitle.name = "SectionTitle";
            hTitle.textWrappingMode = TextWrappingModes.NoWrap;
            hTitle.overflowMode = TextOverflowModes.Ellipsis;
            hTitle.margin = new Vector4(8f, 8f, 8f, 0f);
            var hBlurb = GlassStyle.Text(content, blurb, GlassStyle.Role.Small, GlassKit.Muted);
            hBlurb.name = "SectionBlurb";
            hBlurb.margin = new Vector4(8f, 2f, 8f, 6f);
        }

        /// <summary>
        /// Repaint the public list over the already-fetched <c>publicRooms</c> when it shows
        /// one of the named sections (Community, Cafe, Our world) or search results, and only
        /// while the navigator is open on the Rooms tab with no create dialog up.
        /// </summary>
        private void RepaintSections()
        {
            if (!isOpen || activeTab != 0 || publicListContent == null || createDialog != null) return;
            if (roomCategory == 7 || roomCategory == 8 || roomCategory == 9 || !string.IsNullOrEmpty(searchText))
                PopulateRoomList(publicListContent, publicRooms);
        }

        /// <summary>Asks the news feed, at most 12 rooms per call, whether each of the cafe's own
        /// rooms carries news anchors; rooms that do are remembered as news rooms.</summary>
        private void LoadNewsAnchors()
        {
            if (publicRooms == null) return;
            int asked = 0;
            foreach (var room in publicRooms)
            {
                if (room == null || string.IsNullOrEmpty(room.id) || !IsOfficialCafeRoom(room)
                    || RoomSections.IsNewsRoom(room, null) || newsAnchorChecked.Contains(room.id)) continue;
                if (++asked > 12) break;
                newsAnchorChecked.Add(room.id);
                string id = room.id;
                NewsFeed.ReadAnchors(id, (anchors) =>
                {
                    if (anchors == null || anchors.Length == 0) return;
                    newsAnchorRoomIds.Add(id);
                    RepaintSections();
                });
            }
        }

        /// <summary>Fetches the latest headline of every news room, at most once a minute per room.</summary>
        private void LoadNewsHeadlines()
        {
            var client = SupabaseClient.Instance;
            if (client == null || !client.IsConfigured || publicRooms == null) return;
            foreach (var room in publicRooms)
            {
                if (room == null || string.IsNullOrEmpty(room.id) || !RoomSections.IsNewsRoom(room, newsAnchorRoomIds)
                    || newsHeadlineLoading.Contains(room.id)) continue;
                if (newsHeadlineAt.TryGetValue(room.id, out float fetchedAt) && Time.unscaledTime - fetchedAt < 60f) continue;
                newsHeadlineLoading.Add(room.id);
                string id = room.id;
                client.RawRpc("room_feed_latest", "{\"p_room\":\"" + id + "\",\"p_limit\":1}", (json) =>
                {
                    newsHeadlineLoading.Remove(id);
                    newsHeadlineAt[id] = Time.unscaledTime;
                    var items = NewsFeed.ParseItems(json);
                    newsHeadlines[id] = items.Length != 0 ? RoomSections.HeadlineLine(items[0].source, items[0].title, 80) : "";
                    RepaintSections();
                }, (err) =>
                {
                    newsHeadlineLoading.Remove(id);
                    newsHeadlineAt[id] = Time.unscaledTime;
                    newsHeadlines[id] = "";
                });
            }
        }

        /// <summary>The cached latest headline for a room, or null when it has none.</summary>
        private string HeadlineFor(RoomData room)
        {
            if (room == null || string.IsNullOrEmpty(room.id)
                || !newsHeadlines.TryGetValue(room.id, out string headline) || string.IsNullOrEmpty(headline))
                return null;
            return "Latest: " + headline;
        }
    }
}
