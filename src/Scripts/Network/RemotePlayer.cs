/*
 * Drives one avatar whose moves come over the network. Initialize builds its 3D character, a name
 * label and a status label, then starts a profile poll that refreshes outfit and admin badge.
 * SetTargetPosition and SetPath set goals that Update walks, snaps or climbs toward each frame,
 * seating the avatar on a nearby seat point once it stops. Outfits come from a static per-user
 * JSON cache, from the poll, or from ApplyOutfitJson, and are rebuilt only when the JSON string
 * changes. Acting as the room bot, OrderCoffeeFromNPC starts ServeRoutine, which keeps Busy set
 * until the item is handed over. StartFadeOut suspends movement, fades everything out and destroys
 * the object.
 */
using UnityEngine;
using TMPro;
using NorsaVia.Character;
using NorsaVia.Chat;
using System.Collections;
using System.Collections.Generic;
using NorsaVia.Furniture;
using NorsaVia.Room;
using NorsaVia.Player;
using NorsaVia.UI;
using NorsaVia.Testing;

namespace NorsaVia.Network
{
    /// <summary>
    /// A player controlled over the network. Receives target positions or whole
    /// paths and interpolates between the waypoints they list.
    /// </summary>
    public class RemotePlayer : MonoBehaviour
    {
        private int syncedFacing = -1; // remote player's own facing, synced over lobby
        /// <summary>
        /// Remaining points of a path from SetPath, with height flattened to 0. Update takes the
        /// next one once the avatar is within 0.05 of the current target, and SetTargetPosition or
        /// a new SetPath empties it.
        /// </summary>
        private readonly Queue<Vector3> waypoints = new Queue<Vector3>();

        public string UserId { get { return cachedUserId; } }
        public string DisplayName { get { return cachedUserName; } }

        /// <summary>Whether the mouse ray falls on this player's body and is not
        /// hidden behind furniture.</summary>
        public bool ContainsRay(Ray ray)
        {
            // Falls back to GetComponent when Initialize has not yet stored the character.
            Character3DDirect c = character3D != null ? character3D : GetComponent<Character3DDirect>();
            if (c == null) return false;
            float hitDist;
            // hitDist is the distance along the ray to the body, so only furniture nearer than
            // that point counts as hiding it.
            if (!c.TryGetHitDistance(ray, out hitDist)) return false;

            FurniturePlacement placement = FindFirstObjectByType<FurniturePlacement>();
            // With no FurniturePlacement in the scene nothing can occlude, so any body hit counts.
            return placement == null || !placement.FurnitureOccludesRayHit(ray, hitDist);
        }

        /// <summary>
        /// Fills the identity fields, start point, character and both labels that Update, ShowName
        /// and the serve code read, then starts the outfit poll for ordinary users.
        /// </summary>
        public void Initialize(string userId, string userName, Vector3 startPos)
        {
            cachedUserId = userId;
            cachedUserName = userName;
            transform.position = startPos;
            // targetPosition defaults to the zero vector, so without this the first Update would
            // walk the avatar toward the origin.
            targetPosition = startPos;

            CharacterCustomization remoteCustomization;
            // The fixed id gets the Barista look. Every other id gets the customization
            // SeededRandom returns for it, which lasts until a saved outfit arrives.
            if (userId == "npc-test-friend-001") remoteCustomization = CharacterCustomization.Barista();
            else remoteCustomization = CharacterCustomization.SeededRandom(userId);

            character3D = gameObject.AddComponent<Character3DDirect>();
            character3D.SetCustomization(remoteCustomization);

            // Pre-load known outfit JSON before first frame
            string knownOutfit;
            // KnownOutfits is static, so a user already seen this session gets their last outfit
            // at once instead of waiting for the first profile fetch.
            if (KnownOutfits.TryGetValue(userId, out knownOutfit))
                ApplySavedOutfit(knownOutfit);

            // The fixed id and ids starting with "crowd-" never poll, so they keep whatever look
            // was set above.
            if (userId != "npc-test-friend-001" && !userId.StartsWith("crowd-"))
                StartCoroutine(OutfitSyncLoop(userId));

            // Name tag
            nameTagObj = new GameObject("NameTag");
            nameTagObj.transform.SetParent(transform);
            // Starting height only. Update moves the label to character3D.NameTagHeight every
            // frame.
            nameTagObj.transform.localPosition = new Vector3(0, 1.2f, 0);

            nameTagText = nameTagObj.AddComponent<TextMeshPro>();
            // Rich text stays off so a name with tags shows as typed. ShowName switches it on only
            // for the admin badge.
            nameTagText.richText = false;
            nameTagText.text = userName;
            nameTagText.fontSize = 1.3f;
            nameTagText.alignment = TextAlignmentOptions.Center;
            nameTagText.color = new Color(0.95f, 0.90f, 0.82f, 0.85f);
            nameTagText.sortingOrder = 300;
            nameTagText.rectTransform.sizeDelta = new Vector2(4f, 1f);
            // The second argument is true only for the fixed id.
            PlayerNameTag.AttachPill(nameTagText, userId == "npc-test-friend-001");

            // Status text
            GameObject statusObj = new GameObject("StatusTag");
            statusObj.transform.SetParent(transform);
            // Sits 0.2 below the name label. Unlike the name label, Update only rotates it and
            // never moves it.
            statusObj.transform.localPosition = new Vector3(0, 1f, 0);

            statusText = statusObj.AddComponent<TextMeshPro>();
            statusText.richText = false;
            statusText.text = "";
            statusText.fontSize = 1.0f;
            statusText.alignment = TextAlignmentOptions.Center;
            statusText.color = new Color(0.76f, 0.6f, 0.42f, 0.65f);
            statusText.fontStyle = FontStyles.Italic;
            statusText.sortingOrder = 300;
            statusText.rectTransform.sizeDelta = new Vector2(5f, 0.6f);
        }

