/*
 * Decides how many distinct facings a furniture item has and steps through them. Directions
 * renders the item at four rotations through Picture, compares the images with Same, and caches
 * the count per item id in a static dictionary. ResetForTest clears that dictionary, and Next
 * cycles a rotation index within the count.
 */
using System.Collections.Generic;
using NorsaVia.Pets;
using UnityEngine;

namespace NorsaVia.Furniture
{
    public static class FurnitureTurn
    {
        /// <summary>
        /// The cache key is the item id alone, so the colour passed on the first successful call
        /// decides the stored count.
        /// </summary>
        static readonly Dictionary<string, int> directionsById = new Dictionary<string, int>();

        public static bool CanEverTurn(FurnitureData item)
        {
            return item != null && item.Is3D
                && !StickyNotes.IsWallThing(item.id)
                && !PetState.IsPetItem(item.id);
        }

        public static int Directions(FurnitureData item, string colour = null)
        {
            // Items that cannot turn, and items whose first picture does not render, return 1
            // without being cached.
            if (!CanEverTurn(item)) return 1;
            if (directionsById.TryGetValue(item.id, out int cached)) return cached;

            var pics = new Sprite[4];
            for (int i = 0; i < 4; i++) pics[i] = Picture(item, i, colour);
            if (pics[0] == null) return 1;

            int d;
            // Four matching pictures mean 1 facing, matching opposite pairs mean 2, and anything
            // else means 4.
            if (Same(pics[0], pics[1]) && Same(pics[0], pics[2]) && Same(pics[0], pics[3])) d = 1;
            else if (Same(pics[0], pics[2]) && Same(pics[1], pics[3]))                      d = 2;
            else                                                                            d = 4;
            directionsById[item.id] = d;
            return d;
        }

        public static Sprite Picture(FurnitureData item, int rotation, string colour = null)
        {
            // Wall-mounted items are baked with the rotation reversed, so rotation 1 renders as 3.
            int bake = item.mountType == FurnitureMountType.Wall ? (4 - (rotation % 4)) % 4 : rotation % 4;
            return Furniture3DRenderer.RenderToSprite(item, bake, colour);
        }

        public static int Next(int current, int directions)
        {
            int d = Mathf.Clamp(directions, 1, 4);
            // For example, current 3 with 4 directions gives 0, current 1 with 2 gives 0, and with
            // 1 direction the result is always 0.
            return (((current % 4) + 4) % 4 + 1) % d;
        }

        /// <summary>
        /// Two nulls count as the same. Otherwise the textures must be the same size, and about
        /// 4000 evenly strided pixels are compared. The summed absolute RGBA difference must
        /// average below 6 per sample. Any exception while reading pixels counts as different.
        /// </summary>
        static bool Same(Sprite a, Sprite b)
        {
            if (a == null || b == null) return a == (Object)b;
            var at = a.texture; var bt = b.texture;
            if (at == null || bt == null || at.width != bt.width || at.height != bt.height) return false;
            try {
                var pa = at.GetPixels32(); var pb = bt.GetPixels32();
                long err = 0; int n = 0;
                int stride = Mathf.Max(1, pa.Length / 4000);
                for (int i = 0; i < pa.Length; i += stride, n++) {
                    err += Mathf.Abs(pa[i].r - pb[i].r) + Mathf.Abs(pa[i].g - pb[i].g)
                         + Mathf.Abs(pa[i].b - pb[i].b) + Mathf.Abs(pa[i].a - pb[i].a);
                }
                return n == 0 || (float)err / n < 6f;
            } catch {
                return false;
            }
        }

        public static void ResetForTest()
        {
            directionsById.Clear();
        }
    }
}
