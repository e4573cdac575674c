using UnityEngine;

namespace NorsaVia.Furniture
{
    [System.Serializable]
    public class FurnitureData
    {
        public string id;
        public string displayName;
        public FurnitureCategory category;
        public Vector2Int gridSize;
        public float spriteHeight;
        public bool canSitOn;
        public bool canWalkOver;
        public bool isPlacementSurface;
        public float surfaceTopHeight;      // World height of surface top (for items on counters)
        public bool canStandOnSurface;      // Whether characters can walk on top of this surface
        public bool Is3D => !string.IsNullOrEmpty(modelPath);
        public SitType sitType;
        public Vector3 sitOffset;
        public float sitSeatTopHeight;      // World-space Y of the surface the character's
                                            // feet rest on (e.g. the cushion of an armchair
                                            // or the work surface of a computer chair)
        public Vector3[] additionalSeatOffsets;
        public Color placeholderColor;
        public bool hiddenInShop;
        public string group;
        public string description;
        public bool isGameCabinet;

        // 3D model fields
        public string modelPath;
        public FurnitureMountType mountType;

        /// <summary>Wall mount height in meters above floor. 0 for floor/surface items.</summary>
        public float wallMountHeight;
        public float modelScale;             // Scale multiplier for the 3D model (default 1)
        public float modelYOffset;           // Vertical offset from fit-grid-cell Y1
        public float footprintCoverage = 1f; // footprint inset from tile edge (1 = full tile)
        public LightSource lightSource;       // This item glows at night

        // Per-model placement tuning. We place by the whole model's
        // axis-aligned bounding box, not by the glTF origin.
        // baseCenterOffset = x/z of the bounding-box center and baseSize is its
        // width/depth, both measured at modelScale 1. Leave both zero to skip
        // normalization.
        public Vector3 baseCenterOffset;
        public Vector2 baseSize;
        /// <summary>
        /// Non-uniform scale for the editor/procedural 3D preview only.
        /// Leave one at 1; other two raise or lower model height (Y) versus footprint.
        /// </summary>
        public Vector3 modelStretch = Vector3.one;

        /// <summary>
        /// By default (child node empty) we normalize the whole model root. For a
        /// model that is several independent props in one file, modelChildNode names
        /// the single node to show and rotate while everything else is hidden.
        /// Rotation offset is applied after so the front still faces the grid.
        /// </summary>
        public string modelChildNode;
        public float modelRotationOffset;

        /// <summary>Cells this furniture occupies when anchored at grid origin (0,0), footprint from (0,0). Rotation pivots on the anchor cell.</summary>
        public Vector2Int[] customCells;

        public FurnitureData(string id, string displayName, FurnitureCategory category,
            int gridW, int gridH, float height, Color color,
            bool isSeat = false, bool isWalkThrough = false)
        {
            this.id = id;
            this.displayName = displayName;
            this.category = category;
            this.gridSize = new Vector2Int(gridW, gridH);
            this.spriteHeight = height;
            this.placeholderColor = color;
            this.canSitOn = isSeat;
            this.canWalkOver = isWalkThrough;
            this.modelScale = 1f;
        }

        public FurnitureData(string id, string displayName, FurnitureCategory category,
            int gridW, int gridH, float height, Color color, string modelPath,
            float modelScale = 1f, float modelYOffset = 0f, bool isSeat = false, bool isWalkThrough = false)
            : this(id, displayName, category, gridW, gridH, height, color, isSeat, isWalkThrough)
        {
            this.modelPath = modelPath;
            this.modelScale = modelScale;
            this.modelYOffset = modelYOffset;
        }

        /// <summary>
        /// 3D constructor that picks one node out of a multi-prop model.
        /// rotOffset is degrees about Y, applied after the grid rotation.
        /// </summary>
        public FurnitureData(string id, string displayName, FurnitureCategory category,
            int gridW, int gridH, float height, Color color, string modelPath,
            string childNode,
            float modelScale = 1f, float modelYOffset = 0f, float rotOffset = 0f,
            bool isSeat = false, bool isWalkThrough = false)
            : this(id, displayName, category, gridW, gridH, height, color, modelPath,
                   modelScale, modelYOffset, isSeat, isWalkThrough)
        {
            this.modelChildNode = childNode;
            this.modelRotationOffset = rotOffset;
        }

