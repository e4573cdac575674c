/*
 * Draws the sticky notes and photos hung on a room's walls, keeps them in step with the server,
 * and lets a player who may edit the room place, rewrite or take them down. One host object is
 * made at scene load and does all its work from Update. When the room changes, it drops the old
 * views and asks for a reload. Once the furniture has loaded, it fetches the room's rows and
 * rebuilds one quad-built object per row, then either drives placing or handles hover and click.
 * The writer and photo-picker dialogs lead into placing, where a see-through ghost follows the
 * wall under the cursor until a click sends the place call. Each successful change sets the reload
 * flag and broadcasts "notes" so other clients reload too.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using NorsaVia.Audio;
using NorsaVia.Network;
using NorsaVia.Progression;
using NorsaVia.Room;
using NorsaVia.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;

namespace NorsaVia.Furniture
{
    /// <summary>
    /// Sticky notes and wall photos that people leave on the walls of a room.
    ///
    /// The notes of the open room are read from the <c>room_notes</c> table
    /// and read again when the realtime room sends a <c>notes</c> broadcast.
    /// Placing one goes through the <c>wall_item_place</c> RPC.
    ///
    /// Unlike furniture these are not rooted on the floor grid: they are
    /// pieces of paper on a wall, sized and drawn here.
    /// </summary>
    public class StickyNotes : MonoBehaviour
    {
        /// <summary>Edge of a note, in tiles.</summary>
        public const float Size = 0.36f;

        /// <summary>Lowest and highest a note may be hung, in metres.</summary>
        const float MinHeight = 0.75f;
        /// <summary>
        /// WallUnderMouse clamps every accepted hit height into MinHeight..MaxHeight. Pointing at
        /// 2.3 m up a wall hangs the item at 1.95 m, and pointing at 0.5 m hangs it at 0.75 m.
        /// </summary>
        const float MaxHeight = 1.95f;

        /// <summary>Width and height of a wall photo.</summary>
        const float PhotoW = 0.46f;
        /// <summary>
        /// These are world sizes of the whole polaroid frame. BuildPolaroid scales the Size-wide
        /// quad by PhotoW / Size, about 1.28, and by PhotoH / Size, about 1.44, to reach them. Hit
        /// tests and overlap checks use half of each.
        /// </summary>
        const float PhotoH = 0.52f;

        /// <summary>
        /// The single component made by Boot. The static entry points OpenWriter and
        /// OpenPhotoPicker reach the instance methods through it and do nothing while it is null.
        /// </summary>
        static StickyNotes instance;

        // -------------------------------------------------------- Bootstrap --

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // The picture caches are static, so they are emptied here before any view or dialog
            // asks for a texture.
            texCache.Clear();
            texWaiting.Clear();
            if (instance != null) return;
            var go = new GameObject("StickyNotes");
            instance = go.AddComponent<StickyNotes>();
        }

        /// <summary>
        /// Count is the number of rows drawn from the last successful load, not counting a ghost
        /// being placed.
        /// </summary>
        public static StickyNotes Instance => instance;
        public bool IsPlacing => placing;
        public int Count => views.Count;

        // ---------------------------------------------------------- State --

        GameManager    game;
        RoomManager    room;
        FurniturePlacement placement;

        /// <summary>
        /// The realtime room last subscribed to. A new instance appearing gets its own handler,
        /// while the same instance is never subscribed twice.
        /// </summary>
        RealtimeRoom   hooked;
        string         roomId;
        /// <summary>
        /// Set by a room change, by a "notes" broadcast or by this client's own changes. Update
        /// turns it into a Load on the next frame when no load is running.
        /// </summary>
        bool           reloadWanted;
        /// <summary>
        /// True while a Load coroutine is waiting, so at most one request is in flight at a time.
        /// </summary>
        bool           loading;
        /// <summary>
        /// The unscaled time after which Update reloads even without a broadcast. Load pushes it 60
        /// seconds ahead each time it starts.
        /// </summary>
        float          nextReload;

        /// <summary>
        /// One entry per drawn row, rebuilt wholesale by Rebuild. Hover, click and the overlap
        /// check during placing all read it.
        /// </summary>
        readonly List<NoteView> views = new List<NoteView>();
        /// <summary>
        /// The view currently scaled up under the cursor. It is reset by Clear so a destroyed
        /// object is not rescaled.
        /// </summary>
        NoteView hover;

        // placing
        bool         placing;
        string       placeKind = "note";          // "note" or "photo"
        string       placeText;
        int          placeTint;
        bool         placeEditable;
        string       placePhotoId;                // album photo being hung (p_photo)
        /// <summary>
        /// Half extents of the item being placed, which SpotTaken compares against existing views.
        /// They default to a note and switch to the photo size in BeginPlacing.
        /// </summary>
        float        placeHalfW = Size * 0.5f, placeHalfH = Size * 0.5f;
        /// <summary>
        /// The preview object and, for a photo, its own picture material. Both are destroyed
        /// together through DestroyGhost.
        /// </summary>
        GameObject   ghost;
        Material     ghostMat;
        /// <summary>
        /// Frames to ignore a mouse-up after placing starts, so the click that closed the dialog
        /// does not also stick the item.
        /// </summary>
        int          skipFrames;

        // photo album
        AlbumRow[]   album;
        /// <summary>
        /// Index of the album photo shown by ShowPhotoPage. StartPhotoPicker resets it to 0 when a
        /// reload leaves it past the end, and Discard always resets it.
        /// </summary>
        int          albumIndex;

        // ------------------------------------------------- wall item kinds --

        /// <summary>Both live in the room_notes table.</summary>
        public static bool IsWallThing(string id) => id == "sticky_note" || id == "wall_photo";

        /// <summary>The pads of sticky notes sold in the shop.</summary>
        public static bool IsNotePad(string id) =>
            id == "note_pad_5" || id == "note_pad_10" || id == "note_pad_20";

        // =========================================================== loading ==

        void Update()
        {
            // The scene objects are looked up every frame until found, because they may appear
            // after this component boots.
            if (game == null) game = FindFirstObjectByType<GameManager>();
            if (room == null) room = FindFirstObjectByType<RoomManager>();
            if (placement == null) placement = FindFirstObjectByType<FurniturePlacement>();
            if (game == null || room == null) return;

            // The realtime room appears some time into a session; hook it when it does.
            var rt = RealtimeRoom.Instance;
            // ReferenceEquals compares the actual instance, so a replaced realtime room is hooked
            // again while the same one is hooked only once.
            if (rt != null && !ReferenceEquals(rt, hooked))
            {
                hooked = rt;
                // The handler only sets a flag, and the reload itself happens in Update on the
                // next frame that allows it.
                rt.OnBroadcast += (ev, _) => { if (ev == "notes") reloadWanted = true; };
            }

            // ---------------------------------------------- room change --
            var currentRoom = game.CurrentRoomData != null ? game.CurrentRoomData.id : null;
            // A change of room, including to or from no room, drops every view and any placement
            // in progress. It also forces an immediate reload for the new room.
            if (currentRoom != roomId)
            {
                roomId = currentRoom;
                Clear();
                CancelPlacing();
                reloadWanted = true;
            }

            // With no room open there is nothing to load, hover or place on.
            if (string.IsNullOrEmpty(roomId)) return;

            // Wait until the room's furniture has loaded.
            if (placement != null && !placement.RoomFurnitureLoaded)
                return;

            // Either trigger starts a load, but never while one is already running. A request that
            // arrives mid-load stays flagged and runs once loading clears.
            if ((reloadWanted || Time.unscaledTime > nextReload) && !loading)
                StartCoroutine(Load(roomId));

            // Computed once and shared by both branches. The ghost hides and hover is suppressed
            // while the pointer is over UI.
            var overUi = TouchInput.OverUI(Input.mousePosition);

            // While placing, hover and note opening are skipped entirely.
            if (placing) { UpdatePlacing(overUi); return; }
            UpdateHoverAndClick(overUi);
        }

        IEnumerator Load(string forRoom)
        {
            // The flag is cleared before the request goes out, so a broadcast arriving during the
            // fetch sets it again and causes one more load afterwards.
            loading = true;
            reloadWanted = false;
            // A slow backstop; the broadcast is what normally tells us.
            nextReload = Time.unscaledTime + 60f;

            // Without a configured client nothing is fetched. The 60-second backstop still brings
            // Update back here later.
            var client = SupabaseClient.Instance;
            if (client == null || !client.IsConfigured) { loading = false; yield break; }

            bool done = false;
            // Asks for at most 100 rows of this room, oldest first, so later notes are drawn after
            // earlier ones.
            string url = client.SupabaseUrl + "/rest/v1/room_notes?room_id=eq." + Uri.EscapeDataString(forRoom)
                       + "&select=*&order=created_at.asc&limit=100";
            client.GetRaw(url,
                json =>
                {
                    done = true;
                    // The answer belongs to the room asked about. If the player has since moved
                    // on, the views of the new room are left alone.
                    if (forRoom != roomId) return;        // moved on while we waited
                    NoteList list = null;
                    // JsonUtility cannot read a top-level array, so the array is wrapped as the
                    // items field of NoteList. An empty answer becomes an empty array.
                    try { list = JsonUtility.FromJson<NoteList>("{\"items\":" + (string.IsNullOrEmpty(json) ? "[]" : json) + "}"); }
                    catch (Exception) { }
                    // A parse failure leaves list null and rebuilds with no rows, which clears the
                    // wall rather than keeping the previous views.
                    Rebuild(list?.items ?? Array.Empty<NoteRow>());
                },
                _ => done = true);

            // Waits at most 8 seconds before freeing the loading flag. An answer that comes later
            // still runs the callback above and can still rebuild.
            float give = Time.unscaledTime + 8f;
            while (!done && Time.unscaledTime < give) yield return null;
            loading = false;
        }

        // ============================================================ views ==

        void Clear()
        {
            // Each view owns copies of the quad mesh and, for photos, a picture material, and both
            // are destroyed here along with its object.
            foreach (var v in views)
            {
                if (v.go != null) { DestroyMeshes(v.go); Destroy(v.go); }
                if (v.picMat != null) Destroy(v.picMat);
            }
            views.Clear();
            hover = null;
        }

        void Rebuild(NoteRow[] rows)
        {
            Clear();

            foreach (var row in rows)
            {
                // Rows without an id are skipped, since Tilt, opening and every RPC key on it.
                if (row == null || string.IsNullOrEmpty(row.id)) continue;
                // A row is drawn only where its cell still has a wall or a cliff edge on that
                // side. Rows for a side that has become open floor are silently left out.
                if (!room.HasWall(row.cell_x, row.cell_y, (RoomManager.WallSide)row.side)
                    && !room.HasCliff(row.cell_x, row.cell_y, (RoomManager.WallSide)row.side))
                    continue; // the wall is gone (room layout changed).

                var v = new NoteView { row = row };
                WallPoint(row.side, row.cell_x, row.cell_y, row.along, row.height,
                          out var centre, out var normal, out var alongDir);
                v.centre = centre; v.normal = normal; v.alongDir = alongDir;

                // Any kind other than "photo", including an empty one, is drawn as a note.
                if (row.kind == "photo")
                {
                    v.halfW = PhotoW * 0.5f; v.halfH = PhotoH * 0.5f;
                    Texture2D cached = null;
                    // A cached picture is drawn at once. Otherwise the photo starts with its
                    // tinted placeholder and the download fills it in.
                    bool wasCached = !string.IsNullOrEmpty(row.image_url) && texCache.TryGetValue(row.image_url, out cached);
                    v.go = BuildPolaroid(row.body, 1f, wasCached ? cached : null, out v.pic, out v.picMat);
                    // v.pic uses Unity's destroyed-object check, so a picture that arrives after a
                    // later Rebuild destroyed this view is dropped.
                    if (!wasCached && !string.IsNullOrEmpty(row.image_url))
                        GetTexture(row.image_url, tx => { if (tx != null && v.pic != null) ApplyPicture(v.pic, v.picMat, tx, 1f); });
                }
                else
                {
                    // Both notes and photos get their lean from the rotation below, which uses the
                    // same Tilt value.
                    v.go = BuildNote(row.body, row.tint, Tilt(row.id), 1f);
                }
                // LookRotation(-normal) turns the quad to face out of the wall. The extra roll
                // about the viewing axis is the note's lean.
                v.go.transform.SetPositionAndRotation(centre,
                    Quaternion.LookRotation(-normal, Vector3.up) * Quaternion.Euler(0f, 0f, Tilt(row.id)));
                views.Add(v);
            }
        }

        /// <summary>A little lean, so a wall of notes does not look ruled out. Stable for a given note.</summary>
        static float Tilt(string id)
        {
            unchecked
            {
                // Hashes the id into a lean between -5 and 5 degrees, so the same note leans the
                // same way on every client. For id "a": h = 17 * 31 + 97 = 624, and 624 % 1000 /
                // 1000 * 10 - 5 = 1.24 degrees.
                int h = 17;
                foreach (char c in id ?? "") h = h * 31 + c;
                return ((h & 0x7fffffff) % 1000) / 1000f * 10f - 5f;   // -5..5 degrees
            }
        }

        /// <summary>
        /// The world position, the wall normal and the along-wall direction
        /// for a spot on a wall. The centre comes from
        /// <see cref="FurnitureFootprintMath.WallItemCenterWorld"/>, so a note
        /// sits on the wall like other wall items.
        /// </summary>
        void WallPoint(int side, int cx, int cy, float along, float height,
                       out Vector3 centre, out Vector3 normal, out Vector3 alongDir)
        {
            float cs = room.CellSize;
            // Asks for the centre of a one-cell wall item on this side. Only the x and z of the
            // result are used.
            FurnitureFootprintMath.WallItemCenterWorld(cx, cy, 1, side, cs, 0.012, out double tx, out double tz);
            // Heights are measured from the floor of the cell, so a note stays at the same height
            // above a raised tile.
            float floorY = room.GridToWorld(cx, cy).y;

            // Side 0 faces +z and runs along x; side 1 faces -x and runs along z.
            if (side == 0)
            {
                normal = new Vector3(0f, 0f, 1f);
                alongDir = new Vector3(1f, 0f, 0f);
            }
            else
            {
                normal = new Vector3(-1f, 0f, 0f);
                alongDir = new Vector3(0f, 0f, 1f);
            }

            // along is in cells, so it is scaled by the cell size. With a cell size of 1, along
            // 0.25 on side 0 moves the centre 0.25 m towards +x from the cell's wall centre.
            centre = new Vector3((float)tx, floorY + height, (float)tz)
                   + alongDir * (along * cs);
        }

        // ----------------------------------------------------------- meshes --

        static Material paperMat;
        static Mesh paperMesh;

        static void EnsureAssets()
        {
            if (paperMat == null)
            {
                // One material is shared by every quad except photo pictures. Colour comes from
                // each quad's vertex colours, which the Sprites/Default shader multiplies in.
                paperMat = new Material(Shader.Find("Sprites/Default")) { name = "StickyNotePaper" };
            }
            if (paperMesh == null)
            {
                float h = Size * 0.5f;
                paperMesh = new Mesh { name = "StickyNoteQuad" };
                // A square of edge Size centred on the origin, so a quad at scale 1 is exactly one
                // note.
                paperMesh.vertices = new[]
                {
                    new Vector3(-h, -h, 0f), new Vector3(h, -h, 0f), new Vector3(h, h, 0f), new Vector3(-h, h, 0f),
                };
                paperMesh.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) };
                // Each triangle is listed in both windings, so the quad is visible from either
                // side of the wall.
                paperMesh.triangles = new[] { 0, 2, 1, 0, 3, 2, 0, 1, 2, 0, 2, 3 };
                paperMesh.RecalculateBounds();
            }
        }

        /// <summary>
        /// A photo the way a wall photo is drawn: a cream polaroid frame, a
        /// picture, and a caption along the bottom. Same Sprites/Default
        /// material as every other bit of paper here.
        /// </summary>
        static GameObject BuildPolaroid(string caption, float alpha, Texture tex,
                                        out Renderer pic, out Material picMat)
        {
            EnsureAssets();

            var root = new GameObject("WallPhoto");

            // Frame: a touch larger than the picture, warm cream.
            var frameColour = new Color(0.92f, 0.91f, 0.87f, alpha);
            // The frame quad is the shared Size-wide quad stretched to PhotoW by PhotoH.
            AddQuad(root.transform, "Frame", frameColour, Vector3.zero,
                    new Vector3(PhotoW / Size, PhotoH / Size, 1f), order: 0);

            // The picture, in the upper part of the frame.
            picMat = new Material(Shader.Find("Sprites/Default")) { name = "WallPhotoPicture" };
            // The picture quad has its own material so it can carry a texture, and it is slightly
            // in front of the frame (negative local z) so the two do not fight. Its dark blue
            // colour shows until a texture arrives.
            pic = AddQuad(root.transform, "Picture", new Color(0.13f, 0.20f, 0.38f, alpha),
                          new Vector3(0f, 0.08f, -0.001f),
                          new Vector3(0.40f / Size, 0.30f / Size, 1f), order: 1, material: picMat);
            // The ghost passes the texture in straight from the picker, while drawn views pass one
            // only when the cache already holds it.
            if (tex != null) ApplyPicture(pic, picMat, tex, alpha);

            // The caption, on the strip under the picture.
            var capGo = new GameObject("Caption");
            capGo.transform.SetParent(root.transform, false);
            // Sits on the strip below the picture, in front of both quads, with a higher sorting
            // order than either.
            capGo.transform.localPosition = new Vector3(0f, -0.165f, -0.002f);
            var tmp = capGo.AddComponent<TextMeshPro>();
            tmp.richText = false;
            tmp.sortingOrder = 2;
            tmp.fontStyle = FontStyles.Bold;
            tmp.text = caption ?? "";
            tmp.color = new Color(Ink.r, Ink.g, Ink.b, alpha);
            tmp.alignment = TextAlignmentOptions.Center;
            // Captions stay on one line and end in an ellipsis when too long, shrinking no smaller
            // than font size 0.30 first.
            tmp.textWrappingMode = TextWrappingModes.NoWrap;
            tmp.overflowMode = TextOverflowModes.Ellipsis;
            tmp.enableAutoSizing = true;
            tmp.fontSizeMin = 0.30f;
            tmp.fontSizeMax = 0.60f;
            // Slightly narrower than the 0.40 picture above it.
            tmp.rectTransform.sizeDelta = new Vector2(0.4048f, 0.15f);

            return root;
        }

        /// <summary>
        /// Put a picture on an already-built photo. Tints the mesh back to
        /// plain white first, because the quad is *tinted* while it waits for
        /// its download and a picture inherits that colour.
        /// </summary>
        static void ApplyPicture(Renderer pic, Material mat, Texture tex, float alpha)
        {
            // The colour is reset along with the texture because the picture quad's vertex colours
            // still hold the placeholder blue, which would otherwise darken the image.
            if (mat != null) mat.mainTexture = tex;
            SetQuadColour(pic, new Color(1f, 1f, 1f, alpha));
        }

        static void SetQuadColour(Renderer r, Color colour)
        {
            // A missing renderer or mesh is ignored, which keeps a late download harmless.
            var filter = r != null ? r.GetComponent<MeshFilter>() : null;
            if (filter == null || filter.sharedMesh == null) return;
            // Each quad owns its mesh (see AddQuad), so this does not reach
            // into any other quad.
            var lin = colour.linear; lin.a = colour.a;
            // Writes the colour the same way AddQuad does: converted to linear with the original
            // alpha kept.
            filter.sharedMesh.colors = new[] { lin, lin, lin, lin };
        }

        static GameObject BuildNote(string text, int tint, float tilt, float alpha)
        {
            EnsureAssets();

            var root = new GameObject("StickyNote");

            // An out-of-range tint from the server is clamped to the first or last paper colour
            // instead of failing.
            var c = Paper[Mathf.Clamp(tint, 0, Paper.Length - 1)];
            // Paper is drawn 14% darker than its swatch. Butter's red of 0.98 becomes about 0.84.
            c = new Color(c.r * 0.86f, c.g * 0.86f, c.b * 0.86f, alpha);

            // The paper, and a darker glue strip along the top.
            AddQuad(root.transform, "Paper", c, Vector3.zero, Vector3.one, 0);
            // The glue strip darkens the paper colour by 14% again, so butter's red goes from
            // about 0.84 to about 0.72. It sits across the top 18% of the note.
            AddQuad(root.transform, "Glue", new Color(c.r * 0.86f, c.g * 0.86f, c.b * 0.86f, alpha),
                    new Vector3(0f, Size * 0.41f, -0.001f), new Vector3(1f, 0.18f, 1f), 1);

            var capGo = new GameObject("Text");
            capGo.transform.SetParent(root.transform, false);
            capGo.transform.localPosition = new Vector3(0f, -Size * 0.06f, -0.002f);

            var tmp = capGo.AddComponent<TextMeshPro>();
            tmp.richText = false;
            tmp.sortingOrder = 2;
            tmp.fontStyle = FontStyles.Bold;
            tmp.text = text ?? "";
            tmp.color = new Color(Ink.r, Ink.g, Ink.b, alpha);
            tmp.alignment = TextAlignmentOptions.Center;
            tmp.textWrappingMode = TextWrappingModes.Normal;
            tmp.overflowMode = TextOverflowModes.Ellipsis;
            tmp.enableAutoSizing = true;
            tmp.fontSizeMin = 0.26f;
            tmp.fontSizeMax = 0.75f;
            // The text area is inset to 86% by 70% of the note. It wraps and shrinks down to size
            // 0.26 before cutting off with an ellipsis.
            tmp.rectTransform.sizeDelta = new Vector2(0.86f * Size, 0.7f * Size);

            return root;
        }

        /// <summary>
        /// A flat quad in its own colour. Every quad owns its mesh, because a
        /// shared mesh would give them all one colour.
        /// </summary>
        static MeshRenderer AddQuad(Transform parent, string name, Color colour,
                                    Vector3 localPos, Vector3 localScale, int order,
                                    Material material = null)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            go.transform.localScale = localScale;

            // The shared quad is assigned first and then swapped for a private copy below. The
            // copy is what DestroyMeshes later frees.
            go.AddComponent<MeshFilter>().sharedMesh = paperMesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = material != null ? material : paperMat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mr.sortingOrder = order;

            // A copy of the quad mesh, with the colour in its vertices.
            var mesh = Instantiate(paperMesh);
            // Colour goes into the copy's vertex colours, so many quads can share one material and
            // still differ in colour.
            var colours = new Color[4];
            var lin = colour.linear; lin.a = colour.a;
            for (int i = 0; i < 4; i++) colours[i] = lin;
            mesh.colors = colours;
            go.GetComponent<MeshFilter>().sharedMesh = mesh;
            return mr;
        }

        // ------------------------------------------------------- pictures --

        /// <summary>Downloaded pictures by URL, and the callbacks waiting on a download in flight.</summary>
        static readonly Dictionary<string, Texture2D> texCache = new Dictionary<string, Texture2D>();
        static readonly Dictionary<string, List<Action<Texture2D>>> texWaiting = new Dictionary<string, List<Action<Texture2D>>>();

        void GetTexture(string url, Action<Texture2D> done)
        {
            // No URL answers null at once, without any download or cache entry.
            if (string.IsNullOrEmpty(url)) { done?.Invoke(null); return; }
            if (texCache.TryGetValue(url, out var cached)) { done?.Invoke(cached); return; }

            // A download for this URL is already running, so the callback just joins its waiters
            // instead of starting a second request.
            if (texWaiting.TryGetValue(url, out var waiters)) { waiters.Add(done); return; }
            // The waiter list is created before the coroutine starts, so a second call in the same
            // frame joins it.
            texWaiting[url] = new List<Action<Texture2D>> { done };
            StartCoroutine(DownloadTexture(url));
        }

        IEnumerator DownloadTexture(string url)
        {
            Texture2D tex = null;
            using (var req = UnityWebRequestTexture.GetTexture(url))
            {
                // A request that gets no answer within 45 seconds fails, and its waiters then get
                // null.
                req.timeout = 45;
                yield return req.SendWebRequest();
                if (req.result == UnityWebRequest.Result.Success)
                {
                    tex = DownloadHandlerTexture.GetContent(req);
                    // Clamping stops the picture's edge pixels from repeating across the opposite
                    // side when sampled at its borders.
                    if (tex != null) tex.wrapMode = TextureWrapMode.Clamp;
                }
            }

            // Only successes are cached, so a failed URL is tried again the next time anything
            // asks for it.
            if (tex != null) texCache[url] = tex;
            // The list is removed before the callbacks run, so a callback that asks for the same
            // URL again starts fresh.
            if (texWaiting.TryGetValue(url, out var waiters))
            {
                texWaiting.Remove(url);
                foreach (var cb in waiters) cb?.Invoke(tex);
            }
        }

        // ------------------------------------------------------- hit tests --

        bool RayHitsNote(Ray ray, NoteView v, out float dist)
        {
            dist = 0f;
            // Ray-plane intersection with the wall plane through the item's centre. A ray almost
            // parallel to the wall (within 1e-4) cannot hit it.
            float denom = Vector3.Dot(v.normal, ray.direction);
            if (Mathf.Abs(denom) < 1e-4f) return false;          // looking along the wall
            // Signed distance along the ray to the plane. A negative value means the wall is
            // behind the camera.
            dist = Vector3.Dot(v.centre - ray.origin, v.normal) / denom;
            if (dist < 0f) return false;

            // The hit point is expressed relative to the centre along the wall and straight up.
            // That matches the wall's axes because walls are vertical, but the item's small tilt
            // is not taken into account.
            var hit = ray.GetPoint(dist) - v.centre;
            float along = Vector3.Dot(hit, v.alongDir);
            float up    = hit.y;
            return Mathf.Abs(along) <= v.halfW && Mathf.Abs(up) <= v.halfH;
        }

        // ------------------------------------------------------- hover/open --

        void UpdateHoverAndClick(bool overUi)
        {
            var cam = Camera.main;
            if (cam == null || views.Count == 0) return;

            NoteView nowHover = null;
            // Hover is off over UI and while the furniture tool is holding a ghost, so notes do
            // not react under a furniture drag.
            if (!overUi && (placement == null || !placement.HasGhost))
            {
                var ray = cam.ScreenPointToRay(Input.mousePosition);
                float nearest = float.MaxValue;
                foreach (var v in views)
                {
                    if (RayHitsNote(ray, v, out float d) && d < nearest) { nearest = d; nowHover = v; }
                }
            }

            // The previous item returns to scale 1 and the new one grows by 12%. This happens only
            // when the hovered item changes.
            if (!ReferenceEquals(nowHover, hover))
            {
                if (hover != null && hover.go != null) hover.go.transform.localScale = Vector3.one;
                hover = nowHover;
                if (hover != null && hover.go != null) hover.go.transform.localScale = Vector3.one * 1.12f;
            }

            if (nowHover != null && Input.GetMouseButtonUp(0))
            {
                // A camera drag ends on mouse-up too; that is not a click.
                var iso = cam.GetComponent<IsometricCamera>();
                // Without an isometric camera every mouse-up over a note counts as a click.
                if (iso == null || iso.IsPointerClickCandidate(Input.mousePosition))
                    OpenNote(nowHover.row);
            }
        }

        /// <summary>
        /// True only where the furniture tool reports the player may edit this room. Placing
        /// requires it, and here it grants rewriting and taking down any note.
        /// </summary>
        bool CanEdit => placement != null && placement.CanEditRoom;

        /// <summary>Who a note is from.</summary>
        static string WhoWrote(NoteRow row, bool mine, string verb) =>
            mine ? verb + " by you" : verb + " by " + (string.IsNullOrEmpty(row.author_name) ? "a guest" : row.author_name);

        void OpenNote(NoteRow row)
        {
            if (row.kind == "photo") { OpenPhoto(row); return; }

            var client = SupabaseClient.Instance;
            // A note is the player's own when its author id matches the signed-in user. With no
            // client nothing is treated as theirs.
            bool mine = client != null && row.author_id == client.UserId;
            bool cleaning = CanEdit;
            // Anyone may rewrite a note left open to visitors. Taking it down still needs
            // authorship or edit rights.
            bool canWrite = mine || cleaning || row.editable;
            bool canTakeDown = mine || cleaning;

            // The footnote joins the author, how long ago, the last editor and whether it is open.
            // Parts with nothing to say are left out.
            string footnote = WhoWrote(row, mine, "Written") + " · " + Ago(row.created_at);
            if (!string.IsNullOrEmpty(row.edited_by)) footnote += " · last changed by " + row.edited_by;
            if (row.editable) footnote += " · visitors can write on it";

            // The dialog is widened to fit the three buttons shown to those who may take the note
            // down.
            var spec = new MiniDialog.Spec { title = "Note", body = row.body, footnote = footnote, width = canTakeDown ? 470f : 340f };
            if (canTakeDown)
            {
                spec.buttons.Add(new MiniDialog.Button
                {
                    label = "Take down",
                    onClick = (_, __) => { TakeDown(row); return false; },
                });
                // Whoever may take it down can also open or close it to visitors.
                bool open = row.editable;
                // open is captured when the dialog is built, so the button always sends the
                // opposite of the state it showed.
                spec.buttons.Add(new MiniDialog.Button
                {
                    label = open ? "Make read-only" : "Let visitors write",
                    onClick = (_, __) => { SetEditable(row, !open); return false; },
                });
            }
            if (canWrite)
                spec.buttons.Add(new MiniDialog.Button { label = "Write on it", primary = true, onClick = (_, __) => { OpenNoteEditor(row); return true; } });

            MiniDialog.Show(spec);
        }

        /// <summary>
        /// Write on a note, starting from what it says now.
        /// </summary>
        void OpenNoteEditor(NoteRow row)
        {
            var spec = new MiniDialog.Spec
            {
                title = "Write on the note",
                inputPlaceholder = "Your note…",
                inputText = row.body,                       // what is there now, to add to or replace
                inputMax = 140,
            };

            // Guards against a second Save while the first is waiting. It is cleared by both the
            // success and failure callbacks.
            bool sending = false;
            spec.buttons.Add(new MiniDialog.Button { label = "Cancel" });
            spec.buttons.Add(new MiniDialog.Button { label = "Save", primary = true, onClick = (text, _) =>
            {
                if (sending) return true;
                // Empty text and angle brackets are refused before anything is sent, and the
                // editor stays open for another try.
                if (string.IsNullOrWhiteSpace(text)) { MiniDialog.ShowError("Write something first."); return true; }
                if (text.IndexOfAny(new[] { '<', '>' }) >= 0) { MiniDialog.ShowError("Please leave out the < and > signs."); return true; }

                var client = SupabaseClient.Instance;
                if (client == null) return true;
                sending = true;

                // The id goes in as it is and the text through EscapeJson. A reply of ok closes
                // the editor, reloads and broadcasts.
                client.PostJson(client.SupabaseUrl + "/rest/v1/rpc/wall_note_write",
                    "{\"p_id\":\"" + row.id + "\",\"p_body\":\"" + SupabaseClient.EscapeJson(text) + "\"}",
                    json =>
                    {
                        sending = false;
                        var res = ParseResult(json);
                        if (res != null && res.ok)
                        {
                            MiniDialog.CloseCurrent();
                            // A rewrite does not change the inventory, so only the notes are
                            // reloaded.
                            Changed(inventoryToo: false);
                            AchievementStore.Poke();
                        }
                        else MiniDialog.ShowError(res != null && !string.IsNullOrEmpty(res.error)
                            ? res.error : "That did not work. Try again in a moment.");
                    },
                    _ => { sending = false; MiniDialog.ShowError("That did not work. Try again in a moment."); });
                return true;      // the dialog stays open until the server answers
            }});

            MiniDialog.Show(spec);
        }

        void OpenPhoto(NoteRow row)
        {
            var client = SupabaseClient.Instance;
            bool mine = client != null && row.author_id == client.UserId;

            // Only an already-downloaded picture is shown. A photo whose download has not finished
            // opens without one.
            texCache.TryGetValue(row.image_url ?? "", out var tex);
            var spec = new MiniDialog.Spec
            {
                title = "Photo",
                body = row.body,
                picture = tex,
                footnote = WhoWrote(row, mine, "Hung up") + " · " + Ago(row.created_at),
            };
            if (mine || CanEdit)
                spec.buttons.Add(new MiniDialog.Button { label = "Take down", onClick = (_, __) => { TakeDown(row); return false; } });
            spec.buttons.Add(new MiniDialog.Button { label = "Close", primary = true });

            MiniDialog.Show(spec);
        }

        /// <summary>How long ago a timestamp was, in words.</summary>
        static string Ago(string iso)
        {
            // Timestamps are read as UTC. Anything unparseable gives an empty string rather than a
            // wrong age.
            if (!DateTime.TryParse(iso, null, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var when))
                return "";
            var span = DateTime.UtcNow - when;
            // Thresholds run from short to long. 90 minutes gives "an hour ago", 5 hours gives "5
            // hours ago" and 50 hours gives "2 days ago".
            if (span.TotalMinutes < 2) return "just now";
            if (span.TotalHours < 1) return ((int)span.TotalMinutes) + " minutes ago";
            if (span.TotalHours < 2) return "an hour ago";
            if (span.TotalDays < 1)  return ((int)span.TotalHours) + " hours ago";
            if (span.TotalDays < 2)  return "yesterday";
            return ((int)span.TotalDays) + " days ago";
        }

        static RpcResult ParseResult(string json)
        {
            // Malformed JSON gives null, which every caller treats as a failure with the generic
            // message.
            try { return JsonUtility.FromJson<RpcResult>(json); }
            catch (Exception) { return null; }
        }

        void Changed(bool inventoryToo)
        {
            reloadWanted = true;
            // The local reload is flagged directly, because the broadcast is for other clients in
            // the room.
            RealtimeRoom.Instance?.Broadcast("notes", "{}");
            // Placing and taking down move an item between wall and inventory, so those two also
            // resync the inventory.
            if (inventoryToo) TradeManager.Instance?.ResyncInventory();
        }

        void TakeDown(NoteRow row)
        {
            var client = SupabaseClient.Instance;
            if (client == null) return;
            // This RPC answers a bare JSON boolean, so success is the trimmed text "true". Any
            // other reply counts as a refusal.
            client.PostJson(client.SupabaseUrl + "/rest/v1/rpc/wall_item_remove",
                "{\"p_id\":\"" + row.id + "\"}",
                json =>
                {
                    // The item goes back into the inventory when it comes down.
                    if ((json ?? "").Trim() == "true") Changed(inventoryToo: true);
                    else Toast("Sticky notes", "That could not be taken down.");
                },
                _ => Toast("Sticky notes", "That did not work. Try again in a moment."));
        }

        void SetEditable(NoteRow row, bool editable)
        {
            var client = SupabaseClient.Instance;
            if (client == null) return;
            // p_editable is sent as a JSON boolean literal, and success again is the bare reply
            // "true".
            client.PostJson(client.SupabaseUrl + "/rest/v1/rpc/wall_note_set_editable",
                "{\"p_id\":\"" + row.id + "\",\"p_editable\":" + (editable ? "true" : "false") + "}",
                json =>
                {
                    if ((json ?? "").Trim() == "true")
                    {
                        Changed(inventoryToo: false);
                        Toast("Sticky notes", editable ? "Visitors can write on this note now." : "This note is read-only now.");
                    }
                    else Toast("Sticky notes", "That did not work. Try again in a moment.");
                },
                _ => Toast("Sticky notes", "That did not work. Try again in a moment."));
        }

        // ========================================================= writing ==

        /// <summary>Opens the note writer, unless the player is a guest.</summary>
        public static void OpenWriter()
        {
            // Guests are turned away by GuestGate before anything else is checked.
            if (GuestGate.Block("leave notes")) return;
            if (instance == null) return;
            instance.StartWriter();
        }

        public static void OpenPhotoPicker()
        {
            if (GuestGate.Block("hang up photos")) return;
            if (instance == null) return;
            instance.StartPhotoPicker();
        }

        bool CheckCanStick(string what)
        {
            var client = SupabaseClient.Instance;
            // Placing needs a configured client and an open room. StartPhotoPicker relies on this
            // check to use the client without testing it again.
            if (client == null || !client.IsConfigured || string.IsNullOrEmpty(roomId))
            { Toast("Sticky notes", "This needs a connection to the cafe."); return false; }

            // Players without edit rights get an explanation instead of the writer or picker, and
            // nothing further happens.
            if (!CanEdit)
            {
                var spec = new MiniDialog.Spec
                {
                    title = what == "photos" ? "Photos" : "Sticky notes",
                    body = what == "photos"
                        ? "You can hang photos on the walls of your own room."
                        : "You can stick notes on the walls of your own room. Visitors can write on notes you leave open for them.",
                };
                spec.buttons.Add(new MiniDialog.Button { label = "OK", primary = true });
                MiniDialog.Show(spec);
                return false;
            }
            return true;
        }

        void StartWriter()
        {
            if (!CheckCanStick("notes")) return;

            var inv = InventoryManager.Instance;
            // At least one sticky_note must be in the inventory, since placing a note uses one up.
            // The shop offer shows otherwise.
            if (inv == null || inv.GetCount("sticky_note") <= 0)
            {
                var spec = new MiniDialog.Spec
                {
                    title = "Sticky notes",
                    body = "You have no sticky notes left. The shop sells pads of 5, 10 and 20.",
                };
                spec.buttons.Add(new MiniDialog.Button
                {
                    label = "Open shop",
                    // Opens the shop already searching for the pads.
                    onClick = (_, __) => { FindFirstObjectByType<NorsaVia.UI.BeanShopUI>()?.OpenWithSearch("Sticky"); return false; }
                });
                spec.buttons.Add(new MiniDialog.Button { label = "OK", primary = true });
                MiniDialog.Show(spec);
                return;
            }

            ShowWriter();
        }

        void ShowWriter()
        {
            // The last colour and open setting are remembered in PlayerPrefs and offered again the
            // next time.
            var spec = new MiniDialog.Spec
            {
                title = "Leave a note",
                body = "Write a short note, pick a colour, then click a wall to stick it there.",
                inputPlaceholder = "Your note…",
                inputMax = 90,
                swatches = Paper,
                swatch = PlayerPrefs.GetInt("note_tint", 0),
                toggleLabel = "Visitors can write on this note",
                toggleOn = PlayerPrefs.GetInt("note_open", 0) == 1,
            };
            spec.buttons.Add(new MiniDialog.Button
            {
                label = "Stick it on a wall", primary = true,
                onClick = (text, tint) =>
                {
                    if (string.IsNullOrWhiteSpace(text)) { MiniDialog.ShowError("Write something first."); return true; }
                    if (text.IndexOfAny(new[] { '<', '>' }) >= 0) { MiniDialog.ShowError("Please leave out the < and > signs."); return true; }
                    // The toggle is read from MiniDialog when the button is pressed, not from the
                    // callback's arguments.
                    bool open = MiniDialog.ToggleValue;
                    PlayerPrefs.SetInt("note_tint", tint);
                    PlayerPrefs.SetInt("note_open", open ? 1 : 0);
                    BeginPlacing("note", text, tint, open, null, null);
                    // Returning false closes the writer so the player can click a wall.
                    return false;
                }
            });
            MiniDialog.Show(spec);
        }

        /// <summary>
        /// Pick a photo out of the player's own album.
        /// </summary>
        void StartPhotoPicker()
        {
            if (!CheckCanStick("photos")) return;

            var client = SupabaseClient.Instance;
            // Fetches only the signed-in player's album, newest first.
            client.GetRaw(client.SupabaseUrl + "/rest/v1/photo_album?owner_id=eq." + Uri.EscapeDataString(client.UserId ?? "")
                          + "&select=*&order=created_at.desc",
                json =>
                {
                    AlbumList list = null;
                    // The same array-wrapping as Load. Bad JSON or an empty answer both end in the
                    // empty-album message.
                    try { list = JsonUtility.FromJson<AlbumList>("{\"items\":" + (string.IsNullOrEmpty(json) ? "[]" : json) + "}"); }
                    catch (Exception) { }
                    album = list?.items ?? Array.Empty<AlbumRow>();
                    // The album may have shrunk since the last look, so an index past the end
                    // starts over at the first photo.
                    if (albumIndex >= album.Length) albumIndex = 0;

                    if (album.Length == 0)
                    {
                        var empty = new MiniDialog.Spec
                        {
                            title = "Photos",
                            body = "No photos yet. Take one with the Photo button on the left and press 'Keep for my wall'.",
                        };
                        empty.buttons.Add(new MiniDialog.Button { label = "OK", primary = true });
                        MiniDialog.Show(empty);
                        return;
                    }
                    ShowPhotoPage();
                },
                _ => Toast("Photos", "That did not work. Try again in a moment."));
        }

        /// <summary>One photo from the album at a time, because there is only one dialog.</summary>
        void ShowPhotoPage()
        {
            if (album == null || album.Length == 0) return;
            var photo = album[albumIndex];
            // The index and row are captured, because the texture callback may run after the
            // player has paged on or reloaded the album.
            int shown = albumIndex;

            GetTexture(photo.url, tex =>
            {
                // Only the page still current when its picture arrives is shown. An older download
                // finishing late does not replace a newer page.
                if (album == null || shown >= album.Length || !ReferenceEquals(album[shown], photo)) return;   // paged on while it downloaded

                var spec = new MiniDialog.Spec
                {
                    title = "Your photos (" + (shown + 1) + " of " + album.Length + ")",
                    body = tex == null ? "The picture could not be loaded." : null,
                    footnote = string.IsNullOrEmpty(photo.caption) ? null : photo.caption,
                    picture = tex,
                    width = 380f,
                };
                if (album.Length > 1)
                    spec.buttons.Add(new MiniDialog.Button { label = "Next", onClick = (_, __) =>
                    {
                        // Wraps to the first photo after the last. With 3 photos, Next on the
                        // third shows the first.
                        albumIndex = (shown + 1) % album.Length;
                        ShowPhotoPage();
                        return true;
                    }});
                spec.buttons.Add(new MiniDialog.Button { label = "Throw away", onClick = (_, __) => { Discard(photo); return false; } });
                // The downloaded texture is handed to the ghost directly, and a missing caption
                // becomes an empty string.
                spec.buttons.Add(new MiniDialog.Button { label = "Hang it up", primary = true, onClick = (_, __) => { BeginPlacing("photo", photo.caption ?? "", 0, false, photo.id, tex); return false; } });

                MiniDialog.Show(spec);
            });
        }

        void Discard(AlbumRow photo)
        {
            var client = SupabaseClient.Instance;
            if (client == null) return;
            client.PostJson(client.SupabaseUrl + "/rest/v1/rpc/photo_discard",
                "{\"p_photo\":\"" + photo.id + "\"}",
                json =>
                {
                    // The inventory is resynced and the picker reopens at the first photo whether
                    // or not the discard went through. A refusal also shows a toast.
                    TradeManager.Instance?.ResyncInventory();
                    albumIndex = 0;
                    if ((json ?? "").Trim() != "true") Toast("Photos", "That photo could not be thrown away.");
                    StartPhotoPicker();
                },
                _ => Toast("Photos", "That did not work. Try again in a moment."));
        }

        // ----------------------------------------------------- placing ------

        /// <summary>
        /// A see-through ghost follows the cursor along the walls until the
        /// player clicks one.
        /// </summary>
        void BeginPlacing(string kind, string text, int tint, bool editable, string photoId, Texture picture)
        {
            // A previous ghost is destroyed first, so at most one placement exists at a time.
            CancelPlacing();

            placing = true;
            placeKind = kind;
            placeText = text;
            placeTint = tint;
            placeEditable = editable;
            placePhotoId = photoId;
            // Three frames pass before a mouse-up can place anything. See UpdatePlacing.
            skipFrames = 3;

            if (kind == "photo")
            {
                placeHalfW = PhotoW * 0.5f; placeHalfH = PhotoH * 0.5f;
                // The ghost is drawn at 75% opacity with no lean. For a photo its picture material
                // is kept to destroy later.
                ghost = BuildPolaroid(text, 0.75f, picture, out _, out ghostMat);
            }
            else
            {
                placeHalfW = placeHalfH = Size * 0.5f;
                ghost = BuildNote(text, tint, 0f, 0.75f);
            }
            ghost.name = "WallItemGhost";
            // The ghost stays hidden until UpdatePlacing finds a wall under the cursor.
            ghost.SetActive(false);

            Toast(kind == "photo" ? "Photos" : "Sticky notes",
                  (PhoneLayout.TouchPhone ? "Tap a wall to " : "Click a wall to ")
                  + (kind == "photo" ? "hang your photo" : "stick your note")
                  + (PhoneLayout.TouchPhone ? "." : ". Esc cancels."));
        }

        void CancelPlacing()
        {
            placing = false;
            DestroyGhost(ghost, ghostMat);
            ghost = null;
            ghostMat = null;
        }

        /// <summary>
        /// Frees the ghost's mesh copies and picture material together with the object.
        /// </summary>
        static void DestroyGhost(GameObject g, Material m)
        {
            if (g != null) { DestroyMeshes(g); Destroy(g); }
            if (m != null) Destroy(m);
        }

        /// <summary>Each quad owns a copy of the quad mesh (see AddQuad); those go with it.</summary>
        static void DestroyMeshes(GameObject g)
        {
            foreach (var f in g.GetComponentsInChildren<MeshFilter>(true))
                if (f.sharedMesh != null && f.sharedMesh != paperMesh) Destroy(f.sharedMesh);
        }

        /// <summary>
        /// The wall under the mouse, and where on it. Checks every wall and
        /// keeps the nearest hit.
        /// </summary>
        bool WallUnderMouse(Ray ray, out int side, out int cx, out int cy, out float along, out float height)
        {
            side = 0; cx = 0; cy = 0; along = 0f; height = 0f;
            float cs = room.CellSize;
            float nearest = float.MaxValue;
            bool found = false;

            // Every cell of the grid, and the ring just outside it.
            for (int x = -1; x < 48; x++)
            for (int y = -1; y < 48; y++)
            {
                // The scan covers a fixed 48 by 48 grid plus the ring at -1. Cells that the room
                // calls invalid are skipped.
                if (!room.IsValidCell(x, y)) continue;
                for (int s = 0; s < 2; s++)
                {
                    // A cliff edge counts as a wall too, up to the top of the drop.
                    bool isCliff = !room.HasWall(x, y, (RoomManager.WallSide)s)
                                 && room.HasCliff(x, y, (RoomManager.WallSide)s);
                    if (!room.HasWall(x, y, (RoomManager.WallSide)s) && !isCliff) continue;

                    // The ray is tested against the inner face of each wall, which is an
                    // axis-aligned plane.
                    float plane = (float)FurnitureFootprintMath.WallInnerFacePlane(x, y, s, cs);
                    // Side 0 is a plane of constant z, side 1 a plane of constant x.
                    float box = s == 0 ? ray.direction.z : ray.direction.x;
                    float org = s == 0 ? ray.origin.z : ray.origin.x;
                    if (Mathf.Abs(box) < 1e-4f) continue;

                    // t is the ray distance to the plane. Only hits in front of the camera and
                    // nearer than the best so far go on.
                    float t = (plane - org) / box;
                    if (t < 0f || t >= nearest) continue;

                    var hit = ray.GetPoint(t);
                    // along is the hit's offset from the cell's corner in cells, and a hit is kept
                    // only within half a cell of that corner. With a cell size of 2, a side-0 hit
                    // at x = 6.5 on cell 3 gives a = 0.25.
                    float a = (s == 0 ? hit.x - x * cs : hit.z - y * cs) / cs;
                    float h = hit.y - room.GridToWorld(x, y).y;

                    // A cliff face is usable up to 12 cm below its top. A real wall is usable from
                    // 0.30 m to 2.6 m above the cell floor.
                    float topLimit = isCliff ? room.CliffHeight(x, y, (RoomManager.WallSide)s) - 0.12f : 2.6f;
                    if (a < -0.5f || a > 0.5f || h < 0.30f || h > topLimit) continue;

                    nearest = t; found = true;
                    side = s; cx = x; cy = y;
                    along = a;
                    // The hit is accepted over its full range but stored clamped to the hanging
                    // limits.
                    height = Mathf.Clamp(h, MinHeight, MaxHeight);
                }
            }
            return found;
        }

        /// <summary>
        /// Whether an existing note or photo would overlap the spot under the
        /// ghost.
        /// </summary>
        bool SpotTaken(Vector3 centre, Vector3 normal, float halfW, float halfH)
        {
            foreach (var v in views)
            {
                // Only things on the same wall can touch.
                if (Vector3.Dot(v.normal, normal) < 0.9f) continue;
                var d = v.centre - centre;
                // Views whose centres are more than 5 cm apart along the normal are on parallel
                // but different walls.
                if (Mathf.Abs(Vector3.Dot(d, normal)) > 0.05f) continue;            // a different wall

                // Overlap uses 92% of the summed half sizes. For two notes of half width 0.18,
                // centres 0.30 apart along the wall overlap and 0.34 apart do not.
                float gap = Mathf.Abs(Vector3.Dot(d, v.alongDir));
                float drop = Mathf.Abs(d.y);
                // A small overlap at the edges is allowed.
                if (gap < (v.halfW + halfW) * 0.92f && drop < (v.halfH + halfH) * 0.92f) return true;
            }
            return false;
        }

        void UpdatePlacing(bool overUi)
        {
            // Counts down once per placing frame. The click check below waits until it reaches 0.
            if (skipFrames > 0) skipFrames--;

            // Right click or Esc cancels at any time, even over UI.
            if (Input.GetMouseButtonDown(1) || Input.GetKeyDown(KeyCode.Escape)) { CancelPlacing(); return; }

            var cam = Camera.main;
            if (cam == null || ghost == null) return;
            var ray = cam.ScreenPointToRay(Input.mousePosition);

            bool found = WallUnderMouse(ray, out int side, out int cx, out int cy, out float along, out float height);
            // The ghost hides over UI or away from any wall, and nothing can be placed until it
            // shows again.
            if (!found || overUi) { ghost.SetActive(false); return; }

            WallPoint(side, cx, cy, along, height, out var centre, out var normal, out var alongDir);
            bool taken = SpotTaken(centre, normal, placeHalfW, placeHalfH);

            ghost.SetActive(true);
            // Pushed 4 mm off the wall along the normal so it draws in front of existing items and
            // the wall.
            ghost.transform.SetPositionAndRotation(centre + normal * 0.004f,
                                                   Quaternion.LookRotation(-normal, Vector3.up));
            // The ghost shrinks to 80% on a taken spot and grows to 105% on a free one, which
            // shows the player whether a click will work.
            ghost.transform.localScale = Vector3.one * (taken ? 0.8f : 1.05f);

            // Placing happens on mouse-up, like the note click, and only after the skip frames
            // have run out.
            if (!Input.GetMouseButtonUp(0) || skipFrames > 0) return;

            var iso = cam.GetComponent<IsometricCamera>();
            // A mouse-up that ends a camera drag does not place anything.
            if (iso != null && !iso.IsPointerClickCandidate(Input.mousePosition)) return;
            if (taken) { Toast(placeKind == "photo" ? "Photos" : "Sticky notes", "There is already something here. Pick a free spot."); return; }

            Save(side, cx, cy, along, height);
        }

        void Save(int side, int cx, int cy, float along, float height)
        {
            var client = SupabaseClient.Instance;
            if (client == null) { CancelPlacing(); return; }

            // The invariant culture keeps a point as the decimal separator. The "0.###" format
            // rounds 1.2345 to 1.235 and writes 0.25 as 0.25.
            var inv = CultureInfo.InvariantCulture;
            bool photo = placeKind == "photo";
            // The body goes through EscapeJson. The ids and kind go in as they are, and p_photo is
            // sent only for photos.
            string json =
                "{\"p_room\":\"" + roomId + "\"" +
                ",\"p_kind\":\"" + placeKind + "\"" +
                ",\"p_body\":\"" + SupabaseClient.EscapeJson(placeText ?? "") + "\"" +
                ",\"p_tint\":" + placeTint +
                ",\"p_editable\":" + (placeEditable ? "true" : "false") +
                ",\"p_side\":" + side +
                ",\"p_cx\":" + cx + ",\"p_cy\":" + cy +
                ",\"p_along\":" + along.ToString("0.###", inv) +
                ",\"p_height\":" + height.ToString("0.###", inv) +
                (photo ? ",\"p_photo\":\"" + placePhotoId + "\"" : "") + "}";

            // The ghost is handed to the callbacks and placing ends at once. Update stops moving
            // it, and a second click cannot send again while the answer is on its way.
            var keep = ghost; var keepMat = ghostMat;
            ghost = null; ghostMat = null; placing = false;   // the answer arrives a round trip later

            client.PostJson(client.SupabaseUrl + "/rest/v1/rpc/wall_item_place", json,
                resp =>
                {
                    // Success and failure both take the ghost down. On success the reload brings
                    // the real item in its place.
                    DestroyGhost(keep, keepMat);
                    var res = ParseResult(resp);
                    if (res != null && res.ok)
                    {
                        Changed(inventoryToo: true);
                        AchievementStore.Poke();
                        UISoundManager.Play(UISound.FurniturePlace);
                        if (photo) Analytics.Track("photo_hung");
                        else Analytics.Track("note_posted", "own_room", placement != null && placement.IsRoomOwner);
                    }
                    else Toast(photo ? "Photos" : "Sticky notes",
                               res != null && !string.IsNullOrEmpty(res.error) ? res.error : "That could not be put up.");
                },
                err =>
                {
                    // A transport failure removes the ghost too, so nothing is left floating on
                    // the wall.
                    DestroyGhost(keep, keepMat);
                    Toast(photo ? "Photos" : "Sticky notes", "That could not be put up. Try again in a moment.");
                });
        }

        // ------------------------------------------------------------- UX --

        static void Toast(string title, string text)
        {
            // Does nothing when no toast UI is in the scene.
            FindFirstObjectByType<NorsaVia.UI.ToastNotificationUI>()?.ShowToast(
                "pencil", title, text, new Color(0.98f, 0.89f, 0.47f));
        }

        // ============================================================= data ==

        public static readonly Color[] Paper =
        {
            new Color(0.98f, 0.89f, 0.47f),   // butter
            new Color(0.97f, 0.66f, 0.72f),   // blossom
            new Color(0.62f, 0.83f, 0.95f),   // sky
            new Color(0.69f, 0.90f, 0.62f),   // mint
            new Color(0.98f, 0.74f, 0.47f),   // peach
            new Color(0.82f, 0.74f, 0.95f),   // lilac
        };
        /// <summary>
        /// The text colour of notes and captions. Only its RGB is used, with alpha from each item.
        /// </summary>
        static readonly Color Ink = new Color(0.2f, 0.17f, 0.15f);

        /// <summary>
        /// One row of the room_notes table. JsonUtility fills fields by exact name, so each field
        /// name must match its column.
        /// </summary>
        [Serializable]
        public class NoteRow
        {
            public string id;
            public string room_id;
            public string author_id;
            public string author_name;
            public string body;
            public int    tint;
            public int    side;
            public int    cell_x;
            public int    cell_y;
            public float  along;
            public float  height;
            public string created_at;
            public string kind;         // "note" or "photo"
            public bool   editable;     // visitors may write in it
            public string image_url;
            public string edited_by;
        }

        /// <summary>
        /// The object answer of wall_item_place and wall_note_write: ok, plus a message to show
        /// when it is false.
        /// </summary>
        [Serializable] class RpcResult { public bool ok; public string error; }
        /// <summary>
        /// One row of the photo_album table, read the same way by field name.
        /// </summary>
        [Serializable] class AlbumRow { public string id; public string url; public string caption; public string created_at; }
        [Serializable] class AlbumList { public AlbumRow[] items; }
        [Serializable] class NoteList { public NoteRow[] items; }

        /// <summary>
        /// A drawn row together with its object, wall frame and size, which the hit test, hover and
        /// overlap checks read. pic and picMat are set only for photos.
        /// </summary>
        class NoteView
        {
            public NoteRow row;
            public GameObject go;
            public Vector3 centre, normal, alongDir;
            public Renderer pic;            // the picture on a photo, to be given its colours
            public Material picMat;
            /// <summary>
            /// Defaults to a note's size. Rebuild replaces it for photos.
            /// </summary>
            public float halfW = Size * 0.5f, halfH = Size * 0.5f;
        }
    }
}
