/*
 * Builds and drives the Launches and Events zones of the navigator window, and sends rooms picked
 * from them to the join flow. Launch rows come in through LoadLaunches and are cached in
 * launchRows with a fetch time. PopulateLaunchesTab then filters them by the looking-for chip and
 * the search text and builds one row per launch with CreateLaunchRow. Clicking a row makes a small
 * RoomData and passes it to EnterRoom, which calls OnJoinRoom and closes the window, or shows the
 * error in the detail panel. The Events tab schedules events on the user's own rooms and lists
 * upcoming ones. Several public methods let tests open, search and read back the window as text.
 */
using System;
using System.Collections.Generic;
using NorsaVia.Room;
using NorsaVia.Network;
using NorsaVia.Player;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Events;

namespace NorsaVia.UI
{
    public partial class NavigatorUI : MonoBehaviour
    {
        /// <summary>Hand a room to the join flow, guarded against double submits.
        /// On failure the detail panel shows why.</summary>
        void EnterRoom(RoomData room)
        {
            // The checks run in order: null, a join already running, the room the user is in, then
            // a full room that CanEnterFull does not allow, which gets a toast with the current
            // count.
            if (room == null) return;
            if (joinInProgress) return;
            if (IsHere(room)) return; // you are already standing in it
            if (IsFull(room) && !CanEnterFull(room))
            {
                ShowDataToast($"This room is full ({PeopleShown(room)}/{room.max_players}). Try again in a moment.");
                return;
            }
            if (string.IsNullOrEmpty(room.id))
            {
                joinInProgress = false;
                Debug.LogWarning("[NavigatorUI] Refusing to join a room without an id.");
                return;
            }
            // The flag is set before OnJoinRoom runs, so a second click during the call returns at
            // the check above instead of starting a second join.
            joinInProgress = true;
            PopulateDetailPanel();
            try
            {
                // The handlers run synchronously in this try block, so an exception from any of
                // them lands in the catch below. The window closes only when the call returns
                // normally.
                OnJoinRoom?.Invoke(room);
                joinInProgress = false;
                Close();
            }
            catch (Exception e)
            {
                joinInProgress = false;
                // On failure the room is made the selection again and the panel is rebuilt, so the
                // error note added next sits under that room's details and is not erased by a
                // later rebuild in this method.
                selectedRoom = room;
                PopulateDetailPanel();
                var note = GlassStyle.Text(detailContent, $"Could not join “{room.name}”: {e.Message}", GlassStyle.Role.Small, GlassKit.ErrorText).gameObject.AddComponent<LayoutElement>();
                note.preferredHeight = 34f;
                Debug.LogException(e);
            }
        }

        // ── Launches ─────────────────

        /// <summary>Test hook: open straight onto the Launches tab.</summary>
        public void OpenOnLaunchesForTest()
        {
            if (!isOpen) Open();
            SelectSection(RoomSection.Launches);
        }

        /// <summary>Test/debug hook: open the window straight onto a
        /// zone by its visible label (case-insensitive). Returns "ok", or
        /// "unknown section" without selecting anything - and takes a sub-tab's
        /// label too.</summary>
        public string OpenSectionForTest(string name)
        {
            // Opens the window first if needed, so a test can call this from a closed state.
            if (!isOpen) Open();

            // Top-level sections are searched before the category sub-tabs, so a label that
            // appears in both lists selects the top-level one.
            var all = new List<RoomSection>(NavSections);
            all.AddRange(RoomSections.CategorySubs);
            foreach (var section in all)
            {
                if (string.Equals(RoomSections.Label(section), name, StringComparison.OrdinalIgnoreCase))
                {
                    SelectSection(section);
                    return "ok";
                }
            }

            return "unknown section";
        }

        /// <summary>Test/debug hook: set the search query, the way
        /// typing into the field does.</summary>
        public void SearchForTest(string text)
        {
            // Null is turned into an empty string, so passing null clears the query.
            if (searchInput != null) searchInput.text = text ?? "";
        }

