using UnityEngine;
using TMPro;
using NorsaVia;
using System;
using System.Text;

namespace NorsaVia.Chat
{
    public class ChatBubble : MonoBehaviour
    {
        [Header("Row Layout")] [SerializeField] private float baselineScreenPercent = 0.55f;
        private const float SettleRate = 5f; // how fast a bubble slides when the row re-stacks
        private const int MAX_MESSAGE_LENGTH = 200;

        [Header("Bubble Style")] [SerializeField] private float maxWidth = 5.5f;
        private float worldX;
        private Vector3 anchorWorldPos;
        private float createdTime;
        private string senderName;
        private string senderId;
        private float baseScale;
        private float targetPixelOffset;
        private float smoothPixelOffset;
        private float bubbleHeightPixels;
        private float bubbleWidthPixels;
        private SpriteRenderer background;
        private SpriteRenderer glow;
        private TextMeshPro textMesh;

        internal ChatManager Owner;
        internal const float BaselineLiftPx = 33f;
        private const float BubblePpu = 2.3333333f;
        private const int BubbleShadowPad = 6;

        // The bubble the pointer is over lifts straight up and swells a touch,
        // so the eye can pick it out when many messages share the stage.
        private const float HoverLiftPx = 2.5f;
        private const float HoverScale = 1.03f;
        private const float HoverInSeconds = 0.12f;
        private const float HoverOutSeconds = 0.16f;
        private float hoverStart = -10f;
        private float hoverDuration = HoverInSeconds;
        private float hoverFrom;
        private float hoverTo;

        // A shared soft halo, one texture for every bubble — it's the thing
        // that says "yes, that's a button".
        private static Texture2D sharedGlowTexture;
        private static Sprite sharedGlowSprite;
        private string rawMessage;
        private bool isKeeperFlag;

        // Shared rounded card texture with a soft drop shadow, built once for
        // every bubble.
        private static Texture2D sharedBubbleTexture;
        private static Sprite sharedBubbleSprite;

        public string SenderName => senderName;

        public string SenderId => senderId;

        public bool IsKeeper => isKeeperFlag;

        // The message as typed, before markup is added.
        public string RawMessage => rawMessage;

        private NorsaVia.Network.ChatDelivery delivery = NorsaVia.Network.ChatDelivery.Delivered;
        public NorsaVia.Network.ChatDelivery Delivery => delivery;
        public bool HoldsPosition => delivery == NorsaVia.Network.ChatDelivery.Sending
                                  || delivery == NorsaVia.Network.ChatDelivery.GaveUp;
        public bool DeliveryFailed => delivery == NorsaVia.Network.ChatDelivery.GaveUp && onRetry != null;
        private System.Action onRetry;

        /// <summary>Rejected and unset states read back as delivered: the
        /// bubble simply stays local.</summary>
        public void SetDelivery(NorsaVia.Network.ChatDelivery state, System.Action retry = null)
        {
            // Rejected and None are stored as Delivered.
            if (state == NorsaVia.Network.ChatDelivery.Rejected) state = NorsaVia.Network.ChatDelivery.Delivered;
            if (state == NorsaVia.Network.ChatDelivery.None) state = NorsaVia.Network.ChatDelivery.Delivered;
            // Skip the relayout when nothing changed. A GaveUp state with a new retry callback
            // still counts as a change.
            if (delivery == state && (state != NorsaVia.Network.ChatDelivery.GaveUp || retry == onRetry)) return;
            delivery = state;
            // A callback survives only in GaveUp, so DeliveryFailed and TapRetry act only on a
            // failed send.
            onRetry = state == NorsaVia.Network.ChatDelivery.GaveUp ? retry : null;
            if (textMesh != null) ApplyLayout();
        }

        public void TapRetry()
        {
            if (onRetry == null) return;
            // Copy the callback first, because SetDelivery(Sending) clears onRetry. The note
            // switches to "sending..." before the retry runs, so a retry that immediately sets
            // GaveUp again still wins.
            var r = onRetry;
            SetDelivery(NorsaVia.Network.ChatDelivery.Sending);
            r();
        }

        /// <summary>
        /// The story code in this message, if any — what a tap should open.
        /// A message can only reference one, because the bubble shows one.
        /// </summary>
        public string StoryPrefix => NorsaVia.Network.StoryRef.FirstPrefix(rawMessage);