        /// <summary>
        /// Stores the status and shows it. A null or empty status clears the label, and before
        /// Initialize only the stored value changes.
        /// </summary>
        public void UpdateStatus(string status)
        {
            cachedStatus = status;
            if (statusText != null)
            {
                statusText.text = string.IsNullOrEmpty(status) ? "" : status;
            }
        }

        /// <summary>
        /// Update applies this only while the avatar stands still. SetPath resets it to -1, which
        /// means no synced facing.
        /// </summary>
        public void SetFacing(int direction) { syncedFacing = direction; }

        /// <summary>Direct goal update — drops any queued path and walks
        /// straight toward this point.</summary>
        public void SetTargetPosition(float x, float y)
        {
            // Clearing first stops a pending path from taking over this goal on the next frame.
            // The y argument becomes world Z, and height stays 0 for Update to work out.
            waypoints.Clear();
            targetPosition = new Vector3(x, 0f, y);
        }

        /// <summary>
        /// Example: [(1,2,3),(4,5,6)] queues (1,0,3) and (4,0,6). The first becomes the target at
        /// once and the second waits. A null or empty list empties the queue and keeps the old
        /// target.
        /// </summary>
        public void SetPath(List<Vector3> points)
        {
            waypoints.Clear();
            // Facing resets on a path, so movement direction drives the body until a new SetFacing
            // arrives.
            syncedFacing = -1;
            if (points == null || points.Count == 0) return;
            foreach (Vector3 p in points) waypoints.Enqueue(new Vector3(p.x, 0f, p.z));
            targetPosition = waypoints.Dequeue();
        }

        /// <summary>
        /// Set by RefreshOutfitNow and read by the poll loop's wait. It is cleared only when a
        /// request actually starts.
        /// </summary>
        private bool outfitNow; // force an immediate refresh instead of waiting out the interval

        public void RefreshOutfitNow() { outfitNow = true; }

        /// <summary>
        /// Polls the profile until the object is destroyed. The random 0–1 s first delay spreads
        /// out the fetches of players who spawn together.
        /// </summary>
        private IEnumerator OutfitSyncLoop(string userId)
        {
            yield return new WaitForSeconds(Random.Range(0f, 1f));
            while (this != null)
            {
                SupabaseClient sb = SupabaseClient.Instance;
                // A request whose callback was dropped must not wedge the loop
                // forever — expire it after a bit.
                bool stalledRequest = outfitRequestInFlight && Time.time - outfitRequestStartedAt > 60f;
                // No request goes out while fading, before the client is configured, or while a
                // request is still pending and less than 60 s old.
                if (sb != null && sb.IsConfigured && !isFading && (!outfitRequestInFlight || stalledRequest))
                {
                    outfitRequestInFlight = true;
                    outfitRequestStartedAt = Time.time;
                    outfitNow = false;
                    sb.GetProfile(userId, delegate(ProfileData profile)
                    {
                        outfitRequestInFlight = false;
                        // The callback can come after the object is destroyed. This check stops
                        // outfit and badge work on a dead object, while the flag above is still
                        // reset.
                        if (this == null) return;
                        // A null profile passes null, which ApplySavedOutfit ignores, so the
                        // current look stays and the admin badge is turned off.
                        ApplySavedOutfit(profile == null ? null : profile.outfit);
                        SetAdmin(profile != null && profile.ShowsAdminBadge);
                    }, delegate(string err)
                    {
                        // Errors only clear the flag, so the next cycle retries.
                        outfitRequestInFlight = false;
                    });
                }
                // The wait comes from NetPolicy.PollInterval, given the 90 s base, the current
                // NetHealth failure count and 300.
                float wait = NetPolicy.PollInterval(OutfitRefreshSeconds, NetHealth.Failures, 300f);
                // Sleep in small slices so a forced refresh actually gets in.
                yield return null;
                // Counts frame time down, and ends early when RefreshOutfitNow sets the flag.
                while (wait > 0f && !outfitNow) { wait -= Time.deltaTime; yield return null; }
            }
        }

