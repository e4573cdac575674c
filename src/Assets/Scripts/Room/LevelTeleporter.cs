using System.Collections;
using System.Collections.Generic;
using NorsaVia.Network;
using UnityEngine;

namespace NorsaVia.Room
{
    /// <summary>
    /// The rooms' level-change controller: paired glowing pads. Step onto one
    /// and, after a short charge beat, you jump to the partner pad. Pads pair
    /// up as (0,1), (2,3), and so on; either pad of a pair can be the
    /// destination. A remote character's jump between pads gets the same
    /// flash, so people can see the jump.
    /// </summary>
    public class LevelTeleporter : MonoBehaviour
    {
        static readonly Color PadColour = new Color(0.30f, 0.95f, 1.15f);
        static readonly int EmissionColor = Shader.PropertyToID("_EmissionColor");
        static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
        RoomManager room;
        /// <summary>Where each pad was at build time. A moved pad stays on
        /// that pad's floor, and missing server rows fall back to it.</summary>
        Vector2Int[] layoutCells;

        Vector2Int[] pads;
        public System.Collections.Generic.IReadOnlyList<Vector2Int> Cells => pads;
        /// <summary>Which pad is mid-placement, if any.</summary>
        public bool IsMoving => movingPad >= 0;
        public static LevelTeleporter Current { get; private set; }

        Transform[] holders;
        Renderer[] glow;
        float[] flashUntil;
        MaterialPropertyBlock block;
        /// <summary>
        /// After a ride the character lands on the partner pad. Without this flag they would ride
        /// straight back. It is cleared when a ride starts and set again only when they step off
        /// every pad.
        /// </summary>
        bool armed = true; // standing on a pad at scene start doesn't re-fire
        bool traveling;

        /// <summary>Move placement, styled like furniture Move: a ghost pad
        /// on the floor follows the mouse, a click commits (after MoveError
        /// checks the spot), Esc or right-click cancels.</summary>
        int movingPad = -1;
        Transform ghost;
        Renderer[] ghostRenderers;
        Furniture.FurniturePlacement placement;
        string moveHint = "";

        /// <summary>Walk-over routing: click far, walk IN to a pad, get
        /// carried by the teleporter travel.</summary>
        List<int> route;
        Vector2Int routeGoal;
        float routeUntil;
        float routeResumeAt;
        public bool IsTraveling => traveling;
        public bool HasRoute => route != null;

        public void Init(RoomManager manager, Vector2Int[] cells)
        {
            room = manager;
            // Clones are taken so later changes to the caller's array cannot move the pads.
            layoutCells = (Vector2Int[])cells.Clone();
            pads = (Vector2Int[])cells.Clone();
            holders = new Transform[cells.Length];
            flashUntil = new float[cells.Length];
            var glows = new List<Renderer>();

            for (int i = 0; i < cells.Length; i++)
            {
                var holder = new GameObject("Teleporter pad " + i).transform;
                holder.SetParent(transform, false);
                holders[i] = holder;
                var floor = room.GridToWorld(cells[i].x, cells[i].y);
                holder.position = floor;

                // The dark disc is the pad plate; its glow carries the colour.
                Disc("Teleporter pad", floor + Vector3.up * 0.02f,
                    room.CellSize * 0.72f, 0.04f, new Color(0.16f, 0.16f, 0.20f), false).transform.SetParent(holder, true);
                var glowDisc = Disc("Teleporter glow", floor + Vector3.up * 0.045f,
                    room.CellSize * 0.58f, 0.012f, PadColour, true);
                glowDisc.transform.SetParent(holder, true);
                glows.Add(glowDisc.GetComponent<Renderer>());
            }

            glow = glows.ToArray();
            block = new MaterialPropertyBlock();
            Current = this;
            Reload();
        }