        /// <summary>
        /// Where the [story:…] chip sits on screen. Measured after the mesh is
        /// built, so it is the chip's actual centre — and none if the message
        /// has no code or no link was laid out.
        /// </summary>
        public bool ChipScreenPoint(Camera cam, out Vector2 point)
        {
            point = default;
            if (textMesh == null || cam == null || StoryPrefix == null) return false;
            textMesh.ForceMeshUpdate();
            var ti = textMesh.textInfo;
            if (ti.linkCount == 0) return false;
            var link = ti.linkInfo[0];
            // This is the centre of the first character's quad in the first link, not the middle
            // of the whole link text.
            var first = ti.characterInfo[link.linkTextfirstCharacterIndex];
            Vector3 local = (first.bottomLeft + first.topRight) * 0.5f;
            point = cam.WorldToScreenPoint(textMesh.transform.TransformPoint(local));
            return true;
        }

        /// <summary>Whether a tap landed on the chip rather than anywhere else
        /// on the bubble.</summary>
        public bool ChipHitTest(Camera cam, Vector2 screenPoint)
        {
            if (textMesh == null || cam == null || StoryPrefix == null) return false;
            return TMP_TextUtilities.FindIntersectingLink(textMesh, screenPoint, cam) >= 0;
        }

        /// <summary>
        /// Whether a screen point lands in the bubble, testing its rounded
        /// corners as arcs rather than as the square sizing box.
        /// </summary>
        public bool HitTest(Camera cam, Vector2 screenPoint)
        {
            // A finger blurs the line, so fingers get a wider margin than a pointer.
            float fudge = UI.TouchInput.FingerPointer ? 8f : 1f;
            Vector3 center = cam.WorldToScreenPoint(transform.position);
            // dx and dy are how far the point lies past a box inset by the 12px corner radius.
            // Example: a 200x60 bubble has an inner half-extent of 88x18.
            float dx = Mathf.Abs(screenPoint.x - center.x) - (bubbleWidthPixels * 0.5f - 12f);
            float dy = Mathf.Abs(screenPoint.y - center.y) - (bubbleHeightPixels * 0.5f - 12f);
            // Past both inset edges, the point is in a corner, so test it against a circle of
            // radius 12 + fudge.
            if (dx > 0f && dy > 0f)
                return dx * dx + dy * dy <= (12f + fudge) * (12f + fudge);
            return dx <= 12f + fudge && dy <= 12f + fudge;
        }

        /// <summary>0..1, eased — what the glow and the lift are read from.</summary>
        public float HoverAmount
        {
            get
            {
                // Starting from -10 makes t clamp to 1, so a new bubble reads as fully settled at
                // hoverTo (0).
                float t = Mathf.Clamp01((Time.unscaledTime - hoverStart) / hoverDuration);
                // Example: t = 0.5 gives e = 0.875, so most of the change happens early.
                float e = 1f - (1f - t) * (1f - t) * (1f - t); // ease-out cubic
                return Mathf.Lerp(hoverFrom, hoverTo, e);
            }
        }

        /// <summary>
        /// This reads the target, not the eased value, so it is true as soon as hover is requested.
        /// </summary>
        public bool IsHovered => hoverTo > 0.5f;

        public void SetHover(bool on)
        {
            float target = on ? 1f : 0f;
            // Repeating the same request must not restart the fade.
            if (Mathf.Approximately(hoverTo, target)) return;
            // Read before hoverTo changes, so reversing mid-fade does not jump.
            hoverFrom = HoverAmount; // continue from wherever the glow currently is
            hoverTo = target;
            hoverStart = Time.unscaledTime;
            hoverDuration = on ? HoverInSeconds : HoverOutSeconds;
        }

        /// <summary>Where the bubble currently is on screen.</summary>
        public Vector2 ScreenCenter(Camera cam) => (Vector3)cam.WorldToScreenPoint(transform.position);

        public float BubbleHeightPixels => bubbleHeightPixels;
        public float TargetPixelOffset => targetPixelOffset;

