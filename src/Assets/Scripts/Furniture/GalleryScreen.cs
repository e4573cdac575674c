/*
 * Turns a display furniture piece in a gallery room into a web-gallery panel: Start works out
 * which chamber the piece stands in, Build lays a dark card, a hidden picture quad and a
 * TextMeshPro box over the screen mesh, and Redraw fills them from GalleryFeed. Redraw runs on
 * every GalleryFeed.Changed event, and Update asks the feed to refresh every five seconds. The
 * text is rewritten on every Redraw, but a picture download starts only when the slot's title or
 * image URL differs from the one last shown. Finished downloads are cached, so the same URL is not
 * fetched twice in a row.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using NorsaVia.Network;
using NorsaVia.Room;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;

namespace NorsaVia.Furniture
{
    /// <summary>
    /// Web gallery on the living-room screens. A screen in chamber 0 is the
    /// directory — what launched today, one entry per numbered chamber. A
    /// screen in a numbered chamber shows that launch (picture + name +
    /// one-line pitch + who built it). Snapshot, no live video — GalleryFeed
    /// is asked to refresh every few seconds.
    /// </summary>
    public class GalleryScreen : MonoBehaviour
    {
        /// <summary>
        /// Created in Build; null until Build has found at least one renderer.
        /// </summary>
        TMPro.TextMeshPro text;
        MeshRenderer picture, card;
        Material pictureMat, cardMat;
        /// <summary>
        /// Last downloaded picture and its URL, which LoadPicture reuses; this component owns the
        /// texture and destroys it when it is replaced or the screen is destroyed.
        /// </summary>
        Texture2D loadedTex;
        string loadedUrl;
        float nextCheck;
        /// <summary>
        /// World-space size of the measured screen face, filled in by Build and used by every later
        /// layout step.
        /// </summary>
        float width, height;

        /// Which chamber the screen stands in: 0 = the directory; 1..6 = that
        /// numbered chamber's launch.
        int chamber = -1;
        public int Chamber => chamber;
        public bool IsDirectory => chamber == 0;
        /// <summary>
        /// Title and image URL of the slot whose picture was last requested; emptied whenever
        /// nothing should be shown or a download fails, so the next Redraw fetches again.
        /// </summary>
        string shownKey = "";

        /// For the integration tests: what the screen is showing right now.
        public string TestState() =>
            string.Format("pic={0} tex={1} url={2} shader={3} pos={4} card={5}",
                picture != null && picture.gameObject.activeSelf,
                loadedTex != null ? loadedTex.width + "x" + loadedTex.height : "none",
                loadedUrl,
                pictureMat != null ? pictureMat.shader.name : "-",
                picture != null ? picture.transform.position.ToString("F2") : "-",
                card != null ? card.transform.position.ToString("F2") : "-");

        /// Display_TV_Wall is the big wall screen; Display_Poster_L is treated
        /// as the same kind of screen. Only in a gallery room.
        public static bool Wanted(FurnitureObject f)
        {
            // Only the wall TV and the large poster qualify, and only when the current room's name
            // is a gallery room according to GalleryFeed.
            if (f == null || f.Data == null) return false;
            if (f.Data.id != "display_tv_wall" && f.Data.id != "display_poster_l") return false;
            var gm = UnityEngine.Object.FindFirstObjectByType<GameManager>();
            return gm != null && gm.CurrentRoomData != null && GalleryFeed.IsGalleryRoomName(gm.CurrentRoomData.name);
        }

        /// <summary>
        /// A piece counts as a gallery screen once this component has been added to it.
        /// </summary>
        public static bool IsGallery(FurnitureObject f) =>
            f != null && f.GetComponent<GalleryScreen>() != null;

        /// <summary>
        /// The chamber must be known before the first Redraw, and Build must run first, because
        /// Redraw does nothing until built is set.
        /// </summary>
        void Start()
        {
            var f = GetComponent<FurnitureObject>();
            var rm = UnityEngine.Object.FindFirstObjectByType<RoomManager>();
            if (f != null && rm != null)
                chamber = GalleryFeed.ChamberOf(rm.Layout, f.GridPosition);
            Build();
            GalleryFeed.Changed += Redraw;
            GalleryFeed.Refresh(false);
            Redraw();
        }

        /// <summary>
        /// The materials and the texture were created at runtime, so they are destroyed here rather
        /// than left behind; the handler is removed so the static event no longer points at a
        /// destroyed screen.
        /// </summary>
        void OnDestroy()
        {
            GalleryFeed.Changed -= Redraw;
            if (pictureMat != null) Destroy(pictureMat);
            if (cardMat != null) Destroy(cardMat);
            if (loadedTex != null) Destroy(loadedTex);
        }

        void Update()
        {
            // Unscaled time keeps the five-second refresh running while the game's time scale is
            // zero.
            if (Time.unscaledTime < nextCheck) return;
            nextCheck = Time.unscaledTime + 5f;
            GalleryFeed.Refresh(false);
        }

        /// Measure the screen's own renderers, drape a dark card onto the
        /// glass, put a picture over its left part, and run the text (TMP)
        /// across the rest — large, high contrast.
        bool built;
        Vector3 textCentre, textRight;   // centre of the full-width text
        float picBox = 1f;               // picture frame aspect (w/h)

        /// <summary>
        /// Measures only renderers that carry a material whose name starts with Display_Screen, and
        /// falls back to every child renderer; with no renderers at all, built stays false and the
        /// screen never draws.
        /// </summary>
        void Build()
        {
            var screen = new List<Renderer>();
            foreach (var r in GetComponentsInChildren<Renderer>())
            {
                foreach (var m in r.sharedMaterials)
                    if (m != null && m.name.StartsWith("Display_Screen"))
                    {
                        screen.Add(r);
                        break;
                    }
            }
            if (screen.Count == 0) screen.AddRange(GetComponentsInChildren<Renderer>());
            if (screen.Count == 0) return;

            Bounds b = screen[0].bounds;
            foreach (var r in screen) b.Encapsulate(r.bounds);
            Vector3 c = b.center, size = b.size;
            // The thinner horizontal axis of the bounds is taken as the screen's depth, so its
            // normal runs along that axis and the width along the other one.
            bool narrowIsZ = size.x < size.z;
            Vector3 facing = narrowIsZ ? Vector3.right : Vector3.forward;
            // The normal is flipped so that the card faces the main camera, if there is one.
            if (Camera.main != null && Vector3.Dot(facing, Camera.main.transform.position - c) < 0f)
                facing = -facing;

            width = narrowIsZ ? size.z : size.x;
            height = size.y;
            // Looking along minus facing sets each quad's local forward away from the viewer,
            // which puts the side of Unity's built-in quad that is drawn toward the camera.
            Quaternion look = Quaternion.LookRotation(-facing, Vector3.up);
            // Sprites/Default; _BaseColor is set where the shader has it and
            // Color MUST stay set too — Sprites/Default draws vertex×_Color.
            Shader unlit = Shader.Find("Sprites/Default");
            cardMat = new Material(unlit) { name = "GalleryCard" };
            SetColor(cardMat, new Color(0.07f, 0.09f, 0.16f));
            // Card, picture and text sit 0.03, 0.04 and 0.05 in front of the glass, with sorting
            // orders 10, 11 and 12, so that each layer draws over the one below it.
            card = Quad("GalleryCard", c + facing * 0.03f, look, new Vector2(width * 0.97f, height * 0.93f), cardMat, order: 10);

            pictureMat = new Material(unlit) { name = "GalleryPicture" };
            SetColor(pictureMat, Color.white);
            float pw = width * 0.40f, ph = height * 0.80f;
            Vector3 right = look * Vector3.right;
            // The picture's left edge sits 0.03 of the width in from the card's left edge. For a
            // screen 2 wide, pw is 0.8 and the centre lands at −0.97 + 0.06 + 0.4 = −0.51 along
            // right.
            Vector3 pc = c + facing * 0.04f + right * (-width * 0.485f + width * 0.03f + pw * 0.5f);
            picture = Quad("GalleryPicture", pc, look, new Vector2(pw, ph), pictureMat, order: 11);
            picture.gameObject.SetActive(false);
            // Frame aspect is 0.4w / 0.8h; a 2 × 1 screen gives a square frame, picBox = 1.
            picBox = pw / ph;

            // One new RectTransform under the screen — RectTransform.sizeDelta
            // is the wrap width here (localScale is NOT a size multiplier).
            var tgo = new GameObject("GalleryText", typeof(RectTransform));
            tgo.transform.SetParent(transform, true);
            tgo.transform.position = c + facing * 0.05f;
            tgo.transform.rotation = look;
            text = tgo.AddComponent<TextMeshPro>();
            text.richText = true;
            text.alignment = TextAlignmentOptions.TopLeft;
            text.enableWordWrapping = true;
            text.overflowMode = TextOverflowModes.Overflow;
            text.enableAutoSizing = true;
            text.fontSizeMin = 0.2f;
            text.fontSizeMax = 1.5f;        // relative to the panel — high enough that autosizing actually resolves a big headline size
            text.fontSize = 0.9f;
            text.lineSpacing = 4f;
            text.color = new Color(0.93f, 0.95f, 1f, 1f);
            text.sortingOrder = 12;
            textCentre = tgo.transform.position;
            textRight = right;
            built = true;
            Layout(false);
        }

        /// <summary>
        /// Sets both the _BaseColor property and Material.color, so the colour holds whichever of
        /// the two the shader reads.
        /// </summary>
        static void SetColor(Material m, Color c)
        {
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
            m.color = c;
        }

        MeshRenderer Quad(string name, Vector3 pos, Quaternion rot, Vector2 size, Material mat, int order)
        {
            var g = GameObject.CreatePrimitive(PrimitiveType.Quad);
            g.name = name;
            var col = g.GetComponent<Collider>();
            // The quad primitive comes with a collider, which is removed so the overlay adds no
            // physics.
            if (col != null) Destroy(col);
            g.transform.SetParent(transform, true);
            g.transform.position = pos;
            g.transform.rotation = rot;
            // Dividing by the parent's lossy scale makes the quad come out at the requested world
            // size after parenting.
            g.transform.localScale = new Vector3(size.x / transform.lossyScale.x, size.y / transform.lossyScale.y, 1f);
            var mr = g.GetComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mr.sortingOrder = order;
            return mr;
        }

        /// Text box across the screen, beside the picture or — with no
        /// picture — across the full width.
        void Layout(bool withPicture)
        {
            if (text == null) return;
            // With a picture, the text starts at 0.47 of the width, just right of the frame, which
            // ends near 0.45. Without one, it spans the full width minus margins of 0.04 on each
            // side.
            float x0 = withPicture ? width * 0.47f : width * 0.04f;
            float w = (withPicture ? width * 0.49f : width * 0.92f);
            text.rectTransform.sizeDelta = new Vector2(w, height * 0.84f);
            // The rect is centred, so the position is the box's left edge plus half its width.
            // Width 2 with a picture: −1 + 0.94 + 0.49 = 0.43.
            text.transform.position = textCentre + textRight * (-width * 0.5f + x0 + w * 0.5f);
        }

        void Redraw()
        {
            if (!built) return;
            // With no feed available, the card and the text are hidden too, leaving the bare
            // screen.
            bool any = GalleryFeed.Available;
            card.gameObject.SetActive(any);
            text.gameObject.SetActive(any);
            if (!any)
            {
                picture.gameObject.SetActive(false);
                shownKey = "";
                return;
            }
            if (IsDirectory)
            {
                DrawDirectory();
                return;
            }

            var s = GalleryFeed.SlotFor(chamber);
            if (s == null)
            {
                picture.gameObject.SetActive(false);
                Layout(false);
                text.text = "<color=#F2A65A><b>FREE CHAMBER</b></color>\n<color=#9AA3C2>The next launch will show up here.</color>";
                shownKey = "";
                return;
            }
            string key = s.title + "|" + s.image_url;
            // Layout already moves the text aside for the picture before the picture arrives; if
            // the download fails, LoadPicture puts the text back to full width.
            bool withPicture = GalleryFeed.IsOpenable(s.image_url);
            Layout(withPicture);
            var b = new StringBuilder();
            b.Append("<size=125%><b>").Append(Escape(GalleryFeed.Cut(s.title, 36))).Append("</b></size>\n");
            if (!string.IsNullOrWhiteSpace(s.pitch))
                b.Append("<color=#C9CFE6>").Append(Escape(GalleryFeed.Cut(s.pitch, 100))).Append("</color>\n");
            string src = GalleryFeed.SourceLine(s);
            if (src.Length > 0) b.Append("<color=#F2A65A>").Append(Escape(src)).Append("</color>");
            text.text = b.ToString();

            // Only a new title or URL restarts the download, so periodic feed refreshes do not
            // make the picture flicker.
            if (key != shownKey)
            {
                shownKey = key;
                picture.gameObject.SetActive(false);
                if (withPicture)
                    StartCoroutine(LoadPicture(s.image_url));
            }
        }

        void DrawDirectory()
        {
            picture.gameObject.SetActive(false);
            Layout(false);
            var b = new StringBuilder("<color=#F2A65A><b>TODAY'S LAUNCHES</b></color>\n");
            bool any = false;
            // Lists chambers 1 to 6 in order and skips empty ones; titles are cut shorter here
            // than on a single-launch screen, 26 characters against 36.
            for (var n = 1; n <= 6; n++)
            {
                var s = GalleryFeed.SlotFor(n);
                if (s == null) continue;
                any = true;
                b.Append("<color=#F2A65A>").Append(n).Append("</color>  ")
                    .Append(Escape(GalleryFeed.Cut(s.title, 26))).Append('\n');
            }
            if (!any) b.Append("<color=#9AA3C2>The chambers fill up every morning.</color>");
            text.text = b.ToString();
        }

        IEnumerator LoadPicture(string url)
        {
            // The picture for the same URL is already held, so it is shown again without another
            // request.
            if (loadedUrl == url && loadedTex != null)
            {
                ShowPicture(loadedTex);
                yield break;
            }
            using (var req = UnityWebRequestTexture.GetTexture(url))
            {
                // Timeout in seconds.
                req.timeout = 45;
                yield return req.SendWebRequest();
                if (req.result != UnityWebRequest.Result.Success) { shownKey = ""; Layout(false); yield break; }
                var tex = DownloadHandlerTexture.GetContent(req);
                // The feed may have changed during the download, so the result is dropped unless
                // this chamber still points at the same URL.
                var current = GalleryFeed.SlotFor(chamber);
                if (current == null || current.image_url != url)
                {
                    Destroy(tex);   // refreshed while we were fetching
                    yield break;
                }
                if (loadedTex != null) Destroy(loadedTex);
                loadedTex = tex;
                loadedUrl = url;
                ShowPicture(tex);
            }
        }

        /// Keep the picture's own proportions inside the frame via UV cover
        /// (centre-crop) and sit the text beside it.
        void ShowPicture(Texture2D tex)
        {
            if (pictureMat == null || tex == null) return;
            // Max guards against a zero-height texture. With picBox 1 and a 1920 × 1080 image, the
            // aspect is 1.78, so uvSize is (0.5625, 1) and uvMin is (0.219, 0), a centred crop of
            // the middle columns.
            float texAspect = (float)tex.width / Mathf.Max(1, tex.height);
            Vector2 uvSize;
            if (texAspect > picBox) uvSize = new Vector2(picBox / texAspect, 1f);
            else uvSize = new Vector2(1f, texAspect / picBox);
            Vector2 uvMin = new Vector2((1f - uvSize.x) * 0.5f, (1f - uvSize.y) * 0.5f);
            pictureMat.mainTexture = tex;
            // Quad UVs: replace with a matching uv rect.
            var mf = picture.GetComponent<MeshFilter>();
            // The UVs follow the built-in quad's vertex order: bottom-left, bottom-right,
            // top-left, top-right.
            mf.mesh.uv = new[]
            {
                uvMin, uvMin + new Vector2(uvSize.x, 0f),
                uvMin + new Vector2(0f, uvSize.y), uvMin + uvSize,
            };
            picture.gameObject.SetActive(true);
            Layout(true);
        }

        /// <summary>
        /// Angle brackets become single guillemets, so feed text cannot open or close TextMeshPro
        /// rich-text tags.
        /// </summary>
        static string Escape(string s) =>
            s.Replace("<", "‹").Replace(">", "›");   // guards rich-text tags in titles
    }
}