        void OnDestroy()
        {
            // Current is only cleared if it still points here. A newer teleporter stays
            // registered.
            if (Current == this) Current = null;
            if (ghost != null) Destroy(ghost.gameObject);
            // The tag and hint rects are withdrawn, so the input gate keeps no rects from a
            // destroyed teleporter.
            for (int i = 0; holders != null && i < holders.Length; i++)
                UI.WindowInputGate.Report("pad-tag-" + i, default, false);
            UI.WindowInputGate.Report("pad-hint", default, false);
        }

        /// <summary>A flat cylinder without a collider, lit by URP (or the
        /// Standard shader as a fallback); glowing discs also emit.</summary>
        static GameObject Disc(string name, Vector3 centre, float diameter, float thickness, Color colour, bool glowing)
        {
            var disc = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            disc.name = name;
            var collider = disc.GetComponent<Collider>();
            if (collider != null)
            {
                // Destroy is deferred and is not allowed outside play mode, so edit-time builds
                // destroy the collider immediately.
                if (Application.isPlaying) Destroy(collider);
                else DestroyImmediate(collider);
            }
            disc.transform.position = centre;
            // Unity's cylinder primitive is 2 units tall and 1 wide. Halving the Y scale gives the
            // requested thickness: 0.04 becomes a scale of 0.02.
            disc.transform.localScale = new Vector3(diameter, thickness * 0.5f, diameter);
            var shader = Shader.Find("Universal Render Pipeline/Lit");
            if (shader == null) shader = Shader.Find("Standard");
            // Each disc gets its own material instance. Per-frame colour changes go through
            // property blocks instead.
            var material = new Material(shader) { name = name };
            material.color = colour;
            if (glowing && material.HasProperty("_EmissionColor"))
            {
                material.EnableKeyword("_EMISSION");
                material.SetColor("_EmissionColor", colour * 1.6f);
            }
            disc.GetComponent<Renderer>().sharedMaterial = material;
            return disc;
        }

        /// <summary>Reads the room's saved pad cells from the server, so a move
        /// made anywhere shows up. Pads without rows keep their layout cells.</summary>
        public void Reload()
        {
            var supa = SupabaseClient.Instance;
            string roomId = room != null && room.CurrentRoom != null ? room.CurrentRoom.id : null;
            if (supa == null || string.IsNullOrEmpty(roomId)) return;
            supa.RawRpc("room_pad_cells", "{\"p_room\":\"" + roomId + "\"}",
                json =>
                {
                    if (this == null || room == null || room.CurrentRoom == null
                        || room.CurrentRoom.id != roomId) return;   // a left room's late answer
                    // Pads with no server row go back to their build-time cells, not to where they
                    // sit now.
                    var fresh = ParseCells(json, layoutCells);
                    if (fresh != null) SetCells(fresh);
                },
                _ => { });
        }

        /// <summary>Parses the room_pad_cells rows [{pad_index,cell_x,cell_y}]
        /// into fixed-size pads, falling back to the layout where absent.</summary>
        public static Vector2Int[] ParseCells(string json, Vector2Int[] fallback)
        {
            if (string.IsNullOrWhiteSpace(json) || json[0] != '[') return null;
            PadRows rows;
            // JsonUtility cannot parse a top-level array, so the rows are wrapped as the "items"
            // field of PadRows. Anything not starting with '[' is rejected beforehand.
            try { rows = JsonUtility.FromJson<PadRows>("{\"items\":" + json + "}"); }
            catch (System.Exception) { return null; }
            if (rows?.items == null) return null;

            var cells = (Vector2Int[])fallback.Clone();
            foreach (var row in rows.items)
                if (row != null && row.pad_index >= 0 && row.pad_index < cells.Length)
                    cells[row.pad_index] = new Vector2Int(row.cell_x, row.cell_y);
            return cells;
        }

        public int PadAt(Vector2Int c)
        {
            // Returns the first pad on the cell, or -1.
            return pads == null ? -1 : System.Array.IndexOf(pads, c);
        }

