using System;
using System.Collections.Generic;
using UnityEngine;

namespace NorsaVia.Room
{
    /// <summary>
    /// A room's floor plan: which grid cells exist, plus its raised levels,
    /// staircases and teleporter cells.
    /// </summary>
    [Serializable]
    public class RoomLayout
    {
        public string id;
        public string displayName;
        public string description;
        public int previewWidth;
        public int previewHeight;
        public HashSet<Vector2Int> cells;
        public bool officialOnly;
        public int  minAchievements;

        public RoomLayout(string id, string displayName, string description,
            int previewW, int previewH, HashSet<Vector2Int> cells)
        {
            this.id = id;
            this.displayName = displayName;
            this.description = description;
            previewWidth = previewW;
            previewHeight = previewH;
            this.cells = cells;
        }

        public bool HasCell(int x, int y)
        {
            return cells != null && cells.Contains(new Vector2Int(x, y));
        }

        // ----------------------------------------------------- level options

        public const float LevelHeight = 1.2f;   // each raised storey, above the last
        public const int StairLength = 3;        // cells a staircase occupies
        public const int StairSteps = 6;         // risers the steps form, low→high

        /// <summary>
        /// Which level each raised cell is on; a cell not listed is on the
        /// ground floor (0).
        /// </summary>
        public Dictionary<Vector2Int, int> levels;

        /// <summary>The staircases linking them.</summary>
        public List<Stair> stairs;

        /// <summary>Cells that link one part of the building to another.</summary>
        public Vector2Int[] teleporters;
        public struct Stair
        {
            public Vector2Int bottom; // cell where the climbing begins
            public Vector2Int dir;    // the way it climbs, one step per cell

            public Vector2Int Cell(int i) { return bottom + dir * i; }
            public Vector2Int BottomLanding { get { return bottom - dir; } }
            public Vector2Int TopLanding { get { return bottom + dir * StairLength; } }
        }

        public bool HasLevels
        {
            get
            {
                return (levels != null && levels.Count > 0) ||
                       (stairs != null && stairs.Count > 0) ||
                       (teleporters != null && teleporters.Length > 0);
            }
        }

        private Dictionary<Vector2Int, int> islandOf;  // cell → part it belongs to
        private int islandCount;

        /// <summary>
        /// How many separate parts the building is in — 1 for a single clump.
        /// </summary>
        public int IslandCount
        {
            get { BuildIslands(); return islandCount; }
        }

        public int IslandOf(Vector2Int c)
        {
            BuildIslands();
            int index;
            return islandOf.TryGetValue(c, out index) ? index : -1;
        }

        public bool SameIsland(Vector2Int a, Vector2Int b)
        {
            return IslandOf(a) == IslandOf(b);
        }

        private void BuildIslands()
        {
            if (islandOf != null) return;
            islandOf = new Dictionary<Vector2Int, int>();
            // Flood-fill over the cells themselves, one step at a time; teleporters
            // do not join parts here.
            var ordered = new List<Vector2Int>(cells ?? new HashSet<Vector2Int>());
            ordered.Sort((a, b) => a.x != b.x ? a.x.CompareTo(b.x) : a.y.CompareTo(b.y));
            Vector2Int[] dirs = { Vector2Int.up, Vector2Int.down, Vector2Int.left, Vector2Int.right };
            islandCount = 0;
            foreach (var start in ordered)
            {
                if (islandOf.ContainsKey(start)) continue;
                var q = new Queue<Vector2Int>();
                q.Enqueue(start);
                islandOf[start] = islandCount;
                while (q.Count > 0)
                {
                    var c = q.Dequeue();
                    foreach (var d in dirs)
                    {
                        var n = c + d;
                        if (!cells.Contains(n) || islandOf.ContainsKey(n)) continue;
                        islandOf[n] = islandCount;
                        q.Enqueue(n);
                    }
                }
                islandCount++;
            }
        }

        public int LevelOf(Vector2Int c)
        {
            int l;
            return levels != null && levels.TryGetValue(c, out l) ? l : 0;
        }

        public bool TryGetStair(Vector2Int c, out Stair stair, out int index)
        {
            if (stairs != null)
                foreach (var s in stairs)
                    for (int i = 0; i < StairLength; i++)
                        if (s.Cell(i) == c)
                        {
                            stair = s;
                            index = i;
                            return true;
                        }
            stair = default(Stair);
            index = -1;
            return false;
        }

        public bool IsStairCell(Vector2Int c)
        {
            Stair s;
            int i;
            return TryGetStair(c, out s, out i);
        }

        /// <summary>
        /// How high a cell's floor sits. Off the stairs it is just LevelOf — the
        /// whole of a raised level is one flat deck. On a staircase it is the
        /// step height at the middle of that cell.
        /// </summary>
        public float CellHeight(Vector2Int c)
        {
            int i;
            RoomLayout.Stair s;
            if (TryGetStair(c, out s, out i))
            {
                return StairHeight(i + 0.5f);
            }
            return (float)LevelOf(c) * LevelHeight;
        }

        /// <summary>
        /// A height along the whole climb: u is the distance covered, 0 being the
        /// bottom landing's edge and StairLength the top's.
        /// </summary>
        public static float StairHeight(float u)
        {
            float f = Mathf.Clamp01(u / StairLength);
            float scaled = f * StairSteps + 0.0001f;   // the tiny nudge keeps it on the riser it reached, not next to it
            int step = Mathf.Min(StairSteps - 1, Mathf.FloorToInt(scaled));
            return (step + 1) * LevelHeight / StairSteps;
        }

        /// <summary>
        /// May you walk between two cells? Off the stairs only on the same level;
        /// a staircase is entered and left straight along its ends, joining the
        /// ground floor to level 1.
        /// </summary>
        public bool CanStep(Vector2Int a, Vector2Int b)
        {
            Stair sa, sb;
            int ia, ib;
            bool onA = TryGetStair(a, out sa, out ia);
            bool onB = TryGetStair(b, out sb, out ib);

            var d = b - a;
            if (!onA && !onB) return LevelOf(a) == LevelOf(b);
            if (Mathf.Abs(d.x) + Mathf.Abs(d.y) != 1) return false; // no diagonals up a stair
            if (onA && onB) return sa.bottom == sb.bottom && Mathf.Abs(ia - ib) == 1;
            if (onA)
            {
                // step off onto a deck — up onto the top landing, or back down to the ground
                if (d == sa.dir && ia == StairLength - 1) return LevelOf(b) == 1;
                if (d == -sa.dir && ia == 0) return LevelOf(b) == 0;
                return false;
            }
            // step onto the staircase — from the ground, or down from the top landing
            if (d == sb.dir && ib == 0) return LevelOf(a) == 0;
            if (d == sb.dir *-1 && ib == 2) return LevelOf(a) == 1;
            return false;
        }

        // ----------------------------------------------------- staircases

        /// <summary>True if this cell is part of a staircase or is a teleporter.</summary>
        public bool IsReserved(Vector2Int c)
        {
            if (IsStairCell(c)) return true;
            if (teleporters != null)
                foreach (var t in teleporters)
                    if (t == c) return true;
            return false;
        }
    }
}
