/*
 * Builds floating name tags for an orthographic camera: a TextMeshPro label sits on a rounded pill
 * sprite that is sized in screen pixels, and bot tags get an extra chip. AttachPill sets up the
 * NameTagLayout and child sprites that RelayoutPill reads, and RelayoutPill returns early on a
 * label that lacks them. PlayerNameTag creates the local player's name and status labels and turns
 * them to face the camera each frame. Every enabled NameTagLayout sits in a shared static list,
 * which the late-running NameTagSpreader walks to push overlapping tags upward on screen with
 * easing. ZoomConstantSize keeps a label's on-screen size fixed as the camera zooms.
 */
using UnityEngine;
using TMPro;
using NorsaVia.Network;
using NorsaVia.UI;
using System.Collections.Generic;
using System;

namespace NorsaVia.Player
{
    public class PlayerNameTag : MonoBehaviour
    {
        TextMeshPro nameText;
        TextMeshPro statusText;
        GameObject tagObj;
        NorsaVia.Character.Character3DDirect character3D;
        static Sprite pillSprite;
        static readonly Color PillColor = new Color(8f / 255f, 11f / 255f, 26f / 255f,
            NorsaVia.UI.GlassKit.LinearBlendAlpha(new Color32(8, 11, 26, 255), 0.62f, new Color32(80, 56, 40, 255)));
        /// <summary>
        /// Both widths are in screen pixels. The layout code multiplies them by wpsp to get local
        /// units.
        /// </summary>
        const float ChipW = 22f;
        const float MaxNameW = 150f;