        /// <summary>Applies a layout of the same fixed pad set. Invalid shapes are
        /// ignored so stale old-shape rows cannot delete a teleporter.</summary>
        public void SetCells(Vector2Int[] cells)
        {
            if (cells == null || pads == null || cells.Length != pads.Length) return;
            // All or nothing: one cell outside the current room rejects the whole set, and the
            // pads stay where they are.
            for (int i = 0; i < cells.Length; i++)
                if (!room.IsValidCell(cells[i].x, cells[i].y)) return;   // stale save vs new size
            pads = (Vector2Int[])cells.Clone();
            for (int i = 0; i < pads.Length; i++)
                holders[i].position = room.GridToWorld(pads[i].x, pads[i].y);
        }

        public string MoveError(int i, Vector2Int cell)
        {
            var layout = room.Layout;
            if (!room.IsValidCell(cell.x, cell.y)) return "Pick a spot on the floor.";
            // The floor check compares against the build-time cell, not the current one. A pad's
            // island and level therefore never drift, however often it is moved.
            var current = layoutCells[i];
            if (layout == null || layout.IslandOf(cell) != layout.IslandOf(current) || layout.LevelOf(cell) != layout.LevelOf(current))
                return "A teleporter has to stay on its own floor.";
            if (layout.IsStairCell(cell)) return "Not on the stairs.";
            if (cell == room.DoorCell || cell == room.DoorFrontCell) return "Keep the door clear.";
            int occupant = PadAt(cell);
            // Choosing the pad's own cell counts as an error, so no server call is made for a
            // no-op.
            if (occupant == i) return "That is where it is now.";
            if (occupant >= 0) return "Another teleporter is there.";
            // The placement lookup is cached after the first hit. If none is found, furniture
            // blocking is skipped.
            if (placement == null) placement = Object.FindFirstObjectByType<Furniture.FurniturePlacement>();
            if (placement != null && placement.IsCellBlocked(cell.x, cell.y)) return "Something is standing there.";
            return null;
        }

        static string ReasonText(string reason)
        {
            switch (reason)
            {
                case "not_owner": return "Only the room's owner can move it.";
                case "guest": return "Register for free to change a room.";
                case "wrong_floor": return "A teleporter has to stay on its own floor.";
                case "pad_there": return "Another teleporter is there.";
                default: return "Could not move it.";
            }
        }

        static void Toast(string title, string text)
        {
            var toast = Object.FindFirstObjectByType<UI.ToastNotificationUI>();
            if (toast != null) toast.ShowToast("bean", title, text, UI.GlassKit.Amber);
        }

        [System.Serializable] class PadRow { public int pad_index; public int cell_x; public int cell_y; }
        [System.Serializable] class PadRows { public PadRow[] items; }

        /// <summary>Anyone may walk onto ANY teleporter (it carries them); only
        /// the room's owner, or an admin in an official room, can move them.</summary>
        public bool CanMovePads
        {
            get
            {
                var supa = SupabaseClient.Instance;
                // With no server client, as in a scene preview or the editor, moving is always
                // allowed.
                if (supa == null) return true;          // scene preview / editor
                if (UI.GuestGate.IsGuest) return false;
                var data = room != null ? room.CurrentRoom : null;
                if (data == null) return false;
                if (data.owner_id == supa.UserId) return true;
                // An admin may also move pads in rooms whose owner id starts with the official
                // prefix.
                return supa.IsAdmin && data.owner_id != null &&
                       data.owner_id.StartsWith("norsavia-official");
            }
        }