        /// <summary>
        /// Public entry for outfit JSON from outside the poll. It goes through the same dedupe and
        /// cache as the profile path.
        /// </summary>
        public void ApplyOutfitJson(string outfitJson)
        {
            ApplySavedOutfit(outfitJson);
        }

        /// <summary>
        /// Ignores empty JSON, unparseable JSON and JSON equal to the last applied string, so a
        /// poll returning the same outfit rebuilds nothing.
        /// </summary>
        private void ApplySavedOutfit(string outfitJson)
        {
            if (this == null || character3D == null || string.IsNullOrEmpty(outfitJson)) return;
            if (outfitJson == appliedOutfitJson) return;
            CharacterCustomization remote = null;
            // Malformed JSON can make JsonUtility throw. That case is treated as no outfit.
            try { remote = JsonUtility.FromJson<CharacterCustomization>(outfitJson); }
            catch (System.Exception) { remote = null; }
            if (remote == null) return;
            // The dedupe string and the shared cache are updated only after a successful parse.
            appliedOutfitJson = outfitJson;
            if (!string.IsNullOrEmpty(cachedUserId))
            {
                // A later RemotePlayer for the same user id starts with this outfit in Initialize.
                KnownOutfits[cachedUserId] = outfitJson;
            }
            character3D.SetCustomization(remote);
            character3D.ApplyCustomizationLive(remote);
        }

        public void UpdateName(string newName)
        {
            cachedUserName = newName;
            ShowName();
        }

        public bool IsAway { get { return away; } }

        /// <summary>
        /// Repeating the current value does nothing. Away shows "zZ" after the name and dims the
        /// body to alpha 0.55.
        /// </summary>
        public void SetAway(bool value)
        {
            if (away == value) return;
            away = value;
            ShowName();
            // Skipped mid-fade so it can't undo the fade-out.
            if (character3D != null && !isFading) character3D.SetAlpha(away ? 0.55f : 1f);
        }

        /// <summary>
        /// Reached only from the profile callback. The destroyed check and the unchanged-value
        /// check keep the label from being rebuilt on every poll.
        /// </summary>
        private void SetAdmin(bool value)
        {
            if (this == null || isAdmin == value) return;
            isAdmin = value;
            ShowName();
        }

        // Away guests show "name zZ".
        private void ShowName()
        {
            // Does nothing before Initialize has made the label.
            if (nameTagText == null) return;
            // Example: "Guest" while away becomes "Guest zZ". As admin it becomes
            // "<color=#FFD700>[Admin]</color> Guest zZ".
            string text = away ? cachedUserName + " zZ" : cachedUserName;
            nameTagText.richText = isAdmin;
            if (isAdmin)
            {
                // A zero-width space after "<" keeps a name like "<3" out of the
                // rich-text parser — only this admin badge is markup.
                text = "<color=#FFD700>[Admin]</color> " + (text ?? "").Replace("<", "<\u200B");
            }
            if (nameTagText.text == text) return; // polling refresh — same answer
            nameTagText.text = text;
            // The pill is re-laid out only when the text actually changed.
            PlayerNameTag.RelayoutPill(nameTagText);
        }

        /// <summary>
        /// Called from Update while the avatar stands still, at most every 0.5 s of unscaled time.
        /// The fixed id never sits.
        /// </summary>
        private void TrySitRemote()
        {
            if (character3D == null || Time.unscaledTime < nextSitCheck) return;
            if (cachedUserId == "npc-test-friend-001") return;
            nextSitCheck = Time.unscaledTime + 0.5f;

            FurniturePlacement placement = FindFirstObjectByType<FurniturePlacement>();
            RoomManager room = FindFirstObjectByType<RoomManager>();
            if (placement == null || room == null) return;

            // The avatar must stand on a seat's cell, and then only a seat point within 0.35
            // horizontally is used.
            Vector2Int cell = room.WorldToGrid(transform.position);
            FurnitureObject seat = placement.FindSeatAtCell(cell);
            if (seat == null || seat.Data == null) return;

            // Example: seat points 0.2 and 0.5 away pick the first. If no point is under 0.35, the
            // avatar does not sit.
            int bestSeat = -1; float best = 0.35f;
            for (int i = 0; i < seat.SeatCount; i++)
            {
                Vector3 p = seat.GetSitPosition(i);
                float d = Vector2.Distance(new Vector2(p.x, p.z), new Vector2(transform.position.x, transform.position.z));
                if (d < best) { best = d; bestSeat = i; }
            }
            if (bestSeat < 0) return;

            sittingOn = seat;
            // The goal is stored so Update can stand the avatar up once the goal moves more than
            // 0.15 from it.
            targetAtSit = targetPosition;
            // Snaps onto the chosen seat point and reports the avatar as not moving before the sit
            // animation starts.
            transform.position = seat.GetSitPosition(bestSeat);
            character3D.SetRemoteMovement(false, transform.position);
            character3D.PlaySitAnimation(seat.Data.sitType, seat.Rotation);
        }

