using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System;
using System.Globalization;
using System.Linq;
using NorsaVia.Character;
using NorsaVia.Network;
using NorsaVia.Player;
using NorsaVia.Room;

namespace NorsaVia.UI
{
    /// <summary>
    /// Player/bot card in the glass kit style: glass panel, close X header,
    /// avatar, name, muted subtitle, a "Go to a room" pill and an action
    /// footer — friend/message/wave/report for other players, "Order a
    /// coffee" for bots.
    /// </summary>
    public class PlayerInfoCardUI : MonoBehaviour
    {
        private bool isOpen = false;
        private CanvasGroup canvasGroup;
        private RectTransform panelRt;
        private string targetUserId;
        private string targetName;

        private GameObject headerGo;
        private TextMeshProUGUI nameLabel;
        private TextMeshProUGUI bioLabel;
        private TextMeshProUGUI statusLabel;
        private GameObject botTagGo;
        private GameObject avatarGo;
        private GameObject statRowGo;       // hidden for bots
        private GameObject actionRowGo;     // column holding the footer (+ the profile line on player cards)
        private TextMeshProUGUI followLabel;
        private Button followBtn;

        private Where where = Where.Unknown;
        private string whereRoomId;
        private string whereRoomName;
        private string lastSeenIso;
        private GameObject joinGapGo;       // top spacing, toggled with joinRowGo
        private GameObject joinRowGo;
        private TextMeshProUGUI joinLabel;

        private float nextFriendLabelRefresh;

        public const float BioLineSpacing = 24f;
        public static readonly Vector4 BioMargin = new Vector4(0f, 1.6200001f, 0f, 1.6200001f);

        /// <summary>
        /// Layout slots — the actions column holds only the buttons now (the
        /// stats/achievements each earned a room under "About"), and every
        /// gap is an explicit single-purpose spacer, so no reserved row can
        /// ever orphan a spacing (like the old 36pt gap under the stats
        /// when a bot hid its stat row).
        /// </summary>
        private GameObject bodyGo;

        private GameObject bioGapGo;
        private GameObject openToGapGo;
        private RectTransform openToRow;
        private GameObject statGapGo;
        private GameObject regularGapGo;
        private GameObject regularRowGo;
        private GameObject achGapGo;
        private GameObject achHolderGo;

        /// <summary>"Achievements" further into someone's wall — the same
        /// read-only page the top bar's own Achievements page has.</summary>
        private AchievementsUI.OtherPage achPage;

        private bool onAchPage;

        private Image avatarImg;
        private static Sprite avatarPlayerSprite;
        private static Sprite avatarBotSprite;

        public bool IsOpen => isOpen;

        private void Start()
        {
            BuildUI();
            canvasGroup.alpha = 0f;
            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;
            // ESC closes the topmost open menu (one registration funnels all
            // inputs); see UIMenuManager.
            UIMenuManager.Register("player-info", () => isOpen, () => Close(), (RectTransform)transform);
        }

        private void Fade(float target)
        {
            if (canvasGroup == null) return;
            if (!Application.isPlaying) { canvasGroup.alpha = target; return; }
            StartCoroutine(target > 0.5f
                ? CafeCanvasUI.FadeIn(canvasGroup, 0.12f)
                : CafeCanvasUI.FadeOut(canvasGroup, 0.1f));
        }

        public void ShowFor(string userId, string displayName)
        {
            if (string.IsNullOrEmpty(userId)) return;
            UIMenuManager.CloseOthers("player-info");
            CloseAchievementsPage();
            targetUserId = userId;
            targetName = displayName;
            isOpen = true;
            canvasGroup.interactable = true;
            canvasGroup.blocksRaycasts = true;
            Populate();
            Fade(1f);
        }

        public void Close()
        {
            CloseAchievementsPage();
            isOpen = false;
            targetUserId = null;
            if (canvasGroup == null) return;
            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;
            Fade(0f);
        }

        /// <summary>How the player relates to the room the card is open in.</summary>
        public enum Where { Unknown, SameRoom, OtherRoom, Offline }

        /// <summary>Room state — for tests and the debug menu.</summary>
        public Where CurrentWhere => where;
        /// <summary>Text on the card's "Join <room>" row; empty when hidden.</summary>
        public string JoinLabelText => joinRowGo != null && joinRowGo.activeSelf && joinLabel != null ? joinLabel.text : "";
        /// <summary>Whether the "Wave" action is on the card right now.</summary>
        public bool HasWaveButton => actionRowGo != null && actionRowGo.transform.Find("WaveBtn") != null;

