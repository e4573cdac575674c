using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using NorsaVia.Network;
using NorsaVia.Picking;

namespace NorsaVia.Furniture
{
    public class FurniturePlacement : MonoBehaviour
    {
        private readonly List<FurnitureObject> placedFurniture = new List<FurnitureObject>();
        /// <summary>
        /// Cells claimed by free-standing floor pieces. Children on surfaces, wall pieces and rugs
        /// placed while loading still follow the rule in Place.
        /// </summary>
        private readonly HashSet<Vector2Int> occupiedCells = new HashSet<Vector2Int>();
        /// <summary>
        /// One entry per wall slot and side. The same cell can hold different pieces on different
        /// sides.
        /// </summary>
        private readonly HashSet<(Vector2Int cell, Room.RoomManager.WallSide side)> wallSlots
            = new HashSet<(Vector2Int, Room.RoomManager.WallSide)>();
        private Room.RoomManager roomManager;

        private bool officialBuiltIn;
        private bool savedRowsChecked;

        // Rotation each catalog piece was last left at this session. A piece picked
        // up and put back (or placed again)
        // comes back the way it was, instead of snapping to match its neighbours.
        private static readonly Dictionary<string, int> lastRotationById = new Dictionary<string, int>();

        /// <summary>Wall pieces the room actually laid along walls.</summary>
        public int WallItemsLoadedAsWall { get; private set; }

        /// <summary>True once the current room's furniture has loaded, or its load failed.</summary>
        public bool RoomFurnitureLoaded { get; private set; }

        /// <summary>Set by the cafe when this account's official room had no saved
        /// layout. The built-in pieces are saved on the first edit, once every design
        /// has finished importing.</summary>
        public void MarkOfficialBuiltIn() => officialBuiltIn = true;

        private void EnsureOfficialSeeded()
        {
            // Runs only for an official room whose load came back with zero rows. officialBuiltIn
            // comes from MarkOfficialBuiltIn. savedRowsChecked is set only by an empty
            // LoadRoomFurniture result.
            if (!officialBuiltIn || !savedRowsChecked) return;
            SupabaseClient sb = SupabaseClient.Instance;
            if (sb == null || !sb.IsConfigured || !sb.IsAdmin || string.IsNullOrEmpty(currentRoomId)) return;
            // Still loading, or still registering an import: asking now would
            // find nothing and plant a second copy of the cafe.
            if (Room.DefaultRoomSetup.PendingDesigns > 0) return;
            // Cleared before anything async happens, so the seed is attempted at most once per
            // load. A failed RetryMissing or insert is not tried again until the room reloads.
            officialBuiltIn = false;

            // The pieces that would not fit the first time get another proper chance, now
            // that the full bundle and designs are known. Whatever is still missing is
            // named — a skipped piece used to vanish with no explanation.
            List<string> missed = Room.DefaultRoomSetup.RetryMissing(this, roomManager);
            if (missed.Count > 0)
            {
                Debug.LogWarning("[FurniturePlacement] Built-in pieces that still do not fit: " + string.Join(", ", missed));
                NorsaVia.UI.ToastNotificationUI toast = FindFirstObjectByType<NorsaVia.UI.ToastNotificationUI>();
                if (toast != null)
                    toast.ShowToast("!", "Saved without " + missed.Count + " piece" + (missed.Count == 1 ? "" : "s"),
                        string.Join(", ", missed) + " did not fit. Place them again if you want them.",
                        new Color(0.95f, 0.65f, 0.3f));
            }

            List<FurnitureObject> unsaved = placedFurniture.FindAll(f =>
                f != null && f.Data != null && f.DbId == "default-room");
            if (unsaved.Count == 0) return;

            // Supabase insert is a plain INSERT, so these rows need real unique ids.
            foreach (FurnitureObject f in unsaved) f.DbId = System.Guid.NewGuid().ToString();
            // Stackers and pillows point at their base from the child side. These rows
            // are saved in one batch, so the base id must be ready before the save.
            foreach (FurnitureObject f in unsaved) f.RefreshSupportId();
            SupabaseClient.FurniturePlacementData[] payload = new SupabaseClient.FurniturePlacementData[unsaved.Count];
            for (int i = 0; i < unsaved.Count; i++)
            {
                FurnitureObject f = unsaved[i];
                payload[i] = new SupabaseClient.FurniturePlacementData
                {
                    id = f.DbId, room_id = currentRoomId, item_id = f.Data.id,
                    grid_x = f.FineGridPosition.x, grid_y = f.FineGridPosition.y,
                    rotation = f.Rotation, support_item_id = f.SupportItemId, colour = f.Colour, placed_by = sb.UserId
                };
            }

            Debug.Log($"[FurniturePlacement] Official room {currentRoomId}: saving its " +
                      $"{payload.Length} built-in pieces");
            // On failure the pieces keep their new GUIDs locally. Only the player is told, because
            // the rows may never have reached the server.
            sb.SeedFurniture(payload, null, err =>
            {
                Debug.LogWarning("[FurniturePlacement] Could not save the built-in room: " + err);
                NorsaVia.UI.ToastNotificationUI toast = FindFirstObjectByType<NorsaVia.UI.ToastNotificationUI>();
                if (toast != null)
                    toast.ShowToast("!", "Could not save the room", "Your change may be lost on reload.",
                        new Color(0.95f, 0.45f, 0.4f));
            });
        }

        /// <summary>Removes the locked built-in pieces (default-room) from this room so
        /// the owner's saved layout can take their place. Only ever called for the
        /// protected room.</summary>
        private void RemoveBuiltInPieces()
        {
            // Walked backwards so RemoveAt does not skip the entry after a removed one.
            for (int i = placedFurniture.Count - 1; i >= 0; i--)
            {
                FurnitureObject f = placedFurniture[i];
                // Pieces destroyed elsewhere are pruned here as well.
                if (f == null) { placedFurniture.RemoveAt(i); continue; }
                if (f.DbId != "default-room") continue;
                // Frees wall slots or floor cells the same way Place claimed them. Children
                // standing on a surface do not free the surface's cells.
                if (f.Data != null && f.Data.mountType == FurnitureMountType.Wall) RemoveWallSlots(f);
                else if (f.SupportItem == null)
                    foreach (Vector2Int c in f.GetOccupiedCells()) occupiedCells.Remove(c);
                placedFurniture.RemoveAt(i);
                DropTintCache(f);
                DestroySafe(f.gameObject);
            }
        }

        /// <summary>Destroys a runtime item, immediately when not in play mode.</summary>
        private static void DestroySafe(GameObject go)
        {
            if (go == null) return;
            // Destroy is deferred to the end of the frame and is not allowed outside play mode.
            // There DestroyImmediate is used instead.
            if (Application.isPlaying) Destroy(go);
            else DestroyImmediate(go);
        }

        private bool isRoomModerator;

        private bool isEditMode;
        private FurnitureData selectedItem;
        private FurnitureObject ghostObject;
        private int ghostRotation;

        // The placed item the player last clicked on in edit mode. Clicking it again
        // offers the context menu, matching the original game.
        private FurnitureObject selectedObject;

        // Which room the furniture belongs to. Saving writes here, so a save that lands
        // after the player walks away still goes to the room the item is actually in.
        private string currentRoomId;
        // Bumped for every load request. Older Supabase callbacks are ignored.
        private int furnitureLoadVersion;

        // Rising edge of CanEditRoom, so the "you don't own this room" notice is said once
        // per visit and re-arms when the player moves to another room.
        private bool ownershipToastShown;

        // Move mode. Picking up a placed item converts it into a ghost (it turns semi-
        // transparent and follows the mouse). Two outcomes, all handled in the click
        // branches of Update():
        //   place   -> a new instance of the same item at the new spot, then exit move mode
        //   Esc / RMB / clicking the picked-up slot again -> the original is restored
        private bool moveActive;
        private string moveDbId;             // DB id of the item being moved
        private string movePlacedBy;         // its original placed_by, so ownership is not lost
        private string moveColour;           // its colour, kept while it is in the ghost's hands
        private string moveSupportItemId;    // its original support if moving a child item
        private Vector2Int moveOriginFinePos;  // origin GhostPosition, used if the move is canceled
        private int moveOriginRotation;
        /// <summary>
        /// moveChildren and moveChildOriginFinePositions are parallel lists: index i in one matches
        /// index i in the other. They are always filled and cleared together.
        /// </summary>
        private readonly List<FurnitureObject> moveChildren = new List<FurnitureObject>();
        private readonly List<Vector2Int> moveChildOriginFinePositions = new List<Vector2Int>();

        private FurnitureContextMenu contextMenu;
        private int skipPlaceFrames;
        /// <summary>
        /// -1 never equals Time.frameCount, so no click counts as consumed before the first one is.
        /// </summary>
        private int clickConsumedFrame = -1;

        /// <summary>The game room asks this before treating a click as its own so one
        /// click never places a build piece AND moves the avatar.</summary>
        public bool ClickConsumedThisFrame => clickConsumedFrame == Time.frameCount;

        // Counters pick their join from their neighbours so they fuse into an island.
        // Cleared whenever the ghost is discarded, because the neighbours it was suggested
        // against may no longer be there.
        private Vector2Int counterAutoCell = new Vector2Int(int.MinValue, int.MinValue);

        // Hover outline. One lit piece at a time, by tinting its sprite or renderer.
        private readonly Dictionary<FurnitureObject, Dictionary<Renderer, List<Color>>> originalColors
            = new Dictionary<FurnitureObject, Dictionary<Renderer, List<Color>>>();
        private readonly Dictionary<FurnitureObject, float> lastBoost = new Dictionary<FurnitureObject, float>();
        private FurnitureObject hoverObject;
        /// <summary>
        /// Multipliers for the hover and selected outlines. 0 in UpdateHover means restore the
        /// original colours.
        /// </summary>
        private const float HoverBoost = 1.18f;
        private const float SelectedBoost = 1.45f;

        // The inputs the last hover pick was made with, so the pick can be reused
        // while nothing has changed.
        private struct HoverKey
        {
            public Vector3 mouse;
            public Vector3 camPos;
            public Quaternion camRot;
            public float ortho, fov;
            public int count, cells, version;
            /// <summary>
            /// Leaves out the camera, so a pick can be reused briefly while only the camera moves.
            /// </summary>
            public bool SameWorld(HoverKey o)
                => mouse == o.mouse && count == o.count && cells == o.cells && version == o.version;
            public bool Equals(HoverKey o)
                => mouse == o.mouse && camPos == o.camPos && camRot == o.camRot
                && ortho == o.ortho && fov == o.fov && count == o.count
                && cells == o.cells && version == o.version;
        }
        private HoverKey lastHoverKey;
        private bool hoverKeyValid;
        // Bumped whenever a piece is taken away, so a cached hover pick is not reused.
        private int hoverVersion;
        private float lastHoverTime;

        /// <summary>
        /// Both tints keep 0.6 alpha, so the ghost stays see-through whether the spot is valid or
        /// not.
        /// </summary>
        private static readonly Color GhostTintGreen = new Color(1f, 1f, 1f, 0.6f);
        private static readonly Color GhostTintRed = new Color(1f, 0.3f, 0.3f, 0.6f);

        /// <summary>True while edit mode is on.</summary>
        public bool IsEditMode => isEditMode;

        /// <summary>The catalog piece being placed, or null.</summary>
        public FurnitureData SelectedItem => selectedItem;

        /// <summary>The placed item the player last clicked on, or null.</summary>
        public FurnitureObject SelectedObject => selectedObject;

        /// <summary>True while a placed item has been picked up and is waiting to be put down elsewhere.</summary>
        public bool IsMovingPlacedItem => moveActive;

        /// <summary>True when a catalog item is waiting to be placed (moved pieces don't count).</summary>
        public bool HasGhost => selectedItem != null;

        /// <summary>True while a record player is placed in the room on show.</summary>
        public bool HasRecordPlayer
            => placedFurniture.Exists(f => f != null && f.Data != null && FurnitureGroups.IsRecordPlayer(f.Data.id));

        /// <summary>The project stand in this room, if it has one.</summary>
        public FurnitureObject FindProjectStand()
            => placedFurniture.Find(f => f != null && f.Data != null && f.Data.id == "project_stand");

        /// <summary>Set from outside when a test builds the cafe programmatically.
        /// Play never sets this.</summary>
        [System.NonSerialized] public bool? canEditRoomOverride;

