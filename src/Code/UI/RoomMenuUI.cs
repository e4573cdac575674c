/*
 * Builds and drives the room tool rail at the right edge of the screen, plus a single "Room"
 * button with a pop-up list that replaces the rail in compact mode. Start creates one Entry per
 * tool, and each Entry holds lambdas that decide its visibility, highlight, badge count and
 * action. Each frame, Update first checks for a room change (refetching surveys and the feedback
 * summary and polling on a timer) and handles closing the phone list. At most every 0.25 s, Tick
 * reruns every lambda and shows, hides, highlights, badges and resizes the views to match. Setting
 * nextTick to 0 forces a Tick on the next frame, and clicks, room changes and survey events all do
 * this.
 */
using System;
using System.Collections.Generic;
using System.Text;
using NorsaVia.Furniture;
using NorsaVia.Network;
using NorsaVia.Room;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using static NorsaVia.UI.CafeCanvasUI;
using static NorsaVia.UI.GlassKit;

namespace NorsaVia.UI
{
    /// <summary>The nav rail for room time: every tool a room actually has — visiting
    /// or owning — as one square button on a thin vertical pill at the screen's right
    /// edge. Highlightable, tooltipped, with its own badges.
    ///
    /// The set is COMPUTED, not hardcoded: each tool declares its membership predicate
    /// — what's actually present in the current room, for whoever's visiting — recomputed
    /// every quarter second and force-refreshed on room change.</summary>
    public class RoomMenuUI : MonoBehaviour
    {
        /// <summary>
        /// ToolSize is the side of each square button. The rail width is one button plus padding on
        /// both sides: 44 + 2 × 6 = 56.
        /// </summary>
        private const float ToolSize = 44f, ToolGap = 4f, PillPad = 6f, RailW = 56f;
        private readonly List<Entry> entries = new List<Entry>();
        private RectTransform pillRt, listRt;
        private GameObject pillGo;
        private GameObject phoneBtn;
        private RectTransform phoneBtnRt;
        private Image phoneCnt;
        private GameObject phonePanel;
        private bool phoneOpen;
        private bool built, compact;
        /// <summary>
        /// Both are Time.unscaledTime stamps. nextTick gates Tick and nextPoll gates the survey
        /// refresh in WatchRoom.
        /// </summary>
        private float nextTick, nextPoll;
        /// <summary>
        /// The room id last seen by WatchRoom. A difference from CurrentRoomId() is what counts as
        /// a room change.
        /// </summary>
        private string watchedRoom;
        private CafeBoard.RoomFeedback feedbackInfo;
        private string feedbackRoom;   // which room feedbackInfo is about
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only if it still points here, so the static
        /// accessors read whichever instance is live.
        /// </summary>
        private static RoomMenuUI instance;

        // The "About" tool's on-screen rect for RoomInfoUI's anchored popover; null while
        // hidden. A private static rather than a public field, so nothing can poke it.
        private static RectTransform aboutRect;
        /// <summary>
        /// Tick writes this. In compact mode it holds the phone button's rect, so the popover
        /// anchors to whichever control is on screen.
        /// </summary>
        public static RectTransform AboutButtonRect => aboutRect;
        /// <summary>The visited room's one paid feedback summary (CafeBoard), null when
        /// there is none — the "Give feedback" tool's own visibility predicate.</summary>
        public static CafeBoard.RoomFeedback FeedbackInfo =>
            instance != null && instance.feedbackRoom == CurrentRoomId() ? instance.feedbackInfo : null;
        /// <summary>
        /// Looks up the GameManager on each call and returns null when there is none or no room is
        /// loaded.
        /// </summary>
        private static string CurrentRoomId()
        {
            var gm = SceneFind.First<GameManager>();
            return gm != null && gm.CurrentRoomData != null ? gm.CurrentRoomData.id : null;
        }
        private void Awake() => instance = this;

        private void OnDestroy()
        {
            if (instance == this) instance = null;
        }

        /// <summary>
        /// Order matters: the rail creates one button per entry, so BuildEntries must come first.
        /// built is set last so Update and ApplyMode do nothing until every view exists.
        /// </summary>
        private void Start()
        {
            StretchFill(GetComponent<RectTransform>());
            BuildEntries();
            BuildRail();
            BuildPhoneButton();
            built = true;
            PhoneLayout.Watch(gameObject, ApplyMode);
            Surveys.RoomChanged += OnSurveysChanged;
        }

        private void OnEnable()
        {
        }

        private void OnDisable()
        {
            Surveys.RoomChanged -= OnSurveysChanged;
        }

