using UnityEngine;
using NorsaVia.Network;
using NorsaVia.Character;
using NorsaVia.Player;
using NorsaVia.Room;
using NorsaVia.Chat;
using NorsaVia.Feed;
using NorsaVia.UI;
using NorsaVia.Furniture;
using NorsaVia.Progression;
using System.Collections.Generic;
using System.Linq;

namespace NorsaVia
{
    public class GameManager : MonoBehaviour
    {
        [Header("Player Settings")]
        [SerializeField] private Vector2Int spawnGridPosition = new Vector2Int(5, 5);

        [Header("References")]
        [SerializeField] private RoomManager roomManager;
        [SerializeField] private ChatManager chatManager;
        [SerializeField] private ChatInputUI chatInputUI;
        [SerializeField] private NavigatorUI navigatorUI;
        [SerializeField] private FurniturePlacement furniturePlacement;
        [SerializeField] private MultiplayerManager multiplayerManager;
        [SerializeField] private RoomInfoUI roomInfoUI;

        private PlayerController localPlayer;
        private GameObject playerObj;
        private GameObject localNPCObj;
        private RoomData currentRoomData;
        public RoomData CurrentRoomData => currentRoomData;
        private string pendingLaunchRoomId;
        private string pendingOpenWorkRoomId;
        private Vector3 pendingOpenWorkPosition;

        // --- Cafe bot state ---
        public const string BotStationId = "bot_barista_station";
        private Coroutine hiredBotLoop;
        private bool roomHasHouseBot;
        private bool npcIsHired;
        private Vector2Int npcCell;
        private Vector2Int lastStationCell;
        private bool botLoading;
        /// <summary>
        /// One 20 s slot clock drives both wandering and the timed dance or wave moves.
        /// </summary>
        private const int MoveSlotSeconds = 20;
        private const float MoveStartInSlot = 14.5f;

        private async void Start()
        {
            if (navigatorUI != null)
            {
                navigatorUI.OnJoinRoom = JoinRoom;
                navigatorUI.OnRoomCreated = (room) => {
                    // Capture the toggle while the navigator still holds this room, but join it
                    // through the same path as everyone else.
                    bool withProject = navigatorUI.CreatedWithProject;
                    JoinRoom(room);
                    StartCoroutine(StartBuildingInNewRoom(room, withProject));
                };
            }

            // Put up the loading screen first so the initial awaits below don't appear to stall.
            LoadingScreenUI.Begin(0f, true);
            await Furniture.Furniture3DRenderer.PreloadAllGltfScenes();

            // Set up the player FIRST so they're always present,
            // even if Supabase is not configured or room join fails.
            var supabase = SupabaseClient.Instance;
            while (supabase != null && !supabase.IsConfigReady) await System.Threading.Tasks.Task.Yield();
            while (NorsaVia.UI.DesktopSignIn.Pending) await System.Threading.Tasks.Task.Yield();

            if (supabase != null && supabase.IsConfigured)
            {
                // Refresh the cached profile from Supabase before spawning the local player.
                // The profile's outfit is authoritative across devices.
                ProfileData profile = null;
                // A second attempt happens only when the first failed while desktop sign-in was
                // still pending. It waits for sign-in to finish and then asks again. Any other
                // failure leaves profile null after one try.
                for (int attempt = 0; attempt < 2 && profile == null; attempt++)
                {
                    var profileReady = new System.Threading.Tasks.TaskCompletionSource<ProfileData>();
                    supabase.EnsureProfileExists(
                        profileReady.SetResult,
                        err =>
                        {
                            Debug.LogWarning($"[GameManager] Profile load failed: {err}");
                            // No toast while desktop sign-in is pending, since a retry follows.
                            if (!NorsaVia.UI.DesktopSignIn.Pending)
                                FindFirstObjectByType<ToastNotificationUI>()?.ShowToast("!", "Profile load failed",
                                    SupabaseClient.FriendlyLoadError(err), new Color(0.75f, 0.25f, 0.2f));
                            // TrySetResult tolerates a result that is already set; the success
                            // path uses SetResult.
                            profileReady.TrySetResult(null);
                        });
                    profile = await profileReady.Task;
                    if (profile != null || !NorsaVia.UI.DesktopSignIn.Pending) break;
                    while (NorsaVia.UI.DesktopSignIn.Pending) await System.Threading.Tasks.Task.Yield();
                }
                if (!string.IsNullOrEmpty(profile?.outfit))
                {
                    PlayerPrefs.SetString("player_character", profile.outfit);
                    // The server outfit is the account's real look. A guest's profile outfit
                    // is not an explicit choice, so it never clears the pick flag.
                    if (!supabase.IsGuestAccount) PlayerPrefs.SetInt("look_chosen", 0);
                    PlayerPrefs.Save();
                }
                else if (profile != null)
                {
                    // No look saved anywhere: keep an explicit local pick, otherwise use the
                    // deterministic look the user id deals. Publish it so other devices see
                    // the same person.
                    bool pickedLook = PlayerPrefs.HasKey("player_character")
                        && PlayerPrefs.GetInt("look_chosen", 0) == 1;
                    string seeded = pickedLook
                        ? PlayerPrefs.GetString("player_character")
                        : JsonUtility.ToJson(CharacterCustomization.SeededRandom(supabase.UserId));
                    PlayerPrefs.SetString("player_character", seeded);
                    PlayerPrefs.Save();
                    // Publishing is fire-and-forget; a failure only logs, and the local look is
                    // kept.
                    supabase.SaveOutfit(seeded, null, err => Debug.LogWarning($"[Outfit] publish failed: {err}"));
                }
            }

            // The player spawns at the door of whatever room roomManager already holds, with no
            // presence data. FinishJoinRoom repositions the player once a room is entered.
            SpawnLocalPlayer();
            
            // Then open the room via normal navigator flow (heavy work)
            AutoJoinDefaultRoom();
        }
        
        private System.Collections.IEnumerator StartBuildingInNewRoom(RoomData room, bool withProject)
        {
            float waited = 0f;
            // The wait gives up after 30 s. If this room is current by then, building starts even
            // if furniture is not ready; if it is not, nothing happens.
            while ((currentRoomData == null || currentRoomData.id != room.id || !RoomFurnitureReady) && waited < 30f)
            {
                waited += Time.unscaledDeltaTime;
                yield return null;
            }
            if (currentRoomData == null || currentRoomData.id != room.id) yield break;

            if (furniturePlacement != null) furniturePlacement.EnterEditMode();

            if (withProject)
            {
                // A project stand belongs to one room at a time: the server grants the claim.
                var supa = SupabaseClient.Instance;
                // With no configured backend the stand is placed locally without a server claim.
                bool claimed = supa == null || !supa.IsConfigured;
                if (!claimed)
                {
                    bool done = false;
                    supa.PostJson(supa.SupabaseUrl + "/rest/v1/rpc/claim_project_stand", $"{{\"p_room\":\"{room.id}\"}}",
                        _ => { done = true; claimed = true; },
                        err => { done = true; Debug.LogWarning($"[GameManager] Project stand not granted: {err}"); });
                    while (!done) yield return null;
                }
                // The room is checked again because the claim reply can arrive after the player
                // has left the room.
                if (claimed && currentRoomData != null && currentRoomData.id == room.id) PlaceStarterProjectStand();
            }

            yield return null;
            RoomThumbnailCapture.CaptureCurrentRoom(force: true);
        }