        /// <summary>Says who may change this room: the owner, admins and the
        /// room's moderators. Guests may not. With no client or no room loaded, editing
        /// is allowed.</summary>
        public bool CanEditRoom
        {
            get
            {
                // The test override wins over every other rule, including the guest check.
                if (canEditRoomOverride.HasValue) return canEditRoomOverride.Value;
                NorsaVia.Network.SupabaseClient sb = NorsaVia.Network.SupabaseClient.Instance;
                // With no client, editing is open to everyone.
                if (sb == null) return true;
                // The gate used to wave every signed-out visitor straight through, which is what
                // let one of them redecorate a cafe that belongs to someone else.
                if (NorsaVia.UI.GuestGate.IsGuest) return false;
                // Admins can edit any room (matching ProjectCardUI.CanEditPoster).
                if (sb.IsAdmin) return true;
                // With no room loaded there is no owner to check against, so editing is allowed.
                if (roomManager == null || roomManager.CurrentRoom == null) return true;
                if (roomManager.CurrentRoom.owner_id == sb.UserId) return true;

                // Check if user is a moderator for this room
                return isRoomModerator;
            }
        }

        /// <summary>Check if current user is a moderator for the given room.</summary>
        public void CheckModeratorStatus(string roomId)
        {
            // Reset before the async check, so until the answer arrives a non-owner is treated as
            // not a moderator.
            isRoomModerator = false;
            NorsaVia.Network.SupabaseClient sb = NorsaVia.Network.SupabaseClient.Instance;
            if (sb == null || !sb.IsConfigured) return;

            sb.IsRoomModerator(roomId, sb.UserId, isMod =>
            {
                isRoomModerator = isMod;
                if (isMod)
                    Debug.Log($"[FurniturePlacement] User is moderator in room {roomId}");
            });
        }

        /// <summary>True when the signed-in user owns the room being decorated
        /// (or signed out, or no room is loaded). Used to word the ownership
        /// notice below.</summary>
        public bool IsRoomOwner
        {
            get
            {
                NorsaVia.Network.SupabaseClient sb = NorsaVia.Network.SupabaseClient.Instance;
                if (sb == null) return true;
                if (roomManager == null || roomManager.CurrentRoom == null) return true;
                return roomManager.CurrentRoom.owner_id == sb.UserId;
            }
        }

        public void SetRoomManager(NorsaVia.Room.RoomManager rm) => roomManager = rm;
        public void SetContextMenu(FurnitureContextMenu menu) => contextMenu = menu;
        public void SetCurrentRoomId(string roomId) { currentRoomId = roomId; ownershipToastShown = false; }

        /// <summary>
        /// Called by GhostClickRouter to put edit mode on, so the cafe no longer
        /// has to give FurniturePlacement's own overlay collider priority.
        /// </summary>
        public void EnterEditMode() => isEditMode = true;

        /// <summary>Called by GhostClickRouter to take edit mode off.</summary>
        public void ExitEditMode()
        {
            isEditMode = false;
            CancelMove();
            selectedItem = null;
            ClearGhost();
            NorsaVia.Room.RoomThumbnailCapture.CaptureCurrentRoom(false, false);
        }

        /// <summary>Chooses a catalog piece to place. initialRotation overrides the
        /// rotation remembered for the piece.</summary>
        public void SelectItem(FurnitureData item, int? initialRotation = null)
        {
            if (NorsaVia.UI.GuestGate.Block("place furniture")) return;

            // Notes and photos on the wall open their own editor instead.
            if (item != null && StickyNotes.IsWallThing(item.id))
            {
                if (item.id == "wall_photo") StickyNotes.OpenPhotoPicker();
                else StickyNotes.OpenWriter();
                return;
            }

            // Locked in an active trade: selecting it would let you place AND return it,
            // either of which would void the trade and cost the player an item.
            if (TradeManager.Instance != null && TradeManager.Instance.IsItemLocked(item.id))
            {
                NorsaVia.UI.ToastNotificationUI toast = FindFirstObjectByType<NorsaVia.UI.ToastNotificationUI>();
                if (toast != null)
                    toast.ShowToast("!", "Item locked", "This item is part of your trade", new Color(0.85f, 0.65f, 0.2f));
                return;
            }

            // Trespassing into someone else's room used to drop a clone into THEIR layout
            // and return from the shelf. Refuse it here, self edits stay free.
            if (!CanEditRoom)
            {
                NorsaVia.UI.ToastNotificationUI toast = FindFirstObjectByType<NorsaVia.UI.ToastNotificationUI>();
                if (toast != null)
                    toast.ShowToast("!", "Not your room",
                        "You can place furniture in your own room.", new Color(0.95f, 0.45f, 0.4f));
                return;
            }

            selectedItem = item;
            // An explicit initialRotation wins. Otherwise the piece starts at the rotation
            // remembered for its id.
            ghostRotation = initialRotation ?? RememberedRotation(item.id);
            moveActive = false;
            // Ignore any stray mouse event from the click that opened the catalog, so the
            // item is never placed by the same press that picked it.
            skipPlaceFrames = 2;
            CreateGhost();
            Debug.Log($"[FurniturePlacement] select {item.id} rotation={ghostRotation}");
        }

        /// <summary>
        /// The key is per item. For example, an id "chair" is stored under "furni_rot_chair".
        /// </summary>
        private static string RotationPrefKey(string itemId) => "furni_rot_" + itemId;

        /// <summary>Remember how an item was last left, here and between sessions.</summary>
        public static void RememberRotation(string itemId, int rotation)
        {
            if (string.IsNullOrEmpty(itemId)) return;
            lastRotationById[itemId] = rotation;
            PlayerPrefs.SetInt(RotationPrefKey(itemId), rotation);
        }

        /// <summary>The rotation to start a new copy of this catalog item at.
        /// Defaults to 0 so nothing changes until you actually rotate something.</summary>
        public static int RememberedRotation(string itemId)
        {
            if (string.IsNullOrEmpty(itemId)) return 0;
            if (lastRotationById.TryGetValue(itemId, out int held)) return held;

            // Not seen this session — fall back to the saved preference.
            int saved = PlayerPrefs.GetInt(RotationPrefKey(itemId), 0);
            // The preference is read once per item per session, then served from the dictionary.
            lastRotationById[itemId] = saved;
            return saved;
        }

        /// <summary>Picks up a placed item so the player can put it back down somewhere else.</summary>
        public bool BeginMove(FurnitureObject furniture)
        {
            if (furniture == null || furniture.Data == null) return false;
            EnsureOfficialSeeded();

            // If a previous move is somehow still active (shouldn't happen — picking up
            // a new one cancels), drop it first so its DB row and slot stay usable.
            if (IsMovingPlacedItem) CancelMove();

            moveActive = true;
            moveDbId = furniture.DbId;
            movePlacedBy = furniture.PlacedBy;
            moveColour = furniture.Colour;
            moveSupportItemId = furniture.SupportItemId;
            moveOriginFinePos = furniture.FineGridPosition;
            moveOriginRotation = furniture.Rotation;
            ghostRotation = furniture.Rotation;  // continue from the same rotation
            RememberRotation(furniture.Data.id, furniture.Rotation);

            moveChildren.Clear();
            moveChildOriginFinePositions.Clear();
            foreach (FurnitureObject child in placedFurniture)
            {
                if (child == null || child == furniture) continue;
                // A child is found by its live link, or by its saved support id when the surface
                // has a real GUID. That catches children whose link is not set.
                bool underPickedItem = child.SupportItem == furniture
                    || (IsRealDbId(furniture.DbId) && child.SupportItemId == furniture.DbId);
                if (!underPickedItem) continue;

                moveChildren.Add(child);
                moveChildOriginFinePositions.Add(child.FineGridPosition);
                // Detached before RemoveForMove destroys the surface below, since destroying a
                // GameObject destroys its children too. The true flag keeps the child's world
                // position.
                child.transform.SetParent(null, true);
            }

            FurnitureData data = furniture.Data;
            Vector2Int originPos = furniture.FineGridPosition;
            // Frees the piece's cells or wall slots, so it can be put down overlapping where it
            // stood.
            RemoveForMove(furniture);  // takes it off the board

            selectedItem = data;
            skipPlaceFrames = 2;  // ignore a stray click from the row that opened the menu
            CreateGhost();
            // The ghost starts where the piece stood.
            if (ghostObject != null) ghostObject.SetFineGridPosition(originPos);
            DeselectPlaced();
            return true;
        }

        /// <summary>The rotation the ghost is currently at. Tests use this to confirm
        /// that switching what you are holding really changed shape, not just the name
        /// on the preview card.</summary>
        public int GhostRotationForTest => ghostRotation;

        /// <summary>Quarter turn. R and the rotate button both come through here.</summary>
        public void RotateGhost()
        {
            if (selectedItem == null || ghostObject == null) return;
            // Rotation stays in 0..3: 3 + 1 wraps to 0.
            ghostRotation = (ghostRotation + 1) % 4;
            ghostObject.Rotate();
            RememberRotation(selectedItem.id, ghostRotation);
        }

        /// <summary>Abandons a move by putting the original back where it was.</summary>
        public void CancelMove()
        {
            clickConsumedFrame = Time.frameCount;   // stop the same RMB reaching the contextmenu
            // The frame is marked even with nothing to cancel, so the same right click cannot also
            // open the context menu.
            if (!moveActive) { selectedItem = null; ClearGhost(); return; }

            // Remember the ghost before ClearGhost() drops it, then put the original back.
            FurnitureData data = selectedItem;
            Vector2Int origin = moveOriginFinePos;
            int rot = moveOriginRotation;
            string dbId = moveDbId;
            string placedBy = movePlacedBy;

            selectedItem = null;
            ClearGhost();
            moveActive = false;
            // Put the children back first.
            for (int i = 0; i < moveChildren.Count; i++)
                if (moveChildren[i] != null) moveChildren[i].SetFineGridPosition(moveChildOriginFinePositions[i]);
            if (data != null)
            {
                // Its own colour. A moved item coming back used to fall to PlaceColoured
                // with a null colour and turn teal, because a move stashes its colour
                // here while the item is in the ghost's hands, not on the real piece.
                FurnitureObject surface = PlaceColoured(data, origin, rot, dbId, placedBy, null, moveColour);
                RelinkChildren(surface);
            }
            else { moveChildren.Clear(); moveChildOriginFinePositions.Clear(); }
        }

        private void RelinkChildren(FurnitureObject surface)
        {
            foreach (FurnitureObject child in moveChildren)
                if (child != null) child.SetSupport(surface);
            moveChildren.Clear();
            moveChildOriginFinePositions.Clear();
        }

        /// <summary>Drops whatever is held (catalog item or moved item) without moving anything.</summary>
        public void ClearSelection()
        {
            if (moveActive) CancelMove();
            selectedItem = null;
            moveActive = false;
            ClearGhost();
            DeselectPlaced();
        }

        /// <summary>Clears which placed item is selected and closes its panel.</summary>
        public void DeselectPlaced()
        {
            selectedObject = null;
            NorsaVia.UI.FurnitureInfoPanelUI panel = FindFirstObjectByType<NorsaVia.UI.FurnitureInfoPanelUI>();
            if (panel != null) panel.Close();
        }

        /// <summary>
        /// Marks a placed item as the one being inspected and shows its panel.
        /// The panel component is attached the first time it is needed, because
        /// FurniturePlacement may be added after the object that wants the panel.
        /// </summary>
        public void SelectFurnitureObject(FurnitureObject furniture)
        {
            // Display pieces open their card and never become selectedObject.
            if (furniture != null && furniture.Data != null && furniture.Data.id.StartsWith("display_"))
            {
                FindFirstObjectByType<NorsaVia.UI.DisplayCardUI>()?.ShowFor(furniture);
                return;
            }
            selectedObject = furniture;
            NorsaVia.UI.FurnitureInfoPanelUI panel = FindFirstObjectByType<NorsaVia.UI.FurnitureInfoPanelUI>();
            if (panel == null)
            {
                // Created on first use, so selecting works even when no panel exists in the scene
                // yet.
                GameObject panelObj = new GameObject("FurnitureInfoPanel");
                panelObj.AddComponent<NorsaVia.UI.FurnitureInfoPanelUI>();
                panel = panelObj.GetComponent<NorsaVia.UI.FurnitureInfoPanelUI>();
            }
            panel.ShowFor(furniture);
        }

        /// <summary>True when ray passes within a tile or visible/render fallback shape.</summary>
        public static bool RayHitsFurniture(FurnitureObject f, Ray ray)
        {
            if (f == null) return false;
            return f.RayHits(ray);
        }

        /// <summary>Finds the nearest piece under the pointer (visible shape or tile), else null.</summary>
        public FurnitureObject FindFurnitureAtPoint(Vector3 mousePos)
            => Camera.main == null ? null : FindFurnitureAtRay(Camera.main.ScreenPointToRay(mousePos));