        /// <summary>Rebadge at once — the posted poll/survey arrives over the wire, which
        /// would otherwise show up a quarter-second late.</summary>
        private void OnSurveysChanged() => nextTick = 0f;

        // ---------- what's actually here ----------

        private static GameManager Gm => SceneFind.First<GameManager>();
        /// <summary>
        /// Each of these helpers does a fresh scene lookup, so every predicate reads the current
        /// room rather than a cached one.
        /// </summary>
        private static RoomData Room_ => Gm != null ? Gm.CurrentRoomData : null;
        private static bool HasRoom => Room_ != null && !string.IsNullOrEmpty(Room_.id);
        private static bool Owner => HasRoom && RoomInfoUI.IsOwnerOf(Room_);
        private static bool CanEdit => HasRoom && RoomInfoUI.CanEditRoom(Room_);

        /// <summary>
        /// The order of the Add calls is the order of the tools from top to bottom, both on the
        /// rail and in the phone list.
        /// </summary>
        private void BuildEntries()
        {
            // About; newest signups (owners only) and the host's reports card badge it.
            entries.Add(new Entry { id = "about", icon = "home", label = "About this room",
                visible = () => HasRoom,
                isOpen = () => SceneFind.First<RoomInfoUI>()?.MenuOpen ?? false,
                action = () => SceneFind.First<RoomInfoUI>()?.ToggleMenu(),
                count = () => Owner ? QABoardUI.NewForHost
                    + (AwayReportCardUI.HasUnreadReport ? 1 : 0) : 0 });
            // VotesBadge is passed as a method group, so it runs on every Tick.
            entries.Add(new Entry { id = "votes", icon = "check", label = "Votes & surveys",
                visible = () => HasRoom,
                isOpen = () => SceneFind.First<RoomVotesUI>()?.IsOpen ?? false,
                action = () => SceneFind.First<RoomVotesUI>()?.Toggle(),
                count = VotesBadge });
            // HasRoom comes first so Room_.id is never read on a null room. The tool appears only
            // after this visitor's feedback summary has arrived for this same room, and only if it
            // does not mark them as owner.
            entries.Add(new Entry { id = "feedback", icon = "kit-msg", label = "Give feedback",
                visible = () => HasRoom && !Owner && feedbackRoom == Room_.id && feedbackInfo != null && !feedbackInfo.is_owner,
                isOpen = () => SceneFind.First<FeedbackRoomUI>()?.FormOpen ?? false,
                action = () =>
                {
                    // The room is read once into a local so the id passed on cannot change between
                    // the check and the call. The summary is passed only if it belongs to that
                    // room.
                    var room = Room_; if (room == null) return;
                    SceneFind.First<FeedbackRoomUI>()?.OpenForm(room.id,
                        feedbackRoom == room.id ? feedbackInfo : null);
                } });
            // Owner already implies HasRoom, so Room_.id is safe here. Owners see this tool once
            // the summary for their room has loaded.
            entries.Add(new Entry { id = "payfeedback", icon = "bean", label = "Pay for feedback",
                visible = () => Owner && feedbackRoom == Room_.id && feedbackInfo != null,
                isOpen = () => SceneFind.First<ProjectCardUI>()?.FeedbackTabOpen ?? false,
                action = () => SceneFind.First<ProjectCardUI>()?.OpenFeedbackTab() });
            entries.Add(new Entry { id = "build", icon = "kit-sofa", label = "Build",
                visible = () => CanEdit,
                isOpen = () => SceneFind.First<InventoryUI>()?.IsOpen ?? false,
                action = () => SceneFind.First<InventoryUI>()?.Toggle() });
            // Music is the only entry with a struck predicate, so it is the only tool that gets a
            // slash overlay. It is visible even with no room, although the rail itself stays
            // hidden without one.
            entries.Add(new Entry { id = "music", icon = "kit-music", label = "Music",
                visible = () => true,
                isOpen = () => SceneFind.First<MusicControlUI>()?.IsOpen ?? false,
                action = () => SceneFind.First<MusicControlUI>()?.Toggle(),
                struck = () => SceneFind.First<MusicControlUI>()?.IsSilent ?? false });
            // The dialog counts as open whenever the navigator's edit dialog root exists.
            entries.Add(new Entry { id = "roomsettings", icon = "kit-gear", label = "Room settings",
                visible = () => CanEdit,
                isOpen = () => SceneFind.First<NavigatorUI>()?.EditDialogRoot != null,
                action = () => { var room = Room_; if (room != null) SceneFind.First<NavigatorUI>()?.OpenRoomSettings(room.id); } });
            entries.Add(new Entry { id = "stats", icon = "book-open", label = "Room stats",
                visible = () => Owner,
                isOpen = () => SceneFind.First<RoomStatsPanelUI>()?.IsOpen ?? false,
                action = () => { var room = Room_;
                    if (room != null) SceneFind.First<RoomStatsPanelUI>()?.Open(room.id, room.name); } });
            // isOpen is always false, so this tool never shows the highlight bar.
            entries.Add(new Entry { id = "report", icon = "kit-flag", label = "Report this room",
                visible = () => HasRoom && !Owner,
                isOpen = () => false,
                action = () => { var room = Room_; if (room != null) ReportDialogUI.OpenRoom(room.id, room.name); } });
        }

