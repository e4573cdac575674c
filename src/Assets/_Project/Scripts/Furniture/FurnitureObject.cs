using System.Collections.Generic;
using GLTFast;
using GLTFast.Export;
using NorsaVia.Furniture.Editor;
using NorsaVia.Grid;
using NorsaVia.Room;
using UnityEngine;

namespace NorsaVia.Furniture
{
    public class FurnitureObject : MonoBehaviour
    {
        private FurnitureData data;
        private Vector2Int fineGridPosition; // half-tile coarse indices (2 per tile)
        private int rotation; // 0-3, 90 degrees each
        private SpriteRenderer spriteRenderer;
        private GameObject modelInstance;
        // Natural footprint bounds of the normalised model (local ≡ world, since it's parented to us
        // and only ever rotates about Y). Cached so rotation can recompute placement without
        // re-measuring renderer.bounds.
        private Vector3 scaledCenterXZ;
        private float baseLocalY;
        private Vector2 normalizedXZSize;
        private float normalizedHeight;

        // This item's placement surfaces (a table top, and for a shelf also its ledges), measured
        // from the item's base, for rotation 0. Empty for props you can't put things on.
        // GetBoards() gives the current rotation.
        private List<SurfaceBoard> boardsRot0;

        /// <summary>Database id of this placed item.</summary>
        public string DbId { get; set; }

        /// <summary>DbId of the furniture this sits ON, if any; null for floor furniture.</summary>
        public string SupportItemId { get; private set; }

        /// <summary>
        /// Locked furniture (walls, doors…) is preserved — the in-level editor won't move or sell it.
        /// </summary>
        public bool Locked { get; set; }

        // The furniture this sits ON, if any (a mug on a table, etc.). Null = it's on the floor.
        public FurnitureObject SupportItem { get; private set; }

        /// <summary>DB id of the player who placed this; null = default map furniture.</summary>
        public string PlacedBy { get; set; }

        /// <summary>
        /// The colour currently applied (one of the item's offered colours), or null for its
        /// natural appearance.
        /// </summary>
        public string Colour { get; private set; }

        /// <summary>
        /// The furniture's natural materials, captured on first recolour — re-applied before each
        /// tint so colours don't compound and switching back restores the original look.
        /// </summary>
        private Dictionary<Renderer, Material[]> naturalMaterials;

        public void SetColour(string colour)
        {
            colour = FurnitureColours.Normalize(colour);
            // A colour the item doesn't offer, or any colour when there is no data, resets to the
            // natural appearance (null) rather than being rejected.
            if (data == null || !FurnitureColours.Offers(data, colour)) colour = null;
            // Returns early only when nothing would change: the colour is the same and it is
            // either the natural look or the natural materials are already captured. A repeated
            // non-null colour with no capture yet still falls through, so the capture and tint can
            // happen once a model exists.
            if (colour == Colour && (colour == null || naturalMaterials != null)) return;
            Colour = colour;
            if (modelInstance == null) return; // sprite items don't tint
            // The snapshot is taken once, before any tint is applied, and includes inactive
            // renderers. It therefore always holds the untinted materials, and restoring from it
            // stops tints from stacking.
            if (naturalMaterials == null)
            {
                naturalMaterials = new Dictionary<Renderer, Material[]>();
                foreach (Renderer r in modelInstance.GetComponentsInChildren<Renderer>(true))
                    naturalMaterials[r] = r.sharedMaterials;
            }
            // Always start from the natural appearance, then (maybe) tint over it.
            foreach (KeyValuePair<Renderer, Material[]> kv in naturalMaterials)
                if (kv.Key != null) kv.Key.sharedMaterials = kv.Value;
            if (colour != null) FurnitureColours.Apply(modelInstance, data, colour);
        }

        /// <summary>Game page URL for prototype items. Null = none.</summary>
        public string GameUrl { get; set; }

        public FurnitureData Data => data;
        public Vector2Int FineGridPosition => fineGridPosition;
        public Vector2Int GridPosition => RoomManager.FineToCoarse(fineGridPosition);
        public int Rotation => rotation;

        public Vector3 GetSitPosition()
        {
            return transform.position + Quaternion.Euler(0, rotation * 90f, 0) * data.sitOffset;
        }