        // The wall-behind fix lets the click pass over a cell the floor claims, so the
        // room facts are in hand and used to veto candidates the player cannot realistically be picking up.
        public FurnitureObject FindFurnitureAtRay(Ray ray)
        {
            bool floorClaims = false;
            float floorDist = float.MaxValue;
            // The floor claims the click only on a valid cell that is free, or that holds a
            // walkable, unlocked cart.
            if (roomManager != null && roomManager.RayToFloor(ray, out Vector3 floorHit))
            {
                floorDist = Vector3.Distance(ray.origin, floorHit);
                Vector2Int c = roomManager.WorldToGrid(floorHit);
                floorClaims = roomManager.IsValidCell(c.x, c.y) && !IsCellBlocked(c.x, c.y);
            }

            FurnitureObject found = null;
            float best = float.MaxValue;
            foreach (FurnitureObject f in placedFurniture)
            {
                if (f == null) continue;
                // Where the free floor under the pointer claims the click, a floor piece only
                // counts when its drawn model is hit in front of the floor. Wall items are exempt.
                if (floorClaims && (f.Data == null || f.Data.mountType != FurnitureMountType.Wall)
                    && (!f.VisibleShapeHitDistance(ray, out float showDist) || showDist >= floorDist)) continue;
                if (f.RayHitDistance(ray, out float d) && d < best) { found = f; best = d; }
            }
            return found;
        }

        public FurnitureObject FindVisibleFurnitureAtRay(Ray ray, out float hitDistance)
        {
            FurnitureObject found = null;
            hitDistance = float.MaxValue;
            foreach (FurnitureObject f in placedFurniture)
            {
                // The strict comparison keeps the earlier piece when two hits are at the same
                // distance.
                if (f == null || !f.VisibleShapeHitDistance(ray, out float d) || d >= hitDistance) continue;
                found = f; hitDistance = d;
            }
            return found;
        }

        public bool FurnitureOccludesRayHit(Ray ray, float characterDistance)
        {
            foreach (FurnitureObject f in placedFurniture)
                if (f != null && f.RayHitDistance(ray, out float d) && d < characterDistance) return true;
            return false;
        }

        private void Update()
        {
            if (roomManager == null) return;
            // Decremented every frame before the place check, so a value of 2 blocks placing on
            // the next Update.
            if (skipPlaceFrames > 0) skipPlaceFrames--;
            bool overUI = NorsaVia.UI.TouchInput.OverUI(Input.mousePosition);
            UpdateHover(overUI);
            // Esc takes back whatever is being carried, catalog item or moved item.
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                // CancelMove handles both cases. For a catalog item it only drops the ghost,
                // because inventory is consumed only on placement.
                if (selectedItem != null) { CancelMove(); return; }
                if (selectedObject != null) { DeselectPlaced(); return; }
            }

            // The context menu opens only with empty hands. While something is held, a right click
            // cancels it instead.
            if (NorsaVia.UI.TouchInput.SecondaryClickDown && !overUI && selectedItem == null)
            {
                TryShowContextMenu();
            }
            else if (selectedItem != null)
            {
                UpdateGhostPosition();
                // R rotates the piece you are holding. Was showing as the hint on
                // the card and did nothing.
                if (Input.GetKeyDown(KeyCode.R) && ghostObject != null
                    && NorsaVia.UI.CafeCanvasUI.GameHotkeyAllowed) RotateGhost();
                // RMB cancels while placing.
                if (Input.GetMouseButtonDown(1) && !overUI) { CancelMove(); return; }
                Room.IsometricCamera cameraClickGate = Camera.main != null
                    ? Camera.main.GetComponent<Room.IsometricCamera>() : null;
                // A drag that moved the camera is not a click, so it does not place.
                if (UnityEngine.Input.GetMouseButtonUp(0) && !overUI && skipPlaceFrames <= 0
                    && (cameraClickGate == null || cameraClickGate.IsPointerClickCandidate(Input.mousePosition)))
                    TryPlace();
            }
        }

        /// <summary>Works out which piece, if any, the cursor is over and updates the outline.</summary>
        private void UpdateHover(bool overUI)
        {
            Camera cam = Camera.main;
            FurnitureObject best;
            // No hover outline while something is held or the pointer is over UI, and the cached
            // pick is dropped.
            if (overUI || selectedItem != null || cam == null)
            {
                best = null;
                hoverKeyValid = false;
            }
            else
            {
                Transform camTransform = cam.transform;
                HoverKey key = new HoverKey
                {
                    mouse = Input.mousePosition,
                    camPos = camTransform.position,
                    camRot = camTransform.rotation,
                    ortho = cam.orthographicSize,
                    fov = cam.fieldOfView,
                    count = placedFurniture.Count,
                    cells = occupiedCells.Count,
                    version = hoverVersion
                };
                // hadCacheKey gates reuse of the previous pick. DropTintCache and
                // ClearAllFurniture clear hoverObject and bump hoverVersion, so a removed piece is
                // never reused.
                bool hadCacheKey = hoverKeyValid
                    && (hoverObject == null || hoverObject);
                bool worldMatches = hadCacheKey && key.SameWorld(lastHoverKey);
                // Reused when every input is equal. Also reused when only the camera moved less
                // than 0.1 s ago, so during camera motion the pick is redone at most every tenth
                // of a second.
                if ((hadCacheKey && key.Equals(lastHoverKey))
                    || (worldMatches && Time.unscaledTime - lastHoverTime < 0.1f))
                {
                    best = hoverObject;
                }
                else
                {
                    best = FindFurnitureAtPoint(Input.mousePosition);
                    lastHoverKey = key;
                    lastHoverTime = Time.unscaledTime;
                    hoverKeyValid = true;
                }
            }
            hoverObject = best;

            // Apply or clear the tint for every piece.
            foreach (FurnitureObject f in placedFurniture)
            {
                if (f == null) continue;
                // The selected piece outranks the hovered one, and everything else goes back to
                // normal.
                float target = f == selectedObject ? SelectedBoost : f == best ? HoverBoost : 0f;
                // Tinting only when the target changes matters because reading Renderer.materials
                // creates per-renderer material copies. Doing that every frame for every piece
                // would be wasteful.
                if (!lastBoost.TryGetValue(f, out float prev) || prev != target)
                {
                    ApplyTint(f, target);
                    lastBoost[f] = target;
                }
            }
        }

        private static Color BoostColor(Color c, float amount)
        {
            float a = c.a;
            return new Color(
                Mathf.Clamp01(c.r * amount),
                Mathf.Clamp01(c.g * amount),
                Mathf.Clamp01(c.b * amount),
                a);
        }

        /// <summary>Tints a piece to glow lit, or restores it to normal.</summary>
        private void ApplyTint(FurnitureObject f, float amount)
        {
            SpriteRenderer sr = f.GetComponent<SpriteRenderer>();
            if (sr != null)
            {
                // Sprite pieces are not cached: turning the boost off always resets them to white.
                sr.color = amount > 0f ? BoostColor(Color.white, amount) : Color.white;
                return;
            }

            if (!originalColors.TryGetValue(f, out Dictionary<Renderer, List<Color>> cached))
            {
                cached = new Dictionary<Renderer, List<Color>>();
                foreach (Renderer r in f.GetComponentsInChildren<Renderer>())
                {
                    List<Color> list = new List<Color>();
                    foreach (Material m in r.materials)
                        list.Add(m.HasProperty("_Color") ? m.color : Color.clear);
                    cached[r] = list;
                }
                originalColors[f] = cached;
            }

            foreach (KeyValuePair<Renderer, List<Color>> pair in cached)
            {
                Renderer r = pair.Key;
                if (r == null) continue;
                Material[] mats = r.materials;
                // Bounded by both lengths in case the renderer's material count changed since the
                // colours were cached.
                for (int i = 0; i < mats.Length && i < pair.Value.Count; i++)
                {
                    Material m = mats[i];
                    if (m.HasProperty("_Color"))
                    {
                        Color baseColor = pair.Value[i];
                        m.color = amount > 0f ? BoostColor(baseColor, amount) : baseColor;
                    }
                }
            }
        }

        private void DropTintCache(FurnitureObject f)
        {
            originalColors.Remove(f);
            lastBoost.Remove(f);
            hoverVersion++;
            if (hoverObject == f) hoverObject = null;
        }

        // Screen -> floor, then snap to a grid cell.
        private bool GetMouseGroundPosition(out Vector3 worldPos)
        {
            worldPos = Vector3.zero;
            if (Camera.main == null) return false;
            Room.IsometricCamera cameraController = Camera.main.GetComponent<Room.IsometricCamera>();
            if (cameraController != null)
                return cameraController.ScreenToFloor(Input.mousePosition, roomManager, out worldPos);

            // Without the isometric camera controller, the screen point is used with its height
            // forced to the floor plane.
            worldPos = Camera.main.ScreenToWorldPoint(Input.mousePosition);
            worldPos.y = 0f;
            return true;
        }

        /// <summary>The ghost's hint label, or null.</summary>
        public TextMeshPro GhostLabelForTest => ghostLabel;

        public FurnitureObject GhostForTest => ghostObject;

        // A test preview stays on its cell instead of following the mouse.
        private bool previewPinned;

        /// <summary>Lets automated coverage judge a precise cell without style-specific synthetic mouse moves.</summary>
        public void PreviewAtCellForTest(FurnitureData item, int cellX, int cellY, int rotation, bool pinned = true)
        {
            SelectItem(item, rotation);
            if (ghostObject == null) return;
            previewPinned = pinned;
            PlaceGhostAt(roomManager.GridToWorld(cellX, cellY));
        }

        public void ClearPreviewForTest()
        {
            previewPinned = false;
            selectedItem = null;
            ClearGhost();
        }

        private void UpdateGhostPosition()
        {
            if (ghostObject == null || previewPinned) return;
            if (NorsaVia.UI.TouchInput.Active && NorsaVia.UI.TouchInput.LastPressOnUI) return;
            if (GetMouseGroundPosition(out Vector3 mouseWorld)) PlaceGhostAt(mouseWorld);
        }

        private void PlaceGhostAt(Vector3 mouseWorld)
        {
            Vector2Int coarseGrid = roomManager.WorldToGrid(mouseWorld);
            // Fine grid is four steps per cell. For example, cell (3,5) becomes fine (12,20), the
            // cell's corner.
            Vector2Int fineGrid = new Vector2Int(coarseGrid.x * 4, coarseGrid.y * 4);
            ghostObject.SetFineGridPosition(fineGrid);

            // Counters point the way their neighbours go, so they join up as one island
            // instead of standing as separate straight lengths. Re-suggested only when
            // the ghost lands on a different cell, because that is when the neighbours
            // actually change.
            if (coarseGrid != counterAutoCell)
            {
                counterAutoCell = coarseGrid;
                if (selectedItem != null && CounterJoin.IsCounter(selectedItem.id))
                {
                    int turn = CounterJoin.Suggest(selectedItem.id, ghostRotation, dir =>
                    {
                        FurnitureObject n = FindFloorFurnitureAt(coarseGrid + dir);
                        if (n == null || n == ghostObject || n.Data == null) return null;
                        return (n.Data.id, n.Rotation);
                    });
                    // Rotate only steps a quarter turn, so the ghost is turned forward until it
                    // matches the suggested rotation.
                    while (ghostRotation != turn)
                    {
                        ghostRotation = (ghostRotation + 1) % 4;
                        ghostObject.Rotate();
                    }
                }
            }
            Vector2Int coarse = coarseGrid;
            // Looked up after any counter turn, because the footprint depends on the final
            // rotation.
            FurnitureObject support = FindSupport(selectedItem, coarse, ghostRotation);
            Vector3 p = ghostObject.transform.position;
            if (support != null)
            {
                ghostObject.SnapOnTop(support);
            }
            else
            {
                // With nothing beneath, the ghost sits at the floor height of its cell, which
                // follows the cell's level.
                p.y = roomManager.GridToWorld(coarse.x, coarse.y).y;
                ghostObject.transform.position = p;
            }
            p = ghostObject.transform.position;
            MoveChildrenWithGhost(fineGrid, p.y);

            // Green needs both the cell checks and the surface fit. The label below shows the
            // first failing reason.
            bool valid = CanPlace(selectedItem, coarse, ghostRotation) && SurfaceFitError(selectedItem, coarse, ghostRotation) == null;
            Color tint = valid ? GhostTintGreen : GhostTintRed;

            SpriteRenderer sr = ghostObject.GetComponent<SpriteRenderer>();
            if (sr != null)
            {
                sr.color = tint;
            }
            else if (Application.isPlaying)
            {
                foreach (Renderer r in ghostObject.GetComponentsInChildren<Renderer>())
                {
                    foreach (Material m in r.materials)
                        if (m.HasProperty("_Color")) m.color = tint;
                }
            }

            UpdateGhostHint(valid);
        }