        /// <summary>True if the tool with that id is currently on the rail at all.</summary>
        public bool EntryShown(string id)
        {
            // Reads the shown flag from the last Tick, not a live evaluation.
            foreach (var e in entries) if (e.id == id) return e.shown;
            return false;
        }

        /// <summary>A hosted room: its new answers. A visited room: its posted vote +
        /// a posted waiting survey.</summary>
        private static int VotesBadge()
        {
            // Owners see the count of new answers. Visitors get one for each waiting item: a
            // visitor with both a vote and a survey waiting sees 2.
            var room = Surveys.Room;
            if (room == null) return 0;
            return room.is_owner ? room.NewAnswers
                : (room.VoteWaiting ? 1 : 0) + (room.SurveyWaiting ? 1 : 0);
        }

        private void BuildRail()
        {
            // The initial height of 100 only lasts until Tick sets the real height from the number
            // of visible tools.
            var (pill, _, pillTrans) = Panel(transform, "RoomRailPill", RailW, 100f,
                20f, 0.35f, 16, false);
            pillGo = pill; pillRt = pillTrans;
            // The tools are built while the pill is still active; the pill enters the
            // hierarchy deactivated below.
            pillRt.anchorMin = pillRt.anchorMax = new Vector2(1f, 0.5f);
            pillRt.pivot = new Vector2(1f, 0.5f);
            pillRt.anchoredPosition = new Vector2(-14f, 0f);

            // A layout group straight on the pill would CONTROL the button children's
            // anchors and positions — it stretched every tool across the whole rail.
            // So the buttons live in an inner child (a laid-out rect, not a tool button),
            // inset by the pill's padding.
            var list = new GameObject("RoomRail", typeof(RectTransform));
            // The list is a sibling of the pill, not its child. Its right edge at −14 − 6 = −20
            // places the buttons inside the pill's 6-unit padding.
            list.transform.SetParent(transform, false);
            listRt = (RectTransform)list.transform;
            listRt.anchorMin = listRt.anchorMax = new Vector2(1f, 0.5f);
            listRt.pivot = new Vector2(1f, 0.5f);
            // The height of 88 is overwritten in Tick along with the pill's height.
            listRt.sizeDelta = new Vector2(ToolSize, 88f);
            listRt.anchoredPosition = new Vector2(-14f - PillPad, 0f);
            var listV = list.AddComponent<VerticalLayoutGroup>();
            listV.spacing = ToolGap;
            listV.childAlignment = TextAnchor.MiddleCenter;
            // The group sets each child's width to the 44-unit list width but leaves heights
            // alone, so every tool stays 44 × 44.
            listV.childForceExpandWidth = true; listV.childForceExpandHeight = false;
            listV.childControlWidth = true; listV.childControlHeight = false;
            foreach (var e in entries) BuildTool(list.transform, e);

            // Both start hidden. Tick activates them only when there is a room with at least one
            // visible tool and the layout is not compact.
            pill.SetActive(false);
            list.SetActive(false);
        }

