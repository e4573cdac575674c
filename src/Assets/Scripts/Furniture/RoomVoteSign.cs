/*
 * Shows the current room's vote as a floating, camera-facing plate built from runtime-made sprites
 * and text objects, and routes taps on it to the room votes panel. Start builds the plate and
 * subscribes Apply to survey room changes. Apply shows or hides the sign, calls Rebuild only when
 * the vote id, question or row count changes, and otherwise lets Fill refresh texts and bars.
 * LateUpdate turns the sign to face the camera and, every half second, calls Place and Fill again
 * so the countdown keeps moving. A static instance lets HandleClick and RectForTest find the live
 * sign through ScreenRect.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using NorsaVia.Network;
using NorsaVia.UI;

namespace NorsaVia.Furniture
{
    /// Floating sign for the current room's vote: the question, the leading
    /// options ranked by count with their share as bars, and a footer with the
    /// total and the time left. Clicking it opens the room votes panel.
    public class RoomVoteSign : MonoBehaviour
    {
        /// <summary>
        /// Objects for one option row: label and percentage texts, a full-width track bar, and a
        /// fill bar whose x scale shows the option's share.
        /// </summary>
        private class Row
        {
            public TextMeshPro label, pct;
            public Transform fill;
            public SpriteRenderer track, fillRenderer;
        }

        /// <summary>
        /// Plate dimensions in sign-local units; Place uses HalfWidth to keep the whole plate
        /// inside the floor corridor.
        /// </summary>
        const float Width = 2.2f, HalfWidth = 1.1f;
        const float Pad = 0.12f;
        const float TitleH = 0.36f, RowH = 0.31f, FooterH = 0.18f;
        const int MaxRows = 3;
        /// <summary>
        /// Read by the static click and rect helpers; Awake sets it and OnDestroy clears it only if
        /// it still points at this sign.
        /// </summary>
        static RoomVoteSign instance;
        readonly List<Row> rows = new List<Row>();
        /// <summary>
        /// Key of the layout now built; empty means nothing is built, so the next vote shown always
        /// rebuilds.
        /// </summary>
        string signature = "";
        Transform root;
        SpriteRenderer plate;
        TextMeshPro title, footer;
        float plateHeight;
        /// <summary>
        /// Unscaled time of the next Place and Fill pass; Apply resets it to 0 so the next
        /// LateUpdate runs one at once.
        /// </summary>
        float nextPlace;
        static Sprite plateSprite, whiteSprite;

        void Awake()
        {
            instance = this;
        }

        void Start()
        {
            GameObject host = new GameObject("VoteSign");
            host.transform.SetParent(transform, false);
            root = host.transform;
            GameObject back = new GameObject("Plate", typeof(SpriteRenderer));
            plate = back.GetComponent<SpriteRenderer>();
            plate.transform.SetParent(root, false);
            plate.sprite = PlateSprite();
            plate.drawMode = SpriteDrawMode.Sliced;
            plate.sortingOrder = 11;
            plate.transform.localPosition = new Vector3(0, 0, 0.02f);
            // Hidden until Apply finds a vote; Apply runs right after subscribing, so a vote
            // already present shows without waiting for a change event.
            root.gameObject.SetActive(false);
            NorsaVia.Network.Surveys.RoomChanged += Apply;
            Apply();
        }

        void OnDestroy()
        {
            NorsaVia.Network.Surveys.RoomChanged -= Apply;
            if (instance == this) instance = null;
        }

        /// <summary>
        /// Cached across signs: a 64 px rounded rectangle with an amber frame, drawn once and
        /// shared.
        /// </summary>
        static Sprite PlateSprite()
        {
            if (plateSprite != null) return plateSprite;
            const int res = 64;
            Texture2D tex = new Texture2D(res, res, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            Color fill = new Color(0.08f, 0.09f, 0.16f, 0.94f);
            Color edge = GlassKit.Amber;
            for (int y = 0; y < res; y++)
                for (int x = 0; x < res; x++)
                {
                    // Distance to a rounded rectangle with a 10 px inner half-size and a 22 px
                    // corner radius, so the edge (10 + 22 = 32) reaches the texture border; alpha
                    // fades over one pixel there, and the frame band peaks 2 px inside it.
                    float dx = Mathf.Max(Mathf.Abs(x + 0.5f - 32) - 10, 0);
                    float dy = Mathf.Max(Mathf.Abs(y + 0.5f - 32) - 10, 0);
                    float dist = Mathf.Sqrt(dx * dx + dy * dy) - 22;
                    float alpha = Mathf.Clamp01(0.5f - dist);
                    float frame = Mathf.Clamp01(1 - Mathf.Abs(dist + 2f) / 2f);
                    Color c = Color.Lerp(fill, edge, frame * 0.85f);
                    c.a = Mathf.Max(alpha * fill.a, frame * alpha);
                    tex.SetPixel(x, y, c);
                }
            tex.Apply();
            // The 24 px slice border keeps the corners unstretched when Rebuild sets plate.size.
            plateSprite = Sprite.Create(tex, new Rect(0, 0, res, res), new Vector2(0.5f, 0.5f), 96, 0,
                SpriteMeshType.FullRect, new Vector4(24, 24, 24, 24));
            return plateSprite;
        }

        static Sprite WhiteSprite()
        {
            if (whiteSprite != null) return whiteSprite;
            Texture2D tex = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            Color[] px = new Color[16];
            for (int i = 0; i < 16; i++) px[i] = Color.white;
            tex.SetPixels(px);
            tex.Apply();
            // Pivot at the left centre and 4 pixels per unit make the sprite 1 unit wide from its
            // left edge, so a bar's x scale equals its length.
            whiteSprite = Sprite.Create(tex, new Rect(0, 0, 4, 4), new Vector2(0f, 0.5f), 4);
            return whiteSprite;
        }

        static string RoomIdNow()
        {
            GameManager gm = Object.FindFirstObjectByType<GameManager>();
            // Null when there is no GameManager or room data, which makes Current hide the sign.
            return gm != null && gm.CurrentRoomData != null ? gm.CurrentRoomData.id : null;
        }

        /// The vote to show, or null: both the survey channel's room id and the
        /// state's own room id must match the room the player is in.
        static NorsaVia.Network.Surveys.RoomVote Current()
        {
            NorsaVia.Network.Surveys.RoomState s = NorsaVia.Network.Surveys.Room;
            string id = RoomIdNow();
            if (s == null || string.IsNullOrEmpty(id) ||
                NorsaVia.Network.Surveys.RoomId != id || s.room_id != id) return null;
            return s.HasVote ? s.vote : null;
        }

        void Apply()
        {
            // Before Start has built root there is nothing to update.
            if (root == null) return;
            NorsaVia.Network.Surveys.RoomVote v = Current();
            if (v == null)
            {
                root.gameObject.SetActive(false);
                signature = "";
                return;
            }
            int rowCount = Mathf.Min(MaxRows, v.options.Length);
            // Counts are left out, so vote tallies only trigger Fill; a new question or row count
            // rebuilds the layout.
            string sig = v.id + "|" + v.question + "|" + rowCount;
            root.gameObject.SetActive(true);
            if (sig != signature)
            {
                Rebuild(v);
                signature = sig;
            }
            Fill(v);
            nextPlace = 0f;
        }

        void Rebuild(NorsaVia.Network.Surveys.RoomVote v)
        {
            // Removes every child except the plate; Destroy is deferred, so the old objects stay
            // visible for the rest of this frame.
            foreach (Transform ch in root)
                if (ch != plate.transform) Destroy(ch.gameObject);
            rows.Clear();
            int n = Mathf.Min(MaxRows, v.options.Length);
            // With three rows: 0.12 + 0.36 + 3 × 0.31 + 0.18 + 0.12 = 1.71, so top is 0.855.
            plateHeight = Pad + TitleH + n * RowH + FooterH + Pad;
            plate.size = new Vector2(Width, plateHeight);
            float top = plateHeight * 0.5f;

            title = NewText("Question", GlassKit.AmberHover, true, 0.45f, 1f);
            Box(title, new Vector2(Width - Pad * 2, TitleH), new Vector3(0, top - Pad - FooterH, 0));
            title.alignment = TextAlignmentOptions.Center;
            title.text = v.question;

            for (int i = 0; i < n; i++)
            {
                // For row 0 of three: 0.855 − 0.12 − 0.36 − 0.155 = 0.22; row 2 sits at −0.4.
                float rowCenter = top - Pad - TitleH - (i + 0.5f) * RowH;
                Row r = new Row();
                // barW is 1.96 and labelW 1.46; the label is shifted left by 0.25, so its left
                // edge (−0.98) lines up with the bar start, leaving 0.5 on the right for the
                // percentage.
                float labelW = Width - Pad * 2 - 0.5f, barW = Width - Pad * 2;
                r.label = NewText("Label" + i, GlassKit.Text, false, 0.4f, 0.75f);
                Box(r.label, new Vector2(labelW, 0.2f), new Vector3(-(barW - labelW) / 2f, rowCenter + 0.075f, 0));
                r.label.alignment = TextAlignmentOptions.Left;
                r.pct = NewText("Pct" + i, GlassKit.Muted, false, 0.4f, 0.75f);
                Box(r.pct, new Vector2(0.45f, 0.2f), new Vector3(Width / 2f - Pad - 0.45f / 2f, rowCenter + 0.07f, 0));
                r.pct.alignment = TextAlignmentOptions.Right;
                r.track = NewBar("Track" + i, new Color(1, 1, 1, Pad), 12, new Vector3(-barW / 2f, rowCenter - 0.07f, 0));
                // 1.96 on x gives the full bar width, since the white sprite is one unit wide.
                r.track.transform.localScale = new Vector3(1.96f, 0.055f, 1);
                r.fillRenderer = NewBar("Fill" + i, GlassKit.Amber, 13, new Vector3(-barW / 2f, rowCenter - 0.07f, -0.005f));
                r.fill = r.fillRenderer.transform;
                rows.Add(r);
            }

            footer = NewText("Footer", GlassKit.Muted, false, TitleH, 0.6f);
            Box(footer, new Vector2(Width - Pad * 2, FooterH), new Vector3(0, -top + Pad + FooterH / 2f, 0));
            footer.alignment = TextAlignmentOptions.Center;
        }

        TextMeshPro NewText(string name, Color color, bool bold, float minSize, float maxSize)
        {
            // A RectTransform is created first so Box can size the text area through sizeDelta.
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(root, false);
            TextMeshPro t = go.AddComponent<TextMeshPro>();
            t.color = color;
            t.fontStyle = bold ? FontStyles.Bold : FontStyles.Normal;
            t.textWrappingMode = TextWrappingModes.Normal;
            t.overflowMode = TextOverflowModes.Ellipsis;
            t.enableAutoSizing = true;
            t.fontSizeMin = minSize;
            t.fontSizeMax = maxSize;
            t.sortingOrder = 14;
            // Rich text is off, so tags in questions or options show as typed; long text shrinks
            // between minSize and maxSize and ends in an ellipsis.
            t.richText = false;
            return t;
        }

        static void Box(TextMeshPro t, Vector2 size, Vector3 localPos)
        {
            RectTransform rt = t.rectTransform;
            rt.sizeDelta = size;
            rt.localPosition = localPos;
        }

        SpriteRenderer NewBar(string name, Color color, int order, Vector3 localPos)
        {
            GameObject go = new GameObject(name, typeof(SpriteRenderer));
            go.transform.SetParent(root, false);
            go.transform.localPosition = localPos;
            SpriteRenderer sr = go.GetComponent<SpriteRenderer>();
            sr.sprite = WhiteSprite();
            sr.color = color;
            sr.sortingOrder = order;
            return sr;
        }

        void Fill(NorsaVia.Network.Surveys.RoomVote v)
        {
            if (rows.Count != Mathf.Min(MaxRows, v.options.Length)) return; // rebuild lag
            // Negative totals are treated as 0, which makes every share 0.
            int total = Mathf.Max(0, v.total);
            // Data stays in canonical option order; presentation is ranked, so a
            // deterministic tie cannot reorder two equal bars between rebuilds.
            List<int> shown = new List<int>();
            for (int option = 0; option < v.options.Length; option++) shown.Add(option);
            // Sorts option indexes by count descending with ties by index: counts [2, 5, 5] give
            // [1, 2, 0]. Missing counts count as 0.
            shown.Sort((a, b) => {
                int ca = v.counts != null && a < v.counts.Length ? v.counts[a] : 0;
                int cb = v.counts != null && b < v.counts.Length ? v.counts[b] : 0;
                return ca == cb ? a.CompareTo(b) : cb.CompareTo(ca);
            });
            for (int row = 0; row < rows.Count; row++)
            {
                int option = shown[row];
                int option_count = v.counts != null && option < v.counts.Length ? v.counts[option] : 0;
                // Share of the total, e.g. 3 of 12 votes gives 0.25 and a fill length of 1.96 ×
                // 0.25 = 0.49.
                float rowShare = total > 0 ? option_count / (float)total : 0f;
                rows[row].label.text = v.options[option];
                rows[row].label.color = v.my_choice == option ? GlassKit.AmberHover : GlassKit.Text;
                rows[row].pct.text = NorsaVia.Network.Surveys.Percent(option_count, total) + "%";
                // A tiny minimum avoids a zero scale; below 0.1 % the fill is hidden instead.
                rows[row].fill.localScale = new Vector3(Mathf.Max(0.0001f, 1.96f * rowShare), 0.055f, 1);
                rows[row].fillRenderer.enabled = rowShare > 0.001f;
            }
            int hidden = v.options.Length - rows.Count;
            // Uses "vote" for a total of exactly 1, and adds "+N more" when options exceed the
            // rows.
            footer.text = (total == 1 ? "1 vote" : total + " votes") + " · " +
                          (v.IsOpen ? NorsaVia.Network.Surveys.VoteTimeText(v) : "final result") +
                          (hidden > 0 ? " · +" + hidden + " more" : "");
            // Forcing mesh updates makes textInfo and bounds current in the same frame, which
            // RectForTest reads.
            title.text = v.question; title.ForceMeshUpdate();
            footer.ForceMeshUpdate();
            foreach (Row r in rows) { r.label.ForceMeshUpdate(); r.pct.ForceMeshUpdate(); }
        }

        void LateUpdate()
        {
            if (root == null || !root.gameObject.activeSelf) return;
            Camera cam = Camera.main;
            if (cam == null) return;
            // Copying the camera rotation keeps the plate facing the view.
            root.rotation = cam.transform.rotation;
            // Unscaled time keeps the refresh running while game time is paused or slowed.
            if (Time.unscaledTime >= nextPlace)
            {
                nextPlace = Time.unscaledTime + 0.5f;
                Place(cam);
                NorsaVia.Network.Surveys.RoomVote now = Current();
                if (now != null) Fill(now); // countdown and closing from the same result
            }
        }

        /// Places the sign above the project stand (or the room centre), kept
        /// inside the floor's corridor across the view; runs about twice per second.
        void Place(Camera cam)
        {
            NorsaVia.Room.RoomManager rm = Object.FindFirstObjectByType<NorsaVia.Room.RoomManager>();
            if (rm == null) return;
            // Only the horizontal part of the camera's right axis is used; a camera looking
            // straight down along it would leave nothing to measure.
            Vector3 right = cam.transform.right;
            right.y = 0;
            if (right.sqrMagnitude < 0.0001f) return;
            right.Normalize();
            Vector2 max = rm.FloorMax;
            float margin = rm.CellSize * 0.5f;
            float lo = float.MaxValue, hi = float.MinValue;
            // Projects the four floor corners, widened by half a cell, onto the right axis; lo and
            // hi span the floor across the view.
            foreach (float cornerX in new float[] { -margin, max.x + margin })
                foreach (float cornerZ in new float[] { -margin, max.y + margin })
                {
                    float c = cornerX * right.x + cornerZ * right.z;
                    if (c < lo) lo = c;
                    if (c > hi) hi = c;
                }
            float corridorMin = lo + HalfWidth + 0.05f, corridorMax = hi - HalfWidth - 0.05f;
            // With lo 0 and hi 10 the corridor is 1.15 to 8.85; if the floor is narrower than the
            // sign, the sign is centred.
            if (corridorMin > corridorMax) corridorMin = corridorMax = (lo + hi) * 0.5f;
            ProjectStandScreen host = Object.FindFirstObjectByType<ProjectStandScreen>();
            Vector3 anchor;
            float wantX, y;
            if (host != null)
            {
                anchor = host.transform.position;
                wantX = Mathf.Clamp(anchor.x * right.x + anchor.z * right.z, corridorMin, corridorMax);
                y = 1.4f + 1.33f + plateHeight * 0.5f;
            }
            else
            {
                anchor = new Vector3(max.x * 0.5f, 0f, max.y * 0.5f);
                wantX = Mathf.Clamp(anchor.x * right.x + anchor.z * right.z, corridorMin, corridorMax);
                y = 1.1f + 1.0f + plateHeight * 0.5f;
            }
            Vector3 pos = new Vector3(anchor.x, y, anchor.z);
            // Slides the anchor along the right axis to the clamped position without changing its
            // depth or height.
            float along = pos.x * right.x + pos.z * right.z;
            pos += right * (wantX - along);
            // Moving three units toward the camera keeps the sign in front of the stand or floor
            // it hovers over.
            pos -= cam.transform.forward * 3f;
            // The sign may cover at most 55 % of the screen width in the phone layout or 32 %
            // otherwise; the scale never exceeds 1.
            float signScale = SignScreen.Scale(cam, Width, PhoneLayout.Compact ? 0.55f : 0.32f);
            root.localScale = new Vector3(signScale, signScale, 1);
            // While feedback is shown, the sign sits just above it.
            if (SignScreen.FeedbackActive)
            {
                pos = SignScreen.FeedbackPos;
                pos.y += 0.4f * SignScreen.FeedbackScale + 0.08f + plateHeight * 0.5f * signScale;
            }
            if (cam.orthographic)
            {
                // Pixels per world unit for an orthographic camera, used to pass the scaled plate
                // half-width to SignScreen.Clamp in pixels.
                float unitToPx = Screen.height / (2f * cam.orthographicSize);
                pos = SignScreen.Clamp(cam, pos, 1.155f * unitToPx * signScale);
            }
            root.position = pos;
        }

        /// <summary>
        /// Screen-space bounds of the plate, found by projecting its four corners through its
        /// transform so root scale and rotation are included.
        /// </summary>
        static bool ScreenRect(out Rect rect)
        {
            rect = default;
            Camera cam = Camera.main;
            if (instance == null || instance.root == null || !instance.root.gameObject.activeSelf ||
                instance.plate == null || cam == null) return false;
            Transform pt = instance.plate.transform;
            Vector2 h = instance.plate.size * 0.5f;
            float lo = float.MaxValue, lo2 = float.MaxValue, hi = float.MinValue, hi2 = float.MinValue;
            foreach (Vector3 corner in new Vector3[] {
                new Vector3(-h.x, -h.y, 0), new Vector3(h.x, -h.y, 0),
                new Vector3(h.x, h.y, 0), new Vector3(-h.x, h.y, 0) })
            {
                Vector3 s = cam.WorldToScreenPoint(pt.TransformPoint(corner));
                lo = Mathf.Min(lo, s.x); hi = Mathf.Max(hi, s.x);
                lo2 = Mathf.Min(lo2, s.y); hi2 = Mathf.Max(hi2, s.y);
            }
            rect = Rect.MinMaxRect(lo, lo2, hi, hi2); // screen Y up
            return true;
        }

        /// Returns true when the tap landed on the sign; it opens the room votes panel.
        public static bool HandleClick(Vector2 mouse)
        {
            Rect r;
            if (!ScreenRect(out r) || !r.Contains(mouse)) return false;
            NorsaVia.UI.RoomVotesUI ui = Object.FindFirstObjectByType<NorsaVia.UI.RoomVotesUI>();
            // A hit still returns false if no votes panel exists, so the tap can be handled
            // elsewhere.
            if (ui == null) return false;
            ui.Open();
            return true;
        }

        /// <summary>
        /// Reports as a JSON string whether the sign is shown, its screen rect, the screen size and
        /// title text metrics.
        /// </summary>
        public static string RectForTest()
        {
            Rect r;
            if (!ScreenRect(out r)) return "{\"shown\":false}";
            string trace = "";
            if (instance.title != null)
            {
                Bounds b = instance.title.bounds;
                // Double quotes in the title become apostrophes so they cannot end the JSON string
                // early.
                trace = ",\"title\":\"" + instance.title.text.Replace("\"", "'") +
                        "\",\"titleChars\":" + instance.title.textInfo.characterCount +
                        ",\"titleSize\":" + instance.title.fontSize.ToString("0.00") +
                        ",\"font\":\"" + (instance.title.font != null ? instance.title.font.name : "none") +
                        "\",\"titleBounds\":" + b.size.x.ToString("0.00");
            }
            // Y is flipped to measure from the top of the screen: with a 1080 px screen and yMax
            // 900, y is 180.
            return "{\"shown\":true,\"x\":" + r.xMin.ToString("0") + ",\"y\":" + (Screen.height - r.yMax).ToString("0") +
                   ",\"w\":" + r.width.ToString("0") + ",\"h\":" + r.height.ToString("0") + trace +
                   ",\"screen\":{\"w\":" + Screen.width + ",\"h\":" + Screen.height + "}}";
        }
    }
}
