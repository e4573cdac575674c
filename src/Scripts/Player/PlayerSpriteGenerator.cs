/*
 * Draws a small character sprite in code at startup and puts it on this object's SpriteRenderer,
 * adding one if it is missing. CreateCharacterSprite fills a transparent colour array from the
 * feet upward through SetRow and SetPixel, so later strokes paint over earlier ones. AddOutline
 * then rings the figure with a dark border before the array is uploaded to a point-filtered
 * texture. The drawing coordinates are fixed numbers laid out for the default 32-pixel size.
 */
using UnityEngine;

namespace NorsaVia.Player
{
    public class PlayerSpriteGenerator : MonoBehaviour
    {
        /// <summary>
        /// Width and height of the square texture in pixels. The drawing coordinates are fixed, so
        /// a smaller value clips the figure and a larger one leaves it in the lower-left corner.
        /// Pixels per unit stays 32, so this value also changes the sprite's world size.
        /// </summary>
        [SerializeField] int spriteSize = 32;
        private static readonly Color Skin = new Color(0.91f, 0.73f, 0.56f, 1.0f);
        private static readonly Color SkinShadow = new Color(0.76f, 0.58f, 0.42f, 1.0f);
        private static readonly Color Hair = new Color(0.22f, 0.16f, 0.12f, 1.0f);
        private static readonly Color Beanie = new Color(0.62f, 0.22f, 0.18f, 1.0f);
        private static readonly Color BeanieBand = new Color(0.72f, 0.32f, 0.22f, 1.0f);
        private static readonly Color Sweater = new Color(0.24f, 0.32f, 0.28f, 1.0f);
        private static readonly Color SweaterLight = new Color(0.30f, 0.40f, 0.34f, 1.0f);
        private static readonly Color SweaterDark = new Color(0.18f, 0.24f, 0.20f, 1.0f);
        private static readonly Color Pants = new Color(0.20f, 0.22f, 0.30f, 1.0f);
        private static readonly Color PantsDark = new Color(0.14f, 0.16f, 0.22f, 1.0f);
        private static readonly Color Shoes = new Color(0.25f, 0.18f, 0.14f, 1.0f);
        private static readonly Color Eyes = new Color(0.12f, 0.10f, 0.08f, 1.0f);
        private static readonly Color Outline = new Color(0.10f, 0.08f, 0.06f, 1.0f);

        void Awake()
        {
            var sr = GetComponent<SpriteRenderer>();
            if (sr == null) sr = gameObject.AddComponent<SpriteRenderer>();
            sr.sprite = CreateCharacterSprite();
            sr.sortingLayerName = "Default";
        }