        /// <summary>
        /// Cells occupied at the given rotation, shifted so the lowest cell sits at (0,0).
        /// </summary>
        public Vector2Int[] GetCells(int rotation)
        {
            if (customCells == null)
            {
                FurnitureFootprintMath.SwappedFootprint(gridSize.x, gridSize.y, rotation, out int w, out int d);
                var rect = new Vector2Int[w * d];
                int i = 0;
                for (int x = 0; x < w; x++)
                    for (int y = 0; y < d; y++)
                        rect[i++] = new Vector2Int(x, y);
                return rect;
            }

            var rotated = FurnitureFootprintMath.RotateAndNormalizeCells(ToIntArrays(customCells), rotation);
            var cells = new Vector2Int[rotated.Length];
            for (int i = 0; i < rotated.Length; i++)
                cells[i] = new Vector2Int(rotated[i][0], rotated[i][1]);
            return cells;
        }

        private static int[][] ToIntArrays(Vector2Int[] cells)
        {
            var arr = new int[cells.Length][];
            for (int i = 0; i < cells.Length; i++)
                arr[i] = new[] { cells[i].x, cells[i].y };
            return arr;
        }
    }

    /// <summary>
    /// Glow a piece of furniture emits at night.
    /// </summary>
    [System.Serializable]
    public class LightSource
    {
        /// <summary>Flicker amplitude.</summary>
        public float flicker;
        /// <summary>The flame/bulb's own light colour. Open-bulb lamps: warm.</summary>
        public Color color = new Color(1f, 0.78f, 0.45f);
        /// <summary>World range in tiles.</summary>
        public float rangeTiles = 3.0f;
        /// <summary>Total light intensity.</summary>
        public float intensity = 3f;
        /// <summary>Metres above the anchor tile's bottom edge where the bulb sits (1 cell = 1 metre).</summary>
        public float bulbHeight = 0.85f;
        /// <summary>Subtle pooling light on the table surface, tiles (0 = none).</summary>
        public float poolTiles = 1.8f;
        public float poolStrength = 0.55f;
        /// <summary>Faint external bloom around the whole lamp, tiles (0 = none).</summary>
        public float glowTiles = 0.9f;
        public float glowStrength = 0.7f;
        /// <summary>Brightness multiplier on the emissive shade panel, on top of the shade tint's own brightness.</summary>
        public float shadeGlow = 4.2f;
        /// <summary>Shade tint.</summary>
        public Color shadeTint = Color.white;
        /// <summary>Extra daytime tint on the emissive shade only.</summary>
        public Color dayTint = Color.white;
    }

    public static class FurnitureFootprintMath
    {
        /// <summary>When true, NormalizationScale uses one scale on all three axes.</summary>
        public static bool UniformScale = true;

        public static void SwappedFootprint(int gridW, int gridD, int rotation, out int w, out int d)
        {
            w = gridW;
            d = gridD;
            int r = ((rotation % 4) + 4) % 4;
            if (r == 1 || r == 3)
            {
                w = gridD;
                d = gridW;
            }
        }

        /// <summary>Clockwise rotation in cell steps (+90 per step).</summary>
        public static void RotateCell(int x, int y, int steps, out int rx, out int ry)
        {
            rx = x;
            ry = y;
            int n = ((steps % 4) + 4) % 4;
            for (int i = 0; i < n; i++)
            {
                int t = rx;
                rx = ry;
                ry = -t;
            }
        }

        public static int[][] RotateAndNormalizeCells(int[][] cells, int steps)
        {
            if (cells == null || cells.Length == 0)
                return System.Array.Empty<int[]>();

            var rotated = new int[cells.Length][];
            int minX = int.MaxValue;
            int minY = int.MaxValue;
            for (int i = 0; i < cells.Length; i++)
            {
                RotateCell(cells[i][0], cells[i][1], steps, out int rx, out int ry);
                rotated[i] = new[] { rx, ry };
                if (rx < minX) minX = rx;
                if (ry < minY) minY = ry;
            }

            for (int i = 0; i < rotated.Length; i++)
            {
                rotated[i][0] -= minX;
                rotated[i][1] -= minY;
            }

            return rotated;
        }