        /// <summary>
        /// Clears the seat and any held item, then sets the avatar down at floor height for its
        /// current XZ, or at y 0 with no RoomManager.
        /// </summary>
        private void StandUpRemote()
        {
            sittingOn = null;
            if (character3D != null) { character3D.StandUp(); character3D.SetHeldItemTransient(null); }
            Vector3 standPos = new Vector3(transform.position.x, 0f, transform.position.z);
            RoomManager rh = FindFirstObjectByType<RoomManager>();
            if (rh != null) standPos.y = rh.HeightAt(standPos);
            transform.position = standPos;
        }

        public bool IsFading { get { return isFading; } }
        /// <summary>
        /// Fades over 0.5 s. Calling it again restarts the timer, and it cannot be undone.
        /// </summary>
        public void StartFadeOut()
        {
            isFading = true;
            fadeTimer = FADE_DURATION;
        }

        // Update is called once per frame
        void Update()
        {
            // While fading, movement, sitting and label billboarding are all skipped.
            if (isFading)
            {
                NreWatch.Tag = "rp_fade";
                fadeTimer -= Time.deltaTime;
                // Example: with 0.25 s left, body and labels are drawn at alpha 0.5.
                float timerAlpha = Mathf.Clamp01(fadeTimer / FADE_DURATION);
                if (character3D != null) character3D.SetAlpha(timerAlpha);
                if (nameTagText != null) nameTagText.alpha = timerAlpha;
                if (statusText != null) statusText.alpha = timerAlpha;

                if (fadeTimer <= 0f)
                {
                    // Destroy takes effect after this frame, so the return below still runs.
                    Destroy(gameObject);
                }
                return; // Skip movement when fading
            }

            // Height is dropped from the current point. Goals from SetTargetPosition and SetPath
            // also carry y 0.
            Vector3 pos = new Vector3(transform.position.x, 0f, transform.position.z);
            // Moves on at most one waypoint per frame, once within 0.05 of the current target.
            if (waypoints.Count > 0 && (targetPosition - pos).magnitude < 0.05f)
                targetPosition = waypoints.Dequeue();
            Vector3 delta = targetPosition - pos;
            float dist = delta.magnitude;

            // Leave the seat as soon as the target moves elsewhere.
            if (sittingOn != null && Vector3.Distance(targetPosition, targetAtSit) > 0.15f)
                StandUpRemote();

            // Only animate the body on X/Z movement. Vertical drift in
            // the direction vector was making the body sink on slopes.
            if (sittingOn == null)
            {
            if (levelRoom == null) levelRoom = FindFirstObjectByType<RoomManager>();
            // A long hop across a height change or onto another island is a climb, not a walk.
            bool climbing = levelRoom != null && levelRoom.HasLevels && dist > levelRoom.CellSize * 1.6f
                && (Mathf.Abs(levelRoom.HeightAt(targetPosition) - levelRoom.HeightAt(pos)) > 0.3f || !levelRoom.SameIsland(levelRoom.WorldToGrid(targetPosition), levelRoom.WorldToGrid(pos)));
            // Example: a goal 7 away snaps. A goal 2 away with a 0.5 height change and cell size 1
            // (2 > 1.6) counts as a climb and snaps. Otherwise the avatar moves at max(1.5,
            // 1.2×dist) units per second, so a goal 4 away closes at 4.8.
            if (dist > 6f || climbing)
            { // snap teleports and climbs; a normal walk animates
                // Pads get the origin and the destination before the jump.
                if (levelRoom != null && levelRoom.Pads != null) levelRoom.Pads.OnRemoteSnap(gameObject, pos, targetPosition);
                transform.position = targetPosition;
            }
            else
                transform.position = Vector3.MoveTowards(pos, targetPosition, Mathf.Max(1.5f, dist * 1.2f) * Time.deltaTime);

            // Smooth the height follow — a stepped point reads as a hitch.
            if (levelRoom != null && levelRoom.HasLevels)
            {
                Vector3 next = transform.position;
                // The step above ignores the earlier height, so prevRemoteY carries the eased
                // height between frames. Height changes by at most 3 units per second, about 0.05
                // per frame at 60 fps.
                next.y = Mathf.MoveTowards(prevRemoteY, levelRoom.HeightAt(next), 3f * Time.deltaTime);
                // Snaps and climbs land at floor height at once instead of easing.
                if (climbing || dist > 6f) next.y = levelRoom.HeightAt(next);
                transform.position = next;
            }
            prevRemoteY = transform.position.y;

            // Below 0.03 the avatar counts as stopped. Synced facing and seat checks happen only
            // then.
            bool moving = dist > 0.03f;
            if (character3D != null) character3D.SetRemoteMovement(moving, targetPosition);
            if (!moving)
            {
                // A synced facing applies only once the avatar stops, so walking direction rules
                // while it moves.
                if (syncedFacing >= 0 && character3D != null) character3D.SetDirection(syncedFacing);
                TrySitRemote(); // throttled — cheap when nothing is near
            }
            } // end sittingOn == null

            // Always face the camera
            if (Camera.main != null)
            {
                // The name label follows the character's NameTagHeight every frame, and both
                // labels copy the camera rotation.
                if (nameTagObj != null) { nameTagObj.transform.rotation = Camera.main.transform.rotation; if (character3D != null) nameTagObj.transform.localPosition = new Vector3(0, character3D.NameTagHeight, 0); }
                if (statusText != null) statusText.transform.rotation = Camera.main.transform.rotation;
            }
        }