        public static Sprite PillSprite
        {
            get
            {
                // The texture is built on first use and then shared by every pill and chip.
                if (pillSprite != null) return pillSprite;
                int size = 64, r = 25;
                var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
                tex.filterMode = FilterMode.Bilinear;
                var px = new Color32[size * size];
                for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    // dx and dy sample pixel centres (x=0 gives -31.5, x=63 gives 31.5), minus the
                    // inner rectangle's half-extent of 32-25=7. This makes outside a signed
                    // distance to a rounded square with corner radius 25, negative inside.
                    float dx = Mathf.Abs(x - size / 2f + 0.5f) - (size / 2f - r);
                    float dy = Mathf.Abs(y - size / 2f + 0.5f) - (size / 2f - r);
                    float outside = Mathf.Sqrt(Mathf.Max(dx, 0f) * Mathf.Max(dx, 0f) + Mathf.Max(dy, 0f) * Mathf.Max(dy, 0f))
                                  + Mathf.Min(Mathf.Max(dx, dy), 0f) - r;
                    // Alpha ramps from 0 at the edge to full 1.5 texels inside, which antialiases
                    // the edge. For example, outside = -0.75 gives alpha 127.
                    byte a = (byte)(Mathf.Clamp01((-outside) / 1.5f) * 255);
                    px[y * size + x] = new Color32(255, 255, 255, a);
                }
                tex.SetPixels32(px);
                // Builds no mipmaps and drops the CPU-side pixel copy, so the texture can't be
                // read back later.
                tex.Apply(false, true);
                // At r/7 pixels per unit, the 25-texel border spans 7 units. Under a localScale of
                // wpsp, each sliced corner therefore covers 7 screen pixels while the middle
                // stretches.
                pillSprite = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), r / 7f, 0,
                    SpriteMeshType.FullRect, new Vector4(r, r, r, r));
                pillSprite.name = "kit.nametagPill";
                return pillSprite;
            }
        }

        public static void AttachPill(TextMeshPro text, bool bot)
        {
            var cam = Camera.main;
            // With no camera or a perspective camera, the label keeps the size, style and colour
            // it already had.
            if (cam == null || !cam.orthographic) return;
            float lossy = Mathf.Max(0.0001f, Mathf.Abs(text.transform.lossyScale.x));
            // World units per screen pixel, divided by the label's lossy scale, gives local units
            // per pixel. For example, orthographicSize 5, a 1000-pixel screen and scale 1 give
            // 0.01.
            float wpsp = cam.orthographicSize * 2f / Mathf.Max(1, Screen.height) / lossy;
            var zoom = text.GetComponent<ZoomConstantSize>();
            if (zoom == null) zoom = text.gameObject.AddComponent<ZoomConstantSize>();
            // Records the current scale and units-per-pixel, so later zoom changes rescale the
            // whole label and keep these pixel-based sizes valid.
            zoom.Capture(cam);

            text.textWrappingMode = TextWrappingModes.NoWrap;
            // Font size is proportional to wpsp, so the text tracks a fixed pixel height at
            // capture time.
            text.fontSize = 11.5f * wpsp * 10f;
            text.fontStyle = FontStyles.Bold;
            text.color = Color.white;

            var layout = text.gameObject.GetOrAdd<NameTagLayout>();
            layout.bot = bot;
            // wpsp is stored at capture time. RelayoutPill reuses it, and ZoomConstantSize
            // corrects for any later zoom.
            layout.wpsp = wpsp;

            var go = new GameObject("Pill");
            go.transform.SetParent(text.transform, false);
            go.transform.localPosition = new Vector3(0, 0f, 0.01f);
            // Scaling by wpsp makes the sliced sprite's size values read as screen pixels. The
            // small z offset and sortingOrder 299 keep the pill behind the 300-ordered labels.
            go.transform.localScale = Vector3.one * wpsp;
            var sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = PillSprite;
            sr.drawMode = SpriteDrawMode.Sliced;
            sr.color = PillColor;
            sr.sortingOrder = 299;
            layout.pill = sr;

            if (bot)
            {
                var chip = new GameObject("BotChip");
                chip.transform.SetParent(text.transform, false);
                // The scale factor 8/14 times the size factor 1.75 equals 1, so the chip shows at
                // ChipW×14 pixels. Its sliced corners shrink to 7×8/14 = 4 pixels, giving a
                // tighter rounding than the pill.
                chip.transform.localScale = Vector3.one * wpsp * (8f / 14f);
                var csr = chip.AddComponent<SpriteRenderer>();
                csr.sprite = PillSprite;
                csr.drawMode = SpriteDrawMode.Sliced;
                csr.size = new Vector2(ChipW, 14f) * 1.75f;
                csr.color = new Color32(242, 166, 90, 255);
                csr.sortingOrder = 299;
                layout.chip = chip.transform;

                var chipTextGO = new GameObject("BotChipText");
                chipTextGO.transform.SetParent(text.transform, false);
                var chipText = chipTextGO.AddComponent<TextMeshPro>();
                chipText.text = "BOT";
                chipText.fontSize = 9f * wpsp * 10f;
                chipText.fontStyle = FontStyles.Bold;
                chipText.alignment = TextAlignmentOptions.Center;
                chipText.color = new Color32(29, 18, 6, 255);
                chipText.sortingOrder = 300;
                chipText.rectTransform.sizeDelta = new Vector2(ChipW, 14f) * wpsp;
                layout.chipText = chipTextGO.transform;
            }

            RelayoutPill(text);
        }

        public static void RelayoutPill(TextMeshPro text)
        {
            if (text == null) return;
            var layout = text.GetComponent<NameTagLayout>();
            if (layout == null || layout.pill == null) return;
            // Layout runs only when the text differs from the last laid-out text. Setting new text
            // and calling again is what triggers a relayout.
            if (layout.laidOutFor == text.text) return;
            layout.laidOutFor = text.text;
            float wpsp = layout.wpsp;

            // Measures the name unconstrained, in a 100-unit box with overflow, before the box is
            // narrowed. nameWpx converts the preferred width to pixels.
            text.overflowMode = TextOverflowModes.Overflow;
            text.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            text.rectTransform.sizeDelta = new Vector2(100f, 1f);
            text.ForceMeshUpdate();
            float nameWpx = text.preferredWidth / wpsp;
            float nameW = Mathf.Min(nameWpx, MaxNameW);
            // Names wider than 150 px are cut to that width with an ellipsis.
            if (nameWpx > MaxNameW) text.overflowMode = TextOverflowModes.Ellipsis;

            bool bot = layout.bot;
            // For a 100 px name, a bot pill is 7+100+5+22+4 = 138 px with the name centred at
            // -69+7+50 = -12. A plain pill is 114 px and centred.
            float pillW = bot ? 7f + nameW + 5f + ChipW + 4f : nameW + 14f;
            float nameCenterX = bot ? (-pillW / 2f + 7f + nameW / 2f) : 0f;

            float boxW = nameW + 2f;
            text.rectTransform.sizeDelta = new Vector2(boxW * wpsp, 1f);
            // The box is 2 px wider than the name. Shifting the pivot puts the box centre
            // nameCenterX pixels from the origin. With boxW 102 and nameCenterX -12, the pivot is
            // about 0.618, and (0.5-0.618)×102 = -12.
            text.rectTransform.pivot = new Vector2(0.5f - nameCenterX / boxW, 0.5f);
            text.ForceMeshUpdate();

            layout.pill.size = new Vector2(pillW, 18f);
            if (bot && layout.chip != null)
            {
                // The chip's centre is 4 px in from the pill's right end. For a 138 px pill that
                // is 69-4-11 = 54 px, converted to local units.
                float chipX = (pillW / 2f - 4f - ChipW / 2f) * wpsp;
                layout.chip.localPosition = new Vector3(chipX, 0f, 0.01f);
                // The chip text gets a larger z offset than its chip.
                layout.chipText.localPosition = new Vector3(chipX, 0f, 0.02f);
            }
        }

        public void Initialize(string name)
        {
            // 1.2 is the starting height. LateUpdate replaces it with NameTagHeight once a
            // Character3DDirect component is found.
            tagObj = new GameObject("LocalNameTag");
            tagObj.transform.SetParent(transform);
            tagObj.transform.localPosition = new Vector3(0, 1.2f, 0);

            nameText = tagObj.AddComponent<TextMeshPro>();
            var supabase = SupabaseClient.Instance;
            // Stored so RefreshAdminBadge can rebuild the text with or without the badge.
            localName = name;
            bool isAdmin = supabase != null && supabase.ShowsAdminBadge;
            nameText.text = isAdmin ? "<color=#FFD700>[Admin]</color> " + name : name;
            nameText.fontSize = 1.3f;
            nameText.richText = true;
            nameText.alignment = TextAlignmentOptions.Center;
            nameText.color = new Color(0.95f, 0.90f, 0.82f, 0.85f);
            nameText.sortingOrder = 300;
            nameText.rectTransform.sizeDelta = new Vector2(4f, 1f);

            // Under an orthographic camera, AttachPill overwrites the font size, style and colour
            // set above.
            AttachPill(nameText, false);

            // The status label is parented to the player, not to tagObj, so it neither follows
            // NameTagHeight nor gets a pill.
            var statusGO = new GameObject("LocalStatusTag");
            statusGO.transform.SetParent(transform);
            statusGO.transform.localPosition = new Vector3(0, 1.0f, 0);
            statusText = statusGO.AddComponent<TextMeshPro>();
            statusText.text = "";
            statusText.fontSize = 1.0f;
            statusText.alignment = TextAlignmentOptions.Center;
            statusText.color = new Color(0.76f, 0.60f, 0.42f, 0.65f);
            statusText.fontStyle = FontStyles.Italic;
            statusText.sortingOrder = 300;
            statusText.rectTransform.sizeDelta = new Vector2(5f, 0.6f);

            // Restores the saved status and pushes it to the MultiplayerManager when one exists.
            string savedStatus = PlayerPrefs.GetString("player_status", "");
            if (!string.IsNullOrEmpty(savedStatus))
            {
                statusText.text = savedStatus;
                var mpManager = FindFirstObjectByType<NorsaVia.Network.MultiplayerManager>();
                if (mpManager != null)
                {
                    mpManager.LocalStatusText = savedStatus;
                }
            }
        }

        void LateUpdate()
        {
            if (Camera.main != null)
            {
                if (tagObj != null)
                {
                    // Copies the camera rotation so the tag faces the camera. The character lookup
                    // repeats each frame until it succeeds and is then cached.
                    tagObj.transform.rotation = Camera.main.transform.rotation;
                    if (character3D == null)
                        character3D = GetComponent<NorsaVia.Character.Character3DDirect>();
                    if (character3D != null)
                        tagObj.transform.localPosition = new Vector3(0, character3D.NameTagHeight, 0);
                }
                if (statusText != null) statusText.transform.rotation = Camera.main.transform.rotation;
            }
        }

        public void RefreshAdminBadge()
        {
            if (nameText == null || localName == null) return;
            var supabase = SupabaseClient.Instance;
            bool isAdmin = supabase != null && supabase.ShowsAdminBadge;
            // RelayoutPill only does work when this text actually changed, for example when the
            // badge was added or removed.
            nameText.text = isAdmin ? "<color=#FFD700>[Admin]</color> " + localName : localName;
            RelayoutPill(nameText);
        }

        string localName;

        public void UpdateName(string name)
        {
            // Before Initialize, the name is only stored, and Initialize then replaces it with its
            // own argument.
            localName = name;
            if (nameText != null) RefreshAdminBadge();
        }

        public void UpdateStatus(string status)
        {
            // A null status shows as empty text.
            if (statusText != null) statusText.text = string.IsNullOrEmpty(status) ? "" : status;
        }
    }

    public class NameTagLayout : MonoBehaviour
    {
        /// <summary>
        /// Shared registry of enabled tag layouts, read by NameTagSpreader every frame.
        /// </summary>
        public static readonly List<NameTagLayout> All = new List<NameTagLayout>();
        public bool bot;
        public float wpsp;
        public string laidOutFor;
        public SpriteRenderer pill;
        public Transform chip;
        public Transform chipText;
        /// <summary>
        /// Upward push in screen pixels currently applied to this tag.
        /// </summary>
        [NonSerialized] public float pushPx;
        /// <summary>
        /// World position right after the push, used next frame to tell whether anything else has
        /// moved the tag.
        /// </summary>
        [NonSerialized] public Vector3 pushedAt;
        [NonSerialized] public bool hasPushed;

        void OnEnable()
        {
            // The Contains check prevents a tag from being listed twice. Enabling any tag also
            // creates the spreader if it is missing.
            if (!All.Contains(this)) All.Add(this);
            NameTagSpreader.Ensure();
        }

        void OnDisable() => All.Remove(this);
    }

    /// <summary>
    /// The high execution order runs this LateUpdate after default-order scripts, so it adjusts tag
    /// positions after they have been set for the frame.
    /// </summary>
    [DefaultExecutionOrder(10000)]
    public class NameTagSpreader : MonoBehaviour
    {
        public static bool Enabled = true;
        static NameTagSpreader instance;
        const float PillH = 18f;
        const float Gap = 2f;
        const float Ease = 14f;

        public static void Ensure()
        {
            if (instance != null) return;
            var go = new GameObject("NameTagSpreader");
            // A single spreader is created lazily and kept across scene loads.
            DontDestroyOnLoad(go);
            instance = go.AddComponent<NameTagSpreader>();
        }

        readonly List<NameTagLayout> work = new List<NameTagLayout>();
        readonly List<Rect> placed = new List<Rect>();

        void LateUpdate()
        {
            var cam = Camera.main;
            if (cam == null || !cam.orthographic) return;

            if (!Enabled)
            {
                // While disabled, it removes each tag's last push once and clears its push state.
                if (NameTagLayout.All.Count > 0)
                {
                    foreach (var l in NameTagLayout.All)
                    {
                        if (l == null || !l.hasPushed) continue;
                        l.transform.position -= cam.transform.up * (l.pushPx * (cam.orthographicSize * 2f / Mathf.Max(1, Screen.height)));
                        l.hasPushed = false;
                        l.pushPx = 0f;
                    }
                }
                return;
            }

            float wpsp = cam.orthographicSize * 2f / Mathf.Max(1, Screen.height);
            work.Clear();
            foreach (var l in NameTagLayout.All)
            {
                if (l == null || l.pill == null || !l.gameObject.activeInHierarchy) continue;
                // The previous push is undone only if the tag hasn't moved since. Otherwise the
                // current position is taken as the base.
                if (l.hasPushed && (l.transform.position - l.pushedAt).sqrMagnitude < 1e-10f)
                    l.transform.position -= cam.transform.up * (l.pushPx * wpsp);
                l.hasPushed = false;
                work.Add(l);
            }

            var baseY = new Dictionary<NameTagLayout, Vector3>();
            foreach (var l in work) baseY[l] = cam.WorldToScreenPoint(l.transform.position);
            // Tags are processed from lowest to highest on screen, with instance ID breaking ties,
            // so the order stays stable across frames and upper tags yield to lower ones.
            work.Sort((a, b) => {
                int byY = baseY[a].y.CompareTo(baseY[b].y);
                return byY != 0 ? byY : a.GetInstanceID().CompareTo(b.GetInstanceID());
            });

            placed.Clear();
            // Frame-rate-independent easing factor. At 60 fps, 1-exp(-14×0.0167) ≈ 0.21 of the
            // remaining distance is covered each frame.
            float ease = 1f - Mathf.Exp(-Ease * Time.unscaledDeltaTime);
            foreach (var l in work)
            {
                Vector3 sp = baseY[l];
                float wPx = l.pill.size.x;
                float cy = sp.y;
                // Each pass lifts cy to 20 px above any placed pill it overlaps. For example, two
                // 100 px pills at the same spot end with centres 20 px apart. The loop stops after
                // a pass with no moves, or after 12 passes.
                for (int iter = 0; iter < 12; iter++)
                {
                    bool moved = false;
                    foreach (var o in placed)
                    {
                        if (Mathf.Abs(sp.x - o.center.x) >= (wPx + o.width) * 0.5f) continue;
                        if (Mathf.Abs(cy - o.center.y) >= PillH + Gap) continue;
                        cy = o.center.y + PillH + Gap;
                        moved = true;
                    }
                    if (!moved) break;
                }
                // The resolved rectangle is recorded so that later, higher tags stack above it.
                placed.Add(new Rect(sp.x - wPx * 0.5f, cy - PillH * 0.5f, wPx, PillH));

                float target = cy - sp.y;
                l.pushPx = Mathf.Lerp(l.pushPx, target, ease);
                // Once within 0.05 px, the push snaps to the target so the easing doesn't creep
                // forever.
                if (Mathf.Abs(l.pushPx - target) < 0.05f) l.pushPx = target;
                // A zero push leaves hasPushed false, so nothing is undone next frame.
                if (l.pushPx != 0f)
                {
                    l.transform.position += cam.transform.up * (l.pushPx * wpsp);
                    l.pushedAt = l.transform.position;
                    l.hasPushed = true;
                }
            }
        }
    }

    public class ZoomConstantSize : MonoBehaviour
    {
        Vector3 baseScale = Vector3.one;
        /// <summary>
        /// Zero until Capture runs with an orthographic camera, which keeps LateUpdate inactive.
        /// </summary>
        float builtUnitsPerPixel;

        public void Capture(Camera cam)
        {
            baseScale = transform.localScale;
            builtUnitsPerPixel = UnitsPerPixel(cam);
        }

        static float UnitsPerPixel(Camera cam)
        {
            if (cam == null || !cam.orthographic) return 0f;
            return cam.orthographicSize * 2f / Mathf.Max(1, Screen.height);
        }

        void LateUpdate()
        {
            if (builtUnitsPerPixel <= 0f) return;
            float upp = UnitsPerPixel(Camera.main);
            if (upp <= 0f) return;
            // If the orthographic size doubles from 5 to 10 at the same screen height, upp doubles
            // and so does the scale, so the label keeps the same pixel size.
            transform.localScale = baseScale * (upp / builtUnitsPerPixel);
        }
    }
}
