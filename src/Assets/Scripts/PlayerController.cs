using System.Collections.Generic;
using NorsaVia.Furniture;
using NorsaVia.Room;
using UnityEngine;
using NorsaVia.Character;
using NorsaVia.Network;
using NorsaVia.UI;
using NorsaVia.Picking;
using NorsaVia.Chat;
using UnityInput = UnityEngine.Input;

namespace NorsaVia.Player
{
    public class PlayerController : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] RoomManager roomManager;

        // Movement
        [Header("Movement")]
        [SerializeField] float moveSpeed = 1.5f;
        [SerializeField] float arrivalThreshold = 0.05f;

        List<Vector2Int> currentPath = new List<Vector2Int>();
        int pathIndex;
        Vector3 targetPosition;
        bool isMoving;
        bool isSitting;

        /// <summary>Raised with the grid path whenever a walk starts.</summary>
        public static event System.Action<List<Vector2Int>> PathStarted;
        public Vector3 CurrentPosition { get { return transform.position; } }

        /// <summary>Abandons the current walk without standing up — the camera is
        /// about to pan somewhere far away, and a stale auto-walk would keep hauling
        /// the character along with it.</summary>
        public void CancelMovementForCameraPan()
        {
            // Only the walk is dropped. Sitting and the seat slide stay as they are, while the
            // clearing of targetFurniture and pendingArrive stops any pending auto-sit or arrival
            // action.
            isMoving = false;
            currentPath.Clear();
            pathIndex = 0;
            targetFurniture = null;
            pendingArrive = null;
        }
        public Vector3 TargetPosition { get { return targetPosition; } }
        public bool IsMoving { get { return isMoving; } }

        // The local player's controller, set on Awake.
        public static PlayerController Local { get; private set; }
        public bool IsSitting { get { return isSitting; } }
        /// <summary>Index of the seat being walked to / sat in.</summary>
        public int SittingSeatIndex { get { return targetSeatIndex; } }
        /// <summary>The prop this player is seated on, if any (null while walking
        /// or standing).</summary>
        public FurnitureObject SittingOn { get { return isSitting ? lastSeat : null; } }

        // Sit
        Vector3 slideFrom;
        Vector3 slideTo;
        float slideTimer;
        float slideDelay;
        float slideDuration;
        int targetSeatIndex;
        bool isSlidingToSeat;

        // Idle animation
        float idleTimer;
        float nextLookTime;
        const float IDLE_THRESHOLD = 8f;

        SpriteRenderer spriteRenderer;
        FurniturePlacement furniturePlacement;
        Character.Character3DDirect character3D;
        LineRenderer hoverTileOutline;
        LineRenderer destinationTileOutline;
        Material tileOutlineMaterial;
        Vector2Int? highlightedCell;
        Vector2Int? destinationCell;
        float destinationPulseUntil;
        FurnitureObject targetFurniture;
        System.Action pendingArrive;

        ChatManager bubbleChat;
        public static bool guiBlocksInput;
        FurnitureObject lastClickedFurniture;
        /// <summary>
        /// This starts well in the past, so an early first click cannot be read as a double-click.
        /// </summary>
        float lastFurnitureClickTime = -10f;
        const float DoubleClickWindow = 0.35f;
        /// <summary>
        /// Kept after standing so a click with no route can sit back down. SitAt clears it.
        /// </summary>
        FurnitureObject lastSeat;

        void Awake()
        {
            // The last controller to wake becomes Local. OnDestroy clears it only if it still
            // points here.
            Local = this;
            spriteRenderer = GetComponent<SpriteRenderer>();
            // TargetPosition is valid before any walk.
            targetPosition = transform.position;
            character3D = GetComponent<Character.Character3DDirect>();
        }

        void Update()
        {
            // The handlers below read TouchInput, so NoteTouch runs before them.
            TouchInput.NoteTouch();
            HandleCharacterRightClick();
            HandleInput();
            // Input runs before movement, so a click's walk advances in the same frame. Sorting
            // and tile feedback run after the position is final.
            HandleMovement();
            HandleSlideToSeat();
            UpdateIdleAnimation();
            UpdateSortingOrder();
            UpdateTileFeedback();
        }

        /// <summary>Right-click opens a menu for whoever is under the pointer:
        /// a pet, the news anchor, cafe staff, another guest or your own
        /// character.</summary>
        void HandleCharacterRightClick()
        {
            // Right-click works only when no GUI holds input and the pointer is not over a window,
            // UI or a placement ghost.
            if (!TouchInput.SecondaryClickDown || guiBlocksInput) return;
            Camera cam = Camera.main;
            if (cam == null) return;
            var pos = TouchInput.SecondaryPos;
            if (WindowInputGate.IsPointerOverAnyWindow(pos)
                || TouchInput.OverUI(pos)) return;
            if (furniturePlacement != null && furniturePlacement.HasGhost) return;
            Ray ray = cam.ScreenPointToRay(pos);
            var actions = new List<System.ValueTuple<string, System.Action>>();
            // One ID pick under the pointer; when it misses, each kind of
            // character falls back to its own ray test.
            bool via = ClickIDPicker.TryPick(pos, TouchInput.FingerPointer,
                                             out ClickPick rp);
            // When the ID pick hit something, only its pet slot is used. The ray tests run only
            // when the pick found nothing.
            Pets.PetActor rpet = via ? rp.pet
                : FindFirstObjectByType<MultiplayerManager>()?.PetUnder(ray)
                  ?? Pets.PetActor.CafeUnder(ray);
            if (rpet != null)
            {
                var pet = rpet;
                TurnToward(pet.transform.position);
                actions.Add(("Pet " + pet.PetName, () => pet.BeHappy()));
                if (Pets.PetState.Muted)
                    actions.Add(("Unmute animals", () => Pets.PetState.Muted = false));
                else
                    actions.Add(("Mute animals", () => Pets.PetState.Muted = true));
                if (pet.IsMine)
                {
                    // Only offer the commands that change what the pet is doing now.
                    string pid = pet.Id;
                    // A staying pet never counts as following, even if the follow flag is still
                    // set for it.
                    bool following = !pet.Staying && Pets.PetState.Follows(pid);
                    if (!following)
                        actions.Add(("Come, follow me",
                            () => Pets.PetState.SetFollow(pid, true, transform.position)));
                    // A staying pet therefore offers follow and explore. A following pet offers
                    // explore and stay. A pet that is exploring offers follow and stay.
                    if (following || pet.Staying)
                        actions.Add(("Explore here",
                            // Explore from where the pet stands now.
                            () => Pets.PetState.SetFollow(pid, false, pet.transform.position)));
                    if (!pet.Staying)
                        actions.Add(("Stay in this room", () => {
                            string refuse = Pets.PetState.StayHere(pid, pet.transform.position);
                            var toast = FindFirstObjectByType<ToastNotificationUI>();
                            if (toast == null) return;
                            if (refuse != null) toast.ShowToast("!", "Cannot stay here", refuse,
                                new Color(0.95f, 0.45f, 0.4f));
                            else toast.ShowToast("bean", pet.PetName + " stays here",
                                "It lives in this room now, also while you are away.",
                                CafeUI.AccentGreen);
                        }));
                    actions.Add(("Pick up",
                        () => Pets.PetState.PickUp(pid)));
                    // Renaming and repainting is offered for your own animal only.
                    actions.Add(("Name and colour",
                        () => Pets.PetUI.Open(pid)));
                }
                CharacterMenuUI.Show(pos, pet.PetName, actions);
                return;
            }
            var anchor = via ? (rp.character != null
                    ? rp.character.GetComponent<Room.NewsAnchorNpc>() : null)
                : Room.NewsAnchorNpc.Under(ray);
            if (anchor != null)
            {
                var an = anchor;
                TurnToward(an.transform.position);
                actions.Add(("About " + an.AnchorName,
                             () => an.ShowCard()));
                actions.Add(("Wave",
                             () => CharacterActs.PerformLocal("wave")));
                CharacterMenuUI.Show(pos, an.AnchorName + " · news anchor", actions);
                return;
            }

            var staff = via ? (rp.character != null
                    ? rp.character.GetComponent<Room.CafeStaff>() : null)
                : Room.CafeStaff.Under(ray);
            if (staff != null)
            {
                var st = staff;
                TurnToward(st.transform.position);
                actions.Add(("About " + st.StaffName,
                             () => st.ShowCard()));
                actions.Add(("Wave",
                             () => CharacterActs.PerformLocal("wave")));
                CharacterMenuUI.Show(pos, st.StaffName + " · cafe staff", actions);
                return;
            }

            var remote = via ? rp.remotePlayer : null;
            if (!via)
                foreach (var r in Object.FindObjectsByType<RemotePlayer>(FindObjectsSortMode.None))
                    if (r != null && r.ContainsRay(ray)) { remote = r; break; }
            if (remote != null)
            {
                var rm = remote;
                TurnToward(rm.transform.position);
                string uid = rm.UserId;
                // This user id gets the bot menu instead of the social one.
                bool bot = (uid == "npc-test-friend-001");
                if (bot)
                {
                    var gm0 = FindFirstObjectByType<GameManager>();
                    if (gm0 != null && gm0.CanEditBot)
                        actions.Add(("Edit bot",
                            () => BotEditorUI.Toggle()));
                    actions.Add(("Order a coffee",
                        () => rm.OrderCoffeeFromNPC()));
                    actions.Add(("Wave",
                        () => CharacterActs.PerformLocal("wave")));
                    actions.Add(("About " + RoomBotConfig.Name,
                        () => {
                            var ic = FindFirstObjectByType<PlayerInfoCardUI>();
                            if (ic != null) ic.ShowFor(rm.UserId, RoomBotConfig.Name);
                        }));
                }
                else
                {
                    var fm = FriendsManager.Instance;
                    // Without a FriendsManager the status reads as "none".
                    string frStatus = fm != null ? fm.GetFriendshipStatus(uid) : "none";
                    if (GuestGate.IsGuest)
                    {
                        // No account, no social — offer registration instead.
                        actions.Add(("Register for free",
                            () => GuestGate.Prompt("add friends and trade")));
                    }
                    else if (frStatus == "none")
                        actions.Add(("Add friend",
                            () => fm?.SendRequest(uid, null)));
                    else if (frStatus == "pending_received")
                        actions.Add(("Accept friend request",
                            () => { foreach (var r in fm.PendingIncoming)
                                   if (r.requester_id == uid) { fm.AcceptRequest(r.id, null); break; } }));
                    else if (frStatus == "pending_sent")
                        actions.Add(("Friend request sent", null));
                    actions.Add(("Wave",
                        () => {
                            CharacterActs.Perform(character3D, "wave");
                            var multiplayer = FindFirstObjectByType<MultiplayerManager>();
                            // Your wave plays locally and goes out as a chat message carrying the
                            // other player's id.
                            if (multiplayer != null) multiplayer.SendChatMessage("[wave]" + uid, CurrentPosition);
                        }));
                    if (!GuestGate.IsGuest)
                    {
                        actions.Add(("Trade",
                            () => TradeManager.Instance?.RequestTrade(uid, rm.DisplayName)));
                        actions.Add(("Message", () => {
                            FindFirstObjectByType<FriendsUI>()?.OpenDMThread(uid);
                        }));
                    }
                    actions.Add(("Profile", () => OpenRemotePlayerProfile(rm)));
                    // Mute or unmute someone, friend or not; the way back is the same menu.
                    if (MuteList.CanMute(uid))
                    {
                        string theirName = rm.DisplayName;
                        // The state is captured when the menu is built, so the action always
                        // matches the label shown.
                        bool muted = MuteList.IsMuted(uid);
                        actions.Add((muted ? "Unmute" : "Mute", () => {
                            var toast = Object.FindFirstObjectByType<ToastNotificationUI>();
                            if (muted)
                            {
                                MuteList.Unmute(uid);
                                if (toast != null) toast.ShowToast("bean", "Unmuted",
                                    "You see " + theirName + "'s messages again.",
                                    CafeUI.AccentGreen);
                            }
                            else
                            {
                                MuteList.Mute(uid);
                                if (toast != null) toast.ShowToast("bean", "Muted",
                                    "You no longer see what " + theirName + " writes.",
                                    CafeUI.AccentGreen);
                            }
                        }));
                    }
                }
                CharacterMenuUI.Show(pos, remote.DisplayName, actions);
                return;
            }

            float charDist;
            bool overSelf = via ? (rp.character != null
                                   && rp.character == character3D)
                              : (character3D != null
                                 && character3D.TryGetHitDistance(ray, out charDist));
            if (overSelf)
            {
                // A few quick actions, then the way to the rest and to your profile.
                foreach (string id in new[] { "wave", "joy", "thumbs", "think", "read" })
                {
                    var act = CharacterActs.Find(id);
                    string actId = id;
                    // Each entry binds its own id for the deferred action.
                    actions.Add((act.label, () => CharacterActs.PerformLocal(actId)));
                }
                actions.Add(("More actions",
                    () => FindFirstObjectByType<EmotePickerUI>()?.Open()));
                actions.Add(("My profile",
                    () => FindFirstObjectByType<SelfPanelUI>()?.Show()));
                CharacterMenuUI.Show(pos, "You", actions);
            }
        }

        void HandleSlideToSeat()
        {
            if (!isSlidingToSeat) return;
            slideTimer += Time.deltaTime;
            // The slide waits slideDelay seconds after the sit begins before moving, e.g. a chair
            // holds 0.2 s and then slides for 0.3 s.
            if (slideTimer < slideDelay) return;
            float raw = Mathf.Clamp01((slideTimer - slideDelay) / slideDuration);
            // Ease-out curve: raw 0.5 gives t = 1 - 0.5 × 0.5 = 0.75, so most of the slide happens
            // early and it settles gently.
            float t = 1f - (1f - raw) * (1f - raw);
            transform.position = Vector3.Lerp(slideFrom, slideTo, t);
            // Snap exactly onto the seat at the end, since the eased lerp only approaches it.
            if (raw >= 1f) { transform.position = slideTo; isSlidingToSeat = false; }
        }

        void HandleInput()
        {
            // Only a left release counts. A drag the camera claims never reaches ClickAt.
            var cam = UnityEngine.Camera.main?.GetComponent<IsometricCamera>();
            // A left release is a click unless the camera treats it as a drag.
            if (UnityInput.GetMouseButtonUp(0)
                && (cam == null || cam.IsPointerClickCandidate(UnityInput.mousePosition)))
                ClickAt(UnityInput.mousePosition);
        }

        public void ClickAt(Vector2 mousePos)
        {
            // Every release re-checks the block rather than trusting the flag:
            // a flag left up with no menu open would otherwise swallow clicks.
            SelfHealBlockedInput();

            // Clicks over a window must not penetrate to the scene.
            if (guiBlocksInput
                || WindowInputGate.IsPointerOverAnyWindow(mousePos))
                return;

            var furnitureMenu = Object.FindFirstObjectByType<FurnitureContextMenu>();
            // An open furniture menu swallows the click entirely.
            if (furnitureMenu != null && furnitureMenu.IsOpen) return;

            // UI check AFTER window inputs and the context menu.
            if (TouchInput.OverUI(mousePos))
            {
                return;
            }

            // Auto-find FurniturePlacement if not assigned
            if (furniturePlacement == null)
            {
                furniturePlacement = Object.FindFirstObjectByType<FurniturePlacement>();
            }

            if (furniturePlacement != null)
            {
                // While a ghost is being placed, or placement already used this click, the scene
                // does not react.
                if (furniturePlacement.HasGhost || furniturePlacement.ClickConsumedThisFrame) return;
            }

            // The chat manager is looked up once and then cached.
            if (bubbleChat == null) bubbleChat = Object.FindFirstObjectByType<ChatManager>();
            if (bubbleChat != null && bubbleChat.HandleClick(mousePos))
            {
                ClickOutcome.Record("bubble");
                return;
            }
            if (RoomVoteSign.HandleClick(mousePos)) return;

            Camera cam = Camera.main;
            if (cam == null) return;
            Ray ray = cam.ScreenPointToRay(mousePos);

            // Lift doors take the click before the floor test.
            if (LevelTeleporter.Current != null
                && LevelTeleporter.Current.TryHandleClick(mousePos))
                return;

            // Plaza link dots are checked along the click ray.
            PlazaLink pick = PlazaLink.PickAt(ray);
            if (pick != null) { pick.Activate(); return; }

            bool fingerPointer = TouchInput.FingerPointer;
            // One ID pick, identical for tap and click; the ray tests below
            // only run when it finds nothing.
            bool picked = ClickIDPicker.TryPick(mousePos, fingerPointer, out ClickPick cp);
            // A pick that hits something not clickable still counts as picked. It skips every ray
            // fallback below and goes straight to clearing the selection and walking.
            if (picked && cp.IsClickable)
            {
                if (cp.furniture != null)
                {
                    ClickOutcome.Record("furniture:" + cp.furniture.name);
                    // Same item again within 0.35 s uses it. Anything else only selects it.
                    if (cp.furniture == lastClickedFurniture && Time.time - lastFurnitureClickTime < DoubleClickWindow)
                        UseFurniture(cp.furniture, mousePos);
                    else
                        furniturePlacement.SelectFurnitureObject(cp.furniture);
                    // The click time is stored even after a use, so a third quick click uses the
                    // item again.
                    lastClickedFurniture = cp.furniture;
                    lastFurnitureClickTime = Time.time;
                    return;
                }
                if (cp.pet != null)
                {
                    TurnToward(cp.pet.transform.position);
                    cp.pet.OnClicked();
                    return;
                }
                if (cp.remotePlayer != null)
                {
                    ClickOutcome.Record("card:remote:" + cp.remotePlayer.UserId);
                    OpenRemotePlayerProfile(cp.remotePlayer);
                    return;
                }
                // Staff and the news anchor open their own cards.
                CafeStaff staff = cp.character != null
                    ? cp.character.GetComponent<CafeStaff>() : null;
                if (staff != null)
                {
                    ClickOutcome.Record("card:staff:" + staff.StaffName);
                    TurnToward(staff.transform.position);
                    staff.ShowCard();
                    return;
                }
                Room.NewsAnchorNpc anchorHit = cp.character != null
                    ? cp.character.GetComponent<Room.NewsAnchorNpc>() : null;
                if (anchorHit != null)
                {
                    ClickOutcome.Record("card:anchor");
                    TurnToward(anchorHit.transform.position);
                    anchorHit.ShowCard();
                    return;
                }
                // Your own avatar card.
                if (cp.character != null && cp.character == character3D)
                {
                    ClickOutcome.Record("card:self");
                    var selfPanel = Object.FindFirstObjectByType<SelfPanelUI>();
                    if (selfPanel != null) selfPanel.Show();
                    return;
                }
            }

            if (!picked)
            {
                // A pet stands low in front of things: its own box is tested first, as the right-click menu does.
                Pets.PetActor petHit = FindFirstObjectByType<MultiplayerManager>()?.PetUnder(ray) ?? Pets.PetActor.CafeUnder(ray);
                if (petHit != null)
                {
                    TurnToward(petHit.transform.position);
                    petHit.OnClicked();
                    return;
                }

                // Always check furniture first, even inside hit zone
                float furnitureHitDist = float.MaxValue;
                var visibleFurniture = furniturePlacement != null && !furniturePlacement.HasGhost ? furniturePlacement.FindVisibleFurnitureAtRay(ray, out furnitureHitDist) : null;
                // Depth test: furniture takes the click only when it is strictly nearer than every
                // character hit. A tie or a nearer character falls through to the character tests.
                if (visibleFurniture != null)
                {
                    // Find closest character hit among remote players and self.
                    float charHitDist = float.MaxValue;
                    // A remote player without a Character3DDirect never counts as a hit here.
                    foreach (var rp in Object.FindObjectsByType<RemotePlayer>(FindObjectsSortMode.None))
                    {
                        var rpc = rp != null ? rp.GetComponent<Character.Character3DDirect>() : null;
                        float d;
                        if (rpc != null && rpc.TryGetHitDistance(ray, out d)) charHitDist = Mathf.Min(charHitDist, d);
                    }
                    {
                        float d;
                        if (character3D != null && character3D.TryGetHitDistance(ray, out d)) charHitDist = Mathf.Min(charHitDist, d);
                    }
                    // Furniture wins unless a character is clearly in front of it.
                    if (furnitureHitDist < charHitDist)
                    {
                        ClickOutcome.Record("furniture:" + visibleFurniture.name);
                        if (visibleFurniture == lastClickedFurniture && Time.time - lastFurnitureClickTime < DoubleClickWindow)
                            UseFurniture(visibleFurniture, mousePos);
                        else
                            furniturePlacement.SelectFurnitureObject(visibleFurniture);
                        lastClickedFurniture = visibleFurniture;
                        lastFurnitureClickTime = Time.time;
                        return;
                    }
                }

                foreach (var rp in Object.FindObjectsByType<RemotePlayer>(FindObjectsSortMode.None))
                {
                    if (rp == null || !rp.ContainsRay(ray)) continue;
                    ClickOutcome.Record("card:remote:" + rp.UserId);
                    TurnToward(rp.transform.position);
                    OpenRemotePlayerProfile(rp);
                    return;
                }

                // Staff and the news anchor are tested by their own ray checks.
                Room.NewsAnchorNpc anchorCard = Room.NewsAnchorNpc.Under(ray);
                if (anchorCard != null)
                {
                    ClickOutcome.Record("card:anchor");
                    TurnToward(anchorCard.transform.position);
                    anchorCard.ShowCard();
                    return;
                }
                var staffCard = Room.CafeStaff.Under(ray);
                if (staffCard != null)
                {
                    ClickOutcome.Record("card:staff:" + staffCard.StaffName);
                    TurnToward(staffCard.transform.position);
                    staffCard.ShowCard();
                    return;
                }

                // The local avatar opens your own card unless furniture in front
                // of it occludes the hit.
                float charDist = 0f;
                bool hitSelf = character3D != null
                               && character3D.TryGetHitDistance(ray, out charDist);
                if (hitSelf)
                {
                    // Your own card opens only when no furniture stands in front of your avatar
                    // along the ray.
                    if (furniturePlacement == null || !furniturePlacement.FurnitureOccludesRayHit(ray, charDist))
                    {
                        ClickOutcome.Record("card:self");
                        var selfPanel = Object.FindFirstObjectByType<SelfPanelUI>();
                        if (selfPanel != null) selfPanel.Show();
                        return;
                    }
                }

                // If not in hit zone, check furniture at clicked point
                if (furniturePlacement != null && !furniturePlacement.HasGhost)
                {
                    // The last fallback is a screen-point test, for furniture the ray missed.
                    FurnitureObject furnitureAtPoint = furniturePlacement.FindFurnitureAtPoint(mousePos);
                    if (furnitureAtPoint != null)
                    {
                        ClickOutcome.Record("furniture:" + furnitureAtPoint.name);
                        if (furnitureAtPoint == lastClickedFurniture && Time.time - lastFurnitureClickTime < DoubleClickWindow)
                            UseFurniture(furnitureAtPoint, mousePos);
                        else
                            furniturePlacement.SelectFurnitureObject(furnitureAtPoint);
                        lastClickedFurniture = furnitureAtPoint;
                        lastFurnitureClickTime = Time.time;
                        return;
                    }
                }
            }

            if (furniturePlacement != null && !furniturePlacement.HasGhost)
            {
                // An empty-space click drops any furniture selection before sitting or walking.
                furniturePlacement.ClearSelection();
            }

            // Try to sit on furniture if clicking on empty space
            if (furniturePlacement != null && !furniturePlacement.HasGhost && roomManager != null)
            {
                // Convert mouse to floor point on the clicked level first, then
                // find a chair there
                IsometricCamera isoCam = cam.GetComponent<IsometricCamera>();
                Vector3 isoClickPoint;
                if (isoCam != null && isoCam.ScreenToFloor(mousePos, roomManager, out isoClickPoint))
                {
                    // A seat on the clicked floor cell takes the click before the plain walk.
                    FurnitureObject seatTarget = furniturePlacement.FindSeatAtCell(roomManager.WorldToGrid(isoClickPoint));
                    if (seatTarget != null)
                    {
                        ClickOutcome.Record("sit:" + seatTarget.name);
                        WalkToAndSit(seatTarget, mousePos);
                        return;
                    }
                }
            }

            // Walk to floor - ISO-aware click position; only a miss falls back
            // to the bottom plane
            IsometricCamera cam2 = cam.GetComponent<IsometricCamera>();
            Vector3 clickPoint;
            Vector3 walkPoint;
            if (cam2 != null && cam2.ScreenToFloor(mousePos, roomManager, out clickPoint))
                walkPoint = clickPoint;
            else
            {
                // Fallback for clicks the isometric floor test misses: the camera projection,
                // flattened to ground height.
                walkPoint = cam.ScreenToWorldPoint(mousePos);
                walkPoint.y = 0f;
            }
            ClickOutcome.Record("walk");

            // Check if sitting
            if (isSitting)
            {
                if (roomManager != null)
                {
                    // Ignore clicks outside the room grid
                    var newCell = roomManager.WorldToGrid(walkPoint);
                    // A stray click off the grid does not stand the avatar up.
                    if (!roomManager.IsValidCell(newCell.x, newCell.y)) return;
                }
                // Stand up; if the route turned out impossible, go back to the
                // seat in the same click
                StandUp();
                // If no walk starts, the avatar sits back on lastSeat. A no-walk click counts as a
                // started walk, so it does not sit back down. After SitAt lastSeat is null and
                // nothing is re-entered.
                if (!TryWalkTo(walkPoint) && lastSeat != null)
                    SitOnFurniture(lastSeat);
            }
            else
            {
                TryWalkTo(walkPoint);
            }
        }

        void TurnToward(Vector3 worldPoint)
        {
            // Whoever you touch, you turn to face them — ignored while you're
            // walking, which already faces the way you're going.
            if (character3D == null || isMoving) return;
            character3D.FacePoint(worldPoint);
        }

        /// <summary>Open the profile card of the given character: your own
        /// card, or another guest's.</summary>
        public static void OpenProfileOf(Transform who)
        {
            if (who == null) return;
            var rp = who.GetComponent<RemotePlayer>();
            if (rp != null) { OpenRemotePlayerProfile(rp); return; }
            if (who.GetComponent<PlayerController>() != null)
            {
                var sp = Object.FindFirstObjectByType<SelfPanelUI>();
                if (sp != null) sp.Show();
            }
        }

        static void OpenRemotePlayerProfile(RemotePlayer remotePlayer)
        {
            // The bot's id opens the bot editor for those allowed to edit it, or the bot's info
            // card otherwise.
            if (remotePlayer.UserId == "npc-test-friend-001")
            {
                // When the bot may be edited the click opens the bot editor;
                // otherwise it shows the bot's info card.
                var gm = Object.FindFirstObjectByType<GameManager>();
                if (gm != null && gm.CanEditBot)
                {
                    BotEditorUI.Toggle();
                    return;
                }
                var card = Object.FindFirstObjectByType<PlayerInfoCardUI>();
                if (card != null) card.ShowFor(remotePlayer.UserId, RoomBotConfig.Name);
                return;
            }
            var profileCard = Object.FindFirstObjectByType<ProfileCardUI>();
            if (profileCard != null) profileCard.ShowProfile(remotePlayer.UserId);
        }

        /// <summary>Recover from a left-over input block: with no menu open,
        /// the flag can only be stale, so it is cleared.</summary>
        public static void SelfHealBlockedInput()
        {
            // The flag is cleared only when no registered menu and neither context menu is open.
            if (!guiBlocksInput) return;
            var furnitureMenu = Object.FindFirstObjectByType<FurnitureContextMenu>();
            var characterMenu = Object.FindFirstObjectByType<PlayerContextMenu>();
            // Any menu on the registry counts, as do the furniture and
            // character context menus.
            if (!UIMenuManager.AnyRegisteredMenuOpen
                && !(furnitureMenu != null && furnitureMenu.IsOpen)
                && !(characterMenu != null && characterMenu.IsOpen))
                guiBlocksInput = false;
        }

        /// <summary>Walk to a world position via BFS pathfinding. Returns true if a walk was set up.</summary>
        public bool TryWalkTo(Vector3 worldPos)
        {
            // A true point-and-click walk takes the direct route — cancel any
            // lift route that put us on it.
            LevelTeleporter.Current?.CancelRoute();
            // This cancels any running lift route before walking.
            return WalkTo(worldPos, fromRoute: false);
        }

        /// <summary>Route-internal leg: unlike TryWalkTo, does NOT touch the
        /// LevelTeleporter route, so the route is not cancelled by its own
        /// legs.</summary>
        public bool TryWalkRouteLeg(Vector3 worldPos)
        {
            // The running lift route is kept, and in WalkTo an unreachable leg fails instead of
            // starting a new route.
            return WalkTo(worldPos, fromRoute: true);
        }

        /// <summary>
        /// Returns true when a walk started, when a lift route took over, or when the click is
        /// flagged no-walk. In that last case nothing moves.
        /// </summary>
        bool WalkTo(Vector3 worldPos, bool fromRoute)
        {
            // A click flagged as no-walk reports success without moving.
            if (ClickOutcome.NoWalk) return true;
            if (roomManager != null)
            {
                // A stale walk's seat or arrival action must not carry over
                // into this walk.
                targetFurniture = null;
                pendingArrive = null;

                // Grid-based pathfinding
                var goalCell = roomManager.WorldToGrid(worldPos);
                // A click that maps outside the grid starts no walk and returns false.
                if (!roomManager.IsValidCell(goalCell.x, goalCell.y)) return false;

                // A cell taken by furniture is no place to stand: use the
                // nearest free cell instead.
                if (furniturePlacement != null && furniturePlacement.IsCellBlocked(goalCell.x, goalCell.y))
                {
                    var free = FindNearestFreeCell(goalCell);
                    if (free == null) return false;
                    goalCell = free.Value;
                }

                var startCell = roomManager.WorldToGrid(transform.position);
                var path = FindPath(startCell, goalCell);
                // No path on this floor: let the lift plan a route, unless this
                // already is a route leg.
                if (path == null || path.Count == 0)
                {
                    // Only a null path asks the lift for a route. An empty one (already on the
                    // goal cell) just returns false. Route legs never start a nested route, so a
                    // leg with no path fails instead of recursing.
                    if (!fromRoute && path == null
                        && LevelTeleporter.Current != null
                        && LevelTeleporter.Current.StartRoute(this, startCell, goalCell))
                        return true;
                    return false;
                }
                currentPath = path;
                pathIndex = 0;
                SetNextWaypoint();
                // Listeners run before isMoving is set to true.
                PathStarted?.Invoke(path);
                isMoving = true;
                destinationCell = goalCell;
                destinationPulseUntil = Time.time + 0.75f;
            }
            else
            {
                // Direct movement
                targetPosition = worldPos;
                currentPath.Clear();
                isMoving = true;
                destinationCell = roomManager != null ? roomManager.WorldToGrid(worldPos) : (Vector2Int?)null;
                destinationPulseUntil = Time.time + 0.75f;
            }
            return true;
        }

        void UpdateTileFeedback()
        {
            if (roomManager == null) roomManager = Object.FindFirstObjectByType<RoomManager>();
            if (roomManager == null) return;

            Camera cam = Camera.main;
            Vector2Int? walkableCell = null;
            if (cam != null
                // Hovering a window or UI must not light the floor cell behind
                // the pointer.
                && !WindowInputGate.IsPointerOverAnyWindow((Vector2)UnityEngine.Input.mousePosition)
                && !TouchInput.OverUI((Vector2)UnityEngine.Input.mousePosition))
            {
                var isoCam = cam.GetComponent<NorsaVia.Room.IsometricCamera>();
                Vector3 floorPoint;
                if (isoCam != null && isoCam.ScreenToFloor((Vector2)UnityEngine.Input.mousePosition, roomManager, out floorPoint))
                {
                    var cell = roomManager.WorldToGrid(floorPoint);
                    if (roomManager.IsValidCell(cell.x, cell.y)
                        && (furniturePlacement == null || !furniturePlacement.IsCellBlocked(cell.x, cell.y)))
                        walkableCell = cell;
                }
            }
            highlightedCell = walkableCell;

            // The material and both outlines are created together, once. A missing shader skips
            // drawing but keeps the hover cell.
            if (tileOutlineMaterial == null)
            {
                var shader = Shader.Find("Sprites/Default");
                if (shader == null) return;
                tileOutlineMaterial = new Material(shader);
                hoverTileOutline = CreateTileOutline("Hovered walkable tile");
                destinationTileOutline = CreateTileOutline("Walk destination pulse");
            }

            SetTileOutline(hoverTileOutline, highlightedCell, new Color(0.76f, 0.84f, 1f, 0.20f));
            float pulseRemaining = destinationPulseUntil - Time.time;
            if (pulseRemaining <= 0f) destinationCell = null;
            // The pulse envelope fades linearly over the 0.75 s set in WalkTo, times a flicker
            // between 0.35 and 1. With 0.375 s left the envelope is 0.5, and |sin(14t)| repeats
            // about every 0.22 s.
            float pulseStrength = pulseRemaining <= 0f ? 0f
                : Mathf.Clamp01(pulseRemaining / 0.75f) * (0.35f + 0.65f * Mathf.Abs(Mathf.Sin(Time.time * 14f)));
            // The peak alpha is 0.28. SetTileOutline hides the outline once alpha falls to 0.01 or
            // below.
            SetTileOutline(destinationTileOutline, destinationCell, new Color(0.86f, 0.91f, 1f, pulseStrength * 0.28f));
        }

        LineRenderer CreateTileOutline(string objectName)
        {
            var outlineGo = new GameObject(objectName);
            // The outlines are children of the player, so they are destroyed with it. The material
            // is destroyed separately in OnDestroy.
            outlineGo.transform.SetParent(transform, false);
            var line = outlineGo.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.loop = true;
            line.positionCount = 4;
            line.startWidth = line.endWidth = 0.018f;
            line.material = tileOutlineMaterial;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.enabled = false;
            return line;
        }

        void OnDestroy()
        {
            if (Local == this) Local = null;
            if (tileOutlineMaterial != null) Destroy(tileOutlineMaterial);
        }

        void SetTileOutline(LineRenderer line, Vector2Int? cell, Color color)
        {
            // The outline is hidden when there is no cell or the colour is almost transparent. The
            // lines below only run for a real cell.
            if(line==null)return; line.enabled=cell.HasValue&&color.a>0.01f;
            if(!line.enabled)return;
            // Each side is inset by 14% of a cell. With CellSize 1, half = 0.36 and the square is
            // 0.72 wide, centred on the cell.
            float inset=roomManager.CellSize*0.14f;
            float half=roomManager.CellSize*0.5f-inset;
            // The outline is lifted a little above the floor so it is not drawn at the same height
            // as the floor surface.
            Vector3 center=roomManager.GridToWorld(cell.Value.x,cell.Value.y);center.y+=0.025f;
            line.SetPosition(0,center+new Vector3(-half,0f,-half));
            line.SetPosition(1,center+new Vector3(half,0f,-half));
            line.SetPosition(2,center+new Vector3(half,0f,half));
            line.SetPosition(3,center+new Vector3(-half,0f,half));
            line.startColor=line.endColor=color;
        }

