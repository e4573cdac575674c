using System;
using System.Collections.Generic;
using UnityEngine;

namespace NorsaVia.Room
{
    /// <summary>
    /// The room the player stands in: its layout, the floor tiles, the walls, the
    /// stairs, the teleporter pads and the door, and the conversions between grid
    /// cells and world positions.
    ///
    /// Cell (x, y) is centred on world (x * CellSize, floor height, y * CellSize).
    /// Furniture is placed on a fine grid of FinePerCell steps per cell. Only the
    /// Front (-Z) and Right (+X) walls face the isometric camera, so only they are
    /// built.
    /// </summary>
    public class RoomManager : MonoBehaviour
    {
        /// <summary>The four sides of a cell, in furniture rotation order.</summary>
        public enum WallSide { Front, Right, Back, Left }

        /// <summary>Fine grid steps per cell.</summary>
        private const int FinePerCell = 4;
        /// <summary>How tall a wall stands above its floor.</summary>
        private const float WallHeight = 3f;
        /// <summary>Y of the ground floor's surface.</summary>
        private const float GroundY = 0f;

        [SerializeField] private float cellSize = 0.765f;

        /// <summary>Set by SetWallPaint; until then the walls wear RoomLooks' current paint.</summary>
        private static Color? wallPaint;

        private Transform floorRoot;
        private Transform wallRoot;
        private Transform doorRoot;
        private readonly List<(Vector2Int cell, WallSide side)> doorSlots = new List<(Vector2Int, WallSide)>();

        /// <summary>Width and depth of one cell in world units.</summary>
        public float CellSize => cellSize;

        /// <summary>Y of the ground floor's surface.</summary>
        public float FloorSurfaceY => GroundY;

        /// <summary>The loaded room's data; null before the first room.</summary>
        public RoomData CurrentRoom { get; private set; }

        /// <summary>The loaded room's floor plan; null before the first room.</summary>
        public RoomLayout Layout { get; private set; }

        /// <summary>The room's teleporter pads; null when the layout has none.</summary>
        public LevelTeleporter Pads { get; private set; }

        /// <summary>The cell the door opens onto.</summary>
        public Vector2Int DoorCell { get; private set; }

        /// <summary>The wall of DoorCell that holds the door.</summary>
        public WallSide DoorSide { get; private set; }

        /// <summary>The cell just inside the door, on the way in.</summary>
        public Vector2Int DoorFrontCell => DoorCell - Offset(DoorSide);

        public bool HasLevels => Layout != null && Layout.HasLevels;

        public int IslandCount => Layout != null ? Layout.IslandCount : 0;

        /// <summary>World X and Z of the farthest cell centre; the nearest is (0, 0).</summary>
        public Vector2 FloorMax
        {
            get
            {
                Vector2Int max = MaxCell();
                return new Vector2(max.x * cellSize, max.y * cellSize);
            }
        }

        /// <summary>The middle of the floor's bounds, on the ground.</summary>
        public Vector3 RoomCenter
        {
            get
            {
                Vector2 max = FloorMax;
                return new Vector3(max.x * 0.5f, GroundY, max.y * 0.5f);
            }
        }

        /// <summary>Only the walls facing the camera are drawn and can hold things.</summary>
        public static bool IsAllowedWallSide(WallSide side)
        {
            return side == WallSide.Front || side == WallSide.Right;
        }

        /// <summary>The cell a fine grid position lies in.</summary>
        public static Vector2Int FineToCoarse(Vector2Int fine)
        {
            return new Vector2Int(Mathf.FloorToInt(fine.x / (float)FinePerCell),
                                  Mathf.FloorToInt(fine.y / (float)FinePerCell));
        }

        /// <summary>Repaints the walls of every room, now and for rooms built later.</summary>
        public static void SetWallPaint(Color colour)
        {
            wallPaint = colour;
            foreach (RoomManager room in FindObjectsByType<RoomManager>(FindObjectsSortMode.None))
                room.PaintWalls();
        }

        private static Vector2Int Offset(WallSide side)
        {
            switch (side)
            {
                case WallSide.Front: return new Vector2Int(0, -1);
                case WallSide.Right: return new Vector2Int(1, 0);
                case WallSide.Back: return new Vector2Int(0, 1);
                default: return new Vector2Int(-1, 0);
            }
        }