        /// <summary>World X/Z center of the rotated footprint AABB for anchor at tile corner grid.</summary>
        public static void FootprintCenterWorld(
            double anchorX, double anchorY,
            int footprintW, int footprintD,
            double cellSize, double floorY,
            out double cx, out double cz)
        {
            cx = (anchorX + (footprintW - 1) / 2.0) * cellSize;
            cz = (anchorY + (footprintD - 1) / 2.0) * cellSize;
        }

        /// <summary>Expected tile rect in world XZ for anchor at tile corner grid.</summary>
        public static void ExpectedTileRectWorld(
            double anchorX, double anchorY,
            int footprintW, int footprintD,
            double cellSize,
            out double minX, out double minZ,
            out double maxX, out double maxZ)
        {
            minX = (anchorX - 0.5) * cellSize;
            minZ = (anchorY - 0.5) * cellSize;
            maxX = (anchorX - 0.5 + footprintW) * cellSize;
            maxZ = (anchorY - 0.5 + footprintD) * cellSize;
        }

        /// <summary>
        /// Scale that fits the mesh into the footprint in XZ; one scale on every axis
        /// when UniformScale is set, otherwise Y takes the smaller of X and Z.
        /// </summary>
        public static void NormalizationScale(double meshW, double meshD, int footprintW, int footprintD,
            double cellSize, out double sx, out double sy, out double sz)
        {
            double fx = footprintW * cellSize;
            double fz = footprintD * cellSize;
            // Footprint width goes on X and depth on Z.
            sx = meshW > 1e-6 ? fx / meshW : 1.0;
            sz = meshD > 1e-6 ? fz / meshD : 1.0;

            if (UniformScale)
            {
                double u = System.Math.Min(sx, sz);
                sx = u;
                sy = u;
                sz = u;
            }
            else
            {
                sy = System.Math.Min(sx, sz);
            }
        }

        /// <summary>World extents of the footprint after rotation quarter turns (+90 per step).</summary>
        public static void RotatedExtents(int gridW, int gridD, int rotation, double cellSize,
            out double ex, out double ez)
        {
            SwappedFootprint(gridW, gridD, rotation, out int w, out int d);
            ex = w * cellSize;
            ez = d * cellSize;
        }

        /// <summary>
        /// Cell of the given slot along a wall item's run: along Y for rotations 1 and 3, along X otherwise.
        /// </summary>
        public static void WallSlotCell(int anchorX, int anchorY, int slotIndex, int rotation,
            out int x, out int y)
        {
            int r = ((rotation % 4) + 4) % 4;
            if (r == 1 || r == 3)
            {
                x = anchorX;
                y = anchorY + slotIndex;
            }
            else
            {
                x = anchorX + slotIndex;
                y = anchorY;
            }
        }

        /// <summary>
        /// Coordinate of the wall's inner face plane: Z for rotations 0 and 2,
        /// X for rotations 1 and 3.
        /// </summary>
        public static double WallInnerFacePlane(int anchorX, int anchorY, int rotation, double cellSize)
        {
            switch (((rotation % 4) + 4) % 4)
            {
                case 0: return (anchorY - 0.5) * cellSize;
                case 1: return (anchorX + 0.5) * cellSize;
                case 2: return (anchorY + 0.5) * cellSize;
                default: return (anchorX - 0.5) * cellSize;
            }
        }

        /// <summary>
        /// World X/Z center of a wall item, centered along the wall and set off
        /// the inner face by half its depth.
        /// </summary>
        public static void WallItemCenterWorld(
            int anchorX, int anchorY, int gridW,
            int rotation, double cellSize, double depthAlongNormal,
            out double cx, out double cz)
        {
            double plane = WallInnerFacePlane(anchorX, anchorY, rotation, cellSize);
            double lateral;
            int r = ((rotation % 4) + 4) % 4;
            if (r == 1 || r == 3)
                lateral = (anchorY + (gridW - 1) / 2.0) * cellSize;
            else
                lateral = (anchorX + (gridW - 1) / 2.0) * cellSize;

            switch (r)
            {
                case 0: cx = lateral; cz = plane + depthAlongNormal / 2.0; break;
                case 1: cx = plane - depthAlongNormal / 2.0; cz = lateral; break;
                case 2: cx = lateral; cz = plane - depthAlongNormal / 2.0; break;
                default: cx = plane + depthAlongNormal / 2.0; cz = lateral; break;
            }
        }
    }
}
