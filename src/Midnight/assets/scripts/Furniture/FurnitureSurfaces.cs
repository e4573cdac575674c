/*
 * Works out where a small item rests on furniture that has surfaces. BuildBoards scales an item
 * id's board specs into flat rectangles, Rotate turns them with the furniture, and Resolve
 * searches them for a resting spot near a tile. ScaleFor gives the scale that turns a mesh into
 * its placed size. EstimateItem uses that scale to produce the half extents and height that
 * Resolve takes for the item being placed.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NorsaVia.Furniture
{
    public static class FurnitureSurfaces
    {
        /// <summary>
        /// Assumed board thickness, subtracted when measuring the free height under a higher board.
        /// </summary>
        public const float BoardThickness = 0.03f;
        /// <summary>
        /// World-unit tolerance by which an item may exceed a board and still count as fitting.
        /// </summary>
        public const float FitSlack = 0.01f;
        /// <summary>
        /// Furthest an item may be moved along a board from the requested tile when snapping onto
        /// it.
        /// </summary>
        public const float MaxSlide = 0.12f;

        public static List<SurfaceBoard> BuildBoards(string itemId,
            double sx, double sy, double sz)
        {
            var boards = new List<SurfaceBoard>();
            // An id with no entry yields an empty list. Each spec is height, x min, x max, z min,
            // z max, and becomes a centre plus half extents. For example, {0.5, -0.4, 0.4, -0.2,
            // 0.2} at scale 1 gives y 0.5, centre 0,0 and halves 0.4 by 0.2.
            if (!SurfaceTable.Boards.TryGetValue(itemId, out float[][] specs))
                return boards;
            foreach (var s in specs)
            {
                boards.Add(new SurfaceBoard {
                    y  = (float)(s[0] * sy),
                    cx = (float)((s[1] + s[2]) * 0.5 * sx),
                    cz = (float)((s[3] + s[4]) * 0.5 * sz),
                    hx = (float)((s[2] - s[1]) * 0.5 * sx),
                    hz = (float)((s[4] - s[3]) * 0.5 * sz),
                });
            }
            return boards;
        }

        public static SurfaceBoard Rotate(SurfaceBoard b, int quarterTurns)
        {
            // Any count, including a negative one, is normalised to 0..3, so -1 becomes 3. Each
            // quarter turn maps the centre (x, z) to (z, -x) and swaps the half extents.
            int n = ((quarterTurns % 4) + 4) % 4;
            for (int i = 0; i < n; i++) {
                float ncx = b.cz;
                float ncz = -b.cx;
                b.cx = ncx;
                b.cz = ncz;
                float nhx = b.hz;
                b.hz = b.hx;
                b.hx = nhx;
            }
            return b;
        }

        public static bool Resolve(IList<SurfaceBoard> boards, bool wall,
            Vector2 tile, Vector2 half, float height,
            out Vector3 pos, bool wallBoardsFirstWhenNoFit = true,
            float ceiling = float.MaxValue)
        {
            // If no board is found, pos keeps the tile position at height 0 unless the fallback at
            // the end moves it.
            pos = new Vector3(tile.x, 0f, tile.y);
            if (boards == null || boards.Count == 0) return false;

            var order = new List<int>();
            for (int i = 0; i < boards.Count; i++) order.Add(i);
            // Indices are sorted by board height, so the wall branch tries the lowest board first
            // and the fallback uses the lowest.
            order.Sort((a, b) => boards[a].y.CompareTo(boards[b].y));

            // When wall is false, the item keeps the tile position and takes only the height of
            // the nearest board. Distance runs from the tile to the board rectangle and is zero
            // inside it. On a tie the higher board wins, and the first board always beats the
            // initial maximum.
            if (!wall) {
                int best = -1;
                float bestD = float.MaxValue;
                foreach (int i in order) {
                    var b = boards[i];
                    float dx = Mathf.Max(0f, Mathf.Abs(tile.x - b.cx) - b.hx);
                    float dz = Mathf.Max(0f, Mathf.Abs(tile.y - b.cz) - b.hz);
                    float d2 = dx * dx + dz * dz;
                    if (d2 < bestD - 1e-9f || (Mathf.Abs(d2 - bestD) <= 1e-9f && best >= 0 && b.y > boards[best].y)) {
                        bestD = d2;
                        best = i;
                    }
                }
                var b2 = boards[best];
                pos.y = b2.y;
                // Returns whether the item's half extents around the tile fit inside that board,
                // allowing FitSlack.
                return Mathf.Abs(tile.x - b2.cx) + half.x <= b2.hx + FitSlack
                    && Mathf.Abs(tile.y - b2.cz) + half.y <= b2.hz + FitSlack;
            }

            foreach (int i in order) {
                var b = boards[i];
                // Boards smaller than the item on either axis, beyond FitSlack, are skipped.
                if (half.x * 2f > b.hx * 2f + FitSlack || half.y * 2f > b.hz * 2f + FitSlack)
                    continue;

                // These bounds give the range of centres that keep the item on the board. When the
                // item exceeds the board by no more than FitSlack, lo can end up above hi, so Min
                // and Max order the bounds before clamping.
                float loX = b.cx - b.hx + half.x,
                      hiX = b.cx + b.hx - half.x,
                      loZ = b.cz - b.hz + half.y,
                      hiZ = b.cz + b.hz - half.y;
                // The item slides only along the board's longer axis and is centred on the shorter
                // one. If the needed slide exceeds MaxSlide, the board is rejected.
                bool crossEdge = b.hx >= b.hz;
                float cx = crossEdge ? Mathf.Clamp(tile.x, Mathf.Min(loX, hiX), Mathf.Max(loX, hiX)) : b.cx;
                float cz = crossEdge ? b.cz          : Mathf.Clamp(tile.y, Mathf.Min(loZ, hiZ), Mathf.Max(loZ, hiZ));
                if ((crossEdge ? Mathf.Abs(cx - tile.x) : Mathf.Abs(cz - tile.y)) > MaxSlide) continue;

                // Free height is the gap to the lowest higher board that overlaps the item's
                // footprint, less BoardThickness. Boards within 0.02 of this one's height are
                // ignored. For example, a board at 0.3 under one at 0.7 leaves 0.37, so an item
                // 0.4 tall is rejected.
                float above = float.MaxValue;
                foreach (int o in order) {
                    var other = boards[o];
                    if (other.y <= b.y + 0.02f) continue;
                    if (Mathf.Abs(cx - other.cx) >= other.hx + half.x) continue;
                    if (Mathf.Abs(cz - other.cz) >= other.hz + half.y) continue;
                    above = Mathf.Min(above, other.y - BoardThickness - b.y);
                }
                if (above < height) continue;
                if (b.y + height > ceiling) continue;

                pos = new Vector3(cx, b.y, cz);
                return true;
            }

            // When nothing fits, pos may still snap onto the lowest board, clamped along its
            // longer axis, but the result stays false.
            if (wallBoardsFirstWhenNoFit) {
                var b = boards[order[0]];
                pos = new Vector3(Mathf.Clamp(tile.x, b.cx - b.hx, b.cx + b.hx), b.y, b.cz);
                if (b.hx < b.hz) pos = new Vector3(b.cx, b.y, Mathf.Clamp(tile.y, b.cz - b.hz, b.cz + b.hz));
            }
            return false;
        }

        /// <summary>
        /// Starts from the normalisation scale for the mesh and grid size. A footprintCoverage
        /// below 1 replaces it with one uniform scale that fits the mesh within that fraction of
        /// the footprint on both axes. For example, grid 2 by 1, cell 1, coverage 0.5 and mesh 2 by
        /// 0.5 give min(1/2, 0.5/0.5) = 0.5. A near-zero mesh size falls back to that axis's
        /// normalisation scale, and modelStretch is applied last, per axis.
        /// </summary>
        public static void ScaleFor(FurnitureData data, double meshW, double meshD, double cellSize,
            out double sx, out double sy, out double sz)
        {
            FurnitureFootprintMath.NormalizationScale(
                meshW, meshD,
                data.gridSize.x, data.gridSize.y, cellSize,
                out sx, out sy, out sz);
            if (data.footprintCoverage < 1f) {
                float cv = Mathf.Clamp01(data.footprintCoverage);
                double fitX = data.gridSize.x * cellSize * cv;
                double fitZ = data.gridSize.y * cellSize * cv;
                double s    = System.Math.Min(meshW > 1e-6 ? fitX / meshW : sx,
                                              meshD > 1e-6 ? fitZ / meshD : sz);
                sx = sy = sz = s;
            }
            sx *= data.modelStretch.x;
            sy *= data.modelStretch.y;
            sz *= data.modelStretch.z;
        }

        public static bool EstimateItem(FurnitureData d, float cellSize, int rotation,
            out Vector2 half, out float height)
        {
            // These defaults, a fifth of a cell each way and height 0.2, remain when the item is
            // null or has no size entry, and false is returned.
            half = new Vector2(cellSize * 0.2f, cellSize * 0.2f);
            height = 0.2f;
            if (d == null || !SurfaceTable.ItemSizes.TryGetValue(d.id, out float[] size))
                return false;
            ScaleFor(d, size[0], size[2], cellSize, out double sx, out double sy, out double sz);
            float w = (float)(size[0] * sx), dp = (float)(size[2] * sz);
            height = (float)(size[1] * sy);
            // Size is width, height, depth. An odd rotation swaps width and depth in the half
            // extents.
            half = (rotation & 1) == 1 ? new Vector2(dp * 0.5f, w * 0.5f)
                                       : new Vector2(w * 0.5f, dp * 0.5f);
            return true;
        }
    }
}