        /// <summary>What the open window shows, as a test asked for it - the view,
        /// the layout, the badges, the window size and every list row's primary
        /// line, one per row.</summary>
        public string DescribeSectionForTest()
        {
            // The output is one header line, then a line for each visible text label with a known
            // name. For example, section=Launches layout=desktop tagButton=False badges=[...]
            // window=(600.0, 400.0) rows= is followed by "- My Launch" for a LaunchTitle and by an
            // indented line for each ExtraLine or SectionBlurb.
            var sb = new System.Text.StringBuilder();
            sb.Append("section=").Append(CurrentSection).Append(" layout=").Append(desktopLayout ? "desktop" : "phone");
            sb.Append(" tagButton=").Append(tagFilterButtonRt != null && tagFilterButtonRt.gameObject.activeInHierarchy);
            sb.Append(" badges=[").Append(BadgesForTest()).Append("]");
            sb.Append(" window=").Append(navPanelRt != null ? navPanelRt.rect.size.ToString() : "?").Append(" rows=");
            // Tab 1 reads the user's own list; any other tab reads the public list.
            var list = activeTab == 1 ? myListContent : publicListContent;
            if (list != null)
            {
                // Passing false skips inactive labels, so hidden rows do not appear in the output.
                foreach (var label in list.GetComponentsInChildren<TextMeshProUGUI>(false))
                {
                    var labelName = label.name;
                    if (labelName == "SectionTitle" || labelName == "SectionBlurb" || labelName == "RoomName" || labelName == "ExtraLine" || labelName == "LaunchTitle")
                    {
                        sb.Append(labelName == "SectionTitle" ? "\n# "
                            : labelName == "RoomName" || labelName == "LaunchTitle" ? "\n- " : "\n  ").Append(label.text);
                    }
                }
            }
            return sb.ToString();
        }

        /// <summary>Test hook: the launch rows as last fetched.</summary>
        public SupabaseClient.LaunchRow[] LaunchRowsForTest => launchRows;

        /// <summary>Repaint the Launches list when it is the one showing.</summary>
        void RepaintLaunches()
        {
            // Nothing is repainted unless the window is open, the public tab (activeTab 0) is
            // showing, roomCategory is 6 and the public list exists. A fetch that finishes in the
            // background therefore never rebuilds a list the user is not looking at.
            if (!isOpen || activeTab != 0 || roomCategory != 6 || publicListContent == null) return;
            PopulateRoomList(publicListContent, publicRooms, false);
        }

        /// <summary>Fetch the launches - today and this week together - and repaint.
        /// Idempotent: a re-fetch just replaces the rows.</summary>
        void LoadLaunches()
        {
            var supa = SupabaseClient.Instance;
            // The launchesLoading flag stops overlapping requests. A call made while a fetch is
            // running is dropped, not queued.
            if (supa == null || !supa.IsConfigured || launchesLoading) return;
            launchesLoading = true;
            supa.GetLaunches(rows =>
                {
                    launchesLoading = false;
                    launchRows = rows;
                    // This timestamp is what PopulateLaunchesTab compares against when deciding
                    // whether to fetch again.
                    launchRowsAt = Time.unscaledTime;
                    launchesError = null;
                    RefreshSideBadges();
                    RepaintLaunches();
                    RepaintSections();
                },
                error =>
                {
                    launchesLoading = false;
                    // An empty array, not null, means the tab shows "no launches" instead of
                    // "Loading" forever. Setting the timestamp holds off another automatic fetch
                    // for 30 seconds.
                    launchRows = new SupabaseClient.LaunchRow[0];
                    launchRowsAt = Time.unscaledTime;
                    launchesError = error ?? "error";
                    Debug.LogWarning($"[Launches] Could not load: {error}");
                    // No list and nowhere to be - drop the zone rather than paint an empty one.
                    SetSectionAvailable(RoomSection.Launches, false);
                    // Any selection still pointing at category 6 is moved to 8, so the now
                    // unavailable zone is not left selected.
                    if (categoriesSub == 6) categoriesSub = 8;
                    if (roomCategory == 6) roomCategory = 8;
                    HighlightNavTabs();
                    if (isOpen && activeTab == 0 && publicListContent != null)
                        PopulateRoomList(publicListContent, publicRooms, false);
                });
        }