        /// <summary>Click the Move tag above a pad to carry it. Free spots only;
        /// the move is also sent to the room (set_room_pad re-checks).</summary>
        public void BeginMove(int i)
        {
            // Out-of-range indices and users without move rights are ignored.
            if (i < 0 || i >= pads.Length || !CanMovePads) return;
            // A pending walk-over route would fight the placement, so it is dropped.
            CancelRoute();
            movingPad = i;
            moveHint = "";
            if (ghost == null)
            {
                var holder = new GameObject("Teleporter ghost").transform;
                holder.SetParent(transform, false);
                var plate = Disc("ghost pad", Vector3.zero,
                    room.CellSize * 0.72f, 0.04f, new Color(0.16f, 0.16f, 0.20f), false);
                var glowDisc = Disc("ghost glow", Vector3.up * 0.025f,
                    room.CellSize * 0.58f, 0.012f, PadColour, true);
                plate.transform.SetParent(holder, false);
                glowDisc.transform.SetParent(holder, false);
                ghost = holder;
                ghostRenderers = new[] { plate.GetComponent<Renderer>(), glowDisc.GetComponent<Renderer>() };
            }
            // The ghost stays hidden until the mouse is over a floor cell.
            ghost.gameObject.SetActive(false);
        }

        public void CancelMove()
        {
            movingPad = -1;
            if (ghost != null) ghost.gameObject.SetActive(false);
        }

        public void CommitMove(int i, Vector2Int cell)
        {
            string error = MoveError(i, cell);
            // On a bad spot, the toast shows and move mode stays open so another spot can be
            // picked. A refused or failed server call also leaves move mode open. Only ApplyMove
            // closes it.
            if (error != null) { Toast("Teleporter", error); return; }   // choice error, stay in move mode
            var supa = SupabaseClient.Instance;
            if (supa == null || room.CurrentRoom == null || string.IsNullOrEmpty(room.CurrentRoom.id))
            {
                ApplyMove(i, cell);                      // local scene
                return;
            }
            string body = "{\"p_room\":\"" + room.CurrentRoom.id + "\",\"p_pad\":" + i
                + ",\"p_x\":" + cell.x + ",\"p_y\":" + cell.y + "}";
            supa.RawRpc("set_room_pad", body, json =>
            {
                PadReply reply = null;
                try { reply = JsonUtility.FromJson<PadReply>(json); } catch (System.Exception) { }
                // Unity's overloaded null check is true once this component is destroyed. In that
                // case a late reply does nothing.
                if (this == null) return;
                if (reply != null && reply.ok)
                {
                    ApplyMove(i, cell);
                    FindFirstObjectByType<Network.MultiplayerManager>()?.NudgePads();
                }
                else Toast("Teleporter", ReasonText(reply != null ? reply.reason : null));
            }, _ => Toast("Teleporter", "Could not move it. Try again in a moment."));
        }

        void ApplyMove(int i, Vector2Int cell)
        {
            var cells = (Vector2Int[])pads.Clone();
            cells[i] = cell;
            SetCells(cells);
            // The 0.8 s flash confirms the pad's new home.
            flashUntil[i] = Time.time + 0.8f;            // confirm the new home
            CancelMove();
        }

        [System.Serializable] class PadReply { public bool ok; public string reason; }

        /// <summary>Routes a click while moving: floor cells commit (room
        /// re-checks), anything else only hints. True if consumed.</summary>
        public bool TryHandleClick(Vector2 mousePos)
        {
            // Clicks are only consumed while a pad is being moved.
            if (movingPad < 0) return false;
            var cell = CellUnder(mousePos);
            if (cell.HasValue) CommitMove(movingPad, cell.Value);
            else Toast("Teleporter", "Pick a spot on the floor.");
            return true;
        }

        Vector2Int? CellUnder(Vector2 mousePos)
        {
            var cam = Camera.main;
            var iso = cam != null ? cam.GetComponent<IsometricCamera>() : null;
            if (iso == null || !iso.ScreenToFloor(mousePos, room, out var hit)) return null;
            var cell = room.WorldToGrid(hit);
            if (!room.IsValidCell(cell.x, cell.y)) return null;
            return cell;
        }

        const string GoodHint = "Click to put the teleporter here";