        private void BuildTool(Transform rail, Entry e)
        {
            // Each tool starts transparent. SpriteSwap shows the chip sprites only on hover and
            // press, and Tick swaps the resting sprite when the tool's panel is open.
            var (tool, bg, _) = CreatePanel(rail, "RoomRail_" + e.id, ToolSize, ToolSize, ClearSprite);
            var btn = tool.AddComponent<Button>();
            btn.targetGraphic = bg;
            btn.transition = Selectable.Transition.SpriteSwap;
            btn.spriteState = new SpriteState { highlightedSprite = ChipSprite, pressedSprite = ChipHoverSprite };
            // Forcing the next Tick makes the highlight bar and badge reflect the action on the
            // next frame instead of up to 0.25 s later.
            btn.onClick.AddListener(() => { e.action?.Invoke(); nextTick = 0f; });
            tool.AddComponent<ButtonScaleFeedback>();
            UITooltip.Attach(tool, e.label, true, true);

            var (icon, iconImg) = UIIcons.Create(tool.transform, e.icon, 20f, Muted);
            var iconRt = icon.GetComponent<RectTransform>();
            iconRt.anchorMin = iconRt.anchorMax = new Vector2(0.5f, 0.5f);
            // The slash is built hidden and only for entries that have a struck predicate. Tick
            // toggles it.
            if (e.struck != null)
            {
                var slash = new GameObject("MutedSlash", typeof(RectTransform), typeof(Image));
                slash.transform.SetParent(tool.transform, false);
                var slashRt = (RectTransform)slash.transform;
                slashRt.pivot = new Vector2(0.5f, 0.5f);
                slashRt.anchorMin = slashRt.anchorMax = new Vector2(0.5f, 0.5f);
                slashRt.sizeDelta = new Vector2(24f, 2f);
                slashRt.localRotation = Quaternion.Euler(0f, 0f, -45f);
                var slashImg = slash.GetComponent<Image>();
                slashImg.color = GlassKit.Text;
                slashImg.raycastTarget = false;
                slash.SetActive(false);
                e.slash = slash;
            }

            // With a centre pivot at the tool's right edge plus 6, the 3-unit bar spans 4.5 to 7.5
            // units to the right of the button, inside the pill's padding.
            var bar = new GameObject("ActiveBar", typeof(RectTransform));
            bar.transform.SetParent(tool.transform, false);
            var barRt = (RectTransform)bar.transform;
            barRt.anchorMin = barRt.anchorMax = new Vector2(1f, 0.5f);
            barRt.pivot = new Vector2(0.5f, 0.5f);
            barRt.sizeDelta = new Vector2(3f, 22f);
            barRt.anchoredPosition = new Vector2(6f, 0f);
            var barImg = bar.AddComponent<Image>();
            barImg.sprite = WhiteSprite; barImg.color = Amber; barImg.raycastTarget = false;
            bar.SetActive(false);

            // Each tool keeps its own count badge, and Tick sets its value every pass.
            e.cnt = RoomHudUI.MakeCountBadge(tool.transform, new Vector2(-5f, -5f), false);
            e.dotGo = null;
            e.tool = tool; e.bg = bg; e.iconImg = iconImg; e.bar = bar;
            // Tools start inactive. Tick activates only visible ones in non-compact mode, and the
            // layout group skips inactive children.
            tool.SetActive(false);
        }

        // The phone-only way onto the rail: one home-glyph button (stacked over a
        // "Room" word) at the same right-edge spot, whose popover lists the same tools.
        // Exists only in the mode (Compact) that hides the pill.
        private void BuildPhoneButton()
        {
            // The button is square at rail width, in the same right-edge slot the pill uses.
            var (btn, _, btnRt) = Panel(transform, "RoomPhoneButton", RailW, RailW,
                20f, 0.35f, 16, false);
            phoneBtn = btn; phoneBtnRt = btnRt;
            btnRt.anchorMin = btnRt.anchorMax = new Vector2(1f, 0.5f);
            btnRt.pivot = new Vector2(1f, 0.5f);
            var b = btn.AddComponent<Button>();
            b.targetGraphic = btn.GetComponent<Image>();
            b.transition = Selectable.Transition.None;
            b.onClick.AddListener(TogglePhonePanel);
            var (icon, _) = UIIcons.Create(btn.transform, "home", 20f, Amber);
            var iconRt = icon.GetComponent<RectTransform>();
            // The icon is anchored above centre to leave room for the "Room" label pinned 5 units
            // above the bottom edge.
            iconRt.anchorMin = iconRt.anchorMax = new Vector2(0.5f, 0.62f);
            var lab = Label(btn.transform, "Room", 10f, GlassKit.Text, Weight.SemiBold);
            lab.alignment = TextAlignmentOptions.Center;
            lab.textWrappingMode = TextWrappingModes.NoWrap;
            lab.raycastTarget = false;
            var labRt = lab.rectTransform;
            labRt.anchorMin = new Vector2(0f, 0f);
            labRt.anchorMax = new Vector2(1f, 0f);
            labRt.pivot = new Vector2(0.5f, 0f);
            labRt.sizeDelta = new Vector2(0f, 16f);
            labRt.anchoredPosition = new Vector2(0f, 5f);
            // This badge shows the sum of the badges of all shown tools, which Tick computes.
            phoneCnt = RoomHudUI.MakeCountBadge(btn.transform, new Vector2(-4f, -4f), false);
            btn.SetActive(false);
        }

