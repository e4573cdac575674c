/*
 * Builds and runs a single floating panel that lets the current room's owner edit the room bot's
 * look, name, description, talk settings, optional news topic, home spot and moves. Opening copies
 * the live config into a draft, passes that draft to RoomBotConfig.SetPreview, fills the widgets
 * from it and keeps a JSON snapshot as the baseline. Widget handlers write into the draft only
 * while the filling flag is off, and CollectDraft folds text fields and chip sets back in before
 * snapshots and saves. Save sends a copy through RoomBotConfig.Save and, only after that succeeds,
 * writes a changed news topic with a separate backend call. Closing while the snapshot differs
 * from the baseline goes through DiscardGuard, and Cancel hands the original config back to the
 * preview.
 */
using System.Collections.Generic;
using NorsaVia.Character;
using NorsaVia.Network;
using NorsaVia.Room;
using NorsaVia.Player;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace NorsaVia.UI
{
    /// <summary>
    /// The room bot's editor.
    /// Look uses the same character editor as your own character, so the
    /// bot picks the same hair and clothes sets you can. The bot shows
    /// each change live while you choose.
    /// </summary>
    public class BotEditorUI : MonoBehaviour
    {
        /// <summary>
        /// Panel width and height; W also sets the chip-row wrap width in ChipRowDone (380 - 34 =
        /// 346).
        /// </summary>
        private const float W = 380f, H = 520f;
        /// <summary>
        /// Single editor, created the first time Toggle runs and then reused; IsOpen is true only
        /// once it is built and its panel is active.
        /// </summary>
        private static BotEditorUI instance;
        public static bool IsOpen => instance != null && instance.panelGo != null && instance.panelGo.activeSelf;

        private GameObject panelGo;
        /// <summary>
        /// Tab buttons in the same order as pages, so tab index i shows pages[i] in SelectTab.
        /// </summary>
        private KitMain.TabBar tabs;
        // Only the open tab's page is active
        private readonly RectTransform[] pages = new RectTransform[4];

        private TMP_InputField nameField;
        private TMP_InputField aboutField;
        private TMP_InputField greetingField;
        private TextMeshProUGUI lookLabel;
        /// <summary>
        /// One input per custom-line row, in on-screen order, which is also the order CollectDraft
        /// saves; AddLineRow stops adding at 30.
        /// </summary>
        private readonly List<TMP_InputField> lineFields = new List<TMP_InputField>();
        private TextMeshProUGUI saveLabel, rateNote, linesCount, placeLabel;
        private RectTransform linesBox;
        /// <summary>
        /// Each chip keeps its id for matching against a set or value, plus the tile and label that
        /// GlassKit.SetTagOn repaints.
        /// </summary>
        private readonly List<(string id, Image img, TextMeshProUGUI label)> topicChips = new List<(string, Image, TextMeshProUGUI)>();
        private readonly List<(string id, Image img, TextMeshProUGUI label)> rateChips = new List<(string, Image, TextMeshProUGUI)>();
        private readonly List<(string id, Image img, TextMeshProUGUI label)> danceChips = new List<(string, Image, TextMeshProUGUI)>();
        /// <summary>
        /// Ids of the topic and dance chips that are on; they reach the draft only through
        /// CollectDraft.
        /// </summary>
        private readonly HashSet<string> topicsOn = new HashSet<string>();
        private readonly HashSet<string> dancesOn = new HashSet<string>();
        private Toggle walkToggle, danceToggle, waveToggle;

        // News section: one picked topic the bot reads out in this room's chat
        private readonly List<(string id, Image img, TextMeshProUGUI label)> newsChips = new List<(string, Image, TextMeshProUGUI)>();
        private GameObject newsBox;
        /// <summary>
        /// True only after ProbeNews has read the room's news topic while the panel was open; Save
        /// writes the news topic only in that case.
        /// </summary>
        private bool newsKnown;
        /// <summary>
        /// newsPick is the chip chosen on screen and newsOriginal the last value read or saved; an
        /// empty string is the Off choice.
        /// </summary>
        private string newsPick = "";
        private string newsOriginal = "";
        /// <summary>
        /// Pairs of stored id and chip label; the first entry, with an empty id, turns the news
        /// off.
        /// </summary>
        private static readonly (string id, string label)[] NewsChoices =
        {
            ("", "Off"), ("world", "World"), ("tech", "Tech"), ("launches", "Launches"), ("gamedev", "Game dev"),
        };

        /// <summary>
        /// original is the config as it was at open time (null if there was none) and is restored
        /// on cancel and used to detect a moved home spot; draft is the working copy handed to the
        /// preview.
        /// </summary>
        private RoomBotConfig.Row original, draft;
        /// <summary>
        /// saving blocks a second Save and keeps Dirty false while a save runs; filling makes
        /// widget listeners ignore the values Fill sets.
        /// </summary>
        private bool saving, filling;
        /// <summary>
        /// Outfit at the moment the look picker opened, put back if the picker is cancelled.
        /// </summary>
        private string lookBeforePicker;

        /// <summary>
        /// Only the room owner gets the editor. On the first call the editor is created under the
        /// same parent as BeanShopUI, so it sits on that canvas; if no BeanShopUI exists nothing
        /// opens. Later calls close an open panel through the discard check or reopen a hidden one.
        /// </summary>
        public static void Toggle()
        {
            var gm = Object.FindFirstObjectByType<GameManager>();
            if (gm == null || !gm.IsCurrentRoomOwner()) return;
            if (instance == null)
            {
                var bs = Object.FindFirstObjectByType<BeanShopUI>();
                if (bs == null) return;
                var go = new GameObject("BotEditorUI", typeof(RectTransform));
                go.transform.SetParent(bs.transform.parent, false);
                CafeCanvasUI.StretchFill(go.GetComponent<RectTransform>());
                instance = go.AddComponent<BotEditorUI>();
                instance.Build();
                instance.Open();
            }
            else if (instance.panelGo.activeSelf) instance.RequestCancel();
            else instance.Open();
        }

        /// <summary>
        /// Escape closes the editor only while it is open. While the character editor is in bot
        /// mode, Escape is left to that editor, so the look picker closes first.
        /// </summary>
        private void Update()
        {
            if (!IsOpen || !Input.GetKeyDown(KeyCode.Escape)) return;
            var customise = Object.FindFirstObjectByType<CharacterCustomizationUI>();
            if (customise != null && customise.IsBotMode) return;
            RequestCancel(true);
        }

        // Compact text of what is currently being edited, for comparing against the baseline
        private string Snapshot()
        {
            if (draft == null) return "";
            // CollectDraft writes the widgets into the draft first, so the JSON reflects what is
            // on screen and not only what handlers wrote.
            CollectDraft();
            return JsonUtility.ToJson(draft);
        }

        /// <summary>
        /// False before a baseline exists, while closed and while saving; otherwise it compares a
        /// fresh snapshot, which also runs CollectDraft, with the one taken when the panel opened.
        /// </summary>
        private bool Dirty => IsOpen && baseline != null && !saving && DiscardGuard.Differs(baseline, Snapshot());
        private string baseline;

        /// <summary>
        /// Dirty is worked out at call time and passed to DiscardGuard.Ask along with Cancel as the
        /// action to run.
        /// </summary>
        private void RequestCancel(bool fromEscape = false) => DiscardGuard.Ask(Dirty, Cancel, null, fromEscape);

        // ---------- Build ----------

        private void Build()
        {
            // Panel pinned by its top-right corner, inset from the right edge and 68 down; the
            // header's close button asks before cancelling and its bar drags the panel, keeping
            // the position under its own key.
            var (panel, _, pr) = GlassKit.Panel(transform, "BotEditorPanel", W, H);
            panelGo = panel;
            pr.pivot = new Vector2(1f, 1f); pr.anchorMin = pr.anchorMax = new Vector2(1f, 1f);
            pr.anchoredPosition = new Vector2(-CafeCanvasUI.RightEdgeInset, -68f);
            CafeCanvasUI.MakeDraggable(GlassKit.Header(panel, "Edit bot", () => RequestCancel()).bar, pr, "ui_pos_boteditor");

            tabs = KitMain.Tabs(pr, new[] { "Look", "Name", "Talk", "Moves" }, SelectTab);
            KitMain.PinTopLeft(tabs.Root, 16, 53, 348, 27);

            const float foot = 69f;
            var body = KitMain.ScrollBody(panel.transform, "Scroll", 86f, 70f);
            var content = body.content;
            var col = CafeCanvasUI.AddVerticalLayout(content.gameObject, 16, 16, 8, 24);
            col.childControlHeight = true; col.childForceExpandHeight = false;

            // All four pages sit in one scrolling column; SelectTab keeps only one active, so the
            // layout sizes just the open page.
            for (int i = 0; i < pages.Length; i++)
            {
                var page = KitMain.Rect(content, "Page" + i);
                var pageCol = CafeCanvasUI.AddVerticalLayout(page.gameObject, 0, 0, 0, 0, 4);
                pageCol.childControlHeight = true;
                pageCol.childForceExpandHeight = false;
                pages[i] = page;
            }

            BuildLook(pages[0]);
            BuildName(pages[1]);
            BuildTalk(pages[2]);
            BuildMoves(pages[3]);

            var footerArea = KitMain.Footer(panel.transform, foot, "Footer");
            var inner = KitMain.FooterRow(footerArea);
            var (cg, _, cl) = GlassKit.SecondaryButton(inner, "Cancel", () => RequestCancel());
            // The Cancel button is as wide as its text plus 28 padding, and Save stretches over
            // the rest of the row from 8 past it. If "Cancel" measured 51.2, cw is 52 + 28 = 80
            // and Save starts at 88.
            float cw = Mathf.Ceil(cl.GetPreferredValues("Cancel").x) + 28;
            KitMain.PinTopLeft((RectTransform)cg.transform, 0, 0, cw, 36f);
            var (sg, _, sl) = GlassKit.PrimaryButton(inner, "Save", Save);
            saveLabel = sl;
            var bRt = (RectTransform)sg.transform;
            bRt.anchorMin = new Vector2(0, 0); bRt.anchorMax = new Vector2(1, 1); bRt.pivot = new Vector2(0.5f, 0.5f);
            bRt.offsetMin = new Vector2(cw + 8, 0); bRt.offsetMax = Vector2.zero;
        }

        // ---------- Widgets the sheets share ----------

        private static TextMeshProUGUI Note(Transform parent, string text)
        {
            return GlassStyle.Small(parent, text);
        }

        private static void Section(Transform parent, string title, string counter = null)
        {
            // The leading gap is added only when the parent already has children, so the first
            // section on a page starts flush at the top.
            if (parent.childCount > 0) GlassStyle.Gap(parent, 20);
            GlassStyle.Heading(parent, title, counter);
            GlassStyle.Gap(parent, 4);
        }

        private static Button Chip(RectTransform row, string text, bool on, out Image img, out TextMeshProUGUI lbl)
        {
            // The tile must take raycasts so the added Button gets clicks; the Button has no
            // transition because on/off is shown by SetTagOn.
            var (go, tile, label) = GlassKit.Tag(row, text, on, 24f, 12f, 10f);
            tile.raycastTarget = true;
            var btn = go.AddComponent<Button>();
            btn.targetGraphic = tile; btn.transition = Selectable.Transition.None;
            img = tile; lbl = label;
            return btn;
        }

        // Chip rows wrap to this sheet's inner width
        private static void ChipRowDone(RectTransform row) => GlassKit.WrapLayout(row, W - 34f);

        /// <summary>
        /// Row with a title and info text on the left, which grow to fill the width, and a fixed 40
        /// x 24 toggle on the right. The toggle starts on; Fill later sets the real value.
        /// </summary>
        private static Toggle ToggleRow(Transform parent, string title, string info, UnityEngine.Events.UnityAction<bool> onChanged)
        {
            var row = new GameObject("ToggleRow", typeof(RectTransform));
            row.transform.SetParent(parent, false);
            var rowH = CafeCanvasUI.AddHorizontalLayout(row, 12, false, false);
            rowH.childAlignment = TextAnchor.MiddleLeft;
            var text = new GameObject("Text", typeof(RectTransform));
            text.transform.SetParent(row.transform, false);
            CafeCanvasUI.AddVerticalLayout(text, 0, 0, 0, 0, 4);
            text.AddComponent<LayoutElement>().flexibleWidth = 1;
            GlassStyle.H3(text.transform, title);
            GlassStyle.Small(text.transform, info);
            var (go, toggle) = GlassKit.Toggle(row.transform, true, onChanged);
            var le = go.AddComponent<LayoutElement>();
            le.minWidth = le.preferredWidth = 40f; le.minHeight = le.preferredHeight = 24f;
            return toggle;
        }

        // ---------- The sheets ----------

        private void BuildLook(Transform page)
        {
            Section(page, "Look");
            Note(page, "Pick hair, outfit, colours and accessories in the same character editor you use for yourself. The bot changes while you pick.");
            GlassStyle.Gap(page, 4);
            GlassKit.Btn(page, "Change look", OpenLookPicker, 'p');
            GlassStyle.Gap(page, 4);

            var quick = KitMain.Rect(page, "LookQuick");
            CafeCanvasUI.AddHorizontalLayout(quick.gameObject, 8, true, true);
            quick.gameObject.AddComponent<LayoutElement>().preferredHeight = 36f;
            // Copies the owner's own saved outfit from the cached profile; with no cached profile
            // or an empty outfit the draft is left unchanged.
            GlassKit.Btn(quick, "Like me", () =>
            {
                var backend = SupabaseClient.Instance;
                var mine = backend != null && backend.CachedProfile != null ? backend.CachedProfile.outfit : null;
                if (!string.IsNullOrEmpty(mine)) SetLook(mine); // nothing happens if you never picked a look
            });
            // A random customization serialized to JSON, the same form the picker returns.
            GlassKit.Btn(quick, "Random", () => SetLook(JsonUtility.ToJson(CharacterCustomization.Random())));
            // An empty outfit is what ShowLook reports as the barista uniform.
            GlassKit.Btn(quick, "Barista", () => SetLook(""));

            lookLabel = Note(page, "");
        }

        private void BuildName(Transform page)
        {
            Section(page, "Name", "20 characters at most");
            (_, nameField) = GlassKit.KitInput(page, "CoffeBot", 20);
            // Live preview of the name: blank or whitespace falls back to "CoffeBot" and anything
            // else is trimmed. Fill shows the default name as an empty field, so the placeholder
            // appears instead.
            nameField.onValueChanged.AddListener(v =>
            {
                if (filling || draft == null) return;
                draft.name = string.IsNullOrWhiteSpace(v) ? "CoffeBot" : v.Trim();
                Preview();
            });
            Note(page, "Shown above the bot. Visitors write @ and this name to ask it something.");

            Section(page, "About your product", "optional");
            Note(page, "The bot uses this to answer visitors' questions. Write it like you would explain it to a friend.");
            // Up to 600 characters, multi-line with wrapping, at a fixed 110 height.
            var (aboutGo, about) = GlassKit.KitInput(page, "What it is, who it is for, what it costs, where to get it", 600);
            aboutField = about;
            about.lineType = TMP_InputField.LineType.MultiLineNewline;
            if (about.textComponent != null)
            {
                about.textComponent.textWrappingMode = TextWrappingModes.Normal;
                about.textComponent.alignment = TextAlignmentOptions.TopLeft;
            }
            var aboutLe = aboutGo.GetOrAdd<LayoutElement>();
            aboutLe.minHeight = aboutLe.preferredHeight = 110f;
        }

        private void BuildTalk(Transform page)
        {
            Section(page, "Topics", "pick one or more");
            var topicRow = GlassKit.WrapRow(page, "Topics");
            // Topic chips start off; Fill paints them from the draft. Each click flips only the
            // topicsOn set, and the draft's topic list is rebuilt in CollectDraft.
            foreach (var t in BotTopics.All)
            {
                string id = t.id;
                var chip = Chip(topicRow, t.label, false, out var img, out var lbl);
                chip.onClick.AddListener(() => ToggleTopic(id));
                topicChips.Add((id, img, lbl));
            }
            ChipRowDone(topicRow);
            Note(page, "The bot picks from these when the room is quiet. With none picked it only says your own lines.");

            GlassStyle.Gap(page, 4);
            var tryRow = KitMain.Rect(page, "TryRow");
            CafeCanvasUI.AddHorizontalLayout(tryRow.gameObject, 8, false, true);
            tryRow.gameObject.AddComponent<LayoutElement>().preferredHeight = 36f;
            GlassKit.Btn(tryRow, "Hear a line", () =>
            {
                CollectDraft(); // hear the settings that are on screen, not the saved ones
                string line = RoomBotConfig.NextIdleLine();
                if (string.IsNullOrEmpty(line)) line = "I have nothing to say yet. Pick a topic or write a line.";
                Object.FindFirstObjectByType<GameManager>()?.PreviewBotSay(line);
            }, 'c', null, 36f, false);

            Section(page, "How often");
            var rateRow = GlassKit.WrapRow(page, "Rate");
            // Rate ids stored in draft.talk_rate; PaintRate treats any value other than quiet or
            // chatty as normal.
            foreach (var (value, label) in new[] { ("quiet", "Quiet"), ("normal", "Normal"), ("chatty", "Chatty") })
            {
                string id = value;
                var chip = Chip(rateRow, label, false, out var img, out var lbl);
                chip.onClick.AddListener(() => SetRate(id));
                rateChips.Add((id, img, lbl));
            }
            ChipRowDone(rateRow);
            rateNote = Note(page, "");

            GlassStyle.Gap(page, 20);
            newsBox = KitMain.Rect(page, "NewsTopic").gameObject;
            var newsCol = CafeCanvasUI.AddVerticalLayout(newsBox, 0, 0, 0, 0);
            newsCol.childControlHeight = true;
            newsCol.childForceExpandHeight = false;
            Section(newsBox.transform, "News", "optional");
            var newsRow = GlassKit.WrapRow(newsBox.transform, "News");
            foreach (var (id, label) in NewsChoices)
            {
                // The id is copied per iteration so each chip's handler keeps its own choice. A
                // click changes only newsPick, not the draft, because the news topic is stored by
                // its own backend call in Save.
                string choice = id;
                var chip = Chip(newsRow, label, false, out var img, out var lbl);
                chip.onClick.AddListener(() => { newsPick = choice; PaintNews(); });
                newsChips.Add((id, img, lbl));
            }
            ChipRowDone(newsRow);
            Note(newsBox.transform, "The bot reads out new stories on this topic, at most 2 an hour while someone is in the room.");
            newsBox.SetActive(false); // hidden until ProbeNews has read the room's news topic

            Section(page, "Greeting", "said when someone walks in");
            (_, greetingField) = GlassKit.KitInput(page, "Welcome, {name}! Glad you are here.", 120);
            Note(page, "{name} becomes the visitor's name. Leave it empty for a ready-made greeting.");

            Section(page, "Your own lines");
            linesCount = Note(page, "");
            linesBox = KitMain.Rect(page, "OwnLines");
            var linesCol = CafeCanvasUI.AddVerticalLayout(linesBox.gameObject, 0, 0, 0, 0, 8);
            linesCol.childControlHeight = true;
            linesCol.childForceExpandHeight = false;
            GlassStyle.Gap(page, 4);
            var addRow = KitMain.Rect(page, "AddRow");
            CafeCanvasUI.AddHorizontalLayout(addRow.gameObject, 8, false, true);
            addRow.gameObject.AddComponent<LayoutElement>().preferredHeight = 36f;
            // A row added here starts empty and takes keyboard focus; empty rows are dropped by
            // CollectDraft.
            GlassKit.Btn(addRow, "Add a line", () => AddLineRow("", true), 'c', null, 36f, false);
        }

        private void BuildMoves(Transform page)
        {
            Section(page, "Walking");
            // Each toggle writes straight into the draft unless Fill is setting it or no draft
            // exists.
            walkToggle = ToggleRow(page, "Walks around", "Strolls a few tiles and comes back", on => { if (!filling && draft != null) draft.roam = on; });
            GlassStyle.Gap(page, 4);
            var placeRow = KitMain.Rect(page, "PlaceRow");
            CafeCanvasUI.AddHorizontalLayout(placeRow.gameObject, 8, false, true);
            placeRow.gameObject.AddComponent<LayoutElement>().preferredHeight = 36f;
            GlassKit.Btn(placeRow, "Put it next to me", () =>
            {
                // Stores the owner's current tile as the bot's home; nothing changes if the
                // player, room manager or draft is missing.
                var player = Object.FindFirstObjectByType<PlayerController>();
                var rm = Object.FindFirstObjectByType<RoomManager>();
                if (player == null || rm == null || draft == null) return;
                var tile = rm.WorldToGrid(player.transform.position);
                draft.home_x = tile.x; draft.home_y = tile.y;
                ShowPlace();
            }, 'c', null, 36f, false);
            // Both coordinates set to -1 mean "at its station"; ShowPlace only tests home_x >= 0.
            GlassKit.Btn(placeRow, "Back to its station", () => { draft.home_x = draft.home_y = -1; ShowPlace(); }, 'c', null, 36f, false);
            placeLabel = Note(page, "");

            Section(page, "Dancing and waving");
            danceToggle = ToggleRow(page, "Dances now and then", "A few seconds, never endless", on => { if (!filling && draft != null) draft.do_dance = on; });
            var danceRow = GlassKit.WrapRow(page, "Dances");
            // Dance chips start on, matching the rule that an empty stored list allows every
            // dance.
            foreach (var id in CharacterActs.DanceIds())
            {
                string did = id;
                var chip = Chip(danceRow, CharacterActs.Find(id).label, true, out var img, out var lbl);
                chip.onClick.AddListener(() => ToggleDance(did));
                danceChips.Add((did, img, lbl));
            }
            ChipRowDone(danceRow);
            Note(page, "Tap a dance to allow or forbid it. The bot dances more often while music is playing.");
            waveToggle = ToggleRow(page, "Waves at guests", "When someone comes in or walks up", on => { if (!filling && draft != null) draft.do_wave = on; });
            Note(page, "While it serves an order or talks with its hands, it does not start a dance or a wave.");
        }

        // ---------- Behaviour ----------

        private void Open()
        {
            // The draft is a copy of the live config, or a fresh Row, so edits never touch
            // original before a save. The preview is set before Fill, and the baseline is taken
            // after Fill so the filled values do not count as changes. ProbeNews runs last because
            // its callback acts only while IsOpen holds.
            original = RoomBotConfig.Current;
            draft = original != null ? original.Copy() : new RoomBotConfig.Row();
            RoomBotConfig.SetPreview(draft);
            Fill();
            baseline = Snapshot();
            panelGo.SetActive(true);
            transform.SetAsLastSibling();
            SelectTab(0);
            Preview();
            ProbeNews();
        }

        /// <summary>
        /// Lights only the chip whose id equals newsPick.
        /// </summary>
        private void PaintNews()
        {
            foreach (var c in newsChips) GlassKit.SetTagOn(c.img, c.label, c.id == newsPick);
        }

        /// <summary>
        /// Each open hides the news section and forgets the last read. The request asks room_bots
        /// for only the news_topics column of this room's row, limited to one. A failed request
        /// does nothing, so the section stays hidden and Save skips the news. A reply that arrives
        /// after the panel closed is ignored.
        /// </summary>
        private void ProbeNews()
        {
            newsKnown = false;
            if (newsBox != null) newsBox.SetActive(false);
            var gm = Object.FindFirstObjectByType<GameManager>();
            var backend = SupabaseClient.Instance;
            if (gm == null || gm.CurrentRoomData == null || backend == null) return;
            string roomId = gm.CurrentRoomData.id;
            backend.RawGet("room_bots?room_id=eq." + System.Uri.EscapeDataString(roomId) + "&select=news_topics&limit=1",
                json => { if (IsOpen) { newsPick = NewsTopics.ParseFirst(json); newsOriginal = newsPick; newsKnown = true; newsBox.SetActive(true); PaintNews(); } },
                _ => { });
        }

        private void Fill()
        {
            // filling stays true for the whole method, so the value-changed listeners and toggle
            // handlers do not write these values back into the draft.
            filling = true;
            nameField.text = draft.name == "CoffeBot" ? "" : draft.name;
            aboutField.text = draft.about ?? "";
            greetingField.text = draft.greeting ?? "";

            topicsOn.Clear();
            foreach (var id in RoomBotConfig.SplitIds(draft.topics)) topicsOn.Add(id);
            PaintChips(topicChips, topicsOn);
            PaintRate();

            ClearLineRows();
            // One row per stored line; AddLineRow still stops at 30.
            foreach (var line in RoomBotConfig.SplitLines(draft.custom_lines)) AddLineRow(line, false);
            UpdateLinesCount();

            walkToggle.isOn = draft.roam;
            ShowPlace();
            danceToggle.isOn = draft.do_dance;
            waveToggle.isOn = draft.do_wave;
            dancesOn.Clear();
            // An empty stored dance list means every dance is allowed. For example, dances ""
            // turns all chips on, while "a,b" turns on only a and b, in catalogue order.
            var chosenDances = RoomBotConfig.SplitIds(draft.dances);
            foreach (var id in CharacterActs.DanceIds())
                if (chosenDances.Length == 0 || System.Array.IndexOf(chosenDances, id) >= 0) dancesOn.Add(id);
            PaintChips(danceChips, dancesOn);
            ShowLook();
            // Resets the Save button and flag in case an earlier save was still running when the
            // panel closed.
            saveLabel.text = "Save";
            saving = false;
            filling = false;
        }

        private void SelectTab(int index)
        {
            // Shows only the chosen page and paints the matching tab as on, the rest as clear with
            // muted labels.
            for (int i = 0; i < pages.Length; i++) pages[i].gameObject.SetActive(i == index);
            for (int i = 0; i < tabs.Buttons.Count; i++)
            {
                bool on = i == index;
                tabs.Backgrounds[i].sprite = on ? KitMain.TabOnSprite : GlassKit.ClearSprite;
                tabs.Labels[i].color = on ? GlassKit.Text : GlassKit.Muted;
            }
        }

        // ---------- Look ----------

        private void OpenLookPicker()
        {
            // Opens the shared character editor on the draft's outfit. The first callback only
            // previews each change. The second also keeps it and refreshes the label. The third
            // puts back the outfit held before opening. Nothing happens if no editor or draft is
            // found.
            var picker = Object.FindFirstObjectByType<CharacterCustomizationUI>();
            if (picker == null || draft == null) return;
            lookBeforePicker = draft.outfit;
            picker.OpenForBot(draft.outfit,
                json => { draft.outfit = json; Preview(); },
                json => { draft.outfit = json; Preview(); ShowLook(); },
                () => { draft.outfit = lookBeforePicker; Preview(); ShowLook(); });
        }

        /// <summary>
        /// Null becomes an empty outfit, which means the barista uniform.
        /// </summary>
        private void SetLook(string json)
        {
            if (draft == null) return;
            draft.outfit = json ?? "";
            Preview();
            ShowLook();
        }

        private void ShowLook()
        {
            if (lookLabel == null || draft == null) return;
            lookLabel.text = string.IsNullOrEmpty(draft.outfit)
                ? "Now: the barista uniform."
                : "Now: a look you picked. Save keeps it for all visitors.";
        }

        /// <summary>
        /// Asks the GameManager to re-apply the bot config; with no GameManager it does nothing.
        /// </summary>
        private static void Preview() => Object.FindFirstObjectByType<GameManager>()?.ApplyBotConfig();

        // ---------- Talk ----------

        private void ToggleTopic(string id)
        {
            // Remove returns false when the id was absent, so this flips membership.
            if (!topicsOn.Remove(id)) topicsOn.Add(id);
            PaintChips(topicChips, topicsOn);
        }

        private static void PaintChips(List<(string id, Image img, TextMeshProUGUI label)> chips, HashSet<string> on)
        {
            foreach (var c in chips) GlassKit.SetTagOn(c.img, c.label, on.Contains(c.id));
        }

        private void SetRate(string id)
        {
            if (draft == null) return;
            draft.talk_rate = id;
            PaintRate();
        }

        /// <summary>
        /// The note follows the stored rate: quiet is about 10 minutes of silence, chatty about one
        /// minute, and anything else, including an unset rate, shows normal at about 3 minutes.
        /// </summary>
        private void PaintRate()
        {
            foreach (var c in rateChips) GlassKit.SetTagOn(c.img, c.label, c.id == draft.talk_rate);
            rateNote.text = draft.talk_rate == "quiet" ? "Quiet: speaks up after about 10 minutes of silence."
                : draft.talk_rate == "chatty" ? "Chatty: speaks up after about a minute of silence."
                : "Normal: speaks up after about 3 minutes of silence.";
        }

        private void AddLineRow(string text, bool focus)
        {
            // The cap of 30 matches the count shown in UpdateLinesCount; extra calls do nothing.
            if (lineFields.Count >= 30) return;
            var row = KitMain.Rect(linesBox, "Line");
            CafeCanvasUI.AddHorizontalLayout(row.gameObject, 8, false, true);
            row.gameObject.AddComponent<LayoutElement>().preferredHeight = 40f;
            var (inputGo, input) = GlassKit.KitInput(row, "Something the bot says", 120);
            inputGo.GetComponent<LayoutElement>().flexibleWidth = 1f;
            input.text = text;
            // The remove button hands over this row's own input, whose parent is the row that
            // RemoveLineRow destroys.
            var xGo = GlassKit.SquareButton(row, "kit-x", () => RemoveLineRow(input), "Remove this line", true).go;
            var xLe = xGo.GetOrAdd<LayoutElement>();
            xLe.preferredWidth = xLe.minWidth = 36f; xLe.preferredHeight = 36f;
            lineFields.Add(input);
            UpdateLinesCount();
            if (focus) input.ActivateInputField();
        }

        private void RemoveLineRow(TMP_InputField input)
        {
            lineFields.Remove(input);
            // The input's parent is the row built in AddLineRow, so this removes the field and its
            // remove button together.
            Destroy(input.transform.parent.gameObject);
            UpdateLinesCount();
        }

        private void ClearLineRows()
        {
            // Rows already destroyed compare as null in Unity and are skipped.
            foreach (var f in lineFields) if (f != null) Destroy(f.transform.parent.gameObject);
            lineFields.Clear();
        }

        private void UpdateLinesCount()
        {
            if (linesCount == null) return;
            // The limits printed here, 30 lines and 120 characters, are the same numbers used by
            // AddLineRow's cap and input length.
            linesCount.text = string.Format("Extra things the bot says, mixed in with the topics. {0} of {1} lines, up to {2} characters each.",
                lineFields.Count, 30, 120);
        }

        // ---------- Moves ----------

        private void ToggleDance(string id)
        {
            if (!dancesOn.Remove(id)) dancesOn.Add(id);
            PaintChips(danceChips, dancesOn);
        }

        private void ShowPlace()
        {
            if (placeLabel == null || draft == null) return;
            placeLabel.text = draft.home_x >= 0
                ? "Its spot: where you stood. It moves there when you save."
                : "Its spot: next to its station.";
        }

        private void CollectDraft()
        {
            if (draft == null) return;
            // Same fallback as the name listener, so a blank field saves as "CoffeBot".
            draft.name = string.IsNullOrWhiteSpace(nameField.text) ? "CoffeBot" : nameField.text.Trim();
            draft.about = (aboutField.text ?? "").Trim();
            draft.greeting = (greetingField.text ?? "").Trim();

            var lines = new List<string>();
            // Lines are stored joined by "\n", so any newline inside a line becomes a space, or
            // the line would split into two on the next load. Blank rows are dropped.
            foreach (var f in lineFields) if (f != null && !string.IsNullOrWhiteSpace(f.text)) lines.Add(f.text.Trim().Replace("\n", " "));
            draft.custom_lines = string.Join("\n", lines);

            var topics = new List<string>();
            // Topics are written in catalogue order, not click order, so toggling a topic off and
            // on again gives the same text and does not count as a change.
            foreach (var t in BotTopics.All) if (topicsOn.Contains(t.id)) topics.Add(t.id);
            draft.topics = string.Join(",", topics);

            var allDances = CharacterActs.DanceIds();
            var kept = new List<string>();
            foreach (var id in allDances) if (dancesOn.Contains(id)) kept.Add(id);
            // When every dance is kept the list is stored empty, matching the rule in Fill. For
            // example, all 5 on gives "", two on gives "a,b", and none on also turns dancing off.
            draft.dances = kept.Count == allDances.Length ? "" : string.Join(",", kept);
            if (kept.Count == 0) draft.do_dance = false;
        }

        private void Save()
        {
            var gm = Object.FindFirstObjectByType<GameManager>();
            // Ignored while a save runs, or with no room or draft.
            if (saving || gm == null || gm.CurrentRoomData == null || draft == null) return;
            CollectDraft();
            saving = true;
            saveLabel.text = "Saving...";
            // A copy is sent, so edits made while the request runs do not change what is saved.
            var toSave = draft.Copy();
            // With no original config the old spot counts as -1,-1, the station. So a new bot with
            // a chosen tile counts as moved.
            int oldX = original != null ? original.home_x : -1, oldY = original != null ? original.home_y : -1;
            bool spotMoved = oldX != toSave.home_x || oldY != toSave.home_y;
            RoomBotConfig.Save(gm.CurrentRoomData.id, toSave, (ok, error) =>
            {
                // Runs when the backend answers; on failure the panel stays open with the draft
                // intact so the owner can try again.
                saving = false;
                if (!ok)
                {
                    saveLabel.text = "Save";
                    Object.FindFirstObjectByType<ToastNotificationUI>()?.ShowToast("!", "Bot not saved", error ?? "Could not save. Try again.", GlassKit.ErrorText);
                    return;
                }
                // The news topic is written only after the bot saved, only if it was read, and
                // only if it changed. newsOriginal moves to the new pick only when that call
                // succeeds.
                if (newsKnown && newsPick != newsOriginal)
                {
                    string pick = newsPick;
                    var b = SupabaseClient.Instance;
                    b?.RawRpc("set_room_bot_news", "{\"p_room_id\":\"" + gm.CurrentRoomData.id + "\",\"p_topics\":" + NewsTopics.ToJson(pick) + "}",
                        _ => newsOriginal = pick,
                        e => Object.FindFirstObjectByType<ToastNotificationUI>()?.ShowToast("!", "News topic not saved", RoomBotConfig.ReadError(e), GlassKit.ErrorText));
                }
                // Refreshes the restore point, so a later Cancel goes back to the saved config.
                original = RoomBotConfig.Current;
                Object.FindFirstObjectByType<ToastNotificationUI>()?.ShowToast("bean", "Bot saved", "Everyone in the room sees the change.", GlassKit.Amber);
                panelGo.SetActive(false);
                // A changed home spot respawns the bot so it appears there; otherwise the new
                // config is applied in place.
                if (spotMoved) gm.RespawnBot();
                else gm.ApplyBotConfig();
            });
        }

        private void Cancel()
        {
            // Does nothing when already closed, so a second cancel cannot reset the preview again.
            if (!IsOpen) return;
            var customise = Object.FindFirstObjectByType<CharacterCustomizationUI>();
            // Closes the look picker first if it is editing the bot, without its own discard
            // question.
            if (customise != null && customise.IsBotMode) customise.CloseWithoutAsking();
            // Hands the config from open time back to the preview, possibly null, and re-applies
            // it so the bot drops any unsaved changes.
            RoomBotConfig.SetPreview(original);
            panelGo.SetActive(false);
            Preview();
        }
    }
}
