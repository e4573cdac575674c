/*
 * Builds and runs the player's settings window: profile text fields, "Open to" chips, room keeper
 * options, the statistics consent, the email preference, animal muting, the admin badge and the
 * account actions. BuildUI creates every control once at Start; each Open then reloads the
 * controls from the cached Supabase profile, PlayerPrefs and server calls. Edits call MarkDirty,
 * which starts a short debounce. Update then calls SaveProfile, and so does Close or the footer
 * button, to upsert the profile and the keeper settings. Some switches skip this path: mute,
 * consent and email act at once through Pets.PetState, Analytics or a server call.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using NorsaVia.Network;
using NorsaVia.Room;
using NorsaVia.Player;

namespace NorsaVia.UI
{
    /// <summary>
    /// Panel to edit your profile.
    /// </summary>
    public class SettingsUI : MonoBehaviour
    {
        /// <summary>
        /// Mirrors whether the window is shown; the server callbacks check it so that late answers
        /// are dropped after the window closes.
        /// </summary>
        private bool isOpen;
        /// <summary>
        /// Taken from the cached profile when it has one, and sent back unchanged on save, since no
        /// control here edits it.
        /// </summary>
        private string avatarColor = "#624422";
        private CanvasGroup canvasGroup;
        private GameObject root;
        private RectTransform panelRt;

        private TMP_InputField nameInput;
        private TMP_InputField statusInput;
        private TMP_InputField bioInput;
        private TMP_InputField projectTitleInput;
        private TMP_InputField projectUrlInput;
        private TMP_InputField githubInput;
        private TMP_InputField twitterInput;
        private TMP_InputField websiteInput;
        private TMP_InputField skillsInput;
        private TextMeshProUGUI saveLabel;
        private GameObject keeperSettingsRoot;
        private Toggle keeperToggle;
        private TMP_InputField keeperFaqInput;
        /// <summary>
        /// Set only after the keeper settings arrive for the current room; SaveProfile sends keeper
        /// settings only when it is true, so closing before the load finishes never overwrites the
        /// stored values with blanks.
        /// </summary>
        private bool keeperSettingsLoaded;

        // Open to chips: selection and live tags.
        private readonly System.Collections.Generic.HashSet<string> openToSel = new System.Collections.Generic.HashSet<string>();
        /// <summary>
        /// Chip id to its background and label, used by TapOpenToForTest to reach a chip's Button.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, (Image bg, TextMeshProUGUI label)> openToTags =
            new System.Collections.Generic.Dictionary<string, (Image, TextMeshProUGUI)>();
        /// <summary>
        /// Rows hidden for admins in LoadFromProfile; the array holds only the delete account
        /// button.
        /// </summary>
        private GameObject[] deleteAccountRows;
        private GameObject statsRow;
        private Toggle muteAnimalsToggle;
        private Toggle adminBadgeToggle;
        private GameObject adminBadgeRow;
        // Consent toggle for the visitor statistics.
        private Toggle statsToggle;
        /// <summary>
        /// Raised while RefreshStatisticsRow sets the switch, so the toggle listener does not write
        /// consent back to Analytics.
        /// </summary>
        private bool statsRefreshing;
        private GameObject mailRow;
        private Toggle mailToggle;
        /// <summary>
        /// Raised while the email switch is set from code, so the listener skips the mail_pref_set
        /// call.
        /// </summary>
        private bool mailRefreshing;
        private GameObject openToSection;
        private RectTransform openToRow;
        /// <summary>
        /// False until the profile has an open_to list or the player taps a chip; while false,
        /// SaveProfile passes the cached open_to through instead of sending this window's empty
        /// selection.
        /// </summary>
        private bool openToKnown;
        /// <summary>
        /// isDirty and saveTimer form the save debounce: every edit resets the timer to SAVE_DELAY
        /// and Update saves once it runs out.
        /// </summary>
        private bool isDirty;
        private float saveTimer;
        /// <summary>
        /// Edits at 0 s and 1.0 s reset the timer twice, so the one save runs at about 2.5 s.
        /// </summary>
        private const float SAVE_DELAY = 1.5f; // debounce delay

        public bool IsOpen => isOpen;

        /// <summary>
        /// Builds the controls first, because BuildUI creates the CanvasGroup that the next line
        /// hides.
        /// </summary>
        private void Start()
        {
            BuildUI();
            canvasGroup.alpha = 0; canvasGroup.interactable = false; canvasGroup.blocksRaycasts = false;
            // Lets UIMenuManager query the open state and close this window when another menu
            // opens.
            UIMenuManager.Register("settings", () => isOpen, Close, transform as RectTransform);
        }

        public void Toggle() { if (isOpen) Close(); else Open(); }

        /// <summary>
        /// Closes other registered menus first, then reloads every control from the current
        /// profile, so values edited elsewhere since the last open show up.
        /// </summary>
        public void Open()
        {
            UIMenuManager.CloseOthers("settings");
            isOpen = true;
            // Loading sets input texts, which fires their change listeners; LoadFromProfile clears
            // isDirty at its end for this reason.
            LoadFromProfile();
            canvasGroup.interactable = true; canvasGroup.blocksRaycasts = true;
            StartCoroutine(CafeCanvasUI.FadeIn(canvasGroup));
            // Layouts here were last measured while the window was hidden; rebuild so the first
            // frame is already correct.
            Canvas.ForceUpdateCanvases();
            // Runs after the forced layout pass so the clamp works on the panel's real size.
            DraggablePanel.ClampPanelToParent(panelRt);
        }

        /// <summary>
        /// Any pending debounced edit is saved straight away rather than left waiting on the timer.
        /// </summary>
        public void Close()
        {
            if (isDirty) SaveProfile();
            isOpen = false;
            canvasGroup.interactable = false; canvasGroup.blocksRaycasts = false;
            StartCoroutine(CafeCanvasUI.FadeOut(canvasGroup));
        }

        /// <summary>
        /// Runs even while the window is closed, so a failed save that called MarkDirty is retried
        /// after SAVE_DELAY.
        /// </summary>
        private void Update()
        {
            if (isDirty)
            {
                saveTimer -= Time.deltaTime;
                if (saveTimer <= 0) SaveProfile();
            }
            if (isOpen && Input.GetKeyDown(KeyCode.Escape)) Close();
        }

        /// <summary>
        /// Called by every field and chip listener; resetting the timer on each call keeps typing
        /// from saving per keystroke.
        /// </summary>
        private void MarkDirty()
        {
            isDirty = true;
            saveTimer = SAVE_DELAY;
            // The footer button's label doubles as the save indicator; SaveProfile and the keeper
            // load set it back to "All Saved".
            if (saveLabel != null) saveLabel.text = "Save Changes";
        }

        // ===================== UI BUILD =====================
        private void BuildUI()
        {
            // Builds the whole control tree once. The layout order here is the on-screen order:
            // tips button, Profile, Current project, Open to, Social links, Room keeper,
            // statistics, email, mute, admin badge, then the account buttons.
            root = gameObject;
            CafeCanvasUI.StretchFill(GetComponent<RectTransform>());
            canvasGroup = gameObject.AddComponent<CanvasGroup>();

            var (panel, _, panelRt) = GlassKit.Panel(transform, "SettingsPanel", 440, 640, 44, 0.5f);
            CafeCanvasUI.DockToSide(panelRt, 440, 640);
            this.panelRt = panelRt;

            var (topBar, _) = GlassKit.Header(panel, "Settings", Close, 48);
            CafeCanvasUI.MakeDraggable(topBar, panelRt, "ui_pos_settings");

            var body = new GameObject("Content", typeof(RectTransform));
            body.transform.SetParent(panel.transform, false);
            var bodyRt = body.GetComponent<RectTransform>();
            bodyRt.anchorMin = Vector2.zero;
            bodyRt.anchorMax = Vector2.one;
            // The bottom inset leaves room for the save footer added at the end of this method;
            // the top inset matches the 48 high header.
            bodyRt.offsetMin = new Vector2(0, 69);
            bodyRt.offsetMax = new Vector2(0, -48);

            var fields = GlassStyle.ScrollBody(body.transform, "Scroll").Item3;

            // How it works lives here, top of the gear window, above Profile.
            GlassKit.Btn(fields, "How it works", () => UI.TipsPanel.OpenFromGear(), 'c');

            // Profile section
            var profileSec = GlassStyle.Section(fields, "Profile");
            AddFormRow(profileSec, "Name", out nameInput, 20);
            nameInput.onValueChanged.AddListener(_ => MarkDirty());

            AddFormRow(profileSec, "Status", out statusInput, 50);
            // On each change the status goes live at once to the multiplayer manager and the local
            // name tag; it is stored in PlayerPrefs on save, not in the profile.
            statusInput.onValueChanged.AddListener(text =>
            {
                var mp = UnityEngine.Object.FindFirstObjectByType<NorsaVia.Network.MultiplayerManager>();
                if (mp != null) mp.LocalStatusText = text;
                var ptag = UnityEngine.Object.FindFirstObjectByType<NorsaVia.Player.PlayerNameTag>();
                if (ptag != null) ptag.UpdateStatus(text);
                MarkDirty();
            });

            AddFormRow(profileSec, "Bio", out bioInput, 160, true);
            bioInput.onValueChanged.AddListener(_ => MarkDirty());

            // Project section
            var projectSec = GlassStyle.Section(fields, "Current project");
            AddFormRow(projectSec, "Title", out projectTitleInput, 60);
            projectTitleInput.onValueChanged.AddListener(_ => MarkDirty());

            AddFormRow(projectSec, "URL", out projectUrlInput, 200);
            projectUrlInput.onValueChanged.AddListener(_ => MarkDirty());

            // Open to section
            var openToSec = GlassStyle.Section(fields, "Open to");
            // Keeps the section's outer object so FillOpenToChips can hide the whole section for
            // guests.
            openToSection = openToSec.parent.gameObject;
            GlassStyle.Small(openToSec, "Tap what you are up for. It shows on your player card, and others can find you in Friends > Find people.");
            openToRow = GlassKit.WrapRow(openToSec, "OpenToChips");

            // Links section
            var linksSec = GlassStyle.Section(fields, "Social links");
            AddFormRow(linksSec, "GitHub", out githubInput, 200);
            githubInput.onValueChanged.AddListener(_ => MarkDirty());

            AddFormRow(linksSec, "Twitter", out twitterInput, 200);
            twitterInput.onValueChanged.AddListener(_ => MarkDirty());

            AddFormRow(linksSec, "Website", out websiteInput, 200);
            websiteInput.onValueChanged.AddListener(_ => MarkDirty());

            AddFormRow(linksSec, "Skills", out skillsInput, 100);
            skillsInput.onValueChanged.AddListener(_ => MarkDirty());

            var keeperSec = GlassStyle.Section(fields, "Room keeper");
            keeperSettingsRoot = keeperSec.parent.gameObject;
            keeperSettingsRoot.name = "RoomKeeperSettings";
            // Uses the section root's last child as the container for the keeper toggle row and
            // the FAQ field.
            var keeperFields = (RectTransform)keeperSettingsRoot.transform.GetChild(keeperSettingsRoot.transform.childCount - 1);
            var toggleRow = new GameObject("KeeperToggleRow", typeof(RectTransform));
            toggleRow.transform.SetParent(keeperFields, false);
            var toggleLay = CafeCanvasUI.AddHorizontalLayout(toggleRow, 8, false, false);
            toggleLay.childAlignment = TextAnchor.MiddleLeft;
            var ctrlEl = toggleRow.AddComponent<LayoutElement>();
            ctrlEl.preferredHeight = 32;
            var label = GlassStyle.H3(toggleRow.transform, "Room keeper");
            label.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1;
            // The keeper toggle only marks the window dirty; its value goes to the server through
            // SaveProfile.
            var (kToggleObj, kToggle) = GlassKit.Toggle(toggleRow.transform, false, _ => MarkDirty());
            keeperToggle = kToggle;
            var kToggleEl = kToggleObj.AddComponent<LayoutElement>();
            kToggleEl.preferredWidth = 40;
            kToggleEl.preferredHeight = 24;
            AddFormRow(keeperFields, "Owner FAQ", out keeperFaqInput, 2000, multiLine: true);
            // Replaces the 72 height that AddFormRow gives multi-line fields.
            keeperFaqInput.GetComponent<LayoutElement>().preferredHeight = 128;
            keeperFaqInput.lineType = TMP_InputField.LineType.MultiLineNewline;
            keeperFaqInput.onValueChanged.AddListener(_ => MarkDirty());
            GlassStyle.Small(keeperFields, "Answers use only this FAQ and your project card.");

            // Statistics (only by consent) and email preference.
            BuildStatisticsRow(fields);
            BuildMailRow(fields);

            // Options
            BuildMuteAnimalsRow(fields);
            BuildAdminBadgeRow(fields);

            // Actions
            var signOut = GlassKit.Btn(fields, "Sign out", () => DesktopSignIn.SignOutAndRestart(), 'c').Item1.GetOrAdd<LayoutElement>();
            signOut.minHeight = signOut.preferredHeight = 36;
            var quit = GlassKit.Btn(fields, "Quit game", () => Application.Quit(), 'c').Item1.GetOrAdd<LayoutElement>();
            quit.minHeight = quit.preferredHeight = 36;
            var deleteAccount = GlassKit.SecondaryButton(fields, "Delete account", () => AccountDeleteDialog.Open(), GlassKit.Faint, 36).Item1;
            var deleteAccountEl = deleteAccount.GetOrAdd<LayoutElement>();
            deleteAccountEl.minHeight = deleteAccountEl.preferredHeight = 36;
            // Kept so LoadFromProfile can hide these rows for admins.
            deleteAccountRows = new[] { deleteAccount };

            // Save footer
            var saveRow = GlassStyle.ButtonRow(panel, bodyRt);
            // Clicking saves only when something is pending; the label text is what MarkDirty and
            // SaveProfile swap.
            var (saveBtn, _, savedBtn) = GlassKit.Btn(saveRow.transform, "All Saved", () => { if (isDirty) SaveProfile(); }, 'p', null, 36, false);
            saveLabel = savedBtn;
            var saveEl = saveBtn.GetOrAdd<LayoutElement>();
            saveEl.minWidth = saveEl.preferredWidth = 148;
        }

        // The animal chatter switch. Mutes pets on this screen only.
        private void BuildMuteAnimalsRow(RectTransform parent)
        {
            var holder = new GameObject("MuteAnimalsRow", typeof(RectTransform)).transform as RectTransform;
            holder.SetParent(parent, false);
            CafeCanvasUI.AddVerticalLayout(holder.gameObject, 0, 0, 0, 0, 4);

            var row = new GameObject("MuteAnimalsToggleRow", typeof(RectTransform));
            row.transform.SetParent(holder, false);
            var lay = CafeCanvasUI.AddHorizontalLayout(row, 8, false, false);
            lay.childAlignment = TextAnchor.MiddleLeft;
            var rowEl = row.AddComponent<LayoutElement>();
            rowEl.preferredHeight = 32;
            var label = GlassStyle.H3(row.transform, "Mute animals");
            label.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1;
            var (tog, toggle) = GlassKit.Toggle(row.transform, Pets.PetState.Muted,
                        on => Pets.PetState.Muted = on);
            muteAnimalsToggle = toggle;
            var togEl = tog.AddComponent<LayoutElement>();
            togEl.preferredWidth = 40;
            togEl.preferredHeight = 24;

            GlassStyle.Small(holder, "Pets stop saying \"Wuff!\" and the like in the chat. Only on your screen.");
        }

        // The toggle for showing the admin badge to others. Shown only to admins.
        private void BuildAdminBadgeRow(RectTransform parent)
        {
            var holder = new GameObject("AdminBadgeRow", typeof(RectTransform));
            adminBadgeRow = holder;
            holder.transform.SetParent(parent, false);
            CafeCanvasUI.AddVerticalLayout(holder, 0, 0, 0, 0, 4);

            var row = new GameObject("AdminBadgeToggleRow", typeof(RectTransform));
            row.transform.SetParent(holder.transform, false);
            var lay = CafeCanvasUI.AddHorizontalLayout(row, 8, false, false);
            lay.childAlignment = TextAnchor.MiddleLeft;
            var rowEl = row.AddComponent<LayoutElement>();
            rowEl.preferredHeight = 32;
            var label = GlassStyle.H3(row.transform, "Show admin badge");
            label.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1;
            var (tog, toggle) = GlassKit.Toggle(row.transform, true, _ => MarkDirty());
            adminBadgeToggle = toggle;
            var togEl = tog.AddComponent<LayoutElement>();
            togEl.preferredWidth = 40;
            togEl.preferredHeight = 24;

            GlassStyle.Small(holder.transform, "Other players see [Admin] next to your name.");
            holder.SetActive(false);
        }

        // Email preference. Anything that touches what reaches your inbox has to sit in front of
        // you, so this is a switch in settings even though the weekly email itself defaults to on.
        private void BuildMailRow(RectTransform parent)
        {
            mailRow = new GameObject("MailPrefRow", typeof(RectTransform));
            mailRow.transform.SetParent(parent, false);
            CafeCanvasUI.AddVerticalLayout(mailRow, 0, 0, 0, 0, 4);

            var row = new GameObject("MailPrefToggleRow", typeof(RectTransform));
            row.transform.SetParent(mailRow.transform, false);
            var lay = CafeCanvasUI.AddHorizontalLayout(row, 8, false, false);
            lay.childAlignment = TextAnchor.MiddleLeft;
            var rowEl = row.AddComponent<LayoutElement>();
            rowEl.preferredHeight = 32;
            var label = GlassStyle.H3(row.transform, "Emails about my rooms and news");
            label.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1;
            // The switch calls mail_pref_set at once, for example {"p_on":true} when turned on.
            // Without a Supabase client the change is neither sent nor reverted.
            var (tog, toggle) = GlassKit.Toggle(row.transform, true, on =>
            {
                if (mailRefreshing) return;
                var supa = SupabaseClient.Instance;
                if (supa == null) return;
                supa.CallBeanRpc("mail_pref_set", "{\"p_on\":" + (on ? "true" : "false") + "}",
                                 null, err =>
                {
                    Debug.LogWarning("[Mail] Could not save the email setting: " + err);
                    // Put it back rather than showing a choice that was never saved.
                    if (mailToggle != null)
                    {
                        mailRefreshing = true;
                        mailToggle.SetIsOnWithoutNotify(!on);
                        mailRefreshing = false;
                        FindFirstObjectByType<ToastNotificationUI>()?.ShowToast(
                            "!", "Not saved", "The email setting could not be saved. Please try again.",
                            new Color(0.85f, 0.35f, 0.3f));
                    }
                });
            });
            mailToggle = toggle;
            var togEl = tog.AddComponent<LayoutElement>();
            togEl.preferredWidth = 40;
            togEl.preferredHeight = 24;

            GlassStyle.Small(mailRow.transform,
                             "At most one email a week: how your rooms are doing, or a hello if you have been away. Every email also has a link to stop them.");
            // Hidden until RefreshMailRow gets a valid answer from the server.
            mailRow.SetActive(false);
        }

        // Only a plain "true" or "false" answer shows the row; anything else leaves it hidden.
        private void RefreshMailRow(SupabaseClient supa)
        {
            // The row is hidden first, so a failed read, a guest account or a missing client
            // leaves it hidden.
            if (mailRow == null) return;
            mailRow.SetActive(false);
            if (supa == null || supa.IsGuestAccount) return;
            supa.CallBeanRpc("mail_pref_get", "{}", json =>
            {
                // Drops the answer if the window closed while the call was running.
                if (!isOpen || mailRow == null) return;
                if (json != "true" && json != "false") return;
                mailRefreshing = true;
                mailToggle.SetIsOnWithoutNotify(json == "true");
                mailRefreshing = false;
                mailRow.SetActive(true);
            }, err => Debug.LogWarning("[Mail] Could not read the email setting: " + err));
        }

        // Consent toggle for the visitor statistics, hidden until RefreshStatisticsRow shows it.
        private void BuildStatisticsRow(RectTransform parent)
        {
            statsRow = new GameObject("StatisticsRow", typeof(RectTransform));
            statsRow.transform.SetParent(parent, false);
            CafeCanvasUI.AddVerticalLayout(statsRow, 0, 0, 0, 0, 4);

            var row = new GameObject("StatisticsToggleRow", typeof(RectTransform));
            row.transform.SetParent(statsRow.transform, false);
            var lay = CafeCanvasUI.AddHorizontalLayout(row, 8, false, false);
            lay.childAlignment = TextAnchor.MiddleLeft;
            var rowEl = row.AddComponent<LayoutElement>();
            rowEl.preferredHeight = 32;
            var label = GlassStyle.H3(row.transform, "Visitor statistics");
            label.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1;
            // Changes go straight to Analytics.SetConsent unless RefreshStatisticsRow is the one
            // setting the switch.
            var (tog, toggle) = GlassKit.Toggle(row.transform, false, on =>
            {
                if (statsRefreshing) return;
                Analytics.SetConsent(on);
            });
            statsToggle = toggle;
            var togEl = tog.AddComponent<LayoutElement>();
            togEl.preferredWidth = 40;
            togEl.preferredHeight = 24;
            GlassStyle.Small(statsRow.transform,
                             "Counts visits and which features get used. No ads, never sold.");
            statsRow.SetActive(false);
        }

        // Shown only when analytics is configured; the switch mirrors the stored consent.
        private void RefreshStatisticsRow()
        {
            if (statsRow == null) return;
            bool configured = Analytics.Configured;
            statsRow.SetActive(configured);
            if (!configured || statsToggle == null) return;
            statsRefreshing = true;
            // Plain isOn assignment fires the listener, which the statsRefreshing flag around it
            // silences.
            statsToggle.isOn = Analytics.Consented;
            statsRefreshing = false;
        }

        // Test seam over the live settings window's statistics toggle.
        //   { "value": "on" | "off" | "toggle" }
        // Returns the switch's state, the stored consent, the analytics page counts and the
        // toggle's screen rect.
        public static string StatisticsSwitchForTest(string value)
        {
            // Uses whichever SettingsUI instance is found first and returns an error object when
            // none exists or it has not been built.
            var sui = UnityEngine.Object.FindFirstObjectByType<SettingsUI>();
            if (sui == null || sui.statsToggle == null) return "{\"error\":\"no settings window\"}";

            // Mirror the same shown gate Open() applies.
            sui.RefreshStatisticsRow();
            // A hidden row is never changed; any value other than "on", "off" or "toggle" also
            // leaves the switch as it is.
            if (sui.statsRow.activeSelf)
            {
                if (value == "on") sui.statsToggle.isOn = true;
                else if (value == "off") sui.statsToggle.isOn = false;
                else if (value == "toggle") sui.statsToggle.isOn = !sui.statsToggle.isOn;
            }

            // The rect values are cast to int below, so they are truncated, not rounded.
            var r = PhoneLayout.ScreenRect(sui.statsToggle.GetComponent<RectTransform>());
            return "{\"shown\":" + (sui.statsRow.activeSelf ? "true" : "false")
                + ",\"switchOn\":" + (sui.statsToggle.isOn ? "true" : "false")
                + ",\"pageState\":\"" + (Analytics.Consented ? "yes" : "not yes") + "\""
                + ",\"configured\":" + (Analytics.Configured ? "true" : "false")
                + ",\"page\":" + Analytics.PageCountsJson()
                + ",\"x\":" + ((int)r.x) + ",\"y\":" + ((int)r.y)
                + ",\"w\":" + ((int)r.width) + ",\"h\":" + ((int)r.height)
                + "}";
        }

        // Drives the real mute switch. Returns the switch's own state and the flag it drives.
        //   { "value": "toggle" }
        public static string MuteAnimalsSwitchForTest(string value)
        {
            var sui = UnityEngine.Object.FindFirstObjectByType<SettingsUI>();
            if (sui == null || sui.muteAnimalsToggle == null)
                return "{\"error\":\"no settings window\"}";
            // Setting isOn fires the real listener, so Pets.PetState.Muted changes exactly as it
            // would from a click; any other value just reports the current state.
            if (value == "toggle") sui.muteAnimalsToggle.isOn = !sui.muteAnimalsToggle.isOn;
            return "{\"switchOn\":" + (sui.muteAnimalsToggle.isOn ? "true" : "false")
                + ",\"muted\":" + (Pets.PetState.Muted ? "true" : "false") + "}";
        }

        /// <summary>
        /// Single-line rows use KitInput and multi-line rows use InputField; heights are 40 or 72
        /// and the field limit is maxChars.
        /// </summary>
        private void AddFormRow(RectTransform parent, string label, out TMP_InputField field,
            int maxChars = 100, bool multiLine = false)
        {
            var row = GlassStyle.Field(parent, label);
            row.root.name = "Row_" + label;
            GameObject inputObj;
            TMP_InputField input;
            if (!multiLine)
            {
                var kit = GlassKit.KitInput(row.root, "", maxChars);
                inputObj = kit.Item1;
                input = kit.Item2;
            }
            else
            {
                var field2 = GlassKit.InputField(row.root, "", maxChars);
                inputObj = field2.Item1;
                input = field2.Item2;
            }
            var el = inputObj.GetOrAdd<LayoutElement>();
            el.minHeight = el.preferredHeight = multiLine ? 72 : 40;
            if (multiLine) input.lineType = TMP_InputField.LineType.MultiLineNewline;
            field = input;
        }

        /// <summary>
        /// Without a Supabase client nothing reloads. With a cached profile every field is filled
        /// from it; without one only the name, from UserName, and the status are set, and the other
        /// fields keep their earlier text.
        /// </summary>
        private void LoadFromProfile()
        {
            var supa = SupabaseClient.Instance;
            if (supa == null) return;
            var p = supa.CachedProfile;
            if (p != null)
            {
                nameInput.text = p.display_name ?? "";
                // Settled identity: once a real name is set, the name box is read-only.
                string identity = p.display_name ?? "";
                // Blank names, "Guest_" names such as "Guest_42" and the "New Dev" fallback stay
                // editable; any other name, for example "Ada", locks the field.
                bool settled = identity.Length > 0 && !identity.StartsWith("Guest_") && identity != "New Dev";
                nameInput.interactable = !settled;
                nameInput.readOnly = settled;
                if (settled) UITooltip.Attach(nameInput.gameObject, "Your name is final and cannot be changed.", false, false);
                // The status comes from local PlayerPrefs, not the profile.
                statusInput.text = PlayerPrefs.GetString("player_status", "");
                bioInput.text = p.bio ?? "";
                projectTitleInput.text = p.current_project_title ?? "";
                projectUrlInput.text = p.current_project_url ?? "";
                githubInput.text = p.github_url ?? "";
                twitterInput.text = p.twitter_url ?? "";
                websiteInput.text = p.website_url ?? "";
                skillsInput.text = p.skills ?? "";
                if (!string.IsNullOrEmpty(p.avatar_color)) avatarColor = p.avatar_color;
            }
            else
            {
                nameInput.text = supa.UserName ?? "";
                statusInput.text = PlayerPrefs.GetString("player_status", "");
            }
            // The chips, keeper settings, statistics and email rows each load or refresh on their
            // own; keeper and email answers arrive later through callbacks.
            FillOpenToChips(p);
            LoadRoomKeeperSettings();
            RefreshStatisticsRow();
            RefreshMailRow(supa);
            if (muteAnimalsToggle != null) muteAnimalsToggle.SetIsOnWithoutNotify(Pets.PetState.Muted);
            // The badge row is for admins only; account deletion is hidden for admins.
            if (adminBadgeRow != null) adminBadgeRow.SetActive(supa.IsAdmin);
            // Without a cached profile the badge switch shows as on.
            if (adminBadgeToggle != null) adminBadgeToggle.SetIsOnWithoutNotify(supa.CachedProfile == null || supa.CachedProfile.show_admin_badge);
            if (deleteAccountRows != null)
                foreach (var row in deleteAccountRows)
                    if (row != null) row.SetActive(!supa.IsAdmin);
            // Clears the dirty flag set by the text assignments above, so loading alone does not
            // start a save.
            isDirty = false;
        }

        // The Open to chips. A profile with no open_to leaves nothing chosen; SaveProfile sends
        // the chips only after the player has tapped one.
        private void FillOpenToChips(ProfileData p)
        {
            // Chips are torn down and rebuilt on every open so they match the latest profile.
            if (openToSection == null) return;
            // Guests have no profile to carry this, so the section stays away from them.
            openToSection.SetActive(!GuestGate.IsGuest);
            for (int i = openToRow.childCount - 1; i >= 0; i--)
            {
                var c = openToRow.GetChild(i);
                // Destroy takes effect only at the end of the frame, so each chip is unparented
                // first and WrapLayout below sees only the new chips.
                c.SetParent(null);
                Destroy(c.gameObject);
            }
            openToTags.Clear();
            openToSel.Clear();
            // A profile whose open_to is null leaves the selection empty and unknown, which
            // SaveProfile treats as "do not overwrite".
            openToKnown = p != null && p.open_to != null;
            if (openToKnown)
                foreach (var k in p.open_to) openToSel.Add(k);
            foreach (var kind in OpenTo.Kinds)
            {
                // Each kind gives its id in kind[0] and its shown text in kind[1]; a chip starts
                // on when its id is in the selection.
                var (tag, tImg, tLbl) = GlassKit.Tag(openToRow, kind[1], openToSel.Contains(kind[0]));
                tag.name = "OpenTo_" + kind[0];
                tImg.raycastTarget = true;
                var btn = tag.AddComponent<Button>();
                btn.targetGraphic = tImg;
                btn.transition = Selectable.Transition.None;
                openToTags[kind[0]] = (tImg, tLbl);
                btn.onClick.AddListener(() =>
                {
                    // Remove returns false when the id was not selected, so one line toggles it:
                    // "x" selected means removed, not selected means added.
                    if (!openToSel.Remove(kind[0])) openToSel.Add(kind[0]);
                    openToKnown = true;
                    GlassKit.SetTagOn(tImg, tLbl, openToSel.Contains(kind[0]));
                    MarkDirty();
                });
            }
            GlassKit.WrapLayout(openToRow, 372, 6, 6);
        }

        // Test seam: taps a chip through its real button click wiring.
        public void TapOpenToForTest(string kind)
        {
            // A null kind is looked up as an empty string; an unknown kind does nothing.
            if (openToTags.TryGetValue(kind ?? "", out var t))
                t.bg.GetComponent<Button>()?.onClick.Invoke();
        }

        // The current chip selection, normalized.
        public string[] OpenToSelection => OpenTo.Normalize(openToSel);

        private void LoadRoomKeeperSettings()
        {
            // Only the owner of the current room sees the keeper settings, and only once loaded.
            var gm = UnityEngine.Object.FindFirstObjectByType<GameManager>();
            // Eligible only when a room is loaded and the player owns it; otherwise the section
            // stays hidden and keeperSettingsLoaded stays false.
            bool eligible = gm != null && gm.CurrentRoomData != null && gm.IsCurrentRoomOwner();
            keeperSettingsLoaded = false;
            if (keeperSettingsRoot != null) keeperSettingsRoot.SetActive(false);
            if (!eligible) return;

            var room = gm.CurrentRoomData;
            SupabaseClient.Instance?.GetRoomKeeperSettings(room.id, settings =>
            {
                // Drops the answer if the window closed or the player moved to another room before
                // it arrived.
                if (!isOpen || gm.CurrentRoomData == null || gm.CurrentRoomData.id != room.id) return;
                // Setting isOn fires MarkDirty through the toggle listener, so the dirty flag, the
                // timer and the label are reset just after.
                keeperToggle.isOn = settings != null && settings.enabled;
                keeperFaqInput.SetTextWithoutNotify(settings?.faq ?? "");
                isDirty = false;
                saveTimer = 0;
                keeperSettingsLoaded = true;
                keeperSettingsRoot.SetActive(true);
                if (saveLabel != null) saveLabel.text = "All Saved";
            }, error => Debug.LogWarning("[RoomKeeper] Could not load settings: " + error));
        }

        /// <summary>
        /// Builds a full ProfileData from the fields and sends it to UpsertProfile. It then saves
        /// keeper settings if they were loaded, stores the status locally and clears the dirty
        /// state.
        /// </summary>
        private void SaveProfile()
        {
            var supa = SupabaseClient.Instance;
            if (supa == null) return;
            // Fields this window never edits are passed through from the cached profile.
            var p = new ProfileData
            {
                user_id = supa.UserId,
                display_name = nameInput.text.Trim().Length > 0 ? nameInput.text.Trim() : "New Dev",
                avatar_color = avatarColor,
                bio = bioInput.text,
                current_project_title = projectTitleInput.text,
                current_project_url = projectUrlInput.text,
                github_url = githubInput.text,
                twitter_url = twitterInput.text,
                website_url = websiteInput.text,
                skills = skillsInput.text,
                role = supa.CachedProfile?.role,
                open_for_work = supa.CachedProfile?.open_for_work,
                // Passed through unless the player has tapped a chip here.
                open_to = openToKnown ? OpenTo.Normalize(openToSel) : supa.CachedProfile?.open_to,
                // Only admins can turn the badge off.
                show_admin_badge = !supa.IsAdmin || adminBadgeToggle == null || adminBadgeToggle.isOn
            };
            // The name is applied locally before the upsert; previousName lets the error path undo
            // it.
            string previousName = supa.UserName;
            supa.SetUserName(p.display_name);
            // The cached badge flag is changed up front so the name tag reflects it before the
            // server answers.
            if (supa.CachedProfile != null && supa.CachedProfile.show_admin_badge != p.show_admin_badge)
            {
                supa.CachedProfile.show_admin_badge = p.show_admin_badge;
                FindFirstObjectByType<NorsaVia.Player.PlayerNameTag>()?.RefreshAdminBadge();
            }
            supa.UpsertProfile(p, () =>
            {
                Progression.AchievementStore.Poke();
                FindFirstObjectByType<NorsaVia.Player.PlayerNameTag>()?.RefreshAdminBadge();
            }, err =>
            {
                // Any error other than a disallowed-word answer is logged and marks the window
                // dirty again, so Update retries after SAVE_DELAY.
                if (err == null || !err.Contains("word that is not allowed"))
                {
                    Debug.LogWarning("[Settings] Could not save the profile: " + err);
                    MarkDirty();
                    return;
                }
                // A disallowed word is not retried: the old name comes back and the label says so
                // until the next edit.
                supa.SetUserName(previousName);
                FindFirstObjectByType<ToastNotificationUI>()?.ShowToast(
                    "!", "Name not saved", "That name contains a word that is not allowed. Please pick another.",
                    new Color(0.85f, 0.35f, 0.3f));
                if (saveLabel != null) saveLabel.text = "Name not saved";
            });
            var gm = FindFirstObjectByType<GameManager>();
            // The keeper settings go only when they loaded for this open and the player still owns
            // the current room.
            if (keeperSettingsLoaded && gm != null && gm.CurrentRoomData != null && gm.IsCurrentRoomOwner())
            {
                supa.SaveRoomKeeperSettings(gm.CurrentRoomData.id,
                    keeperToggle != null && keeperToggle.isOn,
                    keeperFaqInput != null ? keeperFaqInput.text : "", null,
                    error => Debug.LogWarning("[RoomKeeper] Could not save settings: " + error));
            }
            // The status is kept in PlayerPrefs on each save, which is where LoadFromProfile reads
            // it back.
            PlayerPrefs.SetString("player_status", statusInput.text);
            isDirty = false;
            if (saveLabel != null) saveLabel.text = "All Saved";
        }
    }
}