        public void Initialize(string sender, string message, Vector3 worldPos,
            bool isKeeper = false, string id = null)
        {
            senderName = sender;
            senderId = id;
            worldX = worldPos.x;
            anchorWorldPos = worldPos;
            createdTime = Time.realtimeSinceStartup;
            targetPixelOffset = 0f;
            smoothPixelOffset = 0f;

            GameObject textObj = new GameObject("Text");
            textObj.transform.SetParent(transform);
            // Text sits in front, the plaque behind, and the glow between them in depth.
            textObj.transform.localPosition = new Vector3(0f, 0f, -0.01f);
            textMesh = textObj.AddComponent<TextMeshPro>();

            // Default scale, overridden each frame by the screen-stable scale in Update.
            float worldUnitsPerPixel = WorldUnitsPerPixel(Camera.main, worldPos);
            // Size the cap against the viewport so the same code draws a bubble
            // of the same FRACTION of the screen on a wall and on a tablet.
            maxWidth = Mathf.Max(240f, Mathf.Round(Screen.width * 0.45f));
            if (message.Length > MAX_MESSAGE_LENGTH)
            {
                // Don't cut inside a [story:…] code: extend the cut to its
                // closing bracket so the link survives whole.
                int cut = MAX_MESSAGE_LENGTH;
                // Searches backward from index 200, which is valid because the message is longer
                // than 200 here. A code starting exactly at the cut is dropped whole by the
                // substring, so it needs no extension.
                int code = message.LastIndexOf("[story:", cut, StringComparison.Ordinal);
                if (code >= 0 && code < cut)
                {
                    int close = message.IndexOf(']', code);
                    // A missing ']' gives -1 and leaves the cut alone. Example: 230 chars,
                    // "[story:" at 190 and ']' at 210 gives cut 211, so 211 chars plus "..." are
                    // kept and the result can exceed the limit.
                    if (close >= cut) cut = close + 1;
                }
                // The ellipsis is added only if something was really removed. Extending to a ']'
                // that is the last character keeps the whole message with no "...".
                message = message.Substring(0, cut) + (cut < message.Length ? "..." : "");
            }
            rawMessage = message;
            isKeeperFlag = isKeeper;
            textMesh.richText = true;
            textMesh.fontSize = 180f;
            textMesh.lineSpacing = 8.999991f;
            textMesh.color = new Color32(21, 24, 38, 255); // matte ink body
            textMesh.alignment = TextAlignmentOptions.Center;
            textMesh.textWrappingMode = TextWrappingModes.Normal;
            textMesh.overflowMode = TextOverflowModes.Overflow;
            textMesh.rectTransform.sizeDelta = new Vector2(maxWidth, 0f);
            textMesh.sortingOrder = 401;
            textMesh.rectTransform.localPosition = Vector3.zero;
            textMesh.rectTransform.pivot = new Vector2(0.5f, 0.5f);

            baseScale = worldUnitsPerPixel;
            transform.localScale = Vector3.one * baseScale;

            CreateBackground();

            ApplyLayout();
        }

        private void ApplyLayout()
        {
            if (textMesh == null) return;

            // Convert :name: to glyphs and highlight mentions, then underline
            // [story:CODE] references that resolve so players can spot links.
            string styled = NorsaVia.Network.StoryRef.Render(rawMessage,
                m => HighlightMentions(CafeEmoji.ConvertChatText(m)),
                (prefix, chipText) =>
                {
                    bool resolvable = NorsaVia.Network.NewsFeed.Find(prefix) != null;
                    // Only codes that resolve get a link tag. Unresolved codes yield no link, so
                    // the chip lookups return false for them.
                    return resolvable
                        ? "<link=\"story\"><color=#A56B35><u>" + EscapeRichText(chipText) + "</u></color></link>"
                        : EscapeRichText(chipText);
                });
            // The delivery note says what tapping will do.
            string deliverySuffix = delivery == NorsaVia.Network.ChatDelivery.Sending
                ? " <size=70%><color=#8A7A68>sending...</color></size>"
                : delivery == NorsaVia.Network.ChatDelivery.GaveUp
                ? " <size=70%><color=#B4472F>not sent - tap to retry</color></size>"
                : "";
            // The sender name is escaped so a name cannot inject rich-text tags. The message
            // markup comes from Render.
            textMesh.text = "<b>" + EscapeRichText(senderName) + "</b>" + (isKeeperFlag ? " <b><color=#A56B35>[BOT]</color></b>" : "") + " " + styled + deliverySuffix;
            // Re-mesh so that preferredWidth and preferredHeight describe the new text.
            textMesh.ForceMeshUpdate();

            float textWidth = Mathf.Min(textMesh.preferredWidth, maxWidth);
            float textHeight = textMesh.preferredHeight;

            textMesh.rectTransform.sizeDelta = new Vector2(textWidth, textHeight);
            // Re-mesh at the final rect size so wrapping and centring match the measured box.
            textMesh.ForceMeshUpdate();

            // Plaque geometry: 11px side padding and 6px top and bottom.
            float targetWidth = textWidth + 22f;
            float targetHeight = textHeight + 12f;

            if (background != null)
            {
                // Pad the box by the texture's shadow apron on both sides, in
                // world units at the sprite's pixels-per-unit.
                background.size = new Vector2(targetWidth, targetHeight)
                    + Vector2.one * (BubbleShadowPad * 2f / BubblePpu);
                background.transform.localScale = Vector3.one;
            }

            if (glow != null)
            {
                // The glow and the background are created together, so background is set whenever
                // glow is.
                glow.size = background.size;
                glow.transform.localScale = Vector3.one;
            }

            // These are stored in pixels because the bubble's scale is world units per pixel, so
            // one local unit is one screen pixel before the pop and hover scaling. HitTest reads
            // these values.
            bubbleHeightPixels = targetHeight;
            bubbleWidthPixels = targetWidth;
        }