        /// <summary>Activates a named action button like a tap would (tests and the debug menu). False if absent.</summary>
        public bool TapForTest(string buttonName)
        {
            if (panelRt == null) return false;
            foreach (Button b in panelRt.GetComponentsInChildren<Button>(false))
            {
                if (b.name == buttonName && b.interactable)
                {
                    b.onClick.Invoke();
                    return true;
                }
            }
            return false;
        }

        /// <summary>Opens the card's Achievements page (the kit's star tap) — for tests and the debug menu.</summary>
        public void OpenAchievementsForTest() => OpenAchievementsPage();
        /// <summary>The achievements page the card further opens — for tests and the debug menu.</summary>
        public AchievementsUI.OtherPage AchPage => achPage;
        /// <summary>Text on the status subtitle — for tests and the debug menu.</summary>
        public string StatusText => statusLabel != null ? statusLabel.text : "";

        private void Update()
        {
            if (isOpen && Time.unscaledTime >= nextFriendLabelRefresh)
            {
                nextFriendLabelRefresh = Time.unscaledTime + 1f;
                UpdateFollowLabel();
            }

            if (isOpen && Input.GetKeyDown(KeyCode.Escape))
                Close();
        }

        private void BuildUI()
        {
            CafeCanvasUI.StretchFill(GetComponent<RectTransform>());
            canvasGroup = gameObject.AddComponent<CanvasGroup>();

            var (panel, _, panelRectLocal) = GlassKit.Panel(transform, "PlayerInfoCard", 272f, 252f);
            CafeCanvasUI.DockBottomRight(panelRectLocal, 272f, 252f);
            panelRt = panelRectLocal;

            var (header, _) = GlassKit.Header(panel, "Player", () => Close());
            headerGo = header;
            CafeCanvasUI.MakeDraggable(header, panelRt, "ui_pos_player_info");

            var (body, actions) = GlassKit.CardBodyAndFooter(panel);
            bodyGo = body;
            actionRowGo = actions;

            // who strip: avatar placeholder (the mock's character render) + name / BOT tag column
            var who = new GameObject("Who", typeof(RectTransform));
            who.transform.SetParent(bodyGo.transform, false);
            var whoEl = who.AddComponent<LayoutElement>();
            whoEl.minHeight = 52f;
            whoEl.preferredHeight = 52f;
            var whoH = who.AddComponent<HorizontalLayoutGroup>();
            whoH.spacing = 12f;
            whoH.childAlignment = TextAnchor.MiddleLeft;
            whoH.childControlWidth = true;
            whoH.childControlHeight = true;
            whoH.childForceExpandWidth = false;
            whoH.childForceExpandHeight = false;

            var avatar = new GameObject("Avatar", typeof(RectTransform));
            avatar.transform.SetParent(who.transform, false);
            avatarImg = avatar.AddComponent<Image>();
            avatarImg.type = Image.Type.Sliced;
            avatarImg.raycastTarget = false;
            var avatarEl = avatar.AddComponent<LayoutElement>();
            avatarEl.minWidth = avatarEl.preferredWidth = 52f;
            avatarEl.minHeight = avatarEl.preferredHeight = 52f;
            avatarGo = avatar;

            var text = new GameObject("TextCol", typeof(RectTransform));
            text.transform.SetParent(who.transform, false);
            var col = text.AddComponent<LayoutElement>();
            col.flexibleWidth = 1f;
            var colLayout = text.AddComponent<VerticalLayoutGroup>();
            colLayout.spacing = 4f;
            colLayout.childControlWidth = true;
            colLayout.childControlHeight = true;
            colLayout.childForceExpandWidth = true;
            colLayout.childForceExpandHeight = false;

            var nameRow = new GameObject("NameRow", typeof(RectTransform));
            nameRow.transform.SetParent(text.transform, false);
            var nameRowH = nameRow.AddComponent<HorizontalLayoutGroup>();
            nameRowH.spacing = 8f;
            nameRowH.childAlignment = TextAnchor.MiddleLeft;
            nameRowH.childControlWidth = true;
            nameRowH.childControlHeight = true;
            nameRowH.childForceExpandWidth = false;
            nameRowH.childForceExpandHeight = false;

            nameLabel = GlassStyle.Text(nameRow.transform, "", GlassStyle.Role.H2);
            nameLabel.textWrappingMode = TextWrappingModes.NoWrap;
            nameLabel.overflowMode = TextOverflowModes.Ellipsis;
            // pin the label's width to 0 so the name (and the BOT badge) are
            // governed *solely* by the text, not by the label's own sizing hints
            // — without this a leftover minWidth let the name fill the whole row,
            // stranding the badge on the far right edge of the card
            nameLabel.gameObject.AddComponent<LayoutElement>().flexibleWidth = 0f;

            // BOT badge sits right after the name — the mock's bot chip
            // (amber pill), shown for bots only
            botTagGo = BuildBotTag(nameRow.transform);
            botTagGo.SetActive(false);

            statusLabel = GlassStyle.Text(text.transform, "", GlassStyle.Role.Small);
            statusLabel.textWrappingMode = TextWrappingModes.NoWrap;
            statusLabel.overflowMode = TextOverflowModes.Ellipsis;

            // "Go to a room" owns its row so the button can grow to fit its label
            joinGapGo = GlassKit.Spacer(bodyGo.transform, 10f);
            var (goToRow, _, goToText) = GlassKit.PrimaryButton(
                bodyGo.transform, "Go to a room", () => OnGoToRoom());
            goToRow.name = "GoToRoomBtn";
            var goToEl = goToRow.AddComponent<LayoutElement>();
            goToEl.preferredHeight = goToEl.minHeight = 36f;
            goToText.enableAutoSizing = true;
            goToText.fontSizeMax = goToText.fontSize;
            goToText.fontSizeMin = 9f;
            joinRowGo = goToRow;
            joinLabel = goToText;
            joinGapGo.SetActive(false);
            joinRowGo.SetActive(false);

            // bio block (bots show their interaction note here)
            bioGapGo = GlassKit.Spacer(bodyGo.transform, 12f);
            bioLabel = GlassStyle.Text(bodyGo.transform, "", GlassStyle.Role.Body,
                GlassKit.Bio);
            bioLabel.textWrappingMode = TextWrappingModes.Normal;
            bioLabel.lineSpacing = BioLineSpacing;
            bioLabel.margin = BioMargin;
            bioLabel.gameObject.SetActive(false);
            bioGapGo.SetActive(false);

            var openGap = GlassKit.Spacer(bodyGo.transform, 10f);
            openToRow = GlassKit.WrapRow(bodyGo.transform, "OpenToChips");
            openToGapGo = openGap;
            openToGapGo.SetActive(false);
            openToRow.gameObject.SetActive(false);

            statGapGo = GlassKit.Spacer(bodyGo.transform, 12f);

            statRowGo = new GameObject("StatRow", typeof(RectTransform));
            statRowGo.transform.SetParent(bodyGo.transform, false);
            var srLayoutEl = statRowGo.AddComponent<LayoutElement>();
            srLayoutEl.minHeight = srLayoutEl.preferredHeight = 55f;
            CafeCanvasUI.AddHorizontalLayout(statRowGo, 6f);

            var stats = new[] { ("Friends", "14"), ("Visits", "230"), ("Saves", "9") };
            foreach (var (label, value) in stats)
            {
                var s = GlassKit.StatBox(statRowGo.transform, label, value);
                var sEl = s.Item1.AddComponent<LayoutElement>();
                sEl.preferredHeight = 55f;
                sEl.flexibleWidth = 1f;
            }

            // "regular" chips (own spacer + holder: the shared stat spacer is
            // a no-op once a bot hides the stat row)
            regularGapGo = GlassKit.Spacer(bodyGo.transform, 12f);
            regularRowGo = new GameObject("RegularRow", typeof(RectTransform));
            regularRowGo.transform.SetParent(bodyGo.transform, false);
            regularRowGo.AddComponent<LayoutElement>().minHeight = 22f;
            var chipRow = CafeCanvasUI.AddHorizontalLayout(regularRowGo, 6f, false, false);
            chipRow.childControlWidth = false;
            chipRow.childControlHeight = true;
            chipRow.childAlignment = TextAnchor.MiddleLeft;
            regularRowGo.SetActive(false);

            // the profile's achievement badges — their own spacer + holder:
            // the shared stat spacer is a no-op once a bot hides the stat row
            achGapGo = GlassKit.Spacer(bodyGo.transform, 12f);
            achHolderGo = new GameObject("AchievementsHolder", typeof(RectTransform));
            achHolderGo.transform.SetParent(bodyGo.transform, false);
            // compact holder: the achievements line below the regulars
            CafeCanvasUI.AddVerticalLayout(achHolderGo, 0f, 0f, 0f, 0f, 0f);

            // "Achievements →" further into the wall — a sub-page, built once
            achPage = AchievementsUI.OtherPage.Create(panel.transform, CloseAchievementsPage);
        }