        private void PlaceStarterProjectStand()
        {
            if (furniturePlacement == null || roomManager == null) return;
            var data = FurnitureCatalog.Get("project_stand");
            if (data == null) return;
            Vector2Int centre = roomManager.GetSpawnPosition(null, cell => false);
            // The same 12-cell order as the stand warp. Each cell is tried at rotation 0, and the
            // first one CanPlace accepts is used.
            Vector2Int[] offsets = {
                new Vector2Int(1, 0), new Vector2Int(-1, 0), new Vector2Int(0, 1), new Vector2Int(0, -1),
                new Vector2Int(1, 1), new Vector2Int(1, -1), new Vector2Int(-1, 1), new Vector2Int(-1, -1),
                new Vector2Int(2, 0), new Vector2Int(-2, 0), new Vector2Int(0, 2), new Vector2Int(0, -2)
            };
            foreach (var offset in offsets)
            {
                Vector2Int cell = centre + offset;
                if (!furniturePlacement.CanPlace(data, cell, 0)) continue;
                furniturePlacement.Place(data, cell, 0);
                return;
            }
            Debug.LogWarning("[GameManager] No free cell for the starter project stand");
        }
        
        private void AutoJoinDefaultRoom()
        {
            var supabase = SupabaseClient.Instance;
            if (supabase == null || !supabase.IsConfigured)
            {
                return;
            }

            // This flag is set only when the backend is configured, so OpenRoomFromLink keeps
            // returning false in offline sessions.
            autoJoinStarted = true;
            // Boot override first, then a pending App Link, then ?room= / ?r= in the page URL.
            string requestedSlug = BootSlugOverride ?? NorsaVia.Platform.AppLinks.TakePending()
                ?? GetQueryParameter(Application.absoluteURL, "room") ?? GetQueryParameter(Application.absoluteURL, "r");
            string inviteQuery = GetQueryParameter(Application.absoluteURL, "i");
            if (!string.IsNullOrEmpty(inviteQuery) && supabase.IsAuthenticated)
                supabase.BindInviteCode(inviteQuery, _ => {},
                    err => Debug.LogWarning($"[Growth] Invite attribution failed: {err}"));
            if (!string.IsNullOrEmpty(requestedSlug))
            {
                supabase.GetRoomBySlug(requestedSlug, room =>
                {
                    // Record the link arrival (unless ?rr=1), then join either way.
                    if (supabase.IsAuthenticated && GetQueryParameter(Application.absoluteURL, "rr") != "1")
                    {
                        supabase.RecordRoomLinkArrival(requestedSlug,
                            _ => JoinRoom(room),
                            err =>
                            {
                                Debug.LogWarning($"[Growth] Room link tracking failed: {err}");
                                JoinRoom(room);
                            });
                    }
                    else
                    {
                        JoinRoom(room);
                    }
                    Debug.Log($"[Growth] Opened room from link: {requestedSlug}");
                },
                err =>
                {
                    Debug.LogWarning($"[Growth] Room link unavailable: {err}");
                    // An unknown or unreadable slug falls back to the normal default-room flow.
                    StartCoroutine(JoinDefaultRoomWhenSignedIn(supabase));
                });
                return;
            }

            StartCoroutine(JoinDefaultRoomWhenSignedIn(supabase));
        }

        // True once the cold-start auto-join has begun, so a runtime App Link can be turned into
        // a room warp.
        private bool autoJoinStarted;

        // URL slug a visitor asked for before Supabase finished booting. Null when
        // the URL had no ?room=.
        public static string BootSlugOverride;

        // Handles a room App Link that arrives AFTER the game has booted. Returns true if it
        // kicked off a room warp; false if the game is not ready (the caller keeps the link
        // pending for the cold start).
        public bool OpenRoomFromLink(string slug)
        {
            var supabase = SupabaseClient.Instance;
            if (!autoJoinStarted || string.IsNullOrEmpty(slug) || supabase == null || !supabase.IsConfigured)
                return false;
            supabase.GetRoomBySlug(slug, room =>
            {
                if (supabase.IsAuthenticated)
                    supabase.RecordRoomLinkArrival(slug, _ => JoinRoom(room), err => JoinRoom(room));
                else
                    JoinRoom(room);
                Debug.Log($"[AppLink] Opened room from link: {slug}");
            },
            err =>
            {
                Debug.LogWarning($"[AppLink] Room link unavailable: {err}");
                UnityEngine.Object.FindFirstObjectByType<ToastNotificationUI>()?.ShowToast(
                    "!", "Room not found", "That room link does not open a room (it may be private or gone).",
                    new Color(0.75f, 0.25f, 0.2f));
            });
            return true;
        }

        // Joins the default room when the player is not in any room yet.
        public void JoinDefaultRoomIfNone()
        {
            var supabase = SupabaseClient.Instance;
            if (currentRoomData != null || supabase == null || !supabase.IsConfigured) return;
            StartCoroutine(JoinDefaultRoomWhenSignedIn(supabase));
        }

        private System.Collections.IEnumerator JoinDefaultRoomWhenSignedIn(SupabaseClient supabase)
        {
            // Wait up to 10s (unscaled time) for sign-in to complete.
            float waitRemaining = 10f;
            // After 10 s the flow carries on even if the player is still signed out.
            while (!supabase.IsAuthenticated && waitRemaining > 0f)
            {
                waitRemaining -= Time.unscaledDeltaTime;
                yield return null;
            }

            // The landing room and the public room list are fetched in parallel with
            // my-rooms. Your own room wins, then the landing room, then a public room.
            bool landingDone = false, listDone = false;
            string landingId = null;
            RoomData[] listed = null;
            supabase.PostJson(supabase.SupabaseUrl + "/rest/v1/rpc/landing_room", "{}",
                json => { landingId = (json ?? "").Trim().Trim('"'); landingDone = true; }, _ => landingDone = true); // "" = none set
            supabase.GetPublicRooms(rooms => { listed = rooms; listDone = true; }, _ => listDone = true);
            supabase.GetMyRooms(myRooms =>
            {
                // The landing and public-list requests are already in flight, so the fallback
                // rarely waits. The player's first own room always wins.
                if (myRooms != null && myRooms.Length > 0) JoinRoom(myRooms[0]);
                else StartCoroutine(JoinFallbackWhenReady(supabase, () => landingDone && listDone, () => landingId, () => listed));
            }, err =>
            {
                Debug.LogWarning($"[GameManager] My-rooms lookup failed, falling back to public rooms: {err}");
                StartCoroutine(JoinFallbackWhenReady(supabase, () => landingDone && listDone, () => landingId, () => listed));
            });
        }

        private System.Collections.IEnumerator JoinFallbackWhenReady(SupabaseClient supabase, System.Func<bool> ready, System.Func<string> landing, System.Func<RoomData[]> list)
        {
            // Results are read after at most 20 s. Anything still outstanding then counts as
            // missing.
            float deadline = Time.realtimeSinceStartup + 20f;
            while (!ready() && Time.realtimeSinceStartup < deadline) yield return null;
            var rooms = list();
            if (rooms != null && rooms.Length > 0)
            {
                PickFallbackRoom(rooms, landing());
                yield break;
            }
            // Public fetch failed or listed nothing in time: ask again via the original path.
            JoinFallbackRoom(supabase);
        }

        private void JoinFallbackRoom(SupabaseClient supabase)
        {
            // This retries sequentially: first the landing room, then the public list.
            supabase.PostJson(supabase.SupabaseUrl + "/rest/v1/rpc/landing_room", "{}",
                json => JoinFallbackRoom(supabase, (json ?? "").Trim().Trim('"')),
                _ => JoinFallbackRoom(supabase, null));
        }

        private void JoinFallbackRoom(SupabaseClient supabase, string landingId)
        {
            supabase.GetPublicRooms(
                rooms => PickFallbackRoom(rooms, landingId),
                null);
        }