        /// <summary>Number of avatar spots this item has: 1 + how many additional seats the furniture
        /// data declares (0 when there is no data).</summary>
        public int SeatCount => data == null ? 0 : 1 + (data.additionalSeatOffsets?.Length ?? 0);

        /// <summary>World position of a seat: index 0 is the item's own sitOffset; indices 1+ add
        /// the data's additionalSeatOffsets entry (so a bench can hold several sitters). Every
        /// offset rotates with the item.</summary>
        public Vector3 GetSitPosition(int seatIndex)
        {
            if (data == null) return transform.position;
            Vector3 offset = data.sitOffset;
            if (seatIndex > 0 && data.additionalSeatOffsets != null && data.additionalSeatOffsets.Length > 0)
                offset += data.additionalSeatOffsets[Mathf.Clamp(seatIndex - 1, 0,
                    data.additionalSeatOffsets.Length - 1)];
            return transform.position + Quaternion.Euler(0, rotation * 90f, 0) * offset;
        }

        /// <summary>True if the pointer's ray from Camera.main hits this furniture (the point
        /// argument itself is not used).</summary>
        public bool ContainsPoint(Vector3 worldPoint)
        {
            if (Camera.main == null) return false;
            return RayHits(Camera.main.ScreenPointToRay(Input.mousePosition));
        }

        // ══════════════════════════════════════════════
        //  Picking — the item's visible shapes, nothing more.
        // ══════════════════════════════════════════════

        /// <summary>
        /// The ray distance to where this item's visible shape is nearest, or false when the ray
        /// doesn't meet it. It tests only what can be seen: the sprite quad and the model's
        /// renderer bounds — no floor plane or tile rectangle.
        ///
        /// Use it to tie-break when several items are under the pointer.
        /// </summary>
        public bool VisibleShapeHitDistance(Ray ray, out float dist)
        {
            dist = float.MaxValue;
            if (this == null || data == null) return false;

            if (SpriteRayHit(ray, out float sd)) dist = sd;

            if (data.Is3D)
                foreach (Renderer r in RayRenderers())
                {
                    if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                    if (r.bounds.IntersectRay(ray, out float rd))
                    {
                        // Bounds.IntersectRay reports a negative distance when the origin is
                        // inside the box. Clamping to 0 makes an item the camera is inside win the
                        // nearest-hit tie-break.
                        if (rd < 0f) rd = 0f; // ray starts inside the bounds
                        if (rd < dist) dist = rd;
                    }
                }

            return dist < float.MaxValue;
        }

        /// <summary>
        /// Whether a ray picks this item: floor items are hit over their occupied footprint on
        /// their floor plane; every item is also hit through its sprite quad or, for 3D items,
        /// its renderer bounds.
        /// </summary>
        public bool RayHits(Ray ray)
        {
            if (this == null || data == null) return false;

            // Only items standing on the floor are picked through their tile footprint. An item on
            // a support can only be hit through its visible sprite or renderer bounds.
            if (SupportItem == null && RayFloorPoint(ray, out Vector3 hp) && FootprintContains(hp)) return true;

            if (SpriteRayHit(ray)) return true;

            if (data.Is3D)
                foreach (Renderer r in RayRenderers())
                {
                    if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                    if (r.bounds.IntersectRay(ray)) return true;
                }

            return false;
        }

        /// <summary>
        /// Nearest ray distance at which this item is struck — its floor footprint (floor items
        /// only), its sprite quad, or its model's renderer bounds — false when the ray misses it
        /// entirely.
        /// </summary>
        public bool RayHitDistance(Ray ray, out float dist)
        {
            dist = float.MaxValue;
            if (this == null || data == null) return false;

            if (SupportItem == null && RayFloorPoint(ray, out Vector3 hp) && FootprintContains(hp))
                dist = Vector3.Distance(ray.origin, hp);

            // Sprite items: the visible art quad itself.
            if (SpriteRayHit(ray, out float sd) && sd < dist) dist = sd;

            if (data.Is3D)
                foreach (Renderer r in RayRenderers())
                {
                    if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                    if (r.bounds.IntersectRay(ray, out float rd))
                    {
                        if (rd < 0f) rd = 0f;
                        if (rd < dist) dist = rd;
                    }
                }

            return dist < float.MaxValue;
        }