        private Vector3 targetPosition;
        private string cachedUserId;
        private GameObject nameTagObj;
        private TextMeshPro nameTagText;
        private TextMeshPro statusText;

        private string cachedUserName;
        private string cachedStatus;

        private Character3DDirect character3D;
        /// <summary>
        /// Base poll period in seconds, passed to NetPolicy.PollInterval.
        /// </summary>
        private const float OutfitRefreshSeconds = 90f;

        /// <summary>
        /// Last JSON applied to this avatar, compared against in ApplySavedOutfit.
        /// </summary>
        private string appliedOutfitJson;
        private bool outfitRequestInFlight;
        private float outfitRequestStartedAt;

        private bool away;
        private bool isAdmin;
        /// <summary>
        /// Non-null while seated. Update then skips all movement except the check for standing up.
        /// </summary>
        private FurnitureObject sittingOn;
        private Vector3 targetAtSit;
        private float nextSitCheck;
        /// <summary>
        /// Filled lazily by Update and reused after that.
        /// </summary>
        private RoomManager levelRoom;
        private float prevRemoteY;
        private bool isFading;
        private float fadeTimer;
        private const float FADE_DURATION = 0.5f;

        /// <summary>True while a serve is in progress.</summary>
        public bool Busy { get; private set; }

        /// <summary>
        /// True while waypoints remain or the avatar is more than 0.06 from the target in XZ.
        /// </summary>
        public bool IsWalking { get { return waypoints.Count > 0 || !AtTarget; } }
        private bool AtTarget { get { return Vector2.Distance(new Vector2(transform.position.x, transform.position.z),
                                                               new Vector2(targetPosition.x, targetPosition.z)) < 0.06f; } }

        /// <summary>
        /// Ignored while Busy or with no PlayerController. A seated visitor is served at their
        /// seat. Otherwise the nearest sittable furniture is picked, with floor seats scoring
        /// distance ×1.5, and the visitor is sent to it. Example: a chair at 4 and a cushion at 3
        /// give the cushion 4.5, so the chair wins.
        /// </summary>
        public void OrderCoffeeFromNPC()
        {
            if (Busy) return;
            PlayerController player = FindFirstObjectByType<PlayerController>();
            if (player == null) return;
            FurniturePlacement placement = FindFirstObjectByType<FurniturePlacement>();
            RoomManager rh = FindFirstObjectByType<RoomManager>();
            FurnitureObject seat = null;
            if (player.IsSitting && placement != null && rh != null)
                seat = placement.FindSeatAtCell(rh.WorldToGrid(player.transform.position));
            if (seat == null)
            {
                // Visitor is walking — nearest seat or floor to wherever they are
                float bestD = float.MaxValue;
                foreach (FurnitureObject f in FindObjectsByType<FurnitureObject>(FindObjectsSortMode.None))
                {
                    if (f.Data == null || !f.Data.canSitOn || f.Data.sitType == SitType.None) continue;
                    float d = Vector3.Distance(player.transform.position, f.transform.position);
                    if (f.Data.sitType == SitType.Floor) d *= 1.5f;
                    if (d < bestD) { bestD = d; seat = f; }
                }
                if (seat != null) player.WalkToAndSit(seat);
            }

            // Bot speaks and gestures as it takes the order
            (string line, string held, bool food)[] orderLines = new (string, string, bool)[]
            {
                ("One espresso, coming right up!", "held_set_1_Cup|held_Coffee_Full", false),
                ("A cappuccino with extra foam. Give me a second!", "held_set_2_Cup|held_Coffee_Whip", false),
                ("Red velvet cupcake, fresh from the counter!", "held_Cupcake_RedVelvet", true),
                ("Matcha cupcake for you. Good choice!", "held_Cupcake_Matcha", true),
                ("Strawberry milkshake, on its way!", "held_Milkshake_Strawberry", false)
            };
            // One of the five lines is picked at random, and its held-item string and food flag go
            // with it.
            var chosen = orderLines[Random.Range(0, orderLines.Length)];
            ChatManager chat = FindFirstObjectByType<ChatManager>();
            if (chat != null) chat.CreateBubble(RoomBotConfig.Name, chosen.line, transform.position, false, false, cachedUserId);
            if (character3D != null)
            {
                character3D.Speak(chosen.line);
                character3D.SetExpression(NorsaVia.Character.Character3DDirect.EyeExpression.Happy);
            }
            // seat may be null here, and ServeRoutine then ends in a standing hand-over.
            StartCoroutine(ServeRoutine(player, seat, chosen.held, chosen.food, rh, placement));
        }

