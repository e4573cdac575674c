using System;

namespace NorsaVia.Picking
{
    public enum PickKind
    {
        None,
        Furniture,
        Character,
        Pet
    }

    // What sits under the cursor, from the ID buffer. -1 means no solid received the sample
    // (clear); 0 means occluded — a non-clickable Renderer such as a wall — and must not be
    // decoded as an owner, or a miss on a wall front picks whatever sits behind it. An owner
    // directly under the cursor is returned at distance 0.
    public static class ClickPickMath
    {
        public const int Clear = -1;
        public const int Occluder = 0;
        // Kind × pointer radii in pixels, before the pixel ratio is applied: mouse
        // character 3 / touch 10, mouse furniture 0 / touch 7.
        public const float MouseCharacter = 3f;
        /// <summary>
        /// With a radius of 0, furniture can never be won by the search, because the search only
        /// runs when the centre is clear. With a mouse, furniture is picked only when it is
        /// directly under the cursor.
        /// </summary>
        public const float MouseFurniture = 0f;
        public const float TouchCharacter = 10f;
        public const float TouchFurniture = 7f;

        /// <summary>
        /// Every kind other than Furniture, including None and Pet, takes the character radii.
        /// </summary>
        public static float Tolerance(PickKind kind, bool touch)
        {
            if (kind == PickKind.Furniture) return touch ? TouchFurniture : MouseFurniture;
            return touch ? TouchCharacter : MouseCharacter;
        }

        // Closest distinct solid to the centre, by Euclidean distance. A hit beyond its own
        // kind's tolerance is not returned: nothing was close enough to earn it.
        //
        // On equal distance a non-furniture hit beats furniture, then the lower id wins.
        public static int Resolve(int[] cells, int w, int h, int cx, int cy, int[] kindById,
            float tolCharacter, float tolFurniture, out float distance)
        {
            distance = 0f;
            // A null buffer, an empty block or a centre outside it reads as occluded, so nothing
            // is picked.
            if (cells == null || w <= 0 || h <= 0 || cx < 0 || cy < 0 || cx >= w || cy >= h) return 0;
            int centre = cells[cy * w + cx];
            // Only a clear centre starts the search. An occluder or an owner at the centre is the
            // final answer.
            if (centre >= Occluder) return centre;

            int bestId = 0;
            float bestDist = float.MaxValue;
            PickKind bestKind = PickKind.None;

            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int id = cells[y * w + x];
                    if (id < 1) continue;
                    // Ids past the end of kindById are treated as characters.
                    var kind = (PickKind)(id < kindById.Length ? kindById[id] : (int)PickKind.Character);
                    float tol = kind == PickKind.Furniture ? tolFurniture : tolCharacter;
                    float dx = x - cx, dy = y - cy;
                    float d = (float)Math.Sqrt(dx * dx + dy * dy);
                    if (d > tol) continue;
                    // Distances within 0.0001 of each other count as equal and fall through to the
                    // tie rules.
                    bool better = d < bestDist - 0.0001f
                        || (Math.Abs(d - bestDist) <= 0.0001f
                            && (bestKind == PickKind.Furniture && kind != PickKind.Furniture
                                || bestKind == PickKind.Furniture == (kind == PickKind.Furniture) && id < bestId));
                    if (better) { bestId = id; bestDist = d; bestKind = kind; }
                }

            // When nothing is found, distance stays 0 and 0 is returned.
            if (bestId > 0) distance = bestDist;
            return bestId;
        }
    }
}