        private void PickFallbackRoom(RoomData[] rooms, string landingId)
        {
            if (rooms == null || rooms.Length == 0) return;
            // Prefer the landing room (front door); else the bundled plaza.
            if (!string.IsNullOrEmpty(landingId))
            {
                // The landing id is honoured only if that room appears in the public list.
                foreach (var r in rooms) if (r != null && r.id == landingId) { JoinRoom(r); return; }
            }
            foreach (var r in rooms)
            {
                // A plaza is found by the official plaza owner id or by "plaza" anywhere in the
                // name, ignoring case. Failing both, the first listed room is used.
                if (r != null && (r.owner_id == "norsavia-official-plaza" || (r.name != null && r.name.ToLowerInvariant().Contains("plaza"))))
                {
                    JoinRoom(r);
                    return;
                }
            }
            // A null first entry is passed to JoinRoom, which then enters directly without the
            // queue.
            JoinRoom(rooms[0]);
        }
        
        private static string GetQueryParameter(string url, string key)
        {
            if (string.IsNullOrEmpty(url)) return null;
            try
            {
                // new Uri throws UriFormatException for a relative or malformed URL, which is
                // caught and yields null. Query excludes the fragment.
                string query = new System.Uri(url).Query.TrimStart('?');
                var pairs = query.Split('&', System.StringSplitOptions.None);
                foreach (var pair in pairs)
                {
                    // Splitting into at most 2 parts keeps any '=' inside the value. '+' becomes a
                    // space before unescaping, so "?room=cozy+cafe" gives "cozy cafe". The first
                    // matching key wins, and a bare key with no '=' is skipped.
                    string[] parts = pair.Split('=', 2);
                    if (parts.Length == 2 && parts[0] == key)
                        return System.Uri.UnescapeDataString(parts[1].Replace("+", "%20"));
                }
            }
            catch (System.UriFormatException) { }
            return null;
        }

        public void JoinRoom(RoomData roomData)
        {
            // Rejoining, an id-less room or an offline/signed-out session enters directly;
            // anything else goes through the room queue.
            var supa = SupabaseClient.Instance;
            // The queue is used only for a signed-in, configured session entering a different room
            // that has an id.
            bool skipQueue = roomData == null || string.IsNullOrEmpty(roomData.id)
                || (currentRoomData != null && currentRoomData.id == roomData.id); // rejoin: no queue
            if (skipQueue || supa == null || !supa.IsConfigured || !supa.IsAuthenticated)
                EnterRoomNow(roomData);
            else
                NorsaVia.UI.RoomQueueUI.Ask(roomData, () => EnterRoomNow(roomData));
        }

        // True once the latest room entry has finished.
        public bool RoomJoinFinished { get; private set; }

        // True once the current room's furniture has loaded (or there is nothing to load).
        public bool RoomFurnitureReady => currentRoomData != null &&
            (string.IsNullOrEmpty(currentRoomData.id) || furniturePlacement == null || furniturePlacement.RoomFurnitureLoaded);

        private int joinSerial; // bumped per room enter; a stale FinishJoinRoom rebuilds nothing

        private void EnterRoomNow(RoomData roomData)
        {
            NorsaVia.Testing.NreWatch.Tag = "gm_join_room";

            // Entering any other room drops a pending stand warp, so a later visit to the stand
            // room does not warp unexpectedly.
            if (pendingLaunchRoomId != null && (roomData == null || pendingLaunchRoomId != roomData.id))
                pendingLaunchRoomId = null;

            if (roomManager == null)
            {
                Debug.LogWarning("[GameManager] JoinRoom called but roomManager is null!");
                return;
            }

            // Every room entry bumps the serial, and FinishJoinRoom captures it. If a newer entry
            // starts during its waits, the older coroutine stops before finalizing the door,
            // populating NPCs or moving the player.
            joinSerial++;
            RoomJoinFinished = false;

            LoadingScreenUI.Begin(0.2f, false);

            // Leave the music channel FIRST, before anything else below.
            if (NorsaVia.Audio.JukeboxManager.Instance != null)
                NorsaVia.Audio.JukeboxManager.Instance.LeaveRoom();

            if (multiplayerManager != null)
            {
                multiplayerManager.LeaveRoom();
            }

            // Clear chat UI bubbles and history
            if (chatManager != null)
            {
                chatManager.ClearAllBubbles();
            }

            // Reset local player's sitting status
            if (localPlayer != null && localPlayer.IsSitting)
            {
                localPlayer.StandUp();
            }

            if (furniturePlacement != null)
            {
                furniturePlacement.ExitEditMode();
                furniturePlacement.ClearAllFurniture();
                furniturePlacement.SetRoomManager(roomManager);
            }

            // Drop the previous room's crew and feeds BEFORE moving on.
            CafeCrew.Clear();
            NewsAnchorNpc.Clear();
            NewsFeed.Reset();
            GalleryFeed.Reset();
            GalleryPadLabels.Clear();

            // This is set before any request below. Async callbacks compare against it to drop
            // results for a room already left.
            currentRoomData = roomData;

            if (roomData != null)
            {
                // Entries, not distinct rooms: re-entering the same room counts again.
                var supaE = SupabaseClient.Instance;
                // An owner id starting with "norsavia-official" counts as public; otherwise it is
                // "own" or "other player". The room name is sent only for public rooms.
                string kind = (roomData.owner_id != null && roomData.owner_id.StartsWith("norsavia-official") ? "public"
                    : supaE != null && roomData.owner_id == supaE.UserId ? "own" : "other player");
                Analytics.Track("room_entered", "kind", kind, "room",
                    kind == "public" ? roomData.name : "");
                UI.TipsPanel.ShowOnceForNewPlayers(this);
                // The tutorial board's room-entered step.
                UI.FirstQuests.NoteRoomEntered(roomData.id);
            }

            roomManager.LoadRoom(roomData);

            // Fetch the room's darkness and looks when the room data lacks them.
            {
                var supa = SupabaseClient.Instance;
                // A negative darkness and a null wall colour mean the room data arrived without
                // them.
                bool needDark = roomData != null && RoomLighting.DarknessOf(roomData) < 0;
                bool needLooks = roomData != null && roomData.wall_colour == null;
                if (roomData != null && (needDark || needLooks) && !string.IsNullOrEmpty(roomData.id)
                    && supa != null && supa.IsConfigured)
                {
                    string moodRoom = roomData.id;
                    supa.GetRoomAppearance(moodRoom, (dark, wall, floor, backdrop) =>
                    {
                        // The reply may arrive after another room was entered. Only fields that
                        // were missing at entry are filled.
                        if (currentRoomData == null || currentRoomData.id != moodRoom) return;
                        if (needDark && dark >= 0) { currentRoomData.darkness = dark; RoomLighting.SetDarkness(dark, true); }
                        if (needLooks && wall != null)
                        {
                            currentRoomData.wall_colour = wall;
                            currentRoomData.floor_style = floor;
                            currentRoomData.backdrop = backdrop;
                            RoomLooks.SetSaved(wall, floor, backdrop);
                        }
                    }, null);
                }
            }

            if (furniturePlacement != null && roomData.id != null)
            {
                furniturePlacement.LoadRoomFurniture(roomData.id);
                furniturePlacement.CheckModeratorStatus(roomData.id);
            }

            // Default-room setup; a set-up room with an id is marked as an official built-in.
            if (furniturePlacement != null && !string.IsNullOrEmpty(roomData.name)
                && DefaultRoomSetup.TrySetup(roomData.name, furniturePlacement, roomManager) && roomData.id != null)
                furniturePlacement.MarkOfficialBuiltIn();

            SpawnLocalNPC(roomData);
            PlazaRoomSetup.Setup(roomData, this, roomManager);
            StartCoroutine(FinishJoinRoom(roomData, joinSerial));

            // Capture the room preview once its furniture has settled.
            if (roomData != null && !string.IsNullOrEmpty(roomData.id))
                StartCoroutine(PreviewAfterFurnitureLoad(roomData));
        }

