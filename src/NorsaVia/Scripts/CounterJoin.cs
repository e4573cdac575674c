using System;
using UnityEngine;

namespace NorsaVia.Furniture
{
    /// <summary>
    /// The counter is built from modular pieces: ends (counter_end_), corners
    /// (counter_corner_) and plain joining runs (counter_). This works out which
    /// way a piece should face so it joins its neighbours.
    /// </summary>
    public static class CounterJoin
    {
        public static bool IsCounter(string id) => id != null && id.StartsWith("counter_");
        private static bool IsEnd(string id) => id.StartsWith("counter_end_");
        private static bool IsCorner(string id) => id.StartsWith("counter_corner_");

        /// <summary>The cell offsets a piece joins towards at the given rotation:
        /// one for an end, two for a corner, both ends for a run.</summary>
        public static Vector2Int[] JoinDirs(string id, int rotation)
        {
            Vector2Int Turn(Vector2Int v, int steps)
            {
                for (int i = 0; i < ((steps % 4) + 4) % 4; i++) v = new Vector2Int(v.y, -v.x);
                return v;
            }
            var along = Turn(new Vector2Int(-1, 0), rotation); // the run's own axis here
            var around = Turn(new Vector2Int(0, -1), rotation);
            if (IsEnd(id)) return new[] { along };
            if (IsCorner(id)) return new[] { along, around };
            return new[] { along, -along }; // a run carries its joins at both ends
        }

        /// <summary>Rotation a counter piece should take given its neighbours
        /// (null from the lookup = that cell is empty). A run copies the rotation
        /// of a joining run; otherwise the rotation that makes the most joins wins,
        /// keeping the current one on a tie.</summary>
        public static int Suggest(string id, int current, Func<Vector2Int, (string id, int rot)?> pieceAt)
        {
            bool Joins(Vector2Int from)
            {
                var p = pieceAt(from);
                if (p == null || !IsCounter(p.Value.id)) return false; // only counter pieces join
                foreach (var d in JoinDirs(p.Value.id, p.Value.rot))
                    if (d == -from) return true;
                return false;
            }
            int Score(int r)
            {
                int s = 0;
                foreach (var d in JoinDirs(id, r)) if (Joins(d)) s++;
                return s;
            }
            if (!IsCounter(id)) return current;
            var dirs = new[] { new Vector2Int(1, 0), new Vector2Int(-1, 0), new Vector2Int(0, 1), new Vector2Int(0, -1) };
            if (!IsEnd(id) && !IsCorner(id))
            {
                // a run copies the rotation of a joining run
                foreach (var d in dirs)
                {
                    var p = pieceAt(d);
                    if (p != null && IsCounter(p.Value.id) && !IsEnd(p.Value.id) && !IsCorner(p.Value.id) && Joins(d)) return p.Value.rot;
                }
            }
            // otherwise pick the rotation that makes the most joins
            var best = current;
            int bestS = Score(current);
            for (int i = 1; i < 4; i++)
            {
                int r = (current + i) % 4;
                int s = Score(r);
                if (s > bestS) { best = r; bestS = s; }
            }
            return best;
        }
    }
}