        // GetComponentsInChildren allocates an array per call, and these ray tests run per item,
        // for every click and every hover; caching avoids that GC churn.
        private Renderer[] rayRenderers;
        private int rayRenderersChildren = -1;
        private float rayRenderersAt; // unscaled seconds at last cache refresh
        private Renderer[] RayRenderers()
        {
            // Re-fetch when the child count changes, when a cached renderer was destroyed, and
            // at least once a second.
            bool refresh = rayRenderers == null || rayRenderersChildren != transform.childCount
                || Time.unscaledTime - rayRenderersAt > 1f;
            if (!refresh)
                foreach (Renderer cached in rayRenderers)
                    if (cached == null) { refresh = true; break; } // anything removed since: one re-fetch
            if (refresh)
            {
                rayRenderers = GetComponentsInChildren<Renderer>();
                rayRenderersChildren = transform.childCount;
                rayRenderersAt = Time.unscaledTime;
            }
            return rayRenderers;
        }

        /// <summary>
        /// True when a world point lies over one of this item's occupied tiles.
        /// </summary>
        public bool FootprintContains(Vector3 worldPoint)
        {
            RoomManager rm = cachedRoom != null ? cachedRoom : cachedRoom = SceneFind.First<RoomManager>();
            if (rm == null || data == null) return false;
            float cell = rm.CellSize;
            foreach (Vector2Int cell2 in GetOccupiedCells())
            {
                Vector3 c = rm.GridToWorld(cell2.x, cell2.y);
                // The test accepts the half-cell on each side and is inclusive at the edges, so a
                // point exactly on a shared tile edge hits both items. With a cell of 0.765, the
                // point must be within 0.3825 of a tile centre on both x and z.
                if (Mathf.Abs(worldPoint.x - c.x) <= cell * 0.5f && Mathf.Abs(worldPoint.z - c.z) <= cell * 0.5f) return true;
            }
            return false;
        }

        /// <summary>True when a ray strikes this item's visible sprite quad. Alpha-checked against
        /// the sprite texture (nearest texel) so a click on a transparent corner falls through to
        /// what's behind it; an unreadable texture counts as a hit.</summary>
        public bool SpriteRayHit(Ray ray) { return SpriteRayHit(ray, out _); }

        /// <summary>Where a ray strikes this item's visible sprite quad, as a ray distance;
        /// false when it doesn't — see <see cref="SpriteRayHit(Ray)"/>.</summary>
        public bool SpriteRayHit(Ray ray, out float dist)
        {
            dist = float.MaxValue;
            SpriteRenderer sr = GetComponent<SpriteRenderer>();
            if (sr == null || sr.sprite == null) return false;
            Transform t = transform;
            // The sprite's plane is the item's local XY plane, so its normal is the item's local
            // forward.
            Vector3 normal = t.TransformDirection(Vector3.forward);
            float denom = Vector3.Dot(normal, ray.direction);
            // A ray almost parallel to the sprite plane never meets it; this also keeps the
            // division below finite.
            if (Mathf.Abs(denom) < 0.0001f) return false;
            float planeDist = Vector3.Dot(t.position - ray.origin, normal) / denom;
            // A negative distance means the plane lies behind the ray origin.
            if (planeDist < 0f) return false;
            Vector3 local = t.InverseTransformPoint(ray.GetPoint(planeDist));
            Bounds b = sr.sprite.bounds;
            // A zero-size sprite would make the UV division below divide by zero.
            if (b.size.x <= 0f || b.size.y <= 0f) return false;
            if (local.x < b.min.x || local.x > b.max.x || local.y < b.min.y || local.y > b.max.y) return false;
            Texture2D tex = sr.sprite.texture;
            try
            {
                Rect r = sr.sprite.textureRect; // pixel space, bottom-left origin
                float fu = (local.x - b.min.x) / b.size.x, fv = (local.y - b.min.y) / b.size.y;
                // Maps the hit to a texel in the atlas rect. Example: fu = 0.5 with textureRect x
                // = 64 and width = 32 gives px = 80. The clamp keeps a hit exactly on the max edge
                // inside the texture.
                int px = Mathf.Clamp((int)(r.x + fu * r.width), 0, tex.width - 1);
                int py = Mathf.Clamp((int)(r.y + fv * r.height), 0, tex.height - 1);
                // Texels with alpha at or below 0.05 count as transparent, so the click passes
                // through.
                if (tex.GetPixel(px, py).a > 0.05f) { dist = planeDist; return true; }
                return false;
            }
            catch (UnityException)
            {
                dist = planeDist; // unreadable texture: keep the plain quad test
                return true;
            }
        }