        private void TogglePhonePanel()
        {
            if (phoneOpen) ClosePhonePanel();
            else OpenPhonePanel();
        }

        /// <summary>
        /// Deactivating before Destroy hides the panel right away, because Destroy only takes
        /// effect at the end of the frame.
        /// </summary>
        private void ClosePhonePanel()
        {
            phoneOpen = false;
            if (phonePanel != null)
            {
                phonePanel.SetActive(false);
                Destroy(phonePanel);
                phonePanel = null;
            }
        }

        /// <summary>The shown entries as one glass column to the button's left, scaled up
        /// for touch but kept inside the canvas width. Destroyed on close — rebuilt each
        /// open so counts and content are fresh.</summary>
        private void OpenPhonePanel()
        {
            // Snapshots the entries that are shown as of the last Tick. A later Tick does not
            // change this list while it stays open.
            phoneOpen = true;
            if (phonePanel != null) Destroy(phonePanel);
            var shown = new List<Entry>();
            foreach (var e in entries) if (e.shown) shown.Add(e);
            // P is a touch scale factor. For example, TouchScale 0.5 gives 1 / 0.5 = 2, which is
            // inside the range [1, 2.2], so P = 2.
            float P = Mathf.Clamp(1f / PhoneLayout.TouchScale, 1f, 2.2f);
            float rowH = ToolSize;
            float pad = 6f, pw = 214f;
            // With 4 shown tools the height is 6 × 2 + 4 × 44 + 3 × 2 = 194. With none, the Max
            // keeps the gap term at 0 and the height is 12.
            float readW = pw, readH = pad * 2 + shown.Count * rowH + Mathf.Max(0, shown.Count - 1) * 2f;

            var (panel, pbg, pRt) = Panel(transform, "RoomPhoneList", readW, readH,
                20f, 0.4f, 14, true);
            phonePanel = panel;
            if (pbg != null) pbg.raycastTarget = true;
            pRt.anchorMin = pRt.anchorMax = new Vector2(1f, 0.5f);
            pRt.pivot = new Vector2(1f, 0.5f);
            // The scale is P, capped so the 214-unit panel fits within the canvas width minus 100.
            // With a canvas 400 wide the cap is 300 / 214 ≈ 1.40, so P = 2 becomes 1.40.
            panel.transform.localScale = Vector3.one * Mathf.Min(P, (PhoneLayout.CanvasWidth - 100f) / readW);
            // At scale 1 the phone button spans −70 to −14, so a right edge at −76 leaves a 6-unit
            // gap to its left.
            pRt.anchoredPosition = new Vector2(-76f, 0f);
            var parentCanvas = GetComponentInParent<Canvas>();
            var canvas = panel.AddComponent<Canvas>();
            canvas.overrideSorting = true;
            // The panel gets its own canvas with override sorting, 40 above the parent canvas, so
            // it draws over sibling UI.
            canvas.sortingOrder = (parentCanvas != null ? parentCanvas.sortingOrder : 0) + 40;
            // A nested canvas with override sorting needs its own raycaster, or its row buttons
            // would not receive clicks.
            panel.AddComponent<GraphicRaycaster>();

            // The inner rect is inset by the padding on all sides. Its layout group stacks the
            // rows with 2 units between them, matching the height formula above.
            var inner = new GameObject("Entries", typeof(RectTransform));
            inner.transform.SetParent(panel.transform, false);
            var innerRt = (RectTransform)inner.transform;
            innerRt.anchorMin = Vector2.zero; innerRt.anchorMax = Vector2.one;
            innerRt.offsetMin = new Vector2(pad, pad); innerRt.offsetMax = new Vector2(-pad, -pad);
            var listV = inner.AddComponent<VerticalLayoutGroup>();
            listV.spacing = 2f;
            listV.childForceExpandWidth = true; listV.childForceExpandHeight = false;
            listV.childControlWidth = true; listV.childControlHeight = false;

            foreach (var ent in shown)
            {
                var e = ent;
                // A width of 0 is fine because the layout group controls the row width. Only the
                // height of 44 is set here.
                var (tool, bg, _) = CreatePanel(inner.transform, "RoomPhoneRow_" + e.id, 0f, rowH, ClearSprite);
                var rowRt = tool.GetComponent<RectTransform>();
                rowRt.sizeDelta = new Vector2(0f, rowH);
                var btn = tool.AddComponent<Button>();
                btn.targetGraphic = bg;
                btn.transition = Selectable.Transition.SpriteSwap;
                btn.spriteState = new SpriteState { highlightedSprite = ChipSprite, pressedSprite = ChipHoverSprite };
                // The list closes before the action runs, so it is not left covering whatever the
                // tool opens.
                btn.onClick.AddListener(() => { ClosePhonePanel(); e.action?.Invoke(); nextTick = 0f; });
                var (icon, _) = UIIcons.Create(tool.transform, e.icon, 20f, Muted);
                var iconRt = icon.GetComponent<RectTransform>();
                iconRt.anchorMin = iconRt.anchorMax = new Vector2(0f, 0.5f);
                iconRt.pivot = new Vector2(0.5f, 0.5f);
                iconRt.anchoredPosition = new Vector2(22f, 0f);
                var lab = Label(tool.transform, e.label, 14f, GlassKit.Text, Weight.SemiBold);
                lab.alignment = TextAlignmentOptions.MidlineLeft;
                lab.textWrappingMode = TextWrappingModes.NoWrap;
                lab.raycastTarget = false;
                var labRt = lab.rectTransform;
                labRt.anchorMin = Vector2.zero; labRt.anchorMax = Vector2.one;
                // Text starts 44 units in, past the icon centred at 22, and stops 30 from the
                // right to clear the badge placed at −10.
                labRt.offsetMin = new Vector2(ToolSize, 0f); labRt.offsetMax = new Vector2(-30f, 0f);
                // The count is read once when the list is built. Because the panel is rebuilt on
                // each open, reopening it refreshes the number.
                int c = e.count != null ? e.count() : 0;
                if (c > 0)
                    RoomHudUI.SetCount(
                        RoomHudUI.MakeCountBadge(tool.transform, new Vector2(-10f, 0f), true), c);
            }
        }