        /// <summary>
        /// Paints the Launches list into content: the filter chips, the gallery room card when
        /// nothing is searched or filtered, then today's and this week's launches, or a note when
        /// none match.
        /// </summary>
        void PopulateLaunchesTab(RectTransform content)
        {
            var supa = SupabaseClient.Instance;
            if (supa == null || !supa.IsConfigured)
            {
                ListNote(content, "Connect to see launches.", GlassKit.Muted);
                return;
            }
            // Refresh on entry when the last fetch is older than 30 seconds.
            if (Time.unscaledTime - launchRowsAt > 30f && !launchesLoading) LoadLaunches();

            // launchRows is null only before the first fetch finishes. The error path stores an
            // empty array.
            if (launchRows == null)
            {
                ListNote(content, "Loading launches…", GlassKit.Muted);
                return;
            }

            // The "Looking for" strip is an additive filter over the launch list.
            GlassKit.Spacer(content, 6f);
            var chips = GlassKit.WrapRow(content, "LookingForChips");
            // The heading is never broken across lines; its width is measured
            // against the font.
            var lfHead = GlassKit.CapsLabel(chips, "Looking for", 11f);
            lfHead.textWrappingMode = TextWrappingModes.NoWrap;
            lfHead.alignment = TextAlignmentOptions.MidlineLeft;
            var lfHeadEl = lfHead.gameObject.AddComponent<LayoutElement>();
            // The heading width is fixed to its measured text width plus 4 pixels. With wrapping
            // off, this keeps the wrap row from squeezing the label.
            lfHeadEl.minWidth = lfHeadEl.preferredWidth = Mathf.Ceil(lfHead.GetPreferredValues(lfHead.text).x) + 4f;
            lfHeadEl.minHeight = lfHeadEl.preferredHeight = 24f;
            // These captions are paired by index with SupabaseClient.LookingForKinds. The first
            // string in each kind entry is the key stored in launchFilter.
            var lfLabels = new[] { "Customers", "Co-founder", "Mentor", "Hiring" };
            for (var i = 0; i < SupabaseClient.LookingForKinds.Length; i++)
            {
                var kind = SupabaseClient.LookingForKinds[i][0];
                var (chipGo, chipImg, _) = GlassKit.Tag(chips, lfLabels[i], launchFilter == kind, 24f, 12f, 9f);
                chipGo.name = "Filter_" + kind;
                chipImg.raycastTarget = true;
                var chipButton = chipGo.AddComponent<Button>();
                chipButton.targetGraphic = chipImg;
                chipButton.transition = Selectable.Transition.None;
                chipButton.onClick.AddListener(() =>
                {
                    // Only one filter is active at a time. Clicking the active chip clears it, and
                    // clicking another chip replaces it. The whole list is then rebuilt so the
                    // chip highlights and the rows match the new filter.
                    launchFilter = launchFilter == kind ? null : kind;
                    PopulateRoomList(publicListContent, publicRooms, false);
                });
            }
            // The wrap width is the content width minus 40, but at least 200. A 400-pixel list
            // wraps at 360; a 180-pixel list wraps at 200.
            GlassKit.WrapLayout(chips, Mathf.Max(200f, content.rect.width - 40f), 5f, 5f);
            var lfEl = chips.GetComponent<LayoutElement>();
            if (lfEl != null) lfEl.flexibleWidth = 1f;
            GlassKit.Spacer(content, 2f);

            // The gallery room leads the list when nothing is searched or filtered.
            if (publicRooms != null && string.IsNullOrEmpty(searchText) && launchFilter == null)
            {
                // Only the first gallery room found is shown; the loop stops at it.
                foreach (var r in publicRooms)
                {
                    if (r != null && RoomSections.IsGalleryRoom(r))
                    {
                        CreateRoomCard(content, r);
                        break;
                    }
                }
            }

            // Today's launches come first; everything from this week is below -
            // each phase grouped into its own band.
            var today = new List<SupabaseClient.LaunchRow>();
            var thisWeek = new List<SupabaseClient.LaunchRow>();
            foreach (var l in launchRows)
            {
                if (l == null) continue;
                // A missing looking_for array counts as empty, so a launch with no array is
                // dropped whenever a filter is set.
                if (launchFilter != null && Array.IndexOf(l.looking_for ?? new string[0], launchFilter) < 0) continue;
                // The title, room name and owner name are lower-cased before the substring test,
                // and searchText is used as stored. A row is kept if any one of the three fields
                // contains the search text.
                if (!string.IsNullOrEmpty(searchText) &&
                    !(l.title ?? "").ToLowerInvariant().Contains(searchText) &&
                    !(l.room_name ?? "").ToLowerInvariant().Contains(searchText) &&
                    !(l.owner_name ?? "").ToLowerInvariant().Contains(searchText)) continue;
                (l.phase == "today" ? today : thisWeek).Add(l);
            }
            if (today.Count > 0)
            {
                GlassKit.SecLabel(content, "Launching today", 10f, 8f);
                foreach (var l in today) CreateLaunchRow(content, l);
            }
            if (thisWeek.Count > 0)
            {
                GlassKit.SecLabel(content, "Launched this week", 10f, 8f);
                foreach (var l in thisWeek) CreateLaunchRow(content, l);
            }
            // This returns before FadeInStaggered, so the empty note is not animated.
            if (today.Count == 0 && thisWeek.Count == 0)
            {
                ListNote(content, launchFilter != null
                    ? "No launches are looking for this right now."
                    : "No launches yet. Set a launch day on your project and it shows up here.", GlassKit.Muted);
                return;
            }
            UIListMotion.FadeInStaggered(content);
        }