        // Enter the room your Project Stand is in and warp beside it. Silent no-op when
        // no stand exists.
        public void JoinRoomAtProjectStand(RoomData roomData)
        {
            if (roomData == null || string.IsNullOrEmpty(roomData.id)) return;
            // Already in the room: warp at once if the stand is known. Otherwise wait up to 8 s
            // for furniture and warp only if the player is still in that room.
            if (currentRoomData != null && currentRoomData.id == roomData.id)
            {
                if (localPlayer != null && TryGetProjectStandPosition(null, out var here))
                    localPlayer.transform.position = here;
                else
                    StartCoroutine(WarpToProjectStandAfterFurnitureLoad(roomData.id));
                return;
            }
            // FinishJoinRoom consumes this, warping beside the stand instead of the door.
            pendingLaunchRoomId = roomData.id;
            JoinRoom(roomData);
        }

        public void JoinRoomAndWalkTo(RoomData roomData, Vector3 target)
        {
            if (roomData == null || string.IsNullOrEmpty(roomData.id)) return;
            if (currentRoomData != null && currentRoomData.id == roomData.id)
            {
                localPlayer?.TryWalkTo(target);
            }
            else
            {
                // FinishJoinRoom consumes this once the player stands in the room.
                pendingOpenWorkRoomId = roomData.id;
                pendingOpenWorkPosition = target;
                JoinRoom(roomData);
            }
        }

        private System.Collections.IEnumerator PreviewAfterFurnitureLoad(RoomData roomData)
        {
            // Waits at most 12 s for furniture, then 2.5 s of real time. The capture is skipped if
            // the player has left.
            float deadline = Time.realtimeSinceStartup + 12f;
            while (furniturePlacement != null && !furniturePlacement.RoomFurnitureLoaded
                && Time.realtimeSinceStartup < deadline) yield return null;
            // Let the loaded pieces settle before the snap.
            yield return new WaitForSecondsRealtime(2.5f);
            if (currentRoomData != null && roomData != null && currentRoomData.id == roomData.id)
                RoomThumbnailCapture.CaptureOnEnter(roomData);
        }

        private System.Collections.IEnumerator WarpToProjectStandAfterFurnitureLoad(string roomId)
        {
            float deadline = Time.realtimeSinceStartup + 8f;
            while (currentRoomData != null && currentRoomData.id == roomId && furniturePlacement != null
                   && !furniturePlacement.RoomFurnitureLoaded && Time.realtimeSinceStartup < deadline)
                yield return null;
            if (currentRoomData != null && currentRoomData.id == roomId && localPlayer != null
                && TryGetProjectStandPosition(null, out var pos))
                localPlayer.transform.position = pos;
        }

        private bool TryGetProjectStandPosition(HashSet<Vector2Int> occupied, out Vector3 position)
        {
            position = Vector3.zero;
            if (roomManager == null || furniturePlacement == null) return false;
            var stand = furniturePlacement.FindProjectStand();
            if (stand == null) return false;
            Vector2Int cell = stand.GridPosition;
            // Candidates in order: 4 orthogonal neighbours, 4 diagonals, then 2 cells out
            // orthogonally. The first valid, unoccupied, unblocked cell wins; with none the method
            // returns false.
            Vector2Int[] offsets = {
                new Vector2Int(1, 0), new Vector2Int(-1, 0), new Vector2Int(0, 1), new Vector2Int(0, -1),
                new Vector2Int(1, 1), new Vector2Int(1, -1), new Vector2Int(-1, 1), new Vector2Int(-1, -1),
                new Vector2Int(2, 0), new Vector2Int(-2, 0), new Vector2Int(0, 2), new Vector2Int(0, -2)
            };
            foreach (var offset in offsets)
            {
                Vector2Int spawn = cell + offset;
                if (!roomManager.IsValidCell(spawn.x, spawn.y)) continue;
                if (occupied != null && occupied.Contains(spawn)) continue;
                if (furniturePlacement.IsCellBlocked(spawn.x, spawn.y)) continue;
                position = roomManager.GridToWorld(spawn.x, spawn.y);
                return true;
            }
            return false;
        }

        private System.Collections.IEnumerator FinishJoinRoom(RoomData roomData, int serial)
        {
            // Everyone who is live in the room right now, fetched BEFORE the spawn cell
            // is chosen, so the local player doesn't spawn on top of someone.
            HashSet<Vector2Int> occupied = null;
            var supa = SupabaseClient.Instance;
            if (supa != null && supa.IsConfigured && !string.IsNullOrEmpty(roomData.id))
            {
                bool waiting = true;
                // Presence is waited on for at most 2.5 s. On timeout or error occupied stays
                // null, and the door spawn ignores other players.
                supa.GetPresence(roomData.id, rows => { occupied = PresenceTiles(rows); waiting = false; },
                    err => { Debug.LogWarning($"[GameManager] Presence fetch for spawn failed: {err}"); waiting = false; });
                float deadline = Time.realtimeSinceStartup + 2.5f;
                while (waiting && Time.realtimeSinceStartup < deadline) yield return null;
            }

            // Launcher landing: wait out this room's furniture load before warping onto
            // its Project Stand.
            if (pendingLaunchRoomId == roomData.id && furniturePlacement != null)
            {
                float launchDeadline = Time.realtimeSinceStartup + 8f;
                while (!furniturePlacement.RoomFurnitureLoaded && Time.realtimeSinceStartup < launchDeadline) yield return null;
            }
            // Wait for the room's furniture and pending default designs before handing
            // the door back to the player.
            {
                float f = Time.realtimeSinceStartup + 5f;
                // This wait ends at once if a newer entry has begun. After 5 s it proceeds even if
                // furniture or default designs are still pending.
                while (serial == joinSerial && Time.realtimeSinceStartup < f
                       && (!RoomFurnitureReady || DefaultRoomSetup.PendingDesigns > 0)) yield return null;
            }
            // Finalize the door against the furnished layout.
            if (serial == joinSerial && roomManager != null && furniturePlacement != null)
                roomManager.FinalizeDoor(furniturePlacement.IsCellFurnished, furniturePlacement.HasWallItemAt);
            if (serial == joinSerial && roomManager != null && furniturePlacement != null)
            {
                CafeCrew.Populate(roomData, roomManager, furniturePlacement);
                NewsAnchorNpc.Populate(roomData, roomManager, furniturePlacement, this);
                GalleryPadLabels.Setup(roomData, roomManager);
            }
            if (serial != joinSerial) yield break;
            bool launching = pendingLaunchRoomId == roomData.id;
            Vector3 standSpawn = Vector3.zero;
            // The stand spawn is used only for the launch room and only when a free cell beside
            // the stand exists. pendingLaunchRoomId is cleared either way.
            bool standSpawned = launching && TryGetProjectStandPosition(occupied, out standSpawn);
            if (launching) pendingLaunchRoomId = null;

            Vector2Int gridPos = roomManager.GetDoorSpawn(occupied, cell => furniturePlacement != null && furniturePlacement.IsCellBlocked(cell.x, cell.y));
            Vector3 worldPos = roomManager.GridToWorld(gridPos.x, gridPos.y);

            // Re-spawn local player at a free spot near the door
            if (localPlayer != null)
            {
                localPlayer.transform.position = standSpawned ? standSpawn : worldPos;
                if (pendingOpenWorkRoomId == roomData.id)
                {
                    localPlayer.TryWalkTo(pendingOpenWorkPosition);
                    pendingOpenWorkRoomId = null;
                }
            }
            else
            {
                SpawnLocalPlayer();
                if (standSpawned && localPlayer != null) localPlayer.transform.position = standSpawn;
            }
            // This covers the freshly spawned player. When the player already existed, the block
            // above has already cleared the target, so the walk starts only once.
            if (pendingOpenWorkRoomId == roomData.id && localPlayer != null)
            {
                localPlayer.TryWalkTo(pendingOpenWorkPosition);
                pendingOpenWorkRoomId = null;
            }

            // Join the multiplayer channel to see other peers
            if (multiplayerManager != null && !string.IsNullOrEmpty(roomData.id))
            {
                multiplayerManager.JoinRoom(roomData.id);
            }

            // Sync visit count to Supabase
            if (supa != null && !string.IsNullOrEmpty(roomData.id))
            {
                // This counts every entry, including rejoining the same room.
                supa.IncrementVisitCount(roomData.id);
            }
            
            // Join room-level jukebox channel
            if (NorsaVia.Audio.JukeboxManager.Instance != null)
            {
                NorsaVia.Audio.JukeboxManager.Instance.JoinRoom(roomData.id);
            }

            // Achievements: entering any room counts towards progression.
            var progression = ProgressionManager.Instance;
            if (progression != null && !string.IsNullOrEmpty(roomData.id) && !string.IsNullOrEmpty(roomData.owner_id))
            {
                progression.OnRoomJoined(roomData.id, roomData.owner_id);
            }
            // Sync earned achievements once per entry.
            NorsaVia.Progression.AchievementStore.Sync();

            // Update room info UI (with Presence)
            if (roomInfoUI != null)
            {
                roomInfoUI.SetRoom(roomData);
            }

            // The owner's away report shows when they open their own room.
            if (supa != null && supa.IsAuthenticated && roomData.owner_id == supa.UserId)
                FindFirstObjectByType<NorsaVia.UI.AwayReportCardUI>()?.CheckForReport();
            FindFirstObjectByType<NorsaVia.UI.SinceVisitCardUI>()?.CheckOnce();

            // Only the latest entry may report completion, so a superseded coroutine never flips
            // the flag for the room now loading.
            if (serial == joinSerial) RoomJoinFinished = true;
            Debug.Log($"[GameManager] Joined room: {roomData.name} (layout: {roomData.layout_id})");
        }

