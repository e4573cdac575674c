/*
 * Produces the sprite for a furniture item. A sprite found in Resources under Furniture/ plus the
 * item id is returned as is; otherwise a placeholder texture is painted in code. The placeholder's
 * shape is chosen first by the walk-over flag and then by category. Each shape is built from flat
 * blocks (DrawRect) and shaded rounded rectangles (DrawRoundedRect), all written into one pixel
 * array that is uploaded once at the end. Every shade except the plant pot's browns comes from the
 * item's placeholder colour.
 */
using UnityEngine;

namespace NorsaVia.Furniture
{
    public static class FurnitureSpriteGenerator
    {
        public static Sprite Generate(FurnitureData data)
        {
            Sprite provided = Resources.Load<Sprite>($"Furniture/{data.id}");
            if (provided != null) return provided;

            // Width is 100 pixels per grid cell. Height is 100 pixels per unit of spriteHeight
            // plus 20, with a floor of 50. For example, gridSize.x 2 and spriteHeight 1 give a 200
            // by 120 texture.
            int texWidth = Mathf.Max(1, data.gridSize.x * 100);
            int texHeight = Mathf.Max(Mathf.RoundToInt(data.spriteHeight * 100f) + 20, 50);
            if (texWidth < 1) texWidth = 100;
            if (texHeight < 1) texHeight = 100;

            // Point filtering keeps hard pixel edges when the sprite is scaled.
            var tex = new Texture2D(texWidth, texHeight);
            tex.filterMode = FilterMode.Point;
            var pixels = new Color[texWidth * texHeight];

            Color fillCol = data.placeholderColor;
            // Multiplying a Color also scales its alpha, so each derived shade has its alpha reset
            // to 1. The outline is 60% of the fill, and the highlight is the fill moved 30%
            // towards white.
            Color outlineCol = fillCol * 0.6f;
            outlineCol.a = 1f;
            Color highlightCol = Color.Lerp(fillCol, Color.white, 0.3f);
            highlightCol.a = 1f;
            Color shadowCol = fillCol * 0.35f;
            shadowCol.a = 1f;
            Color surfaceCol = fillCol * 0.45f;
            surfaceCol.a = 1f;

            // Pixels that no shape covers stay transparent, so only the drawn furniture shows.
            for (int i = 0; i < pixels.Length; i++) pixels[i] = Color.clear;

            bool isTable = data.category == FurnitureCategory.Tables;
            bool isSeating = data.category == FurnitureCategory.Seating;
            bool isLighting = data.category == FurnitureCategory.Lighting;
            bool isPlants = data.category == FurnitureCategory.Plants;

            // The walk-over flag is tested before the category, so any item that can be walked
            // over gets this inset panel whatever its category.
            if (data.canWalkOver) {
                int inset = 6;
                int w = texWidth - inset * 2;
                int h = texHeight - inset * 2;
                // DrawRoundedRect takes fill, highlight, border in that order. Here the outline
                // colour shades the upper part and the shadow colour draws the edge.
                DrawRoundedRect(pixels, texWidth, texHeight, inset, inset, w, h, 6, fillCol, outlineCol, shadowCol);
            }
            else if (isTable) {
                // Texture row 0 is the bottom, so the legs start at y 0. For a 200 by 120 texture
                // the legs are 30 high and 20 wide, at x 33 and x 147. The top starts 4 rows below
                // the leg tops, covering the join, and spans rows 26 to 115.
                int legH = texHeight / 4;
                int legW = Mathf.Max(texWidth / 10, 4);
                int topY = legH;
                int topH = texHeight - topY;
                DrawRect(pixels, texWidth, texHeight, texWidth / 6, 0, legW, legH, surfaceCol);
                DrawRect(pixels, texWidth, texHeight, texWidth - texWidth / 6 - legW, 0, legW, legH, surfaceCol);
                int outset = 4;
                DrawRoundedRect(pixels, texWidth, texHeight, outset, topY - 4, texWidth - outset * 2, topH - outset + 4, 6, fillCol, highlightCol, shadowCol);
            }
            else if (isSeating) {
                // The lower two fifths hold the legs and seat, and the rest is the back. For a
                // height of 120 that gives bodyH 48, backH 72 and legH 16. The back is drawn last
                // with the outline colour as its fill, and it covers the top two rows of the seat.
                int bodyH = texHeight * 2 / 5;
                int backH = texHeight - bodyH;
                int legH = bodyH / 3;
                int legW = Mathf.Max(texWidth / 10, 4);
                int legInset = texWidth / 6;
                DrawRect(pixels, texWidth, texHeight, legInset, 0, legW, legH, surfaceCol);
                DrawRect(pixels, texWidth, texHeight, texWidth - legInset - legW, 0, legW, legH, surfaceCol);
                int outset = 4;
                DrawRoundedRect(pixels, texWidth, texHeight, outset, legH - 2, texWidth - outset * 2, bodyH - legH + 4, 6, fillCol, highlightCol, shadowCol);
                int seaterW = texWidth - outset * 2 - 8;
                DrawRoundedRect(pixels, texWidth, texHeight, outset + 4, bodyH, seaterW, backH - outset, 6, outlineCol, fillCol, shadowCol);
            }
            else if (isLighting) {
                // The pole is centred and reaches 4 pixels into the shade so no gap shows. The
                // shade fills the top third, using the highlight colour as its main fill and the
                // fill colour for its upper part.
                int poleW = Mathf.Max(texWidth / 8, 4);
                int poleX = (texWidth - poleW) / 2;
                int shadeH = texHeight / 3;
                int poleTop = texHeight - shadeH;
                DrawRect(pixels, texWidth, texHeight, poleX, 0, poleW, poleTop + 4, surfaceCol);
                int outset = 4;
                DrawRoundedRect(pixels, texWidth, texHeight, outset + 4, poleTop, texWidth - outset * 2 - 8, shadeH - outset, 8, highlightCol, fillCol, shadowCol);
            }
            else if (isPlants) {
                int potH = texHeight / 3;
                int potW = texWidth * 2 / 3;
                int potX = (texWidth - potW) / 2;
                // The pot uses fixed brown colours whatever the item colour. The foliage starts 8
                // rows below the pot top so it overlaps the rim. Its corner radius can reach half
                // its height, which DrawRoundedRect then caps to half the shorter side.
                DrawRoundedRect(pixels, texWidth, texHeight, potX, 0, potW, potH, 4, new Color(0.55f, 0.35f, 0.2f), new Color(0.45f, 0.28f, 0.15f), shadowCol);
                int plantH = texHeight - potH + 8;
                int outset = 4;
                DrawRoundedRect(pixels, texWidth, texHeight, outset, potH - 8, texWidth - outset * 2, plantH, Mathf.Min(plantH / 2, texWidth / 3), fillCol, highlightCol, shadowCol);
            }
            else {
                // Any other category becomes a single rounded block inset 4 pixels on every side.
                int inset = 4;
                int w = texWidth - inset * 2;
                int h = texHeight - inset * 2;
                DrawRoundedRect(pixels, texWidth, texHeight, inset, inset, w, h, 6, fillCol, highlightCol, shadowCol);
            }

            // Apply uploads what SetPixels wrote; without it the sprite would show the unchanged
            // texture.
            tex.SetPixels(pixels);
            tex.Apply();

            // The pivot is at the bottom centre so the sprite stands on its position. At 100
            // pixels per unit, one grid cell is one world unit wide.
            var pivot = new Vector2(0.5f, 0f);
            var spriteRect = new Rect(0f, 0f, texWidth, texHeight);

            return Sprite.Create(tex, spriteRect, pivot, 100f);
        }