        /// <summary>
        /// A piece standing on a counter travels with it, keeping the same lateral
        /// position and height above the counter top.
        /// </summary>
        private void MoveChildrenWithGhost(Vector2Int surfaceFinePos, float surfaceY)
        {
            if (!moveActive || moveChildren.Count == 0) return;
            Vector2Int delta = surfaceFinePos - moveOriginFinePos;
            for (int i = 0; i < moveChildren.Count; i++)
            {
                FurnitureObject child = moveChildren[i];
                if (child == null) continue;
                child.SetFineGridPosition(moveChildOriginFinePositions[i] + delta);
                // Children snap onto the ghost, so they show at the height they will have once it
                // is put down.
                if (ghostObject != null) child.SnapOnTop(ghostObject);
                else
                {
                    Vector3 pos = child.transform.position;
                    // Used only when no ghost exists. It puts the child at the surface's top
                    // height.
                    pos.y = surfaceY + selectedItem.surfaceTopHeight;
                    child.transform.position = pos;
                }
            }
        }

        // ---- Placement hint ----
        // A label above the ghost, so the player never has to work out that the red
        // tint means "no room here".

        private TextMeshPro ghostLabel;

        private void UpdateGhostHint(bool valid)
        {
            if (ghostLabel == null) return;
            // "Click to place" on a phone is just noise, there is exactly one thing
            // a left tap here can mean and it is this.
            if (valid) ghostLabel.text = NorsaVia.UI.PhoneLayout.TouchPhone ? "Tap to place" : "Click to place, Esc to cancel";
            else ghostLabel.text = PlacementError(selectedItem, ghostObject.GridPosition, ghostRotation)
                                ?? SurfaceFitError(selectedItem, ghostObject.GridPosition, ghostRotation);
        }

        private void TryPlace()
        {
            if (!GetMouseGroundPosition(out Vector3 mouseWorld)) return;
            TryPlaceAt(mouseWorld, UnityEngine.Input.GetKey(KeyCode.LeftShift) || UnityEngine.Input.GetKey(KeyCode.RightShift));
        }

        /// <summary>Starts a move and puts the item one grid step over in a single place
        /// action, the same motion the pointer makes. dx/dy are grid cells (the pad's
        /// arrow directions). Returns whether the move actually went through.</summary>
        public bool TestMove(FurnitureObject f, int dx, int dy)
        {
            if (f == null || roomManager == null) return false;
            Vector2Int from = f.GridPosition;
            if (!BeginMove(f)) return false;
            TryPlaceAt(roomManager.GridToWorld(from.x + dx, from.y + dy), false);
            // A move that went through ends move mode. A refused one leaves the piece in hand, so
            // this reads false.
            return !IsMovingPlacedItem;
        }

        private void TryPlaceAt(Vector3 mouseWorld, bool shiftHeld)
        {
            // Set before any check, so even a refused click is not passed on to the room as a walk
            // target.
            clickConsumedFrame = Time.frameCount;   // so the same click doesn't also move the player
            Vector2Int gridPos = roomManager.WorldToGrid(mouseWorld);
            Vector2Int fineGrid = new Vector2Int(gridPos.x * 4, gridPos.y * 4);
            Vector2Int coarse = gridPos;

            Camera cam = Camera.main;
            Debug.Log($"[FurniturePlacement] clickground world=({mouseWorld.x:F2},{mouseWorld.z:F2}) grid=({coarse.x},{coarse.y})"
                + (cam != null
                    ? $" camPos=({cam.transform.position.x:F2},{cam.transform.position.y:F2},{cam.transform.position.z:F2})" +
                      $" ortho={cam.orthographicSize:F2} scr={Screen.width}x{Screen.height}"
                    : ""));

            // The cell checks are reported before the surface fit, because a fit test is only
            // meaningful where the item may stand.
            string err = PlacementError(selectedItem, coarse, ghostRotation) ?? SurfaceFitError(selectedItem, coarse, ghostRotation);
            if (err != null)
            {
                Debug.Log($"[FurniturePlacement] Placement refused: {selectedItem.id} at cell ({coarse.x},{coarse.y}): {err}");
                NorsaVia.UI.ToastNotificationUI badToast = FindFirstObjectByType<NorsaVia.UI.ToastNotificationUI>();
                if (badToast != null)
                    badToast.ShowToast("!", "Can't place here", err, new Color(0.95f, 0.45f, 0.4f));
                return;
            }

            // Said once per visit when you walk into another player's room, instead of failing
            // silently at save time where the write would vanish with no explanation.
            NorsaVia.Network.SupabaseClient ownerClient = NorsaVia.Network.SupabaseClient.Instance;
            // Admins are exempt from this notice, and it is shown at most once per room visit.
            if (!IsRoomOwner && !ownershipToastShown && (ownerClient == null || !ownerClient.IsAdmin))
            {
                ownershipToastShown = true;
                NorsaVia.UI.ToastNotificationUI toast = FindFirstObjectByType<NorsaVia.UI.ToastNotificationUI>();
                if (toast != null)
                    toast.ShowToast("triangle-alert", "Placing in another's room",
                        "You'll lose ownership of this item", new Color(0.85f, 0.65f, 0.2f));
            }

            InventoryManager inventory = InventoryManager.Instance;

            // Consume from inventory on placement (this is the consumption point)
            // But only for real catalog items (movement of already-placed items doesn't consume)
            bool isMove = moveActive;
            if (!isMove && inventory != null)
            {
                // Only consume from inventory for catalog items
                if (!inventory.UseItem(selectedItem.id))
                {
                    // Shouldn't happen since ghost only appears when item is selected,
                    // but handle gracefully anyway
                    return;
                }
            }

            // If moving, reuse the original item's DB id so loading it back doesn't create a
            // duplicate row, and keep its original placed_by so ownership isn't lost.
            string movingDbId = isMove ? moveDbId : null;
            string movingPlacedBy = isMove ? movePlacedBy : null;

            Vector2Int finePos = fineGrid;
            int rotation = ghostRotation;
            FurnitureObject placedSurface = PlaceColoured(selectedItem, finePos, rotation,
                movingDbId, movingPlacedBy, null, isMove ? moveColour : FurnitureColours.Choice(selectedItem));
            NorsaVia.Audio.UISoundManager.Play(NorsaVia.Audio.UISound.FurniturePlace);
            if (CounterJoin.IsCounter(selectedItem.id))
                TurnCounterNeighbours(coarse);

            SupabaseClient supabase = NorsaVia.Network.SupabaseClient.Instance;
            // A moved piece whose id is not a GUID (default-room, or a test id) has no row to
            // PATCH. Only its children are repositioned locally.
            if (isMove && !IsRealDbId(moveDbId))
            {
                MoveChildrenWithSurface(finePos, null, placedSurface);
            }
            else if (isMove && supabase != null && supabase.IsConfigured)
            {
                // The support id comes from the new instance. Moving a small item from one counter
                // to another therefore saves the new base, and the old one is kept only if the new
                // piece was not made.
                string movedSupport = placedSurface != null ? placedSurface.SupportItemId : moveSupportItemId;
                Debug.Log($"[FurniturePlacement] Move save: PATCH furniture {moveDbId} -> " +
                    $"({finePos.x},{finePos.y}) rot {rotation} support={movedSupport ?? "none"}");
                supabase.UpdateFurniturePosition(moveDbId, finePos.x, finePos.y, rotation, movedSupport, null, null);
                MoveChildrenWithSurface(finePos, supabase, placedSurface);
            }

            // Reset move tracking
            moveActive = false;
            moveDbId = null;
            movePlacedBy = null;
            moveColour = null;

            RememberRotation(selectedItem.id, rotation);

            // Another copy carried over means placing again, same as a click does.
            bool again = inventory != null && inventory.GetCount(selectedItem.id) > 0;
            Debug.Log($"[FurniturePlacement] placed {selectedItem.id} at ({finePos.x},{finePos.y})" +
                $" rot {rotation} armed={again && !isMove}");
            if (placedSurface != null && Camera.main != null)
            {
                Vector3 back = Camera.main.WorldToScreenPoint(placedSurface.transform.position);
                Debug.Log($"[FurniturePlacement] placedscreen {selectedItem.id} at " +
                    $"({(int)back.x},{(int)(Screen.height - back.y)}) rot {rotation}");
            }

            if (isMove || !again)
            {
                selectedItem = null;
                ClearGhost();
            }
            else
            {
                // CreateGhost keeps ghostRotation, so the next copy starts turned the same way.
                CreateGhost();
            }

        }

        private void MoveChildrenWithSurface(Vector2Int newFinePos, SupabaseClient supabase,
            FurnitureObject placedSurface)
        {
            // When the surface row is still pending its DB row is gone, so reattach by
            // surface objects. When it already has one, every child belongs to that save.
            if (moveChildren.Count == 0) return;
            // Children keep their offset from the surface. For example, a surface moved from fine
            // (8,12) to (16,12) gives delta (8,0), and a child at (9,13) goes to (17,13).
            Vector2Int delta = newFinePos - moveOriginFinePos;
            FurnitureObject surface = placedSurface != null ? placedSurface
                : IsRealDbId(moveDbId)
                    ? placedFurniture.Find(f => f != null && f.DbId == moveDbId)
                    : null;
            for (int i = 0; i < moveChildren.Count; i++)
            {
                FurnitureObject child = moveChildren[i];
                if (child == null) continue;

                Vector2Int finePos = moveChildOriginFinePositions[i] + delta;
                child.SetFineGridPosition(finePos);
                // Each saved child is PATCHed with its own unchanged support id. Only its position
                // changes.
                if (IsRealDbId(child.DbId) && supabase != null && supabase.IsConfigured)
                    supabase.UpdateFurniturePosition(child.DbId, finePos.x, finePos.y,
                        child.Rotation, child.SupportItemId, null, null);
            }
            // Children are tied to the new surface instance. Without one they keep their saved
            // support id and stay on their own.
            if (surface != null)
            {
                RelinkChildren(surface);
            }
            else
            {
                // No surface exists; leave them parked and let SyncFurniture reconnect.
                moveChildren.Clear();
            }
        }

        /// <summary>
        /// Only a GUID counts as a saved row. default-room, builder-test and local-example fail
        /// this, so no PATCH is sent for them.
        /// </summary>
        private static bool IsRealDbId(string id)
            => !string.IsNullOrEmpty(id) && System.Guid.TryParse(id, out _);

        /// <summary>
        /// True when the placed item's VISIBLE model is under the pointer, not merely its
        /// square footprint cell. Only the drawn model should count, otherwise a tall
        /// corner block sits on top of where the player walks and turns the context
        /// menu on by accident.
        /// </summary>
        private bool FurnitureContainsPoint(FurnitureObject f, Vector3 mouseWorld)
        {
            if (f == null || Camera.main == null) return false;

            // One picker call per frame is shared by every candidate in the loop. When the picker
            // finds nothing, each piece falls back to its own ray test at the mouse.
            if (menuPickFrame != Time.frameCount)
            {
                menuPickFrame = Time.frameCount;
                menuPickValid = ClickIDPicker.TryPick(NorsaVia.UI.TouchInput.SecondaryPos,
                    NorsaVia.UI.TouchInput.FingerPointer, out ClickPick pick);
                menuPicked = menuPickValid ? pick.furniture : null;
            }
            return menuPickValid ? f == menuPicked
                : f.RayHits(Camera.main.ScreenPointToRay(Input.mousePosition));
        }

        /// <summary>One pick per frame, shared by every candidate.</summary>
        private int menuPickFrame = -1;
        private bool menuPickValid;
        private FurnitureObject menuPicked;