/// <summary>Double-clicking a sittable item walks to it and sits; other items keep
/// their context-menu action.</summary>
void UseFurniture(FurnitureObject furniture, Vector2 clickScreenPosition)
{
    if (furniture != null && furniture.Data != null && furniture.Data.canSitOn) WalkToAndSit(furniture, clickScreenPosition);
    var tp = furniture != null ? furniture.GetComponent<TeleporterPad>() : null;
    if (tp != null) TeleporterManager.WalkAndTravel(tp);
    RunDoubleClickAction(furniture);
}

/// <summary>Double-click runs the item's special action, as its context menu
/// would.</summary>
void RunDoubleClickAction(FurnitureObject furniture)
{
    if (furniture == null || furniture.Data == null || furniturePlacement == null) return;
    if (furniturePlacement.HasGhost) return;
    string id = furniture.Data.id;
    var sb0 = NorsaVia.Network.SupabaseClient.Instance;
    string me0 = sb0?.UserId ?? "";
    // The current user owns the item if they may edit the room or placed it. An empty user id is
    // never matched.
    bool mine0 = furniturePlacement.CanEditRoom
        || (!string.IsNullOrEmpty(me0) && furniture.PlacedBy == me0);
    string op = FurnitureContextMenu.SpecialAction(furniture, furniturePlacement);
    // The espresso cart and fortune cookies act for anyone, before the owner check.
    if (id == "cafe_espresso_cart")
    {
        furniturePlacement.DeselectPlaced(); CoffeeCart.Order(furniture); return;
    }
    // Fortune cookies: take one from the bowl.
    if (id == "cafe_fortune_cookies")
    {
        furniturePlacement.DeselectPlaced(); FortuneBowl.Take(furniture); return;
    }
    if (op != null)
    {
        // Music, radio, project and Q&A are open to everyone; everything
        // else stays owner-only.
        bool liftWork = op == "Music" || op == "Radio" || op == "Project" || op == "Q&A";
        // Everyone may run Music, Radio, Project and Q&A. Other special actions need ownership.
        if (!mine0 && !liftWork) return;
        furniturePlacement.DeselectPlaced();
        FurnitureContextMenu.RunSpecial(op, furniture, furniturePlacement);
        return;
    }
}