        private void OpenAchievementsPage()
        {
            if (achPage == null || string.IsNullOrEmpty(targetUserId) || IsBot(targetUserId)) return;
            onAchPage = true;
            // read-only checklist in the card's place (its own scroll holder);
            // the action column stays hidden while the page is up
            bodyGo.transform.parent.gameObject.SetActive(false);
            achPage.Show(targetUserId);
            panelRt.sizeDelta = new Vector2(panelRt.sizeDelta.x, 440f);  // fill the page
        }

        private void CloseAchievementsPage()
        {
            if (!onAchPage) return;
            onAchPage = false;
            if (achPage != null) achPage.Hide();
            bodyGo.transform.parent.gameObject.SetActive(true);
            FitToContent();
        }

        private static Sprite AvatarSprite(bool bot)
        {
            if (bot && avatarBotSprite != null) return avatarBotSprite;
            if (!bot && avatarPlayerSprite != null) return avatarPlayerSprite;

            // player = green; bot = the warm neutral the mock cards use for NPCs
            string key = bot ? "kit.avatarBot" : "kit.avatarPlayer";
            var sprite = CafeCanvasUI.GetOrCreateSprite(key,
                CafeUI.RoundedRectWithBorder(key, CafeUI.SR(52), CafeUI.SR(52), CafeUI.SR(16),
                    bot ? GlassKit.FromHex(244, 238, 230, 1f) : GlassKit.FromHex(111, 207, 151, 1f),
                    bot ? GlassKit.FromHex(184, 162, 138, 1f) : GlassKit.FromHex(43, 122, 90, 1f),
                    Color.clear, 0, 1f),
                new Vector4(CafeUI.SR(16), CafeUI.SR(16), CafeUI.SR(16), CafeUI.SR(16)));
            if (bot) avatarBotSprite = sprite;
            else avatarPlayerSprite = sprite;
            return sprite;
        }