        /// <summary>Drops the phone list on any press off both it and its button.</summary>
        private void WatchPhonePanel()
        {
            if (!phoneOpen) return;
            if (Input.GetKeyDown(KeyCode.Escape)) { ClosePhonePanel(); return; }
            // Only a left or right press starting this frame can close the list.
            if (!Input.GetMouseButtonDown(0) && !Input.GetMouseButtonDown(1)) return;
            var parentCanvas = GetComponentInParent<Canvas>();
            // Screen-space overlay canvases need a null camera for the point test. Other render
            // modes use the canvas's world camera.
            Camera cam = parentCanvas != null && parentCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? parentCanvas.worldCamera : null;
            Vector2 p = Input.mousePosition;
            // A press on the button itself is skipped here so the button's own toggle handles it.
            // Closing here as well would let the toggle reopen the list at once.
            if (phonePanel != null && RectTransformUtility.RectangleContainsScreenPoint(
                    (RectTransform)phonePanel.transform, p, cam)) return;
            if (phoneBtnRt != null && RectTransformUtility.RectangleContainsScreenPoint(phoneBtnRt, p, cam)) return;
            ClosePhonePanel();
        }

        /// <summary>
        /// Before Start finishes, nothing is updated. Leaving compact mode drops any open phone
        /// list, and the forced Tick swaps rail and button visibility.
        /// </summary>
        private void ApplyMode()
        {
            if (!built) return;
            compact = PhoneLayout.Compact;
            if (!compact) ClosePhonePanel();
            nextTick = 0f;
        }

        /// <summary>
        /// Room watching and the phone-list close check run every frame. Only the rebuild of
        /// visibility and badges is throttled.
        /// </summary>
        private void Update()
        {
            if (!built) return;
            WatchRoom();
            WatchPhonePanel();
            // Throttles Tick to about 4 Hz. Writing 0 into nextTick makes the next frame pass this
            // check.
            if (Time.unscaledTime < nextTick) return;
            nextTick = Time.unscaledTime + 0.25f;
            Tick();
        }

