/*
 * Builds and runs the floating profile card that shows another player's public profile and lets
 * the viewer befriend, message, trade with, mute or wave at them. ShowProfile is the entry point:
 * it either reuses a cached profile less than sixty seconds old or shows a loading state and
 * fetches the profile through SupabaseClient. PopulateProfile then rebuilds the whole scroll
 * content from displayedProfile, and FitPanel resizes the docked panel to match. targetUserId is
 * the shared state that button handlers and async callbacks check, so a reply for a player no
 * longer shown is dropped. Update polls once per second to refresh the friend and mute buttons,
 * and it spins the trade icon while an outgoing trade request is pending. BuildUI has to run from
 * Start before ShowProfile, because ShowProfile and PopulateProfile use the canvas group and
 * content container it creates without checking them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using NorsaVia.Network;
using NorsaVia.Furniture;
using NorsaVia.Player;
using NorsaVia.Character;
using NorsaVia.Chat;

namespace NorsaVia.UI
{
    /// <summary>
    /// Sits on a RectTransform stretched over its parent. The card is a child panel docked to the
    /// bottom right, and the root's CanvasGroup shows or hides everything at once.
    /// </summary>
    public class ProfileCardUI : MonoBehaviour
    {
        /// <summary>
        /// True from ShowProfile until Close. Update polling, Escape handling, the trade swirl and
        /// the open check given to UIMenuManager all depend on it.
        /// </summary>
        private bool isOpen;
        /// <summary>
        /// Null while loading or when the fetch returned nothing. PopulateProfile uses this
        /// together with isLoading to choose the loading, "No profile found" or full layout.
        /// </summary>
        private ProfileData displayedProfile;
        /// <summary>
        /// Close does not clear this, so it keeps the last player shown. Async callbacks compare
        /// against it to drop replies meant for an earlier player.
        /// </summary>
        private string targetUserId;
        private bool isLoading;
        private CanvasGroup canvasGroup;
        private GameObject root;
        private RectTransform contentContainer;
        private RectTransform panelRt;
        private RectTransform scrollContent;
        private Button friendButton;
        private TextMeshProUGUI friendButtonLabel;
        private GameObject messageButtonGo;
        private GameObject friendButtonGo;
        private GameObject furniButtonGo;
        private GameObject tradeButtonGo;
        /// <summary>
        /// Maps a user id to its profile and the Time.time when it arrived. Only non-null results
        /// are stored, and an entry is reused only while it is younger than CACHE_TTL.
        /// </summary>
        private readonly Dictionary<string, (ProfileData data, float fetchedAt)> cache = new Dictionary<string, (ProfileData, float)>();
        /// <summary>
        /// How many seconds a cached profile stays fresh. A profile fetched at time 100 is reused
        /// by any ShowProfile up to time 160 and fetched again after that.
        /// </summary>
        private const float CACHE_TTL = 60f;

        // Trade button doubles as a status light: while a request we sent
        // waits for an answer the nudge icon swirls and glows, and clicking
        // it cancels the request instead of spamming a new one.
        private Image tradeIcon;
        /// <summary>
        /// Holds last frame's waiting state, so Update resets the icon and swaps the tooltip only
        /// when waiting starts or stops.
        /// </summary>
        private bool tradeWaiting;

        /// <summary>
        /// The unscaled time at which Update next refreshes the friend and mute buttons, which
        /// gives one refresh per second while the card is open.
        /// </summary>
        private float nextFriendLabelRefresh;
        private GameObject muteButtonGo;
        private Image muteIcon;
        private GameObject panelGoRef;
        private GameObject footerGoRef;
        private AchievementsUI.OtherPage achPage;
        /// <summary>
        /// True while the achievements page replaces the normal content. FitPanel skips its work
        /// during this time so the page keeps its fixed height.
        /// </summary>
        private bool onAchPage;

        public bool IsOpen => isOpen;

        private void Start()
        {
            // BuildUI must come first because the hiding steps below use the CanvasGroup it adds.
            BuildUI();

            // Start hidden.
            canvasGroup.alpha = 0f;
            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;

            // Gives the menu manager a way to ask whether the card is open and to close it, under
            // the same "profile" key that ShowProfile passes to CloseOthers.
            UIMenuManager.Register("profile", () => isOpen, () => Close(), transform as RectTransform);
        }

        /// <summary>
        /// Opens the card for userId. Other registered menus and the achievements page are closed
        /// first, then the card appears at once, either with cached data or with a loading
        /// placeholder while the fetch runs.
        /// </summary>
        public void ShowProfile(string userId)
        {
            var client = SupabaseClient.Instance;
            UIMenuManager.CloseOthers("profile");
            CloseAchievementsPage();
            targetUserId = userId;
            isOpen = true;

            // On a cache hit, a profile fetched less than CACHE_TTL seconds ago is shown directly,
            // with no network call and no loading state.
            if (cache.TryGetValue(userId, out var cached) && Time.time - cached.fetchedAt < CACHE_TTL)
            {
                displayedProfile = cached.data;
                isLoading = false;
                canvasGroup.interactable = true;
                canvasGroup.blocksRaycasts = true;
                PopulateProfile();
                Fade(1f);
                return;
            }

            // On a cache miss, the "Loading profile..." state is drawn right away so the card
            // fades in without waiting for the network.
            isLoading = true;
            displayedProfile = null;

            canvasGroup.interactable = true;
            canvasGroup.blocksRaycasts = true;
            PopulateProfile();
            Fade(1f);

            // With no configured client there is nothing to fetch. Loading ends with a null
            // profile and the card shows "No profile found".
            if (client == null || !client.IsConfigured)
            {
                isLoading = false;
                PopulateProfile();
                return;
            }

            client.GetProfile(userId, profile =>
            {
                // The cache is filled before the target check, so a reply that arrives after the
                // viewer opened someone else is still kept. Null results are never stored, so a
                // failed fetch is tried again on the next open.
                if (profile != null) cache[userId] = (profile, Time.time);
                // Ignores the result if ShowProfile was called for a different player while this
                // request was in flight.
                if (targetUserId != userId) return;
                displayedProfile = profile;
                isLoading = false;
                PopulateProfile();
            });
        }

        /// <summary>
        /// Targets above 0.5 fade in over 0.15 s and anything else fades out over 0.12 s. Outside
        /// play mode the alpha is set directly instead of starting a coroutine.
        /// </summary>
        private void Fade(float target)
        {
            if (canvasGroup == null) return;
            if (!Application.isPlaying) { canvasGroup.alpha = target; return; }
            StartCoroutine(target > 0.5f ? CafeCanvasUI.FadeIn(canvasGroup, 0.15f)
                                         : CafeCanvasUI.FadeOut(canvasGroup, 0.12f));
        }

        /// <summary>
        /// Hides the card but keeps targetUserId. Interactivity and raycast blocking are turned off
        /// before the fade starts, so clicks pass through the card while it fades out.
        /// </summary>
        public void Close()
        {
            CloseAchievementsPage();
            isOpen = false;
            displayedProfile = null;

            if (canvasGroup == null) return;
            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;
            Fade(0f);
        }

        /// <summary>
        /// Sends a chat message tagged "[wave]" with the target's id through the multiplayer
        /// manager, plays the wave act on the local character, shows a local "waves at" bubble and
        /// closes the card. It does nothing if there is no target, no client or no
        /// MultiplayerManager.
        /// </summary>
        public void SendWave()
        {
            if (string.IsNullOrEmpty(targetUserId)) return;

            var client = SupabaseClient.Instance;
            if (client == null) return;

            var multiplayerManager = FindFirstObjectByType<MultiplayerManager>();
            if (multiplayerManager == null) return;

            string waveMessage = $"[wave]{targetUserId}";

            var playerController = FindFirstObjectByType<PlayerController>();
            // Without a PlayerController, the message and bubble are placed at the world origin.
            Vector3 pos = playerController != null ? playerController.CurrentPosition : Vector3.zero;
            multiplayerManager.SendChatMessage(waveMessage, pos, null);

            var playerChar = playerController != null ? playerController.GetComponent<Character3DDirect>() : null;
            CharacterActs.Perform(playerChar, "wave");

            var chatManager = FindFirstObjectByType<ChatManager>();
            if (chatManager != null)
            {
                // Uses "someone" when the profile has not loaded.
                string targetName = displayedProfile?.display_name ?? "someone";
                chatManager.CreateBubble(client.UserName, $"waves at {targetName}", pos, false, false);
            }

            Close();
        }

        private void Update()
        {
            // Polling picks up friendship and mute changes that happen while the card stays open,
            // without waiting for a click.
            if (isOpen && Time.unscaledTime >= nextFriendLabelRefresh)
            {
                nextFriendLabelRefresh = Time.unscaledTime + 1f;
                UpdateFriendButton();
            }
            if (isOpen && Input.GetKeyDown(KeyCode.Escape))
                Close();

            if (tradeIcon != null)
            {
                var tm = TradeManager.Instance;
                // Waiting only counts for the player on the card, so a pending request to someone
                // else leaves this icon still.
                bool waiting = isOpen && tm != null && !string.IsNullOrEmpty(targetUserId)
                               && tm.PendingOutgoingTargetId == targetUserId;
                if (waiting)
                {
                    // Confused swirl: the nudge icon keeps circling until the
                    // other player answers or we give up and cancel.
                    tradeIcon.rectTransform.Rotate(0f, 0f, -220f * Time.unscaledDeltaTime);
                    // The icon is amber while waiting. The rotation above builds up every frame at
                    // -220 degrees per second of unscaled time, about 3.7 degrees a frame at 60
                    // fps, and keeps turning even when the time scale is zero.
                    tradeIcon.color = GlassKit.Amber;
                }
                else if (tradeWaiting)
                {
                    // Runs only on the frame that waiting ends. It snaps the icon upright and back
                    // to muted so it does not stay tilted at the angle where the swirl stopped.
                    tradeIcon.rectTransform.localRotation = Quaternion.identity;
                    tradeIcon.color = GlassKit.Muted;
                }
                // The tooltip is re-attached only when waiting starts or stops, not on every
                // frame.
                if (waiting != tradeWaiting && tradeButtonGo != null)
                    UITooltip.Attach(tradeButtonGo, waiting ? "Waiting for an answer - click to cancel" : "Trade");
                tradeWaiting = waiting;
            }
        }

        /// <summary>
        /// Creates the card once. The root stretches over its parent and gets a CanvasGroup, then a
        /// 272 by 520 glass panel is docked bottom right using the same offsets FitPanel reuses.
        /// Under the header come the content area, the achievements page, and a footer with one
        /// wide friend button and four 36 px icon buttons.
        /// </summary>
        private void BuildUI()
        {
            root = gameObject;
            CafeCanvasUI.StretchFill(GetComponent<RectTransform>());

            canvasGroup = gameObject.AddComponent<CanvasGroup>();

            var profilePanel = GlassKit.Panel(transform, "ProfilePanel", 272f, 520f, 44f, 0.5f);
            var panel = profilePanel.go;
            var panelRt = profilePanel.rt;
            this.panelRt = panelRt;
            CafeCanvasUI.DockBottomRight(panelRt, 272f, 520f, 14f, 72f);
            panelGoRef = panel;

            var header = GlassKit.Header(panel, "Profile", Close);
            CafeCanvasUI.MakeDraggable(header.go, panelRt, "ui_pos_profile");

            var contentGo = new GameObject("ContentArea", typeof(RectTransform));
            contentGo.transform.SetParent(panel.transform, false);
            contentContainer = contentGo.GetComponent<RectTransform>();
            contentContainer.anchorMin = Vector2.zero;
            contentContainer.anchorMax = Vector2.one;
            // Content is inset 60 px from the bottom for the footer and 48 px from the top for the
            // header. FitPanel's 48 and 62 px allowances closely match these insets.
            contentContainer.offsetMin = new Vector2(0f, 60f);
            contentContainer.offsetMax = new Vector2(0f, -48f);

            // The achievements page shares this panel and calls CloseAchievementsPage when it is
            // dismissed.
            achPage = AchievementsUI.OtherPage.Create(panel.transform, CloseAchievementsPage);

            var footer = new GameObject("Footer", typeof(RectTransform));
            footerGoRef = footer;
            footer.transform.SetParent(panel.transform, false);
            var footerRt = footer.GetComponent<RectTransform>();
            // Anchored to the panel's bottom edge, 12 px in from each side and spanning 10 to 52
            // px up. The 42 px row therefore fits inside the 60 px that the content area leaves
            // free.
            footerRt.anchorMin = new Vector2(0f, 0f);
            footerRt.anchorMax = new Vector2(1f, 0f);
            footerRt.pivot = new Vector2(0.5f, 0f);
            footerRt.offsetMin = new Vector2(12f, 10f);
            footerRt.offsetMax = new Vector2(-12f, 52f);

            var footerLayout = footer.AddComponent<HorizontalLayoutGroup>();
            footerLayout.spacing = 8f;
            footerLayout.childAlignment = TextAnchor.MiddleCenter;
            // Children keep their own widths. Only the friend button has flexible width, so it
            // takes whatever space the four 36 px icon buttons leave.
            footerLayout.childForceExpandWidth = false;
            footerLayout.childForceExpandHeight = true;
            footerLayout.childControlWidth = true;
            footerLayout.childControlHeight = false;

            var friendRow = GlassKit.PrimaryButton(footer.transform, "Add Friend", OnFriendButtonClick, null, 36f);
            var friendButtonGo = friendRow.go;
            var friendButton = friendRow.button;
            var friendButtonLabel = friendRow.label;
            this.friendButton = friendButton;
            this.friendButtonLabel = friendButtonLabel;
            this.friendButtonGo = friendButtonGo;
            var friendLayout = friendButtonGo.AddComponent<LayoutElement>();
            friendLayout.flexibleWidth = 1f;
            friendLayout.preferredHeight = 36f;
            // The minimum width stops the friend label, such as "Register for free", from being
            // squeezed too far by the icon buttons.
            friendLayout.minWidth = 118f;

            var messageButton = GlassKit.IconButton(footer.transform, "message-circle", OnMessageButtonClick,
                tooltip: "Send a message");
            var messageButtonGo = messageButton.go;
            this.messageButtonGo = messageButtonGo;
            messageButtonGo.AddComponent<LayoutElement>().preferredWidth = 36f;

            var furniGo = GlassKit.IconButton(footer.transform, "package", OnFurniButtonClick,
                tooltip: "See their room items").go;
            this.furniButtonGo = furniGo;
            furniGo.AddComponent<LayoutElement>().preferredWidth = 36f;
            var tradeIconBtn = GlassKit.IconButton(footer.transform, "arrow-left-right", OnTradeButtonClick,
                tooltip: "Trade");
            var tradeButtonGo = tradeIconBtn.go;
            var tradeImg = tradeIconBtn.img;
            this.tradeButtonGo = tradeButtonGo;
            // Kept so Update can spin and recolor the icon while a trade request is pending.
            this.tradeIcon = tradeImg;
            tradeButtonGo.AddComponent<LayoutElement>().preferredWidth = 36f;
            var muteIconBtn = GlassKit.IconButton(footer.transform, "volume-x", OnMuteButtonClick,
                tooltip: "Mute");
            muteButtonGo = muteIconBtn.go;
            // Kept so UpdateMuteButton can tint the icon amber while the target is muted.
            muteIcon = muteIconBtn.img;
            muteButtonGo.AddComponent<LayoutElement>().preferredWidth = 36f;
        }

        /// <summary>
        /// Hides the button when there is no target or MuteList says this player cannot be muted.
        /// Otherwise the icon turns amber and the tooltip reads "Unmute" while the player is muted.
        /// </summary>
        private void UpdateMuteButton()
        {
            if (muteButtonGo == null) return;
            bool canMute = !string.IsNullOrEmpty(targetUserId) && MuteList.CanMute(targetUserId);
            muteButtonGo.SetActive(canMute);
            bool muted = canMute && MuteList.IsMuted(targetUserId);
            if (muteIcon != null) muteIcon.color = muted ? GlassKit.Amber : GlassKit.Text;
            if (muteButtonGo != null)
                UITooltip.Attach(muteButtonGo, muted ? "Unmute" : "Mute");
        }

        private void OnMuteButtonClick()
        {
            // Flips the mute state: a muted player is unmuted and the reverse, each with a toast
            // naming them ("this player" before the profile loads). The button is refreshed
            // afterwards.
            if (string.IsNullOrEmpty(targetUserId) || !MuteList.CanMute(targetUserId)) return;
            string name = displayedProfile?.display_name ?? "this player";
            var toast = FindFirstObjectByType<ToastNotificationUI>();
            if (MuteList.IsMuted(targetUserId))
            {
                MuteList.Unmute(targetUserId);
                toast?.ShowToast("volume-2", "Unmuted", "You see " + name + "'s messages again.", GlassKit.Amber);
            }
            else
            {
                MuteList.Mute(targetUserId);
                toast?.ShowToast("volume-x", "Muted", "You no longer see what " + name + " writes.", GlassKit.Amber);
            }
            UpdateMuteButton();
        }

        /// <summary>
        /// Sets the friend label from FriendsManager's status string: "accepted" shows Friends,
        /// "pending_sent" shows Pending, "pending_received" shows Accept, and any other value shows
        /// Add Friend. Guests see a register prompt instead, shortened on compact phone layouts.
        /// Each call also refreshes the mute button.
        /// </summary>
        private void UpdateFriendButton()
        {
            UpdateMuteButton();
            if (friendButtonLabel == null || string.IsNullOrEmpty(targetUserId)) return;

            if (GuestGate.IsGuest)
            {
                // Guests can browse but nothing else. Say so right on the
                // button instead of offering a verb that would just say no.
                friendButtonLabel.text = PhoneLayout.Compact ? "Register" : "Register for free";
                return;
            }

            // Without a FriendsManager the label falls back to Add Friend. A click then does
            // nothing, because OnFriendButtonClick also returns when the manager is missing.
            var fm = FriendsManager.Instance;
            if (fm == null)
            {
                friendButtonLabel.text = "Add Friend";
                return;
            }

            string status = fm.GetFriendshipStatus(targetUserId);
            switch (status)
            {
                case "accepted":
                    friendButtonLabel.text = "Friends";
                    break;
                case "pending_sent":
                    friendButtonLabel.text = "Pending";
                    break;
                case "pending_received":
                    friendButtonLabel.text = "Accept";
                    break;
                default:
                    friendButtonLabel.text = "Add Friend";
                    break;
            }
        }

        /// <summary>
        /// Only two statuses lead to an action: "none" sends a request and "pending_received"
        /// accepts the stored request row. Every other status, including the ones labelled Friends
        /// or Pending, makes the click do nothing. The label changes at once and is corrected by
        /// UpdateFriendButton when FriendsManager calls back.
        /// </summary>
        private void OnFriendButtonClick()
        {
            Debug.Log($"[ProfileCard] OnFriendButtonClick called. targetUserId={targetUserId}");

            // Block returning true means the guest was turned away, so the click ends here.
            if (GuestGate.Block("add friends and trade")) return;
            if (string.IsNullOrEmpty(targetUserId))
            {
                Debug.Log("[ProfileCard] targetUserId is empty, returning");
                return;
            }

            var fm = FriendsManager.Instance;
            if (fm == null)
            {
                Debug.Log("[ProfileCard] FriendsManager.Instance is null, returning");
                return;
            }

            string status = fm.GetFriendshipStatus(targetUserId);
            Debug.Log($"[ProfileCard] Friendship status for {targetUserId}: {status}");

            if (status == "none")
            {
                // Immediately change button text to "Pending"
                fm.SendRequest(targetUserId, () => UpdateFriendButton());
                friendButtonLabel.text = "Pending";
            }
            else if (status == "pending_received")
            {
                // Immediately change button text to "Friends"
                var row = fm.GetFriendshipRow(targetUserId);
                // Accepting needs the friendship row's id. If no row is found, the label stays
                // Accept.
                if (row != null)
                {
                    fm.AcceptRequest(row.id, () => UpdateFriendButton());
                    friendButtonLabel.text = "Friends";
                }
            }
        }

        private void OnFurniButtonClick()
        {
            // Opens the inventory if it is closed. A second click leaves it open rather than
            // closing it.
            var inv = FindFirstObjectByType<InventoryUI>();
            if (inv != null && !inv.IsOpen) inv.Toggle();
        }

        /// <summary>
        /// The cancel check comes before the IsInTrade check, so a click always withdraws a pending
        /// request to this player, whatever IsInTrade reports.
        /// </summary>
        private void OnTradeButtonClick()
        {
            if (string.IsNullOrEmpty(targetUserId)) return;
            if (GuestGate.Block("trade")) return;
            string name = displayedProfile?.display_name ?? "player";
            var tm = TradeManager.Instance;
            // Second click takes the request back instead of sending another
            // one, so you always have an exit from a trade you changed your
            // mind about.
            if (tm != null && tm.PendingOutgoingTargetId == targetUserId)
            {
                tm.CancelTrade();
                return;
            }
            if (tm != null && tm.IsInTrade)
            {
                FindFirstObjectByType<ToastNotificationUI>()?.ShowToast("!", "Trade", "Finish or cancel your current trade first.", GlassKit.Amber);
                return;
            }
            // Without a TradeManager the click does nothing.
            tm?.RequestTrade(targetUserId, name);
        }

        private void OnMessageButtonClick()
        {
            // Passes the guest gate and MessageGate first. The card closes only when a FriendsUI
            // exists to open the direct-message thread.
            if (string.IsNullOrEmpty(targetUserId)) return;
            if (GuestGate.Block("send private messages")) return;
            if (!MessageGate.Check(targetUserId, displayedProfile?.display_name)) return;

            var friendsUI = FindFirstObjectByType<FriendsUI>();
            if (friendsUI != null)
            {
                Close();
                friendsUI.OpenDMThread(targetUserId);
            }
        }

        /// <summary>
        /// Rebuilds the scroll content from scratch on every call. Old children are destroyed, a
        /// new scroll view is made, and one of three states is drawn: loading, not found, or the
        /// full profile with header row, stats, bio, project, open-to tags, skills, bean count,
        /// achievements, regular rooms and links. It ends by choosing which footer buttons show and
        /// sizing the panel.
        /// </summary>
        private void PopulateProfile()
        {
            // Clear old contents.
            for (int i = contentContainer.childCount - 1; i >= 0; i--)
                Destroy(contentContainer.GetChild(i).gameObject);

            var (_, _, scrollContentRt) = CafeCanvasUI.CreateScrollView(contentContainer, "ProfileScroll");
            // FitPanel measures scrollContent, so it is replaced here before any FitPanel call.
            this.scrollContent = scrollContentRt;
            CafeCanvasUI.AddVerticalLayout(scrollContentRt.gameObject, 16f, 16f, 16f, 24f, 12f);

            if (isLoading)
            {
                GlassStyle.Text(scrollContentRt, "Loading profile...", GlassStyle.Role.Body, GlassKit.Muted);
                FitPanel();
                return;
            }

            if (displayedProfile == null)
            {
                GlassStyle.Text(scrollContentRt, "No profile found", GlassStyle.Role.Body, GlassKit.Muted);
                FitPanel();
                return;
            }

            var p = displayedProfile;

            // Top row: avatar + name column.
            var topRow = new GameObject("NameRow", typeof(RectTransform));
            topRow.transform.SetParent(scrollContentRt, false);
            var topLayout = CafeCanvasUI.AddHorizontalLayout(topRow, 12f, false, true);
            topLayout.childAlignment = TextAnchor.MiddleLeft;
            topLayout.childControlWidth = true;
            topLayout.childControlHeight = true;
            topRow.AddComponent<LayoutElement>().preferredHeight = 48f;

            // The avatar shows the player they saved.
            var (avatarGo, avatarImg, _) = CafeCanvasUI.CreatePanel(topRow.transform, "Avatar", 48f, 48f);
            avatarImg.type        = Image.Type.Simple;
            avatarImg.preserveAspect = true;
            avatarImg.color       = Color.white;
            // Uses the fallback hex color when the profile has none. AvatarPortrait.Apply then
            // receives the saved outfit.
            if (ColorUtility.TryParseHtmlString(p.avatar_color ?? "#624422", out var avatarColor))
                avatarImg.sprite = CafeCanvasUI.GetHeadSprite(avatarColor);
            AvatarPortrait.Apply(avatarImg, p.outfit, this);
            var avatarLayout = avatarGo.AddComponent<LayoutElement>();
            avatarLayout.preferredWidth  = 48f;
            avatarLayout.preferredHeight = 48f;

            var nameCol = new GameObject("NameCol", typeof(RectTransform));
            nameCol.transform.SetParent(topRow.transform, false);
            var ncLayout = nameCol.AddComponent<VerticalLayoutGroup>();
            ncLayout.spacing = 4f;
            ncLayout.childAlignment = TextAnchor.MiddleLeft;
            ncLayout.childForceExpandHeight = false;
            ncLayout.childControlWidth = true;
            ncLayout.childControlHeight = true;
            nameCol.AddComponent<LayoutElement>().flexibleWidth = 1f;

            var nameLabel = GlassStyle.Text(nameCol.transform, p.display_name ?? "Unknown", GlassStyle.Role.H2);
            nameLabel.gameObject.AddComponent<LayoutElement>().preferredHeight = 22f;

            string subtitle = "Member";
            if (!string.IsNullOrEmpty(p.bio))
            {
                // A long bio can sit right next to the name, where it turns the
                // subtitle into a wrapped paragraph that breaks the avatar's
                // 48px row and half overlaps the name under it. Keep just the
                // first clause - the bio is spelled out in full further down.
                string firstClause = p.bio;
                // Cuts at the first period, comma or newline, but only when that character is past
                // index 0; a bio that starts with one stays whole. The clause replaces "Member"
                // only if it has 32 characters or fewer. For example, "Barista, coder" gives
                // "Barista", while a 40-character first clause keeps "Member".
                int cut = firstClause.IndexOfAny(new[] { '.', ',', '\n' });
                if (cut > 0) firstClause = firstClause.Substring(0, cut);
                if (firstClause.Length <= 32) subtitle = firstClause.Trim();
            }
            // Reads the year from characters 0 to 3 and the month from characters 5 to 6. The
            // clamp keeps an out-of-range month inside the table, so "00" shows Jan and "13" shows
            // Dec. Strings shorter than 7 characters or with non-numeric parts add nothing.
            if (!string.IsNullOrEmpty(p.joined_at) && p.joined_at.Length >= 7)
            {
                // Parse "2026-07-23T..." into "Jul 2026".
                if (int.TryParse(p.joined_at.Substring(5, 2), out int m) &&
                    int.TryParse(p.joined_at.Substring(0, 4), out int yr))
                {
                    string[] months = { "Jan","Feb","Mar","Apr","May","Jun","Jul","Aug","Sep","Oct","Nov","Dec" };
                    subtitle += $" · joined {months[Mathf.Clamp(m-1,0,11)]} {yr}";
                }
            }
            var subtitleLabel = GlassStyle.Text(nameCol.transform, subtitle, GlassStyle.Role.Small);
            subtitleLabel.gameObject.AddComponent<LayoutElement>().preferredHeight = 16f;

            // Stats row, styled as chips.
            var statsRow = new GameObject("StatsRow", typeof(RectTransform));
            statsRow.transform.SetParent(scrollContentRt, false);
            var statsLayout = CafeCanvasUI.AddHorizontalLayout(statsRow, 8f, false, false);
            statsLayout.childControlHeight = false;
            var statsLayoutElement = statsRow.AddComponent<LayoutElement>();
            statsLayoutElement.preferredHeight = 46f;

            var _fm = FriendsManager.Instance;
            // Each stat box starts at "0". Their value labels are collected in Friends, Visits,
            // Saves order so PlayerCardStats.Fill can write the real numbers into them.
            var statsLabels = new TextMeshProUGUI[3];
            int _si = 0;
            foreach (var (key, val) in new[] {
                ("Friends", "0"),
                ("Visits",  "0"),
                ("Saves",   "0"),
            })
            {
                var (statBox, valueLabel) = GlassKit.StatBox(statsRow.transform, key, val);
                statsLabels[_si++] = valueLabel;
                var statLayout = statBox.AddComponent<LayoutElement>();
                statLayout.preferredHeight = 46f;
                statLayout.flexibleWidth = 1f;
            }

            PlayerCardStats.Fill(targetUserId, statsLabels[0], statsLabels[1], statsLabels[2]);

            // Bio.
            if (!string.IsNullOrEmpty(p.bio))
            {
                var bioLabel = GlassStyle.Text(scrollContentRt, p.bio, GlassStyle.Role.Body);
                // The full bio wraps here, unlike the single-clause subtitle.
                bioLabel.textWrappingMode = TextWrappingModes.Normal;
            }

            // Project — title + optional URL (scan-ready card for a cafe crowd).
            if (!string.IsNullOrEmpty(p.current_project_title))
            {
                GlassStyle.Overline(scrollContentRt, "Building");

                var projGo = new GameObject("ProjectCard", typeof(RectTransform));
                projGo.transform.SetParent(scrollContentRt, false);
                var projRow = CafeCanvasUI.AddHorizontalLayout(projGo, 10f, false, false);
                projRow.childAlignment = TextAnchor.MiddleLeft;
                projRow.childControlWidth  = true;
                projRow.childControlHeight = true;
                projGo.AddComponent<LayoutElement>().preferredHeight = 44f;

                // The tile sits on the card chip so its amber bleeds through.
                var (tileGo, tileImg, _) = CafeCanvasUI.CreatePanel(projGo.transform, "Tile", 44f, 44f, GlassKit.ChipSprite);
                tileImg.type = Image.Type.Sliced;
                tileImg.color = Color.white;
                var tileLayout = tileGo.AddComponent<LayoutElement>();
                tileLayout.preferredWidth  = 44f;
                tileLayout.preferredHeight = 44f;
                UIIcons.Create(tileGo.transform, "star", 20f, GlassKit.Amber);

                var projTextCol = new GameObject("TextCol", typeof(RectTransform));
                projTextCol.transform.SetParent(projGo.transform, false);
                var projCol = CafeCanvasUI.AddVerticalLayout(projTextCol, 0f, 0f, 0f, 0f, 4f);
                projCol.childAlignment = TextAnchor.MiddleLeft;
                projTextCol.AddComponent<LayoutElement>().flexibleWidth = 1f;

                var projTitle = GlassStyle.Text(projTextCol.transform, p.current_project_title, GlassStyle.Role.H3);
                projTitle.textWrappingMode = TextWrappingModes.Normal;
                // Overflow lets a long title or URL grow past its box instead of being cut off.
                // The card height is settled by the layout rebuilds at the end.
                projTitle.overflowMode = TextOverflowModes.Overflow;
                projTitle.gameObject.AddComponent<LayoutElement>();

                if (!string.IsNullOrEmpty(p.current_project_url))
                {
                    var projUrl = GlassStyle.Text(projTextCol.transform, p.current_project_url, GlassStyle.Role.Small, GlassKit.Amber);
                    projUrl.alignment = TextAlignmentOptions.MidlineLeft;
                    projUrl.textWrappingMode = TextWrappingModes.Normal;
                    projUrl.overflowMode = TextOverflowModes.Overflow;
                    projUrl.gameObject.AddComponent<LayoutElement>();
                    string url = p.current_project_url;
                    var projBtn = projUrl.gameObject.AddComponent<Button>();
                    // With no target graphic the text gets no button tint, and the renderer color
                    // is set to white so the amber text color shows unchanged.
                    projBtn.targetGraphic = null;
                    projUrl.canvasRenderer.SetColor(Color.white);
                    projBtn.onClick.AddListener(() => OutLink.Open(url, "profile"));
                }
            }

            // Open to - visible chips.
            var openTags = OpenTo.Normalize(p.open_to);
            // Shows only the tags that OpenTo.Normalize returns, each with its display label. A
            // null or empty result skips the section.
            if (openTags != null && openTags.Length > 0)
            {
                GlassStyle.Overline(scrollContentRt, "Open to");

                var tagsRt = GlassKit.WrapRow(scrollContentRt, "OpenToChips");
                foreach (string tag in openTags)
                {
                    GlassKit.Tag(tagsRt, OpenTo.Label(tag));
                }
                GlassKit.WrapLayout(tagsRt);
            }

            // Skills — coloured tag chips from the comma-separated text.
            if (!string.IsNullOrEmpty(p.skills))
            {
                GlassStyle.Overline(scrollContentRt, "Skills");

                var tagsGo = new GameObject("Tags", typeof(RectTransform));
                tagsGo.transform.SetParent(scrollContentRt, false);
                var tagsLayout = CafeCanvasUI.AddHorizontalLayout(tagsGo, 6f, false, false);
                tagsLayout.childControlWidth = false;
                tagsLayout.childControlHeight = true;
                tagsLayout.childAlignment = TextAnchor.MiddleLeft;

                // Splits on commas and trims each piece. Empty pieces from ",," or a trailing
                // comma are skipped, so "C#, Unity," gives two pills.
                foreach (string skill in p.skills.Split(','))
                {
                    string trimmed = skill.Trim();
                    if (!string.IsNullOrEmpty(trimmed))
                        GlassKit.TagPill(tagsGo.transform, trimmed);
                }
            }

            BadgeDisplayUI.AddBeanCount(scrollContentRt, targetUserId);
            AddAchievementsLine(scrollContentRt, targetUserId);

            // The regular-rooms block is built hidden and turns on only when the async fetch
            // returns at least one room.
            var regularRoomsRoot = new GameObject("RegularRooms", typeof(RectTransform));
            regularRoomsRoot.transform.SetParent(scrollContentRt, false);
            CafeCanvasUI.AddVerticalLayout(regularRoomsRoot, 0f, 0f, 0f, 0f, 4f);
            var regularRoomsLabel = GlassStyle.Text(regularRoomsRoot.transform, "Regular at", GlassStyle.Role.Small);
            regularRoomsLabel.gameObject.AddComponent<LayoutElement>().preferredHeight = 16f;
            var regularRoomsTags = new GameObject("RegularRoomTags", typeof(RectTransform));
            regularRoomsTags.transform.SetParent(regularRoomsRoot.transform, false);
            var regularRoomsTagsLayout = CafeCanvasUI.AddHorizontalLayout(regularRoomsTags, 6f, false, false);
            regularRoomsTagsLayout.childControlWidth = false;
            regularRoomsTagsLayout.childControlHeight = true;
            regularRoomsTagsLayout.childAlignment = TextAnchor.MiddleLeft;
            regularRoomsRoot.SetActive(false);

            // Captured so the callback can tell whether the card still shows the same player.
            var requestedUserId = targetUserId;
            SupabaseClient.Instance?.GetUserRegularRooms(requestedUserId, rooms =>
            {
                // Once PopulateProfile has rebuilt and destroyed this root, Unity's overloaded
                // null comparison treats it as null, so a late reply for a rebuilt card is dropped
                // as well.
                if (targetUserId != requestedUserId || regularRoomsRoot == null || rooms == null || rooms.Length == 0)
                    return;

                regularRoomsRoot.SetActive(true);
                foreach (var room in rooms)
                {
                    // Rooms without a name are skipped, so the section can show with no pills when
                    // every returned room is nameless.
                    if (room != null && !string.IsNullOrWhiteSpace(room.room_name))
                        GlassKit.TagPill(regularRoomsTags.transform, "Regular at " + room.room_name);
                }

                // Adding pills after the first fit changes the content height, so the layout is
                // rebuilt and the panel refitted.
                Canvas.ForceUpdateCanvases();
                if (scrollContent != null) LayoutRebuilder.ForceRebuildLayoutImmediate(scrollContent);
                FitPanel();
            });

            // External links - only shown when the profile has any.
            AddLinkButton(scrollContentRt, "GitHub", p.github_url);
            AddLinkButton(scrollContentRt, "Twitter", p.twitter_url);
            AddLinkButton(scrollContentRt, "Web", p.website_url);

            // Update friend button visibility/label. Hide on own profile.
            bool isOwnProfile = SupabaseClient.Instance != null && targetUserId == SupabaseClient.Instance.UserId;
            if (friendButtonGo != null)
                friendButtonGo.SetActive(!isOwnProfile);
            bool guest = GuestGate.IsGuest;
            if (messageButtonGo != null)
                messageButtonGo.SetActive(!isOwnProfile && !guest);
            if (furniButtonGo != null)
                furniButtonGo.SetActive(!isOwnProfile);
            if (tradeButtonGo != null)
                tradeButtonGo.SetActive(!isOwnProfile && !guest);
            if (!isOwnProfile)
                UpdateFriendButton();

            // Some chips settle one layout pass late - rebuild again then fit.
            Canvas.ForceUpdateCanvases();
            LayoutRebuilder.ForceRebuildLayoutImmediate(scrollContentRt);
            Canvas.ForceUpdateCanvases();
            LayoutRebuilder.ForceRebuildLayoutImmediate(scrollContentRt);
            Canvas.ForceUpdateCanvases();
            LayoutRebuilder.ForceRebuildLayoutImmediate(scrollContentRt);
            FitPanel();
        }

        /// Shrinks the card to fit its content exactly instead of leaving a
        /// tall gap above the buttons - scroll as a fallback for rare overflow.
        private void FitPanel()
        {
            // Measures the preferred height of the scroll content and sets the panel to 48 px for
            // the header plus the content plus 62 px for the footer, clamped to 200 to 620 px.
            // Content of 300 px gives 410. Content of 600 px would give 710 and is held at 620,
            // leaving the rest to scroll. It does nothing while the achievements page is up, since
            // that page sets its own 440 px height.
            if (panelRt == null || scrollContent == null || onAchPage) return;
            for (int i = 0; i < 3; i++)
            {
                LayoutRebuilder.ForceRebuildLayoutImmediate(scrollContent);
                Canvas.ForceUpdateCanvases();
            }
            float contentH = LayoutUtility.GetPreferredHeight(scrollContent);
            const float footerH = 62f;
            float desired = Mathf.Clamp(48f + contentH + footerH, 200f, 620f);
            CafeCanvasUI.DockBottomRight(panelRt, 272f, desired, 14f, 72f);
        }

        private void AddAchievementsLine(RectTransform parent, string userId)
        {
            // Passes two callbacks to AchievementsUI: one refits the card when the line changes
            // size, and the other opens the full achievements page.
            AchievementsUI.BuildProfileLine(parent, userId, () =>
            {
                Canvas.ForceUpdateCanvases();
                if (scrollContent != null) LayoutRebuilder.ForceRebuildLayoutImmediate(scrollContent);
                FitPanel();
            }, OpenAchievementsPage);
        }

        private void OpenAchievementsPage()
        {
            // Swaps the normal content and footer for the achievements page and fixes the panel at
            // 440 px. onAchPage makes FitPanel skip its work until the page closes.
            if (achPage == null || string.IsNullOrEmpty(targetUserId)) return;
            onAchPage = true;
            contentContainer.gameObject.SetActive(false);
            if (footerGoRef != null) footerGoRef.SetActive(false);
            achPage.Show(targetUserId);
            CafeCanvasUI.DockBottomRight(panelRt, 272f, 440f, 14f, 72f);
        }

        private void CloseAchievementsPage()
        {
            // Returns at once unless the page is open, which lets ShowProfile and Close call it
            // every time. When the page is open, it restores the content and footer and refits the
            // panel.
            if (!onAchPage) return;
            onAchPage = false;
            if (achPage != null) achPage.Hide();
            contentContainer.gameObject.SetActive(true);
            if (footerGoRef != null) footerGoRef.SetActive(true);
            FitPanel();
        }

        private void AddLinkButton(RectTransform parent, string prefix, string url)
        {
            // Adds a clickable "prefix: url" line, or nothing for a null or empty url. The click
            // handler captures the url and opens it through OutLink with "profile" as the second
            // argument.
            if (string.IsNullOrEmpty(url)) return;

            var link = GlassStyle.Text(parent, prefix + ": " + url, GlassStyle.Role.Small, GlassKit.Amber);
            link.alignment = TextAlignmentOptions.MidlineLeft;
            var linkRt = link.GetComponent<RectTransform>();
            linkRt.gameObject.AddComponent<LayoutElement>().preferredHeight = 20f;
            var btn = link.gameObject.AddComponent<Button>();
            btn.targetGraphic = null;
            link.canvasRenderer.SetColor(Color.white);
            btn.onClick.AddListener(() => OutLink.Open(url, "profile"));
        }
    }
}
