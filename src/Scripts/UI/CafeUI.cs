/*
 * Builds and caches the procedurally drawn textures and IMGUI styles for a dark blue and gold UI
 * theme. Each texture is rasterized pixel by pixel from a signed distance to a rounded rectangle.
 * Depending on the builder, it adds a vertical smoothstep gradient, inner shading, fixed-seed
 * grain, a border or an outer glow, then stores the result in a dictionary under a caller-chosen
 * key so later requests return the same Texture2D. Preset properties call these builders with
 * sizes multiplied by TexRes, and the style factories wrap the textures in GUIStyles whose
 * nine-slice borders fit the corner radii. CheckScreenChange and ClearCache let callers notice a
 * new screen height and drop the cached textures so the next access rebuilds them.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NorsaVia.UI
{
    /// <summary>
    /// NorsaVia 共通UIテーマ — 抹茶ラテ風ダークブルー
    /// かわいいカフェ看板のデザインに合わせたカラーパレット・スタイル定義
    /// v2: より滑らか、より大きめデフォルトサイズ対応
    /// </summary>
    public static class CafeUI
    {
        // ========== カラーパレット（ブルー&ゴールド — カフェ看板トーン） ==========
        public static readonly Color Espresso = new Color(0.051f, 0.078f, 0.125f, 1f);       // 最深背景 #0D1420
        /// <summary>
        /// Together with Espresso above, these are channel values in the 0..1 range; every palette
        /// colour is opaque except GoldGlow, and each Hover variant is a lighter version of the
        /// colour just above it.
        /// </summary>
        public static readonly Color DarkRoast = new Color(0.086f, 0.125f, 0.184f, 1f);      // 深い背景 #16202F — 看板背景に合わせて闇化
        public static readonly Color CafeMocha = new Color(0.122f, 0.169f, 0.243f, 1f);      // カード面 #1F2B3E — ブルーグレー
        public static readonly Color Cinnamon = new Color(0.267f, 0.329f, 0.431f, 1f);       // 境界線 #445570 — ブルーシルバー
        public static readonly Color Latte = new Color(0.624f, 0.690f, 0.784f, 1f);          // 薄い文字 #9FB0C8
        public static readonly Color Cream = new Color(0.918f, 0.941f, 0.973f, 1f);          // 主文字 #EAF0F8
        public static readonly Color MilkFoam = new Color(0.973f, 0.980f, 0.992f, 1f);       // ホバー文字 #F8FAFD
        public static readonly Color GoldAccent = new Color(1f, 0.651f, 0.251f, 1f);         // ゴールド #FFA640 — 看板の茶色アソート
        public static readonly Color GoldDim = new Color(0.851f, 0.541f, 0.239f, 1f);        // 暗いゴールド #D98A3D
        /// <summary>
        /// Same RGB as GoldAccent, at 30% alpha.
        /// </summary>
        public static readonly Color GoldGlow = new Color(1f, 0.651f, 0.251f, 0.30f);        // ゴールドグロー
        public static readonly Color AccentGreen = new Color(0.290f, 0.702f, 0.451f, 1f);    // #4AB373 — ボーマスの緑
        public static readonly Color AccentGreenHover = new Color(0.365f, 0.800f, 0.522f, 1f);
        public static readonly Color AccentRed = new Color(0.878f, 0.361f, 0.361f, 1f);      // #E05C5C
        public static readonly Color AccentRedHover = new Color(0.96f, 0.451f, 0.451f, 1f);
        public static readonly Color LinkBlue = new Color(0.471f, 0.722f, 1f, 1f);           // #78B8FF
        public static readonly Color LinkBlueHover = new Color(0.624f, 0.824f, 1f, 1f);

        // ========== 画面サイズ連動アセット ==========
        private static int cachedScreenHeight = 0;

        /// <summary>
        /// テクスチャ生成時の解像度倍率（固定値）
        /// </summary>
        public const int TexRes = 4;

        /// <summary>
        /// サイズをテクスチャ解像度に合わせてスケール
        /// </summary>
        public static int SR(int v) => v * TexRes;

        // ========== ノイズテーブル生成 — プロシージャルグレインに使用 ==========
        private static float[] noiseTable;

        /// <summary>
        /// Fills the shared 256×256 grain table lazily, on the first texture build; later calls
        /// return at once because the array is already non-null.
        /// </summary>
        private static void EnsureNoiseTable()
        {
            if (noiseTable != null) return;
            noiseTable = new float[256 * 256];
            // The fixed seed 42 makes the table, and so every grain pattern, identical between
            // runs and between textures.
            var rng = new System.Random(42);
            for (int i = 0; i < noiseTable.Length; i++)
            {
                // Each entry is uniform in [0,1); the builders subtract 0.5 to centre it on zero
                // before scaling by the grain strength.
                noiseTable[i] = (float)rng.NextDouble();
            }
        }

        /// <summary>
        /// 画面サイズを検知
        /// </summary>
        public static bool CheckScreenChange()
        {
            // Only the height is compared, so a width-only resize reports no change; because the
            // cached value starts at 0, the first call returns true for any non-zero height.
            var currentHeight = Screen.height;
            if (currentHeight != cachedScreenHeight)
            {
                // Storing the new height means each change is reported once; the next call with
                // the same height returns false.
                cachedScreenHeight = currentHeight;
                return true;
            }
            return false;
        }

        /// <summary>全テクスチャキャッシュをクリア（画面サイズ変更時）</summary>
        public static void ClearCache()
        {
            // After this, every builder and preset property regenerates its texture on next access
            // because key lookups miss; styles made earlier still reference the old textures until
            // they are made again.
            texCache.Clear();
        }

        // ========== テクスチャ生成ユーティリティ ==========
        private static readonly Dictionary<string, Texture2D> texCache = new Dictionary<string, Texture2D>();

        /// <summary>
        /// 滑らかな角丸矩形テクスチャ生成 — SDFによるパキパキしない高品質な境界と質感
        /// このバージョン：微細な質感効果（グレイン、内部影、グラデーション）
        /// </summary>
        public static Texture2D RoundedRect(string key, int w, int h, int radius,
            Color topColor, Color bottomColor, float alpha = 1f,
            float innerShadow = 0f, float grain = 0f)
        {
            // The key alone identifies the texture: a cached entry is returned even if size,
            // radius or colours differ from the call that created it, so each distinct look needs
            // its own key.
            if (texCache.TryGetValue(key, out var cached)) return cached;
            // Must run before the pixel loop, since grain sampling indexes noiseTable directly.
            EnsureNoiseTable();

            var tex = new Texture2D(w, h);
            // Bilinear filtering keeps the anti-aliased rim soft when the texture is scaled, and
            // clamping stops the opposite edge from bleeding in.
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            // One colour per pixel, laid out left to right and bottom row first, as SetPixels
            // expects.
            var pixels = new Color[w * h];

            for (int y = 0; y < h; y++)
            {
                // 滑らかな smoothstep グラデーション — リニア補間より自然
                float t = (float)y / Mathf.Max(1, h - 1);
                // Smoothstep of the row fraction. For a 128-pixel-high texture, row 32 gives
                // t≈0.252 and smoothT≈0.16, so the colour stays near the bottom colour longer than
                // with a linear blend.
                float smoothT = t * t * (3f - 2f * t);
                // Row 0 is the bottom of the texture, so bottomColor appears at the bottom and
                // topColor at the top.
                Color gradColor = Color.Lerp(bottomColor, topColor, smoothT);

                for (int x = 0; x < w; x++)
                {
                    // Negative inside the shape, positive outside.
                    float d = SdfRoundedRect(x, y, w, h, radius);
                    // Edge anti-aliasing: alpha ramps from 0 at the boundary to full at 1.2 pixels
                    // inside. With w=h=128 and radius 40, pixel (0,64) has d=-0.5 and gets
                    // 0.5/1.2≈0.42 of the alpha.
                    float pixelAlpha = Mathf.Clamp01(-d / 1.2f) * alpha;

                    Color pixelColor = gradColor;

                    // 内部微影効果 — 内部へ浸透する柔らかいグラデーション陰
                    if (innerShadow > 0f && d < 0f)
                    {
                        // Depth below the edge, normalised by radius*0.8+4. For radius 40 the ramp
                        // spans 36 pixels, and deeper points give innerDist 1.
                        float innerDist = Mathf.Clamp01(-d / (radius * 0.8f + 4f));
                        // The power curve and inversion make this 1 at the edge and 0 from the end
                        // of the ramp inward, so the darkening below grows toward the interior.
                        innerDist = 1f - Mathf.Pow(innerDist, 0.6f);
                        // The blend weight is Lerp(1, innerDist, innerShadow). At the edge it
                        // stays 1, keeping the original colour; deep inside it is 1-innerShadow,
                        // so with 0.3 the centre moves 30% toward the colour whose channels are
                        // scaled by 0.45, 0.5 and 0.6.
                        pixelColor = Color.Lerp(
                            new Color(pixelColor.r * 0.45f, pixelColor.g * 0.5f, pixelColor.b * 0.6f, pixelColor.a),
                            pixelColor,
                            Mathf.Lerp(1f, innerDist, innerShadow));
                    }

                    // プロシージャル細かいグレイン — アニメ背景のテクスチャを追加
                    if (grain > 0f)
                    {
                        // The table tiles every 256 pixels on both axes. Grain 0.02 shifts the
                        // channels by at most ±0.01, and all three get the same offset, so only
                        // brightness varies.
                        float g = (noiseTable[(y % 256) * 256 + (x % 256)] - 0.5f) * grain;
                        pixelColor.r = Mathf.Clamp01(pixelColor.r + g);
                        pixelColor.g = Mathf.Clamp01(pixelColor.g + g);
                        pixelColor.b = Mathf.Clamp01(pixelColor.b + g);
                    }

                    // Alpha is the anti-aliased mask times the gradient's own alpha, taken before
                    // shading and grain, which only touch RGB.
                    pixels[y * w + x] = new Color(pixelColor.r, pixelColor.g, pixelColor.b, pixelAlpha * gradColor.a);
                }
            }

            // Apply is needed to upload the CPU-side pixel array before the texture is drawn.
            tex.SetPixels(pixels);
            tex.Apply();
            // The texture is stored only after it is fully built, under the same key checked at
            // the top.
            texCache[key] = tex;
            return tex;
        }

        /// <summary>単色版（後方互換性維持）</summary>
        public static Texture2D RoundedRect(string key, int w, int h, int radius, Color color)
        {
            // Using the same colour for top and bottom gives a flat fill; inner shadow and grain
            // stay off because they default to 0.
            return RoundedRect(key, w, h, radius, color, color, 1f);
        }

        /// <summary>
        /// 境界線付き塗りボックス生成 — より精巧な外観のために2色境界線を描画
        /// </summary>
        public static Texture2D RoundedRectWithBorder(string key, int w, int h, int radius,
            Color fillTop, Color fillBottom, Color borderColor, int borderWidth = 1, float alpha = 1f)
        {
            // Shares the key-only cache with the other builders, so a key used here returns this
            // texture to any builder asked for it later.
            if (texCache.TryGetValue(key, out var cached)) return cached;
            EnsureNoiseTable();

            var tex = new Texture2D(w, h);
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            var pixels = new Color[w * h];

            for (int y = 0; y < h; y++)
            {
                float t = (float)y / Mathf.Max(1, h - 1);
                float smoothT = t * t * (3f - 2f * t);
                Color gradColor = Color.Lerp(fillBottom, fillTop, smoothT);

                for (int x = 0; x < w; x++)
                {
                    float d = SdfRoundedRect(x, y, w, h, radius);
                    float pixelAlpha = Mathf.Clamp01(-d / 1.2f) * alpha;
                    // Fill alpha follows the same smoothstep as the colour, so a gradient between
                    // colours of different alpha fades too; the alpha argument scales the whole
                    // result.
                    float fillAlpha = Mathf.Lerp(fillBottom.a, fillTop.a, smoothT) * alpha;

                    float borderAlpha = borderColor.a * alpha;
                    // This is 0 within borderWidth pixels of the edge and 1 once the pixel is more
                    // than borderWidth+1.5 inside. With borderWidth SR(1)=4, d=-4 is pure border,
                    // d=-4.75 is half border and half fill, and d=-5.5 is pure fill.
                    float innerEdge = Mathf.Clamp01((-d - borderWidth) / 1.5f);
                    Color edgeColor = Color.Lerp(borderColor, gradColor, innerEdge);

                    // Grain is fixed at 0.02 here, ±0.01 per channel, and is applied to both
                    // border and fill.
                    float g = (noiseTable[(y % 256) * 256 + (x % 256)] - 0.5f) * 0.02f;
                    edgeColor.r = Mathf.Clamp01(edgeColor.r + g);
                    edgeColor.g = Mathf.Clamp01(edgeColor.g + g);
                    edgeColor.b = Mathf.Clamp01(edgeColor.b + g);

                    // Border and fill alphas are blended by the same innerEdge weight as the
                    // colour, then multiplied by the outer anti-alias mask.
                    float aFinal = Mathf.Lerp(borderAlpha, fillAlpha, innerEdge) * pixelAlpha;
                    pixels[y * w + x] = new Color(edgeColor.r, edgeColor.g, edgeColor.b, aFinal);
                }
            }

            tex.SetPixels(pixels);
            tex.Apply();
            texCache[key] = tex;
            return tex;
        }

        /// <summary>
        /// グラデーション付き塗り＋外部微グロー効果
        /// 高コントラストが必要な場合の最終決定キーなどに使用
        /// </summary>
        public static Texture2D RoundedRectWithGlow(string key, int w, int h, int radius,
            Color fillTop, Color fillBottom, Color glowColor, int glowSize = 4, float alpha = 1f)
        {
            if (texCache.TryGetValue(key, out var cached)) return cached;
            EnsureNoiseTable();

            // The texture grows by glowSize on every side so the halo fits, while the rounded
            // shape keeps its w×h size in the middle; for PanelBg, 256+2·24 gives 304×304.
            int texW = w + glowSize * 2;
            int texH = h + glowSize * 2;
            var tex = new Texture2D(texW, texH);
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            var pixels = new Color[texW * texH];

            for (int py = 0; py < texH; py++)
            {
                for (int px = 0; px < texW; px++)
                {
                    // Maps texture pixels into shape coordinates, so ax and ay run from -glowSize
                    // to w+glowSize-1 and the shape's origin sits glowSize pixels in.
                    int ax = px - glowSize;
                    int ay = py - glowSize;

                    float d = SdfRoundedRect(ax, ay, w, h, radius);

                    // 外側グロー — 二乗減衰で滑らかに消える
                    float glowAlpha = 0f;
                    if (d > 0f)
                    {
                        // Quadratic falloff over glowSize pixels outside the shape, scaled by
                        // glowColor.a. For PanelBg (glowSize 24, alpha 0.10), d=12 gives
                        // 0.5²×0.10=0.025; from d=24 outward the glow is 0.
                        glowAlpha = Mathf.Clamp01(1f - d / glowSize);
                        glowAlpha *= glowAlpha;
                        glowAlpha *= glowColor.a;
                    }

                    float mainAlpha = Mathf.Clamp01(-d / 1.2f) * alpha;

                    // Pixels under about 1% fill coverage take the glow-only or clear branches
                    // instead.
                    if (mainAlpha > 0.01f)
                    {
                        // ay is clamped because the padding rows lie outside 0..h-1; this keeps t
                        // in [0,1], as in the other builders.
                        float t = (float)Mathf.Clamp(ay, 0, h - 1) / Mathf.Max(1, h - 1);
                        float smoothT = t * t * (3f - 2f * t);
                        Color fillColor = Color.Lerp(fillBottom, fillTop, smoothT);
                        // Fill alpha follows the gradient, on top of the anti-alias mask.
                        mainAlpha *= Mathf.Lerp(fillBottom.a, fillTop.a, smoothT);

                        // Noise is indexed by texture coordinates, not shape coordinates, with
                        // strength 0.018, which is ±0.009 per channel.
                        float g = (noiseTable[(py % 256) * 256 + (px % 256)] - 0.5f) * 0.018f;
                        fillColor.r = Mathf.Clamp01(fillColor.r + g);
                        fillColor.g = Mathf.Clamp01(fillColor.g + g);
                        fillColor.b = Mathf.Clamp01(fillColor.b + g);

                        // メイン塗り + グロー合成
                        Color glow = new Color(glowColor.r, glowColor.g, glowColor.b, glowAlpha);
                        Color main = new Color(fillColor.r, fillColor.g, fillColor.b, mainAlpha);

                        // Source-over compositing of the fill onto the glow. The RGB sums are
                        // premultiplied and then divided by outA to store straight alpha. When
                        // outA is 0.001 or less, the pixel keeps the array default, which is
                        // transparent black.
                        float outA = main.a + glow.a * (1f - main.a);
                        if (outA > 0.001f)
                        {
                            float invA = 1f / outA;
                            pixels[py * texW + px] = new Color(
                                (main.r * main.a + glow.r * glow.a * (1f - main.a)) * invA,
                                (main.g * main.a + glow.g * glow.a * (1f - main.a)) * invA,
                                (main.b * main.a + glow.b * glow.a * (1f - main.a)) * invA,
                                outA);
                        }
                    }
                    else if (glowAlpha > 0.001f)
                    {
                        // Outside the fill, the glow colour is written with the falloff alpha as
                        // straight alpha.
                        pixels[py * texW + px] = new Color(glowColor.r, glowColor.g, glowColor.b, glowAlpha);
                    }
                    else
                    {
                        pixels[py * texW + px] = Color.clear;
                    }
                }
            }

            tex.SetPixels(pixels);
            tex.Apply();
            texCache[key] = tex;
            return tex;
        }

        /// <summary>単色塗りキーバリュー</summary>
        public static Texture2D Flat(string key, Color color)
        {
            // Cached like the rounded textures, so a key keeps its first colour for the whole
            // cache lifetime even if a later call passes another colour.
            if (texCache.TryGetValue(key, out var cached))
                return cached;

            // A 1×1 texture, which a GUIStyle background stretches over the whole rect.
            var tex = new Texture2D(1, 1);
            tex.SetPixel(0, 0, color);
            tex.Apply();
            texCache[key] = tex;
            return tex;
        }

        // ========== プリセットスタイル（暗いキャッシュ味サファイア容器スタイル） ==========

        /// <summary>オーバーレイ</summary>
        public static Texture2D Overlay => Flat("overlay", new Color(0f, 0f, 0f, 0.6f));

        /// <summary>メインパネル — 暗紺/サファイア二重グラデーション + ゴールドグロー</summary>
        public static Texture2D PanelBg => RoundedRectWithGlow("panelBg", SR(64), SR(64), SR(14),
            new Color(0.098f, 0.129f, 0.184f, 0.98f),   // 上部
            new Color(0.059f, 0.082f, 0.125f, 0.98f),   // 下部
            new Color(1f, 0.65f, 0.25f, 0.10f), SR(6), 1f);

        /// <summary>カードアイテム — 微妙なグラデーション + 内部影</summary>
        public static Texture2D CardBg => RoundedRect("cardBg", SR(32), SR(32), SR(10),
            new Color(0.137f, 0.180f, 0.255f, 1f),       // 上部
            new Color(0.098f, 0.133f, 0.196f, 1f),       // 下部
            1f, 0.3f, 0.02f);

        /// <summary>カードホバー</summary>
        public static Texture2D CardHoverBg => RoundedRectWithBorder("cardHover", SR(32), SR(32), SR(10),
            new Color(0.180f, 0.227f, 0.318f, 1f),       // 上部
            new Color(0.137f, 0.180f, 0.255f, 1f),       // 下部
            new Color(1f, 0.65f, 0.25f, 0.28f), SR(1), 1f);

        /// <summary>ボタン — ゴールドアクセントサックス色グラデーション</summary>
        public static Texture2D ButtonBg => RoundedRect("btnBg", SR(32), SR(32), SR(10),
            new Color(0.96f, 0.63f, 0.27f, 1f),           // 上部
            new Color(0.83f, 0.49f, 0.15f, 1f),           // 下部
            1f, 0.15f, 0f);

        /// <summary>ボタンホバー</summary>
        public static Texture2D ButtonHoverBg => RoundedRectWithBorder("btnHover", SR(32), SR(32), SR(10),
            new Color(1f, 0.71f, 0.33f, 1f),
            new Color(0.90f, 0.57f, 0.20f, 1f),
            new Color(1f, 0.78f, 0.42f, 0.35f), SR(1), 1f);

        /// <summary>ボタンアクティブ</summary>
        public static Texture2D ButtonActiveBg => RoundedRect("btnActive", SR(32), SR(32), SR(10),
            new Color(0.72f, 0.44f, 0.13f, 1f),
            new Color(0.60f, 0.35f, 0.10f, 1f),
            1f, 0f, 0f);

        /// <summary>タブアクティブ — 看板青グラデーション</summary>
        public static Texture2D TabActiveBg => RoundedRect("tabActive", SR(32), SR(32), SR(8),
            new Color(0.302f, 0.369f, 0.490f, 1f),       // 上部
            new Color(0.196f, 0.255f, 0.353f, 1f),       // 下部
            1f, 0.1f, 0f);

        /// <summary>タブ非アクティブ</summary>
        public static Texture2D TabInactiveBg => RoundedRect("tabInactive", SR(32), SR(32), SR(8),
            new Color(0.098f, 0.137f, 0.196f, 0.6f),
            new Color(0.078f, 0.110f, 0.161f, 0.6f),
            1f, 0f, 0f);

        /// <summary>タブホバー</summary>
        public static Texture2D TabHoverBg => RoundedRect("tabHover", SR(32), SR(32), SR(8),
            new Color(0.157f, 0.204f, 0.286f, 0.9f),
            new Color(0.125f, 0.169f, 0.243f, 0.9f),
            1f, 0f, 0f);

        /// <summary>入力フィールド — 適度な内部影とグラデーション</summary>
        public static Texture2D InputBg => RoundedRect("inputBg", SR(32), SR(32), SR(8),
            new Color(0.043f, 0.059f, 0.094f, 0.95f),    // 上部
            new Color(0.035f, 0.049f, 0.078f, 0.95f),    // 下部
            0.95f, 0.5f, 0f);

        /// <summary>入力フォーカス</summary>
        public static Texture2D InputFocusBg => RoundedRectWithBorder("inputFocus", SR(32), SR(32), SR(8),
            new Color(0.051f, 0.071f, 0.110f, 0.97f),
            new Color(0.039f, 0.055f, 0.086f, 0.97f),
            new Color(1f, 0.65f, 0.25f, 0.45f), SR(2), 1f);

        /// <summary>ヘッダーバー — パネルより明るい色グラデーション</summary>
        public static Texture2D HeaderBg => RoundedRect("headerBg", SR(32), SR(32), SR(8),
            new Color(0.113f, 0.149f, 0.212f, 1f),
            new Color(0.086f, 0.118f, 0.173f, 1f),
            1f, 0f, 0.012f);

        /// <summary>ツールバー背景</summary>
        public static Texture2D ToolbarBg => RoundedRectWithGlow("toolbarBg", SR(32), SR(32), SR(12),
            new Color(0.078f, 0.106f, 0.157f, 0.96f),
            new Color(0.047f, 0.067f, 0.106f, 0.96f),
            new Color(1f, 0.65f, 0.25f, 0.08f), SR(3), 1f);

        /// <summary>アイコンボタン</summary>
        public static Texture2D IconBtnBg => RoundedRect("iconBtnBg", SR(32), SR(32), SR(10),
            new Color(0.106f, 0.145f, 0.208f, 0.92f),
            new Color(0.078f, 0.110f, 0.165f, 0.92f),
            1f, 0f, 0f);

        /// <summary>アイコンボタンホバー</summary>
        public static Texture2D IconBtnHoverBg => RoundedRectWithBorder("iconBtnHover", SR(32), SR(32), SR(10),
            new Color(0.90f, 0.58f, 0.24f, 0.96f),
            new Color(0.76f, 0.47f, 0.17f, 0.96f),
            new Color(1f, 0.68f, 0.3f, 0.3f), SR(1), 1f);

        /// <summary>閉じるボタン背景（透明）</summary>
        public static Texture2D CloseBtnBg => Flat("closeBtnBg", Color.clear);

        /// <summary>閉じるボタンホバー</summary>
        public static Texture2D CloseBtnHoverBg => RoundedRect("closeBtnHover", SR(24), SR(24), SR(8),
            new Color(0.78f, 0.28f, 0.28f, 0.55f));

        /// <summary>緑ベースの決定ボタン</summary>
        public static Texture2D GreenBtnBg => RoundedRect("greenBtn", SR(32), SR(32), SR(10),
            new Color(0.24f, 0.63f, 0.40f, 1f),          // 上部
            new Color(0.17f, 0.51f, 0.31f, 1f),          // 下部
            1f, 0.1f, 0f);

        /// <summary>緑ベースの決定ボタンホバー</summary>
        public static Texture2D GreenBtnHoverBg => RoundedRectWithBorder("greenBtnHover", SR(32), SR(32), SR(10),
            new Color(0.31f, 0.73f, 0.48f, 1f),
            new Color(0.23f, 0.61f, 0.38f, 1f),
            new Color(0.5f, 0.85f, 0.55f, 0.3f), SR(1), 1f);

        /// <summary>タグ</summary>
        public static Texture2D TagBg => RoundedRect("tagBg", SR(24), SR(24), SR(8),
            new Color(0.145f, 0.188f, 0.263f, 0.9f),
            new Color(0.113f, 0.149f, 0.216f, 0.9f),
            1f, 0f, 0f);

        /// <summary>配置選択中</summary>
        public static Texture2D LayoutSelectedBg => RoundedRectWithBorder("layoutSel", SR(32), SR(32), SR(8),
            new Color(0.78f, 0.51f, 0.21f, 0.65f),
            new Color(0.66f, 0.42f, 0.16f, 0.65f),
            new Color(1f, 0.65f, 0.25f, 0.4f), SR(1), 1f);

        /// <summary>スキル数バッジ — より美しく微妙なグラデーション</summary>
        public static Texture2D BadgeBg => RoundedRect("badgeBg", SR(24), SR(24), SR(12),
            new Color(1f, 1f, 1f, 1f),
            new Color(0.8f, 0.82f, 0.86f, 1f),
            1f, 0f, 0f);

        /// <summary>スクロールバー背景</summary>
        public static Texture2D ScrollTrackBg => RoundedRect("scrollTrack", SR(8), SR(32), SR(4),
            new Color(0.047f, 0.067f, 0.106f, 0.3f));

        /// <summary>スクロールバーサム</summary>
        public static Texture2D ScrollThumbBg => RoundedRect("scrollThumb", SR(8), SR(32), SR(4),
            new Color(0.35f, 0.43f, 0.56f, 0.5f));

        /// <summary>トースト通知</summary>
        public static Texture2D ToastBg => RoundedRectWithGlow("toastBg", SR(48), SR(32), SR(10),
            new Color(0.098f, 0.133f, 0.192f, 0.96f),
            new Color(0.067f, 0.094f, 0.145f, 0.96f),
            new Color(1f, 0.65f, 0.25f, 0.15f), SR(4), 1f);

        // ========== IMGUIスタイルファクトリ ==========

        /// <summary>標準ボタンスタイル（サイズ連動 UIScale 対応）</summary>
        public static GUIStyle MakeButtonStyle(int fontSize, Texture2D normal, Texture2D hover, Texture2D active = null)
        {
            // GUI.skin can only be read during OnGUI, so this factory, and the others that copy a
            // skin style, must be called from there.
            var style = new GUIStyle(GUI.skin.button);
            style.fontSize = UIScale.Font(fontSize);
            style.fontStyle = FontStyle.Bold;
            style.normal.textColor = Cream;
            style.hover.textColor = MilkFoam;
            style.active.textColor = Latte;
            style.normal.background = normal;
            style.hover.background = hover;
            // Without an active texture, the pressed state reuses the normal one.
            style.active.background = active ?? normal;
            style.alignment = TextAnchor.MiddleCenter;
            // The nine-slice border of SR(10)=40 pixels matches the SR(10) corner radius of the
            // button textures, so the corners keep their shape while the middle stretches.
            style.border = new RectOffset(SR(10), SR(10), SR(10), SR(10));
            int pad = Mathf.RoundToInt(UIScale.S(8));
            // Horizontal padding is twice the vertical padding, both derived from the scaled base
            // of 8.
            style.padding = new RectOffset(pad * 2, pad * 2, pad, pad);
            return style;
        }

        /// <summary>標準ラベルスタイル（サイズ連動 UIScale 対応）</summary>
        public static GUIStyle MakeLabelStyle(int fontSize, Color color, FontStyle fontStyle = FontStyle.Normal)
        {
            // The nested initializer normal = { textColor = color } sets a property on the copied
            // style's existing normal state rather than replacing that state.
            return new GUIStyle(GUI.skin.label)
            {
                fontSize = UIScale.Font(fontSize),
                fontStyle = fontStyle,
                normal = { textColor = color }
            };
        }

        /// <summary>標準入力スタイル（サイズ連動 UIScale 対応）</summary>
        public static GUIStyle MakeInputStyle(int fontSize)
        {
            var style = new GUIStyle(GUI.skin.textField);
            style.fontSize = UIScale.Font(fontSize);
            style.normal.textColor = Cream;
            style.focused.textColor = MilkFoam;
            int pad = Mathf.RoundToInt(UIScale.S(6));
            // Adds a fixed 4 pixels of horizontal padding on top of the scaled value.
            style.padding = new RectOffset(pad + 4, pad + 4, pad, pad);
            style.normal.background = InputBg;
            // The focused background draws a gold border of SR(2), which is 8 texture pixels.
            style.focused.background = InputFocusBg;
            style.hover.background = InputBg;
            // A border of 32 matches the SR(8) corner radius of both InputBg and InputFocusBg.
            style.border = new RectOffset(SR(8), SR(8), SR(8), SR(8));
            return style;
        }

        /// <summary>複数行入力スタイル（サイズ連動 UIScale 対応）</summary>
        public static GUIStyle MakeTextAreaStyle(int fontSize)
        {
            // Reuses the single-line input look and only turns on word wrap, so both styles share
            // font, padding and textures.
            var style = MakeInputStyle(fontSize);
            style.wordWrap = true;
            return style;
        }

        /// <summary>閉じるボタンスタイル（サイズ連動 UIScale 対応）</summary>
        public static GUIStyle MakeCloseButtonStyle(int fontSize)
        {
            var style = new GUIStyle(GUI.skin.button);
            style.fontSize = UIScale.Font(fontSize);
            style.fontStyle = FontStyle.Bold;
            style.normal.textColor = Latte;
            style.hover.textColor = MilkFoam;
            // The normal state uses a transparent 1×1 texture, so a background shows only on hover
            // and press.
            style.normal.background = CloseBtnBg;
            style.hover.background = CloseBtnHoverBg;
            style.active.background = CloseBtnHoverBg;
            style.border = new RectOffset(SR(6), SR(6), SR(6), SR(6));
            return style;
        }

        /// <summary>パネル背景スタイル</summary>
        public static GUIStyle MakePanelStyle()
        {
            // A plain GUIStyle with no skin copy. Its border of SR(20)=80 covers PanelBg's
            // 24-pixel glow padding plus its 56-pixel corner radius, so neither the corners nor
            // the halo stretch.
            return new GUIStyle
            {
                normal = { background = PanelBg },
                border = new RectOffset(SR(20), SR(20), SR(20), SR(20))
            };
        }

        /// <summary>ヘッダーバースタイル</summary>
        public static GUIStyle MakeHeaderBarStyle()
        {
            // A border of 32 equals HeaderBg's SR(8) corner radius.
            return new GUIStyle
            {
                normal = { background = HeaderBg },
                border = new RectOffset(SR(8), SR(8), SR(8), SR(8))
            };
        }

        // ========== SDF主要ユーティリティ ==========

        /// <summary>
        /// 角丸矩形のSDF（符号付き距離関数）
        /// px,py: ピクセル座標、w,h: 長方形サイズ、r: 角の半径
        /// 返り値: 負の値はエリア内、正の値はエリア外、0が境界
        /// </summary>
        private static float SdfRoundedRect(int px, int py, int w, int h, int r)
        {
            // The radius is limited to half the shorter side, using integer division. For
            // ScrollTrackBg's 32×128 texture, radius 16 is exactly half, giving a capsule.
            r = Mathf.Min(r, Mathf.Min(w, h) / 2);
            // Coordinates are measured from the texture centre at (w-1)/2, so a 128-wide texture
            // is symmetric about 63.5.
            float qx = px - (w - 1) * 0.5f;
            float qy = py - (h - 1) * 0.5f;
            // bx and by give how far the point lies beyond the inner rectangle whose corners are
            // the arc centres; a negative value means the point is within it on that axis.
            float bx = Mathf.Abs(qx) - (w * 0.5f - r);
            float by = Mathf.Abs(qy) - (h * 0.5f - r);
            float outsideX = Mathf.Max(bx, 0f);
            float outsideY = Mathf.Max(by, 0f);
            // Distance to that inner rectangle from outside, plus the negative depth inside it,
            // minus r. For w=h=128 and r=40 at (0,0): bx=by=39.5, so √(2·39.5²)-40≈15.9, and the
            // corner pixel is outside and fully transparent.
            return Mathf.Sqrt(outsideX * outsideX + outsideY * outsideY) +
                   Mathf.Min(Mathf.Max(bx, by), 0f) - r;
        }

        /// <summary>
        /// モーダルオーバーレイ描画ユーティリティ
        /// </summary>
        public static void DrawOverlay(float alpha = 0.6f)
        {
            // GUI.color is saved because DrawTexture multiplies by it; restoring it afterwards
            // keeps later controls from being tinted black.
            var oldColor = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, alpha);
            // The built-in white texture, tinted by GUI.color, gives a black layer of the
            // requested alpha over the whole screen without using the texture cache.
            GUI.DrawTexture(
                new Rect(0, 0, Screen.width, Screen.height),
                Texture2D.whiteTexture);
            GUI.color = oldColor;
        }
    }
}