        /// <summary>
        /// Inline amber "BOT" pill from the kit: sized to its label — the width
        /// is the pre-measured label plus its 10pt side padding.
        /// </summary>
        private static GameObject BuildBotTag(Transform parent)
        {
            var tag = new GameObject("BotTag", typeof(RectTransform));
            tag.transform.SetParent(parent, false);
            var bg = tag.AddComponent<Image>();
            bg.sprite = GlassKit.AmberTagSprite;
            bg.type = Image.Type.Sliced;
            bg.raycastTarget = false;

            var label = GlassKit.Label(tag.transform, "BOT", 10.5f, GlassKit.AmberHover, GlassKit.Weight.SemiBold);
            label.alignment = TextAlignmentOptions.Center;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            float textW = Mathf.Ceil(label.GetPreferredValues("BOT").x);
            CafeCanvasUI.StretchFill(label.rectTransform);

            var badgeEl = tag.AddComponent<LayoutElement>();
            badgeEl.minWidth = badgeEl.preferredWidth = textW + 20f;  // 10pt pad each side
            badgeEl.minHeight = badgeEl.preferredHeight = 20f;
            return tag;
        }

        private static bool IsBot(string userId)
        {
            return !string.IsNullOrEmpty(userId) && userId.StartsWith("npc-");
        }