        /// <summary>Centralized room fetches: on a room change drop the old room's data
        /// and fetch the new room's surveys and its ONE paid-feedback summary; after that
        /// refresh the room's surveys on a timer — quick while a vote is open, slower
        /// while an owner's survey waits, slowest otherwise.</summary>
        private void WatchRoom()
        {
            string here = CurrentRoomId();
            var api = SupabaseClient.Instance;
            // Until the API config is ready, no room change is recorded, so the change branch runs
            // once it becomes ready.
            if (api == null || !api.IsConfigReady) return;
            // On a change, the previous room's feedback, survey state and phone list are cleared
            // before anything is fetched, so the new room never shows the old room's data.
            if (here != watchedRoom)
            {
                watchedRoom = here;
                feedbackInfo = null;
                feedbackRoom = null;
                Surveys.ForgetRoom();
                ClosePhonePanel();          // a new room's rail is not the old row's
                if (!string.IsNullOrEmpty(here) && api.IsConfigured)
                {
                    Surveys.RefreshRoom(here, null);
                    // Captures the requested room so a late reply can be matched against the room
                    // still being watched. Errors are ignored and leave the summary null.
                    string asked = here;
                    CafeBoard.Feedback(here, info =>
                    {
                        if (watchedRoom != asked) return; // they left — never bind a stale room
                        feedbackInfo = info; feedbackRoom = asked; nextTick = 0f;
                    }, _ => { });
                }
                // The survey fetch above has just run, so the first timed refresh is pushed 15 s
                // out.
                nextPoll = Time.unscaledTime + 15f;   // the fetches above already refreshed
                nextTick = 0f;
                return;
            }
            // With no room, an unconfigured API or the poll not yet due, nothing is fetched this
            // frame.
            if (string.IsNullOrEmpty(here) || !api.IsConfigured || Time.unscaledTime < nextPoll) return;
            // A quick poll when a vote is open or the vote panel is open (someone else's
            // answer shouldn't have to wait a minute); a medium one when an owner's survey
            // is posted; a slow one otherwise.
            bool votePanelOpen = Surveys.Room != null && Surveys.Room.HasVote && Surveys.Room.vote.IsOpen
                || SceneFind.First<RoomVotesUI>()?.IsOpen == true;
            bool waitingNudge = Surveys.Room != null && Surveys.Room.is_owner && Surveys.Room.HasSurvey;
            // Given the && and || precedence, votePanelOpen is true for an open vote in the room
            // or an open votes panel. Those poll every 12 s, an owner's posted survey every 30 s,
            // and anything else every 60 s.
            nextPoll = Time.unscaledTime + (votePanelOpen ? 12f : waitingNudge ? 30f : 60f);
            Surveys.RefreshRoom(here, null);
        }

        // ---------- tick ----------

        private void Tick()
        {
            // sum collects badge counts for the phone button, and count is the number of visible
            // tools, used for the rail height.
            int sum = 0;
            int count = 0;
            foreach (var e in entries)
            {
                bool show = false;
                // Each predicate is called in its own try. A throwing lambda counts as false or 0
                // and cannot stop the other entries from updating.
                try { show = e.visible(); } catch { }
                e.shown = show;
                if (show) count++;

                bool open = false;
                try { open = e.isOpen(); } catch { }
                int c = 0;
                try { c = e.count != null ? e.count() : 0; } catch { }
                bool have = false;
                try { have = e.struck != null && e.struck(); } catch { }
                // Only visible tools add to the phone button's total, so hidden tools never
                // contribute to it.
                if (show) sum += c;
                if (e.tool == null) continue;
                // SetActive is called only when the state actually changes. In compact mode every
                // rail tool is hidden even if it is visible in principle.
                if (e.tool.activeSelf != (show && !compact)) e.tool.SetActive(show && !compact);
                if (e.id == "about")
                    aboutRect = show ? (compact ? phoneBtnRt : (RectTransform)e.tool.transform) : null;
                e.bar.SetActive(open);
                // Tool colours are set fresh on every pass, so the 0.45 alpha below is applied to
                // a clean colour each time and never accumulates.
                e.bg.sprite = open ? AmberSoftSprite : ClearSprite;
                e.iconImg.color = open ? AmberHover : Muted;
                if (e.slash != null)
                {
                    if (e.slash.activeSelf != have) e.slash.SetActive(have);
                    if (have) e.iconImg.color = new Color(e.iconImg.color.r, e.iconImg.color.g, e.iconImg.color.b, 0.45f);
                }
                RoomHudUI.SetCount(e.cnt, c);
            }

            // The rail or phone button appears only with a loaded room and at least one visible
            // tool. compact chooses which of the two.
            bool railOn = HasRoom && count > 0;
            bool wide = railOn && !compact;
            if (pillGo.activeSelf != wide) pillGo.SetActive(wide);
            if (listRt.gameObject.activeSelf != wide) listRt.gameObject.SetActive(wide);
            bool phoneOn = railOn && compact;
            if (phoneBtn.activeSelf != phoneOn) phoneBtn.SetActive(phoneOn);
            if (phoneOn) RoomHudUI.SetCount(phoneCnt, sum);
            // Losing the phone button, through leaving the room, switching modes or all tools
            // hiding, also closes its list.
            if (!phoneOn && phoneOpen) ClosePhonePanel();
            if (wide)
            {
                // With 3 tools the pill is 6 × 2 + 3 × 44 + 2 × 4 = 152 high and the list 152 − 12
                // = 140. Sizes are rewritten only when the height changes.
                float h = PillPad * 2 + count * ToolSize + (count - 1) * ToolGap;
                if (!Mathf.Approximately(pillRt.sizeDelta.y, h))
                {
                    pillRt.sizeDelta = new Vector2(RailW, h);
                    listRt.sizeDelta = new Vector2(ToolSize, h - 2 * PillPad);
                }
            }
            if (phoneOn)
            {
                // The button is scaled so it appears about 40 units on touch screens, within [1,
                // 1.6]. TouchScale 0.5 gives 80 / 44 ≈ 1.82, which is capped at 1.6. TouchScale 1
                // gives about 0.91, which is raised to 1.
                float s = Mathf.Clamp(40f / PhoneLayout.TouchScale / ToolSize, 1f, 1.6f);
                phoneBtnRt.localScale = new Vector3(s, s, 1f);
                phoneBtnRt.anchoredPosition = new Vector2(-14f, 0f);
            }
        }