        private void TryShowContextMenu()
        {
            // Nothing to do if the menu is already open
            if (contextMenu != null && contextMenu.IsOpen) return;

            // Find furniture under the cursor
            if (!GetMouseGroundPosition(out Vector3 mouseWorld)) return;
            // Walked from newest to oldest, so the most recently placed of overlapping pieces
            // answers the click.
            for (int i = placedFurniture.Count - 1; i >= 0; i--)
            {
                FurnitureObject f = placedFurniture[i];
                if (f == null) continue;
                if (!FurnitureContainsPoint(f, mouseWorld)) continue;

                // Visitors who cannot edit the room open the project stand, QA board,
                // record player, radio or display instead of getting the menu.
                SupabaseClient sb = NorsaVia.Network.SupabaseClient.Instance;
                string myId = sb != null ? sb.UserId : "";
                bool isStand = f.Data != null && (f.Data.id == "project_stand" || f.Data.id == "qa_board" || f.Data.id.StartsWith("display_"));
                // A piece counts as the visitor's own when they can edit the room, it has no
                // recorded placer, they placed it, or it is a stand, QA board or display.
                bool editOwn = CanEditRoom || string.IsNullOrEmpty(f.PlacedBy) || f.PlacedBy == myId || (!CanEditRoom && isStand);
                if (!editOwn)
                {
                    // Someone else's seat: walk over and sit down.
                    if (f.Data != null && f.Data.canSitOn)
                    {
                        FindFirstObjectByType<NorsaVia.Player.PlayerController>()
                            ?.WalkToAndSit(f, (Vector2)Input.mousePosition);
                        return;
                    }
                    SelectFurnitureObject(f);
                    return;
                }
                else if (!CanEditRoom && f.Data != null)
                {
                    if (f.Data.id == "project_stand")
                        { FindFirstObjectByType<NorsaVia.UI.ProjectCardUI>()?.Toggle(); return; }
                    if (f.Data.id == "qa_board")
                        { FindFirstObjectByType<NorsaVia.UI.QABoardUI>()?.Toggle(); return; }
                    if (FurnitureGroups.IsRecordPlayer(f.Data.id))
                        { FindFirstObjectByType<NorsaVia.UI.JukeboxUI>()?.Toggle(); return; }
                    if (f.Data.id == "cafe_radio")
                        { NorsaVia.UI.RadioUI.Toggle(); return; }
                    if (f.Data.id.StartsWith("display_"))
                        { FindFirstObjectByType<NorsaVia.UI.DisplayCardUI>()?.ShowFor(f); return; }
                }

                // A piece with no recorded placer is not the visitor's to edit.
                if (!CanEditRoom && string.IsNullOrEmpty(f.PlacedBy))
                {
                    if (f.Data != null && f.Data.canSitOn)
                    {
                        FindFirstObjectByType<NorsaVia.Player.PlayerController>()
                            ?.WalkToAndSit(f, (Vector2)Input.mousePosition);
                        return;
                    }
                    SelectFurnitureObject(f);
                    return;
                }

                // Edit-mode right-click → context menu
                if (contextMenu != null)
                {
                    Vector2 screenPos = Input.mousePosition;
                    contextMenu.Show(f, screenPos);
                }
                else
                {
                    Remove(f);
                }
                return;
            }
        }

        /// <summary>
        /// Whether an item may go at a given cell.
        /// - On floor: any item that needs floor space (is not flat on a surface)
        /// - On furniture: only small items flagged canStandOnSurface
        /// - By the door: nothing blocks the door cell.
        /// </summary>
        public bool CanPlace(FurnitureData item, Vector2Int coarsePos, int rotation)
            => PlacementError(item, coarsePos, rotation) == null;

        /// <summary>The reason an item cannot go at a spot, or null when it can.</summary>
        public string PlacementError(FurnitureData item, Vector2Int coarsePos, int rotation)
        {
            // The player sees one short message. The exact reason from WallPlacementError is
            // logged only by TryPlaceWall.
            if (item.mountType == FurnitureMountType.Wall)
            {
                string err = WallPlacementError(item, coarsePos, rotation);
                return err == null ? null : "No wall here";
            }

            // One barista per room. She lives at her pinned bench, so a second one has nothing to stand on.
            if (item.id == "bot_barista_station")
                foreach (FurnitureObject f in placedFurniture)
                    if (f != null && f.Data != null && f.Data.id == "bot_barista_station")
                        return "Only one barista per room";

            Vector2Int[] cells = item.GetCells(rotation);            // item-local offsets, correct for rotation and footprint
            // Once one cell finds a surface, every later cell must find the same one, so a piece
            // cannot straddle two counters.
            FurnitureObject surface = null;   // the top the item is resting on, once one cell confirms it

            // Every cell of the footprint has to be placeable on its own, and all of
            // them on the same surface (a counter, a cabinet, ...).
            foreach (Vector2Int cell in cells)
            {
                Vector2Int absolute = new Vector2Int(coarsePos.x + cell.x, coarsePos.y + cell.y);
                if (!roomManager.IsValidCell(absolute.x, absolute.y)) return "No room here";
                // The doors, stairs and pads cost a physical square so the character and the
                // player can always get from one end of the cafe to the other.
                if (roomManager.IsReservedCell(absolute)) return "Keep the stairs and pads free";
                // A piece may not span two levels.
                if (roomManager.LevelOf(absolute) != roomManager.LevelOf(coarsePos)) return "Does not fit across two levels";
                if (absolute == roomManager.DoorCell) return "Keep the door free";

                FurnitureObject beneath = FindFloorFurnitureAt(absolute);  // ground-level item or counter top
                FurnitureObject raised = beneath ?? FindWallSurfaceAt(absolute);
                // A cell counts as resting on a surface only for small items, on a placement
                // surface, and on the same surface as any earlier cell.
                bool raisedSurface = raised != null && raised.Data.isPlacementSurface && item.canStandOnSurface
                    && (surface == null || surface == raised);
                // Only one small thing per cell of a surface.
                if (raisedSurface)
                {
                    // One small thing per surface cell. Each child is compared by its anchor cell.
                    foreach (FurnitureObject child in placedFurniture)
                        if (child != null && child.SupportItem == raised && child.GridPosition == absolute)
                            return "No room here";
                    surface = raised;
                }

                if (beneath != null && !raisedSurface)
                {
                    FurnitureData underneath = beneath.Data;
                    if (item.canStandOnSurface)
                    {
                        // A small item may not stand on a floor piece that is not a surface,
                        // except a non-surface counter. That case gets its own message below.
                        if (!underneath.id.StartsWith("counter_") || underneath.isPlacementSurface)
                            return "Must stand on a surface or the floor";
                    }
                    if (underneath.isPlacementSurface && !item.canStandOnSurface)
                        return underneath.category != FurnitureCategory.Tables
                            ? "Too big for a counter. Only small things fit on top."
                            : "Too big for a table. Only small things fit on top.";
                    if (underneath.id.StartsWith("counter_") && !underneath.isPlacementSurface)
                        return "Nothing fits on top of this counter piece";
                    return "No room here";
                }

                // Cells of a surface the item rests on are occupied by that surface, so they are
                // accepted.
                if (occupiedCells.Contains(absolute) && (beneath == null || !raisedSurface))
                    return "No room here";
            }

            return null;
        }

        /// <summary>True when CanPlace and the height lands where the preview shows it.
        /// Guards use this so they cannot assume the surface is at its default
        /// height when the top was only shown by the wrong reference point.</summary>
        public bool CanPlaceAtHeight(FurnitureData item, Vector2Int coarsePos, int rotation, float y)
        {
            if (!CanPlace(item, coarsePos, rotation)) return false;
            if (item.mountType == FurnitureMountType.Wall) return true;
            FurnitureObject support = FindSupport(item, coarsePos, rotation);
            // Heights are compared within 0.001, not exactly, to allow for float rounding in the
            // positions.
            if (support == null) return Mathf.Abs(y - roomManager.GridToWorld(coarsePos.x, coarsePos.y).y) <= 0.001f;
            if (!support.HasSurface) return Mathf.Abs(y - (support.transform.position.y
                + support.Data.surfaceTopHeight)) <= 0.001f;
            // A piece with several boards accepts any board height the preview could have snapped
            // to.
            foreach (SurfaceBoard board in support.GetBoards())
                if (Mathf.Abs(y - (support.transform.position.y + board.y)) <= 0.001f) return true;
            return false;
        }

        /// <summary>The reason the item will not fit the top of the thing it would stand
        /// on, or null. Footprint alone said yes to a backpack on a 32 cm
        /// bed, because only what it turns into on the ground was ever measured.</summary>
        public string SurfaceFitError(FurnitureData item, Vector2Int coarsePos, int rotation)
        {
            if (item == null || item.mountType != FurnitureMountType.Floor || !item.canStandOnSurface)
                return null;
            FurnitureObject support = FindSupport(item, coarsePos, rotation);
            if (support == null || !support.HasSurface) return null;

            // From the catalog, not its prefab: a fit test has to work for a piece that
            // has never been instantiated in this session, including on the server.
            if (!FurnitureSurfaces.EstimateItem(item, roomManager.CellSize, rotation,
                out Vector2 footprint, out float height)) return null;

            if (support.FitsOnTop(roomManager.GridToWorld(coarsePos.x, coarsePos.y), footprint, height))
                return null;
            return support.Data.mountType == FurnitureMountType.Wall
                ? "Too big for this shelf."
                : "Too big for the top of this piece.";
        }

        /// <summary>Brings loaded counters to their saved rotation and lock state. The piece
        /// being carried is left alone.</summary>
        private void ApplyCounterState(SupabaseClient.FurniturePlacementData[] serverItems)
        {
            foreach (SupabaseClient.FurniturePlacementData item in serverItems)
            {
                if (string.IsNullOrEmpty(item.id) || !CounterJoin.IsCounter(item.item_id)) continue;
                if (moveActive && item.id == moveDbId) continue;
                FurnitureObject counter = placedFurniture.Find(x => x != null && x.DbId == item.id);
                if (counter == null) continue;
                counter.Locked = item.locked;
                int turns = 0;
                // Normalises the saved rotation into 0..3, so -1 becomes 3 and 5 becomes 1. turns
                // caps the loop at four quarter turns in case Rotation never matches.
                while (counter.Rotation != (item.rotation % 4 + 4) % 4 && turns++ < 4)
                    counter.Rotate();
            }
        }

        /// <summary>Brings loaded pieces to their saved colour. The piece being carried is left alone.</summary>
        private void ApplyColourState(SupabaseClient.FurniturePlacementData[] serverItems)
        {
            foreach (SupabaseClient.FurniturePlacementData item in serverItems)
            {
                if (string.IsNullOrEmpty(item.id)) continue;
                if (moveActive && item.id == moveDbId) continue;
                FurnitureObject piece = placedFurniture.Find(x => x != null && x.DbId == item.id);
                if (piece != null && piece.Data != null && FurnitureColours.Supports(piece.Data)
                    && piece.Colour != FurnitureColours.Normalize(item.colour))
                    piece.SetColour(item.colour);
            }
        }

        /// <summary>Recolours a placed piece and saves it. A colour the piece does not
        /// offer resets it to its default. Rolled back if the server refuses.</summary>
        public void SetColour(FurnitureObject furniture, string colour)
        {
            if (furniture == null || furniture.Data == null || !CanEditRoom) return;
            // A colour the piece does not offer becomes null, which means its default colour.
            colour = FurnitureColours.Offers(furniture.Data, colour) ? FurnitureColours.Normalize(colour) : null;
            string before = furniture.Colour;
            // Choosing the current colour again is a no-op. It does not save and does not trigger
            // the built-in seed.
            if (colour == before) return;
            EnsureOfficialSeeded();
            furniture.SetColour(colour);
            FurnitureColours.Choose(furniture.Data, colour);

            SupabaseClient sb = SupabaseClient.Instance;
            // A local-only piece changes colour on screen only.
            if (string.IsNullOrEmpty(furniture.DbId) || sb == null || !sb.IsConfigured) return;
            sb.UpdateFurnitureColour(furniture.DbId, colour, null, err =>
            {
                Debug.LogWarning("[FurniturePlacement] Colour not saved: " + err);
                // Rollback to the colour it had before. The null check covers a piece removed
                // while the save was in flight.
                if (furniture != null) furniture.SetColour(before);
                NorsaVia.UI.ToastNotificationUI toast = FindFirstObjectByType<NorsaVia.UI.ToastNotificationUI>();
                if (toast != null)
                    toast.ShowToast("!", "Could not change the colour", "The room did not accept it.",
                        new Color(0.95f, 0.45f, 0.4f));
            });
        }

        /// <summary>Locks or unlocks a placed piece and saves it.</summary>
        public void SetLocked(FurnitureObject furniture, bool locked)
        {
            if (furniture == null) return;
            EnsureOfficialSeeded();
            furniture.Locked = locked;
            SupabaseClient sb = SupabaseClient.Instance;
            if (!string.IsNullOrEmpty(furniture.DbId) && sb != null && sb.IsConfigured)
                sb.UpdateFurnitureLocked(furniture.DbId, locked);
        }