        /// <summary>
        /// Fills an axis-aligned block with one colour. Anything past the right or top edge is
        /// clipped and negative coordinates are skipped, so shapes partly off the texture never
        /// index outside the array.
        /// </summary>
        static void DrawRect(Color[] pixels, int texW, int texH, int x, int y, int w, int h, Color col)
        {
            for (int py = y; py < y + h && py < texH; py++) {
                for (int px = x; px < x + w && px < texW; px++) {
                    if (px >= 0 && py >= 0) pixels[py * texW + px] = col;
                }
            }
        }

        /// <summary>
        /// Draws a rectangle with a 2-pixel edge in the border colour, the part above 65% of its
        /// height in highlight, and the rest in fill. Only pixels inside a corner square get a
        /// distance to that corner's circle centre. Everywhere else dist stays -1, which means
        /// fully inside.
        /// </summary>
        static void DrawRoundedRect(Color[] pixels, int texW, int texH, int rx, int ry, int rw, int rh, int radius, Color fill, Color highlight, Color border)
        {
            // The radius is capped at half the shorter side so corners cannot overlap. For
            // example, radius 6 on a 10 by 40 rectangle becomes 5.
            radius = Mathf.Min(radius, Mathf.Min(rw / 2, rh / 2));

            for (int py = ry; py < ry + rh && py < texH; py++) {
                for (int px = rx; px < rx + rw && px < texW; px++) {
                    if (px < 0 || py < 0) continue;
                    int localX = px - rx;
                    int localY = py - ry;

                    float dist = -1f;
                    if (localX < radius && localY < radius) {
                        dist = Vector2.Distance(new Vector2(localX, localY), new Vector2(radius, radius)) - radius;
                    } else if (localX >= rw - radius && localY < radius) {
                        dist = Vector2.Distance(new Vector2(localX, localY), new Vector2(rw - radius - 1, radius)) - radius;
                    } else if (localX < radius && localY >= rh - radius) {
                        dist = Vector2.Distance(new Vector2(localX, localY), new Vector2(radius, rh - radius - 1)) - radius;
                    } else if (localX >= rw - radius && localY >= rh - radius) {
                        dist = Vector2.Distance(new Vector2(localX, localY), new Vector2(rw - radius - 1, rh - radius - 1)) - radius;
                    }

                    // Pixels more than one pixel outside a corner arc are left untouched, so
                    // earlier drawing shows through the cut corners. With radius 6, pixel (0,0)
                    // has distance sqrt(72) - 6 = 2.49 and is skipped. Pixel (1,2) has distance
                    // 0.40 and is drawn with alpha 0.6.
                    if (dist > 1f) continue;

                    float alpha = dist > 0 ? Mathf.Clamp01(1f - dist) : 1f;
                    bool isBorder = localX < 2 || localX >= rw - 2 || localY < 2 || localY >= rh - 2;
                    bool isHighlight = localY > rh * 0.65f;

                    Color col;
                    // The border is the rectangle's 2-pixel frame plus a band 2 pixels deep inside
                    // each corner arc, so the edge follows the rounding.
                    if (isBorder || (dist > -2f && dist <= 0f)) col = border;
                    else if (isHighlight) col = highlight;
                    else col = fill;

                    col.a *= alpha;
                    pixels[py * texW + px] = col;
                }
            }
        }
    }
}