        void UpdateMoveGhost()
        {
            if (movingPad < 0) return;
            // Losing move rights mid-placement cancels it, the same way Esc or right-click does.
            if (Input.GetKeyDown(KeyCode.Escape) || Input.GetMouseButtonDown(1) || !CanMovePads)
            {
                CancelMove();
                return;
            }

            var mouse = (Vector2)Input.mousePosition;
            // Over our own windows the ghost is hidden.
            var cell = UI.WindowInputGate.IsPointerOverAnyWindow(mouse) ? null : CellUnder(mouse);
            if (cell == null)
            {
                ghost.gameObject.SetActive(false);
                moveHint = "";
                return;
            }
            var why = MoveError(movingPad, cell.Value);
            moveHint = why ?? GoodHint;
            ghost.gameObject.SetActive(true);
            // Lifted to the same 0.02 as the real pad plate.
            ghost.position = room.GridToWorld(cell.Value.x, cell.Value.y) + Vector3.up * 0.02f;
            var ok = why == null ? new Color(0.35f, 1f, 0.55f) : new Color(1f, 0.32f, 0.28f);
            // The block is shared with the pad glow in Update, so both properties are set before
            // every SetPropertyBlock call.
            block.SetColor(BaseColor, ok);
            block.SetColor(EmissionColor, ok * (why == null ? 0.9f : 0.6f));
            foreach (var r in ghostRenderers) r.SetPropertyBlock(block);
        }

        // ---------- Move tags above each pad ----------
        Rect[] tagRects = new Rect[0];
        Rect hintRect, cancelRect;
        GUIStyle tagStyle, hintStyle;
        Texture2D amberTex, darkTex;