        /// <summary>Turns the counter ends and corners next to a newly placed counter so
        /// they join it, and saves their new rotation.</summary>
        private void TurnCounterNeighbours(Vector2Int cell)
        {
            SupabaseClient sb = SupabaseClient.Instance;
            Vector2Int[] dirs = { new Vector2Int(1, 0), new Vector2Int(-1, 0), new Vector2Int(0, 1), new Vector2Int(0, -1) };
            foreach (Vector2Int dir in dirs)
            {
                FurnitureObject neighbour = FindFloorFurnitureAt(cell + dir);
                if (neighbour == null || neighbour.Data == null) continue;
                string id = neighbour.Data.id;
                if (!id.StartsWith("counter_end_") && !id.StartsWith("counter_corner_")) continue;

                Vector2Int nbCell = cell + dir;
                int turn = CounterJoin.Suggest(id, neighbour.Rotation, d =>
                {
                    FurnitureObject n = FindFloorFurnitureAt(nbCell + d);
                    if (n == null || n.Data == null) return null;
                    return (n.Data.id, n.Rotation);
                });
                // A neighbour already joined is not saved again.
                if (turn == neighbour.Rotation) continue;
                while (neighbour.Rotation != turn) neighbour.Rotate();
                if (!string.IsNullOrEmpty(neighbour.DbId) && sb != null && sb.IsConfigured)
                    sb.UpdateFurnitureRotation(neighbour.DbId, neighbour.Rotation, null, null);
            }
        }

        /// <summary>The floor piece covering this cell, or null.</summary>
        private FurnitureObject FindFloorFurnitureAt(Vector2Int cell)
        {
            foreach (FurnitureObject f in placedFurniture)
            {
                if (f == null || f.Data.mountType != FurnitureMountType.Floor) continue;
                foreach (Vector2Int c in f.GetOccupiedCells())
                    if (c == cell) return f;
            }
            return null;
        }

        /// <summary>The wall shelf over this cell that small things can stand on, or null.</summary>
        private FurnitureObject FindWallSurfaceAt(Vector2Int cell)
        {
            foreach (FurnitureObject f in placedFurniture)
            {
                if (f == null || f.Data.mountType != FurnitureMountType.Wall || !f.Data.isPlacementSurface) continue;
                foreach (Vector2Int c in f.GetOccupiedCells())
                    if (c == cell) return f;
            }
            return null;
        }

        /// <summary>The surface a small item would stand on at this spot, or null.</summary>
        private FurnitureObject FindSupport(FurnitureData item, Vector2Int coarsePos, int rotation)
        {
            // Returns the first footprint cell that has a surface. A wall shelf is considered only
            // where no floor piece covers the cell, so a floor piece that is not a surface hides
            // the shelf behind it.
            if (!item.canStandOnSurface) return null;
            foreach (Vector2Int offset in item.GetCells(rotation))
            {
                Vector2Int cell = coarsePos + offset;
                FurnitureObject floorPiece = FindFloorFurnitureAt(cell);
                if (floorPiece != null && floorPiece.Data.isPlacementSurface) return floorPiece;
                if (floorPiece == null)
                {
                    FurnitureObject shelf = FindWallSurfaceAt(cell);
                    if (shelf != null) return shelf;
                }
            }
            return null;
        }

        /// <summary>Why a wall item cannot hang here, or null when it can. The rotation
        /// picks the wall side.</summary>
        private string WallPlacementError(FurnitureData item, Vector2Int anchor, int rotation)
        {
            // The rotation picks the wall side directly, after wrapping negatives: rotation -1
            // gives side 3, and 6 gives side 2.
            Room.RoomManager.WallSide side = (Room.RoomManager.WallSide)((rotation % 4 + 4) % 4);
            if (!Room.RoomManager.IsAllowedWallSide(side))
                return $"side {side} is not drawable/visible (only front and right walls are visible)";

            // A wall piece spans gridSize.x slots along its wall. Every slot needs a wall or
            // cliff, must not be the door on the door side, and must be free.
            for (int i = 0; i < item.gridSize.x; i++)
            {
                FurnitureFootprintMath.WallSlotCell(anchor.x, anchor.y, i, rotation, out int x, out int y);
                bool hasWall = roomManager.HasWall(x, y, side);
                // The low edge where the floor steps down counts as a wall for short pieces.
                bool onCliff = !hasWall && roomManager.HasCliff(x, y, side);
                if (!hasWall && !onCliff)
                    return $"no wall at cell ({x},{y}) on the {side} side";
                // On a cliff edge the piece must be at least 0.12 below the drop. For example, a
                // 0.5 high cliff takes pieces up to 0.38 tall. If the size cannot be estimated,
                // the height test is skipped.
                if (onCliff && FurnitureSurfaces.EstimateItem(item, roomManager.CellSize, rotation,
                        out Vector2 footprint, out float height)
                    && height > roomManager.CliffHeight(x, y, side) - 0.12f)
                    return "too tall for the low wall";
                if (new Vector2Int(x, y) == roomManager.DoorCell && side == roomManager.DoorSide)
                    return "the door is there";
                // A slot taken by another piece refuses the whole hang, even when every other slot
                // is free.
                if (wallSlots.Contains((new Vector2Int(x, y), side)))
                    return $"wall slot ({x},{y}) on the {side} side is already taken";
            }
            return null;
        }

        /// <summary>Hangs a wall item if the wall allows it, else logs why and returns null.</summary>
        public FurnitureObject TryPlaceWall(FurnitureData item, Vector2Int finePos, int rotation, string dbId = null, string placedBy = null)
        {
            Vector2Int cell = Room.RoomManager.FineToCoarse(finePos);
            string err = WallPlacementError(item, cell, rotation);
            if (err != null)
            {
                Room.RoomManager.WallSide side = (Room.RoomManager.WallSide)((rotation % 4 + 4) % 4);
                Debug.Log($"[FurniturePlacement] Wall placement refused: {item.id} at cell ({cell.x},{cell.y}) " +
                          $"side {side}: {err}");
                return null;
            }
            return Place(item, finePos, rotation, dbId, placedBy);
        }

        /// <summary>
        /// The same slot walk as WallPlacementError, so the slots that were checked are the ones
        /// recorded.
        /// </summary>
        private void RegisterWallSlots(FurnitureData item, Vector2Int anchor, int rotation)
        {
            Room.RoomManager.WallSide side = (Room.RoomManager.WallSide)((rotation % 4 + 4) % 4);
            for (int i = 0; i < item.gridSize.x; i++)
            {
                FurnitureFootprintMath.WallSlotCell(anchor.x, anchor.y, i, rotation, out int x, out int y);
                wallSlots.Add((new Vector2Int(x, y), side));
            }
        }

        private void RemoveWallSlots(FurnitureObject furniture)
        {
            Room.RoomManager.WallSide side = (Room.RoomManager.WallSide)((furniture.Rotation % 4 + 4) % 4);
            Vector2Int anchor = furniture.GridPosition;
            for (int i = 0; i < furniture.Data.gridSize.x; i++)
            {
                FurnitureFootprintMath.WallSlotCell(anchor.x, anchor.y, i, furniture.Rotation, out int x, out int y);
                wallSlots.Remove((new Vector2Int(x, y), side));
            }
        }

        // Colour handed to the next Place call, then cleared.
        private string nextPlaceColour;

        private bool PlaceLoadedColoured(string colour, FurnitureData furnitureData, Vector2Int finePos, int rotation,
            string dbId, string placedBy, out bool placedOnWall, string gameUrl = null)
        {
            // The colour travels through nextPlaceColour because PlaceLoadedItem's own signature
            // has no colour. The finally clears it even if placement throws.
            nextPlaceColour = colour;
            try
            {
                return PlaceLoadedItem(furnitureData, finePos, rotation, dbId, placedBy, out placedOnWall, gameUrl);
            }
            finally
            {
                nextPlaceColour = null;
            }
        }

        /// <summary>Places an item in the given colour.</summary>
        public FurnitureObject PlaceColoured(FurnitureData item, Vector2Int finePos, int rotation, string dbId,
            string placedBy, string gameUrl, string colour)
        {
            // Same hand-off as PlaceLoadedColoured. The finally clears it even if Place throws.
            nextPlaceColour = colour;
            try
            {
                return Place(item, finePos, rotation, dbId, placedBy, gameUrl);
            }
            finally
            {
                nextPlaceColour = null;
            }
        }

        /// <summary>
        /// Puts an item into the room. With no dbId this is a new piece: it gets a fresh id
        /// and is saved to the room; if the server refuses, it is taken back out.
        /// </summary>
        public FurnitureObject Place(FurnitureData item, Vector2Int finePos, int rotation, string dbId = null,
            string placedBy = null, string gameUrl = null)
        {
            // The colour is read and cleared at once, so only the first Place inside a
            // PlaceColoured or PlaceLoadedColoured call receives it.
            string colour = nextPlaceColour;
            nextPlaceColour = null;
            if (dbId == null) EnsureOfficialSeeded();

            SupabaseClient sb = SupabaseClient.Instance;
            // Only a piece with no dbId is a new row. Loaded rows, moves and cancels pass their id
            // and are never inserted again. With no room or no client the piece stays local with a
            // null id.
            bool saveNew = dbId == null && !string.IsNullOrEmpty(currentRoomId) && sb != null && sb.IsConfigured;

            GameObject go = new GameObject($"Furniture_{item.id}_{finePos.x}_{finePos.y}");
            FurnitureObject furniture = go.AddComponent<FurnitureObject>();
            furniture.Initialize(item, finePos, rotation);
            furniture.SetColour(colour);
            furniture.DbId = dbId ?? (saveNew ? System.Guid.NewGuid().ToString() : null);
            if (string.IsNullOrEmpty(placedBy)) placedBy = sb != null ? sb.UserId : "";
            furniture.PlacedBy = placedBy;
            if (!string.IsNullOrEmpty(gameUrl)) furniture.GameUrl = gameUrl;

            // Only floor pieces look for a surface. A wall piece never stands on anything.
            FurnitureObject support = item.mountType == FurnitureMountType.Floor
                ? FindSupport(item, furniture.GridPosition, rotation) : null;
            furniture.SetSupport(support);
            placedFurniture.Add(furniture);

            if (item.mountType == FurnitureMountType.Wall)
            {
                RegisterWallSlots(item, furniture.GridPosition, rotation);
            }
            else if (support == null)
            {
                // Things standing on a surface share its cells, so only floor pieces claim them.
                foreach (Vector2Int c in furniture.GetOccupiedCells()) occupiedCells.Add(c);
            }

            if (saveNew)
            {
                SupabaseClient.FurniturePlacementData row = new SupabaseClient.FurniturePlacementData
                {
                    id = furniture.DbId, room_id = currentRoomId, item_id = item.id,
                    grid_x = finePos.x, grid_y = finePos.y, rotation = rotation,
                    support_item_id = furniture.SupportItemId, colour = furniture.Colour, placed_by = sb.UserId
                };
                FurnitureObject capturedFurniture = furniture;
                sb.SaveFurniture(row, returnedId =>
                {
                    // The id the server returns replaces the local GUID. The null check covers a
                    // piece destroyed before the reply arrived.
                    if (capturedFurniture != null) capturedFurniture.DbId = returnedId;
                }, err =>
                {
                    Debug.LogWarning("[FurniturePlacement] Server refused the placement: " + err);
                    // A refusal takes the piece back without returning it to the inventory.
                    // ResyncInventory then asks for the real counts.
                    if (capturedFurniture != null) RemoveRefused(capturedFurniture);
                    NorsaVia.UI.ToastNotificationUI toast = FindFirstObjectByType<NorsaVia.UI.ToastNotificationUI>();
                    if (toast != null)
                        toast.ShowToast("!", "Could not place it",
                            err != null && err.Contains("do not own") ? "You do not own this item." : "The room did not accept it.",
                            new Color(0.95f, 0.45f, 0.4f));
                    if (TradeManager.Instance != null) TradeManager.Instance.ResyncInventory();
                });

                NorsaVia.Progression.ProgressionManager progression = NorsaVia.Progression.ProgressionManager.Instance;
                if (progression != null) progression.OnFurniturePlaced();
                NorsaVia.Network.Analytics.Track("furniture_placed", new object[] { "item", item.id });
            }
            return furniture;
        }