        /// <summary>
        /// Builds one clickable launch row: a room picture, a text column with the title, a status
        /// line and an optional looking-for line, and a numbers column on the right.
        /// </summary>
        void CreateLaunchRow(RectTransform parent, SupabaseClient.LaunchRow launch)
        {
            var go = new GameObject("LaunchRow", typeof(RectTransform));
            go.transform.SetParent(parent, false);

            var img = go.AddComponent<Image>();
            img.sprite = GlassKit.ChipSprite;
            img.type = Image.Type.Sliced;

            var hasLookingFor = launch.looking_for != null && launch.looking_for.Length > 0;
            var le = go.AddComponent<LayoutElement>();
            // The extra 16 pixels matches the height of the looking-for line added below, so rows
            // with that line are taller than rows without it.
            le.minHeight = le.preferredHeight = RoomRowHeight + (hasLookingFor ? 16f : 0f);
            le.flexibleWidth = 1f;

            var hlg = go.AddComponent<HorizontalLayoutGroup>();
            hlg.padding = new RectOffset(8, 8, 6, 6);
            hlg.spacing = 10f;
            hlg.childAlignment = TextAnchor.MiddleLeft;
            hlg.childControlWidth = true;
            hlg.childControlHeight = true;
            hlg.childForceExpandWidth = false;
            hlg.childForceExpandHeight = false;

            // A minimal RoomData is built from the launch. It has only an id, a name and a
            // thumbnail, which is all the picture, palette and EnterRoom use here.
            var room = new RoomData { id = launch.room_id, name = launch.room_name, thumbnail_url = launch.thumbnail_url };
            var pic = GlassKit.Picture(go.transform, 56f, 40f, 7, RoomPalette(room)).Item1;
            pic.name = "RoomPic";
            LoadRoomThumbnail(pic, room);
            var picEl = pic.AddComponent<LayoutElement>();
            picEl.minWidth = picEl.preferredWidth = 56f;
            picEl.minHeight = picEl.preferredHeight = 40f;

            var textGo = new GameObject("Text", typeof(RectTransform));
            textGo.transform.SetParent(go.transform, false);
            var flex = textGo.AddComponent<LayoutElement>();
            flex.flexibleWidth = 1f;
            flex.minWidth = 40f;
            // Title + description, plus the looking-for band.
            flex.preferredHeight = 44f + (hasLookingFor ? 16f : 0f);
            var vlg = textGo.AddComponent<VerticalLayoutGroup>();
            vlg.spacing = 1f;
            vlg.childAlignment = TextAnchor.MiddleLeft;
            vlg.childControlWidth = true;
            vlg.childControlHeight = true;
            vlg.childForceExpandWidth = true;
            vlg.childForceExpandHeight = false;

            var nameRow = new GameObject("NameRow", typeof(RectTransform));
            nameRow.transform.SetParent(textGo.transform, false);
            var nameRowHlg = CafeCanvasUI.AddHorizontalLayout(nameRow, 6f, true, true);
            nameRowHlg.childControlWidth = true;
            nameRowHlg.childForceExpandWidth = false;
            nameRowHlg.childForceExpandHeight = false;
            nameRowHlg.childAlignment = TextAnchor.MiddleLeft;
            nameRow.AddComponent<LayoutElement>().preferredHeight = 20f;

            // The launch name reads as the row's heading, and the description
            // takes the small secondary-label role.
            var name = GlassStyle.Text(nameRow.transform, launch.title, GlassStyle.Role.H3);
            name.textWrappingMode = TextWrappingModes.NoWrap;
            name.overflowMode = TextOverflowModes.Ellipsis;
            var nameEl = name.gameObject.AddComponent<LayoutElement>();
            nameEl.flexibleWidth = 1f;
            nameEl.minWidth = 20f;
            nameEl.preferredHeight = 18f;
            // The object is named LaunchTitle so that DescribeSectionForTest lists it as a row
            // heading.
            name.gameObject.name = "LaunchTitle";
            // Live launches begin with a dot drawn in the error color through a rich-text color
            // tag, which is why richText is turned on for this label.
            var liveTag = launch.live
                ? $"<color=#{ColorUtility.ToHtmlStringRGB(GlassKit.ErrorText)}>●</color> Live · "
                : "";
            var ownerTag = string.IsNullOrEmpty(launch.owner_name) ? "" : $" · by {launch.owner_name}";
            var desc = GlassStyle.Text(textGo.transform, liveTag + launch.room_name + ownerTag, GlassStyle.Role.Small);
            desc.richText = true;
            desc.textWrappingMode = TextWrappingModes.NoWrap;
            desc.overflowMode = TextOverflowModes.Ellipsis;
            var descEl = desc.gameObject.AddComponent<LayoutElement>();
            descEl.preferredHeight = 16f;
            if (hasLookingFor)
            {
                var labels = new List<string>();
                foreach (var kind in launch.looking_for) labels.Add(SupabaseClient.LookingForLabel(kind));
                var lf = GlassStyle.Text(textGo.transform, "Looking for: " + string.Join(", ", labels),
                    GlassStyle.Role.Small, GlassKit.AmberHover);
                lf.gameObject.name = "LookingFor";
                lf.textWrappingMode = TextWrappingModes.NoWrap;
                lf.overflowMode = TextOverflowModes.Ellipsis;
                lf.gameObject.AddComponent<LayoutElement>().preferredHeight = 16f;
            }

            // The numbers column at the right of the row: supports and people.
            var numCol = new GameObject("Numbers", typeof(RectTransform)).transform;
            numCol.SetParent(go.transform, false);
            var numVlg = numCol.gameObject.AddComponent<VerticalLayoutGroup>();
            numVlg.spacing = 1f;
            numVlg.childAlignment = TextAnchor.MiddleRight;
            numVlg.childControlWidth = true;
            numVlg.childControlHeight = true;
            numVlg.childForceExpandWidth = false;
            numVlg.childForceExpandHeight = false;
            var numEl = numCol.gameObject.AddComponent<LayoutElement>();
            numEl.minWidth = numEl.preferredWidth = 46f;
            numEl.preferredHeight = 38f;

            // One number in the column: its icon, its caption, and a tooltip that
            // says what the number means.
            void Num(string caption, Action<Transform> build, string tip, Color color, string tipValue = null)
            {
                // The seat is created with empty text; SeatNumber then looks up its number label
                // inside the group.
                var n = CafeCanvasUI.AddIconTextSeat(build, null, (int)GlassKit.Control,
                    color: color, text: "", textColor: color, textSize: GlassStyle.Micro + 1, textBold: false);
                var group2 = n.Item1.transform;
                var value = SeatNumber(group2);
                var tw = value.GetPreferredValues(value.text).x;
                n.Item2.rectTransform.anchoredPosition =
                    UiConst.ChromeCurve.FooterLabelAt(GlassKit.Micro, GlassKit.Space);
                var sub = CafeCanvasUI.AddLabel(group2, (int)GlassKit.Control, caption, (int)GlassKit.Icon - 2, color);
                sub.alignment = TextAlignmentOptions.Top;
                var subEl = sub.GetComponent<LayoutElement>();
                var sw = sub.GetPreferredValues(caption).x;
                subEl.minWidth = subEl.preferredWidth = sw;
                // The seat is the widest of the number and its caption; narrow
                // glyphs shift the caption's start so it stays inside.
                var dim = Mathf.Max(tw, sw);
                bool OnLine(string t) { for (var i = 0; i < NarrowGlyphs.Length; i++) if (t.IndexOf(NarrowGlyphs[i]) >= 0) return true; return false; }
                bool tightN = OnLine(value.text), tightS = OnLine(sub.text);
                var indentOff = tightN != tightS
                    ? (tightN ? (tw - dim) * 0.5f + tw * NarrowGlyphInset : (sw - dim) * 0.5f) : 0f;
                // Only a leftward footer-label offset (a negative x) is subtracted back out. A
                // rightward offset counts as zero.
                var curveOff = UiConst.ChromeCurve.LabelStartAt(GlassKit.Micro, GlassKit.Space) - Mathf.Max(0f, -n.Item2.rectTransform.anchoredPosition.x);
                sub.rectTransform.anchoredPosition = new Vector2(dim - sw + indentOff - curveOff - UiConst.ChromeCurve.LabelNudgeL, 0);
                n.Item3.rectTransform.sizeDelta = new Vector2(dim, 0);
                StretchToCover(n.Item4, dim, dim);
                var root = n.Item1.GetComponent<RectTransform>();
                root.SetParent(numCol, false);
                root.localScale = Vector3.one;
                // The seat is moved under the numbers column and placed at these fixed offsets.
                // Item3 and Item4 are re-parented to the seat root so their positions are measured
                // from it.
                root.anchoredPosition3D = new Vector3(60f, 0, 0);
                n.Item3.rectTransform.SetParent(root, false);
                n.Item3.rectTransform.anchoredPosition = new Vector2(0, -2f * GlassKit.Space + 15f - 2f);
                n.Item4.rectTransform.SetParent(root, false);
                n.Item4.rectTransform.anchoredPosition = new Vector2(0, 3f + 1f - 2f);
                // Bind receives the number label, the tip string and the optional longer tipValue
                // sentence.
                root.gameObject.AddComponent<UITooltip>().Bind(value, tip, tipValue);
            }

            // A launch in the today phase counts only today's supports; any other phase counts the
            // total. For example, with supports_today 3 and supports_total 10, a today row shows 3
            // with the tooltip "3 supports today · 10 in all". A zero count is drawn in the muted
            // color.
            var supports = launch.phase == "today" ? launch.supports_today : launch.supports_total;
            Num("Supports", SupportIconBuild, supports.ToString(),
                supports > 0 ? GlassKit.AmberHover : GlassKit.Muted, launch.phase == "today"
                    ? $"{supports} supports today · {launch.supports_total} in all"
                    : $"{launch.supports_total} supports");
            Num("People", t => StretchToCover(CafeCanvasUI.AddUiImage(t, "people-icon"), (int)GlassKit.Control, (int)GlassKit.Control),
                launch.present_now.ToString(), GlassKit.Text,
                launch.present_now == 1 ? "1 person here now" : $"{launch.present_now} people here now");

            var btn = go.AddComponent<Button>();
            btn.targetGraphic = img;
            btn.transition = Selectable.Transition.SpriteSwap;
            // Hovering or pressing swaps the chip sprite for the hover sprite. There is no color
            // tint, and the renderer color is reset to white.
            btn.spriteState = new SpriteState { highlightedSprite = GlassKit.ChipHoverSprite, pressedSprite = GlassKit.ChipHoverSprite };
            img.canvasRenderer.SetColor(Color.white);
            UITooltip.Attach(go, launch.title);

            // The click goes through EnterRoom, so all its guards apply to the built RoomData,
            // including the double-submit guard and the check for the room the user is already in.
            btn.onClick.AddListener(() => EnterRoom(room));
        }