        private HashSet<Vector2Int> PresenceTiles(PresenceRow[] rows)
        {
            var tiles = new HashSet<Vector2Int>();
            if (rows == null || roomManager == null) return tiles;
            var supa = SupabaseClient.Instance;
            string selfId = supa != null ? supa.UserId : null;
            foreach (var row in rows)
            {
                // The local user's own presence row and the bot's fixed id are skipped, so neither
                // blocks a spawn cell. pos_y maps to the world z axis.
                if (row == null || row.user_id == selfId || row.user_id == "npc-test-friend-001") continue;
                tiles.Add(roomManager.WorldToGrid(new Vector3(row.pos_x, 0f, row.pos_y)));
            }
            return tiles;
        }

        public bool IsCurrentRoomOwner()
        {
            if (currentRoomData == null) return false;
            var supa = SupabaseClient.Instance;
            // Guests own nothing — even their own room plays as someone else's room.
            if (NorsaVia.UI.GuestGate.IsGuest) return false;
            return supa != null && currentRoomData.owner_id == supa.UserId;
        }

        private void Update()
        {
            // F10: force the default room setup for the current room.
            if (Input.GetKeyDown(KeyCode.F10) && currentRoomData != null && !string.IsNullOrEmpty(currentRoomData.name))
                DefaultRoomSetup.ForceSetup(currentRoomData.name, furniturePlacement, roomManager);
        }