        /// <summary>
        /// Keeps Busy set from start to finish and clears it on both exits. Steps: 0.6 s pause,
        /// tray and tray walk, 1.6 s, then up to 25 s waiting for the visitor to sit, then
        /// delivery.
        /// </summary>
        private IEnumerator ServeRoutine(PlayerController player, FurnitureObject seat, string item, bool food, RoomManager rm, FurniturePlacement placement)
        {
            Busy = true;
            Character3DDirect guest;
            // The target before the serve, used for the walk back after a delivery.
            Vector3 startPos = targetPosition;
            if (character3D != null) character3D.CancelAction(); // close out idle/wave so the serve plays clean
            string trayLoad = "held_Tray|" + item;
            yield return new WaitForSeconds(0.6f);
            if (character3D != null)
            {
                // Tray into hand, then the serve plays RIGHT AWAY — no bare-handed
                // walk across the room.
                character3D.SetHeldItemTransient(trayLoad);
                character3D.PlayAction("Tray_Pickup", false);
                character3D.SetLocomotion("Tray_Walk");
            }
            yield return new WaitForSeconds(1.6f);

            // Wait for the visitor to sit down.
            float waited = 0f;
            // Ends when the visitor sits, when player or seat is missing, or after 25 s.
            while (player != null && seat != null && !player.IsSitting && waited < 25f) { waited += Time.deltaTime; yield return null; }

            bool delivered = false;
            // If the visitor never sat, the else branch hands the item over while they stand, for
            // 30 s.
            if (player != null && player.IsSitting && seat != null && rm != null)
            {
                // World-aware serve: try every perimeter neighbour in
                // increasing distance, skipping any whose straight-line
                // path crosses a blocked or invalid cell. Falls back to
                // the nearest counter only if no neighbour is reachable.
                Vector2Int seatCell = seat.GridPosition;
                Vector2Int npcCell = rm.WorldToGrid(transform.position);
                Vector2Int? chosenCell = null;
                float bestScore = float.MaxValue;
                for (int dx = -1; dx <= 1; dx++)
                    for (int dy = -1; dy <= 1; dy++)
                    {
                        if (dx == 0 && dy == 0) continue;
                        Vector2Int cand = seatCell + new Vector2Int(dx, dy);
                        if (!rm.IsValidCell(cand.x, cand.y)) continue;
                        // A blocked cell is still accepted when it is the bot's own cell.
                        if (placement != null && placement.IsCellBlocked(cand.x, cand.y) && cand != npcCell) continue;
                        if (placement != null && placement.FindSeatAtCell(cand) != null) continue;
                        if (!LineIsClear(rm, placement, npcCell, cand)) continue;
                        // Score is grid distance plus 0.3 for diagonals. Example: bot at (0,0) and
                        // seat at (3,0) give (2,0) a score of 2 and (2,1) about 2.54, so (2,0) is
                        // chosen.
                        float d = Vector2Int.Distance(npcCell, cand) + (dx != 0 && dy != 0 ? 0.3f : 0f);
                        if (d < bestScore) { bestScore = d; chosenCell = cand; }
                    }

                // A counter within 2.4 is searched only when no neighbour cell qualifies.
                FurnitureObject counter = chosenCell.HasValue ? null : FindCounterNear(transform.position);
                if (counter != null)
                {
                    // The counter path ends the routine after the pickup, with no walk back.
                    yield return CounterPickup(player, counter, item, food);
                    if (character3D != null) { character3D.SetHeldItemTransient(null); character3D.SetLocomotion(null); }
                    Busy = false; yield break;
                }

                // With neither a cell nor a counter, the bot serves from where it stands.
                // delivered stays false, so it does not walk back.
                if (chosenCell.HasValue)
                {
                    Vector3 standPos = rm.GridToWorld(chosenCell.Value.x, chosenCell.Value.y);
                    SetTargetPosition(standPos.x, standPos.z);
                    float walkT = 0;
                    // Gives up walking after 15 s and serves from wherever it got to.
                    while (!AtTarget && walkT < 15f) { walkT += Time.deltaTime; yield return null; }
                    yield return new WaitForSeconds(0.15f);
                    delivered = true;
                }

                bool sofaDrop = seat.Data.sitType == SitType.Floor || seat.Data.sitType == SitType.Sofa; // a tall serve pose reads wrong on low seats
                if (character3D != null) { character3D.FacePoint(player.transform.position); character3D.PlayAction(sofaDrop ? "Tray_Serve_Short" : "Tray_Serve_Tall", false); }
                yield return new WaitForSeconds(0.9f); // clip start -> mesh swap

                // Hand-off: tray -> hand-held, visitor drinks WHILE SEATED.
                if (character3D != null) character3D.SetHeldItemTransient("held_Tray");
                guest = player != null ? player.GetComponent<Character3DDirect>() : null;
                if (guest != null && player.IsSitting)
                {
                    guest.SetHeldItemTransient(item);
                    guest.SetExpression(NorsaVia.Character.Character3DDirect.EyeExpression.Happy);
                    guest.SetMouthMood("Smile", 2.5f); // a smile for someone who just got their coffee
                    // On floor seats, or when PlayAction returns false, enjoying starts at once.
                    // Otherwise it starts from the Sofa_Served callback.
                    if (seat.Data.sitType == SitType.Floor || !guest.PlayAction("Sofa_Served", false, 0f, null, () => StartEnjoying(guest, food, item)))
                        StartEnjoying(guest, food, item);
                    StartCoroutine(ClearItemWhenStanding(player, guest));
                    MultiplayerManager drink = FindFirstObjectByType<MultiplayerManager>();
                    // Sends "[held]item:eat" or "[held]item:drink", the payload form that
                    // ShowServed splits.
                    if (drink != null) drink.SendChatMessage("[held]" + item + (food ? ":eat" : ":drink"), player.CurrentPosition);
                }
                yield return new WaitForSeconds(0.8f);
            }
            else if (player != null)
            {
                Character3DDirect playerChar = player.GetComponent<Character3DDirect>();
                // The standing visitor holds the item for 30 s.
                if (playerChar != null) StartCoroutine(HoldCoffeeStanding(playerChar, item));
            }

            if (character3D != null) { character3D.SetHeldItemTransient(null); character3D.SetLocomotion(null); }

            if (delivered)
            {
                // Returns the bot to the target it had before serving.
                SetTargetPosition(startPos.x, startPos.z);
                float walkT = 0;
                while (!AtTarget && walkT < 15f) { walkT += Time.deltaTime; yield return null; }
            }
            Busy = false;
        }

