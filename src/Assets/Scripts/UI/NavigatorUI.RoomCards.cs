/*
 * Builds the navigator's room cards and the preview panel for the selected room. CreateRoomCard
 * adds one row per room under a parent: a thumbnail, a text column with the name, a sub line and
 * an optional extra line, a numbers column with occupancy and saves, host edit and delete buttons,
 * and highlight rings. Clicking a row calls SelectRoom, which stores selectedRoom, shows or hides
 * the detail view, repopulates the public list when tab 0 is active, and calls
 * PopulateDetailPanel. PopulateDetailPanel clears and rebuilds the panel and its action buttons.
 * Its async callbacks check that selectedRoom is still the same room before they write.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using UnityEngine.Events;
using System;
using System.Collections.Generic;
using UnityEngine.Networking;
using NorsaVia.Platform;
using NorsaVia.Room;
using NorsaVia.Network;
using TMPro;

namespace NorsaVia.UI
{
    public partial class NavigatorUI : MonoBehaviour
    {
        /// <summary>
        /// Appends one card and a 4-unit spacer to parent. When showDelete is true the card is in
        /// host mode: the sub line becomes a regulars placeholder, the project line moves to the
        /// extra line, and edit and delete buttons are added. extraLine and extraColor supply an
        /// optional third text line.
        /// </summary>
        void CreateRoomCard(RectTransform parent, RoomData room, bool showDelete, string extraLine = null,
            Color? extraColor = null)
        {
            // Can be null. Every use below goes through ?., so the stats requests are skipped when
            // there is no client.
            var sc = SupabaseClient.Instance;

            // --- Row: photo | text | numbers ---------------------------------
            var row = new GameObject("RoomCard", typeof(RectTransform));
            row.transform.SetParent(parent, false);
            var rowImage = row.AddComponent<Image>();
            rowImage.sprite = GlassKit.ChipSprite;
            rowImage.type = Image.Type.Sliced;
            var rowElement = row.AddComponent<LayoutElement>();
            // This is the base height for two text lines. The extra-line block further down adds
            // 16 to it when a third line is shown.
            rowElement.preferredHeight = 64f;
            rowElement.minHeight = 64f;
            rowElement.flexibleWidth = 1f;
            var rowLayout = row.AddComponent<HorizontalLayoutGroup>();
            rowLayout.padding = new RectOffset(8, 8, 6, 6);
            rowLayout.spacing = 10f;
            rowLayout.childAlignment = TextAnchor.MiddleLeft;
            rowLayout.childControlWidth = true;
            rowLayout.childControlHeight = true;
            rowLayout.childForceExpandWidth = false;
            rowLayout.childForceExpandHeight = false;

            // Picture returns a tuple whose first item is the image GameObject. It gets the room's
            // palette and is then handed to LoadRoomThumbnail.
            var pictureGo = GlassKit.Picture(row.transform, 56f, 40f, 7, RoomPalette(room)).Item1;
            pictureGo.name = "RoomPic";
            LoadRoomThumbnail(pictureGo, room);
            var pictureElement = pictureGo.AddComponent<LayoutElement>();
            pictureElement.preferredWidth = 56f;
            pictureElement.minWidth = 56f;
            pictureElement.preferredHeight = 40f;
            pictureElement.minHeight = 40f;

            var textColumn = new GameObject("Text", typeof(RectTransform));
            textColumn.transform.SetParent(row.transform, false);
            var textElement = textColumn.AddComponent<LayoutElement>();
            textElement.flexibleWidth = 1f;
            textElement.minWidth = 40f;
            textElement.preferredHeight = 44f;
            var textLayout = textColumn.AddComponent<VerticalLayoutGroup>();
            textLayout.spacing = 1f;
            textLayout.childAlignment = TextAnchor.MiddleLeft;
            textLayout.childControlWidth = true;
            textLayout.childControlHeight = true;
            textLayout.childForceExpandWidth = true;
            textLayout.childForceExpandHeight = false;

            var nameRow = new GameObject("NameRow", typeof(RectTransform));
            nameRow.transform.SetParent(textColumn.transform, false);
            var nameLayout = CafeCanvasUI.AddHorizontalLayout(nameRow, 6f, true, true);
            nameLayout.childControlWidth = true;
            nameLayout.childForceExpandWidth = false;
            nameLayout.childForceExpandHeight = false;
            nameLayout.childAlignment = TextAnchor.MiddleLeft;
            nameRow.AddComponent<LayoutElement>().preferredHeight = 20f;
            var titleText = GlassStyle.Text(nameRow.transform, room.name, GlassStyle.Role.Body);
            // NoWrap with Ellipsis keeps a long room name on one line and truncates it instead of
            // growing the row.
            titleText.textWrappingMode = TextWrappingModes.NoWrap;
            titleText.overflowMode = TextOverflowModes.Ellipsis;
            var titleLayout = titleText.gameObject.AddComponent<LayoutElement>();
            titleLayout.flexibleWidth = 1f;
            titleLayout.minWidth = 20f;
            titleLayout.preferredHeight = 18f;
            titleText.gameObject.name = "RoomName";

            bool here = IsHere(room);
            // A feed room must pass both checks: it is an official cafe room and its name is
            // recognised by NewsFeed.
            bool feedRoom = IsOfficialCafeRoom(room)
                && NewsFeed.IsFeedRoomName(room.name);
            // Prefixes the sub line with an amber "You're here" when the local user is in this
            // room.
            string here0 = here ? $"<color=#{ColorUtility.ToHtmlStringRGB(GlassKit.AmberHover)}>You're here</color> · " : "";
            // The "Public room" prefix appears only for official rooms that are not the feed room,
            // and only outside the compact phone layout.
            string publicHere0 = IsOfficialCafeRoom(room) && !feedRoom && !PhoneLayout.Compact ? "Public room · " : "";
            // Outside host mode the room's project line takes the place of RoomSubLine when it is
            // non-empty. For example, an official non-feed room with project line "Quiz night"
            // reads "Public room · Quiz night".
            var nameLine0 = showDelete ? null : RoomProjects.Line(room.id, room.name);
            string sub = here0 + publicHere0 + (!string.IsNullOrEmpty(nameLine0) ? nameLine0 : RoomSubLine(room));
            var subText = GlassStyle.Text(textColumn.transform, sub, GlassStyle.Role.Small);
            subText.richText = true;
            subText.textWrappingMode = TextWrappingModes.NoWrap;
            subText.overflowMode = TextOverflowModes.Ellipsis;
            subText.gameObject.AddComponent<LayoutElement>().preferredHeight = 16f;

            if (feedRoom && string.IsNullOrEmpty(extraLine)) extraLine = "";

            // A board label wins over any extraLine the caller passed and forces the amber colour.
            string boardLabel = CafeBoard.RoomLabel(room.id);
            if (!string.IsNullOrEmpty(boardLabel)) { extraLine = boardLabel; extraColor = GlassKit.Amber; }
            // In host mode the project line is shown here instead of on the sub line, but only if
            // nothing else has claimed the extra line.
            if (showDelete && !string.IsNullOrEmpty(RoomProjects.Line(room.id, room.name)) && string.IsNullOrEmpty(extraLine))
                extraLine = RoomProjects.Line(room.id, room.name);

            // In host mode an extra line is drawn only when there is text for it. Otherwise it is
            // drawn for any non-empty text or for a feed room, even one with no text.
            if (!showDelete || !string.IsNullOrEmpty(extraLine))
            {
                if (!string.IsNullOrEmpty(extraLine) || feedRoom)
                {
                    // Feed rooms get a red dot and "Live". The " · " separator is added only when
                    // text follows it.
                    string live = feedRoom
                        ? $"<color=#{ColorUtility.ToHtmlStringRGB(GlassKit.ErrorText)}>●</color> Live" + (string.IsNullOrEmpty(extraLine) ? "" : " · ")
                        : "";
                    // Drops the 8-character "Latest: " prefix for feed rooms, so "Latest: Rain
                    // tonight" displays as "● Live · Rain tonight".
                    if (feedRoom && !string.IsNullOrEmpty(extraLine) && extraLine.StartsWith("Latest: "))
                        extraLine = extraLine.Substring(8);
                    string extraFull = live + extraLine;
                    var extra = GlassStyle.Text(textColumn.transform, extraFull, GlassStyle.Role.Small,
                                                  extraColor ?? GlassKit.Muted);
                    extra.richText = true;
                    extra.gameObject.name = "ExtraLine";
                    extra.textWrappingMode = TextWrappingModes.NoWrap;
                    extra.overflowMode = TextOverflowModes.Ellipsis;
                    extra.gameObject.AddComponent<LayoutElement>().preferredHeight = 16f;
                    // The row and the text column each grow by 16 to fit the extra line. minHeight
                    // is kept equal to the new preferred height so the parent layout cannot
                    // squeeze the row back to 64.
                    rowElement.preferredHeight += 16f;
                    rowElement.minHeight = rowElement.preferredHeight;
                    textElement.preferredHeight += 16f;
                }
            }

            if (showDelete)
            {
                // In host mode the sub line is a fixed placeholder, whatever was assigned above.
                subText.text = "Regulars …";
                // An invisible image stretched over the sub line. Its alpha is 0, but
                // raycastTarget is left at its default, so it can still take pointer events over
                // that text.
                var statsHit = new GameObject("StatsHit", typeof(RectTransform));
                statsHit.transform.SetParent(subText.transform, false);
                CafeCanvasUI.StretchFill(statsHit.GetComponent<RectTransform>());
                var statsHitImage = statsHit.AddComponent<Image>();
                statsHitImage.sprite = CafeCanvasUI.WhiteSprite;
                statsHitImage.color = new Color(1f, 1f, 1f, 0f);
                // A value of -1 means no reply yet. The two request callbacks write only into
                // these captured locals.
                int regularCount = -1;
                long brought = -1L;
                long cafeSent = -1L;
                string[] regularNames = null;
                // The error callback is null, so a failed attribution request leaves brought and
                // cafeSent at -1 with no log.
                sc?.GetRoomGrowthAttribution(room.id, (broughtCount, sentCount) =>
                {
                    brought = broughtCount;
                    cafeSent = sentCount;
                }, null);
                sc?.GetRoomRegulars(room.id, regulars =>
                {
                    // A null regulars array counts as zero regulars, not as a failure.
                    regularCount = regulars != null ? regulars.Length : 0;
                }, err => Debug.LogWarning($"[Regulars] Could not load room regulars: {err}"));
            }

            // --- Numbers column: current occupancy / capacity and saves ------
            var numbers = new GameObject("Numbers", typeof(RectTransform));
            numbers.transform.SetParent(row.transform, false);
            var numbersLayout = numbers.AddComponent<VerticalLayoutGroup>();
            numbersLayout.spacing = 0f;
            numbersLayout.childAlignment = TextAnchor.MiddleRight;
            numbersLayout.childControlWidth = true;
            numbersLayout.childControlHeight = true;
            numbersLayout.childForceExpandWidth = false;
            numbersLayout.childForceExpandHeight = false;
            var numbersElement = numbers.AddComponent<LayoutElement>();
            numbersElement.preferredWidth = 52f;
            numbersElement.minWidth = 52f;
            numbersElement.preferredHeight = 50f;

            // Limited or full rooms show a fraction, for example PeopleShown 3 with max_players 8
            // gives "3/8". Other rooms show only present_now.
            bool limited = IsLimited(room);
            bool full = IsFull(room);
            string hereText = (limited || full) ? $"{PeopleShown(room)}/{room.max_players}" : room.present_now.ToString();
            // Green = actually occupied; amber = full; faint = empty.
            bool reserved = IsFull(room);
            Color hereColor = reserved ? GlassKit.Amber
                         : room.present_now > 0 ? GlassKit.GreenOk : GlassKit.Faint;
            var hereGroup = new GameObject("Live", typeof(RectTransform));
            hereGroup.transform.SetParent(numbers.transform, false);
            var hereLayout = hereGroup.AddComponent<VerticalLayoutGroup>();
            // Negative spacing pulls the small caption up under the large count.
            hereLayout.spacing = -2f;
            hereLayout.childAlignment = TextAnchor.MiddleRight;
            hereLayout.childControlWidth = true;
            hereLayout.childControlHeight = true;
            hereLayout.childForceExpandWidth = true;
            hereLayout.childForceExpandHeight = false;
            hereGroup.AddComponent<LayoutElement>().preferredHeight = 36f;
            var hereLabel = GlassKit.Label(hereGroup.transform, hereText, 22f, hereColor, GlassKit.Weight.Bold);
            hereLabel.gameObject.name = "HereCount";
            hereLabel.textWrappingMode = TextWrappingModes.NoWrap;
            hereLabel.overflowMode = TextOverflowModes.Overflow;
            hereLabel.alignment = TextAlignmentOptions.MidlineRight;
            hereLabel.gameObject.AddComponent<LayoutElement>().preferredHeight = 24f;
            var hereWord = GlassKit.Label(hereGroup.transform, reserved ? "full" : "here",
                                           10f, GlassKit.Faint, GlassKit.Weight.SemiBold);
            hereWord.gameObject.name = "HereCaption";
            hereWord.textWrappingMode = TextWrappingModes.NoWrap;
            hereWord.alignment = TextAlignmentOptions.MidlineRight;
            hereWord.overflowMode = TextOverflowModes.Overflow;
            hereWord.gameObject.AddComponent<LayoutElement>().preferredHeight = 13f;

            UITooltip.Attach(hereGroup,
                limited ? $"{PeopleShown(room)} of {room.max_players} places taken" + (reserved ? " (full)" : "")
                        : room.present_now == 1 ? "1 person here now" : $"{room.present_now} people here now");
            bool saved = savedIds.Contains(room.id);
            // The saves row appears only if the local user saved the room or it has at least one
            // like. An unsaved room's star is muted at 35% alpha.
            if (saved || room.likes > 0)
            {
                var saves = new GameObject("Saves", typeof(RectTransform));
                saves.transform.SetParent(numbers.transform, false);
                var savesLayout = CafeCanvasUI.AddHorizontalLayout(saves, 3f, true, true);
                savesLayout.childAlignment = TextAnchor.MiddleRight;
                savesLayout.childForceExpandWidth = false;
                savesLayout.childForceExpandHeight = false;
                saves.AddComponent<LayoutElement>().preferredHeight = 13f;
                var savedMark = new GameObject("SavedMark", typeof(RectTransform));
                savedMark.transform.SetParent(saves.transform, false);
                var markImg = savedMark.AddComponent<Image>();
                markImg.sprite = UIIcons.Get("kit-star");
                markImg.color = saved ? GlassKit.Amber : new Color(GlassKit.Muted.r, GlassKit.Muted.g, GlassKit.Muted.b, 0.35f);
                markImg.raycastTarget = false;
                var markLayout = savedMark.AddComponent<LayoutElement>();
                markLayout.preferredWidth = 9f;
                markLayout.minWidth = 9f;
                markLayout.preferredHeight = 9f;
                markLayout.minHeight = 9f;

                var savesLabel = GlassKit.Label(saves.transform, room.likes.ToString(), 10f, saved ? GlassKit.AmberHover : GlassKit.Faint, GlassKit.Weight.Regular);
                savesLabel.textWrappingMode = TextWrappingModes.NoWrap;
                savesLabel.alignment = TextAlignmentOptions.MidlineRight;
                savesLabel.overflowMode = TextOverflowModes.Overflow;
                var numberLayout = savesLabel.gameObject.AddComponent<LayoutElement>();
                // Width is the measured text width rounded up, with a minimum of 6. A measurement
                // of 13.2 for "42" gives 14, and a single narrow digit measuring 5 gives 6.
                numberLayout.preferredWidth = Mathf.Max(6f, Mathf.Ceil(savesLabel.GetPreferredValues(room.likes.ToString()).x));
                numberLayout.minWidth = numberLayout.preferredWidth;
                numberLayout.preferredHeight = 13f;
                UITooltip.Attach(saves, saved ? $"You saved this room · {room.likes} saves"
                                              : $"{room.likes} saves");
            }

            // --- Host controls ------------------------------------------------
            if (showDelete)
            {
                // The host tiles sit inside the row. Edit opens CreateOrEditRoom for this room,
                // and delete starts the ConfirmAndDeleteRoom coroutine.
                var editTile = GlassKit.IconButton(row.transform, "pencil", () => CreateOrEditRoom(room), 26f, "Edit room").Item1;
                var editLayout = editTile.AddComponent<LayoutElement>();
                editLayout.preferredWidth = 26f;
                editLayout.minWidth = 26f;
                editLayout.preferredHeight = 26f;
                var deleteTile = GlassKit.IconButton(row.transform, "trash-2",
                    () => StartCoroutine(ConfirmAndDeleteRoom(room)), 26f, "Delete room",
                    true, GlassKit.ErrorText, GlassKit.ErrorText).Item1;
                var deleteLayout = deleteTile.AddComponent<LayoutElement>();
                deleteLayout.preferredWidth = 26f;
                deleteLayout.minWidth = 26f;
                deleteLayout.preferredHeight = 26f;
            }

            // The whole row acts as the selection button. SpriteSwap shows the hover chip sprite
            // on highlight and press, with no colour tint.
            var button = row.AddComponent<Button>();
            button.targetGraphic = rowImage;
            button.transition = Selectable.Transition.SpriteSwap;
            button.spriteState = new SpriteState { highlightedSprite = GlassKit.ChipHoverSprite, pressedSprite = GlassKit.ChipHoverSprite };
            rowImage.canvasRenderer.SetColor(Color.white);
            UITooltip.Attach(row, room.name);
            // lastClick is captured separately for each card. A click within 0.3 s of the last
            // accepted one is ignored, so a double click at 1.00 s and 1.15 s calls SelectRoom
            // once. Unscaled time keeps this working when timeScale changes.
            float lastClick = -1f;
            button.onClick.AddListener(() =>
            {
                if (Time.unscaledTime - lastClick < 0.3f) return;
                lastClick = Time.unscaledTime;
                SelectRoom(room);
            });
            if (here)
            {
                // The amber ring sets ignoreLayout so it stretches over the whole row instead of
                // taking a slot in the horizontal layout. raycastTarget is off so clicks reach the
                // row button.
                var ring = new GameObject("HereRing", typeof(RectTransform));
                ring.transform.SetParent(row.transform, false);
                CafeCanvasUI.StretchFill(ring.GetComponent<RectTransform>());
                var ringImage = ring.AddComponent<Image>();
                ringImage.sprite = GlassKit.CardSelectedSprite;
                ringImage.type = Image.Type.Sliced;
                ringImage.color = new Color(GlassKit.Amber.r, GlassKit.Amber.g, GlassKit.Amber.b, 0.85f);
                ringImage.raycastTarget = false;
                ring.AddComponent<LayoutElement>().ignoreLayout = true;
            }
            // The selection ring uses the same sprite at its default colour. It is drawn only when
            // a room is selected and the ids match.
            if (selectedRoom != null && room.id == selectedRoom.id)
            {
                var selGo = new GameObject("SelRing", typeof(RectTransform));
                selGo.transform.SetParent(row.transform, false);
                CafeCanvasUI.StretchFill(selGo.GetComponent<RectTransform>());
                var selImg = selGo.AddComponent<Image>();
                selImg.sprite = GlassKit.CardSelectedSprite;
                selImg.type = Image.Type.Sliced;
                selImg.raycastTarget = false;
                selGo.AddComponent<LayoutElement>().ignoreLayout = true;
            }
            GlassKit.Spacer(parent, 4f);
        }

        /// <summary>
        /// Passing null clears the selection and hides the detail view without rebuilding the
        /// panel.
        /// </summary>
        void SelectRoom(RoomData room)
        {
            selectedRoom = room;
            ShowDetail(room != null);
            // Only the public tab is repopulated here, which lets its cards be rebuilt with the
            // new selectedRoom for the selection ring.
            if (activeTab == 0)
                PopulateRoomList(publicListContent, publicRooms, false);
            if (room != null)
                PopulateDetailPanel();
        }

        /// Build the room preview panel contents from selectedRoom.
        void PopulateDetailPanel()
        {
            // With no detail container there is nothing to rebuild, and detailActions is left
            // untouched too.
            if (detailContent == null) return;
            ClearChildren(detailContent);
            if (detailActions != null)
            {
                // Loops in reverse because children are removed while iterating, and skips
                // children named "Line". In play mode Destroy is deferred to the end of the frame,
                // so the child is deactivated first to hide it at once. Outside play mode
                // DestroyImmediate is used instead.
                for (int i = detailActions.childCount - 1; i >= 0; i--)
                {
                    var child = detailActions.GetChild(i).gameObject;
                    if (child.name == "Line") continue;
                    if (Application.isPlaying)
                    {
                        child.SetActive(false);
                        Destroy(child);
                    }
                    else
                    {
                        DestroyImmediate(child);
                    }
                }
            }
            // With no selection the panel shows only a hint, sized to one room row, and no action
            // buttons.
            if (selectedRoom == null)
            {
                var hint = GlassStyle.Text(detailContent, "Pick a room\nto see details", GlassStyle.Role.Body, GlassKit.Muted);
                hint.alignment = TextAlignmentOptions.Center;
                hint.gameObject.AddComponent<LayoutElement>().preferredHeight = RoomRowHeight;
                return;
            }
            var room = selectedRoom;
            var supabase = SupabaseClient.Instance;
            var picGo = GlassKit.Picture(detailContent, 306f, 128f, 12, RoomPalette(room)).Item1;
            picGo.name = "RoomPic";
            LoadRoomThumbnail(picGo, room);
            var picLayout = picGo.AddComponent<LayoutElement>();
            picLayout.preferredHeight = picLayout.minHeight = 128f;
            GlassKit.Spacer(detailContent, 12f);
            var nameText = GlassStyle.Text(detailContent, room.name, GlassStyle.Role.H1);
            nameText.textWrappingMode = TextWrappingModes.NoWrap;
            nameText.gameObject.AddComponent<LayoutElement>().preferredHeight = 28f;
            GlassStyle.Gap(detailContent, 4f);
            // Official rooms say "Public room", other rooms credit owner_name when it is set, and
            // otherwise there is no prefix.
            string owner = IsOfficialCafeRoom(room) ? "Public room · " : string.IsNullOrEmpty(room.owner_name) ? "" : $"by {room.owner_name} · ";
            var meta = GlassStyle.Text(detailContent,
                $"{owner}{(IsLimited(room) || IsFull(room) ? PeopleShown(room) : room.present_now)}/{room.max_players} here · {room.likes} saves · {room.visit_count} visits",
                GlassStyle.Role.Small);
            meta.textWrappingMode = TextWrappingModes.NoWrap;
            meta.gameObject.AddComponent<LayoutElement>().preferredHeight = 20f;
            bool hasTags = room.tags != null && room.tags.Length > 0;
            if (room.host_is_in || hasTags)
            {
                GlassStyle.Gap(detailContent, 12f);
                var tagsRow = GlassKit.WrapRow(detailContent, "TagsRow");
                if (room.host_is_in) GlassKit.Tag(tagsRow, "Host is in", true, 24f, 12f, 10f);
                if (hasTags)
                    foreach (var tag in room.tags)
                        if (!string.IsNullOrEmpty(tag)) GlassKit.Tag(tagsRow, TagLabel(tag), false, 24f, 12f, 10f);
                // The wrap width of 306 matches the picture width, so the tags line up with the
                // panel's content width.
                GlassKit.WrapLayout(tagsRow, 306f, 8f, 8f);
            }
            if (!string.IsNullOrEmpty(room.description))
            {
                GlassKit.Spacer(detailContent, 12f);
                var desc = GlassStyle.Text(detailContent, room.description, GlassStyle.Role.Body, GlassKit.Bio);
                // The description's height is measured at the same 306 width, so wrapped text gets
                // enough vertical room.
                desc.gameObject.AddComponent<LayoutElement>().preferredHeight = Mathf.Ceil(desc.GetPreferredValues(room.description, 306f, 0f).y);
            }
            // Current project on the room's detail card.
            if (supabase != null && supabase.IsConfigured && !string.IsNullOrEmpty(room.id))
            {
                GetRoomProject(room.id, project =>
                {
                    // The callback may arrive after the user picked another room or after the
                    // panel was destroyed. The reference check on selectedRoom drops stale results
                    // instead of adding a project to the wrong room.
                    if (project == null || detailContent == null || selectedRoom != room) return;
                    GlassStyle.Gap(detailContent, 24f);
                    var ov = GlassStyle.Overline(detailContent, "Project");
                    ov.gameObject.AddComponent<LayoutElement>().preferredHeight = 16f;
                    GlassStyle.Gap(detailContent, 8f);
                    var proj = GlassStyle.H3(detailContent, project.title);
                    proj.gameObject.AddComponent<LayoutElement>().preferredHeight = 20f;
                    if (!string.IsNullOrEmpty(project.pitch))
                    {
                        var pitch = GlassStyle.Text(detailContent, project.pitch, GlassStyle.Role.Body, GlassKit.Muted);
                        pitch.gameObject.AddComponent<LayoutElement>().preferredHeight =
                            Mathf.Ceil(pitch.GetPreferredValues(project.pitch, 306f, 0f).y);
                    }
                });
            }
            // Primary "Enter room" button — greyed out when you're already there.
            if (detailActions != null)
            {
                bool here = IsHere(room);
                // A full room blocks entry only when CanEnterFull refuses it.
                bool full = IsFull(room) && !CanEnterFull(room);
                var (enterGo, enterBtn, _) = GlassKit.Btn(detailActions,
                    here ? "You are here" : (joinInProgress ? "Joining..." : (full ? $"Room full ({PeopleShown(room)}/{room.max_players})" : "Enter room")),
                    () => EnterRoom(room), here || full ? 'c' : 'p', null, 36f, true, null);
                // The button is disabled while any join is in progress, as well as when here or
                // full, so EnterRoom cannot be started twice from this panel.
                enterBtn.interactable = !joinInProgress && !here && !full;
                // "Save" follows this room.
                bool wasSaved = savedIds.Contains(room.id);
                // The first label comes from the local savedIds cache. The server check below
                // corrects both the cache and the label.
                var (saveGo, saveBtn, saveLbl) = GlassKit.Btn(detailActions, wasSaved ? "Saved" : "Save", null, 'c', "kit-star", 36f, false, null);
                saveGo.name = "SaveButton";
                UITooltip.Attach(saveGo,
                    "Save: find this room under Favorites and get a notice when the host is in or an event starts.");
                // ToggleSave receives the button, its label and its GameObject so it can update
                // them after the request.
                saveBtn.onClick.AddListener(() => ToggleSave(room, saveBtn, saveLbl, saveGo));
                // Updates savedIds from the server answer. It skips the update if the label is
                // gone or the selection has moved to another room. A failure is reported through
                // ShowDataError.
                supabase?.IsFollowingRoom(room.id, isSaved =>
                {
                    if (saveLbl == null || selectedRoom != room) return;
                    if (isSaved) savedIds.Add(room.id); else savedIds.Remove(room.id);
                    GlassKit.SetBtnText(saveLbl, isSaved ? "Saved" : "Save");
                }, err => ShowDataError($"Save status failed: {err}"));
                // "Copy link" — copies a ?r= link to this room.
                var (_, shareBtn, _) = GlassKit.SquareButton(detailActions, "kit-globe", null, "Copy room link", true);
                shareBtn.onClick.AddListener(() =>
                {
                    // Keeps only the scheme, host and port of DesktopPlatform.Absolute and adds an
                    // escaped ?r= slug, so a slug "a b" becomes ?r=a%20b. An empty slug copies
                    // nothing and shows no toast.
                    Action<string> copy = slug =>
                    {
                        if (string.IsNullOrEmpty(slug)) return;
                        string baseUrl = new System.Uri(DesktopPlatform.Absolute).GetLeftPart(System.UriPartial.Authority);
                        ClipboardUtil.Copy($"{baseUrl}/?r={Uri.EscapeDataString(slug)}");
                        ShowDataToast("Room link copied");
                    };
                    // Uses the slug already on the room when there is one. Otherwise it asks the
                    // server for it, and nothing happens if there is no client.
                    if (!string.IsNullOrEmpty(room.slug)) copy(room.slug);
                    else supabase?.GetRoomSlug(room.id, copy);
                });
            }
        }
    }
}
