using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace NorsaVia.Room
{
    /// <summary>
    /// Room floorplan grid.
    /// </summary>
    [Serializable]
    public class RoomLayout
    {
        public string id;
        public string displayName;
        public string description;
        public int width;
        public int height;

        [NonSerialized] public HashSet<Vector2Int> floorCells = new();
        [NonSerialized] public Dictionary<Vector2Int, int> levels = new(); // cell -> level offset (0 ground)

        // Stairs: tapping the bottom cell walks the player up to the top cell.
        [NonSerialized] public List<Stair> stairs = new List<Stair>();
        [NonSerialized] public Vector2Int[] teleporters = new Vector2Int[0];
        [NonSerialized] public bool officialOnly;
        [NonSerialized] public int minAchievements;

        public RoomLayout(string id, string displayName, string description, int width, int height, HashSet<Vector2Int> floorCells)
        {
            this.id = id;
            this.displayName = displayName;
            this.description = description;
            this.width = width;
            this.height = height;
            this.floorCells = floorCells;
        }

        public class Stair
        {
            public Vector2Int bottom;     // the lower-level cell the player taps from
            public Vector2Int top;        // the upper-level cell they end on
            public Vector2Int dir;        // the climb direction
            public int Cols => 1;
            public int Rows => 1;
        }
    }
}