        // A world point where the ray meets this item's floor: the hit-test plane lifted to
        // the item's own cell's floor height on rooms with levels, 0 elsewhere.
        private bool RayFloorPoint(Ray ray, out Vector3 point)
        {
            point = Vector3.zero;
            if (Mathf.Abs(ray.direction.y) < 0.0001f) return false;
            float surfaceY = 0f;
            RoomManager rm = cachedRoom != null ? cachedRoom : cachedRoom = SceneFind.First<RoomManager>();
            if (rm != null && rm.HasLevels)
                surfaceY = rm.GridToWorld(GridPosition.x, GridPosition.y).y;
            float t = (surfaceY - ray.origin.y) / ray.direction.y;
            if (t < 0f) return false;
            point = ray.origin + ray.direction * t;
            return true;
        }

        /// <summary>
        /// Ray vs the ground plane y = 0.
        /// </summary>
        public static bool RayGroundPoint(Ray ray, out Vector3 ground)
        {
            ground = Vector3.zero;
            if (Mathf.Abs(ray.direction.y) < 0.0001f) return false;
            // Solves origin.y + t·direction.y = 0; a negative t means the ground lies behind the
            // ray.
            float t = -ray.origin.y / ray.direction.y;
            if (t < 0f) return false;
            ground = ray.origin + ray.direction * t;
            ground.y = 0f;
            return true;
        }

        public void Initialize(FurnitureData furnitureData, Vector2Int finePos, int rot = 0)
        {
            // Data, position and rotation must be set before the model setup. NormalizeToFootprint
            // ends in ApplyModelRotation, which reads rotation and, for wall items, MountHeight,
            // which reads GridPosition.
            data = furnitureData;
            fineGridPosition = finePos;
            rotation = rot;

            if (data.Is3D)
                // Direct inline load, once at placement time.
                Setup3DDirect();
            else
                Setup2DSprite();

            // Runs after the setup so that, when a model loaded, its rotation and lift are applied
            // against the final item position.
            UpdatePosition();

            // Prototype game stand: its screen.
            if (data.id == "project_stand")
                gameObject.AddComponent<ProjectStandScreen>();

            // Game cabinets get their screen.
            if (data.isGameCabinet)
                gameObject.AddComponent<ArcadeScreen>();

            // Record players and the radio glow while music plays.
            if (FurnitureGroups.IsRecordPlayer(data.id) || data.id == "cafe_radio")
                gameObject.AddComponent<JukeboxGlow>();

            // ... and emit music notes; the radio gets its own variant.
            if (FurnitureGroups.IsRecordPlayer(data.id) || data.id == "cafe_radio")
            {
                var notes = gameObject.AddComponent<MusicNotes>();
                notes.forRadio = data.id == "cafe_radio";
            }

            // Cafe counter flap.
            if (data.id == "counter_flap")
                gameObject.AddComponent<CounterFlap>();

            // The teleporter pad.
            if (data.id == "cafe_teleporter")
                gameObject.AddComponent<TeleporterPad>();

            // The fortune-cookie bowl.
            if (data.id == "cafe_fortune_cookies")
                gameObject.AddComponent<FortuneBowl>();

            // The espresso cart.
            if (data.id == "cafe_espresso_cart")
                gameObject.AddComponent<CoffeeCart>();

            // Display monitors.
            if (data.id.StartsWith("display_"))
                gameObject.AddComponent<DisplayScreen>();

            // Powered lamps: a light source on the item.
            if (data.lightSource != null)
                gameObject.AddComponent<LampLight>();
        }

        private void Setup2DSprite()
        {
            spriteRenderer = gameObject.AddComponent<SpriteRenderer>();
            spriteRenderer.sprite = FurnitureSpriteGenerator.Generate(data);
        }

