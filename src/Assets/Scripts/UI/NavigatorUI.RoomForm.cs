/*
 * Builds the room settings form that both the create and edit pages use, and keeps its controls in
 * step with a RoomForm object. BuildRoomForm makes the widgets and stores references to them on
 * the RoomForm, which acts as the shared state. Each handler (tag toggle, people stepper, light
 * slider, look swatches, access tabs, password) changes a RoomForm field and then calls a refresh
 * helper (UpdateVisLabels, RefreshLightControls, RefreshLookControls) to repaint what depends on
 * it. SaveRoomFormDraft and RestoreRoomFormDraft carry typed text and picked tags across a rebuild
 * of the wizard page, and the Effective* and ValidateRoomForm helpers read either live or saved
 * text. BuySlotThenCreate charges beans for an extra room, then refreshes RoomSlots before it
 * calls CreateRoom.
 */
using NorsaVia.Network;
using NorsaVia.Progression;
using NorsaVia.Room;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace NorsaVia.UI
{
    public partial class NavigatorUI : MonoBehaviour
    {
        /// <summary>Build one page's card rows and wire its controls to the
        /// page's own members. Create and Edit both make one of these pages,
        /// so the fields and the bounds come from one place. The tag grid
        /// reflows to the width it's really given.</summary>
        private void BuildRoomForm(RectTransform parent, RoomForm form, bool withMusic,
            string musicId, Action<string> onMusic)
        {
            // Every section hangs off this root, and formRoot points at it once the build
            // finishes.
            var go = new GameObject("RoomForm", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            CafeCanvasUI.AddVerticalLayout(go, 0f, 0f, 0f, 0f, 24f);

            var details = GlassStyle.Section(go.transform);
            // The name names the room: 40 is the cap, it fits any phrase
            // people actually give a room.
            var nameBox = GlassStyle.Field(details, "Room name", $"0/{NameMaxLen}");
            // Item2 of the KitInput tuple is the input itself, and the form keeps it so the
            // Effective* helpers and SaveRoomFormDraft can read the live text.
            var nameInput = GlassKit.KitInput(nameBox.root, "My Cozy Room", NameMaxLen).Item2;
            form.name = nameInput;
            TextMeshProUGUI nameCount = nameBox.counter;
            // Every change rewrites the counter from the text's length, so typing "Loft" shows
            // 4/NameMaxLen.
            nameInput.onValueChanged.AddListener(v =>
            {
                if (nameCount != null) nameCount.text = $"{v.Length}/{NameMaxLen}";
            });
            // The blank helper line becomes the inline error row that ValidateRoomForm writes to.
            // It stays blank until a bad name is checked.
            var nameHelper = nameBox.Helper("");
            GlassStyle.Apply(nameHelper, GlassStyle.Role.Small, GlassKit.ErrorText);
            HideWhenEmpty.Apply(nameHelper);
            form.nameError = nameHelper;

            var descBox = GlassStyle.Field(details, "Description");
            // A multi-line description box. Unlike the name, it gets no live counter.
            var (descObj, descInput) = GlassKit.InputField(descBox.root, "What can visitors do or see here?", 200, 14, 72f);
            // With MultiLineSubmit, long text wraps onto more lines while Enter submits instead of
            // adding a line break.
            descInput.lineType = TMP_InputField.LineType.MultiLineSubmit;
            // Insets the text area 8 from the bottom and 12 from the top. Top-left alignment on
            // the text and on the placeholder makes the box read like a paragraph rather than a
            // centred single line.
            RectTransform vp = descInput.textViewport;
            vp.offsetMin = new Vector2(vp.offsetMin.x, 8f);
            vp.offsetMax = new Vector2(vp.offsetMax.x, -12f);
            if (descInput.textComponent != null)
                descInput.textComponent.alignment = TextAlignmentOptions.TopLeft;
            if (descInput.placeholder is TextMeshProUGUI p)
            {
                p.alignment = TextAlignmentOptions.TopLeft;
                p.textWrappingMode = TextWrappingModes.Normal;
            }
            form.description = descInput;
            // Setting both the preferred and the minimum height to 72 stops the section layout
            // from squeezing the box below that height.
            LayoutElement fdl = GlassKit.GetOrAdd<LayoutElement>(descObj);
            fdl.preferredHeight = 72f;
            fdl.minHeight = 72f;

            // The tag counter is stored on the form so ToggleFormTag and RestoreRoomFormDraft can
            // rewrite it as "N of 3".
            var tagsBox = GlassStyle.Field(details, "Tags", "0 of 3");
            form.tagCount = tagsBox.counter;
            RectTransform tagRow = GlassKit.WrapRow(tagsBox.root, "TagGrid");
            // Show saved tags even if they're not in this list's master set
            // (an old or new tag), so picking up a room keeps what's on it.
            List<string> shown = new List<string>(AllRoomTags);
            foreach (string st in form.tags)
                if (!string.IsNullOrEmpty(st) && !shown.Contains(st)) shown.Add(st);
            foreach (string t in shown)
            {
                // tagRef is the value that this pill's click listener captures.
                string tagRef = t;
                var (gameObj, img, tagLbl) = GlassKit.Tag(tagRow, TagLabel(t), false, 24f, 12f, 10f);
                // The image has to catch raycasts to act as the button's target graphic. The
                // transition is None because GlassKit.SetTagOn paints the on and off looks, not
                // the button's tint.
                img.raycastTarget = true;
                var tagBtn = gameObj.AddComponent<Button>();
                tagBtn.targetGraphic = img;
                tagBtn.transition = Selectable.Transition.None;
                tagBtn.onClick.AddListener(() => ToggleFormTag(form, tagRef, tagBtn, tagLbl));
                // The pill list keeps the tag, button and label together so RestoreRoomFormDraft
                // can repaint each pill from form.tags after a rebuild.
                form.pills.Add((tagRef, tagBtn, tagLbl));
            }
            // The first layout uses formInnerWidth, and WrapOnResize is given the same 8 gap so
            // later reflows space the pills the same way.
            GlassKit.WrapLayout(tagRow, formInnerWidth, 8f, 8f);
            tagRow.gameObject.AddComponent<WrapOnResize>().gap = 8f;

            var vis = GlassStyle.Section(go.transform);
            var visBox = GlassStyle.Field(vis, "Who can come in");
            // The third "Invite only" tab exists only when the room is already invite-only, so a
            // room can keep that mode but never switch into it here.
            string[] accessLabels = form.access == "invite" ? new[] { "Public", "Link only", "Invite only" }
                                                            : new[] { "Public", "Link only" };
            KitMain.TabBar formTabs = KitMain.Tabs(visBox.root, accessLabels, i =>
            {
                // The tab index maps to access as 0 public, 1 link, anything else invite.
                // UpdateVisLabels then re-highlights the tab and rewrites the info line.
                form.access = i == 0 ? "public" : (i == 1 ? "link" : "invite");
                UpdateVisLabels(form);
            }, 2f, 12.5f);
            formTabs.Root.gameObject.AddComponent<LayoutElement>().minHeight = 27f;
            form.accessTabs = formTabs;
            // The empty helper becomes the info line under the tabs. UpdateVisLabels fills it for
            // the current access mode.
            form.visInfo = visBox.Helper("");
            form.visInfo.margin = new Vector4(0f, 8f, 0f, 0f);

            // The password field is shared: Create uses it for what the room
            // needs now, the edit page for a change to the current one. The
            // status line under it names what the field does, because an
            // empty field all by itself looks like it forgot the password.
            var passBox = GlassStyle.Field(vis, "Password", "optional");
            // The whole password field's object is kept so UpdateVisLabels can hide it, row and
            // helper together, for invite-only rooms.
            form.passwordBox = passBox.root.gameObject;
            // The placeholder depends on whether the room already has a password, and
            // UpdateVisLabels rewrites it later. The length cap reuses NameMaxLen.
            var passInput = GlassKit.KitInput(passBox.root, form.hasPassword? "Type a new password to change it" : "No password", NameMaxLen).Item2;
            form.passwordField = passInput;
            // Prefills without notifying, so the change listener below does not run for the
            // starting value. A null password shows as empty.
            passInput.SetTextWithoutNotify(form.password ?? "");
            passInput.onValueChanged.AddListener(v =>
            {
                form.password = v ?? "";
                // Typing anything cancels a pending removal. Clearing the field again does not
                // bring the removal back.
                if (!string.IsNullOrEmpty(v)) form.removePassword = false;
                UpdateVisLabels(form);
            });
            var passHelper = passBox.Helper("Visitors type it once. You never need it.");
            passHelper.margin = new Vector4(0f, 8f, 0f, 8f);
            // Remove sets the flag and empties the stored password. Then it clears the field
            // without notifying, so the change listener does not run for that clear.
            GameObject rm = GlassKit.Btn(passBox.root, "Remove password", () =>
            {
                form.removePassword = true;
                form.password = "";
                if (form.passwordField != null) form.passwordField.SetTextWithoutNotify("");
                UpdateVisLabels(form);
            }, 'c', null, 36f, true).Item1;
            form.removePasswordBtn = rm;
            // The first sync picks the tab and fills the info line. It also shows or hides the
            // password field, the Remove button and the placeholder from the starting state.
            UpdateVisLabels(form);

            // Room light
            var dr = GlassStyle.Field(vis, "Room light", "");
            form.darkValue = dr.counter;
            // A fixed 24-high holder for the slider, which BuildFormSlider stretches to fill.
            GameObject sliderObj = new GameObject("RoomLightSlider", typeof(RectTransform));
            sliderObj.transform.SetParent(dr.root, false);
            var sle = sliderObj.AddComponent<LayoutElement>();
            sle.preferredHeight = 24f; sle.minHeight = 24f;
            form.darkSlider = BuildFormSlider((RectTransform)sliderObj.transform);
            // The slider only takes whole numbers, but the value is still rounded to an int for
            // SetFormDarkness, which clamps it and may preview it live.
            form.darkSlider.onValueChanged.AddListener(v =>
                SetFormDarkness(form, Mathf.RoundToInt(v)));
            GameObject ends = new GameObject("RoomLightEnds", typeof(RectTransform));
            ends.transform.SetParent(dr.root, false);
            // Both end labels take a flexible width of 1, so they split the row evenly, with
            // "Dark" aligned to the right edge.
            CafeCanvasUI.AddHorizontalLayout(ends, 8f, false, false);
            GlassStyle.Small(ends.transform, "Bright").gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
            TextMeshProUGUI darkEnd = GlassStyle.Small(ends.transform, "Dark");
            darkEnd.alignment = TextAlignmentOptions.TopRight;
            darkEnd.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
            var dh = dr.Helper("Darker rooms let lamps and candles stand out.");
            dh.margin = new Vector4(0f, 8f, 0f, 0f);
            // Puts the form's darkness on the slider and the "word · number" label. The max-people
            // label is not built yet, so the null check skips it here.
            RefreshLightControls(form);

            // Max people
            var mp = GlassStyle.Field(vis, "Max people", $"2 to {MaxPeople}");
            GameObject mpRow = new GameObject("MaxPeopleRow", typeof(RectTransform));
            mpRow.transform.SetParent(mp.root, false);
            mpRow.AddComponent<LayoutElement>().preferredHeight = 36f;
            HorizontalLayoutGroup mpl = CafeCanvasUI.AddHorizontalLayout(mpRow, 8f, true, true);
            mpl.childForceExpandWidth = false;
            // Each button steps the count by one through StepMaxPeople, which clamps it to the
            // range 2 to MaxPeople.
            GameObject mpMinus = GlassKit.Btn(mpRow.transform, "-", () => StepMaxPeople(form, -1), 'c', null, 36f, false).Item1;
            UITooltip.Attach(mpMinus, "Fewer people", false, false);
            LayoutElement mpMinusLe = GlassKit.GetOrAdd<LayoutElement>(mpMinus);
            // Both buttons are fixed at 48 wide, and the flexible count label between them takes
            // the rest of the row.
            mpMinusLe.preferredWidth = mpMinusLe.minWidth = 48f;
            mpMinusLe.preferredHeight = 36f;
            form.maxValue = GlassStyle.Text(mpRow.transform, "", GlassStyle.Role.H3);
            form.maxValue.alignment = TextAlignmentOptions.Center;
            form.maxValue.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
            GameObject mpPlus = GlassKit.Btn(mpRow.transform, "+", () => StepMaxPeople(form, 1), 'c', null, 36f, false).Item1;
            UITooltip.Attach(mpPlus, "More people", false, false);
            LayoutElement mpPlusLe = GlassKit.GetOrAdd<LayoutElement>(mpPlus);
            mpPlusLe.preferredWidth = mpPlusLe.minWidth = 48f;
            mpPlusLe.preferredHeight = 36f;
            var mpHint = mp.Helper("When the room is full, newcomers wait for a free place. You always get in. People already inside stay.");
            mpHint.margin = new Vector4(0f, 8f, 0f, 0f);
            // Called again now that maxValue exists, so the max-people label shows its starting
            // count, such as "6 people".
            RefreshLightControls(form);

            // The server error row is stored on the form, and SetRoomServerError is called with
            // the form to set or clear its message.
            TextMeshProUGUI srvErr = GlassStyle.Small(vis, "");
            GlassStyle.Apply(srvErr, GlassStyle.Role.Small, GlassKit.ErrorText);
            HideWhenEmpty.Apply(srvErr);
            form.serverError = srvErr;
            // The button starts hidden. A click switches the form to link-only, repaints the
            // access controls and clears the server error.
            GameObject makePrivate = GlassKit.Btn(vis, "Make this room link only", () => {
                form.access = "link"; UpdateVisLabels(form); SetRoomServerError(form, "");
            }, 'c', "kit-lock", 36f, true).Item1;
            makePrivate.SetActive(false);
            form.makePrivateHolder = makePrivate;

            // The look (edit only).
            if (form == editForm)
            {
            var look = GlassStyle.Section(go.transform, "Look");
            form.wallRow = LookRow(look, "Walls", RoomLooks.Walls,
                form.wall, form, (f, id) => f.wall = id, out form.wallName);
            form.floorRow = LookRow(look, "Floor", RoomLooks.Floors,
                form.floor, form, (f, id) => f.floor = id, out form.floorName);
            form.backdropRow = LookRow(look, "Background", RoomLooks.Backdrops,
                form.backdrop, form, (f, id) => f.backdrop = id, out form.backdropName);
            var lookHint = GlassStyle.Small(look, "Everyone in the room sees the new look.");
            }

            // Room music: a record player
            if (withMusic)
            {
                var mus = GlassStyle.Section(go.transform, "Room music");
                var musDesc = GlassStyle.Small(mus, "Place a record player in the room. Whoever is in the room hears what it plays.");
            }

            // formRoot always points at the most recently built form.
            formRoot = go.transform as RectTransform;
        }
        private static string TagLabel(string tag)
        {
            // The empty check comes first because the capitalisation below indexes the first
            // character.
            if (string.IsNullOrEmpty(tag)) return tag;
            if (tag == "saas") return "SaaS";
            if (tag == "open-for-work") return "Open for work";
            // Any other tag has its hyphens turned into spaces and only its first letter
            // capitalised, so "playtesters-wanted" becomes "Playtesters wanted".
            string spaced = tag.Replace('-', ' ');
            return char.ToUpperInvariant(spaced[0]) + spaced.Substring(1);
        }
        private static string SubTagLabel(string tag)
        {
            // This is the lower-case form. Only engine names and "SaaS" are capitalised, and some
            // tags are shortened, so "playtesters-wanted" becomes "playtesters" and "game-jam"
            // becomes "game jam".
            switch (tag)
            {
                case "unity": return "Unity";
                case "godot": return "Godot";
                case "unreal": return "Unreal";
                case "saas": return "SaaS";
                case "playtesters-wanted": return "playtesters";
                case "open-for-work": return "open for work";
            }
            return string.IsNullOrEmpty(tag) ? tag : tag.Replace('-', ' ');
        }

        /// <summary>
        /// Keep the access picker in step with the form: highlight the right
        /// tab and explain what it means.
        /// </summary>
        private static void UpdateVisLabels(RoomForm form)
        {
            // A null form is ignored, so handlers can call this without checking first.
            if (form == null) return;
            // Any access value other than "public" or "link" selects the third tab.
            if (form.accessTabs != null)
                form.accessTabs.Select(form.access == "public" ? 0 : (form.access == "link" ? 1 : 2));
            if (form.visInfo != null)
                form.visInfo.text = form.access == "public"
                    ? "Shows in the room list. Anyone can come in. 1 free."
                    : (form.access == "link" ? "Not in the room list. Anyone with the link can come in."
                                            : "Only you and the people you invite can come in.");
            // Password only exists outside invites, row and line under it
            if (form.passwordBox != null) form.passwordBox.SetActive(form.access != "invite");
            // People can always type a new one. Keep this action for turning
            // an existing password off without entering a replacement.
            if (form.removePasswordBtn != null) form.removePasswordBtn.SetActive(form.hasPassword && !form.removePassword && string.IsNullOrEmpty(form.password));
            // Keep an existing password a surprise, but make the field truthful:
            // the placeholder changes, never the value, until the owner chooses
            // to remove it.
            if (form.passwordField != null)
                if (form.passwordField.placeholder is TextMeshProUGUI passPlaceholder)
                    passPlaceholder.text = form.removePassword ? "Password will be removed" : (form.hasPassword ? "Type a new password to change it" : "No password");
        }

        /// <summary>Darkness slider the room's look uses. 0 lit, 100 dark.</summary>
        private static Slider BuildFormSlider(RectTransform host)
        {
            // Builds a slider from plain rects. The track and the fill sit in the middle band of
            // the height, from 0.38 to 0.62.
            RectTransform root = KitMain.Rect(host, "Slider");
            CafeCanvasUI.StretchFill(root);
            RectTransform track = KitMain.Rect(root, "Bg");
            track.anchorMin = new Vector2(0f, 0.38f); track.anchorMax = new Vector2(1f, 0.62f);
            track.offsetMin = track.offsetMax = Vector2.zero;
            track.gameObject.AddComponent<Image>().color = new Color(1f, 1f, 1f, 0.12f);
            RectTransform fillArea = KitMain.Rect(root, "FillArea");
            fillArea.anchorMin = new Vector2(0f, 0.38f); fillArea.anchorMax = new Vector2(1f, 0.62f);
            // The fill area stops 6 short of the right edge, and the handle area is inset 6 on
            // both sides, to line the fill's end up with the 18-wide handle.
            fillArea.offsetMin = new Vector2(0f, 0f); fillArea.offsetMax = new Vector2(-6f, 0f);
            RectTransform fill = KitMain.Rect(fillArea, "Fill");
            fill.offsetMin = fill.offsetMax = Vector2.zero;
            fill.gameObject.AddComponent<Image>().color = GlassKit.Amber;
            RectTransform handleArea = KitMain.Rect(root, "HandleArea");
            CafeCanvasUI.StretchFill(handleArea);
            handleArea.offsetMin = new Vector2(6f, 0f); handleArea.offsetMax = new Vector2(-6f, 0f);
            RectTransform handle = KitMain.Rect(handleArea, "Handle");
            handle.sizeDelta = new Vector2(18f, 0f);
            Image handleImg = handle.gameObject.AddComponent<Image>();
            handleImg.sprite = GlassKit.WhiteDiscSprite; handleImg.type = Image.Type.Simple; handleImg.color = Color.white;
            Slider s = root.gameObject.AddComponent<Slider>();
            s.fillRect = fill; s.handleRect = handle; s.targetGraphic = handleImg;
            // The range is whole numbers from 0 to 100, starting at 0. RefreshLightControls then
            // sets the form's real value without notifying.
            s.minValue = 0f; s.maxValue = 100f; s.wholeNumbers = true; s.value = 0f;
            return s;
        }
        private static string LightWord(int d)
        {
            // The bands are 0–14 Bright, 15–39 Soft, 40–69 Dusk, 70–89 Evening and 90 or more
            // Dark, so 55 reads "Dusk".
            if (d < 15) return "Bright";
            if (d < 40) return "Soft";
            if (d < 70) return "Dusk";
            if (d < 90) return "Evening";
            return "Dark";
        }
        private static void RefreshLightControls(RoomForm form)
        {
            if (form == null) return;
            // The slider always gets a clamped value, but a negative darkness leaves the label
            // blank. For example, -1 gives slider 0 and text "", while 72 gives "Evening · 72".
            int v = Mathf.Clamp(form.darkness, 0, 100);
            if (form.darkSlider != null) form.darkSlider.SetValueWithoutNotify(v);
            if (form.darkValue != null)
                form.darkValue.text = form.darkness < 0 ? "" : (LightWord(v) + " · " + v.ToString());
            // This method also repaints the max-people label, which is why StepMaxPeople calls it
            // too.
            if (form.maxValue != null)
                form.maxValue.text = form.maxPeople.ToString() + " people";
        }
        private static void SetFormDarkness(RoomForm form, int value)
        {
            if (form == null) return;
            // The value is clamped before it is stored. The room itself is only previewed when the
            // form has livePreview set.
            form.darkness = Mathf.Clamp(value, 0, 100);
            RefreshLightControls(form);
            if (form.livePreview) RoomLighting.Preview(form.darkness);
        }
        private static SwatchRow LookRow(Transform parent, string label,
            RoomLooks.Option[] options, string current, RoomForm form, Action<RoomForm, string> set,
            out TextMeshProUGUI nameLabel)
        {
            var box = GlassStyle.Field(parent, label, "");
            // The swatch colours and the names are parallel to options, so swatch i stands for
            // options[i].
            Color[] swatches = new Color[options.Length];
            int start = 0;
            // RoomLooks.Known turns the stored id into the id to highlight. If no option matches,
            // start stays at 0 and the first option is shown. options must not be empty, because
            // options[start] is read.
            string known = RoomLooks.Known(options, current);
            for (int i = 0; i < options.Length; i++)
            {
                swatches[i] = options[i].swatch;
                if (options[i].id == known) start = i;
            }
            TextMeshProUGUI nameLbl = box.counter;
            if (nameLbl != null) nameLbl.text = options[start].name;
            string[] names = new string[options.Length];
            for (int i = 0; i < options.Length; i++) names[i] = options[i].name;
            // Picking swatch i writes that option's id into the form through the setter, relabels
            // the row and previews the new look when livePreview is on.
            var row = SwatchRow.Create(box.root, swatches, start, i =>
            {
                set(form, options[i].id);
                if (nameLbl != null) nameLbl.text = options[i].name;
                PreviewLook(form);
            }, "Look_" + label, names);
            nameLabel = nameLbl;
            return row;
        }

        private static void PreviewLook(RoomForm form)
        {
            // Nothing is previewed unless the form is live. When it is, all three look parts are
            // sent together.
            if (form == null || !form.livePreview) return;
            RoomLooks.Preview(form.wall, form.floor, form.backdrop);
        }

        /// <summary>Mark the form's current look on its pickers.</summary>
        private static void RefreshLookControls(RoomForm form)
        {
            if (form == null) return;
            // Selects every option whose id matches the known id, and a null row is skipped by the
            // null-conditional call.
            void One(SwatchRow row, TextMeshProUGUI lbl, RoomLooks.Option[] opts, string id)
            {
                string k = RoomLooks.Known(opts, id);
                for (int i = 0; i < opts.Length; i++)
                    if (opts[i].id == k)
                    {
                        row?.Select(i);
                        if (lbl != null) lbl.text = opts[i].name;
                    }
            }
            One(form.wallRow, form.wallName, RoomLooks.Walls, form.wall);
            One(form.floorRow, form.floorName, RoomLooks.Floors, form.floor);
            One(form.backdropRow, form.backdropName, RoomLooks.Backdrops, form.backdrop);
        }

        private static void StepMaxPeople(RoomForm form, int step)
        {
            if (form == null) return;
            // The count is clamped to 2..MaxPeople, so stepping down from 2 stays at 2.
            // RefreshLightControls then rewrites the "N people" label.
            form.maxPeople = Mathf.Clamp(form.maxPeople + step, 2, MaxPeople);
            RefreshLightControls(form);
        }

        private void ToggleFormTag(RoomForm form, string tag, UnityEngine.UI.Button btn, TextMeshProUGUI lbl)
        {
            if (form == null) return;
            // Removing a tag is always allowed. Adding one past three returns early, so a fourth
            // tap changes nothing, the counter included.
            if (form.tags.Contains(tag))
            {
                form.tags.Remove(tag);
                GlassKit.SetTagOn(btn.image, lbl, false);
            }
            else
            {
                if (form.tags.Count >= 3) return;
                form.tags.Add(tag);
                GlassKit.SetTagOn(btn.image, lbl, true);
            }
            if (form.tagCount != null) form.tagCount.text = $"{form.tags.Count} of 3";
        }

        /// <summary>
        /// Keep what was typed in the open room page, so the text survives the
        /// page being rebuilt: hand the live text to the draft before the page goes.
        /// </summary>
        private void SaveRoomFormDraft()
        {
            // Only the wizard's form is saved here, and the edit form is never saved.
            var form = wizardForm;
            if (form == null) return;
            if (form.name != null) form.savedName = form.name.text;
            if (form.description != null) form.savedDescription = form.description.text;
        }

        /// <summary>
        /// Put the kept draft back into a freshly built room page: the name, the
        /// description, the picked tags, then the access and light controls.
        /// </summary>
        private void RestoreRoomFormDraft()
        {
            var form = wizardForm;
            if (form == null) return;
            // Empty saved text is not written back, so a blank draft leaves the rebuilt field as
            // it is.
            if (form.name != null && !string.IsNullOrEmpty(form.savedName)) form.name.text = form.savedName;
            if (form.description != null && !string.IsNullOrEmpty(form.savedDescription)) form.description.text = form.savedDescription;
            // form.tags lives on the form and survives the rebuild, so each new pill is painted on
            // or off from it. A missing button passes a null image.
            foreach (var pill in form.pills)
            {
                var idx = pill.tag;
                var btn = pill.btn;
                var lbl = pill.lbl;
                GlassKit.SetTagOn(btn != null ? btn.image : null, lbl, form.tags.Contains(idx));
            }
            if (form.tagCount != null) form.tagCount.text = $"{form.tags.Count} of 3";
            UpdateVisLabels(form);
            RefreshLightControls(form);
        }

        /// <summary>The room name to create or save: what's typed now if the
        /// page is open, what was last typed otherwise.</summary>
        private static string EffectiveRoomName(RoomForm form)
        {
            // Live text wins whenever the input exists. Otherwise the saved draft is used, with
            // null read as "". Both are trimmed.
            if (form.name != null) return form.name.text.Trim();
            return (form.savedName ?? "").Trim();
        }

        private static string EffectiveRoomDescription(RoomForm form)
        {
            if (form.description != null) return form.description.text.Trim();
            return (form.savedDescription ?? "").Trim();
        }

        /// <summary>
        /// Length checks for the room name, shown next to its field. Returns
        /// whether the name is good enough to send; a caller with no inline
        /// error row shows the message on its own error row instead.
        /// </summary>
        private static bool ValidateRoomForm(RoomForm form, TextMeshProUGUI fallbackError = null)
        {
            bool ok = true;
            // The length is checked after trimming, so "  Yo " counts as 2 and gives "you typed
            // 2". A valid name clears whichever error row would have shown the message.
            string name = EffectiveRoomName(form);
            if (name.Length < 3 || name.Length > NameMaxLen)
            {
                string msg = $"Room name needs 3–{NameMaxLen} characters (you typed {name.Length}).";
                if (form.nameError != null) form.nameError.text = msg;
                else if (fallbackError != null) fallbackError.text = msg;
                ok = false;
            }
            else if (form.nameError != null) form.nameError.text = "";
            else if (fallbackError != null) fallbackError.text = "";
            return ok;
        }

        /// <summary>
        /// The Create button's wording: "Create room" normally, "Buy a room"
        /// plus the price when the player is at their limit.
        /// </summary>
        private static string CreateButtonText()
        {
            // Shows the price when RoomSlots says a purchase is needed, so the label reads "Buy a
            // room · " followed by RoomSlots.Price.
            return RoomSlots.NeedsPurchase ? $"Buy a room · {RoomSlots.Price}" : "Create room";
        }

        private void OnRoomSlotsKnown()
        {
            // Needs both an open create dialog and a wizard form. Step 1 is rebuilt whole, and
            // step 2 is left alone.
            if (createDialog == null || wizardForm == null) return;
            // The app background prefetch can land after Navigator already
            // rendered the no-slot state. If that happens, refresh the narrow
            // page so the create/buy action cannot remain stale.
            if (createStep == 1)
                BuildWizardStep();
            else if (createStep != 2 && wizardForm.createButtonLabel != null && wizardForm.createButton != null
                     && wizardForm.createButton.interactable)
                wizardForm.createButtonLabel.text = CreateButtonText();
        }

        /// <summary>
        /// Spend beans on a room ticket, then create the room once the server
        /// confirms the new slot.
        /// </summary>
        private void BuySlotThenCreate(RoomForm form)
        {
            // The shop and the bean balance are checked before anything changes. For example, a
            // price of 500 with 320 beans reports "costs 500 beans. You have 320."
            var pm = ProgressionManager.Instance;
            var item = BeanShopData.GetByFurnitureId("room_slot");
            int price = RoomSlots.Price;
            if (pm == null || item == null)
            { SetRoomServerError(form, "The shop is not ready yet. Please try again."); return; }
            if (pm.Beans < price)
            { SetRoomServerError(form, $"An extra room costs {price} beans. You have {pm.Beans}."); return; }

            // The button is disabled and relabelled while the purchase runs, and the old error is
            // cleared.
            if (form.createButton != null) form.createButton.interactable = false;
            if (form.createButtonLabel != null) form.createButtonLabel.text = "Buying...";
            SetRoomServerError(form, "");
            pm.TryPurchase(item, (ok, err) =>
            {
                // A reply for a form that is no longer the wizard's form is dropped. Otherwise the
                // button is enabled again whatever the result.
                if (form == null || wizardForm != form) return;
                if (form.createButton != null) form.createButton.interactable = true;
                if (!ok)
                {
                    if (form.createButtonLabel != null) form.createButtonLabel.text = CreateButtonText();
                    // A failure restores the button label and shows the text before the first '|'
                    // in the error, trimmed, or a generic message if the error is blank.
                    SetRoomServerError(form, string.IsNullOrWhiteSpace(err)
                        ? "Could not buy the room. Please try again."
                        : err.Split('|')[0].Trim());
                    return;
                }
                // The toast is shown only if a ToastNotificationUI is found in the scene.
                FindFirstObjectByType<NorsaVia.UI.ToastNotificationUI>()
                    ?.ShowToast("bean", "Extra room bought", $"-{price} beans", GlassKit.Amber);
                // Ask the server whether the ticket arrived before creating.
                RoomSlots.Refresh(() =>
                {
                    // After the slot refresh, creation goes ahead only if the same form is still
                    // the wizard's form and the dialog is still open. slotJustBought is set before
                    // CreateRoom is called.
                    if (form == null || wizardForm != form || createDialog == null) return;
                    slotJustBought = true;
                    CreateRoom();
                });
            });
        }

        }
}