        /// <summary>Events tab: scheduling for your own rooms, then the upcoming
        /// events with how soon each starts and where.</summary>
        void PopulateEventsTab(RectTransform content)
        {
            GlassKit.SecLabel(content, "Upcoming events", 12f, 8f);

            if (myRooms != null && myRooms.Length > 0)
            {
                // The user's rooms are copied into eventRooms here, and ScheduleRoomEvent reads
                // this copy. Using eventRoomIndex modulo the length keeps the index in range even
                // after the room list shrinks. For example, index 5 with 3 rooms picks room 2.
                eventRooms = myRooms;
                ListNote(content, "Schedule for: " + eventRooms[eventRoomIndex % eventRooms.Length].name, GlassKit.Text);
                // Tapping cycles the scheduling target to the next of your own rooms.
                var (roomChip, _, _) = GlassKit.SecondaryButton(content, "Next room",
                    () => { eventRoomIndex = (eventRoomIndex + 1) % eventRooms.Length; PopulateRoomList(publicListContent, publicRooms, false); },
                    null, 28f);
                roomChip.AddComponent<LayoutElement>().preferredHeight = 28f;
                eventTitleInput = GlassKit.InputField(content, "Event title", 100).Item2;
                eventStartInput = GlassKit.InputField(content,
                    DateTime.UtcNow.AddHours(1).ToString("yyyy-MM-dd HH:mm 'UTC'"), 180).Item2;
                var (schedChip, _, _) = GlassKit.SecondaryButton(content, "Schedule event", ScheduleRoomEvent, null, 32f);
                schedChip.AddComponent<LayoutElement>().preferredHeight = 32f;
            }
            else
            {
                ListNote(content, "Create a room before scheduling an event.", GlassKit.Muted);
            }

            var supa = SupabaseClient.Instance;
            if (supa == null || !supa.IsConfigured)
            {
                // Without a configured client, the tab shows a single line built from the first
                // public room, or a connect note when there are no public rooms.
                if (publicRooms != null && publicRooms.Length > 0)
                    ListNote(content, publicRooms[0].name + " build night  ·  in 2h  ·  " + publicRooms[0].owner_name, GlassKit.Text);
                else
                    ListNote(content, "Connect to see events.", GlassKit.Muted);
                return;
            }

            // Rows are appended when the response arrives, after whatever was painted by then. No
            // error callback is given, so a failed request adds nothing.
            supa.GetUpcomingRoomEvents(events =>
            {
                // Checking for null also catches a content object destroyed by a rebuild before
                // the response arrived.
                if (content == null) return;
                foreach (var ev in events)
                {
                    // Start times that fail to parse are skipped. ToUniversalTime treats a parsed
                    // time with no zone as local time before subtracting the current UTC time.
                    if (!DateTime.TryParse(ev.starts_at, out var starts)) continue;
                    var room = publicRooms != null ? Array.Find(publicRooms, r => r != null && r.id == ev.room_id) : null;
                    var roomName = room != null ? room.name : "Room";
                    var minutes = (starts.ToUniversalTime() - DateTime.UtcNow).TotalMinutes;
                    // The time is shown as hours and minutes at 60 minutes or more, and as minutes
                    // below that. For example, 135 minutes shows "2h 15m" and 45 shows "45m". An
                    // event that has already started shows "0m".
                    var inWords = minutes >= 60
                        ? $"{(int)(minutes / 60)}h {(int)(minutes % 60)}m"
                        : $"{Math.Max(0, (int)minutes)}m";
                    var (rowGo, _, _) = GlassKit.ListRow(content, ev.title, "in " + inWords + " · " + roomName);
                    rowGo.GetComponent<LayoutElement>().preferredHeight = 40f;
                }
            }, null);
        }