        private static float WorldUnitsPerPixel(Camera cam, Vector3 at)
        {
            if (cam == null) return 0.01f;
            float h = Mathf.Max(1, Screen.height);
            // Example: an orthographic size of 5 on a 1080px-high screen gives 10 / 1080 ≈ 0.00926
            // units per pixel.
            if (cam.orthographic) return (cam.orthographicSize * 2f) / h;
            // Depth along the view axis, clamped so a point at or behind the camera cannot give
            // zero or a negative size.
            float d = Mathf.Max(0.01f, Vector3.Dot(at - cam.transform.position, cam.transform.forward));
            return 2f * d * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad) / h;
        }

        private static string EscapeRichText(string value)
        {
            return (value ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
        }

        public void SetTargetOffset(float pixelOffset)
        {
            // Only the target changes. Update slides the bubble there.
            targetPixelOffset = pixelOffset;
        }

        /// <summary>
        /// Shift both the current and target stack offsets by the same delta.
        /// Used when the row's rest baseline changes underneath the bubble —
        /// the handoff to a newer row — so the bubble keeps its place relative
        /// to that row instead of jumping with the whole generation.
        /// </summary>
        public void ShiftOffset(float delta)
        {
            targetPixelOffset += delta;
            // Both values move together, so the shift itself produces no slide.
            smoothPixelOffset += delta;
        }

        private void Update()
        {
            // Real time, so the pop-in still plays while the game is paused.
            float age = Time.realtimeSinceStartup - createdTime;

            Camera cam = Camera.main;
            if (cam == null) return;

            // Smooth toward the row's current stack offset (uses unscaledDeltaTime
            // so the re-slide still animates while the game world is paused).
            smoothPixelOffset = Mathf.Lerp(smoothPixelOffset, targetPixelOffset,
                1f - Mathf.Exp(-SettleRate * Time.unscaledDeltaTime));

            Vector3 anchorScreen = cam.WorldToScreenPoint(anchorWorldPos);
            // The whole row shares one baseline in screen space, and each
            // bubble keeps its own smoothed offset on top of it.
            float rowBaseline = Owner != null ? cam.WorldToScreenPoint(Owner.SharedAnchor).y : anchorScreen.y;
            float hover = HoverAmount;
            float screenY = rowBaseline + BaselineLiftPx + smoothPixelOffset
                          + (Owner != null ? Owner.StackShift : 0f)
                          + hover * HoverLiftPx;

            // Recomputed every frame so the bubble keeps a constant pixel size as the camera moves
            // or zooms.
            baseScale = WorldUnitsPerPixel(cam, anchorWorldPos);
            // A perspective view keeps the anchor's depth so the scale computed at that depth
            // stays correct.
            float zPos = cam.orthographic ? cam.nearClipPlane + 0.5f : anchorScreen.z;
            transform.position = cam.ScreenToWorldPoint(new Vector3(anchorScreen.x, screenY, zPos));
            transform.rotation = cam.transform.rotation;

            // Hover shows as the halo fading in plus a slight swell in scale.
            if (glow != null)
            {
                var c = glow.color;
                c.a = hover;
                glow.color = c;
                // Skip drawing the halo once it is effectively invisible.
                glow.enabled = hover > 0.01f;
            }
            float hoverGrow = Mathf.Lerp(1f, HoverScale, hover);

            if (age < 0.15f)
            {
                // Pop-in goes from 0.5 to 1.05 over 0.15 s, then settles to 1 by 0.25 s. Example:
                // at age 0.075, t = 0.775.
                float t = Mathf.Lerp(0.5f, 1.05f, age / 0.15f);
                transform.localScale = Vector3.one * baseScale * t * hoverGrow;
            }
            else if (age < 0.25f)
            {
                float t = Mathf.Lerp(1.05f, 1f, (age - 0.15f) / 0.1f);
                transform.localScale = Vector3.one * baseScale * t * hoverGrow;
            }
            else
            {
                transform.localScale = Vector3.one * baseScale * hoverGrow;
            }
        }

        private void CreateBackground()
        {
            GameObject backgroundObj = new GameObject("Background");
            backgroundObj.transform.SetParent(transform);
            backgroundObj.transform.localPosition = new Vector3(0f, 0f, 0.01f);

            background = backgroundObj.AddComponent<SpriteRenderer>();

            if (sharedBubbleSprite == null)
            {
                CreateSharedBubbleTexture();
            }

            background.sprite = sharedBubbleSprite;
            background.drawMode = SpriteDrawMode.Sliced;
            background.color = Color.white;
            background.sortingOrder = 400;

            // Hover glow: a soft warm halo around the plaque, built from the
            // same notion as the plaque itself (a rounded rect, fading through
            // distance) so it reads as an edge and not a disc.
            if (sharedGlowSprite == null) CreateSharedGlowTexture();
            var glowObj = new GameObject("HoverGlow");
            glowObj.transform.SetParent(transform);
            glowObj.transform.localPosition = new Vector3(0f, 0f, 0.005f);
            glow = glowObj.AddComponent<SpriteRenderer>();
            glow.sprite = sharedGlowSprite;
            glow.drawMode = SpriteDrawMode.Sliced;
            glow.color = new Color(1f, 1f, 1f, 0f);
            glow.sortingOrder = 401;
            glow.enabled = false;
        }

        private static void CreateSharedGlowTexture()
        {
            // 128px plaque + 6px apron — the same proportions as the card's own
            // texture — with the same 28px corner radius.
            const int coreW = 128, coreH = 128, apron = 6, spread = 28;
            int w = coreW + apron * 2, h = coreH + apron * 2;

            sharedGlowTexture = new Texture2D(w, h);
            sharedGlowTexture.filterMode = FilterMode.Bilinear;
            var pixels = new Color[w * h];

            var warm = new Color(0.949f, 0.651f, 0.353f, 1f); // #F2A65A

            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    // Samples at pixel centres, with the card's lower-left corner at the apron
                    // offset.
                    float d = SdfRoundedRect(x - apron + 0.5f, y - apron + 0.5f, coreW, coreH, spread);
                    // A soft fade outward from the card's edge.
                    float rim = d > 0f ? Mathf.Clamp01(1f - d / 5f) : 0f;
                    float shadow = rim * rim * 0.4f;
                    // Feathered straddle of the core edge.
                    float a = Mathf.Clamp01(1f - Mathf.Abs(d + 0.5f) / (1.6f)) * 0.95f;
                    float alpha = Mathf.Max(shadow, a);
                    pixels[y * w + x] = new Color(warm.r, warm.g, warm.b, alpha);
                }

            sharedGlowTexture.SetPixels(pixels);
            sharedGlowTexture.Apply();

            // 28 + 6 + 2 = 36px borders keep the rounded corners and the apron unstretched when
            // the sprite is sliced.
            int space = spread + apron + 2;
            sharedGlowSprite = Sprite.Create(sharedGlowTexture,
                new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), BubblePpu, 0,
                SpriteMeshType.FullRect, new Vector4(space, space, space, space));
        }

        private static void CreateSharedBubbleTexture()
        {
            const int coreW = 128, coreH = 128, apron = 6;
            int w = coreW + apron * 2;
            int h = coreH + apron * 2;

            sharedBubbleTexture = new Texture2D(w, h);
            sharedBubbleTexture.filterMode = FilterMode.Bilinear;

            var pixels = new Color[w * h];
            float radius = 28f;
            Color face = Color.white;
            Color topHighlight = Color.white;
            Color shadow = new Color(0f, 0f, 0f, 0.35f);

            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int px = x - apron;
                    int py = y - apron;

                    float dOut = SdfRoundedRect(px + 0.5f, py + 0.5f, coreW, coreH, radius);
                    // The shadow shape is sampled at py + 2.5 where the fill uses py + 0.5, which
                    // drops the shadow 2px below the card. It borrows HoverLiftPx for that offset,
                    // so changing the hover lift also moves the baked shadow.
                    float sBlur = Mathf.Clamp01(-SdfRoundedRect(px + 0.5f, py + HoverLiftPx, coreW, coreH, radius) / 4f);
                    sBlur = sBlur * sBlur * shadow.a;
                    float fill = Mathf.Clamp01(-dOut / 1.5f);

                    if (fill > 0.01f)
                    {
                        float t = Mathf.Clamp01((float)py / Mathf.Max(1, coreH - 1));
                        t = t * t * (3f - 2f * t);
                        Color raw = Color.Lerp(topHighlight, face, t);
                        // Composites the fill over the shadow.
                        float finalAlpha = fill + sBlur * (1f - fill);
                        if (finalAlpha > 0.001f)
                        {
                            // Divides out alpha so the colour is stored unpremultiplied. The guard
                            // avoids dividing by zero.
                            float inv = 1f / finalAlpha;
                            pixels[y * w + x] = new Color(
                                (raw.r * fill + shadow.r * sBlur * (1f - fill)) * inv,
                                (raw.g * fill + shadow.g * sBlur * (1f - fill)) * inv,
                                (raw.b * fill + shadow.b * sBlur * (1f - fill)) * inv,
                                finalAlpha);
                        }
                    }
                    else if (sBlur > 0.001f)
                    {
                        pixels[y * w + x] = new Color(shadow.r, shadow.g, shadow.b, sBlur);
                    }
                    else
                    {
                        pixels[y * w + x] = Color.clear;
                    }
                }
            }

            sharedBubbleTexture.SetPixels(pixels);
            sharedBubbleTexture.Apply();

            int space = (int)radius + apron + 2;
            sharedBubbleSprite = Sprite.Create(
                sharedBubbleTexture,
                new Rect(0f, 0f, w, h),
                new Vector2(0.5f, 0.5f),
                BubblePpu,
                0,
                SpriteMeshType.FullRect,
                new Vector4(space, space, space, space)
            );
        }

        private static float SdfRoundedRect(float px, float py, float w, float h, float r)
        {
            // The radius is capped at half the shorter side. The result is negative inside, zero
            // on the edge and positive outside, measured from the rect's lower-left corner.
            // Example: the centre of a 128x128 card with r = 28 gives -64.
            r = Mathf.Min(r, Mathf.Min(w, h) * 0.5f);
            float qx = Mathf.Abs(px - w * 0.5f) - (w * 0.5f - r);
            float qy = Mathf.Abs(py - h * 0.5f) - (h * 0.5f - r);
            float outside = new Vector2(Mathf.Max(qx, 0f), Mathf.Max(qy, 0f)).magnitude;
            float insideMax = Mathf.Min(Mathf.Max(qx, qy), 0f);
            return insideMax + outside - r;
        }

        private void SetAlpha(float alpha)
        {
            if (textMesh != null)
            {
                Color c = textMesh.color;
                c.a = alpha;
                textMesh.color = c;
            }
            if (background != null)
            {
                Color c = background.color;
                c.a = alpha * 0.95f;
                background.color = c;
            }
        }

        private static string HighlightMentions(string message)
        {
            // Messages without '@' come back unchanged.
            if (string.IsNullOrEmpty(message) || !message.Contains("@")) return message;

            var sb = new StringBuilder();
            int i = 0;
            while (i < message.Length)
            {
                // A mention starts only at the message start or after a space, and runs to the
                // next space, '@' included.
                if (message[i] == '@' && (i == 0 || message[i - 1] == ' '))
                {
                    int start = i;
                    i++;
                    while (i < message.Length && message[i] != ' ')
                    {
                        i++;
                    }
                    string mention = message.Substring(start, i - start);
                    sb.Append("<color=#5BA0D0>");
                    sb.Append(mention);
                    sb.Append("</color>");
                }
                else
                {
                    sb.Append(message[i]);
                    i++;
                }
            }
            return sb.ToString();
        }

        private void OnDestroy()
        {
            // Unregisters from the first ChatManager found, which is not necessarily Owner.
            ChatManager manager = FindFirstObjectByType<ChatManager>();
            if (manager != null)
            {
                manager.RemoveBubble(this);
            }
        }
    }
}