        // ----------------------------------------------------------- loading

        /// <summary>
        /// Builds the room from its layout (RoomLayouts, by layout_id) and shows its
        /// saved looks and lighting when the data carries them.
        /// </summary>
        public void LoadRoom(RoomData data)
        {
            CurrentRoom = data;
            string layoutId = data != null && !string.IsNullOrEmpty(data.layout_id) ? data.layout_id : "square_medium";
            Layout = RoomLayouts.Get(layoutId);

            for (int i = transform.childCount - 1; i >= 0; i--)
            {
                Transform child = transform.GetChild(i);
                child.SetParent(null, false);
                Destroy(child.gameObject);
            }
            Pads = null;

            floorRoot = NewChild("Floor");
            wallRoot = NewChild("Walls");
            BuildFloor();
            BuildWalls();
            BuildStairs();
            if (Layout.teleporters != null && Layout.teleporters.Length > 0)
            {
                Pads = NewChild("Teleporters").gameObject.AddComponent<LevelTeleporter>();
                Pads.Init(this, Layout.teleporters);
            }
            FindDoorSlots();
            if (doorSlots.Count > 0)
            {
                DoorCell = doorSlots[0].cell;
                DoorSide = doorSlots[0].side;
            }

            if (data != null)
            {
                if (data.wall_colour != null) RoomLooks.SetSaved(data.wall_colour, data.floor_style, data.backdrop);
                int dark = RoomLighting.DarknessOf(data);
                if (dark >= 0) RoomLighting.SetDarkness(dark, true);
            }
        }

        /// <summary>Lays the floor again, in the current floor style.</summary>
        public void RebuildFloor()
        {
            if (Layout == null) return;
            if (floorRoot != null)
            {
                floorRoot.SetParent(null, false);
                Destroy(floorRoot.gameObject);
            }
            floorRoot = NewChild("Floor");
            BuildFloor();
        }

        /// <summary>
        /// Settles the door once the furniture is in: the first wall slot on the
        /// ground floor whose cell is not furnished and whose wall carries nothing,
        /// then builds its frame and mat.
        /// </summary>
        public void FinalizeDoor(Func<Vector2Int, bool> isFurnished, Func<Vector2Int, WallSide, bool> hasWallItem)
        {
            if (Layout == null || doorSlots.Count == 0) return;
            foreach (var slot in doorSlots)
            {
                if (isFurnished(slot.cell) || isFurnished(slot.cell - Offset(slot.side))
                    || hasWallItem(slot.cell, slot.side)) continue;
                DoorCell = slot.cell;
                DoorSide = slot.side;
                break;
            }
            if (doorRoot != null)
            {
                doorRoot.SetParent(null, false);
                Destroy(doorRoot.gameObject);
            }
            RoomDoor.Build(this, DoorCell, DoorSide);
            doorRoot = transform.Find("RoomDoor");
        }

        private Transform NewChild(string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            return go.transform;
        }

        private void BuildFloor()
        {
            var sprites = Sprites();
            Sprite tile = sprites.FloorSprite(RoomLooks.Floor);
            foreach (Vector2Int c in Layout.cells)
            {
                if (Layout.IsStairCell(c)) continue;
                var go = new GameObject("Tile_" + c.x + "_" + c.y);
                go.transform.SetParent(floorRoot, false);
                go.transform.position = GridToWorld(c.x, c.y);
                go.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
                go.transform.localScale = new Vector3(cellSize, cellSize, 1f);
                var sr = go.AddComponent<SpriteRenderer>();
                sr.sprite = tile;
                sr.sortingOrder = -100;
            }
        }

        private void BuildWalls()
        {
            Sprite wall = Sprites().WallSprite;
            foreach (Vector2Int c in Layout.cells)
            {
                foreach (WallSide side in new[] { WallSide.Front, WallSide.Right })
                {
                    if (!HasWall(c.x, c.y, side)) continue;
                    Vector3 floor = GridToWorld(c.x, c.y);
                    Vector2Int d = Offset(side);
                    var go = new GameObject("Wall_" + c.x + "_" + c.y + "_" + side);
                    go.transform.SetParent(wallRoot, false);
                    go.transform.position = floor + new Vector3(d.x * cellSize * 0.5f, WallHeight * 0.5f, d.y * cellSize * 0.5f);
                    go.transform.rotation = Quaternion.Euler(0f, side == WallSide.Right ? 90f : 0f, 0f);
                    go.transform.localScale = new Vector3(cellSize, WallHeight, 1f);
                    var sr = go.AddComponent<SpriteRenderer>();
                    sr.sprite = wall;
                    sr.color = WallColour();
                    sr.sortingOrder = -110;
                }
            }
        }