        private void SpawnLocalPlayer()
        {
            Vector2Int gridPos = roomManager != null ? roomManager.GetDoorSpawn(null, cell => furniturePlacement != null && furniturePlacement.IsCellBlocked(cell.x, cell.y)) : spawnGridPosition;
            Vector3 worldPos = roomManager != null ? roomManager.GridToWorld(gridPos.x, gridPos.y) : Vector3.zero;

            playerObj = new GameObject("LocalPlayer");
            playerObj.transform.position = worldPos;

            var character = playerObj.AddComponent<Character3DDirect>();
            playerObj.AddComponent<PlayerSpriteGenerator>();
            playerObj.AddComponent<Character3DAnimator>();
            var customization = playerObj.AddComponent<CharacterCustomizationUI>();

            PlayerController controller = playerObj.AddComponent<PlayerController>();
            // The private field is found by name. If the field is renamed, GetField returns null
            // and the assignment is silently skipped. The same holds for "playerController" below.
            var roomField = typeof(PlayerController).GetField("roomManager", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            if (roomField != null) roomField.SetValue(controller, roomManager);

            localPlayer = controller;

            // Make the isometric camera follow the local player
            var mainCamera = Camera.main;
            if (mainCamera != null)
            {
                var isoCam = mainCamera.GetComponent<IsometricCamera>();
                if (isoCam != null)
                {
                    isoCam.SetFollowTarget(playerObj.transform);
                }
            }

            // Add EmoteSystem
            playerObj.AddComponent<EmoteSystem>();

            // Add Name tag
            var nameTag = playerObj.AddComponent<PlayerNameTag>();
            var supa = SupabaseClient.Instance;
            string playerName = supa != null && !string.IsNullOrEmpty(supa.UserName) ? supa.UserName : "You";
            nameTag.Initialize(playerName);

            // Link multiplayer manager & Chat input
            if (multiplayerManager != null)
            {
                multiplayerManager.SetLocalPlayer(playerObj.GetComponent<PlayerController>());
            }

            if (chatInputUI != null)
            {
                var localPlayerCtrl = playerObj.GetComponent<PlayerController>();
                
                // Set it explicitly via reflection
                var fieldInfo = typeof(ChatInputUI).GetField("playerController", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                if (fieldInfo != null) fieldInfo.SetValue(chatInputUI, localPlayerCtrl);
            }
        }

        // --- Hired cafe bot (profile) --------------------------------------------------
        public bool CanEditBot => npcIsHired && localNPCObj != null && IsCurrentRoomOwner();

        // Called after the bot's name/look changes: remove the hired bot so the
        // hired-bot loop spawns it again at its station.
        public void RespawnBot()
        {
            // The hired flag is cleared with the object, so the next 2 s pass of HiredBotLoop sees
            // no bot and spawns it again at the station.
            if (!npcIsHired || localNPCObj == null) return;
            Object.Destroy(localNPCObj);
            localNPCObj = null;
            npcIsHired = false;
            if (furniturePlacement != null) furniturePlacement.UnblockCell(npcCell);
        }

        public void PreviewBotSay(string text) => BotSay(text);

        // A real chat bubble + spoken talk line from the bot.
        private void BotSay(string text)
        {
            if (localNPCObj == null || string.IsNullOrWhiteSpace(text)) return;
            var bus = Object.FindFirstObjectByType<ChatManager>();
            if (bus != null)
                bus.CreateBubble(RoomBotConfig.Name, text, localNPCObj.transform.position,
                    false, false, "npc-test-friend-001");
            localNPCObj.GetComponent<Character3DDirect>()?.Talk(text);
        }

        public void ApplyBotConfig()
        {
            if (localNPCObj == null || !npcIsHired) return;
            var rp = localNPCObj.GetComponent<RemotePlayer>();
            if (rp == null) return;
            rp.UpdateName(RoomBotConfig.Name);
            var myRow = RoomBotConfig.Current;
            string outfitJson = (myRow != null && !string.IsNullOrEmpty(myRow.outfit))
                ? myRow.outfit : JsonUtility.ToJson(CharacterCustomization.Barista());
            rp.ApplyOutfitJson(outfitJson);
        }

        // Loops forever; acts only in rooms without a house bot. A placed bot station
        // brings a hired bot beside it, moving the station moves the bot, and removing
        // the station removes the hired bot.
        private System.Collections.IEnumerator HiredBotLoop()
        {
            var wait = new WaitForSeconds(2f);
            while (true)
            {
                yield return wait;
                if (roomHasHouseBot) continue;                                    // base bot: spawn pass owns it
                if (roomManager == null || furniturePlacement == null) continue;
                FurnitureObject station = null;
                var all = Object.FindObjectsByType<FurnitureObject>(FindObjectsSortMode.None);
                for (int i = 0; i < all.Length; i++)
                {
                    var f = all[i];
                    // Only a station with a non-empty DbId counts.
                    if (f != null && f.Data != null && f.Data.id == BotStationId && !string.IsNullOrEmpty(f.DbId))
                    { station = f; break; }
                }
                if (station != null && localNPCObj == null)
                {
                    Vector2Int at = station.GridPosition;
                    lastStationCell = at;
                    Vector2Int? cell = FreeNPCCellNear(at);     // station cells are blocked — spawn beside it
                    if (cell.HasValue)
                    {
                        // Without this guard, the 2 s loop would start a second config load while
                        // the first is still pending.
                        if (botLoading) continue;               // config load in flight
                        botLoading = true;
                        Vector2Int target = cell.Value;
                        string roomId = CurrentRoomData != null ? CurrentRoomData.id : null;
                        RoomBotConfig.Load(roomId, () =>
                        {
                            botLoading = false;
                            // SpawnLocalNPC or a later pass may have created a bot while the
                            // config was loading.
                            if (localNPCObj != null) return; // spawn pass won the race
                            // The config belongs to the room the load began in; a room change
                            // drops it.
                            if (CurrentRoomData == null || CurrentRoomData.id != roomId) return;
                            npcIsHired = true;
                            // A home set in the profile puts the bot there instead of by the station.
                            var home = RoomBotConfig.Home;
                            if (home.HasValue)
                            {
                                var spot = FreeNPCCellNear(home.Value);
                                if (spot.HasValue) target = spot.Value;
                            }
                            SpawnNPCAt(target);
                            ApplyBotConfig();
                            FindFirstObjectByType<NPCResponder>()?.SetHired(true);
                        });
                    }
                }
                else if (station != null && localNPCObj != null && npcIsHired && station.GridPosition != lastStationCell && !RoomBotConfig.Home.HasValue)
                    RespawnBot();                                                 // re-place bot to move it with the station; your own home wins
                else if (station == null && localNPCObj != null)
                {
                    // A bot that was not hired is the room's own greeter and is kept even with no
                    // station.
                    if (!npcIsHired) continue;                                    // house-greeter bot stays behind the counter
                    Object.Destroy(localNPCObj); localNPCObj = null;
                    npcIsHired = false;
                    RoomBotConfig.Clear();
                    furniturePlacement.UnblockCell(npcCell);
                    FindFirstObjectByType<NPCResponder>()?.SetHired(false);
                }
            }
        }

        // Pick the demo NPC's spawn point and start its behaviour. Only cafe rooms get a
        // house bot: the plaza puts it at the counter, other cafe rooms near the spawn column.
        // `roomData` is passed explicitly so the new room is used, not the previous one.
        private void SpawnLocalNPC(RoomData roomData)
        {
            // Every room entry destroys the previous bot and clears its config. The hired-bot loop
            // is started only once for this component's lifetime.
            if (localNPCObj != null) { Object.Destroy(localNPCObj); localNPCObj = null; }
            npcIsHired = false;
            RoomBotConfig.Clear();
            if (hiredBotLoop == null) hiredBotLoop = StartCoroutine(HiredBotLoop());

            if (roomManager == null || string.IsNullOrEmpty(roomData.name)) return;
            string roomName = roomData.name.ToLowerInvariant();

            bool isCafeRoom = roomName.Contains("plaza") || roomName.Contains("cozy corner")
                || roomName.Contains("coffee bar") || roomName.Contains("reading nook");
            roomHasHouseBot = isCafeRoom;
            if (!isCafeRoom) return;

            Vector2Int npcGrid;
            if (roomName.Contains("plaza"))
            {
                // The plaza counter: the first free cell of the serving spots, otherwise the
                // nearest free cell around the counter.
                Vector2Int? exact = null;
                // The serving cells are tried in this order. Invalid or blocked cells are skipped,
                // and then the search falls back to a ring search around (5, 2).
                foreach (var c in new[] { new Vector2Int(5, 1), new Vector2Int(5, 2), new Vector2Int(6, 2), new Vector2Int(3, 3) })
                {
                    if (!roomManager.IsValidCell(c.x, c.y)) continue;
                    if (furniturePlacement != null && furniturePlacement.IsCellBlocked(c.x, c.y)) continue;
                    exact = c;
                    break;
                }
                if (!exact.HasValue) exact = FreeNPCCellNear(new Vector2Int(5, 2));
                if (exact.HasValue)
                {
                    SpawnNPCAt(exact.Value);
                    return;
                }
            }

            // Default: in the spawn column, the highest valid row, one cell in from it
            // where that cell is valid.
            npcGrid = roomManager.GetSpawnPosition();
            // Only rows 20 down to 0 are probed. When the spawn column has no valid cell there,
            // the bot stays at the spawn position.
            for (int y = 20; y >= 0; y--)
            {
                int probeX = npcGrid.x;
                if (roomManager.IsValidCell(probeX, y))
                {
                    // One row below the highest valid cell is used, or that cell itself when the
                    // row below is invalid.
                    npcGrid = new Vector2Int(probeX, y - 1);
                    if (!roomManager.IsValidCell(npcGrid.x, npcGrid.y)) npcGrid = new Vector2Int(probeX, y);
                    break;
                }
            }
            SpawnNPCAt(npcGrid);
        }

        // Nearest free floor cell to `centre` (outward ring search, up to 3 away) — a decorated
        // centre cell falls back to a neighbour rather than spawning the NPC on top of furniture.
        private Vector2Int? FreeNPCCellNear(Vector2Int centre)
        {
            for (int r = 0; r <= 3; r++)
            {
                for (int dx = -r; dx <= r; dx++)
                    for (int dy = -r; dy <= r; dy++)
                    {
                        // Only cells on the ring of radius r are tested: r = 0 is the centre
                        // alone, and r = 1..3 add 8r cells each, covering up to a 7x7 area. Within
                        // a ring, lower dx is scanned first, then lower dy.
                        if (Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dy)) != r) continue;
                        var c = new Vector2Int(centre.x + dx, centre.y + dy);
                        if (!roomManager.IsValidCell(c.x, c.y)) continue;
                        if (furniturePlacement != null && furniturePlacement.IsCellBlocked(c.x, c.y)) continue;
                        return c;
                    }
            }
            return null;
        }

        private void SpawnNPCAt(Vector2Int npcGrid)
        {
            Vector3 npcWorldPos = roomManager.GridToWorld(npcGrid.x, npcGrid.y);
            // Remember the cell so it can be unblocked when the bot goes.
            npcCell = npcGrid;

            localNPCObj = new GameObject("CoffeBot_Local");
            localNPCObj.transform.position = npcWorldPos;

            RemotePlayer rp = localNPCObj.AddComponent<RemotePlayer>();
            // The fixed id matches the one skipped in PresenceTiles and used for the bot's chat
            // bubbles.
            rp.Initialize("npc-test-friend-001", "CoffeBot", npcWorldPos);

            // Initial facing direction 0.
            var npcChar = localNPCObj.GetComponent<Character3DDirect>();
            if (npcChar != null) npcChar.SetFacingDirection(0);

            if (furniturePlacement != null)
            {
                // npcCell records this cell so it can be unblocked when the bot is removed.
                furniturePlacement.BlockCell(npcGrid);
            }

            // Greet the player shortly after spawning.
            StartCoroutine(NPCGreetPlayer(npcWorldPos));

            // Wander around, and occasionally do a little extra (wave / dance).
            StartCoroutine(NPCWander(localNPCObj, rp, npcGrid));
            StartCoroutine(NPCMoves(localNPCObj, rp));
        }