        /// <summary>Instantiates the model and lays it out so it matches the cell footprint. Performs
        /// the load on the calling frame.</summary>
        private void Setup3DDirect()
        {
            modelInstance = Load3DModel();
            // If the asset fails to load, data.Is3D stays true. The ray tests therefore still walk
            // the renderers, which now include the fallback sprite's renderer.
            if (modelInstance == null)
            {
                // The 3D asset didn't resolve — fall back to the sprite so the slot still shows.
                Setup2DSprite();
                return;
            }

            // Parent first so local-space matches the prefab's authored hierarchy before normalising.
            modelInstance.transform.SetParent(transform);
            modelInstance.transform.localPosition = Vector3.zero;
            modelInstance.transform.localRotation = Quaternion.identity;
            LitMaterials.Apply(modelInstance);
            NormalizeToFootprint();
        }

        /// <summary>Scales the model to fit the cells it occupies, centred on x/z, with its natural
        /// floor lifted onto the tile. Measured from the model's own enabled renderers since a
        /// prefab root's transform can be offset from its mesh.</summary>
        private void NormalizeToFootprint()
        {
            if (modelInstance == null || data == null) return;
            RoomManager rm = SceneFind.First<RoomManager>();
            // Used as the cell size only when the scene has no RoomManager.
            float cell = rm != null ? rm.CellSize : 0.765f;

            Bounds combined = default;
            bool first = true;
            foreach (Renderer r in modelInstance.GetComponentsInChildren<Renderer>())
            {
                // Disabled renderers are excluded so that parts hidden by modelChildNode don't
                // inflate the footprint.
                if (!r.enabled) continue;
                if (first) { combined = r.bounds; first = false; }
                else combined.Encapsulate(r.bounds);
            }
            // With no enabled renderer the model keeps its authored scale and pose. boardsRot0
            // stays null, so the item offers no surfaces.
            if (first) return;

            Vector3 centre = modelInstance.transform.InverseTransformPoint(combined.center);
            Vector3 min = centre - combined.extents; // model local-space floor, centred x/z
            FurnitureSurfaces.ScaleFor(data, combined.size.x, combined.size.z, cell,
                out double sx, out double sy, out double sz);
            modelInstance.transform.localScale = new Vector3((float)sx, (float)sy, (float)sz);

            // Centre offset after scaling. Example: centre.x = 0.2 with sx = 2 gives 0.4, which
            // ApplyModelRotation later negates to pull the visual centre onto the item's origin.
            scaledCenterXZ = new Vector3((float)(centre.x * sx), 0, (float)(centre.z * sz));
            // Lifting by −min.y·sy puts the model's lowest point at y = 0. Example: min.y = −0.5
            // with sy = 1.5 gives a lift of 0.75.
            baseLocalY = (float)(-min.y * sy);
            normalizedXZSize = new Vector2((float)(combined.size.x * sx), (float)(combined.size.z * sz));
            normalizedHeight = (float)(combined.size.y * sy);

            // This item's surfaces scale by exactly the same factors as the model.
            boardsRot0 = data.isPlacementSurface
                ? FurnitureSurfaces.BuildBoards(data.id, sx, sy, sz)
                : null;

            ApplyModelRotation();
        }

        private void ApplyModelRotation()
        {
            if (modelInstance == null) return;
            // offset + 90°·step keeps the model's authored orientation as its step-0 pose, so each
            // rotation is a genuine quarter turn. Wall items turn the other way.
            float yaw = (data != null && data.mountType == FurnitureMountType.Wall)
                ? data.modelRotationOffset - rotation * 90f
                : data.modelRotationOffset + rotation * 90f;
            Quaternion rot = Quaternion.Euler(0f, yaw, 0f);
            modelInstance.transform.localRotation = rot;

            // Reposition the (now rotated) footprint: recenter x/z, and lift so the natural floor
            // stays on the tile regardless of orientation, plus the item's mount height.
            float mount = MountHeight;
            // The cached centre is rotated with the model, so the recentring stays correct at
            // every quarter turn.
            Vector3 rotatedCenter = rot * scaledCenterXZ;
            Vector3 tdesired = new Vector3(-rotatedCenter.x, baseLocalY + mount, -rotatedCenter.z);
            if (modelInstance.transform.parent != null && modelInstance.transform.parent != transform)
                // If the model sits under an intermediate node, offset by that parent's local
                // translation so the lift stays anchored to the footprint.
                tdesired -= modelInstance.transform.parent.localPosition;
            modelInstance.transform.localPosition = tdesired;
        }

