/*
 * Shows a modal card for one plaza room and lets the player either go there or close it. Show
 * closes any open card, attaches a new full-screen object to a canvas and calls Build. Build lays
 * out the picture, identity lines, people count, tags, description, a hidden hint and the footer
 * buttons, then fits the panel to its body. Two server calls and a picture coroutine may change
 * the card later: the project block is inserted above the hint, and the live count rewrites the
 * people line and the hint, each followed by a refit. One static reference tracks the open card,
 * and Escape, the backdrop, the header and the Close button all close it.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using TMPro;
using NorsaVia.Room;
using NorsaVia.Network;
using NorsaVia.Platform;

namespace NorsaVia.UI
{
    /// <summary>
    /// Plaza room card: room picture + title + "by owner" + live people +
    /// tags + description, a state hint line, then [Go there] + Close sharing one 36px
    /// row. The room picture uses a picture slot filled from thumbnail_url or a local
    /// badge. The live count is GetRoomPeople(map[room.id]).
    ///
    /// Go there closes the card and hands the room to the enter callback.
    ///
    /// Everything renders inside the body; the footer holds only the Go there /
    /// Close row, so it never overlaps the card contents.
    /// </summary>
    public class PlazaRoomCardUI : MonoBehaviour
    {
        /// <summary>
        /// Inner (308) is this width less 16px padding on each side; every wrapped text on the card
        /// is measured at that inner width.
        /// </summary>
        const float CardW = 340f;
        const float Inner = 308f; // CardW minus pad 16 * 2

        /// <summary>
        /// The card now on screen, or null. Show replaces it, and OnDestroy clears it only while it
        /// still points at that instance, so a card destroyed late can't clear its replacement.
        /// </summary>
        static PlazaRoomCardUI current;
        public static bool IsOpen => current != null;

        RoomData room;
        Action<RoomData> onGo;

        RectTransform panelRt;
        GameObject body;
        TextMeshProUGUI peopleLabel;
        TextMeshProUGUI hintLabel;
        GameObject hintGap;
        Button goButton;
        TextMeshProUGUI goLabel;
        Image dot;
        /// <summary>
        /// Starts as the room's present_now and is overwritten by the live room map; it drives the
        /// count text, the dot colour and the full-room check.
        /// </summary>
        int people;
        /// <summary>
        /// True only when the game's current room has the same non-empty id; it relabels and
        /// disables Go there and selects the "you are here" hint.
        /// </summary>
        bool here;

        /// <summary>(test hook) Concatenated text of every label on the card.</summary>
        public static string TestText()
        {
            // Only active labels are read (includeInactive is false), so the hint label adds
            // nothing while UpdateHint keeps it hidden.
            if (current == null) return "closed";
            var sb = new StringBuilder();
            foreach (var t in current.GetComponentsInChildren<TextMeshProUGUI>(false))
                sb.Append(t.text).Append(" | ");
            return sb.ToString();
        }

        public static void Close()
        {
            if (current != null) Destroy(current.gameObject);
            // Clearing the reference at once makes IsOpen false immediately, although Unity
            // removes the object only at the end of the frame.
            current = null;
        }

        public static void Show(RoomData room, Action<RoomData> enter)
        {
            if (room == null) return;
            Close();
            // Anchor to the hub's canvas, falling back to any canvas.
            var hub = UnityEngine.Object.FindFirstObjectByType<FurnitureInfoPanelUI>();
            // The hub panel's parent is used, so the card becomes a sibling of the panel rather
            // than its child; with no hub or no parent the first canvas is used, and with no
            // canvas nothing is shown.
            Transform anchor = hub != null ? hub.transform.parent : null;
            if (anchor == null)
            {
                var canvas = UnityEngine.Object.FindFirstObjectByType<Canvas>();
                if (canvas == null) return;
                anchor = canvas.transform;
            }

            var go = new GameObject("PlazaRoomCard", typeof(RectTransform));
            go.transform.SetParent(anchor, false);
            // Last sibling draws above the other UI under the same parent.
            go.transform.SetAsLastSibling();
            CafeCanvasUI.StretchFill((RectTransform)go.transform);
            current = go.AddComponent<PlazaRoomCardUI>();
            current.room = room;
            current.onGo = enter;
            // Fields are set before Build because Build reads the room and wires onGo into the Go
            // there button.
            current.Build();
        }

        void Update()
        {
            if (Input.GetKeyDown(KeyCode.Escape)) Close();
        }

        void OnDestroy()
        {
            if (current == this) current = null;
        }

        void Build()
        {
            var manager = UnityEngine.Object.FindFirstObjectByType<GameManager>();
            // A room with an empty id is never treated as the current room, even when the current
            // room's id is also empty.
            here = manager != null && manager.CurrentRoomData != null &&
                   !string.IsNullOrEmpty(room.id) && manager.CurrentRoomData.id == room.id;
            people = room.present_now;

            // modal backdrop: dim + block clicks behind the card
            var bg = new GameObject("Backdrop", typeof(RectTransform), typeof(Image), typeof(Button));
            bg.transform.SetParent(transform, false);
            CafeCanvasUI.StretchFill((RectTransform)bg.transform);
            bg.GetComponent<Image>().color = new Color(0.02f, 0.03f, 0.08f, 0.45f);
            // The backdrop is a stretched translucent button with no hover transition; it takes
            // clicks meant for the UI behind and closes the card when the player clicks outside
            // the panel.
            var bgButton = bg.GetComponent<Button>();
            bgButton.transition = Selectable.Transition.None;
            bgButton.onClick.AddListener(Close);

            (GameObject panel, _, RectTransform panelOut) =
                GlassKit.Panel(transform, "PlazaRoomCardPanel", CardW, 300f);
            panelRt = panelOut;
            // The 300px height is only a starting size; Refit replaces it once the contents are
            // known.
            CafeCanvasUI.CenterAnchored(panelRt, CardW, 300f);
            GlassKit.Header(panel, "Room", Close);
            (GameObject body, GameObject footer) = GlassKit.CardBodyAndFooter(panel);
            this.body = body;

            // picture: full inner width, 128px tall, above the name
            GameObject pic = GlassKit.Picture(body.transform, Inner, 128f,
                                              12, GlassKit.StablePalette(room.id ?? room.name)).Item1;
            // The placeholder colour comes from the room id, or from the name when id is null, and
            // stays until LoadPicture succeeds.
            pic.name = "RoomPic";
            var picLayout = pic.AddComponent<LayoutElement>();
            picLayout.minHeight = picLayout.preferredHeight = 128f;
            // The coroutine runs on this component, so it ends if the card is destroyed before the
            // download finishes.
            StartCoroutine(LoadPicture(pic));
            GlassKit.Spacer(body.transform, 12f);

            // identity: name + "by owner" + live people
            var hero = GlassStyle.Text(body.transform, room.name, GlassStyle.Role.H1);
            hero.textWrappingMode = TextWrappingModes.NoWrap;
            hero.overflowMode = TextOverflowModes.Ellipsis;
            // Rich text is off for server-supplied strings so names render literally instead of
            // being read as TextMeshPro tags.
            hero.richText = false;
            hero.gameObject.AddComponent<LayoutElement>().preferredHeight = 28f;
            GlassStyle.Gap(body.transform, 4f);
            // Official rooms and rooms with no owner name both show "Public room"; any other room
            // shows "by" plus the owner name.
            string byLine = IsOfficial(room) ? "Public room"
                          : string.IsNullOrEmpty(room.owner_name) ? "Public room" : "by " + room.owner_name;
            var byEl = GlassStyle.Small(body.transform, byLine);
            byEl.richText = false;
            byEl.textWrappingMode = TextWrappingModes.NoWrap;
            byEl.overflowMode = TextOverflowModes.Ellipsis;
            byEl.gameObject.AddComponent<LayoutElement>().preferredHeight = 20f;
            GlassStyle.Gap(body.transform, 12f);

            // live people: dot + count
            var peopleRow = new GameObject("PeopleRow", typeof(RectTransform));
            peopleRow.transform.SetParent(body.transform, false);
            var prLayout = peopleRow.AddComponent<LayoutElement>();
            prLayout.preferredHeight = prLayout.minHeight = 22f;
            CafeCanvasUI.AddHorizontalLayout(peopleRow, 8f, false, true);
            var dotSlot = new GameObject("DotSlot", typeof(RectTransform));
            dotSlot.transform.SetParent(peopleRow.transform, false);
            var dotSlotLayout = dotSlot.AddComponent<LayoutElement>();
            dotSlotLayout.preferredWidth = dotSlotLayout.minWidth = 8f;
            dot = GlassKit.RoundDot(dotSlot.transform, GlassKit.Muted, 8f, "LiveDot");
            var dotRt = (RectTransform)dot.transform;
            // The dot is centred at a fixed 8x8 inside an 8px-wide slot, so the horizontal layout
            // can't stretch it.
            dotRt.pivot = new Vector2(0.5f, 0.5f);
            dotRt.anchorMin = dotRt.anchorMax = new Vector2(0.5f, 0.5f);
            dotRt.anchoredPosition = Vector2.zero;
            dotRt.sizeDelta = new Vector2(8f, 8f);
            peopleLabel = GlassStyle.H3(peopleRow.transform, "");
            peopleLabel.alignment = TextAlignmentOptions.MidlineLeft;
            peopleLabel.richText = false;
            peopleLabel.textWrappingMode = TextWrappingModes.NoWrap;
            peopleLabel.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
            // This first fill uses present_now, so the line is correct before any live count
            // arrives.
            RefreshPeople();

            // tags: wrap chips, plus the public "host is in" state
            bool hasTags = room.tags != null && room.tags.Length > 0;
            // The tag row is built only when the host flag is set or at least one tag exists;
            // empty tag strings are skipped, and the row wraps at the 308px inner width.
            if (room.host_is_in || hasTags)
            {
                GlassStyle.Gap(body.transform, 12f);
                RectTransform tagRow = GlassKit.WrapRow(body.transform, "TagsRow");
                if (room.host_is_in) GlassKit.Tag(tagRow, "Host is in", accent: true);
                if (hasTags)
                    foreach (string t in room.tags)
                        if (!string.IsNullOrEmpty(t)) GlassKit.Tag(tagRow, TagLabel(t));
                GlassKit.WrapLayout(tagRow, Inner);
            }

            // description
            if (!string.IsNullOrWhiteSpace(room.description))
            {
                GlassKit.Spacer(body.transform, 12f);
                var desc = GlassStyle.Text(body.transform, room.description, GlassStyle.Role.Body, GlassKit.Bio);
                desc.richText = false;
                // The measured wrapped height is rounded up and set as the preferred height, so
                // the layout reserves every line of the description.
                desc.gameObject.AddComponent<LayoutElement>().preferredHeight =
                    Mathf.Ceil(desc.GetPreferredValues(room.description, Inner * 1f, 0f).y);
            }

            // state hint (hidden until needed) -- above the footer buttons
            hintGap = GlassStyle.Gap(body.transform, 12f);
            // The gap and hint label are built hidden, and UpdateHint toggles them; their place in
            // the body also marks where a late project block is inserted.
            hintGap.SetActive(false);
            hintLabel = GlassStyle.Text(body.transform, "", GlassStyle.Role.Small, GlassKit.Muted);
            hintLabel.richText = false;
            hintLabel.gameObject.SetActive(false);

            // one 36px footer row: [Go there] [Close]
            (GameObject go, Button gb, TextMeshProUGUI gl) =
                GlassKit.PrimaryButton(footer.transform, here ? "You are here" : "Go there",
                                       GoThere, height: 36f);
            goButton = gb;
            goLabel = gl;
            var goLayout = go.GetOrAdd<LayoutElement>();
            goLayout.preferredHeight = 36f;
            goLayout.flexibleWidth = 1f;
            // While the player is already in this room, the button reads "You are here" and can't
            // be clicked.
            gb.interactable = !here;
            go.name = "GoThereButton";

            (GameObject cg, _, TextMeshProUGUI cl) =
                GlassKit.SecondaryButton(footer.transform, "Close", Close);
            cg.name = "CloseButton";
            var closeImg = cg.GetComponent<Image>();
            if (closeImg != null)
            {
                closeImg.sprite = GlassKit.ChipSprite;
                closeImg.type = Image.Type.Sliced;
            }
            var closeLayout = cg.GetOrAdd<LayoutElement>();
            closeLayout.preferredHeight = 36f;
            // The minimum width is the measured text width rounded up plus 28px of padding; a
            // width of 40.3 gives 41 + 28 = 69.
            closeLayout.minWidth = Mathf.Ceil(cl.GetPreferredValues("Close").x) + 28f;

            Refit();
            UpdateHint();

            // loaded project info / live count can grow a section or two taller
            var client = SupabaseClient.Instance;
            // Both fetches run only when the client is configured and the room has an id;
            // otherwise the card keeps what Build drew.
            if (client != null && client.IsConfigured && !string.IsNullOrEmpty(room.id))
            {
                // The card is captured so each callback can check that it is still the open card
                // before touching its objects.
                var captured = this;
                // project title + pitch: their own fetch; a missing project
                // leaves the card as it is
                client.GetProject(room.id,
                    project =>
                    {
                        // A destroyed card compares equal to null in Unity, and a replaced card no
                        // longer matches current; either way the late result is dropped.
                        if (captured == null || current != captured || project == null) return;
                        bool hasTitle = !string.IsNullOrWhiteSpace(project.title);
                        bool hasPitch = !string.IsNullOrWhiteSpace(project.pitch);
                        if (!hasTitle && !hasPitch) return;
                        // New objects are created at the end of the body and then moved up; if the
                        // gap sits at index 9, a block of gap, overline and title takes indices 9
                        // to 11 and pushes the hint below it.
                        int at = hintGap.transform.GetSiblingIndex();
                        var adds = new List<Transform>();
                        var pGap = GlassStyle.Gap(body.transform, 24f);
                        adds.Add(pGap.transform);
                        var pOver = GlassStyle.Overline(body.transform, "Project");
                        pOver.gameObject.AddComponent<LayoutElement>().preferredHeight = 16f;
                        adds.Add(pOver.transform);
                        if (hasTitle)
                        {
                            var pTitle = GlassStyle.H3(body.transform, project.title);
                            pTitle.richText = false;
                            pTitle.gameObject.AddComponent<LayoutElement>().preferredHeight = 20f;
                            adds.Add(pTitle.transform);
                        }
                        if (hasPitch)
                        {
                            var pPitch = GlassStyle.Text(body.transform, project.pitch,
                                                         GlassStyle.Role.Body, GlassKit.Muted);
                            pPitch.richText = false;
                            pPitch.gameObject.AddComponent<LayoutElement>().preferredHeight =
                                Mathf.Ceil(pPitch.GetPreferredValues(project.pitch, Inner * 1f, 0f).y);
                            adds.Add(pPitch.transform);
                        }
                        for (int i = 0; i < adds.Count; i++)
                            adds[i].SetSiblingIndex(at + i);
                        // The added block makes the body taller, so the panel is refitted and
                        // centred again.
                        Refit();
                    },
                    null);

                // live count: people in this room from the room map, 0 if absent
                client.GetRoomPeople(map =>
                {
                    if (captured == null || current != captured || map == null) return;
                    // A room missing from the map counts as 0, which turns the dot grey and shows
                    // "Nobody here right now".
                    people = map.TryGetValue(room.id, out var n) ? n : 0;
                    RefreshPeople();
                    UpdateHint();
                    Refit();  // a hint line can appear after the count
                },
                _ => { });
            }

        }

        void Refit()
        {
            // The panel is first sized to its body and footer, then re-anchored at the centre with
            // that new height, so it grows evenly up and down.
            GlassKit.FitCard(panelRt, body, hasFooterActions: true);
            CafeCanvasUI.CenterAnchored(panelRt, CardW, panelRt.sizeDelta.y);
        }

        void RefreshPeople()
        {
            // With 3 people and 1 like the label reads "3 people here now  ·  saved by 1 person";
            // a count of zero or less reads "Nobody here right now".
            string count = people <= 0 ? "Nobody here right now"
                         : people == 1 ? "1 person here now"
                         : people + " people here now";
            string liked = room.likes <= 0 ? ""
                         : room.likes == 1 ? "  ·  saved by 1 person"
                         : $"  ·  saved by {room.likes} people";
            peopleLabel.text = count + liked;
            if (dot != null) dot.color = people > 0 ? GlassKit.GreenOk : GlassKit.Muted;
        }

        void UpdateHint()
        {
            string hint = null;
            // A max_players of 0 means no limit. With max_players 8 and 8 people present, the room
            // is full unless the player is an admin or owns it; the "here" hint takes priority.
            bool roomFull = room.max_players > 0 && people >= room.max_players && !CanEnterFull(room);
            if (here)
                hint = "You are in this room right now.";
            else if (roomFull)
                hint = "This room is full right now. If you go, you wait in line and get in when a place is free.";

            hintLabel.gameObject.SetActive(hint != null);
            if (hintGap != null) hintGap.SetActive(hint != null);
            if (hint != null)
            {
                hintLabel.text = hint;
                var l = hintLabel.gameObject.GetOrAdd<LayoutElement>();
                // The label height is its wrapped height at inner width, rounded up, plus 8px of
                // space.
                l.preferredHeight = Mathf.Ceil(hintLabel.GetPreferredValues(hint, Inner * 1f, 0f).y) + 8f;
            }
        }

        void GoThere()
        {
            var r = room;
            var enter = onGo;
            // The room and callback are copied first, and Close runs before the callback, so
            // IsOpen is already false when the enter handler starts.
            Close();
            enter?.Invoke(r);
        }

        static bool CanEnterFull(RoomData r)
        {
            var c = SupabaseClient.Instance;
            // Admins and the room's owner can enter a full room, so they never get the
            // waiting-line hint; an empty owner id matches no one.
            return c != null && r != null && (c.IsAdmin || (!string.IsNullOrEmpty(r.owner_id) && r.owner_id == c.UserId));
        }

        static bool IsOfficial(RoomData r) =>
            r != null && r.owner_id != null && r.owner_id.StartsWith("norsavia-official-");

        /// <summary>Stable API tags -> display chip text.</summary>
        static string TagLabel(string tag)
        {
            // "saas" and "open-for-work" have fixed labels; otherwise dashes become spaces and the
            // first letter is upper-cased, so "open-source" becomes "Open source".
            if (string.IsNullOrEmpty(tag)) return tag;
            if (tag == "saas") return "SaaS";
            if (tag == "open-for-work") return "Open for work";
            string s = tag.Replace('-', ' ');
            return char.ToUpperInvariant(s[0]) + s.Substring(1);
        }

        /// <summary>
        /// thumbnail_url if present; otherwise the plaza badge, resolved locally from
        /// the streamed RoomThumbs/*.png.
        /// </summary>
        IEnumerator LoadPicture(GameObject picGo)
        {
            string url = room.thumbnail_url;
            if (string.IsNullOrWhiteSpace(url))
            {
                string local = OfficialThumb(room);
                // Without a thumbnail URL, only the three official rooms get a local badge; any
                // other room keeps the placeholder colour.
                if (local == null) yield break;   // keep the flat palette color
                url = local;
            }
            using (var request = UnityWebRequestTexture.GetTexture(url))
            {
                // The timeout is in seconds; a timed-out or failed request ends the coroutine and
                // leaves the placeholder in place.
                request.timeout = 45;
                yield return request.SendWebRequest();
                if (picGo == null || request.result != UnityWebRequest.Result.Success) yield break;
                Texture2D tex = DownloadHandlerTexture.GetContent(request);
                var picTf = picGo.transform.Find("Pic");
                var picImg = picTf != null ? picTf.GetComponent<Image>() : null;
                // When the texture can't be shown because the picture has no "Pic" child image,
                // the texture is destroyed here so it isn't left loaded with no owner.
                if (tex == null || picImg == null)
                {
                    if (tex != null) Destroy(tex);
                    yield break;
                }
                var spr = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height),
                                        new Vector2(0.5f, 0.5f));
                GlassKit.SetPictureTexture(picImg, spr);
                // The texture and sprite are handed to RoomThumbnailSpriteLifetime on the picture
                // object, not destroyed here.
                picGo.AddComponent<RoomThumbnailSpriteLifetime>().Set(spr, tex);
            }
        }

        /// <summary>The three plaza badge rooms map to RoomThumbs PNGs by owner id.</summary>
        static string OfficialThumb(RoomData r)
        {
            // Each of the three official owner ids maps to one badge name; any other owner gives
            // null and no picture.
            string slug =
                r.owner_id == "norsavia-official-cozy"    ? "cozy-corner" :
                r.owner_id == "norsavia-official-bar"     ? "coffee-bar"  :
                r.owner_id == "norsavia-official-reading" ? "reading-nook" : null;
            return slug == null
                ? null
                : DesktopPlatform.StreamingUrl(Path.Combine(Application.streamingAssetsPath,
                                                            "RoomThumbs/" + slug + ".png"));
        }
    }
}