bool IsFurnitureActionable(FurnitureObject f)
{
    if (f == null || f.Data == null) return false;
    if (f.Data.canSitOn) return true;
    if (furniturePlacement == null) return false;
    var sb = NorsaVia.Network.SupabaseClient.Instance;
    string me = sb != null ? sb.UserId : "";
    return furniturePlacement.CanEditRoom || string.IsNullOrEmpty(f.PlacedBy) || f.PlacedBy == me;
}

void ShowFurnitureHint(FurnitureObject f, Vector2 mousePos)
{
    if (f == null || f.Data == null) return;
    var sb = NorsaVia.Network.SupabaseClient.Instance;
    string me = sb != null ? sb.UserId : "";
    string who = string.IsNullOrEmpty(f.PlacedBy) || f.PlacedBy == me ? "you" : "another guest";
    UITooltipPanel.ShowHint(f.Data.displayName + " — placed by " + who, mousePos, 2.2f);
}
        void SetNextWaypoint()
        {
            if (pathIndex < currentPath.Count)
            {
                var cell = currentPath[pathIndex];
                targetPosition = roomManager.GridToWorld(cell.x, cell.y);
            }
        }

        void HandleMovement()
        {
            if (!isMoving) return;

            // Wait for stand-up animation to complete before walking
            if (character3D != null && character3D.IsGettingUp)
                return;

            // On a level floor the heading and the step are flat — height comes
            // from the surface, with a faster climb, so stairs read as a walk up
            // rather than a shear.
            if (roomManager != null && roomManager.HasLevels)
            {
                Vector3 from = transform.position;
                Vector3 toward = new Vector3(targetPosition.x, from.y, targetPosition.z);
                // The step is flat. Height is handled separately on the next line.
                Vector3 p = Vector3.MoveTowards(from, toward, moveSpeed * Time.deltaTime);
                // Height follows the floor surface at moveSpeed + 1, e.g. 2.5 units/s at the
                // default 1.5, so a stair rise is climbed before the flat step ends.
                p.y = Mathf.MoveTowards(from.y, roomManager.HeightAt(p), (moveSpeed + 1f) * Time.deltaTime);
                transform.position = p;
            }
            else
                transform.position = Vector3.MoveTowards(transform.position, targetPosition, moveSpeed * Time.deltaTime);

            // Flat distance on a level floor — the raised target would otherwise
            // be out of reach of an avatar standing on the ground.
            bool arrived = roomManager != null && roomManager.HasLevels
                ? new Vector2(transform.position.x - targetPosition.x, transform.position.z - targetPosition.z).magnitude < arrivalThreshold
                : Vector3.Distance(transform.position, targetPosition) < arrivalThreshold;
            if (arrived)
            {
                // The snap also takes the waypoint's height, so small MoveTowards errors do not
                // build up from one cell to the next.
                transform.position = targetPosition;
                pathIndex++;

                if (pathIndex < currentPath.Count)
                {
                    SetNextWaypoint();
                }
                else
                {
                    isMoving = false;
                    currentPath.Clear();
                    // The callback is taken and cleared before it runs, so a callback that starts
                    // a new WalkToAndDo keeps its own pendingArrive.
                    var done = pendingArrive;
                    pendingArrive = null;
                    done?.Invoke();

                    // Auto-sit on target furniture
                    if (targetFurniture != null && targetFurniture.Data.canSitOn)
                    {
                        SitOnFurniture(targetFurniture);
                    }
                }
            }
        }

        /// <summary>Read-only reachability probe (no walk is started).</summary>
        public bool CanWalkBetween(Vector2Int a, Vector2Int b)
        {
            // Same cell in and out returns true, since FindPath gives an empty list, not null.
            return FindPath(a, b) != null;
        }

        /// <summary>The closest walkable, unblocked cell on the same level around
        /// a cell that nobody may stand on.</summary>
        Vector2Int? FindNearestFreeCell(Vector2Int blocked)
        {
            // Only the eight direct neighbours are searched, orthogonal ones first. A blocked cell
            // ringed by blocked cells yields null and WalkTo fails.
            int[] dx = { 0, 1, 0, -1, 1, 1, -1, -1 };
            int[] dy = { 1, 0, -1, 0, 1, -1, 1, -1 };
            for (int i = 0; i < 8; i++)
            {
                int nx = blocked.x + dx[i];
                int ny = blocked.y + dy[i];
                if (!roomManager.IsValidCell(nx, ny)) continue;
                // The replacement cell must be on the clicked cell's level and not a stair, so the
                // walk ends on the intended floor.
                if (roomManager.LevelOf(new Vector2Int(nx, ny)) != roomManager.LevelOf(blocked)) continue;
                if (roomManager.IsStairCell(new Vector2Int(nx, ny))) continue;
                if (furniturePlacement != null && furniturePlacement.IsCellBlocked(nx, ny)) continue;
                return new Vector2Int(nx, ny);
            }
            return null;
        }

        /// <summary>BFS pathfinding - 8-directional with wall collision.
        /// Prevents corner cutting: cannot pass diagonal if either adjacent cell is blocked</summary>
        List<Vector2Int> FindPath(Vector2Int start, Vector2Int goal)
        {
            // An empty list means start already equals goal and null means unreachable. WalkTo and
            // CanWalkBetween depend on that difference, so do not merge the two results.
            if (start == goal) return new List<Vector2Int>();

            var visited = new HashSet<Vector2Int>();
            var queue = new Queue<Vector2Int>();
            var parent = new Dictionary<Vector2Int, Vector2Int>();

            queue.Enqueue(start);
            visited.Add(start);

            // 4-direction steps
            Vector2Int[] directions4 = {
                new Vector2Int(1, 0), new Vector2Int(-1, 0),
                new Vector2Int(0, 1), new Vector2Int(0, -1)
            };

            // Diagonal steps
            Vector2Int[] diagonal = {
                new Vector2Int(1, 1), new Vector2Int(1, -1),
                new Vector2Int(-1, 1), new Vector2Int(-1, -1)
            };

            while (queue.Count > 0)
            {
                var current = queue.Dequeue();

                if (current == goal)
                {
                    // Reconstruct path
                    var pathResult = new List<Vector2Int>();
                    var p = goal;
                    // The path holds every cell after start up to and including goal. Start is
                    // left out because the avatar already stands there.
                    while (p != start)
                    {
                        pathResult.Add(p);
                        p = parent[p];
                    }
                    pathResult.Reverse();
                    return pathResult;
                }

                // 4-direction grid
                foreach (var dir in directions4)
                {
                    var next = current + dir;
                    if (visited.Contains(next)) continue;
                    if (!IsCellWalkable(next)) continue;
                    // level boundaries: the step must be allowed between the two cells
                    if (!roomManager.CanStep(current, next)) continue;

                    // Cells are marked visited when queued, not when dequeued, so each cell enters
                    // the queue at most once. A diagonal counts as one step, so the path is
                    // shortest in steps, not in distance.
                    visited.Add(next);
                    parent[next] = current;
                    queue.Enqueue(next);
                }

                // Diagonal - only when both side neighbours are walkable
                foreach (var dir in diagonal)
                {
                    var next = current + dir;
                    if (visited.Contains(next)) continue;
                    if (!IsCellWalkable(next)) continue;

                    // Wall collision check: block corner cutting
                    var wallA = current + new Vector2Int(dir.x, 0);  // horizontal neighbor
                    var wallB = current + new Vector2Int(0, dir.y);  // vertical neighbor

                    // If either horizontal or vertical neighbor is blocked then the diagonal walk is impossible
                    bool wallAWalkable = IsCellWalkable(wallA);
                    bool wallBWalkable = IsCellWalkable(wallB);

                    // A diagonal from (2,2) to (3,3) needs both (3,2) and (2,3) free, so the route
                    // never squeezes between two blocked corners.
                    if (!wallAWalkable || !wallBWalkable) continue;
                    // The two side cells must also be steppable from here. Otherwise a diagonal
                    // could cross a level edge that the orthogonal moves may not cross.
                    if (!roomManager.CanStep(current, next)
                        || !roomManager.CanStep(current, wallA)
                        || !roomManager.CanStep(current, wallB)) continue;
                    visited.Add(next);
                    parent[next] = current;
                    queue.Enqueue(next);
                }
            }

            return null; // unreachable
        }

        /// <summary>Check whether a cell is free for the character to walk through</summary>
        bool IsCellWalkable(Vector2Int cell)
        {
            // The start cell is never tested by FindPath. Only the cells stepped onto must be
            // valid and free.
            if (!roomManager.IsValidCell(cell.x, cell.y)) return false;
            if (furniturePlacement != null && furniturePlacement.IsCellBlocked(cell.x, cell.y)) return false;
            return true;
        }

        /// <summary>Find furniture that can be sat on at a world position</summary>
        FurnitureObject FindSittableFurnitureAt(Vector3 worldPos)
        {
            if (furniturePlacement == null) return null;
            var allFurniture = Object.FindObjectsByType<FurnitureObject>(FindObjectsSortMode.None);
            foreach (var f in allFurniture)
            {
                if (!f.Data.canSitOn) continue;
                if (f.ContainsPoint(worldPos)) return f;
            }
            return null;
        }

        /// <summary>Adjacent walkable cells on the furniture's level, sides first
        /// in an order set by its rotation, then the corners.</summary>
        IEnumerable<Vector2Int> AdjacentWalkableCells(Vector2Int furnitureCell, int furnitureRotation)
        {
            Vector2Int[] dirs;
            // Rotation picks which side is tried first. A negative rotation leaves a negative
            // remainder and uses the default order.
            switch (furnitureRotation % 4)
            {
                case 1: dirs = new[] { new Vector2Int(1, 0), new Vector2Int(0, -1), new Vector2Int(0, 1), new Vector2Int(-1, 0) }; break;
                case 2: dirs = new[] { new Vector2Int(0, -1), new Vector2Int(-1, 0), new Vector2Int(1, 0), new Vector2Int(0, 1) }; break;
                case 3: dirs = new[] { new Vector2Int(-1, 0), new Vector2Int(0, 1), new Vector2Int(0, -1), new Vector2Int(1, 0) }; break;
                default: dirs = new[] { new Vector2Int(0, 1), new Vector2Int(1, 0), new Vector2Int(-1, 0), new Vector2Int(0, -1) }; break;
            }
            // This is an iterator, so walkability is checked as each cell is enumerated, not when
            // the method is called.
            foreach (var dir in dirs)
                if (IsCellWalkable(furnitureCell + dir) && SameLevelAs(furnitureCell, furnitureCell + dir))
                    yield return furnitureCell + dir;
            // then the corners, never on another level
            foreach (var d in new[] { new Vector2Int(-1, -1), new Vector2Int(1, -1), new Vector2Int(-1, 1), new Vector2Int(1, 1) })
                if (IsCellWalkable(furnitureCell + d) && SameLevelAs(furnitureCell, furnitureCell + d))
                    yield return furnitureCell + d;
        }

        /// <summary>
        /// Without a room manager every cell counts as the same level. Stair cells are never taken
        /// as a place to stand beside furniture.
        /// </summary>
        bool SameLevelAs(Vector2Int a, Vector2Int b)
            => roomManager == null
               || (roomManager.LevelOf(a) == roomManager.LevelOf(b)
                   && !roomManager.IsStairCell(b));

        /// <summary>First adjacent walkable cell on the furniture's level</summary>
        Vector2Int? FindAdjacentWalkableCell(Vector2Int furnitureCell, int furnitureRotation = 0)
        {
            Vector2Int[] dirs;
            switch (furnitureRotation % 4)
            {
                case 0: dirs = new[] { new Vector2Int(0, 1), new Vector2Int(1, 0), new Vector2Int(-1, 0), new Vector2Int(0, -1) }; break;
                case 1: dirs = new[] { new Vector2Int(1, 0), new Vector2Int(0, -1), new Vector2Int(0, 1), new Vector2Int(-1, 0) }; break;
                case 2: dirs = new[] { new Vector2Int(0, -1), new Vector2Int(-1, 0), new Vector2Int(1, 0), new Vector2Int(0, 1) }; break;
                case 3: dirs = new[] { new Vector2Int(-1, 0), new Vector2Int(0, 1), new Vector2Int(0, -1), new Vector2Int(1, 0) }; break;
                default: dirs = new[] { new Vector2Int(0, 1), new Vector2Int(1, 0), new Vector2Int(-1, 0), new Vector2Int(0, -1) }; break;
            }
            foreach (var dir in dirs)
            {
                var cell = furnitureCell + dir;
                if (IsCellWalkable(cell) && SameLevelAs(furnitureCell, cell))
                    return cell;
            }
            // Then the diagonal corners
            foreach (var d in new[] { new Vector2Int(-1, -1), new Vector2Int(1, -1), new Vector2Int(-1, 1), new Vector2Int(1, 1) })
            {
                var cell = furnitureCell + d;
                if (IsCellWalkable(cell) && SameLevelAs(furnitureCell, cell))
                    return cell;
            }
            return null;
        }

        /// <summary>Immediately sit on a piece of furniture</summary>
        void SitOnFurniture(FurnitureObject furniture)
        {
            if (furniture == null || !furniture.Data.canSitOn) return;
            // Another player may have taken the seat while you walked
            if (SeatTaken(furniture.GetSitPosition(targetSeatIndex)))
            {
                int fresh = FindAvailableSeat(furniture, null);
                if (fresh < 0)
                {
                    targetFurniture = null;
                    SaySeatTaken();
                    return;
                }
                targetSeatIndex = fresh;
            }
            lastSeat = furniture;
            Debug.Log("[Sit] target=" + furniture.Data.id);
            NorsaVia.Progression.AchievementStore.Event("sit");
            // Sitting counts toward the first quests.
            NorsaVia.UI.FirstQuests.Note(NorsaVia.UI.FirstQuests.Step.Sit);

            currentPath.Clear();
            isMoving = false;
            isSitting = true;
            targetFurniture = null;

            // Total sit time is the delay plus the slide: 0.5 s for chairs and stools, 0.7 s on
            // the floor, 0.9 s otherwise.
            switch (furniture.Data.sitType)
            {
                case SitType.Chair:
                case SitType.BarStool:
                    slideDelay = 0.2f;
                    slideDuration = 0.3f;
                    break;
                case SitType.Floor:
                    slideDelay = 0.3f;
                    slideDuration = 0.4f;
                    break;
                default:
                    slideDelay = 0.4f;
                    slideDuration = 0.5f;
                    break;
            }

            // This reads targetSeatIndex after the re-check above, so it can differ from the seat
            // first walked to.
            Vector3 seatPos = furniture.GetSitPosition(targetSeatIndex);
            slideFrom = transform.position;
            slideTo = seatPos;
            slideTimer = 0f;
            isSlidingToSeat = true;
            // targetPosition points at the seat so TargetPosition reports where the avatar ends
            // up.
            targetPosition = seatPos;

            // Trigger sit animation on 3D character
            if (character3D != null)
                character3D.PlaySitAnimation(furniture.Data.sitType, furniture.Rotation);
        }

        /// <summary>Walk to furniture then sit</summary>
        public void WalkToAndSit(FurnitureObject furniture, System.Nullable<Vector2> clickScreenPosition = null)
        {
            if (furniture == null || !furniture.Data.canSitOn) return;
            if (roomManager == null) return;
            if (furniturePlacement == null) furniturePlacement = Object.FindFirstObjectByType<FurniturePlacement>();
            // The avatar stands before the seat search, so its own seat counts as free.
            if (isSitting) StandUp();

            // If someone else holds the clicked seat, pick the free one nearest
            // to the click instead of refusing
            var myCell = roomManager.WorldToGrid(transform.position);
            int seat = FindAvailableSeat(furniture, clickScreenPosition);
            // No free seat: show the toast and leave targetFurniture and the current walk
            // untouched.
            if (seat < 0) { SaySeatTaken(); return; }
            targetFurniture = furniture;
            targetSeatIndex = seat;

            var furnitureCell = furniture.GridPosition;
            var adjacentCells = AdjacentWalkableCells(furnitureCell, furniture.Rotation);

            // Cells are tried in AdjacentWalkableCells order and the first reachable one wins. It
            // is not necessarily the nearest.
            foreach (var adj in adjacentCells)
            {
                // Already next to the seat: sit in place without walking.
                if (adj == myCell) { SitOnFurniture(furniture); return; }

                var path = FindPath(myCell, adj);
                if (path != null && path.Count > 0)
                {
                    currentPath = path;
                    pathIndex = 0;
                    SetNextWaypoint();
                    isMoving = true;
                    return;
                }
            }

            // No adjacent cell is reachable. The avatar has already stood up if it was seated.
            targetFurniture = null;
            Debug.Log("[Sit] No walkable route to " + furniture.Data.id);
        }

        /// <summary>Walk next to furniture and run <paramref name="onArrive"/> once
        /// there — no auto-sit. Returns false when no path to a cell next to it
        /// exists, so the caller can fall back to the direct walk.</summary>
        public bool WalkToAndDo(FurnitureObject furniture, System.Action onArrive)
        {
            if (furniture == null || roomManager == null) return false;
            if (furniturePlacement == null) furniturePlacement = Object.FindFirstObjectByType<FurniturePlacement>();
            if (isSitting) StandUp();
            targetFurniture = null; // no auto-sit on arrival
            pendingArrive = null;

            var myCell = roomManager.WorldToGrid(transform.position);
            foreach (var adj in AdjacentWalkableCells(furniture.GridPosition, furniture.Rotation))
            {
                // Already next to it: the callback runs at once and no walk starts.
                if (adj == myCell) { onArrive?.Invoke(); return true; }
                var path = FindPath(myCell, adj);
                if (path != null && path.Count > 0)
                {
                    currentPath = path;
                    pathIndex = 0;
                    SetNextWaypoint();
                    PathStarted?.Invoke(path);
                    isMoving = true;
                    // The callback is stored only once a path exists, so a failed attempt leaves
                    // none behind.
                    pendingArrive = onArrive;
                    return true;
                }
            }
            // No route: the avatar has still stood up if it was seated.
            return false;
        }

        /// <summary>Another character standing/sitting on this exact spot right now.</summary>
        bool SeatTaken(Vector3 seatPosition)
        {
            var spot = new Vector2(seatPosition.x, seatPosition.z);
            // Local avatars and remote players live in different registries
            // (PlayerController vs. RemotePlayer), but both occupy a seat.
            foreach (var other in Object.FindObjectsByType<PlayerController>(FindObjectsSortMode.None))
            {
                if (other == this || !other.IsSitting) continue;
                var op = other.transform.position;
                // Anyone within 0.3 world units of the seat on the floor plane (x, z) holds it.
                // Height is ignored.
                if ((new Vector2(op.x, op.z) - spot).magnitude < 0.3f) return true;
            }
            // A remote player on the spot counts whether or not it is sitting. Local controllers
            // count only when seated, and this one never does.
            foreach (var rp in Object.FindObjectsByType<Network.RemotePlayer>(FindObjectsSortMode.None))
            {
                if (rp == null) continue;
                var rpp = rp.transform.position;
                if ((new Vector2(rpp.x, rpp.z) - spot).magnitude < 0.3f) return true;
            }
            return false;
        }

        static void SaySeatTaken()
        {
            var toast = Object.FindFirstObjectByType<ToastNotificationUI>();
            if (toast != null)
                toast.ShowToast("!", "Seat taken", "Someone is sitting there.",
                    new Color(0.95f, 0.45f, 0.4f));
        }

        /// <summary>The free seat nearest the click (screen distance); -1 if all taken.</summary>
        int FindAvailableSeat(FurnitureObject furniture, System.Nullable<Vector2> clickScreenPosition)
        {
            // A SeatCount of 0 or below is treated as one seat, index 0.
            int seats = Mathf.Max(1, furniture.SeatCount);
            var cam = Camera.main;
            // Without a click, the seat nearest the furniture's own screen position wins.
            Vector2 anchor = clickScreenPosition ?? (cam != null
                ? (Vector2)cam.WorldToScreenPoint(furniture.transform.position)
                : Vector2.zero);
            int best = -1;
            float bestDist = float.MaxValue;
            for (int i = 0; i < seats; i++)
            {
                var p = furniture.GetSitPosition(i);
                if (SeatTaken(p)) continue;
                var sp = cam != null ? (Vector2)cam.WorldToScreenPoint(p) : (Vector2)p;
                float distSq = (sp - anchor).sqrMagnitude;
                // The comparison is strict, so on equal distance the lower seat index is kept. If
                // every seat is taken the result stays -1.
                if (distSq < bestDist) { bestDist = distSq; best = i; }
            }
            return best;
        }


        public void SitAt(Vector3 seatWorldPos, SitType sitType = SitType.Chair, int rotation = 0)
        {
            Audio.UISoundManager.Play(Audio.UISound.Sit);
            currentPath.Clear();
            isMoving = false;
            isSitting = true;
            lastSeat = null; // custom poses own their final position

            // Snap to seat position (for remote sync)
            transform.position = seatWorldPos;
            targetPosition = transform.position;

            // Without a 3D character, sitting is shown by squashing to 80% height. StandUp and
            // UpdateIdleAnimation restore full scale.
            if (character3D != null)
                character3D.PlaySitAnimation(sitType, rotation);
            else
                transform.localScale = new Vector3(1f, 0.8f, 1f);
        }

        /// <summary>Jump to a world position immediately, cancelling whatever
        /// the character was doing first.</summary>
        public void JumpTo(Vector3 world)
        {
            if (isSitting) StandUp();
            currentPath.Clear();
            isMoving = false;
            // Stops any seat slide too, so it cannot pull the avatar back after the jump.
            isSlidingToSeat = false;
            pendingArrive = null;
            targetFurniture = null;
            transform.position = world;
            targetPosition = world;
        }

        public void StandUp()
        {
            isSitting = false;
            transform.localScale = Vector3.one;
            if (character3D != null) character3D.StandUp();
        }

        void UpdateIdleAnimation()
        {
            // Whenever the avatar is not seated, scale is reset each frame, undoing the SitAt
            // squash.
            if (!isSitting)
                transform.localScale = Vector3.one;
        }

        void UpdateSortingOrder()
        {
            if (spriteRenderer != null)
            {
                // Higher avatars get a lower order: y = 2 gives 100 - 20 = 80, y = -1 gives 110.
                spriteRenderer.sortingOrder = 100 + Mathf.RoundToInt(-transform.position.y * 10f);
            }
        }

        public void SetSittingState(bool sitting)
        {
            // Only the flag and the walk change. lastSeat and the animation are left as they are.
            isSitting = sitting;
            if (sitting)
            {
                currentPath.Clear();
                isMoving = false;
                targetPosition = transform.position;
            }
        }
    }
}