        private void Populate()
        {
            if (string.IsNullOrEmpty(targetUserId)) return;
            bool bot = IsBot(targetUserId);

            if (headerGo != null)
            {
                var headerLabel = headerGo.GetComponentInChildren<TextMeshProUGUI>();
                if (headerLabel != null) headerLabel.text = bot ? "BOT" : "PLAYER";
            }

            if (nameLabel != null)
                nameLabel.text = !string.IsNullOrEmpty(targetName) ? targetName : "Guest";

            if (botTagGo != null) botTagGo.SetActive(bot);

            if (avatarImg != null)
            {
                avatarImg.type = Image.Type.Sliced;
                avatarImg.sprite = AvatarSprite(bot);
            }

            // Open-to chips ("where I talk easiest") — cleared here, filled
            // from the profile once it arrives (bots have none).
            ShowOpenTo(null);

            if (statRowGo != null) statRowGo.SetActive(!bot);
            if (statGapGo != null) statGapGo.SetActive(!bot);

            // room state is reset on every open, so switching from a player's
            // card never leaves the card pointing at that player's room
            where = Where.Unknown;
            whereRoomId = whereRoomName = null;
            lastSeenIso = null;
            if (joinRowGo != null)
            {
                joinRowGo.SetActive(false);
                joinGapGo.SetActive(false);
            }
            if (statusLabel != null) statusLabel.text = bot ? "Barista · Cozy Corner" : "";

            // regulars chips — populating them may resize the card
            PopulateRegularRooms(bot);

            // achievement badges (player cards only)
            PopulateAchievements(bot);

            // bots show a fixed interaction note in the bio area
            if (bioLabel != null)
            {
                bioLabel.gameObject.SetActive(bot);
                if (bioGapGo != null) bioGapGo.SetActive(bot);
                if (bot) bioLabel.text = "Talk to me in the room. I know the menu, the rooms and who is hosting right now.";
            }

            // player cards: the profile row fills in name, avatar, last seen,
            // bio and open-to chips once it arrives
            var supa = SupabaseClient.Instance;
            if (!bot && supa != null && supabaseConfigured(supa))
            {
                string uid = targetUserId;
                supa.GetProfile(uid, profile =>
                {
                    if (targetUserId == uid && nameLabel != null && string.IsNullOrEmpty(targetName)
                        && !string.IsNullOrEmpty(profile?.display_name))
                    {
                        targetName = profile.display_name;
                        nameLabel.text = profile.display_name;
                    }
                    if (targetUserId == uid && avatarImg != null)
                        AvatarPortrait.Apply(avatarImg, profile?.outfit, this);
                    // last seen lives on the profile row (written by the
                    // presence loop) — applied now and after a room fetch
                    if (targetUserId == uid) { lastSeenIso = profile?.last_seen_at; ApplyWhere(); }
                    // player_profiles.bio; the bio area stays hidden without one
                    if (targetUserId == uid && bioLabel != null)
                    {
                        bool haveBio = !string.IsNullOrEmpty(profile?.bio);
                        bioLabel.gameObject.SetActive(haveBio);
                        if (bioGapGo != null) bioGapGo.SetActive(haveBio);
                        if (haveBio) bioLabel.text = profile.bio;
                        FitToContent();
                    }
                    if (targetUserId == uid) ShowOpenTo(profile?.open_to);
                });
            }

            // action footer rebuild: bots get "Order a coffee";
            // everyone else gets the presence-gated follow/DM/report set.
            for (int i = actionRowGo.transform.childCount - 1; i >= 0; i--)
            {
                var child = actionRowGo.transform.GetChild(i);
                if (child.name == "Line") continue;  // the profile divider stays
                child.SetParent(null);
                Destroy(child.gameObject);
            }

            if (bot)
            {
                var (row, _, rowText) = GlassKit.PrimaryButton(actionRowGo.transform,
                    "Order a coffee", () => OnOrderCoffee());
                var rowEl = row.AddComponent<LayoutElement>();
                rowEl.flexibleWidth = 1f;
                rowEl.preferredHeight = 36f;
                GlassKit.ButtonIcon(row, rowText, "kit-coffee", GlassKit.Ink);

                var (_, msgBtn) = GlassKit.SquareButton(actionRowGo.transform, "kit-msg",
                    null, "Bots can't receive messages", dark: true);
                msgBtn.interactable = false;
            }
            else
            {
                BuildPlayerFooter();
                ResolveWhere();
            }

            FitToContent();
        }

        /// <summary>
        /// Player-card action row: "Add friend" (neutral pill with the kit's
        /// plus glyph) then the square message / wave / report buttons.
        /// </summary>
        private void BuildPlayerFooter()
        {
            for (int i = actionRowGo.transform.childCount - 1; i >= 0; i--)
            {
                var child = actionRowGo.transform.GetChild(i);
                if (child.name == "Line") continue;
                child.SetParent(null);
                Destroy(child.gameObject);
            }
            followIconImg = null;

            var (go, btn, labelTMP) = GlassKit.PrimaryButton(actionRowGo.transform,
                "Add friend", () => OnFollowClick());
            var rowEl = go.AddComponent<LayoutElement>();
            rowEl.flexibleWidth = 1f;
            rowEl.preferredHeight = 36f;
            followBtn = btn;
            followLabel = labelTMP;
            followGoRef = go;
            UpdateFollowLabel();

            // messages need a registered account; waves and reports stay open to guests
            if (!GuestGate.IsGuest)
            {
                var (msgGo, _) = GlassKit.SquareButton(actionRowGo.transform, "kit-msg",
                    () => OnDM(), "Send a message", dark: true);
                msgGo.name = "MessageBtn";
            }

            // a visible way to greet someone, same room only (the receiver
            // must be visible here: that is what makes a wave meaningful)
            if (where == Where.SameRoom)
            {
                var (waveGo, _) = GlassKit.SquareButton(actionRowGo.transform,
                    "kit-smile", () => OnWave(), "Wave", dark: true);
                waveGo.name = "WaveBtn";
            }

            var (reportGo, _) = GlassKit.SquareButton(actionRowGo.transform, "kit-flag",
                () => OnReport(), "Report this player", dark: true);
        }