        /// <summary>How high a wall item's model is mounted: its wallMountHeight, lowered so its top
        /// keeps clearance below the wall's height, never below zero. Zero for non-wall items.</summary>
        public float MountHeight
        {
            get
            {
                if (data == null || data.mountType != FurnitureMountType.Wall) return 0f;
                const float clearance = 0.12f;
                // On cliff rooms without a wall on this side, the cliff's height stands in for the
                // default wall height.
                const float defaultWallHeight = 3f;
                float wallHeight = defaultWallHeight;
                RoomManager rm = cachedRoom != null ? cachedRoom : cachedRoom = SceneFind.First<RoomManager>();
                if (rm != null)
                {
                    Vector2Int c = GridPosition;
                    // The rotation is used directly as a WallSide index. The double modulo keeps
                    // it in 0–3 even if it were negative (−1 → 3).
                    RoomManager.WallSide side = (RoomManager.WallSide)(((rotation % 4) + 4) % 4);
                    float ch = rm.CliffHeight(c.x, c.y, side);
                    // The cliff height replaces the default only when that side has a cliff and no
                    // wall.
                    if (ch > 0f && !rm.HasWall(c.x, c.y, side)) wallHeight = ch;
                }

                // Example: wall height 3, clearance 0.12 and model height 1 give a desired height
                // of 1.88. With wallMountHeight 2.5 the result is 1.88. A model taller than 2.88
                // drives the desired height negative, which clamps to 0.
                float desired = wallHeight - clearance - normalizedHeight;
                return Mathf.Clamp(Mathf.Min(data.wallMountHeight, desired), 0f, data.wallMountHeight);
            }
        }

        /// <summary>True when this item carries surfaces you can place other furniture on.</summary>
        public bool HasSurface => boardsRot0 is { Count: > 0 };

        /// <summary>This item's surface boards at its CURRENT rotation and mount height. Empty for
        /// props you can't place on.</summary>
        public List<SurfaceBoard> GetBoards()
        {
            var result = new List<SurfaceBoard>();
            if (boardsRot0 == null) return result;
            // Wall boards turn the opposite way, like the wall model's rotation.
            int step = data.mountType == FurnitureMountType.Wall ? -rotation : rotation;
            float mount = MountHeight;
            foreach (SurfaceBoard b in boardsRot0)
            {
                SurfaceBoard r = FurnitureSurfaces.Rotate(b, step);
                // The mount height is added after rotating, since rotation turns about Y only.
                r.y += mount;
                result.Add(r);
            }
            return result;
        }

        /// <summary>World-space height of this item's placement surface (the top of its highest
        /// board, or the data's surfaceTopHeight when it has none).
        /// </summary>
        public float SurfaceTopY
        {
            get
            {
                // float.MinValue marks "no boards". In that case the data's surfaceTopHeight is
                // used, or 0 with no data.
                float y = float.MinValue;
                foreach (SurfaceBoard b in GetBoards())
                    y = Mathf.Max(y, b.y);
                return transform.position.y + (y > float.MinValue ? y : data?.surfaceTopHeight ?? 0f);
            }
        }

        /// <summary>Half the tile-plane footprint and the height of this item, at its rotation —
        /// axes swap when quarter-turned.</summary>
        public void GetItemExtents(out Vector2 half, out float height)
        {
            // Odd rotations swap the axes. Example: a normalised size of 2×1 at rotation 1 gives
            // half = (0.5, 1).
            bool odd = (rotation & 1) == 1;
            half = odd
                ? new Vector2(normalizedXZSize.y * 0.5f, normalizedXZSize.x * 0.5f)
                : new Vector2(normalizedXZSize.x * 0.5f, normalizedXZSize.y * 0.5f);
            height = normalizedHeight;
        }

        /// <summary>Mean world centre of the tiles this item covers.</summary>
        private Vector3 TileCentreWorld(RoomManager rm)
        {
            Vector2Int[] cells = GetOccupiedCells();
            // With no occupied cells, the fine-grid position stands in as the centre.
            if (cells.Length == 0) return rm.FineGridToWorld(fineGridPosition.x, fineGridPosition.y);
            Vector3 sum = Vector3.zero;
            foreach (Vector2Int cell in cells) sum += rm.GridToWorld(cell.x, cell.y);
            return sum / cells.Length;
        }