        Sprite CreateCharacterSprite()
        {
            var tex = new Texture2D(spriteSize, spriteSize);
            // Point filtering keeps each texel a hard square instead of blurring the pixel art
            // when it is scaled.
            tex.filterMode = FilterMode.Point;
            // Row-major layout: the index is y * spriteSize + x. SetPixels takes the first row as
            // the bottom of the texture, so y = 0 is the feet and larger y goes up toward the
            // beanie.
            Color[] pixels = new Color[spriteSize * spriteSize];
            // Start fully transparent; untouched cells stay as background and count as empty in
            // the outline pass.
            for (int i = 0; i < pixels.Length; i++) pixels[i] = Color.clear;

            // SHOES 12,0 to 19,1
            SetRow(pixels, 0, 12, 15, Shoes); SetRow(pixels, 0, 17, 20, Shoes);
            // xEnd is exclusive: the shoes cover x 12..14 and 17..19, which leaves columns 15 and
            // 16 open between the feet.
            SetRow(pixels, 1, 12, 15, Shoes); SetRow(pixels, 1, 17, 20, Shoes);
            
            // PANTS (legs) 12,2 to 19,7
            SetRow(pixels, 2, 13, 19, Pants);
            SetRow(pixels, 3, 13, 19, Pants);
            SetRow(pixels, 4, 12, 20, Pants);
            SetRow(pixels, 5, 12, 20, PantsDark);
            SetRow(pixels, 6, 12, 20, Pants);
            SetRow(pixels, 7, 12, 20, Pants);

            // SWEATER (torso & arms) 7,8 to 24,16
            SetRow(pixels, 8, 11, 21, SweaterDark);
            SetRow(pixels, 9, 11, 21, Sweater);
            SetRow(pixels, 10, 10, 22, Sweater);
            SetRow(pixels, 11, 10, 22, SweaterLight);
            SetRow(pixels, 12, 10, 22, SweaterLight);
            SetRow(pixels, 13, 10, 22, Sweater);
            SetRow(pixels, 14, 10, 22, Sweater);
            SetRow(pixels, 15, 11, 21, Sweater);
            SetRow(pixels, 16, 11, 21, SweaterDark);
            
            // Arms left
            SetRow(pixels, 9, 8, 10, SweaterDark);
            SetRow(pixels, 10, 7, 10, Sweater);
            SetRow(pixels, 11, 7, 10, SweaterLight);
            SetRow(pixels, 12, 7, 10, Sweater);
            SetRow(pixels, 13, 8, 10, SweaterDark);
            // Arms right
            SetRow(pixels, 9, 22, 24, SweaterDark);
            SetRow(pixels, 10, 22, 25, Sweater);
            SetRow(pixels, 11, 22, 25, SweaterLight);
            SetRow(pixels, 12, 22, 25, Sweater);
            SetRow(pixels, 13, 22, 24, SweaterDark);

            // Hands
            SetPixel(pixels, 7, 13, Skin); SetPixel(pixels, 8, 13, Skin);
            // (8,13) paints over the left sleeve's bottom row, while (7,13), (24,13) and (25,13)
            // fill cells that were still empty.
            SetPixel(pixels, 24, 13, Skin); SetPixel(pixels, 25, 13, Skin);

            // HEAD rows 17 to 22
            SetRow(pixels, 17, 14, 18, Skin);
            SetRow(pixels, 18, 12, 20, Skin);
            SetRow(pixels, 19, 11, 21, Skin);
            SetRow(pixels, 20, 11, 21, Skin);
            SetRow(pixels, 21, 11, 21, Skin);
            SetRow(pixels, 22, 12, 20, Skin);
            
            // Shading neck and side
            SetRow(pixels, 19, 11, 13, SkinShadow);
            SetRow(pixels, 20, 11, 12, SkinShadow);

            // Eyes
            SetPixel(pixels, 13, 20, Eyes); SetPixel(pixels, 14, 20, Eyes);
            SetPixel(pixels, 18, 20, Eyes); SetPixel(pixels, 19, 20, Eyes);
            // Mouth shadow
            SetPixel(pixels, 15, 19, SkinShadow); SetPixel(pixels, 16, 19, SkinShadow); SetPixel(pixels, 17, 19, SkinShadow);

            // Hair below ears
            SetPixel(pixels, 11, 22, Hair); SetPixel(pixels, 20, 22, Hair);

            // BEANIE rows 23 to 29
            SetRow(pixels, 23, 11, 21, Hair);
            SetRow(pixels, 24, 11, 21, Beanie);
            SetRow(pixels, 25, 10, 22, Beanie);
            SetRow(pixels, 26, 11, 21, Beanie);
            SetRow(pixels, 27, 12, 20, Beanie);
            SetRow(pixels, 25, 10, 22, BeanieBand);
            SetRow(pixels, 28, 14, 18, Beanie);
            SetRow(pixels, 29, 15, 17, Beanie);

            // Runs after every shape is drawn, so the border follows the finished silhouette,
            // including the hands and the beanie tip.
            AddOutline(pixels);

            tex.SetPixels(pixels);
            tex.Apply();

            // Pivot (0.5, 0) puts the object's position at the bottom centre, under the feet. At
            // 32 pixels per unit, a 32-pixel texture is one world unit tall.
            return Sprite.Create(tex, new Rect(0, 0, spriteSize, spriteSize), new Vector2(0.5f, 0.0f), 32f);
        }

        /// <summary>
        /// Fills row y from xStart up to but not including xEnd. Cells outside the texture are
        /// skipped instead of throwing, so a y at or beyond spriteSize writes nothing.
        /// </summary>
        void SetRow(Color[] pixels, int y, int xStart, int xEnd, Color color)
        {
            for (int x = xStart; x < xEnd && x < spriteSize; x++)
            {
                if (x >= 0 && y >= 0 && y < spriteSize)
                    pixels[y * spriteSize + x] = color;
            }
        }

        void SetPixel(Color[] pixels, int x, int y, Color color)
        {
            if (x >= 0 && x < spriteSize && y >= 0 && y < spriteSize)
                pixels[y * spriteSize + x] = color;
        }

        /// <summary>
        /// Paints Outline on every transparent pixel that has an opaque neighbour to the left,
        /// right, below or above, giving a one-pixel border. Diagonal neighbours do not count.
        /// </summary>
        void AddOutline(Color[] pixels)
        {
            // Reads come from pixels and writes go to this copy, so new outline pixels do not make
            // their own neighbours qualify and the border stays one pixel wide.
            Color[] outlined = new Color[pixels.Length];
            System.Array.Copy(pixels, outlined, pixels.Length);

            for (int y = 0; y < spriteSize; y++)
            {
                for (int x = 0; x < spriteSize; x++)
                {
                    int idx = y * spriteSize + x;
                    if (!(pixels[idx].a > 0f))
                    {
                        bool adjacentOpaque = false;
                        if (x > 0 && pixels[y * spriteSize + (x - 1)].a > 0f) adjacentOpaque = true;
                        if (x < spriteSize - 1 && pixels[y * spriteSize + (x + 1)].a > 0f) adjacentOpaque = true;
                        // Neighbours past the texture edge are skipped. Because the shoes sit on
                        // row 0, there is no cell beneath them to receive a border.
                        if (y > 0 && pixels[(y - 1) * spriteSize + x].a > 0f) adjacentOpaque = true;
                        if (y < spriteSize - 1 && pixels[(y + 1) * spriteSize + x].a > 0f) adjacentOpaque = true;

                        if (adjacentOpaque)
                            outlined[idx] = Outline;
                    }
                }
            }
            System.Array.Copy(outlined, pixels, pixels.Length);
        }
    }
}