        /// <summary>Multiplayer fact first (avatar = same room), presence fallback otherwise.</summary>
        private void ResolveWhere()
        {
            string uid = targetUserId;
            var mm = UnityEngine.Object.FindFirstObjectByType<MultiplayerManager>();
            if (mm != null && mm.FindCharacter(uid) != null)
            {
                SetWhere(Where.SameRoom, null, null);
                return;
            }
            var supa = SupabaseClient.Instance;
            if (supa == null || !supa.IsConfigured)
            {
                ApplyWhere();
                return;
            }
            supa.GetPresenceOf(uid, row =>
            {
                if (targetUserId != uid) return;
                if (row == null) { SetWhere(Where.Offline, null, null); return; }
                var gmNow = UnityEngine.Object.FindFirstObjectByType<GameManager>();
                string here = gmNow != null && gmNow.CurrentRoomData != null ? gmNow.CurrentRoomData.id : null;
                if (row.room_id == here) { SetWhere(Where.SameRoom, null, null); return; }
                supa.GetRoomById(row.room_id,
                    room => { if (targetUserId == uid) SetWhere(Where.OtherRoom, row.room_id, room != null ? room.name : null); },
                    _ => { if (targetUserId == uid) SetWhere(Where.OtherRoom, row.room_id, null); });
            }, _ => { if (targetUserId == uid) ApplyWhere(); });
        }

        public void SetWhere(Where w, string roomId, string roomName)
        {
            // rebuild only when the footer shape changes (SameRoom adds the wave
            // button): rebuilding on every call reallocated the actions column each fetch
            bool shape = (w == Where.SameRoom) != (where == Where.SameRoom);
            where = w; whereRoomId = roomId; whereRoomName = roomName;
            if (shape && !IsBot(targetUserId ?? "")) BuildPlayerFooter();
            ApplyWhere();
        }

        private void ApplyWhere()
        {
            if (string.IsNullOrEmpty(targetUserId) || IsBot(targetUserId)) return;
            bool haveRoom = where == Where.OtherRoom && !string.IsNullOrEmpty(whereRoomId) && !string.IsNullOrEmpty(whereRoomName);

            if (joinRowGo != null)
            {
                joinRowGo.SetActive(haveRoom);
                joinGapGo.SetActive(haveRoom);
            }
            if (haveRoom && joinLabel != null) joinLabel.text = "Go to " + whereRoomName;

            if (statusLabel != null)
            {
                switch (where)
                {
                    case Where.SameRoom: statusLabel.text = "Just hanging around the cafe"; break;
                    case Where.OtherRoom: statusLabel.text = haveRoom ? "In " + whereRoomName : "In another room"; break;
                    case Where.Offline:
                        statusLabel.text = LastSeenText(lastSeenIso, DateTime.UtcNow);
                        break;
                    default: statusLabel.text = ""; break;
                }
            }
            FitToContent();
        }

        /// <summary>Turns profiles.last_seen_at into the card's offline subtitle.
        /// Pure; unparseable or missing timestamps fall back to plain "Offline".</summary>
        public static string LastSeenText(string iso, DateTime utcNow)
        {
            if (!DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var seen))
                return "Offline";
            TimeSpan ago = utcNow - seen.UtcDateTime;
            if (ago.TotalMinutes < 5) return "Last seen a moment ago";
            if (ago.TotalHours < 1) return "Last seen " + (int)ago.TotalMinutes + " minutes ago";
            if (ago.TotalHours < 2) return "Last seen an hour ago";
            if (ago.TotalHours < 24) return "Last seen " + (int)ago.TotalHours + " hours ago";
            if (ago.TotalDays < 2) return "Last seen yesterday";
            if (ago.TotalDays < 60) return "Last seen " + (int)ago.TotalDays + " days ago";
            return "Last seen a while ago";
        }

        private void OnGoToRoom()
        {
            if (string.IsNullOrEmpty(whereRoomId)) return;
            string roomId = whereRoomId;
            var supa = SupabaseClient.Instance;
            var gm = UnityEngine.Object.FindFirstObjectByType<GameManager>();
            if (supa == null || gm == null) return;
            Close();
            supa.GetRoomById(roomId, room => { if (room != null) gm.JoinRoom(room); });
        }