        // ---------- inspection ----------

        /// <summary>JSON snapshot for tests: which tools are on the rail, their badge
        /// numbers, and the rail/phone-button geometry.</summary>
        public string DescribeForTest()
        {
            // Flags and rect geometry are written by hand. Rects are included only for objects
            // currently active in the hierarchy.
            var sb = new StringBuilder("{\"compact\":").Append(compact ? "true" : "false");
            sb.Append(",\"room\":").Append(HasRoom ? "true" : "false");
            sb.Append(",\"owner\":").Append(Owner ? "true" : "false");
            sb.Append(",\"phoneOpen\":").Append(phoneOpen ? "true" : "false");
            if (pillGo != null && pillGo.activeInHierarchy)
                sb.Append(",\"rail\":").Append(PhoneTestHooks.RectJson("rail", pillRt, true));
            if (phoneBtn != null && phoneBtn.activeInHierarchy)
                sb.Append(",\"phoneButton\":").Append(PhoneTestHooks.RectJson("phoneButton", phoneBtnRt, true));
            sb.Append(",\"entries\":[");
            bool first = true;
            foreach (var e in entries)
            {
                if (!e.shown) continue;
                if (!first) sb.Append(',');
                first = false;
                int c = 0;
                // Badge numbers are recomputed live here, while the list of included entries comes
                // from the shown flags of the last Tick.
                try { c = e.count != null ? e.count() : 0; } catch { }
                sb.Append("{\"id\":\"").Append(e.id).Append("\",\"badge\":").Append(c);
                if (e.tool != null && e.tool.activeInHierarchy)
                    sb.Append(",\"rect\":").Append(PhoneTestHooks.RectJson(e.id,
                        (RectTransform)e.tool.transform, true));
                sb.Append('}');
            }
            return sb.Append("]}").ToString();
        }

        /// <summary>Presses the shown tool with the given id exactly like a click.</summary>
        public bool PressForTest(string id)
        {
            // Only a tool shown as of the last Tick can be pressed. The method returns false for
            // an unknown or hidden id.
            foreach (var e in entries)
                if (e.id == id && e.shown) { e.action?.Invoke(); nextTick = 0f; return true; }
            return false;
        }

        /// <summary>Opens/closes the phone-mode list ("open"/"close"/"toggle" — the
        /// last is the phone button's own press).</summary>
        public void PhoneListForTest(string value)
        {
            // Any value other than "open" or "close" toggles, just like a press on the phone
            // button.
            if (value == "open") { if (!phoneOpen) OpenPhonePanel(); }
            else if (value == "close") ClosePhonePanel();
            else TogglePhonePanel();
        }

        // ---------- one rail entry ----------

        private class Entry
        {
            /// <summary>
            /// One record per tool. BuildEntries fills the id, texts and lambdas, BuildTool adds
            /// the view objects, and Tick writes shown.
            /// </summary>
            public string id, icon, label;
            public Func<bool> visible, isOpen, dot, struck;
            public Action action;
            public Func<int> count;
            public GameObject tool, bar, dotGo, slash;
            public Image bg, iconImg, cnt;
            public bool shown;
        }
    }
}