        /// <summary>Turns a placed piece a quarter turn where it stands, if the new
        /// footprint fits, and saves it. A seated player turns with it.</summary>
        public void RotateInPlace(FurnitureObject furniture)
        {
            if (furniture == null) return;
            EnsureOfficialSeeded();
            if (furniture.Data.mountType == FurnitureMountType.Wall)
            {
                RotateWallItem(furniture);
                return;
            }

            Vector2Int[] oldCells = furniture.GetOccupiedCells();
            // The old footprint is freed first so the new one may overlap it. For example, a 2x1
            // piece turning keeps its anchor cell. The cells are put back unchanged if the turn
            // does not fit.
            foreach (Vector2Int c in oldCells) occupiedCells.Remove(c);

            int newRotation = (furniture.Rotation + 1) % 4;
            Vector2Int origin = furniture.GridPosition;
            bool fits = true;
            foreach (Vector2Int offset in furniture.Data.GetCells(newRotation))
            {
                Vector2Int cell = new Vector2Int(origin.x + offset.x, origin.y + offset.y);
                if (!roomManager.IsValidCell(cell.x, cell.y) || occupiedCells.Contains(cell)
                    || roomManager.IsReservedCell(cell) || roomManager.LevelOf(cell) != roomManager.LevelOf(origin))
                {
                    fits = false;
                    break;
                }
            }
            if (!fits)
            {
                foreach (Vector2Int c in oldCells) occupiedCells.Add(c);
                return;
            }

            furniture.Rotate();
            RememberRotation(furniture.Data.id, furniture.Rotation);
            RefreshChildrenOn(furniture);
            foreach (Vector2Int c in furniture.GetOccupiedCells()) occupiedCells.Add(c);

            NorsaVia.Player.PlayerController player = FindFirstObjectByType<NorsaVia.Player.PlayerController>();
            if (player != null && player.IsSitting && player.SittingOn == furniture)
            {
                NorsaVia.Character.Character3DDirect character = player.GetComponent<NorsaVia.Character.Character3DDirect>();
                if (character != null) character.SetFacingDirection(furniture.Rotation);
                player.transform.position = furniture.GetSitPosition(player.SittingSeatIndex);
            }

            if (!string.IsNullOrEmpty(furniture.DbId))
            {
                SupabaseClient sb = SupabaseClient.Instance;
                if (sb != null && sb.IsConfigured)
                    sb.UpdateFurnitureRotation(furniture.DbId, furniture.Rotation, null, null);
            }
        }

        private void RefreshChildrenOn(FurnitureObject surface)
        {
            foreach (FurnitureObject child in placedFurniture)
                if (child != null && child != surface && child.SupportItem == surface)
                    child.SnapOnTop(surface);
        }

        /// <summary>Moves a wall item round to the next wall side on its cell that can take it.</summary>
        private void RotateWallItem(FurnitureObject furniture)
        {
            Vector2Int anchor = furniture.GridPosition;
            int from = furniture.Rotation;
            RemoveWallSlots(furniture);

            int to = -1;
            // Step 4 comes back to the current side, whose slots were just freed. A piece with no
            // other usable wall therefore normally keeps its side. to stays -1 only when even the
            // current side is refused.
            for (int step = 1; step <= 4; step++)
            {
                int candidate = (from + step) % 4;
                if (WallPlacementError(furniture.Data, anchor, candidate) == null)
                {
                    to = candidate;
                    break;
                }
            }
            if (to < 0)
            {
                // Puts back the slots freed above, so a refused turn leaves the board exactly as
                // it was.
                RegisterWallSlots(furniture.Data, anchor, from);
                Debug.Log($"[FurniturePlacement] Rotate refused: {furniture.Data.id} at cell ({anchor.x},{anchor.y}) — no other wall touches this tile");
                return;
            }

            int turns = 0;
            while (furniture.Rotation != to && turns++ < 4) furniture.Rotate();
            RememberRotation(furniture.Data.id, furniture.Rotation);
            RefreshChildrenOn(furniture);
            RegisterWallSlots(furniture.Data, anchor, to);

            if (!string.IsNullOrEmpty(furniture.DbId))
            {
                SupabaseClient sb = SupabaseClient.Instance;
                if (sb != null && sb.IsConfigured)
                    sb.UpdateFurnitureRotation(furniture.DbId, furniture.Rotation, null, null);
            }
        }

        /// <summary>Takes a piece (and whatever stands on it) out of the room, back into
        /// the inventory, and deletes its row.</summary>
        public void Remove(FurnitureObject furniture)
        {
            if (furniture == null) return;
            EnsureOfficialSeeded();

            List<FurnitureObject> children = new List<FurnitureObject>();
            foreach (FurnitureObject f in placedFurniture)
                if (f != null && f != furniture && f.SupportItem == furniture) children.Add(f);
            // Children are removed first, each going back to the inventory and losing its own row,
            // before the surface's cells are freed.
            foreach (FurnitureObject child in children) Remove(child);

            InventoryManager inventory = InventoryManager.Instance;
            if (inventory != null) inventory.ReturnItem(furniture.Data.id);
            NorsaVia.Progression.AchievementStore.Poke();

            if (!string.IsNullOrEmpty(furniture.DbId))
            {
                SupabaseClient sb = SupabaseClient.Instance;
                if (sb != null && sb.IsConfigured) sb.DeleteFurniture(furniture.DbId, null, null);
            }

            if (furniture.Data.mountType == FurnitureMountType.Wall) RemoveWallSlots(furniture);
            else if (furniture.SupportItem == null)
                foreach (Vector2Int c in furniture.GetOccupiedCells()) occupiedCells.Remove(c);
            placedFurniture.Remove(furniture);
            DropTintCache(furniture);
            DestroySafe(furniture.gameObject);
            // Called after the piece has left placedFurniture, so HasRecordPlayer already reflects
            // its removal.
            StopMusicIfNoPlayer(furniture.Data);
        }

        /// <summary>When the last record player goes, the owner stops the music; anyone
        /// else asks the jukebox what is playing now.</summary>
        private void StopMusicIfNoPlayer(FurnitureData removed)
        {
            if (removed == null || !FurnitureGroups.IsRecordPlayer(removed.id) || HasRecordPlayer) return;
            NorsaVia.Audio.JukeboxManager jukebox = NorsaVia.Audio.JukeboxManager.Instance;
            if (jukebox == null) return;
            GameManager game = FindFirstObjectByType<GameManager>();
            if (game != null && game.IsCurrentRoomOwner())
            {
                jukebox.Stop(null);
                return;
            }
            jukebox.PollNow();
        }

        /// <summary>Takes back a piece the server refused, without touching the inventory or the server.</summary>
        private void RemoveRefused(FurnitureObject furniture)
        {
            // The Contains check covers a refusal that arrives after the piece was already removed
            // or replaced, so it is not removed twice.
            if (furniture == null || !placedFurniture.Contains(furniture)) return;
            if (furniture.Data.mountType == FurnitureMountType.Wall) RemoveWallSlots(furniture);
            else if (furniture.SupportItem == null)
                foreach (Vector2Int c in furniture.GetOccupiedCells()) occupiedCells.Remove(c);
            placedFurniture.Remove(furniture);
            DropTintCache(furniture);
            DestroySafe(furniture.gameObject);
        }

        /// <summary>Takes a picked-up piece off the board. Its row stays, to be updated when it is put down.</summary>
        private void RemoveForMove(FurnitureObject furniture)
        {
            if (furniture == null) return;
            if (furniture.Data.mountType == FurnitureMountType.Wall) RemoveWallSlots(furniture);
            else if (furniture.SupportItem == null)
                foreach (Vector2Int c in furniture.GetOccupiedCells()) occupiedCells.Remove(c);
            placedFurniture.Remove(furniture);
            DropTintCache(furniture);
            DestroySafe(furniture.gameObject);
        }

        /// <summary>Clears the room and loads its saved furniture. Pieces standing on others
        /// are placed after the surfaces they stand on.</summary>
        public void LoadRoomFurniture(string roomId)
        {
            currentRoomId = roomId;
            RoomFurnitureLoaded = false;
            // Every load bumps the version. Replies to earlier loads are told apart by it.
            int requestVersion = ++furnitureLoadVersion;
            ownershipToastShown = false;
            // Seeding state is reset per load and re-earned from this load's result.
            officialBuiltIn = false;
            savedRowsChecked = false;
            ClearAllFurniture();

            SupabaseClient sb = SupabaseClient.Instance;
            // Offline, the room is reported loaded at once with an empty board.
            if (sb == null || !sb.IsConfigured)
            {
                RoomFurnitureLoaded = true;
                return;
            }

            sb.GetFurniture(roomId, items =>
            {
                // Both checks are needed: a newer load bumps the version, and SetCurrentRoomId can
                // change the room without a new load. A callback failing either one belongs to a
                // room the player has left, so it must not touch the board.
                if (requestVersion != furnitureLoadVersion || currentRoomId != roomId) return;
                // Any saved row means this room has its own layout, so the locked built-in pieces
                // go. Only an empty result sets savedRowsChecked, and that is what allows
                // EnsureOfficialSeeded to save the built-ins later.
                if (items.Length != 0)
                {
                    RemoveBuiltInPieces();
                    officialBuiltIn = false;
                }
                else
                {
                    savedRowsChecked = true;
                }

                WallItemsLoadedAsWall = 0;
                // The sort runs before both placement passes. Rugs pass only a cell check but
                // still claim occupiedCells, so placed first they would make every piece meant to
                // stand on them fail CanPlace. LINQ OrderBy is stable, so the other rows keep
                // their server order.
                items = RugsLast(items);
                foreach (SupabaseClient.FurniturePlacementData row in items)
                {
                    // First pass places only free-standing rows. Rows with a support id wait for
                    // the second pass, because their surface must already be on the board to be
                    // found by DbId.
                    if (!string.IsNullOrEmpty(row.support_item_id)) continue;
                    FurnitureData data = FurnitureCatalog.Get(row.item_id);
                    if (data == null) continue;
                    if (PlaceLoadedColoured(row.colour, data, new Vector2Int(row.grid_x, row.grid_y), row.rotation,
                            row.id, row.placed_by, out bool onWall, row.game_url) && onWall)
                        WallItemsLoadedAsWall++;
                }

                // Counter rotation and colour are set after the surfaces are placed and before the
                // children. Children then snap onto counters that are already turned.
                ApplyCounterState(items);
                ApplyColourState(items);

                // Second pass: a child is placed only if its surface loaded, is still a placement
                // surface, and the child is still small enough. Otherwise it is dropped from the
                // scene, not re-placed on the floor.
                foreach (SupabaseClient.FurniturePlacementData row in items)
                {
                    if (string.IsNullOrEmpty(row.support_item_id)) continue;
                    FurnitureData data = FurnitureCatalog.Get(row.item_id);
                    FurnitureObject support = placedFurniture.Find(f => f != null && f.DbId == row.support_item_id);
                    if (data == null || support == null || !support.Data.isPlacementSurface || !data.canStandOnSurface) continue;
                    PlaceLoadedColoured(row.colour, data, new Vector2Int(row.grid_x, row.grid_y), row.rotation,
                        row.id, row.placed_by, out _, row.game_url);
                }

                RoomFurnitureLoaded = true;
                Debug.Log($"[FurniturePlacement] Room {roomId}: {WallItemsLoadedAsWall} wall item(s) placed on walls during load");
            }, err =>
            {
                if (requestVersion != furnitureLoadVersion || currentRoomId != roomId) return;
                RoomFurnitureLoaded = true;
                Debug.LogWarning("[FurniturePlacement] Failed to load furniture: " + err);
            });
        }