        // Wander loop on 20-second slots. Each new slot picks a destination: every third
        // slot it returns home, otherwise a free nearby spot (within 3 cells of home) with
        // a clear line to it. Plans are seeded per room + slot so every device agrees.
        private System.Collections.IEnumerator NPCWander(GameObject npcObj, RemotePlayer remote, Vector2Int home)
        {
            Vector2Int current = home;
            long lastSlot = -1;
            while (npcObj != null && remote != null && roomManager != null)
            {
                // A new slot starts every 20 s of Unix time. Slot 60 (60 % 3 == 0) walks home,
                // while slots 61 and 62 each try a wander spot.
                long slot = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds() / MoveSlotSeconds;
                // Marking the slot as used while the bot is busy means it waits for the next slot
                // boundary rather than starting a stale plan mid-slot.
                if (remote.Busy)
                {
                    // Mid-move or acting: leave it be, and pick a fresh spot once it's free.
                    lastSlot = slot;
                    yield return new WaitForSeconds(1f);
                    continue;
                }
                // A hired bot set not to roam stays put. The slot is still consumed so it does not
                // move the moment roaming is switched on.
                if (npcIsHired && !RoomBotConfig.Roams)
                {
                    lastSlot = slot;                             // standing at the counter is the point
                    yield return new WaitForSeconds(1f);
                    continue;
                }

                if (slot != lastSlot)
                {
                    lastSlot = slot;
                    // The seed depends only on slot and room, so replaying a slot on any client in
                    // this room yields the same destination. For example, slot 3 gives planSeed
                    // 23757 before the room XOR.
                    int planSeed = (int)(slot * 7919L);
                    string rid = currentRoomData?.id ?? "";
                    System.Random planRng = new System.Random(planSeed ^ rid.GetHashCode());

                    Vector2Int dest = home;
                    if (slot % 3 != 0)
                    {
                        // wander: a nearby spot (inside the 7x7), different from where it is now
                        for (int tries = 0; tries < 12; tries++)
                        {
                            // Next(-3, 4) returns -3..3 because the upper bound is exclusive, so
                            // candidates fall in the 7x7 square centred on home. After 12 rejected
                            // tries the destination stays home.
                            Vector2Int candidate = home + new Vector2Int(planRng.Next(-3, 4), planRng.Next(-3, 4));
                            if (candidate == current) continue;
                            if (!NPCCanStandOn(candidate)) continue;
                            if (!NPCLineIsClear(current, candidate)) continue;
                            dest = candidate;
                            break;
                        }
                    }
                    // else: every 3rd cycle it returns to its starting spot (dest stays `home`).

                    if (dest != current && NPCLineIsClear(current, dest))
                    {
                        // The bot's cell is kept blocked, so furniture checks and other NPC checks
                        // treat it as occupied. The destination is blocked before the walk starts,
                        // not on arrival.
                        if (furniturePlacement != null)
                        {
                            furniturePlacement.UnblockCell(current);
                            furniturePlacement.BlockCell(dest);
                        }
                        current = dest;
                        Vector3 w = roomManager.GridToWorld(dest.x, dest.y);
                        remote.SetTargetPosition(w.x, w.z);

                        // dest == home tells the busywork which animation set to use.
                        StartCoroutine(NPCBusywork(npcObj, remote, dest == home, slot));
                    }
                }
                yield return new WaitForSeconds(1f);
            }
        }

        // Dances are likelier while the jukebox plays (22% vs 5%), waves 4%. Plans fire at
        // 14.5s into each 20s slot and are seeded per room + slot, so every device agrees.
        private static bool RoomHasMusic()
        {
            var mj = NorsaVia.Audio.JukeboxManager.Instance;
            return mj != null && mj.State != null && mj.State.playing;
        }

        private string PlanBotMove(long slot)
        {
            // This seed depends only on the slot and the room id. The extra XOR with 0x5BD1 keeps
            // this roll apart from the wander roll for the same slot. In C#'s default unchecked
            // context the cast keeps the low 32 bits, so large slot numbers still give a
            // repeatable seed.
            int seed = (int)(slot * 104729L);
            string rid0 = currentRoomData?.id ?? "";
            var rng = new System.Random(seed ^ rid0.GetHashCode() ^ 0x5BD1);
            double r = rng.NextDouble();
            double danceChance = RoomHasMusic() ? 0.22 : 0.05;
            string[] dances = RoomBotConfig.AllowedDances;             // hired bot: the owner's picked dances
            // One roll decides both outcomes. With music, r < 0.22 dances, 0.22 to 0.26 waves, and
            // anything above does nothing. Without music, the bands are below 0.05 and 0.05 to
            // 0.09. A dance roll with dancing disabled or no allowed dances returns null; it does
            // not fall through to a wave.
            if (r < danceChance)
            {
                if (!RoomBotConfig.DoesDance || dances.Length == 0) return null;
                string anim = dances[rng.Next(dances.Length)];
                // The duration is 3.5 to 5.0 s. It is written with one decimal in the invariant
                // culture, e.g. "dance:name:4.2", because the string is split on ':' and parsed
                // back as invariant later. A dance name must therefore never contain ':'.
                double secs = 3.5 + rng.NextDouble() * 1.5;
                return "dance:" + anim + ":" + secs.ToString("F1", System.Globalization.CultureInfo.InvariantCulture);
            }
            if (r < danceChance + 0.04)
            {
                if (!RoomBotConfig.DoesWave) return null;
                return "wave";
            }
            return null;
        }

        /// <summary>
        /// The bot is free only when it is not busy, walking, acting or sitting. Both planned moves
        /// and arrival waves require this.
        /// </summary>
        private static bool BotIsFree(RemotePlayer remote, Character3DDirect ch)
            => remote != null && ch != null && !remote.Busy && !remote.IsWalking
               && !ch.IsActing && !ch.IsSitting;

        // Cooldown: two players arriving at once would otherwise double-fire the same wave.
        private float lastBotWaveAt = -100f;

        private void BotWave(Character3DDirect ch)
        {
            lastBotWaveAt = Time.time;
            CharacterActs.Perform(ch, "wave");
        }

        // Plan/perform loop for the demo NPC: watches who's in the room, remembers who
        // the bot has met, and waves when someone new arrives or walks up to the bot.
        private readonly HashSet<string> botKnownGuests = new HashSet<string>();
        private readonly HashSet<string> botNearGuests = new HashSet<string>();