        static Texture2D Pixel(Color c)
        {
            var t = new Texture2D(1, 1, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            t.SetPixel(0, 0, c);
            t.Apply();
            return t;
        }

        bool ShowTags => movingPad < 0 && CanMovePads
            && Camera.main != null && !traveling
            && !UI.UIMenuManager.AnyRegisteredMenuOpen;

        public Rect TagRect(int i) =>
            i >= 0 && i < tagRects.Length ? tagRects[i] : default;

        static readonly List<UnityEngine.EventSystems.RaycastResult> uiHits
            = new List<UnityEngine.EventSystems.RaycastResult>();

        /// <summary>Gate + fixed screen rects, one layout pass per frame.</summary>
        void LayoutControls()
        {
            // Resized when the pad count differs from the last frame.
            if (tagRects.Length != pads.Length) tagRects = new Rect[pads.Length];
            var cam = Camera.main;
            bool show = ShowTags;
            for (int i = 0; i < pads.Length; i++)
            {
                if (!show)
                {
                    tagRects[i] = default;
                    UI.WindowInputGate.Report("pad-tag-" + i, default, false);
                    continue;
                }
                var sp = cam.WorldToScreenPoint(room.GridToWorld(pads[i].x, pads[i].y) + Vector3.up * 0.4f);
                float w = UI.UIScale.S(50f), h = UI.UIScale.S(18f);
                var r = new Rect(sp.x - w * 0.5f, sp.y - h * 0.5f, w, h);
                // The tag's centre and two corners are tested against other windows. The "pad-"
                // exception keeps the tags' own reported rects from hiding each other. Points with
                // z ≤ 0 are behind the camera.
                bool ok = sp.z > 0f && !UI.WindowInputGate.IsPointOverWindowExcept(r.center, "pad-")
                          && !UI.WindowInputGate.IsPointOverWindowExcept(new Vector2(r.xMin, r.yMin), "pad-")
                          && !UI.WindowInputGate.IsPointOverWindowExcept(new Vector2(r.xMax, r.yMax), "pad-")
                          && !CanvasAt(r.center);
                // A hidden tag gets an empty rect. OnGUI skips any tag narrower than 1 pixel.
                tagRects[i] = ok ? r : default;
                UI.WindowInputGate.Report("pad-tag-" + i, r, ok);
            }
            bool moving = movingPad >= 0;
            float hw = UI.UIScale.S(330f), hh = UI.UIScale.S(34f);
            hintRect = new Rect(Screen.width * 0.5f - hw * 0.5f, Screen.height - UI.UIScale.S(84f) - hh, hw, hh);
            cancelRect = new Rect(hintRect.xMax + UI.UIScale.S(8f), hintRect.y, UI.UIScale.S(72f), hh);
            // The hint and Cancel strip is reported as one rect, and only while a pad is being
            // moved.
            UI.WindowInputGate.Report("pad-hint", Rect.MinMaxRect(hintRect.xMin, hintRect.yMin, cancelRect.xMax, hintRect.yMax), moving);
        }

        /// <summary>True if a registered canvas (any sort) is under the screen
        /// point - so a canvas can never be covered by an OnGUI window.</summary>
        static bool CanvasAt(Vector2 pos)
        {
            var es = UnityEngine.EventSystems.EventSystem.current;
            if (es == null) return false;
            uiHits.Clear();
            es.RaycastAll(new UnityEngine.EventSystems.PointerEventData(es) { position = pos }, uiHits);
            foreach (var r in uiHits)
                if (r.module is UnityEngine.UI.GraphicRaycaster) return true;   // ALL GraphicRaycasters
            return false;
        }

        void OnGUI()
        {
            if (pads == null || room == null) return;
            // Styles are built lazily here because GUI.skin is only available inside OnGUI.
            if (tagStyle == null)
            {
                amberTex = Pixel(new Color(0.95f, 0.65f, 0.35f, 0.8f));
                darkTex = Pixel(new Color(0.07f, 0.1f, 0.21f, 0.85f));
                tagStyle = new GUIStyle(GUI.skin.button)
                { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
                tagStyle.normal.background = tagStyle.hover.background = tagStyle.active.background = amberTex;
                tagStyle.normal.textColor = tagStyle.hover.textColor = tagStyle.active.textColor =
                    new Color(0.11f, 0.07f, 0.02f);
                hintStyle = new GUIStyle(GUI.skin.label)
                { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
                hintStyle.normal.background = darkTex;
            }
            tagStyle.fontSize = UI.UIScale.Font(11);
            hintStyle.fontSize = UI.UIScale.Font(13);

            if (movingPad < 0)
            {
                for (int i = 0; i < tagRects.Length; i++)
                {
                    if (tagRects[i].width < 1f) continue;
                    var r = tagRects[i];
                    // Screen-space rects have their origin at the bottom left and GUI at the top
                    // left, so y is flipped through Screen.height.
                    if (GUI.Button(new Rect(r.x, Screen.height - r.yMax, r.width, r.height), "Move", tagStyle))
                        BeginMove(i);
                }
                return;
            }

            // Any hint other than the success text is an error and is drawn in red.
            bool warn = moveHint.Length > 0 && moveHint != GoodHint;
            hintStyle.normal.textColor = warn
                ? new Color(0.95f, 0.55f, 0.48f) : new Color(0.95f, 0.96f, 0.98f);
            GUI.Label(new Rect(hintRect.x, Screen.height - hintRect.yMax, hintRect.width, hintRect.height),
                moveHint.Length > 0 ? moveHint : "Move the mouse over a free spot on this floor", hintStyle);
            if (GUI.Button(new Rect(cancelRect.x, Screen.height - cancelRect.yMax, cancelRect.width, cancelRect.height), "Cancel", tagStyle))
                CancelMove();
        }

        // ---------- Walk-over routing ----------
        /// <summary>Breadth-first over hops: from the character's cell, step
        /// onto a pad, ride it to the partner, walk on, repeat until the goal
        /// is directly walkable. Returns the pad-index sequence, (empty =
        /// already reachable), or null when no route gets there.</summary>
        public static List<int> PlanRoute(Vector2Int[] pads, Vector2Int start, Vector2Int goal,
                                          System.Func<Vector2Int, Vector2Int, bool> walkable)
        {
            // An empty list means the goal is walkable without pads. StartRoute treats that as "no
            // route", so the caller does a normal walk.
            if (walkable(start, goal)) return new List<int>();
            if (pads == null) return null;
            var queue = new Queue<(Vector2Int cell, List<int> path, int used)>();
            queue.Enqueue((start, new List<int>(), 0));
            while (queue.Count > 0)
            {
                var (cell, path, used) = queue.Dequeue();
                var order = new List<int>();
                for (int i = 0; i < pads.Length; i++)
                    if ((used & (1 << i)) == 0 && (i ^ 1) < pads.Length) order.Add(i);
                // Candidate pads are tried nearest first, by squared grid distance from the
                // current cell. The queue still makes fewer hops win. Among routes with equal
                // hops, the nearer pads are found first.
                order.Sort((a, b) => (pads[a] - cell).sqrMagnitude.CompareTo((pads[b] - cell).sqrMagnitude));
                foreach (var p in order)
                {
                    if (!walkable(cell, pads[p])) continue;
                    var next = new List<int>(path) { p };
                    var far = pads[p ^ 1];
                    if (walkable(far, goal)) return next;
                    // Both pads of the ridden pair are marked used, so a route never rides the
                    // same pair twice or rides straight back. This keeps the search finite.
                    queue.Enqueue((far, next, used | (1 << p) | (1 << (p ^ 1))));
                }
            }
            return null;
        }

        public bool StartRoute(Player.PlayerController player, Vector2Int start, Vector2Int goal)
        {
            if (pads == null || traveling) return false;
            var path = PlanRoute(pads, start, goal, player.CanWalkBetween);
            if (path == null || path.Count == 0) return false;
            route = path;
            routeGoal = goal;
            // A route gets 40 s in total before Update drops it.
            routeUntil = Time.time + 40f;
            routeResumeAt = 0f;
            return AdvanceRoute(player);
        }

        public void CancelRoute() { route = null; }

        bool AdvanceRoute(Player.PlayerController player)
        {
            if (route == null) return false;
            if (route.Count == 0)
            {
                route = null;
                // The last leg walks from the final landing pad to the goal.
                player.TryWalkRouteLeg(room.GridToWorld(routeGoal.x, routeGoal.y));
                return true;
            }
            int pad = route[0];
            // Already standing on the next pad, so ride it without walking.
            if (room.WorldToGrid(player.transform.position) == pads[pad])
            {
                StartTravel(player, pad);     // standing on it already: whoosh
                return true;
            }
            if (player.TryWalkRouteLeg(room.GridToWorld(pads[pad].x, pads[pad].y))) return true;
            // An unreachable pad ends the route. Returning false lets the caller fall back to a
            // normal walk.
            route = null;                     // nobody can walk there: fall back to a normal walk
            return false;
        }

        void StartTravel(Player.PlayerController player, int i)
        {
            // A second ride while one is running is ignored.
            if (traveling) return;        // never two rides at once
            armed = false;
            StartCoroutine(Travel(player, i));
        }

        IEnumerator Travel(Player.PlayerController player, int i)
        {
            traveling = true;            // the tap loop below must not stack rides
            // Partners are paired by flipping the lowest bit: 0↔1, 2↔3, 5↔4.
            int j = i ^ 1;
            var from = room.GridToWorld(pads[i].x, pads[i].y);
            var to = room.GridToWorld(pads[j].x, pads[j].y);
            flashUntil[i] = Time.time + 0.7f;
            PadFx.Column(from, room.CellSize);
            PadFx.Squash(player.gameObject, true);
            yield return new WaitForSeconds(0.22f);          // a charge beat before the whoosh
            // The wait above spans frames, and the player may have been destroyed during it.
            if (player != null)
            {
                player.JumpTo(to);
                flashUntil[j] = Time.time + 0.7f;
                PadFx.Column(to, room.CellSize);
                PadFx.Squash(player.gameObject, false);
            }
            traveling = false;
            // Still on the planned road: drop the ridden pad and walk on to
            // the next leg after a short pause.
            if (route != null && route.Count > 0 && route[0] == i)
            {
                route.RemoveAt(0);
                // The resume time (0.6 s) is later than the wait below (0.45 s). That stops
                // Update's stale-route check from dropping the route while the character stands
                // still on the far pad before the next leg starts.
                routeResumeAt = Time.time + 0.6f;
                yield return new WaitForSeconds(0.45f);
                if (player != null && route != null) AdvanceRoute(player);
            }
            else route = null;
        }

        /// <summary>Called when a remote player snaps between pads: they
        /// arrived at `to`, having left `from`. We flash the two pads they
        /// came between so the jump reads as a jump.</summary>
        public void OnRemoteSnap(GameObject character, Vector3 from, Vector3 to)
        {
            if (pads == null || room == null) return;
            int toPad = PadAt(room.WorldToGrid(to));
            // Arrival on an unpaired pad is not a teleport.
            if (toPad < 0 || (toPad ^ 1) >= pads.Length) return;
            // `from` should be the partner pad's world position; bail if not.
            int other = toPad ^ 1;
            var expected = room.GridToWorld(pads[other].x, pads[other].y);
            // The jump is only flashed when `from` is within 2.5 cells of the partner pad,
            // measured on the floor plane with height ignored. With CellSize 1, that is 2.5 world
            // units.
            if (new Vector2(from.x - expected.x, from.z - expected.z).magnitude > room.CellSize * 2.5f) return;
            flashUntil[other] = Time.time + 0.7f;
            flashUntil[toPad] = Time.time + 0.7f;
            PadFx.Column(room.GridToWorld(pads[other].x, pads[other].y), room.CellSize);
            PadFx.Column(room.GridToWorld(pads[toPad].x, pads[toPad].y), room.CellSize);
            PadFx.Squash(character, false);
        }

        void Update()
        {
            if (glow != null && block != null)
            {
                // The pulse swings between 0.1 and 1.0, with one cycle about every 2.4 s. A flash
                // holds it at 1.9.
                float pulse = 0.55f + 0.45f * Mathf.Sin(Time.time * 2.6f);
                for (int i = 0; i < glow.Length; i++)
                {
                    if (glow[i] == null) continue;
                    float k = Time.time < flashUntil[i] ? 1.9f : pulse;
                    block.SetColor(EmissionColor, PadColour * k);
                    // The base colour is clamped, so a flash saturates it at full cyan while the
                    // emission goes beyond.
                    block.SetColor(BaseColor, Color.Lerp(new Color(0.20f, 0.50f, 0.55f),
                        new Color(0.45f, 1f, 1f), Mathf.Clamp01(k)));
                    glow[i].SetPropertyBlock(block);
                }
            }

            if (room == null || pads == null) return;

            UpdateMoveGhost();
            LayoutControls();

            var player = Player.PlayerController.Local;
            if (player == null) return;
            var here = room.WorldToGrid(player.transform.position);

            // A route is dropped after its 40 s budget, or when the character has stopped short of
            // the next pad. Both checks wait until routeResumeAt, so the pause between legs is not
            // mistaken for a dead move.
            if (route != null && !traveling && Time.time >= routeResumeAt
                && (Time.time > routeUntil
                    || (!player.IsMoving && route.Count > 0 && here != pads[route[0]])))
                route = null;                 // expired, or the move died en route

            int pad = PadAt(here);
            if (pad < 0)
            {
                armed = true;                // left the pad: ready for the next hop
                return;
            }
            // An unpaired last pad never fires. Riding also waits until the character has stopped
            // moving and is not sitting.
            if (!armed || traveling || player.IsMoving || player.IsSitting || (pad ^ 1) >= pads.Length) return;
            // Stepping onto a pad that is not the planned next hop abandons the route, but the
            // ride still happens.
            if (route != null && route.Count > 0 && route[0] != pad) route = null;   // off-road pad
            StartTravel(player, pad);
        }
    }
}