        /// <summary>
        /// Finds the nearest placement surface that is not a seat within 2.4 units, or null if
        /// there is none.
        /// </summary>
        private static FurnitureObject FindCounterNear(Vector3 from)
        {
            FurnitureObject best = null;
            float bestDist = 2.4f;
            foreach (FurnitureObject obj in FindObjectsByType<FurnitureObject>(FindObjectsSortMode.None))
            {
                if (obj == null || obj.Data == null) continue;
                if (!obj.Data.isPlacementSurface || obj.Data.canSitOn) continue;
                float d = Vector3.Distance(from, obj.transform.position);
                if (d < bestDist) { bestDist = d; best = obj; }
            }
            return best;
        }

        /// <summary>
        /// The bot plays the serve at the counter and announces it. A sign floats 0.35 above the
        /// counter top while the visitor stands, walks over, takes the item and shares it. The sign
        /// is removed at the end.
        /// </summary>
        private IEnumerator CounterPickup(PlayerController player, FurnitureObject counter, string item, bool food)
        {
            Vector3 top = counter.transform.position + Vector3.up * (counter.Data.surfaceTopHeight + 0.35f);
            if (character3D != null)
            {
                character3D.FacePoint(counter.transform.position);
                character3D.PlayAction("Tray_Serve_Tall", false);
            }
            yield return new WaitForSeconds(0.9f); // clip start -> mesh swap
            if (character3D != null) character3D.SetHeldItemTransient("held_Tray");

            // Uses the local user's name, or "you" when there is no client.
            string who = SupabaseClient.Instance != null ? SupabaseClient.Instance.UserName : "you";
            ChatManager chat = FindFirstObjectByType<ChatManager>();
            string line = "It is on the counter for you, " + who + "!";
            if (chat != null) chat.CreateBubble(RoomBotConfig.Name, line, transform.position, false, false, cachedUserId);
            if (character3D != null) character3D.Speak(line);

            GameObject signGo = new GameObject("OrderSign");
            signGo.transform.position = top;
            TextMeshPro sign = signGo.AddComponent<TextMeshPro>();
            sign.text = (food ? "Cake" : "Coffee") + " for " + who;
            sign.fontSize = 1.1f;
            sign.alignment = TextAlignmentOptions.Center;
            sign.color = GlassKit.Amber;
            sign.fontStyle = FontStyles.Bold;
            sign.sortingOrder = 11;
            sign.rectTransform.sizeDelta = new Vector2(3f, 0.4f);
            if (Camera.main != null) signGo.transform.rotation = Camera.main.transform.rotation;

            if (player != null)
            {
                if (player.IsSitting) player.StandUp();
                player.TryWalkTo(counter.transform.position);
                float t = 0;
                yield return new WaitForSeconds(0.3f);
                // Waits 0.3 s first, then while the visitor moves, for at most 20 s.
                while (player != null && player.IsMoving && t < 20f) { t += Time.deltaTime; yield return null; }
                Character3DDirect guest = player != null ? player.GetComponent<Character3DDirect>() : null;
                if (guest != null)
                {
                    guest.FacePoint(counter.transform.position);
                    guest.PlayAction("BookCase_Take", false);
                    yield return new WaitForSeconds(0.7f);
                    StartCoroutine(HoldCoffeeStanding(guest, item));
                    MultiplayerManager serveMm = FindFirstObjectByType<MultiplayerManager>(); // counter-pickup item reveal
                    if (serveMm != null) serveMm.SendChatMessage("[held]" + item + (food ? ":eat" : ":drink"), player.CurrentPosition);
                }
            }

            if (signGo != null) Destroy(signGo);
        }