        /// <summary>Each staircase as its risers: one box per step, low to high.</summary>
        private void BuildStairs()
        {
            if (Layout.stairs == null) return;
            for (int s = 0; s < Layout.stairs.Count; s++)
            {
                RoomLayout.Stair stair = Layout.stairs[s];
                Transform root = NewChild("Stairway_" + s);
                Vector3 dir = new Vector3(stair.dir.x, 0f, stair.dir.y);
                Vector3 edge = GridToWorldFlat(stair.bottom) - dir * (cellSize * 0.5f);
                float run = cellSize * RoomLayout.StairLength / RoomLayout.StairSteps;
                for (int i = 0; i < RoomLayout.StairSteps; i++)
                {
                    float top = (i + 1) * RoomLayout.LevelHeight / RoomLayout.StairSteps;
                    var step = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    step.name = "Step_" + i;
                    step.transform.SetParent(root, false);
                    step.transform.position = edge + dir * (run * (i + 0.5f)) + Vector3.up * (top * 0.5f);
                    step.transform.rotation = Quaternion.LookRotation(dir);
                    step.transform.localScale = new Vector3(cellSize, top, run);
                }
            }
        }

        /// <summary>Every wall slot on the ground floor that a door could take, the
        /// ones nearest the middle of the right wall first.</summary>
        private void FindDoorSlots()
        {
            doorSlots.Clear();
            foreach (Vector2Int c in Layout.cells)
            {
                if (Layout.LevelOf(c) != 0 || Layout.IsReserved(c)) continue;
                foreach (WallSide side in new[] { WallSide.Right, WallSide.Front })
                {
                    Vector2Int inside = c - Offset(side);
                    if (HasWall(c.x, c.y, side) && IsValidCell(inside.x, inside.y) && !Layout.IsReserved(inside))
                        doorSlots.Add((c, side));
                }
            }
            Vector2 mid = new Vector2(MaxCell().x * 0.5f, MaxCell().y * 0.5f);
            doorSlots.Sort((a, b) =>
            {
                if (a.side != b.side) return a.side == WallSide.Right ? -1 : 1;
                float da = a.side == WallSide.Right ? Mathf.Abs(a.cell.y - mid.y) : Mathf.Abs(a.cell.x - mid.x);
                float db = b.side == WallSide.Right ? Mathf.Abs(b.cell.y - mid.y) : Mathf.Abs(b.cell.x - mid.x);
                if (da != db) return da.CompareTo(db);
                return a.cell.x != b.cell.x ? a.cell.x.CompareTo(b.cell.x) : a.cell.y.CompareTo(b.cell.y);
            });
        }

        private void PaintWalls()
        {
            if (wallRoot == null) return;
            foreach (SpriteRenderer sr in wallRoot.GetComponentsInChildren<SpriteRenderer>(true))
                sr.color = WallColour();
        }

        private static Color WallColour()
        {
            return wallPaint ?? RoomLooks.WallPaint(RoomLooks.Wall);
        }

        private TileSpriteGenerator Sprites()
        {
            var sprites = GetComponent<TileSpriteGenerator>();
            if (sprites == null) sprites = gameObject.AddComponent<TileSpriteGenerator>();
            return sprites;
        }

        private Vector2Int MaxCell()
        {
            var max = Vector2Int.zero;
            if (Layout != null && Layout.cells != null)
                foreach (Vector2Int c in Layout.cells)
                    max = new Vector2Int(Mathf.Max(max.x, c.x), Mathf.Max(max.y, c.y));
            return max;
        }

        // ------------------------------------------------------ grid and world

        public bool IsValidCell(int x, int y)
        {
            return Layout != null && Layout.HasCell(x, y);
        }