        private System.Collections.IEnumerator NPCMoves(GameObject npcObj, RemotePlayer remote)
        {
            var ch = npcObj.GetComponent<Character3DDirect>();
            long planSlot = -1;
            string plan = null;
            float nextVisitorCheck = 0f;
            botKnownGuests.Clear();
            bool seeded = false;
            while (npcObj != null && remote != null)
            {
                double t = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
                // Wall-clock slots are shared by every device. For example, t = 1234.75 s gives
                // slot 61 and inSlot 14.75, which is already inside the firing window.
                long slot = (long)(t / MoveSlotSeconds);
                double inSlot = t - slot * (double)MoveSlotSeconds;

                // The plan is rolled once per slot, on the first tick that sees the new slot.
                // Whether music is playing is read at that moment, not when the move fires.
                if (slot != planSlot)
                {
                    planSlot = slot;
                    plan = PlanBotMove(slot);
                }

                // A plan fires on the first 250 ms tick at or after 14.5 s into the 20 s slot (20
                // - 5.5), matching MoveStartInSlot. It is cleared on that same tick, so it gets
                // exactly one attempt. It runs only if that tick lands before 16 s and the bot is
                // free; otherwise that slot's move is lost.
                if (plan != null && inSlot >= (MoveSlotSeconds - 5.5))
                {
                    string p = plan;
                    plan = null;
                    // If we couldn't manage it this tick (walking/acting), drop the plan.
                    if (inSlot < MoveSlotSeconds - 4.0 && BotIsFree(remote, ch))
                    {
                        if (p == "wave") BotWave(ch);
                        else
                        {
                            // The string is produced by PlanBotMove as "dance:anim:secs", so dp[1]
                            // is the animation and dp[2] the seconds.
                            var dp = p.Split(':');
                            CharacterActs.Perform(ch, dp[1], float.Parse(dp[2], System.Globalization.CultureInfo.InvariantCulture));
                        }
                    }
                }

                // Visitor checks on their own 500ms beat.
                if (Time.time >= nextVisitorCheck)
                {
                    nextVisitorCheck = Time.time + 0.5f;
                    bool anyNewArrival = false;
                    var allRemotes = Object.FindObjectsByType<RemotePlayer>(FindObjectsSortMode.None);
                    for (int i = 0; i < allRemotes.Length; i++)
                    {
                        var r = allRemotes[i];
                        if (r == null || r == remote || r.IsFading || string.IsNullOrEmpty(r.UserId)) continue;
                        // On the first pass seeded is false, so everyone already present when the
                        // bot spawns is recorded without counting as a new arrival. Walking up
                        // close still counts.
                        if (botKnownGuests.Add(r.UserId) && seeded) anyNewArrival = true;
                        // Hysteresis: a guest enters the near set inside 1.8 units and leaves only
                        // beyond 3.2. Hovering between the two never re-triggers a wave.
                        const float near = 1.8f, away = 3.2f;     // hysteresis: wave once per approach
                        if (Vector3.Distance(r.transform.position, npcObj.transform.position) < near)
                        {
                            if (botNearGuests.Add(r.UserId)) anyNewArrival = true;
                        }
                        else if (Vector3.Distance(r.transform.position, npcObj.transform.position) > away)
                            botNearGuests.Remove(r.UserId);
                    }
                    if (localPlayer != null)
                    {
                        float d = Vector3.Distance(localPlayer.transform.position, npcObj.transform.position);
                        if (d < 1.8f)
                        {
                            // "local" stands in for the local player in the near set, since the
                            // local player is not a RemotePlayer.
                            if (botNearGuests.Add("local")) anyNewArrival = true;
                        }
                        else if (d > 3.2f) botNearGuests.Remove("local");
                    }
                    seeded = true;
                    // The 30 s cooldown is measured from the last wave of either kind, because
                    // BotWave stamps lastBotWaveAt for planned waves too.
                    if (anyNewArrival && RoomBotConfig.DoesWave && Time.time - lastBotWaveAt > 30f && BotIsFree(remote, ch))
                        BotWave(ch);
                }
                yield return new WaitForSeconds(0.25f);
            }
        }

        // After a stroll, play a short staff animation: washing up at home, otherwise
        // waiting, cleaning a table or thinking, chosen by slot.
        private System.Collections.IEnumerator NPCBusywork(GameObject npcObj, RemotePlayer remote, bool atHome, long slot)
        {
            // This gives the walk time to finish. The action is skipped if the bot is busy or
            // acting by then.
            yield return new WaitForSeconds(6f);              // let the walk finish
            if (npcObj == null || remote == null || remote.Busy) yield break;
            var ch = npcObj.GetComponent<Character3DDirect>();
            if (ch == null || ch.IsBusy || ch.IsActing) yield break;
            if (atHome)
                ch.PlayAction("Desk_Sink_Wash_Loop", true, 8f);
            else
            {
                int c = (int)(slot % 3L);
                if (c == 0)
                {
                    ch.PlayAction("Wait_Choosy", true, 8f);
                    yield break;
                }
                else if (c == 1) ch.PlayAction("Table_Clean", true, 5f);
                else ch.PlayAction("Social_Relaxed_Thinking");
            }
        }

        // Walkable floor: not blocked, not a seat, not in front of blocked cells, and not
        // where the local player stands.
        private bool NPCCanStandOn(Vector2Int c)
        {
            if (!roomManager.IsValidCell(c.x, c.y)) return false;
            if (furniturePlacement != null && furniturePlacement.IsCellBlocked(c.x, c.y)) return false;
            if (furniturePlacement != null && furniturePlacement.FindSeatAtCell(c) != null) return false;
            if (furniturePlacement != null)
            {
                // A cell is also refused when the cell at y+1 or at x-1 is blocked.
                if (furniturePlacement.IsCellBlocked(c.x, c.y + 1) || furniturePlacement.IsCellBlocked(c.x - 1, c.y))
                    return false;
            }
            // The local player's cell is checked only when a destination is chosen; the player may
            // step into it afterwards.
            if (localPlayer != null && roomManager.WorldToGrid(localPlayer.transform.position) == c) return false;
            return true;
        }

        // No walls in the way: every cell sampled along the line from/to must be valid
        // and unblocked.
        private bool NPCLineIsClear(Vector2Int from, Vector2Int to)
        {
            // Samples are taken at half-cell steps over the Chebyshev distance. For example, (0,0)
            // to (3,1) gives 6 samples. When from == to, steps is 0 and the line counts as clear.
            int steps = Mathf.Max(Mathf.Abs(to.x - from.x), Mathf.Abs(to.y - from.y)) * 2;
            for (int s = 1; s <= steps; s++)
            {
                Vector2 p = Vector2.Lerp(from, to, (float)s / steps);
                // Mathf.RoundToInt rounds .5 to the even integer. So from (1,0) to (2,1), the
                // midpoint (1.5, 0.5) lands on (2,0), and that corner cell must be free as well.
                var cell = new Vector2Int(Mathf.RoundToInt(p.x), Mathf.RoundToInt(p.y));
                if (cell == from) continue;
                if (!roomManager.IsValidCell(cell.x, cell.y)) return false;
                if (furniturePlacement != null && furniturePlacement.IsCellBlocked(cell.x, cell.y)) return false;
            }
            return true;
        }

        private System.Collections.IEnumerator NPCGreetPlayer(Vector3 npcPos)
        {
            yield return new WaitForSeconds(2.5f);
            var chatMgr = Object.FindFirstObjectByType<ChatManager>();
            if (chatMgr == null) yield break;

            var supa = SupabaseClient.Instance;
            string playerName = supa != null && !string.IsNullOrEmpty(supa.UserName) ? supa.UserName : "friend";
            // A HIRED bot uses the greeting its owner configured.
            string configured = RoomBotConfig.Greeting;
            // A hired bot with a configured greeting uses only that greeting and an optional wave,
            // with no happy-eyes expression.
            if (npcIsHired && configured.Length > 0)
            {
                BotSay(BotLines.Fill(configured, playerName, RoomBotConfig.Name));
                if (localNPCObj != null && RoomBotConfig.DoesWave)
                    CharacterActs.Perform(localNPCObj.GetComponent<Character3DDirect>(), "wave");
                yield break;
            }

            string greeting = BotLines.Greeting(playerName, RoomBotConfig.Name);

            // The bot may have moved during the 2.5 s wait, so the bubble uses its current
            // position.
            if (localNPCObj != null) npcPos = localNPCObj.transform.position;
            chatMgr.CreateBubble(RoomBotConfig.Name, greeting, npcPos, false, false, "npc-test-friend-001");

            if (localNPCObj != null)
            {
                var ch = localNPCObj.GetComponent<Character3DDirect>();
                if (RoomBotConfig.DoesWave) CharacterActs.Perform(ch, "wave");
                ch?.Talk(greeting);
            }

            // Brief happy eyes alongside the wave.
            if (localNPCObj != null)
            {
                var ch2 = localNPCObj.GetComponent<Character3DDirect>();
                if (ch2 != null) ch2.SetExpression(Character3DDirect.EyeExpression.Happy);
            }
        }
    }
}
