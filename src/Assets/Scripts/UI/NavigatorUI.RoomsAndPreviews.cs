/*
 * Saves edits from the room edit dialog, loads the room lists, live headcounts and saved rooms
 * through the Supabase client, and builds the preview tiles shown on room cards. Each backend call
 * is asynchronous. Its callback replaces one field (publicRooms, myRooms, savedRooms or peopleNow)
 * and then repaints the list for the active tab, so a list can redraw several times as responses
 * arrive in any order. When there is no configured client, sample rooms fill the lists and saving
 * an edit only closes the dialog. A preview starts as an isometric layout grid and is swapped for
 * a downloaded or bundled picture once one loads.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using TMPro;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using NorsaVia.Network;
using NorsaVia.Room;
using NorsaVia.Avatar;
using NorsaVia.Chat;
using NorsaVia.Music;
using NorsaVia.Messaging;
using NorsaVia.Audio;
using NorsaVia.Economy;
using NorsaVia.Community;
using NorsaVia.Platform;

namespace NorsaVia.UI
{
    /// <summary>
    /// Room navigator: browse, save, create and edit cafe rooms.
    /// </summary>
    public partial class NavigatorUI : MonoBehaviour
    {
        /// <summary>
        /// Room arrays start empty rather than null and are replaced whole by each fetch callback.
        /// </summary>
        RoomData[] publicRooms = new RoomData[0];
        RoomData[] myRooms = new RoomData[0];
        string errorMessage = "";
        readonly HashSet<string> selectedTags = new HashSet<string>();
        int categoriesSub = 8;
        readonly string[] tagFilters = new[] { "All tags", "product-launch", "open-for-work", "hiring", "freelancer", "showcase", "game", "app", "design", "art", "music", "writing", "hangout" };
        bool launchesAvailable = true;
        RoomData[] eventRooms = new RoomData[0];
        RoomData[] savedRooms = new RoomData[0];
        /// <summary>
        /// Ids of the entries in savedRooms. Each saved-rooms fetch rebuilds it and ToggleSave
        /// adjusts it, so a saved check is a set lookup instead of an array scan.
        /// </summary>
        readonly HashSet<string> savedIds = new HashSet<string>();
        string searchText = "";
        HashSet<string> likedRoomIds = new HashSet<string>();
        readonly string[] tabNames = new[] { "Rooms", "My Rooms" };

        // Looking-for needs per room.
        readonly Dictionary<string, string[]> lookingForByRoom = new Dictionary<string, string[]>();
        float lookingForAt = -999f;
        // Cached project detail per host, with the time it was fetched.
        readonly Dictionary<string, (SupabaseClient.ProjectData, float)> projectCache = new Dictionary<string, (SupabaseClient.ProjectData, float)>();
        /// <summary>
        /// Starting far in the past makes the first 30-second check in RefreshRooms pass, so launch
        /// rows load on the first refresh.
        /// </summary>
        float launchRowsAt = -999f;

        /// <summary>Section order the navigator lists rooms in. Owned by
        /// <see cref="RoomSections"/> so every user of the order stays in sync.</summary>
        static readonly RoomSection[] NavSections = RoomSections.Order;

        // Create dialog
        int createStep = 1;
        /// <summary>
        /// The create dialog's music choice defaults to "none". editMusicId is the edit dialog's
        /// equivalent and is copied into music_id on save.
        /// </summary>
        string selectedMusicId = "none";
        // Edit dialog
        string editMusicId = "none";
        // Projects tab drafts
        string projTitleDraft = "";
        string projPitchDraft = "";
        float formInnerWidth = 306f;

        // Last write attempted from the edit dialog.
        public static string LastSaveResult = "";


        /// <summary>
        /// Holds the same tags as tagFilters, minus the leading "All tags" entry.
        /// </summary>
        static readonly string[] AllRoomTags =
            { "product-launch", "open-for-work", "hiring", "freelancer", "showcase", "game", "app", "design", "art", "music", "writing", "hangout" };
        // Live headcount per room id.
        Dictionary<string, int> peopleNow = new Dictionary<string, int>();
        string lastDefaultRoomName = "";
        readonly List<RoomSection> subTabSections = new List<RoomSection>();
        readonly HashSet<string> newsAnchorRoomIds = new HashSet<string>();
        readonly HashSet<string> newsAnchorChecked = new HashSet<string>();
        readonly Dictionary<string, string> newsHeadlines = new Dictionary<string, string>();
        readonly Dictionary<string, float> newsHeadlineAt = new Dictionary<string, float>();
        readonly HashSet<string> newsHeadlineLoading = new HashSet<string>();
        /// <summary>
        /// Checks run in a fixed order: the name first, then the password. The form is then copied
        /// into editingRoom and sent to the server. On success, a separate password call may
        /// follow, the live room is updated and the dialog closes. editingRoom already holds the
        /// new values before the server answers.
        /// </summary>
        private void SaveEditRoom()
        {
            if (editingRoom == null || editForm == null) return;
            if (!ValidateRoomForm(editForm, null))
            {
                // LastSaveResult is a plain status string: "saving", "saved" or "error: ..."
                // followed by the reason.
                LastSaveResult = "error: invalid name";
                return;
            }
            string badPassword = PasswordError(editForm);
            if (badPassword != null)
            {
                // Password problems are shown in the form's server-error slot, and nothing is
                // sent.
                SetRoomServerError(editForm, badPassword);
                LastSaveResult = "error: " + badPassword;
                return;
            }
            LastSaveResult = "saving";
            editingRoom.name = editForm.name.text.Trim();
            editingRoom.description = editForm.description != null ? editForm.description.text.Trim() : "";
            editingRoom.tags = editForm.tags.ToArray();
            editingRoom.is_public = editForm.isPublic;
            editingRoom.access = editForm.access;
            editingRoom.music_id = editMusicId;
            editingRoom.darkness = editForm.darkness;
            editingRoom.max_players = editForm.maxPeople;
            // A null look field leaves the room's stored wall, floor or backdrop as it was.
            if (editForm.wall != null) editingRoom.wall_colour = RoomLooks.Known(RoomLooks.Walls, editForm.wall);
            if (editForm.floor != null) editingRoom.floor_style = RoomLooks.Known(RoomLooks.Floors, editForm.floor);
            if (editForm.backdrop != null) editingRoom.backdrop = RoomLooks.Known(RoomLooks.Backdrops, editForm.backdrop);

            var supabase = SupabaseClient.Instance;
            if (supabase != null && supabase.IsConfigured)
            {
                // The callbacks capture this reference, so they write to the room that was sent
                // even if the editingRoom field changes before the response arrives.
                Room.RoomData savedRoom = editingRoom;
                // Invite-only rooms drop any password.
                string pwToSet = editForm.access == "invite" ? null
                    : editForm.removePassword ? "" : (string.IsNullOrEmpty(editForm.password) ? null : editForm.password);
                // An invite-only room that had a password gets "" here, so the old password is
                // cleared rather than left in place.
                if (editForm.access == "invite" && editForm.hasPassword) pwToSet = "";
                // The button stays disabled while the request is in flight. Only the error path
                // re-enables it, because the success path closes the dialog.
                if (editForm.createButton != null) editForm.createButton.interactable = false;
                if (editForm.createButtonLabel != null) editForm.createButtonLabel.text = "Saving...";
                supabase.UpdateRoom(editingRoom.id, editingRoom,
                    () => {
                        // The password is sent only after the room update succeeds, as its own
                        // call. If it fails, an error is shown but the saved room edits stand.
                        if (pwToSet != null)
                            supabase.SetRoomPassword(savedRoom.id, pwToSet,
                                () => { savedRoom.has_password = pwToSet.Length > 0; },
                                e => ShowDataError("The password could not be saved: " + FriendlyRoomSaveError(e)));

                        // Live room? Push the edits to it now instead of waiting for a
                        // re-enter/refresh.
                        var gmEdit = FindFirstObjectByType<GameManager>();
                        // The running scene is patched only when the player is currently inside
                        // the room that was just edited.
                        if (gmEdit != null && gmEdit.CurrentRoomData != null && gmEdit.CurrentRoomData.id == savedRoom.id)
                        {
                            gmEdit.CurrentRoomData.name = savedRoom.name;
                            gmEdit.CurrentRoomData.max_players = savedRoom.max_players;
                            gmEdit.CurrentRoomData.description = savedRoom.description;
                            gmEdit.CurrentRoomData.tags = savedRoom.tags;
                            FindFirstObjectByType<RoomInfoUI>()?.SetRoom(gmEdit.CurrentRoomData);
                            if (savedRoom.darkness >= 0) // -1 = not set; don't snap an unchanged room
                            {
                                gmEdit.CurrentRoomData.darkness = savedRoom.darkness;
                                RoomLighting.SetDarkness(savedRoom.darkness, false);
                            }
                            gmEdit.CurrentRoomData.wall_colour = savedRoom.wall_colour;
                            gmEdit.CurrentRoomData.floor_style = savedRoom.floor_style;
                            gmEdit.CurrentRoomData.backdrop = savedRoom.backdrop;
                            RoomLooks.SetSaved(savedRoom.wall_colour, savedRoom.floor_style, savedRoom.backdrop);
                            RoomThumbnailCapture.CaptureCurrentRoom(true, true);
                        }
                        LastSaveResult = "saved";
                        // Refreshing after closing makes the lists show the saved values from the
                        // server.
                        CloseEditDialog(); RefreshRooms();
                    },
                    e => {
                        // On failure the dialog stays open with its values and a re-enabled Save
                        // button, so the user can retry.
                        LastSaveResult = "error: " + FriendlyRoomSaveError(e);
                        if (editForm != null)
                        {
                            if (editForm.createButton != null) editForm.createButton.interactable = true;
                            if (editForm.createButtonLabel != null) editForm.createButtonLabel.text = "Save";
                            SetRoomServerError(editForm, FriendlyRoomSaveError(e));
                        }
                    });
            }
            else CloseEditDialog();
        }

        // ====================== DATA ======================

        void RefreshRooms()
        {
            // Without a configured client, the lists are filled synchronously from sample data.
            // Otherwise four requests go out together: public rooms, saved rooms, my rooms and
            // headcounts, with launch rows added when they are due. Each request finishes
            // independently.
            var supabase = SupabaseClient.Instance;
            if (supabase == null || !supabase.IsConfigured)
            {
                LoadMockData();
                PopulateRoomList(publicListContent, publicRooms, false);
                PopulateRoomList(myListContent, myRooms, true);
                return;
            }
            // Either the public or the my-rooms response clears isLoading, whichever arrives
            // first.
            isLoading = true;
            errorMessage = "";

            // Load public rooms
            supabase.GetPublicRooms(rooms =>
            {
                publicRooms = rooms;
                isLoading = false;
                RefreshSideBadges();
                LoadNewsAnchors();
                // The list is repainted only if its tab is showing. A hidden tab picks up the new
                // array when it is next drawn.
                if (activeTab == 0) PopulateRoomList(publicListContent, publicRooms, false);
            }, err =>
            {
                Debug.LogWarning("[NavigatorUI] Room list failed to load: " + err);
                // The raw error is logged, and a plain-language version is kept for display. The
                // previous publicRooms array stays in place and is redrawn.
                errorMessage = SessionRules.PlainLoadError(err);
                isLoading = false;
                if (activeTab == 0) PopulateRoomList(publicListContent, publicRooms, false);
            });
            // Launch rows, at most every 30 seconds.
            if (Time.unscaledTime - launchRowsAt > 30f) LoadLaunches();

            // Load saved rooms
            supabase.GetSavedRooms(rooms =>
            {
                // A null response is treated as no saved rooms. savedIds is then rebuilt from
                // scratch, skipping null rows and rows without an id.
                savedRooms = rooms ?? new RoomData[0];
                savedIds.Clear();
                foreach (var room in savedRooms)
                    if (room != null && !string.IsNullOrEmpty(room.id)) savedIds.Add(room.id);
                if (activeTab == 0) PopulateRoomList(publicListContent, publicRooms, false);
            }, err => Debug.LogWarning("[NavigatorUI] Saved rooms failed to load: " + err));

            // Load my rooms
            int myRoomsVersion = ++myRoomsRequestVersion;
            supabase.GetMyRooms(rooms =>
            {
                if (myRoomsVersion != myRoomsRequestVersion) return;
                myRooms = rooms;
                isLoading = false;
                if (activeTab == 1) PopulateRoomList(myListContent, myRooms, true);
            }, err =>
            {
                if (myRoomsVersion != myRoomsRequestVersion) return;
                Debug.LogWarning("[NavigatorUI] Room list failed to load: " + err);
                errorMessage = SessionRules.PlainLoadError(err);
                isLoading = false;
            });
            // Headcounts are fetched alongside the lists, not after them.
            RefreshPeople();
        }

        /// <summary>Live headcount of a row: the fetched count when loaded, else
        /// the row's own number.</summary>
        int PeopleIn(RoomData room)
        {
            // A null room counts as empty.
            if (room == null) return 0;
            // Once live counts are loaded, the map decides: a room with an id that is missing from
            // the map counts as 0, not as its present_now. Before that, or for a room without an
            // id, the row's own present_now is used.
            return peopleLoaded && !string.IsNullOrEmpty(room.id)
                ? (peopleNow.TryGetValue(room.id, out int n) ? n : 0)
                : room.present_now;
        }

        /// <summary>What the card says: the count clamped to the room's own limit
        /// when it has one.</summary>
        int PeopleShown(RoomData room)
        {
            int people = PeopleIn(room);
            // A max_players of 0 or less means no limit, and the count is shown as is. For
            // example, 12 present with a limit of 10 shows 10.
            return room != null && room.max_players > 0 ? Mathf.Min(people, room.max_players) : people;
        }

        /// <summary>A room that limits its seats below the cafe cap is private.</summary>
        static bool IsLimited(RoomData room) => room != null && room.max_players > 0 && room.max_players < MaxPeople;

        /// <summary>At its limit, once live counts are in. Rooms without a limit
        /// are never full.</summary>
        bool IsFull(RoomData room)
        {
            if (room == null) return false;
            // A room is never reported full before live counts load, or when it has no limit. With
            // a limit of 10, ten or more present makes it full.
            return peopleLoaded && room.max_players > 0 && PeopleIn(room) >= room.max_players;
        }

        /// <summary>Admins and the room's owner may step into a full room.</summary>
        static bool CanEnterFull(RoomData room)
        {
            var supabase = SupabaseClient.Instance;
            // The owner check requires a non-empty owner_id, so a room with an empty owner never
            // matches through that branch.
            return supabase != null && room != null
                && (supabase.IsAdmin || (!string.IsNullOrEmpty(room.owner_id) && room.owner_id == supabase.UserId));
        }

        /// <summary>Who is in each room right now. A failed fetch is only logged —
        /// the last seen counts simply stand.</summary>
        void RefreshPeople()
        {
            var supabase = SupabaseClient.Instance;
            // Does nothing without a configured client, so peopleLoaded stays false and headcounts
            // keep falling back to each row's present_now.
            if (supabase == null || !supabase.IsConfigured) return;
            supabase.GetRoomPeople(map =>
            {
                // peopleLoaded flips on the first successful fetch and stays set.
                peopleNow = map;
                peopleLoaded = true;
                // Re-render the visible list(s) with live counts — but never while a
                // dialog is open.
                if (createDialog != null || editDialog != null) return;
                // A null list container means the navigator UI has not been built yet, so there is
                // nothing to repaint.
                if (publicListContent == null) return;
                if (activeTab == 0) PopulateRoomList(publicListContent, publicRooms, false);
                else if (activeTab == 1) PopulateRoomList(myListContent, myRooms, true);
                // Refresh the open detail panel so its count stays current.
                if (selectedRoom != null && detailHost != null && detailHost.activeSelf)
                    PopulateDetailPanel();
            }, e => Debug.LogWarning("[NavigatorUI] People count failed: " + e));
        }

        void RefreshPublicRooms()
        {
            // A lighter refresh than RefreshRooms. It reloads only public rooms and headcounts,
            // leaves isLoading and errorMessage untouched, and only logs failures.
            var supabase = SupabaseClient.Instance;
            if (supabase == null || !supabase.IsConfigured) return;
            supabase.GetPublicRooms(rooms =>
            {
                publicRooms = rooms;
                if (activeTab == 0) PopulateRoomList(publicListContent, publicRooms, false);
            }, err => Debug.LogWarning("[NavigatorUI] Public room refresh failed: " + err));
            RefreshPeople();
        }

        /// <summary>Sample rooms for running without a backend.</summary>
        void LoadMockData()
        {
            // The coffee bar uses MaxPeople as its limit, so IsLimited treats it as unlimited. The
            // other two have limits of 10 and 15.
            publicRooms = new[]
            {
                MakeMock("The Cozy Corner", "CoffeeBean", "square_large", true, 3, 10),
                MakeMock("The Coffee Bar", "CoffeBot", "l_shape", true, 5, MaxPeople),
                MakeMock("The Reading Nook", "BookWorm", "square_medium", true, 2, 15)
            };
            myRooms = new RoomData[0];
        }

        RoomData MakeMock(string name, string owner, string layout, bool pub, int players, int max)
        {
            // Each call creates a new Guid, so sample ids change on every load. present_now
            // matches player_count, which gives PeopleIn a count while no live counts exist.
            return new RoomData
            {
                id = Guid.NewGuid().ToString(),
                name = name,
                owner_name = owner,
                layout_id = layout,
                is_public = pub,
                player_count = players,
                present_now = players,
                max_players = max
            };
        }

        void DeleteRoom(RoomData room)
        {
            var supabase = SupabaseClient.Instance;
            if (supabase != null && supabase.IsConfigured)
            {
                // With a backend, the whole set of lists is reloaded after the delete succeeds. No
                // failure callback is passed.
                supabase.DeleteRoom(room.id, () => RefreshRooms(), null);
                return;
            }
            var remaining = new List<RoomData>(myRooms);
            // Without a backend, every entry with the same id is removed from the local list,
            // which is then redrawn.
            remaining.RemoveAll(r => r.id == room.id);
            myRooms = remaining.ToArray();
            PopulateRoomList(myListContent, myRooms, true);
        }

        /// <summary>Saves or unsaves a room and keeps the local saved list and
        /// like count in step.</summary>
        void ToggleSave(RoomData room, Button btn, TextMeshProUGUI lbl, GameObject btnGo)
        {
            // Guests are stopped before anything else happens.
            if (GuestGate.Block("save rooms")) return;
            var supabase = SupabaseClient.Instance;
            // Rooms without an id cannot be saved and are ignored silently.
            if (supabase == null || string.IsNullOrEmpty(room.id)) return;
            // The state is read before the request, so the callback applies the opposite of what
            // it was when clicked.
            bool wasSaved = savedIds.Contains(room.id);
            // The button stays disabled until the request answers, so repeated clicks cannot send
            // overlapping toggles.
            if (btn != null) btn.interactable = false;
            supabase.SaveRoom(room.id, !wasSaved, () =>
            {
                if (wasSaved)
                {
                    savedIds.Remove(room.id);
                    var kept = new List<RoomData>();
                    foreach (var saved in savedRooms)
                        if (saved != null && saved.id != room.id) kept.Add(saved);
                    savedRooms = kept.ToArray();
                    // The like count is floored at 0, so unsaving a room that shows 0 likes leaves
                    // it at 0.
                    room.likes = Mathf.Max(0, room.likes - 1);
                }
                else
                {
                    savedIds.Add(room.id);
                    var grown = new List<RoomData>(savedRooms);
                    // The room object itself is appended, so the saved list shares the instance
                    // shown in the public list.
                    grown.Add(room);
                    savedRooms = grown.ToArray();
                    room.likes++;
                    ShowDataToast("Room saved");
                }
                if (btn != null) btn.interactable = true;
                // The detail panel is redrawn only when it shows this exact instance. Comparing by
                // reference avoids matching a different copy with the same id.
                if (ReferenceEquals(selectedRoom, room)) PopulateDetailPanel();
                if (activeTab == 0) PopulateRoomList(publicListContent, publicRooms, false);
            }, err =>
            {
                if (btn != null) btn.interactable = true;
                ShowDataError("Could not update save: " + err);
            });
        }

        // ====================== PREVIEWS ======================

        static GameObject CreateLayoutPreview(Transform parent, string layoutId, float width, float height)
        {
            // Resolves the layout by id and draws its flat cell grid.
            RoomLayout layout = RoomLayouts.Get(layoutId);
            return CreateLayoutPreview(parent, layout, width, height);
        }

        /// <summary>A plain tile with the room's initial, for rooms without a picture.</summary>
        static GameObject CreateRoomPreview(Transform parent, RoomData room, float width, float height)
        {
            // Builds a mocha tile with a gold initial, used where a room has no picture.
            var go = new GameObject("RoomPreviewFallback", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            var bg = go.GetComponent<Image>();
            bg.sprite = CafeCanvasUI.WhiteSprite;
            bg.type = Image.Type.Simple;
            bg.color = CafeUI.CafeMocha;
            bg.raycastTarget = false;
            // A null room, or a name that is blank or only whitespace, shows "?". Otherwise the
            // first character of the trimmed name is shown upper-cased.
            string title = string.IsNullOrWhiteSpace(room != null ? room.name : null) ? "?" : room.name.Trim();
            // The font is about half the tile height, kept between 20 and 48. A height of 60 gives
            // 29, a height of 30 gives 20, and a height of 120 gives 48.
            var initial = CafeCanvasUI.CreateLabel(go.transform, title.Substring(0, 1).ToUpperInvariant(),
                Mathf.Clamp(Mathf.RoundToInt(height * 0.48f), 20, 48), CafeUI.GoldAccent, FontStyles.Bold);
            initial.alignment = TextAlignmentOptions.Center;
            var labelRt = initial.rectTransform;
            // Zero offsets with full anchors stretch the label over the whole tile, so centre
            // alignment puts the letter in the middle.
            labelRt.anchorMin = Vector2.zero;
            labelRt.anchorMax = Vector2.one;
            labelRt.offsetMin = Vector2.zero;
            labelRt.offsetMax = Vector2.zero;
            go.GetComponent<RectTransform>().sizeDelta = new Vector2(width, height);
            return go;
        }

        /// <summary>Shows the layout placeholder, then swaps in the room's picture
        /// (its own thumbnail, or the bundled one for official rooms).</summary>
        void LoadRoomThumbnail(GameObject previewGo, RoomData room)
        {
            if (previewGo == null || room == null) return;
            // The placeholder goes up first, so a card shows the layout while the picture
            // downloads or when none exists.
            ShowLayoutPlaceholder(previewGo, room);
            // A room's own thumbnail takes precedence. The bundled image is tried only when
            // thumbnail_url is blank.
            if (!string.IsNullOrWhiteSpace(room.thumbnail_url))
            {
                StartCoroutine(LoadRoomThumbnailRoutine(previewGo, room.thumbnail_url));
                return;
            }
            string official = OfficialRoomThumbnailPath(room);
            if (!string.IsNullOrEmpty(official))
                StartCoroutine(LoadRoomThumbnailRoutine(previewGo, official));
        }

        static void ShowLayoutPlaceholder(GameObject previewGo, RoomData room)
        {
            // Needs both a layout id and a child named "Pic". Without either, the preview is left
            // unchanged.
            if (string.IsNullOrEmpty(room.layout_id)) return;
            Transform pic = previewGo.transform.Find("Pic");
            if (pic == null) return;
            var image = pic.GetComponent<Image>();
            image.sprite = CafeCanvasUI.WhiteSprite;
            image.color = GlassKit.FromHex(30, 31, 38, 1f);
            Vector2 size = previewGo.GetComponent<RectTransform>().sizeDelta;
            // The grid fills 86% of the preview. A 200 by 120 preview gives a 172 by 103.2 area.
            CreateIsoLayoutPreview(previewGo.transform, RoomLayouts.Get(room.layout_id), size.x * 0.86f, size.y * 0.86f).name = "LayoutPlaceholder";
        }

        static string OfficialRoomThumbnailPath(RoomData room)
        {
            // Three fixed owner ids map to images shipped in StreamingAssets. Any other owner has
            // no bundled picture.
            if (room.owner_id == "norsavia-official-cozy")
                return DesktopPlatform.StreamingUrl(Path.Combine(Application.streamingAssetsPath, "RoomThumbs/cozy-corner.png"));
            if (room.owner_id == "norsavia-official-bar")
                return DesktopPlatform.StreamingUrl(Path.Combine(Application.streamingAssetsPath, "RoomThumbs/coffee-bar.png"));
            if (room.owner_id == "norsavia-official-reading")
                return DesktopPlatform.StreamingUrl(Path.Combine(Application.streamingAssetsPath, "RoomThumbs/reading-nook.png"));
            return null;
        }

        static IEnumerator LoadRoomThumbnailRoutine(GameObject previewGo, string thumbnailUrl)
        {
            using (var request = UnityWebRequestTexture.GetTexture(thumbnailUrl))
            {
                // The request gives up after 45 seconds.
                request.timeout = 45;
                yield return request.SendWebRequest();
                // A destroyed Unity object compares equal to null, so a card removed during the
                // download ends the routine quietly.
                if (request.result != UnityWebRequest.Result.Success || previewGo == null) yield break;
                Texture2D texture = DownloadHandlerTexture.GetContent(request);
                if (texture == null) yield break;
                Transform pic = previewGo.transform.Find("Pic");
                // A "Pic" child receives the picture if present. Otherwise the preview's own Image
                // is used.
                Image image = pic != null ? pic.GetComponent<Image>() : previewGo.GetComponent<Image>();
                if (image == null)
                {
                    // The downloaded texture is destroyed when there is no Image to show it in.
                    Destroy(texture);
                    yield break;
                }
                // The sprite covers the whole texture with a centred pivot.
                Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f));
                Transform placeholder = previewGo.transform.Find("LayoutPlaceholder");
                // The placeholder is only hidden, not destroyed.
                if (placeholder != null) placeholder.gameObject.SetActive(false);
                if (pic != null)
                {
                    GlassKit.SetPictureTexture(image, sprite);
                    // The sprite and texture are handed to a RoomThumbnailSpriteLifetime on the
                    // preview object.
                    previewGo.AddComponent<RoomThumbnailSpriteLifetime>().Set(sprite, texture);
                    yield break;
                }
                // In the fallback-tile case, the picture replaces the tile's own sprite.
                // preserveAspect keeps its proportions, and a white colour stops the mocha tint
                // from showing through.
                image.sprite = sprite;
                image.type = Image.Type.Simple;
                image.preserveAspect = true;
                image.color = Color.white;
                Transform label = previewGo.transform.Find("Label");
                if (label != null) label.gameObject.SetActive(false);
                previewGo.AddComponent<RoomThumbnailSpriteLifetime>().Set(sprite, texture);
            }
        }

        /// <summary>The layout grid turned 45° and squashed to half height, for an
        /// isometric look.</summary>
        static GameObject CreateIsoLayoutPreview(Transform parent, RoomLayout layout, float width, float height)
        {
            // The flat grid is rotated inside a child that is scaled to half height. Since the
            // scale applies to the already rotated grid, a square becomes a flat diamond.
            var root = new GameObject("IsoLayoutPreview", typeof(RectTransform));
            root.transform.SetParent(parent, false);
            root.GetComponent<RectTransform>().sizeDelta = new Vector2(width, height);
            var squash = new GameObject("Squash", typeof(RectTransform));
            squash.transform.SetParent(root.transform, false);
            var squashRt = squash.GetComponent<RectTransform>();
            squashRt.anchorMax = squashRt.anchorMin = new Vector2(0.5f, 0.5f);
            squashRt.sizeDelta = Vector2.zero;
            squashRt.localScale = new Vector3(1f, 0.5f, 1f);
            // span is the larger of the layout's two dimensions, so the longer side of the grid
            // gets the full side length.
            int span = Mathf.Max(layout.previewWidth, layout.previewHeight);
            // A square of side s turned 45° is s·√2 wide, and after halving it is s·√2/2 tall. So
            // s is the smaller of width/√2 and 2·height/√2, with a 4% margin. For 172 by 103.2
            // this gives min(121.6, 145.9) × 0.96, about 116.8.
            float side = Mathf.Min(width / 1.4142f, height * 2f / 1.4142f) * 0.96f;
            // The grid keeps the layout's proportions. An 8 by 4 layout with side 116.8 gets 116.8
            // by 58.4.
            var gridRt = CreateLayoutPreview(squash.transform, layout, side * layout.previewWidth / span, side * layout.previewHeight / span).GetComponent<RectTransform>();
            gridRt.anchorMax = gridRt.anchorMin = new Vector2(0.5f, 0.5f);
            gridRt.pivot = new Vector2(0.5f, 0.5f);
            gridRt.anchoredPosition = Vector2.zero;
            gridRt.localRotation = Quaternion.Euler(0f, 0f, 45f);
            return root;
        }

        /// <summary>A grid of the layout's cells; empty cells keep their slot but
        /// draw nothing.</summary>
        static GameObject CreateLayoutPreview(Transform parent, RoomLayout layout, float width, float height)
        {
            // One square cell object is created per layout position, and a GridLayoutGroup
            // arranges them.
            var root = new GameObject("LayoutPreview", typeof(RectTransform));
            root.transform.SetParent(parent, false);
            var bg = root.AddComponent<Image>();
            bg.sprite = CafeCanvasUI.WhiteSprite;
            // The background is fully transparent and serves only to fill the root rect.
            bg.color = new Color(0f, 0f, 0f, 0f);
            bg.raycastTarget = false;
            var grid = root.AddComponent<GridLayoutGroup>();
            // The cell size is rounded down to whole units, so the grid fits inside the box. For
            // 116.8 by 58.4 on an 8 by 4 layout, min(14.6, 14.6) floors to 14.
            float cell = Mathf.Floor(Mathf.Min(width / layout.previewWidth, height / layout.previewHeight));
            grid.cellSize = new Vector2(cell, cell);
            grid.spacing = Vector2.zero;
            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            // A fixed column count wraps rows after previewWidth cells.
            grid.constraintCount = layout.previewWidth;
            grid.childAlignment = TextAnchor.MiddleCenter;
            root.GetComponent<RectTransform>().sizeDelta = new Vector2(width, height);
            Color floorColour = GlassKit.FromHex(122, 82, 50, 1f);
            // The grid fills from the top row down, so walking y from high to low puts larger y
            // values at the top of the picture.
            for (int y = layout.previewHeight - 1; y >= 0; y--)
            {
                for (int x = 0; x < layout.previewWidth; x++)
                {
                    bool filled = layout.HasCell(x, y);
                    var cellGo = new GameObject(filled ? "Cell" : "CellEmpty", typeof(RectTransform));
                    cellGo.transform.SetParent(root.transform, false);
                    var cellImage = cellGo.AddComponent<Image>();
                    cellImage.sprite = CafeCanvasUI.WhiteSprite;
                    cellImage.color = floorColour;
                    // An empty position still gets a cell object, and its disabled Image keeps the
                    // grid aligned.
                    cellImage.enabled = filled;
                    cellImage.raycastTarget = false;
                }
            }
            return root;
        }

        /// <summary>Text of an input field, or "" when there is none.</summary>
        internal static string InputText(TMP_InputField field)
        {
            // Lets callers read optional fields without a null check.
            return field != null ? field.text : "";
        }

        private partial class RoomForm
        {
            public TMP_InputField name;
            public TMP_InputField description;
            public TextMeshProUGUI nameError;
            public TextMeshProUGUI serverError;
            public TextMeshProUGUI tagCount;
            public KitMain.TabBar accessTabs;
            public TextMeshProUGUI visInfo;
            public GameObject passwordBox;
            public TMP_InputField passwordField;
            public GameObject removePasswordBtn;
            public Button createButton;
            public TextMeshProUGUI createButtonLabel;
            public GameObject makePrivateHolder;
            /// <summary>
            /// hasPassword reflects whether the room already has a password. removePassword asks
            /// for it to be cleared on save.
            /// </summary>
            public bool hasPassword;
            public bool removePassword;
            /// <summary>
            /// -1 means darkness was not set, and the save then leaves the live room's lighting
            /// alone.
            /// </summary>
            public int darkness;
            public Slider darkSlider;
            public TextMeshProUGUI darkValue;
            public bool livePreview;
            /// <summary>
            /// Chosen look names. Null keeps the room's stored value when saving.
            /// </summary>
            public string wall;
            public string floor;
            public string backdrop;
            public SwatchRow wallRow;
            public SwatchRow floorRow;
            public SwatchRow backdropRow;
            public TextMeshProUGUI wallName;
            public TextMeshProUGUI floorName;
            public TextMeshProUGUI backdropName;
            public TextMeshProUGUI maxValue;

            // Public is one access mode; turning it off falls back to link access.
            public bool isPublic
            {
                // Public is derived from access rather than stored, so the two can never disagree.
                get { return access == "public"; }
                // Setting true gives "public". Setting false turns "public" into "link" and leaves
                // another mode, such as "invite", unchanged.
                set { access = value ? "public" : access == "public" ? "link" : access; }
            }
        }
    }
}