        /// <summary>
        /// Brings the room in line with the server's rows: drops pieces the server no
        /// longer has, updates counters, colours and game links, and adds new rows.
        /// Skipped while built-in pieces are still being saved.
        /// </summary>
        public void SyncFurniture(SupabaseClient.FurniturePlacementData[] serverItems)
        {
            if (serverItems == null) return;
            SupabaseClient sb = SupabaseClient.Instance;
            // Seeded built-in pieces get their GUIDs before the insert lands. A sync arriving in
            // between would not list them and would delete them as gone from the server, so
            // syncing waits until the seed has finished.
            if (sb != null && sb.FurnitureSeedsInFlight > 0) return;
            if (officialBuiltIn && serverItems.Length != 0)
            {
                RemoveBuiltInPieces();
                officialBuiltIn = false;
            }
            serverItems = RugsLast(serverItems);

            HashSet<string> serverIds = new HashSet<string>();
            int movedToWall = 0;
            foreach (SupabaseClient.FurniturePlacementData row in serverItems)
                if (!string.IsNullOrEmpty(row.id)) serverIds.Add(row.id);

            // Local-only ids stay, and so does any piece that a saved piece still stands on.
            for (int i = placedFurniture.Count - 1; i >= 0; i--)
            {
                FurnitureObject f = placedFurniture[i];
                if (f == null) { placedFurniture.RemoveAt(i); continue; }
                // These ids never come from the server, so their pieces would always look deleted:
                // no id (local-only), builder-test, local-example and default-room. They stay on
                // the board.
                if (string.IsNullOrEmpty(f.DbId) || f.DbId == "builder-test" || f.DbId == "local-example"
                    || f.DbId == "default-room" || serverIds.Contains(f.DbId)) continue;
                // A surface the server no longer lists is kept while a saved piece still stands on
                // it. Otherwise the child would lose what it stands on.
                if (placedFurniture.Exists(child => child != null && child.SupportItem == f && serverIds.Contains(child.DbId)))
                    continue;

                if (f.Data != null && f.Data.mountType == FurnitureMountType.Wall) RemoveWallSlots(f);
                else if (f.SupportItem == null)
                    foreach (Vector2Int c in f.GetOccupiedCells()) occupiedCells.Remove(c);
                placedFurniture.RemoveAt(i);
                DropTintCache(f);
                Destroy(f.gameObject);
                StopMusicIfNoPlayer(f.Data);
            }

            // Built after the removals above, so a row whose local piece was just destroyed is not
            // counted as present.
            HashSet<string> localIds = new HashSet<string>();
            foreach (FurnitureObject f in placedFurniture)
                if (f != null && !string.IsNullOrEmpty(f.DbId)) localIds.Add(f.DbId);

            ApplyCounterState(serverItems);
            ApplyColourState(serverItems);

            foreach (SupabaseClient.FurniturePlacementData row in serverItems)
            {
                // Only a non-empty game_url from the server overwrites the local one. An empty one
                // leaves it as it is.
                if (string.IsNullOrEmpty(row.id) || !localIds.Contains(row.id) || string.IsNullOrEmpty(row.game_url)) continue;
                FurnitureObject piece = placedFurniture.Find(x => x != null && x.DbId == row.id);
                if (piece != null && piece.GameUrl != row.game_url) piece.GameUrl = row.game_url;
            }

            foreach (SupabaseClient.FurniturePlacementData row in serverItems)
            {
                if (string.IsNullOrEmpty(row.id) || localIds.Contains(row.id)) continue;
                // The piece being carried comes back when it is put down.
                if (moveActive && row.id == moveDbId) continue;
                if (!string.IsNullOrEmpty(row.support_item_id)) continue;
                FurnitureData data = FurnitureCatalog.Get(row.item_id);
                if (data == null) continue;
                if (PlaceLoadedColoured(row.colour, data, new Vector2Int(row.grid_x, row.grid_y), row.rotation,
                        row.id, row.placed_by, out bool onWall, row.game_url) && onWall)
                    movedToWall++;
            }

            foreach (SupabaseClient.FurniturePlacementData row in serverItems)
            {
                // Children are placed in their own pass, after every new surface from the pass
                // above exists.
                if (string.IsNullOrEmpty(row.id) || localIds.Contains(row.id) || string.IsNullOrEmpty(row.support_item_id)) continue;
                FurnitureObject support = placedFurniture.Find(f => f != null && f.DbId == row.support_item_id);
                FurnitureData data = FurnitureCatalog.Get(row.item_id);
                if (support == null || data == null || !support.Data.isPlacementSurface || !data.canStandOnSurface) continue;
                PlaceLoadedColoured(row.colour, data, new Vector2Int(row.grid_x, row.grid_y), row.rotation,
                    row.id, row.placed_by, out _, row.game_url);
            }

            if (movedToWall > 0)
                Debug.Log($"[FurniturePlacement] Sync: {movedToWall} wall item(s) moved onto walls");
        }

        /// <summary>Places one saved row. A wall item goes on its wall when it can; rugs only
        /// need the room's shape; anything else has to pass the normal placement check.</summary>
        private bool PlaceLoadedItem(FurnitureData furnitureData, Vector2Int finePos, int rotation, string dbId,
            string placedBy, out bool placedOnWall, string gameUrl = null)
        {
            // Saved rows store fine positions, and the checks below work in whole cells.
            Vector2Int cell = Room.RoomManager.FineToCoarse(finePos);
            placedOnWall = false;
            // A saved wall piece hangs only if its wall still allows it. Otherwise it falls
            // through and is tried as a floor piece.
            if (furnitureData.mountType == FurnitureMountType.Wall && WallPlacementError(furnitureData, cell, rotation) == null)
            {
                Place(furnitureData, finePos, rotation, dbId, placedBy, gameUrl);
                placedOnWall = true;
                return true;
            }
            if (furnitureData.mountType == FurnitureMountType.Wall)
                Debug.Log($"[FurniturePlacement] {furnitureData.id} at cell ({cell.x},{cell.y}) has no wall on its side — kept as a floor item");

            if (IsRug(furnitureData))
            {
                // Rugs only need valid room cells. They skip CanPlace and may overlap anything
                // already placed.
                foreach (Vector2Int offset in furnitureData.GetCells(rotation))
                    if (!roomManager.IsValidCell(cell.x + offset.x, cell.y + offset.y)) return false;
                Place(furnitureData, finePos, rotation, dbId, placedBy, gameUrl);
                return true;
            }

            // Any other saved row that no longer passes CanPlace is left out of the scene. Its row
            // is not deleted.
            if (CanPlace(furnitureData, cell, rotation))
            {
                Place(furnitureData, finePos, rotation, dbId, placedBy, gameUrl);
                return true;
            }
            return false;
        }

        private static bool IsRug(FurnitureData d)
            => d != null && d.id != null && d.id.StartsWith("ccc_carpet");

        // Rugs are placed after everything else.
        private static SupabaseClient.FurniturePlacementData[] RugsLast(SupabaseClient.FurniturePlacementData[] rows)
            => rows.OrderBy(r => r.item_id != null && r.item_id.StartsWith("ccc_carpet") ? 1 : 0).ToArray();

        /// <summary>Removes every placed piece from the scene and clears the board.
        /// Nothing is deleted on the server.</summary>
        public void ClearAllFurniture()
        {
            // Destroy happens at frame end, but the lists and caches are cleared now, so nothing
            // below uses a piece being destroyed.
            for (int i = placedFurniture.Count - 1; i >= 0; i--)
                if (placedFurniture[i] != null)
                    UnityEngine.Object.Destroy(placedFurniture[i].gameObject);
            placedFurniture.Clear();
            occupiedCells.Clear();
            wallSlots.Clear();
            originalColors.Clear();
            lastBoost.Clear();
            // Bumped so the hover pick is redone against the empty board.
            hoverVersion++;
            hoverObject = null;
        }

        /// <summary>Takes one floor square out of the board.</summary>
        public void BlockCell(Vector2Int cell) => occupiedCells.Add(cell);
        public void UnblockCell(Vector2Int cell) => occupiedCells.Remove(cell);

        /// <summary>The seat standing on this cell, or null. Used by the cafe's
        /// exit so the player stands up where they are instead of walking
        /// to the nearest empty mat.</summary>
        public FurnitureObject FindSeatAtCell(Vector2Int cell)
        {
            for (int i = placedFurniture.Count - 1; i >= 0; i--)
            {
                FurnitureObject furniture = placedFurniture[i];
                if (furniture == null || furniture.Data == null || !furniture.Data.canSitOn)
                    continue;
                foreach (Vector2Int occupied in furniture.GetOccupiedCells())
                    if (occupied == cell) return furniture;
            }
            return null;
        }

        /// <summary>True when a floor piece other than a carpet stands on this cell.</summary>
        public bool IsCellFurnished(Vector2Int cell)
        {
            foreach (FurnitureObject furniture in placedFurniture)
            {
                if (furniture == null || furniture.Data == null) continue;
                if (furniture.Data.mountType == FurnitureMountType.Wall) continue;
                if (furniture.Data.id != null && furniture.Data.id.Contains("carpet")) continue;
                foreach (Vector2Int occupied in furniture.GetOccupiedCells())
                    if (occupied == cell) return true;
            }
            return false;
        }

        /// <summary>Everything placed in this room. Read-only, used by move mode to
        /// find the piece under the cursor, and by the thumbnail to draw it flat.</summary>
        public IReadOnlyList<FurnitureObject> PlacedFurniture => placedFurniture;

        /// <summary>True when a wall item stands on <paramref name="cell"/> framing
        /// <paramref name="side"/>. The camera reads this so picking a thing up never
        /// swaps which wall is drawn, and a thing can be put back on the same cell and side.</summary>
        public bool HasWallItemAt(Vector2Int cell, Room.RoomManager.WallSide side) =>
            wallSlots.Contains((cell, side));

        public bool IsCellBlocked(int x, int y)
        {
            Vector2Int cell = new Vector2Int(x, y);
            // An empty cell is never blocked. Only occupied cells need the per-piece check below.
            if (!occupiedCells.Contains(cell)) return false;

            // Occupied by something — blocked unless it's a drivable cart.
            bool hasKart = false;
            foreach (FurnitureObject furniture in placedFurniture)
            {
                if (furniture == null) continue;
                foreach (Vector2Int occupiedCell in furniture.GetOccupiedCells())
                {
                    if (occupiedCell.x == x && occupiedCell.y == y)
                    {
                        hasKart = true;
                        // Any piece on the cell that cannot be walked over blocks it, even when a
                        // cart shares the cell.
                        if (!furniture.Data.canWalkOver) return true;
                        // Locked carts are not drivable by anyone but the owner.
                        if (furniture.Locked && !IsRoomOwner) return true;
                    }
                }
            }
            // Occupied by a drivable cart (canWalkOver) — not blocked
            if (!hasKart) return true; // Something's wrong, but layout said occupied? Then blocked.
            return false;  // drivable cart: allow entry.
        }

        // ---------------------------------------------------------------------
        // Ghost preview
        // ---------------------------------------------------------------------

        private void CreateGhost()
        {
            // Cleared so the first PlaceGhostAt suggests a counter join afresh. The neighbours of
            // the last ghost may be gone.
            counterAutoCell = new Vector2Int(int.MinValue, int.MinValue);
            ClearGhost();
            if (selectedItem == null) return;

            GameObject ghostGO = new GameObject("FurnitureGhost");
            ghostObject = ghostGO.AddComponent<FurnitureObject>();
            ghostObject.Initialize(selectedItem, Vector2Int.zero, ghostRotation);
            ghostObject.SetColour(moveActive ? moveColour : FurnitureColours.Choice(selectedItem));

            // The hint label rides above the ghost.
            GameObject hint = new GameObject("GhostHint");
            hint.transform.SetParent(ghostGO.transform, false);
            hint.transform.localPosition = new Vector3(0f, 1.4f, 0f);
            ghostLabel = hint.AddComponent<TextMeshPro>();
            ghostLabel.fontSize = 1.1f;
            ghostLabel.alignment = TextAlignmentOptions.Bottom;
            // Bright so it reads against the room.
            ghostLabel.color = new Color(1f, 0.45f, 0.42f, 0.95f);
            // One above the ghost's 500, so the hint draws over the piece it labels.
            ghostLabel.sortingOrder = 501;
            ghostLabel.rectTransform.sizeDelta = new Vector2(12f, 1.2f);
            ghostLabel.textWrappingMode = TextWrappingModes.NoWrap;
            ghostLabel.overflowMode = TextOverflowModes.Overflow;
            ghostLabel.fontStyle = FontStyles.Bold;

            // The custom shader is used only in play mode. If Shader.Find returns null, the label
            // keeps its default font material.
            Shader unlit = Application.isPlaying
                ? Shader.Find("NorsaVia/GhostHintText") : null;
            if (unlit != null)
            {
                // A copy, so the shared font material used by other text is not changed.
                Material mat = new Material(ghostLabel.fontSharedMaterial) { shader = unlit };
                ghostLabel.fontSharedMaterial = mat;
            }

            ghostLabel.text = "";

            SpriteRenderer sr = ghostGO.GetComponent<SpriteRenderer>();
            if (sr != null)
            {
                // The starting transparency. PlaceGhostAt replaces it with the green or red tint.
                sr.color = new Color(1f, 1f, 1f, 0.5f);
                sr.sortingOrder = 500;
            }
            else if (Application.isPlaying)
            {
                foreach (Renderer r in ghostGO.GetComponentsInChildren<Renderer>())
                {
                    r.sortingOrder = 500;
                    foreach (Material m in r.materials)
                    {
                        if (m.HasProperty("_Color"))
                            m.color = new Color(1f, 1f, 1f, 0.5f);
                        if (m.HasProperty("_Surface"))
                        {
                            // On materials that expose _Surface, as URP's Lit does, 1 selects
                            // transparent and _Blend 0 selects alpha blending. Render queue 3000
                            // is the transparent queue, so the see-through ghost draws after
                            // opaque pieces.
                            m.SetFloat("_Surface", 1f);
                            m.SetFloat("_Blend", 0f);
                            m.renderQueue = 3000;
                        }
                    }
                }
            }
        }

        private void ClearGhost()
        {
            // The label is a child of the ghost and is destroyed with it, so only the reference is
            // dropped.
            ghostLabel = null;
            if (ghostObject != null)
            {
                DestroySafe(ghostObject.gameObject);
                ghostObject = null;
            }
        }

        private void LateUpdate()
        {
            if (ghostLabel != null && Camera.main != null)
                ghostLabel.transform.rotation = Camera.main.transform.rotation;
        }
    }
}