        /// <summary>Seated visitor starts the sit-down-and-use animation.</summary>
        public static void StartEnjoying(Character3DDirect guest, bool food, string item)
        {
            if (guest == null || !guest.IsSitting) return;
            bool hot = item != null && item.Contains("Milkshake");
            if (food)
            {
                // Food is eaten; fall back to a drink if there is no eat animation.
                if (!guest.PlayEatAnimation()) guest.PlayDrinkAnimation(false);
                return;
            }
            guest.PlayDrinkAnimation(hot);
        }

        /// <summary>
        /// Splits at the last colon. Example: "held_Cupcake_Matcha:eat" gives item
        /// "held_Cupcake_Matcha" with food true. A payload with no colon, or only a leading one, is
        /// used whole. An empty payload clears the held item.
        /// </summary>
        public void ShowServed(string payload)
        {
            if (character3D == null) return;
            if (string.IsNullOrEmpty(payload)) { character3D.SetHeldItemTransient(null); return; }
            int sep = payload.LastIndexOf(':');
            string item = sep > 0 ? payload.Substring(0, sep) : payload;
            bool food = payload.EndsWith(":eat");
            character3D.SetHeldItemTransient(item);
            // Late arrival through the echo path — seated guests drink without
            // waiting for a serve they never saw.
            StartEnjoying(character3D, food, item);
        }

        /// <summary>
        /// Checks every frame until the visitor stands or is destroyed, then clears the item and
        /// sends the bare tag.
        /// </summary>
        private IEnumerator ClearItemWhenStanding(PlayerController player, Character3DDirect guest)
        {
            // Keep the item visible for as long as the guest stays seated
            while (player != null && player.IsSitting)
                yield return null;
            // Guest stood up — clear and tell everyone else
            if (guest != null) guest.SetHeldItemTransient(null);
            MultiplayerManager mm = FindFirstObjectByType<MultiplayerManager>();
            if (mm != null && player != null) mm.SendChatMessage("[held]", player.CurrentPosition); // the bare tag clears the item
        }

        /// <summary>
        /// Samples two points per step of Chebyshev distance, rounds each to a cell and skips the
        /// endpoints. Example: (0,0) to (2,1) samples (0.5,0.25), (1,0.5) and (1.5,0.75), which
        /// round to (0,0), (1,0) and (2,1), so only (1,0) is tested. Equal cells give no samples
        /// and return true.
        /// </summary>
        private static bool LineIsClear(RoomManager rm, FurniturePlacement placement, Vector2Int from, Vector2Int to)
        {
            int dn = Mathf.Max(Mathf.Abs(to.x - from.x), Mathf.Abs(to.y - from.y));
            int steps = dn * 2;
            for (int i = 1; i < steps; i++)
            {
                Vector2 p = Vector2.Lerp(from, to, (float)i / steps);
                Vector2Int c = new Vector2Int(Mathf.RoundToInt(p.x), Mathf.RoundToInt(p.y));
                if (c == from || c == to) continue;
                if (!rm.IsValidCell(c.x, c.y)) return false;
                if (placement != null && placement.IsCellBlocked(c.x, c.y)) return false;
            }
            return true;
        }

        /// <summary>
        /// Shows the item for 30 s, then clears it if the character still exists.
        /// </summary>
        public static IEnumerator HoldCoffeeStanding(Character3DDirect playerChar, string item)
        {
            playerChar.SetHeldItemTransient(item);
            yield return new WaitForSeconds(30f);
            if (playerChar != null) playerChar.SetHeldItemTransient(null);
        }

        // Outfit cache shared by all remote players.
        private static readonly Dictionary<string, string> KnownOutfits = new Dictionary<string, string>(); // userId -> outfit JSON
    }
}
