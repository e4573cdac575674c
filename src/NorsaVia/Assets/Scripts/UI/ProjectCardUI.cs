/*
 * Builds and runs a side-docked panel, made entirely in code, that shows a room's project card to
 * visitors and an editor plus a feedback tab to the room's owner. Open or OpenFeedbackTab calls
 * Refresh, which asks SupabaseClient for the current room's project and sends the result to
 * ShowCard or, for an owner with no project, to ShowEditor. ShowCard fills the card at once, then
 * starts several independent requests (launch info, Q&A, follow state, stand stats, feedback).
 * Each reply is applied only if the panel is still open and still showing the same project or
 * room. The editor snapshots its fields into editBaseline so DiscardGuard can warn about unsaved
 * changes, and SaveEdits validates the fields, uploads any picked picture, then saves. BuildUI
 * creates every control field, so it must run (from Start, ShowForTest or OpenEditorFor) before
 * any other member touches them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using TMPro;
using NorsaVia.Room;
using NorsaVia.Network;
using static NorsaVia.Network.CafeBoard;

namespace NorsaVia.UI
{
    /// <summary>
    /// The project stand's panel. Walking up to the showcase screen shows this
    /// card: the game's picture, title, pitch, links, tags, and any questions
    /// people asked. The host edits it from here too: name, blurb, tags, art and
    /// links, all saved per room. The host also gets a second tab for feedback
    /// rounds and the stand's visit stats.
    /// </summary>
    public class ProjectCardUI : MonoBehaviour
    {
        /// <summary>
        /// The single open flag. Every async reply checks it, so a reply that lands after Close
        /// changes nothing.
        /// </summary>
        private bool isOpen;
        /// <summary>
        /// Added by BuildUI. While it is null the UI has not been built yet, and ShowForTest and
        /// OpenEditorFor use exactly that test to build on demand.
        /// </summary>
        private CanvasGroup canvasGroup;
        /// <summary>
        /// The card view and the edit host are swapped so that only one shows at a time: ShowCard
        /// and ShowEditor flip both, and Close always leaves the card active and the editor hidden.
        /// </summary>
        private GameObject cardPanel;
        private GameObject editPanel;

        // Card view controls.
        private RawImage imageRaw;
        private TextMeshProUGUI titleLabel;
        private TextMeshProUGUI pitchLabel;
        private GameObject launchBannerGo;
        private RectTransform tagsRow;
        private RectTransform linksList;
        private LayoutElement linksLe;

        // Edit view controls, in field order: title, pitch, image, tags, then one per link.
        private TMP_InputField[] editFields;
        /// <summary>
        /// Kept outside editFields, so EditorSnapshot appends it separately and SaveEdits validates
        /// it on its own before any other field.
        /// </summary>
        private TMP_InputField launchDateField;
        /// <summary>
        /// A one-entry cache shared by LoadCardImage. When the same image_url comes back, the
        /// stored texture is reused without a new download.
        /// </summary>
        private Texture2D loadedImage;
        private string loadedImageUrl;

        /// <summary>
        /// The project currently shown or being edited, or null when the room has none. Replies
        /// compare current.id with the id they captured, so data for a card the user has already
        /// left is dropped.
        /// </summary>
        private SupabaseClient.ProjectData current;
        private bool dirty;
        private string editorRoomId;                          // set while editing a room's project from outside that room
        private GameObject editBtnGo;
        private GameObject followBtnGo;
        private Button editSaveButton;
        private TextMeshProUGUI followLabel;
        private Button followButton;
        /// <summary>
        /// Reset to false on every ShowCard and then set from the IsFollowingRoom reply. The Save
        /// button reads it to decide whether the next call saves or unsaves the room.
        /// </summary>
        private bool isFollowing;

        /// <summary>
        /// Both the card and the editor shell use CardW and CardH, and so does the re-dock in
        /// EnsurePanelOnScreen, so changing these resizes all three the same way.
        /// </summary>
        private const float CardW = 340f;
        private const float CardH = 462f;
        private const float InnerW = 306f;                   // CardW minus side insets and margins
        private GameObject tagsGap;                          // spacer above the tags row (hidden when there are none)
        private GameObject linksGap;

        private GameObject askBtnGo;
        private GameObject likeBtnGo;
        private GameObject shareBtnGo;
        private GameObject ownerQaGo;
        private Image likeIcon;
        /// <summary>
        /// Flipped only inside the success callbacks of LikeRoom and UnlikeRoom. A failed call
        /// leaves it, and the heart colour, as they were.
        /// </summary>
        private bool isLiked;

        /// <summary>
        /// Public room card: a short preview of recent questions, then the board.
        /// </summary>
        private Transform qaList;

        /// <summary>
        /// Rewritten by ShowQaPreview as "Q&amp;A · n", where n counts the questions that are not
        /// hidden, including any beyond the preview cap.
        /// </summary>
        private TextMeshProUGUI qaLabel;
        /// <summary>
        /// Made visible only for the owner by RefreshFeedbackAndStats, which also writes the visit
        /// numbers into it once they arrive.
        /// </summary>
        private TextMeshProUGUI standStatsLabel;

        /// <summary>
        /// Caps the preview rows. With 5 visible questions, 3 are rendered and the header still
        /// reads "Q&amp;A · 5".
        /// </summary>
        private const int QaPreviewCount = 3;

        private GameObject feedbackBtnGo;
        private TextMeshProUGUI feedbackBtnLabel;
        private RectTransform projectTab;
        private RectTransform feedbackTab;
        private GameObject tabsRowGo;
        private Button[] tabButtons;
        /// <summary>
        /// feedbackTabOn mirrors the selected tab. pendingFeedbackTab is set by OpenFeedbackTab and
        /// is consumed only when an owner's feedback reply arrives, so the tab switches once its
        /// data exist.
        /// </summary>
        private bool feedbackTabOn;
        private bool pendingFeedbackTab;
        /// <summary>
        /// feedbackInfoRoom records which room feedbackInfo was fetched for. OpenFeedbackForm
        /// passes the cached info only when this matches the current room, and passes null
        /// otherwise.
        /// </summary>
        private RoomFeedback feedbackInfo;
        private string feedbackInfoRoom;
        /// <summary>
        /// Set while a CafeBoard start or stop call is in flight. It blocks OnPayToggled,
        /// StartRound and StopRound, and RenderFeedbackTab disables the switch and buttons while it
        /// is set.
        /// </summary>
        private bool feedbackBusy;
        /// <summary>
        /// Created once per start attempt and cleared only on success, so retrying after a failed
        /// StartRound sends the same key.
        /// </summary>
        private string roundKey;
        /// <summary>
        /// The setup form's state lives in fields because RenderFeedbackTab destroys and rebuilds
        /// the whole form. Typed text, the reward (default 10) and the slot count (default 3, held
        /// to 1..5) therefore survive each rebuild.
        /// </summary>
        private bool roundSetupOpen;
        private string roundTask = "";
        private int roundReward = 10;
        private int roundSlots = 3;
        /// <summary>
        /// Suggestion chips in the round setup. Tapping one overwrites both roundTask and the task
        /// field.
        /// </summary>
        private readonly string[] quickTasks = { "First impression", "Is it clear what it does?", "Find a bug" };

        /// <summary>Launch bits: the launched-this-week badge, the support row and the looking-for list.</summary>
        private GameObject launchWeekGo;
        private GameObject supportGap;
        private GameObject supportRowGo;
        private GameObject wantsGap;
        private GameObject wantsBlockGo;
        private TextMeshProUGUI supportLabel;
        private TextMeshProUGUI supportBtnLabel;
        private Button supportBtn;
        private RectTransform wantsList;
        /// <summary>
        /// Cleared at the start of RefreshLaunchBits and filled from GetProjectLaunchInfo.
        /// ApplySupportButton, OnSupportPressed and OnHelpPressed read and update it so it matches
        /// what the rows show.
        /// </summary>
        private SupabaseClient.LaunchInfo launchInfo;
        private bool supportBusy;
        private GameObject lookingEditGo;
        private RectTransform quickRow;
        private RectTransform lookingChipRow;
        /// <summary>
        /// The looking-for keys selected in the editor. As a set, a tap either removes or adds a
        /// key. Order is imposed later: sorted in EditorSnapshot and in catalogue order in
        /// OrderedLookingFor.
        /// </summary>
        private readonly HashSet<string> lookingSel = new HashSet<string>();
        /// <summary>
        /// Maps each catalogue key to its chip's visuals. FillEditorChips rebuilds it, and
        /// ShowEditor repaints every chip from lookingSel through it.
        /// </summary>
        private readonly Dictionary<string, (Image img, TextMeshProUGUI lbl)> lookingTags = new Dictionary<string, (Image, TextMeshProUGUI)>();
        /// <summary>
        /// False when an existing project came back with a null looking_for. That hides the editor
        /// block and makes SaveEdits send null for looking_for.
        /// </summary>
        private bool lookingForSupported = true;

        /// <summary>
        /// The snapshot taken at the end of ShowEditor. While it is null, EditorDirty stays false.
        /// </summary>
        private string editBaseline;
        private RawImage editPreviewRaw;
        private AspectRatioFitter editPreviewFit;
        private TextMeshProUGUI editPreviewHint;
        /// <summary>
        /// Owned by the preview. SetEditPreview destroys the previous texture whenever it is
        /// replaced by a different one.
        /// </summary>
        private Texture2D editPreviewTex;

        /// <summary>
        /// Order matters: editFields[4 + i] belongs to Links[i] in BuildEditPanel, ShowEditor and
        /// SaveEdits alike. Each key must be the name of a public field on ProjectData, because it
        /// is read and written by reflection.
        /// </summary>
        private static readonly LinkDef[] Links =
        {
            new LinkDef("link_steam", "Steam", "kit-steam"),
            new LinkDef("link_github", "GitHub", "kit-git"),
            new LinkDef("link_website", "Website", "kit-globe"),
            new LinkDef("link_itch", "itch.io", "kit-globe"),
            new LinkDef("link_appstore", "App Store", "kit-globe"),
            new LinkDef("link_play", "Google Play", "kit-globe"),
            new LinkDef("link_producthunt", "Product Hunt", "kit-globe"),
            new LinkDef("link_kickstarter", "Kickstarter", "kit-globe"),
        };

        /// <summary>One project link: its ProjectData field, its button label and icon.</summary>
        private class LinkDef
        {
            public string key;
            public string label;
            public string icon;

            public LinkDef(string k, string l, string i)
            {
                key = k;
                label = l;
                icon = i;
            }
        }

        /// <summary>True while this panel is open (the dynamic inspector reads it so it can stand down).</summary>
        public bool IsOpen { get { return isOpen; } }
        /// <summary>
        /// True only while the panel is open with the Feedback tab selected. Close resets the tab,
        /// so this turns false on close.
        /// </summary>
        public bool FeedbackTabOpen { get { return isOpen && feedbackTabOn; } }

        /// <summary>Launch-panel state for tests: the support row and the looking-for chips.</summary>
        public string LaunchTestText()
        {
            // Builds a flat test string. With both blocks hidden it reads "support:hidden
            // wants:hidden". Otherwise the support half is the count label and button label joined
            // by "/", and the wants half lists every label under wantsList, each followed by a
            // comma.
            StringBuilder sb = new StringBuilder();
            sb.Append("support:")
                .Append(supportRowGo != null && supportRowGo.activeSelf
                    ? supportLabel.text + "/" + supportBtnLabel.text : "hidden");
            sb.Append(" wants:");
            if (wantsBlockGo != null && wantsBlockGo.activeSelf)
            {
                // The parameterless GetComponentsInChildren skips inactive objects. It collects
                // each row's tag label plus its offer button label or offer count, in row order.
                foreach (TextMeshProUGUI l in wantsList.GetComponentsInChildren<TextMeshProUGUI>())
                {
                    sb.Append(l.text).Append(',');
                }
            }
            else
            {
                sb.Append("hidden");
            }
            return sb.ToString();
        }

        /// <summary>
        /// BuildUI has to come first because everything else touches the fields it creates. The
        /// panel then starts invisible and click-through until Open.
        /// </summary>
        void Start()
        {
            BuildUI();
            canvasGroup.alpha = 0f;
            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;
            // The menu manager gets an open test and a close action so it can close this panel
            // when another menu opens. DiscardGuard gets only the editor dirty test.
            UIMenuManager.Register("projectcard", () => isOpen, () => Close(), transform as RectTransform);
            DiscardGuard.Register("projectcard", () => EditorDirty);
        }

        // ---- Unsaved-edit guard: only the project editor counts. ----

        private bool EditorDirty
        {
            get
            {
                // Dirty only while the editor is visible on an open panel with a baseline taken.
                // It is dirty when the current snapshot differs from that baseline, or when a
                // picked picture is still waiting to be uploaded. The card view never counts.
                return isOpen && editPanel != null && editPanel.activeSelf && editBaseline != null
                    && (DiscardGuard.Differs(editBaseline, EditorSnapshot()) || ProjectImageUpload.Pending != null);
            }
        }

        /// <summary>Every editor field in one string, for the change test.</summary>
        private string EditorSnapshot()
        {
            // Joins the fields with the 0x1f separator so that splits stay distinct: "a"+"bc" and
            // "ab"+"c" give different strings. Looking-for keys are sorted, so tapping chips in a
            // different order yields the same snapshot.
            StringBuilder sb = new StringBuilder();

            foreach (TMP_InputField f in editFields)
            {
                sb.Append(f != null ? f.text : "").Append('\x1f');
            }
            sb.Append(launchDateField != null ? launchDateField.text : "");
            List<string> ks = new List<string>(lookingSel);
            ks.Sort();
            sb.Append('\x1f').Append(string.Join(",", ks));
            return sb.ToString();
        }

        /// <summary>Close the card, checking for unsaved project edits first.</summary>
        private void RequestClose(bool fromEscape = false)
        {
            // DiscardGuard decides whether to ask: Close runs at once when nothing is dirty, or
            // after the user agrees to discard. fromEscape is passed through unchanged.
            DiscardGuard.Ask(EditorDirty, () => Close(), null, fromEscape);
        }

        public void Toggle()
        {
            // Closing goes through RequestClose so unsaved edits are guarded. Opening has nothing
            // to guard.
            if (isOpen) RequestClose(); else Open();
        }

        public void Open()
        {
            // Other menus close first. Refresh is asynchronous, so the fade starts on whatever the
            // panel last showed until the reply swaps in fresh content.
            UIMenuManager.CloseOthers("projectcard");
            isOpen = true;
            canvasGroup.interactable = true;
            canvasGroup.blocksRaycasts = true;
            StartCoroutine(CafeCanvasUI.FadeIn(canvasGroup, 0.15f));
            Refresh();
        }

        /// <summary>
        /// Closes the panel and resets it to the project tab of the card view.
        /// </summary>
        public void Close()
        {
            // Resets the tab state and editorRoomId so the next Open starts on the Project tab of
            // the card view. SelectTab is skipped if the UI has not been built, since projectTab
            // would still be null.
            isOpen = false;
            feedbackTabOn = false;
            pendingFeedbackTab = false;
            if (projectTab != null)
            {
                SelectTab(false);
            }
            editorRoomId = null;
            editPanel.SetActive(false);
            cardPanel.SetActive(true);
            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;
            StartCoroutine(CafeCanvasUI.FadeOut(canvasGroup, 0.12f));
        }

        public void ShowForTest(SupabaseClient.ProjectData project, Texture2D image)
        {
            // Builds the UI if Start has not run yet and shows the panel at full alpha without a
            // fade. The project comes from the caller instead of Refresh, though ShowCard still
            // sends its own side requests when a client is configured.
            if (canvasGroup == null) BuildUI();
            isOpen = true;
            canvasGroup.interactable = true;
            canvasGroup.blocksRaycasts = true;
            canvasGroup.alpha = 1f;
            ShowCard(project);
            if (image != null) SetImage(image);
        }

        void Update()
        {
            // Escape goes through the discard guard and tells it the request came from the key.
            if (isOpen && Input.GetKeyDown(KeyCode.Escape))
            {
                RequestClose(true);
            }
        }

        private void Refresh()
        {
            // Returns quietly when there is no game manager, client or current room, leaving the
            // previous content in place.
            GameManager gm = FindFirstObjectByType<GameManager>();
            SupabaseClient supa = SupabaseClient.Instance;
            if (gm == null || supa == null || gm.CurrentRoomData == null) return;

            supa.GetProject(gm.CurrentRoomData.id, project =>
            {
                // A missing project sends the owner straight into an empty editor, while visitors
                // get the "No project yet" card.
                if (project == null)
                {
                    if (gm.IsCurrentRoomOwner()) ShowEditor(null);
                    else ShowCard(null);
                }
                else
                {
                    ShowCard(project);
                }
            });
        }

        /// <summary>
        /// Fills every card control from project, where null means the room has none. The async
        /// side requests it starts each check isOpen and the project or room id before writing.
        /// </summary>
        private void ShowCard(SupabaseClient.ProjectData project)
        {
            editPanel.SetActive(false);
            cardPanel.SetActive(true);
            EnsurePanelOnScreen();

            current = project;
            bool has = project != null;

            // The give-feedback button stays hidden until the room's feedback info arrives.
            if (feedbackBtnGo != null) feedbackBtnGo.SetActive(false);

            // Both badges compare launch_date with the current UTC time through SupabaseClient
            // helpers, so the day boundary is midnight UTC, not local time.
            if (launchBannerGo != null)
            {
                launchBannerGo.SetActive(has && SupabaseClient.IsLaunchDateTodayUtc(project.launch_date, DateTime.UtcNow));
            }

            if (launchWeekGo != null)
            {
                launchWeekGo.SetActive(has && SupabaseClient.IsLaunchedThisWeekUtc(project.launch_date, DateTime.UtcNow));
            }

            // The title falls back to the placeholder when there is no project or the title is
            // empty.
            titleLabel.text = has && !string.IsNullOrEmpty(project.title) ? project.title : "No project yet";

            // Composes the pitch line. Pitch "A cozy game" with an owner name gives "A cozy game ·
            // by <name>". An empty pitch gives just "by <name>". With no project, the placeholder
            // sentence appears alone, because by stays empty.
            string pitch = has ? (project.pitch ?? "") : "The host hasn't set up a project here yet.";
            string by = has && !string.IsNullOrEmpty(project.owner_name) ? "by " + project.owner_name : "";
            pitchLabel.text = string.IsNullOrEmpty(pitch)
                ? by
                : (string.IsNullOrEmpty(by) ? pitch : pitch + " · " + by);
            // Runs after the text is set, so the LayoutElement height matches the wrapped line
            // count.
            FitText(pitchLabel);
            titleLabel.gameObject.SetActive(true);

            // Tags are rebuilt from scratch on each ShowCard, and empty entries are skipped.
            ClearKids(tagsRow);
            if (has && project.tags != null)
            {
                foreach (string tag in project.tags)
                {
                    if (!string.IsNullOrEmpty(tag)) GlassKit.Tag(tagsRow, tag);
                }
            }
            // WrapLayout returns the height used. The spacer above shows only when the row has
            // content, so a project without tags leaves no gap.
            float tagsH = GlassKit.WrapLayout(tagsRow, InnerW);
            tagsGap.SetActive(tagsH > 0f);

            // Each link the host filled in becomes a button that opens it outside the app.
            ClearKids(linksList);
            if (has)
            {
                foreach (LinkDef link in Links)
                {
                    // Reads the link URL by reflecting on the field named by link.key. Blank or
                    // whitespace URLs produce no button.
                    object val = typeof(SupabaseClient.ProjectData).GetField(link.key).GetValue(project);
                    string url = val as string;
                    if (string.IsNullOrWhiteSpace(url)) continue;
                    // Each button's lambda closes over its own URL copy, so each one opens its own
                    // link.
                    string captured = url;
                    GlassKit.Btn(linksList, link.label, () => OutLink.Open(captured, "project_card"), 'c', icon: link.icon, height: 32f);
                }
            }
            float linksH = GlassKit.WrapLayout(linksList, InnerW);
            linksGap.SetActive(linksH > 0f);

            // Launch rows are reset here and then filled asynchronously from launch info.
            RefreshLaunchBits(has);

            // Downloads the picture asynchronously. Without a URL the RawImage goes transparent so
            // the gradient behind it shows.
            if (has && !string.IsNullOrWhiteSpace(project.image_url))
            {
                StartCoroutine(LoadCardImage(project.image_url));
            }
            else
            {
                SetImage(null);
            }
            // Owner status is read once here and drives every owner-or-visitor control below, as
            // well as the feedback and stats request.
            GameManager gNames = FindFirstObjectByType<GameManager>();
            SupabaseClient supaNames = SupabaseClient.Instance;
            bool ownerHerePre = gNames != null && gNames.CurrentRoomData != null && gNames.IsCurrentRoomOwner();
            // Returns early when current is null, so a room without a project gets no tabs, stats
            // or feedback requests.
            RefreshFeedbackAndStats(ownerHerePre, gNames, supaNames);
            if (editBtnGo != null) editBtnGo.SetActive(ownerHerePre);
            if (ownerQaGo != null) ownerQaGo.SetActive(ownerHerePre);
            if (askBtnGo != null) askBtnGo.SetActive(!ownerHerePre);
            // Share shows for projects in rooms that are not invite-only; the like button stays hidden.
            if (shareBtnGo != null)
            {
                // Share shows only when there is a project and the room's EffectiveAccess is
                // anything other than "invite".
                shareBtnGo.SetActive(has && gNames != null && gNames.CurrentRoomData != null
                    && gNames.CurrentRoomData.EffectiveAccess != "invite");
            }
            if (likeBtnGo != null) likeBtnGo.SetActive(false);
            if (followBtnGo != null)
            {
                followBtnGo.SetActive(!ownerHerePre);
                // The follow state resets to "Save" before the query so the previous room's state
                // never shows. The reply is applied only if the panel is still open on the same
                // room.
                isFollowing = false;
                UpdateFollowLabel();
                if (!ownerHerePre && supaNames != null && supaNames.IsConfigured && gNames.CurrentRoomData != null)
                {
                    string rid = gNames.CurrentRoomData.id;
                    supaNames.IsFollowingRoom(rid, following =>
                    {
                        if (isOpen && gNames.CurrentRoomData != null && gNames.CurrentRoomData.id == rid)
                        {
                            isFollowing = following;
                            UpdateFollowLabel();
                        }
                    });
                }
            }
            // The Q&A preview is refreshed on every card render.
            RefreshQaPreview();
        }

        // ---- Save this room (button in the card footer) ----

        private void UpdateFollowLabel()
        {
            // Also re-enables the button, which the Save click handler disabled while its request
            // was in flight.
            if (followLabel == null) return;
            GlassKit.SetBtnText(followLabel, isFollowing ? "Saved" : "Save");
            if (followButton != null) followButton.interactable = true;
        }

        /// <summary>
        /// One heart on the card. Tap to like; tap again to unlike.
        /// </summary>
        private void UpdateLikeIcon()
        {
            // A liked room shows the amber hover colour. Otherwise the heart uses the normal text
            // colour.
            if (likeIcon != null) likeIcon.color = isLiked ? GlassKit.AmberHover : GlassKit.Text;
        }

        private void ToggleRoomLike()
        {
            // Guests are stopped by GuestGate before any lookup. The like direction comes from
            // isLiked, and both directions share the same failure toast.
            if (GuestGate.Block("like rooms")) return;
            GameManager gm = FindFirstObjectByType<GameManager>();
            SupabaseClient supa = SupabaseClient.Instance;
            if (gm == null || gm.CurrentRoomData == null || supa == null || !supa.IsConfigured) return;
            string rid = gm.CurrentRoomData.id;
            if (isLiked)
            {
                supa.UnlikeRoom(rid,
                    () => { isLiked = false; UpdateLikeIcon(); },
                    _ => Toast("Could not update like", new Color(0.9f, 0.4f, 0.3f)));
            }
            else
            {
                supa.LikeRoom(rid,
                    () => { isLiked = true; UpdateLikeIcon(); },
                    _ => Toast("Could not update like", new Color(0.9f, 0.4f, 0.3f)));
            }
        }

        /// <summary>
        /// The launch rows on the card: the support count with a Support button for
        /// visitors, and the maker's looking-for list with an offer button or a count
        /// each. The card body scrolls, so the rows just sit under the tags.
        /// </summary>
        private void BuildLaunchBits(RectTransform body)
        {
            // Builds the support row and the looking-for block under the tags. All four parts
            // start hidden and are revealed only by RefreshLaunchBits and ShowWants once there is
            // data.
            supportGap = GlassKit.Spacer(body, 12f);
            // Support-count row + the visitor-only Support button.
            supportRowGo = new GameObject("SupportRow", typeof(RectTransform));
            supportRowGo.transform.SetParent(body, false);
            HorizontalLayoutGroup sH = supportRowGo.AddComponent<HorizontalLayoutGroup>();
            sH.spacing = 8f;
            sH.childAlignment = TextAnchor.MiddleLeft;
            sH.childControlWidth = true;
            sH.childControlHeight = true;
            sH.childForceExpandWidth = false;
            sH.childForceExpandHeight = false;
            // Row height matches the 32-unit Support button, so label and button align.
            supportRowGo.AddComponent<LayoutElement>().preferredHeight = 32f;
            supportLabel = GlassKit.Label(supportRowGo.transform, "", 13f, GlassKit.Text, GlassKit.Weight.SemiBold);
            supportLabel.textWrappingMode = TextWrappingModes.NoWrap;
            supportLabel.overflowMode = TextOverflowModes.Ellipsis;
            // The label takes all spare width, which pushes the button to the right edge. Long
            // text ends in an ellipsis instead of wrapping.
            supportLabel.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
            // The button's listener is OnSupportPressed. Its button and label are kept so
            // ApplySupportButton can restyle them.
            var sBtn = GlassKit.Btn(supportRowGo.transform, "Support", OnSupportPressed, 'c', icon: "kit-heart", height: 32f);
            sBtn.go.name = "SupportButton";
            supportBtn = sBtn.btn;
            supportBtnLabel = sBtn.lbl;
            UITooltip.Attach(sBtn.go, "Support this project. You can do it once a day.");

            // Looking-for block: heading and list.
            wantsGap = GlassKit.Spacer(body, 14f);
            // Heading and list are stacked vertically. wantsList is the part ShowWants clears and
            // refills.
            wantsBlockGo = new GameObject("LookingForBlock", typeof(RectTransform));
            wantsBlockGo.transform.SetParent(body, false);
            VerticalLayoutGroup wV = wantsBlockGo.AddComponent<VerticalLayoutGroup>();
            wV.spacing = 6f;
            wV.childControlWidth = true;
            wV.childControlHeight = true;
            wV.childForceExpandWidth = true;
            wV.childForceExpandHeight = false;
            GlassKit.CapsLabel(wantsBlockGo.transform, "LOOKING FOR").gameObject
                .AddComponent<LayoutElement>().preferredHeight = 14f;
            GameObject listGo = new GameObject("List", typeof(RectTransform));
            listGo.transform.SetParent(wantsBlockGo.transform, false);
            VerticalLayoutGroup listV = listGo.AddComponent<VerticalLayoutGroup>();
            listV.spacing = 6f;
            listV.childControlWidth = true;
            listV.childControlHeight = true;
            listV.childForceExpandWidth = true;
            listV.childForceExpandHeight = false;
            wantsList = (RectTransform)listGo.transform;
            // Everything stays hidden until data arrive, so an unbuilt card shows no empty rows.
            supportGap.SetActive(false);
            supportRowGo.SetActive(false);
            wantsGap.SetActive(false);
            wantsBlockGo.SetActive(false);
        }

        /// <summary>
        /// Looked up fresh on each call, so it reflects the room the client is in now, which may
        /// not be the room the card was opened in.
        /// </summary>
        private bool IsOwnerHere()
        {
            GameManager gm = FindFirstObjectByType<GameManager>();
            return gm != null && gm.CurrentRoomData != null && gm.IsCurrentRoomOwner();
        }

        private static string SupportsText(int n)
        {
            // Singular only for exactly one: 1 gives "1 support", while 0 and 7 give "0 supports"
            // and "7 supports".
            return n == 1 ? "1 support" : n + " supports";
        }

        private void RefreshLaunchBits(bool has)
        {
            // Clears stale launch data and hides the support row before any new request.
            launchInfo = null;
            supportGap.SetActive(false);
            supportRowGo.SetActive(false);
            // Shows the wants list at once, without launch info. Visitors get no offer buttons and
            // owners no counts until the info arrives.
            ShowWants(has ? current : null, null);
            SupabaseClient supa = SupabaseClient.Instance;
            // No request is made without a project id or a configured client, so the support row
            // stays hidden.
            if (!has || current == null || string.IsNullOrEmpty(current.id) || supa == null || !supa.IsConfigured) return;
            string pid = current.id;
            supa.GetProjectLaunchInfo(pid, info =>
            {
                // The reply is dropped if the panel closed or now shows another project. A null
                // info is dropped as well.
                if (!isOpen || current == null || current.id != pid || info == null) return;
                launchInfo = info;
                bool owner = IsOwnerHere();
                supportGap.SetActive(true);
                supportRowGo.SetActive(true);
                // The "today" part is added only when some supports came today but not all of
                // them. Total 12 with 3 today gives "12 supports · 3 today". Total 3 with 3 today
                // gives just "3 supports".
                string line = SupportsText(info.supports_total);
                if (info.supports_today > 0 && info.supports_total != info.supports_today)
                {
                    line = line + " · " + info.supports_today + " today";
                }
                supportLabel.text = line;
                // Owners see the count but never the Support button.
                supportBtn.gameObject.SetActive(!owner);
                ApplySupportButton();
                ShowWants(current, info);
            }, err =>
            {
                Debug.LogWarning("[Launch] info failed: " + err);
            });
        }

        private void ApplySupportButton()
        {
            // Disabled once the user has supported today, or while a request is pending. The label
            // reads "Supported" only in the first case.
            bool already = launchInfo != null && launchInfo.supported_today;
            GlassKit.SetBtnText(supportBtnLabel, already ? "Supported" : "Support");
            supportBtn.interactable = !already && !supportBusy;
        }

        private void OnSupportPressed()
        {
            // Guests are blocked first. The button is only reachable after launch info arrived,
            // and launchInfo being null also stops the call.
            if (GuestGate.Block("support projects")) return;
            SupabaseClient supa = SupabaseClient.Instance;
            if (supa == null || current == null || launchInfo == null || supportBusy) return;
            // The busy flag is set and the button disabled before the request, so a double tap
            // cannot send twice.
            supportBusy = true;
            ApplySupportButton();
            string pid = current.id;
            supa.SupportProject(pid, reply =>
            {
                supportBusy = false;
                // Busy is cleared before the project check, so the button is never left stuck when
                // the card moved to another project.
                if (current == null || current.id != pid) return;
                // On success, the counts are copied from the reply into launchInfo and the label
                // is rebuilt with the same "today" rule. reply.already suppresses the thank-you
                // toast.
                if (reply != null && reply.ok)
                {
                    launchInfo.supported_today = true;
                    launchInfo.supports_total = reply.supports_total;
                    launchInfo.supports_today = reply.supports_today;
                    string line = SupportsText(reply.supports_total);
                    if (reply.supports_today > 0 && reply.supports_total != reply.supports_today)
                    {
                        line = line + " · " + reply.supports_today + " today";
                    }
                    supportLabel.text = line;
                    if (!reply.already) Toast("Thanks for the support!", GlassKit.Amber);
                }
                else
                {
                    Toast(SupportRefusal(reply != null ? reply.reason : null), new Color(0.9f, 0.4f, 0.3f));
                }
                ApplySupportButton();
            }, err =>
            {
                supportBusy = false;
                ApplySupportButton();
                Toast("Could not send your support", new Color(0.9f, 0.4f, 0.3f));
            });
        }

        private static string SupportRefusal(string reason)
        {
            // Maps the server's refusal reason to a message. "guest" and "sign_in" share one, and
            // an unknown or null reason gets the generic failure text.
            switch (reason)
            {
                case "owner":
                    return "You can't support your own project";
                case "limit":
                    return "That's plenty of support for today. Come back tomorrow.";
                case "guest":
                case "sign_in":
                    return "Register for free to support projects";
                default:
                    return "Could not send your support";
            }
        }

        /// <summary>Render the wants list: the maker's chips, with an offer button or count each.</summary>
        private void ShowWants(SupabaseClient.ProjectData project, SupabaseClient.LaunchInfo info)
        {
            // Rebuilds the wants rows. Rows follow the order of SupabaseClient.LookingForKinds,
            // not the project's array, and keys missing from that catalogue are never shown. Each
            // kind is a string array of key, label and offer-button text.
            ClearKids(wantsList);
            // A null project or an empty looking_for hides the heading and spacer along with the
            // list.
            string[] wants = project != null ? project.looking_for : null;
            bool any = wants != null && wants.Length > 0;
            wantsGap.SetActive(any);
            wantsBlockGo.SetActive(any);
            if (!any) return;
            bool owner = IsOwnerHere();
            foreach (string[] kind in SupabaseClient.LookingForKinds)
            {
                string key = kind[0];
                if (Array.IndexOf(wants, key) < 0) continue;
                GameObject row = new GameObject("Want_" + key, typeof(RectTransform));
                row.transform.SetParent(wantsList, false);
                HorizontalLayoutGroup rH = row.AddComponent<HorizontalLayoutGroup>();
                rH.spacing = 8f;
                rH.childAlignment = TextAnchor.MiddleLeft;
                rH.childControlWidth = true;
                rH.childControlHeight = true;
                rH.childForceExpandWidth = false;
                rH.childForceExpandHeight = false;
                row.AddComponent<LayoutElement>().preferredHeight = 28f;
                GlassKit.Tag(row.transform, kind[1], true, 26f, 12f, 10f);
                // A flexible spacer pushes the offer count or the button to the row's right edge.
                GameObject fillGo = new GameObject("Flex", typeof(RectTransform));
                fillGo.transform.SetParent(row.transform, false);
                fillGo.AddComponent<LayoutElement>().flexibleWidth = 1f;
                // Owners see a count only when it is above zero. Visitors get a button only once
                // info has arrived. With no info, owners show no counts and visitors no buttons.
                if (owner)
                {
                    int count = info != null ? OfferCount(info.offers, key) : 0;
                    if (count > 0)
                    {
                        TextMeshProUGUI n = GlassKit.Label(row.transform,
                            count == 1 ? "1 offer" : count + " offers", 12f, GlassKit.Muted);
                        n.textWrappingMode = TextWrappingModes.NoWrap;
                        n.gameObject.AddComponent<LayoutElement>().preferredHeight = 20f;
                    }
                }
                else if (info != null)
                {
                    // An already offered kind shows "Offered" on a disabled button instead of the
                    // kind's offer text.
                    bool offered = info.offered != null && Array.IndexOf(info.offered, key) >= 0;
                    var offerBtn = GlassKit.Btn(row.transform, offered ? "Offered" : kind[2], null, 'c', height: 28f);
                    offerBtn.go.name = "Help_" + key;
                    offerBtn.btn.interactable = !offered;
                    string capturedKind = key;
                    // The handler is attached after creation and captures this row's button and
                    // label, so only this row updates.
                    offerBtn.btn.onClick.AddListener(() => OnHelpPressed(capturedKind, offerBtn.btn, offerBtn.lbl));
                }
            }
        }

        private static int OfferCount(SupabaseClient.LaunchOffers o, string kind)
        {
            // Maps a looking-for key to its offer count. Unknown keys and a null offers object
            // give zero.
            if (o == null) return 0;
            switch (kind)
            {
                case "testers": return o.testers;
                case "feedback": return o.feedback;
                case "customers": return o.customers;
                case "cofounder": return o.cofounder;
                case "mentor": return o.mentor;
                case "hiring": return o.hiring;
                default: return 0;
            }
        }

        private void OnHelpPressed(string kind, Button btn, TextMeshProUGUI lbl)
        {
            // The button is disabled before the request so repeated taps do not resend.
            if (GuestGate.Block("offer help")) return;
            SupabaseClient supa = SupabaseClient.Instance;
            if (supa == null || current == null) return;
            string pid = current.id;
            btn.interactable = false;
            supa.OfferHelp(pid, kind, reply =>
            {
                // Replies for a project the card no longer shows are ignored.
                if (current == null || current.id != pid) return;
                if (reply != null && reply.ok)
                {
                    // Unity's null check on the button is false once ClearKids has destroyed the
                    // row, so a rebuilt list is not touched.
                    if (btn != null) GlassKit.SetBtnText(lbl, "Offered");
                    if (launchInfo != null)
                    {
                        // Records the kind in launchInfo.offered without duplicates, so the cached
                        // info matches what the row now shows.
                        List<string> lst = new List<string>(launchInfo.offered ?? new string[0]);
                        if (!lst.Contains(kind)) lst.Add(kind);
                        launchInfo.offered = lst.ToArray();
                    }
                    if (!reply.already)
                    {
                        Toast("Sent. The maker will see it. You could add them as a friend.", GlassKit.Amber);
                    }
                }
                else
                {
                    if (btn != null) btn.interactable = true;
                    Toast(OfferRefusal(reply != null ? reply.reason : null), new Color(0.9f, 0.4f, 0.3f));
                }
            }, err =>
            {
                if (btn != null) btn.interactable = true;
                Toast("Could not send your offer", new Color(0.9f, 0.4f, 0.3f));
            });
        }

        private static string OfferRefusal(string reason)
        {
            switch (reason)
            {
                case "owner":
                    return "That's your own project";
                case "limit":
                    return "That's plenty of offers for today. Try again tomorrow.";
                case "not_wanted":
                    return "The maker changed this list. Reopen the card.";
                case "guest":
                case "sign_in":
                    return "Register for free to offer help";
                default:
                    return "Could not send your offer";
            }
        }

        /// <summary>
        /// A preview of the room's recent questions on the card, the full board
        /// one tap away, so a visitor sees the stand is being used.
        /// </summary>
        private void RefreshQaPreview()
        {
            GameManager gm = FindFirstObjectByType<GameManager>();
            SupabaseClient supa = SupabaseClient.Instance;
            // The preview is reset to the empty state ("Q&A · 0") before the request, so the
            // previous room's questions never linger.
            ShowQaPreview(null);
            if (gm == null || supa == null || !supa.IsConfigured || gm.CurrentRoomData == null) return;
            string rid = gm.CurrentRoomData.id;
            supa.GetQuestions(rid, rows =>
            {
                // Applied only while open and still in the room the request was made for.
                if (!isOpen || gm.CurrentRoomData == null || gm.CurrentRoomData.id != rid) return;
                ShowQaPreview(rows);
            });
        }

        /// <summary>
        /// Up to three of the room's most recent questions, newest first. Delegates to
        /// BuildQaItem, the one renderer shared with the Q&A board.
        /// </summary>
        private void ShowQaPreview(SupabaseClient.QuestionRow[] rows)
        {
            // The method has nothing to draw into before BuildUI has run.
            if (qaList == null) return;
            ClearKids(qaList);
            List<SupabaseClient.QuestionRow> shown = new List<SupabaseClient.QuestionRow>();
            if (rows != null)
            {
                foreach (SupabaseClient.QuestionRow q in rows)
                {
                    // Null rows and rows flagged hidden are left out of both the preview and the
                    // count.
                    if (q != null && !q.hidden) shown.Add(q);
                }
            }
            qaLabel.text = string.Format("Q&A · {0}", shown.Count);
            if (shown.Count == 0)
            {
                GlassKit.Label(qaList, "No questions yet. Ask the host something!", 12f, GlassKit.Muted)
                    .gameObject.AddComponent<LayoutElement>().preferredHeight = 18f;
                return;
            }
            // Walks from the end of the list with a second counter capping the rows. Visible rows
            // q1..q5 render as q5, q4, q3.
            for (int i = shown.Count - 1, k = 0; i >= 0 && k < QaPreviewCount; i--, k++)
            {
                BuildQaItem(qaList, shown[i]);
            }
        }

        /// <summary>
        /// One read-only question: a thin top rule, the question, then the answer (if
        /// any) behind a 2 px amber rule, and a faint meta line with author and time.
        /// The same renderer makes the card's preview and the board's full list, so
        /// they always agree.
        /// </summary>
        public static GameObject BuildQaItem(Transform parent, SupabaseClient.QuestionRow q, float width = InnerW)
        {
            // Static and public so the board can share it. Heights are measured at the given width
            // (InnerW by default), so a caller laying out a different width must pass it.
            GameObject item = new GameObject("QA", typeof(RectTransform));
            item.transform.SetParent(parent, false);
            VerticalLayoutGroup iv = CafeCanvasUI.AddVerticalLayout(item, 0f, 0f, 11f, 10f, 0f);
            iv.childControlHeight = true;
            iv.childForceExpandHeight = false;

            // Top rule: a 1px line across the item
            GameObject rule = new GameObject("Line", typeof(RectTransform));
            // The rule ignores layout and is anchored across the top edge. offsetMin y = -1 with
            // offsetMax zero makes it a 1-unit strip that takes no layout slot.
            rule.transform.SetParent(item.transform, false);
            Image ruleImg = rule.AddComponent<Image>();
            ruleImg.sprite = CafeCanvasUI.WhiteSprite;
            ruleImg.color = GlassKit.Line;
            ruleImg.raycastTarget = false;
            rule.AddComponent<LayoutElement>().ignoreLayout = true;
            RectTransform ruleRT = rule.GetComponent<RectTransform>();
            ruleRT.anchorMin = new Vector2(0f, 1f);
            ruleRT.anchorMax = new Vector2(1f, 1f);
            ruleRT.pivot = new Vector2(0.5f, 1f);
            ruleRT.offsetMin = new Vector2(0f, -1f);
            ruleRT.offsetMax = Vector2.zero;

            TextMeshProUGUI ql = GlassKit.Label(item.transform, q.question ?? "", 13.5f,
                GlassKit.Text, GlassKit.Weight.SemiBold);
            ql.textWrappingMode = TextWrappingModes.Normal;
            ql.overflowMode = TextOverflowModes.Overflow;
            ql.lineSpacing = -2f;
            // The height is measured once from the text at this width. Layout won't resize it
            // later if the width changes.
            ql.gameObject.AddComponent<LayoutElement>().preferredHeight = Mathf.Ceil(ql.GetPreferredValues(ql.text, width, 0f).y);
            if (!string.IsNullOrEmpty(q.answer))
            {
                GlassKit.Spacer(item.transform, 5f);
                GameObject ans = new GameObject("Answer", typeof(RectTransform));
                ans.transform.SetParent(item.transform, false);
                GameObject amber = new GameObject("AmberLine", typeof(RectTransform));
                amber.transform.SetParent(ans.transform, false);
                Image amberImg = amber.AddComponent<Image>();
                amberImg.sprite = CafeCanvasUI.WhiteSprite;
                amberImg.color = GlassKit.Amber;
                amberImg.raycastTarget = false;
                RectTransform ansRT = amber.GetComponent<RectTransform>();
                // Anchored to the left edge at full height and 2 units wide, this forms the amber
                // bar beside the answer.
                ansRT.anchorMin = new Vector2(0f, 0f);
                ansRT.anchorMax = new Vector2(0f, 1f);
                ansRT.pivot = new Vector2(0f, 0.5f);
                ansRT.offsetMin = Vector2.zero;
                ansRT.offsetMax = new Vector2(2f, 0f);

                TextMeshProUGUI al = GlassKit.Label(ans.transform, q.answer, 13f,
                    GlassKit.FromHex(201, 206, 224, 1f), GlassKit.Weight.Regular);
                al.textWrappingMode = TextWrappingModes.Normal;
                al.overflowMode = TextOverflowModes.Overflow;
                RectTransform alrt = al.rectTransform;
                CafeCanvasUI.StretchFill(alrt);
                // The answer text starts 12 units in to clear the bar, so its height is measured
                // at width − 12 to match.
                alrt.offsetMin = new Vector2(12f, 0f);
                ans.AddComponent<LayoutElement>().preferredHeight = Mathf.Ceil(al.GetPreferredValues(q.answer, width - 12f, 0f).y);
            }
            GlassKit.Spacer(item.transform, 4f);
            // Meta line: author · time formatted by QABoardUI · and "via keeper" when that flag is
            // set.
            string meta = q.user_name + " · " + QABoardUI.FormatTime(q.created_at) + (q.via_keeper ? " · via keeper" : "");
            TextMeshProUGUI ml = GlassKit.Label(item.transform, meta, 11.5f, GlassKit.Faint);
            ml.textWrappingMode = TextWrappingModes.NoWrap;
            ml.gameObject.AddComponent<LayoutElement>().preferredHeight = 14f;
            return item;
        }

        private static void ClearKids(Transform t)
        {
            if (t == null) return;
            // Walks backwards so child indexes stay valid while children are removed.
            for (int i = t.childCount - 1; i >= 0; i--)
            {
                GameObject child = t.GetChild(i).gameObject;
                // In play mode Destroy only takes effect later in the frame, so each child is
                // deactivated first and a layout pass this frame no longer counts it. Outside play
                // mode DestroyImmediate is used.
                if (Application.isPlaying) { child.SetActive(false); Destroy(child); }
                else DestroyImmediate(child);
            }
        }

        /// <summary>
        /// Resize a wrapping body label's LayoutElement to its real height, and collapse it
        /// to nothing when the text is empty.
        /// </summary>
        private static void FitText(TextMeshProUGUI t)
        {
            // Needs a LayoutElement on the label, otherwise nothing changes. Text is measured at
            // InnerW, and empty text collapses the height to 0.
            if (t == null) return;
            LayoutElement le = t.GetComponent<LayoutElement>();
            if (le == null) return;
            le.preferredHeight = string.IsNullOrEmpty(t.text) ? 0f : Mathf.Ceil(t.GetPreferredValues(t.text, InnerW, 0f).y);
        }

        /// <summary>
        /// If any corner of the card sits outside its parent area, dock it back to the side.
        /// </summary>
        private void EnsurePanelOnScreen()
        {
            // Skipped while the card is hidden or its parent is not a RectTransform.
            if (cardPanel == null || !cardPanel.activeInHierarchy) return;
            RectTransform card = (RectTransform)cardPanel.transform;
            RectTransform area = card.parent as RectTransform;
            if (area == null) return;
            Vector3[] corners = new Vector3[4];
            card.GetWorldCorners(corners);
            bool offscreen = false;
            for (int i = 0; i < 4; i++)
            {
                // Each world corner is brought into the parent's local space and tested against
                // 0..width and 0..height with 1 unit of slack. The first corner outside triggers
                // the re-dock.
                Vector3 p = area.InverseTransformPoint(corners[i]);
                if (p.x < -1f || p.y < -1f || p.x > area.rect.width + 1f || p.y > area.rect.height + 1f)
                {
                    offscreen = true;
                    break;
                }
            }
            // Re-docks the card at its standard size, which replaces any position the user dragged
            // it to.
            if (offscreen) CafeCanvasUI.DockToSide(card, CardW, CardH, false, 0f);
        }

        private void SetImage(Texture2D tex)
        {
            if (imageRaw == null) return;
            imageRaw.texture = tex;
            // A null texture makes the RawImage fully transparent so the gradient behind it shows.
            imageRaw.color = tex != null ? Color.white : new Color(1f, 1f, 1f, 0f);

            // Crop to fill the picture frame instead of stretching.
            if (tex != null)
            {
                // Centre-crops through uvRect. With a frame aspect of 2.0, a 1200×800 picture
                // (1.5) keeps full width and 0.75 of the height from v 0.125, while a 4:1 picture
                // keeps 0.5 of the width from u 0.25. The height fallback covers a rect not yet
                // laid out, and Max(1, …) guards against a zero-height texture.
                Rect r = imageRaw.rectTransform.rect;
                float frame = r.height > 0f ? r.width / r.height : 2.390625f;
                float art = (float)tex.width / Mathf.Max(1, tex.height);
                imageRaw.uvRect = art > frame
                    ? new Rect((1f - frame / art) / 2f, 0f, frame / art, 1f)
                    : new Rect(0f, (1f - art / frame) / 2f, 1f, art / frame);
            }
        }

        private IEnumerator LoadCardImage(string url)
        {
            // Cache hit: same URL and a texture still held, so it is shown without a request.
            if (url == loadedImageUrl && loadedImage != null)
            {
                SetImage(loadedImage);
                yield break;
            }
            using (UnityWebRequest req = UnityWebRequestTexture.GetTexture(url))
            {
                // The request times out after 45 seconds. On failure nothing is set, so the frame
                // keeps whatever it showed before.
                req.timeout = 45;
                yield return req.SendWebRequest();
                if (req.result != UnityWebRequest.Result.Success) yield break;
                loadedImage = DownloadHandlerTexture.GetContent(req);
                loadedImageUrl = url;
                SetImage(loadedImage);
            }
        }

        // ---------------- Edit ----------------

        private void ShowEditor(SupabaseClient.ProjectData project)
        {
            // Prepares the form for project, where null gives an empty form.
            cardPanel.SetActive(false);
            editPanel.SetActive(true);
            current = project;
            // Discards any file picked earlier, so an old pick is never uploaded with this edit or
            // reported as pending.
            ProjectImageUpload.TakePending();

            // Clears every field first, so any field the project leaves out stays blank.
            for (int i = 0; i < editFields.Length; i++)
            {
                editFields[i].text = "";
            }

            if (project != null)
            {
                editFields[0].text = project.title ?? "";
                editFields[1].text = project.pitch ?? "";
                editFields[2].text = project.image_url ?? "";
                // Tags are joined with ", ", the form ParseTags splits back on save.
                editFields[3].text = project.tags != null ? string.Join(", ", project.tags) : "";
                for (int i = 0; i < Links.Length; i++)
                {
                    // Link fields are read by reflection through Links in the same order used at
                    // save.
                    editFields[4 + i].text = (string)typeof(SupabaseClient.ProjectData).GetField(Links[i].key).GetValue(project) ?? "";
                }
                launchDateField.text = project.launch_date ?? "";
            }
            else
            {
                launchDateField.text = "";
            }

            // Rebuilds the quick-date buttons and the looking-for chips before the selection is
            // restored into them.
            FillEditorChips();
            // A new project (null) supports looking-for. An existing project supports it only when
            // its looking_for is not null.
            lookingForSupported = project == null || project.looking_for != null;
            lookingSel.Clear();
            if (project != null && project.looking_for != null)
            {
                foreach (string k in project.looking_for) lookingSel.Add(k);
            }
            if (lookingEditGo != null) lookingEditGo.SetActive(lookingForSupported);
            foreach (KeyValuePair<string, (Image img, TextMeshProUGUI lbl)> kv in lookingTags)
            {
                GlassKit.SetTagOn(kv.Value.img, kv.Value.lbl, lookingSel.Contains(kv.Key));
            }
            // The baseline is taken after every field and chip is set, so a freshly opened editor
            // is never dirty.
            editBaseline = EditorSnapshot();
            // The preview loads from the saved image URL. A null or blank URL shows "No picture
            // yet".
            StartCoroutine(LoadEditPreview(project != null ? project.image_url : null));

        }

        private void SaveEdits()
        {
            // Validation runs in order and stops at the first failure with a toast: guest gate,
            // date format, date window, title, pitch length, link length.
            if (GuestGate.Block("edit a project stand")) return;
            GameManager gm = FindFirstObjectByType<GameManager>();
            SupabaseClient supa = SupabaseClient.Instance;
            // With the editor opened for a given room, save against that room, not
            // whatever room this client happens to be standing in.
            string roomId = editorRoomId;
            if (roomId == null)
            {
                if (gm == null || gm.CurrentRoomData == null) return;
                roomId = gm.CurrentRoomData.id;
            }
            if (supa == null) return;

            // The date is typed by hand in UTC; it must read as YYYY-MM-DD or be empty.
            if (!SupabaseClient.TryNormalizeLaunchDate(launchDateField.text, out string normalizedDate))
            {
                Toast("Use YYYY-MM-DD for the launch date", new Color(0.9f, 0.4f, 0.3f));
                return;
            }
            // An unchanged date is kept; a new one must be from today up to 60 days ahead.
            if (normalizedDate != (current?.launch_date) && !SupabaseClient.LaunchDateInWindow(normalizedDate, DateTime.UtcNow))
            {
                // A date equal to the saved one skips the window check, so a past launch day on an
                // existing project can still be saved unchanged.
                Toast("Launch day: today up to 60 days ahead", new Color(0.9f, 0.4f, 0.3f));
                return;
            }

            // looking_for is sent in catalogue order when supported and either something is
            // selected or the project already had a list. Clearing every chip on such a project
            // therefore sends an empty array, while a project that never had one sends null.
            SupabaseClient.ProjectData p = new SupabaseClient.ProjectData
            {
                room_id = roomId,
                launch_date = normalizedDate,
                looking_for = lookingForSupported && (lookingSel.Count > 0 || current?.looking_for != null) ? OrderedLookingFor() : null,
                title = editFields[0].text.Trim(),
                pitch = editFields[1].text.Trim(),
                image_url = NullIfEmpty(editFields[2].text.Trim()),
                tags = ParseTags(editFields[3].text),
            };
            // Title and pitch were trimmed above. An all-space title counts as empty.
            if (p.title.Length == 0)
            {
                Toast("Give your project a title", new Color(0.9f, 0.4f, 0.3f));
                return;
            }
            // The pitch field already caps input at 120, but this check rejects anything longer.
            if (p.pitch.Length > 120)
            {
                Toast("Pitch must be 120 characters or less", new Color(0.9f, 0.4f, 0.3f));
                return;
            }
            // Each link is trimmed, blank ones become null, and the result is written into p by
            // reflection. The first link over 300 characters stops the save with that link's label
            // in the toast.
            for (int i = 0; i < Links.Length; i++)
            {
                string url = NullIfEmpty(editFields[4 + i].text.Trim());
                typeof(SupabaseClient.ProjectData).GetField(Links[i].key).SetValue(p, url);
                if (url != null && url.Length > 300)
                {
                    Toast(Links[i].label + " link is too long", new Color(0.9f, 0.4f, 0.3f));
                    return;
                }
            }

            // Stays disabled until the save callback re-enables it on success or failure.
            if (editSaveButton != null)
            {
                editSaveButton.interactable = false;
            }

            // A picked file is uploaded first; if that fails, the text edits are still
            // saved with the old picture so the host is never blocked from saving.
            ProjectImageUpload.PickedFile imgFile = ProjectImageUpload.TakePending();
            // TakePending removes the pick, so a second save does not upload the same file again.
            if (imgFile != null)
            {
                // On success the new URL replaces the typed one before saving. On failure the
                // project is still saved with the typed image_url.
                supa.UploadProjectImage(roomId, imgFile.Data, imgFile.Ext, url =>
                {
                    p.image_url = url;
                    SaveProject();
                }, err =>
                {
                    Debug.LogWarning("[ProjectCard] image upload failed: " + err);
                    // Two known upload messages pass through unchanged. Every other error gets the
                    // generic picture message.
                    Toast(err != null && (err.StartsWith("Uploads need") || err.StartsWith("The file is too big")) ? err : "Picture upload failed. Use a PNG or GIF up to 4 MB.", new Color(0.9f, 0.4f, 0.3f));
                    SaveProject();
                });
                return;
            }
            SaveProject();

            // Local function shared by both upload paths. It captures p and roomId, so the save
            // always targets the room chosen at the start of SaveEdits.
            void SaveProject()
            {
                supa.SaveProject(p, () =>
                {
                    if (editSaveButton != null)
                    {
                        editSaveButton.interactable = true;
                    }
                    Toast("Project saved", new Color(0.4f, 0.8f, 0.45f));
                    // Stand screens in this room refresh too, so the new project shows at once.
                    GameManager gm2 = FindFirstObjectByType<GameManager>();
                    // Stand screens are refreshed only when the saved room is the one the client
                    // is in. Inactive screens are included.
                    if (gm2 != null && gm2.CurrentRoomData != null && gm2.CurrentRoomData.id == roomId)
                    {
                        foreach (Furniture.ProjectStandScreen s in FindObjectsByType<Furniture.ProjectStandScreen>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                        {
                            s.Refresh();
                        }
                    }
                    // An editor opened from outside the room closes the panel. Otherwise the card
                    // is redrawn from the data just saved.
                    if (editorRoomId != null)
                    {
                        Close();
                    }
                    else
                    {
                        ShowCard(p);
                    }
                }, err =>
                {
                    if (editSaveButton != null)
                    {
                        editSaveButton.interactable = true;
                    }
                    Toast(ShortError(err), new Color(0.9f, 0.4f, 0.3f));
                });
            }
        }

        /// <summary>
        /// Opens the edit form for a given room's project without joining that room:
        /// shows an empty form at once, then fills it when the project arrives.
        /// Guests are sent to sign in.
        /// </summary>
        public void OpenEditorFor(string roomId)
        {
            // Nothing happens for an empty id, a guest, or an unconfigured client.
            if (string.IsNullOrEmpty(roomId)) return;
            if (GuestGate.Block("edit a project stand")) return;
            SupabaseClient supa = SupabaseClient.Instance;
            if (supa == null || !supa.IsConfigured) return;

            // Set before anything else so a save started from this form targets roomId.
            editorRoomId = roomId;
            if (canvasGroup == null) BuildUI();
            UIMenuManager.CloseOthers("projectcard");
            isOpen = true;
            canvasGroup.interactable = true;
            canvasGroup.blocksRaycasts = true;
            StartCoroutine(CafeCanvasUI.FadeIn(canvasGroup, 0.15f));
            // The empty form appears at once. The reply refills it through ShowEditor, which also
            // takes a new baseline.
            ShowEditor(null);
            supa.GetProject(roomId, project =>
            {
                // Applied only while this same room's editor is still open.
                if (isOpen && editorRoomId == roomId) ShowEditor(project);
            },
            err =>
            {
                Toast(ShortError(err), new Color(0.9f, 0.4f, 0.3f));
            });
        }

        /// <summary>
        /// Fills the editor's quick launch-date buttons and the clickable looking-for
        /// chips (from the fixed catalogue the project card reads).
        /// </summary>
        private void FillEditorChips()
        {
            // Launch-day chips write the date box: it stays the single source for save.
            void Quick(string label, int days)
            {
                // Each button writes the date box, which stays the only value SaveEdits reads.
                // Days of −1 clears it. Otherwise the date is today in UTC plus the given days,
                // formatted with the invariant culture: "In a week" gives today + 7 as yyyy-MM-dd.
                var q = GlassKit.Btn(quickRow, label, () => launchDateField.text =
                    days >= 0 ? DateTime.UtcNow.AddDays(days).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) : "",
                    'c', height: 28f);
                q.go.name = "Quick_" + label;
            }
            ClearKids(quickRow);
            Quick("Today", 0);
            Quick("Tomorrow", 1);
            Quick("In a week", 7);
            Quick("No date", -1);
            GlassKit.WrapLayout(quickRow, InnerW - 36f);

            // Chips are rebuilt from the catalogue each time, and lookingTags is refilled to point
            // at the new chips.
            ClearKids(lookingChipRow);
            lookingTags.Clear();
            foreach (string[] kind in SupabaseClient.LookingForKinds)
            {
                string key = kind[0];
                var tag = GlassKit.Tag(lookingChipRow, kind[1], false, 28f, 12.5f, 10f);
                tag.go.name = "Looking_" + key;
                // Raycasting is turned on so the tag image can receive the Button's clicks. The
                // transition is None because SetTagOn does the styling.
                tag.img.raycastTarget = true;
                Button b = tag.go.AddComponent<Button>();
                b.targetGraphic = tag.img;
                b.transition = Selectable.Transition.None;
                lookingTags[key] = (tag.img, tag.lbl);
                b.onClick.AddListener(() =>
                {
                    // If Remove finds nothing to remove, the key is added instead, so each tap
                    // flips the key's membership.
                    if (!lookingSel.Remove(key)) lookingSel.Add(key);
                    GlassKit.SetTagOn(tag.img, tag.lbl, lookingSel.Contains(key));
                });
            }
            GlassKit.WrapLayout(lookingChipRow, InnerW - 36f);
        }

        /// <summary>Catalogue order, so the saved array is stable.</summary>
        private string[] OrderedLookingFor()
        {
            // Only catalogue keys survive, in catalogue order. A selection made in any order saves
            // as the same array.
            List<string> outList = new List<string>();
            foreach (string[] kind in SupabaseClient.LookingForKinds)
            {
                if (lookingSel.Contains(kind[0])) outList.Add(kind[0]);
            }
            return outList.ToArray();
        }

        private static string NullIfEmpty(string s)
        {
            // Callers trim first, so whitespace-only input also becomes null.
            return string.IsNullOrEmpty(s) ? null : s;
        }

        /// <summary>Comma-separated tags, trimmed, empties dropped.</summary>
        public static string[] ParseTags(string raw)
        {
            // Splits on commas, trims, and drops empty parts: " cozy, ,pixel-art ,," gives
            // ["cozy", "pixel-art"]. Order and duplicates are kept, and the count is not limited
            // here.
            if (string.IsNullOrWhiteSpace(raw)) return new string[0];
            string[] parts = raw.Split(',');
            List<string> outList = new List<string>();
            foreach (string part in parts)
            {
                string t = part.Trim();
                if (t.Length > 0) outList.Add(t);
            }
            return outList.ToArray();
        }

        private static string ShortError(string err)
        {
            // An empty error gives a fixed message. A longer one is cut to its first 60 characters
            // after "Save failed: ".
            if (string.IsNullOrEmpty(err)) return "Could not save project";
            err = err.Length > 60 ? err.Substring(0, 60) : err;
            return "Save failed: " + err;
        }

        private void Toast(string subtitle, Color accent)
        {
            // Without a ToastNotificationUI in the scene, messages are silently dropped.
            ToastNotificationUI toast = FindFirstObjectByType<ToastNotificationUI>();
            if (toast != null) toast.ShowToast("bean", "Project", subtitle, accent);
        }

        /// <summary>
        /// Copies the link to the room's web project page. If the room's slug is not
        /// known yet, it is fetched first so the first tap still works.
        /// </summary>
        private void CopyProjectPageLink()
        {
            GameManager gm = FindFirstObjectByType<GameManager>();
            RoomData room = gm != null ? gm.CurrentRoomData : null;
            if (room == null) return;

            // An empty or missing slug copies nothing and shows no toast.
            Action<string> copyFor = slug =>
            {
                if (string.IsNullOrEmpty(slug)) return;
                ClipboardUtil.Copy(RoomShareLinks.ProjectPageUrl(slug));
                Toast("Project page link copied", CafeUI.AccentGreen);
            };

            // Use the known slug, or ask for just the slug.
            if (!string.IsNullOrEmpty(room.slug)) copyFor(room.slug);
            else SupabaseClient.Instance?.GetRoomSlug(room.id, copyFor);
        }

        // ---------------- Construction ----------------

        private void BuildUI()
        {
            // The root stretches over its parent. The card is built before the editor host, so the
            // editor comes later among siblings and draws on top.
            CafeCanvasUI.StretchFill(GetComponent<RectTransform>());
            canvasGroup = gameObject.AddComponent<CanvasGroup>();
            BuildCardPanel();
            BuildEditPanel();
        }

        private void BuildCardPanel()
        {
            // The shared warm modal, sized here and docked to the side.
            var shell = GlassKit.Panel(transform, "ProjectCardPanel", CardW, CardH);
            GameObject card = shell.go;
            RectTransform cardRT = shell.rt;
            // Docked to the side at build time. A position saved by dragging is handled by
            // MakeDraggable under its key.
            CafeCanvasUI.DockToSide(cardRT, CardW, CardH, false);

            cardPanel = card;
            // The header's close button calls Close directly, since the card view has no edits to
            // guard.
            GameObject header = GlassKit.Header(card, "Project", () => Close(), 44f).root;
            CafeCanvasUI.MakeDraggable(header, cardRT, "ui_pos_projectcard");
            // The card body scrolls; footer stays pinned, header stays draggable.
            GameObject body = new GameObject("BodyArea", typeof(RectTransform));
            body.transform.SetParent(card.transform, false);
            RectTransform bodyRT = body.GetComponent<RectTransform>();
            bodyRT.anchorMin = Vector2.zero;
            bodyRT.anchorMax = Vector2.one;
            // Leaves 70 units at the bottom for the footer and 45 at the top for the header, so
            // only the middle scrolls.
            bodyRT.offsetMin = new Vector2(1f, 70f);
            bodyRT.offsetMax = new Vector2(-1f, -45f);
            RectTransform scrollRT = GlassKit.Scroll(body.transform, "BodyScroll").rt;
            VerticalLayoutGroup bodyV = CafeCanvasUI.AddVerticalLayout(scrollRT.gameObject, 16f, 16f, 12f, 12f, 0f);
            bodyV.childControlWidth = true;
            bodyV.childControlHeight = true;
            bodyV.childForceExpandWidth = true;
            bodyV.childForceExpandHeight = false;

            // Owner-only tabs: the project view and the feedback view.
            (GameObject tabsGo, Button[] cardTabs) = GlassKit.TextTabs(scrollRT, new[] { "Project", "Feedback" }, i => SelectTab(i == 1));
            // The tab callback maps index 1 to Feedback and any other index to Project.
            tabsGo.name = "CardTabs";
            tabsGo.AddComponent<LayoutElement>().preferredHeight = 29f;
            tabsRowGo = tabsGo;
            tabButtons = cardTabs;
            cardTabs[0].gameObject.name = "CardTab_Project";
            cardTabs[1].gameObject.name = "CardTab_Feedback";
            GlassKit.SetTextTabOn(cardTabs[0], true);
            // The tab row stays hidden until RefreshFeedbackAndStats shows it for an owner with a
            // project.
            tabsRowGo.SetActive(false);
            // Every card item below goes into the project tab column. The feedback column is
            // rebuilt by RenderFeedbackTab.
            projectTab = NewTabColumn(scrollRT, "ProjectTab");
            feedbackTab = NewTabColumn(scrollRT, "FeedbackTab");
            feedbackTab.gameObject.SetActive(false);

            RectTransform body2 = projectTab;

            // Shown all day on the room's launch day (UTC).
            GameObject banner = GlassKit.Tag(body2, "Launching today", true).go;
            launchBannerGo = banner;
            launchBannerGo.SetActive(false);

            GameObject weekBadge = GlassKit.Tag(body2, "Launched this week").go;
            launchWeekGo = weekBadge;
            launchWeekGo.SetActive(false);

            // Picture, 128 px high, with a warm amber-to-pink gradient behind it that
            // shows when the room has no picture.
            GameObject picGo = new GameObject("CardPic", typeof(RectTransform));
            picGo.transform.SetParent(body2, false);
            LayoutElement picLE = picGo.AddComponent<LayoutElement>();
            // Fixed 128-unit height. The rounded mask clips both the gradient and the picture, and
            // the mask graphic itself is not drawn.
            picLE.minHeight = picLE.preferredHeight = 128f;
            Image picMask = picGo.AddComponent<Image>();
            picMask.sprite = GlassKit.MaskSprite(12);
            picMask.type = Image.Type.Sliced;
            picMask.raycastTarget = false;
            picGo.AddComponent<Mask>().showMaskGraphic = false;

            GameObject grad = new GameObject("Gradient", typeof(RectTransform));
            grad.transform.SetParent(picGo.transform, false);
            CafeCanvasUI.StretchFill(grad.GetComponent<RectTransform>());
            Image gradImg = grad.AddComponent<Image>();
            gradImg.sprite = GlassKit.GradientSprite(GlassKit.Amber, GlassKit.FromHex(194, 71, 122, 1f));
            gradImg.raycastTarget = false;

            GameObject raw = new GameObject("Image", typeof(RectTransform));
            raw.transform.SetParent(picGo.transform, false);
            CafeCanvasUI.StretchFill(raw.GetComponent<RectTransform>());
            imageRaw = raw.AddComponent<RawImage>();
            // Starts transparent, so the gradient shows until SetImage gets a texture.
            imageRaw.color = new Color(1f, 1f, 1f, 0f);
            imageRaw.raycastTarget = false;

            GlassKit.Spacer(body2, 12f);
            titleLabel = GlassKit.Label(body2, "", 18f, GlassKit.Text, GlassKit.Weight.Bold);
            titleLabel.textWrappingMode = TextWrappingModes.NoWrap;
            titleLabel.gameObject.AddComponent<LayoutElement>().preferredHeight = 22f;
            GlassKit.Spacer(body2, 2f);
            pitchLabel = GlassKit.Label(body2, "", 12.5f, GlassKit.Muted);
            pitchLabel.textWrappingMode = TextWrappingModes.Normal;
            pitchLabel.overflowMode = TextOverflowModes.Overflow;
            // A placeholder height that FitText replaces once pitch text is set.
            pitchLabel.gameObject.AddComponent<LayoutElement>().preferredHeight = 15f;
            GlassKit.Spacer(body2, 12f);

            // Give-feedback button for visitors; shown once the room's feedback has loaded.
            var fbBtn = GlassKit.Btn(body2, "Give feedback", OpenFeedbackForm, 'p', icon: "kit-msg",
                                            height: 36f, grow: true);
            // Hidden until feedback info arrives. RefreshFeedbackAndStats then shows it to
            // visitors only and may add the reward to its label.
            GameObject fbGo = fbBtn.go;
            fbGo.name = "Project_GiveFeedback";
            feedbackBtnGo = fbGo;
            feedbackBtnLabel = fbBtn.lbl;
            fbGo.SetActive(false);

            // Tag and link rows each have a spacer that ShowCard toggles with the row's content
            // height.
            tagsGap = GlassKit.Spacer(body2, 10f);
            tagsRow = GlassKit.WrapRow(body2, "Tags");

            BuildLaunchBits(body2);

            linksGap = GlassKit.Spacer(body2, 10f);
            linksList = GlassKit.WrapRow(body2, "Links");
            linksLe = linksList.GetComponent<LayoutElement>();

            GlassKit.Spacer(body2, 16f);
            qaLabel = GlassKit.CapsLabel(body2, "Q&A");
            qaLabel.textWrappingMode = TextWrappingModes.NoWrap;
            qaLabel.gameObject.AddComponent<LayoutElement>().preferredHeight = 14f;
            GlassKit.Spacer(body2, 7f);
            GameObject qaListGo = new GameObject("QAList", typeof(RectTransform));
            qaListGo.transform.SetParent(body2, false);
            VerticalLayoutGroup qaV = CafeCanvasUI.AddVerticalLayout(qaListGo, 0f, 0f, 0f, 0f, 0f);
            qaV.childControlHeight = true;
            qaV.childForceExpandHeight = false;
            qaList = qaListGo.transform;
            GlassKit.Spacer(body2, 16f);
            // Owner only. The text gains visit counts when stats arrive.
            standStatsLabel = GlassKit.CapsLabel(body2, "PROJECT STATS");
            standStatsLabel.gameObject.AddComponent<LayoutElement>().preferredHeight = 16f;

            // Footer: Ask a question, like, share and save; owners get Edit project and Q&A.
            GameObject fy = GlassKit.Footer(card);

            // Visitors' main footer action opens the Q&A board if one exists in the scene.
            GameObject askGo = GlassKit.Btn(fy.transform, "Ask a question", () =>
            {
                QABoardUI b = FindFirstObjectByType<QABoardUI>();
                if (b != null)
                {
                    b.Open();
                }
            }, 'p', icon: "kit-qa", height: 36f, grow: true).go;
            askBtnGo = askGo;

            var likeBtn = GlassKit.SquareButton(fy.transform, "kit-heart", ToggleRoomLike, "Like this room");
            GameObject likeGo = likeBtn.go;
            Image likeImg = likeBtn.img;
            likeBtnGo = likeGo;
            likeIcon = likeImg;
            var shareBtn = GlassKit.SquareButton(fy.transform, "kit-globe", CopyProjectPageLink, "Copy the link to this project's web page");
            GameObject shareGo = shareBtn.go;
            shareBtnGo = shareGo;
            // Save (favourite) this room.
            var followSave = GlassKit.Btn(fy.transform, "Save", () =>
            {
                GameManager gm = FindFirstObjectByType<GameManager>();
                // The click disables the button and shows "..." until the reply. The direction
                // comes from isFollowing, and success flips it.
                if (GuestGate.Block("save rooms")) return;
                SupabaseClient supa = SupabaseClient.Instance;
                if (gm == null || gm.CurrentRoomData == null || supa == null || !supa.IsConfigured) return;
                string rid = gm.CurrentRoomData.id;
                if (followButton != null) followButton.interactable = false;
                GlassKit.SetBtnText(followLabel, "...");
                // On failure isFollowing is left unchanged, and UpdateFollowLabel restores the
                // label and re-enables the button.
                Action onErr = () => { UpdateFollowLabel(); Toast("Could not update save", new Color(0.9f, 0.4f, 0.3f)); };
                if (isFollowing)
                {
                    supa.SaveRoom(rid, false, () => { isFollowing = false; UpdateFollowLabel(); }, _ => onErr());
                }
                else
                {
                    supa.SaveRoom(rid, true, () => { isFollowing = true; UpdateFollowLabel(); }, _ => onErr());
                }
            }, 'c', icon: "kit-star", height: 36f);
            GameObject followGo = followSave.go;
            UITooltip.Attach(followGo, "Save: find this room under Favorites and get a notice when the host is in or an event starts.");
            followBtnGo = followGo;
            followButton = followSave.btn;
            followLabel = followSave.lbl;
            GameObject editGo = GlassKit.Btn(fy.transform, "Edit project", () =>
            {
                GameManager gm = FindFirstObjectByType<GameManager>();
                // Ownership is checked again at click time, not only when the button was shown.
                if (gm != null && gm.IsCurrentRoomOwner()) ShowEditor(current);
            }, 'p', height: 36f, grow: true).go;
            editBtnGo = editGo;
            // The footer's owner view is [Edit project] [Q&A].
            GameObject openQaGo = GlassKit.Btn(fy.transform, "Q&A", () =>
            {
                QABoardUI b = FindFirstObjectByType<QABoardUI>();
                if (b != null) b.Open();
            }, 'c', icon: "kit-qa", height: 36f).go;
            ownerQaGo = openQaGo;
            // Both owner buttons start hidden. ShowCard shows them for the owner.
            editGo.SetActive(false);
            openQaGo.SetActive(false);
        }

        /// <summary>A vertical column that holds one tab's content.</summary>
        private static RectTransform NewTabColumn(RectTransform parent, string name)
        {
            // A vertical column that lets children set their height and stretches them to full
            // width.
            GameObject col = new GameObject(name, typeof(RectTransform));
            col.transform.SetParent(parent, false);
            VerticalLayoutGroup v = col.AddComponent<VerticalLayoutGroup>();
            v.childControlWidth = true;
            v.childControlHeight = true;
            v.childForceExpandWidth = true;
            v.childForceExpandHeight = false;
            return (RectTransform)col.transform;
        }

        private void SelectTab(bool feedback)
        {
            // Shows exactly one column and marks its tab label.
            feedbackTabOn = feedback;
            if (projectTab != null) projectTab.gameObject.SetActive(!feedback);
            if (feedbackTab != null) feedbackTab.gameObject.SetActive(feedback);
            // The selected tab is marked by its own text style.
            if (tabButtons != null)
            {
                GlassKit.SetTextTabOn(tabButtons[0], !feedback);
                GlassKit.SetTextTabOn(tabButtons[1], feedback);
            }
            // The feedback column is rebuilt from the cached info each time it is selected, and
            // FeedbackRoomUI gets a chance to show its project intro.
            if (feedback) RenderFeedbackTab();
            if (feedback) FindFirstObjectByType<FeedbackRoomUI>()?.ShowProjectIntroOnce();
        }

        public void OpenFeedbackTab()
        {
            // The flag is consumed in the feedback reply for an owner. For a visitor it stays set
            // until Close clears it.
            pendingFeedbackTab = true;
            if (isOpen) Refresh(); else Open();
        }

        public void NotifyFeedbackChanged()
        {
            // Re-queries stats and feedback for the open card, with ownership read fresh.
            if (!isOpen) return;
            GameManager gm = FindFirstObjectByType<GameManager>();
            RefreshFeedbackAndStats(gm != null && gm.IsCurrentRoomOwner(), gm, SupabaseClient.Instance);
        }

        private void OpenFeedbackForm()
        {
            GameManager gm = FindFirstObjectByType<GameManager>();
            if (gm == null || gm.CurrentRoomData == null) return;
            // Cached info goes to the form only if it was fetched for the current room.
            FindFirstObjectByType<FeedbackRoomUI>()?.OpenForm(gm.CurrentRoomData.id, feedbackInfoRoom == gm.CurrentRoomData.id ? feedbackInfo : null);
        }

        private void RefreshFeedbackAndStats(bool owner, GameManager gm, SupabaseClient supa)
        {
            // Needs a shown project and a configured client. Ownership decides whether the tab row
            // and stats label appear.
            if (current == null || supa == null || !supa.IsConfigured) return;
            string projectId = current.id;
            string roomId = gm != null && gm.CurrentRoomData != null ? gm.CurrentRoomData.id : null;

            if (tabsRowGo != null) tabsRowGo.SetActive(owner && current != null);
            // If the viewer is no longer the owner while the Feedback tab is showing, the view
            // switches back to the project.
            if (!owner && feedbackTabOn) SelectTab(false);

            if (owner && !string.IsNullOrEmpty(roomId))
            {
                // Stats text is written only while the same project is still open, and a failure
                // is only logged.
                supa.GetProjectStandStats(roomId, stats =>
                {
                    if (isOpen && current != null && current.id == projectId && stats != null)
                    {
                        standStatsLabel.text = "PROJECT STATS · " + stats.total_visits + " visits · " + stats.unique_visitors + " visitors";
                    }
                }, err =>
                {
                    Debug.LogWarning("[ProjectCard] stats load failed: " + err);
                });
            }
            else
            {
                // Visitors get the bare heading, though the label is hidden for them below.
                standStatsLabel.text = "PROJECT STATS";
            }
            standStatsLabel.gameObject.SetActive(owner);
            // Feedback needs a room id. Without one the method stops after the stats step.
            if (string.IsNullOrEmpty(roomId))
            {
                return;
            }

            // The room's feedback: answers and any paid round.
            Feedback(roomId, info =>
            {
                // A reply for a closed card or a different project is dropped before touching any
                // state.
                if (!isOpen || current == null || current.id != projectId) return;
                feedbackInfo = info;
                feedbackInfoRoom = roomId;
                if (feedbackBtnGo != null)
                {
                    // The give-feedback button is shown to visitors once info exists. A round the
                    // visitor hasn't been paid for adds the reward: a reward of 10 gives "Give
                    // feedback · earn 10".
                    feedbackBtnGo.SetActive(!owner && info != null);
                    bool paid = info != null && info.HasRound && !info.round.i_was_paid;
                    GlassKit.SetBtnText(feedbackBtnLabel, paid ? "Give feedback · earn " + info.round.reward : "Give feedback");
                }
                // The pending tab request wins over a plain redraw. Otherwise an owner already on
                // the Feedback tab sees fresh data.
                if (owner && pendingFeedbackTab)
                {
                    pendingFeedbackTab = false;
                    SelectTab(true);
                }
                else if (owner && feedbackTabOn) RenderFeedbackTab();
            }, err =>
            {
                Debug.LogWarning("[ProjectCard] feedback load failed: " + err);
            });
        }

        private static string EndsIn(string iso)
        {
            DateTimeOffset end;
            // An unparsable time gives an empty string.
            if (!DateTimeOffset.TryParse(iso, out end)) return "";
            TimeSpan left = end - DateTimeOffset.UtcNow;
            // Less than an hour left, including a time already past, reads "ends soon".
            if (left.TotalHours < 1) return "ends soon";
            // Under a day, hours are rounded up: 5.2 hours gives "ends in 6 hours", and 23.5 hours
            // gives "ends in 24 hours".
            if (left.TotalHours < 24) return "ends in " + Mathf.CeilToInt((float)left.TotalHours) + " hours";
            // Otherwise days are rounded up: 30 hours is 1.25 days, which gives "ends in 2 days".
            int days = Mathf.CeilToInt((float)left.TotalDays);
            return "ends in " + days + (days == 1 ? " day" : " days");
        }

        private void RenderFeedbackTab()
        {
            if (feedbackTab == null) return;
            // The whole column is rebuilt from feedbackInfo and the setup fields on every call.
            ClearKids(feedbackTab);
            RoomFeedback info = feedbackInfo;
            bool hasRound = info != null && info.HasRound;

            RectTransform t = feedbackTab;
            GameObject head = new GameObject("PayHeader", typeof(RectTransform));
            head.transform.SetParent(t, false);
            HorizontalLayoutGroup hl = CafeCanvasUI.AddHorizontalLayout(head, 8f, false, false);
            hl.childAlignment = TextAnchor.MiddleLeft;
            hl.childControlWidth = true;
            hl.childControlHeight = true;
            hl.childForceExpandWidth = false;
            hl.childForceExpandHeight = false;
            head.AddComponent<LayoutElement>().preferredHeight = 30f;
            GlassKit.Label(head.transform, "Pay for feedback", 15f, GlassKit.Text, GlassKit.Weight.SemiBold)
                .gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
            // The switch shows on when a round exists or the setup form is open. Its handler is
            // OnPayToggled, and it is disabled while busy.
            var paySwitch = GlassKit.Toggle(head.transform, hasRound || roundSetupOpen, OnPayToggled);
            GameObject switchGo = paySwitch.go;
            Toggle toggle = paySwitch.toggle;
            switchGo.name = "Feedback_PaySwitch";
            LayoutElement switchLayout = switchGo.AddComponent<LayoutElement>();
            switchLayout.minWidth = switchLayout.preferredWidth = 40f;
            switchLayout.minHeight = switchLayout.preferredHeight = 24f;
            toggle.interactable = !feedbackBusy;

            // Three states follow: an active round with its status and stop button, the setup
            // form, or a short note.
            if (hasRound)
            {
                Round r = info.round;
                TextMeshProUGUI status = GlassKit.Label(t, r.filled + " of " + r.slots + " answered · " + r.reward + " beans each", 13f, GlassKit.AmberHover, GlassKit.Weight.SemiBold);
                status.name = "RoundStatus";
                status.gameObject.AddComponent<LayoutElement>().preferredHeight = 20f;
                string left = EndsIn(r.expires_at);
                TextMeshProUGUI task = GlassKit.Label(t, (string.IsNullOrWhiteSpace(r.task) ? "" : r.task.Trim() + " · ") + left, 12f, GlassKit.Muted);
                task.textWrappingMode = TextWrappingModes.Normal;
                task.overflowMode = TextOverflowModes.Overflow;
                task.gameObject.AddComponent<LayoutElement>().minHeight = 16f;
                GlassKit.Spacer(t, 8f);
                // The refund is the reward times the unanswered slots: 10 beans with 2 left gives
                // "Stop & refund 20 beans".
                int refund = r.reward * r.left;
                var stopBtn = GlassKit.Btn(t, "Stop & refund " + refund + " beans", StopRound, 'c', height: 34f, grow: true);
                GameObject stopGo = stopBtn.go;
                Button stop = stopBtn.btn;
                stopGo.name = "Feedback_Stop";
                stop.interactable = !feedbackBusy;
            }
            else if (roundSetupOpen)
            {
                BuildRoundSetup(t);
            }
            else
            {
                TextMeshProUGUI note = GlassKit.Label(t, "Anyone can leave free feedback. Pay beans to get answers faster.", 12f, GlassKit.Muted);
                note.textWrappingMode = TextWrappingModes.Normal;
                note.overflowMode = TextOverflowModes.Overflow;
                note.gameObject.AddComponent<LayoutElement>().minHeight = 30f;
            }

            GlassKit.Spacer(t, 16f);
            // The count suffix appears only when answer_count is above zero.
            int count = info != null ? info.answer_count : 0;
            GlassKit.CapsLabel(t, count > 0 ? "FEEDBACK · " + count : "FEEDBACK").gameObject.AddComponent<LayoutElement>().preferredHeight = 16f;
            GlassKit.Spacer(t, 6f);
            if (info == null || info.answers == null || info.answers.Length == 0)
            {
                GlassKit.Label(t, "No feedback yet.", 12.5f, GlassKit.Muted)
                    .gameObject.AddComponent<LayoutElement>().preferredHeight = 18f;
            }
            else
            {
                foreach (Answer a in info.answers) BuildAnswer(t, a);
            }
            // Forces the layout now so the scroll content's height is right in the same frame.
            LayoutRebuilder.ForceRebuildLayoutImmediate(feedbackTab);
        }

        private void BuildRoundSetup(RectTransform t)
        {
            GlassKit.Spacer(t, 10f);
            var taskField = GlassKit.KitInput(t, "What should people try?", 140, 38f);
            GameObject taskGo = taskField.go;
            TMP_InputField input = taskField.input;
            taskGo.name = "Round_Task";
            // The field is seeded from roundTask and writes every change back, so typed text
            // survives a rebuild.
            input.text = roundTask;
            input.onValueChanged.AddListener(v => roundTask = v);
            GlassKit.Spacer(t, 6f);
            RectTransform chips = GlassKit.WrapRow(t, "TaskChips");
            foreach (string suggestion in quickTasks)
            {
                string text = suggestion;
                // Each chip captures its own text and fills both the stored task and the visible
                // field.
                GameObject chip = GlassKit.Btn(chips, text, () => { roundTask = text; input.text = text; }, 'c', height: 26f).go;
                chip.name = "Task_" + text;
            }
            GlassKit.WrapLayout(chips, InnerW, 6f, 6f);

            GlassKit.Spacer(t, 10f);
            RectTransform chipRow = GlassKit.WrapRow(t, "RewardChips");
            var rewardTags = new List<(int value, Image img, TextMeshProUGUI lbl)>();
            TextMeshProUGUI summary = null;
            TextMeshProUGUI startLbl = null;
            TextMeshProUGUI slotsLbl = null;
            // One closure repaints the reward chips and the three labels. The labels are assigned
            // further down, so it skips any still null, and the final call fills them.
            Action refresh = () =>
            {
                foreach (var tag in rewardTags) GlassKit.SetTagOn(tag.img, tag.lbl, tag.value == roundReward);
                // The total is reward times slots: 10 per answer × 3 answers gives "30 beans set
                // aside" and "Set aside 30 beans".
                int total = roundReward * roundSlots;
                if (slotsLbl != null) slotsLbl.text = roundSlots == 1 ? "1 answer" : roundSlots + " answers";
                if (summary != null) summary.text = total + " beans set aside. Whatever isn’t used comes back to you.";
                if (startLbl != null) GlassKit.SetBtnText(startLbl, "Set aside " + total + " beans");
            };
            foreach (int value in new[] { 5, 10, 25 })
            {
                int capturedReward = value;
                string rewardText = capturedReward + " per answer";
                var tag = GlassKit.Tag(chipRow, rewardText, false, 28f, 12.5f, 10f);
                GameObject chip = tag.go;
                Image tagImg = tag.img;
                TextMeshProUGUI tagLbl = tag.lbl;
                chip.name = "Reward_" + capturedReward;
                tagImg.raycastTarget = true;
                Button b = chip.AddComponent<Button>();
                b.targetGraphic = tagImg;
                b.transition = Selectable.Transition.None;
                // Picking a reward chip stores its value and repaints. Exactly one chip shows on,
                // the one matching roundReward.
                b.onClick.AddListener(() => { roundReward = capturedReward; refresh(); });
                rewardTags.Add((capturedReward, tagImg, tagLbl));
            }
            GlassKit.WrapLayout(chipRow, InnerW, 6f, 6f);

            GlassKit.Spacer(t, 6f);
            GameObject slotsRow = new GameObject("SlotsRow", typeof(RectTransform));
            slotsRow.transform.SetParent(t, false);
            HorizontalLayoutGroup sH = CafeCanvasUI.AddHorizontalLayout(slotsRow, 8f, false, false);
            sH.childAlignment = TextAnchor.MiddleLeft;
            sH.childControlWidth = true;
            sH.childControlHeight = true;
            sH.childForceExpandWidth = false;
            sH.childForceExpandHeight = false;
            slotsRow.AddComponent<LayoutElement>().preferredHeight = 30f;
            GameObject minusGo = GlassKit.Btn(slotsRow.transform, "−", () =>
            {
                // The minus button never goes below 1 answer, and the plus button below never goes
                // above 5.
                roundSlots = Mathf.Max(1, roundSlots - 1);
                refresh();
            }, 'c', height: 30f).go;
            minusGo.name = "Slots_Less";
            UITooltip.Attach(minusGo, "Fewer answers");
            slotsLbl = GlassKit.Label(slotsRow.transform, "", 13f, GlassKit.Text, GlassKit.Weight.SemiBold);
            slotsLbl.alignment = TextAlignmentOptions.Center;
            LayoutElement sl = slotsLbl.gameObject.AddComponent<LayoutElement>();
            sl.minWidth = sl.preferredWidth = 84f;
            GameObject plusGo = GlassKit.Btn(slotsRow.transform, "+", () =>
            {
                roundSlots = Mathf.Min(5, roundSlots + 1);
                refresh();
            }, 'c', height: 30f).go;
            plusGo.name = "Slots_More";
            UITooltip.Attach(plusGo, "More answers");

            GlassKit.Spacer(t, 8f);
            summary = GlassKit.Label(t, "", 12f, GlassKit.Muted);
            summary.textWrappingMode = TextWrappingModes.Normal;
            summary.overflowMode = TextOverflowModes.Overflow;
            summary.gameObject.AddComponent<LayoutElement>().minHeight = 32f;
            GlassKit.Spacer(t, 6f);
            var startBtn = GlassKit.Btn(t, "Set aside", StartRound, 'p', height: 36f, grow: true);
            GameObject startGo = startBtn.go;
            Button start = startBtn.btn;
            startLbl = startBtn.lbl;
            startGo.name = "Feedback_Start";
            start.interactable = !feedbackBusy;
            // Fills the labels and the chip state once every control exists.
            refresh();
        }

        /// <summary>
        /// One answer on a chip panel: the author with paid beans and age, then the
        /// labelled "Noticed" / "Would change" lines (or an old rated note), and a
        /// button to visit the helper's room when they have one.
        /// </summary>
        private void BuildAnswer(RectTransform t, Answer a)
        {
            // Builds one answer card.
            GameObject item = new GameObject("Answer_" + a.id, typeof(RectTransform));
            item.transform.SetParent(t, false);
            Image bg = item.AddComponent<Image>();
            bg.sprite = GlassKit.ChipSprite;
            bg.type = Image.Type.Sliced;
            bg.raycastTarget = false;
            VerticalLayoutGroup v = CafeCanvasUI.AddVerticalLayout(item, 12f, 12f, 10f, 10f, 3f);
            v.childControlWidth = v.childControlHeight = true;
            v.childForceExpandWidth = true;
            v.childForceExpandHeight = false;
            TextMeshProUGUI meta = GlassKit.Label(item.transform, a.author, 12.5f, GlassKit.Text, GlassKit.Weight.SemiBold);
            meta.richText = true;
            // Rich text is on for the coloured paid amount and age, so the author name is escaped
            // first. The paid part appears only when paid is above zero.
            meta.text = EscapeRich(a.author) + (a.paid > 0 ? "  <color=#" + ColorUtility.ToHtmlStringRGB(GlassKit.Amber) + ">" + a.paid + " beans</color>" : "") + "  <color=#" + ColorUtility.ToHtmlStringRGB(GlassKit.Faint) + ">" + Network.NewsFeed.TimeAgo(a.created_at) + "</color>";
            meta.textWrappingMode = TextWrappingModes.NoWrap;
            meta.overflowMode = TextOverflowModes.Ellipsis;
            meta.gameObject.AddComponent<LayoutElement>().preferredHeight = 18f;
            // An answer with no suggestion but a rating is shown as an old note with "n of 5" over
            // its observation. Otherwise both labelled lines are drawn, and blank ones are
            // skipped.
            if (string.IsNullOrEmpty(a.suggestion) && a.rating > 0)
            {
                AnswerLine(item.transform, "Old note · " + a.rating + " of 5", a.observation);
            }
            else
            {
                AnswerLine(item.transform, "Noticed", a.observation);
                AnswerLine(item.transform, "Would change", a.suggestion);
            }
            if (!string.IsNullOrEmpty(a.helper_room_slug))
            {
                GameObject visitGo = GlassKit.Btn(item.transform, "Visit their room", () => VisitHelperRoom(a), 'c', height: 28f).go;
                visitGo.name = "Answer_Visit";
            }
            GlassKit.Spacer(t, 8f);
        }

        private static string EscapeRich(string s)
        {
            // Swaps each "<" for a look-alike character, so a name can never open a rich-text tag.
            // Null becomes empty.
            return (s ?? "").Replace("<", "‹");
        }

        /// <summary>A labelled feedback line, display only, not a control.</summary>
        private static void AnswerLine(Transform parent, string label, string text)
        {
            // Blank text draws nothing, not even the label. The body has rich text off, so answer
            // text shows literally.
            if (string.IsNullOrWhiteSpace(text)) return;
            GlassKit.Label(parent, label, 11f, GlassKit.Muted, GlassKit.Weight.SemiBold).gameObject.AddComponent<LayoutElement>().preferredHeight = 14f;
            TextMeshProUGUI l = GlassKit.Label(parent, text.Trim(), 12.5f, GlassKit.Text);
            l.richText = false;
            l.textWrappingMode = TextWrappingModes.Normal;
            l.overflowMode = TextOverflowModes.Overflow;
            // Measured at a fixed 282 units with a minimum of 16, matching the inner width of the
            // chip panel.
            float h = Mathf.Ceil(l.GetPreferredValues(text.Trim(), 282f, 0f).y);
            l.gameObject.AddComponent<LayoutElement>().preferredHeight = Mathf.Max(16f, h);
        }

        private void VisitHelperRoom(Answer a)
        {
            SupabaseClient supa = SupabaseClient.Instance;
            if (supa == null || string.IsNullOrEmpty(a.helper_room_slug)) return;
            // A null room is ignored silently. Otherwise the panel closes before joining so the
            // card does not stay open over the new room.
            supa.GetRoomBySlug(a.helper_room_slug, room =>
            {
                if (room == null) return;
                Close();
                FindFirstObjectByType<GameManager>()?.JoinRoom(room);
            }, err =>
            {
                Toast("That room is not available", new Color(0.9f, 0.4f, 0.3f));
            });
        }

        private void OnPayToggled(bool on)
        {
            // Ignored while busy.
            if (feedbackBusy) return;
            bool hasRound = feedbackInfo != null && feedbackInfo.HasRound;
            // On with no round opens the setup form. Off with a round stops it. Off without a
            // round closes the form. On with a round changes nothing.
            if (on && !hasRound)
            {
                // A blocked guest gets a rebuild, which turns the switch back off.
                if (GuestGate.Block("pay for feedback")) { RenderFeedbackTab(); return; }
                roundSetupOpen = true;
                RenderFeedbackTab();
            }
            else if (!on && hasRound)
            {
                StopRound();
            }
            else if (!on)
            {
                roundSetupOpen = false;
                RenderFeedbackTab();
            }
        }

        private void StartRound()
        {
            GameManager gm = FindFirstObjectByType<GameManager>();
            // A blank task stops the start with a toast. The room is the one the client is in now.
            if (feedbackBusy || gm == null || gm.CurrentRoomData == null) return;
            if (string.IsNullOrWhiteSpace(roundTask))
            {
                Toast("Say what people should try", GlassKit.Amber);
                return;
            }
            string roomId = gm.CurrentRoomData.id;
            feedbackBusy = true;
            // Reuses the key kept from a failed attempt. Success clears it along with the form
            // state and re-queries feedback.
            roundKey = roundKey ?? Guid.NewGuid().ToString();
            CafeBoard.StartRound(roundKey, roomId, roundTask.Trim(), roundReward, roundSlots, result =>
            {
                feedbackBusy = false;
                roundKey = null;
                roundSetupOpen = false;
                roundTask = "";
                Toast(result.reserved + " beans set aside", GlassKit.Amber);
                NotifyFeedbackChanged();
            }, error =>
            {
                feedbackBusy = false;
                Toast(error, new Color(0.9f, 0.4f, 0.3f));
                RenderFeedbackTab();
            });
            // Rebuilds right after the call so the controls show disabled while busy.
            RenderFeedbackTab();
        }

        private void StopRound()
        {
            // Only an active round can be stopped.
            if (feedbackBusy || feedbackInfo == null || !feedbackInfo.HasRound) return;
            feedbackBusy = true;
            // The toast names the refunded amount when it is above zero. Feedback is then
            // re-queried so the tab shows no round.
            CafeBoard.Close(feedbackInfo.round.id, result =>
            {
                feedbackBusy = false;
                Toast(result.refunded > 0 ? result.refunded + " beans are back with you" : "Paid feedback stopped", GlassKit.Amber);
                NotifyFeedbackChanged();
            }, error =>
            {
                feedbackBusy = false;
                Toast(error, new Color(0.9f, 0.4f, 0.3f));
                RenderFeedbackTab();
            });
            RenderFeedbackTab();
        }

        private void BuildEditPanel()
        {
            // A transparent full-screen host catches clicks behind the editor.
            GameObject host = new GameObject("ProjectEditModal", typeof(RectTransform));
            // A full-screen transparent image on the host catches clicks behind the editor while
            // it is open.
            host.transform.SetParent(transform, false);
            CafeCanvasUI.StretchFill(host.GetComponent<RectTransform>());
            Image hostBg = host.AddComponent<Image>();
            hostBg.sprite = CafeCanvasUI.WhiteSprite;
            hostBg.color = new Color(0f, 0f, 0f, 0f);

            // The shared warm modal.
            var shell = GlassKit.Panel(host.transform, "ProjectEditPanel", CardW, CardH);
            GameObject card = shell.go;
            RectTransform cardRT = shell.rt;
            CafeCanvasUI.DockToSide(cardRT, CardW, CardH, false);

            // The host starts hidden. editPanel refers to the host, so toggling it shows or hides
            // the backdrop and the form together.
            host.SetActive(false);
            editPanel = host;

            // Back and Cancel go through the discard guard. An editor opened for another room
            // closes the whole panel, and otherwise the view returns to the card.
            UnityEngine.Events.UnityAction requestBack = () =>
                DiscardGuard.Ask(EditorDirty, () =>
                {
                    if (editorRoomId != null) Close();
                    else { editPanel.SetActive(false); cardPanel.SetActive(true); }
                });
            // The header's close button uses RequestClose, which guards unsaved edits, unlike the
            // card's header.
            GameObject header = GlassKit.Header(card, "Edit project", () => RequestClose(), 44f).root;
            GlassKit.HeaderBack(header, requestBack);
            CafeCanvasUI.MakeDraggable(header, cardRT, "ui_pos_projectedit");

            // The edit form scrolls when its content is taller than the card.
            GameObject body = new GameObject("BodyArea", typeof(RectTransform));
            body.transform.SetParent(card.transform, false);
            RectTransform bodyRT = body.GetComponent<RectTransform>();
            bodyRT.anchorMin = Vector2.zero;
            bodyRT.anchorMax = Vector2.one;
            bodyRT.offsetMin = new Vector2(1f, 70f);
            bodyRT.offsetMax = new Vector2(-1f, -45f);
            RectTransform scrollRT = GlassKit.Scroll(body.transform, "Scroll").rt;
            VerticalLayoutGroup scrollBodyV = CafeCanvasUI.AddVerticalLayout(scrollRT.gameObject, 16f, 16f, 12f, 12f, 0f);
            scrollBodyV.childControlWidth = true;
            scrollBodyV.childControlHeight = true;
            scrollBodyV.childForceExpandWidth = true;
            scrollBodyV.childForceExpandHeight = false;

            // Four fixed fields plus one per link. The indexes used in ShowEditor and SaveEdits
            // depend on this layout.
            editFields = new TMP_InputField[4 + Links.Length];
            editFields[0] = AddEditField(scrollRT, "Project title", "My Awesome Game", 60);
            // The pitch shows a live character counter against its 120 limit.
            editFields[1] = AddEditField(scrollRT, "One-line pitch", "A cozy game about...", 120, counter: true);

            // Picture: a pasted link or a chosen file, with a preview below.
            editFields[2] = AddEditField(scrollRT, "Picture", "Paste a link, or choose a file below", 300);
            GlassKit.Spacer(scrollRT, 8f);
            // The preview frame is 140 units tall, with the picture inset 6 units on each side.
            GameObject prevGo = CafeCanvasUI.CreatePanel(scrollRT, "ImagePreview", 0f, 140f, GlassKit.ChipSprite).go;
            LayoutElement prevLE = prevGo.AddComponent<LayoutElement>();
            prevLE.minHeight = prevLE.preferredHeight = 140f;
            GameObject rawGo = new GameObject("Raw", typeof(RectTransform));
            rawGo.transform.SetParent(prevGo.transform, false);
            RectTransform rawRT = rawGo.GetComponent<RectTransform>();
            rawRT.anchorMin = Vector2.zero;
            rawRT.anchorMax = Vector2.one;
            rawRT.offsetMin = new Vector2(6f, 6f);
            rawRT.offsetMax = new Vector2(-6f, -6f);
            editPreviewRaw = rawGo.AddComponent<RawImage>();
            editPreviewRaw.raycastTarget = false;
            editPreviewRaw.color = new Color(1f, 1f, 1f, 0f);
            // Height drives width, so the preview keeps the picture's aspect inside the frame.
            editPreviewFit = rawGo.AddComponent<AspectRatioFitter>();
            editPreviewFit.aspectMode = AspectRatioFitter.AspectMode.HeightControlsWidth;
            editPreviewHint = GlassKit.Label(prevGo.transform, "No picture yet", 12f, GlassKit.Muted);
            editPreviewHint.alignment = TextAlignmentOptions.Center;
            editPreviewHint.textWrappingMode = TextWrappingModes.Normal;
            CafeCanvasUI.StretchFill(editPreviewHint.rectTransform);
            editFields[2].onEndEdit.AddListener(v =>
            {
                // A typed link updates the preview only when no file is waiting to be uploaded, so
                // a picked file keeps its preview.
                if (ProjectImageUpload.Pending == null && editPanel.activeInHierarchy)
                {
                    StartCoroutine(LoadEditPreview(v));
                }
            });

            // The file button and its hint exist only where a picker is available.
            if (ProjectImageUpload.PickerAvailable)
            {
                GlassKit.Spacer(scrollRT, 8f);
                GlassKit.Btn(scrollRT, "Choose picture from this device", () =>
                {
                    // A null result means the file could not be read. Otherwise the preview shows
                    // the picked data.
                    ProjectImageUpload.Pick(f =>
                    {
                        if (f == null)
                        {
                            Toast("Could not read that file. Use a PNG or GIF up to 4 MB.", new Color(0.9f, 0.4f, 0.3f));
                        }
                        else ShowPickedPreview(f.Data, f.Ext);
                    });
                }, 'c', icon: "kit-img", height: 36f, grow: true);
                GlassKit.Label(scrollRT, "PNG or GIF, up to 4 MB. Or paste a picture link above.", 11.5f, GlassKit.Muted).gameObject
                    .AddComponent<LayoutElement>().preferredHeight = 18f;
            }

            // "max 6" is only shown as a note beside the label.
            editFields[3] = AddEditField(scrollRT, "Tags", "cozy, pixel-art, demo", 140, note: "max 6");

            // One plain URL field per link (Steam, GitHub, website, itch, App Store,
            // Play, Product Hunt, Kickstarter).
            for (int i = 0; i < Links.Length; i++)
            {
                editFields[4 + i] = AddEditField(scrollRT, Links[i].label, "https://…", 300);
            }

            // One launch date (YYYY-MM-DD, UTC), with quick buttons for the common cases;
            // save checks it lies from today up to 60 days ahead.
            launchDateField = AddEditField(scrollRT, "Launch day (UTC)", "YYYY-MM-DD", 10, note: "Today up to 60 days ahead");

            // The quick date buttons sit under the date box. FillEditorChips fills them each time
            // the editor opens.
            GlassKit.Spacer(scrollRT, 8f);
            quickRow = GlassKit.WrapRow(scrollRT, "LaunchQuick");

            // The whole looking-for block is one object, so ShowEditor can hide it when the
            // project does not support the field.
            lookingEditGo = new GameObject("LookingForEdit", typeof(RectTransform));
            lookingEditGo.transform.SetParent(scrollRT, false);
            VerticalLayoutGroup lkV = lookingEditGo.AddComponent<VerticalLayoutGroup>();
            lkV.childControlWidth = true;
            lkV.childControlHeight = true;
            lkV.childForceExpandWidth = true;
            lkV.childForceExpandHeight = false;
            GlassKit.Spacer(lookingEditGo.transform, 12f);
            GlassKit.FieldLabel(lookingEditGo.transform, "Looking for", "Tap what you need");
            lookingChipRow = GlassKit.WrapRow(lookingEditGo.transform, "LookingForChips");

            GameObject footer = GlassKit.Footer(card);
            // Cancel uses the same guarded back action as the header's back arrow.
            GlassKit.Btn(footer.transform, "Cancel", requestBack, 'g');
            GameObject save = new GameObject("Flex", typeof(RectTransform));
            save.transform.SetParent(footer.transform, false);
            save.AddComponent<LayoutElement>().flexibleWidth = 1f;
            editSaveButton = GlassKit.Btn(footer.transform, "Save project", SaveEdits, 'p').btn;
        }

        private void SetEditPreview(Texture2D tex, string hint)
        {
            if (editPreviewRaw == null) return;
            // The old preview texture is destroyed when replaced, unless the same texture is being
            // set again.
            if (editPreviewTex != null && editPreviewTex != tex) Destroy(editPreviewTex);
            editPreviewTex = tex;
            editPreviewRaw.texture = tex;
            editPreviewRaw.color = tex != null ? Color.white : new Color(1f, 1f, 1f, 0f);
            // The aspect is set only for a real texture, with Max(1, …) guarding zero height. The
            // hint shows only when there is no picture.
            if (tex != null) editPreviewFit.aspectRatio = (float)tex.width / Mathf.Max(1, tex.height);
            editPreviewHint.text = tex != null ? "" : hint;
        }

        private void ShowPickedPreview(byte[] data, string ext)
        {
            // Non-GIF data is decoded into a new texture, which LoadImage resizes from its 2×2
            // start.
            if (ext != "gif")
            {
                Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                // A decoded picture goes to the preview. Anything not decoded here, GIFs included,
                // gets the text hint instead and its texture is destroyed.
                if (tex.LoadImage(data))
                {
                    SetEditPreview(tex, null);
                    return;
                }
                Destroy(tex);
            }
            SetEditPreview(null, "GIF chosen.\nIt shows on the stand after you save.");
        }

        private IEnumerator LoadEditPreview(string url)
        {
            // A blank link clears the preview to "No picture yet".
            if (string.IsNullOrWhiteSpace(url))
            {
                SetEditPreview(null, "No picture yet");
                yield break;
            }
            // The extension is tested on the path without any query string and is case-sensitive,
            // so only a lowercase ".gif" ending skips the download.
            if (url.Split('?')[0].EndsWith(".gif"))
            {
                // Unity cannot decode GIF; the stand animates it, the preview says so.
                SetEditPreview(null, "Animated GIF attached");
                yield break;
            }
            // The texture is requested non-readable, since it is only displayed. A failure within
            // the 45-second timeout shows a hint instead of a picture.
            using (UnityWebRequest req = UnityWebRequestTexture.GetTexture(url, true))
            {
                req.timeout = 45;
                yield return req.SendWebRequest();
                if (req.result != UnityWebRequest.Result.Success)
                {
                    SetEditPreview(null, "That picture link could not be loaded");
                    yield break;
                }
                SetEditPreview(DownloadHandlerTexture.GetContent(req), null);
            }
        }

        private TMP_InputField AddEditField(RectTransform parent, string label, string placeholder,
                                              int maxChars, bool counter = false, string note = null)
        {
            // Adds a 12-unit gap before every field except the first child of the parent.
            if (parent.childCount > 0) GlassKit.Spacer(parent, 12f);
            // With counter on, the label corner shows "0/max" and tracks the typed length, such as
            // "12/120". Otherwise it shows the note, if any.
            var field = GlassKit.FieldLabel(parent, label, counter ? string.Format("0/{0}", maxChars) : note);
            TextMeshProUGUI cnt = field.count;
            TMP_InputField input = GlassKit.KitInput(parent, placeholder, maxChars, 40f).input;
            if (counter && cnt != null)
            {
                input.onValueChanged.AddListener(v => cnt.text = string.Format("{0}/{1}", v.Length, maxChars));
            }
            return input;
        }
    }
}