        /// <summary>The centre of a cell, at its floor's height.</summary>
        public Vector3 GridToWorld(int x, int y)
        {
            float h = Layout != null ? Layout.CellHeight(new Vector2Int(x, y)) : GroundY;
            return new Vector3(x * cellSize, h, y * cellSize);
        }

        /// <summary>A fine grid position in the world, at its cell's floor height.</summary>
        public Vector3 FineGridToWorld(int fineX, int fineY)
        {
            Vector2Int cell = FineToCoarse(new Vector2Int(fineX, fineY));
            float h = Layout != null ? Layout.CellHeight(cell) : GroundY;
            return new Vector3(fineX * cellSize / FinePerCell, h, fineY * cellSize / FinePerCell);
        }

        /// <summary>The cell under a world position.</summary>
        public Vector2Int WorldToGrid(Vector3 world)
        {
            return new Vector2Int(Mathf.RoundToInt(world.x / cellSize), Mathf.RoundToInt(world.z / cellSize));
        }

        private Vector3 GridToWorldFlat(Vector2Int c)
        {
            return new Vector3(c.x * cellSize, GroundY, c.y * cellSize);
        }

        /// <summary>How high the floor is under a world position: along a staircase
        /// the step there, elsewhere the cell's level.</summary>
        public float HeightAt(Vector3 world)
        {
            if (Layout == null) return GroundY;
            Vector2Int cell = WorldToGrid(world);
            RoomLayout.Stair stair;
            int index;
            if (Layout.TryGetStair(cell, out stair, out index))
            {
                Vector3 fromEdge = world - (GridToWorldFlat(stair.bottom) - new Vector3(stair.dir.x, 0f, stair.dir.y) * (cellSize * 0.5f));
                float u = (fromEdge.x * stair.dir.x + fromEdge.z * stair.dir.y) / cellSize;
                return RoomLayout.StairHeight(u);
            }
            return Layout.CellHeight(cell);
        }

        /// <summary>
        /// Where a ray first meets the floor of a cell, at that cell's height. When
        /// it meets no cell, the point where it crosses the ground plane and false.
        /// </summary>
        public bool RayToFloor(Ray ray, out Vector3 hit)
        {
            hit = Vector3.zero;
            float best = float.MaxValue;
            bool found = false;
            if (Layout != null && Mathf.Abs(ray.direction.y) > 0.0001f)
            {
                foreach (Vector2Int c in Layout.cells)
                {
                    float t = (Layout.CellHeight(c) - ray.origin.y) / ray.direction.y;
                    if (t < 0f || t >= best) continue;
                    Vector3 p = ray.GetPoint(t);
                    if (WorldToGrid(p) != c) continue;
                    best = t;
                    hit = p;
                    found = true;
                }
            }
            if (found) return true;
            if (Mathf.Abs(ray.direction.y) > 0.0001f)
            {
                float t0 = (GroundY - ray.origin.y) / ray.direction.y;
                if (t0 >= 0f) hit = ray.GetPoint(t0);
            }
            return false;
        }

        /// <summary>
        /// The orthographic size that shows the whole room, walls included, from the
        /// main camera's angle at this aspect.
        /// </summary>
        public float FitViewSize(float aspect)
        {
            Camera cam = Camera.main;
            Quaternion view = cam != null ? cam.transform.rotation : Quaternion.Euler(30f, 135f, 0f);
            Vector3 right = view * Vector3.right;
            Vector3 up = view * Vector3.up;
            Vector2 max = FloorMax;
            float pad = cellSize * 0.5f;
            float minX = float.MaxValue, maxX = float.MinValue, minY = float.MaxValue, maxY = float.MinValue;
            for (int i = 0; i < 8; i++)
            {
                var corner = new Vector3((i & 1) != 0 ? max.x + pad : -pad,
                                         (i & 4) != 0 ? WallHeight : GroundY,
                                         (i & 2) != 0 ? max.y + pad : -pad);
                float px = Vector3.Dot(corner, right), py = Vector3.Dot(corner, up);
                minX = Mathf.Min(minX, px); maxX = Mathf.Max(maxX, px);
                minY = Mathf.Min(minY, py); maxY = Mathf.Max(maxY, py);
            }
            float half = Mathf.Max((maxY - minY) * 0.5f, (maxX - minX) * 0.5f / Mathf.Max(0.01f, aspect));
            return half * 1.05f;
        }

