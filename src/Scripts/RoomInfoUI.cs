/*
 * Shows a pill at the top centre of the canvas for the current room: the room's name, a subtitle,
 * and a live count of players. It also has a dropdown menu of room actions. SetRoom is the entry
 * point: it builds the UI lazily, then Refresh fills the text, starts a project lookup, counts
 * players and calls Fit, which sizes everything from measured text. Update recounts players once a
 * second while the pill is shown, closes the menu on outside clicks or Escape, and keeps the
 * chevron's unread dot in step. The menu is rebuilt from scratch on each open and destroyed on
 * close, so the save-row references and menuEntries only hold data while menuOpen is true.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using UnityEngine.Events;
using NorsaVia.Room;
using NorsaVia.Network;

namespace NorsaVia.UI
{
    /// <summary>
    /// The frosted room pill at the top: the current room's name, who made it,
    /// who's here - and a chevron that opens the room's menu (save, share,
    /// project, questions, photo, away report). Only shows inside a room.
    /// </summary>
    public class RoomInfoUI : MonoBehaviour
    {
        TextMeshProUGUI roomNameText;
        TextMeshProUGUI roomInfoText;
        TextMeshProUGUI hereText;
        GameObject panel;
        RoomData currentRoom;
        /// <summary>
        /// Unscaled time at which Update next recounts players; Refresh zeroes it so the following
        /// frame recounts at once.
        /// </summary>
        float nextCountCheck;
        RectTransform chipRtRef;
        RectTransform nameRtRef;
        RectTransform infoRtRef;
        RectTransform menuBtnRt;
        GameObject menuBtnGo;
        Image menuBtnIcon;
        GameObject menuBtnDot;
        GameObject menuGo;
        RectTransform menuRt;
        bool menuOpen;
        /// <summary>
        /// Whether the current room is saved, as last reported by the server or set by a successful
        /// toggle; Refresh resets it to false until the menu asks again.
        /// </summary>
        bool savedState;
        TextMeshProUGUI saveLabel;
        Image saveIcon;
        /// <summary>
        /// Upper bound, in canvas units, that Fit applies to the pill's width.
        /// </summary>
        public const float MaxCardWidth = 420f;
        /// <summary>
        /// Starts at 1 because the local player is always counted in addition to the remote players
        /// found.
        /// </summary>
        int hereCount = 1;
        /// <summary>
        /// Keys of the rows in the open menu, in top-to-bottom order, reported by MenuForTest;
        /// cleared whenever the menu closes or is rebuilt.
        /// </summary>
        readonly List<string> menuEntries = new List<string>();

        /// <summary>
        /// Editing needs a room with an id, a live client and a signed-in non-guest, and then
        /// either ownership or an official room plus an admin account. An admin who does not own an
        /// unofficial room gets false.
        /// </summary>
        public static bool CanEditRoom(RoomData room)
        {
            if (room == null || string.IsNullOrEmpty(room.id)) return false;
            SupabaseClient p = SupabaseClient.Instance;
            if (p == null) return false;
            if (GuestGate.IsGuest) return false;
            return IsOwner(room) || (IsOfficial(room) && p.IsAdmin);
        }

        /// <summary>True when the signed-in player owns this room.</summary>
        public static bool IsOwnerOf(RoomData room) => IsOwner(room);

        /// <summary>
        /// An empty owner_id never matches, so a room without an owner is never counted as owned,
        /// whatever UserId holds.
        /// </summary>
        static bool IsOwner(RoomData room)
        {
            SupabaseClient p = SupabaseClient.Instance;
            return room != null && p != null && !string.IsNullOrEmpty(room.owner_id)
                && room.owner_id == p.UserId;
        }

        /// <summary>
        /// Official rooms are recognised only by the owner_id prefix; a null or empty owner_id is
        /// never official.
        /// </summary>
        static bool IsOfficial(RoomData room) =>
            room != null && !string.IsNullOrEmpty(room.owner_id)
            && room.owner_id.StartsWith("norsavia-official");

        /// <summary>
        /// BuildUI returns at once if SetRoom already built the pill. A room set before Start is
        /// refreshed again here.
        /// </summary>
        void Start()
        {
            BuildUI();
            if (currentRoom != null) Refresh(currentRoom);
        }

        void BuildUI()
        {
            // Makes BuildUI idempotent, because both Start and SetRoom may call it.
            if (panel != null) return;
            RectTransform rt = GetComponent<RectTransform>();
            // Anchors this object at the top centre, 14 units down; the 300 by 48 size only holds
            // until Fit measures the text.
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.anchoredPosition = new Vector2(0f, -14f);
            rt.sizeDelta = new Vector2(300f, 48f);

            // The frosted pill fills this object's rect; Fit later sets both sizes together so
            // they stay equal.
            panel = GlassKit.Panel(transform, "RoomPill", 300f, 48f,
                20f, 0.35f, 14, false).Item1;
            RectTransform p0 = panel.GetComponent<RectTransform>();
            p0.anchorMin = p0.anchorMax = new Vector2(0.5f, 1f);
            p0.pivot = new Vector2(0.5f, 1f);
            p0.anchoredPosition = Vector2.zero;

            roomNameText = GlassKit.Label(panel.transform, "", 15f, GlassKit.Text,
                GlassKit.Weight.Bold);
            roomNameText.alignment = TextAlignmentOptions.Left;
            roomNameText.textWrappingMode = TextWrappingModes.NoWrap;
            // Ellipsis, never a hard cut.
            roomNameText.overflowMode = TextOverflowModes.Ellipsis;
            nameRtRef = roomNameText.rectTransform;
            // Top-left anchoring lets Fit place both text lines by offsets measured down from the
            // pill's top-left corner.
            TopLeft(nameRtRef);

            roomInfoText = GlassKit.Label(panel.transform, "", 12.5f, GlassKit.Muted,
                GlassKit.Weight.Regular);
            roomInfoText.alignment = TextAlignmentOptions.Left;
            roomInfoText.textWrappingMode = TextWrappingModes.NoWrap;
            roomInfoText.overflowMode = TextOverflowModes.Ellipsis;
            infoRtRef = roomInfoText.rectTransform;
            TopLeft(infoRtRef);

            // Right side: live room count, as a little chip with a green dot.
            var (chipGo, _, chipRt) = CafeCanvasUI.CreatePanel(panel.transform, "HereChip", 78f, 28f, GlassKit.ChipSprite);
            chipRtRef = chipRt;
            chipRt.anchorMin = chipRt.anchorMax = new Vector2(1f, 0.5f);
            chipRt.pivot = new Vector2(1f, 0.5f);
            RectTransform dot = GlassKit.RoundDot(chipGo.transform, GlassKit.GreenOk).GetComponent<RectTransform>();
            dot.anchorMin = dot.anchorMax = new Vector2(0f, 0.5f);
            dot.pivot = new Vector2(0.5f, 0.5f);
            // The dot sits 13.5 units into the chip; the text below starts at 23, leaving room for
            // the dot.
            dot.anchoredPosition = new Vector2(13.5f, 0f);

            hereText = GlassKit.Label(chipGo.transform, "", 12.5f, GlassKit.Text, GlassKit.Weight.SemiBold);
            hereText.alignment = TextAlignmentOptions.Left;
            hereText.textWrappingMode = TextWrappingModes.NoWrap;
            RectTransform hr = hereText.rectTransform;
            hr.anchorMin = Vector2.zero;
            hr.anchorMax = Vector2.one;
            hr.offsetMin = new Vector2(23f, 0f);
            hr.offsetMax = new Vector2(-10f, 0f);

            // The chevron's click calls ToggleMenu; it is created inactive and anchored to the
            // pill's right middle, like the chip.
            var (arrow, _, iconImg) = GlassKit.IconButton(
                panel.transform, "kit-chev", ToggleMenu, 28f,
                "Room info and options", false, null, null, false, 16f);
            arrow.SetActive(false);
            menuBtnGo = arrow;
            menuBtnIcon = iconImg;
            menuBtnRt = arrow.GetComponent<RectTransform>();
            menuBtnRt.anchorMin = menuBtnRt.anchorMax = new Vector2(1f, 0.5f);
            menuBtnRt.pivot = new Vector2(1f, 0.5f);
            ApplyChevron();
            // The unread dot hangs off the chevron's top-right corner; Update decides when it is
            // visible.
            menuBtnDot = NewDot(arrow.transform, -1f, -1f);

            // The pill stays hidden until Refresh runs; PhoneLayout.Watch is handed Fit, the same
            // sizing pass Refresh uses.
            panel.SetActive(false);
            PhoneLayout.Watch(gameObject, Fit);
        }

        static void TopLeft(RectTransform rt)
        {
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
        }

        void Update()
        {
            // Recounting is throttled to once per second of unscaled time and skipped while the
            // pill is hidden.
            if (panel != null && panel.activeSelf && Time.unscaledTime >= nextCountCheck)
            {
                nextCountCheck = Time.unscaledTime + 1f;
                UpdateHereCount();
            }
            WatchMenu();
            if (menuBtnDot != null)
            {
                // The dot is shown only while the menu is closed, an unread away report exists and
                // the local player owns the room; SetActive is called only when the state actually
                // changes.
                bool show = !menuOpen && AwayReportCardUI.HasUnreadReport && IsOwner(currentRoom);
                if (menuBtnDot.activeSelf != show) menuBtnDot.SetActive(show);
            }
        }

        /// <summary>A small amber "something changed" dot, built once and shown or
        /// hidden.</summary>
        internal static GameObject NewDot(Transform parent, float right, float top)
        {
            // The dot is anchored at the parent's top-right corner, with right and top as offsets
            // from that corner. Raycasting is off, so it never blocks clicks on the control
            // beneath. It is returned inactive so each caller decides when to show it.
            GameObject go = new GameObject("NewDot", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            RectTransform rt = go.GetComponent<RectTransform>();
            Vector2 tr = new Vector2(1f, 1f);
            rt.pivot = tr;
            rt.anchorMin = rt.anchorMax = tr;
            rt.sizeDelta = new Vector2(11f, 11f);
            rt.anchoredPosition = new Vector2(right, top);
            Image img = go.AddComponent<Image>();
            img.sprite = GlassKit.BellBadgeSprite;
            img.raycastTarget = false;
            go.SetActive(false);
            return go;
        }

        void UpdateHereCount()
        {
            // Counts every RemotePlayer in the scene plus the local player: three remote players
            // give "4 here".
            int n = 1 + FindObjectsByType<Network.RemotePlayer>(FindObjectsSortMode.None).Length;
            // Fit runs only when the number or the displayed text changes, because the chip's
            // width depends on that text.
            bool changed = n != hereCount || hereText.text != (n + " here");
            hereCount = n;
            if (hereText != null) hereText.text = n + " here";
            if (changed) Fit();
        }

        /// <summary>
        /// Measures "Ag" to cover both ascender and descender height, rounds up and adds 2 units of
        /// padding. For example, a measured 17.3 becomes 18 + 2 = 20.
        /// </summary>
        static float LineHeight(TextMeshProUGUI t)
        {
            return Mathf.Ceil(t.GetPreferredValues("Ag", 100000f, 100000f).y) + 2f;
        }

        /// <summary>
        /// Sizes the pill + room name to the actual text, capped at MaxCardWidth,
        /// so the pill is exactly as wide as its content.
        /// </summary>
        void Fit()
        {
            // Sizing needs the labels that BuildUI creates; before that, Fit does nothing.
            if (panel == null || roomNameText == null || hereText == null) return;

            bool compact = PhoneLayout.Compact;
            float canvasW = PhoneLayout.CanvasWidth;
            // Phone layouts use larger type, so every measurement below is taken at the size that
            // will be shown.
            GlassStyle.SetSize(roomNameText, compact ? 17f : 15f);
            GlassStyle.SetSize(roomInfoText, compact ? 14f : 12.5f);

            float nameLineH = LineHeight(roomNameText);
            float infoLineH = LineHeight(roomInfoText);
            // The pill is at least the bar height and otherwise two lines plus 12 units of
            // padding; 20 + 17 + 12 = 49.
            float pillH = Mathf.Max(PhoneLayout.BarHeight, nameLineH + infoLineH + 12f);

            const float dotW = 0f;

            const float hereGap = 10f;   // space between the name and the chip
            // One scale, shared by the chip's text AND its dot, derived from how
            // much the pill grows on a phone.
            float heightScale = compact ? Mathf.Min(pillH / 44f, 1.25f) : 1f;
            float hereTextW = hereText.GetPreferredValues(hereText.text, 100000f, 100000f).x;
            // 33 units cover the dot and the chip's side padding around the measured text; chipW
            // is the width after scaling.
            float baseChipW = 33f + Mathf.Ceil(hereTextW);
            float chipW = baseChipW * heightScale;

            float leftX = 14f;
            float rightEdge = 10f;
            float reserved = chipW + 0f + dotW + rightEdge;

            // Only as wide as the content needs, but capped at MaxCardWidth.
            float pillW = Mathf.Max(200f, Mathf.Min(MaxCardWidth, canvasW - 28f));
            // With a 71-unit chip, reserved is 71 + 10 = 81, so the name may take up to 420 - 14 -
            // 10 - 81 = 315.
            float nameMaxW = Mathf.Max(40f, pillW - leftX - hereGap - reserved);

            float nameNoWrapW = roomNameText.GetPreferredValues(roomNameText.text, 100000f, 100000f).x;
            float infoNoWrapW = roomInfoText.GetPreferredValues(roomInfoText.text, 100000f, 100000f).x;

            // The wider of the two lines decides the text column: a name of 120 and a subtitle of
            // 90 give ceil(120) + 3 = 123, under the 315 limit.
            float nameW = Mathf.Min(Mathf.Ceil(Mathf.Max(nameNoWrapW, infoNoWrapW)) + 3f, nameMaxW);
            // The pill shrinks to fit its content: 14 + 123 + 10 + 81 = 228.
            float pillWidth = Mathf.Min(leftX + nameW + hereGap + reserved, pillW);
            // Recompute the name width against the final pillWidth.
            nameW = Mathf.Max(40f, pillWidth - leftX - hereGap - reserved);

            // Drops below the right-hand buttons when the pill would overlap them.
            float rightButtonsW = Mathf.Max(262f,
                14f + 4f * PhoneLayout.ButtonUnits + 3f * (compact ? 6f : 8f) + 12f);
            // Compares the pill's half-width with the space between the canvas centre and the
            // right-hand buttons. If the pill would reach under them, topInset moves it below one
            // button row.
            bool sideways = pillWidth * 0.5f > canvasW * 0.5f - rightButtonsW;
            float topInset = sideways ? 14f + PhoneLayout.ButtonUnits + 8f : 14f;

            // rowGap splits the leftover height equally above and below the two lines: (48 - 37) /
            // 2 = 5.5.
            float rowGap = (pillH - (nameLineH + infoLineH)) * 0.5f;
            nameRtRef.anchoredPosition = new Vector2(leftX, -rowGap);
            nameRtRef.sizeDelta = new Vector2(nameW, nameLineH);
            infoRtRef.anchoredPosition = new Vector2(leftX, -(rowGap + nameLineH));
            infoRtRef.sizeDelta = new Vector2(nameW, infoLineH);

            // The chip keeps its unscaled width and is scaled instead, so its text and dot grow
            // together and it ends up chipW wide on screen.
            chipRtRef.sizeDelta = new Vector2(baseChipW, 28f);
            chipRtRef.localScale = new Vector3(heightScale, heightScale, 1f);
            chipRtRef.anchoredPosition = new Vector2(-(rightEdge + dotW + 0f), 0f);

            menuBtnRt.anchoredPosition = new Vector2(-rightEdge, 0f);

            Vector2 size = new Vector2(pillWidth, pillH);
            RectTransform rt = GetComponent<RectTransform>();
            rt.anchoredPosition = new Vector2(0f, -topInset);
            rt.sizeDelta = size;
            panel.GetComponent<RectTransform>().sizeDelta = size;

            // A change in pill height moves the compact menu's anchor point, so an open menu is
            // placed again.
            if (menuOpen) PlaceMenu();
        }

        // The arrow's orientation and color follow whether the menu is open.
        void ApplyChevron()
        {
            if (menuBtnIcon == null) return;
            // The chevron is rotated 90 degrees when the menu is open and -90 when it is closed,
            // and it turns amber while open.
            menuBtnIcon.rectTransform.localRotation = Quaternion.Euler(0f, 0f, menuOpen ? 90f : -90f);
            menuBtnIcon.color = menuOpen ? GlassKit.AmberHover : GlassKit.Muted;
        }

        public bool MenuOpen => menuOpen;

        public void ToggleMenu() { if (menuOpen) CloseMenu(); else OpenMenu(); }

        public void OpenMenu()
        {
            // Opening is refused when the menu is already open, when there is no room, or when the
            // pill is hidden.
            if (menuOpen || currentRoom == null || panel == null || !panel.activeSelf) return;
            menuOpen = true;
            BuildMenu();
            ApplyChevron();
        }

        public void CloseMenu()
        {
            menuOpen = false;
            // SetActive(false) hides the menu this frame, because Destroy only removes the object
            // later in the frame.
            if (menuGo != null) { menuGo.SetActive(false); Destroy(menuGo); menuGo = null; }
            // Dropping these references leaves ApplySaveLook nothing to write to once the menu is
            // gone.
            saveLabel = null; saveIcon = null;
            menuEntries.Clear();
            ApplyChevron();
        }

        void WatchMenu()
        {
            if (!menuOpen) return;
            // Closes the menu if the pill has been hidden or deactivated under it.
            if (panel == null || !panel.activeInHierarchy) { CloseMenu(); return; }
            if (Input.GetKeyDown(KeyCode.Escape)) { CloseMenu(); return; }
            if (!Input.GetMouseButtonDown(0) && !Input.GetMouseButtonDown(1)) return;
            Canvas canvas = GetComponentInParent<Canvas>();
            // Screen-space overlay canvases need a null camera for RectTransformUtility hit tests;
            // other modes use the canvas's world camera.
            Camera cam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
            Vector2 p = Input.mousePosition;
            // Clicks inside the menu, or on RoomMenuUI's About button while it is active, keep the
            // menu open; any other left or right click closes it.
            if (menuRt != null && RectTransformUtility.RectangleContainsScreenPoint(menuRt, p, cam)) return;
            RectTransform about = RoomMenuUI.AboutButtonRect;
            if (about != null && about.gameObject.activeInHierarchy
                && RectTransformUtility.RectangleContainsScreenPoint(about, p, cam)) return;
            CloseMenu();
        }

        void PlaceMenu()
        {
            if (menuRt == null) return;
            // On a phone the menu is a child of this object and hangs centred 8 units below the
            // pill's bottom edge.
            if (PhoneLayout.Compact)
            {
                RectTransform pillRt = panel.GetComponent<RectTransform>();
                menuRt.anchorMin = menuRt.anchorMax = new Vector2(0.5f, 1f);
                menuRt.pivot = new Vector2(0.5f, 1f);
                menuRt.anchoredPosition = new Vector2(0f, -(pillRt.sizeDelta.y + 8f));
                return;
            }
            // Otherwise the menu is a child of the pill's parent, anchored to its right middle and
            // inset by CafeCanvasUI.RightEdgeInset.
            menuRt.anchorMin = menuRt.anchorMax = new Vector2(1f, 0.5f);
            menuRt.pivot = new Vector2(1f, 0.5f);
            menuRt.anchoredPosition = new Vector2(-CafeCanvasUI.RightEdgeInset, 0f);
        }

        void BuildMenu()
        {
            if (menuGo != null) Destroy(menuGo);
            menuEntries.Clear();

            RoomData room = currentRoom;
            bool owner = IsOwner(room);
            bool editable = CanEditRoom(room);

            bool compact = PhoneLayout.Compact;
            // Phone fonts are 15% larger, so a 13.5 row label becomes about 15.5.
            float FS(float v) => compact ? v * 1.15f : v;
            // The menu is at least 300 units wide, at most MenuMaxWidth and never wider than the
            // canvas less 28 units. For example, a 228 pill on a wide canvas gives 300, and innerW
            // is 268.
            float W = Mathf.Min(Mathf.Max(panel.GetComponent<RectTransform>().sizeDelta.x, 300f),
                MenuMaxWidth, PhoneLayout.CanvasWidth - 28f);
            float innerW = W - 32f;
            // Phone rows are at least 44 units high and grow with the touch scale: a TouchScale of
            // 0.8 gives ceil(50) + 4 = 54.
            float rowH = compact ? Mathf.Max(44f, Mathf.Ceil(40f / PhoneLayout.TouchScale) + 4f) : 40f;

            (GameObject go, Image bg, RectTransform rt) =
                GlassKit.Panel(compact || transform.parent == null ? transform : transform.parent,
                    "RoomMenu", W, 100f, 44f, 0.5f, 16, true);
            menuGo = go;
            menuRt = rt;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            if (bg != null) bg.raycastTarget = true;

            Canvas root = GetComponentInParent<Canvas>();
            // A nested canvas with override sorting at 40 above the root canvas draws the menu
            // over other UI; the GraphicRaycaster lets its rows receive clicks.
            Canvas c = go.AddComponent<Canvas>();
            c.overrideSorting = true;
            c.sortingOrder = (root != null ? root.sortingOrder : 0) + 40;
            go.AddComponent<GraphicRaycaster>();

            // The room's name heads the menu.
            float y = 14f;
            string name = room != null ? room.name : "";
            TextMeshProUGUI titleLabel = GlassKit.Label(go.transform, name,
                FS(16f), GlassKit.Text, GlassKit.Weight.Bold);
            titleLabel.textWrappingMode = TextWrappingModes.Normal;
            titleLabel.overflowMode = TextOverflowModes.Ellipsis;
            titleLabel.alignment = TextAlignmentOptions.TopLeft;
            // The title wraps to the menu width but is capped at three line heights, with the
            // ellipsis handling any overflow.
            float nameTextH = Mathf.Min(Mathf.Ceil(titleLabel.GetPreferredValues(name, innerW, 100000f).y) + 2f,
                LineHeight(titleLabel) * 3f);
            Place(titleLabel.rectTransform, 16f, y, innerW, nameTextH);
            y += nameTextH + 2f;

            // Official rooms read "Public room"; other rooms without an owner name fall back to
            // the lowercase "public room".
            string who = IsOfficial(room) ? "Public room"
                : (!string.IsNullOrEmpty(room.owner_name) ? "by " + room.owner_name : "public room");
            TextMeshProUGUI whoLabel = GlassKit.Label(go.transform, who,
                FS(12.5f), GlassKit.Muted, GlassKit.Weight.Regular);
            whoLabel.alignment = TextAlignmentOptions.Left;
            whoLabel.textWrappingMode = TextWrappingModes.NoWrap;
            float whoH = LineHeight(whoLabel);
            Place(whoLabel.rectTransform, 16f, y, innerW, whoH);
            y += whoH + 8f;

            if (!string.IsNullOrWhiteSpace(room.description))
            {
                string body = room.description.Trim();
                TextMeshProUGUI descLabel = GlassKit.Label(go.transform, body,
                    FS(13f), GlassKit.Bio, GlassKit.Weight.Regular);
                descLabel.textWrappingMode = TextWrappingModes.Normal;
                descLabel.overflowMode = TextOverflowModes.Ellipsis;
                descLabel.alignment = TextAlignmentOptions.TopLeft;
                // The description may take whatever height the canvas leaves after the popup top,
                // a 14-unit inset and fixed allowances of 380 and 130, but never less than 40. For
                // example, a 900-high canvas with PopupTop 80 gives 296.
                float descMaxH = Mathf.Max(40f,
                    PhoneLayout.CanvasHeight - 14f - PhoneLayout.PopupTop - 380f - 130f);
                float descH = Mathf.Min(
                    Mathf.Ceil(descLabel.GetPreferredValues(body, innerW, 100000f).y) + 2f,
                    descMaxH);
                Place(descLabel.rectTransform, 16f, y, innerW, descH);
                y += descH + 8f;
            }

            if (room.tags != null && room.tags.Length > 0)
            {
                RectTransform tagRow = GlassKit.WrapRow(go.transform, "Tags");
                foreach (string tag in room.tags)
                    if (!string.IsNullOrWhiteSpace(tag))
                        GlassKit.Tag(tagRow, tag.Replace('-', ' '), false,
                            compact ? 28f : 24f, FS(12f), 10f);
                // WrapLayout returns the wrapped height, and the cursor only moves when at least
                // one tag was laid out.
                float th = GlassKit.WrapLayout(tagRow, innerW, 6f, 6f);
                tagRow.anchorMin = new Vector2(0f, 1f);
                tagRow.anchorMax = new Vector2(0f, 1f);
                tagRow.pivot = new Vector2(0f, 1f);
                tagRow.anchoredPosition = new Vector2(16f, -y);
                tagRow.sizeDelta = new Vector2(innerW, th);
                if (th > 0f) y += th + 8f;
            }

            // Who's here, and how often the room has been saved or visited.
            var stats = new System.Collections.Generic.List<string> { hereCount + " here now" };
            if (room.max_players > 0) stats.Add("max " + room.max_players);
            stats.Add(room.likes + (room.likes == 1 ? " save" : " saves"));
            stats.Add(room.visit_count + (room.visit_count == 1 ? " visit" : " visits"));
            TextMeshProUGUI stat = GlassKit.Label(go.transform, string.Join("  ·  ", stats),
                FS(12f), GlassKit.Muted, GlassKit.Weight.Regular);
            stat.textWrappingMode = TextWrappingModes.Normal;
            stat.overflowMode = TextOverflowModes.Ellipsis;
            stat.alignment = TextAlignmentOptions.TopLeft;
            float statH = Mathf.Ceil(stat.GetPreferredValues(stat.text, innerW, 100000f).y) + 2f;
            Place(stat.rectTransform, 16f, y, innerW, statH);
            y += statH + 10f;

            menuEntries.Add("info");

            Place(GlassKit.Divider(go.transform, 1f).GetComponent<RectTransform>(), 16f, y, innerW, 1f);
            y += 7f;

            // Saving and sharing need a room id, so rooms without one get neither row.
            if (!string.IsNullOrEmpty(room.id))
            {
                (GameObject saveGo, TextMeshProUGUI saveText, Image saveImage) = ActionRow(go.transform, "kit-star",
                    "Save room", y, W, rowH, FS(13.5f), ToggleSaveFromMenu);
                saveLabel = saveText;
                saveIcon = saveImage;
                menuEntries.Add("save");
                y += rowH + 2f;
                // The row first shows the current savedState, then corrects itself when the server
                // reply arrives.
                ApplySaveLook();
                SupabaseClient ssc = SupabaseClient.Instance;
                ssc?.IsFollowingRoom(room.id, (bool isSaved) =>
                {
                    // Replies that arrive after the menu closed or the room changed are ignored,
                    // so a stale answer cannot relabel another room's row.
                    if (!menuOpen || currentRoom != room) return;
                    savedState = isSaved;
                    ApplySaveLook();
                }, (string _) => { });

                ActionRow(go.transform, "kit-globe", "Share", y, W, rowH, FS(13.5f),
                    () => ShareRoom(room));
                menuEntries.Add("share");
                y += rowH + 2f;
            }

            ActionRow(go.transform, "kit-star", "Project", y, W, rowH, FS(13.5f), () =>
            {
                CloseMenu();
                FindFirstObjectByType<ProjectCardUI>()?.Toggle();
            });
            menuEntries.Add("project");
            y += rowH + 2f;

            // Owners see "Questions" and everyone else sees "Ask the maker"; both rows open the
            // same board.
            GameObject qaGo = ActionRow(go.transform, "kit-qa", owner ? "Questions" : "Ask the maker", y, W, rowH, FS(13.5f), () =>
            {
                CloseMenu();
                FindFirstObjectByType<QABoardUI>()?.Toggle();
            }).Item1;
            // The owner's row gets a visible dot, placed 14 units in from its right edge, while
            // new questions are waiting.
            if (owner && QABoardUI.NewForHost > 0)
            {
                GameObject qaDot = NewDot(qaGo.transform, 0f, 0f);
                RectTransform qaDotRt = qaDot.GetComponent<RectTransform>();
                Vector2 tr = new Vector2(1f, 0.5f);
                qaDotRt.pivot = tr;
                qaDotRt.anchorMin = qaDotRt.anchorMax = tr;
                qaDotRt.anchoredPosition = new Vector2(-14f, 0f);
                qaDot.SetActive(true);
            }
            menuEntries.Add("qa");
            y += rowH + 2f;

            ActionRow(go.transform, "kit-img", "Photo of this room", y, W, rowH, FS(13.5f), () =>
            {
                CloseMenu();
                PhotoBooth.Take();
            });
            menuEntries.Add("photo");
            y += rowH + 2f;

            // Only the room's owner sees the away report.
            if (owner && AwayReportCardUI.Latest != null)
            {
                GameObject awayGo = ActionRow(go.transform, "kit-bell", "While you were away", y, W, rowH, FS(13.5f), () =>
                {
                    CloseMenu();
                    FindFirstObjectByType<AwayReportCardUI>()?.OpenLatest();
                }).Item1;
                if (AwayReportCardUI.HasUnreadReport)
                {
                    GameObject awayDot = NewDot(awayGo.transform, 0f, 0f);
                    RectTransform awayDotRt = awayDot.GetComponent<RectTransform>();
                    Vector2 tr = new Vector2(1f, 0.5f);
                    awayDotRt.pivot = tr;
                    awayDotRt.anchorMin = awayDotRt.anchorMax = tr;
                    awayDotRt.anchoredPosition = new Vector2(-14f, 0f);
                    awayDot.SetActive(true);
                }
                // The entry key records whether the report was unread when the menu was built.
                menuEntries.Add(AwayReportCardUI.HasUnreadReport ? "away-new" : "away");
                y += rowH + 2f;
            }

            y += 8f;
            // The final height is the cursor plus 8 units of bottom padding.
            menuRt.sizeDelta = new Vector2(W, y);
            PlaceMenu();
            // Moving the menu to last sibling draws it after every sibling it shares a parent
            // with.
            go.transform.SetAsLastSibling();
        }

        const float MenuMaxWidth = 360f;

        /// <summary>
        /// Places a rect by its top-left corner, with y counted downward from the parent's top.
        /// </summary>
        static void Place(RectTransform rt, float x, float y, float w, float h)
        {
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(w, h);
        }

        (GameObject go, TextMeshProUGUI label, Image icon) ActionRow(Transform parent, string icon,
            string text, float y, float W, float rowH, float fontSize,
            UnityEngine.Events.UnityAction onClick)
        {
            (GameObject go, Image bg, RectTransform rt) =
                CafeCanvasUI.CreatePanel(parent, "MenuRow_" + text, W - 12f, rowH, GlassKit.ClearSprite);
            // Rows are 12 units narrower than the menu and start at x = 6, leaving a 6-unit margin
            // on each side for the hover sprite.
            Place(rt, 6f, y, W - 12f, rowH);
            UnityEngine.UI.Button b = go.AddComponent<UnityEngine.UI.Button>();
            b.targetGraphic = bg;
            b.transition = Selectable.Transition.SpriteSwap;
            // The clear background swaps to the chip sprite on hover and to the hover chip sprite
            // on press.
            b.spriteState = new SpriteState { highlightedSprite = GlassKit.ChipSprite, pressedSprite = GlassKit.ChipHoverSprite };
            b.onClick.AddListener(onClick);

            var (iconGo, img) = UIIcons.Create(go.transform, icon, 18f, GlassKit.Muted);
            RectTransform it = iconGo.GetComponent<RectTransform>();
            it.anchorMin = new Vector2(0f, 0.5f);
            it.anchorMax = new Vector2(0f, 0.5f);
            it.pivot = new Vector2(0.5f, 0.5f);
            // The icon is centred 20 units from the left; the label starts at 40, clear of it.
            it.anchoredPosition = new Vector2(20f, 0f);

            TextMeshProUGUI label = GlassKit.Label(go.transform, text, fontSize,
                GlassKit.Text, GlassKit.Weight.SemiBold);
            label.alignment = TextAlignmentOptions.Left;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            RectTransform lrt = label.rectTransform;
            lrt.anchorMin = Vector2.zero;
            lrt.anchorMax = Vector2.one;
            lrt.offsetMin = new Vector2(40f, 0f);
            lrt.offsetMax = new Vector2(-10f, 0f);
            // The tuple lets the save row keep its label and icon for later updates, and other
            // rows attach dots to the row object.
            return (go, label, img);
        }

        /// <summary>The Save row's two states, kept on the row it labels.</summary>
        void ApplySaveLook()
        {
            if (saveLabel != null) saveLabel.text = savedState ? "Saved" : "Save room";
            if (saveIcon != null)
                saveIcon.color = savedState ? GlassKit.AmberHover : GlassKit.Muted;
        }

        void ToggleSaveFromMenu()
        {
            // Guests are stopped by GuestGate before any request is made.
            if (GuestGate.Block("save rooms")) return;
            SupabaseClient sc = SupabaseClient.Instance;
            RoomData room = currentRoom;
            if (sc == null || room == null || string.IsNullOrEmpty(room.id)) return;
            // The request asks for the opposite of the state the row currently shows.
            bool want = !savedState;
            sc.SaveRoom(room.id, want, () =>
            {
                savedState = want;
                // The local save count follows the toggle and is clamped so it never goes below
                // zero.
                room.likes = Mathf.Max(0, room.likes + (want ? 1 : -1));
                // Only the menu for the same room is repainted; a toast appears only when saving,
                // not when unsaving.
                if (menuOpen && currentRoom == room) ApplySaveLook();
                if (want) Toast("Room saved");
            }, (string err) =>
            {
                // Only the text before the first '|' is shown; an empty error reads "Request
                // failed".
                string msg = string.IsNullOrWhiteSpace(err) ? "Request failed" : err.Split('|')[0].Trim();
                // Anything over 90 characters becomes its first 87 plus "...", exactly 90 in
                // total.
                if (msg.Length > 90) msg = msg.Substring(0, 87) + "...";
                FindFirstObjectByType<ToastNotificationUI>()?.ShowToast("!", "Could not save", msg, CafeUI.AccentRed);
            });
        }

        void ShareRoom(RoomData room)
        {
            System.Action<string> copy = (string slug) =>
            {
                // An empty slug, from either source, copies nothing and shows no toast.
                if (string.IsNullOrEmpty(slug)) return;
                ClipboardUtil.Copy(RoomShareLinks.RoomUrl(slug));
                Toast("Link copied");
            };
            CloseMenu();   // the menu is in the way of the feedback below
            // A known slug is copied at once; otherwise the slug is fetched by room id and copied
            // when it arrives.
            if (!string.IsNullOrEmpty(room.slug)) { copy(room.slug); return; }
            SupabaseClient sc = SupabaseClient.Instance;
            sc?.GetRoomSlug(room.id, copy, null);
        }

        static void Toast(string text)
        {
            FindFirstObjectByType<ToastNotificationUI>()?.ShowToast("bean", text, "", CafeUI.AccentGreen);
        }

        /// <summary>Every rectangle the room pill owns, for tools and visual tests.</summary>
        public string DescribeForTest()
        {
            var sb = new System.Text.StringBuilder();
            // The JSON is written by hand; the key order and fields are what test tooling reads.
            sb.Append("{\"compact\":").Append(PhoneLayout.Compact ? "true" : "false");
            // Formatting with the invariant culture keeps a '.' decimal separator whatever the
            // machine's locale.
            sb.Append(",\"canvasWidth\":").Append(PhoneLayout.CanvasWidth.ToString("0.#",
                System.Globalization.CultureInfo.InvariantCulture));
            sb.Append(",\"screen\":{\"w\":").Append(Screen.width).Append(",\"h\":").Append(Screen.height).Append("}");
            sb.Append(",\"active\":").Append(panel != null && panel.activeInHierarchy ? "true" : "false");
            sb.Append(",\"menuOpen\":").Append(menuOpen ? "true" : "false");
            // Element boxes are only listed while the pill is visible.
            if (panel != null && panel.activeInHierarchy)
            {
                sb.Append(",\"elements\":[");
                // Box and Txt share this flag, so commas go between entries in any mix of the two.
                bool first = true;
                void Box(string name, RectTransform rt, bool shown)
                {
                    if (rt == null) return;
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append(PhoneTestHooks.RectJson(name, rt, shown));
                }
                void Txt(string name, TextMeshProUGUI t)
                {
                    if (t == null) return;
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append(PhoneTestHooks.TextJson(name, t));
                }
                Box("card", panel.GetComponent<RectTransform>(), true);
                Txt("name", roomNameText);
                Txt("info", roomInfoText);
                Box("here", chipRtRef, true);
                Box("menu", menuBtnRt, true);
                if (menuBtnDot != null)
                    Box("newdot", menuBtnDot.GetComponent<RectTransform>(), menuBtnDot.activeInHierarchy);
                sb.Append(']');
            }
            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>Opens, closes or toggles the room menu and describes it.</summary>
        public string MenuForTest(string value)
        {
            // "open" and "close" force a state; any other value toggles the menu.
            if (value == "open") OpenMenu();
            else if (value == "close") CloseMenu();
            else ToggleMenu();
            var sb = new System.Text.StringBuilder("{\"open\":").Append(menuOpen ? "true" : "false");
            sb.Append(",\"owner\":").Append(IsOwner(currentRoom) ? "true" : "false");
            sb.Append(",\"canEdit\":").Append(CanEditRoom(currentRoom) ? "true" : "false");
            // The menu rect and entries are added only while the menu is actually open.
            if (menuOpen && menuRt != null)
            {
                sb.Append(",\"rect\":").Append(PhoneTestHooks.RectJson("menu", menuRt, true));
                sb.Append(",\"entries\":[");
                for (int i = 0; i < menuEntries.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    sb.Append('"').Append(menuEntries[i]).Append('"');
                }
                sb.Append(']');
            }
            return sb.Append('}').ToString();
        }

        public void SetRoom(RoomData roomData)
        {
            // Changing rooms closes the menu, because its rows were built for the previous room.
            if (currentRoom != roomData && menuOpen) CloseMenu();
            currentRoom = roomData;
            // A null or nameless room hides the pill and closes the menu.
            if (roomData == null || string.IsNullOrEmpty(roomData.name))
            {
                if (panel != null) panel.SetActive(false);
                CloseMenu();
                return;
            }
            // Builds the UI here when SetRoom arrives before Start.
            if (panel == null) BuildUI();
            Refresh(roomData);
        }

        /// <summary>
        /// True from the moment a burst creates its root until it destroys it.
        /// </summary>
        public bool SparklesFlying => sparkleRoot != null;

        public void SparkleForTest()
        {
            // Only one burst runs at a time; calls made while one is flying are ignored.
            if (sparkleRoot == null) StartCoroutine(SparkleBurst());
        }
        string sparkledRoomId;   // re-walking into the room doesn't re-pop it

        void LookForLaunch(RoomData roomData)
        {
            // The marker survives repeated Refresh calls for the same room, but any other room
            // clears it, so coming back after visiting another room can sparkle again.
            if (sparkledRoomId != roomData.id) sparkledRoomId = null;   // new visit, one more chance
            SupabaseClient client = SupabaseClient.Instance;
            // Lookups are skipped when the client is missing or not configured, when the room has
            // no id, and for official rooms.
            if (client == null || !client.IsConfigured || string.IsNullOrEmpty(roomData.id)
                || IsOfficial(roomData)) return;
            string rid = roomData.id;
            client.GetProject(rid,
                (SupabaseClient.ProjectData project) =>
                {
                    // A room that has moved on since the request was sent keeps its own text.
                    if (currentRoom == null || currentRoom.id != rid || project == null) return;
                    // The maker's project takes over the pill's name and subtitle.
                    if (!string.IsNullOrWhiteSpace(project.title))
                    {
                        // The project title replaces the room name; the pitch replaces the
                        // subtitle only when it is not blank.
                        roomNameText.text = project.title.Trim();
                        if (!string.IsNullOrWhiteSpace(project.pitch))
                            roomInfoText.text = project.pitch.Trim();
                        Fit();
                    }
                    // The sparkle below is specifically for launch day.
                    if (!SupabaseClient.IsLaunchDateTodayUtc(project.launch_date, System.DateTime.UtcNow)) return;
                    {
                        // On launch day the subtitle is replaced again, in amber. Refresh sets the
                        // colour back to muted for the next room.
                        string proj = string.IsNullOrWhiteSpace(project.title) ? "our project" : project.title.Trim();
                        roomInfoText.text = "Launching today: " + proj;
                        roomInfoText.color = GlassKit.AmberHover;
                        Fit();
                    }
                    // The burst plays once per visit to a room.
                    if (sparkledRoomId != rid)
                    {
                        sparkledRoomId = rid;
                        StartCoroutine(SparkleBurst());
                    }
                }, (string _) => { });
        }

        /// <summary>Gold squares raining down the screen for a launch.</summary>
        GameObject sparkleRoot;

        System.Collections.IEnumerator SparkleBurst()
        {
            // Without a parent canvas there is nothing to draw on, so the burst ends and
            // sparkleRoot stays null.
            Canvas canvas = GetComponentInParent<Canvas>();
            if (canvas == null) yield break;
            Debug.Log("[Launch] sparkle burst");
            RectTransform canvasRt = (RectTransform)canvas.transform;
            sparkleRoot = new GameObject("LaunchSparkles", typeof(RectTransform));
            sparkleRoot.transform.SetParent(canvasRt, false);
            // The root is stretched over the whole canvas, so the flakes' top-centre anchors refer
            // to the canvas's top edge.
            CafeCanvasUI.StretchFill((RectTransform)sparkleRoot.transform);
            Color[] palette = new Color[] { GlassKit.Amber, GlassKit.AmberHover,
                new Color(1f, 0.93f, 0.78f), new Color(0.95f, 0.62f, 0.62f), GlassKit.GreenOk };
            const int count = 40;
            RectTransform[] flakes = new RectTransform[count];
            Image[] images = new Image[count];
            Vector2[] vel = new Vector2[count];
            float[] spin = new float[count];
            float w = canvasRt.rect.width, h = canvasRt.rect.height;
            for (int i = 0; i < count; i++)
            {
                GameObject go = new GameObject("Flake", typeof(RectTransform));
                go.transform.SetParent(sparkleRoot.transform, false);
                Image img = go.AddComponent<Image>();
                img.sprite = CafeCanvasUI.WhiteSprite;
                img.raycastTarget = false;
                img.color = palette[Random.Range(0, palette.Length)];
                RectTransform f = (RectTransform)go.transform;
                f.anchorMin = f.anchorMax = new Vector2(0.5f, 1f);
                float s = Random.Range(4f, 8f);
                f.sizeDelta = new Vector2(s, s * Random.Range(1f, 1.8f));   // slivers tumble better than squares
                // Flakes start 20 units below the top edge, within 12% of the canvas width either
                // side of centre.
                f.anchoredPosition = new Vector2(Random.Range(-0.12f, 0.12f) * w, -20f);
                f.localRotation = Quaternion.Euler(0f, 0f, Random.Range(0f, 360f));
                flakes[i] = f;
                images[i] = img;
                // Sideways speed is up to 18% of the canvas width per second. Vertical speed runs
                // from 10% down to 22% up, so most flakes first rise and then fall.
                vel[i] = new Vector2(Random.Range(-0.18f, 0.18f) * w, Random.Range(-0.10f, 0.22f) * h);
                spin[i] = Random.Range(-240f, 240f);
            }
            // The loop uses unscaled time, so the burst plays even when time scale is zero.
            const float life = 2.6f;
            for (float t = 0f; t < life; t += Time.unscaledDeltaTime)
            {
                float dt = Time.unscaledDeltaTime;
                // The fade factor stays at 1 for the first 1.7 seconds, then drops to 0 at 2.6.
                // For example, at t = 2.15 it is 0.5.
                float fade = Mathf.Clamp01((life - t) / 0.9f);   // last moments only
                for (int i = 0; i < count; i++)
                {
                    // A flake destroyed elsewhere is skipped rather than dereferenced.
                    if (flakes[i] == null) continue;
                    // Gravity pulls 30% of the canvas height per second squared, so even an upward
                    // flake turns back within a second.
                    vel[i].y -= 0.3f * h * dt;            // gravity
                    vel[i].x *= (1f - 0.8f * dt);         // air drag, sideways
                    flakes[i].anchoredPosition += vel[i] * dt;
                    flakes[i].localRotation *= Quaternion.Euler(0f, 0f, spin[i] * dt);
                    // Alpha peaks at 0.9 and follows the fade; at t = 2.15 it is 0.45.
                    Color c = images[i].color; c.a = fade * 0.9f; images[i].color = c;
                }
                yield return null;
            }
            // Destroying the root removes every flake with it; clearing the field lets
            // SparklesFlying report false and allows a new burst.
            Destroy(sparkleRoot);
            sparkleRoot = null;
        }

        void Refresh(RoomData roomData)
        {
            panel.SetActive(true);
            roomNameText.text = roomData.name;

            // A new room's saved state starts as not saved until the menu asks the server.
            savedState = false;          // unknown until the menu asks
            // "by <creator>" names the person without implying the room is theirs.
            string who = "public room";
            if (IsOfficial(roomData)) who = "Public room";
            else if (!string.IsNullOrEmpty(roomData.owner_name)) who = "by " + roomData.owner_name;
            roomInfoText.text = who;
            // Resets the colour, because a launch-day subtitle for an earlier room may have turned
            // it amber.
            roomInfoText.color = GlassKit.Muted;

            // The project reply may later replace the name and subtitle and call Fit again.
            LookForLaunch(roomData);   // a builder's room, on its project's day

            // Counting happens here directly, and the zeroed timer also makes Update recount on
            // the next frame.
            nextCountCheck = 0f;
            UpdateHereCount();
            // Fit runs last, after both texts and the count are set, because it measures all
            // three.
            Fit();
        }
    }
}