        /// <summary>The card's read-only achievements holder — its own
        /// spacer + holder (the shared stat spacer is a no-op once a bot
        /// hides the stat row).</summary>
        private void PopulateAchievements(bool bot)
        {
            if (achHolderGo == null) return;
            for (int i = achHolderGo.transform.childCount - 1; i >= 0; i--)
            {
                var child = achHolderGo.transform.GetChild(i);
                child.SetParent(null);
                Destroy(child.gameObject);
            }
            if (achGapGo != null) achGapGo.SetActive(!bot);
            achHolderGo.SetActive(!bot);
            // the badge line refits the card once its content lands
            if (!bot) AchievementsUI.BuildProfileLine(achHolderGo.transform, targetUserId, () => { if (isOpen) FitToContent(); }, OpenAchievementsPage);
        }

        /// <summary>Regular chips: up to three rooms this user is a regular of.
        /// The row and its spacing stay hidden when there are none.</summary>
        private void PopulateRegularRooms(bool bot)
        {
            if (regularRowGo == null) return;
            if (regularGapGo != null) regularGapGo.SetActive(false);
            for (int i = regularRowGo.transform.childCount - 1; i >= 0; i--)
                Destroy(regularRowGo.transform.GetChild(i).gameObject);
            regularRowGo.SetActive(false);
            if (bot || string.IsNullOrEmpty(targetUserId)) return;
            var supa = SupabaseClient.Instance;
            if (supa == null || !supa.IsConfigured) return;
            string uid = targetUserId;
            supa.GetUserRegularRooms(uid, rooms =>
            {
                if (targetUserId != uid || regularRowGo == null) return;
                int shown = 0;
                if (rooms != null)
                    foreach (var room in rooms)
                    {
                        if (shown >= 3) break;
                        if (room == null || string.IsNullOrWhiteSpace(room.room_name)) continue;
                        if (!regularRowGo.activeSelf)
                        {
                            regularRowGo.SetActive(true);
                            if (regularGapGo != null) regularGapGo.SetActive(true);
                        }
                        GlassKit.TagPill(regularRowGo.transform, "Regular at " + room.room_name);
                        shown++;
                    }
                if (shown > 0) FitToContent();
            });
        }

        /// <summary>
        /// Read-only chips under the bio: the "where I talk easiest" picks the
        /// profile editor saved (player_profiles.open_to). Hidden — along with
        /// its spacing — when there is nothing to show or the picks don't read.
        /// </summary>
        private void ShowOpenTo(string[] kinds)
        {
            if (openToRow == null) return;
            for (int i = openToRow.childCount - 1; i >= 0; i--)
            {
                var child = openToRow.GetChild(i);
                child.SetParent(null);
                Destroy(child.gameObject);
            }
            var shown = OpenTo.Normalize(kinds);
            bool have = shown != null && shown.Length > 0;
            openToRow.gameObject.SetActive(have);
            if (openToGapGo != null) openToGapGo.SetActive(have);
            if (!have) { FitToContent(); return; }
            foreach (string kind in shown)
            {
                var (tag, _, _) = GlassKit.Tag(
                    openToRow,
                    OpenTo.Label(kind),
                    selected: true,
                    height: BioLineSpacing,
                    hPad: 12f,
                    fontSize: 10f);
                tag.name = "OpenTo_" + kind;
            }
            GlassKit.WrapLayout(openToRow, 238f, 6f, 6f);
            FitToContent();
        }

        private void FitToContent()
        {
            if (panelRt == null || bodyGo == null || onAchPage) return;   // page keeps its own size
            GlassKit.FitCard(panelRt, bodyGo);
        }

        private static bool supabaseConfigured(SupabaseClient supa)
        {
            return supa.IsConfigured;
        }

        private static void GrayOut(Button btn, TextMeshProUGUI label)
        {
            if (btn != null) btn.interactable = false;
            if (label != null)
                label.color = new Color(
                    GlassKit.Muted.r,
                    GlassKit.Muted.g,
                    GlassKit.Muted.b,
                    0.45f);
        }

        /// <summary>Friendship state shows through the Follow button label.</summary>
        private void UpdateFollowLabel()
        {
            if (followLabel == null) return;

            // guests cannot add friends, so the button invites them to register
            if (GuestGate.IsGuest)
            {
                // the longer copy refits its label instead of clipping
                if (!followLabel.enableAutoSizing)
                {
                    followLabel.fontSizeMax = followLabel.fontSize;
                    followLabel.fontSizeMin = 9f;
                    followLabel.enableAutoSizing = true;
                }
                SetFollowText(PhoneLayout.Compact ? "Register" : "Register for free");
                return;
            }
            var friends = FriendsManager.Instance;
            if (friends == null || string.IsNullOrEmpty(targetUserId))
            {
                SetFollowText("Add friend");
                return;
            }

            string state = friends.GetFriendshipStatus(targetUserId);
            switch (state)
            {
                case "accepted": SetFollowText("Friends"); break;
                case "pending_sent": SetFollowText("Pending"); break;
                case "pending_received": SetFollowText("Accept"); break;
                default: SetFollowText("Add friend"); break;
            }
        }