        /// <summary>
        /// Snap this item onto a placement surface above its tiles. With no boards, it rests at the
        /// support's surfaceTopHeight; otherwise the boards resolve where it stands. Returns whether
        /// it fits.
        /// </summary>
        public bool SnapOnTop(FurnitureObject support)
        {
            if (support == null || data == null) return false;

            RoomManager rm = cachedRoom != null ? cachedRoom : cachedRoom = SceneFind.First<RoomManager>();
            if (rm == null) return false;
            cachedRoom = rm;
            Vector3 anchor = TileCentreWorld(rm);
            List<SurfaceBoard> boards = support.GetBoards();
            Vector2 half;
            float height;
            GetItemExtents(out half, out height);
            Vector3 springPos = support.transform.position;

            // A support without boards accepts anything: it always returns true and applies no fit
            // test.
            if (boards.Count == 0)
            {
                // No surface tagged: rest on the support's top height.
                transform.position = new Vector3(anchor.x, springPos.y + support.Data.surfaceTopHeight, anchor.z);
                return true;
            }

            // The anchor is passed relative to the support's position, and the resolved point p
            // comes back in the same frame. It is added back to the support position below.
            bool fit = FurnitureSurfaces.Resolve(boards, support.Data.mountType == FurnitureMountType.Wall,
                new Vector2(anchor.x - springPos.x, anchor.z - springPos.z), half, height,
                out Vector3 p, true, 2.98f);
            transform.position = new Vector3(springPos.x + p.x, springPos.y + p.y, springPos.z + p.z);
            return fit;
        }

        /// <summary>True when an item with the given footprint and height would fit on this item's
        /// boards at the given world point (always true when it has no boards).</summary>
        public bool FitsOnTop(Vector3 tileWorld, Vector2 half, float height)
        {
            List<SurfaceBoard> boards = GetBoards();
            // No boards means no constraint, which matches SnapOnTop's no-board case.
            if (boards.Count == 0) return true;
            Vector3 pos = transform.position;
            return FurnitureSurfaces.Resolve(boards, data.mountType == FurnitureMountType.Wall,
                new Vector2(tileWorld.x - pos.x, tileWorld.z - pos.z), half, height, out _, false,
                2.98f);
        }

        /// <summary>
        /// Combined world-space bounds over all ENABLED renderers only; an empty box at the item's
        /// position when there are none.
        /// </summary>
        public Bounds GetEnabledBounds()
        {
            Bounds bounds = new Bounds(transform.position, Vector3.zero);
            bool first = true;
            foreach (Renderer r in GetComponentsInChildren<Renderer>())
            {
                if (!r.enabled) continue;
                if (first) { bounds = r.bounds; first = false; }
                else bounds.Encapsulate(r.bounds);
            }
            return bounds;
        }

        private GameObject Load3DModel()
        {
            GameObject prefab = Resources.Load<GameObject>(data.modelPath);
            if (prefab == null) return null;

            GameObject inst = Object.Instantiate(prefab);
            // A root with a non-identity scale gets a holder, so that scale is kept when the model
            // is normalised.
            if (string.IsNullOrEmpty(data.modelChildNode)
                && (inst.transform.localScale - Vector3.one).sqrMagnitude > 1e-6f)
            {
                var holder = new GameObject(inst.name + "_Holder");
                // With worldPositionStays false the root keeps its local pose under the holder,
                // which starts at the origin.
                inst.transform.SetParent(holder.transform, false);
                return holder;
            }

            if (!string.IsNullOrEmpty(data.modelChildNode))
            {
                // The node may also appear with a ".001" suffix.
                Transform child = FindChildRecursive(inst.transform, data.modelChildNode);
                // Both the plain and the ".001" variant are looked up. If both exist, both stay
                // visible.
                Transform childAlt = FindChildRecursive(inst.transform, data.modelChildNode + ".001");
                if (child == null && childAlt == null)
                {
                    // Unity's Destroy is deferred to the end of the frame. Returning null here
                    // leads Setup3DDirect to the sprite fallback.
                    Object.Destroy(inst);
                    return null;
                }

                // Hide everything except the chosen node(s).
                foreach (var r in inst.GetComponentsInChildren<Renderer>(true))
                    r.enabled = false;
                if (child != null)
                    foreach (var r in child.GetComponentsInChildren<Renderer>(true))
                        r.enabled = true;
                if (childAlt != null)
                    foreach (var r in childAlt.GetComponentsInChildren<Renderer>(true))
                        r.enabled = true;

                return inst;
            }

            return inst;
        }