        void ScheduleRoomEvent()
        {
            if (eventRooms == null || eventRooms.Length == 0 || eventTitleInput == null || eventStartInput == null) return;
            // Invariant culture with AssumeUniversal and AdjustToUniversal reads a time with no
            // zone as UTC and returns it in UTC. That makes the comparison with DateTime.UtcNow
            // valid. A time that is now or in the past is rejected, the same as unparsable text.
            if (!DateTime.TryParse(eventStartInput.text, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var startsAt)
                || startsAt <= DateTime.UtcNow)
            {
                errorMessage = "Enter a future event time.";
                PopulateRoomList(publicListContent, publicRooms, false);
                return;
            }
            var title = eventTitleInput.text.Trim();
            // An empty or whitespace-only title returns without setting any message.
            if (title.Length == 0) return;
            // The target room uses the same modulo index as the "Schedule for" line, so the room
            // saved is the one that was shown. If there is no client instance, nothing is sent.
            SupabaseClient.Instance?.CreateRoomEvent(
                eventRooms[eventRoomIndex % eventRooms.Length].id, title, startsAt,
                () => PopulateRoomList(publicListContent, publicRooms, false),
                err =>
                {
                    Debug.LogWarning($"[NavigatorUI] Event could not be saved: {err}");
                    // A sign-in problem gets its own message; every other error gets a generic
                    // retry message. In both cases the list is repainted so the message appears.
                    errorMessage = SessionRules.IsTokenUnusableError(err)
                        ? "Please sign in again."
                        : "Could not save the event. Please try again.";
                    PopulateRoomList(publicListContent, publicRooms, false);
                });
        }
    }
}