        private Image followIconImg;

        /// <summary>
        /// Sets the Follow button text. The kit's neutral "Add friend" pill
        /// carries a plus glyph before its label; the glyph only sits beside
        /// that action, so the other states drop it.
        /// </summary>
        private void SetFollowText(string text)
        {
            followLabel.text = text;
            if (followGoRef == null) return;

            if (followIconImg != null)
                Destroy(followIconImg.gameObject);
            followIconImg = null;

            if (text == "Add friend")
                followIconImg = GlassKit.ButtonIcon(followGoRef, followLabel, "kit-plus", GlassKit.Ink);
            else
            {
                CafeCanvasUI.StretchFill(followLabel.rectTransform);
                followLabel.rectTransform.offsetMin = new Vector2(12f, 2f);
                followLabel.rectTransform.offsetMax = new Vector2(-12f, -2f);
            }
        }

        /// <summary>The follow button's root object, kept for the glyph rebuild above.</summary>
        private GameObject followGoRef;

        private void OnFollowClick()
        {
            if (string.IsNullOrEmpty(targetUserId)) return;
            // add-friend needs a registered account — guests get the register
            // prompt, and the button keeps its "Register" label
            if (GuestGate.Block("add friends and trade")) return;

            var friends = FriendsManager.Instance;
            if (friends == null) return;

            string state = friends.GetFriendshipStatus(targetUserId);
            if (state == "none")
            {
                friends.SendRequest(targetUserId, () => UpdateFollowLabel());
                if (followLabel != null) SetFollowText("Pending");
            }
            else if (state == "pending_received")
            {
                var row = friends.GetFriendshipRow(targetUserId);
                if (row != null)
                {
                    friends.AcceptRequest(row.id, () => UpdateFollowLabel());
                    if (followLabel != null) SetFollowText("Friends");
                }
            }
        }

        private void OnWave()
        {
            if (string.IsNullOrEmpty(targetUserId)) return;
            var supa = SupabaseClient.Instance;
            if (supa == null) return;
            var mm = UnityEngine.Object.FindFirstObjectByType<MultiplayerManager>();
            if (mm == null) return;
            var localPlayer = UnityEngine.Object.FindFirstObjectByType<PlayerController>();
            Vector3 here = localPlayer != null ? localPlayer.transform.position : Vector3.zero;
            // chat is the network message channel, and "[wave]<id>" targets one person
            mm.SendChatMessage("[wave]" + targetUserId, here);
            // perform this client's own wave right away instead of waiting
            // for the server broadcast to come back
            CharacterActs.Perform(
                localPlayer != null ? localPlayer.GetComponent<Character3DDirect>() : null,
                "wave");
            var chat = UnityEngine.Object.FindFirstObjectByType<NorsaVia.Chat.ChatManager>();
            chat?.CreateBubble(supa.UserName, "waves at " + (targetName ?? "someone"), here, false, false);
            Close();
        }
        private void OnDM()
        {
            if (string.IsNullOrEmpty(targetUserId)) return;
            if (!MessageGate.Check(targetUserId, targetName)) return;
            var friendsUI = UnityEngine.Object.FindFirstObjectByType<FriendsUI>();
            if (friendsUI == null) return;
            string uid = targetUserId;
            Close();
            friendsUI.OpenDMThread(uid);
        }

        private void OnReport()
        {
            if (string.IsNullOrEmpty(targetUserId) || IsBot(targetUserId)) return;
            var gm = UnityEngine.Object.FindFirstObjectByType<GameManager>();
            string roomId = gm != null && gm.CurrentRoomData != null ? gm.CurrentRoomData.id : null;
            ReportDialogUI.OpenPlayer(targetUserId, targetName, roomId);
        }

        private void OnOrderCoffee()
        {
            // hand the order to the bot's character in the room
            string uid = targetUserId;
            Close();
            foreach (var rp in UnityEngine.Object.FindObjectsByType<RemotePlayer>(FindObjectsSortMode.None))
            {
                if (rp.UserId == uid) { rp.OrderCoffeeFromNPC(); return; }
            }
        }
    }
}