        private static Transform FindChildRecursive(Transform parent, string name)
        {
            // The search is depth-first in child order, and the first match wins.
            foreach (Transform child in parent)
            {
                if (child.name == name) return child;
                Transform found = FindChildRecursive(child, name);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// Set the fine-grid position directly and reposition the item.
        /// </summary>
        public void SetFineGridPosition(Vector2Int newFinePos)
        {
            fineGridPosition = newFinePos;
            UpdatePosition();
        }

        /// <summary>
        /// Keep SupportItemId in step with SupportItem.
        /// </summary>
        public void RefreshSupportId()
            => SupportItemId = SupportItem != null ? SupportItem.DbId : null;

        public void SetSupport(FurnitureObject support)
        {
            SupportItem = support;
            SupportItemId = support != null ? support.DbId : null;
            // worldPositionStays keeps the item in place until the snap below. Once parented, it
            // follows the support when the support moves.
            transform.SetParent(support != null ? support.transform : null, true);
            if (support != null)
                SnapOnTop(support);
            else
            {
                // Back on the floor: clear any leftover lift and re-seat at the tile's level.
                Vector3 p = transform.position;
                RoomManager rm = cachedRoom != null ? cachedRoom : cachedRoom = SceneFind.First<RoomManager>();
                // With no RoomManager, the floor height is taken as 0.
                p.y = rm != null ? rm.GridToWorld(GridPosition.x, GridPosition.y).y : 0f;
                transform.position = p;
            }
        }

        public void Rotate()
        {
            // Keeps rotation within 0–3; every consumer indexes or multiplies by it as a
            // quarter-turn step.
            rotation = (rotation + 1) % 4;
            UpdatePosition();
        }

        /// <summary>Returns absolute cell coords of all cells occupied by this furniture at the current rotation.</summary>
        public Vector2Int[] GetOccupiedCells()
        {
            Vector2Int anchor = GridPosition;
            // The offsets come from the data for this rotation and are relative to the coarse
            // anchor cell.
            Vector2Int[] offsets = data.GetCells(rotation);
            Vector2Int[] cells = new Vector2Int[offsets.Length];
            for (int i = 0; i < offsets.Length; i++)
                cells[i] = new Vector2Int(anchor.x + offsets[i].x, anchor.y + offsets[i].y);
            return cells;
        }

        private RoomManager cachedRoom; // scene singleton — find once, not per call

        private void UpdatePosition()
        {
            // Always re-fetched here, which also refreshes the cache that the other members read.
            RoomManager rm = SceneFind.First<RoomManager>();
            if (rm == null) return;
            cachedRoom = rm;

            // Wall items hang on the wall plane instead of standing on tiles.
            if (data != null && data.mountType == FurnitureMountType.Wall)
            {
                UpdateWallPosition(rm);
                return;
            }

            Vector2Int[] occupied = GetOccupiedCells();

            // Centre on the occupied cells only.
            if (occupied.Length > 0)
            {
                Vector3 sum = Vector3.zero;
                foreach (Vector2Int c in occupied) sum += rm.GridToWorld(c.x, c.y);
                transform.position = sum / occupied.Length;
            }
            else
            {
                transform.position = rm.FineGridToWorld(fineGridPosition.x, fineGridPosition.y);
            }

            if (modelInstance != null)
                ApplyModelRotation();

            // An item standing on a support is re-snapped onto it.
            if (SupportItem != null)
                SnapOnTop(SupportItem);
        }

        /// <summary>Wall items land here (see UpdatePosition); the footprint math is
        /// <see cref="FurnitureFootprintMath.WallItemCenterWorld"/>.</summary>
        private void UpdateWallPosition(RoomManager roomManager)
        {
            double cellSize = roomManager.CellSize;
            // The model's z-extent at rotation 0, used whatever the current rotation.
            double size = normalizedXZSize.y;
            Vector2Int fp = GridPosition;
            FurnitureFootprintMath.WallItemCenterWorld(
                fp.x, fp.y, data.gridSize.x, rotation, cellSize, size,
                out double wx, out double wz);
            // Height comes from the anchor tile's floor level.
            float y = roomManager.GridToWorld(fp.x, fp.y).y;
            transform.position = new Vector3((float)wx, y, (float)wz);
            if (modelInstance != null)
                ApplyModelRotation();
        }
    }
}