        // ------------------------------------------------ levels and islands

        public int LevelOf(Vector2Int c)
        {
            return Layout != null ? Layout.LevelOf(c) : 0;
        }

        public bool IsStairCell(Vector2Int c)
        {
            return Layout != null && Layout.IsStairCell(c);
        }

        /// <summary>Stairs and teleporter pads, where the pads are now.</summary>
        public bool IsReservedCell(Vector2Int c)
        {
            if (Layout == null) return false;
            if (Layout.IsStairCell(c)) return true;
            return Pads != null ? Pads.PadAt(c) >= 0 : Layout.IsReserved(c);
        }

        /// <summary>May a walker step straight from a to b (levels and stairs)?</summary>
        public bool CanStep(Vector2Int a, Vector2Int b)
        {
            return Layout == null || Layout.CanStep(a, b);
        }

        public bool SameIsland(Vector2Int a, Vector2Int b)
        {
            return Layout == null || Layout.SameIsland(a, b);
        }

        // ------------------------------------------------------------- walls

        /// <summary>A drawn wall stands on this side of the cell: the floor ends there
        /// and the side faces the camera.</summary>
        public bool HasWall(int x, int y, WallSide side)
        {
            if (!IsAllowedWallSide(side) || !IsValidCell(x, y)) return false;
            Vector2Int n = new Vector2Int(x, y) + Offset(side);
            return !IsValidCell(n.x, n.y);
        }

        /// <summary>The floor across this side of the cell is higher: its edge stands
        /// like a low wall.</summary>
        public bool HasCliff(int x, int y, WallSide side)
        {
            return CliffHeight(x, y, side) > 0f;
        }

        /// <summary>How far the floor across this side rises above this cell's; 0 when
        /// it does not.</summary>
        public float CliffHeight(int x, int y, WallSide side)
        {
            Vector2Int c = new Vector2Int(x, y);
            Vector2Int n = c + Offset(side);
            if (Layout == null || !IsValidCell(x, y) || !IsValidCell(n.x, n.y)) return 0f;
            if (Layout.IsStairCell(c) || Layout.IsStairCell(n)) return 0f;
            float rise = Layout.CellHeight(n) - Layout.CellHeight(c);
            return rise > 0.01f ? rise : 0f;
        }

        // ------------------------------------------------------------ spawns

        /// <summary>A free cell near the middle of the room.</summary>
        public Vector2Int GetSpawnPosition(HashSet<Vector2Int> occupied = null, Func<Vector2Int, bool> blocked = null)
        {
            Vector2Int max = MaxCell();
            return NearestFree(new Vector2Int(Mathf.RoundToInt(max.x * 0.5f), Mathf.RoundToInt(max.y * 0.5f)), occupied, blocked);
        }

        /// <summary>The door cell, or the free cell nearest it.</summary>
        public Vector2Int GetDoorSpawn(HashSet<Vector2Int> occupied, Func<Vector2Int, bool> blocked)
        {
            return NearestFree(DoorCell, occupied, blocked);
        }

        /// <summary>
        /// The free floor cell nearest a start, ring by ring: valid, not a stair or
        /// pad, nobody on it and nothing blocking it. The start itself when none is.
        /// </summary>
        private Vector2Int NearestFree(Vector2Int start, HashSet<Vector2Int> occupied, Func<Vector2Int, bool> blocked)
        {
            if (Layout == null) return start;
            Vector2Int max = MaxCell();
            int reach = Mathf.Max(max.x, max.y) + Mathf.Max(Mathf.Abs(start.x), Mathf.Abs(start.y)) + 1;
            for (int r = 0; r <= reach; r++)
            {
                for (int dx = -r; dx <= r; dx++)
                    for (int dy = -r; dy <= r; dy++)
                    {
                        if (Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dy)) != r) continue;
                        var c = new Vector2Int(start.x + dx, start.y + dy);
                        if (!IsValidCell(c.x, c.y) || IsReservedCell(c)) continue;
                        if (occupied != null && occupied.Contains(c)) continue;
                        if (blocked != null && blocked(c)) continue;
                        return c;
                    }
            }
            return start;
        }
    }
}
